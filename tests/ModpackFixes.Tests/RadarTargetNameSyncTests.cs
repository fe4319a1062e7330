/*
 * Tests the radar-name sync fix on a round whose radar targets are listed in a different order
 * from the player slots, so naming targets by list position would label the wrong players. One
 * test checks that the RPC writes names only in its client execute stage, and that each name goes
 * to the target whose transform is that slot's player. That test also checks that a nameless slot
 * and a non-player target keep their names. The other checks that a joiner connecting without a
 * snapshot names the joiner's target and the others but not the host's.
 */
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Xunit;

namespace ModpackFixes.Tests
{
    public class RadarTargetNameSyncTests
    {
        /// <summary>Three occupied slots whose radar targets stand in the order 2, 0, 1, all unnamed.</summary>
        private static StartOfRound CreateRound()
        {
            StartOfRound sor = StandInHost.Add<StartOfRound>();
            sor.mapScreen = StandInHost.Add<ManualCameraRenderer>();
            sor.allPlayerScripts = Enumerable.Range(0, 3).Select(i =>
            {
                PlayerControllerB p = StandInHost.Add<PlayerControllerB>("Player" + i);
                p.playerUsername = "Name" + i;
                p.isPlayerControlled = true;
                p.usernameBillboardText = p.gameObject.AddComponent<TextMeshProUGUI>();
                return p;
            }).ToArray();
            // The order 2, 0, 1 means no target's list index equals its slot.
            foreach (int slot in new[] { 2, 0, 1 })
            {
                sor.mapScreen.radarTargets.Add(new TransformAndName(sor.allPlayerScripts[slot].transform, string.Empty));
            }
            return sor;
        }

        /// <summary>
        /// Single throws if a slot's transform has no target or more than one.
        /// </summary>
        private static string NameOnTargetOf(StartOfRound sor, int slot) =>
            sor.mapScreen.radarTargets.Single(t => t.transform == sor.allPlayerScripts[slot].transform).name;

        [Fact]
        public void SendNewPlayerValuesClientRpc_ExecuteStage_PutsEachNameOnItsOwnTarget()
        {
            using var host = new StandInHost();
            StartOfRound sor = CreateRound();
            PlayerControllerB sender = sor.allPlayerScripts[1];
            // A controlled slot with no name yet, and a radar booster, both ahead of slot 1's target.
            PlayerControllerB nameless = StandInHost.Add<PlayerControllerB>("Player3");
            nameless.isPlayerControlled = true;
            nameless.playerUsername = string.Empty;
            sor.allPlayerScripts = sor.allPlayerScripts.Append(nameless).ToArray();
            // After both inserts the list is [slot 2, nameless, slot 0, booster, slot 1], pushing
            // every player target further off its slot index.
            sor.mapScreen.radarTargets.Insert(1, new TransformAndName(nameless.transform, "Earlier"));
            sor.mapScreen.radarTargets.Insert(3, new TransformAndName(new GameObject("Booster").transform, "Booster-1"));
            ulong[] ids = { 10, 11, 12, 13 };

            // Called outside the client stage, the RPC renames nothing, as the assertion shows.
            sender.SendNewPlayerValuesClientRpc(ids);
            Assert.Equal(new[] { "", "Earlier", "", "Booster-1", "" }, sor.mapScreen.radarTargets.Select(t => t.name));

            StandInHost.Execute(sender, "Client", () => sender.SendNewPlayerValuesClientRpc(ids));
            for (int slot = 0; slot < 3; slot++)
            {
                Assert.Equal("Name" + slot, NameOnTargetOf(sor, slot));
                Assert.Equal("Name" + slot, sor.allPlayerScripts[slot].usernameBillboardText.text);
            }
            // The nameless slot keeps "Earlier", and the booster stays at index 3 with its own
            // name.
            Assert.Equal("Earlier", NameOnTargetOf(sor, 3));
            Assert.Equal("Booster-1", sor.mapScreen.radarTargets[3].name);
        }

        [Fact]
        public void ConnectClientToPlayerObject_WithoutSnapshot_LeavesTheHostTargetAlone()
        {
            using var host = new StandInHost();
            StartOfRound sor = CreateRound();
            PlayerControllerB joiner = sor.allPlayerScripts[2];

            // Connects slot 2 through the private method; slots 1 and 2 get names, while host slot
            // 0's target stays empty.
            typeof(PlayerControllerB).GetMethod("ConnectClientToPlayerObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(joiner, null);

            Assert.Equal(string.Empty, NameOnTargetOf(sor, 0));
            Assert.Equal("Name1", NameOnTargetOf(sor, 1));
            Assert.Equal("Name2", NameOnTargetOf(sor, 2));
        }
    }
}
