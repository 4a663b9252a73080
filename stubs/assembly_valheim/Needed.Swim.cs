// Stand-in for the game's character falling and swimming (assembly_valheim: Character's ground contact, gravity and
// buoyancy): a walking character with a body that uses gravity stands on the highest ground, deck or collider under
// his feet (he climbs up to a metre onto it); with nothing under him he falls; in water deeper than his swim depth he
// floats with his feet that deep below the surface and swims. Where nothing is known under him (no terrain loaded,
// he is inside it, or neither ground, collider nor water lies within 50 m below him: the stand-in's rooms high in the
// sky are not all solid) he stays where he is. A creature's walk keeps to the ground as the game's paths do: it does not
// step off where the ground under it drops more than 3 m (a blow's push can still move it over).
using System;
using UnityEngine;

public partial class Character
{
    const float Climb = 1f, Reach = 50f;
    static int s_groundMask;
    [NonSerialized] private bool m_inAir, m_swimming;
    [NonSerialized] private float m_fallSpeed;
    [NonSerialized] private Vector3 m_restedAt = new Vector3(float.NaN, 0f, 0f);

    // One physics step of falling, landing and floating, after his own walk has moved him.
    private void Fall(float dt, Vector3 was)
    {
        if (m_body == null || m_body.isKinematic || !m_body.useGravity || m_flying || IsAttached() || IsTeleporting())
        { m_inAir = m_swimming = false; m_fallSpeed = 0f; return; }
        Vector3 p = transform.position;
        if (!m_inAir && p == m_restedAt) return; // standing still where he last stood
        var terrain = Physics.s_ground != null ? Physics.s_ground(p.x, p.z) : (null, 0f);
        if (terrain.collider == null || terrain.height > p.y + Climb) { Stay(p); return; }
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float floor = float.NegativeInfinity;
        foreach (var hit in Physics.RaycastAll(p + Vector3.up * Climb, Vector3.down, Climb + Reach, s_groundMask, QueryTriggerInteraction.Ignore))
            if (hit.collider.attachedRigidbody != m_body && !hit.collider.transform.IsChildOf(transform) && hit.point.y > floor) floor = hit.point.y;
        float swimAt = m_canSwim ? Floating.GetLiquidLevel(p) - m_swimDepth : float.NegativeInfinity;
        float stand = Math.Max(floor, swimAt);
        if (!m_inAir && !m_swimming && !IsPlayer() && m_pushForce == Vector3.zero && stand < p.y - 3f && (p.x != was.x || p.z != was.z)) { transform.position = was; Stay(was); return; }
        if (stand < p.y - Reach) { Stay(p); return; }
        if (p.y > stand + 0.01f) // nothing under his feet: he falls
        {
            m_fallSpeed += Physics.gravity.magnitude * dt;
            p.y = Math.Max(stand, p.y - m_fallSpeed * dt);
        }
        else p.y = stand;
        m_swimming = p.y <= swimAt + 0.01f && swimAt >= floor;
        m_inAir = !m_swimming && p.y > floor + 0.01f;
        if (!m_inAir) { m_fallSpeed = 0f; m_lastGroundTouch = 0f; m_maxAirAltitude = p.y; }
        if (p.y != transform.position.y) transform.position = p;
        m_restedAt = m_inAir ? new Vector3(float.NaN, 0f, 0f) : p;
    }

    private void Stay(Vector3 p) { m_inAir = m_swimming = false; m_fallSpeed = 0f; m_restedAt = p; }
}

// The game's ship prefabs carry a ladder on each side for whoever is in the water: its foot a metre under the hull,
// where a swimmer is, and its top (the ladder's target) on the deck above it.
public static partial class VanillaPrefabs
{
    private static void Ladders(GameObject ship, Vector3 size)
    {
        foreach (float side in new[] { -1f, 1f })
        {
            var foot = new GameObject("ladder");
            foot.transform.SetParent(ship.transform, false);
            foot.transform.localPosition = new Vector3(side * (size.x / 2f + 0.3f), -1f, -size.z / 4f);
            var top = new GameObject("ladder_top").transform;
            top.SetParent(foot.transform, false);
            top.localPosition = new Vector3(-side * 1f, 2f, 0f);
            foot.AddComponent<Ladder>().m_targetPos = top;
        }
    }
}
