using System.Collections.Generic;

namespace TheGreatestMap
{
    // What one MapStore.Merge took in and what it turned away.
    internal sealed class MergeResult
    {
        public int RefusedByErasure, RefusedByOldErasure, RefusedByKind;
        public int Added, Updated, Deleted, Suppressed;
        public readonly Dictionary<string, int> RefusedKinds = new Dictionary<string, int>();
        public readonly List<SharedPin> ChangedPins = new List<SharedPin>();
        public readonly List<Tombstone> NewTombstones = new List<Tombstone>();
        public readonly List<Suppression> NewSuppressions = new List<Suppression>();

        // Whether the store changed at all.
        public bool Any => ChangedPins.Count > 0 || NewTombstones.Count > 0 || NewSuppressions.Count > 0;
    }

    // An erasure the merge carried in: the key and when it was erased.
    internal sealed class Tombstone
    {
        public PinKey Key;
        public long DeletedAt;
    }
}
