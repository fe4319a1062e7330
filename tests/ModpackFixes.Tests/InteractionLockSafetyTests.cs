/*
 * Checks the guards on InteractTrigger special-animation locks and on LethalCasino's scrap hover
 * tip. Player creates a controller with a body, a client id and a control flag. Hold puts a
 * trigger into a manual animation, with the links set on both the trigger and the player. The
 * StopSpecialAnimation theory varies how the local controller can be found, the Update case steps
 * frames to see which locks are released, and the hover-tip cases compare runs with and without
 * LethalCasino loaded.
 */
using System;
using GameNetcodeStuff;
using LethalCasino.Patches;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ModpackFixes.Tests
{
    public class InteractionLockSafetyTests
    {
        private static PlayerControllerB Player(ulong clientId, bool controlled = true)
        {
            PlayerControllerB player = StandInHost.Add<PlayerControllerB>("Player" + clientId);
            player.thisPlayerBody = player.transform;
            player.actualClientId = clientId;
            player.isPlayerControlled = controlled;
            return player;
        }

        private static InteractTrigger Hold(PlayerControllerB player, string name = "Trigger")
        {
            InteractTrigger trigger = StandInHost.Add<InteractTrigger>(name);
            trigger.isPlayingSpecialAnimation = true;
            trigger.stopAnimationManually = true;
            // Trigger and player point at each other, and each of these links is checked for
            // release later.
            trigger.lockedPlayer = player.thisPlayerBody;
            trigger.playerScriptInSpecialAnimation = player;
            player.currentTriggerInAnimationWith = trigger;
            player.inSpecialInteractAnimation = true;
            return trigger;
        }

        // "slot": the controlled slot of this peer's client id; "copy": StartOfRound's controller;
        // "none": no controlled slot has this peer's id.
        [Theory]
        [InlineData("slot")]
        [InlineData("copy")]
        [InlineData("none")]
        public void StopSpecialAnimation_LocalControllerNull_RunsWhenResolvedElseReleasesAndSkips(string resolution)
        {
            using var host = new StandInHost();
            GameNetworkManager gnm = StandInHost.Add<GameNetworkManager>();
            StartOfRound sor = StandInHost.Add<StartOfRound>();
            // This peer is client 3, and local sits at index 1 of allPlayerScripts, which is the
            // value expected in thisClientPlayerId.
            StandInHost.Add<NetworkManager>().LocalClientId = 3;
            PlayerControllerB other = Player(0);
            PlayerControllerB local = Player(3, controlled: resolution == "slot");
            sor.allPlayerScripts = new[] { other, local };
            // In the copy row local is not controlled, so only StartOfRound's existing reference
            // can resolve it.
            if (resolution == "copy") sor.localPlayerController = local;
            InteractTrigger trigger = Hold(local);

            trigger.StopSpecialAnimation();

            // The lock fields on both sides are cleared in every row, including the one where the
            // game's method is skipped.
            Assert.False(trigger.isPlayingSpecialAnimation);
            Assert.Null(trigger.lockedPlayer);
            Assert.Null(trigger.playerScriptInSpecialAnimation);
            Assert.Null(local.currentTriggerInAnimationWith);
            if (resolution == "none")
            {
                Assert.Null(gnm.localPlayerController);
                Assert.True(local.inSpecialInteractAnimation); // the game's method was skipped
            }
            else
            {
                // Once found, the controller is written to both GameNetworkManager and
                // StartOfRound, and its slot index 1 becomes thisClientPlayerId.
                Assert.Same(local, gnm.localPlayerController);
                Assert.Same(local, sor.localPlayerController);
                Assert.Equal(1, sor.thisClientPlayerId);
                Assert.False(local.inSpecialInteractAnimation);
            }
        }

        [Fact]
        public void Update_ManualTrigger_ReleasesDeadOrLeftHolderAndKeepsLivingOnes()
        {
            using var host = new StandInHost();
            StartOfRound sor = StandInHost.Add<StartOfRound>();
            // Client ids 0, 1, 2 and 4 fill slots 0 to 3.
            PlayerControllerB living = Player(0), dead = Player(1), left = Player(2), bystander = Player(4);
            sor.allPlayerScripts = new[] { living, dead, left, bystander };
            InteractTrigger kept = Hold(living, "Kept");
            InteractTrigger deadTrigger = Hold(dead, "DeadHolder");
            InteractTrigger leftTrigger = Hold(left, "LeftHolder");
            // No animating player recorded, but a living player still points at it.
            InteractTrigger pointed = Hold(bystander, "Pointed");
            pointed.lockedPlayer = null;
            pointed.playerScriptInSpecialAnimation = null;

            // While every holder is alive and controlled, a frame releases nothing.
            StandInLoop.Step();
            Assert.True(kept.isPlayingSpecialAnimation && deadTrigger.isPlayingSpecialAnimation && leftTrigger.isPlayingSpecialAnimation && pointed.isPlayingSpecialAnimation);

            // One holder dies and one stops being controlled, so the next frame releases just
            // their two triggers and logs a line for each.
            dead.isPlayerDead = true;
            left.isPlayerControlled = false;
            StandInLoop.Step();

            Assert.True(kept.isPlayingSpecialAnimation);
            Assert.Same(living.thisPlayerBody, kept.lockedPlayer);
            // It stays locked because a living player's currentTriggerInAnimationWith still refers
            // to it.
            Assert.True(pointed.isPlayingSpecialAnimation);
            foreach ((InteractTrigger trigger, PlayerControllerB holder) in new[] { (deadTrigger, dead), (leftTrigger, left) })
            {
                Assert.False(trigger.isPlayingSpecialAnimation);
                Assert.Null(trigger.lockedPlayer);
                Assert.Null(trigger.playerScriptInSpecialAnimation);
                Assert.Null(holder.currentTriggerInAnimationWith);
                Assert.Contains("[InteractionLockSafetyFix] Released orphaned special animation lock on InteractTrigger '" + trigger.name + "'.", host.Log);
            }
        }

        [Fact]
        public void HoverTip_WithLethalCasino_SkipsBadSlotAndRunsForValidOne()
        {
            using var host = new StandInHost(null, "LethalCasino");
            // With LethalCasino loaded, the activation line lists the hover-tip method as well.
            Assert.Contains("[Fixes] Activated 'InteractionLockSafetyFix': Patched InteractTrigger.StopSpecialAnimation, InteractTrigger.Update, and LethalCasino.ShowScrapValueHoverTip.", host.Log);
            PlayerControllerB player = StandInHost.Add<PlayerControllerB>();
            GrabbableObject item = StandInHost.Add<GrabbableObject>();
            item.scrapValue = 42;
            player.ItemSlots[1] = item;
            PlayerControllerBPatch.hoverTip = null;

            // Slot 50 is past the end of ItemSlots, so the call is skipped and hoverTip stays null
            // instead of throwing.
            player.currentItemSlot = 50;
            PlayerControllerBPatch.ShowScrapValueHoverTip(player);
            Assert.Null(PlayerControllerBPatch.hoverTip);

            player.currentItemSlot = 1;
            PlayerControllerBPatch.ShowScrapValueHoverTip(player);
            // A valid slot runs the method, which formats the scrap value of 42.
            Assert.Equal("Value: $42", PlayerControllerBPatch.hoverTip);
        }

        [Fact]
        public void HoverTip_WithoutLethalCasino_ModuleActivatesAndLeavesTheMethodAlone()
        {
            using var host = new StandInHost();
            Assert.Contains("[Fixes] Activated 'InteractionLockSafetyFix': Patched InteractTrigger.StopSpecialAnimation and InteractTrigger.Update (LethalCasino not loaded).", host.Log);
            PlayerControllerB player = StandInHost.Add<PlayerControllerB>();
            player.currentItemSlot = 50;

            // Without LethalCasino the method is not patched, so the same bad slot throws
            // IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => PlayerControllerBPatch.ShowScrapValueHoverTip(player));
        }
    }
}
