using System.Collections.Generic;

namespace ImmersiveTrader
{
    // Client mirror of the server's world-scoped issued ledger.
    internal static class OrderBook
    {
        static readonly Dictionary<string, MultiplayerIssuedLedger.Order> Orders = new();
        static string listTag = string.Empty;
        static float nextAsk;
        static ZNet listFor;
        static bool received;

        internal static double ReceivedAt;

        /// <summary>
        /// The list counts only if it was received for this ZNet instance and for the current world
        /// tag.
        /// </summary>
        internal static bool Fresh => received && listFor == ZNet.instance && ZNet.instance != null && listTag == WorldTag.Current;

        internal static void Replace(IEnumerable<MultiplayerIssuedLedger.Order> list, double now)
        {
            Orders.Clear();
            // If tokens repeat, the later order overwrites the earlier one.
            foreach (MultiplayerIssuedLedger.Order o in list) Orders[o.Token] = o;
            ReceivedAt = now;
            listFor = ZNet.instance;
            listTag = WorldTag.Current;
            received = true;
        }

        // Token -> issued order, any lifecycle state.
        internal static bool TryGet(string token, out MultiplayerIssuedLedger.Order order)
        {
            order = null;
            return !string.IsNullOrEmpty(token) && Orders.TryGetValue(token, out order);
        }

        internal static IReadOnlyCollection<MultiplayerIssuedLedger.Order> All => Orders.Values;

        internal static void Tick(Player player)
        {
            if (ZNet.instance == null) return;
            if (listFor != ZNet.instance)
            {
                // World changed: drop the stale mirror.
                Orders.Clear();
                ReceivedAt = 0;
                received = false;
                listFor = ZNet.instance;
                listTag = string.Empty;
                nextAsk = 0;
            }

            // The world tag may change while the same ZNet persists; ask again right away.
            if (received && listTag != WorldTag.Current) nextAsk = 0;

            if (UnityEngine.Time.unscaledTime < nextAsk) return;
            // Until the first list arrives it asks every second, and after that every 45 seconds.
            nextAsk = UnityEngine.Time.unscaledTime + (received ? 45f : 1f);
            // The authority reads its own live ledger; other clients ask the server.
            if (MultiplayerAuthority.CanMutatePersistentState())
            {
                // The authority fills the mirror directly, with no network round trip.
                Replace(MultiplayerIssuedLedger.ActiveOrders(player.GetPlayerID()), ZNet.instance.GetTimeSeconds());
            }
            else MultiplayerNetwork.RequestOrders(player);
        }

        /// <summary>
        /// The next Tick refreshes regardless of the timer.
        /// </summary>
        internal static void AskSoon() => nextAsk = 0;
    }
}
