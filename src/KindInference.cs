using System;
using System.Collections.Generic;

namespace TheGreatestMap
{
    /// <summary>
    /// The kind an icon stands for, from the catalog: each row's icon and each kind's own icon.
    /// An icon two kinds wear says nothing.
    /// </summary>
    internal static class KindInference
    {
        private static Dictionary<string, Category?> _byIcon;

        // Built again at the next question, after the catalog or the icons may have changed.
        internal static void Invalidate()
        {
            _byIcon = null;
        }

        internal static Category? FromIcon(string icon)
        {
            string key = IconRegistry.Normalize(icon);
            if (key == null) return null;
            if (_byIcon == null) _byIcon = Build();
            if (_byIcon.TryGetValue(key, out Category? kind)) return kind;
            // Fish are the game's own items, not catalog rows.
            return Sightings.NameFor(Category.Fish, key) != null ? Category.Fish : (Category?)null;
        }

        private static Dictionary<string, Category?> Build()
        {
            var byIcon = new Dictionary<string, Category?>(StringComparer.OrdinalIgnoreCase);
            foreach (Category kind in Categories.All) Add(byIcon, Catalog.FallbackIcon(kind), kind);
            foreach (Catalog.LegendRow row in Catalog.Legend()) Add(byIcon, row.Icon, row.Cat);
            return byIcon;
        }

        private static void Add(Dictionary<string, Category?> byIcon, string icon, Category kind)
        {
            string key = IconRegistry.Normalize(icon);
            if (key == null) return;
            if (!byIcon.TryGetValue(key, out Category? had)) byIcon[key] = kind;
            else if (had != kind) byIcon[key] = null;
        }
    }
}
