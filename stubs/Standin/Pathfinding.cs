// Stand-in for the A* Pathfinding Project (AstarPath and the Pathfinding namespace): a small working
// replacement of the members the plug-in calls, not the real asset. Navmesh graphs are built from their
// source mesh, navmesh cuts block whole triangles, and paths are found with A* over the triangles.
using System;
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;

public partial class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public static event Action<AstarPath> OnPostScan;
    public AstarData data = new AstarData();
    public bool isScanning { get; private set; }
    public NavmeshUpdates navmeshUpdates = new NavmeshUpdates();

    private void Awake() => active = this;
    private void OnEnable() => active = this;
    private void OnDestroy() { if (active == this) active = null; }
    // Cuts enabled, disabled or destroyed since the last frame are applied here, a frame later, as the
    // asset's navmesh updates are.
    private void Update() { if (NavmeshCut.dirty) ApplyCuts(); }

    public void Scan()
    {
        isScanning = true;
        try { foreach (var graph in data.graphs) (graph as NavMeshGraph)?.Build(); }
        finally { isScanning = false; }
        ApplyCuts();
        OnPostScan?.Invoke(this);
    }

    public void FlushGraphUpdates() { if (NavmeshCut.dirty) ApplyCuts(); }
    // Work items run synchronously here, so there is never one left to flush.
    public void FlushWorkItems() { }

    public NNInfo GetNearest(Vector3 position, NNConstraint constraint)
    {
        var mask = constraint?.graphMask ?? GraphMask.everything;
        var best = new NNInfo();
        var bestSq = float.PositiveInfinity;
        foreach (var graph in data.graphs)
            if (graph is NavMeshGraph navmesh && mask.Contains(graph.graphIndex)) navmesh.Nearest(position, ref best, ref bestSq);
        return best;
    }

    // Every graph is reset and the enabled cuts are laid over it again, so a disabled cut's triangles come back.
    internal static void ApplyCuts()
    {
        if (!active) return;
        NavmeshCut.dirty = false;
        foreach (var graph in active.data.graphs) (graph as NavMeshGraph)?.ApplyCuts();
    }
}

namespace Pathfinding
{
    public partial class AstarData
    {
        public NavGraph[] graphs = new NavGraph[0];

        // A removed graph leaves an empty slot that the next AddGraph fills, so graph indices (and masks
        // made from them) stay the same when graphs are replaced one for one.
        public bool RemoveGraph(NavGraph graph)
        {
            var i = Array.IndexOf(graphs, graph);
            if (i < 0) return false;
            graphs[i] = null;
            graph.nodes.Clear();
            return true;
        }

        public T AddGraph<T>() where T : NavGraph
        {
            var graph = Activator.CreateInstance<T>();
            var i = Array.IndexOf(graphs, null);
            if (i < 0) { i = graphs.Length; Array.Resize(ref graphs, i + 1); }
            graphs[i] = graph;
            graph.graphIndex = (uint)i;
            return graph;
        }
    }

    public partial class NavmeshUpdates
    {
        public void ForceUpdate() => AstarPath.ApplyCuts();
    }

    // Millimetre integer coordinates, as the asset keeps node positions.
    public partial struct Int3
    {
        internal int x, y, z;
        internal Int3(Vector3 v) { x = (int)Math.Round(v.x * 1000.0); y = (int)Math.Round(v.y * 1000.0); z = (int)Math.Round(v.z * 1000.0); }
        public static explicit operator Vector3(Int3 ob) => new Vector3(ob.x * 0.001f, ob.y * 0.001f, ob.z * 0.001f);
    }

    public abstract partial class GraphNode
    {
        public Int3 position;
    }

    // One navmesh triangle; links hold the neighbour across each shared edge.
    internal sealed class TriangleNode : GraphNode
    {
        internal NavMeshGraph graph;
        internal Vector3 a, b, c, centre;
        internal readonly List<TriangleNode> links = new List<TriangleNode>(3);
        internal bool walkable = true;
        internal int area;
        // A* state, valid while seen/closed equal the current search number.
        internal float cost;
        internal TriangleNode parent;
        internal int seen, closed;

