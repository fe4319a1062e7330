/*
 * Handles each module in a fixed order: config flag first, then plugin dependencies, then
 * TryApply. Exactly one FixModuleResult is recorded per module, in input order, and a module that
 * fails an earlier check never has TryApply called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Polls the given modules and activates each one whose config flag is on and
    /// whose <see cref="IFixModule.RequiredPluginGuids"/> are all loaded. Exceptions
    /// thrown while applying a module are logged and the module is marked as skipped
    /// so the rest of the plugin boot can proceed.
    /// </summary>
    internal static class FixModuleRunner
    {
        public static IReadOnlyList<FixModuleResult> RunModules(
            IEnumerable<IFixModule> modules,
            Func<IFixModule, bool> isEnabledInConfig,
            Harmony harmony,
            IPluginDetector pluginDetector,
            ManualLogSource logger)
        {
            var results = new List<FixModuleResult>();
            foreach (IFixModule module in modules)
            {
                if (!isEnabledInConfig(module))
                {
                    results.Add(new FixModuleResult(module.Id, false, "disabled in [Fixes] config"));
                    logger?.LogInfo("[Fixes] Skipped '" + module.Id + "': disabled in [Fixes] config.");
                    continue;
                }

                // Every missing GUID is collected, not only the first, so the reason names them
                // all, e.g. 'target mod(s) not loaded (a, b)'. An empty RequiredPluginGuids yields
                // no missing entries.
                List<string> missingDeps = module.RequiredPluginGuids
                    .Where(guid => !pluginDetector.IsPluginLoaded(guid))
                    .ToList();
                if (missingDeps.Count > 0)
                {
                    string reason = "target mod(s) not loaded (" + string.Join(", ", missingDeps) + ")";
                    results.Add(new FixModuleResult(module.Id, false, reason));
                    logger?.LogInfo("[Fixes] Skipped '" + module.Id + "': " + reason + ".");
                    continue;
                }

                try
                {
                    bool activated = module.TryApply(harmony, logger, pluginDetector, out string status);
                    results.Add(new FixModuleResult(module.Id, activated, status));
                    if (activated)
                    {
                        logger?.LogInfo("[Fixes] Activated '" + module.Id + "': " + status);
                    }
                    else
                    {
                        // A false return is logged as a warning, unlike config and dependency
                        // skips, because the dependencies were present yet the module did not
                        // apply.
                        logger?.LogWarning("[Fixes] Skipped '" + module.Id + "': " + status);
                    }
                }
                catch (Exception ex)
                {
                    // The result keeps only the exception type and message; the log line gets the
                    // full exception, including its stack trace.
                    string reason = "failed during initialization (" + ex.GetType().Name + ": " + ex.Message + ")";
                    results.Add(new FixModuleResult(module.Id, false, reason));
                    logger?.LogWarning("[Fixes] Failed to activate '" + module.Id + "': " + ex);
                }
            }

            int activeCount = results.Count(r => r.Activated);
            // Every non-activated result counts as skipped, whatever the cause; for example, 5
            // modules with 2 active log '2 fix module(s) active, 3 skipped.'
            int skippedCount = results.Count - activeCount;
            logger?.LogInfo("ModpackFixes startup complete: " +
                            activeCount + " fix module(s) active, " + skippedCount + " skipped.");
            return results;
        }
    }
}
