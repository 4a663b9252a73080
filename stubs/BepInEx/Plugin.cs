// Stand-in for BepInEx (BepInEx.dll): BaseUnityPlugin, the plug-in attributes, Paths, PluginInfo and the Chainloader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        { MinimumVersion = System.Version.TryParse(MinimumDependencyVersion, out var v) ? v : new Version(0, 0); }
        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
        public Version MinimumVersion { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Array.Empty<BepInIncompatibility>();
        public IEnumerable<BepInProcess> Processes { get; internal set; } = Array.Empty<BepInProcess>();
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";

        internal static PluginInfo For(Type type)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))
                ?? throw new ArgumentException(type.FullName + " has no [BepInPlugin] attribute");
            return new PluginInfo
            {
                Metadata = meta, Location = type.Assembly.Location,
                Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                Incompatibilities = type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToList(),
                Processes = type.GetCustomAttributes(typeof(BepInProcess), true).Cast<BepInProcess>().ToList(),
            };
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var fresh = PluginInfo.For(GetType());
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(fresh.Metadata.GUID, out var known) && known != null ? known : fresh;
            if (Info.Instance == null) Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    // The run folder: <current directory>/run, or the folder named by the environment variable IT_RUN_DIR.
    public static class Paths
    {
        public static string GameRootPath
        {
            get
            {
                string set = Environment.GetEnvironmentVariable("IT_RUN_DIR");
                return string.IsNullOrEmpty(set) ? Path.Combine(Environment.CurrentDirectory, "run") : Path.GetFullPath(set);
            }
        }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Loads a plug-in as BepInEx does: its info is listed, then the component is added to the manager object (Awake runs).
        public static BaseUnityPlugin Load(Type pluginType)
        {
            // BepInEx's chain loader skips a plug-in whose hard dependencies are missing or too
            // old, that clashes with a BepInIncompatibility of a loaded plug-in, or whose
            // BepInProcess list leaves out the running game; this stub gathers those attributes
            // but never checks them, so the plug-in is always added.
            var info = PluginInfo.For(pluginType);
            BepInEx.Logging.Logger.ListenToUnity();
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Loading a second type with the same GUID replaces the listed info and adds another
            // component to the manager object, where BepInEx loads only one plug-in for each GUID.
            PluginInfos[info.Metadata.GUID] = info;
            try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType); }
            catch { PluginInfos.Remove(info.Metadata.GUID); throw; }
            return info.Instance;
        }
    }
}
