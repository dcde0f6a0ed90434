/*
 * Evaluates a typed arithmetic expression exactly as a Fraction and formats results for display.
 * Normalize first turns full-width digits and other operator symbols into ASCII and drops spaces
 * and commas. Evaluate then runs a recursive-descent parser over that string, with one shared
 * position passed by ref: sums call products, products call signs, signs call postfix percent, and
 * that reads a number or a parenthesized sum. Every parse error is thrown as CalcException with a
 * Japanese message.
 */
using System;
using System.Windows.Forms;

namespace ClipStock
{
    public static class CalcEngine
    {
        /// <summary>表示の小数桁</summary>
        public const int DisplayDecimals = 12;

        /// <summary>
        /// 式に使われた表記ゆれを正規化する
        /// （全角・大文字X・×・÷・−・全角カッコ など）
        /// </summary>
        public static string Normalize(string expr)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char raw in (expr ?? ""))
            {
                char c = raw;
                // Full-width digits are contiguous like ASCII ones, so the offset keeps the value,
                // e.g. '３' becomes '3'.
                if (c >= '０' && c <= '９') c = (char)('0' + (c - '０'));
                switch (c)
                {
                    case ' ':
                    case ',':
                    case '　':
                    case '，':
                        // Separators are dropped rather than kept, so "1,000" reads as 1000 and "1
                        // 2" as 12.
                        continue;
                    case 'X':
                    case 'x':
                    case '×':
                    case '＊':
                        c = '*'; break;
                    case '÷':
                    case '／':
                        c = '/'; break;
                    case '−':
                    case 'ー':
                    case '－':
                        c = '-'; break;
                    case '＋':
                        c = '+'; break;
                    case '．':
                        c = '.'; break;
                    case '（':
                        c = '('; break;
                    case '）':
                        c = ')'; break;
                    case '％':
                        c = '%'; break;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static Fraction Evaluate(string expr)
        {
            string s = Normalize(expr);
            if (s.Length == 0) throw new CalcException("式がありません");
            int pos = 0;
            Fraction val = ParseSum(s, ref pos);
            // ParseSum stops at the first character no level accepts, so leftover input means a
            // syntax error, and a stray ')' gets its own message.
            if (pos != s.Length)
            {
                if (s[pos] == ')') throw new CalcException("カッコが合っていません");
                throw new CalcException("式が正しくありません");
            }
            return val;
        }

        private static Fraction ParseSum(string s, ref int pos)
        {
            var acc = ParseProduct(s, ref pos);
            while (pos < s.Length && (s[pos] == '+' || s[pos] == '-'))
            {
                char op = s[pos++];
                var rhs = ParseProduct(s, ref pos);
                acc = op == '+' ? acc + rhs : acc - rhs;
            }
            return acc;
        }

        private static Fraction ParseProduct(string s, ref int pos)
        {
            var acc = ParseUnary(s, ref pos);
            // A '(' or digit right after a factor counts as multiplication, so "2(3+1)" gives 8
            // and "(1+2)3" gives 9.
            while (pos < s.Length && (s[pos] == '*' || s[pos] == '/' ||
                                      s[pos] == '(' || char.IsDigit(s[pos])))
            {
                char op = s[pos];
                if (op == '*' || op == '/') pos++;
                else op = '*';  // 2(..)のような暗黙の掛け算
                var rhs = ParseUnary(s, ref pos);
                acc = op == '*' ? acc * rhs : acc / rhs;
            }
            return acc;
        }

        private static Fraction ParseUnary(string s, ref int pos)
        {
            // Signs nest by recursion, so "--5" is 5, and because this level sits under products,
            // "-2*3" is (-2)*3.
            if (pos < s.Length && (s[pos] == '-' || s[pos] == '+'))
            {
                char op = s[pos++];
                var v = ParseUnary(s, ref pos);
                return op == '-' ? -v : v;
            }
            return ParsePostfix(s, ref pos);
        }

        private static Fraction ParsePostfix(string s, ref int pos)
        {
            var v = ParsePrimary(s, ref pos);
            // Each '%' divides once more by 100, so "50%%" is 1/200 and "200*5%" is 10; percent
            // binds tighter than a sign, so "-5%" is -(5/100).
            while (pos < s.Length && s[pos] == '%')
            {
                pos++;
                v = v / Fraction.FromInt(100);  // 5% = 5/100
            }
            return v;
        }

        private static Fraction ParsePrimary(string s, ref int pos)
        {
            if (pos >= s.Length) throw new CalcException("式が途中で終わっています");
            if (s[pos] == '(')
            {
                pos++;
                var v = ParseSum(s, ref pos);
                if (pos >= s.Length || s[pos] != ')') throw new CalcException("カッコが閉じていません");
                pos++;
                return v;
            }
            int start = pos;
            bool dot = false;
            while (pos < s.Length && (char.IsDigit(s[pos]) || s[pos] == '.'))
            {
                if (s[pos] == '.')
                {
                    if (dot) throw new CalcException("小数点が2つあります");
                    dot = true;
                }
                pos++;
            }
            // Reached when a number is expected but an operator or ')' is here, e.g. "2*)".
            if (pos == start) throw new CalcException("数字がありません");
            string num = s.Substring(start, pos - start);
            if (num == ".") throw new CalcException("数字がありません");
            return Fraction.Parse(num);
        }

        /// <summary>結果を表示用に整形する</summary>
        public static string Format(Fraction f, bool commas, out bool exact)
        {
            // exact comes straight from ToDecimalString; the grouping below only rewrites the
            // text.
            string s = f.ToDecimalString(DisplayDecimals, out exact);
            if (!commas) return s;
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            int dot = s.IndexOf('.');
            string intPart = dot < 0 ? s : s.Substring(0, dot);
            string frac = dot < 0 ? "" : s.Substring(dot);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < intPart.Length; i++)
            {
                // A comma goes before each digit whose remaining count, itself included, is a
                // multiple of three: "1234567" gets commas before '2' and '5', giving "1,234,567".
                // The sign and fraction are split off first so they are never grouped.
                if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(',');
                sb.Append(intPart[i]);
            }
            return (neg ? "-" : "") + sb + frac;
        }

        /// <summary>式の表示用整形（× ÷ −）</summary>
        public static string Pretty(string expr)
        {
            // Normalizing first means 'x' and '＊' also show as ×, and the plain hyphen is shown as
            // the minus sign.
            return Normalize(expr)
                .Replace("*", "×")
                .Replace("/", "÷")
                .Replace("-", "−");
        }
    }
}
