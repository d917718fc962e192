using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

internal sealed class BalancePilot : MonoBehaviour
{
	private static bool IsArtillery(TaggedObject unit)
		=> unit && unit.name.StartsWith("E Catapult", StringComparison.Ordinal);
	internal bool CombatEnabled;
	internal static BalancePilot Current { get; private set; }
	internal int ActiveAttacks { get; private set; }
	internal int PassiveAttacks { get; private set; }
	internal int AbilityRequests { get; private set; }
	internal int PathFailures { get; private set; }
	private PlayerMovement movement;
	private Pathfinding.Seeker seeker;
	private GameObject navigation;
	private Transform view;
	private string reason = "initializing";
	private ManualAttack active, passive;
	private bool activeWasEnabled, passiveWasEnabled;
	private float nextDecision;
	private List<UnityEngine.Vector3> path;
	private int point;
	private int pathVersion;
	private string pathState = "none";
	private TaggedObject target;
	private UnityEngine.Vector2 desiredInput;
	private UnityEngine.Vector3 preparedPosition, previousPosition;
	private float distanceTravelled;
	private bool evading;
	private UnityEngine.Vector3 requestedDestination, resolvedDestination;
	/// <summary>
	/// Out of combat the pilot is always prepared; otherwise it must be within 8 of its post.
	/// </summary>
	internal bool Prepared => !CombatEnabled
		|| (movement && UnityEngine.Vector3.Distance(movement.transform.position, preparedPosition) < 8f);

	// The scripted player stands on the side of the night's earliest gate group.
	internal void PrepareForNight(int night)
	{
		// Only west- and east- routes count; the earliest group wins, and among equal delays the
		// larger one. First throws if the night has no such group.
		var west = CampaignBalance.Nights[night - 1].Groups
			.Where(g => g.Route.StartsWith("west-", StringComparison.Ordinal)
				|| g.Route.StartsWith("east-", StringComparison.Ordinal))
			.OrderBy(g => g.Delay)
			.ThenByDescending(g => g.Count)
			.First()
			.Route.StartsWith("west-", StringComparison.Ordinal);
		int side = west ? 0 : 1;
		var center = MapBuilder.GateCenters[side];
		// Stand 9 units inside the gate along x, toward the map interior from either side.
		preparedPosition = new UnityEngine.Vector3(
			center.x + (side == 0 ? 9 : -9), 0,
			center.y);
		nextDecision = 0f;
	}

	private void Start()
	{
		movement = PlayerMovement.instance;
		// The camera transform is private, so it is read by reflection once at start.
		view = (Transform)AccessTools.Field(typeof(PlayerMovement), "viewTransform").GetValue(movement);
		active = PlayerInteraction.instance.ManualAttack;
		passive = PlayerInteraction.instance.AutoAttack;
		// Original enabled states are saved so OnDestroy can restore them after the pilot disables
		// them.
		activeWasEnabled = active && active.enabled; passiveWasEnabled = passive && passive.enabled;
		previousPosition = movement.transform.position;
		navigation = new GameObject("BalancePilot Native Navigation");
		navigation.transform.SetParent(transform, false);
		seeker = navigation.AddComponent<Pathfinding.Seeker>();
		// Combat commands repath every second on the player units' graph.
		seeker.graphMask = Pathfinding.GraphMask.FromGraphName(CommandUnits.instance.graphNameOfPlayerUnits);
		navigation.AddComponent<Pathfinding.FunnelModifier>();
		Current = this;
		if (!CombatEnabled)
		{
			// Keep the real attack components inert until scripted combat begins.
			if (active) active.enabled = false;
			if (passive) passive.enabled = false;
		}
	}

