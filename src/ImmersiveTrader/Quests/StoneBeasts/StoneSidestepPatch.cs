using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts
{
    /// <summary>
    /// The stag's counter: hit it in close and it leaps to one side instead of
    /// shrugging it off.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class StoneSidestepPatch
    {
        /// <summary>
        /// Runs before the damage is applied, so even a killing hit can queue a leap; DrarinorSidestep
        /// drops it later if the stag is dead.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (__instance == null || hit == null || hit.GetTotalDamage() <= 0f) return;
                var side = __instance.GetComponent<DrarinorSidestep>();
                if (side == null) return;
                var view = __instance.GetComponent<ZNetView>();
                // Only the owning peer queues the leap, so it is decided in one place.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                var attacker = hit.GetAttacker();
                if (attacker == null) return;
                // Only hits from attackers within 6 m count. Ranged hits from farther out never
                // trigger it.
                if (Vector3.Distance(attacker.transform.position, __instance.transform.position) < 6f)
                    side.Trigger(attacker.transform.position);
            }
            catch (System.Exception e) { StoneKit.Log.LogWarning("stone sidestep: " + e.Message); }
        }
    }
}
