using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// The admin tools that work on the whole map: adopting what was marked by hand as
    /// recorded markers, surveying the world for markers to write, and listing the places
    /// the world generator put down.
    /// </summary>
    internal static class Admin
    {
        // Metres around a hand-placed pin within which the tools look for what it was placed for.
        internal const float DefaultReach = 20f;

        internal const int DefaultCap = 1000;

        // How many lines of a long list are shown in the report. The rest are in the log, with
        // nothing missing.
        private const int Shown = 40;

        // What a hand-placed pin is matched against, in this order. A campfire-shaped pin near
        // nothing but a camp is not a campfire, so fire is last; and missing a real location
        // looks more like a mistake than leaving a plant alone does.
        private static readonly Dictionary<Meant, Sort[]> Order = new Dictionary<Meant, Sort[]>
        {
            { Meant.Place, new[] { Sort.Place, Sort.Weak, Sort.Resource, Sort.Fire, Sort.Plant } },
            { Meant.Resource, new[] { Sort.Resource, Sort.Place, Sort.Weak, Sort.Fire, Sort.Plant } },
            { Meant.Fire, new[] { Sort.Fire, Sort.Place, Sort.Weak, Sort.Resource, Sort.Plant } },
            { Meant.Unknown, new[] { Sort.Place, Sort.Resource, Sort.Weak, Sort.Fire, Sort.Plant } },
        };

        /// <summary>
        /// What a pin's picture says it was placed for. Unknown when the picture is not one this
        /// reads, or when the type is not in the legend.
        /// </summary>
        private enum Meant
        {
            Unknown,
            Place,
            Resource,
            Fire,
        }

        /// <summary>
        /// The classes a pin's candidates are ranked by. Weak covers structures and any kind
        /// ClassOf does not place elsewhere that is not grown.
        /// </summary>
        private enum Sort
        {
            Place,
            Weak,
            Resource,
            Fire,
            Plant,
        }

        // What a player's click means, for the pictures that are not one of our own.
        private static readonly Dictionary<string, Meant> Pictures = new Dictionary<string, Meant>(StringComparer.OrdinalIgnoreCase)
        {
            { "mapicon_fire", Meant.Fire },
            { "mapicon_house", Meant.Place },
            { "mapicon_hammer", Meant.Place },
            { "mapicon_pin", Meant.Resource },
        };

        /// <summary>
        /// Turns hand-placed pins into recorded markers. `reach` is the radius in metres searched
        /// around each pin. With apply false nothing changes and the report says what would happen.
        /// `plants` lets a plant be chosen as a pin's match.
        /// </summary>
        internal static List<string> Adopt(float reach, bool apply, bool plants)
        {
            var lines = new List<string>();
            Minimap map = Minimap.instance;
            if (map == null)
            {
                lines.Add("The map is not up yet.");
                return lines;
            }

            // Taken before anything is adopted, so none of this run's own work is in it.
            var hand = new List<Minimap.PinData>();
            // Copied out here, so the RemovePin calls below happen while walking `hand`, not the
            // map's own collection.
            foreach (Minimap.PinData pin in Access.Pins(map))
            {
                // Skipped: pins not saved with the map, pins drawn by this mod, custom types, and
                // any type a player cannot place.
                if (pin == null || !pin.m_save || ClientPins.IsOurs(pin) || PinTypes.IsCustom((int)pin.m_type)
                    || !PinTypes.IsPlayerPlaceable((int)pin.m_type))
                {
                    continue;
                }
                hand.Add(pin);
            }

            if (hand.Count == 0)
            {
                lines.Add("No markers placed by hand on this map. The ones this mod drew are not "
                    + "touched.");
                return lines;
            }
            // Checked after the count, so a map with no hand-placed pins says so even on a client
            // without the world.
            if (!LocationNames.HaveWorld)
            {
                lines.Add(hand.Count + " marker(s) placed by hand, and no way to look any of them up: this "
                    + "client is not where the world is. Run it in single player, on a world you are "
                    + "hosting, or from the server's own console.");
                return lines;
            }

            var journal = new AdminUndo.Entry { Tool = "tgm_adopt" };
            // Taken before anything changes, and only when something will change; a dry run keeps
            // no snapshot.
            string snapshot = apply ? MapBackup.Snapshot(PersonalMap.Label, "tgm_adopt", PersonalMap.Store.ToBytes()) : null;

            Dictionary<int, Meant> meanings = PinMeanings(map, out Dictionary<int, string> pictures);
            Dictionary<string, string> hints = Hints();

            // One roll call for every pin, and then every pin is worked out against it in memory.
            List<LocationNames.Placed> places = LocationNames.Snapshot();

            var written = new List<Written>();
            var byWord = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byType = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var kindsOff = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var unmatched = new List<string>();
            var hintKept = new List<string>();
            var bare = new List<string>();
            var grown = new List<string>();
            var renamed = new List<string>();
            int convert = 0, marked = 0, erased = 0, off = 0, refused = 0, crossed = 0, alreadyDone = 0;

            foreach (Minimap.PinData pin in hand)
            {
                Meant meant = Meaning(meanings, (int)pin.m_type);
                // Counted for every hand-placed pin, including the ones a hint keeps.
                Count(byType, Picture(pictures, (int)pin.m_type) + ", taken to mean " + Says(meant));
                string typed = (pin.m_name ?? "").Trim();
                string hint = Hint(hints, typed);

                // These pins are kept out of every verdict count. They were already counted in
                // `byType` above.
                if (IsNever(hint))
                {
                    hintKept.Add("  " + Where(pin));
                    continue;
                }

                Sort[] order = Order[meant];
                // `nearest` is the nearest thing the catalog knows, whatever its name. It is kept
                // only to explain a rejection when the typed name matched nothing. `pick` is
                // the find chosen.
                Found pick = null, nearest = null; string nearestPrefab = null;
                Found plant = null;
                float pickMetres = 0f, nearestMetres = 0f, plantMetres = 0f;
                int bestRank = int.MaxValue;

                foreach (LocationNames.Standing standing in LocationNames.WhatStandsAt(pin.m_pos, reach, places))
                {
                    if (!Classify(standing, out Found f))
                    {
                        continue;
                    }
                    float metres = Geo.FlatDistance(standing.Pos, pin.m_pos);

                    // The one nearest the pin is the error to show when its name was read as
                    // something the pin does not point at.
                    if (nearest == null || metres < nearestMetres)
                    {
                        nearest = f; nearestPrefab = standing.Prefab; nearestMetres = metres;
                    }

                    if (hint != null)
                    {
                        if (!Matches(hint, standing.Prefab, f))
                        {
                            continue;
                        }
                    }
                    else if (typed.Length > 0 && !Agrees(typed, standing.Prefab, f))
                    {
                        continue;
                    }

                    // This is reached only after the hint or typed name has agreed. `plant`
                    // therefore holds only plants that would have matched.
                    Sort cls = ClassOf(f.Cat);

                    // A plant is not a place. A pin that simply fell on a tree is left alone
                    // unless the run asked otherwise.
                    if (cls == Sort.Plant && !plants)
                    {
                        if (plant == null || metres < plantMetres)
                        {
                            plant = f; plantMetres = metres;
                        }
                        continue;
                    }

                    // Every order lists all five classes, so the rank is 0 to 4 and never -1. For
                    // example, for a fire pin with a campfire at 15 m and a dungeon at 5 m, the
                    // campfire (rank 0) is picked.
                    int rank = Array.IndexOf(order, cls);

                    // Closer wins inside a class. Across classes, a nearer thing of a poorer
                    // kind does not beat a farther one of the right kind.
                    if (pick == null || rank < bestRank || (rank == bestRank && metres < pickMetres))
                    {
                        pick = f;
                        bestRank = rank;
                        pickMetres = metres;
                    }
                }

                // The reason reported is the first that applies: only plants, then a hint with no
                // match, then a name the nearest thing contradicts, then a name with nothing near,
                // and last a bare pin with nothing near.
                if (pick == null)
                {
                    if (plant != null)
                    {
                        grown.Add(string.Format("  {0} -- nothing but {1} within {2:0} m",
                            Where(pin), plant.Name, reach));
                    }
                    else if (hint != null)
                    {
                        unmatched.Add(string.Format("  {0} -- nothing matching \"{1}\" within {2:0} m",
                            Where(pin), hint, reach));
                    }
                    else if (typed.Length > 0 && nearest != null)
                    {
                        unmatched.Add("  " + Where(pin) + " -- nearest is " + nearest.Name + " (" + nearestPrefab
                            + ") " + string.Format("at {0:0} m, which does not match the name", nearestMetres));
                    }
                    else if (typed.Length > 0)
                    {
                        unmatched.Add(string.Format("  {0} -- nothing at all within {1:0} m",
                            Where(pin), reach));
                    }
                    else
                    {
                        bare.Add("  " + Where(pin));
                    }
                    continue;
                }

                Count(byWord, Catalog.Prettify(pick.Source) + " (" + pick.Source + ")");
                int crossedBefore = journal.Crossed.Count;
                Verdict verdict = Consider(pick, apply, written, out PinKey wrote, out bool _, pin.m_checked, journal.Crossed);
                // `wrote` is only set when apply is true, so a dry run adds nothing to the
                // journal.
                if (verdict == Verdict.Written && apply)
                {
                    journal.Wrote.Add(wrote);
                }

                // A pin the player had crossed off, or a deposit the world reports mined out:
                // a new marker is written crossed off, and one that was already there is
                // crossed off too.
                if (pin.m_checked || pick.Cleared)
                {
                    // Only a newly written marker counts as written crossed off. A Marked one is
                    // counted under alreadyDone, and the other verdicts write nothing.
                    if (verdict == Verdict.Written)
                    {
                        crossed++;
                    }
                    else if (verdict == Verdict.Marked)
                    {
                        // `journal.Crossed` is the list Consider adds to, so growth means a marker
                        // really was crossed off just now. On a dry run nothing is checked off, so
                        // every crossed-off Marked pin is counted as one that would be.
                        if (!apply || journal.Crossed.Count > crossedBefore) { alreadyDone++; }
                    }
                }
                switch (verdict)
                {
                    case Verdict.Written: convert++; break;
                    case Verdict.Marked: marked++; break;
                    case Verdict.Erased: erased++; break;
                    case Verdict.KindOff: off++; kindsOff.Add(Categories.Label(pick.Cat)); break;
                    case Verdict.Refused: refused++; break;
                }

                // Only a pin that is now covered by a marker is taken off the map. Every other
                // verdict leaves the pin where it is.
                if (verdict == Verdict.Written || verdict == Verdict.Marked)
                {
                    if (typed.Length > 0)
                    {
                        // `pickMetres` is the distance of the find that was chosen, not of the
                        // nearest one.
                        renamed.Add(string.Format("  \"{0}\" -> {1} ({2}) at {3:0} m", pin.m_name, pick.Name, pick.Source, pickMetres));
                    }
                    if (apply)
                    {
                        // This records everything needed to put the pin back exactly, ticked or
                        // not, before it is removed.
                        journal.Removed.Add(new AdminUndo.Gone
                        {
                            Type = (int)pin.m_type,
                            Name = pin.m_name,
                            Pos = pin.m_pos,
                            Checked = pin.m_checked,
                        });
                        map.RemovePin(pin);
                    }
                }
            }

            lines.Add(apply
                ? hand.Count + " marker(s) placed by hand, looking " + $"{reach:0} m around each one."
                : hand.Count + " marker(s) placed by hand, looking " + $"{reach:0} m around each one. Nothing written yet.");

            if (byType.Count > 0)
            {
                lines.Add("The pictures on them, and what each one was read as:");
                foreach (KeyValuePair<string, int> kv in byType)
                {
                    lines.Add($"  {kv.Value} x {kv.Key}");
                }
            }
            lines.Add($"  {convert} became recorded markers" + (apply ? ", and their hand-placed pins are gone." : "."));
            if (marked > 0)
            {
                lines.Add($"  {marked} stood for something already marked" + (apply ? ", so the pin went and nothing was written." : "."));
            }
            if (erased > 0)
            {
                lines.Add($"  {erased} stand where a marker was erased, so none was written and the pin stays.");
            }
            if (refused > 0)
            {
                lines.Add($"  {refused} could not be written at all; the log says why. Their pins stay.");
            }
            if (off > 0)
            {
                lines.Add($"  {off} are of a kind that is switched off ({string.Join(", ", kindsOff)}), so the pin stays.");
            }
            if (crossed > 0)
            {
                lines.Add($"  {crossed} are crossed off -- you had ticked the pin, or the world says the "
                    + "deposit has been mined out -- and their markers are written crossed off.");
            }
            if (alreadyDone > 0)
            {
                lines.Add(apply
                    ? $"  {alreadyDone} you had crossed off were already marked, so that marker is crossed off now."
                    : $"  {alreadyDone} you had crossed off are already marked; those markers will be crossed off too, "
                        + "bar any that are crossed off already.");
            }
            Section(lines, hintKept, "your own hints say never to convert these, so nothing happens to them:", "the ones your hints keep");
            Section(lines, unmatched, $"these carry a name that nothing within {reach:0} m matches, so they stay as they are:", "the ones whose name disagreed");
            Section(lines, grown, "these have nothing but plants near them. Nobody marks plants, so they stay; "
                + "tgm_adopt plants takes them anyway:", "the ones with only plants nearby");
            Section(lines, bare, $"these have nothing the catalog knows within {reach:0} m, so they stay exactly as they are:", "the ones with nothing nearby");
            if (byWord.Count > 0)
            {
                lines.Add("What the world said they were:");
                foreach (KeyValuePair<string, int> kv in byWord)
                {
                    lines.Add($"  {kv.Key}: {kv.Value}");
                }
            }
            Section(lines, renamed, "names you had typed, and what the marker says now:", "the names you had typed");

            // The newly written markers take the icons their kinds wear.
            if (apply && convert > 0)
            {
                ClientPins.Restyle();
            }

            lines.AddRange(Undoable(journal, snapshot, apply));
            return lines;
        }

        // A long list is reported by its opening and its total, and the rest goes to the log
        // whole, with nothing missing.
        private static void Section(List<string> lines, List<string> detail, string header, string what)
        {
            // The header line gives the full count and at most Shown lines follow. The log gets
            // every line only when the list is longer than that.
            if (detail.Count == 0)
            {
                return;
            }
            lines.Add($"  {detail.Count}: {header}");
            for (int i = 0; i < detail.Count && i < Shown; i++)
            {
                lines.Add(detail[i]);
            }
            if (detail.Count > Shown)
            {
                lines.Add($"  ... and {detail.Count - Shown} more; all of them are in the log.");
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] tgm_adopt: " + what + ", in full:");
                foreach (string line in detail)
                {
                    TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] tgm_adopt:" + line);
                }
            }
        }

        // What kind of thing a catalog category is, for adopting by hand: a pin is a place or a
        // resource far oftener than it is a plant.
        private static Sort ClassOf(Category c)
        {
            switch (c)
            {
                case Category.Dungeon:
                case Category.Runestone:
                case Category.Trader:
                case Category.Camp:
                case Category.BossAltar:
                case Category.Spawner:
                    return Sort.Place;
                case Category.Structure:
                    return Sort.Weak;
                case Category.Ore:
                    return Sort.Resource;
                case Category.Campfire:
                    return Sort.Fire;
                default:
                    return Categories.IsGrown(c) ? Sort.Plant : Sort.Weak;
            }
        }

        // The map's legend, taken one entry at a time: what every player-placeable picture is
        // called, and what a pin wearing it has always meant. The configured meanings override
        // what the pictures say.
        private static Dictionary<int, Meant> PinMeanings(Minimap map, out Dictionary<int, string> pictures)
        {
            var meanings = new Dictionary<int, Meant>();
            pictures = new Dictionary<int, string>();
            if (map != null && map.m_icons != null)
            {
                foreach (Minimap.SpriteData icon in map.m_icons)
                {
                    // The sprite entry's m_name is the pin type it draws.
                    int type = (int)icon.m_name;
                    if (!PinTypes.IsPlayerPlaceable(type) || PinTypes.IsCustom(type))
                    {
                        continue;
                    }
                    string picture = icon.m_icon != null ? icon.m_icon.name : "";
                    pictures[type] = ((Minimap.PinType)type) + " (" + (string.IsNullOrEmpty(picture) ? "no picture" : picture) + ")";
                    meanings[type] = FromPicture(picture);
                }
            }

            // A config entry names a PinType and a Meant, case-insensitive, and overrides what the
            // picture said. An entry where either side does not parse is dropped without a word.
            foreach (KeyValuePair<string, string> pair in Split(TgmConfig.AdoptPinMeanings != null ? TgmConfig.AdoptPinMeanings.Value : ""))
            {
                if (Enum.TryParse(pair.Key, true, out Minimap.PinType type)
                    && Enum.TryParse(pair.Value, true, out Meant meant))
                {
                    meanings[(int)type] = meant;
                }
            }
            return meanings;
        }

        // What a pin wearing one picture has always meant to a player.
        private static Meant FromPicture(string sprite)
        {
            // The exact table is tried first, then substrings in this order. A picture named with
            // both "camp" and "house" reads as Fire, and one with "mine" reads as Place before
            // "ore" is tried.
            string s = (sprite ?? "").ToLowerInvariant();
            if (s.Length == 0)
            {
                return Meant.Unknown;
            }
            if (Pictures.TryGetValue(s, out Meant known))
            {
                return known;
            }
            if (s.Contains("fire") || s.Contains("camp") || s.Contains("hearth"))
            {
                return Meant.Fire;
            }
            if (s.Contains("hammer") || s.Contains("house") || s.Contains("hut") || s.Contains("cave")
                || s.Contains("castle") || s.Contains("village") || s.Contains("mine"))
            {
                return Meant.Place;
            }
            if (s.Contains("pin") || s.Contains("dot") || s.Contains("circle") || s.Contains("point")
                || s.Contains("ore") || s.Contains("rock") || s.Contains("pick"))
            {
                return Meant.Resource;
            }
            return Meant.Unknown;
        }

        /// <summary>
        /// A type missing from the legend, such as a custom one, reads as Unknown.
        /// </summary>
        private static Meant Meaning(Dictionary<int, Meant> meanings, int type)
        {
            return meanings.TryGetValue(type, out Meant found) ? found : Meant.Unknown;
        }

        // Names a type for the report: the picture it wears, or the type itself when it has none.
        private static string Picture(Dictionary<int, string> pictures, int type)
        {
            return pictures.TryGetValue(type, out string picture) ? picture : ((Minimap.PinType)type).ToString();
        }

        private static string Says(Meant meant)
        {
            switch (meant)
            {
                case Meant.Place: return "a place";
                case Meant.Resource: return "a resource";
                case Meant.Fire: return "a campfire";
                default: return "anything (no picture this knows)";
            }
        }

        // The name hints: what a player typed, and what it should be read as.
        private static Dictionary<string, string> Hints()
        {
            var hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> pair in Split(TgmConfig.AdoptNameHints != null ? TgmConfig.AdoptNameHints.Value : ""))
            {
                hints[pair.Key] = pair.Value;
            }
            return hints;
        }

        // The hint for a typed name, tried in full and then again with a leading "10*" style
        // count prefix cut off.
        private static string Hint(Dictionary<string, string> hints, string typed)
        {
            if (hints.Count == 0 || string.IsNullOrEmpty(typed))
            {
                return null;
            }
            if (hints.TryGetValue(typed, out string hint))
            {
                return hint;
            }
            // A hint is tried on the full name first, so a hint written with the count prefix
            // still wins.
            return hints.TryGetValue(Bare(typed), out hint) ? hint : null;
        }

        // "none", "never", "leave" or "-" keep the pin as it is.
        private static bool IsNever(string hint)
        {
            return hint != null && (hint.Equals("none", StringComparison.OrdinalIgnoreCase)
                || hint.Equals("never", StringComparison.OrdinalIgnoreCase)
                || hint.Equals("leave", StringComparison.OrdinalIgnoreCase)
                || hint == "-");
        }

        // A hint matches when it is part of the prefab's name or of the catalog's name for it.
        private static bool Matches(string hint, string prefab, Found candidate)
        {
            return Has(prefab, hint) || Has(candidate.Name, hint);
        }

        // Consistent with what was typed. Short words prove nothing ("a" is in everything).
        private static bool Agrees(string typed, string prefab, Found candidate)
        {
            // A count prefix means nothing about what the pin was for.
            string text = Bare(typed);
            // Empty pieces from doubled separators have length 0 and fall under the three-letter
            // rule.
            foreach (string word in text.Split(new[] { ' ', ',', '-', '_', '/', '+' }))
            {
                // A single word of three letters or more is enough. "10*tin ore" agrees with
                // anything whose name, prefab or category label contains "tin" or "ore".
                if (word.Length >= 3 && (Has(candidate.Name, word) || Has(prefab, word)
                    || Has(Categories.Label(candidate.Cat), word)))
                {
                    return true;
                }
            }
            return false;
        }

        // The text with a leading "10*" style count prefix cut off, or the text itself when it
        // has none — a count prefix all by itself, with nothing after it, is left alone too.
        private static string Bare(string name)
        {
            int star = name.IndexOf('*');
            // No star, a star first, or a star last leaves the text as it is. "10*Copper" gives
            // "Copper", while "*Copper" and "10*" stay unchanged.
            if (star <= 0 || star + 1 >= name.Length)
            {
                return name;
            }
            // Everything before the star must be a digit: "1a*Copper" is left whole. char.IsDigit
            // also accepts Unicode decimal digits.
            for (int i = 0; i < star; i++)
            {
                if (!char.IsDigit(name[i]))
                {
                    return name;
                }
            }
            return name.Substring(star + 1).Trim();
        }

        /// <summary>
        /// Null or empty on either side never matches, so an empty hint matches nothing.
        /// </summary>
        private static bool Has(string haystack, string needle)
        {
            return !string.IsNullOrEmpty(haystack) && !string.IsNullOrEmpty(needle)
                && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // "Name=value, Name=value" -> pairs, tolerant of the odd space and an empty config.
        private static List<KeyValuePair<string, string>> Split(string text)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(text))
            {
                return pairs;
            }
            foreach (string item in text.Split(','))
            {
                int equals = item.IndexOf('=');
                // An item with no '=' or with '=' first is skipped. A value keeps everything after
                // the first '=', and a key given twice keeps its last value in both callers.
                if (equals <= 0)
                {
                    continue;
                }
                string key = item.Substring(0, equals).Trim();
                string value = item.Substring(equals + 1).Trim();
                if (key.Length > 0 && value.Length > 0)
                {
                    pairs.Add(new KeyValuePair<string, string>(key, value));
                }
            }
            return pairs;
        }

        // How a pin is spoken of, so the report says which one it is talking about.
        private static string Where(Minimap.PinData pin)
        {
            string name = string.IsNullOrEmpty(pin.m_name) ? "(no name)" : "\"" + pin.m_name + "\"";
            // x and z are the map's two flat axes; y is height.
            return string.Format("{0} at {1:0}, {2:0}", name, pin.m_pos.x, pin.m_pos.z);
        }

        // ------------------------------------------------------------------ survey

        internal static List<string> Survey(bool everywhere, int cap, bool apply, HashSet<Category> kinds = null)
        {
            // `kinds` null means every kind. `cap` limits only markers written, nearest to the
            // player first. Without the map only the whole world can be surveyed, because Explored
            // always says no without one.
            var lines = new List<string>();
            if (!LocationNames.HaveWorld)
            {
                lines.Add("This client is not where the world is, so there is nothing to survey. "
                    + "Run it in single player, on a world you are hosting, or from the server's own console.");
                return lines;
            }
            Minimap map = Minimap.instance;
            if (map == null && !everywhere)
            {
                lines.Add("The map is not up yet, so what you have explored cannot be read. "
                    + "tgm_survey all does not need it.");
                return lines;
            }

            var journal = new AdminUndo.Entry { Tool = "tgm_survey" };
            string snapshot = apply ? MapBackup.Snapshot(PersonalMap.Label, "tgm_survey", PersonalMap.Store.ToBytes()) : null;

            // What this pass has decided on so far, so that its own finds are judged against
            // each other; and, on a dry run, where each marker would go.
            var sofar = new List<Written>();
            // Null when applying; the `?.` below then skips the preview.
            List<SurveyPreview.Spot> preview = apply ? null : new List<SurveyPreview.Spot>();

            var byKind = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var byType = new SortedDictionary<string, SortedDictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            var kindsOff = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int written = 0, already = 0, deduped = 0, erased = 0, off = 0, outside = 0, capped = 0, refused = 0;

            void Judge(Found found)
            {
                Verdict verdict = Consider(found, apply, sofar, out PinKey wrote, out bool sharedWithTheMap,
                    false, null);
                switch (verdict)
                {
                    case Verdict.Written:
                        written++;
                        preview?.Add(new SurveyPreview.Spot { Pos = found.Pos, Icon = found.Icon });
                        string kind = Categories.Label(found.Cat);
                        Count(byKind, kind);
                        if (!byType.TryGetValue(kind, out SortedDictionary<string, int> byKindName))
                        {
                            byType[kind] = byKindName = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        }
                        Count(byKindName, string.IsNullOrEmpty(found.Name) ? Catalog.Prettify(found.Source) : found.Name);
                        if (apply)
                        {
                            journal.Wrote.Add(wrote);
                        }
                        break;
                    // Marked splits two ways: against what the map already had, or against a find
                    // this same pass had written.
                    case Verdict.Marked: if (sharedWithTheMap) already++; else deduped++; break;
                    case Verdict.Erased: erased++; break;
                    case Verdict.KindOff: off++; kindsOff.Add(Categories.Label(found.Cat)); break;
                    case Verdict.Refused: refused++; break;
                }
            }

            int insideSkipped = 0;
            var stopWatch = Stopwatch.StartNew();
            Player me = Player.m_localPlayer;
            // With no local player, such as on a server console, distance is measured from the
            // world's origin.
            Vector3 near = me != null ? me.transform.position : Vector3.zero;

            // Everything this pass would have to judge, gathered first so that it can be taken
            // nearest first.
            var candidates = new List<KeyValuePair<float, Found>>();
            int locations = 0;

            foreach (LocationNames.Placed placed in LocationNames.Snapshot())
            {
                bool asked = Catalog.TryClassifyLocation(Entry(placed.Prefab, placed.Pos, placed.Radius), out Found eligible)
                    && (kinds == null || kinds.Contains(eligible.Cat));
                // A location and an object outside the explored area both add to `outside`.
                if (!everywhere && !Explored(map, placed.Pos))
                {
                    if (asked) outside++;
                    continue;
                }
                if (asked)
                {
                    locations++;
                    // A location is measured from its dedupe centre, and an object from its own
                    // position.
                    candidates.Add(new KeyValuePair<float, Found>(Geo.FlatDistance(eligible.DedupeCenter, near), eligible));
                }
            }

            // What each prefab would contribute, read once rather than asking the asset for it
            // at every one of the objects standing about.
            Dictionary<int, Template> templates = Templates();
            int standingAbout = 0;
            List<ZDO>[] sectors = LocationNames.AllSectors();
            if (sectors != null)
            {
                foreach (List<ZDO> sector in sectors)
                {
                    if (sector == null || sector.Count == 0)
                    {
                        continue;
                    }
                    foreach (ZDO zdo in sector)
                    {
                        // The templates are keyed by the same hash the ZDO reports for its prefab,
                        // so anything the catalog does not know drops out here.
                        if (zdo == null || !zdo.IsValid() || !templates.TryGetValue(zdo.GetPrefab(), out Template template))
                        {
                            continue;
                        }
                        if (kinds != null && !kinds.Contains(template.Cat))
                        {
                            continue;
                        }
                        // Something picked is no longer there to mark.
                        if (zdo.GetBool(ZDOVars.s_picked, false))
                        {
                            continue;
                        }
                        Vector3 at = zdo.GetPosition();
                        // Checked before the explored test, so an object inside a dungeon counts
                        // as inside, never as outside.
                        if (Character.InInterior(at))
                        {
                            insideSkipped++;
                            continue;
                        }
                        if (!everywhere && !Explored(map, at))
                        {
                            outside++;
                            continue;
                        }
                        standingAbout++;
                        Found found = template.At(at);
                        // The find is still written, but crossed off; Consider reads `Cleared` for
                        // that.
                        if (Catalog.MinedDown(Catalog.Remaining(zdo)))
                        {
                            found.Cleared = true;
                        }
                        candidates.Add(new KeyValuePair<float, Found>(Geo.FlatDistance(at, near), found));
                    }
                }
            }

            // The list is put in order so that a cap takes the nearest of everything rather than
            // whichever class happened to be judged first.
            candidates.Sort((a, b) => a.Key.CompareTo(b.Key));

            // The candidates are sorted nearest first, so the last one written is the farthest
            // out. List.Sort is not stable, so two at the same distance come in no set order.
            float reached = 0f;
            foreach (KeyValuePair<float, Found> candidate in candidates)
            {
                // Once `written` reaches the cap, `capped` goes up by one for every candidate
                // left, so none of the rest is judged. Only written markers count toward the cap;
                // an already-marked, erased or switched-off find costs nothing. A cap of 0 or
                // below judges nothing.
                if (written + capped >= cap)
                {
                    capped++;
                    continue;
                }
                int before = written;
                Judge(candidate.Value);
                if (written > before)
                {
                    reached = candidate.Key;
                }
            }

            stopWatch.Stop();

            string word = kinds != null ? " for " + Kinds(kinds) : "";
            lines.Add(apply
                ? "Surveyed " + (everywhere ? "the whole world" : "what you have explored") + word + ": "
                  + $"{locations} location(s) and {standingAbout} thing(s) standing about, in {stopWatch.ElapsedMilliseconds} ms."
                : "Surveying " + (everywhere ? "the whole world" : "what you have explored") + word + " would look at "
                  + $"{locations} location(s) and {standingAbout} thing(s) standing about ({stopWatch.ElapsedMilliseconds} ms). "
                  + "Nothing written yet.");
            lines.Add($"  {written} marker(s) " + (apply ? "written" : "to write") + (written > 0 ? ":" : "."));
            foreach (KeyValuePair<string, int> kv in byKind)
            {
                lines.Add($"    {kv.Key}: {kv.Value}");
                // The names under a kind are listed only when it has two or more, since a single
                // name would repeat the kind.
                if (byType.TryGetValue(kv.Key, out SortedDictionary<string, int> names) && names.Count >= 2)
                {
                    foreach (KeyValuePair<string, int> name in names)
                    {
                        lines.Add($"      {name.Key}: {name.Value}");
                    }
                }
            }
            if (already > 0)
            {
                lines.Add($"  {already} stand within the marker spacing of a marker or pin your map already had.");
            }
            if (deduped > 0)
            {
                lines.Add($"  {deduped} stand close enough to one of the markers above to be the same find, "
                    + "so one marker speaks for all of them.");
            }
            if (erased > 0)
            {
                lines.Add($"  {erased} stand where a marker was erased, so none is written.");
            }
            if (off > 0)
            {
                lines.Add($"  {off} are of a kind that is switched off ({string.Join(", ", kindsOff)}).");
            }
            if (refused > 0)
            {
                lines.Add($"  {refused} could not be written at all; the log says why.");
            }
            if (insideSkipped > 0)
            {
                lines.Add($"  {insideSkipped} are inside dungeons, where nothing on the map can stand for them.");
            }
            if (!everywhere && outside > 0)
            {
                lines.Add($"  {outside} are outside what you have explored. tgm_survey all takes those too.");
            }
            if (capped > 0)
            {
                lines.Add($"  {capped} more were left alone: this stops at {cap}, nearest to you first, "
                    + $"which reached {reached:0} m out. Run it again for the next {cap}, or name a bigger number.");
            }

            // A dry run shows on the map where the markers would go, for as long as a wave lasts.
            // A run that wrote them clears any preview still up: those are real markers now.
            if (apply)
            {
                SurveyPreview.Clear();
            }
            else if (preview.Count > 0)
            {
                // Show returns how many it drew. 0 means there was no map to draw on; a smaller
                // number means only the nearest were drawn.
                int shown = SurveyPreview.Show(preview, "the survey preview");
                if (shown == 0)
                {
                    lines.Add("  There is no map up to draw them on, so this is numbers only. Open the map "
                        + "and run it again to see where they would go.");
                }
                else
                {
                    lines.Add($"  {shown} of them are waving on the map now, pale, wearing the icon each marker "
                        + "would wear. Nothing is written: they are not saved, not shared, and they come off the "
                        + "map when the wave ends. Run this again to see them again (Locate Seconds is how long a "
                        + "wave lasts), or tgm_survey apply to write them for real."
                        + (shown < preview.Count ? $" Those are the nearest {shown}; the other {preview.Count - shown} are not drawn." : ""));
                }
            }

            // Each kind of pin wears one icon, whatever the survey wrote them with.
            if (apply && written > 0)
            {
                ClientPins.Restyle();
            }

            lines.AddRange(Undoable(journal, snapshot, apply));
            return lines;
        }

        // ------------------------------------------------------------------ helpers

        // Said after every change, for as long as a change has a way back: where it went, and
        // the way back. A dry run has nothing to say.
        private static List<string> Undoable(AdminUndo.Entry journal, string snapshot, bool apply)
        {
            var lines = new List<string>();
            if (!apply)
            {
                return lines;
            }
            // Null when the journal could not be written; the message below covers that case.
            string entry = AdminUndo.Write(journal);
            if (entry != null)
            {
                lines.Add("Undo all of this with: tgm_undo " + Path.GetFileName(entry) + " confirm   "
                    + "(or tgm_undo confirm for the most recent run)");
            }
            if (snapshot != null)
            {
                lines.Add("The whole map as it was a moment ago is in " + Path.GetFileName(snapshot)
                    + "; tgm_backups lists it, tgm_restore puts it back.");
            }
            if (entry == null && snapshot == null)
            {
                lines.Add("Nothing was written down about this run, so it cannot be undone by itself. The log says why.");
            }
            return lines;
        }

        /// <summary>
        /// What the catalog makes of one prefab, without a position. At places it somewhere.
        /// </summary>
        private sealed class Template
        {
            public Category Cat;
            public string Icon, Name, Source;

            public Found At(Vector3 pos)
            {
                // A copy per object, so setting `Cleared` on one never touches the template or
                // another find.
                return new Found { Cat = Cat, Icon = Icon, Name = Name, Source = Source, Pos = pos, Key = "" };
            }
        }

        /// <summary>
        /// A marker this pass has decided on: where it stands, its icon, the name it wears (empty
        /// when unlabelled), and how far its find reaches.
        /// </summary>
        private sealed class Written
        {
            public string Icon;
            public string Name;
            public Vector3 At;
            public float Radius;
        }

        // What the catalog would make of every prefab, read once per prefab rather than once
        // per object in the world, keyed by the prefab's hash.
        private static Dictionary<int, Template> Templates()
        {
            var found = new Dictionary<int, Template>();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return found;
            }

            // Names are compared without case, and the first one seen wins. The named-prefab table
            // is read before m_prefabs, so a prefab in both is classified once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AddTemplate(GameObject prefab)
            {
                if (prefab == null || string.IsNullOrEmpty(prefab.name) || !seen.Add(prefab.name))
                {
                    return;
                }
                // Classified at the origin; At supplies the real position for each object.
                if (!Catalog.TryClassifyPrefab(prefab, prefab.name, Vector3.zero, out Found eligible))
                {
                    return;
                }
                found[prefab.name.GetStableHashCode()] = new Template
                {
                    Cat = eligible.Cat,
                    Icon = eligible.Icon,
                    Name = eligible.Name,
                    Source = eligible.Source,
                };
            }

            // The reflected field is null when it cannot be found, and then only m_prefabs is
            // read.
            if (_namedPrefabsField != null && _namedPrefabsField.GetValue(scene) is Dictionary<int, GameObject> named)
            {
                foreach (KeyValuePair<int, GameObject> pair in named)
                {
                    AddTemplate(pair.Value);
                }
            }
            if (scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    AddTemplate(prefab);
                }
            }
            return found;
        }

        /// <summary>
        /// Written: a new marker, or on a dry run one that would be. Marked: something already
        /// stands for it. Erased: the player removed one there. KindOff: the kind is switched off.
        /// Refused: creating it failed.
        /// </summary>
        private enum Verdict
        {
            Written,
            Marked,
            Erased,
            KindOff,
            Refused,
        }

        // What would become of this one find — and the key of the marker when one is written.
        //
        // `sofar` is the record of markers this tool has already decided on during this pass
        // (survey) or this run (adopt), so later finds nearby are about the same thing and are
        // not repeated. `wasOnMap` tells a marker the map already had from one this pass made.
        //
        // `alsoCrossed` collects the markers that were already on the map and are crossed off
        // here because `crossedOff` asked for it.
        private static Verdict Consider(Found found, bool apply, List<Written> sofar, out PinKey wrote, out bool wasOnMap,
            bool crossedOff = false, List<PinKey> alsoCrossed = null)
        {
            wrote = default;
            wasOnMap = false;

            // A deposit the world reports empty is written down crossed off, whoever asked.
            crossedOff = crossedOff || found.Cleared;

            // A kind the player has switched off is not written.
            if (!TgmConfig.CategoryEnabled.TryGetValue(found.Cat, out var enabled) || !enabled.Value)
            {
                return Verdict.KindOff;
            }

            // A kind with no configured spacing is treated as 1 m apart. The radius checked is the
            // larger of the spacing and the find's own size: spacing 30 with a 50 m location
            // checks 50 m.
            float spacing = TgmConfig.MarkerSpacing.TryGetValue(found.Cat, out var configured) ? configured.Value : 1f;
            float radius = Mathf.Max(spacing, found.Radius);
            Vector3 at = found.DedupeCenter;

            // This is asked first and on its own, so `wasOnMap` is set even when this pass also
            // has a marker there. That is how Survey tells "already" from "deduped". An existing
            // marker also wins over an erased one: such a find is Marked, never Erased.
            wasOnMap = ClientPins.HasPinNear(found.Icon, at, radius);
            if (wasOnMap || Near(sofar, found.Icon, at, radius))
            {
                // Already marked. In a crossing-off run, the marker that is there is crossed off
                // too.
                if (crossedOff && apply && ClientPins.TryCheckOff(found.Icon, at, radius, out PinKey done))
                {
                    alsoCrossed?.Add(done);
                }
                return Verdict.Marked;
            }

            // Erased on purpose: an erased marker was the player's choice, so nothing is written
            // over it.
            if (ClientPins.IsSuppressed(found.Icon, at, radius))
            {
                return Verdict.Erased;
            }

            // Whether the new marker carries its name: not when one nearby with the same icon
            // already wears it.
            float labelSpacing = TgmConfig.LabelSpacing.TryGetValue(found.Cat, out var configuredLabel) ? configuredLabel.Value : 0f;
            // A positive label spacing reaches at least as far as the find itself. Zero leaves the
            // reach at 0, and the larger radius in NearLabeled still applies. A negative spacing
            // never labels, because of the `>= 0` test below.
            float labelRadius = labelSpacing > 0 ? Mathf.Max(labelSpacing, found.Radius) : labelSpacing;
            bool label = labelSpacing >= 0 && !ClientPins.HasLabeledPinNear(found.Icon, found.Name, at, labelRadius)
                && !NearLabeled(sofar, found.Icon, found.Name, at, labelRadius);

            if (apply)
            {
                // When this marker carries no label it is written with an empty name, so the same
                // name is not repeated nearby.
                SharedPin made = ClientPins.CreateShared(label ? found.Name : "", found.Pos, found.Icon,
                    found.Cat.ToString(), true, crossedOff, found.Source);
                if (made == null)
                {
                    // CreateShared has already said why, once.
                    return Verdict.Refused;
                }
                wrote = made.Key;
            }

            // This is recorded on a dry run too, so the dry run's dedupe and label counts come out
            // the same as the real run's. An unlabelled marker is stored with an empty name, so
            // NearLabeled never counts it.
            sofar.Add(new Written { Icon = found.Icon, Name = label ? found.Name : "", At = at, Radius = found.Radius });
            return Verdict.Written;
        }

        private static bool Near(List<Written> sofar, string icon, Vector3 hereAt, float radius)
        {
            for (int i = 0; i < sofar.Count; i++)
            {
                Written pin = sofar[i];
                // The larger of the two reaches decides. A new find with spacing 30 that is 40 m
                // from an earlier one of radius 50 is the same find.
                if (IconRegistry.SameKey(pin.Icon, icon) && Geo.FlatDistance(pin.At, hereAt) <= Mathf.Max(radius, pin.Radius))
                {
                    return true;
                }
            }
            return false;
        }

        // Two markers of the same name standing close together say the same thing. One standing
        // within `radius` makes a name on this one redundant.
        private static bool NearLabeled(List<Written> sofar, string icon, string name, Vector3 hereAt, float radius)
        {
            for (int i = 0; i < sofar.Count; i++)
            {
                Written pin = sofar[i];
                if (string.IsNullOrEmpty(pin.Name) || !IconRegistry.SameKey(pin.Icon, icon)
                    || !string.Equals(pin.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (Geo.FlatDistance(pin.At, hereAt) <= Mathf.Max(radius, pin.Radius))
                {
                    return true;
                }
            }
            return false;
        }

        // What the catalog makes of one thing standing near a pin: a location by its entry, a
        // built piece or a prefab by its own kind, with a mined-out deposit marked cleared.
        private static bool Classify(LocationNames.Standing standing, out Found found)
        {
            found = null;
            if (string.IsNullOrEmpty(standing.Prefab))
            {
                return false;
            }
            // Only generated locations come with a radius. Anything else is a built piece or a
            // prefab.
            if (standing.Radius > 0)
            {
                return Catalog.TryClassifyLocation(Entry(standing.Prefab, standing.Pos, standing.Radius), out found);
            }
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(standing.Prefab) : null;
            // A built piece the catalog does not take as built is tried again as a plain prefab.
            // Only that path can be marked mined out.
            if (standing.Built && Catalog.TryClassifyBuilt(prefab, standing.Prefab, standing.Pos, out found))
            {
                return true;
            }
            if (!Catalog.TryClassifyPrefab(prefab, standing.Prefab, standing.Pos, out found))
            {
                return false;
            }
            if (Catalog.MinedDown(standing.Left))
            {
                found.Cleared = true;
            }
            return true;
        }

        // Every distinct location prefab the world generator placed, how many of each, and how
        // the catalog would mark it (which kind, which name). `word` narrows it to the ones
        // matching a prefab, a category, or a name.
        internal static List<string> Locations(string word)
        {
            var lines = new List<string>();
            if (!LocationNames.HaveWorld)
            {
                lines.Add("This client is not where the world is, so the generator's list of places is not here. "
                    + "Run it in single player, on a world you are hosting, or from the server's own console.");
                return lines;
            }

            string needle = (word ?? "").Trim();
            Minimap map = Minimap.instance;

            var byPrefab = new Dictionary<string, Tally>(StringComparer.OrdinalIgnoreCase);
            int total = 0;
            foreach (LocationNames.Placed placed in LocationNames.Snapshot())
            {
                total++;
                // Each prefab is classified once, from its first placement's position and radius.
                if (!byPrefab.TryGetValue(placed.Prefab, out Tally tally))
                {
                    byPrefab[placed.Prefab] = tally = new Tally { Prefab = placed.Prefab };
                    tally.Listed = Catalog.CategoryOf(placed.Prefab);
                    if (Catalog.TryClassifyLocation(Entry(placed.Prefab, placed.Pos, placed.Radius), out Found found))
                    {
                        tally.Cat = found.Cat;
                        tally.Name = found.Name;
                    }
                }
                tally.Count++;
                // Explored is counted only when there is a map; without one the column is not
                // printed.
                if (map != null && Explored(map, placed.Pos))
                {
                    tally.Explored++;
                }
            }

            // With no placed locations there is nothing to list or total.
            if (total == 0)
            {
                lines.Add("The generator's table is empty, which should not happen in a world that is loaded.");
                return lines;
            }

            // How many of each kind of marker the catalog would write across the whole world.
            var perCategory = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var typesPerCategory = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var unlistedPerCategory = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int unrecorded = 0, unrecordedTypes = 0;
            // A prefab the catalog would not classify adds all its places to `unrecorded` and goes
            // in no category.
            foreach (Tally tally in byPrefab.Values)
            {
                if (!tally.Cat.HasValue)
                {
                    unrecorded += tally.Count;
                    unrecordedTypes++;
                    continue;
                }
                string category = Categories.Label(tally.Cat.Value);
                Count(perCategory, category, tally.Count);
                Count(typesPerCategory, category, 1);
                if (!tally.Listed.HasValue)
                {
                    Count(unlistedPerCategory, category, tally.Count);
                }
            }

            lines.Add($"{total} place(s) in this world, of {byPrefab.Count} type(s)"
                + (map != null ? ", with what your own map has uncovered in brackets." : "."));
            foreach (KeyValuePair<string, int> kv in perCategory)
            {
                // Always found, since both tallies are filled for the same categories.
                typesPerCategory.TryGetValue(kv.Key, out int types);
                int unlisted = unlistedPerCategory.TryGetValue(kv.Key, out int n) ? n : 0;
                lines.Add($"  {kv.Key}: {kv.Value} place(s) in {types} type(s)"
                    + (unlisted > 0 ? $", of which {unlisted} are unlisted and swept in" : "") + ".");
            }
            if (unrecorded > 0)
            {
                lines.Add($"  Recorded by nothing: {unrecorded} place(s) in {unrecordedTypes} type(s).");
            }

            var ordered = new List<Tally>(byPrefab.Values);
            // Most placed first; ties go by prefab name, without case.
            ordered.Sort((a, b) => a.Count != b.Count
                ? b.Count.CompareTo(a.Count)
                : string.Compare(a.Prefab, b.Prefab, StringComparison.OrdinalIgnoreCase));

            // Counts only the types that pass the filter, and is reported only when there is a
            // filter.
            int shown = 0;
            foreach (Tally tally in ordered)
            {
                if (needle.Length > 0 && !Mentions(tally, needle))
                {
                    continue;
                }
                shown++;
                string verdict = tally.Cat.HasValue
                    ? Categories.Label(tally.Cat.Value) + " as \"" + tally.Name + "\"" : "not recorded";
                if (tally.Cat.HasValue && !tally.Listed.HasValue)
                {
                    verdict += "   <- UNLISTED, swept in";
                }
                if (tally.Cat.HasValue && TgmConfig.CategoryEnabled.TryGetValue(tally.Cat.Value, out var enabled) && !enabled.Value)
                {
                    verdict += "   (that kind is not being recorded)";
                }
                // Prefab names are padded to 34 characters and counts right-aligned in 5, so a
                // longer name pushes its row out of line.
                lines.Add(string.Format("  {0} {1,5}", tally.Prefab.PadRight(34), tally.Count)
                    + (map != null ? $" ({tally.Explored} seen)" : "") + " -> " + verdict);
            }
            if (needle.Length > 0)
            {
                lines.Add($"{shown} type(s) matching \"{needle}\".");
            }

            int unlistedTotal = 0;
            foreach (int unlisted in unlistedPerCategory.Values)
            {
                unlistedTotal += unlisted;
            }
            if (unlistedTotal > 0)
            {
                lines.Add("An unlisted place becomes a structure named after its prefab, because "
                    + "[Catalog] Structures Include Unlisted is on. Off, only the types the catalog names are "
                    + "recorded; [Catalog] Structures Exclude Prefixes drops them by name prefix instead.");
            }
            lines.Add("A compound -- a farm, a village -- is one place here and one marker per building on the "
                + "map, so a type can write more markers than it has places.");
            return lines;
        }

        // Against every way a tally says what it is.
        private static bool Mentions(Tally tally, string needle)
        {
            if (tally.Prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            if (tally.Name != null && tally.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return tally.Cat.HasValue && Categories.Label(tally.Cat.Value).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// `Listed` is the kind the catalog itself names for the prefab; `Cat` is what classifying
        /// it gives. A `Cat` with no `Listed` is an unlisted place swept in as a structure.
        /// </summary>
        private sealed class Tally
        {
            public string Prefab;
            public int Count;
            public int Explored;
            public Category? Listed;
            public Category? Cat;
            public string Name;
        }

        private static LocationIndex.Entry Entry(string prefab, Vector3 pos, float radius)
        {
            // The radius is never less than 4 m, so a location placed with radius 0 is treated as
            // 4 m across.
            return new LocationIndex.Entry
            {
                Prefab = prefab,
                Pos = pos,
                Radius = Mathf.Max(radius, 4f),
                HasInterior = Catalog.LocationHasInterior(prefab),
            };
        }

        // Whether the map cell under a position is explored, by this player or by what others
        // shared onto the map.
        private static bool Explored(Minimap map, Vector3 pos)
        {
            if (map == null)
            {
                return false;
            }
            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            if (size <= 0 || pixel <= 0)
            {
                return false;
            }
            float mapHalf = size * 0.5f;
            // The world's centre sits at the middle of the explored texture, so a position is
            // divided into cells and shifted by half the size. For example, with size 2048 and
            // pixel 12, x = 600 gives 600 / 12 + 1024 = 1074, rounded to the nearest cell.
            int x = Mathf.RoundToInt(pos.x / pixel + mapHalf);
            int y = Mathf.RoundToInt(pos.z / pixel + mapHalf);
            if (x < 0 || y < 0 || x >= size || y >= size)
            {
                return false;
            }
            // Row-major, one bit per cell: cell (1074, 1000) on a 2048-wide map is bit 1000 * 2048
            // + 1074. The length checks keep a short array from throwing.
            int index = y * size + x;
            BitArray own = Access.Explored(map);
            if (own != null && index < own.Length && own[index])
            {
                return true;
            }
            // The shared bits are read only when the player's own bit for the cell is not set.
            BitArray others = Access.ExploredOthers(map);
            return others != null && index < others.Length && others[index];
        }

        private static void Count(SortedDictionary<string, int> tally, string key)
        {
            tally.TryGetValue(key, out int n);
            tally[key] = n + 1;
        }

        private static void Count(SortedDictionary<string, int> tally, string key, int by)
        {
            tally.TryGetValue(key, out int n);
            tally[key] = n + by;
        }

        // Which kinds the flags name, in the order the catalog is written in, for a message
        // that is telling a player what they asked for.
        private static string Kinds(HashSet<Category> kinds)
        {
            var names = new List<string>();
            foreach (Category category in Categories.All)
            {
                if (kinds.Contains(category))
                {
                    names.Add(Categories.Label(category).ToLowerInvariant());
                }
            }
            // Only reachable with an empty set, since TryKinds never hands one back.
            return names.Count > 0 ? string.Join(", ", names.ToArray()) : "nothing";
        }

        // The flags' spellings -- a kind's name, or what the report calls it, whichever case --
        // against the catalog's own words for each kind. A word that names nothing is reported.
        internal static bool TryKinds(string text, out HashSet<Category> kinds, out string bad)
        {
            kinds = null;
            bad = null;
            // Empty text gives true with `kinds` null, which means every kind.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }
            var asked = new HashSet<Category>();
            foreach (string raw in text.Split(','))
            {
                string word = raw.Trim();
                if (word.Length == 0)
                {
                    continue;
                }
                bool matched = false;
                foreach (Category category in Categories.All)
                {
                    if (string.Equals(word, category.ToString(), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(word, Categories.Label(category), StringComparison.OrdinalIgnoreCase))
                    {
                        asked.Add(category);
                        matched = true;
                        break;
                    }
                }
                // The first unknown word stops the parse and is handed back. Kinds matched before
                // it are discarded.
                if (!matched)
                {
                    bad = word;
                    return false;
                }
            }
            // Text made only of commas and spaces also means every kind.
            if (asked.Count == 0)
            {
                return true;
            }
            kinds = asked;
            return true;
        }

        /// <summary>
        /// Null when ZNetScene has no such field; Templates then falls back to m_prefabs alone.
        /// </summary>
        private static readonly FieldInfo _namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    }
}
