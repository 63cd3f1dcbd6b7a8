/*
 * Turns a chat or voice message into bot orders, and carries bot replies over walkie-talkies.
 * Dispatch drops exact repeats that arrive within 0.3 s and passes the rest to HandleMessage.
 * HandleMessage checks the whole message with MatchCommand, picks recipients with ComputeTargets,
 * then runs the command's Effect or BatchEffect and any voice line and chat reply. ComputeTargets
 * refills the shared _walkieReached set, which HandleMessage reads straight afterwards to arm the
 * radio window through RadioAnnounce. While that window is open, OnBotVoicePlayed and two
 * coroutines send the bot's voice line over its walkie. A separate coroutine, guarded by _routing,
 * walks a bot across the facility boundary.
 */
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Enums;
using LethalBots.Managers;
using LethalBots.Utils.Helpers;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace LethalBotsCommands
{
    // ============================================================
    // Shared command logic: one command set, reachable by chat or voice.
    // Both routes funnel into Dispatch, which then chooses recipients:
    //   - A bot's OWN name in the message targets just that bot.
    //   - "all"/"everyone"/"everybody" targets every bot you own.
    //   - Otherwise the nearest reachable bot, optionally requiring it to be within range
    //     (or reachable over the walkie).
    // Coroutines are started on Plugin.Instance.
    // ============================================================
    public static class Commands
    {
        // ---- registration with LethalBots' own command registry. Words another mod already
        //      registered are filtered out, so we never step on their toes.
        private static List<CmdDef> _defs;
        /// <summary>
        /// Set only after the registration loop finishes without throwing. If the pass fails, it
        /// stays false, so a later RegisterCommands call tries again.
        /// </summary>
        private static bool _commandsDone;

        /// <summary>
        /// Builds the command table on first call and returns the cached list afterwards, so
        /// Plugin.Instance must exist by the first call. Only the toggle objects are stored; their
        /// Value is read at each use, so turning a command off later still hides it from FindDef.
        /// </summary>
        private static List<CmdDef> Defs()
        {
            if (_defs != null)
            {
                return _defs;
            }

            // Each definition carries either an Effect, run once per target bot, or a BatchEffect,
            // run once with the whole target list. Ack and Voice are optional. Definitions that
            // don't set Voice keep the CmdDef default, which HandleMessage compares against
            // EnumVoicesState.NONE.
            _defs = new List<CmdDef>
            {
                new CmdDef
                {
                    // No Ack or Voice is set here, so after a report order the only feedback is
                    // whatever Effects.Report does itself.
                    Words = new string[] { "report" },
                    Toggle = Plugin.Instance.cReport,
                    Effect = Effects.Report,
                },
                new CmdDef
                {
                    Words = new string[] { "loadout", "gear", "gearup" },
                    Toggle = Plugin.Instance.cLoadout,
                    Effect = Effects.Loadout,
                    Ack = "On it, grabbing my loadout.",
                },
                new CmdDef
                {
                    Words = new string[] { "transfer", "handover" },
                    Toggle = Plugin.Instance.cTransfer,
                    Effect = Effects.Transfer,
                    Ack = "Bringing the loot to the ship.",
                },
                new CmdDef
                {
                    Words = new string[] { "regroup", "group" },
                    Toggle = Plugin.Instance.cRegroup,
                    Effect = Effects.Regroup,
                    Ack = "Regrouping on you.",
                    Voice = EnumVoicesState.FOLLOWING_YOU,
                },
                new CmdDef
                {
                    Words = new string[] { "wait", "hold", "stay" },
                    Toggle = Plugin.Instance.cWait,
                    Effect = Effects.Wait,
                    Ack = "Holding position.",
                    Voice = EnumVoicesState.WAITING_FOR_PLAYER,
                },
                new CmdDef
                {
                    Words = new string[] { "collect" },
                    Toggle = Plugin.Instance.cCollect,
                    BatchEffect = Collect.Run,
                },
                new CmdDef
                {
                    Words = new string[] { "takeoff", "launch", "leave" },
                    Toggle = Plugin.Instance.cTakeOff,
                    Effect = Effects.TakeOff,
                },
                new CmdDef
                {
                    Words = new string[] { "follow" },
                    Toggle = Plugin.Instance.cFollow,
                    Effect = Effects.Follow,
                    Ack = "Right behind you!",
                    Voice = EnumVoicesState.FOLLOWING_YOU,
                },
                new CmdDef
                {
                    Words = new string[] { "leadway", "lead" },
                    Toggle = Plugin.Instance.cLead,
                    Effect = Effects.LeadWay,
                    Ack = "Going for scrap!",
                },
            };

            return _defs;
        }

        // Registers our keywords with LethalBots' ChatCommandsManager. Idempotent.
        internal static void RegisterCommands()
        {
            // A second call after a successful pass returns at once. Commands enabled only later
            // are therefore never registered during this session.
            if (_commandsDone)
            {
                return;
            }

            try
            {
                // Starts empty, so if reading the existing keywords throws below, no word is
                // filtered out and every enabled word is registered.
                HashSet<string> taken = new HashSet<string>();
                try
                {
                    // Keywords compare by exact, case-sensitive string equality under the default
                    // HashSet comparer.
                    taken = new HashSet<string>(ChatCommandsManager.GetAllRegisteredChatCommandKeywords());
                }
                catch
                {
                }

                int registered = 0;
                foreach (CmdDef def in Defs())
                {
                    // A disabled command registers none of its words.
                    if (def.Toggle != null && !def.Toggle.Value)
                    {
                        continue;
                    }

                    List<string> free = new List<string>();
                    foreach (string w in def.Words)
                    {
                        if (!taken.Contains(w))
                        {
                            free.Add(w);
                        }
                    }

                    // Registration is skipped only when every word of a command is already taken.
                    // The command's words are still recognised by MatchCommand whenever Dispatch
                    // is called directly.
                    if (free.Count == 0)
                    {
                        continue;
                    }

                    // The predicate ignores every argument except the message. It accepts only
                    // when MatchCommand finds that the whole message is one of our commands, so a
                    // keyword buried in ordinary chat does not fire it.
                    ChatCommand cc = new ChatCommand(free.ToArray(), (state, bot, player, msg, longDistance)
                        => MatchCommand(msg) != null);
                    ChatCommandsManager.RegisterGlobalCommand(cc);
                    // Counts keywords, not commands. For example, "loadout" with all three words
                    // free adds 3.
                    registered += free.Count;
                }

                _commandsDone = true;
                Plugin.Log.LogInfo("LethalBotsCommands: registered " + registered + " command keyword(s) with LethalBots.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("command registration failed: " + ex);
            }
        }

        /// <summary>
        /// Diagnostic log that writes only when cDiag is on. Any exception is swallowed, so logging
        /// can never break the command path that calls it.
        /// </summary>
        internal static void Dlog(string text)
        {
            try
            {
                if (Plugin.Instance != null && Plugin.Instance.cDiag != null && Plugin.Instance.cDiag.Value)
                {
                    Plugin.Log.LogInfo("[diag] " + text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts only when diagnostics are on and a bot is given. It samples the bot's movement
        /// and path state once a second for six seconds after a lead order.
        /// </summary>
        internal static void StartLeadDiag(LethalBotAI bot)
        {
            try
            {
                if (Plugin.Instance == null || Plugin.Instance.cDiag == null || !Plugin.Instance.cDiag.Value)
                {
                    return;
                }

                if (bot == null)
                {
                    return;
                }

                Plugin.Instance.StartCoroutine(LeadDiagRoutine(bot, SafeName(bot)));
            }
            catch
            {
            }
        }

        private static System.Collections.IEnumerator LeadDiagRoutine(LethalBotAI bot, string name)
        {
            // Captured once, before the first wait, so each sample reports total displacement
            // since the order rather than movement in the last second.
            Vector3 start = Vector3.zero;
            PlayerControllerB npc = GetNpc(bot);
            if (npc != null)
            {
                start = npc.transform.position;
            }

            // Six samples at +1 s through +6 s. The routine then ends by itself.
            for (int i = 1; i <= 6; i++)
            {
                yield return new WaitForSeconds(1.0f);
                LogLeadSample(bot, name, start, i);
            }
        }

        private static void LogLeadSample(LethalBotAI bot, string name, Vector3 start, int sec)
        {
            try
            {
                if (bot == null)
                {
                    return;
                }

                // The runtime type name of the current AI state shows which state the order
                // actually left the bot in.
                string stateName = bot.State != null ? bot.State.GetType().Name : "null";
                NavMeshAgent agent = bot.agent;
                PlayerControllerB np = GetNpc(bot);
                // -1 marks a missing player body, so it can't be confused with a bot that
                // genuinely moved 0 m.
                float moved = np != null ? (np.transform.position - start).magnitude : -1f;

                string agentDesc;
                if (agent != null)
                {
                    // remainingDistance can be infinite when the agent has no usable estimate, so
                    // it is printed as "inf" instead of a formatted number.
                    string remain = float.IsInfinity(agent.remainingDistance) ? "inf" : agent.remainingDistance.ToString("0.0");
                    agentDesc = "speed=" + agent.velocity.magnitude.ToString("0.00") +
                                " hasPath=" + agent.hasPath +
                                " pending=" + agent.pathPending +
                                " remain=" + remain +
                                " status=" + agent.pathStatus +
                                " enabled=" + agent.enabled +
                                " onNavMesh=" + agent.isOnNavMesh;
                }
                else
                {
                    // Without a NavMeshAgent there is no path data to report.
                    agentDesc = "no agent";
                }

                Dlog("lead check +" + sec + "s: " + name + " state=" + stateName + " movedSinceCmd=" + moved.ToString("0.0") + "m " + agentDesc);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("lead diag failed: " + ex.Message);
            }
        }

        // ============================================================
        // A bot on the other side of the facility entrance is routed
        // through the nearest entrance by its own path finding; once it
        // is on our side it follows us directly. If it can't cross in
        // time it is teleported to us.
        // ============================================================
        internal static void BeginImmersiveRoute(LethalBotAI bot, PlayerControllerB player)
        {
            try
            {
                // Bails out quietly if the plugin, bot or player is gone. Nothing is added to
                // _routing in that case.
                if (Plugin.Instance == null || bot == null || player == null)
                {
                    return;
                }

                // _routing is keyed by Unity instance id. A second request for a bot that is
                // already being routed is ignored, so two coroutines never fight over the same
                // bot's state.
                int id = bot.GetInstanceID();
                if (_routing.Contains(id))
                {
                    return;
                }

                _routing.Add(id);
                // The coroutine removes the id at each of its yield-break points and after its
                // final follow call, which lets the bot be routed again.
                Plugin.Instance.StartCoroutine(CrossBoundaryFollowRoutine(bot, player));
            }
            catch
            {
            }
        }

        private static System.Collections.IEnumerator CrossBoundaryFollowRoutine(LethalBotAI bot, PlayerControllerB player)
        {
            // The id is read up front so the same key can be removed later, even after the bot
            // compares equal to null. 0 is used only when no bot was passed.
            int botId = bot != null ? bot.GetInstanceID() : 0;
            PlayerControllerB npc = GetNpc(bot);
            if (npc == null || player == null)
            {
                _routing.Remove(botId);
                yield break;
            }

            // Read once. It decides which state drives the crossing; the loop below watches the
            // live value instead.
            bool botInside = npc.isInsideFactory;
            Dlog(SafeName(bot) + ": cross-boundary follow — bot " + (botInside ? "inside" : "outside") +
                 ", you " + (player.isInsideFactory ? "inside" : "outside") +
                 "; routing through the nearest entrance.");

            try
            {
                GroupManager gm = GroupManager.Instance;
                // Takes the bot out of the player's group, and syncs that, before its state is
                // replaced. This happens only when both are in the same group.
                if (gm != null && gm.ArePlayersInSameGroup(npc, player))
                {
                    gm.RemoveFromCurrentGroupAndSync(npc);
                }
            }
            catch
            {
            }

            try
            {
                if (botInside)
                {
                    // An inside bot gets a return-to-ship state of the stay-at-entrance kind. An
                    // outside bot gets the scrap-searching state. Both constructors take the
                    // previous state as their first argument.
                    bot.State = new ReturnToShipState(bot.State,
                        ReturnToShipState.EnumReturnToShipType.STAY_AT_ENTRANCE_UNTIL_PLAYER_IS_NEAREST_ENTRANCE, null);
                }
                else
                {
                    bot.State = new SearchingForScrapState(bot.State, null);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("cross-boundary route failed: " + ex.Message);
            }

            float elapsed = 0f;
            bool crossed = false;
            // Polls every 0.5 s for up to 90 s, which is at most 180 checks. The bot has crossed
            // once its inside flag equals the player's.
            while (elapsed < 90f)
            {
                yield return new WaitForSeconds(0.5f);
                elapsed += 0.5f;
                // Unity's overloaded null check also catches a destroyed bot. Every early exit
                // releases the routing slot first.
                if (bot == null || bot.isEnemyDead)
                {
                    _routing.Remove(botId);
                    yield break;
                }

                PlayerControllerB currentNpc = GetNpc(bot);
                if (currentNpc == null || player == null)
                {
                    _routing.Remove(botId);
                    yield break;
                }

                // Crossing in either direction counts; only agreement of the two flags matters.
                if (currentNpc.isInsideFactory == player.isInsideFactory)
                {
                    crossed = true;
                    break;
                }
            }

            if (crossed)
            {
                Dlog(SafeName(bot) + ": crossed the entrance, now following you directly.");
                // On success the bot switches to following the player directly.
                Effects.DoDirectFollow(bot, player);
            }
            else
            {
                // After 90 s without crossing, the bot is teleported to the player's position. The
                // direct follow below runs even if the teleport throws, because that failure is
                // swallowed.
                Dlog(SafeName(bot) + ": couldn't cross in time, teleporting so it isn't left behind.");
                try
                {
                    bot.SyncTeleportLethalBot(player.transform.position, !player.isInsideFactory, null, false, 0f, false, false);
                }
                catch
                {
                }
                Effects.DoDirectFollow(bot, player);
            }

            // Releases the slot so a later cross-boundary order can route this bot again.
            _routing.Remove(botId);
        }

        // ============================================================
        // Entry: a command arrived via chat or voice.
        // 'message' is the raw text (any capitalization), 'player' is who sent it.
        // Returns true if it was one of OUR commands (so the caller can swallow it).
        // ============================================================
        private static string _lastCmdMsg = null;
        /// <summary>
        /// Starts far in the past so the first message is never treated as a repeat.
        /// </summary>
        private static float _lastCmdTime = -999f;
        /// <summary>
        /// The cached result of the last handled message. A repeat returns it, so the caller
        /// swallows or passes on the repeat exactly as it did the original.
        /// </summary>
        private static bool _lastCmdResult = false;

        internal static bool Dispatch(string message, PlayerControllerB player, string source)
        {
            try
            {
                // Dedup: the same message may arrive over more than one channel at once.
                // Treat a repeat of the exact same message inside a short window as the same command, same result.
                if (_lastCmdMsg == message && Time.time - _lastCmdTime < 0.3f)
                {
                    return _lastCmdResult;
                }
                // Recorded before handling begins, so the window is measured from when the first
                // copy arrived, not from when it finished.
                _lastCmdMsg = message;
                _lastCmdTime = Time.time;

                Dlog("received '" + message + "' via " + source + " from " + (player != null ? player.playerUsername : "unknown"));
                _lastCmdResult = HandleMessage(message, player);
                return _lastCmdResult;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Dispatch error: " + ex);
                return false;
            }
        }

        // ============================================================
        // True while the patched RPC is executing in its client-receive stage
        // ('__rpc_exec_stage' == 1). Defaults to true if the stage can't be read.
        // ============================================================
        private static FieldInfo _rpcStageField;
        private static bool _rpcStageResolved;

        /// <summary>
        /// The reflection lookup runs once. The resolved flag is set before the lookup, so a failed
        /// lookup is not retried on every RPC.
        /// </summary>
        internal static bool IsClientRpcExec(NetworkBehaviour nb)
        {
            try
            {
                if (!_rpcStageResolved)
                {
                    _rpcStageResolved = true;
                    // AccessTools.Field returns null when the field does not exist. The null check
                    // below then makes the method return true.
                    _rpcStageField = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
                }
                if (_rpcStageField == null || nb == null)
                {
                    // Unknown stage, or no behaviour, counts as client execution, so callers go
                    // ahead rather than dropping the RPC.
                    return true;
                }

                // Convert.ToInt32 accepts the field whether it is stored as an int or as an enum.
                int stage = System.Convert.ToInt32(_rpcStageField.GetValue(nb));
                return stage == 1;
            }
            catch
            {
                return true;
            }
        }

        internal static PlayerControllerB ResolvePlayer(int id)
        {
            StartOfRound round = StartOfRound.Instance;
            // Any id outside the allPlayerScripts range, including negatives, returns null. An
            // in-range slot is returned as it is.
            if (round == null || round.allPlayerScripts == null || id < 0 || id >= round.allPlayerScripts.Length)
            {
                return null;
            }
            return round.allPlayerScripts[id];
        }

        /// <summary>
        /// Returns true when the message was one of our commands and should be swallowed, even when
        /// no bot could act on it. It returns false only when the mod is off, the text doesn't
        /// match, the sender is unknown, or something throws.
        /// </summary>
        internal static bool HandleMessage(string message, PlayerControllerB sender)
        {
            try
            {
                // cEnabled is read without a null check, unlike the diagnostic toggle. An
                // exception here lands in the catch below and returns false.
                if (Plugin.Instance == null || !Plugin.Instance.cEnabled.Value)
                {
                    return false;
                }

                CmdDef def = MatchCommand(message);
                if (def == null)
                {
                    return false;
                }

                Dlog("matched command '" + def.Words[0] + "' in message '" + message + "'.");
                // A matched command with no sender is passed through as ordinary chat, not
                // swallowed.
                if (sender == null)
                {
                    return false;
                }

                PlayerControllerB localPc = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
                // Each client acts only on commands its own player sent, because OwnedBots lists
                // only bots owned by this client.
                if (sender != localPc)
                {
                    Dlog("sender is not the local player, so this client won't run it (the sender's client will).");
                    return true; // swallow it (don't chat it) but let the right client do the work
                }

                List<LethalBotAI> owned = OwnedBots();
                Dlog("you own " + owned.Count + " active bot(s). Your walkie active: " +
                     (HasActiveWalkie(localPc) ? "YES" : "no") +
                     ". WalkieRange feature: " + (Plugin.Instance.cWalkieRange.Value ? "on" : "off") +
                     ". RequireRange: " + (Plugin.Instance.cRequireRange.Value ? "on (" + Plugin.Instance.cRangeMeters.Value + "m)" : "off") + ".");
                if (owned.Count == 0)
                {
                    // Tells the player why nothing happened. The message is still swallowed.
                    NotifyOnce(message, "You don't have any bots out.");
                    return true;
                }

                // At this point sender is non-null and equal to the local player controller, so
                // commander is the local player.
                PlayerControllerB commander = localPc != null ? localPc : sender;
                // Must run before the walkie loop below, because it clears and refills
                // _walkieReached, which WasReachedOverWalkie reads.
                List<LethalBotAI> targets = ComputeTargets(owned, commander, message);
                int applied = 0;

                // A bot reached only over the walkie gets its reply carried over the radio.
                bool walkieActive = Plugin.Instance.cWalkieVoice.Value && Plugin.Instance.cWalkieRange.Value;
                // Radio replies need both the walkie-voice and walkie-range toggles. Range is
                // needed because only ComputeTargets with range checks marks bots as
                // walkie-reached.
                if (walkieActive)
                {
                    foreach (LethalBotAI bot in targets)
                    {
                        if (WasReachedOverWalkie(bot))
                        {
                            RadioAnnounce(bot);
                            Dlog(SafeName(bot) + " reached over walkie — its reply will carry over the radio.");
                            // RadioAnnounce keeps just one armed bot, so only the first
                            // walkie-reached target is armed. Arming another would replace it.
                            break;
                        }
                    }
                }

                if (def.BatchEffect != null)
                {
                    // With no targets, the batch effect is not called and applied stays 0.
                    if (targets.Count > 0)
                    {
                        try
                        {
                            def.BatchEffect(targets, commander);
                            // Every target counts once the batch call returns. If it throws,
                            // applied stays 0, so no voice line or reply follows.
                            applied = targets.Count;
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning("command batch effect error: " + ex.Message);
                        }
                    }
                }
                else
                {
                    foreach (LethalBotAI b in targets)
                    {
                        try
                        {
                            // Each bot's effect is isolated. A failure on one bot still lets the
                            // rest run, and applied counts only successes.
                            def.Effect(b, commander);
                            applied++;
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning("command effect error: " + ex.Message);
                        }
                    }
                }

                // Once at least one effect succeeded, the voice line plays for every target,
                // including any whose own effect threw.
                if (applied > 0 && def.Voice != EnumVoicesState.NONE)
                {
                    foreach (LethalBotAI b in targets)
                    {
                        TriggerCommandVoice(b, def.Voice);
                    }
                }

                // The chat reply follows the same rule as the voice line: all targets reply once
                // applied is above zero.
                if (applied > 0 && !string.IsNullOrEmpty(def.Ack))
                {
                    foreach (LethalBotAI b in targets)
                    {
                        try
                        {
                            if (b != null)
                            {
                                b.SendChatMessage(def.Ack, false);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Plugin.Log.LogWarning("ack message failed: " + ex.Message);
                        }
                    }
                }

                if (applied == 0)
                {
                    Dlog("no bot was reachable for '" + message + "' (see the per-bot lines above).");
                }
                else
                {
                    Dlog("applied '" + def.Words[0] + "' to " + applied + " bot(s).");
                }
                // Logged whatever the diagnostic setting. The method still returns true even when
                // zero bots were reached, so the command text is not echoed to chat.
                Plugin.Log.LogInfo("[cmd] '" + message + "' -> " + applied + " bot(s)");
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("HandleMessage error: " + ex);
                return false;
            }
        }

        // ---------------------------------------------------------
        // Matching
        // ---------------------------------------------------------
        private static string[] Tokenize(string message)
        {
            // Lowercases first so keyword and name checks are case-insensitive. Multi-word phrases
            // are then collapsed into single keyword tokens before splitting. For example, "Bob,
            // take off now!" becomes "bob, takeoff now!", which splits into ["bob", "takeoff",
            // "now"].
            string lower = (message == null ? "" : message).ToLowerInvariant();
            // Replacements are plain substring swaps applied in this order. "lead the way" is
            // replaced before "lead way", and both become "leadway".
            lower = lower.Replace("take off", "takeoff")
                         .Replace("wait here", "wait")
                         .Replace("hold position", "hold")
                         .Replace("collect delivery", "collect")
                         .Replace("grab loadout", "loadout")
                         .Replace("lead the way", "leadway")
                         .Replace("lead way", "leadway")
                         .Replace("follow me", "follow");
            // The apostrophe is a separator, so "don't" splits into "don" and "t".
            // RemoveEmptyEntries drops the gaps that runs of separators leave.
            return lower.Split(new char[] { ' ', '\t', ',', '.', '!', '?', '\'', '"', '/', ':', ';' },
                System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// AllKeywords must list every keyword in Defs. IsKeyword relies on it to stop a keyword
        /// from being read as a bot-name fragment even when its command is disabled.
        /// </summary>
        private static readonly string[] AllKeywords = new string[]
        {
            "report", "loadout", "gear", "gearup", "transfer", "handover", "regroup", "group",
            "wait", "hold", "stay", "collect", "takeoff", "launch", "leave", "follow", "leadway", "lead"
        };
        /// <summary>
        /// Words that turn a command into an order for every reachable bot. They are also allowed
        /// tokens in MatchCommand.
        /// </summary>
        private static readonly string[] EveryoneWords = new string[] { "all", "everyone", "everybody" };

        private static CmdDef MatchCommand(string message)
        {
            // Calls OwnedBots on each check, so the names that count as valid tokens are those of
            // the bots this client owns right now.
            string[] tokens = Tokenize(message);
            if (tokens.Length == 0)
            {
                return null;
            }

            // Every token must be a command keyword, an all-word, or part of an owned bot's name.
            // Any other token means the message wasn't a command for us, so we match NOTHING.
            List<LethalBotAI> owned = OwnedBots();
            CmdDef found = null;
            foreach (string t in tokens)
            {
                // When several keywords appear, the last one wins. "wait follow" yields the follow
                // definition.
                CmdDef d = FindDef(t);
                if (d != null)
                {
                    found = d;
                }
                else if (IsAllWord(t))
                {
                    continue;
                }
                else if (t.Length >= 3 && MatchesBotName(owned, t))
                {
                    continue; // a bot's own name token is allowed anywhere
                }
                else
                {
                    // One unexplained token rejects the whole message, so ordinary chat that
                    // happens to contain "follow" is left alone.
                    return null;
                }
            }
            // Null when the message held only all-words or bot names. "alice all" names no command
            // and is not handled.
            return found;
        }

        private static CmdDef FindDef(string token)
        {
            // Disabled definitions are skipped, so a disabled command's word falls through to the
            // all-word and bot-name checks in MatchCommand.
            foreach (CmdDef def in Defs())
            {
                if (def.Toggle != null && !def.Toggle.Value)
                {
                    continue;
                }
                foreach (string w in def.Words)
                {
                    if (w == token)
                    {
                        return def;
                    }
                }
            }
            return null;
        }

        private static bool IsAllWord(string t)
        {
            foreach (string a in EveryoneWords)
            {
                if (a == t)
                {
                    return true;
                }
            }
            return false;
        }

        // True for any command keyword, whether or not its command is enabled.
        private static bool IsKeyword(string t)
        {
            foreach (string w in AllKeywords)
            {
                if (w == t)
                {
                    return true;
                }
            }
            return false;
        }

        // True if the (already-lowered) token matches part of any owned bot's name.
        private static bool MatchesBotName(List<LethalBotAI> owned, string token)
        {
            foreach (LethalBotAI bot in owned)
            {
                string nm = SafeName(bot);
                // A plain substring test on the lowercased name. "ali" matches both "Alice" and
                // "Natalie". Bots with no name are skipped.
                if (!string.IsNullOrEmpty(nm) && nm.ToLowerInvariant().Contains(token))
                {
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------
        // Recipients: a bot's name targets ONE bot (if reachable); "all" targets every reachable owned bot;
        // otherwise the nearest reachable one, optionally filtered by range.
        // ---------------------------------------------------------
        private static List<LethalBotAI> ComputeTargets(List<LethalBotAI> owned, PlayerControllerB player, string message)
        {
            // Cleared first so WasReachedOverWalkie reflects only the command being handled now.
            _walkieReached.Clear();

            string[] tokens = Tokenize(message);
            bool wantsAll = false;
            foreach (string t in tokens)
            {
                if (IsAllWord(t))
                {
                    wantsAll = true;
                    break;
                }
            }

            // player is the commander passed in by HandleMessage and is assumed to be non-null
            // here.
            Vector3 orig = player.transform.position;
            LethalBotAI named = null;
            // Finds the first owned bot, in OwnedBots order, whose name contains a token of 3 or
            // more letters that is neither a keyword nor an all-word. If tokens "ali" and "follow"
            // meet bots Alice and Natalie, whichever comes first in the list is chosen.
            foreach (LethalBotAI bot in owned)
            {
                string nm = SafeName(bot);
                if (string.IsNullOrEmpty(nm))
                {
                    continue;
                }
                string low = nm.ToLowerInvariant();
                foreach (string t in tokens)
                {
                    if (t.Length >= 3 && !IsKeyword(t) && !IsAllWord(t) && low.Contains(t))
                    {
                        named = bot;
                        break;
                    }
                }
                // A named bot takes priority over "all": "all alice follow" targets only Alice.
                if (named != null)
                {
                    break;
                }
            }

            List<LethalBotAI> eligible = new List<LethalBotAI>();
            bool requireRange = Plugin.Instance.cRequireRange.Value;
            // Squared once so the loop can compare squared distances. A 30 m range becomes 900.
            float rangeSq = Plugin.Instance.cRangeMeters.Value * Plugin.Instance.cRangeMeters.Value;
            bool walkieRange = Plugin.Instance.cWalkieRange.Value;
            bool yourWalkieActive = walkieRange && HasActiveWalkie(player);
            foreach (LethalBotAI b in owned)
            {
                // A bot running the Mission Control terminal can't be issued commands.
                if (b.State is MissionControlState)
                {
                    continue;
                }
                // With range checks off, every other owned bot is eligible. Nothing is marked
                // walkie-reached, so no radio reply is armed.
                if (!requireRange)
                {
                    eligible.Add(b);
                    continue;
                }
                PlayerControllerB np = GetNpc(b);
                // With range required, a bot without a player body can't be measured and is left
                // out.
                if (np == null)
                {
                    continue;
                }
                float dist = (np.transform.position - orig).magnitude;
                // Uses the squared distance for the test; dist above is only for the log line.
                bool inChatRange = (np.transform.position - orig).sqrMagnitude <= rangeSq;
                bool botHasWalkie = HasWalkieInSlots(np);
                // With the walkie range feature on: if your walkie is in use and this bot carries
                // one, distance doesn't apply — the radio covers it.
                bool walkieAllows = yourWalkieActive && botHasWalkie;
                // A bot qualifies by range, or by radio when both the commander's walkie is active
                // and the bot carries one.
                if (inChatRange || walkieAllows)
                {
                    eligible.Add(b);
                    // Only bots that qualify by radio alone are marked. One within range replies
                    // with its normal voice.
                    if (!inChatRange && walkieAllows)
                    {
                        _walkieReached.Add(b.GetInstanceID());
                    }
                }
                Dlog(SafeName(b) + ": dist=" + dist.ToString("0.0") + "m inRange=" + (inChatRange ? "yes" : "no") +
                     " botHasWalkie=" + (botHasWalkie ? "yes" : "no") + " yourWalkieActive=" + (yourWalkieActive ? "yes" : "no") +
                     " -> " + (inChatRange ? "reachable (in range)" : (walkieAllows ? "reachable OVER WALKIE" : "NOT reachable")) + ".");
            }

            if (named != null)
            {
                List<LethalBotAI> res = new List<LethalBotAI>();
                // A named bot that isn't eligible yields an empty list rather than a fallback to
                // another bot. The player gets a tip naming the reason instead.
                if (eligible.Contains(named))
                {
                    res.Add(named);
                }
                else
                {
                    // Any reason other than the terminal is reported as distance. This covers a
                    // bot out of range and also a bot whose body was missing.
                    string why = named.State is MissionControlState ? "can't take orders while manning the terminal" : "is too far away to hear you";
                    NotifyOnce(message, SafeName(named) + " " + why + ".");
                }
                return res;
            }

            // Runs only when no bot was named.
            if (eligible.Count == 0)
            {
                NotifyOnce(message, "No bots are close enough to hear you.");
                return new List<LethalBotAI>();
            }

            // "all" returns every eligible bot, in OwnedBots order.
            if (wantsAll)
            {
                return eligible;
            }

            LethalBotAI nearest = null;
            float best = float.MaxValue;
            // Picks the closest eligible bot by squared distance. Because the test is strictly
            // "less than", the first bot seen wins a tie. Bots without a body are skipped, which
            // can only happen when range checks are off.
            foreach (LethalBotAI b in eligible)
            {
                PlayerControllerB np = GetNpc(b);
                if (np == null)
                {
                    continue;
                }
                float d = (np.transform.position - orig).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = b;
                }
            }
            List<LethalBotAI> result = new List<LethalBotAI>();
            if (nearest != null)
            {
                result.Add(nearest);
            }
            // Empty only if no eligible bot had a body.
            return result;
        }

        // ---------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------
        private static readonly HashSet<int> _walkieReached = new HashSet<int>();
        /// <summary>
        /// Instance ids of bots with a cross-boundary routing coroutine running.
        /// </summary>
        private static readonly HashSet<int> _routing = new HashSet<int>();

        internal static List<LethalBotAI> OwnedBots()
        {
            // A new list on every call, so callers may keep or change it freely.
            List<LethalBotAI> list = new List<LethalBotAI>();
            LethalBotManager mgr = LethalBotManager.Instance;
            LethalBotAI[] arr = mgr != null ? mgr.GetLethalBotsAIOwnedByLocal() : null;
            if (arr == null)
            {
                return list;
            }
            foreach (LethalBotAI b in arr)
            {
                // Drops entries that are destroyed, have a dead AI, lack a player body, or have a
                // dead body. Every later step can then assume a living bot with an NpcController.
                if (b == null || b.isEnemyDead)
                {
                    continue;
                }
                // Skip a bot whose player body is dead.
                PlayerControllerB np = GetNpc(b);
                if (np == null || np.isPlayerDead)
                {
                    continue;
                }
                list.Add(b);
            }
            return list;
        }

        internal static PlayerControllerB GetNpc(LethalBotAI b)
        {
            // Null when either the bot or its controller is missing. Callers treat null as "no
            // body to measure".
            if (b == null || b.NpcController == null)
            {
                return null;
            }
            return b.NpcController.Npc;
        }

        /// <summary>
        /// Counts as active only when in use. The method first scans the global walkie list for one
        /// the player holds, then the player's own item slots. An error during the global scan is
        /// swallowed and the slot scan still runs.
        /// </summary>
        private static bool HasActiveWalkie(PlayerControllerB p)
        {
            if (p == null)
            {
                return false;
            }
            try
            {
                List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
                if (all != null)
                {
                    foreach (WalkieTalkie wt in all)
                    {
                        if (wt == null)
                        {
                            continue;
                        }
                        if (wt.isBeingUsed && wt.playerHeldBy == p)
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            if (p.ItemSlots != null)
            {
                foreach (GrabbableObject gi in p.ItemSlots)
                {
                    if (gi != null && gi is WalkieTalkie && gi.isBeingUsed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // True if the player carries a walkie at all (in its ItemSlots), whether or not it is in use.
        private static bool HasWalkieInSlots(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null)
            {
                return false;
            }
            foreach (GrabbableObject gi in p.ItemSlots)
            {
                if (gi != null && gi is WalkieTalkie)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first walkie in slot order, whether or not it is in use. It is the one
        /// TransmitClip uses.
        /// </summary>
        private static WalkieTalkie FindWalkie(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null)
            {
                return null;
            }
            foreach (GrabbableObject gi in p.ItemSlots)
            {
                if (gi != null && gi is WalkieTalkie)
                {
                    return (WalkieTalkie)gi;
                }
            }
            return null;
        }

        /// <summary>
        /// Any non-null walkie from the global list. Only its start-transmission sounds are used,
        /// as the last fallback clip.
        /// </summary>
        private static WalkieTalkie AnyWalkie()
        {
            try
            {
                List<WalkieTalkie> all = WalkieTalkie.allWalkieTalkies;
                if (all != null)
                {
                    foreach (WalkieTalkie wt in all)
                    {
                        if (wt != null)
                        {
                            return wt;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        // A random bot voice line: from the cache of lines played this session if any,
        // otherwise any clip LethalBots' AudioManager has loaded.
        private static AudioClip RandomBotVoiceClip()
        {
            try
            {
                if (_voiceClipCache.Count > 0)
                {
                    // Unity's integer Random.Range excludes the maximum, so the index runs from 0
                    // to Count-1.
                    return _voiceClipCache[Random.Range(0, _voiceClipCache.Count)];
                }
                AudioManager am = AudioManager.Instance;
                if (am == null || am.DictAudioClipsByPath == null || am.DictAudioClipsByPath.Count == 0)
                {
                    return null;
                }
                // A dictionary has no index access, so the chosen entry is reached by counting
                // through the enumeration.
                int idx = Random.Range(0, am.DictAudioClipsByPath.Count);
                int i = 0;
                foreach (KeyValuePair<string, AudioClip> kv in am.DictAudioClipsByPath)
                {
                    if (i == idx)
                    {
                        return kv.Value;
                    }
                    i++;
                }
            }
            catch
            {
            }
            return null;
        }

        // True if this bot was reached by you through the walkie (distance ignored).
        internal static bool WasReachedOverWalkie(LethalBotAI b)
        {
            try
            {
                // Meaningful only for the most recent command, because ComputeTargets clears the
                // set each time.
                return b != null && _walkieReached.Contains(b.GetInstanceID());
            }
            catch
            {
                return false;
            }
        }

        // True if the bot is within your earshot (normal voice works).
        // False = out of earshot, so its voice may go over the radio instead.
        private static bool IsWithinEarshot(LethalBotAI bot)
        {
            try
            {
                PlayerControllerB lp = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
                PlayerControllerB np = GetNpc(bot);
                if (lp == null || np == null)
                {
                    return false;
                }
                // Falls back to 25 m when the plugin instance is gone.
                float earshot = Plugin.Instance != null ? Plugin.Instance.cEarshot.Value : 25f;
                float d = (np.transform.position - lp.transform.position).magnitude;
                // Inclusive: a bot exactly at the earshot distance counts as within earshot and
                // does not use the radio.
                bool inEar = d <= earshot;
                // This detailed line only adds to the log; the return value is the same either
                // way.
                if (Plugin.Instance != null && Plugin.Instance.cDiag != null && Plugin.Instance.cDiag.Value)
                {
                    Dlog("[earshot] " + SafeName(bot) + " d=" + d.ToString("F1") + "m earshot=" + earshot.ToString("F0")
                         + "m botInside=" + np.isInsideFactory + " youInside=" + lp.isInsideFactory
                         + " -> " + (inEar ? "IN earshot (plain voice)" : "OUT of earshot (radio ok)"));
                }
                return inEar;
            }
            catch
            {
                return false;
            }
        }

        // A bot out of earshot that carries a walkie, while your own walkie is in use, gets its
        // reply carried over the radio right away.
        public static void RequestRadioForBot(LethalBotAI bot)
        {
            try
            {
                if (Plugin.Instance == null || bot == null)
                {
                    return;
                }
                // Needs both toggles, like the walkie check in HandleMessage.
                if (Plugin.Instance.cWalkieVoice == null || !Plugin.Instance.cWalkieVoice.Value
                    || Plugin.Instance.cWalkieRange == null || !Plugin.Instance.cWalkieRange.Value)
                {
                    return;
                }
                PlayerControllerB lp = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
                PlayerControllerB np = GetNpc(bot);
                if (lp == null || np == null)
                {
                    return;
                }
                // The gates run in this order: the local walkie must be in use, the bot must carry
                // a walkie, and the bot must be out of earshot. Only then is the radio armed.
                if (!HasActiveWalkie(lp))
                {
                    return;
                }
                if (!HasWalkieInSlots(np))
                {
                    return;
                }
                if (IsWithinEarshot(bot))
                {
                    return;
                }
                // The window is armed before the voice line is triggered, so the line played next
                // falls inside it and OnBotVoicePlayed sends it over the radio.
                RadioAnnounce(bot);
                TriggerCommandVoice(bot, EnumVoicesState.FOLLOWING_YOU);
                Dlog(SafeName(bot) + " (wheel) reached over walkie — voice will carry over the radio.");
            }
            catch
            {
            }
        }

        // Radio fields: the bot whose next voice lines go over the radio, and until when.
        private static LethalBotAI _radioBot = null;
        /// <summary>
        /// OnBotVoicePlayed sends lines only while Time.time is below this value.
        /// </summary>
        private static float _radioUntil = -999f;
        /// <summary>
        /// Cleared when a bot is armed and set by any successful send. RadioBarkFallback reads it
        /// to decide whether it still has to send something.
        /// </summary>
        private static bool _radioDidTransmit = false;
        /// <summary>
        /// Makes the first-call diagnostic line in OnBotVoicePlayed appear only once. The flag is
        /// set even when diagnostics are off.
        /// </summary>
        private static bool _voiceHookConfirmed = false;
        /// <summary>
        /// Together with _lastTxTime, this skips re-sending the same clip within 0.4 s when the
        /// hook and the delayed loader both report it.
        /// </summary>
        private static AudioClip _lastTxClip = null;
        private static float _lastTxTime = -999f;
        /// <summary>
        /// Recent voice clips, capped at 40. When full, the oldest entry (index 0) is dropped.
        /// RandomBotVoiceClip draws from it first.
        /// </summary>
        private static readonly List<AudioClip> _voiceClipCache = new List<AudioClip>();
        // Paths whose radio transmission waits for AudioManager's async loading.
        private static readonly HashSet<string> _pendingResolve = new HashSet<string>();

        // Arms a window so that the bot's voice lines played within it transmit on its own walkie.
        internal static void RadioAnnounce(LethalBotAI bot)
        {
            try
            {
                if (bot == null || Plugin.Instance == null)
                {
                    return;
                }
                // Arming a new bot replaces the previous one. An older fallback coroutine then
                // finds _radioBot changed and sends nothing.
                _radioBot = bot;
                // Wide window: the bot's voice line can arrive well after the command.
                _radioUntil = Time.time + 8f;
                _radioDidTransmit = false;
                // The fallback waits until 2.2 s after the window closes, which is 10.2 s after
                // arming.
                Plugin.Instance.StartCoroutine(RadioBarkFallback(bot, _radioUntil));
            }
            catch
            {
            }
        }

        internal static void TriggerCommandVoice(LethalBotAI bot, EnumVoicesState state)
        {
            try
            {
                // Does nothing when there is no state to voice or the bot has no identity or
                // voice.
                if (bot == null || state == EnumVoicesState.NONE || bot.LethalBotIdentity == null)
                {
                    return;
                }
                LethalBotVoice bv = bot.LethalBotIdentity.Voice;
                if (bv == null)
                {
                    return;
                }
                // Asks for the line to play now: no cooldown wait, allowed while another bot
                // talks, cutting off the bot's current line, and repeatable.
                PlayVoiceParameters pvp = new PlayVoiceParameters
                {
                    VoiceState = state,
                    CanTalkIfOtherLethalBotTalk = true,
                    WaitForCooldown = false,
                    CutCurrentVoiceStateToTalk = true,
                    CanRepeatVoiceState = true,
                    ShouldSync = true,
                };
                PlayerControllerB bnpc = GetNpc(bot);
                // The inside flag comes from the bot's player body. A bot without a body counts as
                // outside.
                pvp.IsLethalBotInside = bnpc != null && bnpc.isInsideFactory;
                pvp.AllowSwearing = true;
                bv.TryPlayVoiceAudio(pvp);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("trigger voice failed: " + ex.Message);
            }
        }

        // Called whenever a bot voice line is played. Caches the clip, and while the radio window
        // is armed transmits it over the bot's walkie if the bot is out of earshot.
        internal static void OnBotVoicePlayed(string path)
        {
            try
            {
                AudioManager am = AudioManager.Instance;
                // Notes the first time the voice hook fires, with the size of the clip dictionary,
                // to confirm the hook is live.
                if (!_voiceHookConfirmed)
                {
                    _voiceHookConfirmed = true;
                    int dc = (am != null && am.DictAudioClipsByPath != null) ? am.DictAudioClipsByPath.Count : -1;
                    Dlog("voice hook FIRED. path='" + (path ?? "null") + "' dictCount=" + dc);
                }
                // Without a loaded clip dictionary or a path, the line can be neither cached nor
                // sent.
                if (am == null || am.DictAudioClipsByPath == null || path == null)
                {
                    return;
                }
                AudioClip clip = ResolveClip(am, path);
                if (clip == null)
                {
                    // In window but not cached yet -> the line may finish loading async.
                    if (_radioBot != null && Time.time < _radioUntil && path != null && !_pendingResolve.Contains(path))
                    {
                        _pendingResolve.Add(path);
                        if (Plugin.Instance != null)
                        {
                            Plugin.Instance.StartCoroutine(ResolveAndTransmitLater(_radioBot, path, _radioUntil + 2f));
                        }
                        Dlog("in-window voice not cached yet for '" + path + "'; will transmit once its async load finishes.");
                    }
                    return;
                }
                // Every resolved clip is cached, whether or not a window is armed.
                if (!_voiceClipCache.Contains(clip))
                {
                    _voiceClipCache.Add(clip);
                    if (_voiceClipCache.Count > 40)
                    {
                        _voiceClipCache.RemoveAt(0);
                    }
                }
                if (_radioBot != null && Time.time < _radioUntil)
                {
                    // Drops a second report of the same clip within 0.4 s, so one line isn't sent
                    // twice.
                    if (clip == _lastTxClip && Time.time - _lastTxTime < 0.4f)
                    {
                        return;
                    }
                    // Out of earshot only: within earshot the line already plays normally.
                    if (IsWithinEarshot(_radioBot))
                    {
                        Dlog(SafeName(_radioBot) + " is within earshot now, so its reply plays as a normal voice (no radio echo).");
                        return;
                    }
                    // Only a send that succeeds updates the repeat check and stops the fallback.
                    if (TransmitClip(_radioBot, clip))
                    {
                        _lastTxClip = clip;
                        _lastTxTime = Time.time;
                        _radioDidTransmit = true;
                        Dlog(SafeName(_radioBot) + " transmitted its real voice line over the radio.");
                    }
                }
            }
            catch
            {
            }
        }

        // Find the clip for a voice path: an exact DictAudioClipsByPath hit first, then any entry
        // whose path or clip name contains the requested file name (without extension).
        private static AudioClip ResolveClip(AudioManager am, string path)
        {
            try
            {
                AudioClip exact;
                // An exact key with a non-null clip wins immediately.
                if (am.DictAudioClipsByPath.TryGetValue(path, out exact) && exact != null)
                {
                    return exact;
                }
                string key = path;
                // Strips the folder and extension, accepting either slash. For example,
                // "Voices/A/follow_01.ogg" gives the key "follow_01".
                int slash = System.Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
                if (slash >= 0)
                {
                    key = path.Substring(slash + 1);
                }
                int dot = key.LastIndexOf('.');
                if (dot >= 0)
                {
                    key = key.Substring(0, dot);
                }
                // An empty key is rejected, because Contains("") would match every entry. A path
                // like ".ogg" ends up here.
                if (key.Length == 0)
                {
                    return null;
                }
                foreach (KeyValuePair<string, AudioClip> kv in am.DictAudioClipsByPath)
                {
                    if (kv.Value == null)
                    {
                        continue;
                    }
                    // A case-sensitive substring test on the dictionary key or the clip name. The
                    // first hit in enumeration order is returned.
                    if ((kv.Key != null && kv.Key.Contains(key)) || (kv.Value.name != null && kv.Value.name.Contains(key)))
                    {
                        return kv.Value;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        // Waits (until the deadline) for a voice line still loading asynchronously, then caches it and
        // transmits it over the radio if the bot is still out of earshot.
        private static System.Collections.IEnumerator ResolveAndTransmitLater(LethalBotAI bot, string path, float deadline)
        {
            AudioClip clip = null;
            // Retries once per frame until the clip appears or the deadline passes.
            while (Time.time < deadline)
            {
                AudioManager am = AudioManager.Instance;
                if (am != null && am.DictAudioClipsByPath != null)
                {
                    clip = ResolveClip(am, path);
                    if (clip != null)
                    {
                        break;
                    }
                }
                yield return null;
            }
            // The path is released whether or not the clip was found, so a later play of the same
            // line can start a new loader.
            _pendingResolve.Remove(path);
            if (clip == null || bot == null)
            {
                yield break;
            }
            if (!_voiceClipCache.Contains(clip))
            {
                _voiceClipCache.Add(clip);
                if (_voiceClipCache.Count > 40)
                {
                    _voiceClipCache.RemoveAt(0);
                }
            }
            // Uses the bot captured when the loader started, not the currently armed bot, and
            // checks earshot again at the moment of sending.
            if (IsWithinEarshot(bot))
            {
                yield break;
            }
            if (clip == _lastTxClip && Time.time - _lastTxTime < 0.4f)
            {
                yield break;
            }
            if (TransmitClip(bot, clip))
            {
                _lastTxClip = clip;
                _lastTxTime = Time.time;
                _radioDidTransmit = true;
                Dlog(SafeName(bot) + " transmitted its real voice line over the radio (after async load).");
            }
        }

        // If nothing was transmitted for the armed bot shortly after its window, transmit a random
        // bot voice line, or failing that a walkie's start-transmission sound.
        private static System.Collections.IEnumerator RadioBarkFallback(LethalBotAI bot, float until)
        {
            // Waits until 2.2 s after the window closes and ends early as soon as any send
            // succeeds.
            float deadline = until + 2.2f;
            while (Time.time < deadline)
            {
                if (_radioDidTransmit)
                {
                    yield break;
                }
                yield return null;
            }
            // Gives up while any delayed load is still running, so it won't talk over a real line
            // that is about to be sent.
            if (_pendingResolve.Count > 0)
            {
                yield break;
            }
            // Sends only for the bot it was started for, and only if that bot is still the armed
            // one.
            if (!_radioDidTransmit && _radioBot == bot && bot != null)
            {
                AudioClip clip = RandomBotVoiceClip();
                if (clip == null)
                {
                    WalkieTalkie wt = AnyWalkie();
                    if (wt != null && wt.startTransmissionSFX != null && wt.startTransmissionSFX.Length > 0)
                    {
                        // With no voice clip available, the walkie's first start-transmission
                        // sound stands in.
                        clip = wt.startTransmissionSFX[0];
                    }
                }
                if (clip != null)
                {
                    TransmitClip(bot, clip);
                }
            }
        }

        // Transmit a clip over the walkie the bot carries, temporarily marking the walkie as in use.
        private static bool TransmitClip(LethalBotAI bot, AudioClip clip)
        {
            try
            {
                PlayerControllerB np = GetNpc(bot);
                if (np == null || clip == null)
                {
                    return false;
                }
                WalkieTalkie wt = FindWalkie(np);
                if (wt == null)
                {
                    return false;
                }
                // Prefers the bot's own voice source and falls back to the walkie's audio source.
                AudioSource source = bot.creatureVoice;
                if (source == null)
                {
                    source = wt.thisAudio;
                }
                if (source == null)
                {
                    return false;
                }
                // Saves the four walkie fields. The send can then mark the walkie as in use and
                // held without leaving it that way afterwards.
                bool wasBeingUsed = wt.isBeingUsed;
                bool wasHoldingSpeaking = wt.clientIsHoldingAndSpeakingIntoThis;
                bool wasHoldingBtn = wt.isHoldingButton;
                PlayerControllerB prevHolder = wt.playerHeldBy;
                wt.isBeingUsed = true;
                wt.clientIsHoldingAndSpeakingIntoThis = true;
                wt.isHoldingButton = true;
                // A holder is filled in only when the walkie has none; the previous value,
                // possibly null, is restored below.
                if (wt.playerHeldBy == null)
                {
                    wt.playerHeldBy = np;
                }
                try
                {
                    // An exception from the send is swallowed here, so the fields below are
                    // restored whether or not the send throws.
                    WalkieTalkie.TransmitOneShotAudio(source, clip, 1f);
                }
                catch
                {
                }
                wt.isBeingUsed = wasBeingUsed;
                wt.clientIsHoldingAndSpeakingIntoThis = wasHoldingSpeaking;
                wt.isHoldingButton = wasHoldingBtn;
                wt.playerHeldBy = prevHolder;
                // True once the send was attempted with a usable walkie and audio source.
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("radio transmit failed: " + ex.Message);
                return false;
            }
        }

        internal static string SafeName(LethalBotAI b)
        {
            try
            {
                if (b != null && b.LethalBotIdentity != null)
                {
                    // Prefers the identity name and falls back to the body's username. Null means
                    // neither exists; string concatenation in the callers turns that null into
                    // empty text.
                    string nm = b.LethalBotIdentity.Name;
                    if (!string.IsNullOrEmpty(nm))
                    {
                        return nm;
                    }
                }
            }
            catch
            {
            }
            try
            {
                PlayerControllerB np = GetNpc(b);
                if (np != null)
                {
                    return np.playerUsername;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Last command text for which a tip was shown, and when it was shown.
        /// </summary>
        private static string _lastNotifyMsg = null;
        private static float _lastNotifyTime = -999f;

        // Shows a HUD tip, at most once per message within a short window.
        private static void NotifyOnce(string message, string text)
        {
            try
            {
                // Keyed on the command text, not the tip text. A repeat of "follow" 1.0 s later
                // clears Dispatch's 0.3 s window and runs again, but its tip is not shown a second
                // time.
                if (_lastNotifyMsg == message && Time.time - _lastNotifyTime < 1.5f)
                {
                    return;
                }
                _lastNotifyMsg = message;
                _lastNotifyTime = Time.time;
                // Without a HUD, nothing is shown, but the message still counts as shown for the
                // next 1.5 s.
                HUDManager hud = HUDManager.Instance;
                if (hud != null)
                {
                    hud.DisplayTip("Bot Command", text, false, false, "LBC_botcmd");
                }
            }
            catch
            {
            }
        }
    }
}
