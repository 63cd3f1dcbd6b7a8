/*
 * Sets up the round's singletons, players, AI nodes, scrap and dropship in the constructor, and
 * leaves adding bots and starting the bots mod to separate calls. AddBot ties a bot AI to a new
 * player body and gives it a voice folder. It registers that folder's clips in the AudioManager
 * the constructor created, and the bot starts in ReturnToShipState. Chat and Say both speak as
 * seat 0. Say goes through Manager, so StartBotsMod must run before it.
 */
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Enums;
using LethalBots.Managers;
using LethalBotsCommands;
using UnityEngine;
using UnityEngine.AI;

namespace Example
{
    // The game's part: a small round built from the stand-ins. You sit in seat 0 outside by the
    // ship with your walkie switched on; a second player sits in seat 1.
    public class World
    {
        public readonly PlayerControllerB You;
        public readonly PlayerControllerB Mate;
        public readonly WalkieTalkie YourWalkie;
        public readonly ItemDropship Dropship;
        public LethalBotManager Manager;

        public World(int levelId = 1)
        {
            HUDManager hud = new GameObject("HUD").AddComponent<HUDManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("GroupManager").AddComponent<GroupManager>();
            TimeOfDay time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            time.quotaFulfilled = 130;
            time.profitQuota = 300;

            StartOfRound round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            round.currentLevel.levelID = levelId;
            round.middleOfShipNode = new Transform { position = Vector3.zero };
            You = Player("You", new Vector3(0f, 0f, 3f), false);
            Mate = Player("Mate", new Vector3(-6f, 0f, 3f), false);
            // Seat order matters: HUDManager.AddPlayerChatMessageClientRpc looks the sender up by
            // index, so id 0 shows as "You: ..." and id 1 as "Mate: ...".
            round.allPlayerScripts = new PlayerControllerB[] { You, Mate };
            round.localPlayerController = You;
            YourWalkie = GiveWalkie(You, true);

            RoundManager rm = new GameObject("RoundManager").AddComponent<RoundManager>();
            // Outside nodes lie within about 42 units of the ship and inside ones at x 70 to 100.
            // For Alice at (5, 0, 3), the nearest outside node is (10, 0, 0), 34 squared units
            // away.
            rm.outsideAINodes = Nodes(new Vector3(10f, 0f, 0f), new Vector3(20f, 0f, 0f), new Vector3(0f, 0f, 25f), new Vector3(-15f, 0f, 5f), new Vector3(30f, 0f, 30f));
            rm.insideAINodes = Nodes(new Vector3(70f, 0f, 0f), new Vector3(80f, 0f, 12f), new Vector3(92f, 0f, 0f), new Vector3(100f, 0f, 20f), new Vector3(85f, 0f, -15f));

            // The three items on the ship total 45 + 80 + 62 = 187, which is what
            // LethalBotManager.GetValueOfAllScrapOnShip sums; the 150 item is off the ship and
            // left out.
            Scrap(45, true);
            Scrap(80, true);
            Scrap(62, true);
            Scrap(150, false);
            Dropship = new GameObject("Dropship").AddComponent<ItemDropship>();
            Dropship.shipLanded = true;
        }

        // What the loader does: it adds the plugin, and its Awake runs.
        public static Plugin LoadPlugin()
        {
            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // The bots mod starting up (its Start registers its voice commands).
        public void StartBotsMod()
        {
            Manager = new GameObject("LethalBotManager").AddComponent<LethalBotManager>();
        }

        public void Chat(string message) { HUDManager.Instance.AddPlayerChatMessageClientRpc(message, 0); }

        /// <summary>
        /// Manager stays null until StartBotsMod runs, so calling this earlier throws.
        /// </summary>
        public void Say(string message) { Manager.TransmitVoiceChatToAllClientsClientRpc(message, 0); }

        public LethalBotAI AddBot(string name, Vector3 position, bool inside, bool walkie = false)
        {
            PlayerControllerB body = Player(name, position, inside);
            LethalBotAI bot = new GameObject(name + "AI").AddComponent<LethalBotAI>();
            // The AI gets the body's Transform, so moving either one moves both, as Program relies
            // on when it prints body positions.
            bot.transform = body.transform;
            bot.isOutside = !inside;
            bot.NpcController.Npc = body;
            bot.agent = bot.gameObject.AddComponent<NavMeshAgent>();
            bot.creatureVoice = bot.gameObject.AddComponent<AudioSource>();
            string folder = "voices/" + name.ToLowerInvariant();
            bot.LethalBotIdentity.Name = name;
            bot.LethalBotIdentity.Voice = new LethalBotVoice { VoiceFolder = folder, CurrentAudioSource = bot.creatureVoice };
            // ai is set by hand because AIState's constructor copies it only from an old state,
            // and here there is none; with no earlier state, the State setter has no mission
            // control to give up.
            bot.State = new ReturnToShipState(null, ReturnToShipState.EnumReturnToShipType.RETURN_TO_SHIP, null) { ai = bot };
            foreach (EnumVoicesState line in new EnumVoicesState[] { EnumVoicesState.FOLLOWING_YOU, EnumVoicesState.WAITING_FOR_PLAYER })
            {
                // Built the same way as LethalBotVoice.TryPlayVoiceAudio builds its path, e.g.
                // voices/alice/following_you.ogg; a state without a clip, such as NONE, plays
                // nothing.
                string path = folder + "/" + line.ToString().ToLowerInvariant() + ".ogg";
                AudioManager.Instance.DictAudioClipsByPath[path] = new AudioClip { name = path };
            }
            // Dave's walkie starts switched off, so TransmitOneShotAudio neither sends from it nor
            // plays on it until isBeingUsed is set.
            if (walkie) { GiveWalkie(body, false); }
            return bot;
        }

        public static WalkieTalkie GiveWalkie(PlayerControllerB holder, bool switchedOn)
        {
            WalkieTalkie walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>();
            walkie.isBeingUsed = switchedOn;
            walkie.playerHeldBy = holder;
            walkie.startTransmissionSFX = new AudioClip[] { new AudioClip { name = "walkie_start" } };
            holder.ItemSlots[0] = walkie;
            return walkie;
        }

        private static PlayerControllerB Player(string name, Vector3 position, bool inside)
        {
            PlayerControllerB p = new GameObject(name).AddComponent<PlayerControllerB>();
            p.playerUsername = name;
            p.transform.position = position;
            p.isInsideFactory = inside;
            return p;
        }

        public static GameObject[] Nodes(params Vector3[] places)
        {
            GameObject[] nodes = new GameObject[places.Length];
            for (int i = 0; i < places.Length; i++)
            {
                nodes[i] = new GameObject("AINode");
                nodes[i].transform.position = places[i];
            }
            return nodes;
        }

        private static void Scrap(int value, bool onShip)
        {
            GrabbableObject item = new GameObject("Scrap").AddComponent<GrabbableObject>();
            item.scrapValue = value;
            item.isInShipRoom = onShip;
        }
    }
}
