// Stand-in for the host game's own title-scene and run-setup types (scene transitions, UI frames, the
// loadout screen, perks, level progress, match and profile saves): a plain stand-in that lets the plug-in's
// code run, not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Thronefall.SaveServices
{
    public partial class SteamSaveServices
    {
        // The game's own saves live in <game root>/Saves.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetFullSavePath(string filename)
        {
            string folder = Path.Combine(Directory.GetCurrentDirectory(), "Saves");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, filename);
        }
    }
}

public partial class InteractorBase : MonoBehaviour
{
}

public partial class Equippable : ScriptableObject
{
    public string displayName;
    public Equippable.UnlockRequirement unlockRequirement;
    // Unlocked once the profile's meta level reaches the item's level; items without one are always unlocked.
    public bool IsUnlocked => !PerkManager.instance || !PerkManager.instance.metaLevelByPerk.TryGetValue(this, out int level)
        || PerkManager.instance.level >= level;
    public enum UnlockRequirement { None, BuyWithMetaLevel }
}
public partial class EquippableWeapon : Equippable { }
public partial class EquippablePerk : Equippable { }
public partial class EquippableMutation : Equippable { }

[Serializable]
public partial class LevelData
{
    public List<int> dayToDayScore = new();
    public List<int> dayToDayNetworth = new();
}

public partial class Quest
{
}

public partial class LevelInfo : ScriptableObject
{
    public string sceneName;
    public string displayName;
    public bool ignoreSaves;
    public bool useSubtitle;
    public bool useModeDescription;
    public bool allBuildingChoicesUnlocked;
    public List<Equippable> fixedLoadout = new();
    public List<Quest> quests = new();
    public bool HasFixedLoadout => fixedLoadout != null && fixedLoadout.Count > 0;
    public string LocalizedDisplayName { [MethodImpl(MethodImplOptions.NoInlining)] get => TextTranslator.Translate(displayName); }
}

public partial class LevelInteractor : InteractorBase
{
    public static LevelInfo lastActiveLevelInfo;
}

public partial class LevelProgressManager : MonoBehaviour
{
    public static LevelProgressManager instance;
    public Dictionary<string, LevelData> SceneNameToLevelData = new();
    internal readonly List<LevelInfo> levels = new();

    void Awake() => instance = this;

