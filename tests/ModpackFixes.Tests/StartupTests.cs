/*
 * Checks how plugin startup activates fix modules. With no target mods loaded, the four core fixes
 * activate and the three mod-dependent ones are skipped with the missing mod's id logged. A
 * summary count is logged, and a config file is written with default switches. A switch set to
 * false skips that fix and is written back as False. The runner test shows that a module that
 * throws or refuses is recorded and later modules still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using dev.evdefen.ModpackFixes.Fixes;
using HarmonyLib;
using Xunit;

namespace ModpackFixes.Tests
{
    public class StartupTests
    {
        [Fact]
        public void Start_WithoutTargetMods_ActivatesCoreFixesAndSkipsTheRest()
        {
            using var host = new StandInHost();

            foreach (string id in new[] { "LateJoinFix", "InteractionLockSafetyFix", "RadarTargetNameSyncFix", "NgoSceneSyncNullParentFix" })
            {
                Assert.Contains("[Fixes] Activated '" + id + "'", host.Log);
            }
            Assert.Contains("[Fixes] Skipped 'CopyDawnInfoToClonedEnemyTypes': target mod(s) not loaded (com.github.teamxiaolan.dawnlib).", host.Log);
            Assert.Contains("[Fixes] Skipped 'GuardFacilityMeltdownHandleEnemies': target mod(s) not loaded (me.loaforc.facilitymeltdown).", host.Log);
            Assert.Contains("[Fixes] Skipped 'EnableBoomBirdBiggerShipFix': target mod(s) not loaded (com.github.biodiversitylc.Biodiversity).", host.Log);
            // Four active plus three skipped makes seven modules in all.
            Assert.Contains("ModpackFixes startup complete: 4 fix module(s) active, 3 skipped.", host.Log);
            string config = File.ReadAllText(host.ConfigPath);
            Assert.Contains("[Fixes]", config);
            Assert.Contains("LateJoinFix = True", config);
            Assert.Contains("AllowJoiningWhileLanded = True", config);
        }

        [Fact]
        public void Start_FixSwitchedOffInConfig_IsSkippedAsDisabled()
        {
            using var host = new StandInHost("[Fixes]\nLateJoinFix = false\n");

            Assert.Contains("[Fixes] Skipped 'LateJoinFix': disabled in [Fixes] config.", host.Log);
            // Switching one fix off moves it from active to skipped: 3 and 4.
            Assert.Contains("ModpackFixes startup complete: 3 fix module(s) active, 4 skipped.", host.Log);
            Assert.Contains("LateJoinFix = False", File.ReadAllText(host.ConfigPath));
        }

        /// <summary>
        /// TryApply ignores its Harmony, logger and detector. It always sets the status "refused",
        /// which becomes the reason when Apply returns false.
        /// </summary>
        private sealed class FakeModule : IFixModule
        {
            public FakeModule(string id, Func<bool> apply) { Id = id; Apply = apply; }
            public string Id { get; }
            public Func<bool> Apply { get; }
            public string ConfigDescription => Id;
            public IReadOnlyList<string> RequiredPluginGuids { get; } = Array.Empty<string>();
            public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
            {
                statusMessage = "refused";
                return Apply();
            }
        }

        [Fact]
        public void RunModules_ThrowingOrRefusingModule_IsIsolatedAndLaterModulesRun()
        {
            var modules = new IFixModule[]
            {
                new FakeModule("Throws", () => throw new InvalidOperationException("boom")),
                new FakeModule("Refuses", () => false),
                new FakeModule("Works", () => true)
            };

            // The predicate enables every module, so only the modules' own behaviour decides the
            // results.
            var results = FixModuleRunner.RunModules(modules, _ => true, new Harmony("test.runner"), ChainloaderPluginDetector.Instance, null);

            // A thrown exception is reported with its type and message, and the module is marked
            // not activated.
            Assert.Equal("failed during initialization (InvalidOperationException: boom)", results[0].Reason);
            Assert.False(results[0].Activated);
            Assert.Equal(("refused", false), (results[1].Reason, results[1].Activated));
            Assert.True(results[2].Activated);
        }
    }
}
