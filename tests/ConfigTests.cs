using System.IO;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    public class ConfigTests
    {
        // Loaded as the example loads it, the plug-in writes every setting to its .cfg, and a
        // patched game method runs its code: saving puts the found ledger into the character.
        [Fact]
        public void StartWritesTheSettingsAndPatchesTheGame()
        {
            Player player = Boot.Game();

            string cfg = File.ReadAllText(Boot.CfgPath);
            Assert.Contains("Locate Seconds = 6", cfg);
            Assert.Contains("Paint Detail Meters = ", cfg);
            Assert.Contains("Structures Include Unlisted = true", cfg);
            Assert.False(player.m_customData.ContainsKey("TheGreatestMap.Found"));
            GameHost.Save();
            Assert.True(player.m_customData.ContainsKey("TheGreatestMap.Found"));
        }

        // A colour the converter can't read is logged with its message, and the setting keeps
        // its default, which the saved file then holds.
        [Fact]
        public void BadColourIsLoggedAndKeepsTheDefault()
        {
            Boot.Game(cfgText: "[Paint]\nWood Color = notacolour\n");

            Assert.Contains("notacolour is not a color this understands", Boot.Output.ToString());
            Color fallback = (Color)TgmConfig.WoodColor.DefaultValue;
            Assert.Equal(fallback, TgmConfig.WoodColor.Value);
            Assert.Contains("Wood Color = " + Colors.ToHex(fallback), File.ReadAllText(Boot.CfgPath));
        }
    }
}
