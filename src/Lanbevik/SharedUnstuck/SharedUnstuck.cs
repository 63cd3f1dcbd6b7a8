using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using UnityEngine;
using UnityEngine.AI;

namespace Lanbevik.SharedUnstuck
{
    // Stuck handling for LethalBots. It claims AIState.OnBotStuck from a Harmony PREFIX and
    // re-implements that behaviour:
    //
    //   If the bot is already at the ship (within ~3 m), or keeps falling back to the ship, a
    //   teleport can't free it. The stuck event is still detected and logged, but we back off
    //   instead of teleporting.
    //
    //   Otherwise: teleport to the nearest reachable AI node that is at least `MinClearanceMeters`
    //   away from where it stands (scaled up on each re-stick), checked by a complete NavMesh path.
    //   Nodes we already tried get skipped. Rung 0 on a region with a proven-good recent spot goes
    //   straight there. Teleporting to the ship is the last resort, after LastResortRungs re-sticks
    //   or when no reachable node is found.
    //
    // Init() is safe to call from several mods; only the first claims.
    public static class SharedUnstuck
    {
        internal const string VERSION = "1.5.0";
        /// <summary>
        /// Init compares this id with the owners of existing prefixes, so every copy of this helper
        /// must keep the same string to recognise another copy.
        /// </summary>
        private const string SharedId = "Lanbevik.SharedUnstuck"; // the single Harmony owner id for the shared patch

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<int> MaxNodes;
        internal static ConfigEntry<bool> StepTowardShip;
        internal static ConfigEntry<int> LastResortRungs;
        internal static ConfigEntry<float> SampleRadius;
        internal static ConfigEntry<float> MinClearance;

        /// <summary>
        /// This marks only a claim made by this copy; a claim by another copy is found through the
        /// Harmony patch info instead.
        /// </summary>
        private static bool _claimedHere;

        /// <summary>
        /// Records are keyed by the bot's Unity instance id and pruned once there are more than
        /// 256.
        /// </summary>
        private static readonly Dictionary<int, Rec> _rec = new Dictionary<int, Rec>();
        /// <summary>
        /// Proven rescue targets, keyed by RegionKey. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Vector3> _goodSpot = new Dictionary<string, Vector3>();
        /// <summary>
        /// _cand and _path are shared, reused buffers that avoid allocating on every stuck event.
        /// This assumes single-threaded main-loop calls.
        /// </summary>
        private static readonly List<Vector3> _cand = new List<Vector3>(256);
        private static readonly NavMeshPath _path = new NavMeshPath();

        // A bot re-sticking within this window escalates.
        private const float LoopWindow = 8f;
        // stepping-toward-ship keeps the result closer to the ship than our starting point by more than this.
        private const float ShipwardSlack = 4f;
        // Don't rescue more than once per this - breaks the tight teleport->re-stick->teleport loop.
        private const float MinRescueGap = 1.5f;
        // How long to leave a bot alone after we've given up on it or backed off, so wedged bots stop flooding the log and burning CPU.
        private const float BackoffSeconds = 8f;
        // How many times a bot may keep falling back to the ship teleport inside one escalation episode before we stop and leave it alone.
        private const int MaxShipHits = 2;
        // Within this distance of the ship the bot counts as already at the ship.
        private const float AtShipDist = 3f;

        private class Rec
        {
            public float lastTime;
            public float quietUntil;
            public int rung;                  // escalation count inside the current episode
            public int shipHits;              // teleports-to-ship so far this episode
            public readonly List<Vector3> failed = new List<Vector3>(16); // nodes we already tried
            public Vector3 lastTarget;
            public bool lastWasNode;          // last rescue was a node (not a ship teleport)
            public string lastStuckKey;       // region key of that node spot
        }

