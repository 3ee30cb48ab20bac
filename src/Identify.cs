/*
 * Sorts the markers in the shared map by what they stand for, using the catalog's legend rows as
 * the reference list. Run walks every pin and counts it into exactly one bucket of a Result:
 * placed, corrected, known, matched, ambiguous or lost. With apply set, it also rewrites the pin's
 * source or kind. AskTheWorld then takes the pins that Run could not settle and asks the world
 * which location stands at each position. Describe turns a Result into report lines, and Orphans
 * handles auto pins whose source the catalog no longer names. JustCrossedOff keeps crossed-off
 * pins visible, and optionally pulsing, for a configured number of seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    internal static class Identify
    {
        /// <summary>
        /// Falls back to the Legacy table for a pin drawn with an icon that an older catalog used
        /// for a kind. It returns the current row whose prefab matches the legacy prefab. It
        /// returns null if the pin has no icon, if no legacy entry matches the kind and icon, or if
        /// that prefab has no row.
        /// </summary>
        private static Catalog.LegendRow Older(SharedPin pin, Category kind, List<Catalog.LegendRow> rows)
        {
            string icon = IconRegistry.Normalize(pin.Icon);
            if (icon == null)
            {
                return null;
            }
            foreach (WasDrawnAs was in Legacy)
            {
                if (was.Kind != kind || !IconRegistry.SameKey(icon, was.Icon))
                {
                    continue;
                }
                // If any current row of this kind already uses the icon, the icon has a
                // present-day meaning, so the legacy reading is dropped and null is returned.
                foreach (Catalog.LegendRow row in rows)
                {
                    if (row.Cat == kind && IconRegistry.SameKey(row.Icon, icon))
                    {
                        return null;
                    }
                }
                foreach (Catalog.LegendRow row in rows)
                {
                    if (row.Cat == kind && string.Equals(row.Prefab, was.Prefab, StringComparison.OrdinalIgnoreCase))
                    {
                        return row;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gives null for a null or empty source. Otherwise the legend map from Run wins, and
        /// Catalog.CategoryOf answers only for prefabs the map lacks.
        /// </summary>
        private static Category? Filed(string source, Dictionary<string, Category> byPrefab)
        {
            if (string.IsNullOrEmpty(source))
            {
                return null;
            }
            if (byPrefab.TryGetValue(source, out Category c))
            {
                return c;
            }
            return Catalog.CategoryOf(source);
        }

        /// <summary>
        /// Detects a pin whose icon puts it in a resource kind while its source is unknown or filed
        /// under a non-resource kind. Pins whose source is only a kind tag are never flagged.
        /// </summary>
        private static bool Mistaken(SharedPin pin, Dictionary<string, Category> byPrefab)
        {
            if (SharedPin.IsKindOnly(pin.Source))
            {
                return false;
            }
            Category? shown = ClientPins.KindOf(pin);
            if (!shown.HasValue || !Categories.IsResource(shown.Value))
            {
                return false;
            }
            Category? filed = Filed(pin.Source, byPrefab);
            return !filed.HasValue || !Categories.IsResource(filed.Value);
        }

        /// <summary>
        /// A missing key reads as 0 through TryGetValue, so the first call stores 1.
        /// </summary>
        private static void Count(Dictionary<string, int> into, string key)
        {
            into.TryGetValue(key, out int have);
            into[key] = have + 1;
        }

        /// <summary>
        /// Sorts a copy of the legend by prefab, ignoring case. This gives Candidates its order,
        /// and it decides which row wins in found[0] and in Run's byPrefab map.
        /// </summary>
        private static List<Catalog.LegendRow> Rows()
        {
            List<Catalog.LegendRow> rows = new List<Catalog.LegendRow>(Catalog.Legend());
            rows.Sort((a, b) => string.Compare(a.Prefab, b.Prefab, StringComparison.OrdinalIgnoreCase));
            return rows;
        }

        // A pin can match a row because the name agrees, because the icon
        // does, or because both do. When one row satisfies both it is the
        // pin.
        private static List<Catalog.LegendRow> Candidates(SharedPin pin, Category kind, List<Catalog.LegendRow> rows)
        {
            string icon = IconRegistry.Normalize(pin.Icon);
            List<Catalog.LegendRow> named = new List<Catalog.LegendRow>();
            List<Catalog.LegendRow> iconned = new List<Catalog.LegendRow>();
            foreach (Catalog.LegendRow row in rows)
            {
                if (row.Cat != kind)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(pin.Name) && string.Equals(row.Name, pin.Name, StringComparison.OrdinalIgnoreCase))
                {
                    named.Add(row);
                }
                if (icon != null && IconRegistry.SameKey(row.Icon, icon))
                {
                    iconned.Add(row);
                }
            }
            // Example: two rows share the pin's name, but only the second also has its icon. Then
            // both holds just that row, and the pin settles on it.
            if (named.Count > 0 && iconned.Count > 0)
            {
                List<Catalog.LegendRow> both = new List<Catalog.LegendRow>();
                foreach (Catalog.LegendRow row in named)
                {
                    if (iconned.Contains(row))
                    {
                        both.Add(row);
                    }
                }
                if (both.Count > 0)
                {
                    return both;
                }
            }
            // When no row agrees on both, name matches are preferred over icon matches, and an
            // empty list means neither matched.
            return named.Count > 0 ? named : iconned;
        }

        /// <summary>
        /// Returns true for zero or one row. Rows that differ only in prefab count as alike, so Run
        /// accepts the alphabetically first one.
        /// </summary>
        private static bool AllAlike(List<Catalog.LegendRow> rows)
        {
            for (int i = 1; i < rows.Count; i++)
            {
                if (!IconRegistry.SameKey(rows[i].Icon, rows[0].Icon) || !string.Equals(rows[i].Name, rows[0].Name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Orphans are auto pins whose source is neither empty, "Manual" nor "kind:", and which
        /// Catalog.CategoryOf no longer knows nor is an unlisted place the world holds. When both
        /// flags are set, strip wins over erase.
        /// </summary>
        internal static List<string> Orphans(bool erase, bool strip = false)
        {
            List<string> lines = new List<string>();
            // Grouping by source with an ordinal case-insensitive sorted map makes the report list
            // each source once, in alphabetical order.
            SortedDictionary<string, List<SharedPin>> bySource = new SortedDictionary<string, List<SharedPin>>(StringComparer.OrdinalIgnoreCase);
            foreach (SharedPin pin in ClientPins.All)
            {
                if (pin == null || !pin.Auto)
                {
                    continue;
                }
                string source = pin.Source ?? "";
                if (source.Length == 0 || source == "Manual" || source.StartsWith("kind:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Sources the catalog still names, or that the world holds as an unlisted place,
                // are not orphans.
                if (Catalog.CategoryOf(source) != null || Catalog.UnlistedPlace(source))
                {
                    continue;
                }
                if (!bySource.TryGetValue(source, out List<SharedPin> got))
                {
                    bySource[source] = got = new List<SharedPin>();
                }
                got.Add(pin);
            }
            if (bySource.Count == 0)
            {
                lines.Add("Every recorded marker on this map stands for something the catalog still names.");
                return lines;
            }
            Player me = Player.m_localPlayer;
            // Without a local player, distances are measured from the world origin.
            Vector3 here = me != null ? me.transform.position : Vector3.zero;
            int total = 0;
            foreach (KeyValuePair<string, List<SharedPin>> got in bySource)
            {
                total += got.Value.Count;
            }
            lines.Add(string.Format("{0} marker(s) stand for {1} thing(s) the catalog no longer names. ", total, bySource.Count)
                + "They keep their picture and belong to no kind, so the marker list has no row for them.");
            foreach (KeyValuePair<string, List<SharedPin>> got in bySource)
            {
                // For each source, keeps the pin closest to the player, so the report can print
                // its distance and x/z position.
                float nearest = float.MaxValue;
                Vector3 where = Vector3.zero;
                foreach (SharedPin pin in got.Value)
                {
                    float far = Geo.FlatDistance(pin.Pos, here);
                    if (far < nearest)
                    {
                        nearest = far;
                        where = pin.Pos;
                    }
                }
                lines.Add(string.Format("  {0} x{1} -- nearest {2} m away ", got.Key, got.Value.Count, Mathf.RoundToInt(nearest))
                    + string.Format("at {0}, {1}", Mathf.RoundToInt(where.x), Mathf.RoundToInt(where.z)));
            }
            if (!erase && !strip)
            {
                lines.Add("Forget what they claim to be and keep them with: tgm_identify orphans strip");
                lines.Add("Erase all of them with: tgm_identify orphans confirm");
                lines.Add("Or one kind at a time, which is the safer way through a long list: tgm_scrub <source> confirm");
                lines.Add("Keeping one instead means putting its line back in the Catalog section it came from, and taking its prefix out of Structures Exclude Prefixes.");
                return lines;
            }
            // Takes a map snapshot before either change, and both branches mention the saved file
            // when it has a name.
            string saved = MapBackup.Snapshot(PersonalMap.Label, "tgm_identify orphans", PersonalMap.Store.ToBytes());
            if (strip)
            {
                AdminUndo.Entry undo = new AdminUndo.Entry { Tool = "tgm_identify orphans strip" };
                int changed = 0;
                foreach (KeyValuePair<string, List<SharedPin>> got in bySource)
                {
                    foreach (SharedPin pin in got.Value)
                    {
                        // The old key is kept because clearing the source produces a new key.
                        // Rewrite needs the old one to find the pin.
                        PinKey was = pin.Key;
                        SharedPin now = pin.Clone();
                        now.Source = "";
                        // A pin whose key would become none without a source is left untouched.
                        if (now.Key.IsNone)
                        {
                            continue;
                        }
                        // The undo entry stores a copy of the pin before the change and the keys
                        // that were written, which tgm_undo can use to restore them.
                        undo.Erased.Add(pin.Clone());
                        if (ClientPins.Rewrite(was, now))
                        {
                            undo.Wrote.Add(now.Key);
                            changed++;
                        }
                    }
                }
                ClientPins.Restyle();
                string putBack = AdminUndo.Write(undo);
                lines.Add(string.Format("{0} marker(s) no longer claim to stand for anything. They keep their place and ", changed)
                    + "their picture, and tgm_identify can ask the world about them again.");
                if (!string.IsNullOrEmpty(putBack))
                {
                    lines.Add("Changed your mind: tgm_undo " + System.IO.Path.GetFileName(putBack) + " confirm");
                }
                if (!string.IsNullOrEmpty(saved))
                {
                    lines.Add("The map as it was is also in " + saved + ".");
                }
                TheGreatestMapMod.Log.LogWarning(string.Format(
                    "[TheGreatestMap] tgm_identify orphans strip: cleared {0} source(s) over {1} name(s).", changed, bySource.Count));
                return lines;
            }
            // The erase branch, reached only when strip is false, removes every grouped pin by
            // key. The message reports the grouped total.
            foreach (KeyValuePair<string, List<SharedPin>> got in bySource)
            {
                foreach (SharedPin pin in got.Value)
                {
                    ClientPins.RemoveStale(pin.Key);
                }
            }
            ClientPins.Restyle();
            lines.Add(string.Format("Erased all {0}. It carries to everyone at the next merge and does not come back.", total));
            if (!string.IsNullOrEmpty(saved))
            {
                lines.Add("The map as it was is in " + saved + " -- tgm_backups lists them, tgm_restore puts one back.");
            }
            TheGreatestMapMod.Log.LogWarning(string.Format(
                "[TheGreatestMap] tgm_identify orphans: erased {0} marker(s) over {1} unnamed source(s).", total, bySource.Count));
            return lines;
        }

        /// <summary>
        /// Classifies every pin once. When apply is false, it only counts. Corrected pins are
        /// rewritten only when strip is also set. Refiled pins stay counted as Known, and Unsettled
        /// collects the lost pins that had no match plus the ambiguous ones, for AskTheWorld.
        /// </summary>
        internal static Result Run(bool apply, bool strip = true)
        {
            Result r = new Result();
            List<Catalog.LegendRow> rows = Rows();
            Dictionary<string, Category> byPrefab = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
            foreach (Catalog.LegendRow row in rows)
            {
                // Trailing '*' is removed from prefab names so they match pin sources. When two
                // rows trim to the same prefab, the first in sorted order keeps its category.
                string prefab = row.Prefab.TrimEnd(new[] { '*' });
                if (!byPrefab.ContainsKey(prefab))
                {
                    byPrefab[prefab] = row.Cat;
                }
            }
            // Iterates over a copy of the pin list, so any change that Reidentify makes during
            // apply cannot disturb the loop.
            foreach (SharedPin pin in new List<SharedPin>(ClientPins.All))
            {
                if (pin.HandPlaced)
                {
                    r.Placed++;
                    continue;
                }
                if (!string.IsNullOrEmpty(pin.Source))
                {
                    // A mistaken pin loses its source. It keeps a bare kind tag when its icon
                    // gives a kind, and otherwise gets an empty source.
                    if (Mistaken(pin, byPrefab))
                    {
                        r.Corrected++;
                        Category? forgotten = ClientPins.KindOf(pin);
                        if (apply && strip)
                        {
                            ClientPins.Reidentify(pin, forgotten.HasValue ? SharedPin.KindOnly(forgotten.Value) : "");
                        }
                        continue;
                    }
                    r.Known++;
                    Category? attribution = Filed(pin.Source, byPrefab);
                    Category? iconKind = ClientPins.KindOf(pin);
                    // The source's category overrides the icon's category. The tally key reads
                    // "icon kind -> filed kind".
                    if (attribution.HasValue && iconKind.HasValue && attribution.Value != iconKind.Value)
                    {
                        r.Refiled++;
                        Count(r.RefiledAs, Categories.Label(iconKind.Value) + " -> " + Categories.Label(attribution.Value));
                        if (apply)
                        {
                            pin.SetKind(attribution.Value.ToString());
                            ClientPins.UpdateMarker(pin);
                        }
                    }
                    continue;
                }
                // From here on, pins have no source. Non-auto pins, and kinds that use no prefab
                // list, follow their kind and count as placed.
                if (!pin.Auto)
                {
                    r.Placed++;
                    continue;
                }
                Category? kind = ClientPins.KindOf(pin);
                if (!kind.HasValue)
                {
                    r.Lost++;
                    Count(r.LostBy, "no kind");
                    continue;
                }
                if (!Categories.UsesPrefabList(kind.Value))
                {
                    r.Placed++;
                    continue;
                }
                List<Catalog.LegendRow> found = Candidates(pin, kind.Value, rows);
                if (found.Count == 0)
                {
                    // The Legacy table is consulted only when neither name nor icon matches a
                    // current row.
                    Catalog.LegendRow was = Older(pin, kind.Value, rows);
                    if (was != null)
                    {
                        found.Add(was);
                    }
                }
                if (found.Count == 0)
                {
                    r.Lost++;
                    r.Unsettled.Add(pin);
                    Count(r.LostBy, Categories.Label(kind.Value) + " / " + (IconRegistry.Normalize(pin.Icon) ?? "no icon"));
                    continue;
                }
                // Several candidates are accepted only when they share the same icon and name.
                // Otherwise the pin is left for AskTheWorld.
                if (found.Count > 1 && !AllAlike(found))
                {
                    r.Ambiguous++;
                    r.Unsettled.Add(pin);
                    Count(r.LostBy, Categories.Label(kind.Value) + " / " + (IconRegistry.Normalize(pin.Icon) ?? "no icon") + " (several)");
                    continue;
                }
                Catalog.LegendRow row = found[0];
                r.Matched++;
                Count(r.ByType, row.Name + " (" + row.Prefab + ")");
                if (apply)
                {
                    ClientPins.Reidentify(pin, row.Prefab.TrimEnd(new[] { '*' }));
                }
            }
            // Restyle runs only when something was matched and written, not for corrections or
            // refiles alone.
            if (apply && r.Matched > 0)
            {
                ClientPins.Restyle();
            }
            return r;
        }

        /// <summary>
        /// Asks the world, by position, about unsettled pins that have no kind or a non-resource
        /// kind. Returns false when there is nothing to ask, and otherwise returns what
        /// LocationNames.Ask returns. The report is delivered from Ask's callback.
        /// </summary>
        internal static bool AskTheWorld(Result result, bool apply, Action<List<string>> report)
        {
            if (result == null || result.Unsettled.Count == 0)
            {
                return false;
            }
            List<SharedPin> pins = new List<SharedPin>();
            foreach (SharedPin pin in result.Unsettled)
            {
                Category? kind = ClientPins.KindOf(pin);
                if (!kind.HasValue || !Categories.IsResource(kind.Value))
                {
                    pins.Add(pin);
                }
            }
            if (pins.Count == 0)
            {
                return false;
            }
            List<Vector3> positions = new List<Vector3>(pins.Count);
            foreach (SharedPin pin in pins)
            {
                positions.Add(pin.Pos);
            }
            return LocationNames.Ask(positions, names =>
            {
                List<string> lines = new List<string>();
                Dictionary<string, int> by = new Dictionary<string, int>();
                int matched = 0;
                int noLocation = 0;
                // names is read by index in the same order as pins. Any extra entries on either
                // side are ignored.
                for (int i = 0; i < pins.Count && i < names.Count; i++)
                {
                    string name = names[i];
                    if (string.IsNullOrEmpty(name))
                    {
                        noLocation++;
                        continue;
                    }
                    // A location name without a catalog icon counts the same as no location.
                    if (string.IsNullOrEmpty(Catalog.IconFor(name)))
                    {
                        noLocation++;
                        continue;
                    }
                    matched++;
                    Count(by, Catalog.Prettify(name) + " (" + name + ")");
                    if (apply)
                    {
                        ClientPins.Reidentify(pins[i], name);
                    }
                }
                lines.Add(string.Format("The world named {0} of {1} the icons could not settle", matched, pins.Count)
                    + (noLocation > 0 ? string.Format("; {0} stand where it has no building on record.", noLocation) : "."));
                foreach (KeyValuePair<string, int> row in by)
                {
                    lines.Add(string.Format("  {0}: {1}", row.Key, row.Value));
                }
                if (!apply && matched > 0)
                {
                    lines.Add("Run tgm_identify apply to write these too.");
                }
                if (apply && matched > 0)
                {
                    ClientPins.Restyle();
                }
                report(lines);
            });
        }

        /// <summary>
        /// Builds the report for a Result. applied switches the wording between what was done and
        /// what would be done. Breakdown lines follow the totals.
        /// </summary>
        internal static List<string> Describe(Result r, bool applied)
        {
            List<string> lines = new List<string>
            {
                string.Format("{0} marker(s) {1} what they are; ", r.Matched, applied ? "now know" : "could be told")
                    + string.Format("{0} already did, {1} follow their kind and need no telling.", r.Known, r.Placed)
            };
            if (r.Corrected > 0)
            {
                lines.Add(string.Format("{0} had been told they were a building they merely stand in; ", r.Corrected) + (applied ? "forgotten." : "run apply to forget it."));
            }
            if (r.Refiled > 0)
            {
                lines.Add(string.Format("{0} {1} under the kind the catalog uses now:", r.Refiled, applied ? "were refiled" : "would be refiled"));
                foreach (KeyValuePair<string, int> row in r.RefiledAs)
                {
                    lines.Add(string.Format("  {0}: {1}", row.Key, row.Value));
                }
            }
            if (r.Ambiguous > 0)
            {
                lines.Add(string.Format("{0} could be several different things and were left alone.", r.Ambiguous));
            }
            if (r.Lost > 0)
            {
                lines.Add(string.Format("{0} match nothing in the catalog and keep the icon they were drawn with.", r.Lost));
            }
            foreach (KeyValuePair<string, int> row in r.ByType)
            {
                lines.Add(string.Format("  {0}: {1}", row.Key, row.Value));
            }
            foreach (KeyValuePair<string, int> row in r.LostBy)
            {
                lines.Add(string.Format("  unmatched, {0}: {1}", row.Key, row.Value));
            }
            return lines;
        }

        /// <summary>
        /// Pairs a kind and an icon that old markers were drawn with, with the prefab they stood
        /// for. Only Older reads this table.
        /// </summary>
        private static readonly WasDrawnAs[] Legacy =
        {
            new WasDrawnAs { Kind = Category.Dungeon, Icon = "CryptKey", Prefab = "SunkenCrypt4" },
            new WasDrawnAs { Kind = Category.Dungeon, Icon = "TrophyUlv", Prefab = "MountainCave02" },
        };

        /// <summary>
        /// Run increments exactly one of Known, Matched, Ambiguous, Lost, Placed or Corrected for
        /// each pin. Refiled counts a subset of Known.
        /// </summary>
        internal sealed class Result
        {
            internal int Known;
            internal int Matched;
            internal int Ambiguous;
            internal int Lost;
            internal int Placed;
            internal int Corrected;
            internal int Refiled;
            internal readonly Dictionary<string, int> RefiledAs = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> ByType = new Dictionary<string, int>();
            internal readonly Dictionary<string, int> LostBy = new Dictionary<string, int>();
            internal readonly List<SharedPin> Unsettled = new List<SharedPin>();
        }
        private sealed class WasDrawnAs
        {
            internal Category Kind;
            internal string Icon;
            internal string Prefab;
        }
    }

    /// <summary>
    /// Maps each crossed-off pin key to the unscaled time its reveal ends, and restyles pins when
    /// reveals start or lapse.
    /// </summary>
    internal static class JustCrossedOff
    {
        private static readonly Dictionary<PinKey, float> _until = new Dictionary<PinKey, float>();
        private static readonly List<PinKey> _lapsed = new List<PinKey>();

        /// <summary>
        /// A missing config entry means 0 seconds, which turns reveals off.
        /// </summary>
        private static float Seconds => TgmConfig.RevealCrossedOff != null ? TgmConfig.RevealCrossedOff.Value : 0f;
        /// <summary>
        /// A missing config entry leaves pulsing on.
        /// </summary>
        private static bool Pulsing => TgmConfig.PulseCrossedOff == null || TgmConfig.PulseCrossedOff.Value;

        internal static void Reset()
        {
            _until.Clear();
        }

        /// <summary>
        /// Adding a key again restarts its timer. A none key, or a non-positive duration, is
        /// ignored.
        /// </summary>
        internal static void Add(PinKey id)
        {
            float seconds = Seconds;
            if (id.IsNone || seconds <= 0f)
            {
                return;
            }
            _until[id] = Time.unscaledTime + seconds;
            ClientPins.Restyle();
        }

        /// <summary>
        /// Expired entries still in the map are treated as not held, even before Paint removes
        /// them.
        /// </summary>
        internal static bool Holds(PinKey id)
        {
            return _until.Count > 0 && _until.TryGetValue(id, out float until) && Time.unscaledTime < until;
        }

        /// <summary>
        /// Drops lapsed entries and restyles once if any were dropped. While pulsing, it then sets
        /// the scale of each still-held pin's active UI element from ClientPins.ScaleOf.
        /// </summary>
        internal static void Paint()
        {
            if (_until.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Lapsed keys are gathered first because the dictionary cannot be changed while it is
            // being enumerated. The list is reused between calls.
            _lapsed.Clear();
            foreach (KeyValuePair<PinKey, float> held in _until)
            {
                if (now >= held.Value)
                {
                    _lapsed.Add(held.Key);
                }
            }
            if (_lapsed.Count > 0)
            {
                foreach (PinKey key in _lapsed)
                {
                    _until.Remove(key);
                }
                ClientPins.Restyle();
                if (_until.Count == 0)
                {
                    return;
                }
            }
            if (!Pulsing)
            {
                return;
            }
            foreach (KeyValuePair<PinKey, float> held in _until)
            {
                Minimap.PinData data = ClientPins.PinDataFor(held.Key);
                if (data == null || data.m_uiElement == null || !data.m_uiElement.gameObject.activeSelf)
                {
                    continue;
                }
                if (ClientPins.TryGet(held.Key, out SharedPin pin))
                {
                    float scale = ClientPins.ScaleOf(pin);
                    data.m_uiElement.localScale = new Vector3(scale, scale, 1f);
                }
            }
        }

        /// <summary>
        /// Returns 1 for pins that are not held or not pulsing. Held pins oscillate between 1 and
        /// 1.45 with a period of about 1.5 seconds (2 / 1.33).
        /// </summary>
        internal static float Grow(PinKey id)
        {
            if (_until.Count == 0)
            {
                return 1f;
            }
            if (!Pulsing || !Holds(id))
            {
                return 1f;
            }
            // Example: when the sine is 1, phase is 1 and the result is 1.45. When the sine is 0,
            // phase is 0.5 and the result is 1.225.
            float phase = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 1.33f) + 1f) * 0.5f;
            float peak = 0.45f;
            return 1f + (peak * phase);
        }
    }
}
