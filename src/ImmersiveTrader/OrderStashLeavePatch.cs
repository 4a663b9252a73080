using System;
using HarmonyLib;

namespace ImmersiveTrader
{
    // When the world is left, the items of this world are put away with the
    // character. Skipped while the game is already shutting down. Never throws.
    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class OrderStashLeavePatch
    {
        /// <summary>
        /// Runs before the game's own shutdown, while the local player and inventory still exist to
        /// be emptied into the stash.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(bool ___m_shuttingDown)
        {
            // A second Shutdown call during teardown would find the world already gone.
            if (___m_shuttingDown) return;
            try
            {
                Player player = Player.m_localPlayer;
                if (player != null) OrderStash.Leave(player);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Items of this world were not suspended on leaving: " + ex.Message);
            }
        }
    }
}
