// Stand-in for the BepInEx plug-in surface (the open plug-in loader): BaseUnityPlugin, its
// attributes, PluginInfo, Paths and the Chainloader's table of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = Version;
        }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        { MinimumVersion = MinimumDependencyVersion; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; set; }
        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; settable, defaults to a temp BepInEx/config.</summary>
        public static string ConfigPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BepInEx", "config");
    }

    /// <summary>A plug-in component: metadata from [BepInPlugin], its own log source and config file.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var attrs = GetType().GetCustomAttributes(typeof(BepInPlugin), true);
            if (attrs.Length == 0) throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            var meta = (BepInPlugin)attrs[0];
            Info = new PluginInfo(meta, this) { Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
            Bootstrap.Chainloader.PluginInfos[meta.GUID] = Info;
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID. A plug-in adds itself when constructed.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Not in the real loader: registers a plug-in that has no component here.</summary>
        public static PluginInfo Register(string guid, string name, string version)
        {
            var info = new PluginInfo(new BepInPlugin(guid, name, version), null);
            PluginInfos[guid] = info;
            return info;
        }
        public static bool Unregister(string guid) { return PluginInfos.Remove(guid); }
    }
}
