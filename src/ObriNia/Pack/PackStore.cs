using System.Runtime.CompilerServices;

namespace ObriNia.Pack
{
    // Weight limits for registered inventories. Only a registered inventory
    // is limited; everything put into it weighs what it weighs in the game,
    // and what is already inside always fits.
    internal static class PackStore
    {
        // While contents are being loaded or synced, no limit applies.
        internal static int Loading;

        private sealed class Limit { internal float Weight; }

        /// <summary>
        /// Weak keys: a limit goes with its inventory once that inventory is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Limit> limits =
            new ConditionalWeakTable<Inventory, Limit>();

        internal static void Register(Inventory inventory, float weight)
        {
            if (inventory == null) return;
            // Remove first, since ConditionalWeakTable.Add throws on a key already present;
            // registering again replaces the limit.
            limits.Remove(inventory);
            limits.Add(inventory, new Limit { Weight = weight });
        }

        internal static bool Limited(Inventory inventory, out float weight)
        {
            weight = 0f;
            Limit limit;
            if (inventory == null || !limits.TryGetValue(inventory, out limit)) return false;
            weight = limit.Weight;
            return true;
        }

        internal static float Carried(Inventory inventory)
        {
            float sum = 0f;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                sum += item.GetWeight(-1);
            return sum;
        }

        // Anything already in the package is always welcome: a merge onto an
        // existing item, a return, a spawn.
        internal static bool Fits(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            float weight;
            if (Loading > 0 || item == null || !Limited(inventory, out weight)
                || inventory.ContainsItem(item)) return true;
            // GetWeight(amount) is the weight of that count; 0.001 allows float rounding, e.g.
            // 49.9995 + 0.001 against a limit of 50 fits.
            return Carried(inventory) + item.GetWeight(amount) <= weight + 0.001f;
        }

        // how many of these still fit - a pickup takes the rest.
        internal static int Room(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            if (Fits(inventory, item, amount)) return amount;
            float weight;
            Limited(inventory, out weight);
            // Weightless items always fit in full, and this avoids dividing by zero.
            float one = item.GetWeight(1);
            if (one <= 0f) return amount;
            // the same small tolerance for float rounding as in Fits.
            return UnityEngine.Mathf.Max(0,
                UnityEngine.Mathf.Min(amount,
                    UnityEngine.Mathf.FloorToInt((weight + 0.001f - Carried(inventory)) / one)));
        }

        internal static void Refuse()
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "$td_juki_tooheavy");
        }
    }
}
