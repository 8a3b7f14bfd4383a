#if NT_BUILD
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge {
    /// Per-account limits, edited and saved to MibeVo the same way as copy groups.
    internal sealed class LimitsTab : ScrollViewer {
        private readonly StackPanel root = new StackPanel { Margin = new Thickness(12) };
        private readonly TextBlock status = Ui.Label("", 12, false, 0.8);
        private readonly HashSet<object> dirty = new HashSet<object>();   // the cards with unsaved edits
        private readonly Dictionary<string, object> saving = new Dictionary<string, object>();   // this tab's requests and the card each was sent for

        public LimitsTab() {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Content = root;
            MibeVoBridgeAddOn.Local.ConfigChanged += OnConfig;
            MibeVoBridgeAddOn.Client.EditResult += OnEditResult;
            // Showing another tab unloads this one; its handlers are added back, once, when it loads again.
            Loaded += (s, e) => {
                MibeVoBridgeAddOn.Local.ConfigChanged -= OnConfig;
                MibeVoBridgeAddOn.Local.ConfigChanged += OnConfig;
                MibeVoBridgeAddOn.Client.EditResult -= OnEditResult;
                MibeVoBridgeAddOn.Client.EditResult += OnEditResult;
            };
            Unloaded += (s, e) => {
                MibeVoBridgeAddOn.Local.ConfigChanged -= OnConfig;
                MibeVoBridgeAddOn.Client.EditResult -= OnEditResult;
            };
            Build();
        }

        private void OnConfig() { Dispatcher.InvokeAsync(() => { if (dirty.Count == 0) Build(); else status.Text = "Changed elsewhere — click Reload to see it (your unsaved edits will be lost)."; }); }
        private void OnEditResult(string req, bool ok, bool stale, string error) {
            Dispatcher.InvokeAsync(() => {
                // Another tab's results are not this tab's to show, and a result rebuilds the cards only
                // when no other card has unsaved edits.
                object card;
                if (!saving.TryGetValue(req, out card)) return;
                saving.Remove(req);
                status.Text = ok ? "Saved to MibeVo." : (stale ? "Not saved: these limits were changed more recently elsewhere. Showing the latest." : "Not saved: " + error);
                dirty.Remove(card);
                if (dirty.Count == 0) Build();
            });
        }

        private void Build() {
            root.Children.Clear();
            var reload = Ui.Btn("Reload");
            reload.Click += (s, e) => { dirty.Clear(); status.Text = ""; Build(); };
            root.Children.Add(Ui.Row(reload));
            root.Children.Add(status);
            root.Children.Add(Ui.Label("Checked before every entry and copy. A breach blocks new entries and alerts you; open positions keep their stops and are never closed. Blank = no limit.", 11, false, 0.6));
            if (!Ui.Online) root.Children.Add(Ui.Label("Connect to MibeVo to edit limits.", 12, true, 1.0));

            var shared = Ui.SharedAccounts();
            if (shared.Count == 0) root.Children.Add(Ui.Label("Share an account on the Accounts tab first.", 12, false, 0.7));
            foreach (var acct in shared) root.Children.Add(Card(acct));
        }

        private string Req(object card) { var req = Ui.Req(); saving[req] = card; return req; }

        private System.Windows.UIElement Card(string acct) {
            Dictionary<string, object> l;
            MibeVoBridgeAddOn.Local.EditLimits.TryGetValue(acct, out l);
            Func<string, double> num = k => {
                if (l == null) return 0;
                double d = Json.GetNum(l, k);
                return double.IsNaN(d) ? 0 : d;
            };
            bool has = (l != null);
            var panel = new StackPanel();

            var on = new CheckBox { Content = "On", IsChecked = (!has || !l.ContainsKey("enabled") || !(l["enabled"] is bool) || ((bool)l["enabled"])), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(Ui.Row(Ui.Label(acct, 13, true), on, Ui.Label(has ? "" : "   (no limits yet)", 11, false, 0.6)));

            var dl = Ui.Number(num("daily_loss"), 64);
            var dp = Ui.Number(num("daily_profit"), 64);
            var wl = Ui.Number(num("weekly_loss"), 64);
            var wp = Ui.Number(num("weekly_profit"), 64);
            var dd = Ui.Number(num("max_drawdown"), 64);
            var sb = Ui.Number(num("starting_balance"), 80);
            var mt = Ui.Number(num("max_trades_per_day"), 40);
            var ddType = new ComboBox { Width = 110, ItemsSource = new[] { "static", "trailing", "trail_to_be" }, Margin = new Thickness(4, 0, 0, 0), SelectedItem = has ? (Json.GetStr(l, "drawdown_type") ?? "static") : "trailing" };
            var basis = new ComboBox { Width = 90, ItemsSource = new[] { "balance", "equity" }, Margin = new Thickness(4, 0, 0, 0), SelectedItem = has ? (Json.GetStr(l, "trail_basis") ?? "balance") : "balance" };

            foreach (var c in new[] { dl, dp, wl, wp, dd, sb, mt }) c.TextChanged += (s, e) => dirty.Add(acct);
            ddType.SelectionChanged += (s, e) => dirty.Add(acct);
            basis.SelectionChanged += (s, e) => dirty.Add(acct);
            on.Click += (s, e) => dirty.Add(acct);

            panel.Children.Add(Ui.Row(Ui.Label("Daily loss $", 12), dl, Ui.Label("   Daily profit $", 12), dp));
            panel.Children.Add(Ui.Row(Ui.Label("Week loss $", 12), wl, Ui.Label("   Week profit $", 12), wp));
            panel.Children.Add(Ui.Row(Ui.Label("Max drawdown $", 12), dd, ddType, basis));
            panel.Children.Add(Ui.Row(Ui.Label("Starting balance $", 12), sb, Ui.Label("   Max trades/day", 12), mt));

            var save = Ui.Btn("Save");
            var remove = Ui.Btn("Remove limits");
            save.IsEnabled = Ui.Online;
            remove.IsEnabled = (Ui.Online && has);
            save.Click += (s, e) => {
                // Also write the reset fields this tab doesn't show,
                // so saving here keeps them.
                var b = new StringBuilder("{");
                b.Append("\"enabled\":").Append(Json.Bool(on.IsChecked == true));
                b.Append(",\"daily_loss\":").Append(Json.Num(Ui.Parse(dl))).Append(",\"daily_profit\":").Append(Json.Num(Ui.Parse(dp)));
                b.Append(",\"weekly_loss\":").Append(Json.Num(Ui.Parse(wl))).Append(",\"weekly_profit\":").Append(Json.Num(Ui.Parse(wp)));
                b.Append(",\"max_drawdown\":").Append(Json.Num(Ui.Parse(dd))).Append(",\"starting_balance\":").Append(Json.Num(Ui.Parse(sb)));
                b.Append(",\"max_trades_per_day\":").Append(Json.Num(Math.Floor(Ui.Parse(mt))));
                b.Append(",\"drawdown_type\":").Append(Json.Str((string)ddType.SelectedItem ?? "static"));
                b.Append(",\"trail_basis\":").Append(Json.Str((string)basis.SelectedItem ?? "balance"));
                if (has) {
                    if (l.ContainsKey("reset_tz")) b.Append(",\"reset_tz\":").Append(Json.Str(Json.GetStr(l, "reset_tz")));
                    if (l.ContainsKey("reset_hour")) b.Append(",\"reset_hour\":").Append(Json.Num(num("reset_hour")));
                    if (l.ContainsKey("week_start_weekday")) b.Append(",\"week_start_weekday\":").Append(Json.Num(num("week_start_weekday")));
                }
                b.Append("}");
                MibeVoBridgeAddOn.Local.SaveLimits(acct, b.ToString(), Req(acct));
                status.Text = "Saving…";
            };
            remove.Click += (s, e) => {
                if (MessageBox.Show("Remove all limits from " + acct + "? Entries will no longer be checked against them.", "MibeVo Bridge", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                MibeVoBridgeAddOn.Local.DeleteLimits(acct, Req(acct));
                status.Text = "Removing…";
            };
            panel.Children.Add(Ui.Row(save, remove));
            return Ui.Card(panel);
        }
    }
}
#endif
