// Stand-in for the host game's building sites (BuildSlot and the parts a site carries: interactor, cost
// display, recruitment, save entity) and the match-save hookup: a plain stand-in with the game's plain
// building rules, not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MoreMountains.Feedbacks;
using Pathfinding;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A building site: tiers are bought in order (each tier one chosen branch); a site whose activator's level
/// has not passed its activator level stays hidden and unbuyable, and no site rises above the castle's level.
/// </summary>
public partial class BuildSlot : MonoBehaviour, DayNightCycle.IDaytimeSensitive, SaveLoadEntity.IData
{
    public string buildingName;
    public List<BuildSlot.Upgrade> upgrades;
    public BuildingInteractor buildingInteractor;
    public UnityEvent OnUpgrade;
    public UnityEvent OnUpgradeEarly;
    public UnityEvent OnParentUpgrade;
    public UnityEvent OnUpgradeCancel;
    [SerializeField] private BoxCollider mainCollider;
    [SerializeField] private BoxCollider damageCollider;
    [SerializeField] private GameObject buildingParent;
    [SerializeField] private MeshFilter mainMesh;
    [SerializeField] private BuildSlot activatorBuilding;
    [SerializeField] private int activatorLevel;
    [SerializeField] private bool activatorUpgradesThis;
    [SerializeField] private bool startDeactivated;
    [SerializeField] private int level;
    private bool standing;

    public int Level => level;
    public BuildSlot ActivatorBuilding => activatorBuilding;
    public int ActivatorLevel { get => activatorLevel; set => activatorLevel = value; }
    public bool ActivatorUpgradesThis => activatorUpgradesThis;
    public bool StartDeactivated { get => startDeactivated; set => startDeactivated = value; }
    public List<int> AppliedUpgrades { get; } = new();
    public List<BuildSlot> IsRootOf { get; } = new();
    public List<BuildSlot> IsActivatorOf { get; } = new();
    public List<BuildSlot> BuiltSlotsThatRelyOnThisBuilding { get; } = new();
    public List<BuildSlot.Upgrade> OwnUpgrades => upgrades;
    public GameObject BuildingParent => buildingParent;
    public MeshFilter MainMesh => mainMesh;
    public BuildingInteractor Interactor => buildingInteractor;
    public BuildSlot.BuildingState State => level > 0 ? BuildingState.Built : BuildingState.Blueprint;
    public int GoldIncome => AppliedUpgrades.Select((choice, tier) => upgrades[tier].upgradeBranches[choice].goldIncomeChange).Sum();
    public int NextUpgradeOrBuildCost => level < upgrades.Count ? upgrades[level].cost : 0;
    // Open, not complete, and (below the root of its activator chain, the castle) never above the root's level.
    public bool CanBeUpgraded { [MethodImpl(MethodImplOptions.NoInlining)] get => Unlocked && level < upgrades.Count && !upgrades[level].disableInThisMode && (Root == this || level < Root.Level); }
    bool Unlocked => !activatorBuilding || activatorBuilding.Level > activatorLevel;
    BuildSlot Root => activatorBuilding ? activatorBuilding.Root : this;
    Hp Health => buildingParent ? buildingParent.GetComponent<Hp>() : null;

    internal void Setup(BoxCollider footprint, GameObject building, MeshFilter mesh)
    {
        mainCollider = footprint;
        buildingParent = building;
        mainMesh = mesh;
    }

    void Start()
    {
        if (startDeactivated && !Unlocked) gameObject.SetActive(false);
    }

