/*
 * Converts a trade value into item prefabs and counts, filling capped shares of necklaces, rubies
 * and amber pearls and paying the remainder in coins. Fits and Grant each rebuild that plan, one
 * counting the inventory slots it needs, the other adding the items and returning a readable
 * summary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    /// Turns a trade value into physical valuables the player can carry.
    internal static class ValuableReward
    {
        /// <summary>
        /// Shares cap each item at a fraction of the full value, not of what remains; 1 lets the
        /// last item take whatever is left.
        /// </summary>
        private static readonly (string prefab, float share)[] Mix =
        {
            ("SilverNecklace", 0.5f),
            ("Ruby", 0.3f),
            ("AmberPearl", 1f),
        };

        /// Plan: SilverNecklace up to 0.5·value, Ruby up to 0.3·value, AmberPearl for
        /// what fits of the rest, then Coins for the exact remainder.
        internal static List<(GameObject prefab, int amount)> Plan(int value)
        {
            var lines = new List<(GameObject, int)>();
            int remaining = value;

            foreach (var (name, share) in Mix)
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(name);
                int unit = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_value ?? 0;
                // Items that are missing or have no positive value are skipped, passing their
                // share to later items and coins.
                if (prefab == null || unit <= 0) continue;

                // For value 100 and a unit of 30, floor(min(100, 50)/30) gives 1 necklace, leaving
                // 70.
                int amount = Mathf.FloorToInt(Mathf.Min(remaining, value * share) / unit);
                if (amount <= 0) continue;

                lines.Add((prefab, amount));
                remaining -= amount * unit;
            }

            var coins = ObjectDB.instance?.GetItemPrefab("Coins");
            if (remaining > 0 && coins != null)
                lines.Add((coins, remaining));

            return lines;
        }

        internal static bool Fits(Player player, int value)
        {
            int needed = 0;
            foreach (var (prefab, amount) in Plan(value))
            {
                int max = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_maxStackSize ?? 1;
                // Each stack takes a slot: 25 coins with stack size 10 need 3.
                needed += Mathf.CeilToInt(amount / (float)Mathf.Max(1, max));
            }
            return player.GetInventory().GetEmptySlots() >= needed;
        }

        internal static string Grant(Player player, int value)
        {
            var granted = new List<string>();
            foreach (var (prefab, amount) in Plan(value))
            {
                player.GetInventory().AddItem(prefab, amount);
                granted.Add(string.Format("{0} {1}", amount, prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? prefab.name));
            }
            return string.Join(", ", granted);
        }
    }
}
