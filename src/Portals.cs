/*
 * Keeps a list of the world's portals, each a position and a tag, and turns that list into map
 * pins in the portal icon. BringToFront drives the work on each update: at most every ten seconds
 * it calls Sweep, which reads the networked objects of every prefab carrying a TeleportWorld and
 * swaps in the new list only when it differs. It then redraws when the list changed or when the
 * show or label switch differs from the last drawing. Reset starts over, Cleared answers the game
 * dropping its pins, and NoteBuilt adds a portal before the next sweep finds it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // The world's portals, drawn on the map with their tags. Where the world is (single player, a
    // host) the list is read off the portals' objects every few seconds; a portal the player builds
    // is drawn at once.
    internal static class Portals
    {
        /// <summary>
        /// Seconds between sweeps, counted in unscaled time so that sweeping goes on while the game
        /// is paused.
        /// </summary>
        private const float Every = 10f;

        private sealed class Spot
        {
            public Vector3 Pos;
            public string Tag = "";
        }

        private static readonly List<Spot> _spots = new List<Spot>();
        private static readonly List<Minimap.PinData> _drawn = new List<Minimap.PinData>();
        private static List<string> _prefabs;
        /// <summary>
        /// _drawnWanted and _drawnLabels record the switches the current pins were drawn with;
        /// BringToFront compares them on every update.
        /// </summary>
        private static bool _haveList, _redraw, _drawnWanted, _drawnLabels;
        private static float _next;

        internal static bool HaveList => _haveList;
        internal static int Count => _spots.Count;
        internal static List<Minimap.PinData> DrawnPins => _drawn;

        internal static Color MarkerColor() => new Color(0.72f, 0.55f, 1f);

        internal static void Reset()
        {
            _spots.Clear();
            _prefabs = null;
            _haveList = false;
            _next = 0f;
            Cleared();
        }

        // The game took its pins off the map.
        internal static void Cleared()
        {
            _drawn.Clear();
            _redraw = true;
        }

        internal static void NoteBuilt(Vector3 pos)
        {
            // A spot within one flat meter of a known one is the same portal, so a second note
            // adds nothing; zeroing _next makes the next update sweep at once.
            if (Find(_spots, pos) == null) _spots.Add(new Spot { Pos = pos });
            _redraw = true;
            _next = 0f;
        }

        // Each map update: the list kept fresh, the pins drawn as wanted, and raised over the rest.
        internal static void BringToFront()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + Every;
                Sweep();
            }
            bool wanted = Wanted();
            // An unbound label setting counts as on.
            bool labels = TgmConfig.ShowPortalLabels == null || TgmConfig.ShowPortalLabels.Value;
            if (_redraw || wanted != _drawnWanted || labels != _drawnLabels) Redraw(map, wanted, labels);
            Color tint = MarkerColor();
            foreach (Minimap.PinData pin in _drawn)
            {
                if (pin == null || pin.m_uiElement == null) continue;
                // Each pin is raised last among its siblings so it draws above other pins, and it
                // is re-tinted on every update.
                pin.m_uiElement.SetAsLastSibling();
                if (pin.m_iconElement != null) pin.m_iconElement.color = tint;
            }
        }

        private static string Icon => Catalog.FallbackIcon(Category.Portal);

        private static bool Wanted()
        {
            if (TgmConfig.ShowAllMarkers != null && !TgmConfig.ShowAllMarkers.Value) return false;
            if (PlayerSpotlight.On) return false;
            // A kind switched off under Shown is still drawn while Locate points at portals.
            if (TgmConfig.ShowKind.TryGetValue(Category.Portal, out ConfigEntry<bool> on) && !on.Value && !Locate.Pointing(Category.Portal)) return false;
            return !Focus.On || Focus.ShowsKind(Category.Portal, Icon);
        }

        private static void Redraw(Minimap map, bool wanted, bool labels)
        {
            _redraw = false;
            _drawnWanted = wanted;
            _drawnLabels = labels;
            List<Minimap.PinData> pins = Access.Pins(map);
            // Only pins the map still holds are removed; after Cleared the list is already empty.
            foreach (Minimap.PinData pin in _drawn)
                if (pins.Contains(pin)) map.RemovePin(pin);
            _drawn.Clear();
            if (!wanted) return;
            int type = IconRegistry.TypeFor(Icon);
            // If the chosen icon has no registered pin type, the kind's default icon is tried;
            // with neither, no pins are drawn, and _redraw stays false until something else
            // changes.
            if (type <= 0) type = IconRegistry.TypeFor(Categories.DefaultIcon(Category.Portal));
            if (type <= 0) return;
            foreach (Spot spot in _spots)
            {
                Minimap.PinData pin = map.AddPin(spot.Pos, (Minimap.PinType)type, labels ? spot.Tag : "", false, false, 0L, default(Splatform.PlatformUserID));
                if (pin != null) _drawn.Add(pin);
            }
        }

        // Reads every portal the world holds, where the world is here.
        private static void Sweep()
        {
            ZDOMan man = ZDOMan.instance;
            if (man == null || !LocationNames.HaveWorld) return;
            List<Spot> found = new List<Spot>();
            List<ZDO> batch = new List<ZDO>();
            foreach (string prefab in Prefabs())
            {
                int at = 0;
                bool done;
                do
                {
                    batch.Clear();
                    // The call fills batch a part at a time, advancing at, and returns true once
                    // the last part has been read.
                    done = man.GetAllZDOsWithPrefabIterative(prefab, batch, ref at);
                    foreach (ZDO zdo in batch)
                        if (zdo != null && zdo.IsValid()) found.Add(new Spot { Pos = zdo.GetPosition(), Tag = zdo.GetString("tag", "") });
                } while (!done);
            }
            _haveList = true;
            // Unchanged means the same count and every found portal matching a known one within a
            // meter with the same tag; three known and three found with one tag renamed gives
            // false, so the list is replaced.
            bool same = found.Count == _spots.Count;
            foreach (Spot one in found)
            {
                Spot was = Find(_spots, one.Pos);
                if (was == null || was.Tag != one.Tag) { same = false; break; }
            }
            if (same) return;
            _spots.Clear();
            _spots.AddRange(found);
            _redraw = true;
        }

        private static Spot Find(List<Spot> spots, Vector3 pos)
        {
            foreach (Spot spot in spots)
                if (Geo.FlatDistance(spot.Pos, pos) < 1f) return spot;
            return null;
        }

        private static List<string> Prefabs()
        {
            if (_prefabs != null) return _prefabs;
            List<string> found = new List<string>();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) return found;
            foreach (GameObject prefab in scene.m_prefabs)
                if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) found.Add(prefab.name);
            // The list is cached only when it is non-empty, so a call made before the scene's
            // prefabs are loaded is tried again later.
            if (found.Count > 0) _prefabs = found;
            return found;
        }
    }
}
