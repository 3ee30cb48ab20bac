using System;
using System.Collections.Generic;

namespace TheGreatestMap
{
    /// <summary>
    /// The find box and the "only" buttons: the map narrowed to one type, one kind, one kind in
    /// one biome, or whatever a search matches. One of them at a time; each change restyles the
    /// map.
    /// </summary>
    internal static class Focus
    {
        /// <summary>One type of marker on the map: a kind and icon, or a kind and biome where the kind groups by biome.</summary>
        internal sealed class TypeCount
        {
            public Category? Kind;
            public string Icon;
            public string Label;
            public int Count;
            public bool Place;
            public Heightmap.Biome? Biome;
        }

        private static string _icon;
        private static Category? _kind;
        private static Category? _biomeKind;
        private static Heightmap.Biome _biome;
        private static string _search;

        internal static bool On => _icon != null || _kind.HasValue || _biomeKind.HasValue || _search != null;

        internal static string Icon => _icon;
        internal static Category? Kind => _kind;
        internal static Category? BiomeKind => _biomeKind;
        internal static Heightmap.Biome BiomeShown => _biome;

        /// <summary>What the map is narrowed to, in words.</summary>
        internal static string What()
        {
            if (_icon != null) return Label(null, _icon);
            if (_kind.HasValue) return Categories.Label(_kind.Value);
            if (_biomeKind.HasValue) return Categories.Label(_biomeKind.Value) + " in " + Biomes.Label(_biome);
            if (_search != null) return "\"" + _search + "\"";
            return "everything";
        }

        // A second press of the same "only" puts everything back.
        internal static void SetIcon(string icon)
        {
            bool same = _icon != null && IconRegistry.SameKey(_icon, icon);
            Drop();
            if (!same && !string.IsNullOrEmpty(icon)) _icon = icon;
            ClientPins.Restyle();
        }

        internal static void SetKind(Category kind)
        {
            bool same = _kind == kind;
            Drop();
            if (!same) _kind = kind;
            ClientPins.Restyle();
        }

        internal static void SetBiome(Category kind, Heightmap.Biome biome)
        {
            bool same = _biomeKind == kind && _biome == biome;
            Drop();
            if (!same)
            {
                _biomeKind = kind;
                _biome = biome;
            }
            ClientPins.Restyle();
        }

        internal static void Clear()
        {
            Drop();
            ClientPins.Restyle();
        }

        /// <summary>
        /// Narrows the map to what the words match, and says what came of it. Empty words put
        /// everything back.
        /// </summary>
        internal static string Search(string text)
        {
            text = text?.Trim();
            Drop();
            if (string.IsNullOrEmpty(text))
            {
                ClientPins.Restyle();
                return "Nothing to find: type part of a marker's name.";
            }
            _search = text;
            ClientPins.Restyle();
            List<TypeCount> found = Types(text);
            if (found.Count == 0) return "Nothing on the map matches \"" + text + "\".";
            int markers = 0;
            foreach (TypeCount type in found) markers += type.Count;
            return $"Showing only \"{text}\": {markers} marker(s) of {found.Count} type(s).";
        }

        private static void Drop()
        {
            _icon = null;
            _kind = null;
            _biomeKind = null;
            _search = null;
        }

        /// <summary>The key a kind and icon are counted under; the icon is normalised, so spellings of one icon share it.</summary>
        internal static string TypeKey(Category? kind, string icon) =>
            (kind.HasValue ? kind.Value.ToString() : "") + "|" + (IconRegistry.Normalize(icon) ?? icon ?? "");

        /// <summary>Whether markers of this kind wearing this icon are left on the map.</summary>
        internal static bool ShowsKind(Category? kind, string icon)
        {
            if (_icon != null) return icon != null && IconRegistry.SameKey(_icon, icon);
            if (_kind.HasValue) return kind == _kind;
            if (_biomeKind.HasValue) return kind == _biomeKind;
            if (_search != null) return Matches(kind, icon, Label(kind, icon), _search);
            return true;
        }

