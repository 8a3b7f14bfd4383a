// Stand-in of the platform's instruments (NinjaTrader.Cbi.Instrument, MasterInstrument) over a small table of futures.
// Only the members that the add-on and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.Cbi
{
    public enum InstrumentType { Future, Stock }

    public sealed class MasterInstrument
    {
        public static readonly List<MasterInstrument> All = new List<MasterInstrument>
        {
            New("ES", 0.25, 50), New("MES", 0.25, 5), New("NQ", 0.25, 20), New("MNQ", 0.25, 2),
            New("YM", 1, 5), New("MYM", 1, 0.5), New("RTY", 0.1, 50), New("M2K", 0.1, 5),
            New("CL", 0.01, 1000), New("QM", 0.025, 500), New("MCL", 0.01, 100),
            New("GC", 0.1, 100), New("QO", 0.25, 50), New("MGC", 0.1, 10),
        };

        static MasterInstrument New(string name, double tick, double pointValue)
            => new MasterInstrument { Name = name, TickSize = tick, PointValue = pointValue, InstrumentType = InstrumentType.Future };

        public string Name { get; private set; }
        public double TickSize { get; private set; }
        public double PointValue { get; private set; }
        public InstrumentType InstrumentType { get; private set; }

        public double RoundToTickSize(double price) => Math.Round(Math.Round(price / TickSize) * TickSize, 10);

        /// <summary>The quarterly contract (March, June, September, December) that expires on the third Friday of its month after the date.</summary>
        public DateTime GetNextExpiry(DateTime date)
        {
            for (var m = new DateTime(date.Year, date.Month, 1); ; m = m.AddMonths(1))
            {
                if (m.Month % 3 != 0) continue;
                var friday = m.AddDays((12 - (int)m.DayOfWeek) % 7 + 14);
                if (friday.Date >= date.Date) return friday;
            }
        }
    }

    public sealed class Instrument
    {
        static readonly Dictionary<string, Instrument> known = new Dictionary<string, Instrument>(StringComparer.OrdinalIgnoreCase);

        public string FullName { get; private set; }
        public MasterInstrument MasterInstrument { get; private set; }
        /// <summary>The last traded price that the simulated broker fills at; NaN until one is set.</summary>
        public double LastPrice { get; private set; } = double.NaN;

        /// <summary>A contract by its full name ("ES 06-26"): one object for each name; null for an unknown root or a malformed expiry.</summary>
        public static Instrument GetInstrument(string name, bool create)
        {
            var parts = (name ?? "").Trim().Split(' ');
            var master = MasterInstrument.All.FirstOrDefault(m => string.Equals(m.Name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (master == null || parts.Length != 2
                || !DateTime.TryParseExact(parts[1], "MM-yy", null, System.Globalization.DateTimeStyles.None, out _)) return null;
            string full = master.Name + " " + parts[1];
            lock (known)
            {
                if (!known.TryGetValue(full, out var i)) known[full] = i = new Instrument { FullName = full, MasterInstrument = master };
                return i;
            }
        }

        /// <summary>Sets the last price, as the market data feed does, and lets the broker fill what it reaches.</summary>
        public void SetLastPrice(double price)
        {
            LastPrice = price;
            Account.OnLastPrice(this);
        }
    }
}
