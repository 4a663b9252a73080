/*
 * Deals pierce damage and plays a hit effect on the local player while they are inside an
 * axis-aligned box given in this object's local space.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Hurts the local player while they stand inside the zone, at most once every 0.6 s.
    /// </summary>
    public sealed class SpikeZone : MonoBehaviour
    {
        internal Vector3 Centre, Size;
        internal float Damage = 30f;
        private float next;

        private void Update()
        {
            if (Time.time < next) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 d = transform.InverseTransformPoint(p.transform.position) - Centre;
            if (Mathf.Abs(d.x) > Size.x / 2 || Mathf.Abs(d.y) > Size.y / 2 || Mathf.Abs(d.z) > Size.z / 2) return;
            // The cooldown starts at each hit, so a player who stays inside takes Damage every 0.6
            // s.
            next = Time.time + 0.6f;
            HitData h = new HitData();
            h.m_damage.m_pierce = Damage;
            h.m_point = p.transform.position;
            h.m_dir = Vector3.up;
            h.m_pushForce = 0f;
            p.Damage(h);
            Fx.Play("vfx_clubhit", p.transform.position + Vector3.up * 0.3f, Quaternion.identity, 2f, 1f);
        }
    }
}
