/*
 * Chooses the three non-legendary traders that a treasure's reward routes through, starting from a
 * non-legendary source trader. The route is made of the other traders in the source's biome tier
 * plus those one tier above, with tier 6 pairing with tier 4 instead of tier 7. An empty list
 * results unless exactly three traders match and each has a reward for the treasure.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;

namespace ImmersiveTrader;

internal static class LegendaryRewardPlan
{
    internal sealed record Route(TraderDefinition Trader, RewardDefinition Reward, int Multiplier);

    internal static IReadOnlyList<Route> Select(
        IReadOnlyList<TraderDefinition> traders, IReadOnlyList<RewardDefinition> rewards,
        string treasureId, string sourceTrader)
    {
        var source = traders.FirstOrDefault(x => x.Id == sourceTrader && !x.IsLegendary);
        if (source == null) return [];
        var adjacentTier = source.BiomeTier == 6 ? 4 : source.BiomeTier + 1;
        var route = traders.Where(x => !x.IsLegendary &&
            ((x.BiomeTier == source.BiomeTier && x.Id != sourceTrader) || x.BiomeTier == adjacentTier)).ToList();
        if (route.Count != 3) return [];
        var chosen = new List<Route>();
        foreach (var trader in route)
        {
            var reward = rewards.FirstOrDefault(x => x.TraderId == trader.Id && x.TreasureId == treasureId);
            if (reward == null) return [];
            // The multiplier doubles only when both the source and this route trader are tier 6.
            chosen.Add(new Route(trader, reward, source.BiomeTier == 6 && trader.BiomeTier == 6 ? 2 : 1));
        }
        return chosen;
    }
}
