/*
 * Decides whether a registered camp group may sit at a centre point by testing for lava at the
 * centre and on a 2-unit grid across its footprint. Groups never passed to Register are always
 * accepted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class AshlandsCampPlacement
    {
        private const float Border = 4f;
        private const float Grid = 2f;
        private const float LavaThreshold = 0.25f;

        private static readonly Dictionary<string, float> Footprints = new Dictionary<string, float>(StringComparer.Ordinal);

        internal static void Register(string group, float footprintRadius)
        {
            // The radius is raised to at least 12 and then padded by Border, so Register(g, 5)
            // stores 16.
            Footprints[group] = Math.Max(12f, footprintRadius) + Border;
        }

        internal static bool Accept(string group, Vector3 centre)
        {
            float footprint;
            if (!Footprints.TryGetValue(group, out footprint)) return true;
            // With no world generator the lava test cannot run, so the placement is refused.
            if (WorldGenerator.instance == null) return false;
            if (ZoneSystem.IsLavaPreHeightmap(centre, LavaThreshold)) return false;

            // The bounds snap outward to the grid: a centre.x of 3 with footprint 16 gives minX
            // -14 and maxX 20.
            float minX = (float)Math.Floor((centre.x - footprint) / Grid) * Grid;
            float minZ = (float)Math.Floor((centre.z - footprint) / Grid) * Grid;
            float maxX = (float)Math.Ceiling((centre.x + footprint) / Grid) * Grid;
            float maxZ = (float)Math.Ceiling((centre.z + footprint) / Grid) * Grid;
            float limit = footprint + Grid;
            for (float x = minX; x <= maxX; x += Grid)
                for (float z = minZ; z <= maxZ; z += Grid)
                {
                    float dx = x - centre.x, dz = z - centre.z;
                    // This skips the square's corners and tests only points within one grid cell
                    // beyond the footprint.
                    if (dx * dx + dz * dz > limit * limit) continue;
                    if (ZoneSystem.IsLavaPreHeightmap(new Vector3(x, centre.y, z), LavaThreshold))
                        return false;
                }
            return true;
        }
    }
}
