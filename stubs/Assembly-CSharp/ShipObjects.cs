// Stand-in for the game's Assembly-CSharp: network, menu, ship and HUD objects the plugin touches.
// Only the members the plugin uses; patched methods are NoInlining so a patch is never bypassed.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public int gameVersionNum;
    public bool disableSteam;
    public PlayerControllerB localPlayerController;

    /// <summary>The host's lobby: whether it is still held, whether others may join it, and how often the invite overlay opened.</summary>
    public bool inLobby = true;
    public bool lobbyJoinable = true;
    public int inviteOverlaysOpened;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobbyAtGameStart()
    {
        inLobby = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstanceValuesBackToDefault()
    {
    }

    /// <summary>
    /// The payload is "version,steamId" in ASCII. Another version is vetoed; a started game vetoes
    /// every join, over any earlier reason.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // Only the version check and the started-game check are here. The game's approval also
        // turns away a full lobby and kicked players, and it sets the response's other fields.
        response.Approved = Encoding.ASCII.GetString(request.Payload).Split(',')[0] == gameVersionNum.ToString();
        response.Reason = response.Approved ? string.Empty : "Game version mismatch!";
        if (!StartOfRound.Instance.inShipPhase)
        {
            response.Approved = false;
            response.Reason = "Game has already started!";
        }
    }

    public void SetLobbyJoinable(bool joinable)
    {
        lobbyJoinable = joinable;
    }

    public void InviteFriendsUI()
    {
        // This stub only counts calls, where the game opens the Steam invite overlay.
        inviteOverlaysOpened++;
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public CanvasGroup inviteFriendsTextAlpha;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableInviteFriendsButton()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InviteFriendsButton()
    {
        GameNetworkManager.Instance.InviteFriendsUI();
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public bool isPlayingSpecialAnimation;
    public bool stopAnimationManually;
    public bool specialCharacterAnimation;
    public bool setVehicleAnimation;
    public bool usingLadder;
    public Transform lockedPlayer;
    public PlayerControllerB playerScriptInSpecialAnimation;

    /// <summary>Reads this peer's own controller, so a lock held while it is null throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopSpecialAnimation()
    {
        PlayerControllerB local = GameNetworkManager.Instance.localPlayerController;
        if (lockedPlayer != null && lockedPlayer == local.thisPlayerBody)
        {
            local.inSpecialInteractAnimation = false;
            local.currentTriggerInAnimationWith = null;
        }
        isPlayingSpecialAnimation = false;
        lockedPlayer = null;
        playerScriptInSpecialAnimation = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isInFactory;
    public int scrapValue;
}

public class WalkieTalkie : GrabbableObject
{
}

public class PlaceableShipObject : MonoBehaviour
{
    public bool inUse;
}

public class Terminal : NetworkBehaviour
{
    public PlaceableShipObject placeableObject;
    public Light terminalLight;
}

public class BreakerBox : NetworkBehaviour
{
    public bool isPowerOn = true;
}

public class MoldSpreadManager : NetworkBehaviour
{
    public int iterationsThisDay;
    public MoldSpreadState[] planetMoldStates;
}

public class MoldSpreadState
{
    public List<int> destroyedMold = new List<int>();
}

public class HangarShipDoor : NetworkBehaviour
{
    public void SetDoorButtonsEnabled(bool doorButtonsEnabled)
    {
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public Image loadingDarkenScreen;
    public TextMeshProUGUI loadingText;

    private void Awake()
    {
        Instance = this;
    }
}

public class UnlockableSuit : NetworkBehaviour
{
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAnimation = true)
    {
        // Only the suit ID is stored, where the game's method also puts the suit's materials on
        // the player model.
        player.currentSuitID = suitID;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public List<TransformAndName> radarTargets = new List<TransformAndName>();

    public void ChangeNameOfTargetTransform(Transform t, string newName)
    {
        foreach (TransformAndName target in radarTargets)
        {
            if (target.transform == t) target.name = newName;
        }
    }
}

public class TransformAndName
{
    public Transform transform;
    public string name;

    public TransformAndName(Transform newTransform, string newName)
    {
        transform = newTransform;
        name = newName;
    }
}
