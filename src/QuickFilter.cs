using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace TheGreatestMap
{
    /// <summary>
    /// While the menu is being typed in, the game is told a text box is open.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    internal static class TextInput_IsVisible_KindMenu_Patch
    {
        private static void Postfix(ref bool __result)
        {
            if (KindMenu.Typing)
            {
                __result = true; // so the game skips its own keyboard, and the menu is then free to read keys raw
            }
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    internal static class ZInput_GetMouseScrollWheel_KindMenu_Patch
    {
        // Once the menu under the pointer has taken the wheel, it reads as zero to everything after it.
        private static void Postfix(ref float __result)
        {
            // A zero wheel passes untouched, as does any wheel while the menu cannot scroll or is
            // not under the pointer.
            if (__result == 0f || !KindMenu.CanScroll || !KindMenu.Hovered)
            {
                return;
            }

            // The menu keeps the real amount before everyone else is given zero.
            KindMenu.NoteWheel(__result);
            __result = 0f;
        }
    }
}
