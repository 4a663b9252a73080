/*
 * Keeps the dummy build piece in the Hammer's piece table only while cheat mode is on. The piece
 * table is rechecked each time the player rebuilds known recipes or available pieces. When cheats
 * are on, the dummy's placement ghost is also allowed inside no-build zones.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    // The dummy piece in the hammer's build menu while cheats are on, and out of it otherwise.
    internal static partial class DummyPrefab
    {
        internal static bool CheatsOn => Terminal.m_cheat;

        internal static void RefreshVisibility(Player player)
        {
            // Nothing happens until the piece exists and a player is given.
            if (piece == null || player == null) return;
            bool on = CheatsOn;
            // The piece's enabled flag follows the cheat state, together with its place in the
            // list below.
            piece.m_enabled = on;
            var hammer = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Hammer") : null;
            var site = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (site == null) return;
            // Checking membership first means repeated calls in the same cheat state add no
            // duplicates and remove nothing twice.
            bool listed = site.m_pieces.Contains(piece.gameObject);
            if (on && !listed) site.m_pieces.Add(piece.gameObject);
            else if (!on && listed) site.m_pieces.Remove(piece.gameObject);
        }
    }

    // ---- dummy piece visibility and placement ----
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateKnownRecipesList))]
    internal static class DummyKnownPatch
    {
        /// <summary>
        /// As a prefix, this adjusts the Hammer list before the original rebuilds the known recipes
        /// from it.
        /// </summary>
        private static void Prefix(Player __instance) => DummyPrefab.RefreshVisibility(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateAvailablePiecesList))]
    internal static class DummyAvailablePatch
    {
        private static void Prefix(Player __instance) => DummyPrefab.RefreshVisibility(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    internal static class DummyPlacementPatch
    {
        /// <summary>
        /// FieldRefAccess gives read and write access by reference to Player's non-public fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> Status =
            AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");

        private static readonly System.Reflection.MethodInfo Valid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>
        /// The postfix runs after the game has computed the placement status.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                var g = Ghost(__instance);
                // A prefix match also accepts instance names that carry a suffix after the prefab
                // name. Every other ghost is ignored.
                if (g == null || !g.name.StartsWith("TD_TraderDummy", StringComparison.Ordinal))
                    return;

                if (!DummyPrefab.CheatsOn) return;
                // Only the no-build-zone verdict is overridden. Any other failure status is kept.
                if (Status(__instance) != Player.PlacementStatus.NoBuildZone) return;

                // The status is written through the field ref, and SetPlacementGhostValid(true) is
                // called if it was found, so the valid state is set alongside the status.
                Status(__instance) = Player.PlacementStatus.Valid;
                if (Valid != null) Valid.Invoke(__instance, new object[] { true });
            }
            catch { }
        }
    }
}
