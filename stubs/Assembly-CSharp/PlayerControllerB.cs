// Stand-in for the game's Assembly-CSharp: the player controller of one player slot.
// Only the members the plugin uses; patched methods are NoInlining so a patch is never bypassed.
using System.Runtime.CompilerServices;
using Dissonance;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public string playerUsername = "Player";
        public TextMeshProUGUI usernameBillboardText;
        public Transform thisPlayerBody;
        public VoicePlayerState voicePlayerState = new VoicePlayerState();

        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool disconnectedMidGame;
        public int health = 100;
        public bool setPositionOfDeadPlayer;
        public bool snapToServerPosition;
        public bool isInsideFactory;
        public bool isInElevator;
        public bool isInHangarShipRoom;
        public int currentSuitID;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public bool inTerminalMenu;
        public InteractTrigger currentTriggerInAnimationWith;
        public bool inSpecialInteractAnimation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ConnectClientToPlayerObject()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
        }

        /// <summary>
        /// On its execute stage the body stores each slot's Steam ID and writes each slot's name onto
        /// the radar target of the same index, as the game does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            if (__rpc_exec_stage != __RpcExecStage.Client) return;
            StartOfRound sor = StartOfRound.Instance;
            for (int i = 0; i < playerSteamIds.Length && i < sor.allPlayerScripts.Length; i++)
            {
                sor.allPlayerScripts[i].playerSteamId = playerSteamIds[i];
                if (i < sor.mapScreen.radarTargets.Count) sor.mapScreen.radarTargets[i].name = sor.allPlayerScripts[i].playerUsername;
            }
        }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
        }
    }
}
