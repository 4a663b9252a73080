/*
 * Places quest objects and routes on the world map and stores their positions through
 * QuestProgress under keys such as "tp"+i, "tc"+i, "site", "t" and "c0". Dry moves a point to
 * nearby dry, clear and gentle ground and caches the result per world. IsLand, PathDry and
 * FindLand test and search generator terrain by biome and height. BuildTrail and BuildTrailTo
 * chain points outward from a start or inward to an end, and LayBeside spreads signs around built
 * pieces near a ruin. Shared state includes the dryKnown cache, reset when the ZoneSystem instance
 * changes, and the homeSince timer behind LayBeside's wait. Random draws use the given
 * System.Random when one is passed, so a seeded lot repeats its layout, and UnityEngine.Random
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using Splatform;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestSites
{
    // --- Timing ---------------------------------------------------------
    private const float Dt = 0.25f;

    // --- Home -----------------------------------------------------------
    private static object dryWorld;
    // Everything here is plain geometry, in metres.
    internal const float HomeOff = 3f;
    /// <summary>
    /// Used twice: in LayBeside as the least flat distance from a sign to a built piece, and in
    /// IsLand as how far generator height must rise above sea level.
    /// </summary>
    private const float HomeWallMin = 1.5f;
    private const float HomeWallMax = 5f;
    /// <summary>
    /// Least flat distance between any two spots LayBeside picks; KeepsApart applies it.
    /// </summary>
    private const float HomeApart = 4f;
    /// <summary>
    /// Radius of the sphere, centred 1.4 m above a candidate spot, that must touch no solid for
    /// LayBeside to use the spot.
    /// </summary>
    private const float HomeClear = 1.2f;
    private const float HomeBare = 10f;
    /// <summary>
    /// Radius of the piece search around the ruin, and of the grid scan when at least one built
    /// piece was found.
    /// </summary>
    private const float HomeReach = 16f;
    /// <summary>
    /// Seconds LayBeside keeps returning false, counted from its first shortfall, before it fills
    /// missing spots by the free-ground rule.
    /// </summary>
    private const float HomeWait = 10f;

    // --- The state of a site to lay --------------------------------------
    private static bool checkedEntry;
    internal const float FloorWait = 10f;
    internal const float LaidLook = 0.25f;
    private const float FloorFell = 0.7f;
    private static float floorLooked;

    // --- Doors of a place -----------------------------------------------
    internal const float FoundWithin = 20f;
    /// <summary>
    /// Spots no farther than this from a wall are preferred, in random order; farther spots are
    /// used afterwards, nearest first.
    /// </summary>
    private const float HomePlace = 5f;
    private const float TraceHelp = 20f;
    private const float TracePulse = 60f;
    private const float TraceSteep = 30f; // highest slope of a piece of a quest
    internal const float MarkRadius = 1f;
    private const float PulseRange = 40f;
    private static float nextPulse;
    /// <summary>
    /// Spacing between the five traces of the broken trail quest.
    /// </summary>
    private const float StagOn = 50f;
    private const float ExposedTar = 0.35f;
    private const float WantedTar = 0.45f;
    private static LiquidVolume tarCache;
    internal const float AnyKillReach = 80f;
    private const float AnyShort = 5f;
    private const float AnyEvery = 20f;
    private const float ClanKeep = 10f;
    private static float nextSiteTry;
    private static float notesNext;
    private static EnvSetup fogBase;
    private static float nextRootScan;
    private const float FireAhead = 6.5f;
    private static Player decorFor;

    // === The quest's means at its place ===================================
    private static float Sea =>
        (bool)ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
    /// <summary>
    /// TryParse leaves v at 0 when the stored text does not parse as an integer, so 0 is returned
    /// then.
    /// </summary>
    private static int Int(QuestDef q, string key)
    {
        int.TryParse(QuestProgress.Var(q, key), out int v);
        return v;
    }
    /// <summary>
    /// Parsed with the invariant culture, so "1.5" reads the same in every locale; text that does
    /// not parse gives 0.
    /// </summary>
    private static float Float(QuestDef q, string key)
    {
        // Number style with the point
        float.TryParse(QuestProgress.Var(q, key),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v);
        return v;
    }

    /// <summary>
    /// Turns a map point (x, y) into a world point (x, ground height, y); the height is 0 when no
    /// ZoneSystem exists.
    /// </summary>
    private static Vector3 Ground(Vector2 p)
    {
        return new Vector3(p.x, (bool)ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(new Vector3(p.x, 0f, p.y)) : 0f, p.y);
    }

    /// <summary>
    /// Keeps x and z and replaces y with the ground height; unlike the 2D overload, it has no check
    /// for a missing ZoneSystem.
    /// </summary>
    private static Vector3 Ground(Vector3 p)
    {
        return new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z);
    }

    // === Dry ground ====================================================
    internal static Vector3 Dry(Vector3 p)
    {
        var zs = ZoneSystem.instance;
        if (!zs)
        {
            return p;
        }

        // Cached spots belong to one world, so the cache is emptied whenever a different
        // ZoneSystem instance appears.
        if (dryWorld != zs)
        {
            dryKnown.Clear();
            dryWorld = zs;
        }

        // Rounds x and z to half-metre cells and packs x in the high 32 bits and z in the low 32:
        // p = (10.3, _, -4.1) gives 21 and -8, and -8 becomes 0xFFFFFFF8 through the uint cast.
        // Points in the same cell share one answer.
        var key = ((long)Mathf.RoundToInt(p.x * 2f) << 32) ^ (uint)Mathf.RoundToInt(p.z * 2f);
        if (dryKnown.TryGetValue(key, out var d))
        {
            return d;
        }

        // Solids are tested only once the area's objects are loaded; before that, only sea level,
        // ring and slope decide.
        var solids = (bool)ZNetScene.instance && ZNetScene.instance.IsAreaReady(p);
        var q = FindDry(p, zs, solids);
        // Only an answer that was checked against solids is cached, so a guess made before the
        // area loaded is worked out again on a later call.
        if (solids)
        {
            dryKnown[key] = q;
            // sqrMagnitude above 1 means the spot moved more than 1 m; smaller nudges are not
            // logged.
            if ((q - p).sqrMagnitude > 1f)
            {
                Plugin.Instance.LoggerGarden($"Quest object moved from {p:F1} to {q:F1} ({QuestObjectives.Flat(q, p):F0} m): the first spot was under water or blocked.");
            }
        }

        return q;
    }

    /// <summary>
    /// Searches with no ring, so any distance is allowed, and discards whether a first-choice spot
    /// was found.
    /// </summary>
    private static Vector3 FindDry(Vector3 p, ZoneSystem zs, bool solids, float steep = 90f)
    {
        return FindDry(p, zs, solids, steep, null, 0f, out _);
    }

    /// <summary>
    /// Tries p itself, then rings 2 to 40 m out in 2 m steps with 16 spokes each, over three passes
    /// of looser rules. found is true only for p or a first-pass spot. When nothing is dry within
    /// the ring, it returns p or the ring centre raised just above sea level.
    /// </summary>
    private static Vector3 FindDry(Vector3 p, ZoneSystem zs, bool solids, float steep, Vector2? ring, float reach,
        out bool found)
    {
        const float SpawnMargin = 0.45f; // over the sea
        const float SpawnClear = 0.8f; // clear radius over a spot
        const float Spokes = 16f;

        found = true;
        var sea = Sea + SpawnMargin;
        var solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

        // With no ring every point passes; otherwise a point must lie within reach of the ring
        // centre on the flat map.
        bool In(float x, float z) =>
            !ring.HasValue || Vector2.Distance(ring.Value, new Vector2(x, z)) <= reach;
        // The sphere of radius 0.8 is centred 1.1 m above the ground, so its bottom sits 0.3 m up
        // and the ground itself is not hit. When solids are not checked every spot counts as free.
        bool Free(float x, float j, float z) =>
            !solids || !Physics.CheckSphere(new Vector3(x, j + SpawnClear + 0.3f, z), SpawnClear,
                solidMask, QueryTriggerInteraction.Ignore);
        // Compares the ground 1 m away in four directions with the spot's height k. With steep 30
        // the allowed rise is tan 30° ≈ 0.58 m per metre. A steep of 90 or more skips the test.
        bool Gentle(float x, float k, float z)
        {
            if (steep >= 90f)
            {
                return true;
            }

            var rise = Mathf.Tan(steep * Mathf.Deg2Rad);
            for (var e = 0; e < 4; e++)
            {
                // e = 0..3 gives the offsets (1,0), (-1,0), (0,1) and (0,-1).
                var a = e == 0 ? 1f : e == 1 ? -1f : 0f;
                var b = e == 2 ? 1f : e == 3 ? -1f : 0f;
                if (Mathf.Abs(zs.GetGroundHeight(new Vector3(x + a, 0f, z + b)) - k) > rise)
                {
                    return false;
                }
            }

            return true;
        }

        var center = zs.GetGroundHeight(p);
        // p is returned as given, with its own y and not the ground height, when it already passes
        // every test.
        if (center >= sea && In(p.x, p.z) && Free(p.x, center, p.z) && Gentle(p.x, center, p.z))
        {
            return p;
        }

        // Pass 0 needs free and gentle ground, pass 1 drops the free test, and pass 2 takes any
        // dry spot inside the ring.
        for (var pass = 0; pass < 3; pass++)
        {
            for (var r = 2f; r <= 40f; r += 2f)
            {
                for (var i = 0; i < 16; i++)
                {
                    // Sixteen spokes, 22.5° apart, starting at +x.
                    var a = i / Spokes * Mathf.PI * 2f;
                    var c = new Vector3(p.x + Mathf.Cos(a) * r, 0f, p.z + Mathf.Sin(a) * r);
                    var h = zs.GetGroundHeight(c);
                    if (h < sea || !In(c.x, c.z))
                    {
                        continue;
                    }

                    if (pass < 1 && !Free(c.x, h, c.z))
                    {
                        continue;
                    }

                    if (pass == 2 || Gentle(c.x, h, c.z))
                    {
                        found = pass == 0;
                        return new Vector3(c.x, h, c.z);
                    }
                }
            }
        }

        found = false;
        if (!In(p.x, p.z))
        {
            p = new Vector3(ring.Value.x, p.y, ring.Value.y);
        }

        // Last resort: keeps x and z, and y is raised to at least 0.05 m above the sea, which is
        // 30 when no ZoneSystem exists.
        return new Vector3(p.x, Mathf.Max(p.y, Sea + 0.05f), p.z);
    }

    // === A biome of the world's map ======================================
    private static Heightmap.Biome ParseBiome(string name) =>
        string.IsNullOrEmpty(name) ? Heightmap.Biome.None :
            (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name);
    /// <summary>
    /// Uses generator height, so it works on unloaded land. It returns false without a world
    /// generator, rejects points whose GroundRank for the biome exceeds rank, and with biome None
    /// only the height rule applies.
    /// </summary>
    internal static bool IsLand(Vector2 p, Heightmap.Biome biome, float round = 0f, int rank = 1)
    {
        var wg = WorldGenerator.instance;
        if (wg is null)
        {
            return false;
        }

        if (biome != Heightmap.Biome.None && QuestFind.GroundRank(p, biome, round) > rank)
        {
            return false;
        }

        return wg.GetHeight(p.x, p.y) >= Sea + HomeWallMin;
    }

    // === Terrain between two points ======================================
    internal static bool PathDry(Vector2 a, Vector2 b)
    {
        var wg = WorldGenerator.instance;
        if (wg is null)
        {
            return false;
        }

        // Samples about every 8 m, with at least two steps, both ends included: a 50 m segment
        // gives ceil(6.25) = 7 steps and 8 samples. Each sample must be at least 0.6 m above sea
        // level.
        var steps = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(a, b) / 8f));
        for (var i = 0; i <= steps; i++)
        {
            var q = Vector2.Lerp(a, b, (float)i / steps);
            if (wg.GetHeight(q.x, q.y) < Sea + 0.6f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same sampling as PathDry, but every sample must reach the given floor height instead of a
    /// margin over the sea.
    /// </summary>
    internal static bool PathAbove(Vector2 a, Vector2 b, float floor)
    {
        var wg = WorldGenerator.instance;
        if (wg is null)
        {
            return false;
        }

        var steps = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(a, b) / 8f));
        for (var i = 0; i <= steps; i++)
        {
            var q = Vector2.Lerp(a, b, (float)i / steps);
            if (wg.GetHeight(q.x, q.y) < floor)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares the centre with eight points on the circle at 45° steps (i = 8 lands on 0°). It
    /// returns true when the spread of generator heights is no more than maxDelta, and also when
    /// there is no world generator.
    /// </summary>
    private static bool FlatEnough(Vector2 p, float radius, float maxDelta)
    {
        var wg = WorldGenerator.instance;
        if (wg is null)
        {
            return true;
        }

        var lo = float.MaxValue;
        var hi = float.MinValue;
        for (var i = 0; i < 9; i++)
        {
            var q = i == 0 ? p : p + new Vector2(Mathf.Cos(i * Mathf.PI / 4f), Mathf.Sin(i * Mathf.PI / 4f)) * radius;
            var z = wg.GetHeight(q.x, q.y);
            lo = Mathf.Min(lo, z);
            hi = Mathf.Max(hi, z);
        }

        return hi - lo <= maxDelta;
    }

    // === Land of a biome around a point ==================================
    private static Vector2? FindLand(Vector2 from, float minR, float maxR, Heightmap.Biome biome,
        bool dry = true, System.Random lot = null, Func<Vector2, bool> ok = null, float round = 0f)
    {
        float Draw() => lot != null ? (float)lot.NextDouble() : UnityEngine.Random.value;
        // Rank groups in order: biome None uses only rank 1; a positive round tries ranks 0 and 1,
        // then 2; otherwise it tries 1, then 2.
        int[][] ranks = biome == Heightmap.Biome.None
            ? new[] {new[] {1}}
            : round > 0f
                ? new[] {new[] {0, 1}, new[] {2}}
                : new[] {new[] {1}, new[] {2}};
        foreach (var rankGroup in ranks)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var scale in new[] {1f, 2f, 4f, 8f})
                {
                    var near = scale > 1f ? minR * 0.5f : minR;
                    var far = maxR * scale;
                    foreach (var rankSpot in rankGroup)
                    {
                        for (var i = 0; i < 900; i++)
                        {
                            var a = Draw() * Mathf.PI * 2f;
                            // The distance is drawn uniformly between near and far, not uniformly
                            // over area.
                            var p = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (near + (far - near) * Draw());
                            if (p.magnitude >= 9000f ||
                                !IsLand(p, biome, round, rankSpot))
                            {
                                continue;
                            }

                            if (ok is not null && !ok(p))
                            {
                                continue;
                            }

                            if (pass == 1 || !dry || PathDry(from, p))
                            {
                                // Logs only a find that is not first choice: a widened search, a
                                // path that is not dry, an edge rank, or rank 1 when a round was
                                // asked for.
                                if (scale > 1f || pass == 1 || rankSpot == 2 || (rankSpot == 1 && round > 0f))
                                {
                                    Plugin.Instance.LoggerGarden($"Quest: land of the biome found at {Vector2.Distance(from, p):F0} m" +
                                        $" (search widened x{scale}" +
                                        (pass == 1 ? ", not dry all the way" : "") +
                                        (rankSpot == 2 ? $", on the biome's edge: no zone of the {biome} was found" :
                                            rankSpot == 1 && round > 0f ? ", its circle reaches another biome's zone" : "") +
                                        ").");
                                }

                                return p;
                            }
                        }
                    }
                }
            }
        }

        return null;
    }

    // === Near a trader's camp ===========================================
    internal static bool NearCamp(Vector2 p, float r)
    {
        foreach (var td in TraderRegistry.Traders)
        {
            if (td.IsLegendary || !ItBridge.TryTraderPosition(td.Id, out var tp))
            {
                continue;
            }

            if (Vector2.Distance(p, new Vector2(tp.x, tp.z)) < r)
            {
                return true;
            }
        }

        return false;
    }

    // === A route: spots of that place ===================================
    internal static void StoreTrail(QuestDef q, List<Vector2> points)
    {
        // For this quest every trace collapses onto the first point o, and every clue onto one
        // spot l, a random distance up to HomeOff in a random direction. points must hold at least
        // one entry here.
        if (q.Id == "troldad_05_former_home")
        {
            var o = points[0]; // points are already ground of the place: not put off again
            var a = UnityEngine.Random.value * Mathf.PI * 2f;
            var l = o + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * UnityEngine.Random.Range(0f, HomeOff);
            for (var i = 0; i < points.Count; i++)
            {
                QuestProgress.SetVec(q, "tp" + i, o);
                QuestProgress.SetVec(q, "tc" + i, l);
            }

            QuestProgress.SetVec(q, "site", o);
            QuestProgress.SetVec(q, "t", o);
            QuestProgress.SetVec(q, "c0", l);
            QuestProgress.SetVar(q, "v3", "1");
            // laid is cleared; LayBeside sets it to "1" again once it has placed the signs around
            // the ruin.
            QuestProgress.SetVar(q, "laid", null);
            return;
        }

        var traceObjective = q.Objectives.FirstOrDefault(x => x.Kind == ObjectiveKind.Trail && x.Investigate);
        // Clue radius comes from the investigated trail objective, otherwise from the first
        // objective, so Objectives must not be empty.
        var r = traceObjective is not null ? traceObjective.Radius : q.Objectives[0].Radius;
        for (var i = 0; i < points.Count; i++)
        {
            QuestProgress.SetVec(q, "tp" + i, points[i]);
            QuestProgress.SetVec(q, "tc" + i, QuestFind.Offset(points[i], r));
        }

        if (q.Id == "troldad_02_dog_knows")
        {
            // For this quest the site is the last point of the route.
            QuestProgress.SetVec(q, "site", points[points.Count - 1]);
        }
    }

    // The signs and the remains of the home are laid beside the clan's place.
    private static bool LayBeside(QuestDef q, Player player)
    {
        // Depends on "t" having been stored first; without it, or without a ZoneSystem, nothing is
        // written and false is returned.
        var t = QuestProgress.Vec(q, "t");
        var zs = ZoneSystem.instance;
        if (!t.HasValue || !zs)
        {
            return false;
        }

        var ruin = Ground(t.Value);
        // Returns false and writes nothing while the ruin is more than 60 m from the player or its
        // area is not ready.
        if (QuestObjectives.Flat(ruin, player.transform.position) > 60f ||
            !QuestObjectives.CrateAreaReady(ruin))
        {
            return false;
        }

        var traceObjective = q.Objectives.FirstOrDefault(x => x.Kind == ObjectiveKind.Trail && x.Investigate);
        // n signs, 3 by default, plus one extra spot for the remains, which becomes the site.
        var n = traceObjective is not null ? traceObjective.Count : 3;
        var want = n + 1;
        var board = LayerMask.GetMask("piece");
        var solidMask = LayerMask.GetMask("piece", "static_solid", "Default", "Default_small");
        var groundMask = LayerMask.GetMask("terrain");
        // Built pieces are searched in a sphere centred 2 m above the ruin and kept only when
        // CrateBuilt accepts them.
        var walls = Physics.OverlapSphere(ruin + Vector3.up * 2f, HomeReach, board, QueryTriggerInteraction.Ignore)
            .Where(QuestObjectives.CrateBuilt).ToArray();
        var reach = walls.Length > 0 ? HomeReach : 10f;
        // cos 30° ≈ 0.866; a ground normal with a smaller y means a slope over 30°.
        var steepest = Mathf.Cos(30f * Mathf.Deg2Rad);
        var near = new List<Vector3>();
        var far = new List<KeyValuePair<float, Vector3>>();
        // Scans a 1 m grid over the square around the ruin, clipped to a circle: with reach 16, dx
        // and dz each run from -16 to 16.
        for (var dx = -reach; dx <= reach; dx++)
        for (var dz = -reach; dz <= reach; dz++)
        {
            if (dx * dx + dz * dz > reach * reach)
            {
                continue;
            }

            var w = new Vector3(ruin.x + dx, 0f, ruin.z + dz);
            if (!zs.GetGroundHeight(w, out var y) || y < Sea + 0.45f)
            {
                continue;
            }

            w.y = y;
            // The spot needs terrain hit by a ray from 3 m above, falling at most 6 m, a slope of
            // at most 30°, and no solid within HomeClear of a point 1.4 m up.
            if (!Physics.Raycast(w + Vector3.up * 3f, Vector3.down, out var hit, 6f, groundMask,
                    QueryTriggerInteraction.Ignore) || hit.normal.y < steepest ||
                Physics.CheckSphere(w + Vector3.up * 1.4f, HomeClear, solidMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            // With no walls, every spot that passes counts as near and is picked at random.
            if (walls.Length == 0)
            {
                near.Add(w);
                continue;
            }

            // Flat distance from the spot to each piece's bounds rectangle, 0 inside it. Bounds x
            // 0..4 and z 0..2 with the spot at (6, 5) give ax 2 and az 3, so √13 ≈ 3.6 m.
            var wall = float.MaxValue;
            foreach (var c in walls)
            {
                var b = c.bounds;
                var ax = Mathf.Max(Mathf.Max(b.min.x - w.x, w.x - b.max.x), 0f);
                var az = Mathf.Max(Mathf.Max(b.min.z - w.z, w.z - b.max.z), 0f);
                wall = Mathf.Min(wall, Mathf.Sqrt(ax * ax + az * az));
            }

            // Rejects spots closer than HomeWallMin to a wall, and spots with a piece overhead
            // within 8 m.
            if (wall < HomeWallMin ||
                Physics.Raycast(w + Vector3.up * 0.5f, Vector3.up, 8f, board, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            // A spot counts as sheltered, and is dropped, when on any of the axes at 0°, 45°, 90°
            // or 135° pieces lie within 10 m on both sides.
            var sheltered = false;
            for (var b = 0; b < 4 && !sheltered; b++)
            {
                var dir = Quaternion.Euler(0f, b * 45f, 0f) * Vector3.forward;
                sheltered = Physics.Raycast(w + Vector3.up, dir, 10f, board, QueryTriggerInteraction.Ignore) &&
                            Physics.Raycast(w + Vector3.up, -dir, 10f, board, QueryTriggerInteraction.Ignore);
            }

            if (sheltered)
            {
                continue;
            }

            if (wall <= HomePlace)
            {
                near.Add(w);
            }
            else
            {
                far.Add(new KeyValuePair<float, Vector3>(wall, w));
            }
        }

        var picks = new List<Vector3>();
        // Fisher–Yates shuffle, so the near spots are picked in random order.
        for (var i = near.Count - 1; i > 0; i--)
        {
            var j = UnityEngine.Random.Range(0, i + 1);
            (near[i], near[j]) = (near[j], near[i]);
        }

        foreach (var w in near)
        {
            if (picks.Count >= want)
            {
                break;
            }

            if (KeepsApart(picks, w))
            {
                picks.Add(w);
            }
        }

        // second counts the picks taken from near spots; rule, below, counts those from far spots.
        var second = picks.Count;
        foreach (var e in far.OrderBy(e => e.Key))
        {
            if (picks.Count >= want)
            {
                break;
            }

            if (KeepsApart(picks, e.Value))
            {
                picks.Add(e.Value);
            }
        }

        var rule = picks.Count - second;
        if (picks.Count < want)
        {
            // A negative homeSince means no wait is running; the first shortfall starts the
            // HomeWait clock.
            if (homeSince < 0f)
            {
                homeSince = Time.time;
            }

            if (Time.time - homeSince < HomeWait)
            {
                return false;
            }

            // Fallback: sixteen directions 22.5° apart, 8 m from the ruin, each moved by FindDry
            // with the TraceSteep limit and kept only when apart.
            for (var i = 0; picks.Count < want && i < 16; i++)
            {
                var a = i * Mathf.PI / 8f;
                var p = FindDry(Ground(new Vector2(ruin.x + Mathf.Cos(a) * 8f, ruin.z + Mathf.Sin(a) * 8f)),
                    zs, true, TraceSteep);
                if (KeepsApart(picks, p))
                {
                    picks.Add(p);
                }
            }

            // These last spots are not checked for spacing, so they can coincide.
            while (picks.Count < want)
            {
                picks.Add(FindDry(ruin, zs, true, TraceSteep));
            }
        }

        // Resets the wait so the next layout starts a fresh HomeWait.
        homeSince = -1f;

        // picks[0..n-1] become the signs and picks[n] becomes the site.
        for (var i = 0; i < n; i++)
        {
            QuestProgress.SetVec(q, "tp" + i, new Vector2(picks[i].x, picks[i].z));
        }

        QuestProgress.SetVec(q, "site", new Vector2(picks[n].x, picks[n].z));
        QuestProgress.SetVar(q, "laid", "1");
        // The third count, want - second - rule, is the number of spots placed by the fallback.
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: the {n} signs and the remains of the home stand beside the clan's place ({walls.Length} wall pieces within {HomeReach:F0} m): {second} of them {HomeWallMin:F1}-{HomePlace:F0} m from a wall (of {near.Count} such spots), {rule} further from the walls, {want - second - rule} by the rule of free ground; {string.Join(", ", picks.Select(w => FromRuin(ruin, w)))} from the middle of the place.");
        return true;
    }

    // A spot is kept only when it stands HomeApart from every spot already picked (flat distance).
    private static bool KeepsApart(List<Vector3> picks, Vector3 candidate) =>
        picks.All(p => new Vector2(p.x - candidate.x, p.z - candidate.z).magnitude >= HomeApart);

    // For the log: distance and compass direction of a spot from the middle of the ruin.
    private static string FromRuin(Vector3 ruin, Vector3 spot)
    {
        var d = new Vector2(spot.x - ruin.x, spot.z - ruin.z);
        var dirs = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        // Atan2(x, z) measures from +z toward +x. Repeat folds it into 0..360, rounding to 45°
        // gives 0..8, and % 8 turns 8 back into N. For example, d = (3, -3) gives 135°, which is
        // 3, SE.
        var i = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg, 360f) / 45f) % 8;
        return $"{d.magnitude:F1} m {dirs[i]}";
    }

    // === A route: n points at chain steps, each one inside a cone ======
    private static void BuildTrail(QuestDef q, Vector2 start, int count, float spacing,
        Heightmap.Biome biome, float keepAway = 0f, Vector2? avoid = null, System.Random lot = null, float round = 0f)
    {
        // Reads from the seeded lot when given, so a quest gets the same trail again.
        float Draw(float lo, float hi) => lot != null ? lo + (hi - lo) * (float)lot.NextDouble() : UnityEngine.Random.Range(lo, hi);
        var prev = start;
        // The heading is kept in degrees and follows each accepted step, so the trail tends to
        // keep going one way.
        var heading = Draw(0f, 360f);
        QuestProgress.SetVec(q, "tp0", start);

        for (var i = 1; i < count; i++)
        {
            Vector2? left = null;
            var from = prev;

            // A candidate must be biome land at the given rank with a dry path from the previous
            // trace. When keepAway is positive, it must also be that far from every camp and from
            // avoid.
            bool Fits(Vector2 v, int rank) =>
                IsLand(v, biome, round, rank) && PathDry(from, v) &&
                (keepAway <= 0f || (!NearCamp(v, keepAway) &&
                                    (!avoid.HasValue || Vector2.Distance(v, avoid.Value) >= keepAway)));

            for (var tight = 0; tight <= 2 && !left.HasValue; tight++)
            {
                // Like FindLand, rank 1 is tried only when a positive round was asked for.
                if (tight == 1 && round <= 0f)
                {
                    continue;
                }

                for (var tries = 0; tries < 40 && !left.HasValue; tries++)
                {
                    // The first 25 of 40 tries stay within ±45° of the heading; the rest take any
                    // direction. The length is spacing times 0.85 to 1.15.
                    var off = (tries < 25 ? heading + Draw(-45f, 45f) : Draw(0f, 360f)) * Mathf.Deg2Rad;
                    var left2 = from + new Vector2(Mathf.Cos(off), Mathf.Sin(off)) * spacing * Draw(0.85f, 1.15f);
                    if (Fits(left2, tight))
                    {
                        left = left2;
                        heading = off * Mathf.Rad2Deg;
                    }
                }

                // Then TrailNearFar multiples of spacing are tried, 16 directions 22.5° apart from
                // a random start; the k loop stops at once if a point is already found.
                var go = Draw(0f, 360f);
                foreach (var step in TrailNearFar)
                {
                    for (var k = 0; k < 16 && !left.HasValue; k++)
                    {
                        var x = (go + k * 22.5f) * Mathf.Deg2Rad;
                        var left3 = from + new Vector2(Mathf.Cos(x), Mathf.Sin(x)) * spacing * step;
                        if (Fits(left3, tight))
                        {
                            left = left3;
                            heading = x * Mathf.Rad2Deg;
                            Plugin.Instance.LoggerGarden($"Quest {q.Id}: trace {i + 1} has no such ground {spacing:F0} m on; it lies {spacing * step:F0} m on.");
                        }
                    }
                }

                if (left.HasValue && tight > 0)
                {
                    Plugin.Instance.LoggerGarden($"Quest {q.Id}: trace {i + 1}" +
                        (tight == 2
                            ? $" lies on the edge of the {biome}: no zone of it was found round the trace before it."
                            : ": its circle reaches another biome's zone."));
                }
            }

            if (!left.HasValue)
            {
                Plugin.Instance.LoggerGarden($"Quest {q.Id}: trace {i + 1}: no land of the {biome} was found round the trace before it; it lies {spacing:F0} m east of it.");
            }

            // With no fitting ground, the trace lies spacing due east (+x) of the one before, so a
            // trace is always written.
            prev = left ?? prev + new Vector2(spacing, 0f);
            QuestProgress.SetVec(q, "tp" + i, prev);
        }

        // The site is the last trace; with count of 1 or less, tp0 and the site are both start.
        QuestProgress.SetVec(q, "site", prev);
    }

    /// <summary>
    /// Picks one straight direction out of end and places count points along it at spacing × (j +
    /// 0.8). Levels w = 0..2 ask for biome land at rank w, with round only at w = 0; w = 3 ignores
    /// the biome. Biome None starts at w = 3. Each level tries 60 random directions, and each
    /// direction needs dry ground between successive points.
    /// </summary>
    private static void BuildTrailTo(QuestDef q, Vector2 end, int count, float spacing,
        System.Random lot = null, Heightmap.Biome biome = Heightmap.Biome.None, float round = 0f)
    {
        var dir = Vector2.right;
        var got = false;
        for (var w = biome == Heightmap.Biome.None ? 3 : 0; w <= 3 && !got; w++)
        {
            for (var i = 0; i < 60 && !got; i++)
            {
                var a = (lot != null ? (float)lot.NextDouble() : UnityEngine.Random.value) * Mathf.PI * 2f;
                var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                var ok = true;
                var prev = end;
                for (var j = 0; j < count && ok; j++)
                {
                    var p = end + d * (spacing * (j + 0.8f));
                    ok = IsLand(p, w == 3 ? Heightmap.Biome.None : biome, w == 0 ? round : 0f, w) &&
                         PathDry(prev, p);
                    prev = p;
                }

                if (ok)
                {
                    dir = d;
                    got = true;
                    if (w > 0 && biome != Heightmap.Biome.None)
                    {
                        Plugin.Instance.LoggerGarden($"Quest {q.Id}: the trail to the place " +
                            (w == 3
                                ? $"leaves the {biome}: no way of {count} points on its ground was found."
                                : w == 2
                                    ? $"lies on the edge of the {biome}."
                                    : "has a circle that reaches another biome's zone."));
                    }
                }
                else if (w == 3 && i == 59)
                {
                    // If even the last level fails, its final random direction is kept, or +x if
                    // that level never ran.
                    dir = d;
                }
            }
        }

        // Written in reverse, so tp0 is farthest and the last trace is nearest end: count 3 and
        // spacing 50 give tp2 at 40 m, tp1 at 90 m and tp0 at 140 m.
        for (var i = 0; i < count; i++)
        {
            QuestProgress.SetVec(q, "tp" + (count - 1 - i), end + dir * (spacing * (i + 0.8f)));
        }

        QuestProgress.SetVec(q, "site", end);
    }

    // === Place of a quest in the Black Forest away from the camps =========
    internal static void LayRudySite(QuestDef q)
    {
        // Marks the quest as wanting a site; the flag is cleared only once land is found.
        QuestFind.WantSite(q.Id, true);
        if (WorldGenerator.instance is null)
        {
            return;
        }

        // Without Rudy's camp position it asks for the camps and returns, with nothing stored.
        if (!ItBridge.TryTraderPosition("rudy_warg", out var r))
        {
            ItBridge.AskForCamps();
            return;
        }

        var camp = new Vector2(r.x, r.z);
        var biome = Heightmap.Biome.BlackForest;
        var lot = QuestFind.LotOf(q.Id);

        // The broken trail uses its second objective's radius as the round; other quests use Reach
        // of the first objective's radius.
        var tw = q.Id == "rudy_02_broken_trail" ? q.Objectives[1].Radius : QuestFind.Reach(q.Objectives[0].Radius);
        // Land 200–450 m from the camp, widened as FindLand allows, and at least 150 m from every
        // camp.
        var got = FindLand(camp, 200f, 450f, biome, true, lot,
            p => !NearCamp(p, 150f), tw);
        if (got is null)
        {
            Plugin.Instance.LoggerGarden($"Quest {q.Id}: no ground of the Black Forest away from the camps (asking again in half a minute).");
            QuestTrouble.NoPlace(q);
            return;
        }

        QuestFind.WantSite(q.Id, false);
        if (q.Id == "rudy_02_broken_trail")
        {
            // The trail starts at the found land, five traces 50 m apart, each kept 120 m from
            // every camp and from Rudy's camp; the site becomes its last trace.
            BuildTrail(q, got.Value, 5, StagOn, biome, 120f, camp, lot, tw);
        }
        else
        {
            QuestProgress.SetVec(q, "site", got.Value);
        }

        // "t" and the first clue always stay at the found land, even when the site is the trail's
        // end.
        QuestProgress.SetVec(q, "t", got.Value);
        QuestProgress.SetVec(q, "c0", QuestFind.Offset(got.Value, q.Objectives[0].Radius, lot));
        Plugin.Instance.LoggerGarden($"Quest {q.Id}: the place of this world is at {got.Value:F0}, {Vector2.Distance(camp, got.Value):F0} m from Rudy's camp.");
    }
}
}
