/*
 * Drives MicBirdAI birds through hosted rounds to check how the patched bird behaves around ships
 * of different sizes, then checks the BoomBirdLogic helpers directly. Each BoomBirdTests case
 * builds a StandInHost that names the mods to load, lays out a ship and a strip of NavMesh with
 * Round, and adds birds with Bird. It then runs one StandInLoop.Step so Start runs, and calls
 * DoAIInterval by hand. MicBirdAI statics (firstSpawned, sideSet) and the chosen perch anchor are
 * shared by every bird in a round, so the tests read them through the statics and the host log.
 * BoomBirdLogicTests needs no host: it passes bounds, a sampler and accept predicates straight
 * into the helpers.
 */
using System;
using System.Linq;
using Biodiversity.Creatures.MicBird;
using dev.evdefen.ModpackFixes.Fixes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ModpackFixes.Tests
{
    public class BoomBirdTests
    {
        /// <summary>
        /// A hosted round: the ship is centred on the origin, 6 high and 10 deep, and the NavMesh is
        /// flat ground from x 12 to 60 beside it, none under it.
        /// </summary>
        private static StartOfRound Round(float shipWidth)
        {
            StandInHost.Add<NetworkManager>().StartHost();
            StartOfRound sor = StandInHost.Add<StartOfRound>();
            sor.shipBounds = StandInHost.Add<Collider>("ShipBounds");
            // For width 20 the ship spans x -10 to 10, y 0 to 6 and z -5 to 5, so the walkable
            // strip starts 2 m past the ship's side.
            sor.shipBounds.bounds = new Bounds(new Vector3(0f, 3f, 0f), new Vector3(shipWidth, 6f, 10f));
            sor.elevatorTransform = new GameObject("HangarShip").transform;
            // Centre 36 with size 48 gives x 12 to 60 and z -30 to 30, all at height 0.
            NavMesh.AddWalkableArea(new Bounds(new Vector3(36f, 0f, 0f), new Vector3(48f, 0f, 60f)));
            return sor;
        }

        private static MicBirdAI Bird(Vector3 position, EnemyType type = null)
        {
            MicBirdAI bird = StandInHost.Add<MicBirdAI>();
            bird.transform.position = position;
            // The type stays null unless a test needs numberSpawned tracked across birds.
            bird.agent = bird.gameObject.AddComponent<NavMeshAgent>();
            bird.gameObject.AddComponent<NetworkObject>().Spawn();
            bird.enemyType = type;
            return bird;
        }

        /// <summary>
        /// Counts matching lines in the whole log, so a result of 1 after several intervals shows
        /// the anchor was picked once and then reused.
        /// </summary>
        private static int AnchorSelections(StandInHost host) =>
            host.Log.Split('\n').Count(line => line.Contains("[BoomBirdBiggerShipFix] Selected exterior ship perch anchor"));

        [Fact]
        public void Start_OffNavMeshInsideShip_WarpsToNavMeshPointOutside()
        {
            using var host = new StandInHost(null, "Biodiversity");
            Round(20f);
            // (5, 2, 0) lies inside the 20-wide ship and off the NavMesh. The closest walkable
            // point is (12, 0, 0), about 7.3 m away (the square root of 7² + 2²), which is inside
            // the 8 m radius named in the log.
            MicBirdAI bird = Bird(new Vector3(5f, 2f, 0f));

            // One frame runs Start, which is where the warp and the spawnPosition update happen.
            StandInLoop.Step();

            Assert.Equal(new Vector3(12f, 0f, 0f), bird.transform.position);
            Assert.Equal(bird.transform.position, bird.spawnPosition);
            Assert.True(bird.agent.isOnNavMesh);
            Assert.Contains("[BoomBirdBiggerShipFix] Recovered off-NavMesh MicBird spawn to (12.00, 0.00, 0.00) (radius=8m).", host.Log);
        }

        // Bigger ship from a ship mod, from the bounds alone, or from a loaded mod in Biodiversity's
        // compat list (blank entries skipped, the rest trimmed).
        [Theory]
        [InlineData("WiderShipMod", 20f, null)]
        [InlineData("2StoryShip", 20f, null)]
        [InlineData(null, 30f, null)]
        [InlineData("LethalCasino", 20f, " mrgrm7.LethalCasino ")]
        public void DoAIInterval_BiggerShip_RoutesLeaderToExteriorPerchAndFollowerNearIt(string? mod, float shipWidth, string? compatGuid)
        {
            // The null row loads no ship mod, so routing there can only come from the 30 m bounds.
            using var host = mod == null ? new StandInHost(null, "Biodiversity") : new StandInHost(null, "Biodiversity", mod);
            // The blank entry must be skipped and the padded GUID trimmed for the LethalCasino row
            // to match the loaded mod.
            if (compatGuid != null) MicBirdHandler.Instance.compatGUIDS = new[] { " ", compatGuid };
            Round(shipWidth);
            // The leader is the first bird added; the follower starts 5 m to its side, and both
            // stand on the NavMesh at x 45.
            MicBirdAI leader = Bird(new Vector3(45f, 0f, 0f)), follower = Bird(new Vector3(45f, 0f, 5f));
            StandInLoop.Step();
            foreach (MicBirdAI bird in new[] { leader, follower })
            {
                // A stuck count of 7 makes the reset visible: routing sets it back to 0, keeps
                // state 1 and sends the agent to targetPos.
                bird.currentBehaviourStateIndex = 1;
                bird.numberofupdatesstuck = 7;
                bird.DoAIInterval();
                Assert.True(bird.compatMode);
                Assert.Equal(0, bird.numberofupdatesstuck);
                Assert.Equal(bird.targetPos, bird.agent.destination);
                Assert.Equal(1, bird.currentBehaviourStateIndex);
            }

            // The ring point nearest the leader: 10 m past the ship's end.
            Vector3 anchor = leader.targetPos;
            // Worked: width 20 gives (20, 0, 0) and width 30 gives (25, 0, 0), which is half the
            // width plus 10 along +x, on the leader's side.
            Assert.Equal(new Vector3(shipWidth / 2f + 10f, 0f, 0f), anchor);
            // The follower's target lies on a 2.5 m circle around the anchor, compared to three
            // decimal places.
            Assert.Equal(2.5f, Vector3.Distance(follower.targetPos, anchor), 3);

            // Placing the leader on its anchor counts as arrival, so the next interval moves it to
            // state 2. The log still holds one anchor selection for both birds and all three
            // intervals.
            leader.transform.position = anchor;
            leader.DoAIInterval();
            Assert.Equal(2, leader.currentBehaviourStateIndex);
            Assert.Equal(1, AnchorSelections(host));
        }

        [Fact]
        public void DoAIInterval_VanillaShipWithoutShipMods_LeavesTheBirdAlone()
        {
            using var host = new StandInHost(null, "Biodiversity");
            // A 20-wide ship is under the 25 x 12 x 12 size rule and no ship mod is loaded. The
            // bird therefore keeps the game's elevator target, and its stuck count rises from 0 to
            // 1 instead of being reset.
            StartOfRound sor = Round(20f);
            MicBirdAI bird = Bird(new Vector3(45f, 0f, 0f));
            StandInLoop.Step();
            bird.currentBehaviourStateIndex = 1;

            bird.DoAIInterval();

            Assert.False(bird.compatMode);
            Assert.Equal(sor.elevatorTransform.position, bird.targetPos);
            Assert.Equal(1, bird.numberofupdatesstuck);
            Assert.Equal(0, AnchorSelections(host));
        }

        [Fact]
        public void DoAIInterval_DespawnEarlyFlip_LowersNumberSpawnedOnceAndPromotesLivingLeader()
        {
            using var host = new StandInHost(null, "Biodiversity");
            Round(20f);
            // Both birds share one EnemyType whose numberSpawned starts at 2, one for each bird.
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.numberSpawned = 2;
            MicBirdAI first = Bird(new Vector3(45f, 0f, 0f), type), second = Bird(new Vector3(45f, 0f, 5f), type);
            StandInLoop.Step();
            Assert.Same(first, MicBirdAI.firstSpawned);
            foreach (MicBirdAI bird in new[] { first, second })
            {
                bird.currentBehaviourStateIndex = 1;
                // Starting one update short of MaxStuckUpdates lets the two intervals on first
                // push it over the stuck limit.
                bird.numberofupdatesstuck = MicBirdAI.MaxStuckUpdates - 1;
            }

            first.DoAIInterval();
            first.DoAIInterval();
            Assert.True(first.despawnEarly);
            // Two intervals lower the count only once, from 2 to 1, and the surviving second bird
            // becomes firstSpawned.
            Assert.Equal(1, type.numberSpawned);
            Assert.Same(second, MicBirdAI.firstSpawned);

            // With the count already at 0, the second bird's interval leaves it at 0 instead of
            // going negative. It also clears firstSpawned, because no living bird remains to
            // promote.
            type.numberSpawned = 0;
            second.DoAIInterval();
            Assert.Equal(0, type.numberSpawned);
            Assert.Null(MicBirdAI.firstSpawned);
        }

        [Fact]
        public void Update_OrdersWalkiesOutdoorFirst()
        {
            using var host = new StandInHost(null, "Biodiversity");
            WalkieTalkie[] walkies = Enumerable.Range(0, 4).Select(i => StandInHost.Add<WalkieTalkie>("Walkie" + i)).ToArray();
            // Walkies 0 and 2 are in the factory, so the expected order is outdoor 1 and 3, then
            // indoor 0 and 2, with each group kept in creation order.
            walkies[0].isInFactory = walkies[2].isInFactory = true;
            MicBirdAI bird = StandInHost.Add<MicBirdAI>();

            StandInLoop.Step();

            Assert.Equal(new[] { walkies[1], walkies[3], walkies[0], walkies[2] }, bird.walkies);
        }

        [Fact]
        public void StartGame_ClearsAnchorAndMicBirdStatics()
        {
            using var host = new StandInHost(null, "Biodiversity", "WiderShipMod");
            StartOfRound sor = Round(20f);
            MicBirdAI bird = Bird(new Vector3(45f, 0f, 0f));
            StandInLoop.Step();
            bird.currentBehaviourStateIndex = 1;
            // The second interval reuses the anchor picked by the first, so only one selection is
            // logged. sideSet is forced on to show that StartGame clears it.
            bird.DoAIInterval();
            bird.DoAIInterval();
            Assert.Equal(1, AnchorSelections(host));
            MicBirdAI.sideSet = true;

            // StartGame resets the MicBird statics and the cached anchor, so the next interval
            // picks an anchor again and the count reaches 2.
            sor.StartGame();

            Assert.Null(MicBirdAI.firstSpawned);
            Assert.False(MicBirdAI.sideSet);
            bird.DoAIInterval();
            Assert.Equal(2, AnchorSelections(host));
        }
    }
}

