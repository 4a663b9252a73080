// Stand-in for Valheim's world systems (assembly_valheim): ZoneSystem, WorldGenerator, Heightmap, terrain,
// locations, dungeons, spawn lists, environment, water and pathfinding. The world's layout is in Needed.World.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
// The mod is built against a publicized game assembly: it names the game's private members.
[assembly: InternalsVisibleTo("ImmersiveTrader")]
[assembly: InternalsVisibleTo("ImmersiveTrader.Tests")]

/// <summary>
/// Imitates the game's world classes for the mod's build and tests. ZoneSystem keeps the location
/// list, the global keys and one root per zone; spawning a zone for the first time places the
/// location registered there, then grows vegetation drawn from the world seed. Ground height comes
/// from the active Heightmap under a point, filled lazily from WorldGenerator, or else from
/// WorldGenerator, or else a flat 30, and is then passed through TerrainModifier.Apply. TerrainComp
/// rewrites a heightmap's vertices in place, EnvMan and EnvZone switch a forced weather, and most
/// other classes only hold fields or have empty bodies. The static instances and registries are
/// filled in Awake or OnEnable and emptied on destroy or disable, so these objects must exist in
/// the scene before anything queries them.
/// </summary>
public enum GlobalKeys { PlayerDamage, EnemyDamage, WorldLevel, EventRate, Fire, DeathPenalty, Preset, NoPortals, NoMap, NoBuildCost, AllPiecesUnlocked, NonServerOption }

