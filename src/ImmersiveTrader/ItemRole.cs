namespace ImmersiveTrader
{
    /// <summary>What one of the mod's items is for: an ordinary item, loot (never a quest item), or a quest item.</summary>
    internal enum ItemRole { Default, Loot, Quest }
}
