/*
 * Takes trader contracts and treasure-linked cargo out of the local player's backpack when they
 * run out of time or when the server's order list no longer holds them, and builds the time-left
 * tooltip line. Check is the entry point and is throttled to one run per 3 real seconds. It ticks
 * OrderBook and OrderStash, then runs the cargo expiry pass, the forgotten-cargo pass and the
 * contract pass. A tracked OrderBook order's issue time wins over the time stamped on the item. A
 * Harmony postfix at the end swaps contract item icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader;

internal static class ContractExpiry
{
    /// <summary>
    /// Seconds of game time counted as one day, so one hour here is 75 seconds.
    /// </summary>
    private const double DaySeconds = 1800.0;
    /// <summary>
    /// Check returns early until Time.unscaledTime reaches this value. Soon sets it to 0 so the
    /// next Check runs at once.
    /// </summary>
    private static float nextCheck;
    private const string CargoSeenKey = "IT_cargo_seen_at";
    /// <summary>
    /// Read from the config entry on each access, so a changed setting applies at the next check.
    /// </summary>
    internal static double LifetimeDays => ActivitySettings.HuntingTaskLifetime.Value;
    internal static double LifetimeSeconds => LifetimeDays * DaySeconds;

    /// <summary>
    /// Only traders found in the registry and not legendary have a time limit. An unknown id gives
    /// false, which means no limit.
    /// </summary>
    internal static bool Limited(string traderId)
    {
        TraderDefinition trader = TraderRegistry.Traders.FirstOrDefault(x => x.Id == traderId);
        return trader != null && !trader.IsLegendary;
    }

    /// <summary>
    /// Negative input is clamped to zero. For example, 2700 s is 1.5 days and gives "1 day 12 h",
    /// 900 s gives "12 h", and 30 s gives "less than 1 h".
    /// </summary>
    internal static string Format(double seconds)
    {
        if (seconds < 0.0) seconds = 0.0;
        double days = seconds / DaySeconds;
        int whole = (int)Math.Floor(days);
        int hours = (int)Math.Floor((days - whole) * 24.0);
        if (whole <= 0 && hours <= 0) return Tr.T("less than 1 h");
        string dayText = whole == 1 ? Tr.T("1 day") : whole + " days";
        if (whole > 0) return hours > 0 ? dayText + " " + hours + " h" : dayText;
        return hours + " h";
    }

    internal static string TooltipLine(ItemDrop.ItemData item, string issuer, bool finished)
    {
        if (!Limited(issuer)) return Tr.T("\nTime limit: <color=yellow>none</color>");
        if (finished) return Tr.T("\nTime left: <color=yellow>finished, hand it in</color>");
        if (ZNet.instance == null) return string.Empty;
        double issued;
        MultiplayerIssuedLedger.Order order;
        // The item's own stamp is used only when the order is not tracked, and only if the item
        // was issued in this world. Otherwise the line is left out.
        if (OrderBook.TryGet(ContractMetadata.GetAuthorityToken(item), out order) && order.IssuedAt > 0.0) issued = order.IssuedAt;
        else if (!ContractMetadata.TryGetIssuedAt(item, out issued) || !ContractMetadata.IssuedInThisWorld(item)) return string.Empty;
        // Math.Min caps the value at the full lifetime, even if the issue time lies ahead of the
        // clock. An overdue value shows as "less than 1 h" because Format clamps it.
        double left = Math.Min(LifetimeSeconds, LifetimeSeconds - (ZNet.instance.GetTimeSeconds() - issued));
        return Tr.F("\nTime left: <color={0}>{1}</color>", left < 3600.0 ? "red" : "yellow", Format(left));
    }

    internal static void Soon() => nextCheck = 0f;

    /// <summary>
    /// Removes owned treasure cargo whose token the server list no longer holds. It does nothing
    /// before any list has been received.
    /// </summary>
    private static void RemoveDeadCargo(Player player, double now)
    {
        if (OrderBook.ReceivedAt <= 0.0) return;
        // ToArray takes a snapshot, so RemoveItem inside the loop does not disturb the
        // enumeration.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
        {
            if (!ItemOwnership.IsContractOwner(item, player) ||
                !InventoryTreasureService.TryGetTreasureId(item, out _)) continue;
            string token = TreasureMetadata.GetAuthorityToken(item);
            MultiplayerIssuedLedger.Order left;
            if (string.IsNullOrEmpty(token) || OrderBook.TryGet(token, out left) ||
                !OrderBook.Fresh || !OrderStash.OldRulesApply(item)) continue;
            if (!item.m_customData.TryGetValue(CargoSeenKey, out string raw) ||
                !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double seen))
            {
                // The first sighting only records the current time in round-trip form, and removal
                // waits for a later list.
                item.m_customData[CargoSeenKey] = now.ToString("R", CultureInfo.InvariantCulture);
                continue;
            }
            // The cargo is kept unless the list arrived at least 5 s after the first sighting.
            // With seen 1000, a ReceivedAt of 1004 keeps it and 1006 removes it.
            if (OrderBook.ReceivedAt - 5.0 < seen) continue;
            player.GetInventory().RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, Tr.T("A shipment the server no longer knows (it ran out, or was cancelled or cleared) was taken back."));
            Plugin.Log.LogInfo("A shipment the server no longer has was removed from the backpack.");
        }
    }

    /// <summary>
    /// Uses CargoExpiry's limit and lifetime, and handles only tracked orders with a positive issue
    /// time.
    /// </summary>
    private static void RemoveExpiredCargo(Player player, double now)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
        {
            if (!ItemOwnership.IsContractOwner(item, player) || !InventoryTreasureService.TryGetTreasureId(item, out _)) continue;
            string token = TreasureMetadata.GetAuthorityToken(item);
            if (string.IsNullOrEmpty(token) || !OrderBook.TryGet(token, out var order) ||
                order.IssuedAt <= 0.0 || !CargoExpiry.Limited(order.Trader) ||
                now - order.IssuedAt < CargoExpiry.LifetimeSeconds) continue;
            player.GetInventory().RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, Tr.T("A shipment has run out of time and was taken back."));
            Plugin.Log.LogInfo($"A shipment of {order.Trader} ran out after {ActivitySettings.CargoLifetime.Value} Valheim days and was removed from the backpack.");
        }
    }

    internal static void Check(Player player)
    {
        if (ZNet.instance == null || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 3f;
        double now = ZNet.instance.GetTimeSeconds();
        // Both ticks run before any removal pass reads OrderBook or OrderStash.
        OrderBook.Tick(player);
        OrderStash.Tick(player);
        RemoveExpiredCargo(player, now);
        RemoveDeadCargo(player, now);
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
        {
            if (!ItemOwnership.IsContractOwner(item, player)) continue;
            if (!ContractMetadata.TryRead(item, out string contractId, out string issuer, out int progress)) continue;
            TraderActivityDefinition definition = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == contractId && x.TraderId == issuer);
            string taskName = definition?.Title ?? contractId;
            string token = ContractMetadata.GetAuthorityToken(item);
            bool tracked = OrderBook.TryGet(token, out var recent);
            // Applies the same 5-second rule to forgotten contracts. Here the received time is
            // compared with the issue time stored on the item.
            if (!string.IsNullOrEmpty(token) && !tracked && OrderBook.Fresh && OrderStash.OldRulesApply(item) &&
                OrderBook.ReceivedAt > 0.0 && ContractMetadata.TryGetIssuedAt(item, out double seenIssuedAt) &&
                ContractMetadata.IssuedInThisWorld(item) && OrderBook.ReceivedAt - 5.0 >= seenIssuedAt)
            {
                player.GetInventory().RemoveItem(item);
                player.Message(MessageHud.MessageType.Center, Tr.F("The contract \"{0}\" is no longer valid (it ran out or was cancelled) and was taken back.", taskName));
                Plugin.Log.LogInfo($"Contract {contractId} ({issuer}): the server no longer has it, removed from the backpack.");
                continue;
            }
            if (!Limited(issuer)) continue;
            // If the definition is unknown, int.MaxValue is passed as the fallback to
            // GetRequiredAmount.
            int required = ContractMetadata.GetRequiredAmount(item, definition?.RequiredAmount ?? int.MaxValue);
            // Finished contracts are kept so they can be handed in.
            if (progress >= required) continue;
            double issuedAt;
            // An item with no stamp gets the current time and is skipped, so its lifetime starts
            // here. Items from another world, or not under the old rules, are never expired.
            if (tracked && recent.IssuedAt > 0.0) issuedAt = recent.IssuedAt;
            else if (!ContractMetadata.TryGetIssuedAt(item, out issuedAt)) { ContractMetadata.SetIssuedAt(item, now); continue; }
            else if (!ContractMetadata.IssuedInThisWorld(item) || !OrderStash.OldRulesApply(item)) continue;
            // For example, a 2-day lifetime is 3600 s. Issued at 1000 and checked at 4700, the
            // contract has run 3700 s and is removed.
            if (now - issuedAt < LifetimeSeconds) continue;
            player.GetInventory().RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, Tr.F("The contract \"{0}\" has run out of time and was taken back.", taskName));
            Plugin.Log.LogInfo($"Contract {contractId} ({issuer}) ran out after {LifetimeDays:0} Valheim days and was removed from the backpack.");
        }
    }
}

[HarmonyPatch]
internal static class ContractItemIconPatch
{
    /// <summary>
    /// Patches every GetIcon overload on ItemData that returns a Sprite, public or not.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
        typeof(ItemDrop.ItemData).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                                             System.Reflection.BindingFlags.NonPublic)
            .Where(method => method.Name == "GetIcon" && method.ReturnType == typeof(Sprite));

    private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
    {
        if (!ContractMetadata.TryRead(__instance, out string id, out string issuer, out _)) return;
        TraderActivityDefinition definition = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == id && x.TraderId == issuer);
        // The original icon stays when the definition is missing or ForSkill returns null.
        if (definition != null) __result = ContractIconRegistry.ForSkill(ContractMetadata.GetRewardSkill(__instance, id, definition.RewardSkill)) ?? __result;
    }
}
