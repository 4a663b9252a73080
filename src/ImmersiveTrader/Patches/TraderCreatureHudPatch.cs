using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// No enemy HUD for characters that are, contain or belong to a trader NPC.
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.TestShow))]
internal static class TraderCreatureHudPatch
{
    private static void Postfix(Character c, ref bool __result) {
        // Checks the character, its parents and its inactive children, so a trader anywhere in the
        // hierarchy hides the enemy HUD.
        if (__result && c != null &&
            (c.GetComponent<Components.TraderNpc>() != null ||
             c.GetComponentInParent<Components.TraderNpc>() != null ||
             c.GetComponentInChildren<Components.TraderNpc>(true) != null))
            __result = false;
    }
}
