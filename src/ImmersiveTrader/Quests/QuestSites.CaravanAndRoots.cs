using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Pathfinding;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// The place objectives: the marked spot around the waypoint, the signal trace as decor, the roots,
    /// and the wanted poster.
    /// </summary>
    internal static partial class QuestSites
    {
        /// <summary>
        /// The ambush, run end to end: fog rising while the dwarf speaks, the wave spawning at full fog,
        /// then the dwarf's shout, 3 s of waiting, and the fog lifting again.
        /// </summary>
        private static IEnumerator AmbushRun(QuestDef q, int step, ObjectiveDef o, GameObject dwarf)
        {
            Vector3? c0 = SiteSpot(q, o.SiteKey);
            Vector3 camp = c0.HasValue ? c0.Value : dwarf ? dwarf.transform.position : Vector3.zero;
            var kinds = o.Spawns.Select(s => ResolveCreature(s.Prefab)).Where(p => p != null).ToList();
            GameObject sceneObj;
            // The scene stored for this quest is preferred; otherwise a host is looked up within
            // 15 m of the camp, and with neither the effects fall back to the lone torch and the
            // global fog.
            CaravanSceneHost sceneHost = things.TryGetValue("D:" + q.Id + "cvscene", out sceneObj) && sceneObj
                ? sceneObj.GetComponent<CaravanSceneHost>()
                : CaravanSceneHost.Near(camp, 15.0f);
            // Fog and torch flicker ride one switch: with the caravan scene built, the scene handles both;
            // without it, the lone torch flickers and only the global fog rises.
            Action<float, bool> fx = delegate(float fog, bool flicker)
            {
                if (sceneHost != null)
                {
                    sceneHost.SetEffects(fog, flicker);
                    return;
                }
                CaravanTorch.Flicker(flicker);
                if (fog > 0f)
                {
                    FogLevel(fog);
                }
                else
                {
                    FogOff();
                }
            };
            Say(dwarf, o.Dialogue);
            // The attack area is prepared as the trouble begins, and again while the fog rises.
            PrimeAttackArea(q.Id, camp, o.SpawnMin, o.SpawnMax, kinds);
            yield return new WaitForSeconds(HomeWallMin);
            fx(0f, true);
            var rampIndex = 0;
            foreach (var level in new[] { 0.03f, 0.06f, 0.09f, 0.12f })
            {
                fx(level, true);
                // The area is prepared again at the third fog level, while the fog is still rising
                // and before the wave.
                if (++rampIndex == 3)
                {
                    PrimeAttackArea(q.Id, camp, o.SpawnMin, o.SpawnMax, kinds);
                }
                yield return new WaitForSeconds(HomeWallMin);
            }
            // The wave only spawns if the quest is still active at this step after the ramp;
            // otherwise the coroutine still shouts and clears the fog.
            if (QuestProgress.GetState(q) == QuestState.Active && QuestProgress.Step(q) == step)
            {
                Vector3? sc = SiteSpot(q, o.SiteKey);
                Vector3 centre = sc.HasValue ? sc.Value : (dwarf ? dwarf.transform.position : camp);
                // The attack pool is filled before the wave spawns, waiting up to 3 s for enough spots
                // per agent type of the walking creatures.
                ResetAttackPool();
                // Waits in 0.5 s steps, up to six tries; the wave spawns after this even if a pool
                // stays short.
                for (float waited = 0f; waited < 3f; waited += 0.5f)
                {
                    var ready = true;
                    foreach (var g in o.Spawns.Select(s => new { prefab = ResolveCreature(s.Prefab), s.Count })
                                               .Where(x => x.prefab != null && !Flies(x.prefab))
                                               .GroupBy(x => AgentOf(x.prefab)))
                    {
                        var want = g.Sum(x => x.Count);
                        // Three spare spots are asked for beyond the count wanted for the group.
                        FillAttackPool(q.Id, centre, o.SpawnMin, o.SpawnMax, g.Key, want + 3);
                        List<Vector3> pool;
                        if (!attackPool.TryGetValue(g.Key, out pool) || pool.Count < want)
                        {
                            ready = false;
                        }
                    }
                    if (ready)
                    {
                        break;
                    }
                    yield return new WaitForSeconds(0.5f);
                }
                SpawnGroup(q, o.Group, centre, o.Spawns, o.SpawnMin, o.SpawnMax);
                // The caravan's guards see and hear far, and are alerted to the wave.
                foreach (var pair in things.ToList())
                {
                    if (!pair.Key.StartsWith("D:" + q.Id + "cvguard", StringComparison.Ordinal) || !pair.Value)
                    {
                        continue;
                    }
                    MonsterAI ai = pair.Value.GetComponent<MonsterAI>();
                    if (ai == null)
                    {
                        continue;
                    }
                    // Mathf.Max only raises the ranges, never lowers a larger one.
                    ai.m_viewRange = Mathf.Max(ai.m_viewRange, 70f);
                    ai.m_hearRange = Mathf.Max(ai.m_hearRange, 70f);
                    ai.Alert();
                }
                QuestProgress.Advance(q);
            }
            Say(dwarf, o.Shout);
            yield return new WaitForSeconds(3.0f);
            // The fog is set back to its peak before lifting, as the scene's flicker is turned
            // off.
            fx(0.12f, false);
            foreach (var level in new[] { 0.07f, 0.03f })
            {
                fx(level, false);
                yield return new WaitForSeconds(HomeWallMin);
            }
            fx(0f, false);
        }

        /// <summary>
        /// The hand-rewind for testing: back to the search for the caravan, so it can be played again.
        /// The towers are kept; the caravan's scene objects, quest items, creatures and ambush state are
        /// removed, and the search circle is placed again where the caravan was rolled.
        /// </summary>
        internal static string BackToCaravan()
        {
            QuestDef q = QuestCatalog.Get("grelka_03_marble_caravan");
            if (q == null)
            {
                return "Grelka's quest 'The Missing Caravan' was not found.";
            }
            if (QuestProgress.GetState(q) != QuestState.Active)
            {
                return "'The Missing Caravan' is not active. Take it from Grelka first (it quest reset grelka_03).";
            }
            Vector2? rolled = QuestProgress.Vec(q, "cv");
            if (!rolled.HasValue)
            {
                return "The caravan's place is not known yet: go through the three guard towers first.";
            }
            int search = q.Objectives.FindIndex(x => x.Kind == ObjectiveKind.Marker);
            if (search < 0)
            {
                return "The search step of the caravan was not found.";
            }
            int removed = 0;
            // Keys are copied so entries can be removed while walking them.
            foreach (var k in things.Keys.ToList())
            {
                // "cv" covers the scene, guards and other caravan objects; "@cv" and "I:...#" keys
                // are removed too. Tower objects do not match and are kept.
                bool theRest = k.StartsWith("D:" + q.Id + "cv", StringComparison.Ordinal)
                               || k.StartsWith("D:" + q.Id + "@cv", StringComparison.Ordinal)
                               || k.StartsWith("I:" + q.Id + "#", StringComparison.Ordinal);
                if (!theRest)
                {
                    continue;
                }
                GameObject go = things[k];
                things.Remove(k);
                if (go)
                {
                    // With the network scene present, objects are destroyed through it; otherwise
                    // by Unity alone.
                    if (ZNetScene.instance != null)
                    {
                        ZNetScene.instance.Destroy(go);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                    removed++;
                }
            }
            FogOff();
            CaravanTorch.Flicker(false);
            int creatures = QuestObjectives.DespawnAll(q);
            // Names are copied first because SetVar changes the set while it is walked.
            foreach (var k in QuestProgress.VarNames(q).ToList())
            {
                if (k.StartsWith("cvwave", StringComparison.Ordinal) || k.StartsWith("amb", StringComparison.Ordinal))
                {
                    QuestProgress.SetVar(q, k, null);
                }
            }
            // Place the search circle again where the roll put the caravan, if it is gone.
            if (!QuestProgress.Vec(q, "c" + search).HasValue)
            {
                QuestProgress.SetVec(q, "c" + search,
                                     QuestFind.Offset(rolled.Value, q.Objectives[search].Radius, null));
            }
            // The step is set last, after the scene and ambush state are gone.
            QuestProgress.SetStep(q, search);
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: back to step {search} (the search for the caravan): "
                                         + $"{removed} scene object(s) and {creatures} creature(s) removed.");
            return $"Q3 is back at \"{q.Objectives[search].Text}\" (step {search + 1}/{q.Objectives.Count}); "
                   + $"the towers are kept. {removed} scene object(s) and {creatures} creature(s) removed. Go to the circle.";
        }

        /// <summary>
        /// The dwarf is asked. Guarded against a quest whose step has moved on since the prompt was
        /// placed: then the old prompt is removed. An ambush step hands over to AmbushRun; any other step
        /// says its line and advances.
        /// </summary>
        private static bool DwarfAsked(QuestDef q, int step, ObjectiveDef o, Player player, GameObject talk, string key)
        {
            // A prompt from an earlier step or an inactive quest is removed and the call ends
            // without advancing.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step)
            {
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf was asked for step {step}, the quest is "
                                             + $"{QuestProgress.GetState(q)} at step {QuestProgress.Step(q)}; the old prompt is removed.");
                things.Remove(key);
                UnityEngine.Object.Destroy(talk);
                return true;
            }
            // The missing item is reported before any hand-over check, and the prompt stays.
            if (!string.IsNullOrEmpty(o.NeedItem) && QuestObjectives.ItemCount(o.NeedItem) < 1)
            {
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: step {step} needs {o.NeedItem}, the player has none.");
                player.Message(MessageHud.MessageType.Center, Tr.T("You have nothing to give."));
                return true;
            }
            // A blocked hand-over keeps the prompt in place.
            if (QuestProgress.Blocked(QuestProgress.StepGives(q, o), Needed(o)))
            {
                return true;
            }
            // The item is taken only after the block check passed, so a blocked hand-over takes
            // nothing.
            if (!string.IsNullOrEmpty(o.NeedItem))
            {
                QuestObjectives.Take(o.NeedItem, 1);
            }
            if (!string.IsNullOrEmpty(o.GiveItem))
            {
                QuestProgress.GiveSome(o.GiveItem, o.GiveCount);
            }
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: the dwarf of step {step} answered"
                                         + (string.IsNullOrEmpty(o.GiveItem) ? "" : $", given {Mathf.Max(1, o.GiveCount)} x {o.GiveItem}")
                                         + ".");
            if (o.Ambush)
            {
                GameObject camp = talk.transform.parent ? talk.transform.parent.gameObject : talk;
                // The ambush is marked with this session's id; BackToCaravan clears every "amb"
                // variable.
                QuestProgress.SetVar(q, "amb" + step, sessionId);
                things.Remove(key);
                // Deactivated before Destroy so the prompt cannot be used again within this frame.
                talk.SetActive(false);
                UnityEngine.Object.Destroy(talk);
                // The coroutine runs on the camp, the prompt's parent when it has one, since the
                // prompt itself is being destroyed.
                CoRunner run = camp.AddComponent<CoRunner>();
                GameObject sceneObj;
                CaravanSceneHost hostOf = things.TryGetValue("D:" + q.Id + "cvscene", out sceneObj) && sceneObj
                    ? sceneObj.GetComponent<CaravanSceneHost>() : null;
                // Cleanup turns the scene effects, fog and torch flicker off.
                run.Cleanup = delegate
                {
                    if (hostOf != null)
                    {
                        hostOf.SetEffects(0f, false);
                    }
                    FogOff();
                    CaravanTorch.Flicker(false);
                };
                run.Go(AmbushRun(q, step, o, camp));
                return true;
            }
            if (!string.IsNullOrEmpty(o.Dialogue))
            {
                player.Message(MessageHud.MessageType.Center, o.Dialogue);
            }
            things.Remove(key);
            UnityEngine.Object.Destroy(talk);
            // The third tower's answer rolls where the caravan is, and places the next step's circle around it.
            if (q.Id == "grelka_03_marble_caravan" && o.SiteKey == "t3" && !QuestProgress.Vec(q, "cv").HasValue)
            {
                Vector2? sh = QuestProgress.Vec(q, "t3");
                if (sh.HasValue)
                {
                    float bearing = UnityEngine.Random.value * Mathf.PI * 2f;
                    // The caravan lands 90 to 160 m from the third tower in a random direction.
                    float dist = UnityEngine.Random.Range(90f, 160f);
                    Vector2 rolled = sh.Value + new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * dist;
                    QuestProgress.SetVec(q, "cv", rolled);
                    // The next circle is only placed when a next step exists.
                    if (step + 1 < q.Objectives.Count)
                    {
                        QuestProgress.SetVec(q, "c" + (step + 1), QuestFind.Offset(rolled, q.Objectives[step + 1].Radius, null));
                    }
                }
            }
            QuestProgress.Advance(q);
            return true;
        }

        /// <summary>Every extractor already set out for this roots step, as (roots point, extractor point) pairs.</summary>
        private static List<Vector3[]> PlacedPairs(QuestDef q, int step)
        {
            var list = new List<Vector3[]>();
            var inv = CultureInfo.InvariantCulture;
            var raw = QuestProgress.Var(q, "rplaced" + step);
            if (string.IsNullOrEmpty(raw))
            {
                return list;
            }
            foreach (var piece in raw.Split('|'))
            {
                var t = piece.Split(';');
                var f = new float[t.Length];
                // A row holds one point (3 numbers) or a root and an extractor point (6 numbers);
                // any other count, or a number that fails to parse, drops just that row and keeps
                // the rest.
                var ok = t.Length == 3 || t.Length == 6;
                for (int i = 0; ok && i < t.Length; i++)
                {
                    // Parsed with the invariant culture to match how RootPlaced writes the rows,
                    // so a decimal comma in the player's locale cannot split or break a number.
                    ok = float.TryParse(t[i], NumberStyles.Float, inv, out f[i]);
                }
                if (ok)
                {
                    var root = new Vector3(f[0], f[1], f[2]);
                    // 3 numbers (older rows): the extractor stood at its root.
                    list.Add(new[] { root, t.Length == 6 ? new Vector3(f[3], f[4], f[5]) : root });
                }
            }
            return list;
        }

        private static List<Vector3> PlacedRoots(QuestDef q, int step)
        {
            return PlacedPairs(q, step).Select(a => a[0]).ToList();
        }

        /// <summary>
        /// Where an extractor goes for a root: the nearest point of the root's own solid colliders toward
        /// the player, settled onto that collider by a ray from above. No collider reachable: that point
        /// stays, which is the root's origin when the root has no solid collider at all.
        /// </summary>
        private static Vector3 ExtractorSpot(ResourceRoot root, Vector3 from)
        {
            Collider col = null;
            var toward = root.transform.position;
            float best = float.MaxValue;
            // Only enabled, solid colliders count: triggers and disabled ones cannot support the extractor.
            foreach (var c in root.GetComponentsInChildren<Collider>())
            {
                if (!c || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                // Only the squared distance is compared, enough to pick the closest collider
                // without a square root.
                var p = c.ClosestPoint(from);
                var d = (p - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    col = c;
                    toward = p;
                }
            }
            RaycastHit hit;
            // The ray starts 4 m above the chosen point and reaches 8 m, so it meets that
            // collider's top within 4 m above or below the point.
            if (col != null && col.Raycast(new Ray(toward + Vector3.up * 4.0f, Vector3.down), out hit, 8.0f))
            {
                return hit.point;
            }
            return toward;
        }

        /// <summary>
        /// Re-raises the extractors of the roots steps up to the active one, after a restart.
        /// </summary>
        internal static void RestoreExtractors(Player player)
        {
            QuestDef q = QuestCatalog.Get("grelka_02_sap_collectors");
            if (q == null || QuestProgress.GetState(q) != QuestState.Active)
            {
                return;
            }
            int active = QuestProgress.Step(q);
            // Steps past the active one are skipped: their extractors have not been placed in this
            // run.
            for (int s = 0; s < q.Objectives.Count && s <= active; s++)
            {
                var o = q.Objectives[s];
                if (o.Kind != ObjectiveKind.PlaceAtRoots)
                {
                    continue;
                }
                var pairs = PlacedPairs(q, s);
                for (int i = 0; i < pairs.Count; i++)
                {
                    // The same "rootc" index keys as RootPlaced, so each extractor is raised again
                    // under the key it first had.
                    Decor(q, "rootc" + i, pairs[i][1], "sapcollector", player.transform.position, false);
                }
            }
        }

        /// <summary>
        /// The roots step, throttled: the roots near the player are looked for again as he walks and
        /// marked, unless they already hold an extractor.
        /// </summary>
        private static void TickPlaceAtRoots(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            if (Time.time < nextRootScan)
            {
                return;
            }
            // The scan of every ResourceRoot in the scene runs at most once per 1.5 s.
            nextRootScan = Time.time + 1.5f;
            // Once enough extractors are placed the scan stops, so no further roots are marked.
            if (Int(q, "rfound" + step) >= o.Count)
            {
                return;
            }
            try
            {
                var placed = PlacedRoots(q, step);
                var p = player.transform.position;
                foreach (ResourceRoot root in UnityEngine.Object.FindObjectsOfType<ResourceRoot>())
                {
                    // A root that already carries a RootSpot has been marked before and is not
                    // marked twice.
                    if (!root || root.GetComponent<RootSpot>())
                    {
                        continue;
                    }
                    var at = root.transform.position;
                    // Too far, too far up or down, or already holding an extractor: no candidate.
                    if (QuestObjectives.Flat(at, p) > 45.0f || Mathf.Abs(at.y - p.y) > 12.0f
                        || placed.Any(x => (x - at).magnitude < 15.0f))
                    {
                        continue;
                    }
                    // The RootSpot carries the quest, step and objective so the tap can be routed
                    // to RootPlaced.
                    var spot = root.gameObject.AddComponent<RootSpot>();
                    spot.Q = q;
                    spot.Step = step;
                    spot.O = o;
                    QuestMarkers.ForRoot(root.gameObject);
                }
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: the roots could not be marked: {e}");
            }
        }

        /// <summary>
        /// A root was tapped: an extractor is set up beside it (the needed item taken from the player),
        /// the placement is saved, the marker is released, and the step advances once enough are placed.
        /// </summary>
        internal static bool RootPlaced(QuestDef q, int step, ObjectiveDef o, RootSpot spot)
        {
            // A tap on a marker left from an older step or an inactive quest is swallowed without
            // effect.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step)
            {
                return true;
            }
            Vector3 at = spot.transform.position;
            // A root within 15 m of one already used counts as taken, so a second tap on the same
            // root, or on a neighbour, takes no item and adds nothing.
            if (PlacedRoots(q, step).Any(x => (x - at).magnitude < 15.0f))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(o.NeedItem))
            {
                if (QuestObjectives.ItemCount(o.NeedItem) < 1)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Tr.T("You have no extractor to set up here."));
                    return true;
                }
                QuestObjectives.Take(o.NeedItem, 1);
            }
            var inv = CultureInfo.InvariantCulture;
            var root = spot.GetComponent<ResourceRoot>();
            var player = Player.m_localPlayer;
            var from = player ? player.transform.position : at;
            Vector3 deposit = root ? ExtractorSpot(root, from) : at;
            var pairs = PlacedPairs(q, step);
            pairs.Add(new[] { at, deposit });
            // "R" round-trips each float exactly, so a position read back by PlacedPairs is the
            // same one that was saved.
            Func<Vector3, string> s3 = v => v.x.ToString("R", inv) + ";" + v.y.ToString("R", inv)
                                            + ";" + v.z.ToString("R", inv);
            QuestProgress.SetVar(q, "rplaced" + step,
                                 string.Join("|", pairs.Select(a => s3(a[0]) + ";" + s3(a[1]))));
            // The old count is the index of the new extractor's decor key: the first one placed is
            // "rootc0", the second "rootc1", matching the order RestoreExtractors walks the saved
            // pairs.
            int made = Int(q, "rfound" + step);
            QuestProgress.SetVar(q, "rfound" + step, (made + 1).ToString());
            QuestMarkers.ReleaseRoot(spot.gameObject);
            UnityEngine.Object.Destroy(spot);
            Decor(q, "rootc" + made, deposit, "sapcollector", player ? player.transform.position : at, false);
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: extractor {made + 1} set up at {deposit:F1} "
                                         + $"({Vector3.Distance(deposit, at):F1} m from the root's origin).");
            if (made + 1 >= o.Count)
            {
                QuestProgress.Advance(q);
            }
            return true;
        }


        /// <summary>
        /// A spot for a torch around the centre, toward k * 90 degrees: on dry ground, level a step out,
        /// clear of colliders up to standing height, not under a ledge, and at least 4 m from the spots
        /// already used. None found: false.
        /// </summary>
        private static bool TorchSpot(Vector3 centre, int k, List<Vector3> used, out Vector3 spot)
        {
            spot = default;
            var zs = ZoneSystem.instance;
            if (!zs)
            {
                return false;
            }
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            // Rings go out from 4.5 m to 8.5 m in 0.75 m steps (4.5, 5.25 ... 8.25), the nearest
            // ring tried first.
            for (float radius = 4.5f; radius <= 8.5f; radius += 0.75f)
            {
                for (int n = 0; n < 11; n++)
                {
                    // Bearings fan out from k * 90 degrees by 6 degrees each way in turn: n = 0,
                    // 1, 2, 3, 4 gives offsets 0, -6, +6, -12, +12, up to ±30 at n = 10.
                    float bearing = (k * 90f + ((n % 2 == 0) ? 1 : -1) * ((n + 1) / 2) * 6f) * Mathf.Deg2Rad;
                    var p = centre + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radius;
                    // Ground lower than 0.3 m above sea level is wet and skipped.
                    if (!zs.GetGroundHeight(p, out float h) || h < Sea + 0.3f)
                    {
                        continue;
                    }
                    p.y = h;
                    // The footprint must be level too, not only where it stands.
                    if (Mathf.Abs(zs.GetGroundHeight(p + Vector3.right * FloorFell) - h) > 0.30f
                        || Mathf.Abs(zs.GetGroundHeight(p + Vector3.forward * FloorFell) - h) > 0.30f)
                    {
                        continue;
                    }
                    // Standing-capsule clear area.
                    if (Physics.CheckCapsule(p + Vector3.up * 0.5f, p + Vector3.up * 2.0f, 0.45f, mask,
                                             QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Nothing standing above the ground at this spot.
                    if (Physics.Raycast(p + Vector3.up * 3.0f, Vector3.down, out RaycastHit level, 3.5f, mask,
                                        QueryTriggerInteraction.Ignore)
                        && level.point.y > h + 0.20f)
                    {
                        continue;
                    }
                    // 16 is 4 m squared, the minimum gap to spots already used.
                    if (used.Any(u => (u - p).sqrMagnitude < 16f))
                    {
                        continue;
                    }
                    spot = p;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The caravan's guards (two dvergers and three dverger mages), placed on free ground around the
        /// centre, at level 2, without drops and not persisted.
        /// </summary>
        private static void SpawnCaravanGuards(QuestDef q, Vector3 center)
        {
            var names = new[] { "Dverger", "Dverger", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport" };
            for (int k = 0; k < names.Length; k++)
            {
                var prefab = ResolveCreature(names[k]);
                if (!prefab)
                {
                    continue;
                }
                Vector3 at;
                if (!GroundSpot(center, 3.5f, 8.0f, 0.5f, out at, null))
                {
                    at = center + Vector3.up * 0.3f + new Vector3(k * 1.2f - 2.4f, 0f, 3f);
                }
                var g = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360.0f), 0f));
                g.name = "IT quest guard " + k;
                var ch = g.GetComponent<Character>();
                if (ch)
                {
                    ch.SetLevel(2);
                }
                // Nothing to drop.
                foreach (var drop in g.GetComponentsInChildren<CharacterDrop>(true))
                {
                    UnityEngine.Object.DestroyImmediate(drop);
                }
                var zn = g.GetComponent<ZNetView>();
                var z = zn ? zn.GetZDO() : null;
                if (z != null)
                {
                    z.Persistent = false;
                }
                QuestGuards.Mark(g);
                things["D:" + q.Id + "cvguard" + k] = g;
            }
        }

        /// <summary>
        /// Open, level ground for the caravan near its site, found once per quest and kept: rings out to
        /// 40 m, the larger footprint first, turned 0 or 90 degrees, with no roof above and every corner
        /// on level ground. None found: the site itself.
        /// </summary>
        internal static Vector3 CaravanSpot(string questId, Vector3 centre)
        {
            Vector3 known;
            if (caravanSpots.TryGetValue(questId, out known))
            {
                return known;
            }
            // With the scene or area not loaded the site is returned without caching, so a later
            // call can still search.
            if (ZNetScene.instance == null || ZoneSystem.instance == null || !ZNetScene.instance.IsAreaReady(centre))
            {
                return centre;
            }
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // The larger footprint is tried on every ring first; the smaller is only tried when no
            // spot at all within 40 m fits the larger.
            foreach (var half in new[] { new Vector3(3.4f, 1.1f, 3.4f), new Vector3(2.6f, 1.0f, 2.6f) })
            {
                // 40.01 rather than 40 keeps the last ring in despite float drift from adding 2
                // twenty times.
                for (float radius = 0f; radius <= 40.01f; radius += 2f)
                {
                    // The centre is tried once; each ring beyond has about 1.6 points per metre of
                    // radius and never fewer than 8. Example: at 10 m, 16 bearings; at 40 m, 64.
                    int count = radius < 0.5f ? 1 : Mathf.Max(8, Mathf.RoundToInt(radius * 1.6f));
                    for (int n = 0; n < count; n++)
                    {
                        float bearing = 2f * Mathf.PI * n / count;
                        var from = centre + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * radius
                                   + Vector3.up * TracePulse;
                        RaycastHit hit;
                        if (!Physics.Raycast(from, Vector3.down, out hit, 120f, mask))
                        {
                            continue;
                        }
                        var p = hit.point;
                        // Flat, on the terrain itself, and open to the sky.
                        if (hit.normal.y < 0.92f || Mathf.Abs(p.y - ZoneSystem.instance.GetGroundHeight(p)) > 0.5f
                            || Physics.Raycast(p + Vector3.up * 2f, Vector3.up, 12f, mask))
                        {
                            continue;
                        }
                        foreach (var yaw in new[] { 0f, 90f })
                        {
                            var turn = Quaternion.Euler(0f, yaw, 0f);
                            // The box is lifted by its own half height, so it sits above the
                            // ground and tests only what stands in the footprint.
                            if (Physics.CheckBox(p + Vector3.up * (half.y + WantedTar), half, turn, mask))
                            {
                                continue;
                            }
                            bool level = true;
                            foreach (var corner in new[]
                                     {
                                         new Vector3(half.x, 0f, half.z), new Vector3(-half.x, 0f, half.z),
                                         new Vector3(half.x, 0f, -half.z), new Vector3(-half.x, 0f, -half.z)
                                     })
                            {
                                RaycastHit down;
                                if (!Physics.Raycast(p + turn * corner + Vector3.up * 3f, Vector3.down, out down, 8f, mask)
                                    || Mathf.Abs(down.point.y - p.y) > ExposedTar)
                                {
                                    level = false;
                                    break;
                                }
                            }
                            if (level)
                            {
                                // Found spots and the fallback are both cached per quest, so the
                                // search runs once and later calls return the same place and turn.
                                caravanSpots[questId] = p;
                                caravanYaw[questId] = yaw;
                                Plugin.Instance.LoggerGarden($"Quest {questId}: the caravan stands on open ground "
                                                             + $"{radius:F0} m from the site, at {p:F1}.");
                                return p;
                            }
                        }
                    }
                }
            }
            Plugin.Instance.LoggerGarden($"Quest {questId}: no open ground for the caravan within 40 m of the site; it stays at the site.");
            caravanSpots[questId] = centre;
            caravanYaw[questId] = 0f;
            return centre;
        }

        /// <summary>
        /// The caravan's reveal step: the scene is built once the player comes near and the area is
        /// loaded, and the step advances when he is close enough to see it.
        /// </summary>
        private static void TickRevealCaravan(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            Vector3? site = SiteSpot(q, o.SiteKey);
            if (!site.HasValue)
            {
                return;
            }
            var p = player.transform.position;
            // Beyond 130 m nothing is built; the scene is only built once its area is loaded.
            if (QuestObjectives.Flat(site.Value, p) > 130f)
            {
                return;
            }
            if (ZNetScene.instance && !ZNetScene.instance.IsAreaReady(site.Value))
            {
                return;
            }
            GameObject sceneObj;
            // A missing or destroyed scene object is rebuilt on the next tick.
            if (!things.TryGetValue("D:" + q.Id + "cvscene", out sceneObj) || !sceneObj)
            {
                BuildCaravanScene(q, site.Value);
            }
            if (QuestObjectives.Flat(site.Value, p) <= o.Observe)
            {
                QuestProgress.Advance(q);
            }
        }
    }
}
