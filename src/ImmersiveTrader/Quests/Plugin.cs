/*
 * Gives the quest code a single PluginHost and routes its log and two settings to the main
 * plugin's shared entries.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // The quest module's entry into the mod's shared state.
    internal static class Plugin
    {
        /// <summary>
        /// The single host. BindConfig must run on it before its entries are read, or they are
        /// null.
        /// </summary>
        internal static readonly PluginHost Instance = new PluginHost();
        internal static ItLog Log => ImmersiveTrader.Plugin.Log;
        internal static ConfigEntry<bool> SeneaLQuestLogTab => ImmersiveTrader.Plugin.SeneaLQuestLogTab;
        internal static ConfigEntry<float> SeaContractLevelPercent => ImmersiveTrader.Plugin.SeaContractLevelPercent;
    }

    internal sealed class PluginHost
    {
        internal ConfigEntry<KeyCode> QuestLogKey;

        internal ConfigEntry<float> WyrmSpitInterval;
        internal ConfigEntry<float> WyrmHealth;

        /// <summary>
        /// Quest messages go to the main plugin log at info level.
        /// </summary>
        internal void LoggerGarden(string message)
        {
            ImmersiveTrader.Plugin.Log.LogInfo(message);
        }

        internal void BindConfig(BepInEx.Configuration.ConfigFile config)
        {
            QuestLogKey = config.Bind("General Settings", "QuestLog Keybind", KeyCode.J,
                new ConfigDescription(
                    "Key that opens and closes the Quest Log from anywhere. None = off.",
                    null, ConfigLayout.Attr(100, false)));
            // The wyrm values come from FixedSettings.Of rather than config.Bind, under their own
            // section.
            WyrmSpitInterval = FixedSettings.Of("Quests: Brinewyrm", "SpitIntervalSeconds", 3.5f);
            WyrmHealth = FixedSettings.Of("Quests: Brinewyrm", "Health", 650f);
        }
    }
}