        internal TriangleNode(NavMeshGraph graph, Vector3 a, Vector3 b, Vector3 c)
        {
            this.graph = graph; this.a = a; this.b = b; this.c = c;
            centre = (a + b + c) * (1f / 3f);
            position = new Int3(centre);
        }

        internal bool ContainsXZ(float x, float z)
        {
            float d1 = Cross(a, b, x, z), d2 = Cross(b, c, x, z), d3 = Cross(c, a, x, z);
            const float e = 1e-6f;
            return !((d1 < -e || d2 < -e || d3 < -e) && (d1 > e || d2 > e || d3 > e));
        }

        // The midpoint of the edge shared with a neighbour (welded vertices are the very same values).
        internal Vector3 Portal(TriangleNode other)
        {
            var sum = Vector3.zero;
            foreach (var v in new[] { a, b, c })
                if (Same(v, other.a) || Same(v, other.b) || Same(v, other.c)) sum += v;
            return sum * 0.5f;
        }

        private static bool Same(Vector3 p, Vector3 q) => p.x == q.x && p.y == q.y && p.z == q.z;

        private static float Cross(Vector3 p, Vector3 q, float x, float z) => (q.x - p.x) * (z - p.z) - (q.z - p.z) * (x - p.x);

        // Closest point on the triangle (Ericson, Real-Time Collision Detection 5.1.5).
        internal Vector3 Closest(Vector3 p)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    public partial struct NNInfo
    {
        public GraphNode node;
        public Vector3 position;
    }

    // Serializable with its bits, so seekers and cuts keep their masks when prefabs are instantiated.
    [Serializable]
    public partial struct GraphMask
    {
        [SerializeField] internal uint value;
        public static GraphMask everything => new GraphMask { value = uint.MaxValue };
        public static GraphMask FromGraphIndex(uint graphIndex) => new GraphMask { value = 1u << (int)graphIndex };
        public static GraphMask FromGraphName(string graphName)
        {
            foreach (var graph in AstarPath.active.data.graphs)
                if (graph != null && graph.name == graphName) return FromGraphIndex(graph.graphIndex);
            throw new ArgumentException("Could not find any graph with the name '" + graphName + "'");
        }
        internal bool Contains(uint graphIndex) => (value >> (int)graphIndex & 1u) != 0;
        public override string ToString() => value.ToString();
    }

    public abstract partial class NavGraph
    {
        public string name;
        public uint graphIndex;
        internal readonly List<TriangleNode> nodes = new List<TriangleNode>();
        public int CountNodes() => nodes.Count;
    }

    public partial class NavMeshGraph : NavGraph
    {
        public Mesh sourceMesh;
        public Vector3 offset;
        public Vector3 rotation;
        public float scale = 1f;
        public bool enableNavmeshCutting = true;
        public float navmeshCuttingCharacterRadius = 0.5f;

        private List<TriangleNode>[] cells;
        private float x0, z0, cell;
        private int nx, nz;

        internal void Build()
        {
            nodes.Clear();
            cells = null;
            if (!sourceMesh) return;
            var turn = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
            var source = sourceMesh.vertices;
            var world = new Vector3[source.Length];
            for (var i = 0; i < source.Length; i++) world[i] = turn * (source[i] * scale) + offset;
            var points = new List<Vector3>();
            var bins = new Dictionary<(int, int), List<int>>();
            var edges = new Dictionary<(int, int), TriangleNode>();
            var triangles = sourceMesh.triangles;
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var pieces = enableNavmeshCutting
                    ? Chop(world[triangles[i]], world[triangles[i + 1]], world[triangles[i + 2]])
                    : new[] { (world[triangles[i]], world[triangles[i + 1]], world[triangles[i + 2]]) };
                foreach (var (pa, pb, pc) in pieces)
                {
                    int a = Weld(points, bins, pa), b = Weld(points, bins, pb), c = Weld(points, bins, pc);
                    if (a == b || b == c || c == a) continue;
                    var node = new TriangleNode(this, points[a], points[b], points[c]);
                    nodes.Add(node);
                    foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                    {
                        var key = p < q ? (p, q) : (q, p);
                        if (edges.TryGetValue(key, out var other))
                        {
                            node.links.Add(other);
                            other.links.Add(node);
                        }
                        else edges[key] = node;
                    }
                }
            }
            BuildGrid();
        }

