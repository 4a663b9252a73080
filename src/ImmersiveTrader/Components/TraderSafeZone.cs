using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// A trading post's reach: a vertical cylinder around the trader.
    /// </summary>
    public sealed class TraderSafeZone : MonoBehaviour
    {
        /// <summary>
        /// Up and Down measure from the zone's pivot, so the cylinder is 100 units tall by default.
        /// </summary>
        public float Radius = 11f;
        public float Up = 50f;
        public float Down = 50f;

        /// <summary>
        /// Shared by all zones and holds only enabled ones.
        /// </summary>
        private static readonly List<TraderSafeZone> Active = new List<TraderSafeZone>();

        private void OnEnable()
        {
            // Guards against a second entry if OnEnable runs twice.
            if (!Active.Contains(this))
                Active.Add(this);
        }

        private void OnDisable() => Active.Remove(this);

        /// <summary>
        /// The zone whose centre is horizontally nearest to the point, within
        /// <paramref name="maxDistance"/> and within the zone's height; zones
        /// with a radius under 2 are skipped.
        /// </summary>
        public static bool TryNearest(Vector3 point, float maxDistance,
                                       out Vector3 centre, out float radius)
        {
            centre = point;
            radius = 0f;
            var best = maxDistance;
            // Walked backwards so that RemoveAt does not skip the next zone.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var zone = Active[i];
                if (zone == null) { Active.RemoveAt(i); continue; }
                // Zones under radius 2 are ignored here, but Contains still counts them.
                if (zone.Radius < 2f) continue;
                var d = point - zone.transform.position;
                if (d.y > zone.Up || d.y < -zone.Down) continue;
                d.y = 0f;
                var flat = d.magnitude;
                // A distance equal to the best so far still replaces it, so on a tie the zone with
                // the lower index wins. maxDistance itself is inclusive.
                if (flat > best) continue;
                best = flat;
                centre = zone.transform.position;
                radius = zone.Radius;
            }
            // A zone that was found has a radius of at least 2, so radius doubles as the found
            // flag.
            return radius > 0f;
        }

        public static bool Contains(Vector3 point)
        {
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var zone = Active[i];
                if (zone == null)
                {
                    // Destroyed zones are dropped as they are found.
                    Active.RemoveAt(i);
                    continue;
                }

                var d = point - zone.transform.position;
                if (d.y > zone.Up || d.y < -zone.Down)
                    continue;

                d.y = 0f;
                // Comparing squared distances avoids a square root, and the edge of the zone
                // counts as inside.
                if (d.sqrMagnitude <= zone.Radius * zone.Radius)
                    return true;
            }

            return false;
        }
    }
}
