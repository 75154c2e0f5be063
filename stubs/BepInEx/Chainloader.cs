// Stand-in for BepInEx 5's Chainloader: loads BepInEx/plugins/**.dll and starts each [BepInPlugin] class on a GameObject.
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
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static bool initialized;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Called by the game's exe when doorstop_config.ini says enabled (the real one is started by Doorstop).
        public static void Initialize(string gameExePath)
        {
            if (initialized) return;
            initialized = true;
            Paths.SetPaths(gameExePath);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            ManualLogSource.OpenDisk(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            log.LogMessage($"BepInEx {typeof(Chainloader).Assembly.GetName().Version} - {Path.GetFileNameWithoutExtension(gameExePath)}");
            log.LogMessage("Chainloader ready");
        }

        public static void Start()
        {
            var found = new List<(Type type, BepInPlugin meta, string file)>();
            var files = Directory.Exists(Paths.PluginPath) ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories) : new string[0];
            // Plugins load in ordinal path order, then in each assembly's type order; BepInEx 5
            // instead sorts them by their BepInDependency attributes, while this stub checks no
            // dependency, process or incompatibility attribute.
            foreach (var file in files.Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    foreach (var type in Types(Assembly.LoadFile(file)))
                        if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                            found.Add((type, meta, file));
                }
                catch (Exception e) { log.LogWarning($"Skipping loading {file} because it is not a plugin assembly: {e.Message}"); }
            }
            log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            foreach (var (type, meta, file) in found)
            {
                var info = new PluginInfo { Metadata = meta, Location = file };
                if (PluginInfos.TryGetValue(meta.GUID, out var loaded))
                {
                    log.LogWarning($"Skipping [{info}] because a plugin with the same GUID ([{loaded}]) has already been loaded.");
                    continue;
                }
                PluginInfos[meta.GUID] = info;
                try
                {
                    log.LogInfo($"Loading [{info}]");
                    // Each plugin gets its own GameObject named by its GUID, whereas BepInEx 5
                    // adds every plugin as a component of one shared BepInEx_Manager object.
                    var go = new GameObject(meta.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    log.LogError($"Error loading [{info}] : {e.Message}");
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        static IEnumerable<Type> Types(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // 0Harmony, BepInEx and plugin assemblies live outside the game's Managed folder.
        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            foreach (var dir in new[] { Paths.CorePath, Paths.PluginPath })
            {
                var file = Directory.Exists(dir) ? Directory.GetFiles(dir, name + ".dll", SearchOption.AllDirectories).FirstOrDefault() : null;
                if (file != null) return Assembly.LoadFile(file);
            }
            return null;
        }
    }
}
