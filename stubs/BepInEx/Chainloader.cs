// Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap): sets the paths, finds [BepInPlugin] classes and adds them to a manager GameObject.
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
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // Sets Paths under gameRoot (creating BepInEx/config and BepInEx/plugins) and starts a new LogOutput.log.
        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), string.Empty);
            PluginInfos.Clear();
            ManagerObject = null;
        }

        public static void Start()
        {
            Paths.EnsureSet();
            var loaded = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                try
                {
                    if (loaded.Add(AssemblyName.GetAssemblyName(dll).Name)) Assembly.LoadFrom(dll);
                }
                catch (Exception e) when (e is BadImageFormatException || e is IOException) { Log.LogWarning("Skipping " + dll + ": " + e.Message); }
            }

            var pluginTypes = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                // Types come from every loaded assembly, game included, where BepInEx scans only
                // the plug-in folder's files, and [BepInProcess] is never checked here, while
                // BepInEx skips a plugin whose listed processes leave out the running one.
                pluginTypes.AddRange(types.Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin), false)));
            }
            Log.LogMessage(pluginTypes.Count + " plugin" + (pluginTypes.Count == 1 ? "" : "s") + " to load");

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (Type type in pluginTypes)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                // The first class found with a GUID wins here, while BepInEx keeps the one with
                // the highest version.
                if (PluginInfos.ContainsKey(meta.GUID)) continue;
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    PluginInfos[meta.GUID] = plugin.Info;
                }
                catch (Exception e) { Log.LogError("Error loading [" + meta.Name + "]: " + e); }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
