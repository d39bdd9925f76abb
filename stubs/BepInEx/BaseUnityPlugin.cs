// Stand-in for BepInEx's plug-in types (the loader can't be had here): the plug-in attributes,
// PluginInfo, and BaseUnityPlugin with its Logger, Config and Info, as BepInEx 5 gives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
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
            this.GUID = GUID;
            this.Name = Name;
            // A version string that System.Version cannot parse throws here, unlike BepInEx 5,
            // which catches the error and leaves Version null.
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type type;

        internal static PluginInfo Of(Type type) => new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)),
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Location = type.Assembly.Location,
            type = type
        };

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            PluginInfo info = PluginInfo.Of(GetType());
            if (Chainloader.PluginInfos.TryGetValue(info.Metadata.GUID, out PluginInfo loaded) && loaded.type == info.type)
            {
                info = loaded;
            }
            else
            {
                info.Instance = this;
            }
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
            // The path is relative to the process's working directory, unlike BepInEx, which
            // builds it from its own config folder path.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.Metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}
