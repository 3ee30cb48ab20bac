using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The catalog's rows as the settings write them, and Tiers' recording choices.
    public class CatalogTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tgm-catalog-" + Guid.NewGuid().ToString("N"));

        public CatalogTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Tiers.Forget();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        // Starts the catalog and the recording choices from a .cfg holding these lines.
        private ConfigFile Start(params string[] lines)
        {
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllLines(path, lines);
            ConfigFile config = new ConfigFile(path, true);
            TgmConfig.RecordingExceptions = config.Bind("Recording", "Recording Exceptions", "", "");
            Catalog.Bind(config);
            Tiers.Forget();
            return config;
        }

        private static Found Object(string prefab)
        {
            return Catalog.TryClassifyPrefab(null, prefab, new Vector3(10.4f, 0f, -3.6f), out Found found) ? found : null;
        }

        private static Found Place(string prefab)
        {
            var entry = new LocationIndex.Entry { Prefab = prefab, Pos = new Vector3(100f, 5f, 200f), Radius = 20f };
            return Catalog.TryClassifyLocation(entry, out Found found) ? found : null;
        }

        // The job: a place the player looks at and what a survey finds are marked as the catalog's
        // rows say, each drawn with its item's picture; the rows are read from the .cfg at each
        // start, a malformed one skipped.
        [Fact]
        public void TheRowsMarkWhatTheWorldHoldsWithTheirPicturesAndAnEditedRowTakesAtTheNextStart()
        {
            Boot.Game();
            foreach (string item in new[] { "SurtlingCore", "CopperOre", "TrophyGoblin" }) GameHost.Item(item);
            GameHost.SpawnLocation("Mistlands_GuardTower2_new", new Vector3(0f, 0f, 40f));
            Boot.Frames(60);
            Assert.Equal("TrophyGoblin", Assert.Single(Access.Pins(Minimap.instance)).m_icon.name);

            GameHost.Spawn("FireHole", new Vector3(20f, 0f, 10f));
            GameHost.Spawn("rock4_copper", new Vector3(30f, 0f, 20f));
            Console.instance.TryRunCommand("tgm_survey all apply");
            Boot.Frames();

            var drawn = Access.Pins(Minimap.instance).ToDictionary(pin => pin.m_icon.name);
            Assert.Equal(new[] { "CopperOre", "SurtlingCore", "TrophyGoblin" }, drawn.Keys.OrderBy(name => name));
            Assert.All(drawn.Values, pin => Assert.True(PinTypes.IsCustom((int)pin.m_type)));
            SharedPin Marker(string picture) => ClientPins.SharedFor(drawn[picture]);
            Assert.Equal(("Spawner", "FireHole"), (Marker("SurtlingCore").Kind, Marker("SurtlingCore").Source));
            Assert.Equal(("Ore", "Copper Deposit"), (Marker("CopperOre").Kind, Marker("CopperOre").Name));
            Assert.Equal(("Camp", "Dvergr Guard Tower"), (Marker("TrophyGoblin").Kind, Marker("TrophyGoblin").Name));

            File.WriteAllText(Boot.CfgPath, File.ReadAllText(Boot.CfgPath).Replace("Spawners = FireHole*=Surtling Geyser|SurtlingCore",
                "Spawners = =Nameless|Wood, FireHole*=Fire Vent|Coal"));
            Boot.Game(Boot.ConfigRoot);
            Assert.True(Catalog.TryClassify(GameHost.Spawn("FireHole", Vector3.one), out Found vent));
            Assert.Equal((Category.Spawner, "Fire Vent", "item:Coal"), (vent.Cat, vent.Name, vent.Icon));
            Assert.Single(Catalog.Legend(), row => row.Cat == Category.Spawner);
        }

        [Fact]
        public void RowsMatchByExactNameThenLongestPrefix()
        {
            Start("[Catalog]", "Structures = Hut*=Hut|Stone, Hut_big=Big Hut, Tower*=Tower|item:Wood, Tower_old*=Old Tower, Wall");

            Found hut = Object("hut_small");
            Assert.Equal((Category.Structure, "Hut", "item:Stone", "hut_small", "hut_small@10,-4"), (hut.Cat, hut.Name, hut.Icon, hut.Source, hut.Key));

            // An exact row beats a prefix, and a row with no icon wears its kind's.
            Found big = Object("Hut_big");
            Assert.Equal("Big Hut", big.Name);
            Assert.Equal(IconRegistry.Normalize(Categories.DefaultIcon(Category.Structure)), big.Icon);

            Assert.Equal("Old Tower", Object("Tower_old_2").Name);
            Assert.Equal("Tower", Object("Tower_new").Name);

            // A bare prefab names nothing, and without a '*' it matches only itself.
            Assert.Equal("", Object("Wall").Name);
            Assert.Null(Catalog.NameForSource("Wall"));
            Assert.Null(Object("Wall2"));
            Assert.Null(Catalog.CategoryOf("Wall2"));
        }

        // An unlisted place the world holds is a structure to the sweep of places, though no list
        // gives it a kind, until an excluded prefix begins it or the setting is off.
        [Fact]
        public void UnlistedPlacesAreStructuresUnlessExcludedOrSwitchedOff()
        {
            Boot.Game();
            GameHost.SpawnLocation("MyCamp_01", new Vector3(50f, 0f, 50f));
            GameHost.SpawnLocation("Cairn_big", new Vector3(90f, 0f, 50f));
            Start("[Catalog]", "Structures Exclude Prefixes = Cairn_, temple*");

            Found camp = Place("MyCamp_01");
            Assert.Equal((Category.Structure, "My Camp 01", 20f), (camp.Cat, camp.Name, camp.Radius));
            Assert.Null(Catalog.CategoryOf("MyCamp_01"));
            Assert.True(Catalog.UnlistedPlace("MyCamp_01"));
            Assert.False(Catalog.UnlistedPlace("MyHut_01"));
            Assert.False(Catalog.UnlistedPlace("Cairn_big"));
            Assert.Null(Place("Cairn_big"));
            Assert.Null(Place("Temple3"));
            // Only places are swept in, never a loose object.
            Assert.Null(Object("MyCamp_01"));

            Start("[Catalog]", "Structures Include Unlisted = false");
            Assert.Null(Place("MyCamp_01"));
            Assert.False(Catalog.UnlistedPlace("MyCamp_01"));
            Assert.Equal("Surtling Geyser", Place("FireHole_2").Name);
        }

        [Fact]
        public void TiersDecideWhatTheirRowsRecord()
        {
            Start();
            Assert.Equal("CopperOre", Catalog.DepositYield(new GameObject("rock4_copper(Clone)")));

            // A Never group is listed and never recorded; the longer prefix keeps a fallen tower
            // out of the standing ones.
            Assert.Null(Object("StoneCircle2"));
            Assert.Equal(Category.Structure, Catalog.CategoryOf("StoneCircle2"));
            Assert.Null(Place("Mistlands_GuardTower1_ruined_new"));
            Assert.Equal(Category.Camp, Place("Mistlands_GuardTower2_new").Cat);

            // An Off group records once the player turns it on.
            Assert.Null(Place("ShipWreck03"));
            Tiers.SetRecording("Shipwrecks", true);
            Assert.Equal("Shipwreck", Place("ShipWreck03").Name);
        }

        [Fact]
        public void RecordingChoicesAreReadFromAndWrittenToTheSetting()
        {
            Start("[Recording]", "Recording Exceptions = Shipwrecks=on| Tar Puddles = ON|junk|Mountain Graves=maybe");

            Assert.True(Tiers.Recording("Shipwrecks"));
            Assert.False(Tiers.Recording("Mountain Graves"));
            Assert.False(Tiers.Chosen("Mountain Graves"));
            // A Never group stays off whatever the setting says, though the setting names it.
            Assert.False(Tiers.Recording("Tar Puddles"));
            Assert.True(Tiers.Chosen("Tar Puddles"));

            Tiers.SetRecording("Surtling Geysers", false);
            Assert.Equal("Shipwrecks=on|Surtling Geysers=off|Tar Puddles=on", TgmConfig.RecordingExceptions.Value);
            // Back to the default is no exception; a Never group cannot be chosen.
            Tiers.SetRecording("Shipwrecks", false);
            Tiers.SetRecording("Standing Stones", true);
            Assert.Equal("Surtling Geysers=off|Tar Puddles=on", TgmConfig.RecordingExceptions.Value);

            Tiers.Forget();
            Assert.False(Tiers.Recording("Surtling Geysers"));
            Assert.False(Tiers.Recording("Shipwrecks"));
        }
    }
}
