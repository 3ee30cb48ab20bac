using System.Collections.Generic;
using UnityEngine;

namespace TheGreatestMap;

/// The borders of what has been built.
///
/// A built thing is traced to one outline per material, and the straight parts are kept and the
/// wiggling parts are read as one straight run between their two ends. The points lie on the paint
/// grid, so the outline crosses the place as clean straight lines.
internal static class MapOutline
{
    /// A line that strays from the straight line between its two ends by less than this, in cells, is
    /// read as straight.
    private const float Tolerance = 0.75f;

    /// A chunk smaller than this, in square metres, is not worth a line of its own.
    private const float LeastMeters = 12f;

    /// More corners than this and the tracing has run away, and the loop is dropped.
    private const int MostCorners = 40000;

    private static readonly Dictionary<BuiltKind, List<Stroke>> _strokes = new();
    private static int _tracedHash = int.MinValue;
    private static float _tracedCell = -1f;

    /// <summary>A line of an outline, on the paint grid, in cells.</summary>
    internal struct Stroke
    {
        public float X0;
        public float Z0;
        public float X1;
        public float Z1;
    }

    /// <summary>The edges that leave one corner of the grid: up to two, and how many are set.</summary>
    private struct Ends
    {
        public long A;
        public long B;
        public int N;
    }

    /// <summary>What one kind of built thing gets borders from: wood, stone, iron and marble are
    /// solid. Paving, dirt and fields are drawn in their own colour only.</summary>
    internal static bool Solid(BuiltKind kind)
        => kind is BuiltKind.Wood or BuiltKind.Stone or BuiltKind.Iron or BuiltKind.Marble;

    /// <summary>Where one kind's outline goes for the view being drawn, or nothing when it has none
    /// there.</summary>
    internal static List<Stroke> Of(BuiltKind kind)
        => _strokes.TryGetValue(kind, out var strokes) ? strokes : null;

    /// <summary>How many straight lines the outlines come to — all the kinds in the view being
    /// drawn.</summary>
    internal static int Count
    {
        get
        {
            var n = 0;
            foreach (var pair in _strokes)
            {
                n += pair.Value.Count;
            }

            return n;
        }
    }

    /// <summary>Drops the traced outlines, so the next trace starts afresh.</summary>
    internal static void Forget()
    {
        _strokes.Clear();
        _tracedHash = int.MinValue;
        _tracedCell = -1f;
    }

    /// <summary>Traces the outlines of every solid kind of built thing, one outline set per kind.
    /// Nothing is traced again while the hash and the cell size stay the same.</summary>
    internal static void Trace(Dictionary<BuiltKind, List<int>> byKind, int hash)
    {
        // Tracing is skipped only when both the hash and the cell size match the last trace; a new
        // cell size alone forces a re-trace.
        if (hash == _tracedHash && Mathf.Approximately(_tracedCell, MapPaint.CellSize))
        {
            return;
        }

        // The keys are stored before the empty check, so a null or empty input is remembered too
        // and not traced again for the same hash.
        _tracedHash = hash;
        _tracedCell = MapPaint.CellSize;
        _strokes.Clear();
        if (byKind == null || byKind.Count == 0)
        {
            return;
        }

        // One set is reused for every kind and cleared before each fill.
        var mine = new HashSet<int>();
        foreach (BuiltKind kind in System.Enum.GetValues(typeof(BuiltKind)))
        {
            if (kind is BuiltKind.None || !Solid(kind) || !byKind.TryGetValue(kind, out var cells)
                || cells.Count == 0)
            {
                continue;
            }

            mine.Clear();
            foreach (var index in cells)
            {
                mine.Add(index);
            }

            var strokes = new List<Stroke>();
            Walk(mine, strokes);
            // A kind whose loops were all dropped gets no entry, so Of returns null for it.
            if (strokes.Count > 0)
            {
                _strokes[kind] = strokes;
            }
        }
    }

    // ============================================================ tracing

