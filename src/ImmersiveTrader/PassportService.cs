using System;
using System.Collections.Generic;
using System.Linq;
using ObriNia;

namespace ImmersiveTrader
{
    // The server end of the passports: reads the secret on demand, makes one if necessary, signs
    // and judges.
    internal static class PassportService
    {
        /// <summary>
        /// Length of the recovery window when a secret is made for a played world that holds no
        /// reputation.
        /// </summary>
        internal const int RecoveryDays = 7;
        private const double EstablishedWorldSeconds = 5400d; // 1.5 h of world time = a played world
        private const string SecretFileName = "ImmersiveTrader-secret.txt";

        private static readonly object Sync = new object();
        private static SecretBook book;
        private static bool bookWithWorld;

        // Kept next to the mod's other state files.
        private static string SecretPath
        {
            get { return StateFile.PathOf("ImmersiveTrader", SecretFileName); }
        }

        /// <summary>
        /// Drops the cached secrets, so the next Book() reads them from disk again.
        /// </summary>
        internal static void Forget()
        {
            lock (Sync) { book = null; bookWithWorld = false; }
        }

        // Save name, seed name and seed of the loaded world; empty while none is loaded.
        private static (string Name, string SeedName, int Seed) WorldInfo()
        {
            World world = ZNet.World;
            string name = world?.m_name ?? "";
            string seedName = world?.m_seedName ?? "";
            return (name, seedName, world != null ? world.m_seed : 0);
        }

        internal static string TagOfThisWorld()
        {
            (string name, string seedName, int seed) = WorldInfo();
            return PassportCodec.Tag(name, seedName, seed);
        }

        // The secrets of this server, read once the world is ready: from the secret file and its
        // copies, else from the backups, else a new secret is made. Null while no world is loaded.
        private static SecretBook Book()
        {
            lock (Sync)
            {
                // Nothing is cached before the world is ready, so an early call cannot fix an
                // empty book.
                if (!StateFile.WorldReady()) return null;
                if (book != null && bookWithWorld) return book;

                string path = SecretPath;
                bool found;
                List<StateFile.Source> sources = StateFile.ReadSources(path, out found);
                SecretBook loaded = new SecretBook();
                foreach (StateFile.Source source in sources)
                {
                    // Every copy is merged, so a secret present in any single copy is kept.
                    if (source.Lines != null) loaded.Merge(SecretBook.Parse(source.Lines));
                }
                // Backups are read only when no copy yielded a secret.
                if (!loaded.Any) loaded.Merge(SecretBook.Parse(StateFile.LinesFromBackups(path)));
                if (!loaded.Any)
                {
                    long now = DateTime.UtcNow.Ticks;
                    bool established = ZNet.instance != null && ZNet.instance.GetTimeSeconds() > EstablishedWorldSeconds;
                    bool holdsNothing = TraderReputation.HoldsNothing();
                    bool recovery;
                    SecretPolicy.MakeSecret(loaded, now, established, holdsNothing, TimeSpan.FromDays(RecoveryDays).Ticks, out recovery);
                    if (recovery)
                    {
                        Plugin.Log.LogWarning(string.Format("Passports: this server has no secret and no reputation in a world that has been played for {0:0} days: a new secret was made and the characters can bring their reputation back with their passports for {1} days (until {2:yyyy-MM-dd HH:mm} UTC).",
                            ZNet.instance.GetTimeSeconds() / 1800d, RecoveryDays, new DateTime(loaded.RecoveryUntil, DateTimeKind.Utc)));
                    }
                    else
                    {
                        WorldCheck.StateNote("Passports: a new secret was made for this server" + (established ? " (the reputation is kept, no recovery window is needed)." : " (a new world)."));
                    }
                }
                List<string> lines = loaded.ToLines();
                // Any copy that differs from the merged set is rewritten, so all copies converge.
                if (sources.Any(s => !StandingMerge.Same(s.Lines, lines)))
                {
                    try { StateFile.Rewrite(path, lines); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Passports: the secret file could not be written everywhere: " + ex.Message); }
                }
                StateFile.MarkReconciled(path);
                book = loaded;
                bookWithWorld = true;
                return book;
            }
        }

        // Lines for the console: the secrets of this server, the world tag and the recovery window.
        internal static System.Collections.Generic.List<string> Describe()
        {
            SecretBook b = Book();
            if (b == null) return new List<string> { "Passports: the world is not loaded yet, nothing is signed or checked until it is." };
            var lines = new List<string>
            {
                string.Format("Passports: {0} secret(s) of this server (newest made {1:yyyy-MM-dd HH:mm} UTC); world tag {2}.",
                    b.Secrets.Count, new DateTime(b.Secrets[b.Newest()], DateTimeKind.Utc), TagOfThisWorld()),
            };
            long now = DateTime.UtcNow.Ticks;
            // Three states: RecoveryUntil in the future, in the past and non-zero, or zero when no
            // window was ever opened.
            lines.Add(b.RecoveryUntil > now
                ? string.Format("  RECOVERY WINDOW OPEN until {0:yyyy-MM-dd HH:mm} UTC: characters bring back their reputation with the passports they carry.", new DateTime(b.RecoveryUntil, DateTimeKind.Utc))
                : (b.RecoveryUntil > 0
                    ? string.Format("  recovery window closed ({0:yyyy-MM-dd HH:mm} UTC): only passports signed by this server's secret count.", new DateTime(b.RecoveryUntil, DateTimeKind.Utc))
                    : "  no recovery window (the reputation of this world was never lost)."));
            return lines;
        }

        // While the recovery window stands open, passports signed only with this world's key count too.
        internal static bool RecoveryOpen()
        {
            SecretBook b = Book();
            // Strict comparison: at RecoveryUntil itself, the window is already closed.
            return b != null && DateTime.UtcNow.Ticks < b.RecoveryUntil;
        }

        // The server's own passport for one character: its reputation, at most 64 entries, signed
        // with the newest secret and with this world's key.
        internal static string Issue(long playerId)
        {
            SecretBook b = Book();
            if (b == null) return null; // no world, no secret: nothing is signed

            (string name, string seedName, int seed) = WorldInfo();
            List<PassportEntry> entries = TraderReputation.SnapshotFor(playerId);
            // TryParse refuses more than MaxEntries entries, so an untrimmed snapshot would yield
            // a passport that never parses. The first entries in SnapshotFor order are kept.
            if (entries.Count > PassportCodec.MaxEntries) entries = entries.Take(PassportCodec.MaxEntries).ToList();
            // The tag is this world's tag joined by the scope in use here.
            return PassportCodec.Build(PassportCodec.MainKey(b.Newest()),
                PassportCodec.WorldKey(name, seedName, seed),
                PassportCodec.FullTag(PassportCodec.Tag(name, seedName, seed), WorldScope.Own()),
                playerId, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), entries);
        }

