/*
 * Records the owning player's ID and name as strings in an item's custom data and reads them back
 * for ownership checks. An item with no parseable owner ID reads as 0, and neither check treats
 * such an item as another player's or as the player's own.
 */
using System.Globalization;
namespace ImmersiveTrader
{
    /// <summary>Player ownership on each carried item for multiplayer papers and effigies.</summary>
    internal static class ItemOwnership
    {
        private const string OwnerKey = "ImmersiveTrader.Owner";
        private const string OwnerNameKey = "ImmersiveTrader.OwnerName";

        /// <summary>
        /// Overwrites any earlier owner. A null item or owner leaves the item unchanged. The ID is
        /// written in invariant culture so that Owner parses it back the same way under any locale.
        /// </summary>
        internal static void Stamp(ItemDrop.ItemData item, Player? owner)
        {
            if (item == null || owner == null) { return; }
            item.m_customData[OwnerKey]
                = owner.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            item.m_customData[OwnerNameKey] = owner.GetPlayerName() ?? string.Empty;
        }

        internal static long Owner(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null
                && item.m_customData.TryGetValue(OwnerKey, out string? raw)
                && long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
            {
                return id;
            }
            return 0;
        }

        internal static string OwnerName(ItemDrop.ItemData item)
        {
            return item?.m_customData != null
                    && item.m_customData.TryGetValue(OwnerNameKey, out string? name)
                && !string.IsNullOrEmpty(name)
                ? name
                : Tr.T("another player");
        }
        /// <summary>
        /// Returns false for ownerless items and for a null player.
        /// </summary>
        internal static bool IsOwnedBySomeoneElse(ItemDrop.ItemData item, Player player)
        {
            long owner = Owner(item);
            return owner != 0 && player != null && owner != player.GetPlayerID();
        }

        internal static bool IsContractOwner(ItemDrop.ItemData item, Player player)
        {
            return player != null && Owner(item) != 0 && Owner(item) == player.GetPlayerID();
        }
    }
}
