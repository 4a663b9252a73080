/*
 * Holds secrets as 64-character lowercase hex ids, each with the earliest creation tick seen, plus
 * a RecoveryUntil tick, and reads and writes them as tab-separated lines. Parse drops malformed
 * lines. AddSecret and Merge keep the smallest creation time per id and the largest RecoveryUntil,
 * so merging books in any order gives the same result. ToLines writes secrets oldest first and
 * omits the r line unless RecoveryUntil is positive. SecretPolicy.MakeSecret creates a secret only
 * in an empty book and may open the recovery window at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace ImmersiveTrader
{
    /// <summary>
    /// A set of random secrets with their creation times and a recovery window.
    /// Format: one record per line, s TAB hex-id TAB created-ticks, r TAB until-ticks.
    /// Unknown record kinds are skipped.
    /// </summary>
    internal sealed class SecretBook
    {
        internal readonly Dictionary<string, long> Secrets = new Dictionary<string, long>(StringComparer.Ordinal);
        internal long RecoveryUntil;
        internal bool Any => Secrets.Count > 0;

        internal static SecretBook Parse(IEnumerable<string> lines)
        {
            SecretBook b = new SecretBook();
            foreach (string line in lines)
            {
                // Blank lines, lines with extra tab fields and lines with unknown kinds all fail
                // the checks below and are skipped.
                if (string.IsNullOrEmpty(line)) continue;
                string[] f = line.Split('\t');
                if (f.Length == 3 && f[0] == "s" && IsHex(f[1])
                    && long.TryParse(f[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long when))
                {
                    b.AddSecret(f[1], when);
                }
                else if (f.Length == 2 && f[0] == "r"
                    && long.TryParse(f[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long until))
                {
                    // When there are several r lines, the latest one wins; negative values lose to
                    // the starting 0.
                    b.RecoveryUntil = Math.Max(b.RecoveryUntil, until);
                }
            }
            return b;
        }

        private static bool IsHex(string text)
        {
            // Exactly 64 characters, lowercase only, which matches the 32 bytes written by
            // NewSecretHex; an uppercase id is dropped by Parse.
            return text.Length == 64 && text.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        internal void AddSecret(string hex, long created)
        {
            // Example: with 500 stored, an incoming 300 replaces it, while an incoming 700 is
            // ignored.
            if (!Secrets.TryGetValue(hex, out long old) || created < old)
                Secrets[hex] = created;
        }

        internal bool Merge(SecretBook other)
        {
            bool changed = false;
            foreach (KeyValuePair<string, long> kv in other.Secrets)
            {
                int before = Secrets.Count;
                // long.MaxValue marks an absent key. A new key is caught by the count check and a
                // lowered time by the value check; for example, old 500 and incoming 300 leave
                // 300, which differs from 500, so changed is set.
                long old = Secrets.TryGetValue(kv.Key, out long v) ? v : long.MaxValue;
                AddSecret(kv.Key, kv.Value);
                if (Secrets.Count != before || Secrets[kv.Key] != old) changed = true;
            }
            if (other.RecoveryUntil > RecoveryUntil)
            {
                RecoveryUntil = other.RecoveryUntil;
                changed = true;
            }
            return changed;
        }

        /// <summary>The newest secret.</summary>
        internal string Newest() => Secrets.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;

        internal List<string> ToLines()
        {
            // Oldest first, with ties broken by id, so the same book always produces the same line
            // order.
            List<string> lines = Secrets.OrderBy(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => "s\t" + p.Key + "\t" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
            if (RecoveryUntil > 0) lines.Add("r\t" + RecoveryUntil.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return lines;
        }

        internal static string NewSecretHex()
        {
            byte[] b = new byte[32];
            // Cryptographic random bytes, each written below as two lowercase hex digits, giving
            // the 64 characters that IsHex accepts.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            StringBuilder sb = new StringBuilder(64);
            foreach (byte x in b) sb.Append(x.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    internal static class SecretPolicy
    {
        /// <summary>
        /// Adds a new secret unless the book already holds one. For an old world
        /// where nothing was kept, it also opens the recovery window.
        /// Returns false if the book already held a secret.
        /// </summary>
        internal static bool MakeSecret(SecretBook book, long now, bool oldWorld, bool nothingKept, long windowTicks, out bool windowOpened)
        {
            windowOpened = false;
            // When a secret already exists, nothing is changed, including RecoveryUntil.
            if (book.Any) return false;
            book.AddSecret(SecretBook.NewSecretHex(), now);
            if (oldWorld && nothingKept)
            {
                // Example: now 1000 and windowTicks 600 give 1600. This is an assignment, so it
                // replaces any RecoveryUntil loaded earlier, even a larger one.
                book.RecoveryUntil = now + windowTicks;
                windowOpened = true;
            }
            return true;
        }
    }
}
