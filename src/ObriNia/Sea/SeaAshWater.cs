/*
 * Tests whether a point is open Ashlands sea: the centre must lie within 10000 of the world origin
 * on the x/z plane, be Ashlands and be at least minDepth deep, and every ring sample must pass as
 * well.
 */
using UnityEngine;

namespace ObriNia.Sea
{
    internal static class SeaAshWater
    {
        private const float Edge = 10000f;

        internal static bool Open(Vector3 p, float radius, float minDepth)
        {
            if (WorldGenerator.instance == null || new Vector2(p.x, p.z).magnitude > Edge)
                return false;

            if (!WorldGenerator.IsAshlands(p.x, p.z) || SeaWater.Depth(p.x, p.z) < minDepth)
                return false;

            for (int ring = 1; ring <= 2; ring++)
            {
                // Two rings of 16 points, at half and at full radius; radius 20 samples at 10 and
                // 20. Ring points need depth of only min(minDepth, 6).
                float r = radius * ring * 0.5f;
                for (int i = 0; i < 16; i++)
                {
                    float a  = i * Mathf.PI * 2f / 16f;
                    float x  = p.x + Mathf.Cos(a) * r;
                    float z  = p.z + Mathf.Sin(a) * r;
                    if (!WorldGenerator.IsAshlands(x, z) ||
                        SeaWater.Depth(x, z) < Mathf.Min(minDepth, 6f))
                        return false;
                }
            }
            return true;
        }
    }
}
