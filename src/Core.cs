/*
 * Harmony patches redirect the game's save, progress, level-info, scene-transition and
 * end-of-match code while a custom map is active, gated by static flags on Plugin such as
 * ActiveMap, Lab and Inspect. Each boolean prefix returns true to let the original method run, or
 * false to skip it and use whatever was assigned to __result. The custom map plays inside the
 * Nordfels scene but is listed as Ixlaza, so several patches match either name. ProfileStorage
 * derives a per-installation data folder from a hash of the config and plugin paths.
 */
using System;
using NGS.MeshFusionPro;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

[HarmonyPatch(typeof(Thronefall.SaveServices.SteamSaveServices), "GetFullSavePath")]
internal static class LabSavePath
{
    /// <summary>
    /// In Lab mode every save path is rebuilt under a LabProfile folder in DataRoot, keeping only
    /// the final name component of filename.
    /// </summary>
    private static bool Prefix(string filename, ref string __result)
    {
        if (!Plugin.Lab)
            return true;

        string root = Path.Combine(Plugin.DataRoot, "LabProfile");
        // CreateDirectory does nothing when the folder exists, so calling it on every lookup
        // ensures the returned path's parent is there.
        Directory.CreateDirectory(root);
        __result = Path.Combine(root, Path.GetFileName(filename));
        return false;
    }
}

[HarmonyPatch(typeof(LocalMatchSaveLoad), "Awake")]
internal static class NoVanillaMatchLoad
{
    private static void Prefix(LocalMatchSaveLoad __instance)
    {
        if (Plugin.ActiveMap)
        {
            // Setting the flag in a prefix means Awake already runs with automatic save loading
            // turned off on the custom map.
            __instance.disableAutomaticSaveLoading = true;
        }
    }
}

[HarmonyPatch(typeof(SaveLoadManager), "SaveGame")]
internal static class NoCampaignProgress
{
    /// <summary>
    /// Outside a custom map SaveGame always runs; on one it runs only in Lab mode.
    /// </summary>
    private static bool Prefix() => !Plugin.ActiveMap || Plugin.Lab;
}

[HarmonyPatch(typeof(MeshFusionSource), "AssignToController")]
internal static class KeepMeshesMovable
{
    /// <summary>
    /// On a custom map fusion is skipped unless Inspect is on, so meshes stay as separate movable
    /// objects.
    /// </summary>
    private static bool Prefix() => !Plugin.ActiveMap || Plugin.Inspect;
}

[HarmonyPatch(typeof(EnemySpawner), "Start")]
internal static class KeepAuthoredWaves
{
    private static void Prefix(EnemySpawner __instance)
    {
        // Waves are replaced only on a non-Inspect custom run with authored waves; a null
        // AuthoredWaves keeps the scene's own waves.
        if (!Plugin.ActiveMap || Plugin.Inspect || MapBuilder.AuthoredWaves == null)
            return;

        __instance.waves = MapBuilder.AuthoredWaves;
        // A resumed run already owns its gold, so opening the scene must not
        // restock it.
        if (!CampaignResume.Restoring)
            __instance.goldBalanceAtStart = CampaignBalance.StartingGold;
    }
}

[HarmonyPatch(typeof(LevelProgressManager), "GetLevelDataForScene")]
internal static class SeparateMapProgress
{
    private static bool Prefix(string _sceneName, ref LevelData __result)
    {
        // The custom map runs in the Nordfels scene, while the level menu lists it as Ixlaza,
        // so both names must return the map's own progress.
        if (!(_sceneName == "Nordfels" && Plugin.ActiveMap) &&
            !(_sceneName == "Ixlaza" &&
              Plugin.Instance && Plugin.Instance.NativeSelectionOpen)) return true;

        // Both accepted cases, Nordfels during a run and Ixlaza while the native selection is
        // open, get the same MapProgress object.
        __result = Plugin.MapProgress;
        return false;
    }
}

[HarmonyPatch(typeof(LevelProgressManager), "AreAllBuildOptionsUnlockedInThisLevel")]
internal static class BuildingOptions
{
    private static bool Prefix(ref bool __result)
    {
        if (!Plugin.ActiveMap)
            return true;

        // On a custom map every build option reports as unlocked.
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(LevelProgressManager), "GetLevelInfoFromSceneName")]
internal static class CustomMapInfo
{
    private static bool Prefix(string _sceneName, ref LevelInfo __result)
    {
        if (_sceneName != "Ixlaza" ||
            !(Plugin.Instance && Plugin.Instance.NativeSelectionOpen)) return true;

        __result = Plugin.MapInfo;
        return false;
    }

    private static void Postfix(string _sceneName, ref LevelInfo __result)
    {
        // The original first finds the Nordfels LevelInfo; PrepareMapInfo receives it before
        // MapInfo replaces the result, and a falsy result is left untouched.
        if (!Plugin.ActiveMap || _sceneName != "Nordfels" || !__result)
            return;

        Plugin.PrepareMapInfo(__result);
        __result = Plugin.MapInfo;
    }
}

