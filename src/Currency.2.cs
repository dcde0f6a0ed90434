namespace ClipStock {
public class Currency {
  public string Code;
  public string Name;
  public int Decimals;
  public bool Shopee; // Shopee で使われる 11 通貨

  static Currency C(string code, string name, int dec, bool shopee) {
    return new Currency { Code = code, Name = name, Decimals = dec, Shopee = shopee };
  }

  // Shopee の 11 通貨を先頭に、その他の主要通貨を後ろに並べる
  public static readonly Currency[] All = new Currency[] {
    C("SGD", "シンガポールドル", 2, true),
    C("MYR", "マレーシアリンギット", 2, true),
    C("THB", "タイバーツ", 2, true),
    C("PHP", "フィリピンペソ", 2, true),
    C("VND", "ベトナムドン", 0, true),
    C("IDR", "インドネシアルピア", 0, true),
    C("TWD", "台湾ドル", 0, true),
    C("BRL", "ブラジルレアル", 2, true),
    C("MXN", "メキシコペソ", 2, true),
    C("CLP", "チリペソ", 0, true),
    C("COP", "コロンビアペソ", 0, true),
    C("USD", "米ドル", 2, false),
    C("EUR", "ユーロ", 2, false),
    C("GBP", "英ポンド", 2, false),
    C("CNY", "人民元", 2, false),
    C("KRW", "韓国ウォン", 0, false),
    C("HKD", "香港ドル", 2, false),
    C("AUD", "豪ドル", 2, false),
    C("CAD", "カナダドル", 2, false),
    C("CHF", "スイスフラン", 2, false),
  };

  public static Currency Find(string code) {
    foreach (Currency c in All) if (c.Code == code) return c;
    return null;
  }
}
}
