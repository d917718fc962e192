/*
 * Lab-only diagnostic coroutines that save results under Plugin.DataRoot. Views moves a temporary
 * camera target across the whole layout, each outpost and up to three tower slots, and takes a
 * screenshot at each stop while fog is switched to its lab overview. Flyers spawns two extra
 * flying enemies by hand, switches to night, and writes their positions and nearest air-graph
 * heights to a text report.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Ixlaza;

static class FrontierLab
{
    static IEnumerator Capture(string name)
    {
        // Waits two unscaled seconds so the camera can settle on the new target before the
        // capture.
        yield return new WaitForSecondsRealtime(2f);
        ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.DataRoot, name + ".png"));
        // CaptureScreenshot writes at the end of the frame, so this short pause keeps the next
        // camera move out of the image.
        yield return new WaitForSecondsRealtime(.4f);
    }

    internal static IEnumerator Views()
    {
    // Outside the lab, or while a balance run is active, Views exits quietly; Flyers throws
    // instead.
    if (!Plugin.Lab) yield break;
    if (BalanceLab.Running) yield break;
    var camera = UnityEngine.Object.FindObjectOfType<CameraRig>();
    // The camera overrides are saved here and restored in the finally block.
    var oldTarget = camera.overrideCameraTarget;
    var oldZoom = camera.overrideZoom;
    var target = new GameObject("Frontier review target");
    target.transform.SetParent(MapBuilder.Root.transform);
    camera.overrideCameraTarget = target.transform;
    FogOfWar.Instance.SetLabOverview(true);
    // In an iterator, the finally block runs when iteration completes or the enumerator is
    // disposed, so fog and camera state are reset either way.
    try
    {
        target.transform.position = new Vector3(0, 0, 10);
        camera.overrideZoom = 7;
        yield return Capture("frontier-entire-layout");
        camera.overrideZoom = 1;
        foreach (var outpost in MapBuilder.Outposts)
        {
            target.transform.position = new Vector3(outpost.Position.x, 0, outpost.Position.y);
            // Outpost names become file names, so "North Gate" becomes "frontier-north-gate.png".
            yield return Capture("frontier-" + outpost.Name.Replace(" ", "-").ToLowerInvariant());
        }
        camera.overrideZoom = .45f;
        // Only slots with a tower role are captured, and at most the first three of them.
        foreach (var slot in MapBuilder.KeptBuildings.Where(s => ExtendedUpgrades.RoleOf(s) != ExtendedUpgrades.TowerRole.None).Take(3))
        {
            target.transform.position = slot.transform.position;
            yield return Capture("tower-" + ExtendedUpgrades.RoleOf(slot).ToString().ToLowerInvariant());
        }
    }
    finally
    {
        FogOfWar.Instance.SetLabOverview(false);
        camera.overrideCameraTarget = oldTarget;
        camera.overrideZoom = oldZoom;
            UnityEngine.Object.Destroy(target);
        }
        Plugin.Instance.Log("Frontier diagnostic views captured (fog disabled only during fixture).");
    }

    internal static IEnumerator Flyers()
    {
        // Sampling needs a daytime start, because the fixture itself switches to night.
        if (!Plugin.Lab || BalanceLab.Running || DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Day)
            throw new InvalidOperationException("Flyer fixture requires an idle daytime lab.");
        var report = new StringBuilder("Native flyer geometry fixture: two extra native spawns; not a campaign balance run.\n");
        var existing = UnityEngine.Object.FindObjectsOfType<PathfindMovementEnemy>();
        // Two prefab and route pairs give one ground-independent flyer on each of the north and
        // south air routes.
        foreach (var (prefab, route) in new[] { ("E Flyer", "air-north"), ("E Flying Wizzard", "air-south") })
        {
            var spawn = new Spawn(MapBuilder.EnemyPrefabs[prefab],
                MapBuilder.RouteSpawns[route], 1, .5f);
            spawn.Reset(true);
            spawn.Update(1f);
        }
        // Waits one frame so the new flyers exist before the scene is searched again.
        yield return null;
        // Excluding the enemies found earlier keeps only this fixture's spawns in the report.
        var flyers = UnityEngine.Object.FindObjectsOfType<PathfindMovementEnemy>()
            .Except(existing).ToArray();
        report.AppendLine($"spawned={flyers.Length}");
        foreach (var flyer in flyers)
            report.AppendLine($"START {flyer.name} position={flyer.transform.position} flying={flyer.GetComponent<TaggedObject>().Tags.Contains(TagManager.ETag.Flying)} graph={flyer.GetComponent<Pathfinding.Seeker>().graphMask}");
        DayNightCycle.Instance.SwitchToNight();
        // Eight samples two real seconds apart, about sixteen seconds of night in total.
        for (int sample = 0; sample < 8; sample++)
        {
            yield return new WaitForSecondsRealtime(2f);
            foreach (var flyer in flyers)
            {
                // A flyer that has been destroyed or has died is skipped.
                if (!flyer) continue;
                var position = flyer.transform.position;
                var air = AstarPath.active.GetNearest(position, EnemySpawner.instance.flyingConstraint).node;
                // NaN marks a position with no air node nearby.
                float height = air != null ? ((Vector3)air.position).y : float.NaN;
                report.AppendLine($"SAMPLE {flyer.name} pos={position} nearestAirHeight={height:F2} pathPoints={flyer.Path.Count} next={flyer.NextPathPoint}");
            }
        }
        foreach (var flyer in flyers)
            if (flyer) UnityEngine.Object.Destroy(flyer.gameObject);
        // Each run overwrites the previous report.
        File.WriteAllText(Path.Combine(Plugin.DataRoot, "flyer-geometry.txt"), report.ToString());
        Plugin.Instance.Log("Native flyer geometry fixture complete.");
    }
}
