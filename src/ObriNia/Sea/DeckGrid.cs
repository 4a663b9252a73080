/*
 * Samples a ship's deck as a grid of 0.25-unit cells in the deck transform's local x and z. Each
 * cell holds the highest flat enough surface of the ship's own colliders at that point, or NaN.
 * For builds the grid once per ship and deck by raycasting down over the box that encloses those
 * colliders, then hands back the cached grid. Every query rounds a local point to its nearest
 * cell, so the points it returns lie on cell points. Path searches breadth first over open cells,
 * and the random pickers choose open cells.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The walkable cells of a ship's deck, in the deck's local (x, z), found by casting down onto
    /// the ship's own colliders. Made once per ship and deck and kept while the ship lives.
    /// </summary>
    internal sealed class DeckGrid
    {
        /// <summary>
        /// Grid spacing in deck units. With Build's cap of 400 cells per axis, a grid spans at most
        /// 99.75 units from its low corner.
        /// </summary>
        private const float Cell = 0.25f;
        private static readonly Dictionary<int, DeckGrid> made = new Dictionary<int, DeckGrid>();

        /// <summary>
        /// The low corner of the ship's box in deck space, where cell (0, 0) sits; w and h are the
        /// cell counts along x and z.
        /// </summary>
        private float minX, minZ;
        private int w, h;
        private float[] heights;   // NaN where nobody can stand
        /// <summary>
        /// The ship the grid was built for. It reads as null once that ship is destroyed, which For
        /// uses to decide on a rebuild.
        /// </summary>
        private Ship owner;
        internal bool Ready { get; private set; }

        /// <summary>A collider counts when it is solid and belongs to this ship.</summary>
        internal static bool Counts(Collider c, Ship ship)
            => c != null && ship != null && !c.isTrigger && c.GetComponentInParent<Ship>() == ship;

        internal static DeckGrid For(Ship ship, Transform deck)
        {
            if (ship == null || deck == null) return null;
            int key = ship.GetInstanceID() * 31 + deck.GetInstanceID();
            // Ships that are gone are dropped from the cache as it is used.
            if (made.TryGetValue(key, out var got) && got.owner != null) return got;
            var grid = new DeckGrid { owner = ship };
            // A grid is cached even when Build finds nothing walkable, so that ship stays not
            // Ready. It is never rebuilt while the ship exists, so later collider changes are not
            // seen.
            grid.Build(deck);
            made[key] = grid;
            return grid;
        }

        private void Build(Transform deck)
        {
            // Counts also drops triggers, and colliders whose nearest Ship parent is another ship,
            // such as one nested inside this one.
            var cols = owner.GetComponentsInChildren<Collider>();
            bool any = false;
            Vector3 lo = Vector3.zero, hi = Vector3.zero;
            foreach (var c in cols)
            {
                if (!Counts(c, owner)) continue;
                var b = c.bounds;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving the eight corners of
                // the world box. The box around them in deck space holds the whole collider even
                // when the deck is turned.
                for (int i = 0; i < 8; i++)
                {
                    var p = deck.InverseTransformPoint(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    if (!any) { lo = hi = p; any = true; }
                    lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
                }
            }
            // With no counted collider, heights stays null and w and h stay 0, so every query
            // fails or returns its fallback.
            if (!any) return;
            minX = lo.x; minZ = lo.z;
            // One cell more than the span, so both ends get a point. For example, a span of 3.1
            // gives ceil(12.4) + 1 = 14 cells, at 0, 0.25 … 3.25 from the low corner.
            w = Mathf.Clamp(Mathf.CeilToInt((hi.x - lo.x) / Cell) + 1, 1, 400);
            h = Mathf.Clamp(Mathf.CeilToInt((hi.z - lo.z) / Cell) + 1, 1, 400);
            heights = new float[w * h];
            // Rays start 1 above the box and reach 1 below it.
            float top = hi.y + 1f, down = hi.y - lo.y + 2f;
            int walkable = 0;
            for (int i = 0; i < w; i++)
                for (int j = 0; j < h; j++)
                {
                    float best = float.NaN;
                    Vector3 from = deck.TransformPoint(new Vector3(minX + i * Cell, top, minZ + j * Cell));
                    // Casts along the deck's down, not the world's, so a tilted ship is sampled
                    // square to its deck; all layers are hit and triggers are skipped.
                    foreach (var hit in Physics.RaycastAll(from, -deck.up, down, ~0, QueryTriggerInteraction.Ignore))
                    {
                        // Only flat enough boards of the ship itself can be stood on; the highest wins.
                        if (!Counts(hit.collider, owner) || Vector3.Dot(hit.normal, deck.up) < 0.7f) continue;
                        // The 0.7 test lets through surfaces tilted up to about 45.6 degrees from
                        // the deck's up. Heights are kept in deck space.
                        float y = deck.InverseTransformPoint(hit.point).y;
                        if (float.IsNaN(best) || y > best) best = y;
                    }
                    // Cells are stored x first: cell (i, j) is at index i + j × w.
                    heights[i + j * w] = best;
                    if (!float.IsNaN(best)) walkable++;
                }
            Ready = walkable > 0;
        }

        private bool CellOf(float x, float z, out int i, out int j)
        {
            // Rounds to the nearest cell point. For example, x = minX + 0.37 gives 1.48, so cell
            // 1, at 0.25.
            i = Mathf.RoundToInt((x - minX) / Cell); j = Mathf.RoundToInt((z - minZ) / Cell);
            return heights != null && i >= 0 && j >= 0 && i < w && j < h;
        }

        /// <summary>
        /// w and h stay 0 when Build found nothing, so this range test fails before heights, which
        /// is then null, is read.
        /// </summary>
        private bool Open(int i, int j) => i >= 0 && j >= 0 && i < w && j < h && !float.IsNaN(heights[i + j * w]);

        internal bool Walkable(float x, float z) => CellOf(x, z, out int i, out int j) && Open(i, j);

        internal float Height(float x, float z, float fallbackY)
            => CellOf(x, z, out int i, out int j) && Open(i, j) ? heights[i + j * w] : fallbackY;

        /// <summary>The walkable cell nearest to (x, z): its point, height and distance.</summary>
        internal bool NearestWalkable(float x, float z, out float lx, out float lz, out float ly, out float off)
        {
            // Scans every cell, up to 160,000 at the 400 by 400 cap. On failure lx and lz stay at
            // the given point and off stays float.MaxValue.
            lx = x; lz = z; ly = 0f; off = float.MaxValue;
            if (!Ready) return false;
            for (int i = 0; i < w; i++)
                for (int j = 0; j < h; j++)
                {
                    if (!Open(i, j)) continue;
                    float cx = minX + i * Cell, cz = minZ + j * Cell;
                    float d = Mathf.Sqrt((cx - x) * (cx - x) + (cz - z) * (cz - z));
                    if (d < off) { off = d; lx = cx; lz = cz; ly = heights[i + j * w]; }
                }
            return off < float.MaxValue;
        }

        /// <summary>A way over walkable cells from one point to another (breadth first, eight
        /// ways); the path holds the points after the start, ending at the goal.</summary>
        internal bool Path(float fx, float fz, float tx, float tz, List<Vector2> path)
        {
            path.Clear();
            // Both ends are first moved to their nearest open cell points, which fails only when
            // nothing is walkable. The rounding in CellOf then lands exactly on those cells.
            if (!Ready || !NearestWalkable(fx, fz, out fx, out fz, out _, out _) || !NearestWalkable(tx, tz, out tx, out tz, out _, out _)) return false;
            CellOf(fx, fz, out int si, out int sj); CellOf(tx, tz, out int ti, out int tj);
            int start = si + sj * w, goal = ti + tj * w;
            var from = new int[w * h];
            for (int k = 0; k < from.Length; k++) from[k] = -1;
            // from holds each reached cell's predecessor and −1 while a cell is unreached; the
            // start points to itself.
            from[start] = start;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            // Stops once the goal is reached. Every step counts as one, diagonal or not, so the
            // path has the fewest steps, which is not always the shortest length.
            while (queue.Count > 0 && from[goal] < 0)
            {
                int at = queue.Dequeue(), ai = at % w, aj = at / w;
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int ni = ai + di, nj = aj + dj;
                        // A diagonal step needs both sides open, so no corner is cut.
                        if ((di == 0 && dj == 0) || !Open(ni, nj) || (di != 0 && dj != 0 && (!Open(ai + di, aj) || !Open(ai, aj + dj)))) continue;
                        int n = ni + nj * w;
                        if (from[n] >= 0) continue;
                        from[n] = at;
                        queue.Enqueue(n);
                    }
            }
            if (from[goal] < 0) return false;
            // Walks predecessors back from the goal and leaves out the start. When start and goal
            // are the same cell, the path is empty and the result is still true.
            for (int k = goal; k != start; k = from[k]) path.Add(new Vector2(minX + k % w * Cell, minZ + k / w * Cell));
            path.Reverse();
            return true;
        }

        internal bool RandomWalkableNear(float x, float z, float r, out float rx, out float rz)
        {
            rx = x; rz = z;
            if (!Ready) return false;
            // Tries up to 30 random points within r, and a hit is snapped to its cell point. After
            // 30 misses the result is false, with rx and rz left at x and z.
            for (int tries = 0; tries < 30; tries++)
            {
                var d = Random.insideUnitCircle * r;
                if (Walkable(x + d.x, z + d.y)) { CellOf(x + d.x, z + d.y, out int i, out int j); rx = minX + i * Cell; rz = minZ + j * Cell; return true; }
            }
            return false;
        }

        internal bool RandomWalkable(out float rx, out float rz)
        {
            rx = rz = 0f;
            if (!Ready) return false;
            var open = new List<int>();
            for (int k = 0; k < heights.Length; k++) if (!float.IsNaN(heights[k])) open.Add(k);
            // Ready means at least one cell is open, so the list is never empty here; Random.Range
            // excludes its upper bound for ints.
            int pick = open[Random.Range(0, open.Count)];
            // Turns the cell index back into i = pick % w and j = pick / w.
            rx = minX + pick % w * Cell; rz = minZ + pick / w * Cell;
            return true;
        }
    }
}
