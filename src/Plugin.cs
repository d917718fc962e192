/*
 * Adds a custom map called "Ixlaza" that reuses the game's Nordfels scene, and manages the menu
 * flow that starts, continues and ends runs on it. Update polls every frame: F6 on the title menu
 * either continues a saved campaign or opens the game's own Classic loadout frame. Before opening
 * that frame, OpenNativeLoadout saves the selected level, game mode, loadout and match-save
 * statics, and CancelNativeLoadout puts them back if the player backs out. A confirmed selection
 * goes through StartNativeSelection to LaunchRun, which sets the static ActiveMap flag and loads
 * Nordfels. OnSceneLoaded then builds the map, and InspectScene finishes setup, sets Ready, and in
 * lab or inspect runs writes reports.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Ixlaza {
[BepInPlugin("ixlaza.mountainfrontier", "Ixlaza", "0.3.1")]
public class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Set in Awake so other classes can reach the running plugin.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// These flags are read once, when the type is first used, by an exact match against each
    /// command-line argument.
    /// </summary>
    internal static readonly bool Lab =
        System.Environment.GetCommandLineArgs().Contains("--ixlaza-lab");
    internal static readonly bool Inspect =
        System.Environment.GetCommandLineArgs().Contains("--ixlaza-inspect");
    internal static readonly bool MenuTest =
        System.Environment.GetCommandLineArgs().Contains("--ixlaza-menu-test");
    /// <summary>
    /// Lab and inspect runs write under the game folder in "IxlazaData"; normal play uses
    /// ProfileStorage.Root. Awake creates whichever folder applies.
    /// </summary>
    internal static string DataRoot => Lab || Inspect
        ? System.IO.Path.Combine(Paths.GameRootPath, "IxlazaData")
        : ProfileStorage.Root;
    /// <summary>
    /// Set by LaunchRun and ContinueCampaign and cleared by EndCustomRun or a failed continue;
    /// OnSceneLoaded only builds the map while it is true.
    /// </summary>
    internal static bool ActiveMap;
    internal bool LaunchPending => launchPending;
    internal bool NativeSelectionOpen => nativeSelectionOpen;
    internal UIFrame SelectionFrame => selectionFrame;
    internal LoadoutUIHelper SelectionHelper => selectionHelper;
    /// <summary>
    /// started makes the lab auto-start fire once, launchPending is true while Begin runs, and
    /// nativeSelectionOpen is true from opening the loadout frame until it is confirmed or
    /// cancelled.
    /// </summary>
    bool started, launchPending, nativeSelectionOpen;
    UIFrame selectionFrame;
    LoadoutUIHelper selectionHelper;
    /// <summary>
    /// Values saved by OpenNativeLoadout for CancelNativeLoadout to restore. previousOverwriteSave
    /// is also saved by ContinueCampaign and restored by EndCustomRun.
    /// </summary>
    LevelInfo previousLevelInfo;
    LocalGamestate.GameMode previousGameMode;
    List<Equippable> previousLoadout;
    string previousMatchMap;
    MatchSave previousMatchSave;
    bool previousOverwriteSave;
    /// <summary>
    /// Replaced with a fresh LevelData when the loadout opens, when a run launches or continues,
    /// and each time Nordfels loads for a run.
    /// </summary>
    internal static LevelData MapProgress = new();
    void Awake() {
        Instance = this;
        System.IO.Directory.CreateDirectory(DataRoot);
        // Lab runs keep running without focus and are held near 30 fps; vSync is turned off
        // because Unity ignores targetFrameRate while vSync is on.
        if (Lab) {
            Application.runInBackground = true;
            Application.targetFrameRate = 30;
            QualitySettings.vSyncCount = 0;
        }
        var harmony = new Harmony("ixlaza.mountainfrontier");
        // OnDestroy uses the same Harmony id to remove every patch applied here.
        harmony.PatchAll();
        MapCostFeedback.Install(harmony);
        SceneManager.sceneLoaded += OnSceneLoaded;
        Logger.LogInfo($"Ixlaza loaded; lab={Lab}, inspect={Inspect}");
    }
    internal void Log(string text) {
        Logger.LogInfo(text);
    }
    /// <summary>
    /// A copy of the Nordfels LevelInfo, made once by PrepareMapInfo; Begin clears it.
    /// </summary>
    internal static LevelInfo MapInfo;
    /// <summary>
    /// Set true only at the end of InspectScene's setup; every launch, continue and build failure
    /// clears it.
    /// </summary>
    internal static bool Ready;
    internal string LoadError { get; private set; }

    /// <summary>
    /// The per-frame ticks run first, then the check for a closed loadout frame, then F6, then the
    /// lab auto-start.
    /// </summary>
    void Update() {
        LabCommands.Tick(this);
        CampaignRestart.Tick();
        CampaignResume.Tick();
        if (IxlazaUI.MenuIsAvailable())
            CampaignResume.RefreshMenu(false);
        // If the frame opened here stops being the active frame (or the frame manager is gone)
        // before a run starts, the player backed out, so the saved selection is restored.
        if (nativeSelectionOpen && !ActiveMap && !launchPending &&
            (!UIFrameManager.instance || UIFrameManager.instance.ActiveFrame != selectionFrame))
            CancelNativeLoadout();
        // When a checkpoint can be continued, F6 resumes it; otherwise it opens a fresh loadout
        // choice.
        if (IxlazaUI.MenuIsAvailable() && !launchPending && Input.GetKeyDown(KeyCode.F6)) {
            if (CampaignResume.CanContinue)
                ContinueCampaign();
            else
                OpenNativeLoadout();
        }
        // The lab auto-start waits until both managers exist and the menu is up. MenuTest
        // suppresses it so the menu can be tested by hand.
        if (Lab && !MenuTest && !started && PerkManager.instance &&
            LevelProgressManager.instance && IxlazaUI.MenuIsAvailable()) {
            started = true;
            StartCoroutine(Begin());
        }
    }
    internal void OpenNativeLoadout() {
        // Does nothing while a frame is already open, a launch is pending, or the game's managers
        // are not ready.
        if (nativeSelectionOpen || launchPending || !IxlazaUI.MenuIsAvailable() ||
            !PerkManager.instance || !LevelProgressManager.instance) return;
        var manager = UIFrameManager.instance;
        if (!manager) {
            LoadError = "The game's loadout menu is still loading. Try again in a moment.";
            return;
        }
        selectionHelper = FindNativeLoadoutHelper();
        selectionFrame = selectionHelper ? selectionHelper.frame : null;
        if (!selectionFrame || !selectionHelper) {
            LoadError = "The game's loadout menu is unavailable. Try again from the title screen.";
            return;
        }
        // The Nordfels LevelInfo is the template that PrepareMapInfo copies.
        var nordfels = LevelProgressManager.instance.GetLevelInfoFromSceneName("Nordfels");
        if (!nordfels) {
            LoadError = "The game's map information is unavailable. Try again in a moment.";
            return;
        }
        PrepareMapInfo(nordfels);
        MapProgress = new LevelData();
        // An already-open loadout frame is closed first, before the selection it shows is changed
        // and it is reopened below.
        if (manager.ActiveFrame == selectionFrame) manager.CloseActiveFrame();
        // The snapshot must be taken before the overwrites below; otherwise a cancel would
        // "restore" the Ixlaza values.
        previousLevelInfo = LevelInteractor.lastActiveLevelInfo;
        previousGameMode = LocalGamestate.SelectedGameMode;
        // A copy is kept because CurrentlyEquipped changes while the player edits the loadout.
        previousLoadout = new List<Equippable>(PerkManager.instance.CurrentlyEquipped);
        previousMatchMap = AccessTools.Field(typeof(MatchSaveLoadHandler), "currentMap")
            .GetValue(null) as string;
        previousMatchSave = AccessTools.Field(typeof(MatchSaveLoadHandler), "currentSave")
            .GetValue(null) as MatchSave;
        previousOverwriteSave = MatchSaveLoadHandler.OverwriteCurrentSave;
        // The current map and save are private statics, reached by reflection. Pointing them at
        // "Ixlaza" with no save makes the game's save handling treat this run as a new map.
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentMap")
            .SetValue(null, "Ixlaza");
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentSave").SetValue(null, null);
        // With the overwrite flag set, the frame opens on the Ixlaza level in Classic mode.
        MatchSaveLoadHandler.OverwriteCurrentSave = true;
        LevelInteractor.lastActiveLevelInfo = MapInfo;
        LocalGamestate.SelectedGameMode = LocalGamestate.GameMode.Classic;
        selectionHelper.BufferCurrentLoadout();
        // The flag is set before the frame opens so that the catch block's CancelNativeLoadout,
        // which returns early when the flag is false, really restores the snapshot.
        nativeSelectionOpen = true;
        LoadError = null;
        try {
            manager.ChangeActiveFrame(selectionFrame);
            Logger.LogInfo($"Ixlaza native loadout opened: {DescribeNativeLoadout()}");
        } catch (System.Exception exception) {
            Logger.LogError($"Ixlaza native loadout failed: {exception}");
            LoadError = "The game's loadout menu could not open. Try again from the title screen.";
            if (manager.ActiveFrame == selectionFrame) manager.CloseActiveFrame();
            CancelNativeLoadout();
        }
    }
    internal string DescribeNativeLoadout() {
        // Local helper that joins equippable names with commas, writing "<null>" for destroyed
        // entries.
        string Names(IEnumerable<Equippable> items) =>
            string.Join(",", items.Select(e => e ? e.name : "<null>"));
        var helper = selectionHelper;
        var transitions = SceneTransitionManager.instance;
        var manager = UIFrameManager.instance;
        // The helper that FindNativeLoadoutHelper would pick right now is logged next to the one
        // in use, to show whether they differ.
        var candidateHelper = FindNativeLoadoutHelper();
        var candidateFrame = candidateHelper ? candidateHelper.frame : null;
        var preLevelFrame = manager
            ? AccessTools.Field(typeof(UIFrameManager), "levelSelectFrame")
                ?.GetValue(manager) as UIFrame
            : null;
        var inventory = new System.Text.StringBuilder(
            $"pending={nativeSelectionOpen} active={ActiveMap} " +
            $"scene={SceneManager.GetActiveScene().name} " +
            $"sceneState={(transitions ? transitions.CurrentSceneState.ToString() : "<none>")} " +
            $"transitioning=" +
            $"{transitions && transitions.SceneTransitionIsRunning} " +
            $"menuAvailable={IxlazaUI.MenuIsAvailable()} " +
            $"frame=" +
            $"{(manager && manager.ActiveFrame ? manager.ActiveFrame.name : "<none>")} " +
            $"candidateFrame={(candidateFrame ? candidateFrame.name : "<none>")} " +
            $"candidateHelper={(candidateHelper ? candidateHelper.name : "<none>")} " +
            $"preLevelFrame={(preLevelFrame ? preLevelFrame.name : "<none>")} " +
            $"nativeFrame={(selectionFrame ? selectionFrame.name : "<none>")} " +
            $"helper={(helper ? helper.name : "<none>")} " +
            $"classic={helper && helper.mode == LocalGamestate.GameMode.Classic} " +
            $"selectedLevel=" +
            $"{(LevelInteractor.lastActiveLevelInfo ? LevelInteractor.lastActiveLevelInfo.sceneName : "<none>")} " +
            $"unlockedWeapons=" +
            $"{(PerkManager.instance ? PerkManager.instance.allEquippables.Count(e => e && e.IsUnlocked && e is EquippableWeapon) : 0)} " +
            $"unlockedPerks=" +
            $"{(PerkManager.instance ? PerkManager.instance.allEquippables.Count(e => e && e.IsUnlocked && e is EquippablePerk) : 0)} " +
            $"unlockedMutations=" +
            $"{(PerkManager.instance ? PerkManager.instance.allEquippables.Count(e => e && e.IsUnlocked && e is EquippableMutation) : 0)} " +
            $"equipped=" +
            $"{(PerkManager.instance ? Names(PerkManager.instance.CurrentlyEquipped) : "<none>")} " +
            $"loadError={LoadError ?? "<none>"}");
        inventory.Append("\nloadedScenes=");
        // Example: a main scene and one still loading give "Main[loaded],Extra[loading]".
        for (int index = 0; index < SceneManager.sceneCount; index++) {
            var scene = SceneManager.GetSceneAt(index);
            inventory.Append(index == 0 ? "" : ",").Append(scene.name)
                .Append(scene.isLoaded ? "[loaded]" : "[loading]");
        }
        inventory.AppendLine().AppendLine("UIFrameManager frame fields:");
        if (manager) {
            // Lists every instance field, public or not, whose type is UIFrame or a subclass of
            // it, with the frame's scene, active state and path.
            foreach (var field in typeof(UIFrameManager)
                         .GetFields(System.Reflection.BindingFlags.Instance |
                                    System.Reflection.BindingFlags.NonPublic |
                                    System.Reflection.BindingFlags.Public)
                         .Where(f => typeof(UIFrame).IsAssignableFrom(f.FieldType))) {
                var frame = field.GetValue(manager) as UIFrame;
                inventory.Append("  ").Append(field.Name).Append("=")
                    .Append(frame ? frame.name : "<none>");
                if (frame)
                    inventory.Append(" scene=")
                        .Append(frame.gameObject.scene.name)
                        .Append(" active=")
                        .Append(frame.gameObject.activeInHierarchy)
                        .Append(" path=")
                        .Append(HierarchyPath(frame.transform));
                inventory.AppendLine();
            }
        } else {
            inventory.AppendLine("  <manager missing>");
        }
        inventory.AppendLine("LoadoutUIHelper resources:");
        // FindObjectsOfTypeAll also returns inactive objects and objects outside loaded scenes,
        // which is why scene validity and load state are printed.
        var helpers = Resources.FindObjectsOfTypeAll<LoadoutUIHelper>();
        if (helpers.Length == 0) inventory.AppendLine("  <none>");
        foreach (var candidate in helpers.Where(h => h)) {
            inventory.Append("  ").Append(candidate.name)
                .Append(" mode=").Append(candidate.mode)
                .Append(" inMatch=").Append(candidate.inMatch)
                .Append(" frame=").Append(candidate.frame ? candidate.frame.name : "<none>")
                .Append(" scene=").Append(candidate.gameObject.scene.name)
                .Append(" sceneValid=").Append(candidate.gameObject.scene.IsValid())
                .Append(" sceneLoaded=").Append(candidate.gameObject.scene.isLoaded)
                .Append(" active=").Append(candidate.gameObject.activeInHierarchy)
                .Append(" path=").Append(HierarchyPath(candidate.transform))
                .AppendLine();
        }
        // Bindings are shown for the frame and play button that FindNativeLoadoutHelper would
        // choose, not for the ones stored in the fields.
        if (candidateFrame) {
            inventory.AppendLine("Native Classic loadout event bindings:");
            AppendEventBindings(inventory, "frame.onActivate", candidateFrame.onActivate);
            AppendEventBindings(inventory, "frame.onApply", candidateFrame.onApply);
            AppendEventBindings(inventory, "frame.onDeactivate", candidateFrame.onDeactivate);
            if (candidateHelper && candidateHelper.playButton)
                AppendEventBindings(inventory, "playButton.onApply",
                    candidateHelper.playButton.onApply);
        }
        return inventory.ToString();
    }
    /// <summary>
    /// Walks up at most 8 levels from the transform, then reverses the list so the topmost name
    /// comes first, as in "Canvas/Loadout/Frame". Deeper objects lose the top of their path.
    /// </summary>
    static string HierarchyPath(Transform transform) {
        var parts = new List<string>();
        for (int depth = 0; transform && depth < 8; depth++, transform = transform.parent)
            parts.Add(transform.name);
        parts.Reverse();
        return string.Join("/", parts);
    }
    static void AppendEventBindings(
        System.Text.StringBuilder inventory, string name, UnityEngine.Events.UnityEventBase events) {
        inventory.Append("  ").Append(name).Append(": ");
        // Only persistent (inspector-assigned) listeners are counted; listeners added at runtime
        // do not show here.
        if (events == null || events.GetPersistentEventCount() == 0) {
            inventory.AppendLine("<none>");
            return;
        }
        for (int entry = 0; entry < events.GetPersistentEventCount(); entry++) {
            if (entry > 0) inventory.Append(", ");
            var target = events.GetPersistentTarget(entry);
            inventory.Append(target ? target.name : "<null>").Append('.')
                .Append(events.GetPersistentMethodName(entry));
        }
        inventory.AppendLine();
    }
    /// <summary>
    /// Picks the first Classic, not-in-match helper that has a frame, where both the helper and its
    /// frame sit in a valid, loaded scene; this rules out assets and objects in unloaded scenes.
    /// </summary>
    internal static LoadoutUIHelper FindNativeLoadoutHelper() =>
        Resources.FindObjectsOfTypeAll<LoadoutUIHelper>().FirstOrDefault(h =>
            h && h.frame && !h.inMatch && h.mode == LocalGamestate.GameMode.Classic &&
            h.gameObject.scene.IsValid() && h.gameObject.scene.isLoaded &&
            h.frame.gameObject.scene.IsValid() && h.frame.gameObject.scene.isLoaded);
    void CancelNativeLoadout() {
        // Safe to call repeatedly: once the flag is cleared, later calls return at once.
        if (!nativeSelectionOpen) return;
        nativeSelectionOpen = false;
        LevelInteractor.lastActiveLevelInfo = previousLevelInfo;
        LocalGamestate.SelectedGameMode = previousGameMode;
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentMap")
            .SetValue(null, previousMatchMap);
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentSave")
            .SetValue(null, previousMatchSave);
        MatchSaveLoadHandler.OverwriteCurrentSave = previousOverwriteSave;
        // The saved loadout is restored by clearing all equipped items and re-equipping each saved
        // one in its original order.
        if (PerkManager.instance && previousLoadout != null) {
            PerkManager.ClearAllEquipped();
            foreach (var equippable in previousLoadout)
                PerkManager.SetEquipped(equippable, true);
        }
        Logger.LogInfo("Ixlaza native loadout cancelled; restored prior selection.");
    }
    internal bool StartNativeSelection(string requestedLevel) {
        // Only a confirm for "Ixlaza" that comes from the frame this plugin opened is taken
        // over; returning false lets the game handle the play request itself.
        if (!nativeSelectionOpen || requestedLevel != "Ixlaza" || !UIFrameManager.instance ||
            UIFrameManager.instance.ActiveFrame != selectionFrame) return false;
        // The search passes true, so ResetLoadoutOnCancel components on inactive children are
        // locked in as well.
        foreach (var protection in selectionFrame
                     .GetComponentsInChildren<ResetLoadoutOnCancel>(true))
            protection.LockInLoadout();
        // Clearing the flag keeps Update from treating the frame's closing as a cancel. Only the
        // selected level is restored; the Ixlaza save redirection and Classic mode stay in place
        // for the run.
        nativeSelectionOpen = false;
        LevelInteractor.lastActiveLevelInfo = previousLevelInfo;
        Logger.LogInfo($"Ixlaza native loadout confirmed: {DescribeNativeLoadout()}");
        LaunchRun();
        return true;
    }
    internal void EndCustomRun() {
        // Ends any restart selection and the campaign session, clears the run flags, points the
        // save handler back at the tutorial map, and restores the saved overwrite setting.
        CampaignRestart.CancelSelection();
        CampaignResume.End();
        ActiveMap = false; Ready = false;
        MatchSaveLoadHandler.SetToTutorialMap();
        MatchSaveLoadHandler.OverwriteCurrentSave = previousOverwriteSave;
    }
    internal static void PrepareMapInfo(LevelInfo nordfels) {
        // Runs once per MapInfo. Object.Instantiate makes a copy, so the game's own Nordfels
        // LevelInfo is left unchanged.
        if (MapInfo) return;
        MapInfo = Object.Instantiate(nordfels);
        MapInfo.sceneName = "Ixlaza";
        MapInfo.displayName = "Ixlaza";
        MapInfo.ignoreSaves = true;
        MapInfo.useSubtitle = false;
        MapInfo.useModeDescription = false;
        MapInfo.allBuildingChoicesUnlocked = true;
        // The empty fixed loadout and quest lists leave the run with whatever the player equipped
        // and no Nordfels quests.
        MapInfo.fixedLoadout = new List<Equippable>();
        MapInfo.quests = new List<Quest>();
    }
    void LaunchRun() {
        CampaignResume.Begin(false, false);
        ActiveMap = true;
        Ready = false;
        LoadError = null;
        // Run state is reset before the scene transition, so OnSceneLoaded sees ActiveMap true
        // when Nordfels arrives.
        MapProgress = new LevelData();
        LocalGamestate.SelectedGameMode = LocalGamestate.GameMode.Classic;
        MatchSaveLoadHandler.OverwriteCurrentSave = true;
        // If no weapon is equipped, the first unlocked weapon in allEquippables order is equipped.
        // If none is unlocked, the run starts without a weapon.
        var starter = PerkManager.instance.allEquippables.OfType<EquippableWeapon>()
            .FirstOrDefault(e => e.IsUnlocked);
        if (starter && !PerkManager.instance.CurrentlyEquipped.Any(
                p => p is EquippableWeapon))
            PerkManager.SetEquipped(starter, true);
        SceneTransitionManager.instance.TransitionFromNullToLevel("Nordfels");
    }
    internal void ContinueCampaign() {
        if (launchPending || nativeSelectionOpen || !IxlazaUI.MenuIsAvailable()) return;
        try {
            // This path skips OpenNativeLoadout, so the overwrite flag is saved here for
            // EndCustomRun to restore.
            previousOverwriteSave = MatchSaveLoadHandler.OverwriteCurrentSave;
            CampaignResume.Begin(true, false);
            ActiveMap = true;
            Ready = false;
            LoadError = null;
            MapProgress = new LevelData();
            LocalGamestate.SelectedGameMode = LocalGamestate.GameMode.Classic;
            SceneTransitionManager.instance.TransitionFromNullToLevel("Nordfels");
        } catch (System.Exception exception) {
            ActiveMap = false;
            LoadError = exception.Message;
            Logger.LogError($"Ixlaza Continue failed: {exception}");
        }
    }
    /// <summary>
    /// Started by the lab auto-start. It waits 3 real seconds in lab runs or one frame otherwise,
    /// then up to 20 real seconds for the managers to exist and any scene transition to end.
    /// </summary>
    internal System.Collections.IEnumerator Begin() {
        if (launchPending || nativeSelectionOpen) yield break;
        launchPending = true; Ready = false;
        if (Lab) yield return new WaitForSecondsRealtime(3f);
        else yield return null;
        float deadline = Time.realtimeSinceStartup + 20f;
        while ((!SceneTransitionManager.instance ||
                SceneTransitionManager.instance.SceneTransitionIsRunning ||
                !PerkManager.instance || !LevelProgressManager.instance) &&
               Time.realtimeSinceStartup < deadline) yield return null;
        // Example: a transition still running when the 20 seconds run out ends here with an error
        // and clears launchPending.
        if (!SceneTransitionManager.instance || SceneTransitionManager.instance.SceneTransitionIsRunning ||
            !PerkManager.instance || !LevelProgressManager.instance) {
            LoadError = "The title screen is still loading. Try Play Ixlaza again in a moment.";
            launchPending = false; yield break;
        }
        if (Lab) Screen.SetResolution(1280, 800, false);
        MapInfo = null;
        // Lab runs clear the loadout so LaunchRun equips the first unlocked weapon. The finally
        // block clears launchPending even if LaunchRun throws.
        if (Lab) PerkManager.ClearAllEquipped();
        try { LaunchRun(); } finally { launchPending = false; }
    }
    void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Only Nordfels loads during a run are handled. In inspect runs the scene is left unbuilt
        // and only inspected.
        if (ActiveMap && scene.name == "Nordfels") {
            try { MapProgress = new LevelData(); if (!Inspect) { MapBuilder.Build(scene); CampaignResume.BeforeStart(scene); } StartCoroutine(InspectScene(scene)); }
            catch (System.Exception exception) {
                Ready = false;
                LoadError = "The map could not load. Return to the title screen and check BepInEx/LogOutput.log.";
                Logger.LogError($"Ixlaza failed to build: {exception}");
            }
        }
    }
    /// <summary>
    /// The scene and ActiveMap are checked again after each wait, since the player may have left
    /// the scene in the meantime.
    /// </summary>
    System.Collections.IEnumerator InspectScene(Scene scene) {
        yield return null;
        if (!ActiveMap || !scene.IsValid() || !scene.isLoaded) yield break;
        if (!Inspect) {
            // Setup starts one frame after load, once the map built in OnSceneLoaded exists.
            GateDefense.Instance?.FlushNavigation();
            TowerPresentation.Install(MapBuilder.Root, MapBuilder.KeptBuildings);
            FogOfWar.Install(MapBuilder.Root, MapBuilder.Boundary, MapBuilder.KeptBuildings);
        }
        yield return new WaitForSecondsRealtime(6f);
        if (!ActiveMap || !scene.IsValid() || !scene.isLoaded) yield break;
        if (!Inspect) {
            // If the checkpoint restore throws, the coroutine stops, so Ready stays false and no
            // "arrival" capture overwrites the saved checkpoint.
            try { CampaignResume.AfterStart(); }
            catch (System.Exception exception) {
                LoadError = "The checkpoint could not restore completely. Return to title; the saved checkpoint has been preserved.";
                Logger.LogError($"Ixlaza checkpoint restore failed: {exception}");
                yield break;
            }
            // A fresh run, not resumed from a checkpoint, puts the player at a fixed start point.
            if (!CampaignResume.ResumedThisScene)
                PlayerMovement.instance.TeleportTo(new Vector3(0, 1, -17));
            Ready = true;
            CampaignResume.Capture("arrival");
            if (Lab) {
                // Lab runs fix the camera on a point near the map centre with a set zoom, giving
                // steady overview screenshots.
                var camera = Object.FindObjectOfType<CameraRig>();
                var target = new GameObject("Ixlaza overview target");
                target.transform.position = new Vector3(0, 0, 3);
                camera.overrideCameraTarget = target.transform;
                camera.overrideZoom = 3.5f;
            }
            yield return new WaitForSecondsRealtime(3f);
        }
        // Reports and screenshots are written only in lab or inspect runs, whose DataRoot is under
        // the game root.
        if (!(Lab || Inspect) || !ActiveMap || !scene.IsValid() || !scene.isLoaded) yield break;
        // The report lists root objects, build slots with their upgrade costs, pathfinding graphs
        // with node counts, enemy waves, and ground, rock and grass materials by name.
        var output = new StringBuilder();
        output.AppendLine("ROOTS");
        foreach (var root in scene.GetRootGameObjects()) output.AppendLine(root.name);
        output.AppendLine("BUILDINGS");
        foreach (var slot in Object.FindObjectsOfType<BuildSlot>(true))
            output.AppendLine(slot.name + " | " + slot.buildingName + " | " +
                              slot.transform.position + " | level=" + slot.Level + " | costs=" +
                              string.Join(",", slot.upgrades.Select(u => u.cost)));
        output.AppendLine("GRAPHS");
        foreach (var graph in AstarPath.active.data.graphs)
            output.AppendLine(graph.graphIndex + " | " + graph.name + " | " +
                              graph.GetType().Name + " | nodes=" + graph.CountNodes());
        output.AppendLine("WAVES");
        foreach (var wave in EnemySpawner.instance.waves)
            output.AppendLine(string.Join("; ", wave.spawns.Select(s =>
                s.enemyPrefab.name + " count=" + s.count + " gold=" + s.goldCoins +
                " line=" + s.spawnLine.name)));
        output.AppendLine("MATERIALS");
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>().Where(m =>
                     m.name.IndexOf("Ground", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.name.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     m.name.IndexOf("Grass", System.StringComparison.OrdinalIgnoreCase) >= 0))
            output.AppendLine(material.name + " | " + material.shader.name);
        System.IO.File.WriteAllText(System.IO.Path.Combine(DataRoot, "scene-inspection.txt"), output.ToString());
        if (FogOfWar.Instance)
            System.IO.File.WriteAllText(System.IO.Path.Combine(DataRoot, "fog-inspection.txt"),
                FogOfWar.Instance.Describe());
        if (GateDefense.Instance)
            System.IO.File.WriteAllText(System.IO.Path.Combine(DataRoot, "gate-inspection.txt"),
                GateDefense.Instance.Describe());
        // The screenshot is written at the end of the current frame, under a file name that
        // depends on the mode.
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(DataRoot,
            Inspect ? "inspection.png" : "ixlaza.png"));
        Logger.LogInfo("Scene inspection complete.");
    }
    void OnDestroy() {
        // An active campaign session is ended before the loadout cancel, the event unsubscribe and
        // the removal of every patch with this plugin's id.
        if (ActiveMap) CampaignResume.End();
        CancelNativeLoadout();
        SceneManager.sceneLoaded -= OnSceneLoaded;
        new Harmony("ixlaza.mountainfrontier").UnpatchSelf();
        IxlazaUI.Dispose();
    }
    /// <summary>
    /// On quit an active run saves an "exit" checkpoint.
    /// </summary>
    void OnApplicationQuit() { if (ActiveMap) CampaignResume.Capture("exit"); }
    internal void ReturnToTitle() {
        // Does nothing while a scene transition is running. TransitionToScene is not public, so it
        // is called by reflection.
        if (!SceneTransitionManager.instance || SceneTransitionManager.instance.SceneTransitionIsRunning) return;
        LoadError = null;
        if (nativeSelectionOpen) CancelNativeLoadout();
        AccessTools.Method(typeof(SceneTransitionManager), "TransitionToScene")
            .Invoke(SceneTransitionManager.instance, new object[] { "_StartMenu" });
    }
    internal void ReportLoadError(string message, System.Exception error = null) {
        // The message is always stored; an exception, when given, is only logged.
        LoadError = message;
        if (error != null) Logger.LogError($"{message} {error}");
    }
    /// <summary>
    /// Unity may call OnGUI several times per frame, once for each GUI event.
    /// </summary>
    void OnGUI() => IxlazaUI.Draw(this);
}

}
