using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TheGreatestMap
{
    // A sea serpent that has left takes what grows on its back with it: the markers recorded for
    // it there stand for nothing any more and are taken off (no erasure is suppressed: meeting
    // another one records it again).
    internal static class Barnacles
    {
        internal static void Sank(Leviathan leviathan)
        {
            if (leviathan == null || !PersonalMap.Loaded) return;
            GameObject body = leviathan.gameObject;
            Found found;
            if (!Catalog.TryClassify(body, out found))
            {
                MineRock5 rock = body.GetComponentInChildren<MineRock5>(true);
                if (rock == null || !Catalog.TryClassify(rock.gameObject, out found)) return;
            }
            DiscoveryLedger.Forget(found.Key);

            float spacing = TgmConfig.MarkerSpacing.TryGetValue(found.Cat, out ConfigEntry<float> s) ? s.Value : 1f;
            float reach = Mathf.Max(spacing, found.Radius);
            Vector3 at = body.transform.position;
            List<PinKey> gone = new List<PinKey>();
            foreach (SharedPin pin in ClientPins.All)
                if (pin.Auto && IconRegistry.SameKey(ClientPins.IconOf(pin), found.Icon) && Geo.FlatDistance(pin.Pos, at) <= reach)
                    gone.Add(pin.Key);
            foreach (PinKey key in gone) ClientPins.RemoveStale(key);
            if (gone.Count == 0) return;
            ClientPins.Restyle();
            TheGreatestMapMod.Log.LogInfo("[TheGreatestMap] A " + found.Name + " left; took " + gone.Count + " marker(s) of it off the map.");
        }
    }
}
