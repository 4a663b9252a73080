/*
 * Registers three cooked dishes as items, each with a cauldron recipe, through Jotunn. Register
 * walks the Dishes table; for each dish, RegisterDish clones a model base prefab and gives it
 * shared item data copied from a food base. It sets the name, description, food stats and icon,
 * swaps in the dish's own mesh, texture and colliders, and adds the item. The recipe is added only
 * after the item succeeds. A failure in one dish is reported through the error callback and the
 * loop moves on. Names and Descriptions hold the dish strings apart from the Dishes table.
 */
using ObriNia.Dungeons;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots;

internal static class Meals
{
    // Extra collider height added below the attach mesh of a dish.
    private const float Lift = 0.06f;

    // A missing part is a missing meal, not a missing mod: the other meals register undeterred.
    internal static void Register(System.Action<string> error)
    {
        foreach (var meal in Dishes)
        {
            // For example, IT_Khachapuri gives Recipe_IT_Khachapuri.
            var recipeName = $"Recipe_{meal.Id}";
            try
            {
                // The item is registered before its recipe, which names meal.Id as the crafted
                // item; if this throws, the recipe is skipped.
                RegisterDish(meal);
                var recipe = new RecipeConfig
                {
                    Name = recipeName,
                    Item = meal.Id,
                    CraftingStation = "piece_cauldron",
                    MinStationLevel = meal.StationLevel,
                    Amount = 1,
                    Requirements = meal.Ingredients
                };
                // The attempt is recorded before adding. A rejection is recorded too, then thrown
                // so the catch below reports it like any other failure.
                WorldCheck.RecipeTried(recipeName, meal.Id);
                if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe)))
                {
                    WorldCheck.RecipeRejected(recipeName, "the game rejected it");
                    throw new System.InvalidOperationException("Jotunn rejected the recipe");
                }

