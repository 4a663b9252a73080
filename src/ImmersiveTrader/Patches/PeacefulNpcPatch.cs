/*
 * Forces BaseAI.IsEnemy to false and skips the original check whenever either character is a
 * peaceful NPC, so AI never treats such pairs as enemies.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class PeacefulNpcPatch
{
    private static bool Prefix(Character a, Character b, ref bool __result)
    {
        if (IsPeaceful(a) || IsPeaceful(b))
        {
            __result = false;
            return false;
        }
        return true;
    }

    // Players are never peaceful; a non-player counts if its object name has the mod prefix or it
    // carries the quest dwarf flag.
    private static bool IsPeaceful(Character c)
        => c != null && !c.IsPlayer() &&
           (c.gameObject.name.StartsWith("ImmersiveTrader_", System.StringComparison.Ordinal) ||
            Quests.QuestDwarfFlag.Is(c));
}
