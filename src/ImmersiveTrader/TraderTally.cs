using System.Globalization;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Counts per trader how many deals have been handled: contracts, cargo
    /// lots and finished contracts. The counts are kept on the character
    /// save, not on the trader itself (see <see cref="CharacterScope"/>).
    /// </summary>
    internal static class TraderTally
    {
        internal const string Contracts = "contract";
        internal const string Cargo = "cargo";
        internal const string ContractDone = "contractdone";
        internal const string NewContracts = "newcontract";

        internal const string CargoRoute = "cargoroute"; // lots that have been taken on, by treasure type and destination

        /// <summary>
        /// Counts a lot that has been taken on towards its treasure type and
        /// destination.
        /// </summary>
        internal static void AddRoute(Player player, string treasureId, string targetId)
        {
            // Both ids share one key joined by ">". For example, "amber" and "camp" are stored as
            // "IT_tally_cargoroute_amber>camp". With both ids empty the key is still ">", so such
            // a route is counted.
            Add(player, CargoRoute, treasureId + ">" + targetId);
        }

        /// <summary>
        /// The number of lots counted for a treasure type and destination.
        /// </summary>
        internal static int GetRoute(Player player, string treasureId, string targetId)
        {
            return Get(player, CargoRoute, treasureId + ">" + targetId);
        }

        private static string Key(string kind, string trader)
            => "IT_tally_" + kind + "_" + trader;

        internal static void Add(Player player, string kind, string trader)
        {
            // Only for the local player.
            // His tally itself is on his character save, not on the trader.
            if (player == null || player != Player.m_localPlayer || string.IsNullOrEmpty(trader))
            {
                return;
            }

            // Each call reads the stored count, adds one and writes it back as invariant text. A
            // missing or unreadable entry therefore restarts the count at 1.
            CharacterScope.SetData(player, Key(kind, trader),
                (Get(player, kind, trader) + 1).ToString(CultureInfo.InvariantCulture));
        }

        internal static int Get(Player player, string kind, string trader)
        {
            // Unlike Add, this reads for any player. A null player, no entry or text that is not
            // an integer all count as 0.
            if (player != null && CharacterScope.TryData(player, Key(kind, trader), out var value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
            {
                return count;
            }

            return 0;
        }
    }
}
