using System.IO;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    public class ConfigTests
    {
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
