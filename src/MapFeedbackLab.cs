/*
 * Produces read-only text reports on the native feedback players beneath the lab map, plus a
 * coroutine test that moves the player to each kept site's cost display and back. Describe lists
 * each kept site's FX processors and bindings and its players' feedbacks, keeping running
 * counters, and Save writes that text to a file. CostDisplays samples the show and hide scale
 * feedbacks at up to three phases and writes PASS or FAIL lines. Private game and library members
 * are read through Read, which walks the type hierarchy and returns a marker string instead of
 * failing. Location renders objects as paths from the map root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Ixlaza;

///<summary>Read-only native map feedback inspection for lab reproduction work.</summary>
internal static class MapFeedbackLab {
  private const string PlayerType = "MoreMountains.Feedbacks.MMF_Player";
  /// <summary>
  /// Field names read from each BuildingFXProcessor; a name the processor lacks reads as the marker
  /// string, which the cast to Component turns into null.
  /// </summary>
  private static readonly string[] BindingNames = { "onBuildFX", "onUpgradeFX", "onParentBuildFX", "onParentUpgradeFX", "onReviveFX" };

  internal static void Save() {
    if(!Plugin.Lab || !Plugin.Ready || !MapBuilder.Root || BalanceLab.Running)
      throw new InvalidOperationException("Feedback inspection requires a ready, idle lab map.");
    // Overwrites any earlier snapshot in the data root.
    File.WriteAllText(Path.Combine(Plugin.DataRoot, "map-feedback.txt"), Describe());
    Plugin.Instance.Log("Native map feedback snapshot saved; no feedback initialized or played.");
  }

  ///<summary>Summarizes all native feedback players and manager bindings beneath the lab map.</summary>
  internal static string Describe() {
    if(!Plugin.Lab || !MapBuilder.Root) throw new InvalidOperationException("Feedback inspection requires the lab map.");
    var text = new StringBuilder("Native map feedback snapshot: read-only; no purchases, activation, initialization or playback.\n");
    text.AppendLine($"frame={Time.frameCount} ready={Plugin.Ready} campaignRunning={BalanceLab.Running}");
    int players = 0, feedbacks = 0, uninitialized = 0, activeUninitialized = 0, foreignBindings = 0, foreignOwners = 0;
    // Ordinal ordering by name gives the same site order on every run of the same map.
    foreach(var site in MapBuilder.KeptBuildings.OrderBy(s => s.name, StringComparer.Ordinal)) {
      // Includes inactive children, and the Unity null test drops destroyed components; processors
      // are matched on the short type name, players on the full name.
      var components = site.GetComponentsInChildren<Component>(true).Where(c => c).ToArray();
      var processors = components.Where(c => c.GetType().Name == "BuildingFXProcessor").ToArray();
      var sitePlayers = components.Where(c => c.GetType().FullName == PlayerType).ToArray();
      var entity = site.GetComponent<SaveLoadEntity>();
      text.AppendLine($"SITE {site.name} type={site.buildingName} level={site.Level} clone={MapBuilder.ClonedBuildings.Contains(site)} active={site.gameObject.activeInHierarchy} guid={(entity ? entity.GUID : "missing")} players={sitePlayers.Length}");
      foreach(var processor in processors) {
        text.AppendLine($" PROCESSOR {Location(processor)} targetBuilding={Value(Read(processor, "targetBuilding"))}");
        foreach(var name in BindingNames) {
          var binding = Read(processor, name) as Component;
          var ownSite = binding && binding.transform.IsChildOf(site.transform);
          // Counts only a set binding whose object lies outside this site's hierarchy; empty
          // bindings are not counted.
          if(binding && !ownSite) foreignBindings++;
          text.AppendLine($"  BIND {name}={Location(binding)} ownSite={ownSite}");
        }
      }
      foreach(var player in sitePlayers) {
        players++;
        text.AppendLine($" PLAYER {Location(player)} id={player.GetInstanceID()} activeSelf={player.gameObject.activeSelf} activeHierarchy={player.gameObject.activeInHierarchy} enabled={(player is Behaviour b ? b.enabled.ToString() : null)} mode={Value(Read(player, "InitializationMode"))} autoEnable={Value(Read(player, "AutoPlayOnEnable"))} autoStart={Value(Read(player, "AutoPlayOnStart"))} playing={Value(Read(player, "IsPlaying"))}");
        if(Read(player, "FeedbacksList") is not IEnumerable list) { text.AppendLine("  FeedbacksList=null"); continue; }
        foreach(var feedback in list) {
          if(feedback == null) { text.AppendLine("  FEEDBACK null"); continue; }
          feedbacks++;
          var init = Read(feedback, "_initialized");
          // Only an actual false counts; a feedback lacking the field reads as the marker string
          // and counts as neither initialized nor uninitialized.
          bool uninit = init is bool initialized && !initialized;
          if(uninit) uninitialized++;
          bool active = Read(feedback, "Active") is bool a && a;
          // Narrows the count to feedbacks marked Active whose player is active in the hierarchy,
          // unlike inactive Start-mode players that may still await activation.
          if(uninit && active && player.gameObject.activeInHierarchy) activeUninitialized++;
          var owner = Read(feedback, "Owner") as Component;
          // A null owner is not counted as foreign.
          if(owner && owner != player) foreignOwners++;
          text.AppendLine($"  FEEDBACK {feedback.GetType().FullName} label={Value(Read(feedback, "Label"))} active={Value(Read(feedback, "Active"))} initialized={Value(init)} owner={Location(owner)} ownerMatchesPlayer={owner == player}");
          if(feedback.GetType().Name == "MMF_Scale") {
            var target = Read(feedback, "AnimateScaleTarget") as Transform;
            text.AppendLine($"   SCALE target={Location(target)} localScale={(target ? target.localScale.ToString("F3") : "missing")} mode={Value(Read(feedback, "Mode"))} determineOnPlay={Value(Read(feedback, "DetermineScaleOnPlay"))}");
          }
        }
      }
    }
    text.AppendLine($"SUMMARY players={players} feedbacks={feedbacks} uninitialized={uninitialized} activeUninitialized={activeUninitialized} bindingsOutsideSite={foreignBindings} foreignOwners={foreignOwners}");
    text.AppendLine("Inactive Start-mode players can legitimately await first activation. This snapshot alone does not prove a playback warning.");
    return text.ToString();
  }

  /// <summary>
  /// Brings the player to each kept site's cost display and away again, letting the display run
  /// its own update at each stop, and checks that the targets of its show and hide scale feedbacks
  /// keep finite scales before, while shown and after hiding. Nothing is bought; the report is
  /// rewritten after each site so a stopped run leaves what it reached.
  /// </summary>
  internal static IEnumerator CostDisplays() {
    // In an iterator this check runs only when the coroutine takes its first step, not when
    // CostDisplays is called.
    if(!Plugin.Lab || !Plugin.Ready || !MapBuilder.Root || BalanceLab.Running)
      throw new InvalidOperationException("Cost-display test requires a ready, idle lab map.");
    var path = Path.Combine(Plugin.DataRoot, "cost-display-test.txt");
    var text = new StringBuilder("Cost-display scale test: the player visits each kept site and leaves it; the displays update natively; no purchases.\n");
    int checks = 0, failures = 0, displays = 0;
    bool completed = false;
    var player = PlayerMovement.instance;
    // Each visit returns to this spot, and the finally block restores it.
    var start = player.transform.position;
    void Check(bool valid, string label) { checks++; if(!valid) failures++; text.AppendLine((valid ? "PASS " : "FAIL ") + label); }
    // Only scalers with a live target have a scale to judge; a missing target shows in the sample
    // line instead.
    void CheckFinite(CostDisplay display, string phase) {
      // All is true on an empty sequence, so a display without live scaler targets passes with a
      // count of 0.
      var scales = Scalers(display).Select(s => Read(s.Feedback, "AnimateScaleTarget") as Transform).Where(t => t).Select(t => t.localScale).ToArray();
      Check(scales.All(Finite), $"{Location(display)} {phase}: {scales.Length} scaler targets keep finite scales");
    }
    try {
      // Destroyed sites are dropped and the list is copied before any yield, so later frames walk
      // a fixed set.
      foreach(var site in MapBuilder.KeptBuildings.Where(s => s).OrderBy(s => s.name, StringComparer.Ordinal).ToArray()) {
        foreach(var display in site.GetComponentsInChildren<CostDisplay>(true)) {
          displays++;
          text.AppendLine($"DISPLAY {Location(display)} site={site.name} level={site.Level} active={display.gameObject.activeInHierarchy}");
          DescribeScalers(text, display, "before");
          CheckFinite(display, "before");
          // A locked site cannot be visited, so its display is only sampled as it stands.
          if(!display.gameObject.activeInHierarchy) continue;
          // One unit above the site's origin; after one frame the display is updated by hand,
          // which also goes through any Harmony prefix on UpdateDisplay, such as
          // MapCostFeedback.Prepare once installed.
          player.TeleportTo(site.transform.position + Vector3.up);
          yield return null;
          display.UpdateDisplay();
          // Five further frames give the show feedbacks time to advance before the targets are
          // sampled.
          for(int frame = 0; frame < 5; frame++) yield return null;
          DescribeScalers(text, display, "shown");
          CheckFinite(display, "shown");
          // Leaving again and updating produces the hidden phase, sampled after the same
          // one-plus-five frame wait.
          player.TeleportTo(start);
          yield return null;
          display.UpdateDisplay();
          for(int frame = 0; frame < 5; frame++) yield return null;
          DescribeScalers(text, display, "hidden");
          CheckFinite(display, "hidden");
        }
        File.WriteAllText(path, text.ToString());
      }
      completed = true;
    } finally {
      // A run cut short records one failure, so a partial report never reads as clean.
      if(!completed) Check(false, "Test did not reach its end; see the log for the exception or interruption");
      // Uses Unity's null test, since the player object can be destroyed while the coroutine is
      // suspended.
      if(player) player.TeleportTo(start);
      text.AppendLine($"SUMMARY displays={displays} checks={checks} failures={failures}");
      File.WriteAllText(path, text.ToString());
      Plugin.Instance.Log($"Cost-display test: {displays} displays, {checks} checks, {failures} failures.");
    }
  }

  /// <summary>
  /// Yields every scale feedback of the show and hide players, matched by short type name; missing
  /// players or lists are skipped, and neither initialization nor ownership is checked, unlike the
  /// first-use prefix.
  /// </summary>
  private static IEnumerable<(Component Player, object Feedback)> Scalers(CostDisplay display) {
    foreach(var name in new[] { "displayCostAmountShow", "displayCostAmountHide" }) {
      if(Read(display, name) is not Component player || !player) continue;
      if(Read(player, "FeedbacksList") is not IEnumerable list) continue;
      foreach(var feedback in list)
        if(feedback?.GetType().Name == "MMF_Scale")
          yield return (player, feedback);
    }
  }

  private static void DescribeScalers(StringBuilder text, CostDisplay display, string phase) {
    foreach(var (player, feedback) in Scalers(display)) {
      var target = Read(feedback, "AnimateScaleTarget") as Transform;
      // One line per scaler per phase; a display whose two players hold two scalers each yields
      // four SAMPLE lines at every stop.
      text.AppendLine($"SAMPLE {phase} player={Location(player)} initialized={Value(Read(feedback, "_initialized"))} target={Location(target)} scale={(target ? target.localScale.ToString("F4") : "missing")} active={player.gameObject.activeInHierarchy} playing={Value(Read(player, "IsPlaying"))}");
    }
  }

  /// <summary>
  /// False when any axis is NaN or positive or negative infinity.
  /// </summary>
  private static bool Finite(Vector3 scale) =>
    !float.IsNaN(scale.x) && !float.IsNaN(scale.y) && !float.IsNaN(scale.z) && !float.IsInfinity(scale.x) && !float.IsInfinity(scale.y) && !float.IsInfinity(scale.z);

  private static object Read(object target, string name) {
    // DeclaredOnly plus the walk up BaseType finds private members declared on base classes, which
    // a single GetField on the runtime type would miss; at each level a field wins over a property
    // of the same name.
    for(Type? type = target.GetType(); type != null; type = type.BaseType) {
      if(type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } field)
        return field.GetValue(target);
      if(type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { CanRead: true } property)
        return property.GetValue(target);
    }
    // A string rather than null, so an absent member prints as unavailable while tests such as is
    // bool or as Component still treat it as missing.
    return "unavailable";
  }

  /// <summary>
  /// Non-component values use the invariant culture, so numbers print with a dot decimal separator
  /// whatever the locale.
  /// </summary>
  private static string Value(object? value) => value is Component c ? Location(c) : value is null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture);

  private static string Location(Component? component) {
    if(!component) return "null";
    var transform = component.transform;
    var location = transform.name;
    // Climbs until the map root or the top of the hierarchy; a display at SiteA/Cost under the
    // root gives map:, the root's name, then /SiteA/Cost, while an object elsewhere keeps its full
    // path with the outside-map: prefix.
    while(transform.parent && transform != MapBuilder.Root.transform) {
      transform = transform.parent;
      location = $"{transform.name}/{location}";
    }
    return (transform == MapBuilder.Root.transform ? "map:" : "outside-map:") + location;
  }
}
