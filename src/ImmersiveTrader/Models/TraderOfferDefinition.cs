namespace ImmersiveTrader.Models;

/// <summary>
/// One thing a trader sells: the stack for the price, from his reputation level on. BiomeTier is the trader's
/// (0 for the legendary one).
/// </summary>
public sealed record TraderOfferDefinition(
    string TraderId,
    string ItemPrefab,
    int Price,
    int Stack,
    int BiomeTier,
    string Label,
    int RequiredReputationLevel);
