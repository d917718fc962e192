// Stand-in for the host game's units and combat (tags and targeting, health, automatic and manual attacks,
// weapons, unit movement): a plain stand-in with as much combat as the plug-in's calls need, not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Pathfinding;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Knows every enabled tagged object of the scene.</summary>
public partial class TagManager : MonoBehaviour
{
    public static TagManager instance;
    public List<TaggedObject> EnemyUnits;
    public List<BuildingInteractor> playerBuildingInteractors;
    internal readonly List<TaggedObject> tagged = new();

    void Awake() => instance = this;

    internal void Add(TaggedObject item)
    {
        if (!tagged.Contains(item)) tagged.Add(item);
        if (item.Contains(ETag.Enemy) && !EnemyUnits.Contains(item)) EnemyUnits.Add(item);
    }

    internal void Remove(TaggedObject item)
    {
        tagged.Remove(item);
        EnemyUnits.Remove(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindAllTaggedObjectsWithTag(List<TaggedObject> list, TagManager.ETag tag)
    {
        list.Clear();
        list.AddRange(tagged.Where(t => t && t.Contains(tag)));
    }

    // Big objects are measured to their collider's box rather than their centre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float MeasureDistanceToTaggedObject(TaggedObject taggedObject, Vector3 position)
    {
        Collider big = taggedObject.colliderForBigOjectsToMeasureDistance;
        if (!big) return Vector3.Distance(taggedObject.transform.position, position);
        Bounds box = big.bounds;
        Vector3 min = box.min, max = box.max;
        var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
        return Vector3.Distance(closest, position);
    }

    public enum ETag { Aerial, Enemy, Flying, Friendly, Group1Unit, Group2Unit, Group3Unit, Player, STATIC_UNIT, Slow, ally, behindWall, building, damagedByPlayer, damagedByTowers, defensiveBuilding, heavy, siege, tower, wounded }
}

public partial class TaggedObject : MonoBehaviour
{
    [SerializeField] private List<TagManager.ETag> tags;
    public Collider colliderForBigOjectsToMeasureDistance;
    public List<TagManager.ETag> Tags => tags;
    public Hp Hp => GetComponent<Hp>();

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { if (TagManager.instance) TagManager.instance.Add(this); }
    void OnDisable() { if (TagManager.instance) TagManager.instance.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUnitGroupTag(TagManager.ETag tag)
    {
        tags.RemoveAll(t => t is TagManager.ETag.Group1Unit or TagManager.ETag.Group2Unit or TagManager.ETag.Group3Unit);
        tags.Add(tag);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void AddTag(TagManager.ETag tag) { if (!tags.Contains(tag)) tags.Add(tag); }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool Contains(TagManager.ETag tag) => tags.Contains(tag);
}

/// <summary>Which tagged objects an attack may pick: all required tags, none of the excluded ones, within range.</summary>
[Serializable]
public partial class TargetPriority
{
    public List<TagManager.ETag> mustHaveTags = new();
    public List<TagManager.ETag> mayNotHaveTags = new();
    public float range;
    public float minRange;
    static readonly System.Random random = new(417);

    IEnumerable<TaggedObject> InRange(Vector3 position)
    {
        if (!TagManager.instance) return Enumerable.Empty<TaggedObject>();
        return TagManager.instance.tagged.Where(t => t && t.isActiveAndEnabled && mustHaveTags.All(t.Contains) && !mayNotHaveTags.Any(t.Contains)
            && (!t.Hp || (t.Hp.HpValue > 0f && !t.Hp.KnockedOut))
            && TagManager.instance.MeasureDistanceToTaggedObject(t, position) is float d && d >= minRange && d <= range);
    }

    static void Fill(TaggedObject[] result, IEnumerable<TaggedObject> found)
    {
        Array.Clear(result, 0, result.Length);
        int i = 0;
        foreach (TaggedObject item in found) { if (i == result.Length) break; result[i++] = item; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindClosestTaggedObjects(Vector3 position, TaggedObject[] result) =>
        Fill(result, InRange(position).OrderBy(t => TagManager.instance.MeasureDistanceToTaggedObject(t, position)));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindRandomObjectsInRange(Vector3 position, TaggedObject[] result) => Fill(result, InRange(position).OrderBy(_ => random.Next()));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHighestMaxHealthObjectsInRange(Vector3 position, TaggedObject[] result) => Fill(result, InRange(position).OrderByDescending(t => t.Hp ? t.Hp.maxHp : 0f));
    // With b only damaged objects count (healing up to full).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindLowestHealthObjectsInRange(Vector3 position, TaggedObject[] result, bool b) =>
        Fill(result, InRange(position).Where(t => !b || (t.Hp && t.Hp.HpPercentage < 1f)).OrderBy(t => t.Hp ? t.Hp.HpValue : 0f));
}

/// <summary>Health: at zero an enemy dies (and is removed); anything else is knocked out until revived.</summary>
public partial class Hp : MonoBehaviour
{
    public float maxHp = 100f;
    public GameObject enemyToSpawnOnDeath;
    public UnityEvent OnKillOrKnockout;
    [SerializeField] private float hp;
    private bool invulnerable;
    private bool deathInView;
    internal Spawn origin;

    public float DamageMultiplyer { get; set; } = 1f;
    public float HpPercentage { get => maxHp > 0f ? hp / maxHp : 0f; set => hp = value * maxHp; }
    public bool Elite { get; internal set; }
    public float HpValue => hp;
    public bool KnockedOut { get; private set; }
    public TaggedObject TaggedObj => GetComponent<TaggedObject>();

    // Health goes with a tagged object (the game requires one beside it).
    void Awake()
    {
        hp = maxHp;
        if (!GetComponent<TaggedObject>()) gameObject.AddComponent<TaggedObject>();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() => hp = Mathf.Min(hp, maxHp);

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHpTo(float value) => hp = value;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScaleHp(float factor)
    {
        maxHp *= factor;
        hp *= factor;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetHpToMaxHp() => hp = maxHp;
    [MethodImpl(MethodImplOptions.NoInlining)] public void MakeInvulerable(bool value) => invulnerable = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool a, float b = 1f)
    {
        KnockedOut = false;
        hp = maxHp * b;
    }

    /// <summary>True when this damage brought it down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeDamage(float _amount, TaggedObject _damageComingFrom = null, bool _causedByPlayer = false, bool _invokeFeedbackEvents = true)
    {
        if (invulnerable || KnockedOut || hp <= 0f) return false;
        hp -= _amount;
        if (hp > 0f) return false;
        hp = 0f;
        if (TaggedObj && TaggedObj.Contains(TagManager.ETag.Enemy)) Die();
        else
        {
            KnockedOut = true;
            OnKillOrKnockout.Invoke();
        }
        return true;
    }

    void Die()
    {
        OnKillOrKnockout.Invoke();
        // The death effect plays only in view; nothing is drawn in the stand-in.
        deathInView = OnScreen();
        if (enemyToSpawnOnDeath)
        {
            GameObject child = Instantiate(enemyToSpawnOnDeath, transform.position, transform.rotation);
            (origin ?? new Spawn(enemyToSpawnOnDeath, transform, 1, 0f)).AdjustEnemyParametersAfterSpawn(child);
        }
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    // No camera in the stand-in: every death is in view.
    [MethodImpl(MethodImplOptions.NoInlining)] private bool OnScreen() => true;
}

[Serializable]
public partial class DamageRulePlaceholder
{
    public List<TagManager.ETag> requiredTags = new();
    public float damageAdded;
    public float damageMultiplyer = 1f;
}

/// <summary>Deals its rules' damage (those whose tags the target has) times the final multiplier.</summary>
public partial class Weapon : ScriptableObject
{
    public List<DamageRulePlaceholder> directDamage = new();
    public List<DamageRulePlaceholder> splashDamage = new();
    public float projectileSpeed;
    public object blacksmithEffect;
    public GameObject fxSpawnOnAttacker;
    public GameObject projectileVisuals;
    private GameObject lastSpawnedFX;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealDamage(Hp _target, TaggedObject _attacker, float _finalDamageMultiplyer)
    {
        if (!_target) return;
        TaggedObject target = _target.TaggedObj;
        float damage = 0f, factor = 1f;
        foreach (DamageRulePlaceholder rule in directDamage)
            if (rule.requiredTags.All(t => target && target.Contains(t)))
            {
                damage += rule.damageAdded;
                factor *= rule.damageMultiplyer;
            }
        _target.TakeDamage(damage * factor * _finalDamageMultiplyer, _attacker, _attacker && _attacker.Contains(TagManager.ETag.Player));
    }
}

/// <summary>Attacks on its cooldown whatever its priorities find first, in priority order.</summary>
public partial class AutoAttack : MonoBehaviour
{
    public List<TargetPriority> targetPriorities;
    public Transform optionalAttackOrigin;
    public Weapon weapon;
    public float cooldownDuration = 1f;
    public float DamageMultiplyer = 1f;
    private float wait;

    internal float Range => targetPriorities.Count == 0 ? 0f : targetPriorities.Max(p => p.range);
    protected Vector3 Origin => optionalAttackOrigin ? optionalAttackOrigin.position : transform.position;

    void Update()
    {
        wait -= Time.deltaTime;
        Hp own = GetComponentInParent<Hp>();
        if (wait > 0f || (own && own.KnockedOut)) return;
        if (Attack()) wait = cooldownDuration;
    }

    internal virtual bool Attack()
    {
        var found = new TaggedObject[1];
        foreach (TargetPriority priority in targetPriorities)
        {
            priority.FindClosestTaggedObjects(Origin, found);
            if (!found[0]) continue;
            OnAttack(found[0]);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnAttack(TaggedObject target)
    {
        if (weapon && target && target.Hp) weapon.DealDamage(target.Hp, GetComponentInParent<TaggedObject>(), DamageMultiplyer);
    }
}

/// <summary>A tower: each volley picks up to simultaneousProjectiles targets by its targeting mode and fires a shot at each.</summary>
public partial class AutoAttackTower : AutoAttack
{
    public AutoAttackTower.ETargetingMode targetingMode;
    public int simultaneousProjectiles = 1;
    public TaggedObject[] tempCollectionArray;
    private TaggedObject taggedObject;
    private List<TaggedObject> attackTargets = new();

    void Awake() => taggedObject = GetComponent<TaggedObject>();

    internal override bool Attack()
    {
        FindAutoAttackTargets();
        foreach (TaggedObject target in attackTargets.ToArray()) OnAttack(target);
        return attackTargets.Count > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindAutoAttackTargets()
    {
        attackTargets.Clear();
        if (tempCollectionArray == null || tempCollectionArray.Length < Math.Max(1, simultaneousProjectiles))
            tempCollectionArray = new TaggedObject[Math.Max(1, simultaneousProjectiles)];
        foreach (TargetPriority priority in targetPriorities)
        {
            switch (targetingMode)
            {
                case ETargetingMode.Random: priority.FindRandomObjectsInRange(Origin, tempCollectionArray); break;
                case ETargetingMode.Strongest: priority.FindHighestMaxHealthObjectsInRange(Origin, tempCollectionArray); break;
                case ETargetingMode.Weakest: priority.FindLowestHealthObjectsInRange(Origin, tempCollectionArray, false); break;
                case ETargetingMode.HealingToFull: priority.FindLowestHealthObjectsInRange(Origin, tempCollectionArray, true); break;
                default: priority.FindClosestTaggedObjects(Origin, tempCollectionArray); break;
            }
            foreach (TaggedObject target in tempCollectionArray)
            {
                if (!target) break;
                if (!attackTargets.Contains(target)) attackTargets.Add(target);
                if (attackTargets.Count >= simultaneousProjectiles) return;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAttack(TaggedObject target)
    {
        var shot = new GameObject("Tower shot").AddComponent<AimbotProjectile>();
        shot.transform.position = Origin;
        shot.Launch(weapon, target, DamageMultiplyer, taggedObject);
    }

    public enum ETargetingMode { Closest, Random, Strongest, Weakest, HealingToFull }
}

/// <summary>A tower's shot: it strikes its target as it is fired.</summary>
public partial class AimbotProjectile : MonoBehaviour
{
    private Weapon weapon;
    private TaggedObject target;
    private float multiplier;

    internal void Launch(Weapon weapon, TaggedObject target, float multiplier, TaggedObject firedBy)
    {
        this.weapon = weapon;
        this.target = target;
        this.multiplier = multiplier;
        Fire(firedBy);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Fire(TaggedObject _firedBy)
    {
        if (weapon && target && target.Hp) weapon.DealDamage(target.Hp, _firedBy, multiplier);
        Destroy(gameObject);
    }
}

/// <summary>The hero's attack: fires on the player's request once its cooldown has run out.</summary>
public partial class ManualAttack : MonoBehaviour
{
    public List<TargetPriority> targetPriorities;
    public bool allowAttackWithoutTarget;
    [SerializeField] private float damage = 10f;
    [SerializeField] private float cooldownTime = 0.8f;
    private float cooldown;
    private float inputBuffer;
    private TaggedObject target;

    public float Cooldown => cooldown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindAttackTarget(bool b)
    {
        var found = new TaggedObject[1];
        target = null;
        foreach (TargetPriority priority in targetPriorities)
        {
            priority.FindClosestTaggedObjects(transform.position, found);
            if (found[0]) { target = found[0]; break; }
        }
        return target;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void TryToAttack() => inputBuffer = 0.2f;

    void Update() => HandleAttackUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleAttackUpdate()
    {
        cooldown -= Time.deltaTime;
        inputBuffer -= Time.deltaTime;
        if (cooldown > 0f || inputBuffer <= 0f) return;
        inputBuffer = 0f;
        if (!FindAttackTarget(false) && !allowAttackWithoutTarget) return;
        if (target && target.Hp) target.Hp.TakeDamage(damage, GetComponent<TaggedObject>(), true);
        cooldown = cooldownTime;
    }
}

public partial class StabMA : ManualAttack
{
}

public partial class PathfindMovement : MonoBehaviour
{
    [SerializeField] private float speed = 3f;
    internal void Setup(float speed) => this.speed = speed;

    // Steps toward the goal, stopping at the given distance.
    protected void MoveTowards(Vector3 goal, float stop)
    {
        Vector3 away = goal - transform.position;
        float distance = away.magnitude;
        if (distance <= stop) return;
        transform.position += away * (Mathf.Min(speed * Time.deltaTime, distance - stop) / distance);
    }
}

/// <summary>
/// An enemy walks its path (found on its seeker's graph) toward the castle; it turns on what its priorities
/// find near and stands at attack range while its attack works.
/// </summary>
public partial class PathfindMovementEnemy : PathfindMovement
{
    public List<TargetPriority> targetPriorities;
    public List<Vector3> Path { get; } = new();
    public Vector3 NextPathPoint => next < Path.Count ? Path[next] : transform.position;
    private int next;
    private readonly TaggedObject[] found = new TaggedObject[1];

    void Start()
    {
        Vector3 goal = CastleCenter.CastleCenterPosition;
        Seeker seeker = GetComponent<Seeker>();
        PathBase path = seeker && AstarPath.active ? seeker.StartPath(ABPath.Construct(transform.position, goal)) : null;
        if (path != null && !path.error) Path.AddRange(path.vectorPath);
        else Path.Add(goal);
    }

    void Update()
    {
        Hp own = GetComponent<Hp>();
        if (own && own.KnockedOut) return;
        foreach (TargetPriority priority in targetPriorities)
        {
            priority.FindClosestTaggedObjects(transform.position, found);
            if (!found[0]) continue;
            AutoAttack attack = GetComponent<AutoAttack>();
            MoveTowards(found[0].transform.position, attack ? attack.Range * 0.8f : 1f);
            return;
        }
        while (next < Path.Count - 1 && (Path[next] - transform.position).magnitude < 0.3f) next++;
        MoveTowards(NextPathPoint, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetNearestGroundPosition(Vector3 position)
    {
        Seeker seeker = GetComponent<Seeker>();
        NNInfo nearest = AstarPath.active ? AstarPath.active.GetNearest(position, new NNConstraint { graphMask = seeker ? seeker.graphMask : GraphMask.everything }) : default;
        return nearest.node != null ? nearest.position : position;
    }
}

/// <summary>A recruited unit: holds its home post, or follows the hero while commanded.</summary>
public partial class PathfindMovementPlayerunit : PathfindMovement
{
    public Hp hp;
    public Vector3 HomePosition { get; set; }
    public bool HoldPosition { get; set; }
    public bool FollowingPlayer { get; private set; }

    void Awake() => HomePosition = transform.position;

    void Update()
    {
        if (hp && hp.KnockedOut) return;
        if (FollowingPlayer && PlayerMovement.instance) MoveTowards(PlayerMovement.instance.transform.position, 2f);
        else MoveTowards(HomePosition, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void FollowPlayer(bool value) => FollowingPlayer = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SnapToNavmesh()
    {
        Seeker seeker = GetComponent<Seeker>();
        if (!AstarPath.active) return;
        NNInfo nearest = AstarPath.active.GetNearest(transform.position, new NNConstraint { graphMask = seeker ? seeker.graphMask : GraphMask.everything });
        if (nearest.node != null) transform.position = nearest.position;
    }
}

/// <summary>Shows a damage number each time its target loses health.</summary>
public partial class DamageIndicatorUIHandler : MonoBehaviour
{
    public Hp target;
    private float last = -1f;
    void Update()
    {
        if (!target) return;
        if (target.HpValue < last) InstantiateDamageIndicator();
        last = target.HpValue;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void InstantiateDamageIndicator() { }
}

/// <summary>Flashes its target each time it loses health.</summary>
public partial class OnDamageFeedbackHandler : MonoBehaviour
{
    public Hp target;
    private float last = -1f;
    void Update()
    {
        if (!target) return;
        if (target.HpValue < last) TakeDamage();
        last = target.HpValue;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void TakeDamage() { }
}

public partial class SplashDamageArea : MonoBehaviour
{
    public LayerMask layerMaskRecieveDamage;
    public int shape;
    public float sphereRadius;
    public Vector3 boxSize;
}

/// <summary>While its perk is equipped, the attack reaches rangeMultiplyer times as far.</summary>
public partial class PerkRangeModifyer : MonoBehaviour
{
    public Equippable requiredPerk;
    public AutoAttack autoAttack;
    public float rangeMultiplyer = 1f;

    void Start()
    {
        if (!autoAttack || !requiredPerk || !PerkManager.IsEquipped(requiredPerk)) return;
        foreach (TargetPriority priority in autoAttack.targetPriorities) priority.range *= rangeMultiplyer;
    }
}

public partial class PlayerUpgradeManager : MonoBehaviour
{
    public static PlayerUpgradeManager instance;
    public float PlayerDamageMultiplyer = 1f;
    void Awake() => instance = this;
}

public partial class BlacksmithUpgrades : MonoBehaviour
{
    public static BlacksmithUpgrades instance;
    public float meleeDamage = 1f;
    public float rangedDamage = 1f;
    public float meleeResistance = 1f;
    public float rangedResistance = 1f;
    void Awake() => instance = this;
}
