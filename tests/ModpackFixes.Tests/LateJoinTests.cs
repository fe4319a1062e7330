/*
 * Exercises the late-join fix through the plugin that StandInHost loads: lobby joinability across
 * a round, connection approval, the sync message the host sends to a joiner, disconnect cleanup,
 * the snapshot serializer and the LateJoinCore helpers. Most tests build a Scene of game
 * components and drive the game's own methods, with private ones reached through Call. They then
 * assert on the state the patched methods leave behind. The sync test builds a host scene,
 * captures the one message it sends, then resets the loop and delivers that message into a new
 * client scene. Each test disposes its host, which unpatches the plugin and clears its static
 * state.
 */
using System.Reflection;
using System.Text;
using dev.evdefen.ModpackFixes.Fixes;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ModpackFixes.Tests
{
    public class LateJoinTests
    {
        /// <summary>A game scene of one peer: four player slots, three levels, the ship's terminal and a lever.</summary>
        private sealed class Scene
        {
            public GameNetworkManager Gnm;
            public QuickMenuManager Menu;
            public StartOfRound Sor;
            public RoundManager Rm;
            public TimeOfDay Tod;
            public Terminal Terminal;
            public BreakerBox Breaker;
            public InteractTrigger Lever;
            /// <summary>
            /// Indexed by slot, with slot i given playerClientId i; the same array becomes
            /// StartOfRound.allPlayerScripts, so writes through P are what the game code reads.
            /// </summary>
            public PlayerControllerB[] P = new PlayerControllerB[4];

            /// <summary>
            /// The host flag decides whether NetworkManager starts as host or client; localClientId
            /// is set before starting, so a client scene can identify as the joining client.
            /// </summary>
            public Scene(bool host, ulong localClientId = 0)
            {
                var net = StandInHost.Add<NetworkManager>();
                net.LocalClientId = localClientId;
                if (host) net.StartHost(); else net.StartClient();
                Gnm = StandInHost.Add<GameNetworkManager>();
                // Payloads that begin with 50 match this version in the approval test, and
                // payloads that begin with 49 do not.
                Gnm.gameVersionNum = 50;
                Menu = StandInHost.Add<QuickMenuManager>();
                Menu.inviteFriendsTextAlpha = StandInHost.Add<CanvasGroup>();
                Sor = StandInHost.Add<StartOfRound>();
                // Three levels, so a currentLevelID of 2 indexes the last one.
                Sor.levels = new[] { ScriptableObject.CreateInstance<SelectableLevel>(), ScriptableObject.CreateInstance<SelectableLevel>(), ScriptableObject.CreateInstance<SelectableLevel>() };
                Sor.allPlayerObjects = new GameObject[4];
                for (int i = 0; i < 4; i++)
                {
                    P[i] = StandInHost.Add<PlayerControllerB>("Player" + i);
                    P[i].playerClientId = (ulong)i;
                    Sor.allPlayerObjects[i] = P[i].gameObject;
                }
                Sor.allPlayerScripts = P;
                Rm = StandInHost.Add<RoundManager>();
                Tod = StandInHost.Add<TimeOfDay>();
                // Four effects, so a weather value of 3 indexes effects[3], which the sync test
                // expects to be enabled.
                Tod.effects = new[] { new WeatherEffect(), new WeatherEffect(), new WeatherEffect(), new WeatherEffect() };
                Terminal = StandInHost.Add<Terminal>();
                Terminal.placeableObject = StandInHost.Add<PlaceableShipObject>();
                Terminal.terminalLight = StandInHost.Add<Light>();
                Breaker = StandInHost.Add<BreakerBox>();
                // The lever sits on a spawned NetworkObject, so it has a network id that
                // occupied-trigger state can refer to.
                var lever = StandInHost.Add<NetworkObject>("LeverObject");
                Lever = lever.gameObject.AddComponent<InteractTrigger>();
                Lever.stopAnimationManually = true;
                lever.Spawn();
                StandInLoop.Step();
            }

            /// <summary>
            /// Maps clientId to the slot in ClientPlayerList and fills the slot. A dead seat is
            /// also made uncontrolled, so a caller who wants a dead but controlled slot must set
            /// isPlayerControlled afterwards.
            /// </summary>
            public void Seat(int slot, ulong clientId, string name, bool dead = false, int suit = 0)
            {
                Sor.ClientPlayerList[clientId] = slot;
                P[slot].actualClientId = clientId;
                P[slot].playerUsername = name;
                P[slot].isPlayerDead = dead;
                P[slot].isPlayerControlled = !dead;
                P[slot].currentSuitID = suit;
            }

            /// <summary>
            /// Puts the round into the landed, off-ship phase with one connected player; the
            /// approval test raises this count to refuse the late join.
            /// </summary>
            public void Land()
            {
                Sor.inShipPhase = false;
                Sor.shipHasLanded = true;
                Sor.connectedPlayersAmount = 1;
            }

            /// <summary>
            /// Links the lever and the slot's player both ways; the sync snapshot carries this
            /// state and disconnect handling clears it.
            /// </summary>
            public void Hold(int slot)
            {
                Lever.isPlayingSpecialAnimation = true;
                Lever.playerScriptInSpecialAnimation = P[slot];
                Lever.lockedPlayer = P[slot].transform;
                P[slot].currentTriggerInAnimationWith = Lever;
            }
        }

        /// <summary>
        /// A misspelled name makes GetMethod return null, so the call fails with
        /// NullReferenceException rather than a clear message.
        /// </summary>
        private static void Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Lobby_StaysHeldAndOpensOnlyInsideTheJoinWindow(bool allowJoiningWhileLanded)
        {
            // The flag is written to the config file before the plugin starts, so the fix reads it
            // at load.
            using var host = new StandInHost("[LateJoin]\nAllowJoiningWhileLanded = " + allowJoiningWhileLanded + "\n");
            var s = new Scene(host: true);

            // Both calls must run before the checks: after them the host stays in the lobby, but
            // the lobby is not joinable and the invite text is dimmed to 0.2.
            s.Gnm.LeaveLobbyAtGameStart();
            s.Sor.StartGame();
            Assert.True(s.Gnm.inLobby);
            Assert.False(s.Gnm.lobbyJoinable);
            Assert.Equal(0.2f, s.Menu.inviteFriendsTextAlpha.alpha);
            s.Menu.InviteFriendsButton();
            Assert.Equal(0, s.Gnm.inviteOverlaysOpened);
            // Resetting the alpha and reopening the quick menu shows that the dimming is applied
            // again on open and not only set once.
            s.Menu.inviteFriendsTextAlpha.alpha = 1f;
            s.Menu.OpenQuickMenu();
            Assert.Equal(0.2f, s.Menu.inviteFriendsTextAlpha.alpha);

            s.Land();
            Call(s.Sor, "OnShipLandedMiscEvents");
            // Once landed, joinability follows the config flag.
            Assert.Equal(allowJoiningWhileLanded, s.Gnm.lobbyJoinable);
            Assert.Equal(allowJoiningWhileLanded ? 1f : 0.2f, s.Menu.inviteFriendsTextAlpha.alpha);
            s.Menu.InviteFriendsButton();
            Assert.Equal(allowJoiningWhileLanded ? 1 : 0, s.Gnm.inviteOverlaysOpened);

            s.Sor.ShipLeave();
            // Leaving closes the window in both runs.
            Assert.False(s.Gnm.lobbyJoinable);

            s.Sor.inShipPhase = true;
            s.Sor.shipHasLanded = false;
            s.Sor.SetShipReadyToLand();
            // Back in orbit and ready to land, the lobby reopens whatever the config says.
            Assert.True(s.Gnm.lobbyJoinable);
            Assert.Equal(1f, s.Menu.inviteFriendsTextAlpha.alpha);

            // Leaving the game scene resets the session: the menu opens joinable again.
            s.Sor.StartGame();
            // StartGame has just closed the lobby again, so the full alpha after the destroy comes
            // from the session reset and not from earlier state.
            Object.Destroy(s.Sor.gameObject);
            s.Menu.OpenQuickMenu();
            Assert.Equal(1f, s.Menu.inviteFriendsTextAlpha.alpha);
        }

        [Fact]
        public void Approval_OverridesTheStartedVetoOnlyInsideTheWindowAndKeepsTheGamesChecks()
        {
            using var host = new StandInHost();
            var s = new Scene(host: true);
            // With Steam enabled, the kick check on the payload's second id applies; the core test
            // shows it skipped when disableSteam is true.
            s.Gnm.disableSteam = false;
            s.Sor.KickedClientIds.Add(999);
            (bool, string) Approve(string payload)
            {
                var response = new NetworkManager.ConnectionApprovalResponse();
                // Client 7 asks with a payload of a version and an id, and the response object is
                // read after the private method fills it.
                Call(s.Gnm, "ConnectionApproval", new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = 7, Payload = Encoding.ASCII.GetBytes(payload) }, response);
                return (response.Approved, response.Reason);
            }

            // Before landing, the game's own version check refuses with its usual message.
            Assert.Equal((false, "Game version mismatch!"), Approve("49,123"));
            s.Land();
            // Inside the window a matching payload is approved with an empty reason and logged.
            Assert.Equal((true, ""), Approve("50,123"));
            Assert.Contains("[LateJoinFix] Approved late-joining client 7", host.Log);
            // A version mismatch is still refused inside the window, with the longer reason text
            // shown.
            Assert.Equal((false, "Game version mismatch! Their version: 50. Your version: 49"), Approve("49,123"));
            Assert.Equal((false, "You cannot rejoin after being kicked."), Approve("50,999"));
            s.Sor.connectedPlayersAmount = 3;
            // With three connected players the override no longer applies and the game's started
            // veto stands; the same happens when the ship is leaving.
            Assert.Equal((false, "Game has already started!"), Approve("50,123"));
            s.Sor.connectedPlayersAmount = 1;
            s.Sor.shipIsLeaving = true;
            Assert.Equal((false, "Game has already started!"), Approve("50,123"));
        }

        [Fact]
        public void Sync_HostReconcilesTheJoinerAndSendsItTheSnapshot_ClientAppliesItAndStartsTheLevel()
        {
            using var host = new StandInHost();
            var h = new Scene(host: true);
            h.Land();
            h.Seat(0, 0, "Host", suit: 2);
            h.Seat(1, 5, "Gone", dead: true, suit: 1);
            // Slot 1 is dead but still marked controlled, and the host is expected to reconcile it
            // to uncontrolled.
            h.P[1].isPlayerControlled = true;
            h.Sor.currentLevelID = 2;
            h.Sor.randomMapSeed = 1234;
            h.Rm.currentLevel = h.Sor.levels[2];
            h.Sor.levels[2].currentWeather = (LevelWeatherType)3;
            h.Breaker.isPowerOn = false;
            h.Tod.currentDayTime = 300f;
            h.Tod.globalTime = 400f;
            h.Terminal.placeableObject.inUse = true;
            h.Hold(0);
            // Only clients 5 and 7 have transport connections, and the sync message is sent over
            // this transport.
            StandInTransport.Connect(5);
            StandInTransport.Connect(7);

            // Runs the connect RPC in its client stage with joiner 7. Expected outcome: slot 1 is
            // dead and uncontrolled, slot 2 is left uncontrolled, slot 3 is held by client 7, and
            // living players is 2 (host and joiner), with exactly one sync message addressed to 7.
            StandInHost.Execute(h.Sor, "Client", () => h.Sor.OnPlayerConnectedClientRpc(7, 2, new ulong[] { 0, 5, 999, 7 }, 3));

            Assert.True(h.P[1].isPlayerDead);
            Assert.False(h.P[1].isPlayerControlled);
            Assert.False(h.P[2].isPlayerControlled);
            Assert.True(h.P[3].isPlayerControlled);
            Assert.Equal(7UL, h.P[3].actualClientId);
            Assert.Equal(2, h.Sor.livingPlayers);
            StandInTransport.Message sent = Assert.Single(StandInTransport.Sent);
            Assert.Equal((LateJoinFix.SyncMessageName, 7UL), (sent.Name, sent.TargetClientId));

            // The joining client's own scene, before it has any of the round's state.
            StandInLoop.Reset();
            // Client 7's view, whose local controller is slot 3, the slot the host gave the
            // joiner.
            var c = new Scene(host: false, localClientId: 7);
            c.Sor.localPlayerController = c.P[3];
            StandInTransport.Deliver(sent);

            // Applied at once on delivery: names, dead flags, suits, terminal use, the lever
            // holder, the level, the seed and the weather.
            Assert.Equal(new[] { "Host", "Gone" }, new[] { c.P[0].playerUsername, c.P[1].playerUsername });
            Assert.Equal((true, false, 1), (c.P[1].isPlayerDead, c.P[1].isPlayerControlled, c.P[1].currentSuitID));
            Assert.Equal((true, 2), (c.P[0].isPlayerControlled, c.P[0].currentSuitID));
            Assert.True(c.P[3].isPlayerControlled);
            Assert.Equal(2, c.Sor.livingPlayers);
            Assert.True(c.Terminal.placeableObject.inUse);
            Assert.True(c.Lever.isPlayingSpecialAnimation);
            Assert.Same(c.Lever, c.P[0].currentTriggerInAnimationWith);
            Assert.False(c.Sor.inShipPhase);
            Assert.Same(c.Sor.levels[2], c.Rm.currentLevel);
            Assert.Equal(1234, c.Sor.randomMapSeed);
            Assert.Equal((LevelWeatherType)3, c.Rm.currentLevel.currentWeather);
            // Power still reads on and day time 0 here, because the host's values are applied only
            // after the level starts.
            Assert.True(c.Rm.powerOn);
            Assert.Equal(0f, c.Tod.currentDayTime);
            // Voice volume is 1 for the living host and 0 for dead slot 1.
            Assert.Equal((1f, 0f), (c.P[0].voicePlayerState.Volume, c.P[1].voicePlayerState.Volume));

            // Running the loop for one second lets the deferred steps finish: the dungeon is
            // generated, then the host's power-off, times and weather effect are applied, and the
            // lever stays held.
            StandInLoop.Run(1f);

            Assert.True(c.Rm.dungeonCompletedGenerating);
            Assert.False(c.Rm.powerOn);
            Assert.Equal((300f, 400f, true), (c.Tod.currentDayTime, c.Tod.globalTime, c.Tod.currentDayTimeStarted));
            Assert.True(c.Tod.effects[3].effectEnabled);
            Assert.True(c.Lever.isPlayingSpecialAnimation);
        }

        [Fact]
        public void Disconnect_FreesTheLeaversLeverAndTerminal_LastLivingLeaverSendsTheShipAway()
        {
            using var host = new StandInHost();
            var s = new Scene(host: true);
            s.Land();
            // The host is dead, so Alice and Bob are the two living players.
            s.Seat(0, 0, "Host", dead: true);
            s.Seat(1, 5, "Alice");
            s.Seat(2, 6, "Bob");
            s.Hold(1);
            s.P[1].inTerminalMenu = true;
            s.Terminal.placeableObject.inUse = true;
            s.Terminal.terminalLight.enabled = true;

            // Alice (slot 1) leaves while holding the lever and using the terminal. Both are
            // freed, her slot is renamed "Player #1" with Steam id 0, and living players drops to
            // 1 without the ship leaving.
            s.Sor.OnPlayerDC(1, 5);

            Assert.False(s.Lever.isPlayingSpecialAnimation);
            Assert.Null(s.Lever.playerScriptInSpecialAnimation);
            Assert.Null(s.P[1].currentTriggerInAnimationWith);
            Assert.False(s.Terminal.placeableObject.inUse);
            Assert.False(s.Terminal.terminalLight.enabled);
            Assert.Equal(("Player #1", 0UL), (s.P[1].playerUsername, s.P[1].playerSteamId));
            Assert.Equal(1, s.Sor.livingPlayers);
            Assert.False(s.Sor.shipIsLeaving);

            // Bob was the last living player, so his leaving sends the ship away and marks all
            // players dead.
            s.Sor.OnPlayerDC(2, 6);

            Assert.Equal(0, s.Sor.livingPlayers);
            Assert.True(s.Sor.shipIsLeaving);
            Assert.True(s.Sor.allPlayersDead);
            Assert.Contains("[LateJoinFix] Last living player disconnected mid-round; triggering automatic ship leave.", host.Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Serializer_RoundTripsAndRefusesTruncatedOrOtherVersionPayloads(bool inShipPhase)
        {
            var snapshot = new LateJoinSyncSnapshot
            {
                PlayerSlots = new[] { new LateJoinPlayerSlotState(true, false, true, 7, 76561198000000001, "Zoë", 3, true, false, true, 55) },
                LivingPlayers = 1,
                InShipPhase = inShipPhase,
                ShipHasLanded = true,
                HangarDoorsClosed = true,
                TerminalInUse = true,
                RandomMapSeed = 99,
                CurrentLevelId = 4,
                CurrentWeather = 2,
                MoldSpreadIterations = 6,
                MoldStartPosition = 8,
                DestroyedMold = new[] { 1, 9 },
                IsPowerOn = false,
                CurrentDayTime = 1.5f,
                GlobalTime = 2.5f,
                OccupiedTriggers = new[] { new LateJoinOccupiedTriggerState(12, 1, 3) }
            };
            byte[] bytes = LateJoinSyncSerializer.Serialize(snapshot);

            Assert.True(LateJoinSyncSerializer.TryDeserialize(bytes, out LateJoinSyncSnapshot back));
            LateJoinPlayerSlotState slot = Assert.Single(back.PlayerSlots);
            Assert.Equal((true, false, true, 7UL, 76561198000000001UL, "Zoë", 3, true, false, true, 55),
                (slot.IsControlled, slot.IsDead, slot.DisconnectedMidGame, slot.ActualClientId, slot.PlayerSteamId, slot.PlayerUsername, slot.CurrentSuitId, slot.IsInsideFactory, slot.IsInElevator, slot.IsInHangarShipRoom, slot.Health));
            // ShipDoorsEnabled was never set, so it comes back false.
            Assert.Equal((1, inShipPhase, true, false, true, true), (back.LivingPlayers, back.InShipPhase, back.ShipHasLanded, back.ShipDoorsEnabled, back.HangarDoorsClosed, back.TerminalInUse));
            // In ship phase the level fields come back as defaults whatever was set (0, 0, -1, 0,
            // -1, no mold, power on, zero times); out of ship phase they keep their set values.
            Assert.Equal(inShipPhase ? (0, 0, -1, 0, -1, 0, true, 0f, 0f) : (99, 4, 2, 6, 8, 2, false, 1.5f, 2.5f),
                (back.RandomMapSeed, back.CurrentLevelId, back.CurrentWeather, back.MoldSpreadIterations, back.MoldStartPosition, back.DestroyedMold.Length, back.IsPowerOn, back.CurrentDayTime, back.GlobalTime));
            LateJoinOccupiedTriggerState trigger = Assert.Single(back.OccupiedTriggers);
            Assert.Equal((12UL, 1, 3), (trigger.NetworkObjectId, trigger.TriggerComponentIndex, trigger.HolderSlotIndex));

            // Every strict prefix must be refused, including the empty array.
            for (int length = 0; length < bytes.Length; length++)
            {
                Assert.False(LateJoinSyncSerializer.TryDeserialize(bytes[..length], out _));
            }
            // Overwriting byte 4 with 2 must also be refused; by the test's name this is the
            // other-version case.
            bytes[4] = 2;
            Assert.False(LateJoinSyncSerializer.TryDeserialize(bytes, out _));
        }

        [Fact]
        public void ReconcilePlayerSlotsOnConnect_ItsOwnExample()
        {
            // Four slots, connected ids {0, 5, 999}, slot 1 dead, and joiner 7. Result: slot 0
            // holds client 0 alive; slot 1 holds client 5 dead and uncontrolled but its object
            // stays active; slot 2 is empty and inactive; slot 3 holds client 7. Living players is
            // 2.
            ReconciledSlotState[] slots = LateJoinCore.ReconcilePlayerSlotsOnConnect(
                4, new ulong[] { 0, 5, 999 }, new[] { false, true, false, false }, 3, 7, out int livingPlayers);

            Assert.Equal(2, livingPlayers);
            Assert.Equal(new (bool, ulong, bool, bool, bool)[]
                {
                    (true, 0, false, true, true),
                    (true, 5, true, false, true),
                    (false, 0, false, false, false),
                    (true, 7, false, true, true)
                },
                System.Array.ConvertAll(slots, s => (s.IsOccupied, s.ActualClientId, s.IsPlayerDead, s.IsPlayerControlled, s.ShouldObjectBeActive)));
        }

        [Theory]
        [InlineData(0UL, "50,999", false, false, false, "Game has already started!")]
        [InlineData(7UL, null, false, true, true, "")]
        [InlineData(7UL, "", false, true, false, "Unknown; please verify your game files.")]
        [InlineData(7UL, "50,999", true, true, true, "")]
        [InlineData(7UL, "50,someone", false, true, false, "You cannot rejoin after being kicked.")]
        public void EvaluateConnectionApproval_OtherBranches(ulong requestId, string? payload, bool disableSteam, bool overrides, bool approved, string reason)
        {
            ConnectionApprovalDecision decision = LateJoinCore.EvaluateConnectionApproval(
                requestId, 0, false, LateJoinCore.GameAlreadyStartedReason, true, false, true, true, false, 1, 4,
                payload == null ? null : Encoding.ASCII.GetBytes(payload), 50, disableSteam, new ulong[] { 999 });

            Assert.Equal((overrides, approved, reason), (decision.OverrideResult, decision.Approved, decision.Reason));
        }
    }
}
