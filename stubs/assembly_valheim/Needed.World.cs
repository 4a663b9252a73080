// Stand-in for Valheim's world layout (assembly_valheim: WorldGenerator, Heightmap, ZoneSystem): a plain world made
// from the seed. Biomes lie in rings round the centre (Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands),
// the Ashlands past the south edge and the Deep North past the north edge, world radius 10 km; the sea is where the
// height falls below the water level (30), but for the swamp's pools. Heights are smooth per biome; the origin stays
// dry, flat meadows at 31; lava lies in patches in the Ashlands. Terrain modifiers level the ground they stand on.
// The terrain is handed to the physics stand-in as the height field rays and overlaps hit.
using System.Collections.Generic;
using UnityEngine;

public partial class WorldGenerator
{
    private const float WaterLevel = 30f, Blend = 150f;
    // Ring: biome, outer radius, height of its land above the water.
    private static readonly (Heightmap.Biome biome, float outer, float height)[] s_rings =
    {
        (Heightmap.Biome.Meadows, 1000f, 6f), (Heightmap.Biome.BlackForest, 2000f, 12f), (Heightmap.Biome.Swamp, 3000f, 1.5f),
        (Heightmap.Biome.Mountain, 4500f, 130f), (Heightmap.Biome.Plains, 6000f, 8f), (Heightmap.Biome.Mistlands, 100000f, 25f),
    };
    private static readonly Dictionary<Heightmap.Biome, BiomeSector> s_sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

    // Smooth noise in 0..1 at the given scale (metres), shifted by the seed so each world differs.
    private float Noise(float x, float z, float scale, int salt)
    {
        int s = GetSeed() * 31 + salt * 7919;
        return Mathf.PerlinNoise(x / scale + (s & 1023) * 0.173f, z / scale + ((s >> 10) & 1023) * 0.191f);
    }

    // The ring distance: the distance from the centre, its borders wavy.
    private float RingDistance(float x, float z) => new Vector2(x, z).magnitude + 250f * (2f * Noise(x, z, 1200f, 1) - 1f);

    private static float EdgeAmount(float x, float z, float yOffset) => Mathf.InverseLerp(-Blend, Blend, new Vector2(x, z + yOffset).magnitude - 12000f);

    // The land's height above the water by the rings, blended over 300 m at each border; how much of it is swamp.
    private float RingHeight(float x, float z, out float swamp)
    {
        float r = RingDistance(x, z), sum = 0f, inner = 0f;
        swamp = 0f;
        foreach (var ring in s_rings)
        {
            float part = Mathf.Max(0f, Mathf.Min(ring.outer, r + Blend) - Mathf.Max(inner, r - Blend)) / (2f * Blend);
            sum += ring.height * part;
            if (ring.biome == Heightmap.Biome.Swamp) swamp = part;
            inner = ring.outer;
        }
        float h = sum;
        h = Mathf.Lerp(h, 10f, EdgeAmount(x, -z, 4000f));  // Ashlands
        return Mathf.Lerp(h, 40f, EdgeAmount(x, z, 4000f));  // Deep North
    }

    // The world height before biome patches: sea floor below 30 where the land noise is low, the rings' land above
    // (the swamp with pools of standing water).
    private float BaseHeight(float x, float z, out float vegetation) => BaseHeight(x, z, out vegetation, out _);
    private float BaseHeight(float x, float z, out float vegetation, out float land)
    {
        float r = new Vector2(x, z).magnitude;
        land = Noise(x, z, 1600f, 2) + 0.25f * (Noise(x, z, 400f, 3) - 0.5f) - 0.36f;
        land += 0.5f * (1f - Mathf.InverseLerp(600f, 1200f, r)) - Mathf.Max(0f, (r - 9500f) / 500f);
        vegetation = Noise(x, z, 90f, 5);
        float h;
        if (land < 0f) h = WaterLevel + Mathf.Max(land * 250f, -80f);
        else
        {
            float top = RingHeight(x, z, out float swamp);
            h = WaterLevel + Mathf.SmoothStep(0f, 1f, land / 0.08f) * (0.5f + top + (Noise(x, z, 300f, 4) - 0.5f) * top * 0.8f
                - swamp * Mathf.Max(0f, Noise(x, z, 60f, 6) - 0.45f) * 25f);
        }
        land = Mathf.Max(land, 1f - Mathf.InverseLerp(60f, 300f, r));
        return Mathf.Lerp(31f, h, Mathf.InverseLerp(60f, 300f, r));
    }

