/*
 * Adds two upgrade tiers to each defense tower and two to the castle keep. It gates the tower
 * tiers on the keep's progress and turns the chosen tower branch into targeting, range, cooldown
 * and damage changes. Install appends the tiers and fills a static text table, and the
 * localization patches answer from that table. An ExtendedBuildingState attached to each building
 * records how many tiers were native and, each LateUpdate, reads the applied upgrades to set the
 * role and apply its modifiers once per attack. The targeting and damage patches then read that
 * state, and every patch defers to native behaviour unless Plugin.ActiveMap is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza
{
    internal static class ExtendedUpgrades
    {
        /// <summary>
        /// Declared in branch order after None, so Refresh maps branch index 0, 1 and 2 to Volley,
        /// Siege and Beacon by adding one.
        /// </summary>
        internal enum TowerRole { None, Volley, Siege, Beacon }

        /// <summary>
        /// Gold costs of the tower specialization and masterwork tiers and of the keep's charter
        /// and citadel tiers.
        /// </summary>
        internal const int SpecializationCost = 35;
        internal const int MasterworkCost = 50;
        internal const int CharterCost = 60;
        internal const int CitadelCost = 100;

        /// <summary>
        /// Maps localization keys to shown text for every added choice and upgrade. The choice and
        /// Translate patches act only on keys found here.
        /// </summary>
        private static readonly Dictionary<string, string> text = [];
        internal static BuildSlot Keep { get; private set; }

        internal static void Install(IEnumerable<BuildSlot> buildings)
        {
            text.Clear();
            // First throws when no building is named "Castle Center", so Install needs the keep
            // among the buildings.
            Keep = buildings.First(b => b.buildingName == "Castle Center");
            foreach (var building in buildings)
            {
                // Buildings already given state are skipped, so calling this again does not add
                // the tiers twice; the texts of their added tiers go back into the cleared table.
                if (building.GetComponent<ExtendedBuildingState>() is { } installed)
                {
                    // Added tiers start at NativeTierCount. Stripping the "Ixlaza/" prefix from a
                    // choice key recovers its shown name, including names set by
                    // ConfigureHealingChoices.
                    foreach (var choice in building.upgrades.Skip(installed.NativeTierCount).SelectMany(u => u.upgradeBranches).Select(b => b.choiceDetails))
                    { text[choice.name] = choice.name.Substring("Ixlaza/".Length); text[choice.name + "/Description"] = choice.tooltip; }
                    continue;
                }
                // Only defense towers and the keep are extended; other buildings get no state.
                if (building.buildingName != "Defense Tower" && building != Keep) continue;
                var state = building.gameObject.AddComponent<ExtendedBuildingState>();
                state.Slot = building;
                // Recorded before anything is appended. Every later index into the added tiers is
                // offset from it.
                state.NativeTierCount = building.upgrades.Count;
                if (building == Keep)
                {
                    // Each keep tier has one branch that adds castle health and gold income.
                    // Reaching these levels is what ExtendedPrerequisite demands before tower
                    // tiers open.
                    Add(building, CharterCost, "Mountain charter", "Gain 6 gold income and 600 castle health. Unlock tower specializations.", 600, 6);
                    Add(building, CitadelCost, "Citadel command", "Gain 8 gold income and 1,000 castle health. Unlock tower masterworks.", 1000, 8);
                    continue;
                }
                // Reuses up to three distinct native choice icons. ElementAtOrDefault leaves a
                // branch without an icon when fewer exist.
                var icons = building.upgrades.SelectMany(u => u.upgradeBranches).Select(b => b.choiceDetails?.icon)
                    .Where(i => i).Distinct().ToArray();
                // This order fixes each role, because Refresh reads the chosen branch index.
                var branches = new List<BuildSlot.UpgradeBranch>
                {
                    Branch("Volley battery", "Attack 2 additional enemies per volley. Fire 15% faster; each shot deals 20% less damage. Best against crowds.", 220, 0, icons.ElementAtOrDefault(0)),
                    Branch("Siege breaker", "Prioritize siege engines and large enemies. Shots deal 2.5x damage to them. Gain 20% attack range; fire 20% slower. Other targets take normal damage.", 220, 0, icons.ElementAtOrDefault(1)),
                    Branch("Beacon spire", "Gain 22 live sight radius and 30% attack range. Prioritize flying enemies; shots deal 2x damage to them. Attack 1 additional enemy per volley.", 220, 0, icons.ElementAtOrDefault(2))
                };
                building.upgrades.Add(new BuildSlot.Upgrade
                {
                    cost = SpecializationCost,
                    upgradeTooltip = "Specialize this tower for crowds, heavy enemies, or reconnaissance and air defense.",
                    upgradeBranches = branches
                });
                // The masterwork tier has a single branch granting 360 tower health and no income.
                Add(building, MasterworkCost, "Tower masterwork", "Perfect the selected specialization and gain 360 tower health. Volley: 2 more targets. Siege: heavy-target damage rises to 4x. Beacon: 14 more sight, 2 more targets, and air damage rises to 3x.", 360, 0);
            }
        }

        private static void Add(BuildSlot slot, int cost, string name, string description, int health, int income)
        {
            // Appends a one-branch tier whose tier tooltip and branch description are the same
            // text.
            slot.upgrades.Add(new BuildSlot.Upgrade
            {
                cost = cost,
                upgradeTooltip = description,
                upgradeBranches = [Branch(name, description, health, income, null)]
            });
        }

        private static BuildSlot.UpgradeBranch Branch(string name, string description, int health, int income, Sprite icon)
        {
            // The "Ixlaza/" prefix keeps these keys apart from native localization keys. The
            // Translate patch answers only keys that are in the table.
            var key = "Ixlaza/" + name;
            // Stored under the key and under the key plus "/Description", matching what ChoiceName
            // and ChoiceDescription return.
            text[key] = name;
            text[key + "/Description"] = description;
            return new BuildSlot.UpgradeBranch
            {
                choiceDetails = new Choice(key, description, null) { icon = icon },
                hpChange = health,
                goldIncomeChange = income
            };
        }

        internal static TowerRole RoleOf(BuildSlot slot)
        {
            return slot && slot.GetComponent<ExtendedBuildingState>() is { } state
                ? state.Role : TowerRole.None;
        }

        internal static bool IsMastered(BuildSlot slot)
        {
            return slot && slot.GetComponent<ExtendedBuildingState>() is { } state && state.Mastered;
        }

        internal static bool IsHealing(BuildSlot slot)
        {
            return slot && slot.GetComponent<ExtendedBuildingState>() is { } state && state.Healing;
        }

        internal static float BonusSight(BuildSlot slot)
        {
            // Beacon towers see 22 farther, and 36 once mastered (22 plus the masterwork's 14).
            // Other roles add nothing.
            return RoleOf(slot) != TowerRole.Beacon ? 0 : IsMastered(slot) ? 36 : 22;
        }

        internal static TaggedObject AttackSource(AutoAttackTower attack)
        {
            // Prefers the attack's own TaggedObject. Otherwise it uses the tagged object of the Hp
            // on the slot's building parent, or null when any link is missing.
            if (attack.GetComponent<TaggedObject>()) return attack.GetComponent<TaggedObject>();
            var state = attack.GetComponentInParent<ExtendedBuildingState>();
            return state && state.Slot && state.Slot.BuildingParent
                ? state.Slot.BuildingParent.GetComponent<Hp>()?.TaggedObj : null;
        }

        internal static void ConfigureHealingChoices(ExtendedBuildingState state)
        {
            var slot = state.Slot;
            // The specialization tier sits at NativeTierCount. Its branches are relabelled in
            // place, so their Volley, Siege and Beacon order stays and only the text changes.
            var branches = slot.upgrades[state.NativeTierCount].upgradeBranches;
            string[] names = ["Triage battery", "Field hospital", "Signal sanctuary"];
            string[] details =
            {
                "Heal 2 additional allies per volley. Heal 15% faster; each pulse heals 20% less. Retains the native healing weapon.",
                "Prioritize wounded troops. Heal 1.75x as much and gain 20% healing range. Heal 20% slower. Retains the native healing weapon.",
                "Gain 22 live sight radius and 30% healing range. Heal 1 additional ally per volley. Retains the native healing weapon."
            };
            for (int i = 0; i < branches.Count; i++)
            {
                // Each branch gets a prefixed key, and the text table is filled so the choice
                // patches show the healing names instead of the damage ones.
                var key = "Ixlaza/" + names[i];
                text[key] = names[i]; text[key + "/Description"] = details[i];
                branches[i].choiceDetails.name = key; branches[i].choiceDetails.tooltip = details[i];
            }
            slot.upgrades[state.NativeTierCount].upgradeTooltip = "Specialize this healing tower for triage, intensive healing, or reconnaissance.";
            slot.upgrades[state.NativeTierCount + 1].upgradeTooltip = "Perfect this healing specialization and gain 360 tower health. Triage: 2 more allies. Hospital: healing rises to 2.5x. Sanctuary: 14 more sight and 2 more allies.";
            // The masterwork's single choice takes the tier tooltip as its description.
            var choice = slot.upgrades[state.NativeTierCount + 1].upgradeBranches[0].choiceDetails;
            choice.name = "Ixlaza/Healing masterwork";
            choice.tooltip = slot.upgrades[state.NativeTierCount + 1].upgradeTooltip;
            text[choice.name] = "Healing masterwork"; text[choice.name + "/Description"] = choice.tooltip;
        }

        internal static bool TryDescription(BuildSlot slot, int upgradeNumber, out string result)
        {
            var state = slot ? slot.GetComponent<ExtendedBuildingState>() : null;
            // Only added tiers of extended buildings get a key. Native tiers and out-of-range
            // numbers fall through to the game's own identifier.
            if (!state || upgradeNumber < state.NativeTierCount || upgradeNumber >= slot.upgrades.Count)
            { result = null; return false; }
            // Example: upgrade 4 of a healing Defense Tower gives "Ixlaza/Upgrade/Defense
            // Tower/Healing/4", and its text is refreshed from the tier tooltip on every call.
            var key = "Ixlaza/Upgrade/" + slot.buildingName + "/" + (state.Healing ? "Healing/" : "Damage/") + upgradeNumber;
            text[key] = slot.upgrades[upgradeNumber].upgradeTooltip;
            result = key;
            return true;
        }

        [HarmonyPatch(typeof(AutoAttackTower), nameof(AutoAttackTower.OnAttack))]
        private static class SpecializedSource
        {
            private static void Prefix(AutoAttackTower __instance, ref TaggedObject ___taggedObject)
            {
                // Attacks that already have a source are left alone.
                if (!Plugin.ActiveMap || ___taggedObject) return;
                var state = __instance.GetComponentInParent<ExtendedBuildingState>();
                // Only specialized towers get a source filled in, taken from AttackSource.
                if (state && state.Role != TowerRole.None) ___taggedObject = AttackSource(__instance);
            }
        }

        [HarmonyPatch(typeof(AutoAttackTower), nameof(AutoAttackTower.FindAutoAttackTargets))]
        private static class SpecializedTargets
        {
            private static bool Prefix(AutoAttackTower __instance, List<TaggedObject> ___attackTargets)
            {
                if (!Plugin.ActiveMap) return true;
                var state = __instance.GetComponentInParent<ExtendedBuildingState>();
                // Unspecialized towers keep the native search.
                if (!state || state.Role == TowerRole.None) return true;
                ___attackTargets.Clear();
                var found = __instance.tempCollectionArray;
                // Priorities are searched in list order, so the entries Prioritize inserts ahead
                // of the baseline claim targets first. Each finder writes into the shared temp
                // array, which is cleared before every search.
                foreach (var priority in ((AutoAttack)__instance).targetPriorities)
                {
                    Array.Clear(found, 0, found.Length);
                    switch (__instance.targetingMode)
                    {
                        case AutoAttackTower.ETargetingMode.Closest: priority.FindClosestTaggedObjects(__instance.transform.position, found); break;
                        case AutoAttackTower.ETargetingMode.Random: priority.FindRandomObjectsInRange(__instance.transform.position, found); break;
                        case AutoAttackTower.ETargetingMode.Strongest: priority.FindHighestMaxHealthObjectsInRange(__instance.transform.position, found); break;
                        case AutoAttackTower.ETargetingMode.Weakest: priority.FindLowestHealthObjectsInRange(__instance.transform.position, found, false); break;
                        case AutoAttackTower.ETargetingMode.HealingToFull: priority.FindLowestHealthObjectsInRange(__instance.transform.position, found, true); break;
                    }
                    foreach (var target in found)
                    {
                        // The first null entry ends this priority's results.
                        if (!target) break;
                        if (!___attackTargets.Contains(target)) ___attackTargets.Add(target);
                        // Stops once the distinct targets reach the projectile count, for example
                        // 3 after Volley adds 2 to a single-shot tower.
                        if (___attackTargets.Count >= __instance.simultaneousProjectiles) return false;
                    }
                }
                // Returning false skips the native search even when fewer targets were found.
                return false;
            }
        }

        [HarmonyPatch(typeof(BuildSlot), nameof(BuildSlot.CanBeUpgraded), MethodType.Getter)]
        private static class ExtendedPrerequisite
        {
            private static bool Prefix(BuildSlot __instance, ref bool __result)
            {
                if (!Plugin.ActiveMap) return true;
                var state = __instance.GetComponent<ExtendedBuildingState>();
                // The keep and a tower's native tiers follow the native rule.
                if (!state || __instance == Keep || __instance.Level < state.NativeTierCount) return true;
                // The next tier must exist and not be disabled in this mode, and the keep must be
                // far enough ahead. With 3 native keep tiers, a tower's first added tier needs
                // keep level 4 (charter bought) and its second needs level 5 (citadel).
                __result = __instance.Level < __instance.upgrades.Count
                    && !__instance.upgrades[__instance.Level].disableInThisMode
                    && Keep && Keep.Level >= Keep.GetComponent<ExtendedBuildingState>().NativeTierCount + (__instance.Level - state.NativeTierCount) + 1;
                return false;
            }
        }

        [HarmonyPatch(typeof(BuildSlot), "GET_LOCIDENTIFIER_CHOICENAME")]
        private static class ChoiceName
        { private static bool Prefix(Choice choice, ref string __result) { if (!Plugin.ActiveMap || choice?.name == null || !text.ContainsKey(choice.name)) return true; __result = choice.name; return false; } }

        [HarmonyPatch(typeof(BuildSlot), "GET_LOCIDENTIFIER_CHOICEDESCRIPTION")]
        private static class ChoiceDescription
        { private static bool Prefix(Choice choice, ref string __result) { if (!Plugin.ActiveMap || choice?.name == null || !text.ContainsKey(choice.name)) return true; __result = choice.name + "/Description"; return false; } }

        [HarmonyPatch(typeof(BuildSlot), "GET_LOCIDENTIFIER_UPGRADE")]
        private static class UpgradeDescription
        { private static bool Prefix(BuildSlot __instance, int upgradeNumber, ref string __result) { if (!Plugin.ActiveMap || !TryDescription(__instance, upgradeNumber, out var result)) return true; __result = result; return false; } }

        [HarmonyPatch(typeof(TextTranslator), nameof(TextTranslator.Translate))]
        private static class CampaignText
        { private static bool Prefix(string locaKey, ref string __result) { if (!Plugin.ActiveMap || locaKey == null || !text.TryGetValue(locaKey, out var result)) return true; __result = result; return false; } }

        [HarmonyPatch(typeof(Weapon), nameof(Weapon.DealDamage))]
        private static class SpecializedDamage
        {
            private static void Prefix(Hp _target, TaggedObject _attacker, ref float _finalDamageMultiplyer)
            {
                // Acts only when the attacker sits under an extended building and the target has a
                // tagged object.
                if (!Plugin.ActiveMap || !_target || !_attacker || _attacker.GetComponentInParent<ExtendedBuildingState>() is not { } state || !state || !_target.TaggedObj) return;
                var tags = _target.TaggedObj.Tags;
                // A healing Siege tower (Field hospital) multiplies healing on allies by 1.75, or
                // 2.5 once mastered.
                if (state.Healing && state.Role == TowerRole.Siege && tags.Contains(TagManager.ETag.ally)) _finalDamageMultiplyer *= state.Mastered ? 2.5f : 1.75f;
                else if (!state.Healing && tags.Contains(TagManager.ETag.Enemy))
                {
                    // For damage towers, Siege multiplies damage to siege or heavy enemies by 2.5,
                    // or 4 when mastered. Beacon multiplies damage to flying enemies by 2, or 3.
                    // Volley's reduction is applied to the attack in Refresh instead.
                    if (state.Role == TowerRole.Siege && (tags.Contains(TagManager.ETag.siege) || tags.Contains(TagManager.ETag.heavy))) _finalDamageMultiplyer *= state.Mastered ? 4 : 2.5f;
                    if (state.Role == TowerRole.Beacon && tags.Contains(TagManager.ETag.Flying)) _finalDamageMultiplyer *= state.Mastered ? 3 : 2;
                }
            }
        }
    }

    /// <summary>
    /// Per-building record of native tier count, chosen role, mastery and healing mode, refreshed
    /// every LateUpdate.
    /// </summary>
    internal sealed class ExtendedBuildingState : MonoBehaviour
    {
        internal BuildSlot Slot;
        internal int NativeTierCount;
        internal ExtendedUpgrades.TowerRole Role { get; private set; }
        internal bool Mastered { get; private set; }
        internal bool Healing { get; private set; }
        /// <summary>
        /// Attacks already given the role modifiers or the mastery targets. Because the modifiers
        /// multiply attack values in place, these sets keep each change to at most once per attack.
        /// </summary>
        private readonly HashSet<AutoAttackTower> roleApplied = [];
        private readonly HashSet<AutoAttackTower> masteryApplied = [];
        /// <summary>
        /// Cached on the first refresh, inactive children included.
        /// </summary>
        private AutoAttackTower[] attacks;

        private void LateUpdate() { Refresh(); }

        internal void Refresh()
        {
            // Nothing runs while a campaign resume is restoring, or for the keep.
            if (CampaignResume.Restoring || !Slot || Slot.buildingName != "Defense Tower") return;
            if (attacks == null) attacks = Slot.GetComponentsInChildren<AutoAttackTower>(true);
            // Healing mode is detected once, from any attack using HealingToFull targeting, and
            // then stays set. The choices are relabelled at that moment.
            if (!Healing)
            {
                foreach (var attack in attacks)
                    if (attack && attack.targetingMode == AutoAttackTower.ETargetingMode.HealingToFull)
                    {
                        Healing = true;
                        ExtendedUpgrades.ConfigureHealingChoices(this);
                        break;
                    }
            }
            // No added tier has been bought yet.
            if (Slot.AppliedUpgrades.Count <= NativeTierCount) return;
            // The branch index recorded for the first added tier, plus one, gives the role: 0 is
            // Volley, 1 Siege and 2 Beacon.
            var role = (ExtendedUpgrades.TowerRole)(Slot.AppliedUpgrades[NativeTierCount] + 1);
            // A second added entry means the masterwork was bought.
            var mastered = Slot.AppliedUpgrades.Count > NativeTierCount + 1;
            if (role == Role && mastered == Mastered) return;
            Role = role; Mastered = mastered;
            foreach (var attack in attacks)
            {
                if (!attack) continue;
                if (roleApplied.Add(attack))
                {
                    if (Role == ExtendedUpgrades.TowerRole.Volley)
                    {
                        // Volley adds two targets, cuts the cooldown to 85% (15% faster fire) and
                        // damage to 80%.
                        AddTargets(attack, 2);
                        ((AutoAttack)attack).cooldownDuration *= 0.85f;
                        ((AutoAttack)attack).DamageMultiplyer *= 0.8f;
                    }
                    else if (Role == ExtendedUpgrades.TowerRole.Siege)
                    {
                        // Siege lengthens range and cooldown by 20%. Healing towers prefer wounded
                        // allies, and damage towers prefer siege enemies, then heavy ones.
                        ScaleRange(attack, 1.2f);
                        ((AutoAttack)attack).cooldownDuration *= 1.2f;
                        if (Healing) Prioritize(attack, true, TagManager.ETag.wounded);
                        else Prioritize(attack, false, TagManager.ETag.siege, TagManager.ETag.heavy);
                    }
                    else if (Role == ExtendedUpgrades.TowerRole.Beacon)
                    {
                        // Beacon extends range by 30% and adds one target. Only damage towers also
                        // prefer flying enemies.
                        ScaleRange(attack, 1.3f);
                        AddTargets(attack, 1);
                        if (!Healing) Prioritize(attack, false, TagManager.ETag.Flying);
                    }
                }
                // Mastery adds two targets once to Volley and Beacon attacks. Siege mastery acts
                // only through the damage patch.
                if (Mastered && masteryApplied.Add(attack) && (Role == ExtendedUpgrades.TowerRole.Volley || Role == ExtendedUpgrades.TowerRole.Beacon))
                    AddTargets(attack, 2);
            }
        }

        private static void AddTargets(AutoAttackTower attack, int count)
        {
            attack.simultaneousProjectiles += count;
            // The temp array the targeting patch fills is resized to the new count, never below
            // one entry.
            attack.tempCollectionArray = new TaggedObject[Math.Max(1, attack.simultaneousProjectiles)];
        }

        private static void ScaleRange(AutoAttackTower attack, float multiplier)
        {
            // Every target priority's range takes the multiplier.
            foreach (var priority in ((AutoAttack)attack).targetPriorities) priority.range *= multiplier;
        }

        private static void Prioritize(AutoAttackTower attack, bool healing, params TagManager.ETag[] tags)
        {
            // The baseline is the first priority requiring ally for healing or Enemy for damage.
            // Without one, nothing changes.
            var baseline = ((AutoAttack)attack).targetPriorities.FirstOrDefault(p => p.mustHaveTags.Contains(healing ? TagManager.ETag.ally : TagManager.ETag.Enemy));
            if (baseline == null) return;
            var index = ((AutoAttack)attack).targetPriorities.IndexOf(baseline);
            var parentMust = new List<TagManager.ETag>(baseline.mustHaveTags);
            var parentMayNot = new List<TagManager.ETag>(baseline.mayNotHaveTags);
            foreach (var tag in tags)
            {
                // Each preferred tag gets a copy of the baseline inserted ahead of it, requiring
                // the baseline's tags plus this one.
                var must = new List<TagManager.ETag>(parentMust);
                if (!must.Contains(tag)) must.Add(tag);
                ((AutoAttack)attack).targetPriorities.Insert(index++, new TargetPriority
                {
                    mustHaveTags = must,
                    // The parent exclusion is hard. A sibling cannot reject an
                    // object there and then rescue that same object later.
                    mayNotHaveTags = [.. parentMayNot],
                    range = baseline.range,
                    minRange = baseline.minRange
                });
                // Later siblings and the baseline exclude this tag. With siege then heavy, the
                // order becomes a siege entry, a heavy entry excluding siege, then the baseline
                // excluding both, so an enemy matches at most one of them.
                if (!parentMayNot.Contains(tag)) parentMayNot.Add(tag);
            }
            baseline.mayNotHaveTags = parentMayNot;
        }
    }
}
