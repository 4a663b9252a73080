/*
 * Passes quest checks through to RootsModule: whether a prefab belongs to it, and whether its
 * quest-reward setting is switched on.
 */
using Jotunn.Entities;
using UnityEngine;
using ImmersiveTrader.Roots;

namespace ImmersiveTrader.Quests
{
    // The quest system's one question to the Roots module.
    internal static class DrarinorLink
    {
        internal static bool IsDrarinorItem(string prefab)
        {
            return RootsModule.Own(prefab);
        }

        internal static bool QuestRewardsEnabled()
        {
            return RootsModule.QuestRewards;
        }
    }
}
