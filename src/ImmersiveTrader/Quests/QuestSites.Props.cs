/*
 * Drives the quest's physical props for the local player: furnaces built near a stored site and
 * lit by paying an item, sea creatures woken wave by wave as barrels are carried, a book in a tar
 * pit that can be taken only while the tar over it is thin, and creature groups whose kills
 * advance a step. Progress lives in quest variables through QuestProgress, and live objects sit in
 * the shared things dictionary, keyed "I:" for interactables and "D:" for decor, so a missing
 * object is made again on a later call. Each QuestInteract action rechecks that the quest is
 * active and on the same step before changing anything. Groups spawn once the player comes within
 * wake range, then have their slots watched, lost creatures replaced and the step advanced when
 * enough are dead; extras live in a separate list and are removed when their group finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    // The quest's physical props: the furnace array, the sea creatures that
    // come up with the barrels, the tar-covered book and the creature groups
    // at a site. Everything here recomputes from the step state every tick.
    internal static partial class QuestSites
    {
        /// <summary>
        /// Keeps the furnace array of one stoke objective in place: lit slots get their glow back,
        /// unlit slots get a cold furnace to interact with while the player is near it.
        /// </summary>
        private static void TickStoke(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            // With no stored site the trader's position is used and written back, so later calls
            // find it; if the trader is not known yet, camps are requested and nothing happens
            // this call.
            Vector2? siteV = QuestProgress.Vec(q, o.SiteKey);
            if (!siteV.HasValue) { Vector3 tp; if (ItBridge.TryTraderPosition(q.TraderId, out tp)) { siteV = new Vector2(tp.x, tp.z); QuestProgress.SetVec(q, o.SiteKey, siteV.Value); } else { ItBridge.AskForCamps(); return; } }
            Vector3 site = Ground(siteV.Value);
            Vector3 pos = player.transform.position;
            // Nothing is done beyond 85 m of flat distance from the site.
            if (QuestObjectives.Flat(site, pos) > 85f) return;
            // Waits for the area to load so the ground under the spots is real.
            if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(site)) return;

            int count = o.Count;
            // A null list means the spots are not ready, so nothing is built this call.
            List<Vector3> spots = FurnaceSpots(q, step, o, site);
            if (spots == null) return;
            // Bounded by both the list and o.Count: with Count 4 and three spots, only three
            // furnaces exist.
            for (int i = 0; i < spots.Count && i < count; i++)
            {
                // The same key is passed to Stoked, which removes it from things once the furnace
                // is lit.
                string key = "I:" + q.Id + "#" + step + "." + i;
                // A slot whose fsm variable is set also gets the stove decor at its spot.
                if (QuestProgress.Var(q, "fsm" + step + "." + i) != null) Decor(q, "stove" + step + "." + i, spots[i], "stove", pos, true);
                // The fd variable is set by Stoked; a lit slot never gets an interactable again.
                if (QuestProgress.Var(q, "fd" + step + "." + i) != null)
                {
                    // already lit: the glow is made again if it went away
                    string fk = "D:" + q.Id + "fire" + step + "." + i;
                    // Only a missing or destroyed fire object under the D: key is rebuilt, so the
                    // glow is not stacked.
                    if (!things.TryGetValue(fk, out GameObject unlit) || !unlit)
                    {
                        GameObject lit = new GameObject("IT quest furnace fire");
                        lit.transform.position = spots[i];
                        QuestVisuals.Glow(lit, new Color(1f, 0.6f, 0.25f), new Vector3(0f, 1f, 0f), 6f, 1.1f);
                        things[fk] = lit;
                    }
                    continue;
                }
                if (things.TryGetValue(key, out GameObject built) && built) continue; // the furnace is there already
                // Furnaces are built only within 45 m of their own spot, closer than the 85 m site
                // check.
                if (QuestObjectives.Flat(spots[i], pos) > 45f) continue; // only built with the player near its spot
                GameObject parts = new GameObject("IT quest furnace");
                parts.transform.position = spots[i];
                // A non-solid layer with a collider gives an interaction target that does not
                // block movement.
                parts.layer = LayerMask.NameToLayer("piece_nonsolid");
                BoxCollider col = parts.AddComponent<BoxCollider>();
                // The 3 by 2.6 by 3 m box sits 1.1 m up, covering the furnace body above the
                // ground.
                col.size = new Vector3(3f, 2.6f, 3f);
                col.center = new Vector3(0f, 1.1f, 0f);
                QuestInteract it = parts.AddComponent<QuestInteract>();
                it.Title = Tr.T("Cold furnace");
                it.Prompt = o.Prompt;
                // The for variable is shared across iterations, so i is copied into k and each
                // action keeps its own slot index.
                int k = i;
                it.Action = p => Stoked(q, step, o, k, parts, key);
                things[key] = parts;
            }
        }

        // Lighting one furnace: pays its fuel, turns it into a fire and
        // advances the step once all of them are lit.
        private static bool Stoked(QuestDef q, int step, ObjectiveDef o, int k,
            GameObject go, string key)
        {
            // Stale clicks are ignored: quest no longer active, step moved on, or this furnace
            // already lit. True is returned on every path.
            if (QuestProgress.GetState(q) != QuestState.Active ||
                QuestProgress.Step(q) != step ||
                QuestProgress.Var(q, "fd" + step + "." + k) != null) return true;
            Player p = Player.m_localPlayer;
            if (!p) return true;
            int have = QuestObjectives.ItemCount(o.NeedItem);
            // Short on fuel: e.g. GiveCount 5 with 3 carried shows the message and changes
            // nothing.
            if (have < o.GiveCount)
            {
                p.Message(MessageHud.MessageType.Center,
                    Tr.F("Each furnace takes {0} {1}. You have {2}.",
                         o.GiveCount, QuestObjectives.DisplayName(o.NeedItem), have));
                return true;
            }
            // The fuel is taken before the slot is marked, so a furnace is never lit for free.
            QuestObjectives.Take(o.NeedItem, o.GiveCount);
            QuestProgress.SetVar(q, "fd" + step + "." + k, "1");
            // fdone counts lit furnaces on this step; with Count 3 and two already lit, done
            // becomes 3 and the step advances below.
            int done = Int(q, "fdone" + step) + 1;
            QuestProgress.SetVar(q, "fdone" + step, done.ToString());
            // The fire effect is optional; if the prefab is not found the furnace still lights.
            GameObject fire = ZNetScene.instance
                ? ZNetScene.instance.GetPrefab("vfx_FireAddFuel") : null;
            if (fire) UnityEngine.Object.Instantiate(fire, go.transform.position + Vector3.up, Quaternion.identity);
            // The interactable and its collider are removed so the same object can stay as the
            // fire without being stoked again.
            QuestInteract it = go.GetComponent<QuestInteract>();
            if (it) UnityEngine.Object.Destroy(it);
            BoxCollider col = go.GetComponent<BoxCollider>();
            if (col) UnityEngine.Object.Destroy(col);
            // The object moves from its I: key to the D: fire key that TickStoke checks, so no
            // cold furnace is rebuilt on that slot.
            things.Remove(key);
            QuestVisuals.Glow(go, new Color(1f, 0.6f, 0.25f), new Vector3(0f, 1f, 0f), 6f, 1.1f);
            things["D:" + q.Id + "fire" + step + "." + k] = go;
            if (done >= o.Count)
            {
                p.Message(MessageHud.MessageType.Center, Tr.F("All {0} furnaces are burning.", o.Count));
                QuestProgress.Advance(q);
            }
            else p.Message(MessageHud.MessageType.Center,
                Tr.F("The furnace roars. {0} / {1} lit.", done, o.Count));
            return true;
        }

        // The barrels: each barrel lifted at sea wakes one wave of sea
        // creatures ahead of the boat, in order.
        private static void BarrelWaves(Player player)
        {
            // Bound to one fixed quest id; nothing happens unless it is active and world and scene
            // exist.
            QuestDef q = QuestCatalog.Get("bjarki_03_kelp_barrels");
            if (q == null || QuestProgress.GetState(q) != QuestState.Active ||
                WorldGenerator.instance == null || ZNetScene.instance == null) return;
            // Barrels carried, capped at the number of waves: 5 barrels with 3 waves gives 3.
            int lifted = Mathf.Min(QuestObjectives.ItemCount("IT_BjarkiBarrel"), BarrelWavesOf.Length);
            // bw counts waves already woken, so each wave rises once even across many calls.
            int woken = Int(q, "bw");
            if (lifted <= woken) return;
            Vector3 pos = player.transform.position;
            // Only at sea, where the terrain lies at least 3 m below Sea.
            if (WorldGenerator.instance.GetHeight(pos.x, pos.z) > Sea - 3f) return;

            // The boat's heading is used if the player steers or stands on one, otherwise the
            // player's facing, flattened to the horizontal.
            Ship ship = player.GetControlledShip() ?? player.GetStandingOnShip();
            Vector3 away = ship ? ship.transform.forward : player.transform.forward;
            away.y = 0f;
            away.Normalize();
            // Lifting two barrels between calls wakes both waves in this one call.
            for (int b = woken; b < lifted; b++)
            {
                int made = 0;
                foreach (string name in BarrelWavesOf[b])
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(name);
                    // A missing creature is logged and skipped; the rest of its wave still rises.
                    if (!prefab) { Plugin.Instance.LoggerGarden($"Quest {q.Id}: sea creature '{name}' not found, skipped."); continue; }
                    // Straight off the bow unless a deep spot in the cone ahead turns up.
                    Vector3 spawn = pos + away * StagOn;
                    for (int t = 0; t < 24; t++)
                    {
                        Vector3 c = pos + Quaternion.Euler(0f, UnityEngine.Random.Range(-110f, 110f), 0f) * away * UnityEngine.Random.Range(42f, 66f);
                        if (WorldGenerator.instance.GetHeight(c.x, c.z) < Sea - 5f) { spawn = c; break; }
                    }
                    // The creature is put HomeClear below the liquid surface at its spot.
                    spawn.y = Floating.GetLiquidLevel(spawn, 1f, LiquidType.All) - HomeClear;
                    // Each creature faces back along -away, towards the boat.
                    GameObject go = UnityEngine.Object.Instantiate(prefab, spawn, Quaternion.LookRotation(-away));
                    BaseAI ai = go.GetComponent<BaseAI>();
                    if (ai) ai.Alert();
                    // Remembered per barrel and per creature index, e.g. bw.1.0 for the first
                    // creature of the second wave.
                    QuestDungeon.Remember(q, "bw." + b + "." + made, go);
                    made++;
                }
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: barrel {b + 1} lifted, {made} sea creature(s) rise.");
            }
            // Written after all waves are spawned, so lifted becomes the new woken count.
            QuestProgress.SetVar(q, "bw", lifted.ToString());
            // lifted is at least 1 here; 1 and 2 have their own lines, and every other count gets
            // the last one.
            player.Message(MessageHud.MessageType.Center, lifted == 2
                ? Tr.T("The sea heaves. Something big has woken.")
                : lifted == 1 ? Tr.T("The water begins to boil round the boat.")
                : Tr.T("The water goes black and cold. The worst of them has found you."));
        }

        // The tar volume nearest the pit, within 40 m, cached for three seconds.
        private static LiquidVolume TarOf(Vector3 pit)
        {
            // The cache counts only while its object exists and is under 3 s old; with no tar
            // found, every call searches again.
            if (tarCache && Time.time - tarCacheAt < 3f) return tarCache;
            tarCacheAt = Time.time;
            tarCache = null;
            // Squared distances are compared, so 40 m becomes 1600; only the horizontal offset
            // counts.
            float best = 40f * 40f;
            foreach (LiquidVolume lv in UnityEngine.Object.FindObjectsOfType<LiquidVolume>())
            {
                if (!lv || lv.m_liquidType != LiquidType.Tar) continue;
                float d = new Vector2(lv.transform.position.x - pit.x, lv.transform.position.z - pit.z).sqrMagnitude;
                if (d < best) { best = d; tarCache = lv; }
            }
            return tarCache;
        }

        // How much tar stands over a spot, in metres: the surface above the
        // ground at that point.
        private static float TarDepth(LiquidVolume lv, Vector3 spot)
        {
            // Depth is the surface height over the ground height at the same x and z; callers
            // treat under 0.05 m as bare.
            float ground = ZoneSystem.instance.GetGroundHeight(spot);
            return lv.GetSurface(new Vector3(spot.x, ground, spot.z)) - ground;
        }

        // Where the book lies: within 16 m of the pit's centre, a spot whose
        // tar is neither too thin nor deeper than FloorFell, with bare ground
        // a few metres off, as close to WantedTar as can be found; failing
        // that the thinnest covered spot, failing that the centre.
        private static Vector3 ChooseBookSpot(LiquidVolume lv)
        {
            // The height is dropped because TarDepth measures from the ground anyway.
            Vector3 pit = lv.transform.position;
            pit.y = 0f;
            Vector3? walk = null; float walkErr = float.MaxValue;
            Vector3? deepest = null; float deepestHere = float.MaxValue;
            // Eight probes about 4 m out, four on the axes and four diagonals, test whether bare
            // ground is close.
            Vector2[] rim = {
                new Vector2(4f, 0f), new Vector2(-4f, 0f), new Vector2(0f, 4f), new Vector2(0f, -4f),
                new Vector2(3f, 3f), new Vector2(-3f, -3f), new Vector2(3f, -3f), new Vector2(-3f, 3f) };
            // A 33 by 33 grid at 1 m steps, 1089 spots, each probed up to nine times.
            for (int xs = -16; xs <= 16; xs++)
                for (int zs = -16; zs <= 16; zs++)
                {
                    Vector3 spot = pit + new Vector3(xs, 0f, zs);
                    float depth = TarDepth(lv, spot);
                    // Tracks the thinnest spot that still has tar over it, the second fallback.
                    if (depth > 0.05f && depth < deepestHere) { deepestHere = depth; deepest = spot; }
                    // A candidate needs at least 0.3 m of tar and no more than FloorFell.
                    if (depth < 0.3f || depth > FloorFell) continue;
                    bool shallow = false;
                    foreach (Vector2 r in rim)
                        if (TarDepth(lv, spot + new Vector3(r.x, 0f, r.y)) < 0.05f) { shallow = true; break; }
                    // Only spots with a bare probe point nearby count, so the book can be reached
                    // from dry ground.
                    if (!shallow) continue;
                    // Among candidates the one whose depth is nearest WantedTar wins.
                    float err = Mathf.Abs(depth - WantedTar);
                    if (err < walkErr) { walkErr = err; walk = spot; }
                }
            // Fallback order: best candidate, then thinnest covered spot, then the pit's centre.
            Vector3 spot2 = walk ?? deepest ?? pit;
            spot2.y = ZoneSystem.instance.GetGroundHeight(spot2);
            Plugin.Instance.LoggerGarden($"Quest tar pit: the book lies at {spot2:F1} under {TarDepth(lv, spot2):F2} m of tar ({(walk != null ? $"a spot {WantedTar} m deep near the shore" : deepest != null ? "the thinnest covered spot" : "the pit is bare")}).");
            return spot2;
        }

        // The book in the tar pit: its spot is chosen once and stored, and it
        // can be taken only while the tar over it is thin enough.
        private static void TickTarBook(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            // Without the pit's stored site, nothing is done.
            Vector2? v = QuestProgress.Vec(q, o.SiteKey);
            if (!v.HasValue) return;
            Vector3 pit = new Vector3(v.Value.x, 0f, v.Value.y);
            Vector3 pos = player.transform.position;
            // Idle beyond AnyKillReach of the pit or before its area is loaded.
            if (QuestObjectives.Flat(pit, pos) > AnyKillReach) return;
            if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(pit)) return;
            LiquidVolume pitVolume = TarOf(pit);
            // Once chosen, the spot and its height are stored under bk and bky for this step, so
            // it stays the same across sessions.
            Vector2? chosen = QuestProgress.Vec(q, "bk" + step);
            Vector3 spot;
            if (chosen.HasValue)
            {
                // The height is written with the round-trip format; if parsing fails it falls back
                // to zero.
                float.TryParse(QuestProgress.Var(q, "bky" + step), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float depthY);
                spot = new Vector3(chosen.Value.x, depthY, chosen.Value.y);
            }
            else
            {
                // Choosing needs the tar volume; until it is found the book has no spot.
                if (!pitVolume) return; // no tar loaded here yet
                spot = ChooseBookSpot(pitVolume);
                QuestProgress.SetVec(q, "bk" + step, new Vector2(spot.x, spot.z));
                QuestProgress.SetVar(q, "bky" + step, spot.y.ToString("R", CultureInfo.InvariantCulture));
            }
            Decor(q, "tarbook" + step, spot, o.Look ?? "tarbook", pos, false);
            // settle the spot on the ground and move the book's objects with it
            if (CampGroundPad.TryGround(spot, out float settledY))
            {
                spot = new Vector3(spot.x, settledY, spot.z);
                if (things.TryGetValue($"D:{q.Id}tarbook{step}", out GameObject inPit) && inPit)
                    inPit.transform.position = spot;
                if (things.TryGetValue($"I:{q.Id}#{step}", out GameObject ink) && ink)
                    ink.transform.position = spot;
            }
            // exposed once the tar over its spot is thin enough
            bool exposed = pitVolume && TarDepth(pitVolume, spot) <= ExposedTar;
            string key = "I:" + q.Id + "#" + step;
            bool have = things.TryGetValue(key, out GameObject go) && go;
            if (!exposed) { if (have) { things.Remove(key); UnityEngine.Object.Destroy(go); } return; }
            if (have) return;
            GameObject parts = new GameObject("IT quest tar book");
            parts.layer = LayerMask.NameToLayer("piece_nonsolid");
            parts.transform.position = spot;
            BoxCollider col = parts.AddComponent<BoxCollider>();
            // The collider box is HomeClear tall and 1.8 m wide, centred WantedTar above the spot.
            col.size = new Vector3(1.8f, HomeClear, 1.8f);
            col.center = new Vector3(0f, WantedTar, 0f);
            QuestInteract it = parts.AddComponent<QuestInteract>();
            it.Title = Tr.T("Ragnar's book");
            it.Prompt = o.Prompt;
            // The pit and spot are captured so the depth can be checked again at the moment of
            // taking.
            it.Action = p => TarBookTaken(q, step, o, pit, spot, parts, key);
            things[key] = parts;
        }

        /// <summary>
        /// Taking the book: state and step are rechecked, and the tar over the spot must still be
        /// at most ExposedTar at the moment of the click.
        /// </summary>
        private static bool TarBookTaken(QuestDef q, int step, ObjectiveDef o,
            Vector3 pit, Vector3 spot, GameObject go, string key)
        {
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step) return true;
            Player p = Player.m_localPlayer;
            if (!p) return true;
            LiquidVolume pitVolume = TarOf(pit);
            if (!pitVolume || TarDepth(pitVolume, spot) > ExposedTar)
            {
                p.Message(MessageHud.MessageType.Center, Tr.T("The book is still under the tar."));
                return true;
            }
            // QuestProgress.Blocked is asked about the step's items first; if it reports a block,
            // nothing changes.
            if (QuestProgress.Blocked(QuestProgress.StepGives(q, o), null)) return true;
            // With no GiveItem, nothing is given but the step still advances.
            if (!string.IsNullOrEmpty(o.GiveItem)) QuestProgress.GiveSome(o.GiveItem, o.GiveCount);
            things.Remove(key);
            UnityEngine.Object.Destroy(go);
            // the book's decor goes with it
            string sinkKey = $"D:{q.Id}tarbook{step}";
            if (things.TryGetValue(sinkKey, out GameObject sink))
            {
                things.Remove(sinkKey);
                if (sink) UnityEngine.Object.Destroy(sink);
            }
            p.Message(MessageHud.MessageType.Center, Tr.T("You fish the book out of the tar."));
            QuestProgress.Advance(q);
            return true;
        }

        /// <summary>
        /// Runs a kill group: spawns it once when the player comes near, then keeps its slots up
        /// and advances when enough are dead.
        /// </summary>
        private static void TickGroup(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            // For this one quest the crypt entrance is kept up on every call, before any site
            // check.
            if (q.Id == "rudy_05_hunted") CryptEntrance(q);
            Vector2? siteV = QuestProgress.Vec(q, o.SiteKey);
            if (!siteV.HasValue) return;
            // With a Look, the site is moved by Dry and decor is placed there.
            Vector3 site = string.IsNullOrEmpty(o.Look) ? Ground(siteV.Value) : Dry(Ground(siteV.Value));
            Vector3 pos = player.transform.position;
            if (!string.IsNullOrEmpty(o.Look)) Decor(q, "grp" + step, site, o.Look, pos, true);
            // The group name defaults to kg plus the step, so objectives sharing a Group share
            // slots.
            string g = string.IsNullOrEmpty(o.Group) ? ("kg" + step) : o.Group;

            int n;
            // No .n variable means the group has not been spawned yet.
            if (QuestProgress.Var(q, g + ".n") == null)
            {
                // Spawns come from this objective or, failing that, the first objective with the
                // same group that lists spawns.
                ObjectiveDef sp = o.Spawns.Count > 0 ? o : q.Objectives.FirstOrDefault(x => x.Group == g && x.Spawns.Count > 0);
                // Waits until the player is within Wake, or Radius when Wake is not set.
                if (sp == null || QuestObjectives.Flat(site, pos) > (o.Wake > 0f ? o.Wake : o.Radius)) return;

                // A delayed group: nothing comes until SpawnDelay has passed.
                if (o.SpawnDelay > 0f)
                {
                    // The ready time is set once and stored; e.g. SpawnDelay 30 spawns nothing
                    // until 30 s after the first qualifying call.
                    if (!float.TryParse(QuestProgress.Var(q, g + ".ready"), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float ready))
                    {
                        ready = Time.time + o.SpawnDelay;
                        QuestProgress.SetVar(q, g + ".ready", ready.ToString("R", CultureInfo.InvariantCulture));
                    }
                    if (Time.time < ready) return;
                }

                if (q.Id == "rudy_05_hunted")
                {
                    // the hunters wait until the area around the site is loaded
                    if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(site)) return;
                }
                // Reference comparison: only the objective that owns the spawns also brings its
                // extras.
                if ((object)sp == (object)o)
                {
                    SpawnGroup(q, g, site, o.Spawns, o.SpawnMin, o.SpawnMax);
                    SpawnExtras(q, g, o, site); // the attackers, after the quest's own group
                    return;
                }
                // Spawns borrowed from a HideNear objective use the 24 to 32 m ring that TickHide
                // uses.
                SpawnGroup(q, g, site, sp.Spawns, sp.Kind == ObjectiveKind.HideNear ? 24f : sp.SpawnMin, sp.Kind == ObjectiveKind.HideNear ? 32f : sp.SpawnMax);
                return;
            }
            // From here on n is the group's slot count.
            n = Int(q, g + ".n");
            int dead = 0;
            // Any-kill groups keep their own count and refill logic.
            if (o.AnyKills.Count > 0)
            {
                TickAnyKills(player, q, step, o, g, n, site, pos);
                return;
            }

            // The caravan's wave: every attacker gone without a kill sends the
            // quest back to the ambush talk.
            if (q.Id == "grelka_03_marble_caravan" && g.StartsWith("cvwave", StringComparison.Ordinal) &&
                n > 0 && step > 0 && q.Objectives[step - 1].Ambush)
            {
                bool allGone = true;
                // Lost slots are skipped; any slot seen or still present keeps the wave running.
                for (int k = 0; k < n && allGone; k++)
                {
                    string slot = g + "." + k;
                    if (QuestObjectives.Lost(q, slot)) continue;
                    if (QuestProgress.Var(q, slot + ".seen") != null || !QuestObjectives.Gone(q, slot)) allGone = false;
                }
                if (allGone)
                {
                    // The names are copied first, so clearing them does not change the collection
                    // being looped over.
                    foreach (string name in QuestProgress.VarNames(q).ToList())
                        if (name.StartsWith(g + ".", StringComparison.Ordinal)) QuestProgress.SetVar(q, name, null);
                    // Clearing the previous step's amb variable and stepping back lets that ambush
                    // run again.
                    QuestProgress.SetVar(q, "amb" + (step - 1), null);
                    QuestProgress.SetStep(q, step - 1);
                    player.Message(MessageHud.MessageType.Center, Tr.T("The Dvergr are calling for you again."));
                    Plugin.Instance.LoggerGarden($"Quest {q.Id}: every attacker of {g} was gone without a kill (a relog?): back to the talk with the dwarf (step {step - 1}).");
                    return;
                }
            }

            // Kills are counted only when not Missed by QuestKillRange.
            for (int i = 0; i < n; i++) QuestKillRange.Watch(player, q, g + "." + i);
            int killed = 0;
            for (int i = 0; i < n; i++)
                if (QuestObjectives.Killed(q, g + "." + i) && !QuestKillRange.Missed(q, g + "." + i)) killed++;
            // Here g.dead only rises; the loop below may overwrite it.
            if (killed > Int(q, g + ".dead")) QuestProgress.SetVar(q, g + ".dead", killed.ToString());
            if (n > 0 && killed >= n)
            {
                DespawnExtras(q, g);
                QuestProgress.Advance(q);
                return;
            }
            // Upkeep below needs the player within 150 m and outdoors.
            if (QuestObjectives.Flat(site, pos) > 150f || player.InInterior()) return;

            for (int i = 0; i < n; i++)
            {
                string slot = g + "." + i;
                QuestObjectives.MarkSeen(q, slot);
                QuestObjectives.NoteAlive(q, slot);
                // A slot gone before ever being seen is marked seen once AllowRespawn, with limit
                // 3, refuses; while it allows, the whole group is cleared and respawned.
                if (QuestProgress.Var(q, slot + ".seen") == null && QuestObjectives.Gone(q, slot) &&
                    !QuestObjectives.AllowRespawn(q, g, 3))
                {
                    QuestProgress.SetVar(q, slot + ".seen", "1");
                }
                else if (QuestProgress.Var(q, slot + ".seen") == null && QuestObjectives.Gone(q, slot))
                {
                    // vanished right after spawning: the whole group is made again
                    QuestProgress.SetVar(q, g + ".n", null);
                    Plugin.Instance.LoggerGarden($"Quest {q.Id}: a creature of group {g} vanished right after spawning, spawning the group again.");
                    return;
                }
                // A lost slot is replaced only within AnyKillReach and while AllowRespawn, with
                // limit 6, agrees.
                if (QuestObjectives.Lost(q, slot))
                {
                    if (QuestObjectives.Flat(site, pos) > AnyKillReach) continue;
                    if (QuestObjectives.AllowRespawn(q, g + ".lost", 6) && Replace(player, q, o, g, i, site))
                    {
                        Plugin.Instance.LoggerGarden($"Quest {q.Id}: creature {i} of group {g} was gone without a kill (relog or distance), made again.");
                        continue;
                    }
                }
                if (QuestObjectives.Dead(q, slot))
                {
                    // A dead slot counts unless its kill was Missed and a replacement was made.
                    if (!QuestKillRange.Missed(q, slot) || !Replace(player, q, o, g, i, site)) dead++;
                }
            }
            // Counted afresh on each call, so a replaced slot drops out of the count.
            QuestProgress.SetVar(q, g + ".dead", dead.ToString());
            if (dead >= n)
            {
                DespawnExtras(q, g);
                QuestProgress.Advance(q);
            }
        }

        // A group where any kill counts: the kills are counted elsewhere, and
        // when too few of the quest's own creatures are left at the site for
        // a while, the missing ones are made again.
        private static void TickAnyKills(Player player, QuestDef q, int step, ObjectiveDef o,
            string g, int n, Vector3 site, Vector3 pos)
        {
            // The first call seeds the kill counter from g.dead, so kills already counted carry
            // over.
            if (QuestProgress.Var(q, "kills" + step) == null)
                QuestProgress.SetVar(q, "kills" + step, Int(q, g + ".dead").ToString());
            // Capped at n, so extra kills never count beyond the group size.
            int dead = Mathf.Min(Int(q, "kills" + step), n);
            QuestProgress.SetVar(q, g + ".dead", dead.ToString());
            if (dead >= n)
            {
                DespawnExtras(q, g);
                QuestProgress.Advance(q);
                return;
            }
            // Timers are kept per quest and group.
            string key = q.Id + "|" + g;
            // Away or inside, the shortage timer is reset.
            if (QuestObjectives.Flat(site, pos) > AnyKillReach || player.InInterior())
            {
                anyShortSince.Remove(key);
                return;
            }
            int alive = 0;
            List<int> gone = new List<int>();
            for (int i = 0; i < n; i++)
            {
                string slot = g + "." + i;
                QuestObjectives.MarkSeen(q, slot);
                QuestObjectives.NoteAlive(q, slot);
                if (QuestObjectives.Gone(q, slot)) gone.Add(i);
                else alive++;
            }
            // e.g. n 6, 2 dead and 3 alive leaves 1 missing, if at least one slot is gone.
            int missing = Mathf.Min(n - dead - alive, gone.Count);
            if (missing <= 0)
            {
                anyShortSince.Remove(key);
                return;
            }
            // The first short call only starts the timer.
            if (!anyShortSince.TryGetValue(key, out float since))
            {
                anyShortSince[key] = Time.time;
                return;
            }
            // Refill needs 5 s of continuous shortage and 20 s since the last refill.
            if (Time.time - since < 5f || anyNext.TryGetValue(key, out float next) && Time.time < next) return;
            anyNext[key] = Time.time + 20f;
            anyShortSince.Remove(key);
            int made = 0;
            foreach (int slot in gone)
            {
                if (made >= missing) break;
                SpawnDef def = null;
                int from = 0;
                // Slots map to spawn entries by running counts: counts 2 and 3 put slots 0 and 1
                // on the first entry and 2 to 4 on the second.
                foreach (SpawnDef s in o.Spawns)
                {
                    if (slot < from + s.Count) { def = s; break; }
                    from += s.Count;
                }
                if (def != null && SpawnOne(q, g + "." + slot, site, def, o.SpawnMin, o.SpawnMax)) made++;
            }
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: {dead}/{n} killed and only {alive} of the quest's own alive at the site; {made} made again.");
        }

        // Crouching by the bait long enough brings the group.
        private static void TickHide(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            Vector2? siteV = QuestProgress.Vec(q, o.SiteKey);
            if (!siteV.HasValue) return;
            Vector3 bait = Ground(siteV.Value);
            Decor(q, "bait", bait, "bait", player.transform.position, true);
            if (QuestObjectives.Flat(bait, player.transform.position) > o.Radius || !player.IsCrouching()) return;
            // Adds 0.25 per call made crouching within Radius; e.g. Seconds 10 needs 40 such
            // calls. The total is stored and never reset on standing.
            float hidden = Float(q, "hide" + step) + 0.25f;
            QuestProgress.SetVar(q, "hide" + step, hidden.ToString("R", CultureInfo.InvariantCulture));
            if (hidden < o.Seconds) return;
            SpawnGroup(q, o.Group, bait, o.Spawns, 24f, 32f);
            QuestProgress.Advance(q);
        }

        // The creature's prefab, or the vanilla one standing in for a
        // missing quest creature.
        private static GameObject ResolveCreature(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene.GetPrefab(name);
            if (prefab) return prefab;
            if (name == "IT_StoneStag") return scene.GetPrefab("Deer");
            if (name == "IT_StoneGreyling") return scene.GetPrefab("Greyling");
            return null;
        }

        // The attackers that come with a group: they do not count towards it
        // and go when the group is done.
        private static void SpawnExtras(QuestDef q, string g, ObjectiveDef o, Vector3 center)
        {
            // Earlier extras of the same group are removed first, so a respawn does not double
            // them.
            if (o.Extras.Count == 0) return;
            DespawnExtras(q, g);
            List<GameObject> made = new List<GameObject>();
            // The list is registered before filling, so DespawnExtras finds whatever was made.
            extras[q.Id + "/" + g] = made;
            foreach (SpawnDef s in o.Extras)
            {
                for (int i = 0; i < s.Count; i++)
                {
                    GameObject prefab = ResolveCreature(s.Prefab);
                    if (!prefab)
                    {
                        Plugin.Instance.LoggerGarden($"Quest {q.Id}: creature prefab '{s.Prefab}' not found.");
                        continue;
                    }
                    Player local = Player.m_localPlayer;
                    Vector3 from = local ? local.transform.position : center;
                    bool found = false;
                    Vector3 at = default(Vector3);
                    // Up to 8 tries for ground between SpawnMin and SpawnMax, rejecting spots
                    // within 10 m of the player; after that AwaySide is used.
                    for (int t = 0; !found && t < 8; t++)
                        found = GroundSpot(center, o.SpawnMin, o.SpawnMax, FloorFell, out at, prefab) &&
                                (!local || QuestObjectives.Flat(at, from) >= 10f);
                    if (!found) at = AwaySide(center, from, o.SpawnMax, local);
                    GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                    Character ch = go.GetComponent<Character>();
                    // Each creature gets the level set in its spawn entry and is alerted at once.
                    if (ch) ch.SetLevel(s.Level);
                    BaseAI ai = go.GetComponent<BaseAI>();
                    if (ai) ai.Alert();
                    made.Add(go);
                }
            }
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: {made.Count} attackers came with group {g} (they do not count).");
        }

        private static void DespawnExtras(QuestDef q, string g)
        {
            if (!extras.TryGetValue(q.Id + "/" + g, out List<GameObject> made)) return;
            extras.Remove(q.Id + "/" + g);
            foreach (GameObject go in made)
            {
                // Networked objects go through the scene so the removal is shared; others are
                // destroyed locally.
                if (!go) continue;
                ZNetView nview = go.GetComponent<ZNetView>();
                if (nview && nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(go);
                else UnityEngine.Object.Destroy(go);
            }
        }
    }
}
