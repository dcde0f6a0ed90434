/*
 * Splits a scraped price string into an exact amount and a currency code, returning false when the
 * text cannot be read as a single price. The text passes through a fixed pipeline: length and
 * newline checks, removal of bracketed notes and tax or shipping wording, full-width digit
 * folding, currency detection, separator normalisation, and a final strict number pattern. For
 * example, "1,980円（税込）" loses "（税込）", yields JPY from 円, and leaves "1,980", which becomes the
 * amount 1980.
 */
using System;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace ClipStock
{
    // 商品ページの価格テキストを金額と通貨に分解する。
    //  - "税込" 等の注記が付いていても価格部分を取り出す（"1,980円（税込）"）。
    // どう読んでも決められない形は false を返し、呼び出し側で中立表示へ落とす。
    public static class PriceParser
    {
        // 記号と通貨コード。他の記号を含む長い記号を先に並べる。
        private static readonly string[,] Symbols = {
            { "US$", "USD" },
            { "NT$", "TWD" }, { "HK$", "HKD" }, { "S$", "SGD" }, { "AU$", "AUD" }, { "CA$", "CAD" }, { "A$", "AUD" }, { "C$", "CAD" },
            { "R$", "BRL" }, { "MX$", "MXN" }, { "RM", "MYR" }, { "Rp", "IDR" }, { "₱", "PHP" }, { "₫", "VND" }, { "฿", "THB" }, { "₩", "KRW" },
            { "€", "EUR" }, { "£", "GBP" }, { "￥", "JPY" }, { "¥", "JPY" }, { "円", "JPY" }, { "元", "CNY" }, { "$", "USD" }
        };

        public static bool TryParse(string text, out Fraction amount, out string currency)
        {
            amount = Fraction.FromInt(0);
            currency = null;
            if (string.IsNullOrEmpty(text)) return false;

            // 注記・送料文言を落とす。
            string t = text.Trim();
            // Anything over 40 characters or spanning lines is rejected before any regex work is
            // done.
            if (t.Length == 0 || t.Length > 40 || t.Contains("\n")) return false;
            // Drops one or more bracketed notes of up to ten characters, with full-width or ASCII
            // brackets in any mix.
            t = Regex.Replace(t, @"[（(][^）)]{0,10}[）)]", "");
            t = Regex.Replace(t, @"税込み?|税抜き?|税別|送料無料|送料込み?|～|〜|から|より", "");
            // 全角→半角（数字とカンマ。通貨記号は別に扱う）。
            t = t.Replace("\u3000", " ").Trim();
            var sb = new StringBuilder();
            foreach (char c in t)
            {
                char x = c;
                // Folds full-width digits onto ASCII by their offset from the full-width zero, so
                // '３' becomes '3'.
                if (x >= '０' && x <= '９') x = (char)('0' + (x - '０'));
                else if (x == '，') x = ',';
                else if (x == '．') x = '.';
                sb.Append(x);
            }
            t = sb.ToString();

            // 通貨記号を外す（ISOコードを優先）。
            string sym = null;
            // An ISO code written as a whole word wins over any symbol, and only its first
            // occurrence is removed.
            var iso = Regex.Match(t, @"\b(JPY|USD|EUR|GBP|CNY|KRW|HKD|AUD|CAD|CHF|SGD|MYR|THB|PHP|VND|IDR|TWD|BRL|MXN|CLP|COP)\b");
            if (iso.Success)
            {
                sym = iso.Groups[1].Value;
                t = t.Remove(iso.Index, iso.Length);
            }
            else
            {
                // The first table entry found anywhere in the text wins, so "US$12" resolves to
                // USD rather than matching the bare "$".
                for (int i = 0; i < Symbols.GetLength(0); i++)
                {
                    int at = t.IndexOf(Symbols[i, 0], StringComparison.Ordinal);
                    if (at >= 0) { sym = Symbols[i, 1]; t = t.Remove(at, Symbols[i, 0].Length); break; }
                }
            }
            t = t.Trim();

            // 数値部。1,980　12.50　3.450.000　4.180,00　のいずれか。
            // 小数0桁の通貨の数字群が千区切りの並びなら「.」を「,」と読み替える（¥1.980 → 1980）。
            Currency cur = (sym != null) ? Currency.Find(sym) : null;
            // The minus is set aside so the separator patterns, which are anchored at a digit, can
            // test the digits alone.
            bool neg = t.StartsWith("-");
            string num = neg ? t.Substring(1) : t;
            if (cur != null && cur.Decimals == 0 && Regex.IsMatch(num, @"^[0-9]{1,3}(\.[0-9]{3})+$"))
                num = num.Replace(".", ",");
            else if (cur != null && cur.Decimals == 2 && Regex.IsMatch(num, @"^[0-9]{1,3}(\.[0-9]{3})*,[0-9]{2}$"))
                num = num.Replace(".", "").Replace(",", ".");   // 4.180,00 → 4180.00
            t = (neg ? "-" : "") + num;
            // Accepts either correctly grouped thousands or plain digits, with an optional
            // fraction; "1,98" or "12,3456" fail here.
            var m = Regex.Match(t, @"^-?([0-9]{1,3}(,[0-9]{3})+|[0-9]+)(\.[0-9]+)?$");
            if (!m.Success) return false;

            string norm = t.Replace(",", "");
            // 入力が巨大でも落ちないように桁数で打ち切る（15桁で十分）。
            if (norm.TrimStart('-').Replace(".", "").Length > 15) return false;
            amount = Fraction.Parse(norm.TrimStart('-'));
            if (norm.StartsWith("-")) amount = -amount;
            // A price with no recognised symbol or code is taken as yen.
            currency = sym ?? "JPY";
            return true;
        }
    }
}
