using System;
using System.IO;
using BepInEx;
using Example;
using LethalBots.Managers;
using LethalBotsCommands;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

// The tests share static state (HarmonyLib, Plugin.Instance, Commands), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalBotsCommands.Tests
{
    // Loads the plugin once, as the loader does, from a .cfg that holds one changed value and one
    // out of range, after another mod has registered the keyword "handover".
    internal static class Harness
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "lbc-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string LoadLog;
        private static int _level;

        static Harness()
        {
            Console.SetOut(Log);
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "Lanbevik.LethalBotsCommands.cfg"),
                "[General]\nFollowPathfindMaxDistance = 9999\n\n[Commands]\nLoadout = false\n");
            Paths.ConfigPath = ConfigDir;
            ChatCommandsManager.RegisterGlobalCommand(new ChatCommand(new string[] { "handover" }, (s, b, p, m, v) => true));
            World.LoadPlugin();
            LoadLog = Log.ToString();
        }

        // A fresh round: the last one's objects gone, its repeat windows passed, the bots mod started.
        internal static World NewWorld()
        {
            Plugin.Instance.StopAllCoroutines();
            foreach (Object o in Object.FindObjectsOfType<Object>())
            {
                if (!(o is Plugin)) { Object.Destroy(o); }
            }
            WalkieTalkie.allWalkieTalkies.Clear();
            NavMesh.OffMesh.Clear();
            NavMesh.Unreachable.Clear();
            FrameLoop.Run(10f);
            World world = new World(++_level);
            world.StartBotsMod();
            Log.GetStringBuilder().Clear();
            return world;
        }
    }
}
