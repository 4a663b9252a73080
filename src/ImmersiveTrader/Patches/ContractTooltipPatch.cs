/*
 * Appends contract progress and ownership lines to item tooltips after GetTooltip has built them.
 * Items with no progress text, crafting tooltips and appended tooltips are left as they are. An
 * owner id of 0 produces the unknown-owner warning; any other id shows the owner's name.
 * Exceptions are only logged, so the base tooltip is still returned.
 */
using System;
using HarmonyLib;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class ContractTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
    {
        if (item == null || crafting || appending) return;
        try
        {
            var progress = ContractMetadata.GetProgressText(item);
            if (string.IsNullOrEmpty(progress)) return;
            __result += "\n\n" + progress;
            __result += ItemOwnership.Owner(item) == 0
                ? Tr.T("\nOwner unknown: this old/unstamped contract cannot be picked up, progressed or redeemed.")
                : Tr.F("\nOwner: <color=yellow>{0}</color>\nOnly the buyer can pick up, progress or redeem this contract. A cancelled order cannot be redeemed.", ItemOwnership.OwnerName(item));
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Contract tooltip failed: " + ex.Message); }
    }
}
