/*
 * Applies Harmony patches that make the training dummy harmless to players and immune to stagger.
 * They also limit when AI treats the dummy as hostile, to the moments DummyTraining reports it
 * swinging. During active, unpaused training, the local player's skill gains are scaled by the
 * configured bonus and counted.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    /// <summary>
    /// The dummy never hurts you and cannot be staggered.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class DummyHarmlessPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only hits arriving at a player are changed. An exception anywhere is swallowed
                // and leaves the hit as it was.
                if (hit == null || __instance == null || !__instance.IsPlayer()) return;

                var attacker = hit.GetAttacker();
                // The hit is neutralised only when its attacker carries DummyUse.
                if (attacker == null || attacker.GetComponent<DummyUse>() == null) return;

                // Damage is reset to its default, and push, stagger and status effect are zeroed,
                // so the swing lands with no effect.
                hit.m_damage = default;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_statusEffectHash = 0;
                // A backstab multiplier of 1 leaves damage unchanged.
                hit.m_backstabBonus = 1f;
                hit.m_blockable = true;   // so a block still counts as a block
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    internal static class DummyEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // The patch only narrows a true result. It never makes two characters enemies.
            if (!__result) return;

            DummyUse d = null;
            if (a != null) d = a.GetComponent<DummyUse>();
            // The dummy may be either argument, so both are checked.
            if (d == null && b != null) d = b.GetComponent<DummyUse>();
            if (d == null) return;

            // A pairing that involves the dummy stays hostile only while DummyTraining.Swinging
            // reports true for it.
            __result = DummyTraining.Swinging(d);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
    internal static class DummyNoStaggerPatch
    {
        /// <summary>
        /// Returning false skips Stagger for any character with DummyUse. Null instances and other
        /// characters run the original.
        /// </summary>
        private static bool Prefix(Character __instance)
            => __instance == null || __instance.GetComponent<DummyUse>() == null;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.IsStaggering))]
    internal static class DummyNotStaggeringPatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // Even if the game reports a stagger for the dummy, it is forced to false.
            if (__result && __instance != null && __instance.GetComponent<DummyUse>() != null)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    internal static class DummySkillPatch
    {
        private static void Prefix(Skills __instance, ref float factor)
        {
            // Only the local player's Skills qualify, and only while training is active and not
            // paused.
            if (DummyTraining.Active && !DummyTraining.Paused && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSkills())
            {
                // The factor is multiplied. For example, SkillBonus 1.5 applied to a factor of 1
                // gives 1.5.
                factor *= DummyConfig.SkillBonus.Value;
                // Gains is incremented once for each qualifying RaiseSkill call.
                DummyTraining.Gains++;
            }
        }
    }
}
