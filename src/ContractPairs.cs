using System;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>Converts a contract and its quantity between standard, mini and micro sizes.</summary>
    internal static class ContractPairs
    {
        // Each family from the largest contract down, sized in micros. The last root is the micro and the one
        // before it the mini (ES is the E-mini). CL/QM/MCL: 1000/500/100 barrels; GC/QO/MGC: 100/50/10 ounces.
        static readonly (string Root, double Size)[][] Families =
        {
            new[] { ("ES", 10.0), ("MES", 1.0) }, new[] { ("NQ", 10.0), ("MNQ", 1.0) },
            new[] { ("YM", 10.0), ("MYM", 1.0) }, new[] { ("RTY", 10.0), ("M2K", 1.0) },
            new[] { ("CL", 10.0), ("QM", 5.0), ("MCL", 1.0) }, new[] { ("GC", 10.0), ("QO", 5.0), ("MGC", 1.0) },
        };

        /// <summary>"standard" keeps the contract and qty. "mini" and "micro" swap the root, keep the rest of
        /// the name (" 06-26") and scale qty by the contract sizes (1 ES = 10 MES). False when the root has no
        /// contract of that type.</summary>
        public static bool Convert(string name, double qty, string contractType, out string instrument, out double outQty)
        {
            instrument = name;
            outQty = qty;
            if (contractType == "standard") return true;
            if (contractType != "mini" && contractType != "micro") return false;
            int sp = name.IndexOf(' ');
            string root = sp > 0 ? name.Substring(0, sp) : name;
            foreach (var family in Families)
            {
                int from = Array.FindIndex(family, c => c.Root == root);
                if (from < 0) continue;
                var to = family[family.Length - (contractType == "micro" ? 1 : 2)];
                instrument = to.Root + name.Substring(root.Length);
                outQty = qty * family[from].Size / to.Size;
                return true;
            }
            return false;
        }
    }
}
