// Stand-in for BepInEx 5 (BepInEx.dll): the plugin base class, its attributes and the paths the
// chainloader sets. A plugin gets a config file named after its GUID and a log source named after it.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin leaves metadata null, so this stub throws
            // NullReferenceException on the next line. BepInEx instead throws
            // InvalidOperationException naming the class.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }
    }

    public sealed class PluginInfo
    {
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = "BepInEx/plugins";
        public static string ConfigPath { get; internal set; } = "BepInEx/config";
    }
}
