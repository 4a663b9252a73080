// Stand-in for Valheim's locations, zone loading and the map's location pins (assembly_valheim: ZoneSystem, Minimap):
// the game's own locations the mod uses are set up and a new world's locations generated; the zones round the local
// player load as he moves (each with its terrain, its locations placed the first time) and those he leaves unload;
// the minimap keeps a pin for every location showing an icon.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

public partial class ZoneSystem
{
    public int m_activeArea = 2;

    private void Update()
    {
        // The server generates a new world's locations once the world has started.
        if (!LocationsGenerated && ZNet.instance != null && ZNet.instance.IsServer()) GenerateLocations();
        if (Player.m_localPlayer == null) return;
        var centre = GetZone(Player.m_localPlayer.transform.position);
        // The zones he has left unload, their terrain leaving the world; a zone he comes (back) to loads.
        foreach (var z in m_loadedZones.Where(z => Mathf.Abs(z.x - centre.x) > m_activeArea || Mathf.Abs(z.y - centre.y) > m_activeArea).ToList())
        { m_loadedZones.Remove(z); m_zoneRoots[z].GetComponentInChildren<Heightmap>(true).gameObject.SetActive(false); }
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                if (!m_loadedZones.Contains(new Vector2s(centre.x + x, centre.y + y))) SpawnZone(new Vector2s(centre.x + x, centre.y + y), SpawnMode.Full, out _);
    }
}

public partial class Minimap
{
    private readonly Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    private float m_updateLocationsTimer;

    // Once a second: a pin for each location shown always or once placed, with its icon; pins of gone ones removed.
    private void LocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer > 0f || ZoneSystem.instance == null) return;
        m_updateLocationsTimer = 1f;
        var icons = new Dictionary<Vector3, string>();
        foreach (var li in ZoneSystem.instance.m_locationInstances.Values)
            if (li.m_location.m_iconAlways || li.m_location.m_iconPlaced && li.m_placed) icons[li.m_position] = li.m_location.m_prefabName;
        foreach (var gone in m_locationPins.Keys.Where(p => !icons.ContainsKey(p)).ToList()) { RemovePin(m_locationPins[gone]); m_locationPins.Remove(gone); }
        foreach (var kv in icons)
        {
            if (m_locationPins.ContainsKey(kv.Key)) continue;
            var icon = GetLocationIcon(kv.Value);
            if (icon == null) continue;
            var pin = AddPin(kv.Key, PinType.None, "", false, false);
            pin.m_icon = icon;
            m_locationPins[kv.Key] = pin;
        }
    }
}

// A new world's locations: each location is tried in random zones (within its distance band) and at random points in
// a zone, by its biome and biome area, altitude, forest, terrain delta, nearby locations and vegetation, till its
// quantity stands.
public partial class ZoneSystem
{
    private void GenerateAll()
    {
        foreach (var location in m_locations.Where(l => l.m_enable).OrderByDescending(l => l.m_prioritized).ToList())
        {
            var run = GenerateLocationsTimeSliced(location, Stopwatch.StartNew(), new ZPackage());
            while (run.MoveNext()) { }
        }
        LocationsGenerated = true;
    }

    private IEnumerator PlaceTimeSliced(ZoneLocation location)
    {
        var gen = WorldGenerator.instance;
        var random = new System.Random(gen.GetSeed() + location.m_prefabName.GetStableHashCode());
        float min = location.m_minDistance, max = location.m_maxDistance > 0f ? location.m_maxDistance : 10000f;
        float R() => (float)random.NextDouble();
        int placed = m_locationInstances.Values.Count(i => i.m_location.m_prefabName == location.m_prefabName);
        int range = Mathf.CeilToInt(max / c_ZoneSize);
        for (int attempt = 0; attempt < 20000 && placed < location.m_quantity; attempt++)
        {
            if (attempt % 500 == 499) yield return null;
            var zone = new Vector2s(random.Next(-range, range + 1), random.Next(-range, range + 1));
            if (m_locationInstances.ContainsKey(zone)) continue;
            var centre = GetZonePos(zone);
            if ((location.m_biomeArea & gen.GetBiomeArea(centre)) == 0) continue;
            float spread = Mathf.Max(0f, 32f - location.m_exteriorRadius);
            for (int i = 0; i < 20; i++)
            {
                var p = centre + new Vector3((R() * 2f - 1f) * spread, 0f, (R() * 2f - 1f) * spread);
                float distance = new Vector2(p.x, p.z).magnitude;
                if (distance < min || distance > max || (location.m_biome & gen.GetBiome(p)) == 0) continue;
                p.y = gen.GetHeight(p.x, p.z, out Color mask);
                float altitude = p.y - m_waterLevel;
                if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
                if (location.m_inForest && (WorldGenerator.GetForestFactor(p) < location.m_forestTresholdMin || WorldGenerator.GetForestFactor(p) > location.m_forestTresholdMax)) continue;
                gen.GetTerrainDelta(p, location.m_exteriorRadius, out float delta, out _);
                if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta) continue;
                if (HaveLocationInRange(location.m_prefab.m_assetID, location.m_group, p, location.m_minDistanceFromSimilar)) continue;
                if (mask.a < location.m_minimumVegetation || mask.a > location.m_maximumVegetation) continue;
                RegisterLocation(location, p, false);
                placed++;
                break;
            }
        }
        if (placed < location.m_quantity) UnityEngine.Debug.LogWarning("Failed to place all " + location.m_prefabName + ", placed " + placed + " out of " + location.m_quantity);
    }
}

// The game's own locations the mod copies parts of: Haldor's camp (its force field dome) and Hildir's camp (her music),
// blank placeholders with those parts.
public partial class ZoneSystem
{
    private GameObject m_vanillaLocations;

    private void VanillaLocations()
    {
        if (m_vanillaLocations != null) return;
        m_vanillaLocations = new GameObject("_VanillaLocations");
        m_vanillaLocations.SetActive(false);
        GameObject Part(GameObject parent, string name) { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); return go; }
        GameObject Add(string name, Heightmap.Biome biome, int quantity)
        {
            var prefab = Part(m_vanillaLocations, name);
            prefab.AddComponent<Location>().m_exteriorRadius = 20f;
            m_locations.Add(new ZoneLocation { m_prefabName = name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(prefab), m_biome = biome, m_quantity = quantity, m_prioritized = true, m_iconPlaced = true, m_exteriorRadius = 20f, m_interiorRadius = 20f, m_minDistance = 1000f, m_maxTerrainDelta = 6f });
            return prefab;
        }
        var field = Part(Add("Vendor_BlackForest", Heightmap.Biome.BlackForest, 3), "ForceField");
        field.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        field.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        var music = Part(Add("Hildir_camp", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 1), "Music_Hildir");
        music.AddComponent<MusicLocation>();
        music.AddComponent<AudioSource>();
    }
}
