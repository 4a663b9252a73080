/*
 * Sends the mod's multiplayer handshake two seconds after the local player spawns on a client. The
 * server and non-local player objects skip it, and the same checks are repeated after the wait.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class MultiplayerLifecyclePatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer ||
            ZNet.instance == null || ZNet.instance.IsServer())
            return;
        __instance.StartCoroutine(DelayedHandshake(__instance));
    }

    private static IEnumerator DelayedHandshake(Player player)
    {
        yield return new WaitForSeconds(2f);
        // Rechecks because during the two seconds the player may be gone or replaced, or the
        // network instance may be gone.
        if (player == null || player != Player.m_localPlayer ||
            ZNet.instance == null || ZNet.instance.IsServer()) yield break;
        MultiplayerNetwork.SendHandshake();
    }
}