	private void Update()
	{
		desiredInput = UnityEngine.Vector2.zero;
		if (!movement) return;
		distanceTravelled += UnityEngine.Vector3.Distance(movement.transform.position, previousPosition);
		previousPosition = movement.transform.position;
		if (!CombatEnabled) { reason = "idle-comparison"; return; }
		if (LocalGamestate.Instance.PlayerFrozen) { reason = "native-frozen"; return; }
		if (movement.Hp.HpValue <= 0f) { reason = "native-knockout"; return; }
		bool night = DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Night;
		// Guard range is the longest passive target range, 3 when there is no passive attack or it
		// lists no priorities.
		float guard = passive ? passive.targetPriorities.Select(p => p.range).DefaultIfEmpty(3f).Max() : 3f;

		// Rescan periodically while leaving the equipped active attack available.
		if (Time.time >= nextDecision)
		{
			nextDecision = Time.time + 1f;
			var enemies = TagManager.instance.EnemyUnits.Where(e =>
				e && e.Hp && e.Hp.HpValue > 0f && (!FogOfWar.Instance || FogOfWar.Instance.IsCurrentlyVisible(e.transform.position))).ToArray();
			var keepCenter = new UnityEngine.Vector3(MapBuilder.KeepPosition.x, 0f, MapBuilder.KeepPosition.y);
			// Targets within 28 of the keep come first, nearest to the keep; then artillery; then
			// the rest by distance to the player. Slow units get a 55 discount, so a slow enemy 60
			// away ranks like one 5 away.
			target = night ? enemies
				.OrderBy(e => UnityEngine.Vector3.Distance(e.transform.position, keepCenter) < 28f ? 0 : IsArtillery(e) ? 1 : 2)
				.ThenBy(e => UnityEngine.Vector3.Distance(e.transform.position, keepCenter) < 28f
					? UnityEngine.Vector3.Distance(e.transform.position, keepCenter)
					: UnityEngine.Vector3.Distance(e.transform.position, movement.transform.position) - (e.Tags.Contains(TagManager.ETag.Slow) ? 55 : 0)).FirstOrDefault() : null;
			// Evasion considers only ground melee threats; flying units and artillery are
			// excluded.
			var closest = night
				? enemies.Where(e => !e.Tags.Contains(TagManager.ETag.Flying) && !IsArtillery(e))
					.OrderBy(e => UnityEngine.Vector3.Distance(e.transform.position, movement.transform.position))
					.FirstOrDefault()
				: null;
			float closestDistance = closest
				? UnityEngine.Vector3.Distance(closest.transform.position, movement.transform.position)
				: float.PositiveInfinity;
			// Withdraw from a close fog-visible enemy; the threat radius grows at low HP and while
			// already evading. Short-ranged candidates evade only once HP is critical.
			bool ranged = guard >= 12f;
			// Threat radius is 22 below 35% HP, else 14 while already evading and 9 otherwise, so
			// evasion has hysteresis and does not flicker at one edge.
			float threat = movement.Hp.HpPercentage < 0.35f ? 22 : evading ? 14 : 9;
			evading = closest && closestDistance < threat
				&& (ranged || movement.Hp.HpPercentage < 0.22f);
			var destination = preparedPosition;
			if (evading)
			{
				var away = movement.transform.position - closest.transform.position;
				away.y = 0f;
				// When standing exactly on the enemy, pick a fixed direction so Normalize does not
				// yield a zero vector.
				if (away.sqrMagnitude < .01f) away = UnityEngine.Vector3.forward;
				away.Normalize();
				float best = float.NegativeInfinity;
				var keep = new UnityEngine.Vector3(MapBuilder.KeepPosition.x, 0f, MapBuilder.KeepPosition.y);
				// Split and standoff locally; avoid retreating toward the player's keep.
				foreach (float angle in new[] { -65f, 0f, 65f })
				{
					var candidate = movement.transform.position
						+ UnityEngine.Quaternion.AngleAxis(angle, UnityEngine.Vector3.up) * away * 16f;
					// Candidates are scored by room from the nearest enemy minus a penalty for
					// lying within 24 of the keep; at 10 from the keep the penalty is (24-10)*2 =
					// 28.
					float nearest = enemies.Min(e => UnityEngine.Vector3.Distance(e.transform.position, candidate));
					float closeToKeep = Mathf.Max(0f, 24f - UnityEngine.Vector3.Distance(candidate, keep)) * 2f;
					float score = nearest - closeToKeep;
					if (score > best) { best = score; destination = candidate; }
				}
				// While evading, rescan twice as often so the escape point tracks the enemy.
				nextDecision = Time.time + .5f;
			}
			else if (target)
				destination = target.transform.position;
			// Each rescan bumps the version so only the latest request's callback is applied.
			int version = ++pathVersion;
			requestedDestination = destination;
			var request = Pathfinding.ABPath.Construct(movement.transform.position, destination, null);
			request.nnConstraint.graphMask = Pathfinding.GraphMask.FromGraphName(CommandUnits.instance.graphNameOfPlayerUnits);
			seeker.StartPath(request, p =>
			{
				// The seeker answers asynchronously; a reply for an older request or arriving
				// after this component is destroyed must not overwrite the newer path.
				if (!this || version != pathVersion) return;
				pathState = p.CompleteState.ToString();
				resolvedDestination = ((Pathfinding.ABPath)p).endPoint;
				if (p.error)
				{
					++PathFailures;
					path = null;
					return;
				}
				path = new List<UnityEngine.Vector3>(p.vectorPath);
				// Start at the second waypoint because the first is the player's own position; a
				// single-point path stays at index zero.
				point = Math.Min(1, path.Count - 1);
			});
		}

		// Stop close enough for the native short weapon but outside very short contact.
		float desiredRange = Mathf.Max(2f, guard * .8f);
		// Against artillery with a ready stab attack and at least 55% HP, close in to 80% of the
		// active attack's range instead of the passive guard range.
		if (!evading && IsArtillery(target) && active is StabMA && active.Cooldown <= 0f && movement.Hp.HpPercentage >= .55f)
			desiredRange = Mathf.Max(1.5f, active.targetPriorities.Select(p => p.range).DefaultIfEmpty(desiredRange).Max() * .8f);
		bool hold = !evading && target
			&& UnityEngine.Vector3.Distance(target.transform.position, movement.transform.position) < desiredRange;
		var world = UnityEngine.Vector3.zero;
		if (!hold && path != null && point >= 0 && point < path.Count)
		{
			// Skip waypoints already within 1.5 so the character does not circle a point it has
			// reached.
			while (point < path.Count)
			{
				world = path[point] - movement.transform.position; world.y = 0f;
				if (world.magnitude >= 1.5f) break;
				++point;
			}
			if (point >= path.Count) world = UnityEngine.Vector3.zero;
			else
			{
				// Scale the input down as the next waypoint comes within twice the native sprint
				// distance of one frame.
				float sprint = Mathf.Max(movement.sprintSpeed, movement.sprintSpeedDuringDay);
				float burst = sprint * 2f * Time.deltaTime;
				// A waypoint 3 away with a burst of 6 gives half input; the divisor is at least 1,
				// so input is full beyond 1 unit when the burst is small.
				world = world.normalized * Mathf.Clamp01(world.magnitude / Mathf.Max(1f, burst));
			}
		}
		// MoveScript converts input through the player's real camera. Rotating the world route
		// into that basis is the only synthesized steering; every subsequent movement, collision,
		// slope, and sprint equation remains the game's.
		var forward = UnityEngine.Vector3.ProjectOnPlane(view.forward, UnityEngine.Vector3.up).normalized;
		var right = UnityEngine.Vector3.ProjectOnPlane(view.right, UnityEngine.Vector3.up).normalized;
		desiredInput = new UnityEngine.Vector2(
			UnityEngine.Vector3.Dot(world, forward), UnityEngine.Vector3.Dot(world, right));
		reason = !night ? "prepare-warned-gate"
			: evading ? "evade-close-visible-enemy"
			: !target ? "waiting-at-warned-gate"
			: hold ? "hold-passive-range"
			: "approach-visible-target";
		if (!night || !target || !active) return;
		if (active.Cooldown > 0f) { reason += ";active-cooldown"; return; }
		// Attack if a legal target exists, or if the ability lists no priorities or may fire
		// without one.
		if (active.FindAttackTarget(false) || active.targetPriorities.Count == 0 || active.allowAttackWithoutTarget)
		{
			active.TryToAttack();
			++AbilityRequests;
			reason += ";requested-active";
		}
		else reason += ";no-legal-active-target";
	}

