/*
 * Checks how a bot reached only over the walkie answers on the player's radio. Each test starts a
 * fresh round with Alice nearby and Dave 80 m away carrying a walkie, sends chat commands or calls
 * RequestRadioForBot, then advances simulated time with FrameLoop.Run. It then reads which clips
 * played on the player's walkie, on Dave's own voice and in the chat history. Settings changed on
 * the shared Plugin.Instance are restored in finally blocks, because they outlive the round.
 */
using System.Collections.Generic;
using Example;
using LethalBots.AI;
using LethalBots.Managers;
using UnityEngine;
using Xunit;

namespace LethalBotsCommands.Tests
{
    // Jobs 16 and 17: a bot reached only over the walkie answers over the radio.
    public class RadioTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own round from this
        /// initializer.
        /// </summary>
        private readonly World _w = Harness.NewWorld();
        private readonly LethalBotAI _dave;

        public RadioTests()
        {
            _w.AddBot("Alice", new Vector3(5f, 0f, 3f), false);
            _dave = _w.AddBot("Dave", new Vector3(80f, 0f, 3f), true, walkie: true);
        }

        /// <summary>
        /// These are the clips the player's walkie has played, in order, so an exact list match
        /// also proves a clip played only once.
        /// </summary>
        private List<AudioClip> Heard { get { return _w.YourWalkie.thisAudio.played; } }

        /// <summary>
        /// The dictionary indexer throws if the path is missing, so clips are fetched before any
        /// test removes them.
        /// </summary>
        private static AudioClip Line(string path) { return AudioManager.Instance.DictAudioClipsByPath[path]; }

        [Fact]
        public void ReachedOverTheWalkie_ItsVoiceLineIsHeardOnceOnYourWalkie()
        {
            AudioClip line = Line("voices/dave/following_you.ogg");
            _w.Chat("dave follow");
            FrameLoop.Run(15f);
            Assert.Equal(new[] { line }, Heard);
        }

        [Fact]
        public void ReachedOverTheWalkie_WithNoLine_ARandomBotLineGoesOutAfterTheWindow()
        {
            // "transfer" has no voice line of its own. Nothing is heard within 10 s, and one clip
            // is heard by 11 s.
            _w.Chat("dave transfer");
            FrameLoop.Run(10f);
            Assert.Empty(Heard);
            FrameLoop.Run(1f);
            Assert.Single(Heard);
        }

        [Fact]
        public void WalkieResponseOff_OnlyTheChatReply_InEarshot_TheLineIsNotEchoedOverTheRadio()
        {
            Plugin.Instance.cWalkieVoice.Value = false;
            try { _w.Chat("dave follow"); }
            finally { Plugin.Instance.cWalkieVoice.Value = true; }
            FrameLoop.Run(15f);
            Assert.Empty(Heard);
            Assert.Contains("Dave: Right behind you!", HUDManager.Instance.ChatMessageHistory);

            // Puts Dave 33 m from the origin, inside the 40 m earshot set for the next command.
            _dave.transform.position = new Vector3(0f, 0f, 33f);
            float earshot = Plugin.Instance.cEarshot.Value;
            Plugin.Instance.cEarshot.Value = 40f;
            try
            {
                _w.Chat("dave wait");
                FrameLoop.Run(5f);
            }
            finally { Plugin.Instance.cEarshot.Value = earshot; }
            // Dave's own voice has played two clips while the walkie has played none.
            Assert.Equal(2, _dave.creatureVoice.played.Count);
            Assert.Empty(Heard);
        }

        [Fact]
        public void ALineStillLoading_IsSentOnceItArrives_AndTheWalkieIsPutBack()
        {
            // Dave's walkie sits in his first slot. Clearing its holder lets the end of the test
            // show that it was put back unheld.
            WalkieTalkie daves = (WalkieTalkie)_dave.NpcController.Npc.ItemSlots[0];
            daves.playerHeldBy = null;
            AudioClip line = Line("voices/dave/following_you.ogg");
            // With Dave's and Alice's following_you clips both removed, the line is not yet
            // available when the command arrives.
            AudioManager.Instance.DictAudioClipsByPath.Remove("voices/dave/following_you.ogg");
            AudioManager.Instance.DictAudioClipsByPath.Remove("voices/alice/following_you.ogg");
            _w.Chat("dave follow");
            FrameLoop.Run(1f);
            Assert.Empty(Heard);
            // Putting the clip back partway through the run shows that the pending line goes out
            // once it exists.
            AudioManager.Instance.DictAudioClipsByPath["voices/dave/following_you.ogg"] = line;
            FrameLoop.Run(15f);
            Assert.Equal(new[] { line }, Heard);
            Assert.False(daves.isBeingUsed || daves.isHoldingButton || daves.clientIsHoldingAndSpeakingIntoThis);
            Assert.Null(daves.playerHeldBy);
        }

        [Fact]
        public void RequestRadioForBot_OnlyWithYourWalkieOn_TheBotCarryingOne_OutOfEarshot()
        {
            // Bob has no walkie, and Cara has one but is only 10 m away. Dave is tried while the
            // player's walkie is off, so none of the three calls may produce sound.
            LethalBotAI bob = _w.AddBot("Bob", new Vector3(0f, 0f, 40f), false);
            LethalBotAI cara = _w.AddBot("Cara", new Vector3(0f, 0f, 10f), false, walkie: true);
            Commands.RequestRadioForBot(bob);
            Commands.RequestRadioForBot(cara);
            _w.YourWalkie.isBeingUsed = false;
            Commands.RequestRadioForBot(_dave);
            _w.YourWalkie.isBeingUsed = true;
            FrameLoop.Run(15f);
            Assert.Empty(Heard);

            // With the player's walkie on, Dave's line plays at once, before any more frames run.
            Commands.RequestRadioForBot(_dave);
            Assert.Equal(new[] { Line("voices/dave/following_you.ogg") }, Heard);
        }
    }
}