        public static void Init(ManualLogSource hostLog)
        {
            try
            {
                // A second Init from the same copy returns at once, so the patch is never applied
                // twice.
                if (_claimedHere) { return; }

                MethodInfo original = AccessTools.Method(typeof(AIState), "OnBotStuck");
                if (original == null)
                {
                    hostLog.LogWarning("[unstuck] Couldn't find AIState.OnBotStuck (LethalBots version differ?). Not applied.");
                    return;
                }

                // Stand down if another mod already has our prefix on this method.
                Patches info = Harmony.GetPatchInfo(original);
                if (info != null && info.Prefixes != null)
                {
                    foreach (Patch p in info.Prefixes)
                    {
                        if (p.owner == SharedId)
                        {
                            hostLog.LogInfo("[unstuck] already handled by another Lanbevik mod; standing down.");
                            return;
                        }
                    }
                }

                Log = hostLog;

                // Own config file.
                ConfigFile cfg = new ConfigFile(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Lanbevik.LethalBotsUnstuck.cfg"), true);
                Enabled = cfg.Bind("General", "Enabled", true, "Master toggle. When off, base LethalBots' original 'teleport to closest node' stuck behaviour is used instead.");
                Verbose = cfg.Bind("General", "VerboseLogging", false, "Log each rescue (which bot, which rung, how it resolved).");
                MaxNodes = cfg.Bind("General", "MaxNodesChecked", 8, "How many of the nearest AI nodes to path-test per rescue. Low keeps a stuck event cheap on huge moons. 4-12 is sensible.");
                StepTowardShip = cfg.Bind("General", "StepTowardShip", true, "When laddering to a farther node on a re-stick, prefer nodes that don't move the bot further from the ship.");
                LastResortRungs = cfg.Bind("General", "LastResortShipRungs", 15, "Genuine last resort: only after a bot re-sticks THIS many times in one event do we teleport it to the ship. High on purpose so the bot normally walks back on its own.");
                SampleRadius = cfg.Bind("General", "NavSampleRadius", 3f, "How far (studs) from an AI node we'll accept a navmesh point when validating it.");
                MinClearance = cfg.Bind("General", "MinClearanceMeters", 7f, "How far (studs) the first rescue node must be from where the bot is wedged, so the very first jump lands clear of the wedge instead of the adjacent dead node. Each re-stick multiplies this. Falls back to any reachable node if nothing that far is reachable.");

                Harmony harmony = new Harmony(SharedId);
                harmony.Patch(
                    original,
                    prefix: new HarmonyMethod(typeof(SharedUnstuck).GetMethod("OnBotStuck_Prefix", BindingFlags.Static | BindingFlags.NonPublic))
                );

                _claimedHere = true;
                hostLog.LogInfo("[unstuck] v" + VERSION + " active (claimed AIState.OnBotStuck).");
            }
            catch (Exception ex)
            {
                hostLog.LogError("[unstuck] setup failed, not applied: " + ex);
            }
        }

        // The replacement prefix. Returns false to skip base; any exception falls through to base
        // so an edge case can never worsen the original behaviour.
        private static bool OnBotStuck_Prefix(AIState __instance)
        {
            try
            {
                // Returning true lets the base LethalBots handler run, which is what "off" means
                // here.
                if (Enabled == null || !Enabled.Value) { return true; }

                LethalBotAI bot = __instance.ai;
                if (bot == null) { return true; } // base will no-op on null

                PlayerControllerB npcRef = (bot.NpcController != null) ? bot.NpcController.Npc : null;
                // The Npc position is preferred; the AI transform is used only when there is no
                // Npc.
                Vector3 here = (npcRef != null) ? npcRef.transform.position : bot.transform.position;

                string key = RegionKey(here);
                int id = bot.GetInstanceID();
                float now = Time.time;

                Rec rec;
                if (!_rec.TryGetValue(id, out rec))
                {
                    rec = new Rec();
                    _rec[id] = rec;
                }

                // A bot that is backing off has its lastTime refreshed, so once the quiet period
                // ends the next event still counts as a rapid re-stick.
                if (now < rec.quietUntil) { rec.lastTime = now; return false; } // backed off earlier
                // lastTime is refreshed here too, so a steady stream of events every second keeps
                // being swallowed and no rescue happens.
                if (now - rec.lastTime < MinRescueGap) { rec.lastTime = now; return false; } // breaks sync loop

                // Events more than 1.5 s and less than 8 s after the last one count as re-sticks
                // of the same episode. Anything 8 s or later starts a new episode.
                bool rapidReStick = (now - rec.lastTime) < LoopWindow; // this re-stick, not the first

                if (rapidReStick)
                {
                    // The last target counts as failed, because the bot got stuck again soon after
                    // arriving there.
                    rec.failed.Add(rec.lastTarget);
                    rec.rung++;
                }
                else
                {
                    // A quiet spell after a node rescue means that node worked, so it is saved for
                    // the region the bot was stuck in.
                    if (rec.lastWasNode && rec.lastStuckKey != null) { _goodSpot[rec.lastStuckKey] = rec.lastTarget; } // proven fix for this spot
                    rec.rung = 0;
                    rec.shipHits = 0;
                    rec.failed.Clear();
                }

                Vector3 ship = ShipPos();
                bool atShip = (here - ship).sqrMagnitude < (AtShipDist * AtShipDist);

                Vector3 target;
                bool toShip = false;
                // The floor of 1 makes sure a setting of 0 or less still tries at least rung 0
                // before going to the ship.
                if (rec.rung >= Mathf.Max(1, LastResortRungs.Value))
                {
                    target = ship; toShip = true; // genuine last resort, after many re-sticks
                }
                else
                {
                    Vector3 saved;
                    Vector3 snapHint;
                    // Rung 0 on a spot with a proven-good recent rescue -> straight there.
                    if (rec.rung == 0 && _goodSpot.TryGetValue(key, out saved) && SampleNav(saved, out snapHint))
                    {
                        target = snapHint;
                    }
                    else if (!TryFindNode(bot, here, ship, rec.failed, rec.rung, out target))
                    {
                        target = ship; toShip = true; // no reachable node at all: clear block, rare
                    }
                }

                if (toShip)
                {
                    rec.shipHits++;
                    // Already at the ship or it keeps falling back to the ship - either way a re-teleport
                    // can't free it, and repeating just re-syncs it forever. Back off and leave it alone for a while.
                    if (atShip || rec.shipHits > MaxShipHits)
                    {
                        rec.quietUntil = now + BackoffSeconds;
                        rec.lastTime = now;
                        rec.lastWasNode = false;
                        rec.lastStuckKey = key;
                        if (Verbose.Value)
                        {
                            Log.LogInfo("[unstuck] " + SafeName(bot) + " wedged at " + (atShip ? "ship" : "a dead end") + " (can't be freed by teleport); backing off " + BackoffSeconds.ToString("F0") + "s");
                        }
                        return false;
                    }
                }

                // A threshold of 4 equals 2 m squared. A target that close is about where the bot
                // already stands.
                if ((target - here).sqrMagnitude < 4f) // nowhere actually better: don't bother, back off
                {
                    rec.quietUntil = now + BackoffSeconds;
                    rec.lastTime = now;
                    return false;
                }

                bot.SyncTeleportLethalBot(
                    target,
                    toShip || bot.isOutside, // ship teleport lands outside; nodes keep level
                    null,
                    false,
                    0f,
                    false,
                    false
                );

                rec.lastTime = now;
                rec.lastTarget = target;
                rec.lastWasNode = !toShip;
                rec.lastStuckKey = key;

                // PruneRec runs only past 256 records and removes those idle for more than 60 s.
                if (_rec.Count > 256) { PruneRec(now); }

                if (Verbose.Value)
                {
                    Log.LogInfo("[unstuck] " + SafeName(bot) + " rung " + rec.rung
                        + (toShip ? " -> ship (last resort)" : " -> node (" + target.x.ToString("F0") + "," + target.y.ToString("F0") + "," + target.z.ToString("F0") + ")"));
                }

                return false; // handled; skip base
            }
            catch (Exception ex)
            {
                if (Verbose != null && Verbose.Value) { Log.LogWarning("[unstuck] error, deferring to base: " + ex.Message); }
                return true; // anything unexpected: original behaviour
            }
        }

        // Pick a rescue NODE at least MinClearanceMeters * (rung + 1) from the wedge, preferring shipward
        // nodes when StepTowardShip is on. If nothing that far is reachable, fall back to any reachable node.
        // When this returns false the caller teleports to the ship.
        private static bool TryFindNode(LethalBotAI bot, Vector3 from, Vector3 ship, List<Vector3> failed, int rung, out Vector3 result)
        {
            // Clearance grows linearly with the rung. With the default 7 m: rung 0 needs 7 m, rung
            // 1 needs 14 m, rung 2 needs 21 m.
            float clearance = Mathf.Max(0f, MinClearance.Value) * (rung + 1);
            bool shipwardFirst = StepTowardShip.Value;

            // Clear of the wedge: shipward first, then any direction.
            if (shipwardFirst && TryNearestGoodNode(bot, from, ship, failed, true, clearance, out result)) { return true; }
            if (TryNearestGoodNode(bot, from, ship, failed, false, clearance, out result)) { return true; }
            // Did not find. Second chance to just get literally anywhere, any direction.
            if (shipwardFirst && TryNearestGoodNode(bot, from, ship, failed, true, 0f, out result)) { return true; }
            if (TryNearestGoodNode(bot, from, ship, failed, false, 0f, out result)) { return true; }

            result = from;
            return false; // nothing reachable at all
        }

        private static bool TryNearestGoodNode(LethalBotAI bot, Vector3 from, Vector3 ship, List<Vector3> failed, bool shipward, float minClear, out Vector3 result)
        {
            float clearSqr = minClear * minClear;
            result = from;

            _cand.Clear();
            RoundManager rm = RoundManager.Instance;
            if (rm != null)
            {
                // The bot's own side is added first, but the sort below orders candidates by
                // distance only, so the side has no effect on priority.
                AddNodes(bot.isOutside ? rm.outsideAINodes : rm.insideAINodes);
                AddNodes(bot.isOutside ? rm.insideAINodes : rm.outsideAINodes); // other side too
            }
            if (_cand.Count == 0) { return false; }

            Vector3 fromSnapped;
            // The path starts from the snapped point if there is one. Otherwise the raw position
            // is used, and the path test will usually fail.
            if (!SampleNav(from, out fromSnapped)) { fromSnapped = from; }

            // Shipward means no more than 4 m farther from the ship than the bot is now, compared
            // in squared distances: refSqr + 16.
            float refSqr = (from - ship).sqrMagnitude;
            float slackSqr = ShipwardSlack * ShipwardSlack;

            // Sort by distance from the bot
            _cand.Sort(delegate(Vector3 a, Vector3 b) { return (a - from).sqrMagnitude.CompareTo((b - from).sqrMagnitude); });

            // Only nodes that pass the filters and snap to the navmesh count toward the limit,
            // which bounds the path tests per pass.
            int limit = Mathf.Max(1, MaxNodes.Value);
            int tested = 0;

            foreach (Vector3 c in _cand)
            {
                if (IsSameAny(c, failed)) { continue; }
                // Nodes closer than 2 m are skipped even when minClear is 0.
                if ((c - from).sqrMagnitude < 4f) { continue; } // basically where it is
                if (clearSqr > 0f)
                {
                    if ((c - from).sqrMagnitude < clearSqr) { continue; }
                }
                if (shipward)
                {
                    if ((c - ship).sqrMagnitude > refSqr + slackSqr) { continue; }
                }

                Vector3 snapped;
                if (!SampleNav(c, out snapped)) { continue; }

                tested++;
                if (PathComplete(fromSnapped, snapped))
                {
                    result = snapped;
                    return true;
                }
                if (tested >= limit) { break; }
            }
            return false;
        }

        private static bool IsSameAny(Vector3 a, List<Vector3> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // 4 is 2 m squared, so any node within 2 m of a failed target is skipped.
                if ((a - list[i]).sqrMagnitude < 4f) { return true; } // same spot (within 2 m)
            }
            return false;
        }

