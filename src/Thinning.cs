using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace TheGreatestMap
{
    // ------------------------------------------------------------------
    // Thinning overlapping markers -- configurable spacing per kind.
    //
    // A marker whose grid cell already holds a better marker of the same
    // kind and picture is held back. The cell is doubled until the drawn
    // count fits the configured limit. The markers left over past that
    // limit are capped, the kind with the most drawn first.
    // ------------------------------------------------------------------
    internal static class Thinning
    {
        // The cell sizes that a spacing is rounded down to.
        private static readonly float[] Steps = { 1f, 2f, 4f, 8f, 16f, 32f, 64f, 128f, 256f, 512f, 1024f, 2048f, 4096f, 8192f };
        
        // The spacing is divided by sqrt(2), so the diagonal of a cell is
        // the spacing.
        private const float Sqrt2 = 1.41421356f;
        
        // The most times the cell is doubled to fit the limit.
        private const int MostWidening = 24;
        // The share of the limit past which the level the map used last
        // time is taken again.
        private const float NarrowAt = 0.8f;
        // The last level, one for each map mode.
        private static int _wasLevelLarge;
        private static int _wasLevelSmall;

        /// <summary>
        /// One entry per occupied cell, holding the marker that wins it for now. _next is the spare
        /// list that Merge fills and then swaps in, so neither list is allocated again each frame.
        /// </summary>
        private static List<Placed> _living = new List<Placed>();
        private static List<Placed> _next = new List<Placed>();
        /// <summary>
        /// Maps a cell to its index in whichever list is being filled: _living in Sweep, _next in
        /// Merge.
        /// </summary>
        private static readonly Dictionary<Spot, int> _taken = new Dictionary<Spot, int>();

        /// <summary>
        /// An unbound setting counts as on.
        /// </summary>
        private static bool On { get { return TgmConfig.ThinMarkers == null || TgmConfig.ThinMarkers.Value; } }

        internal static float LastCell { get; private set; }
        internal static int LastConsidered { get; private set; }
        internal static int LastHeld { get; private set; }
        internal static int LastCapped { get; private set; }
        internal static int LastStep { get; private set; }

        // shown is ours to edit, one Drawn per marker. Returns the number
        // not drawn.
        internal static int Hold(Minimap map, List<Drawn> shown)
        {
            // Set before any early return, so Describe still reports the count when nothing is
            // thinned.
            LastConsidered = shown.Count;
            LastHeld = 0;
            LastCapped = 0;
            LastCell = 0f;
            if (!On || shown.Count == 0) return 0;
            float width = MetersPerWidth(map);
            if (width <= 0f) return 0;
            // Zero or less means no limit, and then both the widening and Cap are skipped.
            int most = TgmConfig.MostMarkersDrawn == null ? 0 : TgmConfig.MostMarkersDrawn.Value;
            
            // Start from the configured cell and double it until the drawn
            // markers are under the most. A kind that must be shown is left
            // out of this choice.
            int unthinned = Sweep(shown, width);
            int step = 0;
            // Each step merges two by two cells into one. MostWidening bounds the steps, so a
            // limit that cannot be reached stops after 24 doublings and leaves the rest to Cap.
            while (most > 0 && unthinned + _living.Count > most && step < MostWidening)
            {
                step++;
                Merge(shown, step);
            }
            // When the count comes near the limit, the level goes back to
            // where it was the last time.
            bool large = map.m_mode == Minimap.MapMode.Large;
            int was = large ? _wasLevelLarge : _wasLevelSmall;
            // Example: limit 200, last level 3, and 170 drawn at level 1. 170 is above 160, so
            // levels 2 and 3 are merged again. The level drops only when the count falls well
            // below the limit, which keeps it from flipping between frames.
            if (most > 0 && step < was && unthinned + _living.Count > most * NarrowAt)
            {
                while (step < was)
                {
                    step++;
                    Merge(shown, step);
                }
            }
            // Kept per mode because the small and large maps give different meters per marker
            // width.
            if (large) _wasLevelLarge = step; else _wasLevelSmall = step;
            LastStep = step;
            // This is the full-size cell only. A kind drawn smaller starts from a smaller base.
            // Example: a 16 m base at step 2 gives 64 m.
            LastCell = CellFor(width, 1f) * (1 << step);
            int drawn = unthinned + _living.Count;
            // Counts only markers lost to a shared cell. Markers that bypass the grid are in
            // unthinned and are never counted here.
            LastHeld = shown.Count - drawn;
            // Cap skips held markers, so LastHeld and LastCapped never count the same marker.
            LastCapped = Cap(shown, drawn);
            return LastHeld + LastCapped;
        }

        private struct Spot : IEquatable<Spot>
        {
            /// <summary>
            /// Kind and picture are part of the key, so markers of different kinds or pictures
            /// never compete for a cell.
            /// </summary>
            private readonly int _kind, _pic, _x, _z;
            internal Spot(int kind, int pic, int x, int z) { _kind = kind; _pic = pic; _x = x; _z = z; }
            internal int X { get { return _x; } }
            internal int Z { get { return _z; } }
            public bool Equals(Spot other) { return _kind == other._kind && _pic == other._pic && _x == other._x && _z == other._z; }
            public override bool Equals(object other) { return other is Spot && Equals((Spot)other); }
            public override int GetHashCode() { return ((_kind * 397 ^ _pic) * 397 ^ _x) * 397 ^ _z; }
        }

        private struct Placed
        {
            /// <summary>
            /// At indexes into shown. X and Z stay level-0 cell indices, and Merge shifts from them
            /// by the total level rather than from the previous merge.
            /// </summary>
            public int At;
            public int Kind;
            public int Pic;
            public int X, Z;
        }

        // One fixed grid. Each cell keeps the better of the pins that fall
        // into it.
        private static int Sweep(List<Drawn> shown, float width)
        {
            _taken.Clear();
            _cellByKind.Clear();
            _living.Clear();
            int unthinned = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                Drawn one = shown[i];
                // Clears a hold left from an earlier pass, so only this pass decides.
                if (one.Held) { one.Held = false; shown[i] = one; }
                // A marker with no kind becomes -1, which KindScale reads as full size.
                int kind = one.Kind.HasValue ? (int)one.Kind.Value : -1;
                int pic = (int)one.Pin.m_type;
                // A kind that must be shown, and a kind with no cell, are not
                // thinned.
                float cell = one.Always ? 0f : CellOf(kind, width);
                // Counted as drawn and never entered in the grid. Cap also skips the Always ones.
                if (cell <= 0f) { unthinned++; continue; }
                // FloorToInt rather than a cast, because a cast truncates toward zero and would
                // make cell 0 span both sides of the axis. Example with an 8 m cell: x = -3 gives
                // cell -1, and x = 3 gives cell 0.
                var spot = new Spot(kind, pic,
                                    Mathf.FloorToInt(one.Shared.Pos.x / cell),
                                    Mathf.FloorToInt(one.Shared.Pos.z / cell));
                int found;
                if (!_taken.TryGetValue(spot, out found))
                {
                    _taken[spot] = _living.Count;
                    _living.Add(new Placed { At = i, Kind = kind, Pic = pic, X = spot.X, Z = spot.Z });
                    continue;
                }
                Placed a = _living[found];
                // The loser is held. Compare is 0 only for equal keys, and then the marker already
                // in the cell stays.
                bool mine = Compare(one, shown[a.At]) < 0;
                HoldBack(shown, mine ? a.At : i);
                // Placed is a struct, so the changed copy has to be written back.
                if (mine) { a.At = i; _living[found] = a; }
            }
            return unthinned;
        }

        // Merges the cells that are left into cells 2^level times as large,
        // and keeps the better pin of each.
        private static void Merge(List<Drawn> shown, int level)
        {
            _taken.Clear();
            _next.Clear();
            for (int i = 0; i < _living.Count; i++)
            {
                Placed old = _living[i];
                // The arithmetic right shift floors negative indices too, matching the FloorToInt
                // in Sweep: -3 >> 1 is -2. Four level-0 cells make one cell at level 1, and
                // sixteen make one at level 2.
                var spot = new Spot(old.Kind, old.Pic, old.X >> level, old.Z >> level);
                int found;
                if (!_taken.TryGetValue(spot, out found))
                {
                    _taken[spot] = _next.Count;
                    _next.Add(old);
                    continue;
                }
                Placed held = _next[found];
                bool mine = Compare(shown[old.At], shown[held.At]) < 0;
                HoldBack(shown, mine ? held.At : old.At);
                if (mine) _next[found] = old;
            }

            // Swapped rather than copied, so both lists are reused by the next merge.
            List<Placed> swap = _living; _living = _next; _next = swap;
        }

        internal static float MetersPerWidth(Minimap map)
        {
            if (map == null) return 0f;
            bool large = map.m_mode == Minimap.MapMode.Large;
            RawImage image = large ? map.m_mapImageLarge : map.m_mapImageSmall;
            if (image == null || image.rectTransform == null) return 0f;
            float px = image.rectTransform.rect.width;
            float uv = image.uvRect.width;
            // A collapsed rect or an empty uv gives 0, which turns thinning off for this pass.
            if (px <= 1f || uv <= 0f) return 0f;
            // The world span of the visible texture divided by the screen width. Example: 12 *
            // 2048 * 0.1 / 1000 = 2.4576 per pixel.
            float metersPerTexel = map.m_pixelSize * map.m_textureSize * uv / px;
            float pin = large ? map.m_pinSizeLarge : map.m_pinSizeSmall;
            if (pin <= 0f) pin = 48f;
            return pin * metersPerTexel;
        }

        private static readonly Dictionary<int, float> _cellByKind = new Dictionary<int, float>();

        // The cell of a kind, kept for the rest of the pass.
        private static float CellOf(int kind, float width)
        {
            float cell;
            if (_cellByKind.TryGetValue(kind, out cell)) return cell;
            // Cached until the next Sweep clears it, so every marker of a kind shares one grid
            // within a pass.
            return _cellByKind[kind] = CellFor(width, KindScale(kind));
        }
        
        /// <summary>
        /// Example: spacing 1, width 40 m and scale 0.5 give 14.1, which is floored to an 8 m cell.
        /// A positive result always lies between 1 and 8192.
        /// </summary>
        private static float CellFor(float width, float scale)
        {
            float spacing = TgmConfig.ThinSpacing == null ? 1f : TgmConfig.ThinSpacing.Value;
            if (width <= 0f || spacing <= 0f || scale <= 0f) return 0f;
            // The spacing is taken at full marker size. A kind that is drawn
            // smaller gets a smaller cell.
            return Floor(spacing * width * scale / Sqrt2);
        }
        
        // The configured marker size as a fraction. It is 1 where there is
        // no entry for the kind.
        private static float KindScale(int kind)
        {
            if (kind < 0 || TgmConfig.MarkerSize == null) return 1f;
            Category category = (Category)kind;
            ConfigEntry<int> entry;
            if (!TgmConfig.MarkerSize.TryGetValue(category, out entry)) return 1f;
            // Clamped, so a kind's cell is never less than a fifth of the full cell before
            // rounding.
            return Mathf.Clamp(entry.Value, 20, 100) / 100f;
        }

        private static float Floor(float want)
        {
            // Takes the largest step not above want. Anything under 1 gives 1.
            for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] <= want) return Steps[i];
            return Steps[0];
        }

        // The list the comparison reads while Cap sorts.
        private static List<Drawn> _sorting;
        // The comparison is built once.
        private static readonly Comparison<int> _bestFirst = (x, y) => Compare(_sorting[x], _sorting[y]);
        private static readonly Dictionary<int, List<int>> _byKind = new Dictionary<int, List<int>>();

        // Past the limit, the worst pin of the kind with the most drawn is
        // held back, one at a time.
        private static int Cap(List<Drawn> shown, int drawn)
        {
            int most = TgmConfig.MostMarkersDrawn == null ? 0 : TgmConfig.MostMarkersDrawn.Value;
            if (most <= 0 || drawn <= most) return 0;
            // The per-kind lists are kept between calls and only emptied here.
            foreach (var pair in _byKind) pair.Value.Clear();
            for (int i = 0; i < shown.Count; i++)
            {
                Drawn one = shown[i];
                // If only held and Always markers remain, the loop below stops short of the limit.
                if (one.Held || one.Always) continue;
                int kind = one.Kind.HasValue ? (int)one.Kind.Value : -1;
                List<int> list;
                if (!_byKind.TryGetValue(kind, out list)) _byKind[kind] = list = new List<int>();
                list.Add(i);
            }

            // The cached comparison reads this field. It is cleared afterwards so the list is not
            // kept alive between passes.
            _sorting = shown;
            // Best first, so the worst marker of each kind sits at the end and comes off cheaply.
            foreach (var pair in _byKind) pair.Value.Sort(_bestFirst);
            // Example: 230 drawn with a limit of 200 holds back 30.
            int over = drawn - most;
            int capped = 0;
            for (; capped < over; capped++)
            {
                List<int> fattest = null;
                foreach (var pair in _byKind)
                    if (pair.Value.Count > 0 && (fattest == null || pair.Value.Count > fattest.Count)) fattest = pair.Value;
                if (fattest == null) break;
                HoldBack(shown, fattest[fattest.Count - 1]);
                fattest.RemoveAt(fattest.Count - 1);
            }

            _sorting = null;
            return capped;
        }

        private static void HoldBack(List<Drawn> shown, int at)
        {
            Drawn one = shown[at];
            one.Held = true;
            shown[at] = one;
        }

        // Negative when a is the better one. A pin that is not checked off
        // comes first, then the scatter, then the key.
        private static int Compare(Drawn a, Drawn b)
        {
            bool checkedA = a.Shared.Checked || a.Pin.m_checked;
            bool checkedB = b.Shared.Checked || b.Pin.m_checked;
            // A checked-off marker always loses to one that is not checked off.
            if (checkedA != checkedB) return checkedA ? 1 : -1;
            int ha = Scatter(a.Shared), hb = Scatter(b.Shared);
            if (ha != hb) return ha < hb ? -1 : 1;
            // Only equal keys reach 0, so the order is total and the same winner is picked on
            // every frame for as long as the key hashes stay the same.
            return a.Shared.Key.CompareTo(b.Shared.Key);
        }

        // Mixes the bits of the key's hash, so that keys close together are
        // spread out.
        private static int Scatter(SharedPin pin)
        {
            // unchecked lets the multiplications wrap. It also allows casting a constant above
            // int.MaxValue, which a checked context rejects at compile time.
            unchecked
            {
                int h = pin.Key.GetHashCode();
                int x = (h ^ (h >> 16)) * 0x7feb352d;
                int y = (x ^ (x >> 15)) * (int)0x846ca68b;
                return y ^ (y >> 16);
            }
        }

        internal static string Describe()
        {
            if (TgmConfig.ThinMarkers != null && !TgmConfig.ThinMarkers.Value) return "Thinning overlapping markers: off.";
            // LastCell stays 0 after any pass that returned early, including one with an empty
            // list.
            if (LastCell <= 0f) return "Thinning overlapping markers: on, but the map has not been drawn yet.";
            int drawn = LastConsidered - LastHeld - LastCapped;
            // LastStep and LastCapped are above 0 only when the limit entry exists and is
            // positive, so reading its Value below never meets null.
            return string.Format("Thinning overlapping markers: {0:0.#} m cells at full marker size ", LastCell) +
                   "(smaller for the kinds drawn smaller" +
                   (LastStep > 0 ? string.Format(", doubled {0} time(s) to fit the limit of ", LastStep) + string.Format("{0}", TgmConfig.MostMarkersDrawn.Value) : "") + "), " +
                   string.Format("{0} of {1} drawn ", drawn, LastConsidered) +
                   string.Format("({0} standing on another wearing the same picture", LastHeld) +
                   (LastCapped > 0 ? string.Format(", {0} over the limit of {1}", LastCapped, TgmConfig.MostMarkersDrawn.Value) : "") + ").";
        }
    }
}