public partial class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity = 1;
        public bool m_prioritized, m_centerFirst, m_unique, m_iconAlways, m_iconPlaced, m_randomRotation = true, m_slopeRotation, m_snapToWater, m_inForest, m_clearArea = true;
        public string m_group = "", m_groupMax = "";
        public float m_minDistanceFromSimilar, m_maxDistanceFromSimilar, m_minDistance, m_maxDistance, m_minTerrainDelta, m_maxTerrainDelta = 2f;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_forestTresholdMin, m_forestTresholdMax = 1f;
        public float m_exteriorRadius = 10f, m_interiorRadius = 10f, m_minimumVegetation, m_maximumVegetation = 1f;
        public int m_hash;
        public string m_name => m_prefabName;
        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f, m_scaleMax = 1f, m_randTilt, m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true, m_snapToStaticSolid, m_inForest, m_snapToWater;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minVegetation, m_maxVegetation, m_minOceanDepth, m_maxOceanDepth;
        public float m_minTilt, m_maxTilt = 90f, m_terrainDeltaRadius, m_maxTerrainDelta = 2f, m_minTerrainDelta, m_groundOffset, m_groupRadius, m_forestTresholdMin, m_forestTresholdMax = 1f;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public ZoneVegetation Clone() => (ZoneVegetation)MemberwiseClone();
    }
    public class ClearArea { public Vector3 m_center; public float m_radius; public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; } }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public GameObject m_locationProxyPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<int, List<LocationInstance>> m_locationIDCache = new Dictionary<int, List<LocationInstance>>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    // The zones loaded round the player, and the root (the zone's terrain) of every zone loaded once: the stand-in
    // keeps a root, as it keeps every object, when its zone unloads, its terrain switched off till the zone loads again.
    private readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    private readonly Dictionary<Vector2s, GameObject> m_zoneRoots = new Dictionary<Vector2s, GameObject>();
    private readonly List<ClearArea> m_tempClearAreas = new List<ClearArea>();
    private readonly List<GameObject> m_tempSpawnedObjects = new List<GameObject>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public bool LocationsGenerated { get; private set; }

    private void Awake() { instance = this; SetupLocations(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
    /// <summary>
    /// Every zone counts as loaded in this stub, for both overloads, unlike the game's ZoneSystem,
    /// which answers only for zones it has actually loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2s zone) => true;
    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool inclusive) => Math.Abs(center.x - zone.x) <= radius && Math.Abs(center.y - zone.y) <= radius;
    public float GetGroundHeight(Vector3 p) => TerrainModifier.Apply(p.x, p.z, Heightmap.FindHeightmap(p) is Heightmap h && h ? h.GetWorldHeight(p) : WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 30f);
    /// <summary>
    /// These overloads always return true in this stub, even where no heightmap or solid surface
    /// lies under the point; the game's versions can report a miss.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = SolidHeight(p, heightMargin, out _); return true; }
    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal) { height = SolidHeight(p, 1000, out normal); return true; }
    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue) => WorldGenerator.instance != null && WorldGenerator.instance.Lava(p.x, p.z) > lavaValue;
    /// <summary>
    /// Nothing is ever blocked in this stub, whereas the game checks the point against blocking
    /// geometry.
    /// </summary>
    public bool IsBlocked(Vector3 p) => false;

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());
    // A key may carry a value after a space ("name value"); setting it again replaces the value.
    public bool GetGlobalKey(string name, out string value)
    {
        string k = m_globalKeys.FirstOrDefault(x => string.Equals(x.Split(' ')[0], name, StringComparison.OrdinalIgnoreCase));
        value = k != null && k.Length > name.Length ? k.Substring(name.Length + 1) : "";
        return k != null;
    }
    public void SetGlobalKey(string name) { string n = name.Split(' ')[0]; m_globalKeys.RemoveWhere(x => string.Equals(x.Split(' ')[0], n, StringComparison.OrdinalIgnoreCase)); m_globalKeys.Add(name); }
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name);
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString());

    public ZoneLocation GetLocation(string name) => m_locations.FirstOrDefault(l => l.m_prefabName == name);
    public ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.m_prefabName.GetStableHashCode() == hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocations() => GenerateAll();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg) => PlaceTimeSliced(location);
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        var zone = GetZone(pos);
        var li = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
        m_locationInstances[zone] = li;
        int hash = location.m_prefabName.GetStableHashCode();
        if (!m_locationIDCache.TryGetValue(hash, out var byId)) m_locationIDCache[hash] = byId = new List<LocationInstance>();
        byId.Add(li);
        if (location.m_group.Length > 0)
        {
            if (!m_locationGroupCache.TryGetValue(location.m_group, out var byGroup)) m_locationGroupCache[location.m_group] = byGroup = new List<LocationInstance>();
            byGroup.Add(li);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool HaveLocationInRange(SoftReferenceableAssets.AssetID prefab, string group, Vector3 p, float radius, bool maxGroup = false)
    {
        foreach (var li in m_locationInstances.Values)
            if (((prefab.IsValid && li.m_location.m_prefab.m_assetID.Equals(prefab)) || (group.Length > 0 && group == (maxGroup ? li.m_location.m_groupMax : li.m_location.m_group))) && Vector3.Distance(li.m_position, p) < radius) return true;
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects)
    {
        var prefab = location.m_prefab.Asset ?? ZNetScene.instance?.GetPrefab(location.m_prefabName);
        return prefab == null ? null : Instantiate(prefab, pos, rot);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        // A zone loads with its root; its locations and vegetation are placed the first time only.
        if (!m_zoneRoots.TryGetValue(zoneID, out root)) m_zoneRoots[zoneID] = root = Instantiate(m_zonePrefab, GetZonePos(zoneID), Quaternion.identity);
        root.GetComponentInChildren<Heightmap>(true).gameObject.SetActive(true);
        m_loadedZones.Add(zoneID);
        if (!m_generatedZones.Add(zoneID)) return true;
        m_tempClearAreas.Clear(); m_tempSpawnedObjects.Clear();
        PlaceLocations(zoneID, GetZonePos(zoneID), null, null, m_tempClearAreas, mode, m_tempSpawnedObjects);
        PlaceVegetation(zoneID, GetZonePos(zoneID), null, null, m_tempClearAreas, mode, m_tempSpawnedObjects);
        // The zone's control object, which carries its spawn system.
        if (m_zoneCtrlPrefab != null) Instantiate(m_zoneCtrlPrefab, GetZonePos(zoneID), Quaternion.identity);
        return true;
    }
    // Spawns the zone's listed location that is not placed yet and keeps its ground clear of vegetation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out var li) || li.m_placed) return;
        if (li.m_location.m_clearArea) clearAreas.Add(new ClearArea(li.m_position, li.m_location.m_exteriorRadius));
        var go = SpawnLocation(li.m_location, 0, li.m_position, Quaternion.identity, mode, spawnedObjects);
        if (go != null && parent != null) go.transform.SetParent(parent, true);
        li.m_placed = true; m_locationInstances[zoneID] = li;
    }
    // Each enabled kind gets its count of groups (a count below 1 is the chance of one) at points of the zone drawn from the
    // world's seed, so a zone grows the same each time: a point must lie in the kind's biome and biome area, altitude
    // and terrain delta, outside the clear areas; a group's others stand within its radius, each scaled between the kind's scales.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var gen = WorldGenerator.instance;
        foreach (var veg in m_vegetation.Where(v => v.m_enable && v.m_prefab != null).ToList())
        {
            var random = new System.Random((gen.GetSeed() + " " + zoneID.x + " " + zoneID.y + " " + veg.m_prefab.name).GetStableHashCode());
            float R() => (float)random.NextDouble();
            int groups = veg.m_max < 1f ? (R() < veg.m_max ? 1 : 0) : random.Next((int)veg.m_min, (int)veg.m_max + 1);
            for (int g = 0; g < groups; g++)
            {
                Vector3 centre = zoneCenterPos + new Vector3((R() - 0.5f) * c_ZoneSize, 0f, (R() - 0.5f) * c_ZoneSize);
                for (int i = 0, size = random.Next(veg.m_groupSizeMin, veg.m_groupSizeMax + 1); i < size; i++)
                {
                    Vector3 p = i == 0 ? centre : GetRandomPointInRadius(centre, veg.m_groupRadius);
                    if ((veg.m_biome & gen.GetBiome(p)) == 0 || (veg.m_biomeArea & gen.GetBiomeArea(p)) == 0 || InsideClearArea(clearAreas, p)) continue;
                    p.y = GetGroundHeight(p);
                    float delta = 0f;
                    if (veg.m_terrainDeltaRadius > 0f) gen.GetTerrainDelta(p, veg.m_terrainDeltaRadius, out delta, out _);
                    if (p.y - m_waterLevel < veg.m_minAltitude || p.y - m_waterLevel > veg.m_maxAltitude || delta < veg.m_minTerrainDelta || delta > veg.m_maxTerrainDelta) continue;
                    GameObject go = Instantiate(veg.m_prefab, p, Quaternion.Euler(0f, R() * 360f, 0f), parent);
                    go.transform.localScale = Vector3.one * Mathf.Lerp(veg.m_scaleMin, veg.m_scaleMax, R());
                    spawnedObjects.Add(go);
                }
            }
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupLocations() { VanillaLocations(); QuestLocations(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InsideClearArea(List<ClearArea> areas, Vector3 point) => areas.Any(a => Utils.DistanceXZ(a.m_center, point) < a.m_radius);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetRandomPointInRadius(Vector3 center, float radius) { float a = UnityEngine.Random.Range(0f, 6.2831855f), r = UnityEngine.Random.Range(0f, radius); return center + new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var li in m_locationInstances.Values) if (li.m_location.m_prefabName == name) { pos = li.m_position; return true; }
        pos = Vector3.zero; return false;
    }
}

public partial class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    public WorldGenerator(World world) { m_world = world; instance = this; Initialize(world); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world) { if (instance == null || instance.m_world != world) instance = new WorldGenerator(world); }
    public int GetSeed() => m_world != null ? m_world.m_seed : 0;
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => BiomeAt(wx, wy);
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point) => AreaAt(point);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiomeSector(int gridx, int gridy, bool waterAlwaysOcean = false) => SectorAt(gridx, gridy);
    public float GetHeight(float wx, float wy) => GetHeight(wx, wy, out _);
    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false) { float h = BaseHeight(wx, wy, out float v); mask = new Color(0f, 0f, 0f, v); return h; }
    /// <summary>
    /// The forest factor is fixed at 1 in this stub, unlike the game, which varies it with
    /// position, so forest thresholds on vegetation and locations never vary here.
    /// </summary>
    public static float GetForestFactor(Vector3 pos) => 1f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection) => TerrainDelta(center, radius, out delta, out slopeDirection);
    public static bool IsAshlands(float x, float y) => new Vector2(x, y - 4000f).magnitude > 12000f;
    public static bool IsDeepnorth(float x, float y) => new Vector2(x, y + 4000f).magnitude > 12000f;
}

