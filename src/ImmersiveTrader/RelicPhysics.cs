using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Makes the collapsed-tower arrangements fall and lie like pieces: a rigidbody on the layer
    /// their solid collider already has, and every collider of the prefab replaced by one box
    /// that covers all parts. A part may start a little below the ground, hidden inside another
    /// piece, or with a collider in the middle only - so a single new box over everything is
    /// the way to be sure it lands sitting on the ground rather than falling through it.
    /// </summary>
    internal static class RelicPhysics
    {
        /// <summary>
        /// Gives a loaded copy of a prefab physics: on the collider layer, a box at the centre
        /// of its own parts, and a rigidbody that falls under gravity.
        /// </summary>
        internal static void Setup(GameObject prefab, Bounds bounds)
        {
            // A static object is not moved by physics, so it would sit still in mid-air
            // whatever its rigidbody does
            prefab.isStatic = false;
            // The last solid collider found decides the layer; with only triggers, or none, the
            // prefab keeps its own layer.
            int layer = prefab.layer;
            foreach (Collider s in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (!s.isTrigger)
                {
                    layer = s.gameObject.layer;
                }
                // Destroyed at once rather than at frame end, so the new box is the only collider
                // from the first physics step.
                Object.DestroyImmediate(s);
            }
            prefab.layer = layer;
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.isTrigger = false;
            box.enabled = true;
            box.center = bounds.center;
            // A flat or empty bounds would give a zero-sized box; each side is at least 0.04.
            box.size = Vector3.Max(bounds.size, Vector3.one * 0.04f);
            // An existing rigidbody is reused, since a second one on the same object cannot be
            // added.
            Rigidbody body = prefab.GetComponent<Rigidbody>() ?? prefab.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.useGravity = true;
            body.detectCollisions = true;
            body.constraints = RigidbodyConstraints.None;
            body.mass = 1f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous detection keeps a falling piece from passing through thin ground in a
            // single step.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // A part that starts inside the ground is pushed out at no more than 1 per second
            // instead of being thrown.
            body.maxDepenetrationVelocity = 1f;
            // Start at once, so the piece does not stay asleep where it was placed
            body.WakeUp();
        }
    }
}
