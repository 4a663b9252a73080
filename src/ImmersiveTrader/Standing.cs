using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObriNia;
using HarmonyLib;

namespace ImmersiveTrader
{
    /// <summary>
    /// One person's history with one thing: the points, and the epoch those points were earned in.
    /// </summary>
    /// <remarks>
    /// On the same epoch the higher number stands, and between two epochs the newer one replaces the other.
    /// </remarks>
    internal sealed class Standing
    {
        internal int Points;
        internal int Epoch;
    }

    /// <summary>
    /// The ledger file and the rule for putting several of them back together.
    /// </summary>
    /// <remarks>
    /// The file holds epoch lines and point lines, read in order so the newest wins. An epoch-marked line
    /// that does not fit is kept exactly as it was and written back out. The reconcile rule that puts two
    /// copies together is <see cref="Merge"/>.
    /// </remarks>
    internal static class StandingMerge
    {
        /// <summary>The marker that starts an epoch line: the key follows after a tab, then the epoch itself.</summary>
        internal const string EpochTag = "@e";

        internal static string Line(string key, int points) =>
            key + "\t" + points.ToString(CultureInfo.InvariantCulture);

        internal static string EpochLine(string key, int epoch) =>
            EpochTag + "\t" + key + "\t" + epoch.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the file. An epoch line raises the key's epoch; a point line sets its points, clamped
        /// to the maximum.
        /// </summary>
        internal static Dictionary<string, Standing> Parse(IEnumerable<string> lines, int maximum,
                                                           ICollection<string> unknown = null)
        {
            // Keys compare ordinally, so two keys that differ only in case or culture rules stay
            // separate entries.
            var map = new Dictionary<string, Standing>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                // Any line starting with '@' is taken as a marker line; one that is not a
                // well-formed epoch line goes to unknown rather than being read as points.
                if (line[0] == '@')
                {
                    string[] fields = line.Split('\t');
                    // An epoch line needs exactly three fields, a non-empty key and a non-negative
                    // integer, as in "@e\tkey\t3".
                    if (fields.Length == 3 && fields[0] == EpochTag && fields[1].Length > 0 &&
                        int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                                     out int epoch) && epoch >= 0)
                    {
                        Standing s = Get(map, fields[1]);
                        // Epochs only rise while reading, so an older epoch line further down
                        // never lowers the key's epoch.
                        if (epoch > s.Epoch) s.Epoch = epoch;
                    }
                    else unknown?.Add(line);
                    continue;
                }
                // The key must be at least one character, since a tab at index 0 gives tab == 0
                // and the line is dropped.
                int tab = line.IndexOf('\t');
                if (tab > 0 && int.TryParse(line.Substring(tab + 1), NumberStyles.Integer,
                                            CultureInfo.InvariantCulture, out int points))
                    Get(map, line.Substring(0, tab)).Points = Math.Clamp(points, 0, maximum);
            }
            return map;
        }

        private static Standing Get(Dictionary<string, Standing> map, string key)
        {
            if (!map.TryGetValue(key, out Standing s)) map[key] = s = new Standing();
            return s;
        }

        /// <summary>Records one point event. Same epoch: higher wins. Newer epoch: replaces. Older: ignored.</summary>
        internal static bool Raise(Dictionary<string, Standing> into, string key, int epoch,
                                   int points, int maximum)
        {
            // Clamping comes first, so a stored value always lies between 0 and the maximum.
            points = Math.Clamp(points, 0, maximum);
            if (epoch < 0) return false;
            if (!into.TryGetValue(key, out Standing s))
            {
                // A key seen for the first time is taken as it is, whatever its epoch.
                into[key] = new Standing { Epoch = epoch, Points = points };
                return true;
            }
            // A newer epoch replaces the points even when they are lower, so a reset to 0 in epoch
            // 2 beats 80 from epoch 1.
            if (epoch > s.Epoch) { s.Epoch = epoch; s.Points = points; return true; }
            if (epoch == s.Epoch && points > s.Points) { s.Points = points; return true; }
            return false;
        }

        /// <summary>Folds <paramref name="other"/> into <paramref name="into"/> by the same rule; true when anything changed.</summary>
        internal static bool Merge(Dictionary<string, Standing> into,
                                   Dictionary<string, Standing> other, int maximum)
        {
            bool changed = false;
            // Each key is decided on its own, so merging A into B and B into A ends with the same
            // epochs and points.
            foreach (var kv in other)
                if (Raise(into, kv.Key, kv.Value.Epoch, kv.Value.Points, maximum)) changed = true;
            return changed;
        }

        /// <summary>The file in its canonical order: each epoch directly followed by its line, so every reader sees the same truth.</summary>
        internal static List<string> ToLines(Dictionary<string, Standing> map,
                                             IEnumerable<string> unknown = null)
        {
            var lines = new List<string>();
            // Ordinal key order makes the output depend only on the map's contents, which is what
            // lets Same compare copies line by line.
            foreach (var kv in map.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Epoch 0 writes no epoch line, because a missing epoch line already reads back as
                // epoch 0.
                if (kv.Value.Epoch > 0) lines.Add(EpochLine(kv.Key, kv.Value.Epoch));
                lines.Add(Line(kv.Key, kv.Value.Points));
            }
            if (unknown != null)
                foreach (string l in unknown.Distinct(StringComparer.Ordinal).OrderBy(l => l, StringComparer.Ordinal))
                    lines.Add(l);
            return lines;
        }

        /// <summary>True when the lines already hold exactly this map, in the same order.</summary>
        internal static bool Same(string[] lines, List<string> canonical) =>
            lines != null && lines.Length == canonical.Count &&
            lines.SequenceEqual(canonical, StringComparer.Ordinal);
    }

    /// <summary>
    /// The file's contents, in memory, with the rule that loads and keeps them in agreement.
    /// </summary>
    /// <remarks>
    /// One copy of the truth in memory, loaded once from every copy of the file, then written through
    /// to the file on every change.
    /// </remarks>
    internal sealed class StandingStore
    {
        private readonly Func<string> path;
        private readonly int maximum;
        private bool loaded;
        private bool loadedWithWorld;
        internal System.Action<int, bool> OnLoaded;

        internal readonly object Sync = new object();
        internal Dictionary<string, Standing> Table =
            new Dictionary<string, Standing>(StringComparer.Ordinal);
        private readonly HashSet<string> unknown = new HashSet<string>(StringComparer.Ordinal);
        internal Action<string> Info = _ => { };
        internal Action<string> Warn = _ => { };

        internal StandingStore(Func<string> path, int maximum)
        {
            this.path = path;
            this.maximum = maximum;
        }

        /// <summary>Forgets what was read, so the next use reads again (a backup was put back).</summary>
        internal void Reload()
        {
            lock (Sync)
            {
                Table = new Dictionary<string, Standing>(StringComparer.Ordinal);
                loaded = false;
                loadedWithWorld = false;
            }
        }

        /// <summary>The truth, read once from every copy and brought up to date, then kept in memory.</summary>
        internal void EnsureLoaded()
        {
            lock (Sync)
            {
                bool worldNow = StateFile.WorldReady();
                // A load done before the world was ready is done again once it is ready, so world
                // copies still get merged; after a load that included the world, nothing is read
                // again.
                if (loaded && (loadedWithWorld || !worldNow)) return;
                string file = path();
                List<StateFile.Source> copies = StateFile.ReadSources(file, out bool fromWorld);
                Dictionary<string, Standing> left = new Dictionary<string, Standing>(StringComparer.Ordinal);
                foreach (StateFile.Source c in copies)
                    if (c.Lines != null) StandingMerge.Merge(left, StandingMerge.Parse(c.Lines, maximum, unknown), maximum);
                // Backups are read only when every copy is missing or empty, never to fill in a
                // copy that merely holds no valid lines.
                if (left.Count == 0 && copies.All(s => s.Lines == null || s.Lines.Length == 0))
                {
                    List<string> elsewhere = StateFile.LinesFromBackups(file);
                    if (elsewhere.Count > 0) StandingMerge.Merge(left, StandingMerge.Parse(elsewhere, maximum, unknown), maximum);
                }
                // On a reload after the world appeared, the points already in memory are merged
                // in, so events recorded since the first load are kept.
                if (loaded) StandingMerge.Merge(left, Table, maximum);
                Table = left;
                loaded = true;
                loadedWithWorld = copies.Any(s => s.IsWorld);
                List<string> canonical = StandingMerge.ToLines(Table, unknown);
                // A rewrite happens only when some copy differs from the merge; an empty merge
                // never overwrites a copy.
                if (canonical.Count > 0 && copies.Any(s => !StandingMerge.Same(s.Lines, canonical)))
                {
                    int behind = copies.Count(s => !StandingMerge.Same(s.Lines, canonical));
                    try
                    {
                        // A failed rewrite is only logged; the merged table stays in memory and is
                        // still used.
                        StateFile.Rewrite(file, canonical);
                        Info($"Reputation: {behind} of {copies.Count} copies were missing or behind; " +
                             $"every copy now holds the merge ({Table.Count} entries).");
                    }
                    catch (Exception e) { Warn("Reputation file not brought up to date: " + e.Message); }
                }
                // This runs even when the rewrite failed or was not needed.
                StateFile.MarkReconciled(file);
                // The callback gets the total number of lines read across all copies and whether
                // the world supplied them.
                OnLoaded?.Invoke(copies.Where(s => s.Lines != null).Sum(s => s.Lines.Length), fromWorld);
            }
        }

        /// <summary>Records one point event: writes through to the file when anything changed.</summary>
        internal void Write(string key, int epoch, int points)
        {
            lock (Sync)
            {
                // EnsureLoaded takes the same lock again; a C# lock is re-entrant on one thread,
                // so this cannot deadlock.
                EnsureLoaded();
                Table.TryGetValue(key, out Standing s);
                // An event that changes nothing writes nothing, which stops the file from growing
                // on repeated calls.
                if (s != null && s.Epoch == epoch && s.Points == points) return;
                string file = path();
                // An epoch line goes first whenever the epoch changes, so when the file is read
                // back the points line is taken under the new epoch.
                if ((s?.Epoch ?? 0) != epoch && epoch > 0)
                    StateFile.Append(file, StandingMerge.EpochLine(key, epoch));
                StateFile.Append(file, StandingMerge.Line(key, points));
                // Write overwrites the entry directly, so unlike Raise it can lower points or go
                // back to an older epoch.
                Table[key] = new Standing { Epoch = epoch, Points = points };
            }
        }

        /// <summary>True when no entry holds any points.</summary>
        internal bool HoldsNothing()
        {
            lock (Sync) { EnsureLoaded(); return !Table.Values.Any(s => s.Points > 0); }
        }
    }

    /// <summary>The console command that copies and puts back everything that decides what players have.</summary>
    /// <remarks>
    /// Restoring a copy first copies the state that was there just before, so the restore itself can be undone.
    /// </remarks>
    internal static class StateBackup
    {
        private const string Mod = "ImmersiveTrader";

        /// <summary>Runs <c>it backup</c>, <c>it backup list</c> or <c>it restore &lt;copy&gt;</c>.</summary>
        internal static List<string> Handle(string command, string backupName, bool confirm)
        {
            try
            {
                string folder = StateFile.Folder(Mod);
                switch (command)
                {
                    case "backup":
                    {
                        // The camp layout mirror is refreshed before the copy, so the backup holds
                        // the current layout.
                        CampBlueprintConfig.UpdateMirror();
                        string copy = StateFile.Snapshot(folder, "manual", out int saved);
                        return new List<string>
                        {
                            $"ImmersiveTrader: {saved} state files copied to {folder}\\backups\\{copy}. " +
                            "'it backup list' shows all copies."
                        };
                    }
                    case "list":
                    {
                        List<KeyValuePair<string, string>> all = StateFile.Backups(folder);
                        var lines = new List<string> { $"ImmersiveTrader: {all.Count} copies in " +
                            $"{folder}\\backups (newest first):" };
                        lines.AddRange(all.Select(b => $"  {b.Key}  ({b.Value})"));
                        if (all.Count == 0) lines.Add("  (none yet: one is made every day the server runs, or now with 'it backup')");
                        return lines;
                    }
                    case "restore":
                    {
                        if (string.IsNullOrEmpty(backupName))
                            return new List<string> { "Usage: it restore <copy name>   (names: 'it backup list')" };
                        if (!StateFile.Backups(folder).Any(b => b.Key == backupName))
                            return new List<string> { $"ImmersiveTrader: there is no copy '{backupName}'. 'it backup list' shows the names." };
                        if (!confirm)
                            return new List<string>
                            {
                                $"ImmersiveTrader: 'it restore {backupName} confirm' would put back every player's reputation, " +
                                "purchase and dungeon cooldowns, boss progression, Trusted gifts, open orders and the camp layout " +
                                "(ImmersiveTrader-camps.cfg) as they were in that copy.",
                                "  The current state is copied first (pre-restore-...), so it can be undone with another restore.",
                                "  Careful: contract scrolls and shipments taken after that copy are not known in it and are taken out of the players' backpacks.",
                                "  Players who are online should reconnect afterwards to see their restored reputation."
                            };
                        // The current state is copied before anything is overwritten; this copy's
                        // name is what the undo command shows.
                        string safety = StateFile.Snapshot(folder, "pre-restore", out _);
                        int put = StateFile.RestoreFrom(folder, backupName);
                        // A negative count means the copy could not be read; the pre-restore copy
                        // still exists in that case.
                        if (put < 0) return new List<string> { $"ImmersiveTrader: the copy '{backupName}' could not be read." };
                        // Each ledger drops what it holds in memory, so nothing cached before the
                        // restore is written back over the restored files.
                        TraderReputation.Reload();
                        PassportService.Forget();
                        ItemPurchaseCooldown.Reload();
                        DungeonCooldownMirror.Reload();
                        MultiplayerProgressionLedger.Reload();
                        TraderTrustReward.Reload();
                        MultiplayerIssuedLedger.Reload();
                        string camps = Path.Combine(folder, "ImmersiveTrader-camps.cfg");
                        // The camp file is copied into the live config and read again only when
                        // the restored folder contains one.
                        if (File.Exists(camps)) { File.Copy(camps, CampBlueprintConfig.FilePath, true); CampBlueprintConfig.Reload(); CampBlueprintConfig.UpdateMirror(); }
                        Plugin.Log.LogWarning($"State restored from backup '{backupName}' ({put} files); the state before it was copied to '{safety}'.");
                        var lines = new List<string>
                        {
                            $"ImmersiveTrader: {put} state files restored from '{backupName}' and loaded again. " +
                            $"The state before the restore is in '{safety}' (to undo: it restore {safety})."
                        };
                        lines.Add("  Players who are online should reconnect to see their restored reputation.");
                        return lines;
                    }
                    case "world":
                        return !string.IsNullOrEmpty(backupName)
                            ? new List<string> { MultiplayerPlayerState.UseWorldId(backupName) }
                            : new List<string> { "Usage: it check world <id>   (the ids and how much each holds: it check state)" };
                    case "state":
                    {
                        var lines = new List<string>
                        {
                            "ImmersiveTrader 1.6.6 state on this " +
                            (ZNet.instance != null && ZNet.instance.IsDedicated() ? "dedicated server" : "host") + ":"
                        };
                        lines.AddRange(StateFile.Describe(Mod));
                        lines.AddRange(TraderReputation.DescribeState());
                        lines.AddRange(PassportService.Describe());
                        return lines;
                    }
                    default:
                        return new List<string> { "Usage: it backup | it backup list | it restore <copy name> | it check state" };
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"State backup command failed: {e}");
                return new List<string> { "ImmersiveTrader: the backup command failed (" + e.Message + ")." };
            }
        }
    }
}
