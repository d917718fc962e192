using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ixlaza;

/// <summary>
/// Plain polygon geometry for the mountain pass. A Vector2 is a world (x, z) point. The frontier
/// floor is kept clockwise seen from above (negative SignedArea): MapBuilder's clipping treats
/// the right side of an edge as inside, and Unity shows clockwise triangles from above.
/// </summary>
internal static class MapTopology
{
    // Points closer than this are one point. Coordinates reach a few hundred units, where float
    // steps are about 0.00003, so this is well above rounding and far below any authored detail.
    private const float Weld = 0.001f;
    // The clipped terrain keeps slivers down to 0.0001 doubled area, so its seams can be a
    // hundredth apart; the surface welds at that distance.
    private const float SurfaceWeld = 0.01f;

    /// <summary>
    /// One quad per segment, mitred at the joints so neighbours share their joint edge exactly,
    /// with square caps half a width past both ends. The authored routes turn by less than 90
    /// degrees, so a mitre reaches at most 1.41 half widths.
    /// </summary>
    internal static IEnumerable<Vector2[]> Corridor(Vector2[] points, float halfWidth)
    {
        List<Vector2> route = new List<Vector2>();
        foreach (Vector2 p in points)
            if (route.Count == 0 || (p - route[route.Count - 1]).sqrMagnitude > Weld * Weld) route.Add(p);
        int n = route.Count;
        if (n < 2) yield break;
        Vector2[] direction = new Vector2[n - 1];
        for (int i = 0; i < n - 1; i++) direction[i] = (route[i + 1] - route[i]).normalized;
        route[0] = route[0] - direction[0] * halfWidth;
        route[n - 1] = route[n - 1] + direction[n - 2] * halfWidth;
        Vector2[] offset = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 before = direction[Math.Max(i - 1, 0)], after = direction[Math.Min(i, n - 2)];
            // The sum of the two left normals points along the mitre; dividing by half its
            // squared length stretches it so both offset lines stay halfWidth from the route.
            Vector2 sum = new Vector2(-before.y - after.y, before.x + after.x);
            offset[i] = sum * (2f * halfWidth / sum.sqrMagnitude);
        }
        for (int i = 0; i < n - 1; i++)
            yield return new[] { route[i] + offset[i], route[i + 1] + offset[i + 1], route[i + 1] - offset[i + 1], route[i] - offset[i] };
    }

    // Corners lie on the circle, clockwise from +x like the floor.
    internal static Vector2[] Clearing(Vector2 center, float radius, int segments)
    {
        return Enumerable.Range(0, segments).Select(i => -i * 2f * Mathf.PI / segments)
            .Select(angle => center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius).ToArray();
    }

    /// <summary>
    /// Splits every edge where it meets another piece, keeps the pieces of edge with nothing but
    /// open ground just to their right, and chains those into rings; the largest is the outer
    /// ring. Each piece is made counterclockwise first, so inside is on the left of its edges.
    /// Exact repeats give the same kept edge twice, which the set of kept edges drops; an edge
    /// met by another piece running the other way has ground on both sides and is dropped.
    /// </summary>
    internal static Vector2[] Union(List<Vector2[]> pieces)
    {
        List<Vector2[]> rings = pieces.Select(p => SignedArea(p) < 0f ? p.Reverse().ToArray() : p).ToList();
        List<(Vector2 Min, Vector2 Max)> ringBounds = rings.Select(Bounds).ToList();
        var edges = new List<(int Ring, Vector2 From, Vector2 To, List<Vector2> Cuts)>();
        for (int r = 0; r < rings.Count; r++)
            for (int i = 0; i < rings[r].Length; i++)
                edges.Add((r, rings[r][i], rings[r][(i + 1) % rings[r].Length], new List<Vector2>()));
        for (int i = 0; i < edges.Count; i++)
            for (int j = i + 1; j < edges.Count; j++)
            {
                var e = edges[i]; var f = edges[j];
                if (e.Ring == f.Ring || Math.Min(e.From.x, e.To.x) > Math.Max(f.From.x, f.To.x) + Weld || Math.Min(f.From.x, f.To.x) > Math.Max(e.From.x, e.To.x) + Weld
                    || Math.Min(e.From.y, e.To.y) > Math.Max(f.From.y, f.To.y) + Weld || Math.Min(f.From.y, f.To.y) > Math.Max(e.From.y, e.To.y) + Weld) continue;
                // An end lying on the other edge cuts it at that very point, so touching and
                // overlapping edges share their vertices exactly.
                foreach (Vector2 p in new[] { f.From, f.To }) if (SegmentDistance(p, e.From, e.To) < Weld) e.Cuts.Add(p);
                foreach (Vector2 p in new[] { e.From, e.To }) if (SegmentDistance(p, f.From, f.To) < Weld) f.Cuts.Add(p);
                double dx = e.To.x - e.From.x, dy = e.To.y - e.From.y, fx = f.To.x - f.From.x, fy = f.To.y - f.From.y;
                double denominator = dx * fy - dy * fx, qx = f.From.x - e.From.x, qy = f.From.y - e.From.y;
                if (Math.Abs(denominator) < 1e-12) continue;
                double t = (qx * fy - qy * fx) / denominator, u = (qx * dy - qy * dx) / denominator;
                if (t <= 0 || t >= 1 || u <= 0 || u >= 1) continue;
                // A crossing is computed once and given to both edges, so their pieces meet.
                Vector2 crossing = new Vector2((float)(e.From.x + dx * t), (float)(e.From.y + dy * t));
                e.Cuts.Add(crossing); f.Cuts.Add(crossing);
            }
        PointGrid points = new PointGrid(1f, Weld);
        var kept = new List<(int From, int To)>();
        var seen = new HashSet<(int, int)>();
        foreach (var e in edges)
        {
            Vector2 span = e.To - e.From;
            List<Vector2> cuts = e.Cuts.Append(e.From).Append(e.To).OrderBy(p => Vector2.Dot(p - e.From, span)).ToList();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                int from = points.Weld(cuts[i]), to = points.Weld(cuts[i + 1]);
                if (from == to || seen.Contains((from, to))) continue;
                Vector2 along = cuts[i + 1] - cuts[i];
                Vector2 probe = (cuts[i] + cuts[i + 1]) * 0.5f + new Vector2(along.y, -along.x) * (Weld / along.magnitude);
                bool covered = false;
                for (int r = 0; r < rings.Count && !covered; r++)
                    covered = r != e.Ring && probe.x >= ringBounds[r].Min.x && probe.x <= ringBounds[r].Max.x
                        && probe.y >= ringBounds[r].Min.y && probe.y <= ringBounds[r].Max.y && Contains(rings[r], probe);
                if (covered) continue;
                seen.Add((from, to));
                kept.Add((from, to));
            }
        }
        var outgoing = kept.Select((k, index) => (k.From, index)).ToLookup(k => k.From, k => k.index);
        bool[] used = new bool[kept.Count];
        List<Vector2> outer = null;
        double outerArea = 0;
        for (int start = 0; start < kept.Count; start++)
        {
            if (used[start]) continue;
            List<Vector2> ring = new List<Vector2>();
            int current = start;
            while (current >= 0)
            {
                used[current] = true;
                ring.Add(points[kept[current].From]);
                if (kept[current].To == kept[start].From) break;
                Vector2 incoming = points[kept[current].To] - points[kept[current].From];
                // Where rings touch at a point, the sharpest left turn keeps each ring simple.
                current = outgoing[kept[current].To].Where(k => !used[k]).Select(k => (k, Turn(incoming, points[kept[k].To] - points[kept[k].From])))
                    .OrderByDescending(k => k.Item2).Select(k => k.k).DefaultIfEmpty(-1).First();
            }
            double area = SignedArea(ring.ToArray());
            if (current >= 0 && kept[current].To == kept[start].From && area > outerArea) { outer = ring; outerArea = area; }
        }
        // Cut points left along straight stretches are dropped; they only add slivers.
        for (bool removed = true; removed && outer.Count > 3;)
        {
            removed = false;
            for (int i = 0; i < outer.Count && outer.Count > 3; i++)
            {
                Vector2 a = outer[(i + outer.Count - 1) % outer.Count], b = outer[i], c = outer[(i + 1) % outer.Count];
                if (SegmentDistance(b, a, c) < Weld) { outer.RemoveAt(i); removed = true; }
            }
        }
        outer.Reverse();
        return outer.ToArray();
    }

    // Even-odd crossing test, so either winding works.
    internal static bool Contains(Vector2[] polygon, Vector2 point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            Vector2 a = polygon[i], b = polygon[j];
            if ((a.y > point.y) != (b.y > point.y) && point.x < (double)(b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
        }
        return inside;
    }

    internal static float DistanceToBoundary(Vector2[] polygon, Vector2 point)
    {
        float best = float.MaxValue;
        for (int i = 0; i < polygon.Length; i++) best = Mathf.Min(best, SegmentDistance(point, polygon[i], polygon[(i + 1) % polygon.Length]));
        return best;
    }

    // Shoelace formula: positive counterclockwise, negative clockwise.
    internal static float SignedArea(Vector2[] polygon)
    {
        double sum = 0;
        for (int i = 0; i < polygon.Length; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
            sum += (double)a.x * b.y - (double)b.x * a.y;
        }
        return (float)(sum / 2);
    }

    /// <summary>
    /// Ear clipping over a counterclockwise index ring; a triangle is written clockwise. An ear
    /// is checked only against reflex corners, the only ones that can reach into it, and the
    /// ear with the widest smallest angle is cut first so the basin is not one fan of slivers.
    /// That is about n * n * reflex tests: a few hundred corners take milliseconds.
    /// </summary>
    internal static int[] Triangulate(Vector2[] polygon)
    {
        List<int> ring = Enumerable.Range(0, polygon.Length).ToList();
        if (SignedArea(polygon) < 0f) ring.Reverse();
        List<int> triangles = new List<int>();
        while (ring.Count > 3)
        {
            int n = ring.Count, best = -1;
            double bestAngle = -1;
            List<int> reflex = Enumerable.Range(0, n)
                .Where(i => Cross(polygon[ring[(i + n - 1) % n]], polygon[ring[i]], polygon[ring[(i + 1) % n]]) <= 0).Select(i => ring[i]).ToList();
            for (int i = 0; i < n; i++)
            {
                Vector2 a = polygon[ring[(i + n - 1) % n]], b = polygon[ring[i]], c = polygon[ring[(i + 1) % n]];
                if (Cross(a, b, c) <= 0) continue;
                if (reflex.Any(r => r != ring[(i + n - 1) % n] && r != ring[(i + 1) % n] && InTriangle(polygon[r], a, b, c))) continue;
                double angle = Math.Min(Math.Abs(Turn(c - a, b - a)), Math.Min(Math.Abs(Turn(a - b, c - b)), Math.Abs(Turn(b - c, a - c))));
                if (angle > bestAngle) { bestAngle = angle; best = i; }
            }
            // A polygon this can't clip (only from a broken ring) loses a corner instead of
            // looping forever.
            if (best < 0) best = 0;
            else triangles.AddRange(new[] { ring[(best + n - 1) % n], ring[(best + 1) % n], ring[best] });
            ring.RemoveAt(best);
        }
        if (ring.Count == 3) triangles.AddRange(new[] { ring[0], ring[2], ring[1] });
        return triangles.ToArray();
    }

    /// <summary>
    /// A coarse grid over the polygon's bounds; each cell lists the triangles whose bounds reach
    /// it, so a query only looks at the cells under its box.
    /// </summary>
    internal sealed class TriangleLookup
    {
        private readonly List<int>[,] cells;
        private readonly float left, bottom, size;

        internal TriangleLookup(Vector2[] polygon, int[] triangles)
        {
            (Vector2 min, Vector2 max) = Bounds(polygon);
            left = min.x; bottom = min.y;
            size = Mathf.Max(Mathf.Max(max.x - min.x, max.y - min.y) / 48f, Weld);
            cells = new List<int>[Mathf.FloorToInt((max.x - min.x) / size) + 1, Mathf.FloorToInt((max.y - min.y) / size) + 1];
            for (int t = 0; t < triangles.Length; t += 3)
            {
                (Vector2 low, Vector2 high) = Bounds(new[] { polygon[triangles[t]], polygon[triangles[t + 1]], polygon[triangles[t + 2]] });
                foreach ((int x, int z) in Cells(low.x, low.y, high.x, high.y)) (cells[x, z] ??= new List<int>()).Add(t);
            }
        }

        internal IEnumerable<int> Query(float minX, float minZ, float maxX, float maxZ)
        {
            SortedSet<int> found = new SortedSet<int>();
            foreach ((int x, int z) in Cells(minX, minZ, maxX, maxZ)) if (cells[x, z] != null) found.UnionWith(cells[x, z]);
            return found;
        }

        // Boxes are widened by the weld distance and clamped to the grid, so a box on a cell
        // border or a little outside still reaches every triangle it meets.
        private IEnumerable<(int, int)> Cells(float minX, float minZ, float maxX, float maxZ)
        {
            int x0 = Cell(minX - Weld, left, 0), x1 = Cell(maxX + Weld, left, 0), z0 = Cell(minZ - Weld, bottom, 1), z1 = Cell(maxZ + Weld, bottom, 1);
            for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++) yield return (x, z);
        }

        private int Cell(float value, float origin, int axis) => Mathf.Clamp(Mathf.FloorToInt((value - origin) / size), 0, cells.GetLength(axis) - 1);
    }

    /// <summary>
    /// A uniform Catmull-Rom spline through the points, the end points doubled for their
    /// tangents. Repeated points are dropped before and after, since callers divide by segment
    /// length.
    /// </summary>
    internal static Vector2[] Smooth(Vector2[] points, int subdivisions)
    {
        points = points.Where((p, i) => i == 0 || (p - points[i - 1]).sqrMagnitude > Weld * Weld).ToArray();
        List<Vector2> result = new List<Vector2>();
        void Add(Vector2 p) { if (result.Count == 0 || (p - result[result.Count - 1]).sqrMagnitude > Weld * Weld) result.Add(p); }
        for (int i = 0; i + 1 < points.Length; i++)
        {
            Vector2 p0 = points[Math.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1], p3 = points[Math.Min(i + 2, points.Length - 1)];
            for (int step = 0; step < subdivisions; step++)
            {
                float t = (float)step / subdivisions, t2 = t * t, t3 = t2 * t;
                Add((p1 * 2f + (p2 - p0) * t + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * t2 + (p1 * 3f - p0 - p2 * 3f + p3) * t3) * 0.5f);
            }
        }
        if (points.Length > 0) Add(points[points.Length - 1]);
        return result.ToArray();
    }

    /// <summary>
    /// The basin at ground level and the terrain triangles raised by lift, as one mesh whose
    /// neighbouring triangles share vertices, the way a navmesh links nodes. Terrain corners on
    /// the basin edge stay at ground level so the two parts meet. Coincident corners are welded,
    /// and an open edge with another corner lying on it (the terrain was clipped piece by piece,
    /// and meets the basin partway along its edges) is split there so both sides share edges.
    /// </summary>
    internal static (Vector3[] vertices, int[] triangles) ElevatedSurface(Vector2[] boundary, int[] basinTriangles, Vector3[] mountainVertices, float lift)
    {
        PointGrid grid = new PointGrid(2f, SurfaceWeld);
        List<float> heights = new List<float>();
        // The first corner welded at a point sets its height, so basin corners come first; the
        // boundary distance is only measured for a new terrain corner.
        int Vertex(Vector2 p, Func<float> height)
        {
            int index = grid.Weld(p);
            if (index == heights.Count) heights.Add(height());
            return index;
        }
        List<int> source = new List<int>();
        foreach (int index in basinTriangles) source.Add(Vertex(boundary[index], () => 0f));
        foreach (Vector3 v in mountainVertices)
        {
            Vector2 p = new Vector2(v.x, v.z);
            source.Add(Vertex(p, () => DistanceToBoundary(boundary, p) < SurfaceWeld ? 0f : v.y + lift));
        }
        var uses = new Dictionary<(int, int), int>();
        var pending = new Queue<(int, int, int)>();
        for (int i = 0; i < source.Count; i += 3)
        {
            int a = source[i], b = source[i + 1], c = source[i + 2];
            // Triangles the welding flattened are left out; the open-edge split below closes
            // the gap they leave.
            if (a == b || b == c || c == a || Math.Abs(Cross(grid[a], grid[b], grid[c])) < SurfaceWeld * SurfaceWeld) continue;
            pending.Enqueue((a, b, c));
            foreach ((int, int) edge in new[] { Edge(a, b), Edge(b, c), Edge(c, a) }) uses[edge] = uses.GetValueOrDefault(edge) + 1;
        }
        List<int> triangles = new List<int>();
        while (pending.Count > 0)
        {
            (int a, int b, int c) = pending.Dequeue();
            List<int> onEdge = null;
            // Rotated so the split edge is always a-b; only edges open before splitting qualify,
            // and the new edges of a split have no corner on them.
            for (int turn = 0; turn < 3; turn++)
            {
                if (uses.GetValueOrDefault(Edge(a, b)) == 1)
                {
                    Vector2 from = grid[a], to = grid[b];
                    List<int> found = grid.Near(Mathf.Min(from.x, to.x) - SurfaceWeld, Mathf.Min(from.y, to.y) - SurfaceWeld,
                            Mathf.Max(from.x, to.x) + SurfaceWeld, Mathf.Max(from.y, to.y) + SurfaceWeld)
                        .Where(k => k != a && k != b && k != c && SegmentDistance(grid[k], from, to) < SurfaceWeld
                            && Vector2.Dot(grid[k] - from, to - from) > 0f && Vector2.Dot(grid[k] - to, from - to) > 0f)
                        .OrderBy(k => (grid[k] - from).sqrMagnitude).ToList();
                    if (found.Count > 0) { onEdge = found; break; }
                }
                (a, b, c) = (b, c, a);
            }
            if (onEdge == null) { triangles.AddRange(new[] { a, b, c }); continue; }
            onEdge.Insert(0, a); onEdge.Add(b);
            for (int i = 0; i + 1 < onEdge.Count; i++) pending.Enqueue((onEdge[i], onEdge[i + 1], c));
        }
        // Only corners some triangle uses are kept, renumbered in order of first use.
        var renumber = new Dictionary<int, int>();
        List<Vector3> vertices = new List<Vector3>();
        int[] result = triangles.Select(k =>
        {
            if (!renumber.TryGetValue(k, out int index)) { renumber.Add(k, index = vertices.Count); vertices.Add(new Vector3(grid[k].x, heights[k], grid[k].y)); }
            return index;
        }).ToArray();
        return (vertices.ToArray(), result);
    }

    /// <summary>
    /// Counts for the lab log and air-surface.json, which writes it between quotes unescaped:
    /// parts are groups of triangles linked through shared edges (how a navmesh links nodes);
    /// open edges belong to one triangle only, and are expected only along the outer rim.
    /// </summary>
    internal static string SurfaceDiagnostics(Vector3[] vertices, int[] triangles)
    {
        int[] parent = Enumerable.Range(0, triangles.Length / 3).ToArray();
        int Root(int t) { while (parent[t] != t) t = parent[t] = parent[parent[t]]; return t; }
        var owner = new Dictionary<(int, int), int>();
        var uses = new Dictionary<(int, int), int>();
        for (int t = 0; t < triangles.Length; t += 3)
            for (int side = 0; side < 3; side++)
            {
                (int, int) edge = Edge(triangles[t + side], triangles[t + (side + 1) % 3]);
                uses[edge] = uses.GetValueOrDefault(edge) + 1;
                if (owner.TryGetValue(edge, out int other)) parent[Root(t / 3)] = Root(other);
                else owner.Add(edge, t / 3);
            }
        int parts = Enumerable.Range(0, parent.Length).Count(t => Root(t) == t);
        return "vertices=" + vertices.Length + " triangles=" + triangles.Length / 3 + " parts=" + parts + " openEdges=" + uses.Values.Count(u => u == 1);
    }

    /// <summary>
    /// Points welded within the tolerance, kept in square cells so near points are found
    /// by looking at a few cells.
    /// </summary>
    private sealed class PointGrid
    {
        private readonly float size, tolerance;
        private readonly List<Vector2> points = new List<Vector2>();
        private readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

        internal PointGrid(float size, float tolerance) { this.size = size; this.tolerance = tolerance; }

        internal Vector2 this[int index] => points[index];

        internal int Weld(Vector2 p)
        {
            foreach (int index in Near(p.x - tolerance, p.y - tolerance, p.x + tolerance, p.y + tolerance))
                if ((points[index] - p).sqrMagnitude < tolerance * tolerance) return index;
            (int, int) key = (Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.y / size));
            if (!cells.TryGetValue(key, out List<int> cell)) cells.Add(key, cell = new List<int>());
            cell.Add(points.Count);
            points.Add(p);
            return points.Count - 1;
        }

        internal IEnumerable<int> Near(float minX, float minY, float maxX, float maxY)
        {
            for (int x = Mathf.FloorToInt(minX / size); x <= Mathf.FloorToInt(maxX / size); x++)
                for (int y = Mathf.FloorToInt(minY / size); y <= Mathf.FloorToInt(maxY / size); y++)
                    if (cells.TryGetValue((x, y), out List<int> cell)) foreach (int index in cell) yield return index;
        }
    }

    private static (int, int) Edge(int a, int b) => a < b ? (a, b) : (b, a);

    private static (Vector2 Min, Vector2 Max) Bounds(Vector2[] points)
        => (new Vector2(points.Min(p => p.x), points.Min(p => p.y)), new Vector2(points.Max(p => p.x), points.Max(p => p.y)));

    // Twice the signed area of abc: positive when c is left of a->b.
    private static double Cross(Vector2 a, Vector2 b, Vector2 c) => ((double)b.x - a.x) * ((double)c.y - a.y) - ((double)b.y - a.y) * ((double)c.x - a.x);

    // Closed test, so a corner on a proposed ear's edge also rules that ear out.
    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c) => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

    // The signed turn from one direction to the next, left positive.
    private static double Turn(Vector2 from, Vector2 to) => Math.Atan2((double)from.x * to.y - (double)from.y * to.x, (double)from.x * to.x + (double)from.y * to.y);

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 span = b - a;
        float lengthSquared = span.sqrMagnitude;
        return Vector2.Distance(p, lengthSquared > 0f ? a + span * Mathf.Clamp01(Vector2.Dot(p - a, span) / lengthSquared) : a);
    }
}
