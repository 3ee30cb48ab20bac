/*
 * Checks the marker store's rules through ClientPins in a running game. Each test starts its own
 * game with Boot.Game() and makes markers with CreateShared. It then reads the outcome back
 * through ClientPins lookups, PersonalMap.Store's pins and tombstones, or CrossedOff's groups.
 * Because every test boots anew, none relies on markers another one made. Where a change reaches
 * the map's own pin data, Boot.Frames is stepped before PinDataFor is read.
 */
using TheGreatestMap;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The rules the marker jobs rest on, through the running plug-in: crossing off near a spot,
    // what a stale marker's removal leaves, renaming and rewriting, and crossed-off groups.
    public class ClientPinsTests
    {
        private const string Copper = "item:CopperOre", Tin = "item:TinOre";

        /// <summary>
        /// Makes an ore marker with an empty name at the given spot. The flag that MapUiTests
        /// passes for a mined-out deposit is left false here. The source defaults to the copper
        /// rock, so a tin marker must pass its own.
        /// </summary>
        private static SharedPin Record(string icon, Vector3 at, string source = "rock_copper") =>
            ClientPins.CreateShared("", at, icon, Category.Ore.ToString(), true, false, source);

        [Fact]
        public void CrossingOffTakesTheNearestUncrossedMarkerWearingTheIcon()
        {
            Boot.Game();
            SharedPin far = Record(Copper, new Vector3(10f, 0f, 10f));
            SharedPin near = Record(Copper, new Vector3(12f, 0f, 10f));
            Record(Tin, new Vector3(11.8f, 0f, 10f), "rock_tin");

            // Worked case: from x = 11.5 the copper markers lie 0.5 away (near, at x = 12) and 1.5
            // away (far, at x = 10), both inside the reach of 3, so the nearer goes first. The tin
            // marker at 11.8 is closer still but wears another icon. Once near is crossed off, the
            // same call skips it and takes far.
            Assert.True(ClientPins.TryCheckOff(Copper, new Vector3(11.5f, 0f, 10f), 3f, out PinKey first));
            Assert.Equal(near.Key, first);
            Assert.True(ClientPins.TryCheckOff(Copper, new Vector3(11.5f, 0f, 10f), 3f, out PinKey second));
            Assert.Equal(far.Key, second);
            // Nothing left to cross off there, and nothing out of reach.
            Assert.False(ClientPins.MarkCleared(Copper, new Vector3(11.5f, 0f, 10f), 3f));
            // The tin marker sits 28.2 from x = 40, well past the reach of 3.
            Assert.False(ClientPins.MarkCleared(Tin, new Vector3(40f, 0f, 10f), 3f));
            Assert.True(PersonalMap.Store.Pins[near.Key].Checked);
        }

        [Fact]
        public void StaleMarkersGoWithATombstoneButNoSuppression()
        {
            Boot.Game();
            Vector3 at = new Vector3(-30f, 0f, 8f);
            SharedPin pin = Record(Copper, at);
            // Removing a stale marker records a tombstone under its key, yet IsSuppressed still
            // answers false at that exact spot.
            Assert.True(ClientPins.RemoveStale(pin.Key));
            Assert.True(PersonalMap.Store.Tombstones.ContainsKey(pin.Key));
            Assert.False(ClientPins.IsSuppressed(Copper, at, 1f));
            // Restore puts it back and lifts the tombstone.
            Assert.True(ClientPins.Restore(pin));
            Assert.False(PersonalMap.Store.Tombstones.ContainsKey(pin.Key));
        }

        [Fact]
        public void RenameChangesTheLabelAndReidentifyMovesTheMarkerToItsNewKey()
        {
            Boot.Game();
            // Made with an empty source, so the key that Reidentify builds below from the copper
            // rock source differs from this one.
            SharedPin pin = Record(Copper, new Vector3(3f, 0f, 3f), "");
            Assert.True(ClientPins.RenameMarker(pin.Key, "Big rock"));
            // The name is read from the map's pin data after two frames. Turning ShowMarkerLabels
            // off below blanks that label without touching the marker's own Name, which Reidentify
            // still carries as Big rock.
            Boot.Frames(2);
            Assert.Equal("Big rock", ClientPins.PinDataFor(pin.Key).m_name);

            TgmConfig.ShowMarkerLabels.Value = false;
            Boot.Frames(2);
            Assert.Equal("", ClientPins.PinDataFor(pin.Key).m_name);

            // Reidentify keys the marker by owner, position and the new source. The old key then
            // holds nothing, not even map pin data, and the name moves to the new key.
            PinKey was = pin.Key;
            Assert.True(ClientPins.Reidentify(pin, "rock_copper"));
            ClientPins.TryGet(new PinKey(pin.OwnerId, pin.Pos, "rock_copper"), out SharedPin now);
            Assert.NotNull(now);
            Assert.Equal("Big rock", now.Name);
            Assert.False(ClientPins.Holds(was));
            Assert.Null(ClientPins.PinDataFor(was));
            Assert.NotNull(ClientPins.PinDataFor(now.Key));
        }

        // A crossed-off marker that is no resource is hidden with its crossed-off group.
        [Fact]
        public void CrossedOffGroupsHideTheirMarkers()
        {
            Boot.Game();
            // A camp with a trophy icon, made already crossed off (the last flag set). Hiding its
            // CrossedOff group hides it, and showing the group brings it back.
            SharedPin camp = ClientPins.CreateShared("", new Vector3(60f, 0f, 2f), "item:TrophyGoblin", Category.Camp.ToString(), true, true, "GoblinCamp2");
            Assert.True(ClientPins.IsShown(camp));
            CrossedOff.SetGroupHidden(CrossedOff.GroupOf(camp), true);
            Assert.False(ClientPins.IsShown(camp));
            CrossedOff.SetGroupHidden(CrossedOff.GroupOf(camp), false);
            Assert.True(ClientPins.IsShown(camp));
        }
    }
}
