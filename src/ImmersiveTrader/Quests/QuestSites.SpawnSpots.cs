/*
 * Places quest things in the world: creatures spawned on rings around a camp, and letters laid in
 * dungeon rooms. SpawnGroup calls SpawnOne once per creature wanted and records in quest variables
 * how many spawned. SpawnOne picks one of three placement routes by quest id, each falling back
 * through navmesh-checked spots (AttackSpot, WalkInSpot), spots with a clear line to the camp
 * (ApproachSpot), raycast ground spots (GroundSpot) and a computed far-side point (AwaySide).
 * Attack spots come from a per-agent-type pool filled from shuffled AttackCandidates and are
 * marked in attackUsed until ResetAttackPool clears both. NoteSpots chooses and stores letter
 * positions once the dungeon has settled, EnsureMulti lays the letters near the player, and
 * NotePicked counts finds and advances the quest when all are found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Where things happen: creatures spawn on walkable ground around a camp and notes lie in dungeon rooms.
    /// What a quest decides is what and how many; these decide where.
    /// </summary>
    internal static partial class QuestSites
    {
        /// <summary>
        /// Spawns Count creatures for each SpawnDef in order. Keys use a running index of
        /// successful spawns, so a failure leaves no gap: two defs of Count 2 with one failed spawn
        /// give keys g.0, g.1, g.2 and g.n = 3.
        /// </summary>
        private static void SpawnGroup(QuestDef q, string g, Vector3 center, List<SpawnDef> spawns, float minR, float maxR)
        {
            // Counts only spawns that succeeded, and is also the index for the next key.
            int n = 0;
            foreach (SpawnDef s in spawns)
            {
                for (int i = 0; i < s.Count; i++)
                {
                    if (SpawnOne(q, g + "." + n, center, s, minR, maxR))
                    {
                        n++;
                    }
                }
            }
            // Written once all spawns are done; the group's dead counter starts again at zero.
            QuestProgress.SetVar(q, g + ".n", n.ToString());
            QuestProgress.SetVar(q, g + ".dead", "0");
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": group " + g + " spawned (" + n + " creatures) around " + center.ToString("F0") + ".");
        }

        /// <summary>
        /// Returns false only when the prefab cannot be resolved. Every other path ends with a
        /// position, so the creature is always instantiated and remembered under the key.
        /// </summary>
        private static bool SpawnOne(QuestDef q, string key, Vector3 center, SpawnDef s, float minR, float maxR)
        {
            GameObject prefab = ResolveCreature(s.Prefab);
            if (!prefab)
            {
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": creature prefab '" + s.Prefab + "' not found.");
                return false;
            }
            // Attack mode applies only to that quest's wave keys (those starting with "cvwave").
            bool attack = q.Id == "grelka_03_marble_caravan" && key.StartsWith("cvwave");
            Player player = Player.m_localPlayer;
            // The goal is the local player's position, or the camp itself when there is no player;
            // without a player, Far accepts any spot.
            Vector3 goal = player ? player.transform.position : center;
            bool Far(Vector3 there)
            {
                return !player || QuestObjectives.Flat(there, goal) >= 10f;
            }
            Vector3 spawnAt;
            if (attack)
            {
                // Stand on the approach and on level ground, a spot kept for later spawns, with a fallback if
                // the navmesh knows no walkable spot there at all.
                if (!AttackSpot(q, center, prefab, minR, maxR, out spawnAt))
                {
                    // Fallback order: a spot with a clear line to the camp, then any ground spot,
                    // then a point minR forward of the camp and 0.5 up.
                    bool approached = ApproachSpot(center, minR, maxR, out spawnAt);
                    if (!approached && !GroundSpot(center, minR, maxR, FloorFell, out spawnAt, prefab))
                    {
                        spawnAt = center + Vector3.up * 0.5f + Vector3.forward * minR;
                    }
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no walkable spot (by the game's pathfinding) for " + key + " (" + s.Prefab + "); " + (approached ? "a spot with a clear line" : "any ground") + " " + Vector3.Distance(spawnAt, center).ToString("F0") + " m out is used.");
                }
                // Too close to the player: come up on the camp from the other side.
                if (!Far(spawnAt))
                {
                    // Even a pooled or fallback spot is moved when it lies within 10 of the
                    // player, so attackers do not appear next to them.
                    spawnAt = AwaySide(center, goal, maxR, player);
                }
            }
            else if (q.Id == "troldad_03_clan_remains")
            {
                // Here the walkers must be able to reach the player rather than the camp, and must
                // start at least 10 from them.
                if (!WalkInSpot(goal, center, prefab, minR, maxR, out spawnAt, 10f))
                {
                    bool walked = false;
                    // Up to eight ApproachSpot calls, each making up to 90 tries of its own, kept
                    // only if far enough from the player; then the same with GroundSpot.
                    for (int i = 0; !walked && i < 8; i++)
                    {
                        if (ApproachSpot(center, minR, maxR, out spawnAt) && Far(spawnAt))
                        {
                            walked = true;
                        }
                    }
                    for (int i = 0; !walked && i < 8; i++)
                    {
                        if (GroundSpot(center, minR, maxR, FloorFell, out spawnAt, prefab) && Far(spawnAt))
                        {
                            walked = true;
                        }
                    }
                    if (!walked)
                    {
                        // Last resort: straight away from the player at radius maxR, set on the
                        // ground. With the camp at (0,0,0), the player at (0,0,-20) and maxR 30,
                        // this gives (0, ground+0.3, 30).
                        Vector3 out_ = center - goal;
                        out_.y = 0f;
                        out_ = out_.sqrMagnitude > 0.01f ? out_.normalized : Vector3.forward;
                        spawnAt = center + out_ * maxR;
                        spawnAt.y = ZoneSystem.instance.GetGroundHeight(spawnAt) + 0.3f;
                    }
                }
            }
            else
            {
                // Default route: up to eight ground spots that are far enough from the player,
                // then the camp's far side.
                bool placed = false;
                spawnAt = default(Vector3);
                for (int i = 0; !placed && i < 8; i++)
                {
                    placed = GroundSpot(center, minR, maxR, FloorFell, out spawnAt, prefab) && Far(spawnAt);
                }
                if (!placed)
                {
                    spawnAt = AwaySide(center, goal, maxR, player);
                }
            }
            // A random yaw, so a group does not all face one way.
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnAt, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            Character ch = go.GetComponent<Character>();
            if (ch)
            {
                ch.SetLevel(s.Level);
            }
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai)
            {
                // Alerting on spawn makes the creature act at once rather than idle.
                ai.Alert();
            }
            if (ai && q.Id == "rudy_03_bait")
            {
                ai.SetHuntPlayer(true);
            }
            if (attack)
            {
                MonsterAI mind = go.GetComponent<MonsterAI>();
                // Wave attackers follow the standard stored under "D:<quest>@cv" only when it
                // exists and has not been destroyed; the leash ties them to the camp either way.
                if (mind != null && things.TryGetValue("D:" + q.Id + "@cv", out GameObject banner) && banner)
                {
                    mind.SetFollowTarget(banner);
                }
                CampLeash leash = go.AddComponent<CampLeash>();
                leash.Camp = center;
                leash.QuestId = q.Id;
            }
            QuestDungeon.Remember(q, key, go);
            return true;
        }

        /// <summary>A spot other creatures have not taken recently, from which a walker of this kind can reach the goal.</summary>
        private static bool WalkInSpot(Vector3 goal, Vector3 center, GameObject prefab, float minR, float maxR, out Vector3 spot, float keep = 0f)
        {
            // There is no navmesh to ask without Pathfinding, and flyers need no walking path.
            spot = default(Vector3);
            if (!Pathfinding.instance || Flies(prefab))
            {
                return false;
            }
            // Each entry pairs a time with a spot; entries older than 10 s are dropped, so spots
            // become free again.
            walkUsed.RemoveAll(u => Time.time - u.Key > 10f);
            Pathfinding.AgentType agent = AgentOf(prefab);
            List<Vector3> scratch = new List<Vector3>();
            int tried = 0;
            foreach (Vector3 flat in AttackCandidates(center, minR, maxR))
            {
                // The post-increment caps the search at 41 candidates.
                if (tried++ > 40)
                {
                    break;
                }
                // Skips candidates within 3 m (squared 9) of a spot taken in the last 10 s.
                if (walkUsed.Any(u => (u.Value - flat).sqrMagnitude < 9f))
                {
                    continue;
                }
                if (keep > 0f && QuestObjectives.Flat(flat, goal) < keep)
                {
                    continue;
                }
                if (WalkableFrom(flat, goal, agent, scratch, out Vector3 on))
                {
                    // The spot pulled onto the path start is recorded, not the raw candidate, and
                    // the result is lifted 0.1 off it.
                    walkUsed.Add(new KeyValuePair<float, Vector3>(Time.time, on));
                    spot = on + Vector3.up * 0.1f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Attack spots otherwise persist between calls; this empties both the pool and the taken
        /// list.
        /// </summary>
        internal static void ResetAttackPool()
        {
            attackPool.Clear();
            attackUsed.Clear();
        }

        /// <summary>
        /// A prefab without BaseAI is treated as a humanoid walker.
        /// </summary>
        private static Pathfinding.AgentType AgentOf(GameObject creature)
        {
            BaseAI ai = creature ? creature.GetComponent<BaseAI>() : null;
            return ai == null ? Pathfinding.AgentType.Humanoid : ai.m_pathAgentType;
        }

        private static bool Flies(GameObject creature)
        {
            Character ch = creature ? creature.GetComponent<Character>() : null;
            return ch != null && ch.m_flying;
        }

        /// <summary>Where attackers walk to: the standard where there is one, the camp otherwise.</summary>
        private static Vector3 AttackGoal(string questId, Vector3 camp)
        {
            // A destroyed standard fails the Unity bool test, so the camp is used.
            return things.TryGetValue("D:" + questId + "@cv", out GameObject banner) && banner
                ? banner.transform.position
                : camp;
        }

        /// <summary>Whether a path leads from the spot to the goal and starts close to the spot; the spot is then pulled onto the start of that path.</summary>
        private static bool WalkableFrom(Vector3 spot, Vector3 goal, Pathfinding.AgentType agent, List<Vector3> scratch, out Vector3 on)
        {
            // Leaves the candidate unchanged on any failure.
            on = spot;
            Pathfinding pf = Pathfinding.instance;
            if (pf == null)
            {
                return false;
            }
            // The scratch list is reused between calls; only its first point, the start of the
            // path, is read.
            if (!pf.GetPath(spot, goal, scratch, agent, true, false, false) || scratch.Count == 0)
            {
                return false;
            }
            Vector3 end = scratch[0];
            // When the navmesh snaps the start more than HomeWallMin away from the spot,
            // horizontally or vertically, the spot is not really on walkable ground, so it is
            // refused.
            if ((UnityEngine.Vector2.Distance(new UnityEngine.Vector2(end.x, end.z), new UnityEngine.Vector2(spot.x, spot.z)) > HomeWallMin) || Mathf.Abs(end.y - spot.y) > HomeWallMin)
            {
                return false;
            }
            on = end;
            return true;
        }

        /// <summary>Points around the camp to try: a 15-degree compass on rings 4 m apart, refused for being near the sea, on a ground step or under something solid, then shuffled; the caller adds the navmesh tests.</summary>
        private static List<Vector3> AttackCandidates(Vector3 camp, float minR, float maxR)
        {
            // Rings run from minR in 4 m steps. With minR 10 and maxR 30 they sit at 10, 14, 18,
            // 22, 26 and 30, giving 6 × 24 = 144 points before filtering; the 0.01 keeps the maxR
            // ring despite float drift.
            List<Vector3> candidates = new List<Vector3>();
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                // Without a ZoneSystem there are no ground heights, so the list comes back empty.
                return candidates;
            }
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small");
            // A random phase turns the compass on each call, so repeated calls do not test the
            // same bearings.
            float phase = UnityEngine.Random.value * 360f;
            for (float r = minR; r <= maxR + 0.01f; r += 4f)
            {
                for (int d = 0; d < 24; d++)
                {
                    Vector3 flat = camp + Quaternion.Euler(0f, phase + d * 15f, 0f) * Vector3.forward * r;
                    // Refuses points with no known ground or lying less than 0.5 above Sea.
                    if (!zs.GetGroundHeight(flat, out float gh) || gh < Sea + 0.5f)
                    {
                        continue;
                    }
                    flat.y = gh;
                    // Compares the ground height HomeWallMin to the right and forward; a change
                    // above HomeClear counts as a step. The capsule from 1.1 to 2.2 up checks for
                    // a solid overhead.
                    if (Mathf.Abs(zs.GetGroundHeight(flat + Vector3.right * HomeWallMin) - gh) > HomeClear ||
                        Mathf.Abs(zs.GetGroundHeight(flat + Vector3.forward * HomeWallMin) - gh) > HomeClear ||
                        Physics.CheckCapsule(flat + Vector3.up * 1.1f, flat + Vector3.up * 2.2f, FloorFell, solid))
                    {
                        continue;
                    }
                    candidates.Add(flat);
                }
            }
            // Fisher–Yates shuffle, so callers that stop early still take spots from all around
            // the camp.
            for (int i = candidates.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector3 tmp = candidates[i];
                candidates[i] = candidates[j];
                candidates[j] = tmp;
            }
            return candidates;
        }

        /// <summary>Stocks the pool of walkable attacker spots for this agent type up to what later spawns will need.</summary>
        private static void FillAttackPool(string questId, Vector3 camp, float minR, float maxR, Pathfinding.AgentType agent, int want)
        {
            // With no Pathfinding no pool entry is created, which AttackSpot later reads as null.
            if (!Pathfinding.instance)
            {
                return;
            }
            if (!attackPool.TryGetValue(agent, out List<Vector3> spots))
            {
                spots = new List<Vector3>();
                attackPool[agent] = spots;
            }
            if (spots.Count >= want)
            {
                return;
            }
            Vector3 goal = AttackGoal(questId, camp);
            List<Vector3> scratch = new List<Vector3>();
            int checkedPaths = 0;
            foreach (Vector3 flat in AttackCandidates(camp, minR, maxR))
            {
                if (spots.Count >= want)
                {
                    break;
                }
                // Stops after 81 path queries even when the pool is still short of want.
                if (checkedPaths++ > 80)
                {
                    return;
                }
                if (WalkableFrom(flat, goal, agent, scratch, out Vector3 on))
                {
                    spots.Add(on);
                }
            }
        }

        /// <summary>The pathfinding mesh is the game's, built where it is searched for: ask it once per agent type around the camp, so the first spawn does not pay for every candidate.</summary>
        private static void PrimeAttackArea(string questId, Vector3 camp, float minR, float maxR, List<GameObject> prefabs)
        {
            // The paths found are thrown away; the queries are made only for the game to build its
            // mesh around the camp early.
            if (!Pathfinding.instance)
            {
                return;
            }
            Vector3 goal = AttackGoal(questId, camp);
            List<Vector3> scratch = new List<Vector3>();
            // One pass for each distinct agent type among the non-flying prefabs, 40 queries each.
            foreach (Pathfinding.AgentType agent in prefabs.Where(p => !Flies(p)).Select(AgentOf).Distinct().ToList())
            {
                int opened = 0;
                foreach (Vector3 flat in AttackCandidates(camp, minR, maxR))
                {
                    if (opened++ >= 40)
                    {
                        break;
                    }
                    Pathfinding.instance.GetPath(flat, goal, scratch, agent, true, false, false);
                }
            }
        }

        /// <summary>A spawn spot on level ground where a walker of this creature can come from, a spot kept for later spawns; flyers need no path.</summary>
        private static bool AttackSpot(QuestDef q, Vector3 camp, GameObject prefab, float minR, float maxR, out Vector3 spot)
        {
            // Flyers take the first candidate not near an already taken spot (squared distance
            // HomeReach), 4 m above the ground.
            spot = default(Vector3);
            if (Flies(prefab))
            {
                foreach (Vector3 flat in AttackCandidates(camp, minR, maxR))
                {
                    if (attackUsed.Any(u => (u - flat).sqrMagnitude < HomeReach))
                    {
                        continue;
                    }
                    attackUsed.Add(flat);
                    spot = flat + Vector3.up * 4f;
                    return true;
                }
                return false;
            }
            Pathfinding.AgentType agent = AgentOf(prefab);
            // An empty pool is filled to 10 spots on the given ring; if that finds none, a second
            // fill is tried on a 25–70 ring.
            if (!attackPool.TryGetValue(agent, out List<Vector3> spots) || spots.Count == 0)
            {
                FillAttackPool(q.Id, camp, minR, maxR, agent, 10);
                if (!attackPool.TryGetValue(agent, out spots) || spots.Count == 0)
                {
                    FillAttackPool(q.Id, camp, 25f, 70f, agent, 10);
                }
                attackPool.TryGetValue(agent, out spots);
            }
            // Null only when no pool entry exists for the agent type; an empty list falls through
            // and returns false.
            if (spots == null)
            {
                return false;
            }
            for (int i = 0; i < spots.Count; i++)
            {
                Vector3 walkable = spots[i];
                // A pooled spot within 3 m of one already handed out is skipped but stays in the
                // pool.
                if (attackUsed.Any(u => (u - walkable).sqrMagnitude < 9f))
                {
                    continue;
                }
                // Returning right after RemoveAt keeps the loop index valid; the spot moves from
                // the pool to the taken list.
                spots.RemoveAt(i);
                attackUsed.Add(walkable);
                spot = walkable + Vector3.up * 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>Where a stuck or strayed creature is put: a spot around the camp from which a walker can still reach the goal.</summary>
        internal static bool RescueSpot(string questId, GameObject creature, Vector3 camp, out Vector3 spot)
        {
            // Unlike the spawn pools, this keeps no record of spots handed out, so two rescued
            // creatures may get the same spot.
            spot = default(Vector3);
            if (!Pathfinding.instance || !creature)
            {
                return false;
            }
            Pathfinding.AgentType agent = AgentOf(creature);
            Vector3 goal = AttackGoal(questId, camp);
            List<Vector3> scratch = new List<Vector3>();
            int checkedCount = 0;
            // Searches a ring from 26 out to PulseRange and takes the first walkable spot among at
            // most 61 candidates.
            foreach (Vector3 flat in AttackCandidates(camp, 26f, PulseRange))
            {
                if (checkedCount++ > 60)
                {
                    break;
                }
                if (WalkableFrom(flat, goal, agent, scratch, out Vector3 on))
                {
                    spot = on + Vector3.up * 0.1f;
                    Plugin.Instance.LoggerGarden("Quest " + questId + ": " + creature.name + " was stuck or far from the camp, put on a walkable spot " + Vector3.Distance(spot, camp).ToString("F0") + " m from it.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>A spot outside any solid that the camp can be seen from over level ground, at a random angle and distance around the camp; up to 90 tries.</summary>
        internal static bool ApproachSpot(Vector3 camp, float minR, float maxR, out Vector3 spot)
        {
            spot = default(Vector3);
            // The downward ray may hit terrain or solids; the blocking tests use solids only.
            int solid = LayerMask.GetMask("Default", "static_solid", "Default_small");
            int either = solid | LayerMask.GetMask("terrain");
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null)
            {
                return false;
            }
            for (int i = 0; i < 90; i++)
            {
                Vector3 angle = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // Start well above the camp.
                if (!Physics.Raycast(camp + angle * UnityEngine.Random.Range(minR, maxR) + Vector3.up * TracePulse, Vector3.down, out RaycastHit floor, 120f, either))
                {
                    continue;
                }
                Vector3 at = floor.point;
                // Refuses slopes steeper than about 41° (normal.y below 0.75), points less than
                // 0.3 above Sea, and hits more than 1 off the terrain height, such as roofs.
                if (floor.normal.y < 0.75f || at.y < Sea + 0.3f || Mathf.Abs(at.y - zs.GetGroundHeight(at)) > 1f)
                {
                    continue;
                }
                if (Physics.CheckCapsule(at + Vector3.up * 1.1f, at + Vector3.up * 2.3f, FloorFell, solid))
                {
                    continue;
                }
                // Needs an unblocked line to the camp at HomeClear height.
                if (Physics.Linecast(at + Vector3.up * HomeClear, new Vector3(camp.x, at.y + HomeClear, camp.z), solid))
                {
                    continue;
                }
                bool flat = true;
                float prevH = at.y;
                // Walks toward the camp in steps of at most 4 m: 30 m gives 8 steps of 3.75 m. Any
                // step that rises or falls more than HomeWallMin, or reaches below Sea+0.2,
                // refuses the spot.
                int steps = Mathf.CeilToInt(Vector3.Distance(at, camp) / 4f);
                for (int s = 1; s <= steps && flat; s++)
                {
                    Vector3 p = Vector3.Lerp(at, camp, (float)s / steps);
                    float gh = zs.GetGroundHeight(p);
                    if (Mathf.Abs(gh - prevH) > HomeWallMin || gh < Sea + 0.2f)
                    {
                        flat = false;
                    }
                    prevH = gh;
                }
                if (flat)
                {
                    spot = at + Vector3.up * 0.3f;
                    return true;
                }
            }
            return false;
        }

        private static bool Replace(Player player, QuestDef q, ObjectiveDef o, string g, int k, Vector3 sp)
        {
            // Uses the objective's own spawns, or else those of the first objective in group g
            // that has spawns.
            List<SpawnDef> set = o.Spawns.Count > 0 ? o.Spawns : q.Objectives.FirstOrDefault(x => x.Group == g && x.Spawns.Count > 0)?.Spawns;
            SpawnDef pick = null;
            int start = 0;
            if (set != null)
            {
                // Maps index k onto a SpawnDef by adding up Counts: with Counts 3 and 2, k = 4
                // passes the first (4 ≥ 3) and lands in the second (4 < 5).
                foreach (SpawnDef sd in set)
                {
                    if (k < start + sd.Count)
                    {
                        pick = sd;
                        break;
                    }
                    start += sd.Count;
                }
            }
            if (pick == null)
            {
                return false;
            }
            // A spot beyond AnyKillReach from the player is reported as handled without spawning
            // anything.
            if (QuestObjectives.Flat(sp, player.transform.position) > AnyKillReach)
            {
                return true;
            }
            // Respawns with the dead creature's spot as center, on the objective's radii and under
            // its old key.
            if (!SpawnOne(q, g + "." + k, sp, pick, o.SpawnMin, o.SpawnMax))
            {
                return false;
            }
            QuestKillRange.Tell(player);
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": creature " + k + " of group " + g + " died more than 100 m from the player or to another monster, spawning it again.");
            return true;
        }

        /// <summary>A spot on the camp's far side from the goal, at the ring's radius; if that is still close to the player, a spot 10 m out from the goal instead.</summary>
        private static Vector3 AwaySide(Vector3 center, Vector3 goal, float maxR, Player player)
        {
            // Points from the goal through the camp; when the two nearly coincide, forward is used
            // instead.
            Vector3 dir = center - goal;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
            Vector3 far = center + dir * maxR;
            // Kept at or above Sea so the spot never lies under water.
            far.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(far), Sea) + 0.3f;
            if (player && QuestObjectives.Flat(far, goal) < 10f)
            {
                // Still within 10 of the player: use a point 10 out from the goal in the same
                // direction, 0.5 above the goal's height.
                far = goal + dir * 10f + Vector3.up * 0.5f;
            }
            return far;
        }

        /// <summary>A spot a creature of this kind can start on: on the ground rather than on a roof, not in water deeper than it can stand in, outside player bases, with room to stand.</summary>
        private static bool GroundSpot(Vector3 center, float minR, float maxR, float radius, out Vector3 spot, GameObject creature = null)
        {
            spot = default(Vector3);
            // The mask includes building pieces, so a ray can land on a roof; the terrain-height
            // test below refuses such hits.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
            Character prefabCharacter = creature ? creature.GetComponent<Character>() : null;
            // A walker may stand in water up to its swim depth less 0.4, never below 0: swim depth
            // 2 allows 1.6. Flyers, or calls with no creature, have no limit.
            float maxDepth = prefabCharacter && !prefabCharacter.m_flying ? Mathf.Max(0f, prefabCharacter.m_swimDepth - 0.4f) : float.MaxValue;
            for (int i = 0; i < 60; i++)
            {
                Vector3 angle = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                // The ray is cast from PulseRange above a random point on the ring and reaches
                // AnyKillReach down.
                if (!Physics.Raycast(center + angle * UnityEngine.Random.Range(minR, maxR) + Vector3.up * PulseRange, Vector3.down, out RaycastHit floor, AnyKillReach, mask))
                {
                    continue;
                }
                if (Mathf.Abs(floor.point.y - ZoneSystem.instance.GetGroundHeight(floor.point)) > HomeWallMin)
                {
                    continue;
                }
                // Walkers are not put into water deeper than they can stand in.
                if (Sea - floor.point.y > maxDepth)
                {
                    continue;
                }
                // The player-base test is made only when a creature is given.
                if (creature && EffectArea.IsPointInsideArea(floor.point, EffectArea.Type.PlayerBase))
                {
                    continue;
                }
                // The capsule starts radius+0.4 up, so the ground under the spot is not counted as
                // blocking.
                if (!Physics.CheckCapsule(floor.point + Vector3.up * (radius + 0.4f), floor.point + Vector3.up * 2.4f, radius, mask))
                {
                    spot = floor.point + Vector3.up * 0.3f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where the letters of a quest step lie in the dungeon: random rooms first, then level spots; null while they cannot be chosen yet.</summary>
        private static List<Vector3> NoteSpots(Player player, QuestDef q, int step, int count)
        {
            // The chosen spots are stored as invariant text ("x;y;z" in round-trip format), so they read
            // back the same under any culture.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Stored spots are reused only when exactly count of them parse; otherwise they are
            // chosen again.
            string stored = QuestProgress.Var(q, "nspots" + step);
            if (stored != null)
            {
                List<Vector3> back = new List<Vector3>();
                foreach (string pair in stored.Split('|'))
                {
                    string[] parts = pair.Split(';');
                    if (parts.Length == 3 && float.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out float px) && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out float py) && float.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out float pz))
                    {
                        back.Add(new Vector3(px, py, pz));
                    }
                }
                if (back.Count == count)
                {
                    return back;
                }
            }
            // Nothing is chosen until the player is in the target dungeon (within 45) and the
            // dungeon has settled.
            if (!QuestObjectives.InTargetDungeon(player, q, 45f) || !QuestDungeon.Settled(player))
            {
                return null;
            }
            // notesWait marks the first attempt; notesNext lets a new attempt run only every
            // HomeWallMin seconds. Both are shared across quests.
            if (notesWait < 0f)
            {
                notesWait = Time.time;
            }
            if (Time.time < notesNext)
            {
                return null;
            }
            notesNext = Time.time + HomeWallMin;
            List<Vector3> spots = new List<Vector3>();
            // Shuffled room spots, with each letter kept at least 12 apart from the others.
            foreach (Vector3 s in QuestDungeon.RoomSpots(player).OrderBy(v => UnityEngine.Random.value))
            {
                if (spots.Count >= count)
                {
                    break;
                }
                if (!spots.Any(v => (v - s).magnitude < 12f))
                {
                    spots.Add(s);
                }
            }
            // Short of room spots, it keeps waiting until PulseRange seconds have passed since the
            // first attempt, then tops up with level spots kept 8 apart.
            if (spots.Count < count && Time.time - notesWait < PulseRange)
            {
                return null;
            }
            if (spots.Count < count)
            {
                foreach (Vector3 s in QuestDungeon.LevelSpots(player, count * 2))
                {
                    if (spots.Count >= count)
                    {
                        break;
                    }
                    if (!spots.Any(v => (v - s).magnitude < 8f))
                    {
                        spots.Add(s);
                    }
                }
            }
            if (spots.Count < count)
            {
                return null;
            }
            // Success resets the wait so the next letter search starts its own timer.
            notesWait = -1f;
            QuestProgress.SetVar(q, "nspots" + step, string.Join("|", spots.Select(v => v.x.ToString("R", inv) + ";" + v.y.ToString("R", inv) + ";" + v.z.ToString("R", inv))));
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + count + " letters placed in the dungeon.");
            return spots;
        }

        private static void EnsureMulti(Player player, QuestDef q, int step, ObjectiveDef o)
        {
            // Letters are laid only while the player is inside an interior.
            if (!player.InInterior())
            {
                return;
            }
            List<Vector3> spots = NoteSpots(player, q, step, o.Count);
            if (spots == null)
            {
                return;
            }
            for (int i = 0; i < o.Count; i++)
            {
                // A letter already found, or already laid and still alive, is skipped, so repeated
                // calls never lay duplicates.
                if (QuestProgress.Var(q, "nf" + step + "." + i) != null)
                {
                    continue;
                }
                string key = "I:" + q.Id + "#" + step + "." + i;
                if (things.TryGetValue(key, out GameObject have) && have)
                {
                    continue;
                }
                Vector3 sp = spots[i];
                // Only letters within PulseRange across and 10 up or down of the player are laid;
                // the rest wait for a later call.
                if (QuestObjectives.Flat(sp, player.transform.position) > PulseRange || Mathf.Abs(sp.y - player.transform.position.y) > 10f)
                {
                    continue;
                }
                GameObject go = Laid(q, o.Look ?? "note", sp);
                go.layer = LayerMask.NameToLayer("piece_nonsolid");
                // A non-solid layer with a 1.4 × 1 × 1.4 box gives the player something to
                // interact with without blocking movement.
                BoxCollider collider = go.AddComponent<BoxCollider>();
                collider.size = new Vector3(1.4f, 1f, 1.4f);
                collider.center = new Vector3(0f, 0.4f, 0f);
                QuestInteract note = go.AddComponent<QuestInteract>();
                note.Title = o.ReadTitle ?? QuestVisuals.TitleOf(o.Look);
                note.Prompt = o.Prompt;
                // The copy gives each closure its own index; the loop variable would be shared.
                int k = i;
                note.Action = p => NotePicked(q, step, o, k, go, key);
                things[key] = go;
            }
        }

        private static bool NotePicked(QuestDef q, int step, ObjectiveDef o, int k, GameObject go, string key)
        {
            // Picks made while the quest is not active, is on another step, or for a letter
            // already counted change nothing; the call still returns true.
            if (QuestProgress.GetState(q) != QuestState.Active || QuestProgress.Step(q) != step || QuestProgress.Var(q, "nf" + step + "." + k) != null)
            {
                return true;
            }
            QuestProgress.SetVar(q, "nf" + step + "." + k, "1");
            int found = Int(q, "nfound" + step) + 1;
            QuestProgress.SetVar(q, "nfound" + step, found.ToString());
            things.Remove(key);
            UnityEngine.Object.Destroy(go);
            // Shows page k when there is one; an empty page makes ShowText do nothing.
            ShowText(o.ReadTitle, o.Pages != null && k < o.Pages.Length ? o.Pages[k] : "");
            // Advances once the letters found reach the objective's Count.
            if (found >= o.Count)
            {
                QuestProgress.Advance(q);
            }
            return true;
        }

        private static void ShowText(string title, string text)
        {
            // Nothing is shown for empty text, and the inventory is left open.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            // QuestReader is tried first; the game's rune-style TextViewer is used only when
            // QuestReader does not show the text.
            if (QuestReader.Show(title ?? Tr.T("Inscription"), text))
            {
                return;
            }
            if (TextViewer.instance != null)
            {
                TextViewer.instance.ShowText(TextViewer.Style.Rune, title ?? Tr.T("Inscription"), text, false);
            }
        }
    }
}
