using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    // The bow upgrade's hitbox: an invisible convex collider cut from the blade of the upgrade's mesh,
    // set on the bow with the hull's layer and material. Levels below 2 get none.
    internal static class ShipRamHitbox
    {
        private const string ColliderName = "IT_PlowHitbox";
        private const string LooksRoot = "IT_ShipUpgradeLooks";
        /// <summary>
        /// The blade is 360 corners, that is 120 triangles, read as one consecutive run of the art
        /// mesh's index list.
        /// </summary>
        private const int BladeVertices = 360;

        internal static void Install(Transform bow, Transform hull, int level, Mesh art, List<Mesh> meshes) {
            // Levels 0 and 1 get no hitbox, so TryContact then finds no bow child named
            // ColliderName and never reports a ram hit for them.
            if (level < 2) return;
            var ship = hull.parent.GetComponent<Ship>();
            var body = hull.parent.GetComponent<Rigidbody>();
            if (ship == null || body == null) return;
            // The hull's own mesh collider, else any solid collider on the ship's body, lends its layer and material.
            Collider hullCollider = null;
            foreach (var collider in hull.GetComponentsInChildren<Collider>())
                if (collider is MeshCollider && !collider.isTrigger && collider != ship.m_floatCollider && collider.attachedRigidbody == body) {
                    hullCollider = collider;
                    break;
                }
            if (hullCollider == null)
                foreach (var collider in hull.parent.GetComponentsInChildren<Collider>())
                    if (!collider.isTrigger && collider != ship.m_floatCollider && collider.attachedRigidbody == body) {
                        hullCollider = collider;
                        break;
                    }
            if (hullCollider == null) return;
            var vertices = art.vertices;
            var uvs = art.uv;
            var triangles = art.triangles;
            int start = FindBladeStart(uvs, triangles);
            if (start < 0) return;
            var footprint = new List<Vector3>();
            var indices = new int[BladeVertices];
            // Corners are merged by exact position, so each point goes into the collider mesh once
            // and indices point into footprint.
            var known = new Dictionary<Vector3, int>();
            for (int i = 0; i < indices.Length; i++) {
                // FindBladeStart has already checked that start plus 360 fits inside the index
                // list.
                Vector3 v = vertices[triangles[start + i]];
                if (!known.TryGetValue(v, out int k)) {
                    k = footprint.Count;
                    known.Add(v, k);
                    footprint.Add(v);
                }
                indices[i] = k;
            }
            var mesh = new Mesh { name = ColliderName, vertices = footprint.ToArray(), triangles = indices };
            meshes.Add(mesh);

            // The hull's layer makes the hitbox collide with whatever the hull collides with.
            var slot = new GameObject(ColliderName) { layer = hullCollider.gameObject.layer };
            slot.transform.SetParent(bow, false);
            var solid = slot.AddComponent<MeshCollider>();
            // Unity supports a mesh collider on a moving, non-kinematic rigidbody only when it is
            // convex.
            solid.convex = true;
            solid.sharedMaterial = hullCollider.sharedMaterial;
            solid.sharedMesh = mesh;
        }

        internal static void Disable(Transform bow) {
            var slot = bow.Find(ColliderName);
            if (slot != null) slot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Lets a hull collider search skip triggers and this hitbox, so the hitbox never stands in
        /// for the hull.
        /// </summary>
        internal static bool IgnoreHullCollider(Collider collider) => collider.isTrigger || collider.gameObject.name == ColliderName;

        // The blade is the first run of triangles whose corners lie below 0.2 in v: the first 270 corners
        // left of u 0.5234375, the last 90 between there and 0.7734375.
        private static int FindBladeStart(Vector2[] uv, int[] indices) {
            int start = 0;
            while (start < indices.Length && uv[indices[start]].y >= 0.2f) start += 3;
            if (start + BladeVertices > indices.Length) return -1;
            for (int i = 0; i < BladeVertices; i++) {
                Vector2 c = uv[indices[start + i]];
                if (c.y >= 0.2f) return -1;
                // For example, corner 100 at u 0.6 fails, and corner 300 at u 0.6 passes.
                if (i < 270 ? c.x >= 0.5234375f : c.x < 0.5234375f || c.x >= 0.7734375f) return -1;
            }
            return start;
        }

        // Without an upgraded bow any contact at or ahead of the bronze bow line counts; with one, only a
        // frontal hit on the bow's hitbox does.
        internal static bool TryContact(Collision info, Transform ship, float bronzeBowZ, out ContactPoint contact) {
            contact = default;
            var looks = ship.Find(LooksRoot);
            // A level 3 bow is preferred when both a level 3 and a level 2 bow exist.
            var bow = looks == null ? null : looks.Find("IT_Bow_3") ?? looks.Find("IT_Bow_2");
            if (bow == null) {
                for (int i = 0; i < info.contactCount; ++i) {
                    ContactPoint b = info.GetContact(i);
                    if (ship.InverseTransformPoint(b.point).z >= bronzeBowZ) { contact = b; return true; }
                }
                return false;
            }
            var hitbox = bow.Find(ColliderName);
            // A bow whose hitbox is missing or switched off never counts as a ram hit, even at the
            // bronze bow line.
            if (hitbox == null || !hitbox.gameObject.activeInHierarchy) return false;
            var direction = bow.forward;
            var relative = -info.relativeVelocity;
            var axialSpeed = Vector3.Dot(relative, direction);
            for (int i = 0; i < info.contactCount; i++) {
                var point = info.GetContact(i);
                var own = point.thisCollider;
                // Only contacts made by the hitbox itself count; hull contacts are ignored here.
                if (own == null || own.transform != hitbox) continue;
                if (IsFrontImpact(axialSpeed, relative.sqrMagnitude, Vector3.Dot(-point.normal, direction))) {
                    contact = point;
                    return true;
                }
            }
            return false;
        }

        // Glancing hits are ignored: the motion must run mostly along the bow and the hit face must face it.
        internal static bool IsFrontImpact(float axialSpeed, float speedSquared, float forwardNormal) =>
            axialSpeed > 0f && axialSpeed * axialSpeed >= 0.4225f * speedSquared && forwardNormal >= 0.5f;
    }
}
