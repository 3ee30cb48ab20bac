using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // Brings markers written by older versions up to date. It runs once, a short delay after
    // the world is loaded, and a map stamped as tidied skips the bulk passes on later joins.
    internal static class Migrations
    {
        const float DelaySeconds = 5f;

        static bool _done;
        static float _at;

        // A map stamped with this version or later has already been brought up to date.
        const string NeededUpTo = "4.8.6";

        static bool AlreadyTidied()
        {
            Version stamped = Stamp(PersonalMap.Label);
            if (stamped == null) return false;
            // Version compares each part as a number, so a stamp of 4.18.2 counts as at or after
            // 4.8.6 (18 > 8), where comparing the strings would get it wrong.
            try { return stamped >= new Version(NeededUpTo); }
            catch (Exception) { return false; }
        }

        // The version this map was last tidied by, or null: an unreadable stamp, or none at
        // all, is a map this release has not dealt with.
        static Version Stamp(string map)
        {
            string tidied = Progress.MapsTidied;
            // An empty record, or a map with no label, reads as never tidied, so the bulk passes
            // run.
            if (string.IsNullOrEmpty(tidied) || string.IsNullOrEmpty(map)) return null;
            foreach (string entry in tidied.Split(';'))
            {
                // The name runs up to the last '='. An entry with nothing before it (eq of 0), or
                // with no '=' at all, is passed over.
                int eq = entry.LastIndexOf('=');
                if (eq <= 0) continue;
                if (string.Equals(entry.Substring(0, eq).Trim(), map, StringComparison.Ordinal))
                {
                    // The first entry naming this map decides. An unreadable version there counts
                    // as no stamp rather than falling through to later entries.
                    try { return new Version(entry.Substring(eq + 1).Trim()); }
                    catch (Exception) { return null; }
                }
            }
            return null;
        }

        // Remember that this map needs no more bulk work, so the next join skips it.
        static void MarkTidied()
        {
            string map = PersonalMap.Label;
            // A map with no id has no name of its own to keep, and a name carrying the
            // delimiters would read back as a different map -- so it is simply not remembered
            // this time.
            if (string.IsNullOrEmpty(map) || map.IndexOf('=') >= 0 || map.IndexOf(';') >= 0) return;

            // Rewrite rather than append, so a map keeps a single entry.
            var kept = new List<string>();
            foreach (string part in Progress.MapsTidied.Split(';'))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;
                int eq = entry.LastIndexOf('=');
                // Entries for other maps, and entries that cannot be read as name=version, are
                // carried over unchanged. Only this map's old entry is dropped before the new one
                // is added.
                if (eq <= 0 || !string.Equals(entry.Substring(0, eq).Trim(), map, StringComparison.Ordinal))
                    kept.Add(entry);
            }
            kept.Add(map + "=" + TheGreatestMapMod.Version);
            Progress.MapsTidied = string.Join(";", kept.ToArray());
        }

        // Let the next world join run the pass again in one game session.
        internal static void Reset()
        {
            _done = false;
            _at = 0f;
            Repair.Reset();
        }

        internal static void Update()
        {
            if (_done) return;
            if (Player.m_localPlayer == null) return;
            if (!PersonalMap.Loaded) return;

            // Zero means the wait has not started. The first frame with a player and a loaded map
            // starts it: at 12.3 s of unscaled time, the passes run on the first frame at or after
            // 17.3 s. Unscaled time keeps a paused or slowed game from stretching the delay.
            if (_at == 0f) { _at = Time.unscaledTime + DelaySeconds; return; }
            if (Time.unscaledTime < _at) return;

            // Set before running, so a pass that throws is logged once rather than retried every
            // frame; only Reset lets it run again.
            _done = true;
            try { Run(); }
            catch (Exception ex)
            {
                TheGreatestMapMod.Log.LogError("[TheGreatestMap] Bringing the map up to date failed: " + ex);
            }
        }

        static void Run()
        {
            if (AlreadyTidied())
            {
                // Repair still runs on every join; only the bulk passes below are skipped.
                Repair.Run(false, false);
                TheGreatestMapMod.Log.LogInfo(
                    "[TheGreatestMap] This map was already brought up to date by " + Stamp(PersonalMap.Label) +
                    " or later, so the passes that fill in markers written by older versions are skipped.");
                return;
            }

            Identify.Result identified = Identify.Run(true, false);
            int identifiedN = identified.Matched;
            if (identified.Corrected > 0)
            {
                TheGreatestMapMod.Log.LogInfo(
                    "[TheGreatestMap] " + identified.Corrected + " marker(s) name something the catalog no longer calls " +
                    "what they are. Nothing is done about that by itself, because a catalog is a setting and trimming a line from one would otherwise cost every marker written from it: tgm_identify apply clears them when you want it.");
            }
            int named = NameTheKindOnly();
            int restored = KindTheHandPlaced();
            int retired = RetireWhatTheGameMarks();
            int unnamed = UnnameWhatTheIconSays();
            int forgotten = ForgetKindsGuessedFromADot();

            // Repair runs before the stamp here, just as it runs on the already-tidied path.
            Repair.Run(false, false);
            // Stamp before the nothing-to-change return below, so that case is recorded too.
            MarkTidied();

            if (identifiedN == 0 && named == 0 && restored == 0 && retired == 0 && unnamed == 0 && forgotten == 0)
            {
                TheGreatestMapMod.Log.LogInfo(
                    "[TheGreatestMap] Nothing on this map needed bringing up to date; it is marked as tidied by " + TheGreatestMapMod.Version + " and those passes will not run on it again.");
                return;
            }

            // Restyling happens only when some pass reported a change; a map where every count is
            // zero returns above without it.
            ClientPins.Restyle();

            var did = new List<string>();
            if (identifiedN > 0) did.Add("worked out what " + identifiedN + " marker(s) stand for");
            if (named > 0) did.Add("said of " + named + " that their kind is the whole answer");
            if (restored > 0) did.Add("gave " + restored + " placed by hand their kind back");
            if (retired > 0) did.Add("retired " + retired + " marker(s) for things the game marks by itself");
            if (unnamed > 0) did.Add("took the name off " + unnamed + " spawner marker(s), whose icon says it");
            if (forgotten > 0) did.Add("stopped calling " + forgotten + " marker(s) that know nothing about themselves a dungeon");
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] Brought the map up to date: " + string.Join(", ", did.ToArray()) +
                                          ". Markers written before the mod recorded what a thing is " +
                                          "are filled in once, here, so nobody has to run anything -- and once, is once: " +
                                          "this map is marked as tidied by " + TheGreatestMapMod.Version + " and these passes will not run on it again.");
        }

        // Clears the kind of automatic markers without a source whose icon is missing or the
        // default one.
        static int ForgetKindsGuessedFromADot()
        {
            int n = 0;
            // Each pass walks a copy of the marker list, so markers it changes during the loop do
            // not disturb the enumeration.
            foreach (SharedPin pin in new List<SharedPin>(ClientPins.All))
            {
                if (pin == null || !pin.Auto || !string.IsNullOrEmpty(pin.Source) || string.IsNullOrEmpty(pin.Kind)) continue;
                if (!string.IsNullOrEmpty(pin.Icon) && !IconRegistry.SameKey(pin.Icon, "pin:Icon3")) continue;
                pin.SetKind(""); n++;
            }
            return n;
        }

        // Gives hand-placed markers without a stored kind the kind their icon stands for.
        static int KindTheHandPlaced()
        {
            int restored = 0;
            foreach (SharedPin pin in new List<SharedPin>(ClientPins.All))
            {
                // Only hand-placed markers with an empty stored kind and a stored icon without the
                // "pin:" prefix are considered. An icon the inference cannot place leaves the
                // marker as it was.
                if (pin == null || pin.Auto || !string.IsNullOrEmpty(pin.StoredKind)) continue;

                string icon = pin.StoredIcon;
                if (string.IsNullOrEmpty(icon) || icon.StartsWith("pin:", StringComparison.Ordinal)) continue;

                Category? kind = KindInference.FromIcon(icon);
                if (kind == null) continue;

                pin.Kind = kind.Value.ToString();
                ClientPins.UpdateMarker(pin);
                restored++;
            }
            return restored;
        }

        // Names automatic markers without a source by their kind alone, so they can be searched for.
        static int NameTheKindOnly()
        {
            int n = 0;
            foreach (SharedPin pin in new List<SharedPin>(ClientPins.All))
            {
                if (pin == null || !pin.Auto) continue;
                if (!string.IsNullOrEmpty(pin.Source)) continue;

                Category? kind = ClientPins.KindOf(pin);
                if (kind == null || Categories.UsesPrefabList(kind.Value)) continue;   // nothing to guess

                ClientPins.Reidentify(pin, SharedPin.KindOnly(kind.Value));
                n++;
            }
            return n;
        }

        // Takes the name off automatic spawner markers whose name is just the catalog's name for
        // their source, when the spawner label spacing is negative.
        static int UnnameWhatTheIconSays()
        {
            int n = 0;
            foreach (SharedPin pin in new List<SharedPin>(ClientPins.All))
            {
                if (pin == null || !pin.Auto || string.IsNullOrEmpty(pin.Name)) continue;
                Category? kind = ClientPins.KindOf(pin);
                ConfigEntry<float> spacing;
                if (!kind.HasValue || kind.Value != Category.Spawner
                    || !TgmConfig.LabelSpacing.TryGetValue(kind.Value, out spacing) || spacing.Value >= 0f
                    || !string.Equals(pin.Name, Catalog.NameForSource(pin.Source), StringComparison.Ordinal)) continue;
                ClientPins.RenameMarker(pin.Key, "");
                n++;
            }
            return n;
        }

        static int RetireWhatTheGameMarks()
        {
            return ClientPins.DropWhatTheGameMarks();
        }

    }
}
