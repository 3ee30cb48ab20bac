using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap
{
    // Briefly-lit markers, kept by the client alone and lapsing with the timer below. Nothing is
    // recorded or sent.
    internal static class Reveals
    {
        /// <summary>
        /// Expiry times are in unscaled seconds, so reveals still lapse while the game is paused or
        /// time is scaled.
        /// </summary>
        private static readonly Dictionary<PinKey, float> _until = new Dictionary<PinKey, float>();
        /// <summary>
        /// Reused each frame to collect lapsed keys, because keys cannot be removed from _until
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<PinKey> _lapsed = new List<PinKey>();

        internal static void Reset()
        {
            _until.Clear();
        }

        internal static void Add(PinKey id)
        {
            // A missing config entry counts as zero seconds, which turns reveals off entirely.
            float secs = TgmConfig.RevealNewMarkers?.Value ?? 0f;
            if (id.IsNone || secs <= 0f) return;
            // Re-stamping a marker that is already lit just puts its lapse off again.
            _until[id] = Time.unscaledTime + secs;
            ClientPins.Restyle();
        }

        internal static bool IsRevealed(PinKey id)
        {
            // An entry past its time that Update has not yet dropped already reads as not
            // revealed.
            return _until.TryGetValue(id, out float until)
                && Time.unscaledTime < until;
        }

        // Nothing to do while nothing is lit; otherwise drops what has lapsed and restyles once.
        internal static void Update()
        {
            if (_until.Count == 0) return;
            float now = Time.unscaledTime;
            _lapsed.Clear();
            foreach (var entry in _until)
                if (now >= entry.Value) _lapsed.Add(entry.Key);
            if (_lapsed.Count == 0) return;
            foreach (var id in _lapsed) _until.Remove(id);
            ClientPins.Restyle();
        }
    }
}
