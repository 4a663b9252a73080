using System.Collections.Generic;

namespace ImmersiveTrader
{
    /// <summary>
    /// The Trusted gifts the server has handed out, one per player and trader, kept in the state file
    /// ImmersiveTrader-trust-gifts.txt. Only Reload is used in src: it drops what is held in memory, so a
    /// restored or another world's file is read again on the next use.
    /// </summary>
    internal static class TraderTrustReward
    {
        private static readonly object Sync = new object();
        private static readonly HashSet<string> Given = new HashSet<string>();

        internal static void Reload() { lock (Sync) Given.Clear(); }
    }
}
