/*
 * Saves and restores a campaign checkpoint for the active map. Capture fills a fresh MatchSave
 * from every SaveLoadEntity in the scene, adds the state MatchSave lacks (sites, troops, trainers,
 * player position, networth) and writes it through CampaignStore whenever SafeDay holds; Tick, the
 * before-night patch and End all call it. A resume runs in three steps: Begin validates the file
 * and installs the native save, BeforeStart replays the game's load passes once the scene exists,
 * and AfterStart applies the remaining state. These steps share the static fields for entities,
 * runId, completion and timers, and Harmony patches reroute the game's own save and completion
 * calls and hold input until Plugin.Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixlaza;

internal static class CampaignResume
{
    /// <summary>
    /// Serialized checkpoint. native carries the game's own MatchSave as JSON, and the other fields
    /// carry what that save does not hold.
    /// </summary>
    [Serializable]
    internal sealed class Snapshot
    {
        /// <summary>
        /// Read rejects any value other than 1.
        /// </summary>
        public int schema = 1;
        public string runId;
        public string savedUtc;
        /// <summary>
        /// Names the trigger of the capture: "day", "before-night" or "exit".
        /// </summary>
        public string boundary;
        /// <summary>
        /// Digest from LayoutIdentity; ValidateForMap refuses the checkpoint unless the current map
        /// yields the same digest.
        /// </summary>
        public string layout;
        /// <summary>
        /// Read accepts -1 through CampaignBalance.NightCount - 1. The restore log prints wave + 2,
        /// so -1 is logged as night 1.
        /// </summary>
        public int wave;
        /// <summary>
        /// Set only by MarkComplete. Once set, CanContinue is false and Begin refuses to resume
        /// unless retryCompletedDay is passed.
        /// </summary>
        public bool complete;
        public string native;
        /// <summary>
        /// Display names of the equipped items, in order. Begin requires each name to match exactly
        /// one equippable and the list to equal the loadout stored in native.
        /// </summary>
        public string[] loadout;
        public LevelData progress;
        public int networth;
        public Vector3 playerPosition;
        public Site[] sites;
        public Troop[] troops;
        public Training[] training;
    }

    /// <summary>
    /// One kept building, keyed by its SaveLoadEntity GUID. upgrades[i] is the branch chosen at
    /// tier i, so its length always equals level.
    /// </summary>
    [Serializable]
    internal sealed class Site
    {
        public string id;
        public bool harvested;
        public int level;
        public int[] upgrades;
    }

    /// <summary>
    /// id comes from ComponentId, for example "slotguid/0/1". group is 0 for none and 1 to 3 for
    /// the control groups. hp and maxHp are 0 when the unit has no health component.
    /// </summary>
    [Serializable]
    internal sealed class Troop
    {
        public string id;
        public Vector3 position;
        public Vector3 home;
        public bool hold;
        public bool following;
        public int group;
        public float hp;
        public float maxHp;
        /// <summary>
        /// One entry per AutoAttack on the unit, in component order; AfterStart requires the count
        /// to match on restore.
        /// </summary>
        public float[] attackMultipliers;
    }

    /// <summary>
    /// Trainer state keyed like Troop.id; boosts must have one entry per unit the trainer holds.
    /// </summary>
    [Serializable]
    internal sealed class Training
    {
        public string id;
        public float experience;
        public float[] boosts;
    }

    /// <summary>
    /// Reads only the loadout names out of the native JSON, so they can be checked before the full
    /// MatchSave is converted.
    /// </summary>
    [Serializable]
    private sealed class NativeSelection
    {
        public string[] currentLoadoutAsString;
    }

    /// <summary>
    /// Scene entities sorted by GUID, set in BeforeStart. Null outside a running map, which keeps
    /// SafeDay false.
    /// </summary>
    private static SaveLoadEntity[] entities;
    /// <summary>
    /// Identifies the current run; MarkComplete changes the file only when its runId matches this
    /// one.
    /// </summary>
    private static string runId;
    private static float nextSave;
    private static float nextRefresh;
    /// <summary>
    /// Counts consecutive Tick calls on which SafeDay held; a day save needs 5.
    /// </summary>
    private static int stableFrames;
    private static bool complete;

    internal static string SavePath => Path.Combine(Plugin.DataRoot, "campaign-v1.save");
    /// <summary>
    /// Ties the file to this exact build of the game assembly through its module version id; the
    /// same string is passed on both read and write.
    /// </summary>
    internal static string Compatibility => "campaign-1|" + typeof(BuildSlot).Assembly.ManifestModule.ModuleVersionId;
    /// <summary>
    /// Snapshot waiting to be applied, from Begin until AfterStart.
    /// </summary>
    internal static Snapshot Pending { get; private set; }
    internal static Snapshot Available { get; private set; }
    internal static string Notice { get; private set; }
    internal static bool Restoring { get; private set; }
    internal static bool ResumedThisScene { get; private set; }
    internal static bool CanContinue => Available is { complete: false };

    /// <summary>
    /// Rereads at most once every 3 real seconds unless forced; End sets nextRefresh to 0 so the
    /// next call always rereads. Available and Notice are cleared first, so a missing or unreadable
    /// file leaves no stale checkpoint behind.
    /// </summary>
    internal static void RefreshMenu(bool force = false)
    {
        if (!force && Time.realtimeSinceStartup < nextRefresh) return;
        nextRefresh = Time.realtimeSinceStartup + 3f;
        Available = null;
        Notice = null;
        // With neither the primary file nor its .bak present there is nothing to offer and no
        // notice to show.
        if (!File.Exists(SavePath) && !File.Exists(SavePath + ".bak")) return;
        try
        {
            Available = Read(out bool recovered);
            Notice = Available.complete ? "Campaign complete. Start a new run."
                : recovered ? "Recovered the previous checkpoint. Continue from preparation."
                : "Saves during the day. Interrupted battles restart from preparation.";
        }
        catch (Exception exception)
        {
            // Messages from these two exception types are written for the player and shown as they
            // are; any other failure gets the generic text.
            Notice = exception is InvalidDataException or NotSupportedException ? exception.Message
                : "Campaign checkpoint cannot be read. Check folder access or start a new run.";
        }
    }

    /// <summary>
    /// Any missing or out-of-range required field throws InvalidDataException, so callers never
    /// receive a partial snapshot. recovered comes from CampaignStore.Read and selects the menu
    /// notice.
    /// </summary>
    internal static Snapshot Read(out bool recovered)
    {
        var snapshot = CampaignJson.Read<Snapshot>(CampaignStore.Read(SavePath, Compatibility, out recovered));
        if (snapshot == null || snapshot.schema != 1 || string.IsNullOrEmpty(snapshot.runId) ||
            string.IsNullOrEmpty(snapshot.native) || snapshot.wave < -1 || snapshot.wave >= CampaignBalance.NightCount ||
            snapshot.sites == null || snapshot.troops == null || snapshot.loadout == null || snapshot.progress == null ||
            string.IsNullOrEmpty(snapshot.layout))
            throw new InvalidDataException("The campaign checkpoint is incomplete. Start a new run to replace it.");
        return snapshot;
    }

    internal static void Begin(bool resume, bool retryCompletedDay = false)
    {
        // A new run skips reading entirely and installs no native save.
        Snapshot snapshot = resume ? Read(out _) : null;
        if (snapshot is { complete: true } && !retryCompletedDay)
            throw new InvalidOperationException("This campaign is complete. Start a new run.");
        MatchSave native = null;
        if (snapshot != null)
        {
            // A name matching zero equippables, or more than one, fails the resume.
            foreach (string name in snapshot.loadout)
                if (PerkManager.instance.allEquippables.Count(equippable => equippable && equippable.displayName == name) != 1)
                    throw new InvalidDataException("A saved weapon or perk is unavailable in this game version.");
            string[] selected = JsonUtility.FromJson<NativeSelection>(snapshot.native)?.currentLoadoutAsString;
            if (selected == null || !selected.SequenceEqual(snapshot.loadout))
                throw new InvalidDataException("The checkpoint's loadout is incomplete.");
            // The catch below re-equips this set, so a failed conversion or validation leaves the
            // player's equipment as it was before Begin.
            var originalEquipment = PerkManager.instance.CurrentlyEquipped.ToArray();
            try
            {
                native = JsonUtility.FromJson<MatchSave>(snapshot.native);
                native.ConvertStringsToObjectData();
                // Map checks are possible only once the map is built; otherwise BeforeStart runs
                // them against the installed save.
                if (Plugin.ActiveMap && Plugin.Ready) ValidateForMap(snapshot, native);
            }
            catch
            {
                PerkManager.ClearAllEquipped();
                foreach (var equippable in originalEquipment) PerkManager.SetEquipped(equippable, true);
                // Rethrows after restoring the equipment, so no Pending or runId state changes
                // when validation fails.
                throw;
            }
        }
        // For a new run this passes null, which sets OverwriteCurrentSave to true.
        SetNative(native);
        Pending = snapshot;
        // A new run gets a fresh id formatted as 32 hex digits.
        runId = snapshot?.runId ?? Guid.NewGuid().ToString("N");
        complete = false;
        entities = null;
        // Stays true until AfterStart, keeping SafeDay false so no capture happens halfway through
        // a restore.
        Restoring = Pending != null;
        ResumedThisScene = false;
        stableFrames = 0;
        Notice = null;
    }

    /// <summary>
    /// Writes the handler's private static fields; currentMap is always set to "Ixlaza", and
    /// OverwriteCurrentSave is true only when no save is installed.
    /// </summary>
    internal static void SetNative(MatchSave save)
    {
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentMap").SetValue(null, "Ixlaza");
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentSave").SetValue(null, save);
        MatchSaveLoadHandler.OverwriteCurrentSave = save == null;
    }

    /// <summary>
    /// Includes inactive objects and sorts by GUID with ordinal comparison, so the save and load
    /// passes visit entities in the same order each time. An empty or repeated GUID throws, because
    /// such entities could not be told apart in the save.
    /// </summary>
    internal static void BeforeStart(Scene scene)
    {
        entities = UnityEngine.Object.FindObjectsOfType<SaveLoadEntity>(true)
            .Where(entity => entity.gameObject.scene == scene)
            .OrderBy(entity => entity.GUID, StringComparer.Ordinal)
            .ToArray();
        var duplicate = entities.GroupBy(entity => entity.GUID)
            .FirstOrDefault(group => string.IsNullOrEmpty(group.Key) || group.Count() > 1);
        if (duplicate != null)
            throw new InvalidOperationException("Campaign save identities are not unique: " + duplicate.Key);
        if (Pending == null) return;
        // Runs the map checks now that the map is built, in case Begin had to skip them.
        ValidateForMap(Pending, MatchSaveLoadHandler.CurrentSave);
        // Sets the game's loading flag; AfterStart and End clear it.
        AccessTools.Field(typeof(LocalMatchSaveLoad), "currentlyLoadingMatch").SetValue(null, true);
        // Each pass finishes for every entity before the next pass begins.
        foreach (var entity in entities) entity.ExecuteBeforeMainLoadPass();
        foreach (var entity in entities) entity.ExecuteLoad();
        foreach (var entity in entities) entity.ExecuteAfterMainLoadPass();
        ResumedThisScene = true;
    }

    /// <summary>
    /// Cross-checks the snapshot against the built map and against native; every mismatch throws
    /// InvalidDataException with a message meant for the player.
    /// </summary>
    private static void ValidateForMap(Snapshot snapshot, MatchSave native)
    {
        if (snapshot.layout != LayoutIdentity())
            throw new InvalidDataException("This checkpoint belongs to a different campaign layout. Start a new run.");
        if (snapshot.sites.Length != MapBuilder.KeptBuildings.Count ||
            snapshot.sites.Select(site => site.id).Distinct().Count() != snapshot.sites.Length ||
            snapshot.troops.Select(troop => troop.id).Distinct().Count() != snapshot.troops.Length)
            throw new InvalidDataException("The checkpoint's building or troop list is incomplete.");
        // Both start outside the accepted ranges, so a field missing from native fails the check
        // below.
        int wave = -2, balance = -1;
        string spawnerId = EnemySpawner.instance.GetComponent<SaveLoadEntity>().GUID;
        string playerId = PlayerInteraction.instance.GetComponentInParent<SaveLoadEntity>().GUID;
        if (!TryLoad(spawnerId, "wavenumber", ref wave) ||
            wave != snapshot.wave ||
            !TryLoad(playerId, "balance", ref balance) ||
            balance < 0)
            throw new InvalidDataException("The checkpoint's night or treasury is incomplete.");
        foreach (var site in snapshot.sites)
        {
            var slot = MapBuilder.KeptBuildings.SingleOrDefault(building => building.GetComponent<SaveLoadEntity>().GUID == site.id);
            // For example, a slot with 3 tiers accepts level 0 to 3, and level 2 needs exactly two
            // choices, each below that tier's branch count.
            if (!slot || site.level < 0 || site.level > slot.upgrades.Count || site.upgrades == null || site.upgrades.Length != site.level)
                throw new InvalidDataException("Campaign building progression is invalid.");
            for (int i = 0; i < site.upgrades.Length; i++)
                if (site.upgrades[i] < 0 || site.upgrades[i] >= slot.upgrades[i].upgradeBranches.Count)
                    throw new InvalidDataException("Campaign building choice is invalid.");
            int level = -1;
            int[] upgrades = Array.Empty<int>();
            // An unupgraded site has nothing stored in native, so only upgraded sites are
            // compared.
            if (site.level > 0)
            {
                if (!TryLoad(site.id, "level", ref level) ||
                    level != site.level ||
                    !TryLoad(site.id, "appliedUpgrades", ref upgrades) ||
                    !upgrades.SequenceEqual(site.upgrades))
                    throw new InvalidDataException("The checkpoint's paid building upgrades are incomplete.");
            }
        }

        // Reads one field of one entity's data out of the native save being validated.
        bool TryLoad<T>(string id, string field, ref T value) =>
            native.TryLoadValue(MatchSaveLoadHandler.GetPathFromIdentifierAndGUID(id, field), ref value);
    }

    /// <summary>
    /// Applies the plugin-side state that the native load passes do not cover. The cleanup after
    /// the if block runs whether or not a restore happened, and the first automatic save is pushed
    /// back by 2 seconds.
    /// </summary>
    internal static void AfterStart()
    {
        if (Pending != null)
        {
            Restoring = false;
            Plugin.MapProgress = Pending.progress;
            AccessTools.Field(typeof(PlayerInteraction), "networth").SetValue(PlayerInteraction.instance, Pending.networth);
            PlayerMovement.instance.TeleportTo(Pending.playerPosition);
            foreach (var saved in Pending.sites)
            {
                // Single cannot miss here, because ValidateForMap already matched every saved id
                // to exactly one kept building.
                var slot = MapBuilder.KeptBuildings.Single(s => s.GetComponent<SaveLoadEntity>().GUID == saved.id);
                if (slot.Interactor)
                {
                    AccessTools.Field(typeof(BuildingInteractor), "harvestedToday").SetValue(slot.Interactor, saved.harvested);
                    // Only active buildings get their interaction state refreshed after
                    // harvestedToday is set.
                    if (slot.gameObject.activeInHierarchy) slot.Interactor.UpdateInteractionState(false, BuildingInteractor.InteractionState.None);
                }
                slot.GetComponent<ExtendedBuildingState>()?.Refresh();
            }
            // Materialized once for lookups; ToDictionary throws if two troops produce the same
            // id.
            var troopsById = Troops().ToDictionary(pair => pair.Key, pair => pair.Value);
            if (CommandUnits.instance)
            {
                // Iterates a copy, so removing units cannot disturb the enumeration of the live
                // list.
                foreach (var commanded in CommandUnits.instance.PlayerUnitsCommanding.ToArray())
                    CommandUnits.instance.OnUnitRemove(commanded);
                CommandUnits.instance.PlayerUnitsCommanding.Clear();
                CommandUnits.instance.commanding = false;
            }
            foreach (var saved in Pending.troops)
            {
                // Capture stores only active troops, so a saved troop that is now missing or
                // inactive means the scene does not match the checkpoint.
                if (!troopsById.TryGetValue(saved.id, out var unit) || !unit.gameObject.activeInHierarchy)
                    throw new InvalidDataException("A saved troop could not be restored.");
                unit.transform.position = saved.position;
                unit.HomePosition = saved.home;
                var tag = unit.GetComponent<TaggedObject>();
                // Saved followers are re-added to the command list; every other unit is told to
                // stop following.
                if (saved.following && CommandUnits.instance) CommandUnits.instance.OnUnitAdd(tag, false);
                else unit.FollowPlayer(false);
                unit.HoldPosition = saved.hold;
                if (saved.group is >= 1 and <= 3 && tag) tag.AddUnitGroupTag(GroupTag(saved.group));
                // Skipped when maxHp was saved as 0, meaning the unit had no health component at
                // capture.
                if (saved.maxHp > 0 && unit.hp)
                {
                    unit.hp.maxHp = saved.maxHp;
                    unit.hp.SetHpTo(saved.hp);
                    var attacks = unit.GetComponents<AutoAttack>();
                    if (saved.attackMultipliers == null || saved.attackMultipliers.Length != attacks.Length)
                        throw new InvalidDataException("A saved troop's combat stats could not be restored.");
                    for (int i = 0; i < attacks.Length; i++) attacks[i].DamageMultiplyer = saved.attackMultipliers[i];
                }
                // Snaps to the navmesh after the position has been written.
                unit.SnapToNavmesh();
            }
            ControlGroupUIHelper.instance?.RefreshGroupFlags();
            // Null training leaves trainer experience as the native load set it.
            if (Pending.training != null)
            {
                var trainers = Trainers().ToDictionary(pair => pair.Key, pair => pair.Value);
                foreach (var saved in Pending.training)
                {
                    if (!trainers.TryGetValue(saved.id, out var trainer) || saved.boosts == null || saved.boosts.Length != trainer.units.Count)
                        throw new InvalidDataException("Saved troop experience could not be restored.");
                    AccessTools.Field(typeof(UnitRespawnerForBuildings), "currentExperienceMulti").SetValue(trainer, saved.experience);
                    AccessTools.Field(typeof(UnitRespawnerForBuildings), "currentlyAppliedExperienceBoosts").SetValue(trainer, saved.boosts);
                }
            }
            // Pushes the teleported transforms to physics before navigation and fog are refreshed.
            Physics.SyncTransforms();
            GateDefense.Instance?.FlushNavigation();
            FogOfWar.Instance?.ForceRefresh();
            Plugin.Instance.Log($"Campaign restored before night {Pending.wave + 2}; sites={Pending.sites.Length}, troops={Pending.troops.Length}");
            Plugin.Instance.Log($"Restored troop orders: held={troopsById.Values.Count(t => t.gameObject.activeInHierarchy && t.HoldPosition)}, following={(CommandUnits.instance ? CommandUnits.instance.PlayerUnitsCommanding.Count : 0)}");
        }
        Pending = null;
        Restoring = false;
        AccessTools.Field(typeof(LocalMatchSaveLoad), "currentlyLoadingMatch").SetValue(null, false);
        nextSave = Time.realtimeSinceStartup + 2f;
        stableFrames = 0;
    }

    /// <summary>
    /// Builds one line per kept building as "GUID|name|branch counts", for example "g|Farm|2,3",
    /// then sorts, joins and digests them. The digest does not depend on the order of
    /// KeptBuildings, but it changes if any id, name or tier branch count changes.
    /// </summary>
    internal static string LayoutIdentity() => CampaignStore.Digest(string.Join("\n",
        MapBuilder.KeptBuildings.Select(s => s.GetComponent<SaveLoadEntity>().GUID + "|" + s.buildingName + "|" + string.Join(",", s.upgrades.Select(u => u.upgradeBranches.Count)))
            .OrderBy(s => s, StringComparer.Ordinal)));

    /// <summary>
    /// Derives each entity GUID from the building's name, its x and z position (round-trip format,
    /// invariant culture) and the entity's child index. The first 32 characters of the digest are
    /// parsed as a Guid, so unchanged buildings get the same ids in every session.
    /// </summary>
    internal static void AssignSiteIdentities()
    {
        foreach (var slot in MapBuilder.KeptBuildings)
        {
            string start = slot.buildingName + "|" + slot.transform.position.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + "|" + slot.transform.position.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            int index = 0;
            foreach (var entity in slot.GetComponentsInChildren<SaveLoadEntity>(true))
                AccessTools.Field(typeof(SaveLoadEntity), "guid")
                    .SetValue(entity, new Guid(CampaignStore.Digest(start + "|" + index++).Substring(0, 32)).ToString());
        }
    }

    /// <summary>
    /// Includes inactive units; Capture filters them out itself.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, PathfindMovementPlayerunit>> Troops()
    {
        foreach (var slot in MapBuilder.KeptBuildings)
            foreach (var unit in slot.GetComponentsInChildren<PathfindMovementPlayerunit>(true))
                yield return new(ComponentId(slot, unit), unit);
    }

    /// <summary>
    /// Records sibling indexes from the component up to the slot, then reverses them into a
    /// root-first path. For example, child 1 of the slot's child 0 gives "slotguid/0/1".
    /// </summary>
    private static string ComponentId(BuildSlot slot, Component component)
    {
        List<int> path = new();
        for (var transform = component.transform; transform != slot.transform; transform = transform.parent)
            path.Add(transform.GetSiblingIndex());
        path.Reverse();
        return slot.GetComponent<SaveLoadEntity>().GUID + "/" + string.Join("/", path);
    }

    /// <summary>
    /// Unlike Troops, this search skips inactive trainers.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, UnitRespawnerForBuildings>> Trainers()
    {
        foreach (var slot in MapBuilder.KeptBuildings)
            foreach (var trainer in slot.GetComponentsInChildren<UnitRespawnerForBuildings>())
                yield return new(ComponentId(slot, trainer), trainer);
    }

    /// <summary>
    /// Every value other than 1 and 2 maps to group 3; callers only pass 1 to 3.
    /// </summary>
    private static TagManager.ETag GroupTag(int group) => group switch
    {
        1 => TagManager.ETag.Group1Unit,
        2 => TagManager.ETag.Group2Unit,
        _ => TagManager.ETag.Group3Unit
    };

    /// <summary>
    /// Returns the lowest group whose tag the unit carries, or 0 when it has none or has no
    /// TaggedObject.
    /// </summary>
    private static int UnitGroup(PathfindMovementPlayerunit unit)
    {
        var tag = unit.GetComponent<TaggedObject>();
        for (int group = 1; group <= 3; group++)
            if (tag && tag.Tags.Contains(GroupTag(group))) return group;
        return 0;
    }

    /// <summary>
    /// True only in a settled daytime state: the map is ready, BeforeStart has run, no restore is
    /// in progress, no loadout is being edited, it is after sunrise with no spawning and no enemies
    /// left, and no choice or building interaction is pending.
    /// </summary>
    internal static bool SafeDay => Plugin.ActiveMap && Plugin.Ready && !Restoring && !complete
        && !CampaignRestart.EditingLoadout && entities != null
        && LocalGamestate.Instance && LocalGamestate.Instance.CurrentState == LocalGamestate.State.InGame
        && DayNightCycle.Instance && DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day
        && DayNightCycle.Instance.AfterSunrise
        && EnemySpawner.instance && !EnemySpawner.instance.SpawningInProgress && EnemySpawner.instance.NumberOfEnemiesOnTheMap == 0
        && !(ChoiceManager.instance && ChoiceManager.instance.ChoiceCoroutineWaiting)
        && !MapBuilder.KeptBuildings.Any(s => s.Interactor && (s.Interactor.IsWaitingForChoice ||
            (bool)AccessTools.Field(typeof(BuildingInteractor), "interactionStarted").GetValue(s.Interactor)));

    /// <summary>
    /// Saves once 5 consecutive calls find a safe day after nextSave has passed; any unsafe call
    /// resets the count. Saves are then spaced at least 10 real seconds apart, even when Capture
    /// fails.
    /// </summary>
    internal static void Tick()
    {
        if (!Plugin.ActiveMap) return;
        if (Time.realtimeSinceStartup < nextSave) return;
        if (!SafeDay) { stableFrames = 0; return; }
        if (++stableFrames < 5) return;
        Capture("day");
        nextSave = Time.realtimeSinceStartup + 10f;
    }

    /// <summary>
    /// Returns false without writing when the day is not safe. A fresh MatchSave that keeps the
    /// restart flag and best score is installed before the save pass, so the entities write into it
    /// rather than into the previous save.
    /// </summary>
    internal static bool Capture(string boundary)
    {
        if (!SafeDay) return false;
        try
        {
            var oldNative = MatchSaveLoadHandler.CurrentSave;
            var native = new MatchSave
            {
                hadRestarts = oldNative?.hadRestarts ?? false,
                highestScoreThisRun = oldNative?.highestScoreThisRun ?? 0
            };
            SetNative(native);
            // Entities destroyed since BeforeStart are skipped.
            foreach (var entity in entities) if (entity) entity.ExecuteSave();
            native.ConvertObjectDataToStrings();
            var snapshot = new Snapshot
            {
                runId = runId,
                savedUtc = DateTime.UtcNow.ToString("O"),
                boundary = boundary,
                layout = LayoutIdentity(),
                wave = EnemySpawner.instance.Wavenumber,
                native = JsonUtility.ToJson(native),
                loadout = native.currentLoadout.Select(equippable => equippable.displayName).ToArray(),
                progress = Plugin.MapProgress,
                networth = PlayerInteraction.instance.Networth,
                playerPosition = PlayerMovement.instance.transform.position,
                sites = MapBuilder.KeptBuildings.Select(site => new Site
                {
                    id = site.GetComponent<SaveLoadEntity>().GUID,
                    level = site.Level,
                    upgrades = site.AppliedUpgrades.ToArray(),
                    harvested = !site.Interactor || (bool)AccessTools.Field(typeof(BuildingInteractor), "harvestedToday").GetValue(site.Interactor)
                }).ToArray(),
                troops = Troops().Where(pair => pair.Value.gameObject.activeInHierarchy).Select(pair => new Troop
                {
                    id = pair.Key,
                    position = pair.Value.transform.position,
                    home = pair.Value.HomePosition,
                    hold = pair.Value.HoldPosition,
                    following = pair.Value.FollowingPlayer,
                    group = UnitGroup(pair.Value),
                    hp = pair.Value.hp ? pair.Value.hp.HpValue : 0,
                    maxHp = pair.Value.hp ? pair.Value.hp.maxHp : 0,
                    attackMultipliers = pair.Value.GetComponents<AutoAttack>().Select(attack => attack.DamageMultiplyer).ToArray()
                }).ToArray(),
                training = Trainers().Select(pair => new Training
                {
                    id = pair.Key,
                    experience = (float)AccessTools.Field(typeof(UnitRespawnerForBuildings), "currentExperienceMulti").GetValue(pair.Value),
                    boosts = (float[])AccessTools.Field(typeof(UnitRespawnerForBuildings), "currentlyAppliedExperienceBoosts").GetValue(pair.Value)
                })
                .Where(saved => saved.boosts != null).ToArray()
            };
            string json = CampaignJson.Write(snapshot);
            // Parses the JSON back and compares the site and troop counts, so a file that lost
            // either list is never written.
            var round = CampaignJson.Read<Snapshot>(json);
            if (round?.sites?.Length != snapshot.sites.Length || round.troops?.Length != snapshot.troops.Length)
                throw new InvalidDataException("Campaign serialization omitted required state.");
            CampaignStore.Write(SavePath, Compatibility, json);
            Available = snapshot;
            Notice = null;
            return true;
        }
        catch (Exception exception)
        {
            // On failure Available keeps its previous value and only the notice changes.
            Notice = "Campaign could not save. Check free disk space and folder access.";
            Plugin.Instance.Log("Campaign checkpoint failed: " + exception);
            return false;
        }
    }

    internal static void MarkComplete()
    {
        // Set before the write, so SafeDay blocks further captures even if the completion write
        // fails.
        complete = true;
        try
        {
            var snapshot = Read(out _);
            // A file from a different run is left untouched.
            if (snapshot.runId != runId) return;
            snapshot.complete = true;
            snapshot.savedUtc = DateTime.UtcNow.ToString("O");
            snapshot.progress = Plugin.MapProgress;
            string json = CampaignJson.Write(snapshot);
            CampaignStore.Write(SavePath, Compatibility, json);
            CampaignStore.Write(SavePath, Compatibility, json);
            Available = snapshot;
        }
        catch (Exception exception)
        {
            Notice = "Campaign completion could not save. Check free disk space and folder access.";
            Plugin.Instance.Log("Campaign completion checkpoint failed: " + exception);
        }
    }

    internal static void End()
    {
        // Writes a final checkpoint only if the day is currently safe.
        Capture("exit");
        Pending = null;
        entities = null;
        Restoring = false;
        AccessTools.Field(typeof(LocalMatchSaveLoad), "currentlyLoadingMatch").SetValue(null, false);
        nextRefresh = 0;
    }

    /// <summary>
    /// While the map is not ready the switch to night is skipped. Otherwise a capture is tried
    /// first, and the night proceeds whether or not it saved.
    /// </summary>
    [HarmonyPatch(typeof(DayNightCycle), nameof(DayNightCycle.SwitchToNight))]
    private static class BeforeNight
    {
        private static bool Prefix()
        {
            if (!Plugin.ActiveMap) return true;
            if (!Plugin.Ready) return false;
            Capture("before-night");
            return true;
        }
    }

    /// <summary>
    /// Keeps the player frozen on the active map until it is ready.
    /// </summary>
    [HarmonyPatch(typeof(LocalGamestate), "get_PlayerFrozen")]
    private static class WaitForRestoration
    {
        private static void Postfix(ref bool __result)
        {
            if (Plugin.ActiveMap && !Plugin.Ready) __result = true;
        }
    }

    /// <summary>
    /// Blocks the game's own run save on the active map, so only this checkpoint is written there.
    /// </summary>
    [HarmonyPatch(typeof(MatchSaveLoadHandler), nameof(MatchSaveLoadHandler.SaveRun))]
    private static class IsolateNativeWriter
    {
        private static bool Prefix() => !Plugin.ActiveMap;
    }

    /// <summary>
    /// Skips unit command updates until restoration has finished.
    /// </summary>
    [HarmonyPatch(typeof(CommandUnits), "Update")]
    private static class WaitForTroopRestoration
    {
        private static bool Prefix() => !Plugin.ActiveMap || Plugin.Ready;
    }

    /// <summary>
    /// On the active map, completion is recorded in the campaign checkpoint and the game's own
    /// completion save is skipped.
    /// </summary>
    [HarmonyPatch(typeof(MatchSaveLoadHandler), nameof(MatchSaveLoadHandler.MarkRunCompleteAndSave))]
    private static class FinishCampaign
    {
        private static bool Prefix()
        {
            if (!Plugin.ActiveMap) return true;
            MarkComplete();
            return false;
        }
    }
}
