// Stand-in for the host game's map-wide parts (the hero and its treasury, troop command, camera, minimap,
// GPU instancing, colours and lights, score): a plain stand-in, not the real game. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The hero walks where the player sends it, unless the game holds the player frozen.</summary>
public partial class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement instance;
    public float sprintSpeed = 9f;
    public float sprintSpeedDuringDay = 12f;
    [SerializeField] private float speed = 6f;
    [SerializeField] private Transform viewTransform;
    private bool sprinting;
    private bool canAlwaysSprintEquipped;
    private Vector3? walkTarget;

    public Hp Hp => GetComponent<Hp>();
    public bool Moving { get; private set; }
    public bool Dead => Hp && Hp.KnockedOut;

    void Awake()
    {
        instance = this;
        if (!viewTransform) viewTransform = transform;
    }

    internal void WalkTo(Vector3 position) => walkTarget = position;

    void Update()
    {
        Vector2 input = Vector2.zero;
        if (walkTarget is Vector3 target)
        {
            var away = new Vector3(target.x - transform.position.x, 0f, target.z - transform.position.z);
            if (away.magnitude < 0.3f) walkTarget = null;
            else input = new Vector2(Vector3.Dot(away.normalized, Flat(viewTransform.forward)), Vector3.Dot(away.normalized, Flat(viewTransform.right)));
        }
        MoveScript(input);
    }

    // The input is relative to the view: x forward, y to the right.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveScript(Vector2 inputVector)
    {
        Moving = inputVector.magnitude > 0.01f && !Dead && !(LocalGamestate.Instance && LocalGamestate.Instance.PlayerFrozen);
        if (!Moving) return;
        bool day = !DayNightCycle.Instance || DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day;
        float pace = sprinting || canAlwaysSprintEquipped ? (day ? sprintSpeedDuringDay : sprintSpeed) : speed;
        transform.position += (Flat(viewTransform.forward) * inputVector.x + Flat(viewTransform.right) * inputVector.y) * (pace * Time.deltaTime);
    }

    static Vector3 Flat(Vector3 direction) => new Vector3(direction.x, 0f, direction.z).normalized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportTo(Vector3 position)
    {
        transform.position = position;
        walkTarget = null;
    }
}

/// <summary>The treasury, the building site the hero stands at (focused), and the hero's passive attack, asked for each frame.</summary>
public partial class PlayerInteraction : MonoBehaviour, SaveLoadEntity.IData
{
    public static PlayerInteraction instance;
    public UnityEvent<int> onBalanceGain;
    public UnityEvent<int> onBalanceSpend;
    private int networth;
    private int balance;
    private InteractorBase focussedInteractor;

    public ManualAttack ManualAttack => GetComponent<ManualAttack>();
    public ManualAttack AutoAttack => GetComponents<ManualAttack>().Skip(1).FirstOrDefault();
    public int Balance => balance;
    public int TrueBalance => balance;
    public int Networth => networth;

