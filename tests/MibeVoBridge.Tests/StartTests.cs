/*
 * Checks that the add-on's watcher follows the platform's accounts. It lists connected accounts
 * and shows sim accounts only after ShowSim and a Rescan. A disconnected account drops out. The
 * JSON snapshot includes only enabled accounts, each with its open positions.
 */
using System.Collections.Generic;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using Xunit;

namespace MibeVoBridge.Tests
{
    /// <summary>The start joins the watcher to the platform's accounts.</summary>
    public sealed class StartTests
    {
        [Fact]
        public void WatcherListsConnectedAccountsAndSnapshotsSharedPositions()
        {
            // Two connected accounts are set up; the using releases the platform when the test
            // ends.
            using var p = new Platform("Apex1", "Apex2");
            var watcher = MibeVoBridgeAddOn.Watcher;
            Assert.Equal(new[] { "Apex1", "Apex2" }, watcher.VisibleAccounts().Select(a => a.Name));

            // Sim101 is listed only after Rescan reads the new setting, and it comes before the
            // other accounts.
            MibeVoBridgeAddOn.Settings.ShowSim = true;
            watcher.Rescan();
            Assert.Equal(new[] { "Sim101", "Apex1", "Apex2" }, watcher.VisibleAccounts().Select(a => a.Name));

            p["Apex2"].SetStatus(ConnectionStatus.Disconnected);
            // The disconnect is handled asynchronously, so the test polls until Apex2 leaves the
            // list.
            Platform.WaitFor(() => watcher.VisibleAccounts().All(a => a.Name != "Apex2"));

            MibeVoBridgeAddOn.Settings.EnabledAccounts.Add("Apex1");
            // A manual buy of 2 at 6000 should give a long position with qty 2 and avg 6000.
            Platform.Manual(p["Apex1"], Platform.Instr("ES", 6000), OrderAction.Buy, 2);
            Platform.WaitFor(() => p["Apex1"].Positions.Count == 1);
            var accounts = (List<object>)Json.Obj(Json.Parse(watcher.SnapshotFrame()))["accounts"];
            var apex = Json.Obj(Assert.Single(accounts));
            Assert.Equal("Apex1", Json.GetStr(apex, "name"));
            var position = Json.Obj(Assert.Single((List<object>)apex["positions"]));
            Assert.Equal("long", Json.GetStr(position, "side"));
            Assert.Equal(2, Json.GetNum(position, "qty"));
            Assert.Equal(6000, Json.GetNum(position, "avg"));
            Assert.Single(watcher.HistoryFrames());
        }
    }
}
