namespace ImmersiveTrader.Models;

/// <summary>
/// A trader: id, shown name, land (BiomeTier is the index in <see cref="ShipUpgrades.Biomes"/>, 0 Meadows to 6
/// Ashlands; 0 for the legendary one), the theme of his quests, and whether he lies about what cargo brings.
/// </summary>
public sealed record TraderDefinition(
    string Id,
    string Name,
    string Biome,
    int BiomeTier,
    string Theme,
    bool IsLegendary = false,
    bool LiesAboutRewards = false);
