// Stand-in for the host game's day and night (the cycle, the enemy spawner, its waves and spawns, the spawn
// markers) and the match's end screen: a plain stand-in with the game's plain wave rules, not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pathfinding;
using UnityEngine;

/// <summary>
/// Day until the player starts the night; the night starts the next wave and ends, with the morning, once
/// spawning is done and no enemy is left.
/// </summary>
public partial class DayNightCycle : MonoBehaviour
{
    public static DayNightCycle Instance;
    private List<DayNightCycle.IDaytimeSensitive> daytimeSensitiveObjects = new();
    private float sunrise;
    public DayNightCycle.Timestate CurrentTimestate { get; private set; }
    public bool AfterSunrise { get; private set; } = true;

    void Awake() => Instance = this;

    // Everything of the scene that reacts to dusk and dawn, clones included (they exist by the first frame).
    void Start() => daytimeSensitiveObjects.AddRange(FindObjectsOfType<MonoBehaviour>(true)
        .Where(b => b.gameObject.scene == gameObject.scene).OfType<IDaytimeSensitive>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchToNight()
    {
        EnemySpawner spawner = EnemySpawner.instance;
        if (CurrentTimestate == Timestate.Night || spawner.Wavenumber + 1 >= spawner.WaveCount) return;
        CurrentTimestate = Timestate.Night;
        AfterSunrise = false;
        Notify(o => o.OnDusk());
        spawner.StartSpawning();
    }

    void Update()
    {
        if (CurrentTimestate == Timestate.Day)
        {
            if (!AfterSunrise && Time.time >= sunrise) AfterSunrise = true;
            return;
        }
        EnemySpawner spawner = EnemySpawner.instance;
        if (spawner.SpawningInProgress || spawner.NumberOfEnemiesOnTheMap > 0) return;
        CurrentTimestate = Timestate.Day;
        sunrise = Time.time + 2f;
        Notify(o => o.OnDawn());
    }

    void Notify(Action<IDaytimeSensitive> call)
    {
        foreach (IDaytimeSensitive item in daytimeSensitiveObjects.ToArray())
            if (item is UnityEngine.Object o && o) call(item);
    }

    public interface IDaytimeSensitive
    {
        void OnDusk();
        void OnDawn();
    }

    public enum Timestate { Day, Night }
}

/// <summary>
/// Runs the waves: a night spawns the next wave's spawns over time; the morning pays the wave's gold and
/// marks where the next wave comes from. Starting gold is given unless a match is being loaded.
/// </summary>
public partial class EnemySpawner : MonoBehaviour, DayNightCycle.IDaytimeSensitive, SaveLoadEntity.IData
{
    public static EnemySpawner instance;
    public static int totalEnemiesSpawnedThisWave;
    public List<Wave> waves;
    public int goldBalanceAtStart;
    public NNConstraint groundConstraint;
    public NNConstraint groundConstraintLarge;
    public NNConstraint flyingConstraint;
    private int wavenumber = -1;
    [SerializeField] private List<ScreenMarker> screenMarkersEnemySpawns;

    public int Wavenumber => wavenumber;
    public int WaveCount => waves.Count;
    public int NumberOfEnemiesOnTheMap => TagManager.instance
        ? TagManager.instance.EnemyUnits.Count(e => e && e.isActiveAndEnabled && (!e.Hp || e.Hp.HpValue > 0f)) : 0;
    public bool SpawningInProgress { get; private set; }

    void Awake()
    {
        instance = this;
        groundConstraint = new NNConstraint { graphMask = GraphMask.FromGraphName("Enemy Units S") };
        groundConstraintLarge = new NNConstraint { graphMask = GraphMask.FromGraphName("Enemy Units L") };
        flyingConstraint = new NNConstraint { graphMask = GraphMask.FromGraphName("Air") };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!LocalMatchSaveLoad.Loading) PlayerInteraction.instance.AddCoin(goldBalanceAtStart);
        PlaceMarkersForNextWave();
    }

