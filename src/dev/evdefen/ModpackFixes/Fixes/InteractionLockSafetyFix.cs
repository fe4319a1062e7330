/*
 * Installs Harmony patches that stop InteractTrigger special-animation locks from outliving the
 * player holding them, plus an optional prefix that guards the LethalCasino hover-tip patch
 * against an out-of-range item slot. TryApply resolves both InteractTrigger targets first and
 * patches nothing if either is missing. It then stores the logger in a static field that the
 * static patch methods read. The StopSpecialAnimation prefix and the Update postfix both end in
 * ReleaseTriggerLock, which clears the trigger's lock fields and any matching player
 * back-references. Slot and release decisions are delegated to InteractionSafetyLogic.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes
{
    /// <summary>
    /// Modpack interaction-safety fix.
    ///
    /// Prefix  InteractTrigger.StopSpecialAnimation  — guard against null player refs,
    ///         release stale locks when localPlayerController is null.
    /// Postfix InteractTrigger.Update                 — release stale isPlayingSpecialAnimation
    ///         locks on manual-stop triggers when the player disconnects or dies mid-animation.
    /// Prefix  LethalCasino.Patches.PlayerControllerBPatch.ShowScrapValueHoverTip
    ///         (only when LethalCasino is loaded) — bounds-check currentItemSlot
    ///         before LethalCasino indexes into the items array.
    /// </summary>
    internal sealed class InteractionLockSafetyFix : IFixModule
    {
        /// <summary>
        /// Serves as both the module Id and its configuration key. The constants below name the
        /// optional target, so it is matched by GUID and resolved by reflection with no
        /// compile-time reference.
        /// </summary>
        public const string ModuleConfigKey       = "InteractionLockSafetyFix";
        public const string LethalCasinoPluginGuid       = "mrgrm7.LethalCasino";
        public const string LethalCasinoPatchTypeName    = "LethalCasino.Patches.PlayerControllerBPatch";
        public const string ShowScrapValueHoverTipMethodName = "ShowScrapValueHoverTip";

        public string Id => ModuleConfigKey;

        /// <summary>
        /// Empty: the base patches target the game's own InteractTrigger, and the optional casino
        /// patch is checked inside TryApply.
        /// </summary>
        public IReadOnlyList<string> RequiredPluginGuids { get; } = Array.Empty<string>();

        /// <summary>
        /// Static because the Harmony callbacks are static methods. TryApply assigns it before any
        /// patch is installed, and ResetForTesting clears it.
        /// </summary>
        private static ManualLogSource? _logger;

        internal static void ResetForTesting() => _logger = null;

        public string ConfigDescription =>
            "Prevents InteractTrigger softlocks when players die/disconnect mid-animation or when " +
            "localPlayerController is transiently null, and guards LethalCasino's hover tip against " +
            "out-of-bounds item slots (e.g. LevelDown slot 50).";

        /// <summary>
        /// Looks up the parameterless instance StopSpecialAnimation and Update on InteractTrigger,
        /// public or not. Both out methods are assigned even on failure, and error names the first
        /// missing one, with StopSpecialAnimation checked first.
        /// </summary>
        internal static bool TryResolveBaseTargets(
            out MethodInfo? stopSpecialAnimationMethod,
            out MethodInfo? interactTriggerUpdateMethod,
            out string error)
        {
            stopSpecialAnimationMethod = typeof(InteractTrigger).GetMethod(
                "StopSpecialAnimation",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null,
                Type.EmptyTypes,
                modifiers: null);

            interactTriggerUpdateMethod = typeof(InteractTrigger).GetMethod(
                "Update",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                binder: null,
                Type.EmptyTypes,
                modifiers: null);

            if (stopSpecialAnimationMethod == null)
            {
                error = "Could not resolve InteractTrigger.StopSpecialAnimation.";
                return false;
            }

            if (interactTriggerUpdateMethod == null)
            {
                error = "Could not resolve InteractTrigger.Update.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        public bool TryApply(
            Harmony harmony,
            ManualLogSource logger,
            IPluginDetector pluginDetector,
            out string statusMessage)
        {
            // When a base target is missing, nothing is patched and the logger is not stored, so a
            // failed apply leaves the game untouched.
            if (!TryResolveBaseTargets(out MethodInfo? stopSpecialAnimationMethod, out MethodInfo? interactTriggerUpdateMethod, out string error))
            {
                statusMessage = error;
                return false;
            }

            _logger = logger;

            // The null-forgiving operators depend on the patch methods staying static and
            // non-public in this class; changing either would make these lookups return null.
            MethodInfo stopPrefixMethod = typeof(InteractionLockSafetyFix).GetMethod(
                nameof(InteractTrigger_StopSpecialAnimation_Prefix),
                BindingFlags.Static | BindingFlags.NonPublic)!;

            MethodInfo updatePostfixMethod = typeof(InteractionLockSafetyFix).GetMethod(
                nameof(InteractTrigger_Update_Postfix),
                BindingFlags.Static | BindingFlags.NonPublic)!;

            // The prefix can return false to skip the original StopSpecialAnimation; the postfix
            // runs after each Update call.
            harmony.Patch(stopSpecialAnimationMethod!, prefix: new HarmonyMethod(stopPrefixMethod));
            harmony.Patch(interactTriggerUpdateMethod!, postfix: new HarmonyMethod(updatePostfixMethod));

            bool lethalCasinoPatched = false;
            if (pluginDetector.IsPluginLoaded(LethalCasinoPluginGuid))
            {
                // First asks the plugin detector, with the GUID constant as the preferred assembly
                // name, then falls back to Harmony's AccessTools.TypeByName.
                Type? lethalCasinoPatchType = pluginDetector.FindType(LethalCasinoPatchTypeName, LethalCasinoPluginGuid)
                                               ?? AccessTools.TypeByName(LethalCasinoPatchTypeName);
                // Any binding is accepted: static or instance, public or not. If the type was not
                // found, the ?. leaves the method null and the warning branch runs.
                MethodInfo? scrapHoverTipMethod = lethalCasinoPatchType?.GetMethod(
                    ShowScrapValueHoverTipMethodName,
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

                if (scrapHoverTipMethod != null)
                {
                    MethodInfo lethalCasinoPrefixMethod = typeof(InteractionLockSafetyFix).GetMethod(
                        nameof(LethalCasino_ShowScrapValueHoverTip_Prefix),
                        BindingFlags.Static | BindingFlags.NonPublic)!;

                    harmony.Patch(scrapHoverTipMethod, prefix: new HarmonyMethod(lethalCasinoPrefixMethod));
                    lethalCasinoPatched = true;
                }
                else
                {
                    // The casino patch is optional, so a missing method only logs a warning and
                    // TryApply still reports success for the base patches.
                    logger?.LogWarning(
                        "[InteractionLockSafetyFix] 'mrgrm7.LethalCasino' is loaded, but " +
                        $"'{LethalCasinoPatchTypeName}.{ShowScrapValueHoverTipMethodName}' was not found.");
                }
            }

            // The second message is also used when the plugin is loaded but its method was not
            // found; the warning above marks that case.
            statusMessage = lethalCasinoPatched
                ? "Patched InteractTrigger.StopSpecialAnimation, InteractTrigger.Update, and LethalCasino.ShowScrapValueHoverTip."
                : "Patched InteractTrigger.StopSpecialAnimation and InteractTrigger.Update (LethalCasino not loaded).";

            return true;
        }

        // -----------------------------------------------------------------
        // Harmony patch implementations
        // -----------------------------------------------------------------

        /// <summary>
        /// Forcefully release all player/trigger locks associated with an InteractTrigger.
        /// Also clears stale pointers on every player script so no other system keeps the lock alive.
        /// </summary>
        internal static void ReleaseTriggerLock(InteractTrigger? trigger)
        {
            if (trigger == null)
            {
                return;
            }

            // Read before the trigger fields are cleared, so the player's back-reference can still
            // be compared with this trigger.
            PlayerControllerB? assignedPlayer = trigger.playerScriptInSpecialAnimation;

            trigger.isPlayingSpecialAnimation = false;
            trigger.usingLadder = false;
            trigger.lockedPlayer = null;
            trigger.playerScriptInSpecialAnimation = null;

            // The assigned player's pointer is cleared whatever that player's state, but only
            // while it still points at this trigger.
            if (assignedPlayer != null && assignedPlayer.currentTriggerInAnimationWith == trigger)
            {
                assignedPlayer.currentTriggerInAnimationWith = null;
            }

            // Also sweep all player scripts to blank out the trigger pointer if it's still pointing here.
            StartOfRound? startOfRound = StartOfRound.Instance;
            if (startOfRound?.allPlayerScripts != null)
            {
                for (int i = 0; i < startOfRound.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB? player = startOfRound.allPlayerScripts[i];
                    if (player != null && player.currentTriggerInAnimationWith == trigger)
                    {
                        // In the sweep, only players that are no longer controlled or are dead
                        // lose the pointer; a live, controlled player keeps it.
                        if (!player.isPlayerControlled || player.isPlayerDead)
                        {
                            player.currentTriggerInAnimationWith = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Guard LethalCasino's hover-tip handler against items with out-of-bounds slot indices.
        /// LevelDown (and similar mods) can use slot 50, which may be out of range.
        /// Returns false (skip original) when the index is invalid.
        /// </summary>
        internal static bool LethalCasino_ShowScrapValueHoverTip_Prefix(PlayerControllerB __0)
        {
            // __0 binds the patched method's first parameter by position. A missing ItemSlots
            // array gives a count of -1. Example: 4 slots with currentItemSlot 50 passes 4 and 50
            // to IsItemSlotIndexValid, and a false result makes Harmony skip the original.
            bool playerExists  = __0 != null;
            int  slotCount     = __0?.ItemSlots?.Length ?? -1;
            int  currentSlot   = __0 != null ? __0.currentItemSlot : -1;

            return InteractionSafetyLogic.IsItemSlotIndexValid(playerExists, slotCount, currentSlot);
        }

        /// <summary>
        /// Guard against transiently null local-player reference during disconnect cleanup.
        /// If the trigger has a locked player but our own controller is null, clear the trigger lock
        /// instead of letting the native method throw a NullReferenceException.
        /// </summary>
        private static bool InteractTrigger_StopSpecialAnimation_Prefix(InteractTrigger __instance)
        {
            // A null instance skips the original instead of letting it run.
            if (__instance == null)
            {
                return false;
            }

            // Give the local player controller a chance to resolve before we check it.
            if (__instance.lockedPlayer != null &&
                GameNetworkManager.Instance != null &&
                GameNetworkManager.Instance.localPlayerController == null)
            {
                // The repair may still leave localPlayerController null, so the check below reads
                // the manager again.
                LocalPlayerResolver.TryRepairLocalPlayerController(_logger);
            }

            // Only locked triggers are intercepted. If there is a locked player but still no
            // manager or local controller, the lock is released and the original is skipped; every
            // other case runs the original.
            if (__instance.lockedPlayer != null)
            {
                GameNetworkManager? gnm = GameNetworkManager.Instance;
                if (gnm == null || gnm.localPlayerController == null)
                {
                    ReleaseTriggerLock(__instance);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Release stale special-animation locks on manual triggers whose assigned animating player
        /// has died or disconnected without calling StopSpecialAnimation.
        /// </summary>
        private static void InteractTrigger_Update_Postfix(InteractTrigger __instance)
        {
            // Only manual-stop triggers that are in a special animation go on to the checks below;
            // all others return at once.
            if (__instance == null || !__instance.isPlayingSpecialAnimation || !__instance.stopAnimationManually)
            {
                return;
            }

            PlayerControllerB? player = __instance.playerScriptInSpecialAnimation;
            bool playerRefExists     = player != null;
            bool playerIsControlled  = playerRefExists && player!.isPlayerControlled;
            bool playerIsDead        = playerRefExists && player!.isPlayerDead;
            bool hasLockedPlayer     = __instance.lockedPlayer != null;

            bool anyAlivePlayerHasThisTrigger = false;
            // The player scan runs only when the trigger has neither an animating player reference
            // nor a locked player. Otherwise anyAlivePlayerHasThisTrigger stays false and the
            // decision rests on the other flags.
            if (!playerRefExists && !hasLockedPlayer)
            {
                PlayerControllerB[]? allPlayers = StartOfRound.Instance?.allPlayerScripts;
                if (allPlayers != null)
                {
                    for (int i = 0; i < allPlayers.Length; i++)
                    {
                        PlayerControllerB candidate = allPlayers[i];
                        // A candidate counts only if it still points at this trigger and is
                        // controlled and alive; the first match ends the scan.
                        if (candidate != null &&
                            candidate.currentTriggerInAnimationWith == __instance &&
                            candidate.isPlayerControlled &&
                            !candidate.isPlayerDead)
                        {
                            anyAlivePlayerHasThisTrigger = true;
                            break;
                        }
                    }
                }
            }

            // InteractionSafetyLogic receives only plain flags. When it returns true, the release
            // is logged with the trigger's GameObject name and the lock is released.
            if (InteractionSafetyLogic.ShouldReleaseManualTrigger(
                    __instance.isPlayingSpecialAnimation,
                    __instance.stopAnimationManually,
                    playerRefExists,
                    playerIsControlled,
                    playerIsDead,
                    hasLockedPlayer,
                    anyAlivePlayerHasThisTrigger))
            {
                _logger?.LogInfo(
                    $"[InteractionLockSafetyFix] Released orphaned special animation lock on InteractTrigger '{__instance.gameObject.name}'.");
                ReleaseTriggerLock(__instance);
            }
        }
    }
}
