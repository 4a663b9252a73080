/*
 * Keeps a record of dungeon cooldown days for each player and group, stored in an append-only,
 * tab-separated state file and cached in a dictionary that is loaded on first use. Each public
 * call takes the Sync lock and calls Load first. Set appends a line and updates the cache, Merge
 * only raises a stored day, Forget writes -1 markers that hide entries, and Of reads back the kept
 * days. Reload drops the cache so the next call rereads the file, where the last line for a key
 * wins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ImmersiveTrader;

internal static class DungeonCooldownMirror
{
    private static readonly object Sync = new object();
    /// <summary>
    /// Maps a full key to its day; -1 marks an entry as forgotten, and Kept treats it as absent.
    /// </summary>
    private static readonly Dictionary<string, int> Days = new Dictionary<string, int>();
    private static bool loaded;
    private static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-dungeon-cooldowns.txt");

    internal static void Reload()
    {
        lock (Sync)
        {
            Days.Clear();
            loaded = false;
        }
    }
    private static string KeyIn(string world, long playerId, string group) => MultiplayerPlayerState.KeyIn(world, playerId, "dungeon", group);
    private static string Key(long playerId, string group) => KeyIn(WorldScope.Id(), playerId, group);

    /// <summary>
    /// Looks the pair up under each world id WorldScope.ReadIds returns, through
    /// WorldScopeRules.Find, and counts it only when the found day is not negative.
    /// </summary>
    private static bool Kept(long playerId, string group, out int day) => WorldScopeRules.Find(WorldScope.ReadIds(),
            id => new KeyValuePair<bool, int>(Days.TryGetValue(KeyIn(id, playerId, group), out int value), value), out day)
        && day >= 0;

    /// <summary>
    /// Runs only under Sync. Each line splits at its first tab, and lines with no tab, a tab at the
    /// start or a non-integer day are skipped. A later line overwrites an earlier one for the same
    /// key.
    /// </summary>
    private static void Load()
    {
        if (loaded) return;
        foreach (string line in ObriNia.StateFile.ReadLines(FilePath))
        {
            int split = line.IndexOf('\t');
            if (split > 0 && int.TryParse(line.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int day))
                Days[line.Substring(0, split)] = day;
        }

        loaded = true;
    }

    internal static void Set(long playerId, string group, int day)
    {
        lock (Sync)
        {
            Load();
            string key = Key(playerId, group);
            // Any negative day becomes -1, but it is written only when some read world has a kept
            // value, so forgetting an absent entry adds no line.
            if (day < 0 && !Kept(playerId, group, out _)) return;
            ObriNia.StateFile.Append(FilePath, key + "\t" + (day < 0 ? -1 : day).ToString(CultureInfo.InvariantCulture));
            Days[key] = day < 0 ? -1 : day;
        }
    }

    internal static void Merge(long playerId, string group, int day)
    {
        lock (Sync)
        {
            Load();
            // Days at or before the player's dungeon reset day are dropped, and a negative day is
            // never merged. Otherwise the day is stored only if none is kept or it is later: with
            // 12 stored, an incoming 15 writes 15 and a 10 is ignored. Set takes the lock again,
            // which the reentrant C# lock allows.
            if (day >= 0 && day <= CooldownResets.For(playerId).DungeonDay) return;
            if (day >= 0 && (!Kept(playerId, group, out int stored) || day > stored)) Set(playerId, group, day);
        }
    }

    internal static void Forget(long? playerId)
    {
        lock (Sync)
        {
            Load();
            var worlds = new HashSet<string>(WorldScope.ReadIds());
            // Matches are gathered first and marked afterwards because Set writes to Days, which
            // cannot change while it is being enumerated.
            List<KeyValuePair<long, string>> found = new List<KeyValuePair<long, string>>();
            foreach (KeyValuePair<string, int> item in Days)
            {
                string[] p;
                try
                {
                    // Keys are world|player|dungeon|group, plain (as KeyIn writes them) or as Base64;
                    // the group may itself contain '|', so everything from the fourth part on is
                    // rejoined. Keys in neither form are skipped.
                    p = (item.Key.IndexOf('|') < 0 ? Encoding.UTF8.GetString(Convert.FromBase64String(item.Key)) : item.Key).Split('|');
                }
                catch (FormatException)
                {
                    continue;
                }

                // Only live entries from a read world that carry the dungeon marker and a numeric
                // player count; a null playerId matches every player.
                if (item.Value >= 0 && p.Length >= 4 && worlds.Contains(p[0]) && p[2] == "dungeon"
                    && long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long player)
                    && (!playerId.HasValue || player == playerId.Value))
                    found.Add(new KeyValuePair<long, string>(player, string.Join("|", p.Skip(3))));
            }

            // A pair found more than once, such as under two worlds, is marked once; Set writes
            // the -1 under the current world's key.
            foreach (KeyValuePair<long, string> item in found.Distinct().ToList())
                Set(item.Key, item.Value, -1);
        }
    }

    internal static List<KeyValuePair<string, int>> Of(long playerId, IEnumerable<string> groups)
    {
        List<KeyValuePair<string, int>> result = new List<KeyValuePair<string, int>>();
        lock (Sync)
        {
            Load();
            // Groups with no kept day are left out, so the result can be shorter than groups while
            // keeping their order.
            foreach (string group in groups)
                if (Kept(playerId, group, out int day)) result.Add(new KeyValuePair<string, int>(group, day));
        }

        return result;
    }
}
