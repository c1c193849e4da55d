// Stand-in for the BepInEx chainloader: loads plug-in assemblies, finds their [BepInPlugin]
// classes, orders them by hard dependency, skips one whose dependency is absent, fills
// PluginInfos and adds each plug-in to a manager object. Also supplies HarmonyX's UnpatchSelf.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Driver: the object every loaded plug-in component is added to.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Driver: loads the plug-ins in these assemblies, in dependency order.</summary>
        public static List<BaseUnityPlugin> Load(IEnumerable<Assembly> assemblies)
        {
            // Plug-ins come only from the assemblies passed in; BepInEx itself scans its plugins
            // folder, and it also honours soft dependencies and incompatibility attributes, which
            // this stub has no notion of.
            var found = new List<(Type type, BepInPlugin meta, BepInDependency[] deps, string location)>();
            foreach (var assembly in assemblies)
                foreach (var type in assembly.GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract
                        && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found.Add((type, meta, type.GetCustomAttributes<BepInDependency>().ToArray(), assembly.Location));
            Log.LogInfo(found.Count + " plugins to load");

            if (ManagerObject == null)
                ManagerObject = new GameObject("BepInEx_Manager");
            var loaded = new List<BaseUnityPlugin>();
            var pending = found.OrderBy(p => p.meta.GUID, StringComparer.Ordinal).ToList();
            var known = new HashSet<string>(found.Select(p => p.meta.GUID));
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var plugin in pending.ToList())
                {
                    var missing = plugin.deps.FirstOrDefault(d => !known.Contains(d.DependencyGUID)
                        || (PluginInfos.TryGetValue(d.DependencyGUID, out var info) && info.Metadata.Version < d.MinimumVersion));
                    if (missing != null)
                    {
                        Log.LogError("Could not load [" + plugin.meta.Name + " " + plugin.meta.Version + "] because it has missing dependencies: "
                            + missing.DependencyGUID + " (v" + missing.MinimumVersion + " or newer)");
                        known.Remove(plugin.meta.GUID);
                        pending.Remove(plugin);
                        progress = true;
                        continue;
                    }
                    if (!plugin.deps.All(d => PluginInfos.ContainsKey(d.DependencyGUID)))
                        continue;
                    pending.Remove(plugin);
                    progress = true;
                    Log.LogInfo("Loading [" + plugin.meta.Name + " " + plugin.meta.Version + "]");
                    var instance = (BaseUnityPlugin)ManagerObject.AddComponent(plugin.type);
                    instance.Info.Location = plugin.location;
                    PluginInfos[plugin.meta.GUID] = instance.Info;
                    loaded.Add(instance);
                }
            }
            foreach (var plugin in pending)
                Log.LogError("Could not load [" + plugin.meta.Name + "]: its dependencies form a cycle");
            Log.LogInfo("Chainloader startup complete");
            return loaded;
        }

        /// <summary>Driver: destroys the manager object and forgets every plug-in.</summary>
        public static void Unload()
        {
            if (ManagerObject != null)
                UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony member that Lib.Harmony lacks.</summary>
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