        // The own bin first: repeated vertices land there.
        private static readonly (int, int)[] Around = { (0, 0), (-1, -1), (-1, 0), (-1, 1), (0, -1), (0, 1), (1, -1), (1, 0), (1, 1) };

        // Vertices within a millimetre are one, since a mesh may repeat a vertex per triangle and the
        // chopped pieces of neighbouring triangles meet at points computed apart.
        private static int Weld(List<Vector3> points, Dictionary<(int, int), List<int>> bins, Vector3 p)
        {
            int bx = (int)Math.Floor(p.x * 1000f), bz = (int)Math.Floor(p.z * 1000f);
            foreach (var (dx, dz) in Around)
                if (bins.TryGetValue((bx + dx, bz + dz), out var near))
                    foreach (var i in near)
                        if (Math.Abs(points[i].x - p.x) <= 0.001f && Math.Abs(points[i].y - p.y) <= 0.001f && Math.Abs(points[i].z - p.z) <= 0.001f)
                            return i;
            if (!bins.TryGetValue((bx, bz), out var bin)) bins[(bx, bz)] = bin = new List<int>();
            bin.Add(points.Count);
            points.Add(p);
            return points.Count - 1;
        }

        // Cut graphs are chopped along a 1-unit XZ grid, so a cut that removes whole triangles follows its
        // footprint closely and no piece reaches more than 0.95 from its centre. Neighbouring triangles
        // are chopped along the same lines, so the pieces still meet edge to edge.
        private static IEnumerable<(Vector3, Vector3, Vector3)> Chop(Vector3 a, Vector3 b, Vector3 c)
        {
            var triangle = new List<Vector3> { a, b, c };
            for (var i = (int)Math.Floor(Math.Min(a.x, Math.Min(b.x, c.x))); i <= (int)Math.Floor(Math.Max(a.x, Math.Max(b.x, c.x))); i++)
            {
                var strip = Clip(Clip(triangle, true, i, 1f), true, i + 1, -1f);
                if (strip.Count < 3) continue;
                float low = float.MaxValue, high = float.MinValue;
                foreach (var p in strip) { low = Math.Min(low, p.z); high = Math.Max(high, p.z); }
                for (var j = (int)Math.Floor(low); j <= (int)Math.Floor(high); j++)
                {
                    var piece = Clip(Clip(strip, false, j, 1f), false, j + 1, -1f);
                    for (var k = 1; k + 1 < piece.Count; k++) yield return (piece[0], piece[k], piece[k + 1]);
                }
            }
        }

        // Keeps the part of a convex polygon on the given side of the line x = line (or z = line).
        private static List<Vector3> Clip(List<Vector3> polygon, bool alongX, float line, float side)
        {
            var kept = new List<Vector3>();
            for (var k = 0; k < polygon.Count; k++)
            {
                Vector3 p = polygon[k], q = polygon[(k + 1) % polygon.Count];
                float dp = side * ((alongX ? p.x : p.z) - line), dq = side * ((alongX ? q.x : q.z) - line);
                if (dp >= 0f) kept.Add(p);
                if (dp >= 0f != dq >= 0f)
                {
                    var r = p + (q - p) * (dp / (dp - dq));
                    if (alongX) r.x = line; else r.z = line;
                    kept.Add(r);
                }
            }
            return kept;
        }

        // A uniform XZ grid; each triangle is listed in every cell its bounds touch.
        private void BuildGrid()
        {
            if (nodes.Count == 0) return;
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue, size = 0f;
            foreach (var n in nodes)
            {
                var (ax, az, bx, bz) = Bounds(n);
                minX = Math.Min(minX, ax); minZ = Math.Min(minZ, az); maxX = Math.Max(maxX, bx); maxZ = Math.Max(maxZ, bz);
                size += Math.Max(bx - ax, bz - az);
            }
            cell = Math.Max(0.5f, 2f * size / nodes.Count);
            x0 = minX; z0 = minZ;
            nx = (int)((maxX - minX) / cell) + 1;
            nz = (int)((maxZ - minZ) / cell) + 1;
            cells = new List<TriangleNode>[nx * nz];
            foreach (var n in nodes)
            {
                var (ax, az, bx, bz) = Bounds(n);
                foreach (var i in Cells(ax, az, bx, bz)) (cells[i] ??= new List<TriangleNode>()).Add(n);
            }
        }

