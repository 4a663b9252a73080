using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;

namespace ObriNia
{
    /// <summary>
    /// The writable state of a mod (lists of lines kept in text files).
    ///
    /// Three places hold the state, all kept in sync:
    ///  - BepInEx/data/&lt;mod&gt;/ — the live file, written on every line, import and export;
    ///  - a ObriNia-state folder beside the saves and one in the game folder;
    ///  - the world save itself, through WorldCopy, on a side that keeps one.
    /// Writes go to every present place. A read merges all of them: the longest list is the
    /// base and any line another copy has more of is added — a purchase counted more times
    /// than anywhere else already happened. When every copy has vanished, the .bak and then
    /// the backup folders are read and the result is put back in every place. Every rewrite is
    /// write-to-temp-then-replace and keeps the previous file as .bak; one dated folder per
    /// day is made under each location's backups folder with the newest 7 kept, and a
    /// "latest" folder is refreshed at most once a minute.
    /// </summary>
    internal static class StateFile
    {
        /// <summary>Messages. Set by the mod to its own reporter.</summary>
        internal static Action<string> Info = _ => { };
        internal static Action<string> Warn = _ => { };

        /// <summary>The world-save copy. Filled in by the code that keeps it; by default it is
        /// simply absent and the other copies carry the state. Every member may throw, every
        /// call site catches.</summary>
        internal static class WorldCopy
        {
            /// <summary>True when this side keeps a copy of the state in the world save.</summary>
            internal static Func<bool> Applies = () => false;
            /// <summary>The current world's save is open.</summary>
            internal static Func<bool> Ready = () => false;
            /// <summary>Lines of a named entry, or null when it is not there.</summary>
            internal static Func<string, string[]> Read = _ => null;
            /// <summary>When an entry was last written, UTC.</summary>
            internal static Func<string, DateTime> Stamp = _ => DateTime.MinValue;
            /// <summary>Replaces an entry. False when it could not be stored.</summary>
            internal static Func<string, string[], bool> Write = (_, __) => false;
            /// <summary>The entries that exist (used by the show command).</summary>
            internal static Func<List<string>> Names = () => new List<string>();
        }

        private const int KeepBackups = 7;
        private const string MirrorFolder = "ObriNia-state";
        private const string LatestName = "latest";
        private const double LatestEverySeconds = 60;

        /// <summary>What one readable copy holds, for the merge.</summary>
        internal sealed class Source
        {
            internal string Label;
            internal string[] Lines;
            internal DateTime Stamp;
            internal bool IsWorld;
        }

        /// <summary>
        /// How much newer than the newest file the world's copy must be before it is merged
        /// in while the files still hold lines; the margin covers clock skew.
        /// </summary>
        internal const double WorldNewerBySeconds = 120;

        /// <summary>The mod's folder in the BepInEx data directory, created if missing.</summary>
        internal static string Folder(string mod)
        {
            string folder = Path.Combine(Paths.BepInExRootPath, "data", mod);
            Directory.CreateDirectory(folder);
            return folder;
        }
        private static readonly Dictionary<string, DateTime> latestAt =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One lock guards the files and every per-process dictionary. Public entry points take it
        /// and nest freely, since C# locks are reentrant on the same thread.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> backedUpOn = new Dictionary<string, string>();

        /// <summary>Paths whose merge has already been reported and persisted in this process.</summary>
        private static readonly HashSet<string> reconciled =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A failure reported once per process, not on every read and write.</summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        private static void WarnOnce(string key, string text)
        {
            // HashSet.Add returns false for a key already seen, so each key warns at most once per
            // process.
            if (warned.Add(key))
                Warn(text);
        }

        /// <summary>The folder the world save lives in, or null.</summary>
        internal static Func<string> SaveRoot = DefaultSaveRoot;

