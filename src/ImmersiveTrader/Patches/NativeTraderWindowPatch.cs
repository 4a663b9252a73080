/*
 * Ties the helper-driven trader window to the game's StoreGui. Before every StoreGui update, the
 * helper is kept at the NPC and the Use input is cleared during the first frames after opening.
 * When StoreGui hides while a helper is active, the state around the close is logged, and then the
 * helper window and the trader dock are closed.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches;

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
internal static class NativeTraderWindowOpenInputPatch
{
    private static void Prefix()
    {
        NativeTraderWindow.KeepHelperAtNpc();
        // Right after opening, reset the Use button so StoreGui cannot poll
        // the same press again in its Update pass.
        if (NativeTraderWindow.HasActiveHelper &&
            Time.frameCount - NativeTraderWindow.OpeningFrame <= 2)
            ZInput.ResetButtonStatus("Use");
    }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
internal static class NativeTraderWindowHidePatch
{
    private static void Postfix()
    {
        // Runs only while a helper is active, so store hides unrelated to it do nothing here.
        if (NativeTraderWindow.HasActiveHelper)
        {
            var npc = NativeTraderWindow.ActiveNpc;
            var player = Player.m_localPlayer;
            // A distance of -1 marks a missing NPC or player in the log instead of a real
            // distance.
            var npcDistance = npc != null && player != null
                ? Vector3.Distance(npc.transform.position, player.transform.position)
                : -1f;
            Plugin.Log.LogDebug($"Native shop closed after {Time.frameCount - NativeTraderWindow.OpeningFrame} frames; " +
                $"NPC distance={npcDistance:0.0} m, helper distance={NativeTraderWindow.HelperDistance(player):0.0} m, " +
                $"inventory={InventoryGui.IsVisible()}, map={Minimap.IsOpen()}, " +
                $"dead={player != null && player.IsDead()}, cutscene={player != null && player.InCutscene()}, " +
                $"Use={ZInput.GetButtonDown("Use")}, Escape={ZInput.GetKeyDown(KeyCode.Escape)}, Back={ZInput.GetButtonDown("JoyButtonB")}.");
            NativeTraderWindow.Close();
            ImmersiveTrader.Quests.TraderDock.StoreHidden();
        }
    }
}