                RootsModule.Log($"Registered meal and recipe: {meal.Id}");
            }
            catch (System.Exception exception)
            {
                // ToString includes the exception type and stack trace in the report; the loop
                // then continues with the next dish.
                error($"Failed to register {meal.Id}: {exception}");
            }
        }
    }

    private static void RegisterDish(Meal meal)
    {
        var prefabs = PrefabManager.Instance;
        var modelBase = prefabs.GetPrefab(meal.ModelBase);
        var foodBase = prefabs.GetPrefab(meal.FoodBase);
        var mesh = ObriNia.Dungeons.Models.Mesh(meal.Asset);
        var texture = WildKit.Texture(meal.Asset + "_color.png", false);
        var icon = WildKit.Icon(meal.Asset + "_icon.png");
        // Unity objects test false when null or destroyed, so any missing base prefab or asset
        // stops this dish.
        if (!modelBase || !foodBase || !mesh || !texture || !icon)
            throw new System.InvalidOperationException("Missing base prefab or meal assets");

        var prefab = RootsModule.Clone(meal.Id, modelBase);
        var drop = prefab.GetComponent<ItemDrop>();
        // The item keeps the model prefab's instance data but takes its shared stats from the food
        // base, then overrides them below.
        var data = drop.m_itemData.Clone();
        data.m_shared = WildKit.Copy(foodBase.GetComponent<ItemDrop>().m_itemData.m_shared);
        data.m_shared.m_name = meal.Name;
        data.m_shared.m_description = Tr.T(meal.Description);
        data.m_shared.m_food = meal.Health;
        data.m_shared.m_foodStamina = meal.Stamina;
        data.m_shared.m_foodEitr = meal.Eitr;
        data.m_shared.m_icons = new[] { icon };
        ItemKit.Apply(data.m_shared, meal.Id, ItemRole.Loot);
        // The drop prefab points at the clone, so a dropped meal spawns this model.
        data.m_dropPrefab = prefab;
        drop.m_itemData = data;

        // The prefab must have an attach child; otherwise the GetComponent call below throws and
        // Register reports the failure.
        var attach = prefab.transform.Find("attach");
        // Copying attach's material keeps its shader. Only a colour texture is supplied, so the
        // normal map and emission are turned off.
        var material = new Material(attach.GetComponent<MeshRenderer>().sharedMaterial)
        {
            name = meal.Id,
            color = Color.white,
            mainTexture = texture
        };
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        material.SetTexture("_BumpMap", null);
        material.DisableKeyword("_NORMALMAP");
        material.DisableKeyword("_EMISSION");
        material.SetFloat("_Glossiness", 0.1f);

        // Every mesh filter, including inactive ones, gets the dish mesh and material at unit
        // scale.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            filter.transform.localScale = Vector3.one;
            // Only the attach object is re-centred at its parent's origin.
            if (filter.transform == attach)
                filter.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            filter.sharedMesh = mesh;
            filter.GetComponent<MeshRenderer>().sharedMaterial = material;
            var lift = filter.transform == attach ? Lift : 0f;
            var box = filter.GetComponent<BoxCollider>();
            // A mesh collider is swapped for a box collider, which is then sized like any existing
            // box.
            if (filter.TryGetComponent<MeshCollider>(out var meshCollider))
            {
                Object.DestroyImmediate(meshCollider);
                box = filter.gameObject.AddComponent<BoxCollider>();
            }

            if (box)
            {
                // With Lift 0.06, the box grows 0.06 in height and its centre drops 0.03, so the
                // top stays level with the mesh and the bottom extends 0.06 lower.
                box.center = mesh.bounds.center - new Vector3(0f, lift * 0.5f, 0f);
                box.size = mesh.bounds.size + new Vector3(0f, lift, 0f);
            }

            // The mesh changed, so the LOD bounds are recomputed.
            if (filter.TryGetComponent<LODGroup>(out var lod))
                lod.RecalculateBounds();
        }

        // AddItem returning false is turned into an exception, which Register catches and reports.
        if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            throw new System.InvalidOperationException("Jotunn rejected the item");
    }

    /// <summary>
    /// Each requirement takes count items with no per-level amount and recover set to true.
    /// </summary>
    private static Jotunn.Configs.RequirementConfig Ingredient(string item, int count) => new(item, count, 0, true);

    private sealed class Meal
    {
        public readonly string Id, Asset, ModelBase, FoodBase, Name, Description;
        public readonly int StationLevel;
        public readonly float Health, Stamina, Eitr;
        public readonly Jotunn.Configs.RequirementConfig[] Ingredients;

        /// <summary>
        /// Arguments run: id, asset, model base, food base, name, description, station level,
        /// health, stamina, eitr, then ingredients. Khachapuri, for example, needs station level 4
        /// and gives 26, 20 and 60.
        /// </summary>
        public Meal(string id, string asset, string modelBase, string foodBase,
            string name, string description, int stationLevel,
            float health, float stamina, float eitr, params Jotunn.Configs.RequirementConfig[] ingredients)
        {
            Id = id; Asset = asset; ModelBase = modelBase; FoodBase = foodBase;
            Name = name; Description = description;
            StationLevel = stationLevel;
            Health = health; Stamina = stamina; Eitr = eitr;
            Ingredients = ingredients;
        }
    }

    /// <summary>
    /// Asset is a file prefix: meal_fish loads meal_fish_color.png and meal_fish_icon.png.
    /// </summary>
    private static readonly Meal[] Dishes =
    {
        new("IT_FishWithVegetables", "meal_fish", "HoneyGlazedChicken", "FishWraps", "Fish with Vegetables", Tr.N("Cooked serpent meat with rowan berries and onions."), 3, 19, 23, 55,
            Ingredient("IT_RowanBunch", 5), Ingredient("SerpentMeatCooked", 2), Ingredient("Onion", 2)),
        new("IT_WolfMushroomOnionStew", "meal_stew", "SerpentStew", "SerpentStew", "Meat in Mushroom and Onion Sauce", Tr.N("Tender wolf meat in a mountain mushroom and onion sauce."), 3, 20, 20, 50,
            Ingredient("IT_MushroomBlue", 2), Ingredient("Onion", 3), Ingredient("WolfMeat", 2)),
        new("IT_Khachapuri", "meal_khachapuri", "HoneyGlazedChicken", "LoxPie", "Khachapuri", Tr.N("Barley flatbread baked with lox meat, eggs and Plains mushrooms."), 4, 26, 20, 60,
            Ingredient("IT_MushroomGreen", 2), Ingredient("CookedLoxMeat", 2), Ingredient("ChickenEgg", 2))
    };

    /// <summary>
    /// These hold the same strings as the Dishes entries, in the same order, and are kept separate
    /// from that table, so editing one does not change the other.
    /// </summary>
    internal static readonly string[] Names =
    {
        Tr.N("Fish with Vegetables"),
        Tr.N("Meat in Mushroom and Onion Sauce"),
        Tr.N("Khachapuri")
    };

    internal static readonly string[] Descriptions =
    {
        Tr.N("Cooked serpent meat with rowan berries and onions."),
        Tr.N("Tender wolf meat in a mountain mushroom and onion sauce."),
        Tr.N("Barley flatbread baked with lox meat, eggs and Plains mushrooms.")
    };
}
