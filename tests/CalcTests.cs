using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    public class CalcTests
    {
        static string Eval(string expr, bool commas = false)
        {
            bool exact;
            return CalcEngine.Format(CalcEngine.Evaluate(expr), commas, out exact);
        }

        [Fact]
        public void EvaluatesFullWidthExpressionsWithPrecedenceAndPercent()
        {
            Assert.Equal("7", Eval("１＋２×３"));
            Assert.Equal("1,234,567.5", Eval("2469135÷2", true));
            Assert.Equal("6", Eval("2(3)"));
            Assert.Equal("1", Eval("2*50%"));
            Assert.Equal("-4", Eval("-(1+3)"));
        }

        [Fact]
        public void RepeatingDecimalsRoundAtTwelvePlaces()
        {
            bool exact;
            Assert.Equal("0.666666666667", CalcEngine.Format(CalcEngine.Evaluate("2/3"), false, out exact));
            Assert.False(exact);
        }

        [Theory]
        [InlineData("1+")]
        [InlineData("(1+2")]
        [InlineData("1+2)")]
        [InlineData("1..2")]
        [InlineData("")]
        [InlineData("1/0")]
        public void MalformedExpressionsRaiseCalcException(string expr)
        {
            Assert.Throws<CalcException>(() => CalcEngine.Evaluate(expr));
        }
    }

    public class PriceTests
    {
        [Theory]
        [InlineData("1,980円（税込）", "1980", "JPY")]
        [InlineData("S$12.50", "12.5", "SGD")]
        [InlineData("Rp 3.450.000", "3450000", "IDR")]
        [InlineData("R$ 4.180,00", "4180", "BRL")]
        [InlineData("USD 5", "5", "USD")]
        public void ReadsAmountAndCurrency(string text, string amount, string code)
        {
            Fraction f; string cur;
            Assert.True(PriceParser.TryParse(text, out f, out cur));
            bool exact;
            Assert.Equal(amount, f.ToDecimalString(12, out exact));
            Assert.Equal(code, cur);
        }

        [Theory]
        [InlineData("19,80")]
        [InlineData("about 5 dollars and more text than a price holds")]
        [InlineData("1\n2")]
        public void RefusesWhatIsNotOnePrice(string text)
        {
            Fraction f; string cur;
            Assert.False(PriceParser.TryParse(text, out f, out cur));
            Assert.Null(cur);
        }
    }

    public class RateTests
    {
        [Fact]
        public void ConvertsBothWaysAndRoundsHalfAwayFromZero()
        {
            Fraction perYen;
            Assert.True(RateService.TryParseNumber("6.1E-03", out perYen));
            Fraction zero = Fraction.FromInt(0);
            Assert.Equal("61.00", RateService.Round(RateService.Convert(Fraction.FromInt(10000), perYen, true, zero), 2, true));
            Assert.Equal("16,393", RateService.Round(RateService.Convert(Fraction.FromInt(100), perYen, false, zero), 0, true));
            Assert.Equal("-2.35", RateService.Round(-Fraction.Parse("2.345"), 2, false));
            Assert.Equal("0.00", RateService.Round(-Fraction.Parse("0.001"), 2, false));
        }

        [Fact]
        public void FeeKeepsTheSalePriceWhenSellingAndDeductsWhenReceiving()
        {
            Fraction hundred = Fraction.FromInt(100), fee = Fraction.FromInt(20);
            Assert.Equal("125.00", RateService.Round(RateService.ApplyFee(hundred, fee, true), 2, false));
            Assert.Equal("80.00", RateService.Round(RateService.ApplyFee(hundred, fee, false), 2, false));
        }

        [Theory]
        [InlineData("1e99")]
        [InlineData("1,5")]
        [InlineData(null)]
        public void RejectsNumbersItCannotRead(string s)
        {
            Fraction v;
            Assert.False(RateService.TryParseNumber(s, out v));
        }
    }
}
