#nullable disable
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// A self-contained fix that can be enabled/disabled by config. Modules are discovered
    /// at startup; the ones whose <see cref="RequiredPluginGuids"/> are not all loaded are
    /// skipped with a clear log line, and the ones that are loaded apply their targeted
    /// Harmony patches.
    /// </summary>
    internal interface IFixModule
    {
        /// <summary>
        /// Stable identifier of the fix, used as its config key and in log lines.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Human-readable description of the fix, intended for the [Fixes] config section.
        /// </summary>
        string ConfigDescription { get; }

        /// <summary>
        /// GUIDs of the plugin(s) this fix targets. The fix is skipped (without being
        /// marked active) unless ALL of these GUIDs are loaded via BepInEx plugin lists.
        /// Use an empty list to always run the module if enabled.
        /// </summary>
        IReadOnlyList<string> RequiredPluginGuids { get; }

        /// <summary>
        /// Applies the targeted Harmony patches. Returns true if the fix was applied,
        /// and writes a human-readable status into <paramref name="statusMessage"/>.
        /// Implementations should resolve target types/methods at runtime via
        /// <see cref="IPluginDetector"/> (and, if needed, <see cref="AccessTools"/>) so
        /// ModpackFixes does NOT take a compile-time reference to the target mod.
        /// </summary>
        bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage);
    }
}
