/*
 * Flattens the ground under a camp when world-generator heights sampled around it vary by more
 * than MaxDelta. Awake measures that spread with Roughness. If the spread is too large, it adds a
 * levelling TerrainModifier child and passes the area to a CampSlopes on this object or a parent,
 * when there is one.
 */
using System;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// Levels the ground under a camp when the sampled terrain around it is
    /// too rough.
    public sealed class RoughGroundLeveling : MonoBehaviour
    {
        public float Radius = 12f;
        public float MaxDelta = 6f;

        private void Awake()
        {
            if (WorldGenerator.instance == null)
            {
                return;
            }
            var roughness = Roughness(transform.position, Radius);
            if (roughness <= MaxDelta)
            {
                return;
            }
            // Put a native TerrainModifier under this camp to level it.
            var go = new GameObject("ImmersiveTrader_RoughGroundPad");
            // The child is built inactive so the modifier starts only after all its fields are
            // set.
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            var modifier = go.AddComponent<TerrainModifier>();
            modifier.m_sortOrder = -10;
            modifier.m_level = true;
            modifier.m_levelRadius = Radius + 2f;
            modifier.m_square = false;
            var definition = GetComponentInParent<CampSlopes>();
            // Smoothing is used only when there is no CampSlopes to take the area. Smooth radius
            // example: Radius 12 gives 14 + max(14, 7.2) = 28.
            modifier.m_smooth = definition == null;
            modifier.m_smoothRadius = Radius + 2f + Mathf.Max(14f, Radius * 0.6f);
            modifier.m_paintCleared = false;
            go.SetActive(true);
            if (definition != null)
            {
                definition.Add(transform.localPosition, modifier.m_levelRadius);
            }

            Plugin.Log.LogDebug(string.Format(
                "Rough ground under {0} ({1:0.#} m over {2:0} m): levelled.",
                name, roughness, Radius));
        }

        internal static float Roughness(Vector3 centre, float radius)
        {
            var world = WorldGenerator.instance;
            var low = world.GetHeight(centre.x, centre.z);
            var high = low;
            for (var ring = 1; ring <= 2; ring++)
            {
                for (var i = 0; i < 8; i++)
                {
                    // Takes two rings of eight samples, at half and full radius, with ring 1
                    // turned by half a step (22.5°). With radius 12 the rings are at 6 m and 12 m,
                    // and the result is the spread of these 16 heights plus the centre.
                    var angle = (i + ring * 0.5) * Math.PI / 4;
                    var distance = radius * ring * 0.5f;
                    var height = world.GetHeight(
                        centre.x + (float)Math.Cos(angle) * distance,
                        centre.z + (float)Math.Sin(angle) * distance);
                    low = Mathf.Min(low, height);
                    high = Mathf.Max(high, height);
                }
            }
            return high - low;
        }
    }
}
