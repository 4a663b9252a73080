/*
 * Maps an asset id to a prefab name beginning with IT_; null, empty and IT_ ids are returned
 * unchanged.
 */
using System;

namespace ImmersiveTrader.Armor
{
    internal static class ArmorIds
    {
        internal static string Prefab(string assetId)
        {
            if (string.IsNullOrEmpty(assetId))
                return assetId;
            if (assetId.StartsWith("IT_", StringComparison.Ordinal))
                return assetId;
            // "TDG_Boots" gives "IT_Boots", and an id with no known prefix, such as "Boots", also
            // gives "IT_Boots".
            if (assetId.StartsWith("TDG_", StringComparison.Ordinal))
                return "IT_" + assetId.Substring(4);
            if (assetId.StartsWith("TD_", StringComparison.Ordinal))
                return "IT_" + assetId.Substring(3);
            return "IT_" + assetId;
        }
    }
}
