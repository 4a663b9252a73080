using UnityEngine;
namespace ImmersiveTrader.Dungeons
{
    /// A box volume, given by its half extents in its own space, that kills the local player
    /// standing inside it, at most once every two seconds.
    internal sealed class KillZone : MonoBehaviour
    {
        internal Vector3 Half;
        private float next;

        private void Update()
        {
            var p = Player.m_localPlayer;
            // Only the local player is tested, so each client applies the kill to its own
            // character and nothing is sent for others.
            if (p == null || p.IsDead() || p.IsTeleporting() || Time.time < next) return;
            var o = transform.InverseTransformPoint(p.transform.position);
            if (Mathf.Abs(o.x) > Half.x || Mathf.Abs(o.y) > Half.y || Mathf.Abs(o.z) > Half.z) return;
            next = Time.time + 2f;
            // The damage is far above any health pool and cannot be blocked or dodged, so one hit
            // always kills.
            var h = new HitData { m_damage = { m_damage = 100000f }, m_blockable = false, m_dodgeable = false,
                                  m_point = p.transform.position, m_dir = Vector3.down };
            p.Damage(h);
        }
    }
}
