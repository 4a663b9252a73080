using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// What the sea layer needs of the world: the depth, the level of the water, the places at
    /// sea.
    /// </summary>
    internal static class SeaWater
    {
        /// <summary>
        /// The world's water level, or 30 when there is no zone system yet.
        /// </summary>
        internal static float Level
        {
            get
            {
                ZoneSystem zs = ZoneSystem.instance;
                // The zone system may not exist yet while the world loads.
                return zs != null ? zs.m_waterLevel : 30f;
            }
        }

        internal static bool Ready => WorldGenerator.instance != null;

        internal static float Surface(Vector3 p)
        {
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
            // Values at or below -5000 mean no water was found there, and the world level is used.
            return level > -5000f ? level : Level;
        }

        internal static bool IsOcean(float x, float z)
        {
            return WorldGenerator.instance != null &&
                WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean;
        }

        /// <summary>Depth below the water level at one point, in meters.</summary>
        internal static float Depth(float x, float z)
        {
            // Positive below the water, negative on land; 0 before the world generator exists.
            return WorldGenerator.instance != null ? Level - WorldGenerator.instance.GetHeight(x, z) : 0f;
        }

        /// <summary>
        /// Whether there is deep water around a point: the point itself, and two rings of sixteen
        /// points at half and at the full radius.
        /// </summary>
        internal static bool OpenWater(Vector3 p, float radius, float minDepth)
        {
            if (WorldGenerator.instance == null) return false;
            if (!IsOcean(p.x, p.z) || Depth(p.x, p.z) < minDepth) return false;
            // Radius 150 probes sixteen points at 75 m and sixteen at 150 m.
            for (int ring = 1; ring <= 2; ring++)
            {
                float r = radius * ring * 0.5f;
                for (int s = 0; s < 16; s++)
                {
                    float a = s * Mathf.PI * 2f / 16f;
                    float x = p.x + Mathf.Cos(a) * r;
                    float z = p.z + Mathf.Sin(a) * r;
                    // The rings need at most six meters of depth even when the center needs more.
                    if (Depth(x, z) < Mathf.Min(minDepth, 6f)) return false;
                }
            }
            return true;
        }

        /// <summary>Within 11000 meters of both points 4000 meters north and south of the
        /// world center.</summary>
        internal static bool InTheTemperateSea(float x, float z)
        {
            // The two circles overlap in a lens about 6300 m wide east to west, out to about 7000
            // m north and south.
            float dist = Mathf.Sqrt(x * x + (z - 4000f) * (z - 4000f));
            float dist2 = Mathf.Sqrt(x * x + (z + 4000f) * (z + 4000f));
            return dist < 11000f && dist2 < 11000f;
        }

        /// <summary>The local player's ship, or null.</summary>
        internal static Ship PlayerShip()
        {
            return Ship.GetLocalShip();
        }

        /// <summary>Normalized horizontal part of a vector.</summary>
        internal static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A vertical or zero vector gives forward rather than NaN.
            return v.sqrMagnitude < 1e-6f ? Vector3.forward : v.normalized;
        }
    }
}
