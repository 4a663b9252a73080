/*
 * Heap and HeapAt record mounds in the owner's local space, and each change marks the laid field
 * stale. LateUpdate lays the field again on a 1 m world grid covering the heaps plus a margin,
 * then pokes the overlapping heightmaps. A Harmony postfix on Heightmap.ApplyModifiers calls
 * Apply, which lifts heightmap samples up to the field. Every enabled instance sits in the static
 * All list, which Apply, Earth and Roof read. Roof caps heights near any legs rectangle. Top,
 * Stand and Earth answer height queries for other code.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Components;

/// <summary>
/// Raises heaps of earth from the seabed around its owner. The heaps are laid into a height field
/// relative to the water level, smoothed to a limited slope, and written into every heightmap after
/// its modifiers are applied, only ever raising the terrain. An area declared as legs keeps the
/// earth just below the water line.
/// </summary>
public sealed class MokraGround : MonoBehaviour
{
    internal const string Trader = "mokra_dzika";
    internal const float Board = 3f;
    internal const float BoardEnd = 2.5f;
    internal const float Lox = 4f;
    internal const float Stairs = 3f;
    internal const float Tree = 2.5f;
    internal const float Small = 1.5f;
    internal const float Lying = 1.2f;
    private const float Low = 0.15f;
    private const float High = 0.50f;
    internal const float Uneven = 0.3f;
    private const float Shore = 2f;
    private const float ShoreFall = 0.25f;
    private const float ShoreDeep = 0.5f;
    internal const float Steepest = 0.5f;
    internal const float Diagonal = 0.7f;
    private const float LegsWater = 0.3f;
    private const float Reach = 16f;

    private readonly List<Mound> heaps = new List<Mound>();
    /// <summary>
    /// At is in the owner's local space; Radius is in metres.
    /// </summary>
    private struct Mound { internal Vector3 At; internal float Radius; }
    private static readonly List<MokraGround> All = new List<MokraGround>();
    private static readonly List<Heightmap> Maps = new List<Heightmap>();

    private bool legs;
    /// <summary>
    /// The rectangle is in owner-local x and z; the y of each Vector2 holds z.
    /// </summary>
    private Vector2 legsMin, legsMax;
    /// <summary>
    /// The field is stored row-major, wide columns by deep rows. The cell (col,row) lies at world
    /// (minX+col, minZ+row), and its height is relative to the water level.
    /// </summary>
    private float[] field;
    private int minX, minZ, wide, deep;
    private Vector3 seenAt;
    private float seenYaw;
    /// <summary>
    /// This is the world-to-local matrix of the owner, captured by Lay and Legs, which Roof uses to
    /// test the legs rectangle.
    /// </summary>
    private Matrix4x4 toOwn;
    /// <summary>
    /// Lay sets this flag, so the LateUpdate that produced a new field also pokes the terrain under
    /// it.
    /// </summary>
    private bool unpoked;

    internal static MokraGround Of(GameObject owner)
    {
        return owner.TryGetComponent<MokraGround>(out var existing) ? existing : owner.AddComponent<MokraGround>();
    }

    internal bool Empty => heaps.Count == 0;

    internal void Clear()
    {
        Stale();
        heaps.Clear();
        legs = false;
    }

    internal void Heap(Vector3 own, float radius)
    {
        Stale();
        heaps.Add(new Mound { At = own, Radius = radius });
    }

    internal void HeapAt(Vector3 world, float radius)
    {
        Heap(transform.InverseTransformPoint(world), radius);
    }

    internal void Legs(Vector2 min, Vector2 max)
    {
        Stale();
        legs = true;
        legsMin = min;
        legsMax = max;
        toOwn = transform.worldToLocalMatrix;
    }

    private void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    private void OnDisable()
    {
        All.Remove(this);
        Stale();
    }

    /// <summary>
    /// minX, minZ, wide and deep still hold the last laid bounds here. The poke therefore covers
    /// the old area, and Apply skips this instance while field is null.
    /// </summary>
    private void Stale()
    {
        if (field == null) return;
        field = null;
        PokeTerrain();
    }

    private void LateUpdate()
    {
        var pos = transform.position;
        float yaw = transform.eulerAngles.y;
        // A move of more than 1 cm in x or z, or a turn of more than 0.1°, invalidates the field.
        if (field != null && (Mathf.Abs(pos.x - seenAt.x) > 0.01f || Mathf.Abs(pos.z - seenAt.z) > 0.01f
            || Mathf.Abs(Mathf.DeltaAngle(yaw, seenYaw)) > 0.1f))
            Stale();
        // The field is laid only when there are heaps and a water level to read.
        if (heaps.Count == 0 || ZoneSystem.instance == null) return;
        if (field == null) Lay();
        if (!unpoked) return;
        unpoked = false;
        PokeTerrain();
    }

    private void PokeTerrain()
    {
        // A width of zero means nothing has been laid yet, so there are no bounds to poke.
        if (WorldGenerator.instance == null || HeightmapBuilder.instance == null || wide <= 0) return;
        Maps.Clear();
        // The search circle is centred on the rectangle, with a radius of half its longer side.
        Heightmap.FindHeightmap(new Vector3(minX + wide * 0.5f, 0f, minZ + deep * 0.5f), Mathf.Max(wide, deep) * 0.5f, Maps);
        foreach (var map in Maps)
            if (map != null) map.Poke(2, false);
        Maps.Clear();
    }

    private void Lay()
    {
        seenAt = transform.position;
        seenYaw = transform.eulerAngles.y;
        toOwn = transform.worldToLocalMatrix;
        unpoked = true;

        int count = heaps.Count;
        var centres = new Vector3[count];
        var phases = new Vector2[count];
        float loX = float.MaxValue, loZ = float.MaxValue, hiX = float.MinValue, hiZ = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            centres[i] = transform.TransformPoint(heaps[i].At);
            // Hashing the centre rounded to half a metre gives two phases in [0, 2π]. The same
            // spot therefore always gets the same outline.
            uint hash = Mix(Mathf.RoundToInt(centres[i].x * 2f), Mathf.RoundToInt(centres[i].z * 2f));
            phases[i] = new Vector2((hash & 0xFFFFu) / 65535f, ((hash >> 16) & 0xFFFFu) / 65535f) * 6.2831855f;
            // The outline wobble is at most Uneven × (0.6 + 0.4) = 30%, hence 1.3 × Radius, and
            // Reach adds room for the slope. For example, radius 4 gives 5.2 + 16 = 21.2 m.
            float extent = heaps[i].Radius * 1.3f + Reach;
            loX = Mathf.Min(loX, centres[i].x - extent);
            hiX = Mathf.Max(hiX, centres[i].x + extent);
            loZ = Mathf.Min(loZ, centres[i].z - extent);
            hiZ = Mathf.Max(hiZ, centres[i].z + extent);
        }
        minX = Mathf.FloorToInt(loX);
        minZ = Mathf.FloorToInt(loZ);
        // Both ends are inclusive. For example, loX 10.3 and hiX 52.7 give minX 10 and wide 53 −
        // 10 + 1 = 44.
        wide = Mathf.CeilToInt(hiX) - minX + 1;
        deep = Mathf.CeilToInt(hiZ) - minZ + 1;

        var heights = new float[wide * deep];
        for (int row = 0; row < deep; row++)
        {
            for (int col = 0; col < wide; col++)
            {
                int wx = minX + col, wz = minZ + row;
                float gap = float.MaxValue;
                // The loop stops as soon as any heap contains the cell.
                for (int i = 0; i < count && gap > 0f; i++)
                {
                    float dx = wx - centres[i].x, dz = wz - centres[i].z;
                    // Cells within 1 m of a centre on both axes count as inside.
                    if (Mathf.Abs(dx) < 1f && Mathf.Abs(dz) < 1f) { gap = 0f; break; }
                    float dist = Mathf.Sqrt(dx * dx + dz * dz);
                    float angle = Mathf.Atan2(dz, dx);
                    float edge = heaps[i].Radius * (1f + Uneven * (0.6f * Mathf.Sin(2f * angle + phases[i].x)
                        + 0.4f * Mathf.Sin(3f * angle + phases[i].y)));
                    gap = Mathf.Min(gap, Mathf.Max(0f, dist - edge));
                }
                float top = Bump(wx, wz);
                // Inside a heap, the height is Bump, 0.15 to 0.5 above water. Within 2 m of the
                // edge, the bump fades while the ground falls 0.25 per m, reaching −0.5 at gap 2.
                // This matches the outer formula, −0.5 − 0.5 × (gap − 2), so gap 6 gives −2.5.
                heights[row * wide + col] = gap <= 0f ? top
                    : gap < Shore ? top * (1f - gap / Shore) - ShoreFall * gap
                    : -ShoreDeep - Steepest * (gap - Shore);
            }
        }

        // The forward sweep raises each cell to at least its left or upper neighbour minus 0.5, or
        // its upper diagonal minus 0.7. The backward sweep does the same from the other sides.
        // Heights are only ever raised, never lowered.
        for (int row = 0; row < deep; row++)
        {
            for (int col = 0; col < wide; col++)
            {
                int at = row * wide + col;
                float h = heights[at];
                if (col > 0) h = Mathf.Max(h, heights[at - 1] - Steepest);
                if (row > 0)
                {
                    h = Mathf.Max(h, heights[at - wide] - Steepest);
                    if (col > 0) h = Mathf.Max(h, heights[at - wide - 1] - Diagonal);
                    if (col < wide - 1) h = Mathf.Max(h, heights[at - wide + 1] - Diagonal);
                }
                heights[at] = h;
            }
        }
        for (int row = deep - 1; row >= 0; row--)
        {
            for (int col = wide - 1; col >= 0; col--)
            {
                int at = row * wide + col;
                float h = heights[at];
                if (col < wide - 1) h = Mathf.Max(h, heights[at + 1] - Steepest);
                if (row < deep - 1)
                {
                    h = Mathf.Max(h, heights[at + wide] - Steepest);
                    if (col < wide - 1) h = Mathf.Max(h, heights[at + wide + 1] - Diagonal);
                    if (col > 0) h = Mathf.Max(h, heights[at + wide - 1] - Diagonal);
                }
                heights[at] = h;
            }
        }

        field = heights;
        Plugin.Log.LogDebug($"Mokra ground: {count} heap(s) of earth of {name} laid over {wide} x {deep} m of the seabed.");
    }

    private static uint Mix(int x, int z)
    {
        // The products wrap in C#'s default unchecked context, and the final shifts and multiplies
        // mix the bits.
        uint hash = (uint)(x * 73856093 ^ z * 19349663);
        hash = (hash ^ (hash >> 13)) * 1540483477u;
        hash = (hash ^ (hash >> 15)) * 668265261u;
        return hash ^ (hash >> 16);
    }

    private static float Bump(int wx, int wz)
    {
        // This gives a height fixed per integer cell, between 0.15 and 0.5.
        return Mathf.Lerp(Low, High, (Mix(wx, wz) & 0xFFFFu) / 65535f);
    }

    /// <summary>
    /// For each instance with legs, the cap is −0.3 inside its rectangle and rises 0.5 per metre of
    /// distance outside. For example, 2 m outside gives 0.7. Without any legs, the cap stays at
    /// float.MaxValue.
    /// </summary>
    private static float Roof(float wx, float wz)
    {
        float roof = float.MaxValue;
        foreach (var ground in All)
        {
            if (!ground.legs) continue;
            var own = ground.toOwn.MultiplyPoint3x4(new Vector3(wx, 0f, wz));
            float outX = Mathf.Max(ground.legsMin.x - own.x, 0f, own.x - ground.legsMax.x);
            float outZ = Mathf.Max(ground.legsMin.y - own.z, 0f, own.z - ground.legsMax.y);
            roof = Mathf.Min(roof, -LegsWater + Steepest * Mathf.Sqrt(outX * outX + outZ * outZ));
        }
        return roof;
    }

    /// <summary>
    /// This is the height of a heap top at any point, ignoring the field. It takes the lowest of
    /// bilinear interpolation and both triangle splits of the cell. When ZoneSystem is missing,
    /// water defaults to 30.
    /// </summary>
    internal static float Top(Vector3 at)
    {
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        int ix = Mathf.FloorToInt(at.x);
        int iz = Mathf.FloorToInt(at.z);
        float fx = at.x - ix;
        float fz = at.z - iz;
        float h00 = Mathf.Min(Bump(ix, iz), Roof(ix, iz));
        float h10 = Mathf.Min(Bump(ix + 1, iz), Roof(ix + 1, iz));
        float h01 = Mathf.Min(Bump(ix, iz + 1), Roof(ix, iz + 1));
        float h11 = Mathf.Min(Bump(ix + 1, iz + 1), Roof(ix + 1, iz + 1));
        float bilinear = Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
        float split = fx + fz <= 1f
            ? h00 + (h10 - h00) * fx + (h01 - h00) * fz
            : h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz);
        float other = fx >= fz
            ? h00 + (h10 - h00) * fx + (h11 - h10) * fz
            : h00 + (h11 - h01) * fx + (h01 - h00) * fz;
        return water + Mathf.Min(bilinear, Mathf.Min(split, other));
    }

    internal static float Stand(Vector3 at)
    {
        // Where a camp pad reports ground, the higher of the two heights wins.
        return CampGroundPad.TryGround(at, out float pad) ? Mathf.Max(pad, Top(at)) : Top(at);
    }

    /// <summary>
    /// This returns the highest bilinear field height over every instance whose grid holds the cell
    /// and its +x/+z neighbours. Fields are laid on demand, and it returns false when no grid
    /// covers the point.
    /// </summary>
    internal static bool Earth(Vector3 at, out float height)
    {
        height = 0f;
        if (ZoneSystem.instance == null) return false;
        int ix = Mathf.FloorToInt(at.x);
        int iz = Mathf.FloorToInt(at.z);
        float fx = at.x - ix;
        float fz = at.z - iz;
        float best = float.MinValue;
        foreach (var ground in All)
        {
            if (ground.field == null && ground.heaps.Count > 0) ground.Lay();
            var heights = ground.field;
            if (heights == null || ix < ground.minX || iz < ground.minZ
                || ix + 1 >= ground.minX + ground.wide || iz + 1 >= ground.minZ + ground.deep) continue;
            int at00 = (iz - ground.minZ) * ground.wide + ix - ground.minX;
            float h00 = Mathf.Min(heights[at00], Roof(ix, iz));
            float h10 = Mathf.Min(heights[at00 + 1], Roof(ix + 1, iz));
            float h01 = Mathf.Min(heights[at00 + ground.wide], Roof(ix, iz + 1));
            float h11 = Mathf.Min(heights[at00 + ground.wide + 1], Roof(ix + 1, iz + 1));
            best = Mathf.Max(best, Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz));
        }
        if (best == float.MinValue) return false;
        height = ZoneSystem.instance.m_waterLevel + best;
        return true;
    }

    internal static void Apply(Heightmap map)
    {
        // Only full-detail heightmaps at scale 1 are changed. The cell (0,0) of a map sits at its
        // rounded origin minus half its width.
        if (All.Count == 0 || map.IsDistantLod || map.m_scale != 1f || ZoneSystem.instance == null) return;
        var origin = map.transform.position;
        int half = map.m_width / 2;
        int baseX = Mathf.RoundToInt(origin.x) - half;
        int baseZ = Mathf.RoundToInt(origin.z) - half;
        // Field heights are relative to water, and map heights to the map's origin y, so water
        // here is the offset between them.
        float water = ZoneSystem.instance.m_waterLevel - origin.y;
        foreach (var ground in All)
        {
            var heights = ground.field;
            if (heights == null) continue;
            int fromX = Mathf.Max(ground.minX, baseX);
            // The range clamps to the overlap of the field and the map, inclusive up to baseX +
            // m_width.
            int toX = Mathf.Min(ground.minX + ground.wide - 1, baseX + map.m_width);
            int fromZ = Mathf.Max(ground.minZ, baseZ);
            int toZ = Mathf.Min(ground.minZ + ground.deep - 1, baseZ + map.m_width);
            for (int wz = fromZ; wz <= toZ; wz++)
            {
                for (int wx = fromX; wx <= toX; wx++)
                {
                    float y = water + Mathf.Min(heights[(wz - ground.minZ) * ground.wide + wx - ground.minX], Roof(wx, wz));
                    // Only raises terrain; lower field values leave the map untouched.
                    if (y > map.GetHeight(wx - baseX, wz - baseZ)) map.SetHeight(wx - baseX, wz - baseZ, y);
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
internal static class MokraGroundHeights
{
    /// <summary>
    /// As a postfix, this runs after the terrain modifiers, so the earth is laid on top of their
    /// result.
    /// </summary>
    private static void Postfix(Heightmap __instance)
    {
        MokraGround.Apply(__instance);
    }
}
