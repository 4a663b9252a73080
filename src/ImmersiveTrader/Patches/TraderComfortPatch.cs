using HarmonyLib;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// A sheltered local player gets at least the indoor comfort of a trader house.
[HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
internal static class TraderComfortPatch
{
    private static void Postfix(Player __instance, ref int __result)
    {
        // Only the sheltered local player is affected, and comfort is only ever raised. A value of
        // 0 or less means there is no trader house at this spot.
        if (__instance != Player.m_localPlayer) return;
        if (!__instance.InShelter()) return;
        var indoor = TraderLocationAnchor.IndoorComfortAt(__instance.transform.position);
        if (indoor > 0) __result = Mathf.Max(__result, indoor);
    }
}

// A sheltered local player near an indoor trader counts as near a fire.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
internal static class TraderHouseWarmthPatch
{
    private static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        // Runs before the original, so the near-fire call is already made when the environment
        // effects update.
        if (__instance.InShelter() &&
            TraderLocationAnchor.PlayerNearIndoorTrader(__instance.transform.position))
            __instance.OnNearFire(__instance.transform.position);
    }
}
