/*
 * Exact rational arithmetic for a calculator, with conversion from decimal text and back to it.
 * Each constructed value is reduced to lowest terms with a positive denominator, so the operators
 * only form raw cross-products and let the constructor reduce them. A zero denominator or zero
 * divisor raises CalcException with a localised message. ToDecimalString prints terminating
 * fractions in full and rounds the others half-up to the requested number of decimals.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace ClipStock
{
    public struct Fraction
    {
        public readonly BigInteger Num;
        public readonly BigInteger Den;

        public Fraction(BigInteger num, BigInteger den)
        {
            if (den.IsZero) throw new CalcException(Lang.T("0では割れません"));
            if (den.Sign < 0) { num = -num; den = -den; }
            // For example 6/-4 becomes -6/4, then the gcd 2 reduces it to -3/2; a zero numerator
            // reduces to 0/1.
            BigInteger g = BigInteger.GreatestCommonDivisor(BigInteger.Abs(num), den);
            if (!g.IsZero && !g.IsOne) { num /= g; den /= g; }
            Num = num; Den = den.IsZero ? BigInteger.One : den;
        }

        public static Fraction FromInt(BigInteger n) { return new Fraction(n, BigInteger.One); }
        public bool IsZero { get { return Num.IsZero; } }
        public bool IsInteger { get { return Den.IsOne; } }

        public static Fraction operator +(Fraction a, Fraction b) { return new Fraction(a.Num * b.Den + b.Num * a.Den, a.Den * b.Den); }
        public static Fraction operator -(Fraction a, Fraction b) { return new Fraction(a.Num * b.Den - b.Num * a.Den, a.Den * b.Den); }
        public static Fraction operator *(Fraction a, Fraction b) { return new Fraction(a.Num * b.Num, a.Den * b.Den); }
        public static Fraction operator /(Fraction a, Fraction b)
        {
            if (b.Num.IsZero) throw new CalcException(Lang.T("0では割れません"));
            return new Fraction(a.Num * b.Den, a.Den * b.Num);
        }
        public static Fraction operator -(Fraction a) { return new Fraction(-a.Num, a.Den); }

        /// <summary>
        /// Commas are dropped, and the dot is removed with the denominator set to 10 to the number
        /// of digits after it: "1,234.50" gives 123450/100, reduced to 2469/2. An empty string
        /// gives 0; non-digit text makes BigInteger.Parse throw.
        /// </summary>
        public static Fraction Parse(string s)
        {
            s = s.Replace(",", "");
            int dot = s.IndexOf('.');
            string digits = dot < 0 ? s : s.Remove(dot, 1);
            if (digits.Length == 0) digits = "0";
            BigInteger n = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
            BigInteger d = dot < 0 ? BigInteger.One : BigInteger.Pow(10, s.Length - dot - 1);
            return new Fraction(n, d);
        }

        /// <summary>
        /// Terminating exactly when the reduced denominator has no prime factors besides 2 and 5,
        /// e.g. 3/8 yes, 1/6 no.
        /// </summary>
        public bool IsTerminating
        {
            get
            {
                BigInteger den = Den;
                while ((den % 2).IsZero) den /= 2;
                while ((den % 5).IsZero) den /= 5;
                return den.IsOne;
            }
        }

        /// <summary>
        /// Long division of |Num| by Den, one digit per step. Exact values get up to 100000 digits.
        /// Others get maxDecimals+1 digits, are cut to maxDecimals and rounded half-up on the extra
        /// digit, with a carry that can reach the integer part.
        /// </summary>
        public string ToDecimalString(int maxDecimals, out bool exact)
        {
            exact = IsTerminating;
            BigInteger n = BigInteger.Abs(Num);
            bool neg = Num.Sign < 0;
            BigInteger intPart = BigInteger.DivRem(n, Den, out BigInteger rem);

            var frac = new StringBuilder();
            int cap = exact ? 100000 : maxDecimals + 1;
            while (!rem.IsZero && frac.Length < cap)
            {
                rem *= 10;
                BigInteger d = BigInteger.DivRem(rem, Den, out rem);
                frac.Append((char)('0' + (int)d));
            }
            if (!exact)
            {
                // For example 2/3 with 3 decimals yields digits 6666, rounds to 667 and prints
                // "0.667"; 0.9996 would carry to "1".
                bool round = frac.Length > maxDecimals && frac[maxDecimals] >= '5';
                if (frac.Length > maxDecimals) frac.Length = maxDecimals;
                if (round)
                {
                    int i = frac.Length - 1;
                    while (i >= 0 && frac[i] == '9') { frac[i] = '0'; i--; }
                    if (i >= 0) frac[i] = (char)(frac[i] + 1); else intPart += 1;
                }
                while (frac.Length > 0 && frac[frac.Length - 1] == '0') frac.Length -= 1;
            }

            string s = intPart.ToString(CultureInfo.InvariantCulture);
            if (frac.Length > 0) s += "." + frac;
            bool zero = intPart.IsZero && frac.Length == 0;
            // No minus sign on a result that prints as zero, e.g. -1/3000 at 2 decimals gives "0".
            return (neg && !zero ? "-" : "") + s;
        }
    }

    /// <summary>
    /// Raised for calculation errors such as division by zero.
    /// </summary>
    public class CalcException : Exception
    {
        public CalcException(string message) : base(message) { }
    }
}
