using System.IO;
using System.Linq;
using TheGreatestMap;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The console commands, typed as a player types them, in a world with a dungeon, a copper
    // deposit and a rune stone that tells of a boss's altar.
    public class CommandTests
    {
        private static void World()
        {
            Boot.Game();
            GameHost.SpawnLocation("SunkenCrypt4", new Vector3(150f, 0f, 80f));
            GameHost.SpawnLocation("Eikthyrnir", new Vector3(300f, 0f, -200f));
            GameHost.Spawn("rock4_copper", new Vector3(30f, 0f, 20f));
            GameHost.Prefab("RuneStone_Boars").GetComponent<RuneStone>().m_locationName = "Eikthyrnir";
            // The game knows its places before it starts; these came after, and are asked for again
            // every 30 s.
            EngineHost.Frame(30f);
        }

        private static string Type(string line)
        {
            int from = Boot.Output.GetStringBuilder().Length;
            Console.instance.TryRunCommand(line);
            Boot.Frames();
            return Boot.Output.ToString().Substring(from);
        }

        private static SharedPin Marker(string source, float x) =>
            ClientPins.CreateShared("", new Vector3(x, 0f, 80f), Catalog.FallbackIcon(Category.Dungeon), "Dungeon", true, false, source);

        [Fact]
        public void SurveyListsThenWritesAndUndoTakesItBack()
        {
            World();
            // The dungeon is outside what the player has explored; the deposit is not, and the
            // altar is not a dungeon.
            Assert.Contains("1 are outside what you have explored", Type("tgm_survey dungeons"));
            Assert.Contains("3 marker(s) to write", Type("tgm_survey all"));
            Assert.Equal(0, ClientPins.Count);

            string wrote = Type("tgm_survey all apply");
            Assert.Contains("3 marker(s) written", wrote);
            Assert.Contains("tgm_undo confirm", wrote);
            Assert.Equal(3, ClientPins.Count);

            Assert.Contains("3 marker(s) lifted", Type("tgm_undo confirm"));
            Assert.Equal(0, ClientPins.Count);
            Assert.Contains("Nothing to undo", Type("tgm_undo"));
        }

        // The altar is a place no list names: the sweep flags it, its marker is no orphan, and the
        // game's boss pin there is drawn with the boss altars' icon, not the structures'.
        [Fact]
        public void AnUnlistedPlaceIsSweptInIsNoOrphanAndItsBossMarkWearsTheBossIcon()
        {
            World();
            Minimap.instance.DiscoverLocation(new Vector3(300f, 0f, -200f), Minimap.PinType.Boss, "Eikthyr", true);
            EngineHost.Frame(3f);
            Assert.Equal("item:TrophyEikthyr", Assert.Single(OwnMarks.Marks).Icon);

            Assert.Contains("Eikthyrnir", Type("tgm_survey places").Split('\n').Single(l => l.Contains("<- UNLISTED, swept in")));
            Type("tgm_survey all apply");
            Assert.Contains("Every recorded marker", Type("tgm_identify orphans"));
        }

        [Fact]
        public void AdoptTurnsAHandPlacedPinIntoAMarker()
        {
            World();
            Minimap.PinData hand = Minimap.instance.AddPin(new Vector3(32f, 0f, 22f), Minimap.PinType.Icon3, "copper", true, false);
            Assert.Contains("1 marker(s) placed by hand", Type("tgm_adopt"));
            Assert.Equal(0, ClientPins.Count);

            Type("tgm_adopt apply");
            Assert.Equal("rock4_copper", Assert.Single(ClientPins.All).Source);
            Assert.DoesNotContain(hand, Access.Pins(Minimap.instance));
        }

        [Fact]
        public void IdentifyTellsMarkersWhatTheyAreAndOrphansGo()
        {
            World();
            SharedPin bare = Marker("", 150f);
            Assert.Contains("1 marker(s) could be told what they are", Type("tgm_identify"));
            Assert.Equal("", bare.Source);
            Assert.Contains("1 marker(s) now know what they are", Type("tgm_identify apply"));
            Assert.NotEqual("", Assert.Single(ClientPins.All).Source);

            Marker("GoneHall", 10f);
            Marker("OldTower", 20f);
            string listed = Type("tgm_identify orphans");
            Assert.Contains("GoneHall x1", listed);
            Assert.Contains("OldTower x1", listed);
            Assert.Equal(3, ClientPins.Count);
            Assert.Contains("still names SunkenCrypt4", Type("tgm_scrub SunkenCrypt4 confirm"));
            Assert.Contains("Erased all 1 of GoneHall", Type("tgm_scrub GoneHall confirm"));
            Assert.Contains("Erased all 1", Type("tgm_identify orphans confirm"));
            Assert.Equal(1, ClientPins.Count);
        }

        [Fact]
        public void RestorePutsACopyBackAndTheServerKeepsIt()
        {
            World();
            Type("tgm_survey all apply");
            Assert.Contains(".tgm_survey.", Type("tgm_backups"));

            // The survey copied the empty map aside before writing; that copy comes back, on the
            // world's map too, so the next sync does not hand the markers back.
            Assert.Contains("Put back", Type("tgm_restore"));
            Assert.Equal(0, ClientPins.Count);
            Assert.Equal(0, PinStore.Store.Pins.Count);
            // And the map as it was before the restore was copied aside in its turn.
            Type("tgm_restore");
            Assert.Equal(3, ClientPins.Count);
        }

        // A map that could not be read at the start was kept aside; put back, it is refused.
        [Fact]
        public void RestoreOfACopyThatCannotBeReadPutsNothingBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "tgm-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "TheGreatestMap"));
            File.WriteAllBytes(Path.Combine(root, "TheGreatestMap", "Tester.World.pins"), new byte[] { 8, 0, 0, 0, 5 });
            Boot.Game(root);
            SharedPin kept = Marker("SunkenCrypt4", 150f);

            Assert.Contains(".unreadable.", Type("tgm_backups"));
            Assert.Contains("could not be read", Type("tgm_restore"));
            Assert.Equal(kept.Key, Assert.Single(ClientPins.All).Key);
        }

        [Fact]
        public void RediscoverListsTheStonesPlacesAndPutsOnesPinBack()
        {
            World();
            Assert.Contains("bare          300     -200  Eikthyrnir", Type("tgm_rediscover"));
            Assert.Contains("Marked Eikthyrnir", Type("tgm_rediscover 300 -200"));
            Assert.Contains(Access.Pins(Minimap.instance), p => p.m_type == Minimap.PinType.Boss && p.m_pos.x == 300f);
        }

        [Fact]
        public void StatusShowFindAndClearlocalDoWhatTheySay()
        {
            World();
            Assert.Contains("sharing your map:", Type("tgm_status"));

            TgmConfig.ShowKind[Category.Ore].Value = false;
            Assert.Contains("Everything is shown again: 1 kind had been hidden", Type("tgm_show"));
            Assert.True(TgmConfig.ShowKind[Category.Ore].Value);

            Type("tgm_survey all apply");
            Assert.Contains("Showing only \"copper\": 1 marker(s)", Type("tgm_find pictures copper"));
            Assert.Single(ClientPins.All, Focus.Shows);
            Assert.True(PicturePanel.IsOpen);

            Minimap.PinData stray = Minimap.instance.AddPin(Vector3.one, (Minimap.PinType)PinTypes.FirstCustom, "", true, false);
            Assert.Contains("Took 1 pin(s)", Type("tgm_clearlocal"));
            Assert.DoesNotContain(stray, Access.Pins(Minimap.instance));
            Assert.Equal(3, ClientPins.Count);
        }

        [Fact]
        public void AWordACommandDoesNotTakeIsRefusedAndChangesNothing()
        {
            World();
            Assert.Contains("no kind called \"dragons\"", Type("tgm_survey all apply dragons"));
            Assert.Equal(0, ClientPins.Count);

            Type("tgm_survey all apply");
            Assert.Contains("No undo record called \"nosuch.undo\"", Type("tgm_undo nosuch.undo confirm"));
            Assert.Contains("No copy called", Type("tgm_restore nosuch.pins.bin"));
            Assert.Equal(3, ClientPins.Count);
            Assert.Single(AdminUndo.All());

            int pins = Access.Pins(Minimap.instance).Count;
            Assert.Contains("takes two numbers", Type("tgm_rediscover here there"));
            Assert.Equal(pins, Access.Pins(Minimap.instance).Count);
        }
    }
}