    void Awake() => instance = this;
    void Update() { FetchInteractors(); if (AutoAttack) AutoAttack.TryToAttack(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCoin(int amount)
    {
        balance += amount;
        networth += amount;
        onBalanceGain.Invoke(amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpendCoins(int amount)
    {
        balance -= amount;
        onBalanceSpend.Invoke(amount);
    }

    // The nearest site within reach is focused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FetchInteractors()
    {
        Vector3 here = transform.position;
        BuildingInteractor nearest = TagManager.instance ? TagManager.instance.playerBuildingInteractors
            .Where(i => i && i.gameObject.activeInHierarchy)
            .Select(i => (i, d: new Vector2(i.transform.position.x - here.x, i.transform.position.z - here.z).magnitude))
            .Where(p => p.d < 4f).OrderBy(p => p.d).Select(p => p.i).FirstOrDefault() : null;
        if (nearest == focussedInteractor) return;
        if (focussedInteractor is BuildingInteractor old && old) old.Unfocus(this);
        focussedInteractor = nearest;
        if (nearest) nearest.Focus(this);
    }

    void SaveLoadEntity.IData.Save(SaveLoadEntity entity)
    {
        entity.Write("balance", balance);
        entity.Write("networth", networth);
    }

    void SaveLoadEntity.IData.Load(SaveLoadEntity entity)
    {
        entity.Read("balance", ref balance);
        entity.Read("networth", ref networth);
    }
}

public partial class CameraRig : MonoBehaviour
{
    public Transform overrideCameraTarget;
    public float overrideZoom;
}

/// <summary>The troops following the hero.</summary>
public partial class CommandUnits : MonoBehaviour
{
    public static CommandUnits instance;
    public string graphNameOfPlayerUnits = "Player Units S";
    public bool commanding;
    public List<TaggedObject> PlayerUnitsCommanding { get; } = new();

    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnitAdd(TaggedObject unit, bool b)
    {
        if (!unit || PlayerUnitsCommanding.Contains(unit)) return;
        PlayerUnitsCommanding.Add(unit);
        if (unit.GetComponent<PathfindMovementPlayerunit>() is PathfindMovementPlayerunit movement) movement.FollowPlayer(true);
        commanding = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUnitRemove(TaggedObject unit)
    {
        PlayerUnitsCommanding.Remove(unit);
        if (unit && unit.GetComponent<PathfindMovementPlayerunit>() is PathfindMovementPlayerunit movement) movement.FollowPlayer(false);
        commanding = PlayerUnitsCommanding.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => PlayerUnitsCommanding.RemoveAll(unit => !unit || !unit.gameObject.activeInHierarchy);
}

public partial class ControlGroupUIHelper : MonoBehaviour
{
    public static ControlGroupUIHelper instance;
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void RefreshGroupFlags() { }
}

public partial class ChoiceManager : MonoBehaviour
{
    public static ChoiceManager instance;
    public bool ChoiceCoroutineWaiting => false;
    void Awake() => instance = this;
}

/// <summary>The map's shared materials.</summary>
public partial class ColorAndLightManager : MonoBehaviour
{
    public static ColorAndLightManager Instance;
    [SerializeField] private Material roadMaterial;
    [SerializeField] private Material groundHigh;
    [SerializeField] private Material treeMaterial;
    [SerializeField] private Material groundPatches;
    [SerializeField] private Material earthMaterial;

    void Awake()
    {
        Instance = this;
        Material Make(string name) => new(Shader.Find("Thronefall/Toon")) { name = name };
        roadMaterial ??= Make("Road");
        groundHigh ??= Make("Ground High");
        treeMaterial ??= Make("Tree");
        groundPatches ??= Make("Ground Patches");
        earthMaterial ??= Make("Earth");
    }
}

/// <summary>Draws the minimap each frame: terrain, allies, enemies, the player (no renderer: draws nothing).</summary>
public partial class MinimapRenderer : MonoBehaviour
{
    public static MinimapRenderer instance;
    public RenderTexture renderTexture;
    public float enemyCircleRadius = 3f;
    [SerializeField] private Matrix4x4 worldToRenderTextureMatrix;
    [SerializeField] private Mesh navMesh;
    [SerializeField] private Color backgroundColor;
    [SerializeField] private Material matTerrain;
    [SerializeField] private Material matShadows;
    [SerializeField] private Material matAlliesBuildings;
    [SerializeField] private Material matAlliesUnits;
    [SerializeField] private Material matPlayer;
    [SerializeField] private Material matEnemies;

    void Awake() => instance = this;

    internal void Setup(Mesh terrain, Matrix4x4 worldToPixels)
    {
        navMesh = terrain;
        worldToRenderTextureMatrix = worldToPixels;
        renderTexture = new RenderTexture(new RenderTextureDescriptor { width = 256, height = 256 }) { name = "Minimap" };
        Material Make(string name) => new(Shader.Find("Unlit/Color")) { name = "Minimap " + name };
        matTerrain = Make("terrain");
        matShadows = Make("shadows");
        matAlliesBuildings = Make("buildings");
        matAlliesUnits = Make("units");
        matPlayer = Make("player");
        matEnemies = Make("enemies");
    }

    void Update()
    {
        if (!navMesh || !renderTexture) return;
        ClearMinimap();
        RenderMesh(navMesh, matShadows, renderTexture, 2f, 2f);
        RenderMesh(navMesh, matTerrain, renderTexture, 0f, 0f);
        DrawAllies(TagManager.ETag.Friendly, matAlliesBuildings);
        DrawAllies(TagManager.ETag.Aerial, matAlliesUnits);
        DrawEnemies();
        DrawPlayer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] private void RenderMesh(Mesh mesh, Material material, RenderTexture target, float offsetX, float offsetY) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawAllies(TagManager.ETag tag, Material material) { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawEnemies() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void DrawPlayer() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void ClearMinimap() { }
}

/// <summary>Batches the instanced objects by mesh and material and draws them each frame (no renderer: draws nothing).</summary>
public partial class GPUInstancingManager : MonoBehaviour
{
    public static GPUInstancingManager Instance;
    private Dictionary<object, GPUInstancingManager.TransformMatrixPair> matMeshPairToRenderersDictionary = new();

    void Awake() => Instance = this;

    internal void Register(Mesh mesh, Material material, Transform item, bool add)
    {
        if (!matMeshPairToRenderersDictionary.TryGetValue((mesh, material), out TransformMatrixPair pair))
            matMeshPairToRenderersDictionary[(mesh, material)] = pair = new TransformMatrixPair();
        pair.Register(item, add);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (TransformMatrixPair pair in matMeshPairToRenderersDictionary.Values) pair.Register(null, false);
    }

    public partial class TransformMatrixPair
    {
        private List<Transform> transforms = new();
        internal void Register(Transform item, bool add)
        {
            transforms.RemoveAll(t => !t || t == item);
            if (add) transforms.Add(item);
        }
    }
}

public partial class GPUInstanced : MonoBehaviour
{
    [SerializeField] private Mesh mesh;
    [SerializeField] private Material mat;

    internal void Setup(Mesh mesh, Material material)
    {
        this.mesh = mesh;
        mat = material;
    }

    void Start() => OnMeshOrMaterialUpdate(mesh, mat);
    void OnEnable() { if (GPUInstancingManager.Instance) GPUInstancingManager.Instance.Register(mesh, mat, transform, true); }
    void OnDisable() { if (GPUInstancingManager.Instance) GPUInstancingManager.Instance.Register(mesh, mat, transform, false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMeshOrMaterialUpdate(Mesh newMesh, Material newMat)
    {
        OnDisable();
        mesh = newMesh;
        mat = newMat;
        if (isActiveAndEnabled) OnEnable();
    }
}

public partial class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;
    private int currentScore;
    void Awake() => Instance = this;
}

public partial class LevelBorder : MonoBehaviour
{
}
