// Stand-in for Unity's physics (UnityEngine.PhysicsModule): colliders, rigidbodies and joints hold their settings;
// queries hit the active colliders and the terrain (Needed.World.cs); the bodies' plain step is in Needed.SeaShips.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the settings of colliders, rigidbodies and joints, and answers ray, sphere, capsule
    /// and overlap queries through shared Cast and Overlap helpers. The query overloads turn the
    /// resulting hit list into a bool, the first hit, an array or a filled buffer.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static void SyncTransforms() { }
        /// <summary>
        /// Both overloads do nothing here. In Unity the pair of colliders stops colliding with each
        /// other.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b) { }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore) { }

        public static bool Raycast(Vector3 origin, Vector3 direction) { return Raycast(origin, direction, float.PositiveInfinity); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Cast(origin, 0f, direction, maxDistance, layerMask, q).Count > 0; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Raycast(origin, direction, out hitInfo, float.PositiveInfinity); }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return First(Cast(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo); }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(ray.origin, ray.direction, maxDistance, layerMask, q); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Raycast(ray.origin, ray.direction, out hitInfo); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q); }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Cast(origin, 0f, direction, maxDistance, layerMask, q).ToArray(); }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, q); }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, q), results); }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, q); }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Linecast(start, end, out _, layerMask, q); }
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, q); }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return First(Cast(origin, radius, direction, maxDistance, layerMask, q), out hitInfo); }
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q); }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Cast(origin, radius, direction, maxDistance, layerMask, q).ToArray(); }
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, q); }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Fill(Cast(origin, radius, direction, maxDistance, layerMask, q), results); }
        /// <summary>
        /// Unity sweeps a true capsule, but here the sweep is a sphere from the segment's midpoint,
        /// widened by half the segment length. For example, points 2 apart with radius 0.5 sweep a
        /// sphere of radius 1.5, which can report hits beyond the capsule's rounded ends.
        /// </summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Cast((point1 + point2) * 0.5f, radius + Vector3.Distance(point1, point2) * 0.5f, direction, maxDistance, layerMask, q).ToArray(); }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Overlap(position, position, radius, layerMask, q).Count > 0; }
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Overlap(start, end, radius, layerMask, q).Count > 0; }
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return OverlapBox(center, halfExtents, orientation, layermask, q).Count > 0; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Overlap(position, position, radius, layerMask, q).ToArray(); }
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Overlap(point0, point1, radius, layerMask, q).ToArray(); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Fill(OverlapBox(center, halfExtents, orientation, mask, q), results); }
        /// <summary>
        /// Unity computes the overlap of the two colliders, but here the result is always false,
        /// with a zero direction and zero distance.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        { direction = Vector3.zero; distance = 0; return false; }
        /// <summary>
        /// Unity returns the point on the collider nearest to the given point, but here the point
        /// comes back unchanged.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) { return point; }
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    public partial class Collision
    {
        internal ContactPoint[] m_contacts = new ContactPoint[0];
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public int contactCount => m_contacts.Length;
        public ContactPoint[] contacts => (ContactPoint[])m_contacts.Clone();
        public ContactPoint GetContact(int index) { return m_contacts[index]; }
    }

    public partial class PhysicsMaterial : Object
    {
    }

    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds; var m = transform.localToWorldMatrix; var c = lb.center; var e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        /// <summary>
        /// Unity uses the collider's own shape, but here the nearest point is on the world-aligned
        /// bounding box, so spheres and capsules give box corners.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
        /// <summary>
        /// Unity tests the collider's real shape and reports the surface normal. Here the ray is
        /// tested against the world bounding box, and the normal is always the reversed ray
        /// direction.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!bounds.IntersectRay(ray, out var d) || d > maxDistance) return false;
            hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, normal = -ray.direction, collider = this };
            return true;
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2);
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds { get { var s = Vector3.one * radius * 2; s[direction] = Mathf.Max(height, radius * 2); return new Bounds(center, s); } }
    }

    public partial class MeshCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public partial class Rigidbody
    {
        Vector3 m_velocity;
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 inertiaTensor { get => m_inertia ?? Inertia(); set => m_inertia = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity applies MovePosition and MoveRotation at the next physics step. Here they set the
        /// transform at once.
        /// </summary>
        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        /// <summary>
        /// In Unity, forces are collected and change velocity only at the next physics step. Here
        /// velocity changes immediately, and a second call in the same frame adds on top.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_velocity += force / Mathf.Max(mass, 1e-6f) * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: m_velocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: m_velocity += force / Mathf.Max(mass, 1e-6f); break;
                default: m_velocity += force; break;
            }
        }
        public void AddForce(float x, float y, float z) { AddForce(new Vector3(x, y, z)); }
        public void AddForceAtPosition(Vector3 force, Vector3 position) { AddForceAtPosition(force, position, ForceMode.Force); }
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) { AddForce(force, mode); Torque(force, position, mode); }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return m_velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }
        /// <summary>
        /// Unity keeps a sleep state that builds up over time and that WakeUp clears. Here sleeping
        /// only means both velocities have a squared magnitude under 1e-8, and WakeUp changes
        /// nothing.
        /// </summary>
        public bool IsSleeping() { return m_velocity.sqrMagnitude < 1e-8f && angularVelocity.sqrMagnitude < 1e-8f; }
        public void WakeUp() { }
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { m_inertia = null; }
    }

    public partial struct SoftJointLimit { public float limit { get; set; } public float bounciness { get; set; } public float contactDistance { get; set; } }
    public partial struct SoftJointLimitSpring { public float spring { get; set; } public float damper { get; set; } }

    public partial class Joint
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public partial class ConfigurableJoint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
    }

    public partial class CharacterJoint
    {
    }
}
