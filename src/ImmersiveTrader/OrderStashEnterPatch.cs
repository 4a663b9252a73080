using System;
using HarmonyLib;

namespace ImmersiveTrader
{
    // Pulling orders out when this world is entered, once the local player
    // has been loaded. Never throws.
    [HarmonyPatch(typeof(Player), "Load")]
    static class OrderStashEnterPatch
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            // Load also runs for other players' characters; only the local one owns the inventory
            // and stash touched here.
            if (Game.instance == null || ZNet.instance == null || __instance == null || __instance != Player.m_localPlayer) return;
            // Runs after Load so the character's custom data holding the stash is already read.
            try { OrderStash.Enter(__instance); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Items of other worlds were not put away on entering: " + ex.Message);
            }
        }
    }
}
