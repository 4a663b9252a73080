/*
 * Issues short-lived, single-use ticket ids that bind a sender, player id, kind and subject, then
 * later checks a presented id against all four. Authorize records a ticket and marks its sender,
 * kind and subject triple as active, so a second request for the same triple is refused until the
 * first is consumed or expires. Consume removes the ticket whether or not it matches, and
 * HasPendingIssuedItem looks for live delivery or turn-in tickets for a token. Every entry point
 * holds Sync and calls Prune first, so expired tickets never block a triple or count as pending.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;

namespace ImmersiveTrader
{
    // One-use consent boundary for native item/gold purchases. The server pins sender, character,
    // kind and subject; no client-held trader catalogue can supply those fields.
    internal static class MultiplayerTransactionLedger
    {
        static readonly object Sync = new();
        static readonly Dictionary<string, Ticket> Tickets = new();
        /// <summary>
        /// Maps "sender|kind|subject" to its ticket id; every removal from Tickets also removes the
        /// matching entry here.
        /// </summary>
        static readonly Dictionary<string, string> ActiveSubjects = new();
        static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

        private sealed record Ticket(long Sender, long PlayerId, string Kind, string Subject,
            DateTime ExpiresUtc);

        internal static string Authorize(long sender, long playerId, string kind, string subject)
        {
            MultiplayerAuthority.RequireServer("transaction authorization");
            lock (Sync)
            {
                Prune();
                // One active transaction per actor/kind/subject.
                var activeKey = sender + "|" + kind + "|" + subject;
                // An empty string means refused. Calling Authorize(5, …, "buy", "x") twice within
                // 30 seconds returns an id and then "".
                if (ActiveSubjects.ContainsKey(activeKey)) return string.Empty;
                var id = Guid.NewGuid().ToString("N");
                Tickets[id] = new Ticket(sender, playerId, kind, subject, DateTime.UtcNow + Lifetime);
                ActiveSubjects[activeKey] = id;
                return id;
            }
        }

        internal static bool Consume(long sender, long playerId, string id, string kind, string subject)
        {
            MultiplayerAuthority.RequireServer("transaction authorization consume");
            lock (Sync)
            {
                Prune();
                if (string.IsNullOrEmpty(id) || !Tickets.TryGetValue(id, out Ticket ticket)) return false;
                // The ticket is removed before the fields are compared, so a mismatched or late
                // consume still uses it up and a new Authorize is needed.
                Tickets.Remove(id);
                ActiveSubjects.Remove(ticket.Sender + "|" + ticket.Kind + "|" + ticket.Subject);
                // Expiry is checked again here because a ticket with ExpiresUtc equal to the
                // moment Prune ran survives the prune.
                return ticket.Sender == sender && ticket.PlayerId == playerId && ticket.Kind == kind
                    && ticket.Subject == subject && ticket.ExpiresUtc >= DateTime.UtcNow;
            }
        }

        internal static string Authorize(long sender, Player player, string kind, string subject) =>
            Authorize(sender, player.GetPlayerID(), kind, subject);

        internal static bool Consume(long sender, Player player, string id, string kind, string subject) =>
            Consume(sender, player.GetPlayerID(), id, kind, subject);

        // An active delivery/turn-in ticket for this issued token means the item is still being redeemed.
        internal static bool HasPendingIssuedItem(long playerId, string token)
        {
            lock (Sync)
            {
                Prune();
                // The subject matches when it equals the token or ends with "|" plus the token;
                // subject "trader|abc" matches token "abc".
                return System.Linq.Enumerable.Any(Tickets.Values, t => t.PlayerId == playerId
                    && (t.Kind == "contract-turnin" || t.Kind == "cargo-delivery"
                        || t.Kind == "mieteg-delivery") && (t.Subject == token
                        || t.Subject.EndsWith("|" + token, StringComparison.Ordinal)));
            }
        }

        private static void Prune()
        {
            DateTime now = DateTime.UtcNow;
            var expired = new List<string>();
            foreach (KeyValuePair<string, Ticket> kv in Tickets)
                if (kv.Value.ExpiresUtc < now) expired.Add(kv.Key);
            foreach (string id in expired)
            {
                // Prune is only called from methods already holding Sync; do not re-enter the same lock.
                if (Tickets.TryGetValue(id, out Ticket stale))
                    ActiveSubjects.Remove(stale.Sender + "|" + stale.Kind + "|" + stale.Subject);
                Tickets.Remove(id);
            }
        }
    }
}
