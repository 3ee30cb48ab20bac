/*
 * Builds the fish and big-game pick lists for the map's category menus, watches for map markers
 * that have lost their backing record, and draws a temporary faded preview of survey spots.
 * Sightings builds each list from live game data on first use, sorts it by label and caches it,
 * and Invalidate drops both caches so the next Offered call rebuilds them. StrayWatch polls
 * ClientPins every five seconds of unscaled time and logs only when the stray count changes.
 * SurveyPreview keeps track of the pins it adds to the Minimap, removes them once Locate no longer
 * points at them, and calls ClientPins.Restyle after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheGreatestMap
{
    internal static class Sightings
    {
        internal struct Offer
        {
            internal string Icon;
            internal string Label;
        }

        /// <summary>
        /// A null cache means not built yet or built empty, because Settle turns an empty list into
        /// null, so an empty result is retried on every Offered call, for example until ObjectDB
        /// has loaded.
        /// </summary>
        private static List<Offer> _fish;
        private static List<Offer> _big;
        /// <summary>
        /// Shared empty list returned for other categories and for empty caches, so callers must
        /// not add to it.
        /// </summary>
        private static readonly List<Offer> None = new List<Offer>();
        internal static void Invalidate() { _fish = null; _big = null; }

        internal static List<Offer> Offered(Category kind)
        {
            if (kind == Category.Fish) { if (_fish == null) _fish = Settle(Swimming()); return _fish ?? None; }
            if (kind == Category.BigGame) { if (_big == null) _big = Settle(Roaming()); return _big ?? None; }
            return None;
        }
        /// <summary>
        /// An empty list becomes null, which leaves the cache unset and makes the next Offered call
        /// rebuild it.
        /// </summary>
        private static List<Offer> Settle(List<Offer> made) { return made.Count == 0 ? null : made; }

        /// <summary>
        /// Returns null while no fish are known; otherwise Fish if the icon matches any fish offer,
        /// and BigGame for every other icon, including icons that are not in the big-game list.
        /// </summary>
        internal static Category? Refile(string icon)
        {
            List<Offer> fish = Offered(Category.Fish);
            if (fish.Count == 0) return null;
            foreach (Offer o in fish) if (IconRegistry.SameKey(o.Icon, icon)) return Category.Fish;
            return Category.BigGame;
        }

        internal static string NameFor(Category kind, string icon)
        {
            // Null for any other category, and also for an icon that is not in that category's
            // list.
            if (kind != Category.Fish && kind != Category.BigGame) return null;
            foreach (Offer o in Offered(kind))
                if (IconRegistry.SameKey(o.Icon, icon)) return o.Label;
            return null;
        }

        private sealed class Quarry
        {
            internal readonly string Creature;
            internal readonly string Trophy;
            internal readonly string Called;
            internal Quarry(string creature, string trophy, string called) { Creature = creature; Trophy = trophy; Called = called; }
        }

        /// <summary>
        /// Each entry holds the creature prefab name, its trophy item and an English fallback
        /// label.
        /// </summary>
        private static readonly Quarry[] BigGame =
        {
            new Quarry("Serpent", "TrophySerpent", "Serpent"), new Quarry("BonemawSerpent", "TrophyBonemawSerpent", "Bonemaw serpent"),
            new Quarry("Bjorn", "TrophyBjorn", "Bear"), new Quarry("Unbjorn", "TrophyBjornUndead", "Vile"),
            new Quarry("Gjall", "TrophyGjall", "Gjall"), new Quarry("Deer", "TrophyDeer", "Deer"),
            new Quarry("Troll", "TrophyForestTroll", "Troll"), new Quarry("FallenValkyrie", "TrophyFallenValkyrie", "Fallen valkyrie"),
            new Quarry("SeekerBrute", "TrophySeekerBrute", "Seeker soldier"), new Quarry("Lox", "TrophyLox", "Lox"),
            new Quarry("StoneGolem", "TrophySGolem", "Stone golem"), new Quarry("Abomination", "TrophyAbomination", "Abomination"),
            new Quarry("Asksvin", "TrophyAsksvin", "Asksvin"), new Quarry("Morgen", "TrophyMorgen", "Morgen"),
        };

        // Asks the creature's prefab for its localized name; falls back to the table's English name.
        private static string Named(Quarry one)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject prefab = scene != null ? scene.GetPrefab(one.Creature) : null;
                Character chara = prefab != null ? prefab.GetComponent<Character>() : null;
                string key = chara != null ? chara.m_name : null;
                if (!string.IsNullOrEmpty(key) && Localization.instance != null)
                {
                    string spelt = Localization.instance.Localize(key);
                    // A result that is empty or begins with "[" is not used, so the table's label
                    // is returned instead.
                    if (!string.IsNullOrEmpty(spelt) && !spelt.StartsWith("[")) return spelt;
                }
            }
            catch (Exception)
            {
            }
            // Also reached when any game lookup above throws, since the catch swallows the
            // exception.
            return one.Called;
        }

        private static List<Offer> Roaming()
        {
            List<Offer> made = new List<Offer>();
            foreach (Quarry one in BigGame)
            {
                // A creature is only offered when PickItem returns an icon for its trophy, so
                // creatures whose trophy is not found are left out of the list.
                string icon = IconRegistry.PickItem(new string[] { one.Trophy });
                if (icon != null) made.Add(new Offer { Icon = icon, Label = Named(one) });
            }
            Alphabetically(made);
            return made;
        }

        private static List<Offer> Swimming()
        {
            List<Offer> made = new List<Offer>();
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return made;
            foreach (GameObject item in db.m_items)
            {
                if (item == null) continue;
                // Items whose prefab name contains "cooked", in any letter case, are skipped.
                if (item.name.IndexOf("cooked", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                ItemDrop drop;
                // An exception from GetComponent skips that item rather than stopping the scan.
                try { drop = item.GetComponent<ItemDrop>(); } catch (Exception) { continue; }
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                if (drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish) continue;
                // The icon key is "item:" plus the prefab name, and the label falls back to the
                // prefab name when DisplayName returns null.
                string icon = "item:" + item.name;
                string label = IconRegistry.DisplayName(icon) ?? item.name;
                made.Add(new Offer { Icon = icon, Label = label });
            }
            Alphabetically(made);
            return made;
        }

        private static void Alphabetically(List<Offer> made)
        {
            // Compares labels with case ignored under the current culture; List.Sort is not
            // stable, so offers with equal labels may change order.
            made.Sort(delegate(Offer a, Offer b) { return string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase); });
        }
    }

    internal static class StrayWatch
    {
        private const float Every = 5f;
        /// <summary>
        /// Unscaled time of the next check; Reset sets it to 0 so the first Update checks at once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Stray count at the last report, compared with the new count to decide what to log.
        /// </summary>
        private static int _said;

        internal static void Reset() { _next = 0f; _said = 0; }

        private static string Now { get { return DateTime.Now.ToString("HH:mm:ss"); } }

        internal static void Update()
        {
            if (Minimap.instance == null) return;
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Every;
            int stray, other;
            ClientPins.StrayPins(out stray, out other);
            // Example: with _said 2, a count of 5 warns that 3 were lost with 5 on the map; a
            // later count of 1 logs that 4 went with 1 left, and a count of 0 after that logs that
            // the 1 is off the map.
            if (stray == _said) return;
            int before = _said;
            _said = stray;
            if (stray > before)
            {
                TheGreatestMapMod.Log.LogWarning(
                    string.Format("[TheGreatestMap] {0} {1} marker(s) of this mod's lost the record behind them ", Now, stray - before)
                    + string.Format("({0} on the map now with none). They are drawn but cannot be hidden, counted or ", stray)
                    + "identified, and they wear whatever picture their number means this session. They are kept out of the character file, and tgm_clearlocal takes them off the map at once.");
                return;
            }
            TheGreatestMapMod.Log.LogInfo(stray == 0
                ? string.Format("[TheGreatestMap] {0} the {1} marker(s) with no record behind them are off the map.", Now, before)
                : string.Format("[TheGreatestMap] {0} {1} marker(s) with no record behind them went; {2} left.", Now, before - stray, stray));
        }
    }

    internal static class SurveyPreview
    {
        /// <summary>
        /// At most this many pins are drawn per Show call, and any further spots are ignored.
        /// </summary>
        private const int DrawCap = 2000;
        /// <summary>
        /// Holds only the pins this class added, so Clear removes nothing else from the map.
        /// </summary>
        private static readonly List<Minimap.PinData> _drawn = new List<Minimap.PinData>();

        internal sealed class Spot
        {
            public Vector3 Pos;
            public string Icon;
        }

        internal static IEnumerable<Minimap.PinData> DrawnPins { get { return _drawn; } }
        internal static int Count { get { return _drawn.Count; } }

        internal static void Reset() { _drawn.Clear(); }

        internal static void Update()
        {
            // The preview is dropped as soon as Locate stops pointing at the drawn set.
            if (_drawn.Count > 0 && !Locate.Pointing(_drawn)) Clear();
        }

        internal static void Clear()
        {
            if (_drawn.Count == 0) return;
            Minimap map = Minimap.instance;
            if (map != null)
            {
                foreach (Minimap.PinData pin in _drawn)
                    if (Access.Pins(map).Contains(pin)) map.RemovePin(pin);
            }
            _drawn.Clear();
            ClientPins.Restyle();
        }

        internal static int Show(List<Spot> spots, string what)
        {
            // Any earlier preview is removed first, so only one preview exists at a time, and it
            // is cleared even when the call then returns 0.
            Clear();
            Minimap map = Minimap.instance;
            if (map == null || spots == null || spots.Count == 0) return 0;
            for (int i = 0; i < spots.Count && _drawn.Count < DrawCap; i++)
            {
                Spot spot = spots[i];
                if (spot == null) continue;
                // The pin type comes from IconRegistry.TypeFor cast to PinType, and every pin is
                // given an empty name.
                Minimap.PinData pin = map.AddPin(spot.Pos, (Minimap.PinType)IconRegistry.TypeFor(spot.Icon), "", false, false, 0L, default(Splatform.PlatformUserID));
                if (pin != null) _drawn.Add(pin);
            }
            ClientPins.Restyle();
            // Hands the drawn pins and the label to Locate; Update later asks Locate.Pointing
            // about this same list.
            Locate.Pins(_drawn, what);
            return _drawn.Count;
        }

        internal static void Paint()
        {
            if (_drawn.Count == 0) return;
            // White at 45 percent alpha keeps each icon's own colours and fades it; pins without
            // an icon element are left alone.
            Color faded = new Color(1f, 1f, 1f, 0.45f);
            for (int i = 0; i < _drawn.Count; i++)
            {
                Minimap.PinData pin = _drawn[i];
                if (pin != null && pin.m_iconElement != null) pin.m_iconElement.color = faded;
            }
        }
    }
}
