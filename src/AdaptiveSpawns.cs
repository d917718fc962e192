/*
 * Moves each ground route's spawn line along its winding route so it sits outside every living
 * building's protection and, where possible, outside their vision. Install binds each route's line
 * and caches, per kept building, its route, arc-length progress and footprint. ReadFrontier turns
 * living buildings into Influences, Choose picks an arc distance per route, and Apply moves the
 * line and drags the spawner's existing markers with it. Replanning runs every quarter second by
 * day and before markers are placed; Harmony prefixes freeze the plan when spawning starts and
 * unfreeze it at the start of day, so a night's lines stay fixed.
 */
using HarmonyLib;
using Pathfinding;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Ixlaza;

internal sealed class AdaptiveSpawns : MonoBehaviour
{
    internal static AdaptiveSpawns Instance { get; private set; }
    /// <summary>
    /// MinimumBuffer plus footprint competes with attack range plus AttackMargin in ReadFrontier;
    /// LineHalfWidth is added to both protection and vision radii.
    /// </summary>
    internal const float MinimumBuffer = 24f;
    internal const float AttackMargin = 6f;
    const float LineHalfWidth = 2f;
    /// <summary>
    /// Territories not listed give a null route and progress 0, so such buildings still block and
    /// watch every route but never raise a route's minimum distance.
    /// </summary>
    static readonly Dictionary<string, string> TerritoryRoutes =
        new(System.StringComparer.Ordinal) {
            ["Pinewatch Farm"] = "west-high", ["Sunstone Farm"] = "east-high",
            ["Raven Lookout"] = "west-ridge", ["Crown Lookout"] = "east-ridge",
            ["Granite Siegehold"] = "west-low", ["Ashen Trading Post"] = "east-low"
        };
    /// <summary>
    /// Resolved once in Install; Progress is the building's projected arc length on its route,
    /// Footprint its farthest collider corner.
    /// </summary>
    sealed class SiteBinding {
        internal BuildSlot Slot; internal string Route; internal float Progress; internal float Footprint;
        internal Hp Health; internal AutoAttack[] Attacks;
    }
    internal readonly struct Influence {
        internal readonly string Route; internal readonly Vector2 Position;
        internal readonly float Progress, Protection, Vision;
        internal Influence(string route, Vector2 position, float progress,
            float protection, float vision) {
            Route = route; Position = position; Progress = progress;
            Protection = protection; Vision = vision;
        }
    }
    /// <summary>
    /// Filled for every route by each Apply and read by Describe and the fixture; SafetyLimited is
    /// true when Choose had to fall back.
    /// </summary>
    internal readonly Dictionary<string, float> PlannedDistances =
        new(System.StringComparer.Ordinal);
    internal readonly Dictionary<string, bool> SafetyLimited =
        new(System.StringComparer.Ordinal);
    readonly Dictionary<string, Transform> lines =
        new(System.StringComparer.Ordinal);
    readonly List<SiteBinding> sites = new();
    readonly Dictionary<string, Vector3> originalPositions =
        new(System.StringComparer.Ordinal);
    /// <summary>
    /// Reused across calls, so the list ReadFrontier returns is overwritten by its next call.
    /// </summary>
    readonly List<Influence> influences = new();
    float nextPlan;
    /// <summary>
    /// While true, Replan and Apply do nothing, keeping the night's lines fixed until BeginDay.
    /// </summary>
    internal bool Frozen { get; private set; }