public class AltBiome
{
    public string m_name = "", m_nameOverride = "";
    public List<string> m_blockVegetationNames = new List<string>();
    public Heightmap.Biome m_biome;
}
public class AltBiomeWorldData
{
    public static float MapSpaceToWorldSpace(int grid) => grid * 64f;
}
public class BiomeSector
{
    public static readonly BiomeSector EmptyMeadows = new BiomeSector(null, Heightmap.Biome.Meadows);
    public static readonly BiomeSector EmptyBlackForest = new BiomeSector(null, Heightmap.Biome.BlackForest);
    public Heightmap.Biome Biome;
    public List<AltBiome> AltBiomes { get; set; } = new List<AltBiome>();
    public AltBiomeWorldData WorldData;
    public BiomeSector(AltBiomeWorldData worldData, Heightmap.Biome biome) { WorldData = worldData; Biome = biome; }
}

public partial class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public static Color m_paintMaskCultivated = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskDirt = new Color(0f, 0f, 0f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 0f);
    public int m_width = 64;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public bool IsDistantLod => m_isDistantLod;
    public List<BiomeSector> m_cornerBiomeList = new List<BiomeSector>();
    private BiomeSector[] m_cornerBiomes = { BiomeSector.EmptyMeadows, BiomeSector.EmptyMeadows, BiomeSector.EmptyMeadows, BiomeSector.EmptyMeadows };
    private HeightmapBuilder.HMBuildData m_buildData;
    private List<float> m_heights;
    private Texture2D m_paintMask;

    // Only an active heightmap is in the world's list: an unloaded zone's terrain is not found.
    private void Awake() => SetupCollider();
    private void OnEnable() => s_heightmaps.Add(this);
    private void OnDisable() => s_heightmaps.Remove(this);
    private void Init() { int n = m_width + 1; m_heights = m_buildData?.m_baseHeights?.Count == n * n ? new List<float>(m_buildData.m_baseHeights) : Enumerable.Range(0, n * n).Select(i => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(transform.position.x + (i % n - m_width / 2) * m_scale, transform.position.z + (i / n - m_width / 2) * m_scale) : 30f).ToList(); }
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h && h.IsPointInside(point));
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    { foreach (var h in s_heightmaps) if (h && h.IsPointInside(point, radius)) heightmaps.Add(h); }
    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f; var p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }
    public float GetHeight(int x, int y) { if (m_heights == null) Init(); int n = m_width + 1; x = Mathf.Clamp(x, 0, m_width); y = Mathf.Clamp(y, 0, m_width); return m_heights[y * n + x]; }
    public void SetHeight(int x, int y, float h) { if (m_heights == null) Init(); int n = m_width + 1; if (x < 0 || y < 0 || x > m_width || y > m_width) return; m_heights[y * n + x] = h; }
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        var h = FindHeightmap(worldPos);
        height = h != null ? h.GetWorldHeight(worldPos) : 0f;
        return h != null;
    }
    public float GetWorldHeight(Vector3 p) => Interpolated(p);
    public bool GetWorldHeight(Vector3 p, out float height) { height = GetWorldHeight(p); return true; }
    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    { var local = worldPos - transform.position; x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2; y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2; }
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    { var local = worldPos - transform.position; x = Mathf.FloorToInt(local.x / m_scale) + m_width / 2; y = Mathf.FloorToInt(local.z / m_scale) + m_width / 2; }
    public Vector3 VertexMaskToWorld(int x, int y) => transform.position + new Vector3((x - m_width / 2 + 0.5f) * m_scale, 0f, (y - m_width / 2 + 0.5f) * m_scale);
    public Texture2D GetPaintMask() { if (m_paintMask == null) m_paintMask = new Texture2D(m_width, m_width); return m_paintMask; }
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.Meadows;
    public static Color GetBiomeColor(Biome biome) => Color.white;
    /// <summary>
    /// Poking does nothing in this stub, whereas the game's Heightmap rebuilds its mesh and
    /// collider after a poke; height changes here are read straight from the vertex list.
    /// </summary>
    public void Poke(bool delayed) { }
    public void Poke(int delay, bool delayed) { }
    public TerrainComp GetAndCreateTerrainCompiler() => TerrainComp.FindTerrainCompiler(transform.position) ?? gameObject.AddComponent<TerrainComp>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers() { }
    public void Regenerate() { ApplyModifiers(); }
}

