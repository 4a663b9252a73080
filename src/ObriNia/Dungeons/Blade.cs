/*
 * Measures the blade line of a held weapon in the weapon root's local space. Measure merges the
 * bounds corners of every rendered mesh under the weapon into one box, skipping children that Ours
 * recognises. Dominant then picks the box's longest axis. When the weapon has an equiped/trail
 * base and tip at least 0.12 apart, their direction picks the axis and sign instead. The result
 * holds a signed unit axis, a rotation from forward onto it, an origin at the base end, and a
 * length and girth scaled to world size. Measure returns null when no mesh qualifies.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A weapon's blade line from the game's own mesh: the weapon mesh's extent
    // in its longest direction is the blade; swords with a trail use its
    // base/tip points instead.
    internal sealed class Blade
    {
        /// <summary>
        /// Measure always sets this to a signed unit vector along one local axis; the field
        /// defaults only matter for a Blade built some other way.
        /// </summary>
        internal Vector3 Axis = Vector3.forward;   // weapon-root local
        internal Quaternion Rotation = Quaternion.identity;
        internal float Length = 0.9f;
        internal float Girth = 0.1f;
        /// <summary>
        /// The blade runs from here along Axis for Length; across the axis it sits at the box or
        /// trail centre.
        /// </summary>
        internal Vector3 Origin;                   // from the BASE
        internal bool FromTrail;
        // our own FX children are named "TD ..." - skip so the measure never
        // rides on part of itself
        internal static bool Ours(Transform t, Transform weapon)
        {
            // The walk stops at the weapon root, so a "TD " name on the weapon or above it does
            // not count.
            for (; t != null && t != weapon; t = t.parent) {
                if (t.name.StartsWith("TD ")) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 0, 1 or 2 for the x, y or z component with the largest absolute value; ties go
        /// to the earlier axis, so (0.2, -0.5, 0.5) gives 1.
        /// </summary>
        private static int Dominant(Vector3 v)
        {
            var ax = Mathf.Abs(v.x);
            var ay = Mathf.Abs(v.y);
            var az = Mathf.Abs(v.z);
            if (ax >= ay && ax >= az) {
                return 0;
            }
            return ay >= az ? 1 : 2;
        }

        // the weapon mesh's own extent in its longest direction is the blade;
        // a usable trail base/tip pair decides axis and direction instead
        internal static Blade Measure(Transform weapon)
        {
            var found = false;
            var lo = Vector3.zero;
            var hi = Vector3.zero;
            foreach (var mesh in weapon.GetComponentsInChildren<MeshFilter>(true)) {
                if (mesh == null || mesh.sharedMesh == null || Ours(mesh.transform, weapon)
                    || mesh.GetComponent<MeshRenderer>() == null) {
                    continue;
                }
                var bounds = mesh.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the minimum or maximum on x, y and z, giving all eight
                // corners of the mesh's local bounds.
                for (var i = 0; i < 8; i += 1) {
                    var local = bounds.center + new Vector3(
                        (i & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                        (i & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                        (i & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
                    // Goes from mesh-local to world to weapon-local, so rotated or scaled child
                    // meshes land in the weapon's own frame.
                    var corner = weapon.InverseTransformPoint(mesh.transform.TransformPoint(local));
                    if (!found) {
                        lo = hi = corner;
                        found = true;
                    } else {
                        lo = Vector3.Min(lo, corner);
                        hi = Vector3.Max(hi, corner);
                    }
                }
            }
            if (!found) {
                return null;
            }
            var size = hi - lo;
            var trail = weapon.Find("equiped/trail");
            var baseTip = trail != null ? trail.Find("base") : null;
            var tipTip = trail != null ? trail.Find("tip") : null;
            var fromTrail = baseTip != null && tipTip != null;
            var trailBase = Vector3.zero;
            var trailTip = Vector3.zero;
            if (fromTrail) {
                trailBase = weapon.InverseTransformPoint(baseTip.position);
                trailTip = weapon.InverseTransformPoint(tipTip.position);
                if ((trailTip - trailBase).magnitude < 0.12f) {
                    fromTrail = false;      // a degenerate trail pair - fall back to the mesh
                }
            }
            int axis;
            float sign;
            if (fromTrail) {
                var vector = trailTip - trailBase;
                axis = Dominant(vector);
                // The sign makes the unit point from base to tip: tip minus base of (0, -0.8, 0.1)
                // gives axis 1, sign -1, unit (0, -1, 0).
                sign = vector[axis] < 0f ? -1f : 1f;
            } else {
                axis = Dominant(size);
                sign = 1f;
            }
            var unit = Vector3.zero;
            unit[axis] = sign;
            float low;
            float high;
            if (fromTrail) {
                // Multiplying by the sign measures positions along the unit; base y -0.1 and tip y
                // -0.9 with sign -1 give a 0.1 and b 0.9, so low is 0.07 and high is 0.94.
                var a = trailBase[axis] * sign;
                var b = trailTip[axis] * sign;
                low = Mathf.Min(a, b) - 0.03f;
                high = Mathf.Max(a, b) + 0.04f;
            } else {
                // Without a trail the direction is always positive, so the kept 1.7 of an overly
                // tall box is its top end.
                low = lo[axis];
                high = hi[axis];
                if (high - low > 1.7f) {          // cap an overly tall model
                    low = high - 1.7f;
                }
            }
            var centerOfAxis = fromTrail ? (trailBase + trailTip) * 0.5f : (lo + hi) * 0.5f;
            // The axis component is zeroed so that unit * low alone sets the origin's position
            // along the blade.
            centerOfAxis[axis] = 0f;
            // Length scales by the lossy scale on the blade axis and is at least 0.15. Girth takes
            // the larger of the two other box sizes, even when a trail is used, times the average
            // absolute scale, clamped to 0.05 to 0.4.
            var scale = weapon.lossyScale;
            return new Blade {
                Axis = unit,
                Origin = centerOfAxis + unit * low,
                Rotation = Quaternion.FromToRotation(Vector3.forward, unit),
                Length = Mathf.Max(0.15f, (high - low) * Mathf.Abs(scale[axis])),
                Girth = Mathf.Clamp(Mathf.Max(size[(axis + 1) % 3], size[(axis + 2) % 3])
                    * (Mathf.Abs(scale.x) + Mathf.Abs(scale.y) + Mathf.Abs(scale.z)) / 3f, 0.05f, 0.4f),
                FromTrail = fromTrail
            };
        }
    }
}