    void Update()
    {
        if (!SpawningInProgress) return;
        bool done = true;
        foreach (Spawn spawn in waves[wavenumber].spawns)
        {
            spawn.Update(Time.deltaTime);
            done &= spawn.Finished;
        }
        SpawningInProgress = !done;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSpawning()
    {
        if (wavenumber + 1 >= waves.Count) return;
        wavenumber++;
        totalEnemiesSpawnedThisWave = 0;
        foreach (Spawn spawn in waves[wavenumber].spawns) spawn.Reset(true);
        SpawningInProgress = true;
        foreach (ScreenMarker marker in screenMarkersEnemySpawns) if (marker) marker.Show(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopSpawnAfterWaveAndReset()
    {
        SpawningInProgress = false;
        if (wavenumber >= 0 && wavenumber < waves.Count) foreach (Spawn spawn in waves[wavenumber].spawns) spawn.Reset(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Refresh() => PlaceMarkersForNextWave();

    /// <summary>One marker per spawn line (and elite or not) of the next wave, at the line's middle, numbering its enemies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceMarkersForNextWave()
    {
        var groups = wavenumber + 1 < waves.Count
            ? waves[wavenumber + 1].spawns.Where(s => s.spawnLine).GroupBy(s => (s.spawnLine, s.Elite)).ToList()
            : new();
        for (int i = 0; i < groups.Count; i++)
        {
            if (i == screenMarkersEnemySpawns.Count)
            {
                var marker = new GameObject("Enemy spawn marker");
                marker.transform.SetParent(transform, false);
                screenMarkersEnemySpawns.Add(marker.AddComponent<ScreenMarker>());
            }
            ScreenMarker item = screenMarkersEnemySpawns[i];
            Transform line = groups[i].Key.spawnLine;
            item.transform.position = line.childCount == 0 ? line.position
                : (line.GetChild(0).position + line.GetChild(line.childCount - 1).position) * 0.5f;
            item.Number = groups[i].Sum(s => s.count);
            item.Elite = groups[i].Key.Elite;
            item.gameObject.SetActive(true);
            item.Show(true);
        }
        foreach (ScreenMarker extra in screenMarkersEnemySpawns.Skip(groups.Count)) Destroy(extra.gameObject);
        screenMarkersEnemySpawns.RemoveRange(groups.Count, screenMarkersEnemySpawns.Count - groups.Count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStartOfTheDay()
    {
        if (wavenumber < 0 || wavenumber >= waves.Count) return;
        PlayerInteraction.instance.AddCoin(waves[wavenumber].spawns.Sum(s => s.goldCoins));
        if (wavenumber < waves.Count - 1) PlaceMarkersForNextWave();
        else if (FindObjectOfType<EndscreenRetryHelper>() is EndscreenRetryHelper end) end.Victory();
    }

    void DayNightCycle.IDaytimeSensitive.OnDawn() => OnStartOfTheDay();
    void DayNightCycle.IDaytimeSensitive.OnDusk() { }
    void SaveLoadEntity.IData.Save(SaveLoadEntity entity) => entity.Write("wavenumber", wavenumber);
    void SaveLoadEntity.IData.Load(SaveLoadEntity entity) => entity.Read("wavenumber", ref wavenumber);
}

/// <summary>Releases count clones of its enemy along its spawn line: the first after the delay, then one each interval.</summary>
[Serializable]
public partial class Spawn
{
    public GameObject enemyPrefab;
    public Transform spawnLine;
    public int count;
    public int goldCoins;
    public float waitBeforeNextSpawn;
    [SerializeField] private float interval;
    [SerializeField] private float delay;
    [SerializeField] private bool elite;
    [SerializeField] private bool tauntTheTurtle;
    [SerializeField] private bool tauntTheTiger;
    [SerializeField] private bool prayToWarGods;
    static readonly System.Random random = new(417);

    public bool Finished { get; private set; }
    public int SpawnedUnits { get; private set; }
    internal bool Elite => elite;

    public Spawn(GameObject enemyPrefab, Transform spawnLine, int count, float interval) : this(enemyPrefab, spawnLine, count, interval, 0, 0f, false) { }

    public Spawn(GameObject enemyPrefab, Transform spawnLine, int count, float interval, int goldCoins, float delay, bool elite)
    {
        this.enemyPrefab = enemyPrefab;
        this.spawnLine = spawnLine;
        this.count = count;
        this.interval = interval;
        this.goldCoins = goldCoins;
        this.delay = delay;
        this.elite = elite;
        Reset(true);
    }

    // With value the first unit waits the spawn's delay again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Reset(bool value)
    {
        SpawnedUnits = 0;
        Finished = count <= 0;
        waitBeforeNextSpawn = value ? delay : 0f;
    }

    /// <summary>Releases at most one unit a call; the clone is awake and tagged before this returns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float deltaTime)
    {
        if (Finished) return;
        waitBeforeNextSpawn -= deltaTime;
        if (waitBeforeNextSpawn > 0f) return;
        Vector3 a = spawnLine.childCount > 0 ? spawnLine.GetChild(0).position : spawnLine.position;
        Vector3 b = spawnLine.childCount > 0 ? spawnLine.GetChild(spawnLine.childCount - 1).position : a;
        GameObject enemy = UnityEngine.Object.Instantiate(enemyPrefab, Vector3.Lerp(a, b, (float)random.NextDouble()), spawnLine.rotation);
        if (enemy.GetComponent<Hp>() is Hp health) health.origin = this;
        AdjustEnemyParametersAfterSpawn(enemy);
        EnemySpawner.totalEnemiesSpawnedThisWave++;
        SpawnedUnits++;
        waitBeforeNextSpawn += interval;
        Finished = SpawnedUnits >= count;
    }

    // An elite has four times the health and deals three times the damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AdjustEnemyParametersAfterSpawn(GameObject enemy)
    {
        if (!elite || enemy.GetComponent<Hp>() is not Hp health) return;
        health.Elite = true;
        health.ScaleHp(4f);
        foreach (AutoAttack attack in enemy.GetComponentsInChildren<AutoAttack>(true)) attack.DamageMultiplyer *= 3f;
    }
}

[Serializable]
public partial class Wave
{
    public List<Spawn> spawns = new();
    public string warningText;
    public float difficultyMulti = 1f;
    public Wave() { }
    public Wave(Spawn spawn) { spawns.Add(spawn); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public WaveInfoPlaceholder GetWaveInfo() => new WaveInfoPlaceholder
    {
        enemies = spawns.Select(s => new WaveEnemyPlaceholder { enemyCount = s.count, eliteEnemy = s.Elite }).ToList(),
        goldReward = spawns.Sum(s => s.goldCoins)
    };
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

/// <summary>Spawns its whole wave at once (a summoner's brood).</summary>
public partial class InstantEnemySpawn : MonoBehaviour
{
    public Wave wave;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWave()
    {
        foreach (Spawn spawn in wave.spawns)
        {
            spawn.Reset(false);
            while (!spawn.Finished) spawn.Update(Mathf.Max(0f, spawn.waitBeforeNextSpawn));
        }
    }
}

public partial class IronCastleEnemySpawning : MonoBehaviour
{
}

public partial class EternalTrialEnemySet : ScriptableObject
{
    public List<EternalTrialEnemy> enemies;
}

[Serializable]
public partial class EternalTrialEnemy
{
    public GameObject enemyPrefab;
    public EternalTrialEnemy.EGroup group;
    public enum EGroup { Ground, Air }
}

/// <summary>An on-screen marker pointing at something off screen (a coming wave's spawn, an enemy).</summary>
public partial class ScreenMarker : MonoBehaviour
{
    public int Number;
    public bool Elite;
    private bool shown;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Show(bool _show) => shown = _show;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] private void OnEnable() { }
}

/// <summary>
/// The match's end screen: shown when the castle falls or the last night is won, with Retry Day (reload the
/// match from its last morning) and New Game (pick a loadout, then start over).
/// </summary>
public partial class EndscreenRetryHelper : MonoBehaviour
{
    [SerializeField] private UIFrame endFrame;
    private bool ended;

    internal void Setup(UIFrame frame) => endFrame = frame;

    // The match is lost once the castle is down, or an enemy stands at the keep while it is not built.
    void Update()
    {
        if (ended || !CastleCenter.instance) return;
        BuildSlot keep = CastleCenter.instance.GetComponent<BuildSlot>();
        Hp castle = keep.BuildingParent.GetComponent<Hp>();
        bool breached = keep.Level == 0 && TagManager.instance && TagManager.instance.EnemyUnits
            .Any(e => e && e.isActiveAndEnabled && Vector3.Distance(e.transform.position, CastleCenter.CastleCenterPosition) < 3f);
        if (breached || (keep.Level > 0 && castle && castle.KnockedOut)) Show("Defeat");
    }

    internal void Victory()
    {
        MatchSaveLoadHandler.MarkRunCompleteAndSave();
        if (FindObjectOfType<EndOfMatchScoreUIHelper>() is EndOfMatchScoreUIHelper score) score.Show(EnemySpawner.instance.WaveCount * 10);
        Show("Victory");
    }

    void Show(string title)
    {
        ended = true;
        endFrame.name = title;
        UIFrameManager.instance.ChangeActiveFrame(endFrame);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void FreshStart() => UIFrameManager.OpenInMapPerkSelect();
    [MethodImpl(MethodImplOptions.NoInlining)] public void RestartLastDay() => SceneTransitionManager.instance.RestartCurrentLevel();
}

public partial class EndOfMatchScoreUIHelper : MonoBehaviour
{
    private int experience;
    internal void Show(int xp) => FillUpXPBar(xp);
    [MethodImpl(MethodImplOptions.NoInlining)] private void FillUpXPBar(int xp) => experience += xp;
}
