// Stand-in for Jotunn.Configs (Jotunn.dll): the recipe, piece and requirement configs the mod fills in.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig() { }
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        // The game requirement, its item looked up among the registered and the game's prefabs; null when the item is unknown.
        internal Piece.Requirement GetRequirement()
        {
            if (string.IsNullOrEmpty(Item)) return null;
            var item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (item == null) { Main.Log.LogWarning($"Requirement item {Item} was not found"); return null; }
            return new Piece.Requirement { m_resItem = item, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }

        internal static Piece.Requirement[] Resolve(IEnumerable<RequirementConfig> all)
            => (all ?? Enumerable.Empty<RequirementConfig>()).Select(r => r?.GetRequirement()).Where(r => r != null).ToArray();
    }

    public class RecipeConfig
    {
        public string Name { get; set; }
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Enabled { get; set; } = true;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; }
        public bool RequireOnlyOneIngredient { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        // Fills a game recipe: the item and stations are looked up by prefab name (Jotunn's friendly station names work too).
        internal Recipe GetRecipe(Recipe recipe = null)
        {
            if (recipe == null) recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = string.IsNullOrEmpty(Name) ? "Recipe_" + Item : Name;
            recipe.m_item = PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>();
            if (recipe.m_item == null) Main.Log.LogWarning($"Recipe {recipe.name}: item {Item} was not found");
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            // RepairStation is never copied onto the recipe in this stub, while Jotunn sets the
            // recipe's repair station from it.
            recipe.m_craftingStation = Stations.Find(CraftingStation);
            recipe.m_minStationLevel = Math.Max(1, MinStationLevel);
            recipe.m_requireOnlyOneIngredient = RequireOnlyOneIngredient;
            recipe.m_resources = RequirementConfig.Resolve(Requirements);
            return recipe;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public string PieceTable { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CraftingStation { get; set; } = string.Empty;
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig != null) Requirements = Requirements.Concat(new[] { requirementConfig }).ToArray();
        }
        public void AddRequirement(string item, int amount, bool recover) => AddRequirement(new RequirementConfig(item, amount, 0, recover));

        // Names, icon, state and category go onto the prefab's Piece when the custom piece is made.
        internal void Apply(GameObject prefab)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            piece.m_enabled = Enabled;
            // A category that is not one of the game's Piece.PieceCategory names leaves the
            // piece's category unchanged here, unlike Jotunn, which adds a custom category for it.
            if (!string.IsNullOrEmpty(Category) && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        }

        // The station and requirements are looked up when the pieces are registered (the game's prefabs are there then).
        internal void Resolve(GameObject prefab)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            if (!string.IsNullOrEmpty(CraftingStation)) piece.m_craftingStation = Stations.Find(CraftingStation);
            if (Requirements != null && Requirements.Length > 0) piece.m_resources = RequirementConfig.Resolve(Requirements);
        }
    }

    // Jotunn's friendly names for the game's crafting stations and piece tables.
    internal static class Stations
    {
        private static readonly Dictionary<string, string> StationNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Workbench"] = "piece_workbench", ["Forge"] = "forge", ["Cauldron"] = "piece_cauldron", ["Stonecutter"] = "piece_stonecutter",
            ["ArtisanTable"] = "piece_artisanstation", ["BlackForge"] = "blackforge", ["GaldrTable"] = "piece_magetable",
            ["FoodPreparationTable"] = "piece_preptable", ["MeadKetill"] = "piece_MeadCauldron",
        };
        private static readonly Dictionary<string, string> TableNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Hammer"] = "_HammerPieceTable", ["Cultivator"] = "_CultivatorPieceTable", ["Hoe"] = "_HoePieceTable",
        };
        internal static string Station(string name) => name != null && StationNames.TryGetValue(name, out var s) ? s : name;
        internal static string Table(string name) => name != null && TableNames.TryGetValue(name, out var s) ? s : name;
        internal static CraftingStation Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var station = PrefabManager.Instance.GetPrefab(Station(name))?.GetComponent<CraftingStation>();
            if (station == null) Main.Log.LogWarning($"Crafting station {name} was not found");
            return station;
        }
    }
}
