/*
 * Drives the add-on's copy path end to end: each test creates accounts on the test Platform, pairs
 * through Start, applies one copy group through Copy, then places manual leader orders and waits
 * for follower positions, working exits and copy_result frames. Orders, Working, Pos and Held read
 * the platform's order and position lists under their locks and poll, so a test fails by timing
 * out in WaitFor rather than on a race. Copy can be called again mid-test to change the group's
 * settings.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using Xunit;

namespace MibeVoBridge.Tests
{
    /// <summary>Manual-order reports, exit fitting and the local copier, through the add-on as its start joins it.</summary>
    public sealed class CopyTests
    {
        /// <summary>
        /// Full instrument name, the root plus the Platform's front-month suffix, for place
        /// commands that take a name where Manual takes an Instrument.
        /// </summary>
        static readonly string ES = "ES " + Platform.Front;

        /// <summary>Shares every account with orders allowed, pairs, and applies the group led by "Lead" ('-quoted JSON).</summary>
        static void Start(Platform p, bool pro, string followers, int fastTicks = 0, string limits = "{}")
        {
            // Account.All is enumerated under its own lock, the same pattern the helpers below use
            // for Orders and Positions.
            lock (Account.All)
                foreach (var a in Account.All) { MibeVoBridgeAddOn.Settings.EnabledAccounts.Add(a.Name); MibeVoBridgeAddOn.Settings.TradeAccounts.Add(a.Name); }
            p.Pair();
            Copy(pro, followers, fastTicks, limits);
        }

        static void Copy(bool pro, string followers, int fastTicks = 0, string limits = "{}")
        {
            // Every ' becomes a double quote in one pass, followers and limits included, so those
            // fragments use single quotes too and no account name may contain one; Copy(true,
            // "{'acct':'F1'}") yields
            // {"groups":[{"leader":"Lead","pro":true,"fast_stop_ticks":0,"followers":[{"acct":"F1"}]}],"limits":{}}.
            MibeVoBridgeAddOn.Local.ApplyConfig((Dictionary<string, object>)Json.Parse(("{'groups':[{'leader':'Lead','pro':" + (pro ? "true" : "false")
                + ",'fast_stop_ticks':" + fastTicks + ",'followers':[" + followers + "]}],'limits':" + limits + "}").Replace('\'', '"')));
        }

        /// <summary>
        /// Copies the list under its lock so the LINQ queries run on a snapshot while the platform
        /// keeps adding orders.
        /// </summary>
        static Order[] Orders(Platform p, string a) { lock (p[a].Orders) return p[a].Orders.ToArray(); }

        /// <summary>
        /// Working RD- orders as "name:quantity", for example "RD-S-fit-1:2", so whole sets compare
        /// as strings.
        /// </summary>
        static string[] Working(Platform p, string a)
            => Orders(p, a).Where(o => o.Name.StartsWith("RD-") && o.OrderState == OrderState.Working).Select(o => o.Name + ":" + o.Quantity).ToArray();

        /// <summary>
        /// Net signed position over every position of the root: a short of 2 counts as -2, so one
        /// number covers long, short and flat.
        /// </summary>
        static int Pos(Platform p, string a, string root)
        {
            lock (p[a].Positions)
                return p[a].Positions.Where(x => x.Instrument.MasterInstrument.Name == root)
                    .Sum(x => x.MarketPosition == MarketPosition.Short ? -x.Quantity : x.Quantity);
        }

        /// <summary>Waits for the position and its working exits (one leg of each kind, its price and quantity; NaN: no such leg).</summary>
        static void Held(Platform p, string a, string root, int pos, double stop, double target)
        {
            // Position and both legs are checked in one predicate, so the wait ends only when all
            // of them agree at the same moment.
            Platform.WaitFor(() =>
            {
                var w = Orders(p, a).Where(o => o.OrderState == OrderState.Working && o.Instrument.MasterInstrument.Name == root).ToList();
                // NaN asks for no working order of that type; otherwise exactly one, whose limit
                // price (Limit) or stop price (StopMarket) equals px exactly and whose quantity is
                // the absolute position, so a short of -2 needs legs of 2.
                bool Leg(OrderType t, double px) => double.IsNaN(px) ? w.All(o => o.OrderType != t)
                    : w.Count(o => o.OrderType == t) == 1 && w.Any(o => o.OrderType == t && (t == OrderType.Limit ? o.LimitPrice : o.StopPrice) == px && o.Quantity == System.Math.Abs(pos));
                return Pos(p, a, root) == pos && Leg(OrderType.StopMarket, stop) && Leg(OrderType.Limit, target);
            });
        }

        static Dictionary<string, object> Result(string follower, string status, string message = "")
            => Platform.WaitReceived("copy_result", f => Json.GetStr(f, "follower") == follower && Json.GetStr(f, "status") == status
                && Json.GetStr(f, "message").Contains(message));

        [Fact]
        public void LeaderEntryCopiesMappedAndReversedWithSwappedExitsOnlyWithPro()
        {
            using var p = new Platform("Lead", "F1", "F2");
            // Pro is on here, so both followers also receive the leader's exits.
            Start(p, true, "{'acct':'F1','contract_type':'micro','multiplier':2,'max':30},{'acct':'F2','reverse':true}");
            var es = Platform.Instr("ES", 6000);
            // Registered so F1's micro mapping has an instrument to trade.
            Platform.Instr("MES", 6000);
            Platform.Manual(p["Lead"], es, OrderAction.Buy, 2);
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 2, OrderType.Limit, 6020);
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 2, OrderType.StopMarket, 5990);

            // 2 ES x 2 = 40 MES, capped at 30; the reversed follower's stop sits at the leader's target.
            Held(p, "F1", "MES", 30, 5990, 6020);
            Held(p, "F2", "ES", -2, 6020, 5990);
            Assert.Equal("MES " + Platform.Front, Json.GetStr(Result("F1", "executed"), "instrument"));
            Assert.Equal("SELL", Json.GetStr(Result("F2", "executed"), "action"));
            // Sorting makes the check independent of the order in which the followers were served.
            Assert.Equal(new[] { "F1 BUY executed", "F2 SELL executed" },
                MibeVoBridgeAddOn.Local.RecentCopies().Select(e => e.Follower + " " + e.Action + " " + e.Status).OrderBy(s => s));

            // Without Pro a further entry, its stop already working, is skipped for each follower.
            Copy(false, "{'acct':'F1'},{'acct':'F2','reverse':true}");
            Platform.Manual(p["Lead"], es, OrderAction.Buy, 1);
            foreach (var f in new[] { "F1", "F2" })
            {
                Result(f, "skipped", "MibeVo Pro is required");
                // Each follower still has the three orders from the first copy, entry and two
                // exits, so nothing was placed for the skipped entry.
                Assert.Equal(3, Orders(p, f).Length);
            }
        }

        [Fact]
        public void BreachedLimitsBlockAndAPastResetAsksForConfigOnce()
        {
            using var p = new Platform("Lead", "F1", "F2");
            // A next_reset already behind NowEditStamp, so F1's day is due to roll over when the
            // config is applied.
            long past = (long)LocalCopier.NowEditStamp() - 60000;
            // F1 has used its one trade for the day; F2 has no limits at all.
            Start(p, true, "{'acct':'F1'},{'acct':'F2'}", 0, "{'F1':{'max_trades_per_day':1,'trades_today':1,'next_reset':" + past + "}}");
            var es = Platform.Instr("ES", 6000);
            // The leader's stop exists before the entry, so F2 receives a stop and no target.
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 1, OrderType.StopMarket, 5990);
            Platform.Manual(p["Lead"], es, OrderAction.Buy, 1);

            Held(p, "F2", "ES", 1, 5990, double.NaN);
            Assert.Equal("Max trades per day of 1 reached. No order was placed.", Json.GetStr(Result("F1", "blocked"), "message"));
            Assert.Empty(Orders(p, "F1"));

            // The expired reset leads to one config_request frame; WaitFor is given a longer limit
            // of 40000 for it.
            Platform.WaitFor(() => Platform.Received("config_request") != null, 40000);
            Platform.WaitFor(() => MibeVoBridgeAddOn.Local.EditLimits.Count == 0);
            Assert.Single(Platform.Service.Frames, s => s.Contains("\"config_request\""));
        }

        [Fact]
        public void FastCopyThenLeaderStopsAndExitsRebracketAndCloseFollowers()
        {
            using var p = new Platform("Lead", "F1", "F2");
            // F1 doubles the leader's size; fast_stop_ticks of 8 lets an entry copy before the
            // leader has any stop.
            Start(p, true, "{'acct':'F1','multiplier':2},{'acct':'F2','reverse':true}", 8);
            var es = Platform.Instr("ES", 6000);
            Platform.Manual(p["Lead"], es, OrderAction.Buy, 2);

            // No leader stop yet: copied at once with an 8-tick stop and no target.
            Held(p, "F1", "ES", 4, 5998, double.NaN);
            // 8 ticks of 0.25 is 2 points: F1 long 4 gets 6000 - 2 = 5998, the reversed F2 short 2
            // gets 6002.
            Held(p, "F2", "ES", -2, 6002, double.NaN);
            Result("F1", "executed", "fast copy");

            // The leader's stop arrives: 10 points for F1; F2 (reversed) keeps its stop and takes it as its target.
            var stop = Platform.Manual(p["Lead"], es, OrderAction.Sell, 2, OrderType.StopMarket, 5990);
            Held(p, "F1", "ES", 4, 5990, double.NaN);
            Held(p, "F2", "ES", -2, 6002, 5990);

            // Moving the leader's stop through Change re-prices both followers: F1's stop and F2's
            // target follow it to 5995.
            stop.StopPriceChanged = 5995;
            p["Lead"].Change(new[] { stop });
            Held(p, "F1", "ES", 4, 5995, double.NaN);
            Held(p, "F2", "ES", -2, 6002, 5995);

            // A target added later joins the leader's bracket: F1 takes it as its target, F2 as its stop.
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 2, OrderType.Limit, 6010);
            Held(p, "F1", "ES", 4, 5995, 6010);
            Held(p, "F2", "ES", -2, 6010, 5995);

            // Selling 1 of the leader's 2 halves each follower, F1 from 4 to 2 and F2 from -2 to
            // -1, with exits resized to match.
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 1);
            Held(p, "F1", "ES", 2, 5995, 6010);
            Held(p, "F2", "ES", -1, 6010, 5995);
            Platform.Manual(p["Lead"], es, OrderAction.Sell, 1);
            Held(p, "F1", "ES", 0, double.NaN, double.NaN);
            Held(p, "F2", "ES", 0, double.NaN, double.NaN);
            // The reversed follower's final close result reports action CLOSE_SELL with Close in
            // its message.
            Assert.Equal("CLOSE_SELL", Json.GetStr(Result("F2", "executed", "Close"), "action"));
        }

        [Fact]
        public void NonLeaderReportsManualTradesAndExitsFitNewestBracketFirst()
        {
            using var p = new Platform("Lead", "A", "F1");
            // A is neither leader nor follower, so its manual trades are reported but never
            // copied.
            Start(p, true, "{'acct':'F1'}");
            var es = Platform.Instr("ES", 6000);
            // Two brackets on A through the executor: fit-1 buys 2 with a 10-point stop and
            // 20-point target, fit-2 buys 3 with 12 and 24; .Result blocks until each ack.
            foreach (var (id, qty, sl) in new[] { ("fit-1", 2, 10.0), ("fit-2", 3, 12.0) })
            {
                var ack = MibeVoBridgeAddOn.Executor.HandleAsync(new BridgeCommand { Type = "place", CmdId = id, Acct = "A", Instrument = ES,
                    Side = "buy", OrderType = "market", Qty = qty, Sl = new ExitLeg { Points = sl }, Tp = new ExitLeg { Points = 2 * sl } }).Result;
                Assert.Contains("\"ok\":true", ack);
            }
            // 5 long with one stop and one target per bracket, named RD-S- and RD-T- plus the
            // cmd_id.
            Platform.WaitFor(() => Pos(p, "A", "ES") == 5 && Working(p, "A").Length == 4);

            Platform.Manual(p["A"], es, OrderAction.Buy, 1);
            var stop = Platform.Manual(p["A"], es, OrderAction.Sell, 1, OrderType.StopMarket, 5990);
            var entry = Platform.WaitReceived("manual_entry");
            // The manual stop at 5990 under the 6000 price is reported as sl_points 10.
            Assert.Equal(("A", "buy", 1.0, 10.0), (Json.GetStr(entry, "acct"), Json.GetStr(entry, "side"), Json.GetNum(entry, "qty"), Json.GetNum(entry, "sl_points")));

            stop.StopPriceChanged = 5995;
            p["A"].Change(new[] { stop });
            Assert.Equal(5, Json.GetNum(Platform.WaitReceived("manual_bracket"), "sl_points"));

            Platform.Manual(p["A"], es, OrderAction.Sell, 3);
            var exit = Platform.WaitReceived("manual_exit");
            // Selling 3 of the 6 held reports qty 3 and 3 remaining.
            Assert.Equal(("long", 3.0, 3.0), (Json.GetStr(exit, "side"), Json.GetNum(exit, "qty"), Json.GetNum(exit, "remaining")));
            // 5 bracketed exits for 3 open: the newest bracket (3) drops to 1, the older keeps 2.
            Platform.WaitFor(() => Working(p, "A").OrderBy(s => s).SequenceEqual(new[] { "RD-S-fit-1:2", "RD-S-fit-2:1", "RD-T-fit-1:2", "RD-T-fit-2:1" }));
            // No copy_result is sent, since A leads no group.
            Assert.Null(Platform.Received("copy_result"));
        }
    }
}
