/*
 * Keeps a lock-guarded table of per-yen amounts by currency code, filled from the cached feed
 * (LoadCache) or a fresh download (Fetch). Both go through Parse, which swaps in the table only
 * after the whole feed passes its checks. Values are exact Fractions built from decimal text, so
 * Convert and Round work without binary floating-point error. The UI reads LastError, UpdatedUtc
 * and FetchedUtc to choose its messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ClipStock {
// レートの取得と換算。日本円（JPY）を基準にした各通貨の値は
// open.er-api.com から取る。
// 取れない／怪しいときは換算しない。
public static class RateService {
  public const string SourceUrl = "https://open.er-api.com/v6/latest/JPY";
  public const string SourceName = "ExchangeRate-API";
  // 1 円あたりの各通貨の量（通貨コードごと）
  static readonly Dictionary<string, Fraction> perYen = new Dictionary<string, Fraction>();
  /// <summary>
  /// Guards perYen; Parse also sets both timestamps while holding it.
  /// </summary>
  static readonly object sync = new object();

  public static DateTime UpdatedUtc { get; private set; } // 元データの最終更新（UTC）
  public static DateTime FetchedUtc { get; private set; } // 取得した時刻（UTC）
  public static string LastError { get; private set; }

  static string CachePath { get { return Path.Combine(Util.LocalAppDir, "rates.json"); } }

  // 1 円あたりの各通貨の量（無ければ false）
  public static bool TryGetPerYen(string code, out Fraction rate) {
    lock (sync) return perYen.TryGetValue(code, out rate);
  }
  public static bool HasRates { get { lock (sync) return perYen.Count > 0; } }

  public static void LoadCache() {
    try {
      if (File.Exists(CachePath)) Parse(FileUtil.ReadText(CachePath), false);
    } catch (Exception ex) {
      Util.Log("レートの読み込み失敗: " + ex.Message);
    }
  }

  public static bool NeedsRefresh {
    // True with no rates, or when six or more hours have passed since FetchedUtc; a MinValue fetch
    // time always counts as stale.
    get { return !HasRates || (DateTime.UtcNow - FetchedUtc).TotalHours >= 6; }
  }

  // 取得して保存する（同期処理）
  public static bool Fetch() {
    try {
      // OR-ing adds TLS 1.2 without disabling protocols that are already enabled.
      ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
      string json;
      using (WebClient wc = new WebClient()) {
        wc.Encoding = Encoding.UTF8;
        wc.Headers[HttpRequestHeader.UserAgent] = "kopipe-rate/1.0";
        json = wc.DownloadString(SourceUrl);
      }
      // Responses over 200,000 characters are rejected before any regex work.
      if (json.Length > 200000) throw new Exception("応答が大きすぎます");
      // The cache is written only after Parse accepts the text, so the file holds a feed that
      // passed validation.
      if (!Parse(json, true)) throw new Exception("レートの形式が正しくありません");
      Directory.CreateDirectory(Util.LocalAppDir);
      FileUtil.WriteAtomic(CachePath, json);
      LastError = null;
      return true;
    } catch (Exception ex) {
      // On failure the current table stays in place, and LastError lets the UI mark the shown
      // figures as earlier data.
      LastError = ex.Message;
      Util.Log("レートの取得失敗: " + ex.Message);
      return false;
    }
  }

  // フィードを読み取る。壊れていればキャッシュを汚さず false。
  static bool Parse(string json, bool fresh) {
    if (!Regex.IsMatch(json, "\"result\"\\s*:\\s*\"success\"")) return false;
    if (!Regex.IsMatch(json, "\"base_code\"\\s*:\\s*\"JPY\"")) return false;
    // The capture stops at the first '}', which covers the whole rates object as long as it holds
    // plain number values.
    Match ratesM = Regex.Match(json, "\"rates\"\\s*:\\s*\\{([^}]*)\\}");
    if (!ratesM.Success) return false;
    Dictionary<string, Fraction> map = new Dictionary<string, Fraction>();
    foreach (Match m in Regex.Matches(ratesM.Groups[1].Value,
        "\"([A-Z]{3})\"\\s*:\\s*(-?[0-9.]+(?:[eE][-+]?[0-9]+)?)")) {
      Fraction v;
      // Zero and negative rates are dropped, since Convert divides by the rate and the inverse
      // line computes 1 / rate.
      if (TryParseNumber(m.Groups[2].Value, out v) && !v.IsZero && v.Num.Sign > 0)
        map[m.Groups[1].Value] = v;
    }
    // A feed with fewer than 10 usable rates is rejected and leaves the current table unchanged.
    if (map.Count < 10) return false; // これだけ無いなら形式が変わった
    DateTime upd = DateTime.MinValue;
    Match t = Regex.Match(json, "\"time_last_update_unix\"\\s*:\\s*([0-9]+)");
    if (t.Success)
      upd = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
        .AddSeconds(double.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture));
    lock (sync) {
      perYen.Clear();
      foreach (KeyValuePair<string, Fraction> kv in map) perYen[kv.Key] = kv.Value;
      UpdatedUtc = upd;
      // For cached data, the file's last write time stands in for the fetch time, so NeedsRefresh
      // still ages the cache correctly after a restart.
      FetchedUtc = fresh ? DateTime.UtcNow
        : File.Exists(CachePath) ? File.GetLastWriteTimeUtc(CachePath) : DateTime.MinValue;
    }
    return true;
  }

  // "0.0061" / "149.7" / "6.1E-05" を分数に変える
  public static bool TryParseNumber(string s, out Fraction v) {
    v = Fraction.FromInt(0);
    try {
      // "6.1E-05" splits into mantissa "6.1" and exponent -5, giving 61/10 ÷ 100000 = 61/1000000.
      // Exponents beyond ±30 are rejected, and any exception, including a bad exponent, returns
      // false.
      int eIdx = s.IndexOfAny(new char[] { 'e', 'E' });
      string mant = eIdx < 0 ? s : s.Substring(0, eIdx);
      int exp = eIdx < 0 ? 0 : int.Parse(s.Substring(eIdx + 1), CultureInfo.InvariantCulture);
      // Only a leading '-' is accepted; a '+' on the mantissa fails the pattern.
      bool neg = mant.StartsWith("-");
      if (neg) mant = mant.Substring(1);
      if (!Regex.IsMatch(mant, "^[0-9]+(\\.[0-9]+)?$") || Math.Abs(exp) > 30)
        return false;
      v = Fraction.Parse(mant);
      if (exp > 0) v = v * Fraction.FromInt(BigInteger.Pow(10, exp));
      else if (exp < 0) v = v / Fraction.FromInt(BigInteger.Pow(10, -exp));
      if (neg) v = -v;
      return true;
    } catch { return false; }
  }

  // 1 円 = perYenRate 通貨。換算する向きと、正なら上乗せ、負なら差し引く手数料（%）。
  public static Fraction Convert(Fraction amount, Fraction perYenRate, bool toForeign, Fraction feePercent) {
    Fraction v = toForeign ? amount * perYenRate : amount / perYenRate;
    // Multiplies by 1 + fee/100, so a fee of -3 gives ×0.97 and +5 gives ×1.05.
    return v * (Fraction.FromInt(1) + feePercent / Fraction.FromInt(100));
  }

  // 手数料（%）を換算結果に当てる。円→外貨は ÷(1−%)（手数料を引かれても結果が残る売値）、
  // 外貨→円は ×(1−%)（手数料を引いたあとの受取額）。
  public static Fraction ApplyFee(Fraction converted, Fraction feePercent, bool toForeign) {
    // With fee 3, keep is 0.97: 100 toward foreign becomes about 103.09, and toward yen becomes
    // 97.
    Fraction keep = Fraction.FromInt(1) - feePercent / Fraction.FromInt(100);
    return toForeign ? converted / keep : converted * keep;
  }

  // decimals 桁に四捨五入して 10 進で返す（末尾の 0 は捨てない）
  public static string Round(Fraction v, int decimals, bool commas) {
    // Scales the numerator by 10^decimals, divides the magnitude, and rounds half up away from
    // zero. For 6499/1000 with 2 places, 649900 ÷ 1000 gives q 649 and r 900, and since 1800 ≥
    // 1000, q becomes 650, i.e. "6.50".
    BigInteger scale = BigInteger.Pow(10, decimals);
    BigInteger n = v.Num * scale;
    BigInteger d = v.Den;
    bool neg = n.Sign < 0;
    n = BigInteger.Abs(n);
    BigInteger r;
    BigInteger q = BigInteger.DivRem(n, d, out r);
    if (r * 2 >= d) q += 1;
    // Padding guarantees at least one integer digit: q 5 with 2 places gives "005", i.e. "0.05".
    string s = q.ToString(CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');
    string intPart = s.Substring(0, s.Length - decimals);
    string fracPart = decimals > 0 ? s.Substring(s.Length - decimals) : "";
    if (commas) {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < intPart.Length; i++) {
        // Inserts a comma before each group of three digits counted from the right: "1234567"
        // becomes "1,234,567".
        if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(',');
        sb.Append(intPart[i]);
      }
      intPart = sb.ToString();
    }
    // The sign is dropped when the rounded value is zero, so -0.001 gives "0.00" rather than
    // "-0.00".
    bool zero = q.IsZero;
    return (neg && !zero ? "-" : "") + intPart
      + (fracPart.Length > 0 ? "." + fracPart : "");
  }
}
}
