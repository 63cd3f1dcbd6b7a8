// Stand-in for the bots mod (LethalBots.*): the bot AI and its states, its managers, its voice and
// its chat-command registry, with the behaviour the plugin relies on.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using LethalBots.AI.AIStates;
using LethalBots.Enums;
using LethalBots.Managers;
using LethalBots.Utils.Helpers;
using Unity.Netcode;
using UnityEngine;

namespace LethalBots.Enums
{
    public enum EnumVoicesState
    {
        NONE = 0,
        FOLLOWING_YOU,
        WAITING_FOR_PLAYER
    }
}

namespace LethalBots.Utils.Helpers
{
    public class PlayVoiceParameters
    {
        public EnumVoicesState VoiceState;
        public bool CanTalkIfOtherLethalBotTalk;
        public bool WaitForCooldown;
        public bool CutCurrentVoiceStateToTalk;
        public bool CanRepeatVoiceState;
        public bool ShouldSync;
        public bool IsLethalBotInside;
        public bool AllowSwearing;
    }
}

namespace LethalBots.AI
{
    public class NpcController
    {
        public PlayerControllerB Npc;
    }

    public class LethalBotIdentity
    {
        public string Name;
        public LethalBotVoice Voice;
    }

    // A bot's voice: the line for a voice state is the clip "<VoiceFolder>/<state>.ogg".
    public class LethalBotVoice
    {
        public string VoiceFolder;
        public AudioSource CurrentAudioSource;

        public void TryPlayVoiceAudio(PlayVoiceParameters parameters)
        {
            string path = VoiceFolder + "/" + parameters.VoiceState.ToString().ToLowerInvariant() + ".ogg";
            if (parameters.ShouldSync) { AudioManager.Instance.SyncPlayAudio(path, CurrentAudioSource); }
            else { AudioManager.Instance.PlayAudio(path, CurrentAudioSource); }
        }
    }

    public class LethalBotAI : EnemyAI
    {
        private AIState _state;
        public NpcController NpcController = new NpcController();
        public LethalBotIdentity LethalBotIdentity = new LethalBotIdentity();
        public bool usingTerminal;
        public bool inSpecialAnimation;

        // A bot leaving the terminal state gives up manning the ship.
        public AIState State
        {
            get { return _state; }
            set
            {
                LethalBotManager mgr = LethalBotManager.Instance;
                if (_state is MissionControlState && !(value is MissionControlState) && mgr != null && mgr.MissionControlPlayer == NpcController.Npc)
                {
                    mgr.MissionControlPlayer = null;
                }
                _state = value;
            }
        }

        public void SendChatMessage(string message, bool teamOnly)
        {
            if (HUDManager.Instance != null) { HUDManager.Instance.ChatMessageHistory.Add(LethalBotIdentity.Name + ": " + message); }
        }

        // Moves the bot's body (and the AI with it) and sets its side of the entrance.
        public void SyncTeleportLethalBot(Vector3 pos, bool setOutside, object targetEntrance = null, bool isUsingEntrance = false, float delay = 0f, bool allowSwimming = false, bool skipFallDamage = false)
        {
            transform.position = pos;
            isOutside = setOutside;
            if (NpcController.Npc != null)
            {
                NpcController.Npc.transform.position = pos;
                NpcController.Npc.isInsideFactory = !setOutside;
            }
        }

        public bool IsUsingTerminal() { return usingTerminal; }

        public bool IsInSpecialAnimation() { return inSpecialAnimation; }

        public void LeaveTerminalRpc(bool leaveControl, bool playAnimation)
        {
            usingTerminal = false;
            inSpecialAnimation = false;
        }