    // A knocked-out building no longer blocks paths; it does again once standing.
    void Update()
    {
        Hp health = Health;
        bool up = level > 0 && (!health || !health.KnockedOut);
        if (up == standing) return;
        standing = up;
        foreach (NavmeshCut cut in GetComponentsInChildren<NavmeshCut>(true)) cut.enabled = up;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActivatorBuilding(BuildSlot building)
    {
        if (activatorBuilding)
        {
            activatorBuilding.OnUpgrade.RemoveListener(Activate);
            activatorBuilding.IsRootOf.Remove(this);
            activatorBuilding.IsActivatorOf.Remove(this);
            activatorBuilding.BuiltSlotsThatRelyOnThisBuilding.Remove(this);
        }
        activatorBuilding = building;
        if (!building) return;
        building.OnUpgrade.AddListener(Activate);
        building.IsRootOf.Add(this);
        building.IsActivatorOf.Add(this);
        building.BuiltSlotsThatRelyOnThisBuilding.Add(this);
    }

    void Activate()
    {
        OnParentUpgrade.Invoke();
        if (Unlocked && !gameObject.activeSelf) gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToBuildOrUpgradeAndPay(PlayerInteraction player, bool forceFreeBuild = false) => Buy(player, 0, forceFreeBuild);

    /// <summary>Pays the next tier's cost and builds the chosen branch; false when locked, complete or unaffordable.</summary>
    internal bool Buy(PlayerInteraction player, int branch, bool free)
    {
        if (!CanBeUpgraded || branch < 0 || branch >= upgrades[level].upgradeBranches.Count) return false;
        int cost = free ? 0 : NextUpgradeOrBuildCost;
        if (player.Balance < cost) return false;
        OnUpgradeEarly.Invoke();
        if (cost > 0) player.SpendCoins(cost);
        Apply(level, branch);
        OnUpgrade.Invoke();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceManualUpgradeWithoutFeedbackEffects(BuildSlot.UpgradeBranch branch)
    {
        if (level >= upgrades.Count) return;
        Apply(level, Math.Max(0, upgrades[level].upgradeBranches.IndexOf(branch)));
        OnUpgrade.Invoke();
    }

    void Apply(int tier, int choice)
    {
        UpgradeBranch branch = upgrades[tier].upgradeBranches[choice];
        buildingParent.SetActive(true);
        foreach (GameObject item in branch.objectsToActivate) if (item) item.SetActive(true);
        foreach (GameObject item in branch.objectsToDisable) if (item) item.SetActive(false);
        if (branch.replacementMesh && mainMesh) mainMesh.sharedMesh = branch.replacementMesh;
        if (Health is Hp health)
        {
            health.maxHp += branch.hpChange;
            health.SetHpToMaxHp();
        }
        level = tier + 1;
        AppliedUpgrades.Add(choice);
    }

    /// <summary>The next tier as the game's upgrade panel words it: cost, text, branches and the sites it opens.</summary>
    internal string Offer()
    {
        if (level >= upgrades.Count) return "fully upgraded";
        var previews = new List<MeshFilter>();
        int opens = GetBlueprintPreviewsThatWillUnlockWhenUpgraded(previews);
        return upgrades[level].cost + " gold: " + TextTranslator.Translate(GET_LOCIDENTIFIER_UPGRADE(level)) + " | "
            + string.Join(" / ", upgrades[level].upgradeBranches.Select((b, i) => (i + 1) + " " + TextTranslator.Translate(GET_LOCIDENTIFIER_CHOICENAME(b.choiceDetails))))
            + (opens > 0 ? " | opens " + opens + " sites" : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_CHOICENAME(Choice choice) => choice?.name;
    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_CHOICEDESCRIPTION(Choice choice) => choice?.tooltip;
    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_UPGRADE(int upgradeNumber) => upgrades[upgradeNumber].upgradeTooltip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetBlueprintPreviewsThatWillUnlockWhenUpgraded(List<MeshFilter> mfReturn)
    {
        foreach (BuildSlot site in IsActivatorOf)
            if (site && site.activatorLevel == level && site.mainMesh) mfReturn.Add(site.mainMesh);
        return mfReturn.Count;
    }

    // Buildings are repaired, and knocked-out ones stand again, each morning.
    void DayNightCycle.IDaytimeSensitive.OnDawn()
    {
        if (level > 0 && Health is Hp health) health.Revive(true);
    }
    void DayNightCycle.IDaytimeSensitive.OnDusk() { }

    void SaveLoadEntity.IData.Save(SaveLoadEntity entity)
    {
        entity.Write("level", level);
        entity.Write("appliedUpgrades", AppliedUpgrades.ToArray());
    }

    void SaveLoadEntity.IData.Load(SaveLoadEntity entity)
    {
        int saved = 0;
        int[] choices = null;
        if (!entity.Read("level", ref saved) || !entity.Read("appliedUpgrades", ref choices)) return;
        for (int tier = level; tier < saved && tier < upgrades.Count && tier < choices.Length; tier++) Apply(tier, choices[tier]);
    }

    public enum BuildingState { Built, Blueprint }

    [Serializable]
    public partial class Upgrade
    {
        public int cost;
        public string upgradeTooltip;
        public List<BuildSlot.UpgradeBranch> upgradeBranches = new();
        public bool disableInThisMode;
    }

    [Serializable]
    public partial class UpgradeBranch
    {
        public Choice choiceDetails;
        public int hpChange;
        public int goldIncomeChange;
        public List<GameObject> objectsToActivate = new();
        public List<GameObject> objectsToDisable = new();
        public Mesh replacementMesh;
    }
}

[Serializable]
public partial class Choice
{
    public string name;
    public string tooltip;
    public Sprite icon;
    public bool disabledInThisMode;
    public Choice(string name, string tooltip, object thirdArgNullAtCallSite)
    {
        this.name = name;
        this.tooltip = tooltip;
    }
}

/// <summary>
/// The player's handle on a site: focused when near, holding the interaction builds the next tier by day,
/// and each morning a producing building's income is collected.
/// </summary>
public partial class BuildingInteractor : InteractorBase, DayNightCycle.IDaytimeSensitive
{
    public static bool displayAllBuildPreviews;
    public BuildSlot targetBuilding;
    public Material previewMaterial;
    public Hp buildingHP;
    private bool harvestedToday;
    private bool interactionStarted;
    private BuildingInteractor.InteractionState currentState;
    private float held;

    public bool CanBeInteractedWith => gameObject.activeInHierarchy && targetBuilding && targetBuilding.CanBeUpgraded
        && DayNightCycle.Instance && DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day;
    public bool IsWaitingForChoice => false;

    void Awake() { if (TagManager.instance) TagManager.instance.playerBuildingInteractors.Add(this); }
    void OnDestroy() { if (TagManager.instance) TagManager.instance.playerBuildingInteractors.Remove(this); }

    void Update()
    {
        if (displayAllBuildPreviews && targetBuilding && targetBuilding.Level == 0) PreviewSelf();
        else if (currentState == InteractionState.blueprint) currentState = InteractionState.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void PreviewSelf() => currentState = InteractionState.blueprint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Focus(PlayerInteraction player)
    {
        CostDisplay display = targetBuilding ? targetBuilding.GetComponentInChildren<CostDisplay>(true) : null;
        if (display) display.UpdateDisplay();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Unfocus(PlayerInteraction player) => InteractionEnd(player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractionBegin(PlayerInteraction player)
    {
        interactionStarted = CanBeInteractedWith;
        held = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractionHold(PlayerInteraction player)
    {
        if (!interactionStarted) return;
        held += Time.deltaTime;
        if (held < 0.6f) return;
        interactionStarted = false;
        targetBuilding.TryToBuildOrUpgradeAndPay(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractionEnd(PlayerInteraction player)
    {
        interactionStarted = false;
        held = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void MarkAsHarvested() => harvestedToday = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInteractionState(bool value, BuildingInteractor.InteractionState state = BuildingInteractor.InteractionState.None)
    {
        interactionStarted = value;
        currentState = state;
    }

    private void OnTargetUpgrade()
    {
        InteractionEnd(null);
        Focus(null);
    }
    private void OnTargetUpgradeCanceled() => InteractionEnd(null);
    private void OnKnockOut() => InteractionEnd(null);

    void DayNightCycle.IDaytimeSensitive.OnDawn()
    {
        if (harvestedToday || !targetBuilding || targetBuilding.Level == 0 || targetBuilding.GoldIncome <= 0 || !PlayerInteraction.instance) return;
        PlayerInteraction.instance.AddCoin(targetBuilding.GoldIncome);
        MarkAsHarvested();
    }
    void DayNightCycle.IDaytimeSensitive.OnDusk() => harvestedToday = false;

    public enum InteractionState { None, blueprint }
}

public partial class BuildingFXProcessor : MonoBehaviour
{
    public BuildSlot targetBuilding;
    [SerializeField] private Component onBuildFX;
    [SerializeField] private Component onUpgradeFX;
    [SerializeField] private Component onParentBuildFX;
    [SerializeField] private Component onParentUpgradeFX;
    [SerializeField] private Component onReviveFX;
}

/// <summary>Freezes a finished building's renderers for batching a moment after it appears.</summary>
public partial class BuildingMeshTracker : MonoBehaviour
{
    private bool frozen;
    void OnEnable() => FreezeMeshWithDelay();
    [MethodImpl(MethodImplOptions.NoInlining)] private void FreezeMeshWithDelay() => frozen = true;
}

/// <summary>Shows a site's price while the player stands at it, through its show/hide feedback players.</summary>
public partial class CostDisplay : MonoBehaviour
{
    [SerializeField] private MMF_Player displayCostAmountShow;
    [SerializeField] private MMF_Player displayCostAmountHide;

    internal void Setup(MMF_Player show, MMF_Player hide)
    {
        displayCostAmountShow = show;
        displayCostAmountHide = hide;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDisplay()
    {
        BuildSlot slot = GetComponentInParent<BuildSlot>(true);
        MMF_Player player = slot && slot.CanBeUpgraded ? displayCostAmountShow : displayCostAmountHide;
        if (player) player.PlayFeedbacks();
    }
}

public partial class CastleCenter : MonoBehaviour
{
    public static CastleCenter instance;
    public static Vector3 CastleCenterPosition;
    public bool IsCastleBuilt => GetComponent<BuildSlot>() is BuildSlot slot && slot.Level > 0;
    void Awake()
    {
        instance = this;
        CastleCenterPosition = transform.position;
    }
}

public partial class EliteTowers : MonoBehaviour
{
}

public partial class SuspendPlayerCollisionUntilNoOverlap : MonoBehaviour
{
    [SerializeField] private List<Collider> targetColliders;
    internal void Setup(params Collider[] colliders) => targetColliders = colliders.ToList();
}

/// <summary>The barracks' unit picker; listed while enabled.</summary>
public partial class UnitProductionSelector : MonoBehaviour
{
    public static List<UnitProductionSelector> allUnitProductionSelectors = new();
    [SerializeField] private SelectUnitUI mySelectUnitUI;
    private float currentSelectProgress;

    internal void Setup(SelectUnitUI ui) => mySelectUnitUI = ui;
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnEnable() => allUnitProductionSelectors.Add(this);
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDisable() => allUnitProductionSelectors.Remove(this);
    void Update() { if (mySelectUnitUI) mySelectUnitUI.UpdateState(currentSelectProgress > 0f, null, currentSelectProgress); }
}

public partial class SelectUnitUI : MonoBehaviour
{
    private bool shown;
    private float progress;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(bool visible, object secondArgNullAtCallSite, float selectProgress)
    {
        shown = visible;
        progress = selectProgress;
    }
}

/// <summary>At night a standing barracks trains its knocked-out units back one at a time; all stand again at dawn.</summary>
public partial class UnitRespawnerForBuildings : MonoBehaviour, DayNightCycle.IDaytimeSensitive
{
    public Hp hp;
    public ProductionBar productionBar;
    public List<Hp> units;
    private bool night;
    private bool gladiatorSchool;
    private bool godOfDeathActive;
    private float currentExperienceMulti = 1f;
    private float[] currentlyAppliedExperienceBoosts;
    private float progress;

    void Awake() => currentlyAppliedExperienceBoosts ??= new float[units.Count];

    void Update()
    {
        if (!night || !hp || hp.KnockedOut || godOfDeathActive) return;
        Hp down = units.FirstOrDefault(unit => unit && unit.gameObject.activeInHierarchy && unit.KnockedOut);
        if (!down) { progress = 0f; return; }
        progress += Time.deltaTime / 8f;
        if (productionBar) productionBar.UpdateVisual(Mathf.Min(progress, 1f));
        if (progress < 1f) return;
        progress = 0f;
        down.Revive(true);
    }

    void DayNightCycle.IDaytimeSensitive.OnDusk() => night = true;
    void DayNightCycle.IDaytimeSensitive.OnDawn()
    {
        night = false;
        foreach (Hp unit in units) if (unit && unit.KnockedOut) unit.Revive(true);
    }
}

public partial class ProductionBar : MonoBehaviour
{
    [SerializeField] private GameObject canvasParent;
    private float fill;
    internal void Setup(GameObject canvas) => canvasParent = canvas;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisual(float value)
    {
        fill = value;
        if (canvasParent) canvasParent.SetActive(value > 0f);
    }
}

/// <summary>
/// A saved object of the match: the savable parts below it (up to the next entity) write their values into
/// the current MatchSave under this entity's GUID, and read them back on load.
/// </summary>
public partial class SaveLoadEntity : MonoBehaviour
{
    [SerializeField] private string guid;
    public string GUID => guid;

    internal interface IData
    {
        void Save(SaveLoadEntity entity);
        void Load(SaveLoadEntity entity);
    }

    internal void Setup(string id) => guid = id;
    IEnumerable<IData> Data => GetComponentsInChildren<IData>(true).Where(d => ((Component)d).GetComponentInParent<SaveLoadEntity>(true) == this);
    string Path(string field) => MatchSaveLoadHandler.GetPathFromIdentifierAndGUID(guid, field);
    internal void Write(string field, object value) => MatchSaveLoadHandler.CurrentSave.SaveValue(Path(field), value);
    internal bool Read<T>(string field, ref T value) => MatchSaveLoadHandler.CurrentSave.TryLoadValue(Path(field), ref value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteSave()
    {
        if (MatchSaveLoadHandler.CurrentSave != null) foreach (IData data in Data) data.Save(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteBeforeMainLoadPass() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExecuteLoad()
    {
        if (MatchSaveLoadHandler.CurrentSave != null) foreach (IData data in Data) data.Load(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteAfterMainLoadPass() { }
}

/// <summary>
/// Loads the current match save into the scene as it opens (made last, so every entity exists), and saves
/// the match each morning.
/// </summary>
public partial class LocalMatchSaveLoad : MonoBehaviour, DayNightCycle.IDaytimeSensitive
{
    public bool disableAutomaticSaveLoading;
    private static bool currentlyLoadingMatch;
    internal static bool Loading => currentlyLoadingMatch;

    SaveLoadEntity[] Entities => FindObjectsOfType<SaveLoadEntity>(true).Where(e => e.gameObject.scene == gameObject.scene).ToArray();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (disableAutomaticSaveLoading || MatchSaveLoadHandler.CurrentSave == null) return;
        currentlyLoadingMatch = true;
        SaveLoadEntity[] entities = Entities;
        foreach (SaveLoadEntity entity in entities) entity.ExecuteBeforeMainLoadPass();
        foreach (SaveLoadEntity entity in entities) entity.ExecuteLoad();
        foreach (SaveLoadEntity entity in entities) entity.ExecuteAfterMainLoadPass();
    }

    void Start() { if (!disableAutomaticSaveLoading) currentlyLoadingMatch = false; }

    void DayNightCycle.IDaytimeSensitive.OnDawn()
    {
        if (MatchSaveLoadHandler.CurrentSave == null) return;
        foreach (SaveLoadEntity entity in Entities) entity.ExecuteSave();
        MatchSaveLoadHandler.SaveRun();
    }
    void DayNightCycle.IDaytimeSensitive.OnDusk() { }
}
