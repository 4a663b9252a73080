/*
 * Places the game's own prefabs and locations as island parts, marking each with a tag stored on
 * its network record so they can be found again, and clears them by gathering records within a
 * radius whether or not they are loaded. Saving writes three text files per island kind, in the
 * island's own rotated frame: building pieces with health and scale, vegetation with scale, and a
 * square lattice of ground heights. The loaders read those files back into StampPiece lists and a
 * TerrainGrid. Writers and readers share one semicolon format with invariant-culture numbers, so
 * the two sides must change together.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// Islands made of the game's own building pieces: spawning tagged pieces, gathering and clearing
    /// them, and saving an island's pieces, plants and ground to files so it can be made again.
    /// </summary>
    internal static class SeaPieces
    {
        /// <summary>
        /// The tag lives on the ZDO under this hashed key; a value of zero or no value means the
        /// object is not one of ours.
        /// </summary>
        private static readonly int TagKey = "itdung_sea_isl".GetStableHashCode();

        internal static bool IsTagged(ZNetView view)
        {
            // A view without a record, as on a client that has not received it yet, counts as
            // untagged.
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null && zdo.GetInt(TagKey, 0) != 0;
        }

        // ---- spawning, piece by piece ----

        /// <summary>
        /// Mark any instance as one of ours: the tag, creator 1 for pieces, preSnow for anything that wears.
        /// </summary>
        internal static void Tag(GameObject go, int site)
        {
            ZNetView view = go.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Without a record nothing can be stored, so the object is left unmarked.
            if (zdo == null) return;
            // Stored as site + 1 so that site 0 still gives a nonzero tag, which IsTagged and
            // IsOurs require.
            zdo.Set(TagKey, site + 1);
            // A piece with no creator gets creator 1, which makes IsPiece true for it, so saving
            // and clearing treat it as a building piece; an existing creator is kept.
            if (go.GetComponent<Piece>() != null && zdo.GetLong(ZDOVars.s_creator, 0) == 0) zdo.Set(ZDOVars.s_creator, 1L);
            if (go.GetComponent<WearNTear>() != null) zdo.Set(ZDOVars.s_preSnow, true);
        }

        /// <summary>
        /// One instance of a prefab somewhere: by name, with our own marks. The random initial damage
        /// is switched as asked for the duration of the instancing; a scale other than one is set on
        /// the instance.
        /// </summary>
        internal static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot, int site, bool damaged, Vector3 scale = default)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            // Only networked prefabs are spawned, since the marks need a ZDO.
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) return null;
            // The random initial damage switch is a static shared by every instancing, so the old
            // value is saved and restored in finally even when Instantiate throws.
            bool old = WearNTear.m_randomInitialDamage;
            WearNTear.m_randomInitialDamage = damaged;
            GameObject o;
            try { o = Object.Instantiate(prefab, pos, rot); }
            finally { WearNTear.m_randomInitialDamage = old; }
            // The default scale is Vector3.zero, and it is treated like one: nothing is set in
            // either case.
            if (scale != Vector3.zero && scale != Vector3.one)
            {
                ZNetView view = o.GetComponent<ZNetView>();
                if (view != null) view.SetLocalScale(scale);
            }
            Tag(o, site);
            return o;
        }

        /// <summary>
        /// One of the game's locations by name, made whole (or as ghosts) at a spot; every networked
        /// object of it is tagged. Gives how many were made: 0 when the game has no such location.
        /// </summary>
        internal static int SpawnLocation(string prefabName, Vector3 pos, Quaternion rot, int site, bool damaged, bool ghost)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZoneSystem.ZoneLocation location = zones != null ? zones.GetLocation(prefabName) : null;
            if (location == null) return 0;
            bool old = WearNTear.m_randomInitialDamage;
            WearNTear.m_randomInitialDamage = damaged;
            GameObject root;
            // A random seed is drawn for each call, and the object list passed in is a fresh one
            // that is not read afterwards.
            try { root = zones.SpawnLocation(location, UnityEngine.Random.Range(0, int.MaxValue), pos, rot, ghost ? ZoneSystem.SpawnMode.Ghost : ZoneSystem.SpawnMode.Full, new List<GameObject>()); }
            finally { WearNTear.m_randomInitialDamage = old; }
            if (root == null) return 0;
            int made = 0;
            foreach (ZNetView view in root.GetComponentsInChildren<ZNetView>(true)) { Tag(view.gameObject, site); made++; }
            // Gives at least 1 once the location root exists, even when it held no ZNetView; 0
            // only when the location or the root is missing.
            return Mathf.Max(made, 1);
        }

        /// <summary>
        /// Sets a piece's health to a fraction of its maximum (at least 1) and tells everybody.
        /// </summary>
        internal static void SetHealth(GameObject go, float fraction)
        {
            WearNTear wear = go != null ? go.GetComponent<WearNTear>() : null;
            ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
            if (wear == null || view == null || view.GetZDO() == null) return;
            // The fraction is clamped to 0..1 and the result floored at 1; with m_health 500, 0.3
            // gives 150 and 0 gives 1, so the piece is never written as destroyed.
            float health = Mathf.Max(1f, wear.m_health * Mathf.Clamp01(fraction));
            view.GetZDO().Set(ZDOVars.s_health, health);
            // The value is stored on the ZDO and also sent as an RPC to every peer, so loaded
            // copies update now and later loads read the stored value.
            view.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
        }

        // ---- gathering a saved island's pieces ----

        private static bool Wanted(ZNetView view)
        {
            GameObject go = view.gameObject;
            string prefab = Utils.GetPrefabName(go);
            // Spawners, music, names with the DG_ prefix, beehives, treasure chests and greydwarf
            // objects are rejected by name before any component is checked.
            if (prefab.StartsWith("Spawner_", System.StringComparison.Ordinal)
                || prefab.StartsWith("Music", System.StringComparison.Ordinal)
                || prefab.StartsWith("DG_", System.StringComparison.Ordinal)) return false;
            if (prefab.IndexOf("Beehive", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (prefab.IndexOf("TreasureChest", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (prefab.IndexOf("Greydwarf", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Terrain modifiers, music locations and creature spawners are rejected even when they
            // also carry a Piece or WearNTear.
            if (go.GetComponent<TerrainModifier>() != null || go.GetComponent<MusicLocation>() != null
                || go.GetComponent<SpawnArea>() != null || go.GetComponent<CreatureSpawner>() != null) return false;
            // Anything left is kept if it is a building, pickable, destructible or door, or if its
            // prefab name starts with SwampTree.
            return go.GetComponent<Piece>() != null || go.GetComponent<WearNTear>() != null || go.GetComponent<Pickable>() != null
                || go.GetComponent<Destructible>() != null || go.GetComponent<Door>() != null || prefab.StartsWith("SwampTree", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Every instance that stands within the radius of the point, no matter whether it is loaded.
        /// </summary>
        internal static List<ZDO> Gather(Vector3 centre, float radius)
        {
            List<ZDO> found = new List<ZDO>();
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan == null) return found;
            // Neighbouring sector searches can give the same record twice; the set keeps each ZDO
            // once.
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            Vector2s z = ZoneSystem.GetZone(centre);
            // Example: radius 100 gives span ceil(100 / 64) + 1 = 3, so x and y each run z - 3, z
            // - 1, z + 1, z + 3, four by four searches.
            int span = Mathf.CeilToInt(radius / 64f) + 1;
            for (int x = z.x - span; x <= z.x + span; x += 2)
            for (int y = z.y - span; y <= z.y + span; y += 2)
            {
                List<ZDO> list = new List<ZDO>();
                zdoMan.FindSectorObjects(new Vector2s(x, y), SimulationDistance.OriginalDistance, list, null);
                foreach (ZDO zdo in list)
                {
                    if (!seen.Add(zdo.m_uid)) continue;
                    Vector3 p = zdo.GetPosition();
                    float dx = p.x - centre.x, dz = p.z - centre.z;
                    // The distance is horizontal only, so height plays no part in whether a record
                    // is within the radius.
                    if (dx * dx + dz * dz <= radius * radius) found.Add(zdo);
                }
            }
            return found;
        }

        /// <summary>
        /// True for pieces built by a player and for pieces Tag gave creator 1.
        /// </summary>
        internal static bool IsPiece(ZDO z) { return z.GetLong(ZDOVars.s_creator, 0) != 0; }
        internal static bool IsOurs(ZDO z) { return z.GetInt(TagKey, 0) != 0; }

        /// <summary>
        /// Removes the island's pieces: those tagged as ours and any other building piece in the radius.
        /// When other building pieces are among them, a backup file of the pieces is written first.
        /// </summary>
        internal static int Clear(ZDO island, string kind, float radius)
        {
            // Both our tagged records and untagged building pieces are collected into the same
            // removal list.
            List<ZDO> zdos = Gather(island.GetPosition(), radius);
            List<ZDO> ours = new List<ZDO>();
            bool foreign = false;
            foreach (ZDO z in zdos)
            {
                // A tagged record is taken whatever it is; an untagged one only if it has a
                // creator, and that marks the set as foreign.
                if (IsOurs(z)) ours.Add(z);
                else if (IsPiece(z)) { ours.Add(z); foreign = true; }
            }
            if (foreign)
            {
                // The backup holds the full removal list, but WriteFile keeps only the records
                // with a creator; a failed backup is logged and the removal still goes ahead.
                try { WriteFile(island, kind, ours, FileFor(kind) + ".backup-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                catch (System.Exception e) { SeaLog.Warn("the backup of the island's pieces failed: " + e.Message); }
            }
            foreach (ZDO z in ours) SeaIslandDirector.Remove(z);
            // The count is of records handed to removal, tagged and foreign together.
            return ours.Count;
        }

        // ---- the file ----

        internal static string FileFor(string kind) { return Path.Combine(Paths.ConfigPath, "TestDung-island-" + kind + ".sea"); }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot, so values never clash with the ';'
        /// separator; 1.23456 is written 1.235 and 2.0 as 2.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private static int WriteFile(ZDO island, string kind, List<ZDO> zdos, string path)
        {
            ZNetScene scene = ZNetScene.instance;
            // Positions and rotations are turned back by the island's rotation after the centre is
            // taken away, so a file can be placed again around an island facing any direction.
            Quaternion inv = Quaternion.Inverse(island.GetRotation());
            Vector3 centre = island.GetPosition();
            StringBuilder sb = new StringBuilder();
            sb.Append("# TestDung island ").Append(kind).Append(": prefab;x;y;z;qx;qy;qz;qw;health;sx;sy;sz  (island's own space, y over the water)\n");
            int n = 0;
            foreach (ZDO z in zdos)
            {
                // Records without a creator are skipped even when the caller passed them in.
                if (!IsPiece(z)) continue;
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                // A record whose prefab this scene does not know is left out of the file.
                if (prefab == null) continue;
                Vector3 p = inv * (z.GetPosition() - centre);
                Quaternion q = inv * z.GetRotation();
                float health = 1f;
                WearNTear wear = prefab.GetComponent<WearNTear>();
                // Health is stored as a fraction of the prefab's m_health: 250 of 500 gives 0.5; a
                // missing stored value reads as full, 1; prefabs without WearNTear are always 1.
                if (wear != null) health = Mathf.Clamp01(z.GetFloat(ZDOVars.s_health, wear.m_health) / wear.m_health);
                // A record with no stored scale is written as 1;1;1, so every line has all twelve
                // fields.
                Vector3 s = z.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
                sb.Append(prefab.name).Append(';').Append(F(p.x)).Append(';').Append(F(p.y)).Append(';').Append(F(p.z)).Append(';')
                    .Append(F(q.x)).Append(';').Append(F(q.y)).Append(';').Append(F(q.z)).Append(';').Append(F(q.w)).Append(';').Append(F(health))
                    .Append(';').Append(F(s.x)).Append(';').Append(F(s.y)).Append(';').Append(F(s.z)).Append('\n');
                n++;
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            // Gives the number of lines written, which can be fewer than the records given.
            return n;
        }

        // ---- the island's own plants, stones and ground ----

        internal static string ThingsFile(string kind) { return FileFor(kind) + ".things"; }

        /// <summary>
        /// Both side files sit next to the kind's main file, with .things and .terrain added to its
        /// name.
        /// </summary>
        internal static string TerrainFile(string kind) { return FileFor(kind) + ".terrain"; }

        /// <summary>The plants the zones of this world grow, by prefab name (ZoneVegetation.m_prefab).</summary>
        internal static HashSet<string> PlantNames()
        {
            // Empty when no zone system exists, in which case the callers find no plants.
            HashSet<string> names = new HashSet<string>();
            if (ZoneSystem.instance != null)
                foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
                    if (v.m_prefab != null) names.Add(v.m_prefab.name);
            return names;
        }

        /// <summary>
        /// Removes the world's own vegetation within the radius, leaving our tagged objects and
        /// anything that is not a vegetation prefab; gives how many were removed.
        /// </summary>
        internal static int RemovePlants(Vector3 centre, float radius)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return 0;
            HashSet<string> plants = PlantNames();
            int n = 0;
            foreach (ZDO z in Gather(centre, radius))
            {
                if (IsOurs(z)) continue;
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null || !plants.Contains(prefab.name)) continue;
                SeaIslandDirector.Remove(z);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Writes the vegetation around the island in the same island frame as the pieces, but with
        /// eleven fields: no health column.
        /// </summary>
        private static int WriteThings(SeaIsland island, float radius)
        {
            ZDO z0 = island.Record;
            ZNetScene scene = ZNetScene.instance;
            HashSet<string> plants = PlantNames();
            Quaternion inv = Quaternion.Inverse(z0.GetRotation());
            Vector3 centre = z0.GetPosition();
            StringBuilder sb = new StringBuilder();
            sb.Append("# TestDung island ").Append(island.Kind).Append(" plants and stones: prefab;x;y;z;qx;qy;qz;qw;sx;sy;sz\n");
            int n = 0;
            foreach (ZDO z in Gather(centre, radius))
            {
                // Building pieces are skipped here, as they go to the main file.
                if (IsPiece(z)) continue;
                GameObject prefab = scene.GetPrefab(z.GetPrefab());
                if (prefab == null || !plants.Contains(prefab.name)) continue;
                Vector3 p = inv * (z.GetPosition() - centre);
                Quaternion q = inv * z.GetRotation();
                Vector3 s = z.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
                sb.Append(prefab.name).Append(';').Append(F(p.x)).Append(';').Append(F(p.y)).Append(';').Append(F(p.z)).Append(';')
                    .Append(F(q.x)).Append(';').Append(F(q.y)).Append(';').Append(F(q.z)).Append(';').Append(F(q.w)).Append(';').Append(F(s.x)).Append(';').Append(F(s.y)).Append(';').Append(F(s.z)).Append('\n');
                n++;
            }
            // The file is overwritten every time, even when no plant was found.
            File.WriteAllText(ThingsFile(island.Kind), sb.ToString(), new UTF8Encoding(false));
            return n;
        }

        /// <summary>The island's own plants as pieces in island space; rocks are left out.</summary>
        internal static List<StampPiece> LoadThings(string kind)
        {
            List<StampPiece> pieces = new List<StampPiece>();
            int rocks = 0;
            string path = ThingsFile(kind);
            if (!File.Exists(path)) return pieces;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Blank lines and lines starting with '#', such as the header, are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split(';');
                    // Fewer than eleven fields means a broken or foreign line, which is skipped
                    // without a note.
                    if (f.Length < 11) continue;
                    // Any prefab whose name holds "rock", in any case, is counted and left out
                    // instead of being returned.
                    if (f[0].IndexOf("rock", System.StringComparison.OrdinalIgnoreCase) >= 0) { rocks++; continue; }
                    pieces.Add(new StampPiece
                    {
                        Prefab = f[0],
                        Position = new Vector3(Num(f[1]), Num(f[2]), Num(f[3])),
                        Rotation = new Quaternion(Num(f[4]), Num(f[5]), Num(f[6]), Num(f[7])),
                        Scale = new Vector3(Num(f[8]), Num(f[9]), Num(f[10]))
                    });
                }
                SeaLog.Info("island " + kind + ": " + pieces.Count + " plant(s) read from " + path + (rocks > 0 ? " (" + rocks + " boulder(s) left out)" : ""));
            }
            catch (System.Exception e) { SeaLog.Warn("the plants of island " + kind + " could not be read: " + e.Message); }
            // If reading fails partway, the pieces read before the failure are still returned
            // after the warning.
            return pieces;
        }

        /// <summary>
        /// The island's saved ground: a uniform lattice over the island's footprint with the heights
        /// the ground had there at save time, relative to the island.
        /// </summary>
        internal sealed class TerrainGrid
        {
            /// <summary>
            /// Half is half the side of the square, Step the spacing between samples, N the samples
            /// per side.
            /// </summary>
            internal float Half, Step;
            internal int N;
            /// <summary>
            /// Heights are stored row by row: H[j * N + i] is the sample at x = -Half + i * Step, z
            /// = -Half + j * Step.
            /// </summary>
            internal float[] H;

            /// <summary>Bilinear in island space; false outside the lattice.</summary>
            internal bool TryGet(float x, float z, out float value)
            {
                value = 0f;
                // Points on the edge still count as inside; only points beyond Half on either axis
                // fail.
                if (x < -Half || x > Half || z < -Half || z > Half) return false;
                float fx = (x + Half) / Step, fz = (z + Half) / Step;
                // The cell index is capped at N - 2 so the far edge uses the last cell with u or v
                // equal to 1 instead of reading past the array; with Half 62, Step 2, N 63, x = 62
                // gives fx 62, i 61, u 1.
                int i = Mathf.Min((int)fx, N - 2), j = Mathf.Min((int)fz, N - 2);
                // Example: Half 62, Step 2, x = -61 gives fx 0.5, i 0, u 0.5, halfway between the
                // first two samples of the row.
                float u = fx - i, v = fz - j;
                float a = H[j * N + i], b = H[j * N + i + 1], c = H[(j + 1) * N + i], d = H[(j + 1) * N + i + 1];
                // Interpolates along x in both rows, then between the rows along z.
                value = Mathf.Lerp(Mathf.Lerp(a, b, u), Mathf.Lerp(c, d, u), v);
                return true;
            }
        }

        // the lattice's step is 2 m
        private static int WriteTerrain(SeaIsland island, float half)
        {
            // With the step fixed at 2 this is ceil(half) + 1 samples per side: half 62 gives 63,
            // and half 75 gives 76, 5776 points.
            int n = Mathf.CeilToInt(half * 2f / 2f) + 1;
            Land land = island.Ground;
            StringBuilder sb = new StringBuilder();
            // The header line is half;step;n, the layout LoadTerrain reads back.
            sb.Append(F(half)).Append(';').Append(F(2f)).Append(';').Append(n).Append('\n');
            int lacking = 0;
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    float x = -half + i * 2f;
                    float z = -half + j * 2f;
                    float value;
                    // the measured ground where its zone is loaded, the island's formula elsewhere
                    if (Heightmap.GetHeight(island.transform.TransformPoint(new Vector3(x, 0f, z)), out float wy))
                    {
                        // The height is stored relative to the island's own height, so the grid
                        // moves with the island.
                        value = wy - island.transform.position.y;
                    }
                    else
                    {
                        lacking++;
                        // Where no height can be measured, the island's Land formula is used, or 0
                        // when it has none; these points are counted for the warning below.
                        value = land != null ? land.Height(x, z) : 0f;
                    }
                    if (i > 0) sb.Append(';');
                    sb.Append(value.ToString("0.##", CultureInfo.InvariantCulture));
                }
                sb.Append('\n');
            }
            File.WriteAllText(TerrainFile(island.Kind), sb.ToString(), new UTF8Encoding(false));
            if (lacking > 0)
                SeaLog.Warn("terrain save: " + lacking + " point(s) were in zones that are not loaded; the island's formula was used there. Stand on the island so that all its zones are loaded.");
            // Gives the number of samples written, whether measured or taken from the formula.
            return n * n;
        }

        /// <summary>The island's own ground: null where the island has none on file (the formula is used).</summary>
        internal static TerrainGrid LoadTerrain(string kind)
        {
            string path = TerrainFile(kind);
            // No file means null, and callers then use the island's formula for its ground.
            if (!File.Exists(path)) return null;
            try
            {
                string[] lines = File.ReadAllLines(path);
                string[] head = lines[0].Split(';');
                // The header gives Half, Step and N; the next N lines each hold N heights.
                TerrainGrid g = new TerrainGrid { Half = Num(head[0]), Step = Num(head[1]), N = int.Parse(head[2], CultureInfo.InvariantCulture) };
                g.H = new float[g.N * g.N];
                for (int j = 0; j < g.N; j++)
                {
                    string[] row = lines[1 + j].Split(';');
                    for (int i = 0; i < g.N; i++) g.H[j * g.N + i] = Num(row[i]);
                }
                // Extra lines or fields are ignored; missing ones throw and end up in the warning
                // below.
                return g;
            }
            catch (System.Exception e)
            {
                SeaLog.Warn("the ground of island " + kind + " could not be read: " + e.Message);
                // Any failure, such as missing rows or bad numbers, gives null instead of a partly
                // filled grid.
                return null;
            }
        }

        // half the width of the square of ground a kind's snapshot covers
        internal static float SnapshotHalf(string kind) { return kind == "fort_torment" ? 140f : kind == "belmont" ? 75f : 62f; }

        // ---- save ----

        internal static string Save(SeaIsland island, float radius)
        {
            // The island's record gives the centre and the rotation that all three files are made
            // relative to.
            ZDO z0 = island.Record;
            if (z0 == null) return "The island has no record.";
            List<ZDO> zdos = new List<ZDO>();
            // Only records with a creator go into the main file; plants and ground are collected
            // by their own writers.
            foreach (ZDO z in Gather(z0.GetPosition(), radius)) if (IsPiece(z)) zdos.Add(z);
            // The pieces file, the vegetation file and the ground file are written in that order;
            // an exception in one stops the later ones and is not caught here.
            int n = WriteFile(z0, island.Kind, zdos, FileFor(island.Kind));
            int things = WriteThings(island, radius);
            int grid = WriteTerrain(island, SnapshotHalf(island.Kind));
            return island.Kind + ": " + n + " piece(s), " + things + " plant(s) and stone(s) and " + grid + " ground point(s) written to " + FileFor(island.Kind) + " (+ .things, .terrain). The island is made from these files when it is next made afresh (plan version change); the game's own plants are then not planted again.";
        }

        // ---- reading one back ----

        /// <summary>Every piece of a kind's file, in the file's space.</summary>
        internal static List<StampPiece> LoadFile(string kind)
        {
            List<StampPiece> pieces = new List<StampPiece>();
            string path = FileFor(kind);
            // A missing file gives an empty list, not an error.
            if (!File.Exists(path)) return pieces;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Blank lines and '#' lines, such as the header, are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] f = line.Split(';');
                    // Eight fields, prefab with position and rotation, is the least accepted; such
                    // lines get scale one and health -1.
                    if (f.Length < 8) continue;
                    StampPiece piece = new StampPiece
                    {
                        Prefab = f[0],
                        Position = new Vector3(Num(f[1]), Num(f[2]), Num(f[3])),
                        Rotation = new Quaternion(Num(f[4]), Num(f[5]), Num(f[6]), Num(f[7])),
                        Scale = f.Length > 11 ? new Vector3(Num(f[9]), Num(f[10]), Num(f[11])) : Vector3.one,
                        Health = f.Length > 8 ? Num(f[8]) : -1f
                    };
                    pieces.Add(piece);
                }
                SeaLog.Info("island " + kind + ": " + pieces.Count + " piece(s) read from " + path);
            }
            catch (System.Exception e) { SeaLog.Warn("the file of island " + kind + " could not be read: " + e.Message); }
            // On a read error the pieces gathered up to that line are still returned.
            return pieces;
        }

        /// <summary>
        /// Surrounding blanks are trimmed, and the invariant culture matches the dot written by F;
        /// a bad number throws, which the callers catch.
        /// </summary>
        private static float Num(string s) { return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture); }
    }
}
