using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Marks a seat with the prefab it came from, where it puts the player
    /// and the animation it plays.
    /// </summary>
    public sealed class TraderSeatMarker : MonoBehaviour
    {
        public string Prefab = string.Empty;
        public Transform Point;
        public string Animation = string.Empty;

        /// <summary>
        /// The chairs of a copy, with where they put the player and the
        /// animation they play.
        /// </summary>
        internal static List<(GameObject chair, Transform point, string animation)> Capture(GameObject copy)
            => copy.GetComponentsInChildren<Chair>(true)
                .Select(chair => (chair.gameObject, chair.m_attachPoint,
                                  chair.m_attachAnimation ?? string.Empty))
                .ToList();

        /// <summary>
        /// Chairs destroyed since Capture are skipped.
        /// </summary>
        internal static void Attach(string prefab,
            List<(GameObject chair, Transform point, string animation)> seats)
        {
            foreach (var (chair, point, animation) in seats)
            {
                if (chair == null) continue;
                // Adds a new marker every call, so attaching the same seats twice gives a chair
                // two markers.
                var marker = chair.AddComponent<TraderSeatMarker>();
                marker.Prefab = prefab;
                // A chair with no attach point seats the player at its own transform.
                marker.Point = point != null ? point : chair.transform;
                marker.Animation = animation;
            }
        }
    }
}
