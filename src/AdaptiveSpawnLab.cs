/*
 * Runs a scripted in-game fixture as a coroutine that checks the adaptive ground-spawn planner
 * against the live map and writes a PASS/FAIL report. It records each route's spawn position on an
 * idle map. It then buys the castle and one far-western house, and checks that only west-low moves
 * outward and that the native wave markers follow it. Next it spawns one small-graph and one
 * large-graph enemy on that line, starts and stops a wave to confirm the night freeze, and
 * destroys and revives the house to see the plan retreat and return.
 */
using HarmonyLib;
using Pathfinding;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixlaza;

internal static class AdaptiveSpawnLab
{
    internal static IEnumerator Run()
    {
        // Refuses to run unless the map is idle and untouched (wave number -1, no kept building
        // above level 0), since every expected position below assumes an empty frontier.
        if (!Plugin.Lab || !Plugin.Ready || !AdaptiveSpawns.Instance ||
            BalanceLab.Running || EnemySpawner.instance.Wavenumber != -1 ||
            MapBuilder.KeptBuildings.Any(s => s.Level > 0))
            throw new InvalidOperationException(
                "Adaptive fixture requires a fresh, idle lab map.");
        var report = new StringBuilder(
            "Adaptive ground-spawn fixture: explicit native purchases and " +
            "two extra spawns; not balance or human play evidence.\n");
        int failures = 0, checks = 0;
        // Each result becomes one report line and feeds the summary totals; a failed check does
        // not stop the fixture.
        void Check(bool valid, string label) {
            checks++; if (!valid) failures++; report.AppendLine((valid ? "PASS " : "FAIL ") + label);
        }
        var adaptive = AdaptiveSpawns.Instance;
        // Unfreezes and replans with no living buildings, where Choose returns exactly half of
        // each route's length.
        adaptive.BeginDay();
        var baseline = MapBuilder.RouteSpawns.ToDictionary(
            p => p.Key, p => p.Value.position);
        foreach (var route in MapLayout.Routes) {
            Check(Mathf.Abs(adaptive.PlannedDistances[route.Key] -
                route.Length / 2f) < 0.01f,
                route.Key + " starts halfway along its original winding route");
            // First throws when no authored wave spawn uses the route's line, so reaching this
            // check already shows native waves use the transform the planner moves.
            Check(MapBuilder.AuthoredWaves.SelectMany(w => w.spawns)
                .First(s => s.spawnLine == MapBuilder.RouteSpawns[route.Key])
                .spawnLine == MapBuilder.RouteSpawns[route.Key],
                route.Key + " native waves share the adaptive line");
        }
        // Reads the spawner's private marker collection by reflection; the array and number map
        // snapshot marker identities so later checks can tell moved markers from replaced ones.
        var field = AccessTools.Field(typeof(EnemySpawner),
            "screenMarkersEnemySpawns");
        var markers = (System.Collections.IEnumerable)field.GetValue(
            EnemySpawner.instance);
        var beforeMarkers = markers.Cast<Component>().ToArray();
        var numbers = beforeMarkers.ToDictionary(
            m => m, m => ((ScreenMarker)m).Number);
        // Within 0.1 units (squared distance below 0.01), the same tolerance MoveMarkers uses to
        // pick markers to carry.
        Func<Component, bool> atBaseline = m =>
            (m.transform.position - baseline["west-low"]).sqrMagnitude < 0.01f;
        Check(beforeMarkers.Any(atBaseline),
            "native first-wave forecast initially matches west-low");
        var castle = MapBuilder.KeptBuildings.First(
            s => s.buildingName == "Castle Center");
        // Picks the westernmost house with x below -140 and z below -60; First throws if the map
        // has none.
        var house = MapBuilder.KeptBuildings
            .Where(s => s.buildingName == "House" &&
                s.transform.position.x < -140f &&
                s.transform.position.z < -60f)
            .OrderBy(s => s.transform.position.x).First();
        PlayerInteraction.instance.AddCoin(50);
        // A purchase that does not raise the level would make this loop spin forever, so the
        // fixture aborts instead.
        while (castle.Level < 2) {
            int before = castle.Level;
            LabCommands.Buy(castle, true);
            if (castle.Level == before)
                throw new InvalidOperationException(
                    "Fixture castle purchase did not advance.");
        }
        // A frame passes so the castle upgrade is in place before the house purchase and the
        // explicit replan.
        yield return null;
        LabCommands.Buy(house, true);
        yield return null;
        adaptive.Replan();
        var advanced = MapBuilder.RouteSpawns["west-low"].position;
        Check(house.Level > 0 && house.BuildingParent.activeInHierarchy,
            "one native forward house is living and constructed");
        Check((advanced - baseline["west-low"]).sqrMagnitude > 1f,
            "forward construction pushes its own west-low spawn outward");
        foreach (var pair in baseline.Where(p => p.Key != "west-low"))
            Check((MapBuilder.RouteSpawns[pair.Key].position - pair.Value)
                .sqrMagnitude < 0.001f,
                pair.Key + " remains unchanged by non-overlapping branch progress");
        var current = (System.Collections.IEnumerable)field.GetValue(
            EnemySpawner.instance);
        // p.Key uses Unity's object truth test, so a destroyed marker fails even though the
        // dictionary still holds it.
        Check(beforeMarkers.Length == current.Cast<object>().Count() &&
            numbers.All(p => p.Key && ((ScreenMarker)p.Key).Number == p.Value),
            "replanning preserves marker identity, count and enemy numbers without duplicates");
        Check(beforeMarkers.Any(m => (m.transform.position - advanced).sqrMagnitude < 0.01f),
            "existing native forecast moves to the actual advanced spawn midpoint");
        foreach (var route in MapLayout.Routes) {
            var line = MapBuilder.RouteSpawns[route.Key];
            // Samples the line's center and first and last child; each must lie on the authored
            // floor and within 0.15 units of a node on both the small and large ground graphs.
            foreach (var sample in new[] {
                 AdaptiveSpawns.Center(line), line.GetChild(0).position,
                 line.GetChild(line.childCount - 1).position}) {
                Check(MapBuilder.Contains(new Vector2(sample.x, sample.z)),
                    route.Key + " center/endpoint stays inside authored floor");
                var small = AstarPath.active.GetNearest(
                    sample, EnemySpawner.instance.groundConstraint);
                var large = AstarPath.active.GetNearest(
                    sample, EnemySpawner.instance.groundConstraintLarge);
                Check(small.node != null &&
                    Vector3.Distance(sample, small.position) < 0.15f &&
                    large.node != null &&
                    Vector3.Distance(sample, large.position) < 0.15f,
                    route.Key + " center/endpoint matches native S and L ground surfaces");
            }
        }
        var existing = UnityEngine.Object.FindObjectsOfType<PathfindMovementEnemy>();
        var melee = MapBuilder.EnemyPrefabs["E Melee"];
        // The large case is the first enemy prefab whose seeker is masked to the large ground
        // graph; First throws if none qualifies.
        var largePrefab = MapBuilder.EnemyPrefabs.Values.First(p => {
            var movement = p.GetComponentInChildren<PathfindMovementEnemy>(true);
            return movement is not null && movement.GetComponent<Seeker>().graphMask.Equals(
                GraphMask.FromGraphName("Enemy Units L"));
        });
        var cases = new[] {
            (Prefab: melee, Graph: "Enemy Units S"), (Prefab: largePrefab, Graph: "Enemy Units L") };
        foreach (var (prefab, _) in cases) {
            var spawn = new Spawn(prefab, MapBuilder.RouteSpawns["west-low"],
                1, 0.5f, 0, 0f, false);
            spawn.Reset(true); spawn.Update(1f);
        }
        yield return null;
        // Excluding enemies that existed before leaves only the fixture's two spawns.
        var spawned = UnityEngine.Object.FindObjectsOfType<PathfindMovementEnemy>()
            .Except(existing).ToArray();
        Check(spawned.Length == 2, "two extra native S/L enemies actually spawned");
        foreach (var enemy in spawned) {
            // Instantiated objects keep their prefab's name as a prefix, which maps each enemy
            // back to its case and expected graph.
            string graph = cases.First(c => enemy.name.StartsWith(c.Prefab.name, StringComparison.Ordinal)).Graph;
            Check(enemy.GetComponent<Seeker>().graphMask.Equals(
                GraphMask.FromGraphName(graph)),
                enemy.name + " uses expected native " + graph + " graph");
            Check(Vector3.Distance(enemy.transform.position,
                enemy.GetNearestGroundPosition(enemy.transform.position)) < 0.15f,
                enemy.name + " native movement remains snapped to its ground surface");
            UnityEngine.Object.Destroy(enemy.gameObject);
        }
        yield return null;
        // StartSpawning triggers the NightPlan prefix that freezes the plan; the wave is then
        // stopped and the private wave counter restored so the map stays idle.
        int wave = EnemySpawner.instance.Wavenumber;
        EnemySpawner.instance.StartSpawning();
        EnemySpawner.instance.StopSpawnAfterWaveAndReset();
        AccessTools.Field(typeof(EnemySpawner), "wavenumber").SetValue(
            EnemySpawner.instance, wave);
        Check(adaptive.Frozen,
            "native StartSpawning hook freezes the night's plan before Spawn.Update");
        var health = house.BuildingParent.GetComponent<Hp>();
        // Invulnerability must be off for the maximum-damage hit to kill the house and make it no
        // longer Living.
        health.MakeInvulerable(false);
        health.TakeDamage(float.MaxValue, null, false, false);
        yield return null;
        Check(health.HpValue <= 0f, "native fixture house is actually destroyed after disabling daytime invulnerability");
        // The plan is frozen, so this Replan returns without moving the line.
        adaptive.Replan();
        Check((MapBuilder.RouteSpawns["west-low"].position - advanced)
            .sqrMagnitude < 0.001f, "destruction leaves a frozen night's line unchanged");
        // BeginDay clears the freeze and replans with the house dead, so west-low should return to
        // its halfway baseline.
        adaptive.BeginDay();
        Check((MapBuilder.RouteSpawns["west-low"].position - baseline["west-low"])
            .sqrMagnitude < 0.001f,
            "next daytime planning retreats after native destruction");
        // Reviving makes the house Living again, so the replan should reproduce the advanced
        // position.
        health.Revive(true, 1f);
        adaptive.Replan();
        Check((MapBuilder.RouteSpawns["west-low"].position - advanced)
            .sqrMagnitude < 0.001f, "native repair restores the branch's forward plan");
        foreach (var flying in new[] { "air-north", "air-south" })
            Check((MapBuilder.RouteSpawns[flying].position - baseline[flying])
                .sqrMagnitude < 0.001f, flying + " flying approach remains original");
        // Purchases are not undone, so the opening guard rejects a second run on the same map.
        report.AppendLine("SUMMARY checks=" + checks + " failures=" + failures +
            "; funded buildings remain for this disposable fixture.");
        File.WriteAllText(Path.Combine(Plugin.DataRoot, "adaptive-spawn-test.txt"), report.ToString());
        Plugin.Instance.Log("Adaptive spawn fixture: " + checks + " checks, " +
            failures + " failures.");
    }
}