namespace ModpackFixes.Tests
{
    public class BoomBirdLogicTests
    {
        /// <summary>
        /// Half-extents of 10 in x, 4 in y and 5 in z around the origin.
        /// </summary>
        private static readonly Bounds Ship = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(20f, 8f, 10f));

        /// <summary>
        /// Accepts every candidate unchanged, so only the predicate passed to each call decides
        /// which point wins.
        /// </summary>
        private static readonly BoomBirdLogic.TrySampleNavMeshPoint Anywhere = (Vector3 candidate, float maxDistance, out Vector3 sampled) =>
        {
            sampled = candidate;
            return true;
        };

        /// <summary>
        /// Uses a 1 mm tolerance because ring points come from cosine and sine.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, $"{expected} != {actual}");

        // The X/Z padding is 0.75; Y spans 3 below to 2 above the bounds (-7 to 6); a point in the
        // inner room counts whatever the outer box says.
        [Theory]
        [InlineData(10.75f, 0f, 0f, true)]
        [InlineData(10.8f, 0f, 0f, false)]
        [InlineData(0f, 0f, 5.8f, false)]
        [InlineData(0f, -7f, 0f, true)]
        [InlineData(0f, -7.1f, 0f, false)]
        [InlineData(0f, 6.1f, 0f, false)]
        [InlineData(30f, 1f, 0f, true)]
        public void IsPointInsideShipExclusion_PadsXzOnlyAndCountsTheInnerRoom(float x, float y, float z, bool inside)
        {
            // Worked limits: x runs to 10 + 0.75 = 10.75 inclusive, z to 5 + 0.75 = 5.75, and y
            // from -4 - 3 = -7 inclusive to 4 + 2 = 6. (30, 1, 0) lies in this 4 m room centred at
            // x 30.
            var innerRoom = new Bounds(new Vector3(30f, 0f, 0f), new Vector3(4f, 4f, 4f));
            Assert.Equal(inside, BoomBirdLogic.IsPointInsideShipExclusion(new Vector3(x, y, z), Ship, 0.75f, innerRoom));
        }

