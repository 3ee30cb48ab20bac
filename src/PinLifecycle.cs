using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class Game_Start_Patch
    {
        private static void Postfix()
        {
            // Each per-session store is reset on every game start, so nothing from a previous
            // world carries over; the server loads its saved pins only after the resets.
            PinNetwork.Register();
            ClientPins.Reset();
            SyncEngine.Reset();
            DiscoveryLedger.Clear();
            Recorder.Reset();
            LocationIndex.Clear();
            Buildings.Clear();
            Searched.Clear();
            KindInference.Invalidate();
            Sightings.Invalidate();
            PocketMap.ResetState();
            TableSync.Reset();
            if (PinStore.IsServer) PinStore.Load();
        }
    }

    /// <summary>Once the local player spawns, syncs with the server when instant sync is on.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_Patch
    {
        private static void Postfix(Player __instance)
        {
            // OnSpawned runs for every player; only the local one starts a sync.
            if (__instance != Player.m_localPlayer) return;
            if (SyncEngine.Instant) SyncEngine.SyncWithServer(false, false);
        }
    }

    /// <summary>Unloads the pin store before the network shuts down.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    internal static class ZNet_Shutdown_Patch
    {
        /// <summary>
        /// As a prefix, it unloads while the network is still up.
        /// </summary>
        private static void Prefix() => PinStore.Unload();
    }

    /// <summary>Saves changed pins whenever the world and player profiles are saved.</summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.SaveWorldAndPlayerProfiles))]
    internal static class ZNet_SaveWorld_Patch
    {
        private static void Postfix() => PinStore.SaveIfDirty();
    }
}
