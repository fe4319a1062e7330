using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// The game writes each player's name onto the map screen's radar target of the same index as the
    /// player slot. Once radar targets are no longer in slot order (late joins, extra slots), names
    /// land on the wrong targets. This fix matches each name to the radar target of that player's own
    /// transform instead.
    /// </summary>
    internal sealed class RadarTargetNameSyncFix : IFixModule
    {
        public const string ModuleConfigKey = "RadarTargetNameSyncFix";

        public string Id => ModuleConfigKey;

        public IReadOnlyList<string> RequiredPluginGuids { get; } = Array.Empty<string>();

        public string ConfigDescription =>
            "Keeps player names on the right map-screen radar targets and username billboards when radar " +
            "targets are no longer in player-slot order (late joins, extra player slots).";

        public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
        {
            MethodInfo? sendNewPlayerValues = typeof(PlayerControllerB).GetMethod(
                "SendNewPlayerValuesClientRpc",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new[] { typeof(ulong[]) },
                null);
            if (sendNewPlayerValues == null)
            {
                statusMessage = "Could not resolve PlayerControllerB.SendNewPlayerValuesClientRpc(ulong[]).";
                return false;
            }

            harmony.Patch(
                sendNewPlayerValues,
                prefix: new HarmonyMethod(typeof(RadarTargetNameSyncFix).GetMethod(
                    nameof(SendNewPlayerValuesClientRpc_Prefix), BindingFlags.NonPublic | BindingFlags.Static)),
                postfix: new HarmonyMethod(typeof(RadarTargetNameSyncFix).GetMethod(
                    nameof(SendNewPlayerValuesClientRpc_Postfix), BindingFlags.NonPublic | BindingFlags.Static)));

            statusMessage = "Patched PlayerControllerB.SendNewPlayerValuesClientRpc to match radar target names by player transform.";
            return true;
        }

        /// <summary>Keeps the radar targets' names, which the game's body overwrites by list index.</summary>
        private static void SendNewPlayerValuesClientRpc_Prefix(PlayerControllerB __instance, out string[]? __state)
        {
            StartOfRound sor = StartOfRound.Instance;
            __state = RpcExecStageHelper.IsExecuteStage(__instance) && sor != null && sor.mapScreen != null
                ? sor.mapScreen.radarTargets.ConvertAll(t => t.name).ToArray()
                : null;
        }

        private static void SendNewPlayerValuesClientRpc_Postfix(PlayerControllerB __instance, string[]? __state)
        {
            // The call that only sends the RPC changes nothing on this peer.
            if (!RpcExecStageHelper.IsExecuteStage(__instance))
            {
                return;
            }

            // Put back the names the index writes replaced; only named players' own targets change.
            StartOfRound sor = StartOfRound.Instance;
            for (int i = 0; __state != null && i < __state.Length && i < sor.mapScreen.radarTargets.Count; i++)
            {
                sor.mapScreen.radarTargets[i].name = __state[i];
            }

            SyncAllPlayerNamesAndRadar(sor, includeHostTransforms: true);
        }

        /// <summary>
        /// For each occupied slot (controlled or dead) with a name, the billboard shows that name and
        /// the radar target of that player's transform carries it. Slot 0, the host's player, is
        /// included only when includeHostTransforms is true.
        /// </summary>
        internal static void SyncAllPlayerNamesAndRadar(StartOfRound sor, bool includeHostTransforms)
        {
            if (sor == null || sor.allPlayerScripts == null)
            {
                return;
            }

            for (int i = includeHostTransforms ? 0 : 1; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p == null || (!p.isPlayerControlled && !p.isPlayerDead) || string.IsNullOrEmpty(p.playerUsername))
                {
                    continue;
                }

                if (p.usernameBillboardText != null)
                {
                    p.usernameBillboardText.text = p.playerUsername;
                }

                if (sor.mapScreen != null)
                {
                    sor.mapScreen.ChangeNameOfTargetTransform(p.transform, p.playerUsername);
                }
            }
        }
    }
}
