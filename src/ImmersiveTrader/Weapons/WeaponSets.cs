/*
 * Declares the trader's weapon items as loot, starts the parts that register them, and builds the
 * trader's recipes from the current ObjectDB. All makes one recipe per weapon through Make. Make
 * returns null, so that recipe is skipped, when the result or any cost item is missing from the
 * database.
 */
using System;
using System.Collections.Generic;
using ObriNia.Crafting;
using ObriNia.ItemKit;
using UnityEngine;

namespace ImmersiveTrader.Weapons {

    /// <summary>
    /// The trader's two weapons: the Rimeclaw Paws (mountains tier) and the Staff of the
    /// Last Berserker (plains tier), from reputation level 2.
    /// </summary>
    internal static class WeaponSets {

        internal const string Paws = "IT_RimeclawPaws";
        internal const string Storm = "IT_BjornStormchain";
        /// <summary>
        /// Recipes need this reputation level, and each weapon's tier is checked against the player
        /// by TraderTable.ArmorBiomeAllowed.
        /// </summary>
        internal const int MinReputation = 2;
        internal const int MountainsTier = 3;
        internal const int PlainsTier = 4;

        /// <summary>
        /// A failure is logged and the steps after it are skipped, with no retry.
        /// </summary>
        internal static void Start(GameObject host) {
            try {
                ItemKit.Declare(Paws, ItemRole.Loot);
                ItemKit.Declare(Storm, ItemRole.Loot);
                ItemKit.Declare(WinterClaws.FoodId, ItemRole.Loot);
                WinterClaws.Start(host);
                BjornStaff.Start();
            } catch (Exception e) { Plugin.Log.LogError("The weapons failed to start: " + e); }
        }

        private static void Missing(string what, string prefab) {
            string text = what + ": the item '" + prefab + "' of its cost does not exist; the recipe is left out.";
            // Without ZNetScene, as in the main menu, the message is only logged at debug level,
            // since the database is built again when a world is entered.
            if (ZNetScene.instance == null) Plugin.Log.LogDebug(text + " (the main menu's database: made again when a world is entered)");
            else Plugin.Log.LogWarning(text);
        }

        private static RecipeDef Make(ObjectDB db, string prefab, int tier,
            params (string prefab, int amount)[] cost) {
            ItemDrop item(string name) => db.GetItemPrefab(name)?.GetComponent<ItemDrop>();
            ItemDrop result = item(prefab);
            // An absent result is skipped silently; only a missing cost item is logged.
            if (result == null) return null;
            var costs = new List<KeyValuePair<ItemDrop, int>>();
            foreach ((string name, int need) in cost) {
                ItemDrop part = item(name);
                if (part == null) { Missing(prefab, name); return null; }
                costs.Add(new KeyValuePair<ItemDrop, int>(part, need));
            }
            // Example: the paws get the key Weapon_IT_RimeclawPaws, and Allowed passes the player
            // and tier 3 to TraderTable.
            return new RecipeDef {
                Key = "Weapon_" + prefab, Result = result, Costs = costs.ToArray(),
                Known = true, MinLevel = MinReputation,
                Allowed = player => TraderTable.ArmorBiomeAllowed(player, tier)
            };
        }

        internal static IEnumerable<RecipeDef> All(ObjectDB db) {
            var paws = Make(db, Paws, MountainsTier, ("Silver", 20), ("WolfHairBundle", 20),
                ("Crystal", 10), ("FreezeGland", 3));
            // Only recipes that could be built are yielded, paws first and then the staff.
            if (paws != null) yield return paws;
            var staff = Make(db, Storm, PlainsTier, ("BlackMetal", 20), ("TrophyBjornUndead", 1),
                ("UndeadBjornRibcage", 3), ("Chain", 5));
            if (staff != null) yield return staff;
        }
    }
}
