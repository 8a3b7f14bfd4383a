using System.Windows;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>The add-on's start. The platform creates it and moves it through its states; the first activation loads
    /// the settings, builds the client, executor, copier and account watcher, joins them and connects when paired.
    /// The parts are static so the window and its tabs reach them.</summary>
    public class MibeVoBridgeAddOn : AddOnBase
    {
        public static BridgeSettings Settings { get; private set; }
        public static BridgeClient Client { get; private set; }
        internal static OrderExecutor Executor { get; private set; }
        public static LocalCopier Local { get; private set; }
        internal static AccountWatcher Watcher { get; private set; }

        // Only the instance that built the parts disposes them.
        bool built;

        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "MibeVo Bridge";
                Description = "Pairs NinjaTrader with MibeVo: runs its orders, reports account activity and copies a leader's trades to followers.";
            }
            else if (State == State.Active && Client == null)
            {
                built = true;
                Settings = BridgeSettings.Load();
                Client = new BridgeClient(Settings);
                Executor = new OrderExecutor(Settings, Client.Send);
                Local = new LocalCopier(Client.Send, Executor.HandleAsync);
                Watcher = new AccountWatcher(Settings, Executor);
                Executor.Local = Local;
                Client.Executor = Executor;
                Client.Local = Local;
                Client.SnapshotProvider = Watcher.SnapshotFrame;
                Client.HistoryProvider = Watcher.HistoryFrames;
                // A change in the connected accounts re-states them to MibeVo.
                Watcher.AccountsChanged += () => Client.Send(Watcher.SnapshotFrame());
                if (BridgeSettings.LoadToken() != null) Client.Start();
            }
            else if (State == State.Terminated && built)
            {
                built = false;
                Client.Dispose();
                Watcher.Dispose();
                Local.Dispose();
                Executor.Dispose();
                Client = null;
            }
        }
    }

    /// <summary>Adds "MibeVo Bridge" to the Control Center's New menu; it opens the add-on's window.</summary>
    public class MibeVoBridgeMenu : AddOnBase
    {
        private NTMenuItem newMenu, item;

        protected override void OnWindowCreated(Window window)
        {
            var cc = window as ControlCenter;
            if (cc == null) return;
            newMenu = cc.FindFirst("ControlCenterMenuItemNew") as NTMenuItem;
            if (newMenu == null) return;
            item = new NTMenuItem { Header = "MibeVo Bridge" };
            item.Click += (s, e) => new BridgeWindow().Show();
            newMenu.Items.Add(item);
        }

        protected override void OnWindowDestroyed(Window window)
        {
            if (!(window is ControlCenter) || item == null) return;
            if (newMenu != null && newMenu.Items.Contains(item)) newMenu.Items.Remove(item);
            item = null;
        }
    }
}
