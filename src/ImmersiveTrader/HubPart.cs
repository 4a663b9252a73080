/*
 * Registers this mod with the ObriNia hub and feeds it three things: a status table for the
 * console, a settings tree for the Settings screen, and a section of the shared text report. A
 * single private table builder turns a WorldCheck.Report and the ArmorSelfCheck statics into rows,
 * and both the console path (Loaded) and the text report (Report) use it, so the two always agree.
 * The settings half groups this mod's config entries into titled categories and decides per entry
 * whether it is locked and what note it carries. The two config callbacks reach Jotunn's
 * SynchronizationManager by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ImmersiveTrader.Armor;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    // Registers this mod with the hub: its console report, its settings tree and its
    // section of the shared report.
    internal static class HubPart
    {
        private const string Name = "Immersive Trader";
        private const string JukiSection = "Juki";
        /// <summary>
        /// Entries in this section never reach the settings tree, because Categories filters them
        /// out before any block is built.
        /// </summary>
        private const string FoldingHeaders = "Config manager headers";

        internal static void Register()
        {
            // The id string passed here must match the one given to HubSettings and to
            // HubConsole.Report in Loaded, or the hub cannot tie the report to this registration.
            ObriNia.HubConsole.Register("welbevik.immersivetrader", Name, "1.6.6");
            // Categories, Locked and Note are handed over as delegates, not called here. The two
            // lambdas run through Jotunn_, which does nothing until a ZNet instance exists.
            ObriNia.HubSettings.Register("welbevik.immersivetrader", Name, Categories, Locked, Note, () => Jotunn_("CacheConfigurationValues"), () => Jotunn_("SynchronizeChangedConfig"));
            // Report runs whenever the hub builds the shared report, and reads WorldCheck.Last at
            // that moment.
            ObriNia.ModReport.Top.Add(Report);
        }

        internal static string Armour()
        {
            // Builds a one-line summary straight from the ArmorSelfCheck statics. For example, 12
            // of 14 pieces, 3 of 3 weapons and Failed false give "armour 12/14 weapons 3/3 False",
            // since the bool is printed by its ToString.
            return "armour " + ArmorSelfCheck.PiecesGood + "/" + ArmorSelfCheck.Pieces
                 + " weapons " + ArmorSelfCheck.WeaponsGood + "/" + ArmorSelfCheck.WeaponCount + " " + ArmorSelfCheck.Failed;
        }

        /// <summary>
        /// Pads on the left to width 3 so the counts line up in columns: 7 becomes "  7". Longer
        /// numbers such as 1234 are kept whole, since PadLeft never truncates.
        /// </summary>
        private static string N(int number) { return number.ToString().PadLeft(3); }

        // The table both the report and the console show: one row per content family,
        // marked ok, missing or not applicable.
        private static (List<object[]> rows, bool missing) Table(WorldCheck.Report rep)
        {
            List<object[]> rows = new List<object[]>();
            bool missing = false;
            // Generic row rule. The row is failed if the section is listed in Failed, or if a
            // problem starts with "section:" and contains "check itself failed". It is n/a if
            // Counts has no entry for the label. Otherwise it shows done/wanted, with ok when done
            // >= wanted; done 5 and wanted 8 give "  5/8" and mark the row missing.
            void Count(string section, string label)
            {
                if (rep.Failed.Contains(section) || rep.Problems.Any(p => p.StartsWith(section + ":", StringComparison.Ordinal) && p.IndexOf("check itself failed", StringComparison.Ordinal) >= 0))
                {
                    Row(label, "check failed", false);
                }
                else if (!rep.Counts.TryGetValue(label, out var counted))
                {
                    Row(label, "n/a", null);
                }
                else
                {
                    Row(label, N(counted.done) + "/" + counted.wanted, counted.done >= counted.wanted);
                }
            }
            Count("Items", "Items");
            Count("Quest items", "Quest items");
            // Unlike Count, an absent Quests count is treated as a failure, not n/a. Because ||
            // short-circuits, the else branch only runs after TryGetValue has filled quests.
            if (rep.Failed.Contains("Quests") || rep.Counts.TryGetValue("Quests", out var quests) == false
                || rep.Problems.Any(p => p.StartsWith("Quests:", StringComparison.Ordinal) && p.IndexOf("check itself failed", StringComparison.Ordinal) >= 0))
            {
                Row("Quests", "check failed", false);
            }
            else
            {
                // If there is no Traders count, traders stays default and shows "0 traders". The
                // trader count never affects whether the row is ok.
                rep.Counts.TryGetValue("Traders", out var traders);
                // A complete count shows only the wanted number: 40 of 40 gives " 40  (6
                // traders)". An incomplete one shows the fraction: " 38/40  (6 traders)".
                Row("Quests", (quests.done >= quests.wanted ? N(quests.wanted) : N(quests.done) + "/" + quests.wanted)
                              + "  (" + traders.done + " traders)", quests.done >= quests.wanted);
            }
            if (rep.Failed.Contains("Dungeons") || rep.Counts.TryGetValue("Dungeons", out var dungeons) == false
                || rep.Counts.TryGetValue("Registered", out var registered) == false
                || rep.Problems.Any(p => p.StartsWith("Dungeons:", StringComparison.Ordinal) && p.IndexOf("check itself failed", StringComparison.Ordinal) >= 0))
            {
                Row("Dungeons", "check failed", false);
            }
            else
            {
                // This row is ok only when both the dungeon count and the registered count are
                // complete. A missing Registered entry fails the row, just like a missing Dungeons
                // entry.
                Row("Dungeons", (dungeons.done >= dungeons.wanted ? N(dungeons.wanted) : N(dungeons.done) + "/" + dungeons.wanted)
                                + "  (registered " + registered.done + "/" + registered.wanted + ")",
                    dungeons.done >= dungeons.wanted && registered.done >= registered.wanted);
            }
            Count("Camps", "Camps");
            // The presence of the count is checked before any failure. The ok threshold is a fixed
            // 10 done, whatever wanted is, so 10/12 counts as ok.
            if (rep.Counts.TryGetValue("Legendary spots", out var spots))
            {
                Row("Legendary spots", N(spots.done) + "/" + spots.wanted, spots.done >= 10);
            }
            else if (rep.Failed.Contains("Camps") || rep.Problems.Any(p => p.StartsWith("Camps:", StringComparison.Ordinal) && p.IndexOf("check itself failed", StringComparison.Ordinal) >= 0))
            {
                Row("Legendary spots", "check failed", false);
            }
            else
            {
                Row("Legendary spots", "server only", null);
            }
            // Armour and weapons come from ArmorSelfCheck, not from rep. A count of zero means n/a
            // rather than missing.
            if (ArmorSelfCheck.Failed)
            {
                Row("Armour sets", "check failed", false);
                Row("Weapons", "check failed", false);
            }
            else
            {
                if (ArmorSelfCheck.Pieces == 0)
                {
                    Row("Armour sets", "n/a", null);
                }
                else
                {
                    Row("Armour sets", N(ArmorSelfCheck.PiecesGood) + "/" + ArmorSelfCheck.Pieces,
                        ArmorSelfCheck.PiecesGood >= ArmorSelfCheck.Pieces);
                }
                if (ArmorSelfCheck.WeaponCount == 0)
                {
                    Row("Weapons", "n/a", null);
                }
                else
                {
                    Row("Weapons", N(ArmorSelfCheck.WeaponsGood) + "/" + ArmorSelfCheck.WeaponCount,
                        ArmorSelfCheck.WeaponsGood >= ArmorSelfCheck.WeaponCount);
                }
            }
            Count("Recipes", "Recipes");
            Count("Food", "Food");
            if (rep.Failed.Contains("Garden") || rep.Counts.TryGetValue("Garden", out var garden) == false
                || rep.Counts.TryGetValue("Garden pieces", out var pieces) == false
                || rep.Problems.Any(p => p.StartsWith("Garden:", StringComparison.Ordinal) && p.IndexOf("check itself failed", StringComparison.Ordinal) >= 0))
            {
                Row("Garden", "check failed", false);
            }
            else
            {
                // The Garden row needs both items and pieces complete. When it is complete, only
                // the wanted numbers are shown.
                var all = garden.done >= garden.wanted && pieces.done >= pieces.wanted;
                Row("Garden", all ? N(garden.wanted) + " items, " + pieces.wanted + " pieces"
                                  : N(garden.done) + "/" + garden.wanted + " items, " + pieces.done + "/" + pieces.wanted + " pieces", all);
            }
            Count("Ships", "Ships");
            Count("Scrolls", "Scrolls");
            return (rows, missing);
            // Local function placed after the return; C# local functions can be called anywhere in
            // the enclosing method.
            void Row(string label, string value, bool? ok)
            {
                rows.Add(new object[] { label, value, ok == null ? 2 : ok == true ? 0 : 1 }); // 0 ok, 1 missing, 2 n/a
                // Only an explicit false sets missing, never an n/a row. Once set, missing stays
                // true for the rest of the table.
                if (ok == false) { missing = true; }
            }
        }

        internal static void Loaded(WorldCheck.Report rep)
        {
            // The common report file is written only when some row is missing. If the write fails,
            // only a warning is logged and the console report is still sent.
            var (rows, missing) = Table(rep);
            if (missing)
            {
                try { ObriNia.ModReport.WriteCommon(); }
                catch (Exception e) { Plugin.Log.LogWarning("Gardemex-report.txt could not be written: " + e.Message); }
            }
            ObriNia.HubConsole.Report("welbevik.immersivetrader", rows, missing);
        }

        private static void Report(StringBuilder sb)
        {
            sb.AppendLine("--- Immersive Trader 1.6.6: what is loaded, missing or possibly broken ---");
            var rep = WorldCheck.Last;
            // Before any world check has produced a report, the section shows a placeholder line
            // and no table.
            if (rep == null)
            {
                sb.AppendLine("(not counted yet: no world was entered, or the world is not ready)");
                sb.AppendLine();
                return;
            }
            var (rows, missing) = Table(rep);
            foreach (var row in rows)
            {
                // The label is padded to 16 characters. Only status 1 (missing) gets the marker;
                // n/a and failed rows built with ok == null are not flagged.
                sb.AppendLine(((string)row[0]).PadRight(16) + (string)row[1] + ((int)row[2] == 1 ? "   <-- not all" : ""));
            }
            sb.AppendLine(missing ? "SOMETHING IS MISSING." : "Nothing is missing.");
            // Merges world problems, armour findings and run-time findings, the last with a "Run
            // time: " prefix. Distinct drops exact duplicates and keeps the first occurrence's
            // order.
            var others = rep.Problems.Concat(ArmorSelfCheck.Wrong)
                .Concat(WorldCheck.SeenWhilePlaying().Select(f => "Run time: " + f))
                .Distinct().ToList();
            foreach (var p in others)
            {
                sb.AppendLine(p);
            }
            // The list of other mods' patches is added only when something is missing or some
            // problem was listed.
            if (missing || others.Count > 0)
            {
                // Other mods' patches on the methods where content is registered.
                sb.AppendLine();
                sb.AppendLine("Other mods at the places where content is put into the game (their mod, class and method):");
                ObriNia.ModReport.Patchers(sb,
                    AccessTools.Method(typeof(ObjectDB), "Awake"),
                    AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"),
                    AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"),
                    AccessTools.Method(typeof(ZNetScene), "Awake"),
                    AccessTools.Method(typeof(ZoneSystem), "SetupLocations"));
            }
            sb.AppendLine();
        }

        // --- the settings overview ----------------------------------------------------

        // The order an entry's ConfigurationManagerAttributes give it, 0 when none.
        private static int Order(ConfigEntryBase entry)
        {
            // Takes the first ConfigurationManagerAttributes among the tags. A missing
            // description, missing tags or a null Order all give 0.
            return entry.Description?.Tags?.OfType<ConfigurationManagerAttributes>().FirstOrDefault()?.Order ?? 0;
        }

        // The Settings screen's tree, built from this mod's config file. The folding
        // headers section is left out.
        private static List<object[]> Categories()
        {
            List<object[]> categories = new List<object[]>();
            var config = Plugin.SettingsFile;
            if (config == null)
            {
                // With no settings file loaded, the Settings screen gets an empty tree.
                return categories;
            }
            // Keys is copied with ToList before each key is looked up in config.
            List<ConfigEntryBase> bound = config.Keys.ToList().Select(key => config[key]).Where(e => e.Definition.Section != FoldingHeaders).ToList();
            // Each entry is added at most once. A section passed to Block a second time yields an
            // empty block and adds nothing.
            HashSet<ConfigEntryBase> used = new HashSet<ConfigEntryBase>();
            void Block(List<object> items, string section, string heading = null)
            {
                // Highest order first, then by key name.
                var block = bound.Where(e => e.Definition.Section == section && !used.Contains(e)).OrderByDescending(Order).ThenBy(e => e.Definition.Key, StringComparer.CurrentCulture).ToList();
                // An empty block returns before its heading is added, so a section with no entries
                // leaves no orphan heading.
                if (block.Count == 0)
                {
                    return;
                }
                if (heading != null)
                {
                    items.Add(heading);
                }
                foreach (var e in block)
                {
                    items.Add(e);
                    used.Add(e);
                }
            }
            void Category(string title, Action<List<object>> fill)
            {
                var items = new List<object>();
                fill(items);
                // A category whose fill added nothing is dropped from the tree.
                if (items.Count > 0)
                {
                    categories.Add(new object[] { title, items });
                }
            }
            Category("Hunting tasks", items =>
            {
                Block(items, "Settings - Hunting tasks");
                foreach (var biome in ConfigLayout.Biomes)
                {
                    // Each biome's task section gets its own heading, "Tasks <biome>", inside the
                    // Hunting tasks category.
                    Block(items, ConfigLayout.Tasks(biome), "Tasks " + biome);
                }
            });
            Category("Cargo", items => Block(items, "Settings - Cargo"));
            Category("Dungeon", items => Block(items, "Settings - Dungeon"));
            Category("Contracts", items => Block(items, "Settings - Contracts"));
            Category("PathOfValheim EXP", items => Block(items, "Settings - PathOfValheim EXP"));
            Category("RootAndRemedies", items => Block(items, "Settings - RootAndRemedies"));
            Category("Sea Content", items => Block(items, "Settings - Sea Content"));
            // Sections not listed in ConfigLayout.Order() end up under General Settings, each
            // headed by its own name. If "General Settings" itself is among them, its entries are
            // already used, so it adds nothing there.
            var named = new HashSet<string>(ConfigLayout.Order(), StringComparer.Ordinal);
            var others = bound.Select(e => e.Definition.Section).Distinct().Where(s => !named.Contains(s)).ToList();
            Category("General Settings", items =>
            {
                Block(items, "General Settings");
                foreach (var section in others)
                {
                    Block(items, section, section == JukiSection ? JukiSection : section);
                }
            });
            // If Visual or Progression are missing from ConfigLayout.Order(), their entries are
            // taken by the General Settings loop first, and these categories come out empty and
            // are dropped.
            Category("Visual", items => Block(items, "Visual"));
            Category("Progression", items => Block(items, "Progression"));
            return categories;
        }

        // An admin-only entry is locked for a client whose player is not an admin.
        private static bool Locked(ConfigEntryBase entry)
        {
            if (entry.Description?.Tags?.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly) != true)
            {
                return false;
            }
            // At the main menu (no ZNet instance) or on the server itself, nothing is locked.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return false;
            }
            // On a connected client, the lock depends on Jotunn's view of whether this player is
            // an admin.
            return !SynchronizationManager.Instance.PlayerIsAdmin;
        }

        private static string Note(ConfigEntryBase entry)
        {
            var notes = new List<string>();
            if (entry.Definition.Section == "Settings - Sea Content" && !entry.Definition.Key.StartsWith("PiratesWith", StringComparison.Ordinal))
            {
                // Sea Content entries need a restart, except keys starting with "PiratesWith".
                notes.Add("Takes effect after a restart.");
            }
            if (Locked(entry))
            {
                notes.Add("(Set by the server: only its administrator can change it.)");
            }
            // Returns null when there is nothing to say; otherwise both notes are joined with a
            // space.
            return notes.Count > 0 ? string.Join(" ", notes) : null;
        }

        private static void Jotunn_(string method)
        {
            if (ZNet.instance == null)
            {
                return;
            }
            try
            {
                // The method is looked up by name. If it is not found, ?. skips the call silently.
                // Any exception thrown by the call is caught and logged as a warning instead.
                AccessTools.Method(typeof(SynchronizationManager), method)?.Invoke(SynchronizationManager.Instance, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Settings: the change may not have reached the server (" + method + "): " + e.Message);
            }
        }
    }
}
