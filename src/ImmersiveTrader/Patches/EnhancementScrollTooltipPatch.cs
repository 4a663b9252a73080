/*
 * Adds an enhancement scroll's description lines under the normal item tooltip. Crafting and
 * appended tooltips are skipped, and exceptions are only logged so the base text survives.
 */
using System;
using HarmonyLib;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class EnhancementScrollTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
    {
        if (item == null || crafting || appending) return;
        try
        {
            var scrollId = EnhancementScrollItems.IdFor(item);
            // A null id means the item is not an enhancement scroll, so the tooltip stays as the
            // game built it.
            if (scrollId == null) return;
            __result += "\n\n" + EnhancementScrollItems.TooltipLines(scrollId);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Enhancement scroll tooltip failed: " + ex.Message); }
    }
}
