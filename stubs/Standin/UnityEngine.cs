// Stand-in for the Unity engine (UnityEngine): object model, GameObject/Transform hierarchy, components,
// Instantiate, time, input, IMGUI, JsonUtility, physics queries, Application, Screen and ScreenCapture.
// A plain stand-in, not the real engine: there is no renderer; the frame loop lives in UnityHost.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Object
    {
        internal int id;
        internal bool destroyed;
        string objectName = "";
        public Object() { id = Host.Register(this); }
        // A component's name is its GameObject's name, as in Unity.
        public string name
        {
            get => this is Component { gameObject: not null } c ? c.gameObject.name : objectName;
            set { if (this is Component { gameObject: not null } c) c.gameObject.name = value; else objectName = value; }
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetInstanceID() => id;
        // Destroyed objects compare equal to null, as Unity's Object does.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object x, Object y) => !x || !y ? !x && !y : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => (other is null || other is Object) && this == (Object)other;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Destroy(Object obj) => Host.Destroy(obj);
        /// <summary>
        /// Any object in a hierarchy moves its whole root to the persistent scene here, because the
        /// loop climbs to the top before setting the scene handle; Unity acts only on root objects
        /// and leaves a child object in its scene with a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            Transform t = (target as GameObject)?.transform ?? (target as Component)?.transform;
            if (t is null) return;
            while (t.parent is not null) t = t.parent;
            t.gameObject.sceneHandle = Host.Persistent;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static T Instantiate<T>(T original) where T : Object => (T)Host.Clone(original, null, null, null);
        [MethodImpl(MethodImplOptions.NoInlining)] public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Host.Clone(original, parent, null, null);
        [MethodImpl(MethodImplOptions.NoInlining)] public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Host.Clone(original, null, position, rotation);
        [MethodImpl(MethodImplOptions.NoInlining)] public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        [MethodImpl(MethodImplOptions.NoInlining)] public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        // Objects of loaded scenes only (not assets or prefabs).
        [MethodImpl(MethodImplOptions.NoInlining)] public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Host.Live.Values.OfType<T>().Where(o => (o as GameObject ?? (o as Component)?.gameObject) is GameObject g
                && g.scene.isLoaded && (includeInactive || g.activeInHierarchy)).ToArray();
    }
    public partial class Component : Object
    {
        internal GameObject go;
        public Transform transform => go?.transform;
        public GameObject gameObject => go;
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        [MethodImpl(MethodImplOptions.NoInlining)] public T[] GetComponents<T>() => go.GetComponents<T>();
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        [MethodImpl(MethodImplOptions.NoInlining)] public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        [MethodImpl(MethodImplOptions.NoInlining)] public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
    }
    public partial class Behaviour : Component
    {
        internal bool enabledState = true;
        public bool enabled
        {
            get => enabledState;
            set
            {
                if (enabledState == value) return;
                enabledState = value;
                if (this is MonoBehaviour b) { if (value) Host.Wake(b); else Host.Disable(b); }
            }
        }
        public bool isActiveAndEnabled => enabledState && go != null && go.activeInHierarchy;
    }
    public partial class MonoBehaviour : Behaviour
    {
        internal bool awake, started, on;
        [MethodImpl(MethodImplOptions.NoInlining)] public Coroutine StartCoroutine(IEnumerator routine) => Host.Start(this, routine);
    }
    public partial class ScriptableObject : Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Host.New(typeof(T));
            Host.FillNulls(o);
            return o;
        }
    }
    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool selfActive = true;
        internal int sceneHandle;
        readonly Transform root;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            sceneHandle = Host.ActiveScene;
            Attach(root = new Transform());
        }
        internal void Attach(Component c) { c.go = this; components.Add(c); }
        public Transform transform => root;
        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (root.parent is null || root.parent.gameObject.activeInHierarchy);
        // The scene of a child is its root's scene.
        public Scene scene { get { Transform t = root; while (t.parent is not null) t = t.parent; return new Scene(t.gameObject.sceneHandle); } }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetActive(bool value)
        {
            if (value == selfActive) return;
            bool was = Host.IsRunning(this);
            selfActive = value;
            Host.Changed(this, was);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        // Awake and OnEnable run at once when the object is active in a loaded scene.
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Host.New(componentType);
            Host.FillNulls(c);
            Attach(c);
            Host.Wake(c);
            return c;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        [MethodImpl(MethodImplOptions.NoInlining)] public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        [MethodImpl(MethodImplOptions.NoInlining)] public T GetComponentInChildren<T>(bool includeInactive) => Below<T>(includeInactive).FirstOrDefault();
        [MethodImpl(MethodImplOptions.NoInlining)] public T[] GetComponentsInChildren<T>() => Below<T>(false).ToArray();
        [MethodImpl(MethodImplOptions.NoInlining)] public T[] GetComponentsInChildren<T>(bool includeInactive) => Below<T>(includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = root; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T found) return found;
            return default;
        }
        // Depth first, the object itself first; without includeInactive inactive objects are skipped.
        IEnumerable<T> Below<T>(bool includeInactive) => includeInactive || activeInHierarchy ? Tree<T>(includeInactive) : Enumerable.Empty<T>();
        IEnumerable<T> Tree<T>(bool includeInactive)
        {
            foreach (Component c in components) if (c is T found) yield return found;
            foreach (Transform child in root.children)
                if (includeInactive || child.gameObject.selfActive)
                    foreach (T found in child.gameObject.Tree<T>(includeInactive)) yield return found;
        }
    }
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new();
        internal Vector3 localPos, localScl = Vector3.one;
        internal Quaternion localRot = Quaternion.identity;
        public Vector3 position
        {
            get => parentT is null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion rotation
        {
            get => parentT is null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 lossyScale => parentT is null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        /// <summary>
        /// Enumerates a copy of the child list taken when the loop starts, so reparenting or
        /// destroying children inside a foreach neither skips nor repeats any; in Unity, changing
        /// the children while looping over a Transform can skip some.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        [MethodImpl(MethodImplOptions.NoInlining)] public Transform GetChild(int index) => children[index];
        // True for the transform itself too, as in Unity.
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPos + localRot * Vector3.Scale(localScl, position);
            return parentT is null ? p : parentT.TransformPoint(p);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRot * Vector3.Scale(localScl, vector);
            return parentT is null ? v : parentT.TransformVector(v);
        }
        internal Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(localRot) * ((parentT is null ? position : parentT.InverseTransformPoint(position)) - localPos);
            return Divide(p, localScl);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetParent(Transform parent) => SetParent(parent, true);
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this)) { Host.Log?.Invoke("SetParent would make a loop: " + name); return; }
            bool was = Host.IsRunning(gameObject);
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            int scene = gameObject.scene.handle;
            Detach();
            if (parent is not null) Attach(parent);
            else gameObject.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                localScl = parent is null ? s : Divide(s, parent.lossyScale);
            }
            Host.Changed(gameObject, was);
        }
        internal void Attach(Transform parent) { parentT = parent; parent.children.Add(this); }
        internal void Detach() { parentT?.children.Remove(this); parentT = null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public int GetSiblingIndex() =>
            parentT is null ? Host.Roots(gameObject.scene.handle).IndexOf(gameObject) : parentT.children.IndexOf(this);
        // A direct child by name, or a path of names separated by '/'.
        [MethodImpl(MethodImplOptions.NoInlining)] public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return t;
        }
        static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        // The world axis-aligned box around a local box.
        internal Bounds WorldBounds(Vector3 center, Vector3 extents)
        {
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = TransformPoint(center + Vector3.Scale(extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1)));
                min = new Vector3(Math.Min(min.x, c.x), Math.Min(min.y, c.y), Math.Min(min.z, c.z));
                max = new Vector3(Math.Max(max.x, c.x), Math.Max(max.y, c.y), Math.Max(max.z, c.z));
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }
    public partial class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; }
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { materials = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1]; materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])(value ?? new Material[0]).Clone(); }
        // The world box of the mesh of the MeshFilter beside it.
        public Bounds bounds => GetComponent<MeshFilter>()?.sharedMesh is Mesh m && m
            ? transform.WorldBounds(m.bounds.center, m.bounds.extents) : new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Always false here, as nothing is batched; in Unity it is true for renderers combined by
        /// static batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;
    }
    public partial class MeshRenderer : Renderer
    {
    }
    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Empty, as this stub stores no trail points; in Unity it removes the trail's current
        /// points.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void Clear() { }
    }
    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only a BoxCollider gets a real box here; a MeshCollider or CapsuleCollider gives an
        /// empty box at its position, where Unity gives the world box around its shape.
        /// </summary>
        public Bounds bounds => this is BoxCollider box
            ? transform.WorldBounds(box.center, box.size * 0.5f) : new Bounds(transform.position, Vector3.zero);
    }
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }
    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }
    public partial class Light : Behaviour
    {
    }
    public partial class Canvas : Behaviour
    {
    }
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
    // IMGUI: text is measured with a plain width per character; nothing is drawn, the items are
    // recorded in Host.Drawn.
    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap; alignment = other.alignment; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = new GUIStyleState(other.normal); hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active); focused = new GUIStyleState(other.focused);
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        float Size => fontSize > 0 ? fontSize : 13;
        [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * Size * 0.5f + padding.left + padding.right,
                lines.Length * Size * 1.2f + padding.top + padding.bottom);
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)((width - padding.left - padding.right) / (Size * 0.5f)));
            int lines = 0;
            foreach (string line in (content.text ?? "").Split('\n'))
            {
                int used = 0;
                lines++;
                if (wordWrap)
                    foreach (string word in line.Split(' '))
                    {
                        if (used > 0 && used + 1 + word.Length > perLine) { lines++; used = 0; }
                        used += (used > 0 ? 1 : 0) + word.Length;
                        while (used > perLine) { lines++; used -= perLine; }
                    }
            }
            return lines * Size * 1.2f + padding.top + padding.bottom;
        }
    }
    public partial class GUIStyleState
    {
        public GUIStyleState() { }
        internal GUIStyleState(GUIStyleState other) { textColor = other.textColor; background = other.background; }
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }
    public enum TextAnchor { UpperCenter, MiddleCenter }
    public enum TextClipping { Clip }
    public partial class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
        public static GUIContent none { get; } = new GUIContent("");
    }
    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
    public partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
    }
    public partial class Font : Object
    {
    }
    public partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin { name = "GameSkin" };
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Label(Rect position, string text, GUIStyle style) => Host.Drawn.Add(("label", text, position));
        // True once, on the frame after the player clicked this button's text (Host.Click).
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool Button(Rect position, string text, GUIStyle style)
        {
            Host.Drawn.Add(("button", text, position));
            if (!enabled || Host.click != text) return false;
            Host.click = null;
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Box(Rect position, GUIContent content, GUIStyle style) => Host.Drawn.Add(("box", content.text, position));
        /// <summary>
        /// Empty here, while in Unity it names the next control so that it can be given keyboard
        /// focus.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetNextControlName(string name) { }
    }
    public partial class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        /// <summary>
        /// Every GL call has an empty body here and nothing is drawn, whereas in Unity these calls
        /// issue immediate-mode geometry and set matrices on the current render target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Begin(int mode) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void End() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Color(Color c) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void PushMatrix() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void PopMatrix() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void TexCoord2(float x, float y) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Vertex3(float x, float y, float z) { }
    }
    // The host's own clock: each frame is Host.Step game and real seconds, without sleeping.
    public partial class Time
    {
        public static float deltaTime => Host.Frames == 0 ? 0f : Host.Step * timeScale;
        public static float unscaledDeltaTime => Host.Frames == 0 ? 0f : Host.Step;
        public static float time => (float)Host.GameTime;
        public static float unscaledTime => (float)Host.RealTime;
        public static float realtimeSinceStartup => (float)Host.RealTime;
        public static int frameCount => Host.Frames;
        /// <summary>
        /// Any value is stored here, negative ones included, while Unity rejects values outside 0
        /// to 100 with an error.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }
    public partial class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        // OnApplicationQuit on all behaviours, then OnDestroy; at the end of the frame when called in one.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Quit() => Host.Quit();
    }
    public partial class QualitySettings : Object
    {
        public static int vSyncCount { get; set; } = 1;
    }
    public partial class Input
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key) => Host.Down.Contains(key);
    }
    public enum KeyCode { F6 }
    public static class Debug
    {
        /// <summary>
        /// Messages go only to Host.Log and are dropped while it is null, where Unity writes them
        /// to its console and log; a null message reaches Host.Log as null, while Unity prints it
        /// as Null.
        /// </summary>
        public static void Log(object message) => Host.Log?.Invoke(message?.ToString());
        public static void LogWarning(object message) => Host.Log?.Invoke("Warning: " + message);
        public static void LogError(object message) => Host.Log?.Invoke("Error: " + message);
    }
    public partial class Resources
    {
        // Every live object, assets and prefabs included.
        [MethodImpl(MethodImplOptions.NoInlining)] public static T[] FindObjectsOfTypeAll<T>() where T : Object => Host.Live.Values.OfType<T>().ToArray();
    }
    public partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Width and height change at once and the fullscreen flag is ignored here; in Unity the
        /// new resolution takes effect only after the current frame has finished.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }
    public partial class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        internal int frame;
        internal double waitGame, waitReal;
        internal Coroutine waitFor;
        internal Coroutine() { }
    }
    public partial class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public partial class WaitForSecondsRealtime
    {
        internal readonly float time;
        public WaitForSecondsRealtime(float time) { this.time = time; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public partial class SerializeField : Attribute
    {
    }
    // Unity's JSON: the serialized fields (public or [SerializeField]); Object references as {"instanceID":n};
    // null strings, lists and serializable objects written as "", [] and an object with default values.
    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions options = new()
            { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        [MethodImpl(MethodImplOptions.NoInlining)] public static string ToJson(object obj) => obj == null ? "" : Write(obj, obj.GetType(), 0).ToJsonString(options);
        [MethodImpl(MethodImplOptions.NoInlining)] public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        [MethodImpl(MethodImplOptions.NoInlining)] public static object FromJson(string json, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            return string.IsNullOrEmpty(json) ? null : Read(JsonNode.Parse(json), type);
        }
        static JsonNode Write(object v, Type t, int depth)
        {
            if (depth > 0 && typeof(Object).IsAssignableFrom(t)) return new JsonObject { ["instanceID"] = v is Object o && o ? o.id : 0 };
            if (t == typeof(string)) return JsonValue.Create((string)v ?? "");
            if (t.IsEnum) return JsonValue.Create(Convert.ToInt64(v));
            if (t.IsPrimitive) return JsonSerializer.SerializeToNode(v, t, options);
            if (depth > 10) return null;
            if (Host.Element(t) is Type e) return new JsonArray(((IEnumerable)v ?? Array.Empty<object>()).Cast<object>().Select(x => Write(x, e, depth + 1)).ToArray());
            v ??= Host.Empty(t, depth);
            var json = new JsonObject();
            foreach (FieldInfo f in Host.Fields(t)) json[f.Name] = Write(f.GetValue(v), f.FieldType, depth + 1);
            return json;
        }
        static object Read(JsonNode node, Type t)
        {
            if (node == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (typeof(Object).IsAssignableFrom(t))
                return Host.Live.TryGetValue((int?)node["instanceID"] ?? 0, out Object o) && t.IsInstanceOfType(o) ? o : null;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return node.Deserialize(t, options);
            if (Host.Element(t) is Type e)
            {
                object[] items = node.AsArray().Select(x => Read(x, e)).ToArray();
                var list = t.IsArray ? Array.CreateInstance(e, items.Length) : (IList)Host.New(t);
                for (int i = 0; i < items.Length; i++) if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                return list;
            }
            object value = Host.New(t);
            JsonObject fields = node.AsObject();
            foreach (FieldInfo f in Host.Fields(t))
                if (fields.TryGetPropertyValue(f.Name, out JsonNode field)) f.SetValue(value, Read(field, f.FieldType));
            return value;
        }
    }
    public partial class Graphics
    {
        /// <summary>
        /// Empty here, so dest keeps its contents, while Unity copies source into dest with the
        /// given scale and offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }
    public partial class ScreenCapture
    {
        // No renderer: a valid blank (black) PNG of the screen size.
        [MethodImpl(MethodImplOptions.NoInlining)] public static void CaptureScreenshot(string filename)
        {
            // The file is written before this call returns, while Unity takes the shot only after
            // the current frame has finished rendering, so there the file appears later.
            string path = System.IO.Path.GetFullPath(filename);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            int w = Screen.width, h = Screen.height;
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true)) z.Write(new byte[(w * 3 + 1) * h]);
            using FileStream file = File.Create(path);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(file, "IHDR", [.. BigEndian(w), .. BigEndian(h), 8, 2, 0, 0, 0]);
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", []);
        }
        static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian(data.Length));
            s.Write(body);
            s.Write(BigEndian((int)~crc));
        }
    }
    public partial class Physics
    {
        /// <summary>
        /// Empty here; Unity pushes pending Transform changes into the physics scene, while
        /// ComputePenetration below reads the poses from its arguments and the scale from
        /// lossyScale directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void SyncTransforms() { }
        // Box against box (BoxColliders at the given poses): separating-axis test, the smallest overlap
        // and the direction that moves A out of B.
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            // Any pair that is not two BoxColliders returns false with zero outputs here, while
            // Unity also computes penetration for other collider shapes.
            if (colliderA is not BoxCollider a || colliderB is not BoxCollider b) return false;
            (Vector3 center, Vector3[] axes, Vector3 half) Box(BoxCollider box, Vector3 position, Quaternion rotation)
            {
                Vector3 scale = box.transform.lossyScale, size = Vector3.Scale(box.size, scale);
                return (position + rotation * Vector3.Scale(box.center, scale),
                    new[] { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward },
                    new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f);
            }
            var boxA = Box(a, positionA, rotationA);
            var boxB = Box(b, positionB, rotationB);
            float Reach((Vector3 center, Vector3[] axes, Vector3 half) box, Vector3 axis) =>
                box.half.x * Math.Abs(Vector3.Dot(box.axes[0], axis)) + box.half.y * Math.Abs(Vector3.Dot(box.axes[1], axis))
                + box.half.z * Math.Abs(Vector3.Dot(box.axes[2], axis));
            Vector3 between = boxA.center - boxB.center;
            var axes = boxA.axes.Concat(boxB.axes).Concat(boxA.axes.SelectMany(x => boxB.axes.Select(y => Vector3.Cross(x, y))));
            float best = float.MaxValue;
            foreach (Vector3 raw in axes)
            {
                if (raw.sqrMagnitude < 1e-8f) continue;
                Vector3 axis = raw.normalized;
                float along = Vector3.Dot(between, axis), overlap = Reach(boxA, axis) + Reach(boxB, axis) - Math.Abs(along);
                if (overlap <= 0f) return false;
                if (overlap < best) { best = overlap; direction = along < 0f ? axis * -1f : axis; }
            }
            distance = best;
            return true;
        }
    }
}
