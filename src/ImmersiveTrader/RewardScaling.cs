using System;

namespace ImmersiveTrader
{
    /// <summary>
    /// Scales reward amounts by how far apart two biome tiers are and by distance.
    /// </summary>
    public static class RewardScaling
    {
        /// <summary>
        /// The reward multiplier for the gap between two biome tiers: a quarter
        /// more per tier, double for four or more.
        /// </summary>
        public static float GetBiomeMultiplier(int sourceBiomeTier, int targetBiomeTier)
        {
            // The absolute gap makes the order of the two tiers irrelevant: tiers 1 and 4 or 4 and
            // 1 both give a gap of 3 and 1.75.
            int gap = Math.Abs(sourceBiomeTier - targetBiomeTier);
            switch (gap)
            {
                case 0:
                    return 1f;
                case 1:
                    return 1.25f;
                case 2:
                    return 1.5f;
                case 3:
                    return 1.75f;
                default:
                    return 2f;
            }
        }

        /// <summary>
        /// The reward multiplier for a distance in metres.
        /// </summary>
        public static float GetDistanceMultiplier(float metres)
        {
            if (metres < 1000f) return 1.0f;
            if (metres < 2000f) return 1.3f;
            if (metres < 3000f) return 1.6f;
            if (metres < 4000f) return 1.9f;
            // This last band is wider than the others, running from 4000 up to 7500 metres.
            if (metres < 7500f) return 2.2f;
            return 2.5f;
        }

        /// <summary>
        /// The base amount scaled by the biome multiplier and the distance
        /// multiplier together, never less than 1.
        /// </summary>
        public static int GetRewardAmount(int baseAmount, int sourceBiomeTier, int targetBiomeTier, float metres)
        {
            float multiplier = GetMultiplier(sourceBiomeTier, targetBiomeTier);
            // Example: base 10, a tier gap of 2 (1.5) and 2500 metres (1.6) gives 24. Math.Round
            // rounds midpoints to even, so 2.5 becomes 2.
            int amount = (int)Math.Round(baseAmount * multiplier * GetDistanceMultiplier(metres));
            // A result of zero or below, including from a zero or negative base, still pays 1.
            return Math.Max(1, amount);
        }

        public static float GetMultiplier(int sourceBiomeTier, int targetBiomeTier)
        {
            return GetBiomeMultiplier(sourceBiomeTier, targetBiomeTier);
        }
    }
}
