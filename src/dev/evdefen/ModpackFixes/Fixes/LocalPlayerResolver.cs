using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Repairs the local player controller link, which can be transiently null on a late-joining
    /// client or during disconnect cleanup, before the fixes rely on it.
    /// </summary>
    internal static class LocalPlayerResolver
    {
        /// <summary>
        /// Where StartOfRound's or GameNetworkManager's local controller is null, takes the other one
        /// if it is set, else the controlled slot whose actualClientId is this peer's client ID, and
        /// binds it in both the way a joining client binds its own slot. Returns true when both are
        /// set afterwards; false when an instance is missing or no slot matches.
        /// </summary>
        internal static bool TryRepairLocalPlayerController(ManualLogSource? logger)
        {
            StartOfRound sor = StartOfRound.Instance;
            GameNetworkManager gnm = GameNetworkManager.Instance;
            if (sor == null || gnm == null)
            {
                return false;
            }

            if (sor.localPlayerController != null && gnm.localPlayerController != null)
            {
                return true;
            }

            PlayerControllerB? resolved = sor.localPlayerController != null ? sor.localPlayerController : gnm.localPlayerController;
            int slot = resolved != null && sor.allPlayerScripts != null ? System.Array.IndexOf(sor.allPlayerScripts, resolved) : -1;
            NetworkManager nm = NetworkManager.Singleton;
            if (resolved == null && sor.allPlayerScripts != null && nm != null)
            {
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB candidate = sor.allPlayerScripts[i];
                    if (candidate != null && candidate.isPlayerControlled && candidate.actualClientId == nm.LocalClientId)
                    {
                        resolved = candidate;
                        slot = i;
                        break;
                    }
                }
            }

            if (resolved == null)
            {
                return false;
            }

            sor.localPlayerController = resolved;
            // A controller that is not in the player array keeps the current slot ID.
            if (slot >= 0)
            {
                sor.thisClientPlayerId = slot;
            }
            gnm.localPlayerController = resolved;
            logger?.LogInfo($"[LocalPlayerResolver] Repaired local player controller link (slot={slot}, clientId={resolved.actualClientId}).");
            return true;
        }
    }
}
