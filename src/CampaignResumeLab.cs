/*
 * Runs an in-game lab fixture for campaign save-and-resume as three coroutines that share files
 * under Plugin.DataRoot. Prepare builds a funded, fully upgraded base and sets fixed wave, gold,
 * score and troop orders. It then saves a checkpoint, writes the expected state to
 * resume-expected.json and starts a night, so the save is interrupted mid-battle. Verify later
 * reads that file and compares the resumed scene against it. Lifecycle exercises returning to
 * title, cancelling a new-run loadout, Continue, Retry and completion. Describe and NativeValues
 * build the comparable snapshots that both phases use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Ixlaza {
/// <summary>
/// Prepare writes this file and Verify reads it, so both phases must resolve the same DataRoot.
/// </summary>
internal static class CampaignResumeLab{private static string ExpectedPath=>Path.Combine(Plugin.DataRoot,"resume-expected.json");
/// <summary>
/// Stored as JSON through CampaignJson; troops is the total number of troop units under all kept
/// buildings.
/// </summary>
[Serializable]private sealed class Evidence{public CampaignResume.Snapshot checkpoint;public Value[] values;public Building[] buildings;public int troops;}
[Serializable]private sealed class Value{public string key,value;}
/// <summary>
/// HP, projectile and cooldown fields stay zero when the slot has no Hp or AutoAttackTower.
/// </summary>
[Serializable]private sealed class Building{public string id;public int level,income,role;public bool active,mastered;public int[] branches;public float hp,maxHp;public int projectiles;public float cooldown;}
/// <summary>
/// Any kept building above level 0 means the run is not fresh, so the fixture refuses to build on
/// it.
/// </summary>
internal static IEnumerator Prepare(){if(!Plugin.Lab||!Plugin.Ready||MapBuilder.KeptBuildings.Any(s=>s.Level>0))throw new InvalidOperationException("Resume preparation requires a fresh isolated lab run.");var report=new System.Text.StringBuilder("Explicitly funded native save fixture; simulated night counter, not campaign balance evidence.\n");PlayerInteraction.instance.AddCoin(100000);
// One frame passes between purchases; a failed castle purchase aborts the fixture because every
// later step assumes a maxed keep.
var keep=ExtendedUpgrades.Keep;while(keep.CanBeUpgraded){if(!BalanceLab.Buy(keep,0,report))throw new InvalidOperationException("Fixture castle purchase failed.");yield return null;}
// At a slot's native tier cap, successive Defense Towers take branch 0, 1, 2, then 0 again; below
// the cap, or without ExtendedBuildingState, tier 0 is bought. A failed purchase only ends that
// slot's loop.
int towerIndex=0;foreach(var slot in MapBuilder.KeptBuildings.Where(s=>s!=keep)){var state=slot.GetComponent<ExtendedBuildingState>();while(slot.CanBeUpgraded){int tier=state&&slot.Level==state.NativeTierCount?towerIndex%3:0;if(!BalanceLab.Buy(slot,tier,report))break;yield return null;}if(slot.buildingName=="Defense Tower")towerIndex++;}
// Gives the purchases a few frames to settle before state is overwritten.
for(int i=0;i<8;i++)yield return null;
// These private fields are set by reflection to fixed values, and Verify checks gold 1234 and
// networth 4321 exactly.
var waveField=AccessTools.Field(typeof(EnemySpawner),"wavenumber");waveField.SetValue(EnemySpawner.instance,13);AccessTools.Field(typeof(ScoreManager),"currentScore").SetValue(ScoreManager.Instance,9876);AccessTools.Field(typeof(PlayerInteraction),"balance").SetValue(PlayerInteraction.instance,1234);AccessTools.Field(typeof(PlayerInteraction),"networth").SetValue(PlayerInteraction.instance,4321);
Plugin.MapProgress.dayToDayScore=new List<int>{0,40,80,123,9876};Plugin.MapProgress.dayToDayNetworth=new List<int>{90,120,250,4321};
// Every troop stops following and holds at its current position, so its home anchor is a known
// spot that Verify can compare.
foreach(var s in MapBuilder.KeptBuildings)foreach(var u in s.GetComponentsInChildren<PathfindMovementPlayerunit>()){u.FollowPlayer(false);u.HomePosition=u.transform.position;u.HoldPosition=true;}
PlayerMovement.instance.TeleportTo(new Vector3(0,1,-17));
var troops=MapBuilder.KeptBuildings.SelectMany(s=>s.GetComponentsInChildren<PathfindMovementPlayerunit>()).ToArray();
// Needs at least two troops; with fewer, the indexing throws. The two troops get different group
// tags so group orders are tested.
troops[0].GetComponent<TaggedObject>().AddUnitGroupTag(TagManager.ETag.Group1Unit);troops[1].GetComponent<TaggedObject>().AddUnitGroupTag(TagManager.ETag.Group2Unit);
// Only the first troop joins the command roster, and Verify compares the roster size with the
// count of following troops.
CommandUnits.instance.OnUnitAdd(troops[0].GetComponent<TaggedObject>(),false);
for(int i=0;i<5;i++)yield return null;
if(!CampaignResume.Capture("fixture-before-night"))throw new InvalidOperationException("Fixture checkpoint failed.");
// The checkpoint is read back from storage rather than built from memory, so the expectation
// reflects what was actually saved.
var expected=new Evidence{checkpoint=CampaignResume.Read(out _),values=NativeValues(),buildings=MapBuilder.KeptBuildings.Select(Describe).ToArray(),troops=MapBuilder.KeptBuildings.Sum(s=>s.GetComponentsInChildren<PathfindMovementPlayerunit>().Length)};
// The night shown is wave+2, so a saved wave of 13 is reported as 15.
File.WriteAllText(ExpectedPath,CampaignJson.Write(expected));report.AppendLine("READY saved night="+(expected.checkpoint.wave+2)+" sites="+expected.buildings.Length+" troops="+expected.troops+" nativeValues="+expected.values.Length);
// The night starts after the capture, so the checkpoint holds preparation state and Verify expects
// a Day scene.
DayNightCycle.Instance.SwitchToNight();
File.WriteAllText(Path.Combine(Plugin.DataRoot,"resume-prepare.txt"),report.ToString());}
/// <summary>
/// Entries are sorted by key with ordinal comparison so runs line up. Tag arrays are sorted by
/// numeric value, making tag order irrelevant; other arrays keep their order, and scalars use
/// invariant-culture text.
/// </summary>
private static Value[] NativeValues(){var save=MatchSaveLoadHandler.CurrentSave;return((Dictionary<string,object>)AccessTools.Field(typeof(MatchSave),"savedEntities").GetValue(save)).OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new Value{key=p.Key,value=p.Value is TagManager.ETag[]tags?string.Join(",",tags.OrderBy(t=>(int)t)):p.Value is Array array?string.Join(",",array.Cast<object>()):Convert.ToString(p.Value,CultureInfo.InvariantCulture)}).ToArray();}
/// <summary>
/// A missing Hp or AutoAttackTower yields zeros instead of failing.
/// </summary>
private static Building Describe(BuildSlot slot){var health=slot.BuildingParent.GetComponent<Hp>();var tower=slot.GetComponentInChildren<AutoAttackTower>();return new Building{id=slot.GetComponent<SaveLoadEntity>().GUID,level=slot.Level,income=slot.GoldIncome,role=(int)ExtendedUpgrades.RoleOf(slot),active=slot.gameObject.activeInHierarchy,mastered=ExtendedUpgrades.IsMastered(slot),branches=slot.AppliedUpgrades.ToArray(),hp=health?health.HpValue:0,maxHp=health?health.maxHp:0,projectiles=tower?tower.simultaneousProjectiles:0,cooldown=tower?tower.cooldownDuration:0};}
/// <summary>
/// Check counts every result and logs PASS or FAIL without stopping, so one run reports every
/// mismatch.
/// </summary>
internal static IEnumerator Verify(){if(!Plugin.Lab||!Plugin.Ready)throw new InvalidOperationException("Resume verification requires isolated lab.");var report=new System.Text.StringBuilder("Native campaign restoration after process relaunch\n");int checks=0,failures=0;void Check(bool value,string label){checks++;if(!value)failures++;report.AppendLine((value?"PASS ":"FAIL ")+label);}
var expected=CampaignJson.Read<Evidence>(File.ReadAllText(ExpectedPath));
Check(CampaignResume.ResumedThisScene,"Continue restored this scene");
Check(DayNightCycle.Instance.CurrentTimestate==DayNightCycle.Timestate.Day,"interrupted battle resumes in preparation");
Check(EnemySpawner.instance.Wavenumber==expected.checkpoint.wave,"night counter (next night 15)");
Check(PlayerInteraction.instance.Balance==1234,"gold exactly 1234 without starting-gold duplication");
Check(PlayerInteraction.instance.Networth==4321,"networth exactly 4321");
Check(Plugin.MapProgress.dayToDayScore.SequenceEqual(expected.checkpoint.progress.dayToDayScore),"score history");
Check(Plugin.MapProgress.dayToDayNetworth.SequenceEqual(expected.checkpoint.progress.dayToDayNetworth),"economy history");
Check(PerkManager.instance.CurrentlyEquipped.Select(p=>p.displayName).SequenceEqual(expected.checkpoint.loadout),"native loadout");
Check(MapBuilder.KeptBuildings.Sum(s=>s.GetComponentsInChildren<PathfindMovementPlayerunit>().Length)==expected.troops,"recruited troop roster");
// ToDictionary throws if two slots share a GUID. HP allows a 0.51 drift, while max HP and cooldown
// must match almost exactly, so a restore that re-applies upgrade bonuses fails.
var buildings=MapBuilder.KeptBuildings.Select(Describe).ToDictionary(s=>s.id);foreach(var item in expected.buildings){bool found=buildings.TryGetValue(item.id,out var actual);Check(found,"stable authored site "+item.id);if(found){Check(actual.level==item.level&&actual.branches.SequenceEqual(item.branches),"paid progression "+item.id);Check(actual.income==item.income&&actual.active==item.active,"income and unlock "+item.id);Check(actual.role==item.role&&actual.mastered==item.mastered,"role/masterwork "+item.id);Check(Mathf.Abs(actual.hp-item.hp)<=0.51f&&Mathf.Abs(actual.maxHp-item.maxHp)<0.01f,"native HP "+item.id);Check(actual.projectiles==item.projectiles&&Mathf.Abs(actual.cooldown-item.cooldown)<0.001f,"noncompounding tower attacks "+item.id);}}
Check(CampaignResume.Capture("fixture-verify"),"restored state can save again");
// Each restored troop must match some checkpoint troop by id on hold, follow and group.
var restored=CampaignResume.Read(out _);Check(restored.troops.All(t=>expected.checkpoint.troops.Any(e=>e.id==t.id&&e.hold==t.hold&&e.following==t.following&&e.group==t.group)),"troop hold, follow and group orders restored");
// Home anchors are compared only for non-following troops, because followers do not stay at their
// home position.
Check(restored.troops.Where(t=>!t.following).All(t=>expected.checkpoint.troops.Any(e=>e.id==t.id&&Vector3.Distance(e.home,t.home)<0.01f)),"troop formation anchors restored");
Check(CommandUnits.instance.PlayerUnitsCommanding.Count==expected.checkpoint.troops.Count(t=>t.following),"restored followers belong to native command roster");
// Single throws if a restored troop id is missing from the checkpoint or appears there twice.
foreach(var troop in restored.troops){var before=expected.checkpoint.troops.Single(t=>t.id==troop.id);Check(Mathf.Abs(troop.hp-before.hp)<0.01f&&Mathf.Abs(troop.maxHp-before.maxHp)<0.01f&&troop.attackMultipliers.SequenceEqual(before.attackMultipliers),"troop HP and combat multipliers "+troop.id);}
// Training data is compared through its serialized text, not field by field.
Check(CampaignJson.Write(restored.training)==CampaignJson.Write(expected.checkpoint.training),"native training experience retained");
// A key missing after restore counts as a failure, not an exception.
var actualValues=NativeValues().ToDictionary(v=>v.key,v=>v.value);foreach(var item in expected.values)Check(actualValues.TryGetValue(item.key,out var value)&&item.value==value,"native field "+item.key);
// This check runs only when a Beacon exists. The fog is refreshed first so visibility reflects the
// restored tower, not a stale frame.
var beacon=MapBuilder.KeptBuildings.FirstOrDefault(s=>ExtendedUpgrades.RoleOf(s)==ExtendedUpgrades.TowerRole.Beacon);if(beacon){FogOfWar.Instance.ForceRefresh();Check(FogOfWar.Instance.IsCurrentlyVisible(beacon.transform.position+Vector3.right*25),"restored live masterwork Beacon sight");}
yield return null;
report.AppendLine("RESULT checks="+checks+" failures="+failures);
File.WriteAllText(Path.Combine(Plugin.DataRoot,"resume-test.txt"),report.ToString());
Plugin.Instance.Log("Campaign resume fixture: "+checks+" checks, "+failures+" failures.");
}

/// <summary>
/// Expects to start inside a scene that was already resumed.
/// </summary>
internal static IEnumerator Lifecycle(Plugin plugin){if(!Plugin.Lab||!Plugin.Ready)throw new InvalidOperationException("Lifecycle fixture requires isolated resumed lab.");
// Each Check rewrites the report file, so results survive an early yield break.
var report=new System.Text.StringBuilder("Campaign menu, cancellation, retry and completion lifecycle\n");int checks=0,failures=0;void Check(bool value,string label){checks++;if(!value)failures++;report.AppendLine((value?"PASS ":"FAIL ")+label);File.WriteAllText(Path.Combine(Plugin.DataRoot,"resume-lifecycle-test.txt"),report.ToString());}
// The baseline night and treasury that Continue and Retry must reproduce.
int wave=EnemySpawner.instance.Wavenumber;int balance=PlayerInteraction.instance.Balance;
plugin.ReturnToTitle();
// The 45-second limit uses real time, which game time scale does not affect; the loop ends either
// way and the next Check records the outcome.
float deadline=Time.realtimeSinceStartup+45;while(!IxlazaUI.MenuIsAvailable()&&Time.realtimeSinceStartup<deadline)yield return null;
Check(IxlazaUI.MenuIsAvailable()&&!Plugin.ActiveMap,"custom exit returns to title");
if(!IxlazaUI.MenuIsAvailable())yield break;
CampaignResume.RefreshMenu(true);Check(CampaignResume.CanContinue&&CampaignResume.Available.wave==wave,"title offers Continue at saved night");
// The save's digest, a copy of the equipped loadout and the selected save reference are captured
// to prove cancellation changes none of them.
var digestBefore=CampaignStore.Digest(File.ReadAllText(CampaignResume.SavePath));var loadoutBefore=PerkManager.instance.CurrentlyEquipped.ToArray();var selectedBefore=MatchSaveLoadHandler.CurrentSave;
// Two cycles show that repeated cancellation leaves nothing behind.
for(int cycle=0;cycle<2;cycle++){
plugin.OpenNativeLoadout();for(int i=0;i<5;i++)yield return null;Check(plugin.NativeSelectionOpen,"new-run loadout opens, cycle "+cycle);
UIFrameManager.instance.CloseAllFrames();
for(int i=0;i<5;i++)yield return null;
Check(!plugin.NativeSelectionOpen&&!Plugin.ActiveMap,"loadout cancellation does not launch, cycle "+cycle);
Check(CampaignStore.Digest(File.ReadAllText(CampaignResume.SavePath))==digestBefore,"cancel preserves checkpoint byte-for-byte, cycle "+cycle);
// Save selection is compared by reference, so the same object must be restored, not an equal copy.
Check(PerkManager.instance.CurrentlyEquipped.SequenceEqual(loadoutBefore)&&(object)MatchSaveLoadHandler.CurrentSave==(object)selectedBefore,"cancel restores prior loadout/native-save selection, cycle "+cycle);
}
// Continue is judged by Plugin.Ready within the same 45-second limit.
plugin.ContinueCampaign();deadline=Time.realtimeSinceStartup+45;while(!Plugin.Ready&&Time.realtimeSinceStartup<deadline)yield return null;
Check(Plugin.Ready&&CampaignResume.ResumedThisScene,"Continue after repeated cancellation");
if(!Plugin.Ready)yield break;
Check(EnemySpawner.instance.Wavenumber==wave&&PlayerInteraction.instance.Balance==balance,"Continue preserves night and treasury");
// OverwriteCurrentSave is turned off before Retry, so the level restart resumes from the stored
// checkpoint in the same process.
// The resumed scene stays loaded and ready until the restart replaces it, so the wait is for a
// new map root.
var root=MapBuilder.Root;MatchSaveLoadHandler.OverwriteCurrentSave=false;SceneTransitionManager.instance.RestartCurrentLevel();deadline=Time.realtimeSinceStartup+45;while((!Plugin.Ready||MapBuilder.Root==root)&&Time.realtimeSinceStartup<deadline)yield return null;
Check(Plugin.Ready&&MapBuilder.Root!=root&&CampaignResume.ResumedThisScene,"native Retry restores checkpoint in same process");
if(!Plugin.Ready||MapBuilder.Root==root)yield break;
Check(EnemySpawner.instance.Wavenumber==wave&&PlayerInteraction.instance.Balance==balance,"Retry preserves night and treasury");
// After completion is stored, the title menu must stop offering this run.
CampaignResume.MarkComplete();
Check(CampaignResume.Read(out _).complete,"completion persisted");
plugin.ReturnToTitle();
deadline=Time.realtimeSinceStartup+45;while(!IxlazaUI.MenuIsAvailable()&&Time.realtimeSinceStartup<deadline)yield return null;
CampaignResume.RefreshMenu(true);
var available=CampaignResume.Available;
// The finished run is still readable as Available, but CanContinue must be false.
Check(!CampaignResume.CanContinue&&available!=null&&available.complete,"completed run is not offered as Continue");
report.AppendLine("RESULT checks="+checks+" failures="+failures);
// The final write adds the totals line after the last Check.
File.WriteAllText(Path.Combine(Plugin.DataRoot,"resume-lifecycle-test.txt"),report.ToString());
}
}
}
