/*
 * Seals each gate's choke point: it measures how far the gate's own footprint reaches along its
 * widest horizontal axis, finds where that axis meets the cliff boundary polygon on both sides,
 * and fills each gap between cliff and gate with a masonry wall that has a mesh, a box collider
 * and a navmesh cut. Install is the entry point and stores one GateSpan per gate. LateUpdate polls
 * gate health and, after a state change or a finished scan, forces a navmesh update once the
 * pathfinder is not scanning. FlushNavigation does the same work synchronously, while Describe and
 * NavigationProbe build diagnostic text from the stored spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace Ixlaza
{
    /// <summary>
    /// Keeps a gate's masonry body and its stable cliff-side collider together.
    /// Native navmesh cutting is reapplied when doorway updates complete.
    /// </summary>
    internal sealed class GateDefense : MonoBehaviour
    {
        /// <summary>
        /// Distance each abutment is pushed past the cliff intersection into the cliff, so no gap
        /// is left where the wall meets the rock.
        /// </summary>
        private const float CliffOverlap = 1.8f;
        /// <summary>
        /// Distance each abutment reaches into the gate's own footprint, so the wall and the gate
        /// overlap instead of just touching.
        /// </summary>
        private const float GateOverlap = 0.25f;

        /// <summary>
        /// Set by Install and cleared in OnDestroy only while it still points at the same
        /// component.
        /// </summary>
        internal static GateDefense Instance { get; private set; }
        internal IReadOnlyList<GateSpan> Spans => spans;

        private readonly List<GateSpan> spans = new List<GateSpan>();
        private readonly List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// Null or destroyed slots are skipped. Measure and FindCliffIntersections throw on a bad
        /// gate; the exception leaves Install with the component already added, Instance set and
        /// only the earlier gates stored.
        /// </summary>
        internal static GateDefense Install(GameObject root, IEnumerable<BuildSlot> gates, Vector2[] boundary, Material masonry, int groundLayer)
        {
            var defense = root.AddComponent<GateDefense>();
            Instance = defense;
            // OnPostScan is a static event, so OnDestroy removes this handler again.
            AstarPath.OnPostScan += defense.AfterScan;

            foreach (var gate in gates)
            {
                if (!gate) continue;
                var span = Measure(gate);
                FindCliffIntersections(span, boundary);

                var cuts = new List<NavmeshCut>();
                var colliders = new List<BoxCollider>();
                // Left wall runs from 1.8 past the left cliff to 0.25 inside the gate. Example:
                // LeftBoundary -6 and NativeLeft -2 give -7.8 to -1.75, a wall 6.05 long centred
                // at -4.775.
                defense.MakeAbutment(span, span.LeftBoundary - CliffOverlap, span.NativeLeft + GateOverlap, "left cliff abutment", masonry, groundLayer,
                    cuts, colliders);
                defense.MakeAbutment(span, span.NativeRight - GateOverlap, span.RightBoundary + CliffOverlap, "right cliff abutment", masonry, groundLayer,
                    cuts, colliders);
                // MakeAbutment skips walls of zero or negative length, so these arrays hold zero
                // to two entries.
                span.SideCuts = cuts.ToArray();
                span.SideColliders = colliders.ToArray();
                defense.spans.Add(span);
                Plugin.Instance.Log("Gate sealed: " + gate.name + " native span=" + span.OpeningWidth.ToString("F2") +
                                    " cliff span=" + (span.RightBoundary - span.LeftBoundary).ToString("F2") + " endpoints=" +
                                    span.LeftCliff + " / " + span.RightCliff);
            }
            // Makes the next LateUpdate push the new cuts into the navmesh.
            defense.pendingGraphRefresh = true;
            return defense;
        }

        /// <summary>
        /// Reads the slot's private mainCollider through reflection and prefers its box over the
        /// mesh bounds; it throws only when neither is usable.
        /// </summary>
        private static GateSpan Measure(BuildSlot slot)
        {
            var nativeCollider = (BoxCollider)AccessTools.Field(typeof(BuildSlot), "mainCollider").GetValue(slot);
            var mainMesh = slot.MainMesh;
            if (!nativeCollider && (!mainMesh || !mainMesh.sharedMesh))
                throw new InvalidOperationException("Gate has no native footprint: " + slot.name);

            var local = nativeCollider
                ? new Bounds(nativeCollider.center, nativeCollider.size)
                : mainMesh.sharedMesh.bounds;
            var sourceTransform = nativeCollider ? nativeCollider.transform : mainMesh.transform;
            // All eight corners of the local box, taken into world space, so rotation and scale of
            // the source transform are included.
            var corners = BoundsCorners(local).Select(sourceTransform.TransformPoint).ToArray();

            // Both axes are flattened to the ground plane and renormalised, so later projections
            // and the 2D cliff test ignore height.
            var across = slot.transform.right;
            across.y = 0f;
            across.Normalize();
            var normal = slot.transform.forward;
            normal.y = 0f;
            normal.Normalize();
            var worldCenter = sourceTransform.TransformPoint(local.center);
            worldCenter.y = 0f;
            var acrossSize = ProjectedSize(corners, across);
            // Makes Across the longer horizontal extent. Example: corners spanning 2 along right
            // and 8 along forward swap the axes, so the opening is measured along forward.
            if (ProjectedSize(corners, normal) > acrossSize)
            {
                var swap = across;
                across = normal;
                normal = swap;
            }
            // NativeLeft and NativeRight are signed offsets from the centre along Across, with the
            // left side negative.
            var min = float.PositiveInfinity;
            var max = float.NegativeInfinity;
            foreach (var corner in corners)
            {
                var p = Vector3.Dot(corner - worldCenter, across);
                min = Mathf.Min(min, p);
                max = Mathf.Max(max, p);
            }

            return new GateSpan
            {
                Slot = slot,
                Center = worldCenter,
                Across = across,
                Normal = normal,
                NativeLeft = min,
                NativeRight = max,
                NativeCollider = nativeCollider,
                NativeCuts = slot.GetComponentsInChildren<NavmeshCut>(true),
                Health = slot.BuildingParent ? slot.BuildingParent.GetComponent<Hp>() : null,
            };
        }

        /// <summary>
        /// Width of the corner set along an axis; only the difference max - min is used, so the
        /// origin of the dot products does not matter.
        /// </summary>
        private static float ProjectedSize(Vector3[] corners, Vector3 axis)
        {
            var min = float.PositiveInfinity;
            var max = float.NegativeInfinity;
            foreach (var corner in corners)
            {
                var p = Vector3.Dot(corner, axis);
                min = Mathf.Min(min, p);
                max = Mathf.Max(max, p);
            }
            return max - min;
        }

        private static IEnumerable<Vector3> BoundsCorners(Bounds b)
        {
            for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
            for (var z = -1; z <= 1; z += 2)
                yield return b.center + Vector3.Scale(b.extents, new Vector3(x, y, z));
        }

        /// <summary>
        /// Z component of the 2D cross product; it is zero when the two vectors are parallel.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        /// <summary>
        /// Intersects the infinite line through the gate centre along Across with every polygon
        /// edge, including the closing edge from last to first. t is the distance along Across and
        /// u the position along the edge. Example: centre (0,0), Across (1,0), edge
        /// (5,-1)-&gt;(5,1): denominator 2, t 5, u 0.5, so the right cliff is at 5.
        /// </summary>
        private static void FindCliffIntersections(GateSpan span, Vector2[] boundary)
        {
            var c = new Vector2(span.Center.x, span.Center.z);
            var r = new Vector2(span.Across.x, span.Across.z);
            var left = float.NegativeInfinity;
            var right = float.PositiveInfinity;

            for (var i = 0; i < boundary.Length; i++)
            {
                var a = boundary[i];
                var s = boundary[(i + 1) % boundary.Length] - a;
                var denominator = Cross(r, s);
                // Edges parallel to the gate axis cannot be crossed and would divide by nearly
                // zero.
                if (Mathf.Abs(denominator) < 0.0001f) continue;
                var q = a - c;
                var t = Cross(q, s) / denominator;
                var u = Cross(q, r) / denominator;
                // Slight tolerance so a crossing exactly at a polygon vertex is not lost between
                // two edges.
                if (u < -0.001f || u > 1.001f) continue;
                // The nearest hit on each side wins; a hit exactly at t = 0 counts as right.
                if (t < 0f) left = Mathf.Max(left, t);
                else right = Mathf.Min(right, t);
            }

            // The gate must meet the cliff polygon on both sides.
            if (float.IsInfinity(left) || float.IsInfinity(right))
                throw new InvalidOperationException("Cannot connect gate to cliff polygon: " + span.Slot.name);
            // The gate's footprint must lie strictly between the two cliff hits, otherwise a wall
            // length would be negative.
            if (span.NativeLeft <= left || span.NativeRight >= right)
                throw new InvalidOperationException("Native gate overlaps outside its choke: " + span.Slot.name + " gate=" +
                    span.NativeLeft + ".." + span.NativeRight + " cliffs=" + left + ".." + right);
            span.LeftBoundary = left;
            span.RightBoundary = right;
            // Both endpoints lie at height 0 because Center and Across were flattened.
            span.LeftCliff = span.Center + span.Across * left;
            span.RightCliff = span.Center + span.Across * right;
        }

        /// <summary>
        /// Builds one wall between offsets from and to along Across. Nothing is created for a
        /// non-positive length, so callers cannot rely on a fixed count of walls.
        /// </summary>
        private void MakeAbutment(GateSpan span, float from, float to, string name, Material material, int layer,
            List<NavmeshCut> cuts, List<BoxCollider> colliders)
        {
            const float thickness = 1.55f;
            const float wallHeight = 3.6f;
            var length = to - from;
            if (length <= 0f) return;

            var holder = new GameObject(span.Slot.name + " - " + name);
            // The holder stays inactive while its components are configured, so the cut first
            // becomes enabled with its final box settings.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.position = span.Center + span.Across * ((from + to) * 0.5f);
            // Looking along Across x up makes the holder's local x axis equal Across, so the box
            // length below runs along the gate line.
            holder.transform.rotation = Quaternion.LookRotation(Vector3.Cross(span.Across, Vector3.up), Vector3.up);
            holder.layer = layer;

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Main wall 3.6 high and 1.55 deep on top of a wider plinth 0.6 high and 2.05 deep.
            AddBox(vertices, triangles, new Vector3(0f, wallHeight / 2f, 0f), new Vector3(length, wallHeight, thickness));
            AddBox(vertices, triangles, new Vector3(0f, 0.3f, 0f), new Vector3(length, 0.6f, 2.05f));
            // One cap per 1.65 of length, at least one. Example: length 6.05 gives 4 caps spaced
            // 1.5125 apart, each min(1.05, 1.089) = 1.05 wide, sitting from 3.6 to 4.24 on the
            // wall top.
            var caps = Mathf.Max(1, Mathf.CeilToInt(length / 1.65f));
            for (var i = 0; i < caps; i++)
            {
                var x = -length * 0.5f + (i + 0.5f) * length / caps;
                AddBox(vertices, triangles, new Vector3(x, 3.92f, 0f),
                    new Vector3(Mathf.Min(1.05f, length / caps * 0.72f), 0.64f, thickness));
            }

            var mesh = new Mesh { name = "Ixlaza stone gate connector" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Kept so OnDestroy can free the runtime meshes.
            meshes.Add(mesh);
            var filter = holder.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;

            // The collider covers the wall and the plinth depth but not the caps.
            var collider = holder.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, wallHeight / 2f, 0f);
            collider.size = new Vector3(length, wallHeight, 2.05f);
            colliders.Add(collider);

            // The cut matches the collider footprint in local x and z, spans heights -2 to 4,
            // grows by agent radius and applies to every graph.
            var cut = holder.AddComponent<NavmeshCut>();
            cut.type = NavmeshCut.MeshType.Box;
            cut.useRotationAndScale = true;
            cut.rectangleSize = new Vector2(collider.size.x, collider.size.z);
            cut.height = 6f;
            cut.center = new Vector3(0f, 1f, 0f);
            cut.radiusExpansionMode = NavmeshCut.RadiusExpansionMode.ExpandByAgentRadius;
            cut.graphMask = GraphMask.everything;
            holder.SetActive(true);
            cut.ForceUpdate();
            cuts.Add(cut);
        }

        /// <summary>
        /// Each of the 36 indices gets its own vertex, so no vertex is shared and
        /// RecalculateNormals gives flat faces. A triangle index is the vertex count just before
        /// the add.
        /// </summary>
        private static void AddBox(List<Vector3> vertices, List<int> triangles, Vector3 center, Vector3 size)
        {
            var e = size * 0.5f;
            var p = new[]
            {
                center + new Vector3(-e.x, -e.y, -e.z), center + new Vector3(e.x, -e.y, -e.z),
                center + new Vector3(e.x, e.y, -e.z), center + new Vector3(-e.x, e.y, -e.z),
                center + new Vector3(-e.x, -e.y, e.z), center + new Vector3(e.x, -e.y, e.z),
                center + new Vector3(e.x, e.y, e.z), center + new Vector3(-e.x, e.y, e.z),
            };
            foreach (var i in new[]
            {
                0, 3, 2, 0, 2, 1, 4, 5, 6, 4, 6, 7,
                0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5,
                3, 7, 6, 3, 6, 2, 0, 1, 5, 0, 5, 4
            })
            {
                triangles.Add(vertices.Count);
                vertices.Add(p[i]);
            }
        }

        /// <summary>
        /// Polls at most every 0.2 seconds of unscaled time, so checks still run while the game's
        /// time scale is zero.
        /// </summary>
        private void LateUpdate()
        {
            if (!Plugin.ActiveMap || Time.unscaledTime < nextStateCheck) return;
            nextStateCheck = Time.unscaledTime + 0.2f;
            foreach (var span in spans)
            {
                var alive = span.Alive;
                // WasAlive starts false, so a living gate triggers one refresh on its first check.
                if (alive == span.WasAlive) continue;
                span.WasAlive = alive;
                pendingGraphRefresh = true;
            }
            // During a scan the flag stays set and the refresh is retried on a later frame.
            if (pendingGraphRefresh && AstarPath.active && !AstarPath.active.isScanning)
            {
                AstarPath.active.navmeshUpdates.ForceUpdate();
                pendingGraphRefresh = false;
            }
        }
        private float nextStateCheck;
        private bool pendingGraphRefresh;

        /// <summary>
        /// A scan rebuilds the graphs, so the cuts must be applied again afterwards.
        /// </summary>
        private void AfterScan(AstarPath path) => pendingGraphRefresh = true;

        /// <summary>
        /// SyncTransforms runs first so physics sees moved transforms. During a scan it returns
        /// without clearing the flag, leaving the work to LateUpdate.
        /// </summary>
        internal void FlushNavigation()
        {
            Physics.SyncTransforms();
            if (!AstarPath.active || AstarPath.active.isScanning) return;
            foreach (var span in spans)
            {
                foreach (var cut in span.SideCuts) if (cut && cut.isActiveAndEnabled) cut.ForceUpdate();
                foreach (var cut in span.NativeCuts) if (cut && cut.isActiveAndEnabled) cut.ForceUpdate();
            }
            // Forcing each cut only marks it; these calls process the cuts and flush pending graph
            // updates and work items before returning.
            AstarPath.active.navmeshUpdates.ForceUpdate();
            AstarPath.active.FlushGraphUpdates();
            AstarPath.active.FlushWorkItems();
            pendingGraphRefresh = false;
        }

        private void OnDestroy()
        {
            AstarPath.OnPostScan -= AfterScan;
            if (Instance == this) Instance = null;
            // Only the generated meshes are destroyed here; the holder objects are children of
            // this object's transform.
            foreach (var mesh in meshes) if (mesh) Destroy(mesh);
        }

        internal string Describe()
        {
            // One block per gate: state, collider and cut counts, the coverage check and every
            // native cut's settings.
            var sb = new StringBuilder();
            foreach (var span in spans)
            {
                sb.AppendLine("Gate " + span.Slot.name + " alive=" + span.Alive + " center=" + span.Center +
                              " across=" + span.Across + " doorwayFootprint=" + span.OpeningWidth.ToString("F2") +
                              " cliffEnds=" + span.LeftCliff + "/" + span.RightCliff);
                sb.AppendLine("  sideColliders=" + span.SideColliders.Count(c => c && c.enabled) +
                              " sideCuts=" + span.SideCuts.Count(c => c && c.isActiveAndEnabled) +
                              " nativeActiveCuts=" + span.NativeCuts.Count(c => c && c.isActiveAndEnabled));
                sb.AppendLine("  " + PhysicalCoverage(span));
                foreach (var cut in span.NativeCuts)
                    if (cut)
                        sb.AppendLine("  nativeCut=" + cut.name + " type=" + cut.type + " size=" + cut.rectangleSize +
                                      " center=" + cut.center + " rotated=" + cut.useRotationAndScale +
                                      " graphs=" + cut.graphMask);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Native gates are broader than their physical doorway.  Permanent
        /// cliff shoulders therefore occupy the gap between the cut cliffs
        /// and the native opening; only the centre span leaks after a gate
        /// is destroyed.  Report that as a distinction, not as a blocker
        /// failure.
        /// </summary>
        private static string PhysicalCoverage(GateSpan span)
        {
            // Side colliders are grouped by the side of the centre their projected midpoint falls
            // on, and each group keeps the combined extent along Across.
            var negativeMin = float.PositiveInfinity;
            var negativeMax = float.NegativeInfinity;
            var positiveMin = float.PositiveInfinity;
            var positiveMax = float.NegativeInfinity;
            foreach (var collider in span.SideColliders)
            {
                if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                var min = float.PositiveInfinity;
                var max = float.NegativeInfinity;
                foreach (var corner in BoundsCorners(new Bounds(collider.center, collider.size)))
                {
                    var p = Vector3.Dot(collider.transform.TransformPoint(corner) - span.Center, span.Across);
                    min = Mathf.Min(min, p);
                    max = Mathf.Max(max, p);
                }
                if ((min + max) * 0.5f < 0f)
                {
                    negativeMin = Mathf.Min(negativeMin, min);
                    negativeMax = Mathf.Max(negativeMax, max);
                }
                else
                {
                    positiveMin = Mathf.Min(positiveMin, min);
                    positiveMax = Mathf.Max(positiveMax, max);
                }
            }
            // Passes when the left group reaches from the left cliff to the gate edge and the
            // right group does the same. An empty side keeps infinite bounds and fails. Example: a
            // left wall at -7.8..-1.75 with LeftBoundary -6 and NativeLeft -2 passes with overlaps
            // 1.8 and 0.25.
            var shouldersCoverCliff = negativeMin <= span.LeftBoundary && negativeMax >= span.NativeLeft &&
                                      positiveMin <= span.NativeRight && positiveMax >= span.RightBoundary;
            // The permanent walls must leave at least 0.5 clear on each side of the centre; walls
            // ending at ±1.75 report an opening of 3.5.
            var permanentCenterOpen = negativeMax < -0.5f && positiveMin > 0.5f;
            return "physicalShoulders=" + (shouldersCoverCliff ? "PASS" : "FAIL") +
                   " permanentCenterClear=" + (permanentCenterOpen ? "PASS" : "FAIL") +
                   " cliffOverlap=" + (span.LeftBoundary - negativeMin).ToString("F2") + "/" +
                   (positiveMax - span.RightBoundary).ToString("F2") +
                   " nativeOverlap=" + (negativeMax - span.NativeLeft).ToString("F2") + "/" +
                   (span.NativeRight - positiveMin).ToString("F2") +
                   " permanentOpening=" + (positiveMin - negativeMax).ToString("F2");
        }

        internal string NavigationProbe()
        {
            var sb = new StringBuilder();
            // Each line covers one gate and one navmesh graph that has cutting enabled.
            if (!AstarPath.active) return "No active A* pathfinder.";
            foreach (var span in spans)
            {
                foreach (var graph in AstarPath.active.data.graphs)
                {
                    if (graph is not NavMeshGraph navmesh || !navmesh.enableNavmeshCutting) continue;
                    var constraint = NearestNodeConstraint.Walkable;
                    constraint.graphMask = GraphMask.FromGraphIndex(graph.graphIndex);
                    // Probe points sit 5 units out and in along the gate normal; the reported node
                    // distances show how far the nearest walkable node was snapped from them.
                    var outside = AstarPath.active.GetNearest(span.Center - span.Normal * 5f, constraint);
                    var inside = AstarPath.active.GetNearest(span.Center + span.Normal * 5f, constraint);
                    var connected = outside.node != null && inside.node != null &&
                                    PathUtilities.IsPathPossible(outside.node, inside.node);
                    // A true Linecast result is counted as blocked, so a standing gate should
                    // report a blocked centre line.
                    var blocked = navmesh.Linecast(span.Center - span.Normal * 4f, span.Center + span.Normal * 4f);
                    var shoulderLinecastBlocked = 0;
                    var shoulderSamples = 0;
                    // Samples every 0.2 from just inside the left cliff to the right cliff and
                    // skips the gate's own footprint, so only shoulder lines are tested; unblocked
                    // samples count as leaks.
                    for (var across = span.LeftBoundary + 0.1f; across < span.RightBoundary; across += 0.2f)
                    {
                        if (across > span.NativeLeft && across < span.NativeRight) continue;
                        var sample = span.Center + span.Across * across;
                        shoulderSamples++;
                        if (navmesh.Linecast(sample - span.Normal * 4f, sample + span.Normal * 4f)) shoulderLinecastBlocked++;
                    }
                    sb.AppendLine(span.Slot.name + " " + graph.name + " centerConnected=" + connected +
                                  " centerLineBlocked=" + blocked + " gateAlive=" + span.Alive +
                                  " shoulderLeaks=" + (shoulderSamples - shoulderLinecastBlocked) + "/" + shoulderSamples +
                                  " nodeDistances=" + Vector3.Distance(outside.position, span.Center - span.Normal * 5f)
                                      .ToString("F2") + "/" + Vector3.Distance(inside.position, span.Center + span.Normal * 5f)
                                      .ToString("F2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Measured state for one gate. NativeLeft, NativeRight, LeftBoundary and RightBoundary are
        /// signed distances from Center along Across, with the left side negative.
        /// </summary>
        internal sealed class GateSpan
        {
            internal BuildSlot Slot;
            internal Vector3 Center;
            internal Vector3 Across;
            internal Vector3 Normal;
            internal Vector3 LeftCliff;
            internal Vector3 RightCliff;
            internal float NativeLeft, NativeRight, LeftBoundary, RightBoundary;
            internal NavmeshCut[] NativeCuts;
            internal BoxCollider NativeCollider;
            internal BoxCollider[] SideColliders;
            internal NavmeshCut[] SideCuts;
            internal Hp Health;
            internal bool WasAlive;
            /// <summary>
            /// A gate counts as alive only when its slot exists, is built above level 0, has an
            /// active building parent, and has no health component or positive health.
            /// </summary>
            internal bool Alive => Slot && Slot.Level > 0 && Slot.BuildingParent && Slot.BuildingParent.activeInHierarchy &&
                                   (!Health || Health.HpValue > 0f);
            internal float OpeningWidth => NativeRight - NativeLeft;
        }
    }
}
