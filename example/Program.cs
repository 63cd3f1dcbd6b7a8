using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LethalBots.AI;
using LethalBots.Managers;
using UnityEngine;

namespace Example
{
    // The start: does the loader's and the game's part. Each line on standard input is a chat
    // message from you; "/voice <text>" says it instead, "/dropship land|leave" moves the dropship,
    // "/move <x> <y> <z> inside|outside" moves you and "/stuck <bot>" reports that bot stuck. After
    // each line 15 simulated seconds pass, and what appeared is printed.
    public static class Program
    {
        public static void Main()
        {
            // Resolves to a config folder three levels above the build output folder;
            // BaseUnityPlugin reads Paths.ConfigPath in its constructor, so this must be set
            // before World.LoadPlugin.
            Paths.ConfigPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "config"));
            World world = new World();
            World.LoadPlugin();
            List<LethalBotAI> bots = new List<LethalBotAI>
            {
                world.AddBot("Alice", new Vector3(5f, 0f, 3f), false),
                world.AddBot("Bob", new Vector3(0f, 0f, 18f), false),
                world.AddBot("Dave", new Vector3(80f, 0f, 3f), true, walkie: true),
            };
            world.StartBotsMod();
            Show(world, bots);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string verb = words.Length > 0 ? words[0] : "";
                if (verb == "/voice") { world.Say(line.Substring(6).Trim()); }
                else if (verb == "/dropship") { world.Dropship.shipLanded = words.Length > 1 && words[1] == "land"; }
                else if (verb == "/move" && words.Length > 4)
                {
                    world.You.transform.position = new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                    world.You.isInsideFactory = words[4] == "inside";
                }
                else if (verb == "/stuck" && words.Length > 1)
                {
                    LethalBotAI bot = bots.Find(b => b.LethalBotIdentity.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase));
                    // OnBotStuck picks the nearest node on the bot's own side: Dave at (80, 0, 3)
                    // inside is 81 squared units from (80, 0, 12) against 109 from (70, 0, 0), so
                    // he moves to (80, 0, 12).
                    if (bot != null) { bot.State.OnBotStuck(); }
                }
                else { world.Chat(line); }

                // The bots mod asks a following bot to catch up once a second.
                for (int s = 0; s < 15; s++)
                {
                    foreach (LethalBotAI b in bots)
                    {
                        if (b.targetPlayer != null) { b.CheckAndBringCloserTeleportLethalBot(); }
                    }
                    FrameLoop.Run(1f);
                }
                Show(world, bots);
            }
        }

        /// <summary>
        /// Counts of chat lines, tips and walkie clips already printed; they are static so each
        /// Show prints only entries added since the previous call.
        /// </summary>
        private static int _chatSeen, _tipsSeen, _heardSeen;
        /// <summary>
        /// Last seen value of shipIsLeaving, so the take-off line prints once when it turns true,
        /// not after every command.
        /// </summary>
        private static bool _leaving;

        private static void Show(World world, List<LethalBotAI> bots)
        {
            HUDManager hud = HUDManager.Instance;
            for (; _chatSeen < hud.ChatMessageHistory.Count; _chatSeen++) { Console.WriteLine("  chat: " + hud.ChatMessageHistory[_chatSeen]); }
            for (; _tipsSeen < hud.Tips.Count; _tipsSeen++) { Console.WriteLine("  tip: " + hud.Tips[_tipsSeen]); }
            List<AudioClip> heard = world.YourWalkie.thisAudio.played;
            for (; _heardSeen < heard.Count; _heardSeen++) { Console.WriteLine("  your walkie played: " + heard[_heardSeen].name); }
            if (StartOfRound.Instance.shipIsLeaving && !_leaving) { Console.WriteLine("  ship: taking off"); }
            _leaving = StartOfRound.Instance.shipIsLeaving;
            LethalBotManager mgr = world.Manager;
            foreach (LethalBotAI b in bots)
            {
                GameNetcodeStuff.PlayerControllerB body = b.NpcController.Npc;
                Console.WriteLine("  bot " + b.LethalBotIdentity.Name + ": " + b.State.GetType().Name + " at " + body.transform.position
                    + (body.isInsideFactory ? " inside" : " outside")
                    + (b.targetPlayer != null ? ", following " + b.targetPlayer.playerUsername : "")
                    + (GroupManager.Instance.ArePlayersInSameGroup(body, world.You) ? ", in your group" : "")
                    + (mgr.LootTransferPlayers.Contains(body) ? ", on the loot-transfer list" : "")
                    + (mgr.MissionControlPlayer == body ? ", manning the ship" : ""));
            }
        }
    }
}
