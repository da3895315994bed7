// Stand-in for the BepInEx plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// logger, and a Chainloader that loads the plug-in types it is given as BepInEx does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private Logging.ManualLogSource logger;
        protected Logging.ManualLogSource Logger => logger ??= new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// This writes straight to standard output, unlike BepInEx, whose ManualLogSource passes
        /// each message as an event to the registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in entry, as at the game's start: loads the given plug-in types into one manager
        /// object that outlives scene loads, each after the plug-ins among them that it depends on,
        /// and returns their instances. Plug-ins loaded before are destroyed first.
        /// </summary>
        public static List<BaseUnityPlugin> Load(params Type[] plugins)
        {
            PluginInfos.Clear();
            if (ManagerObject) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var byGuid = plugins.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new List<BaseUnityPlugin>();
            var done = new HashSet<string>();
            void LoadOne(Type type)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (!done.Add(meta.GUID)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type first)) LoadOne(first);
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info.Instance);
            }
            foreach (Type type in plugins) LoadOne(type);
            return loaded;
        }
    }
}
