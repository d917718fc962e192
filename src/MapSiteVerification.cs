/*
 * Runs an in-game test that makes real paid building purchases on the custom map and writes a
 * PASS/FAIL line for every check to a report file. Run steps the Verify coroutine by hand, so an
 * exception ends the test as a recorded failure, and its finally block always appends totals and
 * saves. Verify checks readiness and daytime, upgrades the castle to unlock frontier sites, builds
 * each clone while comparing snapshots of the other sites, then upgrades each mill to unlock its
 * fields. Purchase and CheckLifecycle are shared by every phase, and the report is saved after
 * each phase so partial results survive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza {
internal static class MapSiteVerification {
	/// <summary>
	/// Set before Run's try and cleared in its finally, so a second Run while one is active only
	/// logs and exits.
	/// </summary>
	static bool running;

	/// <summary>
	/// Does nothing unless Plugin.Lab is set. C# does not allow yield return inside a try that has
	/// a catch clause, so only MoveNext sits in the try/catch and the value is yielded outside it.
	/// </summary>
	internal static IEnumerator Run() {
		if (!Plugin.Lab) yield break;
		if (running) { Plugin.Instance.Log("Site lifecycle test is already running."); yield break; }
		running = true;
		var report = new Report();
		try {
			var operation = Verify(report);
			while (true) {
				bool moved;
				object current = null;
				try {
					moved = operation.MoveNext();
					if (moved) current = operation.Current;
				}
				catch (Exception exception) {
					// The exception text becomes one failed check and the loop stops, but the
					// finally block still writes totals and saves.
					report.Check(false, "Unexpected lifecycle exception: " + exception);
					break;
				}
				if (!moved) break;
				yield return current;
			}
		}
		finally {
			// Written on every exit, including early exits from the readiness checks, so
			// Complete=True marks a finished run, not a passing one.
			report.Text.AppendLine("Checks=" + report.Checks + " NativeCoinsSpent=" + report.Spent);
			report.Text.AppendLine("Failures=" + report.Failures);
			report.Text.AppendLine("Complete=True");
			report.Save();
			running = false;
			Plugin.Instance.Log("Native site lifecycle test finished: " + report.Failures + " failures across " + report.Checks + " checks.");
		}
	}

	static IEnumerator Verify(Report report) {
		// Uses Unity's implicit bool conversion, so a destroyed manager counts as missing.
		bool ready = Plugin.Ready && MapBuilder.Root && PlayerInteraction.instance && DayNightCycle.Instance && TagManager.instance;
		report.Check(ready, "Map and native managers are ready");
		if (!ready) yield break;
		// Daytime is required at the start, and the test checks near its end that it is still day.
		bool daytime = DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day;
		report.Check(daytime, "Test begins during daytime");
		if (!daytime) yield break;

		report.Check(MapBuilder.KeptBuildings.Count == MapBuilder.PlannedSiteCount, "Native sites match the authored plan: " + MapBuilder.PlannedSiteCount);
		report.Check(MapBuilder.ClonedBuildings.Count == MapBuilder.PlannedCloneCount, "Independent native clones match the required count: " + MapBuilder.PlannedCloneCount);
		CheckIdentities(report);

		// Purchases go through the real payment path, and Purchase checks that the balance drops
		// by exactly each cost.
		PlayerInteraction.instance.AddCoin(2000);
		report.Text.AppendLine("Lab budget added=2000; native payment remains enabled.");

		// Single throws if there is no "Castle Center" site or more than one; Run then records the
		// exception as a failure.
		var castle = MapBuilder.KeptBuildings.Single(s => s.buildingName == "Castle Center");
		// ActivatorLevel 1 or higher means the site is unlocked by a castle upgrade rather than
		// being open from the start.
		var outposts = MapBuilder.KeptBuildings.Where(s => s.ActivatorBuilding == castle && s.ActivatorLevel >= 1).ToArray();
		foreach (var unlock in MapBuilder.OutpostCastleUnlockCounts) {
			// A site unlocks once castle level exceeds its ActivatorLevel, so key 3 counts sites
			// with ActivatorLevel 2.
			int count = outposts.Count(s => s.ActivatorLevel == unlock.Key - 1);
			report.Check(count == unlock.Value, "Castle " + unlock.Key + " unlocks " + unlock.Value + " frontier sites");
		}
		// Max throws on an empty unlock table, which Run records as a failure.
		int lastUnlock = MapBuilder.OutpostCastleUnlockCounts.Keys.Max();
		// Before each purchase, every site that needs a higher castle level than the current one
		// must still be inactive. A failed castle purchase ends Verify outright and skips the
		// clone and mill phases.
		while (castle.Level < lastUnlock) {
			foreach (var site in outposts.Where(s => s.ActivatorLevel >= castle.Level))
				report.Check(!site.gameObject.activeInHierarchy, "Frontier site remains locked at castle " + castle.Level + ": " + site.name);
			if (!Purchase(castle, report)) yield break;
			// Waits six frames after each purchase before the next checks.
			for (int frame = 0; frame < 6; frame++) yield return null;
		}
		report.Check(castle.Level >= lastUnlock, "Frontier unlocks reached using paid native castle upgrades");
		for (int frame = 0; frame < 6; frame++) yield return null;
		foreach (var outpost in outposts) {
			report.Check(outpost.gameObject.activeInHierarchy, "Frontier site activated: " + outpost.name);
			report.Check(castle.IsActivatorOf.Contains(outpost) && castle.BuiltSlotsThatRelyOnThisBuilding.Contains(outpost) && castle.IsRootOf.Contains(outpost),
				"Native castle dependency lists include " + outpost.name);
			CheckLifecycle(outpost, report);
		}
		report.Save();

		// Each clone must start at level 0 and is bought up to level two, or to its upgrade count
		// if lower; a clone with one upgrade stops at 1 and fails the check below.
		foreach (var clone in MapBuilder.ClonedBuildings) {
			var template = MapBuilder.CloneTemplate(clone);
			report.Check(clone.Level == 0, "Clone begins as an unbuilt native blueprint: " + clone.name);
			while (clone.Level < Math.Min(2, clone.upgrades.Count)) {
				// Rebuilt before every purchase, covering all kept sites except the clone. The
				// peers[template] lookup below throws if the template is not among them.
				var peers = MapBuilder.KeptBuildings.Where(s => s != clone).ToDictionary(s => s, s => new Snapshot(s));
				int before = clone.Level;
				// A failed purchase only leaves this clone's loop, unlike the castle phase.
				if (!Purchase(clone, report)) break;
				for (int frame = 0; frame < 6; frame++) yield return null;
				var levelChanged = peers.Where(p => p.Key.Level != p.Value.Level).Select(p => p.Key.name).ToArray();
				// Compares encoded upgrade definitions, so any in-place edit to a peer's upgrade
				// data shows up even when its level is unchanged.
				var upgradeChanged = peers.Where(p => UpgradeSignature(p.Key) != p.Value.Upgrades).Select(p => p.Key.name).ToArray();
				var appliedChanged = peers.Where(p => !p.Key.AppliedUpgrades.SequenceEqual(p.Value.Applied)).Select(p => p.Key.name).ToArray();
				report.Check(levelChanged.Length == 0, "Clone " + clone.name + " " + before + "->" + clone.Level + " leaves peer levels unchanged; changed=" + string.Join(",", levelChanged));
				report.Check(upgradeChanged.Length == 0, "Clone purchase leaves peer upgrade data unchanged; changed=" + string.Join(",", upgradeChanged));
				report.Check(appliedChanged.Length == 0, "Clone purchase leaves peer applied upgrades unchanged; changed=" + string.Join(",", appliedChanged));
				// The template's income and mesh must match its pre-purchase snapshot; health is
				// compared only when the template has an Hp component.
				var source = peers[template];
				var templateHp = template.GetComponentInChildren<Hp>(true);
				report.Check(template.GoldIncome == source.Income && (!templateHp || Mathf.Approximately(templateHp.maxHp, source.Hp)) && template.MainMesh.sharedMesh == source.Mesh,
					"Clone purchase preserves template income, health and mesh: " + template.name);
				// One applied-branch entry is expected per level.
				report.Check(clone.AppliedUpgrades.Count == clone.Level, "Clone records each native applied branch: " + clone.name);
				report.Check(clone.State == BuildSlot.BuildingState.Built && clone.BuildingParent.activeInHierarchy && clone.MainMesh.gameObject.activeInHierarchy,
					"Clone has an active native building and mesh: " + clone.name);
				CheckLifecycle(clone, report);
			}
			report.Check(clone.Level >= 2, "Clone can build and upgrade independently to level two: " + clone.name);
			report.Save();
		}

		foreach (var mill in MapBuilder.KeptBuildings.Where(s => s.buildingName == "Mill")) {
			var fields = MapBuilder.KeptBuildings.Where(s => s.buildingName == "Field" && s.ActivatorBuilding == mill).ToArray();
			report.Check(fields.Length == 5, "Five real native field sites depend on " + mill.name);
			// The highest ActivatorLevel plus one. For fields at 0,0,1,1,1 this is 2, and with no
			// fields it falls back to 1.
			int requiredMillLevel = fields.Length == 0 ? 1 : fields.Max(f => f.ActivatorLevel + 1);
			report.Check(requiredMillLevel <= mill.upgrades.Count, "Native mill has enough upgrade levels to unlock every field: " + mill.name + " required=" + requiredMillLevel);
			report.Check(fields.Count(f => f.ActivatorLevel == 0) == 2 && fields.Count(f => f.ActivatorLevel == 1) == 3,
				"Native farm gating retained: two fields at mill one, three at mill two: " + mill.name);
			// Logs each field's unlock level, the mill's own castle prerequisite and whether the
			// field is coupled, for diagnosis.
			foreach (var field in fields)
				report.Text.AppendLine("FIELD REQUIREMENT " + field.name + " | mill=" + mill.name + " | millUnlock=" + (field.ActivatorLevel + 1) + " | castlePrerequisite=" + (mill.ActivatorLevel + 1) + " | coupled=" + field.ActivatorUpgradesThis);
			// Gates are checked before any mill purchase and again after each one.
			CheckFieldGates(mill, fields, report);
			while (mill.Level < requiredMillLevel) {
				if (!Purchase(mill, report)) break;
				for (int frame = 0; frame < 6; frame++) yield return null;
				CheckFieldGates(mill, fields, report);
			}
			report.Check(mill.Level >= requiredMillLevel, "Paid native mill upgrades unlock all five field sites: " + mill.name);
			for (int frame = 0; frame < 6; frame++) yield return null;
			CheckLifecycle(mill, report);
			foreach (var field in fields) {
				report.Check(field.gameObject.activeInHierarchy && mill.IsActivatorOf.Contains(field) && mill.BuiltSlotsThatRelyOnThisBuilding.Contains(field),
					"Mill unlocks and registers field: " + field.name);
				CheckLifecycle(field, report);
				// A coupled field is expected to be built by the mill purchase itself, with its
				// private level equal to the mill's level.
				if (field.ActivatorUpgradesThis) report.Check(field.State == BuildSlot.BuildingState.Built && OwnLevel(field) == mill.Level,
					"Native coupled field builds with its mill: " + field.name);
				else {
					report.Check(field.CanBeUpgraded || field.Level > 0, "Unlocked field is individually buildable: " + field.name);
					var siblings = fields.Where(s => s != field).ToDictionary(s => s, s => s.Level);
					int before = mill.Level;
					// Fields already built skip the purchase but still get the checks. A failed
					// purchase skips all remaining checks for this field, including geometry and
					// the second lifecycle pass.
					if (field.Level == 0 && !Purchase(field, report)) continue;
					for (int frame = 0; frame < 6; frame++) yield return null;
					report.Check(mill.Level == before && siblings.All(p => p.Key.Level == p.Value), "Paid field build preserves mill and sibling levels: " + field.name);
					report.Check(field.Level > 0 && OwnLevel(field) > 0 && field.State == BuildSlot.BuildingState.Built, "Field has its own built state: " + field.name);
				}
				report.Check(field.BuildingParent.activeInHierarchy && field.MainMesh.gameObject.activeInHierarchy, "Built field owns active native geometry: " + field.name);
				CheckLifecycle(field, report);
			}
			report.Save();
		}

		// Final sweep over every kept site, not only those bought or unlocked above.
		foreach (var slot in MapBuilder.KeptBuildings) CheckLifecycle(slot, report);
		CheckIdentities(report);
		report.Check(DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day, "Native lifecycle test leaves daytime unchanged");
		report.Text.AppendLine("FINAL NATIVE SITE DIAGNOSTICS");
		report.Text.AppendLine(MapBuilder.BuildingDiagnostics());
	}

	static void CheckFieldGates(BuildSlot mill, BuildSlot[] fields, Report report) {
		foreach (var field in fields) {
			// Unlocked once mill level exceeds ActivatorLevel; ActivatorLevel 1 needs mill level
			// 2.
			bool unlocked = mill.Level > field.ActivatorLevel;
			report.Check(field.gameObject.activeInHierarchy == unlocked, "Field follows its native mill threshold: " + field.name + " mill=" + mill.Level + " required=" + (field.ActivatorLevel + 1) + " active=" + field.gameObject.activeInHierarchy);
			if (!unlocked && field.Interactor) report.Check(!field.Interactor.gameObject.activeInHierarchy, "Locked field remains unavailable for player interaction: " + field.name);
		}
	}

	/// <summary>
	/// Reads cost and balance before buying and counts the callbacks fired during LabCommands.Buy.
	/// The listeners are removed in finally, so an exception does not leave them attached. Returns
	/// true only when the level rose by exactly one, and only then adds the cost to Spent.
	/// </summary>
	static bool Purchase(BuildSlot slot, Report report) {
		report.Check(slot.gameObject.activeInHierarchy && slot.CanBeUpgraded, "Native purchase is available: " + slot.name + " level=" + slot.Level);
		if (!slot.gameObject.activeInHierarchy || !slot.CanBeUpgraded) return false;
		int beforeLevel = slot.Level, cost = slot.NextUpgradeOrBuildCost, beforeBalance = PlayerInteraction.instance.Balance;
		int early = 0, upgraded = 0, payment = 0;
		UnityEngine.Events.UnityAction earlyAction = () => early++;
		UnityEngine.Events.UnityAction upgradedAction = () => upgraded++;
		UnityEngine.Events.UnityAction<int> paymentAction = amount => payment += amount;
		slot.OnUpgradeEarly.AddListener(earlyAction);
		slot.OnUpgrade.AddListener(upgradedAction);
		PlayerInteraction.instance.onBalanceSpend.AddListener(paymentAction);
		try { LabCommands.Buy(slot, true); }
		finally {
			slot.OnUpgradeEarly.RemoveListener(earlyAction);
			slot.OnUpgrade.RemoveListener(upgradedAction);
			PlayerInteraction.instance.onBalanceSpend.RemoveListener(paymentAction);
		}
		bool advanced = slot.Level == beforeLevel + 1;
		report.Check(advanced, "Native level advanced by one: " + slot.name + " " + beforeLevel + "->" + slot.Level);
		// Both the balance change and the summed onBalanceSpend amounts must equal the cost read
		// before buying.
		report.Check(PlayerInteraction.instance.Balance == beforeBalance - cost && payment == cost, "Native coin payment matches cost: " + slot.name + " cost=" + cost + " eventPaid=" + payment);
		// Exactly one early and one regular upgrade callback are expected; zero or duplicates
		// fail.
		report.Check(early == 1 && upgraded == 1, "Native early and upgrade callbacks each fire once: " + slot.name + " early=" + early + " upgraded=" + upgraded);
		if (advanced) report.Spent += cost;
		return advanced;
	}

	static void CheckLifecycle(BuildSlot slot, Report report) {
		// Reads the cycle's private list through Harmony reflection. The as-cast gives null if the
		// field holds another type, which makes the registry checks below fail.
		var daytime = AccessTools.Field(typeof(DayNightCycle), "daytimeSensitiveObjects").GetValue(DayNightCycle.Instance) as List<DayNightCycle.IDaytimeSensitive>;
		var interactor = slot.Interactor;
		// Object casts force reference comparison, and the count must be exactly one, so a
		// duplicate entry fails as surely as a missing one.
		report.Check(daytime != null && daytime.Count(x => (object)x == (object)slot) == 1, "Native day/night registry contains slot once: " + slot.name);
		if (slot.ActivatorBuilding) report.Check(MapBuilder.HasListener(slot.ActivatorBuilding.OnUpgrade, slot, "Activate"), "Native activation callback targets this site: " + slot.name);
		// An inactive site is recorded as a failure and skips the interactor and effect checks.
		if (!slot.gameObject.activeInHierarchy) { report.Check(false, "Site is active after required castle/mill unlocks: " + slot.name); return; }
		report.Check(interactor && interactor.targetBuilding == slot && slot.buildingInteractor == interactor, "Native interactor references its own site: " + slot.name);
		report.Check(interactor && daytime != null && daytime.Count(x => (object)x == (object)interactor) == 1, "Native day/night registry contains interactor once: " + slot.name);
		report.Check(interactor && TagManager.instance.playerBuildingInteractors.Count(x => x == interactor) == 1, "Native interaction registry contains site once: " + slot.name);
		if (interactor) {
			report.Check(MapBuilder.HasListener(slot.OnUpgrade, interactor, "OnTargetUpgrade") && MapBuilder.HasListener(slot.OnUpgradeCancel, interactor, "OnTargetUpgradeCanceled"), "Native upgrade/cancel callbacks target this interactor: " + slot.name);
			if (interactor.buildingHP)
				report.Check(MapBuilder.HasListener(interactor.buildingHP.OnKillOrKnockout, interactor, "OnKnockOut"), "Native knockout callback targets this interactor: " + slot.name);
		}
		foreach (var effect in slot.GetComponentsInChildren<BuildingFXProcessor>(true))
			report.Check(effect.targetBuilding == slot && MapBuilder.HasListener(slot.OnUpgrade, effect, "OnBuildingUpgrade") && MapBuilder.HasListener(slot.OnParentUpgrade, effect, "OnParentBuildingUpgrade"),
				"Native building effects target their own site: " + slot.name);
		foreach (var elite in slot.GetComponentsInChildren<EliteTowers>(true))
			report.Check(MapBuilder.HasListener(slot.OnUpgrade, elite, "PutIntoEliteMode") == PerkManager.instance.EliteTowersEquipped, "Elite Towers perk callback follows equipped perk state: " + slot.name);
	}

	static void CheckIdentities(Report report) {
		// Collects save entities from all kept sites, inactive children included; an ordinal
		// distinct count equal to the total means no GUID repeats.
		var entities = MapBuilder.KeptBuildings.SelectMany(s => s.GetComponentsInChildren<SaveLoadEntity>(true)).ToArray();
		report.Check(entities.All(e => !string.IsNullOrEmpty(e.GUID)) && entities.Select(e => e.GUID).Distinct(StringComparer.Ordinal).Count() == entities.Length,
			"All site save identities remain nonempty and unique");
		// Every kept site must share the map root's scene and sit beneath its transform.
		report.Check(MapBuilder.KeptBuildings.All(s => s.gameObject.scene == MapBuilder.Root.scene && s.transform.IsChildOf(MapBuilder.Root.transform)),
			"All native sites belong to the custom map root and scene");
	}

	/// <summary>
	/// Reads the private "level" field by reflection instead of the Level property.
	/// </summary>
	static int OwnLevel(BuildSlot slot) { return (int)AccessTools.Field(typeof(BuildSlot), "level").GetValue(slot); }

	/// <summary>
	/// Encodes a site's own upgrade definitions as text, with referenced objects as instance IDs
	/// and 0 for null or destroyed ones. The separators keep adjacent values and branches from
	/// running together.
	/// </summary>
	static string UpgradeSignature(BuildSlot slot) {
		var text = new StringBuilder();
		foreach (var upgrade in slot.OwnUpgrades) {
			text.Append(upgrade.cost).Append('/').Append(upgrade.disableInThisMode).Append(':');
			foreach (var branch in upgrade.upgradeBranches) {
				text.Append(branch.hpChange).Append('/').Append(branch.goldIncomeChange).Append('/').Append(branch.choiceDetails?.disabledInThisMode).Append('/');
				text.Append(branch.replacementMesh ? branch.replacementMesh.GetInstanceID() : 0).Append('/');
				foreach (var o in branch.objectsToActivate) text.Append(o ? o.GetInstanceID() : 0).Append(',');
				text.Append('|');
				foreach (var o in branch.objectsToDisable) text.Append(o ? o.GetInstanceID() : 0).Append(',');
				text.Append(';');
			}
		}
		return text.ToString();
	}

	sealed class Report {
		internal int Failures, Checks, Spent;
		internal readonly StringBuilder Text = new StringBuilder("Native building-site lifecycle test\n");
		/// <summary>
		/// Every call counts as a check, and a false condition also counts as a failure.
		/// </summary>
		internal void Check(bool condition, string label) { Checks++; if (!condition) Failures++; Text.AppendLine((condition ? "PASS " : "FAIL ") + label); }
		/// <summary>
		/// Overwrites site-test.txt under Plugin.DataRoot with all text so far, so each save
		/// replaces the previous partial report.
		/// </summary>
		internal void Save() { File.WriteAllText(Path.Combine(Plugin.DataRoot, "site-test.txt"), Text.ToString()); }
	}

	/// <summary>
	/// Captures a site's state before a clone purchase. Applied is copied with ToArray, so later
	/// changes to AppliedUpgrades do not alter it.
	/// </summary>
	sealed class Snapshot {
		internal int Level; internal int[] Applied; internal string Upgrades; internal int Income;
		internal float Hp; internal Mesh Mesh;
		internal Snapshot(BuildSlot slot) {
			Level = slot.Level; Applied = slot.AppliedUpgrades.ToArray(); Upgrades = UpgradeSignature(slot); Income = slot.GoldIncome;
			// Hp is 0 when the site has no Hp component, and Mesh is null when it has no MainMesh.
			var hp = slot.GetComponentInChildren<Hp>(true); Hp = hp ? hp.maxHp : 0f; Mesh = slot.MainMesh ? slot.MainMesh.sharedMesh : null;
		}
	}
}
}
