// Stand-in for the BepInEx loader's plug-in side: BaseUnityPlugin (a MonoBehaviour with Logger, Config
// bound to Paths.ConfigPath/<GUID>.cfg and Info from its BepInPlugin attribute), the BepInPlugin and
// BepInDependency attributes, PluginInfo, Paths (roots set by the host) and Chainloader.PluginInfos
// (filled by the host; a plug-in constructed without an entry adds its own).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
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
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = Version.TryParse(MinimumDependencyVersion, out Version v) ? v : new Version(0, 0);
        }
    }

    /// <summary>An installed plug-in: its BepInPlugin attribute and, once created, its component.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>The loader's folders; the host sets BepInExRootPath (ConfigPath is its "config" folder unless set).</summary>
    public static class Paths
    {
        private static string config;
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get => config ?? Path.Combine(BepInExRootPath, "config"); set => config = value; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it is missing the BepInPlugin attribute");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Installed plug-ins by GUID, as the host loaded them.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
