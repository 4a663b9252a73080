/*
 * Holds the traders' task and cooldown settings as BepInEx config entries, all counted in world
 * days. Bind must run first: it creates every entry, including one kill-count entry per hunting
 * target listed in BiomeTargets. After that, BaseKills and PurchaseDays read the live values.
 * Before Bind runs, the fields are null, so any read of their Value throws.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ImmersiveTrader.Models;

namespace ImmersiveTrader
{
    /// <summary>
    /// The traders' tasks and their timing, all in world days.
    ///
    /// <para>Lifetime, cooldown and carried-per-trader are one set shared by
    /// every trader.</para>
    /// </summary>
    static class ActivitySettings
    {
        /// <summary>Kills a task asks, by the target's prefab. A prefab
        /// missing here keeps the task's own count.</summary>
        static readonly Dictionary<string, ConfigEntry<int>> Kills = [];

        /// <summary>
        /// Each of these stays null until Bind assigns it. The values are read through .Value, so
        /// edits to the config file take effect without rebinding.
        /// </summary>
        internal static ConfigEntry<int> HuntingTaskLifetime = null;
        internal static ConfigEntry<int> HuntingTaskCooldown = null;
        internal static ConfigEntry<int> HuntingTaskMaxCarried = null;
        internal static ConfigEntry<int> CargoLifetime = null;
        internal static ConfigEntry<int> CargoCooldown = null;
        internal static ConfigEntry<int> CargoMaxCarried = null;
        internal static ConfigEntry<int> SeaContractLifetime = null;
        internal static ConfigEntry<int> SeaContractCooldown = null;
        internal static ConfigEntry<int> ScrollPurchaseCooldown = null;
        internal static ConfigEntry<int> ForgottenCryptCooldown = null;
        internal static ConfigEntry<int> DrownedCryptCooldown = null;
        internal static ConfigEntry<int> MoltenChasmCooldown = null;
        internal static ConfigEntry<int> RimeguardCavesCooldown = null;

        internal static void Bind(ConfigFile config)
        {
            const string tasks = "Settings - Hunting tasks";
            // A minimum of 1 keeps a hunting task from expiring as soon as it is taken. Cargo
            // lifetime, by contrast, allows 0, meaning no limit.
            HuntingTaskLifetime = Int(tasks, "Duration (world days)", 7, 30, "World days to finish a hunting task, counted from the moment it is taken.", 1);
            HuntingTaskCooldown = Int(tasks, "Cooldown (world days)", 7, 20, "World days before the same task can be taken from this trader again. 0 = no wait.");
            HuntingTaskMaxCarried = Int(tasks, "Max carried per trader", 2, 10, "How many unfinished hunting tasks of one trader you can hold at once.", 1);

            // Each target gets its own entry in its biome's task section, with the table's count
            // as the default. Kills is keyed by target name alone, so a name that appeared under
            // two biomes would keep only the last entry bound. Kill counts have a minimum of 1.
            foreach ((string biome, (string target, int kills)[] targets) in BiomeTargets)
                foreach ((string target, int kills) in targets)
                    Kills[target] = Int(ConfigLayout.Tasks(biome), target, kills, 0,
                        $"Kills needed for a new {target} task, before the reputation discount.", 1);

            const string cargoes = "Settings - Cargo";
            CargoLifetime = Int(cargoes, "Duration (world days)", 7, 30, "World days to deliver a cargo, counted from the moment it is taken; then it is gone. 0 = no limit.");
            CargoCooldown = Int(cargoes, "Cooldown (world days)", 7, 20, "World days before the same cargo can be taken from this trader again. 0 = no wait.");
            CargoMaxCarried = Int(cargoes, "Max carried per trader", 2, 10, "How many undelivered cargoes of one trader you can hold at once.", 1);

            // Jeder Dungeon hat eine eigene Wartezeit, je Händler.
            const string dungeons = "Settings - Dungeon";
            // The config keys name the biome, while the descriptions name the dungeon. The order
            // values differ, so these settings sort apart in the settings list.
            ForgottenCryptCooldown = Int(dungeons, "Meadows Dungeon CD", 14, 40, "World days between visits to The Forgotten Crypt, at each trader. 0 = no wait.");
            MoltenChasmCooldown = Int(dungeons, "BF Dungeon CD", 14, 30, "World days between visits to The Molten Chasm, at each trader. 0 = no wait.");
            DrownedCryptCooldown = Int(dungeons, "Swamp Dungeon CD", 14, 20, "World days between visits to The Drowned Crypt, at each trader. 0 = no wait.");
            RimeguardCavesCooldown = Int(dungeons, "Mountain Dungeon CD", 14, 10, "World days between visits to The Rimeguard's Caves, at each trader. 0 = no wait.");

            const string seaContracts = "Settings - Contracts";
            SeaContractLifetime = Int(seaContracts, "Duration (world days)", 7, 20, "World days to finish a sea contract, counted from the moment it is taken.", 1);
            SeaContractCooldown = Int(seaContracts, "Cooldown (world days)", 14, 10, "World days before the same sea contract can be taken from this trader again. 0 = no wait.");

            const string general = "General Settings";
            ScrollPurchaseCooldown = Int(general, "Scroll purchase cooldown (world days)", 3, 50, "World days before the same scroll or ward can be bought from this trader again. 0 = no wait.");

            // This local function captures config and clamps every entry to the range from minimum
            // to 1,000,000. The order value and the flag go to ConfigLayout.Attr. Most callers
            // leave minimum at 0, which is why the descriptions can offer 0 as "no wait".
            ConfigEntry<int> Int(string section, string key, int value, int order, string description, int minimum = 0)
                => config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(minimum, 1000000), ConfigLayout.Attr(order, true)));
        }

        /// <summary>
        /// This table is the source of defaults for the per-target kill entries. Each row pairs a
        /// biome, which sets the config section, with its targets and their default kill counts.
        /// </summary>
        internal static readonly (string biome, (string target, int kills)[] targets)[] BiomeTargets =
        [
            ("Meadows",      [("Boar", 8),     ("Neck", 8),   ("Greyling", 8),   ("Deer", 6)]),
            ("Black Forest", [("Troll", 8),   ("Bjorn", 6),  ("Greydwarf_Shaman", 10), ("Greydwarf_Elite", 10), ("Greydwarf", 20), ("Skeleton", 8)]),
            ("Swamp",        [("Wraith", 6),   ("Abomination", 6), ("Surtling", 12), ("Blob", 12), ("Leech", 15), ("Draugr", 15), ("Skeleton_Swamps", 20)]),
            ("Mountains",    [("Fenring", 8),  ("Hatchling", 15), ("StoneGolem", 6), ("Wolf", 20), ("Skeleton_Mountains", 15), ("Ulv", 15)]),
            ("Plains",       [("Deathsquito", 12), ("GoblinBrute", 8), ("Lox", 10), ("BlobTar", 8), ("GoblinShaman", 8), ("Goblin", 20)]),
            ("Mistlands",    [("Seeker", 18),  ("SeekerBrute", 8), ("Gjall", 6), ("Tick", 10)]),
            ("Ashlands",     [("FallenValkyrie", 5), ("Morgen", 6), ("Charred_Melee", 15), ("Charred_Archer", 18), ("BlobLava", 8), ("Volture", 8), ("Charred_Mage", 5)]),
        ];

        /// <summary>The configured kill count for a task; a retired task
        /// keeps its own count.</summary>
        internal static int BaseKills(TraderActivityDefinition task)
            => task.Retired ? task.RequiredAmount : BaseKills(task.TargetPrefab, task.RequiredAmount);

        /// <summary>
        /// This looks up the configured count, or returns fallback for an unlisted prefab. For
        /// example, BaseKills("Boar", 3) gives the Boar entry's value (default 8), while an
        /// unlisted prefab with fallback 3 gives 3.
        /// </summary>
        internal static int BaseKills(string prefab, int fallback)
            => Kills.TryGetValue(prefab, out ConfigEntry<int> entry) ? entry.Value : fallback;

        /// <summary>World days before the same kind can be bought from a
        /// trader again; -1 for any other kind.</summary>
        internal static int PurchaseDays(string kind) => kind switch
        {
            "contract" => HuntingTaskCooldown.Value,
            "cargo" => CargoCooldown.Value,
            "scroll" => ScrollPurchaseCooldown.Value,
            _ => -1,
        };
    }
}
