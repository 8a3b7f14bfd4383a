/*
 * Unit tests for the add-on's standalone helpers, each called directly with no platform or
 * service: the JSON reader and writer, command frames read into BridgeCommand, the capped ack
 * store, exit-price and exit-trimming math, contract mapping between sizes, and the risk-limit
 * check. Expected values are worked out by hand, so the cases double as examples of each helper's
 * rules.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using Xunit;

namespace MibeVoBridge.Tests
{
    public class JsonTests
    {
        [Fact]
        public void Parse_ReadsEveryKindOfValue()
        {
            // Numbers read as doubles (-2e3 gives -2000.0); an escaped backslash before n stays a
            // backslash and the letter n, unlike the escape that makes a newline.
            var d = Json.Obj(Json.Parse(" {\"a\": [1.5, -2e3, true, false, null], \"s\": \"q\\\"b\\\\n\\n\\u00e9\", \"o\": {}} "));
            var a = (List<object>)d["a"];
            Assert.Equal(new object[] { 1.5, -2000.0, true, false, null }, a.ToArray());
            Assert.Equal("q\"b\\n\n\u00e9", Json.GetStr(d, "s"));
            Assert.Empty(Json.Obj(d["o"]));
            // Keys are case-sensitive, GetNum gives NaN for a value that isn't a number, and
            // GetStr accepts a null object.
            Assert.False(d.ContainsKey("A"));
            Assert.True(double.IsNaN(Json.GetNum(d, "s")));
            Assert.Null(Json.GetStr(null, "s"));
        }

        [Fact]
        public void Format_EscapesAndUsesInvariantCulture()
        {
            var was = Thread.CurrentThread.CurrentCulture;
            // A culture whose decimal separator is a comma, yet Num must still write a point; the
            // finally restores the thread's culture for the tests that follow.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("-1234.5", Json.Num(-1234.5));
                // 0.1 + 0.2 must round-trip to the same double, so Num writes enough digits to
                // tell it apart from 0.3.
                Assert.Equal(0.1 + 0.2, (double)Json.Parse(Json.Num(0.1 + 0.2)));
            }
            finally { Thread.CurrentThread.CurrentCulture = was; }
            // Quote and backslash take their short escapes, newline and control character 1 become
            // four-digit escapes, and parsing the output gives the text back.
            Assert.Equal("\"a\\\"b\\\\c\\u000a\\u0001\"", Json.Str("a\"b\\c\n\u0001"));
            Assert.Equal("a\"b\\c\n\u0001", Json.Parse(Json.Str("a\"b\\c\n\u0001")));
            Assert.Equal("null", Json.Str(null));
            Assert.Equal("true", Json.Bool(true));
        }

        /// <summary>
        /// Each row breaks one rule: empty text, unclosed object, missing colon, unquoted key,
        /// unterminated string, unknown escape, short unicode escape, cut-off literal, a second
        /// decimal point, and text after the value.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1")]
        [InlineData("{\"a\" 1}")]
        [InlineData("{a:1}")]
        [InlineData("\"abc")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("tru")]
        [InlineData("1.2.3")]
        [InlineData("{} x")]
        public void Parse_MalformedThrowsFormatException(string text)
        {
            Assert.Throws<System.FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void ReadString_NotJsonGivesNull()
        {
            Assert.Equal("t1", Json.ReadString("{\"token\":\"t1\"}", "token"));
            // Unlike Parse, ReadString gives null instead of throwing when the text isn't JSON,
            // such as an HTML error page.
            Assert.Null(Json.ReadString("<html>502 Bad Gateway</html>", "error"));
        }

        [Fact]
        public void Num_NaNAndInfinityGiveNull()
        {
            // JSON has no literal for NaN or the infinities, so Num writes null for them.
            Assert.Equal("null", Json.Num(double.NaN));
            Assert.Equal("null", Json.Num(double.PositiveInfinity));
            Assert.Equal("null", Json.Num(double.NegativeInfinity));
        }
    }

    public class BridgeCommandTests
    {
        static Dictionary<string, object> Frame(string json) => Json.Obj(Json.Parse(json));

        [Fact]
        public void From_ReadsCommandFrame()
        {
            // Wire names map to properties: t to Type, cmd_id to CmdId, order_type to OrderType,
            // and the sl object becomes an ExitLeg.
            var c = BridgeCommand.From(Frame("{\"t\":\"place\",\"cmd_id\":\"c1\",\"acct\":\"Sim1\",\"instrument\":\"MNQ 06-26\",\"side\":\"buy\","
                + "\"order_type\":\"limit\",\"qty\":2,\"limit\":21000.25,\"tag\":\"x\",\"sl\":{\"points\":10},\"tp\":null}"));
            Assert.Equal(("place", "c1", "Sim1", "MNQ 06-26", "buy", "limit", "x"), (c.Type, c.CmdId, c.Acct, c.Instrument, c.Side, c.OrderType, c.Tag));
            Assert.Equal(2, c.Qty);
            Assert.Equal(21000.25, c.Limit);
            // An absent stop reads as NaN, and an explicit null tp gives a null leg.
            Assert.True(double.IsNaN(c.Stop));
            Assert.Equal(10, c.Sl.Points);
            Assert.Null(c.Tp);
        }

        [Fact]
        public void From_WithoutCmdIdIsNull()
        {
            // From gives null rather than a command with no id.
            Assert.Null(BridgeCommand.From(Frame("{\"t\":\"place\",\"acct\":\"Sim1\",\"qty\":1}")));
        }
    }

    public class AckMemoryTests
    {
        [Fact]
        public void Put_ForgetsTheOldestPastCapacity()
        {
            var m = new AckMemory(2);
            // With capacity 2, the third Put drops the first key and keeps the other two.
            m.Put("a", "1"); m.Put("b", "2"); m.Put("c", "3");
            Assert.Null(m.Get("a"));
            Assert.Equal("2", m.Get("b"));
            Assert.Equal("3", m.Get("c"));
        }
    }

    public class BracketMathTests
    {
        static readonly ExitLeg Two = new ExitLeg { Points = 2 };

        [Fact]
        public void ExitPrice_PutsLegsOnTheProtectiveSide()
        {
            // The two flags choose the side: equal flags put the leg 2 points below the price,
            // different flags 2 points above.
            Assert.Equal(98, BracketMath.ExitPrice(true, true, 100, Two, 0.25));
            Assert.Equal(102, BracketMath.ExitPrice(true, false, 100, Two, 0.25));
            Assert.Equal(102, BracketMath.ExitPrice(false, true, 100, Two, 0.25));
            Assert.Equal(98, BracketMath.ExitPrice(false, false, 100, Two, 0.25));
        }

        [Fact]
        public void ExitPrice_RoundsToTheTick()
        {
            // 100.1 - 0.3 = 99.8 rounds to the nearest 0.25 tick, 99.75; 1.33 - 0.1 = 1.23 rounds
            // to 1.2 on a 0.1 tick.
            Assert.Equal(99.75, BracketMath.ExitPrice(true, true, 100.1, new ExitLeg { Points = 0.3 }, 0.25));
            Assert.Equal(1.2, BracketMath.ExitPrice(false, false, 1.33, new ExitLeg { Points = 0.1 }, 0.1));
        }

        [Fact]
        public void ExitPrice_WrongSideIsNaN()
        {
            // 0.1 below 100 rounds back to 100 on a 0.25 tick.
            Assert.True(double.IsNaN(BracketMath.ExitPrice(true, true, 100, new ExitLeg { Points = 0.1 }, 0.25)));
        }

        [Fact]
        public void FitExits_TrimsNewestFirst()
        {
            // Trimming starts at the front: 6 held against 3 open leaves 3 to remove, so the first
            // 1 goes to 0, the 3 drops to 1 and the 2 is kept.
            Assert.Equal(new[] { 0, 1, 2 }, BracketMath.FitExits(new List<int> { 1, 3, 2 }, 3));
        }
    }

    public class ContractPairsTests
    {
        [Theory]
        [InlineData("ES 06-26", 2, "micro", "MES 06-26", 20)]
        [InlineData("MCL 06-26", 10, "mini", "QM 06-26", 2)]
        [InlineData("MNQ 06-26", 3, "standard", "MNQ 06-26", 3)]
        public void Convert_MapsRootAndScalesQty(string name, double qty, string type, string want, double wantQty)
        {
            Assert.True(ContractPairs.Convert(name, qty, type, out var instrument, out var q));
            Assert.Equal((want, wantQty), (instrument, q));
        }

        [Fact]
        public void Convert_RootWithoutPairFails()
        {
            Assert.False(ContractPairs.Convert("6E 06-26", 1, "micro", out _, out _));
        }
    }

    public class RiskMathTests
    {
        /// <summary>
        /// Builds RiskLimits from a JSON row; Check returns the blocking reason or null and may
        /// move peak.
        /// </summary>
        static string Check(string rules, double balance, double equity, double realized, int opens, ref double peak)
            => RiskMath.Check(RiskLimits.From(Json.Obj(Json.Parse(rules))), balance, equity, realized, opens, ref peak);

        [Theory]
        [InlineData("{\"daily_loss\":500}", 50000, 49800, -300, 0, "Daily loss limit of $500 reached")]
        [InlineData("{\"daily_profit\":800}", 50000, 50000, 800, 0, "Daily profit target of $800 reached")]
        [InlineData("{\"weekly_loss\":1000,\"week_pnl\":-900}", 50000, 50000, -100, 0, "Weekly loss limit of $1000 reached")]
        [InlineData("{\"weekly_profit\":1500,\"week_pnl\":1400}", 50000, 50100, 0, 0, "Weekly profit target of $1500 reached")]
        [InlineData("{\"max_trades_per_day\":3,\"trades_today\":2}", 50000, 50000, 0, 1, "Max trades per day of 3 reached")]
        [InlineData("{\"max_drawdown\":2000,\"starting_balance\":50000,\"trail_basis\":\"equity\"}", 50000, 48000, 0, 0, "Max drawdown of $2000 reached")]
        public void Check_BlocksAtEachLimit(string rules, double balance, double equity, double realized, int opens, string reason)
        {
            double peak = 0;
            Assert.Equal(reason, Check(rules, balance, equity, realized, opens, ref peak));
        }

        [Fact]
        public void Check_TrailingPeakMoves()
        {
            const string rules = "{\"max_drawdown\":2000,\"starting_balance\":50000,\"drawdown_type\":\"trailing\"}";
            double peak = 0;
            // A new high of 51000 lifts the peak, putting the floor at 49000, so a balance there
            // is blocked.
            Assert.Null(Check(rules, 51000, 51000, 0, 0, ref peak));
            Assert.Equal(51000, peak);
            Assert.NotNull(Check(rules, 49000, 49000, 0, 0, ref peak));
        }

        [Fact]
        public void Check_TrailToBeStopsAtStartingBalance()
        {
            const string rules = "{\"max_drawdown\":2000,\"starting_balance\":50000,\"drawdown_type\":\"trail_to_be\"}";
            // Peak 53000 less 2000 would put the floor at 51000, but it stops at the 50000
            // starting balance: 50500 passes and 50000 is blocked.
            double peak = 53000;
            Assert.Null(Check(rules, 50500, 50500, 0, 0, ref peak));
            Assert.NotNull(Check(rules, 50000, 50000, 0, 0, ref peak));
        }

        [Fact]
        public void Check_AllZeroRowPasses()
        {
            double peak = 0;
            // Zero limits are off, so even -5000 equity and 9 opens pass.
            Assert.Null(Check("{\"daily_loss\":0,\"max_drawdown\":0,\"max_trades_per_day\":0}", 0, -5000, -5000, 9, ref peak));
        }
    }
}
