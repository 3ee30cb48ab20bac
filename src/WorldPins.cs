/*
 * Sorts the game's None-type pins into five kinds by the nearest known location within 16 units,
 * counts them, and hides the ones whose kind is switched off. It also writes the switch state as
 * the HiddenLandmarks text. Known locations come from Ask, which reads them again at most every 30
 * seconds of unscaled time, or at once for a new ZoneSystem instance. Ask also clears the cache of
 * pin kinds, so pins are sorted again against the new list. Recount rebuilds the positions behind
 * the counts. AfterLayout switches off the UI elements of pins that are not to be seen and sets
 * the boss names on this mod's boss marks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    // The landmarks the game pins for the world (its None-type pins: the center, boss altars,
    // traders, Hildir's camps and the rest), told apart by the location they stand on, with a
    // switch for each kind kept in HiddenLandmarks; and the world's known locations.
    internal static class WorldPins
    {
        internal enum Kind { Center, Boss, Trader, Hildir, Other }

        /// <summary>
        /// Kinds fixes the order used to write HiddenLandmarks, so the text always follows that
        /// order: hiding Trader and then Boss writes "Boss,Trader".
        /// </summary>
        private static readonly Kind[] Kinds = { Kind.Center, Kind.Boss, Kind.Trader, Kind.Hildir, Kind.Other };
        // How far from a location its pin may stand.
        private const float Near = 16f;
        private const float AskEvery = 30f;

        private static readonly Dictionary<Kind, List<Vector3>> _spots = new Dictionary<Kind, List<Vector3>>();
        /// <summary>
        /// Caches each pin's kind; it is cleared by Recount and Ask, and wiped whole once it passes
        /// 4096 entries.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, Kind> _pinKinds = new Dictionary<Minimap.PinData, Kind>();
        private static readonly List<KeyValuePair<Vector3, string>> _known = new List<KeyValuePair<Vector3, string>>();
        /// <summary>
        /// The ZoneSystem instance that _known was read from; a different instance makes Known and
        /// KindAt ask again.
        /// </summary>
        private static ZoneSystem _knownFor;
        private static float _nextAsk;
        private static HashSet<Kind> _hidden;
        /// <summary>
        /// The text the hidden set was last parsed from or written as; while the setting is
        /// unbound, it alone carries the switches.
        /// </summary>
        private static string _hiddenFrom;

        internal static bool CustomBoss => TgmConfig.CustomBossMarkers != null && TgmConfig.CustomBossMarkers.Value;
        internal static bool CustomHildir => TgmConfig.CustomHildirMarkers != null && TgmConfig.CustomHildirMarkers.Value;

        // --- The switches ---------------------------------------------------------------

        private static HashSet<Kind> Hidden()
        {
            string text = TgmConfig.HiddenLandmarks != null ? TgmConfig.HiddenLandmarks.Value ?? "" : _hiddenFrom ?? "";
            // The set is parsed again only when the setting's text differs from the last text
            // seen, so a change made elsewhere, such as by ShowEverything, is picked up.
            if (_hidden != null && text == _hiddenFrom) return _hidden;
            _hidden = new HashSet<Kind>();
            foreach (string raw in text.Split(','))
                if (Enum.TryParse(raw.Trim(), true, out Kind kind)) _hidden.Add(kind);
            _hiddenFrom = text;
            return _hidden;
        }

        internal static void ForgetHidden() { _hidden = null; }

        internal static int HiddenCount() => Hidden().Count;

        internal static bool Wanted(Kind kind) => !Hidden().Contains(kind);

        // Whether the game's own pins of a kind are drawn: wanted, and not stood in for by this mod's.
        internal static bool Drawn(Kind kind) =>
            Wanted(kind) && !(kind == Kind.Boss && CustomBoss) && !(kind == Kind.Hildir && CustomHildir);

        internal static void SetDrawn(Kind kind, bool show)
        {
            HashSet<Kind> hidden = Hidden();
            // Add and Remove return false when the set already agrees, so a call that changes
            // nothing writes nothing and restyles nothing.
            if (!(show ? hidden.Remove(kind) : hidden.Add(kind))) return;
            List<string> names = new List<string>();
            foreach (Kind one in Kinds) if (hidden.Contains(one)) names.Add(one.ToString());
            // _hiddenFrom is set to the new text before the setting is written, so the next Hidden
            // call sees matching text and keeps this set.
            _hiddenFrom = string.Join(",", names.ToArray());
            if (TgmConfig.HiddenLandmarks != null) TgmConfig.HiddenLandmarks.Value = _hiddenFrom;
            ClientPins.Restyle();
        }

        internal static void Toggle(Kind kind) => SetDrawn(kind, !Wanted(kind));

        internal static void SetAll(bool show)
        {
            foreach (Kind kind in Kinds) SetDrawn(kind, show);
        }

        internal static bool AnyShown()
        {
            // A kind counts only when it has pins on the map and the game's pins are drawn; with
            // CustomBoss on, boss altars never count here.
            foreach (Kind kind in Kinds) if (CountOf(kind) > 0 && Drawn(kind)) return true;
            return false;
        }

        // --- Counts and words -------------------------------------------------------------

        internal static void Recount(Minimap map)
        {
            // Both are emptied even for a null map, so every count then reads 0.
            _spots.Clear();
            _pinKinds.Clear();
            if (map == null) return;
            foreach (Minimap.PinData pin in Access.Pins(map))
            {
                if (!IsLandmark(pin)) continue;
                Kind kind = KindOfPin(pin);
                if (!_spots.TryGetValue(kind, out List<Vector3> at)) _spots[kind] = at = new List<Vector3>();
                at.Add(pin.m_pos);
            }
        }

        internal static int CountOf(Kind kind) => _spots.TryGetValue(kind, out List<Vector3> at) ? at.Count : 0;

        internal static int ShownCount(Kind kind) => Drawn(kind) ? CountOf(kind) : 0;

        internal static List<Vector3> Spots(Kind kind) =>
            _spots.TryGetValue(kind, out List<Vector3> at) ? new List<Vector3>(at) : new List<Vector3>();

        internal static string Label(Kind kind)
        {
            switch (kind)
            {
                case Kind.Center: return "The World's Center";
                case Kind.Boss: return "Boss Altars";
                case Kind.Trader: return "Traders";
                case Kind.Hildir: return "Hildir's Quests";
                default: return "Other Landmarks";
            }
        }

        internal static string IconKey(Kind kind)
        {
            switch (kind)
            {
                case Kind.Boss: return Categories.DefaultIcon(Category.BossAltar);
                case Kind.Trader: return Categories.DefaultIcon(Category.Trader);
                case Kind.Hildir: return Categories.DefaultIcon(Category.HildirQuest);
                default: return IconRegistry.KeyForVanilla((int)Minimap.PinType.None);
            }
        }

        internal static string Tip(Kind kind) =>
            "The " + Label(kind).ToLowerInvariant() + " the game pins for the world by itself. The switch puts its pins away and " +
            "brings them back; nothing is erased.";

        // --- The world's locations --------------------------------------------------------

        // Reads the world's locations again: the ones it holds where the world is here, and the
        // ones it shows with an icon everywhere.
        internal static void Ask()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) { _known.Clear(); _knownFor = null; return; }
            // If the instance is the same and less than 30 seconds have passed since the last
            // read, the list stays as it is.
            if (ReferenceEquals(zs, _knownFor) && Time.unscaledTime < _nextAsk) return;
            _knownFor = zs;
            _nextAsk = Time.unscaledTime + AskEvery;
            _known.Clear();
            // Pin kinds were found against the old list, so they are cleared together with it.
            _pinKinds.Clear();
            foreach (LocationNames.Placed place in LocationNames.Snapshot())
                _known.Add(new KeyValuePair<Vector3, string>(place.Pos, place.Prefab));
            Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>();
            // An exception from GetLocationIcons is swallowed, and any entries read before it are
            // still used.
            try { zs.GetLocationIcons(icons); }
            catch (Exception) { }
            foreach (KeyValuePair<Vector3, string> icon in icons)
                if (LocationAt(icon.Key) == null) _known.Add(icon);
        }

        internal static IEnumerable<KeyValuePair<Vector3, string>> Known()
        {
            // Known runs Ask only for a new ZoneSystem instance, so by itself it does not refresh
            // the list on the 30-second timer.
            if (!ReferenceEquals(ZoneSystem.instance, _knownFor)) Ask();
            return _known;
        }

        internal static string LocationAt(Vector3 pos)
        {
            string best = null;
            // Starting at Near means only places within 16 units count; a place as close as the
            // best so far replaces it, so of places at 5 and 12 units the 5-unit one wins, and of
            // two at 5 the later one wins.
            float bestDistance = Near;
            foreach (KeyValuePair<Vector3, string> place in _known)
            {
                float d = Geo.FlatDistance(place.Key, pos);
                if (d > bestDistance) continue;
                best = place.Value;
                bestDistance = d;
            }
            return best;
        }

        internal static Kind? KindAt(Vector3 pos)
        {
            if (!ReferenceEquals(ZoneSystem.instance, _knownFor)) Ask();
            string location = LocationAt(pos);
            if (location == null) return null;
            // Any location whose prefab name starts with StartTemple is the world's center; this
            // is checked before the catalog.
            if (location.StartsWith("StartTemple", StringComparison.OrdinalIgnoreCase)) return Kind.Center;
            switch (Catalog.CategoryOf(location))
            {
                case Category.BossAltar: return Kind.Boss;
                case Category.Trader: return Kind.Trader;
                case Category.HildirQuest: return Kind.Hildir;
                default: return Kind.Other;
            }
        }

        private static bool IsLandmark(Minimap.PinData pin) =>
            pin != null && pin.m_type == Minimap.PinType.None && !VanillaPins.Drew(pin);

        private static Kind KindOfPin(Minimap.PinData pin)
        {
            if (_pinKinds.TryGetValue(pin, out Kind kind)) return kind;
            // Wiping the whole cache past 4096 entries keeps it bounded; kinds are found again as
            // pins come up.
            if (_pinKinds.Count > 4096) _pinKinds.Clear();
            // A pin with no known location within 16 units is sorted as Other.
            return _pinKinds[pin] = KindAt(pin.m_pos) ?? Kind.Other;
        }

        // --- Each map update --------------------------------------------------------------

        // Puts away the landmarks switched off, the game's pins this mod's own stand in for, and the
        // places hidden by hand; writes the boss names on this mod's boss marks as asked.
        internal static void AfterLayout(Minimap map)
        {
            if (map == null) return;
            bool bossNames = TgmConfig.ShowBossLabels == null || TgmConfig.ShowBossLabels.Value;
            bool rebuild = false;
            foreach (Minimap.PinData pin in Access.Pins(map))
            {
                if (pin == null) continue;
                // This mod's boss marks are never hidden here; only their names are set, and
                // rebuild records whether any name changed.
                if (OwnMarks.IsBossMark(pin)) { rebuild |= BossName(pin, bossNames); continue; }
                bool landmark = pin.m_type == Minimap.PinType.None, boss = pin.m_type == Minimap.PinType.Boss;
                // The && binds before the ||: this skips pins that are none of a landmark, a game
                // boss pin or a Hildir mark, and also any pin that VanillaPins drew.
                if (!landmark && !boss && !OwnMarks.IsHildirMark(pin) || VanillaPins.Drew(pin)) continue;
                // A landmark is hidden when its kind is not Drawn, and a game boss pin is hidden
                // when CustomBoss is on.
                bool hide = landmark ? !Drawn(KindOfPin(pin)) : boss ? CustomBoss : CustomHildir;
                // A site that OwnMarks does not show is hidden whatever its kind.
                hide |= !OwnMarks.SiteShown(pin);
                // This method only switches elements off, and only ones that are still active;
                // nothing here switches them back on.
                if (hide && pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf) pin.m_uiElement.gameObject.SetActive(false);
            }
            // Any changed boss name sets the map's pin-update flag through Access.
            if (rebuild) Access.PinUpdateRequired(map) = true;
        }

        private static bool BossName(Minimap.PinData pin, bool shown)
        {
            foreach (OwnMarks.Mark mark in OwnMarks.Marks)
            {
                if (!ReferenceEquals(mark.Pin, pin)) continue;
                // With labels off, or with no name, the pin's name is set to empty.
                string want = shown ? mark.Name ?? "" : "";
                // Only the first mark holding this pin decides, and true is returned only when its
                // name actually changed.
                if (pin.m_name == want) return false;
                pin.m_name = want;
                return true;
            }
            return false;
        }
    }
}
