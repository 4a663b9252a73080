/*
 * Builds one report of what the mod loaded, row by row, and publishes it to the log, a details
 * file and the mod's window. Build runs each row builder inside Row, which turns a thrown
 * exception into a failed row, files every problem under its row's kind and then merges repeats
 * through CompactLines. While Build runs, the static _building points at the report under
 * construction, so every Count call from a row builder lands in that report's Counts. ConfigNote,
 * StateNote and Finding feed capped, deduplicated lists under one lock that later rows read back.
 * Publish compares a signature of the result with the previous one and writes the log only when
 * the text changed or it is forced.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ObriNia;
using ImmersiveTrader.Quests;
using ImmersiveTrader.Roots;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ImmersiveTrader;

// Verification: ONE table of everything the mod loaded, read back out of Valheim after startup, redone from zero on every finished pass,
// with every problem listed underneath. The same text goes to BepInEx/ImmersiveTrader-check.txt.
internal static class WorldCheck
{
    /// <summary>
    /// Shared by ClashLines, which puts it in every clash line, and Report.NeedsHelp, which ignores
    /// lines containing it; changing the text in one place only would make clash lines count as
    /// failures of the mod.
    /// </summary>
    private const string ClashText = ": possible clash with us on ";

    /// <summary>
    /// The output of one pass: Lines are the table rows in row order, Problems the merged findings,
    /// each prefixed with the kind it was filed under.
    /// </summary>
    internal sealed class Report
    {
        /// <summary>
        /// True as soon as one problem is not a clash line; an empty Problems list gives false.
        /// </summary>
        internal bool NeedsHelp => Problems.Any(p => p.IndexOf(ClashText, StringComparison.Ordinal) < 0); // a patch by another mod is not the mod's failure

        internal readonly List<string> Lines = new List<string>();
        internal readonly List<string> Problems = new List<string>();
        internal string Stamp = "";
        /// <summary>
        /// Row name to (good, wanted), written only through Count during Build; good is clamped at
        /// zero, wanted is stored as given.
        /// </summary>
        internal readonly Dictionary<string, (int done, int wanted)> Counts = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        /// <summary>
        /// Names of the rows whose builder threw.
        /// </summary>
        internal readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The report of the latest Publish; null until the first one.
    /// </summary>
    internal static Report Last;
    /// <summary>
    /// Read by ReputationLine, which reports "not read yet" while it is null.
    /// </summary>
    internal static ReputationInfo ReputationRead;
    /// <summary>
    /// The signature always ends in a newline, so it never equals this empty start and the first
    /// Publish always writes the log.
    /// </summary>
    private static string _lastSignature = "";
    /// <summary>
    /// One entry per RecipeTried call, repeats kept, so RecipesLine expects as many recipes for an
    /// item as there were calls naming it; this list and RecipesRejected are not under NotesGate.
    /// </summary>
    internal static readonly List<(string Name, string Item)> RecipesExpected = new List<(string, string)>();
    internal static readonly List<string> RecipesRejected = new List<string>();
    /// <summary>
    /// Guards ConfigNotes, StateNotes and Findings for every add and every read.
    /// </summary>
    private static readonly object NotesGate = new object();
    private static readonly List<string> ConfigNotes = new List<string>();
    private static readonly List<string> StateNotes = new List<string>();
    private static readonly List<string> Findings = new List<string>();

    // A recipe registered by the mod.
    internal static void RecipeTried(string name, string item) => RecipesExpected.Add((name, item));
    /// <summary>
    /// Kept as "name: why"; RecipesLine lists each one as a problem, with no cap or check for
    /// repeats.
    /// </summary>
    internal static void RecipeRejected(string name, string why) => RecipesRejected.Add(name + ": " + why);
    /// <summary>
    /// Every text reaches the debug log, but only the first 30 distinct texts are kept for the
    /// Config row; repeats and later ones stop at the log.
    /// </summary>
    internal static void ConfigNote(string text)
    {
        Plugin.Log.LogDebug(text);
        lock (NotesGate) if (ConfigNotes.Count < 30 && !ConfigNotes.Contains(text)) ConfigNotes.Add(text);
    }

    /// <summary>
    /// Same as ConfigNote with a cap of 60; NoteAbout picks out "State file &lt;name&gt;: " notes
    /// and StateLine shows the rest.
    /// </summary>
    internal static void StateNote(string text)
    {
        Plugin.Log.LogDebug(text);
        lock (NotesGate) if (StateNotes.Count < 60 && !StateNotes.Contains(text)) StateNotes.Add(text);
    }

    // What an item is, for telling what is missing. It works from the item's name.
    internal static string ItemCategory(string n)
    {
        // The tests run in this order and the first match wins, so an IT_Ship_ name is "Ships"
        // even when it is declared as a quest item. The food pattern needs digits and then an
        // underscore: "IT_F12_Bread" is Food, "IT_Fish" is not.
        if (n.StartsWith("ImmersiveTrader_EnhancementScroll_", StringComparison.Ordinal)) return "Scrolls";
        if (n.StartsWith("IT_Ship_", StringComparison.Ordinal) || n == "IT_ShipRepairKit") return "Ships";
        if (Regex.IsMatch(n, @"^IT_F\d+_")) return "Food";
        if (ItemKit.TryDeclared(n, out var r) && r == ItemRole.Quest) return "Quest items";
        // Built on the first call that gets this far and kept for later calls, so ids added to
        // GardenObjects.Ids or PlantCatalog.Items afterwards are not seen; it is the same id set
        // GardenLine checks.
        _garden ??= new HashSet<string>(GardenObjects.Ids.Select(i => "IT_" + i).Concat(PlantCatalog.Items.Select(p => p.Prefab)), StringComparer.Ordinal);
        return _garden.Contains(n) ? "Garden" : "Items";
    }

    private static HashSet<string> _garden;
    /// <summary>
    /// Set only while Build runs; Count outside Build finds it null and records nothing.
    /// </summary>
    private static Report _building;

    // One entry of the counts table: how many are good, out of how many.
    private static void Count(string row, int good, int total) { if (_building != null) _building.Counts[row] = (Math.Max(0, good), total); }

    // The whole table. Each row: what there is, and what is missing.
    internal static Report Build(ContentCheck.Result r)
    {
        // Local time, used only in the heading of the details file and kept out of the signature.
        var rep = new Report { Stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        _building = rep;
        // A list rather than a dictionary, so kinds come out in the order they were first used:
        // the rows in their order, then kinds used only by content warnings such as "Content".
        var byKind = new List<KeyValuePair<string, List<string>>>();

        // FirstOrDefault on a list of pairs returns a default pair whose Value is null when the
        // kind is absent; that null is the test for creating the entry.
        void Need(string kind, string problem)
        {
            var entry = byKind.FirstOrDefault(p => p.Key == kind);
            if (entry.Value == null)
            {
                entry = new KeyValuePair<string, List<string>>(kind, new List<string>());
                byKind.Add(entry);
            }
            entry.Value.Add(problem);
        }

        // One row of the table: what there is, and what is missing. The rows all look the same,
        // so the catching and the problem list are written once.
        void Row(string name, Func<(string, List<string>)> build)
        {
            // An exception anywhere in a builder, such as a null game object, gives a failure line
            // in the table, the row name in Failed and a one-line problem, and the rows after it
            // still run.
            try
            {
                var (line, problems) = build();
                rep.Lines.Add(line);
                foreach (var problem in problems) Need(name, problem);
            }
            catch (Exception e)
            {
                rep.Lines.Add(name + ": the check itself failed");
                rep.Failed.Add(name);
                Need(name, "the check itself failed - " + One(e.ToString()));
            }
        }

        // The order of these calls is the order of the table rows and of the problem groups; each
        // builder's Count calls go into rep through _building.
        Row("Camps", () => CampsLine());
        Row("Quests", () => QuestsLine(r));
        Row("Dungeons", () => DungeonsLine(r));
        Row("Recipes", () => RecipesLine());
        Row("Food", () => FoodLine(r));
        Row("Items", () => ItemsLine(r, "Items", "Items"));
        Row("Quest items", () => QuestItemsLine(r));
        Row("Garden", () => GardenLine(r));
        Row("Ships", () => ShipsLine(r));
        Row("Scrolls", () => ScrollsLine(r));
        Row("Translations", () => TranslationsLine());
        Row("Reputation", () => ReputationLine());
        Row("State", () => StateLine());
        Row("Config", () => ConfigLine());
        Row("Run time", () => RunTimeLine());
        Row("Mods", () => ModsLine());
        // The warnings of the content check go under the type they are about.
        foreach (var w in r.Warn)
        {
            // The prefixes have no trailing space, so "items ..." also files under Items and both
            // "dungeon template ..." and "dungeon ..." under Dungeons; anything else goes under
            // Content.
            var kind = w.StartsWith("item", StringComparison.Ordinal) ? "Items" : w.StartsWith("quest", StringComparison.Ordinal) ? "Quests" : w.StartsWith("dungeon", StringComparison.Ordinal) ? "Dungeons" : "Content";
            Need(kind, w);
        }
        // Repeats go, and one line is written for each finding, naming every place it belongs.
        foreach (var kv in byKind) foreach (var line in CompactLines(kv.Value)) rep.Problems.Add(kv.Key + ": " + line);
        // Cleared so Count calls made after this pass are not written into a finished report.
        _building = null;
        return rep;
    }

    // Building it and where it goes, in one place.
    internal static void Publish(ContentCheck.Result r, bool force)
    {
        var rep = Build(r);
        Last = rep;
        // What defines the signature also decides whether the log is written again at all.
        var signature = string.Join("\n", rep.Lines.Concat(rep.Problems)) + "\n" + HubPart.Armour();
        // The details file is rewritten on every call, even when the log is skipped below; a write
        // failure reaches only the debug log.
        try { WriteDetails(rep, r); }
        catch (Exception e) { Plugin.Log.LogDebug($"[IT check] the details file could not be written: {e.Message}"); }
        // Unless forced, an unchanged result writes nothing more to the log and does not update
        // HubPart.
        if (!force && signature == _lastSignature) return;
        _lastSignature = signature;
        // Table rows and good results go to the debug log
        foreach (var line in rep.Lines) if (InTable(line) || line.EndsWith(" Good", StringComparison.Ordinal)) Plugin.Log.LogDebug(line); else Plugin.Log.Check(line);
        foreach (var problem in rep.Problems) Plugin.Log.LogWarning(problem);
        // The table of what is loaded goes to the mod's own window
        try { HubPart.Loaded(rep); } catch (Exception e) { Plugin.Log.LogWarning("The table of what was loaded could not be written: " + e.Message); }
    }

    /// <summary>
    /// Prefixes of the content rows; StartsWith keeps "Items:" from matching "Quest items:".
    /// </summary>
    private static readonly string[] TableLines = { "Camps:", "Quests:", "Dungeons:", "Recipes:", "Food:", "Items:", "Quest items:", "Garden:", "Ships:", "Scrolls:" };
    private static bool InTable(string line) => TableLines.Any(start => line.StartsWith(start, StringComparison.Ordinal));

    // A file to look at.
    private static void WriteDetails(Report rep, ContentCheck.Result r)
    {
        // Layout: heading with the stamp, the table rows, the merged problems, then the content
        // check's failures under their own heading.
        var s = new StringBuilder();
        s.AppendLine("# ImmersiveTrader 1.6.6 world check, " + rep.Stamp);
        foreach (var line in rep.Lines) s.AppendLine(line);
        foreach (var problem in rep.Problems) s.AppendLine(problem);
        s.AppendLine();
        s.AppendLine("## Failures of the content check");
        // The content check's failures appear only in this file, not in Problems or the signature.
        if (r.Fail.Count == 0) s.AppendLine("none");
        foreach (var f in r.Fail) s.AppendLine("FAIL " + f);
        // UTF8Encoding(false) writes no byte order mark; the file is overwritten each time.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "ImmersiveTrader-check.txt"), s.ToString(), new UTF8Encoding(false));
    }

    // One line of facts only. A Harmony exception runs for pages, with the stack inside it.
    private static string One(string text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();

    // 101,102,103,104 becomes 101-104: one line is easier to match against a naming table than four
    private static string Ranges(List<int> numbers)
    {
        // Example: 104,101,102,103,107,109,110 sorts to 101..110, and the walk gives
        // "101-104/107/109/110"; a run of only two stays as two numbers, and an empty list gives
        // "".
        var parts = new List<string>();
        var sorted = numbers.OrderBy(x => x).ToList();
        var i = 0;
        while (i < sorted.Count)
        {
            var j = i;
            while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
            // j - i >= 2 means three or more consecutive numbers; shorter runs are written one by
            // one.
            if (j - i >= 2) parts.Add(sorted[i] + "-" + sorted[j]);
            else for (var k = i; k <= j; k++) parts.Add(sorted[k].ToString());
            i = j + 1;
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// The alternation tries "dungeon template" before "dungeon", so the longer word pair is
    /// removed whole; only a word at the very start is removed, and only once.
    /// </summary>
    private static string StripKind(string text) => Regex.Replace(text, @"^(item|quest|dungeon template|dungeon) ", "");

    // The same finding can arrive for several owners; it is written once, naming all of them.
    // Lines that name no owner are kept once each.
    private static List<string> CompactLines(List<string> problems)
    {
        // Holds the details in the order they were first seen, each listed once.
        var result = new List<string>();
        var byDetail = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var rest = new List<string>();
        foreach (var raw in problems.Select(One).Select(StripKind))
        {
            // The owner may hold only letters, digits, underscores, dots, hyphens and slashes, so
            // an owner with a space, such as a trader name of two words, does not match and the
            // line is kept whole in rest.
            var cut = Regex.Match(raw, @"^([\w\.\-/]+): (.+)$");
            // Unmatched lines are kept once each, compared by exact text.
            if (!cut.Success) { if (!rest.Contains(raw)) rest.Add(raw); continue; }
            var detail = cut.Groups[2].Value;
            // Example: "IT_A: no icon" and "IT_B: no icon" share the detail "no icon" and become
            // "IT_A, IT_B: no icon".
            if (!byDetail.TryGetValue(detail, out var owners)) { byDetail[detail] = owners = new List<string>(); result.Add(detail); }
            if (!owners.Contains(cut.Groups[1].Value)) owners.Add(cut.Groups[1].Value);
        }
        // Unmatched lines come first, then the merged lines in the order their detail was first
        // seen.
        foreach (var detail in result) rest.Add(string.Join(", ", byDetail[detail]) + ": " + detail);
        return rest;
    }

    // --- the individual parts -------------------------------------------------------------

    private static string TraderName(string id) => TraderRegistry.Traders.FirstOrDefault(t => t.Id == id)?.Name ?? id;

    // Which other mods have a patch on the methods that register items and recipes. No judgement in it:
    // this is what someone has to see when something goes wrong. Harmony writes every patch into the metadata of the method,
    // so this can be read back afterwards.
    private static string Suspects()
    {
        // AccessTools.Method gives null for a method it cannot find, and Harmony.GetPatchInfo
        // gives null for a method with no patches; both are skipped. Any exception gives "", so
        // the suffix can never stop the problem line it is appended to from being written.
        try
        {
            var owners = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in new[] { AccessTools.Method(typeof(ObjectDB), "Awake"), AccessTools.Method(typeof(ObjectDB), "CopyOtherDB"), AccessTools.Method(typeof(ZNetScene), "Awake"), AccessTools.Method(typeof(ObjectDB), "UpdateRegisters") })
            {
                if (m == null) continue;
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                foreach (var owner in info.Owners) if (IsForeign(owner)) owners.Add(owner);
            }
            // Appended straight after a problem text, as " (possibly: a, b)", or nothing when no
            // foreign owner was found.
            return owners.Count == 0 ? "" : " (possibly: " + string.Join(", ", owners) + ")";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Our own GUID, any "welbevik." GUID and Jotunn's GUIDs are not foreign, so they never show up
    /// as suspects, shared patches or clashes.
    /// </summary>
    private static bool IsForeign(string owner) => !string.IsNullOrEmpty(owner) && owner != "welbevik.immersivetrader" &&
        !owner.StartsWith("com.jotunn", StringComparison.OrdinalIgnoreCase) && !owner.StartsWith("welbevik.", StringComparison.OrdinalIgnoreCase) && !owner.StartsWith("com.valheim.jotunn", StringComparison.OrdinalIgnoreCase);

    // --- the table ------------------------------------------------------------------------

    private static (string, List<string>) CampsLine()
    {
        // Legendary traders are left out here; their places are counted separately as legendary
        // spots below.
        var problems = new List<string>();
        var catalogue = TraderRegistry.Traders.Where(t => !t.IsLegendary).ToList();
        // A client only knows the camps once the server's list has arrived.
        var server = MultiplayerNetwork.IsServerAuthority;
        // A client that has neither the server's list nor any camp found in its own world returns
        // early; no Count is recorded, so Counts has no Camps entry then.
        if (!server && !TraderLocationDirectory.HasServerList && TraderLocationDirectory.FromWorld().Count == 0)
            return ("Camps: n/a (the server's list of camps has not arrived) / Legendary spots: server only", problems);
        var missing = catalogue.Where(t => !TraderLocationDirectory.TryGet(t.Id, out _)).Select(t => t.Name).ToList();
        // Every missing trader is named in one problem, so the compacting step keeps them together
        // as one line.
        Count("Camps", catalogue.Count - missing.Count, catalogue.Count); if (missing.Count > 0) problems.Add(string.Join(", ", missing) + ": no place in this world (the camps were not placed: no room, or a world made before they were added)");
        var placement = "Camps: " + (catalogue.Count - missing.Count) + "/" + catalogue.Count + (missing.Count > 0 ? " (missing: " + string.Join(", ", missing) + ")" : "");
        // Only the server adds the note from ExistingWorldCampGeneration, and only when a camp is
        // missing.
        if (server && missing.Count > 0) placement += ExistingWorldCampGeneration.SearchNote();
        // Only lines with these three prefixes become problems; an exception from the placement
        // check is dropped so the rest of the row still reports.
        try { foreach (var line in TraderPlacementCheck.Report()) { if (line.StartsWith("VIOLATION", StringComparison.Ordinal) || line.StartsWith("LAVA CAMP", StringComparison.Ordinal) || line.StartsWith("WET CAMP", StringComparison.Ordinal)) problems.Add(line); } }
        catch (Exception) { }
        if (server)
        {
            // What the camp watchdog found
            foreach (var p in CampWatchdog.Problems()) problems.Add(p);
        }
        var sites = "server only";
        if (server && ZoneSystem.instance != null)
        {
            // Counts location instances whose prefab name starts with the legendary-site prefix; a
            // null location counts as an empty name and is not counted.
            var count = ZoneSystem.instance.m_locationInstances.Values.Count(i => (i.m_location?.m_prefabName ?? "").StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal));
            sites = count + "/" + LegendarySites;
            Count("Legendary spots", count, LegendarySites);
        }
        // Marks the count as possibly incomplete while the watchdog's first pass is still running.
        if (server && !CampWatchdog.FirstPassDone) placement += " (the camp watchdog had not finished)";
        return (placement + " / Legendary spots: " + sites, problems);
    }

    /// <summary>
    /// The wanted number of legendary spots; the count above is not clamped to it.
    /// </summary>
    internal const int LegendarySites = 16;

    private static (string, List<string>) QuestsLine(ContentCheck.Result r)
    {
        var shops = new List<string>();
        var problems = new List<string>();
        // The content check's quest notes, or an empty list when it filed none.
        var note = r.Issues.TryGetValue("Quests", out var n) ? n : new List<string>();
        var wrong = new List<(string Line, List<string> Where)>();
        // Grouping keeps catalogue order inside each trader, so pos is a quest's 1-based place in
        // its trader's list, not its id.
        foreach (var group in QuestCatalog.All.GroupBy(q => q.TraderId))
        {
            var good = new List<int>();
            var other = new List<(int N, string Line)>();
            var pos = 0;
            foreach (var quest in group)
            {
                pos++;
                if (!r.BadQuests.Contains(quest.Id)) { good.Add(pos); continue; }
                // Both forms are tried so that quest 1 does not match a note about quest 12; when
                // no note matches, the detail is "".
                var detail = note.FirstOrDefault(x => x.StartsWith("quest " + quest.Id + " ", StringComparison.Ordinal) || x.StartsWith("quest " + quest.Id + ":", StringComparison.Ordinal)) ?? "";
                // The detail is what follows the first "): ", else the first ": ", else the whole
                // note: "quest 7 (Hunt): no reward item" gives "no reward item".
                var cut = detail.IndexOf("): ", StringComparison.Ordinal);
                if (cut < 0) cut = detail.IndexOf(": ", StringComparison.Ordinal);
                detail = cut >= 0 ? detail[(cut + 2)..] : detail;
                other.Add((pos, detail));
            }
            // One line per problem detail, naming the positions it stands at
            foreach (var same in other.GroupBy(b => b.Line))
            {
                // wrong is shared across traders, so one detail found at two traders becomes one
                // problem, such as "TraderA 2, 5; TraderB 3 - no reward item".
                var kept = wrong.FirstOrDefault(x => x.Line == same.Key);
                if (kept.Where == null) wrong.Add(kept = (same.Key, new List<string>()));
                kept.Where.Add(TraderName(group.Key) + " " + string.Join(", ", same.Select(b => b.N)));
            }
            if (good.Count > 0) shops.Add(TraderName(group.Key) + " " + Ranges(good) + " Good");
        }
        // A problem with an empty detail is written as its positions only.
        foreach (var w in wrong) problems.Add(string.Join("; ", w.Where) + (w.Line.Length > 0 ? " - " + w.Line : ""));
        // Whatever could not be filed by trader comes after the shops.
        foreach (var line in note.Where(x => !x.StartsWith("quest ", StringComparison.Ordinal))) problems.Add(line);
        Count("Quests", QuestCatalog.All.Count(q => !r.BadQuests.Contains(q.Id)), QuestCatalog.All.Count());
        // Records the number of distinct trader ids with a wanted value of zero.
        Count("Traders", QuestCatalog.All.Select(q => q.TraderId).Distinct().Count(), 0);
        return ("Quests: " + (shops.Count > 0 ? string.Join(" · ", shops) : "none Good"), problems);
    }

    private static (string, List<string>) DungeonsLine(ContentCheck.Result r)
    {
        var pieces = new List<string>();
        // Replace removes every "d_" in the name, not only a leading one.
        foreach (var t in ContentCheck.TemplateNames) if (!r.BadItems.Contains(t)) pieces.Add(t.Replace("d_", "") + " Good");
        var note = r.Issues.TryGetValue("Dungeons", out var n) ? new List<string>(n) : new List<string>();
        var all = r.Dungeons;
        // A registered dungeon counts as missing when its Id is among the bad items; the total
        // comes from the content check.
        var missing = TraderDungeonApi.All().Count(d => r.BadItems.Contains(d.Id));
        pieces.Add("registered " + (all - missing) + "/" + all);
        Count("Dungeons", ContentCheck.TemplateNames.Count(t => !r.BadItems.Contains(t)), ContentCheck.TemplateNames.Length);
        Count("Registered", all - missing, all);
        return ("Dungeons: " + string.Join(" · ", pieces), note);
    }

    private static (string, List<string>) RecipesLine()
    {
        var problems = new List<string>();
        var db = ObjectDB.instance;
        // Before the item database exists nothing can be compared, so the row reports n/a with no
        // Count entry.
        if (db == null) return ("Recipes: n/a (the item database is not up yet)", problems);
        if (RecipesExpected.Count == 0) return ("Recipes: n/a (none registered in this session)", problems);
        var found = 0;
        // Grouped by crafted item, so the expected count per item is the number of RecipeTried
        // calls that named it.
        foreach (var group in RecipesExpected.GroupBy(e => e.Item))
        {
            // Matches every recipe in the database that crafts this item, including recipes from
            // the base game or other mods.
            var matching = db.m_recipes.Where(x => x != null && x.m_item != null && x.m_item.name == group.Key).ToList();
            var expected = group.Count();
            // With fewer recipes than expected, only the shortfall is reported and the found ones
            // are counted without being inspected.
            if (matching.Count < expected) { problems.Add($"{group.Key}: {expected - matching.Count} of {expected} recipe(s) not in the game{Suspects()}"); found += matching.Count; continue; }
            // Every matching recipe is inspected, so found can exceed the expected count; the
            // Math.Min below keeps the shown result at or under the total, e.g. 3 good matches for
            // 2 expected counts 2.
            foreach (var recipe in matching)
            {
                var issues = new List<string>();
                if (recipe.m_resources == null || recipe.m_resources.Length == 0) issues.Add("no ingredients");
                else foreach (var req in recipe.m_resources) if (req == null || req.m_resItem == null) { issues.Add("an ingredient is missing from the game"); break; }
                if (recipe.m_craftingStation == null) issues.Add("its crafting station is missing");
                if (!recipe.m_enabled) issues.Add("it is disabled");
                if (issues.Count == 0) found++; else problems.Add($"{recipe.name} ({group.Key}): " + string.Join(", ", issues) + Suspects());
            }
        }
        foreach (var rejected in RecipesRejected) problems.Add("rejected at registration - " + rejected);
        Count("Recipes", Math.Min(found, RecipesExpected.Count), RecipesExpected.Count);
        return ($"Recipes: {Math.Min(found, RecipesExpected.Count)}/{RecipesExpected.Count} Good", problems);
    }

    private static (string, List<string>) ItemsLine(ContentCheck.Result r, string category, string label)
    {
        // The total comes from the content check; missing counts bad items that ItemCategory files
        // under this category, so a bad item filed elsewhere is counted in that other row.
        var all = r.Total.TryGetValue(category, out var total) ? total : 0;
        var missing = r.BadItems.Count(n => ItemCategory(n) == category);
        var problems = r.Issues.TryGetValue(category, out var finds) ? new List<string>(finds) : new List<string>();
        Count(label, all - missing, all);
        return ($"{label}: {all - missing}/{all} Good", problems);
    }

    // Every item declared as a quest item.
    private static (string, List<string>) QuestItemsLine(ContentCheck.Result r)
    {
        var prefabs = ItemKit.Declared.Where(p => p.Value == ItemRole.Quest).Select(p => p.Key).ToList();
        // Only meaningful once the item database is up; before that MissingItems returns an empty
        // list.
        var missing = MissingItems(prefabs);
        var problems = r.Issues.TryGetValue("Quest items", out var finds) ? new List<string>(finds) : new List<string>();
        // Each Insert(0) goes to the front, so the missing items come before the content check's
        // findings, in reverse order.
        foreach (var m in missing) problems.Insert(0, m + " is not in the game" + Suspects());
        var bad = r.BadItems.Count(n => ItemCategory(n) == "Quest items");
        Count("Quest items", prefabs.Count - missing.Count - bad, prefabs.Count);
        return ($"Quest items: {prefabs.Count - missing.Count - bad}/{prefabs.Count} Good", problems);
    }

    private static List<string> MissingItems(IEnumerable<string> prefabs)
    {
        var db = ObjectDB.instance;
        // A null database gives no missing items, so a row built too early shows nothing missing
        // instead of everything missing.
        return db == null ? new List<string>() : prefabs.Where(p => db.GetItemPrefab(p) == null).ToList();
    }

    private static (string, List<string>) FoodLine(ContentCheck.Result r)
    {
        // Three tiers for every dish: 10 dishes give 30 prefabs.
        var prefabs = FoodCatalog.All.SelectMany(d => new[] { 1, 2, 3 }.Select(t => d.WithTier(t).Prefab)).ToList();
        var missing = MissingItems(prefabs);
        var problems = r.Issues.TryGetValue("Food", out var finds) ? new List<string>(finds) : new List<string>();
        foreach (var m in missing) problems.Insert(0, m + " is not in the game" + Suspects());
        var bad = r.BadItems.Count(n => ItemCategory(n) == "Food");
        Count("Food", prefabs.Count - missing.Count - bad, prefabs.Count);
        return ($"Food: {prefabs.Count - missing.Count - bad}/{prefabs.Count} Good", problems);
    }

    private static (string, List<string>) GardenLine(ContentCheck.Result r)
    {
        var prefabs = GardenObjects.Ids.Select(i => "IT_" + i).Concat(PlantCatalog.Items.Select(p => p.Prefab)).ToList();
        var missing = MissingItems(prefabs);
        var problems = r.Issues.TryGetValue("Garden", out var finds) ? new List<string>(finds) : new List<string>();
        foreach (var m in missing) problems.Insert(0, m + " is not in the game" + Suspects());
        // 6 crop pieces and 8 machines
        var pieces = Plants.Pieces + GardenObjects.Pieces;
        var wantedPieces = 14;
        // Example: 6 crops and 7 machines make 13, reported as "1 garden piece(s) were not
        // registered (crops 6/6, machines 7/8)".
        if (pieces < wantedPieces) problems.Add($"{wantedPieces - pieces} garden piece(s) were not registered (crops {Plants.Pieces}/6, machines {GardenObjects.Pieces}/8)");
        var bad = r.BadItems.Count(n => ItemCategory(n) == "Garden");
        Count("Garden", prefabs.Count - missing.Count - bad, prefabs.Count);
        // A count above 14 is shown as 14.
        Count("Garden pieces", Math.Min(pieces, wantedPieces), wantedPieces);
        return ($"Garden: items {prefabs.Count - missing.Count - bad}/{prefabs.Count} · pieces {Math.Min(pieces, wantedPieces)}/{wantedPieces} Good", problems);
    }

    private static (string, List<string>) ShipsLine(ContentCheck.Result r)
    {
        // One prefab per part, variant and biome (tier 1), plus the repair kit.
        var prefabs = ShipUpgrades.All().Select(u => new ShipUpgrade(u.Part, u.Variant, 1, u.Biome).Prefab).Append("IT_ShipRepairKit").Distinct().ToList();
        var missing = MissingItems(prefabs);
        var problems = r.Issues.TryGetValue("Ships", out var finds) ? new List<string>(finds) : new List<string>();
        foreach (var m in missing) problems.Insert(0, m + " is not in the game" + Suspects());
        var bad = r.BadItems.Count(n => ItemCategory(n) == "Ships");
        Count("Ships", prefabs.Count - missing.Count - bad, prefabs.Count);
        return ($"Ships: {prefabs.Count - missing.Count - bad}/{prefabs.Count} Good", problems);
    }

    private static (string, List<string>) ScrollsLine(ContentCheck.Result r)
    {
        var db = ObjectDB.instance;
        // Ids are lower-cased and made distinct, so an id in both the enhancement and ward lists
        // counts once.
        var prefabs = EnhancementScrollItems.Enabled.Concat(WardScrolls.Ids).Select(i => i.ToLowerInvariant()).Distinct().ToList();
        var problems = r.Issues.TryGetValue("Scrolls", out var finds) ? new List<string>(finds) : new List<string>();
        // Item names are built from the ids through EnhancementScrollItems.PrefabName; the ids
        // themselves are used for the effect check.
        var missing = MissingItems(prefabs.Select(EnhancementScrollItems.PrefabName));
        foreach (var m in missing) problems.Insert(0, m + " is not in the game" + Suspects());
        // Checked only once the item database exists; the "rested" id is exempt from this check.
        if (db != null) foreach (var id in prefabs) if (id != "rested" && !EnhancementStatusRegistry.IsRegistered(id)) problems.Add("the effect of the scroll " + id + " was not registered (the scroll would do nothing)");
        var bad = r.BadItems.Count(n => ItemCategory(n) == "Scrolls");
        Count("Scrolls", prefabs.Count - missing.Count - bad, prefabs.Count);
        return ($"Scrolls: {prefabs.Count - missing.Count - bad}/{prefabs.Count} Good", problems);
    }

    private static (string, List<string>) TranslationsLine()
    {
        var problems = new List<string>();
        // Tr.Info returns the language in use and sets the number of lines loaded for it.
        var where = Tr.Info(out var lines);
        if (where == "English") return ("Translations: English (built in)", problems);
        // A language with zero lines is a problem, and the row then has no " Good".
        if (lines == 0) problems.Add(where + " has no table: the texts stay English");
        return ($"Translations: {where} {lines} lines" + (lines > 0 ? " Good" : ""), problems);
    }

    private static string NoteAbout(string file)
    {
        lock (NotesGate)
        {
            // The last note with the prefix wins, and trailing periods are cut: "State file X:
            // read from the world save." gives "read from the world save".
            var prefix = "State file " + file + ": ";
            var note = StateNotes.LastOrDefault(n => n.StartsWith(prefix, StringComparison.Ordinal));
            return note == null ? "" : note.Substring(prefix.Length).TrimEnd('.');
        }
    }

    // What was read of the reputation state.
    internal sealed class ReputationInfo { internal int Lines, Entries, Here; internal string WorldId; internal bool Pending, NewWorld; internal Dictionary<string, int> ByWorld = new Dictionary<string, int>(); }
    /// <summary>
    /// Only the server reports numbers; WorldCounts is called first with its exceptions dropped,
    /// and then ReputationRead is read.
    /// </summary>
    private static (string, List<string>) ReputationLine()
    {
        var problems = new List<string>();
        // The numbers are kept on the server.
        if (!MultiplayerNetwork.IsServerAuthority) return ("Reputation: held by the server", problems);
        try { TraderReputation.WorldCounts(); } catch (Exception) { }
        var rd = ReputationRead;
        if (rd == null) return ("Reputation: not read yet", problems);
        var about = NoteAbout("ImmersiveTrader-reputation.txt");
        var line = $"Reputation: {rd.Here} entries for this world (id {rd.WorldId ?? "?"}), {rd.Entries} in all, loaded from " + (about.Length > 0 ? about : "the files");
        // Reported only when the world id is known, this world has no entries, other world ids do,
        // and the world is not new.
        if (rd.WorldId != null && rd.Here == 0 && rd.ByWorld.Count > 0 && !rd.NewWorld)
            problems.Add("this world (id " + rd.WorldId + ") has no entries; the state has entries only under other world ids ("
                + string.Join(", ", rd.ByWorld.Select(p => p.Key + "=" + p.Value)) + "); they are read for this world too when the world name is the same");
        // Pending is a separate notice and can appear together with the mismatch above.
        if (rd.Pending) problems.Add("the reputation was read before the world was loaded: the world's copy is merged as soon as it is");
        return (line, problems);
    }

    // State: each file for itself. The check reads the same disk the mod reads.
    private static (string, List<string>) StateLine()
    {
        var problems = new List<string>();
        if (!MultiplayerNetwork.IsServerAuthority) return ("State: server only", problems);
        // Each line describes one place; lines containing ": data " are the places that hold data
        // and are counted as files.
        var found = StateFile.Describe("ImmersiveTrader");
        var locations = found.Count(l => l.Contains(": data "));
        // Lines mentioning WARNING or unreadable become one-line problems.
        foreach (var l in found) if (l.Contains("WARNING") || l.Contains("unreadable")) problems.Add(One(l));
        var copied = found.Any(l => l.Contains("world:") && l.Contains("inside the world save"));
        // The reputation file's note is left out here because ReputationLine shows it; " Good" is
        // added only when no line was a problem.
        lock (NotesGate) { var rest = string.Join(" · ", StateNotes.Where(n => !n.StartsWith("State file ImmersiveTrader-reputation.txt: ", StringComparison.Ordinal)).Select(One)); return ($"State: {locations} file(s)" + (copied ? " · world copy" : "") + (rest.Length > 0 ? " · " + rest : "") + (problems.Count == 0 ? " Good" : ""), problems); }
    }

    // Config. An entry the mod could not apply is no finding: the mod works without it.
    private static (string, List<string>) ConfigLine()
    {
        string rest;
        lock (NotesGate) rest = string.Join(" · ", ConfigNotes.Select(One));
        // Always ends in " Good" and returns no problems, whatever the notes say.
        return ("Config: " + (rest.Length > 0 ? rest : "defaults, nothing changed") + " Good", new List<string>());
    }

    internal static List<string> SeenWhilePlaying()
    {
        // A copy is returned, so the caller can go through it while new findings are added.
        lock (NotesGate) return new List<string>(Findings);
    }

    // A problem found by the mod while playing. The same one is written once, with the steps to report it.
    internal static void Finding(string text)
    {
        // At most 20 distinct findings; a repeat or one over the cap returns here and is not
        // logged again.
        lock (NotesGate) { if (Findings.Count >= 20 || Findings.Contains(text)) return; Findings.Add(text); }
        Plugin.Log.LogWarning("Run time: " + text);
        // The help steps follow every new finding in the log.
        foreach (var step in HelpLines()) Plugin.Log.LogWarning(step);
    }

    private static (string, List<string>) RunTimeLine()
    {
        List<string> seen;
        lock (NotesGate) seen = new List<string>(Findings);
        // The findings themselves become the row's problems, so each is listed under "Run time" as
        // well.
        return (seen.Count == 0 ? "Run time: nothing seen Good" : $"Run time: {seen.Count} possible corruption(s) seen while playing", seen);
    }

    internal static List<string> HelpLines()
    {
        // The BepInEx root folder, the same folder the details file is written to.
        var folder = Paths.BepInExRootPath;
        var lines = new List<string>();
        lines.Add("ImmersiveTrader found something that another mod may have broken. WHAT TO DO:");
        lines.Add("  1. In the game open the console (F5), type   telnerix report   and press Enter.");
        // Path.GetFileNameWithoutExtension turns the name into "Gardemex-report".
        lines.Add("  2. Send the files " + Path.GetFileNameWithoutExtension("Gardemex-report.txt") + " and LogOutput from the folder " + folder + " on the TelnerixMODS Discord (https://community.example/invite) and say what happened.");
        return lines;
    }

    // The other mods: how many, which known ones, which patch the same methods, and where a patch of theirs can clash with ours.
    private static (string, List<string>) ModsLine()
    {
        var problems = new List<string>();
        // The count includes this mod.
        var loaded = Chainloader.PluginInfos.Count;
        var known = new List<string>();
        // A known mod is an entry of Compat.Table whose Does has an "ImmersiveTrader" key and
        // which Compat.Installed reports as present.
        foreach (var k in Compat.Table)
            if (k.Does != null && k.Does.ContainsKey("ImmersiveTrader") && Compat.Installed(k, out _)) known.Add(k.Name);
        var shared = new SortedDictionary<string, int>(StringComparer.Ordinal);
        try
        {
            // For each foreign owner, counts the methods that this mod also patches; any Harmony
            // error leaves the counts as far as they got.
            foreach (var method in Harmony.GetAllPatchedMethods().ToList())
            {
                var info = Harmony.GetPatchInfo(method);
                if (info == null || !info.Owners.Contains("welbevik.immersivetrader")) continue;
                foreach (var owner in info.Owners.Where(IsForeign)) shared[owner] = shared.TryGetValue(owner, out var n) ? n + 1 : 1;
            }
        }
        catch (Exception) { }
        foreach (var plugin in Chainloader.PluginInfos.Values)
        {
            var id = (plugin.Metadata?.GUID + " " + plugin.Metadata?.Name).ToLowerInvariant();
            // The GUID and name are joined and lower-cased, so the check matches either field.
            if (id.Contains("zen") && id.Contains("modlib")) problems.Add("Zen.ModLib takes Shift+E: the trader quest window may not open with it (the Quest Log key still works)");
        }
        var before = problems.Count;
        try { problems.AddRange(ClashLines()); }
        catch (Exception e) { problems.Add("the check of the other mods' patches failed - " + One(e.Message)); }
        // The lines added by ClashLines, one per foreign owner; the failure line from the catch
        // also counts here.
        var clashes = problems.Count - before;
        // "conflicts 0" appears only when the row has no problems at all.
        return ($"Mods: {loaded} loaded"
            + (known.Count > 0 ? " · known: " + string.Join(", ", known) : "")
            + (shared.Count > 0 ? " · patching the same methods as we do: " + string.Join(", ", shared.OrderByDescending(p => p.Value).Select(p => p.Key + " " + p.Value)) : "")
            + (clashes > 0 ? $" · possible clashes: {clashes} mod(s) (one yellow line each, with the methods)" : "")
            + (problems.Count == 0 ? " · conflicts 0" : ""), problems);
    }

    // One line per other mod whose prefix can skip ours or whose transpiler rewrites the same method, with the methods.
    private static List<string> ClashLines()
    {
        var byOwner = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var method in Harmony.GetAllPatchedMethods().ToList())
        {
            var info = Harmony.GetPatchInfo(method);
            if (info == null) continue;
            // Only methods where this mod has a prefix or a transpiler are looked at; methods
            // where it has only postfixes never give a clash.
            var ourPrefix = info.Prefixes.Any(p => p.owner == "welbevik.immersivetrader");
            var ourTranspiler = info.Transpilers.Any(p => p.owner == "welbevik.immersivetrader");
            if (!ourPrefix && !ourTranspiler) continue;
            var where = (method.DeclaringType != null ? method.DeclaringType.Name : "?") + "." + method.Name;
            foreach (var owner in info.Owners.Where(IsForeign).Distinct())
            {
                var why = new List<string>();
                // A foreign prefix returning bool is what this row treats as able to skip ours.
                if (ourPrefix && info.Prefixes.Any(p => p.owner == owner && p.PatchMethod != null && p.PatchMethod.ReturnType == typeof(bool))) why.Add("its prefix can skip ours");
                if (ourTranspiler && info.Transpilers.Any(p => p.owner == owner)) why.Add("both rewrite the code");
                if (why.Count == 0) continue;
                if (!byOwner.TryGetValue(owner, out var methods)) byOwner[owner] = methods = new List<string>();
                methods.Add(where + " (" + string.Join(", ", why) + ")");
            }
        }
        var lines = new List<string>();
        // Owners with the most methods come first, ties sorted by GUID; each line carries
        // ClashText so NeedsHelp ignores it.
        foreach (var kv in byOwner.OrderByDescending(p => p.Value.Count).ThenBy(p => p.Key, StringComparer.Ordinal)) lines.Add(kv.Key + ClashText + string.Join(", ", kv.Value));
        return lines;
    }

    // Which other mods have a patch on the given methods: the same list of names, used wherever a part was refused or went wrong.
    internal static string PatchedBy(params (Type Type, string Method)[] methods)
    {
        // A SortedSet gives the names sorted and once each; a method that cannot be found or has
        // no patches is skipped, and any exception gives "".
        try
        {
            var owners = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var (type, name) in methods)
            {
                var method = AccessTools.Method(type, name);
                var info = method != null ? Harmony.GetPatchInfo(method) : null;
                if (info == null) continue;
                foreach (var owner in info.Owners) if (IsForeign(owner)) owners.Add(owner);
            }
            return owners.Count == 0 ? "" : " (patched by: " + string.Join(", ", owners) + ")";
        }
        catch (Exception) { return ""; }
    }

    // The GUID of the mod a type belongs to, when BepInEx knows it.
    internal static string PluginOf(Type type)
    {
        // Matches plugins by assembly and returns the first one in the same assembly; a missing
        // GUID falls back to the assembly name, and no match or an exception gives null.
        try
        {
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && info.Instance.GetType().Assembly == type.Assembly) return info.Metadata?.GUID ?? type.Assembly.GetName().Name;
        }
        catch (Exception) { }
        return null;
    }
}
