using System;
using System.IO;
using System.Text;
using HarmonyLib;

namespace TheGreatestMap
{
    // The player's own map of this world: one MapStore per character and world, kept as the
    // store's own bytes in a file named by its label, read back when the character loads and
    // written whenever the character is saved.
    internal static class PersonalMap
    {
        private static MapStore _store = new MapStore();

        internal static MapStore Store => _store;

        internal static bool Loaded { get; private set; }

        // "Character.World.pins": the map's name in its file, its backups, its undo files and
        // Progress.MapsTidied.
        internal static string Label { get; private set; }

        private static string PathOf(string label) => Path.Combine(Progress.Folder, label);

        private static string LabelFor(Player player)
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            return Clean(player.GetPlayerName()) + "." + Clean(world) + ".pins";
        }

        // Nothing a file name, MapsTidied's "name=version;" or a backup's name would trip on.
        private static string Clean(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '=' || c == ';' || c == '.' ? '_' : c);
            return sb.Length == 0 ? "_" : sb.ToString();
        }

        // A new world or character (each game start, through ClientPins.Reset): nothing is loaded
        // until that character's map is read.
        internal static void Unload()
        {
            _store = new MapStore();
            Loaded = false;
            Label = null;
        }

        // Reads the character's map of this world; a map in an older format is kept aside and
        // written again in the current one. Reading it again for the same map does nothing.
        internal static void LoadFor(Player player)
        {
            if (player == null) return;
            string label = LabelFor(player);
            if (Loaded && label == Label) return;

            MapStore store = null;
            bool converted = false;
            string path = PathOf(label);
            try
            {
                if (File.Exists(path))
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    try
                    {
                        store = MapStore.FromBytes(bytes);
                    }
                    catch (Exception e)
                    {
                        // Kept aside, so the empty map this starts with never writes over it.
                        MapBackup.Snapshot(label, "unreadable", bytes);
                        TheGreatestMapMod.Log.LogError("[TheGreatestMap] Could not read your map " + path + ": " + e.Message +
                                                       ". A copy is in the backups; this map starts empty.");
                    }
                    if (store != null && store.ReadVersion < MapStore.FormatVersion)
                    {
                        MapBackup.Keep(label, store.ReadVersion, bytes);
                        File.WriteAllBytes(path, store.ToBytes());
                        converted = true;
                    }
                }
            }
            catch (Exception e)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not open your map " + path + ": " + e.Message);
            }

            _store = store ?? new MapStore();
            Label = label;
            Loaded = true;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Loaded your map " + label + ": " + _store.Pins.Count + " marker(s).");
            // A map an older version wrote is tidied once, as it is converted: the markers that
            // stand twice for one thing are folded into one.
            int folded = converted ? Duplicates.Fold() : 0;
            if (folded > 0) TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Folded " + folded + " duplicate marker(s) into the ones they repeat.");
        }

        internal static void SaveTo(Player player)
        {
            if (!Loaded || player == null || LabelFor(player) != Label) return;
            string path = PathOf(Label);
            try
            {
                Directory.CreateDirectory(Progress.Folder);
                // Written whole beside the file first, so a failed write leaves the old one.
                string fresh = path + ".new";
                File.WriteAllBytes(fresh, _store.ToBytes());
                File.Copy(fresh, path, true);
                File.Delete(fresh);
            }
            catch (Exception e)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not save your map " + path + ": " + e.Message);
            }
        }
    }

    // A character with saved data loads here; a new one, which has none to load, when it spawns.
    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Player_Load_PersonalMap_Patch
    {
        private static void Postfix(Player __instance) => PersonalMap.LoadFor(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class Player_OnSpawned_PersonalMap_Patch
    {
        // Before the other spawn postfixes, which work on the map.
        [HarmonyPriority(Priority.First)]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) PersonalMap.LoadFor(__instance);
        }
    }
}
