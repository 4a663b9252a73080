using System;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// Wrecks of a sea event: shipwrecks and frozen ships are set afloat when
/// they appear, and frozen ones are thawed first.
/// </summary>
internal static class SeaEventWrecks
{
    [HarmonyPatch(typeof(Destructible), "Awake")]
    internal static class Loose
    {
        /// <summary>
        /// Wrecks may carry a Destructible or a WearNTear, so both Awakes are patched and Dress
        /// checks for itself.
        /// </summary>
        private static void Postfix(Destructible __instance)
        {
            if (__instance != null) Dress(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class Built
    {
        private static void Postfix(WearNTear __instance)
        {
            if (__instance == null) return;
            Dress(__instance.gameObject);
            // Event wrecks take no wear from rain or from lacking support.
            ZNetView net = __instance.GetComponent<ZNetView>();
            if (net != null && net.IsValid() && net.GetZDO().GetInt(SeaKeys.Event, 0) != 0
                && __instance.GetComponent<Ship>() == null)
            {
                __instance.m_noSupportWear = false;
                __instance.m_noRoofWear = false;
            }
        }
    }

    private static void Dress(GameObject go)
    {
        try
        {
            ZNetView net = go.GetComponent<ZNetView>();
            if (net == null || !net.IsValid()) return;
            if (net.GetZDO().GetInt(SeaKeys.Event, 0) == 0) return;
            // A wreck that already bobs has been dressed; the two patches may both reach the same
            // object.
            if (go.GetComponent<WreckBob>() != null) return;

            string name = Utils.GetPrefabName(go);
            // Frozen ships are matched without case; the plain wrecks only by the exact
            // "ShipWreck0" prefix.
            bool frozen = name.StartsWith("frozenship", System.StringComparison.OrdinalIgnoreCase);
            if (!frozen && !name.StartsWith("ShipWreck0", System.StringComparison.Ordinal)) return;

            // A frozen ship loses its winter parts and thaws.
            if (frozen)
            {
                IslandBuilder.StripWinter(go);
                SeaWrecks.Thaw(go);
            }

            SeaWrecks.Float(go, 0.4f);
        }
        catch (Exception e)
        {
            SeaLog.Limited("sea.wreck.dress", "events: a wreck: " + e.Message);
        }
    }
}
