using HarmonyLib;

namespace TheGreatestMap
{
    /// <summary>Hands a sea serpent that has left on to <see cref="Barnacles"/>.</summary>
    [HarmonyPatch(typeof(Leviathan), "RPC_Left")]
    internal static class Leviathan_RPC_Left_Patch
    {
        /// <summary>
        /// Runs after the game's own handler; Harmony passes the leaving serpent in as __instance.
        /// </summary>
        private static void Postfix(Leviathan __instance)
        {
            Barnacles.Sank(__instance);
        }
    }
}
