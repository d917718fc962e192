// The stand-in game's Nordfels scene, built in code: the level's terrain, managers, hero, building sites
// (castle, houses, barracks, archery ranges, towers, three mills with five fields each, gates), enemy spawner
// with its waves and the enemy prefab assets. A plain stand-in for the game's level, not the real one.
using System.Collections.Generic;
using System.Linq;
using MoreMountains.Feedbacks;
using NGS.MeshFusionPro;
using Pathfinding;
using UnityEngine;
using UnityEngine.Events;
using ETag = TagManager.ETag;

internal static class NordfelsScene
{
    // Assets outlive scenes, as the game's prefabs do; they are made on the first load.
    static Dictionary<string, GameObject> enemies;
    static Mesh cube;
    static int siteNumber;

    // A tier: its cost and branches (name, extra health, extra income, whether it raises the next decoration).
    record Tier(int Cost, string Text, params (string Name, int Hp, int Income)[] Branches);

    internal static void Build()
    {
        cube ??= Cube();
        siteNumber = 0;
        // Managers first: tagged objects, interactors and seekers find them as they wake.
        var managers = new GameObject("Game Managers");
        managers.AddComponent<TagManager>();
        var astar = new GameObject("A*").AddComponent<AstarPath>();
        foreach (string graph in new[] { "Player Units S", "Player Units L", "Enemy Units S", "Enemy Units L", "Air" })
            astar.data.AddGraph<NavMeshGraph>().name = graph;
        foreach (var type in new[] { typeof(DayNightCycle), typeof(ColorAndLightManager), typeof(GPUInstancingManager), typeof(ScoreManager),
                     typeof(ChoiceManager), typeof(CommandUnits), typeof(ControlGroupUIHelper), typeof(PlayerUpgradeManager),
                     typeof(BlacksmithUpgrades), typeof(EndOfMatchScoreUIHelper) })
            managers.AddComponent(type);
        new GameObject("Camera Rig").AddComponent<CameraRig>();

        Mesh ground = Terrain();
        // The level ships its graphs unscanned here: the plug-in replaces and scans them, and an unbuilt
        // (inspected) level is only reported on, so the valley's half-million triangles are not cut twice.
        foreach (NavMeshGraph graph in astar.data.graphs.Cast<NavMeshGraph>()) graph.sourceMesh = ground;
        var worldToPixels = Matrix4x4.identity;
        worldToPixels.SetRow(0, new Vector4(1f, 0f, 0f, 128f));
        worldToPixels.SetRow(1, new Vector4(0f, 0f, 1f, 128f));
        worldToPixels.SetRow(2, new Vector4(0f, 1f, 0f, 0f));
        new GameObject("Minimap").AddComponent<MinimapRenderer>().Setup(ground, worldToPixels);

        Player();
        enemies ??= Enemies();
        Buildings();
        Spawner();
        Screens(managers);
        // Last, so the whole level exists when it loads a saved match.
        new GameObject("Local Match Save").AddComponent<LocalMatchSaveLoad>();
    }

    static GameObject Make(string name, Transform parent, Vector3 position, bool active = true)
    {
        var item = new GameObject(name);
        item.SetActive(active);
        if (parent) item.transform.SetParent(parent, false);
        item.transform.localPosition = position;
        return item;
    }

    static Material Material(string name) => new(Shader.Find("Thronefall/Toon")) { name = name };

    static GameObject Model(Transform parent, string name, Material material, Vector3 position, Vector3 size)
    {
        GameObject model = Make(name, parent, position);
        model.transform.localScale = size;
        model.AddComponent<MeshFilter>().sharedMesh = cube;
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
        return model;
    }

