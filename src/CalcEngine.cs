/*
 * Evaluates arithmetic expressions typed as text into exact Fraction values and formats the
 * results for display. Evaluate first runs Normalize to fold fullwidth and typographic symbols
 * into ASCII operators and to drop spaces and commas. A recursive-descent parser then walks the
 * string through a shared position index, in this order: sum, product, unary sign, percent suffix,
 * then a parenthesis or a number.
 */
using System;
using System.Numerics;
using System.Text;

namespace ClipStock {
	public static class CalcEngine {
		public const int DisplayDecimals = 12;

		public static string Normalize (string expr) {
			StringBuilder sb = new StringBuilder ();
			foreach (char raw in expr ?? "") {
				char c = raw;
				// Fullwidth digits U+FF10..U+FF19 map by offset to ASCII, so U+FF13 becomes '3'.
				if (c >= '\uFF10' && c <= '\uFF19')
					c = (char)('0' + (c - '\uFF10'));
				switch (c) {
					// Separators are dropped outright, so "1,234" parses as 1234.
					case ' ': case ',': case '\u3000': case '\uFF0C': continue;
					// The letter x also counts as multiply, so "3x4" gives 12.
					case 'X': case 'x': case '\u00D7': case '\uFF0A': c = '*'; break;
					case '\u00F7': case '\uFF0F': c = '/'; break;
					case '\u2212': case '\u30FC': case '\uFF0D': c = '-'; break;
					case '\uFF0B': c = '+'; break;
					case '\uFF0E': c = '.'; break;
					case '\uFF08': c = '('; break;
					case '\uFF09': c = ')'; break;
					case '\uFF05': c = '%'; break;
				}
				sb.Append (c);
			}
			return sb.ToString ();
		}

		public static Fraction Evaluate (string expr) {
			string s = Normalize (expr);
			if (s.Length == 0) throw new CalcException (Lang.T ("式がありません"));
			int pos = 0;
			Fraction r = ParseSum (s, ref pos);
			// Leftover text means parsing stopped early, and a stray ')' gets its own message.
			if (pos != s.Length) {
				if (s[pos] == ')') throw new CalcException (Lang.T ("カッコが合っていません"));
				throw new CalcException (Lang.T ("式が正しくありません"));
			}
			return r;
		}

		static Fraction ParseSum (string s, ref int pos) {
			Fraction r = ParseProduct (s, ref pos);
			while (pos < s.Length && (s[pos] == '+' || s[pos] == '-')) {
				char op = s[pos++];
				Fraction t = ParseProduct (s, ref pos);
				r = op == '+' ? r + t : r - t;
			}
			return r;
		}

		static Fraction ParseProduct (string s, ref int pos) {
			Fraction r = ParseUnary (s, ref pos);
			// An opening parenthesis or a digit right after a factor means implicit
			// multiplication, so "2(3)" gives 6 and "(1)2" gives 2.
			while (pos < s.Length && (s[pos] == '*' || s[pos] == '/' || s[pos] == '(' || char.IsDigit (s[pos]))) {
				char op = s[pos];
				if (op == '*' || op == '/') pos++; else op = '*';
				Fraction t = ParseUnary (s, ref pos);
				r = op == '*' ? r * t : r / t;
			}
			return r;
		}

		static Fraction ParseUnary (string s, ref int pos) {
			// Signs nest recursively, so "--3" gives 3. A sign binds looser than %, so "-50%" is
			// -(0.5).
			if (pos < s.Length && (s[pos] == '-' || s[pos] == '+')) {
				char c = s[pos++];
				Fraction x = ParseUnary (s, ref pos);
				return c == '-' ? -x : x;
			}
			return ParsePostfix (s, ref pos);
		}

		// Percent suffix practical meaning: "50%" -> 0.5, so "2×50%" -> 1.
		static Fraction ParsePostfix (string s, ref int pos) {
			Fraction r = ParsePrimary (s, ref pos);
			// Repeated suffixes divide again, so "5%%" gives 0.0005.
			while (pos < s.Length && s[pos] == '%') {
				pos++;
				r = r / Fraction.FromInt (100);
			}
			return r;
		}

		static Fraction ParsePrimary (string s, ref int pos) {
			if (pos >= s.Length) throw new CalcException (Lang.T ("式が途中で終わっています"));
			if (s[pos] == '(') {
				pos++;
				Fraction r = ParseSum (s, ref pos);
				if (pos >= s.Length || s[pos] != ')') throw new CalcException (Lang.T ("カッコが閉じていません"));
				pos++;
				return r;
			}
			int start = pos;
			bool dot = false;
			// Digits and dots are consumed greedily. A lone "." is rejected below, and any other
			// run goes to Fraction.Parse.
			while (pos < s.Length && (char.IsDigit (s[pos]) || s[pos] == '.')) {
				if (s[pos] == '.') {
					if (dot) throw new CalcException (Lang.T ("小数点が2つあります"));
					dot = true;
				}
				pos++;
			}
			if (pos == start) throw new CalcException (Lang.T ("数字がありません"));
			string text = s.Substring (start, pos - start);
			if (text == ".") throw new CalcException (Lang.T ("数字がありません"));
			return Fraction.Parse (text);
		}

		public static string Format (Fraction f, bool commas, out bool exact) {
			string txt = f.ToDecimalString (DisplayDecimals, out exact);
			if (!commas) return txt;
			// The sign is removed before grouping, otherwise "-123" would become "-,123".
			bool neg = txt.StartsWith ("-");
			if (neg) txt = txt.Substring (1);
			int dot = txt.IndexOf ('.');
			string head = dot < 0 ? txt : txt.Substring (0, dot);
			string tail = dot < 0 ? "" : txt.Substring (dot);
			StringBuilder sb = new StringBuilder ();
			for (int i = 0; i < head.Length; i++) {
				// A comma goes before each digit whose remaining count is a multiple of three, so
				// for "1234567" the positions i=1 and i=4 give "1,234,567".
				if (i > 0 && (head.Length - i) % 3 == 0) sb.Append (',');
				sb.Append (head[i]);
			}
			return (neg ? "-" : "") + sb + tail;
		}

		public static string Pretty (string expr) {
			// Normalize has already folded x and the fullwidth symbols, so every operator shows in
			// one typographic form.
			return Normalize (expr).Replace ("*", "×").Replace ("/", "÷").Replace ("-", "−");
		}
	}
}
