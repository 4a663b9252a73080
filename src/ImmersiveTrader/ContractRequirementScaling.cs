using System;

namespace ImmersiveTrader;

/// <summary>
/// Contract requirements are authored for the easiest relationship tier.  When a
/// player already has a better relationship with that trader, progressively fewer
/// repetitions are necessary.  A scaled requirement never drops below one, so a
/// contract cannot become completable with zero actions.
/// </summary>
public static class ContractRequirementScaling
{
    public static float MultiplierForLevel(int reputationLevel) => reputationLevel switch
    {
        <= 1 => 1f,
        2 => 0.9f,
        3 => 0.8f,
        4 => 0.7f,
        _ => 0.6f
    };

    public static int Scale(int baseRequired, int reputationLevel)
    {
        // Zero or negative base counts also come out as one, so a badly authored contract never
        // needs zero kills.
        if (baseRequired <= 1)
        {
            return Math.Max(1, baseRequired);
        }

        // Rounds up, so scaling removes at most the fractional part: base 7 at level 3 gives 7 ×
        // 0.8 = 5.6, so 6 kills.
        return Math.Max(1, (int)Math.Ceiling(baseRequired * MultiplierForLevel(reputationLevel)));
    }
}
