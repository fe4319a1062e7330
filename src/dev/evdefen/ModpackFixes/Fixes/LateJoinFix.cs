/*
 * Harmony patches that keep a lobby open during a round and approve players who join late. On the
 * host, a snapshot is built of the player slots, ship doors, terminal, held interact triggers and,
 * once landed, the level seed, weather, mold, power and time. The snapshot is serialized and sent
 * to remote clients as a named message. Each client caches it and applies it to its own players,
 * and may generate the level locally and then finish the environment in a coroutine. All hook
 * state is static, TryApply must run before any hook fires, and session state is cleared when
 * StartOfRound is destroyed or GameNetworkManager resets to defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes;

/// <summary>
/// Implements IFixModule. The instance only carries the joining-while-landed delegate; every patch
/// method is static, so TryApply copies that delegate into static state for the hooks to read.
/// </summary>
internal sealed class LateJoinFix : IFixModule
{
    /// <summary>
    /// Also returned as Id, so the module's config key and identifier always match.
    /// </summary>
    public const string ModuleConfigKey = "LateJoinFix";
    /// <summary>
    /// Host and client must use this exact name: the handler is registered under it and every send
    /// targets it.
    /// </summary>
    public const string SyncMessageName = "dev.evdefen.modpackfixes.latejoin_sync";

    /// <summary>
    /// Read by reflection so the field is found whether it is public or not; when it is missing,
    /// GetField returns null and invite-button alpha changes are skipped.
    /// </summary>
    private static readonly FieldInfo InviteFriendsAlphaField =
        typeof(QuickMenuManager).GetField("inviteFriendsTextAlpha", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// When this lookup returns null, RefreshVoiceChatNow skips muting dead players but still runs
    /// the vanilla voice refresh calls.
    /// </summary>
    private static readonly FieldInfo VoicePlayerStateField =
        typeof(PlayerControllerB).GetField("voicePlayerState", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>
    /// Cached lazily from the runtime type of the first invite-alpha object seen, then reused for
    /// every later menu.
    /// </summary>
    private static PropertyInfo _canvasGroupAlphaProperty;
    /// <summary>
    /// Cached lazily from the first voice player state object found, then reused for every dead
    /// player.
    /// </summary>
    private static PropertyInfo _voiceVolumeProperty;
    private static ManualLogSource _logger;
    /// <summary>
    /// Starts as always-true and is replaced by the instance delegate in TryApply; read on each
    /// joinability refresh and connection approval, not cached.
    /// </summary>
    private static Func<bool> _allowJoiningWhileLanded = () => true;
    /// <summary>
    /// Mirrors the last value passed to SetLobbyJoinableState; the invite button and the quick-menu
    /// alpha read it.
    /// </summary>
    private static bool _isLobbyJoinable = true;

    /// <summary>
    /// Remembers which CustomMessagingManager holds the handler, so registration is repeated only
    /// when NetworkManager hands out a different manager.
    /// </summary>
    private static CustomMessagingManager _registeredMessagingManager;

    // Client-side assembled cached truth received from server via direct custom named message
    private static LateJoinSyncSnapshot _latestClientSnapshot = null;

    // Client-side history ensuring mid-round generation executes precisely once per seed change
    private static (bool Active, int LevelID, int Seed) _generatedMidRoundLevel = (false, 0, 0);
    /// <summary>
    /// While true, SetToCurrentLevelWeather_Prefix forces _pendingWeatherOverride onto the current
    /// level; StartGame, SetShipReadyToLand and EndOfGameClientRpc clear it.
    /// </summary>
    private static bool _hasPendingWeatherOverride = false;
    /// <summary>
    /// -1 lies outside the weather range and acts as "no override"; the finalize coroutine checks
    /// for it before enabling a weather effect.
    /// </summary>
    private static LevelWeatherType _pendingWeatherOverride = (LevelWeatherType)(-1);

    // Cached Space Planets object, hidden while the client is on a moon mid-round
    private static GameObject _cachedSpacePlanetsObject = null;

    /// <summary>
    /// Refreshes voice twice more after the immediate refresh in ScheduleVoiceChatRefresh: 0.5 s
    /// after start, then again at 2.0 s (0.5 + 1.5).
    /// </summary>
    private static IEnumerator DelayedVoiceChatRefreshCoroutine(StartOfRound sor)
    {
        yield return new WaitForSeconds(0.5f);
        // Unity's overloaded null check also catches a StartOfRound destroyed during the wait.
        if (sor != null) RefreshVoiceChatNow(sor);

        yield return new WaitForSeconds(1.5f);
        if (sor != null) RefreshVoiceChatNow(sor);

        // Clearing the handle keeps ScheduleVoiceChatRefresh from stopping a coroutine that has
        // already finished.
        _voiceRefreshCoroutine = null;
    }

    /// <summary>
    /// Applies the snapshot's landed ship and door state on a client. It then generates the level
    /// and starts the finalize coroutine, but only when this level and seed pair has not been
    /// generated yet and no dungeon is already present.
    /// </summary>
    private static void TryStartMidRoundLevelSync(StartOfRound sor, LateJoinSyncSnapshot snapshot)
    {
        RoundManager rm = RoundManager.Instance;
        // Without a RoundManager nothing is applied, not even the door state.
        if (rm == null) return;

        // Repair local controller link before dungeon generation checks it
        LocalPlayerResolver.TryRepairLocalPlayerController(_logger);

        // Worked out before inShipPhase is forced to false below, because the second clause reads
        // it. For example, if a snapshot for level 5 with seed 1234 arrives twice, the second
        // arrival matches the stored tuple and skips regeneration. A client already off the ship
        // with a dungeon generator is treated the same.
        bool levelAlreadyGenerated = (_generatedMidRoundLevel.Active &&
                                     _generatedMidRoundLevel.LevelID == snapshot.CurrentLevelId &&
                                     _generatedMidRoundLevel.Seed == snapshot.RandomMapSeed) ||
                                    (!sor.inShipPhase && rm.dungeonGenerator != null);

        // Active state transition preparation
        sor.inShipPhase = false;
        // Ship and door flags are copied on every call, even when regeneration is skipped, so a
        // repeat snapshot still corrects them.
        sor.shipHasLanded = snapshot.ShipHasLanded;
        sor.shipDoorsEnabled = snapshot.ShipDoorsEnabled;
        // The flag setter and the animator bool are both set, so the doors' logical state and
        // their visible pose agree.
        sor.SetShipDoorsClosed(snapshot.HangarDoorsClosed);

        if (sor.shipDoorsAnimator != null)
        {
            // "Closed" is the animator parameter this code drives to match HangarDoorsClosed.
            sor.shipDoorsAnimator.SetBool("Closed", snapshot.HangarDoorsClosed);
        }

        // A scene-wide search that may find nothing, for example before the ship scene has loaded,
        // in which case the door buttons are left alone.
        HangarShipDoor doorButtons = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
        if (doorButtons != null)
        {
            doorButtons.SetDoorButtonsEnabled(snapshot.ShipDoorsEnabled);
        }

        // Hide Space Planets immediately since the ship is on a moon
        HideSpacePlanets();

        // If this level and seed were already generated (or a dungeon exists), skip regeneration
        if (levelAlreadyGenerated) return;

        // Recorded before generating, so a later snapshot with the same level and seed returns
        // early at the check above.
        _generatedMidRoundLevel = (true, snapshot.CurrentLevelId, snapshot.RandomMapSeed);
        _hasPendingWeatherOverride = true;
        // The host sends -1 when it had no current level, which casts back to the "no override"
        // sentinel.
        _pendingWeatherOverride = (LevelWeatherType)snapshot.CurrentWeather;

        // An out-of-range or negative id leaves currentLevel untouched, but the seed is still
        // written and the generation RPC below still runs.
        if (sor.levels != null && snapshot.CurrentLevelId >= 0 && snapshot.CurrentLevelId < sor.levels.Length)
        {
            SelectableLevel selectedLevel = sor.levels[snapshot.CurrentLevelId];
            if (selectedLevel != null)
            {
                sor.currentLevel = selectedLevel;
                sor.currentLevelID = snapshot.CurrentLevelId;
                // Weather is written onto the level before generation, so code reading
                // currentWeather during generation sees the host's value.
                selectedLevel.currentWeather = _pendingWeatherOverride;
                // RoundManager and StartOfRound are both pointed at the same level object so they
                // agree.
                rm.currentLevel = selectedLevel;
            }
        }
        sor.randomMapSeed = snapshot.RandomMapSeed;

        // A snapshot without mold data passes an empty array rather than null to the RPC.
        int[] destroyedMold = snapshot.DestroyedMold ?? Array.Empty<int>();
        _logger?.LogInfo($"[LateJoinFix] Generating mid-round level on late-joining client (levelId={snapshot.CurrentLevelId}, seed={snapshot.RandomMapSeed}, weather={_pendingWeatherOverride}).");

        // Invoke the level generation client RPC locally
        RpcExecStageHelper.InvokeClientRpcLocally(rm, () =>
        {
            // The call is wrapped in RpcExecStageHelper.InvokeClientRpcLocally so the generation
            // RPC body runs on this client; the patched GenerateNewLevelClientRpc_Prefix runs as
            // part of it.
            rm.GenerateNewLevelClientRpc(
                snapshot.RandomMapSeed,
                snapshot.CurrentLevelId,
                snapshot.MoldSpreadIterations,
                snapshot.MoldStartPosition,
                destroyedMold);
        });

        // At most one finalize coroutine runs; a newer snapshot replaces the old one's run on the
        // same StartOfRound.
        if (_midRoundPostLevelCoroutine != null) sor.StopCoroutine(_midRoundPostLevelCoroutine);
        _midRoundPostLevelCoroutine = sor.StartCoroutine(FinalizeMidRoundDungeonAndEnvironmentCoroutine(sor, rm, snapshot));
    }

    /// <summary>
    /// Restores every static to its initial value, including the logger and the joining delegate,
    /// which ResetSessionRuntimeState keeps. It only nulls the messaging manager and does not
    /// unregister the handler, and it leaves the reflection property caches in place.
    /// </summary>
    internal static void ResetForTesting()
    {
        _logger = null;
        _allowJoiningWhileLanded = () => true;
        _isLobbyJoinable = true;
        _registeredMessagingManager = null;
        _latestClientSnapshot = null;
        _generatedMidRoundLevel = (false, 0, 0);
        _hasPendingWeatherOverride = false;
        _pendingWeatherOverride = (LevelWeatherType)(-1);
        _cachedSpacePlanetsObject = null;
        _voiceRefreshCoroutine = null;
        _midRoundPostLevelCoroutine = null;
    }
    /// <summary>
    /// Handle of the delayed voice refresh, so a new schedule can stop the pending one.
    /// </summary>
    private static Coroutine _voiceRefreshCoroutine;
    /// <summary>
    /// Handle of the mid-round finalize coroutine; the coroutine nulls it when it ends.
    /// </summary>
    private static Coroutine _midRoundPostLevelCoroutine;

    /// <summary>
    /// Stored per instance and copied into the static delegate only when TryApply succeeds.
    /// </summary>
    private readonly Func<bool> _instanceAllowJoiningWhileLanded;

    /// <summary>
    /// Empty: this module depends on no other plugin being loaded.
    /// </summary>
    public IReadOnlyList<string> RequiredPluginGuids { get; } = Array.Empty<string>();

    public LateJoinFix(Func<bool> allowJoiningWhileLanded = null)
    {
        // A null argument means joining while landed is always allowed.
        _instanceAllowJoiningWhileLanded = allowJoiningWhileLanded ?? (() => true);
    }
    public string Id => ModuleConfigKey;

    /// <summary>
    /// Text shown alongside the module's config entry.
    /// </summary>
    public string ConfigDescription =>
        "Built-in mid-round and orbit Late Join support with authoritative player/dead-spectator/suit/radar/trigger/weather/power/time synchronization and safe player disconnect cleanup.";

    /// <summary>
    /// Looks up each patch target by reflection and stops at the first missing one, returning a
    /// message naming that type group. The patches themselves are applied by TryApply.
    /// </summary>
    internal static bool TryResolveTargets(out List<MethodInfo> resolvedMethods, out string error)
    {
        // Capacity is only a size hint; the list holds just the methods found before any failure.
        var list = new List<MethodInfo>(20);
        resolvedMethods = list;

        // Adds each found method to the shared list and returns it, so a null result both signals
        // the failure and leaves the list unchanged.
        MethodInfo Add(Type type, string methodName, Type[] paramTypes = null)
        {
            // A null paramTypes uses the name-only lookup, which needs the method name to be
            // unique on the type; an array selects one exact overload.
            var method = paramTypes == null
                ? type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                : type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, paramTypes, null);
            if (method != null) list.Add(method);
            return method;
        }

        // The || chains short-circuit, so the first missing method ends the group and later
        // targets are never looked up.
        if (Add(typeof(GameNetworkManager), nameof(GameNetworkManager.LeaveLobbyAtGameStart), Type.EmptyTypes) == null ||
            Add(typeof(GameNetworkManager), "ConnectionApproval",
                new[] { typeof(NetworkManager.ConnectionApprovalRequest), typeof(NetworkManager.ConnectionApprovalResponse) }) == null ||
            Add(typeof(GameNetworkManager), nameof(GameNetworkManager.SetInstanceValuesBackToDefault), Type.EmptyTypes) == null)
        {
            error = "Could not resolve required GameNetworkManager methods.";
            return false;
        }

        if (Add(typeof(QuickMenuManager), nameof(QuickMenuManager.DisableInviteFriendsButton), Type.EmptyTypes) == null ||
            Add(typeof(QuickMenuManager), nameof(QuickMenuManager.InviteFriendsButton), Type.EmptyTypes) == null ||
            Add(typeof(QuickMenuManager), "Start", Type.EmptyTypes) == null)
        {
            error = "Could not resolve required QuickMenuManager methods.";
            return false;
        }

        // EndOfGameClientRpc and OnPlayerConnectedClientRpc are found by name alone, without
        // parameter types.
        if (Add(typeof(StartOfRound), "Start", Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), "OnDestroy", Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.StartGame), Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), "OnShipLandedMiscEvents", Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.ShipLeave), Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand), Type.EmptyTypes) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc), null) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc), null) == null ||
            Add(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC), new[] { typeof(int), typeof(ulong) }) == null)
        {
            error = "Could not resolve required StartOfRound methods.";
            return false;
        }

        if (Add(typeof(PlayerControllerB), "ConnectClientToPlayerObject", Type.EmptyTypes) == null ||
            Add(typeof(PlayerControllerB), "SendNewPlayerValuesServerRpc", new[] { typeof(ulong) }) == null)
        {
            error = "Could not resolve required PlayerControllerB methods.";
            return false;
        }

        // GenerateNewLevelClientRpc is needed both as a patch target and for the local generation
        // call in TryStartMidRoundLevelSync.
        if (Add(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc), null) == null ||
            Add(typeof(RoundManager), nameof(RoundManager.SetToCurrentLevelWeather), Type.EmptyTypes) == null)
        {
            error = "Could not resolve required RoundManager methods.";
            return false;
        }

        // An empty error marks success; callers check the bool, not the text.
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Fails without patching anything when any required target is missing. Otherwise it stores the
    /// logger and delegate, then installs every prefix and postfix; only OpenQuickMenu is optional.
    /// </summary>
    public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
    {
        // The resolved list is discarded; the call only confirms every target exists before the
        // first Patch.
        if (!TryResolveTargets(out _, out var error))
        {
            statusMessage = error;
            return false;
        }

        // Statics are set before patching, because a hook can fire as soon as its patch is
        // installed.
        _logger = logger;
        _allowJoiningWhileLanded = _instanceAllowJoiningWhileLanded;

        // A prefix that returns false makes Harmony skip the original method entirely.
        harmony.Patch(
            original: typeof(GameNetworkManager).GetMethod(nameof(GameNetworkManager.LeaveLobbyAtGameStart), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("LeaveLobbyAtGameStart_Prefix"));

        harmony.Patch(
            original: typeof(QuickMenuManager).GetMethod(nameof(QuickMenuManager.DisableInviteFriendsButton), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("DisableInviteFriendsButton_Prefix"));

        harmony.Patch(
            original: typeof(QuickMenuManager).GetMethod(nameof(QuickMenuManager.InviteFriendsButton), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("InviteFriendsButton_Prefix"));

        harmony.Patch(
            original: typeof(QuickMenuManager).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            postfix: GetPatchMethod("QuickMenu_Start_Postfix"));

        // Looked up separately because it is not in the required list; without it, the invite
        // alpha is not reapplied when the quick menu opens.
        var openQuickMenu = typeof(QuickMenuManager).GetMethod("OpenQuickMenu", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (openQuickMenu != null)
        {
            harmony.Patch(
                original: openQuickMenu,
                postfix: GetPatchMethod("QuickMenu_OpenQuickMenu_Postfix"));
        }

        // Priority.High runs this postfix before postfixes at the default priority, and those see
        // the overridden response.
        harmony.Patch(
            original: typeof(GameNetworkManager).GetMethod("ConnectionApproval", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(NetworkManager.ConnectionApprovalRequest), typeof(NetworkManager.ConnectionApprovalResponse) }, null),
            postfix: GetPatchMethod("ConnectionApproval_Postfix", priority: Priority.High));

        // The StartOfRound Start postfix is where the message handler is first registered for a
        // session.
        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            postfix: GetPatchMethod("StartOfRound_Start_Postfix"));

        // Prefix, so session state is cleared before StartOfRound tears down.
        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("StartOfRound_OnDestroy_Prefix"));

        harmony.Patch(
            original: typeof(GameNetworkManager).GetMethod(nameof(GameNetworkManager.SetInstanceValuesBackToDefault), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("SetInstanceValuesBackToDefault_Prefix"));

        harmony.Patch(
            original: typeof(StartOfRound).GetMethod(nameof(StartOfRound.StartGame), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("StartOfRound_StartGame_Prefix"));

        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("OnShipLandedMiscEvents", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            postfix: GetPatchMethod("StartOfRound_OnShipLandedMiscEvents_Postfix"));

        harmony.Patch(
            original: typeof(StartOfRound).GetMethod(nameof(StartOfRound.ShipLeave), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("StartOfRound_ShipLeave_Prefix"));

        harmony.Patch(
            original: typeof(StartOfRound).GetMethod(nameof(StartOfRound.SetShipReadyToLand), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            postfix: GetPatchMethod("StartOfRound_SetShipReadyToLand_Postfix"));

        // The prefix and postfix pair passes the execute-stage flag through Harmony's __state.
        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("EndOfGameClientRpc", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("EndOfGameClientRpc_Prefix"),
            postfix: GetPatchMethod("EndOfGameClientRpc_Postfix"));

        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("OnPlayerConnectedClientRpc", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("OnPlayerConnectedClientRpc_Prefix"),
            postfix: GetPatchMethod("OnPlayerConnectedClientRpc_Postfix"));

        // Both hooks are bound to the (int, ulong) overload, matching the parameters of
        // OnPlayerDC_Prefix and OnPlayerDC_Postfix.
        harmony.Patch(
            original: typeof(StartOfRound).GetMethod("OnPlayerDC", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(int), typeof(ulong) }, null),
            prefix: GetPatchMethod("OnPlayerDC_Prefix"),
            postfix: GetPatchMethod("OnPlayerDC_Postfix"));

        harmony.Patch(
            original: typeof(PlayerControllerB).GetMethod("ConnectClientToPlayerObject", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            postfix: GetPatchMethod("ConnectClientToPlayerObject_Postfix"));

        // Patch SendNewPlayerValuesServerRpc so the snapshot is broadcast once the new player's values arrive
        harmony.Patch(
            original: typeof(PlayerControllerB).GetMethod("SendNewPlayerValuesServerRpc", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new[] { typeof(ulong) }, null),
            prefix: GetPatchMethod("SendNewPlayerValuesServerRpc_Prefix"),
            postfix: GetPatchMethod("SendNewPlayerValuesServerRpc_Postfix"));

        harmony.Patch(
            original: typeof(RoundManager).GetMethod(nameof(RoundManager.GenerateNewLevelClientRpc), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("GenerateNewLevelClientRpc_Prefix"));

        harmony.Patch(
            original: typeof(RoundManager).GetMethod(nameof(RoundManager.SetToCurrentLevelWeather), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public),
            prefix: GetPatchMethod("SetToCurrentLevelWeather_Prefix"));

        // Calls the delegate once only to report its current value in the status text.
        statusMessage = $"Patched lobby/approval/connect/disconnect/mid-round sync hooks (AllowJoiningWhileLanded={_allowJoiningWhileLanded()}).";
        return true;
    }

    /// <summary>
    /// Finds a non-public static method of this class by name and wraps it for Harmony. A priority
    /// of -1 leaves the wrapper's priority at Harmony's default; a value of 0 or above sets it
    /// explicitly.
    /// </summary>
    internal static HarmonyMethod GetPatchMethod(string name, int priority = -1)
    {
        var method = new HarmonyMethod(typeof(LateJoinFix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        if (priority >= 0)
        {
            method.priority = priority;
        }
        return method;
    }

    // ── Lobby Joinability & Invite Lockouts ────────────────────────────────────

    private static bool LeaveLobbyAtGameStart_Prefix()
    {
        // Returning false skips the vanilla call, so the lobby remains listed after the round
        // starts.
        return false; // Always skip leaving the lobby
    }

    private static bool DisableInviteFriendsButton_Prefix()
    {
        // Instead of vanilla disabling, the button's visible state is driven by the alpha set in
        // TryApplyInviteFriendsAlpha.
        return false; // Always skip disabling invite button
    }

    /// <summary>
    /// Replaces the vanilla handler. It opens the invite UI only under the condition below, and
    /// skips the original either way.
    /// </summary>
    private static bool InviteFriendsButton_Prefix()
    {
        // Only open the invite UI when the lobby is joinable and Steam is enabled
        if (_isLobbyJoinable && GameNetworkManager.Instance != null && !GameNetworkManager.Instance.disableSteam)
        {
            GameNetworkManager.Instance.InviteFriendsUI();
        }
        return false; // skip vanilla method code
    }

    private static void QuickMenu_Start_Postfix(QuickMenuManager __instance)
    {
        // Works out joinability from scratch each time the quick menu starts, using the menu
        // instance just created.
        RefreshLobbyJoinability(__instance);
    }

    private static void QuickMenu_OpenQuickMenu_Postfix(QuickMenuManager __instance)
    {
        // Full opacity when joinable and 0.2 when not, matching SetLobbyJoinableState.
        TryApplyInviteFriendsAlpha(__instance, _isLobbyJoinable ? 1f : 0.2f);
    }

    /// <summary>
    /// Writes alpha to whatever object the invite-alpha field holds, through a cached "alpha"
    /// property. It does nothing when no menu or field is found.
    /// </summary>
    private static void TryApplyInviteFriendsAlpha(QuickMenuManager menu, float alpha)
    {
        // The `is null` check tests only a true null reference; the scene is then searched for a
        // menu.
        if (menu is null) menu = UnityEngine.Object.FindObjectOfType<QuickMenuManager>();
        // Unity's == also treats a destroyed menu as null here.
        if (menu == null || InviteFriendsAlphaField == null) return;

        object value = InviteFriendsAlphaField.GetValue(menu);
        if (value == null) return;

        // A destroyed Unity object can still be a non-null reference; the overloaded == detects
        // that case.
        if (value is UnityEngine.Object unityObj && unityObj == null) return;

        if (_canvasGroupAlphaProperty == null)
        {
            // The property is taken from this value's runtime type and reused for later values.
            _canvasGroupAlphaProperty = value.GetType().GetProperty("alpha", BindingFlags.Public | BindingFlags.Instance);
        }
        _canvasGroupAlphaProperty?.SetValue(value, alpha);
    }

    /// <summary>
    /// Records the flag, asks GameNetworkManager to change lobby joinability on the host only, then
    /// updates the invite alpha.
    /// </summary>
    private static void SetLobbyJoinableState(bool joinable, QuickMenuManager quickMenu = null)
    {
        // The flag is updated on clients as well, even though they skip the lobby call below.
        _isLobbyJoinable = joinable;

        if (GameNetworkManager.Instance != null)
        {
            // Invoke SetLobbyJoinable with server-side guard check to prevent native null access exception on clients
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer)
            {
                try
                {
                    GameNetworkManager.Instance.SetLobbyJoinable(joinable);
                }
                catch (Exception ex)
                {
                    // A failed lobby call is logged at debug level; the flag and alpha are still
                    // applied.
                    _logger?.LogDebug($"[LateJoinFix] SetLobbyJoinable({joinable}) skipped: {ex.Message}");
                }
            }
        }

        TryApplyInviteFriendsAlpha(quickMenu, joinable ? 1f : 0.2f);
    }

    /// <summary>
    /// Gathers ship phase, landing, leaving and player counts from StartOfRound and lets
    /// LateJoinCore.ShouldLobbyBeJoinable decide.
    /// </summary>
    private static void RefreshLobbyJoinability(QuickMenuManager quickMenu = null)
    {
        StartOfRound sor = StartOfRound.Instance;
        var players = sor != null ? sor.allPlayerScripts : null;
        // Without StartOfRound or a player array the lobby is treated as not joinable.
        bool shouldBeJoinable =
            sor != null &&
            players != null &&
            LateJoinCore.ShouldLobbyBeJoinable(
                hasStartOfRound: true,
                sor.inShipPhase,
                _allowJoiningWhileLanded(),
                sor.shipHasLanded,
                sor.shipIsLeaving,
                sor.connectedPlayersAmount,
                players.Length);

        // Called on every refresh, so the lobby and alpha are rewritten even when the result has
        // not changed.
        SetLobbyJoinableState(shouldBeJoinable, quickMenu);
    }

    // ── Custom Hooks ──────────────────────────────────────────────────────────

    private static void ConnectionApproval_Postfix(
        GameNetworkManager __instance,
        NetworkManager.ConnectionApprovalRequest request,
        NetworkManager.ConnectionApprovalResponse response)
    {
        // Any missing piece leaves the vanilla approval response as it is.
        if (__instance == null || response == null || NetworkManager.Singleton == null) return;

        StartOfRound sor = StartOfRound.Instance;
        var players = sor != null ? sor.allPlayerScripts : null;
        // A false hasSOR turns every ship flag below into false and both counts into 0.
        bool hasSOR = sor != null && players != null;

        // LateJoinCore gets the vanilla result and reason along with session state, and decides
        // whether to override them; the request payload is passed in as received.
        var decision = LateJoinCore.EvaluateConnectionApproval(
            requestClientId: request.ClientNetworkId,
            localClientId: NetworkManager.Singleton.LocalClientId,
            currentlyApproved: response.Approved,
            currentReason: response.Reason,
            hasStartOfRound: hasSOR,
            inShipPhase: hasSOR && sor.inShipPhase,
            allowJoiningWhileLanded: _allowJoiningWhileLanded(),
            shipHasLanded: hasSOR && sor.shipHasLanded,
            shipIsLeaving: hasSOR && sor.shipIsLeaving,
            connectedPlayersAmount: hasSOR ? sor.connectedPlayersAmount : 0,
            maxPlayerSlots: hasSOR ? players.Length : 0,
            payload: request.Payload,
            hostGameVersionNum: __instance.gameVersionNum,
            disableSteam: __instance.disableSteam,
            kickedSteamIds: hasSOR ? sor.KickedClientIds : null);

        // The response is changed only when the decision asks for an override; otherwise the
        // vanilla answer stands.
        if (decision.OverrideResult)
        {
            response.Approved = decision.Approved;
            response.Reason = decision.Reason;
            // CreatePlayerObject is false so Netcode spawns no player prefab for the new client.
            response.CreatePlayerObject = false;
            // Pending is false so approval completes immediately.
            response.Pending = false;

            if (decision.Approved && sor != null)
            {
                // Logged only for approvals while a StartOfRound exists.
                _logger?.LogInfo($"[LateJoinFix] Approved late-joining client {request.ClientNetworkId} (inShipPhase={sor.inShipPhase}, shipHasLanded={sor.shipHasLanded}).");
            }
        }
    }

    // ── Custom Named Message & State Storage ──────────────────────────────────

    private static void EnsureCustomMessageHandlerRegistered()
    {
        // Safe to call repeatedly: it does nothing while the current manager already holds the
        // handler, and it moves the handler when the manager changes.
        CustomMessagingManager manager = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (manager == null || _registeredMessagingManager == manager) return;

        // Drops any handler left on a previous manager before registering on the new one.
        UnregisterCustomMessageHandler();
        manager.RegisterNamedMessageHandler(SyncMessageName, OnReceiveLateJoinSyncMessage);
        // Recorded only after registration succeeds.
        _registeredMessagingManager = manager;
    }

    /// <summary>
    /// Removes the handler from the manager it was registered on, ignoring any exception raised by
    /// that manager.
    /// </summary>
    private static void UnregisterCustomMessageHandler()
    {
        if (_registeredMessagingManager != null)
        {
            try
            {
                _registeredMessagingManager.UnregisterNamedMessageHandler(SyncMessageName);
            }
            catch { }
            // Cleared even when unregistering threw, so the next Ensure call registers again.
            _registeredMessagingManager = null;
        }
    }
    /// <summary>
    /// Clears per-session state. The logger, joining delegate and reflection caches are kept; the
    /// coroutine handles are cleared without stopping the coroutines.
    /// </summary>
    private static void ResetSessionRuntimeState()
    {
        UnregisterCustomMessageHandler();
        _latestClientSnapshot = null;
        _generatedMidRoundLevel = (false, 0, 0);
        _hasPendingWeatherOverride = false;
        _pendingWeatherOverride = (LevelWeatherType)(-1);
        _cachedSpacePlanetsObject = null;
        _voiceRefreshCoroutine = null;
        _midRoundPostLevelCoroutine = null;
        // The next session starts joinable until a refresh says otherwise.
        _isLobbyJoinable = true;
    }

    // ── Space Planets Rendering / Culling Helpers ──────────────────────────────

    private static void HideSpacePlanets()
    {
        // The object is found by this scene path once and then reused.
        if (_cachedSpacePlanetsObject == null)
        {
            // GameObject.Find returns only active objects, so the reference cached here is what
            // lets RestoreSpacePlanets find the object again after hiding it.
            _cachedSpacePlanetsObject = GameObject.Find("Environment/SpaceProps/Planets");
        }
        if (_cachedSpacePlanetsObject != null)
        {
            _cachedSpacePlanetsObject.SetActive(false);
        }
    }

    /// <summary>
    /// Mirror of HideSpacePlanets that re-enables the cached planets object.
    /// </summary>
    private static void RestoreSpacePlanets()
    {
        if (_cachedSpacePlanetsObject == null)
        {
            _cachedSpacePlanetsObject = GameObject.Find("Environment/SpaceProps/Planets");
        }
        if (_cachedSpacePlanetsObject != null)
        {
            _cachedSpacePlanetsObject.SetActive(true);
        }
    }

    // ── Game Start / Landing / Leaving Lifecycle Housekeeping ──────────────────

    private static void StartOfRound_Start_Postfix()
    {
        // Registration comes first, so a snapshot sent during the refresh or soon after has a
        // handler waiting.
        EnsureCustomMessageHandlerRegistered();
        RefreshLobbyJoinability();
    }

    private static void StartOfRound_OnDestroy_Prefix()
    {
        // Clears session state before StartOfRound is torn down.
        ResetSessionRuntimeState();
    }

    private static void SetInstanceValuesBackToDefault_Prefix()
    {
        // Also cleared when GameNetworkManager resets to defaults, covering exits that may not
        // pass through StartOfRound.OnDestroy.
        ResetSessionRuntimeState();
    }

    private static void StartOfRound_StartGame_Prefix()
    {
        // A new round forgets the generated level, so the same level and seed can be generated
        // again.
        _generatedMidRoundLevel = (false, 0, 0);
        _hasPendingWeatherOverride = false;
        // Closed outright during game start, without consulting LateJoinCore.
        SetLobbyJoinableState(false);
    }

    private static void StartOfRound_OnShipLandedMiscEvents_Postfix()
    {
        // Re-evaluated once the ship has landed; LateJoinCore decides whether landing reopens the
        // lobby.
        RefreshLobbyJoinability();
    }

    private static void StartOfRound_ShipLeave_Prefix()
    {
        // Closed while the ship leaves, and the planets hidden for a mid-round join are shown
        // again.
        SetLobbyJoinableState(false);
        RestoreSpacePlanets();
    }

    private static void StartOfRound_SetShipReadyToLand_Postfix()
    {
        // Back in orbit and ready to land: generation history and weather override are cleared,
        // the planets restored and joinability rechecked.
        _generatedMidRoundLevel = (false, 0, 0);
        _hasPendingWeatherOverride = false;
        RestoreSpacePlanets();
        RefreshLobbyJoinability();
    }

    // ── End Of Round Client Reset ──────────────────────────────────────────────

    private static void EndOfGameClientRpc_Prefix(StartOfRound __instance, out bool __state)
    {
        // Records whether RpcExecStageHelper reports the execute stage, so the postfix acts only
        // once for this RPC.
        __state = RpcExecStageHelper.IsExecuteStage(__instance);
    }

    private static void EndOfGameClientRpc_Postfix(bool __state)
    {
        // Any pass other than the execute stage leaves state untouched.
        if (!__state) return;

        // End of round clears the generation history and weather override.
        _generatedMidRoundLevel = (false, 0, 0);
        _hasPendingWeatherOverride = false;
        RestoreSpacePlanets();
        RefreshLobbyJoinability();
    }

    // ── Player Slot & Ownership Sanitization Guards ────────────────────────────

    private static void OnPlayerConnectedClientRpc_Prefix(
        StartOfRound __instance,
        ulong clientId,
        int assignedPlayerObjectId,
        out OnPlayerConnectedPrefixState __state)
    {
        // Outside the execute stage the default state carries IsExecuteStage as false, so the
        // postfix exits at once.
        if (__instance == null || !RpcExecStageHelper.IsExecuteStage(__instance))
        {
            __state = default;
            return;
        }

        // Register handler on client if not present
        EnsureCustomMessageHandlerRegistered();

        // Captures each slot's dead flag before the vanilla RPC changes any player fields;
        // reconciliation uses these values.
        PlayerControllerB[] players = __instance.allPlayerScripts;
        // Stays null when there is no player array and is passed to LateJoinCore as is.
        bool[] wasDead = null;
        if (players != null)
        {
            wasDead = new bool[players.Length];
            for (int i = 0; i < players.Length; i++)
            {
                wasDead[i] = players[i] != null && players[i].isPlayerDead;
            }
        }

        // Activate object early so slot can be safely inspected
        if (__instance.allPlayerObjects != null &&
            assignedPlayerObjectId >= 0 &&
            assignedPlayerObjectId < __instance.allPlayerObjects.Length &&
            __instance.allPlayerObjects[assignedPlayerObjectId] != null)
        {
            // The assigned slot's object is activated before vanilla code runs, so it can be
            // inspected.
            __instance.allPlayerObjects[assignedPlayerObjectId].SetActive(true);
        }

        // Hands the execute flag and dead flags to the postfix through Harmony's __state.
        __state = new OnPlayerConnectedPrefixState(isExecuteStage: true, wasDeadBeforeConnect: wasDead);
    }

    private static void OnPlayerConnectedClientRpc_Postfix(
        StartOfRound __instance,
        ulong clientId,
        int connectedPlayers,
        ulong[] connectedPlayerIdsOrdered,
        int assignedPlayerObjectId,
        OnPlayerConnectedPrefixState __state)
    {
        // Acts only on the execute pass with a usable player array.
        if (!__state.IsExecuteStage || __instance == null || __instance.allPlayerScripts == null) return;

        // Safety net client-side lazy registration
        EnsureCustomMessageHandlerRegistered();

        PlayerControllerB[] players = __instance.allPlayerScripts;
        GameObject[] playerObjects = __instance.allPlayerObjects;

        // LateJoinCore works out each slot's owner, dead and controlled flags and visibility from
        // the server's ordered id list and the pre-connect dead flags, and outputs a living count.
        ReconciledSlotState[] reconciled = LateJoinCore.ReconcilePlayerSlotsOnConnect(
            players.Length,
            connectedPlayerIdsOrdered,
            __state.WasDeadBeforeConnect,
            assignedPlayerObjectId,
            clientId,
            out int reconciledLivingPlayers);

        // Loops over the reconciled length while indexing the scene's players.
        for (int i = 0; i < reconciled.Length; i++)
        {
            var p = players[i];
            if (p == null) continue;
            ReconciledSlotState state = reconciled[i];

            if (state.IsOccupied)
            {
                p.actualClientId = state.ActualClientId;
                p.isPlayerDead = state.IsPlayerDead;
                p.isPlayerControlled = state.IsPlayerControlled;

                // Rewrites the client id to slot index mapping for each occupied slot, replacing
                // any older entry for that id.
                __instance.ClientPlayerList[state.ActualClientId] = i;

                if (p.gameObject != null)
                {
                    // Object visibility follows the reconciled state, so dead or empty occupied
                    // slots can stay hidden.
                    p.gameObject.SetActive(state.ShouldObjectBeActive);
                }

                if (state.IsPlayerDead && playerObjects != null && i < playerObjects.Length && playerObjects[i] != null)
                {
                    // Hides the model of a slot that reconciles as dead.
                    p.DisablePlayerModel(playerObjects[i], false, false);
                }
            }
            else
            {
                // Unoccupied slots only lose their controlled flag; their other fields are left as
                // they are.
                p.isPlayerControlled = false;
            }
        }

        // Replaces the vanilla living count with the reconciled one.
        __instance.livingPlayers = reconciledLivingPlayers;

        bool isLocal = NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == clientId;
        if (assignedPlayerObjectId >= 0 && assignedPlayerObjectId < players.Length && players[assignedPlayerObjectId] != null)
        {
            PlayerControllerB assigned = players[assignedPlayerObjectId];
            if (playerObjects != null && assignedPlayerObjectId < playerObjects.Length && playerObjects[assignedPlayerObjectId] != null)
            {
                playerObjects[assignedPlayerObjectId].SetActive(true);
                // Shows the assigned slot's model, passing whether that slot belongs to this
                // client.
                assigned.DisablePlayerModel(playerObjects[assignedPlayerObjectId], true, isLocal);
            }

            if (isLocal)
            {
                // StartOfRound and GameNetworkManager both get the same local controller, so
                // anything reading either one sees the new player.
                __instance.localPlayerController = assigned;
                __instance.thisClientPlayerId = assignedPlayerObjectId;
                if (GameNetworkManager.Instance != null)
                {
                    GameNetworkManager.Instance.localPlayerController = assigned;
                }
            }
        }

        // Server pushes the authoritative snapshot to the newly connected remote client
        if (__instance.IsServer && NetworkManager.Singleton != null && clientId != NetworkManager.Singleton.LocalClientId)
        {
            SendLateJoinSyncSnapshotToClient(__instance, clientId);
        }

        // The player count changed, so joinability is rechecked.
        RefreshLobbyJoinability();
    }

    // ── Player Suit Sync (One-Shot, on Connect Completion) ──

    private static void SendNewPlayerValuesServerRpc_Prefix(
        PlayerControllerB __instance,
        out bool __state)
    {
        // Capture execution state before vanilla server logic runs
        __state = RpcExecStageHelper.IsExecuteStage(__instance);
    }

    /// <summary>
    /// Runs on the host after a player's values arrive. It rebuilds a full snapshot and sends it to
    /// every remote client, not just the new one.
    /// </summary>
    private static void SendNewPlayerValuesServerRpc_Postfix(
        PlayerControllerB __instance,
        bool __state)
    {
        // Requires the execute stage and the server side; otherwise nothing is sent.
        if (!__state || __instance == null || !__instance.IsServer || StartOfRound.Instance == null || NetworkManager.Singleton == null)
            return;

        // Makes sure the handler exists on the host's current manager before any send.
        EnsureCustomMessageHandlerRegistered();

        // Broadcast the complete assembled snapshot (including the newly loaded suit slot) to all clients instantaneously
        BroadcastLateJoinSyncSnapshotToRemoteClients(StartOfRound.Instance);
    }

    // ── Level Generation Local Player Guard ───────────────────────────────────

    private static void GenerateNewLevelClientRpc_Prefix()
    {
        // On clients, repair a missing local player controller link before level generation runs
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer) return;

        if (StartOfRound.Instance != null)
        {
            // A missing reference on either StartOfRound or GameNetworkManager triggers the
            // repair.
            if (StartOfRound.Instance.localPlayerController == null || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                LocalPlayerResolver.TryRepairLocalPlayerController(_logger);
            }
        }
    }

    // ── Weather Suppression Override Patch ──────────────────────────────────

    private static void SetToCurrentLevelWeather_Prefix(RoundManager __instance)
    {
        // Applies only while a mid-round generation is pending, overriding whatever weather
        // vanilla would set from the level.
        if (_hasPendingWeatherOverride && __instance != null && __instance.currentLevel != null)
        {
            __instance.currentLevel.currentWeather = _pendingWeatherOverride;
        }
    }

    /// <summary>
    /// Runs after a player object is bound to its client. A client re-applies the cached snapshot
    /// if one arrived first; otherwise only names and radar are synced. Voice is refreshed in both
    /// cases.
    /// </summary>
    private static void ConnectClientToPlayerObject_Postfix(PlayerControllerB __instance)
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null) return;

        EnsureCustomMessageHandlerRegistered();

        // Client reconciles immediately upon connection with its cached authoritative snapshot
        if (_latestClientSnapshot != null && NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer)
        {
            // Level generation stays off here; only the message handler may start it, so a late
            // bind cannot trigger generation a second time.
            ApplyPlayerAndTriggerStateFromSnapshot(sor, _latestClientSnapshot, allowMidRoundLevelGen: false);
        }
        else
        {
            // On the host, or before any snapshot has arrived, only names and radar are synced,
            // without host transforms.
            RadarTargetNameSyncFix.SyncAllPlayerNamesAndRadar(sor, includeHostTransforms: false);
        }

        ScheduleVoiceChatRefresh(sor);
    }

    // ── Authoritative Snapshot Assembly & Serialization Core ──────────────────

    private static LateJoinSyncSnapshot BuildAuthoritativeSnapshot(StartOfRound sor)
    {
        // A null player array yields a snapshot with no slots.
        PlayerControllerB[] players = sor.allPlayerScripts ?? Array.Empty<PlayerControllerB>();
        // Built on the host: one slot record per player, the living count, ship and terminal
        // flags, landed-level parameters and held triggers.
        LateJoinPlayerSlotState[] slots = new LateJoinPlayerSlotState[players.Length];
        int livingCount = 0;

        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p == null)
            {
                // An empty slot is recorded as uncontrolled and alive, with ids 0, suit 0 and
                // health 100, named by its index: slot 2 becomes "Player #2".
                slots[i] = new LateJoinPlayerSlotState(false, false, false, 0UL, 0UL, $"Player #{i}", 0, false, true, true, 100);
                continue;
            }

            // Counts only players who are controlled and alive.
            if (p.isPlayerControlled && !p.isPlayerDead) livingCount++;

            slots[i] = new LateJoinPlayerSlotState(
                isControlled: p.isPlayerControlled,
                isDead: p.isPlayerDead,
                disconnectedMidGame: p.disconnectedMidGame,
                actualClientId: p.actualClientId,
                playerSteamId: p.playerSteamId,
                playerUsername: p.playerUsername ?? $"Player #{i}",
                currentSuitId: p.currentSuitID,
                isInsideFactory: p.isInsideFactory,
                isInElevator: p.isInElevator,
                isInHangarShipRoom: p.isInHangarShipRoom,
                health: p.health);
        }

        // As a side effect the host's own livingPlayers is replaced by this recount.
        sor.livingPlayers = livingCount;

        // Terminal usage state
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // The terminal counts as in use only when its placeable object exists and reports inUse.
        bool terminalInUse = terminal != null && terminal.placeableObject != null && terminal.placeableObject.inUse;

        var snapshot = new LateJoinSyncSnapshot
        {
            PlayerSlots = slots,
            LivingPlayers = livingCount,
            InShipPhase = sor.inShipPhase,
            ShipHasLanded = sor.shipHasLanded,
            ShipDoorsEnabled = sor.shipDoorsEnabled,
            HangarDoorsClosed = sor.hangarDoorsClosed,
            TerminalInUse = terminalInUse
        };

        // If on an actual planet, extract full generation parameters and environment states
        if (!sor.inShipPhase)
        {
            // In orbit these fields keep their default values; only a landed round fills them.
            RoundManager rm = RoundManager.Instance;
            // The level on RoundManager is preferred, with StartOfRound's level as the fallback.
            var currentLevel = (rm != null && rm.currentLevel != null) ? rm.currentLevel : sor.currentLevel;
            MoldSpreadManager mold = UnityEngine.Object.FindObjectOfType<MoldSpreadManager>();
            BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
            TimeOfDay tod = TimeOfDay.Instance;

            snapshot.RandomMapSeed = sor.randomMapSeed;
            snapshot.CurrentLevelId = sor.currentLevelID;
            // -1 when no level is found, which the client treats as the no-override sentinel.
            snapshot.CurrentWeather = currentLevel != null ? (int)currentLevel.currentWeather : -1;
            // The iteration count comes from the level; only without a level does it fall back to
            // the mold manager's daily count, then 0.
            snapshot.MoldSpreadIterations = currentLevel != null ? currentLevel.moldSpreadIterations : (mold != null ? mold.iterationsThisDay : 0);
            snapshot.MoldStartPosition = currentLevel != null ? currentLevel.moldStartPosition : -1;

            int[] destroyed = Array.Empty<int>();
            // The level id must index planetMoldStates; out of range leaves the destroyed list
            // empty.
            if (mold != null && mold.planetMoldStates != null && sor.currentLevelID >= 0 && sor.currentLevelID < mold.planetMoldStates.Length)
            {
                if (mold.planetMoldStates[sor.currentLevelID]?.destroyedMold != null)
                    destroyed = mold.planetMoldStates[sor.currentLevelID].destroyedMold.ToArray();
            }
            snapshot.DestroyedMold = destroyed;

            // Power counts as on when no breaker box exists.
            snapshot.IsPowerOn = breaker == null || breaker.isPowerOn;
            snapshot.CurrentDayTime = tod != null ? tod.currentDayTime : 0f;
            snapshot.GlobalTime = tod != null ? tod.globalTime : 0f;
        }

        // Occupied InteractTriggers scan
        var occList = new List<LateJoinOccupiedTriggerState>();
        // Searches the scene for interact triggers; each one is checked before it is recorded.
        InteractTrigger[] allTriggers = UnityEngine.Object.FindObjectsOfType<InteractTrigger>();
        foreach (InteractTrigger trigger in allTriggers)
        {
            // Keeps only triggers in a special animation that ends only when stopped manually.
            if (trigger == null || !trigger.isPlayingSpecialAnimation || !trigger.stopAnimationManually) continue;

            // The NetworkObject may sit on the trigger itself or on a parent; unspawned ones are
            // skipped because clients look them up by id.
            NetworkObject netObj = trigger.NetworkObject != null ? trigger.NetworkObject : trigger.GetComponentInParent<NetworkObject>();
            if (netObj == null || !netObj.IsSpawned) continue;

            int holderSlot = FindHolderSlotForTrigger(trigger, players);
            if (holderSlot >= 0)
            {
                // The index is taken among all triggers under the NetworkObject, inactive ones
                // included. ApplyOccupiedTriggers repeats the same call on the client, so both
                // must see the same hierarchy.
                var siblings = netObj.GetComponentsInChildren<InteractTrigger>(true);
                int index = Array.IndexOf(siblings, trigger);
                if (index >= 0)
                {
                    // Records the network id, the trigger's index under it and the holding slot.
                    occList.Add(new LateJoinOccupiedTriggerState(netObj.NetworkObjectId, index, holderSlot));
                }
            }
        }
        snapshot.OccupiedTriggers = occList.ToArray();

        return snapshot;
    }

    /// <summary>
    /// Finds the slot of the living, controlled player holding a trigger, or -1.
    /// </summary>
    private static int FindHolderSlotForTrigger(InteractTrigger trigger, PlayerControllerB[] players)
    {
        if (trigger.playerScriptInSpecialAnimation != null)
        {
            PlayerControllerB p = trigger.playerScriptInSpecialAnimation;
            // The holder's playerClientId is used directly as a slot index when it fits: with 4
            // slots, an id of 2 gives slot 2.
            if (p.isPlayerControlled && !p.isPlayerDead && p.playerClientId < (ulong)players.Length)
                return (int)p.playerClientId;
        }

        // Otherwise every living controlled player is checked by the trigger they animate with, or
        // by whether the trigger has locked their body or transform.
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = players[i];
            if (p != null && p.isPlayerControlled && !p.isPlayerDead)
            {
                if (p.currentTriggerInAnimationWith == trigger ||
                    (trigger.lockedPlayer != null && (trigger.lockedPlayer == p.thisPlayerBody || trigger.lockedPlayer == p.transform)))
                {
                    return i;
                }
            }
        }
        // A result of -1 leaves the trigger out of the snapshot.
        return -1;
    }

    /// <summary>
    /// Builds a fresh snapshot and sends it to one client over the named message.
    /// </summary>
    private static void SendLateJoinSyncSnapshotToClient(StartOfRound sor, ulong targetClientId)
    {
        CustomMessagingManager customManager = NetworkManager.Singleton?.CustomMessagingManager;
        if (customManager == null) return;

        LateJoinSyncSnapshot snapshot = BuildAuthoritativeSnapshot(sor);
        byte[] payload = LateJoinSyncSerializer.Serialize(snapshot);

        // The writer starts at payload plus 32 bytes, leaving room for the array's length prefix,
        // and may grow to the larger of payload plus 64 and 65536. For a 1000-byte payload that is
        // 1032 bytes initially and a 65536 cap.
        using var writer = new FastBufferWriter(payload.Length + 32, Allocator.Temp, Math.Max(payload.Length + 64, 65536));
        writer.WriteValueSafe(payload);

        customManager.SendNamedMessage(
            SyncMessageName,
            targetClientId,
            writer,
            NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Sends one fresh snapshot to every connected client except the local one.
    /// </summary>
    private static void BroadcastLateJoinSyncSnapshotToRemoteClients(StartOfRound sor)
    {
        NetworkManager nm = NetworkManager.Singleton;
        CustomMessagingManager customManager = nm?.CustomMessagingManager;
        if (nm == null || customManager == null || nm.ConnectedClientsIds == null) return;

        var remoteTargets = new List<ulong>();
        IReadOnlyList<ulong> connectedIds = nm.ConnectedClientsIds;
        for (int i = 0; i < connectedIds.Count; i++)
        {
            if (connectedIds[i] != nm.LocalClientId)
            {
                remoteTargets.Add(connectedIds[i]);
            }
        }

        // With no remote clients the snapshot is not even built.
        if (remoteTargets.Count == 0) return;

        LateJoinSyncSnapshot snapshot = BuildAuthoritativeSnapshot(sor);
        byte[] payload = LateJoinSyncSerializer.Serialize(snapshot);

        // Here the cap is payload plus 64, so a 1000-byte payload allows up to 1064 bytes.
        using var writer = new FastBufferWriter(payload.Length + 32, Allocator.Temp, payload.Length + 64);
        writer.WriteValueSafe(payload);

        customManager.SendNamedMessage(
            SyncMessageName,
            remoteTargets,
            writer,
            NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Accepted only on a client and only from the server's client id, so the host ignores its own
    /// broadcasts.
    /// </summary>
    private static void OnReceiveLateJoinSyncMessage(ulong senderClientId, FastBufferReader reader)
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer || senderClientId != NetworkManager.ServerClientId)
            return;

        try
        {
            // Reads the byte array written by WriteValueSafe on the sending side.
            reader.ReadValueSafe(out byte[] payload);
            if (!LateJoinSyncSerializer.TryDeserialize(payload, out LateJoinSyncSnapshot snapshot) || snapshot == null)
            {
                _logger?.LogWarning("[LateJoinFix] Received malformed latejoin_sync payload.");
                return;
            }

            // Cached before applying, so ConnectClientToPlayerObject_Postfix can re-apply it when
            // the local player binds later.
            _latestClientSnapshot = snapshot;
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
            {
                // A snapshot that arrives before StartOfRound exists is only cached.
                ApplyPlayerAndTriggerStateFromSnapshot(sor, snapshot, allowMidRoundLevelGen: true);
            }
        }
        catch (Exception ex)
        {
            // Any exception while applying is logged as a warning and not rethrown into Netcode's
            // message handling.
            _logger?.LogWarning($"[LateJoinFix] Failed processing latejoin_sync message: {ex}");
        }
    }

    /// <summary>
    /// Applies a snapshot on a client: slot identity, life and suit state, then living count, radar
    /// names, terminal, held triggers and voice. It may start mid-round generation, and finally
    /// rechecks joinability.
    /// </summary>
    private static void ApplyPlayerAndTriggerStateFromSnapshot(StartOfRound sor, LateJoinSyncSnapshot snapshot, bool allowMidRoundLevelGen)
    {
        PlayerControllerB[] players = sor.allPlayerScripts;
        GameObject[] playerObjects = sor.allPlayerObjects;
        if (players == null) return;

        // Safety net verification run before player visibility is applied
        LocalPlayerResolver.TryRepairLocalPlayerController(_logger);

        // Only slots present on both sides are applied: 4 local players with 8 snapshot slots
        // gives 4.
        int count = Mathf.Min(players.Length, snapshot.PlayerSlots.Length);
        for (int i = 0; i < count; i++)
        {
            var p = players[i];
            if (p == null) continue;
            LateJoinPlayerSlotState state = snapshot.PlayerSlots[i];

            // Copied for every slot, including empty ones.
            p.disconnectedMidGame = state.DisconnectedMidGame;

            // A dead slot gets its identity and location flags, with its object active but its
            // model hidden.
            if (state.IsDead)
            {
                p.actualClientId = state.ActualClientId;
                p.playerSteamId = state.PlayerSteamId;
                p.isPlayerDead = true;
                p.isPlayerControlled = false;
                // setPositionOfDeadPlayer is set and server snapping cleared for the dead slot.
                p.setPositionOfDeadPlayer = true;
                p.snapToServerPosition = false;
                p.health = state.Health;
                p.isInsideFactory = state.IsInsideFactory;
                p.isInElevator = state.IsInElevator;
                p.isInHangarShipRoom = state.IsInHangarShipRoom;

                if (p.gameObject != null) p.gameObject.SetActive(true);

                if (playerObjects != null && i < playerObjects.Length && playerObjects[i] != null)
                {
                    p.DisablePlayerModel(playerObjects[i], false, false);
                }

                // An empty name in the snapshot keeps the local name.
                if (!string.IsNullOrEmpty(state.PlayerUsername))
                {
                    p.playerUsername = state.PlayerUsername;
                    if (p.usernameBillboardText != null) p.usernameBillboardText.text = state.PlayerUsername;
                }
            }
            else if (state.IsControlled)
            {
                p.actualClientId = state.ActualClientId;
                p.playerSteamId = state.PlayerSteamId;
                p.isPlayerDead = false;
                p.isPlayerControlled = true;

                // Enforce ONLY remote client instance member states ( HUDManager.UpdateHealthUI relies exclusively on localPlayerController instance members )
                if (p != sor.localPlayerController)
                {
                    // Location and health are written only for remote players, so the local
                    // player's own values stay local.
                    p.isInsideFactory = state.IsInsideFactory;
                    p.isInElevator = state.IsInElevator;
                    p.isInHangarShipRoom = state.IsInHangarShipRoom;
                    p.health = state.Health;
                }

                if (p.gameObject != null && !p.gameObject.activeSelf) p.gameObject.SetActive(true);

                if (!string.IsNullOrEmpty(state.PlayerUsername))
                {
                    p.playerUsername = state.PlayerUsername;
                    if (p.usernameBillboardText != null) p.usernameBillboardText.text = state.PlayerUsername;
                }
            }
            else
            {
                p.isPlayerDead = false;
                p.isPlayerControlled = false;
            }

            // ONE-SHOT SUIT SWITCH RECONCILIATION TRIGGER (Controlled or already-deceased placed dead)
            if (state.IsControlled || state.IsDead)
            {
                if (p.currentSuitID != state.CurrentSuitId)
                {
                    try
                    {
                        // A failed suit switch is logged at debug level and the loop continues
                        // with the next slot.
                        UnlockableSuit.SwitchSuitForPlayer(p, state.CurrentSuitId, false);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug($"[LateJoinFix] SwitchSuitForPlayer(slot={i}, suit={state.CurrentSuitId}) skipped: {ex.Message}");
                    }
                }
            }
        }

        // Takes the host's living count directly rather than recounting locally.
        sor.livingPlayers = snapshot.LivingPlayers;
        // Syncs names and radar with host transforms included, unlike the connect-time call.
        RadarTargetNameSyncFix.SyncAllPlayerNamesAndRadar(sor, true);

        // Terminal usage enforcement
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal != null && terminal.placeableObject != null)
        {
            // The terminal's in-use flag and light both follow the host.
            terminal.placeableObject.inUse = snapshot.TerminalInUse;
            if (terminal.terminalLight != null)
                terminal.terminalLight.enabled = snapshot.TerminalInUse;
        }

        // Triggers are applied before the voice refresh and before any level generation.
        ApplyOccupiedTriggers(sor, snapshot.OccupiedTriggers);
        ScheduleVoiceChatRefresh(sor);

        // Generation runs only for snapshots taken on a moon and only from the message path.
        if (allowMidRoundLevelGen && !snapshot.InShipPhase)
        {
            TryStartMidRoundLevelSync(sor, snapshot);
        }

        RefreshLobbyJoinability();
    }

    /// <summary>
    /// Marks snapshot triggers as playing and binds each to its holder, resolving the trigger by
    /// network id and child index.
    /// </summary>
    private static void ApplyOccupiedTriggers(StartOfRound sor, LateJoinOccupiedTriggerState[] triggers)
    {
        // Needs Netcode's spawn manager to look up objects by id.
        if (triggers == null || triggers.Length == 0 || NetworkManager.Singleton?.SpawnManager == null) return;

        PlayerControllerB[] players = sor.allPlayerScripts;
        if (players == null) return;

        var spawnedObjects = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
        for (int i = 0; i < triggers.Length; i++)
        {
            LateJoinOccupiedTriggerState t = triggers[i];
            // A holder index outside the player array is skipped.
            if (t.HolderSlotIndex < 0 || t.HolderSlotIndex >= players.Length) continue;
            PlayerControllerB holder = players[t.HolderSlotIndex];
            // The holder must still be living and controlled on this client.
            if (holder == null || !holder.isPlayerControlled || holder.isPlayerDead) continue;

            // Objects not yet spawned on this client are skipped.
            if (spawnedObjects.TryGetValue(t.NetworkObjectId, out NetworkObject netObj) && netObj != null)
            {
                InteractTrigger[] triggersInObj = netObj.GetComponentsInChildren<InteractTrigger>(true);
                if (t.TriggerComponentIndex >= 0 && t.TriggerComponentIndex < triggersInObj.Length)
                {
                    InteractTrigger trigger = triggersInObj[t.TriggerComponentIndex];
                    // A trigger at that index that no longer stops manually is left alone.
                    if (trigger != null && trigger.stopAnimationManually)
                    {
                        trigger.isPlayingSpecialAnimation = true;
                        holder.currentTriggerInAnimationWith = trigger;

                        // The player is locked to the trigger only when it uses both a special
                        // character animation and a vehicle animation.
                        if (trigger.specialCharacterAnimation && trigger.setVehicleAnimation)
                        {
                            trigger.lockedPlayer = holder.transform;
                            trigger.playerScriptInSpecialAnimation = holder;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs the vanilla voice refresh calls, then mutes dead players while the local player is
    /// alive. Any exception is logged at debug level.
    /// </summary>
    private static void RefreshVoiceChatNow(StartOfRound sor)
    {
        try
        {
            // Order matters: voices are tracked first, then playback objects refreshed, then
            // effects applied.
            sor.StartTrackingAllPlayerVoices();
            sor.RefreshPlayerVoicePlaybackObjects();
            sor.UpdatePlayerVoiceEffects();

            // Mute dead players' voices via VoicePlayerState while the local player is alive
            if (sor.localPlayerController != null && !sor.localPlayerController.isPlayerDead && sor.allPlayerScripts != null && VoicePlayerStateField != null)
            {
                // Each dead player's voice state gets its Volume set to 0 through reflection.
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    var p = sor.allPlayerScripts[i];
                    if (p == null || !p.isPlayerDead) continue;

                    object vpState = VoicePlayerStateField.GetValue(p);
                    if (vpState != null)
                    {
                        if (_voiceVolumeProperty == null)
                        {
                            // The Volume property is found on the first voice state object's
                            // runtime type and reused afterwards.
                            _voiceVolumeProperty = vpState.GetType().GetProperty("Volume", BindingFlags.Public | BindingFlags.Instance);
                        }
                        _voiceVolumeProperty?.SetValue(vpState, 0f);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("[LateJoinFix] Voice refresh skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Refreshes now and again at 0.5 s and 2.0 s; a new call replaces any pending delayed refresh
    /// on this StartOfRound.
    /// </summary>
    private static void ScheduleVoiceChatRefresh(StartOfRound sor)
    {
        RefreshVoiceChatNow(sor);
        if (_voiceRefreshCoroutine != null) sor.StopCoroutine(_voiceRefreshCoroutine);
        _voiceRefreshCoroutine = sor.StartCoroutine(DelayedVoiceChatRefreshCoroutine(sor));
    }

    /// <summary>
    /// Captures the leaving player's terminal, trigger and dead state before vanilla OnPlayerDC
    /// changes them. It returns default state for unknown clients, the local client, bad indexes or
    /// empty slots.
    /// </summary>
    private static void OnPlayerDC_Prefix(StartOfRound __instance, int playerObjectNumber, ulong clientId, out PreDisconnectState __state)
    {
        if (__instance == null || __instance.ClientPlayerList == null ||
            !__instance.ClientPlayerList.ContainsKey(clientId) ||
            (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId) ||
            __instance.allPlayerScripts == null ||
            playerObjectNumber < 0 || playerObjectNumber >= __instance.allPlayerScripts.Length)
        {
            // A default state has Valid false, so the postfix does nothing.
            __state = default;
            return;
        }

        PlayerControllerB p = __instance.allPlayerScripts[playerObjectNumber];
        if (p == null)
        {
            __state = default;
            return;
        }

        // The player reference is kept so the postfix works on the same object after vanilla
        // cleanup.
        __state = new PreDisconnectState(
            valid: true,
            player: p,
            slotIndex: playerObjectNumber,
            wasInTerminalMenu: p.inTerminalMenu,
            heldTrigger: p.currentTriggerInAnimationWith,
            wasDead: p.isPlayerDead);
    }

    /// <summary>
    /// After vanilla disconnect handling it releases trigger and terminal locks the leaver held,
    /// renames the vacated slot if alive, and recounts the living. It may trigger ship leave and
    /// rechecks joinability.
    /// </summary>
    private static void OnPlayerDC_Postfix(StartOfRound __instance, PreDisconnectState __state)
    {
        if (!__state.Valid || __instance == null || __state.Player == null) return;

        PlayerControllerB p = __state.Player;

        // Release the lock of a trigger held mid-animation (e.g. teleporter/exit lever) at disconnect
        if (__state.HeldTrigger != null)
        {
            // The trigger recorded before disconnect is released first.
            InteractionLockSafetyFix.ReleaseTriggerLock(__state.HeldTrigger);
        }

        // Scan other special animations lockedPlayer references
        InteractTrigger[] allTriggers = UnityEngine.Object.FindObjectsOfType<InteractTrigger>();
        // Any other trigger still pointing at the leaver, by script, body or transform, is
        // released as well.
        foreach (InteractTrigger trigger in allTriggers)
        {
            if (trigger == null) continue;
            if (trigger.playerScriptInSpecialAnimation == p ||
                (trigger.lockedPlayer != null && (trigger.lockedPlayer == p.thisPlayerBody || trigger.lockedPlayer == p.transform)))
            {
                InteractionLockSafetyFix.ReleaseTriggerLock(trigger);
            }
        }

        // Cleared after the releases so the player holds no trigger or terminal afterwards.
        p.currentTriggerInAnimationWith = null;
        p.inTerminalMenu = false;

        // Terminal Menu Lock Release
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal != null && terminal.placeableObject != null)
        {
            // Looks for any other living controlled player still in the terminal menu.
            bool othersInMenu = false;
            if (__instance.allPlayerScripts != null)
            {
                for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB other = __instance.allPlayerScripts[i];
                    if (other != null && other != p && other.isPlayerControlled && !other.isPlayerDead && other.inTerminalMenu)
                    {
                        othersInMenu = true;
                        break;
                    }
                }
            }

            // The terminal is freed if the leaver was using it, or if it is marked in use but no
            // one else is in the menu. For example, with the leaver not in the menu and the
            // terminal in use by nobody else, it is still released.
            if (__state.WasInTerminalMenu || (terminal.placeableObject.inUse && !othersInMenu))
            {
                terminal.placeableObject.inUse = false;
                if (terminal.terminalLight != null) terminal.terminalLight.enabled = false;
            }
        }

        // Post-disconnect slot identity sanitization
        string vacantSlotUsername = $"Player #{__state.SlotIndex}";
        // Only a slot whose player is alive after vanilla cleanup is renamed; dead slots keep
        // their identity.
        if (!p.isPlayerDead)
        {
            p.playerSteamId = 0; // Clear the Steam ID of the vacated slot
            // For example, slot 3 is renamed "Player #3" on its billboard and map target.
            p.playerUsername = vacantSlotUsername;
            if (p.usernameBillboardText != null) p.usernameBillboardText.text = vacantSlotUsername;

            if (__instance.mapScreen != null && p.transform != null)
            {
                __instance.mapScreen.ChangeNameOfTargetTransform(p.transform, vacantSlotUsername);
            }
        }

        // Recalculate livingPlayers
        int calculatedLiving = 0;
        // Counts living controlled players after the disconnect.
        if (__instance.allPlayerScripts != null)
        {
            for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
            {
                PlayerControllerB other = __instance.allPlayerScripts[i];
                if (other != null && other.isPlayerControlled && !other.isPlayerDead)
                {
                    calculatedLiving++;
                }
            }
        }
        // Overwrites livingPlayers with the fresh count.
        __instance.livingPlayers = calculatedLiving;


        // Last living player disconnecting mid-round triggers automatic ship leave
        bool shouldTriggerAutoShipLeave = LateJoinCore.ShouldTriggerAutoShipLeaveOnDisconnect(
            isServer: __instance.IsServer,
            inShipPhase: __instance.inShipPhase,
            livingPlayers: calculatedLiving,
            allPlayersDead: __instance.allPlayersDead);

        // LateJoinCore decides this from the server flag, ship phase, fresh living count and the
        // all-dead flag.
        if (shouldTriggerAutoShipLeave)
        {
            _logger?.LogInfo("[LateJoinFix] Last living player disconnected mid-round; triggering automatic ship leave.");
            // allPlayersDead is set before the automatic leave is requested.
            __instance.allPlayersDead = true;
            __instance.ShipLeaveAutomatically();
        }

        // A failure in the voice effect update is ignored so that joinability is still rechecked.
        try { __instance.UpdatePlayerVoiceEffects(); } catch { }
        RefreshLobbyJoinability();
    }

    /// <summary>
    /// Waits for the dungeon and breaker box, hides the loading screen, then applies power, time
    /// and the weather effect from the snapshot and refreshes voice.
    /// </summary>
    private static IEnumerator FinalizeMidRoundDungeonAndEnvironmentCoroutine(StartOfRound sor, RoundManager rm, LateJoinSyncSnapshot snapshot)
    {
        // The dungeon wait polls every 0.2 s for at most 20 s, about 100 checks.
        float timeout = Time.realtimeSinceStartup + 20f;
        // The wait happens only on levels that spawn enemies and scrap; it stops when generation
        // completes or the timeout passes.
        while (rm != null && rm.currentLevel != null && rm.currentLevel.spawnEnemiesAndScrap && !rm.dungeonCompletedGenerating && Time.realtimeSinceStartup < timeout)
        {
            yield return new WaitForSeconds(0.2f);
        }

        BreakerBox breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        // The breaker box is searched for up to 5 more seconds at 0.25 s intervals, about 20
        // checks.
        float breakerWait = Time.realtimeSinceStartup + 5f;
        while (breaker == null && rm != null && rm.currentLevel != null && rm.currentLevel.spawnEnemiesAndScrap && Time.realtimeSinceStartup < breakerWait)
        {
            yield return new WaitForSeconds(0.25f);
            breaker = UnityEngine.Object.FindObjectOfType<BreakerBox>();
        }

        // Dismiss the loading screen as vanilla level generation would
        if (HUDManager.Instance != null)
        {
            // The loading darken screen and loading text are turned off once the waits end.
            if (HUDManager.Instance.loadingDarkenScreen != null) HUDManager.Instance.loadingDarkenScreen.enabled = false;
            if (HUDManager.Instance.loadingText != null) HUDManager.Instance.loadingText.enabled = false;
        }

        // Client-side environment fields sync AFTER dungeon finalize completion
        if (rm != null)
        {
            // The host's power state is applied whether or not a breaker box was found; a failure
            // is logged at debug level.
            try { rm.SwitchPower(snapshot.IsPowerOn); }
            catch (Exception ex) { _logger?.LogDebug($"[LateJoinFix] SwitchPower({snapshot.IsPowerOn}) skipped: {ex.Message}"); }
        }

        TimeOfDay tod = TimeOfDay.Instance;
        if (tod != null && rm != null && rm.currentLevel != null)
        {
            // Day time and global time come from the snapshot; both clocks start moving only if
            // the level has time.
            tod.currentDayTime = snapshot.CurrentDayTime;
            tod.globalTime = snapshot.GlobalTime;
            tod.currentDayTimeStarted = rm.currentLevel.planetHasTime;
            tod.movingGlobalTimeForward = rm.currentLevel.planetHasTime;

            // The weather value indexes the time-of-day effects, so it must be a real weather type
            // inside the array.
            if (_pendingWeatherOverride != (LevelWeatherType)(-1) && tod.effects != null && (int)_pendingWeatherOverride >= 0 && (int)_pendingWeatherOverride < tod.effects.Length)
            {
                var weatherEffect = tod.effects[(int)_pendingWeatherOverride];
                if (weatherEffect != null)
                {
                    // The effect is enabled and its permanent object shown, if it has one.
                    weatherEffect.effectEnabled = true;
                    if (weatherEffect.effectPermanentObject != null) weatherEffect.effectPermanentObject.SetActive(true);
                }
            }
        }

        RefreshVoiceChatNow(sor);
        // Nulled on completion so a later start does not stop a finished coroutine.
        _midRoundPostLevelCoroutine = null;
    }
    /// <summary>
    /// Passed from OnPlayerDC_Prefix to the postfix through Harmony's __state; default has Valid
    /// false.
    /// </summary>
    private readonly struct PreDisconnectState
    {
        public PreDisconnectState(bool valid, PlayerControllerB player, int slotIndex, bool wasInTerminalMenu, InteractTrigger heldTrigger, bool wasDead)
        {
            Valid = valid;
            Player = player;
            SlotIndex = slotIndex;
            WasInTerminalMenu = wasInTerminalMenu;
            HeldTrigger = heldTrigger;
            WasDead = wasDead;
        }

        public bool Valid { get; }
        public PlayerControllerB Player { get; }
        public int SlotIndex { get; }
        public bool WasInTerminalMenu { get; }
        public InteractTrigger HeldTrigger { get; }
        public bool WasDead { get; }
    }

    /// <summary>
    /// Passed from the connect prefix to the postfix; default has IsExecuteStage false and no dead
    /// flags.
    /// </summary>
    private readonly struct OnPlayerConnectedPrefixState
    {
        public OnPlayerConnectedPrefixState(bool isExecuteStage, bool[] wasDeadBeforeConnect)
        {
            IsExecuteStage = isExecuteStage;
            WasDeadBeforeConnect = wasDeadBeforeConnect;
        }

        public bool IsExecuteStage { get; }
        public bool[] WasDeadBeforeConnect { get; }
    }

}
