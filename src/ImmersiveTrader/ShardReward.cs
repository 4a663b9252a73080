/*
 * Finds a trader by id, builds the shard prefab name from its biome, and gives the player one of
 * that item. If the inventory does not take it, the item is spawned near the player instead. An
 * unknown or legendary trader, a null player or a missing prefab ends the call without a reward; a
 * missing prefab also logs a warning.
 */
using System;
using ImmersiveTrader.Models;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Gives the player one shard item of a trader's biome.
    /// </summary>
    internal static class ShardReward
    {
        /// <summary>
        /// The shard prefab name for a trader's biome, with spaces removed.
        /// </summary>
        internal static string PrefabOf(string biome) => "IT_" + biome.Replace(" ", "") + "Shard";

        internal static void Give(Player player, string traderId, string what)
        {
            TraderDefinition def = TraderRegistry.Traders.FirstOrDefault(x => x.Id == traderId);
            if (player == null || def == null || def.IsLegendary) return;
            // Example: the biome "Black Forest" gives "IT_BlackForestShard".
            string prefab = PrefabOf(def.Biome);
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                Plugin.Log.LogWarning("Shard reward: the item " + prefab + " is not in the game.");
                return;
            }
            if (!player.GetInventory().AddItem(item, 1))
                UnityEngine.Object.Instantiate(item, player.transform.position + player.transform.forward + UnityEngine.Vector3.up, UnityEngine.Quaternion.identity);
            Plugin.Log.LogDebug("Shard reward: 1 " + prefab + " for " + what + " at " + traderId + ".");
        }
    }
}
