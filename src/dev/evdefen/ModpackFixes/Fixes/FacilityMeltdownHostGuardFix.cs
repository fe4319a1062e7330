using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Wires the HandleEnemies() hooks to run the pre-meltdown repair callback
    /// and guards HandleEnemies against exceptions that would otherwise abort
    /// MeltdownHandler.StartMeltdownClientRpc before
    /// <c>meltdownStarted.Value = true</c> is set.
    ///
    /// FacilityMeltdown is targeted entirely by name and resolved at runtime via
    /// <see cref="IPluginDetector"/> and reflection.
    /// </summary>
    internal sealed class FacilityMeltdownHostGuardFix : IFixModule
    {
        public const string FacilityMeltdownPluginGuid = "me.loaforc.facilitymeltdown";
        public const string MeltdownAssemblyName = "FacilityMeltdown";
        public const string MeltdownHandlerFullName =
            "FacilityMeltdown.MeltdownSequence.Behaviours.MeltdownHandler";
        public const string HandleEnemiesMethodName = "HandleEnemies";
        public const string ModuleConfigKey = "GuardFacilityMeltdownHandleEnemies";

        /// <summary>
        /// Static because Harmony calls static patch methods. The last ApplyPatchesToMethod call
        /// replaces all three values.
        /// </summary>
        private static Action? _preHandleEnemiesRepair;
        private static ManualLogSource? _logger;
        private static Action<Exception>? _onExceptionSwallowedObserver;

        public IReadOnlyList<string> RequiredPluginGuids { get; } = new[] { FacilityMeltdownPluginGuid };

        public string Id { get { return ModuleConfigKey; } }

        public string ConfigDescription
        {
            get
            {
                return "Repairs cloned EnemyTypes immediately before FacilityMeltdown's " +
                       "MeltdownHandler.HandleEnemies runs and guards HandleEnemies with " +
                       "a Harmony Finalizer so an enemy-spawning exception on the host " +
                       "cannot abort StartMeltdownClientRpc before meltdownStarted = true " +
                       "(preventing the host's ship auto-takeoff timer from desyncing from " +
                       "clients).";
            }
        }

        internal static void ResetForTesting()
        {
            _preHandleEnemiesRepair = null;
            _logger = null;
            _onExceptionSwallowedObserver = null;
        }

        public bool TryApply(
            Harmony harmony,
            ManualLogSource logger,
            IPluginDetector pluginDetector,
            out string statusMessage)
        {
            Type? meltdownHandlerType = pluginDetector.FindType(
                MeltdownHandlerFullName,
                MeltdownAssemblyName);
            if (meltdownHandlerType == null)
            {
                statusMessage = "type '" + MeltdownHandlerFullName + "' was not found in loaded assemblies";
                return false;
            }

            // Type.EmptyTypes limits the match to the parameterless HandleEnemies overload.
            MethodInfo? targetHandleEnemiesMethod = meltdownHandlerType.GetMethod(
                HandleEnemiesMethodName,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);
            if (targetHandleEnemiesMethod == null)
            {
                statusMessage = "method '" + MeltdownHandlerFullName + "." + HandleEnemiesMethodName + "()' was not found";
                return false;
            }

            ApplyPatchesToMethod(
                harmony,
                targetHandleEnemiesMethod,
                logger,
                () =>
                {
                    // IsActive is read at call time, so the guard works whichever module activates
                    // first. If the clone repair fix is off or failed, only the exception guard
                    // acts.
                    if (DawnEnemyInfoCloneRepairFix.IsActive)
                    {
                        DawnEnemyInfoCloneRepairFix.RepairClonedEnemyTypes();
                    }
                });

            statusMessage = "patched " + MeltdownHandlerFullName + "." + HandleEnemiesMethodName +
                            "() with pre-meltdown DawnInfo repair Prefix and host takeoff Finalizer guard.";
            return true;
        }

        /// <summary>
        /// Builds the Harmony prefix/finalizer wrappers that surround
        /// <c>MeltdownHandler.HandleEnemies()</c>. Does not require a compile-time
        /// reference to FacilityMeltdown — exceptions are inspected as the platform
        /// <see cref="Exception"/> base type.
        ///
        /// The prefix wrapper invokes <paramref name="preRepairAction"/>. The
        /// finalizer always returns <c>null</c>, which prevents the original
        /// exception from being propagated to the caller (and thus to the rest
        /// of the meltdown pipeline).
        /// </summary>
        /// <param name="targetHandleEnemiesMethod">The <c>HandleEnemies()</c> method (resolved at runtime).</param>
        /// <param name="logger">BepInEx logger for diagnostic output.</param>
        /// <param name="preRepairAction">Callback invoked in the prefix wrapper; if it throws, HandleEnemies still runs its real body.</param>
        /// <param name="onExceptionSwallowedObserver">Optional observer invoked with the swallowed exception.</param>
        internal static void ApplyPatchesToMethod(
            Harmony harmony,
            MethodInfo targetHandleEnemiesMethod,
            ManualLogSource logger,
            Action preRepairAction,
            Action<Exception>? onExceptionSwallowedObserver = null)
        {
            // Set before Patch so the prefix and finalizer find them on their first call.
            _logger = logger;
            _preHandleEnemiesRepair = preRepairAction;
            _onExceptionSwallowedObserver = onExceptionSwallowedObserver;

            var prefix = new HarmonyMethod(typeof(FacilityMeltdownHostGuardFix).GetMethod(
                nameof(HandleEnemiesPrefix), BindingFlags.NonPublic | BindingFlags.Static))
            { priority = Priority.First };

            var finalizer = new HarmonyMethod(typeof(FacilityMeltdownHostGuardFix).GetMethod(
                nameof(HandleEnemiesFinalizer), BindingFlags.NonPublic | BindingFlags.Static));

            harmony.Patch(targetHandleEnemiesMethod, prefix: prefix, finalizer: finalizer);
        }

        private static void HandleEnemiesPrefix()
        {
            // An exception escaping a prefix would abort HandleEnemies. The callback's errors are
            // logged here so the real body still runs.
            try
            {
                _preHandleEnemiesRepair?.Invoke();
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(
                    "[" + ModuleConfigKey + "] Pre-meltdown repair callback threw an unexpected error: " + ex);
            }
        }

        /// <summary>
        /// Harmony finalizer for <c>MeltdownHandler.HandleEnemies()</c>. Logs and
        /// swallows any exception thrown there so it cannot abort
        /// <c>StartMeltdownClientRpc</c> before the <c>meltdownStarted = true</c>
        /// write, keeping the host's ship auto-takeoff in sync with clients.
        /// </summary>
        private static Exception? HandleEnemiesFinalizer(Exception? __exception)
        {
            // Harmony calls a finalizer on success too; __exception is null then and nothing is
            // logged.
            if (__exception != null)
            {
                _logger?.LogWarning(
                    "[" + ModuleConfigKey + "] Caught exception in MeltdownHandler." +
                    HandleEnemiesMethodName +
                    " so StartMeltdownClientRpc can still set " +
                    "meltdownStarted = true on the host and keep ship auto-takeoff synchronized: " + __exception);
                _onExceptionSwallowedObserver?.Invoke(__exception);
            }

            // Returning null suppresses the exception, so StartMeltdownClientRpc continues as if
            // HandleEnemies had completed.
            return null;
        }
    }
}
