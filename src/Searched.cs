using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // A chest or a hive the player searched: the place it stands in is done with, and its marker
    // is crossed off (or written crossed off once it is recorded). A dungeon, which holds many, is
    // left alone, and so is anything a player built.
    internal static class Searched
    {
        // A container this close to a place with no radius still belongs to it.
        private const float MinRadius = 8f;

        // The containers searched this session; each crosses its place off once, so a marker the
        // player put back is not crossed off again by opening the same chest.
        private static readonly HashSet<string> _done = new HashSet<string>();

        internal static void Clear()
        {
            _done.Clear();
        }

        internal static void OnSearched(GameObject go)
        {
            if (go == null) return;
            Piece piece = go.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() != 0L) return;
            Vector3 at = go.transform.position;
            if (!_done.Add(DiscoveryLedger.KeyOf(Catalog.PrefabName(go), at))) return;

            foreach (LocationIndex.Entry e in LocationIndex.Nearest(at, 4))
            {
                if (Geo.FlatDistance(at, e.Pos) > Mathf.Max(e.Radius, MinRadius)) continue;
                if (!Catalog.TryClassifyLocation(e, out Found found) || found.Cat == Category.Dungeon) continue;
                float spacing = TgmConfig.MarkerSpacing.TryGetValue(found.Cat, out ConfigEntry<float> s) ? s.Value : 1f;
                if (ClientPins.TryCheckOff(found.Icon, found.DedupeCenter, Mathf.Max(spacing, found.Radius), out PinKey _))
                    TheGreatestMapMod.Message("Searched the " + found.Name + "; marked as searched.", false);
                else
                    DiscoveryLedger.Note(e.Prefab, e.Pos, e.Radius, true, true);
                return;
            }
        }
    }
}
