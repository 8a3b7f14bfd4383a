/*
 * Builds the add-on's main window. It is a tab control whose Accounts page shows the bridge
 * connection state and per-account sharing, order and size-cap settings, beside copy-group and
 * limits tabs and a version footer. The page redraws from the shared MibeVoBridgeAddOn client's
 * StatusChanged and the watcher's AccountsChanged events, and it unsubscribes from both when the
 * window closes. Each edit writes straight into MibeVoBridgeAddOn.Settings and saves it, and share
 * or order changes also push a fresh snapshot frame through the client. The Ui class adds small
 * control factories, a number parser and connection and shared-account lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Tools;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    public class BridgeWindow : NTWindow
    {
        /// <summary>
        /// The status text and light are fields so OnStatus can repaint them on any later status
        /// event; the text wraps because it can carry an appended detail or pairing error.
        /// </summary>
        private readonly TextBlock statusText = new TextBlock { Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        private readonly System.Windows.Shapes.Ellipse light = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 6, 0) };

        /// <summary>
        /// The pairing code input is limited to seven characters and forced to upper case, and it
        /// is trimmed before being handed to PairAsync.
        /// </summary>
        private readonly TextBox codeBox = new TextBox { Width = 110, MaxLength = 7, CharacterCasing = System.Windows.Controls.CharacterCasing.Upper };
        private readonly Button pairButton = new Button { Content = "Pair", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
        private readonly Button unpairButton = new Button { Content = "Unpair", Padding = new Thickness(10, 2, 10, 2) };
        /// <summary>
        /// The pairing row is a field so OnStatus can collapse it once the bridge is paired.
        /// </summary>
        private readonly StackPanel pairRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };

        /// <summary>
        /// OnAccounts empties and refills this panel each time, so it holds no state of its own
        /// between rebuilds.
        /// </summary>
        private readonly StackPanel accountList = new StackPanel();
        private readonly CheckBox showSim = new CheckBox { Content = "Show simulation accounts", Margin = new Thickness(0, 8, 0, 0) };
        private readonly CheckBox paused = new CheckBox { Content = "Pause MibeVo entries (closes still go through)", Margin = new Thickness(0, 4, 0, 0) };

        public BridgeWindow()
        {
            Caption = "MibeVo Bridge v0.8.1";
            Width = 640;
            Height = 620;

            var root = new StackPanel { Margin = new Thickness(12) };

            // --- connection ---
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
            statusRow.Children.Add(light);
            statusRow.Children.Add(statusText);
            root.Children.Add(statusRow);

            pairRow.Children.Add(new TextBlock { Text = "Pairing code", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            pairRow.Children.Add(codeBox);
            pairRow.Children.Add(pairButton);
            root.Children.Add(pairRow);
            root.Children.Add(unpairButton);

            // --- accounts ---
            root.Children.Add(new TextBlock { Text = "Accounts", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            // The account list is capped at 220 pixels and scrolls on its own inside the page.
            root.Children.Add(new ScrollViewer { Content = accountList, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            root.Children.Add(showSim);
            root.Children.Add(paused);

            // --- explanation ---
            root.Children.Add(new TextBlock
            {
                Text = "Share: MibeVo sees balances and positions. Orders: MibeVo alerts and the copier may trade it, every entry with its stop and target. Max: contracts per order (blank = no cap).",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.7,
                Margin = new Thickness(0, 10, 0, 0)
            });

            var tabs = new TabControl();
            // The whole Accounts page sits in another scroll viewer so the settings stay reachable
            // when the window is shorter than its content.
            tabs.Items.Add(new TabItem { Header = "Accounts", Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
            tabs.Items.Add(new TabItem { Header = "Copy Groups", Content = new CopyGroupsTab() });
            tabs.Items.Add(new TabItem { Header = "Limits", Content = new LimitsTab() });

            var version = new TextBlock { Text = "MibeVo Bridge v0.8.1", Opacity = 0.55, FontSize = 11, Margin = new Thickness(8, 4, 10, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var frame = new DockPanel();
            // The footer is docked to the bottom and added before the tabs, because a DockPanel by
            // default stretches its last child over the space that is left.
            DockPanel.SetDock(version, System.Windows.Controls.Dock.Bottom);
            frame.Children.Add(version);
            frame.Children.Add(tabs);
            Content = frame;

            pairButton.Click += async (s, e) =>
            {
                // The button stays disabled for the whole await so a second click cannot start a
                // parallel pairing attempt.
                pairButton.IsEnabled = false;
                var err = await MibeVoBridgeAddOn.Client.PairAsync(codeBox.Text.Trim());
                pairButton.IsEnabled = true;
                // A null result means pairing succeeded and the code box is cleared; any other
                // string is an error shown in the status line until the next status event
                // overwrites it.
                if (err is null) codeBox.Text = ""; else statusText.Text = err;
            };
            unpairButton.Click += (s, e) => MibeVoBridgeAddOn.Client.Unpair();

            paused.IsChecked = MibeVoBridgeAddOn.Settings.Paused;
            // GetValueOrDefault turns an indeterminate checkbox state into false before saving.
            paused.Click += (s, e) => { MibeVoBridgeAddOn.Settings.Paused = paused.IsChecked.GetValueOrDefault(); MibeVoBridgeAddOn.Settings.Save(); };

            showSim.IsChecked = MibeVoBridgeAddOn.Settings.ShowSim;
            showSim.Click += (s, e) =>
            {
                MibeVoBridgeAddOn.Settings.ShowSim = showSim.IsChecked.GetValueOrDefault();
                MibeVoBridgeAddOn.Settings.Save();
                // The watcher is rescanned before the snapshot is built, so the frame sent already
                // reflects the new simulation-account filter.
                MibeVoBridgeAddOn.Watcher.Rescan();
                MibeVoBridgeAddOn.Client.Send(MibeVoBridgeAddOn.Watcher.SnapshotFrame());
            };

            // The client and watcher are static and outlive this window, so these handlers must be
            // detached on close to stop updates reaching a closed window.
            MibeVoBridgeAddOn.Client.StatusChanged += OnStatus;
            MibeVoBridgeAddOn.Watcher.AccountsChanged += OnAccounts;
            Closed += (s, e) =>
            {
                MibeVoBridgeAddOn.Client.StatusChanged -= OnStatus;
                MibeVoBridgeAddOn.Watcher.AccountsChanged -= OnAccounts;
            };

            // The window paints the current status and account list once at startup, with an empty
            // detail, instead of waiting for the first event.
            OnStatus(MibeVoBridgeAddOn.Client.Status, "");
            OnAccounts();
        }

        private void OnStatus(BridgeStatus st, string detail)
        {
            // The work is queued on the window's dispatcher because the status event may be raised
            // on a thread other than the UI thread.
            Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Media.Brush brush;
                string text;
                switch (st)
                {
                    case BridgeStatus.Connected: brush = System.Windows.Media.Brushes.LimeGreen; text = "Connected to MibeVo"; break;
                    case BridgeStatus.Connecting: brush = System.Windows.Media.Brushes.Gold; text = "Connecting…"; break;
                    case BridgeStatus.Reconnecting: brush = System.Windows.Media.Brushes.Gold; text = "Reconnecting…"; break;
                    case BridgeStatus.NotPaired: brush = System.Windows.Media.Brushes.Gray; text = "Not paired. Get a code in MibeVo → Settings → Brokers → NinjaTrader 8."; break;
                    // Any status not listed above shows as a red Stopped.
                    default: brush = System.Windows.Media.Brushes.IndianRed; text = "Stopped"; break;
                }
                light.Fill = brush;
                // For example, Reconnecting with the detail "timeout" displays as "Reconnecting… —
                // timeout".
                statusText.Text = string.IsNullOrEmpty(detail) ? text : text + " — " + detail;
                // The two lines are complementary, so exactly one of the pairing row and the
                // Unpair button is visible.
                pairRow.Visibility = st == BridgeStatus.NotPaired ? Visibility.Visible : Visibility.Collapsed;
                unpairButton.Visibility = st == BridgeStatus.NotPaired ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        private void OnAccounts()
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Rebuilding from scratch drops the old rows along with their handlers, so each
                // account is wired again with the current settings.
                accountList.Children.Clear();
                var list = MibeVoBridgeAddOn.Watcher.VisibleAccounts();
                // When the list is empty only this hint is added, and the loop below then runs
                // zero times.
                if (list.Count == 0)
                {
                    accountList.Children.Add(new TextBlock { Text = "No connected accounts. Connect in Control Center first.", Opacity = 0.7 });
                }
                foreach (var a in list)
                {
                    string name = a.Name;
                    var st = MibeVoBridgeAddOn.Settings;
                    // The connection label is empty when the account has no connection or no
                    // options, and then no bracketed suffix is shown.
                    string conn = (a.Connection is not null && a.Connection.Options is not null) ? a.Connection.Options.Name : "";

                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var share = new CheckBox
                    {
                        Content = a.DisplayName + (conn.Length > 0 ? "  (" + conn + ")" : ""),
                        IsChecked = st.EnabledAccounts.Contains(name),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Orders can only be ticked for a shared account, since it is disabled unless
                    // the account's name is in EnabledAccounts.
                    var orders = new CheckBox
                    {
                        Content = "Orders",
                        IsChecked = st.TradeAccounts.Contains(name),
                        IsEnabled = st.EnabledAccounts.Contains(name),
                        Margin = new Thickness(8, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // A cap of zero or below is shown as a blank box.
                    int maxQty = st.MaxContractsFor(name);
                    var max = new TextBox { Width = 44, Text = maxQty > 0 ? maxQty.ToString() : "", ToolTip = "Max contracts per order" };

                    share.Click += (s, e) =>
                    {
                        // Unsharing also removes trade permission and unticks Orders, so this UI
                        // never leaves an account in TradeAccounts without it being in
                        // EnabledAccounts.
                        if (share.IsChecked.GetValueOrDefault()) st.EnabledAccounts.Add(name); else { st.EnabledAccounts.Remove(name); st.TradeAccounts.Remove(name); orders.IsChecked = false; }
                        orders.IsEnabled = share.IsChecked.GetValueOrDefault();
                        st.Save();
                        MibeVoBridgeAddOn.Client.Send(MibeVoBridgeAddOn.Watcher.SnapshotFrame());
                    };
                    orders.Click += (s, e) =>
                    {
                        if (orders.IsChecked.GetValueOrDefault()) st.TradeAccounts.Add(name); else st.TradeAccounts.Remove(name);
                        st.Save();
                        MibeVoBridgeAddOn.Client.Send(MibeVoBridgeAddOn.Watcher.SnapshotFrame());
                    };
                    // The cap is committed only when the box loses focus. "5" stores 5, while "0",
                    // "-2", text or a blank removes the cap and clears the box. Only a save
                    // follows here, with no snapshot sent.
                    max.LostFocus += (s, e) =>
                    {
                        int n;
                        if (int.TryParse(max.Text.Trim(), out n) && n > 0) st.MaxContracts[name] = n; else { st.MaxContracts.Remove(name); max.Text = ""; }
                        st.Save();
                    };

                    Grid.SetColumn(share, 0);
                    Grid.SetColumn(orders, 1);
                    Grid.SetColumn(max, 2);
                    row.Children.Add(share);
                    row.Children.Add(orders);
                    row.Children.Add(max);
                    accountList.Children.Add(row);
                }
            });
        }
    }

    internal static class Ui
    {
        public static TextBlock Label(string t, double size = 12, bool bold = false, double opacity = 1) =>
            new TextBlock { Text = t, FontSize = size, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, Opacity = opacity, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap };

        public static TextBox Number(double v, double width = 64)
        {
            // Values of zero or below show as blank. With the invariant "0.##" format, 12.345
            // shows as "12.35" and 5 shows as "5".
            return new TextBox { Width = width, Text = v > 0 ? v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "", Margin = new Thickness(4, 0, 0, 0) };
        }

        public static double Parse(TextBox t)
        {
            double v;
            // Dollar signs and commas are stripped before an invariant-culture parse, so
            // "$1,250.50" gives 1250.5. Unparsable, zero or negative input gives 0, which Number
            // renders as blank again.
            return double.TryParse((t.Text ?? "").Trim().Replace("$", "").Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 ? v : 0;
        }

        public static Border Card(System.Windows.UIElement child) => new Border
        {
            Child = child,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 255, 255, 255))
        };

        public static Button Btn(string t) => new Button { Content = t, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0) };

        public static StackPanel Row(params System.Windows.UIElement[] items)
        {
            var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            foreach (var it in items) p.Children.Add(it);
            return p;
        }

        /// <summary>
        /// The "N" format yields 32 hex digits with no hyphens, and the first 12 are kept as a
        /// short random id.
        /// </summary>
        public static string Req() => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Keeps the watcher's visible accounts, in its order, whose names are enabled for sharing,
        /// so hidden accounts are left out even when enabled.
        /// </summary>
        public static List<string> SharedAccounts() => MibeVoBridgeAddOn.Watcher.VisibleAccounts()
            .Select(a => a.Name).Where(name => MibeVoBridgeAddOn.Settings.EnabledAccounts.Contains(name)).ToList();

        /// <summary>
        /// Only a Connected status counts as online; Connecting and Reconnecting both read as
        /// offline.
        /// </summary>
        public static bool Online => MibeVoBridgeAddOn.Client.Status == BridgeStatus.Connected;
    }
}
