/*
 * Drives the laboratory harness from a text file. Each call to Tick reads one command from
 * command.txt under the plugin data root, deletes the file, and hands the command either to a
 * synchronous action or to a coroutine started on the plugin. Buy is the shared purchase helper
 * used by the wave test, build-opening and the other lab classes. It goes either through the
 * game's own paid build or through a forced first-branch upgrade that is charged here. Validate,
 * Status and TestWaves write their findings as text files beside the command file.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Pathfinding;
using UnityEngine;

namespace Ixlaza;

internal static class LabCommands
{
    /// <summary>
    /// Does nothing outside lab mode or when no command file exists, so it costs little to call
    /// repeatedly. At most one command is consumed per call, and a refused command stays on disk.
    /// </summary>
    internal static void Tick(Plugin plugin)
    {
        if (!Plugin.Lab) return;
        var path = Path.Combine(Plugin.DataRoot, "command.txt");
        if (!File.Exists(path)) return;
        // Trimming tolerates surrounding whitespace such as a trailing newline, so "status"
        // followed by a line break still matches "status".
        var command = File.ReadAllText(path).Trim();
        bool setup =
            command == "open-loadout" || command == "inspect-loadout" ||
            command == "test-loadout" || command == "continue";
        // Before Plugin.Ready, only the setup commands, play, capture, resolution changes and quit
        // may run. Any other command returns here without the file being deleted, so a later call
        // picks it up again once Ready is true.
        if (!Plugin.Ready && !setup &&
            command != "play" && command != "capture" &&
            !command.StartsWith("resolution-") && command != "quit")
        { return; }
        // Deleting before dispatch means a command that throws is not retried on every call; it
        // runs once and the catch below logs the failure. Unrecognised commands are also deleted
        // and silently ignored.
        File.Delete(path);
        try
        {
            // Long-running tests are started as coroutines, so Tick returns while they keep
            // running over later frames.
            if (command == "play") plugin.StartCoroutine(plugin.Begin());
            else if (command == "continue") plugin.ContinueCampaign();
            else if (command == "prepare-resume")
                plugin.StartCoroutine(CampaignResumeLab.Prepare());
            else if (command == "test-resume")
                plugin.StartCoroutine(CampaignResumeLab.Verify());
            else if (command == "test-resume-lifecycle")
                plugin.StartCoroutine(CampaignResumeLab.Lifecycle(plugin));
            else if (command == "test-restarts")
                plugin.StartCoroutine(CampaignRestartLab.Run(plugin));
            else if (command == "open-loadout") plugin.OpenNativeLoadout();
            else if (command == "inspect-loadout")
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "loadout-inspection.txt"),
                    plugin.DescribeNativeLoadout());
            else if (command == "test-loadout")
                plugin.StartCoroutine(NativeLoadoutLab.Run(plugin));
            else if (command == "capture")
                ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.DataRoot, "capture.png"));
            else if (command == "resolution-1920")
                Screen.SetResolution(1920, 1080, false);
            else if (command == "resolution-1280") Screen.SetResolution(1280, 800, false);
            else if (command == "quit") Application.Quit();
            else if (command == "night") DayNightCycle.Instance.SwitchToNight();
            else if (command == "menu")
                SceneTransitionManager.instance.TransitionFromEndScreenToLevelSelect();
            else if (command == "status") Status();
            else if (command == "test-waves") plugin.StartCoroutine(TestWaves());
            else if (command == "test-gates")
                plugin.StartCoroutine(LabVerification.Gates());
            else if (command == "test-adaptive-spawns")
                plugin.StartCoroutine(AdaptiveSpawnLab.Run());
            else if (command == "test-gate-assault")
                plugin.StartCoroutine(BalanceLab.GateAssault());
            else if (command == "test-fog") plugin.StartCoroutine(LabVerification.Fog());
            else if (command == "fog-views") plugin.StartCoroutine(FogBuildingLab.CaptureViews());
            else if (command == "test-minimap") plugin.StartCoroutine(MinimapFollowLab.Run());
            else if (command == "diagnose-building-runtime")
                plugin.StartCoroutine(BuildingRuntimeLab.RunDiagnostics());
            else if (command == "test-building-runtime")
                plugin.StartCoroutine(BuildingRuntimeLab.Run());
            else if (command == "test-difficulty-ramp")
                plugin.StartCoroutine(DifficultyRampLab.Run());
            else if (command == "test-sites") plugin.StartCoroutine(MapSiteVerification.Run());
            else if (command == "test-progression")
                plugin.StartCoroutine(ProgressionLab.Run());
            else if (command == "inspect-balance") BalanceLab.SaveEconomy();
            else if (command == "inspect-feedback") MapFeedbackLab.Save();
            else if (command == "test-cost-displays")
                plugin.StartCoroutine(MapFeedbackLab.CostDisplays());
            else if (command == "test-upgrades")
                plugin.StartCoroutine(BalanceLab.VerifyExtensionComposition());
            else if (command == "test-balance-funded")
                plugin.StartCoroutine(BalanceLab.RunCampaign(true, true, 417));
            else if (command == "test-balance-idle")
                plugin.StartCoroutine(BalanceLab.RunCampaign(false, true, 417));
            else if (command == "test-balance-native")
                plugin.StartCoroutine(BalanceLab.RunCampaign(true, false, 417));
            else if (command == "test-finale-funded")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, true, 417));
            else if (command == "test-finale-baseline")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, true, 417,
                    true));
            else if (command == "test-finale-candidate3")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, true, 417,
                    candidateTuning:3));
            else if (command == "test-finale-candidate5")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, true, 417,
                    candidateTuning:5));
            else if (command == "test-finale-idle")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", false, true, 417));
            else if (command == "test-finale-deployed")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, true, 417,
                    deployFinalPositions:true));
            else if (command == "test-finale-native")
                plugin.StartCoroutine(BalanceLab.ReplayFinale(
                    "balance-funded-pilot-extended-417-night30-plan.txt", true, false, 417));
            else if (command == "capture-finale")
            {
                // The resolution is requested before the capture coroutine starts, so the battle
                // frames are meant to be taken at 1920x1080.
                Screen.SetResolution(1920, 1080, false);
                plugin.StartCoroutine(BattleCaptureLab.Run());
            }
            else if (command == "test-opening")
                plugin.StartCoroutine(LabVerification.Opening());
            else if (command == "visual-review")
                plugin.StartCoroutine(LabVisualReview.Run());
            else if (command == "frontier-views")
                plugin.StartCoroutine(FrontierLab.Views());
            else if (command == "test-flyers")
                plugin.StartCoroutine(FrontierLab.Flyers());
            else if (command == "overview")
                FogOfWar.Instance?.SetLabOverview(true);
            else if (command == "fog-on")
                FogOfWar.Instance?.SetLabOverview(false);
            else if (command == "inspect-map")
            {
                // inspect-map writes three separate reports: the building diagnostics, the fog
                // description, and the gate description followed by its navigation probe.
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "building-diagnostics.txt"),
                    MapBuilder.BuildingDiagnostics());
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "fog-inspection.txt"),
                    FogOfWar.Instance.Describe());
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "gate-inspection.txt"),
                    GateDefense.Instance.Describe() + GateDefense.Instance.NavigationProbe());
            }
            else if (command == "validate") plugin.StartCoroutine(Validate());
            else if (command == "build-opening")
            {
                // First throws when no matching building exists. The exception is caught and
                // logged below, and since the castle and tower are looked up before any purchase,
                // a missing one means nothing is bought.
                var castle = MapBuilder.KeptBuildings.First(b => b.buildingName == "Castle Center");
                // Only a tower west of x = -40 qualifies, and only the first three houses south of
                // z = 0 in KeptBuildings order are taken.
                var tower = MapBuilder.KeptBuildings.First(b =>
                    b.buildingName == "Defense Tower" &&
                    b.transform.position.x < -40f);
                var houses = MapBuilder.KeptBuildings.Where(b =>
                    b.buildingName == "House" && b.transform.position.z < 0)
                    .Take(3);
                // Productive build phase:
                // castle, tower, and three village houses.
                foreach (var slot in new[] { castle, tower }.Concat(houses))
                {
                    // Slots that are already built are skipped, so repeating the command never
                    // upgrades them. Purchases use the game's paid path and simply do nothing once
                    // gold runs short.
                    if (slot.Level == 0) Buy(slot, true);
                }
            }
        }
        catch (Exception exception)
        { plugin.Log("Lab command failed: " + exception); }
    }

    /// <summary>
    /// Buys the next level of a slot only if it can be upgraded and the balance covers
    /// NextUpgradeOrBuildCost; otherwise it returns with nothing changed. With nativeLifecycle, the
    /// game's own build-and-pay call is used. Otherwise the first upgrade branch for the current
    /// level is forced, and the cost is deducted only if the level actually rose. Example: level 0,
    /// cost 5 and balance 12 end at level 1 with balance 7. Callers detect a failed purchase by
    /// comparing Level before and after.
    /// </summary>
    internal static void Buy(BuildSlot slot, bool nativeLifecycle = false)
    {
        if (!slot.CanBeUpgraded) return;
        int cost = slot.NextUpgradeOrBuildCost;
        if (PlayerInteraction.instance.Balance < cost) return;
        // Recorded before the upgrade, both to index the upgrade list and to tell afterwards
        // whether anything was built.
        int previousLevel = slot.Level;
        if (nativeLifecycle)
        {
            slot.TryToBuildOrUpgradeAndPay(
                PlayerInteraction.instance,
                forceFreeBuild: false);
        }
        else
        {
            slot.ForceManualUpgradeWithoutFeedbackEffects(slot.upgrades[previousLevel].upgradeBranches[0]);
        }
        // The native purchase pays by itself; only the forced upgrade is paid here.
        if (!nativeLifecycle && slot.Level > previousLevel)
            PlayerInteraction.instance.SpendCoins(cost);
    }

    /// <summary>
    /// Writes validation.txt covering three checks. For every A* graph, it reports whether each
    /// matching spawn route can reach its target. It reports whether every kept building lies
    /// inside the playable area, and whether every wave spawn has a prefab, a spawn line and a
    /// positive count. Each negative result adds one to the failure total.
    /// </summary>
    private static IEnumerator Validate()
    {
        var report = new System.Text.StringBuilder();
        int failures = 0;
        foreach (var graph in AstarPath.active.data.graphs)
        {
            // Graphs whose name contains Air are checked only against routes keyed air-..., and
            // every other graph only against the remaining routes.
            bool air = graph.name.Contains("Air");
            foreach (var route in MapBuilder.RouteSpawns.Where(r => r.Key.StartsWith("air-") == air))
            {
                var start = route.Value.position;
                var playerGraph = graph.name.Contains("Player");
                // Player and air graphs must reach the castle centre. Other graphs only need a
                // point 12 units outside the outer gate: west of gate 0 for west- routes and east
                // of gate 1 otherwise, with the gate centre's y used as world z. Example: a west
                // route with gate 0 at (-50, 6) targets (-62, 0, 6).
                var target = (playerGraph || air)
                    ? CastleCenter.CastleCenterPosition
                    : new Vector3(route.Key.StartsWith("west-")
                        ? MapBuilder.GateCenters[0].x - 12f : MapBuilder.GateCenters[1].x + 12f,
                        0f, route.Key.StartsWith("west-")
                        ? MapBuilder.GateCenters[0].y : MapBuilder.GateCenters[1].y);
                // Restricting the nearest-node lookups to this one graph stops a connection on
                // another graph from counting.
                var constraint = new NNConstraint { graphMask = GraphMask.FromGraphName(graph.name) };
                var startNode = AstarPath.active.GetNearest(start, constraint).node;
                var targetNode = AstarPath.active.GetNearest(target, constraint).node;
                // A missing node at either end counts as disconnected instead of being passed to
                // the path check.
                bool connected = startNode != null && targetNode != null &&
                    PathUtilities.IsPathPossible(startNode, targetNode);
                report.AppendLine($"{graph.name} | {route.Key} {start} -> {(playerGraph || air ? "castle" : "outer gate")} | connected={connected}");
                if (!connected) failures++;
            }
        }
        foreach (var building in MapBuilder.KeptBuildings)
        {
            bool inside = MapBuilder.Contains(new Vector2(
                building.transform.position.x, building.transform.position.z));
            report.AppendLine($"{building.buildingName} {building.transform.position} | inside playable area={inside}");
            if (!inside) failures++;
        }
        foreach (var spawn in EnemySpawner.instance.waves.SelectMany(w => w.spawns))
        {
            if (!spawn.enemyPrefab || !spawn.spawnLine || spawn.count < 1)
            { report.AppendLine("Invalid spawn"); failures++; }
        }
        // One frame is yielded before the report is written, so the file appears no sooner than
        // the frame after the command.
        yield return null;
        report.AppendLine("Failures=" + failures);
        File.WriteAllText(Path.Combine(Plugin.DataRoot, "validation.txt"), report.ToString());
        Plugin.Instance.Log("Navigation and placement validation complete: "
            + failures + " failures.");
    }

    /// <summary>
    /// Writes a one-shot snapshot to status.txt. The castle is found by name and First throws if it
    /// is absent; Tick logs that when the call comes from the command file.
    /// </summary>
    private static void Status()
    {
        var castle = MapBuilder.KeptBuildings.First(b => b.buildingName == "Castle Center");
        string text =
            "State=" + LocalGamestate.Instance.CurrentState +
            "\nWave=" + EnemySpawner.instance.Wavenumber +
            "\nTime=" + DayNightCycle.Instance.CurrentTimestate +
            "\nEnemies=" + EnemySpawner.instance.NumberOfEnemiesOnTheMap +
            "\nGold=" + PlayerInteraction.instance.Balance +
            "\nCastleHp=" + castle.GetComponentInChildren<Hp>(true).HpPercentage;
        File.WriteAllText(Path.Combine(Plugin.DataRoot, "status.txt"), text);
    }

    /// <summary>
    /// Funds and upgrades the listed defensive buildings, then plays every wave at lab speed. It
    /// appends one line per night to wave-test.txt and stops at the first night that does not end
    /// in daytime.
    /// </summary>
    private static IEnumerator TestWaves()
    {
        // Laboratory-only acceleration and funded builder. A real run still starts twelve gold.
        var report = new System.Text.StringBuilder("Functional wave test: defenses are upgraded for this test.\n");
        PlayerInteraction.instance.AddCoin(10000);
        foreach (var slot in MapBuilder.KeptBuildings.Where(b =>
            b.buildingName == "Castle Center" || b.buildingName == "Defense Tower" ||
            b.buildingName == "Barracks" || b.buildingName == "Archery Range" ||
            b.buildingName == "Wall").ToArray())
        {
            // Targets level 3, or fewer when the slot has fewer upgrade entries. The break stops a
            // slot that Buy cannot advance from looping forever. One frame is yielded per upgrade.
            while (slot.Level < Math.Min(3, slot.upgrades.Count))
            {
                int oldLevel = slot.Level;
                Buy(slot);
                if (slot.Level == oldLevel) break;
                yield return null;
            }
        }
        Time.timeScale = BalanceLab.LabSpeed;
        for (int i = 0; i < EnemySpawner.instance.WaveCount; i++)
        {
            while (DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Day) yield return null;
            // Night is forced as soon as day returns instead of waiting out the day.
            DayNightCycle.Instance.SwitchToNight();
            // This wait runs in scaled game time, unlike the real-time deadline below.
            yield return new WaitForSeconds(3f);
            // The 90-second limit is measured in real time, so timeScale does not change it. The
            // loop also ends when the game leaves the InGame state.
            float deadline = Time.realtimeSinceStartup + 90f;
            while (DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Night &&
                Time.realtimeSinceStartup < deadline && LocalGamestate.Instance.CurrentState == LocalGamestate.State.InGame)
                yield return new WaitForSecondsRealtime(1f);
            Status();
            // A night counts as finished only if day has returned. A timeout or a state change
            // leaves it false, and the test ends after this night's line is written.
            bool finished = DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day;
            report.AppendLine("Night " + (i + 1) + " finished=" + finished +
                " remainingEnemies=" + EnemySpawner.instance.NumberOfEnemiesOnTheMap +
                " state=" + LocalGamestate.Instance.CurrentState);
            // Only the second line of the fog description is kept for each night.
            if (FogOfWar.Instance) report.AppendLine(FogOfWar.Instance.Describe()
                .Split('\n')[1]);
            // The report is rewritten after every night, so partial results survive if the run
            // stops early.
            System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.DataRoot, "wave-test.txt"), report.ToString());
            Plugin.Instance.Log("Wave test: night " + (i + 1) + " finished=" + finished);
            if (!finished) break;
            yield return new WaitForSeconds(4f);
        }
        // Time scale is restored both when all waves finish and when the loop breaks early.
        Time.timeScale = 1f;
        report.AppendLine("Final state=" + LocalGamestate.Instance.CurrentState);
        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.DataRoot, "wave-test.txt"), report.ToString());
    }
}
