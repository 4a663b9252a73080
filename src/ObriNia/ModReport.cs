using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ObriNia
{
    // Writes a bug report file: the game, the plugins, the changed settings, patch collisions, errors and the last warnings.
    internal static class ModReport
    {
        // Sections that other code adds to the report.
        internal static readonly List<Action<StringBuilder>> Top = new List<Action<StringBuilder>>();
        /// <summary>
        /// Extra sections are written after the errors and before the last warnings; Top sections
        /// come right after the head.
        /// </summary>
        internal static readonly List<Action<StringBuilder>> Extra = new List<Action<StringBuilder>>();

        // The last warnings and errors, kept by a BepInEx log listener that adds nothing to the game.
        private static readonly Queue<string> recent = new Queue<string>();
        /// <summary>
        /// At most this many lines are kept: the oldest line is dropped when a new one would go
        /// over.
        /// </summary>
        private const int Keep = 200;
        private static Listener listener;

        // The errors of this session with how often each one came up, so a report of a long game fits one file.
        private static readonly List<string> errors = new List<string>();
        /// <summary>
        /// Ordinal, so two errors that differ only in case or culture are counted apart.
        /// </summary>
        private static readonly Dictionary<string, int> errorCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Only the first 50 different errors are listed; a later repeat of one of them is still
        /// counted, but a new 51st text is dropped.
        /// </summary>
        private const int ErrorsKept = 50;
        /// <summary>
        /// Errors are cut to this length before they are compared, so two long traces that share
        /// their first 8000 characters count as one.
        /// </summary>
        private const int ErrorLength = 8000;

        // A BepInEx log listener that only keeps the warnings and errors of the session for the report.
        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                // Level is a flags value, so a mask test is used rather than equality; info and
                // debug lines return here.
                if (e == null || (e.Level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) == LogLevel.None) return;
                string text = Convert.ToString(e.Data) ?? "";
                // The error is kept whole before the 800 character cut below, so its stack trace
                // is there for the errors section.
                if ((e.Level & (LogLevel.Error | LogLevel.Fatal)) != LogLevel.None) KeepError(text);

                if (text.Length > 800) text = text.Substring(0, 800) + " ...";
                // Local time for the log lines, while the report head writes UTC.
                string line = DateTime.Now.ToString("HH:mm:ss") + " [" + e.Level + ": " + (e.Source != null ? e.Source.SourceName : "?") + "] "
                    + text.Replace("\r", "").Replace("\n", " | ");
                // Log events can come from other threads than the report, so the queue is only
                // touched under its lock.
                lock (recent)
                {
                    recent.Enqueue(line);
                    while (recent.Count > Keep) recent.Dequeue();
                }
            }

            // The listener stays for the whole session, so Dispose has nothing to give back.
            public void Dispose() { }
        }

        // Starts keeping the log once, so the last warnings of a session are there when the report is written.
        internal static void StartLog()
        {
            // A second call would add a second listener and write every line twice.
            if (listener != null) return;
            listener = new Listener();
            BepInEx.Logging.Logger.Listeners.Add(listener);
        }

        internal static bool IsGardemex(string guid)
        {
            // Which mods count as ours: any GUID that starts with "welbevik." in any case, and one
            // exact GUID.
            return guid != null && (guid.StartsWith("welbevik.", StringComparison.OrdinalIgnoreCase) || guid == "pl.rootsandremedies.foods");
        }

        internal static string GameType()
        {
            ZNet net = ZNet.instance;
            if (net == null) return "main menu (no world)";
            if (!net.IsServer()) return "client on a server";
            if (net.IsDedicated()) return "dedicated server";

            // IsServer covers both a host and a single player world: on a host other players can join the world made on this machine.
            bool open = true;
            try
            {
                // A private static field read by reflection; if it is missing or unreadable, open
                // stays true and the game is reported as a host.
                FieldInfo field = typeof(ZNet).GetField("m_openServer", BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null) open = (bool)field.GetValue(null);
            }
            catch { }
            if (!open) return "single player";
            return "host (others can join)";
        }

        internal static void Head(StringBuilder sb, string title)
        {
            sb.AppendLine("=== " + title + " ===");
            sb.AppendLine("Written: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
            try { sb.AppendLine("Valheim: " + Version.GetVersionString()); } catch { sb.AppendLine("Valheim: ?"); }
            sb.AppendLine("Game: " + GameType());

            // GetWorldName can throw while a world is loading, and that must not stop the head.
            try { if (ZNet.instance != null && ZNet.instance.GetWorldName() != null) sb.AppendLine("World: " + ZNet.instance.GetWorldName()); }
            catch { }

            Player player = Player.m_localPlayer;
            if (player != null) sb.AppendLine("Character: " + player.GetPlayerName() + " (player id " + player.GetPlayerID() + ")");
            sb.AppendLine();
        }

        // The list is sorted by GUID, so two reports written after the same load list the plugins in the same order.
        internal static void Plugins(StringBuilder sb)
        {
            List<PluginInfo> all = Chainloader.PluginInfos.Values
                .Where(p => p != null && p.Metadata != null).OrderBy(p => p.Metadata.GUID, StringComparer.OrdinalIgnoreCase).ToList();

            sb.AppendLine("--- Gardemex mods ---");
            foreach (PluginInfo p in all.Where(p => IsGardemex(p.Metadata.GUID)))
                sb.AppendLine(p.Metadata.Name + " " + p.Metadata.Version + "  (" + p.Metadata.GUID + ")");
            sb.AppendLine();

            sb.AppendLine("--- Known mods (how ours work with them, see Compat) ---");
            List<string> known = Compat.Lines();
            if (known.Count == 0) sb.AppendLine("(none installed)");
            foreach (string line in known) sb.AppendLine(line);
            sb.AppendLine();

            sb.AppendLine("--- All plugins (" + all.Count + ") ---");
            foreach (PluginInfo p in all) sb.AppendLine(p.Metadata.GUID + "  " + p.Metadata.Version + "  " + p.Metadata.Name);
            sb.AppendLine();
        }

        // The real values, because the settings decide what every number in the log means.
        internal static void ChangedSettings(StringBuilder sb, ConfigFile config, string title)
        {
            sb.AppendLine("--- " + title + ": settings changed from the default ---");
            int n = 0;
            // Sorted by section, then key, so two reports of the same settings read alike.
            if (config != null) foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> item in config.OrderBy(p => p.Key.Section).ThenBy(p => p.Key.Key))
            {
                ConfigEntryBase entry = item.Value;
                // Equals on the boxed values, so a value set back to its default is left out.
                if (entry == null || Equals(entry.BoxedValue, entry.DefaultValue)) continue;
                string full = item.Key.Section + "." + item.Key.Key;
                string low = item.Key.Key.ToLowerInvariant();
                // Only string settings whose key looks like a key, token, password, secret or
                // webhook are hidden; a number under such a name is written.
                bool hidden = entry.SettingType == typeof(string)
                    && (low.Contains("key") || low.Contains("token") || low.Contains("password") || low.Contains("secret") || low.Contains("webhook"));
                sb.AppendLine(full + " = " + (hidden ? "(hidden)" : entry.GetSerializedValue()) + "   (default "
                    + (hidden ? "(hidden)" : entry.DefaultValue != null ? Convert.ToString(entry.DefaultValue) : "none") + ")");
                n++;
            }
            if (n == 0) sb.AppendLine("(none)");
            sb.AppendLine();
        }

        internal static void RecentLog(StringBuilder sb)
        {
            string[] lines;
            // A copy is taken under the lock, so the listener can go on while the lines are
            // written.
            lock (recent) lines = recent.ToArray();
            sb.AppendLine("--- Last " + lines.Length + " warnings and errors of the log (all mods) ---");
            if (listener == null) sb.AppendLine("(not kept: the log was not watched)");
            foreach (string line in lines) sb.AppendLine(line);
            sb.AppendLine();
        }

        // Starts keeping the log and registers the "hypno report" console command.
        internal static void RegisterCommand()
        {
            StartLog();

            new Terminal.ConsoleCommand("hypno", "hypno report - writes BepInEx/" + CommonFile + " (game, mods, settings, last warnings) to send with a bug report",
                args =>
                {
                    // args[0] is the command itself, so "report" is the second word.
                    if (args.Length < 2 || !string.Equals(args[1], "report", StringComparison.OrdinalIgnoreCase))
                    {
                        if (args.Context != null) args.Context.AddString("Usage: hypno report");
                        return;
                    }
                    try
                    {
                        string path = WriteCommon();
                        if (args.Context != null) args.Context.AddString("Report written: " + path + " - send this file with your bug report (it holds no account name or secrets).");
                    }
                    catch (Exception e)
                    {
                        if (args.Context != null) args.Context.AddString("The report could not be written: " + e.Message);
                    }
                });
        }

        // The name of the report file in the BepInEx folder.
        internal const string CommonFile = "Gardemex-report.txt";

        // The whole report: the head, the Top sections, the plugins, the changed settings of our mods, the collisions, the errors,
        // the Extra sections and the last warnings.
        internal static string WriteCommon()
        {
            StringBuilder sb = new StringBuilder();
            Head(sb, "Gardemex mods report");
            Sections(sb, Top);
            Plugins(sb);

            // Only our plugins with a live instance have a Config; the others are skipped.
            foreach (PluginInfo pi in Chainloader.PluginInfos.Values.Where(p => p != null && p.Metadata != null && p.Instance != null && IsGardemex(p.Metadata.GUID))
                .OrderBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase))
                ChangedSettings(sb, pi.Instance.Config, pi.Metadata.Name + " " + pi.Metadata.Version);

            // Collisions and errors go through Sections too, so a reflection failure in one of
            // them does not stop the report.
            Sections(sb, new List<Action<StringBuilder>> { Collisions, ErrorsByClass });
            Sections(sb, Extra);
            RecentLog(sb);

            return Write(CommonFile, sb.ToString());
        }

        // One section that throws does not drop the ones after it; its error is written in its place.
        private static void Sections(StringBuilder sb, List<Action<StringBuilder>> sections)
        {
            // A copy, so a section that adds to the list while it runs does not break the loop.
            foreach (Action<StringBuilder> add in sections.ToArray())
            {
                try { add(sb); }
                catch (Exception e) { sb.AppendLine("(a report section failed: " + e.Message + ")"); }
            }
        }

        // ---- the methods that involve other mods: the patches of the game, the collisions, the errors by class ----

        // The plugin of every assembly that holds a loaded BepInEx plugin.
        private static Dictionary<Assembly, BepInPlugin> ByAssembly()
        {
            Dictionary<Assembly, BepInPlugin> map = new Dictionary<Assembly, BepInPlugin>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info != null && info.Metadata != null && !ReferenceEquals(info.Instance, null)) map[info.Instance.GetType().Assembly] = info.Metadata;
            return map;
        }

        private static string ModName(Assembly assembly, Dictionary<Assembly, BepInPlugin> map)
        {
            BepInPlugin p;
            return map.TryGetValue(assembly, out p) ? p.Name + " " + p.Version + " (" + p.GUID + ")" : assembly.GetName().Name + " (not a plugin)";
        }

        // Class.Method of a member: the declaring type is the one that nails the mod and the method is what the mod did to the game.
        private static string Method(MethodBase m)
        {
            return (m.DeclaringType != null ? m.DeclaringType.FullName : "?") + "." + m.Name;
        }

        // ---- collisions: for each method of the game the other mods patch, what the other mod patched, with its method ----

        private static bool Ours(Patch p, Dictionary<Assembly, BepInPlugin> map)
        {
            BepInPlugin m;
            // A patch counts as ours by the assembly of its method, not by its Harmony owner ID.
            return map.TryGetValue(p.PatchMethod.DeclaringType.Assembly, out m) && IsGardemex(m.GUID);
        }

        private static List<Patch> AllPatches(Patches info)
        {
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                .Where(p => p.PatchMethod != null && p.PatchMethod.DeclaringType != null).ToList();
        }

        // For each given method: the class and the method of every other mod's patch on it.
        internal static void Patchers(StringBuilder sb, params MethodBase[] methods)
        {
            Dictionary<Assembly, BepInPlugin> map = ByAssembly();
            foreach (MethodBase target in methods.Where(delegate (MethodBase m) { return m != null; }))
            {
                Patches info = Harmony.GetPatchInfo(target);
                // Our own patches are left out; an unpatched method gives an empty list rather
                // than a skipped line.
                List<Patch> patches = info == null ? new List<Patch>() : AllPatches(info).Where(p => !Ours(p, map)).ToList();
                sb.AppendLine(Method(target) + (patches.Count == 0 ? ": no other mod patches it" : ":"));
                foreach (Patch p in patches)
                    sb.AppendLine("    " + ModName(p.PatchMethod.DeclaringType.Assembly, map) + "  " + Method(p.PatchMethod));
            }
        }

        // Every collision, per method of the game: mod, class and method of their patch and of ours. A collision is a prefix of
        // another mod that returns a skip value on a method we have a prefix on, or a transpiler of another mod on a method we
        // have a transpiler on. Jotunn's patches (com.jotunn...) are left out.
        private static void Collisions(StringBuilder sb)
        {
            sb.AppendLine("--- Collisions with other mods (the method of the game <- their mod, class and method) ---");
            Dictionary<Assembly, BepInPlugin> map = ByAssembly();
            // Jotunn's patches are matched by their Harmony owner ID, not by assembly.
            Func<Patch, bool> theirs = q => HasMethod(q) && !Ours(q, map)
                && !(q.owner ?? "").StartsWith("com.jotunn", StringComparison.OrdinalIgnoreCase);
            int n = 0;
            // ToList, so the patched methods are read once before GetPatchInfo is called for each.
            foreach (MethodBase target in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(target);
                if (info == null) continue;
                List<Patch> ours = info.Prefixes.Where(q => HasMethod(q) && Ours(q, map)).ToList();
                List<Patch> code = info.Transpilers.Where(q => HasMethod(q) && Ours(q, map)).ToList();
                List<(Patch patch, string how, Patch ours)> lines = new List<(Patch, string, Patch)>();
                // Only a prefix that returns bool can skip the original and the prefixes after it,
                // so void prefixes are not counted.
                if (ours.Count > 0) foreach (Patch p in info.Prefixes.Where(q => theirs(q) && q.PatchMethod.ReturnType == typeof(bool)))
                    lines.Add((p, "its prefix can skip ours", ours[0]));
                if (code.Count > 0) foreach (Patch p in info.Transpilers.Where(theirs))
                    lines.Add((p, "both rewrite the code", code[0]));
                foreach ((Patch patch, string how, Patch owner) in lines)
                {
                    n++;
                    sb.AppendLine(Method(target) + "  <-  " + ModName(patch.PatchMethod.DeclaringType.Assembly, map) + "  " + Method(patch.PatchMethod)
                        + "  [" + how + "]  ours: " + ModName(owner.PatchMethod.DeclaringType.Assembly, map) + "  " + Method(owner.PatchMethod));
                }
            }
            if (n == 0) sb.AppendLine("(none seen)");
            sb.AppendLine();
        }

        internal static bool HasMethod(Patch p)
        {
            return p.PatchMethod != null && p.PatchMethod.DeclaringType != null;
        }

        // ---- the errors with the classes of other mods they go through ----

        private static void KeepError(string text)
        {
            if (text.Length > ErrorLength) text = text.Substring(0, ErrorLength);
            lock (errors)
            {
                int n;
                // A repeat only raises the count, even when the list is full.
                if (errorCounts.TryGetValue(text, out n)) { errorCounts[text] = n + 1; return; }
                if (errors.Count >= ErrorsKept) return;
                errors.Add(text);
                errorCounts[text] = 1;
            }
        }

        // The errors of the session (with how often each one came up), the classes of mods their traces go through and the
        // patches on the game methods named in the traces.
        private static void ErrorsByClass(StringBuilder sb)
        {
            sb.AppendLine("--- Errors by mod, class and method ---");
            List<KeyValuePair<string, int>> list;
            // Copied under the lock, so errors logged while the report is written do not change
            // the list being read.
            lock (errors) list = errors.Select(delegate (string t) { return new KeyValuePair<string, int>(t, errorCounts[t]); }).ToList();
            if (list.Count == 0) { sb.AppendLine("(no errors)"); sb.AppendLine(); return; }

            Dictionary<Assembly, BepInPlugin> map = ByAssembly();
            Dictionary<string, Assembly> types = new Dictionary<string, Assembly>(StringComparer.Ordinal);
            foreach (Assembly assembly in map.Keys.ToList())
            {
                Type[] list1;
                // A plugin assembly with a type that cannot load still gives its loadable types;
                // any other failure skips the assembly.
                try { list1 = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { list1 = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                // Nested types are keyed with dots, as the trace frames are rewritten below, so
                // "A+B" and "A/B" both match "A.B".
                foreach (Type t in list1) if (t.FullName != null) types[t.FullName.Replace('+', '.')] = assembly;
            }

            Dictionary<string, List<MethodBase>> patched = new Dictionary<string, List<MethodBase>>(StringComparer.Ordinal);
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                if (m.DeclaringType == null) continue;
                // Keyed by the short type name and method, as a trace frame of a patched method
                // gives no namespace to match on.
                string key = m.DeclaringType.Name + "." + m.Name;
                List<MethodBase> list2;
                if (!patched.TryGetValue(key, out list2)) patched[key] = list2 = new List<MethodBase>();
                list2.Add(m);
            }

            foreach (KeyValuePair<string, int> group in list)
            {
                string[] lines = group.Key.Replace("\r", "").Split('\n');
                // The first line is the message; the count is written only when the error came
                // more than once.
                sb.AppendLine((group.Value > 1 ? "[" + group.Value + " times] " : "") + lines[0]);
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                List<string> lines2 = new List<string>();
                List<string> lines3 = new List<string>();
                foreach (string frame in lines)
                {
                    // A frame of a patched game method lists the patches on it; any other frame is looked up among the classes of the mods.
                    Match game = Dmd.Match(frame); if (!game.Success) game = Patched.Match(frame);
                    if (game.Success)
                    {
                        string d = game.Groups[1].Value.Replace('+', '.').Replace('/', '.');
                        // Only the last part of the type name is kept, to match the keys of
                        // patched.
                        string key = d.Substring(d.LastIndexOf('.') + 1) + "." + game.Groups[2].Value;
                        List<MethodBase> ms;
                        // Each patched game method is listed once per error, even when the trace
                        // goes through it several times.
                        if (seen.Add("game " + key) && patched.TryGetValue(key, out ms))
                            foreach (MethodBase m in ms)
                            {
                                Patches info = Harmony.GetPatchInfo(m);
                                if (info == null) continue;
                                lines3.Add("  in " + Method(m) + " - patched by:");
                                foreach (Patch p in AllPatches(info)) lines3.Add("      " + ModName(p.PatchMethod.DeclaringType.Assembly, map) + "  " + Method(p.PatchMethod));
                            }
                        continue;
                    }
                    Match m2 = Frame.Match(frame);
                    if (!m2.Success) continue;
                    string name = m2.Groups[1].Value.Replace('+', '.').Replace('/', '.');
                    Assembly found;
                    if (!types.TryGetValue(name, out found)) continue;
                    string line = "  mod: " + ModName(found, map) + "  class " + name + "  method " + m2.Groups[2].Value;
                    // At most 8 mod frames per error, each line once.
                    if (seen.Add(line) && lines2.Count < 8) lines2.Add(line);
                }
                foreach (string t in lines2) sb.AppendLine(t);
                // The patch lines are cut to 30 so a method with many patches does not fill the
                // report.
                foreach (string t in lines3.Take(30)) sb.AppendLine(t);
                if (lines2.Count == 0 && lines3.Count == 0) sb.AppendLine("  (no class of a mod in the trace)");
            }
            sb.AppendLine();
        }

        // ---- writing ----

        // The file in the BepInEx folder.
        internal static string Write(string fileName, string text)
        {
            string path = Path.Combine(Paths.BepInExRootPath, fileName);
            // UTF-8 without a byte order mark; an existing report is overwritten.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        // A frame of a patched method (a DMD wrapper or a _Patch copy) and an ordinary frame of a stack trace.
        private static readonly Regex Dmd = new Regex(@"DMD<(?:[^<>]*<)?([^<>:]+)::([^<>]+?)>");
        private static readonly Regex Patched = new Regex(@"([\w\.\+/]+)::?([\w]+)_Patch\d+");
        private static readonly Regex Frame = new Regex(@"^\s*(?:at\s+)?(?:\(wrapper [^)]*\)\s*)?([\w\.\+/`<>\[\]|]+?)[\.:](\.?c?ctor|[\w<>|`]+)\s*(?:\[[^\]]*\]\s*)?\(");
    }
}