        public void SyncAssignTargetAndSetMovingTo(PlayerControllerB newTarget) { targetPlayer = newTarget; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckAndBringCloserTeleportLethalBot()
        {
            if (targetPlayer != null) { SyncTeleportLethalBot(targetPlayer.transform.position, !targetPlayer.isInsideFactory); }
        }
    }
}

namespace LethalBots.AI.AIStates
{
    // Each state keeps the state it replaced.
    public abstract class AIState
    {
        public LethalBots.AI.LethalBotAI ai;
        public AIState previousState;

        protected AIState(AIState oldState)
        {
            previousState = oldState;
            if (oldState != null) { ai = oldState.ai; }
        }

        // The bots mod's own stuck handling: teleport to the closest AI node on the bot's side.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBotStuck()
        {
            RoundManager rm = RoundManager.Instance;
            GameObject[] nodes = rm == null ? null : (ai.isOutside ? rm.outsideAINodes : rm.insideAINodes);
            if (nodes == null) { return; }
            GameObject closest = null;
            foreach (GameObject n in nodes)
            {
                if (closest == null || (n.transform.position - ai.transform.position).sqrMagnitude < (closest.transform.position - ai.transform.position).sqrMagnitude) { closest = n; }
            }
            if (closest != null) { ai.SyncTeleportLethalBot(closest.transform.position, ai.isOutside); }
        }
    }

    public class TransferLootState : AIState
    {
        public TransferLootState(AIState oldState) : base(oldState) { }
    }

    public class GrabLoadoutState : AIState
    {
        public GrabLoadoutState(AIState oldState) : base(oldState) { }
    }

    public class SearchingForScrapState : AIState
    {
        public SearchingForScrapState(AIState oldState, object targetEntrance = null) : base(oldState) { }
    }

    public class MissionControlState : AIState
    {
        public MissionControlState(AIState oldState) : base(oldState) { }
    }

    public class HoldPositionState : AIState
    {
        public Vector3 HoldPosition;

        public HoldPositionState(AIState oldState, Vector3 holdPosition) : base(oldState) { HoldPosition = holdPosition; }
    }

    public class ReturnToShipState : AIState
    {
        public enum EnumReturnToShipType { RETURN_TO_SHIP, STAY_AT_ENTRANCE_UNTIL_PLAYER_IS_NEAREST_ENTRANCE }

        public EnumReturnToShipType ReturnType;

        public ReturnToShipState(AIState oldState, EnumReturnToShipType returnType, object targetEntrance) : base(oldState) { ReturnType = returnType; }
    }

    public class CollectPurchasedItemsState : AIState
    {
        // Whether bots may take the delivered items; off unless an order sets it.
        private static bool CollectDeliveredItems { get; set; }

        public CollectPurchasedItemsState(AIState oldState) : base(oldState) { }
    }
}

namespace LethalBots.Managers
{
    public class ChatCommand
    {
        public readonly string[] Keywords;
        public readonly Func<AIState, LethalBots.AI.LethalBotAI, PlayerControllerB, string, bool, bool> Callback;

        public ChatCommand(string[] keywords, Func<AIState, LethalBots.AI.LethalBotAI, PlayerControllerB, string, bool, bool> callback)
        {
            Keywords = keywords;
            Callback = callback;
        }
    }

    public static class ChatCommandsManager
    {
        private static readonly List<ChatCommand> _commands = new List<ChatCommand>();

        public static void RegisterGlobalCommand(ChatCommand command) { _commands.Add(command); }

        public static List<string> GetAllRegisteredChatCommandKeywords()
        {
            List<string> words = new List<string>();
            foreach (ChatCommand c in _commands) { words.AddRange(c.Keywords); }
            return words;
        }

        // Runs the first registered command whose keyword the message holds.
        public static bool OnPlayerChatMessageReceived(AIState state, string message, PlayerControllerB player, bool isVoice)
        {
            string lower = message.ToLowerInvariant();
            foreach (ChatCommand c in _commands.ToArray())
            {
                foreach (string k in c.Keywords)
                {
                    if (lower.Contains(k)) { return c.Callback(state, state != null ? state.ai : null, player, message, isVoice); }
                }
            }
            return false;
        }
    }