        [Theory]
        [InlineData(25f, 12f, 12f, false)]
        [InlineData(25.5f, 12f, 12f, true)]
        [InlineData(25f, 12.5f, 12f, true)]
        [InlineData(25f, 12f, 12.5f, true)]
        public void ShouldUseBiggerShipRouting_WithoutShipMods_BoundsPast25x12x12(float x, float y, float z, bool routed)
        {
            // With all three flags false only the size decides, and some axis must exceed 25, 12
            // or 12. Exactly 25 x 12 x 12 is not routed, but 0.5 more on any one axis is.
            Assert.Equal(routed, BoomBirdLogic.ShouldUseBiggerShipRouting(false, false, false, new Vector3(x, y, z)));
        }

        [Fact]
        public void GenerateExteriorPerimeterCandidates_RingsOfShipExtentsPlusDistance()
        {
            var ship = new Bounds(new Vector3(2f, 3f, 4f), new Vector3(20f, 8f, 10f));
            // With half-extents of 10 in x and 5 in z: index 0 is 10 + 3.5 past the centre along
            // +x (15.5), index 4 is 5 + 3.5 along +z (12.5), and index 32 is 10 + 10 along +x
            // (22). Every point takes the given height of -1.
            var candidates = BoomBirdLogic.GenerateExteriorPerimeterCandidates(ship, -1f);

            Assert.Equal(48, candidates.Count);
            Near(new Vector3(15.5f, -1f, 4f), candidates[0]);
            Near(new Vector3(2f, -1f, 12.5f), candidates[4]);
            Near(new Vector3(22f, -1f, 4f), candidates[32]);
            Assert.Equal(12, BoomBirdLogic.GenerateExteriorPerimeterCandidates(ship, 0f, directions: 2).Count);
        }

