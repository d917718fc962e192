// generated skeleton
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Pathfinding;
using MoreMountains.Feedbacks;
using BepInEx.Logging;
using TMPro;

public partial class AimbotProjectile : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void Fire(TaggedObject _firedBy) { }
}
public partial class AutoAttack : MonoBehaviour
{
    public List<TargetPriority> targetPriorities;
    public Transform optionalAttackOrigin;
    public Weapon weapon;
    public float cooldownDuration;
    public float DamageMultiplyer;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAttack(TaggedObject target) { }
}
public partial class AutoAttackTower : AutoAttack
{
    public AutoAttackTower.ETargetingMode targetingMode;
    public int simultaneousProjectiles;
    public TaggedObject[] tempCollectionArray;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnAttack(TaggedObject target) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindAutoAttackTargets() { }
    private TaggedObject taggedObject;
    private List<TaggedObject> attackTargets;
    public enum ETargetingMode { Closest, Random, Strongest, Weakest, HealingToFull }
}
public partial class BuildSlot : MonoBehaviour, DayNightCycle.IDaytimeSensitive
{
    public string buildingName;
    public List<BuildSlot.Upgrade> upgrades;
    public BuildingInteractor buildingInteractor;
    public bool CanBeUpgraded { get; set; }
    public int Level { get; set; }
    public BuildSlot ActivatorBuilding { get; set; }
    public int ActivatorLevel { get; set; }
    public bool ActivatorUpgradesThis { get; set; }
    public bool StartDeactivated { get; set; }
    public List<int> AppliedUpgrades { get; set; }
    public GameObject BuildingParent { get; set; }
    public BuildSlot.BuildingState State { get; set; }
    public MeshFilter MainMesh { get; set; }
    public BuildingInteractor Interactor { get; set; }
    public int GoldIncome { get; set; }
    public int NextUpgradeOrBuildCost { get; set; }
    public List<BuildSlot> IsRootOf { get; set; }
    public List<BuildSlot> IsActivatorOf { get; set; }
    public List<BuildSlot> BuiltSlotsThatRelyOnThisBuilding { get; set; }
    public List<BuildSlot.Upgrade> OwnUpgrades { get; set; }
    public UnityEvent OnUpgrade;
    public UnityEvent OnUpgradeEarly;
    public UnityEvent OnParentUpgrade;
    public UnityEvent OnUpgradeCancel;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetActivatorBuilding(BuildSlot building) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ForceManualUpgradeWithoutFeedbackEffects(BuildSlot.UpgradeBranch branch) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryToBuildOrUpgradeAndPay(PlayerInteraction player, bool forceFreeBuild = false) { }
    private BoxCollider mainCollider;
    private BoxCollider damageCollider;
    private int activatorLevel;
    private bool activatorUpgradesThis;
    private int level;
    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_CHOICENAME(Choice choice) => default;
    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_CHOICEDESCRIPTION(Choice choice) => default;
    [MethodImpl(MethodImplOptions.NoInlining)] private string GET_LOCIDENTIFIER_UPGRADE(int upgradeNumber) => default;
    [MethodImpl(MethodImplOptions.NoInlining)] private int GetBlueprintPreviewsThatWillUnlockWhenUpgraded(List<MeshFilter> mfReturn) => default;
    public enum BuildingState { Built }
    public partial class Upgrade
    {
        public int cost;
        public string upgradeTooltip;
        public List<BuildSlot.UpgradeBranch> upgradeBranches;
        public bool disableInThisMode;
    }
    public partial class UpgradeBranch
    {
        public Choice choiceDetails;
        public int hpChange;
        public int goldIncomeChange;
        public List<GameObject> objectsToActivate;
        public List<GameObject> objectsToDisable;
        public Mesh replacementMesh;
    }
}
public partial class BuildingInteractor : InteractorBase, DayNightCycle.IDaytimeSensitive
{
    public static bool displayAllBuildPreviews;
    public BuildSlot targetBuilding;
    public Material previewMaterial;
    public Hp buildingHP;
    public bool CanBeInteractedWith { get; set; }
    public bool IsWaitingForChoice { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PreviewSelf() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Focus(PlayerInteraction player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Unfocus(PlayerInteraction player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void InteractionBegin(PlayerInteraction player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void InteractionHold(PlayerInteraction player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void InteractionEnd(PlayerInteraction player) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void MarkAsHarvested() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateInteractionState(bool value, BuildingInteractor.InteractionState state = BuildingInteractor.InteractionState.None) { }
    private bool harvestedToday;
    private bool interactionStarted;
    private BuildingInteractor.InteractionState currentState;
    public enum InteractionState { None, blueprint }
}
public partial class BuildingFXProcessor : MonoBehaviour
{
    public BuildSlot targetBuilding;
    private Component onBuildFX;
    private Component onUpgradeFX;
    private Component onParentBuildFX;
    private Component onParentUpgradeFX;
    private Component onReviveFX;
}
public partial class BuildingMeshTracker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void FreezeMeshWithDelay() { }
}
public partial class Choice
{
    public string name;
    public string tooltip;
    public Sprite icon;
    public bool disabledInThisMode;
    public Choice(string name, string tooltip, object thirdArgNullAtCallSite) { }
}
public partial class CameraRig : MonoBehaviour
{
    public Transform overrideCameraTarget;
    public float overrideZoom;
}
public partial class CastleCenter : MonoBehaviour
{
    public static CastleCenter instance;
    public bool IsCastleBuilt { get; set; }
    public static Vector3 CastleCenterPosition;
}
public partial class ChoiceManager : MonoBehaviour
{
    public static ChoiceManager instance;
    public bool ChoiceCoroutineWaiting { get; set; }
}
public partial class ColorAndLightManager : MonoBehaviour
{
    public static ColorAndLightManager Instance;
    private Material roadMaterial;
    private Material groundHigh;
    private Material treeMaterial;
    private Material groundPatches;
    private Material earthMaterial;
}
public partial class CommandUnits : MonoBehaviour
{
    public static CommandUnits instance;
    public string graphNameOfPlayerUnits;
    public bool commanding;
    public List<TaggedObject> PlayerUnitsCommanding { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnUnitAdd(TaggedObject unit, bool b) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnUnitRemove(TaggedObject unit) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }
}
public partial class ControlGroupUIHelper : MonoBehaviour
{
    public static ControlGroupUIHelper instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshGroupFlags() { }
}
public partial class CostDisplay : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateDisplay() { }
    private MMF_Player displayCostAmountShow;
    private MMF_Player displayCostAmountHide;
}
public partial class DamageIndicatorUIHandler : MonoBehaviour
{
    public Hp target;
    [MethodImpl(MethodImplOptions.NoInlining)] private void InstantiateDamageIndicator() { }
}
public partial class DayNightCycle : MonoBehaviour
{
    public static DayNightCycle Instance;
    public DayNightCycle.Timestate CurrentTimestate { get; set; }
    public bool AfterSunrise { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SwitchToNight() { }
    private List<DayNightCycle.IDaytimeSensitive> daytimeSensitiveObjects;
    public interface IDaytimeSensitive
    {
    }
    public enum Timestate { Day, Night }
}
public partial class EndOfMatchScoreUIHelper : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] private void FillUpXPBar(int xp) { }
}
public partial class EndscreenRetryHelper : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void FreshStart() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void RestartLastDay() { }
}
public partial class EnemySpawner : MonoBehaviour
{
    public static EnemySpawner instance;
    public static int totalEnemiesSpawnedThisWave;
    public List<Wave> waves;
    public int goldBalanceAtStart;
    public NNConstraint groundConstraint;
    public NNConstraint groundConstraintLarge;
    public NNConstraint flyingConstraint;
    public int Wavenumber { get; set; }
    public int WaveCount { get; set; }
    public int NumberOfEnemiesOnTheMap { get; set; }
    public bool SpawningInProgress { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StartSpawning() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StopSpawnAfterWaveAndReset() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() { }
    private int wavenumber;
    private List<ScreenMarker> screenMarkersEnemySpawns;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void PlaceMarkersForNextWave() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnStartOfTheDay() { }
}
public partial class EternalTrialEnemySet : ScriptableObject
{
    public List<EternalTrialEnemy> enemies;
}
public partial class EternalTrialEnemy
{
    public GameObject enemyPrefab;
    public EternalTrialEnemy.EGroup group;
    public enum EGroup { Air }
}
public partial class GPUInstanced : MonoBehaviour
{
    private Mesh mesh;
    private Material mat;
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnMeshOrMaterialUpdate(Mesh newMesh, Material newMat) { }
}
public partial class GPUInstancingManager : MonoBehaviour
{
    public static GPUInstancingManager Instance;
    private Dictionary<object, GPUInstancingManager.TransformMatrixPair> matMeshPairToRenderersDictionary;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }
    public partial class TransformMatrixPair
    {
        private List<Transform> transforms;
    }
}
public partial class Hp : MonoBehaviour
{
    public float maxHp;
    public GameObject enemyToSpawnOnDeath;
    public float DamageMultiplyer { get; set; }
    public float HpPercentage { get; set; }
    public bool Elite { get; set; }
    public UnityEvent OnKillOrKnockout;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHpTo(float value) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ScaleHp(float factor) { }
    public float HpValue { get; set; }
    public bool KnockedOut { get; set; }
    public TaggedObject TaggedObj { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TakeDamage(float _amount, TaggedObject _damageComingFrom = null, bool _causedByPlayer = false, bool _invokeFeedbackEvents = true) => default;
    [MethodImpl(MethodImplOptions.NoInlining)] public void MakeInvulerable(bool value) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Revive(bool a, float b = 1f) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHpToMaxHp() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private bool OnScreen() => default;
}
public partial class InstantEnemySpawn : MonoBehaviour
{
    public Wave wave;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnWave() { }
}
public partial class LevelBorder : MonoBehaviour
{
}
public partial class LocalMatchSaveLoad : MonoBehaviour
{
    public bool disableAutomaticSaveLoading;
    private static bool currentlyLoadingMatch;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Awake() { }
}
public partial class ManualAttack : MonoBehaviour
{
    public List<TargetPriority> targetPriorities;
    public bool allowAttackWithoutTarget;
    public float Cooldown { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool FindAttackTarget(bool b) => default;
    [MethodImpl(MethodImplOptions.NoInlining)] public void TryToAttack() { }
    private float cooldown;
    private float inputBuffer;
    [MethodImpl(MethodImplOptions.NoInlining)] private void HandleAttackUpdate() { }
}
public partial class StabMA : ManualAttack
{
}
public partial class MinimapRenderer : MonoBehaviour
{
    public static MinimapRenderer instance;
    public RenderTexture renderTexture;
    public float enemyCircleRadius;
    private Matrix4x4 worldToRenderTextureMatrix;
    private Mesh navMesh;
    private Color backgroundColor;
    private Material matTerrain;
    private Material matShadows;
    private Material matAlliesBuildings;
    private Material matAlliesUnits;
    private Material matPlayer;
    private Material matEnemies;
    [MethodImpl(MethodImplOptions.NoInlining)] private void RenderMesh(Mesh mesh, Material material, RenderTexture target, float offsetX, float offsetY) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawAllies(TagManager.ETag tag, Material material) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawEnemies() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawPlayer() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void ClearMinimap() { }
}
public partial class OnDamageFeedbackHandler : MonoBehaviour
{
    public Hp target;
    [MethodImpl(MethodImplOptions.NoInlining)] private void TakeDamage() { }
}
public partial class PathfindMovement : MonoBehaviour
{
}
public partial class PathfindMovementEnemy : PathfindMovement
{
    public List<TargetPriority> targetPriorities;
    public List<Vector3> Path { get; set; }
    public Vector3 NextPathPoint { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 GetNearestGroundPosition(Vector3 position) => default;
}
public partial class PathfindMovementPlayerunit : PathfindMovement
{
    public Hp hp;
    public Vector3 HomePosition { get; set; }
    public bool HoldPosition { get; set; }
    public bool FollowingPlayer { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FollowPlayer(bool value) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SnapToNavmesh() { }
}
public partial class PerkRangeModifyer : MonoBehaviour
{
    public Equippable requiredPerk;
    public AutoAttack autoAttack;
    public float rangeMultiplyer;
}
public partial class PlayerInteraction : MonoBehaviour
{
    public static PlayerInteraction instance;
    public ManualAttack ManualAttack { get; set; }
    public ManualAttack AutoAttack { get; set; }
    public int Balance { get; set; }
    public int TrueBalance { get; set; }
    public int Networth { get; set; }
    public UnityEvent<int> onBalanceGain;
    public UnityEvent<int> onBalanceSpend;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddCoin(int amount) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SpendCoins(int amount) { }
    private int networth;
    private int balance;
    private InteractorBase focussedInteractor;
    [MethodImpl(MethodImplOptions.NoInlining)] private void FetchInteractors() { }
}
public partial class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement instance;
    public float sprintSpeed;
    public float sprintSpeedDuringDay;
    public Hp Hp { get; set; }
    public bool Moving { get; set; }
    public bool Dead { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void MoveScript(Vector2 inputVector) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void TeleportTo(Vector3 position) { }
    private Transform viewTransform;
    private bool sprinting;
    private bool canAlwaysSprintEquipped;
}
public partial class PlayerUpgradeManager : MonoBehaviour
{
    public static PlayerUpgradeManager instance;
    public float PlayerDamageMultiplyer;
}
public partial class ProductionBar : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateVisual(float value) { }
    private GameObject canvasParent;
}
public partial class SaveLoadEntity : MonoBehaviour
{
    public string GUID { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteSave() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteBeforeMainLoadPass() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteLoad() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ExecuteAfterMainLoadPass() { }
    private string guid;
}
public partial class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;
    private int currentScore;
}
public partial class ScreenMarker : MonoBehaviour
{
    public int Number;
    public bool Elite;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show(bool _show) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnEnable() { }
}
public partial class SelectUnitUI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(bool visible, object secondArgNullAtCallSite, float selectProgress) { }
}
public partial class Spawn
{
    public GameObject enemyPrefab;
    public Transform spawnLine;
    public int count;
    public int goldCoins;
    public float waitBeforeNextSpawn;
    public bool Finished { get; set; }
    public int SpawnedUnits { get; set; }
    public Spawn(GameObject enemyPrefab, Transform spawnLine, int count, float interval) { }
    public Spawn(GameObject enemyPrefab, Transform spawnLine, int count, float interval, int goldCoins, float delay, bool elite) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Reset(bool value) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Update(float deltaTime) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AdjustEnemyParametersAfterSpawn(GameObject enemy) { }
    private bool tauntTheTurtle;
    private bool tauntTheTiger;
    private bool prayToWarGods;
}
public partial class SplashDamageArea : MonoBehaviour
{
    public LayerMask layerMaskRecieveDamage;
    public int shape;
    public float sphereRadius;
    public Vector3 boxSize;
}
public partial class SuspendPlayerCollisionUntilNoOverlap : MonoBehaviour
{
    private List<Collider> targetColliders;
}
public partial class TagManager : MonoBehaviour
{
    public static TagManager instance;
    public List<TaggedObject> EnemyUnits;
    public List<BuildingInteractor> playerBuildingInteractors;
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindAllTaggedObjectsWithTag(List<TaggedObject> list, TagManager.ETag tag) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public float MeasureDistanceToTaggedObject(TaggedObject taggedObject, Vector3 position) => default;
    public enum ETag { Aerial, Enemy, Flying, Friendly, Group1Unit, Group2Unit, Group3Unit, Player, STATIC_UNIT, Slow, ally, behindWall, building, damagedByPlayer, damagedByTowers, defensiveBuilding, heavy, siege, tower, wounded }
}
public partial class TaggedObject : MonoBehaviour
{
    public List<TagManager.ETag> Tags { get; set; }
    public Hp Hp { get; set; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    public Collider colliderForBigOjectsToMeasureDistance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddUnitGroupTag(TagManager.ETag tag) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddTag(TagManager.ETag tag) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Contains(TagManager.ETag tag) => default;
}
public partial class TargetPriority
{
    public List<TagManager.ETag> mustHaveTags;
    public List<TagManager.ETag> mayNotHaveTags;
    public float range;
    public float minRange;
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindClosestTaggedObjects(Vector3 position, TaggedObject[] result) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindRandomObjectsInRange(Vector3 position, TaggedObject[] result) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindHighestMaxHealthObjectsInRange(Vector3 position, TaggedObject[] result) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindLowestHealthObjectsInRange(Vector3 position, TaggedObject[] result, bool b) { }
}
public partial class UnitProductionSelector : MonoBehaviour
{
    public static List<UnitProductionSelector> allUnitProductionSelectors;
    private SelectUnitUI mySelectUnitUI;
    private float currentSelectProgress;
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnEnable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnDisable() { }
}
public partial class UnitRespawnerForBuildings : MonoBehaviour
{
    public Hp hp;
    public ProductionBar productionBar;
    public List<Hp> units;
    private bool night;
    private bool gladiatorSchool;
    private bool godOfDeathActive;
    private float currentExperienceMulti;
    private float[] currentlyAppliedExperienceBoosts;
}
public partial class Wave
{
    public List<Spawn> spawns;
    public string warningText;
    public float difficultyMulti;
    public Wave() { }
    public Wave(Spawn spawn) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public WaveInfoPlaceholder GetWaveInfo() => default;
}
public partial class Weapon : ScriptableObject
{
    public List<DamageRulePlaceholder> directDamage;
    public List<DamageRulePlaceholder> splashDamage;
    public float projectileSpeed;
    public object blacksmithEffect;
    public GameObject fxSpawnOnAttacker;
    public GameObject projectileVisuals;
    [MethodImpl(MethodImplOptions.NoInlining)] public void DealDamage(Hp _target, TaggedObject _attacker, float _finalDamageMultiplyer) { }
    private GameObject lastSpawnedFX;
}
public partial class IronCastleEnemySpawning : MonoBehaviour
{
}
public partial class EliteTowers : MonoBehaviour
{
}
public partial class BlacksmithUpgrades : MonoBehaviour
{
    public static BlacksmithUpgrades instance;
    public float meleeDamage;
    public float rangedDamage;
    public float meleeResistance;
    public float rangedResistance;
}
public partial class WaveInfoPlaceholder
{
    public List<WaveEnemyPlaceholder> enemies;
    public int goldReward;
}
public partial class WaveEnemyPlaceholder
{
    public int enemyCount;
    public bool eliteEnemy;
}
public partial class DamageRulePlaceholder
{
    public List<TagManager.ETag> requiredTags;
    public float damageAdded;
    public float damageMultiplyer;
}
