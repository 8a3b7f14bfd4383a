using System;
using System.Collections.Generic;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>Exit prices and exit quantities for the executor's brackets.</summary>
    internal static class BracketMath
    {
        /// <summary>The leg's price, rounded to the tick. NaN for no leg, points &lt;= 0, a price &lt;= 0,
        /// or a price not strictly on the protective side of avg.</summary>
        public static double ExitPrice(bool isLong, bool isStop, double avg, ExitLeg leg, double tick)
        {
            if (leg == null || !(leg.Points > 0)) return double.NaN;
            // A long's stop and a short's target sit below avg.
            bool below = isLong == isStop;
            double px = below ? avg - leg.Points : avg + leg.Points;
            // The outer round drops float noise such as 1.2000000000000002.
            px = Math.Round(Math.Round(px / tick, MidpointRounding.AwayFromZero) * tick, 10);
            return !(px > 0) || (below ? px >= avg : px <= avg) ? double.NaN : px;
        }

        /// <summary>Each leg's new quantity, in the same newest-first order: the total is trimmed down to
        /// posAbs from the newest leg first. A leg is never raised; all are 0 when flat.</summary>
        public static int[] FitExits(List<int> quantitiesNewestFirst, int posAbs)
        {
            int[] fit = quantitiesNewestFirst.ToArray();
            int excess = fit.Sum() - posAbs;
            for (int i = 0; i < fit.Length && excess > 0; i++)
            {
                int cut = Math.Min(fit[i], excess);
                fit[i] -= cut;
                excess -= cut;
            }
            return fit;
        }
    }
}
