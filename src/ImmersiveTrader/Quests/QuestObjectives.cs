using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Components;
using ImmersiveTrader.Quests.Wyrm;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// What is true in the game that a quest can observe: items carried, a place reached, a kill recorded, a battle ended.
    /// </summary>
    internal static class QuestObjectives
    {
        private static float nextBoss;

        /// <summary>How long a trader's place may stay unknown before it is reported as trouble.</summary>
        private const float CampWait = 60f;

        /// <summary>The player the unknown-place clock is kept for.</summary>
        private static Player campUnknownFor;

        /// <summary>The player the world's readiness is judged for, and since when.</summary>
        private static Player judgedFor;
        private static float judgedSince;

        /// <summary>How far above and below a point a surface to lay an item on is looked for.</summary>
        private const float PlaceScan = 2f;

        /// <summary>The item rests just above the surface.</summary>
        private const float PlaceLift = 0.3f;

        /// <summary>The clearance a spot needs above it to count as free.</summary>
        private const float PlaceRoom = 0.22f;
        /// <summary>How near the middle of the place a spot must be: the fallback ring out.</summary>
        private const float CrateNear = 60f;
        /// <summary>How near the middle of the place a spot inside the building, and one beside it, must be.</summary>
        private const float CrateInside = 12f;
        private const float CrateBeside = 20f;

        /// <summary>How much clear height a crate needs over its spot, and how far over the ground a surface may be to hold one.</summary>
        private const float CrateTop = 1.5f;

        /// <summary>How long the ground around a place may still be loading before the trouble is reported.</summary>
        private const float CrateWait = 30f;

        /// <summary>How far over the ground a book may be laid.</summary>
        private const float BookTop = 2f;

        /// <summary>How far below the height it was laid at a laid item may lie before it counts as having fallen.</summary>
        private const float BookFell = 0.7f;
        private static float nextCrateTry;
        /// <summary>How far a barrel may drift, in flat metres, from where it was laid, and how far it may sink below the water, before it is laid again.</summary>
        private const float BarrelDrift = 10f;
        private const float BarrelSunk = 2f;

        internal static int ItemCount(string prefab)
        {
            Player player = Player.m_localPlayer;
            if (!player || string.IsNullOrEmpty(prefab)) return 0;
            Inventory inventory = player.GetInventory();
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            // Rows whose drop prefab bears this name are counted in full, except that a worn piece
            // of bronze starter gear is left out.
            int count = all.Where(i => i.m_dropPrefab && (i.m_dropPrefab.name ?? "") == prefab
                && (!WornStays(prefab) || !i.m_equipped)).Sum(i => i.m_stack);
            string shared = SharedName(prefab);
            // An item not in the ObjectDB has no shown name, and only the rows are counted.
            if (shared == null)
                return count;
            // What the game counts by this name beyond the rows in the player's own inventory.
            int reported = inventory.CountItems(shared, -1, false)
                - all.Where(i => i.m_shared.m_name == shared).Sum(i => i.m_stack);
            // The difference is clamped at zero, so the total is never below what the rows
            // themselves hold.
            return count + Mathf.Max(0, reported);
        }

        /// <summary>The name the game shows and keys its items by; null for a name not in the ObjectDB.</summary>
        private static string SharedName(string prefab)
        {
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            // A prefab the ObjectDB returns is taken to carry an ItemDrop; the null check covers
            // only a missing prefab.
            return go ? go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// The distance on the ground plane with height left out: (0,5,0) to (3,-2,4) gives 5.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return (a - b).magnitude; }

        /// <summary>Whether the player is steering a ship or standing on one.</summary>
        internal static bool OnBoat(Player p) =>
            p.GetControlledShip() != null || p.GetStandingOnShip() != null;

        /// <summary>Whether an objective names a trader to walk to.</summary>
        internal static bool Guided(ObjectiveDef o) =>
            o.Kind == ObjectiveKind.TurnIn || o.Kind == ObjectiveKind.Deliver;

        /// <summary>Whether a point is inside the safe dome of the trader nearest to a camp.</summary>
        internal static bool InDomeAt(Vector3 camp, Vector3 player) =>
            TraderSafeZone.TryNearest(camp, 80f, out Vector3 center, out float radius) && Flat(center, player) <= radius;

        /// <summary>Whether an objective's place is drawn as a circle on the map.</summary>
        internal static bool Ringed(QuestDef q, int i) =>
            Searched(q, i) || (q.Objectives[i].Kind == ObjectiveKind.KillGroup && q.Objectives[i].AnyKills.Count > 0 && HasCircle(q.Objectives[i])) || (q.Objectives[i].Kind == ObjectiveKind.Collect && string.IsNullOrEmpty(q.Objectives[i].Look) && HasCircle(q.Objectives[i]));

        /// <summary>Whether an objective is a place searched within a circle rather than a spot pointed at.</summary>
        internal static bool Searched(QuestDef q, int i)
        {
            ObjectiveDef o = q.Objectives[i];
            bool noted;
            if (o.Kind == ObjectiveKind.Marker || o.Kind == ObjectiveKind.ReachNear || o.Kind == ObjectiveKind.Near || o.Kind == ObjectiveKind.Pickup || o.Kind == ObjectiveKind.EnterByBoat || o.Kind == ObjectiveKind.ReachAtNight) noted = true;
            else if (o.Kind == ObjectiveKind.Trail && o.Investigate) noted = true;
            else if (o.Kind == ObjectiveKind.Inspect) noted = o.Search;
            else noted = false;
            // A place inside a dungeon is never searched by its circle.
            return noted && HasCircle(o) && !o.InDungeon && (o.Kind != ObjectiveKind.Pickup || q.Id != "midka_q2_miki");
        }

        internal static bool HasCircle(ObjectiveDef o) =>
            o.Circle && (o.Kind == ObjectiveKind.Marker || o.Kind == ObjectiveKind.Near || o.Kind == ObjectiveKind.EnterByBoat || o.Kind == ObjectiveKind.Collect || o.Kind == ObjectiveKind.ReachAtNight || o.Kind == ObjectiveKind.Pickup || o.Kind == ObjectiveKind.ReachNear || o.Kind == ObjectiveKind.GoToTrader || o.Kind == ObjectiveKind.EnterDungeon || o.Kind == ObjectiveKind.Trail || o.Kind == ObjectiveKind.KillBoss || o.Kind == ObjectiveKind.SeaGauntlet || o.Kind == ObjectiveKind.LightBeacons || IsSitePhase(o.Kind) || (o.Kind == ObjectiveKind.KillTracked && !o.NeedInterior));

        /// <summary>The things a step calls for: its list, or the one item it names.</summary>
        internal static IEnumerable<RewardDef> ItemsOf(ObjectiveDef o) =>
            o.Needs.Count > 0 ? (IEnumerable<RewardDef>)o.Needs
                : string.IsNullOrEmpty(o.Item) ? (IEnumerable<RewardDef>)new RewardDef[0]
                : new[] { new RewardDef(o.Item, o.Count, false) };

        /// <summary>Whether every thing the step calls for is carried.</summary>
        internal static bool NeedsMet(ObjectiveDef o) => ItemsOf(o).All(n => ItemCount(n.Prefab) >= n.Amount);

        // Bronze starter gear: a worn piece of it is neither counted nor taken.
        private static bool WornStays(string prefab) => prefab == "MaceBronze" || prefab == "ShieldBronzeBuckler" || prefab == "HelmetBronze" || prefab == "ArmorBronzeChest" || prefab == "ArmorBronzeLegs";

        internal static void Take(string prefab, int n)
        {
            Player player = Player.m_localPlayer;
            string name = SharedName(prefab);
            if (!player || name == null) return;
            Inventory inv = player.GetInventory();
            // Outside the bronze starter gear the removal by name takes rows with no regard to
            // whether they are worn.
            if (!WornStays(prefab)) { inv.RemoveItem(name, n); return; }
            // Rows not worn are taken first.
            foreach (ItemDrop.ItemData row in inv.GetAllItems().Where(i => !i.m_equipped && i.m_shared.m_name == name).ToList())
            {
                // The count still owed is checked before each row, so no row is touched once the
                // whole amount is taken.
                if (n <= 0) return;
                // A row gives at most what is still owed: a stack of 10 against 4 owed gives 4.
                int was = Mathf.Min(row.m_stack, n);
                inv.RemoveItem(row, was);
                n -= was;
            }
            // Only when the unworn rows fell short do the worn ones come into it.
            if (n <= 0) return;
            // The worn rows are kept out of the removal by name for its duration, and get their world level back afterwards.
            List<KeyValuePair<ItemDrop.ItemData, int>> worn = inv.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_name == name).Select(i => new KeyValuePair<ItemDrop.ItemData, int>(i, i.m_worldLevel)).ToList();
            // With the world level at -1 the removal by name passes over the worn rows; each row's
            // own level is remembered for the restore.
            foreach (KeyValuePair<ItemDrop.ItemData, int> e in worn) e.Key.m_worldLevel = -1;
            // The finally puts every worn row's world level back even when the removal throws.
            try { inv.RemoveItem(name, n); }
            finally { foreach (KeyValuePair<ItemDrop.ItemData, int> e in worn) e.Key.m_worldLevel = e.Value; }
        }

        internal static string DisplayName(string prefab)
        {
            string shared = SharedName(prefab);
            // A prefab with no shown name is shown by its own name.
            return shared != null ? Localization.instance.Localize(shared) : prefab;
        }

        /// <summary>The line an objective is to be read by: the scripted line for the outcome a fight or a meeting ended with, else the line every run shares.</summary>
        internal static string TextOf(QuestDef q, int i)
        {
            ObjectiveDef o = q.Objectives[i];
            string outcome = QuestProgress.Var(q, "outcome");
            // Outside the dungeon this Pickup reads as a call to go back in, whatever the outcome.
            if (q.Id == "midka_q2_miki" && o.Kind == ObjectiveKind.Pickup && Player.m_localPlayer && !Player.m_localPlayer.InInterior()) return Tr.T("Go back to the dungeon and find Miki");
            // A dungeon step read outdoors is prefixed with the call to go back, only while no
            // outcome has been set.
            if (o.InDungeon && Player.m_localPlayer && !Player.m_localPlayer.InInterior() && outcome == null) return Tr.F("Go back to the dungeon: {0}", o.Text);
            // An outcome with no scripted line falls back to the shared text.
            return outcome != null && o.TextByOutcome.TryGetValue(outcome, out string scripted) ? scripted : o.Text;
        }

        /// <summary>The lines shown under an objective: a kill tally, or the items a gather step needs.</summary>
        internal static IEnumerable<(string, bool)> SubLines(QuestDef q, int i)
        {
            ObjectiveDef o = q.Objectives[i];
            if (o.Kind == ObjectiveKind.KillTally) foreach ((string line, bool ok) in QuestTally.Lines(q, i)) yield return (line, ok);
            else if (o.Kind == ObjectiveKind.Gather) foreach (RewardDef n in o.Needs) { int have = Mathf.Min(ItemCount(n.Prefab), n.Amount); yield return (DisplayName(n.Prefab) + " " + have + "/" + n.Amount, have >= n.Amount); }
        }

        /// <summary>Which of a collect objective's copies is sought next: for a find-by-look objective the first copy not yet found, else the number carried.</summary>
        internal static int CollectIndex(QuestDef q, ObjectiveDef o)
        {
            if (!string.IsNullOrEmpty(o.Look))
            {
                // Copies are marked found by the bf0, bf1, ... vars; the first unmarked index is
                // the next sought.
                for (int i = 0; i < o.Count; i++) if (QuestProgress.Var(q, "bf" + i) == null) return i;
                // With every copy found the last index is kept, never one past the end; with a
                // Count of 0 it is 0.
                return Mathf.Max(0, o.Count - 1);
            }
            // Carrying 2 of 3 points at copy 2; the index stays within 0 and Count - 1.
            return Mathf.Clamp(ItemCount(o.Item), 0, Mathf.Max(0, o.Count - 1));
        }

        /// <summary>Whether an objective's sea-overlay marker is revealed yet: an Encounter shows only once its script raises the flag, while every other kind is always revealed.</summary>
        internal static bool Revealed(QuestDef q, int i) =>
            q.Objectives[i].Kind != ObjectiveKind.Encounter || SeaEncounterRunner.Revealed(q);

        /// <summary>The text shown after an objective's line: a count, a hint, or that its place is still being located.</summary>
        internal static string Suffix(QuestDef q, int i, Vector3? playerPos)
        {
            ObjectiveDef o = q.Objectives[i];
            string inside = QuestSites.Suffix(q, i);
            // A site's own suffix comes before any other.
            if (inside.Length > 0) return inside;
            if (o.Kind == ObjectiveKind.Collect)
                return " " + Mathf.Min(ItemCount(o.Item), o.Count) + "/" + o.Count;
            if (o.Kind == ObjectiveKind.ReachAtNight || (o.Kind == ObjectiveKind.Pickup && q.Id == "grimvald_q1_recipe"))
            {
                if (!EnvMan.IsNight())
                {
                    Vector2? place = QuestProgress.Vec(q, "t");
                    // The wait hint appears only by day and within 120 m of the marked place;
                    // elsewhere nothing is added.
                    if (place.HasValue && playerPos.HasValue && Flat(new Vector3(place.Value.x, 0, place.Value.y), playerPos.Value) < 120f) return Tr.T(" (wait for nightfall)");
                }
            }
            if (o.Kind == ObjectiveKind.EnterDungeon && Player.m_localPlayer &&
                Player.m_localPlayer.InInterior() && !InTargetDungeon(Player.m_localPlayer, q)) return Tr.T(" (this is not the marked dungeon)");
            // While the ground is still loading the place is unknown, and an empty row reads as finished.
            return HasCircle(o) && QuestProgress.Zone(q, i) == null && i == 0 ? " (locating...)" : "";
        }

        /// <summary>Runs every frame the player is in the world, for the one quest in progress that needs it.</summary>
        internal static void Tick(Player player, QuestDef q, int step)
        {
            // On the first pass the clock is only set, and the extra request is sent on later
            // passes, one every CrateWait seconds, until the boss var exists.
            if (q.Id == "garvinia_04_name_on_stone" && QuestProgress.Var(q, "boss") == null && Time.time > nextBoss) { bool first = nextBoss == 0f; nextBoss = Time.time + CrateWait; if (!first) QuestFind.RequestExtra(q, player.transform.position, "boss"); }
            if (q.Id == "garvinia_05_proof_of_worth")
            {
                // The Bonemass trophy carried moves the quest to step 3; losing it puts it back to step 1.
                bool held = ItemCount("TrophyBonemass") > 0;
                // The return skips the rest of the tick, as the step has just changed under it.
                if (held && step < 3) { QuestProgress.SetStep(q, 3); return; }
                if (!held && step == 3) { QuestProgress.SetStep(q, 1); return; }
            }
            QuestDungeon.WatchDoor(player, q);
            QuestDungeon.WatchEntry(player, q);
            QuestDungeon.WatchGone(player, q, step);
            if (q.Id == "bjarki_03_kelp_barrels") OwnBarrels(q);
            if (q.Id == "midka_q3_rudy" && !QuestProgress.Vec(q, "t").HasValue) QuestWorld.RudyCamp(q);
            // The step passed in must index the objectives; it is not checked here.
            ObjectiveDef o = q.Objectives[step];
            Vector3? zone = QuestProgress.Zone(q, step);
            Vector3 pos = player.transform.position;
            switch (o.Kind)
            {
                case ObjectiveKind.GoToZone: if (zone != null && Flat(zone.Value, pos) <= o.Radius) Done(q); break;
                // Once a spot is sought the player must come within CrateBeside of it; before
                // that, the zone with the trail circle's radius or the objective's own.
                case ObjectiveKind.Marker: { Vector3? at = QuestSites.Sought(q, step); if (at.HasValue ? Flat(at.Value, pos) <= CrateBeside : zone != null && Flat(zone.Value, pos) <= (QuestProgress.LeadsTrail(q, step) ? CircleRadius(q, step) : o.Radius)) Done(q); break; }
                // NearBuffer widens the radius, so a 30 m radius with a 10 m buffer completes at
                // 40 m.
                case ObjectiveKind.Near: if (zone != null && Flat(zone.Value, pos) <= o.Radius + o.NearBuffer) Done(q); break;
                case ObjectiveKind.EnterByBoat:
                {
                    // Judged by the marker over the water, or while there is none, by the objective's place.
                    Vector2? high = QuestProgress.Vec(q, "t");
                    // With neither a marker nor a zone the player's own position is used, so the
                    // step completes at once.
                    Vector3 mark = high.HasValue ? new Vector3(high.Value.x, 0f, high.Value.y) : zone ?? pos;
                    if (Flat(mark, pos) <= o.Observe)
                    {
                        // The encounter steps that follow take this place as theirs.
                        int next = step + 1;
                        // Every encounter step right after this one gets the place, stopping at
                        // the first that is not an encounter.
                        for (; next < q.Objectives.Count && IsEncounter(q.Objectives[next].Kind); next++)
                            QuestProgress.SetVec(q, "c" + next, new Vector2(mark.x, mark.z));
                        // Done is called after the places are written, so the next steps find
                        // their centre when they begin.
                        Done(q);
                    }
                    break;
                }
                case ObjectiveKind.Gather: if (NeedsMet(o)) Done(q); break;
                case ObjectiveKind.Deliver:
                    // The cargo no longer carried whole puts the quest back to its first step.
                    if (q.Id == "grimvald_q6_rations" && !NeedsMet(q.Objectives[0])) QuestProgress.SetStep(q, 0);
                    if (q.Id == "midka_q3_rudy" && !NeedsMet(q.Objectives[0])) QuestProgress.SetStep(q, 0);
                    break;
                case ObjectiveKind.TurnIn:
                    // Put back to the step before when what it gathered is no longer carried whole.
                    if (step > 0 && q.Objectives[step - 1].Kind == ObjectiveKind.Gather && !NeedsMet(q.Objectives[step - 1])) QuestProgress.SetStep(q, step - 1);
                    else if (q.Id == "grimvald_q2_barrels" && !NeedsMet(o)) QuestProgress.SetStep(q, step - 1);
                    break;
                case ObjectiveKind.ReachAtNight:
                {
                    Vector2? watching = QuestProgress.Vec(q, "t");
                    if (q.Id == "mokra_05_gossip_of_the_dead")
                    {
                        if (zone != null && EnvMan.IsNight() && Flat(zone.Value, pos) <= CircleRadius(q, step)) Done(q);
                    }
                    else
                    {
                        // Reached at night near the watched place, or inside the search circle the step keeps from another.
                        Vector3? searchPlace = !QuestProgress.SearchCircleKept(q, step, out int kept) || q.Objectives[kept].Kind == ObjectiveKind.Marker
                            ? (Vector3?)null : QuestProgress.CircleCenter(q, step);
                        if (watching != null && EnvMan.IsNight())
                            if (Flat(new Vector3(watching.Value.x, 0f, watching.Value.y), pos) <= 30f
                                || (searchPlace != null && Flat(searchPlace.Value, pos) <= CircleRadius(q, step))) Done(q);
                    }
                    break;
                }
                case ObjectiveKind.Pickup:
                    if (ItemCount(o.Item) >= o.Count) Done(q);
                    break;
                case ObjectiveKind.Collect:
                    if (ItemCount(o.Item) >= o.Count) Done(q);
                    break;
                case ObjectiveKind.ReachNear:
                    {
                        // The objective's own observe distance says how near is near enough.
                        Vector2? high = QuestProgress.Vec(q, o.PlaceKey);
                        // Left unreached, the step writes its trace every twenty seconds at most.
                        if (high.HasValue && Flat(new Vector3(high.Value.x, 0f, high.Value.y), pos) <= o.Observe) Done(q);
                        else ReachTrace(q, step, o, high, pos);
                        break;
                    }
                case ObjectiveKind.EnterDungeon: if (InTargetDungeon(player, q, 45f)) Done(q); break;
                case ObjectiveKind.KillTracked:
                    foreach (string wk in o.TrackKeys) QuestKillRange.Watch(player, q, wk);
                    // Every tracked key has to be killed and not missed; one unkilled key keeps
                    // the step open.
                    if (o.TrackKeys.All(k => Killed(q, k) && !QuestKillRange.Missed(q, k))) Done(q);
                    else if (KillJudgeable(player, q, o))
                    {
                        foreach (string k in o.TrackKeys) MarkSeen(q, k);
                        if (o.TrackKeys.All(k => Dead(q, k) && !QuestKillRange.Missed(q, k))) Done(q);
                    }
                    break;
                case ObjectiveKind.ReadLetter:
                    if (QuestProgress.Var(q, "read") != null) Done(q);
                    break;
                case ObjectiveKind.GoToTrader:
                    // Put back to the step before when what it gathered is no longer carried whole.
                    if (step > 0 && q.Objectives[step - 1].Kind == ObjectiveKind.Gather && !NeedsMet(q.Objectives[step - 1])) QuestProgress.SetStep(q, step - 1);
                    else
                    {
                        // Only for these quests is an unknown trader place timed and reported.
                        if (q.Id == "grimvald_q6_rations" || q.Id == "rudy_06_swamp_salve" || q.Id == "garvinia_06_arrows_for_the_siege" || q.Id == "mokra_06_mountain_glass" || q.Id == "midka_q3_rudy") CampUnknown(player, q, zone != null);
                        // The trader is reached within the objective's radius of the zone.
                        if (zone != null && Flat(zone.Value, pos) <= o.Radius) Done(q);
                    }
                    break;
            }
            // The step and state are read again, as anything above may have advanced, set back or
            // ended the quest; the site and spawn work then run only for an unchanged step.
            if (QuestProgress.Step(q) == step && QuestProgress.GetState(q) == QuestState.Active) QuestSites.Tick(player, q, step, o);
            if (QuestProgress.Step(q) == step && QuestProgress.GetState(q) == QuestState.Active) Spawn(player, q, step);
        }

        /// <summary>Turns kelp barrels the player carries into Bjarki's own, unless the barrel errand is active.</summary>
        private static void OwnBarrels(QuestDef q)
        {
            QuestDef errand = QuestCatalog.Get("grimvald_q2_barrels");
            // While the barrel errand is active the kelp barrels stay as they are, since that
            // errand counts them.
            if (errand != null && QuestProgress.GetState(errand) == QuestState.Active) return;
            int carried = ItemCount(Barrel);
            if (carried <= 0) return;
            Take(Barrel, carried);
            // The barrels are given back one for one as Bjarki's own: 3 taken, 3 given.
            QuestProgress.GiveSome("IT_BjarkiBarrel", carried);
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + carried + " barrel(s) changed to Bjarki's own.");
        }

        /// <summary>Reports the trouble when a trader's place has stayed unknown longer than <see cref="CampWait"/>.</summary>
        /// <param name="known">True while the place is known: the clock is cleared.</param>
        private static void CampUnknown(Player player, QuestDef q, bool known)
        {
            // A known place, or a new player, resets the clock to -1; a known place stops there.
            if (known || campUnknownFor != player) { campUnknownFor = player; campUnknownSince = -1f; if (known) return; }
            // The first unknown tick only starts the clock.
            if (campUnknownSince < 0f) { campUnknownSince = Time.time; return; }
            // After CampWait seconds unknown the trouble is reported on every tick that follows,
            // not only once.
            if (Time.time - campUnknownSince > CampWait) QuestTrouble.NoPlace(q);
        }

        /// <summary>Advances past the current objective, with a note in the log of where it happened.</summary>
        private static void Done(QuestDef q)
        {
            // The log note may fail without stopping the advance that follows.
            try
            {
                int phase = QuestProgress.Step(q);
                Player player = Player.m_localPlayer;
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": objective " + phase
                    + (phase >= 0 && phase < q.Objectives.Count ? " '" + q.Objectives[phase].Text + "'" : "")
                    + " done" + (player ? " at " + player.transform.position.ToString("F0") : "") + ".");
            }
            catch (Exception) { }
            // The advance runs even if the note threw.
            QuestProgress.Advance(q);
        }

        /// <summary>Traces a ReachNear that has not resolved while the player is within 400 m of it: the distance, the door and the location the world holds in the target's zone, at most every twenty seconds per quest.</summary>
        private static void ReachTrace(QuestDef q, int step, ObjectiveDef o, Vector2? target, Vector3 pos)
        {
            try
            {
                if (!target.HasValue) return;
                Vector3 at = new Vector3(target.Value.x, 0f, target.Value.y);
                float distance = Flat(at, pos);
                // Beyond 400 m nothing is traced.
                if (distance > 400f) return;
                if (reachTraceAt.TryGetValue(q.Id, out float nextTrace) && Time.time < nextTrace) return;
                // The next trace for this quest is held back 20 s.
                reachTraceAt[q.Id] = Time.time + 20f;
                Vector2? door = QuestProgress.Vec(q, "d");
                string world = "no location instance in the target's zone";
                ZoneSystem zones = ZoneSystem.instance;
                if (zones != null && zones.m_locationInstances.TryGetValue(ZoneSystem.GetZone(at), out ZoneSystem.LocationInstance location))
                    world = "'" + (location.m_location?.m_prefabName ?? "?") + "' placed=" + location.m_placed + " at " + location.m_position.ToString("F1") + " (" + Flat(location.m_position, at).ToString("F0") + " m from the target)";
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": objective " + step + " '" + o.Text + "': " + distance.ToString("F0") + " m (flat) from the target " + at.ToString("F0")
                    + ", done at " + o.Observe.ToString("F0") + " m; player " + pos.ToString("F1") + ", door " + (door.HasValue ? door.Value.ToString("F0") : "not found")
                    + ", zone loaded=" + (zones != null && zones.IsZoneLoaded(at)) + ", world has " + world + ".");
            }
            catch (Exception) { }
        }

        /// <summary>When each quest's ReachNear trace may next be written.</summary>
        private static readonly Dictionary<string, float> reachTraceAt = new Dictionary<string, float>();

        /// <summary>Keys already reported as spent, so the refusal is told once rather than every check.</summary>
        private static readonly HashSet<string> respawnSpentTold = new HashSet<string>();

        // Watched instances proved loaded this session, keyed by quest, key and ZDO id.
        private static readonly HashSet<string> aliveThisSession = new HashSet<string>();

        /// <summary>Allows a respawn unless it has already been made the most times, counted per quest and tag.</summary>
        internal static bool AllowRespawn(QuestDef q, string tag, int max = 3)
        {
            // A missing or unreadable count reads as 0.
            int spent = 0; int.TryParse(QuestProgress.Var(q, "rsp." + tag), out spent);
            if (spent >= max)
            {
                // The refusal is logged once per quest and tag for the session.
                if (respawnSpentTold.Add(q.Id + "|" + tag))
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": '" + tag + "' was respawned " + spent + " times already, not again.");
                return false;
            }
            // The count goes up on every allowed respawn: with the default max of 3, the 4th call
            // is refused.
            QuestProgress.SetVar(q, "rsp." + tag, (spent + 1).ToString());
            return true;
        }

        /// <summary>Marks a watched instance as seen once its ZDO is found loaded in the scene.</summary>
        internal static void MarkSeen(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            // Once seen, a key stays seen; the var is not written again.
            if (value == null || QuestProgress.Var(q, key + ".seen") != null || ZDOMan.instance == null) return;
            string[] parts = value.Split(';');
            long id; uint user;
            // The stored value is two numbers split by ';', which must parse as a long and a uint
            // in that order.
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(id, user));
            // A ZDO that exists but has no loaded instance does not count as seen.
            if (zdo != null && ZNetScene.instance && ZNetScene.instance.FindInstance(zdo))
                QuestProgress.SetVar(q, key + ".seen", "1");
        }

        /// <summary>Whether the player is in the dungeon the quest marks, and not another one: the quest says so, or the player stands in the zone of the marked place.</summary>
        internal static bool InTargetDungeon(Player player, QuestDef q, float radius = 120f)
        {
            if (!player.InInterior()) return false;
            Vector2? marked = QuestProgress.Vec(q, "t");
            if (marked == null) return false;
            // Inside a marked dungeon, the in var or a shared zone with the mark is enough.
            return QuestProgress.Var(q, "in") != null || SameZone(player.transform.position, new Vector3(marked.Value.x, 0, marked.Value.y));
        }

        /// <summary>Whether two places stand in one zone of the world grid.</summary>
        internal static bool SameZone(Vector3 a, Vector3 b) =>
            ZoneSystem.GetZone(a) == ZoneSystem.GetZone(b);

        /// <summary>Whether a kill objective can be judged from where the player stands: in its dungeon when it needs an interior, else outdoors within 120 m of the marked place.</summary>
        private static bool KillJudgeable(Player player, QuestDef q, ObjectiveDef o)
        {
            // Needing an interior, any dungeon is accepted while no place is marked.
            if (o.NeedInterior) return player.InInterior() && (QuestProgress.Vec(q, "t") == null || InTargetDungeon(player, q));
            Vector2? marked = QuestProgress.Vec(q, "t");
            // Outdoors the kill can be judged only within 120 m of the marked place.
            return marked != null && !player.InInterior() && Flat(new Vector3(marked.Value.x, 0f, marked.Value.y), player.transform.position) <= 120f;
        }

        /// <summary>Remembers a watched instance as alive this session once its ZDO is found loaded in the scene.</summary>
        internal static void NoteAlive(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            // An instance proved alive is remembered for the session by quest, key and value, so a
            // new value under the same key is checked again.
            if (value == null || ZDOMan.instance == null || aliveThisSession.Contains(q.Id + "." + key + "=" + value)) return;
            string[] parts = value.Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(id, user));
            if (zdo != null && ZNetScene.instance && ZNetScene.instance.FindInstance(zdo)) aliveThisSession.Add(q.Id + "." + key + "=" + value);
        }

        /// <summary>Whether a watched instance was seen, not killed, is gone, and was not proved alive this session.</summary>
        internal static bool Lost(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            // Unseen or killed instances are never lost.
            if (value == null || QuestProgress.Var(q, key + ".seen") == null || QuestProgress.Var(q, key + ".killed") != null) return false;
            return Gone(q, key) && !aliveThisSession.Contains(q.Id + "." + key + "=" + value);
        }

        /// <summary>True once a watched instance is killed, or was seen and is now gone.</summary>
        internal static bool Dead(QuestDef q, string key) =>
            QuestProgress.Var(q, key) != null &&
            (Killed(q, key) || (QuestProgress.Var(q, key + ".seen") != null && Gone(q, key)));

        /// <summary>Whether the quest's killed record for this key is present.</summary>
        internal static bool Killed(QuestDef q, string key) =>
            QuestProgress.Var(q, key + ".killed") != null;

        /// <summary>Whether the world is loaded around the player: only after fifteen seconds with the same player, and where the area is ready.</summary>
        internal static bool WorldKnown()
        {
            Player player = Player.m_localPlayer;
            if (!player) return false;
            // The clock starts again for each new player object, as after a respawn or a world
            // change.
            if (player != judgedFor) { judgedFor = player; judgedSince = Time.time; }
            // The first 15 seconds with a player never count as loaded.
            if (Time.time - judgedSince < 15f) return false;
            // Without a ZNetScene the world counts as known once the wait is over.
            return ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(player.transform.position);
        }

        /// <summary>True when a watched key names a ZDO that no longer exists, judged only in a loaded world.</summary>
        internal static bool Gone(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            if (value == null || ZDOMan.instance == null) return false;
            // Only where this world is actually loaded the ZDO's absence means the instance was destroyed rather than that it has not loaded.
            if (!WorldKnown()) return false;
            string[] parts = value.Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return false;
            // A ZDO missing here still counts as present when the dungeon code resolves the key.
            return ZDOMan.instance.GetZDO(new ZDOID(id, user)) == null && !QuestDungeon.Resolve(q, key);
        }

        /// <summary>The objective kinds that take place at a site with its own circle.</summary>
        internal static bool IsSitePhase(ObjectiveKind k)
            => k == ObjectiveKind.KillGroup || k == ObjectiveKind.DestroySite
            || k == ObjectiveKind.Inspect || k == ObjectiveKind.PlaceBait
            || k == ObjectiveKind.HideNear || k == ObjectiveKind.NearSite
            || k == ObjectiveKind.Stoke
            || k == ObjectiveKind.TarBook || k == ObjectiveKind.AskDwarf
            || k == ObjectiveKind.RevealCaravan;

        /// <summary>The radius of the search circle a step owns.</summary>
        internal static float CircleRadius(QuestDef q, int step)
        {
            ObjectiveDef o = q.Objectives[step];
            ObjectiveDef keep = q.Objectives[0];
            // Once v3 is 1 in this quest, the first objective's radius is used.
            if (q.Id == "troldad_05_former_home" && QuestProgress.Var(q, "v3") == "1") return keep.Radius;
            // A step that leads a trail takes the next step's radius, so the step after it must
            // exist.
            if (QuestProgress.LeadsTrail(q, step)) return q.Objectives[step + 1].Radius;
            // Kept circles take the radius of the step that owns them, which may call this again.
            if (QuestProgress.SearchCircleKept(q, step, out int searching)) return CircleRadius(q, searching);
            if (QuestProgress.ClanCircleKept(q, step, out int clan)) return CircleRadius(q, clan);
            if (IsSitePhase(o.Kind) && !o.InDungeon) {
                // Site steps on the same site share the largest radius among them, never less than
                // CrateWait (30).
                float radius = CrateWait; foreach (ObjectiveDef other in q.Objectives) if (IsSitePhase(other.Kind) && !other.InDungeon && other.SiteKey == o.SiteKey) radius = Mathf.Max(radius, other.Radius);
                // The shared site radius is capped at 60: radii of 20 and 90 give 60.
                return Mathf.Min(radius, 60f);
            }
            // A first Marker step's radius holds for every later step but a Trail.
            return keep.Kind == ObjectiveKind.Marker && o.Kind != ObjectiveKind.Trail ? keep.Radius : o.Radius;
        }

        /// <summary>Whether a kind is one of the encounter steps.</summary>
        internal static bool IsEncounter(ObjectiveKind k)
            => k == ObjectiveKind.Encounter || k == ObjectiveKind.EncounterWait || k == ObjectiveKind.EncounterKill;

        /// <summary>Whether a watched key's ZDO still exists.</summary>
        internal static bool Alive(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            if (value == null || ZDOMan.instance == null) return false;
            string[] parts = value.Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return false;
            return ZDOMan.instance.GetZDO(new ZDOID(id, user)) != null;
        }

        /// <summary>Where a watched key's entity stands, from its ZDO; null when the ZDO is gone or the key names none.</summary>
        internal static Vector3? PositionOf(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            if (value == null || ZDOMan.instance == null) return null;
            string[] parts = value.Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(id, user));
            return zdo != null ? (Vector3?)zdo.GetPosition() : null;
        }

        /// <summary>Whether the ZDO a key names belongs to something else than the given prefab.</summary>
        private static bool OtherItem(QuestDef q, string key, string prefab)
        {
            // The key must hold a value and ZDOMan must exist; this is not checked here.
            string[] parts = QuestProgress.Var(q, key).Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(id, user));
            // A ZDO that is gone, or a value that does not parse, does not count as another item.
            return zdo != null && zdo.GetPrefab() != prefab.GetStableHashCode();
        }

        /// <summary>Destroys a watched key's entity and clears the key: through its view where it is loaded, else by destroying its ZDO.</summary>
        internal static void Despawn(QuestDef q, string key)
        {
            string value = QuestProgress.Var(q, key);
            if (value == null) return;
            // Cleared first, so that a ZDO that is slow to go does not get destroyed a second time.
            QuestProgress.SetVar(q, key, null);
            QuestProgress.SetVar(q, key + ".on", null);
            string[] parts = value.Split(';');
            long id; uint user;
            if (parts.Length != 2 || !long.TryParse(parts[0], out id) || !uint.TryParse(parts[1], out user)) return;
            ZDO zdo = ZDOMan.instance?.GetZDO(new ZDOID(id, user));
            if (zdo == null) return;
            ZNetView view = ZNetScene.instance?.FindInstance(zdo);
            if (view)
            {
                ZNetView removal = view.GetComponent<ZNetView>();
                // Taking ownership first lets this client destroy the view.
                if (removal && removal.IsValid()) { removal.ClaimOwnership(); removal.Destroy(); return; }
            }
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>Removes the found items the player carries and destroys every entity the quest's keys still name; returns how many were taken and destroyed.</summary>
        internal static int DespawnAll(QuestDef q)
        {
            // Found items carried are taken first, so the count covers both.
            int count = TakeFound(q);
            foreach (string name in QuestProgress.VarNames(q))
            {
                string[] got = QuestProgress.Var(q, name)?.Split(';');
                long id; uint user;
                if (got == null || got.Length != 2 || !long.TryParse(got[0], out id) || !uint.TryParse(got[1], out user)) continue;
                // Vars that parse as ids but name no ZDO are left untouched.
                if (ZDOMan.instance?.GetZDO(new ZDOID(id, user)) == null) continue;
                Despawn(q, name);
                count++;
            }
            return count;
        }

        /// <summary>Whether an objective's item is a quest item found in the world: a pickup, or a collect no other quest asks for, of an IT_ prefab.</summary>
        private static bool Found(QuestDef q, ObjectiveDef o)
        {
            if (o.Kind != ObjectiveKind.Pickup && (o.Kind != ObjectiveKind.Collect
                || QuestCatalog.All.Any(other => !ReferenceEquals(other, q) && other.Objectives.Any(x => x.Item == o.Item))))
                return false;
            // Only IT_ prefabs count.
            return !string.IsNullOrEmpty(o.Item) && o.Item.StartsWith("IT_", StringComparison.Ordinal);
        }

        /// <summary>The found items of a quest the player is still carrying.</summary>
        internal static List<RewardDef> FoundLeft(QuestDef q) =>
            q.Objectives.Where(o => Found(q, o) && ItemCount(o.Item) > 0)
                .Select(o => new RewardDef(o.Item, ItemCount(o.Item), false)).ToList();

        /// <summary>Removes every found item of a quest from the player's inventory, with a note in the log; returns how many were taken.</summary>
        internal static int TakeFound(QuestDef q)
        {
            int removed = 0;
            foreach (ObjectiveDef o in q.Objectives)
                if (Found(q, o))
                {
                    int carried = ItemCount(o.Item);
                    // Everything carried is taken, not just what the step needs.
                    if (carried > 0) { Take(o.Item, carried); removed += carried;
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + carried + " x " + o.Item + " left in the backpack from an earlier run, removed."); }
                }
            return removed;
        }

        /// <summary>Places an item at a point and records its ZDO under the key, with the height of the surface it was laid on. Unless afloat, the item is laid on the nearest surface found around the point.</summary>
        internal static bool SpawnAt(QuestDef q, string key, string prefabName, Vector3 pos, bool afloat = false)
        {
            GameObject prefab = ItemInGame(prefabName);
            if (!prefab) { QuestTrouble.NoItem(q, "the item " + prefabName + " is not in the game"); return false; }
            string what = "the water";
            float surfaceY = pos.y;
            if (!afloat)
            {
                if (!Surface(pos, out Vector3 top, out what))
                { Plugin.Instance.LoggerGarden("Quest " + q.Id + ": nothing for " + prefabName + " to lie on at " + pos.ToString("F1") + " (looked " + PlaceScan + " m over and under it); another spot is looked for."); return false; }
                // The item is raised PlaceLift above the surface it was laid on.
                surfaceY = top.y; pos = top + Vector3.up * PlaceLift;
            }
            GameObject placed = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ZDO zdo = NetObject(placed);
            // Where the game's switch against network objects was left on, the item is made once more with it off.
            if (zdo == null && ZNetView.m_forceDisableInit)
            {
                UnityEngine.Object.Destroy(placed);
                ZNetView.m_forceDisableInit = false;
                try { placed = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = true; }
                zdo = NetObject(placed);
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the game's switch \"no network objects\" was left on by another mod; " + prefabName + " was made once more with it off.");
            }
            if (zdo == null)
            { UnityEngine.Object.Destroy(placed); QuestTrouble.NoItem(q, "the item " + prefabName + " could not be made in the world (no network object)"); return false; }
            QuestMarkers.Stamp(placed);
            // Stored as UserID;ID, the order the readers parse in.
            QuestProgress.SetVar(q, key, zdo.m_uid.UserID + ";" + zdo.m_uid.ID);
            // Floating items store no height, so Fell never judges them.
            QuestProgress.SetVar(q, key + ".on", afloat ? null : surfaceY.ToString("R", CultureInfo.InvariantCulture));
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + prefabName + " laid on " + what + " at " + pos.ToString("F1") + ".");
            return true;
        }

        /// <summary>The valid network object of an instantiated item, or null where it has none.</summary>
        private static ZDO NetObject(GameObject go)
        {
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            ZDO zdo = view ? view.GetZDO() : null;
            return zdo != null && zdo.IsValid() ? zdo : null;
        }

        private static GameObject ItemInGame(string name)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db) return null;
            GameObject wanted = db.GetItemPrefab(name);
            if (wanted) return wanted;
            // An item prefab Jotunn still knows is put back into the game's lists, with a note in the log.
            GameObject made = null;
            try { made = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name); }
            catch (Exception) { }
            // Only a prefab with an ItemDrop is put back.
            if (!made || !made.GetComponent<ItemDrop>()) return null;
            // Only prefabs the ZNetScene lacks are registered with it.
            try { Jotunn.Managers.ItemManager.Instance.RegisterItemInObjectDB(made); if (ZNetScene.instance && !ZNetScene.instance.GetPrefab(name)) Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(made); }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest item " + name + ": could not be put back into the game's lists: " + e.Message); }
            // The result is read again from the ObjectDB, so a failed registration returns null.
            wanted = db.GetItemPrefab(name);
            if (wanted) Plugin.Instance.LoggerGarden("Quest item " + name + ": the game's item list had lost it, put back.");
            return wanted;
        }

        /// <summary>Looks down through a point, from <see cref="PlaceScan"/> over it to as far under it, and returns the surface above the water nearest to it in height that has room over it; failing that, the nearest one without room.</summary>
        internal static bool Surface(Vector3 pos, out Vector3 top, out string what)
        {
            top = default(Vector3); what = "";
            int solid = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            int terrain = LayerMask.NameToLayer("terrain");
            int all = solid | (1 << terrain);
            // Underground points at 3000 m or above skip the water floor.
            float low = pos.y < 3000f && ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel + PlaceLift : float.MinValue;
            float bestGap = float.MaxValue, pileUp = float.MaxValue;
            Vector3 pileTop = default(Vector3); string pile = "";
            // The cast starts PlaceScan above the point and runs twice PlaceScan down, covering 2
            // m either side.
            foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * PlaceScan, Vector3.down, 2f * PlaceScan, all, QueryTriggerInteraction.Ignore))
            {
                float gap = Mathf.Abs(hit.point.y - pos.y);
                // Hits under the water plus PlaceLift are skipped.
                if (hit.point.y < low) continue;
                string kind = hit.collider.gameObject.layer == terrain ? "the ground" : CrateBuilt(hit.collider) ? "a built floor" : "rock";
                // A crowded surface is held only as a fallback, the one nearest in height.
                if (!Free(hit.point, solid)) { if (gap < pileUp) { pileUp = gap; pileTop = hit.point; pile = kind + " (no room over it)"; } continue; }
                if (gap >= bestGap) continue;
                bestGap = gap; top = hit.point; what = kind;
            }
            if (bestGap < float.MaxValue) return true;
            // A crowded surface is used only when no free one is found.
            if (pileUp < float.MaxValue) { top = pileTop; what = pile; return true; }
            return false;
        }

        /// <summary>Like <see cref="Surface"/>; where that finds nothing, the highest surface above the water between the point and a little under the ground.</summary>
        internal static bool SurfaceUnder(Vector3 pos, out Vector3 top, out string what)
        {
            if (Surface(pos, out top, out what)) return true;
            if (pos.y >= 3000f || !ZoneSystem.instance) return false;
            int terrain = LayerMask.NameToLayer("terrain");
            int all = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small") | (1 << terrain);
            // The water is no surface to lay anything on.
            float water = ZoneSystem.instance.m_waterLevel + PlaceLift;
            float ground = ZoneSystem.instance.GetGroundHeight(pos);
            bool root = false;
            // The cast reaches PlaceScan under the ground height.
            foreach (RaycastHit hit in Physics.RaycastAll(pos, Vector3.down, Mathf.Max(0, pos.y - ground) + PlaceScan, all, QueryTriggerInteraction.Ignore))
            {
                if (hit.point.y < water) continue;
                // The highest hit above the water wins.
                if (!root || hit.point.y > top.y)
                {
                    root = true; top = hit.point;
                    what = hit.collider.gameObject.layer == terrain ? "the ground" : CrateBuilt(hit.collider) ? "a built floor" : "rock";
                }
            }
            return root;
        }
        private static bool Free(Vector3 point, int solid)
        {
            // A sphere of radius PlaceRoom, PlaceLift up from the point, has to touch nothing
            // solid.
            return !Physics.CheckSphere(point + Vector3.up * PlaceLift, PlaceRoom, solid, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Whether a laid item lies more than <see cref="BookFell"/> below the height it was laid at; the book's key falls back on the height of the kept spot.</summary>
        internal static bool Fell(QuestDef q, string key)
        {
            // A key without a stored height falls back to the kept spot's height, only for sid and
            // only while a cp is kept.
            string askersCheck = QuestProgress.Var(q, key + ".on") ?? (key == "sid" && QuestProgress.Var(q, "cp") != null ? QuestProgress.Var(q, "cpy") : null);
            if (askersCheck == null || !float.TryParse(askersCheck, NumberStyles.Float, CultureInfo.InvariantCulture, out float at)) return false;
            // A book laid at 10 counts as fallen under 9.3.
            Vector3? where = PositionOf(q, key); return where != null && where.Value.y < at - BookFell;
        }

        /// <summary>Whether the area around a site is ready at its centre and at four points <see cref="CrateInside"/> out.</summary>
        internal static bool CrateAreaReady(Vector3 centre)
        {
            if (!ZoneSystem.instance || !ZNetScene.instance) return false;
            // The centre and the four points 12 m out in each direction must all be ready.
            foreach (Vector3 step in new[] { Vector3.zero, new Vector3(CrateInside, 0, 0), new Vector3(-CrateInside, 0, 0), new Vector3(0, 0, CrateInside), new Vector3(0, 0, -CrateInside) })
                if (!ZNetScene.instance.IsAreaReady(centre + step)) return false;
            return true;
        }

        /// <summary>Whether a collider belongs to a built piece.</summary>
        internal static bool CrateBuilt(Collider c) =>
            c && (c.GetComponentInParent<WearNTear>() || c.GetComponentInParent<Piece>());

        /// <summary>Whether a crate would stand at a spot: nothing solid in its body, and support under at least three of its four sides.</summary>
        private static bool CrateFits(Vector3 p, int solid, int all)
        {
            // The body is a 0.35 m capsule from 0.45 m up to CrateTop.
            if (Physics.CheckCapsule(p + Vector3.up * 0.45f, p + Vector3.up * CrateTop, 0.35f, solid, QueryTriggerInteraction.Ignore)) return false;
            int corners = 0;
            foreach (Vector3 off in new[] { new Vector3(0.6f, 0, 0), new Vector3(-0.6f, 0, 0), new Vector3(0, 0, 0.6f), new Vector3(0, 0, -0.6f) })
                if (Physics.Raycast(p + off + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 0.9f, all, QueryTriggerInteraction.Ignore) && Mathf.Abs(h.point.y - p.y) < 0.4f) corners++;
            return corners >= 3;
        }

        /// <summary>Whether built walls stand around a spot: at least three of eight rays within 8 m meet a built piece.</summary>
        private static bool CrateWalled(Vector3 p, int solid)
        {
            int walls = 0;
            for (int i = 0; i < 8; i++)
                if (Physics.Raycast(p + Vector3.up, Quaternion.Euler(0, i * 45f, 0) * Vector3.forward, out RaycastHit h, 8f, solid, QueryTriggerInteraction.Ignore) && CrateBuilt(h.collider)) walls++;
            return walls >= 3;
        }

        /// <summary>A standing place for a crate: a random free spot on a built floor or inside walls within <see cref="CrateInside"/> of the centre; else the nearest free dry ground within <see cref="CrateBeside"/>, then within <see cref="CrateNear"/>.</summary>
        /// <remarks>With onTop, the highest surface at each point is tried first and the search stops at a built piece.</remarks>
        internal static bool CrateSpot(Vector3 centre, out Vector3 spot, out string @where, bool onTop = false)
        {
            spot = default(Vector3); @where = "";
            float low = ZoneSystem.instance.m_waterLevel + PlaceLift;
            int solid = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            int terrain = LayerMask.GetMask("terrain");
            int all = solid | terrain;
            List<Vector3> insideBest = new List<Vector3>();
            float top = onTop ? BookTop : CrateTop;
            // A 1 m grid over the square, trimmed to the disc of radius CrateInside.
            for (float dx = -CrateInside; dx <= CrateInside; dx++)
                for (float dz = -CrateInside; dz <= CrateInside; dz++)
                {
                    if (dx * dx + dz * dz > CrateInside * CrateInside) continue;
                    Vector3 q = new Vector3(centre.x + dx, 0, centre.z + dz);
                    if (!ZoneSystem.instance.GetGroundHeight(q, out float height)) continue;
                    // The cast starts 6 m over the top limit, so roofs are met before the floors
                    // under them.
                    RaycastHit[] hits = Physics.RaycastAll(new Vector3(q.x, height + top + 6, q.z), Vector3.down, top + 7, all, QueryTriggerInteraction.Ignore);
                    // With onTop hits run highest first, else lowest first.
                    System.Array.Sort(hits, (a, b) => (onTop ? b.point : a.point).y.CompareTo((onTop ? a.point : b.point).y));
                    foreach (RaycastHit hit in hits)
                    {
                        if (hit.point.y > height + top) continue;
                        bool built = CrateBuilt(hit.collider);
                        // A spot must be flat (normal at least 0.85), no more than 0.6 m under the
                        // ground, above the water, fit the crate, and lie on a built floor or
                        // within walls.
                        if (hit.normal.y >= 0.85f && hit.point.y >= height - 0.6f && hit.point.y >= low && CrateFits(hit.point, solid, all) && Free(hit.point, solid) && (built || CrateWalled(hit.point, solid)))
                        { insideBest.Add(hit.point); break; }
                        // With onTop the search stops at the first built piece, so spots under a
                        // roof are not tried.
                        if (onTop && built) break;
                    }
                }
            // One of the good spots is drawn at random.
            if (insideBest.Count > 0) { spot = insideBest[Random.Range(0, insideBest.Count)]; @where = "in the building (one of " + insideBest.Count + " good spots)"; return true; }
            foreach (float reach in new[] { CrateBeside, CrateNear })
            {
                float bestDistance = float.MaxValue;
                for (float dx = -reach; dx <= reach; dx++)
                    for (float dz = -reach; dz <= reach; dz++)
                    {
                        if (dx * dx + dz * dz > reach * reach) continue;
                        float searched = dx * dx + dz * dz;
                        // Spots no nearer than the best so far are skipped before any cast.
                        if (searched >= bestDistance) continue;
                        Vector3 q = new Vector3(centre.x + dx, 0, centre.z + dz);
                        if (!ZoneSystem.instance.GetGroundHeight(q, out float height) || height < low) continue;
                        q.y = height;
                        // The ground must be flat (normal at least 0.8) and free.
                        if (!Physics.Raycast(q + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, terrain, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.8f || !CrateFits(q, solid, all) || !Free(q, solid)) continue;
                        bestDistance = searched; spot = q;
                    }
                // CrateBeside is tried before CrateNear, so a nearer ring always wins.
                if (bestDistance < float.MaxValue) { @where = reach == CrateBeside ? "on the ground beside the building (no good spot in it)" : "on the ground further off (no free dry ground within " + CrateBeside + " m)"; return true; }
            }
            return false;
        }

        /// <summary>A place for the book when no crate spot is found: the nearest free surface above the water within 60 m.</summary>
        private static bool BookAnywhere(Vector3 centre, out Vector3 spot)
        {
            const float ScanRadius = 60f;
            spot = default(Vector3);
            float low = ZoneSystem.instance.m_waterLevel + PlaceLift;
            float best = float.MaxValue;
            int solid = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
            int all = solid | LayerMask.GetMask("terrain");
            for (float dx = -ScanRadius; dx <= ScanRadius; dx++)
                for (float dz = -ScanRadius; dz <= ScanRadius; dz++)
                {
                    float d = dx * dx + dz * dz;
                    // Only points nearer than the best so far are tried.
                    if (d > ScanRadius * ScanRadius || d >= best) continue;
                    Vector3 q = new Vector3(centre.x + dx, 0, centre.z + dz);
                    // The point needs a surface within 3 m under a cast from 2 m over the ground,
                    // above the water, clear for a 0.35 m sphere at 0.45 m and free.
                    if (!ZoneSystem.instance.GetGroundHeight(q, out float height) || !Physics.Raycast(new Vector3(q.x, height + 2, q.z), Vector3.down, out RaycastHit hit, 3f, all, QueryTriggerInteraction.Ignore) || hit.point.y < low || Physics.CheckSphere(hit.point + Vector3.up * 0.45f, 0.35f, solid, QueryTriggerInteraction.Ignore) || !Free(hit.point, solid)) continue;
                    best = d; spot = hit.point;
                }
            return best < float.MaxValue;
        }

        /// <summary>The spot a quest's item is laid at: the kept one where there is one, else one found once the ground around the place has loaded, kept for the next time.</summary>
        private static bool LaidSpot(QuestDef q, Vector3 at, string thing, out Vector3 spot)
        {
            spot = default(Vector3);
            Vector2? kept = QuestProgress.Vec(q, "cp");
            if (kept != null && float.TryParse(QuestProgress.Var(q, "cpy"), NumberStyles.Float, CultureInfo.InvariantCulture, out float kept_y))
            { spot = new Vector3(kept.Value.x, kept_y, kept.Value.y); return ZoneSystem.instance.IsZoneLoaded(spot); }
            if (Time.time < nextCrateTry) return false;
            // A new spot is looked for at most every two seconds.
            nextCrateTry = Time.time + 2f;
            bool book = q.Id == "grimvald_q1_recipe"; // only the book may be laid on any surface
            if (!CrateAreaReady(at))
            {
                // After the wait the book is laid once its own zone has loaded; anything else keeps waiting, and the trouble is reported.
                if (crateWaitSince < 0f) crateWaitSince = Time.time;
                // After CrateWait the book may be laid once its own zone has loaded, even though
                // the ring around it is not ready.
                if (!(book && Time.time - crateWaitSince > CrateWait && ZoneSystem.instance.IsZoneLoaded(at)))
                {
                    // The trouble is reported on every try after the wait.
                    if (Time.time - crateWaitSince > CrateWait) QuestTrouble.NoItem(q, "the ground at the place of " + thing + " did not load within " + CrateWait + " s");
                    return false;
                }
            }
            else crateWaitSince = -1f;
            bool found = CrateSpot(at, out spot, out string where, book);
            // For the book, a surface anywhere within 60 m is tried when no crate spot is found.
            if (!found && book && BookAnywhere(at, out spot)) { found = true; where = "on the nearest free surface"; }
            if (!found)
            {
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no free dry ground within " + CrateNear + " m of the place yet, trying again.");
                QuestTrouble.NoItem(q, "no free dry ground within " + CrateNear + " m of the place of " + thing);
                return false;
            }
            // The spot is kept, so later laying uses it without searching again.
            QuestProgress.SetVec(q, "cp", new Vector2(spot.x, spot.z));
            QuestProgress.SetVar(q, "cpy", spot.y.ToString("R", CultureInfo.InvariantCulture));
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + thing + " placed " + where + " at " + spot.x.ToString("F1") + ", " + spot.y.ToString("F1") + ", " + spot.z.ToString("F1") + ", " + Flat(at, spot).ToString("F1") + " m from the middle of the place.");
            return true;
        }

        /// <summary>Lays the world items a quest's current step needs once the player is near: the book at night, the supply crate, and the floating barrels; the dungeon quests are handed to their own code.</summary>
        private static void Spawn(Player player, QuestDef q, int step)
        {
            ObjectiveDef o = q.Objectives[step];
            Vector3 pos = player.transform.position;
            if (q.Id == "grimvald_q1_recipe" && (o.Kind == ObjectiveKind.ReachAtNight || o.Kind == ObjectiveKind.Pickup))
            {
                Vector2? marked = QuestProgress.Vec(q, "t");
                if (!marked.HasValue) return;
                Vector3 place = new Vector3(marked.Value.x, 0f, marked.Value.y);
                // The book is there only at night.
                if (!EnvMan.IsNight())
                {
                    // By day the book is taken away.
                    if (Alive(q, "sid")) Despawn(q, "sid");
                    return;
                }
                // Nothing is laid while the book is carried or the player is more than 60 m off.
                if (ItemCount(Book) > 0 || Flat(place, pos) > 60f) return;
                if (Alive(q, "sid"))
                {
                    if (Fell(q, "sid"))
                    {
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the book fell under its spot, laid again.");
                        Despawn(q, "sid");
                        // Clearing cp makes the next try look for a new spot.
                        QuestProgress.SetVar(q, "cp", null);
                    }
                    return;
                }
                // Before the first laying, an earlier spot is cleared.
                if (QuestProgress.Var(q, "bkv") == null) QuestProgress.SetVar(q, "cp", null);
                if (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(Book))
                {
                    QuestTrouble.NoItem(q, "the book could not be made");
                    return;
                }
                if (!LaidSpot(q, place, "the book", out Vector3 spot)) return;
                QuestProgress.SetVar(q, "bkv", "1");
                // A failed laying drops the spot, so another is tried.
                if (!SpawnAt(q, "sid", Book, spot)) QuestProgress.SetVar(q, "cp", null);
                return;
            }
            if (q.Id == "midka_q1_supplies" && (o.Kind == ObjectiveKind.ReachNear || o.Kind == ObjectiveKind.Pickup))
            {
                Vector2? marked = QuestProgress.Vec(q, "t");
                if (!marked.HasValue) return;
                Vector3 place = new Vector3(marked.Value.x, 0f, marked.Value.y);
                if (ItemCount("IT_MidkaSupplies") > 0) return;
                if (Alive(q, "sid"))
                {
                    if (Fell(q, "sid"))
                    {
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the crate fell under its spot, laid again.");
                        Despawn(q, "sid");
                        QuestProgress.SetVar(q, "cp", null);
                    }
                    return;
                }
                if (Flat(place, pos) > 60f) return;
                // The crate waits for the world to load around the player.
                if (!WorldKnown()) return;
                if (!LaidSpot(q, place, "the crate", out Vector3 spot)) return;
                if (!SpawnAt(q, "sid", "IT_MidkaSupplies", spot)) QuestProgress.SetVar(q, "cp", null);
                return;
            }
            if (q.Id == "midka_q2_miki") { QuestDungeon.Troll(player, q, step); return; }
            if (q.Id == "midka_q5_ectoplasm") { QuestDungeon.Ghosts(player, q, step); return; }
            if ((q.Id == "grimvald_q2_barrels" || q.Id == "bjarki_03_kelp_barrels") && o.Kind == ObjectiveKind.Collect)
            {
                int carried = ItemCount(o.Item);
                if (carried >= o.Count) return;
                // Barrel n is laid at its own mark bt n, where n is how many are carried.
                Vector2? marked = QuestProgress.Vec(q, "bt" + carried);
                if (!marked.HasValue) return;
                Vector3 mark = new Vector3(marked.Value.x, 0f, marked.Value.y);
                if (Flat(mark, pos) > 100f) return;
                bool tied = q.Id == "grimvald_q2_barrels";
                float water = Floating.GetLiquidLevel(mark, 1f, LiquidType.All);
                // Floating gives below -1000 where no liquid is found; tied barrels then use the
                // world water level.
                if (tied && water < -1000f) water = ZoneSystem.instance.m_waterLevel;
                string key = "sid" + carried;
                if (Alive(q, key))
                {
                    // A tied barrel that drifted off or sank is laid again, as is anything other than the barrel under the key.
                    Vector3? at = PositionOf(q, key);
                    // A tied barrel is astray beyond 10 m of its mark or more than 2 m under the
                    // water.
                    bool astray = tied && at.HasValue && (Flat(mark, at.Value) > BarrelDrift || at.Value.y < water - BarrelSunk);
                    if (!astray && !OtherItem(q, key, o.Item)) return;
                    if (astray) Plugin.Instance.LoggerGarden("Quest " + q.Id + ": barrel " + (carried + 1) + " is not at its place (" + at.Value.ToString("F1") + "), put there again.");
                    Despawn(q, key);
                }
                if (tied && (!ObjectDB.instance || !ObjectDB.instance.GetItemPrefab(o.Item)))
                {
                    QuestTrouble.NoItem(q, "the barrel could not be made");
                    return;
                }
                // The barrel is set 0.4 m over the water.
                mark.y = water + 0.4f;
                SpawnAt(q, key, o.Item, mark, true);
            }
        }

        private static string Book => "IT_FishermanBook";
        private static string Barrel => "IT_KelpBarrel";

        // --- Turning in at the right trader ---

        /// <summary>Whether the current objective is a turn-in and the player carries what it wants.</summary>
        internal static bool CanTurnIn(QuestDef q)
        {
            if (!Player.m_localPlayer || QuestProgress.GetState(q) != QuestState.Active) return false;
            int step = QuestProgress.Step(q);
            if (step >= q.Objectives.Count) return false;
            ObjectiveDef o = q.Objectives[step];
            return o.Kind == ObjectiveKind.TurnIn && NeedsMet(o);
        }

        /// <summary>Takes what was delivered and advances. Rewards and dialogue are the caller's.</summary>
        internal static bool TurnIn(QuestDef q)
        {
            if (!CanTurnIn(q)) return false;
            ObjectiveDef o = q.Objectives[QuestProgress.Step(q)];
            // A blocked hand-in consumes nothing and does not advance.
            if (QuestProgress.Blocked(QuestProgress.StepGives(q, o), Consumed(o))) return false;
            Consume(o);
            QuestProgress.Advance(q);
            return true;
        }

        /// <summary>Whether what accepting or handing in would give the player could not be carried.</summary>
        internal static bool NoRoom(QuestDef q)
        {
            if (QuestProgress.GetState(q) == QuestState.Available)
                return !QuestProgress.HasRoom(QuestProgress.AcceptGifts(q), FoundLeft(q));
            if (!CanTurnIn(q)) return false;
            ObjectiveDef o = q.Objectives[QuestProgress.Step(q)];
            return !QuestProgress.HasRoom(QuestProgress.StepGives(q, o), Consumed(o));
        }

        /// <summary>Takes what a step consumes from the player's inventory, by name.</summary>
        private static void Consume(ObjectiveDef o)
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            foreach (RewardDef n in Consumed(o))
            {
                string name = SharedName(n.Prefab);
                // Each item is removed by its shown name; an unknown prefab is passed over.
                if (name != null) player.GetInventory().RemoveItem(name, n.Amount);
            }
        }

        /// <summary>The things the hand-in takes: the list minus what is kept.</summary>
        private static IEnumerable<RewardDef> Consumed(ObjectiveDef o) => ItemsOf(o).Where(n => !n.Keep);

        // --- Deliveries between two traders ---

        /// <summary>Whether any active quest has a delivery ready for this trader.</summary>
        internal static bool HandInWaits(string traderId)
        {
            foreach (QuestDef q in QuestCatalog.All)
                if (QuestProgress.GetState(q) == QuestState.Active && QuestProgress.Step(q) < q.Objectives.Count && DeliverStep(q, traderId) >= 0) return true;
            return false;
        }

        /// <summary>The step of a delivery to this trader that is ready to hand in, or -1.</summary>
        private static int DeliverStep(QuestDef q, string traderId)
        {
            int step = QuestProgress.Step(q);
            if (step >= q.Objectives.Count) return -1;
            ObjectiveDef o = q.Objectives[step];
            // In this quest a GoToTrader at the trader hands the step after it in straight away.
            if (q.Id == "troldad_06_fish_recipe" && o.Kind == ObjectiveKind.GoToTrader && o.TargetTrader == traderId && step + 1 < q.Objectives.Count) { step++; o = q.Objectives[step]; }
            return o.Kind == ObjectiveKind.Deliver && o.TargetTrader == traderId && NeedsMet(o) ? step : -1;
        }

        /// <summary>Hands in the first delivery ready for this trader and returns its quest, with the step's dialogue.</summary>
        internal static QuestDef TryDeliver(string traderId, out string dialogue)
        {
            dialogue = null;
            foreach (QuestDef q in QuestCatalog.All)
            {
                if (QuestProgress.GetState(q) != QuestState.Active) continue;
                int step = DeliverStep(q, traderId);
                if (step < 0) continue;
                ObjectiveDef o = q.Objectives[step];
                if (QuestProgress.Blocked(QuestProgress.StepGives(q, o), Consumed(o))) continue;
                // A step reached past GoToTrader advances that step first.
                if (step > QuestProgress.Step(q)) Done(q);
                Consume(o);
                dialogue = o.Dialogue;
                if (!string.IsNullOrEmpty(o.GiveItem)) QuestProgress.GiveSome(o.GiveItem, o.GiveCount);
                QuestProgress.Advance(q);
                return q;
            }
            return null;
        }

        /// <summary>The quest items the player should be carrying at the current step but is not.</summary>
        internal static List<string> MissingCarried(QuestDef q)
        {
            var gone = new List<string>();
            if (q == null || !Player.m_localPlayer || QuestProgress.GetState(q) != QuestState.Active) return gone;
            int step = QuestProgress.Step(q);
            // A count of zero or less never counts as missing.
            void need(bool stretch, string prefab, int count = 1) { if (stretch && count > 0 && ItemCount(prefab) < count) gone.Add(prefab); }
            switch (q.Id)
            {
                case "grimvald_q1_recipe": need(step >= 3, Book); break;
                case "grimvald_q2_barrels": need(step == 2, Barrel, 3); break;
                case "midka_q1_supplies": need(step >= 3, "IT_MidkaSupplies"); break;
                case "midka_q2_miki": need(true, "IT_MidkaSupplies"); need(QuestProgress.Var(q, "read") != null, "IT_MikiLetter"); break;
                case "midka_q3_rudy": need(step < 3, "IT_MidkaSupplies"); break;
                case "troldad_02_dog_knows": need(step >= 3, "IT_Satchel"); break;
                case "troldad_03_clan_remains": need(step >= 3, "IT_ClanSign"); need(step >= 4, "IT_TornHide"); break;
                case "troldad_04_lost_toy": need(step >= 3, "IT_JackieToy"); break;
                case "troldad_05_former_home": need(step <= 3, "IT_Figurine"); break;
                case "troldad_06_fish_recipe": need(step <= 1, "IT_TroldadRecipe"); break;
                case "rudy_03_bait": need(step <= 1, "IT_BaitFly"); break;
                case "rudy_06_swamp_salve": need(step >= 3, "IT_MokraSalve"); break;
                case "garvinia_01_man_who_came_back": need(step >= 3, "IT_GarviniaNotes"); break;
                case "garvinia_02_stolen_standard": need(step >= 2, "IT_WarBanner"); break;
                case "garvinia_06_arrows_for_the_siege": need(step <= 1, "IT_GarviniaOrder"); break;
                case "mokra_02_juicy_rumor": need(step >= 3, "IT_RottenLetter"); break;
                case "mokra_03_who_slept": need(step >= 3, "IT_SmugglerLetters"); break;
                case "mokra_04_beautiful_smell": need(step >= 3, "IT_StinkAmulet"); break;
                case "mokra_05_gossip_of_the_dead": need(step >= 4, "IT_GossipDiary"); break;
                case "mokra_06_mountain_glass": need(step >= 2, "IT_YlvaObsidian"); break;
                case "hrothgar_02_paper_cuts_deeper": need(step >= 3, "IT_StolenPlans"); break;
                case "hrothgar_03_the_egg_goes_home": need(step <= 1, "IT_HrothgarEgg"); break;
                case "hrothgar_05_a_thief_dresses_warm": need(step >= 2, "IT_YlvaFrostMead"); break;
                case "hrothgar_06_one_for_the_road": need(step >= 2, "IT_RagnarMoonshine"); break;
                case "ylva_02_what_the_scent_wakes": need(step >= 2, "IT_RiteHerbs", 5); break;
                case "ylva_03_the_words_for_calm": need(step >= 3, "IT_CalmingRecipe"); break;
                case "ylva_06_to_mend_what_i_woke": need(step >= 2, "IT_BjarkiHerbs"); break;
                case "ragnar_02_borrowed_measure": need(step == 6 || step == 7, "IT_MokraFlyTrap"); need(step == 8 || step == 9, "IT_DragonRepellent"); need(step == 10, "IT_MeasuringCylinder"); break;
                case "ragnar_05_book_at_the_bottom": need(step >= 2, "IT_RagnarBook"); break;
                case "ragnar_06_letter_for_grelka": need(step <= 2, "IT_RagnarLetter"); break;
                case "grelka_01_lost_runes": need(step >= 4, "IT_GrelkaMistCore"); break;
                // Three sap collectors, less those already found on the path.
                case "grelka_02_sap_collectors": int.TryParse(QuestProgress.Var(q, "rfound3"), out int onHerPath); need(step == 3, "IT_GrelkaSapCollector", 3 - onHerPath); need(step == 6, "ImmersiveTrader_grelka_sap"); break;
                case "grelka_03_marble_caravan": need(step == 15, "ImmersiveTrader_grelka_marble"); break;
                case "grelka_04_grandfathers_outpost": need(step >= 3, "IT_GrelkaGrandfatherLetter"); break;
                case "grelka_06_a_letter_south": need(step <= 1, "IT_GrelkaFirebug"); need(step <= 1, "ImmersiveTrader_grelka_eitr"); break;
                case "bjarki_01_old_cultivator": need(step >= 3, "IT_BjarkiCultivator"); break;
                case "bjarki_03_kelp_barrels": need(step == 2, "IT_BjarkiBarrel", 3); break;
                case "bjarki_06_ask_the_legend": need(step >= 2, "IT_TyrronLetter"); break;
                case "tyrron_03_banners_on_the_rocks":
                    { int found = 0; for (int i = 0; i < 3; i++) if (QuestProgress.Var(q, "bf" + i) != null) found++; need(step == 1, "IT_TyrronBanner", found); need(step == 2, "IT_TyrronBanner", 3); break; }
                case "tyrron_06_supply_run": need(step >= 2 && step <= 5, "IT_ZenekSupplies"); break;
            }
            return gone;
        }

        /// <summary>Whether any item the quest should be carrying is missing.</summary>
        internal static bool CarriedMissing(QuestDef q) => MissingCarried(q).Count > 0;

        // --- Back-route shortcuts between two traders ---

        /// <summary>Whether the quest can be completed through its back route instead.</summary>
        internal static bool CanShortcut(QuestDef q) { return false; }

        private static float campUnknownSince = -1f;

        private static float crateWaitSince = -1f;

        /// <summary>Completes the quest through its back route, taking a serpent trophy.</summary>
        internal static bool Shortcut(QuestDef q)
        {
            if (!CanShortcut(q)) return false;
            string trophy = SharedName("TrophySerpent");
            if (trophy != null)
                Player.m_localPlayer.GetInventory().RemoveItem(trophy, 1);
            QuestProgress.CompleteDirect(q);
            return true;
        }
    }
}
