using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Quests;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Components;

// Finds and levels the ground a camp stands on: waits until the terrain under it is there, checks or picks a level spot,
// fills a pit it would stand in, and lays pads of the game's own terrain modifiers under its pieces and buildings.
internal static class CampGroundPad
{
    // How long, in seconds, the ground under a camp is waited for before it is given up on: long enough for the grid and
    // the terrain around it to be generated, and no longer, because a tile that never comes would hold the camp back.
    private const float GroundWait = 45f;

    /// <summary>
    /// Reads the ground height the game has generated under a point; false, with a height of zero,
    /// when there is no zone system or no ground there yet.
    /// </summary>
    internal static bool TryGround(Vector3 p, out float height)
    {
        height = 0f;
        ZoneSystem system = ZoneSystem.instance;
        return system != null && system.GetGroundHeight(p, out height);
    }

    // Waits for the terrain under a thing, and for the area round it to be ready, checking every half second.
    internal static IEnumerator WaitForGround(Transform thing)
    {
        // A first pause before any check, so a camp just placed is not judged on terrain that is
        // still being built round it.
        yield return new WaitForSeconds(2.5f);
        // Polls every half second for at most GroundWait seconds, then gives up quietly, leaving
        // the caller to go on as if the ground were there.
        for (float waited = 0f; waited < GroundWait; waited += 0.5f)
        {
            // The thing or the world can go away while this waits; stop without touching either.
            if (thing == null || ZoneSystem.instance == null) yield break;
            if (TryGround(thing.position, out _)
                && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(thing.position)))
            {
                // One more half second once the ground is found, so pieces settling on it this
                // frame are in place first.
                yield return new WaitForSeconds(0.5f);
                yield break;
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    // The height of a spot whose ground is where the spot is, for a camp saved without a height of its own.
    internal static float? GroundSpot(Vector3 spot, float savedY)
    {
        ZoneSystem system = ZoneSystem.instance;
        // A saved height over 1 m means the camp already has a height of its own; spots within 0.3
        // m of the water are never used.
        if (system == null || Mathf.Abs(savedY) > 1f || spot.y < system.m_waterLevel + 0.3f) return null;
        if (!TryGround(spot, out float ground)) return null;
        // Written as a negated comparison so a NaN ground is rejected too.
        if (!(Mathf.Abs(ground - spot.y) <= 0.6f)) return null;
        return spot.y;
    }

    // Fills a pit the camp stands in up to the lowest ground of its lip, when the pit is deep enough to matter.
    internal static void RepairPit(Vector3 spot, float lipRadius)
    {
        ZoneSystem system = ZoneSystem.instance;
        // Only the side with server authority changes terrain, so peers do not each lay their own
        // fill.
        if (system == null || !MultiplayerNetwork.IsServerAuthority) return;

        float lip = float.MaxValue;
        // The lip is the lowest of sixteen points on the ring; one point without ground abandons
        // the repair.
        for (var step = 0; step < 16; step++)
        {
            float angle = step * Mathf.PI * 2f / 16f;
            Vector3 edge = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * lipRadius;
            if (!TryGround(edge, out float ground)) return;
            lip = Mathf.Min(lip, ground);
        }

        if (!TryGround(spot, out float bottom)) return;
        // The bottom is the lowest of the centre and eight points at half the radius.
        for (var step = 0; step < 8; step++)
        {
            float angle = step * Mathf.PI * 2f / 8f;
            Vector3 inner = spot + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (lipRadius * 0.5f);
            if (!TryGround(inner, out float ground)) return;
            bottom = Mathf.Min(bottom, ground);
        }

        // Fills only a pit at least 1.5 m deep whose lip stands 0.3 m or more over the water: a
        // lip at 10 m and a bottom at 8 m is filled, one at 10 m and 9 m is not.
        if (lip < system.m_waterLevel + 0.3f || lip - bottom < 1.5f) return;
        Plugin.Log.LogDebug($"Camp ground: a pit {lip - bottom:0.0} m deep at {spot.x:0},{spot.z:0} is filled up to {lip:0.0} m.");
        // Raised half a metre inside the lip, so the fill meets the lip's own ground rather than
        // building over it.
        GroundTools.RaiseTo(spot, lipRadius - 0.5f, lip);
    }

    // The height of a spot that stands a little below its ground, as on a terrace cut into a slope.
    internal static float? TerraceSpot(Vector3 spot, float savedY)
    {
        ZoneSystem system = ZoneSystem.instance;
        if (system == null || Mathf.Abs(savedY) > 1f || spot.y < system.m_waterLevel + 0.3f) return null;
        if (!TryGround(spot, out float ground)) return null;
        float above = ground - spot.y;
        // Accepts ground from just over 0.6 m to 3.5 m above the spot; the negated comparisons
        // also reject NaN.
        if (!(above > 0.6f) || !(above <= 3.5f)) return null;
        return spot.y;
    }

    // The nearest spot round a camp whose ground is level at the camp's height and free of anything standing on it,
    // tried first with a tight tolerance and then with a looser one; none where the camp's own ground already fits.
    internal static Vector3? NearestLevelSpot(Vector3 spot, float savedY)
    {
        ZoneSystem system = ZoneSystem.instance;
        if (system == null || Mathf.Abs(savedY) > 1f || spot.y < system.m_waterLevel + 0.3f) return null;
        // Within 1.2 m of its ground the camp's own spot already fits, and there is nothing to
        // search for.
        if (!TryGround(spot, out float ground) || Mathf.Abs(ground - spot.y) <= 1.2f) return null;

        int blocking = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        // The tight tolerance is tried over every ring first, so a nearer spot that fits only
        // loosely loses to a farther one that fits tightly.
        foreach (float tolerance in new[] { 0.6f, 1.2f })
        {
            // Rings at 1.5 m steps out to 15 m, since the last ring that fits within 16 m is the
            // tenth, each with sixteen bearings.
            for (float distance = 1.5f; distance <= 16f; distance += 1.5f)
            {
                for (var step = 0; step < 16; step++)
                {
                    float angle = step * Mathf.PI * 2f / 16f;
                    Vector3 candidate = spot + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    if (!TryGround(candidate, out float height) || Mathf.Abs(height - spot.y) > tolerance
                        || height < system.m_waterLevel + 0.3f) continue;

                    bool flat = true;
                    // Level means each of four points 1.6 m away, one per quarter turn, is within
                    // 0.45 m of the candidate's ground.
                    for (var side = 0; side < 4 && flat; side++)
                    {
                        float turn = side * Mathf.PI * 0.5f;
                        Vector3 neighbour = candidate + new Vector3(Mathf.Cos(turn), 0f, Mathf.Sin(turn)) * 1.6f;
                        flat = TryGround(neighbour, out float around) && Mathf.Abs(around - height) <= 0.45f;
                    }

                    // A 1.5 m sphere held 1.6 m above the ground tests for anything standing
                    // there, with triggers ignored.
                    if (flat && !Physics.CheckSphere(new Vector3(candidate.x, height + 1.6f, candidate.z), 1.5f,
                            blocking, QueryTriggerInteraction.Ignore))
                    {
                        // Keeps the camp's height and moves only across the ground.
                        return new Vector3(candidate.x, spot.y, candidate.z);
                    }
                }
            }
        }
        return null;
    }

    // A level floor pad under each chest, pile, spawner and torch of a cave blueprint that stands low in it.
    internal static void CaveFloors(Transform blueprint, Transform parent)
    {
        string[] floored = { "loot_chest_stone", "Spawner_DraugrPile", "BonePileSpawner", "mudpile_old", "groundtorch" };
        int pads = 0;
        foreach (Transform piece in blueprint)
        {
            bool match = false;
            foreach (string name in floored) match |= piece.name.Contains(name);
            // Pieces more than 8 m up in the blueprint stand on upper floors and need no pad.
            if (!match || piece.localPosition.y > 8f) continue;
            // Five centimetres below the piece, so it rests on the floor instead of floating over
            // it.
            Level(parent, null, piece.position, piece.position.y - 0.05f, 2.6f, 2.6f);
            pads++;
        }
        Plugin.Log.LogDebug($"Camp cave: {pads} floor pad(s) level the ground under the lowest cave.");
    }

    // Levels the ground under a building on a grid of 2 m squares: the squares its colliders cover seen from above (or,
    // failing that, round its pieces), the squares they enclose, and single gaps between them.
    internal static void ObjectGround(Transform clone, Transform parent, float height)
    {
        // Only enabled, solid colliders mark a footprint; triggers would cover squares the
        // building does not stand on.
        Collider[] colliders = clone.GetComponentsInChildren<Collider>(false)
            .Where(c => c != null && c.enabled && !c.isTrigger).ToArray();
        var covered = new HashSet<(int, int)>();
        string source = "colliders";

        if (colliders.Length != 0)
        {
            Bounds bounds = colliders[0].bounds;
            foreach (Collider collider in colliders) bounds.Encapsulate(collider.bounds);
            // Rays start 1 m above the building's bounds and reach 1 m below them, so every
            // collider in its bounds is crossed.
            float top = bounds.max.y + 1f;
            float depth = top - (bounds.min.y - 1f);
            int solid = LayerMask.GetMask("Default", "static_solid", "piece", "Default_small");
            for (int x = Mathf.FloorToInt(bounds.min.x / 2f); x <= Mathf.FloorToInt(bounds.max.x / 2f); x++)
            {
                for (int z = Mathf.FloorToInt(bounds.min.z / 2f); z <= Mathf.FloorToInt(bounds.max.z / 2f); z++)
                {
                    // One ray down through the middle of each 2 m square; square (x, z) spans x*2
                    // to x*2+2 metres.
                    Vector3 above = new Vector3((x + 0.5f) * 2f, top, (z + 0.5f) * 2f);
                    foreach (RaycastHit hit in Physics.RaycastAll(above, Vector3.down, depth, solid, QueryTriggerInteraction.Ignore))
                    {
                        // Only the building's own colliders mark a square; the first one hit is
                        // enough.
                        if (hit.collider.transform.IsChildOf(clone))
                        {
                            covered.Add((x, z));
                            break;
                        }
                    }
                }
            }
        }

        if (covered.Count == 0)
        {
            source = "piece positions";
            foreach (Transform piece in clone)
            {
                // Pieces named with "Fish", in any case, are left out of the fallback footprint.
                if (piece.name.IndexOf("Fish", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int px = Mathf.FloorToInt(piece.position.x / 2f);
                int pz = Mathf.FloorToInt(piece.position.z / 2f);
                // Each piece marks its own square and the eight round it, a 6 m block.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++) covered.Add((px + dx, pz + dz));
                }
            }
            Plugin.Log.LogWarning("Camp object: no collider of the building was hit from above; the ground is levelled under the positions of its pieces.");
        }
        if (covered.Count == 0) return;

        // A frame one square wide round the footprint, so its corner is surely outside and the
        // flood can reach all the way round.
        int minX = covered.Min(c => c.Item1) - 1, maxX = covered.Max(c => c.Item1) + 1;
        int minZ = covered.Min(c => c.Item2) - 1, maxZ = covered.Max(c => c.Item2) + 1;

        // Every square reachable from the frame's corner without crossing a covered one lies outside the building.
        var outside = new HashSet<(int, int)> { (minX, minZ) };
        var open = new Queue<(int, int)>();
        open.Enqueue((minX, minZ));
        (int, int)[] steps = { (1, 0), (-1, 0), (0, 1), (0, -1) };
        while (open.Count > 0)
        {
            (int cx, int cz) = open.Dequeue();
            foreach ((int dx, int dz) in steps)
            {
                (int, int) next = (cx + dx, cz + dz);
                if (next.Item1 >= minX && next.Item1 <= maxX && next.Item2 >= minZ && next.Item2 <= maxZ
                    && !covered.Contains(next) && outside.Add(next))
                {
                    open.Enqueue(next);
                }
            }
        }

        var inside = new HashSet<(int, int)>();
        for (int x = minX; x <= maxX; x++)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                if (!outside.Contains((x, z))) inside.Add((x, z));
            }
        }
        // Inside includes the covered squares, so the difference counts only the enclosed ones.
        int enclosed = inside.Count - covered.Count;

        var squares = new HashSet<(int, int)>(inside);
        foreach ((int sx, int sz) in inside)
        {
            foreach ((int dx, int dz) in new[] { (2, 0), (0, 2) })
            {
                // Two inside squares with one square between them along x or z fill that gap:
                // (0,0) and (2,0) add (1,0).
                if (inside.Contains((sx + dx, sz + dz))) squares.Add((sx + dx / 2, sz + dz / 2));
            }
        }
        int gaps = squares.Count - inside.Count;

        int points = GarviniaGround.Fortress(parent.gameObject, squares, height);
        Plugin.Log.LogDebug($"Camp object: {colliders.Length} collider(s) ({source}) cover {covered.Count} square(s) of 2 m, "
            + $"{enclosed} inside square(s) and {gaps} gap square(s) added: {squares.Count} square(s), {squares.Count * 4} m2; "
            + $"the ground is flat at {height:0.0} m on {points} point(s) of the terrain and laid in slopes round them.");
    }

    // Levels the ground round a centre to the ground a thing stands on, when it stands on it above the water.
    internal static GameObject Level(Transform parent, GameObject old, Vector3 stand, Vector3 centre, float radius)
    {
        ZoneSystem system = ZoneSystem.instance;
        float ground = 0f;
        // Fails when the thing is more than 0.35 m off its ground or the ground is within 0.3 m of
        // the water, and then clears the old pad too.
        if (system == null || !TryGround(stand, out ground) || Mathf.Abs(stand.y - ground) > 0.35f
            || ground < system.m_waterLevel + 0.3f)
        {
            if (old != null) Object.Destroy(old);
            return null;
        }
        return Level(parent, old, centre, ground, radius, 0f);
    }

    // A terrain modifier that levels a disc to a height, smoothed out round it by how far the ground is from that height,
    // and painted with dirt when a dirt radius is given. Replaces the pad laid before.
    internal static GameObject Level(Transform parent, GameObject old, Vector3 centre, float height, float radius,
        float dirtRadius = 0f, bool exact = false)
    {
        // The old pad is always destroyed first, so a camp never holds two pads from one call.
        if (old != null) Object.Destroy(old);
        if (ZoneSystem.instance == null) return null;

        float drop = TryGround(centre, out float ground) ? Mathf.Abs(ground - height) : 0f;
        var pad = new GameObject("ImmersiveTrader_GroundPad");
        // Kept inactive while it is set up, so the modifier sees its finished settings when it
        // first acts.
        pad.SetActive(false);
        pad.transform.SetParent(parent, true);
        pad.transform.position = new Vector3(centre.x, height, centre.z);

        TerrainModifier modifier = pad.AddComponent<TerrainModifier>();
        modifier.m_sortOrder = 10;
        modifier.m_level = true;
        modifier.m_levelRadius = radius;
        modifier.m_square = false;
        modifier.m_smooth = !exact;
        // The smoothing widens with the ground's distance from the height, three times that
        // distance and between 3 and 14 m: a 2 m drop gives a 6 m rim round the disc.
        modifier.m_smoothRadius = radius + Mathf.Clamp(drop * 3f, 3f, 14f);
        modifier.m_paintCleared = dirtRadius > 0f;
        modifier.m_paintType = TerrainModifier.PaintType.Dirt;
        modifier.m_paintRadius = dirtRadius;
        modifier.m_paintHeightCheck = false;

        pad.SetActive(true);
        return pad;
    }
}
