using System;
using System.Collections.Generic;

namespace TheGreatestMap
{
    // What a map has already been given, as of now. A watermark of session and per-map
    // sequence numbers rather than a timestamp: a timestamp from another machine is only as
    // good as that machine's clock. A peer that remembers another session, or a sequence
    // above ours, gets everything.
    internal sealed class Watermark
    {
        internal long Session { get; private set; }
        internal long Seq { get; private set; }

        // Where each change and each erase stood, in two maps so that the store they select
        // from is read as it is.
        private readonly Dictionary<PinKey, long> _changed = new Dictionary<PinKey, long>();
        private readonly Dictionary<PinKey, long> _erased = new Dictionary<PinKey, long>();

        internal Watermark()
        {
            Session = DateTime.UtcNow.Ticks ^ Environment.TickCount;
            // Never zero, so a peer that remembers session 0 never matches and gets everything.
            if (Session == 0) Session = 1;
        }

        // What the store advanced by, since it is handed over rather than re-read each time.
        internal void Record(MergeResult result)
        {
            if (result == null || !result.Any) return;
            foreach (SharedPin pin in result.ChangedPins)
            {
                // Each change gets its own number. From Seq 7, two pins and one tombstone take 8,
                // 9 and 10.
                Seq++;
                _changed[pin.Key] = Seq;
                // A key cannot carry both at once and the store says which is live.
                _erased.Remove(pin.Key);
            }
            foreach (Tombstone tomb in result.NewTombstones)
            {
                Seq++;
                _erased[tomb.Key] = Seq;
                _changed.Remove(tomb.Key);
            }
        }

        // Whether what the other map remembers of ours is a point in this session we have
        // reached.
        internal bool Knows(long session, long seq)
        {
            // A negative seq, or one above ours, counts as unknown even within this session.
            return session == Session && seq >= 0 && seq <= Seq;
        }

        // Everything recorded since, as a store the very same path merges. Suppressions go in
        // whole.
        internal MapStore Since(long seq, MapStore store)
        {
            MapStore delta = new MapStore();
            foreach (KeyValuePair<PinKey, long> hit in _changed)
            {
                SharedPin pin;
                // Strictly after: a peer at 9 gets 10 and later. Keys no longer live in the store
                // are skipped, and the clone keeps the delta apart from the store.
                if (hit.Value > seq && store.Pins.TryGetValue(hit.Key, out pin)) delta.Pins[hit.Key] = pin.Clone();
            }
            foreach (KeyValuePair<PinKey, long> hit in _erased)
            {
                long at;
                if (hit.Value > seq && store.Tombstones.TryGetValue(hit.Key, out at)) delta.Tombstones[hit.Key] = at;
            }
            // Suppressions carry no sequence numbers, so every delta carries all of them.
            delta.Suppressions.AddRange(store.Suppressions);
            return delta;
        }
    }
}
