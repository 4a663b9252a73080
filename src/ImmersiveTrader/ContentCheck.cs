/*
 * Checks this mod's content against the running game and collects the results in one Result: its
 * own items in the ObjectDB, the quest catalog's item, creature and place references, and the
 * dungeon templates and registered dungeons. Run and Dump each call the item, quest and dungeon
 * checks through Safe, so one part that throws becomes a failure line and the remaining parts
 * still run; Dump also records foreign quest-flagged items and a tab-separated line per entry.
 * Both store their result in Last, which Report and the console Command read. A Harmony postfix on
 * ZNetScene.Awake schedules a Runner coroutine that waits for world generation and readiness
 * before one logged Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using ObriNia.Dungeons;
using ImmersiveTrader.Quests;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class ContentCheck
    {
        /// <summary>
        /// The most recent result from Run or Dump; null until one of them has finished in this
        /// session. Report prints a placeholder line while it is null.
        /// </summary>
        internal static Result Last;

        /// <summary>
        /// Shown by Report in place of any results while Generating is true.
        /// </summary>
        internal const string GeneratingLine = "The world is still generating its locations - check again later.";
        /// <summary>
        /// Seconds the Runner waits for WorldReady, counted from scheduling and including its first
        /// 25-second delay but not the time spent waiting for generation; after that the check runs
        /// anyway.
        /// </summary>
        internal const float ReadyTimeout = 120f;

        /// <summary>
        /// Name prefixes that mark a prefab as this mod's; Ours tests them case-sensitively.
        /// </summary>
        private static readonly string[] OurPrefixes = new string[] { "IT_", "ImmersiveTrader_", "ITD_" };
        /// <summary>
        /// Blueprint names that DungeonsCheck looks up and checks.
        /// </summary>
        private static readonly string[] Templates = new string[] { "d_crypt", "d_swamp", "d_chasm", "d_ice" };
        
        /// <summary>
        /// Records one failure three ways: in the flat Fail list, in the per-category Issues list
        /// (created on first use), and, when a subject is given, in BadQuests for the "Quests"
        /// category or in BadItems for any other category, "Dungeons" included.
        /// </summary>
        private static void Fail(Result r, string category, string subject, string text)
        {
            r.Fail.Add(text);
            if (!r.Issues.TryGetValue(category, out var l)) r.Issues[category] = l = new();
            l.Add(text);
            if (subject != null)
            {
                if (category == "Quests") r.BadQuests.Add(subject);
                else r.BadItems.Add(subject);
            }
        }

        internal static string[] TemplateNames { get { return Templates; } }

        // Our own prefixes.
        private static bool Ours(string name)
        {
            // Ordinal, so "it_sword" does not match "IT_"; a null name is never ours.
            return name != null && OurPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
        }

        internal static bool Generating
        {
            get
            {
                try
                {
                    // Only an authority that generates locations itself can be "generating";
                    // clients always read false. Any exception also reads as false, so a failed
                    // probe never holds up the Runner.
                    return MultiplayerNetwork.IsServerAuthority && ZoneSystem.instance != null && !ZoneSystem.instance.LocationsGenerated;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        internal static bool WorldReady()
        {
            try
            {
                // On the authority, readiness means the camp watchdog's first pass has finished;
                // on a client, a local player exists and the server's trader location list has
                // arrived.
                if (MultiplayerNetwork.IsServerAuthority) return CampWatchdog.FirstPassDone;
                return Player.m_localPlayer != null && TraderLocationDirectory.HasServerList;
            }
            catch (Exception)
            {
                // An exception counts as ready so the Runner does not wait out its full timeout
                // because of a failed probe.
                return true;
            }
        }

        // Runs the whole check and keeps its result where the status and the command can read it.
        internal static Result Run(bool log)
        {
            // Local wall-clock time, shown by Report as "at HH:mm:ss".
            var r = new Result { Stamp = DateTime.Now.ToString("HH:mm:ss") };
            // Passing null as the dump list makes each check collect counts and failures only,
            // without dump lines.
            Safe(r, "items", () => Items(r, null));
            Safe(r, "quests", () => QuestsCheck(r, null));
            Safe(r, "dungeons", () => DungeonsCheck(r, null));
            Last = r;
            // Only the Runner asks for logging; the console command publishes on its own.
            if (log) Write(r);
            return r;
        }

        // One part of the check on its own.
        private static void Safe(Result r, string part, Action run)
        {
            try { run(); }
            catch (Exception ex) { Fail(r, part == "quests" ? "Quests" : part == "dungeons" ? "Dungeons" : "Items", null, "the " + part + " check itself failed: " + ex.Message); }
        }

        private static void Write(Result r)
        {
            // The false flag here is the logged path; Command publishes with true.
            WorldCheck.Publish(r, false);
            // The summary line goes to the log only when the IT_CONTENT_DUMP environment variable
            // is exactly "1".
            if (Environment.GetEnvironmentVariable("IT_CONTENT_DUMP") == "1")
                Plugin.Log.Check(string.Format("[ContentCheck] {0} items, {1} quests ({2} objectives), {3} templates ({4} prefabs), {5} dungeons: {6} FAIL, {7} warn.",
                                               r.Items, r.Quests, r.Objectives, r.Templates, r.TemplatePrefabs, r.Dungeons, r.Fail.Count, r.Warn.Count));
        }

        // ---------- items ----------

        private static void Items(Result r, List<string> dump)
        {
            // Without an ObjectDB nothing can be checked, so this is a warning, not a failure, and
            // the item counts stay at zero.
            var ot = ObjectDB.instance;
            if (ot == null) { r.Warn.Add("items: ObjectDB is not there yet"); return; }
            var zn = ZNetScene.instance;
            // A negative value means no reference layer was found, and the Default-layer collider
            // warning below is then skipped.
            var plain = WorldItemPhysics.ReferenceItemLayer();
            // Prefab names used as creature equipment; those items are exempt from the icon,
            // ZNetView, scene-list, Rigidbody and role rules, since they are not meant to be
            // dropped or carried by players.
            var gear = CreatureGear();
            var seen = new HashSet<string>();
            foreach (var go in ot.m_items)
            {
                if (go == null || !Ours(go.name)) continue;
                r.Items++;
                var part = WorldCheck.ItemCategory(go.name);
                // Counts items per category; e.g. three Food items in a row leave Total["Food"] at
                // 3.
                r.Total[part] = r.Total.TryGetValue(part, out var n) ? n + 1 : 1;
                var is_held = gear.Contains(go.name);
                // The second and every later copy of a name fails; the first one passes.
                if (!seen.Add(go.name)) Fail(r, part, go.name, "item " + go.name + ": two items in the ObjectDB with this name");
                // Any of these five characters in a name fails the item.
                if (go.name.IndexOfAny(new[] { ' ', '(', ')', '[', ']' }) >= 0)
                    Fail(r, part, go.name, "item " + go.name + ": the name has a space or a bracket (the game cuts a prefab name there)");
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    Fail(r, part, go.name, "item " + go.name + ": no ItemDrop");
                    // The remaining rules all read the shared item data, so an item without it
                    // stops here.
                    continue;
                }
                var sh = drop.m_itemData.m_shared;
                var has_icon = sh.m_icons != null && sh.m_icons.Length > 0 && sh.m_icons[0] != null;
                if (!has_icon && !is_held) Fail(r, part, go.name, "item " + go.name + ": no icon (an empty icon list crashes the inventory every frame)");
                if (string.IsNullOrEmpty(sh.m_name)) Fail(r, part, go.name, "item " + go.name + ": no name");
                if (go.GetComponent<ZNetView>() == null && !is_held)
                    Fail(r, part, go.name, "item " + go.name + ": no ZNetView (it cannot be dropped in the world)");
                if (zn != null && zn.GetPrefab(go.name) == null && !is_held)
                    Fail(r, part, go.name, "item " + go.name + ": not in the scene's prefab list (it cannot be spawned or dropped)");
                // Only items the category helper files as "Food" need a positive sum of health,
                // stamina and Eitr.
                if (part == "Food" && sh.m_food + sh.m_foodStamina + sh.m_foodEitr <= 0f)
                    Fail(r, part, go.name, "item " + go.name + ": a food with no health, stamina or Eitr");
                if (sh.m_maxStackSize < 1) Fail(r, part, go.name, string.Format("item {0}: stack size {1}", go.name, sh.m_maxStackSize));
                var cols = go.GetComponentsInChildren<Collider>(true);
                var solid = cols.Count(c => !c.isTrigger);
                // Warns only when a non-trigger collider sits on a layer other than the reference
                // item layer and that layer is named "Default".
                if (plain >= 0 && cols.Any(c => !c.isTrigger && c.gameObject.layer != plain && LayerMask.LayerToName(c.gameObject.layer) == "Default"))
                    r.Warn.Add("item " + go.name + ": a solid collider on the Default layer (players push it about like a loose box; a plain item is on '" + LayerMask.LayerToName(plain) + "')");
                // Trigger colliders do not count as solid, so a prefab with only triggers and a
                // Rigidbody warns.
                if (solid == 0 && go.GetComponent<Rigidbody>() != null && !is_held)
                    r.Warn.Add("item " + go.name + ": a Rigidbody but no solid collider (it falls through the ground)");
                // "-" in the dump means the role was not checked: a creature-held item or one
                // outside the quest rules.
                var role = "-";
                if (!is_held && ItemKit.BelongsToQuests(go.name))
                {
                    var mine = ItemKit.RoleOf(go.name, sh);
                    // An item inside the quest rules must have a declared role; without one it
                    // fails and the dump shows "UNDECLARED".
                    if (!ItemKit.TryDeclared(go.name, out var declared)) { Fail(r, part, go.name, "item " + go.name + ": no declared role (made without ItemKit.Apply/Declare: is it a quest item, carried by the quests, or loot?)"); role = "UNDECLARED"; }
                    else
                    {
                        role = declared.ToString();

                        // These three rules cross-check the declared role against the game's quest
                        // flag and against the role ItemKit.RoleOf derives; each mismatch is a
                        // separate failure, so one item can fail more than once.
                        if (declared == ItemRole.Quest && !sh.m_questItem) Fail(r, part, go.name, "item " + go.name + ": declared Quest but the game's quest flag is off");
                        if (declared != ItemRole.Quest && sh.m_questItem) Fail(r, part, go.name, string.Format("item {0}: declared {1} but the game's quest flag is on", go.name, declared));
                        if (mine != declared) Fail(r, part, go.name, string.Format("item {0}: declared {1}, the rules read it as {2}", go.name, declared, mine));
                    }
                }
                if (dump != null)
                {
                    // Without colliders the object's own layer is shown; otherwise the distinct
                    // collider layer names, sorted and joined with "/".
                    var layers = cols.Length == 0 ? LayerMask.LayerToName(go.layer) : string.Join("/", cols.Select(c => LayerMask.LayerToName(c.gameObject.layer)).Distinct().OrderBy(x => x));
                    // The "I" line; the colliders field reads solid+trigger, e.g. "2+1" for two
                    // solid colliders and one trigger.
                    dump.Add(string.Format("I\t{0}\tcreatureOnly={1}\trole={2}\ttype={3}\tquest={4}\tteleport={5}\tweight={6:0.##}\tstack={7}\tvalue={8}",
                                           go.name, is_held, role, sh.m_itemType, sh.m_questItem, sh.m_teleportable, sh.m_weight, sh.m_maxStackSize, sh.m_value)
                             + string.Format("\tlayer={0}\tcolliders={1}+{2}\trigidbody={3}\tznet={4}", layers, solid, cols.Length - solid, go.GetComponent<Rigidbody>() != null, go.GetComponent<ZNetView>() != null)
                             + "\ticon=" + (has_icon ? sh.m_icons[0].rect.width + "x" + sh.m_icons[0].rect.height : "none")
                             + "\tstatus=" + (sh.m_consumeStatusEffect != null ? sh.m_consumeStatusEffect.name : "-"));
                }
            }
        }
        // Every item that is not ours and carries the game's quest flag, so a third mod's quest
        // item (which cannot be thrown on the ground) is a line of the dump instead of a surprise
        // of the world. Ours are the list above.
        private static void ForeignQuestItems(List<string> dump)
        {
            var ot = ObjectDB.instance;
            if (ot == null || dump == null) return;
            foreach (var go in ot.m_items)
            {
                // Items inside the quest rules are skipped here, since the item check already
                // covers them.
                if (go == null || ItemKit.BelongsToQuests(go.name)) continue;
                var d = go.GetComponent<ItemDrop>();
                if (d?.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_questItem)
                    dump.Add("F\t" + go.name + "\tquest-flagged item outside the IT_ rules (it cannot be thrown on the ground)");
            }
        }

        // The prefabs that can be in a creature's hands.
        private static HashSet<string> CreatureGear()
        {
            // Ordinal, matching the exact names the item check looks up.
            var set = new HashSet<string>(StringComparer.Ordinal);
            var zn = ZNetScene.instance;
            if (zn == null) return set;
            foreach (var creature in zn.m_prefabs)
            {
                // Only prefabs with a Humanoid component can carry gear; every other prefab is
                // skipped.
                var h = creature != null ? creature.GetComponent<Humanoid>() : null;
                if (h == null) continue;
                Add(h.m_defaultItems); Add(h.m_randomWeapon); Add(h.m_randomArmor); Add(h.m_randomShield);
                if (h.m_randomSets != null)
                    foreach (var randomSet in h.m_randomSets)
                        if (randomSet != null) Add(randomSet.m_items);
                // A local function that adds each non-null prefab name of a list to the set; null
                // lists are ignored.
                void Add(GameObject[] list)
                {
                    if (list == null) return;
                    foreach (var p in list)
                        if (p != null) set.Add(p.name);
                }
            }
            return set;
        }

        // ---------- the rooms: prefabs ----------

        private static bool Stampable(string prefab)
        {
            // A blueprint prefab counts as buildable if any of these sources knows it, tried in
            // this order: the scene's prefab list, the ObjectDB items, piece bundles, water
            // sources, then location names.
            var zn = ZNetScene.instance;
            if (zn != null && zn.GetPrefab(prefab) != null) return true;
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null) return true;
            if (PieceBundle.Find(prefab) != null) return true;
            if (WaterSource.PrefabKnown(prefab)) return true;
            var zone = ZoneSystem.instance;
            if (zone != null)
                foreach (var p in zone.m_locations)
                    if (string.Equals(p.m_name, prefab, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool ItemThere(string prefab)
        {
            // An empty or null reference counts as present, so optional item fields on quests pass
            // unchecked.
            if (string.IsNullOrEmpty(prefab)) return true;
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        // ---------- the quests ----------

        private static void QuestsCheck(Result r, List<string> dump)
        {
            var ot = ObjectDB.instance;
            var zn = ZNetScene.instance;
            if (ot == null) { r.Warn.Add("quests: ObjectDB is not there yet"); return; }
            // Place checks read the server's world data, so they run only where ZNet reports a
            // server.
            var host = ZNet.instance != null && ZNet.instance.IsServer();
            foreach (var q in QuestCatalog.All)
            {
                r.Quests++;
                // Keys are "where + prefab", so the same item is reported at most once per place
                // in one quest, but again in a different place.
                var seenItems = new HashSet<string>();
                void Scan(string prefab, string where)
                {
                    if (string.IsNullOrEmpty(prefab) || !seenItems.Add(where + prefab)) return;
                    if (!ItemThere(prefab)) Fail(r, "Quests", q.Id, "quest " + q.Id + " (" + where + "): the item \"" + prefab + "\" does not exist");
                }
                foreach (var rw in q.Rewards) Scan(rw.Prefab, "reward");
                foreach (var gv in q.GiveOnAccept) Scan(gv.Prefab, "given on accept");
                for (var i = 0; i < q.Objectives.Count; i++)
                {
                    var o = q.Objectives[i];
                    r.Objectives++;
                    var which = "objective " + i + " " + o.Kind;
                    var item = which;
                    Scan(o.Item, item);
                    Scan(o.GiveItem, item);
                    Scan(o.NeedItem, item);
                    foreach (var need in o.Needs) Scan(need.Prefab, item);
                    // A creature to spawn that is missing from the scene is a failure; the named
                    // target creature below is only a warning.
                    foreach (var s in o.Spawns.Concat(o.Extras))
                        if (zn != null && zn.GetPrefab(s.Prefab) == null) Fail(r, "Quests", q.Id, "quest " + q.Id + " (" + which + "): the creature \"" + s.Prefab + "\" is not in the scene");
                    if (!string.IsNullOrEmpty(o.Creature))
                        if (zn != null && o.Kind != ObjectiveKind.KillCount && o.Kind != ObjectiveKind.KillTally && zn.GetPrefab(o.Creature) == null)
                            r.Warn.Add("quest " + q.Id + " (" + which + "): the creature \"" + o.Creature + "\" is not in the scene");
                    // Warns when a ReachNear objective's place key is not "t", except for the one
                    // quest id named here.
                    if (o.Kind == ObjectiveKind.ReachNear && o.PlaceKey != "t" && q.Id != "grelka_03_marble_caravan")
                        r.Warn.Add("quest " + q.Id + " (" + which + "): ReachNear reads its own key \"" + o.PlaceKey + "\"");
                }
                if (dump != null)
                    dump.Add(string.Format("Q\t{0}\ttrader={1}\tprereq={2}\trep={3}\tobjectives={4}\t", q.Id, q.TraderId, q.PreReqId, q.MinReputation, q.Objectives.Count)
                             + string.Join(",", q.Objectives.Select(o => o.Kind + (o.OwnSite ? "(" + o.SiteKey + ")" : "")))
                             + "\trewards=" + string.Join(",", q.Rewards.Select(x => x.Prefab + "x" + x.Amount)));
                
                // Place check, on the host (the list is the server's).
                if (host && QuestFind.HasOwnPlace(q.Id))
                {
                    // Fails only when the search reports done and found nothing; while it is still
                    // running there is no verdict.
                    var op = QuestFind.OwnPlace(q.Id, out var done);
                    if (done && op == null)
                        Fail(r, "Quests", q.Id, "quest " + q.Id + ": this world has no place for it ("
                                                + QuestFind.OwnPlaceLack(q.Id) + "), the quest cannot find its place");
                }
                else if (host && QuestWorld.NeedsBuilding(q.Id) && ZoneSystem.instance != null && WorldGenerator.instance != null)
                {
                    var spec = QuestFind.SpecOf(q.Id);
                    var qty = 0;
                    // Counts generated location instances whose prefab name matches the spec,
                    // exactly or as a substring (case-insensitive either way), and, when the spec
                    // names a biome, lies in that biome.
                    foreach (var in_ in ZoneSystem.instance.m_locationInstances.Values)
                    {
                        var l = in_;
                        var nm = l.m_location?.m_prefabName;
                        if (nm == null || !spec.Names.Any(x => spec.Exact ? string.Equals(nm, x, StringComparison.OrdinalIgnoreCase) : nm.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        if (spec.Biome != Heightmap.Biome.None && WorldGenerator.instance.GetBiome(l.m_position.x, l.m_position.z, 0.02f, false) != spec.Biome) continue;
                        qty++;
                    }
                    // Zero matches fail the quest; one or two only warn, e.g. two matching places
                    // give "only 2 ... in this world".
                    if (qty == 0) Fail(r, "Quests", q.Id, "quest " + q.Id + ": no " + string.Join("/", spec.Names) + (spec.Biome != Heightmap.Biome.None ? " in " + spec.Biome : "") + " in this world, the quest cannot find its place");
                    else if (qty < 3) r.Warn.Add(string.Format("quest {0}: only {1} {2} in {3} in this world", q.Id, qty, string.Join("/", spec.Names), spec.Biome));
                }
            }
        }

        // ---------- the dungeon templates ----------

        private static void DungeonsCheck(Result r, List<string> dump)
        {
            var zn = ZNetScene.instance;
            foreach (var name in Templates)
            {
                var file = Blueprints.Find(name);
                // A missing template fails and is skipped; it adds nothing to the template count.
                if (file == null) { Fail(r, "Dungeons", name, "dungeon template " + name + " is not in the DLL"); continue; }
                r.Templates++;
                var missing = new SortedSet<string>(StringComparer.Ordinal);
                var markers = new SortedDictionary<string, int>(StringComparer.Ordinal);
                var seen = new HashSet<string>();
                foreach (var t in file.Objects)
                {
                    // Marker objects are counted by kind and are not prefab-checked;
                    // "testdung_mark_X" counts under "x".
                    if (t.Prefab.StartsWith("testdung_mark_", StringComparison.OrdinalIgnoreCase))
                    {
                        var kind = t.Prefab.Substring("testdung_mark_".Length).ToLowerInvariant();
                        markers[kind] = markers.TryGetValue(kind, out var n) ? n + 1 : 1;
                        continue;
                    }
                    // Each distinct prefab is checked once per template; repeats are skipped.
                    if (!seen.Add(t.Prefab)) continue;
                    if (!Stampable(t.Prefab)) missing.Add(t.Prefab);
                }
                // Sums distinct prefabs per template, so one prefab used in two templates counts
                // twice.
                r.TemplatePrefabs += seen.Count;
                if (missing.Count > 0)
                    Fail(r, "Dungeons", name, string.Format("dungeon template {0}: {1} prefab(s) are not in the scene (the room would be built with holes): ", name, missing.Count) + string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? ", ..." : ""));
                if (dump != null) dump.Add(string.Format("T\t{0}\tobjects={1}\tprefabs={2}\tmarkers=", name, file.Objects.Count, seen.Count) + string.Join(",", markers.Select(p => p.Key + "x" + p.Value)));
            }
            foreach (var dg in TraderDungeonApi.All())
            {
                r.Dungeons++;
                // The trader id must match a registered trader exactly.
                if (!TraderRegistry.Traders.Any(t => t.Id == dg.TraderId)) Fail(r, "Dungeons", dg.Id, "dungeon " + dg.Id + ": the trader \"" + dg.TraderId + "\" does not exist");
                if (dg.StartAt == null) Fail(r, "Dungeons", dg.Id, "dungeon " + dg.Id + ": no way to start it");
                if (dump != null)
                    dump.Add(string.Format("D\t{0}\ttrader={1}\tminutes={2}\tcooldown={3}\treputations={4}", dg.Id, dg.TraderId, dg.DurationMinutes, dg.CurrentCooldownDays, string.Join(",", dg.LevelReputation ?? new int[0])));
            }
        }

        // ---------- the dump ----------

        // The whole check as text, for two dumps to be compared and told apart.
        internal static string Dump(out Result r)
        {
            // Same three checks as Run, plus the foreign quest-item scan, with every check filling
            // the shared line list.
            var res = new Result { Stamp = DateTime.Now.ToString("HH:mm:ss") };
            var d = new List<string>();
            Safe(res, "items", () => Items(res, d));
            Safe(res, "foreign quest items", () => ForeignQuestItems(d));
            Safe(res, "quests", () => QuestsCheck(res, d));
            Safe(res, "dungeons", () => DungeonsCheck(res, d));
            // A dump also replaces Last, so Report then shows the dump's result.
            Last = res; r = res;
            var sb = new StringBuilder();
            sb.AppendLine("# ImmersiveTrader 1.6.6 content dump (compare two dumps; a line that changed is a change in the content)");
            // Lines are sorted ordinally so their order does not follow ObjectDB or catalog order;
            // the I, F, Q, T and D prefixes keep each kind together. The header is written first
            // and is not sorted.
            foreach (var line in d.OrderBy(l => l, StringComparer.Ordinal)) sb.AppendLine(line);
            return sb.ToString();
        }

        internal static string WriteDump(out Result r)
        {
            var text = Dump(out r);
            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "IT-content-dump.txt");
            // Overwrites the file each time; UTF-8 without a byte-order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// "dump" as the first argument, in any case, writes the dump file; anything else runs a
        /// plain check without the log summary.
        /// </summary>
        internal static void Command(string[] rest, Terminal c)
        {
            Result r;
            if (rest.Length > 0 && rest[0].Equals("dump", StringComparison.OrdinalIgnoreCase))
            {
                var path = WriteDump(out r);
                WorldCheck.Publish(r, true);
                c.AddString("Content dump written: " + path);
            }
            else
            {
                r = Run(false);
                WorldCheck.Publish(r, true);
            }
            c.AddString(string.Format("Content check: {0} items, {1} quests ({2} objectives), {3} templates, {4} dungeons: {5} FAIL, {6} warn.",
                                      r.Items, r.Quests, r.Objectives, r.Templates, r.Dungeons, r.Fail.Count, r.Warn.Count));
            // The world check's lines and problems come before this check's own failures; help
            // lines only when the world check asks for them.
            if (WorldCheck.Last != null)
            {
                foreach (var line in WorldCheck.Last.Lines) c.AddString(line);
                foreach (var line in WorldCheck.Last.Problems) c.AddString(line);
                if (WorldCheck.Last.NeedsHelp)
                    foreach (var line in WorldCheck.HelpLines()) c.AddString(line);
                c.AddString("Everything in full: BepInEx\\ImmersiveTrader-check.txt");
            }
            foreach (var line in r.Fail) c.AddString("FAIL " + line);
            // Every failure is printed, but only the first 30 warnings, followed by a count of the
            // rest.
            foreach (var line in r.Warn.Take(30)) c.AddString("warn " + line);
            if (r.Warn.Count > 30) c.AddString("... " + (r.Warn.Count - 30) + " more warnings (in the log)");
        }

        /// <summary>
        /// Appends a section to a larger report: nothing but the generating line while locations
        /// are still generating, else the world check lines and the last result, with up to 20
        /// warnings.
        /// </summary>
        internal static void Report(StringBuilder sb)
        {
            sb.AppendLine("--- Content check (Immersive Trader) ---");
            if (Generating) { sb.AppendLine(GeneratingLine); sb.AppendLine(); return; }
            if (WorldCheck.Last != null)
                foreach (var line in WorldCheck.Last.Lines) sb.AppendLine(line);
            if (WorldCheck.Last != null)
                foreach (var line in WorldCheck.Last.Problems) sb.AppendLine(line);
            var fin = Last;
            if (fin == null) { sb.AppendLine("(not run yet in this session)"); }
            else
            {
                sb.AppendLine(string.Format("at {0}: {1} items, {2} quests ({3} objectives), {4} templates, {5} dungeons: {6} FAIL, {7} warn",
                                            fin.Stamp, fin.Items, fin.Quests, fin.Objectives, fin.Templates, fin.Dungeons, fin.Fail.Count, fin.Warn.Count));
                foreach (var line in fin.Fail) sb.AppendLine("FAIL " + line);
                foreach (var line in fin.Warn.Take(20)) sb.AppendLine("warn " + line);
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Counts and messages of one run. Fail and Warn are the flat lists; Issues groups failures
        /// by category; BadQuests and BadItems hold the subjects that failed; Total counts items
        /// per category.
        /// </summary>
        internal sealed class Result
        {
            internal int Items, Quests, Objectives, Templates, Dungeons, TemplatePrefabs, ItemWarnings;
            internal string Stamp = "";
            internal readonly List<string> Fail = new();
            internal readonly List<string> Warn = new();
            internal readonly Dictionary<string, List<string>> Issues = new();
            internal readonly HashSet<string> BadQuests = new();
            internal readonly HashSet<string> BadItems = new();
            internal readonly Dictionary<string, int> Total = new();
        }

        /// <summary>
        /// Runs after each ZNetScene.Awake, so every new scene schedules a fresh check.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            private static void Postfix()
            {
                // A scheduling error is only logged, so the scene's Awake goes on.
                try { Runner.Schedule(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Content check could not be scheduled: " + ex.Message); }
            }
        }

        /// <summary>
        /// A single hidden object that survives scene loads and drives the delayed check.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private static Runner instance;

            internal static void Schedule()
            {
                if (instance == null)
                {
                    var go = new GameObject("IT_ContentCheck");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Runner>();
                }
                // Restarts the wait, so only the latest scheduling leads to a check.
                instance.StopAllCoroutines();
                instance.StartCoroutine(instance.Delayed());
            }

            private IEnumerator Delayed()
            {
                // A fixed real-time delay before any readiness probe; it counts toward
                // ReadyTimeout.
                yield return new WaitForSecondsRealtime(25f);

                while (Generating)
                    yield return new WaitForSecondsRealtime(2f);

                // Starts at 25 to include the first delay; with 2-second steps that allows up to
                // 48 more waits (25 to 119), about 96 seconds, before checking regardless.
                for (var waited = 25f; waited < ReadyTimeout && !WorldReady(); waited += 2f)
                    yield return new WaitForSecondsRealtime(2f);

                var r = Run(true);
                if (Environment.GetEnvironmentVariable("IT_CONTENT_DUMP") == "1")
                {
                    // WriteDump runs all the checks again and replaces r and Last with its own
                    // result.
                    try { Plugin.Log.Check("[ContentCheck] dump written: " + WriteDump(out r)); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[ContentCheck] the dump could not be written: " + ex.Message); }
                }
            }
        }
    }
}