[HarmonyPatch(typeof(MatchSaveLoadHandler), "TryLoadRun")]
internal static class NativeMenuFreshRun
{
    private static bool Prefix(string mapName)
    {
        if (mapName != "Ixlaza" ||
            !(Plugin.Instance && Plugin.Instance.NativeSelectionOpen)) return true;

        // Keep the map bookkeeping but prevent an accidental campaign resume
        // while this is the native menu's map.
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentMap").SetValue(null, "Ixlaza");
        // Both fields are set through reflection with a null instance, so they are static; with
        // currentSave cleared and the original skipped, no saved run is attached.
        AccessTools.Field(typeof(MatchSaveLoadHandler), "currentSave").SetValue(null, null);
        return false;
    }
}

[HarmonyPatch(typeof(SceneTransitionManager), "TransitionFromLevelSelectToLevel")]
internal static class StartNativeIxlaza
{
    /// <summary>
    /// StartNativeSelection decides whether it takes over the level start; when it returns true the
    /// vanilla transition is skipped, and with no Plugin instance the original always runs.
    /// </summary>
    private static bool Prefix(string _levelname) =>
        !(Plugin.Instance && Plugin.Instance.StartNativeSelection(_levelname));
}

[HarmonyPatch(typeof(LevelInfo), "get_LocalizedDisplayName")]
internal static class CustomMapName
{
    private static bool Prefix(LevelInfo __instance, ref string __result)
    {
        if (__instance.sceneName != "Ixlaza")
            return true;

        // Any LevelInfo whose scene is Ixlaza shows this literal name instead of a localized
        // lookup.
        __result = "Ixlaza";
        return false;
    }
}

[HarmonyPatch(typeof(SceneTransitionManager), "TransitionToScene")]
internal static class EndCustomSession
{
    private static bool Prefix(string _scenename)
    {
        // A transition already running passes straight through, so the checks below act only on
        // the request that starts one.
        if (SceneTransitionManager.instance.SceneTransitionIsRunning)
            return true;

        // Returning to Nordfels during a ready custom run is cancelled when PrepareTransition
        // returns false; any other destination ends the custom run before the original transition
        // proceeds.
        if (_scenename == "Nordfels" && Plugin.ActiveMap && Plugin.Ready &&
            !CampaignRestart.PrepareTransition())
            return false;

        if (_scenename != "Nordfels" && Plugin.ActiveMap)
            Plugin.Instance.EndCustomRun();

        return true;
    }
}

[HarmonyPatch(typeof(BuildingMeshTracker), "FreezeMeshWithDelay")]
internal static class KeepBuildingRenderersLive
{
    private static bool Prefix() => !Plugin.ActiveMap || Plugin.Inspect;
}

[HarmonyPatch(typeof(EndOfMatchScoreUIHelper), "FillUpXPBar")]
internal static class KeepVanillaExperience
{
    private static void Prefix(ref int xp)
    {
        // Zeroing the argument makes the bar gain nothing from a custom-map result.
        if (Plugin.ActiveMap)
            xp = 0;
    }
}

[HarmonyPatch(typeof(MatchSaveLoadHandler), "get_SavePath")]
internal static class CustomRunPath
{
    private static bool Prefix(ref string __result)
    {
        if (!Plugin.ActiveMap)
            return true;

        // Custom-map runs keep their match state in one fixed file under DataRoot.
        __result = Path.Combine(Plugin.DataRoot, "Ixlaza-run.json");
        return false;
    }
}

internal static class ProfileStorage
{
    private static string root;
    /// <summary>
    /// Computed on first access and cached in root afterwards.
    /// </summary>
    internal static string Root =>
        root ?? (root = Resolve(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Paths.ConfigPath, Paths.PluginPath));

    internal static string Resolve(string localData, string configPath, string pluginPath)
    {
        if (string.IsNullOrWhiteSpace(localData))
            throw new InvalidOperationException(
                "Ixlaza requires a writable local application-data folder.");

        // Example: the two normalized paths joined by a newline are hashed with SHA-256, and the
        // first 24 hex digits, lowercased, name the folder, giving localData/Ixlaza/profiles/<24
        // hex>; different installations get separate folders.
        string identity = Normalize(configPath) + "\n" + Normalize(pluginPath);
        using var sha = System.Security.Cryptography.SHA256.Create();
        string hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(identity)))
            .Replace("-", "").Substring(0, 24).ToLowerInvariant();
        return Path.Combine(
            Path.GetFullPath(localData), "Ixlaza", "profiles", hash);
    }

    private static string Normalize(string path)
    {
        string full = Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // With backslash separators paths are upper-cased, so C:\Game\ and c:\game produce the
        // same hash; trailing separators are trimmed for the same reason.
        return Path.DirectorySeparatorChar == '\\' ? full.ToUpperInvariant() : full;
    }
}
