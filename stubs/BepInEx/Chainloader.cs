// Stand-in for BepInEx 5's chainloader (BepInEx.Bootstrap): loads every plugin assembly in a plugins
// folder and creates each [BepInPlugin] class on one manager GameObject, after the plugins it
// depends on, with its GUID in PluginInfos before its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; private set; }

        private static GameObject _managerObject;

        public static void Start(string pluginPath, string configPath)
        {
            Paths.PluginPath = pluginPath;
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            PluginInfos = new Dictionary<string, PluginInfo>();
            _managerObject = new GameObject("BepInEx_Manager");

            var plugins = new Dictionary<string, Type>();
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (Type type in LoadAssembly(file).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata != null) plugins[metadata.GUID] = type;
                }
            }

            var loaded = new HashSet<string>();
            foreach (string guid in plugins.Keys.ToList()) Load(guid, plugins, loaded);
        }

        private static void Load(string guid, Dictionary<string, Type> plugins, HashSet<string> loaded)
        {
            if (!plugins.TryGetValue(guid, out Type type) || !loaded.Add(guid)) return;
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                Load(dependency.DependencyGUID, plugins, loaded);
            }

            PluginInfos[guid] = new PluginInfo();
            _managerObject.AddComponent(type);
        }

        /// <summary>An assembly already in this process (a host that references it) is used as it is.</summary>
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                   ?? Assembly.LoadFrom(file);
        }
    }
}
