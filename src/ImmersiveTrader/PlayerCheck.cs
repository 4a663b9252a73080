/*
 * Backs the administrator's console commands for inspecting a character and resetting or clearing
 * cooldowns, open orders and reputation. Each public entry point trims its query, turns it into a
 * playerId through TryResolve, and builds its answer as a list of text lines for the caller to
 * print. Usage mistakes, unknown traders and failed name lookups each add one explanatory line and
 * return early, so nothing is changed on those paths. Changes go to the cooldown, ledger and
 * reputation stores, and the cooldown paths broadcast afterwards. The class keeps no state of its
 * own between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The administrator's view into a character, typed in the console:
    /// <c>it checkplayer &lt;name or playerId&gt;</c>. It shows the boss kills the server holds,
    /// the reputation, the open orders on the ledger and the locks of every trader.
    ///
    /// It works for players who are offline as well, as long as they are named by their playerId.
    ///
    /// Resetting: <c>it reset task|cargo</c> ends the purchase cooldowns at once; for
    /// <c>it reset contract|dungeon</c> the reset is marked and sent out, and whoever is not in
    /// the game gets it on joining.
    /// </summary>
    internal static class PlayerCheck
    {
        /// <summary>
        /// Shown by Reset when the kind is not one of ResetKinds or when no player or "all" is
        /// given.
        /// </summary>
        internal const string ResetUsage
            = "Usage: it reset task|cargo|contract|dungeon <name or playerId | all>";

        /// <summary>
        /// Shown by ClearCooldowns when no player is given or when a trader argument is added,
        /// because this clear always spans every trader.
        /// </summary>
        internal const string CooldownUsage
            = "Usage: it clear cooldown <name or playerId | all>  - ends the purchase cooldowns of contracts and cargo at every trader";

        /// <summary>
        /// Matched case-sensitively by Reset. "task" and "cargo" end purchase cooldowns at once,
        /// while "contract" and "dungeon" are only marked and broadcast.
        /// </summary>
        internal static readonly string[] ResetKinds = { "task", "cargo", "contract", "dungeon" };

        /// <summary>
        /// A value record, so two entries with the same id and name compare equal.
        /// </summary>
        private sealed record Online(long PlayerId, string Name);

        /// <summary>
        /// Everybody in the game right now with the character's own playerId: the local player
        /// (unless this is a dedicated server) and every connected peer.
        /// </summary>
        private static List<Online> OnlinePlayers()
        {
            List<Online> online = new List<Online>();

            // The local player counts only on a hosting client. A dedicated server has no
            // character of its own.
            Player player = Player.m_localPlayer;
            if (player != null && !MultiplayerNetwork.IsDedicatedServer)
            {
                // A null name becomes empty so that the IndexOf match in TryResolve never meets
                // null.
                online.Add(new Online(player.GetPlayerID(), player.GetPlayerName() ?? string.Empty));
            }

            // Without the network or object managers, the list holds at most the local player.
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                return online;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                // Peers that have no character object yet are skipped.
                if (peer == null || peer.m_characterID.IsNone())
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                // The id is read from the character's networked object. A missing object or key
                // gives 0, and that entry is dropped.
                long id = zdo?.GetLong("playerID", 0L) ?? 0L;
                // An id already listed, such as the host's own, is not added a second time, so the
                // first entry wins.
                if (id != 0L && online.All(x => x.PlayerId != id))
                {
                    online.Add(new Online(id, peer.m_playerName ?? string.Empty));
                }
            }

            return online;
        }

        /// <summary>
        /// A number is the playerId and is taken as it is. A name is matched against whoever is
        /// online; an offline player has to be named by his playerId.
        /// </summary>
        private static bool TryResolve(string query, List<string> lines,
            out long id, out string name, out bool isOnline)
        {
            id = 0L;
            name = string.Empty;
            isOnline = false;

            // Any integer is taken as a playerId even when nobody online has it, which is how
            // offline characters are reached. For example, "123" gives id 123 and "(not online)"
            // when no one online has that id. A player whose name is all digits can therefore only
            // be reached by id.
            if (long.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numeric))
            {
                id = numeric;
                Online hit = OnlinePlayers().FirstOrDefault(x => x.PlayerId == numeric);
                isOnline = hit != null;
                name = hit?.Name ?? Tr.T("(not online)");
                return true;
            }

            List<Online> online = OnlinePlayers();
            // Case-insensitive substring match: "ann" finds both "Anna" and "Joanna".
            List<Online> matches = online.Where(x => x.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Count == 0)
            {
                lines.Add("No player named '" + query + "' is online. Use the playerId instead (column 3 of ImmersiveTrader-issued-ledger.txt on the server). Online now: " + (online.Count == 0 ? "nobody" : string.Join(", ", online.Select(x => $"{x.Name} ({x.PlayerId})"))));
                return false;
            }

            // An exact name gets no preference. With "Bo" and "Bob" both online, the query "Bo" is
            // refused and the id must be used.
            if (matches.Count > 1)
            {
                lines.Add("'" + query + "' fits several players: " + string.Join(", ", matches.Select(x => $"{x.Name} ({x.PlayerId})")) + ". Use the playerId.");
                return false;
            }

            id = matches[0].PlayerId;
            name = matches[0].Name;
            // A name match always comes from the online list, so the player is online.
            isOnline = true;
            return true;
        }

        /// <summary>
        /// Resets the cooldowns of one kind for one player or for everybody. Hunting tasks and
        /// cargo end at once; sea contracts and dungeons are marked and sent out, and whoever is
        /// not in the game gets the reset on joining.
        /// </summary>
        internal static List<string> Reset(string kind, string query)
        {
            List<string> lines = new List<string>();
            query = (query ?? string.Empty).Trim();
            // The kind is checked before the player is resolved, so a wrong kind never triggers a
            // lookup message.
            if (!ResetKinds.Contains(kind) || query.Length == 0)
            {
                lines.Add(ResetUsage);
                return lines;
            }

            long? who = null;
            string name = "everybody";
            // "all" in any letter case leaves who as null, which the stores below receive in place
            // of a single playerId.
            if (!query.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Whether the target is online does not matter for a reset, so that value is
                // discarded.
                if (!TryResolve(query, lines, out long id, out string found, out _))
                {
                    return lines;
                }

                who = id;
                name = $"{found} (playerId {id})";
            }

            if (kind == "task" || kind == "cargo")
            {
                // The console word "task" maps to the store's cooldown kind "contract", while the
                // console kind "contract" (sea contracts) takes the marking branch below.
                List<(long playerId, string kind)> ended = ItemPurchaseCooldown.End(who, kind == "task" ? "contract" : "cargo");
                MultiplayerNetwork.BroadcastCooldownsCleared();
                lines.Add($"Cooldowns of {(kind == "task" ? "hunting tasks" : "cargo")} reset for {name}: {ended.Count} ended.");
            }
            else
            {
                // The console kind string itself, "contract" or "dungeon", is stored as the mark.
                CooldownResets.Mark(who, kind);
                if (kind == "dungeon")
                {
                    // A dungeon reset also clears the mirrored dungeon cooldowns for the same
                    // target.
                    DungeonCooldownMirror.Forget(who);
                }
                MultiplayerNetwork.BroadcastCooldownResets();
                lines.Add("Cooldowns of " + (kind == "dungeon" ? "dungeons" : "sea Contracts") + " reset for " + name + ". Whoever is not in the game gets it on joining.");
            }

            // Only reached on success, since usage and lookup failures return earlier and are
            // never logged.
            Plugin.Log.LogInfo("Administrator reset: " + string.Join(" ", lines));
            return lines;
        }

        /// <summary>
        /// Clears the purchase cooldowns of contracts and cargo one player (or everybody) carries
        /// at the traders, so he can order again right away. Open orders, scroll and dungeon
        /// cooldowns are untouched.
        /// </summary>
        private static List<string> ClearCooldowns(string query, string trader)
        {
            List<string> lines = new List<string>();
            // A non-empty trader argument is treated as a usage mistake.
            if (query.Length == 0 || trader.Length > 0)
            {
                lines.Add(CooldownUsage);
                return lines;
            }

            long? who = null;
            string name = "everybody";
            if (!query.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryResolve(query, lines, out long id, out string found, out _))
                {
                    return lines;
                }

                who = id;
                name = $"{found} (playerId {id})";
            }

            // A null kind ends cooldowns of both kinds in one call.
            List<(long playerId, string kind)> cleared = ItemPurchaseCooldown.End(who, null);
            MultiplayerNetwork.BroadcastCooldownsCleared();

            int contracts = cleared.Count(x => x.kind == "contract");
            // Every entry that is not a contract is counted as cargo.
            int cargo = cleared.Count - contracts;
            // The character count appears only for "all". For example, entries for ids 5, 5 and 7
            // give "2 character(s)".
            lines.Add($"Cooldowns of {name} ended: {contracts} contract(s), {cargo} shipment(s){(who.HasValue ? "" : $", {cleared.Select(x => x.playerId).Distinct().Count()} character(s)")}. Open orders and scroll and dungeon cooldowns are untouched.");
            return lines;
        }

        /// <summary>
        /// Dispatches "cooldown" to ClearCooldowns and otherwise closes open cargo or contract
        /// orders for one player. This path takes no "all", so "all" is matched as a player name.
        /// </summary>
        internal static List<string> Clear(string kind, string query, string trader)
        {
            List<string> lines = new List<string>();
            if (kind == "cooldown")
            {
                return ClearCooldowns((query ?? string.Empty).Trim(), trader);
            }

            if (kind != "cargo" && kind != "contract")
            {
                lines.Add("Usage: it clear cargo|contract <name or playerId> [traderId]");
                return lines;
            }

            query = (query ?? string.Empty).Trim();
            if (!TryResolve(query, lines, out long id, out string name, out bool isOnline))
            {
                return lines;
            }

            // The trader id must match exactly. An empty trader means every trader and is passed
            // on as null.
            if (trader.Length > 0 && !TraderRegistry.Traders.Any(t => t.Id == trader))
            {
                lines.Add("Unknown trader '" + trader + "'. Use 'it list'.");
                return lines;
            }

            // Returns how many open orders were closed, and the message reports that count.
            int cancelled = MultiplayerIssuedLedger.ClearActive(id, kind, trader.Length > 0 ? trader : null);
            lines.Add($"{name} (playerId {id}): {cancelled} open {(kind == "cargo" ? "shipment" : "contract")}(s){(trader.Length > 0 ? " of " + trader : "")} closed, the slots are free. Cooldowns are untouched.");
            // The scroll hint is added only when contracts were actually closed and the player is
            // online to receive it.
            if (kind == "contract" && cancelled > 0 && isOnline)
            {
                lines.Add("The client takes the dead scrolls out of the backpack within about a minute.");
            }
            return lines;
        }

        /// <summary>
        /// self is the caller's playerId, used when no player is named. A value of 0 forces the
        /// player to be named.
        /// </summary>
        internal static List<string> Rep(string action, string trader, int points, string query, long self)
        {
            List<string> lines = new List<string>();
            query = (query ?? string.Empty).Trim();

            if (action != "show" && action != "add" && action != "reset")
            {
                lines.Add("Usage: it rep <traderId|all> [add <points> | reset] [name or playerId]");
                return lines;
            }
            // Points must be positive. Reputation can be raised or reset to zero, but not lowered
            // by a set amount.
            if (action == "add" && points <= 0)
            {
                lines.Add("Usage: it rep <traderId|all> add <points> [name or playerId]");
                return lines;
            }

            List<string> traderIds;
            if (trader == "all")
            {
                // "all" covers only non-legendary traders. A legendary trader is reached by naming
                // its id.
                traderIds = TraderRegistry.Traders.Where(t => !t.IsLegendary).Select(t => t.Id).ToList();
            }
            else if (TraderRegistry.Traders.Any(t => t.Id == trader))
            {
                traderIds = new List<string> { trader };
            }
            else
            {
                lines.Add("Unknown trader '" + trader + "'. Use 'it list'.");
                return lines;
            }

            long playerId;
            string name;
            bool isOnline;
            if (query.Length == 0)
            {
                if (self == 0L)
                {
                    lines.Add("Name the player: it rep <traderId|all> [add <points> | reset] <name or playerId>");
                    return lines;
                }
                playerId = self;
                // The caller's own name comes from the online list, with "you" as the fallback,
                // and the caller is treated as online.
                name = OnlinePlayers().FirstOrDefault(x => x.PlayerId == self)?.Name ?? "you";
                isOnline = true;
            }
            else if (!TryResolve(query, lines, out playerId, out name, out isOnline))
            {
                return lines;
            }

            lines.Add($"== {name} (playerId {playerId}) {(isOnline ? "online" : "offline")} ==");
            foreach (string id in traderIds)
            {
                string traderName = TraderRegistry.Traders.First(t => t.Id == id).Name;
                // Read before any change so the line can show the old value. For "show", after
                // stays equal to before.
                int before = TraderReputation.GetAuthoritative(playerId, id);
                int after = before;
                if (action == "add")
                {
                    after = TraderReputation.Add(playerId, id, points);
                }
                else if (action == "reset")
                {
                    TraderReputation.Reset(playerId, id);
                    // After Reset, the value is taken to be 0 without being read back.
                    after = 0;
                }

                int level = TraderReputation.LevelOf(after);
                // The "was" suffix and the warning log both depend on a changed value. Resetting a
                // trader already at 0 therefore shows no "was" and logs nothing.
                lines.Add($"{traderName}: {after}/64 (level {level}/5: {TraderReputation.NameOf(level)})" + (after != before ? $", was {before}" : ""));
                if (action != "show" && after != before)
                {
                    Plugin.Log.LogWarning($"Reputation by an administrator: {name} (playerId {playerId}), {traderName} {before} -> {after}.");
                }
            }

            if (action != "show")
            {
                // Only a change is followed by the note on when the player will see it.
                lines.Add(isOnline ? "The player sees the new reputation within about a minute (or after a relog)." : "The player is not online: the reputation is there when he joins.");
            }
            return lines;
        }

        internal static List<string> Build(string query)
        {
            List<string> lines = new List<string>();
            query = (query ?? string.Empty).Trim();
            if (query.Length == 0)
            {
                lines.Add("Usage: it checkplayer <name or playerId>");
                return lines;
            }

            if (!TryResolve(query, lines, out long playerId, out string name, out bool isOnline))
            {
                return lines;
            }

            // Game time in seconds, which Describe uses to work out how long a contract has left.
            // It is 0 when the network is not running.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            lines.Add($"== {name} (playerId {playerId}) {(isOnline ? "online" : "offline")}, world {MultiplayerPlayerState.WorldId()} ==");
            string[] kills = MultiplayerProgressionLedger.KeysOf(playerId);
            // Stored keys are shortened for display by replacing the personal prefix with
            // "personal:".
            lines.Add("Boss kills the server holds for this character: " + (kills.Length == 0 ? "none" : string.Join(", ", kills.Select(k => k.Replace("ImmersiveTrader_personal_", "personal:")))));
            // Boss tiers 1 to 6 are turned into world keys. Tiers without a key are skipped, and
            // the "defeated_" prefix is dropped for display.
            IEnumerable<string> bossLine = Enumerable.Range(1, 6)
                .Select(ProgressionGate.RequiredBossKey)
                .Where(k => k != null)
                .Select(k => k.Replace("defeated_", "") + "=" + (ProgressionGate.WorldKill(k) ? "down" : "alive"));
            lines.Add("Bosses in this world: " + string.Join(", ", bossLine));

            // Legendary traders are left out of the per-trader report.
            foreach (TraderDefinition trader in TraderRegistry.Traders.Where(t => !t.IsLegendary))
            {
                int points = TraderReputation.GetAuthoritative(playerId, trader.Id);
                string progress = RefusalReason.ProgressForAdmin(playerId, trader);
                // An empty progress text means nothing holds the trader back. Otherwise the text
                // explains the lock.
                string hasIt = progress.Length == 0 ? "open" : Tr.F("LOCKED ({0})", progress);
                IReadOnlyList<MultiplayerIssuedLedger.Detail> entries = MultiplayerIssuedLedger.Details(playerId, trader.Id);
                List<MultiplayerIssuedLedger.Detail> cargoes = entries.Where(c => c.Kind == "cargo").ToList();
                List<MultiplayerIssuedLedger.Detail> orders = entries.Where(c => c.Kind == "contract").ToList();

                lines.Add($"{trader.Name} (tier {trader.BiomeTier}, {trader.Biome}): {hasIt}; reputation {TraderReputation.LevelOf(points)} ({points} points)");
                // The limit marker appears once the number of shipments reaches the configured
                // maximum.
                lines.Add($"    shipments {cargoes.Count}/{ActivitySettings.CargoMaxCarried.Value}" + (cargoes.Count == 0 ? "" : ": " + string.Join(", ", cargoes.Select(c => c.Subject))) + (cargoes.Count >= ActivitySettings.CargoMaxCarried.Value ? "  <- limit reached (free with 'Cancel active shipment' at the caravan)" : ""));
                lines.Add($"    contracts {orders.Count}/{ActivitySettings.HuntingTaskMaxCarried.Value}" + (orders.Count == 0 ? "" : ": " + string.Join(", ", orders.Select(c => Describe(c, trader.Id, now)))) + (orders.Count >= ActivitySettings.HuntingTaskMaxCarried.Value ? "  <- limit reached (free with 'Cancel active contract' at the notice board)" : ""));
                // Pending purchase cooldowns for this trader, listed with their remaining days
                // only when there are any.
                List<(string key, string title, int daysLeft)> waiting = ItemPurchaseCooldown.Pending(playerId, trader.Id);
                if (waiting.Count > 0)
                {
                    lines.Add("    cooldown: " + string.Join(", ", waiting.Select(c => $"{c.title} {c.daysLeft} d")));
                }
            }

            return lines;
        }

        /// <summary>
        /// The checks run in a fixed order. A finished contract never shows a time, an unlimited
        /// trader shows only progress, and an unrecorded issue time is flagged before any
        /// arithmetic. A Required of 0 shows the progress alone and never counts as finished.
        /// </summary>
        private static string Describe(MultiplayerIssuedLedger.Detail contract, string trader, double now)
        {
            string progress = contract.Required > 0
                ? $"{contract.Progress}/{contract.Required}"
                : contract.Progress.ToString(CultureInfo.InvariantCulture);
            if (contract.Required > 0 && contract.Progress >= contract.Required)
            {
                return Tr.F("{0} {1} finished, waiting for turn-in", contract.Subject, progress);
            }
            if (!ContractExpiry.Limited(trader))
            {
                return contract.Subject + " " + progress;
            }

            if (contract.IssuedAt <= 0.0)
            {
                return Tr.F("{0} {1} (time not recorded yet)", contract.Subject, progress);
            }

            // Remaining time is the lifetime minus the time elapsed since issue. For example, a
            // lifetime of 3600, an issue time of 1000 and a current time of 1600 pass 3000 seconds
            // to Format.
            return Tr.F("{0} {1}, {2} left", contract.Subject, progress, ContractExpiry.Format(ContractExpiry.LifetimeSeconds - (now - contract.IssuedAt)));
        }
    }
}