    public class GroupManager : MonoBehaviour
    {
        public static GroupManager Instance;
        private readonly List<List<PlayerControllerB>> _groups = new List<List<PlayerControllerB>>();

        private void Awake() { Instance = this; }

        private List<PlayerControllerB> GroupOf(PlayerControllerB p)
        {
            return _groups.Find(g => g.Contains(p));
        }

        public void CreateOrJoinGroupWithMembersAndSync(PlayerControllerB leader, PlayerControllerB[] members)
        {
            List<PlayerControllerB> group = GroupOf(leader);
            if (group == null) { group = new List<PlayerControllerB> { leader }; _groups.Add(group); }
            foreach (PlayerControllerB m in members)
            {
                if (group.Contains(m)) { continue; }
                RemoveFromCurrentGroupAndSync(m);
                group.Add(m);
            }
        }

        public bool ArePlayersInSameGroup(PlayerControllerB a, PlayerControllerB b)
        {
            List<PlayerControllerB> group = GroupOf(a);
            return group != null && group.Contains(b);
        }

        // A group left with one member is dissolved.
        public void RemoveFromCurrentGroupAndSync(PlayerControllerB p)
        {
            List<PlayerControllerB> group = GroupOf(p);
            if (group == null) { return; }
            group.Remove(p);
            if (group.Count < 2) { _groups.Remove(group); }
        }
    }

    public class AudioManager : NetworkBehaviour
    {
        public static AudioManager Instance;
        public Dictionary<string, AudioClip> DictAudioClipsByPath = new Dictionary<string, AudioClip>();

        private void Awake() { Instance = this; }

        // Plays a loaded clip on the source; a clip that is not loaded yet plays nothing.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudio(string smallPathAudioClip, AudioSource audioSource)
        {
            AudioClip clip;
            if (audioSource != null && DictAudioClipsByPath.TryGetValue(smallPathAudioClip, out clip)) { audioSource.PlayOneShot(clip); }
        }

        // Sent to every client; here it plays through PlayAudio.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncPlayAudio(string path, AudioSource audioSource)
        {
            PlayAudio(path, audioSource);
        }
    }

    public class LethalBotManager : NetworkBehaviour
    {
        public static LethalBotManager Instance;
        public PlayerControllerB MissionControlPlayer;
        public readonly List<PlayerControllerB> LootTransferPlayers = new List<PlayerControllerB>();

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { RegisterVoiceCommands(); }

        // Registers the stock chat commands, once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterVoiceCommands()
        {
            if (ChatCommandsManager.GetAllRegisteredChatCommandKeywords().Contains("start the ship")) { return; }
            ChatCommandsManager.RegisterGlobalCommand(new ChatCommand(new string[] { "start the ship" }, (state, bot, player, message, isVoice) =>
            {
                StartOfRound.Instance.shipIsLeaving = true;
                return true;
            }));
        }

        public LethalBots.AI.LethalBotAI[] GetLethalBotsAIOwnedByLocal() { return FindObjectsOfType<LethalBots.AI.LethalBotAI>(); }

        public static int GetValueOfAllScrapOnShip(LethalBots.AI.LethalBotAI bot, bool useScrapModifier)
        {
            int sum = 0;
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
            {
                if (item.isInShipRoom) { sum += item.scrapValue; }
            }
            return sum;
        }

        public void AddPlayerToLootTransferListAndSync(NetworkBehaviourReference player)
        {
            PlayerControllerB p;
            if (player.TryGet(out p) && !LootTransferPlayers.Contains(p)) { LootTransferPlayers.Add(p); }
        }

        // A ClientRpc carrying a voice-as-text message to every client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransmitVoiceChatToAllClientsClientRpc(string message, int playerId)
        {
            DeliverToSelf(() => TransmitVoiceChatToAllClientsClientRpc(message, playerId));
        }
    }
}
