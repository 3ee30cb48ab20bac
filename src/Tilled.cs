using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    // ------------------------------------------------------------------
    // Tilled ground.
    //
    // Crop markers near the player that stand on ground the player has
    // planted are forgotten. Planted ground is not a discovery.
    // ------------------------------------------------------------------
    internal static class Tilled
    {
        private const float Reach = 64f;
        private const float EverySeconds = 3f;
        // The most crop markers looked at in one pass.
        private const int PerPass = 40;

        private static float _next;
        private static int _forgotten;

        internal static void Reset()
        {
            // A due time of zero lets the next Update run at once.
            _next = 0f;
            _forgotten = 0;
        }

        internal static void Update()
        {
            // This feature has its own switch.
            if (TgmConfig.ForgetTilledCrops != null && !TgmConfig.ForgetTilledCrops.Value) return;
            // When markers are recorded in bases, the crops are left alone.
            if (TgmConfig.RecordInBase != null && TgmConfig.RecordInBase.Value) return;
            if (Time.time < _next) return;
            // The due time is set before the player check, so a missing player or an unloaded map
            // also waits three seconds.
            _next = Time.time + EverySeconds;
            Player me = Player.m_localPlayer;
            if (me == null || !PersonalMap.Loaded) return;
            Vector3 at = me.transform.position;
            // The crop markers in reach are found in the shared pins.
            var spots = new List<SharedPin>();
            int seen = 0;
            foreach (SharedPin pin in ClientPins.All)
            {
                if (pin == null || !pin.Auto) continue;
                if (Geo.FlatDistance(at, pin.Pos) > Reach) continue;
                Category? kind = ClientPins.KindOf(pin);
                if (kind == null || !Categories.IsGrown(kind.Value)) continue;
                // Every crop in reach is counted, planted or not, so at most 40 Planted lookups
                // run per pass.
                if (++seen > PerPass) break;
                if (DiscoveryLedger.Planted(pin.Pos, kind.Value))
                    spots.Add(pin);
            }

            foreach (SharedPin spot in spots)
            {
                ClientPins.RemoveStale(spot.Key);
                _forgotten++;
            }

            if (spots.Count > 0)
            {
                // One restyle covers the whole batch.
                ClientPins.Restyle();
                TheGreatestMapMod.Log.LogInfo(
                    "[TheGreatestMap] Forgot " + spots.Count + " crop marker(s) standing on tilled ground " +
                    "(" + _forgotten + " so far). Planted ground is not a discovery; the erasure travels " +
                    "like any other.");
            }
        }
    }
}
