using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using dev.evdefen.ModpackFixes;
using dev.evdefen.ModpackFixes.Fixes;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ModpackFixes.Tests
{
    /// <summary>
    /// Starts the plugin as the game does: the stand-in chainloader over a plugins folder holding the
    /// built plugin and the chosen stand-in mods, with the log captured. Disposing it removes the
    /// plugin's patches, its static state and the stand-in scene.
    /// </summary>
    internal sealed class StandInHost : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;

        public StandInHost(string config = null, params string[] modAssemblies)
        {
            Root = Directory.CreateTempSubdirectory("modpackfixes-").FullName;
            string plugins = Directory.CreateDirectory(Path.Combine(Root, "plugins")).FullName;
            string configDir = Directory.CreateDirectory(Path.Combine(Root, "config")).FullName;
            ConfigPath = Path.Combine(configDir, Plugin.PluginGuid + ".cfg");
            if (config != null) File.WriteAllText(ConfigPath, config);

            // The plugin is the assembly these tests reference; the loader reuses the loaded copy.
            foreach (string name in new[] { typeof(Plugin).Assembly.GetName().Name }.Concat(modAssemblies))
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name + ".dll"), Path.Combine(plugins, name + ".dll"));
            }

            Console.SetOut(_log);
            Chainloader.Start(plugins, configDir);
        }

        public string Root { get; }

        public string ConfigPath { get; }

        public string Log => _log.ToString();

        public static T Add<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

        /// <summary>Runs an RPC body as NGO's dispatch does on the receiving peer.</summary>
        public static void Execute(NetworkBehaviour behaviour, string stage, Action rpc)
        {
            FieldInfo field = typeof(NetworkBehaviour).GetField("__rpc_exec_stage", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(behaviour, Enum.Parse(field.FieldType, stage));
            try
            {
                rpc();
            }
            finally
            {
                field.SetValue(behaviour, Enum.Parse(field.FieldType, "None"));
            }
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            LateJoinFix.ResetForTesting();
            InteractionLockSafetyFix.ResetForTesting();
            DawnEnemyInfoCloneRepairFix.ResetForTesting();
            FacilityMeltdownHostGuardFix.ResetForTesting();
            BoomBirdBiggerShipFix.ResetForTesting();
            NgoSceneSyncNullParentFix.ResetForTesting();
            StandInLoop.Reset();
            NavMesh.ClearWalkableAreas();
            StandInTransport.Sent.Clear();
            Directory.Delete(Root, recursive: true);
        }
    }
}
