using System;
using System.Collections.Generic;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>A protective leg: its distance in points from the entry's average price.</summary>
    public sealed class ExitLeg
    {
        public double Points;
    }

    /// <summary>A command from the service, or one the local copier builds.</summary>
    public sealed class BridgeCommand
    {
        public string Type;         // place, close or rebracket
        public string CmdId, Acct, Instrument, Tag;
        public string Side;         // buy/sell for place, long/short for close
        public string OrderType;    // market, limit or stop
        public int Qty;
        public double Limit, Stop;  // NaN when the frame has none
        public ExitLeg Sl, Tp;      // null when the frame has none

        /// <summary>Null for a frame without a cmd_id, which is not a command.</summary>
        public static BridgeCommand From(Dictionary<string, object> f)
        {
            string id = Json.GetStr(f, "cmd_id");
            if (string.IsNullOrEmpty(id)) return null;
            double qty = Json.GetNum(f, "qty");
            return new BridgeCommand
            {
                Type = Json.GetStr(f, "t"), CmdId = id, Acct = Json.GetStr(f, "acct"),
                Instrument = Json.GetStr(f, "instrument"), Side = Json.GetStr(f, "side"),
                OrderType = Json.GetStr(f, "order_type"), Tag = Json.GetStr(f, "tag"),
                // A missing, NaN or negative qty reads 0; fractions truncate.
                Qty = qty > 0 ? (int)Math.Min(qty, int.MaxValue) : 0,
                Limit = Json.GetNum(f, "limit"), Stop = Json.GetNum(f, "stop"),
                Sl = Leg(f, "sl"), Tp = Leg(f, "tp"),
            };
        }

        // An object gives a leg with its "points"; null or anything else gives none.
        static ExitLeg Leg(Dictionary<string, object> f, string key)
        {
            object v;
            var d = Json.Obj(f.TryGetValue(key, out v) ? v : null);
            return d == null ? null : new ExitLeg { Points = Json.GetNum(d, "points") };
        }
    }
}
