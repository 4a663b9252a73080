/*
 * Flattens terrain around owner objects by clamping heightmap samples after the game has applied
 * its own modifiers. Disc and Fortress build, for each owner, a grid of allowed height deviations
 * over a padded bounding box. Slopes makes these deviations zero on the level area, grow with
 * distance from it, and marks far points -1 to leave them alone. Laid components sit in a static
 * list sorted by order. A Harmony postfix calls Apply, which clamps each heightmap sample to level
 * ± deviation. Poke makes nearby heightmaps rebuild after every change so the new clamps take
 * effect.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>
    /// Lays the ground around the Garvinia camp flat, after the heightmap's own
    /// modifiers have been applied. Either a round disc or a set of square
    /// cells is held level; around it the allowed height difference grows
    /// with distance, and far enough out the terrain is left alone.
    /// The shape is stored as a grid over its own bounding box.
    /// </summary>
    public sealed class GarviniaGround : MonoBehaviour
    {
        internal const string Trader = "garvinia";
        internal const float Lox = 4f;
        internal const float Board = 3.4f;
        /// <summary>
        /// Fortress cell size in metres: cell (x, z) spans x*2 to x*2+2 on each axis.
        /// </summary>
        private const float Cell = 2f;
        /// <summary>
        /// Base width of the flat rim around the cells. The wave in LayCells scales it by 0.7 to
        /// 1.3, giving 0.7 m to 1.3 m.
        /// </summary>
        private const float Margin = 1f;
        /// <summary>
        /// Squared-distance value for points outside the seed set. Its square root, 1e6 m, is far
        /// beyond every cutoff.
        /// </summary>
        private const double Never = 1e12;

        /// <summary>
        /// Sorted by order. Apply walks the list from the start, so where grids overlap, the higher
        /// order clamps last and wins.
        /// </summary>
        private static readonly List<GarviniaGround> All = new List<GarviniaGround>();
        /// <summary>
        /// Scratch list that Poke reuses for the heightmap search.
        /// </summary>
        private static readonly List<Heightmap> Maps = new List<Heightmap>();

        /// <summary>
        /// Sort key: 0 for Fortress, 1 for a disc, 2 for a board disc.
        /// </summary>
        private int order;
        /// <summary>
        /// Target world height. Apply subtracts the heightmap's own y before clamping.
        /// </summary>
        private float level;
        private bool isDisc;
        private Vector3 disc;
        private float radius;
        /// <summary>
        /// Allowed deviation per grid point. Index j * wide + i is world point (minX + i, minZ +
        /// j), one point per metre. A value of -1 means untouched, and null means no shape has been
        /// built.
        /// </summary>
        private float[] bands;
        private int minX;
        private int minZ;
        private int wide;
        private int deep;
        private bool laid;

        private static GarviniaGround Of(GameObject owner, int order)
        {
            if (!owner.TryGetComponent(out GarviniaGround ground))
            {
                ground = owner.AddComponent<GarviniaGround>();
            }

            ground.order = order;
            // A disabled component is not listed here; OnEnable adds it later. The list is
            // re-sorted because order may have changed.
            if (!All.Contains(ground) && ground.isActiveAndEnabled)
            {
                All.Add(ground);
            }

            All.Sort((a, b) => a.order.CompareTo(b.order));
            return ground;
        }

        internal static void Disc(
            GameObject owner,
            Vector3 centre,
            float reach,
            float height,
            bool board)
        {
            GarviniaGround ground = Of(owner, board ? 2 : 1);
            // The same disc within tolerance skips rebuilding the grid and poking the heightmaps.
            if (ground.laid && ground.isDisc
                && Mathf.Abs(ground.disc.x - centre.x) < 0.01f
                && Mathf.Abs(ground.disc.z - centre.z) < 0.01f
                && Mathf.Abs(ground.radius - reach) < 0.01f
                && Mathf.Abs(ground.level - height) < 0.005f)
            {
                return;
            }

            // Pokes under the old bounds before they change, so heightmaps there drop the old
            // clamps. The second Poke then covers the new area.
            ground.Poke();
            ground.isDisc = true;
            ground.disc = centre;
            ground.radius = reach;
            ground.level = height;
            // 68.57143 + 36 is 104.57143, the distance where Slopes stops editing, so the grid
            // just covers the affected ring. With reach 10, pad is 114.57 and the grid is about
            // 231 points wide.
            float pad = reach + 68.57143f + 36f;
            ground.minX = Mathf.FloorToInt(centre.x - pad);
            ground.minZ = Mathf.FloorToInt(centre.z - pad);
            ground.wide = Mathf.CeilToInt(centre.x + pad) - ground.minX + 1;
            ground.deep = Mathf.CeilToInt(centre.z + pad) - ground.minZ + 1;
            // Seeds the level area: 0 for integer grid points inside the disc, and Never
            // elsewhere.
            double[] field = new double[ground.wide * ground.deep];
            for (int j = 0; j < ground.deep; j++)
            {
                for (int i = 0; i < ground.wide; i++)
                {
                    float dx = ground.minX + i - centre.x;
                    float dz = ground.minZ + j - centre.z;
                    field[j * ground.wide + i] = dx * dx + dz * dz <= reach * reach
                        ? 0 : Never;
                }
            }

            ground.Slopes(field);
            ground.laid = true;
            ground.Poke();
        }

        /// <summary>
        /// Stops editing the ground - the building is gone.
        /// </summary>
        internal static void Drop(GameObject owner)
        {
            if (!owner.TryGetComponent(out GarviniaGround existing) || !existing.laid)
            {
                return;
            }

            existing.laid = false;
            existing.Poke();
        }

        // A fortress foundation is laid from a set of cells instead of a disc.
        internal static int Fortress(GameObject owner, HashSet<(int, int)> cells, float height)
        {
            // Unlike Disc there is no early exit; the cells are always rebuilt.
            GarviniaGround ground = Of(owner, 0);

            ground.Poke();
            ground.isDisc = false;
            ground.level = height;
            int size = ground.LayCells(cells);
            // An empty cell set leaves bands null and laid false, so Apply skips this component.
            ground.laid = size > 0;
            ground.Poke();
            return size;
        }

        private void OnEnable()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }

            All.Sort((a, b) => a.order.CompareTo(b.order));
            if (laid)
            {
                Poke();
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
            if (laid)
            {
                Poke();
            }
        }

        // Makes every heightmap under the grid rebuild.
        private void Poke()
        {
            // wide <= 0 means no grid has been built yet, so there is no area to refresh.
            if (WorldGenerator.instance == null || HeightmapBuilder.instance == null || wide <= 0)
            {
                return;
            }

            Maps.Clear();
            // The search is centred on the grid, with a radius of half the longer side times about
            // √2, so the circle reaches the box corners.
            Heightmap.FindHeightmap(
                new Vector3(minX + wide * 0.5f, level, minZ + deep * 0.5f),
                Mathf.Max(wide, deep) * 0.5f * 1.42f,
                Maps);
            foreach (Heightmap map in Maps)
            {
                if (map != null)
                {
                    map.Poke(2, false);
                }
            }

            Maps.Clear();
        }

        // Returns how many grid points are held level.
        private int LayCells(HashSet<(int, int)> cells)
        {
            bands = null;
            if (cells.Count == 0)
            {
                return 0;
            }

            int lowX = int.MaxValue;
            int lowZ = int.MaxValue;
            int highX = int.MinValue;
            int highZ = int.MinValue;
            foreach ((int x, int z) in cells)
            {
                lowX = Mathf.Min(lowX, x);
                highX = Mathf.Max(highX, x);
                lowZ = Mathf.Min(lowZ, z);
                highZ = Mathf.Max(highZ, z);
            }

            // Converts cell indices to metre bounds. Cells 0 to 3 on x give left 0 and right 8.
            float left = lowX * Cell;
            float right = (highX + 1) * Cell;
            float bottom = lowZ * Cell;
            float top = (highZ + 1) * Cell;
            // 104.57143 (the editing cutoff) plus 1.3 (the widest wavy rim), so the whole affected
            // area fits.
            float pad = 105.87143f;
            minX = Mathf.FloorToInt(left - pad);
            minZ = Mathf.FloorToInt(bottom - pad);
            wide = Mathf.CeilToInt(right + pad) - minX + 1;
            deep = Mathf.CeilToInt(top + pad) - minZ + 1;
            float middleX = (left + right) * 0.5f;
            float middleZ = (bottom + top) * 0.5f;

            double[] field = new double[wide * deep];
            for (int j = 0; j < deep; j++)
            {
                for (int i = 0; i < wide; i++)
                {
                    int x = minX + i;
                    int z = minZ + j;
                    int cellX = Mathf.FloorToInt(x / Cell);
                    int cellZ = Mathf.FloorToInt(z / Cell);
                    // A point on a cell boundary also counts for the cell below it, so the far
                    // edges of the set are inside. For cells {(0,0)}, points 0 to 2 on both axes
                    // are inside.
                    bool onEdgeX = cellX * Cell == x;
                    bool onEdgeZ = cellZ * Cell == z;
                    bool inside = cells.Contains((cellX, cellZ))
                        || (onEdgeX && cells.Contains((cellX - 1, cellZ)))
                        || (onEdgeZ && cells.Contains((cellX, cellZ - 1)))
                        || (onEdgeX && onEdgeZ && cells.Contains((cellX - 1, cellZ - 1)));
                    field[j * wide + i] = inside ? 0d : Never;
                }
            }

            // Turns the seed into the squared distance from each point to the nearest point inside
            // the cells.
            Distances(field, wide, deep);

            // A wavy edge, seeded by the foundation's centre.
            uint hash = Mix(Mathf.RoundToInt(middleX), Mathf.RoundToInt(middleZ));
            // The low and high 16 bits become two phases in the range 0 to 2π.
            float phaseA = (hash & 0xFFFFu) / 65535f * 2f * Mathf.PI;
            float phaseB = ((hash >> 16) & 0xFFFFu) / 65535f * 2f * Mathf.PI;
            int count = 0;
            for (int j = 0; j < deep; j++)
            {
                for (int i = 0; i < wide; i++)
                {
                    float distance = (float)Math.Sqrt(field[j * wide + i]);
                    float angle = Mathf.Atan2(minZ + j - middleZ, minX + i - middleX);
                    // The wave amplitude is at most 0.3 × (0.6 + 0.4), so the edge stays between
                    // 0.7 m and 1.3 m.
                    float edge = Margin * (1f + 0.3f * (0.6f * Mathf.Sin(2f * angle + phaseA) + 0.4f * Mathf.Sin(3f * angle + phaseB)));
                    bool flat = distance <= edge;
                    field[j * wide + i] = flat ? 0d : Never;
                    if (flat)
                    {
                        count++;
                    }
                }
            }

            Slopes(field);
            return count;
        }

        // Turns the flat area (0 in the field) into per-point allowed height
        // differences; -1 marks points left untouched.
        private void Slopes(double[] flat)
        {
            // Two-pass chamfer: the forward pass pulls from neighbours above and to the left, the
            // backward pass from below and to the right. Each orthogonal step adds 0.5 and each
            // diagonal step 0.7, so a point 3 m straight out from flat ground gets 1.5.
            float[] slope = new float[wide * deep];
            for (int i = 0; i < slope.Length; i++)
            {
                slope[i] = flat[i] == 0d ? 0f : float.MaxValue;
            }

            for (int j = 0; j < deep; j++)
            {
                for (int i = 0; i < wide; i++)
                {
                    float value = slope[j * wide + i];
                    if (i > 0)
                    {
                        value = Mathf.Min(value, slope[j * wide + i - 1] + 0.5f);
                    }

                    if (j > 0)
                    {
                        value = Mathf.Min(value, slope[(j - 1) * wide + i] + 0.5f);
                        if (i > 0)
                        {
                            value = Mathf.Min(value, slope[(j - 1) * wide + i - 1] + 0.7f);
                        }

                        if (i < wide - 1)
                        {
                            value = Mathf.Min(value, slope[(j - 1) * wide + i + 1] + 0.7f);
                        }
                    }

                    slope[j * wide + i] = value;
                }
            }

            for (int j = deep - 1; j >= 0; j--)
            {
                for (int i = wide - 1; i >= 0; i--)
                {
                    float value = slope[j * wide + i];
                    if (i < wide - 1)
                    {
                        value = Mathf.Min(value, slope[j * wide + i + 1] + 0.5f);
                    }

                    if (j < deep - 1)
                    {
                        value = Mathf.Min(value, slope[(j + 1) * wide + i] + 0.5f);
                        if (i < wide - 1)
                        {
                            value = Mathf.Min(value, slope[(j + 1) * wide + i + 1] + 0.7f);
                        }

                        if (i > 0)
                        {
                            value = Mathf.Min(value, slope[(j + 1) * wide + i - 1] + 0.7f);
                        }
                    }

                    slope[j * wide + i] = value;
                }
            }

            // Reuses the 0/Never seed array in place, turning it into squared distance from the
            // flat area.
            Distances(flat, wide, deep);
            for (int i = 0; i < slope.Length; i++)
            {
                float distance = (float)Math.Sqrt(flat[i]);
                // At 104.57143 m or more, the point is marked as untouched.
                if (distance >= 104.57143f)
                {
                    slope[i] = -1f;
                }
                else
                {
                    // Past 68.57143 m the allowance grows quadratically. At 78.57 m, beyond is 10,
                    // which adds 4 to the roughly 39 from the chamfer.
                    float beyond = distance - 68.57143f;
                    if (beyond > 0f)
                    {
                        slope[i] += beyond * beyond * 0.04f;
                    }
                }
            }

            bands = slope;
        }

        // Squared Euclidean distance transform, columns first, then rows.
        private static void Distances(double[] grid, int wide, int deep)
        {
            // The buffers are sized for the longer side so both passes can share them. bounds has
            // one extra slot because Line writes bounds[top + 1].
            int length = Mathf.Max(wide, deep);
            double[] line = new double[length];
            double[] result = new double[length];
            int[] hull = new int[length];
            double[] bounds = new double[length + 1];
            // The column pass runs first, then the row pass over its results. The two
            // one-dimensional passes together give the exact squared Euclidean distance to the
            // nearest zero point.
            for (int i = 0; i < wide; i++)
            {
                for (int j = 0; j < deep; j++)
                {
                    line[j] = grid[j * wide + i];
                }

                Line(line, deep, result, hull, bounds);
                for (int j = 0; j < deep; j++)
                {
                    grid[j * wide + i] = result[j];
                }
            }

            for (int j = 0; j < deep; j++)
            {
                for (int i = 0; i < wide; i++)
                {
                    line[i] = grid[j * wide + i];
                }

                Line(line, wide, result, hull, bounds);
                for (int i = 0; i < wide; i++)
                {
                    grid[j * wide + i] = result[i];
                }
            }
        }

        // One-dimensional squared distance transform over the lower envelope
        // of parabolas.
        private static void Line(double[] values, int count, double[] result, int[] hull, double[] bounds)
        {
            // hull lists the parabola roots in the lower envelope, and bounds[k] is the position
            // where hull[k] starts to be lowest.
            int top = 0;
            hull[0] = 0;
            bounds[0] = double.NegativeInfinity;
            bounds[1] = double.PositiveInfinity;
            for (int q = 1; q < count; q++)
            {
                double crossing;
                while (true)
                {
                    int p = hull[top];
                    // Position where the parabolas rooted at q and p, each raised by its value,
                    // cross.
                    crossing = (values[q] + (double)q * q - (values[p] + (double)p * p)) / (2d * q - 2d * p);
                    // A crossing at or before the start of hull[top] means that parabola is never
                    // lowest, so it is dropped. bounds[0] = -∞ stops the popping at the first
                    // entry.
                    if (crossing > bounds[top])
                    {
                        break;
                    }

                    top--;
                }

                top++;
                hull[top] = q;
                bounds[top] = crossing;
                bounds[top + 1] = double.PositiveInfinity;
            }

            top = 0;
            // Walks the positions in order, moving forward to the parabola that covers each one.
            for (int q = 0; q < count; q++)
            {
                while (bounds[top + 1] < q)
                {
                    top++;
                }

                int p = hull[top];
                result[q] = (double)(q - p) * (q - p) + values[p];
            }
        }

        private static uint Mix(int x, int z)
        {
            // Scrambles the rounded centre coordinates into 32 bits for the phases.
            uint hash = (uint)(x * 73856093 ^ z * 19349663);
            hash = (hash ^ (hash >> 13)) * 1540483477u;
            hash = (hash ^ (hash >> 15)) * 668265261u;
            return hash ^ (hash >> 16);
        }

        internal static void Apply(Heightmap map)
        {
            // Skips distant LOD maps and scaled maps, since the grid assumes one sample per metre.
            if (All.Count == 0 || map.IsDistantLod || map.m_scale != 1f)
            {
                return;
            }

            Vector3 position = map.transform.position;
            // World coordinate of sample 0; the heightmap is centred on its transform.
            int half = map.m_width / 2;
            int originX = Mathf.RoundToInt(position.x) - half;
            int originZ = Mathf.RoundToInt(position.z) - half;
            foreach (GarviniaGround ground in All)
            {
                float[] bands = ground.bands;
                if (!ground.laid || bands == null)
                {
                    continue;
                }

                int fromX = Mathf.Max(ground.minX, originX);
                // The upper limit reaches index m_width, so the map's last vertex row and column
                // are included.
                int toX = Mathf.Min(ground.minX + ground.wide - 1, originX + map.m_width);
                int fromZ = Mathf.Max(ground.minZ, originZ);
                int toZ = Mathf.Min(ground.minZ + ground.deep - 1, originZ + map.m_width);
                // The target height in the heightmap's local units.
                float floor = ground.level - position.y;
                for (int z = fromZ; z <= toZ; z++)
                {
                    for (int x = fromX; x <= toX; x++)
                    {
                        float band = bands[(z - ground.minZ) * ground.wide + x - ground.minX];
                        if (band < 0f)
                        {
                            continue;
                        }

                        float height = map.GetHeight(x - originX, z - originZ);
                        // Holds each sample within floor ± band. With level 30, map y 0 and band
                        // 2, heights are kept between 28 and 32.
                        if (height > floor + band)
                        {
                            map.SetHeight(x - originX, z - originZ, floor + band);
                        }
                        else if (height < floor - band)
                        {
                            map.SetHeight(x - originX, z - originZ, floor - band);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs as a postfix so the clamps apply after the game's own modifiers.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    internal static class GarviniaGroundHeights
    {
        private static void Postfix(Heightmap __instance)
        {
            GarviniaGround.Apply(__instance);
        }
    }
}
