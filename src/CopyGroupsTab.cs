#if NT_BUILD
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge {
    /// Copy groups edited as one document: one leader, one or more followers.
    internal sealed class CopyGroupsTab : ScrollViewer {
        private readonly StackPanel root = new StackPanel { Margin = new Thickness(12) };
        private readonly TextBlock status = Ui.Label("", 12, false, 0.8);
        private readonly HashSet<object> dirty = new HashSet<object>();   // the cards with unsaved edits
        private readonly Dictionary<string, object> saving = new Dictionary<string, object>();   // this tab's requests and the card each was sent for

        public CopyGroupsTab() {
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
                status.Text = ok ? "Saved to MibeVo." : (stale ? "Not saved: this group was changed more recently elsewhere. Showing the latest." : "Not saved: " + error);
                dirty.Remove(card);
                if (dirty.Count == 0) Build();
            });
        }

        private void Build() {
            root.Children.Clear();

            var reload = Ui.Btn("Reload"); reload.Click += (s, e) => { dirty.Clear(); status.Text = ""; Build(); };
            var add = Ui.Btn("New group"); add.Click += (s, e) => AddNew();
            root.Children.Add(Ui.Row(add, reload));
            root.Children.Add(status);
            root.Children.Add(Ui.Label("Copies run inside NinjaTrader within milliseconds. Changes save to MibeVo and show in the app too; if both are edited, the latest edit wins.", 11, false, 0.6));
            if (!Ui.Online) root.Children.Add(Ui.Label("Connect to MibeVo to edit groups.", 12, true, 1.0));

            var groups = MibeVoBridgeAddOn.Local.EditGroups;
            if (groups.Count == 0) root.Children.Add(Ui.Label("No copy groups yet.", 12, false, 0.7));
            foreach (var g in groups) root.Children.Add(Card(g, false));
        }

        private void AddNew() {
            var shared = Ui.SharedAccounts();
            var taken = new HashSet<string>(MibeVoBridgeAddOn.Local.EditGroups.Select(x => x.Leader));
            var free = shared.FirstOrDefault(a => !taken.Contains(a));
            if (free == null) { status.Text = "Every shared account already leads a group. Share another account first."; return; }
            var added = new LocalCopier.EditGroup { Leader = free, Name = "New group" };
            dirty.Add(added);
            root.Children.Insert(3, Card(added, true));
        }

        private string Req(object card) { var req = Ui.Req(); saving[req] = card; return req; }

        // ---- Editor --------------------------------------------------

        /// Each follower row: enabled, multiplier, contract type, max, reverse.
        private System.Windows.UIElement Card(LocalCopier.EditGroup g, bool isNew) {
            var panel = new StackPanel();
            string originalLeader = isNew ? "" : g.Leader;

            var name = new TextBox { Text = g.Name, Width = 180 };
            var enabled = new CheckBox { Content = "On", IsChecked = g.Enabled, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(Ui.Row(Ui.Label("Group", 12, true), new TextBlock { Width = 8 }, name, enabled));
            if (!g.Active) panel.Children.Add(Ui.Label("The Trade Copier switch is off in the MibeVo app, so this group isn't copying.", 11, false, 0.75));

            var shared = Ui.SharedAccounts();
            var leaderBox = new ComboBox { Width = 200, ItemsSource = shared, SelectedItem = shared.Contains(g.Leader) ? g.Leader : null };
            panel.Children.Add(Ui.Row(Ui.Label("Leader", 12), new TextBlock { Width = 8 }, leaderBox));

            var fast = Ui.Number(g.FastStopTicks, 52);
            fast.ToolTip = "Fast copy: copy the moment the leader fills, with a stop this many ticks away, then move it to the leader's stop and target. 0 = wait for the leader's stop first.";
            fast.LostFocus += (s, e) => dirty.Add(g);
            panel.Children.Add(Ui.Row(Ui.Label("Fast copy stop", 12), new TextBlock { Width = 8 }, fast, Ui.Label(" ticks (0 = off)", 11, false, 0.7)));

            panel.Children.Add(Ui.Label("Followers", 12, true));
            var rows = new List<Tuple<string, CheckBox, TextBox, ComboBox, TextBox, CheckBox>>();
            var followerPanel = new StackPanel();
            Action fill = () => {
                followerPanel.Children.Clear(); rows.Clear();
                string ld = leaderBox.SelectedItem as string ?? "";
                foreach (var acct in shared.Where(a => a != ld)) {
                    var existing = g.Followers.FirstOrDefault(x => x.Acct == acct);
                    var chk = new CheckBox { Content = acct, IsChecked = (existing != null && existing.Enabled), Width = 190, VerticalAlignment = VerticalAlignment.Center };
                    var mult = Ui.Number(existing != null ? existing.Multiplier : 1, 44);
                    var ct = new ComboBox { Width = 82, ItemsSource = new[] { "standard", "mini", "micro" }, SelectedItem = (existing != null ? existing.ContractType : "standard"), Margin = new Thickness(4, 0, 0, 0) };
                    var max = Ui.Number(existing != null ? existing.Max : 0, 40);
                    var rev = new CheckBox { Content = "Reverse", IsChecked = (existing != null && existing.Reverse), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    foreach (var c in new Control[] { chk, mult, ct, max, rev }) c.LostFocus += (s, e) => dirty.Add(g);
                    chk.Click += (s, e) => dirty.Add(g);
                    rev.Click += (s, e) => dirty.Add(g);
                    followerPanel.Children.Add(Ui.Row(chk, Ui.Label("×", 12), mult, ct, Ui.Label(" max", 11, false, 0.7), max, rev));
                    if (existing != null && existing.PausedReason.Length > 0) followerPanel.Children.Add(Ui.Label("   Paused: " + existing.PausedReason, 11, false, 0.75));
                    rows.Add(Tuple.Create(acct, chk, mult, ct, max, rev));
                }
                if (rows.Count == 0) followerPanel.Children.Add(Ui.Label("Share more accounts on the Accounts tab to add followers.", 11, false, 0.7));
            };
            fill();
            leaderBox.SelectionChanged += (s, e) => { dirty.Add(g); fill(); };
            name.TextChanged += (s, e) => dirty.Add(g);
            enabled.Click += (s, e) => dirty.Add(g);
            panel.Children.Add(followerPanel);

            var save = Ui.Btn("Save");
            var del = Ui.Btn(isNew ? "Cancel" : "Delete group");
            save.IsEnabled = Ui.Online;
            save.Click += (s, e) => {
                string ld = leaderBox.SelectedItem as string;
                if (string.IsNullOrEmpty(ld)) { status.Text = "Choose a leader."; return; }
                if (MibeVoBridgeAddOn.Local.EditGroups.Any(x => x.Leader == ld && x.Leader != originalLeader)) { status.Text = ld + " already leads another group."; return; }
                var edited = new LocalCopier.EditGroup { Leader = ld, GroupId = g.GroupId, Name = name.Text.Trim(), Enabled = enabled.IsChecked == true, CopyPending = g.CopyPending,
                    FastStopTicks = Math.Max(0, (int)Ui.Parse(fast)) };
                foreach (var r in rows) {
                    if (r.Item2.IsChecked != true && !g.Followers.Any(x => x.Acct == r.Item1)) continue;
                    double mult = Ui.Parse(r.Item3);
                    edited.Followers.Add(new LocalCopier.EditFollower { Acct = r.Item1, Enabled = r.Item2.IsChecked == true, Multiplier = mult > 0 ? mult : 1,
                        ContractType = (r.Item4.SelectedItem as string) ?? "standard", Max = (int)Ui.Parse(r.Item5), Reverse = r.Item6.IsChecked == true });
                }
                if (originalLeader.Length > 0 && originalLeader != ld) MibeVoBridgeAddOn.Local.DeleteGroup(g, Req(g));
                MibeVoBridgeAddOn.Local.SaveGroup(edited, Req(g));
                status.Text = "Saving…";
            };
            del.Click += (s, e) => {
                if (isNew) { dirty.Clear(); Build(); return; }
                if (MessageBox.Show("Delete " + (g.Name.Length > 0 ? g.Name : "this group") + "? Copying stops for its followers. Open positions are not touched.", "MibeVo Bridge", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                MibeVoBridgeAddOn.Local.DeleteGroup(g, Req(g));
                status.Text = "Deleting…";
            };
            del.IsEnabled = isNew || Ui.Online;
            panel.Children.Add(Ui.Row(save, del));
            return Ui.Card(panel);
        }
    }
}
#endif
