/*
 * Checks the player-centered minimap by teleporting the player through the start point and each
 * route spawn whose key does not start with "air-". At each stop it draws a frame and compares the
 * native projection, the follower's recorded pixels and matrices, the fog's matrix, a GPU readback
 * of the center pixel and an independent terrain render. It then spawns one enemy to test
 * fog-based inclusion and exclusion, and checks that disabling the follower or leaving the map
 * restores the original native matrix. A finally block restores the shared state it changed and
 * writes a PASS/FAIL report with a summary line to a text file and the log.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
namespace Ixlaza
{
    // Minimap fixture: native projections, actual texture readback, single disposable enemy
    internal static class MinimapFollowLab
    {
        /// <summary>
        /// This is an iterator, so the guard throws on the first MoveNext, before any state is
        /// captured or changed, and nothing needs restoring.
        /// </summary>
        internal static IEnumerator Run()
        {
            if (!Plugin.Lab || !Plugin.Ready || BalanceLab.Running
            || !MinimapFollow.Instance || !MinimapRenderer.instance)
                throw new InvalidOperationException("Minimap fixture requires a ready idle lab map.");

            int checks = 0, failures = 0;
            // Becomes true only as the last step of the try block, so the finally block can tell
            // an interrupted run from a finished one.
            bool complete = false;
            var report = new StringBuilder("Player-centered minimap fixture: native projections, actual texture readback, one disposable enemy. No night or campaign simulation.\n");
            // Every check increments the count, adds one to failures when false, and appends one
            // PASS or FAIL line, so the summary counts match the report lines.
            void Check(bool valid, string label)
            {
                checks++;
                if (!valid) failures++;
                report.AppendLine((valid ? "PASS " : "FAIL ") + label);
            }

            MinimapFollow follower = MinimapFollow.Instance;
            MinimapRenderer native = MinimapRenderer.instance;
            FogOfWar fog = FogOfWar.Instance;
            PlayerMovement player = PlayerMovement.instance;
            // The start position, the ActiveMap flag and the follower's enabled state are captured
            // here and put back in the finally block.
            Vector3 playerStart = player.transform.position;
            bool originalMap = Plugin.ActiveMap;
            bool followerWasEnabled = follower.enabled;
            GameObject disposableEnemy = null;
            Vector3[] stops = null;
            try
            {
                fog.SetLabOverview(false);
                // Station 0 is the player's start, which later serves as the reference projection;
                // spawn positions are raised one unit.
                stops = new[] { playerStart }
                    .Concat(MapBuilder.RouteSpawns.Where(p => !p.Key.StartsWith("air-"))
                        .Select(p => p.Value.position + Vector3.up))
                    .ToArray();
                // For a 256x256 texture this is (128,128); the player must project there within
                // 0.01 px at every stop.
                Vector2 centerPixel = new(native.renderTexture.width * 0.5f, native.renderTexture.height * 0.5f);
                Matrix4x4 startProjection = default;
                for (int station = 0; station < stops.Length; station++)
                {
                    player.TeleportTo(stops[station]);
                    // A realtime wait is unaffected by Time.timeScale.
                    yield return new WaitForSecondsRealtime(0.08f);
                    fog.ForceRefresh();
                    Check(follower.DrawFrame(native),
                        "Complete native minimap frame rendered at location " + station + " " + player.transform.position);

                    Matrix4x4 projection = MinimapFollow.NativeMatrix(native);
                    // The position uses w = 1 and x,y are compared to pixels directly without
                    // dividing by w.
                    Vector4 projectedPlayer = projection * new Vector4(player.transform.position.x,
                        player.transform.position.y, player.transform.position.z, 1f);
                    Check(Vector2.Distance(new Vector2(projectedPlayer.x, projectedPlayer.y), centerPixel) < 0.01f
                        && Vector2.Distance(follower.LastNativePlayerPixel, centerPixel) < 0.01f,
                        "Actual native player draw is centered at location " + station);
                    Check(Close(projection, follower.LastFrameMatrix) && Close(projection, fog.LastMinimapMatrix),
                        "Player, native allies and fog/enemy pass share one projection at location " + station);
                    Check(Vector2.Distance(follower.LastTerrainPlayerPixel, centerPixel) < 0.01f,
                        "Terrain atlas crop follows the same player center at location " + station);
                    // Takes row height/2 and column width/2 of the row-major readback; for 256x256
                    // the index is 128*256+128 = 32896.
                    Color32 playerPixel = Read(native.renderTexture)[
                        native.renderTexture.height / 2 * native.renderTexture.width + native.renderTexture.width / 2];
                    Check(playerPixel.r > 240 && playerPixel.g > 240 && playerPixel.b > 240,
                        "Actual GPU minimap texture contains the white native player glyph at its center, location " + station);
                    float terrainDelta = TerrainDifference(native, follower);
                    Check(terrainDelta < 0.035f,
                        "Atlas terrain agrees with an independent native geometry render at location " + station
                        + "; normalized RGB error=" + terrainDelta.ToString("F5"));
                    // Every later stop must give a projection that differs from the start, so a
                    // matrix stuck in place fails here.
                    if (station == 0)
                        startProjection = projection;
                    else
                        Check(!Close(startProjection, projection), "Distant travel moves terrain projection, location " + station);
                }
                player.TeleportTo(playerStart);
                yield return new WaitForSecondsRealtime(0.08f);

                Vector3 enemyStart = player.transform.position + Vector3.right * 6f;
                // Placed six units to the player's right so that the first enemy check expects it
                // to be visible.
                disposableEnemy = UnityEngine.Object.Instantiate(MapBuilder.AuthoredWaves[0].spawns[0].enemyPrefab, enemyStart, Quaternion.identity);
                yield return null;
                // Pathfinding is turned off after one frame so the enemy stays where the test puts
                // it between checks.
                foreach (PathfindMovement pathfind in disposableEnemy.GetComponentsInChildren<PathfindMovement>())
                    pathfind.enabled = false;
                fog.ForceRefresh();
                follower.DrawFrame(native);
                Check(fog.IsCurrentlyVisible(disposableEnemy.transform.position) && fog.LastMinimapEnemyCount > 0
                    && Close(fog.LastMinimapMatrix, MinimapFollow.NativeMatrix(native)),
                    "A visible native enemy is submitted with the same centered terrain/player/fog projection");
                // First throws when every route spawn is visible; the run then ends early and the
                // finally block records an interrupted fixture.
                Vector3 hidden = MapBuilder.RouteSpawns.Values.Select(t => t.position).First(p => !fog.IsCurrentlyVisible(p));
                disposableEnemy.transform.position = hidden;
                fog.ForceRefresh();
                follower.DrawFrame(native);
                Check(!fog.IsCurrentlyVisible(hidden) && fog.LastMinimapEnemyCount == 0,
                    "A hidden native enemy is excluded from the local minimap");

                // Disabling the component alone must put back the matrix the follower saved as
                // OriginalMatrix.
                follower.enabled = false;
                Check(Close(MinimapFollow.NativeMatrix(native), follower.OriginalMatrix),
                    "Disabling the map helper restores the exact original native projection");
                // With the map flag off but the follower enabled, both hooks must return false and
                // RenderedFrames must not advance.
                Plugin.ActiveMap = false;
                follower.enabled = true;
                int framesBefore = follower.RenderedFrames;
                Check(!MinimapFollow.SuppressIntermediateDraw(native) && !follower.DrawFrame(native)
                    && follower.RenderedFrames == framesBefore,
                    "Follower and suppression hooks are inactive outside Ixlaza");
                Check(Close(MinimapFollow.NativeMatrix(native), follower.OriginalMatrix),
                    "Off-map guard leaves the vanilla native matrix unchanged");
                Plugin.ActiveMap = originalMap;
                fog.ForceRefresh();
                Check(follower.DrawFrame(native) && Vector2.Distance(follower.LastNativePlayerPixel, centerPixel) < 0.01f,
                    "Re-enabling the map restores centered native drawing");
                // The map is switched off while the follower stays enabled, so DrawFrame itself
                // must restore the native matrix.
                Plugin.ActiveMap = false;
                Check(!follower.DrawFrame(native) && Close(MinimapFollow.NativeMatrix(native), follower.OriginalMatrix),
                    "Leaving Ixlaza restores the native matrix even before the scene helper is destroyed");
                Plugin.ActiveMap = originalMap;

                // Thirty one-frame steps of 0.35 units along x, reaching 10.15 units at a height
                // one unit above the start; nothing is checked, they only feed the follower's
                // Describe text.
                for (int travel = 0; travel < 30; travel++)
                {
                    player.TeleportTo(playerStart + new Vector3(travel * 0.35f, 1f, 0f));
                    yield return null;
                    fog.ForceRefresh();
                    follower.DrawFrame(native);
                }
                report.AppendLine(follower.Describe());
                complete = true;
                stops = null;
            }
            finally
            {
                // These steps also run when a check or a lookup throws, so the map flag, the
                // follower, the enemy and the player position never stay in their test state.
                Plugin.ActiveMap = originalMap;
                follower.enabled = followerWasEnabled;
                if (disposableEnemy) UnityEngine.Object.Destroy(disposableEnemy);
                if (player) player.TeleportTo(playerStart);
                fog.ForceRefresh();
                // An unfinished run adds one failing check, so the summary always shows at least
                // one failure.
                if (!complete) Check(false, "Fixture interrupted before completion; inspect the native exception log");
                report.AppendLine("SUMMARY checks=" + checks + " failures=" + failures);
                // The report overwrites minimap-follow-test.txt under Plugin.DataRoot on every
                // run.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.DataRoot, "minimap-follow-test.txt"), report.ToString());
                Plugin.Instance.Log("Minimap follow fixture: " + checks + " checks, " + failures + " failures.");
            }
        }

        /// <summary>
        /// Compares all 16 matrix entries and allows at most 0.001 of difference per entry.
        /// </summary>
        private static bool Close(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
                if (Mathf.Abs(a[i] - b[i]) > 0.001f) return false;
            return true;
        }

        /// <summary>
        /// ReadPixels reads from the active RenderTexture, so the target is activated briefly and
        /// the previous one restored; the temporary Texture2D is destroyed in the finally block.
        /// </summary>
        private static Color32[] Read(RenderTexture target)
        {
            RenderTexture previous = RenderTexture.active;
            Texture2D readback = new(target.width, target.height, TextureFormat.RGBA32, false);
            try
            {
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                return readback.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previous;
                UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Renders the navmesh with the native shadow and terrain materials through reflection,
        /// blits the follower's atlas crop at the same size, and returns the mean absolute RGB
        /// difference scaled to 0..1.
        /// </summary>
        private static float TerrainDifference(MinimapRenderer native, MinimapFollow follower)
        {
            RenderTextureDescriptor descriptor = native.renderTexture.descriptor;
            // Both temporaries keep the native size and format but are plain color targets with no
            // depth or multisampling.
            descriptor.depthBufferBits = 0;
            descriptor.msaaSamples = 1;
            RenderTexture geometry = RenderTexture.GetTemporary(descriptor);
            RenderTexture atlas = RenderTexture.GetTemporary(descriptor);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Type type = typeof(MinimapRenderer);
                Mesh navmesh = (Mesh)AccessTools.Field(type, "navMesh").GetValue(native);
                Material terrain = (Material)AccessTools.Field(type, "matTerrain").GetValue(native);
                Material shadow = (Material)AccessTools.Field(type, "matShadows").GetValue(native);
                var renderMesh = AccessTools.Method(type, "RenderMesh");
                RenderTexture.active = geometry;
                // Clearing to the native background color makes areas with no mesh match the atlas
                // background.
                GL.Clear(true, true, (Color)AccessTools.Field(type, "backgroundColor").GetValue(native));
                // The shadow pass is drawn first, offset by 1% of the width (2.56 px at 256 wide),
                // and the terrain is drawn over it at zero offset; reversing the order would hide
                // terrain under shadow.
                float shadowOffset = native.renderTexture.width * 0.01f;
                renderMesh.Invoke(native, new object[] { navmesh, shadow, geometry, shadowOffset, shadowOffset });
                renderMesh.Invoke(native, new object[] { navmesh, terrain, geometry, 0f, 0f });

                // The follower's last UV scale and offset crop the atlas to the region the current
                // frame showed.
                Graphics.Blit(follower.TerrainAtlas, atlas, follower.LastAtlasUvScale, follower.LastAtlasUvOffset);
                Color32[] expected = Read(geometry), actual = Read(atlas);
                long absoluteError = 0;
                for (int i = 0; i < actual.Length; i++)
                    absoluteError += Math.Abs(actual[i].r - expected[i].r) + Math.Abs(actual[i].g - expected[i].g) + Math.Abs(actual[i].b - expected[i].b);
                // At 256x256 the divisor is 65536*3*255 = 50,135,040; identical images give 0 and
                // fully opposite colors give 1.
                return (float)absoluteError / (float)(actual.Length * 3 * 255);
            }
            finally
            {
                // The temporaries are released and the active target restored even when a
                // reflected field or method is missing.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(geometry);
                RenderTexture.ReleaseTemporary(atlas);
            }
        }
    }
}
