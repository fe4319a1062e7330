/*
 * Immutable outcome of one module in a FixModuleRunner pass: its Id, whether TryApply activated
 * it, and the status or skip reason that was also logged.
 */
using BepInEx.Logging;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Result of <see cref="FixModuleRunner.RunModules"/>, exposed for tests.
    /// </summary>
    internal readonly struct FixModuleResult
    {
        public FixModuleResult(string moduleId, bool activated, string reason)
        {
            ModuleId = moduleId;
            Activated = activated;
            Reason = reason;
        }

        public string ModuleId { get; }

        public bool Activated { get; }

        public string Reason { get; }
    }
}
