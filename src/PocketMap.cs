using HarmonyLib;

namespace TheGreatestMap
{
    // Whether the player has the map out: the large map open because the player took it out,
    // not because the game showed something on it (a runestone or a vegvisir telling of a place).
    internal static class PocketMap
    {
        private static bool _shownByGame;

        internal static bool IsOut =>
            Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large && !_shownByGame;

        internal static void ResetState()
        {
            _shownByGame = false;
        }

        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class Minimap_SetMapMode_Patch
        {
            // Put away, the map is the player's own again the next time it comes out.
            private static void Postfix(Minimap.MapMode mode)
            {
                if (mode != Minimap.MapMode.Large) _shownByGame = false;
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.DiscoverLocation))]
        private static class Minimap_DiscoverLocation_Patch
        {
            private static void Prefix(Minimap __instance, bool showMap, ref bool __state)
            {
                __state = showMap && __instance.m_mode != Minimap.MapMode.Large;
            }

            private static void Postfix(Minimap __instance, bool __state)
            {
                if (__state && __instance.m_mode == Minimap.MapMode.Large) _shownByGame = true;
            }
        }
    }
}
