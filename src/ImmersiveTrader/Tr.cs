using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace ImmersiveTrader
{
    /// <summary>
    /// Turns the mod's English text into the game's current language, through tables that can be
    /// completed, rather than through text compiled into the code.
    /// </summary>
    /// <remarks>
    /// A line wrapped in <c>T()</c> is translated where it is written; a message that reaches the
    /// screen in English is caught where the game receives it and translated there. The game's own
    /// words are translated by Valheim itself, from its own files, and are not repeated.
    /// </remarks>
    internal static class Tr
    {
        private static Dictionary<string, string> table;
        private static string loadedFor;

        /// <summary>The game's language as it is named, "English" when it cannot be read.</summary>
        internal static string Language
        {
            // Any failure while reading the language falls back to English, which turns
            // translation off.
            get { try { return Localization.instance?.GetSelectedLanguage() ?? "English"; } catch { return "English"; } }
        }

        /// <summary>What has been found, for the line a player sends when something is wrong.</summary>
        internal static string Info(out int lines)
        {
            Dictionary<string, string> t = Table();
            lines = t?.Count ?? 0;
            return Language;
        }

        /// <summary>The game's current language for this line; the line itself when there is no translation for it.</summary>
        internal static string T(string english)
        {
            if (string.IsNullOrEmpty(english)) return english;
            Dictionary<string, string> t = Table();
            // An empty translation counts as missing, so a table with unfilled entries shows
            // English and not a blank.
            return t != null && t.TryGetValue(english, out string v) && !string.IsNullOrEmpty(v) ? v : english;
        }

        /// <summary>The line unchanged, for the line that is allowed to stay in English.</summary>
        internal static string N(string english) => english;

        /// <summary>A line with its holes, in the game's language; the English, with the holes in place, when the translated holes do not fit it.</summary>
        internal static string F(string english, params object[] args)
        {
            try { return string.Format(T(english), args); }
            catch (FormatException) { try { return string.Format(english, args); } catch (FormatException) { return english; } }
        }

        /// <summary>
        /// A message the mod wrote in English arriving in the game's language.
        /// A message beginning with a label is changed after the label.
        /// </summary>
        internal static string Received(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            Dictionary<string, string> t = Table();
            if (t == null) return text;
            if (t.TryGetValue(text, out string v) && !string.IsNullOrEmpty(v)) return v;
            foreach (Pattern p in Patterns())
            {
                Match m = p.Regex.Match(text);
                if (!m.Success) continue;
                // Each hole is translated as an entry in its own right.
                var args = new object[p.Holes];
                // Each captured hole goes through T, so a hole that is itself a table entry is
                // translated as well.
                for (int i = 0; i < p.Holes; i++) args[i] = T(m.Groups["h" + i].Value);
                try { return string.Format(p.Translated, args); }
                catch (FormatException) { return text; }
            }
            int colon = text.IndexOf(": ", StringComparison.Ordinal);
            // A label ends at the first ": " within its first 40 characters; only the text after
            // it is translated and the label stays as it was.
            if (colon > 0 && colon < 40)
            {
                string rest = text.Substring(colon + 2);
                // The recursion ends because the text gets shorter each time; nested labels such
                // as "A: B: text" are handled one at a time.
                string translated = Received(rest);
                if (translated != rest) return text.Substring(0, colon + 2) + translated;
            }
            return text;
        }

        /// <summary>The messages that hold content, with the content optional.</summary>
        private static List<Pattern> patterns;

        private static string patternsFor;

        private static List<Pattern> Patterns()
        {
            // Patterns are rebuilt whenever the language changes, because they come from that
            // language's table.
            if (patterns != null && patternsFor == loadedFor) return patterns;
            patternsFor = loadedFor;
            patterns = new List<Pattern>();
            if (table == null) return patterns;
            // This matches placeholders with an optional alignment or format, such as {0}, {1,5}
            // or {2:N0}.
            var marker = new Regex(@"\{(\d+)(?:[,:][^}]*)?\}");
            foreach (KeyValuePair<string, string> e in table)
            {
                if (string.IsNullOrEmpty(e.Value) || e.Key.IndexOf('{') < 0) continue;
                var rx = new StringBuilder("^");
                int at = 0, holes = 0;
                var seen = new HashSet<int>();
                bool numbered = true;
                foreach (Match m in marker.Matches(e.Key))
                {
                    int n = int.Parse(m.Groups[1].Value);
                    // Literal text is unescaped from {{ and }} and then regex-escaped, so "{{x}}"
                    // in a key matches "{x}" in a message.
                    rx.Append(Regex.Escape(e.Key.Substring(at, m.Index - at).Replace("{{", "{").Replace("}}", "}")));
                    // The first occurrence of a number captures lazily, and any repeat must match
                    // the same text through a backreference.
                    if (seen.Add(n)) rx.Append("(?<h" + n + ">.+?)");
                    else rx.Append("\\k<h" + n + ">");
                    holes = Math.Max(holes, n + 1);
                    at = m.Index + m.Length;
                }
                rx.Append(Regex.Escape(e.Key.Substring(at).Replace("{{", "{").Replace("}}", "}"))).Append('$');
                for (int i = 0; i < holes; i++) if (!seen.Contains(i)) numbered = false;
                // A key whose numbers leave a gap, such as {0} and {2} with no {1}, is skipped
                // because the format's arguments would not line up.
                if (!numbered || holes == 0) continue;
                patterns.Add(new Pattern
                {
                    Regex = new Regex(rx.ToString(), RegexOptions.Singleline),
                    Translated = e.Value, Holes = holes
                });
            }
            // Longest first, so the message that says the most is the one looked for.
            patterns.Sort((x, y) => y.Regex.ToString().Length.CompareTo(x.Regex.ToString().Length));
            return patterns;
        }

        private sealed class Pattern
        {
            internal Regex Regex;
            internal int Holes;
            internal string Translated = "";
        }

        /// <summary>The table for the current language, read on the first use after it is chosen and kept until it is changed.</summary>
        private static Dictionary<string, string> Table()
        {
            string lang = Language;
            // The table is cached per language name; English caches null so nothing is looked up.
            if (lang == loadedFor) return table;
            loadedFor = lang;
            table = null;
            if (lang == "English") return null;

            var found = new Dictionary<string, string>(StringComparer.Ordinal);
            int built = 0, external = 0;
            // The table packed into the assembly, so a translation is there the moment the language is chosen.
            try
            {
                using (Stream s = Packed.Open(Assembly.GetExecutingAssembly(),
                                              "ImmersiveTrader.Translations." + lang + ".json"))
                    if (s != null)
                    {
                        using (var r = new StreamReader(s, Encoding.UTF8))
                            built = Merge(found, r.ReadToEnd());
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Translations: the built-in " + lang + " table could not be read: " + e.Message); }

            // Files on disk add to it: language in the path or language in the file name.
            var read = new List<string>();
            try
            {
                string dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string file = "ImmersiveTrader." + lang + ".json";
                string[] places = {
                    Path.Combine(dll, "Translations", lang, "ImmersiveTrader.json"),
                    Path.Combine(dll, "Translations", file),
                    Path.Combine(BepInEx.Paths.PluginPath, "Translations", file),
                    Path.Combine(BepInEx.Paths.ConfigPath, "ImmersiveTrader", "Translations", lang, "ImmersiveTrader.json")
                };
                foreach (string p in places)
                {
                    // Paths are compared in full form, so two entries that point to the same file
                    // are read only once.
                    if (!File.Exists(p) || read.Contains(Path.GetFullPath(p))) continue;
                    read.Add(Path.GetFullPath(p));
                    // Files on disk are merged after the built-in table, so their entries override
                    // it, and later places override earlier ones.
                    external += Merge(found, File.ReadAllText(p, Encoding.UTF8));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Translations: the " + lang + " file could not be read: " + e.Message); }

            Plugin.Log.LogDebug($"Translations: {lang}, {built} built-in line(s)" +
                (external > 0 ? $", {external} line(s) from: {string.Join("; ", read.ToArray())}" : "") + ".");
            // A language with no lines at all is stored as null, which Received and T treat as "no
            // translation".
            table = found.Count > 0 ? found : null;
            return table;
        }

        /// <summary>
        /// Reads a flat JSON object of string pairs into the table; returns how many lines were read.
        /// </summary>
        private static int Merge(Dictionary<string, string> into, string json)
        {
            int i = 0, added = 0;
            Skip(json, ref i);
            if (i >= json.Length || json[i] != '{') throw new FormatException("not a JSON object");
            i++;
            string key;
            while (true)
            {
                Skip(json, ref i);
                // An empty object "{}" returns 0 here; a trailing comma before '}' is also
                // accepted.
                if (i < json.Length && json[i] == '}') return added;
                key = ReadString(json, ref i);
                Skip(json, ref i);
                if (i >= json.Length || json[i] != ':') throw new FormatException("':' expected after \"" + key + "\"");
                i++;
                Skip(json, ref i);
                string value = ReadString(json, ref i);
                // A key that appears twice keeps its last value, but both are counted in added.
                into[key] = value;
                added++;
                Skip(json, ref i);
                if (i >= json.Length || json[i] != ',')
                {
                    break;
                }
                i++;
            }
            Skip(json, ref i);
            if (i >= json.Length || json[i] != '}') throw new FormatException("',' or '}' expected after \"" + key + "\"");
            return added;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("a string expected at " + i);
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') { return sb.ToString(); }
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character is kept literally, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("an unfinished string");
        }

        /// <summary>The mod's messages, translated as they go to the screen, whoever wrote them.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static class MessagePatch
        {
            private static void Prefix(Player __instance, ref string msg)
            {
                // Only messages to the local player are changed, and any error leaves the message
                // in English.
                if (__instance != Player.m_localPlayer || string.IsNullOrEmpty(msg)) return;
                try { msg = Received(msg); }
                catch (Exception e) { Plugin.Log.LogWarning("Translations: a message could not be translated: " + e.Message); }
            }
        }
    }
}
