using System.Collections.Generic;

namespace ImmersiveTrader
{
    /// <summary>
    /// The Trusted gifts the server has handed out, one per player and trader, kept in a state file. Only Reload
    /// is used in src: it drops what is held in memory so a restored or another world's file is read again.
    /// </summary>
    internal static class TraderTrustReward
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<string> Given = new HashSet<string>();
        private static bool loaded;
        private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-trust-gifts.txt");

        internal static void Reload() { lock (Sync) { Given.Clear(); loaded = false; } }

        /// <summary>Whether this player already had the Trusted gift of this trader.</summary>
        internal static bool Had(long playerId, string traderId)
        {
            lock (Sync)
            {
                if (!loaded) { loaded = true; Given.UnionWith(ObriNia.StateFile.ReadLines(FilePath)); }
                return Given.Contains(MultiplayerPlayerState.KeyIn(WorldScope.Id(), playerId, "trust", traderId));
            }
        }
    }
}
