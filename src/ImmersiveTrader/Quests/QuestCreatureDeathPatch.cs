using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // A creature a quest points at carries a mark on its ZDO. When it dies, its owner records the
    // kill and, for a marked creature, reports the death, saying whether another creature took it.

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class QuestCreatureDeathPatch
    {
        internal const string Mark = "it_qcreature";

        // Only the owner of the creature reports. The last hit says who killed it: a kill by
        // another creature is counted as stolen.
        private static void Prefix(Character __instance, HitData ___m_lastHit)
        {
            try
            {
                if (!__instance || __instance is Player) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid() || !nv.IsOwner()) return;
                ZDOID id = nv.GetZDO().m_uid;
                // The key is the ZDO id as "UserID;ID", the same form passed to MarkKilled,
                // MarkStolen and the report.
                string key = id.UserID + ";" + id.ID;
                // Every owned non-player death is recorded, marked or not. Only marked creatures
                // are reported on below.
                QuestProgress.MarkKilled(key);
                Character by = ___m_lastHit != null ? ___m_lastHit.GetAttacker() : null;
                // Stolen: killed by another creature that is neither tamed, itself, nor a quest guard.
                bool stolen = by && !(by is Player) && !by.IsTamed() && by != __instance && !QuestGuards.IsGuard(by);
                if (stolen) QuestProgress.MarkStolen(key);
                if (nv.GetZDO().GetBool(Mark, false))
                    QuestAreaNet.Report("qdead:" + key + (stolen ? "|stolen" : ""), __instance.transform.position);
            }
            catch (System.Exception) { }
        }
    }
}
