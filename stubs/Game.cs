// Stand-in for the game itself (the global namespace and GameNetcodeStuff): players, items,
// walkie-talkies, the HUD, the round and the dropship, with just the state the plugin reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public bool isInsideFactory;
        public bool isPlayerDead;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isBeingUsed;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public bool isInShipRoom;
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();
    public AudioClip[] startTransmissionSFX;
    public AudioSource thisAudio = new AudioSource();
    public bool clientIsHoldingAndSpeakingIntoThis;
    public bool isHoldingButton;

    private void Start() { allWalkieTalkies.Add(this); }

    // Each walkie that is transmitting (in use, button held, spoken into) sends the clip to every
    // other walkie in use, which plays it on its speaker.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        foreach (WalkieTalkie sender in allWalkieTalkies.ToArray())
        {
            if (!sender.isBeingUsed || !sender.isHoldingButton || !sender.clientIsHoldingAndSpeakingIntoThis) { continue; }
            foreach (WalkieTalkie receiver in allWalkieTalkies)
            {
                if (receiver != sender && receiver.isBeingUsed) { receiver.thisAudio.PlayOneShot(clip, vol); }
            }
        }
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public List<string> ChatMessageHistory = new List<string>();
    public List<string> Tips = new List<string>();

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPlayerChatMessageClientRpc(string chatMessage, int playerId)
    {
        if (DeliverToSelf(() => AddPlayerChatMessageClientRpc(chatMessage, playerId))) { return; }
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        string sender = players != null && playerId >= 0 && playerId < players.Length ? players[playerId].playerUsername : "?";
        ChatMessageHistory.Add(sender + ": " + chatMessage);
    }

    /// <summary>
    /// Each call only records the header and body and ignores isWarning, useSave and prefsKey,
    /// whereas the game shows the tip on screen and, with useSave set, skips a tip already saved as
    /// seen under prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        Tips.Add(headerText + ": " + bodyText);
    }
}

public class SelectableLevel
{
    public int levelID;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public PlayerControllerB localPlayerController;
    public Transform middleOfShipNode;
    public Transform[] playerSpawnPositions;
    public Transform elevatorTransform;
    public SelectableLevel currentLevel = new SelectableLevel();
    public bool shipIsLeaving;

    private void Awake() { Instance = this; }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int quotaFulfilled;
    public int profitQuota;

    private void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes;
    public GameObject[] outsideAINodes;

    private void Awake() { Instance = this; }
}

public class ItemDropship : NetworkBehaviour
{
    public bool shipLanded;
}

public class EnemyAI : NetworkBehaviour
{
    public PlayerControllerB targetPlayer;
    public bool isEnemyDead;
    public bool isOutside;
    public NavMeshAgent agent;
    public AudioSource creatureVoice;
}
