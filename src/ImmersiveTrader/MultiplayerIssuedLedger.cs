/*
 * Keeps a server-side ledger of order tokens of kinds such as "cargo" and "contract". It holds
 * them in the Entries dictionary and mirrors every change as a tab-separated row appended to a
 * state file. Issue creates an unconfirmed token that lapses after two minutes unless Confirm
 * makes it live. Consume, Cancel, Lose, ClearActive and the expiry pass then mark it consumed
 * rather than removing it. Ledger methods take the Sync lock and call Load, which replays the file
 * once until Reload. Query methods also run PrunePrepared, and Compact rewrites the file with only
 * live confirmed rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ImmersiveTrader
{
    // Tickets the server has issued for delivery jobs, crafting orders and contracts. A token is valid only for the player, kind, trader and subject it was issued for, and only until it is consumed.
    internal static class MultiplayerIssuedLedger
    {
        /// <summary>
        /// Set by Load before it reads the file, so the file is replayed once per Reload.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Rows appended since the last rewrite. Persist increments it and Compact resets it, so
        /// with CompactEveryWrites at 128 the 128th append triggers a rewrite.
        /// </summary>
        private static int writesSinceCompact;
        private const int CompactEveryWrites = 128;
        /// <summary>
        /// Guards both dictionaries and the counters. Load, Persist, Compact and PrunePrepared take
        /// no lock themselves, so callers must already hold it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Keyed by token. Consumed entries stay in memory, so a spent token keeps failing
        /// validation instead of looking unknown.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Wall-clock issue times of tokens not yet confirmed. It lives only in memory, which is
        /// consistent with Load skipping unconfirmed rows.
        /// </summary>
        private static readonly Dictionary<string, DateTime> PreparedUtc = new Dictionary<string, DateTime>();
        private static readonly TimeSpan PreparedLifetime = TimeSpan.FromMinutes(2);
        private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-issued-ledger.txt");

        /// <summary>
        /// Context holds the required amount in its first '|' field and optionally a reward skill
        /// in the second. IssuedAt is game time in seconds, with 0 meaning unknown.
        /// </summary>
        private sealed record Entry(string WorldId, long PlayerId, string Kind, string Trader, string Subject, string Context, int Progress, bool Confirmed, bool Consumed, double IssuedAt = 0);

        // The world these orders belong to: the server's tag, else the local player's world.
        private static string WorldNow() => WorldTag.Server() ?? MultiplayerPlayerState.WorldId();

        // An order counts only in the world it was issued for.
        private static bool Here(Entry e) => OrderWorld.Here(e.WorldId, WorldTag.Server(), MultiplayerPlayerState.WorldId());

        // Rebinds a player's carried orders from before the world tags to this server's world. Returns how many were rebound.
        internal static int Adopt(long playerId, IEnumerable<string> carriedTokens)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger adoption");
            var world = WorldTag.Server();
            // Without a server tag there is nothing to rebind to, so the ledger is left untouched
            // and 0 is returned.
            if (world == null) return 0;
            var adopted = 0;
            lock (Sync)
            {
                Load();
                var localWorld = MultiplayerPlayerState.WorldId();
                foreach (var token in carriedTokens)
                {
                    if (string.IsNullOrEmpty(token) || !Entries.TryGetValue(token, out var entry)) continue;
                    // Only live confirmed orders owned by this player are moved. Tokens in the
                    // list that belong to someone else are ignored.
                    if (entry.Consumed || !entry.Confirmed || entry.PlayerId != playerId) continue;
                    // Already tagged, or from another world: nothing to do.
                    if (WorldTag.IsTag(entry.WorldId) || entry.WorldId != localWorld) continue;
                    // The rebound copy is appended as a new row. Because Load keeps the last row
                    // per token, this row overrides the untagged one on the next replay.
                    var rebound = entry with { WorldId = world };
                    Entries[token] = rebound;
                    Persist(token, rebound);
                    adopted++;
                    Plugin.Log.LogInfo($"{entry.Kind} {entry.Subject} of player {entry.PlayerId} ({entry.Trader}) from before the world tags belongs to this world now ({world}).");
                }
            }
            return adopted;
        }

        // Drops everything held in memory; the next access reloads from disk.
        internal static void Reload()
        {
            lock (Sync)
            {
                // Unconfirmed tokens are forgotten along with their timers. Load skips unconfirmed
                // rows, so they cannot be confirmed after a reload.
                Entries.Clear();
                PreparedUtc.Clear();
                writesSinceCompact = 0;
                loaded = false;
                CargoExpiry.Reload();
            }
        }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (var line in ObriNia.StateFile.ReadLines(FilePath))
            {
                // Columns in order: token, world, player, kind, trader, subject, context,
                // progress, confirmed, consumed, issue time, matching Serialize.
                var parts = line.Split('\t');
                // Older lines lack the confirmed column (9 fields) or the issue time (10 fields).
                if (parts.Length != 9 && parts.Length != 10 && parts.Length != 11) continue;
                // Rows with an unreadable player ID or progress are skipped silently.
                if (!long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId)) continue;
                if (!int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var progress)) continue;
                // A 9-field row predates the confirmed column, so it counts as confirmed and its
                // consumed flag sits in column 8. A 10- or 11-field row reads confirmed from
                // column 8 and consumed from column 9.
                var confirmed = parts.Length == 9 || parts[8] == "1";
                var consumed = parts.Length == 9 ? parts[8] == "1" : parts[9] == "1";
                // A token issued but never confirmed before the reload is dropped.
                if (!confirmed) continue;
                double issuedAt = 0;
                if (parts.Length == 11 && double.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedIssued)) issuedAt = parsedIssued;
                // A later row for the same token replaces an earlier one, so replaying the
                // append-only file leaves each token in its latest state.
                Entries[parts[0]] = new Entry(parts[1], playerId, parts[3], parts[4], parts[5], parts[6], progress, confirmed, consumed, issuedAt);
            }
        }

        /// <summary>
        /// Creates a token that does not count as active until Confirm is called for it.
        /// </summary>
        internal static string Issue(long playerId, string kind, string trader, string subject, string context = "")
        {
            MultiplayerAuthority.RequireServer("issued-item ledger mutation");
            lock (Sync)
            {
                Load();
                // The "N" format yields 32 hex digits without separators, so a token can never
                // contain the tab used between columns.
                var token = Guid.NewGuid().ToString("N");
                // The entry starts unconfirmed with progress 0. Without ZNet the issue time is 0,
                // and ExpireContracts later restamps that for limited contracts.
                var entry = new Entry(WorldNow(), playerId, kind, trader, subject, context, 0, false, false, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
                Entries[token] = entry;
                // An unconfirmed token is dropped once PreparedLifetime has passed.
                PreparedUtc[token] = DateTime.UtcNow;
                // The unconfirmed row is written too, but Load ignores it, so it only matters once
                // Confirm appends the confirmed row.
                Persist(token, entry);
                return token;
            }
        }

        // A token is valid only for the player, kind, trader and subject it was issued for.
        internal static bool IsValid(long playerId, string token, string kind, string trader, string subject)
        {
            lock (Sync)
            {
                Load();
                // This check runs no expiry pass, so it sees the ledger as the last PrunePrepared
                // left it.
                return !string.IsNullOrEmpty(token)
                    && Entries.TryGetValue(token, out var entry)
                    && !entry.Consumed
                    && entry.Confirmed
                    && Here(entry)
                    && entry.PlayerId == playerId
                    && entry.Kind == kind
                    && entry.Trader == trader
                    && entry.Subject == subject;
            }
        }

        /// <summary>
        /// Hands back the context string an order was issued with, for callers that need its stored
        /// fields. It gives an empty string when the token fails validation.
        /// </summary>
        internal static bool TryGetContext(long playerId, string token, string kind, string trader, string subject, out string context)
        {
            lock (Sync)
            {
                Load();
                // IsValid takes Sync again while it is already held. This works because the C#
                // lock is re-entrant.
                if (IsValid(playerId, token, kind, trader, subject) && Entries.TryGetValue(token, out var entry))
                {
                    context = entry.Context;
                    return true;
                }
                context = string.Empty;
                return false;
            }
        }

        // Live orders of one kind for this player, optionally at one trader.
        internal static int CountActive(long playerId, string kind, string trader = null)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger query");
            lock (Sync)
            {
                Load();
                // Pruning first makes sure expired contracts and cargo are excluded from the
                // count.
                PrunePrepared();
                // A null trader counts matching orders at every trader.
                return Entries.Values.Count(e => !e.Consumed && e.Confirmed && Here(e) && e.PlayerId == playerId && e.Kind == kind && (trader == null || e.Trader == trader));
            }
        }

        /// <summary>
        /// Checks whether any live order matches all four keys, regardless of which token it holds.
        /// </summary>
        internal static bool HasActive(long playerId, string kind, string trader, string subject)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger query");
            lock (Sync)
            {
                Load();
                PrunePrepared();
                return Entries.Values.Any(e => !e.Consumed && e.Confirmed && Here(e) && e.PlayerId == playerId && e.Kind == kind && e.Trader == trader && e.Subject == subject);
            }
        }

        internal sealed record ActiveJob(string Token, string Kind, string Trader, string Subject);

        // Every unfinished order of one kind at one trader.
        internal static IReadOnlyList<ActiveJob> GetActive(long playerId, string kind, string trader)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger query");
            lock (Sync)
            {
                Load();
                PrunePrepared();
                // ToArray takes the snapshot inside the lock, so callers get a copy that later
                // changes do not affect.
                return Entries
                    .Where(p => p.Value.Confirmed && !p.Value.Consumed && Here(p.Value) && p.Value.PlayerId == playerId && p.Value.Kind == kind && p.Value.Trader == trader)
                    .Select(p => new ActiveJob(p.Key, p.Value.Kind, p.Value.Trader, p.Value.Subject))
                    .ToArray();
            }
        }

        internal sealed record Order(string Token, string Kind, string Trader, string Subject, double IssuedAt, int Progress, int Required);

        // Every order a player has outstanding, with its progress and required amount.
        internal static IReadOnlyList<Order> ActiveOrders(long playerId)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger query");
            lock (Sync)
            {
                Load();
                PrunePrepared();
                // The world is read once and used for every cargo start time in this snapshot.
                var world = WorldNow();
                return Entries
                    .Where(p => p.Value.Confirmed && !p.Value.Consumed && Here(p.Value) && p.Value.PlayerId == playerId)
                    .Select(p =>
                    {
                        var e = p.Value;
                        // Only contracts take their required amount from a registered activity.
                        var activity = e.Kind == "contract" ? TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == e.Subject && x.TraderId == e.Trader) : null;
                        // A cargo order reports the start that CargoExpiry.Start computes, the
                        // same call ExpireCargo measures the lifetime from. Other kinds report
                        // their stored issue time.
                        var issuedAt = e.Kind == "cargo" && ZNet.instance != null ? CargoExpiry.Start(world, e.IssuedAt, ZNet.instance.GetTimeSeconds()) : e.IssuedAt;
                        // Required is 0 for anything other than a contract whose activity is
                        // registered.
                        return new Order(p.Key, e.Kind, e.Trader, e.Subject, issuedAt, e.Progress, activity != null ? ParseRequired(e.Context, activity.RequiredAmount) : 0);
                    })
                    .ToArray();
            }
        }

        // An administrator's reset: drops every live order of one kind (at one trader, or at all when trader is null) for a player. Returns how many were cleared.
        internal static int ClearActive(long playerId, string kind, string trader)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger clear");
            lock (Sync)
            {
                Load();
                PrunePrepared();
                var cleared = 0;
                // The loop writes to Entries, so it iterates over a copied array.
                foreach (var pair in Entries.ToArray())
                    if (!pair.Value.Consumed && pair.Value.Confirmed && Here(pair.Value) && pair.Value.PlayerId == playerId && pair.Value.Kind == kind && (trader == null || pair.Value.Trader == trader))
                    {
                        var entry = pair.Value with { Consumed = true };
                        // Compaction is held back here because Entries is updated only on the next
                        // line. A rewrite at this point would still store the row as live. The
                        // check after the loop catches up.
                        Persist(pair.Key, entry, false);
                        Entries[pair.Key] = entry;
                        cleared++;
                    }
                if (writesSinceCompact >= CompactEveryWrites) Compact();
                if (cleared > 0) Plugin.Log.LogInfo($"Admin cleared {cleared} {kind} order(s) of player {playerId}{(trader != null ? " at " + trader : "")}.");
                return cleared;
            }
        }

        // The order's item was lost on the ground, so the order can never complete and its slot is freed. False when the token is unknown, finished, unconfirmed or of another kind.
        internal static bool Lose(string token, string kind)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger loss");
            lock (Sync)
            {
                Load();
                // Only the token, kind and world are checked here. Player, trader and subject are
                // not.
                if (string.IsNullOrEmpty(token) || !Entries.TryGetValue(token, out var entry) || entry.Consumed || !entry.Confirmed || entry.Kind != kind || !Here(entry)) return false;
                var lost = entry with { Consumed = true };
                Entries[token] = lost;
                // Entries already holds the consumed row, so a compaction triggered here drops it
                // correctly.
                Persist(token, lost);
                Plugin.Log.LogInfo($"{kind} {entry.Subject} of player {entry.PlayerId} ({entry.Trader}) was lost on the ground; its slot is free.");
                return true;
            }
        }

        internal sealed record Detail(string Kind, string Subject, int Progress, int Required, double IssuedAt);

        // The live orders a player holds at one trader, sorted by kind and subject.
        internal static IReadOnlyList<Detail> Details(long playerId, string trader)
        {
            // Like ActiveOrders but limited to one trader. It reports the stored issue time even
            // for cargo.
            MultiplayerAuthority.RequireServer("issued-item ledger query");
            lock (Sync)
            {
                Load();
                PrunePrepared();
                return Entries.Values
                    .Where(e => e.Confirmed && !e.Consumed && Here(e) && e.PlayerId == playerId && e.Trader == trader)
                    .Select(e =>
                    {
                        var activity = e.Kind == "contract" ? TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == e.Subject && x.TraderId == e.Trader) : null;
                        return new Detail(e.Kind, e.Subject, e.Progress, activity != null ? ParseRequired(e.Context, activity.RequiredAmount) : 0, e.IssuedAt);
                    })
                    .OrderBy(d => d.Kind).ThenBy(d => d.Subject).ToArray();
            }
        }

        // Cancels a valid order unless a transaction for it is still pending.
        internal static bool Cancel(long playerId, string token, string kind, string trader, string subject)
        {
            MultiplayerAuthority.RequireServer("issued-item cancellation");
            lock (Sync)
            {
                Load();
                if (!IsValid(playerId, token, kind, trader, subject)) return false;
                // An order with a transaction still pending in the other ledger cannot be
                // cancelled.
                if (MultiplayerTransactionLedger.HasPendingIssuedItem(playerId, token)) return false;
                // The indexer cannot fail here because IsValid has just found the token.
                var entry = Entries[token] with { Consumed = true };
                // Compaction is skipped for the same reason as in ClearActive: Entries is updated
                // after this write.
                Persist(token, entry, false);
                Entries[token] = entry;
                if (writesSinceCompact >= CompactEveryWrites) Compact();
                return true;
            }
        }

        internal sealed record ProgressUpdate(string Token, int Progress, int Required, string Context = "");

        // The server's progress count for a player's unclaimed contracts.
        internal static IReadOnlyList<ProgressUpdate> GetContractProgress(long playerId)
        {
            MultiplayerAuthority.RequireServer("contract progress snapshot");
            var updates = new List<ProgressUpdate>();
            lock (Sync)
            {
                Load();
                PrunePrepared();
                foreach (var pair in Entries)
                {
                    var e = pair.Value;
                    if (e.Consumed || !e.Confirmed || !Here(e) || e.PlayerId != playerId || e.Kind != "contract") continue;
                    var activity = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == e.Subject && x.TraderId == e.Trader);
                    // Contracts whose activity is no longer registered are left out, since their
                    // required amount is unknown.
                    if (activity == null) continue;
                    updates.Add(new ProgressUpdate(pair.Key, e.Progress, ParseRequired(e.Context, activity.RequiredAmount), e.Context));
                }
            }
            return updates;
        }

        // Counts a kill toward each carried contract whose target matches, crediting each contract definition at most once per kill.
        internal static IReadOnlyList<ProgressUpdate> RegisterContractKill(long playerId, string prefabName, IReadOnlyCollection<string> carriedTokens)
        {
            MultiplayerAuthority.RequireServer("contract kill progress");
            var updates = new List<ProgressUpdate>();
            lock (Sync)
            {
                Load();
                PrunePrepared();
                // Holds activity IDs already advanced by this kill. With two certificates for the
                // same contract, the first incomplete one found takes the kill and the other does
                // not.
                var credited = new HashSet<string>(StringComparer.Ordinal);
                // Iterates a copy because matching entries are replaced during the loop.
                foreach (var pair in new List<KeyValuePair<string, Entry>>(Entries))
                {
                    var e = pair.Value;
                    // Only tokens the player actually carries can gain progress.
                    if (!carriedTokens.Contains(pair.Key) || e.Consumed || !e.Confirmed || !Here(e) || e.PlayerId != playerId || e.Kind != "contract") continue;
                    var activity = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == e.Subject && x.TraderId == e.Trader);
                    if (activity == null || credited.Contains(activity.Id)) continue;
                    var required = ParseRequired(e.Context, activity.RequiredAmount);
                    // A finished certificate passes the kill on. For example, with A at 5/5 and B
                    // at 2/5 for the same contract, B moves to 3/5.
                    if (e.Progress >= required) continue;
                    Entry updated;
                    if (ContractTargets.IsComposite(activity.TargetPrefab))
                    {
                        var parts = ContractTargets.Parts(activity.TargetPrefab);
                        var progress = ContractTargets.ReadPartProgress(e.Context, parts.Count);
                        var hit = -1;
                        // One kill credits at most one part: the first part that still needs kills
                        // and matches the prefab.
                        for (var p = 0; p < parts.Count && hit < 0; p++)
                            if (progress[p] < parts[p].Count && ContractTargets.PartMatches(parts[p], prefabName)) hit = p;
                        if (hit < 0) continue;
                        progress[hit]++;
                        // Total progress is the sum of the part counts, capped at required. For
                        // example, part counts [2,1] with a hit on part 1 become [2,2], giving
                        // progress 4.
                        updated = e with { Progress = Math.Min(required, progress.Sum()), Context = ContractTargets.WritePartProgress(e.Context, progress) };
                    }
                    else
                    {
                        if (!ContractTargets.Matches(activity.TargetPrefab, prefabName)) continue;
                        // A single target adds one kill, never going past required.
                        updated = e with { Progress = Math.Min(required, e.Progress + 1) };
                    }
                    Entries[pair.Key] = updated;
                    Persist(pair.Key, updated);
                    credited.Add(activity.Id);
                    // Returned so the caller can pass the new counts and context on to the player.
                    updates.Add(new ProgressUpdate(pair.Key, updated.Progress, required, updated.Context));
                }
            }
            return updates;
        }

        // A carried contract certificate may be claimed only when the server completed its current count.
        internal static bool TryGetCompletedContract(long playerId, string token, string trader, string contractId, out Skills.SkillType rewardSkill)
        {
            // Assigned before any early return so the out value is always set.
            rewardSkill = Skills.SkillType.None;
            lock (Sync)
            {
                Load();
                if (!IsValid(playerId, token, "contract", trader, contractId) || !Entries.TryGetValue(token, out var entry)) return false;
                var activity = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == contractId && x.TraderId == trader);
                if (activity == null || entry.Progress < ParseRequired(entry.Context, activity.RequiredAmount)) return false;
                // The context holds the required amount and, optionally, the reward skill the contract was issued with.
                var fields = entry.Context.Split('|');
                // If the second context field is missing or does not parse as a skill, the
                // activity's default reward skill applies.
                if (fields.Length > 1 && Enum.TryParse<Skills.SkillType>(fields[1], out var parsedSkill)) rewardSkill = parsedSkill;
                else rewardSkill = activity.RewardSkill;
                return true;
            }
        }

        /// <summary>
        /// Reads the required amount from the first '|' field of the context. For example,
        /// "12|Swords" gives 12, while "" or "0|Run" give the fallback because only positive
        /// numbers count.
        /// </summary>
        private static int ParseRequired(string context, int fallback)
        {
            var fields = context.Split('|');
            return fields.Length == 0 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0 ? fallback : parsed;
        }

        /// <summary>
        /// Turns a prepared token into a live order once the item has reached the player. It checks
        /// the same keys as Consume.
        /// </summary>
        internal static bool Confirm(long playerId, string token, string kind, string trader, string subject)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger confirm");
            lock (Sync)
            {
                Load();
                if (string.IsNullOrEmpty(token) || !Entries.TryGetValue(token, out var entry) || entry.Consumed || !Here(entry) || entry.PlayerId != playerId || entry.Kind != kind || entry.Trader != trader || entry.Subject != subject) return false;
                // Confirming twice is harmless: the second call succeeds without writing another
                // row.
                if (entry.Confirmed) return true;
                // Removing the timer keeps PrunePrepared from discarding the now-live entry.
                PreparedUtc.Remove(token);
                var confirmed = entry with { Confirmed = true };
                Entries[token] = confirmed;
                Persist(token, confirmed);
                return true;
            }
        }

        // Consumption is scoped by player, kind, trader and subject as well as the token.
        internal static bool Consume(long playerId, string token, string kind, string trader, string subject)
        {
            MultiplayerAuthority.RequireServer("issued-item ledger consume");
            lock (Sync)
            {
                Load();
                // There is no Confirmed check, so a prepared token can also be consumed directly.
                if (string.IsNullOrEmpty(token) || !Entries.TryGetValue(token, out var entry) || entry.Consumed || !Here(entry) || entry.PlayerId != playerId || entry.Kind != kind || entry.Trader != trader || entry.Subject != subject) return false;
                PreparedUtc.Remove(token);
                var consumed = entry with { Consumed = true };
                Entries[token] = consumed;
                Persist(token, consumed);
                return true;
            }
        }

        // Unfinished contracts are withdrawn once their lifetime has passed; cargo orders are checked by ExpireCargo.
        private static void ExpireContracts()
        {
            // Without ZNet there is no game clock, so neither contracts nor cargo expire.
            if (ZNet.instance == null) return;
            var now = ZNet.instance.GetTimeSeconds();
            // Iterates a copy because expired or restamped entries replace their rows during the
            // loop.
            foreach (var pair in Entries.ToArray())
            {
                var e = pair.Value;
                if (e.Consumed || !e.Confirmed || !Here(e)) continue;
                if (e.Kind == "cargo") { ExpireCargo(pair.Key, e, now); continue; }
                // Only contracts at traders with a limited lifetime are considered.
                if (e.Kind != "contract" || !ContractExpiry.Limited(e.Trader)) continue;
                // A contract without an issue time starts its lifetime now.
                if (e.IssuedAt <= 0)
                {
                    // The stamp is persisted, so the lifetime keeps its start across reloads.
                    var stamped = e with { IssuedAt = now };
                    Entries[pair.Key] = stamped;
                    Persist(pair.Key, stamped);
                    continue;
                }
                var activity = TraderActivityRegistry.Activities.FirstOrDefault(x => x.Id == e.Subject && x.TraderId == e.Trader);
                // With no registered activity the fallback is int.MaxValue, so the contract never
                // counts as complete and can still expire. Completed contracts never expire, so
                // they stay claimable.
                if (e.Progress >= ParseRequired(e.Context, activity?.RequiredAmount ?? int.MaxValue)) continue;
                // For example, with a 3000-second lifetime, a contract issued at 1000 expires on
                // the first pass at or after 4000.
                if (now - e.IssuedAt < ContractExpiry.LifetimeSeconds) continue;
                var expired = e with { Consumed = true };
                Entries[pair.Key] = expired;
                Persist(pair.Key, expired);
                Plugin.Log.LogInfo($"Contract {e.Subject} of player {e.PlayerId} ({e.Trader}) expired after {ContractExpiry.LifetimeDays:0} Valheim days.");
            }
        }

        // Withdraws a cargo order once its lifetime, counted from CargoExpiry.Start, has passed.
        private static void ExpireCargo(string token, Entry e, double now)
        {
            var world = WorldNow();
            if (!Here(e) || !CargoExpiry.Limited(e.Trader)) return;
            // The order expires once at least CargoLifetime seconds have passed since the start
            // returned by CargoExpiry.Start.
            if (now - CargoExpiry.Start(world, e.IssuedAt, now) < CargoExpiry.LifetimeSeconds) return;
            var expired = e with { Consumed = true };
            Entries[token] = expired;
            Persist(token, expired);
            Plugin.Log.LogInfo($"Cargo {e.Subject} of player {e.PlayerId} ({e.Trader}) expired after {ActivitySettings.CargoLifetime.Value} Valheim days.");
        }

        /// <summary>
        /// Runs before every query. It expires timed orders, then drops tokens left unconfirmed
        /// past PreparedLifetime.
        /// </summary>
        private static void PrunePrepared()
        {
            ExpireContracts();
            // This uses wall-clock time, not game time. A token issued at 12:00:00 is discarded by
            // the first prune after 12:02:00.
            var cutoff = DateTime.UtcNow - PreparedLifetime;
            var changed = false;
            foreach (var abandoned in PreparedUtc.Where(x => x.Value < cutoff).Select(x => x.Key).ToArray())
            {
                PreparedUtc.Remove(abandoned);
                // A token confirmed since issue simply loses its timer and stays in the ledger.
                if (!Entries.TryGetValue(abandoned, out var entry) || entry.Confirmed) continue;
                Entries.Remove(abandoned);
                changed = true;
            }
            // Abandoned prepared rows are pruned from memory, but the append-only file may still contain their old line.
            if (changed) Compact();
        }

        private static string Serialize(string token, Entry entry)
        {
            // The "R" format lets the issue time survive a reload with the same value.
            return string.Join("\t", new[] { token, entry.WorldId, entry.PlayerId.ToString(CultureInfo.InvariantCulture), entry.Kind, entry.Trader, entry.Subject, entry.Context, entry.Progress.ToString(CultureInfo.InvariantCulture), entry.Confirmed ? "1" : "0", entry.Consumed ? "1" : "0", entry.IssuedAt.ToString("R", CultureInfo.InvariantCulture) });
        }

        private static void Persist(string token, Entry entry, bool compact = true)
        {
            // Each change adds a full row rather than editing in place. Load relies on the last
            // row for a token being its current state.
            ObriNia.StateFile.Append(FilePath, Serialize(token, entry));
            // Rewrite the file periodically so consumed tickets do not accumulate.
            if (++writesSinceCompact >= CompactEveryWrites && compact) Compact();
        }

        private static void Compact()
        {
            // Only confirmed, unconsumed rows are kept. After a restart, spent tokens become
            // unknown, and IsValid rejects them just as it rejects consumed ones.
            ObriNia.StateFile.Rewrite(FilePath, Entries.Where(pair => !pair.Value.Consumed && pair.Value.Confirmed).Select(pair => Serialize(pair.Key, pair.Value)).ToList());
            writesSinceCompact = 0;
        }

        // Overloads taking the player directly.
        internal static string Issue(Player player, string kind, string trader, string subject, string context = "") => Issue(player.GetPlayerID(), kind, trader, subject, context);
        internal static bool IsValid(Player player, string token, string kind, string trader, string subject) => IsValid(player.GetPlayerID(), token, kind, trader, subject);
        internal static bool TryGetContext(Player player, string token, string kind, string trader, string subject, out string context) => TryGetContext(player.GetPlayerID(), token, kind, trader, subject, out context);
        internal static int CountActive(Player player, string kind, string trader = null) => CountActive(player.GetPlayerID(), kind, trader);
        internal static bool HasActive(Player player, string kind, string trader, string subject) => HasActive(player.GetPlayerID(), kind, trader, subject);
        internal static IReadOnlyList<ProgressUpdate> GetContractProgress(Player player) => GetContractProgress(player.GetPlayerID());
        internal static IReadOnlyList<ProgressUpdate> RegisterContractKill(Player player, string prefabName, IReadOnlyCollection<string> carriedTokens) => RegisterContractKill(player.GetPlayerID(), prefabName, carriedTokens);
        internal static bool TryGetCompletedContract(Player player, string token, string trader, string contractId, out Skills.SkillType rewardSkill) => TryGetCompletedContract(player.GetPlayerID(), token, trader, contractId, out rewardSkill);
        internal static bool Confirm(Player player, string token, string kind, string trader, string subject) => Confirm(player.GetPlayerID(), token, kind, trader, subject);
        internal static bool Consume(Player player, string token, string kind, string trader, string subject) => Consume(player.GetPlayerID(), token, kind, trader, subject);
        internal static IReadOnlyList<ActiveJob> GetActive(Player player, string kind, string trader) => GetActive(player.GetPlayerID(), kind, trader);
        internal static bool Cancel(Player player, string token, string kind, string trader, string subject) => Cancel(player.GetPlayerID(), token, kind, trader, subject);
    }
}
