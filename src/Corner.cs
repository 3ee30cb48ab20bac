/*
 * Keeps one static mode and switches it: a press undoes whatever mode is active, then enables the
 * requested one unless it was the active one, and restyles client pins afterwards. HideAll works
 * by setting the ShowAllMarkers config entry to false, and leaving it sets the entry to true.
 * ShowAll calls TgmConfig.ShowEverything and is undone by PutBack.Apply.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    /// <summary>
    /// The corner toggle. A press turns a mode on, a second press of the
    /// same mode turns it off again. Exactly one mode at a time.
    /// </summary>
    internal static class Corner
    {
        internal enum Mode { None, HideAll, ShowAll }
        private static Mode _now = Mode.None;

        internal static Mode Now { get { return _now; } }

        internal static void Press(Mode which)
        {
            // Read before TurnOff resets _now, so pressing the active mode ends at None; for
            // example, Press(HideAll) while HideAll is active sets ShowAllMarkers true and stays
            // at None.
            bool was = _now == which;
            TurnOff();
            if (!was)
            {
                TurnOn(which);
            }
            ClientPins.Restyle();
        }

        internal static void ShowAll()
        {
            // Without this check, calling it while ShowAll is active would turn ShowAll off.
            if (_now == Mode.ShowAll)
            {
                return;
            }
            Press(Mode.ShowAll);
        }

        internal static void HideAgain()
        {
            // Pressing ShowAll again restores through PutBack and clears the mode; in any other
            // mode the restore runs but the mode is left as it is.
            if (_now == Mode.ShowAll)
            {
                Press(Mode.ShowAll);
                return;
            }
            PutBack.Apply();
            ClientPins.Restyle();
        }

        internal static void Forget()
        {
            // Only resets the field, without restoring config or PutBack state.
            _now = Mode.None;
        }

        // ---------------- actions ----------------

        private static void TurnOff()
        {
            if (_now == Mode.HideAll)
            {
                if (TgmConfig.ShowAllMarkers != null)
                {
                    TgmConfig.ShowAllMarkers.Value = true;
                }
            }
            else if (_now == Mode.ShowAll)
            {
                PutBack.Apply();
            }
            _now = Mode.None;
        }

        private static void TurnOn(Mode which)
        {
            if (which == Mode.HideAll)
            {
                if (TgmConfig.ShowAllMarkers != null)
                {
                    TgmConfig.ShowAllMarkers.Value = false;
                }
                _now = which;
            }
            else
            {
                TgmConfig.ShowEverything();
                _now = which;
            }
        }
    }
}
