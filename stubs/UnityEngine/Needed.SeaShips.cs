// Stand-in for Unity's physics step (UnityEngine.PhysicsModule), plainly: after the FixedUpdate pass every active,
// non-kinematic rigidbody takes gravity, its damping and the forces and torques it was given (a force at a point
// turns it about its centre of mass), moves and turns by its velocities, and comes to rest on the terrain or a
// collider under it, or where the world stand-in says it floats (s_floor). Moving bodies that meet another body
// (bounds against bounds, characters aside: the stand-in's characters walk by their transforms) lose their closing
// speed and hear OnCollisionEnter/Stay/Exit. A body that rests untouched sleeps until something wakes it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Rigidbody
    {
        Vector3? m_inertia;
        Collider[] m_own;
        int m_ownFrame = -1000;
        internal bool m_asleep;
        internal Vector3 m_restAt;

        // Its own colliders (looked up again each second), the enabled solid ones.
        internal IEnumerable<Collider> Own()
        {
            if (Time.frameCount - m_ownFrame >= 60 || m_own.Any(c => c == null)) { m_own = GetComponentsInChildren<Collider>().Where(c => c.attachedRigidbody == this).ToArray(); m_ownFrame = Time.frameCount; }
            return m_own.Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy);
        }

        // Unless set, the inertia of the box round its colliders (in its own frame), as the engine works it out.
        Vector3 Inertia()
        {
            var box = new Bounds(Vector3.zero, Vector3.zero);
            var inv = transform.worldToLocalMatrix;
            foreach (var c in Own())
            {
                Bounds lb = c.LocalBounds; var m = inv * c.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++) box.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            }
            var s = Vector3.Max(box.size, Vector3.one * 0.2f);
            return mass / 12f * new Vector3(s.y * s.y + s.z * s.z, s.x * s.x + s.z * s.z, s.x * s.x + s.y * s.y);
        }

        // The turn a force at a point gives: cross(point - centre of mass, force) over the inertia, in the body's frame.
        void Torque(Vector3 force, Vector3 point, ForceMode mode)
        {
            if (isKinematic) return;
            var torque = Quaternion.Inverse(rotation) * Vector3.Cross(point - worldCenterOfMass, force);
            var inertia = inertiaTensor;
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange) inertia /= Mathf.Max(mass, 1e-6f);
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) torque *= Time.fixedDeltaTime;
            angularVelocity += rotation * new Vector3(torque.x / Mathf.Max(inertia.x, 1e-6f), torque.y / Mathf.Max(inertia.y, 1e-6f), torque.z / Mathf.Max(inertia.z, 1e-6f));
            m_asleep = false;
        }
    }

    public partial class BoxCollider
    {
        // A ray against the turned box itself, not its bounds: the distance along the ray and the face's normal;
        // false when it misses or starts inside.
        internal bool TurnedRay(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            var m = transform.worldToLocalMatrix;
            Vector3 o = m.MultiplyPoint3x4(ray.origin) - center, d = m.MultiplyVector(ray.direction), e = size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < -e[i] || o[i] > e[i]) return false; continue; }
                float a = (-e[i] - o[i]) / d[i], b = (e[i] - o[i]) / d[i];
                if (a > b) { var t = a; a = b; b = t; }
                if (a > near) { near = a; axis = i; }
                far = Mathf.Min(far, b);
            }
            if (axis < 0 || near > far || near < 0f) return false;
            var n = Vector3.zero; n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = transform.localToWorldMatrix.MultiplyVector(n).normalized;
            distance = near;
            return true;
        }
    }

    public static partial class Physics
    {
        // Where a body floats: the lowest its position may go (ships on the sea), else negative infinity.
        internal static Func<Rigidbody, float> s_floor;
        static readonly HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        static List<Rigidbody> s_bodies = new List<Rigidbody>();
        static int s_bodiesSeen = -1;
        static Object s_bodiesLast;

        internal static void StepBodies(float dt)
        {
            var live = Object.s_live;
            if (live.Count != s_bodiesSeen || live.Count > 0 && !ReferenceEquals(live[live.Count - 1], s_bodiesLast))
            { s_bodies = live.OfType<Rigidbody>().ToList(); s_bodiesSeen = live.Count; s_bodiesLast = live.Count > 0 ? live[live.Count - 1] : null; }
            var bodies = s_bodies.Where(b => b.m_alive && !b.m_dying && !b.isKinematic && b.gameObject.activeInHierarchy && !Object.InAsset(b)).ToList();
            var moved = new List<Rigidbody>();
            foreach (var b in bodies)
            {
                if (b.m_asleep && b.transform.position == b.m_restAt && b.linearVelocity == Vector3.zero && b.angularVelocity == Vector3.zero) continue;
                b.m_asleep = false;
                var v = b.linearVelocity;
                if (b.useGravity) v += gravity * dt;
                v *= Mathf.Clamp01(1f - b.linearDamping * dt);
                var w = b.angularVelocity * Mathf.Clamp01(1f - b.angularDamping * dt);
                var k = b.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotation) != 0) w = Vector3.zero;
                var t = b.transform;
                var to = t.position + v * dt;
                bool walker = b.gameObject.layer == LayerMask.NameToLayer("character");
                if (v.y < 0f && !walker && Rest(b, t.position, ref to)) v.y = 0f;
                if (w.sqrMagnitude > 1e-10f) t.rotation = Quaternion.AngleAxis(w.magnitude * Mathf.Rad2Deg * dt, w.normalized) * t.rotation;
                t.position = to;
                b.linearVelocity = v; b.angularVelocity = w;
                if (v.sqrMagnitude > 1e-8f) { if (!walker) moved.Add(b); }
                else if (w.sqrMagnitude < 1e-8f) { b.m_asleep = true; b.m_restAt = t.position; }
            }
            if (moved.Count > 0 || s_touching.Count > 0) Contacts(bodies, moved);
        }

        // Comes to rest on the floor it floats at, the terrain or a collider under it, instead of going below.
        static bool Rest(Rigidbody b, Vector3 from, ref Vector3 to)
        {
            float bottom = from.y, floats = s_floor != null ? s_floor(b) : float.NegativeInfinity, floor = floats;
            var own = b.Own().ToList();
            if (own.Count > 0) bottom = own.Min(c => c.bounds.min.y);
            float lift = from.y - bottom;
            var ground = s_ground != null ? s_ground(to.x, to.z) : (null, 0f);
            if (ground.collider != null) floor = Math.Max(floor, ground.height + lift);
            var start = new Vector3(to.x, bottom + 0.05f, to.z);
            if (float.IsNegativeInfinity(floats)) // a floating body rests on its floor or the ground only
                foreach (var hit in Cast(start, 0f, Vector3.down, from.y - to.y + 0.05f, AllLayers, QueryTriggerInteraction.Ignore))
                    if (hit.collider.attachedRigidbody != b && !hit.collider.transform.IsChildOf(b.transform)) { floor = Math.Max(floor, hit.point.y + lift); break; }
            if (to.y >= floor) return false;
            to.y = floor;
            return true;
        }

        // Bodies meeting bodies: the closing speed along the shallowest overlap goes (shared by mass), both hear of it.
        static void Contacts(List<Rigidbody> bodies, List<Rigidbody> moved)
        {
            int character = LayerMask.NameToLayer("character");
            Collider[] Solid(Rigidbody r) => r.Own().Where(c => c.bounds.size != Vector3.zero).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            var others = bodies.Where(r => r.gameObject.layer != character).Select(r => (r, Solid(r))).Where(p => p.Item2.Length > 0).ToList();
            foreach (var a in moved)
                foreach (var ca in Solid(a))
                    foreach (var (o, cols) in others)
                    {
                        if (o == a || o.transform.IsChildOf(a.transform) || a.transform.IsChildOf(o.transform)) continue;
                        foreach (var cb in cols)
                        {
                            Bounds x = ca.bounds, y = cb.bounds;
                            if (!x.Intersects(y) || now.Contains((cb, ca))) continue;
                            now.Add((ca, cb));
                            var depth = Vector3.Min(x.max - y.min, y.max - x.min);
                            int axis = depth.x < depth.y ? (depth.x < depth.z ? 0 : 2) : (depth.y < depth.z ? 1 : 2);
                            var n = Vector3.zero; n[axis] = x.center[axis] < y.center[axis] ? -1f : 1f; // from cb towards ca
                            var rel = a.linearVelocity - o.linearVelocity;
                            float closing = -Vector3.Dot(rel, n), impulse = 0f;
                            if (closing > 0f)
                            {
                                float ma = a.mass, mb = o.mass, share = mb / (ma + mb);
                                impulse = closing * ma * share;
                                a.linearVelocity += n * closing * share;
                                o.linearVelocity -= n * closing * (1f - share);
                                o.m_asleep = false;
                            }
                            var point = y.ClosestPoint(x.center);
                            bool fresh = !s_touching.Contains((ca, cb)) && !s_touching.Contains((cb, ca));
                            Tell(a, fresh, ca, cb, point, n, o.linearVelocity - a.linearVelocity + n * closing, impulse);
                            Tell(o, fresh, cb, ca, point, -n, a.linearVelocity - o.linearVelocity - n * closing, impulse);
                        }
                    }
            foreach (var gone in s_touching.Where(p => !now.Contains(p) && !now.Contains((p.Item2, p.Item1))).ToList())
                foreach (var (self, other) in new[] { gone, (gone.Item2, gone.Item1) })
                    if (self != null && self.m_alive && self.attachedRigidbody != null) Tell(self.attachedRigidbody, null, self, other, Vector3.zero, Vector3.zero, Vector3.zero, 0f);
            s_touching.Clear();
            s_touching.UnionWith(now);
        }

        static void Tell(Rigidbody to, bool? fresh, Collider self, Collider other, Vector3 point, Vector3 normal, Vector3 relative, float impulse)
        {
            var c = new Collision { collider = other, relativeVelocity = relative, impulse = normal * impulse };
            if (fresh != null) c.m_contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = self, otherCollider = other } };
            string message = fresh == null ? "OnCollisionExit" : fresh.Value ? "OnCollisionEnter" : "OnCollisionStay";
            foreach (var mb in to.GetComponents<MonoBehaviour>())
            {
                var key = (mb.GetType(), message);
                if (!s_messages.TryGetValue(key, out var m)) s_messages[key] = m = MonoBehaviour.Find(key.Item1, message, 1) ?? MonoBehaviour.Find(key.Item1, message, 0);
                if (m != null && mb.m_alive && mb.isActiveAndEnabled) mb.Call(m, m.GetParameters().Length == 1 ? new object[] { c } : new object[0]);
            }
        }
        static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> s_messages = new Dictionary<(Type, string), System.Reflection.MethodInfo>();
    }
}
