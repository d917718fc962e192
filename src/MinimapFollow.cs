/*
 * Keeps the player at the centre of the native minimap by reaching the renderer's private fields,
 * materials and draw methods through reflection. On first use, a terrain atlas is drawn once from
 * the navigation mesh. Each frame, the region around the player is blitted from that atlas, and
 * the projection's translation is shifted so the player lands at the output centre. The native
 * ally, enemy and player layers are then drawn on top. The Harmony prefixes route DrawPlayer into
 * DrawFrame and skip ClearMinimap and DrawAllies while the follower is ready; the drawing flag
 * lets DrawFrame's own reflected calls run normally.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

/// <summary>
/// The component tracked in Instance owns the atlas texture and writes the renderer's projection
/// field. It writes the captured projection back on disable, on destroy, on a renderer change, or
/// when Applies stops holding.
/// </summary>
internal sealed class MinimapFollow : MonoBehaviour
{
    /// <summary>
    /// These field refs read and write the renderer's private fields. Writing Matrix changes the
    /// projection used by every native draw that reads it.
    /// </summary>
    private static readonly AccessTools.FieldRef<MinimapRenderer, Matrix4x4> Matrix =
        AccessTools.FieldRefAccess<MinimapRenderer, Matrix4x4>("worldToRenderTextureMatrix");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Mesh> Ground =
        AccessTools.FieldRefAccess<MinimapRenderer, Mesh>("navMesh");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Color> BackgroundColor =
        AccessTools.FieldRefAccess<MinimapRenderer, Color>("backgroundColor");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Material> TerrainMaterial =
        AccessTools.FieldRefAccess<MinimapRenderer, Material>("matTerrain");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Material> ShadowMaterial =
        AccessTools.FieldRefAccess<MinimapRenderer, Material>("matShadows");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Material> BuildingMaterial =
        AccessTools.FieldRefAccess<MinimapRenderer, Material>("matAlliesBuildings");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Material> UnitMaterial =
        AccessTools.FieldRefAccess<MinimapRenderer, Material>("matAlliesUnits");
    private static readonly AccessTools.FieldRef<MinimapRenderer, Material> PlayerMaterial =
        AccessTools.FieldRefAccess<MinimapRenderer, Material>("matPlayer");
    /// <summary>
    /// The reflected draw methods are invoked on the captured renderer. Each DrawAllies call takes
    /// a tag and a material; the other calls take no arguments.
    /// </summary>
    private static readonly System.Reflection.MethodInfo RenderMesh = AccessTools.Method(typeof(MinimapRenderer), "RenderMesh");
    private static readonly System.Reflection.MethodInfo DrawAllies = AccessTools.Method(typeof(MinimapRenderer), "DrawAllies");
    private static readonly System.Reflection.MethodInfo DrawEnemies = AccessTools.Method(typeof(MinimapRenderer), "DrawEnemies");
    private static readonly System.Reflection.MethodInfo DrawPlayer = AccessTools.Method(typeof(MinimapRenderer), "DrawPlayer");

    private MinimapRenderer native;
    private Matrix4x4 originalMatrix;
    private RenderTexture terrainAtlas;
    private float atlasScale;
    private Vector2 atlasOffset;
    private object[][] allyArguments;
    /// <summary>
    /// True only while DrawFrame issues its own draw calls, so that the prefixes let those calls
    /// through instead of re-entering DrawFrame.
    /// </summary>
    private bool drawing;
    /// <summary>
    /// Once set by a non-affine projection, this stays set, and Ready refuses from then on for this
    /// component.
    /// </summary>
    private bool initializationFailed;
    private int timingCursor;
    private int timingCount;
    /// <summary>
    /// A ring buffer of recent DrawFrame durations in milliseconds. timingCursor is the next slot
    /// to write, and timingCount is the number of filled slots, capped at 120.
    /// </summary>
    private readonly double[] frameTimes = new double[120];

    internal static MinimapFollow Instance { get; private set; }
    internal int RenderedFrames { get; private set; }
    internal Matrix4x4 LastFrameMatrix { get; private set; }
    internal Vector2 LastNativePlayerPixel { get; private set; }
    internal Vector2 LastTerrainPlayerPixel { get; private set; }
    internal Vector2 LastAtlasUvScale { get; private set; }
    internal Vector2 LastAtlasUvOffset { get; private set; }
    internal Matrix4x4 OriginalMatrix => originalMatrix;
    internal bool Rendering => drawing;
    internal bool HasTerrainAtlas => terrainAtlas;
    internal RenderTexture TerrainAtlas => terrainAtlas;

    /// <summary>
    /// Restores and disables any existing follower before adding a new one. Destroy is deferred to
    /// the end of the frame, so disabling first stops the old follower from writing the projection
    /// in the meantime.
    /// </summary>
    internal static void Install(GameObject root)
    {
        if (Instance)
        {
            Instance.RestoreProjection();
            Instance.enabled = false;
            Destroy(Instance);
        }
        Instance = root.AddComponent<MinimapFollow>();
    }

    /// <summary>
    /// Every check must hold: the component is enabled, a map is active, the renderer is the
    /// current singleton, a player exists, and fog of war is active in this component's scene.
    /// </summary>
    private bool Applies(MinimapRenderer minimap)
    {
        return isActiveAndEnabled
            && Plugin.ActiveMap
            && minimap
            && minimap == MinimapRenderer.instance
            && PlayerMovement.instance
            && FogOfWar.Instance
            && FogOfWar.Instance.gameObject.scene == gameObject.scene
            && FogOfWar.Instance.isActiveAndEnabled;
    }

    /// <summary>
    /// Performs per-renderer setup on first success and returns true once an atlas exists. A
    /// missing mesh or render texture returns false without latching, so setup is retried on a
    /// later call.
    /// </summary>
    private bool Ready(MinimapRenderer minimap)
    {
        if (!Applies(minimap))
        {
            if (native == minimap) RestoreProjection();
            return false;
        }
        if (initializationFailed) return false;
        if (native == minimap && terrainAtlas) return true;

        Mesh ground = Ground(minimap);
        if (!ground || !minimap.renderTexture) return false;
        // When a different renderer arrives, the old renderer's projection is restored and its
        // atlas is dropped before the new renderer is captured.
        if (native && native != minimap)
        {
            RestoreProjection();
            if (terrainAtlas) Destroy(terrainAtlas);
            terrainAtlas = null;
        }
        native = minimap;
        originalMatrix = Matrix(native);
        // The bottom row must be (0,0,0,1), because the atlas and frame code use x and y of the
        // matrix product directly, with no perspective divide.
        if (Mathf.Abs(originalMatrix.m30) + Mathf.Abs(originalMatrix.m31)
            + Mathf.Abs(originalMatrix.m32) > 0.0001f
            || Mathf.Abs(originalMatrix.m33 - 1f) > 0.0001f)
        {
            initializationFailed = true;
            Plugin.Instance.Log("Minimap follower unavailable: native minimap projection is not affine.");
            return false;
        }
        BuildTerrainAtlas(ground);
        allyArguments = new object[][]
        {
            new object[] { TagManager.ETag.Friendly, BuildingMaterial(native) },
            new object[] { TagManager.ETag.Aerial, UnitMaterial(native) },
            new object[] { TagManager.ETag.Player, PlayerMaterial(native) }
        };
        return true;
    }

    /// <summary>
    /// Projects every vertex to find the terrain's pixel bounds and sizes a texture to hold those
    /// bounds plus a margin. It then draws shadow and terrain into it once, using the projection
    /// scaled by atlasScale and moved by atlasOffset.
    /// </summary>
    private void BuildTerrainAtlas(Mesh mesh)
    {
        Vector2 min = new(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new(float.NegativeInfinity, float.NegativeInfinity);
        foreach (Vector3 vertex in mesh.vertices)
        {
            Vector4 point = originalMatrix * new Vector4(vertex.x, vertex.y, vertex.z, 1f);
            min = Vector2.Min(min, new Vector2(point.x, point.y));
            max = Vector2.Max(max, new Vector2(point.x, point.y));
        }
        Vector2 size = max - min;
        // For a 256-pixel-wide output, the margin is ceil(2.56) + 2 = 5 pixels per side. Each
        // atlas side is at least the output size and at most 2048.
        int margin = Mathf.CeilToInt(native.renderTexture.width * 0.01f) + 2;
        int width = Mathf.Clamp(Mathf.CeilToInt(size.x) + margin * 2, native.renderTexture.width, 2048);
        int height = Mathf.Clamp(Mathf.CeilToInt(size.y) + margin * 2, native.renderTexture.height, 2048);
        // Shrinks only when the bounds don't fit. For example, bounds 3000 wide in a 2048 atlas
        // with a 5-pixel margin give 2038 / 3000 ≈ 0.68. Max(1, …) prevents division by a zero
        // extent.
        atlasScale = Mathf.Min(1f,
            Mathf.Min((width - margin * 2) / Mathf.Max(1f, size.x), (height - margin * 2) / Mathf.Max(1f, size.y)));
        atlasOffset = new Vector2(width, height) * 0.5f - (min + max) * (0.5f * atlasScale);
        RenderTextureDescriptor descriptor = native.renderTexture.descriptor;
        descriptor.width = width;
        descriptor.height = height;
        descriptor.depthBufferBits = 0;
        descriptor.msaaSamples = 1;
        descriptor.useMipMap = false;
        descriptor.autoGenerateMips = false;
        terrainAtlas = new RenderTexture(descriptor) { name = "Ixlaza complete minimap terrain" };
        terrainAtlas.filterMode = FilterMode.Bilinear;
        terrainAtlas.wrapMode = TextureWrapMode.Clamp;
        terrainAtlas.Create();

        // Scaling rows 0 and 1 and adding the offset gives x' = atlasScale·x + atlasOffset.x, the
        // same mapping DrawFrame applies to the player pixel.
        Matrix4x4 atlasMatrix = originalMatrix;
        atlasMatrix.SetRow(0, originalMatrix.GetRow(0) * atlasScale + new Vector4(0, 0, 0, atlasOffset.x));
        atlasMatrix.SetRow(1, originalMatrix.GetRow(1) * atlasScale + new Vector4(0, 0, 0, atlasOffset.y));
        RenderTexture previous = RenderTexture.active;
        try
        {
            // RenderMesh projects through this field, so the field is swapped temporarily and put
            // back in finally even if a draw throws.
            Matrix(native) = atlasMatrix;
            RenderTexture.active = terrainAtlas;
            GL.Clear(true, true, BackgroundColor(native));
            // The shadow is offset by 1% of the output width, scaled with the atlas. It is drawn
            // first so the terrain pass covers it.
            float shadowOffset = native.renderTexture.width * 0.01f * atlasScale;
            RenderMesh.Invoke(native, new object[] { mesh, ShadowMaterial(native), terrainAtlas, shadowOffset, shadowOffset });
            RenderMesh.Invoke(native, new object[] { mesh, TerrainMaterial(native), terrainAtlas, 0f, 0f });
        }
        finally
        {
            Matrix(native) = originalMatrix;
            RenderTexture.active = previous;
        }
        Plugin.Instance.Log($"Player-centered minimap terrain cached: {width}x{height}; native orientation and scale retained.");
    }

    /// <summary>
    /// Calling Ready here may trigger the atlas build.
    /// </summary>
    internal static bool SuppressIntermediateDraw(MinimapRenderer minimap)
    {
        return Instance && !Instance.drawing && Instance.Ready(minimap);
    }

    /// <summary>
    /// Returns false, letting the native path run, when a frame is already being drawn or the
    /// follower is not ready.
    /// </summary>
    internal bool DrawFrame(MinimapRenderer minimap)
    {
        if (drawing || !Ready(minimap)) return false;
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        RenderTexture output = native.renderTexture;
        Vector3 player = PlayerMovement.instance.transform.position;
        Vector4 playerPixel = originalMatrix * new Vector4(player.x, player.y, player.z, 1f);
        Matrix4x4 frameMatrix = originalMatrix;
        // Shifts only the translation. For example, with a 256x256 output and the player at (400,
        // 120), m03 gains -272 and m13 gains 8. The shifted matrix stays in the field until
        // RestoreProjection runs.
        frameMatrix.m03 += output.width * 0.5f - playerPixel.x;
        frameMatrix.m13 += output.height * 0.5f - playerPixel.y;
        Matrix(native) = frameMatrix;
        LastFrameMatrix = frameMatrix;
        Vector2 atlasPixel = new Vector2(playerPixel.x, playerPixel.y) * atlasScale + atlasOffset;
        // This is the fraction of the atlas that one output covers. With scale 1 and a 512 atlas,
        // a 256 output samples half of each axis.
        LastAtlasUvScale = new Vector2(output.width * atlasScale / terrainAtlas.width,
            output.height * atlasScale / terrainAtlas.height);
        // The player's position in atlas UV, with y flipped. Subtracting half the UV scale centres
        // the blit window on this point.
        Vector2 center = new(atlasPixel.x / terrainAtlas.width, 1f - atlasPixel.y / terrainAtlas.height);
        LastAtlasUvOffset = center - LastAtlasUvScale * 0.5f;
        // Maps the window centre back to output pixels. By construction this gives half the output
        // size; the value is kept for Describe.
        LastTerrainPlayerPixel = new Vector2(
            (center.x - LastAtlasUvOffset.x) / LastAtlasUvScale.x * output.width,
            (1f - (center.y - LastAtlasUvOffset.y) / LastAtlasUvScale.y) * output.height);
        RenderTexture previous = RenderTexture.active;
        // Set before the reflected calls so the prefixes recognise re-entry. The finally block
        // clears it and restores the active target even if a call throws.
        drawing = true;
        try
        {
            Graphics.Blit(terrainAtlas, output, LastAtlasUvScale, LastAtlasUvOffset);
            foreach (var args in allyArguments) DrawAllies.Invoke(native, args);
            DrawEnemies.Invoke(native, null);
            DrawPlayer.Invoke(native, null);
            RenderedFrames++;
        }
        finally
        {
            drawing = false;
            RenderTexture.active = previous;
        }
        // Converts elapsed stopwatch ticks to milliseconds and stores the result, overwriting the
        // oldest sample once 120 are held.
        frameTimes[timingCursor] = (System.Diagnostics.Stopwatch.GetTimestamp() - timestamp) * 1000d / System.Diagnostics.Stopwatch.Frequency;
        timingCursor = (timingCursor + 1) % frameTimes.Length;
        timingCount = Math.Min(timingCount + 1, frameTimes.Length);
        return true;
    }

    /// <summary>
    /// Runs from the DrawPlayer prefix during DrawFrame. It reads the shifted frame matrix
    /// currently in the field, so the recorded pixel is where the native marker lands.
    /// </summary>
    internal void ObserveNativePlayer(MinimapRenderer minimap)
    {
        if (!drawing || minimap != native) return;
        Vector3 player = PlayerMovement.instance.transform.position;
        Vector4 pixel = Matrix(minimap) * new Vector4(player.x, player.y, player.z, 1f);
        LastNativePlayerPixel = new Vector2(pixel.x, pixel.y);
    }

    internal static Matrix4x4 NativeMatrix(MinimapRenderer minimap) => Matrix(minimap);

    internal string Describe()
    {
        double[] timings = new double[timingCount];
        Array.Copy(frameTimes, timings, timingCount);
        Array.Sort(timings);
        double sum = 0;
        foreach (double value in timings) sum += value;
        // The p95 index is ceil(n·0.95) − 1, capped at n − 1. So 120 samples give index 113, and
        // one sample gives index 0. With no samples, both mean and p95 report 0.
        return "Minimap player-centered local view; frames=" + RenderedFrames
            + " atlas=" + (terrainAtlas ? terrainAtlas.width + "x" + terrainAtlas.height : "pending")
            + " playerPixel=" + LastNativePlayerPixel
            + " terrainPlayerPixel=" + LastTerrainPlayerPixel
            + " recentCpuSamples=" + timingCount
            + " cpuMeanMs=" + (timingCount > 0 ? sum / timingCount : 0).ToString("F3")
            + " cpuP95Ms=" + (timingCount > 0
                ? timings[Math.Min(timingCount - 1, Mathf.CeilToInt(timingCount * 0.95f) - 1)]
                : 0).ToString("F3");
    }

    /// <summary>
    /// Writes the projection back only once setup has produced an atlas.
    /// </summary>
    private void RestoreProjection()
    {
        if (native && terrainAtlas) Matrix(native) = originalMatrix;
    }

    private void OnDisable()
    {
        RestoreProjection();
    }

    /// <summary>
    /// Clears Instance only if it still points here, because Install may already have replaced it.
    /// </summary>
    private void OnDestroy()
    {
        RestoreProjection();
        if (Instance == this) Instance = null;
        if (terrainAtlas) Destroy(terrainAtlas);
    }
}

[HarmonyPatch(typeof(MinimapRenderer), "DrawPlayer")]
internal static class MinimapFollowPlayer
{
    /// <summary>
    /// Outside DrawFrame, a successful DrawFrame has already drawn the player, so the original is
    /// skipped. Inside DrawFrame, the reflected call records the marker position and runs the
    /// original.
    /// </summary>
    private static bool Prefix(MinimapRenderer __instance)
    {
        MinimapFollow follower = MinimapFollow.Instance;
        if (!follower) return true;
        if (follower.Rendering)
        {
            follower.ObserveNativePlayer(__instance);
            return true;
        }
        return !follower.DrawFrame(__instance);
    }
}

[HarmonyPatch]
internal static class MinimapFollowIntermediateLayers
{
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MinimapRenderer), "ClearMinimap");
        yield return AccessTools.Method(typeof(MinimapRenderer), "DrawAllies");
    }

    /// <summary>
    /// Skips the renderer's own clear and ally passes while the follower is ready, because
    /// DrawFrame blits over the output and redraws allies itself.
    /// </summary>
    private static bool Prefix(MinimapRenderer __instance)
    {
        return !MinimapFollow.SuppressIntermediateDraw(__instance);
    }
}
