/*
 * Generates, scores and serializes a dungeon grid with plain collections. Generate grows cells
 * outward from a start cell at (0, 0) by random steps inside a 5 by 5 area (X -2 to 2, Z 0 to 4)
 * and adds some extra doorways. It then uses breadth-first distances through doors to mark the
 * farthest cell as treasure, and picks a flood trap and a lever room from the rest. Door bits are
 * 1 north (+Z), 2 east (+X), 4 south and 8 west. Serialize and Parse turn the cells into the text
 * stored in the ZDO and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ImmersiveTrader.Dungeons
{
    // Pure layout maths (no Unity)

    internal static class Layouts
    {
        /// <summary>
        /// Index d is a direction and (d + 2) % 4 is its opposite: 0 north and 2 south, 1 east and
        /// 3 west.
        /// </summary>
        private static readonly int[] Dx = { 0, 1, 0, -1 };
        private static readonly int[] Dz = { 1, 0, -1, 0 };
        private static readonly int[] Bit = { 1, 2, 4, 8 };

        /// <summary>
        /// Packs a cell into one int for dictionary lookups; (1, 2) gives 21 * 100 + 22 = 2122.
        /// </summary>
        internal static int Key(int x, int z) => (x + 20) * 100 + (z + 20);

        /// <summary>
        /// Returns cells in creation order, start first; the same seed and room count always give
        /// the same layout.
        /// </summary>
        internal static List<Cell> Generate(int seed, int rooms)
        {
            var rng = new Random(seed);
            var map = new Dictionary<int, Cell>();
            var cells = new List<Cell>();
            var start = new Cell { X = 0, Z = 0, Kind = "start" };
            map[Key(0, 0)] = start;
            cells.Add(start);

            int guard = 0;
            // The guard caps attempts at 1000, so a room count above the area's 25 cells ends with
            // fewer rooms instead of looping forever.
            while (cells.Count < rooms && guard++ < 1000)
            {
                Cell from = cells[rng.Next(cells.Count)];
                int dir = rng.Next(4);
                int nx = from.X + Dx[dir], nz = from.Z + Dz[dir];
                // keep to the play area
                if (Math.Abs(nx) > 2 || nz < 0 || nz > 4 || map.ContainsKey(Key(nx, nz)))
                    continue;
                var to = new Cell { X = nx, Z = nz };
                map[Key(nx, nz)] = to;
                cells.Add(to);
                // Both cells get the door bit, each from its own side, so their doors stay paired.
                from.Doors |= Bit[dir];
                to.Doors |= Bit[(dir + 2) % 4];
            }

            // a few extra doorways between neighbouring rooms
            foreach (Cell cell in cells)
            {
                for (int d = 0; d < 2; d++) // only North/East to avoid doubles
                {
                    if (!map.TryGetValue(Key(cell.X + Dx[d], cell.Z + Dz[d]), out Cell other))
                        continue;
                    if ((cell.Doors & Bit[d]) != 0)
                        continue;
                    // Each north or east neighbour not yet joined gets a door with a 20% chance.
                    if (rng.NextDouble() < 0.2)
                    {
                        cell.Doors |= Bit[d];
                        other.Doors |= Bit[(d + 2) % 4];
                    }
                }
            }

            // breadth-first distances from the entrance
            var distance = new Dictionary<Cell, int> { [start] = 0 };
            var queue = new Queue<Cell>();
            queue.Enqueue(start);
            // Only cells reached through doors get a distance; every grown cell is joined by a
            // door to an earlier one, so all are reached.
            while (queue.Count > 0)
            {
                Cell c = queue.Dequeue();
                for (int d = 0; d < 4; d++)
                {
                    if ((c.Doors & Bit[d]) == 0)
                        continue;
                    if (!map.TryGetValue(Key(c.X + Dx[d], c.Z + Dz[d]), out Cell n) || distance.ContainsKey(n))
                        continue;
                    distance[n] = distance[c] + 1;
                    queue.Enqueue(n);
                }
            }

            Cell treasure = null;
            int best = -1;
            foreach (Cell cell in cells)
            {
                if (cell == start || !distance.ContainsKey(cell))
                    continue;
                // Distance dominates and a dead end adds 5: distance 3 with one door scores 35 and
                // beats 30 for distance 3 with two doors, but loses to 40 at distance 4. Ties keep
                // the earlier cell, and with one room there is no treasure.
                int score = distance[cell] * 10 + (Degree(cell) == 1 ? 5 : 0);
                if (score > best)
                {
                    best = score;
                    treasure = cell;
                }
            }
            if (treasure != null)
                treasure.Kind = "treasure";

            // the rest: a trap room with at least two doors and a lever
            var rest = new List<Cell>();
            foreach (Cell cell in cells)
                if (cell != start && cell != treasure)
                    rest.Add(cell);

            Cell flood = null, lever = null;
            // The flood room needs two or more doors; the lever then comes from whatever is left,
            // dead ends included, and cells picked for neither keep their Kind.
            var traps = rest.FindAll(c => Degree(c) >= 2);
            if (traps.Count > 0)
            {
                flood = traps[rng.Next(traps.Count)];
                flood.Kind = "flood";
                rest.Remove(flood);
            }
            if (rest.Count > 0)
            {
                lever = rest[rng.Next(rest.Count)];
                lever.Kind = "lever";
            }

            return cells;
        }

        internal static int Degree(Cell cell)
        {
            int d = 0;
            for (int i = 0; i < 4; i++)
                if ((cell.Doors & Bit[i]) != 0)
                    d++;
            return d;
        }

        internal static string Serialize(int seed, List<Cell> cells)
        {
            // The text is TDG1;seed followed by |x;z;doors;kind for each cell, for example
            // TDG1;42|0;0;1;start|0;1;4;treasure.
            var sb = new StringBuilder("TDG1;").Append(seed.ToString(CultureInfo.InvariantCulture));
            foreach (Cell c in cells)
                sb.Append('|').Append(c.X.ToString(CultureInfo.InvariantCulture)).Append(';').Append(c.Z.ToString(CultureInfo.InvariantCulture)).Append(';').Append(c.Doors.ToString(CultureInfo.InvariantCulture)).Append(';').Append(c.Kind);
            return sb.ToString();
        }

        // empty list when not valid
        internal static List<Cell> Parse(string layout)
        {
            var cells = new List<Cell>();
            string[] parts = layout.Split('|');
            // Only the TDG1; prefix is checked and the seed is not read back; an empty string
            // splits into one part and yields an empty list.
            if (parts.Length < 2 || !parts[0].StartsWith("TDG1;", StringComparison.Ordinal))
                return cells;

            for (int i = 1; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(';');
                // A malformed cell discards the whole layout rather than returning part of it.
                if (f.Length != 4 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z) || !int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int doors))
                    return new List<Cell>();
                cells.Add(new Cell { X = x, Z = z, Doors = doors, Kind = f[3] });
            }
            return cells;
        }
    }
}
