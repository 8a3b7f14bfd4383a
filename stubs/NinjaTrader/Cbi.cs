// Stand-in of the platform's account API (NinjaTrader.Cbi): connections, accounts, orders, executions and positions,
// backed by a small simulated broker. Only the members that the add-on and the example host call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NinjaTrader.Cbi
{
    public enum ConnectionStatus { Connected, Connecting, ConnectionLost, Disconnected }
    /// <summary>Simulator marks the platform's built-in simulation connection (Sim101 and its like).</summary>
    public enum Provider { Simulator, Broker }
    public enum Currency { UsDollar }
    public enum AccountItem { CashValue, RealizedProfitLoss, UnrealizedProfitLoss }
    public enum MarketPosition { Flat, Long, Short }
    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }
    public enum OrderType { Limit, Market, StopLimit, StopMarket }
    public enum OrderEntry { Automated, Manual }
    public enum TimeInForce { Day, Gtc }
    public enum OrderState { Initialized, Submitted, Accepted, Working, ChangePending, CancelPending, PartFilled, Filled, Cancelled, Rejected }

    public sealed class ConnectionOptions
    {
        public string Name { get; set; }
        public Provider Provider { get; set; }
    }

    public sealed class Connection
    {
        public Connection(string name, Provider provider) { Options = new ConnectionOptions { Name = name, Provider = provider }; }
        public ConnectionOptions Options { get; }
        public ConnectionStatus Status { get; internal set; } = ConnectionStatus.Connected;
    }

    public sealed class Order
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public string Name { get; internal set; }
        public string OrderId { get; internal set; }
        public string Oco { get; internal set; }
        public OrderAction OrderAction { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public int Quantity { get; internal set; }
        public int Filled { get; internal set; }
        public double AverageFillPrice { get; internal set; }
        public double LimitPrice { get; internal set; }
        public double StopPrice { get; internal set; }
        /// <summary>New values taken by the next Account.Change; 0 leaves the value as it is.</summary>
        public int QuantityChanged { get; set; }
        public double LimitPriceChanged { get; set; }
        public double StopPriceChanged { get; set; }
        internal bool IsBuy => OrderAction == OrderAction.Buy || OrderAction == OrderAction.BuyToCover;
    }

    public sealed class Execution
    {
        public Account Account { get; internal set; }
        public Order Order { get; internal set; }
        public string OrderId { get; internal set; }
        public string ExecutionId { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public bool IsEntry { get; internal set; }
        public int Quantity { get; internal set; }
        public double Price { get; internal set; }
        public double Commission { get; internal set; }
        public DateTime Time { get; internal set; }
    }

    public sealed class Position
    {
        public Account Account { get; internal set; }
        public Instrument Instrument { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }
    }

    public sealed class OrderEventArgs : EventArgs
    {
        public Order Order { get; internal set; }
        public OrderState OrderState { get; internal set; }
        public int Filled { get; internal set; }
        public double AverageFillPrice { get; internal set; }
        public string Comment { get; internal set; }
    }

    public sealed class ExecutionEventArgs : EventArgs { public Execution Execution { get; internal set; } }

    public sealed class PositionEventArgs : EventArgs
    {
        public Position Position { get; internal set; }
        public MarketPosition MarketPosition { get; internal set; }
        public int Quantity { get; internal set; }
        public double AveragePrice { get; internal set; }
    }

    public sealed class AccountStatusEventArgs : EventArgs
    {
        public Account Account { get; internal set; }
        public ConnectionStatus Status { get; internal set; }
    }

    /// <summary>An account of the simulated broker. Every change of its orders and positions, and every event it raises, runs
    /// on the broker's own event thread, in the order the calls were made.</summary>
    public sealed class Account
    {
        /// <summary>Every account the platform knows; lock it to enumerate.</summary>
        public static readonly List<Account> All = new List<Account>();
        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

        public event EventHandler<OrderEventArgs> OrderUpdate;
        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        public readonly List<Order> Orders = new List<Order>();
        public readonly List<Position> Positions = new List<Position>();
        public readonly List<Execution> Executions = new List<Execution>();

        readonly double startingCash;
        double realized;
        readonly Dictionary<Instrument, Position> byInstrument = new Dictionary<Instrument, Position>();

        public Account(string name, Connection connection, double startingCash)
        {
            Name = name;
            DisplayName = name;
            Connection = connection;
            this.startingCash = startingCash;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public Connection Connection { get; }
        public Currency Denomination => Currency.UsDollar;

        /// <summary>Connects or disconnects the account, as the platform does when its connection changes.</summary>
        public void SetStatus(ConnectionStatus status)
        {
            Connection.Status = status;
            Post(() => AccountStatusUpdate?.Invoke(this, new AccountStatusEventArgs { Account = this, Status = status }));
        }

        public double Get(AccountItem item, Currency currency)
        {
            lock (Positions)
            {
                double open = Positions.Sum(p => double.IsNaN(p.Instrument.LastPrice) ? 0
                    : (p.Instrument.LastPrice - p.AveragePrice) * p.Quantity * p.Instrument.MasterInstrument.PointValue
                      * (p.MarketPosition == MarketPosition.Long ? 1 : -1));
                switch (item)
                {
                    case AccountItem.CashValue: return startingCash + realized;
                    case AccountItem.RealizedProfitLoss: return realized;
                    default: return open;
                }
            }
        }

        public Order CreateOrder(Instrument instrument, OrderAction action, OrderType type, OrderEntry entry, TimeInForce timeInForce,
            int quantity, double limitPrice, double stopPrice, string oco, string name, DateTime gtd, object customOrder)
        {
            return new Order
            {
                Account = this, Instrument = instrument, OrderAction = action, OrderType = type, Quantity = quantity,
                LimitPrice = limitPrice, StopPrice = stopPrice, Oco = oco ?? "", Name = name ?? "",
                OrderId = Guid.NewGuid().ToString("N"), OrderState = OrderState.Initialized,
            };
        }

        public void Submit(IEnumerable<Order> orders)
        {
            var list = orders.ToList();
            Post(() => { foreach (var o in list) Accept(o); });
        }

        public void Cancel(IEnumerable<Order> orders)
        {
            var list = orders.ToList();
            Post(() => { foreach (var o in list) CancelOne(o, ""); });
        }

        public void Change(IEnumerable<Order> orders)
        {
            var list = orders.ToList();
            Post(() =>
            {
                foreach (var o in list)
                {
                    if (IsDone(o)) continue;
                    if (o.QuantityChanged > 0) o.Quantity = o.QuantityChanged;
                    if (o.LimitPriceChanged > 0) o.LimitPrice = o.LimitPriceChanged;
                    if (o.StopPriceChanged > 0) o.StopPrice = o.StopPriceChanged;
                    o.QuantityChanged = 0; o.LimitPriceChanged = 0; o.StopPriceChanged = 0;
                    // The order is reported again in its current state, with no ChangePending step
                    // before it. The platform's OrderState has ChangePending for this step, but
                    // this stub never raises it.
                    Raise(o, o.OrderState, "");
                    TryTrigger(o);
                }
            });
        }

        /// <summary>Cancels the working orders of each instrument, then closes its position at the market with an order named "Close".</summary>
        public void Flatten(ICollection<Instrument> instruments)
        {
            var list = instruments.ToList();
            Post(() =>
            {
                foreach (var instr in list)
                {
                    List<Order> working;
                    lock (Orders) working = Orders.Where(o => o.Instrument == instr && !IsDone(o)).ToList();
                    foreach (var o in working) CancelOne(o, "");
                    Position p;
                    lock (Positions) p = Positions.FirstOrDefault(x => x.Instrument == instr);
                    if (p != null)
                        Accept(CreateOrder(instr, p.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.BuyToCover,
                            OrderType.Market, OrderEntry.Manual, TimeInForce.Day, p.Quantity, 0, 0, "", "Close", DateTime.MaxValue, null));
                }
            });
        }

        // ---- the simulated broker (event thread only) ----------------------------------

        static readonly BlockingCollection<Action> events = new BlockingCollection<Action>();

        static Account()
        {
            new Thread(() =>
            {
                foreach (var work in events.GetConsumingEnumerable())
                {
                    try { work(); }
                    catch (Exception e) { Console.Error.WriteLine("Event handler failed: " + e); }
                }
            }) { IsBackground = true, Name = "Platform events" }.Start();
        }

        static void Post(Action work) { events.Add(work); }

        /// <summary>Fills the working orders that the instrument's new last price has reached, on every account.</summary>
        internal static void OnLastPrice(Instrument instrument)
        {
            Post(() =>
            {
                List<Account> accounts;
                lock (All) accounts = All.ToList();
                foreach (var a in accounts)
                {
                    List<Order> working;
                    lock (a.Orders) working = a.Orders.Where(o => o.Instrument == instrument && o.OrderState == OrderState.Working).ToList();
                    foreach (var o in working) a.TryTrigger(o);
                }
            });
        }

        static bool IsDone(Order o) => o.OrderState == OrderState.Filled || o.OrderState == OrderState.Cancelled || o.OrderState == OrderState.Rejected;

        void Raise(Order o, OrderState state, string comment)
        {
            o.OrderState = state;
            OrderUpdate?.Invoke(this, new OrderEventArgs { Order = o, OrderState = state, Filled = o.Filled, AverageFillPrice = o.AverageFillPrice, Comment = comment });
        }

        void Accept(Order o)
        {
            lock (Orders) Orders.Add(o);
            Raise(o, OrderState.Submitted, "");
            double last = o.Instrument.LastPrice;
            if (double.IsNaN(last)) { Raise(o, OrderState.Rejected, "No market data for " + o.Instrument.FullName); return; }
            bool isStop = o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit;
            if (isStop && (o.IsBuy ? o.StopPrice <= last : o.StopPrice >= last))
            {
                Raise(o, OrderState.Rejected, (o.IsBuy ? "Buy" : "Sell") + " stop price " + o.StopPrice + " is on the wrong side of the market (" + last + ")");
                CancelPeers(o);
                return;
            }
            Raise(o, OrderState.Accepted, "");
            if (o.OrderType == OrderType.Market) { Fill(o, last); return; }
            Raise(o, OrderState.Working, "");
            TryTrigger(o);
        }

        void TryTrigger(Order o)
        {
            double last = o.Instrument.LastPrice;
            if (IsDone(o) || double.IsNaN(last)) return;
            // A StopLimit order here fills at the last price as soon as its stop is reached, and
            // its limit price is ignored. On the platform, a triggered stop-limit order becomes a
            // limit order at its limit price.
            if (o.OrderType == OrderType.Limit && (o.IsBuy ? last <= o.LimitPrice : last >= o.LimitPrice))
                Fill(o, o.IsBuy ? Math.Min(last, o.LimitPrice) : Math.Max(last, o.LimitPrice));
            else if ((o.OrderType == OrderType.StopMarket || o.OrderType == OrderType.StopLimit) && (o.IsBuy ? last >= o.StopPrice : last <= o.StopPrice))
                Fill(o, last);
        }

        void CancelOne(Order o, string comment)
        {
            if (IsDone(o)) return;
            // The order goes straight to Cancelled. The platform reports CancelPending first, but
            // this stub never raises CancelPending.
            Raise(o, OrderState.Cancelled, comment);
            CancelPeers(o);
        }

        /// <summary>Within one OCO id, a fill or cancel of one order cancels the others.</summary>
        void CancelPeers(Order o)
        {
            if (string.IsNullOrEmpty(o.Oco)) return;
            List<Order> peers;
            lock (Orders) peers = Orders.Where(x => x != o && x.Oco == o.Oco && !IsDone(x)).ToList();
            foreach (var p in peers) CancelOne(p, "OCO");
        }

        /// <summary>
        /// The whole remaining quantity fills in one execution at one price, so this stub never
        /// raises PartFilled. The platform's OrderState uses PartFilled for orders that fill in
        /// parts.
        /// </summary>
        void Fill(Order o, double price)
        {
            int qty = o.Quantity - o.Filled;
            var pv = o.Instrument.MasterInstrument.PointValue;
            Position pos;
            bool isEntry;
            lock (Positions)
            {
                if (!byInstrument.TryGetValue(o.Instrument, out pos))
                    byInstrument[o.Instrument] = pos = new Position { Account = this, Instrument = o.Instrument };
                int held = pos.MarketPosition == MarketPosition.Flat ? 0 : pos.MarketPosition == MarketPosition.Long ? pos.Quantity : -pos.Quantity;
                int delta = o.IsBuy ? qty : -qty, after = held + delta;
                isEntry = held == 0 || Math.Sign(held) == Math.Sign(delta);
                if (isEntry)
                    pos.AveragePrice = (Math.Abs(held) * pos.AveragePrice + qty * price) / (Math.Abs(held) + qty);
                else
                {
                    realized += (price - pos.AveragePrice) * Math.Min(Math.Abs(held), qty) * pv * Math.Sign(held);
                    if (Math.Sign(after) == -Math.Sign(held)) pos.AveragePrice = price;
                }
                pos.Quantity = Math.Abs(after);
                pos.MarketPosition = after == 0 ? MarketPosition.Flat : after > 0 ? MarketPosition.Long : MarketPosition.Short;
                if (after == 0) Positions.Remove(pos);
                else if (!Positions.Contains(pos)) Positions.Add(pos);
            }
            o.AverageFillPrice = (o.Filled * o.AverageFillPrice + qty * price) / (o.Filled + qty);
            o.Filled += qty;
            var x = new Execution
            {
                Account = this, Order = o, OrderId = o.OrderId, ExecutionId = Guid.NewGuid().ToString("N"), Instrument = o.Instrument,
                MarketPosition = o.IsBuy ? MarketPosition.Long : MarketPosition.Short, IsEntry = isEntry, Quantity = qty, Price = price,
                Time = DateTime.Now,
            };
            lock (Executions) Executions.Add(x);
            Raise(o, OrderState.Filled, "");
            ExecutionUpdate?.Invoke(this, new ExecutionEventArgs { Execution = x });
            PositionUpdate?.Invoke(this, new PositionEventArgs { Position = pos, MarketPosition = pos.MarketPosition, Quantity = pos.Quantity, AveragePrice = pos.AveragePrice });
            CancelPeers(o);
        }
    }
}
