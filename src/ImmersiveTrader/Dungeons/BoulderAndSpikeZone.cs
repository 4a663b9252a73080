/*
 * Two floor traps that act on the local player. Boulder keeps its trip time in RoomState under a
 * key built from Id. While that value is 0 the rock waits at Hole and the trip box can set it.
 * After that, every frame works out the rock's pose from the time elapsed since that value. At
 * landing it plays effects and deals one hit. SpikeZone hurts a player standing inside its box at
 * most once every 0.6 seconds.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class Boulder : MonoBehaviour
    {
        /// <summary>
        /// Nothing moves until State is set and Valid.
        /// </summary>
        internal RoomState State;
        internal string Id = "boulder";
        /// <summary>
        /// Both points are in this object's local space, since they are written to the rock's
        /// localPosition. Stop.y is the floor height the rock drops to.
        /// </summary>
        internal Vector3 Hole, Stop;
        internal float Radius = 1.4f, Damage = 60f;
        /// <summary>
        /// A box in local space: only x and z of TripSize are used, while the vertical band is
        /// fixed at -1 to 3 around TripCentre.
        /// </summary>
        internal Vector3 TripCentre, TripSize;

        private GameObject rock;
        private SphereCollider body;
        private bool landed, announced;

        private const float Gravity = 14f;   // the rock's fall acceleration
        private const float Roll = 1.4f;     // rolling out along the passage

        private void Start()
        {
            rock = new GameObject("BoulderBody");
            rock.transform.SetParent(transform, false);
            rock.transform.localPosition = Hole;
            GameObject mesh = Scenery.Decor("Rock_3", rock.transform, Vector3.zero, Quaternion.identity, Vector3.one);
            if (mesh == null) { Host.Log.LogWarning("IT dung boulder: no rock prefab."); return; }
            Renderer[] rs = mesh.GetComponentsInChildren<Renderer>(true);
            if (rs.Length > 0)
            {
                Bounds all = rs[0].bounds;
                foreach (Renderer r in rs) all.Encapsulate(r.bounds);
                // The largest half-extent is scaled to Radius. For example, an extent of 0.7 with
                // Radius 1.4 gives a scale of 2.
                float e = Mathf.Max(all.extents.x, Mathf.Max(all.extents.y, all.extents.z));
                if (e > 0.01f) mesh.transform.localScale = Vector3.one * (Radius / e);
                // The world bounds change with the scale, so they are measured again before the
                // mesh is centred on the rock's origin.
                Bounds b2 = rs[0].bounds;
                foreach (Renderer r in rs) b2.Encapsulate(r.bounds);
                mesh.transform.position += rock.transform.position - b2.center;    // seated on its centre
            }
            body = rock.AddComponent<SphereCollider>();
            body.radius = Radius;
            body.enabled = false;                            // it sits in the hole until it is let go
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0) rock.layer = layer;
        }

        private bool Tripped()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return false;
            Vector3 d = transform.InverseTransformPoint(p.transform.position) - TripCentre;
            return Mathf.Abs(d.x) < TripSize.x / 2f && Mathf.Abs(d.z) < TripSize.z / 2f && d.y > -1f && d.y < 3f;
        }

        private void Update()
        {
            if (rock == null || State == null || !State.Valid) return;
            long fired = State.GetLong(State.K(Id, "fired"), 0L);

            // Writing 0 back to the key re-arms the trap: the rock returns to Hole and both flags
            // reset.
            if (fired == 0)                                  // resting: up in its hole, inside the wall
            {
                rock.transform.localPosition = Hole;
                if (body != null) body.enabled = false;
                landed = announced = false;
                if (Tripped()) State.Set(State.K(Id, "fired"), RoomState.Now());
                return;
            }
            double t = RoomState.Since(fired);

            // fall out of the hole on gravity, then roll on and stop
            float fall = Mathf.Max(0f, Hole.y - Stop.y);
            // From fall = Gravity * t² / 2. A 7 m drop takes sqrt(14 / 14) = 1 s.
            float tFall = Mathf.Sqrt(2f * fall / Gravity);
            Vector3 at;
            Quaternion spin = Quaternion.identity;
            if (t < tFall) at = new Vector3(Hole.x, Hole.y - 0.5f * Gravity * (float)(t * t), Hole.z);
            else
            {
                float u = Mathf.Clamp01((float)((t - tFall) / Roll));
                // Ease-out, so the roll slows to a stop. At u = 0.5 this gives 0.75 of the way.
                u = 1 - (1 - u) * (1 - u);
                Vector3 end = new Vector3(Hole.x, Stop.y, Hole.z);
                at = Vector3.Lerp(end, Stop, u);
                Vector3 travel = Stop - end;
                if (travel.magnitude > 0.01f)
                    spin = Quaternion.AngleAxis(travel.magnitude * u / Mathf.Max(0.5f, Radius) * Mathf.Rad2Deg, Vector3.Cross(Vector3.up, travel.normalized));
                if (!landed)
                {
                    landed = true;
                    // If this component first sees the rock more than 3 s after it landed, landed
                    // is set without any effects or damage, so an old fall is not replayed.
                    if (t - tFall < 3 && !announced)
                    {
                        announced = true;
                        Vector3 p = transform.TransformPoint(new Vector3(Hole.x, Stop.y, Hole.z));
                        Fx.Play("vfx_troll_rock_destroyed", p, Quaternion.identity, 6f, 1.5f);
                        Fx.Play("sfx_troll_rock_destroyed", p, Quaternion.identity, 5f, 1f);
                        Fx.Shake(p, 40f, 0.25f);
                        Player player = Player.m_localPlayer;
                        // Only a player within Radius + 0.9 horizontally and 3 m vertically of the
                        // landing point is hit.
                        if (player != null && !player.IsDead() &&
                            Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), new Vector2(p.x, p.z)) < Radius + 0.9f &&
                            Mathf.Abs(player.transform.position.y - p.y) < 3f)
                        {
                            HitData h = new HitData();
                            h.m_damage.m_blunt = Damage;
                            h.m_point = player.transform.position;
                            h.m_dir = Vector3.down;
                            h.m_pushForce = 80f;
                            player.Damage(h);
                        }
                    }
                }
            }
            rock.transform.localPosition = at;
            rock.transform.localRotation = spin;
            // While it falls the rock has no collider, so it cannot push anything on the way down.
            if (body != null) body.enabled = t >= tFall;      // solid only once it is down on the floor
        }
    }

    /// <summary>Floor spikes: hurts the local player while standing in the box.</summary>
    public sealed class SpikeZone : MonoBehaviour
    {
        internal Vector3 Centre, Size;
        internal float Damage = 30f;
        private float next;

        private void Update()
        {
            // next throttles hits. It is only moved forward when a hit lands, so a player who
            // steps in is hit at once.
            if (Time.time < next) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 d = transform.InverseTransformPoint(p.transform.position) - Centre;
            // Unlike the boulder's trip box, all three axes of Size bound this one.
            if (Mathf.Abs(d.x) > Size.x / 2f || Mathf.Abs(d.y) > Size.y / 2f || Mathf.Abs(d.z) > Size.z / 2f) return;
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
