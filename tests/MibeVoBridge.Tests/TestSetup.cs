using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using BridgeServer;
using Xunit;

// The platform's accounts, the settings folder and the add-on's parts are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MibeVoBridge.Tests
{
    /// <summary>The platform's part: a fresh settings folder, Sim101 plus the named broker accounts, and the add-on moved
    /// through SetDefaults and Active; Terminated on dispose.</summary>
    sealed class Platform : IDisposable
    {
        public static readonly string Front = MasterInstrument.All[0].GetNextExpiry(DateTime.Now).ToString("MM-yy");
        readonly MibeVoBridgeAddOn addOn = new MibeVoBridgeAddOn();

        public Platform(params string[] accounts)
        {
            Globals.UserDataDir = Directory.CreateTempSubdirectory("mibevo-").FullName;
            lock (Account.All)
            {
                Account.All.Clear();
                Account.All.Add(new Account("Sim101", new Connection("Simulated Data Feed", Provider.Simulator), 100000));
                foreach (var n in accounts) Account.All.Add(new Account(n, new Connection("Broker", Provider.Broker), 50000));
            }
            addOn.SetState(State.SetDefaults);
            addOn.SetState(State.Active);
        }

        public Account this[string name] { get { lock (Account.All) return Account.All.First(a => a.Name == name); } }

        public static Instrument Instr(string root, double last)
        {
            var i = Instrument.GetInstrument(root + " " + Front, false);
            i.SetLastPrice(last);
            return i;
        }

        /// <summary>Places an order as the trader does, outside the add-on.</summary>
        public static Order Manual(Account a, Instrument i, OrderAction action, int qty, OrderType type = OrderType.Market, double price = 0)
        {
            var o = a.CreateOrder(i, action, type, OrderEntry.Manual, TimeInForce.Gtc, qty, type == OrderType.Limit ? price : 0,
                type == OrderType.StopMarket ? price : 0, "", "", Globals.MaxDate, null);
            a.Submit(new[] { o });
            return o;
        }

        public static void WaitFor(Func<bool> done, int ms = 8000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms) Thread.Sleep(20);
            Assert.True(done(), "timed out");
        }

        /// <summary>The service stand-in, on a free port for the whole run.</summary>
        public static readonly StandInServer Service = StartService();

        static StandInServer StartService()
        {
            var s = new StandInServer();
            s.Start(0);
            return s;
        }

        /// <summary>Points the add-on at the service, pairs it with a code for an account of the test's own, and waits
        /// for its hello and the config that answers it.</summary>
        public void Pair()
        {
            MibeVoBridgeAddOn.Settings.BaseUrl = Service.BaseUrl;
            Service.ClearFrames();
            Assert.Null(MibeVoBridgeAddOn.Client.PairAsync(Service.IssueCode(Guid.NewGuid().ToString("N"))).Result);
            WaitFor(() => Received("hello") != null && MibeVoBridgeAddOn.Local.HasConfig);
        }

        /// <summary>The newest frame of that type the service received that matches; null when none.</summary>
        public static Dictionary<string, object> Received(string t, Func<Dictionary<string, object>, bool> match = null)
        {
            foreach (var text in Service.Frames.Reverse())
            {
                if (!text.StartsWith("{")) continue;
                var f = Json.Obj(Json.Parse(text));
                if (Json.GetStr(f, "t") == t && (match == null || match(f))) return f;
            }
            return null;
        }

        public static Dictionary<string, object> WaitReceived(string t, Func<Dictionary<string, object>, bool> match = null)
        {
            WaitFor(() => Received(t, match) != null);
            return Received(t, match);
        }

        public void Dispose() { addOn.SetState(State.Terminated); }
    }
}
