// Stand-in for BepInEx 5 (the plug-in loader): BaseUnityPlugin, BepInPlugin, Paths, a log source that
// writes to the console and to <game root>/BepInEx/LogOutput.log, and the loading of the plug-in DLLs from
// <game root>/BepInEx/plugins. A plain stand-in, not the real loader.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        // As in BepInEx, the log source is made in the constructor, so it exists when Awake runs.
        protected BaseUnityPlugin() =>
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static partial class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        internal static void SetRoot(string root)
        {
            GameRootPath = root;
            ConfigPath = Path.Combine(root, "BepInEx", "config");
            PluginPath = Path.Combine(root, "BepInEx", "plugins");
        }
    }

    /// <summary>What BepInEx does at game start: paths, log file, then every plug-in on its own object.</summary>
    internal static class Chainloader
    {
        internal static void Start(string root)
        {
            Paths.SetRoot(root);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            var file = new StreamWriter(Path.Combine(root, "BepInEx", "LogOutput.log"), false) { AutoFlush = true };
            ManualLogSource.Sink = line => { lock (file) { Console.WriteLine(line); file.WriteLine(line); } };
            var log = new ManualLogSource("BepInEx");
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogError($"Could not load {Path.GetFileName(dll)}: {e.Message}"); continue; }
                foreach (var type in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    var holder = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    try { holder.AddComponent(type); }
                    catch (Exception e) { log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}"); }
                }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        internal static Action<string> Sink = Console.WriteLine;
        readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Write("Info", data);

        public void LogError(object data) => Write("Error", data);

        // BepInEx's console and disk line: "[Info   :    Ixlaza] text".
        internal void Write(string level, object data) => Sink($"[{level,-7}:{source,10}] {data}");
    }
}