public partial class HeightmapBuilder
{
    public static HeightmapBuilder instance = new HeightmapBuilder();
    public class HMBuildData
    {
        public Vector3 m_center; public int m_width; public float m_scale; public bool m_distantLod; public WorldGenerator m_worldGen;
        public List<float> m_baseHeights; public Color[] m_baseMask; public BiomeSector[] m_cornerBiomes;
        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) { m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen; }
    }
}

public partial class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private void Awake() { s_instances.Add(this); m_hmap = GetComponent<Heightmap>(); m_nview = GetComponent<ZNetView>(); }
    private void OnDestroy() => s_instances.Remove(this);
    public static TerrainComp FindTerrainCompiler(Vector3 pos) => s_instances.FirstOrDefault(c => c && c.m_hmap && c.m_hmap.IsPointInside(pos));
    // The op on its heightmap's ground: levelling at the op's height (plus offset) within the level radius (a square
    // or a circle), the smoothed ring round it blending back; raising the ground within the raise radius up to the
    // op's height (plus delta), none lowered. Paint is not kept.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoOperation(Vector3 pos, Vector3 scale, TerrainOp.Settings modifier)
    {
        if (!m_hmap || !modifier.m_level && !modifier.m_raise) return;
        var origin = m_hmap.transform.position;
        int w = m_hmap.m_width;
        float level = pos.y + modifier.m_levelOffset - origin.y, raise = pos.y + modifier.m_raiseDelta - origin.y;
        for (int y = 0; y <= w; y++)
            for (int x = 0; x <= w; x++)
            {
                float dx = Mathf.Abs(origin.x + (x - w / 2) * m_hmap.m_scale - pos.x), dz = Mathf.Abs(origin.z + (y - w / 2) * m_hmap.m_scale - pos.z);
                float d = modifier.m_square ? Mathf.Max(dx, dz) : Mathf.Sqrt(dx * dx + dz * dz), h = m_hmap.GetHeight(x, y);
                if (modifier.m_level && d <= modifier.m_levelRadius) h = level;
                else if (modifier.m_level && modifier.m_smooth && d < modifier.m_smoothRadius)
                    h = Mathf.Lerp(level, h, Mathf.SmoothStep(0f, 1f, (d - modifier.m_levelRadius) / (modifier.m_smoothRadius - modifier.m_levelRadius)));
                if (modifier.m_raise && d <= modifier.m_raiseRadius) h = Mathf.Max(h, raise);
                m_hmap.SetHeight(x, y, h);
            }
    }
    public void ApplyOperation(TerrainOp modifier) => DoOperation(modifier.transform.position, modifier.transform.lossyScale, modifier.m_settings);
}