	internal string Describe()
	{
		if (!movement) return "pilot=initializing";
		return "position=" + movement.transform.position.ToString("F1")
			+ " frozen=" + LocalGamestate.Instance.PlayerFrozen
			+ " nativeMovementEnabled=" + movement.enabled
			+ " moving=" + movement.Moving
			+ " hp=" + movement.Hp.HpPercentage.ToString("F3", CultureInfo.InvariantCulture)
			+ " activeType=" + (active ? active.GetType().Name : "none")
			+ " activeCooldown=" + (active ? active.Cooldown.ToString("F3", CultureInfo.InvariantCulture) : "none")
			+ " passiveCooldown=" + (passive ? passive.Cooldown.ToString("F3", CultureInfo.InvariantCulture) : "none")
			+ " activeUses=" + ActiveAttacks + " passiveUses=" + PassiveAttacks
			+ " requests=" + AbilityRequests
			+ " travel=" + distanceTravelled.ToString("F1", CultureInfo.InvariantCulture)
			+ " pathFailures=" + PathFailures
			+ " waypoint=" + point + "/" + (path?.Count ?? 0) + " pathState=" + pathState
			+ " requested=" + requestedDestination.ToString("F1")
			+ " resolved=" + resolvedDestination.ToString("F1")
			+ " target=" + (target ? target.name : "none") + " reason=" + reason;
	}