    private Heightmap.Biome BiomeAt(float x, float z)
    {
        BaseHeight(x, z, out _, out float land);
        if (land < 0f) return Heightmap.Biome.Ocean;
        if (IsAshlands(x, z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(x, z)) return Heightmap.Biome.DeepNorth;
        float r = RingDistance(x, z);
        foreach (var ring in s_rings) if (r < ring.outer) return ring.biome;
        return Heightmap.Biome.Mistlands;
    }

    // How much lava lies at the point: patches of it in the Ashlands' land, none elsewhere.
    internal float Lava(float x, float z) => GetBiome(x, z) == Heightmap.Biome.AshLands ? Mathf.Clamp01((Noise(x, z, 80f, 7) - 0.55f) * 4f) : 0f;

    // A zone is at a biome's edge when the biome differs one zone away.
    private Heightmap.BiomeArea AreaAt(Vector3 p)
    {
        var b = GetBiome(p.x, p.z);
        foreach (var d in new[] { new Vector2(64f, 0f), new Vector2(-64f, 0f), new Vector2(0f, 64f), new Vector2(0f, -64f) })
            if (GetBiome(p.x + d.x, p.z + d.y) != b) return Heightmap.BiomeArea.Edge;
        return Heightmap.BiomeArea.Median;
    }

    private BiomeSector SectorAt(int gridx, int gridy)
    {
        var b = GetBiome(AltBiomeWorldData.MapSpaceToWorldSpace(gridx), AltBiomeWorldData.MapSpaceToWorldSpace(gridy));
        if (!s_sectors.TryGetValue(b, out var s)) s_sectors[b] = s = b == Heightmap.Biome.Meadows ? BiomeSector.EmptyMeadows : b == Heightmap.Biome.BlackForest ? BiomeSector.EmptyBlackForest : new BiomeSector(null, b);
        return s;
    }

    // The height spread over ten points round the centre, the slope pointing from the highest to the lowest.
    private void TerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float lo = float.MaxValue, hi = float.MinValue; Vector3 low = center, high = center;
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.PI * 0.2f, rr = i % 2 == 0 ? radius : radius * 0.5f;
            var p = center + new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
            p.y = GetHeight(p.x, p.z);
            if (p.y < lo) { lo = p.y; low = p; }
            if (p.y > hi) { hi = p.y; high = p; }
        }
        delta = hi - lo;
        var dir = low - high; dir.y = 0f;
        slopeDirection = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
    }
}

public partial class Heightmap
{
    // The physics stand-in asks here for the ground: the heightmap's collider and height where one covers the
    // point, else the world generator's height under the first heightmap's collider; no heightmap, no ground.
    static Heightmap() => Physics.s_ground = (x, z) =>
    {
        var p = new Vector3(x, 0f, z);
        var h = FindHeightmap(p);
        if (h) return (h.GetComponent<Collider>(), TerrainModifier.Apply(x, z, h.GetWorldHeight(p)));
        h = s_heightmaps.Find(m => m);
        return h && WorldGenerator.instance != null ? (h.GetComponent<Collider>(), TerrainModifier.Apply(x, z, WorldGenerator.instance.GetHeight(x, z))) : (null, 0f);
    };

    // The terrain lies on the "terrain" layer with a collider, as the game's heightmaps do.
    private void SetupCollider()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        if (!GetComponent<Collider>()) gameObject.AddComponent<MeshCollider>();
    }

    // Bilinear between the four vertices round the point.
    private float Interpolated(Vector3 p)
    {
        var local = (p - transform.position) / m_scale;
        float fx = local.x + m_width / 2, fy = local.z + m_width / 2;
        int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
        float tx = fx - x, ty = fy - y;
        return Mathf.Lerp(Mathf.Lerp(GetHeight(x, y), GetHeight(x + 1, y), tx), Mathf.Lerp(GetHeight(x, y + 1), GetHeight(x + 1, y + 1), tx), ty);
    }
}

public partial class TerrainModifier
{
    // The ground under the world's levelling modifiers: at each one's height (plus offset) within its level radius,
    // blended back to the ground over its smoothing radius.
    internal static float Apply(float x, float z, float h)
    {
        foreach (var m in s_instances)
        {
            if (!m || !m.isActiveAndEnabled || !m.m_level) continue;
            var p = m.transform.position;
            float dx = Mathf.Abs(x - p.x), dz = Mathf.Abs(z - p.z), d = m.m_square ? Mathf.Max(dx, dz) : Mathf.Sqrt(dx * dx + dz * dz), level = p.y + m.m_levelOffset;
            if (d <= m.m_levelRadius) h = level;
            else if (m.m_smooth && d < m.m_smoothRadius) h = Mathf.Lerp(level, h, Mathf.SmoothStep(0f, 1f, (d - m.m_levelRadius) / (m.m_smoothRadius - m.m_levelRadius)));
        }
        return h;
    }
}

public partial class ZoneSystem
{
    private static readonly int s_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    // The height of the highest solid under the point (buildings and rocks, else the ground).
    private float SolidHeight(Vector3 p, int heightMargin, out Vector3 normal)
    {
        if (Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin + 2000f, s_solidRayMask))
        { normal = hit.normal; return hit.point.y; }
        normal = Vector3.up;
        return GetGroundHeight(p);
    }
}
