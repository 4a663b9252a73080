/*
 * Advances a quest's current objective one call at a time. Tick dispatches on the objective's
 * kind: it either compares a counter kept in quest variables with a target and advances, or it
 * hands off to a helper for that kind. While a Marker step runs, Prepare and PrepareTrail lay the
 * next step's scenery ahead of time. Progress lives in QuestProgress variables and vectors, mostly
 * keyed by step or sign index, and spawned objects are tracked in the shared things dictionary
 * under "D:"+quest id+name or "P:"+look. HomeScene attaches interaction components whose callbacks
 * re-check the quest's state and step before advancing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Per-objective ticking for quest sites: near-site and trail steps, kill counts, waits
    /// inside, leaving a dungeon, boss credit, and the former-home scene with its signs,
    /// its home pile and the figurine laid there.
    /// </summary>
    internal static partial class QuestSites
    {
        // The nearest level floor piece around a centre: above the sea, with headroom over it
        // and solid footing on at least two sides.
        private static bool FloorSpot(Vector3 centre, float reach, out Vector3 spot)
        {
            // spot starts as centre, so a caller that ignores the false return still gets the
            // centre point.
            spot = centre;
            // bestGap holds the squared horizontal offset of the accepted hit. Columns at or
            // beyond it are skipped, so only a strictly nearer column can replace it.
            float bestGap = float.MaxValue;
            bool found = false;
            int mask = LayerMask.GetMask("piece");
            // Rays start 16 m above the higher of centre and Sea and run 24 m down, so they reach
            // 8 m below that height. For example, centre.y 40 above a Sea of 30 gives rays from 56
            // down to 32.
            float top = Mathf.Max(centre.y, Sea) + 16f;
            // A 1 m grid over the square; with reach 3, the offset (2,2) has d2 8 and is kept,
            // while (3,1) has d2 10 and is dropped as outside the circle.
            for (float dx = -reach; dx <= reach; dx += 1f)
            {
                for (float dz = -reach; dz <= reach; dz += 1f)
                {
                    float d2 = dx * dx + dz * dz;
                    if (d2 > reach * reach || d2 >= bestGap)
                        continue;
                    RaycastHit[] hits = Physics.RaycastAll(
                        new Vector3(centre.x + dx, top, centre.z + dz),
                        Vector3.down, 24f, mask, QueryTriggerInteraction.Ignore);
                    if (hits.Length == 0)
                        continue;
                    // RaycastAll gives no ordering, so hits are sorted nearest first. Because the
                    // rays point down, that means highest first, which the headroom check below
                    // depends on.
                    Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                    for (int i = 0; i < hits.Length; i++)
                    {
                        var h = hits[i];
                        var wear = h.collider.GetComponentInParent<WearNTear>();
                        // A hit is kept only if it is a near-flat upward face (normal.y of at
                        // least 0.8, about 37° of slope at most), lies at least 0.3 m above Sea,
                        // and belongs to a WearNTear whose object name contains "floor" in any
                        // case.
                        if (h.normal.y < 0.8f || h.point.y < Sea + 0.3f || wear == null
                            || wear.name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // A piece hit just above this one leaves no room to stand.
                        if (i > 0 && hits[i - 1].point.y - h.point.y < 1.5f)
                            continue;
                        // The sphere spans 0.3 to 1.2 m above the floor point, so any piece-layer
                        // collider in that body-height space rejects the spot without touching the
                        // floor itself.
                        if (Physics.CheckSphere(h.point + Vector3.up * 0.75f, 0.45f, mask,
                            QueryTriggerInteraction.Ignore))
                            continue;
                        // Four probes 0.6 m out along ±x and ±z each cast from 0.5 m up, 0.8 m
                        // down. One counts as footing when it lands within 0.4 m of the hit's
                        // height.
                        int standing = 0;
                        foreach (var around in new[] { new Vector3(0.6f, 0, 0), new Vector3(-0.6f, 0, 0),
                            new Vector3(0, 0, 0.6f), new Vector3(0, 0, -0.6f) })
                        {
                            if (Physics.Raycast(h.point + around + Vector3.up * 0.5f, Vector3.down,
                                out RaycastHit n, 0.8f, mask, QueryTriggerInteraction.Ignore)
                                && Mathf.Abs(n.point.y - h.point.y) < 0.4f)
                                standing++;
                        }
                        // At least two of the four probes must find footing. A narrow beam or an
                        // edge with a single neighbour fails here.
                        if (standing < 2)
                            continue;
                        bestGap = d2;
                        spot = h.point;
                        found = true;
                        // The first hit that qualifies in a column is its highest usable floor, so
                        // lower floors in the same column are never considered.
                        break;
                    }
                }
            }
            return found;
        }

        // Reaching the site (or the dungeon's interior spot) within the objective's range.
        private static void TickNearSite(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            Vector3? at;
            // Interior objectives aim at the dungeon's interior spot, and the others at the site
            // named by SiteKey. With no spot, nothing happens this call.
            if (o.InDungeon)
                at = InteriorSite(player, q, true);
            else
                at = SiteSpot(q, o.SiteKey);
            if (!at.HasValue)
                return;
            var p = player.transform.position;
            // A player more than 12 m above or below the spot is ignored, even when standing
            // horizontally on top of it.
            if (Mathf.Abs(p.y - at.Value.y) > 12f)
                return;
            // The decor key "ns"+step matches the one Prepare uses for the next step, so scenery
            // laid ahead is found, not duplicated. While the "native" variable is set, no decor is
            // laid.
            if (QuestProgress.Var(q, "native") == null)
                Decor(q, "ns" + step, at.Value, o.Look, p, true);
            // Only horizontal distance, through Flat, is compared with o.Observe. Height was
            // already bounded above.
            if (QuestObjectives.Flat(at.Value, p) <= o.Observe)
                QuestProgress.Advance(q);
        }

        // A boss kill credited to the local player advances every active quest waiting on it.
        internal static void CreditBoss(string name)
        {
            var player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(name))
                return;
            Plugin.Instance.LoggerGarden("Quest boss kill credited to this player: " + name + ".");
            // Every quest is checked, so one kill can advance several active quests that wait on
            // the same boss. Each one shows its own centre message.
            foreach (var q in QuestCatalog.All)
            {
                if (QuestProgress.GetState(q) != QuestState.Active)
                    continue;
                int step = QuestProgress.Step(q);
                // A step at or past the objective count means the list is exhausted, so there is
                // nothing to credit.
                if (step >= q.Objectives.Count)
                    continue;
                var o = q.Objectives[step];
                // The boss name must match the objective's Creature, ignoring case. Only the
                // current step is checked, so a later KillBoss step does not take early credit.
                if (o.Kind == ObjectiveKind.KillBoss && string.Equals(o.Creature, name, StringComparison.OrdinalIgnoreCase))
                {
                    QuestProgress.Advance(q);
                    player.Message(MessageHud.MessageType.Center, Tr.F("The {0} falls.", new object[] { name }));
                }
            }
        }

        // Where the next site-phase objective lies; close by, the site's own spot.
        internal static Vector3? Sought(QuestDef q, int step)
        {
            // Only the step right after the current one is considered. On the last step this
            // yields null.
            var next = step + 1 < q.Objectives.Count ? q.Objectives[step + 1] : null;
            // A null here also makes Prepare do nothing, and it guarantees that step+1 is a valid
            // index there.
            if (next == null || !QuestObjectives.IsSitePhase(next.Kind) || next.InDungeon)
                return null;
            // If the next step's own key has no stored vector, the vector stored under "t" is used
            // instead.
            string key = QuestProgress.Vec(q, next.SiteKey).HasValue ? next.SiteKey : "t";
            var at = QuestProgress.Vec(q, key);
            if (!at.HasValue)
                return null;
            // Stored vectors hold x and z in their x and y, so they become a ground-level point
            // with y 0.
            var flat = new Vector3(at.Value.x, 0f, at.Value.y);
            var local = Player.m_localPlayer;
            // Beyond 90 m horizontally, or with no local player, the rough flat point is enough.
            // Closer in, SiteSpot supplies a placed point and the flat point is the fallback.
            if (!local || QuestObjectives.Flat(flat, local.transform.position) > 90f)
                return flat;
            return SiteSpot(q, key) ?? flat;
        }

        // Readies the next objective's scenery while the marker step still runs.
        private static void Prepare(Player player, QuestDef q, int step)
        {
            var marked = Sought(q, step);
            if (marked == null)
                return;
            int next = step + 1;
            var o = q.Objectives[next];
            var p = player.transform.position;
            switch (o.Kind)
            {
                // The next step's interactable is readied with the next step's index, so it is in
                // place when that step begins.
                case ObjectiveKind.Inspect:
                case ObjectiveKind.PlaceBait:
                    EnsureInteract(player, q, next, o);
                    break;
                case ObjectiveKind.NearSite:
                {
                    var at = SiteSpot(q, o.SiteKey);
                    if (at == null || QuestProgress.Var(q, "native") != null)
                        break;
                    // This uses the same "ns"+index key and "native" gate as TickNearSite.
                    Decor(q, "ns" + next, (Vector3)at, o.Look, p, true);
                    break;
                }
                case ObjectiveKind.KillGroup:
                {
                    var at = QuestProgress.Vec(q, o.SiteKey);
                    // Group decor is laid only when the objective names a Look, on ground found
                    // from the stored site vector.
                    if (at == null || string.IsNullOrEmpty(o.Look))
                        break;
                    Decor(q, "grp" + next, Dry(Ground((Vector2)at)), o.Look, p, true);
                    break;
                }
                case ObjectiveKind.RevealCaravan:
                {
                    var v = SiteSpot(q, o.SiteKey);
                    // The caravan scene is prepared only within 130 m horizontally.
                    if (v == null || QuestObjectives.Flat(v.Value, p) > 130f)
                        break;
                    // The camp scene is laid once the ground under it is loaded.
                    if (ZNetScene.instance != null && !ZNetScene.instance.IsAreaReady(v.Value))
                        break;
                    // The scene is built once per quest. A missing or destroyed entry under the
                    // "cvscene" key makes it build again, since a destroyed Unity object tests
                    // false.
                    if (!things.TryGetValue("D:" + q.Id + "cvscene", out var made) || !made)
                        BuildCaravanScene(q, v.Value);
                    break;
                }
            }
        }

        internal static void Tick(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            // This runs on every call for that quest, whatever the objective's kind.
            if (q.Id == "ylva_01_fire_that_should_not_burn")
                FulingCamp(player, q);
            // For this quest, once variable "v3" is "1", HomeScene owns the Trail and Inspect
            // steps, and the switch is skipped for them so TickTrail and EnsureInteract do not act
            // on the same step.
            if (q.Id == "troldad_05_former_home" && QuestProgress.Var(q, "v3") == "1")
            {
                HomeScene(player, q, step);
                if (o.Kind == ObjectiveKind.Trail || o.Kind == ObjectiveKind.Inspect)
                    return;
            }
            switch (o.Kind)
            {
                case ObjectiveKind.Marker:
                    // During a marker step, the next objective's scenery and first trail sign are
                    // laid in advance.
                    Prepare(player, q, step);
                    PrepareTrail(player, q, step);
                    break;
                case ObjectiveKind.DestroySite:
                    TickDestroy(player, q, step, o);
                    break;
                case ObjectiveKind.SeaGauntlet:
                    TickSea(player, q, step, o);
                    break;
                case ObjectiveKind.Trail:
                    TickTrail(player, q, step, o);
                    break;
                case ObjectiveKind.KillGroup:
                    TickGroup(player, q, step, o);
                    break;
                case ObjectiveKind.Inspect:
                case ObjectiveKind.PlaceBait:
                    EnsureInteract(player, q, step, o);
                    break;
                case ObjectiveKind.NearSite:
                    TickNearSite(player, q, step, o);
                    break;
                case ObjectiveKind.Stoke:
                    TickStoke(player, q, step, o);
                    break;
                case ObjectiveKind.TarBook:
                    TickTarBook(player, q, step, o);
                    break;
                case ObjectiveKind.KillCount:
                    // The count is read from the per-step variable "kills"+step, so each KillCount
                    // step starts from its own tally.
                    if (Int(q, "kills" + step) >= o.Count)
                        QuestProgress.Advance(q);
                    break;
                case ObjectiveKind.KillTally:
                    QuestTally.Tick(player, q, step, o);
                    break;
                case ObjectiveKind.Collect:
                    if (!string.IsNullOrEmpty(o.Look))
                        TickRockThings(player, q, step, o);
                    break;
                case ObjectiveKind.DestroyNests:
                    // "nests" is one variable for the whole quest, not per step.
                    if (Int(q, "nests") >= o.Count)
                        QuestProgress.Advance(q);
                    break;
                case ObjectiveKind.BirdKill:
                    // Bird kills are tallied per biome, under "birds."+Biome.
                    if (Int(q, "birds." + o.Biome) >= o.Count)
                        QuestProgress.Advance(q);
                    break;
                case ObjectiveKind.HideNear:
                    TickHide(player, q, step, o);
                    break;
                case ObjectiveKind.WaitInside:
                {
                    // The player must be inside an interior. When a "t" vector is stored, the
                    // player must also be within 120 of the target dungeon, or the time does not
                    // count.
                    if (!player.InInterior()
                        || (QuestProgress.Vec(q, "t").HasValue && !QuestObjectives.InTargetDungeon(player, q, 120f)))
                        break;
                    // Each qualifying call adds a fixed 0.25 no matter how much real time has
                    // passed. With o.Seconds 30, it takes 120 qualifying calls.
                    float waited = Float(q, "wait" + step) + 0.25f;
                    // The round-trip "R" format with the invariant culture lets Float read the
                    // exact value back whatever the player's locale.
                    QuestProgress.SetVar(q, "wait" + step, waited.ToString("R", CultureInfo.InvariantCulture));
                    if (waited >= o.Seconds)
                    {
                        player.Message(MessageHud.MessageType.Center, Tr.T("You hear strange noises outside..."));
                        QuestProgress.Advance(q);
                    }
                    break;
                }
                case ObjectiveKind.LeaveDungeon:
                {
                    // The step advances on the first call made outside an interior.
                    if (player.InInterior())
                        break;
                    // For this quest the crypt entrance is used; otherwise the player's own
                    // position when outside is stored as "site" for later steps.
                    if (q.Id == "rudy_05_hunted")
                        CryptEntrance(q);
                    else
                    {
                        var p = player.transform.position;
                        QuestProgress.SetVec(q, "site", new Vector2(p.x, p.z));
                    }
                    QuestProgress.Advance(q);
                    break;
                }
                case ObjectiveKind.AskDwarf:
                    TickAskDwarf(player, q, step, o);
                    break;
                case ObjectiveKind.PlaceAtRoots:
                    TickPlaceAtRoots(player, q, step, o);
                    break;
                case ObjectiveKind.RevealCaravan:
                    TickRevealCaravan(player, q, step, o);
                    break;
                case ObjectiveKind.LightBeacons:
                    TickLightBeacons(player, q, step, o);
                    break;
            }
        }

        // The former home: signs to read along the way, the home pile to look at, and the
        // figurine laid there.
        private static void HomeScene(Player player, QuestDef q, int step)
        {
            // These are the indices of the investigated trail step, the home-glow step and the
            // figurine step. If any one is absent, the scene does nothing.
            int ts = q.Objectives.FindIndex(x => x.Kind == ObjectiveKind.Trail && x.Investigate);
            int hs = q.Objectives.FindIndex(x => x.Look == "homeglow");
            int fs = q.Objectives.FindIndex(x => x.Look == "figurine");
            if (ts < 0 || hs < 0 || fs < 0)
                return;
            var p = player.transform.position;

            // A figurine laid in an earlier run is taken away before this run lays its own.
            if (step <= fs)
            {
                Dictionary<string, string> data = player.m_customData;
                string placedKey = "it.placed." + QuestProgress.Tag + ".figurine";
                // Remove returns true only when the key existed, so the old figurine is cleared
                // once per run, before the figurine step is done.
                if (data != null && data.Remove(placedKey))
                {
                    if (things.TryGetValue("P:figurine", out var old) && old)
                        UnityEngine.Object.Destroy(old);
                    things.Remove("P:figurine");
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the figurine of an earlier run is taken away; this run lays its own.");
                }
            }
            // Until "laid" is set, LayBeside must succeed on this call or the scene waits.
            if (QuestProgress.Var(q, "laid") == null && !LayBeside(q, player))
                return;

            var to = q.Objectives[ts];
            // On the first call of the trail step, signs 0 to ti−1 are flagged as read from the
            // existing count, once, guarded by "trm". With ti 2 and Count 4, only tr0 and tr1 are
            // set.
            if (step == ts && QuestProgress.Var(q, "trm") == null)
            {
                for (int i = 0; i < Int(q, "ti" + ts) && i < to.Count; i++)
                    QuestProgress.SetVar(q, "tr" + i, "1");
                QuestProgress.SetVar(q, "trm", "1");
            }

            var circle = QuestProgress.Vec(q, "tc0");
            // Time in the circle is counted only on the trail step, outside interiors, within
            // to.Radius of the "tc0" centre.
            bool inCircle = step == ts && circle.HasValue && !player.InInterior()
                && Vector2.Distance(circle.Value, new Vector2(p.x, p.z)) <= to.Radius;
            string traceKey = "D:" + q.Id + "signs";
            // Leaving the circle drops the entry time, so the 20 s and pulse timers restart on
            // return.
            if (!inCircle)
                traceIn.Remove(traceKey);
            else if (!traceIn.ContainsKey(traceKey))
                traceIn[traceKey] = Time.time;
            float inFor = inCircle ? Time.time - traceIn[traceKey] : 0f;

            GameObject nearest = null;
            float nearestGap = float.MaxValue;
            for (int i = 0; i < to.Count; i++)
            {
                var at = QuestProgress.Vec(q, "tp" + i);
                if (!at.HasValue)
                    continue;
                bool read = step > ts || QuestProgress.Var(q, "tr" + i) != null;
                string key = "D:" + q.Id + "tp" + i;
                if (!things.TryGetValue(key, out var sign) || !sign)
                {
                    // Decor is tried on each call while no live sign is held under the key.
                    Decor(q, "tp" + i, Ground(at.Value), to.Look, p, false);
                    // A sign that does not appear in time gets a plain ground mark instead.
                    if ((!things.TryGetValue(key, out sign) || !sign) && !read && inFor >= 20f)
                    {
                        things[key] = sign = QuestVisuals.Build("mark",
                            new Vector3(at.Value.x, QuestGroundRing.Surface(at.Value.x, at.Value.y), at.Value.y));
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": sign " + (i + 1) + " did not come in 20 s in its circle; a mark on the ground stands in for it.");
                    }
                }
                // Only unread signs on the trail step get interaction and compete for the nearest.
                if (!sign || read || step != ts)
                    continue;
                // Components are added once per sign: a non-solid 2×1×2 box centred 0.5 m up makes
                // it targetable without blocking movement.
                if (!sign.GetComponent<QuestInvestigate>())
                {
                    sign.layer = LayerMask.NameToLayer("piece_nonsolid");
                    var box = sign.GetComponent<BoxCollider>();
                    if (!box)
                        box = sign.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, 0.5f, 0f);
                    box.size = new Vector3(2f, 1f, 2f);
                    // Copies are taken because the lambda would otherwise capture the shared loop
                    // variable, and every sign would report the last index.
                    int which = i;
                    var thing = sign;
                    var look = sign.AddComponent<QuestInvestigate>();
                    look.Centre = Vector3.zero;
                    look.Quest = q;
                    look.Locks = to.LockMove;
                    look.Done = () => HomeSignRead(q, ts, to, which, thing);
                    QuestMarkers.ForSign(sign);
                }
                float gap = QuestObjectives.Flat(sign.transform.position, p);
                if (gap < nearestGap)
                {
                    nearestGap = gap;
                    nearest = sign;
                }
            }
            // The nearest unread sign pulses only after TracePulse seconds inside the circle.
            if (nearest && inFor >= TracePulse)
                Pulse(player, nearest);

            var site = SiteSpot(q, "site");
            if (!site.HasValue)
                return;
            string homeKey = "D:" + q.Id + "home";
            // The home pile comes from Decor under key "home". If it still is not live, the rest
            // waits for a later call.
            if (!things.TryGetValue(homeKey, out var home) || !home)
            {
                Decor(q, "home", site.Value, "home", p, true);
                if (!things.TryGetValue(homeKey, out home) || !home)
                    return;
            }
            var ho = q.Objectives[hs];
            var fo = q.Objectives[fs];
            // homeLit holds instance ids, so Aglow runs once per pile object from the home-glow
            // step onward.
            if (step >= hs && homeLit.Add(home.GetInstanceID()))
                QuestVisuals.Aglow(home);
            if (step == hs)
            {
                if (!home.GetComponent<QuestInteract>())
                {
                    // On the home-glow step, the pile gets an interact whose action advances
                    // through HomeLooked.
                    HomeBox(home);
                    var thing = home;
                    var act = home.AddComponent<QuestInteract>();
                    act.Title = QuestVisuals.TitleOf("home");
                    act.Prompt = ho.Prompt;
                    act.Action = who => HomeLooked(q, hs, thing);
                }
            }
            else if (step == fs)
            {
                // Unity's Destroy takes effect at the end of the frame, so a QuestInteract just
                // removed by HomeLooked can delay this setup until a later call.
                if (!home.GetComponent<QuestInteract>() && !home.GetComponent<QuestInvestigate>())
                {
                    HomeBox(home);
                    var thing = home;
                    var look = home.AddComponent<QuestInvestigate>();
                    look.Centre = Vector3.zero;
                    look.Quest = q;
                    // A 5 s hands-busy investigation within 3 m, gated by HomeHas before it starts
                    // and finished by HomePlaced.
                    look.Duration = 5f;
                    look.Label = fo.Prompt;
                    look.Near = 3f;
                    look.Hands = true;
                    look.Locks = fo.LockMove;
                    look.Ready = () => HomeHas(fo);
                    look.Done = () => HomePlaced(q, fs, fo, thing);
                }
                // The marker is attached once, only while the investigation component remains.
                if (home.GetComponent<QuestInvestigate>() && !home.GetComponent<QuestMarker>())
                    QuestMarkers.ForSign(home);
            }
        }

        private static void HomeBox(GameObject pile)
        {
            // The pile is made non-solid and given a 2.2×1.4×2.2 box at height FloorFell, so it
            // can be targeted without blocking.
            pile.layer = LayerMask.NameToLayer("piece_nonsolid");
            var box = pile.GetComponent<BoxCollider>();
            if (!box)
                box = pile.AddComponent<BoxCollider>();
            box.size = new Vector3(2.2f, 1.4f, 2.2f);
            box.center = new Vector3(0f, FloorFell, 0f);
        }

        private static void HomeSignRead(QuestDef q, int step, ObjectiveDef o, int idx, GameObject sign)
        {
            // Cleanup runs even for a stale callback, so a read sign loses its interaction and
            // marker whatever the quest's state.
            if (sign)
            {
                var look = sign.GetComponent<QuestInvestigate>();
                if (look)
                    UnityEngine.Object.Destroy(look);
                var box = sign.GetComponent<BoxCollider>();
                if (box)
                    UnityEngine.Object.Destroy(box);
                var marker = sign.GetComponent<QuestMarker>();
                if (marker)
                    marker.Stop();
                if (sign.name == "IT quest scenery mark")
                {
                    UnityEngine.Object.Destroy(sign);
                    things.Remove("D:" + q.Id + "tp" + idx);
                }
            }
            // This ignores callbacks from an inactive quest, another step, or a sign already read.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step
                || QuestProgress.Var(q, "tr" + idx) != null)
                return;
            QuestProgress.SetVar(q, "tr" + idx, "1");
            // The read count is recounted from the flags, not incremented. With Count 3 and tr0
            // and tr2 set, "ti" becomes 2.
            int read = 0;
            for (int i = 0; i < o.Count; i++)
            {
                if (QuestProgress.Var(q, "tr" + i) != null)
                    read++;
            }
            QuestProgress.SetVar(q, "ti" + step, read.ToString());
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": sign " + (idx + 1) + " looked at (" + read + " / " + o.Count + "); it stays where it is.");
            if (read >= o.Count)
                QuestProgress.Advance(q);
        }

        private static bool HomeLooked(QuestDef q, int step, GameObject pile)
        {
            // The return is true in every case. A stale call just returns without advancing.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step)
                return true;
            var act = pile ? pile.GetComponent<QuestInteract>() : null;
            if (act)
                UnityEngine.Object.Destroy(act);
            QuestProgress.Advance(q);
            return true;
        }

        private static bool HomeHas(ObjectiveDef o)
        {
            // An objective with no NeedItem always passes. Otherwise at least one of the item must
            // be held.
            if (string.IsNullOrEmpty(o.NeedItem) || QuestObjectives.ItemCount(o.NeedItem) >= 1)
                return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Tr.T("You have nothing to leave here."));
            return false;
        }

        private static void HomePlaced(QuestDef q, int step, ObjectiveDef o, GameObject pile)
        {
            // The investigation is removed before the checks, so a failed or stale placement
            // leaves the pile without it.
            var look = pile ? pile.GetComponent<QuestInvestigate>() : null;
            if (look)
                UnityEngine.Object.Destroy(look);
            // The item is re-checked here because it can be lost during the 5 s investigation.
            // HomeHas shows its message again on failure.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step || !HomeHas(o))
                return;
            if (!string.IsNullOrEmpty(o.NeedItem))
                QuestObjectives.Take(o.NeedItem, 1);
            // Without a live pile, the figurine goes at the local player's position.
            var at = pile ? pile.transform.position : Player.m_localPlayer.transform.position;
            Persist(o.Look, at);
            // A new figurine is built only when none is live under "P:"+Look.
            if (!things.TryGetValue("P:" + o.Look, out var laid) || !laid)
                things["P:" + o.Look] = QuestVisuals.Build(o.Look, at);
            if (pile)
            {
                var box = pile.GetComponent<BoxCollider>();
                if (box)
                    UnityEngine.Object.Destroy(box);
                var marker = pile.GetComponent<QuestMarker>();
                if (marker)
                    marker.Stop();
            }
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the figurine is laid at the remains of the home, at " + at.ToString("F1") + ".");
            QuestProgress.Advance(q);
        }

        // The first trail sign is laid while the step before the trail still runs.
        private static void PrepareTrail(Player player, QuestDef q, int step)
        {
            // LeadsTrail decides whether the next step is a trail. Its first sign is TrailFrom.
            if (!QuestProgress.LeadsTrail(q, step))
                return;
            var o = q.Objectives[step + 1];
            int idx = o.TrailFrom;
            var at = QuestProgress.Vec(q, "tp" + idx);
            if (!at.HasValue)
                return;
            // Investigated trails go through TickTrace on the next step's index instead of plain
            // decor.
            if (o.Investigate)
            {
                TickTrace(player, q, step + 1, o, idx, at.Value);
                return;
            }
            Decor(q, "tp" + idx, Dry(Ground(at.Value)), o.Look, player.transform.position, false);
        }

        private static void TickTrail(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            int done = Int(q, "ti" + step);
            // The sign sought is TrailFrom plus the count already reached. With TrailFrom 2 and
            // one sign done, it is "tp3".
            int idx = o.TrailFrom + done;
            var at = QuestProgress.Vec(q, "tp" + idx);
            // A missing vector for that sign halts the trail on this call.
            if (!at.HasValue)
                return;
            if (o.Investigate)
            {
                TickTrace(player, q, step, o, idx, at.Value);
                return;
            }
            var spot = Dry(Ground(at.Value));
            var p = player.transform.position;
            Decor(q, "tp" + idx, spot, o.Look, p, false);
            // Reaching within o.Radius horizontally counts the sign. The next call then seeks the
            // following one.
            if (QuestObjectives.Flat(spot, p) > o.Radius)
                return;
            done++;
            QuestProgress.SetVar(q, "ti" + step, done.ToString());
            QuestVisuals.Dust(spot);
            if (done >= o.Count)
            {
                // The last sign's position becomes "site" for the steps that follow.
                QuestProgress.SetVec(q, "site", at.Value);
                QuestProgress.Advance(q);
            }
        }
    }
}
