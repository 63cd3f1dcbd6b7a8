/*
 * Drives each chat and voice command through a fresh World and checks what follows: the bot's
 * State object, the chat lines in HUDManager, notices in HUDManager.Instance.Tips, and the "[cmd]"
 * and "[diag]" lines in the static Harness.Log. Orders go in with _w.Chat or _w.Say, and
 * FrameLoop.Run lets simulated seconds pass where a command acts over time. Plugin settings
 * changed by a test are put back in a finally block, because Plugin.Instance is shared and later
 * tests expect the value it had before.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using UnityEngine;
using Xunit;

namespace LethalBotsCommands.Tests
{
    // Jobs 2 to 14: chat and voice commands, from the chat or voice RPC in to the stand-in state out.
    public class CommandTests
    {
        /// <summary>
        /// xUnit builds a new CommandTests for every test method, so each test gets its own World
        /// from Harness.NewWorld.
        /// </summary>
        private readonly World _w = Harness.NewWorld();

        /// <summary>
        /// Counts "[cmd]" markers across the whole log as the number of commands run; the brackets
        /// are escaped because unescaped they would form a character class matching any single c, m
        /// or d.
        /// </summary>
        private static int CommandsRun() { return Regex.Matches(Harness.Log.ToString(), @"\[cmd\]").Count; }

        private List<string> Chat { get { return HUDManager.Instance.ChatMessageHistory; } }

        private static bool LatchOn()
        {
            // Reads the static non-public field behind CollectDeliveredItems by reflection, true
            // while the delivery latch is set; if that field name is not found, GetField gives
            // null and the call to GetValue throws.
            return (bool)typeof(CollectPurchasedItemsState).GetField("<CollectDeliveredItems>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        [Fact]
        public void Registration_OurKeywordsOnce_OtherModsWordsAndSwitchedOffCommandsLeftOut()
        {
            _w.Manager.RegisterVoiceCommands();
            List<string> words = ChatCommandsManager.GetAllRegisteredChatCommandKeywords();
            // Assert.Single with a predicate fails when the word is missing or listed two or more
            // times, so report and handover must each appear exactly once.
            Assert.Single(words, w => w == "report");
            Assert.Single(words, w => w == "handover");
            Assert.Contains("transfer", words);
            Assert.Contains("lead", words);
            Assert.DoesNotContain("gear", words);
            Assert.Contains("start the ship", words);
        }

        [Fact]
        public void Report_SaysShipScrapAndQuota()
        {
            _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Chat("report");
            // Compares the last chat line in full, so any extra line posted after the report, or a
            // different number format, fails the test.
            Assert.Equal("Alice: Ship scrap: $187. Quota: $130/$300.", Chat[Chat.Count - 1]);
        }

        [Fact]
        public void Loadout_GrabsTheLoadout()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // Switched on only for this order; the finally turns it back off even if Chat throws,
            // which the settings test relies on when "loadout" must do nothing.
            Plugin.Instance.cLoadout.Value = true;
            try { _w.Chat("gearup"); }
            finally { Plugin.Instance.cLoadout.Value = false; }
            Assert.IsType<GrabLoadoutState>(alice.State);
            Assert.Contains("Alice: On it, grabbing my loadout.", Chat);
        }

        [Fact]
        public void Transfer_PutsTheBotOnTheLootList()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            AIState before = alice.State;
            _w.Chat("handover");
            Assert.IsType<TransferLootState>(alice.State);
            // The bot's earlier state object is kept as previousState, so the transfer has a state
            // to return to.
            Assert.Same(before, alice.State.previousState);
            Assert.Contains(alice.NpcController.Npc, _w.Manager.LootTransferPlayers);
            Assert.Contains("Alice: Bringing the loot to the ship.", Chat);
        }

        [Fact]
        public void Regroup_TeleportsTheBotToYourSide()
        {
            LethalBotAI cara = _w.AddBot("Cara", new Vector3(0f, 0f, 13f), true);
            _w.Chat("group");
            // Cara starts inside at z 13; equal positions right after the chat, with
            // isInsideFactory false, show she was moved to you in the same call rather than
            // walked.
            Assert.Equal(_w.You.transform.position, cara.NpcController.Npc.transform.position);
            Assert.False(cara.NpcController.Npc.isInsideFactory);
            Assert.Contains("Cara: Regrouping on you.", Chat);
            // played holds each clip the AudioSource was given, in order, so index 0 is the first
            // line she voiced.
            Assert.Equal("voices/cara/following_you.ogg", cara.creatureVoice.played[0].name);
        }

        [Fact]
        public void Wait_HoldsWhereTheBotStands()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Chat("hold position");
            HoldPositionState hold = Assert.IsType<HoldPositionState>(alice.State);
            // HoldPosition is Alice's own spot (5, 0, 3) at the moment of the order.
            Assert.Equal(new Vector3(5f, 0f, 3f), hold.HoldPosition);
            Assert.Contains("Alice: Holding position.", Chat);
            Assert.Equal("voices/alice/waiting_for_player.ogg", alice.creatureVoice.played[0].name);
        }

        [Fact]
        public void Collect_GrabsTheDeliveryThenRestoresOnceTheDropshipLeaves()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // Dave is inside and 80 along x, yet the collect order still reaches him.
            LethalBotAI dave = _w.AddBot("Dave", new Vector3(80f, 0f, 3f), true);
            AIState daveBefore = dave.State;
            _w.Chat("collect delivery");
            Assert.IsType<CollectPurchasedItemsState>(alice.State);
            Assert.IsType<CollectPurchasedItemsState>(dave.State);
            Assert.True(LatchOn());
            Assert.Contains("Dave: Grabbing the delivery!", Chat);

            // Marking the dropship as gone and running three seconds of frames lets the latch
            // drop: Dave gets back the very state object he had, while Alice ends in a
            // ReturnToShipState.
            _w.Dropship.shipLanded = false;
            FrameLoop.Run(3f);
            Assert.False(LatchOn());
            Assert.Same(daveBefore, dave.State);
            Assert.IsType<ReturnToShipState>(alice.State);
        }

        [Fact]
        public void Collect_WaitsForTheLanding_AndGivesTheManningBotItsRoleBack_AfterASecondOrderToo()
        {
            LethalBotAI bob = _w.AddBot("Bob", new Vector3(0f, 0f, 18f), false);
            // Bob is put at the terminal by hand: his state wrapped in MissionControlState and the
            // manager pointing MissionControlPlayer at him.
            bob.State = new MissionControlState(bob.State);
            AIState manning = bob.State;
            _w.Manager.MissionControlPlayer = bob.NpcController.Npc;
            _w.Dropship.shipLanded = false;
            _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Chat("collect");
            // Five seconds with no landed dropship leave Bob in the very same manning state
            // object, so the collect order waits for the landing.
            FrameLoop.Run(5f);
            Assert.Same(manning, bob.State);

            _w.Dropship.shipLanded = true;
            FrameLoop.Run(1f);
            Assert.IsType<CollectPurchasedItemsState>(bob.State);
            // Once the dropship lands, one second of frames is enough for Bob to start collecting,
            // and the manager no longer names him as the terminal player.
            Assert.Null(_w.Manager.MissionControlPlayer);
            _w.Chat("collect");
            FrameLoop.Run(1f);
            // A repeated collect order while Bob is collecting keeps the manning state as
            // previousState instead of the first collect state, so his role can still be restored.
            Assert.Same(manning, bob.State.previousState);

            _w.Dropship.shipLanded = false;
            FrameLoop.Run(3f);
            // When the dropship leaves, Bob gets the same manning state object back and is named
            // MissionControlPlayer again.
            Assert.Same(manning, bob.State);
            Assert.Same(bob.NpcController.Npc, _w.Manager.MissionControlPlayer);
        }

        [Fact]
        public void TakeOff_RunsTheStockStartTheShipCommand()
        {
            _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Chat("take off");
            Assert.True(StartOfRound.Instance.shipIsLeaving);
        }

        [Fact]
        public void Follow_LeavesTheTerminalJoinsYourGroupAndTargetsYou()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // usingTerminal is set directly so the follow order has a terminal to pull Alice away
            // from.
            alice.usingTerminal = true;
            _w.Chat("follow me");
            Assert.False(alice.IsUsingTerminal());
            Assert.True(GroupManager.Instance.ArePlayersInSameGroup(alice.NpcController.Npc, _w.You));
            Assert.Same(_w.You, alice.targetPlayer);
            Assert.Contains("Alice: Right behind you!", Chat);
            Assert.Equal("voices/alice/following_you.ogg", alice.creatureVoice.played[0].name);
        }

        [Fact]
        public void LeadTheWay_LeavesYourGroupSearchesAndLogsSixLeadChecks()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // Alice starts in your group so the test can see "lead the way" take her out of it.
            GroupManager.Instance.CreateOrJoinGroupWithMembersAndSync(_w.You, new[] { alice.NpcController.Npc });
            _w.Chat("lead the way");
            Assert.False(GroupManager.Instance.ArePlayersInSameGroup(alice.NpcController.Npc, _w.You));
            Assert.IsType<SearchingForScrapState>(alice.State);
            Assert.Contains("Alice: Going for scrap!", Chat);
            FrameLoop.Run(7f);
            // The escaped plus and a single \d match text such as "+3s", so only checks logged at
            // +0s to +9s are counted; exactly six of them must fall in the 7 simulated seconds and
            // still show Alice searching.
            Assert.Equal(6, Regex.Matches(Harness.Log.ToString(), @"\[diag\] lead check \+\ds: Alice state=SearchingForScrapState").Count);
        }

        /// <summary>
        /// Each row pairs a message with the command name the log must report; "Transfer!" shows
        /// case and trailing punctuation are tolerated, and the wait, takeoff and leadway rows show
        /// several words and phrases reaching one command.
        /// </summary>
        [Theory]
        [InlineData("report", "report")]
        [InlineData("Transfer!", "transfer")]
        [InlineData("regroup", "regroup")]
        [InlineData("wait", "wait")]
        [InlineData("wait here", "wait")]
        [InlineData("hold", "wait")]
        [InlineData("stay", "wait")]
        [InlineData("collect", "collect")]
        [InlineData("takeoff", "takeoff")]
        [InlineData("launch", "takeoff")]
        [InlineData("leave", "takeoff")]
        [InlineData("follow", "follow")]
        [InlineData("leadway", "leadway")]
        [InlineData("lead way", "leadway")]
        [InlineData("lead", "leadway")]
        public void EveryWordAndPhrase_RunsItsCommand(string message, string command)
        {
            _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Chat(message);
            Assert.Contains("[diag] matched command '" + command + "'", Harness.Log.ToString());
            // Exactly one "[cmd]" line means a phrase such as "lead way" or "wait here" runs one
            // command, not one per word it contains.
            Assert.Equal(1, CommandsRun());
        }

        [Fact]
        public void Targeting_ANameThatBot_AllEveryReachableBot_ElseTheNearest()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            LethalBotAI bob = _w.AddBot("Bob", new Vector3(0f, 0f, 18f), false);
            LethalBotAI zed = _w.AddBot("Zed", new Vector3(0f, 0f, 60f), false);
            // A name before the comma picks one bot; Alice, who the next order shows is in reach,
            // keeps the state she started in.
            _w.Chat("bob, wait");
            Assert.IsType<ReturnToShipState>(alice.State);
            Assert.IsType<HoldPositionState>(bob.State);

            // The everyone order reaches Alice but not Zed at z 60, who is out of reach.
            _w.Chat("everyone stay");
            Assert.IsType<HoldPositionState>(alice.State);
            Assert.IsType<ReturnToShipState>(zed.State);

            FrameLoop.Run(1f);
            // With no name only one bot takes the order: Alice gets you as target and Bob stays
            // untargeted.
            _w.Chat("follow");
            Assert.Same(_w.You, alice.targetPlayer);
            Assert.Null(bob.targetPlayer);
        }

        [Fact]
        public void Reach_RangeSetting_TheWalkie_AndTheManningBot()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            LethalBotAI bob = _w.AddBot("Bob", new Vector3(0f, 0f, 18f), false);
            LethalBotAI dave = _w.AddBot("Dave", new Vector3(80f, 0f, 3f), true, walkie: true);
            LethalBotAI zed = _w.AddBot("Zed", new Vector3(0f, 0f, 60f), false);
            alice.State = new MissionControlState(alice.State);
            // Alice at the terminal ignores the group order; Dave, inside at x 80, hears it over
            // the walkie, and Zed at z 60 without one does not.
            _w.Chat("all wait");
            Assert.IsType<MissionControlState>(alice.State);
            Assert.IsType<HoldPositionState>(bob.State);
            Assert.IsType<HoldPositionState>(dave.State);
            Assert.IsType<ReturnToShipState>(zed.State);

            // With your walkie no longer in use, Dave is beyond reach and his follow order does
            // nothing.
            _w.YourWalkie.isBeingUsed = false;
            _w.Chat("dave follow");
            Assert.Null(dave.targetPlayer);

            // cRequireRange off lets Zed, out of reach above, take the order; the finally restores
            // the range rule for other tests.
            Plugin.Instance.cRequireRange.Value = false;
            try { _w.Chat("zed follow"); }
            finally { Plugin.Instance.cRequireRange.Value = true; }
            Assert.Same(_w.You, zed.targetPlayer);
        }

        [Fact]
        public void Notices_NoBots_NamedBotTooFarOrManning_NobodyCloseEnough()
        {
            // Six orders yield four notices in this order: the spoken report after the first chat
            // adds none of its own, and each later chat gives exactly one.
            _w.Chat("report");
            FrameLoop.Run(0.5f);
            _w.Say("report");
            LethalBotAI zed = _w.AddBot("Zed", new Vector3(0f, 0f, 60f), false);
            _w.Chat("zed report");
            _w.Chat("report");
            // Zed is moved to z 10 so distance no longer blocks him and the terminal is what does.
            zed.transform.position = new Vector3(0f, 0f, 10f);
            zed.State = new MissionControlState(zed.State);
            _w.Chat("zed wait");
            Assert.Equal(new[]
            {
                "Bot Command: You don't have any bots out.",
                "Bot Command: Zed is too far away to hear you.",
                "Bot Command: No bots are close enough to hear you.",
                "Bot Command: Zed can't take orders while manning the terminal.",
            }, HUDManager.Instance.Tips);
        }

        [Fact]
        public void NotACommand_AnyOtherWordOrAnEmptyLineRunsNothing()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // "wait for me" starts with a command word yet must run nothing, unlike "wait here" in
            // the theory above.
            _w.Chat("wait for me");
            _w.Chat("");
            Assert.IsType<ReturnToShipState>(alice.State);
            Assert.Equal(0, CommandsRun());
        }

        [Fact]
        public void Voice_RunsLikeChat_OnceOverBothRoutes_AndNotForAnotherPlayersMessage()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _w.Say("alice wait");
            // The same order said and typed runs once: the count of "[cmd]" lines stays at 1.
            _w.Chat("alice wait");
            Assert.IsType<HoldPositionState>(alice.State);
            Assert.Equal(1, CommandsRun());

            FrameLoop.Run(0.5f);
            // Both routes carry sender 1, which the test treats as another player; Alice's target
            // stays null and no new "[cmd]" line appears.
            HUDManager.Instance.AddPlayerChatMessageClientRpc("alice follow", 1);
            _w.Manager.TransmitVoiceChatToAllClientsClientRpc("alice follow", 1);
            Assert.Null(alice.targetPlayer);
            Assert.Equal(1, CommandsRun());
        }

        [Fact]
        public void Settings_EnabledOff_ASwitchedOffCommand_AndDiagnosticLogging()
        {
            LethalBotAI alice = _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            // cLoadout is left off here, so the loadout order leaves Alice as she was.
            _w.Chat("loadout");
            Assert.IsType<ReturnToShipState>(alice.State);

            // With the plugin switched off no command runs at all: no "[cmd]" line and no state
            // change.
            Plugin.Instance.cEnabled.Value = false;
            try { _w.Chat("wait"); }
            finally { Plugin.Instance.cEnabled.Value = true; }
            Assert.IsType<ReturnToShipState>(alice.State);
            Assert.Equal(0, CommandsRun());

            // The log is cleared first so the "[diag]" check sees only what this follow order
            // writes, while the order itself still works with diagnostics off.
            Harness.Log.GetStringBuilder().Clear();
            Plugin.Instance.cDiag.Value = false;
            try { _w.Chat("follow"); }
            finally { Plugin.Instance.cDiag.Value = true; }
            Assert.Same(_w.You, alice.targetPlayer);
            Assert.DoesNotContain("[diag]", Harness.Log.ToString());
        }
    }
}
