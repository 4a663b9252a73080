/*
 * Ship upgrade items are hidden from the upgrade tab in two ways. A postfix on the inventory item
 * query strips them from the local player's pack list while the upgrade tab is open at one of the
 * mod's stations. A prefix on recipe-list building skips any item whose prefab name
 * ShipUpgrades.Find recognizes, wherever that list is built.
 */
using System.Collections.Generic;
using HarmonyLib;
using ObriNia.Crafting;

namespace ImmersiveTrader
{
    // Ship upgrades are kept out of the upgrade tab's lists at the mod's own stations.
    internal static class ShipUpgradeTab
    {
        [HarmonyPatch(typeof(Inventory), "GetAllItems", new System.Type[] { typeof(string), typeof(List<ItemDrop.ItemData>) })]
        internal static class PackPatch
        {
            private static void Postfix(Inventory __instance, List<ItemDrop.ItemData> items)
            {
                Player player = Player.m_localPlayer;
                InventoryGui gui = InventoryGui.instance;
                // Each condition must hold before anything is removed: a non-empty list, the local
                // player's own inventory (other containers pass untouched), a visible inventory
                // screen on the upgrade tab, and Stations.Ours reporting a station. The station
                // out value itself is not used.
                if (items.Count == 0 || player == null || gui == null || __instance != player.GetInventory()
                    || !InventoryGui.IsVisible() || !gui.InUpradeTab() || !Stations.Ours(player, out StationDef station))
                    return;
                items.RemoveAll(i => i.m_dropPrefab != null && ShipUpgrades.Find(i.m_dropPrefab.name) != null);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        internal static class ListPatch
        {
            /// <summary>
            /// Returning false skips adding the recipe. Items without a drop prefab are always
            /// added because there is no name to look up.
            /// </summary>
            private static bool Prefix(ItemDrop.ItemData item)
                => item == null || item.m_dropPrefab == null || ShipUpgrades.Find(item.m_dropPrefab.name) == null;
        }
    }
}
