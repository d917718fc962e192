/*
 * Keeps the unit-training buildings of an active custom map in step with the game's global
 * selector list and production bars. Install records Barracks and Archery Range sites with their
 * selectors, respawners and bars, and repairs collision suspension lists on those sites and on
 * cloned houses and towers. It then attaches a component whose LateUpdate re-normalizes the global
 * selector list every frame and hides bars that no owned respawner can use. Three Harmony patches
 * send owned selectors and meters through the same rules and leave unowned ones to native
 * behaviour. The lab class reads this state, perturbs it, and writes pass/fail reports under the
 * plugin's data folder.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
namespace Ixlaza
{
	internal sealed class BuildingRuntime:MonoBehaviour
	{
		/// <summary>
		/// Owned selector to its site; these keys are the only selectors NormalizeSelectors
		/// touches.
		/// </summary>
		static readonly Dictionary<UnitProductionSelector,BuildSlot> selectors=new();
		/// <summary>
		/// Lazy cache filled by Owns(SelectUnitUI); only positive lookups are stored.
		/// </summary>
		static readonly Dictionary<SelectUnitUI,UnitProductionSelector> selectorUis=new();
		static readonly List<UnitRespawnerForBuildings> respawners=new();
		internal static readonly List<BuildSlot> Sites=new();
		/// <summary>
		/// Private game fields reached through reflection; the runtime reads and writes them
		/// directly.
		/// </summary>
		static readonly FieldInfo selectorUi=AccessTools.Field(typeof(UnitProductionSelector),"mySelectUnitUI");
		static readonly FieldInfo selectProgress=AccessTools.Field(typeof(UnitProductionSelector),"currentSelectProgress");
		static readonly FieldInfo productionCanvas=AccessTools.Field(typeof(ProductionBar),"canvasParent");
		static readonly FieldInfo trainingNight=AccessTools.Field(typeof(UnitRespawnerForBuildings),"night");
		static readonly FieldInfo gladiatorTraining=AccessTools.Field(typeof(UnitRespawnerForBuildings),"gladiatorSchool");
		static readonly FieldInfo godOfDeath=AccessTools.Field(typeof(UnitRespawnerForBuildings),"godOfDeathActive");
		/// <summary>
		/// Rebuilt from scratch each LateUpdate; holds bars that at least one respawner could fill
		/// this frame.
		/// </summary>
		static readonly HashSet<ProductionBar> activeProductionBars=new();
		/// <summary>
		/// Every bar seen at Install; LateUpdate hides any of these missing from the active set.
		/// </summary>
		static readonly HashSet<ProductionBar> allProductionBars=new();
		static readonly FieldInfo suspendedColliders=AccessTools.Field(typeof(SuspendPlayerCollisionUntilNoOverlap),"targetColliders");
		internal static void Install(GameObject root,IEnumerable<BuildSlot> buildings)
		{
			// Everything is cleared first, so a second Install replaces the previous map's
			// registrations instead of adding to them.
			selectors.Clear();selectorUis.Clear();respawners.Clear();Sites.Clear();allProductionBars.Clear();
			// Unity's bool conversion drops null and destroyed slots.
			var slots=buildings.Where(s=>s).ToArray();
			// Houses and towers are repaired only when cloned; training sites are repaired below
			// whether cloned or not.
			foreach(var slot in slots.Where(s=>MapBuilder.ClonedBuildings.Contains(s)&&(s.buildingName=="House"||s.buildingName=="Defense Tower")))RepairCollisionCache(slot);
			foreach(var slot in slots.Where(s=>s.buildingName=="Barracks"||s.buildingName=="Archery Range"))
			{
				Sites.Add(slot);RepairCollisionCache(slot);
				foreach(var selector in slot.GetComponentsInChildren<UnitProductionSelector>(true))selectors.Add(selector,slot);
				foreach(var respawner in slot.GetComponentsInChildren<UnitRespawnerForBuildings>(true))
				{
					respawners.Add(respawner);
					if(respawner.productionBar)allProductionBars.Add(respawner.productionBar);
				}
			}
			// The component is added once per root, so repeated installs share one LateUpdate.
			if(!root.GetComponent<BuildingRuntime>())root.AddComponent<BuildingRuntime>();
			// Runs at once so the global list is right before the first LateUpdate.
			NormalizeSelectors();
		}
		/// <summary>
		/// A footprint is added only to suspensions on its own transform or an ancestor, because
		/// IsChildOf is also true for the same transform. Contains makes the repair idempotent, so
		/// two calls still leave one entry. A missing BoxCollider is treated as fatal.
		/// </summary>
		internal static void RepairCollisionCache(BuildSlot slot)
		{
			var collider=AccessTools.Field(typeof(BuildSlot),"mainCollider").GetValue(slot) as BoxCollider;
			if(!collider)
				throw new InvalidOperationException("Missing native building footprint: "+slot.name);
			foreach(var suspension in slot.GetComponentsInChildren<SuspendPlayerCollisionUntilNoOverlap>(true))
			{
				if(!collider.transform.IsChildOf(suspension.transform)) continue;
				if(suspendedColliders.GetValue(suspension) is List<Collider> colliders&&!colliders.Contains(collider))colliders.Add(collider);
			}
		}
		/// <summary>
		/// Ownership holds only while a map is active, so with no map every patch falls back to
		/// native behaviour.
		/// </summary>
		internal static bool Owns(UnitProductionSelector selector)=>Plugin.ActiveMap&&selector&&selectors.ContainsKey(selector);
		internal static bool Owns(SelectUnitUI ui)
		{
			if(!Plugin.ActiveMap||!ui) return false;
			if(selectorUis.TryGetValue(ui,out UnitProductionSelector selector)) return Owns(selector);
			// Cache miss: the nearest parent selector, inactive ones included, decides ownership.
			selector=ui.GetComponentInParent<UnitProductionSelector>(true);
			if(!Owns(selector)) return false;
			selectorUis[ui]=selector;
			return true;
		}
		/// <summary>
		/// For each owned selector, valid means the selector is active and enabled and its site
		/// exists, has a level above zero and an active building parent.
		/// </summary>
		internal static void NormalizeSelectors()
		{
			if(!Plugin.ActiveMap) return;
			var entries=UnitProductionSelector.allUnitProductionSelectors;
			foreach(var item in selectors)
			{
				var selector=item.Key;bool valid=selector&&selector.isActiveAndEnabled&&item.Value&&item.Value.Level>0&&item.Value.BuildingParent.activeInHierarchy;bool retained=false;
				// Walking backwards keeps the last copy and lets RemoveAt run without skipping
				// entries. For example, [A,B,A,A] with A valid becomes [B,A]: index 3 is retained,
				// and indexes 2 and 0 are removed.
				for(int i=entries.Count-1;i>=0;i--)
				{
					if(entries[i]!=selector) continue;
					if(!valid||retained) entries.RemoveAt(i);else retained=true;
				}
				// A valid selector missing from the list is appended, so it ends with exactly one
				// entry.
				if(valid&&!retained) entries.Add(selector);
				// An invalid selector is removed from the list above and its meter is also emptied
				// and hidden.
				if(!valid&&selector) HideSelector(selector);
			}
		}
		internal static void HideSelector(UnitProductionSelector selector)
		{
			// Progress is zeroed first so the UpdateState call below sees an idle selector.
			selectProgress.SetValue(selector,0f);
			var ui=selectorUi.GetValue(selector) as SelectUnitUI;
			if(ui)ui.UpdateState(false,null,0);
		}
		internal static void RemoveSelector(UnitProductionSelector selector)
		{
			// Removes every copy, not just the first.
			UnitProductionSelector.allUnitProductionSelectors.RemoveAll(s=>s==selector);
			HideSelector(selector);
		}
		/// <summary>
		/// Training is possible only on a live, enabled respawner whose health component is not
		/// knocked out, with the god-of-death flag off and the night flag on. It also needs either
		/// the gladiator flag or at least one active unit that is knocked out.
		/// </summary>
		internal static bool CanTrain(UnitRespawnerForBuildings respawner)=>respawner&&respawner.isActiveAndEnabled&&respawner.hp
			&&!respawner.hp.KnockedOut&&!(bool)godOfDeath.GetValue(respawner)&&(bool)trainingNight.GetValue(respawner)
			&&((bool)gladiatorTraining.GetValue(respawner)||respawner.units.Any(unit=>unit&&unit.gameObject.activeInHierarchy&&unit.KnockedOut));
		/// <summary>
		/// Null-tolerant accessors, shared with the lab class.
		/// </summary>
		internal static GameObject ProductionCanvas(ProductionBar bar)=>bar?productionCanvas.GetValue(bar) as GameObject:null;
		internal static SelectUnitUI SelectorUi(UnitProductionSelector selector)=>selector?selectorUi.GetValue(selector) as SelectUnitUI:null;
		void LateUpdate()
		{
			if(!Plugin.ActiveMap)return;
			// Selectors are normalized before bars are judged, so both follow the same frame's
			// state.
			NormalizeSelectors();
			activeProductionBars.Clear();
			// A bar shared by several respawners becomes active if any one of them can train.
			foreach(var respawner in respawners)if(CanTrain(respawner)&&respawner.productionBar)activeProductionBars.Add(respawner.productionBar);
			foreach(var bar in allProductionBars)if(bar&&!activeProductionBars.Contains(bar))
			{
				bar.UpdateVisual(0);
				// SetActive is called only when the canvas is on, so idle bars cost no extra calls
				// each frame.
				var canvas=ProductionCanvas(bar);if(canvas&&canvas.activeSelf)canvas.SetActive(false);
			}
		}
	}
	[HarmonyPatch(typeof(UnitProductionSelector),"OnEnable")]
	static class RecruitmentSelectorEnablePatch
	{
		/// <summary>
		/// Runs after the native OnEnable, so normalization settles the owned selector's list
		/// entries last.
		/// </summary>
		static void Postfix(UnitProductionSelector __instance)
		{
			if(BuildingRuntime.Owns(__instance))BuildingRuntime.NormalizeSelectors();
		}
	}
	[HarmonyPatch(typeof(UnitProductionSelector),"OnDisable")]
	static class RecruitmentSelectorDisablePatch
	{
		/// <summary>
		/// For owned selectors, returning false skips native OnDisable; RemoveSelector takes over,
		/// removing every copy and emptying the meter.
		/// </summary>
		static bool Prefix(UnitProductionSelector __instance)
		{
			if(!BuildingRuntime.Owns(__instance))return true;
			BuildingRuntime.RemoveSelector(__instance);
			return false;
		}
	}
	[HarmonyPatch(typeof(SelectUnitUI),nameof(SelectUnitUI.UpdateState))]
	static class RecruitmentSelectionMeterPatch
	{
		/// <summary>
		/// Only visible calls with no progress are hidden, and only for owned UIs; a meter with any
		/// progress still shows.
		/// </summary>
		static void Prefix(SelectUnitUI __instance,ref bool visible,float selectProgress)
		{
			if(visible&&selectProgress<=0)
			{
				if(BuildingRuntime.Owns(__instance))visible=false;
			}
		}
	}
	/// <summary>
	/// Lab fixtures for the runtime above: the diagnostics report the state they find, the test buys
	/// one Barracks and one Archery Range and checks the runtime's rules on them.
	/// </summary>
	internal static class BuildingRuntimeLab
	{
		static readonly FieldInfo suspendedColliders=AccessTools.Field(typeof(SuspendPlayerCollisionUntilNoOverlap),"targetColliders");
		static readonly FieldInfo mainCollider=AccessTools.Field(typeof(BuildSlot),"mainCollider");
		static readonly FieldInfo selectProgress=AccessTools.Field(typeof(UnitProductionSelector),"currentSelectProgress");
		// Set by the test's temporary postfix to the visibility SelectUnitUI.UpdateState actually
		// received, i.e. after the runtime's meter prefix has had its say.
		static bool? meterShown;
		static void SeenMeter(bool visible)=>meterShown=visible;
		/// <summary>
		/// Throws unless the lab map is ready, built, and no balance run is in progress.
		/// </summary>
		static void Require(string fixture)
		{
			if(!Plugin.Lab||!Plugin.Ready||!MapBuilder.Root||BalanceLab.Running)
				throw new InvalidOperationException(fixture+" requires a ready, idle lab map.");
		}
		/// <summary>
		/// Overwrites the whole file, so each save holds the report so far and a stopped run still
		/// leaves its latest part.
		/// </summary>
		static void Save(StringBuilder report,string file)=>File.WriteAllText(Path.Combine(Plugin.DataRoot,file),report.ToString());
		/// <summary>
		/// Counts every occurrence, so duplicates show up as 2 or more.
		/// </summary>
		static int Listed(UnitProductionSelector selector)=>UnitProductionSelector.allUnitProductionSelectors.Count(s=>s==selector);
		static List<Collider> Suspended(SuspendPlayerCollisionUntilNoOverlap suspension)=>suspendedColliders.GetValue(suspension) as List<Collider>;
		static IEnumerable<(BuildSlot Slot,BoxCollider Footprint,SuspendPlayerCollisionUntilNoOverlap Suspension)> CloneSuspensions()=>
			MapBuilder.ClonedBuildings.Where(s=>s&&(s.buildingName=="House"||s.buildingName=="Defense Tower"||s.buildingName=="Barracks"||s.buildingName=="Archery Range"))
			.SelectMany(s=>s.GetComponentsInChildren<SuspendPlayerCollisionUntilNoOverlap>(true).Select(x=>(Slot:s,Footprint:mainCollider.GetValue(s) as BoxCollider,Suspension:x)))
			// Only suspensions on or above the footprint are repaired, as RepairCollisionCache does.
			.Where(e=>e.Footprint&&e.Footprint.transform.IsChildOf(e.Suspension.transform));
		/// <summary>
		/// Checks the runtime's standing rules on every owned site and repaired clone: a selector is
		/// listed once when its site is built and it is enabled, otherwise not at all and with an
		/// empty meter; a production bar is shown only while one of its respawners can train; a
		/// clone's suspension holds its own footprint once.
		/// </summary>
		static void Inspect(StringBuilder report,Action<bool,string> check)
		{
			// A header line records the frame and counts, which makes reports from different
			// passes comparable.
			report.AppendLine($"frame={Time.frameCount} sites={BuildingRuntime.Sites.Count} globalSelectors={UnitProductionSelector.allUnitProductionSelectors.Count} time={DayNightCycle.Instance.CurrentTimestate}");
			foreach(var slot in BuildingRuntime.Sites)
			{
				// A destroyed site is one failure, and its other checks are skipped.
				if(!slot){check(false,"Owned site still exists");continue;}
				bool built=slot.Level>0&&slot.BuildingParent.activeInHierarchy;
				report.AppendLine($"SITE {slot.name} type={slot.buildingName} level={slot.Level} built={built} clone={MapBuilder.ClonedBuildings.Contains(slot)}");
				foreach(var selector in slot.GetComponentsInChildren<UnitProductionSelector>(true))
				{
					// This mirrors NormalizeSelectors' validity test: a valid selector expects one
					// listing, any other expects none.
					bool valid=built&&selector.isActiveAndEnabled;int count=Listed(selector);
					check(count==(valid?1:0),$"{slot.name} selector {selector.name} enabled={selector.isActiveAndEnabled} listed {count}x, expected {(valid?1:0)}; ui={(bool)BuildingRuntime.SelectorUi(selector)}");
					if(!valid)check((float)selectProgress.GetValue(selector)<=0,$"{slot.name} idle selector {selector.name} has an empty meter");
				}
				// Respawners sharing a bar are judged together, as the runtime keeps a shared bar while
				// any of them can train.
				foreach(var barGroup in slot.GetComponentsInChildren<UnitRespawnerForBuildings>(true).Where(r=>r.productionBar).GroupBy(r=>r.productionBar))
				{
					var canvas=BuildingRuntime.ProductionCanvas(barGroup.Key);bool trainable=barGroup.Any(BuildingRuntime.CanTrain);
					// Fails only when a canvas is shown with nothing trainable; a hidden bar
					// passes even if training is possible.
					check(!canvas||!canvas.activeSelf||trainable,$"{slot.name} production bar {barGroup.Key.name} shown={canvas&&canvas.activeSelf} canTrain={trainable}");
				}
			}
			foreach(var (slot,footprint,suspension) in CloneSuspensions())
			{
				// A missing or non-list field counts as zero and fails.
				int count=Suspended(suspension)?.Count(c=>c==footprint)??0;
				check(count==1,$"Clone {slot.name} suspension {suspension.name} holds its own footprint {count}x");
			}
		}
		internal static IEnumerator RunDiagnostics()
		{
			Require("Building runtime diagnostics");
			// One frame lets the runtime's LateUpdate settle selectors and bars before they are read.
			yield return null;
			var report=new StringBuilder("Building runtime diagnostics: read-only; no purchases, no changes.\n");
			int checks=0,failures=0;
			// The callback both counts and writes each result, so the totals match the report
			// lines.
			Inspect(report,(valid,label)=>{checks++;if(!valid)failures++;report.AppendLine((valid?"PASS ":"FAIL ")+label);});
			// Unowned or destroyed entries are only reported; they are never counted as failures.
			int foreign=UnitProductionSelector.allUnitProductionSelectors.Count(s=>!s||!BuildingRuntime.Owns(s));
			report.AppendLine($"SUMMARY checks={checks} failures={failures} unownedOrDestroyedGlobalSelectors={foreign}");
			Save(report,"building-runtime-diagnostics.txt");
			Plugin.Instance.Log("Building runtime diagnostics: "+checks+" checks, "+failures+" failures.");
		}
		internal static IEnumerator Run()
		{
			Require("Building runtime test");
			const string file="building-runtime-test.txt";
			var report=new StringBuilder("Building runtime test: funded native purchases of one Barracks and one Archery Range; selectors, meters, production bars and clone collision lists.\n");
			int checks=0,failures=0;bool completed=false;
			void Check(bool valid,string label){checks++;if(!valid)failures++;report.AppendLine((valid?"PASS ":"FAIL ")+label);}
			// A postfix attached for this run only records the visibility UpdateState finally
			// received; the finally block removes it.
			var harmony=new Harmony("ixlaza.lab.building-runtime");
			var updateState=AccessTools.Method(typeof(SelectUnitUI),nameof(SelectUnitUI.UpdateState));
			harmony.Patch(updateState,postfix:new HarmonyMethod(typeof(BuildingRuntimeLab),nameof(SeenMeter)));
			try
			{
				Inspect(report,Check);
				Save(report,file);
				var bought=new List<BuildSlot>();
				foreach(var type in new[]{"Barracks","Archery Range"})
				{
					// A site already built is reused; otherwise the first reachable one is bought at its
					// native price, funded by the lab.
					var slot=BuildingRuntime.Sites.Where(s=>s&&s.buildingName==type&&s.gameObject.activeInHierarchy)
						.OrderByDescending(s=>s.Level).FirstOrDefault(s=>s.Level>0||s.CanBeUpgraded);
					Check(slot,"An owned "+type+" site can be built");
					if(!slot)continue;
					// The lab adds exactly the next cost in coins before buying, so a purchase
					// never fails on funds.
					if(slot.Level==0){PlayerInteraction.instance.AddCoin(slot.NextUpgradeOrBuildCost);LabCommands.Buy(slot,true);}
					bought.Add(slot);
				}
				// Levels are read only after the frames, so a native build that settles late still counts.
				for(int frame=0;frame<3;frame++)yield return null;
				foreach(var slot in bought)Check(slot.Level>0,slot.buildingName+" "+slot.name+" is built at level "+slot.Level);
				// Sites that stayed at level zero are dropped so the later checks use only built
				// ones.
				bought.RemoveAll(s=>s.Level==0);
				report.AppendLine("AFTER PURCHASE");
				Inspect(report,Check);
				Save(report,file);
				var selectors=bought.SelectMany(s=>s.GetComponentsInChildren<UnitProductionSelector>(true)).Where(s=>s.isActiveAndEnabled).ToArray();
				Check(selectors.Length>0,"Built sites have enabled unit selectors: "+selectors.Length);
				// A second OnEnable or a stale registration would list a selector twice; the runtime
				// must fold the copies back to one by the next frame.
				foreach(var selector in selectors){UnitProductionSelector.allUnitProductionSelectors.Add(selector);UnitProductionSelector.allUnitProductionSelectors.Add(selector);}
				yield return null;
				foreach(var selector in selectors)Check(Listed(selector)==1,"Duplicate registrations of "+selector.name+" are folded to one: "+Listed(selector));
				// Disabling goes through the OnDisable prefix, which removes the selector and
				// empties its meter.
				foreach(var selector in selectors)selector.enabled=false;
				yield return null;
				foreach(var selector in selectors)Check(Listed(selector)==0&&(float)selectProgress.GetValue(selector)<=0,"Disabled selector "+selector.name+" leaves the global list with an empty meter");
				// Re-enabling goes through the OnEnable postfix, and normalization lists the
				// selector once again.
				foreach(var selector in selectors)selector.enabled=true;
				yield return null;
				foreach(var selector in selectors)Check(Listed(selector)==1,"Re-enabled selector "+selector.name+" is listed once again");
				Save(report,file);
				foreach(var ui in BuildingRuntime.Sites.Where(s=>s).SelectMany(s=>s.GetComponentsInChildren<UnitProductionSelector>(true)).Select(BuildingRuntime.SelectorUi).Where(u=>u))
				{
					// Zero progress with visible true must reach UpdateState as false.
					meterShown=null;ui.UpdateState(true,null,0f);
					Check(meterShown==false,"Empty selection meter "+ui.name+" is hidden");
					// A meter with progress must still show, so the prefix hides only empty ones.
					meterShown=null;ui.UpdateState(true,null,.5f);
					Check(meterShown==true,"Selection meter "+ui.name+" with progress is shown");
					// Leaves each meter hidden after probing.
					ui.UpdateState(false,null,0f);
				}
				// Bars whose respawners cannot train are switched on by hand; the runtime must switch
				// them off again on its next LateUpdate.
				var forced=BuildingRuntime.Sites.Where(s=>s).SelectMany(s=>s.GetComponentsInChildren<UnitRespawnerForBuildings>(true))
					.Where(r=>r.productionBar).GroupBy(r=>r.productionBar).Where(g=>!g.Any(BuildingRuntime.CanTrain))
					.Select(g=>BuildingRuntime.ProductionCanvas(g.Key)).Where(c=>c).ToArray();
				// The canvases are forced on so the next LateUpdate has something to hide.
				foreach(var canvas in forced)canvas.SetActive(true);
				yield return null;
				Check(forced.All(c=>!c.activeSelf),"Production bars shown without possible training are hidden again: "+forced.Count(c=>!c.activeSelf)+"/"+forced.Length);
				// A clone's footprint is taken out of its suspension list; two repairs must put it
				// back exactly once.
				var probe=CloneSuspensions().FirstOrDefault(e=>Suspended(e.Suspension)!=null);
				Check(probe.Slot,"A cloned site has a collision suspension over its footprint");
				if(probe.Slot)
				{
					// Every copy is removed before repairing, so the check below starts from zero.
					Suspended(probe.Suspension).RemoveAll(c=>c==probe.Footprint);
					BuildingRuntime.RepairCollisionCache(probe.Slot);BuildingRuntime.RepairCollisionCache(probe.Slot);
					Check(Suspended(probe.Suspension).Count(c=>c==probe.Footprint)==1,"Repair restores the footprint of clone "+probe.Slot.name+" once");
				}
				report.AppendLine("FINAL");
				Inspect(report,Check);
				// Reached only when no step threw or stopped early; the finally block uses it to
				// record an unfinished run.
				completed=true;
			}
			finally
			{
				// Unpatching by this Harmony id removes only the temporary postfix and leaves the
				// runtime's own patches in place.
				harmony.Unpatch(updateState,HarmonyPatchType.Postfix,harmony.Id);
				if(!completed)Check(false,"Fixture did not reach its end; inspect the native log for the exception or interruption");
				report.AppendLine("SUMMARY checks="+checks+" failures="+failures+"; purchased buildings remain in this disposable fixture.");
				Save(report,file);
				Plugin.Instance.Log("Building runtime test: "+checks+" checks, "+failures+" failures.");
			}
		}
	}
}
