// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, and the chainloader that
// loads the plug-in assemblies of a folder, orders them by their dependencies, puts each plug-in on
// its own GameObject (Awake), then runs every Start.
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        internal Type Type;
        internal BepInDependency[] Dependencies;
    }

    /// <summary>
    /// ConfigPath can be set by any code here, whereas in BepInEx its setter is private and the
    /// loader fills it in at startup.
    /// </summary>
    public static class Paths
    {
        /// <summary>Where each plug-in's &lt;GUID&gt;.cfg lives.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin fails here with a NullReferenceException,
            // whereas BepInEx throws an InvalidOperationException that names the missing
            // attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        /// <summary>
        /// Loads every plug-in found in the assemblies of folder, each after the plug-ins it depends
        /// on, skipping one whose hard dependency is missing; then runs every Start.
        /// </summary>
        public static void Start(string folder)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(path).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (Type t in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    // Of two plug-ins with the same GUID, the first one found in ordinal file
                    // order is kept, whereas BepInEx keeps the one with the higher version and
                    // logs that the other is skipped.
                    if (meta == null || found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo
                    {
                        Metadata = meta, Location = path, Type = t,
                        Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray(),
                    };
                }
            }
            var done = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, done);
            Engine.RunStarts();
        }

        private static bool Load(string guid, Dictionary<string, PluginInfo> found, HashSet<string> done)
        {
            if (PluginInfos.ContainsKey(guid)) return true;
            if (!found.TryGetValue(guid, out var info) || !done.Add(guid)) return false;
            foreach (var dep in info.Dependencies)
                if (!Load(dep.DependencyGUID, found, done) && dep.Flags == BepInDependency.DependencyFlags.HardDependency)
                {
                    log.LogWarning($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {dep.DependencyGUID}");
                    return false;
                }
            log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            PluginInfos[guid] = info;
            var holder = new GameObject(info.Metadata.Name);
            info.Instance = (BaseUnityPlugin)holder.AddComponent(info.Type);
            return true;
        }
    }
}
