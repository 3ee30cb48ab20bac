using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// Icon keys, and the map pin types that draw them. A key is "pin:Type" for one of the
    /// game's own pin pictures, "item:Name" for an item's icon, "piece:Name" for a building
    /// piece's icon; a bare name is an item. An item or piece gets a pin type of this mod's own,
    /// added to the map's sprite list the first time it is asked for.
    /// </summary>
    internal static class IconRegistry
    {
        private const string Pin = "pin:";
        private const string Item = "item:";
        private const string Piece = "piece:";

        // Stable for the session: a key keeps its number across maps.
        private static readonly Dictionary<string, int> _types = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, string> _keys = new Dictionary<int, string>();
        // The map the custom sprites were added to, and which of them it holds.
        private static Minimap _on;
        private static readonly HashSet<int> _added = new HashSet<int>();

        // The one spelling of a key, or null for one that names nothing.
        internal static string Normalize(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            string k = key.Trim();
            if (k.Length == 0) return null;
            int colon = k.IndexOf(':');
            if (colon < 0) return Item + k;
            string name = k.Substring(colon + 1).Trim();
            if (name.Length == 0) return null;
            switch (k.Substring(0, colon).Trim().ToLowerInvariant())
            {
                case "pin":
                    // "pin:icon3" and "pin:3" are both Icon3; a name the game lacks is kept as written.
                    return Enum.TryParse(name, true, out Minimap.PinType type) && Enum.IsDefined(typeof(Minimap.PinType), type)
                        ? Pin + type : Pin + name;
                case "item": return Item + name;
                case "piece": return Piece + name;
                default: return null;
            }
        }

        // Two keys for the same picture, case aside; two missing keys are the same too.
        internal static bool SameKey(string a, string b)
        {
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        // The pin type that draws the icon on the map, or -1 when nothing can draw it.
        internal static int TypeFor(string key)
        {
            string k = Normalize(key);
            if (k == null) return -1;
            if (k.StartsWith(Pin, StringComparison.Ordinal)) return Vanilla(k);

            bool known = _types.TryGetValue(k, out int type);
            Minimap map = Minimap.instance;
            if (map == null || map.m_icons == null) return known ? type : -1;
            if (map != _on)
            {
                _on = map;
                _added.Clear();
            }
            if (known && _added.Contains(type)) return type;

            Sprite sprite = SpriteOf(k);
            if (sprite == null) return -1;
            if (!known)
            {
                type = PinTypes.FirstCustom + _types.Count;
                _types[k] = type;
                _keys[type] = k;
            }
            map.m_icons.Add(new Minimap.SpriteData { m_name = (Minimap.PinType)type, m_icon = sprite });
            _added.Add(type);
            return type;
        }

        internal static Sprite Resolve(Minimap map, string key)
        {
            string k = Normalize(key);
            if (k == null) return null;
            if (!k.StartsWith(Pin, StringComparison.Ordinal)) return SpriteOf(k);
            int type = Vanilla(k);
            if (map == null || map.m_icons == null || type < 0) return null;
            foreach (Minimap.SpriteData icon in map.m_icons)
                if ((int)icon.m_name == type) return icon.m_icon;
            return null;
        }

        // What the game calls the thing the icon shows, or null when it does not know it.
        internal static string DisplayName(string key)
        {
            string k = Normalize(key);
            if (k == null) return null;
            if (k.StartsWith(Pin, StringComparison.Ordinal))
            {
                int type = Vanilla(k);
                return type < 0 ? null : VanillaPins.Label((Minimap.PinType)type);
            }
            string token = null;
            if (k.StartsWith(Item, StringComparison.Ordinal))
            {
                ItemDrop drop = ItemOf(k.Substring(Item.Length));
                token = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
            }
            else
            {
                Piece piece = PieceOf(k.Substring(Piece.Length));
                token = piece != null ? piece.m_name : null;
            }
            if (string.IsNullOrEmpty(token)) return null;
            string spelt = Localization.instance != null ? Localization.instance.Localize(token) : token;
            // A result in brackets is a key the game has no words for.
            return string.IsNullOrEmpty(spelt) || spelt.StartsWith("[", StringComparison.Ordinal) ? null : spelt;
        }

        // The key of the first of the items the game has.
        internal static string PickItem(string[] names)
        {
            if (names == null) return null;
            foreach (string name in names)
                if (!string.IsNullOrEmpty(name) && ItemOf(name) != null) return Item + name;
            return null;
        }

        // The key a record that kept only a pin type stands for.
        internal static string LegacyKey(int type)
        {
            if (_keys.TryGetValue(type, out string key)) return key;
            return KeyForVanilla(type) ?? "";
        }

        internal static string KeyForVanilla(int type)
        {
            return Enum.IsDefined(typeof(Minimap.PinType), (Minimap.PinType)type) ? Pin + (Minimap.PinType)type : null;
        }

        private static int Vanilla(string key)
        {
            return Enum.TryParse(key.Substring(Pin.Length), true, out Minimap.PinType type)
                && Enum.IsDefined(typeof(Minimap.PinType), type) ? (int)type : -1;
        }

        private static Sprite SpriteOf(string key)
        {
            if (key.StartsWith(Item, StringComparison.Ordinal))
            {
                ItemDrop drop = ItemOf(key.Substring(Item.Length));
                return drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null;
            }
            if (key.StartsWith(Piece, StringComparison.Ordinal))
            {
                Piece piece = PieceOf(key.Substring(Piece.Length));
                return piece != null ? piece.m_icon : null;
            }
            return null;
        }

        private static ItemDrop ItemOf(string name)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static Piece PieceOf(string name)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab.GetComponent<Piece>() : null;
        }
    }
}