        private static void AddNodes(GameObject[] nodes)
        {
            if (nodes == null) { return; }
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] != null) { _cand.Add(nodes[i].transform.position); }
            }
        }

        // True if a navmesh surface is within SampleRadius of p, returning the snapped point.
        private static bool SampleNav(Vector3 p, out Vector3 snapped)
        {
            NavMeshHit hit;
            // The radius never goes below 0.5 m, even if the config is set lower.
            if (NavMesh.SamplePosition(p, out hit, Mathf.Max(0.5f, SampleRadius.Value), NavMesh.AllAreas))
            {
                snapped = hit.position;
                return true;
            }
            snapped = p;
            return false;
        }

        private static bool PathComplete(Vector3 a, Vector3 b)
        {
            if (NavMesh.CalculatePath(a, b, NavMesh.AllAreas, _path))
            {
                // CalculatePath can return true for a partial path; only a complete path counts as
                // reachable.
                return _path.status == NavMeshPathStatus.PathComplete;
            }
            return false;
        }

        private static Vector3 ShipPos()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
            {
                // Fallback order: the middle-of-ship node, then the first spawn position, then the
                // elevator. With none of these, the world origin is used.
                if (sor.middleOfShipNode != null) { return sor.middleOfShipNode.position; }
                if (sor.playerSpawnPositions != null && sor.playerSpawnPositions.Length > 0 && sor.playerSpawnPositions[0] != null) { return sor.playerSpawnPositions[0].position; }
                if (sor.elevatorTransform != null) { return sor.elevatorTransform.position; }
            }
            return Vector3.zero;
        }

        private static string RegionKey(Vector3 p)
        {
            int level = 0;
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null && sor.currentLevel != null) { level = sor.currentLevel.levelID; }
            // ~6 m buckets: a bot wedged anywhere on the same small spot shares one proven-good node.
            return level + ":" + Mathf.Round(p.x / 6f) + ":" + Mathf.Round(p.y / 6f) + ":" + Mathf.Round(p.z / 6f);
        }

        private static void PruneRec(float now)
        {
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Rec> kv in _rec)
            {
                // This walks the dictionary and collects keys first, because removing entries
                // during enumeration would throw.
                if ((now - kv.Value.lastTime) > 60f) { stale.Add(kv.Key); }
            }
            foreach (int k in stale) { _rec.Remove(k); }
        }

        private static string SafeName(LethalBotAI bot)
        {
            try
            {
                PlayerControllerB p = (bot.NpcController != null) ? bot.NpcController.Npc : null;
                if (p != null && !string.IsNullOrEmpty(p.playerUsername)) { return p.playerUsername; }
            }
            catch { }
            return "bot";
        }
    }
}
