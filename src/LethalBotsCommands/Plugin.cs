using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using LethalBots.AI;
using Lanbevik.SharedUnstuck;
using LethalBots.Enums;
using LethalBots.Managers;

namespace LethalBotsCommands
{
    [BepInPlugin("Lanbevik.LethalBotsCommands", "LethalBotsCommands", "2.2.0")]
    [BepInDependency("T-Rizzle.LethalBots", BepInDependency.DependencyFlags.HardDependency)]

    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public static ManualLogSource Log;

        public ConfigEntry<bool> cEnabled;
        public ConfigEntry<bool> cRequireRange;
        public ConfigEntry<float> cRangeMeters;
        public ConfigEntry<bool> cReport;
        public ConfigEntry<bool> cLoadout;
        public ConfigEntry<bool> cTransfer;
        public ConfigEntry<bool> cRegroup;
        public ConfigEntry<bool> cWait;
        public ConfigEntry<bool> cCollect;
        public ConfigEntry<bool> cTakeOff;
        public ConfigEntry<bool> cFollow;
        public ConfigEntry<bool> cLead;
        public ConfigEntry<bool> cWalkieRange;
        public ConfigEntry<bool> cWalkieVoice;
        public ConfigEntry<bool> cNoFollowTeleport;
        public ConfigEntry<float> cFollowPathfindMaxDist;
        public ConfigEntry<bool> cImmersiveFollow;
        public ConfigEntry<float> cEarshot;
        public ConfigEntry<bool> cDiag;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // The shared unstuck helper gets the logger before any patch is applied, so later
            // hooks can log through it.
            SharedUnstuck.Init(Logger);
            cEnabled = Config.Bind("General", "Enabled", true,
                "Master switch for all chat and voice bot commands.");
            cRequireRange = Config.Bind("General", "RequireRange", true,
                "If on, only your bots within RangeMeters respond. If off, your bots respond no matter how far away they are.");
            // BepInEx clamps RangeMeters to 3..200, so a range check never sees zero or a negative
            // value.
            cRangeMeters = Config.Bind("General", "RangeMeters", 25f, new ConfigDescription(
                "How close (metres) one of your bots must be to respond, when RequireRange is on.",
                new AcceptableValueRange<float>(3f, 200f)));
            cReport = Config.Bind("Commands", "Report", true,
                "Enable 'report' (bot says the total scrap value on the ship plus quota progress).");
            cLoadout = Config.Bind("Commands", "Loadout", true,
                "Enable 'loadout' / 'gear' (bot goes and grabs its saved loadout).");
            cTransfer = Config.Bind("Commands", "Transfer", true,
                "Enable 'transfer' (bot hands the loot it is carrying to the ship).");
            cRegroup = Config.Bind("Commands", "Regroup", true,
                "Enable 'regroup' / 'group' (bot teleports to you).");
            cWait = Config.Bind("Commands", "Wait", true,
                "Enable 'wait' / 'hold' / 'stay' (bot holds its position).");
            cCollect = Config.Bind("Commands", "Collect", true,
                "Enable 'collect' (bot goes to grab the delivery from the dropship).");
            cTakeOff = Config.Bind("Commands", "TakeOff", true,
                "Enable 'takeoff' / 'launch' / 'leave' (a bot starts the ship). Also matches 'take off'.");
            cFollow = Config.Bind("Commands", "Follow", true,
                "Enable 'follow' (bot groups up and follows you). Also matches 'follow me'.");
            cLead = Config.Bind("Commands", "LeadWay", true,
                "Enable 'lead the way' / 'leadway' (bot leaves your group and goes off looking for scrap). Also matches 'lead way'.");
            cWalkieRange = Config.Bind("General", "WalkieRange", true,
                "If on, a bot can hear a command from any distance when BOTH you and that bot are holding a walkie-talkie, even past RangeMeters.");
            cWalkieVoice = Config.Bind("General", "WalkieResponse", true,
                "When a command reaches a bot ONLY over the walkie (out of normal range), the bot audibly keys up its radio so you hear the transmission over your own active walkie. Turn this OFF to keep the bot's reply as chat text only (no radio audio). The chat reply is sent either way. Needs WalkieRange on.");
            // EarshotMeters is separate from RangeMeters. It decides only whether a reply plays as
            // a normal voice or over the radio, not whether the bot hears the command.
            cEarshot = Config.Bind("General", "EarshotMeters", 25f, new ConfigDescription(
                "Within this many metres a bot is in genuine earshot, so its command reply plays as a normal voice (no radio echo). Only when a bot is FARTHER than this (or across an entrance from you) does its reply come over the walkie. This stops a bot that walked up to you from echoing its reply over the radio a beat after you already heard it. Independent of RangeMeters.",
                new AcceptableValueRange<float>(3f, 200f)));
            cNoFollowTeleport = Config.Bind("General", "FollowPathfindsInsteadOfTeleporting", true,
                "When on, a following bot paths back to you instead of instantly teleporting to catch up, UP TO FollowPathfindMaxDistance. Past that distance it still teleports, so a bot deep in the facility actually reaches you instead of walking forever. Off = vanilla (always teleport). Affects all following (wheel and chat).");
            // Clamped to 10..500. The cap is compared with the straight-line distance to the
            // target, not with the length of the path.
            cFollowPathfindMaxDist = Config.Bind("General", "FollowPathfindMaxDistance", 60f, new ConfigDescription(
                "How far (metres) a following bot will pathfind to reach you before it gives up and teleport-catches-up instead. Only used when FollowPathfindsInsteadOfTeleporting is on. Lower = teleports sooner; higher = walks from further away (but may never arrive if it can't path).",
                new AcceptableValueRange<float>(10f, 500f)));
            cImmersiveFollow = Config.Bind("General", "ImmersiveFollowAcrossEntrances", true,
                "When you call a bot to follow from the OTHER side of an entrance (you outside, bot inside the facility, or vice versa), the bot walks to the nearest entrance, goes through it, and then paths to you, instead of teleporting straight to you. If it can't make it across in time it falls back to teleporting so it isn't left behind.");
            cDiag = Config.Bind("General", "DiagnosticLogging", true,
                "Log detailed [diag] lines for every command: what matched, each bot's distance, whether it was in range or reached over walkie, and what ran. Turn on to confirm the mod works (especially long-range walkie commands) by reading the log; turn off for a quiet log.");

