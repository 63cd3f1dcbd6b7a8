/*
 * Checks the one plugin load done by Harness: the settings read from its prepared .cfg, the
 * Harmony patches the load leaves behind, and the config files and log line it produces. The check
 * reads only what that static load recorded, so it does not depend on any round that other tests
 * start.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using LethalBots.AI;
using LethalBots.AI.AIStates;
using LethalBots.Managers;
using Xunit;

namespace LethalBotsCommands.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_BindsSettingsAppliesEveryHookAndClaimsTheStuckHelper()
        {
            // NewWorld clears the shared log before each round, so the load output is read from
            // the copy Harness took right after loading.
            string log = Harness.LoadLog;
            Plugin plugin = Plugin.Instance;
            // The file sets Loadout to false, so this shows the value was read from the .cfg.
            Assert.False(plugin.cLoadout.Value);
            // The file holds 9999 for this setting, but it reads back as 500, so the out-of-range
            // value was not kept.
            Assert.Equal(500f, plugin.cFollowPathfindMaxDist.Value);
            // The file does not name this setting, so this is the value it gets without one.
            Assert.Equal(25f, plugin.cRangeMeters.Value);

            MethodBase[] hooked =
            {
                AccessTools.Method(typeof(LethalBotManager), "Start"),
                AccessTools.Method(typeof(LethalBotManager), "RegisterVoiceCommands"),
                AccessTools.Method(typeof(HUDManager), "AddPlayerChatMessageClientRpc"),
                AccessTools.Method(typeof(LethalBotManager), "TransmitVoiceChatToAllClientsClientRpc"),
                AccessTools.Method(typeof(LethalBotAI), "CheckAndBringCloserTeleportLethalBot"),
                AccessTools.Method(typeof(AudioManager), "PlayAudio"),
                AccessTools.Method(typeof(AudioManager), "SyncPlayAudio"),
            };
            foreach (MethodBase m in hooked)
            {
                // Each listed method must carry at least one patch registered under the plugin's
                // own Harmony id.
                Assert.Contains("Lanbevik.LethalBotsCommands", Harmony.GetPatchInfo(m).Owners);
            }
            // The stuck hook is owned by a separate Harmony id, and that helper writes its own
            // config file next to this one.
            Assert.Contains("Lanbevik.SharedUnstuck", Harmony.GetPatchInfo(AccessTools.Method(typeof(AIState), "OnBotStuck")).Owners);
            Assert.True(File.Exists(Path.Combine(Harness.ConfigDir, "Lanbevik.LethalBotsUnstuck.cfg")));
            // The changed value must still be in the file after loading, so writing the settings
            // back did not reset it.
            Assert.Contains("Loadout = false", File.ReadAllText(Path.Combine(Harness.ConfigDir, "Lanbevik.LethalBotsCommands.cfg")));
            Assert.Contains("LethalBotsCommands v2.2.0 loaded.", log);
        }
    }
}
