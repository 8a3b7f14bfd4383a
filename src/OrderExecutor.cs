using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NinjaTrader.Cbi;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    // Executes MibeVo commands against NinjaTrader accounts (doc 03 §8). A `place` becomes up to three orders: the entry; then, once the
    // entry has filled, the stop (StopMarket) and target (Limit), paired by one OCO id so NT8 cancels the other exit when one fills.
    // Protective legs are placed only after the fill because a leg submitted before its parent has no position to reduce.
    // Rejections come back as ack fields, never swallowed (doc 03 §5.4, §12).
    internal sealed class OrderExecutor : IDisposable
    {
        /// <summary>
        /// Orders whose name starts with this prefix are ours; every other order is handled as
        /// manual. The character after the prefix names the leg.
        /// </summary>
        private const string Prefix = "RD-";
        /// <summary>
        /// How long a place command waits for the broker's first answer on the entry before acking
        /// with the state it has then.
        /// </summary>
        private const int SettleMs = 3000;

        private sealed class Bracket
        {
            public string CmdId, Short;
            public Account Account;
            public Instrument Instrument;
            public bool IsLong;
            public ExitLeg Sl, Tp;
            public Order Entry, StopOrder, TargetOrder;
            public bool ExitsPlaced;
            public bool StopRejected, TargetRejected;
            public readonly TaskCompletionSource<string> Settled = new TaskCompletionSource<string>();
            public string RejectReason = "";
        }

        private readonly BridgeSettings settings;
        private readonly Action<string> send;
        private readonly AckMemory acks = new AckMemory(500);
        private readonly object gate = new object();

        // Every outstanding bracket: the entry and its exits.
        private readonly List<Bracket> brackets = new List<Bracket>();
        /// <summary>
        /// How long a manual entry waits for the leader's stop to appear before it is reported
        /// without one.
        /// </summary>
        private const int BracketWaitMs = 10000;

        // Accounts whose events we've subscribed to.
        private readonly HashSet<Account> attached = new HashSet<Account>();

        // Manual orders we haven't seen fill completely yet: OrderId → totals so far.
        private sealed class ManualFill { public Account Account; public Instrument Instrument; public bool IsEntry; public bool IsBuy; public int Qty; public double Notional; }
        private readonly Dictionary<string, ManualFill> manualFills = new Dictionary<string, ManualFill>(StringComparer.Ordinal);

        // Leader-side exit orders (manual or MibeVo-copied) whose price we report back up (activity spec §1.2).
        private sealed class LeaderExit { public Account Account; public Instrument Instrument; public bool IsStop; public double Price; }
        private readonly Dictionary<Order, LeaderExit> leaderExits = new Dictionary<Order, LeaderExit>();

        // A manual entry fill waiting up to ~10 s for its leader stop/target to appear (activity spec §1.2, §2.1).
        private sealed class PendingEntry
        {
            public ManualFill M;
            public string OrderId;
            public double Avg;
            public DateTime FilledAt;
            public Timer Expiry;
            public bool Done;          // resolved (leader exits copied, or the wait expired)
            public bool FastCopied;    // a position was already copied before the leader's protection showed up
        }
        private readonly List<PendingEntry> pendingEntries = new List<PendingEntry>();

        public OrderExecutor(BridgeSettings settings, Action<string> send)
        {
            this.settings = settings;
            this.send = send;
        }

        public LocalCopier Local;


        public void Attach(Account a)
        {
            lock (gate)
            {
                // Add returns false for an account already attached, which keeps every handler
                // from being subscribed twice and doubling every event.
                if (!attached.Add(a)) return;
                a.OrderUpdate += OnOrderUpdate;
                a.ExecutionUpdate += OnExecutionUpdate;
                a.PositionUpdate += OnPositionUpdate;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                foreach (Account a in attached)
                {
                    a.OrderUpdate -= OnOrderUpdate;
                    a.ExecutionUpdate -= OnExecutionUpdate;
                    a.PositionUpdate -= OnPositionUpdate;
                }
                attached.Clear();
            }
        }

        public async Task<string> HandleAsync(BridgeCommand c)
        {
            if (string.IsNullOrEmpty(c.CmdId)) return null;   // no command id: nothing to ack

            // A resent command id returns the stored ack without running again, so a retry never
            // places a second order.
            string cached = acks.Get(c.CmdId);
            if (cached != null) return cached;

            string ack;
            try { ack = await ExecuteAsync(c).ConfigureAwait(false); }
            catch (Exception ex) { ack = Ack(c.CmdId, false, null, "add-on error: " + ex.Message, null); }

            // Failures are stored too, so a retry returns the same error.
            acks.Put(c.CmdId, ack);
            return ack;
        }

        private async Task<string> ExecuteAsync(BridgeCommand c)
        {
            Account acct = FindAccount(c.Acct);
            if (acct == null) return Ack(c.CmdId, false, null, "account " + c.Acct + " isn't connected in NinjaTrader", null);
            // Orders need the account both enabled and allowed to trade in the settings.
            if (!settings.EnabledAccounts.Contains(acct.Name) || !settings.TradeAccounts.Contains(acct.Name))
                return Ack(c.CmdId, false, null, "orders aren't allowed on " + acct.Name + " in the MibeVo Bridge window", null);

            // Close and rebracket are handled before the pause and size checks, so they still run
            // while paused.
            if (c.Type == "close") return Close(acct, c);
            if (c.Type == "rebracket") return Rebracket(acct, c);
            if (c.Type != "place") return Ack(c.CmdId, false, null, "unsupported command " + c.Type, null);

            if (settings.Paused) return Ack(c.CmdId, false, null, "paused", null);
            if (c.Qty < 1) return Ack(c.CmdId, false, null, "quantity must be at least 1 contract", null);

            int cap = settings.MaxContractsFor(acct.Name);
            // A cap of 0 or less means no limit for the account.
            if (cap > 0 && c.Qty > cap)
                return Ack(c.CmdId, false, null, c.Qty + " contracts is over this account's max of " + cap + " set in the add-on", null);

            Instrument sym = ResolveInstrument(c.Instrument, acct, false);
            if (sym == null) return Ack(c.CmdId, false, null, "NinjaTrader doesn't know instrument " + c.Instrument, null);

            // Any side other than "buy" opens a short.
            bool isBuy = c.Side == "buy";
            OrderType type;
            double limit = 0, stop = 0;
            switch (c.OrderType)
            {
                case "limit":
                    type = OrderType.Limit;
                    limit = sym.MasterInstrument.RoundToTickSize(c.Limit);
                    break;
                case "stop":
                    type = OrderType.StopMarket;
                    stop = sym.MasterInstrument.RoundToTickSize(c.Stop);
                    break;
                default: type = OrderType.Market; break;
            }

            var b = new Bracket { CmdId = c.CmdId, Short = Shorten(c.CmdId), Account = acct, Instrument = sym, IsLong = isBuy, Sl = c.Sl, Tp = c.Tp };
            // Market entries are Day orders; limit and stop entries rest as GTC.
            b.Entry = acct.CreateOrder(sym, isBuy ? OrderAction.Buy : OrderAction.SellShort, type,
                OrderEntry.Manual, type == OrderType.Market ? TimeInForce.Day : TimeInForce.Gtc,
                c.Qty, limit, stop, "", "RD-E-" + b.Short, Globals.MaxDate, null);

            // The bracket is registered before Submit so that the first OrderUpdate for the entry,
            // which can arrive at once, finds it; registered after, a quick fill would never place
            // its exits.
            lock (gate) brackets.Add(b);
            acct.Submit(new[] { b.Entry });

            long submitted = DateTime.UtcNow.Ticks;
            // Wait for the broker's answer — and report it — rather than returning Queued (doc 03 §5.4, §12: never a confident success that isn't).
            Task done = await Task.WhenAny(b.Settled.Task, Task.Delay(SettleMs)).ConfigureAwait(false);
            // After a timeout the ack carries whatever state the entry has then, and any state
            // other than Rejected or Cancelled is acked as ok.
            string state = done == b.Settled.Task ? b.Settled.Task.Result : b.Entry.OrderState.ToString();
            bool ok = state != "Rejected" && state != "Cancelled";
            return Ack(c.CmdId, ok, state, ok ? null : (b.RejectReason.Length > 0 ? b.RejectReason : state), new[] { b.Entry.OrderId }, submitted);
        }

        private string Close(Account acct, BridgeCommand c)
        {
            Position pos = null;
            lock (acct.Positions)
                foreach (Position p in acct.Positions)
                    if (p.MarketPosition != MarketPosition.Flat && InstrumentMatches(p.Instrument, c.Instrument)) { pos = p; break; }
            // With no open position the close acks ok as "Flat", so a repeated close is harmless.
            if (pos == null) return Ack(c.CmdId, true, "Flat", null, null);

            bool isLong = pos.MarketPosition == MarketPosition.Long;
            // A side mismatch is acked as ok rather than as an error, and nothing is sent.
            if ((c.Side == "long" && !isLong) || (c.Side == "short" && isLong))
                return Ack(c.CmdId, true, "NoMatchingPosition", null, null);

            // A quantity of 0 or less, or at least the position size, closes the whole position.
            // With 3 open, a close of 5 flattens, and a close of 2 sends a market order for 2.
            if (c.Qty <= 0 || c.Qty >= pos.Quantity)
            {
                acct.Flatten(new[] { pos.Instrument });
                return Ack(c.CmdId, true, "Flattening", null, null, DateTime.UtcNow.Ticks);
            }

            Order o = acct.CreateOrder(pos.Instrument, isLong ? OrderAction.Sell : OrderAction.BuyToCover,
                OrderType.Market, OrderEntry.Manual, TimeInForce.Day, c.Qty, 0, 0, "", "RD-C-" + Shorten(c.CmdId), Globals.MaxDate, null);
            acct.Submit(new[] { o });
            return Ack(c.CmdId, true, "Submitted", null, new[] { o.OrderId }, DateTime.UtcNow.Ticks);
        }

        // Protective-exit change (spec §3.1): retarget stop/target on an open position.
        private string Rebracket(Account acct, BridgeCommand c)
        {
            // Not-yet-filled brackets on this instrument: just update the prices that'll be used when they fill.
            int pending = 0;
            // Brackets still waiting for their fill only take the new distances, and only for legs
            // the command supplies.
            lock (gate)
                foreach (Bracket b in brackets.Where(x => x.Account == acct && !x.ExitsPlaced && InstrumentMatches(x.Instrument, c.Instrument)))
                {
                    if (c.Sl != null) b.Sl = c.Sl;
                    if (c.Tp != null) b.Tp = c.Tp;
                    pending++;
                }

            Position pos = null;
            lock (acct.Positions)
                foreach (Position p in acct.Positions)
                    if (p.MarketPosition != MarketPosition.Flat && InstrumentMatches(p.Instrument, c.Instrument)) { pos = p; break; }
            // "PendingUpdated" tells MibeVo the change was stored for brackets that have not
            // filled yet.
            if (pos == null) return Ack(c.CmdId, true, pending > 0 ? "PendingUpdated" : "Flat", null, null);

            bool isLong = pos.MarketPosition == MarketPosition.Long;
            double tick = pos.Instrument.MasterInstrument.TickSize;
            // A NaN price leaves that leg as it is.
            double stopPx = BracketMath.ExitPrice(isLong, true,  pos.AveragePrice, c.Sl, tick);
            double tgtPx  = BracketMath.ExitPrice(isLong, false, pos.AveragePrice, c.Tp, tick);

            var changes = new List<Order>();
            List<Bracket> live;
            // Live legs are matched to the position's own Instrument object, whereas pending
            // brackets are matched by name.
            lock (gate) live = brackets.Where(b => b.Account == acct && b.Instrument == pos.Instrument && b.ExitsPlaced).ToList();
            foreach (Bracket b in live)
            {
                bool hasStop = b.StopOrder != null && !IsTerminal(b.StopOrder.OrderState);
                bool hasTarget = b.TargetOrder != null && !IsTerminal(b.TargetOrder.OrderState);
                // stop-only exits + a new target: rebuild as OCO pair
                if (hasStop && !hasTarget && !double.IsNaN(tgtPx))
                {
                    // The new pair keeps the old stop price unless a new one was given.
                    AddTarget(b, !double.IsNaN(stopPx) ? stopPx : b.StopOrder.StopPrice, tgtPx);
                    continue;
                }
                // target-only exits + a new stop: rebuild as OCO pair, keeping the old target
                // price unless a new one was given
                if (!hasStop && hasTarget && !double.IsNaN(stopPx))
                {
                    AddTarget(b, stopPx, !double.IsNaN(tgtPx) ? tgtPx : b.TargetOrder.LimitPrice);
                    continue;
                }
                if (hasStop && !double.IsNaN(stopPx)) { b.StopOrder.StopPriceChanged = stopPx; changes.Add(b.StopOrder); }
                if (hasTarget && !double.IsNaN(tgtPx)) { b.TargetOrder.LimitPriceChanged = tgtPx; changes.Add(b.TargetOrder); }
            }
            if (changes.Count > 0) acct.Change(changes.ToArray());
            return Ack(c.CmdId, true, changes.Count > 0 ? "Changed" : "NoMibeVoExits", null, null);
        }

        // Cancel the old stop-only exits and place a fresh stop+target bracket (each leg uses the other as OCO peer).
        // Target-only exits are rebuilt the same way, with the old target in the old stop's place.
        private void AddTarget(Bracket b, double stopPx, double tgtPx)
        {
            Order oldStop = b.StopOrder != null && !IsTerminal(b.StopOrder.OrderState) ? b.StopOrder : b.TargetOrder;
            // The new pair takes the old stop's quantity, which position fitting may already have
            // reduced.
            int qty = oldStop.Quantity;
            // A NEW tag per recreate: OCO ids are never reused, so every recreate of a bracket gets its own family,
            // and the old legs' cancels can't latch onto new legs.
            string tag = b.Short + "-" + (DateTime.UtcNow.Ticks % 100000);
            string oco = "RD-OCO-" + tag;

            OrderAction exitAction = b.IsLong ? OrderAction.Sell : OrderAction.BuyToCover;
            Order stopOrder = b.Account.CreateOrder(b.Instrument, exitAction, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc,
                qty, 0, stopPx, oco, "RD-S-" + tag, Globals.MaxDate, null);
            Order targetOrder = b.Account.CreateOrder(b.Instrument, exitAction, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc,
                qty, tgtPx, 0, oco, "RD-T-" + tag, Globals.MaxDate, null);

            // The bracket points at the new legs before they are submitted, so their first order
            // events are matched to this bracket.
            b.StopOrder = stopOrder;
            b.TargetOrder = targetOrder;
            // The new pair is submitted before the old stop is cancelled, so the position is not
            // left without a stop between the two calls.
            b.Account.Submit(new[] { stopOrder, targetOrder });
            b.Account.Cancel(new[] { oldStop });
        }

        private void OnOrderUpdate(object sender, OrderEventArgs e)
        {
            Order o = e.Order;
            if (o == null) return;

            if (o.Name == null || !o.Name.StartsWith(Prefix))
            {
                OnManualOrderUpdate(o, e);
                return;
            }

            // The order event reports WHICH leg this is (activity spec §3.1): "RD-E-…" is the entry, "RD-S-…" the stop, "RD-T-…" the target,
            // "RD-C-…" a close order.
            string role = o.Name.Length > Prefix.Length + 1 ? RoleName(o.Name[Prefix.Length]) : "";
            // Every event for our own orders is reported before the bracket lookup, so close
            // orders, which are never in a bracket, are reported too.
            send("{\"t\":\"order\",\"acct\":" + Json.Str(o.Account.Name) + ",\"order_id\":" + Json.Str(o.OrderId)
                + ",\"role\":" + Json.Str(role)
                + ",\"instrument\":" + Json.Str(o.Instrument.FullName) + ",\"state\":" + Json.Str(e.OrderState.ToString())
                + ",\"filled\":" + e.Filled + ",\"avg\":" + Json.Num(e.AverageFillPrice) + ",\"reason\":" + Json.Str(e.Comment ?? "") + "}");

            Bracket b;
            lock (gate) b = brackets.FirstOrDefault(x => Same(x.Entry, o) || Same(x.StopOrder, o) || Same(x.TargetOrder, o));
            if (b == null) return;

            if (Same(b.Entry, o))
            {
                OrderState st = e.OrderState;
                if (st == OrderState.Rejected) b.RejectReason = e.Comment ?? "";
                // Only the first of these states settles the wait; TrySetResult ignores the rest.
                if (st == OrderState.Accepted || st == OrderState.Submitted || st == OrderState.Filled
                    || st == OrderState.Cancelled || st == OrderState.Rejected)
                    b.Settled.TrySetResult(st.ToString());
                // A Cancelled entry that part-filled still needs protection for what it holds;
                // ExitsPlaced keeps this to one placement per bracket.
                if ((st == OrderState.Filled || (st == OrderState.Cancelled && e.Filled > 0)) && !b.ExitsPlaced)
                    PlaceExits(b, e.Filled, e.AverageFillPrice);
                // A rejected entry, or one cancelled with nothing filled, has nothing to protect,
                // so the bracket is dropped.
                if (st == OrderState.Rejected || (st == OrderState.Cancelled && e.Filled == 0)) Forget(b);
            }
            else
            {
                if (e.OrderState == OrderState.Rejected)
                {
                    if (Same(b.StopOrder, o)) b.StopRejected = true;
                    if (Same(b.TargetOrder, o)) b.TargetRejected = true;
                    // Reports the filled quantity when the event has one, else the leg's full
                    // quantity.
                    ReportUnprotected(b, e.Filled > 0 ? e.Filled : o.Quantity, e.Comment ?? "rejected by NinjaTrader");
                }
                if (e.OrderState == OrderState.Cancelled || e.OrderState == OrderState.Filled)
                {
                    bool stopDone = b.StopOrder == null || IsTerminal(b.StopOrder.OrderState);
                    bool targetDone = b.TargetOrder == null || IsTerminal(b.TargetOrder.OrderState);
                    // The bracket is forgotten only when both legs are terminal; a leg that was
                    // never placed counts as done.
                    if (stopDone && targetDone) Forget(b);
                }
            }
        }

        private void PlaceExits(Bracket b, int filled, double avg)
        {
            // Set before anything else so a repeated Filled event, or Cancelled after a part fill,
            // never places a second pair, including when nothing was filled.
            b.ExitsPlaced = true;
            if (filled < 1) return;

            bool hasStop = b.Sl != null, hasTarget = b.Tp != null;
            if (!hasStop && !hasTarget)
            {
                Forget(b);
                return;
            }

            double tick = b.Instrument.MasterInstrument.TickSize;
            double stopPx = BracketMath.ExitPrice(b.IsLong, true, avg, b.Sl, tick);
            double tgtPx = BracketMath.ExitPrice(b.IsLong, false, avg, b.Tp, tick);
            // Either leg refuses when it'd sit on the wrong side of the market, and is dropped rather than placed (doc 06 §3.8). An OCO pair
            // only makes sense with both legs in it, so OCO is used only when both survive.
            string oco = hasStop && hasTarget && !double.IsNaN(stopPx) && !double.IsNaN(tgtPx) ? ("RD-OCO-" + b.Short) : "";
            OrderAction exitAction = b.IsLong ? OrderAction.Sell : OrderAction.BuyToCover;

            var placed = new List<Order>();
            if (hasStop && !double.IsNaN(stopPx))
            {
                // Exits are sized to the filled quantity, not the order's: an entry for 5
                // cancelled after 3 filled gets a stop and target of 3.
                b.StopOrder = b.Account.CreateOrder(b.Instrument, exitAction, OrderType.StopMarket, OrderEntry.Manual, TimeInForce.Gtc,
                    filled, 0, stopPx, oco, "RD-S-" + b.Short, Globals.MaxDate, null);
                placed.Add(b.StopOrder);
            }
            if (hasTarget && !double.IsNaN(tgtPx))
            {
                b.TargetOrder = b.Account.CreateOrder(b.Instrument, exitAction, OrderType.Limit, OrderEntry.Manual, TimeInForce.Gtc,
                    filled, tgtPx, 0, oco, "RD-T-" + b.Short, Globals.MaxDate, null);
                placed.Add(b.TargetOrder);
            }
            // A leg that can't be priced is flagged as rejected so ReportUnprotected names it.
            if (hasStop && double.IsNaN(stopPx)) b.StopRejected = true;
            if (hasTarget && double.IsNaN(tgtPx)) b.TargetRejected = true;
            if (placed.Count > 0) b.Account.Submit(placed.ToArray());
            if (b.StopRejected || b.TargetRejected)
                ReportUnprotected(b, filled, "couldn't price the exit from fill " + avg + " (it would sit on the wrong side of the market)");
        }

        // Naked exposure must NEVER be silent (doc 06 §3.8).
        private void ReportUnprotected(Bracket b, int qty, string reason)
        {
            // Callers set at least one flag first; "tp" covers the case where only the target is
            // missing.
            string missing = b.StopRejected && b.TargetRejected ? "both" : (b.StopRejected ? "sl" : "tp");
            send("{\"t\":\"unprotected\",\"acct\":" + Json.Str(b.Account.Name) + ",\"instrument\":" + Json.Str(b.Instrument.FullName)
                + ",\"qty\":" + qty + ",\"missing\":" + Json.Str(missing) + ",\"reason\":" + Json.Str(reason) + "}");
        }

        private void OnExecutionUpdate(object sender, ExecutionEventArgs e)
        {
            Execution x = e.Execution;
            // Fills on accounts not enabled in the settings are ignored.
            if (x == null || x.Account == null || !settings.EnabledAccounts.Contains(x.Account.Name)) return;

            // Accumulated for the history merge (doc 06 §3.4) — only for orders we didn't place.
            if (x.Order != null && (x.Order.Name == null || !x.Order.Name.StartsWith(Prefix)))
            {
                lock (gate)
                {
                    if (!manualFills.TryGetValue(x.OrderId, out ManualFill acc))
                        manualFills[x.OrderId] = acc = new ManualFill { Account = x.Account, Instrument = x.Instrument, IsEntry = x.IsEntry, IsBuy = x.MarketPosition == MarketPosition.Long };
                    acc.Qty += x.Quantity;
                    acc.Notional += x.Quantity * x.Price;
                }
                // This fill might be the last piece of an order that has filled or been cancelled.
                OrderState os = x.Order.OrderState;
                // Order and execution events can arrive in either order, so both paths call
                // FinalizeManual and the first one to see the whole quantity seals it.
                if (os == OrderState.Filled || os == OrderState.Cancelled) FinalizeManual(x.Order, x.Order.Filled);
            }

            send(FillFrame(x, "fill"));
        }

        // A fill as MibeVo reads it; a resync sends the same keys as "execution_report".
        internal static string FillFrame(Execution x, string t)
        {
            return "{\"t\":" + Json.Str(t) + ",\"acct\":" + Json.Str(x.Account.Name) + ",\"order_id\":" + Json.Str(x.OrderId)
                + ",\"exec_id\":" + Json.Str(x.ExecutionId) + ",\"instrument\":" + Json.Str(x.Instrument.FullName)
                + ",\"side\":" + Json.Str(x.MarketPosition == MarketPosition.Long ? "buy" : "sell")
                + ",\"qty\":" + x.Quantity + ",\"price\":" + Json.Num(x.Price)
                + ",\"entry\":" + Json.Bool(x.IsEntry) + ",\"time\":" + AccountWatcher.UnixMs(x.Time)
                + ",\"commission\":" + Json.Num(x.Commission)
                + ",\"point_value\":" + Json.Num(x.Instrument.MasterInstrument.PointValue) + "}";
        }

        // Keeps protective exits equal to the open quantity (doc 06 §3.9), newest brackets first.
        private void OnPositionUpdate(object sender, PositionEventArgs e)
        {
            if (!(sender is Account acct) || e.Position == null) return;
            Instrument instr = e.Position.Instrument;
            int posAbs = e.MarketPosition == MarketPosition.Flat ? 0 : e.Quantity;

            List<Bracket> live;
            // Brackets are appended in placement order, so reversing gives newest first, the order
            // the fitting expects.
            lock (gate) live = brackets.Where(x => x.Account == acct && x.Instrument == instr && x.ExitsPlaced).Reverse().ToList();

            // Stops and targets are fitted separately, each to the full open quantity.
            FitLegs(acct, live.Select(x => x.StopOrder).ToList(), posAbs);
            FitLegs(acct, live.Select(x => x.TargetOrder).ToList(), posAbs);
        }

        private static void FitLegs(Account acct, List<Order> newestFirst, int posAbs)
        {
            List<Order> active = newestFirst.Where(o => o != null && !IsTerminal(o.OrderState)).ToList();
            if (active.Count == 0) return;

            // target[j] is the new quantity for active[j]; 0 means the leg is no longer needed.
            int[] target = BracketMath.FitExits(active.Select(o => o.Quantity).ToList(), posAbs);
            var keep = new List<Order>();
            var drop = new List<Order>();
            for (int j = 0; j < active.Count; j++)
            {
                if (target[j] == active[j].Quantity) continue;
                // A leg fitted to 0 is cancelled, since an order's quantity can't be changed to
                // zero.
                if (target[j] == 0) { drop.Add(active[j]); continue; }
                active[j].QuantityChanged = target[j];
                keep.Add(active[j]);
            }
            if (keep.Count > 0) acct.Change(keep.ToArray());
            if (drop.Count > 0) acct.Cancel(drop.ToArray());
        }

        // Manual orders (not placed by MibeVo): their fills go up for position-copy to followers (doc 06 §3.4), plus a bracket report so
        // the stop/target distances are known (doc 06 §3.5).
        private void OnManualOrderUpdate(Order o, OrderEventArgs e)
        {
            // A working order on the same instrument may be the protection for a pending manual entry: it can be submitted a beat before or
            // after the fill.
            if (!IsTerminal(e.OrderState) && o.Account != null)
            {
                List<PendingEntry> waiting;
                lock (gate) waiting = pendingEntries.Where(x => x.M.Account == o.Account && x.M.Instrument == o.Instrument).ToList();
                foreach (PendingEntry w in waiting) TryResolveEntry(w);
                TrackLateLeaderExit(o);
            }

            LeaderExit exit;
            lock (gate) leaderExits.TryGetValue(o, out exit);
            if (exit != null)
            {
                if (IsTerminal(e.OrderState)) { lock (gate) leaderExits.Remove(o); }
                else
                {
                    double px = exit.IsStop ? o.StopPrice : o.LimitPrice;   // follow a trail or an order edit
                    // The small tolerance skips float noise, so only a real price move is
                    // reported.
                    if (px > 0 && Math.Abs(px - exit.Price) > 1e-9) { exit.Price = px; ReportLeaderBracket(exit.Account, exit.Instrument); }
                }
            }

            // Only a complete fill, or a cancel after a part fill, ends the order's fill history.
            if (e.OrderState != OrderState.Filled && !(e.OrderState == OrderState.Cancelled && e.Filled > 0)) return;
            FinalizeManual(o, e.Filled);
        }

        // An order we don't manage just filled — in whole (Filled) or for good, with nothing coming (Cancelled after a part fill)
        // — seal whatever share of it this pipe has seen (doc 06 §3.4).
        private void FinalizeManual(Order o, int totalFilled)
        {
            ManualFill m;
            lock (gate)
            {
                // Finalizes only once the executions seen here cover the order's filled total. If
                // the order reports 3 filled but only 2 have been seen, this returns, and the
                // later execution event calls it again. Removing the record makes the second
                // caller a no-op.
                if (!manualFills.TryGetValue(o.OrderId, out m) || m.Qty < totalFilled || totalFilled < 1) return;
                manualFills.Remove(o.OrderId);
            }

            // Volume-weighted average: 2 @ 100 and 1 @ 103 give 303 / 3 = 101.
            double avg = m.Notional / m.Qty;
            DateTime filledAt = DateTime.UtcNow;
            if (m.IsEntry) { StartManualEntry(m, o.OrderId, avg, filledAt); return; }

            // manual position-close (spec §2.2): tell the local copier (it closes any followers), else ship up the pipe.
            int remaining = 0;
            // What is still open after this close, 0 when flat, so followers can tell a partial
            // close from a full one.
            lock (m.Account.Positions)
                foreach (Position q in m.Account.Positions)
                    if (q.Instrument == m.Instrument && q.MarketPosition != MarketPosition.Flat) remaining = q.Quantity;
            if (Local != null && Local.IsLeader(m.Account.Name))
                Local.OnLeaderExit(m.Account, m.Instrument, !m.IsBuy, m.Qty, remaining, o.OrderId, filledAt);
            else
                send("{\"t\":\"manual_exit\",\"acct\":" + Json.Str(m.Account.Name) + ",\"instrument\":" + Json.Str(m.Instrument.FullName)
                    + ",\"order_id\":" + Json.Str(o.OrderId) + ",\"side\":" + Json.Str(m.IsBuy ? "short" : "long")
                    + ",\"qty\":" + m.Qty + ",\"remaining\":" + remaining + "}");
        }

        // A manual entry fill is reported up once its protection is known (spec §2.1): the leader's stop/target within ~10 s, else with
        // sl/tp null. Meanwhile a leader's position is copied right away with a fast protective stop.
        private void StartManualEntry(ManualFill m, string orderId, double avg, DateTime filledAt)
        {
            var wait = new PendingEntry { M = m, OrderId = orderId, Avg = avg, FilledAt = filledAt };
            if (TryResolveEntry(wait)) return;   // the protection is already visible — nothing to wait for
            lock (gate) pendingEntries.Add(wait);
            // One-shot timer; firing after a resolve does nothing because of the Done flag.
            wait.Expiry = new Timer(_ => ExpireEntry(wait), null, BracketWaitMs, Timeout.Infinite);
            // Second chance: the bracket callbacks may have landed between the scan above and the queue insert.
            if (TryResolveEntry(wait)) return;
            // Nothing yet: copy the position now and let the protection catch up when it's seen.
            FastCopy(wait);
        }

        // The fast part of the sequence: copy the leader's position immediately, with a stop derived from the copier's fast protective-stop
        // distance and no take-profit, then let the leader-side exit callbacks correct that protection as the real prices arrive.
        private void FastCopy(PendingEntry p)
        {
            ManualFill m = p.M;
            if (Local == null || !Local.IsLeader(m.Account.Name)) return;
            int fastTicks = Local.FastStopTicksFor(m.Account.Name);
            double tick = m.Instrument.MasterInstrument.TickSize;
            if (fastTicks < 1 || !(tick > 0)) return;
            // Done is checked under the gate so an entry that was already resolved or expired is
            // not copied, and FastCopied is set before the copy so CompleteManualEntry later
            // corrects this copy instead of sending a second entry.
            lock (gate) { if (p.Done) return; p.FastCopied = true; }
            Local.OnLeaderEntry(m.Account, m.Instrument, m.IsBuy, m.Qty, p.OrderId,
                fastTicks * tick, double.NaN, p.FilledAt, double.NaN, true);
        }

        private bool TryResolveEntry(PendingEntry p)
        {
            FindLeaderExits(p.M.Account, p.M.Instrument, p.M.IsBuy, out Order stop, out Order target);
            // Only a stop resolves the wait; a target alone keeps the entry pending until a stop
            // appears or the timer fires.
            if (stop == null) return false;
            lock (gate)
            {
                // Done makes this and ExpireEntry exclusive: whichever claims the entry first
                // completes it, and the other returns.
                if (p.Done) return true;
                p.Done = true;
                pendingEntries.Remove(p);
            }
            // Expiry is still null when the protection was found before the timer was created.
            p.Expiry?.Dispose();
            CompleteManualEntry(p, stop, target);
            return true;
        }

        private void ExpireEntry(PendingEntry p)
        {
            lock (gate)
            {
                if (p.Done) return;
                p.Done = true;
                pendingEntries.Remove(p);
            }
            p.Expiry?.Dispose();
            // No leader protection within ~10 s → report with sl/tp null (spec §2.1).
            CompleteManualEntry(p, null, null);
        }

        private void CompleteManualEntry(PendingEntry p, Order stop, Order target)
        {
            ManualFill m = p.M;
            double lagMs = (DateTime.UtcNow - p.FilledAt).TotalMilliseconds;

            // Remember these two prices so a live trail (and any order-edit afterwards) refreshes the copiers too (spec §1.2).
            lock (gate)
            {
                if (stop != null) leaderExits[stop] = new LeaderExit { Account = m.Account, Instrument = m.Instrument, IsStop = true, Price = stop.StopPrice };
                if (target != null) leaderExits[target] = new LeaderExit { Account = m.Account, Instrument = m.Instrument, IsStop = false, Price = target.LimitPrice };
            }
            // Distances are absolute points from the fill average: avg 100.25 with a stop at 99.75
            // gives 0.5.
            double slPts = stop != null ? Math.Abs(p.Avg - stop.StopPrice) : double.NaN;
            double tpPts = target != null ? Math.Abs(target.LimitPrice - p.Avg) : double.NaN;

            // Once the position was fast-copied, only its protection is updated; a second entry is
            // never sent.
            if (p.FastCopied && Local != null)
            {
                // the fast copy already went out: a found protective stop corrects that copy's stop; if the 10 s expired
                // with none, the copier is told so
                if (stop != null) ReportLeaderBracket(m.Account, m.Instrument);
                else Local.OnFastCopyNoLeaderStop(m.Account, m.Instrument, m.IsBuy, p.OrderId);
                return;
            }
            if (Local != null && Local.IsLeader(m.Account.Name))
            {
                Local.OnLeaderEntry(m.Account, m.Instrument, m.IsBuy, m.Qty, p.OrderId, slPts, tpPts, p.FilledAt, lagMs, false);
                return;
            }
            send("{\"t\":\"manual_entry\",\"acct\":" + Json.Str(m.Account.Name) + ",\"instrument\":" + Json.Str(m.Instrument.FullName)
                + ",\"order_id\":" + Json.Str(p.OrderId) + ",\"side\":" + Json.Str(m.IsBuy ? "buy" : "sell") + ",\"qty\":" + m.Qty
                + ",\"avg\":" + Json.Num(p.Avg) + ",\"sl_points\":" + Json.Num(slPts) + ",\"tp_points\":" + Json.Num(tpPts) + "}");
        }

        // A manual stop/target that shows up after the entry was reported (e.g. the missing leg added later) joins the tracked leader exits.
        private void TrackLateLeaderExit(Order o)
        {
            if (o.Name != null && o.Name.StartsWith(Prefix)) return;          // our own bracket legs
            bool isStop = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
            bool limitType = o.OrderType == OrderType.Limit;
            if (!(isStop || limitType)) return;
            lock (gate)
            {
                if (leaderExits.ContainsKey(o)) return;
                // only a position whose leader exits are already tracked takes a late stop/target
                if (!leaderExits.Values.Any(x => x.Account == o.Account && x.Instrument == o.Instrument)) return;
            }
            Position pos = null;
            lock (o.Account.Positions)
                foreach (Position q in o.Account.Positions)
                    if (q.Instrument == o.Instrument && q.MarketPosition != MarketPosition.Flat) { pos = q; break; }
            if (pos == null) return;
            bool posLong = pos.MarketPosition == MarketPosition.Long;
            // exits protect entries and so are on the opposite action to the position they close (sell for a long, buyback for a short)
            if ((o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort) != posLong) return;
            lock (gate)
            {
                // At most one stop and one target are tracked per account and instrument; a second
                // order of the same kind is ignored.
                if (leaderExits.Values.Any(x => x.Account == o.Account && x.Instrument == o.Instrument && x.IsStop == isStop)) return;
                leaderExits[o] = new LeaderExit { Account = o.Account, Instrument = o.Instrument, IsStop = isStop, Price = isStop ? o.StopPrice : o.LimitPrice };
            }
            ReportLeaderBracket(o.Account, o.Instrument);
        }

        // The leader's bracket legs for this position (activity spec §1.2): the working manual/ATM stop and target, matched by direction and
        // instrument.
        private static void FindLeaderExits(Account acct, Instrument instr, bool positionIsLong, out Order stop, out Order target)
        {
            stop = null;
            target = null;
            lock (acct.Orders)
                foreach (Order o in acct.Orders)
                {
                    if (o.Instrument != instr || IsTerminal(o.OrderState)) continue;
                    if (o.Name != null && o.Name.StartsWith(Prefix)) continue;   // our own bracket legs
                    if ((o.OrderAction == OrderAction.Sell || o.OrderAction == OrderAction.SellShort) != positionIsLong) continue;
                    // The first working stop and the first working limit found are used.
                    if (o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit) { if (stop == null) stop = o; }
                    else if (o.OrderType == OrderType.Limit) { if (target == null) target = o; }
                }
        }

        private void ReportLeaderBracket(Account acct, Instrument instr)
        {
            Position pos = null;
            lock (acct.Positions)
                foreach (Position q in acct.Positions)
                    if (q.Instrument == instr && q.MarketPosition != MarketPosition.Flat) { pos = q; break; }
            if (pos == null) return;

            double slPts, tpPts;
            lock (gate)
            {
                // Every tracked leader exit for this account + instrument.
                slPts = double.NaN;
                tpPts = double.NaN;
                foreach (KeyValuePair<Order, LeaderExit> kv in leaderExits)
                {
                    if (kv.Value.Account != acct || kv.Value.Instrument != instr) continue;
                    // Distances are measured from the position's average price, which moves as the
                    // position is added to.
                    if (kv.Value.IsStop) slPts = Math.Abs(pos.AveragePrice - kv.Value.Price);
                    else tpPts = Math.Abs(kv.Value.Price - pos.AveragePrice);
                }
            }

            if (Local != null && Local.IsLeader(acct.Name))
                Local.OnLeaderBracket(acct, instr, slPts, tpPts);
            else
                send("{\"t\":\"manual_bracket\",\"acct\":" + Json.Str(acct.Name) + ",\"instrument\":" + Json.Str(instr.FullName) + ",\"seq\":" + Json.Str(DateTime.UtcNow.Ticks.ToString())
                    + ",\"sl_points\":" + Json.Num(slPts) + ",\"tp_points\":" + Json.Num(tpPts) + "}");
        }

        private void Forget(Bracket b)
        {
            lock (gate) brackets.Remove(b);
        }

        private static bool Same(Order a, Order b)
        {
            if (a == null || b == null) return false;
            // Falls back to OrderId when the references differ; an empty id never matches.
            return ReferenceEquals(a, b) || (!string.IsNullOrEmpty(a.OrderId) && a.OrderId == b.OrderId);
        }

        private static bool IsTerminal(OrderState s) { return s == OrderState.Filled || s == OrderState.Cancelled || s == OrderState.Rejected; }

        // The letter after the prefix names the leg so MibeVo can tell the entry's event from the stop's (activity spec §3.1).
        private static string RoleName(char c)
        {
            switch (c) { case 'E': return "entry"; case 'S': return "stop"; case 'T': return "target"; case 'C': return "close"; default: return ""; }
        }

        /// <summary>
        /// Keeps order names short: only the first 12 characters of the command id go into a name.
        /// </summary>
        private static string Shorten(string id) { return id.Length <= 12 ? id : id.Substring(0, 12); }

        private static Account FindAccount(string name)
        {
            lock (Account.All)
                foreach (Account a in Account.All)
                    if (a.Name == name && a.Connection != null && a.Connection.Status == ConnectionStatus.Connected) return a;
            return null;
        }

        // Accepts either a full name ("MNQ 06-26") or, when there is no space, just the root ("MNQ").
        private static bool InstrumentMatches(Instrument i, string wanted)
        {
            if (i == null || string.IsNullOrEmpty(wanted)) return false;
            if (string.Equals(i.FullName, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            // A bare root matches any expiry of that root, but a wanted value with a space must
            // match the full name.
            return wanted.IndexOf(' ') < 0 && string.Equals(i.MasterInstrument.Name, wanted, StringComparison.OrdinalIgnoreCase);
        }

        // A full name with an expiry is looked up as it is; a bare root means the contract of the open position on that root, else
        // (unless only a position will do) the root's next expiry.
        private static Instrument ResolveInstrument(string wanted, Account acct, bool positionOnly)
        {
            if (string.IsNullOrEmpty(wanted)) return null;
            // IndexOf > 0 means a value that starts with a space is not taken as a full name.
            if (wanted.IndexOf(' ') > 0) return Instrument.GetInstrument(wanted, false);
            lock (acct.Positions)
                foreach (Position p in acct.Positions)
                    if (p.MarketPosition != MarketPosition.Flat && InstrumentMatches(p.Instrument, wanted)) return p.Instrument;
            if (positionOnly) return null;
            MasterInstrument m = MasterInstrument.All.FirstOrDefault(x => string.Equals(x.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (m == null) return null;
            if (m.InstrumentType != InstrumentType.Future) return Instrument.GetInstrument(m.Name, false);   // expiry-less type
            DateTime expiry = m.GetNextExpiry(DateTime.Now);
            // Builds a name such as "MNQ 06-26" from the root's next expiry.
            return Instrument.GetInstrument(m.Name + " " + expiry.ToString("MM-yy"), false);
        }

        private static string Ack(string cmdId, bool ok, string state, string error, string[] orderIds, long submittedTicks = 0)
        {
            // Empty order ids are left out of the list.
            string ids = orderIds == null ? "" : string.Join(",", orderIds.Where(x => !string.IsNullOrEmpty(x)).Select(Json.Str));
            return "{\"t\":\"ack\",\"cmd_id\":" + Json.Str(cmdId) + ",\"ok\":" + Json.Bool(ok) + ",\"state\":" + Json.Str(state ?? "")
                + ",\"error\":" + Json.Str(error ?? "") + ",\"order_ids\":[" + ids + "]"
                + (submittedTicks > 0 ? ",\"submitted_at\":" + submittedTicks : "") + "}";
        }
    }
}
