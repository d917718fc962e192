/*
 * Drives a live fog-of-war test run on the lab map as Unity coroutines. Run checks its
 * preconditions, funds and applies native upgrades through Upgrade, destroys and revives
 * buildings, spawns one enemy and moves the player, then queries FogOfWar. After each change it
 * yields at least one frame and calls ForceRefresh before reading fog state. Each outcome goes
 * through the local Check function into a shared report and PASS/FAIL counters, and a finally
 * block undoes temporary objects and writes the report file. CaptureViews takes two screenshots,
 * one of the plain player view and one with blueprint previews forced on.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza
{
    internal static class FogBuildingLab
    {
        /// <summary>
        /// Looks through child components, including inactive ones, and keeps only AutoAttackTower
        /// instances that are active and enabled. It flattens their target priorities and returns
        /// the largest range, or 0 when there are none; priorities of 10 and 14 give 14.
        /// </summary>
        static float NativeRange(BuildSlot slot) => slot.GetComponentsInChildren<AutoAttackTower>(true)
            .Where(a => a && a.isActiveAndEnabled).SelectMany(a => a.targetPriorities).Select(p => p.range)
            .DefaultIfEmpty(0).Max();

        /// <summary>
        /// Coins are added before the upgrade and the same cost is spent after it, so the upgrade
        /// never fails for lack of funds and the balance ends where it started. An unupgradable
        /// slot throws rather than being skipped silently.
        /// </summary>
        static void Upgrade(BuildSlot slot, int branch = 0)
        {
            if (!slot.CanBeUpgraded)
                throw new InvalidOperationException("Fog fixture cannot upgrade " + slot.name + " at " + slot.Level);
            // The cost is read before the upgrade, so the amount added and the amount spent are
            // the same value.
            int cost = slot.NextUpgradeOrBuildCost;
            PlayerInteraction.instance.AddCoin(cost);
            // The mill goes through the purchase command instead of the forced upgrade and pays
            // with the coins added above; the refund on the other path likewise keeps the balance
            // unchanged across an upgrade.
            if (slot.buildingName == "Mill") { LabCommands.Buy(slot, true); return; }
            // Level indexes the upgrades list, so a level-0 slot applies upgrades[0]; a branch
            // index past that tier's branch list throws from the list indexer.
            slot.ForceManualUpgradeWithoutFeedbackEffects(slot.upgrades[slot.Level].upgradeBranches[branch]);
            PlayerInteraction.instance.SpendCoins(cost);
        }

        internal static IEnumerator Run()
        {
            // These checks throw before the try block is entered, so a rejected start writes no
            // report file and runs no cleanup. Requiring every kept building at level 0 keeps the
            // radius and tier expectations below valid.
            if (!Plugin.Lab || !Plugin.Ready || !FogOfWar.Instance || BalanceLab.Running ||
                DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Day ||
                MapBuilder.KeptBuildings.Any(b => b.Level > 0))
                throw new InvalidOperationException("Fog building fixture requires a fresh idle daytime lab map.");
            var report = new StringBuilder("Live building sight fixture: funded deterministic native upgrades, native destruction/repair and one extra enemy. Not campaign balance or human play evidence.\n");
            // Counters shared with Check and the final summary line.
            int checks = 0, failures = 0;
            FogOfWar fog = FogOfWar.Instance;
            var kept = MapBuilder.KeptBuildings;
            // Set only as the last step of the try, so the finally block can tell a full run from
            // one cut short by an exception or by the coroutine being stopped.
            bool completed = false;
            // Held outside the try so the finally block can find and remove the spawned enemy and
            // the temporary perk.
            BuildSlot castle = null, mill = null, tower = null;
            GameObject opponent = null;
            Equippable temporaryPerk = null;
            // The start position is the distance reference for picking far buildings and the place
            // the player is teleported back to.
            Vector3 originalPlayer = PlayerMovement.instance.transform.position;
            float[] towerOriginalRanges = null;
            // Records one result: counts it, counts failures, and appends a PASS or FAIL line to
            // the report.
            void Check(bool valid, string description)
            {
                checks++;
                if (!valid) failures++;
                report.AppendLine((valid ? "PASS " : "FAIL ") + description);
            }
            try
            {
                fog.SetLabOverview(false);
                fog.ForceRefresh();
                Check(fog.AliveBuildingCount == 0, "Fresh map has only the unchanged 7.5m player scout source");
                // First house that is out of sight; First throws if every house is already
                // visible.
                BuildSlot house = kept.First(s => s.buildingName == "House" && !fog.IsCurrentlyVisible(s.transform.position));
                float houseMistOpacity = fog.MistOpacityAt(house.transform.position);
                // The global held-blueprint flag is saved and restored in finally, so toggling it
                // here never outlasts these checks.
                bool originalHeld = BuildingInteractor.displayAllBuildPreviews;
                try
                {
                    BuildingInteractor.displayAllBuildPreviews = false;
                    Check(!fog.CanPreview(house), "An unseen native site is masked when the blueprint action is released");
                    BuildingInteractor.displayAllBuildPreviews = true;
                    Check(fog.BlueprintsHeld && fog.CanPreview(house), "The native held blueprint action allows its silhouette through fog");
                    Check(!fog.IsCurrentlyVisible(house.transform.position) &&
                          fog.MistOpacityAt(house.transform.position) == houseMistOpacity &&
                          house.Level == 0,
                          "Blueprint hold changes neither terrain sight, opacity nor construction");
                    BuildingInteractor.displayAllBuildPreviews = false;
                    Check(!fog.CanPreview(house), "Releasing the blueprint action immediately masks an unseen preview again");
                }
                finally { BuildingInteractor.displayAllBuildPreviews = originalHeld; }
                var interactor = house.GetComponentsInChildren<BuildingInteractor>(true).First();
                Check(interactor.previewMaterial && interactor.previewMaterial.renderQueue > 3100,
                    "Native blueprint shader is queued after mist for silhouettes");
                report.AppendLine("Blueprint material shader=" + interactor.previewMaterial.shader.name +
                                  " queue=" + interactor.previewMaterial.renderQueue);
                // Upgrades the castle through every tier. Each tier must give a larger radius
                // equal to 12 + (Level - 1) * 3, so tier 1 gives 12 and tier 3 gives 18.
                castle = kept.First(b => b.buildingName == "Castle Center");
                float previousRadius = 0;
                while (castle.Level < castle.upgrades.Count)
                {
                    Upgrade(castle);
                    yield return null;
                    fog.ForceRefresh();
                    float radius = fog.BuildingVisionRadius(castle);
                    Check(fog.IsLivingBuilding(castle) && radius > previousRadius && radius == 12 + (castle.Level - 1) * 3,
                        "Castle tier " + castle.Level + " has growing circular sight: " + radius);
                    previousRadius = radius;
                }
                // The exact health value is saved so SetHpTo can put it back after the
                // zero-percentage probe.
                var castleHealth = castle.BuildingParent.GetComponent<Hp>();
                float castleHealthValue = castleHealth.HpValue;
                castleHealth.HpPercentage = 0;
                fog.ForceRefresh();
                Check(!fog.IsLivingBuilding(castle) && !fog.BuildingReveals(castle, castle.transform.position),
                    "Castle zero-health state contributes no sight (state probe avoids ending this fixture)");
                castleHealth.SetHpTo(castleHealthValue);
                fog.ForceRefresh();
                Check(fog.IsLivingBuilding(castle), "Restoring castle health restores its live source");

                // Like the other circular targets except Field, the mill is the one farthest from
                // the player's start, measured by squared distance.
                mill = kept.Where(b => b.buildingName == "Mill")
                    .OrderByDescending(b => (b.transform.position - originalPlayer).sqrMagnitude).First();
                (string Building, float Radius)[] expectedRadii = {("House",7.5f),("Mill",7.5f),("Barracks",9.375f),("Archery Range",9.375f),
                                     ("Field",5f),("Wall",0f)};
                foreach (var entry in expectedRadii)
                {
                    // The field is only reached once the chosen mill is at level 2; the target is
                    // then an active field whose ActivatorBuilding is that mill.
                    if (entry.Building == "Field")
                        while (mill.Level < 2) { Upgrade(mill); yield return null; }
                    BuildSlot target = entry.Building == "Field"
                        ? kept.First(b => b.buildingName == "Field" && b.ActivatorBuilding == mill &&
                                          b.gameObject.activeInHierarchy)
                        : entry.Building == "Mill" ? mill
                        : kept.Where(b => b.buildingName == entry.Building)
                              .OrderByDescending(b => (b.transform.position - originalPlayer).sqrMagnitude).First();
                    // Builds the target only when its building parent is inactive or its level is
                    // 0, so a site that is already built is not upgraded again.
                    if (!target.BuildingParent.activeInHierarchy || target.Level == 0) Upgrade(target);
                    yield return null;
                    fog.ForceRefresh();
                    Check(fog.IsLivingBuilding(target) && fog.BuildingReveals(target, target.transform.position),
                        entry.Building + " built native site supplies its own live sight");
                    // A radius of 0 marks the wall, which is checked against its gate span shape
                    // instead of a circle.
                    if (entry.Radius > 0)
                    {
                        float radius = fog.BuildingVisionRadius(target);
                        Check(Mathf.Abs(radius - entry.Radius) < 0.001f, entry.Building + " sight radius=" + radius +
                            " matches requested civilian scale");
                        // Probes 0.1 inside and 0.1 outside the radius along +x; for a 7.5 house,
                        // 7.4 must be revealed and 7.6 must not.
                        Check(fog.BuildingReveals(target, target.transform.position + Vector3.right * (radius - .1f)) &&
                              !fog.BuildingReveals(target, target.transform.position + Vector3.right * (radius + .1f)),
                            entry.Building + " circle has the expected precise outer limit");
                    }
                    else
                    {
                        // The gate is probed at 12% of the way from the left cliff to the right
                        // cliff, which must be seen, and at one metre beyond the vision radius
                        // along the span normal from its centre, which must not.
                        GateDefense.GateSpan span = GateDefense.Instance.Spans.First(s => s.Slot == target);
                        Check(fog.BuildingReveals(target, Vector3.Lerp(span.LeftCliff, span.RightCliff, .12f)) &&
                              !fog.BuildingReveals(target, span.Center + span.Normal * (fog.BuildingVisionRadius(target) + 1f)),
                              "Gate sight follows its long masonry footprint and stays narrow across the approach");
                    }
                    var health = target.BuildingParent.GetComponent<Hp>();
                    Check(health, entry.Building + " has native destructible health");
                    if (health)
                    {
                        // Invulnerability is cleared first so TakeDamage(float.MaxValue) really
                        // brings health to zero. Each of the damage and revive steps is followed
                        // by a frame and a refresh before its check.
                        health.MakeInvulerable(false);
                        health.TakeDamage(float.MaxValue);
                        yield return null;
                        fog.ForceRefresh();
                        Check(health.HpValue <= 0f && !fog.IsLivingBuilding(target) && !fog.BuildingReveals(target, target.transform.position),
                            entry.Building + " native destruction removes its source");
                        health.Revive(true, 1f);
                        yield return null;
                        fog.ForceRefresh();
                        Check(health.HpValue > 0f && fog.IsLivingBuilding(target) && fog.BuildingReveals(target, target.transform.position),
                            entry.Building + " native repair restores its source");
                    }
                }

                // Tiers before NativeTierCount are the native range steps; the branch count is
                // read at the last native tier. The run needs at least max(3, branches) towers, or
                // towers[towerIndex] throws.
                BuildSlot[] towers = kept.Where(b => b.buildingName == "Defense Tower").ToArray();
                int rangeSteps = towers[0].GetComponent<ExtendedBuildingState>().NativeTierCount;
                int branches = towers[0].upgrades[rangeSteps - 1].upgradeBranches.Count;
                int towerSlotCount = Math.Max(3, branches);
                for (int towerIndex = 0; towerIndex < towerSlotCount; towerIndex++)
                {
                    var target = towers[towerIndex];
                    while (target.Level < rangeSteps)
                    {
                        // Only the last native step uses a branch other than 0: towerIndex %
                        // branches, so with 2 branches towers 0, 1 and 2 take branches 0, 1 and 0.
                        int branch = target.Level == rangeSteps - 1 ? towerIndex % branches : 0;
                        Upgrade(target, branch);
                        yield return null;
                        fog.ForceRefresh();
                        float nativeRange = NativeRange(target);
                        // Sight must be 75% of the actual range, with a tolerance of 0.001; a
                        // range of 20 expects 15.
                        Check(nativeRange > 0 && Mathf.Abs(fog.TowerVisionRadius(target) - nativeRange * .75f) < .001f,
                            target.name + " native tier " + target.Level + " branch " + branch +
                            " sight follows 75% of actual range " + nativeRange);
                    }

                    var extended = target.GetComponent<ExtendedBuildingState>();
                    // The upgrade past the native tiers takes branch towerIndex % 3, so three
                    // towers cover outcomes 0, 1 and 2. Only outcome 2 expects a fixed bonus on
                    // top of 75% of range: 22 here, and 36 after the next upgrade. A range of 20
                    // with outcome 2 expects 37, then 51.
                    int outcome = towerIndex % 3;
                    Upgrade(target, outcome);
                    yield return null;
                    // The extended state is refreshed before the fog refresh, so the fog reads the
                    // new role and tier.
                    extended.Refresh();
                    fog.ForceRefresh();
                    Check(Mathf.Abs(fog.TowerVisionRadius(target) -
                          NativeRange(target)*.75f - (outcome == 2 ? 22 : 0)) < .001f,
                        "Specialization " + extended.Role + " uses 75% final native range and its unchanged deliberate Beacon bonus");
                    Upgrade(target, 0);
                    yield return null;
                    extended.Refresh();
                    fog.ForceRefresh();
                    Check(Mathf.Abs(fog.TowerVisionRadius(target) -
                          NativeRange(target)*.75f - (outcome == 2 ? 36 : 0)) < .001f,
                        "Masterwork " + extended.Role + " preserves 75% native range and unchanged bonus");

                    // The same destroy-and-revive cycle as the civilian buildings; the repaired
                    // tower must return to its full upgraded radius, bonus included.
                    var health = target.BuildingParent.GetComponent<Hp>();
                    health.MakeInvulerable(false);
                    health.TakeDamage(float.MaxValue);
                    yield return null;
                    fog.ForceRefresh();
                    Check(!fog.IsLivingBuilding(target), "Destroyed " + extended.Role + " tower loses sight");
                    health.Revive(true, 1f);
                    yield return null;
                    fog.ForceRefresh();
                    Check(fog.IsLivingBuilding(target) && Mathf.Abs(fog.TowerVisionRadius(target) -
                          NativeRange(target)*.75f - (outcome == 2 ? 36 : 0)) < .001f,
                        "Repaired " + extended.Role + " tower restores sight at its actual upgraded range");
                }

                tower = towers[0];
                var autoAttack = tower.GetComponentsInChildren<AutoAttackTower>(true).First(a => a.isActiveAndEnabled);
                var priorities = autoAttack.targetPriorities.ToArray();
                // The ranges are copied before the perk is added, so they can be written back once
                // the test is done.
                towerOriginalRanges = priorities.Select(p => p.range).ToArray();
                float beforeRange = fog.TowerVisionRadius(tower);
                // Builds a runtime Equippable, marks it equipped, and attaches a PerkRangeModifyer
                // with a 1.4 multiplier to the active attack component. After one frame the fog
                // should follow the new native range without any level change.
                temporaryPerk = ScriptableObject.CreateInstance<Equippable>();
                temporaryPerk.name = "Fog fixture temporary native range perk";
                PerkManager.SetEquipped(temporaryPerk, true);
                var perk = autoAttack.gameObject.AddComponent<PerkRangeModifyer>();
                perk.requiredPerk = temporaryPerk;
                perk.autoAttack = autoAttack;
                perk.rangeMultiplyer = 1.4f;
                yield return null;
                fog.ForceRefresh();
                Check(Mathf.Abs(fog.TowerVisionRadius(tower) - NativeRange(tower)*.75f) < .001f && fog.TowerVisionRadius(tower) > beforeRange,
                    "Native PerkRangeModifyer changes sight to 75% of its new range at unchanged tower level (temporary fixture perk)");
                // The priority ranges are set back by hand from the saved copy, and only then is
                // the perk unequipped and destroyed. Clearing temporaryPerk stops the finally
                // block from handling it again.
                for (int i = 0; i < priorities.Length; i++) priorities[i].range = towerOriginalRanges[i];
                PerkManager.SetEquipped(temporaryPerk, false);
                UnityEngine.Object.Destroy(temporaryPerk);
                temporaryPerk = null;
                fog.ForceRefresh();
                Check(Mathf.Abs(fog.TowerVisionRadius(tower) - beforeRange) < .001f,
                    "Removing the fixture range modifier restores actual sight without a level change");

                // The enemy is spawned from the first authored wave's first spawn prefab, at the
                // first route spawn point that is out of sight; First throws if every spawn point
                // is visible.
                Vector3 farEnemy = MapBuilder.RouteSpawns.Values.Select(t => t.position)
                    .First(p => !fog.IsCurrentlyVisible(p));
                opponent = UnityEngine.Object.Instantiate(MapBuilder.AuthoredWaves[0].spawns[0].enemyPrefab,
                    farEnemy, Quaternion.identity);
                yield return null;
                // Path movement is turned off after the first frame so the enemy stays where the
                // visibility probes expect it, and its settled position is read again after the
                // short real-time wait.
                foreach (var movement in opponent.GetComponentsInChildren<PathfindMovement>()) movement.enabled = false;
                yield return new WaitForSecondsRealtime(.1f);
                fog.ForceRefresh();
                farEnemy = opponent.transform.position;
                Check(!fog.IsCurrentlyVisible(farEnemy) && fog.MistOpacityAt(farEnemy) > .95f && !fog.HasVisibleEnemyGeometry(opponent.transform) &&
                      fog.NativeGpuRegistrations(opponent.transform) == 0,
                      "Unseen enemy has opaque mist and no direct or native GPU draw registrations");
                Check(opponent.activeInHierarchy && opponent.GetComponent<Hp>().HpValue > 0f,
                      "Fog leaves native enemy existence and health intact");
                bool heldBlueprintsForEnemyCheck = BuildingInteractor.displayAllBuildPreviews;
                // With blueprints held, PrepareGpuDraw is called directly rather than waiting a
                // frame, so the enemy draw check runs under the held flag.
                BuildingInteractor.displayAllBuildPreviews = true;
                fog.PrepareGpuDraw();
                Check(!fog.HasVisibleEnemyGeometry(opponent.transform) && fog.NativeGpuRegistrations(opponent.transform) == 0 &&
                      fog.MistOpacityAt(farEnemy) > .95f,
                      "Held blueprint silhouettes reveal neither enemy GPU geometry nor terrain");
                BuildingInteractor.displayAllBuildPreviews = heldBlueprintsForEnemyCheck;
                // The player is placed 10 m to the side and 1 m up, where the enemy must stay
                // hidden, then 4 m away, where it must appear, then back at the start, where it
                // must vanish again.
                PlayerMovement.instance.TeleportTo(farEnemy + new Vector3(10, 1, 0));
                yield return new WaitForSecondsRealtime(.08f);
                fog.ForceRefresh();
                Check(!fog.IsCurrentlyVisible(farEnemy), "Scout still cannot see an enemy ten metres away");
                PlayerMovement.instance.TeleportTo(farEnemy + new Vector3(4, 1, 0));
                yield return new WaitForSecondsRealtime(.08f);
                fog.ForceRefresh();
                Check(fog.IsCurrentlyVisible(farEnemy) && fog.MistOpacityAt(farEnemy) < .2f &&
                      fog.HasVisibleEnemyGeometry(opponent.transform) &&
                      fog.NativeGpuRegistrations(opponent.transform) > 0,
                      "Scout restores both the uploaded terrain opening and native GPU registrations");
                PlayerMovement.instance.TeleportTo(originalPlayer);
                yield return new WaitForSecondsRealtime(.08f);
                fog.ForceRefresh();
                Check(!fog.IsCurrentlyVisible(farEnemy) && fog.MistOpacityAt(farEnemy) > .95f &&
                      !fog.HasVisibleEnemyGeometry(opponent.transform) && fog.NativeGpuRegistrations(opponent.transform) == 0,
                      "Leaving closes the old opening and native GPU meshes with no exploration memory");
                // Nulled after destruction so the finally block does not destroy it a second time.
                UnityEngine.Object.Destroy(opponent);
                opponent = null;

                int baselineUploads = fog.TextureUploads;
                // 24 teleports, each 0.22 m further along x and 0.04 s apart (about one second in
                // all). At least 20 uploads are required, roughly 20 per second.
                for (int i = 0; i < 24; i++)
                {
                    PlayerMovement.instance.TeleportTo(farEnemy + new Vector3(i * .22f, 1, 0));
                    yield return new WaitForSecondsRealtime(.04f);
                }
                fog.ForceRefresh();
                Check(fog.TextureUploads - baselineUploads >= 20,
                      "Moving scout receives responsive texture updates above the former 5Hz rate");
                Check(fog.LastTextureCellsUpdated < 1000,
                      "Moving-only refresh recomputes fewer than 1,000 local cells");
                int movingUploads = fog.TextureUploads;
                // No ForceRefresh comes before this check, so only uploads the fog makes by itself
                // during 0.15 s of standing still are counted.
                yield return new WaitForSecondsRealtime(.15f);
                Check(fog.TextureUploads == movingUploads, "Stationary unchanged sight performs no redundant texture uploads");

                // Collects every mesh renderer under the map root, inactive ones included, whose
                // name contains scree in any letter case.
                var mistedScree = MapBuilder.Root.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(r => r.name.IndexOf("scree", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                // MistHeight is the height every renderer named scree must stay under to count as
                // covered by ground mist.
                Check(mistedScree.Length > 0 && mistedScree.All(r => r.bounds.max.y < FogOfWar.MistHeight),
                      "Ground mist covers authored small scree without hiding native trees or ridges");

                report.AppendLine(fog.Describe());
                completed = true;
            }
            finally
            {
                // The finally block runs on normal completion and on any exception or interruption
                // alike. An unfinished run is logged as one extra failure. Cleanup covers the
                // enemy, the perk and the player position; upgrades and coins spent are left as
                // they are.
                if (!completed) Check(false, "Fixture did not reach its end; inspect the native log for the exception or interruption");
                if (opponent) UnityEngine.Object.Destroy(opponent);
                if (temporaryPerk) { PerkManager.SetEquipped(temporaryPerk, false); UnityEngine.Object.Destroy(temporaryPerk); }
                if (PlayerMovement.instance) PlayerMovement.instance.TeleportTo(originalPlayer);
                fog.ForceRefresh();
                report.AppendLine("SUMMARY checks=" + checks + " failures=" + failures +
                                  "; funded buildings remain in this disposable fixture.");
                // The report goes to the plugin data folder, replacing the file from any earlier
                // run.
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "fog-building-test.txt"), report.ToString());
                Plugin.Instance.Log("Fog building fixture: " + checks + " checks, " + failures + " failures.");
            }
        }

        /// <summary>
        /// Clears the camera rig's target and zoom overrides and turns the overview off, then waits
        /// two real seconds before the player-view screenshot. After that it forces blueprint
        /// previews for 12 frames and captures a second image on frame 6.
        /// </summary>
        internal static IEnumerator CaptureViews()
        {
            if (!Plugin.Lab || !Plugin.Ready || BalanceLab.Running || !FogOfWar.Instance)
                throw new InvalidOperationException("Fog views require an idle lab map.");
            var rig = UnityEngine.Object.FindObjectOfType<CameraRig>();
            rig.overrideCameraTarget = null;
            rig.overrideZoom = -1;
            FogOfWar.Instance.SetLabOverview(false);
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.DataRoot, "fog-native-player.png"));
            yield return new WaitForSecondsRealtime(.25f);
            // currentState is read through reflection by its field name, once per interactor in
            // each frame.
            var stateField = AccessTools.Field(typeof(BuildingInteractor), "currentState");
            BuildingInteractor[] interactors = MapBuilder.KeptBuildings
                .SelectMany(s => s.GetComponentsInChildren<BuildingInteractor>(true))
                .ToArray();
            bool originalHeld = BuildingInteractor.displayAllBuildPreviews;
            int previews = 0;
            try
            {
                for (int frame = 0; frame < 12; frame++)
                {
                    BuildingInteractor.displayAllBuildPreviews = true;
                    // Reset each frame, so the count written to the text file comes from the last
                    // of the 12 frames.
                    previews = 0;
                    foreach (var interactor in interactors)
                    {
                        // Skips destroyed, inactive or disabled interactors, those not in the
                        // blueprint state, and those whose target building is upgraded by an
                        // activator; only the rest call PreviewSelf.
                        if (!interactor || !interactor.isActiveAndEnabled ||
                            (BuildingInteractor.InteractionState)stateField.GetValue(interactor) !=
                                BuildingInteractor.InteractionState.blueprint ||
                            interactor.targetBuilding.ActivatorUpgradesThis) continue;
                        interactor.PreviewSelf();
                        previews++;
                    }
                    // Screenshots are saved at the end of the frame, after six earlier frames of
                    // forced previews have been drawn.
                    if (frame == 6)
                        ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.DataRoot, "fog-native-blueprints.png"));
                    yield return null;
                }
            }
            finally { BuildingInteractor.displayAllBuildPreviews = originalHeld; }
            File.WriteAllText(Path.Combine(Plugin.DataRoot, "fog-native-view.txt"),
                "Native player camera/zoom restored. Blueprint image uses a synthetic held-action flag and actual native PreviewSelf calls; no OS input or physical binding test. Eligible previews=" + previews + "\n" + FogOfWar.Instance.Describe());
            Plugin.Instance.Log("Fog player/held-action views captured; camera remains native.");
        }
    }
}
