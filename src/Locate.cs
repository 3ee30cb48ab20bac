/*
 * Runs one minimap search at a time, held in static fields. Each entry point (Kind, Spots, Pins,
 * Biome, Icon, Vanilla, Players) calls Clear, sets its own filter, and ends in Begin, which starts
 * the timer, restyles the client pins and transports, and posts a message with the count and the
 * nearest hit. Paint, when called while the search is on, scales and whitens each matching pin.
 * Once the time has run out, Paint resets the state and restyles once more. A Harmony postfix at
 * the end registers each spawned location with LocationIndex.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Highlights the searched markers on the minimap for a few seconds. A search can be a
    /// kind, an icon, a kind in a biome, the players, a vanilla pin type, known spots or
    /// pins another mod handed over. The markers pulse and are raised above their
    /// neighbours, and a message gives their count and the nearest one.
    /// </summary>
    internal static class Locate
    {
        /// <summary>
        /// Set by Kind; LivePins, Wanted and Matches also read it, so a kind search covers shared
        /// pins, live pins and found spots.
        /// </summary>
        private static Category? _kind;
        private static string _icon; // an icon key: markers wearing it
        private static Category? _biomeKind; // a location kind in a biome: the combination is the filter
        private static Heightmap.Biome _biome;
        private static bool _players;
        private static Minimap.PinType? _vanilla; // a vanilla pin type
        /// <summary>
        /// Only Vanilla sets this, and only when it had to switch the type on, so Unhide never
        /// hides a type the user had showing.
        /// </summary>
        private static bool _vanillaWasOff; // ...which the user had hidden for themselves, and gets back
        /// <summary>
        /// A deadline in unscaled time, so pausing or time scale does not stretch it; Reset sets it
        /// to 0 so On turns false at once.
        /// </summary>
        private static float _until;

        // Known positions of the searched markers.
        private static readonly List<Vector3> _spots = new List<Vector3>();
        // Pins another mod handed over, in the game's own format.
        private static List<Minimap.PinData> _theirs;

        /// <summary>
        /// With 50 matching pins, 20 are raised in the first frame, 20 in the second and 10 in the
        /// third.
        /// </summary>
        private const int RaisePerFrame = 20;
        /// <summary>
        /// Elements already moved or already on top; Clear and Reset empty it, so each new search
        /// raises its pins again.
        /// </summary>
        private static readonly HashSet<RectTransform> _raised = new HashSet<RectTransform>();
        /// <summary>
        /// Frame of the last raise; Raise refills _raiseLeft to RaisePerFrame when the frame count
        /// moves on.
        /// </summary>
        private static int _raiseFrame = -1;
        private static int _raiseLeft;

        /// <summary>
        /// Stays true after the time runs out; Paint uses Armed with !On to spot an expired search
        /// and clean up once.
        /// </summary>
        private static bool Armed => _kind != null || _icon != null || _biomeKind != null || _players || _vanilla != null ||
                              _spots.Count > 0 || (_theirs != null && _theirs.Count > 0);
        internal static bool On => Time.unscaledTime < _until && Armed;

        internal static bool Pointing(Category kind) => On && _kind == kind;

        internal static bool PointingAt(string icon) =>
            On && _icon != null && IconRegistry.SameKey(_icon, icon);

        // A location kind in a biome: only the markers of that kind in that biome are lit.
        internal static bool PointingAt(Category kind, Heightmap.Biome biome) =>
            On && _biomeKind == kind && _biome == biome;

        internal static bool Pointing(Minimap.PinType type) => On && _vanilla == type;
        internal static bool Pointing(List<Minimap.PinData> pins) => On && pins != null && _theirs == pins; // reference equality

        /// <summary>
        /// A missing config gives 6 seconds; a configured 0.2 is raised to 1.
        /// </summary>
        private static float Seconds =>
            TgmConfig.LocateSeconds == null ? 6f : Mathf.Max(1f, TgmConfig.LocateSeconds.Value);

        /// <summary>
        /// Like Clear, but it also zeroes _until, so the search ends now and not when its timer
        /// runs out.
        /// </summary>
        internal static void Reset()
        {
            _kind = null;
            _icon = null;
            _biomeKind = null;
            _players = false;
            Unhide();
            _spots.Clear();
            _theirs = null;
            _raised.Clear();
            _until = 0f;
        }

        internal static void Kind(Category kind)
        {
            Clear();
            _kind = kind;
            // For a boss altar, _vanilla is set without touching _vanillaWasOff, so boss pins the
            // user has hidden stay hidden.
            FindSpots(kind);
            // A boss altar search lights the game's own boss pins as well.
            if (kind == Category.BossAltar) _vanilla = Minimap.PinType.Boss;
            // Count runs after every filter is set, because it reads all of them.
            Begin(Categories.Label(kind), Count());
        }

        internal static void Spots(string label, List<Vector3> where)
        {
            Clear();
            // AddRange copies the positions, so later changes to the caller's list have no effect;
            // a null list leaves the search with no spots.
            if (where != null) _spots.AddRange(where);
            Begin(label, Count());
        }

        internal static void Pins(List<Minimap.PinData> pins, string label)
        {
            Clear();
            // The list itself is kept, not a copy, so Count, Nearest and Paint read whatever it
            // holds at the time.
            _theirs = pins;
            Begin(label, Count());
        }

        internal static void Biome(Category kind, Heightmap.Biome biome, string label)
        {
            Clear();
            _biomeKind = kind;
            _biome = biome;
            Begin(label, Count());
        }

        internal static void Icon(string icon, string label)
        {
            Clear();
            // Normalized once here; later comparisons go through IconRegistry.SameKey.
            _icon = IconRegistry.Normalize(icon);
            OwnMarks.SpotsWithIcon(_icon, _spots);
            Begin(label, Count());
        }

        internal static void Vanilla(Minimap map, Minimap.PinType type, string label)
        {
            Clear();
            _vanilla = type;
            // A pin type the user had hidden is drawn while the search stands, and put
            // back off when it lifts.
            if (!VanillaPins.Drawn(map, type))
            {
                // Remembered so that Unhide switches the type back off when this search is cleared
                // or expires.
                _vanillaWasOff = true;
                VanillaPins.SetDrawn(map, type, true);
            }
            Begin(label, Count());
        }

        internal static void Players(Minimap map)
        {
            Clear();
            _players = true;
            // The count comes from PlayerSpotlight, not from Count, which would find nothing for a
            // players search.
            Begin("Players", PlayerSpotlight.Players(map));
        }

        /// <summary>
        /// Leaves _until alone; every caller goes on to Begin, which sets a new deadline.
        /// </summary>
        private static void Clear()
        {
            _kind = null;
            _icon = null;
            _biomeKind = null;
            _players = false;
            Unhide();
            _spots.Clear();
            _theirs = null;
            _raised.Clear();
        }

        private static void Unhide()
        {
            // Uses Minimap.instance rather than any map passed in earlier.
            if (_vanilla != null && _vanillaWasOff) VanillaPins.SetDrawn(Minimap.instance, _vanilla.Value, false);
            _vanilla = null;
            _vanillaWasOff = false;
        }

        /// <summary>
        /// The mod's own pins are left out even when they share the vanilla type, so Matches alone
        /// decides whether they light.
        /// </summary>
        private static bool IsVanilla(Minimap.PinData pin) =>
            pin != null && _vanilla != null && pin.m_type == _vanilla.Value && !ClientPins.IsOurs(pin);

        // Moves the pin's element to the end of its parent so it draws over its neighbours,
        // at most RaisePerFrame moves each frame.
        private static void Raise(RectTransform ui)
        {
            if (ui == null || ui.parent == null || _raised.Contains(ui)) return;
            // An element that is already the last child is recorded without spending this frame's
            // budget.
            if (ui.GetSiblingIndex() == ui.parent.childCount - 1) { _raised.Add(ui); return; }
            if (_raiseFrame != Time.frameCount) { _raiseFrame = Time.frameCount; _raiseLeft = RaisePerFrame; }
            if (_raiseLeft <= 0) return;
            _raiseLeft--;
            _raised.Add(ui);
            ui.SetAsLastSibling();
        }

        // The world's placed locations of the searched kind, matched by prefab name against
        // the catalogue (a trailing '*' is stripped).
        private static void FindSpots(Category kind)
        {
            _spots.Clear();
            // Kinds the game does not mark have no placed locations to look up.
            if (!Categories.MarkedByGame(kind)) return;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;
            Dictionary<Vector3, string> icons = new Dictionary<Vector3, string>();
            // On failure the warning is logged and _spots stays empty, so the search goes on with
            // the other sources.
            try { zs.GetLocationIcons(icons); }
            catch (System.Exception ex) { TheGreatestMapMod.Log.LogWarning("[TheGreatestMap] Could not read the world's location icons: " + ex.Message); return; }
            // Each placed location is added at most once, because of the break after the first
            // matching row; a row "Altar*" matches a placed "altar".
            foreach (KeyValuePair<Vector3, string> placed in icons)
                foreach (Catalog.LegendRow row in Catalog.Legend())
                    if (row.Cat == kind && string.Equals(row.Prefab.TrimEnd('*'), placed.Value, System.StringComparison.OrdinalIgnoreCase))
                    { _spots.Add(placed.Key); break; }

            // Where the mod's own marks of a boss/hildir plate sit.
            if (kind == Category.BossAltar) OwnMarks.Spots(WorldPins.Kind.Boss, _spots);
            else if (kind == Category.HildirQuest) OwnMarks.Spots(WorldPins.Kind.Hildir, _spots);
        }

        private static bool IsSpot(Minimap.PinData pin)
        {
            // A pin counts as a spot if it lies within 1 unit of one on the flat plane.
            if (pin == null || _spots.Count == 0 || ClientPins.IsOurs(pin)) return false;
            foreach (Vector3 spot in _spots)
                if (Geo.FlatDistance(spot, pin.m_pos) < 1f) return true;
            return false;
        }

        private static int Count()
        {
            // Counts every source: stored spots, pins handed over, matching shared pins, live pins
            // and found vanilla pins.
            int count = _spots.Count + (_theirs != null ? _theirs.Count : 0);
            foreach (SharedPin pin in ClientPins.All)
                if (Matches(pin)) count++;
            foreach (Minimap.PinData pin in LivePins())
                if (pin != null) count++;
            foreach (Minimap.PinData pin in VanillaFound())
                if (pin != null) count++;
            return count;
        }

        private static void Begin(string what, int found)
        {
            // A new search replaces the old one's deadline in full, rather than adding to it.
            _until = Time.unscaledTime + Seconds;
            ClientPins.Restyle();
            Transports.Redraw();
            // Three portals give "3 markers: Portals - nearest 250 m NE."; none gives "No portals
            // on your map."
            TheGreatestMapMod.Message(found == 0 ? "No " + what.ToLowerInvariant() + " on your map."
                : found + (found == 1 ? " marker: " : " markers: ") + what + (Nearest() is string near ? " - nearest " + near + "." : "."), true);
        }

        private static string Nearest()
        {
            // Returns null when there is no local player or no candidate, and Begin then ends the
            // message with a plain full stop.
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            Vector3 at = me.transform.position;
            float best = float.MaxValue;
            Vector3 found = Vector3.zero;

            foreach (SharedPin pin in ClientPins.All)
                if (Matches(pin))
                {
                    float d = Geo.FlatDistance(at, pin.Pos);
                    if (d < best) { best = d; found = pin.Pos; }
                }
            foreach (Minimap.PinData pin in LivePins())
            {
                float d = Geo.FlatDistance(at, pin.m_pos);
                if (d < best) { best = d; found = pin.m_pos; }
            }
            foreach (Vector3 spot in _spots)
            {
                float d = Geo.FlatDistance(at, spot);
                if (d < best) { best = d; found = spot; }
            }
            foreach (Minimap.PinData pin in VanillaFound())
            {
                float d = Geo.FlatDistance(at, pin.m_pos);
                if (d < best) { best = d; found = pin.m_pos; }
            }

            if (_theirs != null)
                foreach (Minimap.PinData pin in _theirs)
                    if (pin != null)
                    {
                        float d = Geo.FlatDistance(at, pin.m_pos);
                        if (d < best) { best = d; found = pin.m_pos; }
                    }

            if (best == float.MaxValue) return null;
            // 1540 gives "1.5 km", while 999.6 is still under 1000 and gives "1000 m".
            return (best >= 1000 ? (best / 1000f).ToString("0.#") + " km" : Mathf.RoundToInt(best) + " m")
                + " " + Compass(found - at);
        }

        // Eight compass points, 45 degrees each.
        private static string Compass(Vector3 delta)
        {
            // Atan2(x, z) puts 0 degrees on +z and 90 on +x. A delta of (1, 0, 1) gives 45, which
            // is NE; 350 gives 7.78, which rounds to 8 and wraps to N.
            float degrees = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            if (degrees < 0f) degrees += 360f;
            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            return points[Mathf.RoundToInt(degrees / 45f) % 8];
        }

        internal static bool Matches(SharedPin pin)
        {
            // A players search matches no shared pin; player pins are handled in Paint instead.
            if (pin == null || _players) return false;
            // The biome filter is checked first, then the icon, then the kind.
            if (_biomeKind != null)
            {
                Category? their = ClientPins.KindOf(pin);
                return their != null && their == _biomeKind && Biomes.Of(pin.Pos) == _biome;
            }
            if (_icon != null) return IconRegistry.SameKey(ClientPins.IconOf(pin), _icon);
            if (_kind == null) return false;
            return ClientPins.KindOf(pin) == _kind;
        }

        private static bool Wanted(Transports.Shown shown)
        {
            if (shown == null || _kind == null) return false;
            // A Cart search wants only carts and a Ship search only ships; any other kind matches
            // neither.
            return _kind.Value == (shown.Cart ? Category.Cart : Category.Ship);
        }

        // The drawn pins of a live kind: portals, or carts and ships.
        private static IEnumerable<Minimap.PinData> LivePins()
        {
            // Only live kinds produce pins here; any other kind yields nothing.
            if (_kind == null || !Categories.IsLive(_kind.Value)) yield break;
            if (_kind.Value == Category.Portal)
            {
                foreach (Minimap.PinData pin in Portals.DrawnPins)
                    if (pin != null) yield return pin;
                yield break;
            }
            foreach (Transports.Shown shown in Transports.DrawnPins)
                if (Wanted(shown) && shown.Pin != null) yield return shown.Pin;
        }

        private static IEnumerable<Minimap.PinData> VanillaFound()
        {
            if (_vanilla == null) yield break;
            Minimap map = Minimap.instance;
            if (map == null) yield break;
            // Only pins that IsVanilla accepts are yielded, so the mod's own pins of that type are
            // left out.
            foreach (Minimap.PinData pin in Access.Pins(map))
                if (IsVanilla(pin)) yield return pin;
        }

        internal static void Paint()
        {
            // The first call after expiry resets the state and restyles, so the pins lose their
            // highlight; later calls do nothing, since Armed is then false.
            if (!On) { if (Armed) { Reset(); ClientPins.Restyle(); Transports.Redraw(); } return; }

            // Stays at 1 until the last second, then falls to 0. With 0.5 s left, a peak gives a
            // scale of 1.25 and a whiteness of 0.3.
            float remaining = Mathf.Clamp01(_until - Time.unscaledTime);
            float wave = (Mathf.Sin(Time.unscaledTime * Mathf.PI * 4f) + 1f) * 0.5f; // 0..1, twice a second
            // Ranges from 1 up to 1.5 at the peak of the wave.
            float size = 1f + 0.5f * wave * remaining;
            float toWhite = 0.6f * wave * remaining;

            // Shared pins multiply the pulse by their own scale, so they keep their size relative
            // to one another.
            foreach (KeyValuePair<Minimap.PinData, PinKey> entry in ClientPins.Drawn)
                if (ClientPins.TryGet(entry.Value, out SharedPin pin) && Matches(pin)) Pulse(entry.Key, ClientPins.ScaleOf(pin) * size, toWhite);

            foreach (Minimap.PinData pin in LivePins()) Pulse(pin, size, toWhite);

            // Null entries are left to Pulse, which skips them.
            if (_theirs != null)
                foreach (Minimap.PinData pin in _theirs)
                        Pulse(pin, size, toWhite);

            if (_players || _spots.Count > 0 || _vanilla != null)
            {
                Minimap map = Minimap.instance;
                if (map != null)
                    foreach (Minimap.PinData pin in Access.Pins(map))
                        if (pin != null)
                        {
                            // The else chain pulses each game pin at most once per pass, with
                            // players first, then vanilla pins, then spots.
                            if (_players && pin.m_type == Minimap.PinType.Player) Pulse(pin, size * ClientPins.PlayerScale, toWhite);
                            else if (_vanilla != null && IsVanilla(pin)) Pulse(pin, size, toWhite);
                            else if (_spots.Count > 0 && IsSpot(pin)) Pulse(pin, size, toWhite);
                        }
            }
        }

        // Scales the pin's element and lightens its icon.
        private static void Pulse(Minimap.PinData pin, float size, float toWhite)
        {
            if (pin == null || pin.m_uiElement == null) return;
            // Inactive elements are skipped before Raise, so hidden pins spend none of the frame's
            // raise budget.
            if (!pin.m_uiElement.gameObject.activeSelf) return;
            Raise(pin.m_uiElement);
            pin.m_uiElement.localScale = new Vector3(size, size, 1f);
            // Blends toward white by toWhite, starting from the icon's current colour.
            if (pin.m_iconElement != null) pin.m_iconElement.color = Color.Lerp(pin.m_iconElement.color, Color.white, toWhite);
        }
    }

    /// <summary>
    /// Registers each location a proxy spawns with LocationIndex.
    /// </summary>
    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
    internal static class LocationProxy_SpawnLocation_Patch
    {
        /// <summary>
        /// Registers the location only when SpawnLocation returned true.
        /// </summary>
        private static void Postfix(LocationProxy __instance, bool __result)
        {
            if (__result) LocationIndex.Register(__instance);
        }
    }
}
