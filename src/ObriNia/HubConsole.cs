/*
 * Gathers startup status from several mods into one shared console report. Each mod registers an
 * id, name and version; PrintStart shows a loading banner once, and Report stores a mod's rows,
 * after which Tick prints the finished report when every registered mod has reported or sixty
 * seconds have passed since the first report. The lists live in AppDomain data, so every caller
 * reads and writes the same state whichever assembly it comes from. Write sends an uncoloured copy
 * to the other log listeners and draws coloured lines straight to BepInEx's console stream,
 * falling back to a plain log message when that console is unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace ObriNia;

/// <summary>
/// Writes the hub's startup report into BepInEx's console in the mod's own colour palette.
/// Every mod registers its line from its own Awake; a first report is printed once, and the
/// full report once every registered mod has answered or the patience has run out, in the
/// order the mods registered.
/// </summary>
internal static class HubConsole
{
    internal const string Discord = "https://discord.gg/example";
    internal const string Website = "https://mods.example/";

    /// <summary>
    /// Severities that callers put in each row's third slot: Good is drawn dark green, Warn dark
    /// yellow, and any other value, Neutral included, dark grey.
    /// </summary>
    internal const int Good = 0;
    internal const int Warn = 1;
    internal const int Neutral = 2;

    // Kept in the AppDomain's data, so that every mod's copy of this class shares one state.
    private const string Key = "ObriNia.Hub.Console.v1";
    private const int Width = 49;
    private const int Column = 35;
    /// <summary>
    /// Not a defined ConsoleColor value; it marks text to be drawn in true-colour violet, and Write
    /// swaps it for DarkMagenta where true colour is unavailable.
    /// </summary>
    private const ConsoleColor Violet = (ConsoleColor)(-1);
    /// <summary>
    /// Seconds, counted from the first Report since the last print, after which Tick prints even if
    /// some mods have not answered.
    /// </summary>
    private const float Patience = 60f;

    private static BepInEx.Logging.ManualLogSource source;

    /// <summary>
    /// Created on first access and stored under Key; only framework types are stored, since a class
    /// from one assembly cannot be cast to the same-named class from another. "since" holds -1
    /// while no report is pending, and "mods" keeps [id, name, version] arrays in registration
    /// order.
    /// </summary>
    private static Dictionary<string, object> State
    {
        get
        {
            if (AppDomain.CurrentDomain.GetData(Key) is Dictionary<string, object> state)
            {
                return state;
            }

            var made = new Dictionary<string, object>
            {
                ["mods"] = new List<object[]>(),
                ["reports"] = new Dictionary<string, object[]>(),
                ["started"] = false,
                ["since"] = -1f,
                ["printed"] = "",
            };
            AppDomain.CurrentDomain.SetData(Key, made);

            return made;
        }
    }

    private static List<object[]> Mods => (List<object[]>)State["mods"];

    private static Dictionary<string, object[]> Reports => (Dictionary<string, object[]>)State["reports"];

    internal static void Register(string id, string name, string version)
    {
        // An id already present is ignored, so a mod registering twice keeps its first name,
        // version and place in the order.
        if (Mods.All(m => (string)m[0] != id))
        {
            Mods.Add(new object[] { id, name, version });
        }
    }

    internal static void PrintStart()
    {
        // The flag lives in the shared state, so only the first call made with at least one
        // registered mod prints the banner.
        if ((bool)State["started"] || Mods.Count == 0)
        {
            return;
        }

        State["started"] = true;

        var lines = Head();
        foreach (var mod in Mods)
        {
            lines.Add(Row((string)mod[1], ConsoleColor.Gray, (string)mod[2], ConsoleColor.Gray));
            lines.Add(Row("WORKING", ConsoleColor.DarkGreen, "loading assets ...", ConsoleColor.DarkYellow));
        }

        lines.Add(Waves());
        lines.Add(new Line());
        Write(lines);
    }

    /// <summary>
    /// Stores a mod's rows and whether something of it is missing, and prints the report once
    /// every registered mod has answered or the patience has run out. A report identical to the
    /// one printed last is not written again.
    /// </summary>
    internal static void Report(string id, List<object[]> rows, bool missing)
    {
        // A later report from the same id replaces the earlier one; rows are [label, value,
        // severity] arrays as read by PrintLoaded.
        Reports[id] = new object[] { rows, missing };
        State["printed"] = "";
        // Only the first report since the last print starts the patience clock, so later reports
        // do not extend it.
        if ((float)State["since"] < 0f)
        {
            State["since"] = Time.realtimeSinceStartup;
        }

        Tick();
    }

    internal static void Tick()
    {
        // A negative value means nothing is waiting to be printed.
        var since = (float)State["since"];
        if (since < 0f)
        {
            return;
        }

        // Example: with two mods registered and one reported at 10 s, a Tick at 40 s returns here,
        // while one at 70 s falls through and prints the other mod as "no answer".
        if (
            !Mods.All(m => Reports.ContainsKey((string)m[0]))
            && Time.realtimeSinceStartup - since < Patience
        )
        {
            return;
        }

        // Reset before printing, so another print needs a fresh Report.
        State["since"] = -1f;
        PrintLoaded();
    }

    private static void PrintLoaded()
    {
        var lines = Head();

        var missing = false;
        var first = true;
        foreach (var mod in Mods)
        {
            // Mods are separated by a blank line, with none before the first.
            if (!first)
            {
                lines.Add(new Line());
            }

            first = false;

            if (!Reports.TryGetValue((string)mod[0], out var answered))
            {
                missing = true;
                lines.Add(Row((string)mod[1] + " " + (string)mod[2], ConsoleColor.DarkRed, "no answer", ConsoleColor.DarkRed));

                continue;
            }

            lines.Add(Row((string)mod[1], ConsoleColor.Gray, "LOADED", ConsoleColor.DarkGreen));
            foreach (var row in (List<object[]>)answered[0])
            {
                // Leading spaces of each value are dropped so every value starts right after the
                // dot leader.
                lines.Add(Row(
                    (string)row[0],
                    ConsoleColor.Gray,
                    ((string)row[1]).TrimStart(),
                    (int)row[2] == Good
                        ? ConsoleColor.DarkGreen
                        : (int)row[2] == Warn ? ConsoleColor.DarkYellow : ConsoleColor.DarkGray));
            }

            // The warning line below appears if any mod went unanswered or reported something
            // missing.
            missing |= (bool)answered[1];
        }

        lines.Add(Waves());
        if (missing)
        {
            lines.Add(new Line().Add(
                "Something is missing. Send BepInEx\\Gardemex-report.txt and BepInEx\\LogOutput.log on our Discord: https://discord.gg/example",
                ConsoleColor.DarkRed));
        }

        lines.Add(new Line());

        var settled = string.Join("\n", lines.Select(l => l.Text));
        if ((string)State["printed"] == settled)
        {
            return;
        }

        State["printed"] = settled;
        Write(lines);
    }

    private static Line Waves()
    {
        // Index 0 takes "≈", so the 49 characters hold 25 "≈" and 24 "~", starting and ending with
        // "≈".
        return new Line().Add(string.Concat(Enumerable.Range(0, Width).Select(i => i % 2 == 0 ? "≈" : "~")), ConsoleColor.DarkCyan);
    }

    private static Line Row(string label, ConsoleColor colour, string value, ConsoleColor valueColour)
    {
        // The dot leader pads labels toward a common column: a 10-character label gets 24 dots,
        // while a label of 33 or more characters still gets 2, which pushes its value further
        // right.
        return new Line()
            .Add("  » ", ConsoleColor.DarkGray)
            .Add(label, colour)
            .Add(" " + new string('·', Math.Max(2, 34 - label.Length)) + " ", ConsoleColor.DarkGray)
            .Add(value, valueColour);
    }

    private static List<Line> Head()
    {
        return new List<Line>
        {
            new(),
            Waves(),
            new Line().Add("  ▄▀▄▀   ", ConsoleColor.DarkCyan).Add("N O R T H W I N D   W O R K S", Violet).Add("   ▀▄▀▄", ConsoleColor.DarkCyan),
            Waves(),
        };
    }

    private static void Write(List<Line> lines)
    {
        // Created on the first write and reused for later reports.
        source ??= BepInEx.Logging.Logger.CreateLogSource("Gardemex");

        var plain = new StringBuilder();
        foreach (var line in lines)
        {
            // Each line is prefixed with a newline so the block starts on a line of its own in the
            // log; trailing spaces are trimmed from the plain copy only.
            plain.Append('\n').Append(line.Text.TrimEnd());
        }

        TextWriter writer = null;
        MethodInfo setColour = null;
        try
        {
            // BepInEx's console manager is reached by reflection; any failure here leaves writer
            // null, and the report is then logged plainly.
            var consoleManager = typeof(Paths).Assembly.GetType("BepInEx.ConsoleManager");
            setColour = consoleManager?.GetMethod("SetConsoleColor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

            // Colours are written only where BepInEx's own console is open.
            if (consoleManager?.GetProperty("ConsoleActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null, null) is true)
            {
                writer = consoleManager.GetProperty("ConsoleStream", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    ?.GetValue(null, null) as TextWriter;
            }
        }
        catch (Exception)
        {
            writer = null;
        }

        // Without both the console stream and the colour setter, the report goes through the log
        // source to every listener, the console's included.
        if (writer is null || setColour is null)
        {
            source.LogInfo(plain.ToString());

            return;
        }

        var shown = new LogEventArgs(plain.ToString(), LogLevel.Info, source);
        // Listeners are copied before iterating; the console listener is skipped because the
        // coloured copy is written to it directly below, and one listener throwing does not stop
        // the rest.
        foreach (var listener in BepInEx.Logging.Logger.Listeners.ToArray())
        {
            if (listener is ConsoleLogListener)
            {
                continue;
            }

            try
            {
                listener.LogEvent(source, shown);
            }
            catch (Exception)
            {
            }
        }

        try
        {
            // Checked once per report, before any part is drawn.
            var violet = TrueColour();
            foreach (var line in lines)
            {
                foreach (var part in line)
                {
                    if (part.Value == Violet && violet)
                    {
                        writer.Write("\u001b[38;2;169;139;176m" + part.Key + "\u001b[0m");
                        writer.Flush();
                    }
                    else
                    {
                        // Flushing before the colour change keeps text already buffered in the
                        // colour it was written with.
                        writer.Flush();
                        setColour.Invoke(null, new object[] { part.Value == Violet ? ConsoleColor.DarkMagenta : part.Value });
                        writer.Write(part.Key);
                    }
                }

                writer.Write(Environment.NewLine);
            }

            writer.Flush();
        }
        catch (Exception)
        {
        }
        finally
        {
            try
            {
                // Grey is restored even when drawing failed, so later log lines do not keep the
                // last part's colour.
                setColour.Invoke(null, new object[] { ConsoleColor.Gray });
            }
            catch (Exception)
            {
            }
        }
    }

    private static bool TrueColour()
    {
        try
        {
            // Opens the console's output buffer directly; the invalid handle value means there is
            // no console to test.
            var handle = CreateFileW("CONOUT$", 0xC0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle == new IntPtr(-1))
            {
                return false;
            }

            // True when the mode already has the 0x0004 bit or setting it succeeds; the handle is
            // closed before returning once it was opened.
            var colour = GetConsoleMode(handle, out var mode)
                && ((mode & 0x0004) != 0 || SetConsoleMode(handle, mode | 0x0004));
            CloseHandle(handle);

            return colour;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr console, out uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr console, uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// An ordered list of text and colour pairs; Add returns the line itself so parts can be
    /// chained, and Text joins the parts without their colours for the plain copy.
    /// </summary>
    private sealed class Line : List<KeyValuePair<string, ConsoleColor>>
    {
        internal Line Add(string text, ConsoleColor colour)
        {
            Add(new KeyValuePair<string, ConsoleColor>(text, colour));

            return this;
        }

        internal string Text => string.Concat(this.Select(p => p.Key));
    }
}
