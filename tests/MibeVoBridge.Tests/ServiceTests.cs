/*
 * Runs the add-on's connection and command handling through the test Platform and its Service end:
 * pairing and unpairing, status changes on drops and closes, resync order, command acks, and group
 * and limits edits answered through EditResult. Every test pairs first, then drives either the
 * service side (Send, Drop, Revoke, Resync) or the add-on side (Client, Local, Settings) and waits
 * on frames or statuses. Each step therefore runs against the live connection rather than calling
 * handlers directly.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using Xunit;

namespace MibeVoBridge.Tests
{
    /// <summary>The add-on as its start joins it, against the service stand-in.</summary>
    public sealed class ServiceTests
    {
        static BridgeClient Client => MibeVoBridgeAddOn.Client;

        [Fact]
        public void PairingConnectsWithHelloOrShowsTheError()
        {
            using var p = new Platform();
            // After Pair the client is Connected and its hello frame carries the install id from
            // Settings.
            p.Pair();
            Assert.Equal(BridgeStatus.Connected, Client.Status);
            Assert.Equal(MibeVoBridgeAddOn.Settings.InstallId, Json.GetStr(Platform.Received("hello"), "install_id"));

            // A start while connected replaces the connection; the old one's end neither breaks the new one nor takes its frames.
            var statuses = new List<BridgeStatus>();
            Client.StatusChanged += (status, detail) => { lock (statuses) statuses.Add(status); };
            // Each restart waits for the new connection's snapshot before the next, so 20
            // replacements run back to back; the 300 sleep then gives any late end of an old
            // connection time to report a status.
            for (int i = 0; i < 20; i++)
            {
                Platform.Service.ClearFrames();
                Client.Start();
                Platform.WaitReceived("snapshot");
            }
            System.Threading.Thread.Sleep(300);
            lock (statuses) Assert.DoesNotContain(BridgeStatus.Reconnecting, statuses);

            // Unpairing clears the stored token as well as the status.
            Client.Unpair();
            Assert.Equal(BridgeStatus.NotPaired, Client.Status);
            Assert.Null(BridgeSettings.LoadToken());
            // PairAsync returns error text rather than throwing: a rejected code, or a Couldn't
            // reach message when nothing answers at the base URL.
            Assert.Equal("Unknown pairing code", Client.PairAsync("WRONG12").Result);
            MibeVoBridgeAddOn.Settings.BaseUrl = "https://127.0.0.1:1/";
            Assert.StartsWith("Couldn't reach", Client.PairAsync("ABCDEFG").Result);
        }

        [Fact]
        public void ClosesAndDropsMoveTheStatusAsTheirCodesSay()
        {
            using var p = new Platform();
            p.Pair();
            // A dropped connection goes to Reconnecting and comes back without another pairing.
            Platform.Service.Drop();
            Platform.WaitFor(() => Client.Status == BridgeStatus.Reconnecting);
            Platform.WaitFor(() => Client.Status == BridgeStatus.Connected);

            // A second install on the same account takes the connection; the first keeps its token.
            using var second = new BridgeClient(MibeVoBridgeAddOn.Settings);
            second.Start();
            Platform.WaitFor(() => Client.Status == BridgeStatus.Stopped && second.Status == BridgeStatus.Connected);
            Assert.NotNull(BridgeSettings.LoadToken());

            // Revoking ends pairing for the client now connected and deletes the stored token.
            Platform.Service.Revoke();
            Platform.WaitFor(() => second.Status == BridgeStatus.NotPaired);
            Assert.Null(BridgeSettings.LoadToken());

            // A service that needs a newer add-on stops it with 4426; the token stays.
            using var strict = new BridgeServer.StandInServer();
            strict.Start(0, "99.0");
            var details = new List<string>();
            Client.StatusChanged += (status, detail) => { lock (details) details.Add(status + ":" + detail); };
            MibeVoBridgeAddOn.Settings.BaseUrl = strict.BaseUrl;
            // Pairing itself succeeds with a null error, but the connection is then stopped with
            // the update message.
            Assert.Null(Client.PairAsync(strict.IssueCode()).Result);
            Platform.WaitFor(() => { lock (details) return details.Exists(d => d.StartsWith("Stopped:Update the MibeVo Bridge add-on")); });
            Assert.Equal(BridgeStatus.Stopped, Client.Status);
            Assert.NotNull(BridgeSettings.LoadToken());
        }

        [Fact]
        public void ResyncSendsTheSnapshotThenTheExecutionReports()
        {
            using var p = new Platform("Apex1");
            p.Pair();
            MibeVoBridgeAddOn.Settings.EnabledAccounts.Add("Apex1");
            Platform.Manual(p["Apex1"], Platform.Instr("NQ", 21000), OrderAction.Buy, 1);
            Platform.WaitFor(() => p["Apex1"].Executions.Count == 1);
            // Frames are cleared first so the report and the order check below see only what
            // Resync sent.
            Platform.Service.ClearFrames();
            Platform.Service.Resync();
            var report = Platform.WaitReceived("execution_report");
            Assert.Equal("Apex1", Json.GetStr(report, "acct"));
            Assert.Equal("buy", Json.GetStr(report, "side"));
            // time is in Unix milliseconds and falls within the last minute.
            Assert.InRange(Json.GetNum(report, "time"), System.DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(),
                System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var frames = Platform.Service.Frames.ToList();
            Assert.True(frames.FindIndex(f => f.Contains("\"snapshot\"")) < frames.FindIndex(f => f.Contains("\"execution_report\"")));
        }

        /// <summary>
        /// frame holds the object's members without braces; cmd_id is prepended and the ack
        /// carrying the same id is awaited.
        /// </summary>
        static Dictionary<string, object> Command(string cmdId, string frame)
        {
            Platform.Service.Send("{\"cmd_id\":\"" + cmdId + "\"," + frame + "}");
            return Platform.WaitReceived("ack", f => Json.GetStr(f, "cmd_id") == cmdId);
        }

        [Fact]
        public void CommandsPlaceBracketCloseAndRebracketWithAcks()
        {
            using var p = new Platform("Apex1", "Apex2");
            p.Pair();
            var settings = MibeVoBridgeAddOn.Settings;
            settings.EnabledAccounts.UnionWith(new[] { "Apex1", "Apex2" });
            settings.TradeAccounts.Add("Apex1");
            var es = Platform.Instr("ES", 6000);
            var acct = p["Apex1"];
            // Buy 2 ES at market with a 10-point stop and 20-point target: from 6000 that is 5990
            // and 6020, in one OCO pair.
            const string place = "\"t\":\"place\",\"acct\":\"Apex1\",\"instrument\":\"ES\",\"side\":\"buy\",\"order_type\":\"market\",\"qty\":2,"
                + "\"sl\":{\"points\":10},\"tp\":{\"points\":20}";
            var ack = Command("c1", place);
            Assert.True((bool)ack["ok"]);
            Order Leg(string prefix, string root = "ES")
            {
                lock (acct.Orders)
                    return acct.Orders.FirstOrDefault(o => o.Name.StartsWith(prefix) && o.Instrument.MasterInstrument.Name == root && o.OrderState == OrderState.Working);
            }
            Platform.WaitFor(() => Leg("RD-S-") != null && Leg("RD-T-") != null);
            Assert.Equal(5990, Leg("RD-S-").StopPrice);
            Assert.Equal(6020, Leg("RD-T-").LimitPrice);
            Assert.Equal(Leg("RD-S-").Oco, Leg("RD-T-").Oco);

            // The same cmd_id returns the stored ack and places nothing.
            Platform.Service.ClearFrames();
            // The ack is replayed whole and the account still has three orders, the entry and its
            // two legs.
            Assert.Equal(ack, Command("c1", place));
            Assert.Equal(3, acct.Orders.Count);

            // Closing 1 of 2 long resizes both legs to 1.
            Assert.Equal("Submitted", Json.GetStr(Command("c2", "\"t\":\"close\",\"acct\":\"Apex1\",\"instrument\":\"ES\",\"side\":\"long\",\"qty\":1"), "state"));
            Platform.WaitFor(() => Leg("RD-S-")?.Quantity == 1 && Leg("RD-T-")?.Quantity == 1);
            // Rebracketing to 5 points from 6000 moves the stop to 5995.
            Assert.Equal("Changed", Json.GetStr(Command("c3", "\"t\":\"rebracket\",\"acct\":\"Apex1\",\"instrument\":\"ES\",\"sl\":{\"points\":5}"), "state"));
            Platform.WaitFor(() => Leg("RD-S-")?.StopPrice == 5995);

            // The second account is enabled but not allowed to trade, so orders there are refused.
            Assert.StartsWith("orders aren't allowed on Apex2", Json.GetStr(Command("c4", place.Replace("Apex1", "Apex2")), "error"));
            Assert.Equal("unsupported command cancel_all", Json.GetStr(Command("c5", "\"t\":\"cancel_all\",\"acct\":\"Apex1\""), "error"));

            // A position with a target alone takes a new stop as an OCO pair with that target.
            Platform.Instr("NQ", 21000);
            // The same place on NQ without the sl member gives a target at 21020 and no stop.
            Assert.True((bool)Command("c6", place.Replace("ES", "NQ").Replace("\"sl\":{\"points\":10},", ""))["ok"]);
            Platform.WaitFor(() => Leg("RD-T-", "NQ") != null);
            Assert.Null(Leg("RD-S-", "NQ"));
            Assert.True((bool)Command("c7", "\"t\":\"rebracket\",\"acct\":\"Apex1\",\"instrument\":\"NQ\",\"sl\":{\"points\":5}")["ok"]);
            // 20995 is 5 points under 21000; the existing target keeps its price and joins the new
            // stop's OCO.
            Platform.WaitFor(() => Leg("RD-S-", "NQ")?.StopPrice == 20995);
            Platform.WaitFor(() => Leg("RD-T-", "NQ")?.Oco == Leg("RD-S-", "NQ").Oco);
            Assert.Equal(21020, Leg("RD-T-", "NQ").LimitPrice);

            // The window's per-account max refuses a larger place; its pause refuses any place, but a close still runs.
            settings.MaxContracts["Apex1"] = 1;
            Assert.StartsWith("2 contracts is over this account's max of 1", Json.GetStr(Command("c8", place), "error"));
            settings.Paused = true;
            Assert.Equal("paused", Json.GetStr(Command("c9", place), "error"));
            // A close without qty flattens the whole position, reported as Flattening, even while
            // paused.
            Assert.Equal("Flattening", Json.GetStr(Command("c10", "\"t\":\"close\",\"acct\":\"Apex1\",\"instrument\":\"ES\",\"side\":\"long\""), "state"));
            Platform.WaitFor(() => acct.Positions.All(x => x.MarketPosition == MarketPosition.Flat || x.Instrument.MasterInstrument.Name != "ES"));
        }

        [Fact]
        public void GroupEditsAreAnsweredAndTheConfigFollows()
        {
            using var p = new Platform("Apex1", "Apex2");
            p.Pair();
            var results = new List<string>();
            Client.EditResult += (req, ok, stale, error) => { lock (results) results.Add(req + ":" + ok + ":" + stale); };
            var local = MibeVoBridgeAddOn.Local;
            // A new group without a GroupId; the saved copy in EditGroups carries the id reused
            // below.
            var group = new LocalCopier.EditGroup { Leader = "Apex1", Name = "Mine", Followers = { new LocalCopier.EditFollower { Acct = "Apex2" } } };
            local.SaveGroup(group, "r1");
            Platform.WaitFor(() => local.EditGroups.Count == 1);
            // Results read req:ok:stale, so r1 succeeded and wasn't stale.
            Assert.Contains("r1:True:False", results);
            var saved = local.EditGroups[0];
            Assert.Equal("Apex2", Assert.Single(saved.Followers).Acct);

            // An edit made elsewhere later than this one wins: the save comes back stale.
            Client.Send("{\"t\":\"group_save\",\"req\":\"r2\",\"group\":{\"leader\":\"Apex1\",\"group_id\":\"" + saved.GroupId
                + "\",\"name\":\"Theirs\",\"edited_at\":" + (LocalCopier.NowEditStamp() + 3600000) + "}}");
            Platform.WaitFor(() => local.EditGroups[0].Name == "Theirs");
            // Reusing the saved id makes the older local copy an edit of the same group, which is
            // refused as stale and leaves Theirs in place.
            group.GroupId = saved.GroupId;
            local.SaveGroup(group, "r3");
            Platform.WaitFor(() => results.Contains("r3:False:True"));
            Assert.Equal("Theirs", local.EditGroups[0].Name);
        }

        [Fact]
        public void LimitsEditsAreAnsweredAndTheConfigFollows()
        {
            using var p = new Platform("Apex1");
            p.Pair();
            var results = new List<string>();
            // Results read req:ok:error, so a success has nothing after the last colon.
            Client.EditResult += (req, ok, stale, error) => { lock (results) results.Add(req + ":" + ok + ":" + error); };
            var local = MibeVoBridgeAddOn.Local;
            local.SaveLimits("Apex1", "{\"enabled\":true,\"daily_loss\":500,\"drawdown_type\":\"static\"}", "l1");
            Platform.WaitFor(() => local.EditLimits.ContainsKey("Apex1"));
            Assert.Contains("l1:True:", results);
            Assert.Equal(500, Json.GetNum(local.EditLimits["Apex1"], "daily_loss"));

            // Deleting the only account's limits empties EditLimits.
            local.DeleteLimits("Apex1", "l2");
            Platform.WaitFor(() => local.EditLimits.Count == 0);
            Assert.Contains("l2:True:", results);
            // A save without an account is refused with ok false and an error.
            local.SaveLimits("", "{\"daily_loss\":1}", "l3");
            Platform.WaitFor(() => { lock (results) return results.Contains("l3:False:Limits need an account"); });
        }
    }
}
