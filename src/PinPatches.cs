/*
 * Harmony patches on the game's Minimap that route pin removal, placement and renaming through
 * ClientPins, gate map edits on PocketMap.IsOut when RequireMapOutToEdit is on, and keep this
 * mod's pins out of the character and shared map data the game writes. Several patches pass state
 * from Prefix to Postfix through Harmony's __state. A pin's m_save flag is cleared just for the
 * original save call and set again afterwards. After each UpdatePins, a fixed list of drawing
 * stages runs in order, each isolated from the others' failures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new Type[] { typeof(Minimap.PinData) })]
    static class Minimap_RemovePin_Patch
    {
        // Returning false skips the game's RemovePin. Pins that are not IsOurs, and removals made
        // while ApplyingRemote is set, go through untouched.
        static bool Prefix(Minimap.PinData pin)
        {
            if (!ClientPins.IsOurs(pin) || ClientPins.ApplyingRemote)
                return true;

            string reason;
            // CanDelete is asked before Shift is looked at, so a refused marker shows its reason
            // even when Shift is held.
            if (!ClientPins.CanDelete(ClientPins.SharedFor(pin), out reason))
            {
                TheGreatestMapMod.Message("Cannot remove this marker: " + reason + ".");
                return false;
            }

            // Without Shift held, the removal is turned into a hint and the pin stays.
            bool erase = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
            if (!erase)
            {
                TheGreatestMapMod.Message("Right-click the marker for its menu, or hold Shift and right-click to erase it.");
                return false;
            }

            return true;
        }

        static void Postfix(Minimap.PinData pin)
        {
            ClientPins.OnLocalRemove(pin);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.ClearPins))]
    static class Minimap_ClearPins_Patch
    {
        static void Postfix()
        {
            ClientPins.OnPinsCleared();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapData))]
    static class Minimap_SetMapData_Patch
    {
        static void Postfix(Minimap __instance)
        {
            // These run after the game has loaded the profile's map data, so they see the pins it
            // brought in; RebuildPins is called last of the three.
            ClientPins.DropProfileLeftovers(__instance);
            ClientPins.SweepImportedPlayerPins();
            ClientPins.RebuildPins();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    static class Minimap_OnMapLeftClick_Patch
    {
        /// <summary>
        /// True only when the config requires the map out and PocketMap reports it put away.
        /// </summary>
        static bool Gated { get { return TgmConfig.RequireMapOutToEdit.Value && !PocketMap.IsOut; } }

        /// <summary>
        /// Snapshots each pin's m_checked before the game handles the click, so the Postfix can
        /// undo any toggle. __state stays null when not gated.
        /// </summary>
        static void Prefix(Minimap __instance, ref Dictionary<Minimap.PinData, bool> __state)
        {
            __state = null;
            if (!Gated) return;
            __state = new Dictionary<Minimap.PinData, bool>();
            foreach (Minimap.PinData pin in Access.Pins(__instance))
                __state[pin] = pin.m_checked;
        }

        static void Postfix(Minimap __instance, Dictionary<Minimap.PinData, bool> __state)
        {
            // Not gated: the click's changes are kept and pushed instead of reverted.
            if (__state == null) { ClientPins.PushCheckedChanges(); return; }

            bool reverted = false;
            foreach (KeyValuePair<Minimap.PinData, bool> pair in __state)
            {
                // A pin whose flag the click flipped gets its old value back.
                if (pair.Key.m_checked == pair.Value) continue;
                pair.Key.m_checked = pair.Value;
                reverted = true;
            }
            if (reverted)
            {
                // Marks the pins for redraw so the restored crosses show. The hint appears only if
                // something was actually reverted, so a click that toggled nothing stays silent.
                Access.PinUpdateRequired(__instance) = true;
                TheGreatestMapMod.Message("Take out your map to cross off a marker.");
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapDblClick))]
    static class Minimap_OnMapDblClick_Patch
    {
        static bool Prefix(Minimap __instance)
        {
            if (!TgmConfig.RequireMapOutToEdit.Value || PocketMap.IsOut) return true;

            Minimap.PinType type = Access.SelectedType(__instance);
            // Ping and Death types still go through while the map is put away; any other selected
            // type is blocked.
            if (type == Minimap.PinType.Ping || type == Minimap.PinType.Death) return true;

            TheGreatestMapMod.Message("Take out your map to write on it.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    static class Minimap_RemovePinUnderPointer_Patch
    {
        static bool Prefix(Minimap __instance)
        {
            bool mayEdit = !TgmConfig.RequireMapOutToEdit.Value || PocketMap.IsOut;
            // Finds the pin nearest the pointer's world position within the interact radius, then
            // looks up its shared record; hit is null when no shared record is found.
            SharedPin hit = ClientPins.SharedFor(
                ClientPins.ClosestPin(__instance, Access.ScreenToWorldPoint(__instance, ZInput.pointerPosition), Access.PinInteractRadius(__instance)));
            if (hit != null)
            {
                // Erasing needs Shift, permission to edit and AllowErasingMarkers. For example,
                // Shift held with the map away under RequireMapOutToEdit gives mayEdit false, so
                // the marker menu opens instead.
                bool erase = (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) && mayEdit;
                if (erase && TgmConfig.AllowErasingMarkers.Value) return true;

                // The pin text input is hidden and NamePin cleared before the menu opens.
                Access.HidePinTextInput(__instance);
                Access.NamePin(__instance) = null;
                MarkerMenu.Open(hit, ZInput.pointerPosition);
                return false;
            }

            // With no shared pin under the pointer, the game's own removal runs only if editing is
            // allowed.
            if (mayEdit) return true;

            TheGreatestMapMod.Message("Take out your map to erase a marker.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnPinTextEntered")]
    static class Minimap_OnPinTextEntered_Patch
    {
        static void Prefix(Minimap __instance, ref Minimap.PinData __state)
        {
            // NamePin is read before the original runs, so the Postfix still has the pin that was
            // being named.
            __state = Access.NamePin(__instance);
        }

        static void Postfix(Minimap.PinData __state)
        {
            // When LabelEditor.Took returns true, OnPinPlaced is not called for that pin.
            if (LabelEditor.Took(__state)) return;

            ClientPins.OnPinPlaced(__state);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetMapData))]
    static class Minimap_GetMapData_Patch
    {
        /// <summary>
        /// Limits Report to one log line until Forget clears it.
        /// </summary>
        static bool _said;

        static void Prefix(Minimap __instance, ref List<Minimap.PinData> __state)
        {
            // Pins this mod owns, and custom-type pins it does not, get m_save cleared so the
            // game's GetMapData leaves them out; the Postfix sets it back.
            __state = new List<Minimap.PinData>();
            int strays = 0;
            foreach (Minimap.PinData pin in Access.Pins(__instance))
            {
                if (!pin.m_save) continue;
                bool ours = ClientPins.IsOurs(pin);
                // A custom-type pin that is not IsOurs still gets held out, but is counted as a
                // stray.
                if (!ours && !PinTypes.IsCustom((int)pin.m_type)) continue;

                if (!ours) strays++;
                pin.m_save = false;
                __state.Add(pin);
            }
            Report(__state.Count, strays);
        }

        /// <summary>
        /// Log again at the next save.
        /// </summary>
        internal static void Forget() { _said = false; }

        static void Report(int held, int strays)
        {
            if (_said) return;
            _said = true;

            string clock = string.Format("[TheGreatestMap] {0:HH:mm:ss} ", DateTime.Now);
            if (held == 0)
            {
                TheGreatestMapMod.Log.LogInfo(clock +
                    "Nothing of this mod's was on the map at this save, " +
                    "so nothing needed keeping out of the character file.");
                return;
            }

            TheGreatestMapMod.Log.LogInfo(clock +
                "Kept " + held + " of this mod's pins out of the character file at this save" +
                (strays > 0 ? ", " + strays + " of them with no record behind them." : ". Every one of them has a record behind it."));
        }

        static void Postfix(List<Minimap.PinData> __state)
        {
            if (__state == null) return;
            foreach (Minimap.PinData pin in __state)
                pin.m_save = true;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetSharedMapData))]
    static class Minimap_GetSharedMapData_Patch
    {
        static void Prefix(Minimap __instance, ref List<Minimap.PinData> __state)
        {
            // With the server mod connected the server writes the shared map.
            bool writeHere = !TheGreatestMapMod.ServerHasThisMod;

            // Custom types are always held out. If ServerHasThisMod is true, so writeHere is
            // false, player-placeable types are held out too.
            __state = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in Access.Pins(__instance))
            {
                if (!pin.m_save) continue;
                int type = (int)pin.m_type;
                // For example, a player-placeable pin with writeHere false is held; with writeHere
                // true it stays in unless its type is custom.
                if (!PinTypes.IsCustom(type) && (writeHere || !PinTypes.IsPlayerPlaceable(type))) continue;
                pin.m_save = false;
                __state.Add(pin);
            }
        }

        static void Postfix(List<Minimap.PinData> __state)
        {
            if (__state == null) return;
            foreach (Minimap.PinData pin in __state)
                pin.m_save = true;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    static class Minimap_AddSharedMapData_Patch
    {
        /// <summary>
        /// InTableRead is set only for the length of AddSharedMapData; the AddPin patch reads it.
        /// </summary>
        static void Prefix() { ClientPins.InTableRead = true; }

        static void Postfix()
        {
            ClientPins.InTableRead = false;
            ClientPins.SweepImportedPlayerPins();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddPin))]
    static class Minimap_AddPin_Patch
    {
        static bool Prefix(Minimap.PinType type, ref Minimap.PinData __result)
        {
            // While shared data is read and the server has the mod, player-placeable pins are not
            // added: the original is skipped and AddPin returns null.
            if (!ClientPins.InTableRead || !TheGreatestMapMod.ServerHasThisMod) return true;
            if (!PinTypes.IsPlayerPlaceable((int)type)) return true;

            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    static class Minimap_UpdatePins_Style_Patch
    {
        /// <summary>The stages that draw something of this mod's, in the order they draw it.</summary>
        static readonly string[] _stageNames =
        {
            "styling", "portals to the front", "live markers", "erasures", "survey preview",
            "master switch", "world landmarks", "labels", "player spotlight"
        };

        /// <summary>
        /// Runs in parallel with _stageNames by index, in drawing order; the two arrays must keep
        /// the same length and order.
        /// </summary>
        static readonly Action<Minimap>[] _stages =
        {
            m => ClientPins.StylePins(m),
            m => Portals.BringToFront(),
            m => LiveMarkers.AfterLayout(m),
            m => Erasures.Paint(),
            m => SurveyPreview.Paint(),
            m => ClientPins.AfterLayoutMaster(m),
            m => WorldPins.AfterLayout(m),
            m => ClientPins.AfterLayoutLabels(m),
            m => PlayerSpotlight.AfterLayout(m)
        };

        /// <summary>
        /// Names of stages whose failure has already been logged, kept for as long as this type
        /// lives.
        /// </summary>
        static readonly HashSet<string> _reported = new HashSet<string>();

        static void Postfix(Minimap __instance)
        {
            for (int i = 0; i < _stages.Length; i++)
            {
                // Each stage is wrapped on its own, so a throwing stage does not stop the later
                // ones.
                try { _stages[i](__instance); }
                catch (Exception exc)
                {
                    // HashSet.Add returns false for a name already present, so a stage that fails
                    // every frame is logged only the first time.
                    if (!_reported.Add(_stageNames[i])) continue;
                    TheGreatestMapMod.Log.LogError("[TheGreatestMap] The '" + _stageNames[i] +
                        "' step of drawing the map failed; the steps after it still ran, and this is said once " +
                        "rather than every frame. Markers may be drawn that should " +
                        "be hidden, at the wrong size, or without their names. " + exc);
                }
            }
        }
    }
}
