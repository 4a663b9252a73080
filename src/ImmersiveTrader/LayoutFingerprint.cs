/*
 * Folds each non-blank line not starting with "#" from the camp blueprint and notice board config
 * files into one integer that depends on line order, and skips a file that does not exist.
 */
using System;
using System.IO;

namespace ImmersiveTrader
{
    internal static class LayoutFingerprint
    {
        internal static int Compute()
        {
            var hash = 17;
            string[] files = { CampBlueprintConfig.FilePath, NoticeBoardConfig.FilePath };
            foreach (string file in files)
            {
                if (!File.Exists(file)) continue;
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Spaces are stripped before hashing, so re-spacing a line leaves the result
                    // unchanged; multiplying by 31 first makes swapped lines give a different
                    // value.
                    hash = hash * 31 + line.Replace(" ", string.Empty).GetStableHashCode();
                }
            }

            return hash;
        }
    }
}