        /// <summary>Whether this marker is left on the map; unlike ShowsKind it knows where the marker stands.</summary>
        internal static bool Shows(SharedPin pin)
        {
            if (!On || pin == null) return true;
            Category? kind = ClientPins.KindOf(pin);
            string icon = IconOf(pin);
            if (_biomeKind.HasValue) return kind == _biomeKind && Biomes.Of(pin.Pos) == _biome;
            if (_search != null && ByBiome(kind)) return Matches(kind, icon, Biomes.Label(Biomes.Of(pin.Pos)), _search);
            return ShowsKind(kind, icon);
        }

        /// <summary>
        /// Every type on the map that the filter matches (all of them for an empty filter), as new
        /// objects each call, in the order the settings ask for.
        /// </summary>
        internal static List<TypeCount> Types(string filter)
        {
            filter = filter?.Trim();
            Dictionary<string, TypeCount> byKey = new Dictionary<string, TypeCount>(StringComparer.OrdinalIgnoreCase);
            List<TypeCount> types = new List<TypeCount>();
            foreach (SharedPin pin in ClientPins.All)
            {
                Category? kind = ClientPins.KindOf(pin);
                string icon = IconOf(pin);
                Heightmap.Biome? biome = ByBiome(kind) ? Biomes.Of(pin.Pos) : (Heightmap.Biome?)null;
                string key = biome.HasValue ? Biomes.Key(kind.Value, biome.Value) : TypeKey(kind, icon);
                if (!byKey.TryGetValue(key, out TypeCount type))
                {
                    type = new TypeCount
                    {
                        Kind = kind,
                        Icon = icon,
                        Biome = biome,
                        Label = biome.HasValue ? Biomes.Label(biome.Value) : Label(kind, icon)
                    };
                    if (!string.IsNullOrEmpty(filter) && !Matches(kind, icon, type.Label, filter)) type = null;
                    byKey[key] = type;
                }
                if (type == null) continue;
                if (type.Count == 0) types.Add(type);
                type.Count++;
            }
            types.Sort(Compare);
            return types;
        }

        private static int Compare(TypeCount a, TypeCount b)
        {
            TypeOrder order = TgmConfig.TypeRowOrder != null ? TgmConfig.TypeRowOrder.Value : TypeOrder.Progression;
            int by = 0;
            if (order == TypeOrder.MostFirst) by = b.Count.CompareTo(a.Count);
            else if (order == TypeOrder.Progression)
                by = a.Biome.HasValue && b.Biome.HasValue
                    ? Biomes.Order(a.Biome.Value).CompareTo(Biomes.Order(b.Biome.Value))
                    : Catalog.OrderOf(a.Icon).CompareTo(Catalog.OrderOf(b.Icon));
            return by != 0 ? by : string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase);
        }

        // Pins with no icon count as the plain dot, as the marker list files them.
        private static string IconOf(SharedPin pin) => IconRegistry.Normalize(ClientPins.IconOf(pin)) ?? "pin:Icon3";

        private static bool ByBiome(Category? kind) => kind.HasValue && Categories.GroupsByBiome(kind.Value) && Biomes.Known;

        // What the game calls the icon's thing, else its key as words: "item:CopperOre" reads "Copper Ore".
        private static string Label(Category? kind, string icon)
        {
            string name = IconRegistry.DisplayName(icon);
            if (!string.IsNullOrEmpty(name)) return name;
            string bare = icon == null ? "" : icon.Substring(icon.IndexOf(':') + 1);
            return bare.Length > 0 ? Catalog.Prettify(bare) : kind.HasValue ? Categories.Label(kind.Value) : "";
        }

        // A search matches a type by its label, its icon's name or its kind's name.
        private static bool Matches(Category? kind, string icon, string label, string words)
        {
            return Has(label, words) || Has(IconRegistry.DisplayName(icon), words)
                || (kind.HasValue && Has(Categories.Label(kind.Value), words));
        }

        private static bool Has(string text, string words) =>
            text != null && text.IndexOf(words, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}
