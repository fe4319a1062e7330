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
            foreach (int slot in new[] { 2, 0, 1 })
            {
                sor.mapScreen.radarTargets.Add(new TransformAndName(sor.allPlayerScripts[slot].transform, string.Empty));
            }
            return sor;
        }

        private static string NameOnTargetOf(StartOfRound sor, int slot) =>
            sor.mapScreen.radarTargets.Single(t => t.transform == sor.allPlayerScripts[slot].transform).name;

        [Fact]
        public void SendNewPlayerValuesClientRpc_ExecuteStage_PutsEachNameOnItsOwnTarget()
        {
            using var host = new StandInHost();
            StartOfRound sor = CreateRound();
            PlayerControllerB sender = sor.allPlayerScripts[1];

            sender.SendNewPlayerValuesClientRpc(new ulong[] { 10, 11, 12 });
            Assert.All(sor.mapScreen.radarTargets, t => Assert.Equal(string.Empty, t.name));

            StandInHost.Execute(sender, "Client", () => sender.SendNewPlayerValuesClientRpc(new ulong[] { 10, 11, 12 }));
            for (int slot = 0; slot < 3; slot++)
            {
                Assert.Equal("Name" + slot, NameOnTargetOf(sor, slot));
                Assert.Equal("Name" + slot, sor.allPlayerScripts[slot].usernameBillboardText.text);
            }
        }

        [Fact]
        public void ConnectClientToPlayerObject_WithoutSnapshot_LeavesTheHostTargetAlone()
        {
            using var host = new StandInHost();
            StartOfRound sor = CreateRound();
            PlayerControllerB joiner = sor.allPlayerScripts[2];

            typeof(PlayerControllerB).GetMethod("ConnectClientToPlayerObject", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(joiner, null);

            Assert.Equal(string.Empty, NameOnTargetOf(sor, 0));
            Assert.Equal("Name1", NameOnTargetOf(sor, 1));
            Assert.Equal("Name2", NameOnTargetOf(sor, 2));
        }
    }
}
