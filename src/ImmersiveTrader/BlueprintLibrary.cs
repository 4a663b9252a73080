/*
 * Loads building layouts from the config folder or from a blueprint packed into the mod, filters
 * and reshapes their pieces, and spawns them as visual-only game objects. Load parses a file into
 * Piece records and then applies the Options in a fixed order: exclude, nature, remove, cut, crop,
 * settle and foundation. It caches the result under the name plus Options.Key. The cell helpers
 * (BuildingBounds, VillagePaths, GroundCells, OnBuilding) group pieces into 3 m grid cells so
 * callers can find buildings, lay paths and test ground. Instantiate builds each blueprint once
 * into a hidden inactive template and returns copies of it. ClearParsed and ClearTemplates drop
 * those caches when blueprints are reloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader;

/// <summary>
/// Prefab assemblies, read from config/ImmersiveTrader/blueprints/ or packed into the mod.
/// .vbuild files hold rows of "prefab qx qy qz qw px py pz" (space separated);
/// .blueprint files hold a "pieces" section of "prefab;category;px;py;pz;qx;qy;qz;qw;...".
/// </summary>
internal static class BlueprintLibrary
{
    // Pieces a camp leaves out: the Yule tree, doors, gates, portals and iron grates.
    internal static bool SkippedByDefault(string prefab)
    {
        // The Yule tree and iron grate must match exactly, ignoring case, while door, gate and
        // portal match anywhere in the name. GroundCells, Build's default skip and Instantiate all
        // use this test.
        return prefab.Equals("piece_xmastree", StringComparison.OrdinalIgnoreCase)
            || prefab.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0
            || prefab.Equals("iron_grate", StringComparison.OrdinalIgnoreCase);
    }

    // Art used for balance pieces whose own prefab is not loaded.
    private static readonly Dictionary<string, string> StandIns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["stone_1x1_enforced_bal"] = "stone_wall_1x1",
        ["hexwood_floor_4m_bal"] = "stone_floor_2x2",
        ["hexwood_floor_half_4m_bal"] = "stone_floor_2x2",
        ["rune_floor_bal"] = "stone_floor_2x2",
        ["darkwoodwall1m_bal"] = "stone_wall_1x1",
    };
    /// <summary>
    /// Preview roots created by Preview, kept so that ClearPreviews can destroy them later.
    /// </summary>
    private static readonly List<GameObject> Previews = new();
    /// <summary>
    /// Loaded blueprints keyed by file name plus Options.Key, with WithPieces variants keyed by
    /// name plus suffix. A blueprint's Name is always its key here.
    /// </summary>
    private static readonly Dictionary<string, Blueprint> Parsed = new(StringComparer.OrdinalIgnoreCase);
    // Ground-cell sets per blueprint, for the builders' "is this ground taken" check.
    private static readonly Dictionary<string, HashSet<(int, int)>> CellSets = new();

    // Camps copy their pieces from built templates instead of building every piece again.
    // Keyed by blueprint plus skip list.
    private static readonly Dictionary<string, (GameObject Template, int Built, int Total, List<string> Missing)> Templates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created on first use, inactive and kept across scene loads. Every template is built as a
    /// child of it.
    /// </summary>
    private static GameObject _templateHolder;

    /// <summary>
    /// The folder sits under the BepInEx config path, so blueprint files dropped there are found
    /// without rebuilding the mod.
    /// </summary>
    internal static string Folder => Path.Combine(Paths.ConfigPath, "ImmersiveTrader", "blueprints");
    private static readonly string[] Extensions = { ".vbuild", ".blueprint" };

    /// <summary>
    /// Creates the folder if it is missing. A name present as both .vbuild and .blueprint is listed
    /// once, without extension, in sorted order.
    /// </summary>
    internal static IEnumerable<string> List()
    {
        Directory.CreateDirectory(Folder);
        return Directory.GetFiles(Folder)
            .Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Select(Path.GetFileNameWithoutExtension)
            .Distinct()
            .OrderBy(x => x);
    }

    /// <summary>
    /// A name that already ends in a known extension is tried as given. Otherwise .vbuild is tried
    /// before .blueprint, so the .vbuild file wins when both exist. Returns null when neither
    /// exists.
    /// </summary>
    private static string FindFile(string name)
    {
        string exact = Path.Combine(Folder, name);
        if (Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase) && File.Exists(exact))
        {
            return exact;
        }

        foreach (string extension in Extensions)
        {
            string path = Path.Combine(Folder, name + extension);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// Position and rotation are in the blueprint file's frame. Build later makes the position
    /// relative to the blueprint's Origin. Scale multiplies the spawned prefab's own scale.
    /// </summary>
    internal sealed record Piece(string Prefab, Quaternion Rotation, Vector3 Position, Vector3 Scale)
    {
        /// <summary>
        /// Empty means the seat markers keep reporting the prefab they were spawned from.
        /// </summary>
        internal string SeatPrefab { get; init; } = string.Empty;
    }
    /// <summary>
    /// Origin is the x/z centre of the pieces' bounding box at ground height, and Size is the full
    /// extent of that box including height.
    /// </summary>
    internal sealed record Blueprint(string Name, IReadOnlyList<Piece> Pieces, Vector3 Origin, Vector3 Size);
    /// <summary>
    /// Each Exclude rectangle is (x1, z1, x2, z2) in file coordinates, and either corner order
    /// works. Remove boxes test the full 3D position. BaseY overrides the ground height. Crop is a
    /// radius for CropClusters, and Cut is a minimum piece height.
    /// </summary>
    internal sealed record Options(float? BaseY = null, float Crop = 0f, float? Cut = null, IReadOnlyList<Vector4> Exclude = null, bool Foundation = false, IReadOnlyList<Bounds> Remove = null, bool Settle = false, bool NoNature = false)
    {
        // Everything that changes the pieces, so two camps of one blueprint share templates.
        internal string Key => (BaseY.HasValue ? $"@base{BaseY.Value:0.##}" : string.Empty)
            + (Crop > 0f ? $"@crop{Crop:0.#}" : string.Empty)
            + (Cut.HasValue ? $"@cut{Cut.Value:0.##}" : string.Empty)
            + (Exclude != null && Exclude.Count > 0 ? "@ex" + string.Join("_", Exclude.Select(r => $"{r.x:0}.{r.y:0}.{r.z:0}.{r.w:0}")) : string.Empty)
            + (Foundation ? "@found" : string.Empty)
            + (Remove != null && Remove.Count > 0 ? "@rm" + string.Join("_", Remove.Select(b => $"{b.center.x:0.#}.{b.center.y:0.#}.{b.center.z:0.#}.{b.size.x:0.#}.{b.size.y:0.#}.{b.size.z:0.#}")) : string.Empty)
            + (Settle ? "@settle" : string.Empty)
            + (NoNature ? "@nonature" : string.Empty);
    }

    /// <summary>
    /// Returns the cached blueprint when this name and option set were loaded before. On failure it
    /// returns null and puts the reason in error, and failures are not cached. Pieces that pass
    /// parsing are filtered in a fixed order, so a later filter only sees what the earlier ones
    /// kept.
    /// </summary>
    internal static Blueprint Load(string name, out string error, Options options = null)
    {
        error = string.Empty;
        options ??= new Options();
        string cache = name + options.Key;
        if (Parsed.TryGetValue(cache, out Blueprint cached))
        {
            return cached;
        }

        var pieces = new List<Piece>();
        string path = FindFile(name);
        bool plan;
        string[] lines;
        if (path != null)
        {
            // The extension picks the parser: .blueprint files use the sectioned semicolon format,
            // anything else the space-separated one.
            plan = path.EndsWith(".blueprint", StringComparison.OrdinalIgnoreCase);
            lines = File.ReadAllLines(path);
        }
        else
        {
            // Packed into the mod; a file of the same name in the config folder wins.
            using Stream packed = Packed.Open(typeof(BlueprintLibrary).Assembly, "ImmersiveTrader.Camps." + Path.GetFileNameWithoutExtension(name) + ".blueprint");
            // A packed blueprint is looked up by the name stripped of its extension, and is always
            // read as the sectioned format.
            if (packed == null)
            {
                error = "Blueprint not found: " + name;
                return null;
            }

            using var reader = new StreamReader(packed);
            // Splitting on '\n' leaves a trailing '\r' on each line, which ParsePlanBuild removes
            // when it trims.
            lines = reader.ReadToEnd().Split('\n');
            plan = true;
        }

        // Both parsers skip unreadable rows, so an empty list here means no row could be read at
        // all.
        pieces = plan ? ParsePlanBuild(name, lines) : ParseVBuild(name, lines);
        if (pieces.Count == 0)
        {
            error = $"Blueprint {name} has no readable pieces.";
            return null;
        }

        // Only wood_floor pieces within 0.1 m of height zero are removed; the other pieces of that
        // blueprint are untouched.
        if (name.Equals("home-on-stilts-dock", StringComparison.OrdinalIgnoreCase))
        {
            // The dock drops its wood floor at deck level.
            pieces = pieces.Where(p => !p.Prefab.Equals("wood_floor", StringComparison.OrdinalIgnoreCase) || Mathf.Abs(p.Position.y) > 0.1f).ToList();
        }

        // The ground is the given base, zero for .blueprint files, else the lowest piece.
        float ground = options.BaseY ?? (plan ? 0f : pieces.Min(p => p.Position.y));
        // The ground height is taken before any filter, so removing the lowest pieces of a .vbuild
        // does not raise it. A piece is excluded when its x and z both fall inside any one
        // rectangle, edges included.
        if (options.Exclude != null && options.Exclude.Count > 0)
        {
            pieces = pieces.Where(p => !options.Exclude.Any(r => p.Position.x >= Mathf.Min(r.x, r.z) && p.Position.x <= Mathf.Max(r.x, r.z)
                && p.Position.z >= Mathf.Min(r.y, r.w) && p.Position.z <= Mathf.Max(r.y, r.w))).ToList();
        }

        // Nature pieces are dropped only when they are at most half of the blueprint.
        if (options.NoNature)
        {
            int nature = pieces.Count(p => IsNature(p.Prefab));
            // For example, 30 nature pieces out of 50 gives 60 > 50, so all 50 are kept; 25 out of
            // 50 gives 50, which is not greater, so the 25 are removed.
            if (nature * 2 > pieces.Count)
            {
                // Rock blueprints are rock: the rocks ARE the building.
                Plugin.Log.LogDebug($"Blueprint {name}: {nature} of {pieces.Count} pieces are rocks or plants, the building is made of them: they stay.");
            }
            else
            {
                pieces = pieces.Where(p => !IsNature(p.Prefab)).ToList();
            }
        }

        // Bounds.Contains tests the 3D position, so a box must reach the piece's height to remove
        // it.
        if (options.Remove is { Count: > 0 })
        {
            // Pieces inside the removal boxes go, regardless of height.
            pieces = pieces.Where(p => !options.Remove.Any(b => b.Contains(p.Position))).ToList();
        }

        // This compares absolute file heights, not heights relative to the ground.
        if (options.Cut.HasValue)
        {
            // Only pieces at or above the cut stay.
            pieces = pieces.Where(p => p.Position.y >= options.Cut.Value).ToList();
        }

        // Cropping runs on what exclude, nature, remove and cut left, so its centre is the centre
        // of the remaining pieces.
        if (options.Crop > 0f)
        {
            pieces = CropClusters(pieces, options.Crop);
        }

        // Settling runs after the crop: what one settlement keeps stays with its own base.
        if (options.Settle)
        {
            pieces = SettleBuildings(pieces, ground);
        }

        // The foundation comes last, so it is added under pieces as already settled, and the added
        // copies are never cropped away.
        if (options.Foundation)
        {
            pieces = WithFoundation(pieces, ground);
        }

        // The filters can empty a list that parsed fine, which is reported apart from the parse
        // failure.
        if (pieces.Count == 0)
        {
            error = $"Blueprint {name}: nothing left after crop/cut/exclude.";
            return null;
        }

        // The bounds are taken after every filter, so Origin and Size describe only the kept
        // pieces.
        Vector3 min = new Vector3(pieces.Min(p => p.Position.x), pieces.Min(p => p.Position.y), pieces.Min(p => p.Position.z));
        Vector3 max = new Vector3(pieces.Max(p => p.Position.x), pieces.Max(p => p.Position.y), pieces.Max(p => p.Position.z));
        // X and Z are centred so rotating a spawned blueprint keeps it inside its footprint;
        // the height stays on the ground.
        var blueprint = new Blueprint(cache, pieces, new Vector3((min.x + max.x) * 0.5f, ground, (min.z + max.z) * 0.5f), max - min);
        // Only successful loads reach the cache; a failed name is parsed again on every call.
        Parsed[cache] = blueprint;
        return blueprint;
    }

    /// <summary>
    /// Derives a variant like "home-on-stilts-dock-raft" by appending extra pieces,
    /// given in the same frame as the blueprint's own pieces.
    /// </summary>
    internal static Blueprint WithPieces(Blueprint blueprint, string suffix, IEnumerable<Piece> extra)
    {
        // The variant is cached under the base key plus suffix, so a second call with other extra
        // pieces returns the first result unchanged.
        string key = blueprint.Name + suffix;
        if (Parsed.TryGetValue(key, out Blueprint existing))
        {
            return existing;
        }

        // The Origin and Size of the base blueprint are kept, so the extra pieces do not recentre
        // the blueprint and may lie outside Size.
        var derived = blueprint with { Name = key, Pieces = blueprint.Pieces.Concat(extra).ToList() };
        Parsed[key] = derived;
        return derived;
    }

    /// <summary>
    /// Centre and radius of every building, relative to the blueprint origin.
    /// </summary>
    internal static List<(Vector3 Center, float Radius)> BuildingSpots(Blueprint blueprint)
    {
        // The bounds come in the file frame and are shifted by Origin, so the spots sit in the
        // frame Build places pieces in.
        return BuildingBounds(blueprint)
            .Select(b =>
            {
                var a = Flat3(b.Min - blueprint.Origin);
                var c = Flat3(b.Max - blueprint.Origin);
                // The radius is half the footprint diagonal plus 1 m; for example, a 6 by 8 m
                // footprint gives a 10 m diagonal and a radius of 6.
                return ((a + c) * 0.5f, (c - a).magnitude * 0.5f + 1f);
            })
            .ToList();
    }

    private static Vector3 Flat3(Vector3 v) => new(v.x, 0f, v.z);

    // Pieces in neighbouring 3 m cells belong to one building.
    internal static List<(Vector3 Min, Vector3 Max)> BuildingBounds(Blueprint blueprint)
    {
        // Non-nature pieces go into 3 m x/z cells, and a flood fill over the eight neighbouring
        // cells joins touching cells into one building. Results are flat (y = 0) and in the file
        // frame, not relative to Origin.
        var cells = new Dictionary<(int, int), List<Vector3>>();
        foreach (Piece piece in blueprint.Pieces)
        {
            if (IsNature(piece.Prefab))
            {
                continue;
            }

            Vector3 position = piece.Position;
            var key = (Mathf.FloorToInt(position.x / 3f), Mathf.FloorToInt(position.z / 3f));
            if (!cells.TryGetValue(key, out List<Vector3> list))
            {
                cells[key] = list = new List<Vector3>();
            }

            list.Add(new Vector3(position.x, 0f, position.z));
        }

        var buildings = new List<(Vector3, Vector3)>();
        var assigned = new HashSet<(int, int)>();
        foreach (var start in cells.Keys)
        {
            // A cell already taken by an earlier flood fill belongs to that building and starts no
            // new one.
            if (!assigned.Add(start))
            {
                continue;
            }

            var pieces = new List<Vector3>();
            var queue = new Queue<(int, int)>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var key = queue.Dequeue();
                pieces.AddRange(cells[key]);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var other = (key.Item1 + dx, key.Item2 + dz);
                        // HashSet.Add both checks and marks the cell, so each cell is queued at
                        // most once.
                        if (cells.ContainsKey(other) && assigned.Add(other))
                        {
                            queue.Enqueue(other);
                        }
                    }
                }
            }

            // A handful of pieces is ground scatter next to a building, not a building.
            if (pieces.Count < 8)
            {
                continue;
            }

            // Only clusters of 8 or more pieces reach here.
            Vector3 min = new(pieces.Min(p => p.x), 0f, pieces.Min(p => p.z));
            Vector3 max = new(pieces.Max(p => p.x), 0f, pieces.Max(p => p.z));
            buildings.Add((min, max));
        }

        return buildings;
    }

    /// <summary>
    /// Paths between buildings: a minimum spanning tree over the building centres, with
    /// squareFile as the first node, plus links from every building to its two nearest
    /// neighbours when they are closer than 45 m.
    /// </summary>
    internal static List<(Vector3 A, Vector3 B)> VillagePaths(Blueprint blueprint, Vector3 squareFile)
    {
        // Node 0 is squareFile flattened to y = 0, and the building centres follow; all are in the
        // file frame.
        var nodes = BuildingBounds(blueprint).Select(b => (b.Min + b.Max) * 0.5f).ToList();
        nodes.Insert(0, new Vector3(squareFile.x, 0f, squareFile.z));
        var edges = new HashSet<(int, int)>();
        void Connect(int a, int b)
        {
            if (a != b)
            {
                edges.Add(a < b ? (a, b) : (b, a));
            }
        }
        // The minimum spanning tree first: every building is on some path at all.
        var inTree = new List<int>{0};
        // With no buildings this list is empty, the loop does not run, and no paths are returned.
        var outOfTree = Enumerable.Range(1, nodes.Count - 1).ToList();
        // Each round adds the out-of-tree node closest to any tree node (Prim's method), so n
        // buildings always yield n tree edges.
        while (outOfTree.Count > 0)
        {
            float reach = float.MaxValue;
            int beside = 0, beyond = 0;
            foreach (int i in inTree)
            {
                foreach (int j in outOfTree)
                {
                    Vector3 d = nodes[i] - nodes[j];
                    float sqr = d.sqrMagnitude;
                    if (sqr < reach)
                    {
                        (reach, beside, beyond) = (sqr, i, j);
                    }
                }
            }

            Connect(beside, beyond);
            inTree.Add(beyond);
            outOfTree.Remove(beyond);
        }

        // Then every building to its two nearest neighbours within 45 m.
        for (int i = 1; i < nodes.Count; i++)
        {
            // Node 0, the square, is left out here, so it is only linked through the tree. Because
            // edges are stored as ordered pairs, a link found from both ends counts once.
            foreach (int j in Enumerable.Range(1, nodes.Count - 1)
                .Where(j => j != i).OrderBy(j => (nodes[i] - nodes[j]).sqrMagnitude).Take(2))
            {
                if ((nodes[i] - nodes[j]).magnitude < 45f)
                {
                    Connect(i, j);
                }
            }
        }

        return edges.Select(e => (nodes[e.Item1], nodes[e.Item2])).ToList();
    }

    /// <summary>True when the point fileX/fileZ lies in one of the blueprint's ground cells.</summary>
    internal static bool OnBuilding(Blueprint blueprint, float fileX, float fileZ)
    {
        // The point is made relative to Origin before it is floored into 3 m cells, matching the
        // frame GroundCells uses.
        return GroundCellSet(blueprint).Contains((Mathf.FloorToInt((fileX - blueprint.Origin.x) / 3f), Mathf.FloorToInt((fileZ - blueprint.Origin.z) / 3f)));
    }

    /// <summary>
    /// Cached by blueprint Name and cleared with Parsed in ClearParsed.
    /// </summary>
    private static HashSet<(int, int)> GroundCellSet(Blueprint blueprint)
    {
        if (CellSets.TryGetValue(blueprint.Name, out HashSet<(int, int)> cells))
        {
            return cells;
        }

        // Flooring the 3 m cell centres again by 3 recovers the same cell indices, because
        // GroundCells is called with its default 3 m size.
        cells = new HashSet<(int, int)>(GroundCells(blueprint).Select(c => (Mathf.FloorToInt(c.x / 3f), Mathf.FloorToInt(c.z / 3f))));
        CellSets[blueprint.Name] = cells;
        return cells;
    }

    /// <summary>
    /// Positions are relative to Origin, so the 3 m height limit is measured from the ground, not
    /// from the file's zero.
    /// </summary>
    internal static List<Vector3> GroundCells(Blueprint blueprint, float cell = 3f)
    {
        var cells = new HashSet<(int, int)>();
        foreach (Piece piece in blueprint.Pieces)
        {
            // Rocks, plants and skipped pieces take no ground.
            if (!IsNature(piece.Prefab) && !SkippedByDefault(piece.Prefab))
            {
                Vector3 p = piece.Position - blueprint.Origin;
                // Pieces more than 3 m above the origin do not take ground either.
                if (p.y <= 3f)
                {
                    cells.Add((Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.z / cell)));
                }
            }
        }

        // The centre of each cell is returned; for example, a piece at x = -1 with cell 3 falls in
        // cell -1, whose centre is at -1.5.
        return cells.Select(c => new Vector3((c.Item1 + 0.5f) * cell, 0f, (c.Item2 + 0.5f) * cell)).ToList();
    }

    private static bool IsNature(string prefab)
    {
        // Matching is by prefix and ignores case, so any prefab whose name starts with one of
        // these words counts as nature.
        string[] nature = {
            "Pickable", "Bush", "Beech", "Oak", "FirTree", "Pine", "Birch",
            "shrub", "Rock", "vines", "Tree", "Fern", "Reed", "Thistle", "Dandelion",
        };
        return nature.Any(w => prefab.StartsWith(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lowers every building to the ground: the pieces of a building (neighbouring 3 m cells)
    /// drop by the height of their lowest pieces above the ground. Rocks and plants are put
    /// on the ground.
    /// </summary>
    private static List<Piece> SettleBuildings(List<Piece> pieces, float ground)
    {
        // Nature pieces go straight to the ground height and take no part in the building
        // grouping, so they never hold a building up.
        var settled = new List<Piece>();
        var cells = new Dictionary<(int, int), List<Piece>>();
        foreach (Piece piece in pieces)
        {
            if (IsNature(piece.Prefab))
            {
                settled.Add(piece with { Position = new Vector3(piece.Position.x, ground, piece.Position.z) });
                continue;
            }

            var key = (Mathf.FloorToInt(piece.Position.x / 3f), Mathf.FloorToInt(piece.Position.z / 3f));
            if (!cells.TryGetValue(key, out List<Piece> list))
            {
                cells[key] = list = new List<Piece>();
            }

            list.Add(piece);
        }

        var assigned = new HashSet<(int, int)>();
        foreach (var start in cells.Keys)
        {
            if (!assigned.Add(start))
            {
                continue;
            }

            var building = new List<Piece>();
            var queue = new Queue<(int, int)>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var key = queue.Dequeue();
                building.AddRange(cells[key]);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var other = (key.Item1 + dx, key.Item2 + dz);
                        if (cells.ContainsKey(other) && assigned.Add(other))
                        {
                            queue.Enqueue(other);
                        }
                    }
                }
            }

            // The 5th percentile of the heights, so a stray low piece does not hold the building up.
            var heights = building.Select(p => p.Position.y).OrderBy(y => y).ToList();
            // For 40 pieces the index is 40 / 20 = 2, the third lowest height; below 20 pieces it
            // is index 0, the lowest.
            float bottom = heights[Mathf.Min(heights.Count - 1, heights.Count / 20)];
            // Buildings are only lowered, never raised; one already below the ground keeps its
            // height.
            float drop = Mathf.Max(0f, bottom - ground);
            foreach (Piece piece in building)
            {
                // Drops of 0.01 m or less keep the original record untouched.
                settled.Add(drop > 0.01f ? piece with { Position = piece.Position + Vector3.down * drop } : piece);
            }
        }

        return settled;
    }

    /// <summary>
    /// Keeps the clusters of pieces (neighbouring 4 m cells) whose centre lies within radius
    /// of the blueprint's centre and whose pieces all lie within 1.4 times the radius.
    /// </summary>
    private static List<Piece> CropClusters(List<Piece> pieces, float radius)
    {
        // An empty list is returned as is, because the Min and Max calls below would throw on it.
        if (pieces.Count == 0)
        {
            return pieces;
        }

        // The centre is the middle of the bounding box of the pieces, not their average.
        float cx = (pieces.Min(p => p.Position.x) + pieces.Max(p => p.Position.x)) * 0.5f;
        float cz = (pieces.Min(p => p.Position.z) + pieces.Max(p => p.Position.z)) * 0.5f;
        var cells = new Dictionary<(int, int), List<Piece>>();
        foreach (Piece piece in pieces)
        {
            // Cropping uses 4 m cells, coarser than the 3 m cells of the building helpers, so
            // clusters here join more readily.
            var key = (Mathf.FloorToInt(piece.Position.x / 4f), Mathf.FloorToInt(piece.Position.z / 4f));
            if (!cells.TryGetValue(key, out List<Piece> list))
            {
                cells[key] = list = new List<Piece>();
            }

            list.Add(piece);
        }

        var kept = new List<Piece>();
        var assigned = new HashSet<(int, int)>();
        foreach (var start in cells.Keys)
        {
            if (!assigned.Add(start))
            {
                continue;
            }

            var cluster = new List<Piece>();
            var queue = new Queue<(int, int)>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var key = queue.Dequeue();
                cluster.AddRange(cells[key]);
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var other = (key.Item1 + dx, key.Item2 + dz);
                        if (cells.ContainsKey(other) && assigned.Add(other))
                        {
                            queue.Enqueue(other);
                        }
                    }
                }
            }

            float ax = cluster.Average(p => p.Position.x);
            float az = cluster.Average(p => p.Position.z);
            bool centred = new Vector2(ax - cx, az - cz).magnitude <= radius;
            bool inside = cluster.Max(p => new Vector2(p.Position.x - cx, p.Position.z - cz).magnitude) <= radius * 1.4f;
            // For example, with radius 20 a cluster is kept only if its average lies within 20 m
            // of the centre and every piece lies within 28 m. Unlike BuildingBounds, clusters of
            // any size and nature pieces count here.
            if (centred & inside)
            {
                kept.AddRange(cluster);
            }
        }

        return kept;
    }

    /// <summary>
    /// Stone walls and pillars near the ground get copies stacked below them, down to
    /// 4.5 m under the ground, so buildings on a slope do not float.
    /// </summary>
    private static List<Piece> WithFoundation(List<Piece> pieces, float ground)
    {
        // The originals stay in the list and the copies are appended after them.
        var added = new List<Piece>(pieces);
        foreach (Piece piece in pieces)
        {
            bool wall = piece.Prefab.IndexOf("stone_wall", StringComparison.OrdinalIgnoreCase) >= 0
                || piece.Prefab.IndexOf("stone_pillar", StringComparison.OrdinalIgnoreCase) >= 0;
            // Only stone walls and pillars between 0.3 m below and 1.2 m above the ground get
            // copies.
            if (!wall || piece.Position.y < ground - 0.3f || piece.Position.y > ground + 1.2f)
            {
                continue;
            }

            // Names containing "x2", and pillars, are stepped 2 m at a time; other walls 1 m.
            float tile = piece.Prefab.IndexOf("x2", StringComparison.OrdinalIgnoreCase) >= 0
                || piece.Prefab.IndexOf("pillar", StringComparison.OrdinalIgnoreCase) >= 0 ? 2f : 1f;
            // For example, a 1 m wall at y 0.5 over ground 0 gets copies at -0.5, -1.5, -2.5 and
            // -3.5; a 2 m pillar at 0 gets copies at -2 and -4.
            for (float y = piece.Position.y - tile; y > ground - 4.5f; y -= tile)
            {
                added.Add(piece with { Position = new Vector3(piece.Position.x, y, piece.Position.z) });
            }
        }

        return added;
    }

    /// <summary>
    /// Templates are kept; ClearTemplates drops them separately.
    /// </summary>
    internal static void ClearParsed()
    {
        Parsed.Clear();
        CellSets.Clear();
    }

    /// <summary>
    /// Lines that are blank or start with '#' are skipped. Extra fields past the eighth are
    /// ignored, and every piece gets scale one.
    /// </summary>
    private static List<Piece> ParseVBuild(string name, string[] lines)
    {
        var pieces = new List<Piece>();
        int lineNumber = 0;
        int warnings = 0;
        foreach (string raw in lines)
        {
            lineNumber++;
            string line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
            {
                continue;
            }

            // Splitting on single spaces means two spaces in a row give an empty field, which TryF
            // reads as zero.
            string[] parts = line.Split(' ');
            if (parts.Length < 8 || parts[0].Length == 0
                || !TryF(parts[1], out float qx) || !TryF(parts[2], out float qy) || !TryF(parts[3], out float qz) || !TryF(parts[4], out float qw)
                || !TryF(parts[5], out float px) || !TryF(parts[6], out float py) || !TryF(parts[7], out float pz))
            {
                // At most five bad rows are logged per file; the rest are skipped silently.
                if (warnings++ < 5)
                {
                    Plugin.Log.LogWarning($"Blueprint {name} line {lineNumber}: expected 'prefab qx qy qz qw px py pz'.");
                }

                continue;
            }

            pieces.Add(new Piece(parts[0], Rotation(qx, qy, qz, qw), new Vector3(px, py, pz), Vector3.one));
        }

        return pieces;
    }

    /// <summary>
    /// Rows only count while the last section header was "pieces", so a file without that header
    /// yields no pieces.
    /// </summary>
    private static List<Piece> ParsePlanBuild(string name, string[] lines)
    {
        var pieces = new List<Piece>();
        string section = string.Empty;
        int lineNumber = 0;
        int warnings = 0;
        foreach (string raw in lines)
        {
            lineNumber++;
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith("#"))
            {
                // Section headers have no colon; "#key:value" lines are header fields.
                if (line.IndexOf(':') < 0)
                {
                    // For example, "# Pieces" sets the section to "pieces", while "#name:Camp"
                    // leaves the section unchanged.
                    section = line.Substring(1).Trim().ToLowerInvariant();
                }

                continue;
            }

            if (section != "pieces")
            {
                continue;
            }

            string[] parts = line.Split(';');
            // The category field parts[1] is required as a column but never read.
            if (parts.Length < 9 || parts[0].Length == 0
                || !TryP(parts[2], out float px) || !TryP(parts[3], out float py) || !TryP(parts[4], out float pz)
                || !TryP(parts[5], out float qx) || !TryP(parts[6], out float qy) || !TryP(parts[7], out float qz) || !TryP(parts[8], out float qw))
            {
                if (warnings++ < 5)
                {
                    Plugin.Log.LogWarning($"Blueprint {name} line {lineNumber}: expected 'prefab;category;px;py;pz;qx;qy;qz;qw;...'.");
                }

                continue;
            }

            // The last three fields are the scale, when the row has them.
            Vector3 scale = Vector3.one;
            // Scale is taken only from rows of 13 or more fields where all three of the last
            // fields parse as positive numbers; otherwise it stays one.
            if (parts.Length >= 13
                && TryP(parts[parts.Length - 3], out float sx) && TryP(parts[parts.Length - 2], out float sy) && TryP(parts[parts.Length - 1], out float sz)
                && sx > 0f && sy > 0f && sz > 0f)
            {
                scale = new Vector3(sx, sy, sz);
            }

            pieces.Add(new Piece(parts[0], Rotation(qx, qy, qz, qw), new Vector3(px, py, pz), scale));
        }

        return pieces;
    }

    /// <summary>
    /// An all-zero quaternion becomes identity rather than being normalised; any other value is
    /// scaled to unit length.
    /// </summary>
    private static Quaternion Rotation(float x, float y, float z, float w)
    {
        var rotation = new Quaternion(x, y, z, w);
        if (rotation.x != 0f || rotation.y != 0f || rotation.z != 0f || rotation.w != 0f)
        {
            return Quaternion.Normalize(rotation);
        }

        return Quaternion.identity;
    }

    /// <summary>
    /// Only a dot is accepted as the decimal point here, unlike TryF.
    /// </summary>
    private static bool TryP(string s, out float value)
    {
        return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    // An empty field reads as zero; a decimal comma is accepted.
    private static bool TryF(string s, out float value)
    {
        // For example, "1,5" reads as 1.5.
        if (s.Length == 0)
        {
            value = 0f;
            return true;
        }

        return float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    internal static void ClearTemplates()
    {
        // A reloaded blueprint is a new object, so the old copies must not survive.
        foreach (var template in Templates.Values)
        {
            if (template.Template != null)
            {
                UnityEngine.Object.Destroy(template.Template);
            }
        }

        Templates.Clear();
    }

    /// <summary>
    /// The blueprint is loaded with default Options, so no filters apply to it.
    /// </summary>
    internal static GameObject Instantiate(string name, Transform parent, out string report, IReadOnlyCollection<string> skip = null)
    {
        Blueprint blueprint = Load(name, out string error);
        if (blueprint == null)
        {
            report = error;
            return null;
        }

        return Instantiate(blueprint, parent, out report, skip);
    }

    /// <summary>
    /// Fails with a report when ZNetScene.instance is not set yet. Otherwise it returns a fresh
    /// copy of the cached template, and report gives built pieces over total plus any missing
    /// prefabs.
    /// </summary>
    internal static GameObject Instantiate(Blueprint blueprint, Transform parent, out string report, IReadOnlyCollection<string> skip = null)
    {
        report = string.Empty;
        string name = blueprint.Name;
        if (ZNetScene.instance == null)
        {
            report = "Game prefabs are not loaded yet.";
            return null;
        }

        // The skip list is sorted before joining, so ["b", "a"] and ["a", "b"] share the key
        // "name|a,b".
        string key = skip == null || skip.Count == 0
            ? name
            : name + "|" + string.Join(",", skip.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        // A template destroyed elsewhere is rebuilt rather than copied.
        if (!Templates.TryGetValue(key, out var template) || template.Template == null)
        {
            if (_templateHolder == null)
            {
                _templateHolder = new GameObject("ImmersiveTrader_BlueprintTemplates");
                // Inactive: the template must never run Awake and start destroying itself.
                _templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
            }

            // A caller's skip list adds to the default skips and does not replace them.
            Func<string, bool> skipPrefab = skip == null || skip.Count == 0
                ? SkippedByDefault
                : prefab => SkippedByDefault(prefab) || skip.Contains(prefab, StringComparer.OrdinalIgnoreCase);
            var built = Build(blueprint, _templateHolder.transform, skipPrefab, out List<string> missing);
            // Build makes its holder the newest child of the template holder, so the last child is
            // the object just built.
            template = (_templateHolder.transform.GetChild(_templateHolder.transform.childCount - 1).gameObject, built, blueprint.Pieces.Count, missing);
            Templates[key] = template;
            if (template.Missing.Count > 0)
            {
                Plugin.Log.LogWarning($"Blueprint {name}: missing prefabs skipped: {string.Join(", ", template.Missing)}");
            }
        }

        // Local position and rotation are reset so the copy sits exactly on its parent.
        var copy = UnityEngine.Object.Instantiate(template.Template, parent, false);
        copy.name = "ImmersiveTrader_Blueprint_" + name;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        // Total counts every piece in the blueprint, skipped ones included, so Built can be lower
        // even when nothing is missing.
        report = $"{template.Built}/{template.Total} pieces" + (template.Missing.Count > 0 ? $"; missing: {string.Join(", ", template.Missing)}" : string.Empty);
        return copy;
    }

    /// <summary>
    /// Returns the number of pieces spawned. Prefabs that could not be spawned are collected once
    /// each in missing, and skip is tested against the blueprint's own prefab name.
    /// </summary>
    internal static int Build(Blueprint blueprint, Transform parent, Func<string, bool> skip, out List<string> missing)
    {
        skip ??= SkippedByDefault;
        missing = new List<string>();
        var holder = new GameObject("ImmersiveTrader_Blueprint_" + blueprint.Name);
        holder.transform.SetParent(parent, false);
        int count = 0;
        int built = 0;
        foreach (Piece piece in blueprint.Pieces)
        {
            if (skip(piece.Prefab))
            {
                continue;
            }

            // The dock variants leave the rugs out.
            bool dock = blueprint.Name.StartsWith("home-on-stilts-dock", StringComparison.OrdinalIgnoreCase);
            // Dock variants are recognised by the name prefix, so derived names such as "-raft"
            // count too.
            if (dock && piece.Prefab.StartsWith("rug_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Dock pieces other than log poles alternate between two visual variants.
            int frame = 0;
            if (dock && !piece.Prefab.StartsWith("wood_pole_log", StringComparison.OrdinalIgnoreCase))
            {
                // The counter only advances for these pieces, so frames run 1, 2, 1, 2 in piece
                // order; other pieces get frame 0.
                frame = (built++ & 1) + 1;
            }

            // The dock variants use their own torch and throne.
            string asset = dock ? piece.Prefab switch
            {
                "piece_groundtorch" => "piece_groundtorch_green",
                "piece_throne01" => "piece_moose_throne",
                _ => piece.Prefab,
            } : piece.Prefab;
            // The mapped asset is spawned, but skip, StandIns and the seat override below look at
            // the blueprint's own prefab name.
            GameObject instance = TraderNoticeBoard.SpawnVisual(asset, holder.transform, frame);
            // A StandIns entry is only tried when the named prefab could not be spawned, and it
            // always uses frame 0.
            if (instance == null && StandIns.TryGetValue(piece.Prefab, out string standIn))
            {
                instance = TraderNoticeBoard.SpawnVisual(standIn, holder.transform, 0);
            }

            // Each missing prefab name is reported once however often it appears.
            if (instance == null)
            {
                if (!missing.Contains(piece.Prefab))
                {
                    missing.Add(piece.Prefab);
                }

                continue;
            }

            // Its seats are marked, so a trader can be seated on them.
            TraderSeatMarker.Attach(asset, TraderSeatMarker.Capture(instance));
            // Positions are made relative to Origin, so the holder's origin is the blueprint's
            // ground centre.
            instance.transform.localPosition = piece.Position - blueprint.Origin;
            instance.transform.localRotation = piece.Rotation;
            if (dock && piece.Prefab == "piece_throne01")
            {
                // The replaced throne's seats still report the blueprint's prefab.
                foreach (var marker in instance.GetComponentsInChildren<TraderSeatMarker>(true))
                {
                    marker.Prefab = piece.Prefab;
                }
            }

            // A piece may name the prefab its seats report.
            if (piece.SeatPrefab.Length > 0)
            {
                foreach (var marker in instance.GetComponentsInChildren<TraderSeatMarker>(true))
                {
                    // This runs after the throne override, so a SeatPrefab on the piece wins.
                    marker.Prefab = piece.SeatPrefab;
                }
            }

            // The camp editor works on these pieces: the prefab and its own scale.
            var editable = instance.AddComponent<CampEditablePiece>();
            editable.Prefab = piece.Prefab;
            // The editor's base scale is captured before the blueprint scale is applied, so it
            // holds the prefab's own scale.
            editable.BaseScale = instance.transform.localScale;
            // The blueprint's scale multiplies the prefab's own.
            if (piece.Scale != Vector3.one)
            {
                instance.transform.localScale = Vector3.Scale(instance.transform.localScale, piece.Scale);
            }

            count++;
        }

        return count;
    }

    /// <summary>
    /// Places a blueprint on the ground in front of the player and reports its size.
    /// </summary>
    internal static string Preview(string name, Player player, float distance)
    {
        // The blueprint loads with default Options, the same as Instantiate by name uses.
        Blueprint blueprint = Load(name, out string error);
        if (blueprint == null)
        {
            return error;
        }

        float yaw = player.transform.eulerAngles.y;
        Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        // Pushing forward by half the blueprint's depth keeps its near edge about distance metres
        // from the player.
        Vector3 position = player.transform.position + forward * (distance + blueprint.Size.z * 0.5f);
        if (ZoneSystem.instance != null)
        {
            // Without a zone system the preview stays at the player's height.
            position.y = ZoneSystem.instance.GetGroundHeight(position);
        }

        var root = new GameObject("ImmersiveTrader_BlueprintPreview_" + blueprint.Name);
        // The root turns with the player's yaw, so the blueprint's +z axis points the way the
        // player faces.
        root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        Instantiate(name, root.transform, out string report);
        Previews.Add(root);
        string message = "Blueprint " + blueprint.Name + ": " + report + ", " + $"{blueprint.Size.x:0.#} x {blueprint.Size.z:0.#} m, {blueprint.Size.y:0.#} m high.";
        Plugin.Log.LogInfo(message);
        return message;
    }

    /// <summary>
    /// Returns how many previews were still alive and destroyed; the list is emptied either way.
    /// </summary>
    internal static int ClearPreviews()
    {
        int cleared = 0;
        foreach (GameObject preview in Previews)
        {
            if (preview != null)
            {
                UnityEngine.Object.Destroy(preview);
                cleared++;
            }
        }

        Previews.Clear();
        return cleared;
    }
}
