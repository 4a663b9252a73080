/*
 * Warns about quests that cannot proceed by writing a mod report and telling the log, the console
 * and, for quest cases, the player's screen. Every path checks a shared set of keys, so each
 * message fires once per session. If the report cannot be written, the failure is logged and the
 * message points to a console command instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // What a quest that cannot go on tells the player, and the report
    // written behind it. Each case is told once per session.
    internal static class QuestTrouble
    {
        internal const string Discord = "https://community.example/invite";

        /// <summary>
        /// Keys already told, as "id.place", "id.item" and "thing.title"; nothing here ever clears
        /// the set.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();

        // A quest that cannot take place here (no dungeon, no place), once
        // per quest and kind.
        internal static void NoPlace(QuestDef q)
        {
            if (q == null) return;
            // Any EnterDungeon objective picks the dungeon wording; otherwise the generic wording
            // is used.
            bool dungeon = q.Objectives.Any(o => o.Kind == ObjectiveKind.EnterDungeon);
            Tell(q, "place", dungeon
                ? Tr.T("No dungeon in your world please report it on discord")
                : Tr.T("No place for this quest in your world please report it on discord"),
                "this world has no place for it");
        }
        internal static void NoItem(QuestDef q, string why)
        {
            // Uses the same screen text as NoPlace but its own key, so one quest can warn once
            // about place and once about an item.
            if (q == null) return;
            Tell(q, "item", Tr.T("No place for this quest in your world please report it on discord"), why);
        }

        // [E] that never reached a quest's thing: the mod did the task
        // itself, and writes a report once per thing.
        internal static void KeyTaken(string title)
        {
            // Keyed by title, so two things that share a title share one warning.
            if (!told.Add("thing." + title)) return;
            string report = null;
            // A report that fails to write is logged, and the console-command hint takes its
            // place.
            try { report = ObriNia.ModReport.WriteCommon(); } catch (Exception e)
            { Plugin.Instance.LoggerGarden("Quest thing '" + title + "': the report could not be written: " + e.Message); }
            foreach (string line in new[]
            {
                "ImmersiveTrader: [E] was not passed on to a quest's thing (\"" + title + "\"); the mod did its task itself.",
                report != null
                    ? "A report was written: " + report
                    : "Type 'telnerix report' to write the report file.",
                "Please send that file on the TelnerixMODS Discord: https://community.example/invite",
            })
            {
                ImmersiveTrader.Plugin.Log.LogWarning(line);
                // Printing to the console is optional and its errors are ignored; the log warning
                // always goes out first.
                try { if (Console.instance != null) Console.instance.Print(line); }
                catch (Exception) { }
            }
        }

        private static void Tell(QuestDef q, string kind, string screen, string why)
        {
            // Returns at once if this quest and kind were already told.
            if (!told.Add(q.Id + "." + kind)) return;
            string report = null;
            try { report = ObriNia.ModReport.WriteCommon(); } catch (Exception e)
            { Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the report could not be written: " + e.Message); }
            foreach (string line in new[]
            {
                "ImmersiveTrader: the quest \"" + q.Title + "\" (" + q.Id + ") cannot go on: " + why + ".",
                report != null
                    ? "A report was written: " + report
                    : "Type 'telnerix report' to write the report file.",
                "Please send that file on the TelnerixMODS Discord: https://community.example/invite",
            })
            {
                ImmersiveTrader.Plugin.Log.LogWarning(line);
                try { if (Console.instance != null) Console.instance.Print(line); }
                catch (Exception) { }
            }
            // Only quest cases reach the screen, and only when a local player is present.
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, screen);
        }
    }
}
