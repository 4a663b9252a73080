// Stand-in for the game members the sea part patches or reaches (assembly_valheim): Attack's count of fired bursts,
// Character.CustomFixedUpdate (the physics step FixedUpdate hands on), BaseAI.Flee (MonsterAI runs from its target
// at low health), Projectile's flight (FixedUpdate moves it, its ray or the water hits it: OnHit; one that stays after
// a hit sticks there for its time).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    [NonSerialized] private int m_projectileBurstsFired;
}

public partial class Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_dead) return;
        m_seman.Update(fixedDeltaTime);
        if (m_staggerTimer > 0f) m_staggerTimer -= fixedDeltaTime;
        Vector3 was = transform.position;
        UpdateMotion(fixedDeltaTime);
        Fall(fixedDeltaTime, was);
        // He walks by his transform, falls and floats (Fall): his body only keeps what others give it after this.
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = m_body.useGravity ? -Physics.gravity * fixedDeltaTime : Vector3.zero;
    }
}

public partial class BaseAI
{
    // Runs straight away from the point; true while it moves.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        if (away.sqrMagnitude < 1e-4f) away = transform.forward;
        MoveTowards(away.normalized, true);
        return true;
    }
}

public partial class Projectile
{
    [NonSerialized] private float m_flown;
    [NonSerialized] private readonly RaycastHit[] m_rayHits = new RaycastHit[16];

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_didHit) return;
        m_flown += dt;
        if (m_flown > m_ttl) { Destroy(gameObject); return; }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, step = m_vel * dt;
        float len = step.magnitude;
        if (len > 0f)
        {
            int n = Physics.RaycastNonAlloc(from, step / len, m_rayHits, len);
            RaycastHit best = default; float near = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = m_rayHits[i];
                if (h.collider == null || (m_owner != null && h.collider.GetComponentInParent<Character>() == m_owner)) continue;
                if (h.distance < near) { near = h.distance; best = h; }
            }
            if (best.collider != null) { transform.position = best.point; OnHit(best.collider, best.point, false, best.normal); return; }
            transform.position = from + step;
            if (len > 0.01f) transform.rotation = Quaternion.LookRotation(step);
        }
        if (m_canHitWater && transform.position.y < Floating.GetLiquidLevel(transform.position)) OnHit(null, transform.position, true, Vector3.up);
    }

    // Damages what it hit (a character or anything destructible), tells m_onHit, plays its effects and goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null)
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_pushForce = m_attackForce };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        m_onHit?.Invoke(collider, hitPoint, water);
        (water ? m_hitWaterEffects : m_hitEffects).Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null && UnityEngine.Random.value <= m_spawnOnHitChance) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Rigidbody struck = collider != null ? collider.attachedRigidbody : null; // one that stays sticks where it hit for its time
        if (collider != null && (struck != null ? m_stayAfterHitDynamic : m_stayAfterHitStatic))
        { if (m_attachToRigidBody && struck != null) transform.SetParent(struck.transform, true); Invoke(nameof(Gone), m_stayTTL); return; }
        Gone();
    }

    private void Gone()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class Character
{
    // Set by the ground under the character in the game (a ship's deck); here by the one who puts him aboard.
    internal void SetStandingOnShip(Ship ship) { m_standingOnShip = ship; }
}

