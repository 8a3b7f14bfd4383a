/*
 * Persists the bridge settings as key=value lines and its token as a DPAPI-protected file, both in
 * a MibeVo folder under the NinjaTrader user data directory. Load parses the settings file into a
 * fresh instance and skips lines it does not recognise. On first run it creates an install id and
 * saves it. Save rewrites the whole file from the current fields. The token is handled separately
 * by static methods: SaveToken protects and writes it, LoadToken reads and unprotects it and
 * returns null on any failure, and ClearToken deletes it. BridgeClient treats a null token as not
 * paired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Core;

namespace NinjaTrader.NinjaScript.AddOns.MibeVoBridge
{
    /// <summary>Non-secret settings + the DPAPI-protected token, kept under the
    /// NT8 user data folder.</summary>
    public sealed class BridgeSettings
    {
        public const string DefaultBaseUrl = "https://webhook-service.example/";

        /// <summary>Diagnostics: list NT8's built-in sim accounts in the Accounts tab.</summary>
        public bool ShowSim;

        // ---- local copier (multi-account copy trading) -----------------------
        // Persisted: enabled accounts, trading accounts, per-account contract caps,
        // and the global pause.
        public HashSet<string> EnabledAccounts = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> TradeAccounts   = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> MaxContracts = new Dictionary<string, int>(StringComparer.Ordinal);
        public bool Paused;
        /// <summary>
        /// Accounts with no entry read as 0. Load and Save both skip caps of 0 or less, so only
        /// positive caps go to or come back from the file.
        /// </summary>
        public int MaxContractsFor(string acct) { int v; return MaxContracts.TryGetValue(acct, out v) ? v : 0; }

        public string BaseUrl    = DefaultBaseUrl;
        public string InstallId  = "";

        static string Dir        { get { return Path.Combine(Globals.UserDataDir, "MibeVo"); } }
        static string SettingsPath { get { return Path.Combine(Dir, "bridge.settings"); } }
        static string TokenPath  { get { return Path.Combine(Dir, "bridge.token"); } }

        public static BridgeSettings Load()
        {
            var s = new BridgeSettings();
            bool unread = false;
            try
            {
                if (File.Exists(SettingsPath))
                    foreach (var line in File.ReadAllLines(SettingsPath))
                    {
                        // Splitting at the first '=' lets a value itself contain '='. eq <= 0
                        // skips lines with no '=' and lines whose key is empty.
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                        // For repeated scalar keys the last line wins, and repeated account names
                        // collapse in the ordinal sets.
                        if (k == "base_url" && v.StartsWith("https://")) s.BaseUrl = v;
                        else if (k == "install_id") s.InstallId = v;
                        else if (k == "show_sim") s.ShowSim = v == "1";
                        else if (k == "enabled" && v.Length > 0) s.EnabledAccounts.Add(v);
                        else if (k == "trade" && v.Length > 0) s.TradeAccounts.Add(v);
                        else if (k == "paused") s.Paused = v == "1";
                        else if (k == "max")
                        {
                            // The split is at the first '|', so an account name may contain '|':
                            // "max=2|Acct|B" stores cap 2 for "Acct|B". Counts that are
                            // non-numeric or not positive are skipped.
                            int bar = v.IndexOf('|'), n;
                            if (bar > 0 && int.TryParse(v.Substring(0, bar), out n) && n > 0)
                                s.MaxContracts[v.Substring(bar + 1)] = n;
                        }
                    }
            }
            catch { unread = true; }
            // The id is generated once and persisted so it stays stable. Save is outside the try,
            // so a write failure propagates from Load. A file that exists but could not be read,
            // for example while another process holds it, is left as it is.
            if (!unread && string.IsNullOrEmpty(s.InstallId)) { s.InstallId = Guid.NewGuid().ToString("N"); s.Save(); }
            return s;
        }

        public void Save()
        {
            Directory.CreateDirectory(Dir);
            var lines = new List<string>
            {
                "base_url=" + BaseUrl, "install_id=" + InstallId,
                "show_sim=" + (ShowSim ? "1" : "0")
            };
            lines.Add("paused=" + (Paused ? "1" : "0"));
            // Sorting writes the same file for the same settings, whatever order the sets hold.
            foreach (var a in EnabledAccounts.OrderBy(x => x))
                lines.Add("enabled=" + a);
            foreach (var a in TradeAccounts.OrderBy(x => x))
                lines.Add("trade=" + a);
            foreach (var kv in MaxContracts.OrderBy(p => p.Key))
                if (kv.Value > 0) lines.Add("max=" + kv.Value + "|" + kv.Key);
            // The whole file is overwritten, so anything not held in the fields is lost.
            File.WriteAllLines(SettingsPath, lines);
        }

        // ---- token: DPAPI-protected -------------------------------------------

        public static string LoadToken()
        {
            try
            {
                // A missing file, a read error and a DPAPI failure all end as null, which callers
                // treat as unpaired.
                if (!File.Exists(TokenPath)) return null;
                byte[] raw = File.ReadAllBytes(TokenPath);
                byte[] t = Dpapi.Unprotect(raw);
                return System.Text.Encoding.UTF8.GetString(t);
            }
            catch { return null; }
        }

        public static void SaveToken(string token)
        {
            Directory.CreateDirectory(Dir);
            // Only the protected bytes are written to disk, and they can be read back only through
            // Unprotect.
            byte[] raw = Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(token));
            File.WriteAllBytes(TokenPath, raw);
        }

        public static void ClearToken()
        {
            // Errors are ignored, so Unpair and a 4401 close still go on to set NotPaired.
            try { if (File.Exists(TokenPath)) File.Delete(TokenPath); } catch { }
        }
    }
}