public partial class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset; public bool m_level; public float m_levelRadius = 2f; public bool m_square = true;
        public bool m_raise; public float m_raiseRadius = 2f, m_raisePower, m_raiseDelta;
        public bool m_smooth; public float m_smoothRadius = 2f, m_smoothPower = 3f;
        public bool m_paintCleared = true, m_paintHeightCheck; public TerrainModifier.PaintType m_paintType; public float m_paintRadius = 2f;
    }
    public Settings m_settings = new Settings();
}

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public int m_sortOrder;
    public bool m_square = true, m_level, m_smooth, m_paintCleared = true, m_paintHeightCheck;
    public float m_levelRadius = 2f, m_levelOffset, m_smoothRadius = 2f, m_smoothPower = 3f, m_paintRadius = 2f;
    public PaintType m_paintType;
    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
    public static List<TerrainModifier> GetAllInstances() => s_instances;
}

public partial class ClutterSystem : MonoBehaviour
{
    [Serializable] public class Clutter { public string m_name = ""; public bool m_enabled = true; public Heightmap.Biome m_biome; public GameObject m_prefab; public int m_amount = 80; }
    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    private void Awake() => instance = this;
    /// <summary>
    /// Grass is not reset in this stub, unlike the game's ClutterSystem, which clears and regrows
    /// clutter in the radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    { point = p; normal = Vector3.up; hmap = Heightmap.FindHeightmap(p); biome = Heightmap.Biome.Meadows; return hmap != null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public partial class InstanceRenderer : MonoBehaviour
{
    public float m_lodMaxDistance;
    public readonly List<(Vector3 pos, Quaternion rot, float scale)> m_instances = new List<(Vector3, Quaternion, float)>();
    public void AddInstance(Vector3 pos, Quaternion rot, float scale) { m_instances.Add((pos, rot, scale)); }
}

public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f, m_interiorRadius = 20f;
    public bool m_hasInterior, m_applyRandomDamage, m_clearArea = true;
    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false) => Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
    public static Location GetLocation(Vector3 point, bool checkDungeons = true) => s_allLocations.FirstOrDefault(l => l && l.IsInside(point, 0f));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point) => s_allLocations.Any(l => l && l.m_noBuild && l.IsInside(point, 0f, true));
}

