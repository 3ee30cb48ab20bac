using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    // Which markers the player has hidden. Kept per character rather than per world, because
    // it is a view preference: a map import must not change what the player chose to hide.
    //
    // A hidden pin is left off the map entirely.
    internal static class ViewPrefs
    {
        private const string Key = "TheGreatestMap.HiddenMarkers";

        private static readonly HashSet<PinKey> _hidden = new HashSet<PinKey>();

        internal static int Count { get { return _hidden.Count; } }

        internal static bool IsHidden(PinKey id) { return _hidden.Contains(id); }

        // The whole set, for the menus that filter what they list. No way to write the set
        // back: every change goes through Hide and Unhide, which refresh the map.
        internal static void CopyInto(List<PinKey> into)
        {
            if (into == null) return;
            foreach (PinKey id in _hidden) into.Add(id);
        }

        internal static void Hide(PinKey id)
        {
            // The none key is never stored. Adding a duplicate returns false, so it skips the
            // refresh.
            if (id.IsNone || !_hidden.Add(id)) return;
            Refresh();
        }

        internal static void Unhide(PinKey id)
        {
            // Removing a key that was never hidden leaves the map alone.
            if (!_hidden.Remove(id)) return;
            Refresh();
        }

        // Shows every hidden marker again.
        internal static void Clear()
        {
            if (_hidden.Count == 0) return;
            _hidden.Clear();
            Refresh();
        }

        private static void Refresh()
        {
            Minimap map = Minimap.instance;
            if (map != null) Access.PinUpdateRequired.Invoke(map) = true;
        }

        internal static void LoadFrom(Player player)
        {
            // Cleared first, so a character without the entry never inherits the previous
            // character's hidden set.
            _hidden.Clear();
            if (player == null || player.m_customData == null) return;
            if (!player.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return;
            foreach (string item in raw.Split(','))
            {
                // Entries that fail to decode are dropped silently, and the rest still load.
                if (PinKey.TryDecode(item, out PinKey id)) _hidden.Add(id);
            }
        }

        internal static void SaveTo(Player player)
        {
            if (player == null || player.m_customData == null) return;
            // A set over a map that has been read is settled: drop what it no longer holds,
            // or the file fills with pins nothing refers to any more. A map that has not been
            // read yet is saved whole -- running against an empty store would erase the set
            // for every pin it has not seen listed.
            if (PersonalMap.Loaded)
            {
                Dictionary<PinKey, SharedPin> pins = PersonalMap.Store.Pins;
                _hidden.RemoveWhere(id => !pins.ContainsKey(id));
            }
            // An empty set removes the entry instead of storing an empty string.
            if (_hidden.Count == 0) { player.m_customData.Remove(Key); return; }
            List<string> items = new List<string>(_hidden.Count);
            foreach (PinKey id in _hidden) items.Add(id.Encode());
            player.m_customData[Key] = string.Join(",", items.ToArray());
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class Player_Save_ViewPrefs_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player's save carries the set, because it belongs to whoever is at
            // this screen.
            if (__instance == Player.m_localPlayer) ViewPrefs.SaveTo(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class Player_Load_ViewPrefs_Patch
    {
        private static void Postfix(Player __instance)
        {
            ViewPrefs.LoadFrom(__instance);
        }
    }
}
