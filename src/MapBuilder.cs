/*
 * Places the scene's native building slots on the authored layout and verifies the result.
 * LayoutBuildings moves each building type through Arrange, moves mills with their dependent
 * fields, keeps two gates and rewires unlocks to castle levels. Arrange clones slots when a type
 * has too few. ValidateClone uses reflection to fail the build if a clone shares data or
 * references with its template. ValidateBuildingLayout checks counts, positions, save identities
 * and field dependencies after layout, and BuildingDiagnostics reports the same state as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace Ixlaza
{
    internal static partial class MapBuilder
    {
        internal static int PlannedSiteCount => MapLayout.PlannedSiteCount;
        /// <summary>
        /// Accumulated by Arrange during LayoutBuildings and compared with ClonedBuildings in
        /// validation.
        /// </summary>
        internal static int PlannedCloneCount { get; private set; }

        internal static IReadOnlyDictionary<int, int> OutpostCastleUnlockCounts => MapLayout.OutpostCastleUnlockCounts;

        private static void LayoutBuildings()
        {
            // Every list and the clone count are reset, so a repeated layout starts empty.
            KeptBuildings.Clear();
            KeptGates.Clear();
            ClonedBuildings.Clear();
            cloneTemplates.Clear();
            PlannedCloneCount = 0;

            // Only one castle position is given; any further native castle slot is disabled.
            Arrange("Castle Center", new[] { KeepPosition });
            foreach (string name in new[] { "House", "Barracks", "Archery Range", "Defense Tower" })
                Arrange(name, MapLayout.Positions(name));

            // Each Field is moved with the Mill it depends on. The authored
            // table supplies the field coordinates lying within reach of each Mill.
            BuildSlot[] mills = Slots("Mill");
            // Fields are not passed through Arrange, so they are never cloned; only mills that
            // exist in the scene carry fields.
            BuildSlot[] fields = Slots("Field");
            Vector2[] millPositions = MapLayout.Positions("Mill");
            if (mills.Length != millPositions.Length) throw new InvalidOperationException("Unexpected native farm count: " + mills.Length);
            for (int i = 0; i < mills.Length; i++)
            {
                Move(mills[i], millPositions[i]);
                // Fields that depend on this mill, ordered by unlock level and name; the j-th
                // field takes the j-th authored site.
                BuildSlot[] dependents = fields
                    .Where(f => f.ActivatorBuilding == mills[i])
                    .OrderBy(f => f.ActivatorLevel).ThenBy(f => f.name, StringComparer.Ordinal)
                    .ToArray();
                // Field sites belong to a mill when they lie within 14 units of its authored
                // position, in MapLayout.Sites order.
                Vector2[] dependentPositions = MapLayout.Sites
                    .Where(s => s.Building == "Field" && Vector2.Distance(s.Position, millPositions[i]) < 14f)
                    .Select(s => s.Position).ToArray();
                if (dependents.Length != dependentPositions.Length) throw new InvalidOperationException("Native farm dependency count differs from its authored field sites: " + mills[i].name);
                for (int j = 0; j < dependents.Length; j++) Move(dependents[j], dependentPositions[j]);
            }

            // Keep the first two gate wall slots; all other wall slots are disabled.
            BuildSlot[] gates = Slots("Wall").Where(s => s.name.StartsWith("Gate", StringComparison.Ordinal)).Take(2).ToArray();
            // DisableSlot also raises the activator level so the hidden walls can never unlock.
            foreach (BuildSlot wall in Slots("Wall")) if (!gates.Contains(wall)) DisableSlot(wall);
            for (int i = 0; i < gates.Length; i++)
            {
                // Move also adds each gate to KeptBuildings, so gates count as sites and pass
                // through the unlock rewiring below.
                Move(gates[i], GateCenters[i]);
                // Both gates get the same fixed 90° yaw.
                gates[i].transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                KeptGates.Add(gates[i]);
            }
            // Fewer than two gate slots in the scene makes this throw.
            if (KeptGates.Count != 2) throw new InvalidOperationException("The expanded map requires two native gates.");
            CastleCenter.CastleCenterPosition = new Vector3(KeepPosition.x, 0f, KeepPosition.y);

            // Every site other than the castle and the fields unlocks from the
            // castle level authored for its position.
            BuildSlot castle = KeptBuildings.First(b => b.buildingName == "Castle Center");
            foreach (BuildSlot slot in KeptBuildings.Where(b =>
                !ReferenceEquals(b, castle) && b.buildingName != "Field"))
            {
                slot.SetActivatorBuilding(castle);
                // The slot unlocks one level below the authored castle level: a position with
                // level 3 gets ActivatorLevel 2, which BuildingDiagnostics reports as castleUnlock
                // 3.
                slot.ActivatorLevel = MapLayout.CastleLevel(
                    new Vector2(slot.transform.position.x, slot.transform.position.z)) - 1;
                slot.StartDeactivated = true;
                // Clears the private flag that BuildingDiagnostics reports as "coupled".
                AccessTools.Field(typeof(BuildSlot), "activatorUpgradesThis").SetValue(slot, false);
            }

            foreach (BuildSlot field in KeptBuildings.Where(b => b.buildingName == "Field"))
                field.StartDeactivated = true;

            foreach (BuildSlot slot in KeptBuildings)
                foreach (BuildSlot.Upgrade upgrade in slot.upgrades) upgrade.disableInThisMode = false;
        }

        /// <summary>
        /// Throws on the first reference the clone still shares with its template. It checks lists,
        /// upgrades, branches, attack priorities, building references and any serialized Object
        /// field that points into the template's hierarchy. It assumes the clone has the template's
        /// upgrade and branch counts.
        /// </summary>
        private static void ValidateClone(BuildSlot source, BuildSlot clone)
        {
            void Independent(object original, object copy, string field)
            {
                // Null on the template side is allowed; only a non-null reference held by both
                // fails.
                if (original != null && ReferenceEquals(original, copy))
                    throw new InvalidOperationException("Shared clone data: " + clone.name + "." + field);
            }

            Independent(source.upgrades, clone.upgrades, "upgrades");
            Independent(source.AppliedUpgrades, clone.AppliedUpgrades, "appliedUpgrades");
            Independent(source.IsRootOf, clone.IsRootOf, "isRootOf");
            Independent(source.IsActivatorOf, clone.IsActivatorOf, "isActivatorOf");
            Independent(source.BuiltSlotsThatRelyOnThisBuilding, clone.BuiltSlotsThatRelyOnThisBuilding, "dependencies");
            for (int i = 0; i < source.upgrades.Count; i++)
            {
                BuildSlot.Upgrade sourceUpgrade = source.upgrades[i];
                BuildSlot.Upgrade cloneUpgrade = clone.upgrades[i];
                Independent(sourceUpgrade, cloneUpgrade, "upgrade");
                Independent(sourceUpgrade.upgradeBranches, cloneUpgrade.upgradeBranches, "branches");
                for (int j = 0; j < sourceUpgrade.upgradeBranches.Count; j++)
                {
                    BuildSlot.UpgradeBranch sourceBranch = sourceUpgrade.upgradeBranches[j];
                    BuildSlot.UpgradeBranch cloneBranch = cloneUpgrade.upgradeBranches[j];
                    Independent(sourceBranch, cloneBranch, "branch");
                    Independent(sourceBranch.choiceDetails, cloneBranch.choiceDetails, "choice");
                    Independent(sourceBranch.objectsToActivate, cloneBranch.objectsToActivate, "activateObjects");
                    Independent(sourceBranch.objectsToDisable, cloneBranch.objectsToDisable, "disableObjects");
                    // Branch objects must belong to the clone, or upgrading the clone would change
                    // the template.
                    foreach (GameObject branchObject in cloneBranch.objectsToActivate.Concat(cloneBranch.objectsToDisable))
                        if (branchObject && branchObject.transform.IsChildOf(source.transform))
                            throw new InvalidOperationException("Clone upgrade points into template hierarchy: " + clone.name);
                }
            }
            // The interactor must target the clone, and the main mesh and building parent must lie
            // under the clone's own transform.
            if (!clone.Interactor || clone.Interactor.targetBuilding != clone || !clone.MainMesh ||
                !clone.MainMesh.transform.IsChildOf(clone.transform) || !clone.BuildingParent ||
                !clone.BuildingParent.transform.IsChildOf(clone.transform))
                throw new InvalidOperationException("Clone building references were not remapped: " + clone.name);
            AutoAttack[] sourceAttacks = source.GetComponentsInChildren<AutoAttack>(true);
            AutoAttack[] cloneAttacks = clone.GetComponentsInChildren<AutoAttack>(true);
            // Attack components are compared by index, up to the shorter list.
            for (int i = 0; i < Math.Min(sourceAttacks.Length, cloneAttacks.Length); i++)
            {
                Independent(sourceAttacks[i].targetPriorities, cloneAttacks[i].targetPriorities, "attackPriorities");
                for (int j = 0; j < Math.Min(sourceAttacks[i].targetPriorities.Count, cloneAttacks[i].targetPriorities.Count); j++)
                {
                    TargetPriority sourcePriority = sourceAttacks[i].targetPriorities[j];
                    TargetPriority clonePriority = cloneAttacks[i].targetPriorities[j];
                    Independent(sourcePriority, clonePriority, "attackPriority");
                    Independent(sourcePriority.mustHaveTags, clonePriority.mustHaveTags, "attackRequiredTags");
                    Independent(sourcePriority.mayNotHaveTags, clonePriority.mayNotHaveTags, "attackExcludedTags");
                }
                Transform attackOrigin = cloneAttacks[i].optionalAttackOrigin;
                if (attackOrigin && attackOrigin.IsChildOf(source.transform))
                    throw new InvalidOperationException("Clone attack origin points into template hierarchy: " + clone.name);
            }
            // Reflection walks every serialized reference of the complete clone,
            // so no specific component or scene object has to be named here.
            foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!behaviour)
                    continue;
                // Walks the type chain up to MonoBehaviour. DeclaredOnly visits each level's
                // fields once, and the filter keeps public or [SerializeField] fields, the ones
                // Unity serializes.
                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(
                                 BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                 .Where(f => f.IsPublic || Attribute.IsDefined(f, typeof(SerializeField))))
                    {
                        // Only fields typed as a single Unity object are checked; arrays and lists
                        // are skipped.
                        if (!typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType))
                            continue;

                        object rawReference = field.GetValue(behaviour);
                        Transform referencedTransform = rawReference is GameObject reference ? reference.transform
                            : rawReference is Component referencedComponent ? referencedComponent.transform
                            : null;
                        if (referencedTransform && referencedTransform.IsChildOf(source.transform))
                            throw new InvalidOperationException("Clone component references template hierarchy: " + clone.name + "." + type.Name + "." + field.Name);
                    }
            }
        }

        internal static BuildSlot CloneTemplate(BuildSlot clone)
        {
            // The indexer throws KeyNotFoundException for a slot that is not a clone.
            return cloneTemplates[clone];
        }

        internal static bool HasListener(UnityEngine.Events.UnityEventBase unityEvent, UnityEngine.Object target, string method)
        {
            // Unity does not expose persistent listeners as public API. Its
            // internal PrepareInvoke enumeration is the inspectable view used
            // here, covering both compiled and inspector-authored callbacks.
            IEnumerable invocations = AccessTools.Method(typeof(UnityEngine.Events.UnityEventBase), "PrepareInvoke")
                .Invoke(unityEvent, null) as IEnumerable;
            // With no invocation list, the event is treated as having no listeners.
            if (invocations == null)
                return false;
            // Each invocation object is searched for delegate-typed fields at every level of its
            // type, and each delegate is expanded to its invocation list.
            foreach (object invocation in invocations)
                for (Type type = invocation.GetType(); type != null; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!typeof(Delegate).IsAssignableFrom(field.FieldType))
                            continue;
                        if (!(field.GetValue(invocation) is Delegate callback))
                            continue;

                        foreach (Delegate item in callback.GetInvocationList())
                            if (item.Target == target && item.Method.Name == method)
                                return true;
                    }
            return false;
        }

        // Validates the building layout once built.
        private static void ValidateBuildingLayout()
        {
            // KeptBuildings includes the two gates, so PlannedSiteCount must count them too.
            if (KeptBuildings.Count != PlannedSiteCount || ClonedBuildings.Count != PlannedCloneCount)
                throw new InvalidOperationException("Native site/clone count differs from the authored layout: " + KeptBuildings.Count + "/" + ClonedBuildings.Count);
            // Per type, the number of kept slots must equal the authored count.
            foreach (KeyValuePair<string, int> type in MapLayout.PlannedTypeCounts)
                if (KeptBuildings.Count(b => b.buildingName == type.Key) != type.Value)
                    throw new InvalidOperationException("Native site type count differs from the authored layout: " + type.Key);
            HashSet<string> guids = new HashSet<string>(StringComparer.Ordinal);
            foreach (BuildSlot slot in KeptBuildings)
            {
                // Every site must be in Root's scene and under Root, and its position must lie
                // inside Boundary.
                if (slot.gameObject.scene != Root.scene || !slot.transform.IsChildOf(Root.transform)
                    || !Contains(new Vector2(slot.transform.position.x, slot.transform.position.z)))
                    throw new InvalidOperationException("Building lies outside the custom scene or meadow: " + slot.name);
                // Save GUIDs must be non-empty and unique across every entity of every kept slot,
                // clones included.
                foreach (SaveLoadEntity entity in slot.GetComponentsInChildren<SaveLoadEntity>(true))
                    if (string.IsNullOrEmpty(entity.GUID) || !guids.Add(entity.GUID))
                        throw new InvalidOperationException("Missing or duplicate building save identity: " + slot.name);
                // A field's activator must be a mill that is also part of the layout.
                if (slot.buildingName == "Field" && (!slot.ActivatorBuilding || slot.ActivatorBuilding.buildingName != "Mill" || !KeptBuildings.Contains(slot.ActivatorBuilding)))
                    throw new InvalidOperationException("Field lost its native mill dependency: " + slot.name);
            }
            Plugin.Instance.Log("Building layout verified: " + KeptBuildings.Count + " slots, " + ClonedBuildings.Count + " independent native clones, " + guids.Count + " unique save identities.");
        }

        internal static string BuildingDiagnostics()
        {
            var report = new System.Text.StringBuilder();
            // Read from a private field by reflection; null when no DayNightCycle exists, and the
            // day-event columns then report false.
            List<DayNightCycle.IDaytimeSensitive> daytimeObjects
                = DayNightCycle.Instance
                    ? AccessTools.Field(typeof(DayNightCycle), "daytimeSensitiveObjects")
                        .GetValue(DayNightCycle.Instance) as List<DayNightCycle.IDaytimeSensitive>
                    : null;
            // The mesh count comes from resources, or 0 before Build has created it.
            report.AppendLine("MAP SITES total=" + KeptBuildings.Count + " clones=" + ClonedBuildings.Count
                + " meshes=" + (resources ? resources.Count : 0) + " interiorTrees=" + InteriorTreeCount + " exteriorTrees=" + ExteriorTreeCount);
            report.AppendLine("FRONTIER area=" + (-MapTopology.SignedArea(Boundary)).ToString("F1")
                + " min=" + BoundsMin + " max=" + BoundsMax + " vertices=" + Boundary.Length
                + " territories=" + Outposts.Length + " plannedSites=" + PlannedSiteCount + " plannedClones=" + PlannedCloneCount);
            foreach (MapLayout.Route route in MapLayout.Routes)
            {
                // Shows "pending" for a route whose spawn line BuildWaves has not created yet.
                report.AppendLine("ROUTE " + route.Key + " length=" + route.Length.ToString("F1")
                    + " width=" + (route.HalfWidth * 2f) + " spawn=" + (routeSpawns.TryGetValue(route.Key, out Transform spawn) ? spawn.position.ToString() : "pending"));
            }
            report.AppendLine("ENEMY CATALOGUE " + string.Join(", ", enemyPrefabs.Keys.OrderBy(k =>
                k, StringComparer.Ordinal)));
            foreach (string name in flyingPrefabNames.OrderBy(k => k, StringComparer.Ordinal))
            {
                GameObject prefab = enemyPrefabs[name];
                TaggedObject flyingTag = prefab.GetComponentsInChildren<TaggedObject>(true).FirstOrDefault(t => t.Tags.Contains(TagManager.ETag.Flying));
                // Lists, per flying prefab, whether a serialized Flying tag exists and the graph
                // mask of each Seeker in it.
                report.AppendLine("AIR PREFAB " + name + " serializedFlyingTag=" + (flyingTag != null)
                    + " graphMask=" + string.Join(",", prefab.GetComponentsInChildren<Seeker>(true).Select(s => s.graphMask.ToString())));
            }
            foreach (BuildSlot slot in KeptBuildings)
            {
                SaveLoadEntity entity = slot.GetComponent<SaveLoadEntity>();
                BuildSlot activator = slot.ActivatorBuilding;
                BuildingInteractor interactor = slot.Interactor;
                if (cloneTemplates.TryGetValue(slot, out BuildSlot template))
                    ValidateClone(template, slot);
                // True when the activator's upgrade event calls this slot's Activate.
                bool activationListener = activator && HasListener(activator.OnUpgrade, slot, "Activate");
                int staticBatches = slot.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.isPartOfStaticBatch);
                BuildingFXProcessor[] effects = slot.GetComponentsInChildren<BuildingFXProcessor>(true);
                int effectCallbacks = effects.Count(f => HasListener(slot.OnUpgrade, f, "OnBuildingUpgrade"));
                report.AppendLine(slot.name + " | " + slot.buildingName + " | " + slot.transform.position + " | clone=" + ClonedBuildings.Contains(slot)
                    + " | GUID=" + (entity ? entity.GUID : "MISSING") + " | active=" + slot.gameObject.activeInHierarchy
                    + " | level=" + slot.Level + " | castleUnlock=" + (slot.buildingName == "Field" ? "via-mill" : (slot.buildingName == "Castle Center" ? 0 : slot.ActivatorLevel + 1).ToString())
                    + " | castlePrerequisite=" + (slot.buildingName == "Castle Center" ? 0 : slot.buildingName == "Field" ? activator.ActivatorLevel + 1 : slot.ActivatorLevel + 1)
                    + " | millUnlock=" + (slot.buildingName == "Field" ? slot.ActivatorLevel + 1 : 0)
                    + " | activatorUnlockLevel=" + (activator ? slot.ActivatorLevel + 1 : 0) + " | activator=" + (activator ? activator.name : "none")
                    + " | coupled=" + slot.ActivatorUpgradesThis + " | activationListener=" + activationListener
                    + " | slotDayEvents=" + (daytimeObjects != null && daytimeObjects.Contains((DayNightCycle.IDaytimeSensitive)slot))
                    + " | interactorDayEvents=" + (daytimeObjects != null && interactor && daytimeObjects.Contains((DayNightCycle.IDaytimeSensitive)interactor))
                    + " | interactorRegistered=" + (TagManager.instance && interactor && TagManager.instance.playerBuildingInteractors.Contains(interactor))
                    + " | staticBatches=" + staticBatches + " | effectsBound=" + effectCallbacks + "/" + effects.Length
                    + " | upgradeCosts=" + string.Join(",", slot.upgrades.Select(u => u.cost)));
            }
            return report.ToString();
        }
    }
}
