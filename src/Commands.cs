/*
 * Registers the plug-in's console commands and turns each command's typed words into a call on the
 * code that does the work, returning the lines to print back. Each handler gets the words after
 * the command name as a list it may change. Small helpers peel flags such as apply, plants, all
 * and a trailing confirm off that list, so what remains is the free argument, often joined back
 * into one string. Commands that change the map first take a snapshot through MapBackup and name
 * its file, so tgm_backups and tgm_restore can find it. Words that do not parse return a message
 * and change nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// The console commands the messages tell the player to type. Each hands its words to the
    /// code that does the work and prints that code's lines back to the console.
    /// </summary>
    internal static class Commands
    {
        internal static void Register()
        {
            // Each Add creates one console command, bound to its help text and to the handler that
            // turns the words into lines.
            Add("tgm_adopt", "[apply] [plants] [metres] -- turn the pins you placed by hand into recorded markers", Adopt);
            Add("tgm_survey", "[apply] [all] [how many at most] [kind, kind...] -- write markers for what the world holds; "
                + "tgm_survey places [word] lists the places the world generator put down", Survey);
            Add("tgm_identify", "[apply] | orphans [strip|confirm] -- tell the markers what they stand for", Identify);
            Add("tgm_scrub", "<source> confirm -- erase the markers of one source the catalog no longer names", Scrub);
            Add("tgm_undo", "[file] confirm -- take back what an admin tool did; alone, lists what can be", Undo);
            Add("tgm_backups", "-- list the copies of the map taken before each change", Backups);
            Add("tgm_restore", "[file] -- put a copy of the map back; alone, the newest of this map", Restore);
            Add("tgm_rediscover", "[x z [location]] -- list the places a stone marks, or put one's pin back", Rediscover);
            Add("tgm_status", "-- what the map is doing", Status);
            Add("tgm_show", "-- put back everything the switches hide", Show);
            Add("tgm_find", "[pictures] [words] -- show only the markers the words match, as the find box does", Find);
            Add("tgm_clearlocal", "-- take this mod's pins that have no record behind them off the map", ClearLocal);
        }

        private static void Add(string name, string help, Func<List<string>, List<string>> run)
        {
            // The console's arguments hold the command name at index 0. It is dropped so handlers
            // see only the words typed after it, and every returned line is printed, in order, to
            // the console that ran the command.
            new Terminal.ConsoleCommand(name, help, args =>
            {
                var words = new List<string>(args.Args);
                words.RemoveAt(0);
                foreach (string line in run(words))
                {
                    args.Context.AddString(line);
                }
            });
        }

        /// <summary>
        /// Returns a fresh list so callers can append lines to it before handing it back.
        /// </summary>
        private static List<string> Say(params string[] lines) => new List<string>(lines);

        // A trailing "confirm" taken off the words.
        private static bool Confirmed(List<string> words)
        {
            // Only the last word counts, compared case-insensitively, so "tgm_undo confirm x"
            // keeps confirm as part of the name and returns false. Removing the word changes the
            // caller's list, so a later join no longer holds it.
            bool yes = words.Count > 0 && words[words.Count - 1].Equals("confirm", StringComparison.OrdinalIgnoreCase);
            if (yes) words.RemoveAt(words.Count - 1);
            return yes;
        }

        /// <summary>
        /// Every copy of the flag is removed wherever it stands, case-insensitively. For example,
        /// "apply foo APPLY" leaves ["foo"] and returns true.
        /// </summary>
        private static bool Take(List<string> words, string word) =>
            words.RemoveAll(w => w.Equals(word, StringComparison.OrdinalIgnoreCase)) > 0;

        /// <summary>
        /// The invariant culture makes "2.5" read as 2.5 whatever the machine's locale;
        /// NumberStyles.Float also allows a sign and an exponent.
        /// </summary>
        private static bool Number(string word, out float value) =>
            float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static List<string> Adopt(List<string> words)
        {
            // Flags are taken out first, from any position. At most one word may remain, and it
            // must be the reach: "apply 30" gives reach 30, while "apply 30 40" or "apply far" is
            // refused.
            bool apply = Take(words, "apply"), plants = Take(words, "plants");
            float reach = Admin.DefaultReach;
            // When more than one word is left, the parse never runs. A failed parse overwrites
            // reach, but the refusal returns before reach is used, so with no word left reach
            // keeps Admin.DefaultReach.
            if (words.Count > 1 || (words.Count == 1 && !Number(words[0], out reach)))
            {
                return Say("tgm_adopt takes apply, plants and how many metres to look around each pin, not \""
                    + string.Join(" ", words) + "\". Nothing was done.");
            }
            return Admin.Adopt(reach, apply, plants);
        }

        private static List<string> Survey(List<string> words)
        {
            // "places" counts only as the first word. Everything after it becomes one filter
            // string and no flags are taken from it, so "tgm_survey places apply" searches for
            // "apply".
            if (words.Count > 0 && words[0].Equals("places", StringComparison.OrdinalIgnoreCase))
            {
                return Admin.Locations(string.Join(" ", words.GetRange(1, words.Count - 1)));
            }
            bool apply = Take(words, "apply"), everywhere = Take(words, "all");
            int cap = Admin.DefaultCap;
            // The first word that parses as a whole number becomes the cap, and the other words
            // stay to be joined into the kind list. With "apply 50 a, b", cap is 50 and "a, b"
            // goes to TryKinds. A second number is left among the kinds.
            int at = words.FindIndex(w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out int _));
            if (at >= 0)
            {
                // This cannot throw, because the same word just passed TryParse with the same
                // integer style and culture.
                cap = int.Parse(words[at], CultureInfo.InvariantCulture);
                words.RemoveAt(at);
            }
            if (!Admin.TryKinds(string.Join(" ", words), out HashSet<Category> kinds, out string bad))
            {
                var names = new List<string>();
                // The refusal lists the label of every category in Categories.All, so the player
                // can see the names that are accepted.
                foreach (Category c in Categories.All) names.Add(Categories.Label(c));
                return Say("There is no kind called \"" + bad + "\", so nothing was surveyed. The kinds, comma separated: "
                    + string.Join(", ", names) + ".");
            }
            return Admin.Survey(everywhere, cap, apply, kinds);
        }

        private static List<string> Identify(List<string> words)
        {
            if (words.Count > 0 && words[0].Equals("orphans", StringComparison.OrdinalIgnoreCase))
            {
                // The orphans branch accepts exactly one or two words. One word gives how as an
                // empty string; two words give the second word lowercased; three or more give
                // null. Null or an unknown second word matches none of the cases below and falls
                // through to the usage message.
                string how = words.Count == 2 ? words[1].ToLowerInvariant() : words.Count == 1 ? "" : null;
                if (how == "") return TheGreatestMap.Identify.Orphans(false);
                if (how == "strip") return TheGreatestMap.Identify.Orphans(false, true);
                if (how == "confirm") return TheGreatestMap.Identify.Orphans(true);
            }
            else
            {
                // Here apply may stand anywhere. Any other word left over skips the run and
                // reaches the usage message.
                bool apply = Take(words, "apply");
                if (words.Count == 0)
                {
                    // The snapshot is taken before Run, so it holds the map as it was. Without
                    // apply nothing is written and saved stays null.
                    string saved = apply ? MapBackup.Snapshot(PersonalMap.Label, "tgm_identify", PersonalMap.Store.ToBytes()) : null;
                    TheGreatestMap.Identify.Result r = TheGreatestMap.Identify.Run(apply);
                    List<string> lines = TheGreatestMap.Identify.Describe(r, apply);
                    if (saved != null) lines.Add("The map as it was is in " + Path.GetFileName(saved) + "; tgm_restore puts it back.");
                    // Where the world is here the answer comes at once and joins these lines; from a
                    // server it comes later, straight to the console.
                    bool said = false;
                    TheGreatestMap.Identify.AskTheWorld(r, apply, answer =>
                    {
                        // When a late answer arrives and no console exists, the answer is not
                        // shown anywhere.
                        if (!said) lines.AddRange(answer);
                        else if (Console.instance != null) foreach (string line in answer) Console.instance.AddString(line);
                    });
                    // Setting said after the call marks the list as handed back. From then on the
                    // callback writes to the console instead of to a list that has already been
                    // printed.
                    said = true;
                    return lines;
                }
            }
            return Say("tgm_identify takes apply, orphans, orphans strip or orphans confirm, not \"" + string.Join(" ", words)
                + "\". Nothing was changed.");
        }

        // One unnamed source's markers, erased as tgm_identify orphans confirm erases them all.
        private static List<string> Scrub(List<string> words)
        {
            // Confirm must be the last word. Everything before it, joined with spaces, is the
            // source name, so "tgm_scrub Old Camp confirm" names "Old Camp".
            bool confirm = Confirmed(words);
            string source = string.Join(" ", words);
            if (source.Length == 0) return Say("Name the source: tgm_scrub <source> confirm. tgm_identify orphans lists them.");
            // Sources the catalog still knows, unlisted places, "Manual" and any "kind:" source
            // are refused, so only names the catalog no longer holds can be erased. The "Manual"
            // test is case-sensitive, while the "kind:" prefix test is not.
            if (Catalog.CategoryOf(source) != null || Catalog.UnlistedPlace(source) || source == "Manual" || source.StartsWith("kind:", StringComparison.OrdinalIgnoreCase))
            {
                return Say("The catalog still names " + source + ", so its markers are not orphans; nothing was erased.");
            }
            var pins = new List<SharedPin>();
            foreach (SharedPin pin in ClientPins.All)
            {
                // Only automatic pins whose source matches case-insensitively are gathered; null
                // entries are skipped.
                if (pin != null && pin.Auto && string.Equals(pin.Source, source, StringComparison.OrdinalIgnoreCase)) pins.Add(pin);
            }
            if (pins.Count == 0) return Say("No recorded marker stands for " + source + ". tgm_identify orphans lists the ones that do.");
            // Without confirm the command only counts the markers and prints the exact command to
            // run, so the first call changes nothing.
            if (!confirm) return Say(pins.Count + " marker(s) stand for " + source + ". Erase them with: tgm_scrub " + source + " confirm");
            // The snapshot comes before any removal, so the backup still holds every marker that
            // is about to go.
            string saved = MapBackup.Snapshot(PersonalMap.Label, "tgm_scrub", PersonalMap.Store.ToBytes());
            foreach (SharedPin pin in pins) ClientPins.RemoveStale(pin.Key);
            // Restyle runs once for the whole batch, after all the removals by key.
            ClientPins.Restyle();
            TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] tgm_scrub: erased " + pins.Count + " marker(s) of " + source + ".");
            List<string> lines = Say("Erased all " + pins.Count + " of " + source + ". It carries to everyone at the next merge and does not come back.");
            if (saved != null) lines.Add("The map as it was is in " + saved + " -- tgm_backups lists them, tgm_restore puts one back.");
            return lines;
        }

        private static List<string> Undo(List<string> words)
        {
            // Confirm is taken off first, so "tgm_undo confirm" leaves an empty name, which picks
            // the newest run. A bare "tgm_undo" lists the runs instead.
            bool confirm = Confirmed(words);
            string name = string.Join(" ", words);
            List<string> all = AdminUndo.All();
            if (name.Length == 0 && !confirm)
            {
                if (all.Count == 0) return Say("Nothing to undo: no admin tool has written anything down.");
                List<string> lines = Say(all.Count + " run(s) can be taken back, newest first:");
                foreach (string path in all) lines.Add("  " + Path.GetFileName(path) + " -- " + Summary(AdminUndo.Read(path)));
                lines.Add("Take one back with: tgm_undo <file> confirm   (or tgm_undo confirm for the most recent)");
                return lines;
            }
            // With no name, the first record, which is the newest, is chosen; otherwise the file
            // name must match exactly, ignoring case. An empty name with no records searches for
            // "" and finds nothing, which leads to the message below.
            string found = name.Length == 0 && all.Count > 0 ? all[0]
                : all.Find(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return Say(name.Length == 0 ? "Nothing to undo: no admin tool has written anything down."
                    : "No undo record called \"" + name + "\", so nothing was taken back. tgm_undo lists them.");
            }
            AdminUndo.Entry entry = AdminUndo.Read(found);
            // A record found without confirm only describes itself and prints the command that
            // takes it back.
            if (!confirm) return Say(Path.GetFileName(found) + " -- " + Summary(entry), "Take it back with: tgm_undo " + Path.GetFileName(found) + " confirm");
            AdminUndo.Apply(entry, out int removed, out int restored, out int uncrossed, out int unerased);
            // Done is reached only if Apply returns normally, after the four counts are filled in.
            AdminUndo.Done(found);
            return Say("Took back " + entry.Tool + " of " + entry.When + ": " + removed + " marker(s) lifted, " + restored
                + " pin(s) put back, " + uncrossed + " uncrossed, " + unerased + " erased marker(s) restored.");
        }

        /// <summary>
        /// Each count is the size of one of the record's lists, giving text such as "t at w: 3
        /// marker(s) written, 0 pin(s) removed, 1 crossed off, 0 erased".
        /// </summary>
        private static string Summary(AdminUndo.Entry e) =>
            e.Tool + " at " + e.When + ": " + e.Wrote.Count + " marker(s) written, " + e.Removed.Count + " pin(s) removed, "
            + e.Crossed.Count + " crossed off, " + e.Erased.Count + " erased";

        private static List<string> Backups(List<string> words)
        {
            List<string> all = MapBackup.All();
            if (all.Count == 0) return Say("No copy of the map has been taken yet.");
            List<string> lines = Say(all.Count + " copies of the map, newest first:");
            foreach (string path in all)
            {
                // Sizes use the invariant group separator and times are the files' local
                // last-write times, so the listing reads the same on any locale.
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  {0}  {1:n0} bytes, {2:yyyy-MM-dd HH:mm:ss}",
                    Path.GetFileName(path), new FileInfo(path).Length, File.GetLastWriteTime(path)));
            }
            lines.Add("Put one back with: tgm_restore <file>   (or tgm_restore for the newest of this map)");
            return lines;
        }

        // A copy from the backups put back as the personal map; the map as it is is copied aside first.
        private static List<string> Restore(List<string> words)
        {
            // Nothing is read or written until the personal map has loaded.
            if (!PersonalMap.Loaded) return Say("Your map has not finished loading, so nothing was put back.");
            string name = string.Join(" ", words);
            // Label must end in ".pins". Cutting those five characters and adding a dot gives the
            // start of this map's backup names: "world.pins" gives "world.", and the dot keeps
            // "world2." from matching.
            string mine = PersonalMap.Label.Substring(0, PersonalMap.Label.Length - ".pins".Length) + ".";
            // With no name, the first file with this map's prefix is chosen, the newest in the
            // order tgm_backups shows. With a name, the file name must match exactly and may
            // belong to any map.
            string found = MapBackup.All().Find(p => name.Length == 0
                ? Path.GetFileName(p).StartsWith(mine, StringComparison.OrdinalIgnoreCase)
                : string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return Say((name.Length == 0 ? "No copy of this map has been taken" : "No copy called \"" + name + "\"")
                    + ", so nothing was put back. tgm_backups lists them.");
            }
            MapStore back;
            // A file that cannot be read or parsed ends the command before the current map is
            // copied aside or touched.
            try { back = MapStore.FromBytes(File.ReadAllBytes(found)); }
            catch (Exception e) { return Say(Path.GetFileName(found) + " could not be read (" + e.Message + "), so nothing was put back."); }
            string saved = MapBackup.Snapshot(PersonalMap.Label, "tgm_restore", PersonalMap.Store.ToBytes());
            // Made as edits, erasures and markers written now, so they go to the server as any edit does
            // and the world's map does not hand the old ones back at the next sync.
            MapStore map = PersonalMap.Store;
            // The keys are copied before the loop because Delete changes the dictionary being
            // walked. Pins missing from the copy are deleted and every pin of the copy is
            // upserted, so the store ends up holding exactly the copy's pins.
            foreach (PinKey key in new List<PinKey>(map.Pins.Keys)) if (!back.Pins.ContainsKey(key)) map.Delete(key, out SharedPin _, false);
            foreach (SharedPin pin in back.Pins.Values) map.Upsert(pin);
            // Suppressions are replaced as a whole, and OnSuppressed is invoked by hand because
            // clearing and refilling the list raises nothing on its own.
            map.Suppressions.Clear();
            map.Suppressions.AddRange(back.Suppressions);
            map.OnSuppressed?.Invoke();
            // The pins are rebuilt last, so the map shows the store's final state.
            ClientPins.RebuildPins();
            List<string> lines = Say("Put back " + Path.GetFileName(found) + ": " + map.Pins.Count + " marker(s).");
            if (saved != null) lines.Add("The map as it was a moment ago is in " + Path.GetFileName(saved) + ".");
            return lines;
        }

        private static List<string> Rediscover(List<string> words)
        {
            if (words.Count == 0) return TheGreatestMap.Rediscover.Report();
            // x and z must be the first two words, read with the invariant culture, and any words
            // after them join into the location name. "120.5 -340 Old Camp" gives x 120.5, z -340
            // and "Old Camp".
            if (words.Count < 2 || !Number(words[0], out float x) || !Number(words[1], out float z))
            {
                return Say("tgm_rediscover takes two numbers, x and z, and maybe a location, not \"" + string.Join(" ", words)
                    + "\". Nothing was put on the map.");
            }
            // Height is set to 0, since only the flat position is typed.
            return Say(TheGreatestMap.Rediscover.Put(new Vector3(x, 0f, z), words.Count > 2 ? string.Join(" ", words.GetRange(2, words.Count - 2)) : null));
        }

        private static List<string> Status(List<string> words)
        {
            // One report is gathered per part of the mod, in a fixed order. Say wraps the first
            // report so the others can be appended.
            List<string> lines = Say(Thinning.Describe());
            lines.AddRange(Transports.Describe());
            lines.AddRange(MapPaint.Describe());
            lines.AddRange(MapHighRes.Describe());
            lines.Add("ship gate: " + Underway.Describe());
            lines.AddRange(Landmarks.Describe(Player.m_localPlayer, GameCamera.instance));
            lines.Add("map controls: " + VanillaPins.StripReport(Minimap.instance));
            lines.Add("sharing your map: " + PersonalMap.Store.CheckParcels());
            return lines;
        }

        private static List<string> Show(List<string> words)
        {
            // Every switch is turned on before Restyle, so the markers are redrawn with nothing
            // hidden. An empty Counts string picks the shorter reply.
            TgmConfig.ShowEverything();
            ClientPins.Restyle();
            string counts = PutBack.Counts();
            return Say("Everything is shown again" + (counts.Length > 0 ? ": " + counts + " had been hidden." : "."));
        }

        private static List<string> Find(List<string> words)
        {
            // "pictures" counts only as the first word; the remaining words are the search text.
            bool pictures = words.Count > 0 && words[0].Equals("pictures", StringComparison.OrdinalIgnoreCase);
            if (pictures) words.RemoveAt(0);
            string text = string.Join(" ", words);
            List<string> lines = Say(Focus.Search(text));
            if (pictures)
            {
                var keys = new List<string>();
                // Each icon is kept once, in the order Types returns them, so types that share an
                // icon show a single picture.
                foreach (Focus.TypeCount type in Focus.Types(text)) if (!keys.Contains(type.Icon)) keys.Add(type.Icon);
                lines.Add(PicturePanel.Show(text, keys) + " picture(s) shown; Esc closes them.");
            }
            return lines;
        }

        private static List<string> ClearLocal(List<string> words)
        {
            // The stray count is taken before DropProfileLeftovers is called; the second count is
            // discarded.
            ClientPins.StrayPins(out int stray, out int _);
            ClientPins.DropProfileLeftovers(Minimap.instance);
            return Say(stray == 0 ? "No pin of this mod's is on the map without a record."
                : "Took " + stray + " pin(s) of this mod's with no record behind them off the map.");
        }
    }
}
