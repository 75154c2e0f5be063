/*
 * Starts the game folder with two plugins, drives its menus through scripted commands and checks
 * the plugin's log lines, its menu objects in the UI dumps and the config it saves. A second start
 * then reads that same config back after an extra [Chat] section has been appended to it.
 */
using System.IO;
using Xunit;

namespace GameTests
{
    public class QolStartTests
    {
        [Fact]
        public void QualityOfLifeStartsWithItsSettingsAndMenuButtons()
        {
            // Both runs use this one folder, so the second run starts with the config the first
            // run saved.
            using (var game = new GameFolder("001_QualityOfLife/QualityOfLife", "002_plugin/MoreGamemodes"))
            {
                string cfg = Path.Combine(game.Root, "BepInEx", "config", "jalnodor.mindnight.qualityoflife.cfg");
                // Commands run in order: the first dump is taken while the settings panel is open,
                // the Row_Numbers click comes before Close, and the second dump is taken after
                // Play.
                var run = game.Run("click btnQualityOfLife", "dump", "click Row_Numbers",
                    "click QolOverlay/QolSettings/Panel/Close", "click btnPlay", "dump", "quit");
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Loading [Quality Of Life 0.6.3]", run.Log);
                Assert.Contains("Quality Of Life 0.6.3 by Jalnodor loaded.", run.Log);
                Assert.Contains("Canvas/MainMenuScreen/Buttons/btnQualityOfLife", run.Output);
                Assert.Contains("QolSettings/Panel/Columns/Column/Row_Numbers/Label : PLAYER NUMBERS", run.Output);
                Assert.Contains("QolOfflineTest/Image/Text : OFFLINE TEST", run.Output);
                Assert.Contains("MindnightModBadges/QualityOfLife/Text : Quality Of Life v0.6.3", run.Output);
                string saved = File.ReadAllText(cfg);
                // Numbers is expected to be false after the single Row_Numbers click.
                Assert.Contains("Numbers = false", saved);
                Assert.Contains("TextSize = 100", saved);
                Assert.Contains("ScreenshotKey = F11", saved);

                // Next start: the switch is read back, and the chat size keys of an older version are removed.
                File.WriteAllText(cfg, saved + "\n[Chat]\nWidth = 500\nHeight = 300\n");
                run = game.Run("quit");
                saved = File.ReadAllText(cfg);
                Assert.Contains("Numbers = false", saved);
                Assert.DoesNotContain("Width = 500", saved);
            }
        }
    }
}
