// Stand-in for Valheim's zone loading round the player and the map's location pins (assembly_valheim: ZoneSystem,
// Minimap): the zones round the local player are spawned (their locations placed) as he moves; the minimap keeps a pin
// with the location's icon for every location that shows one.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZoneSystem
{
    public int m_activeArea = 2;

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        var centre = GetZone(Player.m_localPlayer.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
                if (!m_generatedZones.Contains(new Vector2s(centre.x + x, centre.y + y))) SpawnZone(new Vector2s(centre.x + x, centre.y + y), SpawnMode.Full, out _);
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