// What a player does to go to sea: a ship put on deep water, the player aboard it (the ship's volume holds him, he
// stands on its deck) at its helm, the sail set full.
public static partial class GameWorld
{
    // The nearest deep open water to the world's centre (14 m deep or more over 250 m round it and 600 m on outward),
    // and the heading out to sea from there.
    public static Vector3 DeepWater(out Vector3 heading)
    {
        float level = ZoneSystem.instance.m_waterLevel;
        bool Deep(Vector3 p) => WorldGenerator.instance.GetBiome(p.x, p.z) == Heightmap.Biome.Ocean && WorldGenerator.instance.GetHeight(p.x, p.z) < level - 14f;
        for (float r = 300f; r < 8000f; r += 150f)
            for (float a = 0f; a < 360f; a += 10f)
            {
                heading = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), 0f, Mathf.Sin(a * Mathf.Deg2Rad));
                Vector3 p = heading * r, side = Vector3.Cross(Vector3.up, heading);
                bool open = true;
                for (float d = -250f; d <= 850f && open; d += 50f)
                    open = Deep(p + heading * d) && Deep(p + heading * d + side * 250f) && Deep(p + heading * d - side * 250f);
                if (open) return p;
            }
        heading = Vector3.forward;
        return Vector3.zero;
    }

    public static Ship Board(string hull, Vector3 at, Vector3 heading)
    {
        at.y = ZoneSystem.instance.m_waterLevel;
        GameObject prefab = ZNetScene.instance.GetPrefab(hull);
        if (prefab == null || prefab.GetComponent<Ship>() == null) return null;
        var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(heading));
        if (!go.activeSelf) go.SetActive(true);
        var ship = go.GetComponent<Ship>();
        Player player = Player.m_localPlayer;
        Ship left = player.GetStandingOnShip(); // he leaves the helm and the deck of the ship he was on
        if (left != null) { left.m_shipControlls.OnUseStop(player); left.RemovePlayer(player); }
        player.transform.position = at + Vector3.up;
        player.transform.rotation = go.transform.rotation;
        player.SetStandingOnShip(ship);
        ship.AddPlayer(player);
        ship.m_shipControlls.Interact(player, false, false);
        ship.SetSpeed(Ship.Speed.Full);
        return ship;
    }
}

public partial class MonsterAI
{
    [NonSerialized] private float m_timeSinceAttacking;
}

public partial class Character
{
    [NonSerialized] protected Rigidbody m_lastGroundBody;
    [NonSerialized] protected Rigidbody m_lastAttachBody;
    [NonSerialized] protected float m_groundForceTimer;
}

// The flash of a thunderstorm: every few seconds DoFlash sets where it lights and when its thunder follows.
public partial class Thunder
{
    public float m_flashDistanceMin = 50f, m_flashDistanceMax = 200f, m_flashIntervalMin = 10f, m_flashIntervalMax = 30f;
    [NonSerialized] private float m_flashTimer = 10f;
    [NonSerialized] private float m_thunderTimer = -1f;
    [NonSerialized] private Vector3 m_flashPos;

    private void Update()
    {
        m_flashTimer -= Time.deltaTime;
        if (m_flashTimer <= 0f) { m_flashTimer = UnityEngine.Random.Range(m_flashIntervalMin, m_flashIntervalMax); DoFlash(); }
        if (m_thunderTimer > 0f && (m_thunderTimer -= Time.deltaTime) <= 0f) m_thunderEffect.Create(m_flashPos, Quaternion.identity);
    }
}

// The game's mist and ocean cloud effects carry their particle system on a child of that name, drawn with a
// material of that name (the sea's fog and storm clouds clone it).
public static partial class VanillaPrefabs
{
    private static void Mist(GameObject go, string name)
    {
        var child = new GameObject(name, typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        child.transform.SetParent(go.transform, false);
        child.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material((Shader)null) { name = name };
    }
}

// The game's zone prefab: a zone root with its terrain (a heightmap) as a child, as ZoneSystem.m_zonePrefab holds it.
public static partial class VanillaPrefabs
{
    public static GameObject Zone()
    {
        var zone = Make("_Zone");
        UnityEngine.Object.DestroyImmediate(zone.GetComponent<ZNetView>());
        var terrain = new GameObject("Terrain", typeof(Heightmap));
        terrain.transform.SetParent(zone.transform, false);
        return zone;
    }
}

// A ship's storage: the chest on its deck (Raft has none), a child Container as the game's longships carry.
public static partial class VanillaPrefabs
{
    private static void Storage(GameObject ship)
    {
        var chest = new GameObject("piece_chest");
        chest.transform.SetParent(ship.transform, false);
        var box = chest.AddComponent<Container>();
        box.m_name = "$msg_stored";
        box.m_width = ship.name == "Karve" ? 2 : 6;
        box.m_height = ship.name == "Karve" ? 2 : 3;
    }
}
