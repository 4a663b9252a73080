/*
 * Reports the prefab and position of each dying non-player, untamed character through
 * MultiplayerNetwork, before OnDeath runs. Bosses that have a personal progression key are left
 * out.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class TraderActivityKillPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance)
    {
        if (__instance == null || __instance.IsPlayer() || __instance.IsTamed()) return;
        var prefab = Utils.GetPrefabName(__instance.gameObject);
        // Both conditions are needed to skip: a keyed prefab that is not a boss, or a boss with no
        // key, is still reported.
        if (__instance.IsBoss() &&
            PersonalBossProgression.TryGetBossKey(prefab, out _))
            return;
        MultiplayerNetwork.ReportCreatureDeath(prefab, __instance.transform.position, false);
    }
}
