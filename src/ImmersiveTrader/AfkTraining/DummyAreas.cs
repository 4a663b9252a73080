/*
 * Harmony patches that hide no-monster areas from a training dummy's own AI: a prefix on
 * MonsterAI.UpdateAI sets the shared InDummyAi flag when the updating object carries DummyUse, and
 * the postfix and finalizer clear it again. While the flag is set, postfixes on the two EffectArea
 * no-monster queries turn a found area into null for any point within 6 m of a dummy.
 */
using HarmonyLib;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    // While a training dummy's own AI updates, no-monster areas within 6 m of a dummy are not reported to it.
    internal static class DummyAreas
    {
        internal static bool InDummyAi;

        internal static bool NearDummy(Vector3 point)
        {
            foreach (var d in DummyUse.All)
            {
                // 36 is 6 squared, so a point 5 m away (25) counts and one 7 m away (49) does not.
                if ((d.transform.position - point).sqrMagnitude < 36f)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsDummy(Component ai)
        {
            return ai != null && ai.GetComponent<DummyUse>() != null;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class DummyAiScopePatch
    {
        static void Prefix(MonsterAI __instance)
        {
            DummyAreas.InDummyAi = DummyAreas.IsDummy(__instance);
        }

        static void Postfix()
        {
            DummyAreas.InDummyAi = false;
        }

        /// <summary>
        /// Clears the flag even when UpdateAI throws, so it cannot leak into later queries; the
        /// exception is returned unchanged.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            DummyAreas.InDummyAi = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideNoMonsterArea))]
    internal static class DummyInsideNoMonstersPatch
    {
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            if (__result != null && DummyAreas.InDummyAi && DummyAreas.NearDummy(p))
            {
                __result = null;
            }
        }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointCloseToNoMonsterArea))]
    internal static class DummyCloseToNoMonstersPatch
    {
        static void Postfix(Vector3 p, ref EffectArea __result)
        {
            if (__result != null && DummyAreas.InDummyAi && DummyAreas.NearDummy(p))
            {
                __result = null;
            }
        }
    }
}
