/*
 * Decides whether a player may train on a dummy by comparing the player's reputation level with
 * its trader against MinReputation. The trader is the dummy's own, else the nearest within 70 m.
 */
using System.Linq;
using ObriNia.Dummy;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    internal static class DummyGate
    {
        // The trader the dummy belongs to, else the nearest trader within 70 m.
        internal static string TraderIdOf(DummyUse dummy)
        {
            string id = dummy.TraderId;
            if (!string.IsNullOrEmpty(id))
            {
                return id;
            }
            return TraderLocationAnchor.NearestTraderId(dummy.transform.position, 70f);
        }

        internal static bool Allowed(Player player, DummyUse dummy, out string why)
        {
            why = "";
            string id = TraderIdOf(dummy);
            // No trader found or no player: allowed, with an empty reason.
            if (string.IsNullOrEmpty(id) || player == null)
            {
                return true;
            }
            int need = DummyConfig.MinReputation.Value;
            int have = TraderReputation.GetLevel(player, id);
            // With MinReputation 5, level 5 passes and level 3 fails; the reason falls back to the
            // id when the registry has no such trader.
            if (have >= need)
            {
                return true;
            }
            var trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == id);
            why = Tr.F("Reputation level {0} with {1} is needed (yours: {2}).", need,
                trader != null ? trader.Name : id, have);
            return false;
        }
    }
}
