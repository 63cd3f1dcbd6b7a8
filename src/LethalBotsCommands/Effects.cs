using System;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using Unity.Netcode;
using UnityEngine;

namespace LethalBotsCommands
{
    // Stateless command effects, calling stock LethalBots mechanics.
    internal static class Effects
    {
        // "report" - report the scrap value on the ship and quota progress in chat.
        internal static void Report(LethalBotAI bot, PlayerControllerB player)
        {
            // The scrap modifier is applied, so this is the value the ship would report rather
            // than the raw item values.
            int scrap = LethalBotManager.GetValueOfAllScrapOnShip(bot, useScrapModifier: true);
            TimeOfDay t = TimeOfDay.Instance;
            // TimeOfDay can be missing, for example outside a round; the message then drops the
            // quota part instead of failing.
            string s = t != null
                ? ("Ship scrap: $" + scrap + ". Quota: $" + t.quotaFulfilled + "/$" + t.profitQuota + ".")
                : ("Ship scrap: $" + scrap + ".");
            bot.SendChatMessage(s, false);
        }

        // "regroup": teleport the bot to the player, inside or outside according to where the player is.
        internal static void Regroup(LethalBotAI bot, PlayerControllerB player)
        {
            // The inside/outside flag comes from the player, so the bot lands on the same side of
            // the facility as the player it joins.
            bot.SyncTeleportLethalBot(player.transform.position, !player.isInsideFactory, null, false, 0f, false, false);
        }

        // Queue the bot for loot transfer, sync it, then hand off.
        internal static void Transfer(LethalBotAI bot, PlayerControllerB player)
        {
            LethalBotManager mgr = LethalBotManager.Instance;
            // NpcController or its Npc may be absent; the transfer list needs the player object,
            // so registration is skipped when neither exists.
            PlayerControllerB npc = (bot.NpcController != null) ? bot.NpcController.Npc : null;
            if (mgr != null && npc != null)
            {
                // Registration happens before the state change, so the synced list already holds
                // the bot when TransferLootState starts.
                mgr.AddPlayerToLootTransferListAndSync(new NetworkBehaviourReference(npc));
            }
            // The current state is passed in so the new state can hand control back to it when the
            // order ends.
            bot.State = new TransferLootState(bot.State);
        }

        // "loadout" / "gear" - grab the loadout items.
        internal static void Loadout(LethalBotAI bot, PlayerControllerB player)
        {
            bot.State = new GrabLoadoutState(bot.State);
        }

        // "stay" - hold position where the bot stands.
        internal static void Wait(LethalBotAI bot, PlayerControllerB player)
        {
            // Without an Npc there is no position to hold, so the command does nothing rather than
            // hold at a default point.
            PlayerControllerB npc = (bot.NpcController != null) ? bot.NpcController.Npc : null;
            if (npc != null)
            {
                bot.State = new HoldPositionState(bot.State, npc.transform.position);
            }
        }

        // "take off" - launch, through the stock "start the ship" chat command.
        internal static void TakeOff(LethalBotAI bot, PlayerControllerB player)
        {
            try
            {
                // This reuses the stock chat path with the player as sender, so launch follows the
                // same rules as a typed command. Any failure is only logged and never reaches the
                // caller.
                ChatCommandsManager.OnPlayerChatMessageReceived(bot.State, "start the ship", player, true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("take off failed: " + ex.Message);
            }
        }

        // "follow" - follow the player.
        internal static void Follow(LethalBotAI bot, PlayerControllerB player)
        {
            DoDirectFollow(bot, player);
        }

        // Shared direct-follow core. Leave the terminal if busy, make [player, bot] one group,
        // then set the move target explicitly.
        internal static void DoDirectFollow(LethalBotAI bot, PlayerControllerB player)
        {
            // Npc can be null; the terminal step and the move target below still run, and only the
            // group join is skipped.
            PlayerControllerB npc = (bot.NpcController != null) ? bot.NpcController.Npc : null;
            try
            {
                // leave a terminal before changing behaviour.
                if (bot.IsUsingTerminal() || bot.IsInSpecialAnimation())
                {
                    // This runs before the group and target change, so a bot at the terminal is
                    // released first. A failure here is logged and the follow goes on.
                    bot.LeaveTerminalRpc(leaveControl: true, playAnimation: true);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("follow leave-terminal: " + ex.Message); }

            GroupManager gm = GroupManager.Instance;
            if (gm != null && npc != null)
            {
                // The player is passed as the group anchor and the bot as the only listed member.
                gm.CreateOrJoinGroupWithMembersAndSync(player, new PlayerControllerB[] { npc });
            }
            // The target is set explicitly whether or not the group join ran, so the bot moves
            // even without a GroupManager.
            bot.SyncAssignTargetAndSetMovingTo(player);
        }

        // "lead-way" - leave the player's group if in it, search for scrap, and open a lead diag session.
        internal static void LeadWay(LethalBotAI bot, PlayerControllerB player)
        {
            PlayerControllerB npc = (bot.NpcController != null) ? bot.NpcController.Npc : null;
            GroupManager gm = GroupManager.Instance;
            // The bot only leaves a group it shares with this player; membership of any other
            // group is kept.
            if (gm != null && player != null && npc != null && gm.ArePlayersInSameGroup(npc, player))
            {
                gm.RemoveFromCurrentGroupAndSync(npc);
            }

            bot.State = new SearchingForScrapState(bot.State);
            // The diag session starts after the state is set, so it sees the bot already
            // searching.
            Commands.StartLeadDiag(bot);
        }
    }
}
