using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    public class RateTests
    {
        [Fact]
        public void FeeKeepsTheSalePriceWhenSellingAndDeductsWhenReceiving()
        {
            Fraction hundred = Fraction.FromInt(100), fee = Fraction.FromInt(20);
            Assert.Equal("125.00", RateService.Round(RateService.ApplyFee(hundred, fee, true), 2, false));
            Assert.Equal("80.00", RateService.Round(RateService.ApplyFee(hundred, fee, false), 2, false));
        }
    }
}