    static Mesh Cube()
    {
        var mesh = new Mesh { name = "Cube" };
        mesh.vertices = new[] { new Vector3(-.5f, 0f, -.5f), new Vector3(.5f, 0f, -.5f), new Vector3(.5f, 0f, .5f), new Vector3(-.5f, 0f, .5f),
            new Vector3(-.5f, 1f, -.5f), new Vector3(.5f, 1f, -.5f), new Vector3(.5f, 1f, .5f), new Vector3(-.5f, 1f, .5f) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The flat valley (its ground also the native navigation and minimap source), rocks, light and edges.</summary>
    static Mesh Terrain()
    {
        var terrain = new GameObject("Nordfels Terrain").transform;
        var mesh = new Mesh { name = "Nordfels ground" };
        const float size = 110f;
        mesh.vertices = new[] { new Vector3(-size, 0f, -size), new Vector3(size, 0f, -size), new Vector3(size, 0f, size), new Vector3(-size, 0f, size) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        GameObject ground = Make("Ground", terrain, Vector3.zero);
        ground.layer = 8;
        ground.AddComponent<MeshFilter>().sharedMesh = mesh;
        ground.AddComponent<MeshRenderer>().sharedMaterial = Material("Nordfels Ground Grass");
        ground.AddComponent<MeshCollider>().sharedMesh = mesh;
        Transform rocks = Make("Rocks", terrain, Vector3.zero).transform;
        Material rock = Material("Rock A");
        for (int i = 0; i < 3; i++)
            Model(rocks, "Rock A (" + i + ")", rock, new Vector3(-80f + 80f * i, 0f, 90f), new Vector3(6f, 4f, 5f)).AddComponent<MeshFusionSource>();
        Make("Sun", terrain, new Vector3(0f, 50f, 0f)).AddComponent<Light>();
        new GameObject("Invisible Walls").AddComponent<BoxCollider>().size = new Vector3(220f, 10f, 1f);
        new GameObject("Flyer Surfaces");
        new GameObject("Level Border").AddComponent<LevelBorder>();
        return mesh;
    }

    /// <summary>The hero: movement, treasury (saved with its entity), health, its stab and its passive attack.</summary>
    static void Player()
    {
        GameObject hero = Make("Player", null, new Vector3(0f, 0f, -17f), false);
        hero.AddComponent<SaveLoadEntity>().Setup("nordfels-player");
        hero.AddComponent<TaggedObject>().Tags.Add(ETag.Player);
        hero.AddComponent<Hp>().maxHp = 150f;
        hero.AddComponent<PlayerMovement>();
        hero.AddComponent<PlayerInteraction>();
        hero.AddComponent<StabMA>().targetPriorities.Add(Priority(3f, ETag.Enemy));
        hero.AddComponent<ManualAttack>().targetPriorities.Add(Priority(3f, ETag.Enemy));
        Model(hero.transform, "Hero", Material("Hero"), Vector3.zero, new Vector3(.8f, 1.8f, .8f));
        hero.SetActive(true);
    }

    static TargetPriority Priority(float range, params ETag[] tags) => new() { mustHaveTags = tags.ToList(), range = range };

    static Weapon Weapon(string name, float damage)
    {
        var weapon = ScriptableObject.CreateInstance<Weapon>();
        weapon.name = name;
        weapon.directDamage.Add(new DamageRulePlaceholder { damageAdded = damage });
        weapon.projectileSpeed = 40f;
        return weapon;
    }

    /// <summary>Enemy prefab assets (in no scene) and the trial enemy sets that list them, air ones as Air.</summary>
    static Dictionary<string, GameObject> Enemies()
    {
        var made = new Dictionary<string, GameObject>();
        Material skin = Material("Enemy");
        void Enemy(string name, float hp, float damage, float range, float speed, bool large, bool flying, params ETag[] tags)
        {
            GameObject root = Host.Asset(name);
            TaggedObject tagged = root.AddComponent<TaggedObject>();
            tagged.Tags.Add(ETag.Enemy);
            if (flying) tagged.Tags.Add(ETag.Flying);
            tagged.Tags.AddRange(tags);
            Hp health = root.AddComponent<Hp>();
            health.maxHp = hp;
            var movement = root.AddComponent<PathfindMovementEnemy>();
            movement.targetPriorities.Add(Priority(range + 6f, ETag.Friendly));
            movement.Setup(speed);
            root.AddComponent<Seeker>().graphMask = GraphMask.FromGraphName(flying ? "Air" : large ? "Enemy Units L" : "Enemy Units S");
            var attack = root.AddComponent<AutoAttack>();
            attack.targetPriorities.Add(Priority(range, ETag.Friendly));
            attack.weapon = Weapon(name + " weapon", damage);
            root.AddComponent<OnDamageFeedbackHandler>().target = health;
            root.AddComponent<DamageIndicatorUIHandler>().target = health;
            Model(root.transform, "Body", skin, Vector3.zero, large ? new Vector3(2f, 2.5f, 2f) : new Vector3(.8f, 1.6f, .8f));
            Make("Instanced", root.transform, Vector3.up).AddComponent<GPUInstanced>().Setup(cube, skin);
            made.Add(name, root);
        }
        Enemy("E Melee", 20f, 4f, 2f, 3f, false, false);
        Enemy("E Archer", 14f, 3f, 10f, 3f, false, false);
        Enemy("E Racer", 12f, 3f, 2f, 6f, false, false);
        Enemy("E Hunterling", 16f, 4f, 2f, 4.5f, false, false);
        Enemy("E Ogre", 120f, 15f, 2.5f, 2.2f, true, false, ETag.heavy);
        Enemy("E Catapult", 60f, 20f, 16f, 1.8f, true, false, ETag.siege);
        Enemy("E BarrelKnight", 40f, 10f, 2f, 3f, false, false);
        Enemy("E Crossbow", 18f, 5f, 12f, 3f, false, false);
        Enemy("E Ram", 150f, 30f, 2.5f, 2f, true, false, ETag.siege);
        Enemy("E Flyer", 15f, 3f, 2f, 4f, false, true);
        Enemy("E Fury", 40f, 6f, 2f, 4f, false, false);
        Enemy("E Thing", 200f, 12f, 3f, 1.8f, true, false, ETag.heavy);
        Enemy("E Windboat", 90f, 8f, 10f, 2.5f, false, true, ETag.heavy);
        Enemy("E Dark Warrior", 80f, 12f, 2f, 3f, false, false);
        Enemy("E Ghost", 30f, 5f, 2f, 3.5f, false, false, ETag.damagedByTowers, ETag.damagedByPlayer);
        // The spectre makes for the towers first.
        made["E Ghost"].GetComponent<PathfindMovementEnemy>().targetPriorities.Insert(0, Priority(12f, ETag.tower));
        Enemy("E Flying Wizzard", 25f, 6f, 10f, 3.5f, false, true);
        // The Afterlife mutation raises a spectre where an enemy falls.
        PerkManager.instance.godOfAfterlifeEnemy = made["E Ghost"];
        foreach (bool air in new[] { false, true })
        {
            var set = ScriptableObject.CreateInstance<EternalTrialEnemySet>();
            set.name = air ? "Trial Enemies Air" : "Trial Enemies Ground";
            set.enemies = made.Where(e => e.Value.GetComponent<TaggedObject>().Contains(ETag.Flying) == air)
                .Select(e => new EternalTrialEnemy { enemyPrefab = e.Value, group = air ? EternalTrialEnemy.EGroup.Air : EternalTrialEnemy.EGroup.Ground })
                .ToList();
        }
        return made;
    }

    /// <summary>The level's sites: the castle, each other type at least once, three mills with five fields each, three walls (two gates).</summary>
    static void Buildings()
    {
        Transform root = new GameObject("Buildings").transform;
        BuildSlot castle = Site(root, "Castle Center", "Castle Center", new Vector3(0f, 0f, -10f), new Vector3(8f, 5f, 8f), 500f, null, 0,
            new Tier(3, "Raise the castle.", ("Keep", 0, 2)), new Tier(20, "Stone keep: more health and income.", ("Stone keep", 300, 2)),
            new Tier(40, "Great hall: more health and income.", ("Great hall", 400, 3)));
        castle.gameObject.AddComponent<CastleCenter>();
        Attack<AutoAttack>(castle, "Castle Archers", 14f, 6f, 1f);
        castle.gameObject.SetActive(true);

        foreach (int i in new[] { 0, 1 })
            Site(root, "House" + (i == 0 ? "" : " (1)"), "House", new Vector3(-12f + 24f * i, 0f, -20f), new Vector3(4f, 3f, 4f), 80f, castle, 0,
                new Tier(2, "Build a house.", ("Cottage", 0, 1)), new Tier(6, "More income.", ("Farmhouse", 40, 1)),
                new Tier(12, "More income.", ("Manor", 60, 2))).gameObject.SetActive(true);
        foreach (int i in new[] { 0, 1 })
        {
            BuildSlot tower = Site(root, "Defense Tower" + (i == 0 ? "" : " (1)"), "Defense Tower", new Vector3(-30f + 60f * i, 0f, 5f), new Vector3(3f, 6f, 3f), 150f, castle, 0,
                new Tier(3, "Build a tower.", ("Watchtower", 0, 0)), new Tier(10, "Choose the tower's strength.", ("Stone tower", 150, 0), ("Lookout", 50, 0)),
                new Tier(20, "Keep tower: more health.", ("Keep tower", 200, 0)));
            Attack<AutoAttackTower>(tower, "Tower Attack", 20f, 8f, 1.2f);
            tower.gameObject.SetActive(true);
        }
        foreach (bool archers in new[] { false, true })
            Barracks(root, castle, archers).gameObject.SetActive(true);

        for (int m = 0; m < 3; m++)
        {
            BuildSlot mill = Site(root, "Mill" + (m == 0 ? "" : " (" + m + ")"), "Mill", new Vector3(-40f + 40f * m, 0f, -60f), new Vector3(5f, 5f, 5f), 100f, castle, 0,
                new Tier(4, "Build a mill.", ("Mill", 0, 1)), new Tier(10, "Granary: more fields.", ("Granary", 30, 1)),
                new Tier(18, "Windmill: more income.", ("Windmill", 40, 2)));
            mill.gameObject.SetActive(true);
            for (int f = 0; f < 5; f++)
                Site(root, "Field " + (m * 5 + f + 1), "Field", mill.transform.position + new Vector3(-10f + 5f * f, 0f, -8f), new Vector3(4f, .5f, 4f), 40f, mill, f < 2 ? 0 : 1,
                    new Tier(2, "Plant a field.", ("Field", 0, 1))).gameObject.SetActive(true);
        }

        foreach (string name in new[] { "Gate 1", "Gate 2", "Wall Stretch" })
        {
            BuildSlot wall = Site(root, name, "Wall", new Vector3(name == "Gate 1" ? -50f : name == "Gate 2" ? 50f : 0f, 0f, 25f), new Vector3(6f, 3f, 1.5f), 400f, castle, 0,
                new Tier(4, "Build the wall.", ("Palisade", 0, 0)), new Tier(10, "Stone wall: more health.", ("Stone wall", 300, 0)));
            wall.BuildingParent.GetComponent<TaggedObject>().Tags.Add(ETag.defensiveBuilding);
            // The closed wall blocks the enemies' ground graphs, not the player's.
            NavmeshCut cut = Make("Doorway", wall.BuildingParent.transform, Vector3.zero).AddComponent<NavmeshCut>();
            cut.type = NavmeshCut.MeshType.Box;
            cut.rectangleSize = new Vector2(6f, 1.5f);
            cut.height = 4f;
            cut.center = new Vector3(0f, 1f, 0f);
            cut.useRotationAndScale = true;
            cut.radiusExpansionMode = NavmeshCut.RadiusExpansionMode.ExpandByAgentRadius;
            cut.graphMask = new GraphMask { value = GraphMask.FromGraphName("Enemy Units S").value | GraphMask.FromGraphName("Enemy Units L").value };
            wall.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// One site, left inactive for the caller to finish: footprint, save identity, interactor, the building
    /// (hidden until built) with its health, tags, mesh and a decoration per later tier, and its cost display.
    /// </summary>
    static BuildSlot Site(Transform root, string name, string building, Vector3 position, Vector3 size, float health, BuildSlot activator, int activatorLevel, params Tier[] tiers)
    {
        GameObject site = Make(name, root, position, false);
        BuildSlot slot = site.AddComponent<BuildSlot>();
        slot.buildingName = building;
        site.AddComponent<SaveLoadEntity>().Setup("nordfels-site-" + ++siteNumber);
        var footprint = site.AddComponent<BoxCollider>();
        footprint.size = size;
        footprint.center = new Vector3(0f, size.y / 2f, 0f);
        site.AddComponent<BuildingMeshTracker>();
        if (building is "House" or "Defense Tower" or "Barracks" or "Archery Range")
            site.AddComponent<SuspendPlayerCollisionUntilNoOverlap>().Setup(footprint);

        GameObject parent = Make("Building", site.transform, Vector3.zero, false);
        Hp hp = parent.AddComponent<Hp>();
        hp.maxHp = health;
        TaggedObject tagged = parent.AddComponent<TaggedObject>();
        tagged.Tags.AddRange(new[] { ETag.building, ETag.Friendly, ETag.STATIC_UNIT });
        if (building == "Defense Tower") tagged.Tags.AddRange(new[] { ETag.tower, ETag.defensiveBuilding });
        tagged.colliderForBigOjectsToMeasureDistance = footprint;
        Material look = Material(building);
        GameObject mesh = Model(parent.transform, "Mesh", look, Vector3.zero, size);
        mesh.AddComponent<MeshFusionSource>();
        slot.Setup(footprint, parent, mesh.GetComponent<MeshFilter>());

        var upgrades = new List<BuildSlot.Upgrade>();
        for (int t = 0; t < tiers.Length; t++)
        {
            GameObject decoration = t == 0 ? null : Model(parent.transform, "Tier " + (t + 1), look, new Vector3(0f, size.y, 0f), size * (.3f + .1f * t));
            decoration?.SetActive(false);
            upgrades.Add(new BuildSlot.Upgrade
            {
                cost = tiers[t].Cost,
                upgradeTooltip = tiers[t].Text,
                upgradeBranches = tiers[t].Branches.Select(b => new BuildSlot.UpgradeBranch
                {
                    choiceDetails = new Choice(b.Name, tiers[t].Text, null),
                    hpChange = b.Hp,
                    goldIncomeChange = b.Income,
                    objectsToActivate = decoration ? new List<GameObject> { decoration } : new List<GameObject>()
                }).ToList()
            });
        }
        slot.upgrades = upgrades;

        GameObject handle = Make("Interactor", site.transform, Vector3.zero);
        var interactor = handle.AddComponent<BuildingInteractor>();
        interactor.targetBuilding = slot;
        interactor.buildingHP = hp;
        interactor.previewMaterial = Material(building + " blueprint");
        slot.buildingInteractor = interactor;
        slot.OnUpgrade.AddPersistentListener(interactor, "OnTargetUpgrade");
        slot.OnUpgradeCancel.AddPersistentListener(interactor, "OnTargetUpgradeCanceled");
        hp.OnKillOrKnockout.AddPersistentListener(interactor, "OnKnockOut");

        GameObject cost = Make("Cost Display", site.transform, new Vector3(0f, size.y + 1f, 0f));
        Transform amount = Make("Amount", cost.transform, Vector3.zero).transform;
        cost.AddComponent<CostDisplay>().Setup(MMF_Player.Create(cost.transform, "Show", MMF_Scale.For(amount)),
            MMF_Player.Create(cost.transform, "Hide", MMF_Scale.For(amount)));

        if (activator)
        {
            slot.SetActivatorBuilding(activator);
            slot.ActivatorLevel = activatorLevel;
            slot.StartDeactivated = true;
        }
        return slot;
    }

    static T Attack<T>(BuildSlot slot, string name, float range, float damage, float cooldown) where T : AutoAttack
    {
        var attack = Make(name, slot.BuildingParent.transform, new Vector3(0f, 4f, 0f)).AddComponent<T>();
        attack.targetPriorities.Add(Priority(range, ETag.Enemy));
        attack.weapon = Weapon(name, damage);
        attack.cooldownDuration = cooldown;
        if (attack is AutoAttackTower tower) tower.tempCollectionArray = new TaggedObject[1];
        return attack;
    }

    /// <summary>A barracks or archery range: its two units, their respawner with its production bar, and the unit picker.</summary>
    static BuildSlot Barracks(Transform root, BuildSlot castle, bool archers)
    {
        string type = archers ? "Archery Range" : "Barracks";
        BuildSlot slot = Site(root, type, type, new Vector3(archers ? 15f : -15f, 0f, -5f), new Vector3(6f, 4f, 5f), 200f, castle, 0,
            new Tier(5, archers ? "Train archers." : "Train soldiers.", (type, 0, 0)), new Tier(12, "Tougher walls.", ("Drill yard", 100, 0)));
        Transform parent = slot.BuildingParent.transform;
        var units = new List<Hp>();
        for (int i = 0; i < 2; i++)
        {
            GameObject unit = Make((archers ? "Archer " : "Soldier ") + (i + 1), parent, new Vector3(-1.5f + 3f * i, 0f, 4f));
            Hp hp = unit.AddComponent<Hp>();
            hp.maxHp = archers ? 30f : 50f;
            unit.AddComponent<TaggedObject>().Tags.AddRange(new[] { ETag.ally, ETag.Friendly });
            unit.AddComponent<PathfindMovementPlayerunit>().hp = hp;
            unit.AddComponent<Seeker>().graphMask = GraphMask.FromGraphName("Player Units S");
            var attack = unit.AddComponent<AutoAttack>();
            attack.targetPriorities.Add(Priority(archers ? 10f : 3f, ETag.Enemy));
            attack.weapon = Weapon(unit.name, archers ? 4f : 6f);
            Model(unit.transform, "Body", Material("Soldier"), Vector3.zero, new Vector3(.7f, 1.6f, .7f));
            units.Add(hp);
        }
        GameObject bar = Make("Production Bar", parent, new Vector3(0f, 5f, 0f));
        GameObject canvas = Make("Canvas", bar.transform, Vector3.zero, false);
        canvas.AddComponent<Canvas>();
        var production = bar.AddComponent<ProductionBar>();
        production.Setup(canvas);
        var respawner = slot.BuildingParent.AddComponent<UnitRespawnerForBuildings>();
        respawner.hp = slot.BuildingParent.GetComponent<Hp>();
        respawner.productionBar = production;
        respawner.units = units;
        var picker = Make("Select Unit UI", parent, new Vector3(0f, 3f, 0f)).AddComponent<SelectUnitUI>();
        slot.BuildingParent.AddComponent<UnitProductionSelector>().Setup(picker);
        return slot;
    }

    /// <summary>The spawner (a saved entity) with the level's own three waves from two spawn lines.</summary>
    static void Spawner()
    {
        Transform lines = new GameObject("Enemy Spawns").transform;
        Transform Line(string name, Vector3 position)
        {
            Transform line = Make(name, lines, position).transform;
            Make("Spawn endpoint", line, new Vector3(-2f, 0f, 0f));
            Make("Spawn endpoint", line, new Vector3(2f, 0f, 0f));
            return line;
        }
        Transform west = Line("Spawn West", new Vector3(-90f, 0f, 6f)), east = Line("Spawn East", new Vector3(90f, 0f, 14f));
        GameObject holder = Make("Enemy Spawner", null, Vector3.zero, false);
        holder.AddComponent<SaveLoadEntity>().Setup("nordfels-enemy-spawner");
        var spawner = holder.AddComponent<EnemySpawner>();
        spawner.goldBalanceAtStart = 10;
        Spawn S(string enemy, Transform line, int count, int gold, float delay = 0f) => new(enemies[enemy], line, count, 1.5f, gold, delay, false);
        spawner.waves = new List<Wave>
        {
            new() { warningText = "Scouts from the west.", spawns = { S("E Melee", west, 4, 5) } },
            new() { warningText = "Archers from the east.", spawns = { S("E Archer", east, 3, 4), S("E Racer", west, 2, 3, 4f) } },
            new() { warningText = "An ogre and flyers.", spawns = { S("E Ogre", west, 1, 6), S("E Flyer", east, 2, 4, 3f) } }
        };
        holder.SetActive(true);
    }

    /// <summary>The end screen (Retry Day, New Game) and the in-match loadout screen New Game opens.</summary>
    static void Screens(GameObject managers)
    {
        var helper = managers.AddComponent<EndscreenRetryHelper>();
        GameObject end = Make("End Screen", null, Vector3.zero);
        var frame = end.AddComponent<UIFrame>();
        foreach (var (text, method) in new[] { ("Retry Day", "RestartLastDay"), ("New Game", "FreshStart") })
            Make(text, end.transform, Vector3.zero).AddComponent<UIElementPlaceholder>().onApply.AddPersistentListener(helper, method);
        end.SetActive(false);
        helper.Setup(frame);

        GameObject loadout = Make("In-Match Loadout", null, Vector3.zero);
        loadout.AddComponent<UIFrame>();
        var selection = loadout.AddComponent<LoadoutUIHelper>();
        selection.inMatch = true;
        selection.mode = LocalGamestate.GameMode.Classic;
        loadout.AddComponent<ResetLoadoutOnCancel>();
        loadout.SetActive(false);
    }
}
