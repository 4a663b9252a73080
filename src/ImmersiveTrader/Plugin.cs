using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ImmersiveTrader
{
    /// <summary>
    /// The plug-in BepInEx loads: binds the settings, starts every part, applies the Harmony patches once and
    /// drives the per-frame work.
    /// </summary>
    [BepInPlugin(Guid, "Immersive Trader", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "welbevik.immersivetrader";
        internal const string Version = "1.6.6";

        internal static ItLog Log;
        internal static ConfigFile SettingsFile;
        internal static Harmony Harmony;

        internal static ConfigEntry<EnhancementStockMode> EnhancementOffers;
        internal static ConfigEntry<bool> BlockProfession;
        internal static ConfigEntry<bool> SeneaLQuestLogTab;
        internal static ConfigEntry<bool> FirefliesEnabled;
        internal static ConfigEntry<bool> ScrollEffectsEnabled;
        internal static ConfigEntry<bool> CampDomesEnabled;
        internal static ConfigEntry<int> MietegActiveWorldDays;
        internal static ConfigEntry<float> MietegRevealDistance;
        internal static ConfigEntry<float> ContractLevelPercent;
        internal static ConfigEntry<float> LegendaryContractLevelPercent;
        internal static ConfigEntry<float> CargoPercentPerPoint;
        internal static ConfigEntry<float> SeaContractLevelPercent;

        private void Awake()
        {
            Log = new ItLog(Logger);
            SettingsFile = Config;
            Harmony = new Harmony(Guid);
            ReportErrors.Start();
            ConfigPersistence.BeforeBind(Config);
            Bind(Config);
            ActivitySettings.Bind(Config);
            AfkTraining.DummyConfig.Bind(Config);
            // quests: the module (config, runners, RPCs, prefab hooks) and RuneheimUI's quest page
            Quests.QuestModule.Init(this);
            RuneheimQuestLog.Setup();
            // roots and remedies (foods, plants, garden; registered once the game's prefabs exist), armour sets, item kit, weapons
            Roots.RootsModule.Bind(Config);
            Roots.RootsModule.Init(this);
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Roots.RootsModule.Register;
            Armor.ArmorSets.Start();
            ObriNia.ItemKit.Kit.Start();
            Weapons.WeaponSets.Start(gameObject);
            Dungeons.Module.Init(this);
            // pack: the pack animals' keys, their bar and upkeep (PackManager) and their items
            Mounts.MountsPart.Start(this);
            // bench: enhancement scrolls and relics first (the ship, banner and carving scrolls copy the embers scroll), then
            // banners, carvings, ship upgrades, scroll effects, shells, depots, trophy chains and the traders' bench
            EnhancementScrollItems.Start();
            RelicItems.Start();
            Banners.Start(this);
            Carvings.Start(this);
            ShipUpgrades.Start(this);
            ScrollEffects.Start(this);
            // the shells put their effect into the world's object database, so they are made once it exists
            void Shells() { Jotunn.Managers.ItemManager.OnItemsRegistered -= Shells; ShellItems.Register(); }
            Jotunn.Managers.ItemManager.OnItemsRegistered += Shells;
            Depots.Depot.Start();
            Chains.TrophyChains.Start();
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += TraderWorkbench.Register;
            TraderTable.Define();
            // sea: events, pirates, Rowan and the dens (patches its own classes)
            SeaPart.Start(this, Harmony);
            ConfigPersistence.AfterBind(Config);
            ConfigSections.Start(Config);

            HubPart.Register();
            ObriNia.ModReport.RegisterCommand();
            ItCommand.Register();
            WorldStore.Register();
            // contracts: the cargo routes, then the contract scrolls and shipments once the game's prefabs exist
            RewardRegistry.Initialize();
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += ContractRegistry.Register;
            Jotunn.Managers.ItemManager.OnItemsRegistered += RewardRegistry.Validate;
            // camps: the camp and Mieteg site locations and the trader NPCs
            CampLocations.Register();
            Patch();
            ObriNia.Compat.Report(Logger, "ImmersiveTrader");
            ObriNia.HubConsole.PrintStart();
        }

        private static void Bind(ConfigFile config)
        {
            const string general = ConfigLayout.General, visual = ConfigLayout.Visual, pov = ConfigLayout.PathOfValheiman;
            EnhancementOffers = config.Bind(general, "Shop Scrolls Stock", EnhancementStockMode.Any,
                new ConfigDescription("Which enhancement scrolls the traders' shops offer.", null, ConfigLayout.Attr(0, true)));
            MietegActiveWorldDays = config.Bind(general, "LegendaryTrader days", 3,
                new ConfigDescription("World days Legendary Mieteg stays at one site before he moves on.", new AcceptableValueRange<int>(1, 30), ConfigLayout.Attr(0, true)));
            MietegRevealDistance = config.Bind(general, "LegendaryTrader RevealDistance", 300f,
                new ConfigDescription("Metres within which Legendary Mieteg is revealed on the map.", new AcceptableValueRange<float>(50f, 2000f), ConfigLayout.Attr(0, true)));
            FirefliesEnabled = config.Bind(visual, "Fireflies", true, new ConfigDescription("Fireflies over the trader camps at night.", null, ConfigLayout.Attr(0)));
            ScrollEffectsEnabled = config.Bind(visual, "Scroll effects", true, new ConfigDescription("The visual effects of active enhancement scrolls.", null, ConfigLayout.Attr(0)));
            CampDomesEnabled = config.Bind(visual, "Camp domes", true, new ConfigDescription("The dome shown over a trader camp's safe zone.", null, ConfigLayout.Attr(0)));
            ContractLevelPercent = config.Bind(pov, "Tasks", 10f,
                new ConfigDescription("Percent of a level paid as experience for a hunting task.", new AcceptableValueRange<float>(0f, 100f), ConfigLayout.Attr(0, true)));
            LegendaryContractLevelPercent = config.Bind(pov, "Legendary Tasks", 20f,
                new ConfigDescription("Percent of a level paid as experience for a legendary trader's task.", new AcceptableValueRange<float>(0f, 100f), ConfigLayout.Attr(0, true)));
            CargoPercentPerPoint = config.Bind(pov, "Cargo per reputation point", 2f,
                new ConfigDescription("Percent of a level paid per reputation point of a delivered cargo.", new AcceptableValueRange<float>(0f, 100f), ConfigLayout.Attr(0, true)));
            SeaContractLevelPercent = config.Bind(pov, "Sea Contracts", 15f,
                new ConfigDescription("Percent of a level paid as experience for a sea contract.", new AcceptableValueRange<float>(0f, 100f), ConfigLayout.Attr(0, true)));
            BlockProfession = config.Bind("Compatibility", "BlockPlayersWithProfession", false,
                new ConfigDescription("Traders, boards and caravans turn away a player who holds a ValheimProfessions profession.", null, ConfigLayout.Attr(0, true)));
            SeneaLQuestLogTab = config.Bind("Compatibility", "SeneaLQuestLogTab", true,
                new ConfigDescription("The Quest Log gets a tab in SeneaL's character window.", null, ConfigLayout.Attr(0)));
        }

        // Every patch class of the assembly, once; those the sea and den parts and the item kit apply themselves are left to them.
        private static void Patch()
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly())
                         .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                         .Where(t => t.Namespace != "ObriNia.Sea" && t.Namespace != "ObriNia.ItIsle" && t != typeof(ObriNia.ItemKit.GenderSwitch)))
            {
                try { Harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + type.FullName + " could not be applied: " + e.Message); }
            }
        }

        private void Update()
        {
            ObriNia.HubConsole.Tick();
            ConfigSections.Update();
            // pack: the training dummy's session and its window
            ObriNia.Dummy.Training.Tick();
            ObriNia.Dummy.Training.Hold();
            ObriNia.Dummy.TrainingWindow.Tick();
            // traders: the server watches its stock and price files
            CustomPrices.Tick();
            CustomStock.Tick();
            // contracts: the legendary trader's schedule (server picks his site, clients follow it)
            LegendaryMietegSchedule.Tick();
            // camps: the server places camps missing from an existing world and watches the placed ones
            if (ZoneSystem.instance != null) ExistingWorldCampGeneration.AutoForce(ZoneSystem.instance);
            CampWatchdog.Tick();
        }
    }
}
