/*
 * Runs console commands and engine frames through the one shared game fixture and checks what
 * comes back. Game.Run returns the lines a command printed. Game.Log is polled while
 * EngineLoop.Run steps frames. The settings tab is driven through its real buttons. Because every
 * test touches the same game, each one puts back any setting it changes, and files on disk are
 * read back to check what the commands report.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ImmersiveTrader.Tests
{
    /// <summary>
    /// The "game" collection makes xUnit run these tests one at a time, together with the other
    /// classes in it, since they all share GameFixture.Game.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        private static GameFixture Game => GameFixture.Game;

        [Fact]
        public void HypnoReportWritesTheReportFile()
        {
            var said = Game.Run("hypno report");
            // The report is expected at the BepInEx root, so its printed path and the file read
            // below must agree.
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Gardemex-report.txt");
            // StartsWith allows text after the path on the same line.
            Assert.Contains(said, l => l.StartsWith("Report written: " + path));
            string text = File.ReadAllText(path);
            Assert.StartsWith("=== Gardemex mods report ===", text);
            Assert.Contains("welbevik.immersivetrader  1.6.6  Immersive Trader", text);
            Assert.Contains("--- Immersive Trader 1.6.6: what is loaded, missing or possibly broken ---", text);
            Assert.Contains("--- Immersive Trader 1.6.6: settings changed from the default ---", text);
            // Without a subcommand only the single usage line is printed.
            Assert.Equal(new[] { "Usage: hypno report" }, Game.Run("hypno"));
        }

        [Fact]
        public void TheStartBannerShowsTheModThenItsLoadedTable()
        {
            Assert.Contains(Game.Log, l => l.Contains("Immersive Trader") && l.Contains("loading assets ..."));
            // Steps 60 frames at a time, up to 200 rounds (12000 frames), until either LOADED or a
            // "no answer" line appears; if "no answer" came instead, the next assertion fails.
            for (int i = 0; i < 200 && !Game.Log.Any(l => l.Contains("LOADED") || l.Contains("no answer")); i++) UnityEngine.EngineLoop.Run(60);
            Assert.Contains(Game.Log, l => l.Contains("Immersive Trader") && l.Contains("LOADED"));
        }

        [Fact]
        public void BackupListAndRestoreTheStateFiles()
        {
            var made = Game.Run("it backup");
            Assert.Contains(made, l => l.Contains("state files copied to"));
            var list = Game.Run("it backup list");
            // The listing's first line is skipped as a header; the copy name is the first
            // space-separated word of the next line.
            string copy = list.Skip(1).First().Trim().Split(' ')[0];
            // Without "confirm", restore only says what it would put back.
            var asked = Game.Run("it restore " + copy);
            Assert.Contains(asked, l => l.Contains("'it restore " + copy + " confirm' would put back"));
            var done = Game.Run("it restore " + copy + " confirm");
            Assert.Contains(done, l => l.Contains("restored from '" + copy + "'"));
            // An unknown copy name is refused even with "confirm".
            Assert.Contains(Game.Run("it restore nosuchcopy confirm"), l => l.Contains("there is no copy 'nosuchcopy'"));
            Assert.Contains(Game.Run("it check state"), l => l.StartsWith("ImmersiveTrader 1.6.6 state on this host:"));
        }

        [Fact]
        public void ItAloneListsTheUsageLines()
        {
            Assert.Contains("Usage: it backup | it backup list | it restore <copy name> | it check state", Game.Run("it"));
            Assert.Equal(Game.Run("it"), Game.Run("it help"));
        }

        [Fact]
        public void TheSettingsTabWritesOnOkAndDiscardsOnBack()
        {
            // Opens settings, waits two frames for the tabs to build, and expects the last tab to
            // be HypnoModsTab. It then opens the Side Visual page, sets the Fireflies row's
            // toggle, and presses OK or Back. After two more frames it returns the live config
            // value.
            bool Toggle(bool value, bool ok)
            {
                var settings = GameWorld.OpenSettings();
                UnityEngine.EngineLoop.Run(2);
                var tab = settings.GetComponentInChildren<TabHandler>().m_tabs.Last();
                Assert.Equal("HypnoModsTab", tab.m_button.name);
                tab.m_button.onClick.Invoke();
                tab.m_page.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Side Visual").onClick.Invoke();
                var row = tab.m_page.GetComponentsInChildren<UnityEngine.Transform>(true).First(t => t.name == "Row Fireflies");
                row.GetComponentInChildren<UnityEngine.UI.Toggle>(true).isOn = value;
                (ok ? settings.m_okButton : settings.m_backButton).onClick.Invoke();
                UnityEngine.EngineLoop.Run(2);
                return Plugin.FirefliesEnabled.Value;
            }
            // OK must change the entry and write "Fireflies = false" to the config file.
            Assert.False(Toggle(false, ok: true));
            Assert.Contains("Fireflies = false", File.ReadAllText(Plugin.SettingsFile.ConfigFilePath));
            // Back after switching it on must leave the value false.
            Assert.False(Toggle(true, ok: false));
            // Sets the default back for the other tests.
            Plugin.FirefliesEnabled.Value = true;
        }
    }
}
