using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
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

    /// <summary>
    /// A fresh CLIPSTOCK_HOME for one test; on Dispose the old value and the static fields of the
    /// given classes (their caches) are put back.
    /// </summary>
    sealed class TempHome : IDisposable
    {
        public readonly string Local;
        readonly string oldHome = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
        readonly List<Action> undo = new List<Action>();

        public TempHome(params Type[] statics)
        {
            string home = Path.Combine(Path.GetTempPath(), "clipstock-test-" + Guid.NewGuid().ToString("N"));
            Local = Path.Combine(home, "local");
            Directory.CreateDirectory(Local);
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", home);
            foreach (Type t in statics)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral) continue;
                    object v = f.GetValue(null);
                    var d = v as IDictionary;
                    if (!f.IsInitOnly) undo.Add(() => f.SetValue(null, v));
                    else if (d != null)
                    {
                        var saved = new List<DictionaryEntry>();
                        foreach (DictionaryEntry e in d) saved.Add(e);
                        undo.Add(() => { d.Clear(); foreach (DictionaryEntry e in saved) d[e.Key] = e.Value; });
                    }
                }
        }

        public void Write(string name, string text) { File.WriteAllText(Path.Combine(Local, name), text); }

        public void Dispose()
        {
            foreach (Action a in undo) a();
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", oldHome);
        }
    }

    public class CalcPanelTests
    {
        static CalcPanel Typed(string keys, out string copied)
        {
            var p = new CalcPanel();
            string c = null;
            p.CopyText += t => c = t;
            foreach (char ch in keys) p.TypeChar(ch);
            copied = c;
            return p;
        }

        [Fact]
        public void CalculatorTabCopiesTheAnswerAndPastesWithCommas()
        {
            string copied, pasted = null;
            CalcPanel p = Typed("１２３４×１０＝", out copied);
            Assert.Equal("12340", copied);
            p.DeliverText += t => pasted = t;
            p.SetCommas(true);
            p.CopyBoth();
            Assert.Equal("1234×10 = 12,340", pasted);
        }

        [Theory]
        [InlineData("(2+3×＝", "5")]
        [InlineData("1÷3＝×3＝", "1")]
        [InlineData("5−8＝×2＝", "-6")]
        public void UnfinishedInputIsClosedAndResultsCarryOnExactly(string keys, string answer)
        {
            string copied;
            Typed(keys, out copied);
            Assert.Equal(answer, copied);
        }

        [Fact]
        public void AnErrorIsShownAndTheTypedExpressionStays()
        {
            string copied, expr, result, err;
            bool preview;
            Typed("1÷0＝", out copied).GetDisplay(out expr, out result, out preview, out err);
            Assert.Null(copied);
            Assert.Equal("0では割れません", err);
            Assert.Equal("1÷0", expr);
        }

        [Fact]
        public void ADisplayTooNarrowForTwoCharactersStillDraws()
        {
            string copied;
            CalcPanel p = Typed("12+3", out copied);
            var display = (Control)typeof(CalcPanel).GetField("display", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
            p.Width = 30;
            display.Height = 80;
            Exception err = null;
            var paint = new Thread(() =>
            {
                try { using (var b = new Bitmap(30, 80)) display.DrawToBitmap(b, new Rectangle(0, 0, 30, 80)); }
                catch (Exception e) { err = e; }
            });
            paint.IsBackground = true;
            paint.Start();
            Assert.True(paint.Join(5000));
            Assert.Null(err);
        }

        [Theory]
        [InlineData("1-1/3000000000000000", "1")]
        [InlineData("0-1/3000000000000000", "0")]
        public void RoundingCarriesIntoTheUnitsAndDropsTheSignOfZero(string expr, string shown)
        {
            bool exact;
            Assert.Equal(shown, CalcEngine.Format(CalcEngine.Evaluate(expr), false, out exact));
        }
    }

    [Collection("CLIPSTOCK_HOME")]
    public class RateCacheTests
    {
        const string Rates = "{\"result\":\"success\",\"base_code\":\"JPY\",\"time_last_update_unix\":1767225600,\"rates\":{"
            + "\"JPY\":1,\"USD\":0.00625,\"EUR\":0.0058,\"GBP\":0.005,\"SGD\":0.0085,\"MYR\":0.029,\"THB\":0.22,"
            + "\"PHP\":0.37,\"VND\":170.5,\"IDR\":108,\"TWD\":0.21,\"KRW\":9.2,\"XXX\":0}}";

        [Fact]
        public void CopiedPricesConvertWithTheCachedRates()
        {
            using (var home = new TempHome(typeof(RateService)))
            {
                home.Write("rates.json", Rates);
                RateService.LoadCache();
                Assert.False(RateService.NeedsRefresh);
                Fraction none;
                Assert.False(RateService.TryGetPerYen("XXX", out none));

                var s = new AppSettings { RateEnabled = true };
                var p = new CalcPanel { Settings = s };
                foreach (var c in new[] { new[] { "US$12.50", "2,000" }, new[] { "1,980円", "12.38" } })
                {
                    Fraction amount, value, rate;
                    string code;
                    Assert.True(PriceParser.TryParse(c[0], out amount, out code));
                    p.FeedAmount(amount, code);
                    Assert.True(p.TryCurrentValue(out value));
                    Assert.True(RateService.TryGetPerYen(s.RateCurrency, out rate));
                    int dec = s.RateToForeign ? Currency.Find(s.RateCurrency).Decimals : 0;
                    Assert.Equal(c[1], RateService.Round(RateService.Convert(value, rate, s.RateToForeign, Fraction.FromInt(0)), dec, true));
                }
                Assert.Equal("USD", s.RateCurrency);
            }
        }

        [Theory]
        [InlineData("\"base_code\":\"JPY\"", "\"base_code\":\"USD\"")]
        [InlineData("\"EUR\":0.0058,\"GBP\":0.005,\"SGD\":0.0085,", "")]
        public void ARejectedFeedLeavesTheLoadedRates(string find, string replace)
        {
            using (var home = new TempHome(typeof(RateService)))
            {
                home.Write("rates.json", Rates);
                RateService.LoadCache();
                home.Write("rates.json", Rates.Replace("0.00625", "1").Replace(find, replace));
                RateService.LoadCache();
                Fraction usd;
                Assert.True(RateService.TryGetPerYen("USD", out usd));
                Assert.Equal("0.00625", RateService.Round(usd, 5, false));
            }
        }
    }

    [Collection("CLIPSTOCK_HOME")]
    public class SaleFeedTests
    {
        static readonly DateTime Now = new DateTime(2026, 6, 10, 3, 0, 0, DateTimeKind.Utc);   // 12:00 JST

        static string Sale(string id, string mall, string kind, string start, string end, string entryFrom, string page = "https://sale-feed.example/s")
        {
            return "{\"id\":\"" + id + "\",\"mall\":\"" + mall + "\",\"name\":\"Sale " + id + "\",\"kind\":\"" + kind
                + "\",\"page\":\"" + page + "\",\"start\":\"" + start + "\",\"end\":\"" + end + "\""
                + (entryFrom == null ? "" : ",\"entryFrom\":\"" + entryFrom + "\"") + "}";
        }

        static readonly string Feed = "{\"sales\":["
            + Sale("later", "amazon", "event", "2026-06-11T09:00:00+09:00", "2026-06-12T09:00:00+09:00", "2026-06-10T00:00:00+09:00") + ","
            + Sale("entry", "yahoo", "entry", "2026-06-10T00:00:00+09:00", "2026-06-12T00:00:00+09:00", "2026-06-09T00:00:00+09:00") + ","
            + Sale("live", "rakuten", "event", "2026-06-09T20:00:00+09:00", "2026-06-11T01:59:00+09:00", null) + ","
            + Sale("ended", "rakuten", "event", "2026-06-01T00:00:00+09:00", "2026-06-10T11:00:00+09:00", null) + ","
            + Sale("notyet", "yahoo", "event", "2026-06-10T20:00:00+09:00", "2026-06-11T20:00:00+09:00", null) + ","
            + Sale("elsewhere", "rakuten", "event", "2026-06-09T20:00:00+09:00", "2026-06-11T20:00:00+09:00", null, "https://other.example/s") + ","
            + Sale("mall", "other", "event", "2026-06-09T20:00:00+09:00", "2026-06-11T20:00:00+09:00", null)
            + "]}";

        static string Ids(List<SaleItem> items)
        {
            var ids = new List<string>();
            foreach (SaleItem s in items) ids.Add(s.Id);
            return string.Join(",", ids);
        }

        [Fact]
        public void TheTickerShowsTheCachedSalesLiveFirst()
        {
            using (var home = new TempHome(typeof(SaleFeed)))
            {
                home.Write("sales.json", Feed);
                SaleFeed.LoadCache();
                Assert.False(SaleFeed.NeedsRefresh);
                List<SaleItem> active = SaleFeed.Active(Now);
                Assert.Equal("live,entry,later", Ids(active));
                Assert.Equal("あと13時間", SaleFeed.Remain(active[0], Now));
                Assert.Equal("明日9時から", SaleFeed.Remain(active[2], Now));
            }
        }

        [Fact]
        public void AStripThatNoLongerScrollsStartsAtItsFirstChip()
        {
            using (var home = new TempHome(typeof(SaleFeed)))
            {
                home.Write("sales.json", "{\"sales\":[" + Sale("a", "rakuten", "event", "2026-01-01T00:00:00+09:00", "2099-01-01T00:00:00+09:00", null) + ","
                    + Sale("b", "yahoo", "event", "2026-01-01T00:00:00+09:00", "2099-01-01T00:00:00+09:00", null) + "]}");
                SaleFeed.LoadCache();
                using (var form = new Form { Width = 400, Height = 100 })
                {
                    var ticker = new SaleTicker { Width = 60 };
                    form.Controls.Add(ticker);
                    form.Show();
                    var offset = typeof(SaleTicker).GetField("offset", BindingFlags.Instance | BindingFlags.NonPublic);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    while ((float)offset.GetValue(ticker) < 5 && sw.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(10); }
                    Assert.True((float)offset.GetValue(ticker) >= 5);
                    ticker.Width = 5000;
                    Assert.Equal(0f, (float)offset.GetValue(ticker));
                }
            }
        }

        [Fact]
        public void AnUnreadableFeedLeavesTheLoadedSales()
        {
            using (var home = new TempHome(typeof(SaleFeed)))
            {
                home.Write("sales.json", Feed);
                SaleFeed.LoadCache();
                home.Write("sales.json", "{\"sales\":{}}");
                SaleFeed.LoadCache();
                Assert.Equal(3, SaleFeed.Active(Now).Count);
            }
        }
    }

    [Collection("CLIPSTOCK_HOME")]
    public class UpdaterTests
    {
        static string Info(string key, object value)
        {
            var d = new Dictionary<string, object>
            {
                { "version", "1.7.0" }, { "url", "https://updates.example/kopipe/ClipStock-1.7.0.zip" },
                { "sha256", new string('a', 64) }, { "size", 123456 }, { "notes", "fixes" },
                { "signature", Convert.ToBase64String(new byte[384]) },
            };
            if (value == null) d.Remove(key); else d[key] = value;
            return new JavaScriptSerializer().Serialize(d);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not base64!")]
        public void AnUpdateNoticeParsesButAForgedSignatureIsRefused(string signature)
        {
            UpdateInfo u = Updater.ParseInfo(Info("signature", signature ?? Convert.ToBase64String(new byte[384])));
            Assert.NotNull(u);
            Assert.Equal(123456L, u.Size);
            Assert.True(Updater.NewerThanCurrent(u.Version));
            Assert.False(Updater.Verify(u));
        }

        [Theory]
        [InlineData("url", "https://elsewhere.example/kopipe/ClipStock.zip")]
        [InlineData("size", 50L * 1024 * 1024 + 1)]
        [InlineData("sha256", "abc")]
        [InlineData("signature", null)]
        [InlineData("version", "next")]
        public void NoticesOutsideTheRulesAreDropped(string key, object value)
        {
            Assert.Null(Updater.ParseInfo(Info(key, value)));
        }

        [Theory]
        [InlineData("1.7.0", "1.7.0")]
        [InlineData(MainForm.Version, null)]
        public void OnlyANewerStagedBuildIsOffered(string staged, string offered)
        {
            using (var home = new TempHome())
            {
                string dir = Path.Combine(home.Local, "update");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "ClipStock.new.exe"), "");
                File.WriteAllText(Path.Combine(dir, "ready.json"), staged + "\nnotes");
                Assert.Equal(offered, Updater.ReadyVersion);
            }
        }

        [Fact]
        public void AnUnknownNetworkCostCountsAsMetered()
        {
            using (new TempHome())
                Assert.True(Updater.IsMetered());
        }
    }
}
