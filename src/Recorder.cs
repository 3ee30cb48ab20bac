using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // Writes a marker for what the player finds. Things the player meets come from the
    // interaction patches through the ledger, places in view from Landmarks.Sighted; each goes
    // through the catalog and the settings, and a new marker is lit. What cannot be written yet
    // (its group or kind not recorded, in the base, the map not loaded) waits in the ledger for a
    // while, so switching it on fills in what the player walked past recently.
    internal static class Recorder
    {
        private const float Every = 1f;
        // How long a find not written is remembered.
        private const float KeepSeconds = 600f;
        // Places looked at around the player for the ones walked past.
        private const int Around = 12;

        private static float _next;

        internal static void Reset()
        {
            _next = 0f;
        }

        // Once a second: the place in view, the places walked past, and what is still waiting.
        internal static void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            Player me = Player.m_localPlayer;
            if (me == null || !PersonalMap.Loaded) return;

            Found seen = Landmarks.Sighted(me, GameCamera.instance);
            if (seen != null && !DiscoveryLedger.IsRecorded(seen.Key))
                DiscoveryLedger.Note(seen.Source, seen.Pos, seen.Radius, true, false);

            // A place the catalog does not take now (its group is not recorded) is remembered for
            // when it is. Structures are marked building by building, never as a place.
            Vector3 here = me.transform.position;
            foreach (LocationIndex.Entry e in LocationIndex.Nearest(here, Around))
            {
                if (Geo.FlatDistance(here, e.Pos) > TgmConfig.LookDistanceFor(Category.Structure) + e.Radius) continue;
                string key = DiscoveryLedger.KeyOf(e.Prefab, e.Pos);
                if (DiscoveryLedger.IsRecorded(key) || DiscoveryLedger.IsPending(key)) continue;
                Category? kind = Catalog.CategoryOf(e.Prefab);
                if (kind == null || kind.Value == Category.Structure || Catalog.TryClassifyLocation(e, out Found _)) continue;
                DiscoveryLedger.Note(e.Prefab, e.Pos, e.Radius, true, false);
            }

            DiscoveryLedger.Retry(Time.time - KeepSeconds);
        }

        // Writes the marker for one thing met, when everything allows it now. True when it is
        // settled: written, already marked (crossed off if it is used up), erased there on
        // purpose, or nothing a place marker is written for.
        internal static bool Write(DiscoveryLedger.Met met)
        {
            if (met == null || !PersonalMap.Loaded || Player.m_localPlayer == null) return false;
            Found found;
            bool known = met.Place
                ? Catalog.TryClassifyLocation(new LocationIndex.Entry { Prefab = met.Prefab, Pos = met.Pos, Radius = met.Radius }, out found)
                : Catalog.TryClassifyPrefab(null, met.Prefab, met.Pos, out found);
            if (!known) return false;
            if (met.Place && found.Cat == Category.Structure) return true;
            bool cleared = found.Cleared || met.Cleared;

            if (!TgmConfig.CategoryEnabled.TryGetValue(found.Cat, out ConfigEntry<bool> enabled) || !enabled.Value) return false;
            bool inBaseToo = TgmConfig.RecordInBase != null && TgmConfig.RecordInBase.Value;
            if (!inBaseToo && DiscoveryLedger.InBase(found.Pos)) return false;

            // The same spacing rules a survey writes by (Admin.Consider).
            float spacing = TgmConfig.MarkerSpacing.TryGetValue(found.Cat, out ConfigEntry<float> configured) ? configured.Value : 1f;
            float radius = Mathf.Max(spacing, found.Radius);
            Vector3 at = found.DedupeCenter;
            if (ClientPins.HasPinNear(found.Icon, at, radius))
            {
                if (cleared) ClientPins.TryCheckOff(found.Icon, at, radius, out PinKey _);
                return true;
            }
            if (ClientPins.IsSuppressed(found.Icon, at, radius)) return true;

            float labelSpacing = TgmConfig.LabelSpacing.TryGetValue(found.Cat, out ConfigEntry<float> l) ? l.Value : 0f;
            float labelRadius = labelSpacing > 0 ? Mathf.Max(labelSpacing, found.Radius) : labelSpacing;
            bool label = labelSpacing >= 0 && !ClientPins.HasLabeledPinNear(found.Icon, found.Name, at, labelRadius);

            SharedPin made = ClientPins.CreateShared(label ? found.Name : "", found.Pos, found.Icon,
                found.Cat.ToString(), true, cleared, found.Source);
            if (made == null) return false;
            Reveals.Add(made.Key);
            return true;
        }
    }
}