        // What one claim of a character's passports changed.
        internal sealed class ClaimResult
        {
            internal bool Deferred;
            internal int Seen, Rejected, ViaSecret, ViaWorld;
            internal readonly List<(string Trader, int Before, int After)> Changed = new List<(string, int, int)>();
        }

        // Reads the passports of one player (never another character's: the identity is inside the
        // signed part), backs off while the world is loading, and absorbs what is authentic.
        internal static ClaimResult Process(long playerId, IReadOnlyList<string> blobs)
        {
            ClaimResult result = new ClaimResult();
            SecretBook b = Book();
            if (b == null) { result.Deferred = true; return result; } // world not loaded: none of them may be spent

            // Every secret of the book is tried, so passports signed before a newer secret was
            // added still verify.
            List<byte[]> mainKeys = b.Secrets.Keys.Select(PassportCodec.MainKey).ToList();
            (string name, string seedName, int seed) = WorldInfo();
            byte[] worldKey = PassportCodec.WorldKey(name, seedName, seed);
            // Read once, so every blob of one claim sees the same window state.
            bool recoveryOpen = DateTime.UtcNow.Ticks < b.RecoveryUntil;

            PassportJudge.Verdict verdict = PassportJudge.Judge(blobs, playerId, mainKeys, worldKey, recoveryOpen,
                PassportCodec.Tag(name, seedName, seed), WorldScope.Own(), WorldScope.Keeps());
            result.Seen = verdict.Seen; result.Rejected = verdict.Rejected; result.ViaSecret = verdict.ViaSecret; result.ViaWorld = verdict.ViaWorld;
            foreach ((PassportData data, bool signed) in verdict.Accepted)
            {
                // Only the usable entries reach Absorb, and each change it reports is logged.
                foreach ((string trader, int before, int after) change in TraderReputation.Absorb(playerId, PassportJudge.Usable(data, signed)))
                {
                    result.Changed.Add(change);
                    Plugin.Log.LogWarning(string.Format("Passports: player {0}, trader {1}: reputation {2} -> {3} from the character's passport ({4}).",
                        playerId, change.trader, change.before, change.after, signed ? "signed by this server" : "recovery window, world signature"));
                }
            }
            return result;
        }
    }
}
