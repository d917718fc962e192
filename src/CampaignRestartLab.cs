/*
 * Runs a scripted regression of the native New Game and Retry Day buttons on an isolated lab map,
 * writing PASS and FAIL lines to restart-test.txt under the data root. Run checks the
 * preconditions and keeps Running set for the whole coroutine. RunIsolated buys the castle and
 * saves a preparation checkpoint. It then drives the buttons through a cancelled New Game, retries
 * in preparation and at night, recovery from the backup alone, refused corrupt, incompatible and
 * mismatched saves, and two confirmed New Games. Between steps it yields frames or waits for the
 * reloaded map to become playable.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

internal static class CampaignRestartLab
{
    internal static bool Running { get; private set; }

    internal static IEnumerator Run(Plugin plugin)
    {
        // A building already above level 0 would make the castle-level and reset checks below
        // meaningless.
        if (!Plugin.Lab || !Plugin.Ready || MapBuilder.KeptBuildings.Any(s => s.Level > 0))
            throw new InvalidOperationException("Restart fixture requires a fresh isolated map.");
        Running = true;
        // The isolated run is stepped here rather than nested, so the finally clears Running even
        // if it throws.
        var run = RunIsolated(plugin);
        try { while (run.MoveNext()) yield return run.Current; }
        finally { Running = false; }
    }

    static IEnumerator RunIsolated(Plugin plugin)
    {
        var report = new StringBuilder("Native New Game / Retry Day regression, isolated owned game\n");
        BalanceLab.VerifyInputQuarantine(report);
        int checks = 0, failures = 0;
        // The whole report is rewritten after every check, so a run that stops partway still
        // leaves its results so far on disk.
        void Check(bool value, string label)
        {
            checks++; if (!value) failures++;
            report.AppendLine((value ? "PASS " : "FAIL ") + label);
            File.WriteAllText(Path.Combine(Plugin.DataRoot, "restart-test.txt"), report.ToString());
        }
        IEnumerator WaitForMap()
        {
            // The realtime clock keeps counting regardless of timeScale. The loop ends when the
            // map is ready with no transition running, or after 45 seconds, and the final state is
            // recorded as a check either way.
            var deadline = Time.realtimeSinceStartup + 45;
            while ((!Plugin.Ready || SceneTransitionManager.instance.SceneTransitionIsRunning)
                && Time.realtimeSinceStartup < deadline) yield return null;
            Check(Plugin.Ready && !SceneTransitionManager.instance.SceneTransitionIsRunning,
                "reloaded map becomes playable within 45 seconds");
        }
        // Uses the same filter as CampaignRestart.OpenNewRun so that both find the same frame.
        // First throws if no helper matches.
        static LoadoutUIHelper Loadout() => Resources.FindObjectsOfTypeAll<LoadoutUIHelper>().First(h => h
            && h.inMatch && h.mode == LocalGamestate.GameMode.Classic && h.frame
            && h.gameObject.scene.IsValid() && h.gameObject.scene.isLoaded);

        var retry = Resources.FindObjectsOfTypeAll<EndscreenRetryHelper>().First(h => h && h.gameObject.scene.IsValid() && h.gameObject.scene.isLoaded);
        var castle = MapBuilder.KeptBuildings.Single(s => s.buildingName == "Castle Center");
        LabCommands.Buy(castle, true);
        for (int i = 0; i < 8; i++) { yield return null; }
        Check(castle.Level == 1, "paid castle purchase establishes progress to preserve or reset");
        Check(CampaignResume.Capture("restart-fixture"), "preparation checkpoint saved");
        var before = CampaignResume.Read(out _);
        var balanceBefore = PlayerInteraction.instance.Balance;
        var originalLoadout = PerkManager.instance.CurrentlyEquipped.ToArray();
        // The replacement must be unlocked and not already equipped, so equipping it visibly
        // changes what a cancel has to restore.
        bool Replaceable(EquippableWeapon e) => e.IsUnlocked && !originalLoadout.Contains(e);
        var weapon = PerkManager.instance.allEquippables.OfType<EquippableWeapon>().First(Replaceable);
        static void Equip(EquippableWeapon weapon)
        {
            PerkManager.ClearAllEquipped();
            PerkManager.SetEquipped(weapon, true);
        }
        // This digest is compared later to show the tentative selection never rewrote the
        // checkpoint file.
        var checkpointDigest = CampaignStore.Digest(File.ReadAllText(CampaignResume.SavePath));
        var priorOverwrite = MatchSaveLoadHandler.OverwriteCurrentSave;

        retry.FreshStart();
        Check(CampaignRestart.SelectingNewRun && UIFrameManager.instance.ActiveFrame == Loadout().frame,
            "native New Game opens in-map loadout with explicit intent");
        Equip(weapon);
        // The next two checks treat this twelve-second realtime wait as covering an autosave.
        yield return new WaitForSecondsRealtime(12);
        Check(CampaignRestart.SelectingNewRun, "New Game intent survives an autosave interval");
        Check(CampaignStore.Digest(File.ReadAllText(CampaignResume.SavePath)) == checkpointDigest,
            "tentative loadout does not alter checkpoint");
        // Closing every frame acts like Back or Cancel. CampaignRestart.Tick cancels the selection
        // once the staged frame is no longer the active one.
        UIFrameManager.instance.CloseAllFrames();
        for (int i = 0; i < 5; i++) { yield return null; }
        Check(!CampaignRestart.SelectingNewRun, "cancel clears New Game intent");
        Check(PerkManager.instance.CurrentlyEquipped.SequenceEqual(originalLoadout), "cancel restores original weapon and perks");
        Check(MatchSaveLoadHandler.OverwriteCurrentSave == priorOverwrite, "cancel restores native overwrite state");
        var afterCancel = CampaignResume.Read(out _);
        Check(afterCancel.runId == before.runId && afterCancel.loadout.SequenceEqual(before.loadout)
            && afterCancel.sites.Select(s => s.level).SequenceEqual(before.sites.Select(s => s.level)),
            "cancel retains the campaign, saved loadout and paid building levels when autosaving resumes");

        // If the map never becomes ready, the fixture stops here, and WaitForMap has already
        // recorded that failure.
        retry.RestartLastDay(); yield return WaitForMap();
        if (!Plugin.Ready) yield break;
        Check(CampaignResume.ResumedThisScene && CampaignResume.Read(out _).runId == before.runId,
            "opening-day Retry preserves campaign identity");
        // A Wavenumber of -1 is the preparation day. After SwitchToNight it becomes 0, the first
        // night.
        Check(EnemySpawner.instance.Wavenumber == -1
            && PlayerInteraction.instance.Balance == balanceBefore && ExtendedUpgrades.Keep.Level == 1,
            "opening-day Retry preserves paid castle and exact treasury");
        DayNightCycle.Instance.SwitchToNight();
        for (int i = 0; i < 3; i++) { yield return null; }
        Check(EnemySpawner.instance.Wavenumber == 0, "actual first night starts");
        retry.RestartLastDay(); yield return WaitForMap();
        if (!Plugin.Ready) yield break;
        Check(DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day
            && EnemySpawner.instance.Wavenumber == -1, "first-night Retry returns to preparation");
        Check(PlayerInteraction.instance.Balance == balanceBefore && ExtendedUpgrades.Keep.Level == 1
            && EnemySpawner.instance.NumberOfEnemiesOnTheMap == 0, "first-night Retry preserves purchases without enemies or gold duplication");
        DayNightCycle.Instance.SwitchToNight();
        for (int i = 0; i < 3; i++) { yield return null; }

        // After this step only the .bak copy exists, so the next retry must recover from the
        // backup alone.
        File.Copy(CampaignResume.SavePath, CampaignResume.SavePath + ".bak", true);
        File.Delete(CampaignResume.SavePath);
        retry.RestartLastDay(); yield return WaitForMap();
        if (!Plugin.Ready) yield break;
        Check(CampaignResume.ResumedThisScene && CampaignResume.Read(out _).runId == before.runId,
            "battle Retry recovers a backup-only checkpoint without replacing the campaign");
        Check(PlayerInteraction.instance.Balance == balanceBefore && ExtendedUpgrades.Keep.Level == 1,
            "backup recovery retains treasury and castle");
        DayNightCycle.Instance.SwitchToNight();
        for (int i = 0; i < 3; i++) yield return null;

        // Both files are kept as bytes so the finally block can restore them exactly.
        var mainBytes = File.ReadAllBytes(CampaignResume.SavePath);
        var backupBytes = File.ReadAllBytes(CampaignResume.SavePath + ".bak");
        var mapRoot = MapBuilder.Root;
        // With both copies unreadable, the refusal must happen inside RestartLastDay itself,
        // because the checks run in the same frame and expect the same map root and no transition.
        File.WriteAllText(CampaignResume.SavePath, "invalid main fixture");
        File.WriteAllText(CampaignResume.SavePath + ".bak", "invalid backup fixture");
        try
        {
            retry.RestartLastDay();
            Check(Plugin.Ready && MapBuilder.Root == mapRoot && !SceneTransitionManager.instance.SceneTransitionIsRunning,
                "unreadable Retry stays in the current scene");
            Check(!string.IsNullOrEmpty(plugin.LoadError), "unreadable Retry gives a recovery message");
            Check(File.ReadAllText(CampaignResume.SavePath) == "invalid main fixture",
                "failed Retry does not overwrite the checkpoint");

            File.WriteAllBytes(CampaignResume.SavePath, mainBytes);
            File.WriteAllBytes(CampaignResume.SavePath + ".bak", backupBytes);
            var incompatible = CampaignResume.Read(out _);
            // Written back with the current compatibility value, the file still passes its
            // checksum, and only the layout differs.
            incompatible.layout = "different-layout-fixture";
            CampaignStore.Write(CampaignResume.SavePath, CampaignResume.Compatibility,
                CampaignJson.Write(incompatible));
            retry.RestartLastDay();
            Check(Plugin.Ready && MapBuilder.Root == mapRoot && !SceneTransitionManager.instance.SceneTransitionIsRunning,
                "checksummed incompatible layout is refused before unloading the current scene");
            Check(PerkManager.instance.CurrentlyEquipped.SequenceEqual(originalLoadout)
                && CampaignResume.Pending == null, "layout refusal preserves the live loadout and pending session state");

            File.WriteAllBytes(CampaignResume.SavePath, mainBytes);
            var mismatchedLoadout = CampaignResume.Read(out _);
            // Sets the native save's loadout field by reflection to just the replacement weapon,
            // so the stored loadout disagrees with the live one.
            var save = JsonUtility.FromJson<MatchSave>(mismatchedLoadout.native);
            AccessTools.Field(typeof(MatchSave), "currentLoadoutAsString").SetValue(save, new System.Collections.Generic.List<string> { weapon.displayName });
            mismatchedLoadout.native = JsonUtility.ToJson(save);
            CampaignStore.Write(CampaignResume.SavePath, CampaignResume.Compatibility,
                CampaignJson.Write(mismatchedLoadout));
            retry.RestartLastDay();
            Check(Plugin.Ready && MapBuilder.Root == mapRoot
                && PerkManager.instance.CurrentlyEquipped.SequenceEqual(originalLoadout),
                "mismatched saved loadout is refused without applying tentative perks");
        }
        finally
        {
            // Restores both files and clears the message even if a check throws, so the next retry
            // starts from the valid save.
            File.WriteAllBytes(CampaignResume.SavePath, mainBytes);
            File.WriteAllBytes(CampaignResume.SavePath + ".bak", backupBytes);
            plugin.ReportLoadError(null);
        }

        retry.RestartLastDay(); yield return WaitForMap();
        if (!Plugin.Ready) yield break;

        retry.FreshStart();
        Equip(weapon);
        yield return new WaitForSecondsRealtime(12);
        Loadout().playButton.onApply.Invoke();
        yield return WaitForMap();
        if (!Plugin.Ready) yield break;
        Check(!CampaignResume.ResumedThisScene && CampaignResume.Read(out _).runId != before.runId,
            "delayed New Game confirmation creates a new campaign");
        Check(MapBuilder.KeptBuildings.All(s => s.Level == 0), "New Game resets every building");
        Check(PlayerInteraction.instance.Balance == CampaignBalance.StartingGold && EnemySpawner.instance.Wavenumber == -1, "New Game resets treasury and next night");
        Check(PerkManager.instance.CurrentlyEquipped.Count == 1 && PerkManager.instance.CurrentlyEquipped.Contains(weapon), "New Game retains the confirmed replacement weapon");
        Check(!CampaignRestart.SelectingNewRun && plugin.LoadError == null, "completed restart releases pending state");

        retry.FreshStart();
        // Confirms at once, with no equip and no wait, keeping whatever loadout the previous New
        // Game left.
        Loadout().playButton.onApply.Invoke();
        yield return WaitForMap();
        Check(Plugin.Ready && !CampaignResume.ResumedThisScene && MapBuilder.KeptBuildings.All(s => s.Level == 0),
            "second immediate New Game also resets correctly in the same process");

        report.AppendLine($"RESULT checks={checks} failures={failures}");
        File.WriteAllText(Path.Combine(Plugin.DataRoot, "restart-test.txt"), report.ToString());
        plugin.Log($"Native restart fixture: {checks} checks, {failures} failures.");
    }
}
