using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// What an admin tool did, written down, so it can be taken back afterwards.
    /// 
    /// The "Undo" is that record in reverse: lift what the tool wrote, add back what it removed,
    /// tick back what it crossed, and put back what it erased. A tool that did nothing writes no
    /// record, so the Undo never offers an empty step.
    /// </summary>
    internal static class AdminUndo
    {
        /// <summary>The folder the records are kept in, under the config folder.</summary>
        internal static string Folder
        {
            // Records live under the BepInEx config path, so they stay on disk after the game
            // closes.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "TheGreatestMap", "undo"); }
        }

        /// <summary>What a run wrote and how to take it back. Nothing is written when there is nothing in it.</summary>
        internal sealed class Entry
        {
            /// <summary>
            /// Write stamps its own time and never reads When; only Read fills it from the record.
            /// </summary>
            internal string Tool = "";
            internal string When = "";
            internal readonly List<PinKey> Wrote = new List<PinKey>();
            internal readonly List<Gone> Removed = new List<Gone>();
            internal readonly List<PinKey> Crossed = new List<PinKey>();
            internal readonly List<SharedPin> Erased = new List<SharedPin>();
            /// <summary>
            /// True when only Tool and When are set; Write then returns null and leaves no file.
            /// </summary>
            internal bool Nothing { get { return Wrote.Count == 0 && Removed.Count == 0 && Crossed.Count == 0 && Erased.Count == 0; } }
        }

        /// <summary>One marker a run removed outright, kept whole so it can be put back as before.</summary>
        internal struct Gone
        {
            /// <summary>
            /// The Minimap.PinType as a number; Apply casts it back.
            /// </summary>
            internal int Type;
            internal string Name;
            internal Vector3 Pos;
            internal bool Checked;
        }

        /// <summary>
        /// Writes a run down to one file. The markers it erased are kept as they were, in a binary
        /// file beside the text record.
        /// </summary>
        internal static string Write(Entry entry)
        {
            // Null means no record on disk, both for an empty run and, below, for a write that
            // failed.
            if (entry == null || entry.Nothing)
            {
                return null;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                // Tool name made file-safe, then the local time to the second in invariant digits,
                // e.g. a tool named "a/b" gives "a_b." followed by the stamp and ".undo". A second
                // run within the same second, or one beside an undone record's erased markers,
                // takes "-2" after the stamp, and so on.
                string stamp = Clean(entry.Tool) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                string path = Path.Combine(Folder, stamp + ".undo");
                for (int n = 2; File.Exists(path) || File.Exists(Beside(path)); n++) path = Path.Combine(Folder, stamp + "-" + n + ".undo");
                using (StreamWriter w = new StreamWriter(path, false))
                {
                    w.WriteLine("tool\t" + entry.Tool);
                    w.WriteLine("when\t" + DateTime.Now.ToString("u", CultureInfo.InvariantCulture));
                    foreach (PinKey k in entry.Wrote)
                    {
                        w.WriteLine("wrote\t" + k.Encode());
                    }
                    foreach (PinKey k in entry.Crossed)
                    {
                        w.WriteLine("crossed\t" + k.Encode());
                    }
                    foreach (Gone g in entry.Removed)
                    {
                        // Invariant culture writes '.' decimals, which Read parses back with the
                        // same culture. The name goes last with tabs and line breaks turned to
                        // spaces, so it stays one field on one line.
                        w.WriteLine(string.Format(CultureInfo.InvariantCulture, "gone\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                            g.Type, g.Pos.x, g.Pos.y, g.Pos.z, g.Checked ? 1 : 0, (g.Name ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ")));
                    }
                }
                // The binary file exists only when something was erased; Read takes its absence as
                // nothing erased.
                if (entry.Erased.Count > 0)
                {
                    MapStore store = new MapStore();
                    foreach (SharedPin p in entry.Erased)
                    {
                        // Keyed by the pin's key, so two erased pins with one key keep only the
                        // last.
                        store.Pins[p.Key] = p;
                    }
                    File.WriteAllBytes(Beside(path), store.ToBytes());
                }
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] " + entry.Tool + ": wrote down what it did, so it can be taken back: "
                    + string.Format("{0} ({1} marker(s) written, {2} pin(s) removed, ", path, entry.Wrote.Count, entry.Removed.Count)
                    + string.Format("{0} marker(s) erased).", entry.Erased.Count));
                return path;
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not write down what " + entry.Tool + " did, so it cannot be taken back by itself: " + ex.Message
                    + ". The copy of the map taken at the same time is still there.");
                return null;
            }
        }

        /// <summary>Every record left, newest first. May hold none.</summary>
        internal static List<string> All()
        {
            List<string> found = new List<string>();
            // A failure while listing or sorting returns what the list holds by then, possibly
            // nothing, instead of throwing.
            try
            {
                if (!Directory.Exists(Folder))
                {
                    return found;
                }
                found.AddRange(Directory.GetFiles(Folder, "*.undo"));
                // Newest by file write time first; files with equal times have no set order.
                found.Sort(delegate(string a, string b)
                {
                    return File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a));
                });
            }
            catch (Exception)
            {
            }
            return found;
        }

        private static string Beside(string path)
        {
            // The ".pins.bin" suffix keeps this file out of the "*.undo" search in All().
            return path + ".pins.bin";
        }

        /// <summary>Reads a record back. A damaged line is skipped rather than failing outright.</summary>
        internal static Entry Read(string path)
        {
            Entry entry = new Entry();
            // Read in its own try, so a damaged binary file costs only the erased markers and the
            // text lines still load.
            try
            {
                string erased = Beside(path);
                if (File.Exists(erased))
                {
                    MapStore store = MapStore.FromBytes(File.ReadAllBytes(erased));
                    // FromBytes may give null; that is read as nothing erased.
                    if (store != null)
                    {
                        entry.Erased.AddRange(store.Pins.Values);
                    }
                }
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read the erased markers belonging to " + Path.GetFileName(path) + ": " + ex.Message);
            }
            // Not guarded: a missing or unreadable record throws to the caller.
            foreach (string raw in File.ReadAllLines(path))
            {
                // Lines without a tab, and lines whose first field is unknown, are dropped
                // silently.
                string[] parts = raw.Split('\t');
                if (parts.Length < 2)
                {
                    continue;
                }
                PinKey k;
                switch (parts[0])
                {
                    case "tool":
                        entry.Tool = parts[1];
                        break;
                    case "when":
                        entry.When = parts[1];
                        break;
                    case "wrote":
                        if (PinKey.TryDecode(parts[1], out k))
                        {
                            entry.Wrote.Add(k);
                        }
                        break;
                    case "crossed":
                        if (PinKey.TryDecode(parts[1], out k))
                        {
                            entry.Crossed.Add(k);
                        }
                        break;
                    case "gone":
                        int type;
                        float x, y, z;
                        // All seven fields are required because the tick and name are read without
                        // a check; any tick other than "1" reads as unticked.
                        if (parts.Length >= 7
                            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out type)
                            && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                            && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                            && float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        {
                            Gone g = new Gone();
                            g.Type = type;
                            g.Pos = new Vector3(x, y, z);
                            g.Checked = parts[5] == "1";
                            g.Name = parts[6];
                            entry.Removed.Add(g);
                        }
                        break;
                }
            }
            return entry;
        }

        /// <summary>
        /// Takes a record back: restores erased markers, unticks crossed ones, lifts what was written
        /// and adds back the pins that were removed. Restyles once at the end rather than per marker.
        /// </summary>
        internal static void Apply(Entry entry, out int removed, out int restored, out int uncrossed, out int unerased)
        {
            removed = 0;
            restored = 0;
            uncrossed = 0;
            unerased = 0;
            if (entry == null)
            {
                return;
            }
            // Each step counts only what it changed, so the out values report real work, not the
            // size of the record.
            foreach (SharedPin p in entry.Erased)
            {
                if (ClientPins.Restore(p))
                {
                    unerased++;
                }
            }
            foreach (PinKey k in entry.Crossed)
            {
                // Keys no longer on the personal map, or any key while it is not loaded, are
                // skipped and not counted.
                if (PersonalMap.Loaded && PersonalMap.Store.Pins.ContainsKey(k))
                {
                    ClientPins.SetChecked(k, false);
                    uncrossed++;
                }
            }
            foreach (PinKey k in entry.Wrote)
            {
                if (PersonalMap.Loaded && PersonalMap.Store.Pins.ContainsKey(k))
                {
                    ClientPins.Lift(k);
                    removed++;
                }
            }
            // With no minimap, removed pins are not put back and restored stays 0.
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Gone g in entry.Removed)
                {
                    // The name falls back to empty for a Gone built with no name; Read always sets
                    // one.
                    Minimap.PinData d = map.AddPin(g.Pos, (Minimap.PinType)g.Type, g.Name ?? "", true, g.Checked, 0L, default(Splatform.PlatformUserID));
                    if (d != null)
                    {
                        restored++;
                    }
                }
            }
            // Pins re-added through the minimap alone do not trigger a restyle; one restyle covers
            // all the other changes.
            if (removed > 0 || uncrossed > 0 || unerased > 0)
            {
                ClientPins.Restyle();
            }
        }

        /// <summary>
        /// Sets a record aside once it has been undone, rather than deleting it. It gets ".done" on the
        /// end, so it is out of "All()" but still there if someone wants to see what it was.
        /// </summary>
        internal static void Done(string path)
        {
            try
            {
                // File.Move throws if the ".done" name already exists, and the record then stays
                // in All().
                File.Move(path, path + ".done");
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Undid " + Path.GetFileName(path) + " but could not set it aside: " + ex.Message
                    + ". Move or delete it by hand, or it will be offered again.");
            }
        }

        /// <summary>
        /// Each invalid file-name character becomes '_', e.g. "a/b" becomes "a_b"; a null or empty
        /// name becomes "run".
        /// </summary>
        private static string Clean(string s)
        {
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            }
            return sb.Length == 0 ? "run" : sb.ToString();
        }
    }
}
