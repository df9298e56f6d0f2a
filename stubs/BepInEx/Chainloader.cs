// Stand-in for the BepInEx mod loader (BepInEx.Bootstrap namespace): written from the plug-in's calls; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        internal static string ConfigDirectory = Path.Combine("BepInEx", "config");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // host side
        public static void Initialize(string configDir)
        {
            // Only sets the config folder and forgets loaded plug-ins; BepInEx's Initialize takes
            // the game's executable path and sets up its own paths.
            ConfigDirectory = configDir;
            PluginInfos.Clear();
        }

        private sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Metadata;
            public BepInDependency[] Dependencies;
            public string Label => $"[{Metadata.Name} {Metadata.Version}]";
        }

        // host side
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            // Takes plug-in types from the given assemblies; BepInEx instead finds them by
            // scanning the DLL files in its plugins folder.
            var candidates = new List<Candidate>();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (type.IsAbstract || metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (PluginInfos.ContainsKey(metadata.GUID) || candidates.Any(c => c.Metadata.GUID == metadata.GUID))
                    {
                        Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plug-in with GUID {metadata.GUID} is already loaded");
                        continue;
                    }
                    candidates.Add(new Candidate { Type = type, Metadata = metadata, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() });
                }
            }

            var byGuid = candidates.ToDictionary(c => c.Metadata.GUID);
            var order = new List<Candidate>();
            var visiting = new HashSet<string>();
            var done = new HashSet<string>();
            void Visit(Candidate candidate)
            {
                string guid = candidate.Metadata.GUID;
                if (done.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency dependency in candidate.Dependencies)
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Candidate other)) Visit(other);
                }
                visiting.Remove(guid);
                done.Add(guid);
                order.Add(candidate);
            }
            foreach (Candidate candidate in candidates) Visit(candidate);

            foreach (Candidate candidate in order)
            {
                string[] missing = candidate.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load {candidate.Label} because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading {candidate.Label}");
                PluginInfos[candidate.Metadata.GUID] = new PluginInfo();
                try
                {
                    // Each plug-in gets its own GameObject here; BepInEx adds all plug-ins as
                    // components of one shared manager object.
                    var gameObject = new GameObject(candidate.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(gameObject);
                    gameObject.AddComponent(candidate.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(candidate.Metadata.GUID);
                    Log.LogError($"Error loading {candidate.Label}: {e}");
                }
            }
        }
    }
}
