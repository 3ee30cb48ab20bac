using System.Linq;
using TheGreatestMap;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The rules the marker jobs rest on, through the running plug-in: crossing off near a spot,
    // erasing (and what an erasure leaves behind), the refusals, renaming and rewriting, strays.
    public class ClientPinsTests
    {
        private const string Copper = "item:CopperOre", Tin = "item:TinOre";

        private static SharedPin Record(string icon, Vector3 at, string source = "rock_copper") =>
            ClientPins.CreateShared("", at, icon, Category.Ore.ToString(), true, false, source);

        [Fact]
        public void CrossingOffTakesTheNearestUncrossedMarkerWearingTheIcon()
        {
            Boot.Game();
            SharedPin far = Record(Copper, new Vector3(10f, 0f, 10f));
            SharedPin near = Record(Copper, new Vector3(12f, 0f, 10f));
            Record(Tin, new Vector3(11.8f, 0f, 10f), "rock_tin");

            Assert.True(ClientPins.TryCheckOff(Copper, new Vector3(11.5f, 0f, 10f), 3f, out PinKey first));
            Assert.Equal(near.Key, first);
            Assert.True(ClientPins.TryCheckOff(Copper, new Vector3(11.5f, 0f, 10f), 3f, out PinKey second));
            Assert.Equal(far.Key, second);
            // Nothing left to cross off there, and nothing out of reach.
            Assert.False(ClientPins.MarkCleared(Copper, new Vector3(11.5f, 0f, 10f), 3f));
            Assert.False(ClientPins.MarkCleared(Tin, new Vector3(40f, 0f, 10f), 3f));
            Assert.True(PersonalMap.Store.Pins[near.Key].Checked);
        }

        [Fact]
        public void APinPlacedByHandWithAKindArmedBecomesAMarker()
        {
            Boot.Game();
            GameHost.Item("CopperOre");
            Minimap map = Minimap.instance;
            EngineHost.PressKey(KeyCode.M);
            Boot.Frames();
            Assert.True(ManualPlace.Arm(map, Category.Ore, Copper));
            EngineHost.Click(map.m_mapImageLarge.gameObject);
            EngineHost.Click(map.m_mapImageLarge.gameObject);
            TMPro.TMP_InputField name = map.m_largeRoot.transform.Find("PinNameInput").GetComponent<TMPro.TMP_InputField>();
            EngineHost.Type(name, "My copper");
            EngineHost.Submit(name);

            SharedPin pin = ClientPins.All.Single();
            Assert.False(pin.Auto);
            Assert.Equal("My copper", pin.Name);
            Assert.Equal("Ore", pin.Kind);
            // The game's own pin gave way to the marker.
            ClientPins.StrayPins(out int stray, out int _);
            Assert.Equal(0, stray);
        }

        [Fact]
        public void ErasingWithShiftLeavesATombstoneAndKeepsTheSameFindAway()
        {
            Boot.Game();
            Vector3 at = new Vector3(20f, 0f, -5f);
            SharedPin pin = Record(Copper, at);
            Boot.Frames();
            Minimap.PinData drawn = ClientPins.PinDataFor(pin.Key);
            Assert.NotNull(drawn);

            // Without Shift the marker stays.
            Minimap.instance.RemovePin(drawn);
            Assert.True(ClientPins.Holds(pin.Key));

            EngineHost.HoldKey(KeyCode.LeftShift, true);
            Minimap.instance.RemovePin(drawn);
            EngineHost.HoldKey(KeyCode.LeftShift, false);

            Assert.False(ClientPins.Holds(pin.Key));
            Assert.Null(ClientPins.PinDataFor(pin.Key));
            Assert.True(PersonalMap.Store.Tombstones.ContainsKey(pin.Key));
            Assert.True(ClientPins.IsSuppressed(Copper, at, 1f));
            // Met again, the same thing is not written back.
            Assert.Null(Record(Copper, at));
            Assert.False(ClientPins.Holds(pin.Key));
        }

        [Fact]
        public void StaleMarkersGoWithATombstoneButNoSuppression()
        {
            Boot.Game();
            Vector3 at = new Vector3(-30f, 0f, 8f);
            SharedPin pin = Record(Copper, at);
            Assert.True(ClientPins.RemoveStale(pin.Key));
            Assert.True(PersonalMap.Store.Tombstones.ContainsKey(pin.Key));
            Assert.False(ClientPins.IsSuppressed(Copper, at, 1f));
            // Restore puts it back and lifts the tombstone.
            Assert.True(ClientPins.Restore(pin));
            Assert.False(PersonalMap.Store.Tombstones.ContainsKey(pin.Key));
        }

        [Fact]
        public void CanDeleteRefuses()
        {
            Boot.Game();
            SharedPin pin = Record(Copper, new Vector3(5f, 0f, 5f));
            Assert.True(ClientPins.CanDelete(pin, out string reason));

            Assert.False(ClientPins.CanDelete(null, out reason));
            Assert.Contains("no record", reason);

            TgmConfig.AllowErasingMarkers.Value = false;
            Assert.False(ClientPins.CanDelete(pin, out reason));
            Assert.Contains("Allow Erasing Markers", reason);
            TgmConfig.AllowErasingMarkers.Value = true;

            TgmConfig.RequireMapOutToEdit.Value = true;
            Assert.False(ClientPins.CanDelete(pin, out reason));
            Assert.Contains("map", reason);
        }

        [Fact]
        public void RenameChangesTheLabelAndReidentifyMovesTheMarkerToItsNewKey()
        {
            Boot.Game();
            SharedPin pin = Record(Copper, new Vector3(3f, 0f, 3f), "");
            Assert.True(ClientPins.RenameMarker(pin.Key, "Big rock"));
            Boot.Frames(2);
            Assert.Equal("Big rock", ClientPins.PinDataFor(pin.Key).m_name);

            TgmConfig.ShowMarkerLabels.Value = false;
            Boot.Frames(2);
            Assert.Equal("", ClientPins.PinDataFor(pin.Key).m_name);

            PinKey was = pin.Key;
            Assert.True(ClientPins.Reidentify(pin, "rock_copper"));
            ClientPins.TryGet(new PinKey(pin.OwnerId, pin.Pos, "rock_copper"), out SharedPin now);
            Assert.NotNull(now);
            Assert.Equal("Big rock", now.Name);
            Assert.False(ClientPins.Holds(was));
            Assert.Null(ClientPins.PinDataFor(was));
            Assert.NotNull(ClientPins.PinDataFor(now.Key));
        }

        [Fact]
        public void PinsOfThisModsTypesWithNoMarkerAreStrays()
        {
            Boot.Game();
            Record(Copper, new Vector3(1f, 0f, 1f));
            Boot.Frames();
            Minimap map = Minimap.instance;
            map.AddPin(new Vector3(7f, 0f, 7f), (Minimap.PinType)(PinTypes.FirstCustom + 50), "", true, false, 0L, default(Splatform.PlatformUserID));

            ClientPins.StrayPins(out int stray, out int _);
            Assert.Equal(1, stray);
            ClientPins.DropProfileLeftovers(map);
            ClientPins.StrayPins(out stray, out int _);
            Assert.Equal(0, stray);
            Assert.Equal(1, ClientPins.Count);
        }

        [Fact]
        public void HiddenKindsAndCrossedOffGroupsAreNotShown()
        {
            Boot.Game();
            // An earlier test's find may still narrow the map.
            Focus.Clear();
            SharedPin ore = Record(Copper, new Vector3(2f, 0f, 2f));
            SharedPin camp = ClientPins.CreateShared("", new Vector3(60f, 0f, 2f), "item:TrophyGoblin", Category.Camp.ToString(), true, true, "GoblinCamp2");
            Assert.True(ClientPins.IsShown(ore));
            Assert.True(ClientPins.IsShown(camp));

            TgmConfig.ShowKind[Category.Ore].Value = false;
            Assert.False(ClientPins.IsShown(ore));

            CrossedOff.SetGroupHidden(CrossedOff.GroupOf(camp), true);
            Assert.False(ClientPins.IsShown(camp));
            CrossedOff.SetGroupHidden(CrossedOff.GroupOf(camp), false);
            Assert.True(ClientPins.IsShown(camp));
        }
    }
}
