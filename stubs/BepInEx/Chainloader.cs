// Stand-in for BepInEx.Bootstrap.Chainloader: sorts plug-ins by dependency and adds each to one manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Host-only (not BepInEx API): loads the given plug-in types in dependency order, as the chainloader does at game start.
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            var candidates = new Dictionary<string, PluginInfo>();
            foreach (Type type in pluginTypes)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || !type.IsDefined(typeof(BepInPlugin), false))
                {
                    Log.LogWarning($"Skipping over type [{type.FullName}] as no metadata attribute is specified");
                    continue;
                }
                var info = new PluginInfo(type);
                if (PluginInfos.ContainsKey(info.Metadata.GUID) || candidates.ContainsKey(info.Metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{info}] because a plugin with a similar GUID ({info.Metadata.GUID}) has been already loaded.");
                    continue;
                }
                candidates[info.Metadata.GUID] = info;
            }
            Log.LogInfo($"{candidates.Count} plugin{(candidates.Count == 1 ? "" : "s")} to load");

            var sorted = new List<PluginInfo>();
            var done = new HashSet<string>();
            var cyclic = new HashSet<string>();
            var path = new List<string>();
            void Visit(PluginInfo p)
            {
                string guid = p.Metadata.GUID;
                if (done.Contains(guid)) return;
                int at = path.IndexOf(guid);
                if (at >= 0)
                {
                    cyclic.UnionWith(path.Skip(at));
                    return;
                }
                path.Add(guid);
                foreach (BepInDependency dep in p.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (candidates.TryGetValue(dep.DependencyGUID, out PluginInfo d)) Visit(d);
                path.RemoveAt(path.Count - 1);
                done.Add(guid);
                sorted.Add(p);
            }
            foreach (PluginInfo p in candidates.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            foreach (PluginInfo p in sorted)
            {
                if (cyclic.Contains(p.Metadata.GUID))
                {
                    Log.LogError($"Skipping [{p}] because it has a cyclic dependency.");
                    continue;
                }
                // Only whether each hard dependency is loaded is checked; BepInEx also refuses a
                // plug-in whose hard dependency is older than its MinimumVersion, or that is
                // incompatible with a loaded plug-in, and this stub loads such plug-ins.
                string[] missing = p.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Load(p);
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static void Load(PluginInfo p)
        {
            Log.LogInfo($"Loading [{p}]");
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            PluginInfos[p.Metadata.GUID] = p;
            int seen = Engine.Exceptions.Count;
            Exception error = null;
            try
            {
                p.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(p.Type);
            }
            catch (Exception e)
            {
                error = e;
            }
            if (error is TargetInvocationException { InnerException: not null } wrapped) error = wrapped.InnerException;
            if (error == null && Engine.Exceptions.Count > seen) error = Engine.Exceptions[seen];
            if (error == null) return;
            PluginInfos.Remove(p.Metadata.GUID);
            Log.LogError($"Error loading [{p}] : {error.GetType().Name}: {error.Message}");
            if (p.Instance) UnityEngine.Object.DestroyImmediate(p.Instance);
            p.Instance = null;
        }
    }
}
