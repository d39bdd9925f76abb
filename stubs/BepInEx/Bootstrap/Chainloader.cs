// Stand-in for BepInEx's Chainloader (the loader can't be had here): Start(assemblies) finds their
// BaseUnityPlugin classes, orders them by their dependencies, skips those missing a hard dependency
// (with BepInEx's log line) and adds each plug-in on its own GameObject (DontDestroyOnLoad), so its
// Awake runs. PluginInfos holds the loaded plug-ins by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Takes assemblies that are already loaded, whereas BepInEx finds plug-ins itself by
        /// scanning the DLL files in its plugins folder.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                PluginInfo info = PluginInfo.Of(type);
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || found.ContainsKey(info.Metadata.GUID))
                {
                    log.LogWarning($"Skipping [{info}] because a plugin with a similar GUID ([{info.Metadata.GUID}]) has been already loaded.");
                    continue;
                }
                found[info.Metadata.GUID] = info;
            }

            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (!seen.Add(info.Metadata.GUID)) return;
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    if (found.TryGetValue(dependency.DependencyGUID, out PluginInfo other)) Visit(other);
                }
                order.Add(info);
            }
            foreach (PluginInfo info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);

            var failed = new HashSet<string>();
            foreach (PluginInfo info in order)
            {
                string guid = info.Metadata.GUID;
                BepInDependency[] hard = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).ToArray();
                if (hard.Any(d => failed.Contains(d.DependencyGUID)))
                {
                    failed.Add(guid);
                    log.LogWarning($"Skipping [{info}] because it has a dependency that was not loaded. See previous errors for details.");
                    continue;
                }
                string[] missing = hard.Where(d => !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    failed.Add(guid);
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                // Each plug-in gets its own GameObject named after it, unlike BepInEx, which adds
                // every plug-in as a component of one shared manager GameObject.
                var holder = new GameObject(info.Metadata.Name);
                Object.DontDestroyOnLoad(holder);
                try
                {
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(info.type);
                }
                catch (Exception e)
                {
                    failed.Add(guid);
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{info}] : {e}");
                }
            }
        }
    }
}
