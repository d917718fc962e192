/*
 * Captures a fixed sequence of screenshots into the data root. It takes a zoomed, fog-free
 * overview at 1280x800, then three player views at 1920x1080, then an explored view with the
 * previous camera target restored. Finally it captures the level-select menu at both resolutions
 * after leaving the map.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Ixlaza;

internal static class LabVisualReview
{
    private static IEnumerator Capture(string name)
    {
        // Real-time waits let the resolution and camera changes settle before capture and leave
        // time afterwards for the screenshot, whatever timeScale is.
        yield return new WaitForSecondsRealtime(2f);
        ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.DataRoot, name + ".png"));
        yield return new WaitForSecondsRealtime(0.5f);
    }

    internal static IEnumerator Run()
    {
        Time.timeScale = 1f;
        var camera = UnityEngine.Object.FindObjectOfType<CameraRig>();
        // The original camera target is saved here and restored before the explored capture.
        var old = camera.overrideCameraTarget;

        FogOfWar.Instance.SetLabOverview(true);
        camera.overrideZoom = 3.5f;
        Screen.SetResolution(1280, 800, false);
        yield return Capture("review-overview-1280");
        FogOfWar.Instance.SetLabOverview(false);
        camera.overrideCameraTarget = null;
        camera.overrideZoom = -1f;
        PlayerMovement.instance.TeleportTo(new Vector3(0, 1f, -17f));
        Screen.SetResolution(1920, 1080, false);
        yield return Capture("review-village-1920");
        PlayerMovement.instance.TeleportTo(new Vector3(-50, 1f, 6f));
        yield return Capture("review-gate-1920");
        PlayerMovement.instance.TeleportTo(new Vector3(-37, 1f, 63f));
        yield return Capture("review-outpost-1920");
        camera.overrideCameraTarget = old;
        camera.overrideZoom = 3.5f;
        yield return Capture("review-explored-1920");
        // Leaving for the level select unloads the map, so this must come after every in-map
        // capture.
        SceneTransitionManager.instance.TransitionFromEndScreenToLevelSelect();
        yield return new WaitForSecondsRealtime(5f);
        yield return Capture("review-menu-1920");
        Screen.SetResolution(1280, 800, false);
        yield return Capture("review-menu-1280");
        Plugin.Instance.Log("Desktop visual review captured; map unloaded.");
    }
}
