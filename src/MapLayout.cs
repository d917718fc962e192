/*
 * Defines a fixed authored map and the building sites generated from it, plus a component that
 * owns procedurally created meshes. The static fields of MapLayout are initialized once, in
 * textual order: Sites is built from Keep, Gates and Territories, and the count tables are then
 * derived from Sites. BuildBoundary unions the core polygon with a corridor for each route and a
 * clearing for each territory through MapTopology. It then checks that every site lies inside the
 * result. MapMeshResources keeps the meshes handed to it and destroys them on release or when the
 * component itself is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Pathfinding;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using HarmonyLib;

namespace Ixlaza
{
    /// <summary>
    /// Sites must stay declared after Territories, Gates and Keep, because static initializers run
    /// top to bottom and CreateSites would otherwise read null arrays.
    /// </summary>
    internal static class MapLayout
    {
        /// <summary>
        /// One planned building placement. Territory is "Core" for sites inside the walls, or else
        /// the owning territory's name.
        /// </summary>
        internal readonly struct Site
        {
            internal readonly string Building; internal readonly string Territory; internal readonly Vector2 Position; internal readonly int CastleLevel;
            internal Site(string building, Vector2 position, int castleLevel, string territory) { Building = building; Position = position; CastleLevel = castleLevel; Territory = territory; }
        }
        /// <summary>
        /// Role selects the placement template in CreateSites. Radius sizes the clearing in
        /// BuildBoundary, and CastleLevel is copied onto every site placed around the territory.
        /// </summary>
        internal readonly struct Territory
        {
            internal readonly string Name; internal readonly string Role; internal readonly Vector2 Center; internal readonly float Radius; internal readonly int CastleLevel;
            internal Territory(string name, string role, Vector2 center, float radius, int castleLevel) { Name = name; Role = role; Center = center; Radius = radius; CastleLevel = castleLevel; }
        }
        internal sealed class Route
        {
            internal readonly string Key; internal readonly Vector2[] Points; internal readonly float HalfWidth;
            /// <summary>
            /// Sums the segment lengths. One point gives Range(0, 0), so the length is 0. An empty
            /// array makes the count negative, and Enumerable.Range throws.
            /// </summary>
            internal float Length => Enumerable.Range(0, Points.Length - 1).Sum(i => Vector2.Distance(Points[i], Points[i + 1]));
            /// <summary>
            /// The half width is always 6, so each corridor is 12 units wide.
            /// </summary>
            internal Route(string key, params Vector2[] points) { Key = key; Points = points; HalfWidth = 6f; }
        }
        internal static readonly Vector2 Keep = new Vector2(0, -10);
        /// <summary>
        /// Each route starts at one of these two points, and CreateSites also places a Wall site on
        /// each.
        /// </summary>
        internal static readonly Vector2[] Gates = { new Vector2(-56, 6), new Vector2(60, 14) };
        internal static readonly Vector2[] CoreBoundary = { new Vector2(-67, 14), new Vector2(-56, 14), new Vector2(-47, 19), new Vector2(-47, 37), new Vector2(-28, 42), new Vector2(-15, 43), new Vector2(0, 49), new Vector2(14, 43), new Vector2(31, 43), new Vector2(49, 34), new Vector2(58, 23), new Vector2(60, 22), new Vector2(67, 22), new Vector2(68, 6), new Vector2(60, 6), new Vector2(51, -2), new Vector2(43, -21), new Vector2(49, -34), new Vector2(42, -62), new Vector2(28, -77), new Vector2(5, -85), new Vector2(-24, -78), new Vector2(-48, -59), new Vector2(-55, -36), new Vector2(-48, -18), new Vector2(-51, -7), new Vector2(-56, -2), new Vector2(-65, -2) };
        /// <summary>
        /// The three west routes share their first four points, from the west gate to Westwatch's
        /// center (-110, 19), and the east routes likewise share the path to Eastwatch (112, 27).
        /// Later points pass through or beside the other territory centers.
        /// </summary>
        internal static readonly Route[] Routes =
        {
            new Route("west-high", new Vector2(-56, 6), new Vector2(-78, 6), new Vector2(-94, 19), new Vector2(-110, 19), new Vector2(-123, 43), new Vector2(-110, 67), new Vector2(-131, 92), new Vector2(-157, 89), new Vector2(-163, 115), new Vector2(-192, 111), new Vector2(-203, 83)),
            new Route("west-low", new Vector2(-56, 6), new Vector2(-78, 6), new Vector2(-94, 19), new Vector2(-110, 19), new Vector2(-136, -1), new Vector2(-134, -36), new Vector2(-105, -51), new Vector2(-114, -81), new Vector2(-149, -76), new Vector2(-165, -107), new Vector2(-192, -97), new Vector2(-185, -63)),
            new Route("west-ridge", new Vector2(-56, 6), new Vector2(-78, 6), new Vector2(-94, 19), new Vector2(-110, 19), new Vector2(-143, 21), new Vector2(-157, 42), new Vector2(-178, 29), new Vector2(-171, 0), new Vector2(-191, -6), new Vector2(-209, 14), new Vector2(-211, 48)),
            new Route("east-high", new Vector2(60, 14), new Vector2(80, 14), new Vector2(96, 27), new Vector2(112, 27), new Vector2(125, 51), new Vector2(112, 75), new Vector2(133, 100), new Vector2(159, 97), new Vector2(165, 123), new Vector2(194, 119), new Vector2(205, 91)),
            new Route("east-low", new Vector2(60, 14), new Vector2(80, 14), new Vector2(96, 27), new Vector2(112, 27), new Vector2(138, 7), new Vector2(136, -28), new Vector2(107, -43), new Vector2(116, -73), new Vector2(151, -68), new Vector2(167, -99), new Vector2(194, -89), new Vector2(187, -55)),
            new Route("east-ridge", new Vector2(60, 14), new Vector2(80, 14), new Vector2(96, 27), new Vector2(112, 27), new Vector2(145, 29), new Vector2(159, 50), new Vector2(180, 37), new Vector2(173, 8), new Vector2(193, 2), new Vector2(211, 22), new Vector2(213, 56)),
        };
        internal static readonly Territory[] Territories =
        {
            new Territory("Westwatch", "troop staging", new Vector2(-110, 19), 20, 2), new Territory("Eastwatch", "troop staging", new Vector2(112, 27), 20, 2),
            new Territory("Pinewatch Farm", "farm", new Vector2(-110, 67), 22, 2), new Territory("Sunstone Farm", "farm", new Vector2(112, 75), 22, 2),
            new Territory("Raven Lookout", "lookout", new Vector2(-177, 29), 18, 3), new Territory("Crown Lookout", "lookout", new Vector2(179, 37), 18, 3),
            new Territory("Granite Siegehold", "siege hold", new Vector2(-150, -77), 20, 2), new Territory("Ashen Trading Post", "trading", new Vector2(152, -69), 20, 2)
        };
        internal static readonly Vector2 AirNorth = new Vector2(0, 164), AirSouth = new Vector2(0, -148);
        internal static int PlannedSiteCount => Sites.Length;

        internal static readonly Site[] Sites = CreateSites();
        /// <summary>
        /// Counts every site per building type, Fields and core sites included.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, int> PlannedTypeCounts = Sites.GroupBy(s => s.Building).ToDictionary(g => g.Key, g => g.Count());
        /// <summary>
        /// Counts only outpost buildings, skipping core sites and Fields. With the current tables
        /// this yields {2: 38, 3: 10}: the two lookouts give 5 sites each at level 3, and all other
        /// territories are level 2.
        /// </summary>
        internal static readonly IReadOnlyDictionary<int, int> OutpostCastleUnlockCounts = Sites.Where(s => s.Territory != "Core" && s.Building != "Field").GroupBy(s => s.CastleLevel).ToDictionary(g => g.Key, g => g.Count());
        internal static Vector2[] Positions(string building) => Sites.Where(s => s.Building == building).Select(s => s.Position).ToArray();
        /// <summary>
        /// Matches a site within 0.1 units (squared distance under 0.01). First throws
        /// InvalidOperationException when no site is that close.
        /// </summary>
        internal static int CastleLevel(Vector2 position) => Sites.First(s => (s.Position - position).sqrMagnitude < 0.01f).CastleLevel;

        private static Site[] CreateSites()
        {
            var sites = new List<Site>();
            // Core sites always get castle level 1 and territory "Core".
            void Add(string building, Vector2[] points) { foreach (Vector2 p in points) sites.Add(new Site(building, p, 1, "Core")); }
            // Offsets are relative to the territory center. Example: Westwatch's Barracks at (-9,
            // -8) lands at (-119, 11).
            void Around(Territory t, string building, Vector2[] offsets) { foreach (Vector2 o in offsets) sites.Add(new Site(building, t.Center + o, t.CastleLevel, t.Name)); }
            // Converts degrees and radius to a point. Ring(180, 18.5f) gives roughly (-18.5, 0), a
            // tower due west of a farm's mill.
            Vector2 Ring(float angle, float radius) => new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad) * radius, Mathf.Sin(angle * Mathf.Deg2Rad) * radius);

            Add("Castle Center", new[] { Keep });
            Add("House", new[] { new Vector2(-14, -16), new Vector2(-20, -27), new Vector2(-12, -33), new Vector2(10, -26), new Vector2(17, -34), new Vector2(5, -39), new Vector2(-18, 20), new Vector2(20, 25) });
            Add("Barracks", new[] { new Vector2(-22, -8), new Vector2(16, -11) });
            Add("Archery Range", new[] { new Vector2(-10, -25), new Vector2(15, 2) });
            Add("Defense Tower", new[] { new Vector2(-47, 14), new Vector2(-47, -3), new Vector2(51, 20), new Vector2(51, 4), new Vector2(-22, 6), new Vector2(23, 9), new Vector2(-2, 13), new Vector2(0, -50) });
            Add("Mill", new[] { new Vector2(-22, -55) });
            Add("Wall", Gates);

            foreach (Territory t in Territories)
            {
                // Role strings must match a case exactly. Any other role adds no buildings for
                // that territory, though BuildBoundary still carves its clearing.
                switch (t.Role)
                {
                    case "troop staging":
                        Around(t, "Barracks", new[] { new Vector2(-9, -8) }); Around(t, "Archery Range", new[] { new Vector2(9, -8) });
                        Around(t, "House", new[] { new Vector2(-7, 9), new Vector2(7, 9) });
                        Around(t, "Defense Tower", new[] { new Vector2(-16, 1), new Vector2(16, 1) });
                        break;
                    case "farm":
                        Around(t, "Mill", new[] { Vector2.zero }); Around(t, "House", new[] { Ring(108, 18.5f) });
                        Around(t, "Defense Tower", new[] { Ring(36, 18.5f), Ring(180, 18.5f), Ring(324, 18.5f) });
                        break;
                    case "lookout":
                        Around(t, "Archery Range", new[] { new Vector2(0, 3) }); Around(t, "House", new[] { new Vector2(0, -10) });
                        Around(t, "Defense Tower", new[] { new Vector2(-12, 8), new Vector2(12, 8), new Vector2(-12, -8) });
                        break;
                    case "siege hold":
                        Around(t, "Barracks", new[] { new Vector2(0, -5) }); Around(t, "House", new[] { new Vector2(-7, 8), new Vector2(7, 8) });
                        Around(t, "Defense Tower", new[] { new Vector2(-16, 6), new Vector2(16, 6), new Vector2(-12, -13), new Vector2(12, -13) });
                        break;
                    case "trading":
                        Around(t, "Archery Range", new[] { new Vector2(0, 5) });
                        Around(t, "House", new[] { new Vector2(-7, -7), new Vector2(7, -7), new Vector2(-7, 7), new Vector2(7, 7) });
                        Around(t, "Defense Tower", new[] { new Vector2(-17, 0), new Vector2(17, 0), new Vector2(0, -17), new Vector2(0, 17) });
                        break;
                }
            }
            // ToArray snapshots the mills first, because the loop adds to the same list, and
            // enumerating a List while adding to it throws. There are three mills (one core, two
            // farm), so 15 Fields are added, for 87 sites in total.
            foreach (Site mill in sites.Where(s => s.Building == "Mill").ToArray())
                for (int i = 0; i < 5; i++) sites.Add(new Site("Field", mill.Position + Ring(i < 2 ? i * 180 : (i * 72), i < 2 ? 6.25f : 12.5f), mill.CastleLevel, mill.Territory));
            return sites.ToArray();
        }

        /// <summary>
        /// The floor is recomputed on every call, and the result is not cached here.
        /// </summary>
        internal static Vector2[] BuildBoundary()
        {
            var pieces = new List<Vector2[]> { CoreBoundary };
            foreach (Route route in Routes) pieces.AddRange(MapTopology.Corridor(route.Points, route.HalfWidth));
            foreach (Territory t in Territories) pieces.Add(MapTopology.Clearing(t.Center, t.Radius, 16));
            Vector2[] boundary = MapTopology.Union(pieces);
            // Validates the authored data against the computed floor. Moving a site, shrinking a
            // radius or rerouting a corridor can make this throw, naming the building and its
            // position.
            foreach (Site s in Sites) if (!MapTopology.Contains(boundary, s.Position)) throw new InvalidOperationException("Authored site lies outside the frontier floor: " + s.Building + " at " + s.Position);
            return boundary;
        }
    }
    internal sealed class MapMeshResources : MonoBehaviour
    {
        /// <summary>
        /// A HashSet, so tracking the same mesh twice stores it once.
        /// </summary>
        private readonly HashSet<Mesh> meshes = new HashSet<Mesh>(); internal int Count => meshes.Count;
        /// <summary>
        /// Unity's boolean conversion skips null or already destroyed meshes.
        /// </summary>
        internal void Track(Mesh mesh) { if (mesh) meshes.Add(mesh); }
        /// <summary>
        /// Destroys the mesh even if it was never tracked. Unity's Destroy takes effect at the end
        /// of the frame, not immediately.
        /// </summary>
        internal void Release(Mesh mesh) { if (!mesh) return; meshes.Remove(mesh); Destroy(mesh); }
        /// <summary>
        /// Re-checks each mesh because one may have been destroyed elsewhere without being
        /// released.
        /// </summary>
        private void OnDestroy() { foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh); meshes.Clear(); }
    }
}
