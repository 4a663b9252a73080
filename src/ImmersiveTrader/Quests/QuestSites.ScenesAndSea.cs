/*
 * Builds and keeps quest scenery and quest objects near the player, each only when the player is
 * close enough and the area around it is loaded. Every spawned object is tracked in the shared
 * things dictionary under a prefixed key: "D:" for scenery, "I:" for a step's interactive objects
 * and "P:" for pieces placed by the player. Positions, counters and flags that must outlast a
 * session go into quest variables, so a rebuilt object lands where it stood before. Maintain drops
 * destroyed entries, removes objects whose quest is no longer active or whose step has passed, and
 * then calls the restore routines.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests;

/// <summary>
/// Quests that need the quester at a place: scenery kept near its site, the caravan
/// with its guards and torches, the nomad camp, signal fires to light or to break and
/// the sea creatures that rise while a report is carried over open water.
/// </summary>
internal static partial class QuestSites
{
    /// <summary>
    /// Builds the caravan at spot, or does nothing when a caravan host already stands within 15 m.
    /// The host is stored under the "cvscene" key, which RestoreCaravan checks to tell whether the
    /// scene is gone. Guards are spawned only on the path that builds.
    /// </summary>
    private static void BuildCaravanScene(QuestDef q, Vector3 spot)
    {
        if (CaravanSceneHost.Near(spot, 15f) != null)
        {
            // caravanSharedTold is a set, so this line is logged once per quest id, not on every
            // call.
            if (caravanSharedTold.Add(q.Id))
            {
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: the caravan of another player stands here already and is shared.");
            }

            return;
        }
        List<Vector3> torches = new ();
        // Up to four torch spots are tried; a failed TorchSpot leaves fewer torches, and the spots
        // already chosen are passed in with each try.
        for (int i = 0; i < 4; i++)
        {
            if (TorchSpot(spot, i, torches, out Vector3 torch)) torches.Add(torch);
        }
        // With no recorded yaw for the quest, the caravan faces 0 degrees.
        float yaw = caravanYaw.TryGetValue(q.Id, out float y) ? y : 0f;
        var host = CaravanSceneHost.Create(spot, yaw, torches);
        if (host == null)
        {
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: the shared caravan object is missing, the caravan is built for the quester only.");
            // Fallback when no shared host could be made: a local wagon, with each torch under its
            // own "cvtorch" key so Maintain can sweep them one by one.
            var local = QuestVisuals.Build("caravanwagon", spot);
            local.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            host = local;
            for (int i = 0; i < torches.Count; i++)
            {
                things["D:" + q.Id + "cvtorch" + i] = QuestVisuals.Build("misttorch", torches[i]);
            }
        }
        things["D:" + q.Id + "cvscene"] = host;
        SpawnCaravanGuards(q, spot);
    }

    /// <summary>
    /// Between revealing the caravan and the last step of its quest, a caravan that is
    /// gone near the quester is built again with its guards and torches, and the dwarf
    /// to ask at the caravan is put back.
    /// </summary>
    internal static void RestoreCaravan(Player player)
    {
        var q = QuestCatalog.Get("grelka_03_marble_caravan");
        if (q == null || QuestProgress.GetState(q) != QuestState.Active) return;
        // Example: with RevealCaravan as objective 2 of 6, the caravan is restored only at steps 3
        // and 4; step 5 is the last objective and is left out. A quest without a RevealCaravan
        // objective gives -1 and returns here.
        int reveal = q.Objectives.FindIndex(o => o.Kind == ObjectiveKind.RevealCaravan);
        int step = QuestProgress.Step(q);
        if (reveal < 0 || step <= reveal || step >= q.Objectives.Count - 1)
        {
            return;
        }
        var spot = SiteSpot(q, "cv");
        if (spot == null) return;
        var pos = player.transform.position;
        // Only within 130 m (ground distance) of the caravan site.
        if (QuestObjectives.Flat(spot.Value, pos) > 130f)
        {
            return;
        }
        if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(spot.Value))
        {
            return;
        }
        // A destroyed GameObject compares false, so a key that remains but holds a removed object
        // also counts as gone.
        if ((!things.TryGetValue("D:" + q.Id + "cvscene", out var cvScene) ||
             !cvScene))
        {
            // A caravan another player shares within 15 m counts as present, and nothing is
            // rebuilt.
            if (CaravanSceneHost.Near(spot.Value, 15f) == null)
            {
                BuildCaravanScene(q, spot.Value);
                Plugin.Instance.LoggerGarden(
                    $"Quest {q.Id}: the caravan with its guards and torches was gone (a relog?) and is made again at step {step}.");
            }
        }
        string fkey = "D:" + q.Id + "@cv";
        // The dwarf counts as present if it is tracked under "@cv" and still alive, or if
        // QuestDwarfFlag finds one for that key at the site.
        if (things.TryGetValue(fkey, out var fGo) && fGo)
        {
            return;
        }
        if (QuestDwarfFlag.Find(fkey, spot.Value) != null) return;
        // Only an AskDwarf objective bound to the "cv" site brings a dwarf back; without one, none
        // is spawned.
        var ask = q.Objectives.FirstOrDefault(
            o => o.Kind == ObjectiveKind.AskDwarf && o.SiteKey == "cv");
        if (ask != null)
        {
            SpawnQuestDwarf(q, ask, fkey, spot.Value, pos, step);
        }
    }

    /// <summary>
    /// The highest flat surface above the centre within reach, tried at the centre and
    /// at nine points around it.
    /// </summary>
    private static bool RoofSpot(Vector3 centre, float reach, out Vector3 spot)
    {
        spot = default;
        float best = float.MinValue;
        bool found = false;
        // Probe 0 is the centre itself; probes 1 to 9 sit 36 degrees apart at a random distance
        // between half the reach and the full reach, e.g. 5 to 10 m for a reach of 10.
        for (int i = 0; i < 10; i++)
        {
            float angle = i * Mathf.PI * 2f / 10f;
            float dist = i == 0 ? 0f : reach * 0.5f + UnityEngine.Random.Range(0f, reach * 0.5f);
            Vector3 probe = centre + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            // Each ray starts TracePulse above the centre's height and reaches 140 m down. A hit
            // counts only if it is flat enough, at least HomeWallMin above the centre and higher
            // than the best so far. With no hit, it returns false and spot stays default.
            if (Physics.Raycast(new Vector3(probe.x, centre.y + TracePulse, probe.z), Vector3.down, out RaycastHit hit, 140f) &&
                hit.normal.y > FloorFell && hit.point.y > centre.y + HomeWallMin && hit.point.y > best)
            {
                best = hit.point.y;
                spot = hit.point;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// A flat, free spot on a built piece of a ruin near the centre, a little above the
    /// ground, preferring spots close to the middle and higher up.
    /// </summary>
    private static bool RuinSpot(Vector3 centre, float reach, out Vector3 spot)
    {
        spot = default;
        float best = float.MaxValue;
        bool found = false;
        int mask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
        // Without a ZoneSystem, the centre's own height stands in for the ground.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(centre) : centre.y;
        // Walks a square grid in HomeWallMin steps; the distance check below trims it to a circle
        // of the reach.
        for (float dx = -reach; dx <= reach; dx += HomeWallMin)
        {
            for (float dz = -reach; dz <= reach; dz += HomeWallMin)
            {
                float sq = dx * dx + dz * dz;
                if (sq > reach * reach) continue;
                // RaycastAll gives every hit on the column, so stacked floors of a ruin are each
                // tried.
                foreach (var hit in Physics.RaycastAll(new Vector3(centre.x + dx, ground + TraceSteep, centre.z + dz),
                             Vector3.down, TracePulse, mask, QueryTriggerInteraction.Ignore))
                {
                    // A normal y below 0.8 means a slope steeper than about 37 degrees.
                    if (hit.normal.y < 0.8f) continue;
                    // The surface must belong to a built piece, with WearNTear or Piece on the
                    // collider or one of its parents.
                    if (!hit.collider.GetComponentInParent<WearNTear>() && !hit.collider.GetComponentInParent<Piece>()) continue;
                    float height = hit.point.y - ground;
                    if (height < 0.2f || height > 4f) continue;
                    // The capsule above the hit must be free of colliders on the mask, so the spot
                    // is not under a wall or a beam.
                    if (Physics.CheckCapsule(hit.point + Vector3.up * WantedTar, hit.point + Vector3.up * HomeWallMin,
                            0.4f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // Lower scores win. Example: a hit 4 m out and 2 m high scores 4 - 0.8 = 3.2,
                    // while a hit 3 m out and 0.5 m high scores 2.8 and is chosen.
                    float score = Mathf.Sqrt(sq) - height * 0.4f;
                    if (score < best)
                    {
                        best = score;
                        spot = hit.point;
                        found = true;
                    }
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Old signal fires at the ruins of the route, one per ruin, each to be lit by the
    /// quester. A fire stands on a part of its ruin, or on the ground in the middle when
    /// none is found within ten seconds; its place is kept in the quest's variables.
    /// </summary>
    private static void TickLightBeacons(Player player, QuestDef q, int step, ObjectiveDef o)
    {
        Vector3 pos = player.transform.position;
        for (int i = 0; i < o.Count; i++)
        {
            // Ruin i is lit once its "fwdone" variable is set, and from then on it gets no fire.
            if (QuestProgress.Var(q, "fwdone" + i) != null) continue;
            var ruin = QuestProgress.Vec(q, "fw" + i);
            if (ruin == null) continue;
            Vector3 centre = Ground(ruin.Value);
            if (QuestObjectives.Flat(centre, pos) > 90f) continue;
            if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(centre)) continue;
            // The key holds both step and ruin index, so each ruin has its own fire within the
            // step.
            string key = "I:" + q.Id + "#" + step + "." + i;
            if (things.TryGetValue(key, out var placed) && placed) continue;
            // Once a spot has been saved under "fws", it is reused, so the fire comes back in the
            // same place after a relog.
            if (!Vec3(QuestProgress.Var(q, "fws" + i), out Vector3 at))
            {
                string wait = q.Id + "/fw" + i;
                if (!RuinSpot(centre, 10f, out at))
                {
                    // ruinWait records the first failed search for each quest and ruin. Example:
                    // the first failure at t=100 only records the time, later ticks skip until
                    // t=110, and from then on the fire goes to the dried ground at the centre.
                    if (!ruinWait.TryGetValue(wait, out float since))
                    {
                        ruinWait[wait] = Time.time;
                        continue;
                    }
                    if (Time.time - since < 10f) continue;
                    at = Dry(centre);
                    Plugin.Instance.LoggerGarden(
                        $"Quest {q.Id}: no part of ruin {i} found after 10 s, the signal fire stands on the ground in its middle at {at.ToString("F1")}.");
                }
                else
                {
                    Plugin.Instance.LoggerGarden(
                        $"Quest {q.Id}: the signal fire of ruin {i} stands on a part of the ruin at {at.ToString("F1")}, {(at.y - centre.y).ToString("F1")} m above its ground, {QuestObjectives.Flat(at, centre).ToString("F1")} m from its middle.");
                }
                // The "R" format with the invariant culture round-trips the floats in any locale;
                // the three parts are joined by ';'.
                QuestProgress.SetVar(q, "fws" + i,
                    at.x.ToString("R", CultureInfo.InvariantCulture) + ";" +
                    at.y.ToString("R", CultureInfo.InvariantCulture) + ";" +
                    at.z.ToString("R", CultureInfo.InvariantCulture));
            }
            // The fire sits on the piece_nonsolid layer with a 1.6 m box raised 0.6 m, which gives
            // the interaction something to hit.
            var go = Laid(q, "beacon", at);
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(1.6f, 1.6f, 1.6f);
            box.center = new Vector3(0f, 0.6f, 0f);
            // A copy of i for the lambda, since the loop variable itself is shared across
            // iterations.
            int ruinIndex = i;
            var interact = go.AddComponent<QuestInteract>();
            interact.Title = Tr.T("Old signal fire");
            interact.Prompt = o.Prompt ?? Tr.T("Light the signal fire");
            interact.Action = p => BeaconLit(q, step, o, ruinIndex, go, key);
            things[key] = go;
        }
    }

    /// <summary>
    /// Always returns true. A stale call, with the quest no longer active, the step changed or this
    /// fire already lit, changes nothing.
    /// </summary>
    private static bool BeaconLit(QuestDef q, int step, ObjectiveDef o, int k, GameObject go, string key)
    {
        if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step ||
            QuestProgress.Var(q, "fwdone" + k) != null)
            return true;
        Vector3 at = go.transform.position;
        int litBefore = 0;
        for (int i = 0; i < o.Count; i++)
        {
            if (QuestProgress.Var(q, "fwdone" + i) != null) litBefore++;
        }
        // The last fire waits while the step's reward cannot be given.
        if (litBefore + 1 >= o.Count && QuestProgress.Blocked(QuestProgress.StepGives(q, o), null)) return true;
        // The unlit fire is dropped from things and destroyed, and lit scenery takes its place
        // under "fwlit".
        QuestProgress.SetVar(q, "fwdone" + k, "1");
        things.Remove(key);
        Object.Destroy(go);
        // Decor's distance check uses the local player's position, or the fire's own position when
        // no local player exists.
        Decor(q, "fwlit" + k, at, "beaconlit",
            Player.m_localPlayer ? Player.m_localPlayer.transform.position : at);
        // The count is taken again after the mark. Example: with Count 3, lighting the third fire
        // makes lit 3, and the objective advances.
        int lit = 0;
        for (int i = 0; i < o.Count; i++)
        {
            if (QuestProgress.Var(q, "fwdone" + i) != null) lit++;
        }
        if (lit >= o.Count) QuestProgress.Advance(q);
        return true;
    }

    /// <summary>
    /// The nomad camp at the quest site, snapped to the ground a few times after it is
    /// made. Its bonfire goes out once the quest's signal fire is dead.
    /// </summary>
    private static void FulingCamp(Player player, QuestDef q)
    {
        var site = QuestProgress.Vec(q, "site");
        if (site == null) return;
        // The site is put on the ground first and then passed through Dry.
        Vector3 at = Dry(Ground(site.Value));
        string key = "D:" + q.Id + "camp";
        if (!things.TryGetValue(key, out var camp) || !camp)
        {
            // A missing camp is spawned only within 110 m of the player and only on a loaded area;
            // FulingTentProp.Spawn may give nothing, and then the next call tries again.
            if (QuestObjectives.Flat(at, player.transform.position) > 110f) return;
            if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(at)) return;
            camp = FulingTentProp.Spawn(at, 0f);
            if (!camp) return;
            things[key] = camp;
            campSnapped[key] = Time.time;
            campChecks[key] = 0;
        }
        else if (campChecks.TryGetValue(key, out int checks) && checks < 4 &&
                 Time.time - campSnapped[key] > 8f)
        {
            campSnapped[key] = Time.time;
            campChecks[key] = checks + 1;
            FulingTentProp.Snap(camp, at);
        }
        var bonfire = camp.transform.Find("bonfire");
        // "firedead" is set when the signal fire of TickDestroy breaks; the bonfire is only
        // switched off here, never back on.
        if (bonfire && bonfire.gameObject.activeSelf && QuestProgress.Var(q, "firedead") != null)
        {
            bonfire.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// A signal fire a few metres from the site that the quester breaks; its breaking
    /// marks the fire dead and advances the objective.
    /// </summary>
    private static void TickDestroy(Player player, QuestDef q, int step, ObjectiveDef o)
    {
        var site = QuestProgress.Vec(q, o.SiteKey);
        if (site == null) return;
        // The fire stands FireAhead metres along world z from the dried site and is put on the
        // ground again.
        Vector3 at = Ground(Dry(Ground(site.Value)) + new Vector3(0f, 0f, FireAhead));
        // The key carries the step, so Maintain removes the fire once the quest moves to another
        // step.
        string key = "I:" + q.Id + "#" + step;
        if (things.TryGetValue(key, out var go) && go) return;
        if (QuestObjectives.Flat(at, player.transform.position) > 70f) return;
        // A bare object carries the box collider on the "piece" layer, which the QuestBreakable
        // component uses, with 90 health.
        var placeholder = new GameObject("IT quest signal fire");
        placeholder.transform.position = at;
        placeholder.layer = LayerMask.NameToLayer("piece");
        var box = placeholder.AddComponent<BoxCollider>();
        box.size = new Vector3(2.6f, 2.2f, 2.6f);
        box.center = new Vector3(0f, 1.1f, 0f);
        var breakable = placeholder.AddComponent<QuestBreakable>();
        breakable.Title = Tr.T("Signal fire");
        breakable.Health = 90f;
        breakable.Broken = () =>
        {
            // A break after the quest has left this step does nothing.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step) return;
            QuestProgress.SetVar(q, "firedead", "1");
            // Each effect plays only if ZNetScene has its prefab; missing ones are skipped.
            foreach (string name in new[] { "vfx_FireAddFuel", "sfx_wood_destroyed", "vfx_SawDust" })
            {
                var fx = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
                if (fx) Object.Instantiate(fx, at + Vector3.up * 0.5f, Quaternion.identity);
            }
            things.Remove(key);
            Object.Destroy(placeholder);
            player.Message(MessageHud.MessageType.Center, Tr.T("The signal fire is out."));
            QuestProgress.Advance(q);
        };
        things[key] = placeholder;
    }

    /// <summary>
    /// A report carried by boat to another trader: the distance sailed over deep water,
    /// away from both traders, is counted, and after set distances the sea creatures
    /// rise one wave at a time; the next wave waits until the last one is gone.
    /// Reaching the trader ends the objective.
    /// </summary>
    private static void TickSea(Player player, QuestDef q, int step, ObjectiveDef o)
    {
        Vector3 pos = player.transform.position;
        // arrived is true when the quest trader's position is known. Being within o.Radius of it
        // clears every wave slot and advances the objective.
        bool arrived = ItBridge.TryTraderPosition(q.TraderId, out var tr);
        if (arrived && QuestObjectives.Flat(tr, pos) <= o.Radius)
        {
            // Arrived: the creatures still about go.
            for (int i = 0; i < SeaWaves.Length; i++)
                QuestObjectives.Despawn(q, "sg.c" + i);
            QuestProgress.Advance(q);
            return;
        }
        // "sg.w" is the index of the next wave and "sg.d" the distance counted so far.
        int wave = Int(q, "sg.w");
        float d = Float(q, "sg.d");
        bool hasDest = ItBridge.TryTraderPosition(o.TargetTrader, out var dest);
        // Distances scale with how far apart the two traders are: at 450 m, speed is 0.5, so the
        // first wave comes at 75 m and each later one 125 m after the last is gone. The result is
        // clamped to between 0.32 and 1, and it is 1 when either position is unknown.
        float speed = arrived & hasDest
            ? Mathf.Clamp(QuestObjectives.Flat(tr, dest) / 900f, 0.32f, 1f)
            : 1f;
        bool fighting = true;
        if (wave > 0)
        {
            // While the last wave's creature still exists within 200 m, no new wave comes. Past
            // 200 m it is despawned, and once it is gone the slot is cleared and the next
            // threshold set 250 × speed further on.
            string prev = "sg.c" + (wave - 1);
            if (QuestProgress.Var(q, prev) != null)
            {
                var pw = QuestObjectives.PositionOf(q, prev);
                if (pw != null && QuestObjectives.Flat(pw.Value, pos) > 200f)
                {
                    QuestObjectives.Despawn(q, prev);
                    pw = null;
                }
                if (pw != null) fighting = false;
                else
                {
                    QuestProgress.SetVar(q, prev, null);
                    QuestProgress.SetVar(q, "sg.next",
                        (d + 250f * speed).ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }
        // Without the item, off a boat, or without a world generator, "sg.last" is cleared, so the
        // gap is not counted when sailing resumes.
        if (QuestObjectives.ItemCount(o.Item) < 1 || !QuestObjectives.OnBoat(player) ||
            WorldGenerator.instance == null)
        {
            QuestProgress.SetVar(q, "sg.last", null);
            return;
        }
        var here = new Vector2(pos.x, pos.z);
        var last = QuestProgress.Vec(q, "sg.last");
        QuestProgress.SetVec(q, "sg.last", here);
        // Open water means terrain more than 6 m below sea level; the player must also be over 120
        // m from every known trader.
        bool water = WorldGenerator.instance.GetHeight(pos.x, pos.z) < Sea - 6f;
        bool beyond = (!arrived || QuestObjectives.Flat(tr, pos) > 120f) && (!hasDest || QuestObjectives.Flat(dest, pos) > 120f);
        // "sg.last" is already updated, so legs sailed over shallow water or near a trader never
        // add distance later.
        if (!water || !beyond || last == null) return;
        // Each tick adds at most 20 m, so a jump in position counts little.
        d += Mathf.Min(Vector2.Distance(last.Value, here), 20f);
        QuestProgress.SetVar(q, "sg.d", d.ToString("R", CultureInfo.InvariantCulture));
        if (wave >= SeaWaves.Length || !fighting) return;
        float need = Float(q, "sg.next");
        // Before any wave, "sg.next" is unset and the first wave comes at 150 × speed.
        if (need <= 0f)
        {
            need = 150f * speed;
        }
        if (d < need) return;
        var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(SeaWaves[wave]) : null;
        // A missing prefab skips only its wave; the wave index moves on so later waves still come.
        if (!prefab)
        {
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: sea creature '{SeaWaves[wave]}' not found, wave skipped.");
            QuestProgress.SetVar(q, "sg.w", (wave + 1).ToString());
            return;
        }
        var ship = player.GetControlledShip() ?? player.GetStandingOnShip();
        var fwd = ship ? ship.transform.forward : player.transform.forward;
        fwd.y = 0f;
        fwd.Normalize();
        // The default spot is StagOn ahead along the ship's heading. Up to 24 random spots within
        // 110 degrees of that heading, 42 m to TracePulse away, are tried, and the first over
        // water deeper than 5 m is used.
        var at = pos + fwd * StagOn;
        for (int i = 0; i < 24; i++)
        {
            var c = pos + Quaternion.Euler(0f, UnityEngine.Random.Range(-110f, 110f), 0f) *
                    fwd * UnityEngine.Random.Range(42f, TracePulse);
            if (WorldGenerator.instance.GetHeight(c.x, c.z) < Sea - 5f) { at = c; break; }
        }
        // The creature is put HomeClear below the water surface and faces back toward the player.
        at.y = Floating.GetLiquidLevel(at, 1f, LiquidType.All) - HomeClear;
        var obj = Object.Instantiate(prefab, at, Quaternion.LookRotation(-fwd));
        var ai = obj.GetComponent<BaseAI>();
        if (ai) ai.Alert();
        // Remembered under "sg.c" and its wave, the slot the next tick checks and that arrival
        // despawns.
        QuestDungeon.Remember(q, "sg.c" + wave, obj);
        QuestProgress.SetVar(q, "sg.w", (wave + 1).ToString());
        // Wave 0 and wave 1 each have their own line; every later wave shows the third.
        player.Message(MessageHud.MessageType.Center, wave == 1
            ? Tr.T("The smell carries. Something else has woken.")
            : wave == 0 ? Tr.T("The herbs stir in their bag. Something answers from below.")
            : Tr.T("The water goes cold. The worst of them has found you."));
        Plugin.Instance.LoggerGarden(
            $"Quest {q.Id}: sea wave {wave + 1} ({SeaWaves[wave]}) after {d:F0} m.");
    }

    /// <summary>
    /// A piece of quest scenery, made near the quester and kept while its quest runs;
    /// a piece that keeps being removed is built at most four times.
    /// </summary>
    private static void Decor(QuestDef q, string key, Vector3 pos, string look, Vector3 player,
        bool lay = true)
    {
        // An empty look builds nothing.
        if (string.IsNullOrEmpty(look)) return;
        string k = "D:" + q.Id + key;
        if (things.TryGetValue(k, out var placed) && placed) return;
        if (QuestObjectives.Flat(pos, player) > 90f) return;
        if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(pos)) return;
        // decorBuilt counts builds per key. After four builds, the first call that finds the piece
        // gone again sets the count to 5, so the log line is written once.
        decorBuilt.TryGetValue(k, out int tries);
        if (tries >= 4)
        {
            if (tries == 4)
            {
                decorBuilt[k] = 5;
                Plugin.Instance.LoggerGarden(
                    $"Quest scenery {k} was removed {tries} times already, not building it again.");
            }
            return;
        }
        decorBuilt[k] = tries + 1;
        // With lay set, the piece goes through Laid; without it, it is a plain QuestVisuals build.
        things[k] = lay ? Laid(q, look, pos) : QuestVisuals.Build(look, pos);
    }

    /// <summary>
    /// Writes a placed piece's position into the local player's custom data as three round-trip
    /// invariant floats joined by ';', the format Maintain reads back for "figurine".
    /// </summary>
    private static void Persist(string look, Vector3 pos)
    {
        var data = Player.m_localPlayer?.m_customData;
        if (data == null) return;
        data["it.placed." + QuestProgress.Tag + "." + look] =
            pos.x.ToString("R", CultureInfo.InvariantCulture) + ";" +
            pos.y.ToString("R", CultureInfo.InvariantCulture) + ";" +
            pos.z.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sweeps things, then restores the extractors, the caravan, the bait spot and any placed
    /// figurine near the player.
    /// </summary>
    internal static void Maintain(Player player)
    {
        BarrelWaves(player);
        // The decor counters belong to the character; a new one starts fresh.
        if (player != decorFor) { decorFor = player; decorBuilt.Clear(); }
        // The keys are copied first because entries are removed while looping.
        foreach (string key in things.Keys.ToList())
        {
            var go = things[key];
            if (!go) { things.Remove(key); continue; }
            // Pieces placed by the player stay whatever their quest's state.
            if (key.StartsWith("P:")) continue;
            string rest = key.Substring(2);
            // For "I:" keys the quest id is the text up to '#'. Other keys take the first catalog
            // id, in catalog order, that the text starts with, or the whole text; e.g.
            // "D:grelka_03_marble_caravancvscene" gives grelka_03_marble_caravan.
            string qid = rest.Contains("#")
                ? rest.Substring(0, rest.IndexOf('#'))
                : QuestCatalog.All.Select(x => x.Id).FirstOrDefault(i => rest.StartsWith(i)) ?? rest;
            var q = QuestCatalog.Get(qid);
            // A piece of the step right after a marker step is made one step
            // ahead and kept.
            bool keep = q != null && QuestProgress.GetState(q) == QuestState.Active;
            // Example: "I:q#3" with the quest at step 2 is kept only if objective 2 is a Marker;
            // at step 4 it is removed. A suffix that does not parse as an int, like the signal
            // fires' "#3.1", keeps its object while the quest is active.
            if (keep && key.StartsWith("I:") && key.Contains("#") &&
                int.TryParse(key.Substring(key.IndexOf('#') + 1), out int atStep) &&
                atStep != QuestProgress.Step(q) &&
                (atStep != QuestProgress.Step(q) + 1 ||
                 atStep >= q.Objectives.Count ||
                 q.Objectives[atStep - 1].Kind != ObjectiveKind.Marker))
                keep = false;
            if (!keep)
            {
                // Removing the decorBuilt entry as well lets the piece be built four times again
                // later.
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                else Object.Destroy(go);
                things.Remove(key);
                decorBuilt.Remove(key);
            }
        }
        // The quester's tick brings the extractors back.
        try { RestoreExtractors(player); }
        catch (System.Exception e) { Plugin.Instance.LoggerGarden("Quest extractors: " + e.Message); }
        // Same for the caravan.
        try { RestoreCaravan(player); }
        catch (System.Exception e) { Plugin.Instance.LoggerGarden("Quest caravan: " + e); }
        // The bait spot is laid again near its site.
        var bq = QuestCatalog.Get("rudy_03_bait");
        // From step 2 of the bait quest on, a missing bait spot within 90 m is laid under "keep1",
        // and its "bait" scenery goes through Decor with its own build limit.
        if (bq != null && QuestProgress.GetState(bq) == QuestState.Active &&
            QuestProgress.Step(bq) >= 2)
        {
            var site = QuestProgress.Vec(bq, "site");
            string bk = "D:" + bq.Id + "keep1";
            if (site != null && (!things.TryGetValue(bk, out var bait) || !bait) &&
                QuestObjectives.Flat(Dry(Ground(site.Value)), player.transform.position) <= 90f)
            {
                things[bk] = Laid(bq, "bait spot", Dry(Ground(site.Value)));
                Decor(bq, "bait", Dry(Ground(site.Value)), "bait", player.transform.position);
            }
        }
        var data = player.m_customData;
        if (data == null) return;
        foreach (string look in new[] { "figurine" })
        {
            if (!data.TryGetValue("it.placed." + QuestProgress.Tag + "." + look, out string s)) continue;
            string k = "P:" + look;
            if (things.TryGetValue(k, out var go) && go) continue;
            // A value that does not split into three invariant floats is skipped without being
            // removed.
            string[] p = s.Split(';');
            if (p.Length != 3 ||
                !float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var py) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) continue;
            var at = new Vector3(x, py, z);
            // A figurine is rebuilt only within 90 m of where it was placed.
            if (QuestObjectives.Flat(at, player.transform.position) > 90f) continue;
            things[k] = QuestVisuals.Build(look, at);
        }
    }
}
