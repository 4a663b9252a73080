/*
 * Prefix on Humanoid.StartAttack that returns false and skips the attack while the local player
 * stands inside TraderSafeZone. A center-screen notice is shown at most once every 3 seconds.
 * Other humanoids and remote players run the original method untouched.
 */
using HarmonyLib;
using ImmersiveTrader.Components;
using ObriNia.Dummy;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// The local player cannot start an attack inside a trader camp's safe zone,
// unless training is active.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class SafeZoneAttackPatch
{
    private static float _nextMessage;

    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (__instance is not Player player || player != Player.m_localPlayer)
            return true;
        if (!TraderSafeZone.Contains(player.transform.position)) return true;
        if (Training.Active) return true;
        if (Time.time >= _nextMessage)
        {
            _nextMessage = Time.time + 3f;
            player.Message(MessageHud.MessageType.Center,
                Tr.T("No fighting inside the trader's camp."));
        }
        // The attack is refused even when the throttle suppresses the notice.
        __result = false;
        return false;
    }
}
