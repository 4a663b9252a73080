/*
 * Decides whether a candidate point may hold a camp for three named location groups, comparing
 * world-generator terrain heights against a water level; every other group is accepted as is. The
 * grimvald group needs a shore in some direction, skjold_cinderborn needs ground above the water,
 * and the mokra_dzika group needs a spot ringed by low ground with higher ground a little farther
 * out, in or near swamp.
 */
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class CoastalCampPlacement
    {
        internal static bool IsWaterCamp(string id)
        {
            // True only for the id "mokra_dzika".
            return id == "mokra_dzika";
        }

        internal static float Height(Vector3 point)
        {
            // Reads generated terrain height at the point's x and z; the point's own y is ignored.
            return WorldGenerator.instance.GetHeight(point.x, point.z);
        }

        internal static bool Accept(string group, Vector3 point, float water)
        {
            if (group != "ImmersiveTrader_grimvald" && group != "ImmersiveTrader_mokra_dzika"
                && group != "ImmersiveTrader_skjold_cinderborn")
            {
                return true;
            }
            // Without a world generator no height can be read, so the three groups are refused.
            if (WorldGenerator.instance == null)
            {
                return false;
            }
            if (group == "ImmersiveTrader_grimvald")
            {
                // 24 steps of 15 degrees cover the full circle. A direction counts as shore when
                // the ground is 0.5 below water at 16 and 1 below at 24. With water 30, heights
                // 29.2 and 28.8 accept the point.
                for (int step = 0; step < 24; step++)
                {
                    Vector3 shore = Quaternion.Euler(0f, step * 15f, 0f) * Vector3.forward;
                    if (Height(point + shore * 16f) < water - 0.5f && Height(point + shore * 24f) < water - 1f)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (group == "ImmersiveTrader_skjold_cinderborn")
            {
                // The point must stand more than 2 above the water level.
                return Height(point) > water + 2f;
            }
            // Only the mokra_dzika group reaches this branch. Every direction at distance 14 must
            // lie at least 1.2 below water: with water 30, any height above 28.8 refuses the
            // point.
            for (int sector = 0; sector < 24; sector++)
            {
                Vector3 out_ = Quaternion.Euler(0f, sector * 15f, 0f) * Vector3.forward;
                if (Height(point + out_ * 14f) > water - 1.2f)
                {
                    return false;
                }
            }
            bool wet = false;
            // wet becomes true once any direction has ground within 0.2 of the water level or
            // above it, at 18 to 30 out.
            for (int sector = 0; sector < 24 && !wet; sector++)
            {
                Vector3 out_ = Quaternion.Euler(0f, sector * 15f, 0f) * Vector3.forward;
                foreach (float reach in new[] { 18f, 22f, 26f, 30f })
                {
                    if (Height(point + out_ * reach) >= water - 0.2f)
                    {
                        wet = true;
                        break;
                    }
                }
            }
            if (!wet)
            {
                return false;
            }
            // A point in swamp passes at once. Otherwise 16 directions at 100, 200 and 300 out are
            // searched for swamp.
            if (WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Swamp)
            {
                return true;
            }
            for (int b = 0; b < 16; b++)
            {
                Vector3 dir = Quaternion.Euler(0f, b * 22.5f, 0f) * Vector3.forward;
                foreach (float reach in new[] { 100f, 200f, 300f })
                {
                    if (WorldGenerator.instance.GetBiome(point + dir * reach) == Heightmap.Biome.Swamp)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
