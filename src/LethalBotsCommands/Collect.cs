using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using UnityEngine;

namespace LethalBotsCommands
{
    // "collect" - grab the freight once the dropship has landed. The static opt-in latch on
    // CollectPurchasedItemsState is set for the duration of the order, every bot is put into that
    // state, and once the dropship has left everyone is put back.
    internal static class Collect
    {
        /// <summary>
        /// Only one collect routine runs at a time; a new order stops the previous one and puts
        /// its bots back before it starts again.
        /// </summary>
        private static Coroutine _co;
        private static FieldInfo _latchField;
        private static bool _latchResolved;
        /// <summary>
        /// This holds each bot's state from before the order, so Restore can put it back. It is
        /// cleared at the start of every collection and after restoring.
        /// </summary>
        private static readonly List<ResumeInfo> _resume = new List<ResumeInfo>();

        private struct ResumeInfo
        {
            public LethalBotAI bot;
            public AIState prev;
            public bool wasManning;
        }

        internal static void Run(List<LethalBotAI> targets, PlayerControllerB player)
        {
            List<LethalBotAI> all = Commands.OwnedBots();
            // All owned bots are used, not just the targets passed in. With no bots or no plugin
            // instance to host the coroutine, nothing starts.
            if (all == null || all.Count == 0 || Plugin.Instance == null) { return; }
            if (_co != null) { Plugin.Instance.StopCoroutine(_co); Restore(); }
            _co = Plugin.Instance.StartCoroutine(Routine(all));
        }

        private static IEnumerator Routine(List<LethalBotAI> all)
        {
            // Wait for the dropship to land (up to a minute).
            float waited = 0f;
            ItemDropship ship = null;
            // The dropship is polled every 0.25 s for up to 60 s, so at most 240 checks. If it has
            // not landed by then, the routine ends without touching the latch or any bot.
            while (waited < 60f)
            {
                ship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (ship != null && ship.shipLanded) { break; }
                ship = null;
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            if (ship == null) { _co = null; yield break; }

            _resume.Clear();
            LethalBotManager mgr = LethalBotManager.Instance;
            // The bot manning the ship is noted here, because the state change below can move that
            // role away from it.
            PlayerControllerB missionControlPlayer = (mgr == null) ? null : mgr.MissionControlPlayer;

            // Let the grab work for the duration of this order only.
            SetLatch(true);

            // The latch is set before any state change, so every CollectPurchasedItemsState is
            // created while grabbing is allowed.
            foreach (LethalBotAI b in all)
            {
                if (b == null || b.State == null) { continue; }
                PlayerControllerB npc = (b.NpcController != null) ? b.NpcController.Npc : null;
                bool isManning = (missionControlPlayer != null && npc == missionControlPlayer);
                _resume.Add(new ResumeInfo { bot = b, prev = b.State, wasManning = isManning });
                b.State = new CollectPurchasedItemsState(b.State);
                // A chat failure must not stop the remaining bots from being switched.
                try { b.SendChatMessage("Grabbing the delivery!", false); } catch { }
            }

            // Poll until the dropship leaves, within a generous cap.
            WaitForSeconds poll = new WaitForSeconds(1f);
            waited = 0f;
            // The wait is capped at 300 one-second polls, so bots are never held in collect mode
            // for more than about five minutes after landing.
            while (waited < 300f)
            {
                ItemDropship ds = UnityEngine.Object.FindObjectOfType<ItemDropship>();
                if (ds == null || !ds.shipLanded) { break; }
                yield return poll;
                waited += 1f;
            }
            // The latch is cleared first. The 1.5 s pause then gives the states a moment to react
            // before the old states are put back.
            SetLatch(false);
            yield return new WaitForSeconds(1.5f);
            Restore();
            _co = null;
        }

        private static void Restore()
        {
            LethalBotManager mgr = LethalBotManager.Instance;
            foreach (ResumeInfo r in _resume)
            {
                LethalBotAI b = r.bot;
                // Entries whose bot was destroyed, or that had no earlier state, are skipped.
                if (b == null || r.prev == null) { continue; }
                try
                {
                    // Restore if the bot is still collecting, or its state is no longer of the previous kind.
                    if (b.State is CollectPurchasedItemsState || b.State == null || b.State.GetType() != r.prev.GetType())
                    {
                        if (r.wasManning)
                        {
                            PlayerControllerB npc = (b.NpcController != null) ? b.NpcController.Npc : null;
                            if (mgr != null && npc != null)
                            {
                                // The manning role goes back to this bot before its old state
                                // returns, so the restored state finds it manning again.
                                mgr.MissionControlPlayer = npc;
                            }
                        }
                        b.State = r.prev;
                    }
                    // Still collecting and not manning the ship: send it searching for scrap so it doesn't sit forever.
                    if (!r.wasManning && b.State is CollectPurchasedItemsState)
                    {
                        // The collect state is passed as the previous state, so the search can
                        // fall back to it.
                        b.State = new SearchingForScrapState(b.State);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("collect resume failed: " + ex.Message); }
            }
            _resume.Clear();
        }

        private static void SetLatch(bool v)
        {
            // The reflection lookup runs once per session. If it fails, every later call is a
            // quiet no-op apart from the one warning.
            if (!_latchResolved)
            {
                _latchResolved = true;
                try
                {
                    _latchField = typeof(CollectPurchasedItemsState).GetField("<CollectDeliveredItems>k__BackingField",
                        BindingFlags.Static | BindingFlags.NonPublic);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("collect-latch reflect failed: " + ex.Message); }
                if (_latchField == null)
                {
                    Plugin.Log.LogWarning("collect-latch field not found; collect won't work on moons.");
                }
            }
            // null is passed as the target because the field is static.
            try { if (_latchField != null) { _latchField.SetValue(null, v); } }
            catch (Exception ex) { Plugin.Log.LogWarning("collect-latch set failed: " + ex.Message); }
        }
    }
}
