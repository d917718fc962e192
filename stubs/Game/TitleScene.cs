// The stand-in game's title scene `_StartMenu` (and the level-select scene `_LevelSelect`, the same menu
// opened at level select), built in code: the game's managers, its menu frames and the Classic loadout screen.
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Builds the title and level-select menus in code. On the first build, when no PerkManager exists,
/// one object kept across scene loads receives the game state, perks (eight equippables, with
/// meta-level gates on all but Bow and Sword, and Bow equipped), the Nordfels level, the
/// transition, frame and save managers, and three font assets. Each build then adds inactive title,
/// level-select and loadout frames and passes the first two to SetMenu along with the levelSelect
/// flag.
/// </summary>
internal static class TitleScene
{
    internal static void Build() => Build(false);
    internal static void BuildLevelSelect() => Build(true);

    static void Build(bool levelSelect)
    {
        // The managers and assets outlive scenes, as the game's own do; they are made on the first load.
        if (!PerkManager.instance) Managers();
        var title = Frame("Title Frame");
        Button(title, "Play", () => SceneTransitionManager.instance.TransitionFromNullToLevelSelect());
        Button(title, "Quit", Application.Quit);
        var select = Frame("Level Select Frame");
        var loadout = new GameObject("Loadout Frame");
        loadout.AddComponent<UIFrame>();
        loadout.AddComponent<LoadoutUIHelper>().mode = LocalGamestate.GameMode.Classic;
        loadout.AddComponent<ResetLoadoutOnCancel>();
        loadout.SetActive(false);
        title.gameObject.SetActive(false);
        select.gameObject.SetActive(false);
        UIFrameManager.instance.SetMenu(title, select, levelSelect);
    }

    static UIFrame Frame(string name) => new GameObject(name).AddComponent<UIFrame>();

    static void Button(UIFrame frame, string text, UnityAction action)
    {
        var button = new GameObject(text).AddComponent<UIElementPlaceholder>();
        button.transform.SetParent(frame.transform, false);
        button.onApply.AddListener(action);
    }

    static void Managers()
    {
        var managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        managers.AddComponent<LocalGamestate>();
        var perks = managers.AddComponent<PerkManager>();
        perks.level = 1;
        // Equippables with the meta level that unlocks them (0: from the start).
        void Add<T>(string name, int metaLevel) where T : Equippable
        {
            var item = ScriptableObject.CreateInstance<T>();
            item.name = item.displayName = name;
            if (metaLevel > 0)
            {
                item.unlockRequirement = Equippable.UnlockRequirement.BuyWithMetaLevel;
                perks.metaLevelByPerk[item] = metaLevel;
            }
            perks.allEquippables.Add(item);
        }
        Add<EquippableWeapon>("Bow", 0);
        Add<EquippableWeapon>("Sword", 0);
        Add<EquippableWeapon>("Spear", 3);
        Add<EquippablePerk>("Sharp Arrows", 1);
        Add<EquippablePerk>("Sturdy Walls", 2);
        Add<EquippablePerk>("Elite Towers", 4);
        Add<EquippableMutation>("Hard Winter", 2);
        Add<EquippableMutation>("Swift Foes", 5);
        PerkManager.SetEquipped(perks.allEquippables[0], true);

        var levels = managers.AddComponent<LevelProgressManager>();
        var nordfels = ScriptableObject.CreateInstance<LevelInfo>();
        nordfels.name = "Nordfels";
        nordfels.sceneName = nordfels.displayName = "Nordfels";
        nordfels.useSubtitle = nordfels.useModeDescription = true;
        nordfels.quests.Add(new Quest());
        levels.levels.Add(nordfels);
        levels.SceneNameToLevelData["Nordfels"] = new LevelData();
        LevelInteractor.lastActiveLevelInfo = nordfels;

        managers.AddComponent<SceneTransitionManager>();
        managers.AddComponent<UIFrameManager>();
        managers.AddComponent<SaveLoadManager>();

        foreach (var font in new[] { "UnifrakturCook-Bold SDF", "CormorantGaramond-Regular SDF", "CormorantGaramond-Italic SDF" })
        {
            var asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = font;
            asset.sourceFontFile = new Font { name = font.Replace(" SDF", "") };
        }
    }
}
