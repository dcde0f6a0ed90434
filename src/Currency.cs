/*
 * Holds the fixed list of currencies offered for rate conversion, each with a code, a display
 * name, the number of decimal places used when rounding, and a flag marking Shopee currencies.
 * Find returns the first entry whose code matches exactly, or null when none does.
 */
namespace ClipStock
{
    /// <summary>
    /// レート換算で選ぶ通貨。コード・名前・小数点以下の桁数と、Shopee の通貨かどうかを持つ。
    /// </summary>
    public class Currency
    {
        public string Code;
        public string Name;
        /// <summary>
        /// Zero for VND, IDR, TWD, CLP, COP and KRW, and two for the rest.
        /// </summary>
        public int Decimals;
        public bool Shopee;

        private static Currency C(string code, string name, int dec, bool shopee)
        {
            return new Currency { Code = code, Name = name, Decimals = dec, Shopee = shopee };
        }
        public static Currency Find(string code)
        {
            foreach (var c in All) if (c.Code == code) return c;
            return null;
        }

        /// <summary>
        /// Names are passed through Lang.T once, when the class is first initialized. The order
        /// matters because RateBar and RateFeeForm build their lists in this order, and index 0 is
        /// the fallback currency.
        /// </summary>
        public static readonly Currency[] All = new[]
        {
            C("SGD", Lang.T("シンガポールドル"), 2, true), C("MYR", Lang.T("マレーシアリンギット"), 2, true),
            C("THB", Lang.T("タイバーツ"), 2, true), C("PHP", Lang.T("フィリピンペソ"), 2, true),
            C("VND", Lang.T("ベトナムドン"), 0, true), C("IDR", Lang.T("インドネシアルピア"), 0, true),
            C("TWD", Lang.T("台湾ドル"), 0, true), C("BRL", Lang.T("ブラジルレアル"), 2, true),
            C("MXN", Lang.T("メキシコペソ"), 2, true), C("CLP", Lang.T("チリペソ"), 0, true),
            C("COP", Lang.T("コロンビアペソ"), 0, true),
            C("USD", Lang.T("米ドル"), 2, false), C("EUR", Lang.T("ユーロ"), 2, false),
            C("GBP", Lang.T("英ポンド"), 2, false), C("CNY", Lang.T("人民元"), 2, false),
            C("KRW", Lang.T("韓国ウォン"), 0, false), C("HKD", Lang.T("香港ドル"), 2, false),
            C("AUD", Lang.T("豪ドル"), 2, false), C("CAD", Lang.T("カナダドル"), 2, false),
            C("CHF", Lang.T("スイスフラン"), 2, false),
        };
    }
}
