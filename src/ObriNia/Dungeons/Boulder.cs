/*
 * Drops a boulder straight down from Hole to the height of Stop, then rolls it with an easing to
 * Stop. Each frame its position comes only from the time stored under the "fired" key in the
 * shared RoomState. Start builds the rock model and a disabled sphere collider. While that key is
 * zero, Update holds the rock in the hole and stamps the key when the local player walks into the
 * trip box; once stamped, it derives the fall and roll from elapsed time. Landing effects and
 * damage to the local player happen at most once per firing, and only if the landing is less than
 * three seconds old.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A boulder that drops out of a hole and rolls to a stop. Everything here is dead
    /// reckoning on a clock that started when someone set it off, so it is at the same
    /// place on every client. Damage is dealt to the local player only.
    /// </summary>
    public sealed class Boulder : MonoBehaviour
    {
        /// <summary>
        /// Update does nothing until this is set and valid; setting the "fired" key under Id back
        /// to zero re-arms the boulder.
        /// </summary>
        internal RoomState State;
        internal string Id = "boulder";
        /// <summary>
        /// Both are in this object's local space; Stop.y is the floor height where the fall ends.
        /// </summary>
        internal Vector3 Hole, Stop;
        internal float Radius = 1.4f, Damage = 60f;
        /// <summary>
        /// A trip box in local space; only its x and z sizes are checked, with a fixed height band
        /// from 1 m below to 3 m above the centre.
        /// </summary>
        internal Vector3 TripCentre, TripSize;
        private const float Gravity = 14f;
        private const float Roll = 1.4f;
        private GameObject rock;
        private SphereCollider body;
        private bool landed, announced;

        private void Start()
        {
            rock = new GameObject("BoulderBody");
            rock.transform.SetParent(transform, false);
            rock.transform.localPosition = Hole;
            GameObject m = Scenery.Decor("Rock_3", rock.transform, Vector3.zero, Quaternion.identity, Vector3.one);
            if (m == null) { Host.Log.LogWarning("IT dung boulder: no rock prefab."); return; }
            Renderer[] rs = m.GetComponentsInChildren<Renderer>(true);
            if (rs.Length > 0)
            {
                Bounds all = rs[0].bounds;
                foreach (Renderer r in rs) all.Encapsulate(r.bounds);
                // Example: a model with extents (2, 1, 1.5) and Radius 1.4 gets scale 0.7, so its
                // largest half-extent becomes 1.4 and the mesh matches the collider.
                float big = Mathf.Max(all.extents.x, Mathf.Max(all.extents.y, all.extents.z));
                if (big > 0.01f) m.transform.localScale = Vector3.one * (Radius / big);
                // and centred on its own middle, so it sits in the hole rather than behind it
                Bounds b = rs[0].bounds;
                // The bounds are gathered again because the scale just changed, and the first set
                // was measured before rescaling.
                foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                m.transform.position += rock.transform.position - b.center;
            }
            body = rock.AddComponent<SphereCollider>();
            body.radius = Radius;
            // The collider stays off while the rock hangs and falls; Update turns it on only once
            // the fall is over.
            body.enabled = false;
            int pieceLayer = LayerMask.NameToLayer("piece");
            if (pieceLayer >= 0) rock.layer = pieceLayer;
        }

        private bool Tripped()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return false;
            // The test runs in this object's local space, so the trip box moves and turns with the
            // room.
            Vector3 d = transform.InverseTransformPoint(p.transform.position) - TripCentre;
            return Mathf.Abs(d.x) < TripSize.x / 2 && Mathf.Abs(d.z) < TripSize.z / 2
                && d.y > -1f && d.y < 3f;
        }

        private void Update()
        {
            if (rock == null || State == null || !State.Valid) return;
            // Zero means not fired; any other value is the shared start time that every client
            // measures from.
            long fired = State.GetLong(State.K(Id, "fired"));
            if (fired == 0)
            {
                rock.transform.localPosition = Hole;
                if (body != null) body.enabled = false;
                // Both flags are cleared so that a re-armed boulder can announce its next landing.
                landed = announced = false;
                if (Tripped()) State.Set(State.K(Id, "fired"), RoomState.Now());
                return;
            }
            double t = RoomState.Since(fired);
            float drop = Hole.y - Stop.y;
            // The fall time comes from drop = g t²/2, so a 3.5 m drop gives sqrt(7/14) ≈ 0.71 s. A
            // negative drop counts as zero, so the roll starts at once.
            float fall = Mathf.Sqrt(2f * Mathf.Max(0f, drop) / Gravity);
            // first straight down out of the hole, then a roll to where it stops
            Vector3 p;
            Quaternion spin = Quaternion.identity;
            if (t < fall) { float y = Hole.y - 0.5f * Gravity * (float)(t * t); p = new Vector3(Hole.x, y, Hole.z); }
            else
            {
                // e runs from 0 to 1 over Roll seconds, and the next line eases it out so the rock
                // slows to rest; halfway through the roll, e = 0.5 becomes 0.75.
                float e = Mathf.Clamp01((float)((t - fall) / Roll));
                e = 1 - (1 - e) * (1 - e);
                Vector3 floor = new Vector3(Hole.x, Stop.y, Hole.z);
                p = Vector3.Lerp(floor, Stop, e);
                Vector3 run = Stop - floor;
                // The angle is the distance rolled divided by the radius, in degrees, about the
                // horizontal axis across the run, so the rock rolls without seeming to slide;
                // radii under 0.5 use 0.5.
                if (run.magnitude > 0.01f)
                    spin = Quaternion.AngleAxis(run.magnitude * e / Mathf.Max(0.5f, Radius) * Mathf.Rad2Deg,
                        Vector3.Cross(Vector3.up, run.normalized));
                // landed is set even when the landing is more than three seconds old, so a client
                // that arrives late puts the rock in place without effects or damage.
                if (!landed)
                {
                    landed = true;
                    if (t - fall < 3.0 && !announced)
                    {
                        announced = true;
                        // it has really landed: dust, a sound, the camera
                        Vector3 was = transform.TransformPoint(new Vector3(Hole.x, Stop.y, Hole.z));
                        Fx.Play("vfx_troll_rock_destroyed", was, Quaternion.identity, 6f, 1.5f);
                        Fx.Play("sfx_troll_rock_destroyed", was, Quaternion.identity, 5f, 1f);
                        Fx.Shake(was, 40f, 0.25f);
                        Player pl = Player.m_localPlayer;
                        if (pl != null && !pl.IsDead())
                        {
                            float dx = pl.transform.position.x - was.x, dz = pl.transform.position.z - was.z;
                            // Hits only within Radius + 0.9 m horizontally and 3 m vertically of
                            // the landing point, and each client checks only its own player.
                            if (Mathf.Sqrt(dx * dx + dz * dz) < Radius + 0.9f
                                && Mathf.Abs(pl.transform.position.y - was.y) < 3f)
                            {
                                HitData h = new HitData();
                                h.m_damage.m_blunt = Damage;
                                h.m_point = pl.transform.position;
                                h.m_dir = Vector3.down;
                                h.m_pushForce = 80f;
                                pl.Damage(h);
                            }
                        }
                    }
                }
            }
            rock.transform.localPosition = p;
            rock.transform.localRotation = spin;
            // The collider turns on once the fall time has passed, so it blocks during the roll
            // and at rest.
            if (body != null) body.enabled = t >= fall;
        }
    }
}
