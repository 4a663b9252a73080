using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using ObriNia;
using ObriNia.Crafting;
using ObriNia.Dungeons;
using TMPro;
using ImmersiveTrader.Armor;
using ImmersiveTrader.Chains;
using ImmersiveTrader.Depots;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using ImmersiveTrader.Mounts;
using ImmersiveTrader.Weapons;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The Traders' bench for the parts only traders make. Once a player has climbed in reputation
    /// with a trader he can use his bench, and what he can make depends on where the bench stands:
    /// his standing with the trader of the camp it stands in or beside.
    /// </summary>
    internal static class TraderTable
    {
        internal const string StationName = "$it_traders_bench";
        internal const int MinReputation = 2;

        // Five of a trader's shards make one of his cores, and a core breaks back into three shards.
        internal const int ShardsPerCore = 5;
        internal const int ShardsPerBrokenCore = 3;
        internal const int DecorationsReputation = 4;

        /// <summary>The Utilities tab: what only traders make here and nothing else makes at all.</summary>
        internal const int UtilitiesPage = 4;

        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });

        private static readonly Dictionary<string, string> TrophyOf = new Dictionary<string, string>
        {
            ["Meadows"] = "TD_TrophyCryptWarden",
            ["BlackForest"] = "TD_TrophyWarrior",
            ["Swamp"] = "TD_TrophyMire",
            ["Mountains"] = "TD_TrophyFrostGuardian"
        };

        private static readonly Dictionary<int, string> TraderOfStation = new Dictionary<int, string>();

        /// <summary>Puts the bench's name into the game's words.</summary>
        internal static void AddWords(Localization localization)
        {
            if (localization == null)
            {
                return;
            }

            // AddWord is looked up by reflection. If the game lacks it, the bench keeps showing
            // its raw token and nothing throws.
            if (AddWord is null)
            {
                Plugin.Log.LogWarning("The game's Localization.AddWord was not found: the Traders bench shows its token.");
                return;
            }

            try
            {
                // The word is added without the leading '$', since the token shown in game is "$"
                // plus the key.
                AddWord.Invoke(localization, new object[] { StationName.TrimStart('$'), Tr.T("Traders bench") });
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("The Traders bench's name could not be put into the game's words: " + exception.Message);
            }
        }

        /// <summary>Tells the shared crafting-station layer what this bench is and what it may carry.</summary>
        internal static void Define()
        {
            // The shared layer logs through this plugin's log, so set it before Register.
            ObriNia.Crafting.Stations.Log = (ManualLogSource)Plugin.Log;

            StationDef definition = new StationDef();
            definition.Name = StationName;
            definition.Icon = () => TraderWorkbench.Icon;
            definition.RecipePrefix = "IT_Table_";
            definition.Refusal = Refusal;
            definition.HoverNote = Note;
            definition.Recipes = Recipes;
            definition.LevelOf = StationLevel;
            definition.ExtraTab = () => Tr.T("Ship upgrade").ToUpperInvariant();
            definition.ExtraWindow = ShipAddons.Window;
            definition.ExtraTabPage = 2;
            // Page numbers are indexes into Pages below: 2 is Ship upgrades and 3 is Cores.
            // UtilitiesPage (4) also relies on this order, so reordering Pages moves all three.
            definition.DefaultPage = 3;

            // What a trader makes here, by what it is. Armours first, as at every bench.
            definition.Pages = new[]
            {
                new ObriNia.Crafting.Page { Topic = () => Tr.T("Armors"), Text = () => string.Empty, Icon = ArmorIcon, AsIs = true, Has = ObriNia.Crafting.Page.IsArmor },
                new ObriNia.Crafting.Page { Topic = () => Tr.T("Decorations"), Text = () => string.Empty, Icon = DecorIcon, AsIs = true, Has = IsDecorationRecipe },
                new ObriNia.Crafting.Page { Topic = () => Tr.T("Ship upgrades"), Text = () => string.Empty, Icon = ShipIcon, AsIs = true, Has = IsShipPageRecipe },
                new ObriNia.Crafting.Page { Topic = () => Tr.T("Cores"), Text = () => string.Empty, Icon = CoreIcon, AsIs = true, Has = r => !ObriNia.Crafting.Page.IsArmor(r) && !IsDecorationRecipe(r) && !IsShipPageRecipe(r) && !IsUtilityRecipe(r) },
                new ObriNia.Crafting.Page { Topic = () => Tr.T("Utilities"), Text = () => string.Empty, Icon = UtilityIcon, AsIs = true, Has = IsUtilityRecipe }
            };

            ObriNia.Crafting.Stations.Register(definition);
        }

        /// <summary>What belongs on the Decorations tab: the scrolls of carvings and banners.</summary>
        private static bool IsDecorationRecipe(Recipe recipe)
        {
            return Carvings.IsScrollRecipe(recipe) || Banners.IsScrollRecipe(recipe);
        }

        /// <summary>
        /// What no other bench makes at all: trophy chains, a depot to keep something safe in the
        /// world, and a rider's mount.
        /// </summary>
        private static bool IsUtilityRecipe(Recipe recipe)
        {
            return TrophyChains.IsRecipe(recipe) || Depots.Depot.IsRecipe(recipe) || MountsPart.IsRecipe(recipe);
        }

        /// <summary>Gives a copy of a bench this bench's identity.</summary>
        internal static void Attach(GameObject copy)
        {
            AddWords(Localization.instance);
            ObriNia.Crafting.Stations.Attach(copy, StationName);
        }

        /// <summary>The Armour tab's icon.</summary>
        private static Sprite ArmorIcon()
        {
            return EmbeddedAssets.LoadSprite("IT.QuestIcons.table_tab_armor.png", "IT_TableTabArmor", TextureWrapMode.Clamp, "Missing icon for the table's Armor tab.");
        }

        /// <summary>The Decorations tab's icon.</summary>
        private static Sprite DecorIcon()
        {
            return EmbeddedAssets.LoadSprite("IT.QuestIcons.table_tab_decor.png", "IT_TableTabDecor", TextureWrapMode.Clamp, "Missing icon for the table's Decorations tab.");
        }

        /// <summary>The Ship tab's icon.</summary>
        private static Sprite ShipIcon()
        {
            return EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.TabContracts.png", "IT_TableTabShip", TextureWrapMode.Clamp, "Missing icon for the table's Ship tab.");
        }

        /// <summary>The same icon the Decorations tab carries.</summary>
        internal static Sprite DecorationsIcon()
        {
            return DecorIcon();
        }

        /// <summary>The Utilities tab's icon.</summary>
        private static Sprite UtilityIcon()
        {
            return EmbeddedAssets.LoadSprite("IT.QuestIcons.table_tab_utility.png", "IT_TableTabUtility", TextureWrapMode.Clamp, "Missing icon for the table's Utilities tab.");
        }

        /// <summary>The Cores tab's icon.</summary>
        private static Sprite CoreIcon()
        {
            return EmbeddedAssets.LoadSprite("IT.QuestIcons.table_tab_core.png", "IT_TableTabCore", TextureWrapMode.Clamp, "Missing icon for the table's Core tab.");
        }

        /// <summary>The trader this bench answers to: the camp it stands in or the nearest one, or none at all out in the world.</summary>
        private static string TraderOf(CraftingStation station)
        {
            // A camp the bench stands inside wins over a nearer one. Only without a parent camp is
            // the nearest within 80 units used. With neither, the result is the empty string,
            // never null.
            TraderCampBlueprint camp = station.GetComponentInParent<TraderCampBlueprint>()
                ?? TraderCampBlueprint.Nearest(station.transform.position, 80f);
            return camp != null ? camp.TraderId : string.Empty;
        }

        /// <summary>Names the trader of the bench the player is working at, for another system that uses the bench's rule.</summary>
        internal static string TraderHere(Player player)
        {
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            // Only benches named as this station count. Any other station gives the empty string.
            return station != null && station.m_name == StationName ? TraderOf(station) : string.Empty;
        }

        private static string NameOf(string trader)
        {
            // An unknown trader is named by his id.
            return TraderRegistry.Traders.FirstOrDefault(t => t.Id == trader)?.Name ?? trader;
        }

        /// <summary>
        /// A player's standing with a trader. In multiplayer it is known on the server, so a client
        /// knows it only once it has a cached answer.
        /// </summary>
        private static int LevelWith(Player player, string trader, out bool known)
        {
            // A server or single player always counts as known. A client counts as known only once
            // a cached answer exists. The level is read either way, so callers must check known
            // before trusting it.
            known = ZNet.instance == null || ZNet.instance.IsServer()
                || MultiplayerNetwork.TryGetCachedReputation(player, trader, out _);
            return TraderReputation.GetLevel(player, trader);
        }

        /// <summary>Whether a player may craft at this bench, and if not, what it needs from him.</summary>
        private static string Refusal(CraftingStation station, Player player)
        {
            string trader = TraderOf(station);
            // A bench with no camp in reach has no trader, so it refuses nobody.
            if (trader.Length == 0)
            {
                return null;
            }

            int level = LevelWith(player, trader, out bool known);
            // An unknown standing refuses use even when the level read is high enough. The player
            // sees the checking message until the cache fills.
            if (known && level >= MinReputation)
            {
                return null;
            }

            return known
                ? Tr.F("{0} does not let you use the bench yet. It needs reputation level {1}.", NameOf(trader), MinReputation)
                : Tr.F("Checking your standing with {0}. Try again in a moment.", NameOf(trader));
        }

        private static string Note(CraftingStation station)
        {
            string trader = TraderOf(station);
            Player player = Player.m_localPlayer;
            if (trader.Length == 0 || player == null)
            {
                return null;
            }

            int level = LevelWith(player, trader, out bool known);
            return known && level < MinReputation ? Tr.F("Needs reputation level {0} with {1}.", MinReputation, NameOf(trader)) : null;
        }

        /// <summary>Whether this player's trader does decorations: reputation four or better there.</summary>
        private static bool DecorationsAllowed(Player player)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                // With no trader the bench always allows decorations. Without a current station it
                // never does.
                return true;
            }

            int level = LevelWith(player, trader, out bool known);
            return known && level >= DecorationsReputation;
        }

        /// <summary>The bench's level: the local player's reputation with its trader.</summary>
        private static int StationLevel(CraftingStation station)
        {
            Player player = Player.m_localPlayer;
            if (player == null || station == null)
            {
                // With no player, no station or no trader, the level is 5. That meets every
                // MinLevel set here (1 to 4), so such a bench holds nothing back.
                return 5;
            }

            int instance = station.GetInstanceID();
            // The trader is cached by Unity instance id so the camp search runs once per bench. An
            // empty answer is not stored, so a bench that finds no camp searches again on the next
            // call.
            if (!TraderOfStation.TryGetValue(instance, out string trader))
            {
                trader = TraderOf(station);
                if (trader.Length > 0)
                {
                    TraderOfStation[instance] = trader;
                }
            }

            return trader.Length > 0 ? LevelWith(player, trader, out _) : 5;
        }

        /// <summary>What a player stands with the bench's trader, to the decoration part.</summary>
        internal static int StandingWith(Player player, string trader, out bool known)
        {
            return LevelWith(player, trader, out known);
        }

        /// <summary>Whether a recipe is a ship repair kit.</summary>
        internal static bool IsKitRecipe(Recipe recipe)
        {
            return recipe != null && recipe.m_item != null && recipe.m_item.gameObject.name == "IT_ShipRepairKit";
        }

        /// <summary>Whether a recipe belongs on the table's Ship tab: one of its upgrades, or the kit that mends it.</summary>
        internal static bool IsShipPageRecipe(Recipe recipe)
        {
            return IsShipRecipe(recipe) || IsKitRecipe(recipe);
        }

        /// <summary>Whether a recipe's result is a ship's upgrade, for the table to put on the Ship tab.</summary>
        internal static bool IsShipRecipe(Recipe recipe)
        {
            return recipe != null && recipe.m_item != null && ShipUpgrades.Find(recipe.m_item.gameObject.name) != null;
        }

        /// <summary>The biome tiers of the named biomes the table knows, in the order given.</summary>
        private static List<int> Tiers(IEnumerable<string> biomes)
        {
            // Names not in ShipUpgrades.Biomes are dropped. The rest keep the given order.
            return biomes.Select(b => Array.IndexOf(ShipUpgrades.Biomes, b)).Where(i => i >= 0).ToList();
        }

        /// <summary>
        /// Why a ship upgrade at this level cannot be made here, for the recipe's line in the table:
        /// a part is made only by traders of its biomes, and each level needs its own reputation.
        /// </summary>
        internal static string ShipDenial(Player player, ShipUpgrade upgrade, int level)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return null;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                return null;
            }

            TraderDefinition t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == trader);
            List<string> allowed = ShipUpgrades.AllowedBiomes(upgrade, level);
            // Legendary traders never make ship parts. Neither does any trader whose biome tier is
            // not among the upgrade's allowed biomes at this level. In both cases the message
            // lists those biomes.
            if (t == null || t.IsLegendary || !Tiers(allowed).Contains(t.BiomeTier))
            {
                return Tr.F("Only the traders of {0} make this.", string.Join(", ", allowed.Select(ShipUpgrades.BiomeName)));
            }

            int standing = LevelWith(player, trader, out bool known);
            int needed = ShipUpgrades.Reputation(upgrade.Part, level);
            // The biome check comes first, so the wrong trader gets the "only the traders of"
            // message even while reputation is still being checked.
            if (!known)
            {
                return Tr.F("Checking your standing with {0}. Try again in a moment.", NameOf(trader));
            }

            return standing >= needed ? null : Tr.F("Needs reputation level {0} with {1}.", needed, NameOf(trader));
        }

        /// <summary>Whether a ship upgrade at this level belongs at this bench and not another place's.</summary>
        internal static bool ShipAllowedHere(Player player, ShipUpgrade upgrade, int level)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                return true;
            }

            TraderDefinition t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == trader);
            return t != null && !t.IsLegendary && Tiers(ShipUpgrades.AllowedBiomes(upgrade, level)).Contains(t.BiomeTier);
        }

        /// <summary>The reputation line for a ship upgrade here, with whether it is met at this level.</summary>
        internal static string ShipReputationLine(Player player, ShipUpgrade upgrade, int level, out bool met)
        {
            met = true;
            CraftingStation station = player.GetCurrentCraftingStation();
            string trader = station != null ? TraderOf(station) : string.Empty;
            if (trader.Length == 0)
            {
                return null;
            }

            int standing = LevelWith(player, trader, out bool known);
            int needed = ShipUpgrades.Reputation(upgrade.Part, level);
            // An unknown standing counts as not met. The line is still returned so it can be
            // shown.
            met = known && standing >= needed;
            return Tr.F("Needs reputation level {0} with {1}.", needed, NameOf(trader));
        }

        /// <summary>Whether a ship's upgrade is shown at this bench at all, before reputation is counted.</summary>
        private static bool ShipVisible(Player player, ShipUpgrade upgrade)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            // A ship lantern is only offered on the upgrade tab.
            if (upgrade.Part == ShipPart.Lantern && (InventoryGui.instance == null || !InventoryGui.instance.InUpradeTab()))
            {
                return false;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                return true;
            }

            TraderDefinition t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == trader);
            // Visibility uses the level-1 biomes only. Higher levels are judged later by
            // ShipDenial.
            return t != null && !t.IsLegendary && Tiers(ShipUpgrades.AllowedBiomes(upgrade, 1)).Contains(t.BiomeTier);
        }

        /// <summary>The upgrades of a ship, every level and part, at the traders' bench.</summary>
        private static IEnumerable<RecipeDef> ShipRecipes(ObjectDB db)
        {
            foreach (ShipUpgrade upgrade in ShipUpgrades.All().Where(x => x.Level == 1))
            {
                // Its result, then what each quality level of it costs.
                ItemDrop result = db.GetItemPrefab(upgrade.Prefab)?.GetComponent<ItemDrop>();
                if (result == null)
                {
                    continue;
                }

                List<KeyValuePair<ItemDrop, int[]>> costs = new List<KeyValuePair<ItemDrop, int[]>>();
                foreach ((string Prefab, int[] Amounts) in ShipUpgrades.CostsFor(upgrade))
                {
                    ItemDrop prefab = db.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>();
                    if (prefab == null)
                    {
                        MissingCost("Ship upgrade " + upgrade.Prefab, Prefab);
                        // One missing ingredient drops every cost of the upgrade. The empty list
                        // then skips the recipe, so no upgrade is ever offered with a partial
                        // cost.
                        costs.Clear();
                        break;
                    }

                    costs.Add(new KeyValuePair<ItemDrop, int[]>(prefab, Amounts));
                }

                if (costs.Count == 0)
                {
                    continue;
                }

                // This is a per-iteration copy for the Allowed lambda, so each recipe checks its
                // own upgrade when the lambda runs later.
                ShipUpgrade captured = upgrade;
                yield return new RecipeDef
                {
                    Key = "Ship_" + upgrade.Id,
                    Result = result,
                    CostsByQuality = costs.ToArray(),
                    Known = true,
                    MinLevel = upgrade.Part == ShipPart.Lantern ? 1 : ShipUpgrades.Reputation(upgrade.Part, 1),
                    // Shown only where the trader's tier makes it.
                    Allowed = p => ShipVisible(p, captured)
                };
            }

            // Its repair kit, at the same bench.
            ItemDrop kit = db.GetItemPrefab("IT_ShipRepairKit")?.GetComponent<ItemDrop>();
            List<KeyValuePair<ItemDrop, int>> kitCosts = new List<KeyValuePair<ItemDrop, int>>();
            foreach ((string Prefab, int Amount) cost in ShipRepairKit.Cost)
            {
                ItemDrop prefab = db.GetItemPrefab(cost.Prefab)?.GetComponent<ItemDrop>();
                if (prefab == null)
                {
                    MissingCost("Ship repair kit", cost.Prefab);
                    // Any missing ingredient empties the list, so the kit is left out rather than
                    // made cheaper.
                    kitCosts.Clear();
                    break;
                }

                kitCosts.Add(new KeyValuePair<ItemDrop, int>(prefab, cost.Amount));
            }

            if (kit != null && kitCosts.Count > 0)
            {
                yield return new RecipeDef
                {
                    Key = "Ship_kit",
                    Result = kit,
                    Costs = kitCosts.ToArray(),
                    Known = true,
                    MinLevel = 2
                };
            }
        }

        /// <summary>Logs a cost that could not be found; in the main menu's database only as a debug line.</summary>
        private static void MissingCost(string what, string prefab)
        {
            string line = what + ": the item '" + prefab + "' of its cost does not exist; the recipe is left out.";
            if (ZNetScene.instance != null)
            {
                Plugin.Log.LogWarning(line);
            }
            else
            {
                // The main menu builds a database without ZNetScene, where missing items are
                // expected. Only in a world is it a warning.
                Plugin.Log.LogDebug(line + " (the main menu's database: made again when a world is entered)");
            }
        }

        /// <summary>A new language brings its own words, so the bench's name is put in after it.</summary>
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        internal static class LanguagePatch
        {
            internal static void Postfix(Localization __instance)
            {
                AddWords(__instance);
            }
        }

        /// <summary>Whether this bench's trader is of exactly the given biome tier.</summary>
        internal static bool ArmorBiomeAllowed(Player player, int biomeTier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                return true;
            }

            TraderDefinition t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == trader);
            // This needs the exact tier. BiomeAtLeast below accepts any tier at or above it. Both
            // always pass with no trader and never pass with no station.
            return t != null && !t.IsLegendary && t.BiomeTier == biomeTier;
        }

        /// <summary>Whether a player may use the bench's higher-tier recipes: at or above the given tier.</summary>
        internal static bool BiomeAtLeast(Player player, int biomeTier)
        {
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null)
            {
                return false;
            }

            string trader = TraderOf(station);
            if (trader.Length == 0)
            {
                return true;
            }

            TraderDefinition t = TraderRegistry.Traders.FirstOrDefault(x => x.Id == trader);
            return t != null && !t.IsLegendary && t.BiomeTier >= biomeTier;
        }

        /// <summary>A ship's upgrade can only be made where the bench's trader allows it.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        internal static class ShipRequirementsPatch
        {
            internal static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
            {
                // The check adds no demands when the result is already false, for discovery
                // checks, for non-ship recipes or under the no-cost cheat. It can only turn true
                // into false.
                if (!__result || discover || !IsShipRecipe(recipe) || __instance.NoCostCheat())
                {
                    return;
                }

                ShipUpgrade upgrade = ShipUpgrades.Find(recipe.m_item.gameObject.name);
                if (upgrade != null && ShipDenial(__instance, upgrade, qualityLevel) != null)
                {
                    __result = false;
                }
            }
        }

        /// <summary>Puts a ship upgrade's reputation note beside its effects in the recipe's text.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
        internal static class ShipDescriptionPatch
        {
            internal static void Postfix(InventoryGui __instance)
            {
                try
                {
                    Player player = Player.m_localPlayer;
                    if (player == null || __instance.m_recipeDecription == null)
                    {
                        return;
                    }

                    object selected = Traverse.Create(__instance).Field("m_selectedRecipe").GetValue();
                    if (selected == null)
                    {
                        return;
                    }

                    Traverse traverse = Traverse.Create(selected);
                    // The selected recipe entry is read through a field first, then a property of
                    // the same name, so either shape works.
                    Recipe recipe = traverse.Field("Recipe").GetValue<Recipe>() ?? traverse.Property("Recipe").GetValue<Recipe>();
                    ItemDrop.ItemData item = traverse.Field("ItemData").GetValue<ItemDrop.ItemData>() ?? traverse.Property("ItemData").GetValue<ItemDrop.ItemData>();
                    if (recipe == null || !IsShipRecipe(recipe))
                    {
                        return;
                    }

                    ShipUpgrade upgrade = ShipUpgrades.Find(recipe.m_item.gameObject.name);
                    if (upgrade == null)
                    {
                        return;
                    }

                    // An item already held is upgraded to the next quality, so quality 2 is
                    // checked as level 3. With no item the level is 1.
                    string note = ShipDenial(player, upgrade, item != null ? item.m_quality + 1 : 1);
                    if (note != null)
                    {
                        __instance.m_recipeDecription.text = __instance.m_recipeDecription.text + "\n\n<color=#ff6a5a>" + note + "</color>";
                    }
                }
                catch (Exception exception)
                {
                    LogLimit.Warn((ManualLogSource)Plugin.Log, "ship.description", "The ship upgrade's note could not be added: " + exception.Message);
                }
            }
        }

        /// <summary>Everything made at the bench: ship upgrades, armour, weapons, cores, utilities and decorations.</summary>
        private static IEnumerable<RecipeDef> Recipes(ObjectDB db)
        {
            foreach (RecipeDef recipe in ShipRecipes(db))
            {
                yield return recipe;
            }

            // The trader's armour and weapons.
            foreach (RecipeDef recipe in ArmorRecipes.All(db))
            {
                yield return recipe;
            }

            foreach (RecipeDef recipe in WeaponSets.All(db))
            {
                yield return recipe;
            }

            // Each trader's core: made from five of his shards, or from his boss's trophy.
            foreach (RelicDefinition relic in RelicCatalog.All.Where(c => c.Kind == RelicKind.Core))
            {
                // Core relic ids are read as the trader's id followed by "Core", so "SwampCore"
                // gives "Swamp". An id shorter than four characters makes Substring throw and
                // stops the whole recipe list.
                string trader = relic.Id.Substring(0, relic.Id.Length - "Core".Length);

                ItemDrop core = db.GetItemPrefab(relic.Prefab)?.GetComponent<ItemDrop>();
                ItemDrop shard = db.GetItemPrefab("IT_" + trader + "Shard")?.GetComponent<ItemDrop>();
                if (core == null || shard == null)
                {
                    continue;
                }

                yield return new RecipeDef
                {
                    Key = trader + "_Shards",
                    Result = core,
                    Ingredient = shard,
                    Amount = ShardsPerCore
                };

                // The core broken back into shards.
                yield return new RecipeDef
                {
                    Key = trader + "_Break",
                    Result = shard,
                    Ingredient = core,
                    Amount = 1,
                    ResultAmount = ShardsPerBrokenCore,
                    Silent = true
                };

                if (TrophyOf.TryGetValue(trader, out string boss))
                {
                    // The trophy recipe is added only if the trophy item exists. The shard recipes
                    // above are made either way.
                    ItemDrop trophy = db.GetItemPrefab(Host.Id(boss))?.GetComponent<ItemDrop>();
                    if (trophy != null)
                    {
                        yield return new RecipeDef
                        {
                            Key = trader + "_Trophy",
                            Result = core,
                            Ingredient = trophy,
                            Amount = 1
                        };
                    }
                }
            }

            // What only traders make: trophy chains, depots and mounts, for the Utilities tab.
            foreach (RecipeDef recipe in TrophyChains.Recipes(db))
            {
                yield return recipe;
            }

            foreach (RecipeDef recipe in Depots.Depot.Recipes(db))
            {
                yield return recipe;
            }

            foreach (RecipeDef recipe in MountsPart.Recipes(db))
            {
                yield return recipe;
            }

            // The banners, on the Decorations tab: a biome's banner from one of its cores at a bench
            // of that biome's tier, the common one from a shard of each of the first three traders.
            foreach (Banners.Kind kind in Banners.Kinds)
            {
                ItemDrop scroll = Banners.Scroll(db, kind.Key);
                if (scroll == null)
                {
                    continue;
                }

                if (kind.Biome.Length > 0)
                {
                    ItemDrop core = db.GetItemPrefab("IT_" + kind.Biome + "Core")?.GetComponent<ItemDrop>();
                    if (core == null)
                    {
                        continue;
                    }

                    // This copies the tier into a local so each banner's Allowed lambda keeps its
                    // own kind's tier.
                    int tier = kind.Tier;
                    yield return new RecipeDef
                    {
                        Key = "Banner_" + kind.Key,
                        Result = scroll,
                        Ingredient = core,
                        Amount = 1,
                        Known = true,
                        MinLevel = 3,
                        Allowed = p => ArmorBiomeAllowed(p, tier)
                    };
                }
                else
                {
                    List<KeyValuePair<ItemDrop, int>> costs = new List<KeyValuePair<ItemDrop, int>>();
                    foreach (string traderId in new[] { "Meadows", "BlackForest", "Swamp" })
                    {
                        ItemDrop shard = db.GetItemPrefab("IT_" + traderId + "Shard")?.GetComponent<ItemDrop>();
                        if (shard != null)
                        {
                            costs.Add(new KeyValuePair<ItemDrop, int>(shard, 1));
                        }
                    }

                    // The common banner needs all three shards. If any is missing it is left out
                    // rather than made cheaper.
                    if (costs.Count != 3)
                    {
                        continue;
                    }

                    yield return new RecipeDef
                    {
                        Key = "Banner_" + kind.Key,
                        Result = scroll,
                        Costs = costs.ToArray(),
                        Known = true,
                        MinLevel = 2
                    };
                }
            }

            // Each carving's scroll from a trader's core, at a bench of that trader's own tier and
            // with enough reputation there for decorations.
            foreach (RelicDefinition relic in RelicCatalog.All.Where(c => c.Kind == RelicKind.Core))
            {
                string traderId = relic.Id.Substring(0, relic.Id.Length - "Core".Length);
                // Carvings look the trader up in ShipUpgrades.Biomes by the lowercased id, and the
                // index found there is the tier the bench must have. A trader not in that list
                // gets -1 and gets no carvings.
                int tier = Array.IndexOf(ShipUpgrades.Biomes, traderId.ToLowerInvariant());
                if (tier < 0)
                {
                    continue;
                }

                ItemDrop ingredient = db.GetItemPrefab(relic.Prefab)?.GetComponent<ItemDrop>();
                if (ingredient == null)
                {
                    continue;
                }

                foreach ((string kind, _) in Carvings.Kinds)
                {
                    ItemDrop scroll = Carvings.Scroll(db, kind);
                    if (scroll == null)
                    {
                        continue;
                    }

                    yield return new RecipeDef
                    {
                        Key = "Carving_" + kind + "_" + traderId,
                        Result = scroll,
                        Ingredient = ingredient,
                        Amount = 1,
                        Known = true,
                        MinLevel = 4,
                        Allowed = p => DecorationsAllowed(p) && ArmorBiomeAllowed(p, tier)
                    };
                }
            }
        }
    }
}
