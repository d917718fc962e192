// Stand-in for the Unity engine's player loop and object lifetime (not Unity API): the Host the stand-in game
// drives frame by frame, plus the scene list, message dispatch, coroutines, Destroy and Unity's serialization
// rules used by Instantiate and JsonUtility. A plain stand-in, not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Host
    {
        /// <summary>
        /// Every frame advances time by this fixed step, 1/30 of a second. Unity instead measures
        /// how long each frame really took.
        /// </summary>
        internal const float Step = 1f / 30f;
        internal static bool Quitting { get; private set; }
        internal static readonly Dictionary<string, Action> Scenes = new();
        internal static readonly List<(string Kind, string Text, Rect Position)> Drawn = new();
        internal static Action<string> Log = Console.WriteLine;
        internal static bool ClickPending => click != null;
        internal static void Click(string text) => click = text;
        internal static void Press(KeyCode key) => pressed.Add(key);

        internal static string click;
        static readonly HashSet<KeyCode> pressed = new();
        internal static readonly HashSet<KeyCode> Down = new();
        internal static double GameTime, RealTime;
        internal static int Frames;
        static bool inFrame, quitRequested;
        static string loading;

        // Every live Object by instance id, in creation order (FindObjectsOfType, Resources, JsonUtility ids).
        internal static readonly SortedDictionary<int, Object> Live = new();
        static int nextId;
        internal static int Register(Object o) { Live[++nextId] = o; return nextId; }

        internal sealed class SceneData { internal string Name; internal bool Loaded = true; }
        internal const int Persistent = 1;
        internal static int ActiveScene = 2, nextScene = 2;
        static readonly Dictionary<int, SceneData> scenes = new()
            { [Persistent] = new SceneData { Name = "DontDestroyOnLoad" }, [2] = new SceneData { Name = "Startup" } };
        internal static SceneData SceneOf(int handle) => scenes.GetValueOrDefault(handle);
        internal static List<GameObject> Roots(int handle) =>
            Live.Values.OfType<GameObject>().Where(g => g.transform.parent is null && g.sceneHandle == handle).ToList();

        // A prefab asset root: in no scene, so no messages run on it; Instantiate makes live copies.
        internal static GameObject Asset(string name) => new GameObject(name) { sceneHandle = 0 };
        internal static void Load(string name) => loading = name;

        internal static void Frame()
        {
            if (Quitting) return;
            inFrame = true;
            Frames++;
            GameTime += Step * Time.timeScale;
            // Real time is counted from frames, not read from a clock. After 30 frames it is 1.0
            // however long they took, while Unity's real time follows the wall clock.
            RealTime = Frames * (double)Step;
            Down.Clear(); Down.UnionWith(pressed); pressed.Clear();
            if (loading != null) { string name = loading; loading = null; LoadNow(name); }
            for (int i = 0; i < starting.Count; i++)
            {
                MonoBehaviour b = starting[i];
                if (b.destroyed || !b.on) continue;
                b.started = true;
                Send(b, "Start");
            }
            starting.RemoveAll(b => b.destroyed || b.started);
            Broadcast("Update");
            foreach (Coroutine c in routines.ToArray())
                if (!c.done && c.frame != Frames && c.waitGame <= GameTime && c.waitReal <= RealTime && (c.waitFor == null || c.waitFor.done))
                    Resume(c);
            routines.RemoveAll(c => c.done);
            Broadcast("LateUpdate");
            Drawn.Clear();
            // OnGUI is sent once per frame here and carries no event. Unity calls it at least
            // twice a frame, for layout and repaint, and once more for each input event.
            Broadcast("OnGUI");
            for (int i = 0; i < destroying.Count; i++) DestroyNow(destroying[i]);
            destroying.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            inFrame = false;
            if (quitRequested) Quit();
        }

        static void LoadNow(string name)
        {
            foreach (GameObject root in Roots(ActiveScene)) DestroyNow(root);
            scenes[ActiveScene].Loaded = false;
            scenes[ActiveScene = ++nextScene] = new SceneData { Name = name };
            if (!Scenes.TryGetValue(name, out Action build)) Log?.Invoke("Scene '" + name + "' couldn't be loaded: no builder.");
            else try { build(); } catch (Exception e) { Report("building scene " + name, e); }
            SceneManager.RaiseLoaded(new Scene(ActiveScene));
        }

        internal static void Quit()
        {
            if (inFrame) { quitRequested = true; return; }
            if (Quitting) return;
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (!b.destroyed && b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
            foreach (int handle in scenes.Keys.ToList())
                foreach (GameObject root in Roots(handle)) DestroyNow(root);
            Quitting = true;
        }

        internal static void Report(string where, Exception e) => Log?.Invoke("Exception in " + where + ": " + e);

        // Messages are found by name on the class chain (any visibility) and invoked through
        // MethodInfo, so Harmony patches on them fire.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static void Send(MonoBehaviour b, string name)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, name), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[(type, name)] = m;
            }
            if (m == null) return;
            try { if (m.Invoke(b, null) is IEnumerator routine) b.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Report(type.Name + "." + name, e.InnerException); }
        }

        static void Broadcast(string name)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.started && b.on && !b.destroyed) Send(b, name);
        }

        // Awake once and OnEnable when the behaviour is enabled on an active object in a loaded scene.
        static readonly List<MonoBehaviour> behaviours = new(), starting = new();
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour b || b.destroyed || !b.gameObject.activeInHierarchy || !b.gameObject.scene.isLoaded) return;
            if (!b.awake)
            {
                b.awake = true;
                behaviours.Add(b);
                starting.Add(b);
                Send(b, "Awake");
            }
            if (b.enabledState && !b.on && !b.destroyed && b.gameObject.activeInHierarchy) { b.on = true; Send(b, "OnEnable"); }
        }

        internal static void Disable(MonoBehaviour b)
        {
            if (!b.on) return;
            b.on = false;
            Send(b, "OnDisable");
        }

        internal static bool IsRunning(GameObject go) => go.activeInHierarchy && go.scene.isLoaded;

        // Call around a change of activity, parent or scene: sends the messages for the difference.
        internal static void Changed(GameObject go, bool wasRunning)
        {
            bool now = IsRunning(go);
            if (now && !wasRunning) Activate(go);
            else if (!now && wasRunning) Deactivate(go);
        }

        static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.selfActive && IsRunning(child.gameObject)) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour b) { StopAll(b); Disable(b); }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.selfActive) Deactivate(child.gameObject);
        }

        static readonly List<Object> destroying = new();
        internal static void Destroy(Object o) { if (o) destroying.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    if (IsRunning(go)) Deactivate(go);
                    SendDestroy(go);
                    Forget(go);
                    go.transform.Detach();
                    break;
                case Transform:
                    Log?.Invoke("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour b)
                    {
                        StopAll(b);
                        Disable(b);
                        if (b.awake) Send(b, "OnDestroy");
                    }
                    c.gameObject.components.Remove(c);
                    Forget(c);
                    break;
                default:
                    Forget(o);
                    break;
            }
        }

        static void SendDestroy(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour { awake: true, destroyed: false } b) Send(b, "OnDestroy");
            foreach (Transform child in go.transform.children.ToArray()) SendDestroy(child.gameObject);
        }

        static void Forget(Object o)
        {
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Forget(child.gameObject);
                foreach (Component c in go.components) Forget(c);
            }
            if (o is MonoBehaviour b) StopAll(b);
            o.destroyed = true;
            Live.Remove(o.id);
        }

        // Coroutines: a stack of enumerators; a nested IEnumerator runs on top of its caller.
        static readonly List<Coroutine> routines = new();
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Log?.Invoke("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Resume(c);
            return c;
        }

        static void Resume(Coroutine c)
        {
            c.frame = Frames;
            c.waitGame = c.waitReal = 0;
            c.waitFor = null;
            while (true)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { c.stack.Pop(); Report("coroutine of " + c.owner.GetType().Name, e); Stop(c); return; }
                if (!moved)
                {
                    c.stack.Pop();
                    (top as IDisposable)?.Dispose();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.waitGame = GameTime + w.seconds; return;
                    case WaitForSecondsRealtime w: c.waitReal = RealTime + w.time; return;
                    case Coroutine other: c.waitFor = other; return;
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    // Any other yielded value, null included, resumes on the next frame's pass
                    // after Update. Unity resumes a WaitForEndOfFrame at the end of the same frame
                    // and a WaitForFixedUpdate after the physics step.
                    default: return;
                }
            }
        }

        // Stopping disposes the waiting enumerators, so their finally blocks run.
        static void Stop(Coroutine c)
        {
            c.done = true;
            while (c.stack.Count > 0)
                try { (c.stack.Pop() as IDisposable)?.Dispose(); }
                catch (Exception e) { Report("coroutine of " + c.owner.GetType().Name, e); }
        }

        static void StopAll(MonoBehaviour b)
        {
            foreach (Coroutine c in routines.ToArray())
                if (!c.done && ReferenceEquals(c.owner, b)) Stop(c);
        }

        // Unity's serialization rules: a field is serialized when public or [SerializeField], not static,
        // readonly or [NonSerialized], of a serializable type; base-class fields first.
        internal static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            object o = RuntimeHelpers.GetUninitializedObject(t);
            if (o is Object u) u.id = Register(u);
            return o;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static Type Element(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        internal static bool Serializable(Type t, bool element = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || IsList(t)) return !element && (!t.IsArray || t.GetArrayRank() == 1) && Serializable(Element(t), true);
            // Every value type in the UnityEngine namespace counts as serializable here. Unity
            // serializes only a set of its built-in structs, such as vectors, colors, rectangles
            // and bounds.
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return typeof(UnityEventBase).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsInterface
                && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsValueType && t.Namespace == "UnityEngine";

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new(), engineCache = new();
        internal static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var chain = new Stack<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Push(t);
            return fieldCache[type] = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                .ToArray();
        }

        // Engine components and assets keep their state in plain fields (often property backing fields);
        // all of them are copied, as Unity copies the native state.
        static FieldInfo[] EngineFields(Type type)
        {
            if (engineCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return engineCache[type] = list.ToArray();
        }

        static bool Engine(Object o) => o is not MonoBehaviour && o is not ScriptableObject && o.GetType().Assembly == typeof(Object).Assembly
            && (o.GetType().Namespace ?? "").StartsWith("UnityEngine");

        // The value a serialized field holds when it was null: "" for strings, empty lists and arrays,
        // a fresh instance of serializable classes (to a limited depth, as Unity does).
        internal static object Empty(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (typeof(Object).IsAssignableFrom(t) || depth > 7) return null;
            object o = New(t);
            if (!IsList(t)) FillNulls(o, depth + 1);
            return o;
        }

        internal static void FillNulls(object o, int depth = 0)
        {
            foreach (FieldInfo f in Fields(o.GetType()))
                if (f.GetValue(o) == null && !f.FieldType.IsValueType) f.SetValue(o, Empty(f.FieldType, depth));
        }

        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            bool engine = source is Object u && Engine(u);
            foreach (FieldInfo f in engine ? EngineFields(source.GetType()) : Fields(source.GetType()))
                f.SetValue(target, Copy(f.GetValue(source), f.FieldType, map, depth, engine));
            if (source is Behaviour b) ((Behaviour)target).enabledState = b.enabledState;
        }

        static object Copy(object v, Type type, Dictionary<Object, Object> map, int depth, bool engine)
        {
            if (v == null) return engine || type.IsValueType ? null : Empty(type, depth);
            if (v is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            Type t = v.GetType();
            if (Plain(t) || !Serializable(t)) return v;
            if (Element(t) is Type e)
            {
                var items = ((IList)v).Cast<object>().Select(x => Copy(x, e, map, depth + 1, false)).ToList();
                if (t.IsArray) { Array a = Array.CreateInstance(e, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)New(t);
                foreach (object x in items) list.Add(x);
                return list;
            }
            if (depth > 7) return null;
            object clone = New(t);
            CopyFields(v, clone, map, depth + 1);
            return clone;
        }

        // Object.Instantiate: the whole hierarchy with its components, serialized fields copied and
        // references inside the copy pointed at the copies; Awake/OnEnable run once all is copied.
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original is Component oc ? oc.gameObject : (GameObject)original;
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
                if (pair.Key is Component and not Transform) CopyFields(pair.Key, pair.Value, map);
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if (parent != null) t.Attach(parent);
            else
            {
                t.localPos = source.transform.position;
                t.localRot = source.transform.rotation;
            }
            if (position != null) t.position = position.Value;
            if (rotation != null) t.rotation = rotation.Value;
            if (IsRunning(root)) Activate(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, selfActive = source.selfActive };
            Transform s = source.transform, t = go.transform;
            t.localPos = s.localPos; t.localRot = s.localRot; t.localScl = s.localScl;
            map[source] = go;
            map[s] = t;
            foreach (Component c in source.components)
                if (c is not Transform)
                {
                    var copy = (Component)New(c.GetType());
                    go.Attach(copy);
                    map[c] = copy;
                }
            foreach (Transform child in s.children) CloneTree(child.gameObject, map).transform.Attach(t);
            return go;
        }
    }
}
