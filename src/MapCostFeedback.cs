/*
 * Hooks CostDisplay.UpdateDisplay with a Harmony prefix that, on the active map, calls the
 * initialization method of a cost display's not yet initialized scale feedbacks before the
 * original update runs. Every game and feedback-library member is reached by reflection through
 * fields resolved once, when the class is first used. Each display is inspected at most once per
 * map root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

internal static class MapCostFeedback {
  private static readonly FieldInfo Show = AccessTools.Field(typeof(CostDisplay), "displayCostAmountShow");
  private static readonly FieldInfo Hide = AccessTools.Field(typeof(CostDisplay), "displayCostAmountHide");
  private static readonly Type PlayerType = Show.FieldType;
  private static readonly Type FeedbackType = PlayerType.Assembly.GetType("MoreMountains.Feedbacks.MMF_Feedback");
  private static readonly Type ScaleType = PlayerType.Assembly.GetType("MoreMountains.Feedbacks.MMF_Scale");
  private static readonly FieldInfo Feedbacks = AccessTools.Field(PlayerType, "FeedbacksList");
  private static readonly FieldInfo Initialized = AccessTools.Field(FeedbackType, "_initialized");
  private static readonly FieldInfo Owner = AccessTools.Field(FeedbackType, "Owner");
  private static readonly FieldInfo ScaleTarget = AccessTools.Field(ScaleType, "AnimateScaleTarget");
  private static readonly MethodInfo Initialize = AccessTools.Method(FeedbackType, "Initialization");
  /// <summary>
  /// Displays already looked at under inspectedRoot; the set is cleared when the root changes, so
  /// displays of a rebuilt map are inspected afresh.
  /// </summary>
  private static readonly HashSet<CostDisplay> inspected = [];
  private static GameObject inspectedRoot;

  ///<summary>Installs the first-use initialization prefix for cost displays on the map.</summary>
  internal static void Install(Harmony harmony) => harmony.Patch(
    AccessTools.Method(typeof(CostDisplay), nameof(CostDisplay.UpdateDisplay)),
    new HarmonyMethod(typeof(MapCostFeedback), nameof(Prepare)));

  ///<summary>Initializes this display's own uninitialized scalers before the display updates.</summary>
  private static void Prepare(CostDisplay __instance) {
    if(!Plugin.ActiveMap || !MapBuilder.Root || !__instance) return;
    if(inspectedRoot != MapBuilder.Root) {
      inspectedRoot = MapBuilder.Root;
      inspected.Clear();
    }
    if(inspected.Contains(__instance)) return;
    var building = __instance.GetComponentInParent<BuildSlot>(true);
    if(!building || !MapBuilder.KeptBuildings.Contains(building) || !__instance.transform.IsChildOf(MapBuilder.Root.transform)) return;
    // Marked before any check, so a display that fails a check or throws is not inspected again
    // under this root.
    inspected.Add(__instance);
    try {
      var scalers = new List<(object Feedback, Component Owner)>();
      // All or nothing: any misfit returns before the initialize calls, which run only after both
      // players pass; one stray uninitialized feedback on the hide player also cancels the show
      // player's scalers.
      foreach(var field in new[] { Show, Hide }) {
        if(field.GetValue(__instance) is not Component player || !player || !player.transform.IsChildOf(__instance.transform)
           || Feedbacks.GetValue(player) is not System.Collections.IEnumerable list) return;
        foreach(var item in list) {
          if(item == null || Initialized.GetValue(item) is not bool initialized) return;
          if(initialized) continue;
          if(item.GetType() != ScaleType || Owner.GetValue(item) as Component != player) return;
          if(ScaleTarget.GetValue(item) is not Transform target || !target.IsChildOf(__instance.transform)) return;
          scalers.Add((item, player));
        }
      }
      foreach(var (feedback, player) in scalers) Initialize.Invoke(feedback, [player]);
      if(Plugin.Lab && scalers.Count > 0) Plugin.Instance.Log($"Cost-display first-use initialization: {scalers.Count} owned scalers for {building.name}.");
    } catch(Exception exc) {
      // GetBaseException unwraps the TargetInvocationException from Invoke; as the prefix returns
      // nothing, the original UpdateDisplay still runs.
      Plugin.Instance.Log($"Cost-display initialization skipped for {building.name}: {exc.GetBaseException().Message}");
    }
  }
}
