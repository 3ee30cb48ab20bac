/*
 * Tests for the map model and how it persists. Helpers write pin stores in formats 1 to 7 with
 * ZPackage, and the tests check that MapStore.FromBytes reads each format into the current key and
 * fields and that ToBytes keeps them. Merge is checked against erasures written before the rekey.
 * Other tests boot a game host to check that an old personal map is converted on disk, that
 * markers are crossed off, revealed or hidden, and that these states and the ledger survive a
 * save, shutdown and second boot.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The marker itself and the formats it is kept in, the player's own map, and the ledger of
    // what the character has met that the recorder writes from.
    public class PinModelTests
    {
        /// <summary>
        /// Two different times, so an assertion can tell whether a reader took the creation time
        /// from the store or fell back to the last change.
        /// </summary>
        private const long Created = 638000000000000000L, Modified = 638000000100000000L;
        /// <summary>
        /// Each coordinate is a few thousandths off a hundredth, so any key built from Spot depends
        /// on snapping; x becomes 10.00 and z becomes -8.00.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(10.004f, 31.5f, -7.996f);

        // One pin as formats 1 to 7 wrote it, dx metres east of Spot.
        private static void OldPin(ZPackage pkg, int version, bool auto, float dx = 0f, string source = "rock4_copper")
        {
            // Fields in the order the old formats wrote them: owner 42, type Icon3, an icon from
            // format 2, the name, the position, a flag, auto, the change time, then source and
            // "Ann" from format 3, the creation time from 4, and the kind from 7.
            pkg.Write(42L);
            pkg.Write((int)Minimap.PinType.Icon3);
            if (version >= 2) pkg.Write("item:CopperOre");
            pkg.Write("Copper");
            pkg.Write(Spot + new Vector3(dx, 0f, 0f));
            pkg.Write(true);
            pkg.Write(auto);
            pkg.Write(Modified);
            if (version >= 3) { pkg.Write(source); pkg.Write("Ann"); }
            if (version >= 4) pkg.Write(Created);
            if (version >= 7) pkg.Write("Ore");
        }

        // A whole store of pins a metre apart in an older format, with its pre-rekey erasures (4 and 5).
        private static byte[] OldStore(int version, bool auto, string erased = null, long erasedAt = 0, int pins = 1, string source = "rock4_copper", float dx = 0f)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write(pins);
            for (int i = 0; i < pins; i++)
            {
                // Before format 5 pins follow one another inline; from format 5 each pin is
                // written as its own nested byte array.
                if (version < 5) { OldPin(pkg, version, auto, i + dx, source); continue; }
                ZPackage one = new ZPackage();
                OldPin(one, version, auto, i + dx, source);
                pkg.Write(one.GetArray());
            }
            // From format 4 an erasure list follows the pins: a count, then at most one legacy id
            // and its time.
            if (version >= 4)
            {
                pkg.Write(erased != null ? 1 : 0);
                if (erased != null) { pkg.Write(erased); pkg.Write(erasedAt); }
            }
            // A final zero count ends the store.
            pkg.Write(0);
            return pkg.GetArray();
        }

        /// <summary>
        /// Single throws unless the store holds exactly one pin, so each test also asserts that
        /// count.
        /// </summary>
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
            // Before format 3 there is no source, so the key carries an empty one.
            Assert.Equal(new PinKey(42L, Spot, version >= 3 ? "rock4_copper" : ""), was.Key);
            Assert.Equal(auto, was.Auto);
            // Before format 2 a pin kept only its type; before 4 it was created when last changed.
            Assert.Equal(version >= 2 ? "item:CopperOre" : "pin:Icon3", was.Icon);
            Assert.Equal(version >= 4 ? Created : Modified, was.Created);
            Assert.Equal(version >= 7 ? "Ore" : "", was.Kind);

            // The store is written in the current format and read back. Every field read from the
            // old bytes must return unchanged, and Checked must come back true.
            MapStore now = MapStore.FromBytes(old.ToBytes());
            Assert.Equal(MapStore.FormatVersion, now.ReadVersion);
            SharedPin back = now.Pins[was.Key];
            Assert.Equal((was.Auto, was.HandPlaced, was.LegacyId, was.Icon, was.Kind, was.Name, true, was.Created, was.Modified),
                (back.Auto, back.HandPlaced, back.LegacyId, back.Icon, back.Kind, back.Name, back.Checked, back.Created, back.Modified));
        }

        [Fact]
        public void AKeyIsTheHundredthItSnapsTo()
        {
            // Keys a pin with owner 7 at x, so only snapping can make two keys differ.
            PinKey Key(float x) => new SharedPin { OwnerId = 7L, Pos = new Vector3(x, 0f, 0f) }.Key;

            // Both 10.004 and 9.996 round to 10.00.
            Assert.Equal(Key(10.004f), Key(9.996f));
            Assert.NotEqual(Key(10f), Key(10.01f));
            // A coordinate that snaps to a negative zero is the same spot as zero.
            Assert.Equal(Key(0f), Key(-0.001f));
            Assert.Equal(Key(0f).GetHashCode(), Key(-0.001f).GetHashCode());

            // Large and negative coordinates must keep their key through a write and a read.
            SharedPin far = new SharedPin { OwnerId = 7L, Pos = new Vector3(-9876.543f, 12.345f, 4321.987f), Source = "x" };
            Assert.True(MapStore.FromBytes(new MapStore { Pins = { [far.Key] = far } }.ToBytes()).Pins.ContainsKey(far.Key));
        }

        [Fact]
        public void APreRekeyErasureRetiresOlderCopiesAndRefusesOlderOnes()
        {
            Boot.Game();
            // Read from format 4, the pin carries the LegacyId that older erasures name.
            SharedPin pin = Only(MapStore.FromBytes(OldStore(4, true)));
            // A format 5 store erases that legacy id one after the pin's change time. Its pins are
            // cleared, so only the erasure remains.
            MapStore erasure = MapStore.FromBytes(OldStore(5, true, pin.LegacyId, Modified + 1));
            erasure.Pins.Clear();

            // Held from format 8, the pin still answers to the erasure written before the rekey.
            MapStore mine = MapStore.FromBytes(new MapStore { Pins = { [pin.Key] = pin } }.ToBytes());
            // The erasure is newer than the pin, so the pin is deleted and a tombstone is left at
            // its current key, carrying the erasure's time.
            MergeResult retired = mine.Merge(erasure);
            Assert.True(retired.Any);
            Assert.Equal(1, retired.Deleted);
            Assert.Equal(pin.Key, retired.NewTombstones.Single().Key);
            Assert.Equal(Modified + 1, mine.Tombstones[pin.Key]);

            MapStore kept = new MapStore();
            kept.Merge(erasure);
            // The same pin arriving after the erasure is older than it, so it is counted as
            // refused and nothing changes.
            MergeResult refused = kept.Merge(new MapStore { Pins = { [pin.Key] = pin } });
            Assert.Equal(1, refused.RefusedByOldErasure);
            Assert.False(refused.Any);

            SharedPin later = pin.Clone();
            later.Modified = Modified + 2;
            // At Modified + 2 the copy is newer than the erasure and is added. ChangedPins returns
            // the instance now held in the store.
            MergeResult added = kept.Merge(new MapStore { Pins = { [later.Key] = later } });
            Assert.Equal(1, added.Added);
            Assert.Same(kept.Pins[later.Key], added.ChangedPins.Single());
        }

        [Fact]
        public void AMapInAnOlderFormatIsKeptAsideWrittenAgainAndItsDuplicatesFolded()
        {
            // Each test gets its own temporary root, so no files carry over between tests.
            string root = Path.Combine(Path.GetTempPath(), "tgm-tests", System.Guid.NewGuid().ToString("N"));
            string file = Path.Combine(root, "TheGreatestMap", "Tester.World.pins");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Two pins at x offsets 0 and 1 with the same owner and source.
            File.WriteAllBytes(file, OldStore(7, true, pins: 2));

            Boot.Game(root);
            Assert.True(PersonalMap.Loaded);
            Assert.Equal("Tester.World.pins", PersonalMap.Label);
            // The two copies of one deposit a metre apart are one marker now.
            Assert.Equal(new PinKey(42L, Spot, "rock4_copper"), Only(PersonalMap.Store).Key);
            // One copy is folded into the other and leaves a single tombstone.
            Assert.Single(PersonalMap.Store.Tombstones);
            // The old bytes are kept under backups with their format number in the name, and the
            // map file is rewritten in the current format.
            Assert.True(File.Exists(Path.Combine(root, "TheGreatestMap", "backups", "Tester.World.format7.pins.bin")));
            Assert.Equal(MapStore.FormatVersion, MapStore.FromBytes(File.ReadAllBytes(file)).ReadVersion);
        }

        // A world's map of format 6 records a player's hand-placed pin without its source (a hair
        // west of where the player's copy snaps, so that copy, were it in the answer, would come
        // last); at the player's first start their copy is written as the record says, once.
        [Fact]
        public void AnOldWorldMapsRecordRewritesTheHandPlacedPinItVouchesFor()
        {
            string root = Path.Combine(Path.GetTempPath(), "tgm-tests", System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "saves", "worlds"));
            // With dx of -0.008 the world's pin sits at about 9.996, which snaps to the same 10.00
            // as the player's copy. It is hand-placed, since auto is false, and has an empty
            // source.
            File.WriteAllBytes(Path.Combine(root, "saves", "worlds", "World.pins.bin"), OldStore(6, false, source: "", dx: -0.008f));
            Directory.CreateDirectory(Path.Combine(root, "TheGreatestMap"));
            // The player's map is already in the current format, so only the world's record is
            // old. Its pin has source rock4_copper.
            File.WriteAllBytes(Path.Combine(root, "TheGreatestMap", "Tester.World.pins"), MapStore.FromBytes(OldStore(7, false)).ToBytes());

            Boot.Game(root);
            Assert.Contains("Wrote 1 hand-placed marker(s)", Boot.Output.ToString());
            // One pin remains, keyed with the record's empty source.
            Assert.Equal(new PinKey(42L, Spot, ""), ClientPins.All.Single().Key);
        }

        private static void Hit(GameObject target, Player by, float damage = 1f)
        {
            // The hit is pickaxe damage only, credited to the given player.
            HitData hit = new HitData();
            hit.SetAttacker(by);
            hit.m_damage.m_pickaxe = damage;
            target.GetComponent<Destructible>().Damage(hit);
        }

        /// <summary>
        /// Sorting by x lets each assertion list states west to east.
        /// </summary>
        private static bool[] CrossedOffWestToEast() => ClientPins.All.OrderBy(p => p.Pos.x).Select(p => p.Checked).ToArray();

        [Fact]
        public void PickingTheLastOfAPlantThatNeverGrowsBackCrossesItsMarkerOff()
        {
            // The config adds a Plants catalog entry that matches Pickable_Mushroom.
            Player me = Boot.Game(null, "[Catalog]\nPlants = Pickable_Mushroom*=Mushroom|Mushroom\n");
            GameHost.Item("Mushroom");
            Pickable Plant(float x) => GameHost.Spawn("Pickable_Mushroom", new Vector3(x, 0f, 0f)).GetComponent<Pickable>();
            Pickable regrows = Plant(20f);
            // This plant has a respawn time, so picking it leaves its marker open; the plant at 40
            // has none and is crossed off.
            regrows.m_respawnTimeMinutes = 60f;
            Assert.True(regrows.Interact(me, false, false));
            Assert.True(Plant(40f).Interact(me, false, false));
            Assert.Contains("Picked the last of the Mushroom; marked as cleared.", Boot.Output.ToString());

            // Picked while plants are not recorded, it is written crossed off once they are.
            TgmConfig.CategoryEnabled[Category.Plant].Value = false;
            Assert.True(Plant(60f).Interact(me, false, false));
            TgmConfig.CategoryEnabled[Category.Plant].Value = true;
            Boot.Frames(60);
            // Plants at 20, 40 and 60 in order; the one picked while the category was off is
            // written crossed off within 60 frames.
            Assert.Equal(new[] { false, true, true }, CrossedOffWestToEast());
        }

        [Fact]
        public void AMinedOutCopperDepositIsCrossedOffOnlyWithItsSwitchOn()
        {
            Player me = Boot.Game();
            GameHost.Item("CopperOre");
            // The first deposit, at x 30, is mined with the switch still off. Only the one at -30
            // is crossed off, and the message appears once.
            Hit(GameHost.Spawn("rock4_copper", new Vector3(30f, 0f, 0f)), me, 1000f);
            TgmConfig.CrossOffMinedCopper.Value = true;
            Hit(GameHost.Spawn("rock4_copper", new Vector3(-30f, 0f, 0f)), me, 1000f);
            Assert.Equal(new[] { true, false }, CrossedOffWestToEast());
            Assert.Single(Regex.Matches(Boot.Output.ToString(), "Mined out the Copper Deposit; marked as cleared"));
        }

        [Fact]
        public void WalkingPastAPlaceMarksItLit()
        {
            Player me = Boot.Game();
            GameHost.SpawnLocation("SunkenCrypt4", new Vector3(400f, 0f, 80f));
            Boot.Frames(60);
            Assert.Empty(ClientPins.All);
            // The crypt gets no marker until the player stands about 36 metres from it.
            me.transform.position = new Vector3(370f, 0f, 60f);
            Boot.Frames(60);
            SharedPin crypt = ClientPins.All.Single();
            Assert.Equal("SunkenCrypt4", crypt.Source);
            Assert.True(crypt.Auto && Reveals.IsRevealed(crypt.Key));
        }

        [Fact]
        public void MarkersCrossingsAndHiddenMarkersOutlastARestartAndAnErasedOneStaysAway()
        {
            Player me = Boot.Game();
            GameHost.Item("CopperOre");
            Minimap map = Minimap.instance;
            EngineHost.PressKey(KeyCode.M);
            EngineHost.SetMouse(new Vector3(960f, 540f, 0f));
            // The player strikes a deposit and stands at it, under the map's pointer.
            void AtRock(float x)
            {
                Vector3 at = new Vector3(x, 0f, 50f);
                Hit(GameHost.Spawn("rock4_copper", at), me);
                me.transform.position = at;
                Boot.Frames(2);
            }
            void Click(int button, bool shift = false)
            {
                EngineHost.HoldKey(KeyCode.LeftShift, shift);
                EngineHost.Click(map.m_mapImageLarge.gameObject, button);
                EngineHost.HoldKey(KeyCode.LeftShift, false);
            }
            // Rocks at -100, 0, 100 and 200 are struck; the one at 0 is crossed off by a left
            // click, 100 is hidden through the menu, and 200 is erased.
            AtRock(-100f);
            AtRock(0f);
            Click(0);
            // A right click without Shift opens the marker's menu, which hides it; with Shift it erases.
            AtRock(100f);
            Click(1);
            EngineHost.Click(map.m_largeRoot.transform.Find("TGM_MarkerMenu").GetComponentsInChildren<TMPro.TextMeshProUGUI>()
                .Single(t => t.text == "Hide this marker").transform.parent.gameObject);
            AtRock(200f);
            Click(1, true);
            // The erased deposit leaves three markers.
            Assert.Equal(3, ClientPins.Count);

            GameHost.Save();
            GameHost.Shutdown();
            // Booting again on the same config root reloads what was saved.
            me = Boot.Game(Boot.ConfigRoot);
            // West to east, only the rock at 0 stays crossed off, and the rock at 100 stays
            // hidden.
            Assert.Equal(new[] { false, true, false }, CrossedOffWestToEast());
            Assert.True(ViewPrefs.IsHidden(ClientPins.All.Single(p => p.Pos.x > 50f).Key));
            // Met again, the erased find is settled without a marker.
            AtRock(200f);
            Assert.Equal(3, ClientPins.Count);
            // The erased deposit is entered in the ledger, yet no fourth marker appears.
            Assert.True(DiscoveryLedger.IsRecorded(DiscoveryLedger.KeyOf("rock4_copper", new Vector3(200f, 0f, 50f))));
        }

        [Fact]
        public void WhereTheCharacterBuiltAndPlantedOutlastsARestart()
        {
            Player me = Boot.Game();
            // The player's own workbench and carrot sapling; the second workbench, at 300, has
            // another creator.
            GameHost.Spawn("piece_workbench", new Vector3(100f, 0f, 100f)).GetComponent<Piece>().SetCreator(me.GetPlayerID());
            GameHost.Spawn("sapling_carrot", new Vector3(130f, 0f, 100f)).AddComponent<Piece>().SetCreator(me.GetPlayerID());
            // Someone else's building is not this character's base.
            GameHost.Spawn("piece_workbench", new Vector3(300f, 0f, 100f)).GetComponent<Piece>().SetCreator(12345L);
            GameHost.Save();
            GameHost.Shutdown();
            Boot.Game(Boot.ConfigRoot);

            // 112 is 12 metres from the player's bench, 200 is 100 metres away, and 300 is beside
            // a bench the player did not build.
            Assert.True(DiscoveryLedger.InBase(new Vector3(112f, 0f, 100f)));
            Assert.False(DiscoveryLedger.InBase(new Vector3(200f, 0f, 100f)));
            Assert.False(DiscoveryLedger.InBase(new Vector3(300f, 0f, 100f)));
            // A spot within a metre of the sapling counts as planted for plants but not for ore; 6
            // metres away it does not count.
            Assert.True(DiscoveryLedger.Planted(new Vector3(130.6f, 0f, 100.4f), Category.Plant));
            Assert.False(DiscoveryLedger.Planted(new Vector3(130.6f, 0f, 100.4f), Category.Ore));
            Assert.False(DiscoveryLedger.Planted(new Vector3(136f, 0f, 100f), Category.Plant));
        }
    }
}