        private static (float, float, float, float) Bounds(TriangleNode n) =>
            (Math.Min(n.a.x, Math.Min(n.b.x, n.c.x)), Math.Min(n.a.z, Math.Min(n.b.z, n.c.z)),
             Math.Max(n.a.x, Math.Max(n.b.x, n.c.x)), Math.Max(n.a.z, Math.Max(n.b.z, n.c.z)));

        private IEnumerable<int> Cells(float ax, float az, float bx, float bz)
        {
            int i0 = Math.Max(0, (int)Math.Floor((ax - x0) / cell)), i1 = Math.Min(nx - 1, (int)Math.Floor((bx - x0) / cell));
            int j0 = Math.Max(0, (int)Math.Floor((az - z0) / cell)), j1 = Math.Min(nz - 1, (int)Math.Floor((bz - z0) / cell));
            for (var j = j0; j <= j1; j++)
            for (var i = i0; i <= i1; i++)
                yield return j * nx + i;
        }

        internal IEnumerable<TriangleNode> Within(float ax, float az, float bx, float bz)
        {
            if (cells == null) yield break;
            foreach (var i in Cells(ax, az, bx, bz))
                if (cells[i] != null) foreach (var n in cells[i]) yield return n;
        }

        // Searches rings of cells outward until no closer cell can remain.
        internal void Nearest(Vector3 p, ref NNInfo best, ref float bestSq)
        {
            if (cells == null) return;
            int ci = (int)Math.Floor((p.x - x0) / cell), cj = (int)Math.Floor((p.z - z0) / cell);
            var rings = Math.Max(Math.Max(ci, nx - 1 - ci), Math.Max(cj, nz - 1 - cj));
            for (var r = 0; r <= rings; r++)
            {
                if (r > 1 && (r - 1) * cell * (r - 1) * cell > bestSq) return;
                for (var j = Math.Max(0, cj - r); j <= Math.Min(nz - 1, cj + r); j++)
                for (var i = Math.Max(0, ci - r); i <= Math.Min(nx - 1, ci + r); i++)
                {
                    if (Math.Abs(i - ci) != r && Math.Abs(j - cj) != r || cells[j * nx + i] == null) continue;
                    foreach (var n in cells[j * nx + i])
                    {
                        if (!n.walkable) continue;
                        var q = n.Closest(p);
                        var d = (q - p).sqrMagnitude;
                        if (d < bestSq) { bestSq = d; best = new NNInfo { node = n, position = q }; }
                    }
                }
            }
        }

        private bool WalkableAt(float x, float z)
        {
            int i = (int)Math.Floor((x - x0) / cell), j = (int)Math.Floor((z - z0) / cell);
            if (cells == null || i < 0 || j < 0 || i >= nx || j >= nz || cells[j * nx + i] == null) return false;
            foreach (var n in cells[j * nx + i])
                if (n.walkable && n.ContainsXZ(x, z)) return true;
            return false;
        }

        // Samples the segment seen from above every 5 cm; any sample off walkable triangles obstructs it.
        public bool Linecast(Vector3 start, Vector3 end) => Blocked(start, end, 0.05f);

