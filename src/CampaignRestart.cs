/*
 * Takes over the end-screen New Game and Retry Day buttons while a map is active and turns them
 * into campaign-aware restarts. New Game first opens the in-map loadout and snapshots the equipped
 * items and the native overwrite flag. Tick or CancelSelection restores that snapshot if the
 * player backs out. Retry Day drops any staged selection and reloads the level. PrepareTransition
 * reads the shared flags to choose between a fresh run and a checkpoint restore, passes that
 * choice to CampaignResume.Begin, and then clears the pending state.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace Ixlaza;

internal static class CampaignRestart
{
    /// <summary>
    /// This is true from OpenNewRun until CancelSelection or PrepareTransition clears it.
    /// selectionFrame, priorLoadout and priorOverwrite only mean something while it is set.
    /// </summary>
    internal static bool SelectingNewRun { get; private set; }
    static UIFrame? selectionFrame;

    // New Game must select its replacement weapon before the native fresh start runs.
    internal static bool EditingLoadout => SelectingNewRun || (Plugin.ActiveMap
        && UIFrameManager.instance && UIFrameManager.instance.ActiveFrame
        && UIFrameManager.instance.ActiveFrame.GetComponent<LoadoutUIHelper>()?.inMatch == true);

    static bool CanRestart => Plugin.ActiveMap && Plugin.Ready && SceneTransitionManager.instance
        && !SceneTransitionManager.instance.SceneTransitionIsRunning;

    internal static void Tick()
    {
        // If Back/Cancel closed the staged loadout, remove its pending intent without forcing a reset.
        if (SelectingNewRun && Plugin.Ready
            && (!UIFrameManager.instance || UIFrameManager.instance.ActiveFrame != selectionFrame)) CancelSelection();
    }

    internal static void OpenNewRun()
    {
        // A second press while the loadout is already open is ignored, so the saved snapshot is
        // never replaced by the tentative loadout.
        if (!CanRestart || SelectingNewRun) return;
        // Picks the first loaded, in-match Classic loadout helper that has a frame. Tick and
        // PrepareTransition compare ActiveFrame against this frame.
        selectionFrame = Resources.FindObjectsOfTypeAll<LoadoutUIHelper>().FirstOrDefault(h => h
            && h.inMatch && h.mode == LocalGamestate.GameMode.Classic && h.frame
            && h.gameObject.scene.IsValid() && h.gameObject.scene.isLoaded)?.frame;
        if (!selectionFrame)
        {
            Plugin.Instance.ReportLoadError("The restart loadout is unavailable. Return to title and choose New run.");
            return;
        }
        // The snapshot is taken before SelectingNewRun is set, so any later cancel, including the
        // catch below, can restore exactly what was equipped.
        priorLoadout = PerkManager.instance.CurrentlyEquipped.ToList();
        priorOverwrite = MatchSaveLoadHandler.OverwriteCurrentSave;
        SelectingNewRun = true;
        try
        {
            Plugin.Instance.ReportLoadError(null);
            MatchSaveLoadHandler.OverwriteCurrentSave = true;
            UIFrameManager.OpenInMapPerkSelect();
            Plugin.Instance.Log("New Game loadout opened; the current campaign checkpoint is preserved until Play.");
        }
        catch (Exception e)
        {
            CancelSelection();
            Plugin.Instance.ReportLoadError("The restart loadout could not open. Return to title and choose New run.", e);
        }
    }

    // Restores the loadout and overwrite state that were active before the New Game selection opened.
    internal static void CancelSelection()
    {
        if (!SelectingNewRun) return;
        SelectingNewRun = false;
        MatchSaveLoadHandler.OverwriteCurrentSave = priorOverwrite;
        if (PerkManager.instance && priorLoadout != null)
        {
            // Everything is cleared first, so perks equipped during the tentative selection do not
            // remain alongside the restored ones.
            PerkManager.ClearAllEquipped();
            foreach (var perk in priorLoadout) PerkManager.SetEquipped(perk, true);
        }
        selectionFrame = null; priorLoadout = null;
    }

    static bool priorOverwrite, retryRequested;
    static System.Collections.Generic.List<Equippable>? priorLoadout;

    internal static void RetryDay()
    {
        if (!CanRestart) return;
        CancelSelection();
        retryRequested = true;
        SceneTransitionManager.instance.RestartCurrentLevel();
    }

    internal static bool PrepareTransition()
    {
        // The transition counts as a new run only if the staged frame is still active and no Retry
        // was requested. retryRequested is reset here, so it affects only this one transition.
        var newRun = SelectingNewRun && !retryRequested && UIFrameManager.instance
            && UIFrameManager.instance.ActiveFrame == selectionFrame;
        retryRequested = false;
        try
        {
            // The first argument is true for a checkpoint restore and false for a new run. The
            // second says whether the game is currently in its preparation state.
            CampaignResume.Begin(!newRun,
                LocalGamestate.Instance && LocalGamestate.Instance.CurrentState == LocalGamestate.State.preparation);
            if (newRun)
                foreach (var reset in selectionFrame!.GetComponentsInChildren<ResetLoadoutOnCancel>(true))
                    reset.LockInLoadout();
            SelectingNewRun = false; selectionFrame = null; priorLoadout = null; Plugin.Ready = false;
            Plugin.Instance.ReportLoadError(null);
            Plugin.Instance.Log(newRun ? "New Game confirmed; starting a fresh campaign." : "Retry Day requested; restoring the preparation checkpoint.");
            return true;
        }
        catch (Exception e)
        {
            // On failure the New Game flags and frame stay as they were, and false reports that
            // the restart was not prepared.
            Plugin.Instance.ReportLoadError("The day could not restart from its checkpoint. The current run is still open; return to title to check Continue.", e);
            return false;
        }
    }

    [HarmonyPatch(typeof(EndscreenRetryHelper), nameof(EndscreenRetryHelper.FreshStart))]
    static class NativeNewGame
    {
        /// <summary>
        /// Returning false skips the native FreshStart. With no active map, the native behaviour
        /// runs unchanged.
        /// </summary>
        static bool Prefix()
        {
            if (!Plugin.ActiveMap) return true;
            CampaignRestart.OpenNewRun();
            return false;
        }
    }

    [HarmonyPatch(typeof(EndscreenRetryHelper), nameof(EndscreenRetryHelper.RestartLastDay))]
    static class NativeRetryDay
    {
        static bool Prefix()
        {
            if (!Plugin.ActiveMap) return true;
            CampaignRestart.RetryDay();
            return false;
        }
    }
}
