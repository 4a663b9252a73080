// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): rays, sphere/capsule casts and overlaps hit the
// active colliders by their bounds (rays hit a box collider's turned box itself) (on the layers in the mask; triggers only when asked with Collide; a cast that
// starts inside a collider does not see it) and the game's terrain, a height field the world stand-in hands in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("assembly_valheim")]

namespace UnityEngine
{
    public static partial class Physics
    {
        // The ground under (x, z): the terrain collider there and the height; no collider, no ground there.
        internal static Func<float, float, (Collider collider, float height)> s_ground;
        static List<Collider> s_colliders = new List<Collider>();
        static int s_seen = -1;
        static Object s_lastSeen;

        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            var live = Object.s_live;
            if (live.Count != s_seen || live.Count > 0 && !ReferenceEquals(live[live.Count - 1], s_lastSeen))
            { s_colliders = live.OfType<Collider>().ToList(); s_seen = live.Count; s_lastSeen = live.Count > 0 ? live[live.Count - 1] : null; }
            foreach (var c in s_colliders)
                if (c.m_alive && !c.m_dying && c.enabled && (q == QueryTriggerInteraction.Collide || !c.isTrigger) && (mask & (1 << c.gameObject.layer)) != 0
                    && c.gameObject.activeInHierarchy && !Object.InAsset(c) && c.bounds.size != Vector3.zero) yield return c;
        }

        static bool HasTerrain(int mask) => s_ground != null && (mask & (1 << LayerMask.NameToLayer("terrain"))) != 0;

        static Vector3 GroundNormal(float x, float z)
        {
            float H(float a, float b) => s_ground(a, b).height;
            return new Vector3(H(x - 0.5f, z) - H(x + 0.5f, z), 1f, H(x, z - 0.5f) - H(x, z + 0.5f)).normalized;
        }

        // Sphere (radius 0 = ray) swept along the direction; every hit within the distance, the nearest first.
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            var ray = new Ray(origin, dir);
            foreach (var c in Colliders(mask, q))
            {
                if (radius == 0f && c is BoxCollider box) { if (box.TurnedRay(ray, out var at, out var face) && at <= maxDistance) hits.Add(new RaycastHit { point = ray.GetPoint(at), normal = face, distance = at, collider = c }); continue; }
                var b = c.bounds; b.Expand(radius * 2f);
                if (b.Contains(origin) || !b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var p = ray.GetPoint(d); var n = Vector3.zero; float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    float lo = Math.Abs(p[i] - b.min[i]), hi = Math.Abs(b.max[i] - p[i]);
                    if (lo < best) { best = lo; n = Vector3.zero; n[i] = -1f; }
                    if (hi < best) { best = hi; n = Vector3.zero; n[i] = 1f; }
                }
                hits.Add(new RaycastHit { point = p - n * radius, normal = n, distance = d, collider = c });
            }
            if (HasTerrain(mask) && GroundCast(origin, radius, dir, Math.Min(maxDistance, 4000f), out var t)) hits.Add(t);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Steps along the ray to the first point below the ground, then halves the step to the surface.
        static bool GroundCast(Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float Gap(float d) { var p = origin + dir * d; var g = s_ground(p.x, p.z); return g.collider == null ? float.PositiveInfinity : p.y - radius - g.height; }
            float gap = Gap(0f), at = 0f, next;
            if (gap <= 0f) return false;
            while (true)
            {
                next = Math.Min(maxDistance, at + Math.Max(Math.Min(1f, maxDistance / 8f), float.IsInfinity(gap) ? 1f : gap * 0.3f));
                float g = Gap(next);
                if (g <= 0f) break;
                if (next >= maxDistance) return false;
                at = next; gap = g;
            }
            for (int i = 0; i < 16; i++) { float mid = (at + next) * 0.5f; if (Gap(mid) > 0f) at = mid; else next = mid; }
            var c = origin + dir * next;
            var ground = s_ground(c.x, c.z);
            hit = new RaycastHit { point = new Vector3(c.x, ground.height, c.z), normal = GroundNormal(c.x, c.z), distance = next, collider = ground.collider };
            return true;
        }

        // The terrain collider when the sphere reaches below the ground (the centre and four points round it).
        static Collider GroundInSphere(Vector3 c, float r)
        {
            foreach (var o in new[] { Vector2.zero, new Vector2(0.7f, 0f), new Vector2(-0.7f, 0f), new Vector2(0f, 0.7f), new Vector2(0f, -0.7f) })
            {
                var g = s_ground(c.x + o.x * r, c.z + o.y * r);
                if (g.collider != null && c.y - r * Mathf.Sqrt(1f - o.sqrMagnitude) < g.height) return g.collider;
            }
            return null;
        }

        // Spheres along the segment (one sphere for a point): the colliders they touch, the terrain among them.
        static List<Collider> Overlap(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q)
        {
            int n = 1 + (int)Math.Ceiling(Vector3.Distance(a, b) / Math.Max(r, 0.05f));
            var found = new List<Collider>();
            foreach (var c in Colliders(mask, q))
            {
                var bounds = c.bounds;
                for (int i = 0; i <= n; i++) { var p = Vector3.Lerp(a, b, i / (float)n); if ((bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r) { found.Add(c); break; } }
            }
            if (HasTerrain(mask))
                for (int i = 0; i <= n; i++) { var g = GroundInSphere(Vector3.Lerp(a, b, i / (float)n), r); if (g != null) { found.Add(g); break; } }
            return found;
        }

        // A turned box: the colliders whose bounds meet its bounds, the terrain when a corner or its centre is below the ground.
        static List<Collider> OverlapBox(Vector3 center, Vector3 half, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            var box = new Bounds(center, Vector3.zero);
            var corners = new List<Vector3> { center };
            for (int i = 0; i < 8; i++) corners.Add(center + orientation * new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z));
            foreach (var p in corners) box.Encapsulate(p);
            var found = Colliders(mask, q).Where(c => c.bounds.Intersects(box)).ToList();
            if (HasTerrain(mask))
                foreach (var p in corners) { var g = s_ground(p.x, p.z); if (g.collider != null && p.y < g.height) { found.Add(g.collider); break; } }
            return found;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }
        static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }
    }
}