        private static string DefaultSaveRoot()
        {
            try
            {
                // The game's legacy save path is tried first; the generic persistent data path is
                // the fallback when it is empty or throws.
                string root = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
                if (!string.IsNullOrEmpty(root))
                    return root;
            }
            catch (Exception e)
            {
                WarnOnce("saveroot", "State file copy beside the saves: the game's save path is not available (" + e.Message + "); trying the default data path.");
            }
            try
            {
                string root = Utils.persistantDataPath;
                if (!string.IsNullOrEmpty(root))
                    return root;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The game folder, one above the BepInEx folder, or null.</summary>
        internal static Func<string> GameRoot = DefaultGameRoot;

        private static string DefaultGameRoot()
        {
            try
            {
                string bepinex = Paths.BepInExRootPath;
                if (string.IsNullOrEmpty(bepinex))
                    return null;
                // Trailing separators are trimmed first, otherwise GetDirectoryName would return
                // the BepInEx folder itself instead of its parent.
                var parent = Path.GetDirectoryName(bepinex.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return string.IsNullOrEmpty(parent) ? null : parent;
            }
            catch (Exception e)
            {
                WarnOnce("gameroot", "State file copy in the game folder: the folder is not known (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// Missing roots are skipped, and a resolver that throws is reported once per distinct
        /// message, so a broken root never stops the other copies.
        /// </summary>
        private static List<string> MirrorRoots()
        {
            var roots = new List<string>();
            foreach (Func<string> source in new Func<string>[] { SaveRoot, GameRoot })
            {
                string parent = null;
                try { parent = source(); }
                catch (Exception e) { WarnOnce("root:" + e.Message, "State file copy: a folder could not be resolved (" + e.Message + ")."); }
                if (string.IsNullOrEmpty(parent))
                    continue;
                string root = Path.Combine(parent, MirrorFolder);
                // SaveRoot and GameRoot may resolve to the same folder; compared without case so
                // the same folder is not written twice.
                if (!roots.Any(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase)))
                    roots.Add(root);
            }
            if (roots.Count == 0)
                WarnOnce("noroots", "State files have NO copy outside BepInEx/data (neither the save folder nor the game folder could be resolved): the state is only as safe as BepInEx/data on this server.");
            return roots;
        }

        private static List<string> MirrorPaths(string path)
        {
            string mod = Path.GetFileName(Path.GetDirectoryName(path));
            string file = Path.GetFileName(path);
            return MirrorRoots().Select(r => Path.Combine(r, mod, file)).ToList();
        }

        /// <summary>The full path of a state file in the mod's data folder, moving a copy out of
        /// the old BepInEx/config location once.</summary>
        internal static string PathOf(string mod, string file)
        {
            string path = Path.Combine(Folder(mod), file);
            MoveOld(Path.Combine(Paths.ConfigPath, file), path);
            MoveOld(Path.Combine(Paths.ConfigPath, file + ".bak"), path + ".bak");
            return path;
        }

        private static void MoveOld(string old, string path)
        {
            try
            {
                // Never overwrites an existing data file. The old one is copied first and only
                // then parked as .moved, so a failure between the steps leaves a copy in both
                // places rather than in none.
                if (File.Exists(path) || !File.Exists(old))
                    return;
                File.Copy(old, path);
                string parked = old + ".moved";
                // Deleting an earlier .moved file first lets File.Move go ahead, since it fails
                // when the target exists.
                if (File.Exists(parked))
                    File.Delete(parked);
                File.Move(old, parked);
                Info("State file moved out of BepInEx/config: " + Path.GetFileName(old) + " -> " + path + " (the old one is kept as " + Path.GetFileName(parked) + ").");
            }
            catch (Exception e)
            {
                Warn("State file " + Path.GetFileName(old) + " could not be moved (" + e.Message + "); it is read where it is next time.");
            }
        }

        private static string[] TryRead(string file)
        {
            try
            {
                if (File.Exists(file))
                    return File.ReadAllLines(file);
            }
            catch (Exception e)
            {
                Warn("State file " + file + " could not be read (" + e.Message + ").");
            }
            return null;
        }

        /// <summary>Reads the merged list, falling back to the backups if the file has gone.</summary>
        internal static string[] ReadLines(string path)
        {
            lock (Gate)
            {
                // The daily backup runs before anything is repaired, so the dated folder holds the
                // files as they were found.
                DailyBackup(path);
                string name = Path.GetFileName(path);
                var places = new List<string> { path };
                places.AddRange(MirrorPaths(path));

                // Every copy in its own read: the failure paths compare between files.
                var found = new Dictionary<string, string[]>();
                foreach (string p in places)
                    found[p] = TryRead(p);
                // Empty files count as existing but not as copies, so an empty file never becomes
                // the merge base and is repaired below.
                var copies = places.Where(p => found[p] != null && found[p].Length > 0).ToList();

                // The world's copy, merged below when it counts.
                string[] world = null;
                DateTime worldStamp = DateTime.MinValue;
                bool relevant = false;
                bool ready = false;
                try
                {
                    relevant = WorldCopy.Applies();
                    ready = relevant && WorldCopy.Ready();
                    if (ready)
                    {
                        world = WorldCopy.Read(name);
                        if (world != null)
                            worldStamp = WorldCopy.Stamp(name);
                    }
                }
                catch (Exception e)
                {
                    ready = false;
                    WarnOnce("worldread:" + name, "State file " + name + ": the world's copy could not be read (" + e.Message + ").");
                }
                if (relevant && !ready)
                    WarnOnce("worldnotready:" + name, "State file " + name + " was read before the world was loaded: the world's copy is merged at the next read.");
                // The newest write time is taken over files that exist even when empty, so a
                // freshly emptied file still counts as recent against the world's copy.
                var newest = DateTime.MinValue;
                foreach (string p in places)
                {
                    try
                    {
                        if (found[p] != null)
                        {
                            var w = File.GetLastWriteTimeUtc(p);
                            if (w > newest)
                                newest = w;
                        }
                    }
                    catch (Exception) { }
                }
                // The world's copy is merged when no file exists at all, or when it is newer than
                // the newest existing file. While some file still holds lines it must be newer by
                // WorldNewerBySeconds. Example: newest file at 10:00:00 UTC and world at 10:01:30
                // is not merged; a world stamp of 10:02:01 is. When files exist but are all empty,
                // any newer stamp is enough.
                bool worldWon = world != null && world.Length > 0
                    && (places.All(p => found[p] == null)
                        || (copies.Count == 0 ? worldStamp > newest : worldStamp > newest.AddSeconds(WorldNewerBySeconds)));
                if (worldWon)
                {
                    if (copies.Count == 0)
                        Warn("State file " + name + " is gone from BepInEx/data and from its copies (wiped on this server?): " + world.Length + " lines taken from the world save.");
                    else
                        Info("State file " + name + ": the world's copy (" + world.Length + " lines, " + worldStamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC) is newer than every file (" + newest.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC): the files were behind, merged.");
                }
                else if (world != null && world.Length > 0 && copies.Count > 0)
                {
                    Info("State file " + name + ": the world's copy is not newer than the files, the files are used.");
                }
                var sources = copies.Select(p => found[p]).ToList();
                if (worldWon)
                    sources.Add(world);
                List<string> merged;
                if (sources.Count > 0)
                {
                    merged = Merge(sources);
                }
                else if (places.All(p => found[p] == null))
                {
                    merged = FromBackups(path);
                }
                else
                {
                    // Every present copy is empty: the main file's .bak is only tried when
                    // there are no other places to hold the state.
                    merged = new List<string>();
                    string bak = path + ".bak";
                    // With mirror places present, every copy being empty is taken as a real empty
                    // list rather than a loss.
                    if (places.Count == 1)
                    {
                        string[] backedUp = TryRead(bak);
                        if (backedUp != null && backedUp.Length > 0)
                        {
                            Warn("State file " + name + " is empty: read from " + Path.GetFileName(bak) + ".");
                            merged = backedUp.ToList();
                        }
                    }
                }

                // The merge is repaired in every present place, including a file that exists and is empty.
                if (merged.Count > 0)
                {
                    // Each place that differs from the merge is rewritten, including places where
                    // the file is missing, so a wiped copy is recreated on the first read.
                    foreach (string place in places)
                    {
                        string[] present = found[place];
                        // An unchanged copy is skipped, so a settled read writes nothing and
                        // leaves the .bak alone.
                        if (present != null && present.SequenceEqual(merged))
                            continue;
                        bool live = place == path;
                        try
                        {
                            RewriteFile(place, merged);
                            if (present == null || present.Length == 0)
                            {
                                if (live && copies.Count > 0)
                                    Warn("State file " + name + " was missing or empty in BepInEx/data (wiped on this server?): " + merged.Count + " lines put back from " + string.Join(", ", copies.Where(p => p != place)) + ".");
                                else
                                    Info("State file " + name + ": copy made in " + place + " (" + merged.Count + " lines).");
                            }
                            else
                                Warn("State file " + name + ": the copy in " + place + " was behind (" + present.Length + " lines, the merge of all copies has " + merged.Count + "): updated, nothing was lost.");
                        }
                        catch (Exception e)
                        {
                            WarnOnce("repair:" + place, "State file " + name + ": the copy in " + place + " could not be updated (" + e.Message + ").");
                        }
                    }
                }
                // The world's copy is repaired when it differs from the merge.
                if (ready && (world == null ? merged.Count > 0 : !world.SequenceEqual(merged)))
                {
                    try
                    {
                        if (WorldCopy.Write(name, merged.ToArray()))
                            Info("State file " + name + ": the world's copy " + (world == null ? "made" : "updated") + " (" + merged.Count + " lines).");
                    }
                    catch (Exception e)
                    {
                        WarnOnce("worldwrite:" + name, "State file " + name + ": the world's copy could not be written (" + e.Message + ").");
                    }
                }
                // Settled unless this side keeps a world's copy that was not loaded yet.
                if (!relevant || ready)
                    reconciled.Add(path);

                if (merged.Count > 0)
                    KeepLatest(path, found.Values.Any(l => l == null || l.Length != merged.Count));
                return merged.ToArray();
            }
        }

        /// <summary>What every readable place holds, for the show command. The world's copy rides
        /// too when this side keeps one and the world is loaded; `worldPending` is set when
        /// this side keeps one but the world is not loaded yet.</summary>
        internal static List<Source> ReadSources(string path, out bool worldPending)
        {
            lock (Gate)
            {
                DailyBackup(path);
                string name = Path.GetFileName(path);
                var places = new List<string> { path };
                places.AddRange(MirrorPaths(path));
                var sources = new List<Source>();
                foreach (string place in places)
                {
                    var stamp = DateTime.MinValue;
                    string[] lines = TryRead(place);
                    if (lines != null)
                    {
                        try { stamp = File.GetLastWriteTimeUtc(place); }
                        catch (Exception) { }
                    }
                    sources.Add(new Source { Label = place, Lines = lines, Stamp = stamp });
                }
                worldPending = false;
                try
                {
                    if (WorldCopy.Applies())
                    {
                        if (WorldCopy.Ready())
                        {
                            string[] world = WorldCopy.Read(name);
                            sources.Add(new Source { Label = "the world save", Lines = world, Stamp = world == null ? DateTime.MinValue : WorldCopy.Stamp(name), IsWorld = true });
                        }
                        else
                        {
                            worldPending = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    worldPending = false;
                    WarnOnce("worldread:" + name, "State file " + name + ": the world's copy could not be read (" + e.Message + ").");
                }
                return sources;
            }
        }

        /// <summary>The backups of a lost file, for callers that read them without a merge.</summary>
        internal static List<string> LinesFromBackups(string path)
        {
            lock (Gate) return FromBackups(path);
        }

        /// <summary>True when this side keeps a world's copy and the world is loaded, false
        /// otherwise (also when the questions themselves cannot be asked).</summary>
        internal static bool WorldReady()
        {
            try { return WorldCopy.Applies() && WorldCopy.Ready(); }
            catch (Exception) { return false; }
        }

        /// <summary>True when this side keeps a world's copy but the world is not loaded yet
        /// (no error when the questions themselves cannot be asked).</summary>
        internal static bool WorldNotLoadedYet()
        {
            try { return WorldCopy.Applies() && !WorldCopy.Ready(); }
            catch (Exception) { return false; }
        }

        /// <summary>Marks a path's merge as already reported and persisted in this process,
        /// for callers that merge without going through ReadLines or ReadSources.</summary>
        internal static void MarkReconciled(string path)
        {
            lock (Gate) reconciled.Add(path);
        }

        /// <summary>
        /// Counted merge: the longest copy is the base, in its order; from each other copy a line
        /// is appended only for each occurrence beyond the count already in the merge. Example:
        /// base [a, b, a] and other [a, a, a, c] give [a, b, a, a, c], since the third "a" and the
        /// one "c" exceed what the base holds. Lines only ever get added, so a deletion present in
        /// one copy is undone by any copy that still has the line; deletions go through Rewrite
        /// instead.
        /// </summary>
        private static List<string> Merge(List<string[]> sources)
        {
            // The longest read loses nothing that another has more of, and keeps the order.
            int basis = 0;
            // Strictly greater, so on equal lengths the earliest source wins, which is the
            // BepInEx/data file when it has lines.
            for (int i = 1; i < sources.Count; i++)
                if (sources[i].Length > sources[basis].Length)
                    basis = i;
            var merged = new List<string>(sources[basis]);
            var counts = new Dictionary<string, int>();
            foreach (string line in merged)
            {
                int c;
                counts.TryGetValue(line, out c);
                counts[line] = c + 1;
            }
            for (int i = 0; i < sources.Count; i++)
            {
                if (i == basis)
                    continue;
                // Occurrences are counted per source, so two copies each holding one "x" merge to
                // a single "x", not two.
                var seen = new Dictionary<string, int>();
                foreach (string line in sources[i])
                {
                    int s;
                    seen.TryGetValue(line, out s);
                    s++;
                    seen[line] = s;
                    int m;
                    counts.TryGetValue(line, out m);
                    // The merged count is raised only when this source has more of the line than
                    // the merge, so each extra occurrence is added once.
                    if (s > m)
                    {
                        merged.Add(line);
                        counts[line] = m + 1;
                    }
                }
            }
            return merged;
        }

        private static List<string> FromBackups(string path)
        {
            string name = Path.GetFileName(path);
            string bak = path + ".bak";
            string[] tried = TryRead(bak);
            if (tried != null && tried.Length > 0)
            {
                Warn("State file " + name + " is gone: read from " + Path.GetFileName(bak) + ".");
                return tried.ToList();
            }
            // The file and the .bak beside it have vanished: the backup folders still have
            // the last good copy, "latest" first, then newest first.
            try
            {
                string dir = Path.GetDirectoryName(path);
                var dated = Backups(dir);
                // "latest" is tried first, then the others in the order Backups gives, newest
                // write time first.
                foreach (var entry in dated.Where(b => b.Key == LatestName).Concat(dated.Where(b => b.Key != LatestName)).ToList())
                {
                    string[] newest = null;
                    foreach (string location in BackupLocations(dir, entry.Key))
                    {
                        string[] tried2 = TryRead(Path.Combine(location, name));
                        // Across locations of one backup name the copy with the most lines wins;
                        // empty copies never count.
                        if (tried2 != null && tried2.Length > 0 && (newest == null || tried2.Length > newest.Length))
                            newest = tried2;
                    }
                    if (newest != null)
                    {
                        Warn("State file " + name + " is gone from every place: restored from the backup copy '" + entry.Key + "' (" + newest.Length + " lines). Anything newer than that copy is lost.");
                        return newest.ToList();
                    }
                }
            }
            catch (Exception e)
            {
                Warn("State file " + name + ": the backup copies could not be searched (" + e.Message + ").");
            }
            return new List<string>();
        }

        /// <summary>Appends a line to every copy. No guard against a line already being there;
        /// callers do that.</summary>
        internal static void Append(string path, string line)
        {
            lock (Gate)
            {
                // The first write to a path in this process merges and repairs every copy first.
                // Appending to copies that disagree would otherwise make them drift further apart.
                if (!reconciled.Contains(path))
                    ReadLines(path); // merge everyone and repair gaps before editing any copy
                string name = Path.GetFileName(path);
                string text = line + Environment.NewLine;
                bool written = false;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, text);
                    written = true;
                }
                catch (Exception e)
                {
                    WarnOnce("append:" + path, "State file " + name + " could not be written in BepInEx/data (" + e.Message + "); the other copies are written.");
                }
                foreach (string mirror in MirrorPaths(path))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(mirror));
                        // An existing mirror gets the line appended. A missing mirror is seeded
                        // from the main file, which already holds the line when the append above
                        // succeeded. If the main file is absent too, the mirror is started with
                        // just this line.
                        if (File.Exists(mirror))
                            File.AppendAllText(mirror, text);
                        else if (File.Exists(path))
                            File.Copy(path, mirror);
                        else
                            File.AppendAllText(mirror, text);
                        written = true;
                    }
                    catch (Exception e)
                    {
                        WarnOnce("append:" + mirror, "State file " + name + ": the copy in " + mirror + " could not be written (" + e.Message + ").");
                    }
                }
                try
                {
                    if (WorldCopy.Applies() && WorldCopy.Ready())
                    {
                        // The world entry is read back and grown by one line, so it stays as long
                        // as the files.
                        string[] current = WorldCopy.Read(name) ?? new string[0];
                        var grown = new string[current.Length + 1];
                        Array.Copy(current, grown, current.Length);
                        grown[current.Length] = line;
                        if (WorldCopy.Write(name, grown))
                            written = true;
                    }
                }
                catch (Exception e)
                {
                    WarnOnce("worldappend:" + name, "State file " + name + ": the world's copy could not be written (" + e.Message + ").");
                }
                // The write fails only when no place at all took the line; a single successful
                // copy is enough, and the merge on later reads spreads it.
                if (!written)
                    throw new IOException("State file " + name + " could not be written in any place.");
                DailyBackup(path);
                KeepLatest(path, false);
            }
        }

        /// <summary>Rewrites the whole list (line deletions, persisted corrections).</summary>
        internal static void Rewrite(string path, IEnumerable<string> lines)
        {
            lock (Gate)
            {
                var list = lines.ToList();
                string name = Path.GetFileName(path);
                bool written = false;
                Exception first = null;
                try
                {
                    RewriteFile(path, list);
                    written = true;
                }
                catch (Exception e)
                {
                    first = e;
                    WarnOnce("rewrite:" + path, "State file " + name + " could not be rewritten in BepInEx/data (" + e.Message + "); the other copies are.");
                }
                foreach (string mirror in MirrorPaths(path))
                {
                    try
                    {
                        RewriteFile(mirror, list);
                        written = true;
                    }
                    catch (Exception e)
                    {
                        WarnOnce("rewrite:" + mirror, "State file " + name + ": the copy in " + mirror + " could not be rewritten (" + e.Message + ").");
                    }
                }
                try
                {
                    if (WorldCopy.Applies() && WorldCopy.Ready() && WorldCopy.Write(name, list.ToArray()))
                        written = true;
                }
                catch (Exception e)
                {
                    WarnOnce("worldrewrite:" + name, "State file " + name + ": the world's copy could not be rewritten (" + e.Message + ").");
                }
                // Marked reconciled even when some places failed, because the list given here is
                // taken as the full merge.
                reconciled.Add(path); // the caller just produced the merge from all copies
                if (!written)
                    throw first ?? new IOException("State file " + name + " could not be rewritten in any place.");
                KeepLatest(path, true);
            }
        }

        private static void RewriteFile(string path, IEnumerable<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            string bak = path + ".bak";
            // The temp file is written in full before the live file is touched, so a crash
            // mid-write leaves the old file intact.
            File.WriteAllLines(tmp, lines);
            try
            {
                if (File.Exists(path))
                    File.Replace(tmp, path, bak);
                else
                    File.Move(tmp, path);
            }
            catch (Exception e)
            {
                // On a file system where Replace fails, the copy fallback keeps the .bak rule: the
                // old file is copied to .bak before it is overwritten.
                Warn("State file " + Path.GetFileName(path) + ": atomic replace failed (" + e.Message + "), copying instead.");
                if (File.Exists(path))
                    File.Copy(path, bak, true);
                File.Copy(tmp, path, true);
                File.Delete(tmp);
            }
        }

        /// <summary>Refreshes the newest-copy folder, at most once a minute per file (every
        /// new entry and every correction reach it within a minute) unless forced.</summary>
        private static void KeepLatest(string path, bool force)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                DateTime last;
                // Throttled per path; the time is stored before the copy, so a failing copy is not
                // retried for a minute either.
                if (!force && latestAt.TryGetValue(path, out last) && (now - last).TotalSeconds < LatestEverySeconds)
                    return;
                latestAt[path] = now;
                string name = Path.GetFileName(path);
                var sources = new List<string> { path };
                sources.AddRange(MirrorPaths(path));
                foreach (string source in sources)
                {
                    if (!File.Exists(source))
                        continue;
                    // Each place keeps its own "latest" folder beside itself, so losing one
                    // location's folder still leaves the others.
                    string folder = Path.Combine(Path.GetDirectoryName(source), "backups", LatestName);
                    Directory.CreateDirectory(folder);
                    File.Copy(source, Path.Combine(folder, name), true);
                }
            }
            catch (Exception e)
            {
                WarnOnce(LatestName, "State files: the rolling backup copy could not be written (" + e.Message + ").");
            }
        }

