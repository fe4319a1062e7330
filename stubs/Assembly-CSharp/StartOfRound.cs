// Stand-in for the game's Assembly-CSharp: StartOfRound, the round and ship state every client holds.
// Only the members the plugin uses; patched methods are NoInlining so a patch is never bypassed.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts;
    public GameObject[] allPlayerObjects;
    public PlayerControllerB localPlayerController;
    public int thisClientPlayerId;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> KickedClientIds = new List<ulong>();
    public int connectedPlayersAmount;
    public int livingPlayers;
    public bool allPlayersDead;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool shipDoorsEnabled;
    public bool hangarDoorsClosed;
    public Animator shipDoorsAnimator;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Transform elevatorTransform;
    public ManualCameraRenderer mapScreen;

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public int randomMapSeed;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnShipLandedMiscEvents()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        shipIsLeaving = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator EndOfGame()
    {
        // This stub ends at once, where the game's EndOfGame coroutine runs the end-of-round
        // sequence over many frames.
        yield break;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndOfGameClientRpc(int bodiesInsured, int daysPlayersSurvived, int connectedPlayersOnServer, int scrapCollectedOnServer)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        // Only this flag is cleared, where the game's method also resets the rest of that player's
        // state.
        allPlayerScripts[playerObjectNumber].isPlayerControlled = false;
    }

    public void SetShipDoorsClosed(bool closed)
    {
        hangarDoorsClosed = closed;
    }

    public void StartTrackingAllPlayerVoices()
    {
    }

    public void RefreshPlayerVoicePlaybackObjects()
    {
    }

    public void UpdatePlayerVoiceEffects()
    {
    }
}
