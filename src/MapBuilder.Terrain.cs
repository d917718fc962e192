/*
 * Builds a mountain-pass map inside the native scene and then hands off to building layout,
 * navigation and waves. Build takes materials and the ground layer from the native terrain and
 * creates the Root that parents every generated object. It then triangulates the basin Boundary,
 * generates ridge terrain, a cliff skirt and roads, and disables the native borders. Exterior
 * meshes come from clipping grid or skirt triangles against the basin triangulation, so they never
 * cover the walkable polygon. Scenery uses one fixed-seed random sequence and rejects spots by
 * boundary distance, recorded road clearances and building positions, so roads and layout must
 * exist before DressTerrain. Small meshes are tracked in resources and merged per 64-unit cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixlaza
{
    internal static partial class MapBuilder
    {
        /// <summary>
        /// An immutable copy of one territory's name, center and radius from MapLayout.Territories.
        /// </summary>
        internal readonly struct Outpost
        {
            internal readonly string Name;
            internal readonly Vector2 Position;
            internal readonly float Radius;
            internal Outpost(string name, Vector2 position, float radius)
            {
                Name = name;
                Position = position;
                Radius = radius;
            }
        }

        /// <summary>
        /// Parent of every generated object and host of the MapMeshResources component; Slots
        /// filters building slots by its scene.
        /// </summary>
        internal static GameObject Root;
        internal static Transform WestSpawn;
        internal static Transform EastSpawn;
        private static Material grass;
        private static Material rock;
        private static Material road;
        /// <summary>
        /// The native Ground object's layer, applied to the new terrain, road and scenery meshes,
        /// cliff colliders and trunk obstacles.
        /// </summary>
        private static int groundLayer;

        // The walkable basin polygon; the outside terrain is clipped against its triangulation.
        internal static readonly Vector2[] Boundary = MapLayout.BuildBoundary();
        internal static readonly Outpost[] Outposts = MapLayout.Territories.Select(t => new Outpost(t.Name, t.Center, t.Radius)).ToArray();
        /// <summary>
        /// These read Boundary during static initialization. They work only because Boundary is
        /// declared above them in the same file, where C# runs initializers in textual order.
        /// </summary>
        internal static readonly Vector2 BoundsMin = new Vector2(Boundary.Min(p => p.x), Boundary.Min(p => p.y));
        internal static readonly Vector2 BoundsMax = new Vector2(Boundary.Max(p => p.x), Boundary.Max(p => p.y));
        internal static readonly Vector2 KeepPosition = MapLayout.Keep;
        internal static readonly Vector2[] GateCenters = MapLayout.Gates;
        /// <summary>
        /// Control points only; CreateRoad smooths them and lays a road 3.2 wide.
        /// </summary>
        internal static readonly Vector2[] MainRoad = new[] { new Vector2(-56f, 6f), new Vector2(-43f, 6f), new Vector2(-30f, 1f), new Vector2(-19f, -2f),
            new Vector2(0f, -10f), new Vector2(18f, -4f), new Vector2(36f, 9f), new Vector2(49f, 14f), new Vector2(60f, 14f) };
        /// <summary>
        /// Filled by Move in layout order; this includes the two gates as well as every placed
        /// building.
        /// </summary>
        internal static readonly List<BuildSlot> KeptBuildings = new List<BuildSlot>();
        internal static readonly List<BuildSlot> KeptGates = new List<BuildSlot>();
        /// <summary>
        /// Slots instantiated by Arrange when the authored layout needs more sites than the scene
        /// has; each has an entry in cloneTemplates.
        /// </summary>
        internal static readonly List<BuildSlot> ClonedBuildings = new List<BuildSlot>();

        /// <summary>
        /// Two branches start at the main road's (0, −10) point, and the third joins (−5, −27) and
        /// (10, −26), which are points on those two branches. All side roads are 1.8 wide.
        /// </summary>
        private static readonly Vector2[][] SideRoads = new[] {
            new[] { new Vector2(0f, -10f), new Vector2(-5f, -27f), new Vector2(-17f, -39f), new Vector2(-22f, -55f) },
            new[] { new Vector2(0f, -10f), new Vector2(10f, -26f), new Vector2(17f, -34f), new Vector2(15f, -45f), new Vector2(0f, -50f) },
            new[] { new Vector2(-5f, -27f), new Vector2(10f, -26f) },
            new[] { new Vector2(-19f, -2f), new Vector2(-24f, 17f), new Vector2(-18f, 20f) },
            new[] { new Vector2(23f, 0f), new Vector2(27f, 20f), new Vector2(20f, 25f) } };
        private static readonly Dictionary<string, Transform> routeSpawns = new Dictionary<string, Transform>(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> enemyPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> flyingPrefabNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One entry per road: its smoothed centerline and half-width. It is cleared in Build
        /// before roads are created, and read by SceneryClear, RoadClearance and landmark
        /// placement.
        /// </summary>
        private static readonly List<(Vector2[] Points, float Radius)> roadClearances = new List<(Vector2[] Points, float Radius)>();
        /// <summary>
        /// Maps each clone to the native slot it was instantiated from, for CloneTemplate and for
        /// the re-validation in BuildingDiagnostics.
        /// </summary>
        private static readonly Dictionary<BuildSlot, BuildSlot> cloneTemplates = new Dictionary<BuildSlot, BuildSlot>();
        private static MapMeshResources resources;
        /// <summary>
        /// Index triplets into Boundary. The clipping in SplitPolygon treats a point as inside a
        /// triangle only when its corners run clockwise in x/z.
        /// </summary>
        private static int[] basinTriangles;
        /// <summary>
        /// Spatial index over basinTriangles used by AppendExteriorTriangle to find the basin
        /// triangles near a candidate triangle.
        /// </summary>
        private static MapTopology.TriangleLookup basinLookup;
        /// <summary>
        /// The clipped ridge vertices, kept after CreateTerrain so AirMesh can build on the same
        /// exterior surface.
        /// </summary>
        private static Vector3[] mountainVertices;
        internal static List<Wave> AuthoredWaves;

        internal static int InteriorTreeCount { get; private set; }
        internal static int ExteriorTreeCount { get; private set; }
        internal static int TerritorySceneryCount { get; private set; }

        /// <summary>
        /// Runs the whole map build in order; each stage depends on state set by the earlier ones.
        /// Any thrown exception stops the build partway, with the native terrain possibly already
        /// hidden.
        /// </summary>
        internal static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            // The existing flat-map terrain provides the exact native ground
            // and road shaders.
            GameObject original = scene.GetRootGameObjects().First(o => o.name == "Nordfels Terrain");
            GameObject originalGround = original.transform.Find("Ground").gameObject;
            grass = originalGround.GetComponent<MeshRenderer>().sharedMaterial;
            groundLayer = originalGround.layer;
            rock = original.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name.StartsWith("Rock A", StringComparison.Ordinal)).sharedMaterial;
            // The road material lives in a private field of the colour manager and is read by
            // reflection.
            road = (Material)AccessTools.Field(typeof(ColorAndLightManager), "roadMaterial").GetValue(ColorAndLightManager.Instance);

            Root = new GameObject("Ixlaza - mountain pass");
            // Moving Root into the map scene means generated objects and clones share the scene
            // that Slots and ValidateBuildingLayout compare against.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(Root, scene);
            resources = Root.AddComponent<MapMeshResources>();
            // Triangulation and its lookup must exist before CreateTerrain and CreateCliffFoot,
            // which clip against them, and before the meshes built by PolygonMesh.
            basinTriangles = MapTopology.Triangulate(Boundary);
            basinLookup = new MapTopology.TriangleLookup(Boundary, basinTriangles);
            // Lights are reparented with their world pose before the native terrain is
            // deactivated, so they stay lit.
            foreach (Light light in original.GetComponentsInChildren<Light>(true)) light.transform.SetParent(Root.transform, true);
            CreateTerrain();
            CreateCliffFoot();
            // Cleared before roads are created because CreateRoad appends.
            roadClearances.Clear();
            CreateRoad(MainRoad, 3.2f);
            foreach (Vector2[] road in SideRoads) CreateRoad(road, 1.8f);
            foreach (MapLayout.Route route in MapLayout.Routes) CreateRoad(route.Points, 3.2f);
            original.SetActive(false);
            // The native scene also carries invisible edge blockers; only the
            // new frontier should bound the map.
            foreach (GameObject item in scene.GetRootGameObjects())
                if (item.name.Contains("Invisible Walls") || item.name.Contains("Flyer Surfaces"))
                    item.SetActive(false);
            // The true argument includes inactive borders, so none of them can be re-enabled with
            // its parent later.
            foreach (LevelBorder border in UnityEngine.Object.FindObjectsOfType<LevelBorder>(true))
                border.gameObject.SetActive(false);
            // LayoutBuildings must come before validation, scenery and gate defence, which all
            // read KeptBuildings or KeptGates. BuildNavigation comes after DressTerrain so the
            // trunk cuts already exist.
            LayoutBuildings();
            CampaignResume.AssignSiteIdentities();
            BuildingRuntime.Install(Root, KeptBuildings);
            ValidateBuildingLayout();
            ExtendedUpgrades.Install(KeptBuildings);
            DressTerrain();
            GateDefense.Install(Root, KeptGates, Boundary, rock, groundLayer);
            BuildNavigation();
            BuildWaves();
            // The negated signed area of Boundary is logged as the frontier area.
            Plugin.Instance.Log("Mountain frontier: " + (-MapTopology.SignedArea(Boundary)).ToString("F1") + " square units, " + MapLayout.Routes.Length
                + " winding ground routes, " + Outposts.Length + " territories, " + KeptBuildings.Count + " building sites, and " + CampaignBalance.NightCount + " authored nights.");
        }

        /// <summary>
        /// Builds the exterior ridge as an 8-unit grid clipped to lie outside the basin, then adds
        /// the walkable meadow and one wall collider per boundary edge.
        /// </summary>
        private static void CreateTerrain()
        {
            // The grid reaches 96 units past the basin bounds and is snapped outward to multiples
            // of 8. For BoundsMin.x = −60: (−156 / 8) = −19.5, floored to −20, gives a left edge
            // of −160.
            int left = Mathf.FloorToInt((BoundsMin.x - 96f) / 8f) * 8;
            int right = Mathf.CeilToInt((BoundsMax.x + 96f) / 8f) * 8;
            int bottom = Mathf.FloorToInt((BoundsMin.y - 96f) / 8f) * 8;
            int top = Mathf.CeilToInt((BoundsMax.y + 96f) / 8f) * 8;
            // Counts grid points, not cells. From −160 to 160 that is 320 / 8 + 1 = 41 columns.
            int columns = (right - left) / 8 + 1, rows = (top - bottom) / 8 + 1;
            Vector3[] vertices = new Vector3[columns * rows];
            List<int> triangles = new List<int>();
            for (int z = 0; z < rows; z++) for (int x = 0; x < columns; x++)
            {
                float px = left + x * 8f, pz = bottom + z * 8f;
                vertices[z * columns + x] = new Vector3(px, 0f, pz);
                if (x < columns - 1 && z < rows - 1)
                {
                    int start = z * columns + x;
                    // Two triangles per cell, from the lower-left corner index; the last row and
                    // column only contribute vertices.
                    triangles.AddRange(new[] { start, start + columns, start + 1, start + 1, start + columns, start + columns + 1 });
                }
            }
            // Clip each terrain triangle to the exterior of the basin.
            List<Vector3> exteriorVertices = new List<Vector3>();
            for (int i = 0; i < triangles.Count; i += 3)
                AppendExteriorTriangle(exteriorVertices, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]], true);
            Mesh mountain = new Mesh { name = "Ixlaza mountain terrain", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            Vector3[] outsideVertices = exteriorVertices.ToArray();
            mountainVertices = outsideVertices;
            mountain.vertices = outsideVertices;
            // The rock texture uses world-plane UVs, so all material submeshes
            // share one continuous coordinate space.
            mountain.uv = outsideVertices.Select(p => new Vector2(p.x, p.z) * 0.015f).ToArray();
            mountain.RecalculateBounds();
            List<int> dark = new List<int>(), lit = new List<int>();
            // The clipped mesh has three unshared vertices per triangle, so stepping by 3 visits
            // triangles. A triangle with corner heights 8, 12 and 14 averages 11.3 and goes to
            // submesh 1.
            for (int i = 0; i < mountain.vertexCount; i += 3)
            {
                float height = (outsideVertices[i].y + outsideVertices[i + 1].y + outsideVertices[i + 2].y) / 3f;
                (height > 10f ? lit : dark).AddRange(new[] { i, i + 1, i + 2 });
            }
            // Low slopes use the native high-ground material, high ridges the rock.
            mountain.subMeshCount = 2;
            mountain.SetTriangles(dark, 0);
            mountain.SetTriangles(lit, 1);
            // Normals are computed on unshared vertices, so every facet is flat-shaded.
            mountain.RecalculateNormals();
            GameObject terrainObject = MakeMesh("Granite ridges", mountain, rock, false);
            Material groundHigh = (Material)AccessTools.Field(typeof(ColorAndLightManager), "groundHigh").GetValue(ColorAndLightManager.Instance);
            // Replaces the single material set by MakeMesh with one per submesh, in the order of
            // the submesh indices.
            terrainObject.GetComponent<MeshRenderer>().sharedMaterials = new[] { groundHigh, rock };

            Mesh meadow = PolygonMesh(0f);
            // The walkable band is one triangle-faithful mesh with its real collider.
            MakeMesh("Meadow basin", meadow, grass, true);

            for (int i = 0; i < Boundary.Length; i++)
            {
                // The modulo closes the loop, so the last edge runs from the final point back to
                // the first.
                Vector2 a = Boundary[i], b = Boundary[(i + 1) % Boundary.Length];
                Vector2 span = b - a;
                GameObject cliff = new GameObject("Cliff boundary");
                cliff.transform.SetParent(Root.transform);
                // Centered at y 6, so the 12-unit-high box spans ground level to 12.
                cliff.transform.position = new Vector3((a.x + b.x) / 2f, 6f, (a.y + b.y) / 2f);
                // Unity's positive yaw turns +x toward −z, so the angle is negated to align local
                // x with the edge. An edge along +z gives Atan2(1, 0) = 90°, a yaw of −90°, and
                // local x maps to +z.
                cliff.transform.rotation = Quaternion.Euler(0f, -Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg, 0f);
                cliff.layer = groundLayer;
                // Each boundary edge gets an invisible collider wall.
                cliff.AddComponent<BoxCollider>().size = new Vector3(span.magnitude, 12f, 0.4f);
            }
        }

        /// <summary>
        /// Registers the mesh with resources, parents the object to Root on the ground layer, and
        /// adds a MeshCollider on the same mesh only when asked.
        /// </summary>
        private static GameObject MakeMesh(string name, Mesh mesh, Material material, bool collider)
        {
            resources.Track(mesh);
            GameObject result = new GameObject(name);
            result.transform.SetParent(Root.transform);
            result.layer = groundLayer;
            result.AddComponent<MeshFilter>().sharedMesh = mesh;
            result.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (collider) result.AddComponent<MeshCollider>().sharedMesh = mesh;
            return result;
        }

        private static void CreateCliffFoot()
        {
            // The mountain skirt must follow the same concave/deep-inlet
            // polygon as the walkable basin. A rectangular bounding skirt
            // would paint its own granite over a reachable notch.
            List<Vector3> vertices = new List<Vector3>();
            List<int> skirtTriangles = new List<int>();
            for (int i = 0; i < Boundary.Length; i++)
            {
                Vector2 point = Boundary[i];
                // previous and next are the unit directions of the edges entering and leaving this
                // corner.
                Vector2 previous = (point - Boundary[(i + Boundary.Length - 1) % Boundary.Length]).normalized;
                Vector2 next = (Boundary[(i + 1) % Boundary.Length] - point).normalized;
                // The left-hand normal of their sum, that is, the corner bisector. For a clockwise
                // boundary it points away from the basin. At a corner where the edges reverse, the
                // sum is zero and normalizes to zero, so the outer vertex falls on the boundary
                // point.
                Vector2 outward = new Vector2(-previous.y - next.y, previous.x + next.x).normalized;
                vertices.Add(new Vector3(point.x, 0f, point.y));
                // The outer vertex lies 5 units out, at a height of about 6 to 8 from Perlin
                // noise.
                vertices.Add(new Vector3(point.x + outward.x * 5f, 6f + Mathf.PerlinNoise(point.x * 0.07f + 80f, point.y * 0.07f + 40f) * 2f, point.y + outward.y * 5f));
            }
            for (int i = 0; i < Boundary.Length; i++)
            {
                // Vertices come in pairs: even indices sit on the boundary at y 0, odd indices are
                // their outer partners. The modulo wraps the last quad to corner 0.
                int lower = i * 2, upper = ((i + 1) % Boundary.Length) * 2;
                int lowerOutside = lower + 1;
                int upperOutside = upper + 1;
                skirtTriangles.AddRange(new[] { lower, lowerOutside, upper, upper, lowerOutside, upperOutside });
            }
            List<Vector3> all = new List<Vector3>();
            for (int i = 0; i < skirtTriangles.Count; i += 3)
                AppendExteriorTriangle(all, vertices[skirtTriangles[i]], vertices[skirtTriangles[i + 1]], vertices[skirtTriangles[i + 2]], false);
            Mesh foot = new Mesh { name = "Granite foot matching the walkable boundary" };
            foot.SetVertices(all);
            // The clipped output is a plain triangle list, so indices run 0, 1, 2 and so on. The
            // mesh keeps the default 16-bit index format, so the skirt must stay below 65536
            // vertices.
            foot.SetTriangles(Enumerable.Range(0, all.Count).ToArray(), 0);
            foot.RecalculateNormals();
            foot.RecalculateBounds();
            MakeMesh("Granite cliff foot", foot, rock, false);
        }

        /// <summary>
        /// Appends the part of triangle a, b, c that lies outside every basin triangle, as flat
        /// triangles written three vertices at a time. Each nearby basin triangle splits the
        /// remaining pieces along its three edges. Parts outside an edge are kept, and the part
        /// inside all three is dropped.
        /// </summary>
        private static void AppendExteriorTriangle(List<Vector3> output, Vector3 a, Vector3 b, Vector3 c, bool ridge)
        {
            List<List<Vector3>> pieces = new List<List<Vector3>> { new List<Vector3> { a, b, c } };
            float minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float minZ = Mathf.Min(a.z, Mathf.Min(b.z, c.z)), maxZ = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
            // The lookup may return candidates whose boxes do not overlap; the exact box test
            // below skips them.
            foreach (int basinTriangle in basinLookup.Query(minX, minZ, maxX, maxZ))
            {
                // Nothing is left to clip once the whole triangle has fallen inside the basin.
                if (pieces.Count == 0) break;
                Vector2 e0 = Boundary[basinTriangles[basinTriangle]], e1 = Boundary[basinTriangles[basinTriangle + 1]], e2 = Boundary[basinTriangles[basinTriangle + 2]];
                if (maxX < Mathf.Min(e0.x, Mathf.Min(e1.x, e2.x)) || minX > Mathf.Max(e0.x, Mathf.Max(e1.x, e2.x))
                    || maxZ < Mathf.Min(e0.y, Mathf.Min(e1.y, e2.y)) || minZ > Mathf.Max(e0.y, Mathf.Max(e1.y, e2.y))) continue;
                List<List<Vector3>> remaining = new List<List<Vector3>>();
                foreach (List<Vector3> polygon in pieces)
                {
                    List<Vector3> current = polygon;
                    Vector2[] corners = { e0, e1, e2 };
                    // Stops early when the inside remainder has shrunk below a polygon; whatever
                    // is still inside after three edges is discarded.
                    for (int side = 0; side < 3 && current.Count >= 3; side++)
                    {
                        SplitPolygon(current, corners[side], corners[(side + 1) % 3], out List<Vector3> inside, out List<Vector3> outside);
                        if (outside.Count >= 3) remaining.Add(outside);
                        current = inside;
                    }
                }
                pieces = remaining;
            }
            // Half-plane clipping keeps each piece convex, so a fan from its first corner
            // triangulates it.
            foreach (List<Vector3> polygon in pieces)
                for (int i = 1; i < polygon.Count - 1; i++)
                {
                    Vector3 v0 = polygon[0], v1 = polygon[i], v2 = polygon[i + 1];
                    // Slivers with near-zero area in x/z, produced by splits along shared edges,
                    // are skipped.
                    if (Mathf.Abs(Cross(new Vector2(v0.x, v0.z), new Vector2(v1.x, v1.z), new Vector2(v2.x, v2.z))) < 0.0001f) continue;
                    foreach (Vector3 corner in new[] { v0, v1, v2 })
                    {
                        Vector3 point = corner;
                        float distance = DistanceToBoundary(new Vector2(point.x, point.z));
                        // RidgeHeight is 0 at distance 0, so ridge vertices on the seam meet the
                        // meadow exactly.
                        if (ridge) point.y = RidgeHeight(point.x, point.z, distance);
                        // The basin seam has the same height as the native flat band.
                        else if (distance < 0.001f) point.y = 0f;
                        output.Add(point);
                    }
                }
        }

        /// <summary>
        /// Splits a polygon by the line a→b. Points with Cross ≤ 0 (right of the line) go to
        /// inside, points with Cross ≥ 0 go to outside, and points on the line go to both. Each
        /// crossing edge contributes its intersection to both lists.
        /// </summary>
        private static void SplitPolygon(List<Vector3> polygon, Vector2 a, Vector2 b, out List<Vector3> inside, out List<Vector3> outside)
        {
            inside = new List<Vector3>();
            outside = new List<Vector3>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3 current = polygon[i], next = polygon[(i + 1) % polygon.Count];
                float currentSide = Cross(a, b, new Vector2(current.x, current.z));
                float nextSide = Cross(a, b, new Vector2(next.x, next.z));
                if (currentSide <= 0f) inside.Add(current);
                if (currentSide >= 0f) outside.Add(current);
                if ((currentSide < 0f && nextSide > 0f) || (currentSide > 0f && nextSide < 0f))
                {
                    // With current at −2 and next at 6, the crossing lies at −2 / (−2 − 6) = 0.25
                    // along the edge. The Vector3 lerp also interpolates the height.
                    Vector3 intersection = Vector3.LerpUnclamped(current, next, currentSide / (currentSide - nextSide));
                    inside.Add(intersection);
                    outside.Add(intersection);
                }
            }
        }

        /// <summary>
        /// Records the smoothed centerline and half-width in roadClearances, then builds a strip
        /// mesh with one left and one right vertex per smoothed point.
        /// </summary>
        private static void CreateRoad(Vector2[] points, float width)
        {
            // Roads follow a smoothed spline through their control points.
            points = MapTopology.Smooth(points, 6);
            roadClearances.Add((points, width / 2f));
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            for (int i = 0; i < points.Length; i++)
            {
                // A central difference, clamped at the ends to a one-sided difference, so each
                // cross-section is perpendicular to the local road direction.
                Vector2 direction = points[Math.Min(i + 1, points.Length - 1)] - points[Math.Max(i - 1, 0)];
                Vector2 edge = new Vector2(-direction.y, direction.x).normalized * width / 2f;
                Vector2 left = points[i] + edge, right = points[i] - edge;
                // Lifted to 0.035 so the road sits just above the meadow at height 0.
                vertices.Add(new Vector3(left.x, 0.035f, left.y));
                vertices.Add(new Vector3(right.x, 0.035f, right.y));
                uvs.Add(left * 0.04f); uvs.Add(right * 0.04f);
                if (i > 0)
                {
                    int b = i * 2;
                    // Vertex 2i is the left side and 2i + 1 the right side of point i; each step
                    // joins the previous pair to this pair with two triangles.
                    triangles.AddRange(new[] { b - 2, b, b - 1, b - 1, b, b + 1 });
                }
            }
            Mesh mesh = new Mesh { name = "Pass road" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
            MakeMesh("Pass road", mesh, road, false);
        }

        /// <summary>
        /// Scatters exterior pines and rock, fixed summits, interior groves with blocking trunks,
        /// scree and clearings, then territory landmarks, and merges them per material. All
        /// randomness comes from one generator.
        /// </summary>
        private static void DressTerrain()
        {
            // The fixed seed reproduces the same scenery on every build only while the number and
            // order of rng calls stay the same; any added call shifts everything after it.
            var rng = new System.Random(417);
            Material foliage = (Material)AccessTools.Field(typeof(ColorAndLightManager), "treeMaterial").GetValue(ColorAndLightManager.Instance);
            Material patches = (Material)AccessTools.Field(typeof(ColorAndLightManager), "groundPatches").GetValue(ColorAndLightManager.Instance);
            Material earth = (Material)AccessTools.Field(typeof(ColorAndLightManager), "earthMaterial").GetValue(ColorAndLightManager.Instance);
            var pines = new List<CombineInstance>();
            var trunks = new List<CombineInstance>();
            var peaks = new List<CombineInstance>();
            var scree = new List<CombineInstance>();
            var patchParts = new List<CombineInstance>();
            InteriorTreeCount = 0;
            ExteriorTreeCount = 0;
            // Of 2600 samples in the bounds widened by 40, only points outside the basin and 4 to
            // 34 units from its boundary are kept.
            for (int i = 0; i < 2600; i++)
            {
                Vector2 point = new Vector2(Mathf.Lerp(BoundsMin.x - 40f, BoundsMax.x + 40f, (float)rng.NextDouble()),
                    Mathf.Lerp(BoundsMin.y - 40f, BoundsMax.y + 40f, (float)rng.NextDouble()));
                float boundaryDistance = DistanceToBoundary(point);
                if (Contains(point) || boundaryDistance < 4f || boundaryDistance > 34f) continue;
                // About every fifth exterior massif is a rugged rock shoulder.
                bool pine = i % 5 != 0 && Mathf.PerlinNoise(point.x * 0.035f + 52f, point.y * 0.035f + 16f) > 0.32f;
                float radius = pine ? 1.4f + (float)rng.NextDouble() * 1.2f : 1.8f + (float)rng.NextDouble() * 3f;
                // 1.17 is the largest jitter FacetedForm applies to an outcrop radius (0.82 +
                // 0.35), so even its widest vertex stays 0.6 short of the basin. At distance 4 the
                // cap is 3.4 / 1.17 ≈ 2.9.
                radius = Mathf.Min(radius, (boundaryDistance - 0.6f) / 1.17f);
                float height = pine ? 6f + (float)rng.NextDouble() * 5f : 2.5f + (float)rng.NextDouble() * 4f;
                Mesh mesh = pine ? PineMesh(radius, height) : FacetedForm(radius, height, false, rng);
                // Sunk 0.7 below the ridge height at the center so the base sits into the slope.
                Vector3 position = new Vector3(point.x, RidgeHeight(point.x, point.y, boundaryDistance) - 0.7f, point.y);
                (pine ? pines : peaks).Add(new CombineInstance { mesh = mesh, transform = Matrix4x4.TRS(position,
                    Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), Vector3.one) });
                if (pine) ExteriorTreeCount++;
            }
            // Dedicated irregular peaks around the frontier.
            foreach (Vector2 point in new[] { new Vector2(-74f, 45f), new Vector2(-60f, 91f), new Vector2(-5f, 88f), new Vector2(71f, 90f), new Vector2(92f, 48f),
                new Vector2(71f, -50f), new Vector2(37f, -101f), new Vector2(-23f, -108f), new Vector2(-76f, -69f), new Vector2(-145f, 69f), new Vector2(-172f, 72f),
                new Vector2(-190f, -34f), new Vector2(-98f, -22f), new Vector2(-153f, -50f), new Vector2(-84f, 77f), new Vector2(147f, 77f), new Vector2(174f, 80f),
                new Vector2(192f, -26f), new Vector2(100f, -14f), new Vector2(155f, -42f), new Vector2(86f, 85f), new Vector2(-231f, 94f), new Vector2(233f, 102f),
                new Vector2(-210f, -123f), new Vector2(212f, -115f) })
            {
                // Summits need 8 units of clearance, and their jittered radius stops 2 units short
                // of the basin. At distance 20 the cap is 18 / 1.17 ≈ 15.4, against a random 14 to
                // 19.
                float boundaryDistance = DistanceToBoundary(point);
                if (Contains(point) || boundaryDistance < 8f) continue;
                float radius = Mathf.Min((boundaryDistance - 2f) / 1.17f, 14f + (float)rng.NextDouble() * 5f);
                peaks.Add(new CombineInstance { mesh = FacetedForm(radius, 8f, false, rng), transform = Matrix4x4.TRS(
                    new Vector3(point.x, RidgeHeight(point.x, point.y, boundaryDistance) - 4f, point.y),
                    Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), Vector3.one) });
            }
            // Small pine groves inside the basin, each tree with a blocking trunk.
            foreach (Vector2 anchor in new[] { new Vector2(-39f, -38f), new Vector2(30f, -54f), new Vector2(-13f, 32f), new Vector2(8f, 30f) })
                for (int i = 0; i < 4; i++)
                {
                    // Four trees per anchor, 90° apart and offset by 0.3 rad, alternating 3.4 and
                    // 2.5 units from the anchor.
                    float angle = i * Mathf.PI * 2f / 4f + 0.3f;
                    Vector2 point = anchor + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? 3.4f : 2.5f);
                    if (!Contains(point) || DistanceToBoundary(point) < 4f || !SceneryClear(point, 2.5f)) continue;
                    float height = 5.2f + (float)rng.NextDouble() * 1.8f;
                    pines.Add(new CombineInstance { mesh = PineMesh(1.4f + (float)rng.NextDouble() * 0.3f, height), transform = Matrix4x4.TRS(
                        new Vector3(point.x, 0.9f, point.y), Quaternion.Euler(0f, i * 57f, 0f), Vector3.one) });
                    // The trunk uses an outcrop form, so it draws from rng like the other
                    // outcrops.
                    trunks.Add(new CombineInstance { mesh = FacetedForm(0.4f, 3f, false, rng), transform = Matrix4x4.Translate(new Vector3(point.x, 0f, point.y)) });
                    // Adds the collider and navmesh cut that make this tree block units.
                    PineTrunkObstacle(point);
                    InteriorTreeCount++;
                }
            // Low scree and meadow clearings scattered inside the basin.
            for (int i = 0; i < 1400; i++)
            {
                Vector2 point = new Vector2(Mathf.Lerp(BoundsMin.x, BoundsMax.x, (float)rng.NextDouble()),
                    Mathf.Lerp(BoundsMin.y, BoundsMax.y, (float)rng.NextDouble()));
                if (!Contains(point) || DistanceToBoundary(point) < 2f || !SceneryClear(point, 2f)) continue;
                if (i % 3 == 0)
                {
                    float width = 0.3f + (float)rng.NextDouble() * 0.6f;
                    scree.Add(new CombineInstance { mesh = FacetedForm(width, 0.12f + (float)rng.NextDouble() * 0.22f, false, rng),
                        transform = Matrix4x4.TRS(new Vector3(point.x, 0f, point.y), Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), Vector3.one) });
                    continue;
                }
                float clearingRadius = 0.8f + (float)rng.NextDouble() * 1.6f;
                // A shore band keeps every clearing inside the basin.
                if (DistanceToBoundary(point) > clearingRadius + 1f) patchParts.Add(new CombineInstance { mesh = GroundPatch(point, clearingRadius, 0.012f, rng), transform = Matrix4x4.identity });
            }

            // Outpost clearings sit at 0.018, above the 0.012 meadow clearings, so an overlap
            // shows the outpost patch.
            foreach (Outpost outpost in Outposts)
                patchParts.Add(new CombineInstance { mesh = GroundPatch(outpost.Position, 4.7f, 0.018f, rng), transform = Matrix4x4.identity });
            // Runs before merging because it draws from the same rng. The earth material is passed
            // in as wood.
            DressTerritories(rng, earth, foliage);
            CombineScenery("Alpine pine groves", pines, foliage);
            CombineScenery("Alpine pine trunks", trunks, earth);
            CombineScenery("Granite shoulders and summits", peaks, rock);
            CombineScenery("Meadow scree", scree, rock);
            CombineScenery("Meadow clearings", patchParts, patches);
            Plugin.Instance.Log("Alpine scenery: " + ExteriorTreeCount + " hillside pines, " + InteriorTreeCount + " navigable woodland trunks, "
                + peaks.Count + " rock shoulders/summits, " + scree.Count + " low scree, " + patchParts.Count + " clearings.");
        }

        /// <summary>
        /// Places one landmark per territory that has a clear spot and builds it from boxes,
        /// planks, pennants and faceted forms grouped by material. Landmarks are renderer-only, and
        /// occupied keeps them and their fences apart.
        /// </summary>
        private static void DressTerritories(System.Random rng, Material wood, Material foliage)
        {
            var parts = new Dictionary<Material, List<CombineInstance>>();
            var occupied = new List<(Vector2 Point, float Radius)>();
            TerritorySceneryCount = 0;
            foreach (MapLayout.Territory territory in MapLayout.Territories)
            {
                // The landmark's clearance radius: 0.7 for farms, 1 for lookouts and 1.45
                // otherwise.
                float clearance = territory.Role == "farm" ? 0.7f : territory.Role == "lookout" ? 1f : 1.45f;
                // Farms choose their preferred offset by which side of x = 0 the territory lies
                // on. Other roles use a fixed offset per role.
                Vector2 preferred = territory.Role == "farm"
                    ? territory.Center.x < 0f ? new Vector2(7.3f, 5.3f) : new Vector2(-2.8f, -8.6f)
                    : territory.Role == "lookout" ? new Vector2(11f, -8f)
                    : territory.Role == "trading" ? new Vector2(0f, -9f) : new Vector2(0f, 14f);
                // A territory with no clear candidate gets no landmark and is not counted.
                if (!TryPlaceLandmark(territory, clearance, preferred, out Vector2 position))
                {
                    Plugin.Instance.Log("No safe scenic landmark position in " + territory.Name);
                    continue;
                }
                TerritorySceneryCount++;
                // A role not listed here still counts as placed and still reserves its spot in
                // occupied, but adds no props.
                switch (territory.Role)
                {
                    case "farm":
                    {
                        Box(position, 0f, Vector3.zero, new Vector3(0f, 1.65f, 0f), 0.09f, wood);
                        Box(position, 0f, new Vector3(-0.5f, 1.12f, 0f), new Vector3(0.5f, 1.12f, 0f), 0.075f, wood);
                        AddCombineInstance(position, 0f, FacetedForm(0.19f, 0.25f, false, rng), new Vector3(0f, 1.35f, 0f),
                            Vector3.one, rock, Quaternion.identity);
                        AddCombineInstance(position, 0f, FacetedForm(0.28f, 0.18f, true, rng), new Vector3(0f, 1.57f, 0f),
                            Vector3.one, road, Quaternion.identity);
                        Pennant(position, 0f, new Vector3(-0.35f, 1.2f, 0f), 0.65f);
                        int planted = 0;
                        // Fields within 14 units of the territory center get fences. The planted
                        // counter is shared, so a territory gets at most four fence sections in
                        // total.
                        foreach (BuildSlot field in KeptBuildings.Where(b => b.buildingName == "Field" && Vector2.Distance(new Vector2(b.transform.position.x, b.transform.position.z), territory.Center) < 14f))
                        {
                            foreach (Vector2 row in new[] { new Vector2(7f, 0f), new Vector2(-7f, 0f), new Vector2(0f, 7f), new Vector2(0f, -7f) })
                            {
                                Vector2 point = new Vector2(field.transform.position.x, field.transform.position.z) + row;
                                // continue rather than break: rejected or surplus rows are
                                // skipped, but the loop keeps going.
                                if (planted >= 4 || !ClearIsolatedLandmark(point, 1.35f)) continue;
                                occupied.Add((point, 1.35f));
                                // Rows east or west of a field turn the fence 90°, so its rails
                                // run along z.
                                float yaw = row.x == 0 ? 0 : 90;
                                foreach (float fencePost in new[] { -1.1f, 1.1f }) Plank(point, yaw, new Vector3(fencePost, 0.45f, 0f), new Vector3(0.13f, 0.9f, 0.13f), wood);
                                foreach (float rail in new[] { 0.35f, 0.7f }) Plank(point, yaw, new Vector3(0f, rail, 0f), new Vector3(2.35f, 0.09f, 0.08f), wood);
                                planted++;
                            }
                        }
                        break;
                    }
                    case "troop staging":
                    {
                        // Eastern staging territories get the plain trading post; western ones get
                        // the timber camp.
                        if (territory.Center.x > 0)
                            TradingPost(position, 0f, false);
                        else
                        {
                            // A timber camp with field beacons.
                            foreach (float tent in new[] { -0.75f, 0.75f }) Box(position, 0f, new Vector3(tent, 0f, 0f), new Vector3(tent, 1.4f, 0f), 0.14f, wood);
                            Box(position, 0f, new Vector3(-0.85f, 1.05f, 0f), new Vector3(0.85f, 1.05f, 0f), 0.12f, wood);
                            foreach (float brazier in new[] { -0.5f, 0f, 0.5f })
                            {
                                Box(position, 0f, new Vector3(brazier, 0.05f, -0.2f), new Vector3(brazier, 1.75f, 0.08f), 0.065f, road);
                                AddCombineInstance(position, 0f, FacetedForm(0.11f, 0.35f, true, rng), new Vector3(brazier, 1.75f, 0.08f), Vector3.one, rock, Quaternion.identity);
                            }
                            Plank(position, 0f, new Vector3(0f, 0.6f, -0.35f), new Vector3(0.6f, 0.8f, 0.1f), foliage);
                        }
                        break;
                    }
                    case "lookout":
                    {
                        // Western lookouts get the stone watchtower; eastern ones get the timber
                        // lookout.
                        if (territory.Center.x < 0)
                        {
                            // A distinctive alpine watchtower.
                            (float radius, float y, float height)[] watchLevels = { (0.6f, 0f, 0.35f), (0.43f, 0.25f, 0.4f), (0.3f, 0.55f, 0.35f) };
                            foreach (var level in watchLevels) AddCombineInstance(position, 0f, FacetedForm(level.radius, level.height, false, rng), new Vector3(0f, level.y, 0f), Vector3.one, rock, Quaternion.identity);
                            Plank(position, 0f, new Vector3(0f, 0.91f, 0f), new Vector3(0.65f, 0.12f, 0.65f), wood);
                            AddCombineInstance(position, 0f, FacetedForm(0.18f, 0.65f, true, rng), new Vector3(0f, 0.96f, 0f), Vector3.one, road, Quaternion.identity);
                            AddCombineInstance(position, 0f, FacetedForm(0.09f, 0.4f, true, rng), new Vector3(0f, 0.96f, 0f), Vector3.one, rock, Quaternion.identity);
                        }
                        else
                        {
                            // A fortified lookout.
                            Box(position, 0f, Vector3.zero, new Vector3(0f, 2.35f, 0f), 0.12f, wood);
                            Box(position, 0f, new Vector3(-0.75f, 1.85f, 0f), new Vector3(0.75f, 1.85f, 0f), 0.1f, wood);
                            foreach (float pole in new[] { -0.6f, 0.6f })
                            {
                                Box(position, 0f, new Vector3(pole, 1.85f, 0f), new Vector3(pole, 1.45f, 0f), 0.045f, wood);
                                Plank(position, 0f, new Vector3(pole, 1.4f, 0f), new Vector3(0.26f, 0.34f, 0.26f), road);
                                Plank(position, 0f, new Vector3(pole, 1.4f, -0.14f), new Vector3(0.17f, 0.2f, 0.025f), rock);
                            }
                            Pennant(position, 0f, new Vector3(0f, 2.25f, 0f), 0.65f);
                        }
                        break;
                    }
                    case "siege hold":
                        // An elevated shelter with a ladder.
                        foreach (float post in new[] { -0.65f, 0.65f }) foreach (float side in new[] { -0.45f, 0.45f })
                                Box(position, 0f, new Vector3(post, 0f, side), new Vector3(post, 2.05f, side), 0.13f, wood);
                        Plank(position, 0f, new Vector3(0f, 1.25f, 0f), new Vector3(1.6f, 0.12f, 1.1f), wood);
                        Box(position, 0f, new Vector3(-0.65f, 0.12f, 0.46f), new Vector3(0.65f, 1.95f, 0.46f), 0.09f, road);
                        foreach (float ladder in new[] { -0.28f, 0.28f }) Box(position, 0f, new Vector3(ladder, 0.05f, -0.8f), new Vector3(ladder, 1.55f, -0.48f), 0.07f, road);
                        for (int rung = 1; rung <= 4; rung++) Box(position, 0f, new Vector3(-0.28f, rung * 0.3f, -0.8f + rung * 0.064f), new Vector3(0.28f, rung * 0.3f, -0.8f + rung * 0.064f), 0.055f, road);
                        Pennant(position, 0f, new Vector3(0.65f, 1.95f, 0.45f), 0.5f);
                        break;
                    case "trading":
                        TradingPost(position, 0f, true);
                        break;
                }
                Plugin.Instance.Log("Territory landmark: " + territory.Name + " at " + position);
            }
            // One merge per material; CombineScenery splits each one further by 64-unit cell.
            foreach (KeyValuePair<Material, List<CombineInstance>> part in parts) CombineScenery("Territory woodwork and landmarks", part.Value, part.Key);
            Plugin.Instance.Log("Original territory scenery: " + TerritorySceneryCount + "/" + MapLayout.Territories.Length + " safe landmarks; renderer-only, no gameplay components.");

            // Composes anchor translation, yaw and the local offset, rotation and size into one
            // world matrix. The first use of a material creates its list.
            void AddCombineInstance(Vector2 anchor, float yaw, Mesh mesh, Vector3 offset, Vector3 size, Material material, Quaternion rotation)
            {
                if (!parts.TryGetValue(material, out List<CombineInstance> list))
                    parts.Add(material, list = new List<CombineInstance>());
                Matrix4x4 basis = Matrix4x4.TRS(new Vector3(anchor.x, 0f, anchor.y), Quaternion.Euler(0f, yaw, 0f), Vector3.one);
                list.Add(new CombineInstance { mesh = mesh, transform = basis * Matrix4x4.TRS(offset, rotation, size) });
            }

            // Each call creates a new unit cube, scaled by size and centered at offset;
            // CombineScenery releases these cubes after merging.
            void Plank(Vector2 anchor, float yaw, Vector3 offset, Vector3 size, Material material)
            {
                AddCombineInstance(anchor, yaw, ScenicBox(), offset, size, material, Quaternion.identity);
            }

            // Stretches a unit cube into a beam between two local points. From (0, 0, 0) to (0,
            // 1.65, 0) gives center (0, 0.825, 0), scale (thickness, 1.65, thickness), and no
            // rotation.
            void Box(Vector2 anchor, float yaw, Vector3 from, Vector3 to, float thickness, Material material)
            {
                Vector3 span = to - from;
                AddCombineInstance(anchor, yaw, ScenicBox(), (from + to) * 0.5f, new Vector3(thickness, span.magnitude, thickness), material,
                    Quaternion.FromToRotation(Vector3.up, span.normalized));
            }

            void Pennant(Vector2 anchor, float yaw, Vector3 offset, float width)
            {
                AddCombineInstance(anchor, yaw, ScenicPennant(width), offset, Vector3.one, foliage, Quaternion.identity);
            }

            // A landmark stays inside the basin, clear of roads, other landmarks
            // and every building's footprint.
            bool ClearIsolatedLandmark(Vector2 candidate, float clearance)
            {
                // Besides the stated clearance, candidates keep an extra 0.35 from the basin
                // boundary and pass the road and building-radius test.
                if (!Contains(candidate) || DistanceToBoundary(candidate) < clearance + 0.35f || !SceneryClear(candidate, clearance))
                    return false;
                // Two landmarks stay at least the sum of their radii plus 0.35 apart.
                if (occupied.Any(o => Vector2.Distance(o.Point, candidate) < o.Radius + clearance + 0.35f))
                    return false;
                foreach (BuildSlot slot in KeptBuildings)
                {
                    // The footprint comes from the slot's private mainCollider; slots without a
                    // box collider there are skipped.
                    BoxCollider footprintCollider = AccessTools.Field(typeof(BuildSlot), "mainCollider").GetValue(slot) as BoxCollider;
                    if (!footprintCollider) continue;
                    Vector3 center = footprintCollider.center;
                    Vector3 half = footprintCollider.size * 0.5f;
                    // The collider box's four corners at its center height are transformed to
                    // world space and projected onto x/z, so rotated slots give a rotated
                    // footprint.
                    Vector2[] footprint = new[] {
                            new Vector3(center.x - half.x, center.y, center.z - half.z), new Vector3(center.x - half.x, center.y, center.z + half.z),
                            new Vector3(center.x + half.x, center.y, center.z + half.z), new Vector3(center.x + half.x, center.y, center.z - half.z) }
                        .Select(corner => footprintCollider.transform.TransformPoint(corner))
                        .Select(corner => new Vector2(corner.x, corner.z)).ToArray();
                    if (MapTopology.Contains(footprint, candidate) || MapTopology.DistanceToBoundary(footprint, candidate) < clearance + 0.25f)
                        return false;
                }
                return true;
            }

            // Tries the preferred offset first, then 24 points at 15° steps on rings of 9, 14 and
            // 17 units: 73 candidates in all. The first that passes is reserved in occupied.
            bool TryPlaceLandmark(MapLayout.Territory site, float clearance, Vector2 preferredOffset, out Vector2 placed)
            {
                var candidates = new List<Vector2> { site.Center + preferredOffset };
                foreach (float ring in new[] { 9f, 14f, 17f })
                    for (int step = 0; step < 24; step++)
                        candidates.Add(site.Center + new Vector2(Mathf.Cos(step * Mathf.PI / 12f), Mathf.Sin(step * Mathf.PI / 12f)) * ring);
                foreach (Vector2 candidate in candidates)
                {
                    if (ClearIsolatedLandmark(candidate, clearance))
                    {
                        occupied.Add((candidate, clearance));
                        placed = candidate;
                        return true;
                    }
                }
                placed = default;
                return false;
            }

            void Crate(Vector2 anchor, float yaw, Vector3 offset)
            {
                // A body 0.64 high with its base on the offset, topped by a slightly wider lid and
                // two vertical bands on its front.
                Plank(anchor, yaw, offset + new Vector3(0f, 0.32f, 0f), new Vector3(0.65f, 0.64f, 0.65f), wood);
                Plank(anchor, yaw, offset + new Vector3(0f, 0.65f, 0f), new Vector3(0.69f, 0.07f, 0.69f), road);
                foreach (float band in new[] { -0.23f, 0.23f })
                    Plank(anchor, yaw, offset + new Vector3(band, 0.35f, -0.33f), new Vector3(0.055f, 0.65f, 0.04f), road);
            }

            // Four posts under a gabled canvas roof; the market variant adds a counter, two crates
            // and a small form, the other a single box and a second pennant.
            void TradingPost(Vector2 anchor, float yaw, bool market)
            {
                foreach (float postX in new[] { -0.9f, 0.9f }) foreach (float postZ in new[] { -0.55f, 0.55f })
                        Box(anchor, yaw, new Vector3(postX, 0f, postZ), new Vector3(postX, 1.7f, postZ), 0.09f, wood);
                AddCombineInstance(anchor, yaw, ScenicCanopy(2.15f, 1.6f, 1.72f), Vector3.zero, Vector3.one, rock, Quaternion.identity);
                Pennant(anchor, yaw, new Vector3(-0.9f, 1.55f, -0.57f), 0.55f);
                if (market)
                {
                    Plank(anchor, yaw, new Vector3(0f, 0.7f, -0.2f), new Vector3(1.6f, 0.12f, 0.75f), wood);
                    Crate(anchor, yaw, new Vector3(-0.55f, 0f, 0.4f));
                    Crate(anchor, yaw, new Vector3(0.5f, 0f, 0.4f));
                    AddCombineInstance(anchor, yaw, FacetedForm(0.17f, 0.22f, false, rng), new Vector3(0.3f, 0.77f, -0.2f), Vector3.one, foliage, Quaternion.identity);
                    return;
                }
                Plank(anchor, yaw, new Vector3(0f, 0.35f, 0f), new Vector3(1.2f, 0.7f, 0.65f), wood);
                Pennant(anchor, yaw, new Vector3(0.8f, 1.55f, 0.5f), 0.45f);
            }
        }

        /// <summary>
        /// A unit cube centered on the origin with four unshared vertices per face, so each face
        /// gets its own flat normal.
        /// </summary>
        private static Mesh ScenicBox()
        {
            Vector3[] corners = {
                new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f),
                new Vector3(-.5f,-.5f,.5f), new Vector3(.5f,-.5f,.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f) };
            int[][] faces = { new[] { 0,3,2,1 }, new[] { 4,5,6,7 }, new[] { 0,4,7,3 }, new[] { 1,2,6,5 }, new[] { 3,7,6,2 }, new[] { 0,1,5,4 } };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (int[] face in faces)
            {
                int start = vertices.Count;
                vertices.AddRange(face.Select(i => corners[i]));
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            Mesh result = new Mesh { name = "Original alpine timber" };
            result.SetVertices(vertices);
            result.SetTriangles(triangles, 0);
            result.RecalculateNormals();
            result.RecalculateBounds();
            resources.Track(result);
            return result;
        }
        private static Mesh ScenicCanopy(float width, float depth, float height)
        {
            Mesh result = new Mesh { name = "Original folded alpine canvas" };
            // Two eave lines at the given height with a ridge 0.4 higher. The six triangles form
            // two roof slopes of two triangles each, plus the front and back gables; the vertices
            // are shared, so normals are averaged.
            result.vertices = new[] { new Vector3(-width/2f,height,-depth/2f), new Vector3(width/2f,height,-depth/2f), new Vector3(0f,height+.4f,-depth/2f),
                new Vector3(-width/2f,height,depth/2f), new Vector3(width/2f,height,depth/2f), new Vector3(0f,height+.4f,depth/2f) };
            result.triangles = new[] { 0,3,5, 0,5,2, 1,2,5, 1,5,4, 0,2,1, 3,4,5 };
            result.RecalculateNormals();
            result.RecalculateBounds();
            resources.Track(result);
            return result;
        }
        private static Mesh ScenicPennant(float width)
        {
            Mesh result = new Mesh { name = "Original alpine pennant" };
            // Two triangles over the same corners in opposite order, on separate vertices, so the
            // flag is visible from both sides.
            result.vertices = new[] { Vector3.zero, new Vector3(width,.02f,0f), new Vector3(0f,-.45f,0f), Vector3.zero, new Vector3(0f,-.45f,0f), new Vector3(width,.02f,0f) };
            result.triangles = new[] { 0,1,2, 3,4,5 };
            result.RecalculateNormals();
            result.RecalculateBounds();
            resources.Track(result);
            return result;
        }

        // Interior trunks block units with a collider and a navmesh cut.
        private static void PineTrunkObstacle(Vector2 position)
        {
            GameObject trunk = new GameObject("Alpine woodland trunk");
            // The object stays inactive until the collider and cut are fully configured, then is
            // activated once.
            trunk.SetActive(false);
            trunk.transform.SetParent(Root.transform, false);
            trunk.transform.position = new Vector3(position.x, 0f, position.y);
            trunk.layer = groundLayer;
            CapsuleCollider collider = trunk.AddComponent<CapsuleCollider>();
            // Radius 0.4 matches the 0.4 radius of the trunk mesh; the cut is widened per graph by
            // that graph's character radius.
            collider.radius = 0.4f;
            collider.height = 4.5f;
            // Spans the trunk from ground level up to 4.5.
            collider.center = new Vector3(0f, 2.25f, 0f);
            NavmeshCut cut = trunk.AddComponent<NavmeshCut>();
            cut.type = NavmeshCut.MeshType.Circle;
            cut.circleRadius = 0.4f;
            cut.circleResolution = 8;
            cut.height = 4.5f;
            cut.center = new Vector3(0f, 2.25f, 0f);
            cut.useRotationAndScale = false;
            cut.radiusExpansionMode = NavmeshCut.RadiusExpansionMode.ExpandByAgentRadius;
            trunk.SetActive(true);
        }

        // Roads and building sites are unplantable, plus the given margin.
        private static bool SceneryClear(Vector2 position, float margin)
        {
            foreach (var road in roadClearances)
                if (PathDistance(position, road.Points) < margin + road.Radius + 0.6f) return false;
            foreach (BuildSlot slot in KeptBuildings)
            {
                // Building sites are treated as circles; with margin 2, a Field blocks points
                // within 6.5 of its position.
                float radius = slot.buildingName == "Castle Center" ? 9f : slot.buildingName == "Mill" ? 6f : slot.buildingName == "Field" ? 4.5f : 5f;
                if (Vector2.Distance(position, new Vector2(slot.transform.position.x, slot.transform.position.z)) < radius + margin) return false;
            }
            return true;
        }

        /// <summary>
        /// The shortest distance from position to any segment of the polyline, using each segment's
        /// closest point clamped to its ends. Paths with fewer than two points return
        /// float.MaxValue.
        /// </summary>
        private static float PathDistance(Vector2 position, Vector2[] path)
        {
            float result = float.MaxValue;
            for (int i = 0; i < path.Length - 1; i++)
            {
                Vector2 edge = path[i + 1] - path[i];
                Vector2 closest = path[i] + edge * Mathf.Clamp01(Vector2.Dot(position - path[i], edge) / edge.sqrMagnitude);
                result = Mathf.Min(result, Vector2.Distance(position, closest));
            }
            return result;
        }

        /// <summary>
        /// A flat fan around a center vertex with nine rim points, each at 75–100 % of the radius,
        /// in world coordinates with world-plane UVs.
        /// </summary>
        private static Mesh GroundPatch(Vector2 center, float radius, float height, System.Random rng)
        {
            var vertices = new List<Vector3> { new Vector3(center.x, height, center.y) };
            var uvs = new List<Vector2> { center * 0.015f };
            var triangles = new List<int>();
            for (int i = 0; i < 9; i++)
            {
                float angle = -i * Mathf.PI * 2f / 9f;
                Vector2 point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * (0.75f + (float)rng.NextDouble() * 0.25f);
                vertices.Add(new Vector3(point.x, height, point.y));
                uvs.Add(point * 0.015f);
            }
            for (int i = 0; i < 9; i++) triangles.AddRange(new[] { 0, i + 1, (i + 1) % 9 + 1 });
            Mesh mesh = new Mesh { name = "Alpine meadow clearing" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            resources.Track(mesh);
            return mesh;
        }

        /// <summary>
        /// Three stacked six-sided cones without base caps. For height 10 and radius 2: bases at 0,
        /// 2.2 and 4.4, radii 2, 1.52 and 1.04, apexes at 5.6, 7.8 and 10. No rng is used.
        /// </summary>
        private static Mesh PineMesh(float radius, float height)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int tier = 0; tier < 3; tier++)
            {
                float y = tier * height * 0.22f, tierRadius = radius * (1f - tier * 0.24f), top = height * (0.56f + tier * 0.22f);
                for (int side = 0; side < 6; side++)
                {
                    float a = side * Mathf.PI * 2f / 6f, b = (side + 1) * Mathf.PI * 2f / 6f;
                    int start = vertices.Count;
                    vertices.Add(new Vector3(Mathf.Cos(a) * tierRadius, y, Mathf.Sin(a) * tierRadius));
                    vertices.Add(new Vector3(0f, top, 0f));
                    vertices.Add(new Vector3(Mathf.Cos(b) * tierRadius, y, Mathf.Sin(b) * tierRadius));
                    triangles.AddRange(new[] { start, start + 1, start + 2 });
                }
            }
            Mesh mesh = new Mesh { name = "Tiered alpine pine" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            resources.Track(mesh);
            return mesh;
        }

        private static void CombineScenery(string name, List<CombineInstance> parts, Material material)
        {
            if (parts.Count == 0) return;
            // Group by a world-space 64-unit grid so each combined mesh stays local.
            var groups = parts
                .GroupBy(part =>
                {
                    // Each part is binned by the world position of its bounds center: x = −10
                    // gives floor(−0.16) = cell −1.
                    Vector3 center = part.transform.MultiplyPoint3x4(part.mesh.bounds.center);
                    return new { X = Mathf.FloorToInt(center.x / 64f), Z = Mathf.FloorToInt(center.z / 64f) };
                });
            foreach (var group in groups)
            {
                // Named by cell, with 32-bit indices so a dense cell can pass 65535 vertices.
                Mesh combined = new Mesh { name = name + " " + group.Key.X + "/" + group.Key.Z, indexFormat = IndexFormat.UInt32 };
                combined.CombineMeshes(group.ToArray());
                combined.RecalculateBounds();
                MakeMesh(combined.name, combined, material, false);
                // The combined mesh holds its own copy, so the source meshes are released.
                foreach (CombineInstance part in group) resources.Release(part.mesh);
            }
        }

        // 14..24 units, limited by the distance to the inside of the rim.
        private static float RidgeHeight(float x, float z, float distance)
        {
            // 0 at z ≤ −65 and 1 at z ≥ 35, eased between them.
            float northSouth = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-65f, 35f, z));
            // The base height is 14 to 24, capped at 0.95 × distance, then scaled by a noise
            // factor of about 0.78 to 1.18. At z 35 and distance 10 the cap gives 9.5 before
            // noise; at distance 0 the height is 0.
            return Mathf.Min(Mathf.Lerp(14f, 24f, northSouth), distance * 0.95f) *
                (0.78f + 0.4f * Mathf.PerlinNoise(x * 0.018f + 34f, z * 0.018f + 87f));
        }

        /// <summary>
        /// Three rings of six vertices at heights 0, 0.4 × height and height. Pines narrow to 0.62
        /// and then a point. Outcrops use 0.92 and 0.34, each vertex jittered by 0.82–1.17, which
        /// takes 18 rng draws.
        /// </summary>
        private static Mesh FacetedForm(float radius, float height, bool pine, System.Random rng)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Three rings of six vertices; pines taper to a point, outcrops are jittered.
            for (int ring = 0; ring < 3; ring++) for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI * 2f / 6f;
                    float r = radius * (ring == 0 ? 1f : pine ? (ring == 1 ? .62f : 0f) : (ring == 1 ? .92f : .34f));
                    if (!pine) r *= .82f + (float)rng.NextDouble() * .35f;
                    verts.Add(new Vector3(Mathf.Cos(angle) * r, ring == 0 ? 0f : ring == 1 ? height * .4f : height, Mathf.Sin(angle) * r));
                }
            for (int ring = 0; ring < 2; ring++) for (int i = 0; i < 6; i++)
                {
                    int a = ring * 6 + i, b = ring * 6 + (i + 1) % 6, a2 = a + 6, b2 = b + 6;
                    // Two quads between each pair of rings, six around.
                    tris.AddRange(new[] { a, a2, b, b, a2, b2 });
                }
            // Outcrops get a four-triangle fan over the top ring (vertices 12 to 17); pines end in
            // a point and need no cap.
            if (!pine) for (int i = 1; i < 5; i++) tris.AddRange(new[] { 12, 12 + i + 1, 12 + i });
            Mesh mesh = new Mesh { name = pine ? "Handcrafted alpine pine" : "Handcrafted granite outcrop" };
            // Each triangle gets its own three vertices, giving flat facets and sequential
            // indices.
            mesh.vertices = tris.Select(i => verts[i]).ToArray();
            mesh.triangles = Enumerable.Range(0, tris.Count).ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            resources.Track(mesh);
            return mesh;
        }

        private static BuildSlot[] Slots(string name)
        {
            // Includes inactive slots but only those in Root's scene. Sorting by name and then
            // save GUID gives a stable order, which decides the template, the clone count and the
            // position each slot receives.
            return UnityEngine.Object.FindObjectsOfType<BuildSlot>(true).Where(b => b.gameObject.scene == Root.scene && b.buildingName == name)
                .OrderBy(b => b.name, StringComparer.Ordinal).ThenBy(b => b.GetComponent<SaveLoadEntity>()?.GUID, StringComparer.Ordinal).ToArray();
        }

        private static void Move(BuildSlot slot, Vector2 position)
        {
            // Reparents to Root keeping the world pose, then snaps to ground level at the new
            // position.
            slot.transform.SetParent(Root.transform, true);
            slot.transform.position = new Vector3(position.x, 0f, position.y);
            KeptBuildings.Add(slot);
        }

        private static void Arrange(string name, Vector2[] positions)
        {
            // The first slot in stable order is the template for any clones.
            List<BuildSlot> slots = Slots(name).ToList();
            if (slots.Count == 0) throw new InvalidOperationException("Missing native building template: " + name);
            BuildSlot template = slots[0];
            // With 3 native slots and 5 positions, 2 clones are planned, named "expansion 4" and
            // "expansion 5".
            PlannedCloneCount += Math.Max(0, positions.Length - slots.Count);
            while (slots.Count < positions.Length)
            {
                GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, Root.transform);
                clone.name = "Ixlaza " + name + " expansion " + (slots.Count + 1);
                BuildSlot slot = clone.GetComponent<BuildSlot>();
                // Each clone is checked for shared data before it receives save identities or
                // joins the layout.
                ValidateClone(template, slot);
                int componentIndex = 0;
                // Give each saved component of the clone a deterministic
                // identity derived from the clone name and the template's GUID.
                foreach (SaveLoadEntity entity in clone.GetComponentsInChildren<SaveLoadEntity>(true))
                {
                    // The component index keeps several entities in one clone distinct, and the
                    // clone name keeps the clones apart. The same inputs give the same identity on
                    // every build.
                    string basis = "Ixlaza|" + clone.name + "|" + componentIndex++ + "|" + entity.GUID;
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        // The first 16 bytes of the SHA-256 hash become the Guid, written to the
                        // entity's private guid field.
                        byte[] bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(basis)).Take(16).ToArray();
                        AccessTools.Field(typeof(SaveLoadEntity), "guid").SetValue(entity, new Guid(bytes).ToString());
                    }
                }
                ClonedBuildings.Add(slot);
                cloneTemplates.Add(slot, template);
                slots.Add(slot);
            }
            for (int i = 0; i < slots.Count; i++)
            {
                // Slots beyond the authored positions are hidden, not removed.
                if (i < positions.Length) Move(slots[i], positions[i]);
                else DisableSlot(slots[i]);
            }
        }

        private static void DisableSlot(BuildSlot slot)
        {
            slot.gameObject.SetActive(false);
            // A level of 1000 on the private activatorLevel field.
            AccessTools.Field(typeof(BuildSlot), "activatorLevel").SetValue(slot, 1000);
        }

    }
}
