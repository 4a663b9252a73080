/*
 * Stops a player from picking up contract scrolls or treasure items owned by someone else, as a
 * Harmony prefix on Humanoid.Pickup. It recognises those items by prefab name and loads the drop's
 * stored item data. It then asks ItemOwnership whether the player is the owner. On refusal it sets
 * the result to false and skips the original pickup. Other characters, items and prefabs pass
 * through unchanged.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
internal static class ContractPickupLimitPatch
{
    private static float _nextMessage;

    private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
    {
        if (__instance is not Player player || go == null) return true;
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null) return true;
        var prefab = Utils.GetPrefabName(go);
        var contractScroll = prefab.StartsWith("ImmersiveTrader_ContractScroll", StringComparison.Ordinal);
        // Treasure prefabs are named "ImmersiveTrader_" plus a registry id, and they are looked up
        // only when the prefab is not a contract scroll.
        var treasureIncentive = !contractScroll && TreasureRegistry.Treasures.Any(x => prefab == "ImmersiveTrader_" + x.Id);
        if (!contractScroll && !treasureIncentive) return true;
        try
        {
            // Calls ItemDrop's Load by reflection so m_itemData reflects the drop's stored state
            // before the owner check; an exception blocks the pickup.
            AccessTools.Method(typeof(ItemDrop), "Load")?.Invoke(drop, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not load dropped trade item metadata: " + ex.Message);
            __result = false;
            return false;
        }
        if (drop.m_itemData == null)
        {
            __result = false;
            return false;
        }
        if (!ItemOwnership.IsContractOwner(drop.m_itemData, player))
        {
            Block(player, Tr.F("This {0} belongs to {1}.", contractScroll ? "contract" : "shipment", ItemOwnership.OwnerName(drop.m_itemData)));
            __result = false;
            return false;
        }
        return true;
    }

    private static void Block(Player player, string message)
    {
        // Shows the notice at most once every 3 seconds of game time; the pickup is still refused
        // while the message is held back.
        if (Time.time < _nextMessage) return;
        _nextMessage = Time.time + 3f;
        player.Message(MessageHud.MessageType.Center, message);
    }
}
