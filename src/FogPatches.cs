/*
 * Harmony patches that route enemy rendering, UI feedback and spawn events through the FogOfWar
 * singleton. Most patches first check that FogOfWar.Instance exists, so without fog the game runs
 * its normal code. Visual patches skip or suppress drawing, markers, damage numbers and hit
 * effects for enemies that FogOfWar.HiddenEnemy reports as hidden. Enemies are registered with fog
 * when their Hp starts, when an enemy-tagged object is re-enabled, and before each hit they take.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

[HarmonyPatch(typeof(MinimapRenderer), "DrawEnemies")]
static class FogMinimapEnemies
{
    /// <summary>
    /// The native enemy draw is skipped when MinimapFollow suppresses this renderer's draw, or when
    /// fog has already drawn the visible enemies itself.
    /// </summary>
    static bool Prefix(MinimapRenderer __instance) =>
        !MinimapFollow.SuppressIntermediateDraw(__instance) &&
        (!FogOfWar.Instance || !FogOfWar.Instance.DrawVisibleMinimapEnemies(__instance));
}

[HarmonyPatch(typeof(GPUInstancingManager), "Update")]
static class FogNativeGpuDraws
{
    /// <summary>
    /// Runs before the instancing manager updates so fog can prepare GPU draw state first.
    /// </summary>
    static void Prefix()
    { if (FogOfWar.Instance) FogOfWar.Instance.PrepareGpuDraw(); }
}

[HarmonyPatch(typeof(GPUInstanced), "OnMeshOrMaterialUpdate")]
static class FogHiddenGpuMaterialChanges
{
    /// <summary>
    /// Field references to the private "mesh" and "mat" fields, so the prefix can assign them
    /// without running the original method.
    /// </summary>
    static readonly AccessTools.FieldRef<GPUInstanced, Mesh> MeshField =
        AccessTools.FieldRefAccess<GPUInstanced, Mesh>("mesh");
    static readonly AccessTools.FieldRef<GPUInstanced, Material> MaterialField =
        AccessTools.FieldRefAccess<GPUInstanced, Material>("mat");

    static bool Prefix(GPUInstanced __instance, Mesh newMesh, Material newMat)
    {
        // For an instance that fog masks, the new mesh and material are stored directly and the
        // original update is skipped. Unmasked instances go through native handling.
        if (!FogOfWar.Instance || !FogOfWar.Instance.IsGpuMasked(__instance))
            return true;
        MeshField(__instance) = newMesh; MaterialField(__instance) = newMat; return false;
    }
}

[HarmonyPatch(typeof(BuildingInteractor), "PreviewSelf")]
static class FogUnknownSitePreview
{
    /// <summary>
    /// Previewing a building proceeds only without fog, or when fog allows this target.
    /// </summary>
    static bool Prefix(BuildingInteractor __instance)
        => !FogOfWar.Instance || FogOfWar.Instance.CanPreview(__instance.targetBuilding);
}

[HarmonyPatch(typeof(BuildSlot), "GetBlueprintPreviewsThatWillUnlockWhenUpgraded")]
static class FogUnknownUnlockedPreviews
{
    static void Postfix(System.Collections.Generic.List<MeshFilter> mfReturn, ref int __result)
    {
        var fog = FogOfWar.Instance;
        // Without fog or an active map, the native preview list is left untouched.
        if (!fog || !Plugin.ActiveMap) return;
        // Walks backward so RemoveAt never shifts an entry still to be checked. The result is then
        // reset to the filtered count: three previews with one unknown leave two entries and a
        // result of 2.
        for (int i = mfReturn.Count - 1; i >= 0; i--) if (!fog.CanPreview(mfReturn[i])) mfReturn.RemoveAt(i);
        __result = mfReturn.Count;
    }
}

[HarmonyPatch(typeof(ScreenMarker), "Show")]
static class FogEnemyScreenMarkers
{
    static void Prefix(ScreenMarker __instance, ref bool _show)
    {
        // This only turns showing into hiding. A request to hide passes through unchanged.
        if (_show && FogOfWar.HiddenEnemy(__instance.GetComponentInParent<Hp>()))
            _show = false;
    }
}

[HarmonyPatch(typeof(DamageIndicatorUIHandler), "InstantiateDamageIndicator")]
static class FogEnemyDamageNumbers
{
    static bool Prefix(DamageIndicatorUIHandler __instance)
        => !FogOfWar.HiddenEnemy(__instance.target);
}

[HarmonyPatch(typeof(OnDamageFeedbackHandler), "TakeDamage")]
static class FogEnemyHitEffects
{
    static bool Prefix(OnDamageFeedbackHandler __instance)
        => !FogOfWar.HiddenEnemy(__instance.target);
}

[HarmonyPatch(typeof(Hp), "Start")]
static class FogEnemySpawnVisibility
{
    static void Postfix(Hp __instance)
    { if (FogOfWar.Instance) FogOfWar.Instance.RegisterSpawn(__instance); }
}

[HarmonyPatch(typeof(TaggedObject), "OnEnable")]
static class FogEnemyReenableVisibility
{
    static void Postfix(TaggedObject __instance)
    {
        // Only objects tagged as enemies are registered, through their Hp.
        if (FogOfWar.Instance && __instance.Contains(TagManager.ETag.Enemy))
            FogOfWar.Instance.RegisterSpawn(__instance.Hp);
    }
}

[HarmonyPatch(typeof(Hp), "TakeDamage")]
static class FogEnemyDamageVisibility
{
    /// <summary>
    /// Registers before damage is applied, so fog learns of an enemy as soon as it is hit.
    /// </summary>
    static void Prefix(Hp __instance)
    { if (FogOfWar.Instance) FogOfWar.Instance.RegisterSpawn(__instance); }
}


[HarmonyPatch]
static class FogEnemyMarkerStartup
{
    /// <summary>
    /// Both Start and OnEnable are patched so markers are hidden when first created and again when
    /// reactivated.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ScreenMarker), "Start");
        yield return AccessTools.Method(typeof(ScreenMarker), "OnEnable");
    }

    static void Postfix(ScreenMarker __instance)
    {
        if (FogOfWar.HiddenEnemy(__instance.GetComponentInParent<Hp>()))
            __instance.Show(false);
    }
}

[HarmonyPatch(typeof(Hp), "OnScreen")]
static class FogHiddenEnemyDeathEffects
{
    static bool Prefix(Hp __instance, ref bool __result)
    {
        // A hidden enemy reports itself as not on screen, and the original check never runs.
        if (!FogOfWar.HiddenEnemy(__instance)) return true;
        __result = false; return false;
    }
}
