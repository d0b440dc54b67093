// Stand-in for BepInEx 5: the plugin base class, its attributes, the plugin registry and the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Where plugins' .cfg files are kept; the host may point it elsewhere before loading.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin fails with a NullReferenceException on the next line,
            // where BepInEx throws an InvalidOperationException that names the missing attribute.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// The host's part: loads the given plugin types as BepInEx does. A plugin comes after those it depends on,
        /// is skipped when a plugin it is incompatible with is loaded or a hard dependency is missing, and is
        /// registered before its Awake runs on the manager object.
        /// </summary>
        public static List<PluginInfo> LoadPlugins(params Type[] types)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<PluginInfo>();
            var pending = types.ToList();
            string Guid(Type type) => type.GetCustomAttribute<BepInPlugin>().GUID;
            while (pending.Count > 0)
            {
                Type type = pending.FirstOrDefault(t => !t.GetCustomAttributes<BepInDependency>().Any(d => pending.Any(p => p != t && Guid(p) == d.DependencyGUID))) ?? pending[0];
                pending.Remove(type);
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (type.GetCustomAttributes<BepInIncompatibility>().Any(i => PluginInfos.ContainsKey(i.IncompatibilityGUID))
                    || type.GetCustomAttributes<BepInDependency>().Any(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID)))
                {
                    Console.WriteLine($"[Error  :   BepInEx] Could not load [{metadata.Name} {metadata.Version}]: a dependency is missing or an incompatible plugin is loaded");
                    continue;
                }
                // A second plugin with a GUID already registered replaces the earlier entry here,
                // while BepInEx keeps only one plugin per GUID.
                var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info);
            }
            return loaded;
        }
    }
}
