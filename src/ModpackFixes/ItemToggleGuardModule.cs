/*
 * Guards ItemToggle against toggles that no longer match who holds the item, using three Harmony
 * prefixes that Init installs. On each Update, a local held flag is cleared when the local
 * PhysGrabber no longer backs it. A local ToggleItem call is refused unless the local grabber
 * holds that item right now. An incoming ToggleItemRPC is refused when its player argument is not
 * the sender's avatar view, or when other players hold the item and the sender does not. All
 * checks apply only in multiplayer with EnableItemToggleGuard on.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ModpackFixes;

internal static class ItemToggleGuardModule
{
    /// <summary>
    /// Reflection handles for private fields. AccessTools.Field yields null when a field is absent,
    /// so every use below is null-conditional and falls back to a component lookup or a false or
    /// "none" default.
    /// </summary>
    private static readonly FieldInfo TogglePhysGrabObjectField = AccessTools.Field(typeof(ItemToggle), "physGrabObject");
    private static readonly FieldInfo TogglePhotonViewField = AccessTools.Field(typeof(ItemToggle), "photonView");
    private static readonly FieldInfo GrabberPhysGrabObjectField = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
    private static readonly FieldInfo HeldByLocalPlayerField = AccessTools.Field(typeof(PhysGrabObject), "heldByLocalPlayer");

    /// <summary>
    /// Null until Init binds them, so the `?.Value != true` checks turn every prefix into a
    /// pass-through before then.
    /// </summary>
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<bool>? _logTruckToggles;

    internal static void Init(ConfigFile config, Harmony harmony)
    {
        _enabled = config.Bind("ItemToggleGuard", "EnableItemToggleGuard", true,
            "Prevent stale grab states or cross-player RPCs from triggering another player's held item or mis-crediting upgrades.");
        _logTruckToggles = config.Bind("ItemToggleGuard", "LogTruckToggles", true,
            "Log player-initiated Upgrade and Gun ItemToggle RPCs while in the truck lobby for diagnostics.");

        var updateMethod = AccessTools.Method(typeof(ItemToggle), "Update");
        // The exact parameter lists select the overloads to patch. If a signature differs, the
        // lookup returns null and only that patch is skipped, with a warning.
        var toggleMethod = AccessTools.Method(typeof(ItemToggle), "ToggleItem", new[] { typeof(bool), typeof(int) });
        var rpcMethod = AccessTools.Method(typeof(ItemToggle), "ToggleItemRPC", new[]
        {
            typeof(bool),
            typeof(int),
            typeof(PhotonMessageInfo)
        });

        // Counts applied patches for the summary log, e.g. "2/3" when one method was not found.
        var patched = 0;

        if (updateMethod != null)
        {
            harmony.Patch(
                updateMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemToggleGuardModule), nameof(ItemToggleUpdatePrefix))));
            patched++;
        }
        else
        {
            Plugin.Log?.LogWarning("[ItemToggleGuard] Could not find ItemToggle.Update.");
        }

        if (toggleMethod != null)
        {
            harmony.Patch(
                toggleMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemToggleGuardModule), nameof(ToggleItemPrefix)))
                {
                    // Runs this prefix ahead of other prefixes on the same method.
                    priority = Priority.First
                });
            patched++;
        }
        else
        {
            Plugin.Log?.LogWarning("[ItemToggleGuard] Could not find ItemToggle.ToggleItem(bool, int).");
        }

        if (rpcMethod != null)
        {
            harmony.Patch(
                rpcMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ItemToggleGuardModule), nameof(ToggleItemRpcPrefix)))
                {
                    priority = Priority.First
                });
            patched++;
        }
        else
        {
            Plugin.Log?.LogWarning("[ItemToggleGuard] Could not find ItemToggle.ToggleItemRPC(bool, int, PhotonMessageInfo).");
        }

        Plugin.Log?.LogInfo($"[ItemToggleGuard] Module initialized ({patched}/3 patches applied).");
    }

    private static PhysGrabObject? GetPhysGrabObject(ItemToggle toggle)
    {
        // Prefers the private physGrabObject field, then a PhysGrabObject on the same GameObject;
        // null if neither exists.
        return TogglePhysGrabObjectField?.GetValue(toggle) as PhysGrabObject
               ?? toggle.GetComponent<PhysGrabObject>();
    }

    /// <summary>
    /// Used only for log text: tries the private photonView field, then a PhotonView on the toggle,
    /// then one on the PhysGrabObject, and returns -1 when none is found.
    /// </summary>
    private static int GetViewId(ItemToggle toggle, PhysGrabObject? pgo)
    {
        var photonView = TogglePhotonViewField?.GetValue(toggle) as PhotonView;
        if (photonView != null)
            return photonView.ViewID;
        photonView = toggle.GetComponent<PhotonView>() ?? pgo?.GetComponent<PhotonView>();
        return photonView != null ? photonView.ViewID : -1;
    }

    /// <summary>
    /// Reports a held object only while the grabbed flag is set, so a leftover
    /// grabbedPhysGrabObject reference after release counts as holding nothing.
    /// </summary>
    private static PhysGrabObject? GetLocalHeldObject(PhysGrabber? local)
    {
        if (local == null || !local.grabbed)
            return null;
        return GrabberPhysGrabObjectField?.GetValue(local) as PhysGrabObject;
    }

    /// <summary>
    /// A missing field or a non-bool value counts as not held.
    /// </summary>
    private static bool IsHeldByLocalPlayer(PhysGrabObject pgo)
    {
        if (HeldByLocalPlayerField?.GetValue(pgo) is bool b)
            return b;
        return false;
    }

    /// <summary>
    /// Clears both sides of the local claim: the heldByLocalPlayer flag, written only when it is a
    /// bool field, and the local grabber's entry in playerGrabbing.
    /// </summary>
    private static void ClearLocalHeldState(PhysGrabObject pgo, PhysGrabber? local)
    {
        if (HeldByLocalPlayerField != null && HeldByLocalPlayerField.FieldType == typeof(bool))
            HeldByLocalPlayerField.SetValue(pgo, false);

        if (local != null && pgo.playerGrabbing != null)
            pgo.playerGrabbing.Remove(local);
    }

    /// <summary>
    /// Builds log text such as "#3 '?', #5 '?'". Null grabbers are skipped, a missing view gives
    /// actor -1, a missing owner gives '?', and an empty result reads "none".
    /// </summary>
    private static string DescribeHolders(PhysGrabObject? pgo)
    {
        var list = pgo?.playerGrabbing;
        if (list == null || list.Count == 0)
            return "none";

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < list.Count; i++)
        {
            var grabber = list[i];
            if (grabber == null)
                continue;
            if (sb.Length > 0)
                sb.Append(", ");
            var v = grabber.photonView;
            var actor = v != null ? v.OwnerActorNr : -1;
            var name = v?.Owner?.NickName ?? "?";
            sb.Append($"#{actor} '{name}'");
        }

        return sb.Length > 0 ? sb.ToString() : "none";
    }

    // Drops a held-state claim on this client if this ItemToggle's PhysGrabObject
    // says we hold it but the local grabber no longer agrees.
    private static void ItemToggleUpdatePrefix(ItemToggle __instance)
    {
        // Returns void, so it never stops Update; it only corrects held state before Update runs.
        if (_enabled?.Value != true || __instance == null || !GameManager.Multiplayer())
            return;

        var pgo = GetPhysGrabObject(__instance);
        if (pgo == null || !IsHeldByLocalPlayer(pgo))
            return;

        var local = PhysGrabber.instance;
        var localHeld = GetLocalHeldObject(local);
        // Stale means no local grabber, a released grabber, or a grabber holding another object.
        // For example, holding item B while item A still has heldByLocalPlayer set clears A's
        // claim.
        var stale = local == null || !local.grabbed || localHeld != pgo;

        if (!stale)
            return;

        ClearLocalHeldState(pgo, local);
        var viewId = GetViewId(__instance, pgo);
        var logLocal = localHeld != null ? localHeld!.name : "none";
        Plugin.Log?.LogWarning(
            $"[ItemToggleGuard] Scrubbed stale local grab on '{pgo.name}' (viewID={viewId}); local grabber holds '{logLocal}'.");
    }

    // Blocks a local ToggleItem call for an item the local grabber does not
    // currently hold. The RPC equivalent is covered by ToggleItemRpcPrefix below.
    private static bool ToggleItemPrefix(ItemToggle __instance, bool toggle, int player)
    {
        // Calls with player <= 0 pass through unchecked.
        if (_enabled?.Value != true || __instance == null || !GameManager.Multiplayer() || player <= 0)
            return true;

        // Objects that also carry an ItemWalkieTalkie are never blocked by this prefix.
        if (__instance.GetComponent<ItemWalkieTalkie>() != null)
            return true;

        var pgo = GetPhysGrabObject(__instance);
        // Without a PhysGrabObject there is no held state to compare, so the call goes ahead.
        if (pgo == null)
            return true;

        var local = PhysGrabber.instance;
        var localHeld = GetLocalHeldObject(local);
        var localValid = local != null && local.grabbed && localHeld == pgo;

        if (localValid)
            return true;

        // Clears the claim as well as refusing, so the Update prefix and later calls see the item
        // as not held locally.
        ClearLocalHeldState(pgo, local);
        var viewId = GetViewId(__instance, pgo);
        var logLocal = localHeld != null ? localHeld!.name : "none";
        Plugin.Log?.LogWarning(
            $"[ItemToggleGuard] Blocked stray local ToggleItem(toggle={toggle}, player={player}) on '{pgo.name}' (viewID={viewId}); local grabber holds '{logLocal}'.");
        // Returning false makes Harmony skip the original ToggleItem.
        return false;
    }

    /// <summary>
    /// Runs on the receiving client, with the sender taken from PhotonMessageInfo. Either rule
    /// below can refuse the RPC; otherwise it may log and lets the RPC run.
    /// </summary>
    private static bool ToggleItemRpcPrefix(ItemToggle __instance, bool toggle, int player, PhotonMessageInfo _info)
    {
        if (_enabled?.Value != true || __instance == null || !GameManager.Multiplayer() || player <= 0)
            return true;

        if (__instance.GetComponent<ItemWalkieTalkie>() != null)
            return true;

        // A null sender gives no identity to check, so the RPC is allowed.
        var sender = _info.Sender;
        if (sender == null)
            return true;

        // Get the PhysGrabObject early so all logging paths can use it.
        var pgo = GetPhysGrabObject(__instance);
        var viewId = GetViewId(__instance, pgo);

        // Rule 1 - reject a toggle whose claimed player is not the sender's own avatar.
        PlayerAvatar? avatar = null;
        // Finds the first avatar whose PhotonView owner actor number equals the sender's.
        var playerList = GameDirector.instance?.PlayerList;
        if (playerList != null)
        {
            for (var i = 0; i < playerList.Count; i++)
            {
                var p = playerList[i];
                if (p != null && p.photonView != null && p.photonView.OwnerActorNr == sender.ActorNumber)
                {
                    avatar = p;
                    break;
                }
            }
        }

        // When no avatar is found, rule 1 is skipped rather than refusing. Example: sender actor 2
        // owns avatar view 2001 but sends player=3001, so the RPC is dropped.
        if (avatar?.photonView != null && player != avatar.photonView.ViewID)
        {
            Plugin.Log?.LogWarning(
                $"[ItemToggleGuard] Blocked mismatched ToggleItemRPC on '{__instance.name}' (viewID={viewId}): "
                + $"sender=#{sender.ActorNumber} '{sender.NickName}' (avatarViewID={avatar.photonView.ViewID}) claimed player={player}.");
            return false;
        }

        // Rule 2 - drop RPCs for items held by other players but not by the sender.
        if (pgo != null && pgo.playerGrabbing != null && pgo.playerGrabbing.Count > 0)
        {
            // Refuses only when someone else holds the item and the sender does not. An item held
            // by nobody, or held jointly with the sender, is allowed, and grabbers without a view
            // are ignored.
            var senderHoldsIt = false;
            var otherHolds = false;
            for (var i = 0; i < pgo.playerGrabbing.Count; i++)
            {
                var grabber = pgo.playerGrabbing[i];
                if (grabber == null || grabber.photonView == null)
                    continue;
                if (grabber.photonView.OwnerActorNr == sender.ActorNumber)
                    senderHoldsIt = true;
                else
                    otherHolds = true;
            }

            if (!senderHoldsIt && otherHolds)
            {
                var holders = DescribeHolders(pgo);
                Plugin.Log?.LogWarning(
                    $"[ItemToggleGuard] Blocked cross-player ToggleItemRPC on '{pgo.name}' (viewID={viewId}): "
                    + $"sender=#{sender.ActorNumber} '{sender.NickName}' is not holding item; held by [{holders}].");
                return false;
            }
        }

        // Logs every accepted RPC when verbose logging is on. Otherwise it logs only upgrade or
        // gun toggles during the lobby, and only with LogTruckToggles on.
        var logVerbose = Plugin.VerboseLogging?.Value == true;
        var isUpgrade = __instance.GetComponent<ItemUpgrade>() != null;
        var isGun = __instance.GetComponent<ItemGun>() != null;
        var inTruck = _logTruckToggles?.Value == true && SemiFunc.RunIsLobby();

        if (logVerbose || (inTruck && (isUpgrade || isGun)))
        {
            var holders = DescribeHolders(pgo);
            Plugin.Log?.LogInfo(
                $"[ItemToggleGuard] Accepted ToggleItemRPC on '{__instance.name}' (viewID={viewId}) "
                + $"toggle={toggle} player={player} sender=#{sender.ActorNumber} '{sender.NickName}' holders=[{holders}].");
        }

        return true;
    }
}