        /// <summary>The backups folders of this mod's state: the one under BepInEx/data first,
        /// then the one under each copy folder.</summary>
        private static List<string> BackupRoots(string dir)
        {
            string mod = Path.GetFileName(dir);
            var roots = new List<string> { Path.Combine(dir, "backups") };
            roots.AddRange(MirrorRoots().Select(r => Path.Combine(r, mod, "backups")));
            return roots;
        }

        /// <summary>Every location holding a backup folder with this name, in the order of the backups folders.</summary>
        private static List<string> BackupLocations(string dir, string name)
        {
            return BackupRoots(dir).Select(r => Path.Combine(r, name)).Where(Directory.Exists).ToList();
        }

        private static long SizeOf(string folder)
        {
            try
            {
                // The bigger copy is the fullest one, whichever location it is in.
                return Directory.GetFiles(folder).Sum(f => new FileInfo(f).Length);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>At most one dated copy every day under each location's backups folder,
        /// newest 7 (by file name) kept.</summary>
        internal static void DailyBackup(string path)
        {
            lock (Gate)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (string.IsNullOrEmpty(dir))
                        return;
                    // Local date, unlike the UTC stamps elsewhere, so the dated folder names
                    // follow the server's own calendar day.
                    string day = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    string done;
                    // Once per folder per day per process. The day is remembered only when the
                    // BepInEx/data folder got its backup, so a day whose main folder had no files
                    // is tried again on later reads.
                    if (backedUpOn.TryGetValue(dir, out done) && done == day)
                        return;
                    string mod = Path.GetFileName(dir);
                    bool made = BackupInto(dir, day);
                    foreach (string root in MirrorRoots())
                        BackupInto(Path.Combine(root, mod), day);
                    if (made)
                        backedUpOn[dir] = day;
                }
                catch (Exception e)
                {
                    Warn("Daily backup of the state files failed (" + e.Message + ").");
                }
            }
        }

