using System;
using UnityEngine;
using ObriNia.Dungeons;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Quest guards that players cannot hurt. The flag goes onto the ZNetView's ZDO, so that
    /// every client sees it, and a hit from a player on a marked creature is dropped, both in
    /// Damage and in the damage RPC.
    /// </summary>
    internal static class QuestGuards
    {
        /// <summary>
        /// The key is read by every client from the ZDO; renaming it leaves creatures already
        /// marked unprotected.
        /// </summary>
        internal const string Flag = "it_guard";

        internal static void Mark(GameObject go)
        {
            ZNetView n = go ? go.GetComponent<ZNetView>() : null;
            ZDO z = n ? n.GetZDO() : null;
            // Without a ZDO, which means an unspawned or invalid view, nothing is marked.
            if (z != null) z.Set(Flag, true);
        }

        internal static bool IsGuard(Character c)
        {
            ZNetView n = c ? c.GetComponent<ZNetView>() : null;
            ZDO z = n ? n.GetZDO() : null;
            return z != null && z.GetBool(Flag, false);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Damage")]
    internal static class QuestGuardImmunePatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Returning false skips the original, so a player's hit on a guard does nothing; any
            // exception lets the hit through.
            try { if (hit != null && hit.GetAttacker() is Player && QuestGuards.IsGuard(__instance)) return false; }
            catch (Exception) { }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class QuestGuardImmuneRpcPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // The same rule is kept in the RPC as in Damage, so a hit routed either way is dropped
            // alike.
            try { if (hit != null && hit.GetAttacker() is Player && QuestGuards.IsGuard(__instance)) return false; }
            catch (Exception) { }
            return true;
        }
    }
}
