using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace TheGreatestMap.Tests
{
    // The sync between players: another player's markers, crossings and erasures arriving through
    // the server's messages (the host, where the server is this process), the world's map kept
    // across a restart, the merge rules it rests on, and a client whose server lacks the plug-in.
    public class SyncTests
    {
        private const string Copper = "item:CopperOre";
        private static readonly long Minute = TimeSpan.FromMinutes(1).Ticks;

        private static SharedPin Pin(long owner, Vector3 at, long modified, string source = "rock4_copper")
        {
            SharedPin pin = SharedPin.Made(owner, "", true);
            pin.Pos = at;
            pin.Icon = Copper;
            pin.Kind = Category.Ore.ToString();
            pin.Source = source;
            pin.Created = pin.Modified = modified;
            return pin;
        }

        private static MapStore With(params SharedPin[] pins)
        {
            MapStore store = new MapStore();
            foreach (SharedPin pin in pins) store.Pins[pin.Key] = pin;
            return store;
        }

        // What another player's client sends: a store in the network form.
        private static void SendAsAnotherPlayer(MapStore changes)
        {
            ZPackage pkg = new ZPackage();
            changes.WriteFor(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("TGM_PinsPush", pkg);
            Boot.Frames(2);
        }

        [Fact]
        public void AnotherPlayersMarkerCrossingAndErasureReachThisMapAndTheErasedOneStaysAway()
        {
            Boot.Game();
            Vector3 at = new Vector3(40f, 0f, 40f);
            SharedPin theirs = Pin(999L, at, MapStore.Now - Minute);

            SendAsAnotherPlayer(With(theirs));
            Assert.True(PinStore.Store.Pins.ContainsKey(theirs.Key));
            Assert.True(ClientPins.Holds(theirs.Key));
            Assert.NotNull(ClientPins.PinDataFor(theirs.Key));

            // Crossed off here, it goes to the world's map.
            Assert.True(ClientPins.SetChecked(theirs.Key, true));
            Boot.Frames(2);
            Assert.True(PinStore.Store.Pins[theirs.Key].Checked);

            // Erased over there: gone here, and met again it is not written back.
            MapStore erased = new MapStore();
            erased.Tombstones[theirs.Key] = MapStore.Now + Minute;
            erased.Suppressions.Add(new Suppression { Icon = Copper, Pos = at });
            SendAsAnotherPlayer(erased);
            Assert.False(ClientPins.Holds(theirs.Key));
            Assert.Null(ClientPins.PinDataFor(theirs.Key));
            Assert.Null(ClientPins.CreateShared("", at, Copper, Category.Ore.ToString(), true, false, "rock4_copper"));

            // The server saves, restarts and still has what it was given, though this player's own
            // map, which could hand it back, is gone.
            GameHost.Save();
            GameHost.Shutdown();
            File.Delete(Path.Combine(Progress.Folder, PersonalMap.Label));
            Boot.Game(Boot.ConfigRoot);
            Assert.True(PinStore.Store.Tombstones.ContainsKey(theirs.Key));
            Assert.Single(PinStore.Store.Suppressions);
        }

        [Fact]
        public void TheNewerCopyWinsAndAnErasureRefusesOlderPinsOnly()
        {
            Vector3 at = new Vector3(5f, 0f, 5f);
            SharedPin held = Pin(7L, at, 100 * Minute);
            MapStore store = With(held);

            SharedPin older = held.Clone();
            older.Name = "older";
            older.Modified = 50 * Minute;
            Assert.False(store.Merge(With(older)).Any);
            Assert.Equal("", store.Pins[held.Key].Name);

            SharedPin newer = held.Clone();
            newer.Checked = true;
            newer.Modified = 200 * Minute;
            MergeResult result = store.Merge(With(newer));
            Assert.Equal(1, result.Updated);
            Assert.True(store.Pins[held.Key].Checked);

            // An erasure newer than the pin takes it; the same pin sent again is refused.
            MapStore erasure = new MapStore();
            erasure.Tombstones[held.Key] = 300 * Minute;
            Assert.Equal(1, store.Merge(erasure).Deleted);
            Assert.Equal(1, store.Merge(With(newer)).RefusedByErasure);
            Assert.False(store.Pins.ContainsKey(held.Key));

            // Written again after the erasure, it comes back.
            SharedPin again = held.Clone();
            again.Modified = 400 * Minute;
            Assert.Equal(1, store.Merge(With(again)).Added);
            Assert.False(store.Tombstones.ContainsKey(held.Key));
        }

        [Fact]
        public void AnErasedSpotIsTakenOnceAndADeltaCarriesOnlyWhatCameAfterTheWatermark()
        {
            MapStore server = new MapStore();
            Watermark mark = new Watermark();
            SharedPin first = Pin(1L, new Vector3(10f, 0f, 0f), 10 * Minute);
            SharedPin second = Pin(1L, new Vector3(20f, 0f, 0f), 10 * Minute);

            mark.Record(server.Merge(With(first)));
            long seen = mark.Seq;
            MapStore later = With(second);
            later.Tombstones[first.Key] = 20 * Minute;
            later.Suppressions.Add(new Suppression { Icon = Copper, Pos = new Vector3(10f, 0f, 0f) });
            mark.Record(server.Merge(later));
            // The same spot within a metre is one suppression, however often it is sent.
            later.Suppressions[0].Pos = new Vector3(10.5f, 0f, 0f);
            Assert.Equal(0, server.Merge(later).Suppressed);
            Assert.Single(server.Suppressions);

            Assert.True(mark.Knows(mark.Session, seen));
            MapStore delta = mark.Since(seen, server);
            Assert.Equal(new[] { second.Key }, new List<PinKey>(delta.Pins.Keys));
            Assert.True(delta.Tombstones.ContainsKey(first.Key));
            Assert.Single(delta.Suppressions);
            Assert.Empty(mark.Since(mark.Seq, server).Pins);

            // A point from another session, or beyond this one, isn't known: that peer gets everything.
            Assert.False(mark.Knows(mark.Session + 1, seen));
            Assert.False(mark.Knows(mark.Session, mark.Seq + 1));
            Assert.False(mark.Knows(mark.Session, -1));
        }

        [Fact]
        public void AMapSplitIntoParcelsFitsAndComesBackWhole()
        {
            MapStore store = new MapStore();
            for (int i = 0; i < 7; i++) store.Upsert(Pin(3L, new Vector3(i * 40f, 0f, 0f), 0));
            store.Tombstones[new PinKey(3L, new Vector3(0f, 0f, 500f), "gone")] = 5 * Minute;
            store.Suppressions.Add(new Suppression { Icon = Copper, Pos = new Vector3(9f, 0f, 9f) });

            int was = MapStore.ParcelRecords;
            MapStore.ParcelRecords = 3;
            try
            {
                List<byte[]> parcels = store.Parcels();
                Assert.Equal(3, parcels.Count);
                MapStore back = new MapStore();
                foreach (byte[] parcel in parcels)
                {
                    Assert.True(parcel.Length <= MapStore.MaxParcelBytes);
                    ZPackage pkg = new ZPackage();
                    MapStore.WriteParcel(pkg, parcel);
                    back.Merge(MapStore.ReadFrom(new ZPackage(pkg.GetArray())));
                }
                Assert.Equal(7, back.Pins.Count);
                Assert.Single(back.Tombstones);
                Assert.Single(back.Suppressions);
                Assert.StartsWith("Split and put back together with nothing changed", store.CheckParcels());
            }
            finally { MapStore.ParcelRecords = was; }
        }

        [Fact]
        public void AClientWhoseServerLacksThePluginKeepsItsMarkersOnItsOwnMapAndTheTable()
        {
            // Started as a client: nobody answers the plug-in's question.
            Boot.Game(server: false);

            Assert.False(TheGreatestMapMod.ServerHasThisMod);
            Assert.False(SyncEngine.Instant);
            SharedPin mine = ClientPins.CreateShared("", new Vector3(8f, 0f, 8f), Copper, Category.Ore.ToString(), true, false, "rock4_copper");
            Boot.Frames(2);
            Assert.True(ClientPins.Holds(mine.Key));

            // Another player's pin placed by hand goes onto the table and comes back off it.
            Minimap map = Minimap.instance;
            Minimap.PinData camp = map.AddPin(new Vector3(30f, 0f, 30f), Minimap.PinType.Icon0, "camp", true, false, 777L);
            byte[] table = map.GetSharedMapData(null);
            map.RemovePin(camp);
            map.AddSharedMapData(table);
            Assert.Contains(Access.Pins(map), p => p.m_name == "camp");

            // Where the server runs the plug-in, that pin stays off what is read from the table.
            foreach (Minimap.PinData p in Access.Pins(map).FindAll(p => p.m_name == "camp")) map.RemovePin(p);
            TheGreatestMapMod.ServerHasThisMod = true;
            map.AddSharedMapData(table);
            Assert.DoesNotContain(Access.Pins(map), p => p.m_name == "camp");
            Assert.True(ClientPins.Holds(mine.Key));
        }
    }
}