        internal bool Blocked(Vector3 start, Vector3 end, float step)
        {
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((end.x - start.x) * (end.x - start.x) + (end.z - start.z) * (end.z - start.z)) / step));
            for (var s = 0; s <= steps; s++)
            {
                var t = (float)s / steps;
                if (!WalkableAt(start.x + (end.x - start.x) * t, start.z + (end.z - start.z) * t)) return true;
            }
            return false;
        }

        internal void ApplyCuts()
        {
            foreach (var n in nodes) n.walkable = true;
            if (enableNavmeshCutting)
                foreach (var cut in NavmeshCut.enabledCuts)
                    if (cut.graphMask.Contains(graphIndex)) cut.Block(this);
            // Connected areas of walkable triangles, numbered from 1, answer IsPathPossible.
            foreach (var n in nodes) n.area = 0;
            var area = 0;
            var stack = new Stack<TriangleNode>();
            foreach (var n in nodes)
            {
                if (!n.walkable || n.area != 0) continue;
                n.area = ++area;
                stack.Push(n);
                while (stack.Count > 0)
                    foreach (var m in stack.Pop().links)
                        if (m.walkable && m.area == 0) { m.area = area; stack.Push(m); }
            }
        }
    }

    public partial class NNConstraint
    {
        public GraphMask graphMask = GraphMask.everything;
    }

    // Every constraint here accepts walkable nodes only, as the asset's default constraint does.
    public partial class NearestNodeConstraint
    {
        public static NNConstraint Walkable => new NNConstraint();
    }

    public delegate void OnPathDelegate(PathBase p);
    public enum PathCompleteState { NotCalculated, Error, Complete, Partial }

    // The asset's Pathfinding.Path; named otherwise because src uses System.IO.Path beside this namespace.
    public partial class PathBase
    {
        public bool error { get; internal set; }
        public PathCompleteState CompleteState { get; internal set; }
        public List<Vector3> vectorPath = new List<Vector3>();
        public NNConstraint nnConstraint = new NNConstraint();
        internal OnPathDelegate callback;
    }

    public partial class ABPath : PathBase
    {
        public Vector3 endPoint;
        private Vector3 startRequest, endRequest;
        private static int searches;

        public static ABPath Construct(Vector3 start, Vector3 end, OnPathDelegate callback = null) =>
            new ABPath { startRequest = start, endRequest = end, endPoint = end, callback = callback };

        // A* over walkable triangles from the nearest node of each end; vectorPath runs from the snapped start
        // through the midpoints of the crossed edges to the snapped end.
        internal void Calculate(bool funnel)
        {
            vectorPath.Clear();
            var start = AstarPath.active.GetNearest(startRequest, nnConstraint);
            var end = AstarPath.active.GetNearest(endRequest, nnConstraint);
            if (end.node != null) endPoint = end.position;
            if (start.node == null || end.node == null || !PathUtilities.IsPathPossible(start.node, end.node))
            {
                error = true;
                CompleteState = PathCompleteState.Error;
                return;
            }
            TriangleNode from = (TriangleNode)start.node, goal = (TriangleNode)end.node;
            var search = ++searches;
            from.cost = 0f;
            from.seen = search;
            var open = new PriorityQueue<TriangleNode, float>();
            open.Enqueue(from, 0f);
            while (open.TryDequeue(out var n, out _) && n != goal)
            {
                if (n.closed == search) continue;
                n.closed = search;
                foreach (var m in n.links)
                {
                    var g = n.cost + Vector3.Distance(n.centre, m.centre);
                    if (!m.walkable || m.seen == search && m.cost <= g) continue;
                    m.seen = search;
                    m.cost = g;
                    m.parent = n;
                    open.Enqueue(m, g + Vector3.Distance(m.centre, goal.centre));
                }
            }
            vectorPath.Add(end.position);
            for (var n = goal; n != from; n = n.parent) vectorPath.Add(n.Portal(n.parent));
            vectorPath.Add(start.position);
            vectorPath.Reverse();
            if (funnel)
            {
                // Corners are pulled tight: a point is kept only where the straight line from the last kept
                // point to the next one would leave walkable ground (sampled every 25 cm, enough for a walk).
                var kept = new List<Vector3> { vectorPath[0] };
                for (var i = 1; i + 1 < vectorPath.Count; i++)
                    if (from.graph.Blocked(kept[kept.Count - 1], vectorPath[i + 1], 0.25f)) kept.Add(vectorPath[i]);
                kept.Add(vectorPath[vectorPath.Count - 1]);
                vectorPath = kept;
            }
            error = false;
            CompleteState = PathCompleteState.Complete;
        }
    }

    public static partial class PathUtilities
    {
        public static bool IsPathPossible(GraphNode node1, GraphNode node2) =>
            node1 is TriangleNode a && node2 is TriangleNode b && a.walkable && b.walkable && a.graph == b.graph && a.area == b.area;
    }

    public partial class Seeker : MonoBehaviour
    {
        public GraphMask graphMask = GraphMask.everything;

        // The path's own mask wins when it names graphs; otherwise the seeker's applies. The answer is
        // computed at once, so both callbacks run before StartPath returns.
        public PathBase StartPath(PathBase p, OnPathDelegate callback = null)
        {
            if (p.nnConstraint.graphMask.Equals(GraphMask.everything)) p.nnConstraint.graphMask = graphMask;
            ((ABPath)p).Calculate(GetComponent<FunnelModifier>() != null);
            p.callback?.Invoke(p);
            callback?.Invoke(p);
            return p;
        }
    }

    // Marks a seeker whose paths are pulled tight (see ABPath.Calculate).
    public partial class FunnelModifier : MonoBehaviour
    {
    }

    public partial class NavmeshCut : MonoBehaviour
    {
        internal static readonly List<NavmeshCut> enabledCuts = new List<NavmeshCut>();
        internal static bool dirty;

        public NavmeshCut.MeshType type;
        public Vector2 rectangleSize;
        public float circleRadius;
        public int circleResolution;
        public float height;
        public Vector3 center;
        public bool useRotationAndScale;
        public NavmeshCut.RadiusExpansionMode radiusExpansionMode;
        public GraphMask graphMask = GraphMask.everything;

        // As in the asset, a forced cut waits for the next navmesh update: navmeshUpdates.ForceUpdate,
        // FlushGraphUpdates, a scan or the next frame.
        public void ForceUpdate() => dirty = true;

        private void OnEnable() { enabledCuts.Add(this); dirty = true; }
        private void OnDisable() { enabledCuts.Remove(this); dirty = true; }

        private Vector3 World(Vector3 local) => useRotationAndScale ? transform.TransformPoint(local) : transform.position + local;

        // Marks unwalkable every triangle whose centre lies within the footprint (grown by the graph's
        // agent radius) and the cut's height band. As no chopped piece reaches more than 0.95 from its
        // centre, a band over 1.9 wide leaves no chain of walkable triangles across it.
        internal void Block(NavMeshGraph graph)
        {
            var grow = radiusExpansionMode == RadiusExpansionMode.ExpandByAgentRadius ? graph.navmeshCuttingCharacterRadius : 0f;
            var middle = World(center);
            float low = middle.y - height * 0.5f - 0.01f, high = middle.y + height * 0.5f + 0.01f;
            Vector3[] corners = null;
            var reach = circleRadius + grow;
            if (type == MeshType.Box)
            {
                float hx = rectangleSize.x * 0.5f, hz = rectangleSize.y * 0.5f;
                corners = new[] { World(center + new Vector3(-hx, 0f, -hz)), World(center + new Vector3(hx, 0f, -hz)),
                                  World(center + new Vector3(hx, 0f, hz)), World(center + new Vector3(-hx, 0f, hz)) };
                reach = 0f;
                foreach (var p in corners) reach = Math.Max(reach, Distance2(p.x - middle.x, p.z - middle.z) + grow);
            }
            foreach (var n in graph.Within(middle.x - reach, middle.z - reach, middle.x + reach, middle.z + reach))
            {
                if (n.centre.y < low || n.centre.y > high) continue;
                var d = corners == null ? Distance2(n.centre.x - middle.x, n.centre.z - middle.z) - circleRadius : OutsideDistance(corners, n.centre);
                if (d <= grow) n.walkable = false;
            }
        }

        private static float Distance2(float dx, float dz) => (float)Math.Sqrt(dx * dx + dz * dz);

        // Distance in XZ from a point to a convex polygon, 0 inside.
        private static float OutsideDistance(Vector3[] polygon, Vector3 p)
        {
            bool left = false, right = false;
            var nearest = float.MaxValue;
            for (var i = 0; i < polygon.Length; i++)
            {
                Vector3 a = polygon[i], b = polygon[(i + 1) % polygon.Length];
                float ex = b.x - a.x, ez = b.z - a.z, px = p.x - a.x, pz = p.z - a.z;
                var side = ex * pz - ez * px;
                left |= side > 0f; right |= side < 0f;
                var t = Math.Clamp((ex * px + ez * pz) / (ex * ex + ez * ez), 0f, 1f);
                nearest = Math.Min(nearest, Distance2(px - ex * t, pz - ez * t));
            }
            return left && right ? nearest : 0f;
        }

        public enum MeshType { Circle, Box }
        public enum RadiusExpansionMode { ExpandByAgentRadius }
    }
}
