/*
 * Holds the section names, their display order and their descriptions for the settings screen, and
 * moves values saved under older section and key names onto the current ones. ConfigMigration
 * builds its target definitions from ConfigLayout's constants and from Tasks, so renaming a
 * section there also changes where old values land. Run works only on the config file's orphaned
 * entries and rewrites that dictionary in place. Each old definition is removed, and its value is
 * written under the new one unless that new line already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;

namespace ImmersiveTrader
{
    /// <summary>
    /// The names and the order of the configuration sections in the settings screen, and the line shown under
    /// each section.
    /// </summary>
    internal static class ConfigLayout
    {
        internal const string Hunting = "Settings - Hunting tasks";
        /// <summary>
        /// Tasks("Swamp") gives "Settings - Hunting tasks - Tasks Swamp"; there is one such section
        /// per entry of Biomes.
        /// </summary>
        internal static string Tasks(string biome) => "Settings - Hunting tasks - Tasks " + biome;
        /// <summary>
        /// Also the suffixes of the old per-biome task sections that ConfigMigration moves.
        /// </summary>
        internal static readonly string[] Biomes =
        {
            "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands"
        };
        internal const string Cargo = "Settings - Cargo";
        internal const string Dungeon = "Settings - Dungeon";
        internal const string Contracts = "Settings - Contracts";
        internal const string PathOfValheiman = "Settings - PathOfValheim EXP";
        internal const string Roots = "Settings - RootAndRemedies";
        internal const string Sea = "Settings - Sea Content";
        internal const string General = "General Settings";
        internal const string Visual = "Visual";
        internal const string Progression = "Progression";
        internal const string ContentTitle = "Content Settings";
        internal const string ContentAbout = "Rules and rewards of the mod's activities: tasks, cargo, dungeons, contracts, garden and sea.";
        internal const string TasksTitle = "Tasks";
        internal const string TasksAbout = "Kill counts of the hunting tasks, by biome.";

        /// <summary>The section order the settings screen shows them in.</summary>
        internal static IEnumerable<string> Order()
        {
            // Yields 17 sections: the hunting section, the seven biome task sections right after
            // it, then the rest.
            yield return Hunting;
            foreach (string biome in Biomes) yield return Tasks(biome);
            yield return Cargo;
            yield return Dungeon;
            yield return Contracts;
            yield return PathOfValheiman;
            yield return Roots;
            yield return Sea;
            yield return General;
            yield return Visual;
            yield return Progression;
        }

        /// <summary>What a section holds, as the settings screen shows it ("" for none).</summary>
        internal static string About(string section)
        {
            // Sections are compared by exact string, and unknown sections get the empty string.
            // Example: About(Tasks("Plains")) falls through to the biome loop and returns "Kill
            // counts of the Plains hunting tasks."
            if (section == Hunting) return "Time limit, cooldown, carry limit and kill counts of hunting tasks.";
            if (section == Cargo) return "Time limit, cooldown and carry limit of trade cargo.";
            if (section == Dungeon) return "Cooldowns of the traders' dungeons.";
            if (section == Contracts) return "Time limit and cooldown of sea contracts.";
            if (section == PathOfValheiman) return "Experience paid with Path of Valheiman when its skills are frozen.";
            if (section == Roots) return "Garden, plants and their items.";
            if (section == Sea) return "Water events, pirates, storms and shoals.";
            if (section == General) return "Quest log key, shop stock, training dummy, Legendary Trader and scroll purchases.";
            if (section == Visual) return "Effects and HUD position on your own screen.";
            if (section == Progression) return "The boss progression lock.";
            foreach (string biome in Biomes) if (section == Tasks(biome)) return "Kill counts of the " + biome + " hunting tasks.";

            return string.Empty;
        }

        /// <summary>A setting's attributes with its order.</summary>
        internal static ConfigurationManagerAttributes Attr(int order, bool admin = false) =>
            new ConfigurationManagerAttributes { Order = order, IsAdminOnly = admin };
    }

    /// <summary>
    /// Settings left under an older layout: every recognized line of the old sections is carried over to its new
    /// section and key before the config reads its values, so an installed set's settings stay. Lines that are no
    /// longer settings are dropped.
    /// </summary>
    internal static class ConfigMigration
    {
        /// <summary>
        /// Old section names, used only as sources for Move.
        /// </summary>
        private const string OldActivities = "Activities - World days";
        private const string OldTrader = "Trader, quest, cargo, tasks, dungeon dummy settings";
        internal static void Run(ConfigFile config)
        {
            // The file keeps every line its own reads do not claim - orphans - and writes them back out. BepInEx has
            // no public way to reach them; reflection over its private holder is used.
            object holder = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config, null);
            // If the property cannot be read or has another type, nothing is moved and the
            // settings start from their defaults.
            if (holder is not Dictionary<ConfigDefinition, string> old)
            {
                Plugin.Log.LogWarning("Config: the old lines could not be read; the settings of an older file start from their defaults.");

                return;
            }
            int moved = 0;
            // A missing source does nothing. The source is always removed, but its value is
            // written to the target only when the target has no line yet, so a value already saved
            // under the new layout wins and the old one is dropped. moved counts only values
            // actually written.
            void Move(string section, string key, string toSection, string toKey)
            {
                ConfigDefinition from = new(section, key);
                if (!old.TryGetValue(from, out string value)) return;
                old.Remove(from);
                ConfigDefinition to = new(toSection, toKey);
                if (!old.ContainsKey(to)) { old[to] = value; ++moved; }
            }
            // Every line of a renamed section.
            void MoveSection(string section, string toSection)
            {
                // The keys are copied to a list first because Move changes the dictionary, and
                // changing a Dictionary while enumerating its keys throws.
                foreach (ConfigDefinition key in new List<ConfigDefinition>(old.Keys))
                    if (key.Section == section) Move(section, key.Key, toSection, key.Key);
            }

            Move(OldActivities, "HuntingTaskLifetimeWorldDays", ConfigLayout.Hunting, "Duration (world days)");
            Move(OldActivities, "HuntingTaskCooldownWorldDays", ConfigLayout.Hunting, "Cooldown (world days)");
            Move(OldActivities, "CargoCooldownWorldDays", ConfigLayout.Cargo, "Cooldown (world days)");
            Move(OldActivities, "SeaContractCooldownWorldDays", ConfigLayout.Contracts, "Cooldown (world days)");
            Move(OldActivities, "ScrollPurchaseCooldownWorldDays", ConfigLayout.General, "Scroll purchase cooldown (world days)");
            Move(OldActivities, "ForgottenCryptCooldownWorldDays", ConfigLayout.Dungeon, "Meadows Dungeon CD");
            Move(OldActivities, "MoltenChasmCooldownWorldDays", ConfigLayout.Dungeon, "BF Dungeon CD");
            Move(OldActivities, "DrownedCryptCooldownWorldDays", ConfigLayout.Dungeon, "Swamp Dungeon CD");
            Move(OldActivities, "RimeguardCavesCooldownWorldDays", ConfigLayout.Dungeon, "Mountain Dungeon CD");
            // Example: "Hunting Tasks - Swamp" moves key by key to Tasks("Swamp"), with the key
            // names unchanged.
            foreach (string biome in ConfigLayout.Biomes) MoveSection("Hunting Tasks - " + biome, ConfigLayout.Tasks(biome));
            Move("PathOfValheiman", "ContractLevelPercent", ConfigLayout.PathOfValheiman, "Tasks");
            Move("PathOfValheiman", "LegendaryContractLevelPercent", ConfigLayout.PathOfValheiman, "Legendary Tasks");
            Move("PathOfValheiman", "CargoPercentPerPoint", ConfigLayout.PathOfValheiman, "Cargo per reputation point");
            // An item source saved as Auto becomes Quests before the section moves.
            ConfigDefinition source = new("Roots and Remedies - Garden, Plants, Items", "Items - ItemSource");
            // Rewritten in place under the old section, so the MoveSection that follows carries
            // "Quests".
            if (old.TryGetValue(source, out string sourceValue) && sourceValue.Trim() == "Auto")
                old[source] = "Quests";
            MoveSection("Roots and Remedies - Garden, Plants, Items", ConfigLayout.Roots);
            MoveSection("Sea", ConfigLayout.Sea);
            // One pirate setting split in two: each half takes the old value unless it is already set.
            ConfigDefinition pirates = new(ConfigLayout.Sea, "Pirates");
            if (old.TryGetValue(pirates, out string pirateWording))
            {
                old.Remove(pirates);
                foreach (string key in new[] { "PiratesWithCargo", "PiratesWithoutCargo" })
                {
                    ConfigDefinition to = new(ConfigLayout.Sea, key);
                    if (!old.ContainsKey(to)) old[to] = pirateWording;
                }
                ++moved;
            }

            // Old trader lines go to the General section under new key names.
            Move(OldTrader, "QuestLogKey", ConfigLayout.General, "QuestLog Keybind");
            Move(OldTrader, "ShopStock - EnhancementOffers", ConfigLayout.General, "Shop Scrolls Stock");
            Move(OldTrader, "TrainingDummy - SkillGainMultiplier", ConfigLayout.General, "TrainingDummy skill");
            Move(OldTrader, "LegendaryTrader - ActiveWorldDays", ConfigLayout.General, "LegendaryTrader days");
            Move(OldTrader, "LegendaryTrader - RevealDistance", ConfigLayout.General, "LegendaryTrader RevealDistance");
            // Lines that are no longer settings.
            foreach (string section in new[] { "Quests", OldTrader })
                old.Remove(new ConfigDefinition(section, "TraderCooldownWorldDays"));
            old.Remove(new ConfigDefinition(OldTrader, "Weight"));
            old.Remove(new ConfigDefinition(OldTrader, "MaxCarried"));

            // Logged only when at least one value was written.
            if (moved > 0) Plugin.Log.LogInfo("Config: " + moved + " setting(s) of the older layout moved to the new sections.");
        }
    }
}