            Harmony harmony = new Harmony("Lanbevik.LethalBotsCommands");
            // Each patch class goes through PatchOne on its own. A missing target then disables
            // only that hook and the other features stay active.
            PatchOne(harmony, typeof(ManagerStartPatch));
            PatchOne(harmony, typeof(VoiceCommandsPatch));
            PatchOne(harmony, typeof(ChatEntryPatch));
            PatchOne(harmony, typeof(VoiceEntryPatch));
            PatchOne(harmony, typeof(NoFollowTeleportPatch));
            PatchOne(harmony, typeof(BotVoicePatch));
            PatchOne(harmony, typeof(BotVoiceSyncPatch));
            Log.LogInfo("LethalBotsCommands v2.2.0 loaded. Type or say: report, loadout, transfer, regroup. Prefix a bot name for that bot, add 'all' for everyone; no name uses the nearest bot.");
        }

        // Apply one Harmony patch class and log (instead of abort) on failure. Without this, Patch()
        // throws at load if a target gets renamed/removed (e.g. by a LethalBots update), BepInEx logs
        // the exception, and EVERY patch after it is skipped, silently disabling the whole mod. Since
        // each patch here hooks an independent feature, containing the failure keeps the rest working.
        static void PatchOne(Harmony h, Type patchClass)
        {
            // PatchClassProcessor patches just this one class, so a failure is limited to the hook
            // it belongs to.
            try { new PatchClassProcessor(h, patchClass).Patch(); }
            catch (Exception e) { Log.LogError("patch " + patchClass.Name + " failed (this hook disabled, others still active): " + e.Message); }
        }
    }

    // Register our commands once LethalBots has set up its manager, and again when the game
    // (re)registers its own voice commands (a prefix, so our chat commands are added in time).
    [HarmonyPatch(typeof(LethalBotManager), "Start")]
    static class ManagerStartPatch
    {
        /// <summary>
        /// Runs after the manager's Start, so the manager exists when the commands are registered.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix() { Commands.RegisterCommands(); }
    }

    [HarmonyPatch(typeof(LethalBotManager), "RegisterVoiceCommands")]
    static class VoiceCommandsPatch
    {
        /// <summary>
        /// A prefix, so the commands are registered before the original registration body runs.
        /// RegisterCommands can be called both here and from the Start postfix, so it has to
        /// tolerate being called repeatedly.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix() { Commands.RegisterCommands(); }
    }

    // Every chat message (client callback), with the sender's seat id.
    [HarmonyPatch(typeof(HUDManager), "AddPlayerChatMessageClientRpc")]
    static class ChatEntryPatch
    {
        [HarmonyPrefix]
        static void Prefix(HUDManager __instance, out bool __state)
        {
            // The check runs in the prefix and its result is carried to the postfix through
            // __state, so the postfix acts on the state captured before the original method ran.
            __state = Commands.IsClientRpcExec(__instance);
        }

        [HarmonyPostfix]
        static void Postfix(string chatMessage, int playerId, bool __state)
        {
            // Dispatch only happens when the prefix flagged this as the client-side execution of
            // the RPC, so each chat line is handled at most once per client.
            if (!__state) return;
            Commands.Dispatch(chatMessage, Commands.ResolvePlayer(playerId), "chat");
        }
    }

    // Decides whether the game's teleport catch-up for a following bot runs. With the no-teleport
    // setting off it runs exactly like vanilla. With it on, a bot across an entrance from its target
    // is routed through the entrance (immersive follow), and a bot on the same side keeps
    // path-following and only teleports once it is past the pathfind distance cap.
    [HarmonyPatch(typeof(LethalBotAI), "CheckAndBringCloserTeleportLethalBot")]
    static class NoFollowTeleportPatch
    {
        [HarmonyPrefix]
        static bool Prefix(LethalBotAI __instance)
        {
            try
            {
                // The null checks cover a call that arrives before Awake has bound the settings;
                // in that case the vanilla teleport runs unchanged.
                if (Plugin.Instance == null || Plugin.Instance.cNoFollowTeleport == null
                    || !Plugin.Instance.cNoFollowTeleport.Value) return true;
                PlayerControllerB target = __instance.targetPlayer;
                PlayerControllerB npc = Commands.GetNpc(__instance);
                // A missing target or player controller skips the vanilla catch-up entirely rather
                // than letting it run with nulls.
                if (target == null || npc == null) return false;

                bool immersive = Plugin.Instance.cImmersiveFollow != null && Plugin.Instance.cImmersiveFollow.Value;
                // Cross-entrance follow: owner and bot are on opposite sides of an entrance. Route
                // through it first (immersive), then catch up. Non-immersive: just catch up.
                if (immersive && npc.isInsideFactory != target.isInsideFactory)
                {
                    // The route is started here and the original teleport is skipped for this
                    // call.
                    Commands.BeginImmersiveRoute(__instance, target);
                    return false;
                }
                // Classic catch-up: pathfind while within reach, teleport once further than the cap.
                float dist = (__instance.transform.position - target.transform.position).magnitude;
                float maxDist = Plugin.Instance.cFollowPathfindMaxDist.Value;
                // Returning true lets the original teleport run. With a 60 m cap, a bot 75 m away
                // teleports and one 40 m away keeps walking.
                return dist > maxDist; // teleport only past the cap, else walk/run back
            }
            catch { return true; }
        }
    }

    // Bot-voice capture: every line a bot plays through AudioManager.PlayAudio / SyncPlayAudio
    // is passed on to the command handler.
    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.PlayAudio))]
    static class BotVoicePatch
    {
        [HarmonyPostfix]
        static void Postfix(string smallPathAudioClip)
        {
            // Passes on every clip path played through PlayAudio, not only bot lines. Telling them
            // apart is left to OnBotVoicePlayed.
            Commands.OnBotVoicePlayed(smallPathAudioClip);
        }
    }

    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.SyncPlayAudio))]
    static class BotVoiceSyncPatch
    {
        [HarmonyPostfix]
        static void Postfix(string path)
        {
            Commands.OnBotVoicePlayed(path);
        }
    }

    // Every voice-as-text message (client callback), with the sender's seat id.
    [HarmonyPatch(typeof(LethalBotManager), nameof(LethalBotManager.TransmitVoiceChatToAllClientsClientRpc))]
    static class VoiceEntryPatch
    {
        [HarmonyPrefix]
        static void Prefix(LethalBotManager __instance, out bool __state)
        {
            // Same prefix/postfix split as the chat hook: the client-execution flag is captured
            // before the original RPC body runs.
            __state = Commands.IsClientRpcExec(__instance);
        }

        [HarmonyPostfix]
        static void Postfix(string message, int playerId, bool __state)
        {
            // Only the client-side execution dispatches, matching the chat path.
            if (!__state) return;
            Commands.Dispatch(message, Commands.ResolvePlayer(playerId), "voice");
        }
    }

    // A data-driven command: the words it listens for, the setting that turns it on/off, the single-bot action,
    // an optional action that handles the whole group of targets at once, and what the bot says back
    // (Ack text and Voice line).
    sealed class CmdDef
    {
        public string[] Words;
        /// <summary>
        /// The setting that turns this command on or off.
        /// </summary>
        public ConfigEntry<bool> Toggle;
        public Action<LethalBotAI, PlayerControllerB> Effect;
        /// <summary>
        /// When BatchEffect is set it receives the whole target list at once, so a command can act
        /// on the group together instead of bot by bot.
        /// </summary>
        public Action<List<LethalBotAI>, PlayerControllerB> BatchEffect;
        public string Ack;
        public EnumVoicesState Voice;
    }
}
