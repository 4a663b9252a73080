using System.IO;
using System.Linq;
using Xunit;

namespace ImmersiveTrader.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private static GameFixture Game => GameFixture.Game;

        [Fact]
        public void HypnoReportWritesTheReportFile()
        {
            var said = Game.Run("hypno report");
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Gardemex-report.txt");
            Assert.Contains(said, l => l.StartsWith("Report written: " + path));
            string text = File.ReadAllText(path);
            Assert.StartsWith("=== Gardemex mods report ===", text);
            Assert.Contains("welbevik.immersivetrader  1.6.6  Immersive Trader", text);
            Assert.Contains("--- Immersive Trader 1.6.6: settings changed from the default ---", text);
            Assert.Equal(new[] { "Usage: hypno report" }, Game.Run("hypno"));
        }
    }
}
