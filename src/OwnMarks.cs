/*
 * Replaces the game's own boss and Hildir pins on the minimap with pins of its own, each drawn at
 * the same spot with an icon and name chosen from the location under it. Update runs at most every
 * two seconds. Gather reads the map's pins, keeps one mark per spot and names each place from one
 * of three sources, in order: the world's location list, the pin's localized name looked up in the
 * catalog legend, or a pin-type table read off the game's stones. Signature condenses the result,
 * and Redraw runs only when that string changes. The marks and drawn pins sit in static lists that
 * Reset, Forget and OnPinsCleared clear to different depths, and other code reads them through
 * Tally, Spots, Lit and the pin checks. A Harmony prefix at the end passes the local player to
 * PersonalMap before each save.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap;

internal static class OwnMarks
{
    /// <summary>
    /// Seconds of unscaled time between two runs of Update; unscaled time ignores Time.timeScale,
    /// so the throttle still advances while the game is paused or slowed.
    /// </summary>
    private const float Every = 2f;

    /// <summary>
    /// Distance on the ground plane under which two positions count as one spot; used to merge
    /// pins, match marks and deduplicate Spots results.
    /// </summary>
    private const float Near = 1f;

    /// <summary>
    /// One place the game marks itself, with the location and icon resolved for it and, once Redraw
    /// has drawn it, the pin that stands for it.
    /// </summary>
    internal sealed class Mark
    {
        public Vector3 Pos;
        public WorldPins.Kind Kind;
        public string Location;
        public string Icon;
        public string Name;

        /// <summary>
        /// Null until Redraw adds a pin for this mark, and set back to null by OnPinsCleared.
        /// </summary>
        public Minimap.PinData Pin;

        /// <summary>
        /// Any kind other than Boss maps to the Hildir category.
        /// </summary>
        public Category Cat => Kind == WorldPins.Kind.Boss ? Category.BossAltar : Category.HildirQuest;
    }

    /// <summary>
    /// Marks from the last gather whose signature differed; replaced wholesale by Redraw.
    /// </summary>
    private static readonly List<Mark> _marks = new List<Mark>();
    /// <summary>
    /// Pins this class added to the map, so the next Redraw can remove exactly those.
    /// </summary>
    private static readonly List<Minimap.PinData> _drawn = new List<Minimap.PinData>();
    /// <summary>
    /// The drawn pins that stand for boss altars, kept apart so IsBossMark is a set lookup.
    /// </summary>
    private static readonly HashSet<Minimap.PinData> _bossPins = new HashSet<Minimap.PinData>();
    /// <summary>
    /// For each pin type, the stone and location that first claimed it while Sites is built, used
    /// to spot a type claimed by two different sources.
    /// </summary>
    private static readonly Dictionary<Minimap.PinType, string> _from = new Dictionary<Minimap.PinType, string>();
    /// <summary>
    /// Unscaled time before which Update does nothing; zero lets the next call run at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Signature of the last drawn set; null makes the next Update redraw even if nothing moved.
    /// </summary>
    private static string _was;

    /// <summary>
    /// Catalog lookup from category and name to location prefab; Reset leaves it in place and
    /// ForgetCatalog drops it.
    /// </summary>
    private static Dictionary<string, string> _byName;
    /// <summary>
    /// Census bookkeeping: whether the one-time log has been written, and when the first non-empty
    /// gather was seen, zero meaning not yet.
    /// </summary>
    private static bool _counted;
    private static float _born;
    /// <summary>
    /// Seconds of unscaled time between that first non-empty gather and the census log.
    /// </summary>
    private const float Settle = 20f;

    internal static List<Minimap.PinData> DrawnPins => _drawn;

    internal static List<Mark> Marks => _marks;

    /// <summary>
    /// Drops everything tied to the current map, including the pin-type table, and lets the census
    /// log again; the catalog lookup is kept.
    /// </summary>
    internal static void Reset()
    {
        _marks.Clear();
        _drawn.Clear();
        _bossPins.Clear();
        _next = 0f;
        _was = null;
        _sites = null;
        _counted = false;
        _born = 0f;
    }

    /// <summary>
    /// Makes the next Update run at once and redraw, while keeping the current marks.
    /// </summary>
    internal static void Forget()
    {
        _next = 0f;
        _was = null;
    }

    /// <summary>
    /// For when the map's pins have been cleared: the drawn pins no longer exist, so every
    /// reference to them is dropped and the signature is cleared so Update draws them again.
    /// </summary>
    internal static void OnPinsCleared()
    {
        _drawn.Clear();
        _bossPins.Clear();
        foreach (Mark mark in _marks)
        {
            mark.Pin = null;
        }
        _was = null;
    }

    internal static bool IsBossMark(Minimap.PinData pin)
    {
        // Checking Count first means that when no boss marks exist, the hash lookup is skipped.
        return pin != null && _bossPins.Count > 0 && _bossPins.Contains(pin);
    }

    internal static bool IsHildirMark(Minimap.PinData pin)
    {
        // Decides by pin type alone, so any pin carrying one of these types counts.
        return pin != null &&
               (pin.m_type == Minimap.PinType.Hildir1 ||
                pin.m_type == Minimap.PinType.Hildir2 ||
                pin.m_type == Minimap.PinType.Hildir3);
    }

    /// <summary>
    /// Boss marks are wanted only when custom boss pins are on, WorldPins wants the boss kind, and
    /// the BossAltar entry in ShowKind is absent or true; the Hildir property below follows the
    /// same pattern.
    /// </summary>
    private static bool BossWanted => WorldPins.CustomBoss && WorldPins.Wanted(WorldPins.Kind.Boss) &&
                                      (!TgmConfig.ShowKind.TryGetValue(Category.BossAltar, out ConfigEntry<bool> shown) || shown.Value);

    private static bool HildirWanted => WorldPins.CustomHildir && WorldPins.Wanted(WorldPins.Kind.Hildir) &&
                                        (!TgmConfig.ShowKind.TryGetValue(Category.HildirQuest, out ConfigEntry<bool> shown) || shown.Value);

    private static bool Wanted(WorldPins.Kind kind)
    {
        return kind == WorldPins.Kind.Boss ? BossWanted : HildirWanted;
    }

    /// <summary>
    /// A mark is drawn only when its kind is wanted and its icon's place is not hidden; Signature
    /// records this result, so toggling either causes a redraw.
    /// </summary>
    private static bool Drawing(Mark mark)
    {
        return Wanted(mark.Kind) && !TgmConfig.IsPlaceHidden(mark.Icon);
    }

    internal static bool SiteShown(Minimap.PinData pin)
    {
        // True for a null pin and for a pin with no mark within Near of it; false only when the
        // mark there has a hidden icon.
        if (pin == null)
        {
            return true;
        }
        Mark mark = At(pin.m_pos);
        return mark == null || !TgmConfig.IsPlaceHidden(mark.Icon);
    }

    /// <summary>
    /// Linear scan returning the first mark within Near on the XZ plane, or null.
    /// </summary>
    private static Mark At(Vector3 pos)
    {
        foreach (Mark mark in _marks)
        {
            if (Utils.DistanceXZ(mark.Pos, pos) < Near)
            {
                return mark;
            }
        }
        return null;
    }

    // Of the places the game marks by this kind, how many the map is showing, out of how many
    // were found.
    internal static void Tally(WorldPins.Kind kind, out int places, out int lit)
    {
        places = 0;
        lit = 0;
        foreach (Mark mark in _marks)
        {
            if (mark.Kind != kind)
            {
                continue;
            }
            places++;
            if (Lit(mark))
            {
                lit++;
            }
        }
    }

    /// <summary>
    /// Adds each mark position of this kind to the caller's list unless an entry already lies
    /// within Near of it. Positions added during this call are checked too, so two marks that close
    /// give one entry. A null list is ignored.
    /// </summary>
    internal static void Spots(WorldPins.Kind kind, List<Vector3> into)
    {
        if (into == null)
        {
            return;
        }
        foreach (Mark mark in _marks)
        {
            if (mark.Kind != kind)
            {
                continue;
            }
            bool known = false;
            foreach (Vector3 there in into)
            {
                if (Geo.FlatDistance(there, mark.Pos) < Near)
                {
                    known = true;
                    break;
                }
            }
            if (!known)
            {
                into.Add(mark.Pos);
            }
        }
    }

    /// <summary>
    /// Same merge as Spots, but it selects marks by icon key through IconRegistry.SameKey; an empty
    /// icon adds nothing.
    /// </summary>
    internal static void SpotsWithIcon(string icon, List<Vector3> into)
    {
        if (into == null || string.IsNullOrEmpty(icon))
        {
            return;
        }
        foreach (Mark mark in _marks)
        {
            if (!IconRegistry.SameKey(mark.Icon, icon))
            {
                continue;
            }
            bool known = false;
            foreach (Vector3 there in into)
            {
                if (Geo.FlatDistance(there, mark.Pos) < Near)
                {
                    known = true;
                    break;
                }
            }
            if (!known)
            {
                into.Add(mark.Pos);
            }
        }
    }

    /// <summary>
    /// A mark counts as shown when its place is not hidden and either this class drew a pin for it
    /// or WorldPins reports drawing that kind itself.
    /// </summary>
    internal static bool Lit(Mark mark)
    {
        if (mark == null || TgmConfig.IsPlaceHidden(mark.Icon))
        {
            return false;
        }
        return mark.Pin != null || WorldPins.Drawn(mark.Kind);
    }

    /// <summary>
    /// True as soon as one mark's icon is hidden in the config.
    /// </summary>
    internal static bool AnySiteHidden
    {
        get
        {
            foreach (Mark mark in _marks)
            {
                if (TgmConfig.IsPlaceHidden(mark.Icon))
                {
                    return true;
                }
            }
            return false;
        }
    }

    internal static void Update()
    {
        Minimap map = Minimap.instance;
        // Without a minimap the next run is not booked, so the following call checks again.
        if (map == null)
        {
            return;
        }
        if (Time.unscaledTime < _next)
        {
            return;
        }
        // The next run is booked before any work, so even an unchanged result waits the full
        // interval.
        _next = Time.unscaledTime + Every;

        // WorldPins.Ask runs before Gather, which reads KindAt and LocationAt from WorldPins.
        WorldPins.Ask();

        List<Mark> found = Gather(map);
        string signature = Signature(found);
        // Same positions, icons and drawn flags as last time, so the pins on the map are left as
        // they are.
        if (signature == _was)
        {
            return;
        }
        _was = signature;
        Redraw(map, found);
    }

    /// <summary>
    /// When no marks are held, clears the throttle and runs Update at once; otherwise does nothing.
    /// </summary>
    internal static void Ensure()
    {
        if (_marks.Count > 0)
        {
            return;
        }
        _next = 0f;
        Update();
    }

    /// <summary>
    /// Returns the kind of game pin this is, or null. Pins from ClientPins are skipped, and Hildir
    /// types and the Boss type decide directly. Any other typed pin is ignored, and an untyped pin
    /// is kept only when WorldPins places a boss or Hildir location at its position.
    /// </summary>
    private static WorldPins.Kind? Marked(Minimap.PinData pin)
    {
        if (pin == null || ClientPins.IsOurs(pin))
        {
            return null;
        }
        if (IsHildirMark(pin))
        {
            return WorldPins.Kind.Hildir;
        }
        if (pin.m_type == Minimap.PinType.Boss)
        {
            return WorldPins.Kind.Boss;
        }
        if (pin.m_type != Minimap.PinType.None)
        {
            return null;
        }
        WorldPins.Kind? kind = WorldPins.KindAt(pin.m_pos);
        return kind == WorldPins.Kind.Boss || kind == WorldPins.Kind.Hildir ? kind : null;
    }

    private static List<Mark> Gather(Minimap map)
    {
        List<Mark> found = new List<Mark>();
        Dictionary<string, string> byName = null;
        foreach (Minimap.PinData pin in Access.Pins(map))
        {
            WorldPins.Kind? kind = Marked(pin);
            if (kind == null)
            {
                continue;
            }
            // Only the first pin at a spot is kept, so pins stacked within Near of each other
            // become one mark.
            bool duplicate = false;
            foreach (Mark mark in found)
            {
                if (Utils.DistanceXZ(mark.Pos, pin.m_pos) < Near)
                {
                    duplicate = true;
                    break;
                }
            }
            if (duplicate)
            {
                continue;
            }

            // Each later source is tried only when the one before gave nothing: the world's
            // location at the pin, the pin's localized name in the catalog, then the location the
            // pin's type was read to mean.
            string where = WorldPins.LocationAt(pin.m_pos);
            if (string.IsNullOrEmpty(where))
            {
                // The legend table is fetched at most once per gather, and only if some pin needs
                // it.
                if (byName == null)
                {
                    byName = PlacesByName();
                }
                where = NamedPlace(pin, kind.Value, byName);
            }
            if (string.IsNullOrEmpty(where) && Sites().TryGetValue(pin.m_type, out string said))
            {
                where = said;
            }

            found.Add(new Mark
            {
                Pos = pin.m_pos,
                Kind = kind.Value,
                Location = where,
                Icon = IconRegistry.Normalize(IconFor(where, kind.Value)),
                Name = NameFor(pin, where),
            });
        }
        // Census may log once the marks are gathered.
        Census(found);
        return found;
    }

    private static Dictionary<string, string> PlacesByName()
    {
        if (_byName != null)
        {
            return _byName;
        }
        // Keys join the category number and display name with '|' and ignore case; the first row
        // for a key wins, and a trailing '*' is cut from its prefab.
        Dictionary<string, string> byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Catalog.LegendRow row in Catalog.Legend())
        {
            if (row.Cat != Category.BossAltar && row.Cat != Category.HildirQuest)
            {
                continue;
            }
            string key = (int)row.Cat + "|" + row.Name;
            if (!byName.ContainsKey(key))
            {
                byName[key] = row.Prefab.TrimEnd('*');
            }
        }
        _byName = byName;
        return byName;
    }

    /// <summary>
    /// Drops the cached legend lookup and forces the next Update to run and redraw, so names are
    /// resolved again.
    /// </summary>
    internal static void ForgetCatalog()
    {
        _byName = null;
        Forget();
    }

    /// <summary>
    /// Turns the pin's name into a location prefab through byName, keyed by the kind's category. An
    /// empty name, or one that is empty or still begins with '[' after localizing, gives null.
    /// </summary>
    private static string NamedPlace(Minimap.PinData pin, WorldPins.Kind kind, Dictionary<string, string> byName)
    {
        string name = pin.m_name ?? "";
        if (name.Length == 0)
        {
            return null;
        }

        if (Localization.instance != null)
        {
            name = Localization.instance.Localize(name);
        }
        if (name.Length == 0 || name.StartsWith("["))
        {
            return null;
        }

        Category category = kind == WorldPins.Kind.Boss ? Category.BossAltar : Category.HildirQuest;
        return byName.TryGetValue((int)category + "|" + name, out string place) ? place : null;
    }

    private static void Census(List<Mark> found)
    {
        // Logs at most once until Reset, and empty gathers are ignored.
        if (_counted || found.Count == 0)
        {
            return;
        }
        // The first non-empty gather only starts the clock; the log comes from a gather at least
        // Settle seconds later.
        if (_born == 0f)
        {
            _born = Time.unscaledTime;
            return;
        }
        if (Time.unscaledTime - _born < Settle)
        {
            return;
        }
        _counted = true;

        int boss = 0, hildir = 0, lost = 0;
        List<string> names = new List<string>();
        foreach (Mark mark in found)
        {
            if (mark.Kind == WorldPins.Kind.Boss)
            {
                boss++;
            }
            else
            {
                hildir++;
            }
            if (string.IsNullOrEmpty(mark.Location))
            {
                lost++;
            }
            // A name gets '*' when its location stayed unknown, and an empty name is written as
            // '?'.
            names.Add((string.IsNullOrEmpty(mark.Name) ? "?" : mark.Name) + (string.IsNullOrEmpty(mark.Location) ? "*" : ""));
        }
        // Sorted so the log lists names in a stable order.
        names.Sort(StringComparer.OrdinalIgnoreCase);

        TheGreatestMapMod.Log.LogInfo(
            $"[TheGreatestMap] The game marks {found.Count} place(s) of its own on this map: {boss} boss " +
            $"altar(s) and {hildir} of Hildir's. " + string.Join(", ", names.ToArray()) + ". " +
            (lost > 0
                ? $"The {lost} marked * stand where this world knows of no location and could not be read " +
                  "from the pin either, so they wear their kind's own picture. Valheim saves these pins in " +
                  "your character file rather than in the world, so one made in another world still shows up here."
                : "Every one of them was named."));
    }

    /// <summary>
    /// Pin type to location name, read from Vegvisir and RuneStone components; cached only after a
    /// complete read.
    /// </summary>
    private static Dictionary<Minimap.PinType, string> _sites;

    private static Dictionary<Minimap.PinType, string> Sites()
    {
        if (_sites != null)
        {
            return _sites;
        }
        Dictionary<Minimap.PinType, string> found = new Dictionary<Minimap.PinType, string>();
        // _from is rebuilt on each attempt, so claims from an earlier failed read do not linger.
        _from.Clear();
        ZNetScene scene = ZNetScene.instance;
        if (scene == null)
        {
            // With no scene the empty result is returned without caching, so a later call tries
            // again; the catch below does the same.
            return found;
        }

        HashSet<Minimap.PinType> shared = new HashSet<Minimap.PinType>();
        try
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Read(prefab.GetComponent<Vegvisir>(), found, shared);
                Read(prefab.GetComponent<RuneStone>(), found, shared);
            }
            // Loaded instances are read as well as the scene's prefabs. An instance repeating a
            // prefab's claim matches it once WithoutClone has stripped "(Clone)".
            foreach (Vegvisir stone in Resources.FindObjectsOfTypeAll<Vegvisir>())
            {
                Read(stone, found, shared);
            }
            foreach (RuneStone stone in Resources.FindObjectsOfTypeAll<RuneStone>())
            {
                Read(stone, found, shared);
            }
        }
        catch (Exception exc)
        {
            TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read which location the game's own pin types mean: " + exc.Message);
            return found;
        }

        foreach (Minimap.PinType type in shared)
        {
            found.Remove(type);
        }
        _sites = found;
        if (found.Count > 0)
        {
            List<string> listed = new List<string>();
            foreach (var item in found)
            {
                listed.Add(item.Key + "=" + item.Value);
            }
            listed.Sort(StringComparer.Ordinal);
            TheGreatestMapMod.Log.LogInfo(
                "[TheGreatestMap] The game's own pin types mean these locations, read off the stones and " +
                "tables that put them up: " + string.Join(", ", listed.ToArray()) +
                ". Used to name a place the world's location list cannot account for, which is any of " +
                "Hildir's errands nobody has walked into.");
        }
        return found;
    }

    /// <summary>
    /// Notes every location a Vegvisir lists, with the stone's name as its source; null entries are
    /// skipped.
    /// </summary>
    private static void Read(Vegvisir stone, Dictionary<Minimap.PinType, string> found, HashSet<Minimap.PinType> shared)
    {
        if (stone == null || stone.m_locations == null)
        {
            return;
        }
        foreach (Vegvisir.VegvisrLocation location in stone.m_locations)
        {
            if (location == null)
            {
                continue;
            }
            Note(found, shared, location.m_pinType, location.m_locationName, stone.name);
        }
    }

    private static void Read(RuneStone stone, Dictionary<Minimap.PinType, string> found, HashSet<Minimap.PinType> shared)
    {
        if (stone == null)
        {
            return;
        }
        Note(found, shared, stone.m_pinType, stone.m_locationName, stone.name);
    }

    /// <summary>
    /// The first claim on a type fixes its location. A later claim from a different
    /// stone-and-location pair marks the type shared, while a repeat of the same pair, ignoring
    /// case, changes nothing. Claims without a location, or with type None, are ignored.
    /// </summary>
    private static void Note(Dictionary<Minimap.PinType, string> found, HashSet<Minimap.PinType> shared,
        Minimap.PinType type, string location, string stone)
    {
        if (string.IsNullOrEmpty(location) || type == Minimap.PinType.None)
        {
            return;
        }
        string source = WithoutClone(stone) + "/" + location;
        if (_from.TryGetValue(type, out string were))
        {
            if (!String.Equals(were, source, StringComparison.OrdinalIgnoreCase))
            {
                shared.Add(type);
            }
            return;
        }
        _from[type] = source;
        found[type] = location;
    }

    /// <summary>
    /// Removes every '(Clone)' and trims: 'Stone(Clone) (Clone)' becomes 'Stone (Clone)', then
    /// 'Stone ', then 'Stone'.
    /// </summary>
    private static string WithoutClone(string stone)
    {
        string name = stone ?? "";
        int cut;
        while ((cut = name.IndexOf("(Clone)", StringComparison.Ordinal)) >= 0)
        {
            name = name.Remove(cut, 7);
        }
        return name.Trim();
    }

    private static string Signature(List<Mark> found)
    {
        StringBuilder line = new StringBuilder();
        foreach (Mark mark in found)
        {
            line.Append('|').Append((int)mark.Pos.x).Append(',').Append((int)mark.Pos.z).Append(':').Append(mark.Icon)
                .Append(Drawing(mark) ? '+' : '-');
        }
        return line.ToString();
    }

    /// <summary>
    /// Prefers the catalog's icon for the location, then the configured icon for the kind's
    /// category when set and non-empty, then the category default.
    /// </summary>
    private static string IconFor(string where, WorldPins.Kind kind)
    {
        string placed = Catalog.IconFor(where);
        if (!string.IsNullOrEmpty(placed))
        {
            return placed;
        }
        Category category = kind == WorldPins.Kind.Boss ? Category.BossAltar : Category.HildirQuest;
        return TgmConfig.CategoryIcon != null && TgmConfig.CategoryIcon.TryGetValue(category, out ConfigEntry<string> pick) &&
               !string.IsNullOrEmpty(pick.Value)
            ? pick.Value
            : Categories.DefaultIcon(category);
    }

    /// <summary>
    /// Prefers the catalog's name for the location; otherwise uses the pin's name, localized when
    /// possible, which may be empty.
    /// </summary>
    private static string NameFor(Minimap.PinData pin, string where)
    {
        string listed = Catalog.NameForSource(where);
        if (!string.IsNullOrEmpty(listed))
        {
            return listed;
        }
        string name = pin.m_name ?? "";
        return Localization.instance == null || name.Length <= 0 ? name : Localization.instance.Localize(name);
    }

    private static void Redraw(Minimap map, List<Mark> found)
    {
        List<Minimap.PinData> pins = Access.Pins(map);
        // Only previous pins still in the map's list are removed; ones already gone are skipped.
        foreach (Minimap.PinData was in _drawn)
        {
            if (was != null && pins.Contains(was))
            {
                map.RemovePin(was);
            }
        }
        // Old state is cleared before drawing; marks left undrawn keep a null Pin.
        _drawn.Clear();
        _bossPins.Clear();
        _marks.Clear();
        _marks.AddRange(found);

        foreach (Mark mark in _marks)
        {
            if (!Drawing(mark))
            {
                continue;
            }
            // IconRegistry picks the pin type for the icon, and that number is cast straight to
            // PinType.
            int type = IconRegistry.TypeFor(mark.Icon);
            Minimap.PinData pin = map.AddPin(mark.Pos, (Minimap.PinType)type, mark.Name, false, false, 0L, default(Splatform.PlatformUserID));
            // A null pin leaves the mark undrawn, though Lit may still count it through WorldPins.
            if (pin == null)
            {
                continue;
            }
            mark.Pin = pin;
            _drawn.Add(pin);
            if (mark.Kind == WorldPins.Kind.Boss)
            {
                _bossPins.Add(pin);
            }
        }
        ClientPins.Restyle();
    }
}

/// <summary>
/// Harmony prefix on Player.Save: before the local player saves, PersonalMap.SaveTo is given that
/// player; saves of other players pass through untouched.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class Player_Save_PersonalMap_Patch
{
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            PersonalMap.SaveTo(__instance);
        }
    }
}
