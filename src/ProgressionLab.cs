/*
 * Runs a scripted progression test on the lab map as a Unity coroutine, driving castle, mill and
 * field upgrades through the game's own purchase, interaction, coin and health calls. Each result
 * goes into a report as a PASS or FAIL line. Run buys the castle and the southern mill with
 * explicitly added coin, then for each field unlocked at mill level one it checks the footprint
 * with CheckGeometry, walks the player there with WalkTo, and holds the interaction until the
 * field's level rises. Later stages raise castle and mills, recheck activation thresholds, destroy
 * and revive a field, and confirm unique save identities. A finally block writes the report file
 * and a log line, marking the run incomplete if any stage threw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using UnityEngine.Events;

namespace Ixlaza
{
// The chained field upgrade uses the game's real interaction and coin calls.
// A timed hold is the only automation.  Funds are deliberately explicit.
internal static class ProgressionLab
{
    /// <summary>
    /// Iterator entry point: nothing runs until the coroutine is first advanced, so the
    /// precondition exception below surfaces on that first step, before the try, and in that case
    /// no report file is written.
    /// </summary>
    internal static IEnumerator Run()
    {
        // Every check below assumes all kept sites start at level zero, so a map that already has
        // a built site is rejected outright.
        if (!Plugin.Lab || !Plugin.Ready || BalanceLab.Running
            || MapBuilder.KeptBuildings.Any(s => s.Level > 0)) {
            throw new InvalidOperationException("Progression fixture needs a fresh lab map without free-building perks.");
        }
        var report = new StringBuilder("Native progression fixture: explicit funding; scripted movement/focus, not a human playthrough.\n");
        report.AppendLine("Loadout=" + string.Join(",", PerkManager.instance.CurrentlyEquipped.Select(p => p.name)));
        // Each call to check increments checks, and each false one also increments failures;
        // complete becomes true only as the last step of the try, which lets the finally tell a
        // finished run from an aborted one.
        int checks = 0, failures = 0;
        bool complete = false;
        System.Action<bool, string> check = (ok, label) => {
            ++checks; if (!ok) ++failures;
            report.AppendLine((ok ? "PASS " : "FAIL ") + label);
        };
        // Snapshots level, balance and quoted cost, then counts OnUpgrade events during
        // LabCommands.Buy; it passes only if the level rose by exactly one, the balance fell by
        // exactly the quoted cost and exactly one event fired, so a cost of 100 from a bank of 300
        // must leave 200.
        System.Action<BuildSlot> buy = slot => {
            int before = slot.Level, bank = PlayerInteraction.instance.Balance, cost = slot.NextUpgradeOrBuildCost;
            int upgrades = 0; UnityAction count = () => ++upgrades;
            slot.OnUpgrade.AddListener(count);
            try {
                LabCommands.Buy(slot, true);
                // A direct buy has no in-world interaction; clear only the leftover prompt after the real build.
                if (slot.Level > before && slot.buildingInteractor != null) {
                    slot.buildingInteractor.MarkAsHarvested();
                    slot.buildingInteractor.UpdateInteractionState(false);
                }
            } finally {
                // Removing the counter in finally keeps a throwing Buy from leaving it attached to
                // the slot's event for later purchases.
                slot.OnUpgrade.RemoveListener(count);
            }
            report.AppendLine("PURCHASE " + slot.name + " level=" + before + "->" + slot.Level + " bank=" + bank + "->"
                + PlayerInteraction.instance.Balance + " cost=" + cost + " upgradeEvents=" + upgrades
                + " active=" + slot.gameObject.activeInHierarchy + " eligible=" + slot.CanBeUpgraded);
            check(slot.Level == before + 1 && PlayerInteraction.instance.Balance == bank - cost && upgrades == 1,
                  "native paid purchase and one upgrade event: " + slot.name);
        };
        try {
            // First throws when nothing matches, which the finally then records as an aborted run;
            // the mill is the one with negative z, and fields are the sites activated by that
            // mill.
            BuildSlot castle = MapBuilder.KeptBuildings.First(s => s.buildingName == "Castle Center");
            BuildSlot mill = MapBuilder.KeptBuildings.First(s => s.buildingName == "Mill" && s.transform.position.z < 0f);
            BuildSlot[] fields = MapBuilder.KeptBuildings.Where(s => s.buildingName == "Field" && s.ActivatorBuilding == mill).ToArray();
            // For each site other than the castle and fields, MapLayout.CastleLevel of its ground
            // position is the castle tier that should unlock it; ActivatorLevel must be one less,
            // so a need of 2 means ActivatorLevel 1, and the site must be active exactly when tier
            // >= need.
            Action<int> thresholds = tier => {
                foreach (BuildSlot s in MapBuilder.KeptBuildings.Where(s => s != castle && s.buildingName != "Field")) {
                    int need = MapLayout.CastleLevel(new Vector2(s.transform.position.x, s.transform.position.z));
                    check(s.ActivatorLevel + 1 == need, "baseline native threshold retained: " + s.name);
                    check(s.gameObject.activeInHierarchy == (tier >= need), "castle " + tier + " native site activation: " + s.name);
                    if (tier < need && s.Interactor) {
                        check(!s.Interactor.gameObject.activeInHierarchy, "locked site has no active native interaction collider: " + s.name);
                    }
                }
            };
            // Funds the opening purchases explicitly through the game's own coin call.
            PlayerInteraction.instance.AddCoin(300);
            buy(castle);
            yield return null;
            thresholds(1);
            // The mill's five fields must split as two unlocked by mill level one (ActivatorLevel
            // 0) and three unlocked later (ActivatorLevel 1).
            check(fields.Count(f => f.ActivatorLevel == 0) == 2 && fields.Count(f => f.ActivatorLevel == 1) == 3,
                  "native mill thresholds: two fields at tier1 and three later fields");
            buy(mill);
            yield return null;
            yield return null;
            foreach (var slot in fields) {
                // Only fields with ActivatorLevel 0 should be visible after mill level one; the
                // hidden ones are checked and skipped.
                bool active = slot.ActivatorLevel == 0;
                check(slot.gameObject.activeInHierarchy == active, "mill1 native field activation: " + slot.name);
                if (!active) continue;
                check(slot.CanBeUpgraded && slot.Interactor && slot.Interactor.CanBeInteractedWith, "mill1 field has actual native upgrade interaction: " + slot.name);
                CheckGeometry(slot, mill, report, check);
                yield return WalkTo(slot.Interactor.transform.position); // real movement
                Physics.SyncTransforms(); // force Unity transform changes into the same overlap-query state that PlayerInteraction uses below
                // Calls the private FetchInteractors through reflection so the player's focus is
                // recomputed now instead of on the game's next update, then reads the private
                // focussedInteractor to compare it with the field's interactor.
                AccessTools.Method(typeof(PlayerInteraction), "FetchInteractors").Invoke(PlayerInteraction.instance, null);
                InteractorBase focus = AccessTools.Field(typeof(PlayerInteraction), "focussedInteractor").GetValue(PlayerInteraction.instance) as InteractorBase;
                check(focus == slot.Interactor, "native walking and physics overlap focuses mill1 field: " + slot.name);
                check(FogOfWar.Instance.IsCurrentlyVisible(slot.transform.position) && FogOfWar.Instance.CanPreview(slot),
                      "mill1 field is rendered and its native preview is allowed at ruler position: " + slot.name);
                // The spend and gain listeners total every coin event during the hold, so the
                // check can require the spend to equal the quoted cost while still allowing
                // incidental income: bank 200, cost 50 and a gain of 5 must end at 155.
                int levelBefore = slot.Level, bank = PlayerInteraction.instance.Balance;
                int nativeCost = slot.NextUpgradeOrBuildCost;
                int spent = 0, gained = 0;
                UnityAction<int> recordSpend = v => spent += v;
                UnityAction<int> recordGain = v => gained += v;
                PlayerInteraction.instance.onBalanceSpend.AddListener(recordSpend);
                PlayerInteraction.instance.onBalanceGain.AddListener(recordGain);
                try {
                    slot.Interactor.Focus(PlayerInteraction.instance);
                    slot.Interactor.InteractionBegin(PlayerInteraction.instance);
                    // Holds for at most four real seconds, with one InteractionHold call per
                    // frame, and stops as soon as the level changes; realtimeSinceStartup ignores
                    // time scale, so a paused or slowed game cannot stretch the limit.
                    float holdDeadline = Time.realtimeSinceStartup + 4f;
                    while (slot.Level == levelBefore && Time.realtimeSinceStartup < holdDeadline) {
                        slot.Interactor.InteractionHold(PlayerInteraction.instance);
                        yield return null;
                    }
                    slot.Interactor.InteractionEnd(PlayerInteraction.instance);
                    slot.Interactor.Unfocus(PlayerInteraction.instance);
                } finally {
                    // The balance listeners are removed even if the hold throws, so they cannot
                    // keep counting during later stages.
                    PlayerInteraction.instance.onBalanceSpend.RemoveListener(recordSpend);
                    PlayerInteraction.instance.onBalanceGain.RemoveListener(recordGain);
                }
                report.AppendLine("FIELD HOLD " + slot.name + " castle=" + castle.Level + " mill=" + mill.Level + " own=" + levelBefore + "->"
                    + slot.Level + " bank=" + bank + "->" + PlayerInteraction.instance.Balance + " cost=" + nativeCost
                    + " spentEvents=" + spent + " gainEvents=" + gained);
                // mill.Level == 1 also confirms that building a field did not change its mill.
                check(slot.Level == levelBefore + 1 && spent == nativeCost && PlayerInteraction.instance.Balance == bank - spent + gained && mill.Level == 1,
                      "native focus/coin-fill builds field independently at true castle1 mill1: " + slot.name);
            }
            // With the castle still at tier one, the mill must refuse its second level.
            check(!mill.CanBeUpgraded, "native mill2 correctly requires castle2 rather than bypassing the root prerequisite");
            buy(castle);
            yield return null;
            thresholds(2);
            buy(mill);
            yield return null;
            check(fields.All(f => f.gameObject.activeInHierarchy), "mill2 activates all five native fields");
            // Fields still at level zero at this point, normally the three later ones, are bought
            // directly through buy rather than by holding.
            foreach (BuildSlot unbuilt in fields.Where(f => f.Level == 0)) {
                buy(unbuilt);
            }
            // Uses the first field in KeptBuildings order; the damage test runs only when its
            // BuildingParent carries an Hp component, clears invulnerability, applies
            // float.MaxValue damage, then revives and requires the construction level to stay
            // above zero.
            BuildSlot fieldWithDamage = fields.First();
            Hp fieldHp = fieldWithDamage.BuildingParent.GetComponent<Hp>();
            if (fieldHp) {
                fieldHp.MakeInvulerable(false);
                fieldHp.TakeDamage(float.MaxValue);
                yield return null;
                check(fieldHp.HpValue <= 0f, "native field destruction is real");
                fieldHp.Revive(true);
                yield return null;
                check(fieldHp.HpValue > 0f && fieldWithDamage.Level > 0, "native field repair preserves its own construction level");
            }
            // The first kept mill other than the southern one; at castle tier two, buying its
            // first level must make exactly two of its fields active.
            BuildSlot outerMill = MapBuilder.KeptBuildings.First(s => s.buildingName == "Mill" && s != mill);
            buy(outerMill);
            yield return null;
            Func<BuildSlot, bool> outerFarm = s => s.buildingName == "Field" && s.ActivatorBuilding == outerMill && s.gameObject.activeInHierarchy;
            check(MapBuilder.KeptBuildings.Count(outerFarm) == 2, "outer mill1 at castle2 activates exactly its two native fields");
            Func<BuildSlot, bool> outerLocked = s => s.buildingName == "Field" && s.ActivatorBuilding == outerMill && s.ActivatorLevel == 0;
            // Geometry is checked for that mill's ActivatorLevel 0 fields, the same set that its
            // first level activates.
            foreach (BuildSlot lockedField in MapBuilder.KeptBuildings.Where(outerLocked)) {
                CheckGeometry(lockedField, outerMill, report, check);
            }
            buy(castle);
            yield return null;
            thresholds(3);
            // The authored split-farm identities remain unique.
            check(fields.Select(f => f.GetComponent<SaveLoadEntity>().GUID).Distinct().Count() == 5,
                  "farm field identities remain unique");
            complete = true;
        } finally {
            // Reached both on success and when a stage throws; an aborted run adds one extra
            // failure before the summary and file are written.
            if (!complete) {
                check(false, "fixture aborted before completing all native progression stages");
            }
            report.AppendLine("SUMMARY complete=" + complete + " checks=" + checks + " failures=" + failures);
            File.WriteAllText(Path.Combine(Plugin.DataRoot, "progression-test.txt"), report.ToString());
            Plugin.Instance.Log("Progression fixture: " + checks + " checks, " + failures + " failures.");
        }
    }

    /// <summary>
    /// Reads the private mainCollider of BuildSlot through reflection; if either box is missing it
    /// records one failure and returns. Penetration with depth under 0.01 counts as touching rather
    /// than overlapping.
    /// </summary>
    private static void CheckGeometry(BuildSlot field, BuildSlot mill, StringBuilder report, Action<bool, string> check)
    {
        FieldInfo mainColliderField = AccessTools.Field(typeof(BuildSlot), "mainCollider");
        var fieldCollider = mainColliderField.GetValue(field) as BoxCollider;
        var millCollider = mainColliderField.GetValue(mill) as BoxCollider;
        if (!fieldCollider || !millCollider) {
            check(false, "native field/mill footprint colliders present: " + field.name);
            return;
        }
        float depth;
        bool overlapsMill = Physics.ComputePenetration(fieldCollider, fieldCollider.transform.position, fieldCollider.transform.rotation,
            millCollider, millCollider.transform.position, millCollider.transform.rotation, out _, out depth);
        report.AppendLine("FOOTPRINT " + field.name + " localSize=" + fieldCollider.size + " lossyScale=" + fieldCollider.transform.lossyScale
                     + " millSize=" + millCollider.size + " parentScale=" + millCollider.transform.lossyScale
                     + " overlap=" + overlapsMill + " depth=" + depth);
        check(!overlapsMill || depth < 0.01f, "native field footprint does not overlap mill collider: " + field.name);
        float minimumRoadClearance = float.PositiveInfinity;
        // Samples a 3x3 grid over the box's local XZ footprint (centre, edge midpoints and
        // corners) in world space; ix = -1, iz = 1 gives centre + (-size.x/2, 0, size.z/2), one
        // corner. The smallest road clearance among the nine samples must not be negative.
        for (int ix = -1; ix <= 1; ++ix) {
            for (int iz = -1; iz <= 1; ++iz) {
                Vector3 sample = fieldCollider.transform.TransformPoint(fieldCollider.center
                    + new Vector3(ix * fieldCollider.size.x * 0.5f, 0f, iz * fieldCollider.size.z * 0.5f));
                minimumRoadClearance = Mathf.Min(minimumRoadClearance,
                    MapBuilder.RoadClearance(new Vector2(sample.x, sample.z)));
            }
        }
        report.AppendLine("ROAD SAMPLE " + field.name + " minimumFootprintClearance=" + minimumRoadClearance);
        check(minimumRoadClearance >= 0f, "sampled native field footprint clears authored road: " + field.name);
        // Only sites within 20 units are compared, and the mill is skipped because it was tested
        // above.
        foreach (BuildSlot neighbor in MapBuilder.KeptBuildings.Where(s => s != field && s != mill)) {
            if (Vector3.Distance(neighbor.transform.position, field.transform.position) > 20f) {
                continue;
            }
            var neighborCollider = mainColliderField.GetValue(neighbor) as BoxCollider;
            // Sites whose mainCollider is not a BoxCollider are skipped, not failed.
            if (neighborCollider is null) {
                continue;
            }
            bool penetrates = Physics.ComputePenetration(
                fieldCollider, fieldCollider.transform.position, fieldCollider.transform.rotation,
                neighborCollider, neighborCollider.transform.position, neighborCollider.transform.rotation,
                out _, out depth);
            check(!penetrates || depth < 0.01f, "native field footprint clears neighboring site collider: "
                  + field.name + "/" + neighbor.name);
        }
    }

    /// <summary>
    /// Plans a path on the "Player Units S" graph with a temporary Seeker and FunnelModifier, then
    /// steers the player along it through MoveScript; the helper object exists only for the path
    /// request and is destroyed in finally.
    /// </summary>
    private static IEnumerator WalkTo(Vector3 target)
    {
        var helper = new GameObject("Progression fixture native path");
        helper.transform.SetParent(MapBuilder.Root.transform);
        var seeker = helper.AddComponent<Seeker>();
        helper.AddComponent<FunnelModifier>();
        seeker.graphMask = GraphMask.FromGraphName("Player Units S");
        List<Vector3> points = null;
        bool resolved = false, failed = false;
        PlayerMovement hero = PlayerMovement.instance;
        ABPath request = ABPath.Construct(hero.transform.position, target, null);
        // The request's own nearest-node constraint gets the same graph mask, so both ends snap to
        // the player graph.
        request.nnConstraint.graphMask = seeker.graphMask;
        seeker.StartPath(request, path => {
            failed = path.error;
            points = new List<Vector3>(path.vectorPath);
            Vector3 exact = ((ABPath)path).endPoint;
            // The exact endPoint is appended when the path is empty or its last corner is more
            // than 0.1 away, so walking ends at the target, not at a snapped node.
            if (points.Count == 0 || Vector3.Distance(points[points.Count - 1], exact) > 0.1f) {
                points.Add(exact);
            }
            resolved = true;
        });
        try {
            // One 12-second real-time budget covers both waiting for the path and walking it; if
            // it runs out mid-walk the loop just ends without an exception.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (!resolved && Time.realtimeSinceStartup < deadline) yield return null;
            if (!resolved || failed) throw new InvalidOperationException("Native player path to field did not resolve.");
            Transform view = (Transform)AccessTools.Field(typeof(PlayerMovement), "viewTransform").GetValue(hero);
            // Starts at the second point, since the first is where the player already stands, but
            // falls back to index 0 for a single-point path.
            int index = Math.Min(1, points.Count - 1);
            while (index < points.Count && Time.realtimeSinceStartup < deadline) {
                Vector3 delta = Vector3.ProjectOnPlane(points[index] - hero.transform.position, Vector3.up);
                // Waypoints within 1.2 units horizontally count as reached, which keeps the player
                // from circling a point it cannot land on exactly.
                if (delta.magnitude < 1.2f) {
                    ++index;
                    continue;
                }
                Vector3 forward = Vector3.ProjectOnPlane(view.forward, Vector3.up).normalized;
                Vector3 right = Vector3.ProjectOnPlane(view.right, Vector3.up).normalized;
                // The input is the unit direction to the waypoint expressed against the camera's
                // ground-plane forward and right axes, passed as (forward, right).
                hero.MoveScript(new Vector2(Vector3.Dot(delta.normalized, forward), Vector3.Dot(delta.normalized, right)));
                yield return null;
            }
        } finally {
            // Zero input stops the player even when walking aborts, so no movement carries into
            // the focus step.
            hero.MoveScript(Vector2.zero);
            UnityEngine.Object.Destroy(helper);
        }
    }
}
}
