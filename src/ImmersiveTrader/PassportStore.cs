using System.Collections.Generic;

namespace ImmersiveTrader
{
    // The client end: the character's own passports, in their own key of the character's file.
    internal static class PassportStore
    {
        internal static List<string> All(Player player) { return PassportBook.All(player.m_customData); }

        /// <summary>
        /// The result is not used. A blob that does not parse or names another character is not
        /// stored.
        /// </summary>
        internal static void Store(Player player, string blob) { PassportBook.Store(player.m_customData, player.GetPlayerID(), blob); }
    }
}
