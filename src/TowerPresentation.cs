/*
 * Gives defense-tower build sites a set of generated roof models and styles the projectiles they
 * fire. Install adds the component to the map and publishes it as Instance. Initialize then tints
 * copies of a site material, builds twelve meshes and, for each site, twelve hidden models plus a
 * firing point. Each frame LateUpdate shows the model that matches the site's role, masterwork and
 * healing state. Two Harmony patches use Instance: one aims the roof and moves the attack origin
 * during OnAttack, the other dresses each fired projectile with a TowerShot. OnDestroy releases
 * every TowerShot and destroys the meshes and materials the component created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixlaza
{
    internal sealed class TowerPresentation : MonoBehaviour
    {
        private readonly List<TowerView> towers = new List<TowerView>();
        /// <summary>
        /// Keys are every AutoAttackTower found under a site, so the OnAttack patch can find the
        /// tower's view from the patched instance alone.
        /// </summary>
        private readonly Dictionary<AutoAttackTower, TowerView> attackViews = new Dictionary<AutoAttackTower, TowerView>();
        /// <summary>
        /// Every material and mesh created here is recorded so OnDestroy can destroy them; nothing
        /// else removes entries.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private Material timber, brass, iron, glass, trail;
        private Mesh bolt, spark;

        /// <summary>
        /// Set by Install and cleared by OnDestroy only while it still points at this component;
        /// both patches check it before use.
        /// </summary>
        internal static TowerPresentation Instance { get; private set; }

        internal static void Install(GameObject map, IEnumerable<BuildSlot> sites)
        {
            // Instance is assigned before Initialize runs, so it already refers to this component
            // while the models are being built.
            var presentation = map.AddComponent<TowerPresentation>();
            Instance = presentation;
            presentation.Initialize(sites);
        }

        /// <summary>
        /// Works on a copy, so the source material shared by the scene keeps its colors. Each color
        /// property is written only if the shader declares it. The dim color lies 40% of the way
        /// toward the shadow tone, so for (.76, .53, .22) red becomes .76 + (.055 − .76) × .4 ≈
        /// .478.
        /// </summary>
        private Material Tint(Material original, string name, Color color)
        {
            var copy = new Material(original) { name = "Ixlaza " + name };
            if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", color);
            if (copy.HasProperty("_Color")) copy.SetColor("_Color", color);
            var shadow = new Color(0.055f, 0.09f, 0.18f);
            if (copy.HasProperty("_ColorDim")) copy.SetColor("_ColorDim", Color.Lerp(color, shadow, 0.4f));
            if (copy.HasProperty("_ColorDimExtra")) copy.SetColor("_ColorDimExtra", shadow);
            if (copy.HasProperty("_UnityShadowColor")) copy.SetColor("_UnityShadowColor", shadow);
            if (copy.HasProperty("_OutlineColor")) copy.SetColor("_OutlineColor", shadow);
            materials.Add(copy);
            return copy;
        }

        private void Initialize(IEnumerable<BuildSlot> sites)
        {
            var beacons = sites.Where(s => s.buildingName == "Defense Tower").ToArray();
            // First throws when no renderer under any matching site has a usable material,
            // including when no site is named "Defense Tower".
            var source = beacons.SelectMany(s => s.GetComponentsInChildren<MeshRenderer>(true)).Select(r => r.sharedMaterial).Where(m => m && m.shader && !m.shader.name.Contains("Hidden")).First();
            timber = Tint(source, "dark oak", new Color(.24f, .18f, .12f));
            brass = Tint(source, "warm brass", new Color(.76f, .53f, .22f));
            iron = Tint(source, "siege iron", new Color(.34f, .25f, .24f));
            glass = Tint(source, "beacon crystal", new Color(.36f, .70f, .65f));
            trail = new Material(Shader.Find("Sprites/Default")) { name = "Ixlaza shot ribbon" };
            materials.Add(trail);
            // Indices 0–5 hold plain equipment and 6–11 hold healing equipment. Within each half
            // the index is role × 2 + mastered, so loop role 1 with mastered 1 fills slots 3 and
            // 9.
            var generatedMeshes = new Mesh[12];
            for (var role = 0; role < 3; role++)
                for (var mastered = 0; mastered < 2; mastered++)
                {
                    generatedMeshes[role * 2 + mastered] = Equipment((ExtendedUpgrades.TowerRole)(role + 1), mastered != 0);
                    generatedMeshes[6 + role * 2 + mastered] = HealingEquipment((ExtendedUpgrades.TowerRole)(role + 1), mastered != 0);
                }
            // The bolt is a shaft box ending at z = .185 with a diamond point centred at z = .29,
            // so it points along +z. Building it with one submesh keeps only material slot 0's
            // triangles.
            var boltShape = new Shape();
            boltShape.Box(new Vector3(0, 0, -.24f), new Vector3(.08f, .08f, .85f), 0);
            boltShape.Diamond(new Vector3(0, 0, .29f), .13f, .28f, 0);
            bolt = Own(boltShape.Build("Siege bolt", 1));
            var sparkShape = new Shape();
            sparkShape.Diamond(Vector3.zero, .21f, .40f, 0);
            spark = Own(sparkShape.Build("Beacon spark", 1));
            foreach (var site in beacons)
            {
                var root = new GameObject("Ixlaza specialized roof");
                // Passing false keeps the local zero offset, so the roof starts at the building
                // parent's origin until LateUpdate places it.
                root.transform.SetParent(site.BuildingParent.transform, false);
                var models = new GameObject[12];
                for (var i = 0; i < models.Length; i++)
                {
                    // This reverses the layout used when the meshes were generated. For i = 9: 9 %
                    // 6 = 3, 3 / 2 = 1, so the role value is 2; 9 % 2 = 1 marks a masterwork, and
                    // i ≥ 6 marks healing.
                    var role = (ExtendedUpgrades.TowerRole)(((i % 6) / 2) + 1);
                    var model = new GameObject("Ixlaza " + (i >= 6 ? "healing " : "") + role + (i % 2 == 1 ? " masterwork" : ""));
                    model.transform.SetParent(root.transform, false);
                    model.AddComponent<MeshFilter>().sharedMesh = generatedMeshes[i];
                    var renderer = model.AddComponent<MeshRenderer>();
                    // The order matches the submesh indices used by Shape: 0 timber, 1 brass, 2
                    // iron, 3 glass.
                    renderer.sharedMaterials = new[] { timber, brass, iron, glass };
                    renderer.receiveShadows = true;
                    model.SetActive(false);
                    models[i] = model;
                }
                // The firing point is a child of the roof, so it turns with the roof when it is
                // aimed. LateUpdate sets its height.
                var muzzle = new GameObject("Ixlaza specialized firing point");
                muzzle.transform.SetParent(root.transform, false);
                var view = new TowerView { Slot = site, State = site.GetComponent<ExtendedBuildingState>(), Roof = root.transform, Muzzle = muzzle.transform, Models = models };
                towers.Add(view);
                // The true argument includes inactive attack components, so towers that are
                // switched off at setup still map to this view.
                foreach (var attack in site.GetComponentsInChildren<AutoAttackTower>(true)) attackViews[attack] = view;
            }
        }

        private Mesh Own(Mesh mesh)
        {
            meshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// A Beacon role gets the same geometry as its plain equipment, built as a separate mesh.
        /// The other roles get a wider two-layer base with glass diamonds.
        /// </summary>
        private Mesh HealingEquipment(ExtendedUpgrades.TowerRole role, bool mastered)
        {
            if (role == ExtendedUpgrades.TowerRole.Beacon) return Equipment(role, mastered);
            var shape = new Shape();
            Supports(shape);
            shape.Box(new Vector3(0, .10f, 0), new Vector3(2.4f, .20f, 1.7f), 0);
            shape.Box(new Vector3(0, .26f, 0), new Vector3(1.7f, .18f, 1.2f), 1);
            if (role == ExtendedUpgrades.TowerRole.Volley)
                foreach (var x in new[] { -.72f, 0f, .72f })
                {
                    shape.Box(new Vector3(x, .6f, 0), new Vector3(.16f, .7f, .16f), 1);
                    shape.Diamond(new Vector3(x, 1.2f, 0), .28f, mastered ? 1.15f : .85f, 3);
                }
            else
            {
                shape.Diamond(new Vector3(0, 1.05f, 0), mastered ? .75f : .6f, mastered ? 1.70f : 1.3f, 3);
                shape.Box(new Vector3(0, .8f, -.75f), new Vector3(.25f, 1.25f, .15f), 1);
                shape.Box(new Vector3(0, .9f, -.75f), new Vector3(1f, .25f, .15f), 1);
            }
            // Masterwork healing models add two brass posts at x = ±1.25 behind the centre.
            if (mastered) foreach (var x in new[] { -1.25f, 1.25f }) shape.Box(new Vector3(x, .6f, -.55f), new Vector3(.14f, 1.2f, .14f), 1);
            return Own(shape.Build("Healing " + role + (mastered ? " masterwork" : " equipment"), 4));
        }

        /// <summary>
        /// The mastered flag widens the base from 2.5 to 2.9 and adds rear posts and a rail sized
        /// from that width. Submesh indices pick timber, brass, iron or glass.
        /// </summary>
        private Mesh Equipment(ExtendedUpgrades.TowerRole role, bool mastered)
        {
            var shape = new Shape();
            Supports(shape);
            var width = mastered ? 2.9f : 2.5f;
            shape.Box(new Vector3(0, .10f, 0), new Vector3(width, .20f, 1.5f), 0);
            shape.Box(new Vector3(0, .25f, 0), new Vector3(1.05f, .20f, .95f), 1);
            if (role == ExtendedUpgrades.TowerRole.Volley)
                foreach (var rack in new[] { -.73f, .73f })
                {
                    shape.Box(new Vector3(rack, .62f, -.03f), new Vector3(.18f, .65f, .22f), 0);
                    shape.Box(new Vector3(rack, .90f, .08f), new Vector3(.98f, .13f, .18f), 1);
                    shape.Box(new Vector3(rack, .87f, .22f), new Vector3(.12f, .16f, 1.65f), 2);
                    shape.Box(new Vector3(rack, .87f, -.47f), new Vector3(.8f, .045f, .045f), 0);
                }
            else if (role == ExtendedUpgrades.TowerRole.Siege)
            {
                shape.Box(new Vector3(0, .57f, 0), new Vector3(.6f, .6f, .65f), 0);
                shape.Box(new Vector3(0, .95f, .15f), new Vector3(.25f, .22f, 2.4f), 2);
                shape.Box(new Vector3(0, .95f, -.05f), new Vector3(2.8f, .2f, .2f), 1);
                shape.Box(new Vector3(0, .95f, -.8f), new Vector3(2.4f, .06f, .06f), 0);
                shape.Diamond(new Vector3(0, .95f, 1.45f), .17f, .35f, 1);
            }
            else
            {
                shape.Box(new Vector3(0, .62f, 0), new Vector3(.38f, .8f, .38f), 1);
                shape.Diamond(new Vector3(0, 1.7f, 0), mastered ? .6f : .46f, mastered ? 1.45f : 1.1f, 3);
                foreach (var x in new[] { -.6f, .6f }) foreach (var z in new[] { -.5f, .5f }) shape.Box(new Vector3(x, 1.05f, z), new Vector3(.1f, 1.45f, .1f), 1);
                foreach (var x in new[] { -.72f, .72f }) shape.Box(new Vector3(x, 1.85f, 0), new Vector3(.12f, .13f, 1.3f), 1);
                foreach (var z in new[] { -.64f, .64f }) shape.Box(new Vector3(0, 1.85f, z), new Vector3(1.5f, .13f, .12f), 1);
            }
            if (mastered)
            {
                // Posts sit on the base's outer edges: ±1.45 for a mastered base.
                foreach (var x in new[] { -width / 2, width / 2 }) shape.Box(new Vector3(x, .39f, -.68f), new Vector3(.17f, .72f, .17f), 1);
                shape.Box(new Vector3(0, .1f, -.79f), new Vector3(width, .30f, .15f), 1);
            }
            return Own(shape.Build(role + (mastered ? " masterwork" : " equipment"), 4));
        }

        private static void Supports(Shape shape)
        {
            // Four timber legs centred at y = −.8 and 1.8 tall span y = −1.7 to .1, running below
            // the roof origin.
            foreach (var x in new[] { -.7f, .7f }) foreach (var z in new[] { -.5f, .5f }) shape.Box(new Vector3(x, -.8f, z), new Vector3(.18f, 1.8f, .18f), 0);
        }

        private void LateUpdate()
        {
            // Work happens only when a tower's wanted model index changes, so the roof position is
            // recomputed only on a switch.
            foreach (var tower in towers)
            {
                // Skips views whose site, state or roof has been destroyed.
                if (!tower.Slot || !tower.State || !tower.Roof) continue;
                // A role value of 2, mastered and healing, gives (2 − 1) × 2 + 1 + 6 = 9. A None
                // role gives −1, which hides every model.
                var desired = tower.State.Role == ExtendedUpgrades.TowerRole.None ? -1 : ((int)tower.State.Role - 1) * 2 + (tower.State.Mastered ? 1 : 0) + (tower.State.Healing ? 6 : 0);
                if (desired == tower.Active) continue;
                if (tower.Active >= 0) tower.Models[tower.Active].SetActive(false);
                tower.Active = desired;
                if (desired >= 0)
                {
                    var main = tower.Slot.MainMesh ? tower.Slot.MainMesh.GetComponent<Renderer>() : null;
                    // Keeps the site's x and z and sets the roof .40 below the top of the main
                    // mesh's world bounds. Without a main renderer the roof keeps its previous
                    // position.
                    if (main) tower.Roof.position = new Vector3(tower.Slot.transform.position.x, main.bounds.max.y - .40f, tower.Slot.transform.position.z);
                    // Beacon and healing firing points sit at 1.4 instead of .9, closer to the
                    // raised diamond tops.
                    tower.Muzzle.localPosition = new Vector3(0, tower.State.Role == ExtendedUpgrades.TowerRole.Beacon || tower.State.Healing ? 1.4f : .9f, .6f);
                    tower.Models[desired].SetActive(true);
                }
            }
        }

        internal void DressShot(AimbotProjectile projectile, BuildSlot slot)
        {
            // A slot with no role clears any visuals left on the projectile by earlier shots and
            // adds nothing.
            var role = ExtendedUpgrades.RoleOf(slot);
            var shot = projectile.GetComponent<TowerShot>();
            if (role == ExtendedUpgrades.TowerRole.None)
            {
                if (shot) shot.ResetVisual();
                return;
            }
            if (!shot) shot = projectile.gameObject.AddComponent<TowerShot>();
            var healing = ExtendedUpgrades.IsHealing(slot);
            // A healing slot is always styled as Beacon. Healing and Beacon shots get the glass
            // spark, Siege gets the brass bolt, and any other role gets only the ribbon.
            shot.Show(healing ? ExtendedUpgrades.TowerRole.Beacon : role, trail, healing || role == ExtendedUpgrades.TowerRole.Beacon ? spark : role == ExtendedUpgrades.TowerRole.Siege ? bolt : null, healing || role == ExtendedUpgrades.TowerRole.Beacon ? glass : brass);
        }

        [HarmonyPatch(typeof(AimbotProjectile), "Fire")]
        private static class ShotAppearance
        {
            private static void Postfix(AimbotProjectile __instance, TaggedObject _firedBy)
            {
                // The slot is null when no map is active or the shot has no firer.
                var slot = Plugin.ActiveMap && _firedBy ? _firedBy.GetComponentInParent<BuildSlot>() : null;
                if (Instance) Instance.DressShot(__instance, slot);
                else __instance.GetComponent<TowerShot>()?.ResetVisual();
            }
        }

        [HarmonyPatch(typeof(AutoAttackTower), "OnAttack")]
        private static class FiringPoint
        {
            private static void Prefix(AutoAttackTower __instance, TaggedObject target, out Transform __state)
            {
                // The original origin goes into __state so Postfix can restore it. The muzzle
                // override therefore lasts only for the OnAttack call, and an early return leaves
                // the stored value unchanged.
                __state = __instance.optionalAttackOrigin;
                if (!Instance || !Instance.attackViews.TryGetValue(__instance, out var tower) || tower.Active < 0) return;
                // Only attacking roofs that are neither Beacon nor healing turn toward the target.
                if (target && tower.State.Role != ExtendedUpgrades.TowerRole.Beacon && !tower.State.Healing)
                {
                    var direction = target.transform.position - tower.Roof.position;
                    // Zeroing y limits the turn to yaw.
                    direction.y = 0;
                    // The .01 threshold skips targets within .1 units horizontally, where
                    // LookRotation would get an almost zero vector.
                    if (direction.sqrMagnitude > .01f) tower.Roof.rotation = Quaternion.LookRotation(direction);
                }
                __instance.optionalAttackOrigin = tower.Muzzle;
            }
            private static void Postfix(AutoAttackTower __instance, Transform __state) { __instance.optionalAttackOrigin = __state; }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Inactive shots are included, so no TowerShot keeps a trail or accent using the
            // meshes and materials destroyed below.
            foreach (var shot in FindObjectsOfType<TowerShot>(true)) shot.Release();
            foreach (var mesh in meshes) if (mesh) Destroy(mesh);
            foreach (var material in materials) if (material) Destroy(material);
        }

        /// <summary>
        /// Active is −1 while no model is shown; otherwise it is the index into Models that is
        /// currently enabled.
        /// </summary>
        private sealed class TowerView { internal BuildSlot Slot; internal ExtendedBuildingState State; internal Transform Roof, Muzzle; internal GameObject[] Models; internal int Active = -1; }

        /// <summary>
        /// Builds flat-shaded meshes. Each triangle gets its own three vertices, so
        /// RecalculateNormals gives one normal per face. Triangles are grouped into up to four
        /// material slots.
        /// </summary>
        private sealed class Shape
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            private void Face(Vector3 a, Vector3 b, Vector3 c, int material)
            {
                var first = vertices.Count;
                vertices.AddRange(new[] { a, b, c });
                triangles[material].AddRange(new[] { first, first + 1, first + 2 });
            }
            internal void Box(Vector3 center, Vector3 size, int material)
            {
                var p = new Vector3[8];
                // Corner bits select the sign on each axis: bit 0 for x, bit 1 for y, bit 2 for z.
                // For example i = 5 gives (+x, −y, +z) half-extents.
                for (var i = 0; i < 8; i++) p[i] = center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each quad splits into the triangles (0,1,2) and (0,2,3), so every box face costs
                // two triangles.
                foreach (var face in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 } })
                { Face(p[face[0]], p[face[1]], p[face[2]], material); Face(p[face[0]], p[face[2]], p[face[3]], material); }
            }
            /// <summary>
            /// Makes a hexagonal double pyramid: six rim points 60° apart around the centre and
            /// apexes at ±height/2.
            /// </summary>
            internal void Diamond(Vector3 center, float radius, float height, int material)
            {
                for (var i = 0; i < 6; i++)
                {
                    var a = i * Mathf.PI / 3;
                    var b = (i + 1) * Mathf.PI / 3;
                    var p0 = center + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
                    var p1 = center + new Vector3(Mathf.Cos(b) * radius, 0, Mathf.Sin(b) * radius);
                    // The lower triangles use the opposite vertex order to the upper ones, so both
                    // halves face outward.
                    Face(center + Vector3.up * height * .5f, p1, p0, material);
                    Face(center - Vector3.up * height * .5f, p0, p1, material);
                }
            }
            /// <summary>
            /// Only the first materialCount slots become submeshes. Triangles stored in later slots
            /// are left out of the mesh.
            /// </summary>
            internal Mesh Build(string name, int materialCount)
            {
                var mesh = new Mesh { name = "Ixlaza " + name, vertices = vertices.ToArray(), subMeshCount = materialCount };
                for (var i = 0; i < materialCount; i++) mesh.SetTriangles(triangles[i], i);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }

    /// <summary>
    /// The trail and accent child are created on the first Show and reused for later shots from the
    /// same projectile.
    /// </summary>
    internal sealed class TowerShot : MonoBehaviour
    {
        private TrailRenderer ribbon;
        private MeshRenderer accent;
        private MeshFilter filter;

        internal void Show(ExtendedUpgrades.TowerRole role, Material material, Mesh mesh, Material surface)
        {
            if (!ribbon)
            {
                ribbon = gameObject.AddComponent<TrailRenderer>();
                ribbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ribbon.receiveShadows = false;
                ribbon.minVertexDistance = .18f;
                var child = new GameObject("Ixlaza shot accent");
                child.transform.SetParent(transform, false);
                filter = child.AddComponent<MeshFilter>();
                accent = child.AddComponent<MeshRenderer>();
                accent.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Beacon is teal, Siege is orange and every other role is gold.
            var color = role == ExtendedUpgrades.TowerRole.Beacon ? new Color(.48f, .85f, .80f) : role == ExtendedUpgrades.TowerRole.Siege ? new Color(.82f, .44f, .25f) : new Color(.94f, .76f, .40f);
            // Clearing drops trail points from the previous flight, so a reused projectile does
            // not streak from its old position.
            ribbon.Clear();
            ribbon.sharedMaterial = material;
            // Beacon trails last .24 s against .14 s for others; Siege trails start twice as wide.
            ribbon.time = role == ExtendedUpgrades.TowerRole.Beacon ? .24f : .14f;
            ribbon.startWidth = role == ExtendedUpgrades.TowerRole.Siege ? .13f : .065f;
            ribbon.endWidth = 0;
            ribbon.startColor = color;
            // The trail fades to zero alpha at its tail.
            ribbon.endColor = new Color(color.r, color.g, color.b, 0);
            ribbon.emitting = true;
            ribbon.enabled = true;
            filter.sharedMesh = mesh;
            accent.sharedMaterial = surface;
            // The accent is shown only when a mesh is supplied.
            accent.enabled = mesh;
        }

        private void LateUpdate()
        {
            // Counts as hidden only when a fog-of-war instance exists and reports the shot's
            // position as not visible.
            var hidden = FogOfWar.Instance && !FogOfWar.Instance.IsCurrentlyVisible(transform.position);
            // forceRenderingOff hides the renderers without touching their enabled state, which
            // Show and ResetVisual control.
            if (ribbon) ribbon.forceRenderingOff = hidden;
            if (accent) accent.forceRenderingOff = hidden;
        }

        internal void ResetVisual()
        {
            if (ribbon) { ribbon.Clear(); ribbon.emitting = false; ribbon.enabled = false; }
            if (accent) accent.enabled = false;
        }

        /// <summary>
        /// Disabling the projectile clears its trail, so it does not reappear with old points.
        /// </summary>
        private void OnDisable() => ResetVisual();

        /// <summary>
        /// Clears and then destroys the added trail, the accent child and this component, leaving
        /// the projectile without any styling.
        /// </summary>
        internal void Release()
        {
            ResetVisual();
            if (ribbon) Destroy(ribbon);
            if (accent) Destroy(accent.gameObject);
            Destroy(this);
        }
    }
}