public partial class LocationProxy : MonoBehaviour
{
    public GameObject m_instance;
    /// <summary>
    /// This stub spawns nothing, whereas the game's proxy creates the location object for the given
    /// hash.
    /// </summary>
    public void SpawnLocation(int hash, int seed) { }
}
public partial class MusicLocation : MonoBehaviour { public float m_radius = 10f; public bool m_addRadiusFromLocation = true; public bool m_oneTime = true; }
public partial class StaticPhysics : MonoBehaviour
{
    public bool m_pushUp = true, m_fall = true, m_checkSolids;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SUpdate() { }
}

public partial class Room : MonoBehaviour
{
    public enum Theme { None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64, DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048, AshlandRuins = 4096, FortressRuins = 8192 }
    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public Theme m_theme = Theme.Crypt;
    public bool m_enabled = true, m_entrance, m_endCap, m_divider, m_perimeter;
    public float m_weight = 1f;
    public RoomConnection[] GetConnections() => GetComponentsInChildren<RoomConnection>(true);
}
public partial class RoomConnection : MonoBehaviour { public string m_type = ""; public bool m_entrance, m_allowDoor = true; }

public partial class DungeonGenerator : MonoBehaviour
{
    public Room.Theme m_themes = Room.Theme.Crypt;
    public int m_minRooms = 3, m_maxRooms = 8;
    /// <summary>
    /// Generation does nothing in this stub, unlike the game's DungeonGenerator, which builds rooms
    /// from DungeonDB.
    /// </summary>
    public void Generate(ZoneSystem.SpawnMode mode) { }
}

public partial class DungeonDB : MonoBehaviour
{
    public class RoomData { public SoftReferenceableAssets.SoftReference<Room> m_prefab; public Room RoomInPrefab; public bool m_enabled = true; public Room.Theme m_theme; }
    public static DungeonDB instance;
    private readonly List<RoomData> m_rooms = new List<RoomData>();
    private void Awake() => instance = this;
    public static List<RoomData> GetRooms() => instance != null ? instance.m_rooms : new List<RoomData>();
}

