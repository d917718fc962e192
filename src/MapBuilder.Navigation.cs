/*
 * Turns the finished basin geometry into A* navigation graphs and enemy spawn points, and provides
 * the geometric queries used by the rest of the map code. BuildNavigation replaces the scene's
 * graphs with navmesh graphs and scans them. Each graph is built from either the elevated air
 * surface or the flat basin polygon. BuildWaves catalogues enemy prefabs, places a spawn line at
 * the outer end of each route and at two air approaches, and passes both to the campaign wave
 * builder. Both run at the end of Build, after Root, basinTriangles, mountainVertices and the
 * interior trunk obstacles exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Pathfinding;
using UnityEngine;

namespace Ixlaza
{
    internal static partial class MapBuilder
    {
        /// <summary>
        /// Every existing graph is replaced rather than edited. The new graphs keep only their
        /// predecessors' names and take every other setting from the assignments below.
        /// </summary>
        private static void BuildNavigation()
        {
            AstarPath astar = AstarPath.active;
            // Names are captured before removal, so each replacement gets the same name, in the
            // same order, as the graph it replaces.
            string[] names = astar.data.graphs.Select(g => g.name).ToArray();
            // ToArray takes a copy, so removing graphs does not change the collection being
            // enumerated.
            foreach (NavGraph old in astar.data.graphs.ToArray()) astar.data.RemoveGraph(old);
            foreach (string name in names)
            {
                NavMeshGraph graph = astar.data.AddGraph<NavMeshGraph>();
                graph.name = name;
                // Air claims the whole relief; every ground band
                // uses the same grounded basin footprint.
                graph.sourceMesh = name.Contains("Air") ? AirMesh() : PolygonMesh(0f);
                // Registered with the map's MapMeshResources component, like every other generated
                // mesh.
                resources.Track(graph.sourceMesh);
                // The source meshes are already in world coordinates (a boundary point (x, y)
                // becomes (x, height, y)), so the graph transform stays at identity.
                graph.offset = Vector3.zero;
                graph.scale = 1f;
                graph.rotation = Vector3.zero;
                // This radius is added around each navmesh cut that expands by agent radius. An
                // interior trunk cut of 0.4 becomes 1.8 on graphs whose name contains " L" and 0.9
                // on the others.
                graph.navmeshCuttingCharacterRadius = name.Contains(" L") ? 1.4f : 0.5f;
                // Cuts apply only to ground graphs; the air graph keeps its full surface under the
                // trunks.
                graph.enableNavmeshCutting = !name.Contains("Air");
            }
            // Scanned once, after every graph is configured. Physics.SyncTransforms then pushes
            // the transform changes made during the build to the physics scene.
            astar.Scan();
            Physics.SyncTransforms();
            Plugin.Instance.Log("New navigation scanned: " + string.Join(", ", astar.data.graphs.Select(g => g.name + "=" + g.CountNodes())));
        }

        /// <summary>
        /// BuildEnemyCatalogue must run first, because it reads the spawner's native waves, which
        /// this method then replaces with the authored campaign.
        /// </summary>
        private static void BuildWaves()
        {
            EnemySpawner spawner = EnemySpawner.instance;
            BuildEnemyCatalogue(spawner);
            routeSpawns.Clear();
            foreach (MapLayout.Route route in MapLayout.Routes)
            {
                // The last route point is taken as the map-edge origin, and the direction toward
                // the second-to-last point as inward. For points … (10, 0), (20, 0), the line sits
                // at (20, 0) facing −x. Every route therefore needs at least two points.
                Vector2 origin = route.Points[route.Points.Length - 1];
                Vector2 inward = route.Points[route.Points.Length - 2] - origin;
                // Dictionary.Add throws on a duplicate key, so route keys must be unique and must
                // differ from "air-north" and "air-south".
                routeSpawns.Add(route.Key, SpawnLine(route.Key, origin, inward));
            }
            routeSpawns.Add("air-north", SpawnLine("Northern ridge air approach", MapLayout.AirNorth, Vector2.down));
            routeSpawns.Add("air-south", SpawnLine("Southern ridge air approach", MapLayout.AirSouth, Vector2.up));
            // The indexer throws unless MapLayout.Routes has routes keyed "west-low" and
            // "east-low".
            WestSpawn = routeSpawns["west-low"];
            EastSpawn = routeSpawns["east-low"];

            AuthoredWaves = CampaignBalance.BuildWaveCampaign(enemyPrefabs, routeSpawns);
            spawner.waves = AuthoredWaves;
            // Sets the starting gold balance to 12, unless a resumed run already owns its gold.
            if (!CampaignResume.Restoring)
                spawner.goldBalanceAtStart = CampaignBalance.StartingGold;
            // AdaptiveSpawns receives the same spawn transforms that the authored waves were built
            // from.
            AdaptiveSpawns.Install(Root, routeSpawns);
        }

        /// <summary>
        /// Read-only views over the private collections filled by BuildWaves and
        /// BuildEnemyCatalogue.
        /// </summary>
        internal static IReadOnlyDictionary<string, Transform> RouteSpawns => routeSpawns;
        internal static IReadOnlyDictionary<string, GameObject> EnemyPrefabs => enemyPrefabs;
        internal static IReadOnlyCollection<string> FlyingPrefabNames => flyingPrefabNames;

        // Extend the native wave catalogue with every prefab used by the
        // Eternal Trial enemy sets, and record which of them fly.
        private static void BuildEnemyCatalogue(EnemySpawner spawner)
        {
            // Both collections are cleared so that a repeated build starts from an empty
            // catalogue.
            enemyPrefabs.Clear();
            flyingPrefabNames.Clear();
            // Where(p => p) uses Unity's object truth test to drop null or destroyed prefab
            // references. When two prefabs share a name, the first one enumerated is kept.
            foreach (GameObject prefab in spawner.waves.SelectMany(w => w.spawns).Select(s => s.enemyPrefab).Where(p => p))
                if (!enemyPrefabs.ContainsKey(prefab.name))
                    enemyPrefabs.Add(prefab.name, prefab);
            // FindObjectsOfTypeAll also returns loaded assets that are not in any scene. Sorting
            // the sets by name makes the first-wins choice below independent of the order Unity
            // returns them in.
            foreach (EternalTrialEnemySet set in Resources.FindObjectsOfTypeAll<EternalTrialEnemySet>()
                .Where(s => s && s.enemies != null).OrderBy(s => s.name, StringComparer.Ordinal))
                foreach (EternalTrialEnemy trialEnemy in set.enemies.Where(e => e != null && e.enemyPrefab))
                {
                    GameObject prefab = trialEnemy.enemyPrefab;
                    if (!enemyPrefabs.ContainsKey(prefab.name))
                        enemyPrefabs.Add(prefab.name, prefab);
                    // A prefab counts as flying if the trial lists it in the Air group, or if any
                    // child TaggedObject, active or not, carries the Flying tag. Prefabs that
                    // appear only in native waves are never marked flying here.
                    bool usesAir = trialEnemy.group == EternalTrialEnemy.EGroup.Air
                        || prefab.GetComponentsInChildren<TaggedObject>(true).Any(t => t.Tags.Contains(TagManager.ETag.Flying));
                    if (usesAir)
                        flyingPrefabNames.Add(prefab.name);
                }
            // The build is aborted unless both named prefabs are catalogued and marked flying.
            foreach (string name in new[] { "E Flyer", "E Flying Wizzard" })
                if (!enemyPrefabs.ContainsKey(name) || !flyingPrefabNames.Contains(name))
                    throw new InvalidOperationException("Required native flying catalogue entry is unavailable: " + name);
            Plugin.Instance.Log("Native enemy catalogue: " + enemyPrefabs.Count + " prefabs; Air=" + string.Join(", ", flyingPrefabNames.OrderBy(k => k, StringComparer.Ordinal)));
        }

        /// <summary>
        /// Creates a named parent at the map point, turned to face inward, with two children 2
        /// units to either side along its local x axis. For inward (0, −1), local x points to world
        /// −x, so the endpoints straddle the approach at x ± 2.
        /// </summary>
        private static Transform SpawnLine(string name, Vector2 position, Vector2 inward)
        {
            GameObject line = new GameObject(name);
            line.transform.SetParent(Root.transform, false);
            line.transform.position = new Vector3(position.x, 0f, position.y);
            line.transform.rotation = Quaternion.LookRotation(new Vector3(inward.x, 0f, inward.y));
            foreach (float offset in new[] { -2f, 2f })
            {
                GameObject child = new GameObject("Spawn endpoint");
                child.transform.SetParent(line.transform, false);
                child.transform.localPosition = new Vector3(offset, 0f, 0f);
            }
            return line.transform;
        }

        internal static bool Contains(Vector2 p) { return MapTopology.Contains(Boundary, p); }
        internal static float DistanceToBoundary(Vector2 p) { return MapTopology.DistanceToBoundary(Boundary, p); }
        /// <summary>
        /// Returns the signed clearance from the nearest road edge: the distance to a smoothed
        /// centerline minus that road's half-width, negative on a road. A point 5 units from the
        /// main road (half-width 1.6) gets 3.4. Returns positive infinity before any road is
        /// recorded.
        /// </summary>
        internal static float RoadClearance(Vector2 p)
        {
            return roadClearances.Select(r => PathDistance(p, r.Points) - r.Radius).DefaultIfEmpty(float.PositiveInfinity).Min();
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c in the plane: positive when c lies left of
        /// a→b, negative when right, zero when collinear.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>
        /// Built from the basin triangulation and the exterior ridge vertices, so CreateTerrain
        /// must already have run. 32-bit indices allow more than 65535 vertices.
        /// </summary>
        private static Mesh AirMesh()
        {
            (Vector3[] vertices, int[] triangles) = MapTopology.ElevatedSurface(Boundary, basinTriangles, mountainVertices, 5f);
            Mesh result = new Mesh { name = "Ixlaza independent ridge Air navigation", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, triangles = triangles };
            result.RecalculateNormals();
            result.RecalculateBounds();
            // In Lab mode only, the surface is also logged and written as JSON to air-surface.json
            // under the data root, overwriting any earlier file.
            if (Plugin.Lab)
            {
                string diagnostics = MapTopology.SurfaceDiagnostics(vertices, triangles);
                Plugin.Instance.Log("Air source topology: " + diagnostics);
                StringBuilder exported = new StringBuilder("{\"diagnostics\":\"").Append(diagnostics).Append("\",\"vertices\":[");
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (i > 0) exported.Append(',');
                    Vector3 vertex = vertices[i];
                    // The "R" format with the invariant culture writes round-trippable numbers
                    // with '.' decimals, so the JSON stays valid under any locale.
                    exported.Append('[').Append(vertex.x.ToString("R", CultureInfo.InvariantCulture))
                        .Append(',').Append(vertex.y.ToString("R", CultureInfo.InvariantCulture))
                        .Append(',').Append(vertex.z.ToString("R", CultureInfo.InvariantCulture)).Append(']');
                }
                exported.Append("],\"triangles\":[").Append(string.Join(",", triangles)).Append("]}");
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "air-surface.json"), exported.ToString());
            }
            return result;
        }

        /// <summary>
        /// Relies on the shared basinTriangles, so Build must triangulate Boundary first. height
        /// sets the y of every vertex.
        /// </summary>
        private static Mesh PolygonMesh(float height)
        {
            Mesh mesh = new Mesh { name = "Ixlaza walkable basin", vertices = Boundary.Select(p => new Vector3(p.x, height, p.y)).ToArray() };
            // World-plane UVs at scale 0.015, the same scale as the ridge terrain and meadow
            // clearings, so textures line up across these meshes.
            mesh.uv = Boundary.Select(p => p * 0.015f).ToArray();
            mesh.triangles = basinTriangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
