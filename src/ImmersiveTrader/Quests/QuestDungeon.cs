using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests;

/// <summary>
/// Everything around the dungeon destinations: the door watch, the troll of the trolls quest outside the cave entrance,
/// Miki's remains and letter inside the cave, the three quest ghosts that drop Ectoplasm, and the quest asked for again
/// when its marked dungeon turns out not to be there.
/// </summary>
internal static class QuestDungeon
{
    private static readonly Dictionary<string, GameObject> remains = new();
    private static float nextReplenish;
    private static float nextRemainsTry;
    private static float nextGhostTry;
    private static float nextWarn;
    private static float letterWait = -1f;
    internal const string GhostQuest = "midka_q5_ectoplasm";

    /// <summary>
    /// The nearest floor point straight below from, within maxDown and between minY and maxY, that is level enough
    /// and has a roof at least 2.2 m above it.
    /// </summary>
    internal static bool FloorBelow(Vector3 from, float maxDown, float minY, float maxY, out Vector3 point)
    {
        point = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, maxDown, mask, QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in order; the early break below relies on this sort.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.point.y < minY) break;                 // sorted by distance, the rest is lower still
            if (hit.point.y > maxY) continue;              // higher than the band allows, the one below may still fit
            if (hit.normal.y < 0.85f) continue;            // a wall, not a level
            // The roof ray starts 0.2 m above the hit so it does not meet the floor it starts
            // from. A spot under open sky, with no hit within 10 m, is rejected too.
            if (!Physics.Raycast(hit.point + Vector3.up * 0.2f, Vector3.up, out RaycastHit blocked, 10f, mask, QueryTriggerInteraction.Ignore)
                || blocked.distance < 2.2f) continue;      // no roof or no headroom, look at the next one below
            point = hit.point;
            return true;
        }
        return false;
    }

    /// <summary>The rooms of the dungeon a player is standing in right now, or nearby</summary>
    internal static List<Room> OwnRooms(Player player)
    {
        Room[] all = UnityEngine.Object.FindObjectsByType<Room>(FindObjectsSortMode.None);
        Vector3 pos = player.transform.position;
        Room here = null;
        float best = float.MaxValue;
        foreach (Room r in all)
        {
            Vector3 local = Quaternion.Inverse(r.transform.rotation) * (pos - r.transform.position);
            Vector3 half = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            // The test is done in the room's own axes, so rotated rooms are handled. The margin is
            // 3 m on the sides and 8 m in height, for stairs and uneven floors.
            if (Mathf.Abs(local.x) > half.x + 3f || Mathf.Abs(local.z) > half.z + 3f || Mathf.Abs(local.y) > half.y + 8f) continue;
            if (local.sqrMagnitude < best) { best = local.sqrMagnitude; here = r; }
        }
        if (here == null)
        {
            // not standing in a room right now: the nearest room within 40 m stands for the dungeon
            foreach (Room r in all)
            {
                float d = (r.transform.position - pos).sqrMagnitude;
                // best still holds float.MaxValue here, since no room matched above, so only the
                // 40 m limit (1600 squared) applies.
                if (d < best && d < 40f * 40f) { best = d; here = r; }
            }
        }
        if (here == null) return new List<Room>();
        // A dungeon's rooms share one parent, so rooms of a neighbouring dungeon are not counted as its own.
        Transform root = here.transform.parent;
        // Rooms with no parent share the null root, so every unparented room counts as one
        // dungeon.
        return all.Where(r => r.transform.parent == root).ToList();
    }

    /// <summary>A floor spot under the middle of each of the player's own dungeon rooms (entrances left out) within 120 m, furthest first</summary>
    internal static List<Vector3> RoomSpots(Player player)
    {
        List<Vector3> spots = new();
        foreach (Room r in OwnRooms(player))
        {
            if (r.m_entrance) continue;
            if ((r.transform.position - player.transform.position).magnitude > 120f) continue;
            if (!FloorBelow(r.transform.position + Vector3.up * 3f, 14f, r.transform.position.y - 8f, r.transform.position.y + 8f, out Vector3 col)) continue;
            spots.Add(col + Vector3.up * 0.2f);
        }
        // Furthest first: callers that take the head get the deepest room.
        return spots.OrderByDescending(p => (p - player.transform.position).sqrMagnitude).ToList();
    }

    /// <summary>
    /// Floor spots under the middle of the player's own dungeon rooms, other than the room the player is in, at least away from
    /// the player and with room to stand, nearest first.
    /// </summary>
    internal static List<Vector3> FurtherRoomSpots(Player player, float away)
    {
        List<Vector3> spots = new();
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        List<Room> rooms = OwnRooms(player);
        Vector3 pos = player.transform.position;
        Room here = null;
        float best = float.MaxValue;
        // The same room-finding as OwnRooms, done again so the player's own room can be left out.
        foreach (Room r in rooms)
        {
            Vector3 l = Quaternion.Inverse(r.transform.rotation) * (pos - r.transform.position);
            Vector3 h = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            if (Mathf.Abs(l.x) > h.x + 3f || Mathf.Abs(l.z) > h.z + 3f || Mathf.Abs(l.y) > h.y + 8f) continue;
            if (l.sqrMagnitude < best) { best = l.sqrMagnitude; here = r; }
        }
        foreach (Room r in rooms)
        {
            if (r == here) continue;
            if (!FloorBelow(r.transform.position + Vector3.up * 3f, 14f, r.transform.position.y - 8f, r.transform.position.y + 8f, out Vector3 col)) continue;
            if ((col - pos).magnitude < away) continue;
            // The capsule from 0.8 m to 2.2 m with a 0.6 m radius must be empty; the floor itself
            // is not touched.
            if (Physics.CheckCapsule(col + Vector3.up * 0.8f, col + Vector3.up * 2.2f, 0.6f, mask)) continue;
            spots.Add(col + Vector3.up * 0.3f);
        }
        return spots.OrderBy(p => (p - pos).sqrMagnitude).ToList();
    }

    /// <summary>
    /// Up to count free floor spots 10-30 m from the player on one level: the level with the most candidates near the floor
    /// the player walks on (the lower one on a tie), spots at least 8 m apart.
    /// </summary>
    internal static List<Vector3> LevelSpots(Player player, int count)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        Vector3 pos = player.transform.position;
        // the level to spawn on: the first floor under the player, where the player walks
        float levelY = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit ph, 40f, mask) ? ph.point.y : pos.y;
        List<Vector3> cand = new();
        // At most 700 random probes or 120 floor candidates, whichever comes first, so each call
        // is bounded.
        for (int i = 0; i < 700 && cand.Count < 120; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 probe = pos + dir * UnityEngine.Random.Range(10f, 30f);
            // The floor band runs from 3.2 m below to 0.8 m above the player's floor. This keeps
            // spots on the player's level and not on the level above, which a higher band would
            // reach.
            if (!FloorBelow(new Vector3(probe.x, levelY + 3f, probe.z), 9f, levelY - 3.2f, levelY + 0.8f, out Vector3 colp)) continue;
            if (Physics.CheckCapsule(colp + Vector3.up * 0.8f, colp + Vector3.up * 2.2f, 0.6f, mask)) continue;
            cand.Add(colp);
        }
        List<Vector3> spots = new();
        if (cand.Count == 0) return spots;
        // Heights are rounded to half metres. For example, 3.2 and 3.4 both fall into 3.5, while
        // 3.7 falls into 3.5 and 3.8 into 4. The most crowded band wins, and on a tie the lower
        // one.
        float level = cand.GroupBy(p => Mathf.Round(p.y * 2f) / 2f).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
        // Candidates within 0.6 m of the chosen band are taken in random order, so repeated calls
        // spread the spots.
        foreach (Vector3 p in cand.Where(p => Mathf.Abs(p.y - level) <= 0.6f).OrderBy(p => UnityEngine.Random.value))
        {
            if (spots.Count >= count) break;
            if (spots.Any(r => (r - p).sqrMagnitude < 8f * 8f)) continue;
            spots.Add(p + Vector3.up * 0.3f);
        }
        return spots;
    }

    /// <summary>A free floor spot inside the player's own dungeon, far from its entrance, the kind of place an outsider would leave a letter</summary>
    internal static bool LetterSpot(Player player, out Vector3 spot, QuestDef quest)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        // letterWait is shared by all callers and is reset only once a spot is found, so the 45 s
        // are counted from the first failed try.
        if (letterWait < 0f) letterWait = Time.time;             // how long the player has been looking, for the widening below
        bool widen = Time.time - letterWait >= 45f;              // after 45 s, spots without a known way on foot count too and the tighter search is tried
        // Spots with a way on foot beat spots without one, then the distance from the entrance decides, deep in the cave wins.
        Vector3? bestSpot = null;
        float bestRank = -1f;
        int tested = 0, onFoot = 0;
        List<Room> rooms = OwnRooms(player);
        Room entrance = rooms.FirstOrDefault(r => r.m_entrance);
        // With no entrance room, distances are counted from the player, so "deep" then means far
        // from the player.
        Vector3 anchor = entrance ? entrance.transform.position : player.transform.position;
        foreach (Room r in rooms)
        {
            if (r.m_entrance) continue;
            Vector3 pos = r.transform.position;
            if ((pos - player.transform.position).magnitude > 120f) continue;
            Vector3 half = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            for (int k = 0; k < 30; k++)
            {
                Vector3 local = new Vector3(UnityEngine.Random.Range(-half.x, half.x) * 0.75f, 0f, UnityEngine.Random.Range(-half.z, half.z) * 0.75f);
                Vector3 probe = pos + r.transform.rotation * local;
                foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(probe.x, pos.y + half.y + 2f, probe.z), Vector3.down, half.y * 2f + 8f, mask).OrderBy(h => h.distance).ToArray())
                {
                    if (hit.normal.y < 0.92f) continue;
                    Vector3 col = hit.point;
                    if (Physics.CheckCapsule(col + Vector3.up * 0.5f, col + Vector3.up * 2.1f, 0.5f, mask)) continue;
                    if (!Physics.Raycast(col + Vector3.up * 0.3f, Vector3.up, out RaycastHit up, 10f, mask)) continue; // open sky, not inside a cave
                    if (up.distance < 2.4f) continue;
                    bool wall = false;
                    for (int a = 0; a < 8 && !wall; a++)   // no wall against the shoulders
                        if (Physics.Raycast(col + Vector3.up * 0.9f, Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward, 1.1f, mask)) wall = true;
                    if (wall) continue;
                    tested++;
                    bool path = Pathfinding.instance != null && Pathfinding.instance.HavePath(player.transform.position, col, Pathfinding.AgentType.Humanoid);
                    if (path) onFoot++;
                    // After widening, spots without a path may win, but only when no spot with a
                    // path has been seen, because of the 300 bonus.
                    if (!path && !widen) continue;   // before the widening only spots with a way on foot count
                    // The 300 bonus ranks any spot with a way on foot above any spot without one,
                    // as long as spots lie within 300 m of the anchor, which the 120 m room limit
                    // keeps them to. For example, 40 m with a path ranks 340, ahead of 110 m
                    // without one.
                    float rank = (col - anchor).magnitude + (path ? 300f : 0f);
                    // Each room probe takes only its nearest level floor that passes. When that
                    // floor ranks no better than the best so far, the rest of the ray is dropped,
                    // so a lower floor under it is never tried.
                    if (rank <= bestRank) break;
                    bestRank = rank;
                    bestSpot = col + Vector3.up * 0.15f;
                    break;
                }
            }
        }
        // TightSpot runs only after widening and only when the random search found nothing, so the
        // looser sizes are a last resort.
        if (bestSpot == null && widen)
        {
            Vector3? tight = TightSpot(rooms, anchor);       // nothing passed every check: the same rooms again with looser checks
            if (tight != null) bestSpot = tight;
        }
        // QuestTrouble is told again on every failed call after widening; only the log line below
        // is held back to once every 10 s.
        if (bestSpot == null && widen)
            QuestTrouble.NoItem(quest, "no free floor in the rooms of the crypt");
        if (bestSpot == null) { if (widen && Time.time > nextWarn) { nextWarn = Time.time + 10f; Plugin.Instance.LoggerGarden("Quest: no reachable floor spot found yet (" + tested + " tested, " + onFoot + " on foot)."); } return false; }
        Plugin.Instance.LoggerGarden("Quest: dungeon spot chosen at " + bestSpot.Value.ToString("F0") + " (" + tested + " candidates, " + onFoot + " with a known way on foot).");
        letterWait = -1f;
        spot = bestSpot.Value;
        return true;
    }

    /// <summary>A slimmer way in: the rooms (entrances left out, furthest from from first) on a grid, with a smaller body, less headroom and less room at the shoulders</summary>
    private static Vector3? TightSpot(List<Room> rooms, Vector3 from)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        // Rooms furthest from the anchor come first and the first spot that passes is returned, so
        // deeper rooms win without ranking.
        foreach (Room r in rooms.Where(r => !r.m_entrance).OrderByDescending(r => (r.transform.position - from).sqrMagnitude))
        {
            Vector3 pos = r.transform.position;
            Vector3 half = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            // Float steps of 0.2 from -0.8 add rounding error, so the last value may land just
            // above 0.8 and be skipped. That gives 8 or 9 values per axis.
            for (float fx = -0.8f; fx <= 0.8f; fx += 0.2f)
            for (float fz = -0.8f; fz <= 0.8f; fz += 0.2f)
            {
                Vector3 probe = pos + r.transform.rotation * new Vector3(half.x * fx, 0f, half.z * fz);
                foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(probe.x, pos.y + half.y + 2f, probe.z), Vector3.down, half.y * 2f + 8f, mask).OrderBy(h => h.distance))
                {
                    if (hit.normal.y < 0.85f) continue;
                    Vector3 col = hit.point;
                    if (Physics.CheckCapsule(col + Vector3.up * 0.4f, col + Vector3.up * 1.5f, 0.3f, mask)) continue;
                    if (!Physics.Raycast(col + Vector3.up * 0.3f, Vector3.up, out RaycastHit up, 10f, mask)) continue;
                    if (up.distance < 1.5f) continue;
                    bool wall = false;
                    for (int a = 0; a < 8 && !wall; a++)            // no wall within 0.6 m on any side, judged at 0.9 m above the floor
                        if (Physics.Raycast(col + Vector3.up * 0.9f, Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward, 0.6f, mask)) wall = true;
                    if (wall) continue;
                    return col + Vector3.up * 0.15f;
                }
            }
        }
        return null;
    }

    /// <summary>Free floor in the player's own dungeon rooms at least minDistance from the player, furthest first and a way on foot preferred</summary>
    internal static bool InteriorFarSpot(Player player, float minDistance, out Vector3 spot)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        Vector3? bestSpot = null;
        float bestRank = -1f;
        int tested = 0, onFoot = 0;
        foreach (Room r in OwnRooms(player))
        {
            Vector3 pos = r.transform.position;
            if ((pos - player.transform.position).magnitude > 120f) continue;
            Vector3 half = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            for (int k = 0; k < 40; k++)
            {
                Vector3 local = new Vector3(UnityEngine.Random.Range(-half.x, half.x) * 0.8f, 0f, UnityEngine.Random.Range(-half.z, half.z) * 0.8f);
                Vector3 probe = pos + r.transform.rotation * local;
                foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(probe.x, pos.y + half.y + 2f, probe.z), Vector3.down, half.y * 2f + 8f, mask).OrderBy(h => h.distance).ToArray())
                {
                    if (hit.normal.y < 0.92f) continue;
                    Vector3 col = hit.point;
                    if (Physics.CheckCapsule(col + Vector3.up * 0.5f, col + Vector3.up * 2.1f, 0.5f, mask)) continue;
                    if (!Physics.Raycast(col + Vector3.up * 0.3f, Vector3.up, out RaycastHit up, 10f, mask)) continue;
                    if (up.distance < 2.4f) continue;
                    bool wall = false;
                    for (int a = 0; a < 8 && !wall; a++)   // no wall against the shoulders
                        if (Physics.Raycast(col + Vector3.up * 0.9f, Quaternion.Euler(0f, a * 45f, 0f) * Vector3.forward, 1.1f, mask)) wall = true;
                    if (wall) continue;
                    float dist = (col - player.transform.position).magnitude;
                    if (dist < minDistance) continue;
                    tested++;
                    bool path = Pathfinding.instance != null && Pathfinding.instance.HavePath(player.transform.position, col, Pathfinding.AgentType.Humanoid);
                    if (path) onFoot++;
                    float rank = dist + (path ? 300f : 0f);
                    if (rank <= bestRank) break;
                    bestRank = rank;
                    bestSpot = col + Vector3.up * 0.15f;
                    break;
                }
            }
        }
        if (bestSpot == null) { Plugin.Instance.LoggerGarden("Quest: no floor spot in the rooms yet (" + tested + " tested)."); return false; }
        Plugin.Instance.LoggerGarden("Quest: far dungeon spot " + bestSpot.Value.ToString("F0") + " (" + tested + " candidates, " + onFoot + " with a way on foot).");
        spot = bestSpot.Value;
        return true;
    }

    /// <summary>The furthest free floor spot in sight of the player, 6-24 m away, on any of 48 directions around the player</summary>
    internal static bool FarthestFree(Player player, out Vector3 spot)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        Vector3 from = player.transform.position;
        Vector3 eye = from + Vector3.up * 1.5f;
        float best = 0f;
        for (int i = 0; i < 48; i++)
        {
            Vector3 dir = Quaternion.Euler(0f, i * 7.5f, 0f) * Vector3.forward;
            // Each direction walks inward from 24 m in 2 m steps and stops at the first spot that
            // fits. A direction whose best distance cannot beat the current best stops early, so
            // the result is the farthest spot over all 48 directions.
            for (float d = 24f; d >= 6f; d -= 2f)
            {
                if (d <= best) break;
                if (!FloorBelow(from + dir * d + Vector3.up * 3f, 8f, from.y - 3f, from.y + 3f, out Vector3 col)) continue;
                if (Physics.CheckCapsule(col + Vector3.up * 1f, col + Vector3.up * 2.5f, 0.6f, mask)) continue;
                if (Physics.Linecast(eye, col + Vector3.up * 1.5f, mask)) continue;
                best = d;
                spot = col + Vector3.up * 0.2f;
                break;
            }
        }
        // best starts at 0 and only distances of 6 or more are ever stored, so true means a spot
        // was found.
        return best >= 6f;
    }

    // How long the player has been in the dungeon, read when they step in
    private static float inSince = -1f;

    /// <summary>Whether the player has been inside a dungeon for at least five seconds</summary>
    internal static bool Settled(Player p)
    {
        // Leaving the interior resets the timer, so each visit needs its own five seconds.
        if (!p.InInterior())
        {
            inSince = -1f;
            return false;
        }
        // inSince is one shared field; calls for different players would share it.
        if (inSince < 0f) inSince = Time.time;
        return Time.time - inSince >= 5f;
    }

    /// <summary>A free floor spot in sight 4-14 m around the player, or else 2.5 m in front of the player if there is room to stand</summary>
    internal static bool AroundPlayer(Player player, out Vector3 spot)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        Vector3 from = player.transform.position;
        Vector3 eye = from + Vector3.up * 1.5f;
        for (int i = 0; i < 80; i++)
        {
            // a ring first, closing in from 12 m to 4 m, then random tries
            Vector3 dir = Quaternion.Euler(0f, i < 16 ? i * 22.5f : UnityEngine.Random.Range(0f, 360f), 0f) * player.transform.forward;
            float dist = i < 16 ? Mathf.Lerp(12f, 4f, i / 16f) : UnityEngine.Random.Range(4f, 14f);
            if (!FloorBelow(from + dir * dist + Vector3.up * 3f, 8f, from.y - 3f, from.y + 3f, out Vector3 col)) continue;
            if (Physics.CheckCapsule(col + Vector3.up * 0.8f, col + Vector3.up * 2.5f, 0.8f, mask)) continue;
            if (Physics.Linecast(eye, col + Vector3.up * 1.5f, mask)) continue;
            spot = col + Vector3.up * 0.2f;
            return true;
        }
        // The fallback checks only room to stand. There is no floor or sight test, so the spot may
        // hang over a drop.
        Vector3 ahead = from + player.transform.forward * 2.5f;
        if (!Physics.CheckCapsule(ahead + Vector3.up * 0.8f, ahead + Vector3.up * 2.5f, 0.8f, mask))
        {
            spot = ahead + Vector3.up * 0.2f;
            return true;
        }
        if (Time.time > nextWarn)
        {
            nextWarn = Time.time + 10f;
            Plugin.Instance.LoggerGarden("Quest: no free floor spot found around the player for the quest creature, retrying.");
        }
        return false;
    }

    /// <summary>The floor under p, or p raised by half a metre when there is none</summary>
    private static Vector3 Floor(Vector3 p)
    {
        // The search band runs from 10 m below p to 4 m above it. Without a floor, p is raised by
        // 0.5 m, not laid on anything.
        if (!FloorBelow(p + Vector3.up * 3f, 12f, p.y - 10f, p.y + 4f, out Vector3 under)) return p + Vector3.up * 0.5f;
        return under + Vector3.up * 0.2f;
    }

    /// <summary>Records a freshly made quest creature under key: its id, where and when it was made, and clears what was known of the one before</summary>
    internal static void Remember(QuestDef q, string key, GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            zdo.Set("it_qcreature", true);
            // The id is stored as "UserID;ID", the same form AdoptStandIn parses and tracked
            // holds.
            string id = zdo.m_uid.UserID + ";" + zdo.m_uid.ID;
            QuestProgress.SetVar(q, key, id);
            tracked.Add(id);
            placed[q.Id + "|" + key] = new Placed { At = go.transform.position, T = Time.time };
        }
        // These flags are cleared even when the object has no ZDO, so a new creature never
        // inherits seen, killed or stolen from the one before.
        QuestProgress.SetVar(q, key + ".seen", null);
        QuestProgress.SetVar(q, key + ".killed", null);
        QuestProgress.SetVar(q, key + ".stolen", null);
        QuestKillRange.Forget(q, key);
    }

    /// <summary>
    /// For a quest creature that seems gone: true while it was only just made, or when another creature took its place right
    /// after spawning (then that one counts); logs once what was around when it is really gone.
    /// </summary>
    internal static bool Resolve(QuestDef q, string key)
    {
        string id = q.Id + "|" + key;
        if (!placed.TryGetValue(id, out Placed p)) return false;
        // Once the creature has been seen, this record is dropped and nothing is adopted any more;
        // a later disappearance is a real one.
        if (QuestProgress.Var(q, key + ".seen") != null)
        {
            placed.Remove(id);
            return false;
        }
        // Adoption is tried before the 2.5 s grace, so a swap right after spawning is picked up at
        // once. Otherwise the quest would wait and then count its creature as gone.
        if (AdoptStandIn(q, key, p)) return true;
        // Within 2.5 s of spawning, a creature that cannot be found still counts as present, since
        // it may not be registered yet.
        if (Time.time - p.T < 2.5f) return true;
        // Logged is set on the shared Placed object, so the log line is written once per spawn,
        // not on every check.
        if (!p.Logged)
        {
            p.Logged = true;
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": '" + key + "' is gone right after spawning (made at " + p.At.ToString("F1") + "; creatures within 20 m: " + NearbyNames(p.At) + ").");
        }
        return false;
    }

    /// <summary>A creature made right after the quest creature by the same peer, within 6 m of where it was made and not tracked yet, is taken as the quest creature</summary>
    private static bool AdoptStandIn(QuestDef q, string key, Placed p)
    {
        string saved = QuestProgress.Var(q, key);
        if (saved == null) return false;
        string[] parts = saved.Split(';');
        if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id)) return false;
        Character found = null;
        float best = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsPlayer() || c.IsTamed() || c.IsDead()) continue;
            ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || zdo.m_uid.UserID != user || zdo.m_uid.ID <= id || zdo.m_uid.ID > id + 64u) continue;
            if (tracked.Contains(zdo.m_uid.UserID + ";" + zdo.m_uid.ID)) continue;
            float d = (c.transform.position - p.At).sqrMagnitude;
            // 36 is 6 m squared. The nearest creature within 6 m of where the quest creature was
            // made wins, and the strict test keeps the first one found on a tie.
            if (d > 36f || d >= best) continue;
            found = c;
            best = d;
        }
        if (!found) return false;
        Remember(q, key, found.gameObject);
        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": '" + key + "' was swapped for '" + Utils.GetPrefabName(found.gameObject) + "' by another mod right after spawning, the new creature counts as the quest creature.");
        return true;
    }

    /// <summary>The creatures within 20 m, with their ids, for the log</summary>
    private static string NearbyNames(Vector3 at)
    {
        List<string> names = new();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c.IsPlayer()) continue;
            if ((c.transform.position - at).sqrMagnitude > 400f) continue;
            ZDO zdo = c.GetComponent<ZNetView>()?.GetZDO();
            names.Add(Utils.GetPrefabName(c.gameObject) + (zdo != null ? "#" + zdo.m_uid.UserID + ";" + zdo.m_uid.ID : ""));
        }
        return names.Count != 0 ? string.Join(", ", names.Take(12)) : "nothing";
    }

    /// <summary>Open ground around center on the surface, 9-18 m out first and then 4-9 m, with room for a big creature and at least away from keepFrom</summary>
    private static bool OutsideSpot(Vector3 center, Vector3 keepFrom, float away, out Vector3 spot)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain");
        // The far ring from 9 to 18 m is tried first, 60 times; the near ring from 4 to 9 m is
        // tried only when it fails.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < 60; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                float dist = pass == 0 ? UnityEngine.Random.Range(9f, 18f) : UnityEngine.Random.Range(4f, 9f);
                if (!Physics.Raycast(center + dir * dist + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 80f, mask)) continue;
                // A hit more than 1.5 m from the terrain height is on a rock or a roof and is
                // skipped.
                if (Mathf.Abs(hit.point.y - ZoneSystem.instance.GetGroundHeight(hit.point)) > 1.5f) continue;   // on a rock or a roof, not the ground
                // The capsule is 1.3 m wide and reaches from 1.6 m to 4.8 m above the ground, room
                // for a large body such as the troll.
                if (Physics.CheckCapsule(hit.point + Vector3.up * 1.6f, hit.point + Vector3.up * 4.8f, 1.3f, mask)) continue;
                if ((hit.point - keepFrom).magnitude < away) continue;
                spot = hit.point + Vector3.up * 0.4f;
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether p is free (nothing at 0.4 m above it) and has a floor within reach below</summary>
    internal static bool SpotIsReal(Vector3 p)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        // The sphere is 0.3 m wide at 0.4 m above p; the downward ray from 1 m above reaches 2.5 m
        // below p.
        if (Physics.CheckSphere(p + Vector3.up * 0.4f, 0.3f, mask, QueryTriggerInteraction.Ignore)) return false;
        return Physics.Raycast(p + Vector3.up * 1f, Vector3.down, 3.5f, mask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>Watches whether the player stepped into a dungeon from near the quest's door (or its target when no door is known) and records it as "in"</summary>
    internal static void WatchEntry(Player player, QuestDef q)
    {
        if (!q.Objectives.Any(x => x.Kind == ObjectiveKind.EnterDungeon || x.InDungeon)) return;
        // A different player object clears the entry state, so nothing carries over from one
        // player to another.
        if (entryPlayer != player) { entryPlayer = player; wasOutside = false; entryJudged.Clear(); }
        if (!player.InInterior())
        {
            wasOutside = true;
            lastOutside = player.transform.position;
            entryJudged.Clear();
            // only written when it changes, not every second the player is outside
            if (QuestProgress.Var(q, "in") != null) QuestProgress.SetVar(q, "in", null);
            return;
        }
        // The entry is judged once per quest per stay inside, and only after the player was seen
        // outside. A player who loads in already inside is never judged.
        if (!wasOutside || !entryJudged.Add(q.Id)) return;
        Vector2? door = QuestProgress.Vec(q, "d"), target = door ?? QuestProgress.Vec(q, "t");
        // Distances are measured flat (x,z). A known door must be within DoorReach, 20 m, of the
        // last position outside; the target only needs to be within 60 m.
        bool inPlace = target != null && QuestObjectives.Flat(new Vector3(target.Value.x, 0f, target.Value.y), lastOutside) <= (door != null ? DoorReach : 60f);
        QuestProgress.SetVar(q, "in", inPlace ? "1" : null);
    }

    /// <summary>
    /// When the player stands near the marked place, everything around it has loaded and there is still no dungeon door within
    /// 60 m for five seconds, the dungeon is not there: the quest is reset and a new dungeon is asked for.
    /// </summary>
    internal static void WatchGone(Player player, QuestDef q, int step)
    {
        bool garvinia = q.Id == "garvinia_01_man_who_came_back" || q.Id == "garvinia_04_name_on_stone";
        bool mokra = q.Id == "mokra_03_who_slept";
        // Only these quests can be reset. They are checked only while outside, up to step 2 (step
        // 3 for the name-on-stone quest), and at most once a second.
        if (q.Id != GhostQuest && q.Id != "midka_q2_miki" && q.Id != "rudy_05_hunted" && !garvinia && !mokra
            || step > (q.Id == "garvinia_04_name_on_stone" ? 3 : 2) || player.InInterior() || Time.time < nextGone) return;
        nextGone = Time.time + 1f;
        Vector2? tp = QuestProgress.Vec(q, "t");
        // A known door means the dungeon was found, so the gone timer stops.
        if (tp == null || QuestProgress.Var(q, "d") != null || ZNetScene.instance == null) { goneSince = -1f; return; }
        Vector3 tgt = new Vector3(tp.Value.x, 0f, tp.Value.y);
        if (QuestObjectives.Flat(tgt, player.transform.position) > 60f) { goneSince = -1f; return; }
        // Nothing here counts until the whole surface around the spot has loaded
        for (int ax = -1; ax <= 1; ax++)
        for (int az = -1; az <= 1; az++)
            if (!ZNetScene.instance.IsAreaReady(tgt + new Vector3(ax * 64f, 0f, az * 64f))) { goneSince = -1f; return; }
        // A door on the surface leading down into a dungeon near the place means the dungeon is there
        foreach (Teleport teleport in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
        {
            if (!teleport || teleport.m_targetPoint == null) continue;
            Vector3 pp = teleport.transform.position;
            // A surface door stands at or below 3000 m and leads to a target point above 3000 m;
            // any other teleport is skipped.
            if (pp.y > 3000f || teleport.m_targetPoint.transform.position.y <= 3000f) continue;
            if (QuestObjectives.Flat(tgt, pp) <= 60f) { goneSince = -1f; return; }
        }
        // The first miss only starts the clock. Any door seen or area unloaded on a later pass
        // sets goneSince back to -1, so five unbroken seconds are needed.
        if (goneSince < 0f) { goneSince = Time.time; return; }
        if (Time.time - goneSince < 5f) return;
        goneSince = -1f;
        int fails = 0;
        // A missing or unreadable skip count reads as 0.
        int.TryParse(QuestProgress.Var(q, "skip"), out fails);
        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no dungeon door within " + 60f.ToString("F0") + " m of the marked place " + tp.Value + " (all of it loaded): this dungeon is not there, asking for the next one (" + (fails + 1) + " gone so far).");
        QuestProgress.SetVar(q, "skip", (fails + 1).ToString());
        QuestProgress.SetVar(q, "t", null);
        QuestProgress.SetVar(q, "d", null);
        QuestProgress.SetVar(q, "in", null);
        if (garvinia || mokra)
        {
            QuestProgress.SetVar(q, "isite", null);   // the place and its ground are mapped again from scratch
            QuestProgress.SetVar(q, "native", null);
        }
        if (QuestProgress.Var(q, "troll") != null)
        {
            QuestObjectives.Despawn(q, "troll");
            QuestProgress.SetVar(q, "troll.seen", null);
        }
        // Per-objective counters and timers are cleared before the step goes back to 0, so the new
        // dungeon starts clean.
        for (int j = 0; j < q.Objectives.Count; j++)
        {
            QuestProgress.SetVar(q, "c" + j, null);
            QuestProgress.SetVar(q, "ti" + j, null);
        }
        QuestProgress.SetStep(q, 0);
        player.Message(MessageHud.MessageType.Center, Tr.T("This dungeon is gone. Another one is marked on your map."));
        // The player is told first, then a new dungeon is asked for, with the raised skip count
        // already saved.
        QuestFind.AskAgain(q);
    }

    /// <summary>Spots for quest ghosts: level spots first, then room spots 10 m or more away, then copies around the furthest free spot if still too few</summary>
    private static List<Vector3> GhostSpots(Player player, int count, int atLeast)
    {
        List<Vector3> spots = LevelSpots(player, count);
        if (spots.Count >= atLeast) return spots;
        foreach (Vector3 s in FurtherRoomSpots(player, 10f))
        {
            if (spots.Count >= count) break;
            if (!spots.Any(x => (x - s).sqrMagnitude < 8f * 8f)) spots.Add(s);
        }
        if (spots.Count < atLeast && FarthestFree(player, out Vector3 far) && (far - player.transform.position).magnitude >= 10f)
        {
            for (int k = 0; spots.Count < atLeast; k++)
                spots.Add(far + Quaternion.Euler(0f, k * 120f, 0f) * Vector3.forward * 0.8f);
        }
        return spots;
    }

    /// <summary>Near the quest target, records the nearest surface door into a dungeon within 60 m as the quest's door</summary>
    internal static void WatchDoor(Player player, QuestDef q)
    {
        // The door is recorded once; searching starts only within 150 m of the target and then
        // runs every 2 s.
        if (player.InInterior() || Time.time < nextDoor || QuestProgress.Var(q, "d") != null) return;
        if (!q.Objectives.Any(x => x.Kind == ObjectiveKind.EnterDungeon || x.InDungeon)) return;
        Vector2? tp = QuestProgress.Vec(q, "t");
        if (tp == null) return;
        Vector3 target = new Vector3(tp.Value.x, 0f, tp.Value.y);
        if (QuestObjectives.Flat(target, player.transform.position) > 150f) return;
        nextDoor = Time.time + 2f;
        Teleport door = null;
        // Only doors within 60 m of the target can be taken, and the nearest one wins.
        float best = 60f;
        foreach (Teleport t in UnityEngine.Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
        {
            if (!t || t.m_targetPoint == null) continue;
            Vector3 pp = t.transform.position;
            // The same height test as in WatchGone: the door stands at or below 3000 m and its
            // target point lies above 3000 m.
            if (pp.y > 3000f || t.m_targetPoint.transform.position.y <= 3000f) continue;
            float d = QuestObjectives.Flat(target, pp);
            if (d < best) { best = d; door = t; }
        }
        if (!door) return;
        Vector3 at = door.transform.position;
        QuestProgress.SetVec(q, "d", new Vector2(at.x, at.z));
        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the dungeon door is at " + at.ToString("F1") + ", " + best.ToString("F0") + " m from the quest target.");
    }

    /// <summary>Whether p lies inside one of the player's own dungeon rooms (with a little margin)</summary>
    internal static bool InOwnRoom(Player player, Vector3 p)
    {
        foreach (Room r in OwnRooms(player))
        {
            Vector3 local = Quaternion.Inverse(r.transform.rotation) * (p - r.transform.position);
            Vector3 half = new Vector3(r.m_size.x, r.m_size.y, r.m_size.z) * 0.5f;
            if (Mathf.Abs(local.x) <= half.x + 2f && Mathf.Abs(local.z) <= half.z + 2f && Mathf.Abs(local.y) <= half.y + 3f) return true;
        }
        return false;
    }

    /// <summary>A free floor spot in sight, 4-12 m ahead towards the nearest room of the player's own dungeon (or where the player faces), inside one of its rooms</summary>
    internal static bool AheadSpot(Player player, out Vector3 spot)
    {
        spot = default;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        Vector3 from = player.transform.position;
        Vector3 eye = from + Vector3.up * 1.5f;
        Vector3 aim = player.transform.forward; aim.y = 0f;
        // Towards the middle of the nearest own room when it is more than 3 m away
        List<Room> rooms = OwnRooms(player);
        if (rooms.Count > 0)
        {
            // The aim turns to the nearest room only when it lies more than 3 m away (9 squared)
            // flat; otherwise the player's facing is used.
            Vector3 toRoom = rooms.OrderBy(r => (r.transform.position - from).sqrMagnitude).First().transform.position - from;
            toRoom.y = 0f;
            if (toRoom.sqrMagnitude > 9f) aim = toRoom;
        }
        // Looking straight up or down leaves a near-zero flat facing, so Vector3.forward stands in
        // to keep Normalize defined.
        if (aim.sqrMagnitude < 0.01f) aim = Vector3.forward;
        aim.Normalize();
        // Middle distances are tried first and straight ahead before the sides, so the first spot
        // that passes lies close to the aim.
        foreach (float d in new[] { 6f, 8f, 5f, 10f, 4f, 12f })
        foreach (float a in new[] { 0f, 15f, -15f, 30f, -30f })
        {
            Vector3 dir = Quaternion.Euler(0f, a, 0f) * aim;
            if (!FloorBelow(from + dir * d + Vector3.up * 3f, 8f, from.y - 3f, from.y + 3f, out Vector3 col)) continue;
            if (Physics.CheckCapsule(col + Vector3.up * 1f, col + Vector3.up * 2.5f, 0.6f, mask)) continue;
            if (Physics.Linecast(eye, col + Vector3.up * 1.5f, mask)) continue;
            if (!InOwnRoom(player, col)) continue;
            spot = col + Vector3.up * 0.2f;
            return true;
        }
        return false;
    }

    /// <summary>The trolls quest: the quest troll outside at the cave entrance, and Miki's remains and letter inside the cave</summary>
    internal static void Troll(Player player, QuestDef q, int step)
    {
        Vector2? tp = QuestProgress.Vec(q, "t");
        if (tp == null) return;
        Vector3 target = new Vector3(tp.Value.x, 0f, tp.Value.y);
        Vector2? dp = QuestProgress.Vec(q, "d");
        Vector3 door = dp != null ? new Vector3(dp.Value.x, 0f, dp.Value.y) : target;

        // Back outside without the letter: noted, so the remains are checked again on the way back in
        if (step >= 3 && step <= 4 && !player.InInterior() && QuestProgress.Var(q, "read") == null && QuestObjectives.ItemCount("IT_MikiLetter") == 0)
            QuestProgress.SetVar(q, "left", "1");

        if (step >= 1 && step <= 3 && !player.InInterior() && dp != null
            && QuestObjectives.Flat(door, player.transform.position) <= 100f)
        {
            if (QuestProgress.Var(q, "troll") == null)
            {
                // A troll is spawned only within 60 m of the door, and at most once in 20 s. It is
                // placed at least 10 m from the player.
                if (QuestObjectives.Flat(door, player.transform.position) <= 60f && Time.time - trollAt > 20f)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab("Troll");
                    Vector3 ground = new Vector3(door.x, ZoneSystem.instance.GetGroundHeight(door), door.z);
                    if (prefab && OutsideSpot(ground, player.transform.position, 10f, out Vector3 spot))
                    {
                        GameObject go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                        Character c = go.GetComponent<Character>();
                        if (c) c.SetLevel(3);                                 // level 3 is 2 stars
                        if (QuestProgress.TakenAgain(q))
                        {
                            QuestLoot.NoDrops(go);   // taken again after an abort: the troll leaves no loot this time
                            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": taken again after an abort, this quest troll leaves no loot.");
                        }
                        Remember(q, "troll", go);
                        trollAt = Time.time;
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": quest troll (2 stars) spawned at the cave entrance " + spot.ToString("F1") + ", target " + tp.Value + ", player " + player.transform.position.ToString("F0") + ".");
                    }
                    else if (Time.time > nextWarn)
                    {
                        nextWarn = Time.time + 10f;
                        Plugin.Instance.LoggerGarden("Quest " + q.Id + ": no free ground at the cave entrance " + 10f.ToString("F0") + " m or more from the player yet, retrying.");
                    }
                }
            }
            else
            {
                QuestObjectives.MarkSeen(q, "troll");
                // A quest troll that vanished before it was ever seen is spawned again, as long as respawns are still allowed
                if (QuestProgress.Var(q, "troll.seen") == null && QuestObjectives.Gone(q, "troll") && !QuestObjectives.AllowRespawn(q, "troll", 3))
                    QuestProgress.SetVar(q, "troll.seen", "1");
                else if (QuestProgress.Var(q, "troll.seen") == null && QuestObjectives.Gone(q, "troll"))
                {
                    // Clearing "troll" lets the spawn branch above make a new one on a later pass.
                    QuestProgress.SetVar(q, "troll", null);
                    Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the quest troll vanished right after spawning, spawning it again.");
                }
            }
        }

        // Leaving the dungeon or the step range also clears the search timer, so the 30 s help
        // starts again next time.
        if (step < 2 || step > 4 || !Settled(player) || !QuestObjectives.InTargetDungeon(player, q, 120f)) { searching = -1f; return; }
        // The world has to be loaded before an object inside it can be judged
        if (!QuestObjectives.WorldKnown()) return;
        // Remains saved outside the cave's zone are placed again, once
        Vector2? rpv = QuestProgress.Vec(q, "rp");
        // The remains are moved only once (rpfix), and only while the letter has not been read or
        // carried.
        if (rpv != null && !QuestObjectives.SameZone(new Vector3(rpv.Value.x, 0f, rpv.Value.y), target) && QuestProgress.Var(q, "rpfix") == null && QuestProgress.Var(q, "read") == null && QuestObjectives.ItemCount("IT_MikiLetter") == 0)
        {
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the saved remains lie " + QuestObjectives.Flat(new Vector3(rpv.Value.x, 0f, rpv.Value.y), target).ToString("F0") + " m from the cave entrance, outside the cave: placing them again.");
            QuestObjectives.Despawn(q, "sid");
            QuestProgress.SetVar(q, "rp", null); QuestProgress.SetVar(q, "rpy", null); QuestProgress.SetVar(q, "rpfix", "1");
            if (remains.TryGetValue(q.Id, out GameObject stray) && stray) UnityEngine.Object.Destroy(stray);
            remains.Remove(q.Id);
        }
        if (QuestProgress.Var(q, "rp") == null)
        {
            if (Time.time < nextRemainsTry) return;
            nextRemainsTry = Time.time + 1.5f;
            // Far free floor in the rooms first, then the furthest free spot in sight, then around the player;
            // a spot outside the cave's zone or its rooms is replaced by one ahead of the player
            Vector3 rs;
            // After a refused spot, the far-floor search is skipped and the player's own floor is
            // used straight away.
            if (!mikiRefused && (InteriorFarSpot(player, 8f, out rs) || FarthestFree(player, out rs) || AroundPlayer(player, out rs)))
            {
                // A spot outside the cave's zone or its own rooms is swapped for one ahead of the
                // player, then the farthest, then around the player.
                if (!QuestObjectives.SameZone(rs, target) || !InOwnRoom(player, rs))
                {
                    if (!AheadSpot(player, out rs) && !FarthestFree(player, out rs) && !AroundPlayer(player, out rs))
                        rs = OwnFloor(player);
                }
            }
            else rs = OwnFloor(player);
            if (!LayMiki(q, rs)) return;
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": Miki's remains and letter placed inside at " + rs.ToString("F1") + ", " + QuestObjectives.Flat(rs, target).ToString("F0") + " m from the cave entrance and " + (rs - player.transform.position).magnitude.ToString("F0") + " m from the player.");
            return;
        }
        else if (QuestProgress.Var(q, "read") == null && QuestObjectives.ItemCount("IT_MikiLetter") == 0)
        {
            // After half a minute inside without the letter, the remains move near the player, once
            if (searching < 0f) searching = Time.time;
            // The move near the player happens once (rphelp). Until then, the timer from the first
            // pass inside keeps running.
            if (Time.time - searching > 30f && QuestProgress.Var(q, "rphelp") == null && (AheadSpot(player, out Vector3 hs) || FarthestFree(player, out hs) || AroundPlayer(player, out hs)))
            {
                QuestProgress.SetVar(q, "rphelp", "1");
                QuestObjectives.Despawn(q, "sid");
                if (remains.TryGetValue(q.Id, out GameObject move) && move) UnityEngine.Object.Destroy(move);
                remains.Remove(q.Id);
                if (!LayMiki(q, hs)) return;
                player.Message(MessageHud.MessageType.Center, Tr.T("Something pale lies on the cave floor, not far from you."));
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": half a minute inside without the letter, remains and letter moved to " + hs.ToString("F1") + " near the player.");
                return;
            }
        }
        else searching = -1f;
        // Back in the cave after leaving without the letter: remains not in the player's own rooms are laid again nearby, once
        if (QuestProgress.Var(q, "left") != null && QuestProgress.Var(q, "back") == null
            && QuestProgress.Var(q, "read") == null && QuestObjectives.ItemCount("IT_MikiLetter") == 0)
        {
            // "back" is set before the check, so the re-lay is tried only once, even when no spot
            // is found.
            QuestProgress.SetVar(q, "back", "1");
            Vector2? rp = QuestProgress.Vec(q, "rp");
            // A missing or unreadable height reads as 0, which may put the stored point outside
            // every room.
            float.TryParse(QuestProgress.Var(q, "rpy"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float ry);
            bool here = rp != null && InOwnRoom(player, new Vector3(rp.Value.x, ry, rp.Value.y));
            if (!here && (AheadSpot(player, out Vector3 bs) || FarthestFree(player, out bs) || AroundPlayer(player, out bs)))
            {
                QuestObjectives.Despawn(q, "sid");
                if (remains.TryGetValue(q.Id, out var old) && old) UnityEngine.Object.Destroy(old);
                remains.Remove(q.Id);
                if (!LayMiki(q, bs)) return;
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": back in the cave, the saved remains were not in its room: remains and letter laid again at " + bs.ToString("F1") + ".");
                return;
            }
            else Plugin.Instance.LoggerGarden("Quest " + q.Id + ": back in the cave, the remains are where they were.");
        }
        Vector2? rp2 = QuestProgress.Vec(q, "rp");
        float.TryParse(QuestProgress.Var(q, "rpy"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float rpyV);
        if (rp2 == null) return;
        Vector3 rpos = new Vector3(rp2.Value.x, rpyV, rp2.Value.y);
        if (!remains.TryGetValue(q.Id, out GameObject rem) || !rem)
        {
            // The remains are only made again within 80 m flat, since rooms further off may not be
            // loaded.
            if (QuestObjectives.Flat(rpos, player.transform.position) < 80f) MakeRemains(q.Id, rpos);
        }
        // A letter that fell under its spot: the remains and the letter are laid again elsewhere
        if (QuestObjectives.Alive(q, "sid") && QuestObjectives.Fell(q, "sid"))
        {
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": the letter fell under its spot, the remains and the letter are laid again.");
            QuestObjectives.Despawn(q, "sid");
            // Dropping the spot makes the next pass choose again; mikiRefused sends it straight to
            // OwnFloor.
            mikiRefused = true;   // the same spot would fail again: the fallback is used next
            DropMiki(q);
            return;
        }
        if (step >= 2 && QuestProgress.Var(q, "read") == null && QuestObjectives.ItemCount("IT_MikiLetter") == 0 && !QuestObjectives.Alive(q, "sid")
            && QuestObjectives.Flat(rpos, player.transform.position) < 80f
            && !QuestObjectives.SpawnAt(q, "sid", "IT_MikiLetter", LetterBeside(rpos), false))
        {
            mikiRefused = true;   // the letter could not be spawned here: the fallback is used next
            DropMiki(q);
        }
    }

    /// <summary>Saves the spot and lays the remains with the quest's letter beside them</summary>
    private static bool LayMiki(QuestDef q, Vector3 at)
    {
        QuestProgress.SetVec(q, "rp", new Vector2(at.x, at.z));
        // "R" with the invariant culture writes a height that float.TryParse reads back the same,
        // whatever the player's locale.
        QuestProgress.SetVar(q, "rpy", at.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        MakeRemains(q.Id, at);
        // The remains stay even when the letter fails; DropMiki then removes them and forgets the
        // spot.
        if (QuestObjectives.SpawnAt(q, "sid", "IT_MikiLetter", LetterBeside(at), false))
        {
            mikiRefused = false;
            return true;
        }
        mikiRefused = true;
        DropMiki(q);
        return false;
    }

    /// <summary>Forgets the remains spot and removes the remains, so the next pass looks again</summary>
    private static void DropMiki(QuestDef q)
    {
        QuestProgress.SetVar(q, "rp", null);
        QuestProgress.SetVar(q, "rpy", null);
        if (remains.TryGetValue(q.Id, out var old) && old) UnityEngine.Object.Destroy(old);
        remains.Remove(q.Id);
    }

    // Since when the player has been inside without the letter
    private static float searching = -1f;

    /// <summary>The surface under the player, or the player's own position when there is none</summary>
    private static Vector3 OwnFloor(Player player)
    {
        Vector3 p = player.transform.position;
        return QuestObjectives.Surface(p, out Vector3 under, out _) ? under + Vector3.up * 0.2f : p;
    }

    private static Vector3 LetterBeside(Vector3 rpos)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
        // The five offsets around the remains are tried in order; the last, 0.35 m straight above,
        // is the body itself.
        foreach (Vector3 off in new[] { new Vector3(0.8f, 0.3f, 0.4f), new Vector3(-0.8f, 0.3f, 0.4f), new Vector3(0.4f, 0.3f, -0.9f), new Vector3(-0.4f, 0.3f, -0.9f), new Vector3(0f, 0.3f, 1f), new Vector3(0f, 0.35f, 0f) })
        {
            Vector3 p = rpos + off;
            if (Physics.CheckSphere(p, 0.22f, mask, QueryTriggerInteraction.Ignore)) continue;   // a wall or another body where the letter was meant to lie
            // The letter is placed only where floor lies within 1.2 m below, so it does not hang
            // over a drop.
            if (Physics.Raycast(p, Vector3.down, 1.2f, mask, QueryTriggerInteraction.Ignore)) return p;
        }
        return rpos + Vector3.up * 0.35f;   // nothing free around: it lies on the remains
    }

    /// <summary>Makes the remains at pos: copied from a remains prefab when one is found, else built from simple bone shapes</summary>
    private static void MakeRemains(string questId, Vector3 pos)
    {
        // Only one remains object per quest: any older one is destroyed first.
        if (remains.TryGetValue(questId, out GameObject old) && old) UnityEngine.Object.Destroy(old);
        GameObject root = new GameObject("IT Miki's remains");
        root.transform.position = pos;
        root.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

        GameObject prefab = QuestItems.FindRemainsPrefab();
        if (prefab && QuestItems.CopyMeshes(prefab, root.transform, 1f))
        {
            remains[questId] = root;
            return;
        }
        Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
        // Standard may be missing from a build; the sprite shader is the fallback.
        Material mat = new Material(shader) { color = new Color(0.86f, 0.82f, 0.7f) };
        void Part(PrimitiveType type, Vector3 local, Vector3 scale, Vector3 euler)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // DestroyImmediate removes the collider at once, so nothing in this frame stands on
            // the bones or blocks the letter's sphere test.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = local;
            go.transform.localScale = scale;
            go.transform.localEulerAngles = euler;
            go.GetComponent<Renderer>().sharedMaterial = mat;
        }
        Part(PrimitiveType.Sphere, new Vector3(0f, 0.12f, 0.55f), new Vector3(0.22f, 0.2f, 0.24f), Vector3.zero);     // skull
        Part(PrimitiveType.Capsule, new Vector3(0f, 0.06f, 0f), new Vector3(0.12f, 0.5f, 0.12f), new Vector3(90f, 0f, 0f)); // spine
        for (int s = -1; s <= 1; s++)
        {
            Part(PrimitiveType.Capsule, new Vector3(0.18f, 0.08f, s * 0.16f), new Vector3(0.05f, 0.2f, 0.05f), new Vector3(0f, 0f, 60f));
            Part(PrimitiveType.Capsule, new Vector3(-0.18f, 0.08f, s * 0.16f), new Vector3(0.05f, 0.2f, 0.05f), new Vector3(0f, 0f, -60f));
        }
        Part(PrimitiveType.Capsule, new Vector3(0.35f, 0.05f, -0.35f), new Vector3(0.06f, 0.4f, 0.06f), new Vector3(80f, 20f, 0f));
        Part(PrimitiveType.Capsule, new Vector3(-0.3f, 0.05f, -0.5f), new Vector3(0.06f, 0.4f, 0.06f), new Vector3(85f, -30f, 0f));
        Part(PrimitiveType.Capsule, new Vector3(0.5f, 0.05f, 0.2f), new Vector3(0.05f, 0.3f, 0.05f), new Vector3(75f, 70f, 0f));
        remains[questId] = root;
    }

    /// <summary>Counts Ectoplasm picked up while the ghost quest is active</summary>
    internal static void EctoTaken(int n)
    {
        QuestDef q = QuestCatalog.Get(GhostQuest);
        // Pickups count only while the quest is active, and never for zero or a negative amount.
        if (q == null || n <= 0 || QuestProgress.GetState(q) != QuestState.Active) return;
        int.TryParse(QuestProgress.Var(q, "ecto"), out int had);
        QuestProgress.SetVar(q, "ecto", (had + n).ToString());
    }

    /// <summary>On abort: the Ectoplasm picked up in this run is taken back from the backpack, as far as it is still there</summary>
    internal static void EctoBack(QuestDef q)
    {
        int.TryParse(QuestProgress.Var(q, "ecto"), out int picked);
        // No more is taken back than is carried now, so Ectoplasm used up meanwhile is not owed.
        int take = Mathf.Min(picked, QuestObjectives.ItemCount("Ectoplasm"));
        if (take > 0) QuestObjectives.Take("Ectoplasm", take);
        Plugin.Instance.LoggerGarden("Quest " + q.Id + " aborted: " + take + " Ectoplasm of its ghosts taken from the backpack (" + picked + " picked up in this run).");
    }

    /// <summary>
    /// The ghost quest: three quest ghosts (plus a stronger spare) that drop Ectoplasm, spawned again when they vanish before being
    /// met or die out of range, and replaced while fewer than three ghosts and Ectoplasm are around.
    /// </summary>
    internal static void Ghosts(Player player, QuestDef q, int step)
    {
        if (step < 3 || step > 4 || !Settled(player) || !QuestObjectives.InTargetDungeon(player, q, 120f)) return;
        GameObject ecto = ZNetScene.instance.GetPrefab("Ectoplasm");
        GameObject ghost = ZNetScene.instance.GetPrefab("Ghost");
        if (!ecto || !ghost) return;

        // First pass: the three quest ghosts and a spare
        if (QuestProgress.Var(q, "ghosts") == null)
        {
            if (Time.time < nextGhostTry) return;
            nextGhostTry = Time.time + 2f;
            // Only the free slots are filled, so a partial earlier pass is not placed twice.
            List<string> slots = new[] { "g0", "g1", "g2" }.Where(k => QuestProgress.Var(q, k) == null).ToList();   // an earlier pass may already have placed some of them
            // One extra spot is asked for, as the spare, but only as many as the free slots are
            // required.
            List<Vector3> spots = GhostSpots(player, slots.Count + 1, slots.Count);                                 // fewer than asked for is enough, the rest come on the replenish below
            for (int i = 0; i < spots.Count; i++)
            {
                bool forQuest = i < slots.Count;   // the last one is a spare, stronger
                GameObject go = SpawnGhost(ghost, spots[i], ecto, forQuest ? 2 : 3, q.Id);
                if (forQuest) Remember(q, slots[i], go);
                Plugin.Instance.LoggerGarden("Quest " + q.Id + ": ghost " + (forQuest ? slots[i] + " (1 star, drops Ectoplasm)" : "the fourth (2 stars, drops Ectoplasm)") + " spawned at " + spots[i].ToString("F1") + ", player " + player.transform.position.ToString("F0") + ".");
            }
            // "ghosts" is set only when every free slot got a ghost; otherwise the next pass tries
            // the rest again.
            if (spots.Count >= slots.Count) QuestProgress.SetVar(q, "ghosts", "1");
            else Plugin.Instance.LoggerGarden("Quest " + q.Id + ": " + spots.Count + " spot(s) for " + slots.Count + " ghost(s) here, the rest come as the player goes on.");
            return;
        }

        foreach (string k in new[] { "g0", "g1", "g2" })
            QuestObjectives.MarkSeen(q, k);
        bool fresh(string k) => QuestProgress.Var(q, k) != null && QuestProgress.Var(q, k + ".seen") == null && QuestObjectives.Gone(q, k);
        // When respawns are used up, the vanished ghosts count as seen and the run goes on with
        // fewer.
        if (new[] { "g0", "g1", "g2" }.Any(fresh) && !QuestObjectives.AllowRespawn(q, "ghosts", 3))
        {
            foreach (string k in new[] { "g0", "g1", "g2" })
                if (QuestProgress.Var(q, k) != null && QuestProgress.Var(q, k + ".seen") == null && QuestObjectives.Gone(q, k))
                    QuestProgress.SetVar(q, k + ".seen", "1");
        }
        else if (new[] { "g0", "g1", "g2" }.Any(fresh))
        {
            // vanished before it was ever met: all three are placed again on the next pass
            foreach (string k in new[] { "g0", "g1", "g2" }) QuestProgress.SetVar(q, k, null);
            QuestProgress.SetVar(q, "ghosts", null);
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": a quest ghost vanished right after spawning, spawning them again.");
            return;
        }
        // A ghost killed out of range or by another monster is made again, one per pass at most.
        // The 2 s wait is shared with the first pass.
        if (step == 3) foreach (string k in new[] { "g0", "g1", "g2" })
        {
            if (!QuestObjectives.Dead(q, k) || !QuestKillRange.Missed(q, k)) continue;
            if (Time.time < nextGhostTry) return;
            nextGhostTry = Time.time + 2f;
            List<Vector3> again = GhostSpots(player, 1, 1);
            if (again.Count == 0) return;
            Remember(q, k, SpawnGhost(ghost, again[0], ecto, 2, q.Id));
            QuestKillRange.Tell(player);
            Plugin.Instance.LoggerGarden("Quest " + q.Id + ": ghost " + k + " died more than 100 m from the player or to another monster, spawning it again.");
            return;
        }
        if (Time.time < nextReplenish) return;
        nextReplenish = Time.time + 5f;
        // On the run: the three plus every replacement still out there
        int missing = 0;
        // Despite the name, missing counts ghosts still out there. For example, 1 ghost alive and
        // 1 Ectoplasm carried gives 3-1-1=1, so one replacement is made.
        foreach (string k in new[] { "g0", "g1", "g2" }) if (QuestProgress.Var(q, k) != null && !QuestObjectives.Gone(q, k)) missing++;
        for (int i = 0; QuestProgress.Var(q, "r" + i) != null; i++) if (!QuestObjectives.Gone(q, "r" + i)) missing++;
        if (3 - missing - QuestObjectives.ItemCount("Ectoplasm") <= 0) return;    // Ectoplasm already carried counts too
        List<Vector3> spots2 = GhostSpots(player, 1, 1);
        if (spots2.Count == 0) return;
        if (!QuestObjectives.AllowRespawn(q, "repl", 6)) return;                  // at most 6 replacements
        int n = 0;
        while (QuestProgress.Var(q, "r" + n) != null) n++;
        Remember(q, "r" + n, SpawnGhost(ghost, spots2[0], ecto, 2, q.Id));
    }

    /// <summary>A ghost at the given level that always drops exactly one Ectoplasm, tagged as the quest's loot</summary>
    private static GameObject SpawnGhost(GameObject prefab, Vector3 at, GameObject dropsEctoplasm, int level, string questId)
    {
        GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        Character c = go.GetComponent<Character>();
        if (c) c.SetLevel(level);
        if (dropsEctoplasm)
        {
            // A prefab without a drop component gets one; any existing drops are replaced, not
            // added to.
            CharacterDrop drop = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
            drop.m_drops.Clear();
            // m_levelMultiplier is off, so a higher level does not raise the drop above one.
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = dropsEctoplasm, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false });
            QuestLoot.Tag(go, questId);
        }
        return go;
    }

    /// <summary>Where and when each quest creature was made, by quest id and key</summary>
    private static readonly Dictionary<string, Placed> placed = new();
    private sealed class Placed { public Vector3 At; public float T; public bool Logged; }

    /// <summary>Every quest creature as user id;id</summary>
    private static readonly HashSet<string> tracked = new();

    /// <summary>The quests whose dungeon entry has been judged since the player was last outside</summary>
    private static readonly HashSet<string> entryJudged = new();

    private static float goneSince = -1f;
    private static bool mikiRefused;
    private static float trollAt = -100f;

    private const float TrollAway = 10f;
    private static float nextDoor;
    private const float DoorReach = 20f;
    private const float PlaceReach = 60f;
    private static Player entryPlayer;
    private static bool wasOutside;
    private static Vector3 lastOutside;
    private const float GoneReach = 60f;
    private const float GoneWait = 5f;
    private static float nextGone;
    private const float GhostAway = 10f;
}
