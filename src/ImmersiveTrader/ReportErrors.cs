using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Keeps the error messages written to the log, each with its stack trace, in two of our
    /// own files, because that log keeps only one session: the errors of this session (saved
    /// the moment the game starts, and again after every new error, so the file is there even
    /// after a crash) and of the session before, which is the one to look at when a report is
    /// sent after the game was started again. A line that is written more than once is kept
    /// once, with the count. It is included in the report.
    /// </summary>
    internal static class ReportErrors
    {
        private sealed class Entry
        {
            internal int Count;
            internal string Text = "";
            internal string First = "";
            internal string Last = "";
        }

        /// <summary>
        /// Only the first 50 different lines are kept; later new lines are only counted in
        /// _notKept, while repeats of kept lines still count.
        /// </summary>
        private const int MaxDifferent = 50;
        /// <summary>
        /// Lines longer than 8000 characters are cut and end in " ...", so one huge trace cannot
        /// fill the file.
        /// </summary>
        private const int MaxLength = 8000;
        private static readonly object Gate = new object();
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Ordinal keys: two lines count as the same error only when every character matches after
        /// trimming and the 8000 cut.
        /// </summary>
        private static readonly Dictionary<string, Entry> ByText = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static int _notKept;
        private static bool _watching;
        private static string _started = "";

        private static string Current => Path.Combine(Paths.BepInExRootPath, "ImmersiveTrader-errors.txt");
        private static string Previous => Path.Combine(Paths.BepInExRootPath, "ImmersiveTrader-errors-previous.txt");

        internal static void Start()
        {
            // A second call would copy this session's file over the previous one and add a second
            // listener, counting each error twice.
            if (_watching)
            {
                return;
            }
            _watching = true;
            _started = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                if (File.Exists(Current))
                {
                    // The file left by the last session becomes the previous one before Save
                    // overwrites it; with no such file, an older previous file is deleted so it is
                    // not taken for the last session.
                    File.Copy(Current, Previous, true);
                }
                else if (File.Exists(Previous))
                {
                    File.Delete(Previous);
                }
            }
            catch (Exception)
            {
            }
            Save();
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            // The file of the session that ends normally is current as well: a session that
            // crashes keeps the file of its last new error
            Application.quitting += Save;
        }

        private sealed class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs e)
            {
                if (e == null || (e.Level & (LogLevel.Error | LogLevel.Fatal)) == 0)
                {
                    return;
                }
                // Carriage returns are removed and trailing space trimmed, so the same error from
                // different line endings counts once.
                string text = "[" + e.Level + ": " + (e.Source != null ? e.Source.SourceName : "?") + "] "
                    + (Convert.ToString(e.Data) ?? "").Replace("\r", "").TrimEnd();
                if (text.Length > MaxLength)
                {
                    text = text.Substring(0, MaxLength) + " ...";
                }
                var now = DateTime.Now.ToString("HH:mm:ss");
                var changed = false;
                // Log events can come from more than one thread; Gate guards both the list and the
                // dictionary, which must stay in step.
                lock (Gate)
                {
                    if (ByText.TryGetValue(text, out var seen))
                    {
                        seen.Count++;
                        seen.Last = now;
                    }
                    else if (Entries.Count >= MaxDifferent)
                    {
                        // A dropped line is not added to ByText, so each of its repeats is counted
                        // again here.
                        _notKept++;
                    }
                    else
                    {
                        var entry = new Entry { Text = text, First = now, Last = now, Count = 1 };
                        Entries.Add(entry);
                        ByText[text] = entry;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // Saved after a new error, not after a repeat, so the file is whole the
                    // moment the game is about to crash
                    Save();
                }
            }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Lines are in the order each error was first seen; with 3 repeats one line reads
        /// "12:00:01  (3 times, the last at 12:05:09)  [Error: ...]".
        /// </summary>
        private static string Text()
        {
            var text = new StringBuilder();
            lock (Gate)
            {
                text.AppendLine("Session started " + _started);
                if (Entries.Count == 0)
                {
                    text.AppendLine("(no errors)");
                }
                foreach (var entry in Entries)
                {
                    text.AppendLine(entry.First + (entry.Count > 1
                            ? "  (" + entry.Count + " times, the last at " + entry.Last + ")"
                            : "") + "  " + entry.Text);
                }
                if (_notKept > 0)
                {
                    text.AppendLine("(" + _notKept + " more errors were not kept: only " + MaxDifferent + " different ones are)");
                }
            }
            return text.ToString();
        }

        private static void Save()
        {
            try
            {
                // UTF-8 without a byte order mark; a failed write is ignored so logging an error
                // never throws from the listener.
                File.WriteAllText(Current, Text(), new UTF8Encoding(false));
            }
            catch (Exception)
            {
            }
        }

        internal static void Report(StringBuilder sb)
        {
            // Saved first so the file matches the text put into the report.
            Save();
            sb.AppendLine("--- Errors of this session, with stack traces (all mods) ---");
            sb.Append(Text());
            sb.AppendLine();
            sb.AppendLine("--- Errors of the session before, with stack traces (all mods) ---");
            var earlier = "";
            try
            {
                if (File.Exists(Previous))
                {
                    earlier = File.ReadAllText(Previous);
                }
            }
            catch (Exception read)
            {
                earlier = "(the file could not be read: " + read.Message + ")\n";
            }
            // A missing or empty previous file reads as no earlier session.
            if (earlier.Length == 0)
            {
                sb.AppendLine("(no file from an earlier session)");
            }
            else
            {
                sb.Append(earlier);
            }
            sb.AppendLine();
        }
    }
}
