/*
 * Checks two behaviours: the catch-up check a bot following you runs when it falls behind, and the
 * handling of a stuck event that moves a bot to an outside AI node or, as a last resort, to the
 * origin where the ship is. Follower puts a bot in your group with you as target before any
 * catch-up call. The stuck tests lay out nodes with Ground, fire the first event with StuckAt and
 * later ones with ReStick, and mark nodes unreachable or off the mesh through the NavMesh lists,
 * which each such test clears again. Settings on Plugin.Instance and SharedUnstuck are restored in
 * finally blocks.
 */
using Example;
using Lanbevik.SharedUnstuck;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace LethalBotsCommands.Tests
{
    // Jobs 15 and 18: the bots mod asks a following bot to catch up, and reports a stuck bot.
    public class FollowAndStuckTests
    {
        private readonly World _w = Harness.NewWorld();

        private LethalBotAI Follower(string name, Vector3 at, bool inside)
        {
            // Makes a bot that is following you: joined to your group and given you as its target,
            // which is what the catch-up check looks at.
            LethalBotAI bot = _w.AddBot(name, at, inside);
            GroupManager.Instance.CreateOrJoinGroupWithMembersAndSync(_w.You, new[] { bot.NpcController.Npc });
            bot.SyncAssignTargetAndSetMovingTo(_w.You);
            return bot;
        }

        private static bool InGroupWith(LethalBotAI bot, World w)
        {
            return GroupManager.Instance.ArePlayersInSameGroup(bot.NpcController.Npc, w.You);
        }

        [Fact]
        public void CatchUp_AcrossTheEntrance_BotInsideWaitsAtTheEntranceThenFollowsOnceAcross()
        {
            LethalBotAI dave = Follower("Dave", new Vector3(80f, 0f, 3f), true);
            // Dave is inside at x 80; the catch-up check does not move him but sets him to wait at
            // the entrance and takes him out of your group.
            dave.CheckAndBringCloserTeleportLethalBot();
            ReturnToShipState wait = Assert.IsType<ReturnToShipState>(dave.State);
            Assert.Equal(ReturnToShipState.EnumReturnToShipType.STAY_AT_ENTRANCE_UNTIL_PLAYER_IS_NEAREST_ENTRANCE, wait.ReturnType);
            Assert.False(InGroupWith(dave, _w));
            Assert.Equal(new Vector3(80f, 0f, 3f), dave.transform.position);

            // Once Dave is placed at (50, 0, 0), one second of frames is enough for him to rejoin
            // your group and target you again, and he is not moved from there.
            dave.SyncTeleportLethalBot(new Vector3(50f, 0f, 0f), true);
            FrameLoop.Run(1f);
            Assert.True(InGroupWith(dave, _w));
            Assert.Same(_w.You, dave.targetPlayer);
            Assert.Equal(new Vector3(50f, 0f, 0f), dave.transform.position);
        }

        [Fact]
        public void CatchUp_SettingOff_SameSideWalksWithinTheCap_TeleportsPastIt()
        {
            Plugin p = Plugin.Instance;
            LethalBotAI near = Follower("Near", new Vector3(0f, 0f, 43f), false);
            LethalBotAI far = Follower("Far", new Vector3(0f, 0f, 78f), false);
            float cap = p.cFollowPathfindMaxDist.Value;
            // With the cap saved and set to 60, Near at z 43 keeps its place and Far at z 78 is
            // brought to you, the within-the-cap and past-the-cap cases of the test name.
            p.cFollowPathfindMaxDist.Value = 60f;
            try
            {
                near.CheckAndBringCloserTeleportLethalBot();
                far.CheckAndBringCloserTeleportLethalBot();
                Assert.Equal(new Vector3(0f, 0f, 43f), near.transform.position);
                Assert.Equal(_w.You.transform.position, far.transform.position);

                // cNoFollowTeleport off removes the walking case, so Near is teleported too; the
                // finally turns it back on, the value the other tests expect.
                p.cNoFollowTeleport.Value = false;
                near.CheckAndBringCloserTeleportLethalBot();
                Assert.Equal(_w.You.transform.position, near.transform.position);
            }
            finally
            {
                p.cNoFollowTeleport.Value = true;
                p.cFollowPathfindMaxDist.Value = cap;
            }
        }

        [Fact]
        public void CatchUp_BotOutsideGoesIn_OneRouteAtATime_TeleportedAfter90Seconds()
        {
            // You are moved inside at x 90 while Alice stays outside, so catching up means going
            // in.
            _w.You.transform.position = new Vector3(90f, 0f, 0f);
            _w.You.isInsideFactory = true;
            LethalBotAI alice = Follower("Alice", new Vector3(5f, 0f, 3f), false);
            alice.CheckAndBringCloserTeleportLethalBot();
            AIState route = Assert.IsType<SearchingForScrapState>(alice.State);
            // A second catch-up call keeps the same state object, so a bot already on a route is
            // not given another.
            alice.CheckAndBringCloserTeleportLethalBot();
            Assert.Same(route, alice.State);

            // 89 seconds leave her outside; two more pass the 90-second mark, after which she is
            // on your spot, inside and in your group.
            FrameLoop.Run(89f);
            Assert.False(alice.NpcController.Npc.isInsideFactory);
            FrameLoop.Run(2f);
            Assert.Equal(_w.You.transform.position, alice.transform.position);
            Assert.True(alice.NpcController.Npc.isInsideFactory);
            Assert.True(InGroupWith(alice, _w));
        }

        private static void Ground(params Vector3[] nodes)
        {
            // Only the given outside nodes are candidates; inside nodes are emptied so none can be
            // picked.
            RoundManager.Instance.outsideAINodes = World.Nodes(nodes);
            RoundManager.Instance.insideAINodes = new GameObject[0];
        }

        private LethalBotAI StuckAt(Vector3 at)
        {
            // Every bot made here is named Sam, including the one the tests call tom.
            LethalBotAI bot = _w.AddBot("Sam", at, false);
            bot.State.OnBotStuck();
            return bot;
        }

        private static void ReStick(LethalBotAI bot, Vector3 at)
        {
            // Two seconds pass before the bot is placed back and stuck again; one second still
            // falls inside the gap, as the last test shows, so this is a quick re-stick that is
            // still acted on.
            FrameLoop.Run(2f);
            bot.SyncTeleportLethalBot(at, true);
            bot.State.OnBotStuck();
        }

        [Fact]
        public void Stuck_GoesToTheNearestReachableNodeClearOfTheWedge()
        {
            // From the stuck spot at x 40 the node at 36 is 4 away and is passed over as too close
            // to the wedge; 30 at 10 away beats 52 at 12.
            Ground(new Vector3(36f, 0f, 0f), new Vector3(30f, 0f, 0f), new Vector3(52f, 0f, 0f));
            LethalBotAI sam = StuckAt(new Vector3(40f, 0f, 0f));
            Assert.Equal(new Vector3(30f, 0f, 0f), sam.transform.position);
            Assert.True(sam.isOutside);
        }

        [Fact]
        public void Stuck_QuickReStick_GoesFartherShipwardFirst_AndSkipsTriedNodes()
        {
            Ground(new Vector3(32f, 0f, 0f), new Vector3(24f, 0f, 0f), new Vector3(16f, 0f, 0f), new Vector3(47f, 0f, 0f));
            // The first event picks 32 (8 away) rather than 47 (7 away), and the re-stick from 32
            // skips 24 and goes on to 16, farther toward the origin.
            LethalBotAI sam = StuckAt(new Vector3(40f, 0f, 0f));
            Assert.Equal(new Vector3(32f, 0f, 0f), sam.transform.position);
            ReStick(sam, sam.transform.position);
            Assert.Equal(new Vector3(16f, 0f, 0f), sam.transform.position);

            // After ten quiet seconds a new stick from 40 behaves as a fresh one and takes 30; the
            // re-stick then skips the tried 30 and takes 52.
            FrameLoop.Run(10f);
            Ground(new Vector3(30f, 0f, 0f), new Vector3(52f, 0f, 0f));
            sam.SyncTeleportLethalBot(new Vector3(40f, 0f, 0f), true);
            sam.State.OnBotStuck();
            Assert.Equal(new Vector3(30f, 0f, 0f), sam.transform.position);
            ReStick(sam, new Vector3(40f, 0f, 0f));
            Assert.Equal(new Vector3(52f, 0f, 0f), sam.transform.position);
        }

        [Fact]
        public void Stuck_UnreachableAndOffMeshNodesSkipped_ProvenSpotReused()
        {
            Ground(new Vector3(32f, 0f, 0f), new Vector3(28f, 0f, 0f), new Vector3(20f, 0f, 0f));
            // 32 is marked unreachable, so its path comes back partial, and 28 off the mesh, so
            // sampling it fails; that leaves 20.
            NavMesh.Unreachable.Add(new Vector3(32f, 0f, 0f));
            NavMesh.OffMesh.Add(new Vector3(28f, 0f, 0f));
            LethalBotAI sam = StuckAt(new Vector3(40f, 0f, 0f));
            Assert.Equal(new Vector3(20f, 0f, 0f), sam.transform.position);

            FrameLoop.Run(10f);
            NavMesh.Unreachable.Clear();
            NavMesh.OffMesh.Clear();
            // With the marks cleared, a stick at (41, 0, 1), about 1.4 from the first spot, still
            // goes to 20 although 32 and 28 are nearer: the spot that worked is reused.
            sam.SyncTeleportLethalBot(new Vector3(41f, 0f, 1f), true);
            sam.State.OnBotStuck();
            Assert.Equal(new Vector3(20f, 0f, 0f), sam.transform.position);
        }

        [Fact]
        public void Stuck_TheShipAsLastResort_BacksOffWhenWedgedThereOrSentTooOften()
        {
            Ground(new Vector3(32f, 0f, 0f));
            NavMesh.Unreachable.Add(new Vector3(32f, 0f, 0f));
            LethalBotAI sam = StuckAt(new Vector3(40f, 0f, 0f));
            // With its only node unreachable, Sam is sent to the origin; a re-stick at (2, 0, 1)
            // by the origin leaves him there, and the next re-stick from 40 does not move him
            // either.
            Assert.Equal(Vector3.zero, sam.transform.position);
            ReStick(sam, new Vector3(2f, 0f, 1f));
            Assert.Equal(new Vector3(2f, 0f, 1f), sam.transform.position);
            ReStick(sam, new Vector3(40f, 0f, 0f));
            Assert.Equal(new Vector3(40f, 0f, 0f), sam.transform.position);

            NavMesh.Unreachable.Clear();
            Ground(new Vector3(0f, 0f, 40f), new Vector3(32f, 0f, 0f));
            int rungs = SharedUnstuck.LastResortRungs.Value;
            // With LastResortRungs at 2, Tom gets the node at z 40, then (32, 0, 0), then the
            // origin twice, and on the fourth re-stick is left where he is.
            SharedUnstuck.LastResortRungs.Value = 2;
            try
            {
                LethalBotAI tom = StuckAt(new Vector3(0f, 0f, 60f));
                Assert.Equal(new Vector3(0f, 0f, 40f), tom.transform.position);
                ReStick(tom, new Vector3(0f, 0f, 60f));
                Assert.Equal(new Vector3(32f, 0f, 0f), tom.transform.position);
                for (int i = 0; i < 2; i++)
                {
                    ReStick(tom, new Vector3(0f, 0f, 60f));
                    Assert.Equal(Vector3.zero, tom.transform.position);
                }
                ReStick(tom, new Vector3(0f, 0f, 60f));
                Assert.Equal(new Vector3(0f, 0f, 60f), tom.transform.position);
            }
            finally { SharedUnstuck.LastResortRungs.Value = rungs; }
        }

        [Fact]
        public void Stuck_ASecondEventWithinTheGapDoesNothing_EnabledOffRunsTheOriginal()
        {
            Ground(new Vector3(36f, 0f, 0f), new Vector3(30f, 0f, 0f));
            LethalBotAI sam = StuckAt(new Vector3(40f, 0f, 0f));
            FrameLoop.Run(1f);
            // One second after the first event, a new one at x 40 moves nothing because it falls
            // inside the gap.
            sam.SyncTeleportLethalBot(new Vector3(40f, 0f, 0f), true);
            sam.State.OnBotStuck();
            Assert.Equal(new Vector3(40f, 0f, 0f), sam.transform.position);

            // With the shared handling off, Tom's stuck event is handled by the bots mod itself,
            // which takes 36, the node the shared handling passed over as too close.
            SharedUnstuck.Enabled.Value = false;
            LethalBotAI tom;
            try { tom = StuckAt(new Vector3(40f, 0f, 1f)); }
            finally { SharedUnstuck.Enabled.Value = true; }
            Assert.Equal(new Vector3(36f, 0f, 0f), tom.transform.position);
        }
    }
}
