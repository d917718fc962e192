/*
 * Runs balance, assault and capture fixtures on an isolated lab map and writes their reports as
 * text files. BalancePilot steers the real player: each Update it picks a target or a retreat
 * point, requests a path on the player units' graph and turns the next waypoint into
 * camera-relative input. Two Harmony prefixes feed that input into MoveScript and count or block
 * the pilot's attacks. BalanceLab runs fixtures through Guarded, which steps nested enumerators
 * inline and turns exceptions into FAIL lines. Running, QuarantineInput, BalancePilot.Current and
 * Time.timeScale are shared state, set at the start of a run and restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza;

/// <summary>
/// Each rescan chooses where to go, and each frame turns the stored path into desiredInput. The
/// NativePilotInput prefix applies that input inside the game's own MoveScript, so the pilot never
/// moves the transform itself.
/// </summary>
internal sealed class BalancePilot : MonoBehaviour
{
	/// <summary>
	/// The implicit Unity bool check makes a null or destroyed unit count as not artillery, so
	/// callers can pass an empty target.
	/// </summary>
	private static bool IsArtillery(TaggedObject unit)
		=> unit && unit.name.StartsWith("E Catapult", StringComparison.Ordinal);
	/// <summary>
	/// Start reads this flag once to decide whether to disable the attack components, so it must be
	/// set right after AddComponent, before the first frame runs Start.
	/// </summary>
	internal bool CombatEnabled;
	internal static BalancePilot Current { get; private set; }
	/// <summary>
	/// ActiveAttacks and PassiveAttacks are raised only by the NativeAbilityUse postfix, when an
	/// attack really fired. AbilityRequests counts TryToAttack calls, and PathFailures counts path
	/// callbacks that returned an error.
	/// </summary>
	internal int ActiveAttacks { get; private set; }
	internal int PassiveAttacks { get; private set; }
	internal int AbilityRequests { get; private set; }
	internal int PathFailures { get; private set; }
	private PlayerMovement movement;
	private Pathfinding.Seeker seeker;
	private GameObject navigation;
	private Transform view;
	private string reason = "initializing";
	/// <summary>
	/// The enabled states are captured in Start and written back in OnDestroy, so the pilot's own
	/// disabling does not outlive it.
	/// </summary>
	private ManualAttack active, passive;
	private bool activeWasEnabled, passiveWasEnabled;
	/// <summary>
	/// Time of the next rescan. PrepareForNight resets it to zero so the next Update rescans at
	/// once.
	/// </summary>
	private float nextDecision;
	private List<UnityEngine.Vector3> path;
	/// <summary>
	/// point indexes the next waypoint in path. pathVersion rises with each request, so a late
	/// callback for an older request is ignored.
	/// </summary>
	private int point;
	private int pathVersion;
	private string pathState = "none";
	private TaggedObject target;
	/// <summary>
	/// Holds the forward component in x and the right component in y. It is zeroed at the start of
	/// every Update, so any early return leaves neutral input.
	/// </summary>
	private UnityEngine.Vector2 desiredInput;
	private UnityEngine.Vector3 preparedPosition, previousPosition;
	private float distanceTravelled;
	/// <summary>
	/// Kept between rescans, so a pilot already retreating uses the wider radius of 14 instead of
	/// 9.
	/// </summary>
	private bool evading;
	private UnityEngine.Vector3 requestedDestination, resolvedDestination;
	/// <summary>
	/// With combat off the pilot counts as prepared at once. Otherwise it must be within 8 units of
	/// the post, for example 7.9 units away passes and 8.0 does not.
	/// </summary>
	internal bool Prepared => !CombatEnabled
		|| (movement && UnityEngine.Vector3.Distance(movement.transform.position, preparedPosition) < 8f);

	// The scripted player stands on the side of the night's earliest gate group.
	internal void PrepareForNight(int night)
	{
		// night is 1-based. Among west- and east- routes, the group with the smallest Delay wins
		// and ties go to the larger Count. First throws when the night has no such group.
		var west = CampaignBalance.Nights[night - 1].Groups
			.Where(g => g.Route.StartsWith("west-", StringComparison.Ordinal)
				|| g.Route.StartsWith("east-", StringComparison.Ordinal))
			.OrderBy(g => g.Delay)
			.ThenByDescending(g => g.Count)
			.First()
			.Route.StartsWith("west-", StringComparison.Ordinal);
		int side = west ? 0 : 1;
		// GateCenters holds map x and z as a Vector2. The post sits 9 units along x from the gate
		// centre: +9 on the west side and -9 on the east side.
		var center = MapBuilder.GateCenters[side];
		preparedPosition = new UnityEngine.Vector3(
			center.x + (side == 0 ? 9 : -9), 0,
			center.y);
		nextDecision = 0f;
	}

	private void Start()
	{
		movement = PlayerMovement.instance;
		// viewTransform is private and is read through reflection. Update projects its axes to
		// turn world directions into MoveScript input.
		view = (Transform)AccessTools.Field(typeof(PlayerMovement), "viewTransform").GetValue(movement);
		active = PlayerInteraction.instance.ManualAttack;
		passive = PlayerInteraction.instance.AutoAttack;
		activeWasEnabled = active && active.enabled; passiveWasEnabled = passive && passive.enabled;
		previousPosition = movement.transform.position;
		// Seeker and FunnelModifier sit on their own child object, so OnDestroy can remove both by
		// destroying that object.
		navigation = new GameObject("BalancePilot Native Navigation");
		navigation.transform.SetParent(transform, false);
		seeker = navigation.AddComponent<Pathfinding.Seeker>();
		// Combat commands repath every second on the player units' graph.
		seeker.graphMask = Pathfinding.GraphMask.FromGraphName(CommandUnits.instance.graphNameOfPlayerUnits);
		navigation.AddComponent<Pathfinding.FunnelModifier>();
		// The Harmony patches reach the pilot only through Current, so before this line they treat
		// the pilot as absent.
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
		// Travel is summed even while combat is off, so idle comparison runs still report it in
		// Describe.
		distanceTravelled += UnityEngine.Vector3.Distance(movement.transform.position, previousPosition);
		previousPosition = movement.transform.position;
		if (!CombatEnabled) { reason = "idle-comparison"; return; }
		if (LocalGamestate.Instance.PlayerFrozen) { reason = "native-frozen"; return; }
		if (movement.Hp.HpValue <= 0f) { reason = "native-knockout"; return; }
		bool night = DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Night;
		// guard is the longest range among the passive attack's target priorities. It falls back
		// to 3 when the passive component is missing or has no priorities.
		float guard = passive ? passive.targetPriorities.Select(p => p.range).DefaultIfEmpty(3f).Max() : 3f;

		// Rescan periodically while leaving the equipped active attack available.
		if (Time.time >= nextDecision)
		{
			// Rescans run once per second. The evading branch below shortens this to half a
			// second.
			nextDecision = Time.time + 1f;
			// Only living enemies count, and only visible ones while FogOfWar exists. Without
			// FogOfWar every living enemy counts.
			var enemies = TagManager.instance.EnemyUnits.Where(e =>
				e && e.Hp && e.Hp.HpValue > 0f && (!FogOfWar.Instance || FogOfWar.Instance.IsCurrentlyVisible(e.transform.position))).ToArray();
			var keepCenter = new UnityEngine.Vector3(MapBuilder.KeepPosition.x, 0f, MapBuilder.KeepPosition.y);
			// By day there is no target. At night, enemies within 28 units of the keep come first,
			// nearest to the keep first. Artillery comes next, then the rest, ordered by distance
			// to the player minus 55 for Slow units. For example, a Slow unit 60 away scores 5 and
			// is ranked before an ordinary unit 10 away.
			target = night ? enemies
				.OrderBy(e => UnityEngine.Vector3.Distance(e.transform.position, keepCenter) < 28f ? 0 : IsArtillery(e) ? 1 : 2)
				.ThenBy(e => UnityEngine.Vector3.Distance(e.transform.position, keepCenter) < 28f
					? UnityEngine.Vector3.Distance(e.transform.position, keepCenter)
					: UnityEngine.Vector3.Distance(e.transform.position, movement.transform.position) - (e.Tags.Contains(TagManager.ETag.Slow) ? 55 : 0)).FirstOrDefault() : null;
			// Flying units and artillery are left out of the threat check, so only ground
			// melee-range enemies trigger a withdrawal.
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
			// This gives a simple hysteresis. At 50% HP with no evasion under way, an enemy at 12
			// units triggers nothing. Once evading, the same enemy keeps the pilot evading,
			// because the radius is 14. Below 35% HP the radius is 22.
			float threat = movement.Hp.HpPercentage < 0.35f ? 22 : evading ? 14 : 9;
			// A short-ranged pilot, with guard below 12, withdraws only below 22% HP. A missing
			// closest enemy never triggers evasion.
			evading = closest && closestDistance < threat
				&& (ranged || movement.Hp.HpPercentage < 0.22f);
			// With no evasion and no target, the pilot goes back to its prepared post.
			var destination = preparedPosition;
			if (evading)
			{
				var away = movement.transform.position - closest.transform.position;
				away.y = 0f;
				// When the pilot stands on the enemy, the zero vector would not normalize, so a
				// fixed direction is used instead.
				if (away.sqrMagnitude < .01f) away = UnityEngine.Vector3.forward;
				away.Normalize();
				float best = float.NegativeInfinity;
				var keep = new UnityEngine.Vector3(MapBuilder.KeepPosition.x, 0f, MapBuilder.KeepPosition.y);
				// Split and standoff locally; avoid retreating toward the player's keep.
				foreach (float angle in new[] { -65f, 0f, 65f })
				{
					// Three candidates lie 16 units away at -65, 0 and +65 degrees from straight
					// away. Each score is the distance to the nearest visible enemy minus twice
					// the depth inside 24 units of the keep. A candidate 10 from the keep with the
					// nearest enemy 20 away scores 20 - 28 = -8. enemies is not empty here,
					// because closest came from it.
					var candidate = movement.transform.position
						+ UnityEngine.Quaternion.AngleAxis(angle, UnityEngine.Vector3.up) * away * 16f;
					float nearest = enemies.Min(e => UnityEngine.Vector3.Distance(e.transform.position, candidate));
					float closeToKeep = Mathf.Max(0f, 24f - UnityEngine.Vector3.Distance(candidate, keep)) * 2f;
					float score = nearest - closeToKeep;
					if (score > best) { best = score; destination = candidate; }
				}
				// Overrides the one-second interval set above, so a retreat is reconsidered twice
				// as often.
				nextDecision = Time.time + .5f;
			}
			else if (target)
				destination = target.transform.position;
			// The callback captures version. Any newer request or the pilot's destruction makes
			// the result stale, and it is then dropped.
			int version = ++pathVersion;
			requestedDestination = destination;
			var request = Pathfinding.ABPath.Construct(movement.transform.position, destination, null);
			// The request carries the player units' graph mask in its own constraint, as well as
			// the seeker's mask set in Start.
			request.nnConstraint.graphMask = Pathfinding.GraphMask.FromGraphName(CommandUnits.instance.graphNameOfPlayerUnits);
			seeker.StartPath(request, p =>
			{
				if (!this || version != pathVersion) return;
				pathState = p.CompleteState.ToString();
				// endPoint is the point actually reached on the graph. It can differ from
				// requestedDestination, and Describe prints both.
				resolvedDestination = ((Pathfinding.ABPath)p).endPoint;
				if (p.error)
				{
					++PathFailures;
					// Clearing the path leaves the pilot without movement input until a later
					// rescan succeeds.
					path = null;
					return;
				}
				path = new List<UnityEngine.Vector3>(p.vectorPath);
				// Index 1 skips the start point, which is the current position. A one-point path
				// uses 0, and an empty one gives -1, which the movement check below rejects.
				point = Math.Min(1, path.Count - 1);
			});
		}

		// Stop close enough for the native short weapon but outside very short contact.
		float desiredRange = Mathf.Max(2f, guard * .8f);
		// Against artillery, with a StabMA active attack ready and HP at 55% or more, the pilot
		// closes to 80% of that attack's longest range, with a floor of 1.5. Otherwise, guard 3
		// gives max(2, 2.4) = 2.4.
		if (!evading && IsArtillery(target) && active is StabMA && active.Cooldown <= 0f && movement.Hp.HpPercentage >= .55f)
			desiredRange = Mathf.Max(1.5f, active.targetPriorities.Select(p => p.range).DefaultIfEmpty(desiredRange).Max() * .8f);
		// While holding, the pilot gives no movement input, so it stands within reach of the
		// target.
		bool hold = !evading && target
			&& UnityEngine.Vector3.Distance(target.transform.position, movement.transform.position) < desiredRange;
		var world = UnityEngine.Vector3.zero;
		if (!hold && path != null && point >= 0 && point < path.Count)
		{
			// Skips waypoints closer than 1.5 units, so the pilot does not circle points it has
			// already reached.
			while (point < path.Count)
			{
				world = path[point] - movement.transform.position; world.y = 0f;
				if (world.magnitude >= 1.5f) break;
				++point;
			}
			// Past the last waypoint there is nothing left to steer toward, so the input stays
			// zero.
			if (point >= path.Count) world = UnityEngine.Vector3.zero;
			else
			{
				// Scale the input down as the next waypoint comes within twice the native sprint
				// distance of one frame.
				float sprint = Mathf.Max(movement.sprintSpeed, movement.sprintSpeedDuringDay);
				// Time.deltaTime is scaled, so lab speed enlarges the burst. With sprint 10 and a
				// frame of 0.15 s the burst is 3, and a waypoint 2 units away gives input 2/3.
				// Below a burst of 1 the divisor is 1, and the 1.5-unit skip then keeps the input
				// at full.
				float burst = sprint * 2f * Time.deltaTime;
				world = world.normalized * Mathf.Clamp01(world.magnitude / Mathf.Max(1f, burst));
			}
		}
		// MoveScript converts input through the player's real camera. Rotating the world route
		// into that basis is the only synthesized steering; every subsequent movement, collision,
		// slope, and sprint equation remains the game's.
		var forward = UnityEngine.Vector3.ProjectOnPlane(view.forward, UnityEngine.Vector3.up).normalized;
		// Both axes are flattened onto the ground, so camera pitch does not shrink the input. The
		// dot products give the forward and right components of the route.
		var right = UnityEngine.Vector3.ProjectOnPlane(view.right, UnityEngine.Vector3.up).normalized;
		desiredInput = new UnityEngine.Vector2(
			UnityEngine.Vector3.Dot(world, forward), UnityEngine.Vector3.Dot(world, right));
		// The first matching condition sets the reason, so evasion is reported ahead of holding or
		// approaching.
		reason = !night ? "prepare-warned-gate"
			: evading ? "evade-close-visible-enemy"
			: !target ? "waiting-at-warned-gate"
			: hold ? "hold-passive-range"
			: "approach-visible-target";
		// Attacks are requested only at night with a target and an active component, and only
		// after the cooldown has ended.
		if (!night || !target || !active) return;
		if (active.Cooldown > 0f) { reason += ";active-cooldown"; return; }
		// A request goes out when a legal target exists or the attack needs none. Actual uses are
		// counted separately by the NativeAbilityUse postfix.
		if (active.FindAttackTarget(false) || active.targetPriorities.Count == 0 || active.allowAttackWithoutTarget)
		{
			active.TryToAttack();
			++AbilityRequests;
			reason += ";requested-active";
		}
		else reason += ";no-legal-active-target";
	}

	/// <summary>
	/// Builds a single status line for reports. Numbers use the invariant culture, except the
	/// vectors, which use Vector3's own formatting.
	/// </summary>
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
		// Destroying the navigation child removes the Seeker, so no path callback for this pilot
		// can start a new request.
		if (navigation) Destroy(navigation);
		// Current is cleared only when it still points to this pilot, so a newer pilot is left in
		// place.
		if (Current == this) Current = null;
		if (active) active.enabled = activeWasEnabled;
		if (passive) passive.enabled = passiveWasEnabled;
	}

	// Feeds the pilot's committed input into the native movement routine while input is quarantined.
	[HarmonyPatch(typeof(PlayerMovement), "MoveScript")]
	private static class NativePilotInput
	{
		/// <summary>
		/// The three-underscore parameters are Harmony field injections. ref lets the prefix
		/// overwrite the private sprinting field before the original reads it.
		/// </summary>
		private static void Prefix(PlayerMovement __instance,
			ref UnityEngine.Vector2 inputVector, ref bool ___sprinting, bool ___canAlwaysSprintEquipped)
		{
			// Without quarantine, every call passes through untouched.
			if (!BalanceLab.QuarantineInput) return;
			if (!Current || !Current.movement)
			{
				// Without an active pilot, quarantined input stays neutral.
				inputVector = UnityEngine.Vector2.zero;
				___sprinting = false;
				return;
			}
			// Other PlayerMovement instances keep their own input.
			if (__instance != Current.movement) return;
			bool intended = Current.CombatEnabled && !LocalGamestate.Instance.PlayerFrozen
				&& __instance.Hp.HpValue > 0f;
			inputVector = intended ? Current.desiredInput : UnityEngine.Vector2.zero;
			// Sprinting needs nonzero input and either full HP or the always-sprint item.
			___sprinting = intended && inputVector.sqrMagnitude > 0f
				&& (__instance.Hp.HpPercentage >= 1f || ___canAlwaysSprintEquipped);
		}
	}

	// Counts native activations of the pilot's attack components and blocks them while combat is off.
	[HarmonyPatch(typeof(ManualAttack), "HandleAttackUpdate")]
	private static class NativeAbilityUse
	{
		/// <summary>
		/// Returning false skips the original HandleAttackUpdate, so the pilot's attacks stay
		/// silent while combat is off. __state records whether an attack could fire this frame,
		/// meaning buffered input with the cooldown at zero. ManualAttacks that are not the pilot's
		/// run normally.
		/// </summary>
		private static bool Prefix(ManualAttack __instance, float ___cooldown,
			float ___inputBuffer, out bool __state)
		{
			__state = false;
			if (!Current || (__instance != Current.active && __instance != Current.passive)) return true;
			if (!Current.CombatEnabled) return false;
			__state = ___inputBuffer >= 0f && ___cooldown <= 0f;
			return true;
		}

		private static void Postfix(ManualAttack __instance, float ___cooldown, bool __state)
		{
			// A cooldown that became positive after a firable frame counts as one real use.
			if (!__state || !Current || ___cooldown <= 0f) return;
			if (__instance == Current.active) ++Current.ActiveAttacks;
			else if (__instance == Current.passive) ++Current.PassiveAttacks;
		}
	}
}
/// <summary>
/// Runs one real-time replay of the seed-417 funded extended finale for recording. It clears the
/// camera overrides, sets a 60 FPS target and attaches a frame observer, then restores the camera
/// and frame rate afterwards.
/// </summary>
internal static class BattleCaptureLab
{
	internal static System.Collections.IEnumerator Run()
	{
		// Refuses when another fixture runs, because the capture relies on the lab's exclusive
		// Running state.
		if (!Plugin.Lab || BalanceLab.Running)
			throw new InvalidOperationException("Footage capture requires an idle isolated lab.");

		var camera = UnityEngine.Object.FindObjectOfType<CameraRig>();
		var previousTarget = camera.overrideCameraTarget;
		var previousZoom = camera.overrideZoom;
		int previousRate = Application.targetFrameRate;
		string folder = Path.Combine(Plugin.DataRoot, "BattleCapture");
		Directory.CreateDirectory(folder);
		// Old markers are removed first, so a stale ready.txt or finished.txt cannot be mistaken
		// for this run's output.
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
			// The file name matches the plan that Campaign writes for funded, extended, seed 417.
			// The arguments select campaign night thirty at speed 1 with no deployment.
			yield return BalanceLab.ReplayFinale("balance-funded-pilot-extended-417-night30-plan.txt",
				true, true, 417, false, 1f, 0, false);
		}
		finally
		{
			// Complete runs at most once, so the last frame statistics and the finished marker are
			// written even when the replay throws.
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

/// <summary>
/// Records unscaled frame times only while a lab run is active at night. The first such frame
/// writes ready.txt, and a snapshot of frames.txt follows every 10 real seconds.
/// </summary>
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
		if (!started)
		{
			started = true; beginning = Time.realtimeSinceStartup; nextSnapshot = beginning + 10f;
			File.WriteAllText(Path.Combine(Folder, "ready.txt"),
				"0.3.0 native night-30 combat at 1x; reconstructed earned-budget defense; native scripted pilot; live fog; ordinary player camera.\n");
		}
		milliseconds.Add(Time.unscaledDeltaTime * 1000f);
		peakEnemies = Math.Max(peakEnemies, EnemySpawner.instance.NumberOfEnemiesOnTheMap);
		// Adding 10 to the previous snapshot time, instead of resetting from now, keeps snapshots
		// on a fixed 10-second grid.
		if (Time.realtimeSinceStartup >= nextSnapshot) { Save(false); nextSnapshot += 10f; }
	}

	internal void Complete()
	{
		if (complete) return;
		complete = true;
		Save(true);
		File.WriteAllText(Path.Combine(Folder, "finished.txt"),
			"Capture observation ended. Check the separate finale result; this marker does not assert victory.\n");
	}

	private void Save(bool finished)
	{
		float[] sorted = milliseconds.OrderBy(x => x).ToArray();
		// Takes the sorted sample at floor((n - 1) * p). With 101 frames, p95 reads index 95. An
		// empty list reports 0.
		float Percentile(float p) => sorted.Length == 0 ? 0f : sorted[(int)((sorted.Length - 1) * p)];
		float elapsed = started ? Time.realtimeSinceStartup - beginning : 0f;
		File.WriteAllText(Path.Combine(Folder, "frames.txt"),
			"Native 0.3.0 finale capture, 1x simulation, 1920x1080 requested, 60 FPS target.\n"
			+ "Measured with recording/other local workloads: environment observation, not a hardware-independent performance claim.\n"
			+ "finished=" + finished + " frames=" + sorted.Length
			+ " elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture)
			+ " peakEnemies=" + peakEnemies
			+ "\nmedianMilliseconds=" + Percentile(.5f).ToString("F2", CultureInfo.InvariantCulture)
			+ " p95Milliseconds=" + Percentile(.95f).ToString("F2", CultureInfo.InvariantCulture)
			+ " p99Milliseconds=" + Percentile(.99f).ToString("F2", CultureInfo.InvariantCulture)
			+ " maxMilliseconds=" + (sorted.Length == 0 ? 0f : sorted[^1]).ToString("F2", CultureInfo.InvariantCulture)
			+ " managedBytes=" + GC.GetTotalMemory(false)
			+ "\n");
	}
}

/// <summary>
/// Every fixture follows the same pattern: a public entry builds the report header and hands a
/// private iterator to Guarded, which writes the file when the iterator ends.
/// </summary>
internal static class BalanceLab
{
	/// <summary>
	/// True while a balance run, a finale replay or the gate assault owns the map; the other labs
	/// refuse to start and BattleFrameObserver records only meanwhile.
	/// </summary>
	internal static bool Running { get; private set; }
	/// <summary>
	/// While true the player's own input is replaced by the pilot's, or zeroed without one
	/// (BalancePilot.NativePilotInput).
	/// </summary>
	internal static bool QuarantineInput { get; private set; }
	/// <summary>
	/// Campaign game speed, as in the wave test, so thirty nights fit a lab session; the
	/// waits are in real time and so stay as long.
	/// </summary>
	internal const float LabSpeed = 4f;

	/// <summary>
	/// Guarded totals the report by counting the lines that begin with these two prefixes.
	/// </summary>
	private static void Check(StringBuilder report, bool pass, string label)
		=> report.AppendLine((pass ? "PASS " : "FAIL ") + label);

	private static void Save(string file, StringBuilder report)
		=> File.WriteAllText(Path.Combine(Plugin.DataRoot, file), report.ToString());

	// Balance fixtures take over the map, the clock and the player, so they start only by day on a
	// ready lab map with no other one running; fresh ones also need nothing built and no night
	// fought, because they replay the campaign from its start.
	private static void RequireIdleMap(bool fresh)
	{
		// A fresh map must not have started any wave, which is wavenumber -1, and must have no
		// kept building above level 0.
		if (!Plugin.Lab || !Plugin.Ready || Running
			|| DayNightCycle.Instance.CurrentTimestate != DayNightCycle.Timestate.Day
			|| fresh && (EnemySpawner.instance.Wavenumber != -1 || MapBuilder.KeptBuildings.Any(s => s.Level > 0)))
			throw new InvalidOperationException("Balance fixture requires an idle " + (fresh ? "fresh " : "")
				+ "isolated lab map by day; restart the lab for a fresh map.");
	}

	/// <summary>
	/// Runs a fixture with nested routines inline, so an exception (a refusal included) becomes a
	/// FAIL line and the report is still written with its totals. Routines left on the stack are
	/// disposed, which runs their finally blocks.
	/// </summary>
	private static System.Collections.IEnumerator Guarded(string file, StringBuilder report, System.Collections.IEnumerator fixture)
	{
		// Nested IEnumerators are pushed and stepped here rather than handed to Unity, so their
		// exceptions reach this catch. Other yielded values, such as null or
		// WaitForSecondsRealtime, pass up to Unity. C# forbids yield return inside a try with a
		// catch, so Current is read inside the try and yielded after it.
		var stack = new Stack<System.Collections.IEnumerator>();
		stack.Push(fixture);
		while (stack.Count > 0)
		{
			object current;
			try
			{
				if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
				current = stack.Peek().Current;
			}
			catch (Exception exception)
			{
				Check(report, false, "fixture stopped: " + exception.Message);
				Plugin.Instance.Log("Balance fixture exception: " + exception);
				// Breaking leaves the failed iterator and its callers on the stack, for disposal
				// below.
				break;
			}
			if (current is System.Collections.IEnumerator nested) stack.Push(nested);
			else yield return current;
		}
		while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
		// The RESULT line is appended after counting, so it is not itself counted.
		var lines = report.ToString().Split('\n');
		int failures = lines.Count(l => l.StartsWith("FAIL ", StringComparison.Ordinal));
		report.AppendLine("RESULT checks=" + (failures + lines.Count(l => l.StartsWith("PASS ", StringComparison.Ordinal)))
			+ " failures=" + failures);
		Save(file, report);
		Plugin.Instance.Log(file + ": " + failures + " failures.");
	}

	/// <summary>
	/// Pays the next level's quoted cost and applies that level's branch. As in LabCommands.Buy the
	/// price is taken only once the level rose, so a refused upgrade costs nothing.
	/// </summary>
	internal static bool Buy(BuildSlot slot, int branch, StringBuilder report)
	{
		// branches stays null when the slot cannot be upgraded or has no tier for its level, and
		// no upgrade is tried then. With 100 gold and a cost of 150, nothing changes and a NO BUY
		// line is written.
		int level = slot.Level, cost = slot.NextUpgradeOrBuildCost, gold = PlayerInteraction.instance.Balance;
		var branches = slot.CanBeUpgraded && level < slot.upgrades.Count ? slot.upgrades[level].upgradeBranches : null;
		if (branches != null && branch >= 0 && branch < branches.Count && gold >= cost)
			slot.ForceManualUpgradeWithoutFeedbackEffects(branches[branch]);
		bool rose = slot.Level > level;
		if (rose) PlayerInteraction.instance.SpendCoins(cost);
		report.AppendLine((rose ? "BUY " : "NO BUY ") + slot.name + " level=" + level + "->" + slot.Level
			+ " branch=" + branch + " cost=" + cost + " gold=" + gold + "->" + PlayerInteraction.instance.Balance);
		return rose;
	}

	// Lab funding: exactly the quoted price is added first, so the treasury ends where it began.
	private static bool Fund(BuildSlot slot, int branch, StringBuilder report)
	{
		// The quoted cost is added before Buy checks gold, so an upgradable slot always passes the
		// gold check.
		if (slot.CanBeUpgraded) PlayerInteraction.instance.AddCoin(slot.NextUpgradeOrBuildCost);
		return Buy(slot, branch, report);
	}

	// Passes only when the tier was quoted at the expected price; the purchase is made either way.
	private static bool FundAt(BuildSlot slot, int price, int branch, StringBuilder report)
	{
		// The quote is read before Fund changes the level. Fund runs first in the && expression,
		// so the purchase happens even when the price check fails.
		int quoted = slot.NextUpgradeOrBuildCost;
		return Fund(slot, branch, report) && quoted == price;
	}

	private static bool IsExtendedTier(BuildSlot slot)
		=> slot.GetComponent<ExtendedBuildingState>() is { } state && slot.Level >= state.NativeTierCount;

	private static bool KeepStands()
	{
		// A missing keep, building parent or Hp component counts as fallen.
		var hp = ExtendedUpgrades.Keep && ExtendedUpgrades.Keep.BuildingParent
			? ExtendedUpgrades.Keep.BuildingParent.GetComponent<Hp>() : null;
		return hp && hp.HpValue > 0f;
	}

	internal static void VerifyInputQuarantine(StringBuilder report)
	{
		var movement = PlayerMovement.instance;
		var start = movement.transform.position;
		bool previous = QuarantineInput;
		QuarantineInput = true;
		try
		{
			// Full input through the native routine the pilot patch guards; ten calls would carry
			// an unguarded player well away.
			var move = AccessTools.Method(typeof(PlayerMovement), "MoveScript");
			// Ten calls with (1, 1), diagonal full input, through the patched routine. The flag is
			// restored in finally, even if Invoke throws.
			for (int i = 0; i < 10; i++) move.Invoke(movement, new object[] { new UnityEngine.Vector2(1f, 1f) });
		}
		finally { QuarantineInput = previous; }
		float moved = UnityEngine.Vector3.Distance(start, movement.transform.position);
		// The check also requires that no pilot exists, since an existing pilot would supply its
		// own input.
		Check(report, !BalancePilot.Current && moved < .01f, "quarantined input without a pilot leaves the player in place: moved="
			+ moved.ToString("F3", CultureInfo.InvariantCulture));
	}

	internal static void SaveEconomy()
	{
		var report = new StringBuilder("Ixlaza economy: " + CampaignBalance.Revision + "\nstartingGold=" + CampaignBalance.StartingGold + "\n");
		// earned accumulates the starting gold plus every night's reward, and cost totals every
		// tier of every kept site whatever its current level.
		int earned = CampaignBalance.StartingGold, cost = 0;
		for (int night = 1; night <= CampaignBalance.Nights.Length; night++)
		{
			var authored = CampaignBalance.Nights[night - 1];
			earned += authored.Reward;
			report.AppendLine("night " + night + " reward=" + authored.Reward + " cumulative=" + earned
				+ " enemies=" + authored.Count + " elites=" + authored.EliteCount + " difficulty=" + EnemyDifficulty.Percent(night) + "%");
		}
		// Each tier reads cost/income change, with one income per branch where a tier has several.
		foreach (var slot in MapBuilder.KeptBuildings)
		{
			cost += slot.upgrades.Sum(u => u.cost);
			// Each tier prints as cost/+income, with the incomes of its branches joined by bars.
			report.AppendLine("site " + slot.name + " | " + slot.buildingName + " | level=" + slot.Level + " income=" + slot.GoldIncome
				+ " | tiers=" + string.Join(", ", slot.upgrades.Select(u => u.cost + "/+" + string.Join("|", u.upgradeBranches.Select(b => b.goldIncomeChange)))));
		}
		report.AppendLine("totalEarned=" + earned + " totalSiteCost=" + cost + " sites=" + MapBuilder.KeptBuildings.Count);
		Save("balance-economy.txt", report);
	}

	internal static System.Collections.IEnumerator VerifyExtensionComposition()
	{
		var report = new StringBuilder("Extended upgrade composition: keep Charter and Citadel, one tower of each role with its masterwork; explicit lab funding.\n");
		return Guarded("upgrade-test.txt", report, ExtensionComposition(report));
	}

	private static System.Collections.IEnumerator ExtensionComposition(StringBuilder report)
	{
		// Needs a fresh map, since the checks read the keep and towers from level 0.
		RequireIdleMap(true);
		var keep = ExtendedUpgrades.Keep;
		int keepTiers = keep.GetComponent<ExtendedBuildingState>().NativeTierCount;
		// Takes the first three Defense Towers that carry an ExtendedBuildingState, in
		// KeptBuildings order.
		var towers = MapBuilder.KeptBuildings.Where(s => s.buildingName == "Defense Tower" && s.GetComponent<ExtendedBuildingState>()).Take(3).ToArray();
		Check(report, keep.upgrades.Count == keepTiers + 2 && keep.upgrades[keepTiers].cost == ExtendedUpgrades.CharterCost
			&& keep.upgrades[keepTiers + 1].cost == ExtendedUpgrades.CitadelCost, "keep adds Charter and Citadel after its " + keepTiers + " native tiers");
		Check(report, towers.Length == 3, "three defense towers carry extended tiers");
		if (towers.Length < 3) yield break;
		// Native tiers come first, keep before towers, so every tower stands at its first extended
		// tier while the keep still lacks the Charter.
		while (keep.Level < keepTiers && Fund(keep, 0, report)) yield return null;
		foreach (var tower in towers)
		{
			int tiers = tower.GetComponent<ExtendedBuildingState>().NativeTierCount;
			Check(report, tower.upgrades.Count == tiers + 2 && tower.upgrades[tiers].cost == ExtendedUpgrades.SpecializationCost
				&& tower.upgrades[tiers].upgradeBranches.Count == 3 && tower.upgrades[tiers + 1].cost == ExtendedUpgrades.MasterworkCost,
				tower.name + " adds a three-role specialization and a masterwork after its " + tiers + " native tiers");
			while (!IsExtendedTier(tower) && Fund(tower, 0, report)) yield return null;
		}
		// Towers at their first extended tier report no upgrade while the keep lacks the Charter.
		Check(report, towers.All(t => IsExtendedTier(t) && !t.CanBeUpgraded), "specialization waits for the Charter");
		Check(report, FundAt(keep, ExtendedUpgrades.CharterCost, 0, report), "Charter bought at its quoted cost");
		// Branch i is role i + 1; the state's LateUpdate applies it, so a frame passes before it
		// is read.
		for (int i = 0; i < 3; i++)
			Check(report, FundAt(towers[i], ExtendedUpgrades.SpecializationCost, i, report), towers[i].name + " specialization bought at its quoted cost");
		yield return null;
		for (int i = 0; i < 3; i++)
			Check(report, ExtendedUpgrades.RoleOf(towers[i]) == (ExtendedUpgrades.TowerRole)(i + 1) && !ExtendedUpgrades.IsMastered(towers[i]),
				towers[i].name + " takes role " + (ExtendedUpgrades.TowerRole)(i + 1) + ": " + ExtendedUpgrades.RoleOf(towers[i]));
		Check(report, towers.All(t => !t.CanBeUpgraded), "masterwork waits for the Citadel");
		// After the Citadel the keep has no tier left, so CanBeUpgraded must be false.
		Check(report, FundAt(keep, ExtendedUpgrades.CitadelCost, 0, report) && !keep.CanBeUpgraded, "Citadel bought at its quoted cost and completes the keep");
		foreach (var tower in towers)
			Check(report, FundAt(tower, ExtendedUpgrades.MasterworkCost, 0, report) && !tower.CanBeUpgraded,
				tower.name + " masterwork bought at its quoted cost and completes the tower");
		yield return null;
		for (int i = 0; i < 3; i++)
			Check(report, ExtendedUpgrades.RoleOf(towers[i]) == (ExtendedUpgrades.TowerRole)(i + 1) && ExtendedUpgrades.IsMastered(towers[i]),
				towers[i].name + " keeps its role and is mastered");
	}

	internal static System.Collections.IEnumerator GateAssault()
	{
		var report = new StringBuilder("Gate assault: lab-funded keep and west gate, extra native rams and infantry on the west low road during the night.\n");
		return Guarded("gate-assault-test.txt", report, Assault(report));
	}

	/// <summary>
	/// Uses a non-fresh map. Running is set only after the setup calls, so a refusal or missing
	/// gate throws before the flag is raised.
	/// </summary>
	private static System.Collections.IEnumerator Assault(StringBuilder report)
	{
		RequireIdleMap(false);
		var defense = GateDefense.Instance;
		var west = new UnityEngine.Vector3(MapBuilder.GateCenters[0].x, 0f, MapBuilder.GateCenters[0].y);
		// Picks the gate span whose centre lies nearest the west gate.
		var span = defense.Spans.OrderBy(s => UnityEngine.Vector3.Distance(s.Center, west)).First();
		Running = true;
		try
		{
			// The gate is bought after the keep, as in LabVerification.Gates.
			if (ExtendedUpgrades.Keep.Level == 0) Fund(ExtendedUpgrades.Keep, 0, report);
			if (span.Slot.Level == 0) Fund(span.Slot, 0, report);
			// The built gate settles before it is read, as in LabVerification.Gates.
			yield return new WaitForSecondsRealtime(.6f);
			Check(report, span.Alive, span.Slot.name + " stands before the assault");
			var spawns = new[] { new Spawn(MapBuilder.EnemyPrefabs["E Ram"], MapBuilder.RouteSpawns["west-low"], 2, 6f),
				new Spawn(MapBuilder.EnemyPrefabs["E Melee"], MapBuilder.RouteSpawns["west-low"], 12, .65f) };
			// The spawns are driven by this loop's own Update calls, not by the wave system.
			foreach (var spawn in spawns) spawn.Reset(true);
			DayNightCycle.Instance.SwitchToNight();
			int samples = 0;
			bool closed = true, fell = false;
			float start = Time.realtimeSinceStartup, next = 0f;
			// Stops after 180 real seconds, when the gate falls, or when every spawn has finished
			// and no enemy remains.
			while (Time.realtimeSinceStartup < start + 180f && !fell
				&& (spawns.Any(s => !s.Finished) || TagManager.instance.EnemyUnits.Any(e => e)))
			{
				foreach (var spawn in spawns) if (!spawn.Finished) spawn.Update(Time.deltaTime);
				if (Time.realtimeSinceStartup >= next)
				{
					next = Time.realtimeSinceStartup + 2f;
					// Probes every 2 real seconds. The navigation is flushed first, so the probe
					// reflects the current colliders.
					defense.FlushNavigation();
					// Only enemy graphs must be shut; player units pass their own gate.
					var lines = defense.NavigationProbe().Split('\n')
						.Where(l => l.StartsWith(span.Slot.name + " ", StringComparison.Ordinal) && !l.Contains("Player Units")).ToArray();
					// shut needs at least one matching graph line, and every such line must report
					// a blocked centre line.
					bool shut = lines.Length > 0 && lines.All(l => l.Contains("centerLineBlocked=True"));
					fell = !span.Alive;
					// Samples after the fall are left out, so a breach does not count as an open
					// road while the gate stands.
					if (!fell) { samples++; closed &= shut; }
					report.AppendLine("t=" + (Time.realtimeSinceStartup - start).ToString("F0", CultureInfo.InvariantCulture)
						+ " gateAlive=" + !fell + " gateHp=" + (span.Health ? span.Health.HpValue.ToString("F0", CultureInfo.InvariantCulture) : "none")
						+ " abutments=" + span.SideColliders.Count(c => c && c.enabled && c.gameObject.activeInHierarchy) + "/" + span.SideColliders.Length
						+ " roadClosed=" + shut + " enemies=" + EnemySpawner.instance.NumberOfEnemiesOnTheMap);
				}
				yield return null;
			}
			Check(report, samples > 0 && closed, "enemy road stays closed while the gate stands (" + samples + " samples)");
			Check(report, span.SideColliders.All(c => c && c.enabled), "cliff abutments stand through the assault");
			report.AppendLine("gateFell=" + fell);
			report.AppendLine(defense.Describe() + defense.NavigationProbe());
		}
		finally { Running = false; }
	}

	// Plays one night from the pilot's post to daybreak, game over (the keep's fall included, as
	// the night can no longer be held) or a ten-minute limit, and reports it. atDusk runs once the
	// pilot is in place, just before the night starts.
	private static System.Collections.IEnumerator PlayNight(int night, BalancePilot pilot, StringBuilder report, Action atDusk)
	{
		// The pilot gets 60 real seconds to reach its post. prepared records whether it arrived.
		pilot.PrepareForNight(night);
		float deadline = Time.realtimeSinceStartup + 60f;
		while (!pilot.Prepared && Time.realtimeSinceStartup < deadline) yield return null;
		bool prepared = pilot.Prepared;
		atDusk?.Invoke();
		var wave = EnemySpawner.instance.waves[night - 1];
		int gold = PlayerInteraction.instance.Balance, keepbreakers = 0;
		DayNightCycle.Instance.SwitchToNight();
		deadline = Time.realtimeSinceStartup + 600f;
		do
		{
			yield return null;
			// The do-while waits at least one frame after SwitchToNight before testing the night
			// state, and keeps the highest count of keep-assault units seen.
			keepbreakers = Math.Max(keepbreakers, TagManager.instance.EnemyUnits.Count(CampaignBalance.IsKeepAssault));
		}
		while (DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Night && KeepStands()
			&& LocalGamestate.Instance.CurrentState == LocalGamestate.State.InGame && Time.realtimeSinceStartup < deadline);
		// A night stopped by the 600-second limit with enemies left, or by the keep's fall, fails
		// Held.
		Check(report, Held(), "night " + night + " held: prepared=" + prepared + " gold=" + gold + "->" + PlayerInteraction.instance.Balance
			+ " keepStands=" + KeepStands() + " enemiesLeft=" + EnemySpawner.instance.NumberOfEnemiesOnTheMap
			+ " " + CampaignBalance.DescribeObjectives(wave) + " peakKeepbreakers=" + keepbreakers);
		report.AppendLine("  pilot " + pilot.Describe());
	}

	/// <summary>
	/// Held needs the keep standing, spawning finished and no enemy on the map.
	/// </summary>
	private static bool Held() => KeepStands() && !EnemySpawner.instance.SpawningInProgress
		&& EnemySpawner.instance.NumberOfEnemiesOnTheMap == 0;

	/// <summary>
	/// "R" round-trip formatting lets the replay parse back exactly the same float.
	/// </summary>
	private static string Point(UnityEngine.Vector3 p)
		=> string.Join(" ", new[] { p.x, p.y, p.z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

	/// <summary>
	/// Reads three floats starting at index at. Malformed text throws, and Guarded reports it.
	/// </summary>
	private static UnityEngine.Vector3 Point(string[] parts, int at)
		=> new(float.Parse(parts[at], CultureInfo.InvariantCulture), float.Parse(parts[at + 1], CultureInfo.InvariantCulture),
			float.Parse(parts[at + 2], CultureInfo.InvariantCulture));

	internal static System.Collections.IEnumerator RunCampaign(bool funded, bool extended, int seed)
	{
		// Seed 417, funded and extended, gives "balance-funded-pilot-extended-417", the name
		// BattleCaptureLab's plan file is built from.
		string name = "balance-" + (funded ? "funded" : "idle") + "-pilot-" + (extended ? "extended" : "native") + "-" + seed;
		var report = new StringBuilder("Thirty-night balance run on earned gold: " + (funded ? "purchases by a plan seeded " + seed : "no purchases")
			+ ", " + (extended ? "extended tiers allowed" : "native tiers only") + "; native scripted pilot" + (funded ? "" : " without combat")
			+ ", speed " + LabSpeed + ".\n" + CampaignBalance.Revision + "\n");
		return Guarded(name + ".txt", report, Campaign(funded, extended, seed, name, report));
	}

	private static System.Collections.IEnumerator Campaign(bool funded, bool extended, int seed, string name, StringBuilder report)
	{
		RequireIdleMap(true);
		// The seed fixes the sequence of choices and branches, so the same seed on the same map
		// repeats the purchases.
		var random = new System.Random(seed);
		// The plan holds the purchases in their order, then where the player and the troops stood
		// at the last dusk; ReplayFinale rebuilds night thirty from it.
		var plan = new StringBuilder("# " + name + " night-30 defense: buy <site> <branch> <building> | player x y z | unit <site> <index> x y z\n");
		// Called at dusk of the last night. It appends the player and unit positions after the buy
		// lines, then rewrites the whole plan file.
		void WritePlan()
		{
			plan.AppendLine("player " + Point(PlayerMovement.instance.transform.position));
			for (int site = 0; site < MapBuilder.KeptBuildings.Count; site++)
			{
				var units = MapBuilder.KeptBuildings[site].GetComponentsInChildren<PathfindMovementPlayerunit>();
				for (int i = 0; i < units.Length; i++) plan.AppendLine("unit " + site + " " + i + " " + Point(units[i].transform.position));
			}
			File.WriteAllText(Path.Combine(Plugin.DataRoot, name + "-night30-plan.txt"), plan.ToString());
		}
		float scale = Time.timeScale;
		// The time scale is saved first and, together with both flags, restored in finally.
		Running = QuarantineInput = true;
		Time.timeScale = LabSpeed;
		var pilot = MapBuilder.Root.AddComponent<BalancePilot>();
		// Set before the pilot's Start, which keeps the attacks inert when combat is off.
		pilot.CombatEnabled = funded;
		try
		{
			for (int night = 1; night <= CampaignBalance.NightCount; night++)
			{
				// Each day buys one random affordable upgrade of an active site at a time, with a
				// random branch, until nothing is affordable.
				while (funded)
				{
					// Lists only active, upgradable and affordable sites. Without extended, sites
					// already at an extended tier are excluded.
					var choices = MapBuilder.KeptBuildings.Where(s => s.gameObject.activeInHierarchy && s.CanBeUpgraded
						&& s.Level < s.upgrades.Count && s.NextUpgradeOrBuildCost <= PlayerInteraction.instance.Balance
						&& (extended || !IsExtendedTier(s))).ToArray();
					if (choices.Length == 0) break;
					var slot = choices[random.Next(choices.Length)];
					int branch = random.Next(slot.upgrades[slot.Level].upgradeBranches.Count);
					// Stops buying for the day if a chosen upgrade is refused, so a failing slot
					// cannot loop without end.
					if (!Buy(slot, branch, report)) break;
					// The plan records the site's index in KeptBuildings, which Finale uses to
					// find it again.
					plan.AppendLine("buy " + MapBuilder.KeptBuildings.IndexOf(slot) + " " + branch + " " + slot.buildingName);
					yield return null;
				}
				// Guarded runs PlayNight inline. Saving after each night keeps a partial report on
				// disk.
				yield return PlayNight(night, pilot, report, night == CampaignBalance.NightCount ? WritePlan : null);
				Save(name + ".txt", report);
				if (!Held()) break;
				// A few frames let the new day pay its income before the next purchases.
				for (int i = 0; i < 10; i++) yield return null;
			}
		}
		finally
		{
			Time.timeScale = scale;
			Running = QuarantineInput = false;
			UnityEngine.Object.Destroy(pilot);
		}
	}

	internal static System.Collections.IEnumerator ReplayFinale(string plan, bool funded, bool extended, int seed,
		bool baseline = false, float speed = 1f, int candidateTuning = 0, bool deployFinalPositions = false)
	{
		// Baseline uses the authored last night. Candidate tunings 3 and 5 pick their finales. Any
		// other value leaves night null, so the wave list's own night thirty is played.
		var night = baseline ? CampaignBalance.BaselineNights[CampaignBalance.NightCount - 1]
			: candidateTuning == 3 ? CampaignBalance.Candidate3Finale : candidateTuning == 5 ? CampaignBalance.Candidate5Finale : null;
		// The capture's arguments produce no suffix, so its report is
		// finale-funded-extended-417.txt.
		string variant = (baseline ? "-baseline" : night != null ? "-candidate" + candidateTuning : "") + (deployFinalPositions ? "-deployed" : "");
		var report = new StringBuilder("Night-thirty replay of " + plan + ": " + (baseline ? "authored baseline" : night != null ? "candidate " + candidateTuning : "campaign")
			+ " finale, " + (extended ? "extended tiers" : "native tiers only") + ", pilot " + (funded ? "in combat" : "without combat")
			+ (deployFinalPositions ? ", final positions deployed" : "") + ", speed " + speed.ToString(CultureInfo.InvariantCulture) + ".\n");
		return Guarded("finale-" + (funded ? "funded" : "idle") + "-" + (extended ? "extended" : "native") + "-" + seed + variant + ".txt",
			report, Finale(plan, funded, extended, night, speed, deployFinalPositions, report));
	}

	private static System.Collections.IEnumerator Finale(string plan, bool funded, bool extended, CampaignBalance.Night night,
		float speed, bool deploy, StringBuilder report)
	{
		string path = Path.Combine(Plugin.DataRoot, plan);
		// A missing plan fails before RequireIdleMap and before Running is set, so nothing needs
		// restoring.
		if (!File.Exists(path))
		{
			Check(report, false, "plan file " + path + " is missing; run the balance campaign that writes it first");
			yield break;
		}
		RequireIdleMap(true);
		var spawner = EnemySpawner.instance;
		var waves = spawner.waves;
		float scale = Time.timeScale;
		Running = QuarantineInput = true;
		var pilot = MapBuilder.Root.AddComponent<BalancePilot>();
		pilot.CombatEnabled = funded;
		try
		{
			int planned = 0, bought = 0;
			var positions = new List<string[]>();
			// Lines are split on single spaces. The header line starts with "#" and is ignored.
			// Player and unit lines are kept for deployment.
			foreach (var parts in File.ReadAllLines(path).Select(l => l.Split(' ')))
			{
				if (parts[0] == "player" || parts[0] == "unit") positions.Add(parts);
				if (parts[0] != "buy") continue;
				var slot = MapBuilder.KeptBuildings[int.Parse(parts[1], CultureInfo.InvariantCulture)];
				// A native replay skips the extended tiers, which also leaves later tower tiers
				// locked behind the missing Charter.
				if (!extended && IsExtendedTier(slot)) continue;
				planned++;
				// Fund adds each purchase's quoted price, so the replay does not depend on gold
				// earned earlier.
				if (Fund(slot, int.Parse(parts[2], CultureInfo.InvariantCulture), report)) bought++;
				yield return null;
			}
			Check(report, bought == planned, "night-30 defense rebuilt: " + bought + "/" + planned + " purchases");
			if (deploy)
			{
				// Troops of the rebuilt sites get a moment to appear before they are placed.
				yield return new WaitForSecondsRealtime(1f);
				int placed = 0;
				foreach (var parts in positions)
				{
					// Player lines hold x y z from index 1. Unit lines hold the site index, the
					// unit index, then x y z from index 3.
					if (parts[0] == "player") { PlayerMovement.instance.TeleportTo(Point(parts, 1)); placed++; continue; }
					var units = MapBuilder.KeptBuildings[int.Parse(parts[1], CultureInfo.InvariantCulture)].GetComponentsInChildren<PathfindMovementPlayerunit>();
					int index = int.Parse(parts[2], CultureInfo.InvariantCulture);
					// A unit index beyond the troops present is skipped and not counted, so the
					// deploy check then fails.
					if (index >= units.Length) continue;
					// Setting HomePosition as well as the position keeps the unit from returning
					// to its old home.
					units[index].transform.position = units[index].HomePosition = Point(parts, 3);
					placed++;
				}
				Check(report, placed == positions.Count, "final positions deployed: " + placed + "/" + positions.Count);
			}
			// The chosen finale replaces night thirty in a copy of the wave list, and the night
			// counter is set so the next night is the thirtieth.
			if (night != null)
			{
				// The wave list is copied, so the original list stays intact and is put back in
				// finally.
				spawner.waves = new List<Wave>(waves);
				spawner.waves[CampaignBalance.NightCount - 1] = CampaignBalance.BuildWave(night, MapBuilder.EnemyPrefabs, MapBuilder.RouteSpawns);
			}
			// With thirty nights this stores 28, the value after which the next night is the
			// thirtieth.
			AccessTools.Field(typeof(EnemySpawner), "wavenumber").SetValue(spawner, CampaignBalance.NightCount - 2);
			// The rebuild above ran at the previous time scale. The requested speed applies only
			// to the night itself.
			Time.timeScale = speed;
			yield return PlayNight(CampaignBalance.NightCount, pilot, report, null);
			// The wave is read after the night, so the objective check sees the units bound during
			// play.
			var wave = spawner.waves[CampaignBalance.NightCount - 1];
			Check(report, CampaignBalance.ObjectivesValid(wave), "keep-assault objectives bound to their units: " + CampaignBalance.DescribeObjectives(wave));
		}
		finally
		{
			// Restores the original wave list, time scale and flags, and removes the pilot,
			// whether the replay ended normally or by exception.
			spawner.waves = waves;
			Time.timeScale = scale;
			Running = QuarantineInput = false;
			UnityEngine.Object.Destroy(pilot);
		}
	}
}
