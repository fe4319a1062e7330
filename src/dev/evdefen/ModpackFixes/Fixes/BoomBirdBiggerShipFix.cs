/*
 * Patches the reflected MicBirdAI component through Harmony so that, when a bigger ship is
 * detected, birds in behaviour state 1 are steered to NavMesh-checked perch points outside the
 * ship instead of their own targets. TryApply resolves the type, fields and methods by reflection,
 * then installs patches on Start, DoAIInterval and Update, plus three StartOfRound hooks that
 * clear shared state. The DoAIInterval prefix records the early-despawn flag, repairs the static
 * leader and sets the target, then hands a DoAiPrefixState to the postfix. The postfix counts
 * early despawns and switches arrived birds to state 2. A round-wide anchor and per-bird caches
 * keyed by instance ID are shared by all birds until a lifecycle hook resets them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace dev.evdefen.ModpackFixes.Fixes;

/// <summary>
/// Scoped fix for the Biodiversity Boom Bird (<c>MicBirdAI</c>) misbehaving on
/// bigger-ship mods (WiderShipMod &amp; Melanie2StoryShip).
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Round-scoped exterior perch anchor.</b> On a server DoAI tick with a
///       valid NavMeshAgent, selects a single NavMesh-verified exterior point
///       (<c>TrySelectExteriorPerchAnchor</c>) used as the leader perch. Followers
///       get their own NavMesh-valid perch points around that anchor. The anchor
///       cache resets at <c>StartOfRound.StartGame</c> / <c>EndOfGame</c> / <c>OnDestroy</c>.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Soft arrival.</b> The prefix overrides <c>targetPos</c> with the perch
///       target; the postfix switches to state 2 on arrival.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Early despawn.</b> The prefix captures <c>despawnEarly</c> before the
///       original runs; if it flips, the postfix decrements <c>numberSpawned</c>
///       and promotes a valid <c>firstSpawned</c> leader.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Off-NavMesh spawns</b> are warped to a nearby NavMesh point outside the ship,
///       and the walkie-talkie list is periodically refreshed with outdoor ones first.
///     </description>
///   </item>
/// </list>
/// </remarks>
internal sealed class BoomBirdBiggerShipFix : IFixModule
{
    /// <summary>Per-fix config key under <c>[Fixes]</c>.</summary>
    public const string ModuleConfigKey = "EnableBoomBirdBiggerShipFix";

    /// <summary>Public Thunderstore GUID of Biodiversity.</summary>
    public const string BiodiversityPluginGuid = "com.github.biodiversitylc.Biodiversity";

    /// <summary>Public Thunderstore GUID of WiderShipMod.</summary>
    public const string WiderShipModPluginGuid = "mborsh.WiderShipMod";

    /// <summary>Public Thunderstore GUID of Melanie2StoryShip.</summary>
    public const string TwoStoryShipPluginGuid = "MelanieMelicious.2StoryShip";

    /// <summary>
    /// Reflected type name of the Boom Bird's primary AI component. Kept as a
    /// literal string rather than a direct <c>typeof(...)</c> so the fix
    /// degrades gracefully if Biodiversity is absent.
    /// </summary>
    public const string MicBirdAiTypeName = "Biodiversity.Creatures.MicBird.MicBirdAI";

    /// <summary>
    /// Reflected type name of Biodiversity's <c>MicBirdHandler</c>; used to read its
    /// <c>Instance</c> and <c>compatGUIDS</c>.
    /// </summary>
    public const string MicBirdHandlerTypeName = "Biodiversity.Creatures.MicBird.MicBirdHandler";

    /// <summary>
    /// Logger and plugin detector captured by TryApply; the static patch methods have no other way
    /// to reach them, and every use goes through a null check.
    /// </summary>
    private static ManualLogSource? _logger;
    private static IPluginDetector? _pluginDetector;
    /// <summary>
    /// Reflected MicBirdAI type, needed by EnsureValidFirstSpawned to enumerate live instances. It
    /// is set only after every required member has been found.
    /// </summary>
    private static Type? _micBirdAiType;
    /// <summary>
    /// Optional handler accessors; when either is null, IsBiggerShipActive skips the compat GUID
    /// scan.
    /// </summary>
    private static PropertyInfo? _handlerInstanceProperty;
    private static PropertyInfo? _handlerCompatGuidsProperty;

    /// <summary>
    /// Reflected handles to MicBirdAI members. firstSpawned and sideSet are static and are read or
    /// written with a null target; the rest are per-instance. The two malfunction fields are not
    /// among the required checks, so readers must tolerate them being null.
    /// </summary>
    private static FieldInfo? _firstSpawnedField;
    private static FieldInfo? _sideSetField;
    private static FieldInfo? _spawnPositionField;
    private static FieldInfo? _spawnDoneField;
    private static FieldInfo? _despawnEarlyField;
    private static FieldInfo? _wanderingAlreadyField;
    private static FieldInfo? _compatModeField;
    private static FieldInfo? _targetPosField;
    private static FieldInfo? _setDestCalledAlreadyField;
    private static FieldInfo? _numberOfUpdatesStuckField;
    private static FieldInfo? _walkiesField;
    private static FieldInfo? _malfunctionIntervalField;
    private static FieldInfo? _malfunctionTimesField;

    // Round-scoped anchor shared by all birds; invalidated on lifecycle events.
    private static Vector3? _roundPerchAnchor;
    /// <summary>
    /// Per-bird perch targets keyed by GetInstanceID. The whole cache is cleared whenever the
    /// anchor changes, because follower targets are derived from the anchor.
    /// </summary>
    private static readonly Dictionary<int, Vector3> BirdTargetCache = new Dictionary<int, Vector3>();

    /// <summary>
    /// Per-bird earliest unscaled time of the next walkie-talkie list refresh, keyed by
    /// GetInstanceID.
    /// </summary>
    private static readonly Dictionary<int, float> NextWalkieRefreshTimeByBird = new();

    // Reusable NavMeshPath for validating arrival (avoids per-Update allocation).
    private static NavMeshPath? _sharedNavMeshPath;

    /// <inheritdoc />
    public string Id => ModuleConfigKey;

    /// <inheritdoc />
    public IReadOnlyList<string> RequiredPluginGuids { get; } = new[] { BiodiversityPluginGuid };

    /// <inheritdoc />
    public string ConfigDescription =>
        "Fixes Biodiversity Boom Bird (MicBirdAI) getting stuck and suicide-despawning on enlarged ships " +
        "(WiderShipMod, Melanie2StoryShip) by routing to NavMesh-verified exterior perches, " +
        "recovering off-NavMesh spawns, promoting dead leaders, and ordering outdoor walkie-talkies safely.";

    /// <summary>
    /// Clears the captured services, the reflected type and handler properties, and all round
    /// caches, so TryApply and the patches start again from empty state.
    /// </summary>
    internal static void ResetForTesting()
    {
        _logger = null;
        _pluginDetector = null;
        _micBirdAiType = null;
        _handlerInstanceProperty = null;
        _handlerCompatGuidsProperty = null;
        _roundPerchAnchor = null;
        BirdTargetCache.Clear();
        NextWalkieRefreshTimeByBird.Clear();
        _sharedNavMeshPath = null;
    }

    /// <inheritdoc />
    public bool TryApply(Harmony harmony, ManualLogSource logger, IPluginDetector pluginDetector, out string statusMessage)
    {
        // Asks the plugin detector first, then falls back to a lookup by name across loaded
        // assemblies.
        var micType = pluginDetector.FindType(MicBirdAiTypeName, BiodiversityPluginGuid)
                      ?? AccessTools.TypeByName(MicBirdAiTypeName);
        if (micType == null)
        {
            statusMessage = $"Could not locate '{MicBirdAiTypeName}'.";
            return false;
        }

        // The static flags let firstSpawned and sideSet be read and written with a null target in
        // EnsureValidFirstSpawned and RoundLifecycle_Reset.
        _firstSpawnedField = micType.GetField("firstSpawned", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        _sideSetField = micType.GetField("sideSet", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        _spawnPositionField = micType.GetField("spawnPosition", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _spawnDoneField = micType.GetField("spawnDone", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _despawnEarlyField = micType.GetField("despawnEarly", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _wanderingAlreadyField = micType.GetField("wanderingAlready", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _compatModeField = micType.GetField("compatMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _targetPosField = micType.GetField("targetPos", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _setDestCalledAlreadyField = micType.GetField("setDestCalledAlready", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _numberOfUpdatesStuckField = micType.GetField("numberofupdatesstuck", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _walkiesField = micType.GetField("walkies", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _malfunctionIntervalField = micType.GetField("malfunctionInterval", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        _malfunctionTimesField = micType.GetField("malfunctionTimes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // The Type.EmptyTypes argument selects only the parameterless overloads, since these are
        // the Unity message and AI tick signatures being patched.
        var startMethod = micType.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        var doAiMethod = micType.GetMethod("DoAIInterval", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        var updateMethod = micType.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        // Nothing has been patched yet at this point, so returning false leaves MicBirdAI
        // untouched. The malfunction fields are left out on purpose, because the Update postfix
        // simply skips the forced refresh without them.
        if (_firstSpawnedField == null || _sideSetField == null || _spawnPositionField == null
            || _spawnDoneField == null || _despawnEarlyField == null || _wanderingAlreadyField == null
            || _compatModeField == null || _targetPosField == null || _setDestCalledAlreadyField == null
            || _numberOfUpdatesStuckField == null || _walkiesField == null
            || startMethod == null || doAiMethod == null || updateMethod == null)
        {
            statusMessage = $"One or more required fields/methods on '{MicBirdAiTypeName}' did not match expected signatures.";
            return false;
        }

        // The handler is optional. Without it, detection relies only on the two known plugin GUIDs
        // and the ship size.
        var handlerType = pluginDetector.FindType(MicBirdHandlerTypeName, BiodiversityPluginGuid)
                          ?? AccessTools.TypeByName(MicBirdHandlerTypeName);
        if (handlerType != null)
        {
            _handlerInstanceProperty = handlerType.GetProperty(
                "Instance",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
            _handlerCompatGuidsProperty = handlerType.GetProperty(
                "compatGUIDS",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        // These are assigned only after validation, so a failed TryApply leaves _micBirdAiType
        // null and EnsureValidFirstSpawned returns early.
        _micBirdAiType = micType;
        _logger = logger;
        _pluginDetector = pluginDetector;
        harmony.Patch(startMethod, postfix: GetPatchMethod(nameof(MicBird_Start_Postfix)));
        harmony.Patch(doAiMethod, prefix: GetPatchMethod(nameof(MicBird_DoAIInterval_Prefix)), postfix: GetPatchMethod(nameof(MicBird_DoAIInterval_Postfix)));
        harmony.Patch(updateMethod, postfix: GetPatchMethod(nameof(MicBird_Update_Postfix)));

        // Patch StartOfRound round-reset hooks so the round-scoped anchor and
        // per-bird statics are cleared between rounds.
        var startGameMethod = typeof(StartOfRound).GetMethod(
            "StartGame",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // StartGame and OnDestroy reset before the original runs; EndOfGame resets after it.
        harmony.Patch(startGameMethod, prefix: GetPatchMethod(nameof(RoundLifecycle_Reset)));
        harmony.Patch(typeof(StartOfRound).GetMethod(
            "EndOfGame", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), postfix: GetPatchMethod(nameof(RoundLifecycle_Reset)));
        harmony.Patch(typeof(StartOfRound).GetMethod(
            "OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), prefix: GetPatchMethod(nameof(RoundLifecycle_Reset)));

        statusMessage = "Patched MicBirdAI.Start/DoAIInterval/Update and StartOfRound round-reset hooks.";
        return true;
    }

    /// <summary>
    /// Drops the shared anchor and both caches, then nulls the bird type's static leader and clears
    /// sideSet, so the next round picks a new leader and anchor. A reflection failure is only
    /// logged at debug level and does not abort the lifecycle method.
    /// </summary>
    private static void RoundLifecycle_Reset()
    {
        _roundPerchAnchor = null;
        BirdTargetCache.Clear();
        NextWalkieRefreshTimeByBird.Clear();
        // Clear MicBirdAI's static leader state so it does not carry into the next round.
        try
        {
            _sideSetField?.SetValue(null, false);
            _firstSpawnedField?.SetValue(null, null);
        }
        catch (Exception ex)
        {
            _logger?.LogDebug($"[BoomBirdBiggerShipFix] Round reset static clear skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Collects three signals for BoomBirdLogic.ShouldUseBiggerShipRouting: whether either known
    /// ship plugin is loaded, whether any GUID in the handler's compatGUIDS list is loaded, and the
    /// ship bounds size. The list is scanned only when neither known plugin is loaded.
    /// </summary>
    private static bool IsBiggerShipActive(StartOfRound? sor)
    {
        var isWiderShipLoaded = _pluginDetector != null && _pluginDetector.IsPluginLoaded(WiderShipModPluginGuid);
        var isMelanieLoaded = _pluginDetector != null && _pluginDetector.IsPluginLoaded(TwoStoryShipPluginGuid);
        bool compatGuidMatch = false;
        if (!isWiderShipLoaded && !isMelanieLoaded && _pluginDetector != null && _handlerInstanceProperty != null && _handlerCompatGuidsProperty != null)
        {
            try
            {
                var handlerInstance = _handlerInstanceProperty.GetValue(null);
                if (handlerInstance != null && _handlerCompatGuidsProperty.GetValue(handlerInstance) is string[] compatGuids)
                {
                    for (var i = 0; i < compatGuids.Length; i++)
                    {
                        // Blank entries are skipped and the rest are trimmed, so " guid " matches
                        // a plugin loaded as "guid". The first match ends the scan.
                        if (!string.IsNullOrWhiteSpace(compatGuids[i]) && _pluginDetector.IsPluginLoaded(compatGuids[i].Trim()))
                        {
                            compatGuidMatch = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Reflection failures leave the compat match unset.
            }
        }

        // Null when there is no StartOfRound or no ship bounds, leaving the size-based decision to
        // BoomBirdLogic.
        Vector3? shipSize = sor != null && sor.shipBounds != null
            ? sor.shipBounds.bounds.size
            : null;

        return BoomBirdLogic.ShouldUseBiggerShipRouting(
            isWiderShipLoaded,
            isMelanieLoaded,
            compatGuidMatch,
            shipSize);
    }

    /// <summary>
    /// Returns false when the field handle is null, or when the value is null or not a bool, so a
    /// missing field reads as false.
    /// </summary>
    private static bool GetBoolField(FieldInfo? field, EnemyAI instance)
    {
        return field?.GetValue(instance) is bool value && value;
    }

    /// <summary>
    /// A leader must exist, be alive and not be despawning early. Because EnemyAI is a Unity
    /// object, the != null test also treats destroyed instances as null.
    /// </summary>
    private static bool IsValidLivingLeader(EnemyAI bird)
    {
        return bird != null && !bird.isEnemyDead && !GetBoolField(_despawnEarlyField, bird);
    }

    /// <summary>
    /// Returns the current static leader if it is still valid. Otherwise it enumerates every live
    /// MicBirdAI, lets BoomBirdLogic.PromoteLeader pick a replacement, and writes that result back
    /// to the static field, even when it is null.
    /// </summary>
    private static EnemyAI? EnsureValidFirstSpawned()
    {
        if (_micBirdAiType == null || _firstSpawnedField == null)
        {
            return null;
        }

        var firstSpawned = _firstSpawnedField.GetValue(null) as EnemyAI;
        if (IsValidLivingLeader(firstSpawned))
        {
            return firstSpawned;
        }

        // The stored leader is gone or despawning: promote a living MicBirdAI
        // instance so the static leader reference stays valid.
        var candidates = UnityEngine.Object.FindObjectsOfType(_micBirdAiType);
        var candidateInstances = new EnemyAI?[candidates.Length];
        for (var i = 0; i < candidates.Length; i++)
        {
            // Entries that are not EnemyAI become null here, and PromoteLeader receives them as
            // null.
            candidateInstances[i] = candidates[i] as EnemyAI;
        }

        var promoted = BoomBirdLogic.PromoteLeader(firstSpawned, candidateInstances, IsValidLivingLeader);

        _firstSpawnedField.SetValue(null, promoted);
        return promoted;
    }

    private static bool SampleNavMeshPoint(Vector3 candidate, float maxDistance, out Vector3 sampledPoint)
    {
        if (NavMesh.SamplePosition(candidate, out var hit, maxDistance, NavMesh.AllAreas))
        {
            sampledPoint = hit.position;
            return true;
        }

        sampledPoint = default;
        return false;
    }

    /// <summary>
    /// Fails on a missing, disabled or off-mesh agent. It reuses one NavMeshPath across all calls,
    /// so the path's status is read straight after CalculatePath, before any other call can
    /// overwrite it.
    /// </summary>
    private static bool IsAgentPathCompleteTo(NavMeshAgent agent, Vector3 target)
    {
        if (agent == null || !agent.enabled || !agent.isOnNavMesh)
        {
            return false;
        }

        _sharedNavMeshPath ??= new NavMeshPath();
        return agent.CalculatePath(target, _sharedNavMeshPath) && _sharedNavMeshPath.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Only the server or owner moves the agent, and only when Start left the agent off the
    /// NavMesh.
    /// </summary>
    private static void MicBird_Start_Postfix(EnemyAI __instance)
    {
        if (__instance == null || (!__instance.IsServer && !__instance.IsOwner))
        {
            return;
        }

        var agent = __instance.agent;
        if (agent == null || agent.isOnNavMesh)
        {
            return;
        }

        var startOfRound = StartOfRound.Instance;
        Bounds? shipBounds = startOfRound != null && startOfRound.shipBounds != null
            ? startOfRound.shipBounds.bounds
            : null;
        Bounds? innerBounds = startOfRound != null && startOfRound.shipInnerRoomBounds != null
            ? startOfRound.shipInnerRoomBounds.bounds
            : null;
        var spawnAnchor = __instance.transform.position;

        // Tries the recovery radii in order. The first sampled point that lies outside the ship
        // exclusion (0.75 margin, inner room included) and that Warp accepts becomes the bird's
        // spawn point. If no radius succeeds, the bird is left where it is.
        foreach (var radius in BoomBirdLogic.DefaultSpawnRecoveryRadii)
        {
            if (NavMesh.SamplePosition(spawnAnchor, out var hit, radius, NavMesh.AllAreas)
                && (shipBounds == null || !BoomBirdLogic.IsPointInsideShipExclusion(hit.position, shipBounds.Value, 0.75f, innerBounds))
                && agent.Warp(hit.position))
            {
                _spawnPositionField?.SetValue(__instance, hit.position);
                _logger?.LogInfo($"[BoomBirdBiggerShipFix] Recovered off-NavMesh MicBird spawn to {hit.position} (radius={radius}m).");
                return;
            }
        }
    }

    /// <summary>
    /// Produces this bird's target in two stages. First it ensures that a round anchor exists that
    /// lies outside the ship and that this bird can reach by a complete path. Then the leader gets
    /// the anchor, and each follower gets a cached or newly scattered point around it.
    /// </summary>
    private static bool TryResolveBirdPerchTarget(EnemyAI bird, StartOfRound sor, EnemyAI? leader, out Vector3 birdTarget)
    {
        birdTarget = default;
        if (sor.shipBounds == null || bird.agent == null || !bird.agent.isOnNavMesh)
        {
            return false;
        }

        var shipBounds = sor.shipBounds.bounds;
        Bounds? innerBounds = sor.shipInnerRoomBounds == null
            ? null
            : sor.shipInnerRoomBounds.bounds;
        // The elevator height is preferred as the vertical reference; the ship bounds floor is the
        // fallback.
        var yReference = sor.elevatorTransform == null ? shipBounds.min.y : sor.elevatorTransform.position.y;
        // The anchor is reselected when it is unset, lies inside the exclusion, or cannot be
        // reached from this bird. A new anchor voids every cached follower target.
        if (!_roundPerchAnchor.HasValue
            || BoomBirdLogic.IsPointInsideShipExclusion(_roundPerchAnchor.Value, shipBounds, 0.75f, innerBounds)
            || !IsAgentPathCompleteTo(bird.agent, _roundPerchAnchor.Value))
        {
            if (!BoomBirdLogic.TrySelectExteriorPerchAnchor(
                    shipBounds,
                    innerBounds,
                    yReference,
                    bird.transform.position,
                    SampleNavMeshPoint,
                    pos => IsAgentPathCompleteTo(bird.agent, pos),
                    out var anchor))
            {
                return false;
            }

            _roundPerchAnchor = anchor;
            BirdTargetCache.Clear();
            _logger?.LogInfo($"[BoomBirdBiggerShipFix] Selected exterior ship perch anchor at {anchor}.");
        }

        var instanceKey = bird.GetInstanceID();
        if (ReferenceEquals(bird, leader))
        {
            birdTarget = _roundPerchAnchor.Value;
            BirdTargetCache[instanceKey] = birdTarget;
            return true;
        }

        // A cached follower target is reused only while it still lies outside the ship and can
        // still be reached. Otherwise a new one is scattered.
        if (BirdTargetCache.TryGetValue(instanceKey, out var cached)
            && !BoomBirdLogic.IsPointInsideShipExclusion(cached, shipBounds, 0.75f, innerBounds)
            && IsAgentPathCompleteTo(bird.agent, cached))
        {
            birdTarget = cached;
            return true;
        }

        // Seed the follower scatter from the network object id when available,
        // falling back to the instance id.
        var birdSeed = bird.NetworkObject != null
            ? (int)(bird.NetworkObject.NetworkObjectId & 0x7fffffff)
            : Math.Abs(instanceKey);
        birdTarget = BoomBirdLogic.SelectFollowerPerchTarget(
            _roundPerchAnchor.Value,
            birdSeed,
            shipBounds,
            innerBounds,
            SampleNavMeshPoint,
            pos => IsAgentPathCompleteTo(bird.agent, pos));

        BirdTargetCache[instanceKey] = birdTarget;
        return true;
    }

    /// <summary>
    /// Records despawnEarly before the original method can change it, and repairs the leader on
    /// every tick. After that it redirects the bird only when this is the server, the bird is alive
    /// and not despawning, spawnDone is set, the state is 1, the bird is not yet wandering,
    /// bigger-ship routing applies, and a target resolves.
    /// </summary>
    private static void MicBird_DoAIInterval_Prefix(EnemyAI __instance, out DoAiPrefixState __state)
    {
        if (__instance == null)
        {
            __state = default;
            return;
        }

        var wasDespawnEarly = GetBoolField(_despawnEarlyField, __instance);
        var leader = EnsureValidFirstSpawned();
        var sor = StartOfRound.Instance;
        if (!__instance.IsServer || sor == null || __instance.isEnemyDead || wasDespawnEarly
            || !GetBoolField(_spawnDoneField, __instance) || __instance.currentBehaviourStateIndex != 1
            || GetBoolField(_wanderingAlreadyField, __instance) || !IsBiggerShipActive(sor)
            || !TryResolveBirdPerchTarget(__instance, sor, leader, out var birdTarget))
        {
            // A prefix that does not reroute still passes the despawn flag, so the postfix can
            // detect an early despawn on this tick.
            __state = new DoAiPrefixState(wasDespawnEarly, false, default);
            return;
        }

        // These fields are written before the original runs, so on this tick the original sees the
        // perch target and the set flags.
        _compatModeField?.SetValue(__instance, true);
        _targetPosField?.SetValue(__instance, birdTarget);
        _setDestCalledAlreadyField?.SetValue(__instance, true);
        __instance.moveTowardsDestination = false;

        var agent = __instance.agent;
        if (agent != null && agent.isOnNavMesh)
        {
            // Re-issues the destination when the agent has no path and none pending, or when its
            // destination has drifted more than 0.25 m from the target. For example, a destination
            // 0.3 m away triggers SetDestination, while 0.2 m does not.
            if ((!agent.hasPath && !agent.pathPending)
                || Vector3.Distance(agent.destination, birdTarget) > 0.25f)
            {
                agent.SetDestination(birdTarget);
            }

            // While the agent has a path or one pending, the bird counts as moving, so the stuck
            // counter is zeroed.
            if (agent.pathPending || agent.hasPath)
            {
                _numberOfUpdatesStuckField?.SetValue(__instance, 0);
            }
        }

        __state = new DoAiPrefixState(wasDespawnEarly, true, birdTarget);
    }

    /// <summary>
    /// Handles the two outcomes of a tick. A false-to-true change of despawnEarly lowers the spawn
    /// count and replaces the leader. A routed tick re-asserts the perch target and checks for
    /// arrival.
    /// </summary>
    private static void MicBird_DoAIInterval_Postfix(EnemyAI __instance, DoAiPrefixState __state)
    {
        if (__instance == null)
        {
            return;
        }

        var isDespawnEarly = GetBoolField(_despawnEarlyField, __instance);
        if (!__state.WasDespawnEarly && isDespawnEarly)
        {
            if (__instance.enemyType != null)
            {
                // Clamped at zero, so a count of 3 becomes 2 while a count of 0 stays 0.
                __instance.enemyType.numberSpawned = Mathf.Max(0, __instance.enemyType.numberSpawned - 1);
            }

            // Replace the static leader if this bird was it, so later code does not
            // touch a despawned leader.
            EnsureValidFirstSpawned();
            return;
        }

        // Re-checks the state after the original ran, since it may have killed the bird, flagged a
        // despawn, changed state or started wandering during this tick.
        if (!__state.RoutedExteriorPerch || !__instance.IsServer || __instance.isEnemyDead || isDespawnEarly
            || __instance.currentBehaviourStateIndex != 1 || GetBoolField(_wanderingAlreadyField, __instance))
        {
            return;
        }

        // Writes the perch target back after the original, so it still holds if the original
        // replaced targetPos.
        _targetPosField?.SetValue(__instance, __state.BirdTarget);
        var agent = __instance.agent;
        if (agent == null || !agent.isOnNavMesh)
        {
            return;
        }

        if (agent.pathPending || agent.hasPath)
        {
            _numberOfUpdatesStuckField?.SetValue(__instance, 0);
        }

        // Switch to the wandering state once the perch target is reached.
        if (BoomBirdLogic.HasArrivedAtExteriorPerch(
                __instance.transform.position,
                __state.BirdTarget,
                agent.pathPending,
                agent.remainingDistance,
                agent.stoppingDistance))
        {
            __instance.SwitchToBehaviourClientRpc(2);
        }
    }

    /// <summary>
    /// Runs on every peer. At most once every 2 unscaled seconds per bird, it replaces the bird's
    /// walkies field with all WalkieTalkie objects, nulls removed and the ones outside the factory
    /// placed first.
    /// </summary>
    private static void MicBird_Update_Postfix(EnemyAI __instance)
    {
        if (__instance == null || __instance.isEnemyDead || _walkiesField == null)
        {
            return;
        }

        var instanceKey = __instance.GetInstanceID();
        var now = Time.unscaledTime;

        // On the server, a fast malfunction cycle forces an immediate refresh.
        var causeRefreshNow = false;
        // On the server, a positive malfunctionTimes combined with a malfunctionInterval of 0.08
        // or less skips the throttle, so the list is rebuilt on every Update.
        if (__instance.IsServer && _malfunctionTimesField?.GetValue(__instance) is int serverMalfunctionTimes
            && serverMalfunctionTimes > 0 && _malfunctionIntervalField?.GetValue(__instance) is float serverMalfunctionInterval
            && serverMalfunctionInterval <= 0.08f)
        {
            causeRefreshNow = true;
        }

        if (!causeRefreshNow && NextWalkieRefreshTimeByBird.TryGetValue(instanceKey, out var nextRefreshTime)
            && now < nextRefreshTime)
        {
            return;
        }

        // For example, a refresh at 10.0 s sets the next time to 12.0 s, and an Update at 11.5 s
        // returns early unless a refresh is forced.
        NextWalkieRefreshTimeByBird[instanceKey] = now + 2f;
        var orderedWalkies = BoomBirdLogic.OrderWalkiesOutdoorFirst(
            UnityEngine.Object.FindObjectsOfType<WalkieTalkie>(),
            m => m != null,
            w => w.isInFactory);
        _walkiesField.SetValue(__instance, orderedWalkies);
    }

    /// <summary>
    /// Carries the despawn flag seen before the original, whether this tick was rerouted, and the
    /// target, from the prefix to the postfix through Harmony's __state. The default value means no
    /// earlier despawn and no rerouting.
    /// </summary>
    private readonly struct DoAiPrefixState
    {
        public DoAiPrefixState(bool wasDespawnEarly, bool routedExteriorPerch, Vector3 birdTarget)
        {
            WasDespawnEarly = wasDespawnEarly;
            RoutedExteriorPerch = routedExteriorPerch;
            BirdTarget = birdTarget;
        }

        public bool WasDespawnEarly { get; }
        public bool RoutedExteriorPerch { get; }
        public Vector3 BirdTarget { get; }
    }

    /// <summary>
    /// Looks up one of this class's private static patch methods by name and wraps it for
    /// harmony.Patch.
    /// </summary>
    internal static HarmonyMethod? GetPatchMethod(string name)
    {
        return new HarmonyMethod(typeof(BoomBirdBiggerShipFix).GetMethod(
            name,
            BindingFlags.Static | BindingFlags.NonPublic));
    }
}
