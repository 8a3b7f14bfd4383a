using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>The connected accounts: every one is handed to the executor, and the visible ones (the built-in
    /// simulation accounts only with ShowSim) are listed in the window and, when shared, stated to MibeVo.</summary>
    internal sealed class AccountWatcher : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly BridgeSettings settings;
        private readonly OrderExecutor executor;
        private readonly object gate = new object();
        private List<Account> visible = new List<Account>();

        /// <summary>Fires after every rescan, on the thread that ran it.</summary>
        public event Action AccountsChanged;

        public AccountWatcher(BridgeSettings settings, OrderExecutor executor)
        {
            this.settings = settings;
            this.executor = executor;
            Account.AccountStatusUpdate += OnAccountStatus;
            Rescan();
        }

        public void Dispose() { Account.AccountStatusUpdate -= OnAccountStatus; }

        private void OnAccountStatus(object sender, AccountStatusEventArgs e) { Rescan(); }

        public List<Account> VisibleAccounts() { lock (gate) return visible.ToList(); }

        public void Rescan()
        {
            List<Account> connected;
            lock (Account.All)
                connected = Account.All.Where(a => a.Connection != null && a.Connection.Status == ConnectionStatus.Connected).ToList();
            // Hidden accounts are attached too, so their fills are still reported and copied.
            foreach (Account a in connected) executor.Attach(a);
            lock (gate) visible = connected.Where(a => settings.ShowSim || a.Connection.Options.Provider != Provider.Simulator).ToList();
            AccountsChanged?.Invoke();
        }

        /// <summary>Visible accounts that are shared with MibeVo.</summary>
        private List<Account> Shared() { return VisibleAccounts().Where(a => settings.EnabledAccounts.Contains(a.Name)).ToList(); }

        public string SnapshotFrame()
        {
            var b = new StringBuilder("{\"t\":\"snapshot\",\"accounts\":[");
            bool first = true;
            foreach (Account a in Shared())
            {
                if (!first) b.Append(',');
                first = false;
                var cur = a.Denomination;
                b.Append("{\"name\":").Append(Json.Str(a.Name))
                 .Append(",\"display_name\":").Append(Json.Str(a.DisplayName))
                 .Append(",\"connection\":").Append(Json.Str(a.Connection.Options.Name))
                 .Append(",\"orders\":").Append(Json.Bool(settings.TradeAccounts.Contains(a.Name)))
                 .Append(",\"max\":").Append(settings.MaxContractsFor(a.Name))
                 .Append(",\"currency\":").Append(Json.Str(cur.ToString()))
                 .Append(",\"cash\":").Append(Json.Num(a.Get(AccountItem.CashValue, cur)))
                 .Append(",\"realized\":").Append(Json.Num(a.Get(AccountItem.RealizedProfitLoss, cur)))
                 .Append(",\"unrealized\":").Append(Json.Num(a.Get(AccountItem.UnrealizedProfitLoss, cur)))
                 .Append(",\"positions\":[");
                lock (a.Positions)
                    b.Append(string.Join(",", a.Positions.Where(p => p.MarketPosition != MarketPosition.Flat).Select(p =>
                        "{\"instrument\":" + Json.Str(p.Instrument.FullName)
                        + ",\"side\":" + Json.Str(p.MarketPosition == MarketPosition.Long ? "long" : "short")
                        + ",\"qty\":" + p.Quantity + ",\"avg\":" + Json.Num(p.AveragePrice) + "}")));
                b.Append("]}");
            }
            return b.Append("]}").ToString();
        }

        /// <summary>One execution_report per execution of each shared account, sent after the snapshot on a resync.</summary>
        public List<string> HistoryFrames()
        {
            var frames = new List<string>();
            foreach (Account a in Shared())
                lock (a.Executions)
                    frames.AddRange(a.Executions.Select(x => OrderExecutor.FillFrame(x, "execution_report")));
            return frames;
        }

        /// <summary>Epoch milliseconds of the platform's local time, converted to UTC first.</summary>
        public static long UnixMs(DateTime t) { return (long)(t.ToUniversalTime() - Epoch).TotalMilliseconds; }
    }
}