    // Like the game, asking for a level's data makes its progress entry when it has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public LevelData GetLevelDataForScene(string _sceneName)
    {
        if (!SceneNameToLevelData.TryGetValue(_sceneName, out var data))
            SceneNameToLevelData[_sceneName] = data = new LevelData();
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public LevelInfo GetLevelInfoFromSceneName(string _sceneName) => levels.FirstOrDefault(l => l.sceneName == _sceneName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AreAllBuildOptionsUnlockedInThisLevel() =>
        GetLevelInfoFromSceneName(SceneManager.GetActiveScene().name)?.allBuildingChoicesUnlocked ?? false;
}

public partial class PerkManager : MonoBehaviour
{
    public static PerkManager instance;
    public List<Equippable> allEquippables = new();
    public int level;
    public Dictionary<Equippable, int> metaLevelByPerk = new();
    public GameObject godOfAfterlifeEnemy;
    public bool EliteTowersEquipped => CurrentlyEquipped.Any(e => e && e.displayName == "Elite Towers");
    public List<Equippable> CurrentlyEquipped { get; } = new();

    void Awake() => instance = this;

    public static void ClearAllEquipped() => instance.CurrentlyEquipped.Clear();

    public static void SetEquipped(Equippable equippable, bool equipped)
    {
        instance.CurrentlyEquipped.Remove(equippable);
        if (equipped) instance.CurrentlyEquipped.Add(equippable);
    }

    public static bool IsEquipped(Equippable equippable) => instance.CurrentlyEquipped.Contains(equippable);
}

public partial class LocalGamestate : MonoBehaviour
{
    public static LocalGamestate Instance;
    public LocalGamestate.State CurrentState { get; internal set; }
    // The player can move only while a match runs.
    public bool PlayerFrozen { [MethodImpl(MethodImplOptions.NoInlining)] get => CurrentState != State.InGame; }
    public static LocalGamestate.GameMode SelectedGameMode;
    public enum GameMode { Classic }
    public enum State { preparation, InGame }

    void Awake() => Instance = this;
}

/// <summary>A match in progress: the loadout and every saved entity value by path.</summary>
[Serializable]
public partial class MatchSave
{
    public bool hadRestarts;
    public int highestScoreThisRun;
    // A new match save records the loadout the match is played with.
    [NonSerialized] public List<Equippable> currentLoadout = PerkManager.instance ? new(PerkManager.instance.CurrentlyEquipped) : new();
    [SerializeField] private List<string> currentLoadoutAsString = new();
    [NonSerialized] private Dictionary<string, object> savedEntities = new();
    // savedEntities in a form JsonUtility writes: each value as "<type>\n<json>".
    [SerializeField] private List<string> savedEntityPaths = new();
    [SerializeField] private List<string> savedEntityValues = new();

    // Values are written field by field, as Unity serializes them (a Vector3 is {"x":..,"y":..,"z":..}).
    static readonly JsonSerializerOptions Fields = new()
    {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers = { info => {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                foreach (var property in info.Properties.Where(p => p.AttributeProvider is System.Reflection.PropertyInfo).ToList())
                    info.Properties.Remove(property);
            } }
        }
    };

    /// <summary>What a SaveLoadEntity stores; read back with TryLoadValue.</summary>
    internal void SaveValue(string path, object value) => savedEntities[path] = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConvertObjectDataToStrings()
    {
        currentLoadoutAsString = currentLoadout.Select(e => e.displayName).ToList();
        savedEntityPaths = savedEntities.Keys.ToList();
        savedEntityValues = savedEntities.Values
            .Select(v => v.GetType().AssemblyQualifiedName + "\n" + JsonSerializer.Serialize(v, v.GetType(), Fields)).ToList();
    }

    /// <summary>Rebuilds the objects from the saved strings and equips the saved loadout.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConvertStringsToObjectData()
    {
        currentLoadout = currentLoadoutAsString
            .Select(name => PerkManager.instance.allEquippables.First(e => e.displayName == name)).ToList();
        PerkManager.ClearAllEquipped();
        foreach (var equippable in currentLoadout) PerkManager.SetEquipped(equippable, true);
        savedEntities = new();
        for (int i = 0; i < savedEntityPaths.Count; i++)
        {
            string[] parts = savedEntityValues[i].Split('\n', 2);
            savedEntities[savedEntityPaths[i]] = JsonSerializer.Deserialize(parts[1], Type.GetType(parts[0], true), Fields);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryLoadValue<T>(string path, ref T value)
    {
        if (!savedEntities.TryGetValue(path, out object stored)) return false;
        value = stored is T same ? same : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(stored, stored.GetType(), Fields), Fields);
        return true;
    }
}

/// <summary>The game's one run save: which map it belongs to and the match saved at the last dawn.</summary>
public static partial class MatchSaveLoadHandler
{
    public static bool OverwriteCurrentSave;
    public static MatchSave CurrentSave => currentSave;
    private static string currentMap;
    private static MatchSave currentSave;
    private static string SavePath { [MethodImpl(MethodImplOptions.NoInlining)] get => new Thronefall.SaveServices.SteamSaveServices().GetFullSavePath("CurrentRun.json"); }

    // The file holds the map name on its first line and the match as JSON after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveRun()
    {
        if (currentSave == null) return;
        currentSave.ConvertObjectDataToStrings();
        File.WriteAllText(SavePath, currentMap + "\n" + JsonUtility.ToJson(currentSave));
    }

    // A finished run can no longer be continued.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MarkRunCompleteAndSave()
    {
        currentSave = null;
        if (File.Exists(SavePath)) File.Delete(SavePath);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetToTutorialMap()
    {
        currentMap = "Tutorial";
        currentSave = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetPathFromIdentifierAndGUID(string identifier, string guid) => guid + "/" + identifier;

    /// <summary>Selects the map and picks up its saved run, if the save file belongs to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TryLoadRun(string mapName)
    {
        currentMap = mapName;
        currentSave = null;
        if (!File.Exists(SavePath)) return;
        string[] parts = File.ReadAllText(SavePath).Split('\n', 2);
        if (parts[0] == mapName && parts.Length == 2) currentSave = JsonUtility.FromJson<MatchSave>(parts[1]);
    }
}

/// <summary>Writes the player's profile (meta level, loadout, level progress) on each scene load and on quit.</summary>
public partial class SaveLoadManager : MonoBehaviour
{
    void Awake() => SceneManager.sceneLoaded += (scene, mode) => SaveGame();
    void OnApplicationQuit() => SaveGame();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveGame()
    {
        var perks = PerkManager.instance;
        File.WriteAllLines(new Thronefall.SaveServices.SteamSaveServices().GetFullSavePath("Profile.txt"), new[] {
            "level=" + perks.level,
            "equipped=" + string.Join(",", perks.CurrentlyEquipped.Select(e => e.displayName)),
            "levels=" + string.Join(",", LevelProgressManager.instance.SceneNameToLevelData.Keys) });
    }
}

public partial class TextTranslator
{
    // The stand-in has one language; keys are their own text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string Translate(string locaKey) => locaKey;
}

/// <summary>
/// Scene changes: every transition runs through TransitionToScene, which keeps SceneTransitionIsRunning
/// true from the request until two frames after the new scene loaded.
/// </summary>
public partial class SceneTransitionManager : MonoBehaviour
{
    public static SceneTransitionManager instance;
    public SceneTransitionManager.SceneState CurrentSceneState { get; private set; }
    public bool SceneTransitionIsRunning { get; private set; }
    public enum SceneState { Title, LevelSelect, GameScene }
    internal const string Title = "_StartMenu", LevelSelect = "_LevelSelect";

    void Awake()
    {
        instance = this;
        SceneManager.sceneLoaded += (scene, mode) =>
        {
            CurrentSceneState = scene.name == Title ? SceneState.Title
                : scene.name == LevelSelect ? SceneState.LevelSelect : SceneState.GameScene;
            LocalGamestate.Instance.CurrentState = CurrentSceneState == SceneState.GameScene
                ? LocalGamestate.State.InGame : LocalGamestate.State.preparation;
        };
    }

    public void RestartCurrentLevel() => TransitionToScene(SceneManager.GetActiveScene().name);
    public void TransitionFromNullToLevel(string _levelname) => TransitionToScene(_levelname);
    public void TransitionFromNullToLevelSelect() => TransitionToScene(LevelSelect);
    public void TransitionFromEndScreenToLevelSelect() => TransitionToScene(LevelSelect);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransitionFromLevelSelectToLevel(string _levelname) => TransitionToScene(_levelname);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TransitionToScene(string _scenename)
    {
        if (SceneTransitionIsRunning) return;
        SceneTransitionIsRunning = true;
        StartCoroutine(Transition(_scenename));
    }

    IEnumerator Transition(string scene)
    {
        yield return null;
        SceneManager.LoadScene(scene);
        yield return null;
        yield return null;
        SceneTransitionIsRunning = false;
    }
}

public partial class UIElementPlaceholder : MonoBehaviour
{
    public UnityEvent onApply = new();
}

public partial class TFUIEquippable : UIElementPlaceholder
{
    public Equippable Data { get; internal set; }
    public bool Locked => !Data.IsUnlocked;
}

/// <summary>A menu page; its buttons are the UIElementPlaceholders below it, named by their text.</summary>
public partial class UIFrame : MonoBehaviour
{
    public UnityEvent onActivate = new();
    public UnityEvent onApply = new();
    public UnityEvent onDeactivate = new();
    UIElementPlaceholder selected;

    public void Apply()
    {
        if (selected) selected.onApply.Invoke();
        onApply.Invoke();
    }

    public void Select(UIElementPlaceholder element) => selected = element;
}

/// <summary>One frame is active at a time; opening one keeps the previous to return to when it closes.</summary>
public partial class UIFrameManager : MonoBehaviour
{
    public static UIFrameManager instance;
    public UIFrame ActiveFrame => activeFrame;
    UIFrame activeFrame;
    private UIFrame titleFrame;
    private UIFrame levelSelectFrame;
    readonly List<UIFrame> previous = new();

    void Awake() => instance = this;

    /// <summary>A title or level-select scene hands over its menu frames and shows one of them.</summary>
    internal void SetMenu(UIFrame title, UIFrame levelSelect, bool showLevelSelect)
    {
        titleFrame = title;
        levelSelectFrame = levelSelect;
        previous.Clear();
        activeFrame = null;
        ChangeActiveFrame(showLevelSelect ? levelSelect : title);
    }

    public void ChangeActiveFrame(UIFrame frame)
    {
        if (ActiveFrame)
        {
            Deactivate(ActiveFrame);
            previous.Add(ActiveFrame);
        }
        activeFrame = frame;
        frame.gameObject.SetActive(true);
        frame.onActivate.Invoke();
    }

    public void CloseActiveFrame()
    {
        if (ActiveFrame) Deactivate(ActiveFrame);
        previous.RemoveAll(f => !f);
        activeFrame = previous.LastOrDefault();
        if (!ActiveFrame) return;
        previous.RemoveAt(previous.Count - 1);
        ActiveFrame.gameObject.SetActive(true);
        ActiveFrame.onActivate.Invoke();
    }

    public void CloseAllFrames()
    {
        if (ActiveFrame) Deactivate(ActiveFrame);
        previous.Clear();
        activeFrame = null;
    }

    static void Deactivate(UIFrame frame)
    {
        frame.onDeactivate.Invoke();
        frame.gameObject.SetActive(false);
    }

    /// <summary>Opens the in-match loadout frame of the loaded map at once.</summary>
    public static void OpenInMapPerkSelect()
    {
        var helper = UnityEngine.Object.FindObjectsOfType<LoadoutUIHelper>(true).First(h => h.inMatch);
        helper.BufferCurrentLoadout();
        instance.ChangeActiveFrame(helper.frame);
    }
}

/// <summary>
/// The loadout screen on its frame's object: a grid each of weapons, perks and mutations (a button per
/// equippable), Play and Back. Applying a weapon equips it in place of the worn one; a perk or mutation
/// toggles. Play starts the selected level, or in a match restarts it.
/// </summary>
public partial class LoadoutUIHelper : MonoBehaviour
{
    public UIFrame frame;
    public bool inMatch;
    public LocalGamestate.GameMode mode;
    public GridLayoutGroup weaponsParent;
    public GridLayoutGroup perksParent;
    public GridLayoutGroup mutatorsParent;
    public UIElementPlaceholder playButton;
    internal List<Equippable> buffered;

    void Awake()
    {
        if (!frame) frame = GetComponent<UIFrame>();
        weaponsParent = Grid("Weapons", e => e is EquippableWeapon);
        perksParent = Grid("Perks", e => e is EquippablePerk);
        mutatorsParent = Grid("Mutations", e => e is EquippableMutation);
        playButton = Button<UIElementPlaceholder>("Play", transform);
        playButton.onApply.AddPersistentListener(this, nameof(StartLevel));
        Button<UIElementPlaceholder>("Back", transform).onApply.AddListener(() => UIFrameManager.instance.CloseActiveFrame());
        // Opening the screen for a level looks for that level's saved run.
        frame.onActivate.AddListener(() =>
        {
            if (!inMatch && LevelInteractor.lastActiveLevelInfo) MatchSaveLoadHandler.TryLoadRun(LevelInteractor.lastActiveLevelInfo.sceneName);
        });
    }

    GridLayoutGroup Grid(string name, Func<Equippable, bool> kind)
    {
        var grid = new GameObject(name).AddComponent<GridLayoutGroup>();
        grid.transform.SetParent(transform, false);
        foreach (var equippable in PerkManager.instance.allEquippables.Where(kind))
        {
            var button = Button<TFUIEquippable>(equippable.displayName, grid.transform);
            button.Data = equippable;
            button.onApply.AddListener(() => Choose(button));
        }
        return grid;
    }

    static T Button<T>(string text, Transform parent) where T : UIElementPlaceholder
    {
        var button = new GameObject(text).AddComponent<T>();
        button.transform.SetParent(parent, false);
        return button;
    }

    static void Choose(TFUIEquippable button)
    {
        if (button.Locked) return;
        if (button.Data is EquippableWeapon)
        {
            foreach (var worn in PerkManager.instance.CurrentlyEquipped.OfType<EquippableWeapon>().ToList())
                PerkManager.SetEquipped(worn, false);
            PerkManager.SetEquipped(button.Data, true);
        }
        else PerkManager.SetEquipped(button.Data, !PerkManager.IsEquipped(button.Data));
    }

    public void StartLevel()
    {
        if (inMatch) SceneTransitionManager.instance.RestartCurrentLevel();
        else SceneTransitionManager.instance.TransitionFromLevelSelectToLevel(LevelInteractor.lastActiveLevelInfo.sceneName);
    }

    public void BufferCurrentLoadout() => buffered = new List<Equippable>(PerkManager.instance.CurrentlyEquipped);
}

/// <summary>Leaving the loadout frame without Play puts back the loadout buffered when it opened.</summary>
public partial class ResetLoadoutOnCancel : MonoBehaviour
{
    bool locked;

    void Awake()
    {
        var frame = GetComponent<UIFrame>();
        frame.onActivate.AddListener(() => locked = false);
        frame.onDeactivate.AddListener(() =>
        {
            var helper = GetComponent<LoadoutUIHelper>();
            if (locked || helper.buffered == null) return;
            PerkManager.ClearAllEquipped();
            foreach (var equippable in helper.buffered) PerkManager.SetEquipped(equippable, true);
        });
    }

    public void LockInLoadout() => locked = true;
}