public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = ""; public bool m_enabled = true; public GameObject m_prefab;
        public Heightmap.Biome m_biome; public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1, m_groupSizeMin = 1, m_groupSizeMax = 1, m_minLevel = 1, m_maxLevel = 1;
        public float m_spawnInterval = 4f, m_spawnChance = 100f, m_spawnDistance = 10f, m_groupRadius = 3f;
        public bool m_spawnAtNight = true, m_spawnAtDay = true, m_huntPlayer;
        public string m_requiredGlobalKey = "", m_requiredEnvironments;
        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) { }
}
public partial class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default, m_isWet, m_isFreezing, m_isFreezingAtNight, m_isCold, m_isColdAtNight = true, m_alwaysDark;
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f;
    public float m_windMin, m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems;
    public bool m_psystemsOutsideOnly;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1800L;
    public float m_transitionDuration = 2f;
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;
    public static bool s_isDay = true;
    private void Awake() { instance = this; if (m_environments.Count == 0) m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true }); AddThunderStorm(); AddRoomWeathers(); }
    // The weathers the dungeon rooms force: the crypt's, the swamp's rain and the snowstorm, each with its fog.
    private void AddRoomWeathers()
    {
        foreach (string name in new[] { "Crypt", "SwampRain", "SnowStorm" })
            m_environments.Add(new EnvSetup { m_name = name, m_fogDensityDay = 0.05f, m_fogDensityEvening = 0.05f, m_fogDensityMorning = 0.05f, m_fogDensityNight = 0.05f });
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);
    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public EnvSetup GetCurrentEnvironment() => m_currentEnv ?? (m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null) ?? m_environments.FirstOrDefault();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt) { m_currentEnv = env; ShowEnvObject(env); }
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; m_currentEnv = null; if (m_forceEnv.Length > 0) SetEnv(GetEnv(m_forceEnv), 1f, 0f, 0f, 0f, 0f); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiome() => Player.m_localPlayer != null && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiomeSector(0, 0) : BiomeSector.EmptyMeadows;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0);
    public float GetDayFraction() { double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; return (float)(t % m_dayLengthSec / m_dayLengthSec); }
    public static bool IsDay() { if (instance == null) return true; float f = instance.GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsDaylight() => IsDay();
    public static bool IsWet() => instance?.GetCurrentEnvironment()?.m_isWet ?? false;
    public static bool IsFreezing() => instance?.GetCurrentEnvironment()?.m_isFreezing ?? false;
    public static bool IsCold() => instance?.GetCurrentEnvironment()?.m_isCold ?? false;
}

public partial class EnvZone : MonoBehaviour
{
    private static EnvZone s_triggered;
    public string m_environment = "";
    public bool m_force = true;
    private bool m_holds;
    // A forcing zone forces its weather as the local player comes in, and gives it back as he leaves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider collider)
    {
        if (s_triggered != this && m_force && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment(m_environment);
        s_triggered = this;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider collider)
    {
        if (s_triggered != this) return;
        s_triggered = null;
        if (m_force && EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
    }
    // The engine's trigger messages for the local player's body: each frame he is in the zone's volume, once as he leaves it.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        Collider volume = GetComponent<Collider>();
        bool holds = player != null && volume != null && volume.enabled && volume.bounds.Contains(player.transform.position);
        if (holds) OnTriggerStay(player.GetComponent<Collider>());
        else if (m_holds) OnTriggerExit(player != null ? player.GetComponent<Collider>() : null);
        m_holds = holds;
    }
}

public partial class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    private float[] m_normalizedDepth = new float[4];
    private float m_oneDepth = -1f;
    private void Awake() => Instances.Add(this);
    private void OnDestroy() => Instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DetectWaterDepth() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupMaterial() { }
    /// <summary>
    /// The surface here is the flat world water level for every point and wave factor, unlike the
    /// game's WaterVolume, which adds wave height.
    /// </summary>
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}

public partial class Thunder : MonoBehaviour
{
    public float m_flashAltitude = 100f, m_thunderDelayMin = 3f, m_thunderDelayMax = 5f;
    public EffectList m_flashEffect = new EffectList();
    public EffectList m_thunderEffect = new EffectList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoFlash()
    {
        Vector3 around = Camera.main != null ? Camera.main.transform.position : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(m_flashDistanceMin, m_flashDistanceMax);
        m_flashPos = around + new Vector3(off.x, m_flashAltitude, off.y);
        m_flashEffect.Create(m_flashPos, Quaternion.identity);
        m_thunderTimer = UnityEngine.Random.Range(m_thunderDelayMin, m_thunderDelayMax);
    }
}

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public static Pathfinding instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Any path is the straight line from start to end and always succeeds in this stub, and every
    /// point counts as valid, whereas the game's Pathfinding searches a navigation mesh per agent
    /// type and can fail.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    { path.Clear(); path.Add(from); path.Add(to); return true; }
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType) { point = center; return true; }
}

public partial class LiquidVolume : MonoBehaviour
{
    public LiquidType m_liquidType = LiquidType.Tar;
    public float m_level = 10f;
    public float GetSurface(Vector3 p) => transform.position.y + m_level;
}
public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    // The liquid surface at a point: the world's water level (no waves in the stand-in).
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
}

public static class DUtils
{
    public static double PerlinNoise(double x, double y) => Mathf.PerlinNoise((float)x, (float)y);
}
