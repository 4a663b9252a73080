/*
 * Picks and stores the world positions that quests use, and later works out the exact 3D point
 * where each quest thing stands. Begin chooses places when a quest starts and AfterTarget derives
 * them once a target is known, keyed by quest id, and both write 2D points into QuestProgress
 * under short keys such as "t", "site", "c0" and "tp"+i. InteriorSite, SiteSpot and HouseSpot read
 * those keys back each time they are asked. When a floor or spot is not found yet, they return
 * null and try again on later calls, tracked by static timers and the floorWait and floorless
 * dictionaries. Laid and StandAt then drop the chosen visual onto whatever surface is under the
 * point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests;

internal static partial class QuestSites
{
    private static void CryptEntrance(QuestDef q)
    {
        // The door comes from "d", or from "t" when "d" is unset; with neither set, nothing
        // changes.
        Vector2? door = QuestProgress.Vec(q, "d") ?? QuestProgress.Vec(q, "t");
        if (door.HasValue)
        {
            Vector2? site = QuestProgress.Vec(q, "site");
            // The site is rewritten only when it is missing or has drifted more than 0.5 from the
            // door, so repeated calls leave a matching site alone.
            if (!site.HasValue || Vector2.Distance(site.Value, door.Value) > 0.5f)
            {
                QuestProgress.SetVec(q, "site", door.Value);
            }
        }
    }

    internal static void Begin(QuestDef q, Vector3 origin)
    {
        // Positions are kept in 2D as (x, z); the height of origin is dropped.
        Vector2 home = new Vector2(origin.x, origin.z);
        switch (q.Id)
        {
        case "rudy_02_broken_trail":
        case "rudy_03_bait":
            LayRudySite(q);
            return;
        case "troldad_02_dog_knows":
            QuestFind.RequestTrail(q, origin);
            return;
        case "hrothgar_01_eyes_in_the_walls":
        {
            // Four stops are spread 90 degrees apart around home, starting at a random angle, so
            // for start 0 they lie east, north, west and south.
            float start = UnityEngine.Random.value * (float)Math.PI * 2f;
            Vector2 last = home;
            for (int i = 0; i < 4; i++)
            {
                float angle = start + (float)i * ((float)Math.PI * 2f / 4f);
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 spot = home + direction * 70f;
                bool found = false;
                // The last stop asks for 62 of clearance instead of the objective radius, and it
                // becomes the quest's site, target and "c2".
                float clearance = ((i == 3) ? 62f : q.Objectives[0].Radius);
                // The search loosens pass by pass. Pass 0 wants mountain with clearance, passes 1
                // and 2 want mountain with no clearance, and pass 3 takes any biome. Each pass
                // probes 70, 80, … 130 along the ray, so a pass makes 7 probes. If all 28 probes
                // fail, the stop stays at 70 from home, whatever the ground there.
                for (int pass = 0; pass <= 3 && !found; pass++)
                {
                    for (float distance = 70f; distance <= 130f && !found; distance += 10f)
                    {
                        Vector2 probe = home + direction * distance;
                        if (IsLand(probe, (pass == 3) ? Heightmap.Biome.None : Heightmap.Biome.Mountain, (pass == 0) ? clearance : 0f, pass))
                        {
                            spot = probe;
                            found = true;
                        }
                    }
                }
                QuestProgress.SetVec(q, "tp" + i, spot);
                last = spot;
            }
            QuestProgress.SetVec(q, "site", last);
            QuestProgress.SetVec(q, "t", last);
            QuestProgress.SetVec(q, "c2", last);
            return;
        }
        case "hrothgar_03_the_egg_goes_home":
        case "ylva_01_fire_that_should_not_burn":
        {
            Heightmap.Biome biome = Heightmap.Biome.Mountain;
            // Quests whose id begins with "ylva" need flatter, wider ground: FlatEnough gets 9 and
            // 2 for them, and 5 and 3 for the other quest.
            bool wide = q.Id.StartsWith("ylva", StringComparison.Ordinal);
            Vector2? spot = null;
            // Up to 80 mountain spots 250–650 from home are drawn, and the first one that passes
            // the flatness check is kept.
            for (int tries = 0; tries < 80 && !spot.HasValue; tries++)
            {
                Vector2? land = FindLand(home, 250f, 650f, biome, dry: false, null, null, QuestFind.Reach(q.Objectives[0].Radius));
                if (land.HasValue && FlatEnough(land.Value, wide ? 9f : 5f, wide ? 2f : 3f))
                {
                    spot = land;
                }
            }
            if (!spot.HasValue)
            {
                // When no flat spot turns up, one more draw takes any mountain land, and the quest
                // goes on with uneven ground instead of failing.
                spot = FindLand(home, 250f, 650f, biome, dry: false, null, null, QuestFind.Reach(q.Objectives[0].Radius));
                if (spot.HasValue)
                {
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no flat ground found, using an uneven spot.");
                }
            }
            if (!spot.HasValue)
            {
                Warn("No place in the mountains found.");
                return;
            }
            QuestProgress.SetVec(q, "t", spot.Value);
            QuestProgress.SetVec(q, "site", spot.Value);
            // "c0" is placed by QuestFind.Offset away from the spot, using the first objective's
            // radius and no seeded random.
            QuestProgress.SetVec(q, "c0", QuestFind.Offset(spot.Value, q.Objectives[0].Radius, null));
            return;
        }
        case "ylva_05_what_the_mountain_answered":
        {
            WorldGenerator world = WorldGenerator.instance;
            Vector2? summit = null;
            float bestHeight = float.MinValue;
            // Starting bestRank at 2 means a probe counts only if its GroundRank is 2 or lower. A
            // lower rank always wins, and within the same rank the higher ground wins. For
            // example, rank 1 at height 300 beats rank 2 at height 500.
            int bestRank = 2;
            float reach = QuestFind.Reach(q.Objectives[0].Radius);
            if (world != null)
            {
                // 1500 random probes fall 200–800 from home, and probes more than 9500 from the
                // world origin are skipped. When WorldGenerator.instance is null, no probe runs
                // and the quest warns that no summit was found.
                for (int tries = 0; tries < 1500; tries++)
                {
                    float angle = UnityEngine.Random.value * (float)Math.PI * 2f;
                    Vector2 probe = home + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(200f, 800f);
                    if (probe.magnitude > 9500f)
                    {
                        continue;
                    }
                    int rank = QuestFind.GroundRank(probe, Heightmap.Biome.Mountain, reach);
                    if (rank <= bestRank)
                    {
                        float height = world.GetHeight(probe.x, probe.y);
                        if (rank < bestRank || height > bestHeight)
                        {
                            bestRank = rank;
                            bestHeight = height;
                            summit = probe;
                        }
                    }
                }
            }
            if (!summit.HasValue)
            {
                Warn("No summit found.");
                return;
            }
            QuestProgress.SetVec(q, "t", summit.Value);
            QuestProgress.SetVec(q, "site", summit.Value);
            QuestProgress.SetVec(q, "c0", QuestFind.Offset(summit.Value, q.Objectives[0].Radius, null));
            return;
        }
        case "tyrron_03_banners_on_the_rocks":
        {
            Heightmap.Biome biome = Heightmap.Biome.Mistlands;
            List<Vector2> picked = new List<Vector2>();
            int count = 0;
            while (count < 3)
            {
                Vector2? chosen = null;
                // Each banner gets up to 80 draws for Mistlands land 150–500 from home that lies
                // farther than 80 from a camp and at least 150 from the banners already picked. A
                // failed draw means FindLand found nothing, which ends the tries early.
                for (int tries = 0; tries < 80 && !chosen.HasValue; tries++)
                {
                    Vector2? candidate = FindLand(home, 150f, 500f, biome, dry: false, null, null, 70f);
                    if (!candidate.HasValue)
                    {
                        break;
                    }
                    bool nearCamp = NearCamp(candidate.Value, 80f);
                    bool crowded = picked.Any((Vector2 p) => Vector2.Distance(p, candidate.Value) < 150f);
                    if (!nearCamp && !crowded)
                    {
                        chosen = candidate;
                    }
                }
                if (!chosen.HasValue)
                {
                    // If none of the draws is free of camps and banners, one more draw takes any
                    // Mistlands land, even near a camp or another banner. Only when that also
                    // fails does the quest warn and stop, and then no banner key is written.
                    chosen = FindLand(home, 150f, 500f, biome, dry: false, null, null, 70f);
                }
                if (!chosen.HasValue)
                {
                    Warn("No place in the Mistlands found for the banners.");
                    return;
                }
                picked.Add(chosen.Value);
                count++;
            }
            List<Vector2> ordered = new List<Vector2>();
            Vector2 from = home;
            // The banners are ordered greedily by nearest neighbour: first the one nearest home,
            // then the one nearest that, and so on. With banners at 400, 200 and 250 from home,
            // where the 250 one is 60 from the 200 one, the order is 200, then 250, then 400.
            while (picked.Count > 0)
            {
                Vector2 nearest = picked.OrderBy((Vector2 p) => Vector2.Distance(p, from)).First();
                picked.Remove(nearest);
                ordered.Add(nearest);
                from = nearest;
            }
            for (int i = 0; i < ordered.Count; i++)
            {
                float angle = UnityEngine.Random.value * (float)Math.PI * 2f;
                QuestProgress.SetVec(q, "bt" + i, ordered[i]);
                // Each "bc"+i lies 5–20 in a random direction from its banner "bt"+i. "c0" copies
                // "bc0", which the loop above has just set.
                QuestProgress.SetVec(q, "bc" + i, ordered[i] + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(5f, 20f));
            }
            QuestProgress.SetVec(q, "c0", QuestProgress.Vec(q, "bc0").Value);
            return;
        }
        case "ragnar_03_fine_wood":
        {
            // Site and target are set only when the trader's position can be found; otherwise the
            // quest starts with neither key written.
            if (ItBridge.TryTraderPosition(q.TraderId, out var traderPos))
            {
                Vector2 traderSpot = new Vector2(traderPos.x, traderPos.z);
                QuestProgress.SetVec(q, "site", traderSpot);
                QuestProgress.SetVec(q, "t", traderSpot);
            }
            return;
        }
        case "troldad_05_former_home":
            QuestFind.RequestTrail(q, origin);
            return;
        }
    }

    private static Vector2 LandNear(Vector2 centre, float r)
    {
        // First, 40 random directions are tried at exactly distance r, accepting a point that
        // IsLand allows for any biome with no clearance and whose path from the centre is dry.
        for (int i = 0; i < 40; i++)
        {
            float angle = UnityEngine.Random.value * (float)Math.PI * 2f;
            Vector2 spot = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
            if (IsLand(spot, Heightmap.Biome.None, 0f, 1) && PathDry(centre, spot))
            {
                return spot;
            }
        }
        WorldGenerator world = WorldGenerator.instance;
        if (world != null)
        {
            // Next comes a fixed scan of rings at 4, 8, … 60 with 16 directions each (240 probes).
            // It takes the first point whose terrain height is at least Sea + 0.6, so it stays
            // inside 60 even when r is larger.
            for (float distance = 4f; distance <= 60f; distance += 4f)
            {
                for (int j = 0; j < 16; j++)
                {
                    float angle = (float)j / 16f * ((float)Math.PI * 2f);
                    Vector2 probe = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                    if (world.GetHeight(probe.x, probe.y) >= Sea + 0.6f)
                    {
                        return probe;
                    }
                }
            }
        }
        // As a last resort it returns the point r east of the centre without checking it, so the
        // method always returns a value.
        return centre + new Vector2(r, 0f);
    }

    internal static void AfterTarget(QuestDef q, Vector2 target)
    {
        switch (q.Id)
        {
        case "rudy_05_hunted":
        {
            // The same Random from LotOf, built from the quest id plus "/trail", is used both to
            // lay the trail and to offset "c0" from its first stop.
            System.Random lot = QuestFind.LotOf(q.Id + "/trail");
            BuildTrailTo(q, target, 4, 50f, lot, Heightmap.Biome.BlackForest, q.Objectives[1].Radius);
            // "c0" is set only if BuildTrailTo wrote a first stop "tp0"; otherwise any earlier
            // "c0" stays as it was.
            Vector2? firstStop = QuestProgress.Vec(q, "tp0");
            if (firstStop.HasValue)
            {
                QuestProgress.SetVec(q, "c0", QuestFind.Offset(firstStop.Value, q.Objectives[0].Radius, lot));
            }
            break;
        }
        case "troldad_03_clan_remains":
            QuestProgress.SetVec(q, "site", target);
            // The two extra sites sit at fixed offsets of (11, 6) and (-11, 7) from the target,
            // with no ground check.
            QuestProgress.SetVec(q, "site2", target + new Vector2(11f, 6f));
            QuestProgress.SetVec(q, "site3", target + new Vector2(-11f, 7f));
            break;
        case "troldad_04_lost_toy":
        case "grelka_02_sap_collectors":
        case "grelka_04_grandfathers_outpost":
            QuestProgress.SetVec(q, "site", target);
            break;
        case "hrothgar_04_firewood":
        {
            BuildTrailTo(q, target, 2, 90f, null, Heightmap.Biome.Mountain, q.Objectives[0].Radius);
            QuestProgress.SetVec(q, "wood", LandNear(target, 8f));
            Vector2? firstStop = QuestProgress.Vec(q, "tp0");
            if (firstStop.HasValue)
            {
                // Unlike the rudy_05_hunted case, "c0" here is the first stop itself, with no
                // offset.
                QuestProgress.SetVec(q, "c0", firstStop.Value);
            }
            break;
        }
        case "ylva_03_the_words_for_calm":
            QuestProgress.SetVec(q, "site", LandNear(target, 7f));
            break;
        case "ragnar_04_the_smell_gets_out":
            QuestProgress.SetVec(q, "site", target);
            break;
        case "bjarki_01_old_cultivator":
            QuestProgress.SetVec(q, "site", LandNear(target, 10f));
            break;
        case "ragnar_05_book_at_the_bottom":
            QuestProgress.SetVec(q, "site", target);
            break;
        case "mokra_02_juicy_rumor":
            QuestProgress.SetVec(q, "site", LandNear(target, 14f));
            break;
        case "mokra_04_beautiful_smell":
            QuestProgress.SetVec(q, "site", LandNear(target, 28f));
            break;
        case "mokra_05_gossip_of_the_dead":
            QuestProgress.SetVec(q, "site", LandNear(target, 8f));
            break;
        }
    }

    private static void Warn(string text)
    {
        // The text is always logged. The centre-screen message appears only when there is a local
        // player.
        Plugin.Instance.LoggerGarden("Quest: " + text);
        if ((bool)Player.m_localPlayer)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }

    internal static bool BirdsDone(QuestDef q, int i)
    {
        // The counter is keyed by the objective's biome, not its index, so two bird objectives
        // with the same biome share one kill count.
        return Int(q, "birds." + q.Objectives[i].Biome) >= q.Objectives[i].Count;
    }

    internal static string Suffix(QuestDef q, int i)
    {
        ObjectiveDef objective = q.Objectives[i];
        switch (objective.Kind)
        {
        case ObjectiveKind.Trail:
            // Each counting kind shows progress capped at its target. With Count 5 and 7 recorded,
            // the suffix is " 5/5".
            return " " + Mathf.Min(Int(q, "ti" + i), objective.Count) + "/" + objective.Count;
        case ObjectiveKind.Inspect:
            // An Inspect objective with a Count of 1 or less gets no suffix.
            if (objective.Count > 1)
            {
                return " " + Mathf.Min(Int(q, "nfound" + i), objective.Count) + "/" + objective.Count;
            }
            break;
        case ObjectiveKind.KillCount:
            return " " + Mathf.Min(Int(q, "kills" + i), objective.Count) + "/" + objective.Count;
        case ObjectiveKind.Stoke:
            return " " + Mathf.Min(Int(q, "fdone" + i), objective.Count) + "/" + objective.Count;
        case ObjectiveKind.DestroyNests:
            // The nest counter has no objective index, so every DestroyNests objective in the
            // quest reads the same count.
            return " " + Mathf.Min(Int(q, "nests"), objective.Count) + "/" + objective.Count;
        case ObjectiveKind.BirdKill:
            return " " + Mathf.Min(Int(q, "birds." + objective.Biome), objective.Count) + "/" + objective.Count;
        case ObjectiveKind.KillGroup:
        {
            // A kill group with no name of its own uses "kg"+i. Its total comes from "<group>.n",
            // and until that total is above zero no suffix is shown.
            string group = (string.IsNullOrEmpty(objective.Group) ? ("kg" + i) : objective.Group);
            int total = Int(q, group + ".n");
            if (total <= 0)
            {
                return "";
            }
            return " " + Mathf.Min(Int(q, group + ".dead"), total) + "/" + total;
        }
        case ObjectiveKind.HideNear:
            return "";
        }
        return "";
    }

    private static float Gate(QuestDef q)
    {
        // Quests whose id starts with "mokra" get 130; all others get 45.
        if (!q.Id.StartsWith("mokra", StringComparison.Ordinal))
        {
            return 45f;
        }
        return 130f;
    }

    private static float Reach(QuestDef q)
    {
        if (q.Id.StartsWith("mokra", StringComparison.Ordinal))
        {
            return 150f;
        }
        return 80f;
    }

    internal static Vector3? InteriorSite(Player player, QuestDef q, bool create)
    {
        // "isite" holds the prop position as "x;y;z" in invariant culture, written with the
        // round-trip "R" format so it reads back exactly.
        string saved = QuestProgress.Var(q, "isite");
        Vector2? target = QuestProgress.Vec(q, "t");
        if (saved != null)
        {
            string[] parts = saved.Split(';');
            if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                // A saved prop is kept only if it lies in the same zone as the quest target, or if
                // there is no target. Otherwise both "isite" and "native" are cleared, and a new
                // spot is chosen below.
                if (!target.HasValue || QuestObjectives.SameZone(new Vector3(x, 0f, z), new Vector3(target.Value.x, 0f, target.Value.y)))
                {
                    bool inside = player.InInterior();
                    if (!inside)
                    {
                        // Leaving the interior resets checkedEntry, so the floor check runs again
                        // on the next visit.
                        checkedEntry = false;
                    }
                    // The saved position is returned without a check while outside, after the
                    // check has already run this visit, before the dungeon has settled, or when
                    // "native" is set.
                    if (!inside || checkedEntry || !QuestDungeon.Settled(player) || QuestProgress.Var(q, "native") != null)
                    {
                        return new Vector3(x, y, z);
                    }
                    checkedEntry = true;
                    // On the first settled call inside, the spot is tested once. If SpotIsReal
                    // fails, control falls through, the saved keys are cleared, and the prop is
                    // placed again.
                    if (QuestDungeon.SpotIsReal(new Vector3(x, y, z)))
                    {
                        return new Vector3(x, y, z);
                    }
                    Plugin.Instance.LoggerGarden($"Quest {q.Id}: the saved dungeon prop does not stand on a real floor, placing it again.");
                }
                QuestProgress.SetVar(q, "isite", null);
                QuestProgress.SetVar(q, "native", null);
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: the saved dungeon prop was not in the quest dungeon, placing it again.");
            }
        }
        // A new spot is chosen only when create is true and the player is inside an interior, in
        // the target dungeon within Gate(q), and the dungeon has settled. If "isite" exists but
        // does not parse, it is not cleared and is simply overwritten by the new spot.
        if (!create || !player.InInterior() || !QuestObjectives.InTargetDungeon(player, q, Gate(q)) || !QuestDungeon.Settled(player))
        {
            return null;
        }
        // Attempts are throttled to one every 1.5 s, and the timer moves forward before the
        // attempt, so a failed search also waits.
        if (Time.time < nextSiteTry)
        {
            return null;
        }
        nextSiteTry = Time.time + 1.5f;
        bool letter = q.Id == "garvinia_01_man_who_came_back" || q.Id == "garvinia_04_name_on_stone";
        Vector3 pos;
        // mokra quests and the two garvinia letter quests take a spot from LetterSpot; every other
        // quest takes the farthest free spot.
        if (q.Id.StartsWith("mokra", StringComparison.Ordinal) || letter)
        {
            if (!QuestDungeon.LetterSpot(player, out pos, q))
            {
                return null;
            }
        }
        else if (!QuestDungeon.FarthestFree(player, out pos))
        {
            return null;
        }
        QuestProgress.SetVar(q, "isite", pos.x.ToString("R", CultureInfo.InvariantCulture) + ";" + pos.y.ToString("R", CultureInfo.InvariantCulture) + ";" + pos.z.ToString("R", CultureInfo.InvariantCulture));
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: dungeon prop placed at {pos.ToString("F0")}.");
        return pos;
    }

    private static Vector3? SiteSpot(QuestDef q, string key)
    {
        Vector2? saved = QuestProgress.Vec(q, key);
        if (!saved.HasValue)
        {
            return null;
        }
        // Two quests use a crate-style house spot. For garvinia_02_stolen_standard, asking for "t"
        // resolves through the "site" key, falling back to the "t" point when "site" is unset.
        if (q.Id == "troldad_04_lost_toy" && key == "site")
        {
            return HouseSpot(q, key, saved.Value);
        }
        if (q.Id == "garvinia_02_stolen_standard" && key == "t")
        {
            return HouseSpot(q, "site", QuestProgress.Vec(q, "site") ?? saved.Value);
        }
        if (!onFloor.Contains(q.Id))
        {
            // A quest not listed in onFloor just gets the ground point made dry. For the caravan
            // key of grelka_03_marble_caravan, that point is passed through CaravanSpot as well.
            Vector3 ground = Dry(Ground(saved.Value));
            if (key == "cv" && q.Id == "grelka_03_marble_caravan")
            {
                ground = CaravanSpot(q.Id, ground);
            }
            return ground;
        }
        // A floor that was found earlier is kept as key + "f" (a flag) and key + "y" (the height).
        // If that floor has been gone long enough, LayAgain clears it and this call returns null,
        // so the next call searches again.
        if (QuestProgress.Var(q, key + "f") != null && float.TryParse(QuestProgress.Var(q, key + "y"), NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
        {
            Vector3 spot = new Vector3(saved.Value.x, height, saved.Value.y);
            if (!FloorGone(q, spot))
            {
                return spot;
            }
            LayAgain(q, key, spot);
            return null;
        }
        // A ground fallback chosen earlier in this session wins over a new search.
        if (floorless.TryGetValue(q.Id, out var fallback))
        {
            return fallback;
        }
        Vector2? middle = QuestProgress.Vec(q, "t");
        Player player = Player.m_localPlayer;
        if (!middle.HasValue || !player)
        {
            return null;
        }
        Vector3 centre = Ground(middle.Value);
        // The floor search only runs when the player is within 60 of the quest's middle point and
        // that area is ready in ZNetScene, because the built pieces must be loaded to be found.
        if (QuestObjectives.Flat(centre, player.transform.position) > 60f)
        {
            return null;
        }
        if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(centre))
        {
            return null;
        }
        if (FloorSpot(centre, 10f, out var floor))
        {
            QuestProgress.SetVec(q, key, new Vector2(floor.x, floor.z));
            QuestProgress.SetVar(q, key + "y", floor.y.ToString("R", CultureInfo.InvariantCulture));
            QuestProgress.SetVar(q, key + "f", "1");
            floorWait.Remove(q.Id);
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: the thing stands on a floor of the building at {floor.ToString("F1")}, {QuestObjectives.Flat(floor, centre):F1} m from the middle of the place, {floor.y - centre.y:F1} m above the ground.");
            return floor;
        }
        // The first failed search starts a timer for this quest. Later failures return null until
        // 10 s have passed, and then the dried ground point is cached in floorless and used for
        // the rest of the session.
        if (!floorWait.TryGetValue(q.Id, out float since))
        {
            floorWait[q.Id] = Time.time;
            return null;
        }
        if (Time.time - since < 10f)
        {
            return null;
        }
        fallback = Dry(centre);
        floorless[q.Id] = fallback;
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: no floor found in the building after 10 s ({Physics.OverlapSphere(centre + Vector3.up * 3f, 10f, LayerMask.GetMask("piece")).Length} built colliders within 10 m), the thing stands on the ground at {fallback.ToString("F1")}, {QuestObjectives.Flat(fallback, centre):F0} m from the middle of the place.");
        return fallback;
    }

    internal static Vector3 StandAt(string what, Vector3 pos, out bool stands)
    {
        // When nothing lies under the point, the asked position is returned unchanged and stands
        // is false.
        if (!QuestObjectives.SurfaceUnder(pos, out var at, out var from))
        {
            stands = false;
            Plugin.Instance.LoggerGarden($"Quest thing {what}: nothing to stand on at {pos.ToString("F1")}, it is put at that point.");
            return pos;
        }
        stands = true;
        // Height gaps of 0.05 or less are not logged.
        if (Mathf.Abs(at.y - pos.y) > 0.05f)
        {
            Plugin.Instance.LoggerGarden($"Quest thing {what}: stands on {from} at {at.ToString("F1")}, {at.y - pos.y:F1} m from the asked height.");
        }
        return at;
    }

    internal static GameObject Laid(QuestDef q, string look, Vector3 pos)
    {
        string what = ((q != null) ? (q.Id + " ") : "") + look;
        Vector3 standPos = StandAt(what, pos, out var stands);
        GameObject gameObject = QuestVisuals.Build(look, standPos);
        // A built object with no children is still returned; the empty result is only logged.
        if (gameObject.transform.childCount == 0)
        {
            Plugin.Instance.LoggerGarden("Quest thing " + what + ": the look drew nothing at " + standPos.ToString("F1") + ".");
        }
        // QuestLaid is added only to things that found a surface under them.
        if (stands)
        {
            gameObject.AddComponent<QuestLaid>();
        }
        return gameObject;
    }

    internal static bool Supported(Vector3 at)
    {
        Player player = Player.m_localPlayer;
        // The ray starts 0.3 above the point and runs 1 down, so it finds surfaces from 0.3 above
        // to 0.7 below the point. When the player is missing or farther than 60, or the area is
        // not ready, it returns true because support cannot be judged.
        if ((bool)player && QuestObjectives.Flat(at, player.transform.position) <= 60f && QuestObjectives.CrateAreaReady(at))
        {
            return Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, 1f, LayerMask.GetMask("piece", "static_solid", "Default", "Default_small", "terrain"), QueryTriggerInteraction.Ignore);
        }
        return true;
    }

    private static bool FloorGone(QuestDef q, Vector3 spot)
    {
        Player player = Player.m_localPlayer;
        // This ray has the same reach as in Supported but hits only the piece, static_solid and
        // terrain layers. Any case that cannot be judged, or a hit, resets the timer and counts as
        // not gone.
        if (!(bool)player || QuestObjectives.Flat(spot, player.transform.position) > 60f || !QuestObjectives.CrateAreaReady(spot) || Physics.Raycast(spot + Vector3.up * 0.3f, Vector3.down, 1f, LayerMask.GetMask("piece", "static_solid", "terrain"), QueryTriggerInteraction.Ignore))
        {
            floorGoneSince = -1f;
            return false;
        }
        // floorGoneSince is one static shared by all quests. It restarts if the previous look was
        // more than 1 s ago, so the 10 s must come from steady, frequent calls with the floor
        // missing. For example, looks at 0, 0.5 … 10 s report gone at 10 s, but a 2 s gap starts
        // the count over.
        if (floorGoneSince < 0f || Time.time - floorLooked > 1f)
        {
            floorGoneSince = Time.time;
        }
        floorLooked = Time.time;
        return Time.time - floorGoneSince >= 10f;
    }

    private static void LayAgain(QuestDef q, string key, Vector3 old)
    {
        // Clearing the flag and height makes SiteSpot search for a floor again around "t". The 2D
        // key itself is kept, and is overwritten once a new floor is found.
        QuestProgress.SetVar(q, key + "f", null);
        QuestProgress.SetVar(q, key + "y", null);
        floorGoneSince = -1f;
        floorWait.Remove(q.Id);
        // Built things whose names start with "D:"+id+"ns" or "I:"+id+"#" are destroyed and
        // dropped from both caches, so they are built again at the new spot.
        string[] stale = things.Keys.Where((string n) => n.StartsWith("D:" + q.Id + "ns", StringComparison.Ordinal) || n.StartsWith("I:" + q.Id + "#", StringComparison.Ordinal)).ToArray();
        foreach (string name in stale)
        {
            if ((bool)things[name])
            {
                UnityEngine.Object.Destroy(things[name]);
            }
            things.Remove(name);
            decorBuilt.Remove(name);
        }
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: the floor under the thing at {old.ToString("F1")} is gone, laid again.");
    }

    private static Vector3? HouseSpot(QuestDef q, string key, Vector2 v)
    {
        // This works like the floor path in SiteSpot, but uses QuestObjectives.CrateSpot (not on
        // top), does not check whether a saved spot has lost its floor, and waits 30 s before
        // falling back.
        if (QuestProgress.Var(q, key + "f") != null && float.TryParse(QuestProgress.Var(q, key + "y"), NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
        {
            return new Vector3(v.x, height, v.y);
        }
        if (floorless.TryGetValue(q.Id, out var fallback))
        {
            return fallback;
        }
        // The search centre is the quest target "t", or the given point when there is none. A
        // local player is needed for the distance check.
        Vector2 middle = QuestProgress.Vec(q, "t") ?? v;
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer)
        {
            return null;
        }
        Vector3 centre = Ground(middle);
        if (QuestObjectives.Flat(centre, localPlayer.transform.position) > 60f)
        {
            return null;
        }
        if (QuestObjectives.CrateAreaReady(centre) && QuestObjectives.CrateSpot(centre, out var at, out var from, onTop: false))
        {
            QuestProgress.SetVec(q, key, new Vector2(at.x, at.z));
            QuestProgress.SetVar(q, key + "y", at.y.ToString("R", CultureInfo.InvariantCulture));
            QuestProgress.SetVar(q, key + "f", "1");
            floorWait.Remove(q.Id);
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: the thing lies {from}, {QuestObjectives.Flat(at, centre):F1} m from the middle of the place.");
            return at;
        }
        // The first miss starts the wait. After 30 s of misses, the dried ground at the centre is
        // cached in floorless and used until the session ends.
        if (!floorWait.TryGetValue(q.Id, out float since))
        {
            floorWait[q.Id] = Time.time;
            return null;
        }
        if (Time.time - since < 30f)
        {
            return null;
        }
        fallback = Dry(centre);
        floorless[q.Id] = fallback;
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: no spot for the thing found in half a minute, it lies on the ground at {fallback.ToString("F1")} for this session.");
        return fallback;
    }
}
