using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    /// <summary>
    /// The places spawned around the player this session, as their proxies spawned them: which
    /// location, where, how far it reaches, and whether it has an inside.
    /// </summary>
    internal static class LocationIndex
    {
        internal sealed class Entry
        {
            public string Prefab;
            public Vector3 Pos;
            public float Radius;
            public bool HasInterior;
        }

        // One entry per place: a zone loaded again spawns the same place again.
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private static readonly Dictionary<string, bool> _interiors = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal static void Register(LocationProxy proxy)
        {
            if (proxy == null || proxy.m_instance == null) return;
            GameObject placed = proxy.m_instance;
            string prefab = Catalog.PrefabName(placed);
            if (prefab.Length == 0) return;
            Location location = placed.GetComponentInChildren<Location>();
            Vector3 pos = proxy.transform.position;
            Entry entry = new Entry
            {
                Prefab = prefab,
                Pos = pos,
                Radius = location != null ? location.m_exteriorRadius : 0f,
                HasInterior = location != null && location.m_hasInterior,
            };
            _entries[DiscoveryLedger.KeyOf(prefab, pos)] = entry;
            _interiors[prefab] = entry.HasInterior;
        }

        // The places nearest the position, nearest first, at most count of them.
        internal static List<Entry> Nearest(Vector3 pos, int count)
        {
            List<Entry> near = new List<Entry>(_entries.Values);
            near.Sort((a, b) => Geo.FlatDistance(a.Pos, pos).CompareTo(Geo.FlatDistance(b.Pos, pos)));
            if (near.Count > count) near.RemoveRange(count, near.Count - count);
            return near;
        }

        // What a spawned place of this prefab said about its inside, if one has spawned.
        internal static bool? Interior(string prefab)
        {
            return prefab != null && _interiors.TryGetValue(prefab, out bool has) ? has : (bool?)null;
        }

        internal static void Clear()
        {
            _entries.Clear();
            _interiors.Clear();
        }
    }
}
