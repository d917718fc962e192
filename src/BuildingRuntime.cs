using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace Ixlaza
{
	internal sealed class BuildingRuntime:MonoBehaviour
	{
		static readonly Dictionary<UnitProductionSelector,BuildSlot> selectors=new();
		static readonly Dictionary<SelectUnitUI,UnitProductionSelector> selectorUis=new();
		static readonly List<UnitRespawnerForBuildings> respawners=new();
		internal static readonly List<BuildSlot> Sites=new();
		static readonly FieldInfo selectorUi=AccessTools.Field(typeof(UnitProductionSelector),"mySelectUnitUI");
		static readonly FieldInfo selectProgress=AccessTools.Field(typeof(UnitProductionSelector),"currentSelectProgress");
		static readonly FieldInfo productionCanvas=AccessTools.Field(typeof(ProductionBar),"canvasParent");
		static readonly FieldInfo trainingNight=AccessTools.Field(typeof(UnitRespawnerForBuildings),"night");
		static readonly FieldInfo gladiatorTraining=AccessTools.Field(typeof(UnitRespawnerForBuildings),"gladiatorSchool");
		static readonly FieldInfo godOfDeath=AccessTools.Field(typeof(UnitRespawnerForBuildings),"godOfDeathActive");
		static readonly HashSet<ProductionBar> activeProductionBars=new();
		static readonly HashSet<ProductionBar> allProductionBars=new();
		static readonly FieldInfo suspendedColliders=AccessTools.Field(typeof(SuspendPlayerCollisionUntilNoOverlap),"targetColliders");
		internal static void Install(GameObject root,IEnumerable<BuildSlot> buildings)
		{
			// Clears all registries so a reinstall starts from only the given buildings; the UI
			// cache is cleared too, since it may hold selectors from the old set.
			selectors.Clear();selectorUis.Clear();respawners.Clear();Sites.Clear();allProductionBars.Clear();
			var cloned=buildings.Where(s=>s).ToArray();
			foreach(var slot in cloned.Where(s=>MapBuilder.ClonedBuildings.Contains(s)&&(s.buildingName=="House"||s.buildingName=="Defense Tower")))RepairCollisionCache(slot);
			foreach(var slot in cloned.Where(s=>s.buildingName=="Barracks"||s.buildingName=="Archery Range"))
			{
				Sites.Add(slot);RepairCollisionCache(slot);
				foreach(var selector in slot.GetComponentsInChildren<UnitProductionSelector>(true))selectors.Add(selector,slot);
				foreach(var respawner in slot.GetComponentsInChildren<UnitRespawnerForBuildings>(true))
				{
					respawners.Add(respawner);
					if(respawner.productionBar)allProductionBars.Add(respawner.productionBar);
				}
			}
			// Adds at most one runtime component per root, so LateUpdate runs once per frame.
			if(!root.GetComponent<BuildingRuntime>())root.AddComponent<BuildingRuntime>();
			NormalizeSelectors();
		}
		internal static void RepairCollisionCache(BuildSlot slot)
		{
			var collider=AccessTools.Field(typeof(BuildSlot),"mainCollider").GetValue(slot) as BoxCollider;
			if(!collider)
				throw new InvalidOperationException("Missing native building footprint: "+slot.name);
			foreach(var suspension in slot.GetComponentsInChildren<SuspendPlayerCollisionUntilNoOverlap>(true))
			{
				// Only suspensions that sit on or above the footprint collider receive it.
				if(!collider.transform.IsChildOf(suspension.transform)) continue;
				// Adds the footprint once, so repeated repairs do not add it again.
				if(suspendedColliders.GetValue(suspension) is List<Collider> colliders&&!colliders.Contains(collider))colliders.Add(collider);
			}
		}
		internal static bool Owns(UnitProductionSelector selector)=>Plugin.ActiveMap&&selector&&selectors.ContainsKey(selector);
		internal static bool Owns(SelectUnitUI ui)
		{
			if(!Plugin.ActiveMap||!ui) return false;
			if(selectorUis.TryGetValue(ui,out UnitProductionSelector selector)) return Owns(selector);
			selector=ui.GetComponentInParent<UnitProductionSelector>(true);
			if(!Owns(selector)) return false;
			// Caches the parent lookup only for owned UIs; unowned ones are looked up again on
			// every call.
			selectorUis[ui]=selector;
			return true;
		}
		internal static void NormalizeSelectors()
		{
			if(!Plugin.ActiveMap) return;
			var entries=UnitProductionSelector.allUnitProductionSelectors;
			foreach(var item in selectors)
			{
				// A selector counts only while it is enabled and its slot is built (Level above
				// zero) with the building parent active; anything else must be absent from the
				// global list.
				var selector=item.Key;bool valid=selector&&selector.isActiveAndEnabled&&item.Value&&item.Value.Level>0&&item.Value.BuildingParent.activeInHierarchy;bool retained=false;
				// Walks backwards so RemoveAt does not shift unvisited entries; the first match
				// seen from the end is kept and any duplicates are removed, so each valid selector
				// is listed once.
				for(int i=entries.Count-1;i>=0;i--)
				{
					if(entries[i]!=selector) continue;
					if(!valid||retained) entries.RemoveAt(i);else retained=true;
				}
				// A valid selector missing from the list is appended, so a building that becomes
				// built re-registers without relying on OnEnable.
				if(valid&&!retained) entries.Add(selector);
				if(!valid&&selector) HideSelector(selector);
			}
		}
		internal static void HideSelector(UnitProductionSelector selector)
		{
			selectProgress.SetValue(selector,0f);
			var ui=selectorUi.GetValue(selector) as SelectUnitUI;
			if(ui)ui.UpdateState(false,null,0);
		}
		internal static void RemoveSelector(UnitProductionSelector selector)
		{
			UnitProductionSelector.allUnitProductionSelectors.RemoveAll(s=>s==selector);
			HideSelector(selector);
		}
		/// <summary>
		/// Training needs a standing, enabled respawner at night with no god of death, and either
		/// gladiator training or at least one active unit knocked out.
		/// </summary>
		internal static bool CanTrain(UnitRespawnerForBuildings respawner)=>respawner&&respawner.isActiveAndEnabled&&respawner.hp
			&&!respawner.hp.KnockedOut&&!(bool)godOfDeath.GetValue(respawner)&&(bool)trainingNight.GetValue(respawner)
			&&((bool)gladiatorTraining.GetValue(respawner)||respawner.units.Any(unit=>unit&&unit.gameObject.activeInHierarchy&&unit.KnockedOut));
		internal static GameObject ProductionCanvas(ProductionBar bar)=>bar?productionCanvas.GetValue(bar) as GameObject:null;
		internal static SelectUnitUI SelectorUi(UnitProductionSelector selector)=>selector?selectorUi.GetValue(selector) as SelectUnitUI:null;
		void LateUpdate()
		{
			if(!Plugin.ActiveMap)return;
			NormalizeSelectors();
			activeProductionBars.Clear();
			foreach(var respawner in respawners)if(CanTrain(respawner)&&respawner.productionBar)activeProductionBars.Add(respawner.productionBar);
			// Bars not claimed by any trainable respawner this frame are zeroed and their canvas
			// turned off, so a shared bar stays visible while any of its respawners can train.
			foreach(var bar in allProductionBars)if(bar&&!activeProductionBars.Contains(bar))
			{
				bar.UpdateVisual(0);
				var canvas=ProductionCanvas(bar);if(canvas&&canvas.activeSelf)canvas.SetActive(false);
			}
		}
	}
	[HarmonyPatch(typeof(UnitProductionSelector),"OnEnable")]
	static class RecruitmentSelectorEnablePatch
	{
		static void Postfix(UnitProductionSelector __instance)
		{
			if(BuildingRuntime.Owns(__instance))BuildingRuntime.NormalizeSelectors();
		}
	}
	[HarmonyPatch(typeof(UnitProductionSelector),"OnDisable")]
	static class RecruitmentSelectorDisablePatch
	{
		static bool Prefix(UnitProductionSelector __instance)
		{
			if(!BuildingRuntime.Owns(__instance))return true;
			BuildingRuntime.RemoveSelector(__instance);
			// Skips the game's own OnDisable for owned selectors; RemoveSelector removes every
			// copy and resets the meter instead.
			return false;
		}
	}
	[HarmonyPatch(typeof(SelectUnitUI),nameof(SelectUnitUI.UpdateState))]
	static class RecruitmentSelectionMeterPatch
	{
		static void Prefix(SelectUnitUI __instance,ref bool visible,float selectProgress)
		{
			if(visible&&selectProgress<=0)
			{
				// A selection meter with no progress stays hidden for owned UIs, so an empty meter
				// is not drawn over idle buildings.
				if(BuildingRuntime.Owns(__instance))visible=false;
			}
		}
	}
}
