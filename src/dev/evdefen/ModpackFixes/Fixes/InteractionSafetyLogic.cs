/*
 * Pure boolean rules that decide whether a held-item slot index can be used and whether a manually
 * stopped special animation should be released, taking every game-state fact as a plain argument.
 */
using HarmonyLib;
using System.Diagnostics.CodeAnalysis;
using System.Reflection.Emit;
using UnityEngine;

namespace dev.evdefen.ModpackFixes.Fixes
{
    internal static class InteractionSafetyLogic
    {
        internal static bool IsItemSlotIndexValid(bool hasPlayerInstance, int itemSlotsLength, int currentItemSlot)
        {
            // Valid only when a player exists and 0 <= index < length; for example, length 4
            // accepts 0 to 3, and length 0 rejects every index.
            return hasPlayerInstance &&
                   itemSlotsLength > 0 &&
                   currentItemSlot >= 0 &&
                   currentItemSlot < itemSlotsLength;
        }

        internal static bool ShouldReleaseManualTrigger(
            bool isPlayingSpecialAnimation,
            bool stopAnimationManually,
            bool hasSpecialAnimPlayer,
            bool specialAnimPlayerControlled,
            bool specialAnimPlayerDead,
            bool hasLockedPlayerTransform,
            bool anyLivingControlledPlayerHoldsTrigger)
        {
            if (!isPlayingSpecialAnimation || !stopAnimationManually)
            {
                return false;
            }

            // With a special-animation player, release when that player is not controlled, is
            // dead, or has no locked transform. Without one, release only when no transform is
            // locked and no living controlled player holds the trigger.
            if (hasSpecialAnimPlayer)
            {
                return !specialAnimPlayerControlled ||
                       specialAnimPlayerDead ||
                       !hasLockedPlayerTransform;
            }

            return !hasLockedPlayerTransform && !anyLivingControlledPlayerHoldsTrigger;
        }
    }
}
