using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// When a client joins, the host writes every spawned NetworkObject through NGO's internal
    /// <c>NetworkObject.GetMessageSceneObject(ulong)</c>, which records the id of the NetworkObject on
    /// the object's transform parent. When that parent is no longer spawned, the joining client
    /// resolves the id to a null parent and its synchronization of the object fails; late joins make
    /// this common. Such objects are written as roots instead.
    /// </summary>
    internal sealed class NgoSceneSyncNullParentFix : IFixModule
    {
        public const string ModuleConfigKey = "NgoSceneSyncNullParentFix";
        public const string GetMessageSceneObjectMethodName = "GetMessageSceneObject";

        private static ManualLogSource? _logger;

        public string Id => ModuleConfigKey;

        public IReadOnlyList<string> RequiredPluginGuids { get; } = Array.Empty<string>();

        public string ConfigDescription =>
            "Writes NetworkObjects whose parent NetworkObject is no longer spawned as root objects during a " +
            "joining client's scene synchronization, so the client does not fail to resolve a null parent.";

        internal static void ResetForTesting() => _logger = null;

        public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
        {
            // The method is internal to NGO, so it is resolved by reflection.
            MethodInfo? getMessageSceneObject = typeof(NetworkObject).GetMethod(
                GetMessageSceneObjectMethodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(ulong) },
                null);
            if (getMessageSceneObject == null)
            {
                statusMessage = "Could not resolve NetworkObject." + GetMessageSceneObjectMethodName + "(ulong).";
                return false;
            }

            _logger = logger;
            harmony.Patch(
                getMessageSceneObject,
                prefix: new HarmonyMethod(typeof(NgoSceneSyncNullParentFix).GetMethod(
                    nameof(GetMessageSceneObject_Prefix), BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(NgoSceneSyncNullParentFix).GetMethod(
                    nameof(GetMessageSceneObject_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));

            statusMessage = "Patched NetworkObject." + GetMessageSceneObjectMethodName +
                            " to write objects under a despawned parent as roots.";
            return true;
        }

        /// <summary>
        /// __state is true only when this call set AlwaysReplicateAsRoot, so the postfix clears it
        /// again. Objects whose parent's NetworkObject is spawned, or whose parent has none, are
        /// written as NGO writes them.
        /// </summary>
        private static void GetMessageSceneObject_Prefix(NetworkObject __instance, out bool __state)
        {
            __state = false;
            if (__instance == null || __instance.AlwaysReplicateAsRoot || __instance.transform.parent == null)
            {
                return;
            }

            NetworkObject parentObject = __instance.transform.parent.GetComponent<NetworkObject>();
            if (parentObject == null || parentObject.IsSpawned)
            {
                return;
            }

            __instance.AlwaysReplicateAsRoot = true;
            __state = true;
            _logger?.LogWarning(
                $"[NgoSceneSyncNullParentFix] Parent NetworkObject of '{__instance.name}' is not spawned; writing it as a root for scene synchronization.");
        }

        private static void GetMessageSceneObject_Postfix(NetworkObject __instance, bool __state)
        {
            if (__state)
            {
                __instance.AlwaysReplicateAsRoot = false;
            }
        }
    }
}
