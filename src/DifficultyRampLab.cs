/*
 * Runs a lab-only coroutine that checks the enemy difficulty bands by spawning real enemies
 * through the game's own Spawn path. It records each check as PASS or FAIL in a text report under
 * Plugin.DataRoot. Run drives the Verify iterator with an explicit stack, so nested measuring
 * coroutines run inline and Unity only sees their leaf yields. Verify first checks the static
 * night tables and their native views. It then spawns unscaled controls and scaled enemies against
 * a disposable high-health target, compares measured HP loss, and at the end confirms that
 * prefabs, shared weapons and global state were left unchanged. The Execution object carries any
 * exception from Run into Verify's cleanup, and carries back whether the final report was written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

/// <summary>
/// Lab-only behavioral verification for enemy difficulty. The retained
/// MapBuilder assets are deliberately reused with synthetic zero-coin spawns,
/// so this probes native counts, elite selection, gold and timing
/// metadata without simulating a full campaign run.
/// </summary>
internal static class DifficultyRampLab {
    /// <summary>
    /// Re-entry guard: a second Run started while one is active yields nothing. It is cleared only
    /// in Run's finally block.
    /// </summary>
    static bool running;

    /// <summary>
    /// Trampoline over the Verify iterator. Each step calls MoveNext on the top enumerator. A
    /// yielded IEnumerator is pushed and driven next, a finished enumerator is popped and disposed,
    /// and any other value (null for one frame) is handed to Unity. For example, when Verify yields
    /// MeasureNativeHit, that iterator's frame waits surface here while Verify stays paused below
    /// it on the stack.
    /// </summary>
    internal static IEnumerator Run() {
        if (running) {
            yield break;
        }
        running = true;
        var execution = new Execution();
        var pending = new Stack<IEnumerator>();
        pending.Push(Verify(execution));
        try {
            while (pending.Count > 0) {
                var enumerator = pending.Peek();
                bool moved;
                object current = null;
                // An exception from any level stops the run. It is stored rather than rethrown, so
                // the finally block below can still unwind and write the report.
                try {
                    moved = enumerator.MoveNext();
                    if (moved) {
                        current = enumerator.Current;
                    }
                } catch (Exception ex) {
                    execution.Error = ex;
                    break;
                }

                if (!moved) {
                    pending.Pop();
                    (enumerator as IDisposable)?.Dispose();
                } else if (current is IEnumerator nested) {
                    pending.Push(nested);
                } else {
                    yield return current;
                }
            }
        } finally {
            // Popping from the top disposes the innermost enumerator first. When Verify is
            // disposed while paused inside its try, its own finally block runs and writes the full
            // report with the stored error.
            while (pending.Count > 0) {
                try {
                    (pending.Pop() as IDisposable)?.Dispose();
                } catch (Exception ex) {
                    execution.Error = execution.Error ?? ex;
                }
            }
            // This fallback only matters when Verify never reached its cleanup, for example when
            // its precondition check throws before the try. It writes a one-failure summary to the
            // same file Verify would have used.
            if (!execution.ReportWritten) {
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "difficulty-ramp-test.txt"),
                    "FAIL fixture did not reach its report/cleanup scope: " + execution.Error + "\nSUMMARY checks=1 failures=1 completed=False\n");
            }
            if (execution.Error != null) {
                Plugin.Instance.Log("Difficulty ramp fixture exception: " + execution.Error);
            }
            running = false;
        }
    }

    /// <summary>
    /// Shared between Run and Verify. Run fills Error when any level throws, and Verify's cleanup
    /// sets ReportWritten once its report is on disk.
    /// </summary>
    private sealed class Execution {
        internal Exception Error;
        internal bool ReportWritten;
    }

    /// <summary>
    /// Checks run in order: static per-night tables, native wave info and screen markers,
    /// exclusions, per-band HP and damage, mutations, finale roles, inherited nights for death and
    /// summon children, and finally invariance of prefabs and globals. Everything after the
    /// preconditions sits in a try whose finally block restores the spawner state and writes the
    /// report.
    /// </summary>
    private static IEnumerator Verify(Execution execution) {
        // These preconditions throw before the try block, so nothing has been created yet and Run
        // writes the fallback failure file instead.
        if (!Plugin.Lab || !Plugin.Ready || BalanceLab.Running || EnemySpawner.instance.Wavenumber != -1 ||
            EnemySpawner.instance.SpawningInProgress || TagManager.instance.EnemyUnits.Any(e => e)) {
            throw new InvalidOperationException("Difficulty fixture requires a fresh idle isolated lab map.");
        }

        var report = new StringBuilder("Enemy difficulty mechanics fixture. Temporary native spawns and disposable high-health targets; no campaign or human-difficulty inference.\n");
        // This is the same file Run's fallback writes, so a complete report replaces any earlier
        // fallback or partial output.
        string path = Path.Combine(Plugin.DataRoot, "difficulty-ramp-test.txt");
        int checks = 0;
        int failures = 0;
        bool completed = false;
        // Every GameObject spawned here is listed so the finally block can destroy whatever an
        // aborted run left behind.
        var created = new List<GameObject>();

        // Counts every check and appends one PASS or FAIL line. A failure never stops the run, so
        // later checks still report.
        void Check(bool pass, string message) {
            checks++;
            if (!pass) {
                failures++;
            }
            report.AppendLine((pass ? "PASS " : "FAIL ") + message);
        }

        // Spawns exactly one enemy through a one-unit native Spawn. A night of 0 skips
        // EnemyDifficulty.Register, which gives an unscaled control. Any positive night registers
        // the spawn so its unit gets that night's band. The new unit is found by diffing
        // EnemyUnits against a snapshot taken before Update. Single throws if zero or several new
        // units appear, and that throw aborts the run.
        TaggedObject CreateNative(string enemy, int night, bool elite, bool mutations) {
            var before = new HashSet<TaggedObject>(TagManager.instance.EnemyUnits);
            var spawn = new Spawn(MapBuilder.EnemyPrefabs[enemy], MapBuilder.RouteSpawns["west-low"], 1, 0.5f, 0, 0f,
                elite);
            if (night > 0) {
                EnemyDifficulty.Register(spawn, night);
            }
            spawn.Reset(true);
            // The three private mutation flags are set after Reset and before Update, so they are
            // in place for the frame that emits the unit.
            if (mutations) {
                AccessTools.Field(typeof(Spawn), "tauntTheTurtle").SetValue(spawn, true);
                AccessTools.Field(typeof(Spawn), "tauntTheTiger").SetValue(spawn, true);
                AccessTools.Field(typeof(Spawn), "prayToWarGods").SetValue(spawn, true);
            }
            spawn.Update(1f);
            var unit = TagManager.instance.EnemyUnits.Single(e => e && !before.Contains(e));
            created.Add(unit.gameObject);
            Check(spawn.Finished && spawn.SpawnedUnits == 1, enemy + " native Spawn.Update emitted exactly one enemy");
            return unit;
        }

        // Measured damage should come only from the explicit OnAttack call. As a worked distance,
        // a melee enemy whose shortest positive reach is 4 stands at min(3, 2) = 2 units, a reach
        // of 10 gives 3, and any weapon with a positive projectileSpeed stands at 8.
        static void Engage(TaggedObject enemy, Hp target) {
            // Stop native movement and autonomous attacks, then set the enemy
            // beside the target: eight units for projectile weapons, otherwise
            // within half of its shortest attack reach.
            foreach (var movement in enemy.GetComponentsInChildren<PathfindMovement>(true)) {
                movement.enabled = false;
            }
            foreach (var aggression in enemy.GetComponentsInChildren<AutoAttack>(true)) {
                aggression.enabled = false;
            }
            var attack = enemy.GetComponentsInChildren<AutoAttack>(true).First(a => a.weapon);
            float shortestReach = attack.targetPriorities.Where(p => p.range > 0f).Min(p => p.range);
            float distance = attack.weapon.projectileSpeed > 0f ? 8f :
                Mathf.Min(3f, shortestReach * 0.5f);
            enemy.transform.position = target.transform.position + Vector3.left * distance;
        }

        // Relative tolerance of 0.1 percent with a floor of 0.02. For b = 10000 this allows a
        // difference of up to 10. For b = 5 it allows 0.02.
        static bool Close(float a, float b) {
            return Mathf.Abs(a - b) <= Mathf.Max(0.02f, Mathf.Abs(b) * 0.001f);
        }

        // Invariant culture with up to four decimals, so the report reads the same on any locale.
        // 2.5 prints as "2.5" and 1.23456 as "1.2346".
        static string Num(float value) {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        // Builds a string fingerprint of a weapon: each damage rule as tags:added:multiplier,
        // joined by semicolons, then the direct-rule count, projectile speed and blacksmith
        // effect. Fingerprints taken before the tests are compared at the end to show the shared
        // weapons were not changed.
        static string WeaponState(Weapon weapon) {
            return string.Join(";", weapon.directDamage.Concat(weapon.splashDamage).Select(d =>
                    string.Join(",", d.requiredTags) + ":" + Num(d.damageAdded) + ":" + Num(d.damageMultiplyer))) +
                "/" + weapon.directDamage.Count + "/" + Num(weapon.projectileSpeed) + "/" + weapon.blacksmithEffect;
        }

        // Fires one native attack at the target and passes the HP drop to record. The caller reads
        // the value only after this iterator has finished, because the trampoline runs it to
        // completion before resuming the caller. Direct-damage weapons hit the target object, so
        // the target's collider stays disabled. Splash-only weapons need a physical collider on a
        // layer their splash mask accepts, so that path first prepares the target.
        IEnumerator MeasureNativeHit(AutoAttack attack, Hp target, Action<float> record) {
            var collider = target.GetComponent<BoxCollider>();
            // Splash-only means no direct damage rule and at least one splash rule. A weapon with
            // both kinds goes down the direct path.
            bool splashOnly = attack.weapon.directDamage.Count == 0 && attack.weapon.splashDamage.Count > 0;
            collider.enabled = splashOnly;
            // Only on the splash path is the collider registered for distance measurement, so the
            // reach check below measures to its surface.
            target.TaggedObj.colliderForBigOjectsToMeasureDistance = splashOnly ? collider : null;
            if (splashOnly) {
                var fxAreas = attack.weapon.fxSpawnOnAttacker.GetComponentsInChildren<SplashDamageArea>(true);
                // Combines the layer masks of every splash area in the attacker FX prefab into one
                // mask. A candidate collider on layer 9 qualifies when bit 1 << 9 = 512 is set in
                // it.
                int layers = fxAreas.Aggregate(0, (mask, area) => mask | area.layerMaskRecieveDamage.value);
                foreach (var area in fxAreas) {
                    report.AppendLine("SPLASH PREFAB name=" + area.name + " active=" + area.gameObject.activeSelf +
                        " mask=" + area.layerMaskRecieveDamage.value + " shape=" + area.shape +
                        " radius=" + Num(area.sphereRadius) + " box=" + area.boxSize +
                        " local=" + area.transform.localPosition);
                }
                // MapBuilder substitutes buildings, so the kept sites' private
                // damage colliders are the native source for the splash layer.
                var colliderField = AccessTools.Field(typeof(BuildSlot), "damageCollider");
                var mainField = AccessTools.Field(typeof(BuildSlot), "mainCollider");
                var splashSites = MapBuilder.KeptBuildings
                    .Select(s => (Site: s, Collider: colliderField.GetValue(s) as BoxCollider,
                        Main: mainField.GetValue(s) as BoxCollider))
                    .Where(p => p.Collider != null).ToArray();
                foreach (var site in splashSites.Take(4)) {
                    report.AppendLine("NATIVE SPLASH TARGET site=" + site.Site.name +
                        " damage=" + site.Collider.name + " layer=" + site.Collider.gameObject.layer +
                        " active=" + site.Collider.gameObject.activeInHierarchy +
                        " defaultParentHp=" + (bool)site.Collider.GetComponentInParent<Hp>() +
                        " includingInactiveParentHp=" + (bool)site.Collider.GetComponentInParent<Hp>(true) +
                        " main=" + (site.Main ? site.Main.name : "none") +
                        " mainLayer=" + (site.Main ? site.Main.gameObject.layer : -1));
                }
                var nativeBuilding = splashSites.Select(p => p.Collider).FirstOrDefault(c =>
                    c.GetComponentInParent<Hp>(true) && (layers & (1 << c.gameObject.layer)) != 0);
                // When no kept site offers a usable layer, a partial report marked pending is
                // written and the hit records 0. The caller's own positive-damage checks then
                // fail, and the final report later replaces this file.
                Check(nativeBuilding, attack.name + " native damage collider including inactive Hp parents matches original splash mask=" + layers);
                if (!nativeBuilding) {
                    record(0f);
                    File.WriteAllText(path, report + "\nSUMMARY completed=False failures=" +
                        failures + " pending=True\n");
                    yield break;
                }
                // Moving the target onto the native damage collider's layer is what lets the
                // splash area's mask pick it up.
                target.gameObject.layer = nativeBuilding.gameObject.layer;
                // Pushes the position set by Engage and the collider changes into the physics
                // scene before the distance is measured and the attack fires.
                Physics.SyncTransforms();
                float reach = attack.targetPriorities.Where(p => p.range > 0f).Min(p => p.range);
                float distance = TagManager.instance.MeasureDistanceToTaggedObject(target.TaggedObj, attack.transform.position);
                Check(fxAreas.Length > 0 && collider.enabled && distance <= reach,
                    attack.name + " physical splash target on native damage layer=" + target.gameObject.layer +
                    " distance=" + Num(distance) + " attackReach=" + Num(reach));
            }

            // Refilling HP first means each measurement starts at the same value and a drop is
            // always possible. The target has 10000 max HP, so one hit cannot reach zero.
            target.SetHpToMaxHp();
            float before = target.HpValue;
            float start = Time.realtimeSinceStartup;
            int frame = Time.frameCount;
            attack.OnAttack(target.TaggedObj);
            if (splashOnly) {
                // Reads the FX instance this attack actually spawned, rather than the prefab, to
                // confirm that the live splash mask covers the target's current layer.
                var fx = AccessTools.Field(typeof(Weapon), "lastSpawnedFX").GetValue(attack.weapon) as GameObject;
                var areas = fx ? fx.GetComponentsInChildren<SplashDamageArea>() : Array.Empty<SplashDamageArea>();
                foreach (var area in areas) {
                    report.AppendLine("SPLASH RUNTIME name=" + area.name + " mask=" + area.layerMaskRecieveDamage.value +
                        " shape=" + area.shape + " radius=" + Num(area.sphereRadius) + " box=" + area.boxSize +
                        " world=" + area.transform.position + " targetBounds=" + collider.bounds);
                }
                Check(areas.Length > 0 && areas.Any(a => (a.layerMaskRecieveDamage.value &
                    (1 << target.gameObject.layer)) != 0), attack.name +
                    " actual native pooled FX splash mask includes the physical target layer");
            }

            // Waits frame by frame until HP drops, with a five-second real-time limit. Real time
            // is used, so a paused or slowed game clock does not stretch the limit. When nothing
            // lands, delta is 0 and the check below fails.
            while (target.HpValue >= before && Time.realtimeSinceStartup - start < 5f) {
                yield return null;
            }
            float delta = before - target.HpValue;
            Check(delta > 0f, attack.name + " native " + attack.GetType().Name + " delivered damage=" + Num(delta));
            if (attack.weapon.projectileSpeed > 0f &&
                attack.weapon.projectileVisuals) {
                // For visible projectiles, damage must arrive on a later frame than the attack
                // call, which shows the projectile actually travelled.
                Check(Time.frameCount > frame, attack.name + " native projectile travelled before impact");
            }
            record(delta);
            yield return null;
        }

        // These values are snapshots taken before any test runs. The finally block restores the
        // spawner state from them, and the last checks compare prefabs, hero, blacksmith and
        // weapons against them.
        int initialTotal = EnemySpawner.totalEnemiesSpawnedThisWave;
        int originalWave = EnemySpawner.instance.Wavenumber;
        int originalCoins = PlayerInteraction.instance.TrueBalance;
        var wavenumberField = AccessTools.Field(typeof(EnemySpawner), "wavenumber");
        var markersField = AccessTools.Field(typeof(EnemySpawner), "screenMarkersEnemySpawns");
        var hero = PlayerInteraction.instance.GetComponent<Hp>();
        float heroHp = hero.maxHp;
        float heroMultiplier = PlayerUpgradeManager.instance.PlayerDamageMultiplyer;
        var prefabHp = MapBuilder.EnemyPrefabs.ToDictionary(p => p.Key, p => p.Value.GetComponent<Hp>().maxHp);
        var prefabAttacks = MapBuilder.EnemyPrefabs.ToDictionary(
            p => p.Key,
            p => p.Value.GetComponentsInChildren<AutoAttack>(true)
                .Select(a => (Attack: a, Multiplier: a.DamageMultiplyer, Cooldown: a.cooldownDuration,
                    Weapon: a.weapon))
                .ToArray());
        var sourceWeapons = prefabAttacks.Values.SelectMany(a => a).Select(a => a.Weapon)
            .Where(w => w).Distinct();
        var weaponState = sourceWeapons.ToDictionary(w => w, w => WeaponState(w));
        var blacksmith = BlacksmithUpgrades.instance;
        var originalBlacksmith = new[] { blacksmith.meleeDamage, blacksmith.rangedDamage,
            blacksmith.meleeResistance, blacksmith.rangedResistance };

        try {
            // Expected baseline enemy counts for nights 1 to 30, indexed by night minus one and
            // checked against CampaignBalance's baseline and composition tables.
            var baselines = new[] { 8, 10, 14, 20, 32, 52, 56, 84, 94, 100, 116, 158, 155, 160, 185, 205, 218, 244,
                273, 299, 299, 406, 354, 356, 416, 533, 397, 585, 580, 366 };
            // One ramp percent per five-night band, picked by index / 5. Nights 1 to 5 use 120,
            // nights 6 to 10 use 135, and nights 26 to 30 use 250.
            var percent = new[] { 120, 135, 150, 170, 200, 250 };
            for (int index = 0; index < baselines.Length; index++) {
                int number = index + 1;
                int ramp = percent[index / 5];
                var baseline = CampaignBalance.BaselineNights[index];
                var composition = CampaignBalance.CompositionNights[index];
                var scaled = CampaignBalance.Nights[index];
                var wave = MapBuilder.AuthoredWaves[index];
                // Rounds to the nearest whole count using integer math. Night 1 gives (8 × 120 +
                // 50) / 100 = 1010 / 100 = 10. Night 6 gives (52 × 135 + 50) / 100 = 7070 / 100 =
                // 70.
                int expectedCount = (baselines[index] * ramp + 50) / 100;
                Check(EnemyDifficulty.Percent(number) == ramp,
                    "night " + number + " exact noncompounding band=" + ramp + "%");
                Check(baseline.Count == baselines[index] && composition.Count == baselines[index],
                    "night " + number + " previous baseline=" + baselines[index] + " preserved by tank substitution");
                Check(scaled.Count == expectedCount && wave.spawns.Sum(s => s.count) == expectedCount,
                    "night " + number + " whole-wave nearest total=" + expectedCount);
                Check(wave.difficultyMulti == 1f && wave.spawns.Sum(s => s.goldCoins) == baseline.Reward,
                    "night " + number + " native difficulty remains one; authored gold=" + baseline.Reward);
                // Group order, enemy, route, elite and objective flags, and start delay must match
                // the composition. The time of each group's last nominal spawn must equal the
                // composition's, with its spacing scaled by 0.75 from night 20 and 0.65 from night
                // 27. For example, delay 2, count 5 and interval 4 ends at 18 before night 20 and
                // at 2 + 16 × 0.75 = 14 on night 20.
                Check(wave.spawns.Count == composition.Groups.Length && scaled.Groups.Select((g, j) =>
                    g.Enemy == composition.Groups[j].Enemy && g.Route == composition.Groups[j].Route &&
                    g.Elite == composition.Groups[j].Elite && g.KeepAssault == composition.Groups[j].KeepAssault &&
                    Close(g.Delay, composition.Groups[j].Delay) &&
                    Close(g.Delay + (g.Count - 1) * g.Interval, composition.Groups[j].Delay +
                        (composition.Groups[j].Count - 1) * composition.Groups[j].Interval *
                        (number >= 27 ? 0.65f : number >= 20 ? 0.75f : 1f))).All(p => p),
                    "night " + number + " routes, elites, objectives and requested dense nominal group windows exact");
                if (number >= 20) {
                    Check(Close(CampaignBalance.DensityFactor(number), number >= 27 ? 0.65f : 0.75f) &&
                        scaled.Groups.Select((g, j) => g.Interval <= composition.Groups[j].Interval).All(p => p),
                        "night " + number + " additional post-count density factor=" + Num(CampaignBalance.DensityFactor(number)));
                }
                if (number >= 27) {
                    // Expected start time of the synchronized pulse: 4 seconds on nights 27 and
                    // 29, 24 on night 28, and 64 on night 30.
                    float pulse = number == 27 || number == 29 ? 4f : number == 28 ? 24f : 64f;
                    var wideRoads = new[] { "west-low", "west-high", "west-ridge", "east-low", "east-high", "east-ridge" };
                    Check(wideRoads.All(r => scaled.Groups.Any(g => g.Route == r && g.Enemy == "E Melee" && Close(g.Delay, pulse)) &&
                        scaled.Groups.Any(g => g.Route == r && g.Enemy == "E Ghost" && Close(g.Delay, pulse))),
                        "night " + number + " synchronized infantry/ghost pulse covers all six ground roads at " + Num(pulse) + "s");
                    Check(scaled.Groups.Any(g => g.Enemy == "E Thing" && g.Route == "west-high") &&
                        scaled.Groups.Any(g => g.Enemy == "E Thing" && g.Route == "east-high"),
                        "night " + number + " both high roads retain tentacle anchors");
                    if (number >= 29) {
                        Check(new[] { "air-north", "air-south" }.All(r => scaled.Groups.Any(g => g.Route == r &&
                            g.Enemy == "E Windboat" && Close(g.Delay, 8f)) && scaled.Groups.Any(g => g.Route == r &&
                            g.Enemy == "E Flyer" && Close(g.Delay, 8f))),
                            "night " + number + " Windboats and flyer screens open together in both skies");
                    }
                }
                // Cross-checks the native wave summary against the same expected count, the
                // baseline reward and the scaled elite count.
                var native = wave.GetWaveInfo();
                Check(native.enemies.Sum(e => e.enemyCount) == expectedCount &&
                    native.goldReward == baseline.Reward &&
                    native.enemies.Where(e => e.eliteEnemy).Sum(e => e.enemyCount) == scaled.EliteCount,
                    "night " + number + " native GetWaveInfo count, elites and gold match actual Spawn records");

                // Refresh rebuilds the native screen markers from the private
                // wavenumber; set it so the markers describe this night.
                wavenumberField.SetValue(EnemySpawner.instance, index - 1);
                EnemySpawner.instance.Refresh();
                // Waits one frame after Refresh before the private marker list is read back.
                yield return null;
                var markers = ((IEnumerable)markersField.GetValue(EnemySpawner.instance)).Cast<ScreenMarker>().ToArray();
                Check(markers.Sum(m => m.Number) == expectedCount &&
                    markers.Where(m => m.Elite).Sum(m => m.Number) == scaled.EliteCount,
                    "night " + number + " actual native screen-marker numbers match the complete wave");
                report.AppendLine("WAVE night=" + number + " baseline=" + baselines[index] +
                    " count=" + expectedCount +
                    " tentacles=" + scaled.Groups.Where(g => g.Enemy == "E Thing").Sum(g => g.Count) +
                    " elites=" + scaled.EliteCount + " gold=" + baseline.Reward +
                    " lastNominalSpawn=" + Num(scaled.LastSpawn));
            }
            // Puts the real wave number back once the per-night marker pass is over. The finally
            // block repeats this in case a later step aborts.
            wavenumberField.SetValue(EnemySpawner.instance, originalWave);
            EnemySpawner.instance.Refresh();
            // Nights[0] to Nights[8] must have no E Thing group, and every later night needs at
            // least one non-elite E Thing group.
            Check(CampaignBalance.Nights.Take(9).All(n => n.Groups.All(g => g.Enemy != "E Thing")) &&
                CampaignBalance.Nights.Skip(9).All(n => n.Groups.Any(g => g.Enemy == "E Thing" && !g.Elite)),
                "regular tentacles begin on night ten and remain through thirty");
            int firstTentacleTotal = CampaignBalance.Nights[9].Groups.Where(g => g.Enemy == "E Thing").Sum(g => g.Count);
            Check(firstTentacleTotal <= 2, "night ten introduces only one or two regular tentacles");
            Check(CampaignBalance.Nights[25].Groups.Where(g => g.Enemy == "E Thing").Sum(g => g.Count) == 10,
                "night twenty-six contains exactly ten tentacles after scaling");
            int scaledTentacles = CampaignBalance.Nights[29].Groups
                .Where(g => g.Enemy == "E Thing").Sum(g => g.Count);
            Check(scaledTentacles >= 12 && scaledTentacles <= 15,
                "night thirty contains twelve to fifteen tentacles with distinct elite ogre and siege commanders; actual=" + scaledTentacles);

            var building = new GameObject("Ixlaza difficulty disposable building target");
            created.Add(building);
            building.transform.position = new Vector3(10000f, 10000f, 10000f);
            var target = building.AddComponent<Hp>();
            var collider = building.AddComponent<BoxCollider>();
            collider.center = Vector3.up;
            collider.size = new Vector3(1f, 2f, 1f);
            collider.enabled = false;
            target.maxHp = 10000f;
            target.Revive(false, 1f);
            target.TaggedObj.AddTag(TagManager.ETag.building);
            target.TaggedObj.AddTag(TagManager.ETag.defensiveBuilding);
            target.TaggedObj.AddTag(TagManager.ETag.behindWall);
            yield return null;
            // Both the building and the hero are passed night 30 and must come back rejected, so
            // enemy scaling applies only to enemies.
            Check(!EnemyDifficulty.Apply(target.TaggedObj, 30) && target.maxHp == 10000f,
                "allied building target is excluded from enemy scaling");
            Check(!EnemyDifficulty.Apply(hero.TaggedObj, 30), "hero is excluded from enemy scaling");

            // For each enemy type, the regular variant runs before the elite one, because the
            // elite pass compares against the regular HP and damage recorded first. Each variant
            // gets an unscaled control, then one scaled enemy at the first night of every band.
            foreach (var name in new[] { "E Melee", "E Archer", "E Catapult" }) {
                float regularHp = 0f;
                float regularDamage = 0f;
                foreach (bool elite in new[] { false, true }) {
                    float controlDamage = 0f;
                    var control = CreateNative(name, 0, elite, false);
                    yield return null;
                    Engage(control, target);
                    var controlAttack = control.GetComponentsInChildren<AutoAttack>(true).First(a => a.weapon);
                    yield return MeasureNativeHit(controlAttack, target, d => controlDamage = d);
                    Check(!control.GetComponent<EnemyDifficulty.Applied>(), name + " unregistered native control stays unscaled");
                    if (!elite) {
                        regularHp = control.Hp.maxHp;
                        regularDamage = controlDamage;
                    } else {
                        // Native elites must already have four times the regular HP and deal three
                        // times the regular measured damage before any band is applied.
                        Check(regularDamage > 0f && controlDamage > 0f && Close(control.Hp.maxHp, regularHp * 4f) &&
                            Close(controlDamage, regularDamage * 3f),
                            name + " native elite control retains four-times HP and three-times delivered damage");
                    }

                    foreach (int night in new[] { 1, 6, 11, 16, 21, 26 }) {
                        float damage = 0f;
                        var scaledEnemy = CreateNative(name, night, elite, false);
                        var applied = scaledEnemy.GetComponent<EnemyDifficulty.Applied>();
                        float spawnedHp = scaledEnemy.Hp.maxHp;
                        yield return null;
                        Engage(scaledEnemy, target);
                        var attack = scaledEnemy.GetComponentsInChildren<AutoAttack>(true).First(a => a.weapon);
                        // Uses the same band lookup as the table checks. Night 1 gives 1.2, night
                        // 11 gives 1.5, night 21 gives 2.0 and night 26 gives 2.5.
                        float factor = percent[(night - 1) / 5] / 100f;
                        string label = name + " night=" + night + " elite=" + elite;
                        // spawnedHp was read before the frame yield, so matching it against max HP
                        // afterwards shows that scaling happened once at spawn and held through
                        // the first frame.
                        Check(applied && applied.Night == night && Close(applied.NativeMaxHealth, control.Hp.maxHp) &&
                            Close(scaledEnemy.Hp.maxHp, control.Hp.maxHp * factor) &&
                            Close(scaledEnemy.Hp.HpValue, scaledEnemy.Hp.maxHp) && Close(spawnedHp, scaledEnemy.Hp.maxHp),
                            label + " band follows native elite/mutations and survives Hp.Start once; hp=" + Num(scaledEnemy.Hp.maxHp));
                        Check(attack.weapon == controlAttack.weapon &&
                            Close(attack.cooldownDuration, controlAttack.cooldownDuration) &&
                            Close(attack.DamageMultiplyer, controlAttack.DamageMultiplyer * factor),
                            label + " native weapon/cooldown preserved and attack multiplier exact");
                        yield return MeasureNativeHit(attack, target, d => damage = d);
                        Check(controlDamage > 0f && damage > 0f && Close(damage, controlDamage * factor),
                            label + " delivered HP delta=" + Num(damage) + " expected=" + Num(controlDamage * factor));
                        float scaledHp = scaledEnemy.Hp.maxHp;
                        float multiplier = attack.DamageMultiplyer;
                        // A second Apply on an already scaled enemy must return false and leave HP
                        // and the attack multiplier untouched.
                        Check(!EnemyDifficulty.Apply(scaledEnemy, night) && Close(scaledHp, scaledEnemy.Hp.maxHp) &&
                            Close(multiplier, attack.DamageMultiplyer), label + " duplicate application does not compound");
                        // Only the last band re-runs the enable cycle and fires a second shot, to
                        // show that reactivation does not stack the scaling.
                        if (night == 26) {
                            scaledEnemy.gameObject.SetActive(false);
                            scaledEnemy.gameObject.SetActive(true);
                            yield return null;
                            Engage(scaledEnemy, target);
                            yield return MeasureNativeHit(attack, target, d => damage = d);
                            Check(controlDamage > 0f && damage > 0f && Close(damage, controlDamage * factor) &&
                                Close(scaledEnemy.Hp.maxHp, scaledHp), label + " reactivation and second pooled shot do not compound");
                        }
                        UnityEngine.Object.Destroy(scaledEnemy.gameObject);
                        yield return null;
                    }
                    UnityEngine.Object.Destroy(control.gameObject);
                    yield return null;
                }
            }

            float mutationBaseDamage = 0f;
            float mutationFinalDamage = 0f;
            // Both catapults are elite with all three mutations, so the 2.5 ratio measures the
            // night-26 band on top of the fully modified native unit.
            var baseCatapult = CreateNative("E Catapult", 0, true, true);
            var finalCatapult = CreateNative("E Catapult", 26, true, true);
            yield return null;
            Engage(baseCatapult, target);
            Engage(finalCatapult, target);
            yield return MeasureNativeHit(baseCatapult.GetComponent<AutoAttack>(), target, d => mutationBaseDamage = d);
            yield return MeasureNativeHit(finalCatapult.GetComponent<AutoAttack>(), target, d => mutationFinalDamage = d);
            Check(mutationBaseDamage > 0f && mutationFinalDamage > 0f &&
                Close(finalCatapult.Hp.maxHp, baseCatapult.Hp.maxHp * 2.5f) &&
                Close(mutationFinalDamage, mutationBaseDamage * 2.5f),
                "native turtle/tiger/war-gods plus elite compose before final band; delivered=" +
                Num(mutationFinalDamage) + " control=" + Num(mutationBaseDamage));
            UnityEngine.Object.Destroy(baseCatapult.gameObject);
            UnityEngine.Object.Destroy(finalCatapult.gameObject);
            yield return null;

            // Night 30 falls in the last band, so each finale unit must show exactly 2.5 times its
            // control's HP and measured damage while keeping its native elite setting.
            foreach (var (enemy, elite) in new[] { ("E Ghost", false), ("E Thing", false), ("E Ogre", true), ("E Windboat", true) }) {
                float baseDamage = 0f;
                float finalDamage = 0f;
                var control = CreateNative(enemy, 0, elite, false);
                var finale = CreateNative(enemy, 30, elite, false);
                yield return null;
                Engage(control, target);
                Engage(finale, target);
                yield return MeasureNativeHit(control.GetComponent<AutoAttack>(), target, d => baseDamage = d);
                yield return MeasureNativeHit(finale.GetComponent<AutoAttack>(), target, d => finalDamage = d);
                Check(baseDamage > 0f && finalDamage > 0f && Close(finale.Hp.maxHp, control.Hp.maxHp * 2.5f) &&
                    Close(finalDamage, baseDamage * 2.5f),
                    enemy + " finale role preserves native elite=" + elite + " with exact final HP=" + Num(finale.Hp.maxHp) +
                    " and actual delivered damage=" + Num(finalDamage) + " nativeControlDamage=" + Num(baseDamage));
                if (enemy == "E Ghost") {
                    Check(finale.Contains(TagManager.ETag.damagedByTowers) && finale.Contains(TagManager.ETag.damagedByPlayer) &&
                        finale.GetComponent<PathfindMovementEnemy>().targetPriorities.First().mustHaveTags.Contains(TagManager.ETag.tower),
                        "native spectral detachment retains tower-seeking movement and native tower/player damage-response tags");
                }
                UnityEngine.Object.Destroy(control.gameObject);
                UnityEngine.Object.Destroy(finale.gameObject);
                yield return null;
            }

            // A night-26 elite gets the Afterlife child prefab and is then killed while the
            // spawner's private wave number is set to 4. The child's recorded night must be 26,
            // taken from the parent, and its HP must be 2.5 times its own native value.
            var afterlife = CreateNative("E Melee", 26, true, false);
            yield return null;
            Engage(afterlife, target);
            afterlife.Hp.enemyToSpawnOnDeath = PerkManager.instance.godOfAfterlifeEnemy;
            Check(afterlife.Hp.enemyToSpawnOnDeath, "native Afterlife child prefab is present");
            var beforeChild = new HashSet<TaggedObject>(TagManager.instance.EnemyUnits);
            wavenumberField.SetValue(EnemySpawner.instance, 4);
            afterlife.Hp.TakeDamage(float.MaxValue, null, false, false);
            yield return null;
            // The child is found by the same before-and-after diff as in CreateNative. Single
            // throws, and aborts the run, unless exactly one new enemy appeared within one frame.
            var child = TagManager.instance.EnemyUnits.Single(e => e && !beforeChild.Contains(e));
            created.Add(child.gameObject);
            var childApplied = child.GetComponent<EnemyDifficulty.Applied>();
            Check(childApplied && childApplied.Night == 26 && child.Hp.Elite &&
                Close(child.Hp.maxHp, childApplied.NativeMaxHealth * 2.5f),
                "native Afterlife death child inherits parent night twenty-six despite current wave five; own native elite pass precedes scaling");
            UnityEngine.Object.Destroy(child.gameObject);
            yield return null;

            // A night-11 parent runs a nested InstantEnemySpawn wave. Its summoned unit must
            // record night 11, which gives a 1.5 HP factor.
            var summoner = CreateNative("E Melee", 11, false, false);
            yield return null;
            Engage(summoner, target);
            var spawner = summoner.gameObject.AddComponent<InstantEnemySpawn>();
            spawner.wave = new Wave(new Spawn(MapBuilder.EnemyPrefabs["E Melee"], MapBuilder.RouteSpawns["west-low"], 1, 0.5f, 0, 0f, false));
            var beforeSummon = new HashSet<TaggedObject>(TagManager.instance.EnemyUnits);
            spawner.SpawnWave();
            yield return null;
            var summoned = TagManager.instance.EnemyUnits.Single(e => e && !beforeSummon.Contains(e));
            created.Add(summoned.gameObject);
            var summonedApplied = summoned.GetComponent<EnemyDifficulty.Applied>();
            Check(summonedApplied && summonedApplied.Night == 11 &&
                Close(summoned.Hp.maxHp, summonedApplied.NativeMaxHealth * 1.5f),
                "native nested summoner wave inherits marked parent night rather than current wave");
            UnityEngine.Object.Destroy(summoned.gameObject);
            UnityEngine.Object.Destroy(summoner.gameObject);
            wavenumberField.SetValue(EnemySpawner.instance, originalWave);
            yield return null;

            // After all tests, every source prefab must still have its recorded max HP, attack
            // multipliers, cooldowns and weapon references, and no Applied marker.
            foreach (var pair in MapBuilder.EnemyPrefabs) {
                Check(Close(pair.Value.GetComponent<Hp>().maxHp, prefabHp[pair.Key]) &&
                    !pair.Value.GetComponent<EnemyDifficulty.Applied>() &&
                    prefabAttacks[pair.Key].All(p => p.Attack.weapon == p.Weapon &&
                        Close(p.Attack.DamageMultiplyer, p.Multiplier) && Close(p.Attack.cooldownDuration, p.Cooldown)),
                    pair.Key + " source prefab and shared weapons remain unchanged");
                // Only prefabs that appear in some night's groups must avoid ManualAttack and
                // IronCastleEnemySpawning components.
                if (CampaignBalance.Nights.Any(n => n.Groups.Any(g => g.Enemy == pair.Key))) {
                    Check(pair.Value.GetComponentsInChildren<ManualAttack>(true).Length == 0 &&
                        pair.Value.GetComponentsInChildren<IronCastleEnemySpawning>(true).Length == 0,
                        pair.Key + " authored prefab uses supported native auto-attack/spawn paths");
                }
            }
            Check(Close(hero.maxHp, heroHp) && Close(PlayerUpgradeManager.instance.PlayerDamageMultiplyer, heroMultiplier),
                "hero max HP and damage unchanged");
            Check(new[] { blacksmith.meleeDamage, blacksmith.rangedDamage, blacksmith.meleeResistance,
                blacksmith.rangedResistance }.SequenceEqual(originalBlacksmith),
                "all global combat multipliers unchanged");
            Check(weaponState.All(p => WeaponState(p.Key) == p.Value),
                "shared native weapon damage rules, projectile speeds and blacksmith effects remain unchanged");
            // Every test spawn is built with zero gold coins, so the player's balance must equal
            // the value recorded before the tests.
            Check(PlayerInteraction.instance.TrueBalance == originalCoins, "temporary zero-coin enemies and tests grant no gold");
            completed = true;
        } finally {
            // Any early exit, including an exception caught in Run, adds one failing check to the
            // report, so an incomplete run can never show zero failures.
            if (!completed) {
                Check(false, "fixture aborted before completing all native mechanics checks: " + execution.Error);
            }
            // Unity's bool conversion skips objects that were already destroyed, so only leftovers
            // from an aborted run are destroyed here.
            foreach (var unit in created.Where(o => o)) {
                UnityEngine.Object.Destroy(unit);
            }
            // Restores the spawn total and private wave number captured before the tests, then
            // refreshes markers, so the lab map returns to its idle state.
            EnemySpawner.totalEnemiesSpawnedThisWave = initialTotal;
            wavenumberField.SetValue(EnemySpawner.instance, originalWave);
            EnemySpawner.instance.Refresh();
            report.AppendLine("SUMMARY checks=" + checks + " failures=" + failures + " completed=" + completed +
                "; mechanics only; cap/frame pacing can extend real encounter windows; no full campaign run.");
            File.WriteAllText(path, report.ToString());
            // Tells Run that the full report exists, so it skips writing its fallback failure
            // file.
            execution.ReportWritten = true;
            Plugin.Instance.Log("Difficulty ramp fixture: " + checks + " checks, " + failures + " failures.");
        }
    }
}
