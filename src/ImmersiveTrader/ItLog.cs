/*
 * Sorts Info-level messages by their content: text with a trouble word is raised to Warning, text
 * starting with a listed prefix stays Info, and anything else drops to Debug. The other levels go
 * straight to the wrapped ManualLogSource. The implicit conversion lets an ItLog be passed
 * wherever a ManualLogSource is expected.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace ImmersiveTrader
{
    /// <summary>
    /// Readable console log. Player-facing decisions stay Info; calculations and
    /// obvious self-checks become Debug. Errors and warnings are forwarded unchanged.
    /// </summary>
    internal sealed class ItLog
    {
        /// <summary>
        /// A prefix counts only at the very start of the text and is matched case-sensitively, so
        /// "Trader arrived" stays Info while "The Trader arrived" goes to Debug.
        /// </summary>
        private static readonly string[] Shown =
        {
            "Trader ", "Legendary Mieteg", "Mieteg payment", "Hildir boss killed",
            "Trust gift", "Contract ", "A shipment", "Cargo payout", "Passports:",
            "Personal boss", "Multiplayer handshake", "MP-TX", "Admin cleared",
            "Administrator ", "Forced ", "Materialized forced",
            "Location anchor", "Camp and board layout",
            "Dummy ", "Removed ", "ImmersiveTrader ", "Sea contract ", "IT sea: contract",
            "Dungeon cooldowns reset"
        };
        /// <summary>
        /// This test runs before the prefix list, so "Contract failed" becomes a warning even
        /// though "Contract " is listed; it matches substrings in any case, so "Errors" also
        /// counts.
        /// </summary>
        private static readonly Regex Trouble = new(
            "fail|could not|not found|missing|error|exception|stuck|never found|no place|no floor",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private readonly ManualLogSource source;
        internal ItLog(ManualLogSource source) { this.source = source; }

        /// <summary>Always visible at Info level.</summary>
        internal void Check(string text) => source.LogInfo(text);
        public void LogInfo(object data)
        {
            // A null message becomes an empty string, which matches no prefix and so goes to
            // Debug.
            string text = (data as string) ?? data?.ToString() ?? "";
            if (Trouble.IsMatch(text)) { source.LogWarning(data); return; }
            if (Shown.Any(prefix => text.StartsWith(prefix, System.StringComparison.Ordinal)))
            {
                source.LogInfo(data);
            }
            else
            {
                source.LogDebug(data);
            }
        }
        public void LogDebug(object data) => source.LogDebug(data);
        public void LogMessage(object data) => source.LogMessage(data);
        public void LogWarning(object data) => source.LogWarning(data);
        public void LogError(object data) => source.LogError(data);
        public void LogFatal(object data) => source.LogFatal(data);
        public void Log(LogLevel level, object data) => source.Log(level, data);
        public static implicit operator ManualLogSource(ItLog log) => log.source;
    }
}
