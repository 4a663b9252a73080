using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Logging with a prefix and a limiter.
    /// </summary>
    internal static class SeaLog
    {
        internal static void Info(string text)
        {
            Host.Log.LogInfo("IT sea: " + text);
        }

        internal static void Warn(string text)
        {
            Host.Log.LogWarning("IT sea: " + text);
        }

        internal static void Error(string text)
        {
            Host.Log.LogError("IT sea: " + text);
        }

        private static readonly Dictionary<string, float> last = new Dictionary<string, float>();

        /// <summary>
        /// At most one line per ten seconds for this key.
        /// </summary>
        internal static void Limited(string key, string text)
        {
            // The first call for a key always logs; later ones within ten real seconds are
            // dropped, whatever their text.
            if (!last.TryGetValue(key, out float time) || Time.realtimeSinceStartup - time >= 10f)
                last[key] = Time.realtimeSinceStartup;
            else
                return;
            Warn(text);
        }
    }
}
