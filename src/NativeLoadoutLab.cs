/*
 * Runs an in-game fixture as a Unity coroutine that exercises the native loadout menu for the
 * Ixlaza map and writes a PASS/FAIL report to native-loadout-test.txt under Plugin.DataRoot. Run
 * waits for Ready and temporarily raises the PerkManager level so perks and mutations have
 * something unlocked. It then opens the selection frame, equips one choice per category, cancels,
 * reopens, plays, returns to title and enters again from the level-selection overworld. A frame is
 * yielded after most actions so the game can react before Check records the outcome, and the
 * finally block restores the original level whatever path ended the run.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixlaza {
    /// <summary>
    /// Holds no state of its own; everything the fixture tracks lives in locals captured by Run's
    /// local functions.
    /// </summary>
    static class NativeLoadoutLab {
        /// <summary>
        /// Because the body yields inside try, only try/finally is allowed here, with no catch;
        /// early exits call Finish and yield break, and the finally clause still runs after each of
        /// them.
        /// </summary>
        internal static IEnumerator Run(Plugin plugin) {
            var report = new StringBuilder("NATIVE IXLAZA LOADOUT\n");
            // Check increments exactly one of these per call, so passes plus failures equals the
            // number of PASS and FAIL lines in the report.
            int passes = 0, failures = 0;
            // Guards Finish so the report file is written once, even though an early exit and the
            // finally block may both call it.
            bool finished = false;
            void Check(bool condition, string name) {
                report.AppendLine((condition ? "PASS " : "FAIL ") + name);
                if (condition) passes++; else failures++;
            }
            // Writes the whole report, replacing any earlier file of that name, and logs the
            // totals; any later call returns immediately.
            void Finish() {
                if (finished) return;
                finished = true;
                report.AppendLine("RESULT passes=" + passes + " failures=" + failures);
                File.WriteAllText(Path.Combine(Plugin.DataRoot, "native-loadout-test.txt"), report.ToString());
                plugin.Log("Native loadout fixture: " + passes + " passes, " + failures + " failures.");
            }
            // Without both the lab and menu-test flags the fixture records a single failure and
            // writes the report without touching the game.
            if (!Plugin.Lab || !Plugin.MenuTest) {
                Check(false, "isolated menu-test lab is ready");
                Finish();
                yield break;
            }

            // Polls once per frame for up to 20 seconds; realtimeSinceStartup ignores timeScale,
            // so a paused game cannot stretch the deadline.
            float wait = Time.realtimeSinceStartup + 20;
            while (!Ready() && Time.realtimeSinceStartup < wait) yield return null;
            // These descriptions are logged whether or not readiness was reached, so a timeout
            // report still shows the menu state.
            report.AppendLine("Before open: " + plugin.DescribeNativeLoadout());
            report.AppendLine("Candidate frame: " + (FrameCandidate() ? FrameCandidate().name : "<none>") + ", Classic helper: " + (Plugin.FindNativeLoadoutHelper() ? "found" : "missing"));
            if (!Ready()) {
                Check(false, "native title or level-selection menu became ready within 20 seconds");
                Finish();
                yield break;
            }
            Check(true, "native title or level-selection menu ready before opening");

            // These snapshots are what Cancel and the finally block are compared against or
            // restored from; the equipment is copied into a new list so later equipping cannot
            // alter it.
            var perkManager = PerkManager.instance;
            int originalLevel = perkManager.level;
            var originalEquipment = new System.Collections.Generic.List<Equippable>(perkManager.CurrentlyEquipped);
            var originalFrame = UIFrameManager.instance ? UIFrameManager.instance.ActiveFrame : null;
            try {
                // Only perks and mutations are handled: when none of that kind is unlocked, the
                // cheapest item of that kind bought with meta level is looked up.
                foreach (Type type in new[] { typeof(EquippablePerk), typeof(EquippableMutation) }) {
                    if (!perkManager.allEquippables.Any(e => e && type.IsInstanceOfType(e) && e.IsUnlocked)) {
                        Equippable prerequisite = perkManager.allEquippables
                            .Where(e => e && type.IsInstanceOfType(e) && e.unlockRequirement == Equippable.UnlockRequirement.BuyWithMetaLevel
                                        && perkManager.metaLevelByPerk.ContainsKey(e))
                            .OrderBy(e => perkManager.metaLevelByPerk[e])
                            .FirstOrDefault();
                        // Example: if the cheapest such perk costs meta level 3 and level is 1,
                        // level becomes max(1, 3 + 1) = 4; Math.Max keeps the mutation pass from
                        // lowering a raise made by the perk pass.
                        if (prerequisite) perkManager.level = Math.Max(perkManager.level, perkManager.metaLevelByPerk[prerequisite] + 1);
                    }
                }
                report.AppendLine("Lab level: " + originalLevel + " -> " + perkManager.level + " (temporary)");

                // One frame is yielded so the opened frame can become active before its state is
                // read.
                plugin.OpenNativeLoadout();
                yield return null;
                var frame = plugin.SelectionFrame;
                var helper = plugin.SelectionHelper;
                var frameManager = UIFrameManager.instance;
                report.AppendLine("After open: " + plugin.DescribeNativeLoadout());
                // ActiveMap must still be unset here, showing that opening the menu did not start
                // the custom scene.
                Check(plugin.NativeSelectionOpen && !Plugin.ActiveMap && frameManager && frameManager.ActiveFrame == frame, "native selection opens before custom scene activation");
                Check(helper && helper.mode == LocalGamestate.GameMode.Classic && !helper.inMatch, "stock Classic loadout helper active");
                Check(Plugin.MapInfo && LevelInteractor.lastActiveLevelInfo == Plugin.MapInfo && Plugin.MapInfo.sceneName == "Ixlaza", "selection targets Ixlaza info");
                // The remaining checks dereference the frame, helper and MapInfo, so the run stops
                // here if any of them is missing.
                if (!plugin.NativeSelectionOpen || !frame || !helper || !Plugin.MapInfo) {
                    Check(false, "native frame and custom map info available for detailed checks");
                    Finish();
                    yield break;
                }
                Check(Plugin.MapInfo.ignoreSaves && Plugin.MapInfo.quests.Count == 0 && !Plugin.MapInfo.HasFixedLoadout, "custom map has no stock run, quests or fixed loadout");
                Check(LevelProgressManager.instance.GetLevelDataForScene("Ixlaza") == Plugin.MapProgress, "menu progress is separate from stock profile");
                Check(MatchSaveLoadHandler.CurrentSave == null, "native frame did not read a stock run");

                var weapons = GroupChildren(helper.weaponsParent);
                var perks = GroupChildren(helper.perksParent);
                var mutations = GroupChildren(helper.mutatorsParent);
                // Each grid must hold one button per equippable of its kind, inactive buttons
                // included, and a button must be locked exactly when its item is not unlocked.
                Check(weapons.Length == perkManager.allEquippables.Count(e => e is EquippableWeapon) && weapons.All(b => b.Locked == !b.Data.IsUnlocked), "native weapon grid reflects ordinary unlocks");
                Check(perks.Length == perkManager.allEquippables.Count(e => e is EquippablePerk) && perks.All(b => b.Locked == !b.Data.IsUnlocked), "native perk grid reflects ordinary unlocks");
                Check(mutations.Length == perkManager.allEquippables.Count(e => e is EquippableMutation) && mutations.All(b => b.Locked == !b.Data.IsUnlocked), "native mutation grid reflects ordinary unlocks");
                // The weapon falls back to any unlocked button even if already equipped, unlike
                // the perk and mutation, which must be unequipped choices.
                var weapon = weapons.FirstOrDefault(b => !b.Locked && !PerkManager.IsEquipped(b.Data)) ?? weapons.FirstOrDefault(b => !b.Locked);
                var perk = perks.FirstOrDefault(b => !b.Locked && !PerkManager.IsEquipped(b.Data));
                var mutation = mutations.FirstOrDefault(b => !b.Locked && !PerkManager.IsEquipped(b.Data));
                Check(weapon && perk && mutation, "unlocked choices available in all three categories");
                // This early exit closes the frame and restores the level itself before writing
                // the report.
                if (!weapon || !perk || !mutation) { frameManager.CloseActiveFrame(); yield return null; perkManager.level = originalLevel; Finish(); yield break; }
                report.AppendLine("Choices: " + weapon.Data.name + ", " + perk.Data.name + ", " + mutation.Data.name);

                // Select followed by Apply acts as choosing a button and confirming it; a frame is
                // yielded after each so the equip can take effect.
                frame.Select(weapon); frame.Apply(); yield return null;
                frame.Select(perk); frame.Apply(); yield return null;
                frame.Select(mutation); frame.Apply(); yield return null;
                Check(PerkManager.IsEquipped(weapon.Data) && PerkManager.IsEquipped(perk.Data) && PerkManager.IsEquipped(mutation.Data), "native selection events equip chosen weapon, perk and mutation");
                // Closing the active frame acts as Cancel; the restored equipment must match the
                // snapshot element by element and in the same order.
                frameManager.CloseActiveFrame(); yield return null;
                Check(!plugin.NativeSelectionOpen && !Plugin.ActiveMap && frameManager.ActiveFrame == originalFrame, "Cancel returns to the previous menu without starting a scene");
                Check(perkManager.CurrentlyEquipped.SequenceEqual(originalEquipment), "Cancel restores the prior loadout");

                // The frame and helper are fetched again after reopening, and the earlier choices
                // are matched to the new buttons by their Data.
                plugin.OpenNativeLoadout(); yield return null;
                frame = plugin.SelectionFrame; helper = plugin.SelectionHelper;
                Check(plugin.NativeSelectionOpen && helper, "selection reopens cleanly after Cancel");
                if (!helper) { perkManager.level = originalLevel; Finish(); yield break; }
                weapon = GroupChildren(helper.weaponsParent).First(b => b.Data == weapon.Data);
                perk = GroupChildren(helper.perksParent).First(b => b.Data == perk.Data);
                mutation = GroupChildren(helper.mutatorsParent).First(b => b.Data == mutation.Data);
                frame.Select(weapon); frame.Apply(); yield return null;
                frame.Select(perk); frame.Apply(); yield return null;
                frame.Select(mutation); frame.Apply(); yield return null;
                var chosen = new Equippable[] { weapon.Data, perk.Data, mutation.Data };
                // The level is restored before Play, so the check confirms the chosen items stay
                // equipped once the temporary unlock is undone.
                perkManager.level = originalLevel;
                Check(chosen.All(PerkManager.IsEquipped), "chosen loadout survives lab unlock restoration");

                // Applying the play button starts the run; readiness then gets 40 seconds, twice
                // the menu waits.
                frame.Select(helper.playButton);
                frame.Apply(); yield return null;
                Check(Plugin.ActiveMap && !plugin.NativeSelectionOpen && SceneTransitionManager.instance.SceneTransitionIsRunning, "native Play starts only the custom Nordfels-backed run");
                float waitReady = Time.realtimeSinceStartup + 40;
                while (!Plugin.Ready && Time.realtimeSinceStartup < waitReady) yield return null;
                Check(Plugin.Ready && Plugin.ActiveMap, "custom scene built and became playable");
                Check(chosen.All(PerkManager.IsEquipped), "confirmed weapon, perk and mutation remain equipped in the run");
                Check(PlayerInteraction.instance && PlayerInteraction.instance.ManualAttack && PlayerInteraction.instance.AutoAttack, "native character weapon components initialized with chosen loadout");
                // The custom map keeps its progress in Plugin.MapProgress, so the stock table must
                // still have no Ixlaza key.
                Check(!LevelProgressManager.instance.SceneNameToLevelData.ContainsKey("Ixlaza"), "custom menu did not add a stock progression entry");

                // The wait ends when no transition is running and the active scene is _StartMenu,
                // or after 20 seconds.
                plugin.ReturnToTitle();
                float waitTitle = Time.realtimeSinceStartup + 20;
                while ((SceneTransitionManager.instance.SceneTransitionIsRunning || SceneManager.GetActiveScene().name != "_StartMenu") && Time.realtimeSinceStartup < waitTitle) yield return null;
                Check(!Plugin.ActiveMap && !Plugin.Ready && SceneManager.GetActiveScene().name == "_StartMenu" && SceneTransitionManager.instance.CurrentSceneState == SceneTransitionManager.SceneState.Title,
                      "Return to title clears custom run state");
                // The overworld steps need a settled title scene; otherwise the report gets a
                // state snapshot and the run ends.
                if (SceneManager.GetActiveScene().name != "_StartMenu" || SceneTransitionManager.instance.SceneTransitionIsRunning) {
                    report.AppendLine("After return: " + plugin.DescribeNativeLoadout());
                    Finish();
                    yield break;
                }
                // Enters level selection directly, then waits until the state is LevelSelect and
                // the Ixlaza entry is offered again.
                SceneTransitionManager.instance.TransitionFromNullToLevelSelect();
                float waitOverworld = Time.realtimeSinceStartup + 20;
                while ((SceneTransitionManager.instance.SceneTransitionIsRunning
                        || SceneTransitionManager.instance.CurrentSceneState != SceneTransitionManager.SceneState.LevelSelect
                        || !IxlazaUI.MenuIsAvailable()) && Time.realtimeSinceStartup < waitOverworld) yield return null;
                Check(SceneTransitionManager.instance.CurrentSceneState == SceneTransitionManager.SceneState.LevelSelect
                      && IxlazaUI.MenuIsAvailable(), "ordinary level-selection overworld accepts Ixlaza entry");
                if (!IxlazaUI.MenuIsAvailable()) {
                    report.AppendLine("Overworld entry: " + plugin.DescribeNativeLoadout());
                    Finish();
                    yield break;
                }
                // This second pass checks that the menu also opens from the overworld, not only
                // from the title.
                plugin.OpenNativeLoadout(); yield return null;
                report.AppendLine("Second open: " + plugin.DescribeNativeLoadout());
                frame = plugin.SelectionFrame; helper = plugin.SelectionHelper;
                Check(plugin.NativeSelectionOpen && !Plugin.ActiveMap && frame && helper && LevelInteractor.lastActiveLevelInfo == Plugin.MapInfo,
                      "second native loadout opens from overworld with custom map info");
                if (!plugin.NativeSelectionOpen || !frame || !helper) {
                    Finish();
                    yield break;
                }
                // No loadout changes are made this time; Play is pressed straight away to start a
                // second custom run in the same process.
                frame.Select(helper.playButton);
                frame.Apply();
                float waitSecond = Time.realtimeSinceStartup + 40;
                while (!Plugin.Ready && Time.realtimeSinceStartup < waitSecond) yield return null;
                // The custom map runs inside the Nordfels scene, so the active scene name is
                // Nordfels, not Ixlaza.
                Check(Plugin.Ready && Plugin.ActiveMap && SceneManager.GetActiveScene().name == "Nordfels",
                      "second native Play starts a fresh custom map in the same process");
                Check(PlayerInteraction.instance && PlayerInteraction.instance.ManualAttack && PlayerInteraction.instance.AutoAttack,
                      "second run initializes a usable native character");
                Check(!LevelProgressManager.instance.SceneNameToLevelData.ContainsKey("Ixlaza"),
                      "repeated custom entry leaves stock progression untouched");
                Finish();
            } finally {
                // Runs on every exit path, including the early yield breaks, so the level
                // restorations made earlier are repeated harmlessly here.
                perkManager.level = originalLevel;
                // The frame is closed only while it is still the selection frame, so a different
                // active menu is left alone.
                if (plugin.NativeSelectionOpen && UIFrameManager.instance && UIFrameManager.instance.ActiveFrame == plugin.SelectionFrame)
                    UIFrameManager.instance.CloseActiveFrame();
                // Arriving here unfinished means Run stopped without reaching Finish, for example
                // through an exception, so that is recorded as a failure.
                if (!finished) {
                    Check(false, "fixture interrupted before completion");
                    Finish();
                }
            }
        }
        /// <summary>
        /// Returns null when no helper is found; Unity's bool conversion also treats a destroyed
        /// helper as missing.
        /// </summary>
        internal static UIFrame FrameCandidate() {
            var helper = Plugin.FindNativeLoadoutHelper();
            if (!helper) return null;
            return helper.frame;
        }
        /// <summary>
        /// Ready requires the managers, the Ixlaza menu entry and a loadout helper with a frame
        /// all at once. Missing any one of them makes it false.
        /// </summary>
        internal static bool Ready() {
            var frame = FrameCandidate();
            // Each Unity object is tested through its bool conversion, so a destroyed instance
            // counts as absent.
            return PerkManager.instance && LevelProgressManager.instance && IxlazaUI.MenuIsAvailable()
                   && frame && Plugin.FindNativeLoadoutHelper();
        }
        /// <summary>
        /// Passing true includes inactive children; the array follows hierarchy order, which
        /// decides which button FirstOrDefault picks in Run.
        /// </summary>
        internal static TFUIEquippable[] GroupChildren(GridLayoutGroup group) {
            return group.GetComponentsInChildren<TFUIEquippable>(true);
        }
    }
}
