// The example host: it does the platform's part for the add-on and no more. It sets up the instruments and the accounts
// (Sim101 plus the accounts named on its command line), creates MibeVoBridgeAddOn and moves it through SetDefaults and
// Active as the platform does, then reads the trader's typed commands and prints what the broker does. The add-on's
// window is WPF and does not run here, so its Pair, Unpair and Share buttons are typed commands too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;

static class Program
{
    const string Help = "commands: buy|sell <acct> <qty> <instr> [limit|stop <price>] | price <instr> <price> | move <order#> <price> | "
        + "cancel <order#> | flatten <acct> <instr> | connect|disconnect <acct> | accounts | pair <code> | unpair | share <acct> [orders] | quit";
    static readonly List<Order> orders = new List<Order>();

    static void Main(string[] args)
    {
        var names = new List<string>();
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--data" && i + 1 < args.Length) Globals.UserDataDir = args[++i]; else names.Add(args[i]);

        var front = MasterInstrument.All[0].GetNextExpiry(DateTime.Now).ToString("MM-yy");
        var prices = new Dictionary<string, double> { ["ES"] = 6000, ["MES"] = 6000, ["NQ"] = 21000, ["MNQ"] = 21000, ["YM"] = 44000,
            ["MYM"] = 44000, ["RTY"] = 2300, ["M2K"] = 2300, ["CL"] = 70, ["QM"] = 70, ["MCL"] = 70, ["GC"] = 2600, ["QO"] = 2600, ["MGC"] = 2600 };
        // Each front-month contract gets one fixed starting last price here, whereas the platform
        // takes last prices from the connected market data feed; after this, a price changes only
        // through the typed price command.
        foreach (var p in prices) Instrument.GetInstrument(p.Key + " " + front, false).SetLastPrice(p.Value);

        var accounts = new List<Account> { new Account("Sim101", new Connection("Simulated Data Feed", Provider.Simulator), 100000) };
        // Each account named on the command line gets a fixed 50000 cash balance on a made-up
        // broker connection, whereas on the platform a broker account's balance comes from the
        // broker itself.
        foreach (var n in names) accounts.Add(new Account(n, new Connection("Broker " + n, Provider.Broker), 50000));
        foreach (var a in accounts)
        {
            a.OrderUpdate += (s, e) => Console.WriteLine($"[{a.Name}] order #{Number(e.Order)} {e.Order.Name} {e.Order.OrderAction} {e.Order.OrderType} {e.Order.Quantity} {e.Order.Instrument.FullName}: {e.OrderState} filled {e.Filled} @ {e.AverageFillPrice} {e.Comment}");
            a.ExecutionUpdate += (s, e) => Console.WriteLine($"[{a.Name}] fill {e.Execution.MarketPosition} {e.Execution.Quantity} {e.Execution.Instrument.FullName} @ {e.Execution.Price}");
            a.PositionUpdate += (s, e) => Console.WriteLine($"[{a.Name}] position {e.Position.Instrument.FullName}: {e.MarketPosition} {e.Quantity} @ {e.AveragePrice}");
            lock (Account.All) Account.All.Add(a);
        }

        var addOn = new MibeVoBridgeAddOn();
        addOn.SetState(State.SetDefaults);
        addOn.SetState(State.Active);
        MibeVoBridgeAddOn.Client.StatusChanged += (st, detail) => Console.WriteLine("bridge: " + st + (detail.Length > 0 ? " (" + detail + ")" : ""));
        Console.WriteLine(addOn.Name + " " + BridgeClient.AddOnVersion + ": " + MibeVoBridgeAddOn.Client.Status + "; settings in " + Globals.UserDataDir);
        Console.WriteLine(Help);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            if (w[0] == "quit") break;
            try { Run(w, accounts); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        addOn.SetState(State.Terminated);
    }

    static void Run(string[] w, List<Account> accounts)
    {
        Account Acct(string n) => accounts.FirstOrDefault(a => a.Name == n) ?? throw new ArgumentException("no account " + n);
        Instrument Instr(string n) => Instrument.GetInstrument(n.Contains(' ') ? n : n + " " + MasterInstrument.All[0].GetNextExpiry(DateTime.Now).ToString("MM-yy"), false)
            ?? throw new ArgumentException("no instrument " + n);
        double Price(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        var settings = MibeVoBridgeAddOn.Settings;
        switch (w[0])
        {
            case "buy": case "sell":
            {
                var a = Acct(w[1]);
                var i = Instr(w[3]);
                var type = w.Length > 5 ? (w[4] == "limit" ? OrderType.Limit : OrderType.StopMarket) : OrderType.Market;
                double px = w.Length > 5 ? Price(w[5]) : 0;
                var o = a.CreateOrder(i, w[0] == "buy" ? OrderAction.Buy : OrderAction.Sell, type, OrderEntry.Manual, TimeInForce.Gtc, int.Parse(w[2]),
                    type == OrderType.Limit ? px : 0, type == OrderType.StopMarket ? px : 0, "", "", Globals.MaxDate, null);
                Number(o);
                a.Submit(new[] { o });
                break;
            }
            case "price": Instr(w[1]).SetLastPrice(Price(w[2])); break;
            case "move":
            {
                var o = orders[int.Parse(w[1]) - 1];
                if (o.OrderType == OrderType.Limit) o.LimitPriceChanged = Price(w[2]); else o.StopPriceChanged = Price(w[2]);
                o.Account.Change(new[] { o });
                break;
            }
            case "cancel": { var o = orders[int.Parse(w[1]) - 1]; o.Account.Cancel(new[] { o }); break; }
            case "flatten": Acct(w[1]).Flatten(new[] { Instr(w[2]) }); break;
            case "connect": Acct(w[1]).SetStatus(ConnectionStatus.Connected); break;
            case "disconnect": Acct(w[1]).SetStatus(ConnectionStatus.Disconnected); break;
            case "accounts":
                foreach (var a in accounts)
                {
                    Console.WriteLine($"{a.Name} ({a.Connection.Status}) cash {a.Get(AccountItem.CashValue, a.Denomination):0.##} unrealized {a.Get(AccountItem.UnrealizedProfitLoss, a.Denomination):0.##}"
                        + (settings.EnabledAccounts.Contains(a.Name) ? " shared" : "") + (settings.TradeAccounts.Contains(a.Name) ? " orders" : ""));
                    lock (a.Positions) foreach (var p in a.Positions) Console.WriteLine($"  {p.Instrument.FullName} {p.MarketPosition} {p.Quantity} @ {p.AveragePrice}");
                    lock (a.Orders) foreach (var o in a.Orders.Where(o => o.OrderState == OrderState.Working))
                        Console.WriteLine($"  #{Number(o)} {o.Name} {o.OrderAction} {o.OrderType} {o.Quantity} {o.Instrument.FullName} @ {(o.OrderType == OrderType.Limit ? o.LimitPrice : o.StopPrice)}");
                }
                break;
            case "pair":
                Console.WriteLine(MibeVoBridgeAddOn.Client.PairAsync(w[1]).Result ?? "paired");
                break;
            case "unpair": MibeVoBridgeAddOn.Client.Unpair(); break;
            case "share":
                settings.EnabledAccounts.Add(Acct(w[1]).Name);
                if (w.Length > 2 && w[2] == "orders") settings.TradeAccounts.Add(w[1]);
                settings.Save();
                MibeVoBridgeAddOn.Client.Send(MibeVoBridgeAddOn.Client.SnapshotProvider());
                break;
            default: Console.WriteLine(Help); break;
        }
    }

    /// <summary>The order's number for move and cancel.</summary>
    static int Number(Order o)
    {
        lock (orders)
        {
            int i = orders.IndexOf(o);
            if (i < 0) { orders.Add(o); i = orders.Count - 1; }
            return i + 1;
        }
    }
}
