using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The marker itself and the formats it is kept in, the player's own map, and the ledger of
    // what the character has met that the recorder writes from.
    public class PinModelTests
    {
        private const long Created = 638000000000000000L, Modified = 638000000100000000L;
        private static readonly Vector3 Spot = new Vector3(10.004f, 31.5f, -7.996f);

        // One pin as formats 1 to 7 wrote it.
        private static void OldPin(ZPackage pkg, int version, bool auto)
        {
            pkg.Write(42L);
            pkg.Write((int)Minimap.PinType.Icon3);
            if (version >= 2) pkg.Write("item:CopperOre");
            pkg.Write("Copper");
            pkg.Write(Spot);
            pkg.Write(true);
            pkg.Write(auto);
            pkg.Write(Modified);
            if (version >= 3) { pkg.Write("rock4_copper"); pkg.Write("Ann"); }
            if (version >= 4) pkg.Write(Created);
            if (version >= 7) pkg.Write("Ore");
        }

        // A whole store of one pin in an older format, with its pre-rekey erasures (4 and 5).
        private static byte[] OldStore(int version, bool auto, string erased = null, long erasedAt = 0)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(1);
            if (version >= 5)
            {
                ZPackage one = new ZPackage();
                OldPin(one, version, auto);
                pkg.Write(one.GetArray());
            }
            else OldPin(pkg, version, auto);
            if (version >= 4)
            {
                pkg.Write(erased != null ? 1 : 0);
                if (erased != null) { pkg.Write(erased); pkg.Write(erasedAt); }
            }
            pkg.Write(0);
            return pkg.GetArray();
        }

        private static SharedPin Only(MapStore store) => store.Pins.Values.Single();

        [Theory]
        [InlineData(1, false)]
        [InlineData(4, true)]
        [InlineData(7, true)]
        public void OlderFormatsReadIntoTheKeyAndFieldsFormat8Keeps(int version, bool auto)
        {
            MapStore old = MapStore.FromBytes(OldStore(version, auto));
            Assert.Equal(version, old.ReadVersion);
            SharedPin was = Only(old);
            Assert.Equal(new PinKey(42L, Spot, version >= 3 ? "rock4_copper" : ""), was.Key);
            Assert.Equal(auto, was.Auto);
            // Before format 2 a pin kept only its type; before 4 it was created when last changed.
            Assert.Equal(version >= 2 ? "item:CopperOre" : "pin:Icon3", was.Icon);
            Assert.Equal(version >= 4 ? Created : Modified, was.Created);
            Assert.Equal(version >= 7 ? "Ore" : "", was.Kind);

            MapStore now = MapStore.FromBytes(old.ToBytes());
            Assert.Equal(MapStore.FormatVersion, now.ReadVersion);
            SharedPin back = now.Pins[was.Key];
            Assert.Equal(was.Auto, back.Auto);
            Assert.Equal(was.HandPlaced, back.HandPlaced);
            Assert.Equal(was.LegacyId, back.LegacyId);
            Assert.Equal(was.Icon, back.Icon);
            Assert.Equal(was.Kind, back.Kind);
            Assert.Equal(was.Name, back.Name);
            Assert.True(back.Checked);
            Assert.Equal(was.Created, back.Created);
            Assert.Equal(was.Modified, back.Modified);
        }

        [Fact]
        public void AKeyIsTheHundredthItSnapsTo()
        {
            PinKey Key(float x) => new SharedPin { OwnerId = 7L, Pos = new Vector3(x, 0f, 0f) }.Key;

            Assert.Equal(Key(10.004f), Key(9.996f));
            Assert.NotEqual(Key(10f), Key(10.01f));
            // A coordinate that snaps to a negative zero is the same spot as zero.
            Assert.Equal(Key(0f), Key(-0.001f));
            Assert.Equal(Key(0f).GetHashCode(), Key(-0.001f).GetHashCode());

            SharedPin far = new SharedPin { OwnerId = 7L, Pos = new Vector3(-9876.543f, 12.345f, 4321.987f), Source = "x" };
            Assert.True(MapStore.FromBytes(new MapStore { Pins = { [far.Key] = far } }.ToBytes()).Pins.ContainsKey(far.Key));
        }

        [Fact]
        public void AKindOnlySourceSaysTheKindWithoutStoringIt()
        {
            string source = SharedPin.KindOnly(Category.Ore);
            Assert.True(SharedPin.IsKindOnly(source));
            Assert.False(SharedPin.IsKindOnly("kind:"));
            Assert.False(SharedPin.IsKindOnly("rock4_copper"));
            Assert.False(SharedPin.IsKindOnly(null));

            SharedPin pin = new SharedPin { OwnerId = 7L, Source = source };
            Assert.Equal("Ore", pin.Kind);
            Assert.Equal("", pin.StoredKind);
            Assert.False(pin.SaysNothing);
            Assert.Equal(Category.Ore, ClientPins.KindOf(MapStore.FromBytes(new MapStore { Pins = { [pin.Key] = pin } }.ToBytes()).Pins[pin.Key]));

            pin.SetKind("spawner");
            Assert.Equal("Spawner", pin.StoredKind);
            pin.SetKind("");
            pin.Source = "";
            Assert.True(pin.SaysNothing);
        }

        [Fact]
        public void APreRekeyErasureRetiresOlderCopiesAndRefusesOlderOnes()
        {
            Boot.Game();
            SharedPin pin = Only(MapStore.FromBytes(OldStore(4, true)));
            MapStore erasure = MapStore.FromBytes(OldStore(5, true, pin.LegacyId, Modified + 1));
            erasure.Pins.Clear();

            // Held from format 8, the pin still answers to the erasure written before the rekey.
            MapStore mine = MapStore.FromBytes(new MapStore { Pins = { [pin.Key] = pin } }.ToBytes());
            MergeResult retired = mine.Merge(erasure);
            Assert.True(retired.Any);
            Assert.Equal(1, retired.Deleted);
            Assert.Equal(pin.Key, retired.NewTombstones.Single().Key);
            Assert.Equal(Modified + 1, mine.Tombstones[pin.Key]);

            MapStore kept = new MapStore();
            kept.Merge(erasure);
            MergeResult refused = kept.Merge(new MapStore { Pins = { [pin.Key] = pin } });
            Assert.Equal(1, refused.RefusedByOldErasure);
            Assert.False(refused.Any);

            SharedPin later = pin.Clone();
            later.Modified = Modified + 2;
            MergeResult added = kept.Merge(new MapStore { Pins = { [later.Key] = later } });
            Assert.Equal(1, added.Added);
            Assert.Same(kept.Pins[later.Key], added.ChangedPins.Single());
        }

        [Fact]
        public void AMapInAnOlderFormatIsKeptAsideAndWrittenAgain()
        {
            string root = Path.Combine(Path.GetTempPath(), "tgm-tests", System.Guid.NewGuid().ToString("N"));
            string file = Path.Combine(root, "TheGreatestMap", "Tester.World.pins");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, OldStore(7, true));

            Boot.Game(root);
            Assert.True(PersonalMap.Loaded);
            Assert.Equal("Tester.World.pins", PersonalMap.Label);
            Assert.Equal(new PinKey(42L, Spot, "rock4_copper"), Only(PersonalMap.Store).Key);
            Assert.True(File.Exists(Path.Combine(root, "TheGreatestMap", "backups", "Tester.World.format7.pins.bin")));
            Assert.Equal(MapStore.FormatVersion, MapStore.FromBytes(File.ReadAllBytes(file)).ReadVersion);
        }

        private static void Hit(GameObject target, Player by)
        {
            HitData hit = new HitData();
            hit.SetAttacker(by);
            hit.m_damage.m_pickaxe = 1f;
            target.GetComponent<Destructible>().Damage(hit);
        }

        [Fact]
        public void AFindWaitsWhileItsKindIsOffAndAnErasedOneStaysErased()
        {
            Player me = Boot.Game();
            GameHost.Item("CopperOre");
            Vector3 at = new Vector3(60f, 0f, 60f);
            GameObject rock = GameHost.Spawn("rock4_copper", at);
            string key = DiscoveryLedger.KeyOf("rock4_copper", at);

            TgmConfig.CategoryEnabled[Category.Ore].Value = false;
            Hit(rock, me);
            Assert.True(DiscoveryLedger.IsPending(key));
            Assert.False(ClientPins.HasPinNear("item:CopperOre", at, 1f));

            // Switched on, what was met a moment ago is written, and lit.
            TgmConfig.CategoryEnabled[Category.Ore].Value = true;
            Boot.Frames(60);
            Assert.True(DiscoveryLedger.IsRecorded(key));
            SharedPin pin = ClientPins.All.Single();
            Assert.True(pin.Auto);
            Assert.True(Reveals.IsRevealed(pin.Key));

            // Erased on purpose, the same thing met again is not written back.
            PersonalMap.Store.Delete(pin.Key, out SharedPin _, true);
            DiscoveryLedger.Forget(key);
            Hit(rock, me);
            Assert.True(DiscoveryLedger.IsRecorded(key));
            Assert.Empty(ClientPins.All);
        }

        [Fact]
        public void WhereTheCharacterBuiltAndPlantedOutlastsARestart()
        {
            Player me = Boot.Game();
            GameObject bench = GameHost.Spawn("piece_workbench", new Vector3(100f, 0f, 100f));
            bench.GetComponent<Piece>().SetCreator(me.GetPlayerID());
            GameObject sapling = GameHost.Spawn("sapling_carrot", new Vector3(130f, 0f, 100f));
            sapling.AddComponent<Piece>().SetCreator(me.GetPlayerID());
            // Someone else's building is not this character's base.
            GameHost.Spawn("piece_workbench", new Vector3(300f, 0f, 100f)).GetComponent<Piece>().SetCreator(12345L);

            void Check()
            {
                Assert.True(DiscoveryLedger.InBase(new Vector3(112f, 0f, 100f)));
                Assert.False(DiscoveryLedger.InBase(new Vector3(200f, 0f, 100f)));
                Assert.False(DiscoveryLedger.InBase(new Vector3(300f, 0f, 100f)));
                Assert.True(DiscoveryLedger.Planted(new Vector3(130.6f, 0f, 100.4f), Category.Plant));
                Assert.False(DiscoveryLedger.Planted(new Vector3(130.6f, 0f, 100.4f), Category.Ore));
                Assert.False(DiscoveryLedger.Planted(new Vector3(136f, 0f, 100f), Category.Plant));
            }

            Check();
            GameHost.Save();
            GameHost.Shutdown();
            Boot.Game(Boot.ConfigRoot);
            Check();
        }

        [Fact]
        public void TheMapIsOutOnlyWhenThePlayerTookItOut()
        {
            Boot.Game();
            Minimap map = Minimap.instance;
            Assert.False(PocketMap.IsOut);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            Assert.True(PocketMap.IsOut);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();

            // Shown a place by the game, the map is open but not taken out, until it is put away.
            map.DiscoverLocation(new Vector3(50f, 0f, 50f), Minimap.PinType.Boss, "Altar", true);
            Assert.Equal(Minimap.MapMode.Large, map.m_mode);
            Assert.False(PocketMap.IsOut);
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            Assert.True(PocketMap.IsOut);
        }
    }
}