        [Fact]
        public void SelectFollowerPerchTarget_StartsAtTheSeedsDirectionAndFallsBackToTheAnchor()
        {
            var anchor = new Vector3(30f, 0f, 0f);
            // Gives the point 2.5 m from the anchor at the given angle in the x-z plane, measured
            // from +x toward +z.
            Vector3 At(float degrees) => anchor + new Vector3(MathF.Cos(degrees * MathF.PI / 180f), 0f, MathF.Sin(degrees * MathF.PI / 180f)) * 2.5f;

            // Seeds 25 and -25 both start at 30 degrees. Rejecting that point moves to 60, and
            // when every point is rejected the anchor itself comes back.
            Near(At(30f), BoomBirdLogic.SelectFollowerPerchTarget(anchor, 25, Ship, null, Anywhere, _ => true));
            Near(At(30f), BoomBirdLogic.SelectFollowerPerchTarget(anchor, -25, Ship, null, Anywhere, _ => true));
            Near(At(60f), BoomBirdLogic.SelectFollowerPerchTarget(anchor, 25, Ship, null, Anywhere, p => Vector3.Distance(p, At(30f)) > 0.01f));
            Assert.Equal(anchor, BoomBirdLogic.SelectFollowerPerchTarget(anchor, 25, Ship, null, Anywhere, _ => false));
        }

        // Within 5.5 m always; else a computed path within stopping distance (1) + 2 and the bird within 9 m.
        [Theory]
        [InlineData(5.5f, true, 50f, true)]
        [InlineData(8f, false, 3f, true)]
        [InlineData(8f, true, 3f, false)]
        [InlineData(8f, false, 3.5f, false)]
        [InlineData(9.5f, false, 0f, false)]
        public void HasArrivedAtExteriorPerch(float distance, bool pathPending, float remainingDistance, bool arrived)
        {
            // The bird is placed that many metres along z from the target. A stopping distance of
            // 1 sets the remaining-distance limit at 3, and both 5.5 and 3 count as arrived.
            var target = new Vector3(30f, 0f, 0f);
            Assert.Equal(arrived, BoomBirdLogic.HasArrivedAtExteriorPerch(target + new Vector3(0f, 0f, distance), target, pathPending, remainingDistance, 1f));
        }
    }
}