    internal static void Install(GameObject root,
        IReadOnlyDictionary<string, Transform> spawns)
    {
        var adaptive = root.AddComponent<AdaptiveSpawns>();
        Instance = adaptive;
        foreach (var route in MapLayout.Routes) {
            var line = spawns[route.Key];
            // A line from another scene would be moved here yet belong to a different map, so
            // installation aborts.
            if (line.gameObject.scene != root.scene)
                throw new System.InvalidOperationException(
                    "Adaptive spawn belongs to a different map scene: " + route.Key);
            adaptive.lines.Add(route.Key, line);
            adaptive.originalPositions.Add(route.Key, line.position);
        }
        var colliderField = AccessTools.Field(typeof(BuildSlot), "mainCollider");
        foreach (var slot in MapBuilder.KeptBuildings) {
            var position = new Vector2(slot.transform.position.x,
                slot.transform.position.z);
            // Matches by building name and a position within about 0.22 units (squared 0.05);
            // First throws if no site matches.
            var site = MapLayout.Sites.First(s =>
                s.Building == slot.buildingName &&
                (s.Position - position).sqrMagnitude < 0.05f);
            TerritoryRoutes.TryGetValue(site.Territory, out var route);
            float progress = route == null ? 0f : Project(
                MapLayout.Routes.First(r => r.Key == route), position);
            float footprint = 0f;
            // Largest horizontal distance from the slot to the collider's four base corners; an
            // unscaled 6 by 8 box centered on the slot gives 5, and a slot without a box collider
            // keeps 0.
            if (colliderField.GetValue(slot) is BoxCollider box) {
                for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) {
                    var world = box.transform.TransformPoint(box.center +
                        new Vector3(x * box.size.x / 2f, 0, z * box.size.z / 2f));
                    footprint = Mathf.Max(footprint, Vector2.Distance(position,
                        new Vector2(world.x, world.z)));
                }
            }
            // Component lookup scans the whole rebuild hierarchy; resolve it
            // once so the repeated daytime replanning stays cheap.
            adaptive.sites.Add(new SiteBinding {
                Slot = slot, Route = route, Progress = progress, Footprint = footprint,
                Health = slot.BuildingParent ? slot.BuildingParent.GetComponent<Hp>() : null,
                Attacks = slot.BuildingParent
                    ? slot.BuildingParent.GetComponentsInChildren<AutoAttack>(true)
                    : System.Array.Empty<AutoAttack>()
            });
        }
        // Placing every line now fills PlannedDistances and SafetyLimited for all routes before
        // Describe or the fixture read them.
        adaptive.Replan();
    }

    internal static bool Living(BuildSlot slot, Hp health) =>
        slot && slot.Level > 0 && slot.gameObject.activeInHierarchy &&
        slot.BuildingParent && slot.BuildingParent.activeInHierarchy &&
        (!health || (health.HpValue > 0f && !health.KnockedOut));

    internal List<Influence> ReadFrontier()
    {
        influences.Clear();
        foreach (var site in sites) {
            if (!Living(site.Slot, site.Health)) continue;
            float range = 0f;
            foreach (var attack in site.Attacks)
                if (attack && attack.isActiveAndEnabled)
                    foreach (var target in attack.targetPriorities)
                        range = Mathf.Max(range, target.range);
            // Example: footprint 5 and range 20 give max(29, 26) + 2 = 31; range 30 gives max(29,
            // 36) + 2 = 38.
            float protection = Mathf.Max(MinimumBuffer + site.Footprint,
                range + AttackMargin) + LineHalfWidth;
            // Without fog of war vision is 0, which Choose treats as no exposure.
            float vision = FogOfWar.Instance
                ? FogOfWar.Instance.BuildingVisionRadius(site.Slot) + LineHalfWidth : 0f;
            influences.Add(new Influence(site.Route,
                new Vector2(site.Slot.transform.position.x,
                    site.Slot.transform.position.z), site.Progress,
                protection, vision));
        }
        return influences;
    }

    void Update()
    {
        if (!Plugin.ActiveMap || !DayNightCycle.Instance || Frozen ||
            DayNightCycle.Instance.CurrentTimestate !=
            DayNightCycle.Timestate.Day ||
            Time.unscaledTime < nextPlan) return;
        // Unscaled time keeps the replan rate independent of the game's time scale.
        nextPlan = Time.unscaledTime + 0.25f;
        Replan();
    }

    /// <summary>
    /// Unfreezing must come first, or Replan would return immediately.
    /// </summary>
    internal void BeginDay() { Frozen = false; Replan(); }

    internal void FreezeForNight()
    {
        // A repeated call keeps the frozen plan instead of replanning into the night.
        if (Frozen) return;
        Replan(); Frozen = true;
    }

    internal void Replan()
    {
        if (Frozen) return;
        Apply(ReadFrontier());
    }

    internal void Apply(IReadOnlyList<Influence> frontier)
    {
        if (Frozen) return;
        foreach (var route in MapLayout.Routes) {
            float distance = Choose(route, frontier, out bool limited);
            var point = At(route, distance, out var inward);
            var line = lines[route.Key]; var oldCenter = Center(line);
            // Lines sit at height 0 facing back toward smaller arc lengths; markers move only when
            // the center shifts by more than 0.01 units.
            line.position = new Vector3(point.x, 0, point.y);
            line.rotation = Quaternion.LookRotation(
                new Vector3(inward.x, 0, inward.y));
            PlannedDistances[route.Key] = distance; SafetyLimited[route.Key] = limited;
            var current = Center(line);
            if ((current - oldCenter).sqrMagnitude > 0.0001f)
                MoveMarkers(oldCenter, current);
        }
    }

    // Choose the first arc-length sample from the protected minimum whose line
    // remains protected and lies outside every building's vision.
    internal static float Choose(MapLayout.Route route,
        IReadOnlyList<Influence> frontier, out bool limited)
    {
        // The minimum is the midpoint raised to each same-route building's progress plus
        // protection, capped at the route end.
        float length = route.Length, midpoint = length * .5f;
        float minimum = midpoint;
        foreach (var item in frontier)
            if (item.Route == route.Key)
                minimum = Mathf.Max(minimum, item.Progress + item.Protection);
        minimum = Mathf.Min(minimum, length);
        float fallback = minimum, fallbackMargin = float.NegativeInfinity;
        bool candidate = false;
        // Samples every 2 units, clamping the last step so the end is always tested: length 100
        // with a house at progress 40 and protection 31 samples 71, 73, ..., 99, 100.
        for (float d = minimum; ; d = Mathf.Min(length, d + 2f)) {
            var p = At(route, d, out _);
            float margin = float.PositiveInfinity;
            bool exposed = false;
            // Straight-line distance to buildings on any route, since a winding road can pass near
            // another branch's buildings.
            foreach (var item in frontier) {
                float distance = Vector2.Distance(p, item.Position);
                margin = Mathf.Min(margin, distance - item.Protection);
                exposed |= item.Vision > 0f && distance < item.Vision;
            }
            if (margin >= 0f) {
                if (!candidate) { fallback = d; candidate = true; }
                if (!exposed) { limited = false; return d; }
            } else if (!candidate && margin > fallbackMargin) {
                fallback = d; fallbackMargin = margin;
            }
            if (d >= length) break;
        }
        // With an empty frontier the first sample already returns, which is why an idle map yields
        // exactly the midpoint.
        limited = true;
        return fallback;
    }

    internal static float Project(MapLayout.Route route, Vector2 position)
    {
        float running = 0, best = 0, bestSquaredDistance = float.PositiveInfinity;
        for (int i = 0; i < route.Points.Length - 1; i++) {
            var segment = route.Points[i + 1] - route.Points[i];
            float length = segment.magnitude;
            // The projection parameter is clamped to 0..1, and strict comparison keeps the earlier
            // segment on ties.
            float t = Mathf.Clamp01(Vector2.Dot(
                position - route.Points[i], segment) / segment.sqrMagnitude);
            float squaredDistance = (position - (route.Points[i] + segment * t))
                .sqrMagnitude;
            if (squaredDistance < bestSquaredDistance) { bestSquaredDistance = squaredDistance; best = running + length * t; }
            running += length;
        }
        return best;
    }

    internal static Vector2 At(MapLayout.Route route, float distance, out Vector2 inward)
    {
        for (int i = 0; i < route.Points.Length - 1; i++) {
            var segment = route.Points[i + 1] - route.Points[i];
            float length = segment.magnitude;
            // The last segment always returns, so distances past the end clamp to the final point
            // and negative ones to the first.
            if (distance <= length || i == route.Points.Length - 2) {
                inward = -segment.normalized;
                return route.Points[i] +
                    segment * Mathf.Clamp01(distance / length);
            }
            distance -= length;
        }
        // Reached only when the route has fewer than two points.
        inward = Vector2.left; return route.Points[route.Points.Length - 1];
    }

    internal static Vector3 Center(Transform line) => line.childCount <= 0
        ? line.position
        : (line.GetChild(0).position + line.GetChild(line.childCount - 1).position) * .5f;

    static void MoveMarkers(Vector3 old, Vector3 current)
    {
        // Markers within 0.1 units of the old center are repositioned rather than recreated, so
        // their identity and enemy numbers survive a replan.
        if (!EnemySpawner.instance) return;
        var field = AccessTools.Field(typeof(EnemySpawner), "screenMarkersEnemySpawns");
        if (field.GetValue(EnemySpawner.instance) is not System.Collections.IEnumerable items) return;
        foreach (var item in items)
            if (item is Component marker && (marker.transform.position - old).sqrMagnitude < .01f)
                marker.transform.position = current;
    }

    internal string Describe()
    {
        var text = new StringBuilder("Adaptive ground spawn plan frozen=" +
            Frozen + "\n");
        foreach (var route in MapLayout.Routes)
            text.AppendLine(route.Key + " original=" + originalPositions[route.Key] +
                " current=" + Center(lines[route.Key]) +
                " arc=" + PlannedDistances[route.Key].ToString("F1") + "/" + route.Length.ToString("F1") +
                " boundedRoadSafetyLimit=" + SafetyLimited[route.Key]);
        return text.ToString();
    }
    void OnDestroy() { if (Instance == this) Instance = null; }

    [HarmonyPatch(typeof(EnemySpawner), "PlaceMarkersForNextWave")]
    static class PreviewPlan
    {
        /// <summary>
        /// Refreshes the daytime plan just before forecast markers are placed, so they appear at
        /// the current line.
        /// </summary>
        static void Prefix()
        { if (Plugin.ActiveMap && AdaptiveSpawns.Instance &&
            !AdaptiveSpawns.Instance.Frozen)
                AdaptiveSpawns.Instance.Replan(); }
    }

    [HarmonyPatch(typeof(EnemySpawner), "StartSpawning")]
    static class NightPlan
    {
        /// <summary>
        /// Freezing before StartSpawning fixes the night's lines before any spawn uses them.
        /// </summary>
        static void Prefix()
        { if (Plugin.ActiveMap && AdaptiveSpawns.Instance)
                AdaptiveSpawns.Instance.FreezeForNight(); }
    }

    [HarmonyPatch(typeof(EnemySpawner), "OnStartOfTheDay")]
    static class DayPlan
    {
        static void Prefix()
        { if (Plugin.ActiveMap && AdaptiveSpawns.Instance)
                AdaptiveSpawns.Instance.BeginDay(); }
    }
}
