/*
 * Keeps the local player's quest progress as string entries in the character's custom data, with
 * every key under a per-world prefix. A quest's status sits under its id, its step under ".s", and
 * its other variables and "x;z" positions under further dotted suffixes; the tracked list sits
 * under "tracked". GetState and IsReputationLocked combine the stored status with trader access, a
 * short-lived reputation cache and the quest's depth in its chain. Accept, Advance, Complete,
 * Abort and Reset write those keys, and Give hands over items after Room has simulated the
 * inventory. Zone, CircleCenter and Target turn stored positions, trader positions and a hashed
 * offset into ground points for the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests;

// All state lives in the character's m_customData under an it.q.<world> prefix, so it is
// saved per character and kept apart per world.
internal static class QuestProgress
{
    /// <summary>
    /// The Player instance the legacy migration last ran for; a different local Player instance
    /// makes MigrateLegacy run again.
    /// </summary>
    private static Player migratedFor;
    /// <summary>
    /// Counts every time Blocked refused a hand-over for lack of room; nothing here resets it.
    /// </summary>
    internal static int Refusals;
    /// <summary>
    /// Quest id that switches on the special circle rules in ClanCircleKept and CircleCenter.
    /// </summary>
    internal const string ClanQuest = "troldad_03_clan_remains";

    /// <summary>
    /// The loaded world's uid as lowercase hex, so uid 255 gives "ff"; with no world, or if reading
    /// it throws, the result is "0" and all such progress shares that prefix.
    /// </summary>
    internal static string Tag
    {
        get
        {
            try
            {
                World world = ZNet.World;
                if (world != null)
                    return world.m_uid.ToString("x");
            }
            catch (Exception)
            {
            }
            return "0";
        }
    }

    /// <summary>
    /// Rebuilt on every use, so the prefix follows whichever world is current, for example
    /// "it.q.ff." before a quest id.
    /// </summary>
    private static string P => "it.q." + Tag + ".";

    internal static void MigrateLegacy()
    {
        Dictionary<string, string> data = Data;
        // Runs once per local player object. Keys renamed from drarinor. to it. are dropped afterwards.
        // An existing it. key wins over the legacy value.
        if (data == null || migratedFor == Player.m_localPlayer)
            return;
        migratedFor = Player.m_localPlayer;
        // ToList snapshots the matching keys first, because removing entries from the dictionary
        // while enumerating it would throw.
        foreach (string key in data.Keys.Where(k => k.StartsWith("drarinor.")).ToList())
        {
            // Only the prefix changes, so "drarinor.q.x" becomes "it.q.x".
            string n = "it." + key.Substring("drarinor.".Length);
            if (!data.ContainsKey(n))
                data[n] = data[key];
            data.Remove(key);
        }
    }

    /// <summary>
    /// Null when no local player exists; every accessor below treats that as nothing stored and
    /// nothing written.
    /// </summary>
    private static Dictionary<string, string> Data => Player.m_localPlayer?.m_customData;

    private static string Get(string key)
    {
        Dictionary<string, string> data = Data;
        // A missing key gives null, which callers read as unset or not started.
        return data != null && data.TryGetValue(key, out string v) ? v : null;
    }

    private static void Set(string key, string value)
    {
        Dictionary<string, string> data = Data;
        if (data != null)
            data[key] = value;
    }

    /// <summary>
    /// Returns 0 without a player; otherwise returns a cached level if it was fetched less than 3
    /// seconds of unscaled time ago, and else asks TraderReputation and stores the time with the
    /// answer.
    /// </summary>
    internal static int RepLevel(string trader)
    {
        Player p = Player.m_localPlayer;
        if (!p)
            return 0;
        if (repCache.TryGetValue(trader, out var hit) && Time.unscaledTime - hit.Key < 3f)
            return hit.Value;
        int level = TraderReputation.GetLevel(p, trader);
        repCache[trader] = new KeyValuePair<float, int>(Time.unscaledTime, level);
        return level;
    }

    /// <summary>
    /// A stored "done" or "active" wins before any gate is checked, so a taken quest stays active
    /// even if trader access or reputation later drops; only untaken quests pass through the
    /// trader, reputation and prerequisite gates.
    /// </summary>
    internal static QuestState GetState(QuestDef q)
    {
        if (Data == null)
            return QuestState.Locked;
        string s = Get(P + q.Id);
        if (s == "done")
            return QuestState.Done;
        if (s == "active")
            return QuestState.Active;
        if (!TraderOpen(q.TraderId))
            return QuestState.Locked;
        if (RepLevel(q.TraderId) < NeededReputation(q))
            return QuestState.Locked;
        if (!string.IsNullOrEmpty(q.PreReqId) && Get(P + q.PreReqId) != "done")
            return QuestState.Locked;
        return QuestState.Available;
    }

    // Deeper links of a quest chain ask for a higher reputation level.
    private static readonly Dictionary<string, int> chainPos = new();

    /// <summary>
    /// Example: a quest with two prerequisites sits at position 3 and needs level 1; position 4
    /// needs 2, position 5 needs 3, and 6 or deeper needs 4; MinReputation can only raise this.
    /// </summary>
    internal static int NeededReputation(QuestDef q)
    {
        int pos = ChainPosition(q);
        int need = pos <= 3 ? 1 : pos switch { 4 => 2, 5 => 3, _ => 4 };
        return Math.Max(need, q.MinReputation);
    }

    /// <summary>
    /// Counts links by following PreReqId through the catalog; a prerequisite missing from the
    /// catalog ends the count there, and 30 caps a chain that loops back on itself.
    /// </summary>
    private static int ChainPosition(QuestDef q)
    {
        if (chainPos.TryGetValue(q.Id, out int p))
            return p;
        int pos = 1;
        QuestDef cur = q;
        while (!string.IsNullOrEmpty(cur.PreReqId) && pos < 30)
        {
            cur = QuestCatalog.Get(cur.PreReqId);
            if (cur == null)
                break;
            pos++;
        }
        // The position is cached per id and never cleared here, so later catalog changes do not
        // alter it.
        chainPos[q.Id] = pos;
        return pos;
    }

    // True when only the reputation level keeps an otherwise open quest locked.
    internal static bool IsReputationLocked(QuestDef q)
    {
        // The same checks as GetState in a different order; true only when every other gate passes
        // and reputation alone fails.
        if (Data == null)
            return false;
        string s = Get(P + q.Id);
        if (s == "done" || s == "active")
            return false;
        if (!string.IsNullOrEmpty(q.PreReqId) && Get(P + q.PreReqId) != "done")
            return false;
        if (!TraderOpen(q.TraderId))
            return false;
        return RepLevel(q.TraderId) < NeededReputation(q);
    }

    // Quests of a trader the player cannot access yet stay locked.
    internal static bool TraderOpen(string traderId)
    {
        // With no player the trader counts as open, and an id not found in the registry counts as
        // open too.
        Player player = Player.m_localPlayer;
        if (!player)
            return true;
        ImmersiveTrader.Models.TraderDefinition trader =
            TraderRegistry.Traders.FirstOrDefault(t => t.Id == traderId);
        return trader == null || ProgressionGate.CanAccessTrader(player, trader);
    }

    internal static int Step(QuestDef q)
    {
        // A missing or unparsable step reads as 0, the first objective.
        int.TryParse(Get(P + q.Id + ".s"), out int step);
        return step;
    }

    internal static void SetStep(QuestDef q, int step) => Set(P + q.Id + ".s", step.ToString());

    /// <summary>
    /// Reads "&lt;prefix&gt;&lt;id&gt;.&lt;name&gt;"; null when unset.
    /// </summary>
    internal static string Var(QuestDef q, string name) => Get(P + q.Id + "." + name);

    /// <summary>
    /// Finds every quest entry in this world whose stored value is the given object id and flags it
    /// killed and seen.
    /// </summary>
    internal static void MarkKilled(string zdo)
    {
        Dictionary<string, string> data = Data;
        if (data == null)
            return;
        // Flag keys are excluded so a flag never gains flags of its own, and ToList is needed
        // because the loop adds keys.
        foreach (string k in data
            .Where(kv => kv.Value == zdo && kv.Key.StartsWith(P) &&
                         !kv.Key.EndsWith(".seen") && !kv.Key.EndsWith(".killed"))
            .Select(kv => kv.Key).ToList())
        {
            data[k + ".killed"] = "1";
            data[k + ".seen"] = "1";
        }
    }

    // Flags every quest entry that points at this object as stolen.
    internal static void MarkStolen(string zdo)
    {
        // Unlike MarkKilled this also skips existing ".stolen" keys and sets no ".seen" flag.
        Dictionary<string, string> data = Data;
        if (data == null)
            return;
        foreach (string k in data
            .Where(kv => kv.Value == zdo && kv.Key.StartsWith(P) &&
                         !kv.Key.EndsWith(".seen") && !kv.Key.EndsWith(".killed") && !kv.Key.EndsWith(".stolen"))
            .Select(kv => kv.Key).ToList())
            data[k + ".stolen"] = "1";
    }

    internal static void SetVar(QuestDef q, string name, string value)
    {
        Dictionary<string, string> data = Data;
        if (data == null)
            return;
        // A null value deletes the variable instead of storing null.
        if (value == null)
            data.Remove(P + q.Id + "." + name);
        else
            data[P + q.Id + "." + name] = value;
    }

    /// <summary>
    /// Parses "x;z" with the invariant culture, so "12.5;-3" gives (12.5, -3); anything without
    /// exactly two parsable parts gives null.
    /// </summary>
    internal static Vector2? Vec(QuestDef q, string name)
    {
        string s = Var(q, name);
        if (s == null)
            return null;
        string[] p = s.Split(';');
        return p.Length == 2
            && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
            ? new Vector2(x, z)
            : null;
    }

    /// <summary>
    /// The "R" format keeps the float exact on the way back through Vec; the vector's y carries the
    /// world z.
    /// </summary>
    internal static void SetVec(QuestDef q, string name, Vector2 v) =>
        SetVar(q, name, v.x.ToString("R", CultureInfo.InvariantCulture) + ";" +
                        v.y.ToString("R", CultureInfo.InvariantCulture));

    private static List<string> TrackedIds()
    {
        // A comma-separated id list; empty entries are dropped, so "a,,b" yields a and b.
        string raw = Get(P + "tracked");
        return string.IsNullOrEmpty(raw)
            ? new List<string>()
            : raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Keeps stored order; ids missing from the catalog or not active are skipped but stay in the
    /// stored string, and Distinct drops duplicates.
    /// </summary>
    internal static List<QuestDef> TrackedList() =>
        TrackedIds()
            .Select(QuestCatalog.Get)
            .Where(q => q != null && GetState(q) == QuestState.Active)
            .Distinct()
            .ToList();

    // The newest ground wins the map marker.
    internal static QuestDef Tracked() => TrackedList().LastOrDefault();

    /// <summary>
    /// Checks the raw stored ids, so unlike TrackedList it also counts quests that are no longer
    /// active.
    /// </summary>
    internal static bool IsTracked(QuestDef q) => TrackedIds().Contains(q.Id);

    internal static void Track(QuestDef q)
    {
        List<string> ids = TrackedIds();
        // Removing before adding moves an already tracked quest to the end, making it the newest
        // for Tracked.
        ids.Remove(q.Id);
        ids.Add(q.Id);
        Set(P + "tracked", string.Join(",", ids));
    }

    internal static void Untrack(QuestDef q)
    {
        List<string> ids = TrackedIds();
        ids.Remove(q.Id);
        Set(P + "tracked", string.Join(",", ids));
    }

    // Refuses when the inventory has no room for what is given, after what is taken.
    // Partial stacks count as room too.
    internal static bool Blocked(IEnumerable<RewardDef> give,
                                 IEnumerable<RewardDef> take = null)
    {
        // On refusal it also counts the refusal and shows a centered message; HasRoom gives the
        // same answer silently.
        if (Room(give, take))
            return false;
        Refusals++;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            Tr.T("Make room in your inventory"));
        return true;
    }

    internal static bool HasRoom(IEnumerable<RewardDef> give, IEnumerable<RewardDef> take = null) =>
        Room(give, take);

    // What is handed over on accepting, minus supplies the player still carries.
    internal static List<RewardDef> AcceptGifts(QuestDef q) =>
        q.GiveOnAccept.Where(r => !((r.Prefab == "IT_MidkaSupplies" || r.Prefab == "IT_GrelkaFirebug")
                                    && QuestObjectives.ItemCount(r.Prefab) >= 1)).ToList();

    /// <summary>
    /// Simulates the inventory without changing it, first removing what is taken and then placing
    /// what is given.
    /// </summary>
    private static bool Room(IEnumerable<RewardDef> give, IEnumerable<RewardDef> take)
    {
        Player p = Player.m_localPlayer;
        // Without a player or item database it reports room, so callers go ahead.
        if (!p || !ObjectDB.instance)
            return true;
        Inventory inv = p.GetInventory();
        Dictionary<ItemDrop.ItemData, int> sim = new();
        foreach (var it in inv.GetAllItems())
            sim[it] = it.m_stack;
        int free = inv.GetEmptySlots();
        // A null take list removes nothing.
        foreach (RewardDef t in take ?? Enumerable.Empty<RewardDef>())
        {
            ItemDrop.ItemData.SharedData tsh = SharedOf(t.Prefab);
            if (tsh == null)
                continue;
            int left = t.Amount;
            // Taken items match by shared name only, so any quality or world level counts.
            foreach (ItemDrop.ItemData it in sim.Keys.Where(i => i.m_shared.m_name == tsh.m_name).ToList())
            {
                int off = Math.Min(left, sim[it]);
                if (off <= 0)
                    continue;
                sim[it] -= off;
                left -= off;
                // Only a stack brought to exactly zero frees a slot.
                if (sim[it] == 0)
                    free++;
            }
        }

        // Garden items that Give would skip are left out so they need no room.
        foreach (System.Linq.IGrouping<string, RewardDef> g in give
                     .Where(r => !DrarinorLink.IsDrarinorItem(r.Prefab) || DrarinorLink.QuestRewardsEnabled())
                     .GroupBy(r => r.Prefab))
        {
            ItemDrop.ItemData.SharedData sh = SharedOf(g.Key);
            // Unknown prefabs claim no space; Give logs and skips them.
            if (sh == null)
                continue;
            int need = g.Sum(r => r.Amount);
            // Math.Max keeps a zero stack size from dividing by zero.
            int max = Math.Max(1, sh.m_maxStackSize);
            // Only stackable items can top up partial stacks, and only quality-1 stacks of the
            // current world level, matching what AddItem creates.
            if (max > 1)
                need -= sim.Where(p => p.Value > 0 && p.Key.m_shared.m_name == sh.m_name &&
                                       p.Key.m_quality == 1 && p.Key.m_worldLevel == Game.m_worldLevel)
                         .Sum(p => Math.Max(0, max - p.Value));
            if (need <= 0)
                continue;
            // Ceiling division: giving 25 of an item that stacks to 10, with one stack of 7 held,
            // leaves 22 to place and costs 3 slots.
            free -= (need + max - 1) / max;
            if (free < 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Null when the prefab is unknown or has no ItemDrop; callers must have checked
    /// ObjectDB.instance.
    /// </summary>
    private static ItemDrop.ItemData.SharedData SharedOf(string prefab)
    {
        GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared : null;
    }

    /// <summary>
    /// The quest rewards are included only for the last objective: with 3 objectives and stored
    /// step 2, 2 + 1 &gt;= 3 holds.
    /// </summary>
    internal static List<RewardDef> StepGives(QuestDef q, ObjectiveDef o)
    {
        List<RewardDef> all = new();
        if (!string.IsNullOrEmpty(o.GiveItem))
            all.Add(new RewardDef(o.GiveItem, Mathf.Max(1, o.GiveCount)));
        if (Step(q) + 1 >= q.Objectives.Count)
            all.AddRange(q.Rewards);
        return all;
    }

    /// <summary>
    /// Every early return happens before any write, so a refused accept leaves the stored state
    /// unchanged.
    /// </summary>
    internal static bool Accept(QuestDef q, Vector3 origin)
    {
        if (GetState(q) != QuestState.Available)
            return false;
        List<RewardDef> gifts = AcceptGifts(q);
        // Room is checked as if the found items for the quest were already taken, since TakeFound
        // runs next.
        if (Blocked(gifts, QuestObjectives.FoundLeft(q)))
            return false;
        QuestObjectives.TakeFound(q);
        Set(P + q.Id, "active");
        Set(P + q.Id + ".s", "0");
        QuestItemPurge.Taken(q);
        // The origin is stored as "o", which Zone uses as the base for Marker and Encounter
        // offsets.
        Set(P + q.Id + ".o", origin.x.ToString("R", CultureInfo.InvariantCulture) + ";" + origin.z.ToString("R", CultureInfo.InvariantCulture));
        Track(q);
        Notify(Tr.F("Quest accepted: {0}", q.Title));
        Give(gifts);
        QuestWorld.Begin(q, origin);
        return true;
    }

    // Completes an available quest at once, handing over its accept gifts first.
    internal static void CompleteDirect(QuestDef q)
    {
        // Gifts are given without a room check; Give drops whatever does not fit at the player's
        // feet.
        if (GetState(q) != QuestState.Available)
            return;
        Give(q.GiveOnAccept);
        SetVar(q, "shortcut", "1");
        Complete(q);
    }

    // Names of all variables stored under the quest's own keys.
    internal static List<string> VarNames(QuestDef q)
    {
        // Returns names relative to the quest prefix, so the step key comes back as "s" and a kill
        // flag as "<var>.killed".
        Dictionary<string, string> data = Data;
        string pre = P + q.Id + ".";
        return data != null
            ? data.Keys.Where(k => k.StartsWith(pre)).Select(k => k.Substring(pre.Length)).ToList()
            : new List<string>();
    }

    internal static void Abort(QuestDef q)
    {
        // Only active quests can be aborted.
        if (GetState(q) != QuestState.Active)
            return;
        QuestItemPurge.Aborted(q);
        if (q.Id == "midka_q5_ectoplasm")
            QuestDungeon.EctoBack(q);
        QuestObjectives.DespawnAll(q);
        if (IsTracked(q))
            Untrack(q);
        // Reset wipes every key of the quest, so it becomes untaken again, subject to its gates;
        // the "again." key lies outside the quest's own prefix and survives.
        Reset(q);
        // Remembers that this quest was taken before.
        if (q.Id == "midka_q2_miki")
            Set(P + "again." + q.Id, "1");
        Notify(Tr.F("Quest aborted: {0}", q.Title));
    }

    internal static bool TakenAgain(QuestDef q) => Get(P + "again." + q.Id) != null;

    internal static void Advance(QuestDef q)
    {
        if (GetState(q) != QuestState.Active)
            return;
        // Stepping past the last objective completes the quest instead of storing the step.
        int step = Step(q) + 1;
        if (step >= q.Objectives.Count)
            Complete(q);
        else
            Set(P + q.Id + ".s", step.ToString());
    }

    internal static void Complete(QuestDef q)
    {
        // No state check here, which lets CompleteDirect finish a quest that was only available.
        if (IsTracked(q))
            Untrack(q);
        Set(P + q.Id, "done");
        Notify(Tr.F("Quest completed: {0}", q.Title));
        GiveRewards(q);
        // Announces every quest whose prerequisite is this one, even if a trader or reputation
        // gate still locks it.
        foreach (QuestDef next in QuestCatalog.All.Where(x => x.PreReqId == q.Id))
            Notify(Tr.F("New quest available: {0}", next.Title));
    }

   

    // Hands over lanterns still owed for completed quests of this trader.
    internal static void PayLanterns(string traderId)
    {
        // Runs through the catalog for lanterns owed to this trader's finished quests.
        Player p = Player.m_localPlayer;
        if (!p || Data == null || !ObjectDB.instance)
            return;
        foreach (QuestDef q in QuestCatalog.All)
        {
            if (q.TraderId != traderId || !LanternOf.TryGetValue(q.Id, out string pfab))
                continue;
            // The ".lantern" "paid" mark stops repeats; GiveRewards sets it when the rewards
            // already included a lantern.
            if (Get(P + q.Id) != "done" || Get(P + q.Id + ".lantern") == "paid")
                continue;
            List<RewardDef> only = new() { new RewardDef(pfab) };
            // A full inventory leaves the lantern unpaid, so a later call tries again.
            if (Blocked(only))
                continue;
            // Marked paid before Give; Give drops the lantern at the player's feet if it does not
            // fit.
            Set(P + q.Id + ".lantern", "paid");
            Give(only, false);
            p.Message(MessageHud.MessageType.Center,
                Tr.T("You receive the lantern you were still owed."));
        }
    }

   /// <summary>
   /// Rewards go out with stamp false, so they are not passed to QuestItemPurge.Mark.
   /// </summary>
   private static void GiveRewards(QuestDef q)
    {
        Give(q.Rewards, false);
        // ContainsValue matches any lantern prefab from the table, not only this quest's.
        if (q.Rewards.Any(r => LanternOf.ContainsValue(r.Prefab)))
            Set(P + q.Id + ".lantern", "paid");
        // A garden reward can be skipped at the moment the quest ends, then never offered
        // again. It is kept apart and handed over once the Garden option is back on.
        if (q.Rewards.Any(r => DrarinorLink.IsDrarinorItem(r.Prefab)))
            Set(P + q.Id + ".drarinor",
                DrarinorLink.QuestRewardsEnabled() ? "paid" : "owed");
    }

    /// <summary>
    /// Lanterns are paid first, whatever the garden option; the return value is the number of
    /// garden items handed over.
    /// </summary>
    internal static int PayOwed(string traderId)
    {
        PayLanterns(traderId);
        Player p = Player.m_localPlayer;
        if (!p || Data == null || !ObjectDB.instance || !DrarinorLink.QuestRewardsEnabled())
            return 0;
        int given = 0;
        foreach (QuestDef q in QuestCatalog.All)
        {
            // Quests already marked paid are skipped; unmarked ones without garden items fall out
            // at the Count check.
            if (q.TraderId != traderId || Get(P + q.Id) != "done" || Get(P + q.Id + ".drarinor") == "paid")
                continue;
            List<RewardDef> drarinor = q.Rewards.Where(r => DrarinorLink.IsDrarinorItem(r.Prefab)).ToList();
            if (drarinor.Count == 0)
                continue;
            if (Blocked(drarinor))
                continue; // Not marked paid, the next open tries again once there is room.
            Set(P + q.Id + ".drarinor", "paid");
            Give(drarinor, false);
            given += drarinor.Sum(r => r.Amount);
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": garden rewards handed over afterwards (" +
                string.Join(", ", drarinor.Select(r => r.Amount + " " + r.Prefab)) + ").");
        }
        if (given > 0)
            p.Message(MessageHud.MessageType.Center,
                Tr.T("You receive the quest rewards you were still owed."));
        return given;
    }

    /// <summary>
    /// Unlike rewards, single gifts are stamped through QuestItemPurge.Mark.
    /// </summary>
    internal static void GiveOne(string prefab) => Give(new() { new RewardDef(prefab) });

    internal static void GiveSome(string prefab, int count) =>
        Give(new() { new RewardDef(prefab, Mathf.Max(1, count)) });

    /// <summary>
    /// Skips garden items while that option is off, logs unknown prefabs, and adds the rest at
    /// quality 1.
    /// </summary>
    private static void Give(List<RewardDef> items, bool stamp = true)
    {
        Player p = Player.m_localPlayer;
        if (!p || !ObjectDB.instance)
            return;
        foreach (RewardDef r in items)
        {
            if (DrarinorLink.IsDrarinorItem(r.Prefab) && !DrarinorLink.QuestRewardsEnabled())
                continue;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(r.Prefab);
            if (!prefab)
            {
                Plugin.Instance.LoggerGarden("Quest reward prefab not found: " + r.Prefab);
                continue;
            }
            // A null result means no room; the whole amount is then dropped 1.5 units above the
            // player instead.
            ItemDrop.ItemData added = p.GetInventory().AddItem(r.Prefab, r.Amount, 1, 0, 0L, "");
            if (added == null)
            {
                // No room: drop it next to the player rather than lose the reward.
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.up * 1.5f,
                    Quaternion.identity).GetComponent<ItemDrop>();
                if (drop)
                {
                    if (stamp)
                        QuestItemPurge.Mark(drop.m_itemData, p);
                    // Sets the dropped item's stack to the full reward amount.
                    drop.SetStack(r.Amount);
                }
            }
            else if (stamp)
                QuestItemPurge.Mark(added, p);
        }
    }

    internal static void Reset(QuestDef q)
    {
        Dictionary<string, string> data = Data;
        if (data == null)
            return;
        // Matches the exact id or the id followed by a dot, so resetting "q1" leaves "q10" alone.
        foreach (string k in data.Keys.Where(k => k == P + q.Id || k.StartsWith(P + q.Id + ".")).ToList())
            data.Remove(k);
    }

    internal static void ResetAll()
    {
        Dictionary<string, string> data = Data;
        if (data == null)
            return;
        // Clears only the current world's quest keys; other worlds and legacy keys stay.
        foreach (string k in data.Keys.Where(k => k.StartsWith(P)).ToList())
            data.Remove(k);
    }

    /// <summary>
    /// A Marker directly followed by a Trail defers to the trail; one quest id is excluded from
    /// this.
    /// </summary>
    internal static bool LeadsTrail(QuestDef q, int i) =>
        i >= 0 && i + 1 < q.Objectives.Count
               && q.Objectives[i].Kind == ObjectiveKind.Marker
               && q.Objectives[i + 1].Kind == ObjectiveKind.Trail
               && q.Id != "troldad_05_former_home";

    // The point a step is answered at, on the ground.
    internal static Vector3? Zone(QuestDef q, int i)
    {
        // Resolves a step's ground point from stored positions in a fixed order of checks, with
        // live trader positions as fallbacks; null when none is known.
        if (i < 0 || i >= q.Objectives.Count)
            return null;
        ObjectiveDef o = q.Objectives[i];
        if (LeadsTrail(q, i))
            return Zone(q, i + 1);
        Vector2? c = null;
        // Dungeon steps, and the pickup step of one quest, use the stored point "d".
        if (o.Kind == ObjectiveKind.EnterDungeon || o.InDungeon
            || (o.Kind == ObjectiveKind.Pickup && q.Id == "midka_q2_miki"))
            c = Vec(q, "d");
        // Site phases read their site key, then "t" for dungeon or NearSite steps.
        if (c == null && QuestObjectives.IsSitePhase(o.Kind))
            c = Vec(q, o.SiteKey) ?? ((o.InDungeon || o.Kind == ObjectiveKind.NearSite) ? Vec(q, "t") : null);
        else if (c == null && o.Kind == ObjectiveKind.Trail)
        {
            // Trail steps read the chosen branch from "ti<i>": with TrailFrom 2 and a stored pick
            // of 1, "tp3" is used, or "tc3" when it exists and the step is an investigation.
            int.TryParse(Var(q, "ti" + i), out int pick);
            c = Vec(q, "tp" + (o.TrailFrom + pick));
            if (o.Investigate && c != null)
            {
                Vector2? at = Vec(q, "tc" + (o.TrailFrom + pick));
                if (at != null)
                    c = at;
            }
        }
        else if (c == null && o.Kind == ObjectiveKind.Collect)
            c = Vec(q, "bc" + QuestObjectives.CollectIndex(q, o));
        else if (c == null && o.Kind == ObjectiveKind.LightBeacons)
        {
            c = null;
            // Beacon steps point at the first beacon that has no "fwdone" flag yet.
            for (int f = 0; f < o.Count && c == null; f++)
                if (Var(q, "fwdone" + f) == null)
                    c = Vec(q, "fw" + f);
        }
        else if (c == null)
        {
            // Circle, marker and encounter steps read their own "c<i>".
            c = (QuestObjectives.HasCircle(o) || o.Kind == ObjectiveKind.Marker
                    || QuestObjectives.IsEncounter(o.Kind))
                ? Vec(q, "c" + i) : null;

            // Asked for, not stored: the trader is only wherever he stands.
            if (c == null && o.Kind == ObjectiveKind.GoToTrader && !string.IsNullOrEmpty(o.TargetTrader))
            {
                if (ItBridge.TryTraderPosition(o.TargetTrader, out Vector3 trp))
                    c = new Vector2(trp.x, trp.z);
                else
                    ItBridge.AskForCamps();
            }
            // Sailing back: wherever the quest's trader is.
            if (c == null && o.Kind == ObjectiveKind.SeaGauntlet
                && ItBridge.TryTraderPosition(q.TraderId, out Vector3 backAt))
                c = new Vector2(backAt.x, backAt.z);
            // Guided steps lead to the delivery trader or the quest's trader; if its position is
            // unknown, AskForCamps is called and null is returned this time.
            if (c == null && QuestObjectives.Guided(o))
            {
                string who = o.Kind == ObjectiveKind.Deliver && !string.IsNullOrEmpty(o.TargetTrader)
                    ? o.TargetTrader : q.TraderId;
                if (ItBridge.TryTraderPosition(who, out Vector3 tp))
                    c = new Vector2(tp.x, tp.z);
                else
                    ItBridge.AskForCamps();
            }
            if (c == null && o.Kind == ObjectiveKind.PlaceAtRoots)
            {
                Vector2? there = Vec(q, o.SiteKey);
                if (there != null)
                    c = there;
            }
            // Own circle: kept near the site once it is known, and stored again when it drifted away.
            if (o.OwnSite)
            {
                // Example: radius 20 and a stored circle more than 16 from the site give a fresh
                // offset circle, which is stored.
                Vector2? seen = Vec(q, o.SiteKey);
                if (seen != null && (c == null || Vector2.Distance(c.Value, seen.Value) > o.Radius * 0.8f))
                {
                    c = QuestFind.Offset(seen.Value, o.Radius);
                    SetVec(q, "c" + i, c.Value);
                }
            }
            // Circle steps without their own circle borrow the first step's "c0".
            if (c == null && QuestObjectives.HasCircle(o))
                c = Vec(q, "c0");
            if (c == null
                && (o.Kind == ObjectiveKind.Marker || o.Kind == ObjectiveKind.Encounter))
            {
                // Markers and encounters without a circle fall back to the origin "o" plus the
                // step's offsets; with no origin there is no zone.
                Vector2? b = Vec(q, "o");
                if (b == null)
                    return null;
                c = new Vector2(b.Value.x + o.OffsetX, b.Value.y + o.OffsetZ);
            }
        }
        if (c is not Vector2 p)
            return null;
        Vector3 v = new(p.x, 0f, p.y);
        // Without a zone system the height stays 0.
        if (ZoneSystem.instance)
            v.y = ZoneSystem.instance.GetGroundHeight(v);
        return v;
    }

    // Whether an inspect step of the clan quest lies inside the circle of the fight before it.
    internal static bool ClanCircleKept(QuestDef q, int i, out int fight)
    {
        // Uses the last KillGroup before step i; the inspect point must lie at least 1 inside that
        // fight's circle radius.
        fight = -1;
        if (q.Id != ClanQuest || i < 0 || i >= q.Objectives.Count
            || q.Objectives[i].Kind != ObjectiveKind.Inspect)
            return false;
        for (int k = 0; k < i; k++)
            if (q.Objectives[k].Kind == ObjectiveKind.KillGroup)
                fight = k;
        if (fight < 0)
            return false;
        Vector3? a = Zone(q, i), c = CircleCenter(q, fight);
        if (a == null || c == null)
            return false;
        Vector3 d = c.Value - a.Value;
        d.y = 0f;
        return d.magnitude <= QuestObjectives.CircleRadius(q, fight) - 1f;
    }

    // Steps that are answered at a place above ground.
    private static bool AtPlace(ObjectiveDef o) =>
        !o.InDungeon && (QuestObjectives.IsSitePhase(o.Kind) || o.Kind == ObjectiveKind.ReachNear
                         || o.Kind == ObjectiveKind.ReachAtNight || o.Kind == ObjectiveKind.PlaceAtRoots);

    // Whether the step lies inside the search circle of an earlier step of the same lead.
    internal static bool SearchCircleKept(QuestDef q, int i, out int search)
    {
        // Only above-ground steps without their own site can reuse an earlier circle.
        search = -1;
        if (i <= 0 || i >= q.Objectives.Count)
            return false;
        ObjectiveDef o = q.Objectives[i];
        if (!AtPlace(o) || o.OwnSite || o.Kind == ObjectiveKind.PlaceAtRoots)
            return false;
        // Walking back, a Marker or an OwnSite step with the same site key becomes the anchor;
        // otherwise the earliest run of above-ground steps is used.
        int anchor = -1, earliest = i;
        for (int k = i - 1; k >= 0; k--)
        {
            ObjectiveDef p = q.Objectives[k];
            if (p.Kind == ObjectiveKind.Marker)
            {
                anchor = k;
                break;
            }
            if (p.OwnSite)
            {
                if (p.SiteKey == o.SiteKey)
                    anchor = k;
                break;
            }
            if (!AtPlace(p))
                break;
            earliest = k;
        }
        if (anchor < 0)
        {
            if (earliest == i)
                return false;
            anchor = earliest;
        }

        Vector3? circle = CircleCenter(q, anchor), stop = Zone(q, i);
        if (circle == null || stop == null)
            return false;
        Vector3 d = circle.Value - stop.Value;
        d.y = 0f;
        // A 1-unit tolerance outside the radius still counts as inside.
        if (d.magnitude > QuestObjectives.CircleRadius(q, anchor) + 1f)
            return false;
        search = anchor;
        return true;
    }

    // The center of the search circle shown for a step.
    internal static Vector3? CircleCenter(QuestDef q, int i)
    {
        // Kept circles defer to the earlier step's center; since that step lies before i, the
        // recursion ends.
        Vector3? stop = Zone(q, i);
        if (stop == null)
            return null;
        // One quest pins its circle to "c0" once its "v3" variable is set.
        if (q.Id == "troldad_05_former_home" && Var(q, "v3") == "1")
        {
            Vector2? held = Vec(q, "c0");
            if (held != null)
            {
                Vector3 nx = new(held.Value.x, 0f, held.Value.y);
                if (ZoneSystem.instance)
                    nx.y = ZoneSystem.instance.GetGroundHeight(nx);
                return nx;
            }
        }
        ObjectiveDef o = q.Objectives[i];
        if (SearchCircleKept(q, i, out int search))
            return CircleCenter(q, search);
        if (ClanCircleKept(q, i, out int clanFight))
            return CircleCenter(q, clanFight);
        bool circled = QuestObjectives.IsSitePhase(o.Kind) || o.Kind == ObjectiveKind.LightBeacons
                       || o.InDungeon || o.Kind == ObjectiveKind.EnterDungeon
                       || (o.Kind == ObjectiveKind.Pickup && q.Id == "midka_q2_miki");
        // Steps without a search circle are centered on their zone point.
        if (!circled)
            return stop;

        float radius = QuestObjectives.CircleRadius(q, i);
        // How far an earlier center may lie from this step's zone and still be reused: 80% of the
        // radius, or the radius minus 15 for the clan fight.
        float keep = q.Id == ClanQuest && o.Kind == ObjectiveKind.KillGroup
            ? radius - 15f : radius * 0.8f;
        Vector2? prev = null;
        for (int k = i - 1; k >= 0; k--)
            if (q.Objectives[k].Kind == ObjectiveKind.Marker)
            {
                prev = Vec(q, "c" + k);
                break;
            }
        // Reusing the previous marker's circle, or "c0", keeps the circle from jumping between
        // steps.
        foreach (Vector2? held in new[] { prev, Vec(q, "c0") })
        {
            if (held is not Vector2 h)
                continue;
            Vector3 at = new(h.x, 0f, h.y);
            Vector3 gap = at - stop.Value;
            gap.y = 0f;
            if (gap.magnitude > keep)
                continue;
            if (ZoneSystem.instance)
                at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }
        // An FNV-1a hash of the quest id and the rounded zone point gives the same offset on every
        // call without storing it.
        uint h2 = 2166136261u;
        foreach (char ch in q.Id)
        {
            h2 = (h2 ^ ch) * 16777619u;
        }
        h2 = (h2 ^ (uint)Mathf.RoundToInt(stop.Value.x)) * 16777619u;
        h2 = (h2 ^ (uint)Mathf.RoundToInt(stop.Value.z)) * 16777619u;
        float ang = (h2 % 360u) * Mathf.Deg2Rad;
        // The distance is 30% to 54.75% of the radius, so a radius of 40 puts the center 12 to
        // 21.9 from the zone.
        float dist = radius * (0.3f + 0.25f * ((h2 >> 9) % 100u) / 100f);
        Vector3 here = stop.Value + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
        if (ZoneSystem.instance)
            here.y = ZoneSystem.instance.GetGroundHeight(here);
        return here;
    }

    // Where the current step is walked to; otherwise its zone.
    internal static Vector3? Target(QuestDef q, int i)
    {
        // Falls back to the zone whenever no walk-to point applies.
        Vector3? here = Zone(q, i);
        if (here == null || i < 0 || i >= q.Objectives.Count)
            return here;
        ObjectiveDef o = q.Objectives[i];
        if (LeadsTrail(q, i))
            return here;
        Vector2? t = null;
        bool walk = o.Kind == ObjectiveKind.Marker || o.Kind == ObjectiveKind.ReachNear
                    || o.Kind == ObjectiveKind.Near || o.Kind == ObjectiveKind.Pickup
                    || o.Kind == ObjectiveKind.EnterByBoat || o.Kind == ObjectiveKind.ReachAtNight;
        // Stored boat points win: the index comes from the second objective's collect index when
        // that objective is a Collect, else 0.
        if (Vec(q, "bt0") != null && (walk || o.Kind == ObjectiveKind.Collect))
            t = Vec(q, "bt" + (q.Objectives.Count > 1 && q.Objectives[1].Kind == ObjectiveKind.Collect ? QuestObjectives.CollectIndex(q, q.Objectives[1]) : 0));
        else if (walk && !o.InDungeon && o.Kind != ObjectiveKind.Pickup)
            t = o.Kind == ObjectiveKind.ReachNear ? Vec(q, o.PlaceKey) : Vec(q, "t");
        if (t == null)
            return here;
        Vector3 p = new(t.Value.x, 0f, t.Value.y);
        if (ZoneSystem.instance)
            p.y = ZoneSystem.instance.GetGroundHeight(p);
        return p;
    }

   
   

    private static void Notify(string text)
    {
        // Messages only appear when a local player exists.
        if (Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text);
    }
    // Reputation levels are cached for a few seconds; the map and prompts ask for the
    // same answer many times a frame.
    private static readonly Dictionary<string, KeyValuePair<float, int>> repCache = new();

    // Lanterns a quest owes once it is done.
    private static readonly Dictionary<string, string> LanternOf = new()
    {
        ["grimvald_q5_ingredients"] = "IT_Ship_lantern_1",
        ["ylva_05_what_the_mountain_answered"] = "IT_Ship_lantern_dn_1",
        ["ragnar_05_book_at_the_bottom"] = "IT_Ship_lantern_hooded_1",
    };
}
