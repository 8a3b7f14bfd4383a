/*
 * Tests that bridge settings and the pairing token survive a save and reload, and that bad or
 * unreadable files are handled without harm. Each test points the shared Globals.UserDataDir at
 * its own new temp folder and puts it back when done, so BridgeSettings.Load, Save and the token
 * methods only touch that folder. The files are checked under its MibeVo subfolder.
 */
using System;
using System.IO;
using System.Text;
using NinjaTrader.Core;
using NinjaTrader.NinjaScript.AddOns.MibeVoBridge;
using Xunit;

namespace MibeVoBridge.Tests
{
    /// <summary>Settings and token persistence, each test in a fresh user data folder.</summary>
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mibevo-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The global is kept so Dispose can put it back for code that runs after these tests.
        /// </summary>
        readonly string oldDir = Globals.UserDataDir;

        public SettingsTests() { Directory.CreateDirectory(dir); Globals.UserDataDir = dir; }

        /// <summary>
        /// The global is restored before the recursive delete, which also removes the MibeVo
        /// subfolder.
        /// </summary>
        public void Dispose() { Globals.UserDataDir = oldDir; Directory.Delete(dir, true); }

        string FileOf(string name) { return Path.Combine(dir, "MibeVo", name); }

        [Fact]
        public void SaveLoadRoundTripKeepsInstallIdAndDropsZeroCap()
        {
            // Loading from an empty folder still gives a generated, non-empty InstallId.
            var s = BridgeSettings.Load();
            Assert.NotEmpty(s.InstallId);
            s.BaseUrl = "https://127.0.0.1:5443/";
            s.ShowSim = s.Paused = true;
            s.EnabledAccounts.Add("Sim101");
            s.TradeAccounts.Add("Sim101");
            s.MaxContracts["Sim101"] = 3;
            // A cap of zero must not be saved, as the last assertion checks.
            s.MaxContracts["Acct2"] = 0;
            s.Save();

            var t = BridgeSettings.Load();
            Assert.Equal(s.InstallId, t.InstallId);
            Assert.Equal("https://127.0.0.1:5443/", t.BaseUrl);
            Assert.True(t.ShowSim && t.Paused);
            Assert.Equal(new[] { "Sim101" }, t.EnabledAccounts);
            Assert.Equal(new[] { "Sim101" }, t.TradeAccounts);
            Assert.Equal(3, t.MaxContractsFor("Sim101"));
            Assert.False(t.MaxContracts.ContainsKey("Acct2"));
        }

        [Fact]
        public void LoadRefusesNonHttpsBaseUrlAndZeroCap()
        {
            Directory.CreateDirectory(Path.Combine(dir, "MibeVo"));
            // The file holds key=value lines; a cap line is written as max=count|account.
            File.WriteAllLines(FileOf("bridge.settings"), new[]
                { "base_url=http://127.0.0.1:5080/", "install_id=abc123", "max=0|Sim101", "max=2|Acct2" });

            var s = BridgeSettings.Load();
            // The plain-http address is replaced by the default, while the other keys on the
            // following lines still load.
            Assert.Equal(BridgeSettings.DefaultBaseUrl, s.BaseUrl);
            Assert.Equal("abc123", s.InstallId);
            Assert.False(s.MaxContracts.ContainsKey("Sim101"));
            Assert.Equal(2, s.MaxContractsFor("Acct2"));

            // A file held by another process can't be read; it is left as it is, not overwritten with defaults.
            using (new FileStream(FileOf("bridge.settings"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Empty(BridgeSettings.Load().InstallId);
            // Once the lock is gone the old id reads back, so the locked Load did not write
            // defaults over the file.
            Assert.Equal("abc123", BridgeSettings.Load().InstallId);
        }

        [Fact]
        public void TokenRoundTripsProtectedAndClears()
        {
            Assert.Null(BridgeSettings.LoadToken());
            BridgeSettings.SaveToken("saved-token");
            // The plain token text must not appear in the bytes on disk.
            Assert.DoesNotContain("saved-token", Encoding.UTF8.GetString(File.ReadAllBytes(FileOf("bridge.token"))));
            Assert.Equal("saved-token", BridgeSettings.LoadToken());

            BridgeSettings.ClearToken();
            Assert.False(File.Exists(FileOf("bridge.token")));
            Assert.Null(BridgeSettings.LoadToken());
        }

        [Fact]
        public void TokenFileNotProtectedByDpapiReadsAsNotPaired()
        {
            BridgeSettings.SaveToken("saved-token");
            var raw = File.ReadAllBytes(FileOf("bridge.token"));
            // Flipping one bit in the middle corrupts the protected bytes, so LoadToken must
            // return null rather than throw.
            raw[raw.Length / 2] ^= 1;
            File.WriteAllBytes(FileOf("bridge.token"), raw);
            Assert.Null(BridgeSettings.LoadToken());

            // Plain text that was never protected is also read as no token.
            File.WriteAllText(FileOf("bridge.token"), "saved-token written as plain text, never protected");
            Assert.Null(BridgeSettings.LoadToken());
        }
    }
}
