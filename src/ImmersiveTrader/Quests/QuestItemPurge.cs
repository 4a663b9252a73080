using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // ------------------------------------------------------------------
    //  Client side: the taking of an item is marked, so the purge of an aborted run knows which of the
    //  player's items are its own, and the give-up can take them from the hands and from the backpack.
    //  The mark is in it_qs, the world of the run in it_w.
    // ------------------------------------------------------------------
    /// The purge of the aborted quests' items. The state is not lost (the abort is in a global key and 'taken' in a quest var), so a finished run is never touched.
    internal static class QuestItemPurge
    {
        /// <summary>
        /// Written as "&lt;player id&gt;|&lt;seconds&gt;"; Within splits on '|' and needs exactly
        /// two parts, so the id and the time must never hold a '|'.
        /// </summary>
        private const string Stamp = "it_qs";
        private const string Key = "itdead";
        private const string TakenVar = "taken";
        internal const string World = "it_w";

        private static float nextSweep;

        private static long Now()
        {
            // Falls back to 0 before the network is up, so a stamp or a 'taken' time written then
            // counts as the start of the world's clock.
            return ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
        }


        /// <summary>The items a quest keeps only for itself: the items given on accept, the give-items of objectives and the items picked up or collected for them. Loot is not one of them.</summary>
        private static HashSet<string> ItemsOf(QuestDef q)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RewardDef r in q.GiveOnAccept)
            {
                Add(r.Prefab, ref set);
            }

            foreach (ObjectiveDef o in q.Objectives)
            {
                Add(o.GiveItem, ref set);
                if (o.Kind == ObjectiveKind.Pickup || o.Kind == ObjectiveKind.Collect)
                {
                    Add(o.Item, ref set);
                }
            }

            return set;
        }

        /// <summary>Records the moment the quest is taken.</summary>
        internal static void Taken(QuestDef q)
        {
            // Stored as invariant-culture seconds so Aborted can parse it back whatever the
            // player's locale is.
            QuestProgress.SetVar(q, TakenVar, Now().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Marks an item as belonging to a run of this player at this moment of the world.</summary>
        internal static void Mark(ItemDrop.ItemData item, Player owner)
        {
            // A stack with no custom-data dictionary cannot hold the stamp, so it is skipped, not
            // given one.
            if (item == null || owner == null || item.m_customData == null)
            {
                return;
            }

            item.m_customData[Stamp] =
                owner.GetPlayerID().ToString(CultureInfo.InvariantCulture) +
                "|" + Now().ToString(CultureInfo.InvariantCulture);

            if (ZNet.World != null)
            {
                // The world of the run, so one world's items are told apart from another's.
                item.m_customData[World] = QuestProgress.Tag;
            }
        }

        /// <summary>The world an item belongs to: the current one while one of its quests is active here, otherwise another world in which one is active.</summary>
        internal static string WorldOf(Player player, string prefab)
        {
            string current = QuestProgress.Tag;
            Dictionary<string, string> d = player != null ? player.m_customData : null;
            if (d == null || string.IsNullOrEmpty(prefab))
            {
                return current;
            }

            string old = null;

            foreach (QuestDef q in QuestCatalog.All)
            {
                if (!ItemsOf(q).Contains(prefab))
                {
                    continue;
                }

                // The active state is kept per world under "it.q.<world>.<quest id>"; a match for
                // the current world wins at once over any other world.
                if (d.TryGetValue("it.q." + current + "." + q.Id, out var mine) && mine == "active")
                {
                    return current;
                }

                // Only the first other world found is kept; once it is set, later quests are only
                // checked against the current world.
                if (old == null)
                {
                    string tail = "." + q.Id;
                    foreach (KeyValuePair<string, string> kv in d)
                    {
                        if (kv.Value != "active" || !kv.Key.StartsWith("it.q.", StringComparison.Ordinal) ||
                            !kv.Key.EndsWith(tail, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // The length of the world part between the "it.q." prefix (5 characters)
                        // and ".<id>". With the key "it.q.w1.q7" and the tail ".q7", it is 10 - 5
                        // - 3 = 2, giving "w1".
                        int wlen = kv.Key.Length - 5 - tail.Length;
                        if (wlen <= 0)
                        {
                            continue;
                        }

                        string w = kv.Key.Substring(5, wlen);
                        // A world part holding a dot cannot be told apart from a longer quest id,
                        // so it is skipped. The current world has already been checked above.
                        if (w.IndexOf('.') >= 0 || w == current)
                        {
                            continue;
                        }

                        old = w;
                        break;
                    }
                }
            }

            return old ?? current;
        }

        private static void Add(string prefab, ref HashSet<string> a)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // A declared quest item that is not loot, or one of the mod's own prefabs.
            if (ItemKit.BelongsToQuests(prefab) && ItemKit.TryDeclared(prefab, out ItemRole role) &&
                role != ItemRole.Loot ||
                prefab.StartsWith("ImmersiveTrader_", StringComparison.Ordinal))
            {
                a.Add(prefab);
            }
        }

        /// <summary>The stamp taken off a quest reward.</summary>
        private static void CleanRewards(Inventory inventory)
        {
            var tagged = inventory.GetAllItems()
                .Where(i => i.m_customData != null && i.m_customData.ContainsKey(Stamp)).ToList();
            if (tagged.Count == 0)
            {
                return;
            }

            // Rewards that are not also a quest's own items.
            var rewards = new HashSet<string>(
                QuestCatalog.All.SelectMany(q => q.Rewards).Select(r => r.Prefab),
                StringComparer.OrdinalIgnoreCase);

            foreach (QuestDef q in QuestCatalog.All)
            {
                // A prefab that is also some quest's own item keeps its stamp, so a purge can
                // still find it.
                rewards.ExceptWith(ItemsOf(q));
            }

            int removed = 0;
            foreach (ItemDrop.ItemData item in tagged)
            {
                string prefab = NameOf(item);
                if (prefab == null || !rewards.Contains(prefab))
                {
                    continue;
                }

                item.m_customData.Remove(Stamp);
                item.m_customData.Remove(World);
                removed++;
            }

            if (removed > 0)
            {
                Plugin.Instance.LoggerGarden(
                    "Quest rewards: the stamp taken off " + removed + " stack(s) in the backpack.");
            }
        }

        internal static void Aborted(QuestDef q)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZoneSystem.instance == null)
            {
                return;
            }

            HashSet<string> items = ItemsOf(q);
            if (items.Count == 0)
            {
                return;
            }

            // The moment from which the player has them: when the quest was taken.
            long from = 0;
            // A missing or unreadable 'taken' leaves from at 0, so the span covers every stamp up
            // to now.
            long.TryParse(QuestProgress.Var(q, TakenVar), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out from);

            long to = Now();
            string me = player.GetPlayerID().ToString(CultureInfo.InvariantCulture);

            foreach (string p in items)
            {
                // The key is "itdead_<player>_<abort time>_<prefab> <taken time>". Spans splits on
                // the first three '_' into four parts, so the prefab may itself hold underscores.
                // A space in the prefab would cut the key short.
                ZoneSystem.instance.SetGlobalKey(
                    "itdead_" + me + "_" + to.ToString(CultureInfo.InvariantCulture) + "_" + p + " " +
                    from.ToString(CultureInfo.InvariantCulture));
            }

            // 1) In the backpack. The player is here — no need to wait for a sweep.
            int taken = 0;
            Inventory backpack = player.GetInventory();
            // A copy, because items are removed while the loop runs.
            foreach (ItemDrop.ItemData item in backpack.GetAllItems().ToList())
            {
                string prefab = NameOf(item);
                if (prefab == null || !items.Contains(prefab))
                {
                    continue;
                }

                // By its marking (the owner and the time) — or, without a marking, any quest item.
                string stamp;
                // An unstamped item is taken too whenever its prefab is a quest item, even if it
                // never came from this run.
                if (!(item.m_customData != null && item.m_customData.TryGetValue(Stamp, out stamp)
                        ? Within(stamp, me, from, to)
                        : ItemKit.BelongsToQuests(prefab)))
                {
                    continue;
                }

                // An equipped item is unequipped first.
                player.UnequipItem(item, false);
                backpack.RemoveItem(item);
                taken++;
            }

            // 2) Elsewhere: chests and the ground, by the sweep, as and when those are loaded
            //    and ours is the owner.
            Plugin.Instance.LoggerGarden(
                "Quest " + q.Id + " aborted: " + taken + " of its item(s) taken from the backpack; the others (" +
                string.Join(", ", items) + ") go from chests and the ground wherever they are loaded.");

            // Brings the next sweep forward to about one second, so chests and ground items go
            // soon, not after the usual four-second gap.
            nextSweep = Time.unscaledTime + 1f;
        }

        private static string NameOf(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        private static bool Within(string stamp, string owner, long from, long to)
        {
            string[] p = (stamp ?? "").Split('|');
            // Both ends are inclusive.
            return p.Length == 2 && p[0] == owner &&
                   long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long at) &&
                   at >= from && at <= to;
        }

        private struct Span
        {
            internal string Owner, Prefab;
            internal long From, To;
        }

        private static readonly System.Reflection.FieldInfo Drops =
            AccessTools.Field(typeof(ItemDrop), "s_instances");

        private static List<Span> Spans()
        {
            var spans = new List<Span>();
            if (ZoneSystem.instance == null)
            {
                return spans;
            }

            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key == null || !key.StartsWith("itdead_", StringComparison.Ordinal))
                {
                    continue;
                }

                int space = key.IndexOf(' ');
                if (space < 0)
                {
                    continue;
                }

                // The limit of 4 parts keeps underscores inside the prefab name in the last part.
                string[] p = key.Substring(0, space).Split(new[] { '_' }, 4);
                if (p.Length != 4 || !long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                        out long to))
                {
                    continue;
                }

                // The tail is the time the quest was taken.
                long.TryParse(key.Substring(space + 1), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out long from);

                spans.Add(new Span { Owner = p[1], Prefab = p[3], From = from, To = to });
            }

            return spans;
        }

        private static bool Dead(ItemDrop.ItemData item, string prefab, List<Span> spans)
        {
            if (item?.m_customData == null || prefab == null ||
                !item.m_customData.TryGetValue(Stamp, out string stamp))
            {
                return false;
            }

            foreach (Span sp in spans)
            {
                if (string.Equals(sp.Prefab, prefab, StringComparison.OrdinalIgnoreCase) &&
                    Within(stamp, sp.Owner, sp.From, sp.To - 1))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Every ~4 seconds while the player plays: marks the quest items of active runs in the backpack, takes the stamp off rewards, and removes the items of aborted runs from the backpack, from the loaded containers and from the ground where ours is the owner.</summary>
        internal static void Tick(Player player)
        {
            // Unscaled time keeps the sweep on schedule even when the game's time scale is
            // changed.
            if (player == null || Time.unscaledTime < nextSweep || ZoneSystem.instance == null)
            {
                return;
            }

            // The next sweep is set before the work, so one that throws still waits four seconds
            // before the next try.
            nextSweep = Time.unscaledTime + 4f;

            try
            {
                // The quest items of our active runs.
                HashSet<string> ours = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (QuestDef q in QuestCatalog.All)
                {
                    if (QuestProgress.GetState(q) != QuestState.Active)
                    {
                        continue;
                    }

                    foreach (string p in ItemsOf(q))
                    {
                        if (ItemKit.BelongsToQuests(p))
                        {
                            ours.Add(p);
                        }
                    }
                }

                Inventory backpack = player.GetInventory();
                if (ours.Count > 0)
                {
                    foreach (ItemDrop.ItemData item in backpack.GetAllItems())
                    {
                        string prefab = NameOf(item);
                        if (prefab != null && ours.Contains(prefab) && item.m_customData != null &&
                            !item.m_customData.ContainsKey(Stamp))
                        {
                            Mark(item, player);
                        }
                    }
                }

                CleanRewards(backpack);

                List<Span> spans = Spans();
                if (spans.Count == 0)
                {
                    // With no aborted runs there is nothing to purge, so the scan of containers
                    // and drops is skipped.
                    return;
                }

                int removed = 0;

                // The backpack: the player is here.
                foreach (ItemDrop.ItemData item in backpack.GetAllItems().ToList())
                {
                    string prefab = NameOf(item);
                    if (Dead(item, prefab, spans))
                    {
                        // An equipped one is unequipped first.
                        player.UnequipItem(item, false);
                        backpack.RemoveItem(item);
                        removed++;
                    }
                }

                // Containers and the ground of the loaded zones, where ours is the owner.
                foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
                {
                    ZNetView netView = container != null ? container.GetComponentInParent<ZNetView>() : null;
                    // Only the owner of the network object may change it; a removal by anyone else
                    // would not hold.
                    if (netView == null || !netView.IsValid() || !netView.IsOwner())
                    {
                        continue;
                    }

                    Inventory inv = container.GetInventory();
                    if (inv == null)
                    {
                        continue;
                    }

                    foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
                    {
                        string prefab = NameOf(item);
                        if (Dead(item, prefab, spans))
                        {
                            inv.RemoveItem(item);
                            removed++;
                        }
                    }
                }

                // ItemDrop's private list of live instances, read by reflection. If the field is
                // not there, ground items are left alone.
                if (Drops?.GetValue(null) is List<ItemDrop> drops)
                {
                    // A copy, because destroying a drop takes it out of the live list.
                    foreach (ItemDrop drop in drops.ToList())
                    {
                        var netView = drop != null ? drop.GetComponent<ZNetView>() : null;
                        if (netView == null || !netView.IsValid() || !netView.IsOwner())
                        {
                            continue;
                        }

                        if (Dead(drop.m_itemData, Utils.GetPrefabName(drop.gameObject), spans))
                        {
                            ZNetScene.instance.Destroy(drop.gameObject);
                            removed++;
                        }
                    }
                }

                if (removed > 0)
                {
                    Plugin.Instance.LoggerGarden(
                        "Quest items of aborted runs removed: " + removed + ".");
                }
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest item purge: " + e.Message);
            }
        }
    }

    internal sealed class QuestScenery : MonoBehaviour
    {
        internal string Look = "";
    }
}
