using System.IO;
using TheGreatestMap;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The console commands, typed as a player types them, in a world with a dungeon and a copper
    // deposit standing in it.
    public class CommandTests
    {
        private static void World()
        {
            Boot.Game();
            GameHost.SpawnLocation("SunkenCrypt4", new Vector3(150f, 0f, 80f));
            GameHost.Spawn("rock4_copper", new Vector3(30f, 0f, 20f));
            Boot.Frames();
        }

        private static string Type(string line)
        {
            int from = Boot.Output.GetStringBuilder().Length;
            Console.instance.TryRunCommand(line);
            Boot.Frames();
            return Boot.Output.ToString().Substring(from);
        }

        [Fact]
        public void SurveyListsThenWritesAndUndoTakesItBack()
        {
            World();
            Assert.Contains("2 marker(s) to write", Type("tgm_survey all"));
            Assert.Equal(0, ClientPins.Count);

            string wrote = Type("tgm_survey all apply");
            Assert.Contains("2 marker(s) written", wrote);
            Assert.Contains("tgm_undo confirm", wrote);
            Assert.Equal(2, ClientPins.Count);

            Assert.Contains("2 marker(s) lifted", Type("tgm_undo confirm"));
            Assert.Equal(0, ClientPins.Count);
            Assert.Contains("Nothing to undo", Type("tgm_undo"));
        }

        [Fact]
        public void AWordACommandDoesNotTakeIsRefusedAndChangesNothing()
        {
            World();
            Assert.Contains("no kind called \"dragons\"", Type("tgm_survey all apply dragons"));
            Assert.Equal(0, ClientPins.Count);

            Type("tgm_survey all apply");
            Assert.Contains("No undo record called \"nosuch.undo\"", Type("tgm_undo nosuch.undo confirm"));
            Assert.Equal(2, ClientPins.Count);
            Assert.Single(AdminUndo.All());

            int pins = Access.Pins(Minimap.instance).Count;
            Assert.Contains("takes two numbers", Type("tgm_rediscover here there"));
            Assert.Equal(pins, Access.Pins(Minimap.instance).Count);
        }

        [Fact]
        public void RestorePutsTheNewestCopyOfThisMapBack()
        {
            World();
            Type("tgm_survey all apply");
            Assert.Equal(2, ClientPins.Count);

            // The survey copied the empty map aside before writing; that copy comes back.
            Assert.Contains("Put back", Type("tgm_restore"));
            Assert.Equal(0, ClientPins.Count);
            // And the map as it was before the restore was copied aside in its turn.
            Type("tgm_restore");
            Assert.Equal(2, ClientPins.Count);
            Assert.Contains("No copy called", Type("tgm_restore nosuch.pins.bin"));
            Assert.Equal(2, ClientPins.Count);
        }
    }
}
