/*
 * Draws fog of war over a map polygon and hides enemies, building sites and gate cliffs that lie
 * outside current sight. Install replaces any earlier instance, and Initialize samples the polygon
 * into a grid of cells and builds a ground-aligned quad textured with that grid. Each LateUpdate
 * rebuilds the sight list from the living player and the living buildings. It uploads a new
 * texture at most every TextureInterval, or at once when a building's sight changes, and then
 * re-tests sites and enemies. Building sight is stamped into a persistent buffer only on change,
 * while the player's circle is layered onto it per frame inside its old and new bounding boxes.
 * Visuals snapshots renderer, GPU-instance and canvas state before hiding it, so the state can be
 * restored on disable, destroy or reinstall.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Ixlaza;

internal sealed class FogOfWar : MonoBehaviour
{
	/// <summary>
	/// Initialize assigns this, and OnDestroy clears it only while it still points at that
	/// component. Visuals constructors read it to reach gpuOwners, so they must run after
	/// Initialize has set it.
	/// </summary>
	internal static FogOfWar Instance { get; private set; }
	internal int BuiltTowerCount => aliveTowers;
	internal int AliveTowerCount => BuiltTowerCount;
	internal int AliveBuildingCount => aliveBuildings;
	internal int TextureUploads { get; private set; }
	internal int LastTextureCellsUpdated { get; private set; }
	internal int HiddenEnemyCount { get; private set; }
	/// <summary>
	/// visibleCells counts playable cells whose alpha is below 128, and UpdatePixels keeps that
	/// count up to date. With no playable cells the fraction is 0 rather than a division by zero.
	/// </summary>
	internal float VisibleFraction => playableCells == 0 ? 0f : (float)visibleCells / playableCells;
	internal string MaterialShader => !mistMaterial ? "missing" : mistMaterial.shader.name;

	/// <summary>
	/// Rebuilt from scratch by every UpdateSources call. IsVisible tests these sources with a hard
	/// edge at Radius, so the soft feathered texture edge never affects hiding.
	/// </summary>
	private readonly List<Sight> sight = new();
	private readonly List<BuildingSight> buildings = new();
	/// <summary>
	/// Holds the same BuildingSight objects as the buildings list, keyed by slot for the public
	/// queries.
	/// </summary>
	private readonly Dictionary<BuildSlot, BuildingSight> buildingSources = new();
	/// <summary>
	/// Holds one entry per building slot plus one per gate cliff collider, each hidden while its
	/// sight anchor is out of sight.
	/// </summary>
	private readonly List<Visuals> sites = new();
	/// <summary>
	/// Lets RestoreVisuals put each interactor's own preview material back.
	/// </summary>
	private readonly Dictionary<BuildingInteractor, Material> originalPreviewMaterials = new();
	/// <summary>
	/// Maps each original preview material to a single copy, so interactors that share a material
	/// also share the copy. OnDestroy destroys these copies.
	/// </summary>
	private readonly Dictionary<Material, Material> previewMaterials = new();
	/// <summary>
	/// Caches the owning slot per mesh. CanPreview(MeshFilter) adds missing entries lazily,
	/// including null for meshes with no slot above them.
	/// </summary>
	private readonly Dictionary<MeshFilter, BuildSlot> previewOwners = new();
	/// <summary>
	/// Lets IsGpuMasked find the Visuals that hides an instanced renderer. Visuals constructors
	/// fill it and Visuals.Dispose prunes it.
	/// </summary>
	private readonly Dictionary<GPUInstanced, Visuals> gpuOwners = new();
	private readonly Dictionary<TaggedObject, Visuals> enemyVisuals = new();
	/// <summary>
	/// Holds visuals of enemies that left the tag list but still have a canvas. They stay hidden or
	/// shown by their last position until every canvas is gone.
	/// </summary>
	private readonly List<Visuals> dyingVisuals = new();
	private readonly List<TaggedObject> enemies = new();
	/// <summary>
	/// Scratch collections reused on every RefreshEnemies scan.
	/// </summary>
	private readonly HashSet<TaggedObject> presentEnemies = new();
	private readonly List<TaggedObject> removedEnemies = new();
	private Vector2[] boundary;
	private Vector2 min;
	private Vector2 max;
	private Texture2D mask;
	private Material mistMaterial;
	private Mesh mistMesh;
	private MeshRenderer mistRenderer;
	private GameObject mistSurface;
	/// <summary>
	/// pixels, live, samples and playable are parallel arrays of width*height, indexed z*width+x.
	/// They hold the colours to upload, the strongest building sight per cell, each cell centre in
	/// world XZ, and whether that centre lies inside the boundary.
	/// </summary>
	private Color32[] pixels;
	private float[] live;
	private Vector2[] samples;
	private bool[] playable;
	private int width;
	private int height;
	private float nextTick;
	private float nextTexture;
	/// <summary>
	/// The previous values are those at the last texture upload. RefreshTexture uses them to detect
	/// player movement and to repaint the player's old footprint.
	/// </summary>
	private bool scoutAlive;
	private bool previousScoutAlive;
	/// <summary>
	/// Starts true so the first RefreshTexture does a full rebuild.
	/// </summary>
	private bool buildingsDirty = true;
	private Sight scout;
	private Sight previousScout;
	private int visibleCells;
	private int playableCells;
	private int aliveTowers;
	private int aliveBuildings;
	private bool installed;
	private bool labOverview;
	/// <summary>
	/// Ring buffer of the last 120 texture rebuild durations in milliseconds. timingCursor is the
	/// next slot to write, and timingCount is the number of filled entries, capped at 120.
	/// </summary>
	private readonly double[] textureTimes = new double[120];
	private int timingCount;
	private int timingCursor;

	private static readonly Color MistColor = new(0.13f, 0.20f, 0.24f, 1f);
	/// <summary>
	/// Reflection handles into private fields of game types, read by NativeGpuRegistrations and
	/// DrawVisibleMinimapEnemies.
	/// </summary>
	private static readonly FieldInfo GpuBatches = AccessTools.Field(typeof(GPUInstancingManager), "matMeshPairToRenderersDictionary");
	private static readonly FieldInfo GpuTransforms = AccessTools.Field(AccessTools.Inner(typeof(GPUInstancingManager), "TransformMatrixPair"), "transforms");
	private static readonly AccessTools.FieldRef<MinimapRenderer, Matrix4x4> MinimapMatrix = AccessTools.FieldRefAccess<MinimapRenderer, Matrix4x4>("worldToRenderTextureMatrix");
	private static readonly AccessTools.FieldRef<MinimapRenderer, Material> EnemyMaterial = AccessTools.FieldRefAccess<MinimapRenderer, Material>("matEnemies");
	/// <summary>
	/// Twelve unit vectors at 30 degree steps, used as the outline of each minimap enemy marker.
	/// </summary>
	private static readonly Vector2[] Circle = Enumerable.Range(0, 12).Select(i => new Vector2(Mathf.Cos(i * Mathf.PI / 6f), Mathf.Sin(i * Mathf.PI / 6f))).ToArray();

	internal const float ScoutRadius = 7.5f;
	// Defense tower sight is this fraction of the native attack range.
	internal const float TowerRangeSightFraction = 0.75f;
	/// <summary>
	/// Enemy rescan period in seconds. Like every timer here it runs on Time.unscaledTime, which
	/// keeps advancing when the time scale is zero.
	/// </summary>
	private const float DiscoveryInterval = 0.2f;
	internal const float TextureInterval = 1f / 30f;
	internal const float MistHeight = 0.45f;
	/// <summary>
	/// Largest half-width of the soft band around a sight radius. Smaller sources use a fixed
	/// fraction of their radius instead, as Strength shows.
	/// </summary>
	private const float Feather = 3.2f;
	private const float UnknownOpacity = 1f;

	/// <summary>
	/// Any earlier instance is stripped first: its visuals are restored, its mist is hidden and its
	/// component is destroyed. Destroy only takes effect later in the frame, so setting installed
	/// to false makes the old LateUpdate return early in the meantime.
	/// </summary>
	internal static FogOfWar Install(GameObject root, Vector2[] mapBoundary, IEnumerable<BuildSlot> buildings)
	{
		if (Instance)
		{
			Instance.RestoreVisuals();
			Instance.sites.Clear();
			Instance.installed = false;
			if (Instance.mistRenderer) Instance.mistRenderer.enabled = false;
			UnityEngine.Object.Destroy(Instance);
		}
		FogOfWar fog = root.AddComponent<FogOfWar>();
		fog.Initialize(mapBoundary, buildings);
		return fog;
	}

	private void Initialize(Vector2[] mapBoundary, IEnumerable<BuildSlot> buildings)
	{
		Instance = this;
		// Cloned so that later edits to the caller's array cannot shift the grid.
		boundary = (Vector2[])mapBoundary.Clone();
		foreach (BuildSlot slot in buildings)
		{
			if (!slot) continue;
			// Components are resolved once here. The gate lookup runs only when a GateDefense
			// instance exists.
			BuildingSight source = new()
			{
				Slot = slot,
				Health = slot.BuildingParent ? slot.BuildingParent.GetComponent<Hp>() : null,
				Attacks = slot.GetComponentsInChildren<AutoAttackTower>(true),
				Extended = slot.GetComponent<ExtendedBuildingState>(),
				Gate = GateDefense.Instance
					? GateDefense.Instance.Spans.FirstOrDefault(s => s.Slot == slot)
					: null
			};
			this.buildings.Add(source);
			buildingSources[slot] = source;
			sites.Add(new Visuals(slot.transform));
			// Each interactor gets a shared copy of its preview material at render queue 3150.
			// That is above the mist's 3100, so blueprint silhouettes draw after the fog quad.
			foreach (BuildingInteractor interactor in slot.GetComponentsInChildren<BuildingInteractor>(true))
			{
				Material material = interactor.previewMaterial;
				if (!material) continue;
				originalPreviewMaterials[interactor] = material;
				if (!previewMaterials.TryGetValue(material, out Material blueprint))
				{
					blueprint = new Material(material)
					{
						name = "Ixlaza native blueprint silhouette",
						renderQueue = 3150
					};
					previewMaterials.Add(material, blueprint);
				}
				interactor.previewMaterial = blueprint;
			}
			foreach (MeshFilter mesh in slot.GetComponentsInChildren<MeshFilter>(true))
				previewOwners[mesh] = slot;
		}
		// Gate cliffs are tracked only when the gate defense is in this scene. Each cliff uses its
		// gate slot's transform as the sight anchor, so it appears and hides together with the
		// gate.
		if (GateDefense.Instance && GateDefense.Instance.gameObject.scene == gameObject.scene)
		{
			foreach (GateDefense.GateSpan gate in GateDefense.Instance.Spans)
			{
				foreach (BoxCollider cliff in gate.SideColliders)
					if (cliff) sites.Add(new Visuals(cliff.transform, gate.Slot.transform));
			}
		}

		// The bounds are padded by 5 units and cells are about 1.5 units wide, clamped to 64..384
		// per axis. For example, a polygon 200 by 90 becomes 210 by 100, giving 140 by 67 cells. A
		// 50 by 50 polygon would give 40 cells per side, which is raised to 64, so its cells are
		// smaller.
		min = new Vector2(boundary.Min(p => p.x) - 5f, boundary.Min(p => p.y) - 5f);
		max = new Vector2(boundary.Max(p => p.x) + 5f, boundary.Max(p => p.y) + 5f);
		width = Mathf.Clamp(Mathf.CeilToInt((max.x - min.x) / 1.5f), 64, 384);
		height = Mathf.Clamp(Mathf.CeilToInt((max.y - min.y) / 1.5f), 64, 384);
		int cells = width * height;
		pixels = new Color32[cells];
		live = new float[cells];
		samples = new Vector2[cells];
		playable = new bool[cells];
		for (int z = 0; z < height; z++)
			for (int x = 0; x < width; x++)
			{
				int index = z * width + x;
				// Each sample sits at its cell centre, using (x+.5)/width.
				samples[index] = new Vector2(Mathf.Lerp(min.x, max.x, (x + .5f) / width), Mathf.Lerp(min.y, max.y, (z + .5f) / height));
				playable[index] = Contains(samples[index]);
				Vector2 p = samples[index];
				// Two Perlin layers shift every channel by up to about ±0.0375 and ±0.011 to tint
				// the mist unevenly. The tint stays fixed because UpdatePixels only rewrites
				// alpha.
				float largeVariance = Mathf.PerlinNoise(p.x * .021f + 31f, p.y * .021f + 17f);
				float fineVariance = Mathf.PerlinNoise(p.x * .073f + 53f, p.y * .073f + 29f);
				float variance = (largeVariance - .5f) * .075f + (fineVariance - .5f) * .022f;
				// Cells outside the polygon stay fully clear and are skipped by every later pass.
				pixels[index] = playable[index]
					? (Color32)new Color(MistColor.r + variance, MistColor.g + variance, MistColor.b + variance, UnknownOpacity)
					: Color.clear;
				if (playable[index]) playableCells++;
			}
		// Bilinear filtering blends neighbouring cells, and clamping stops the edges from
		// wrapping.
		mask = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
		{
			name = "Ixlaza current sight mist",
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Bilinear
		};
		// CreateMistSurface binds mask, so mask must exist first. installed must be true before
		// Refresh, which returns early otherwise.
		CreateMistSurface();
		installed = true;
		Refresh();
		MinimapFollow.Install(gameObject);
		// Refresh has just rescanned enemies, so the next scan is scheduled one interval from now.
		nextTick = Time.unscaledTime + DiscoveryInterval;
		Plugin.Instance.Log($"Fog ready: {width}x{height} grid, {this.buildings.Count} building sites; {MaterialShader}");
	}

	private void CreateMistSurface()
	{
		// A shader already used by a loaded material is preferred, with Shader.Find as the
		// fallback, trying Sprites/Default first and then the URP unlit shader. If neither is
		// usable, the throw aborts Initialize before installed is set.
		Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
		Shader shader = materials.FirstOrDefault(m => m.shader && m.shader.name == "Sprites/Default")?.shader ?? Shader.Find("Sprites/Default");
		if (!shader || !shader.isSupported)
		{
			shader = materials.FirstOrDefault(m => m.shader && m.shader.name == "Universal Render Pipeline/Unlit")?.shader
				?? Shader.Find("Universal Render Pipeline/Unlit");
		}
		if (!shader || !shader.isSupported) throw new InvalidOperationException("A supported native transparent shader is unavailable for fog.");

		// Render queue 3100 places the fog in the transparent range, below the 3150 blueprint
		// copies.
		mistMaterial = new Material(shader)
		{
			name = "Ixlaza fog material",
			renderQueue = 3100
		};
		if (shader.name == "Sprites/Default")
		{
			mistMaterial.SetTexture("_MainTex", mask);
			mistMaterial.SetColor("_Color", Color.white);
			mistMaterial.SetColor("_RendererColor", Color.white);
			mistMaterial.SetFloat("_EnableExternalAlpha", 0f);
			mistMaterial.DisableKeyword("PIXELSNAP_ON");
			mistMaterial.DisableKeyword("ETC1_EXTERNAL_ALPHA");
		}
		else
		{
			// Configures the URP unlit shader for alpha-blended transparency with no depth write,
			// no culling and no shadow casting, so the quad shows the mask alpha from either side.
			mistMaterial.SetFloat("_Surface", 1f);
			mistMaterial.SetFloat("_Blend", 0f);
			mistMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
			mistMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
			mistMaterial.SetFloat("_ZWrite", 0f);
			mistMaterial.SetFloat("_Cull", 0f);
			mistMaterial.SetColor("_BaseColor", Color.white);
			mistMaterial.SetTexture("_BaseMap", mask);
			mistMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
			mistMaterial.DisableKeyword("_ALPHATEST_ON");
			mistMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			mistMaterial.SetOverrideTag("RenderType", "Transparent");
			mistMaterial.SetShaderPassEnabled("ShadowCaster", false);
		}

		// The quad spans the padded bounds in world XZ at MistHeight, with uv (0,0) at the min
		// corner. Texture row z therefore lines up with world rows the same way the samples do.
		mistMesh = new Mesh
		{
			name = "Ground aligned Ixlaza fog",
			vertices = new[]
			{
				new Vector3(min.x, MistHeight, min.y),
				new Vector3(min.x, MistHeight, max.y),
				new Vector3(max.x, MistHeight, max.y),
				new Vector3(max.x, MistHeight, min.y)
			},
			uv = new[]
			{
				new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)
			},
			colors = new[] { Color.white, Color.white, Color.white, Color.white },
			triangles = new[] { 0, 1, 2, 0, 2, 3 }
		};
		mistMesh.RecalculateBounds();
		mistSurface = new GameObject("Ixlaza current sight mist");
		mistSurface.transform.SetParent(transform, false);
		MeshFilter filter = mistSurface.AddComponent<MeshFilter>();
		filter.sharedMesh = mistMesh;
		mistRenderer = mistSurface.AddComponent<MeshRenderer>();
		mistRenderer.sharedMaterial = mistMaterial;
		mistRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mistRenderer.receiveShadows = false;
	}

	/// <summary>
	/// Sources are updated first so the texture and hiding use this frame's positions. A building
	/// change forces a texture refresh past the throttle. Between rescans only the cached enemies
	/// are re-tested. If the active map is gone, everything is restored and the component stays
	/// idle until a new Install.
	/// </summary>
	private void LateUpdate()
	{
		if (!installed) return;
		if (!Plugin.ActiveMap)
		{
			RestoreVisuals();
			if (mistRenderer) mistRenderer.enabled = false;
			installed = false;
			return;
		}
		UpdateSources();
		if (buildingsDirty || Time.unscaledTime >= nextTexture) RefreshTexture();
		UpdateSiteVisibility();
		if (Time.unscaledTime >= nextTick)
		{
			nextTick = Time.unscaledTime + DiscoveryInterval;
			RefreshEnemies();
		}
		else UpdateEnemyVisibility();
	}

	/// <summary>
	/// Returns 0 for anything that is not a Defense Tower.
	/// </summary>
	internal float TowerVisionRadius(BuildSlot slot)
	{
		if (!slot || slot.buildingName != "Defense Tower") return 0f;
		return BuildingVisionRadius(slot);
	}

	/// <summary>
	/// The radius is computed fresh from SourceFor and needs only level above zero, not a living
	/// building. Slots unknown to Initialize give 0.
	/// </summary>
	internal float BuildingVisionRadius(BuildSlot slot)
	{
		if (!slot || slot.Level <= 0 || !buildingSources.TryGetValue(slot, out BuildingSight building)) return 0f;
		return SourceFor(building).Radius;
	}

	internal bool IsLivingBuilding(BuildSlot slot)
	{
		return slot && buildingSources.TryGetValue(slot, out BuildingSight building) && Living(building);
	}

	/// <summary>
	/// Uses the same hard capsule test as IsVisible, but only for a living building.
	/// </summary>
	internal bool BuildingReveals(BuildSlot slot, Vector3 position)
	{
		if (!slot || !buildingSources.TryGetValue(slot, out BuildingSight building) || !Living(building)) return false;
		Sight source = SourceFor(building);
		return source.Radius > 0 && source.DistanceSquared(new Vector2(position.x, position.z)) <= source.Radius * source.Radius;
	}

	internal bool IsCurrentlyVisible(Vector3 position) => IsVisible(position);

	internal bool BlueprintsHeld => BuildingInteractor.displayAllBuildPreviews;

	internal bool CanPreview(BuildSlot slot) => CanPreview(slot, BlueprintsHeld);

	/// <summary>
	/// Allows the preview whenever fog is not in force: blueprints are held, fog is not installed
	/// or enabled, there is no active map, there is no slot, or the slot is in another scene.
	/// Otherwise the slot position must be in sight.
	/// </summary>
	internal bool CanPreview(BuildSlot slot, bool blueprintsHeld)
	{
		return blueprintsHeld || !installed || !isActiveAndEnabled || !Plugin.ActiveMap || !slot
			|| slot.gameObject.scene != gameObject.scene || IsVisible(slot.transform.position);
	}

	internal bool CanPreview(MeshFilter mesh)
	{
		if (!mesh) return false;
		if (!previewOwners.TryGetValue(mesh, out BuildSlot slot))
		{
			// The parent lookup, even a null result, is cached so each mesh is searched once. A
			// null slot makes CanPreview return true.
			slot = mesh.GetComponentInParent<BuildSlot>();
			previewOwners[mesh] = slot;
		}
		return CanPreview(slot);
	}

	internal void ForceRefresh() => Refresh();

	/// <summary>
	/// Brings hidden flags up to date before instanced drawing queries IsGpuMasked, without
	/// uploading the texture or rescanning enemies.
	/// </summary>
	internal void PrepareGpuDraw()
	{
		if (!installed || !isActiveAndEnabled || !Plugin.ActiveMap) return;
		UpdateSources();
		UpdateSiteVisibility();
		UpdateEnemyVisibility();
	}

	internal bool IsGpuMasked(GPUInstanced instance)
	{
		return installed && isActiveAndEnabled && Plugin.ActiveMap
			&& gpuOwners.TryGetValue(instance, out Visuals visuals) && visuals.Hidden;
	}

	/// <summary>
	/// Works only in lab mode. While it is on, the mist is hidden and IsVisible returns true
	/// everywhere, so the Refresh that follows unhides every site and enemy.
	/// </summary>
	internal void SetLabOverview(bool enabled)
	{
		if (!Plugin.Lab) return;
		labOverview = enabled;
		if (mistRenderer) mistRenderer.enabled = !enabled;
		Refresh();
	}

	/// <summary>
	/// The player source is added first when alive. A building whose alive flag or sight shape
	/// differs from its stored values marks buildingsDirty, which makes the next texture refresh
	/// rebuild the building layer. Dead buildings store a default Sight with radius 0, which every
	/// test ignores.
	/// </summary>
	private void UpdateSources()
	{
		sight.Clear();
		aliveTowers = 0;
		aliveBuildings = 0;
		scoutAlive = PlayerMovement.instance && !PlayerMovement.instance.Dead;
		if (scoutAlive)
		{
			scout = new Sight(PlayerMovement.instance.transform.position, ScoutRadius);
			sight.Add(scout);
		}
		foreach (BuildingSight building in buildings)
		{
			// The level is stored for Describe.
			building.Level = building.Slot ? building.Slot.Level : 0;
			bool alive = Living(building);
			Sight source = alive ? SourceFor(building) : default;
			if (building.Alive != alive || !source.Same(building.Source)) buildingsDirty = true;
			building.Alive = alive;
			building.Source = source;
			if (alive)
			{
				aliveBuildings++;
				if (building.Slot.buildingName == "Defense Tower") aliveTowers++;
				sight.Add(source);
			}
		}
	}

	/// <summary>
	/// A building is living when its level is above 0, the slot and building parent are active, and
	/// its Hp either is missing or is positive and not knocked out.
	/// </summary>
	private static bool Living(BuildingSight building)
	{
		return building.Slot && building.Slot.Level > 0 && building.Slot.gameObject.activeInHierarchy
			&& building.Slot.BuildingParent && building.Slot.BuildingParent.activeInHierarchy
			&& (!building.Health || (building.Health.HpValue > 0f && !building.Health.KnockedOut));
	}

	/// <summary>
	/// The radius is chosen by building name, and unlisted names get ScoutRadius. A Castle Center
	/// gets 12 plus 3 per level above 1, capped at upgrades.Count-1 steps. At level 3 with 5
	/// upgrades that is 12+2*3=18; at level 4 with 3 upgrades the cap gives the same 18.
	/// </summary>
	private static Sight SourceFor(BuildingSight building)
	{
		BuildSlot slot = building.Slot;
		Vector3 center = slot.transform.position;
		float radius = slot.buildingName switch
		{
			"Defense Tower" => TowerVisionSource(slot, building.Attacks, out center),
			"House" or "Mill" => ScoutRadius,
			"Archery Range" or "Barracks" => 9.375f,
			"Field" => 5f,
			"Castle Center" => 12 + Mathf.Clamp(slot.Level - 1, 0, Math.Max(0, slot.upgrades.Count - 1)) * 3,
			"Wall" => 0,
			_ => ScoutRadius
		};
		// Walls return a capsule from WallSight, so the 0 above is never used.
		if (slot.buildingName == "Wall") return WallSight(building);
		// A Beacon tower adds 22, or 36 when mastered. For example, a 20 unit attack range gives
		// 15 sight, 37 as a Beacon and 51 when mastered.
		if (slot.buildingName == "Defense Tower")
			radius += building.Extended && building.Extended.Role == ExtendedUpgrades.TowerRole.Beacon
				? (building.Extended.Mastered ? 36f : 22f)
				: 0f;
		return new Sight(center, radius);
	}

	/// <summary>
	/// Takes the largest target priority range among active attack components and centres on that
	/// component. With no active attacks the radius is 0 and the centre is the slot.
	/// </summary>
	private static float TowerVisionSource(BuildSlot slot, AutoAttackTower[] attacks, out Vector3 center)
	{
		float radius = 0f;
		center = slot.transform.position;
		foreach (AutoAttackTower attack in attacks)
		{
			if (!attack || !attack.isActiveAndEnabled) continue;
			foreach (TargetPriority priority in attack.targetPriorities)
				if (priority.range > radius)
				{
					radius = priority.range;
					center = attack.transform.position;
				}
		}
		return radius * TowerRangeSightFraction;
	}

	/// <summary>
	/// A gate gets a capsule between its two cliffs. Its radius is 1 more than the larger of 1.1
	/// and the collider's half-extents projected onto the gate normal. For example, projections of
	/// 0 and 0.5 give max(1.1, 0.5)+1 = 2.1.
	/// </summary>
	private static Sight WallSight(BuildingSight building)
	{
		GateDefense.GateSpan gate = building.Gate;
		if (gate != null)
		{
			float radius = 1.1f;
			if (gate.NativeCollider)
			{
				BoxCollider collider = gate.NativeCollider;
				Vector3 lateral = collider.transform.TransformVector(Vector3.right * collider.size.x * .5f);
				Vector3 through = collider.transform.TransformVector(Vector3.forward * collider.size.z * .5f);
				radius = Mathf.Max(radius, Mathf.Abs(Vector3.Dot(lateral, gate.Normal))
					+ Mathf.Abs(Vector3.Dot(through, gate.Normal)));
			}
			return new Sight(gate.LeftCliff, gate.RightCliff, radius + 1f);
		}
		// Any other wall gets a capsule along its longer horizontal mesh axis, radius one more
		// than the shorter half-extent. Extents of 6 and 0.5 give a 12 unit segment with radius
		// 1.5. Without a mesh the wall falls back to a 2 unit circle.
		MeshFilter mesh = building.Slot.MainMesh;
		if (!mesh || !mesh.sharedMesh) return new Sight(building.Slot.transform.position, 2f);
		Bounds bounds = mesh.sharedMesh.bounds;
		Vector3 xExtent = mesh.transform.TransformVector(Vector3.right * bounds.extents.x);
		Vector3 zExtent = mesh.transform.TransformVector(Vector3.forward * bounds.extents.z);
		Vector3 longExtent = xExtent.sqrMagnitude > zExtent.sqrMagnitude ? xExtent : zExtent;
		float circleRadius = Mathf.Min(xExtent.magnitude, zExtent.magnitude) + 1f;
		Vector3 center = mesh.transform.TransformPoint(bounds.center);
		return new Sight(center - longExtent, center + longExtent, circleRadius);
	}

	/// <summary>
	/// Runs every stage regardless of the timers, although RefreshTexture can still skip the upload
	/// when nothing changed.
	/// </summary>
	internal void Refresh()
	{
		if (!installed || !mask) return;
		UpdateSources();
		RefreshTexture();
		UpdateSiteVisibility();
		RefreshEnemies();
	}

	private void RefreshTexture()
	{
		// The throttle restarts even when the early exit below skips the upload.
		nextTexture = Time.unscaledTime + TextureInterval;
		// Skips the upload when buildings are unchanged, the player's alive state is unchanged,
		// and a living player has the same centre and radius.
		if (!buildingsDirty && scoutAlive == previousScoutAlive && (!scoutAlive || scout.Same(previousScout))) return;
		long start = System.Diagnostics.Stopwatch.GetTimestamp();
		LastTextureCellsUpdated = 0;

		// After a building change the building layer is cleared and every living source is
		// restamped. Every cell is then recomposed, and that also adds the player.
		if (buildingsDirty)
		{
			Array.Clear(live, 0, live.Length);
			foreach (BuildingSight building in buildings)
				if (building.Alive) Stamp(building.Source);
			UpdatePixels(0, width - 1, 0, height - 1);
		}
		else
		{
			// Otherwise only the old and new player boxes are recomposed. The old box falls back
			// to building sight wherever the player no longer reaches, and the new box adds the
			// player.
			if (previousScoutAlive)
			{
				GridBounds(previousScout, out int x0, out int x1, out int z0, out int z1);
				UpdatePixels(x0, x1, z0, z1);
			}
			if (scoutAlive)
			{
				GridBounds(scout, out int x0, out int x1, out int z0, out int z1);
				UpdatePixels(x0, x1, z0, z1);
			}
		}
		mask.SetPixels32(pixels);
		mask.Apply(false, false);
		TextureUploads++;
		buildingsDirty = false;
		previousScout = scout;
		previousScoutAlive = scoutAlive;
		// Converts elapsed Stopwatch ticks to milliseconds for the timing ring buffer.
		textureTimes[timingCursor] = (System.Diagnostics.Stopwatch.GetTimestamp() - start)
			* 1000d / System.Diagnostics.Stopwatch.Frequency;
		timingCursor = (timingCursor + 1) % textureTimes.Length;
		timingCount = Math.Min(textureTimes.Length, timingCount + 1);
	}

	/// <summary>
	/// Visibility is the larger of the building layer and the player's strength, and alpha is
	/// 255*(1-visibility). For example, visibility 0.3 gives alpha 179. A cell that crosses alpha
	/// 128 moves visibleCells up or down by one.
	/// </summary>
	private void UpdatePixels(int x0, int x1, int z0, int z1)
	{
		for (int z = z0; z <= z1; z++)
			for (int x = x0; x <= x1; x++)
			{
				int index = z * width + x;
				if (!playable[index]) continue;
				bool wasClear = pixels[index].a < 128;
				float visibility = scoutAlive ? Mathf.Max(live[index], Strength(scout, samples[index])) : live[index];
				pixels[index].a = (byte)Mathf.RoundToInt(255 * (1 - visibility));
				bool clear = pixels[index].a < 128;
				if (wasClear != clear) visibleCells += clear ? 1 : -1;
				LastTextureCellsUpdated++;
			}
	}

	/// <summary>
	/// Sites whose owner or anchor is destroyed are skipped. The test is the hard-edged IsVisible,
	/// not the texture.
	/// </summary>
	private void UpdateSiteVisibility()
	{
		foreach (Visuals site in sites)
			if (site.Owner && site.SightAnchor) site.SetHidden(!IsVisible(site.SightAnchor.position));
	}

	/// <summary>
	/// Strength is 1 within Radius-feather and 0 beyond Radius+feather, following an inverted
	/// smoothstep in between. Radius 7.5 gives a feather of 1.6: distance 5.9 or less gives 1,
	/// distance 7.5 gives 0.5, and 9.1 or more gives 0. From radius 15 upward the feather is capped
	/// at 3.2. Radius 0 always gives 0.
	/// </summary>
	private static float Strength(Sight source, Vector2 point)
	{
		float feather = Mathf.Min(Feather, source.Radius * .21333334f);
		float outer = source.Radius + feather;
		float distance2 = source.DistanceSquared(point);
		if (distance2 >= outer * outer || source.Radius <= 0) return 0;
		if (distance2 <= (source.Radius - feather) * (source.Radius - feather)) return 1;
		return 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(source.Radius - feather, outer, Mathf.Sqrt(distance2)));
	}

	/// <summary>
	/// Returns the inclusive cell rectangle covering the capsule's bounding box widened by its
	/// outer radius. Floor and ceil round outward, and the result is clamped to the grid.
	/// </summary>
	private void GridBounds(Sight source, out int x0, out int x1, out int z0, out int z1)
	{
		float outer = source.Radius + Mathf.Min(Feather, source.Radius * .21333334f);
		x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(source.Center.x, source.End.x) - outer - min.x) / (max.x - min.x) * width), 0, width - 1);
		x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(source.Center.x, source.End.x) + outer - min.x) / (max.x - min.x) * width), 0, width - 1);
		z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(source.Center.y, source.End.y) - outer - min.y) / (max.y - min.y) * height), 0, height - 1);
		z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(source.Center.y, source.End.y) + outer - min.y) / (max.y - min.y) * height), 0, height - 1);
	}

	/// <summary>
	/// Keeps the maximum so overlapping buildings never sum above full visibility.
	/// </summary>
	private void Stamp(Sight source)
	{
		GridBounds(source, out int x0, out int x1, out int z0, out int z1);
		for (int z = z0; z <= z1; z++)
			for (int x = x0; x <= x1; x++)
			{
				int index = z * width + x;
				if (!playable[index]) continue;
				float strength = Strength(source, samples[index]);
				if (strength > live[index]) live[index] = strength;
			}
	}

	/// <summary>
	/// New enemies from this scene get Visuals. Cached enemies that are gone or absent are
	/// collected first and removed afterwards, because the dictionary cannot change while it is
	/// being enumerated. Destroyed or knocked-out enemies that still have a canvas move to
	/// dyingVisuals; the rest are disposed, which shows them again.
	/// </summary>
	private void RefreshEnemies()
	{
		if (!TagManager.instance) return;
		TagManager.instance.FindAllTaggedObjectsWithTag(enemies, TagManager.ETag.Enemy);
		presentEnemies.Clear();
		HiddenEnemyCount = 0;
		foreach (TaggedObject tagged in enemies)
		{
			if (!tagged || tagged.gameObject.scene != gameObject.scene) continue;
			presentEnemies.Add(tagged);
			if (!enemyVisuals.TryGetValue(tagged, out Visuals visuals)) enemyVisuals.Add(tagged, visuals = new Visuals(tagged.transform));
		}
		removedEnemies.Clear();
		foreach (KeyValuePair<TaggedObject, Visuals> cache in enemyVisuals)
			if (!cache.Key || !presentEnemies.Contains(cache.Key)) removedEnemies.Add(cache.Key);
		foreach (TaggedObject tagged in removedEnemies)
		{
			Visuals visuals = enemyVisuals[tagged];
			// A knocked-out unit can step outside vision while its native bar lingers.
			if ((!tagged || (tagged.Hp && tagged.Hp.KnockedOut)) && visuals.HasCanvas) dyingVisuals.Add(visuals);
			else visuals.Dispose();
			enemyVisuals.Remove(tagged);
		}
		UpdateEnemyVisibility();
	}

	/// <summary>
	/// LastPosition keeps destroyed owners placed. Destroyed keys are not counted as hidden. The
	/// dying list is walked backwards so RemoveAt does not skip entries, and an entry is disposed
	/// once none of its canvases remain.
	/// </summary>
	private void UpdateEnemyVisibility()
	{
		HiddenEnemyCount = 0;
		foreach (KeyValuePair<TaggedObject, Visuals> enemy in enemyVisuals)
		{
			Visuals visuals = enemy.Value;
			if (visuals.Owner) visuals.LastPosition = visuals.Owner.position;
			bool hidden = !IsVisible(visuals.LastPosition);
			visuals.SetHidden(hidden);
			if (hidden && enemy.Key) HiddenEnemyCount++;
		}
		for (int index = dyingVisuals.Count - 1; index >= 0; index--)
		{
			Visuals visuals = dyingVisuals[index];
			if (!visuals.HasCanvas) { visuals.Dispose(); dyingVisuals.RemoveAt(index); }
			else visuals.SetHidden(!IsVisible(visuals.LastPosition));
		}
	}

	/// <summary>
	/// Hides a new enemy straight away instead of waiting for the next rescan, which can be up to
	/// DiscoveryInterval later. Health from other scenes and non-enemies are ignored.
	/// </summary>
	internal void RegisterSpawn(Hp health)
	{
		if (!installed || !isActiveAndEnabled || !Plugin.ActiveMap || !health || health.gameObject.scene != gameObject.scene) return;
		TaggedObject tagged = health.TaggedObj ? health.TaggedObj : health.GetComponent<TaggedObject>();
		if (!tagged || !tagged.Contains(TagManager.ETag.Enemy)) return;
		if (!enemyVisuals.TryGetValue(tagged, out Visuals visuals)) enemyVisuals.Add(tagged, visuals = new Visuals(tagged.transform));
		visuals.SetHidden(!IsVisible(tagged.transform.position));
	}

	/// <summary>
	/// A point is visible when it lies within Radius of any source's segment, with the feather
	/// ignored. The test uses the sight list from the last UpdateSources.
	/// </summary>
	internal bool IsVisible(Vector3 position)
	{
		if (labOverview) return true;
		Vector2 point = new(position.x, position.z);
		foreach (Sight source in sight)
			if (source.Radius > 0 && source.DistanceSquared(point) <= source.Radius * source.Radius) return true;
		return false;
	}

	/// <summary>
	/// Samples the uploaded texture bilinearly, so it reflects the last upload. Positions outside
	/// the grid read the clamped edge, and without a mask the result is 1.
	/// </summary>
	internal float MistOpacityAt(Vector3 position)
	{
		if (!mask) return 1;
		return mask.GetPixelBilinear(Mathf.InverseLerp(min.x, max.x, position.x),
			Mathf.InverseLerp(min.y, max.y, position.z)).a;
	}

	/// <summary>
	/// Builds a diagnostic report of grid, sources, hidden counts, visuals that no longer match
	/// their hidden state, and texture timing.
	/// </summary>
	internal string Describe()
	{
		StringBuilder report = new();
		report.AppendLine($"Fog grid={width}x{height} shader={MaterialShader} visible={VisibleFraction:P1} liveSources={sight.Count} hiddenEnemies={HiddenEnemyCount}");
		report.AppendLine($"Hidden sites={sites.Count(v => v.Hidden)} cached enemies={enemyVisuals.Count} detached death UI={dyingVisuals.Count} renderMaskLeaks={sites.Count(v => !v.MaskIntact) + enemyVisuals.Values.Count(v => !v.MaskIntact) + dyingVisuals.Count(v => !v.MaskIntact)}");
		report.AppendLine($"Player scout radius={ScoutRadius}; living buildings={aliveBuildings}; tower sight follows 75% native range + Beacon bonus; held blueprints={BlueprintsHeld}");
		double[] timings = textureTimes.Take(timingCount).OrderBy(t => t).ToArray();
		// P95 reads the sorted samples at index ceil(n*0.95)-1, so 120 samples use index 113 and a
		// single sample uses index 0.
		report.AppendLine($"Texture maxHz=30 uploads={TextureUploads} lastUpdatedCells={LastTextureCellsUpdated}/{pixels.Length} recentCpuSamples={timingCount} cpuMeanMs={(timingCount == 0 ? 0 : timings.Average()):F3} cpuP95Ms={(timingCount == 0 ? 0 : timings[Math.Min(timingCount - 1, Mathf.CeilToInt(timingCount * .95f) - 1)]):F3} mistHeight={MistHeight}");
		foreach (BuildingSight building in buildings)
		{
			if (!building.Slot) continue;
			report.AppendLine($"{building.Slot.name} position={building.Slot.transform.position} level={building.Level} live={building.Alive} radius={building.Source.Radius}"
				+ (building.Slot.buildingName == "Wall" ? $" capsule={building.Source.Center}..{building.Source.End}" : ""));
		}
		return report.ToString();
	}

	/// <summary>
	/// Compares each renderer's and GPU instance's live state with the originals saved in the
	/// enemy's cached Visuals.
	/// </summary>
	internal string DescribeEnemy(Transform enemy)
	{
		if (!enemy) return "Enemy no longer exists.";
		StringBuilder report = new();
		Hp health = enemy.GetComponent<Hp>();
		TaggedObject tagged = enemy.GetComponent<TaggedObject>();
		Visuals cached = tagged ? enemyVisuals.TryGetValue(tagged, out Visuals visuals) ? visuals : null : null;
		report.AppendLine($"Enemy {enemy.name} position={enemy.position} active={enemy.gameObject.activeInHierarchy} hp={(health ? health.HpValue.ToString("F1") : "none")} live={IsVisible(enemy.position)} cache={(cached == null ? "none" : cached.Hidden ? "hidden" : "visible")}");
		if (PlayerMovement.instance) report.AppendLine($"Player position={PlayerMovement.instance.transform.position} dead={PlayerMovement.instance.Dead}");
		foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
		{
			int index = cached == null ? -1 : Array.IndexOf(cached.Renderers, renderer);
			report.AppendLine($"  {renderer.GetType().Name} {renderer.name} active={renderer.gameObject.activeInHierarchy} enabled={renderer.enabled} forceOff={renderer.forceRenderingOff} savedForceOff={(index < 0 ? "uncached" : cached.OriginalForceOff[index].ToString())}");
		}
		foreach (GPUInstanced gpu in enemy.GetComponentsInChildren<GPUInstanced>(true))
		{
			int index = cached == null ? -1 : Array.IndexOf(cached.GpuInstances, gpu);
			report.AppendLine($"  GPUInstanced {gpu.name} active={gpu.gameObject.activeInHierarchy} enabled={gpu.enabled} savedEnabled={(index < 0 ? "uncached" : cached.OriginalGpuEnabled[index].ToString())}");
		}
		report.AppendLine($"Native GPU batch registrations={NativeGpuRegistrations(enemy)}");
		report.AppendLine($"Tagged descendants={enemy.GetComponentsInChildren<TaggedObject>(true).Length}");
		return report.ToString();
	}

	/// <summary>
	/// Counts the transforms in the instancing manager's private batches that are the owner or
	/// under it. Returns 0 when the field does not hold a dictionary.
	/// </summary>
	internal int NativeGpuRegistrations(Transform owner)
	{
		if (!owner || !GPUInstancingManager.Instance) return 0;
		if (GpuBatches.GetValue(GPUInstancingManager.Instance) is not System.Collections.IDictionary batches) return 0;
		int count = 0;
		foreach (System.Collections.DictionaryEntry entry in batches)
			foreach (Transform transform in (List<Transform>)GpuTransforms.GetValue(entry.Value))
				if (transform && (transform == owner || transform.IsChildOf(owner)))
					count++;
		return count;
	}

	/// <summary>
	/// True when any active, enabled renderer is not forced off, or when the instancing manager
	/// still holds the owner's transforms.
	/// </summary>
	internal bool HasVisibleEnemyGeometry(Transform owner)
	{
		if (!owner || !owner.gameObject.activeInHierarchy) return false;
		foreach (Renderer renderer in owner.GetComponentsInChildren<Renderer>(true))
			if (renderer && renderer.gameObject.activeInHierarchy && renderer.enabled && !renderer.forceRenderingOff) return true;
		return NativeGpuRegistrations(owner) > 0;
	}

	/// <summary>
	/// Even-odd ray cast: each edge that straddles the point's y and crosses to its right flips the
	/// result. The straddle test also keeps b.y-a.y non-zero.
	/// </summary>
	private bool Contains(Vector2 point)
	{
		bool inside = false;
		for (int index = 0, previous = boundary.Length - 1; index < boundary.Length; previous = index++)
		{
			Vector2 a = boundary[index], b = boundary[previous];
			if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
				inside = !inside;
		}
		return inside;
	}

	/// <summary>
	/// Shows every tracked visual and unregisters its GPU instances, then puts the original preview
	/// materials back. The blueprint copies survive until OnDestroy.
	/// </summary>
	private void RestoreVisuals()
	{
		foreach (Visuals site in sites) site.Dispose();
		foreach (Visuals enemy in enemyVisuals.Values) enemy.Dispose();
		foreach (Visuals dying in dyingVisuals) dying.Dispose();
		foreach (KeyValuePair<BuildingInteractor, Material> original in originalPreviewMaterials)
			if (original.Key) original.Key.previewMaterial = original.Value;
		originalPreviewMaterials.Clear();
		sites.Clear(); previewOwners.Clear(); gpuOwners.Clear(); enemyVisuals.Clear(); dyingVisuals.Clear();
	}

	private void OnDestroy()
	{
		RestoreVisuals();
		if (Instance == this) Instance = null;
		if (mask) Destroy(mask);
		if (mistMaterial) Destroy(mistMaterial);
		if (mistMesh) Destroy(mistMesh);
		if (mistSurface) Destroy(mistSurface);
		foreach (Material blueprint in previewMaterials.Values) if (blueprint) Destroy(blueprint);
		previewMaterials.Clear();
	}
	/// <summary>
	/// Shows everything without disposing, so the caches survive and OnEnable's Refresh can hide
	/// them again.
	/// </summary>
	private void OnDisable()
	{
		foreach (Visuals site in sites) site.SetHidden(false);
		foreach (Visuals enemy in enemyVisuals.Values) enemy.SetHidden(false);
		foreach (Visuals enemy in dyingVisuals) enemy.SetHidden(false);
		if (mistRenderer) mistRenderer.enabled = false;
	}
	private void OnEnable()
	{
		if (!installed) return;
		if (mistRenderer) mistRenderer.enabled = !labOverview;
		Refresh();
	}
	internal Matrix4x4 LastMinimapMatrix { get; private set; }
	internal int LastMinimapEnemyCount { get; private set; }
	/// <summary>
	/// Draws into the minimap texture with immediate-mode GL. First the fog quad is mapped through
	/// the minimap's world-to-texture matrix, then a 12-triangle disc is drawn for each active
	/// visible enemy. The pixel matrix puts y=0 at the top. The finally block restores the matrix
	/// and the active render texture, and the method returns true whenever the texture exists, even
	/// if a pass is skipped.
	/// </summary>
	internal bool DrawVisibleMinimapEnemies(MinimapRenderer minimap)
	{
		if (!installed || !Plugin.ActiveMap) return false;
		RenderTexture renderTexture = minimap.renderTexture;
		if (!renderTexture) return false;
		RenderTexture previous = RenderTexture.active;
		Matrix4x4 matrix = MinimapMatrix(minimap);
		LastMinimapMatrix = matrix;
		LastMinimapEnemyCount = 0;
		RenderTexture.active = renderTexture;
		GL.PushMatrix();
		try
		{
			GL.LoadPixelMatrix(0f, renderTexture.width, renderTexture.height, 0f);
			if (!labOverview && mistMaterial && mistMaterial.SetPass(0))
			{
				// The corners follow the mist mesh's order and uvs, so the texture lands the same
				// way it does on the ground.
				Vector4 a = matrix * new Vector4(min.x, 0f, min.y, 1f);
				Vector4 b = matrix * new Vector4(min.x, 0f, max.y, 1f);
				Vector4 c = matrix * new Vector4(max.x, 0f, max.y, 1f);
				Vector4 d = matrix * new Vector4(max.x, 0f, min.y, 1f);
				GL.Color(Color.white);
				GL.Begin(GL.QUADS);
				GL.TexCoord2(0f, 0f); GL.Vertex3(a.x, a.y, 0f);
				GL.TexCoord2(0f, 1f); GL.Vertex3(b.x, b.y, 0f);
				GL.TexCoord2(1f, 1f); GL.Vertex3(c.x, c.y, 0f);
				GL.TexCoord2(1f, 0f); GL.Vertex3(d.x, d.y, 0f);
				GL.End();
			}
			Material enemyMaterial = EnemyMaterial(minimap);
			if (enemyMaterial && enemyMaterial.SetPass(0))
			{
				GL.Color(Color.white);
				GL.Begin(GL.TRIANGLES);
				foreach (KeyValuePair<TaggedObject, Visuals> enemy in enemyVisuals)
				{
					TaggedObject taggedEnemy = enemy.Key;
					if (!taggedEnemy || !taggedEnemy.gameObject.activeInHierarchy || !IsVisible(taggedEnemy.transform.position)) continue;
					Vector3 position = taggedEnemy.transform.position;
					LastMinimapEnemyCount++;
					Vector4 center = matrix * new Vector4(position.x, position.y, position.z, 1f);
					for (int segment = 0; segment < 12; segment++)
					{
						Vector2 a = Circle[segment] * minimap.enemyCircleRadius;
						Vector2 b = Circle[(segment + 1) % 12] * minimap.enemyCircleRadius;
						GL.Vertex3(center.x, center.y, 0f);
						GL.Vertex3(center.x + a.x, center.y + a.y, 0f);
						GL.Vertex3(center.x + b.x, center.y + b.y, 0f);
					}
				}
				GL.End();
			}
		}
		finally { GL.PopMatrix(); RenderTexture.active = previous; }
		return true;
	}
	/// <summary>
	/// Checks sight directly rather than a cached Visuals. It returns false whenever fog is not in
	/// force, the health is in another scene, or the object is not tagged Enemy.
	/// </summary>
	internal static bool HiddenEnemy(Hp health)
	{
		if (!Instance || !Instance.installed || !Instance.isActiveAndEnabled || !Plugin.ActiveMap || !health || health.gameObject.scene != Instance.gameObject.scene) return false;
		TaggedObject tagged = health.TaggedObj ? health.TaggedObj : health.GetComponent<TaggedObject>();
		return tagged && tagged.Contains(TagManager.ETag.Enemy) && !Instance.IsVisible(health.transform.position);
	}
	/// <summary>
	/// Holds per-slot state. Alive and Source are the values from the previous UpdateSources, kept
	/// for change detection.
	/// </summary>
	private sealed class BuildingSight
	{
		internal BuildSlot Slot; internal Hp Health; internal AutoAttackTower[] Attacks;
		internal ExtendedBuildingState Extended;
		internal GateDefense.GateSpan Gate;
		internal int Level; internal bool Alive; internal Sight Source;
	}

	/// <summary>
	/// A capsule in world XZ: the segment from Center to End widened by Radius. When Center equals
	/// End it is a circle.
	/// </summary>
	private struct Sight
	{
		internal Vector2 Center;
		internal Vector2 End;
		internal float Radius;

		/// <summary>
		/// World x and z become 2D x and y, and height is dropped.
		/// </summary>
		internal Sight(Vector3 center, float radius)
		{
			Center = End = new Vector2(center.x, center.z);
			Radius = radius;
		}

		internal Sight(Vector3 from, Vector3 to, float radius)
			: this(from, radius) => End = new Vector2(to.x, to.z);

		/// <summary>
		/// Projects the point onto the segment, clamped to its ends, and treats segments shorter
		/// than 0.01 as points. For Center (0,0), End (10,0), the point (4,3) gives 9 and the point
		/// (-2,0) gives 4.
		/// </summary>
		internal float DistanceSquared(Vector2 point)
		{
			Vector2 segment = End - Center;
			float lengthSquared = segment.sqrMagnitude;
			Vector2 nearest = lengthSquared <= .0001f
				? Center
				: Center + segment * Mathf.Clamp01(Vector2.Dot(point - Center, segment) / lengthSquared);
			return (point - nearest).sqrMagnitude;
		}

		/// <summary>
		/// Positions use Vector2 equality, and radii match within 0.001.
		/// </summary>
		internal bool Same(Sight other)
		{
			return Center == other.Center
				&& End == other.End
				&& Mathf.Abs(Radius - other.Radius) < .001f;
		}
	}

	/// <summary>
	/// Snapshots the renderers, GPU instances and canvases under an owner so they can be hidden and
	/// then restored to their earlier state.
	/// </summary>
	private sealed class Visuals
	{
		internal Transform Owner; internal Transform SightAnchor;
		internal Renderer[] Renderers; internal bool[] OriginalForceOff;
		internal GPUInstanced[] GpuInstances; internal bool[] OriginalGpuEnabled;
		internal CanvasGroup[] CanvasGroups; internal float[] OriginalAlpha;
		internal bool Hidden; internal Vector3 LastPosition;
		private readonly FogOfWar maskOwner;

		internal Visuals(Transform owner, Transform sightAnchor = null)
		{
			Owner = owner; SightAnchor = sightAnchor ? sightAnchor : owner; LastPosition = owner.position;
			Renderers = owner.GetComponentsInChildren<Renderer>(true);
			OriginalForceOff = Renderers.Select(r => r.forceRenderingOff).ToArray();
			GpuInstances = owner.GetComponentsInChildren<GPUInstanced>(true);
			OriginalGpuEnabled = GpuInstances.Select(g => g.enabled).ToArray();
			// Registers its GPU instances with the current Instance. A later Visuals for the same
			// instance overwrites the entry, and Dispose only removes entries it still owns.
			maskOwner = Instance;
			foreach (GPUInstanced gpu in GpuInstances) maskOwner.gpuOwners[gpu] = this;
			List<CanvasGroup> groups = new();
			// Canvases without a CanvasGroup get one, so that alpha can hide them.
			foreach (Canvas canvas in owner.GetComponentsInChildren<Canvas>(true))
			{
				CanvasGroup group = canvas.GetComponent<CanvasGroup>();
				if (!group) group = canvas.gameObject.AddComponent<CanvasGroup>();
				groups.Add(group);
			}
			CanvasGroups = groups.ToArray();
			OriginalAlpha = CanvasGroups.Select(g => g.alpha).ToArray();
		}

		/// <summary>
		/// LastPosition updates even when the hidden state is unchanged. Hiding first re-snapshots
		/// the current state, so changes made while shown survive. Showing restores the snapshot,
		/// so a renderer that was already forced off stays off.
		/// </summary>
		internal void SetHidden(bool hidden)
		{
			if (Owner) LastPosition = Owner.position;
			if (Hidden == hidden) return;
			if (hidden)
			{
				for (int index = 0; index < Renderers.Length; index++)
					if (Renderers[index]) OriginalForceOff[index] = Renderers[index].forceRenderingOff;
				for (int index = 0; index < GpuInstances.Length; index++)
					if (GpuInstances[index]) OriginalGpuEnabled[index] = GpuInstances[index].enabled;
				for (int index = 0; index < CanvasGroups.Length; index++)
					if (CanvasGroups[index]) OriginalAlpha[index] = CanvasGroups[index].alpha;
			}
			Hidden = hidden;
			for (int index = 0; index < Renderers.Length; index++)
				if (Renderers[index]) Renderers[index].forceRenderingOff = hidden || OriginalForceOff[index];
			for (int index = 0; index < GpuInstances.Length; index++)
				if (GpuInstances[index]) GpuInstances[index].enabled = !hidden && OriginalGpuEnabled[index];
			for (int index = 0; index < CanvasGroups.Length; index++)
				if (CanvasGroups[index]) CanvasGroups[index].alpha = hidden ? 0 : OriginalAlpha[index];
		}

		/// <summary>
		/// True while any canvas group still exists.
		/// </summary>
		internal bool HasCanvas => CanvasGroups.Any(group => group);
		/// <summary>
		/// Reports false when something hidden has come back on, such as a renderer no longer
		/// forced off, an enabled instance or a canvas with alpha above zero. Describe counts these
		/// as renderMaskLeaks.
		/// </summary>
		internal bool MaskIntact
		{
			get
			{
				if (!Hidden) return true;
				foreach (Renderer renderer in Renderers) if (renderer && !renderer.forceRenderingOff) return false;
				foreach (GPUInstanced gpu in GpuInstances) if (gpu && gpu.enabled) return false;
				foreach (CanvasGroup group in CanvasGroups) if (group && group.alpha > 0) return false;
				return true;
			}
		}

		/// <summary>
		/// Shows the visual, then drops its GPU registrations. The `is not null` check skips the
		/// engine's destroyed-object equality, so entries for destroyed instances are still
		/// removed.
		/// </summary>
		internal void Dispose()
		{
			SetHidden(false);
			foreach (GPUInstanced gpu in GpuInstances)
				if (gpu is not null && maskOwner.gpuOwners.TryGetValue(gpu, out Visuals owner) && owner == this)
					maskOwner.gpuOwners.Remove(gpu);
		}
	}
}
