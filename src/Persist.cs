using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    internal static class Progress
    {
        // It was a config file: six boxes with a blank default that filled
        // themselves with "yes" the first time it ran, in a section with no
        // description, so the file never said what they were part of.
        private const string FileName = "progress.txt";
        /// <summary>
        /// Get returns "" for every key until Load has run, whatever the file holds, so nothing
        /// counts as done before then.
        /// </summary>
        private static bool _loaded;

        internal static string Folder
        {
            get { return Path.Combine(Paths.ConfigPath, "TheGreatestMap"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, FileName); }
        }

        internal static string CatalogEntriesFixed
        {
            get { return Get("CatalogEntriesFixed"); }
            set { Set("CatalogEntriesFixed", value); }
        }

        internal static string CatalogMovesMade
        {
            get { return Get("CatalogMovesMade"); }
            set { Set("CatalogMovesMade", value); }
        }

        internal static string CatalogCutsMade
        {
            get { return Get("CatalogCutsMade"); }
            set { Set("CatalogCutsMade", value); }
        }

        internal static string CatalogIconsFixed
        {
            get { return Get("CatalogIconsFixed"); }
            set { Set("CatalogIconsFixed", value); }
        }

        internal static string CatalogOrdered
        {
            get { return Get("CatalogOrdered"); }
            set { Set("CatalogOrdered", value); }
        }

        internal static string MapsTidied
        {
            get { return Get("MapsTidied"); }
            set { Set("MapsTidied", value); }
        }

        private static string Get(string key)
        {
            string value;
            return _loaded && _values.TryGetValue(key, out value) ? value : "";
        }

        private static void Set(string key, string value)
        {
            _values[key] = value ?? "";
            Write();
        }

        /// <summary>
        /// Moves the record out of the config file into progress.txt. Done once, then the
        /// section it was written into is gone: a section with no description is a box that
        /// fills itself in and says nothing about what it is part of.
        /// </summary>
        internal static void Load(ConfigFile config)
        {
            _loaded = true;
            _values.Clear();

            bool already = Read();
            // Only a literal "[Internal]" line in the config starts the move, compared after
            // trimming and case-sensitive. Without it nothing is bound, so Bind never recreates
            // the section.
            if (!NeedsTidying(config)) return;

            // When progress.txt already exists it wins; otherwise it takes
            // what the config file held.
            List<ConfigDefinition> doomed = new List<ConfigDefinition>();
            Dictionary<string, string> inherited = new Dictionary<string, string>();
            for (int i = 0; i < Keys.Length; i++)
            {
                ConfigDefinition definition = new ConfigDefinition("Internal", WasCalled[i]);
                ConfigEntry<string> entry = config.Bind(definition, "",
                    new ConfigDescription("Moved out of the settings; see progress.txt."));
                inherited[Keys[i]] = entry.Value ?? "";
                doomed.Add(definition);
            }

            // When progress.txt already existed its values win, and the config's values are only
            // used to decide which entries to remove.
            if (!already)
            {
                foreach (KeyValuePair<string, string> pair in inherited) _values[pair.Key] = pair.Value;
                Write();
            }

            // The read-back runs only when this call wrote the file. A value with trailing spaces
            // or a line break does not come back identical, because lines are split and trimmed,
            // so it counts as a failed write.
            if (!already && !ReadsBack())
            {
                // Taking the lines out of the file is the point; dropping the record when
                // nothing is there to receive it is not. Leave it in the config and try
                // again at the next login, rather than lose what the mod has done.
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not write " + FilePath +
                    ", so the record of what this mod has already done stays in the settings for now. " +
                    "Nothing is lost and nothing will be done twice.");
                return;
            }

            // The config lines are removed only after progress.txt already holds the values, or
            // after it existed to begin with. A failure above returns first, so the record is
            // never in neither place.
            foreach (ConfigDefinition definition in doomed) config.Remove(definition);
            config.Save();

            // Do not announce this every login: it says what was moved, once.
            if (already) return;
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The record of one-time changes already made " +
                "has moved out of the settings and into " + FilePath + ". It was never a setting -- six " +
                "boxes with a blank default that filled themselves in -- and the Internal section is gone.");
        }

        private static bool NeedsTidying(ConfigFile config)
        {
            try
            {
                if (config == null || !File.Exists(config.ConfigFilePath)) return false;
                foreach (string raw in File.ReadAllLines(config.ConfigFilePath))
                    if (raw.Trim() == "[Internal]") return true;
                return false;
            }
            catch (Exception) { return false; }
        }

        private static bool Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return false;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    string line = raw.Trim();
                    // Blank lines, lines starting with '#', and lines with no '=' or nothing
                    // before it are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    int at = line.IndexOf('=');
                    if (at <= 0) continue;
                    // The key is trimmed but the value keeps any leading spaces: "Key= x" reads as
                    // " x". Later duplicates overwrite earlier ones. Keys not in Keys are kept in
                    // memory but dropped at the next Write.
                    _values[line.Substring(0, at).Trim()] = line.Substring(at + 1);
                }
                return true;
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read " + FilePath + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the written file back and compares it with what was meant to be in it.
        /// On any difference the values in memory are restored and false is returned.
        /// </summary>
        private static bool ReadsBack()
        {
            // Read merges into _values rather than replacing it, so the map is cleared first and
            // only what is on disk is compared.
            Dictionary<string, string> wrote = new Dictionary<string, string>(_values);
            _values.Clear();
            bool read = Read();
            foreach (KeyValuePair<string, string> pair in wrote)
            {
                string now;
                if (_values.TryGetValue(pair.Key, out now) &&
                    string.Equals(now, pair.Value, StringComparison.Ordinal)) continue;

                // Puts back every value meant to be written, so a failed check leaves memory as it
                // was before the read.
                foreach (KeyValuePair<string, string> back in wrote) _values[back.Key] = back.Value;
                return false;
            }
            // If every value matched, this is whether the file was actually read, so a file that
            // vanished still fails.
            return read;
        }

        /// <summary>
        /// Rewrites the whole file from _values on every Set. A failure is only logged, which
        /// leaves the file as it was.
        /// </summary>
        private static void Write()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# What The Greatest Map has already done once, so it does not do it again.");
                sb.AppendLine("# Written by the mod. Nothing here is a setting; the settings are in the config file.");
                sb.AppendLine("# Emptying a line makes that piece of work run again at the next login.");
                sb.AppendLine();
                for (int i = 0; i < Keys.Length; i++)
                {
                    string value;
                    sb.Append(Keys[i]).Append('=').AppendLine(_values.TryGetValue(Keys[i], out value) ? value : "");
                }
                File.WriteAllText(FilePath, sb.ToString());
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not write " + FilePath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Keys and WasCalled pair up by index: the same position names one record here and its old
        /// config entry. Both must keep the same length and order. Write emits lines in this order.
        /// </summary>
        private static readonly string[] Keys = { "CatalogEntriesFixed", "CatalogMovesMade", "CatalogCutsMade",
            "CatalogIconsFixed", "CatalogOrdered", "MapsTidied" };

        private static readonly string[] WasCalled = { "Catalog Entries Fixed", "Catalog Moves Made",
            "Catalog Cuts Made", "Catalog Icons Fixed", "Catalog Ordered", "Maps Tidied" };

        private static readonly Dictionary<string, string> _values = new Dictionary<string, string>();
    }

    // ---------------------------------------------------------------------
    // The hidden lists and switches, taken before a reset and put back after.
    // ---------------------------------------------------------------------
    internal static class PutBack
    {
        private sealed class Stash
        {
            internal string Icons;
            internal string OwnIcons;
            internal string Places;
            internal string Biomes;
            internal string Landmarks;
            internal string Cleared;
            internal string Searched;
            internal bool AllMarkers;
            internal bool ClearedDeposits;
            internal readonly Dictionary<Category, bool> Kinds = new Dictionary<Category, bool>();
            internal readonly List<PinKey> Markers = new List<PinKey>();
        }

        private static Stash _stash;

        internal static bool Any { get { return _stash != null; } }

        internal static void Forget() { _stash = null; }

        internal static void Take()
        {
            Stash stash = new Stash();
            stash.Icons = Text(TgmConfig.HiddenIcons);
            stash.OwnIcons = Text(TgmConfig.HiddenOwnIcons);
            stash.Places = Text(TgmConfig.HiddenPlaces);
            stash.Biomes = Text(TgmConfig.HiddenBiomes);
            stash.Landmarks = Text(TgmConfig.HiddenLandmarks);
            stash.Cleared = Text(TgmConfig.HiddenCleared);
            stash.Searched = Text(TgmConfig.HiddenSearched);
            // A switch that is not bound counts as on, so Apply will never turn it off.
            stash.AllMarkers = TgmConfig.ShowAllMarkers == null || TgmConfig.ShowAllMarkers.Value;
            stash.ClearedDeposits = TgmConfig.ShowClearedDeposits == null || TgmConfig.ShowClearedDeposits.Value;
            foreach (KeyValuePair<Category, ConfigEntry<bool>> kind in TgmConfig.ShowKind)
                stash.Kinds[kind.Key] = kind.Value.Value;
            ViewPrefs.CopyInto(stash.Markers);
            _stash = stash;
        }

        /// <summary>
        /// Merges the stashed lists into the current ones, turns off again what was
        /// off, hides the stashed markers and restyles the map.
        /// </summary>
        internal static void Apply()
        {
            Stash stash = _stash;
            if (stash == null) return;
            // Cleared before anything is applied, so a second Apply does nothing and Counts
            // returns "" from here on.
            _stash = null;    // count it once: a switch looks again when it runs

            Put(TgmConfig.HiddenIcons, stash.Icons);
            Put(TgmConfig.HiddenOwnIcons, stash.OwnIcons);
            Put(TgmConfig.HiddenPlaces, stash.Places);
            Put(TgmConfig.HiddenBiomes, stash.Biomes);
            Put(TgmConfig.HiddenLandmarks, stash.Landmarks);
            Put(TgmConfig.HiddenCleared, stash.Cleared);
            Put(TgmConfig.HiddenSearched, stash.Searched);

            // Switches work the other way round: the file's 'no' wins.
            if (!stash.AllMarkers && TgmConfig.ShowAllMarkers != null) TgmConfig.ShowAllMarkers.Value = false;
            if (!stash.ClearedDeposits && TgmConfig.ShowClearedDeposits != null) TgmConfig.ShowClearedDeposits.Value = false;
            foreach (KeyValuePair<Category, bool> kind in stash.Kinds)
            {
                ConfigEntry<bool> entry;
                // A kind the stash has but the current config no longer binds is skipped.
                if (!kind.Value && TgmConfig.ShowKind.TryGetValue(kind.Key, out entry) && entry.Value)
                    entry.Value = false;
            }

            foreach (PinKey key in stash.Markers) ViewPrefs.Hide(key);

            WorldPins.ForgetHidden();

            CrossedOff.ForgetHidden();
            CrossedOff.ForgetCleared();

            ClientPins.Restyle();
        }

        /// <summary>
        /// How many things in it, for the line that says it has arrived -- because
        /// every lost list goes together, and the list you notice first may not be
        /// the one that was lost.
        /// </summary>
        internal static string Counts()
        {
            Stash stash = _stash;
            if (stash == null) return "";
            List<string> bits = new List<string>(5);

            int kinds = 0;
            foreach (KeyValuePair<Category, bool> kind in stash.Kinds) if (!kind.Value) kinds++;
            if (kinds > 0) bits.Add(kinds == 1 ? "1 kind" : kinds + " kinds");

            int icons = Items(stash.Icons) + Items(stash.OwnIcons) + Items(stash.Places) + Items(stash.Biomes);
            if (icons > 0) bits.Add(icons == 1 ? "1 type" : icons + " types");

            if (stash.Markers.Count > 0)
                bits.Add(stash.Markers.Count == 1 ? "1 marker" : stash.Markers.Count + " markers");

            int crossed = Items(stash.Searched) + Items(stash.Cleared);
            if (crossed > 0) bits.Add(crossed == 1 ? "1 crossed off" : crossed + " crossed off");

            int landmarks = Items(stash.Landmarks);
            if (landmarks > 0) bits.Add(landmarks == 1 ? "1 landmark" : landmarks + " landmarks");

            if (!stash.AllMarkers) bits.Add("all markers");
            if (!stash.ClearedDeposits) bits.Add("cleared deposits");

            return string.Join(", ", bits.ToArray());
        }

        private static string Text(ConfigEntry<string> entry) { return entry == null ? "" : entry.Value ?? ""; }

        private static void Put(ConfigEntry<string> entry, string was)
        {
            if (entry == null || string.IsNullOrEmpty(was)) return;
            string now = Both(entry.Value, was);
            // Assigns only when the merged text differs, so an unchanged list is never written
            // back to the config.
            if (!string.Equals(entry.Value, now, StringComparison.Ordinal)) entry.Value = now;
        }

        /// <summary>
        /// What is there now and what was there before, once each, in that order.
        /// </summary>
        private static string Both(string now, string was)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> merged = new List<string>();
            foreach (string list in new string[] { now, was })
            {
                foreach (string raw in (list ?? "").Split(','))
                {
                    string item = raw.Trim();
                    if (item.Length == 0) continue;
                    if (seen.Add(item)) merged.Add(item);
                }
            }
            return string.Join(",", merged.ToArray());
        }

        private static int Items(string line)
        {
            if (string.IsNullOrEmpty(line)) return 0;
            int n = 0;
            foreach (string raw in line.Split(','))
                if (!string.IsNullOrEmpty(raw.Trim())) n++;
            return n;
        }
    }

    // ---------------------------------------------------------------------
    // Putting back the pins a character was never sent.
    //
    // A place the world is known to have, whose stone would put up a pin,
    // and that has no pin of that kind standing on it, can be given the
    // marker the stone would have set.
    // ---------------------------------------------------------------------
    internal static class Rediscover
    {
        /// <summary>
        /// What one type of stone puts up, and what it says: the location a pin
        /// belongs to is a location name, not a position, so the stone is asked
        /// rather than the pattern being drawn.
        /// </summary>
        internal struct Mark
        {
            public Minimap.PinType Type;
            public string PinName;
        }

        /// <summary>How close a place must be to the asked position.</summary>
        private const float Near = 64f;

        private static Dictionary<string, Mark> _stones;

        /// <summary>
        /// Which pin each location's stone puts up, read once from the loaded prefabs.
        /// </summary>
        internal static Dictionary<string, Mark> Stones()
        {
            if (_stones != null) return _stones;

            // Location names are matched case-insensitively everywhere this table is used.
            Dictionary<string, Mark> found = new Dictionary<string, Mark>(StringComparer.OrdinalIgnoreCase);
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return found;

            try
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) continue;

                    Vegvisir guide = prefab.GetComponent<Vegvisir>();
                    if (guide != null && guide.m_locations != null)
                        foreach (Vegvisir.VegvisrLocation location in guide.m_locations)
                            if (location != null) Note(found, location.m_locationName, location.m_pinType, location.m_pinName);

                    RuneStone stone = prefab.GetComponent<RuneStone>();
                    if (stone != null)
                        Note(found, stone.m_locationName, stone.m_pinType, stone.m_pinName);
                }
            }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read which pin each location's stone puts up: " + ex.Message);
                return found;
            }

            // Cached only when the prefab scan finished. With no scene or after an error the
            // partial result is returned uncached, and the next call scans again.
            _stones = found;
            return found;
        }

        private static void Note(Dictionary<string, Mark> found, string location, Minimap.PinType type, string pinName)
        {
            // A stone with no location name or a None pin type puts up nothing, so it is left out.
            if (string.IsNullOrEmpty(location) || type == Minimap.PinType.None) return;
            // Two stones naming the same place: the first one is the pin.
            if (found.ContainsKey(location)) return;
            found[location] = new Mark { Type = type, PinName = pinName ?? "" };
        }

        internal static void Forget() { _stones = null; }

        /// <summary>
        /// Every known place a stone marks, and whether the map already holds its pin.
        /// </summary>
        internal static List<string> Report()
        {
            List<string> lines = new List<string>();
            Minimap map = Minimap.instance;
            Dictionary<string, Mark> stones = Stones();
            // An empty stone table reads the same as a world not yet loaded.
            if (map == null || stones.Count == 0)
            {
                lines.Add("Nothing to say yet: the world is not loaded.");
                return lines;
            }

            List<string> places = new List<string>();
            int marked = 0;
            int bare = 0;

            foreach (KeyValuePair<Vector3, string> known in WorldPins.Known())
            {
                Mark mark;
                if (!stones.TryGetValue(known.Value, out mark)) continue;

                bool has = Standing(map, known.Key, mark.Type);
                if (has) marked++; else bare++;
                places.Add(string.Format("  {0}  {1,8:0} {2,8:0}  {3}",
                    has ? "marked " : "bare   ", known.Key.x, known.Key.z, known.Value));
            }

            // Sorted as text, so "bare" lines come before "marked" ones.
            places.Sort(StringComparer.Ordinal);

            // Pins are only written for places the game considered visited, so a
            // bare place may simply never have been marked.
            lines.Add(marked + " of these places are marked on your map and " + bare +
                " are not. Bare is the ordinary case -- it means nobody has been sent there -- so read this " +
                "against what your character file held before, not as a list of things to fix.");
            lines.AddRange(places);
            lines.Add("Put one back with: tgm_rediscover <x> <z>");
            return lines;
        }

        /// <summary>True when the map already holds a pin of that kind there.</summary>
        private static bool Standing(Minimap map, Vector3 pos, Minimap.PinType type)
        {
            foreach (Minimap.PinData pin in Access.Pins(map))
                if (pin != null && pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 1f) return true;
            return false;
        }

        /// <summary>
        /// Puts the game's own pin back where it belongs. With a name it is placed at
        /// the asked position; without one the nearest known place a stone marks is used.
        /// </summary>
        internal static string Put(Vector3 asked, string named)
        {
            Minimap map = Minimap.instance;
            if (map == null) return "No map.";

            Dictionary<string, Mark> stones = Stones();

            string location;
            Vector3 at;
            Mark stone;

            if (!string.IsNullOrEmpty(named))
            {
                location = named;
                if (!stones.TryGetValue(location, out stone))
                    return "No stone in the game marks a location called '" + location + "'. The ones that do: " +
                        string.Join(", ", Locations().ToArray()) + ".";
                // With a name given, the pin goes exactly at the asked position. Nothing checks
                // that the world knows such a place there.
                at = asked;
                if (Standing(map, at, stone.Type))
                    return location + " at (" + asked.x.ToString("0") + ", " + asked.z.ToString("0") + ") is already marked on your map.";
            }
            else
            {
                // Nothing named: the nearest known place a stone marks, within Near.
                location = null;
                // Vector3.zero is only a starting value; location stays null unless a place within
                // Near replaces it.
                at = Vector3.zero;
                float nearest = Near;
                foreach (KeyValuePair<Vector3, string> known in WorldPins.Known())
                {
                    if (!stones.ContainsKey(known.Value)) continue;
                    float away = Utils.DistanceXZ(known.Key, asked);
                    // The distance must be strictly below the best so far, so a place exactly 64 m
                    // away is not taken. On a tie the first one seen stays.
                    if (away >= nearest) continue;
                    nearest = away;
                    location = known.Value;
                    at = known.Key;
                }

                if (location == null)
                    return "The world knows of no place a stone marks within " + Near.ToString("0") +
                        " m of (" + asked.x.ToString("0") + ", " + asked.z.ToString("0") +
                        "). tgm_rediscover lists the ones it does know, or name " +
                        "the place yourself: tgm_rediscover <x> <z> <location>, one of " +
                        string.Join(", ", Locations().ToArray()) + ".";

                stone = stones[location];
                if (Standing(map, at, stone.Type))
                    return location + " at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + ") is already marked on your map.";
            }

            return Add(map, at, location, stone);
        }

        private static List<string> Locations()
        {
            List<string> names = new List<string>(Stones().Keys);
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        private static string Add(Minimap map, Vector3 at, string where, Mark stone)
        {
            // A null result means the map did not take the pin, and nothing is saved in that case.
            if (map.AddPin(at, stone.Type, stone.PinName, true, false, 0L, default(Splatform.PlatformUserID)) == null)
                return "The map refused a pin for " + where + " at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + ").";

            // Saved immediately so the pin is kept with the character even if the session ends
            // without the game saving the map.
            map.SaveMapData();
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Put back the game's own " + stone.Type +
                " pin for " + where + " at (" + at.x.ToString("0.0") + ", " + at.z.ToString("0.0") +
                "), named " + stone.PinName +
                ". Saved with the character, as vanilla saves it.");

            return "Marked " + where + " at (" + at.x.ToString("0") + ", " + at.z.ToString("0") + ") as " +
                stone.Type + ", the way a stone would have. It is saved with your character.";
        }
    }

    // ---------------------------------------------------------------------
    // Each marker learning its name, once the world has it.
    //
    // Automatic markers whose source names no icon in the catalog are asked
    // about: what stands at each one is looked up, and the first thing there
    // that matches what the marker wears gives it its name.
    // ---------------------------------------------------------------------
    internal static class Repair
    {
        private static bool _asked;
        // Markers asked about in one go, at most.
        private const int PerAsk = 400;

        internal static void Reset() { _asked = false; }

        /// <summary>
        /// The automatic markers that do not know what they are: no source, or a
        /// source the catalog has no icon for. One that says nothing at all is only
        /// included when <paramref name="asked"/> is set; the others only when their
        /// kind is drawn from the prefab list.
        /// </summary>
        internal static List<SharedPin> Unknown(bool asked = false)
        {
            List<SharedPin> stale = new List<SharedPin>();
            foreach (SharedPin pin in ClientPins.All)
            {
                if (pin == null || !pin.Auto) continue;
                if (string.IsNullOrEmpty(pin.Source) || string.IsNullOrEmpty(Catalog.IconFor(pin.Source)))
                {
                    // A marker that says nothing is only a candidate when the caller asked for it.
                    // Any other marker also needs a kind that comes from the prefab list, and an
                    // unknown kind leaves it out.
                    if (pin.SaysNothing)
                    {
                        if (asked) stale.Add(pin);
                    }
                    else
                    {
                        Category? kind = ClientPins.KindOf(pin);
                        if (kind.HasValue && Categories.UsesPrefabList(kind.Value)) stale.Add(pin);
                    }
                }
            }
            return stale;
        }

        internal static bool Run(bool force = false, bool asked = false)
        {
            // Once per session unless forced.
            if (_asked && !force)
            {
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] The world has already been asked this session.");
                return false;
            }

            List<SharedPin> stale = Unknown(asked);

            if (stale.Count == 0)
            {
                _asked = true;
                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Nothing to ask the world about: every marker knows what it is.");
                return false;
            }

            // Set before the ask is known to start. A failed or truncated ask is not repeated this
            // session unless Run is forced or Reset is called.
            _asked = true;
            // At most PerAsk markers go out in one ask. For example, with 1000 unknown, only the
            // first 400 in ClientPins order are asked. Markers left unmatched stay unknown and
            // take slots again in a forced run.
            if (stale.Count > PerAsk) stale.RemoveRange(PerAsk, stale.Count - PerAsk);

            List<Vector3> where = new List<Vector3>(stale.Count);
            foreach (SharedPin pin in stale) where.Add(pin.Pos);
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Asking the world about " + where.Count +
                " marker(s) that do not know what they are.");

            bool asking = LocationNames.AskStanding(where, delegate(List<List<string>> answers)
            {
                int settled = 0;
                int kept = 0;
                int named = 0;
                int erased = 0;
                Dictionary<string, int> byIcon = new Dictionary<string, int>();

                // answers is read in parallel with stale, index for index. Only as many as both
                // lists hold are handled.
                for (int i = 0; i < stale.Count && i < answers.Count; i++)
                {
                    bool nothing = stale[i].SaysNothing;
                    string prefab = Pick(stale[i], answers[i]);
                    // Only the first 12 refusals are described, but every refusal is counted in
                    // kept.
                    if (string.IsNullOrEmpty(prefab)) { if (kept < 12)
                    {
                        // Why nothing matched it, said where it is and what it wears, with
                        // up to five things standing there and the place itself.
                        List<string> here = new List<string>();
                        List<string> any = answers[i];
                        for (int k = 0; k < any.Count; k++)
                        {
                            if (string.IsNullOrEmpty(any[k])) continue;
                            // The last answer is the place itself. It is listed even when five
                            // things are already there.
                            bool place = k == any.Count - 1;
                            // The place itself is the last answer and is always named.
                            if (!(here.Count < 5 || place)) continue;
                            string had = Catalog.IconFor(any[k]);
                            here.Add((place ? "[place] " : "") + any[k] + " -> " +
                                (string.IsNullOrEmpty(had) ? "(no line)" : had));
                        }
                        TheGreatestMapMod.Log.LogInfo("[TheGreatestMap]   refused at " +
                            stale[i].Pos.x.ToString("0") + ", " + stale[i].Pos.z.ToString("0") +
                            " (wears " + (IconRegistry.Normalize(stale[i].Icon) ?? "nothing") +
                            "): " + (here.Count == 0 ? "nothing standing there" : string.Join(", ", here.ToArray())));
                    } kept++; continue; }

                    // A marker that says nothing, standing for something already
                    // marked: erase it rather than name it.
                    if (nothing && ClientPins.AlreadyStandsFor(prefab, stale[i].Pos))
                    {
                        ClientPins.RemoveStale(stale[i].Key);
                        erased++;
                        continue;
                    }

                    ClientPins.Reidentify(stale[i], prefab);
                    settled++;
                    if (nothing) named++;

                    int sofar; byIcon.TryGetValue(prefab, out sofar);
                    byIcon[prefab] = sofar + 1;
                }

                // A run that only erased markers does not restyle.
                if (settled > 0) ClientPins.Restyle();

                TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Asked the world about " + stale.Count +
                    " marker(s) that did not know what they were: settled " + settled + ", left " + kept +
                    " alone because nothing there matched what the marker looks like." +
                    (named > 0 ? " " + named + " of those had nothing on them at all and were named by what stands there." : "") +
                    (erased > 0 ? " " + erased + " stood for something already marked and were erased instead." : ""));
                foreach (KeyValuePair<string, int> line in byIcon)
                    TheGreatestMapMod.Log.LogInfo("[TheGreatestMap]   " + line.Key + ": " + line.Value);
            });

            if (!asking) TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not ask the world: " +
                "there is nobody to ask yet. The markers keep their icons and are asked about again at " +
                "the next login.");
            return asking;
        }

        /// <summary>First prefab among the answers that maps to the marker's icon.</summary>
        private static string Pick(SharedPin pin, List<string> standing)
        {
            if (pin == null || standing == null) return null;

            string wants = IconRegistry.Normalize(pin.Icon);

            // A marker with an icon says which thing it is about: the thing that
            // agrees with what it already wears is named, and a place that agrees
            // with nothing is left alone.
            if (string.IsNullOrEmpty(wants))
            {
                // Without an icon, only a marker that says nothing is named, by
                // the first thing standing there that has a line.
                if (!pin.SaysNothing) return null;
                // The answers are taken in the order the world gave them. "Nearest" is simply the
                // first one with a catalog icon.
                return Nearest(standing);
            }

            foreach (string prefab in standing)
            {
                if (string.IsNullOrEmpty(prefab)) continue;

                string got = Catalog.IconFor(prefab);
                if (string.IsNullOrEmpty(got)) continue;

                // The new line must name the same kind of thing: a tree in a
                // city must not claim the place is a forest, even though the
                // world (not us) says what is there.
                if (IconRegistry.SameKey(got, wants)) return prefab;
            }
            return null;
        }

        private static string Nearest(List<string> standing)
        {
            foreach (string prefab in standing)
                if (!string.IsNullOrEmpty(prefab) && !string.IsNullOrEmpty(Catalog.IconFor(prefab))) return prefab;
            return null;
        }
    }
}
