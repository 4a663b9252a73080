/*
 * One prefix covers every bool-returning Inventory.AddItem and CanAddItem overload whose first
 * parameter is an ItemData. In the local player's inventory, a contract scroll or treasure owned
 * by another player id is refused with false, and the original method is skipped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// Contracts and treasures only enter the local player's inventory when the
// player owns them.
[HarmonyPatch]
internal static class TradeInventoryTransferPatch
{
    /// <summary>
    /// Overloads are picked by reflection so every matching signature shares the prefix, which
    /// reads the item positionally as __0.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            if ((method.Name == nameof(Inventory.AddItem) ||
                 method.Name == nameof(Inventory.CanAddItem)) &&
                method.ReturnType == typeof(bool) &&
                method.GetParameters().Length > 0 &&
                method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
                yield return method;
    }

    private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
    {
        var player = Player.m_localPlayer;
        if (player == null || __instance != player.GetInventory() || __0 == null)
            return true;
        var prefab = __0.m_dropPrefab != null ?
            __0.m_dropPrefab.name.Replace("(Clone)", "") : string.Empty;
        if (!(prefab.StartsWith("ImmersiveTrader_ContractScroll", StringComparison.Ordinal) ||
            InventoryTreasureService.TryGetTreasureId(__0, out _)) ||
            ItemOwnership.Owner(__0) == player.GetPlayerID())
            return true;

        // A foreign-owned item passes only with owner 0 and no custom data; owner 0 with any
        // custom data is refused.
        if (ItemOwnership.Owner(__0) == 0 && __0.m_customData.Count == 0) return true;
        __result = false;
        return false;
    }
}
