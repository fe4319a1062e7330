using System;
using System.Reflection;
using Unity.Netcode;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Reads and sets NGO's RPC stage, the internal field <c>NetworkBehaviour.__rpc_exec_stage</c>.
    /// It reads None while an RPC call only sends, and Server or Client while the RPC body executes on
    /// the receiving peer. The field is internal, so it is resolved once by reflection.
    /// </summary>
    internal static class RpcExecStageHelper
    {
        private static readonly FieldInfo? RpcExecStageField = typeof(NetworkBehaviour).GetField(
            "__rpc_exec_stage",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// False for the send stage, for a null behaviour, and when the field is not found.
        /// </summary>
        internal static bool IsExecuteStage(NetworkBehaviour behaviour)
        {
            if (behaviour == null || RpcExecStageField == null)
            {
                return false;
            }

            return !string.Equals(RpcExecStageField.GetValue(behaviour)?.ToString(), "None", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs the action with the stage set to Client, so a ClientRpc called inside it executes its
        /// body on this peer without sending. The earlier stage is restored afterwards, also when the
        /// action throws. Without the field the action runs with the stage as it is.
        /// </summary>
        internal static void InvokeClientRpcLocally(NetworkBehaviour behaviour, Action action)
        {
            if (behaviour == null || RpcExecStageField == null)
            {
                action();
                return;
            }

            object previousStage = RpcExecStageField.GetValue(behaviour);
            RpcExecStageField.SetValue(behaviour, Enum.Parse(RpcExecStageField.FieldType, "Client"));
            try
            {
                action();
            }
            finally
            {
                RpcExecStageField.SetValue(behaviour, previousStage);
            }
        }
    }
}
