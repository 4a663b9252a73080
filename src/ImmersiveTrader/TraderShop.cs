using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>What a trader sells to one character now: his default stock at the server's prices and the server's
    /// own additions, from the reputation level each needs, once the boss before his land is down.</summary>
    internal static class TraderShop
    {
        internal static TraderOfferDefinition[] GetAvailableOffers(Player player, string traderId)
        {
            TraderDefinition trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == traderId);
            if (trader == null || player == null || !ProgressionGate.CanAccessTrader(player, trader)) return Array.Empty<TraderOfferDefinition>();
            int level = TraderReputation.GetLevel(player, traderId);
            IReadOnlyDictionary<string, int> prices = CustomPrices.Active;
            return TraderShopRegistry.BaseOffers.Where(o => o.TraderId == traderId)
                .Select(o => prices.TryGetValue(CustomPrices.KeyOf(traderId, o.ItemPrefab), out int price) ? o with { Price = price } : o)
                .Concat(CustomStock.Active.Where(o => o.TraderId == traderId))
                .Where(o => o.RequiredReputationLevel <= level && EnhancementStock.Allows(o.ItemPrefab))
                .ToArray();
        }
    }
}
