/*
 * Keeps two extra inventories for the local player: a one-cell worn place and a list ListWidth
 * wide with rows for every chain. Both are saved per character and world tag in the player's
 * custom data. Read builds them lazily when the player or tag changes, loads their saved strings
 * and hooks saving onto their change events. It then hands out the worn store's saved contents and
 * pulls in chains left equipped in the backpack. The Harmony patches limit the two stores to
 * keychains, stop items leaving them for other inventories or the floor, hide recipes of owned
 * chains and move crafted chains into the list.
 */
using HarmonyLib;
using ImmersiveTrader.Quests;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Chains
{
    // The worn keychain place and the list of owned keychains, kept per
    // character and world tag in the player's custom data.
    internal static class Keychains
    {
        /// <summary>
        /// Number of worn places; Worn and Adopt only look at cells with x below this.
        /// </summary>
        internal const int Places = 1;
        internal const int ListWidth = 6;
        private const int PlacesBefore = 2;
        /// <summary>
        /// Rounds up: with 11 chains, (11 + 5) / 6 gives 2 rows.
        /// </summary>
        internal static int ListHeight => (TrophyChains.All.Length + ListWidth - 1) / ListWidth;

        /// <summary>
        /// The world tag is appended to both prefixes, so each world keeps its own stores.
        /// </summary>
        private const string Key = "it.keychains.";
        private const string ListKey = "it.keychains.list.";

        /// <summary>
        /// Together with owner, identifies the player and world tag the current stores belong to;
        /// Read rebuilds the stores when either differs.
        /// </summary>
        private static string world = string.Empty;
        private static Player owner;
        /// <summary>
        /// Marks the store inventories without keeping them alive, so IsOurs recognises them for
        /// the patches.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object> Ours = new System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, object>();
        private static Inventory slots;
        private static Inventory list;
        /// <summary>
        /// Set when a saved string failed to read; while set, Read reports failure and the save
        /// handlers write nothing.
        /// </summary>
        private static bool kept;

        /// <summary>
        /// A keychain is recognised by the "IT_TrophyChain_" prefix on its drop prefab's name.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab != null
            && item.m_dropPrefab.name.StartsWith("IT_TrophyChain_", StringComparison.Ordinal);

        // The keychain stores, among other inventories of the player's.
        internal static bool IsOurs(Inventory inventory)
            => inventory != null && Ours.TryGetValue(inventory, out _);

        // The worn place.
        internal static Inventory Of(Player player) => Read(player) ? slots : null;

        /// <summary>
        /// The list of owned keychains, or null under the same conditions as Of.
        /// </summary>
        internal static Inventory Available(Player player) => Read(player) ? list : null;

        // The stores are read once per player and world tag. A store that
        // cannot be read is left as it is and nothing is saved over it.
        private static bool Read(Player player)
        {
            // Only the local player gets stores, and only while the network and object database
            // exist.
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null || ObjectDB.instance == null)
            {
                return false;
            }
            string mine = QuestProgress.Tag;
            // When the cached stores fit, the result follows kept, so after a failed read both
            // getters return null until the player or tag changes.
            if (player == owner && mine == world && slots != null && list != null)
            {
                return !kept;
            }

            owner = player;
            world = mine;
            kept = false;
            // The worn place's saved data is read into a temporary two-wide store and then handed
            // out by Share. The new one-cell slots saves back under the same key.
            Inventory stored = Load(player, Key + world, "IT_KeychainsStored", 2, 1);
            slots = new Inventory("IT_Keychains", null, 1, 1);
            Ours.Add(slots, slots);
            list = Load(player, ListKey + world, "IT_KeychainList", ListWidth, ListHeight);
            // After a failed read no save handlers are attached, so the stored strings are never
            // overwritten.
            if (kept)
            {
                return false;
            }
            // Handlers are attached before Share and Adopt, so the items they place are saved
            // through the change events.
            Keep(player, Key + world, slots);
            Keep(player, ListKey + world, list);
            Share(player, stored, slots, list);
            Adopt(player, slots);
            return true;
        }

        // The first place is the worn one and always wins; the rest go to
        // the list, and what does not fit back to the backpack.
        private static void Share(Player player, Inventory stored, Inventory place, Inventory rest)
        {
            // Sorted by x, so the leftmost stored item claims the empty worn place. Copies are
            // placed and the temporary store is discarded. Further items go to the first free list
            // cell, row by row and left to right, and only then to the backpack.
            foreach (ItemDrop.ItemData i in stored.GetAllItems().OrderBy(i => i.m_gridPos.x).ToList())
            {
                if (place.GetItemAt(0, 0) == null && place.AddItem(i.Clone(), new Vector2i(0, 0)))
                {
                    continue;
                }
                bool moved = false;
                for (int y = 0; y < rest.GetHeight() && !moved; y++)
                {
                    for (int x = 0; x < rest.GetWidth() && !moved; x++)
                    {
                        if (rest.GetItemAt(x, y) == null)
                        {
                            moved = rest.AddItem(i.Clone(), new Vector2i(x, y));
                        }
                    }
                }
                if (!moved)
                {
                    player.GetInventory().AddItem(i.Clone());
                }
            }
        }

        private static Inventory Load(Player player, string key, string name, int width, int height)
        {
            Inventory store = new Inventory(name, null, width, height);
            Ours.Add(store, store);
            // A missing or empty value leaves the store empty and does not touch kept.
            if (player.m_customData.TryGetValue(key, out string raw) && raw.Length > 0)
            {
                try
                {
                    // The format is "<count>|<base64 package>". A value without '|' makes
                    // Substring throw, and so does a count that does not match the items read,
                    // such as "2|..." with one item. Either way kept is set.
                    int cut = raw.IndexOf('|');
                    int count = int.Parse(raw.Substring(0, cut));
                    store.Load(new ZPackage(raw.Substring(cut + 1)));
                    if (store.NrOfItems() != count)
                    {
                        throw new InvalidOperationException(count + " stored, " + store.NrOfItems() + " read");
                    }
                }
                catch (Exception e)
                {
                    kept = true;
                    Plugin.Log.LogError("Keychains: the stored chains could not be read, they are left as they are: " + e.Message);
                }
            }
            return store;
        }

        private static void Keep(Player player, string key, Inventory inventory)
        {
            // Adds to the existing handlers rather than replacing them. The handler captures
            // player and key and writes the count in the same format Load expects.
            inventory.m_onChanged = (Action)Delegate.Combine(inventory.m_onChanged, (Action)(() => {
                if (player == null || kept)
                {
                    return;
                }
                ZPackage package = new ZPackage();
                inventory.Save(package);
                player.m_customData[key] = inventory.NrOfItems() + "|" + package.GetBase64();
            }));
        }

        // A keychain left equipped in the backpack comes into the worn place.
        private static void Adopt(Player player, Inventory into)
        {
            // Works on a snapshot because moving items changes the backpack. A chain that finds no
            // free worn place stays in the backpack, unequipped.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(i => i.m_equipped && Is(i)).ToList())
            {
                item.m_equipped = false;
                for (int x = 0; x < Places; x++)
                {
                    if (into.GetItemAt(x, 0) == null)
                    {
                        into.MoveItemToThis(player.GetInventory(), item, item.m_stack, x, 0);
                        break;
                    }
                }
            }
        }

        // Anything in the backpack that is a keychain is moved into the list.
        internal static void Sweep(Player player)
        {
            Inventory place = Available(player);
            if (place == null || player.IsDead())
            {
                return;
            }
            // Works on a snapshot. MoveItemToThis passes Refused here because the list is one of
            // the stores and the item is a chain. A chain stays in the backpack when the list is
            // full.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().Where(Is).ToList())
            {
                item.m_equipped = false;
                bool moved = false;
                for (int y = 0; y < place.GetHeight() && !moved; y++)
                {
                    for (int x = 0; x < place.GetWidth() && !moved; x++)
                    {
                        if (place.GetItemAt(x, y) == null)
                        {
                            moved = place.MoveItemToThis(player.GetInventory(), item, item.m_stack, x, y);
                        }
                    }
                }
            }
        }

        // Whether the player has this keychain anywhere: worn, in the list or
        // in the backpack.
        internal static bool Owns(Player player, string prefab)
        {
            bool Has(Inventory inventory)
                => inventory != null && inventory.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

            // If Read fails, both stores are null and only the backpack counts.
            return Has(Of(player)) || Has(Available(player)) || (player != null && Has(player.GetInventory()));
        }

        // The prefab name of the keychain in each worn place, empty where none.
        internal static string[] Worn(Player player)
        {
            // One entry per worn place; items at x outside 0 to Places-1 are ignored.
            string[] worn = Enumerable.Repeat(string.Empty, Places).ToArray();
            Inventory place = Of(player);
            if (place == null)
            {
                return worn;
            }
            foreach (ItemDrop.ItemData item in place.GetAllItems())
            {
                if (Is(item) && item.m_gridPos.x >= 0 && item.m_gridPos.x < Places)
                {
                    worn[item.m_gridPos.x] = item.m_dropPrefab.name;
                }
            }
            return worn;
        }

        // Only keychains go into the stores, and nothing leaves them for
        // another inventory.
        private static bool Refused(Inventory into, Inventory from, ItemDrop.ItemData item)
            => IsOurs(into) ? !Is(item) : IsOurs(from);

        // Made once means made once: the recipe leaves the list while the
        // player owns the keychain.
        [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
        internal static class MadeOncePatch
        {
            /// <summary>
            /// Runs after other postfixes, so recipes they add are filtered as well.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance, ref List<Recipe> available)
            {
                if (__instance != Player.m_localPlayer || available == null)
                {
                    return;
                }
                // A recipe is matched by the name of its item's GameObject, compared with the drop
                // prefab names Owns looks for.
                available.RemoveAll(r => TrophyChains.IsRecipe(r) && Owns(__instance, r.m_item.gameObject.name));
            }
        }

        // A crafted keychain is swept into the list and the crafting panel
        // is refreshed.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class MadePatch
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                // Skips the sweep and refresh when no keychain is in the backpack.
                if (player == null || !player.GetInventory().GetAllItems().Any(Is))
                {
                    return;
                }
                Keychains.Sweep(player);
                // The private refresh is called by reflection so MadeOncePatch drops the recipe of
                // the chain just made.
                AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(__instance, new object[] { false });
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        internal static class MoveAtPatch
        {
            // Skipping the original and setting __result to false reports the refused move as
            // failed.
            private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refused(__instance, fromInventory, item))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        internal static class MovePatch
        {
            // Returning false skips the original, so a refused move does nothing.
            private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item) => !Refused(__instance, fromInventory, item);
        }

        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        internal static class DropPatch
        {
            // A drop onto an occupied cell swaps the two items: the swap is
            // allowed only when the cell's item may go where the dragged one
            // comes from.
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                Inventory into = __instance.GetInventory();
                if (into == null || item == null)
                {
                    return true;
                }
                ItemDrop.ItemData occupant = into.GetItemAt(pos.x, pos.y);
                // Dragging a chain from the list onto a worn place that holds another chain is
                // allowed both ways. Dragging a backpack item onto a chain in the list is refused.
                if (!Refused(into, fromInventory, item) && (occupant == null || occupant == item || !Refused(fromInventory, into, occupant)))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        // A keychain belongs in its store, never on the floor.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class ThrowPatch
        {
            // Any drop out of a store fails and leaves the item in place.
            private static bool Prefix(Inventory inventory, ref bool __result)
            {
                if (!IsOurs(inventory))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }
    }
}
