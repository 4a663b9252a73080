namespace ImmersiveTrader.Models;

/// <summary>
/// The reward item and its base amount that a trader's treasure gives.
/// </summary>
public sealed record RewardDefinition(
    string TraderId,
    string TreasureId,
    string ItemPrefab,
    int BaseAmount);
