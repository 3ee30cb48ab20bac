/*
 * While its switch is on, keeps a set of faint game pins on the map that show where the player's
 * map holds suppressions and tombstones. Paint builds a cheap signature of the store and redraws
 * only when it differs from the last one; it then re-tints the drawn pins on every call. Cleared
 * forgets the drawn pins and resets the signature, so the next Paint draws them again from
 * scratch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    // The markers erased from the player's map, drawn faint while switched on, so it can be seen
    // what went: each suppression with its icon, and each other tombstone at its place.
    internal static class Erasures
    {
        private static readonly List<Minimap.PinData> _drawn = new List<Minimap.PinData>();
        // What the drawn pins were drawn from; a change in the erasures draws them again.
        private static long _drawnFrom = long.MinValue;
        /// <summary>
        /// White at 0.35 alpha; it is applied on every Paint, so a colour the game sets in between
        /// does not last.
        /// </summary>
        private static readonly Color Faint = new Color(1f, 1f, 1f, 0.35f);

        internal static bool On { get; private set; }

        internal static List<Minimap.PinData> DrawnPins => _drawn;

        internal static void Toggle()
        {
            On = !On;
            ClientPins.Restyle();
        }

        internal static void Reset()
        {
            On = false;
            Cleared();
        }

        // The game took its pins off the map.
        internal static void Cleared()
        {
            _drawn.Clear();
            _drawnFrom = long.MinValue;
        }

        internal static void Paint()
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            // With the switch off, the map not loaded or ShowAllMarkers off, store is null and the
            // signature is -1. That differs from MinValue, so the first Paint after Cleared still
            // redraws, which here means removing the pins.
            MapStore store = On && PersonalMap.Loaded && (TgmConfig.ShowAllMarkers == null || TgmConfig.ShowAllMarkers.Value)
                ? PersonalMap.Store : null;
            long from = Signature(store);
            if (from != _drawnFrom)
            {
                _drawnFrom = from;
                Redraw(map, store);
            }
            foreach (Minimap.PinData pin in _drawn)
                if (pin != null && pin.m_iconElement != null) pin.m_iconElement.color = Faint;
        }

        private static long Signature(MapStore store)
        {
            if (store == null) return -1;
            long sign = store.Suppressions.Count;
            // The suppression count is combined with every tombstone value, multiplying by 31 and
            // letting overflow wrap. With 2 suppressions and tombstone values 5 and 7, the result
            // is (2*31+5)*31+7 = 2084.
            unchecked { foreach (long at in store.Tombstones.Values) sign = sign * 31 + at; }
            return sign;
        }

        private static void Redraw(Minimap map, MapStore store)
        {
            List<Minimap.PinData> pins = Access.Pins(map);
            foreach (Minimap.PinData pin in _drawn)
                if (pins.Contains(pin)) map.RemovePin(pin);
            _drawn.Clear();
            if (store == null) return;

            foreach (Suppression s in store.Suppressions) Add(map, s.Pos, s.Icon, s.Name);
            foreach (PinKey key in store.Tombstones.Keys)
            {
                bool suppressed = false;
                foreach (Suppression s in store.Suppressions)
                    if (Geo.FlatDistance(s.Pos, key.Pos) < 1f) { suppressed = true; break; }
                if (!suppressed) Add(map, key.Pos, Catalog.IconFor(key.Source), "");
            }
        }

        private static void Add(Minimap map, Vector3 pos, string icon, string name)
        {
            int type = IconRegistry.TypeFor(icon);
            // Icons with no registered type, 0 or less, fall back to Icon3. The pin is added with
            // save and checked both off and no owner.
            Minimap.PinData pin = map.AddPin(pos, (Minimap.PinType)(type > 0 ? type : (int)Minimap.PinType.Icon3), name ?? "",
                false, false, 0L, default(Splatform.PlatformUserID));
            if (pin != null) _drawn.Add(pin);
        }
    }
}
