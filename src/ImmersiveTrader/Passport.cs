using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ImmersiveTrader
{
    /// <summary>
    /// Passport text: "ITP2|tag|player|issued|entries|macMain|macWorld". Entries are
    /// "trader:points:epoch" joined by ';'. Both MACs cover everything before the sixth '|'.
    /// </summary>
    internal static class PassportCodec
    {
        internal const string Prefix = "ITP2";
        internal const int MaxEntries = 64;
        internal const int MaxLength = 4000;

        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // Lowercase hex. Equal compares case-sensitively, so a MAC written in uppercase would
            // not verify.
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static byte[] Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private static string Mac(byte[] key, string text)
        {
            using (HMACSHA256 hmac = new HMACSHA256(key)) return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // The key of one server secret.
        internal static byte[] MainKey(string secretHex) { return Sha256("IT.passport.main.v2|" + secretHex); }

        // The key of this very world: derived from its save name, seed name and seed.
        internal static byte[] WorldKey(string name, string seedName, int seed)
        {
            return Sha256("IT.passport.world.v2|" + name + "|" + seedName + "|" + seed.ToString(CultureInfo.InvariantCulture));
        }

        // The public tag of the world: 12 hex characters.
        internal static string Tag(string name, string seedName, int seed)
        {
            // The 12 hex characters are the first 6 bytes of the digest.
            return Hex(Sha256("IT.passport.tag.v2|" + name + "|" + seedName + "|" + seed.ToString(CultureInfo.InvariantCulture))).Substring(0, 12);
        }

        // The tag inside a passport: the place alone, or the place and the world joined by a dot.
        internal static string FullTag(string place, string world)
        {
            return string.IsNullOrEmpty(world) ? place : place + "." + world;
        }

        internal static void SplitTag(string tag, out string place, out string world)
        {
            // Splits at the first dot only. The place is hex and holds no dot, so any further dots
            // stay in the world part.
            int dot = tag.IndexOf('.');
            place = dot < 0 ? tag : tag.Substring(0, dot);
            world = dot < 0 ? string.Empty : tag.Substring(dot + 1);
        }

        private static string EntriesText(IEnumerable<PassportEntry> entries)
        {
            // EscapeDataString turns ':', ';' and '|' in a trader name into %-escapes, so a name
            // cannot break the splitting in TryParse.
            return string.Join(";", entries.Select(e => Uri.EscapeDataString(e.Trader) + ":" + e.Points.ToString(CultureInfo.InvariantCulture) + ":" + e.Epoch.ToString(CultureInfo.InvariantCulture)));
        }

        // What the two signatures cover: prefixed, the world tag and the identity included,
        // so they can neither be cut off nor moved to another character.
        private static string PayloadOf(string tag, long player, long issued, IEnumerable<PassportEntry> entries)
        {
            return Prefix + "|" + tag + "|" + player.ToString(CultureInfo.InvariantCulture) + "|" + issued.ToString(CultureInfo.InvariantCulture) + "|" + EntriesText(entries);
        }

        internal static string Build(byte[] mainKey, byte[] worldKey, string tag, long player, long issued, IReadOnlyList<PassportEntry> entries)
        {
            string payload = PayloadOf(tag, player, issued, entries);
            return payload + "|" + Mac(mainKey, payload) + "|" + Mac(worldKey, payload);
        }

        internal static bool TryParse(string text, out PassportData data)
        {
            data = new PassportData();
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            // A tag holding '|' gives more than seven parts, and such a passport does not parse.
            string[] part = text.Split('|');
            if (part.Length != 7 || part[0] != Prefix) return false;
            long player;
            if (!long.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out player) || player == 0L) return false;
            long issued;
            if (!long.TryParse(part[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out issued)) return false;
            // Each MAC must be 64 characters, the hex length of an HMAC-SHA256. This compares with
            // MaxEntries, whose value is also 64, so changing MaxEntries changes this check too.
            if (part[1].Length == 0 || part[5].Length != MaxEntries || part[6].Length != MaxEntries) return false;
            List<PassportEntry> entries = new List<PassportEntry>();
            // An empty entries part is a passport with no entries, not one empty entry.
            if (part[4].Length > 0)
            {
                foreach (string chunk in part[4].Split(';'))
                {
                    string[] f = chunk.Split(':');
                    if (f.Length != 3) return false;
                    int points; int epoch;
                    if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out points) || points < 0) return false;
                    if (!int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out epoch) || epoch < 0) return false;
                    string trader;
                    try { trader = Uri.UnescapeDataString(f[0]); }
                    catch (UriFormatException) { return false; }
                    if (trader.Length == 0 || trader.Length > 80) return false;
                    entries.Add(new PassportEntry(trader, points, epoch));
                    // One entry past MaxEntries fails the whole passport, not just the surplus.
                    if (entries.Count > MaxEntries) return false;
                }
            }
            // Payload is rebuilt from the received text, not re-encoded from the parsed entries,
            // so the MACs are checked against exactly the signed text. On any earlier failure,
            // data stays the empty PassportData made at the start.
            data = new PassportData
            {
                Tag = part[1], PlayerId = player, Issued = issued, Entries = entries,
                Payload = part[0] + "|" + part[1] + "|" + part[2] + "|" + part[3] + "|" + part[4],
                MacMain = part[5], MacWorld = part[6]
            };
            return true;
        }

        // Comparison that does not stop at the first differing character.
        private static bool Equal(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        internal static bool VerifyMain(PassportData data, byte[] mainKey) { return Equal(Mac(mainKey, data.Payload), data.MacMain); }

        internal static bool VerifyWorld(PassportData data, byte[] worldKey) { return Equal(Mac(worldKey, data.Payload), data.MacWorld); }
    }

    /// What came out of one claim of passports - before the reputation is changed.
    internal static class PassportJudge
    {
        internal sealed class Verdict
        {
            internal int Seen, Rejected, ViaSecret, ViaWorld;
            internal readonly List<(PassportData Data, bool Signed)> Accepted = new List<(PassportData, bool)>();
        }

        // The trader names a passport may name: letters, digits and a few separators, at most 80 characters.
        private static readonly System.Text.RegularExpressions.Regex TraderName =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z0-9_. -]{1,80}$");

        // Each blob on its own: one that does not parse, names another character, carries a foreign
        // tag or has no valid signature is rejected; the others are accepted.
        internal static Verdict Judge(IEnumerable<string> blobs, long playerId, IReadOnlyList<byte[]> mainKeys, byte[] worldKey, bool recoveryOpen,
                                      string ownTag = null, string ownWorld = null, bool keeps = true)
        {
            Verdict v = new Verdict();
            foreach (string blob in blobs)
            {
                v.Seen++;
                PassportData data;
                // Parse and identity are checked before any MAC is computed.
                if (!PassportCodec.TryParse(blob, out data) || data.PlayerId != playerId) { v.Rejected++; continue; }
                // Own world tag: the passport's place must be this world's tag, and its world part
                // this scope (or none, where that is kept).
                if (ownTag != null)
                {
                    string place, world;
                    PassportCodec.SplitTag(data.Tag, out place, out world);
                    if (place != ownTag) { v.Rejected++; continue; }
                    // With a scope here, a world part must equal it, and a passport without one
                    // passes only when keeps is true. Without a scope, any world part passes.
                    if (!string.IsNullOrEmpty(ownWorld) && (world.Length > 0 ? world != ownWorld : !keeps)) { v.Rejected++; continue; }
                }
                bool signed = mainKeys.Any(k => PassportCodec.VerifyMain(data, k));
                // The world signature is tried only when no secret verifies and the window is
                // open. A passport that verifies both ways counts as signed.
                bool recovered = !signed && recoveryOpen && PassportCodec.VerifyWorld(data, worldKey);
                if (!signed && !recovered) { v.Rejected++; continue; }
                if (signed) v.ViaSecret++; else v.ViaWorld++;
                v.Accepted.Add((data, signed));
            }
            return v;
        }

        // The entries of a passport that may be spent: a sane trader name, and for passports accepted
        // only by the world signature an epoch no later than 100.
        internal static List<PassportEntry> Usable(PassportData data, bool signed)
        {
            // Example: for a world-signed passport, epoch 100 is usable and 101 is not.
            return data.Entries.Where(e => TraderName.IsMatch(e.Trader) && (signed || e.Epoch <= 100)).ToList();
        }
    }

    // The passports the client kept, and which of them are worth keeping.
    // Each is stored as it came, under its tag and issue time.
    internal static class PassportBook
    {
        internal const string KeyPrefix = "IT_passport|";
        internal const int MaxPerWorld = 3;
        internal const int MaxTotal = 24;

        internal static List<string> All(IDictionary<string, string> data)
        {
            return data.Where(p => p.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)).Select(p => p.Value).ToList();
        }

        // A passport dominates another if, for every trader of the other one, it holds an entry at a
        // later epoch, or at the same epoch with at least as many points.
        // Only used to prune: a passport that is not dominated is never thrown away for it.
        internal static bool Dominates(PassportData a, PassportData b)
        {
            // A passport with no entries is dominated by every other. Two passports with equal
            // entries dominate each other.
            foreach (PassportEntry needed in b.Entries)
            {
                bool covered = false;
                foreach (PassportEntry have in a.Entries)
                {
                    if (have.Trader != needed.Trader) continue;
                    // Example for one trader: epoch 3 with 10 points covers epoch 3 with 8. Epoch
                    // 4 with 0 points covers both.
                    if (have.Epoch > needed.Epoch || (have.Epoch == needed.Epoch && have.Points >= needed.Points)) { covered = true; break; }
                }
                if (!covered) return false;
            }
            return true;
        }

        // Stores a new passport of the character if it parses and names this character;
        // tells whether it is still there after pruning.
        internal static bool Store(IDictionary<string, string> data, long playerId, string blob)
        {
            PassportData incoming;
            if (!PassportCodec.TryParse(blob, out incoming) || incoming.PlayerId != playerId) return false;
            // The key is tag plus issue second. A second passport of the same tag issued in the
            // same second replaces the first.
            string key = KeyPrefix + incoming.Tag + "|" + incoming.Issued.ToString(CultureInfo.InvariantCulture);
            data[key] = blob;
            Prune(data);
            // False means the new passport was pruned at once, e.g. because a kept one dominates
            // it.
            return data.ContainsKey(key);
        }

        // The store may not grow without end: at most three passports of a tag, at most two dozen
        // in all - the dominated and the oldest go first.
        internal static void Prune(IDictionary<string, string> data)
        {
            List<(string Key, PassportData Data)> valid = new List<(string, PassportData)>();
            foreach (KeyValuePair<string, string> pair in data.Where(p => p.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)).ToList())
            {
                PassportData one;
                if (PassportCodec.TryParse(pair.Value, out one)) valid.Add((pair.Key, one));
            }
            HashSet<string> drop = new HashSet<string>();
            foreach (IGrouping<string, (string Key, PassportData Data)> world in valid.GroupBy(p => p.Data.Tag))
            {
                List<(string Key, PassportData Data)> kept = new List<(string, PassportData)>();
                // Newest first, ties by key. When two passports dominate each other, the newer one
                // stays.
                foreach ((string Key, PassportData Data) candidate in world.OrderByDescending(p => p.Data.Issued).ThenBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (kept.Any(k => Dominates(k.Data, candidate.Data))) { drop.Add(candidate.Key); continue; }
                    // An older candidate that covers a newer kept passport replaces it.
                    foreach ((string Key, PassportData Data) k in kept.Where(k => Dominates(candidate.Data, k.Data)).ToList()) { kept.Remove(k); drop.Add(k.Key); }
                    kept.Add(candidate);
                }
                // After dominance, only the three newest of a tag remain.
                foreach ((string Key, PassportData Data) loser in kept.OrderByDescending(p => p.Data.Issued).Skip(MaxPerWorld)) drop.Add(loser.Key);
            }
            // The total cap counts only what is not already dropped: the 24 newest across all tags
            // stay.
            foreach ((string Key, PassportData Data) extra in valid.Where(p => !drop.Contains(p.Key)).OrderByDescending(p => p.Data.Issued).ToList().Skip(MaxTotal)) drop.Add(extra.Key);
            foreach (string key in drop) data.Remove(key);
        }
    }
}
