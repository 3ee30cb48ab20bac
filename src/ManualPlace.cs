/*
 * Holds one pending map placement, chosen by category and icon, and points the minimap's icon
 * selector at that icon's pin type. It also keeps backup copies of saved map files in a folder
 * under the BepInEx config path. Arm resolves an icon and records it, Take hands the placement to
 * whoever handles a pin of that type, and Update or Cancel drop it once the large map is gone.
 * Backups are best effort: every failure is logged and answered with null instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    internal static class ManualPlace
    {
        /// <summary>
        /// Null when nothing is armed, otherwise the armed category.
        /// </summary>
        internal static Category? Armed => _armed == null ? (Category?)null : _armed.Kind;

        /// <summary>
        /// The pending placement: category, normalised icon key, and the pin type that icon is
        /// registered under.
        /// </summary>
        internal sealed class Placing
        {
            internal Category Kind;
            internal string Icon;
            internal int Type;
        }

        private static Placing _armed;  // what the next click on the map will be

        /// <summary>
        /// Resolves the icon the same way Arm does before comparing, so a null icon matches a
        /// placement armed with the category's configured or default icon.
        /// </summary>
        internal static bool IsArmed(Category kind, string icon)
            => _armed != null && _armed.Kind == kind && IconRegistry.SameKey(_armed.Icon, IconFor(kind, icon));

        /// <summary>
        /// An explicit icon wins; otherwise the category's configured icon if it is set and
        /// non-empty; otherwise the category default.
        /// </summary>
        private static string IconFor(Category kind, string icon)
        {
            if (!string.IsNullOrEmpty(icon))
                return icon;
            return TgmConfig.CategoryIcon.TryGetValue(kind, out ConfigEntry<string> e) && !string.IsNullOrEmpty(e.Value)
                ? e.Value : Categories.DefaultIcon(kind);
        }

        internal static void Cancel() => Disarm(Minimap.instance);

        // Puts the icon selector back on the first icon if this had it on one of the mod's own. Shared by
        // cancelling and closing the map.
        private static void Disarm(Minimap map)
        {
            // The placement is dropped before the map check, so it ends even when there is no map.
            _armed = null;
            if (map == null) return;
            try
            {
                Minimap.PinType chosen = Access.SelectedType(map);
                // A vanilla icon the player picked is left alone; only the mod's own types and
                // Ping are reset to Icon0. Errors touching the selector are ignored, since the
                // placement is already gone.
                if (!PinTypes.IsCustom((int)chosen) && chosen != Minimap.PinType.Ping) return;
                Access.SelectIcon(map, Minimap.PinType.Icon0);
            }
            catch (Exception) { }
        }

        // Update, on whichever open map. Once the large map is no longer open, the placing is dropped.
        internal static void Update()
        {
            Minimap map = Minimap.instance;
            if (map == null) { _armed = null; return; }
            // Leaving large mode, whether by closing the map or switching to the small one, drops
            // the placement.
            if (map.m_mode != Minimap.MapMode.Large) Disarm(map);
        }

        // Point the icon selector at the mod's own icon for this category. Fails when the icon has no pin type.
        internal static bool Arm(Minimap map, Category kind) => Arm(map, kind, null);

        internal static bool Arm(Minimap map, Category kind, string icon)
        {
            if (map == null) return false;

            icon = IconFor(kind, icon);
            int type = IconRegistry.TypeFor(icon);
            // A type of zero or less means the icon has no registered pin type; nothing is armed
            // then, and the selector is left as it was.
            if (type <= 0) return false;

            _armed = new Placing { Kind = kind, Icon = IconRegistry.Normalize(icon), Type = type };
            // Written through the reference Access.SelectedType returns, so the selector now shows
            // this pin type.
            Access.SelectedType(map) = (Minimap.PinType)type;
            return true;
        }

        // The armed placing, if it is the one for this pin type.
        internal static Placing Take(int type)
        {
            // The placement is handed out but not cleared; it stays armed until Cancel or leaving
            // the large map.
            if (_armed == null || _armed.Type != type) return null;
            return _armed;
        }
    }

    // Every saved map is copied aside before anything rewrites it; the copy is there to go back to.
    //
    // Best effort: a read-only drive or an antivirus holding the file open must cost us a copy but never a
    // placement.
    internal static class MapBackup
    {
        internal static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "TheGreatestMap", "backups");

        internal static string Keep(string label, int fromVersion, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                // Creates the folder on first use; an existing folder is left as it is.
                Directory.CreateDirectory(Folder);
                // One per distinct predecessor: re-keying the same unchanged file must not produce a dozen copies.
                string path = Path.Combine(Folder, $"{Clean(label)}.format{fromVersion}.pins.bin");
                // An existing copy is kept and its path returned, so the first copy for a
                // predecessor is never overwritten; label "World1.pins" with version 3 gives
                // World1.format3.pins.bin.
                if (File.Exists(path)) return path;

                File.WriteAllBytes(path, bytes);
                TheGreatestMapMod.Log.LogInfo($"[TheGreatestMap] Kept a copy of this map as it was before version 4.18.2 " +
                                              $"changed how maps are stored: {path} ({bytes.Length:n0} bytes, format {fromVersion}). " +
                                              $"Nothing needs to be done with it; it is there in case something is wrong.");
                return path;
            }
            catch (Exception e)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not keep a copy of the map before converting it: " + e.Message);
                return null;
            }
        }

        internal static string Snapshot(string label, string why, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                Directory.CreateDirectory(Folder);
                // The stamp runs to the second from the local clock, with label and reason cleaned
                // into file-name form.
                string stamp = $"{Clean(label)}.{Clean(why)}.{DateTime.Now:yyyyMMdd-HHmmss}";
                string path = Path.Combine(Folder, stamp + ".pins.bin");
                // A second copy within the same second takes "-2" after the stamp, and so on.
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(Folder, $"{stamp}-{n}.pins.bin");
                File.WriteAllBytes(path, bytes);
                TheGreatestMapMod.Log.LogInfo($"[TheGreatestMap] Copied this map aside before {why}: {path} ({bytes.Length:n0} bytes).");
                return path;
            }
            catch (Exception e)
            {
                TheGreatestMapMod.Log.LogWarning($"[TheGreatestMap] Could not copy the map aside before {why}: " + e.Message);
                return null;
            }
        }

        // Newest first, so "restore the most recent one" is how you act on it.
        internal static System.Collections.Generic.List<string> All()
        {
            System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>();
            try
            {
                if (!Directory.Exists(Folder)) return found;
                found.AddRange(Directory.GetFiles(Folder, "*.pins.bin"));
                // Ordered by last write time, newest first; on any failure the list is returned as
                // gathered so far, possibly empty or unsorted.
                found.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            }
            catch (Exception) { }
            return found;
        }

        private static string Clean(string s)
        {
            // A map is copied under its own name, and that name is "Name.pins"; letting it through here would
            // say ".pins" twice in every copy's name.
            if (s != null && s.EndsWith(".pins", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 5);
            // Each character the file system forbids becomes an underscore, and a null or empty
            // name becomes "map"; for example "World1.pins" becomes "World1".
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            string safe = s ?? "";
            for (int i = 0; i < safe.Length; i++)
            {
                char c = safe[i];
                sb.Append(Array.IndexOf(bad, c) < 0 ? c : '_');
            }
            return sb.Length == 0 ? "map" : sb.ToString();
        }
    }
}