	private void OnDestroy()
	{
		if (navigation) Destroy(navigation);
		if (Current == this) Current = null;
		if (active) active.enabled = activeWasEnabled;
		if (passive) passive.enabled = passiveWasEnabled;
	}

	// Feeds the pilot's committed input into the native movement routine while input is quarantined.
	[HarmonyPatch(typeof(PlayerMovement), "MoveScript")]
	private static class NativePilotInput
	{
		private static void Prefix(PlayerMovement __instance,
			ref UnityEngine.Vector2 inputVector, ref bool ___sprinting, bool ___canAlwaysSprintEquipped)
		{
			if (!BalanceLab.QuarantineInput) return;
			// Quarantine with no live pilot zeroes input for every instance so nothing moves on
			// stray real input.
			if (!Current || !Current.movement)
			{
				// Without an active pilot, quarantined input stays neutral.
				inputVector = UnityEngine.Vector2.zero;
				___sprinting = false;
				return;
			}
			// Other PlayerMovement instances keep their own input; only the pilot's character is
			// steered.
			if (__instance != Current.movement) return;
			bool intended = Current.CombatEnabled && !LocalGamestate.Instance.PlayerFrozen
				&& __instance.Hp.HpValue > 0f;
			inputVector = intended ? Current.desiredInput : UnityEngine.Vector2.zero;
			// Sprint is forced on only while there is nonzero intended input, and only at full HP
			// unless the equipped item allows sprinting at any health.
			___sprinting = intended && inputVector.sqrMagnitude > 0f
				&& (__instance.Hp.HpPercentage >= 1f || ___canAlwaysSprintEquipped);
		}
	}

	// Counts native activations of the pilot's attack components and blocks them while combat is off.
	[HarmonyPatch(typeof(ManualAttack), "HandleAttackUpdate")]
	private static class NativeAbilityUse
	{
		private static bool Prefix(ManualAttack __instance, float ___cooldown,
			float ___inputBuffer, out bool __state)
		{
			__state = false;
			if (!Current || (__instance != Current.active && __instance != Current.passive)) return true;
			// Returning false skips the native attack update entirely, so neither component fires
			// while combat is off.
			if (!Current.CombatEnabled) return false;
			// An attack counts as started only if input was buffered and the cooldown was ready
			// before the native update ran.
			__state = ___inputBuffer >= 0f && ___cooldown <= 0f;
			return true;
		}

