/*
 * Layouts.Generate grows a random tree of cells from the start at (0,0) within x -2..2 and z 0..4,
 * opens a few extra doors, and then labels the treasure, flood and lever rooms using door-step
 * distance from the start. Serialize writes the seed and every cell as text, and Parse turns that
 * text back into cells, rejecting the whole string if any entry is malformed. Key packs
 * coordinates for the dictionaries, and Degree counts a cell's doors. Cell is plain data shared by
 * both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObriNia.Dungeons
{
    // Pure layout generation: no Unity, no scene state. Cells sit on a
    // grid and share walls with a door on every common wall the
    // spanning tree (plus a few loops) keeps open. Serialize/Parse
    // define the one string every client builds from.
    internal sealed class Cell
    {
        internal int X;
        internal int Z;
        /// <summary>
        /// Bitmask of open walls: 1 is +Z, 2 is +X, 4 is -Z and 8 is -X, matching index order in
        /// Dx, Dz and Bit.
        /// </summary>
        internal int Doors;
        /// <summary>
        /// Generate sets "start", "hall", "treasure", "flood" or "lever"; Parse accepts any string.
        /// </summary>
        internal string Kind = "hall";
    }

    internal static class Layouts
    {
        private static readonly int[] Dx = { 0, 1, 0, -1 };
        private static readonly int[] Dz = { 1, 0, -1, 0 };
        private static readonly int[] Bit = { 1, 2, 4, 8 };

        internal static int Key(int x, int z)
        {
            // The key is unique while z lies in -20..79, which covers the generated range. For
            // example, (0,0) gives 2020 and (1,-1) gives 2119.
            return (x + 20) * 100 + (z + 20);
        }

        internal static List<Cell> Generate(int seed, int rooms)
        {
            System.Random rnd = new System.Random(seed);
            Dictionary<int, Cell> grid = new Dictionary<int, Cell>();
            List<Cell> cells = new List<Cell>();
            Cell start = new Cell { X = 0, Z = 0, Kind = "start" };
            grid[Key(0, 0)] = start;
            cells.Add(start);
            // Each try picks a random existing cell and direction and is rejected when the target
            // is outside the bounds or already taken. At most 25 cells fit, and tries are capped
            // at 1000, so fewer rooms than requested can result.
            for (int tries = 0; cells.Count < rooms && tries < 1000; tries++)
            {
                Cell from = cells[rnd.Next(cells.Count)];
                int dir = rnd.Next(4);
                int x = from.X + Dx[dir];
                int z = from.Z + Dz[dir];
                if (Math.Abs(x) > 2 || z < 0 || z > 4 || grid.ContainsKey(Key(x, z)))
                {
                    continue;
                }
                Cell to = new Cell { X = x, Z = z };
                grid[Key(x, z)] = to;
                cells.Add(to);
                from.Doors |= Bit[dir];
                // The opposite direction is (dir+2)%4, so a step toward +Z (bit 1) gives the new
                // cell bit 4, for -Z.
                to.Doors |= Bit[(dir + 2) % 4];
            }
            foreach (Cell cell in cells)
            {
                // Checking only +Z and +X considers each neighbouring pair once, and each closed
                // shared wall gets a 20% chance of a door, making loops.
                for (int dir = 0; dir < 2; dir++)
                {
                    Cell n;
                    if (grid.TryGetValue(Key(cell.X + Dx[dir], cell.Z + Dz[dir]), out n)
                        && (cell.Doors & Bit[dir]) == 0
                        && rnd.NextDouble() < 0.2)
                    {
                        cell.Doors |= Bit[dir];
                        n.Doors |= Bit[(dir + 2) % 4];
                    }
                }
            }
            // A breadth-first search through open doors gives each cell's door-step distance from
            // the start.
            Dictionary<Cell, int> dist = new Dictionary<Cell, int> { { start, 0 } };
            Queue<Cell> queue = new Queue<Cell>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                Cell cell = queue.Dequeue();
                for (int dir = 0; dir < 4; dir++)
                {
                    Cell n;
                    if ((cell.Doors & Bit[dir]) != 0
                        && grid.TryGetValue(Key(cell.X + Dx[dir], cell.Z + Dz[dir]), out n)
                        && !dist.ContainsKey(n))
                    {
                        dist[n] = dist[cell] + 1;
                        queue.Enqueue(n);
                    }
                }
            }
            // The farthest cell, dead ends preferred, is the treasure room;
            // a cell with two or more doors floods; one of the rest holds
            // the lever.
            Cell treasure = null;
            int best = -1;
            foreach (Cell cell in cells)
            {
                int d;
                if (ReferenceEquals(cell, start) || !dist.TryGetValue(cell, out d))
                {
                    continue;
                }
                // A dead end adds 5, which beats another cell at the same distance but never a
                // deeper one: a dead end at distance 3 scores 35, while a cell at distance 4
                // scores 40. On equal scores the earlier cell is kept.
                int score = d * 10 + (Degree(cell) == 1 ? 5 : 0);
                if (score > best)
                {
                    best = score;
                    treasure = cell;
                }
            }
            if (treasure != null)
            {
                treasure.Kind = "treasure";
            }
            List<Cell> junctions = new List<Cell>();
            foreach (Cell cell in cells)
            {
                if (!ReferenceEquals(cell, start) && !ReferenceEquals(cell, treasure))
                {
                    junctions.Add(cell);
                }
            }
            Cell flood = null;
            // The flood room is drawn from non-start, non-treasure cells with two or more doors,
            // and the lever room from whatever remains. With few cells some kinds are missing; a
            // single room gives only the start.
            List<Cell> wide = junctions.FindAll(c => Degree(c) >= 2);
            if (wide.Count > 0)
            {
                flood = wide[rnd.Next(wide.Count)];
                flood.Kind = "flood";
                junctions.Remove(flood);
            }
            if (junctions.Count > 0)
            {
                junctions[rnd.Next(junctions.Count)].Kind = "lever";
            }
            return cells;
        }

        internal static int Degree(Cell cell)
        {
            int count = 0;
            for (int dir = 0; dir < 4; dir++)
            {
                if ((cell.Doors & Bit[dir]) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        internal static string Serialize(int seed, List<Cell> cells)
        {
            StringBuilder sb = new StringBuilder("TDG1;")
                .Append(seed.ToString(CultureInfo.InvariantCulture));
            foreach (Cell cell in cells)
            {
                sb.Append('|').Append(cell.X.ToString(CultureInfo.InvariantCulture))
                    .Append(';').Append(cell.Z.ToString(CultureInfo.InvariantCulture))
                    .Append(';').Append(cell.Doors.ToString(CultureInfo.InvariantCulture))
                    .Append(';').Append(cell.Kind);
            }
            return sb.ToString();
        }

        internal static List<Cell> Parse(string layout)
        {
            List<Cell> cells = new List<Cell>();
            string[] parts = layout.Split('|');
            // The seed after the header is not read back. Any malformed cell entry returns an
            // empty list, so a string is either read in full or not at all.
            if (parts.Length < 2 || !parts[0].StartsWith("TDG1;", StringComparison.Ordinal))
            {
                return cells;
            }
            for (int i = 1; i < parts.Length; i++)
            {
                string[] fields = parts[i].Split(';');
                int x;
                int z;
                int doors;
                if (fields.Length != 4
                    || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out x)
                    || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out z)
                    || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out doors))
                {
                    return new List<Cell>();
                }
                cells.Add(new Cell { X = x, Z = z, Doors = doors, Kind = fields[3] });
            }
            return cells;
        }
    }
}