    /// <summary>The outlines of one kind — the border of each connected lump of its cells, found on the
    /// grid of corner points between the cells. Each edge is remembered with the corner it starts
    /// from, and the edges are walked into closed loops.</summary>
    private static void Walk(HashSet<int> mine, List<Stroke> into)
    {
        // Directed boundary edges, with the one or two edges that leave each corner.
        var outgoing = new Dictionary<long, Ends>();

        // Each cell's sides run round it the same way, counter-clockwise with z pointing up. A
        // side shared with another cell of the kind is never added, so the edges left over chain
        // into loops that all turn one way.
        foreach (var index in mine)
        {
            MapPaint.Cell(index, out var cx, out var cz);
            if (!mine.Contains(MapPaint.Neighbor(index, 0, -1)))
            {
                Edge(outgoing, cx, cz, cx + 1, cz);
            }

            if (!mine.Contains(MapPaint.Neighbor(index, 1, 0)))
            {
                Edge(outgoing, cx + 1, cz, cx + 1, cz + 1);
            }

            if (!mine.Contains(MapPaint.Neighbor(index, 0, 1)))
            {
                Edge(outgoing, cx + 1, cz + 1, cx, cz + 1);
            }

            if (!mine.Contains(MapPaint.Neighbor(index, -1, 0)))
            {
                Edge(outgoing, cx, cz + 1, cx, cz);
            }
        }

        var loop = new List<Vector2>();
        while (outgoing.Count > 0)
        {
            // Any remaining edge can start the next loop; the order the loops are found in does
            // not matter.
            long start = 0;
            var any = false;
            foreach (var pair in outgoing)
            {
                start = pair.Key;
                any = true;
                break;
            }

            if (!any)
            {
                break;
            }

            loop.Clear();
            var current = start;
            // A walk that passes MostCorners stops here and fails the check below, so that loop is
            // not drawn.
            while (loop.Count <= MostCorners)
            {
                // The walk also ends if it reaches a corner with no leaving edges left.
                if (!outgoing.TryGetValue(current, out var ends) || ends.N == 0)
                {
                    break;
                }

                // Two leaving edges mark a corner where two cells touch only diagonally. B is used
                // on the first visit and A on the next.
                var next = ends.N == 2 ? ends.B : ends.A;
                ends.N--;
                if (ends.N == 0)
                {
                    outgoing.Remove(current);
                }
                else
                {
                    outgoing[current] = ends;
                }

                loop.Add(Corner(current));
                current = next;
                if (current == start)
                {
                    break;
                }
            }

            // The smallest closed loop, a single cell, has four corners.
            if (loop.Count >= 4 && loop.Count <= MostCorners)
            {
                Emit(loop, into);
            }
        }
    }

    /// <summary>Records one boundary edge from the corner it leaves to the corner it goes to.</summary>
    private static void Edge(Dictionary<long, Ends> outgoing,
                                     int x0, int z0, int x1, int z1)
    {
        var key = Pack(x0, z0);
        outgoing.TryGetValue(key, out var ends);
        var to = Pack(x1, z1);
        if (ends.N == 0)
        {
            ends.A = to;
        }
        else if (ends.N == 1)
        {
            ends.B = to;
        }
        else
        {
            // A corner keeps at most two leaving edges; any more are left out.
            return;
        }

        ends.N++;
        outgoing[key] = ends;
    }

    /// <summary>
    /// z goes through uint so a negative z fills only the low 32 bits and leaves x intact. For
    /// example, Pack(1, -1) is 0x00000001FFFFFFFF, and Corner turns it back into (1, -1).
    /// </summary>
    private static long Pack(int x, int z) => ((long)x << 32) | (uint)z;

    private static Vector2 Corner(long packed)
        => new((int)(packed >> 32), (int)(uint)packed);

    /// <summary>One traced loop into straight lines, and put into the lines to draw — unless it is too
    /// small to be worth one.</summary>
    private static void Emit(List<Vector2> loop, List<Stroke> into)
    {
        // Small chunks are not an outline of what the place is; they are thrown away rather than drawn
        // as their own little box.
        var twice = 0f;
        // This is the shoelace sum. A 4 by 4 cell square gives 32, which is 16 cells. At a 1 m
        // cell that is 16 m², so it is kept; a 3 by 3 square's 9 m² falls under LeastMeters.
        for (var i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            twice += a.x * b.y - b.x * a.y;
        }

        // twice the area is positive for a loop wound one way round, negative for the other; only the
        // size counts. The area is in cells, so the cell size turns it into square metres.
        var cell = Mathf.Max(0.0001f, MapPaint.CellSize);
        // A cell size of zero or less counts as 0.0001, so then every loop is too small and
        // nothing is drawn.
        if (Mathf.Abs(twice) * 0.5f * cell * cell < LeastMeters)
        {
            return;
        }

        var straight = Tidy(Straighten(loop));
        // Fewer than three points enclose nothing.
        if (straight.Count < 3)
        {
            return;
        }

        for (var i = 0; i < straight.Count; i++)
        {
            var a = straight[i];
            var b = straight[(i + 1) % straight.Count];
            into.Add(new Stroke { X0 = a.x, Z0 = a.y, X1 = b.x, Z1 = b.y });
        }
    }

