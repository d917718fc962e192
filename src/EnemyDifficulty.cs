/*
 * Scales enemy health and damage by a per-night factor and passes that night on to the enemies
 * they produce. A spawner is first registered with a night. A patch around Spawn.Update opens an
 * Observation whenever the spawner may fire this frame, the TaggedObject.OnEnable patch records
 * matching clones into it, and the Update postfix applies the band to the single new enemy.
 * Enemies adjusted while a scaled enemy's TakeDamage runs, and waves summoned under a scaled
 * enemy, take that enemy's night. The spawner dictionary, the observation stack and the
 * damage-parent field are static, shared by every patch, and used only while Plugin.ActiveMap is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixlaza
{
    internal static class EnemyDifficulty
    {
        /// <summary>
        /// Night registered for each spawner. The Spawn.Update prefix reads it, and only
        /// ClearSpawns empties it.
        /// </summary>
        private static readonly Dictionary<Spawn, int> nights = [];

        /// <summary>
        /// Marker added to a scaled enemy. Its presence makes Apply skip the object, and its Night
        /// lets summoned and death-spawned enemies inherit the band.
        /// </summary>
        internal sealed class Applied : MonoBehaviour
        {
            internal int Night;
            internal float Factor;
            internal float NativeMaxHealth;
            /// <summary>
            /// Native damage multipliers in the order GetComponentsInChildren returned the attacks,
            /// captured before scaling.
            /// </summary>
            internal float[] NativeDamage;
        }

        private sealed class Observation
        {
            /// <summary>
            /// The observation that was current when this one was pushed, so a nested Spawn.Update
            /// restores it on exit.
            /// </summary>
            internal Observation Previous;
            internal Spawn Spawn;
            internal int Before;
            internal int Night;
            internal readonly List<TaggedObject> Created = [];
        }

        private static Observation current;
        private static Applied deathParent;

        internal static int Percent(int night)
        {
            // Example of the bands: night 12 falls in the 11 to 15 band and gives 150, so
            // Multiplier returns 1.5. Nights past 25 give 250.
            if (night is < 1 or > CampaignBalance.NightCount) throw new ArgumentOutOfRangeException(nameof(night));
            return night <= 5 ? 120 : night <= 10 ? 135 : night <= 15 ? 150 : night <= 20 ? 170 : night <= 25 ? 200 : 250;
        }

        internal static float Multiplier(int night) => Percent(night) / 100f;
        internal static void ClearSpawns() => nights.Clear();

        internal static void Register(Spawn spawn, int night)
        {
            // Called only for its range check, so an invalid night throws before the dictionary
            // changes.
            Percent(night);
            // The prefab must exist and must not belong to a loaded scene.
            if (!spawn.enemyPrefab || spawn.enemyPrefab.scene.isLoaded)
                throw new InvalidOperationException("Enemy ramp requires an immutable native prefab asset.");
            nights[spawn] = night;
        }

        internal static bool Apply(TaggedObject enemy, int night)
        {
            // Only live, non-ally enemies with health that carry no Applied marker qualify, so
            // repeated calls never compound the factor.
            if (enemy == null || !enemy.gameObject.scene.isLoaded || !enemy.Contains(TagManager.ETag.Enemy)
                || enemy.Contains(TagManager.ETag.ally) || !enemy.Hp || enemy.GetComponent<Applied>()) return false;
            var health = enemy.Hp;
            var attacks = enemy.GetComponentsInChildren<AutoAttack>(true);
            var state = enemy.gameObject.AddComponent<Applied>();
            state.Night = night; state.Factor = Multiplier(night); state.NativeMaxHealth = health.maxHp;
            state.NativeDamage = [.. attacks.Select(a => a.DamageMultiplyer)];
            // Health, each attack's damage multiplier and the Hp's own damage multiplier all take
            // the same factor. At night 12 each is multiplied by 1.5.
            health.ScaleHp(state.Factor);
            foreach (var attack in attacks) attack.DamageMultiplyer *= state.Factor;
            health.DamageMultiplyer *= state.Factor;
            // Waves this enemy can spawn instantly are registered at its night, so their units get
            // the same band.
            foreach (var instant in enemy.GetComponentsInChildren<InstantEnemySpawn>(true))
                foreach (var spawn in instant.wave.spawns) Register(spawn, night);
            return true;
        }

        [HarmonyPatch(typeof(Hp), nameof(Hp.TakeDamage))]
        private static class RememberDeathParent
        {
            private static void Prefix(Hp __instance, out Applied __state)
            {
                // The outer value is kept in __state so a nested TakeDamage on another enemy does
                // not lose it.
                __state = deathParent;
                deathParent = Plugin.ActiveMap ? __instance.GetComponent<Applied>() : null;
            }

            private static Exception Finalizer(Exception __exception, Applied __state)
            {
                // Runs even when TakeDamage throws, so the field never outlives the call.
                deathParent = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Spawn), nameof(Spawn.AdjustEnemyParametersAfterSpawn))]
        private static class InheritDeathBand
        {
            private static void Postfix(GameObject enemy)
            {
                // An enemy adjusted while a scaled enemy is taking damage gets that enemy's night.
                if (Plugin.ActiveMap && deathParent && enemy)
                    Apply(enemy.GetComponent<TaggedObject>(), deathParent.Night);
            }
        }

        [HarmonyPatch(typeof(InstantEnemySpawn), nameof(InstantEnemySpawn.SpawnWave))]
        private static class InheritSummonedBand
        {
            private static void Prefix(InstantEnemySpawn __instance)
            {
                var parent = Plugin.ActiveMap ? __instance.GetComponentInParent<Applied>() : null;
                // Registers the wave's spawns just before they fire, using the night of the
                // nearest scaled ancestor.
                if (parent) foreach (var spawn in __instance.wave.spawns) Register(spawn, parent.Night);
            }
        }

        [HarmonyPatch(typeof(TaggedObject), nameof(TaggedObject.OnEnable))]
        private static class ObserveInstantiation
        {
            private static void Postfix(TaggedObject __instance)
            {
                // OnEnable runs before native Instantiate sets parent, constraints,
                // and waypoints. The exact staged clone is mutated by the closure
                // after Spawn.Update rather than inside this unstable lifecycle.
                if (current != null && __instance.Contains(TagManager.ETag.Enemy) && __instance.Hp && __instance.name.StartsWith(current.Spawn.enemyPrefab.name + "(Clone)", StringComparison.Ordinal))
                    current.Created.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Spawn), nameof(Spawn.Update))]
        private static class AfterNativeModifiers
        {
            private static void Prefix(Spawn __instance, out Observation __state)
            {
                __state = null;
                // Only registered, unfinished spawners whose wait runs out within this frame are
                // observed. All others leave __state null, and the postfix then does nothing.
                if (!Plugin.ActiveMap || !nights.TryGetValue(__instance, out var night)
                    || __instance.Finished || __instance.waitBeforeNextSpawn > Time.deltaTime) return;
                __state = new Observation { Previous = current, Spawn = __instance,
                    Before = __instance.SpawnedUnits, Night = night };
                // current forms a stack through Previous.
                current = __state;
            }

            private static void Postfix(Spawn __instance, Observation __state)
            {
                if (__state == null) return;
                // Pops before checking, so a throw below cannot leave this observation current.
                current = __state.Previous;
                if (__instance.SpawnedUnits == __state.Before) return;
                var created = __state.Created.Distinct().ToArray();
                // A frame that spawned must raise SpawnedUnits by exactly one and yield exactly
                // one distinct clone that Apply accepts. Two units, no clone or an already scaled
                // clone all throw.
                if (__instance.SpawnedUnits != __state.Before + 1 || created.Length != 1 || !Apply(created[0], __state.Night))
                    throw new InvalidOperationException("Cannot bind the difficulty band to exactly one newly spawned native enemy.");
            }

            private static Exception Finalizer(Exception __exception, Observation __state)
            {
                // Also pops when Update itself throws. After a normal postfix it just writes the
                // same value again.
                if (__state != null) current = __state.Previous;
                return __exception;
            }
        }
    }
}
