using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ImmersiveTrader
{
    /// <summary>
    /// Each character's reputation with each trader, 0 to 64 points in levels 0 to 5, kept by the server per world
    /// in ImmersiveTrader-reputation.txt (a <see cref="StandingStore"/>: a reset raises the epoch, so it beats older
    /// points from any copy). A world with its own tag keeps its own entries; a world that was played before it had
    /// one keeps reading the entries of its old id ("kept"), a new one starts from nothing ("new").
    /// </summary>
    internal static class TraderReputation
    {
        internal const int Max = 64;
        private const string Kind = "reputation";
        // Points at which each level starts; the last is the maximum.
        private static readonly int[] Levels = { 0, 4, 12, 24, 40, 64 };
        private static readonly string[] Names = { "Stranger", "Acquaintance", "Known", "Friend", "Trusted", "Honored" };
        private static readonly StandingStore Store = new StandingStore(
            () => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-reputation.txt"), Max)
        {
            Info = text => WorldCheck.StateNote("State file ImmersiveTrader-reputation.txt: " + text),
            Warn = text => Plugin.Log.LogWarning(text),
            OnLoaded = (lines, pending) =>
                WorldCheck.ReputationRead = new WorldCheck.ReputationInfo { Lines = lines, Pending = pending },
        };
        private static string _kind;
        private static ZNet _kindFor;

        internal static int LevelOf(int points)
        {
            int level = 0;
            while (level < 5 && points >= Levels[level + 1]) level++;
            return level;
        }

        /// <summary>The points the next level starts at; at the top, the maximum.</summary>
        internal static int NextLevelAt(int points) => Levels[Math.Min(LevelOf(points) + 1, 5)];

        internal static string NameOf(int level) => Tr.T(Names[Math.Max(0, Math.Min(5, level))]);

        internal static int GetLevel(Player player, string traderId) => LevelOf(Get(player, traderId));

        /// <summary>The points as this side knows them: the server's own, a client's last copy from the server.</summary>
        internal static int Get(Player player, string traderId)
        {
            if (player == null) return 0;
            if (MultiplayerNetwork.IsServerAuthority) return GetAuthoritative(player.GetPlayerID(), traderId);
            return MultiplayerNetwork.TryGetCachedReputation(player, traderId, out int points) ? points : 0;
        }

        internal static int GetAuthoritative(long playerId, string traderId) => Find(playerId, traderId)?.Points ?? 0;

        internal static int Add(Player player, string traderId, int points) => Add(player.GetPlayerID(), traderId, points);

        /// <summary>Adds points (clamped to 0..64) in the epoch they stand in; returns the new points.</summary>
        internal static int Add(long playerId, string traderId, int points)
        {
            lock (Store.Sync)
            {
                Standing s = Find(playerId, traderId);
                int after = Math.Max(0, Math.Min(Max, (s?.Points ?? 0) + points));
                Store.Write(Key(WorldScope.Id(), playerId, traderId), s?.Epoch ?? 0, after);
                return after;
            }
        }

        /// <summary>Back to 0 in a new epoch, so no older copy or passport brings the points back.</summary>
        internal static void Reset(long playerId, string traderId)
        {
            lock (Store.Sync)
                Store.Write(Key(WorldScope.Id(), playerId, traderId), (Find(playerId, traderId)?.Epoch ?? 0) + 1, 0);
        }

        internal static void Reload()
        {
            Store.Reload();
            _kind = null;
            _kindFor = null;
        }

        internal static bool HoldsNothing() => Store.HoldsNothing();

        /// <summary>The character's entries in this world, for a passport.</summary>
        internal static List<PassportEntry> SnapshotFor(long playerId)
        {
            var entries = new List<PassportEntry>();
            foreach (var trader in TraderRegistry.Traders)
            {
                Standing s = Find(playerId, trader.Id);
                if (s != null) entries.Add(new PassportEntry(trader.Id, s.Points, s.Epoch));
            }
            return entries;
        }

        /// <summary>Takes a passport's entries by the standing rule (newer epoch replaces, same epoch: higher wins).</summary>
        internal static List<(string trader, int before, int after)> Absorb(long playerId, IEnumerable<PassportEntry> entries)
        {
            var changed = new List<(string, int, int)>();
            lock (Store.Sync)
                foreach (PassportEntry e in entries)
                {
                    Standing s = Find(playerId, e.Trader);
                    var table = new Dictionary<string, Standing>();
                    if (s != null) table[e.Trader] = new Standing { Epoch = s.Epoch, Points = s.Points };
                    if (!StandingMerge.Raise(table, e.Trader, e.Epoch, e.Points, Max)) continue;
                    Standing now = table[e.Trader];
                    Store.Write(Key(WorldScope.Id(), playerId, e.Trader), now.Epoch, now.Points);
                    changed.Add((e.Trader, s?.Points ?? 0, now.Points));
                }
            return changed;
        }

        /// <summary>This world's own tag, or null while it has none (a client, or the world is not loaded).</summary>
        internal static string WorldOwn() => WorldTag.Server();

        /// <summary>Does this world keep the reputation of its old id? Decided once and kept in the world save.</summary>
        internal static bool WorldKeeps()
        {
            if (_kind == null || _kindFor != ZNet.instance)
            {
                string kind = WorldStore.ReadReputationKind();
                if (kind == null)
                {
                    string old = MultiplayerPlayerState.WorldId();
                    lock (Store.Sync) { Store.EnsureLoaded(); kind = Store.Table.Keys.Any(k => Parts(k)?[0] == old) ? "kept" : "new"; }
                    WorldStore.WriteReputationKind(kind);
                    WorldCheck.StateNote("Reputation: this world is " + (kind == "kept" ? "an old one, its reputation is kept." : "a new one, reputation starts from nothing."));
                }
                _kind = kind;
                _kindFor = ZNet.instance;
            }
            return _kind != "new";
        }

        /// <summary>The world ids read for this world, its own first.</summary>
        internal static IReadOnlyCollection<string> WorldReadIds()
        {
            string own = WorldOwn();
            string old = MultiplayerPlayerState.WorldId();
            if (own == null) return new[] { old };
            return WorldKeeps() && old != own ? new[] { own, old } : new[] { own };
        }

        /// <summary>How many entries each world id holds; records what was read for the world check.</summary>
        internal static IReadOnlyDictionary<string, int> WorldCounts()
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            lock (Store.Sync)
            {
                Store.EnsureLoaded();
                foreach (string key in Store.Table.Keys)
                {
                    string[] p = Parts(key);
                    if (p != null) counts[p[0]] = counts.TryGetValue(p[0], out int n) ? n + 1 : 1;
                }
                var rd = WorldCheck.ReputationRead ?? (WorldCheck.ReputationRead = new WorldCheck.ReputationInfo());
                rd.Entries = Store.Table.Count;
                rd.ByWorld = counts;
                if (WorldOwn() != null)
                {
                    rd.WorldId = WorldScope.Id();
                    rd.NewWorld = !WorldKeeps();
                    rd.Here = WorldReadIds().Sum(id => counts.TryGetValue(id, out int h) ? h : 0);
                }
            }
            return counts;
        }

        /// <summary>Lines for <c>it check state</c>.</summary>
        internal static IEnumerable<string> DescribeState()
        {
            IReadOnlyDictionary<string, int> counts = WorldCounts();
            var rd = WorldCheck.ReputationRead;
            var lines = new List<string>
            {
                $"Reputation: {rd.Entries} entries in all, {rd.Here} for this world (id {rd.WorldId ?? "?"}, " +
                (rd.WorldId == null ? "not loaded yet" : rd.NewWorld ? "a new world" : "keeps its old reputation") + ")."
            };
            lines.AddRange(counts.OrderByDescending(c => c.Value).Select(c => $"  world {c.Key}: {c.Value} entries"));
            return lines;
        }

        private static Standing Find(long playerId, string traderId)
        {
            lock (Store.Sync)
            {
                Store.EnsureLoaded();
                return WorldScopeRules.Find(WorldScope.ReadIds(), id => new KeyValuePair<bool, Standing>(
                    Store.Table.TryGetValue(Key(id, playerId, traderId), out Standing s), s), out Standing found) ? found : null;
            }
        }

        private static string Key(string world, long playerId, string traderId) =>
            MultiplayerPlayerState.KeyIn(world, playerId, Kind, traderId);

        // A key is world|player|kind|trader (plain, or as Base64); null for a line in another form.
        private static string[] Parts(string key)
        {
            string text = key;
            if (key.IndexOf('|') < 0)
                try { text = Encoding.UTF8.GetString(Convert.FromBase64String(key)); }
                catch (FormatException) { return null; }
            string[] p = text.Split('|');
            return p.Length >= 4 && p[2] == Kind && long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ? p : null;
        }
    }
}
