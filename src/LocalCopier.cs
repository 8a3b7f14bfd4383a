/*
 * Turns a config dictionary from the worker into per-leader copy groups and per-account risk
 * limits, then mirrors leader entries, exits and bracket changes onto follower accounts through
 * the injected place function, reporting results through send. ApplyConfig builds all new maps in
 * locals and swaps them in under gate in one step. Each handler looks up the leader's Group under
 * gate and then works on that captured Group with the lock released. Each follower copy runs on
 * its own Task.Run: it maps the instrument, sizes the quantity, checks risk (entries only), awaits
 * the placement ack, and Report turns it into a CopyEvent. The edit methods only serialize and
 * send JSON and change no local state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// The NT8 copier: group/mapping/risk rules from the worker's config, applied locally.
    /// Leader events arrive on NT8's event thread; each follower copy runs on its own task.
    public sealed class LocalCopier : IDisposable
    {
        /// <summary>
        /// UI row for one follower as read from config, disabled ones included; Multiplier falls
        /// back to 1 when not positive, and a Max of 0 means no cap.
        /// </summary>
        public sealed class EditFollower
        {
            public string Acct;
            public bool Reverse;
            public int Max;
            public string ContractType = "standard";
            public string PausedReason = "";
            public bool Enabled = true;
            public double Multiplier = 1;
        }

        /// <summary>
        /// UI row for one group; Enabled and Active read true when their keys are absent, and
        /// EditedAt is 0 when "edited_at" is missing or not a number.
        /// </summary>
        public sealed class EditGroup
        {
            public int FastStopTicks;
            public double EditedAt;
            public string Leader = "";
            public string GroupId = "";
            public string Name = "";
            public bool Enabled = true;
            public bool Active = true;
            public bool CopyPending = true;
            public List<EditFollower> Followers = new List<EditFollower>();
        }

        /// <summary>
        /// One record per copy attempt; LatencyMs stays null for skips and blocks raised before any
        /// order is placed.
        /// </summary>
        public sealed class CopyEvent
        {
            public DateTime At;
            public string Leader;
            public string Follower;
            public string Instrument;
            public string Action;
            public string Status;
            public string Message;
            public double? LatencyMs;
        }

        /// <summary>
        /// Engine-side follower built only for enabled followers; SymbolMap is never null, so
        /// MapInstrument can call TryGetValue on it directly.
        /// </summary>
        sealed class Follower
        {
            public string Acct;
            public string ContractType;
            public double Multiplier;
            public int Max;
            public bool Reverse;
            public Dictionary<string, object> SymbolMap;
        }

        /// <summary>
        /// Engine-side group; ApplyConfig stores it only when copy_on is on, the leader is
        /// non-empty and at least one follower is enabled.
        /// </summary>
        sealed class Group
        {
            public string Leader;
            public string Name;
            public bool Pro;
            public bool CopyPending;
            public int FastStopTicks;
            public List<Follower> Followers = new List<Follower>();
        }

        /// Config read for message threads (fast-stop ticks fallback).
        public int FastStopTicksFor(string leader)
        {
            // Returns 0 for any leader not in byLeader, which includes groups that are switched
            // off or have no enabled follower, even if their config set ticks.
            lock (gate) return byLeader.TryGetValue(leader, out var g) ? g.FastStopTicks : 0;
        }

        /// Client edit-clock stamp (ms) for group_save/limits_save.
        public static double NowEditStamp() => NowMs();

        /// <summary>
        /// Guards byLeader, limits, hwm, localOpens, configNextReset and lastConfigRequest; it is
        /// never held across a place or send call.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Replaced as a whole by ApplyConfig rather than edited, so a Group captured by an
        /// in-flight copy task stays unchanged after a config swap.
        /// </summary>
        Dictionary<string, Group> byLeader = new Dictionary<string, Group>(StringComparer.Ordinal);
        /// <summary>
        /// Holds only enabled limit rules; an account missing here is never blocked by CheckRisk.
        /// </summary>
        Dictionary<string, RiskLimits> limits = new Dictionary<string, RiskLimits>(StringComparer.Ordinal);
        /// <summary>
        /// Per-account peak carried across config reloads; ApplyConfig raises it to the worker's
        /// Hwm, and RiskMath.Check may update it by ref.
        /// </summary>
        readonly Dictionary<string, double> hwm = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Count of successful entry copies per follower; Report increments it and ApplyConfig
        /// clears it on every new config.
        /// </summary>
        readonly Dictionary<string, int> localOpens = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Earliest positive NextReset among enabled limits, compared against NowMs; 0 means no
        /// reset is pending.
        /// </summary>
        long configNextReset;
        readonly Timer resetTimer;
        DateTime lastConfigRequest = DateTime.MinValue;

        /// Every group from the config, disabled ones included, for the UI.
        public List<EditGroup> EditGroups { get; private set; } = new List<EditGroup>();
        /// Raw "limits" JSONs by account, disabled ones included.
        public Dictionary<string, Dictionary<string, object>> EditLimits { get; private set; }
            = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);

        /// Fires after each new config.
        public event Action ConfigChanged;
        /// Fires per copy attempt so the panel can show activity.
        public event Action<CopyEvent> CopyRecorded;
        /// <summary>
        /// Newest first, capped at 20 entries; it is locked on itself rather than on gate.
        /// </summary>
        readonly LinkedList<CopyEvent> recent = new LinkedList<CopyEvent>();
        /// <summary>
        /// Returns a snapshot list, so callers can enumerate it while copies keep adding events.
        /// </summary>
        public List<CopyEvent> RecentCopies() { lock (recent) return recent.ToList(); }
        /// True once a config arrived (possibly empty) — distinguishes "no config yet".
        public bool HasConfig { get; private set; }

        /// <summary>
        /// Outgoing message sink to the worker; every JSON message in this class leaves through it.
        /// </summary>
        readonly Action<string> send;
        /// <summary>
        /// Submits a BridgeCommand and yields the ack JSON string that Report parses.
        /// </summary>
        readonly Func<BridgeCommand, Task<string>> place;

        internal LocalCopier(Action<string> send, Func<BridgeCommand, Task<string>> place)
        {
            // The timer's first tick also comes 30 s after construction.
            this.send = send; this.place = place;
            // Every 30 s: once the earliest prop reset has passed, ask the worker for a fresh config.
            resetTimer = new Timer(_ => CheckRollover(), null, 30000, 30000);
        }

        /// <summary>
        /// Only the timer is disposed; copy tasks already started keep running.
        /// </summary>
        public void Dispose() => resetTimer.Dispose();
        /// <summary>
        /// True only for leaders whose group currently copies, not for every leader listed in
        /// EditGroups.
        /// </summary>
        public bool IsLeader(string acct) { lock (gate) return byLeader.ContainsKey(acct); }

        /// <summary>
        /// Example: a group with "copy_on": false still appears in EditGroups with its followers,
        /// but it never reaches byLeader.
        /// </summary>
        public void ApplyConfig(Dictionary<string, object> f)
        {
            var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
            var editGroups = new List<EditGroup>();
            var editLimits = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            // A missing or non-list "groups" leaves no groups, so all copying stops, yet HasConfig
            // still becomes true.
            if (f.TryGetValue("groups", out var gv) && gv is List<object> gl)
                foreach (var o in gl)
                {
                    // Entries that Json.Obj does not turn into an object are skipped silently.
                    if (!(Json.Obj(o) is Dictionary<string, object> gd)) continue;
                    // If two groups share a leader, the later one replaces the earlier in groups,
                    // while both stay in editGroups.
                    var g = new Group
                    {
                        Leader = Json.GetStr(gd, "leader") ?? "",
                        Name = Json.GetStr(gd, "name") ?? "",
                        Pro = Bool(gd, "pro"),
                        CopyPending = Bool(gd, "copy_pending"),
                        FastStopTicks = Ticks(gd),
                    };
                    // Raw group for the UI — disabled groups too.
                    var editGroup = new EditGroup
                    {
                        Leader = g.Leader,
                        Name = g.Name,
                        GroupId = Json.GetStr(gd, "group_id") ?? "",
                        Enabled = !gd.ContainsKey("enabled") || Bool(gd, "enabled"),
                        Active = !gd.ContainsKey("active") || Bool(gd, "active"),
                        CopyPending = g.CopyPending,
                        FastStopTicks = g.FastStopTicks,
                        EditedAt = Num0(gd, "edited_at"),
                    };
                    editGroups.Add(editGroup);
                    // The engine uses "copy_on" here, while EditGroup.Enabled reads the separate
                    // "enabled" key.
                    bool groupOn = !gd.ContainsKey("copy_on") || Bool(gd, "copy_on");
                    if (gd.TryGetValue("followers", out var fv) && fv is List<object> fl)
                        foreach (var o2 in fl)
                        {
                            if (!(Json.Obj(o2) is Dictionary<string, object> fd)) continue;
                            // GetNum values may be NaN; NaN > 0 is false, so they fall back the
                            // same way non-positive values do. Example: multiplier -2 gives 1, and
                            // max 3.7 gives 3.
                            double mult = Json.GetNum(fd, "multiplier"), max = Json.GetNum(fd, "max");
                            // One raw row per follower, disabled ones included; an absent "enabled" reads enabled.
                            editGroup.Followers.Add(new EditFollower
                            {
                                Acct = Json.GetStr(fd, "acct") ?? "",
                                ContractType = Json.GetStr(fd, "contract_type") ?? "standard",
                                Enabled = !fd.ContainsKey("enabled") || Bool(fd, "enabled"),
                                PausedReason = Json.GetStr(fd, "paused_reason") ?? "",
                                Multiplier = mult > 0 ? mult : 1,
                                Max = max > 0 ? (int)max : 0,
                                Reverse = Bool(fd, "reverse"),
                            });
                            // "on": false = disabled follower; a missing key counts as on.
                            bool fOn = !fd.ContainsKey("on") || Bool(fd, "on");
                            if (!fOn) continue; // disabled follower: stays OUT of byLeader
                            // symbol_map falls back to an empty map whenever Json.Obj yields null
                            // for it.
                            g.Followers.Add(new Follower
                            {
                                Acct = Json.GetStr(fd, "acct") ?? "",
                                ContractType = Json.GetStr(fd, "contract_type") ?? "standard",
                                Multiplier = mult > 0 ? mult : 1,
                                Max = max > 0 ? (int)max : 0,
                                Reverse = Bool(fd, "reverse"),
                                SymbolMap = Json.Obj(fd.TryGetValue("symbol_map", out var sm) ? sm : null)
                                            ?? new Dictionary<string, object>(),
                            });
                        }
                    // A disabled group never copies.
                    if (groupOn && g.Leader.Length > 0 && g.Followers.Count > 0) groups[g.Leader] = g;
                }
            // Enforced limits only; the raw rows go to editLimits.
            var lim = new Dictionary<string, RiskLimits>(StringComparer.Ordinal);
            // Example: resets 5000 and 3000 with one at 0 leave nr at 3000, because zero resets
            // are ignored.
            long nr = 0;
            if (f.TryGetValue("limits", out var lv) && lv is Dictionary<string, object> ld)
                foreach (var kv in ld)
                {
                    // Values that are not objects are dropped from both editLimits and lim.
                    if (!(Json.Obj(kv.Value) is Dictionary<string, object> rules)) continue;
                    // ALL raw rows for UI consumers — disabled included.
                    editLimits[kv.Key] = rules;
                    if (rules.ContainsKey("enabled") && !Bool(rules, "enabled")) continue; // engine: disabled → no enforcement
                    var rl = RiskLimits.From(rules);
                    lim[kv.Key] = rl;
                    // The earliest upcoming prop reset.
                    if (rl.NextReset > 0 && (nr == 0 || rl.NextReset < nr)) nr = rl.NextReset;
                }
            // All state is replaced in one lock, so readers never see new groups paired with old
            // limits.
            lock (gate)
            {
                byLeader = groups; limits = lim; configNextReset = nr;
                // Opens counted under the previous config are forgotten.
                localOpens.Clear();
                // Seed the local HWM tracker from the worker's; never lower it.
                foreach (var kv in lim) { hwm.TryGetValue(kv.Key, out var cur); hwm[kv.Key] = Math.Max(cur, kv.Value.Hwm); }
                // Set even when the config held no groups or limits.
                HasConfig = true;
                EditGroups = editGroups;
                EditLimits = editLimits;
            }
            // Raised outside the lock, on the thread that called ApplyConfig.
            ConfigChanged?.Invoke();
        }

        /// Strict JSON bool: anything but true reads false.
        static bool Bool(Dictionary<string, object> d, string k)
            => d.TryGetValue(k, out var v) && v is bool b && b;
        /// <summary>
        /// Missing or non-numeric values read as 0 instead of NaN.
        /// </summary>
        static double Num0(Dictionary<string, object> d, string k)
        {
            double v = Json.GetNum(d, k); return !double.IsNaN(v) ? v : 0;
        }
        static int Ticks(Dictionary<string, object> d)
        {
            // Example: 0.5 gives 0 (off), 12.9 gives 12, 25000 is clamped to 10000, and negative
            // or missing values give 0.
            double t = Num0(d, "fast_stop_ticks"); return t >= 1 ? (int)Math.Min(t, 10000) : 0;
        }

        // ---------- group edits (worker validates & saves) ----------

        public void SaveGroup(EditGroup g, string req)
        {
            // Strings pass through Json.Str; the message carries a fresh edited_at rather than
            // g.EditedAt, and PausedReason is not included.
            var b = new System.Text.StringBuilder();
            b.Append("{\"t\":\"group_save\",\"req\":").Append(Json.Str(req))
             .Append(",\"group\":{")
             .Append("\"leader\":").Append(Json.Str(g.Leader))
             .Append(",\"group_id\":").Append(Json.Str(g.GroupId))
             .Append(",\"name\":").Append(Json.Str(g.Name))
             .Append(",\"enabled\":").Append(Json.Bool(g.Enabled))
             .Append(",\"copy_pending\":").Append(Json.Bool(g.CopyPending))
             .Append(",\"fast_stop_ticks\":").Append(Math.Max(0, g.FastStopTicks))
             .Append(",\"edited_at\":").Append(Json.Num(NowMs()))
             .Append(",\"followers\":[");
            // Commas go before every follower except the first, which keeps the array valid JSON.
            for (int i = 0; i < g.Followers.Count; i++)
            {
                var f = g.Followers[i];
                if (i > 0) b.Append(',');
                b.Append("{\"acct\":").Append(Json.Str(f.Acct))
                 .Append(",\"enabled\":").Append(Json.Bool(f.Enabled))
                 .Append(",\"multiplier\":").Append(Json.Num(f.Multiplier))
                 .Append(",\"contract_type\":").Append(Json.Str(f.ContractType))
                 .Append(",\"max\":").Append(f.Max)
                 .Append(",\"reverse\":").Append(Json.Bool(f.Reverse))
                 .Append('}');
            }
            // Closes the followers array, the group object and the message.
            b.Append("]}}");
            send(b.ToString());
        }

        /// <summary>
        /// The group is identified by both leader and group_id.
        /// </summary>
        public void DeleteGroup(EditGroup g, string req)
            => send("{\"t\":\"group_delete\",\"req\":" + Json.Str(req)
                + ",\"leader\":" + Json.Str(g.Leader)
                + ",\"group_id\":" + Json.Str(g.GroupId)
                + ",\"edited_at\":" + Json.Num(NowMs()) + "}");

        /// <summary>
        /// rulesJson is inserted raw, so it must already be a valid JSON value.
        /// </summary>
        public void SaveLimits(string acct, string rulesJson, string req)
            => send("{\"t\":\"limits_save\",\"req\":" + Json.Str(req)
                + ",\"acct\":" + Json.Str(acct)
                + ",\"rules\":" + rulesJson
                + ",\"edited_at\":" + Json.Num(NowMs()) + "}");

        /// Asks the worker to forget the account's rules.
        public void DeleteLimits(string acct, string req)
            => send("{\"t\":\"limits_delete\",\"req\":" + Json.Str(req)
                + ",\"acct\":" + Json.Str(acct)
                + ",\"edited_at\":" + Json.Num(NowMs()) + "}");

        /// Once the earliest prop reset has passed, requests a fresh config — at most once a minute.
        void CheckRollover()
        {
            // Unix milliseconds, the same clock used for configNextReset.
            long now = NowMs();
            lock (gate)
            {
                // Nothing happens while no reset is known or the earliest reset is still ahead.
                if (configNextReset == 0 || now < configNextReset) return;
                // The reset stays in the past until a new config moves configNextReset, so this
                // throttle limits repeats to about every second 30 s tick.
                if ((DateTime.UtcNow - lastConfigRequest).TotalSeconds < 60.0) return;
                // Stamped under the lock so that overlapping timer callbacks cannot both send.
                lastConfigRequest = DateTime.UtcNow;
            }
            // Sent outside the lock so send never runs while gate is held.
            send("{\"t\":\"config_request\"}");
        }

        // ---------- event-thread entry points ----------

        public void OnLeaderEntry(NinjaTrader.Cbi.Account leader, NinjaTrader.Cbi.Instrument instr, bool isBuy, int qty,
                                  string orderId, double slPts, double tpPts, DateTime filledAt,
                                  double stopFoundMs = double.NaN, bool fast = false)
        {
            // The group is captured once; copies keep using it even if a config swap follows.
            Group g;
            lock (gate) { if (!byLeader.TryGetValue(leader.Name, out g)) return; }
            // A NaN or non-positive stop skips the whole group and records a single event with an
            // empty follower and copy id "m-"+orderId.
            if (double.IsNaN(slPts) || !(slPts > 0))
            {
                Result(g.Leader, "", instr.FullName, isBuy ? "BUY" : "SELL", "skipped",
                       "Leader trade had no stop within 10 s, so it wasn't copied. Followers only get trades they can protect.",
                       null, "m-" + orderId, alert: true);
                return;
            }
            // Copy off the NT8 event thread, one task per follower.
            foreach (var f in g.Followers)
            {
                // The tasks are not awaited, so followers may be placed in any order and this
                // method returns at once.
                Task.Run(() => CopyEntry(g, f, instr, isBuy, qty, orderId, slPts, tpPts, filledAt, stopFoundMs, fast));
            }
        }

        /// Leader still has no stop after the fast copy: followers keep their fallback stop.
        public void OnFastCopyNoLeaderStop(NinjaTrader.Cbi.Account leader, NinjaTrader.Cbi.Instrument instr,
                                       bool isBuy, string orderId)
        {
            // Only records an alerting warning; no order is sent.
            Group g;
            lock (gate) { if (!byLeader.TryGetValue(leader.Name, out g)) return; }
            Result(g.Leader, "", instr.FullName, isBuy ? "BUY" : "SELL", "warning",
                   "Leader has no stop after 10 s. Followers keep their fallback stop (" + g.FastStopTicks + " ticks).",
                   null, "mf-" + orderId, alert: true);
        }

        public void OnLeaderExit(NinjaTrader.Cbi.Account leader, NinjaTrader.Cbi.Instrument instr, bool closedLong,
                                 int qty, int remaining, string orderId, DateTime filledAt)
        {
            // Exits skip the Pro, stop and risk checks that entries apply.
            Group g;
            lock (gate) { if (!byLeader.TryGetValue(leader.Name, out g)) return; }
            foreach (var f in g.Followers)
            {
                Task.Run(() => CopyExit(g, f, instr, closedLong, qty, remaining, orderId, filledAt));
            }
        }

        /// Any change to the leader's stop/target → re-bracket each follower 1:1. slPts/tpPts are
        /// points (0 = none); reverse followers get them SWAPPED.
        public void OnLeaderBracket(NinjaTrader.Cbi.Account leader, NinjaTrader.Cbi.Instrument instr,
                                    double slPts, double tpPts)
        {
            Group g;
            lock (gate) { if (!byLeader.TryGetValue(leader.Name, out g)) return; }
            foreach (var f in g.Followers)
            {
                // A quantity of 1 is passed because only the mapped instrument name is needed
                // here.
                bool mapped = MapInstrument(f, instr.FullName, 1, out var fol, out _);
                if (!mapped) continue;
                // Example: leader stop 10 and target 20 become stop 20 and target 10 for a reverse
                // follower.
                double sl = f.Reverse ? tpPts : slPts, tp = f.Reverse ? slPts : tpPts;
                // The UTC tick count plus the account keeps ids distinct across followers and
                // repeated edits.
                var cmd = new BridgeCommand { Type = "rebracket", CmdId = "Lrb-" + DateTime.UtcNow.Ticks + "-" + f.Acct,
                                              Acct = f.Acct, Instrument = fol,
                                              Sl = sl > 0 ? new ExitLeg { Points = sl } : null,
                                              Tp = tp > 0 ? new ExitLeg { Points = tp } : null };
                // Skipped when both legs are absent; the ack is ignored and no CopyEvent is
                // recorded.
                if (cmd.Sl != null || cmd.Tp != null) Task.Run(() => place(cmd));
            }
        }

        // ---------- copying ----------

        async Task CopyEntry(Group g, Follower f, NinjaTrader.Cbi.Instrument instr, bool isBuy, int leaderQty,
                             string orderId, double slPts, double tpPts, DateTime filledAt,
                             double stopFoundMs = double.NaN, bool fast = false)
        {
            // Shares the "m-"+orderId prefix with the group-level skip, with the follower account
            // appended.
            var copyId = "m-" + orderId + "-nt8:" + f.Acct;
            // Follower reversal flips the direction too.
            bool followerBuy = f.Reverse ? !isBuy : isBuy;
            string action = followerBuy ? "BUY" : "SELL";
            // Pro is checked per follower, so each follower records its own skipped event.
            if (!g.Pro)
            {
                Result(g.Leader, f.Acct, instr.FullName, action, "skipped", "MibeVo Pro is required for copying entries.", null, copyId);
                return;
            }
            // Example: leader qty 3 with multiplier 0.5 passes 1.5 to ContractPairs.Convert, which
            // may rescale it again for the follower's contract type.
            if (!MapInstrument(f, instr.FullName, leaderQty * f.Multiplier, out var fi, out var mQty))
            {
                Result(g.Leader, f.Acct, instr.FullName, action, "skipped", instr.FullName + " has no known mini/micro pair", null, copyId);
                return;
            }
            // The epsilon keeps float products just under a whole number from dropping one
            // contract; 1.5 gives 1 and 0.9 gives 0.
            int qty = (int)Math.Floor(mQty + 1e-9);
            if (f.Max > 0) qty = Math.Min(qty, f.Max);
            if (qty < 1)
            {
                Result(g.Leader, f.Acct, fi, action, "skipped", "scales to under 1 contract", null, copyId);
                return;
            }
            // Risk is checked after sizing and before placing; blocked copies raise an alert.
            var risk = CheckRisk(f.Acct);
            if (risk != null)
            {
                Result(g.Leader, f.Acct, fi, action, "blocked", risk + ". No order was placed.", null, copyId, alert: true);
                return;
            }
            // Fast copies ship the given stop and no target.
            double sl = fast ? slPts : (f.Reverse ? tpPts : slPts);  // a reversed copy NEEDS the leader's target as its stop
            double tp = fast ? double.NaN : (f.Reverse ? slPts : tpPts);
            // Without fast mode this triggers only for reversed followers whose leader has no
            // target; with fast mode a reversed follower still gets slPts as its stop.
            if (!(sl > 0))
            {
                Result(g.Leader, f.Acct, fi, action, "skipped", "Reversed copy would have no stop (the leader has no target).", null, copyId);
                return;
            }
            // A market order that always carries a stop; the target is dropped when it is zero,
            // negative or NaN, as in fast copies.
            var cmd = new BridgeCommand
            {
                Type = "place", CmdId = copyId, Acct = f.Acct, Instrument = fi,
                Side = followerBuy ? "buy" : "sell", OrderType = "market", Qty = qty, Tag = "MibeVo copy",
                Sl = new ExitLeg { Points = sl },
                Tp = tp > 0 ? new ExitLeg { Points = tp } : null,
            };
            // ConfigureAwait(false) keeps the continuation off any captured context, so Report
            // runs on a pool thread.
            var ack = await place(cmd).ConfigureAwait(false);
            // countOpen true: a successful entry increments localOpens.
            Report(g.Leader, f.Acct, fi, action, ack, filledAt, copyId, true, stopFoundMs, fast);
        }

        async Task CopyExit(Group g, Follower f, NinjaTrader.Cbi.Instrument instr, bool closedLong,
                            int leaderQty, int remaining, string orderId, DateTime filledAt)
        {
            // The "mx-" prefix keeps exit ids apart from entry ids for the same order.
            var copyId = "mx-" + orderId + "-nt8:" + f.Acct;
            // A REVERSED follower holds the OPPOSITE side, so a leader close maps to closing THAT side.
            bool followerCloseLong = f.Reverse ? !closedLong : closedLong;
            string action = followerCloseLong ? "CLOSE_BUY" : "CLOSE_SELL";
            // Quantity is mapped exactly as for entries, so partial exits scale by the multiplier
            // and the contract pair.
            if (!MapInstrument(f, instr.FullName, leaderQty * f.Multiplier, out var fi, out var mQty))
            {
                Result(g.Leader, f.Acct, instr.FullName, action, "skipped", instr.FullName + " has no known mini/micro pair", null, copyId);
                return;
            }
            // Leader flat → close the whole follower position (qty 0).
            int qty = remaining == 0 ? 0 : Math.Max(1, (int)Math.Floor(mQty + 1e-9));
            // Example for qty above: a partial exit of 1 with multiplier 0.5 maps to 0.5, floors
            // to 0 and is raised to 1; the follower's Max is not applied to exits.
            var cmd = new BridgeCommand
            {
                Type = "close", CmdId = copyId, Acct = f.Acct, Instrument = fi,
                Side = followerCloseLong ? "long" : "short", Qty = qty,
            };
            // countOpen false: exits neither add to nor subtract from localOpens.
            var ack = await place(cmd).ConfigureAwait(false);
            Report(g.Leader, f.Acct, fi, action, ack, filledAt, copyId, false);
        }

        /// Applies the follower's symbol map (full name first, then root), then converts through
        /// ContractPairs. Returns false when the instrument has no pair in the follower's type.
        static bool MapInstrument(Follower f, string leaderInstrument, double qty, out string instrument, out double outQty)
        {
            // Example: "ES 03-25" has root "ES"; a full-name entry wins, otherwise a root entry
            // "MES" gives "MES 03-25". Empty or non-string entries are ignored.
            string name = leaderInstrument;
            int sp = leaderInstrument.IndexOf(' ');
            string root = sp > 0 ? leaderInstrument.Substring(0, sp) : leaderInstrument;
            if (f.SymbolMap.TryGetValue(leaderInstrument, out var m) && m is string mr && mr.Length > 0)
                name = mr;
            else if (f.SymbolMap.TryGetValue(root, out m) && m is string mr2 && mr2.Length > 0)
                name = mr2 + (sp > 0 ? leaderInstrument.Substring(sp) : "");
            // The result depends on the follower's ContractType, so one leader instrument can map
            // differently per follower.
            return ContractPairs.Convert(name, qty, f.ContractType, out instrument, out outQty);
        }

        // ---------- risk & reporting ----------

        /// Null when the follower may trade; otherwise the reason it may not.
        string CheckRisk(string acct)
        {
            // No enforced limits for the account means it may trade.
            RiskLimits rl;
            lock (gate) { if (!limits.TryGetValue(acct, out rl)) return null; }
            NinjaTrader.Cbi.Account account = null;
            // Account.All is locked while it is enumerated so the lookup sees a stable list.
            lock (NinjaTrader.Cbi.Account.All)
            {
                foreach (var a in NinjaTrader.Cbi.Account.All)
                    if (a.Name == acct) { account = a; break; }
            }
            // An unknown account blocks the copy instead of letting it through unchecked.
            if (account == null) return "Couldn't read " + acct + " to check its limits";
            var cur = account.Denomination;
            // All three figures are read in the account's own denomination.
            double cash = account.Get(NinjaTrader.Cbi.AccountItem.CashValue, cur);
            double realized = account.Get(NinjaTrader.Cbi.AccountItem.RealizedProfitLoss, cur);
            double open = account.Get(NinjaTrader.Cbi.AccountItem.UnrealizedProfitLoss, cur);
            if (double.IsNaN(cash) || double.IsNaN(realized) || double.IsNaN(open))
                return "Couldn't read " + acct + "'s figures to check its limits";
            lock (gate)
            {
                hwm.TryGetValue(acct, out var peak);
                localOpens.TryGetValue(acct, out var opens);
                // Equity is cash plus unrealized P/L; the whole check runs under gate, so
                // concurrent tasks for one account update the peak one at a time.
                string reason = RiskMath.Check(rl, cash, cash + open, realized, opens, ref peak);
                hwm[acct] = peak;
                return reason;
            }
        }

        void Report(string leader, string follower, string instrument, string action, string ack, DateTime filledAt,
                    string copyId, bool countOpen, double stopFoundMs = double.NaN, bool fast = false)
        {
            // An empty or unparseable ack leaves a null, which makes ok false.
            var a = Json.Obj(SafeParse(ack));
            // Only a literal JSON true counts as success.
            bool ok = a != null && a.ContainsKey("ok") && a["ok"] is bool okv && okv;
            string state = Json.GetStr(a, "state") ?? "";
            string error = Json.GetStr(a, "error") ?? "";
            // submitted_at is read as .NET UTC ticks; when it is absent or not positive, latency
            // runs to the current time instead.
            double submitted = Json.GetNum(a, "submitted_at");
            double latency = !double.IsNaN(submitted) && submitted > 0
                ? (new DateTime((long)submitted, DateTimeKind.Utc) - filledAt).TotalMilliseconds
                : (DateTime.UtcNow - filledAt).TotalMilliseconds;
            // Only successful entries count toward the opens passed to RiskMath.Check.
            if (ok && countOpen)
            {
                lock (gate)
                {
                    localOpens.TryGetValue(follower, out var n);
                    localOpens[follower] = n + 1;
                }
            }
            // A "paused" error gets its own status and, below, no alert.
            string status = ok ? "executed" : error == "paused" ? "paused" : "rejected";
            string message = ok
                ? (action.StartsWith("CLOSE") ? "Close " : "Order ") + (state.Length > 0 ? state : "sent") + " in NinjaTrader."
                : error == "paused"
                    ? "MibeVo orders are paused in the add-on."
                    : "NinjaTrader refused it: " + (error.Length > 0 ? error : state) + ".";
            // The fast suffix takes precedence over the stop-found timing.
            if (fast)
                message += " · fast copy, fallback stop until the leader's";
            else if (!double.IsNaN(stopFoundMs))
                message += " · stop found in " + Math.Round(stopFoundMs) + " ms";
            // Alerts are raised only for rejections other than pauses.
            Result(leader, follower, instrument, action, status, message, latency, copyId, !ok && error != "paused");
        }

        /// <summary>
        /// Only FormatException is caught; any other parse failure reaches the caller.
        /// </summary>
        static object SafeParse(string s)
        {
            try { return string.IsNullOrEmpty(s) ? null : Json.Parse(s); }
            catch (FormatException) { return null; }
        }

        void Result(string leader, string follower, string instrument, string action, string status, string message,
                    double? latencyMs, string copyId, bool alert = false)
        {
            // At uses local time for display; the sent message carries no timestamp.
            var ev = new CopyEvent
            {
                At = DateTime.Now, Leader = leader, Follower = follower, Instrument = instrument,
                Action = action, Status = status, Message = message, LatencyMs = latencyMs,
            };
            // The list is trimmed to the newest 20 while the lock is held.
            lock (recent)
            {
                recent.AddFirst(ev);
                while (recent.Count > 20) recent.RemoveLast();
            }
            // Raised on whichever thread called Result, either the NT8 event thread or a pool
            // thread.
            CopyRecorded?.Invoke(ev);
            // Latency is rounded to whole milliseconds and sent as null when absent.
            send("{\"t\":\"copy_result\",\"copy_id\":" + Json.Str(copyId)
                + ",\"leader\":" + Json.Str(leader)
                + ",\"follower\":" + Json.Str(follower)
                + ",\"instrument\":" + Json.Str(instrument)
                + ",\"action\":" + Json.Str(action)
                + ",\"status\":" + Json.Str(status)
                + ",\"message\":" + Json.Str(message)
                + ",\"latency_ms\":" + (latencyMs.HasValue ? Json.Num(Math.Round(latencyMs.Value)) : "null")
                + ",\"alert\":" + Json.Bool(alert) + "}");
        }

        /// <summary>
        /// Milliseconds since the Unix epoch, shared by the edit stamps and the reset check.
        /// </summary>
        static long NowMs()
            => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
