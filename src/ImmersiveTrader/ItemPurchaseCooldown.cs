using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ImmersiveTrader
{
    /// <summary>
    /// The server's record of when each player last took a contract, cargo or scroll from a trader, and the
    /// waiting days that follow. Lines are "key\tworld-seconds"; -1 marks an ended cooldown; the last line wins.
    /// </summary>
    internal static class ItemPurchaseCooldown
    {
        private const double DaySeconds = 1800.0;
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, double> Started = new Dictionary<string, double>();
        private static bool loaded;
        private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-purchase-cooldowns.txt");

        private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

        private static string KeyIn(string world, long playerId, string traderId, string kind, string id) =>
            MultiplayerPlayerState.KeyIn(world, playerId, kind, traderId + "|" + id);

        internal static void Reload() { lock (Sync) { Started.Clear(); loaded = false; } }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (string line in ObriNia.StateFile.ReadLines(FilePath))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && double.TryParse(line.Substring(tab + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double at))
                    Started[line.Substring(0, tab)] = at;
            }
        }

        private static void Put(string key, double at)
        {
            Started[key] = at;
            ObriNia.StateFile.Append(FilePath, key + "\t" + at.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>The server starts the waiting time when a player takes something from a trader.</summary>
        internal static void Start(long playerId, string traderId, string kind, string id)
        {
            MultiplayerAuthority.RequireServer("purchase cooldown");
            lock (Sync) { Load(); Put(KeyIn(WorldScope.Id(), playerId, traderId, kind, id), Now); }
        }

        /// <summary>Whole days left of the waiting time (0 when none), on the server.</summary>
        internal static int DaysLeft(long playerId, string traderId, string kind, string id, int days)
        {
            if (days <= 0) return 0;
            lock (Sync)
            {
                Load();
                if (!WorldScopeRules.Find(WorldScope.ReadIds(), w => new KeyValuePair<bool, double>(
                        Started.TryGetValue(KeyIn(w, playerId, traderId, kind, id), out double s), s), out double at) || at < 0)
                    return 0;
                double left = days * DaySeconds - (Now - at);
                return left <= 0 ? 0 : (int)Math.Ceiling(left / DaySeconds);
            }
        }

        /// <summary>The days to show: computed on the server; a client shows the server's answer and asks again.</summary>
        internal static int DaysLeftForDisplay(Player player, string traderId, string kind, string id, int days)
        {
            if (player == null) return 0;
            if (MultiplayerNetwork.IsServerAuthority) return DaysLeft(player.GetPlayerID(), traderId, kind, id, days);
            MultiplayerNetwork.RequestCooldown(player, traderId, kind, id);
            return MultiplayerNetwork.TryGetCachedCooldown(player, traderId, kind, id, out int cached) ? Math.Max(0, cached) : 0;
        }

        /// <summary>Ends the running cooldowns of one player (null: everybody) of one kind (null: contract and cargo).</summary>
        internal static List<(long playerId, string kind)> End(long? who, string kind)
        {
            MultiplayerAuthority.RequireServer("purchase cooldown reset");
            var ended = new List<(long, string)>();
            lock (Sync)
            {
                Load();
                foreach (var pair in Started.Where(p => p.Value >= 0).ToList())
                {
                    string[] f = pair.Key.Split('|');
                    if (f.Length < 5 || !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long player)) continue;
                    if (who.HasValue && who.Value != player) continue;
                    if (kind != null ? f[2] != kind : f[2] != "contract" && f[2] != "cargo") continue;
                    Put(pair.Key, -1);
                    ended.Add((player, f[2]));
                }
            }
            return ended;
        }

        /// <summary>The running cooldowns of one player at one trader: "kind|id", a title and the days left.</summary>
        internal static List<(string key, string title, int daysLeft)> Pending(long playerId, string traderId)
        {
            var list = new List<(string, string, int)>();
            List<string> keys;
            lock (Sync)
            {
                Load();
                keys = Started.Keys.ToList();
            }
            foreach (string key in keys)
            {
                string[] f = key.Split('|');
                if (f.Length < 5 || f[1] != playerId.ToString(CultureInfo.InvariantCulture) || f[3] != traderId) continue;
                string kind = f[2], id = string.Join("|", f.Skip(4));
                if (list.Any(x => x.Item1 == kind + "|" + id)) continue;
                int left = DaysLeft(playerId, traderId, kind, id, ActivitySettings.PurchaseDays(kind));
                if (left > 0) list.Add((kind + "|" + id, Title(kind, id), left));
            }
            return list;
        }

        private static string Title(string kind, string id)
        {
            if (kind == "contract") return TraderActivityRegistry.Activities.FirstOrDefault(a => a.Id == id)?.Title ?? id;
            if (kind == "cargo") return TreasureRegistry.Treasures.FirstOrDefault(t => t.Id == id)?.DisplayName ?? id;
            return id;
        }
    }
}