        private static bool BackupInto(string folder, string name)
        {
            if (!Directory.Exists(folder))
                return false;
            string backups = Path.Combine(folder, "backups");
            string today = Path.Combine(backups, name);
            // An existing folder for today means the day is done, including one made by an earlier
            // process.
            if (Directory.Exists(today))
                return true;
            // Every file in the folder is copied, .bak and .moved included; only half-written .tmp
            // files are left out.
            var existing = Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (existing.Length == 0)
                return false;
            Directory.CreateDirectory(today);
            foreach (string file in existing)
                File.Copy(file, Path.Combine(today, Path.GetFileName(file)), true);
            // Pruning touches only yyyy-MM-dd folders, so "latest" and manual snapshots are never
            // deleted. Ordinal descending on these names is newest first, so Skip(7) drops
            // everything older than the seventh day.
            foreach (string old in Directory.GetDirectories(backups).Where(d => IsDaily(Path.GetFileName(d))).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Skip(KeepBackups).ToArray())
                Directory.Delete(old, true);
            Info("State files backed up to " + today + " (" + existing.Length + " files, the " + KeepBackups + " newest days are kept).");
            return true;
        }

        private static bool IsDaily(string name)
        {
            DateTime unused;
            // The length check rejects forms like a one-digit month that the format alone would
            // parse differently.
            return name.Length == 10 && DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out unused);
        }

