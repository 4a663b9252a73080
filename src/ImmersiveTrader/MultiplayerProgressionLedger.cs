/*
 * Keeps a set of string keys for each world-and-player id, held in memory and loaded once from an
 * append-only state file whose rows read "id<tab>key,key". Report replaces a player's set with
 * client-reported keys plus any personal keys already held, and Add grants a single key; both are
 * server-only and append a row for each change. Has and KeysOf read the set that Current resolves
 * through WorldScopeRules.Find, which can sit under a different world id than the one writes use.
 * Every public method holds Sync around Load and any change, and Reload empties memory so the next
 * call reads the file again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    // Confirmed job-level records per world and player, kept by the server.
    internal static class MultiplayerProgressionLedger
    {
        /// <summary>
        /// Guards Keys and loaded; Load and Persist run only inside this lock.
        /// </summary>
        static readonly object Sync = new();
        /// <summary>
        /// Maps "worldId|playerId" to that player's keys.
        /// </summary>
        static readonly Dictionary<string, HashSet<string>> Keys = new();
        static bool loaded;

        static string FilePath => ObriNia.StateFile.PathOf("ImmersiveTrader", "ImmersiveTrader-progression.txt");

        /// <summary>
        /// World scope "W" and player 42 give "W|42"; the invariant culture keeps the digits free
        /// of locale formatting.
        /// </summary>
        static string Id(long playerId) =>
            WorldScope.Id() + "|" + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);

        static HashSet<string> Current(long playerId)
        {
            var who = "|" + playerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return WorldScopeRules.Find(WorldScope.ReadIds(),
                id => new KeyValuePair<bool, HashSet<string>>(Keys.TryGetValue(id + who, out HashSet<string> s), s),
                out HashSet<string> found) ? found : null;
        }

        internal static void Reload()
        {
            lock (Sync) { Keys.Clear(); loaded = false; }
        }

        static void Load()
        {
            if (loaded) return;
            // Set before reading, so the file is parsed once until Reload clears the flag.
            loaded = true;
            string[] lines = ObriNia.StateFile.ReadLines(FilePath);
            foreach (string line in lines)
            {
                int tab = line.IndexOf('\t');
                // A line with no tab, or a tab in the first position (empty id), is skipped.
                if (tab <= 0) continue;
                var set = new HashSet<string>(line.Substring(tab + 1).Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries));
                // A later row for the same id overwrites an earlier one, which is how superseding
                // rows take effect.
                Keys[line.Substring(0, tab)] = set;
            }
            // More lines than distinct ids means superseded rows exist, so the file is rewritten
            // with one sorted row per id; three rows for two ids shrink to two. A failed rewrite
            // only logs, and the in-memory map stays as loaded.
            if (lines.Length > Keys.Count)
            {
                try
                {
                    ObriNia.StateFile.Rewrite(FilePath, System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Keys,
                        p => p.Key + "\t" + string.Join(",", System.Linq.Enumerable.OrderBy(p.Value, x => x)))));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Progression file not compacted: " + e.Message); }
            }
        }

        static void Persist(string id, HashSet<string> set)
        {
            // A changed set appends a superseding row; the last row for an id wins on load.
            ObriNia.StateFile.Append(FilePath, id + "\t" + string.Join(",", System.Linq.Enumerable.OrderBy(set, x => x)));
        }

        internal static void Report(long playerId, IEnumerable<string> reported)
        {
            MultiplayerAuthority.RequireServer("progression report");
            lock (Sync)
            {
                Load();
                string id = Id(playerId);
                // Personal keys already held for this player survive a client report.
                var set = new HashSet<string>(System.Linq.Enumerable.Where(reported, k => !string.IsNullOrEmpty(k) && k.IndexOf(',') < 0));
                HashSet<string> current = Current(playerId);
                if (current != null)
                    foreach (string key in current)
                        if (key.StartsWith("ImmersiveTrader_personal_", StringComparison.Ordinal)) set.Add(key);
                // An unchanged set returns without appending a row.
                if (Keys.TryGetValue(id, out HashSet<string> existing) && existing.SetEquals(set)) return;
                Keys[id] = set;
                Persist(id, set);
            }
        }

        internal static bool Add(long playerId, string key)
        {
            MultiplayerAuthority.RequireServer("progression grant");
            lock (Sync)
            {
                Load();
                string id = Id(playerId);
                // The first grant under this world id starts from whatever set Current resolves,
                // so keys found for the player carry over into the new id.
                if (!Keys.TryGetValue(id, out HashSet<string> set)) Keys[id] = set = new HashSet<string>(Current(playerId) ?? System.Linq.Enumerable.Empty<string>());
                // A key the player already holds returns false and writes nothing.
                if (!set.Add(key)) return false;
                Persist(id, set);
                return true;
            }
        }

        internal static bool Has(long playerId, string key)
        {
            lock (Sync) { Load(); HashSet<string> c = Current(playerId); return c != null && c.Contains(key); }
        }

        internal static string[] KeysOf(long playerId)
        {
            lock (Sync) { Load(); HashSet<string> c = Current(playerId); return c != null ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(c, x => x)) : Array.Empty<string>(); }
        }
    }
}
