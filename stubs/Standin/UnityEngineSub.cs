// Stand-in for the Unity engine's sub-namespaces: UnityEngine.Events (UnityEvent with runtime and persistent
// calls), .EventSystems, .UI, .Rendering and .SceneManagement (one loaded scene at a time, plus the
// DontDestroyOnLoad scene). A plain stand-in, not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    // Persistent calls (target object + method name, as set up in the editor) are serialized, so
    // Instantiate copies them with their targets remapped; runtime listeners are not.
    [Serializable]
    public abstract partial class UnityEventBase
    {
        /// <summary>
        /// A persistent call keeps only its target and method name, so a one-parameter method gets
        /// Invoke's argument; in Unity a persistent call also holds an argument mode and a fixed
        /// argument set in the editor, which it passes instead.
        /// </summary>
        [Serializable]
        internal sealed class PersistentCall
        {
            [SerializeField] internal Object target;
            [SerializeField] internal string method;
        }
        // What PrepareInvoke returns: one entry per call, holding the delegate it will run.
        internal sealed class InvokableCall
        {
            internal Delegate callback;
        }
        [SerializeField] List<PersistentCall> persistentCalls = new();
        [NonSerialized] internal readonly List<Delegate> listeners = new();

        // For the game stand-ins: a call set up "in the editor", found by GetPersistent... and run by Invoke.
        internal void AddPersistentListener(Object target, string methodName) =>
            persistentCalls.Add(new PersistentCall { target = target, method = methodName });

        [MethodImpl(MethodImplOptions.NoInlining)] public int GetPersistentEventCount() => persistentCalls.Count;
        [MethodImpl(MethodImplOptions.NoInlining)] public Object GetPersistentTarget(int index) => persistentCalls[index].target;
        [MethodImpl(MethodImplOptions.NoInlining)] public string GetPersistentMethodName(int index) => persistentCalls[index].method;
        [MethodImpl(MethodImplOptions.NoInlining)] public IList PrepareInvoke()
        {
            var calls = new List<InvokableCall>();
            foreach (PersistentCall call in persistentCalls)
            {
                if (!call.target) continue;
                MethodInfo method = call.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == call.method && m.ReturnType == typeof(void) && m.GetParameters().Length <= 1);
                if (method == null) continue;
                Type[] parameters = method.GetParameters().Select(p => p.ParameterType).ToArray();
                Type type = parameters.Length == 0 ? typeof(UnityAction) : typeof(UnityAction<>).MakeGenericType(parameters);
                calls.Add(new InvokableCall { callback = Delegate.CreateDelegate(type, call.target, method) });
            }
            calls.AddRange(listeners.Select(l => new InvokableCall { callback = l }));
            return calls;
        }
        internal void Run(object[] args)
        {
            foreach (InvokableCall call in PrepareInvoke())
                switch (call.callback)
                {
                    case UnityAction action: action(); break;
                    default:
                        try { call.callback.DynamicInvoke(args); }
                        catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
                        break;
                }
        }
    }
    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddListener(UnityAction call) => listeners.Add(call);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveListener(UnityAction call) => listeners.Remove(call);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Invoke() => Run(Array.Empty<object>());
    }
    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        [MethodImpl(MethodImplOptions.NoInlining)] public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        [MethodImpl(MethodImplOptions.NoInlining)] public void Invoke(T0 arg0) => Run(new object[] { arg0 });
    }
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }
}
namespace UnityEngine.UI
{
    public partial class GridLayoutGroup : EventSystems.UIBehaviour
    {
    }
}
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only these two members exist, numbered from 0. In Unity, SrcAlpha is 5 and OneMinusSrcAlpha
    /// is 10, so int casts of them differ.
    /// </summary>
    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off }
    /// <summary>
    /// UInt32 is 0 here and is the only member. Unity also has UInt16 and gives UInt32 the value 1.
    /// </summary>
    public enum IndexFormat { UInt32 }
}
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => Host.SceneOf(handle)?.Name;
        public bool isLoaded => Host.SceneOf(handle)?.Loaded == true;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool IsValid() => isLoaded;
        [MethodImpl(MethodImplOptions.NoInlining)] public GameObject[] GetRootGameObjects() => Host.Roots(handle).ToArray();
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.handle == rhs.handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.handle != rhs.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }
    /// <summary>
    /// Single is the only mode. Unity also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single }
    public partial class SceneManager
    {
        public static int sceneCount => 1;
        [MethodImpl(MethodImplOptions.NoInlining)] public static Scene GetActiveScene() => new Scene(Host.ActiveScene);
        [MethodImpl(MethodImplOptions.NoInlining)] public static Scene GetSceneAt(int index) =>
            index == 0 ? GetActiveScene() : throw new ArgumentException("Invalid scene index " + index);
        [MethodImpl(MethodImplOptions.NoInlining)] public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent is not null) { Host.Log?.Invoke("MoveGameObjectToScene: only a root GameObject can be moved: " + go.name); return; }
            bool was = Host.IsRunning(go);
            go.sceneHandle = scene.handle;
            Host.Changed(go, was);
        }
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // Single mode: at the start of the next frame the old scene is unloaded and the builder runs.
        public static void LoadScene(string sceneName) => Host.Load(sceneName);
        internal static void RaiseLoaded(Scene scene)
        {
            foreach (UnityAction<Scene, LoadSceneMode> handler in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { handler(scene, LoadSceneMode.Single); }
                catch (Exception e) { Host.Report("sceneLoaded", e); }
        }
    }
}
