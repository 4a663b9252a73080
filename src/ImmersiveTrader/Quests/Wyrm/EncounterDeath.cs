/*
 * Harmony hooks Character.OnDeath at two points. Before death, the owning client reports any
 * character whose ZDO has "it_sea" set. After death, the code counts the deaths of characters that
 * carry a WyrmBrain.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests.Wyrm;

[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class EncounterDeath
{
  private static void Prefix(Character __instance)
  {
    try
    {
      var nv = __instance ? __instance.GetComponent<ZNetView>() : null;
      if (!nv || !nv.IsValid() || !nv.IsOwner() || !nv.GetZDO().GetBool("it_sea", false)) return;
      var uid = nv.GetZDO().m_uid;
      // Sends the ZDO id as "seadied:<UserID>;<ID>" along with the death position. Any exception
      // is swallowed so the death still goes ahead.
      QuestAreaNet.Report("seadied:" + uid.UserID + ";" + uid.ID, __instance.transform.position);
    }
    catch
    {
    }
  }

  private static void Postfix(Character __instance)
  {
    if (!__instance || !__instance.GetComponent<WyrmBrain>()) return;
    SeaEncounterRunner.Deaths++;
  }
}