        private static bool IsStateFile(string path)
        {
            string file = Path.GetFileName(path);
            return !file.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(".moved", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A full dated copy of the given folder's state files and of its copies
        /// (manual backups). Returns the backup's name.</summary>
        internal static string Snapshot(string dir, string label, out int count)
        {
            lock (Gate)
            {
                count = 0;
                // The label and the second-resolution local time make the name. Two snapshots with
                // the same label in one second share a folder, and the later copy overwrites
                // files.
                string name = label + "-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
                string mod = Path.GetFileName(dir);
                var folders = new List<string> { dir };
                folders.AddRange(MirrorRoots().Select(r => Path.Combine(r, mod)));
                foreach (string folder in folders)
                {
                    if (!Directory.Exists(folder))
                        continue;
                    string[] files = Directory.GetFiles(folder).Where(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (files.Length == 0)
                        continue;
                    string backups = Path.Combine(folder, "backups", name);
                    Directory.CreateDirectory(backups);
                    foreach (string file in files)
                        File.Copy(file, Path.Combine(backups, Path.GetFileName(file)), true);
                    // The count reported is the largest folder's file count, not the sum over
                    // folders.
                    count = Math.Max(count, files.Length);
                    Info("State files copied to " + backups + " (" + files.Length + " files).");
                }
                return name;
            }
        }

        /// <summary>Every backup folder of this mod's state, newest first, with its time and file count.</summary>
        internal static List<KeyValuePair<string, string>> Backups(string dir)
        {
            var result = new List<KeyValuePair<string, string>>();
            var newest = new Dictionary<string, DateTime>();
            // Newest of all copies of a backup folder with the same name.
            foreach (string root in BackupRoots(dir))
            {
                if (!Directory.Exists(root))
                    continue;
                foreach (string folder in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(folder);
                    // Local last-write time. For a name present in several locations the newest
                    // one sets the order and the shown time.
                    DateTime when = Directory.GetLastWriteTime(folder);
                    DateTime best;
                    if (!newest.TryGetValue(name, out best) || when > best)
                        newest[name] = when;
                }
            }
            foreach (var entry in newest.OrderByDescending(p => p.Value))
            {
                // Each of its copies counted, the fullest winning.
                int files = BackupLocations(dir, entry.Key).Select(l => Directory.GetFiles(l).Count(IsStateFile)).DefaultIfEmpty(0).Max();
                result.Add(new KeyValuePair<string, string>(entry.Key, entry.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ", " + files + " state files"));
            }
            return result;
        }

        /// <summary>Copies a backup back over the folders (main copy and copies) and returns
        /// the number of files restored, or -1 when there is no such backup.</summary>
        internal static int RestoreFrom(string dir, string backupName)
        {
            // Names with path separators or ".." are refused, so a restore cannot read outside the
            // backups folders.
            if (string.IsNullOrEmpty(backupName) || backupName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || backupName.Contains(".."))
                return -1;
            // The biggest copy on disk wins, whichever location holds it.
            var snapshots = BackupLocations(dir, backupName);
            if (snapshots.Count == 0)
                return -1;
            // The location with the most bytes is used whole; files are not mixed across
            // locations.
            string source = snapshots.OrderByDescending(SizeOf).First();
            int restored = 0;
            // .bak, .tmp and .moved files in the backup are not restored; only state files are.
            foreach (string file in Directory.GetFiles(source).Where(IsStateFile))
            {
                // Each file goes through Rewrite, so it reaches every place, including the world's
                // copy, and the current files are kept as .bak.
                Rewrite(Path.Combine(dir, Path.GetFileName(file)), File.ReadAllLines(file));
                restored++;
            }
            Info("State files restored from " + source + " (" + restored + " files).");
            return restored;
        }

        private static string Brief(string file)
        {
            try
            {
                if (!File.Exists(file))
                    return "MISSING";
                var info = new FileInfo(file);
                return File.ReadAllLines(file).Length + " lines, " + info.Length + " B, " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                return "unreadable (" + e.Message + ")";
            }
        }

        /// <summary>The show command's view of a mod's state: every copy (data, the outside
        /// copies, the world's copy), sizes, times and the backups.</summary>
        internal static List<string> Describe(string mod)
        {
            lock (Gate)
            {
                var lines = new List<string>();
                string dir = Folder(mod);
                var outside = MirrorRoots();
                lines.Add("Copies of the state files (reading merges all of them, every write goes to all):");
                lines.Add("  data:   " + dir);
                foreach (string root in outside)
                    lines.Add("  copy:   " + Path.Combine(root, mod));
                if (outside.Count == 0)
                    lines.Add("  WARNING: no copy outside BepInEx/data (the save folder and the game folder could not be resolved).");
                bool relevant = false, ready = false;
                try
                {
                    relevant = WorldCopy.Applies();
                    ready = relevant && WorldCopy.Ready();
                }
                catch (Exception) { }
                // Only the reported state is shown here; a failing Applies or Ready call reads as
                // not on this side.
                lines.Add("  world:  " + (!relevant ? "not on this side (only a server or host keeps it)"
                    : ready ? "inside the world save (a persistent object far outside the map; saved with the world)"
                    : "the world is not loaded yet"));
                // Every state file name found in any folder or in the world's copy.
                var names = new List<string> { dir };
                names.AddRange(outside.Select(r => Path.Combine(r, mod)));
                var all = new SortedSet<string>(StringComparer.Ordinal);
                foreach (string folder in names)
                {
                    if (!Directory.Exists(folder))
                        continue;
                    foreach (string file in Directory.GetFiles(folder).Where(IsStateFile))
                        all.Add(Path.GetFileName(file));
                }
                if (ready)
                {
                    try
                    {
                        foreach (string name in WorldCopy.Names())
                            all.Add(name);
                    }
                    catch (Exception e)
                    {
                        lines.Add("  world copy: names could not be read (" + e.Message + ")");
                    }
                }
                foreach (string name in all)
                {
                    var parts = new List<string> { "data " + Brief(Path.Combine(dir, name)) };
                    for (int i = 0; i < outside.Count; i++)
                        parts.Add("copy" + (i + 1) + " " + Brief(Path.Combine(outside[i], mod, name)));
                    if (ready)
                    {
                        try
                        {
                            string[] lines2 = WorldCopy.Read(name);
                            parts.Add(lines2 == null ? "world MISSING"
                                : "world " + lines2.Length + " lines, " + WorldCopy.Stamp(name).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
                        }
                        catch (Exception e)
                        {
                            parts.Add("world unreadable (" + e.Message + ")");
                        }
                    }
                    lines.Add("  " + name + ": " + string.Join(" | ", parts));
                }
                var backups = Backups(dir);
                // The backups count here includes "latest" and manual snapshots, not only the
                // daily folders.
                lines.Add("  backups: " + backups.Count + (backups.Count > 0 ? " (newest " + backups[0].Key + ")" : "") + " - 'it backup list'");
                return lines;
            }
        }

        /// <summary>Lets the next merge repair and persist again (a newly loaded world needs its copy written even when the files are unchanged).</summary>
        internal static void ForgetReconciled()
        {
            lock (Gate) reconciled.Clear();
        }

        /// <summary>Tests only: every per-process memory (daily backups, reconciled paths, the once-per-process warnings, the rolling copy times), so one test's writes cannot decide another test's outcome.</summary>
        internal static void ForgetForTests()
        {
            lock (Gate)
            {
                backedUpOn.Clear();
                reconciled.Clear();
                warned.Clear();
                latestAt.Clear();
            }
        }
    }
}
