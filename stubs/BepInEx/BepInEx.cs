// Stand-in for the host: the BepInEx mod loader: the plug-in base class and attributes, log sources
// (lines printed as "[Info   :Name] message"), and the chain loader that finds plug-ins in an
// assembly, checks their hard dependencies and starts them on a manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>A plug-in: a MonoBehaviour with its own log source named after the plug-in.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; internal set; }

        /// <summary>
        /// In BepInEx the plug-in also gets a Config file here; this stub creates only the log
        /// source and the PluginInfo.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata != null ? metadata.Name : GetType().Name);
            Info = new PluginInfo
            {
                Metadata = metadata,
                Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToArray(),
                Location = GetType().Assembly.Location,
                Instance = this,
            };
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            Logger.Write(level, SourceName, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    /// <summary>The log: every source's lines go to the console (and to <see cref="Lines"/>).</summary>
    public static partial class Logger
    {
        private static readonly List<string> lines = new List<string>();
        public static IReadOnlyList<string> Lines => lines;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>
        /// Lines go straight to the console and to Lines here. In BepInEx, a source's lines are
        /// raised as log events that the registered listeners, such as the console and the disk
        /// log, write out.
        /// </summary>
        internal static void Write(LogLevel level, string source, string text)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + text;
            lines.Add(line);
            if (level == LogLevel.Error || level == LogLevel.Fatal) System.Console.Error.WriteLine(line);
            else System.Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Stand-in for the loader's start-up: finds plug-in classes, checks dependencies, starts them.</summary>
    public static partial class Chainloader
    {
        private static readonly Dictionary<string, PluginInfo> pluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Marks a plug-in GUID as present without a class (libraries such as R2API).</summary>
        public static void RegisterLoaded(string guid, string name, string version)
        {
            if (!pluginInfos.ContainsKey(guid))
                pluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };
        }

        /// <summary>Loads every BaseUnityPlugin in the assembly; returns the started plug-ins.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            R2API.R2API.EnsureRegistered();
            var candidates = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var started = new List<BaseUnityPlugin>();
            foreach (var type in candidates)
            {
                var plugin = LoadPlugin(type);
                if (plugin) started.Add(plugin);
            }
            return started;
        }

        /// <summary>Starts one plug-in class: its hard dependencies must already be loaded.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            R2API.R2API.EnsureRegistered();
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                           ?? throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            foreach (var dependency in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                if (pluginInfos.ContainsKey(dependency.DependencyGUID)) continue;
                log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it has missing dependencies: " + dependency.DependencyGUID);
                return null;
            }
            if (pluginInfos.TryGetValue(metadata.GUID, out var existing) && existing.Instance)
                return existing.Instance;
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            pluginInfos[metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}
