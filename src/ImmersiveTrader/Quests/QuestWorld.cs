/*
 * Sets up where a quest's targets lie in the world, starting from an origin point. Begin picks a
 * branch by quest id: some quests hand the placing to QuestFind building, extra or trail requests,
 * while others work out tower, open-water or camp spots here and store them as named quest vectors
 * such as t, c0, bt0 or fw0. Any id without its own case goes to QuestSites.Begin.
 * grimvald_q4_brinewyrm reads the vectors that grimvald_q3_shoal stored, so its branch depends on
 * that earlier run's data. NeedsBuilding answers only from the fixed id set below and is
 * independent of Begin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    internal static class QuestWorld
    {
        /// <summary>
        /// Ids matched exactly with the set's default comparer, so case matters; an id missing from
        /// the set makes NeedsBuilding return false.
        /// </summary>
        private static readonly HashSet<string> buildingQuests = new HashSet<string>
        {
            // the starting-trader chains
            "grimvald_q1_recipe",
            "midka_q1_supplies", "midka_q2_miki", "midka_q5_ectoplasm",
            "garvinia_04_name_on_stone",
            "mokra_02_juicy_rumor", "mokra_03_who_slept", "mokra_04_beautiful_smell",
            "mokra_05_gossip_of_the_dead", "garvinia_01_man_who_came_back", "garvinia_02_stolen_standard",
            "garvinia_05_proof_of_worth",
            "rudy_05_hunted", "troldad_03_clan_remains", "troldad_04_lost_toy",
            "hrothgar_02_paper_cuts_deeper", "hrothgar_04_firewood",
            "ylva_03_the_words_for_calm", "ragnar_04_the_smell_gets_out",
            "ragnar_05_book_at_the_bottom", "bjarki_01_old_cultivator", "tyrron_04_combat_test",
            "grelka_01_lost_runes", "grelka_02_sap_collectors", "grelka_04_grandfathers_outpost"
        };

        internal static bool NeedsBuilding(string questId) => buildingQuests.Contains(questId);

        internal static void Begin(QuestDef q, Vector3 origin)
        {
            // Only the horizontal position is used for searches; the height of origin is dropped,
            // so (10, 50, 20) becomes (10, 20).
            Vector2 centre = new Vector2(origin.x, origin.z);
            switch (q.Id)
            {
                case "rudy_01_hunters_stock":
                    QuestAreaNet.Report("nestsback", origin);
                    return;
                case "grimvald_q1_recipe":
                case "midka_q5_ectoplasm":
                case "midka_q1_supplies":
                case "midka_q2_miki":
                case "grelka_01_lost_runes":
                case "grelka_02_sap_collectors":
                    QuestFind.RequestBuilding(q, origin);
                    return;
                case "grelka_04_grandfathers_outpost":
                    QuestFind.RequestBuilding(q, origin);
                    return;
                case "grelka_03_marble_caravan":
                    QuestFind.RequestExtra(q, origin, "t1");
                    QuestFind.RequestExtra(q, origin, "t2");
                    QuestFind.RequestExtra(q, origin, "t3");
                    return;
                case "grelka_05_lighting_the_dark":
                    // three of the ruined towers become the signal fires
                    {
                        // Asks for up to three of these prefabs in the Mistlands, between 0 and
                        // 8000 from the centre; fewer may come back.
                        var towers = QuestFind.FindNearestN(
                            new[] { "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower3_ruined_new" },
                            Heightmap.Biome.Mistlands, centre, 3, 0f, 8000f);
                        // A shortfall only warns: whatever towers were found are still stored, so
                        // with two towers only fw0 and fw1 are set.
                        if (towers.Count < 3)
                            Warn("Fewer than three ruined towers were found near Grelka for the signal fires.");
                        for (int f = 0; f < towers.Count && f < 3; f++)
                            QuestProgress.SetVec(q, "fw" + f, towers[f]);
                        // c0 is set only when at least one tower exists, offset from the first
                        // tower by the first objective's radius.
                        if (towers.Count > 0)
                            QuestProgress.SetVec(q, "c0", QuestFind.Offset(towers[0], q.Objectives[0].Radius));
                        return;
                    }
                case "garvinia_04_name_on_stone":
                    QuestFind.RequestBuilding(q, origin);
                    // This quest asks for both the building and a separate extra keyed "boss".
                    QuestFind.RequestExtra(q, origin, "boss");
                    return;
                case "tyrron_04_combat_test":
                case "mokra_03_who_slept":
                case "mokra_02_juicy_rumor":
                case "hrothgar_04_firewood":
                case "mokra_04_beautiful_smell":
                case "garvinia_02_stolen_standard":
                case "bjarki_01_old_cultivator":
                case "mokra_05_gossip_of_the_dead":
                case "garvinia_01_man_who_came_back":
                case "ylva_03_the_words_for_calm":
                case "garvinia_05_proof_of_worth":
                case "troldad_03_clan_remains":
                case "rudy_05_hunted":
                case "hrothgar_02_paper_cuts_deeper":
                case "ragnar_04_the_smell_gets_out":
                case "ragnar_05_book_at_the_bottom":
                    QuestFind.RequestBuilding(q, origin);
                    return;
                case "troldad_04_lost_toy":
                    QuestFind.RequestBuilding(q, origin);
                    // The var is set before the trail request, so the v2 value is already stored
                    // when RequestTrail runs.
                    QuestProgress.SetVar(q, "v2", "1");
                    QuestFind.RequestTrail(q, origin);
                    return;
                case "midka_q3_rudy":
                    // Rudy's camp is NPC-owned: its position comes from
                    // It's data on our side, or we ask the server for it.
                    if (!RudyCamp(q))
                    {
                        Plugin.Instance.LoggerGarden($"Quest {q.Id}: Rudy Warg's camp is not known yet, the server is asked for it.");
                    }
                    return;
                case "grimvald_q2_barrels":
                {
                    // three barrels, a walkable chain out from the trader:
                    // each in open water, each one's centre the start of the
                    // next leg.
                    List<Vector2> bs = DeepBarrels(QuestFind.FromGiver("grimvald", centre));
                    // Unlike the kelp barrels, a partial chain is rejected before anything is
                    // stored, so no bt or bc vector is written.
                    if (bs.Count < 3)
                    {
                        QuestTrouble.NoPlace(q);
                        return;
                    }
                    // Each barrel gets its true spot bt and a shown spot bc, moved from it by the
                    // second objective's radius.
                    for (int b = 0; b < 3; b++)
                    {
                        QuestProgress.SetVec(q, $"bt{b}", bs[b]);
                        QuestProgress.SetVec(q, $"bc{b}", QuestFind.Offset(bs[b], q.Objectives[1].Radius));
                    }
                    // c0 reads back bc0, which was stored one step earlier, so the first leg's
                    // marker matches the first barrel's offset spot.
                    QuestProgress.SetVec(q, "c0", (Vector2)QuestProgress.Vec(q, "bc0"));
                    return;
                }
                case "bjarki_03_kelp_barrels":
                    // three kelp barrels, each one's centre the start of the next leg
                {
                    // The first leg searches a wide ring from the trader; later legs search a
                    // tight ring of 200 to 300 from the previous barrel.
                    const float ringStart = 300f, ringMax = 3000f;
                    bool allFound = true;
                    Vector2 legStart = centre;
                    // Water spots reported for the local player and this quest id; candidates
                    // within 600 of any of them are refused.
                    List<Vector3> held = WaterSpots.Occupied(Player.m_localPlayer, q.Id);
                    for (int b = 0; b < 3; b++)
                    {
                        Vector2? barrel = QuestFind.FindWater(
                            legStart,
                            b == 0 ? ringStart : 200f, b == 0 ? ringMax : 300f,
                            80f, 400f,
                            null,
                            p => !WaterSpots.Near(held, new Vector3(p.x, 0f, p.y), 600f));
                        // Stops at the first leg that finds no water; legs stored before it keep
                        // their bt and bc values, but c0 is not set.
                        if (!barrel.HasValue) { allFound = false; break; }
                        QuestProgress.SetVec(q, $"bt{b}", barrel.Value);
                        QuestProgress.SetVec(q, $"bc{b}", QuestFind.Offset(barrel.Value, q.Objectives[1].Radius));
                        legStart = barrel.Value;
                    }
                    if (allFound)
                    {
                        QuestProgress.SetVec(q, "c0", (Vector2)QuestProgress.Vec(q, "bc0"));
                        return;
                    }
                    Warn("No open water found for the barrels.");
                    return;
                }
                case "grimvald_q3_shoal":
                {
                    // the shoal: open water within a ring around the trader
                    Vector2? shoal = ShoalSpot(centre);
                    if (!shoal.HasValue)
                    {
                        QuestTrouble.NoPlace(q);
                        return;
                    }
                    QuestProgress.SetVec(q, "t", shoal.Value);
                    // Both c0 and c1 get the same offset point, so the first two objectives share
                    // one marker position.
                    Vector2 first = QuestFind.Offset(shoal.Value, q.Objectives[0].Radius);
                    QuestProgress.SetVec(q, "c0", first);
                    QuestProgress.SetVec(q, "c1", first);
                    return;
                }
                case "grimvald_q4_brinewyrm":
                {
                    // reuses the shoal spot of the previous quest
                    QuestDef b3 = QuestCatalog.Get("grimvald_q3_shoal");
                    // Both the shoal and its offset marker are taken from the earlier quest; if
                    // either is missing, a fresh spot is searched for.
                    Vector2? shoal = b3 != null ? QuestProgress.Vec(b3, "t") : null;
                    Vector2? first = b3 != null ? QuestProgress.Vec(b3, "c0") : null;
                    // The fallback works out its own marker with this quest's first objective
                    // radius, so it may differ from the point stored for grimvald_q3_shoal.
                    if (!shoal.HasValue || !first.HasValue)
                    {
                        Vector2? found = ShoalSpot(centre);
                        if (!found.HasValue) { QuestTrouble.NoPlace(q); return; }
                        shoal = found.Value;
                        first = QuestFind.Offset(found.Value, q.Objectives[0].Radius);
                    }
                    QuestProgress.SetVec(q, "t", shoal.Value);
                    QuestProgress.SetVec(q, "c0", first.Value);
                    return;
                }
                default:
                    QuestSites.Begin(q, origin);
                    return;
            }
        }

        /// <summary>
        /// Writes to the log and, when a local player exists, shows the same text in the centre of
        /// the screen.
        /// </summary>
        private static void Warn(string text)
        {
            Plugin.Instance.LoggerGarden("Quest: " + text);
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // three open-water spots near the trader, each one the start of the
        // next leg. Fewer than three when the search runs out of water.
        internal static List<Vector2> DeepBarrels(Vector2 origin)
        {
            Vector2 legStart = origin;
            // The one random source is passed to every leg, so the draws carry on from leg to leg.
            System.Random rng = QuestFind.LotOf("grimvald_q2_barrels");
            var dots = new List<Vector2>();
            for (int b = 0; b < 3; b++)
            {
                // The first leg tries a ring out to 1200 and only falls back to 3000 when that
                // finds nothing; each later leg starts from the barrel before it.
                Vector2? found = b == 0
                    ? QuestFind.FindWater(legStart, 300f, 1200f, 40f, 600f, rng)
                      ?? QuestFind.FindWater(legStart, 300f, 3000f, 40f, 600f, rng)
                    : QuestFind.FindWater(legStart, 200f, 300f, 40f, 600f, rng);
                // Returns what was found so far, such as a list of one spot when the second leg
                // fails, and callers check the count.
                if (!found.HasValue)
                    return dots;
                dots.Add(found.Value);
                legStart = found.Value;
            }
            return dots;
        }

        // a shoal in open water, a few hundred metres to a few kilometres
        // from the trader.
        internal static Vector2? ShoalSpot(Vector2 origin)
        {
            // The search starts from whatever QuestFind.FromGiver gives for the trader near
            // origin, within the 300 to 5000 ring.
            return QuestFind.FindWater(QuestFind.FromGiver("grimvald", origin),
                300f, 5000f, 150f, 500f, QuestFind.LotOf("grimvald_q3_shoal"));
        }

        // Rudy Warg's camp. It's world data resolves it locally; until
        // then the server is asked and the caller retries.
        internal static bool RudyCamp(QuestDef q)
        {
            // On failure nothing is stored and a request for camp data goes out, so every call
            // before the data arrives sends another request.
            if (!ItBridge.TryTraderPosition("rudy_warg", out Vector3 camp))
            {
                ItBridge.AskForCamps();
                return false;
            }
            // The target and both markers are placed exactly on the camp, with no offset.
            var pos = new Vector2(camp.x, camp.z);
            QuestProgress.SetVec(q, "t", pos);
            QuestProgress.SetVec(q, "c0", pos);
            QuestProgress.SetVec(q, "c1", pos);
            return true;
        }
    }
}
