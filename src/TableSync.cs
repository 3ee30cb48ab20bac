using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    // The cartography table once the server writes the shared map: the players' own pins stay off
    // the table and off what is read from it (PinPatches.cs), so a use of the table brings the
    // markers through the server instead, and compares explored ground with the players online.
    internal static class TableSync
    {
        // A use of the table reads it and writes it; it syncs once.
        private static int _usedAt = -1;

        internal static void Reset() => _usedAt = -1;

        internal static void Used()
        {
            if (SyncEngine.Exchanging || !TheGreatestMapMod.ServerHasThisMod || Time.frameCount == _usedAt) return;
            _usedAt = Time.frameCount;
            SyncEngine.SyncWithServer(false, true);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    internal static class Minimap_GetSharedMapData_TableSync_Patch
    {
        private static void Postfix() => TableSync.Used();
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    internal static class Minimap_AddSharedMapData_TableSync_Patch
    {
        private static void Postfix() => TableSync.Used();
    }
}