    /// <summary>The loop with its wiggles straightened: the point farthest off the line between two
    /// kept points is kept, and that is done again on each half until no point is off the line by
    /// more than the tolerance.</summary>
    private static List<Vector2> Straighten(List<Vector2> loop)
    {
        // The corner farthest away from the first, to cut the loop apart at, so the two halves are
        // worked out cleanly.
        var cut = 0;
        var far = -1f;
        // far starts below zero, so cut is always at least 1.
        for (var i = 1; i < loop.Count; i++)
        {
            var d = (loop[i] - loop[0]).sqrMagnitude;
            if (d > far)
            {
                far = d;
                cut = i;
            }
        }

        var kept = new List<Vector2>();
        // Each half adds its start points but not its end. The two halves therefore join without
        // repeating loop[0] or loop[cut], and the second half's end, loop.Count, wraps to loop[0].
        Reduce(loop, 0, cut, kept);
        Reduce(loop, cut, loop.Count, kept);
        return kept;
    }

    /// <summary>Of the points from loop[a] to loop[b] (b wrapping round the end of the loop), adds the
    /// ones to keep, the end point b itself left out.</summary>
    private static void Reduce(List<Vector2> pts, int a, int b, List<Vector2> into)
    {
        // An empty range adds nothing.
        if (b <= a)
        {
            return;
        }

        var from = pts[a];
        var to = pts[b % pts.Count];
        var worst = -1f;
        var at = a;
        for (var i = a + 1; i < b; i++)
        {
            var d = Away(pts[i], from, to);
            if (d > worst)
            {
                worst = d;
                at = i;
            }
        }

        // The worst point ends the first half and starts the second, so it is kept exactly once.
        if (worst > Tolerance)
        {
            Reduce(pts, a, at, into);
            Reduce(pts, at, b, into);
        }
        else
        {
            // All points in between are within the tolerance, so the start alone stands for this
            // run.
            into.Add(from);
        }
    }

    /// <summary>The loop with any point on the straight line between its two neighbours taken out, in
    /// one pass; the loop as it was if fewer than three points would be left.</summary>
    private static List<Vector2> Tidy(List<Vector2> loop)
    {
        if (loop.Count < 3)
        {
            return loop;
        }

        var kept = new List<Vector2>(loop.Count);
        for (var i = 0; i < loop.Count; i++)
        {
            var prev = loop[(i + loop.Count - 1) % loop.Count];
            var next = loop[(i + 1) % loop.Count];
            // Each point is judged against its neighbours in the input, not against what has been
            // kept, so two points in a row can both go.
            var d = Away(loop[i], prev, next);
            // 0.01 cells drops only points lying practically on the line. Those include start and
            // cut points that Straighten keeps in the middle of a straight edge.
            if (d > 0.01f)
            {
                kept.Add(loop[i]);
            }
        }

        // If fewer than three points would be left, the loop is returned as it was.
        return kept.Count >= 3 ? kept : loop;
    }

    /// <summary>How far a point is from the segment between two points; past an end it is the distance
    /// to that end.</summary>
    private static float Away(Vector2 p, Vector2 a, Vector2 b)
    {
        var dx = b.x - a.x;
        var dz = b.y - a.y;
        var len2 = dx * dx + dz * dz;
        // With both ends at one place, the distance is taken to that point, avoiding a divide by
        // zero.
        if (len2 < 0.000001f)
        {
            return (p - a).magnitude;
        }

        // t is where p falls along a to b, 0 at a and 1 at b. Clamping it makes a point past
        // either end measure to that end.
        var t = Mathf.Clamp01(((p.x - a.x) * dx + (p.y - a.y) * dz) / len2);
        var closest = new Vector2(a.x + t * dx, a.y + t * dz);
        return (p - closest).magnitude;
    }
}