		private static void Postfix(ManualAttack __instance, float ___cooldown, bool __state)
		{
			// The use is recorded only when the native update actually put the attack on cooldown;
			// buffered input that fired nothing is not counted.
			if (!__state || !Current || ___cooldown <= 0f) return;
			if (__instance == Current.active) ++Current.ActiveAttacks;
			else if (__instance == Current.passive) ++Current.PassiveAttacks;
		}
	}
}
internal static class BattleCaptureLab
{
	internal static System.Collections.IEnumerator Run()
	{
		if (!Plugin.Lab || BalanceLab.Running)
			throw new InvalidOperationException("Footage capture requires an idle isolated lab.");

		var camera = UnityEngine.Object.FindObjectOfType<CameraRig>();
		var previousTarget = camera.overrideCameraTarget;
		var previousZoom = camera.overrideZoom;
		int previousRate = Application.targetFrameRate;
		string folder = Path.Combine(Plugin.DataRoot, "BattleCapture");
		Directory.CreateDirectory(folder);
		// Stale markers from an earlier capture are removed so readers never see old results as
		// the current run.
		foreach (string name in new[] { "ready.txt", "finished.txt", "frames.txt" })
			if (File.Exists(Path.Combine(folder, name))) File.Delete(Path.Combine(folder, name));
		camera.overrideCameraTarget = null;
		camera.overrideZoom = -1f;
		Application.targetFrameRate = 60;
		FogOfWar.Instance?.SetLabOverview(false);
		var observer = MapBuilder.Root.AddComponent<BattleFrameObserver>();
		observer.Folder = folder;
		try
		{
			yield return BalanceLab.ReplayFinale("balance-funded-pilot-extended-417-night30-plan.txt",
				true, true, 417, false, 1f, 0, false);
		}
		finally
		{
			// Complete writes the final files once; calling it before Destroy ensures they exist
			// even if no night frame was observed.
			if (observer) observer.Complete();
			UnityEngine.Object.Destroy(observer);
			if (camera)
			{
				camera.overrideCameraTarget = previousTarget;
				camera.overrideZoom = previousZoom;
			}
			Application.targetFrameRate = previousRate;
		}
	}
}

internal sealed class BattleFrameObserver : MonoBehaviour
{
	internal string Folder;
	private readonly List<float> milliseconds = new();
	private int peakEnemies;
	private float beginning, nextSnapshot;
	private bool started, complete;

	private void LateUpdate()
	{
		if (!BalanceLab.Running || !DayNightCycle.Instance
			|| DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Night) return;
		// Timing starts on the first night frame, not when the observer is added.
		if (!started)
		{
			started = true; beginning = Time.realtimeSinceStartup; nextSnapshot = beginning + 10f;
			File.WriteAllText(Path.Combine(Folder, "ready.txt"),
				"0.3.0 native night-30 combat at 1x; reconstructed earned-budget defense; native scripted pilot; live fog; ordinary player camera.\n");
		}
		milliseconds.Add(Time.unscaledDeltaTime * 1000f);
		peakEnemies = Math.Max(peakEnemies, EnemySpawner.instance.NumberOfEnemiesOnTheMap);
		// Advancing by 10 from the previous snapshot, not from now, keeps snapshots on a fixed
		// grid.
		if (Time.realtimeSinceStartup >= nextSnapshot) { Save(false); nextSnapshot += 10f; }
	}

	internal void Complete()
	{
		// Guards against a second call rewriting files after the finally block has already
		// completed the capture.
		if (complete) return;
		complete = true;
		Save(true);
		File.WriteAllText(Path.Combine(Folder, "finished.txt"),
			"Capture observation ended. Check the separate finale result; this marker does not assert victory.\n");
	}

	private void Save(bool finished)
	{
		float[] sorted = milliseconds.OrderBy(x => x).ToArray();
		// Nearest-rank percentile on the sorted frame times; with 101 frames p95 picks index 95.
		// An empty list reports 0.
		float percentile(float p) => sorted.Length == 0 ? 0f : sorted[(int)((sorted.Length - 1) * p)];
		float elapsed = started ? Time.realtimeSinceStartup - beginning : 0f;
		File.WriteAllText(Path.Combine(Folder, "frames.txt"),
			"Native 0.3.0 finale capture, 1x simulation, 1920x1080 requested, 60 FPS target.\n"
			+ "Measured with recording/other local workloads: environment observation, not a hardware-independent performance claim.\n"
			+ "finished=" + finished + " frames=" + sorted.Length
			+ " elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture)
			+ " peakEnemies=" + peakEnemies
			+ "\nmedianMilliseconds=" + percentile(.5f).ToString("F2", CultureInfo.InvariantCulture)
			+ " p95Milliseconds=" + percentile(.95f).ToString("F2", CultureInfo.InvariantCulture)
			+ " p99Milliseconds=" + percentile(.99f).ToString("F2", CultureInfo.InvariantCulture)
			+ " maxMilliseconds=" + (sorted.Length == 0 ? 0f : sorted[^1]).ToString("F2", CultureInfo.InvariantCulture)
			+ " managedBytes=" + GC.GetTotalMemory(false)
			+ "\n");
	}
}
