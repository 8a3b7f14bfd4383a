using System;
using System.Collections.Generic;
using System.Globalization;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>An account's limits rules from the config. Missing numbers read 0, and a limit of 0 is off.</summary>
    internal sealed class RiskLimits
    {
        public double DailyLoss, DailyProfit, WeeklyLoss, WeeklyProfit, MaxDrawdown, StartingBalance, MaxTradesPerDay;
        public string DrawdownType, TrailBasis;
        public double Hwm, WeekPnl, TradesToday;   // kept by the service
        public long NextReset;                     // epoch ms; 0 when none is known

        public static RiskLimits From(Dictionary<string, object> rules)
        {
            Func<string, double> num = k => { double v = Json.GetNum(rules, k); return double.IsNaN(v) ? 0 : v; };
            return new RiskLimits
            {
                DailyLoss = num("daily_loss"), DailyProfit = num("daily_profit"),
                WeeklyLoss = num("weekly_loss"), WeeklyProfit = num("weekly_profit"),
                MaxDrawdown = num("max_drawdown"), StartingBalance = num("starting_balance"),
                MaxTradesPerDay = num("max_trades_per_day"),
                DrawdownType = Json.GetStr(rules, "drawdown_type") ?? "static",
                TrailBasis = Json.GetStr(rules, "trail_basis") ?? "balance",
                Hwm = num("hwm"), WeekPnl = num("week_pnl"), TradesToday = num("trades_today"),
                NextReset = (long)num("next_reset"),
            };
        }
    }

    internal static class RiskMath
    {
        /// <summary>Null when the copy may go, else the reason. peak is the trailing drawdown's high-water
        /// mark: raised to the measured value, never below the starting balance.</summary>
        public static string Check(RiskLimits rl, double balance, double equity, double realized, int opens, ref double peak)
        {
            double day = realized + (equity - balance);
            double week = rl.WeekPnl + day;
            double value = rl.TrailBasis == "equity" ? equity : balance;
            bool trails = rl.DrawdownType == "trailing" || rl.DrawdownType == "trail_to_be";
            // Raised before any rule returns, so a blocked check still records a new high.
            if (rl.MaxDrawdown > 0 && trails) peak = Math.Max(Math.Max(peak, rl.StartingBalance), value);

            if (rl.DailyLoss > 0 && day <= -rl.DailyLoss) return Reached("Daily loss limit", rl.DailyLoss);
            if (rl.DailyProfit > 0 && day >= rl.DailyProfit) return Reached("Daily profit target", rl.DailyProfit);
            if (rl.WeeklyLoss > 0 && week <= -rl.WeeklyLoss) return Reached("Weekly loss limit", rl.WeeklyLoss);
            if (rl.WeeklyProfit > 0 && week >= rl.WeeklyProfit) return Reached("Weekly profit target", rl.WeeklyProfit);
            if (rl.MaxTradesPerDay > 0 && rl.TradesToday + opens >= rl.MaxTradesPerDay) return Reached("Max trades per day", rl.MaxTradesPerDay, "");
            if (rl.MaxDrawdown > 0)
            {
                // trail_to_be trails like trailing, but its floor stops at the starting balance.
                double floor = (trails ? peak : rl.StartingBalance) - rl.MaxDrawdown;
                if (rl.DrawdownType == "trail_to_be") floor = Math.Min(floor, rl.StartingBalance);
                if (value <= floor) return Reached("Max drawdown", rl.MaxDrawdown);
            }
            return null;
        }

        static string Reached(string limit, double figure, string unit = "$")
        {
            return limit + " of " + unit + figure.ToString("0.##", CultureInfo.InvariantCulture) + " reached";
        }
    }
}
