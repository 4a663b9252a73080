/*
 * Each Dungeon polls its network object's ZDO every frame and reacts to a single layout string
 * stored there. When no layout is stored, the owning client generates one, along with the starting
 * flood state. Every client rebuilds the local scene when the string changes: the entrance, the
 * doors, and an interior of floors, walls, pillars, lights, flood rooms, a lever and a
 * forced-environment trigger, all lifted high above the entrance. The owner then spawns chests and
 * spawners once and records their ids in the ZDO, so DestroyContent and Regenerate can remove them
 * later. DungeonDoor teleports the local player between the arrival markers inside and outside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // One dungeon entrance. The owner generates the layout into the ZDO,
    // and every client builds the entrance and the interior from it.
    public sealed class Dungeon : MonoBehaviour
    {
        /// <summary>
        /// Width of one grid cell in metres: cell (x, z) is centred at (x*9, 0, z*9) in interior
        /// space, and pillar corners sit on half-pitch steps of 4.5 m.
        /// </summary>
        private const float Pitch = 9f;
        /// <summary>
        /// Height of the interior above the entrance. Rebuild uses it for the interior root,
        /// SpawnContent uses it to place chests and spawners in world space, and Nearest uses it to
        /// measure distance to the interior.
        /// </summary>
        internal const float Lift = 5000f;
        /// <summary>
        /// When a ZDO records a lower tdg_v than this, the owner destroys the spawned content once
        /// and stamps this value, and the content is then spawned again.
        /// </summary>
        private const int LayoutVersion = 2;
        /// <summary>
        /// Reflection handle on EnvZone's static s_triggered field, the zone whose environment is
        /// currently forced; ReleaseEnvironment checks it for null before use.
        /// </summary>
        private static readonly FieldInfo triggeredZone = AccessTools.Field(typeof(EnvZone), "s_triggered");
        /// <summary>
        /// Local centre and half-extents of the entrance hollow. Rebuild passes them to
        /// DungeonDoor.MakeZone, and that door tests the player's position against the same box.
        /// </summary>
        internal static readonly Vector3 HollowCentre = new Vector3(-0.47f, 1.3f, -3.1f);
        internal static readonly Vector3 HollowHalf = new Vector3(0.85f, 1.4f, 0.9f);

        private ZNetView view;
        private GameObject generated;
        private EnvZone envZone;
        /// <summary>
        /// The layout string last built on this client. A different string in the ZDO triggers a
        /// rebuild, and an empty one means nothing is built.
        /// </summary>
        private string built = "";
        /// <summary>
        /// Time of Awake; the owner waits 0.5 s after it before generating a layout.
        /// </summary>
        private float born;

        private void Awake()
        {
            view = GetComponentInParent<ZNetView>();
            born = Time.time;
        }

        private void Update()
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // An empty layout means none has been generated yet, or Regenerate has just cleared
            // it.
            string layout = zdo.GetString("tdg_layout", "");
            if (layout.Length == 0)
            {
                if (built.Length > 0)
                {
                    Clear();
                    built = "";
                }
                // Only the owner generates, and only once 0.5 s have passed since Awake; other
                // clients wait until the layout string reaches their ZDO copy.
                if (view.IsOwner() && Time.time - born > 0.5f)
                {
                    Generate(zdo);
                }
                return;
            }
            // Comparing against built means an unchanged layout is not rebuilt every frame.
            if (layout != built)
            {
                try
                {
                    Rebuild(layout);
                    built = layout;
                }
                catch (Exception e)
                {
                    // Recording the layout even when the build throws stops the same failing
                    // string from being retried every frame; a new string still triggers a fresh
                    // attempt.
                    built = layout;
                    Host.Log.LogError("IT dung dungeon build: " + e);
                }
            }
            if (view.IsOwner() && zdo.GetInt("tdg_v", 0) < LayoutVersion)
            {
                // DestroyContent resets tdg_content to 0, so the content step below respawns
                // chests and spawners in this same frame when the interior exists.
                DestroyContent();
                zdo.Set("tdg_v", LayoutVersion);
            }
            // Content is spawned only after the interior exists on the owner. The flag is set
            // before SpawnContent runs, so an exception inside it does not lead to another spawn
            // attempt every frame.
            if (view.IsOwner() && zdo.GetInt("tdg_content", 0) == 0 && generated != null)
            {
                zdo.Set("tdg_content", 1);
                try
                {
                    SpawnContent(zdo);
                }
                catch (Exception e)
                {
                    Host.Log.LogError("IT dung dungeon content: " + e);
                }
            }
        }

        private void Generate(ZDO zdo)
        {
            // A positive tdg_rooms already on the ZDO fixes the room count. Otherwise the count is
            // drawn from MinRooms up to max(MinRooms, MaxRooms) inclusive; for example, MinRooms 5
            // and MaxRooms 3 always give 5.
            int rooms = zdo.GetInt("tdg_rooms", 0);
            if (rooms <= 0)
            {
                rooms = new System.Random().Next(Host.MinRooms.Value, Math.Max(Host.MinRooms.Value, Host.MaxRooms.Value) + 1);
            }
            // Layouts.Generate is deterministic for a given seed, and the seed ends up in the
            // serialized layout.
            int seed = new System.Random().Next(1, int.MaxValue);
            List<Cell> cells = Layouts.Generate(seed, rooms);
            // Flood state keys follow the pattern tdf_<id>_from / _to / _t0, using the same ids
            // Rebuild gives the flood volumes: "treasure" and "f<x>_<z>". The treasure keys start
            // with both ends at 1, and each flood room's keys start at 0.
            zdo.Set("tdf_treasure_from", 1f);
            zdo.Set("tdf_treasure_to", 1f);
            zdo.Set("tdf_treasure_t0", 0L);
            foreach (Cell cell in cells)
            {
                if (cell.Kind != "flood")
                {
                    continue;
                }
                string prefix = "tdf_f" + cell.X.ToString(CultureInfo.InvariantCulture) + "_" + cell.Z + "_";
                zdo.Set(prefix + "from", 0f);
                zdo.Set(prefix + "to", 0f);
                zdo.Set(prefix + "t0", 0L);
            }
            // The content flag and id list are reset and the version stamped before the layout
            // string is written. Once the string is set, every client's Update sees a new layout
            // and rebuilds, and the owner then spawns content.
            zdo.Set("tdg_content", 0);
            zdo.Set("tdg_ids", "");
            zdo.Set("tdg_v", LayoutVersion);
            zdo.Set("tdg_layout", Layouts.Serialize(seed, cells));
            Host.Log.LogInfo("IT dung dungeon: seed " + seed + ", " + cells.Count + " rooms.");
        }

        // Takes ownership, removes the spawned content and clears the
        // layout, so the owner generates a new one on the next update.
        internal void Regenerate()
        {
            if (view == null || !view.IsValid())
            {
                return;
            }
            if (!view.IsOwner())
            {
                // Claiming ownership makes this client the one whose Update generates the next
                // layout once the string is cleared.
                view.ClaimOwnership();
            }
            DestroyContent();
            view.GetZDO().Set("tdg_layout", "");
        }

        internal void DestroyContent()
        {
            if (view == null || !view.IsValid() || ZDOMan.instance == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // Entries look like "userId:id" separated by commas, as written by SpawnContent
            // through Add. An empty string splits into one empty entry, which fails the parts
            // check and is skipped.
            string ids = zdo.GetString("tdg_ids", "");
            int freed = 0;
            foreach (string entry in ids.Split(','))
            {
                string[] parts = entry.Split(':');
                long userId;
                uint id;
                if (parts.Length != 2 || !long.TryParse(parts[0], out userId) || !uint.TryParse(parts[1], out id))
                {
                    continue;
                }
                // An id whose ZDO is no longer known returns null and is skipped.
                ZDO made = ZDOMan.instance.GetZDO(new ZDOID(userId, id));
                if (made == null)
                {
                    continue;
                }
                // A ZDO linked to a made object through its Target connection is destroyed as
                // well, and counts toward freed. Each ZDO is claimed for this session before
                // DestroyZDO is called.
                ZDOID attached = made.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
                ZDO linked = attached.IsNone() ? null : ZDOMan.instance.GetZDO(attached);
                if (linked != null)
                {
                    linked.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(linked);
                    freed++;
                }
                made.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(made);
                freed++;
            }
            // The ids and content flag are cleared even when nothing was found, so Update's
            // content step spawns again on the owner whenever the interior exists.
            zdo.Set("tdg_ids", "");
            zdo.Set("tdg_content", 0);
            if (freed > 0)
            {
                Host.Log.LogInfo("IT dung dungeon: removed " + freed + " chest/spawner/creature object(s).");
            }
        }

        private void Clear()
        {
            // ReleaseEnvironment before Destroy: a player standing in the
            // zone would otherwise keep its forced environment.
            ReleaseEnvironment();
            if (generated != null)
            {
                Destroy(generated);
            }
            generated = null;
        }

        private void OnDestroy()
        {
            ReleaseEnvironment();
        }

        private void ReleaseEnvironment()
        {
            if (envZone == null)
            {
                return;
            }
            try
            {
                // The static zone and the forced environment are cleared only when the active zone
                // is this dungeon's own; another active zone is left alone.
                if (triggeredZone != null && ReferenceEquals(triggeredZone.GetValue(null), envZone))
                {
                    triggeredZone.SetValue(null, null);
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.SetForceEnvironment("");
                    }
                    Host.Log.LogInfo("IT dung dungeon: lifted its environment (removed with the player inside).");
                }
            }
            catch (Exception e)
            {
                Host.Log.LogWarning("IT dung dungeon environment: " + e.Message);
            }
            // The reference is dropped in every case, including after a reflection failure.
            envZone = null;
        }

        private void Rebuild(string layout)
        {
            // Clear runs first, so each rebuild starts from an empty Generated root with the
            // previous environment released.
            Clear();
            List<Cell> cells = Layouts.Parse(layout);
            // Parse returns an empty list for a malformed string. Nothing is built then, and
            // because Rebuild returns normally, Update still records the string as built.
            if (cells.Count == 0)
            {
                Host.Log.LogError("IT dung dungeon: the layout could not be read.");
                return;
            }
            generated = new GameObject("Generated");
            generated.transform.SetParent(transform, false);
            GameObject interior = new GameObject("Interior");
            interior.transform.SetParent(generated.transform, false);
            // The interior root sits Lift metres above the Dungeon transform, while the entrance
            // stays at local origin under Generated.
            interior.transform.localPosition = Vector3.up * Lift;
            Transform root = interior.transform;
            Dictionary<int, Cell> grid = new Dictionary<int, Cell>();
            foreach (Cell cell in cells)
            {
                grid[Layouts.Key(cell.X, cell.Z)] = cell;
            }
            HashSet<long> pillars = new HashSet<long>();
            FloodVolume treasureFlood = null;
            Cell leverCell = null;
            // The bounds start at 0, so the point (0, 0) always lies inside the environment box.
            int minX = 0;
            int maxX = 0;
            int minZ = 0;
            int maxZ = 0;
            foreach (Cell cell in cells)
            {
                Vector3 centre = new Vector3(cell.X * Pitch, 0f, cell.Z * Pitch);
                minX = Math.Min(minX, cell.X);
                maxX = Math.Max(maxX, cell.X);
                minZ = Math.Min(minZ, cell.Z);
                maxZ = Math.Max(maxZ, cell.Z);
                // Sixteen floor pieces are placed at offsets -3, -1, 1 and 3 on each axis, 2 m
                // apart and half a metre below the room origin.
                for (int fx = -3; fx <= 3; fx += 2)
                {
                    for (int fz = -3; fz <= 3; fz += 2)
                    {
                        Scenery.Piece("stone_floor_2x2", root, centre + new Vector3(fx, -0.5f, fz), Quaternion.identity);
                    }
                }
                // The optional ceiling uses two rows at x = ±2 of four pieces each, turned 90°
                // about X to lie flat at a height of 4.5 m.
                if (Host.Ceiling.Value)
                {
                    float[] xs = { -2f, 2f };
                    foreach (float cx in xs)
                    {
                        for (int cz = -3; cz <= 3; cz += 2)
                        {
                            Scenery.Piece("stone_wall_4x2", root, centre + new Vector3(cx, 4.5f, cz), Quaternion.Euler(90f, 0f, 0f));
                        }
                    }
                }
                // The cell's four corners in half-pitch units are (2x±1, 2z±1). X goes in the high
                // 32 bits, and z+1000 in the low bits so negative values pack as positive. Shared
                // corners collapse in the HashSet: cell (0,0) corner (+1,-1) and cell (1,0) corner
                // (-1,-1) both give (1, 999).
                for (int px = -1; px <= 1; px += 2)
                {
                    for (int pz = -1; pz <= 1; pz += 2)
                    {
                        pillars.Add(((long)(2 * cell.X + px) << 32) | (uint)(2 * cell.Z + pz + 1000));
                    }
                }
                // Each cell draws its own +Z and +X walls, leaving a door gap when bit 1 or 2 is
                // set. Its -Z and -X walls are drawn only where no neighbour exists, so a shared
                // wall is drawn once, by the cell on its lower side, which carries the matching
                // door bit.
                Edge(root, centre + new Vector3(0f, 0f, 4.5f), true, (cell.Doors & 1) != 0);
                Edge(root, centre + new Vector3(4.5f, 0f, 0f), false, (cell.Doors & 2) != 0);
                Cell neighbour;
                if (!grid.TryGetValue(Layouts.Key(cell.X, cell.Z - 1), out neighbour))
                {
                    Edge(root, centre + new Vector3(0f, 0f, -4.5f), true, false);
                }
                if (!grid.TryGetValue(Layouts.Key(cell.X - 1, cell.Z), out neighbour))
                {
                    Edge(root, centre + new Vector3(-4.5f, 0f, 0f), false, false);
                }
                GameObject room = new GameObject("Room_" + cell.X + "_" + cell.Z + "_" + cell.Kind);
                room.transform.SetParent(root, false);
                room.transform.localPosition = centre;
                GameObject lamp = new GameObject("Light");
                lamp.transform.SetParent(room.transform, false);
                lamp.transform.localPosition = new Vector3(0f, 3.2f, 0f);
                // Every room gets one warm point light 3.2 m above its floor, with shadows off.
                Light light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 13f;
                light.intensity = 1.1f;
                light.color = new Color(1f, 0.75f, 0.5f);
                light.shadows = LightShadows.None;
                // The treasure room's volume is kept so the lever can be tied to it. Each flood
                // room gets its own volume, named to match its tdf_f<x>_<z> keys from Generate,
                // and shares it with the WallFall and FloodPlate made here.
                if (cell.Kind == "treasure")
                {
                    treasureFlood = MakeFlood(room.transform, "treasure");
                }
                else if (cell.Kind == "flood")
                {
                    FloodVolume wide = MakeFlood(room.transform, "f" + cell.X.ToString(CultureInfo.InvariantCulture) + "_" + cell.Z);
                    WallFall.Make(room.transform, 3f, wide, true);
                    FloodPlate.Make(room.transform, new Vector3(-2.5f, 0f, -2.5f), wide, 0.85f, 0f, true, 0.3f);
                }
                else if (cell.Kind == "lever")
                {
                    leverCell = cell;
                }
            }
            // Unpacking reverses the packing: the high bits give px, and the low 32 bits minus
            // 1000 give pz, both in half-pitch units. The key (1, 999) becomes (4.5, 0, -4.5). Six
            // 1x1 pieces are stacked there from y -1.5 to 3.5.
            foreach (long key in pillars)
            {
                int px = (int)(key >> 32);
                int pz = (int)(key & 0xFFFFFFFFL) - 1000;
                Vector3 at = new Vector3(px * Pitch / 2f, 0f, pz * Pitch / 2f);
                for (int h = 0; h < 6; h++)
                {
                    Scenery.Piece("stone_wall_1x1", root, at + new Vector3(0f, -1.5f + h, 0f), Quaternion.identity);
                }
            }
            // The lever is made only when both a lever room and a treasure room exist. It goes on
            // the first wall without a door, checked in the order +Z, +X, -Z, -X, and is turned by
            // the matching yaw to face into the room. If all four walls have doors, it is placed 3
            // m along the +Z wall, where Edge keeps wall pieces beside the door gap.
            if (leverCell != null && treasureFlood != null)
            {
                // The lookup uses the name given to each room above, so the "_lever" suffix
                // matches the cell's Kind.
                Transform cell0 = root.Find("Room_" + leverCell.X + "_" + leverCell.Z + "_lever");
                Vector3[] walls = { new Vector3(0f, 1.3f, 3.85f), new Vector3(3.85f, 1.3f, 0f), new Vector3(0f, 1.3f, -3.85f), new Vector3(-3.85f, 1.3f, 0f) };
                float[] yaw = { 180f, -90f, 0f, 90f };
                int[] bits = { 1, 2, 4, 8 };
                bool placed = false;
                for (int dir = 0; dir < 4 && !placed; dir++)
                {
                    if ((leverCell.Doors & bits[dir]) != 0)
                    {
                        continue;
                    }
                    FloodLever.Make(cell0, walls[dir], Quaternion.Euler(0f, yaw[dir], 0f), treasureFlood, Host.N("the treasure room"));
                    placed = true;
                }
                if (!placed)
                {
                    FloodLever.Make(cell0, new Vector3(3f, 1.3f, 3.85f), Quaternion.Euler(0f, 180f, 0f), treasureFlood, Host.N("the treasure room"));
                }
            }
            GameObject env = new GameObject("Environment");
            env.transform.SetParent(root, false);
            BoxCollider box = env.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // The trigger covers the bounding rectangle of all cells. For x from -2 to 2 and z
            // from 0 to 4, the centre is (0, 1, 18) and the size is 45 by 8 by 45, since the span
            // times the pitch plus one pitch is 4*9+9.
            float cenX = (minX + maxX) * Pitch / 2f;
            float cenZ = (minZ + maxZ) * Pitch / 2f;
            env.transform.localPosition = new Vector3(cenX, 1f, cenZ);
            box.size = new Vector3((maxX - minX) * Pitch + Pitch, 8f, (maxZ - minZ) * Pitch + Pitch);
            EnvZone zone = env.AddComponent<EnvZone>();
            zone.m_environment = "SunkenCrypt";
            zone.m_force = true;
            // Keeping the zone lets ReleaseEnvironment lift the forced environment if the dungeon
            // is cleared or destroyed while the player is inside.
            envZone = zone;
            Transform arriveIn = new GameObject("ArriveInside").transform;
            arriveIn.SetParent(root, false);
            // The inside arrival point is 2.5 m toward -Z in the start room. The outside one is at
            // the entrance, turned 180° to face away from it.
            arriveIn.localPosition = new Vector3(0f, 0.1f, -2.5f);
            Transform arriveOut = new GameObject("ArriveOutside").transform;
            arriveOut.SetParent(generated.transform, false);
            arriveOut.localPosition = new Vector3(0f, 0.3f, -2.5f);
            arriveOut.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Entrance(generated.transform);
            DungeonDoor.MakeZone(generated.transform, HollowCentre, HollowHalf, Host.T("Enter the dungeon"), arriveIn);
            // The leave door is a board near the start cell's -Z wall, which Generate never opens
            // because no cell has z below 0; the enter door is the hollow zone at the entrance.
            DungeonDoor.Make(root, new Vector3(0f, 1f, -3.93f), Host.T("Leave the dungeon"), arriveOut);
            Host.Log.LogInfo("IT dung dungeon built: " + cells.Count + " rooms, " + Lift.ToString("0") + " m above the entrance.");
        }

        // The outdoor entrance: the bundle's tree model, turned to face
        // the arrival point.
        private static void Entrance(Transform parent)
        {
            Models.Make(
                "tree",
                "tree",
                parent,
                new Vector3(0f, -0.3f, 0f),
                Quaternion.Euler(0f, 180f, 0f),
                7f / 4.5f * Vector3.one,
                "static_solid");
        }

        private static FloodVolume MakeFlood(Transform parent, string id)
        {
            GameObject volume = new GameObject("Flood_" + id);
            volume.transform.SetParent(parent, false);
            FloodVolume flood = volume.AddComponent<FloodVolume>();
            flood.Id = id;
            // The 8 m by 8 m base matches the span covered by one cell's floor pieces, centred on
            // the room origin.
            flood.Width = 8f;
            flood.Length = 8f;
            flood.Height = 4f;
            flood.Origin = Vector3.zero;
            return flood;
        }

        private static void Edge(Transform root, Vector3 centre, bool alongX, bool door)
        {
            // With alongX the wall runs along X; otherwise it is turned 90° to run along Z. Three
            // rows are built at heights -1, 1 and 3, each made of two pieces centred 2 m either
            // side of the wall's centre.
            Quaternion r = alongX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
            Vector3 along = alongX ? Vector3.right : Vector3.forward;
            float[] ys = { -1f, 1f, 3f };
            for (int column = 0; column < ys.Length; column++)
            {
                float y = ys[column];
                // For a door, the middle row is replaced by two stacked smaller pieces at 3 m
                // either side, at heights 0.5 and 1.5, leaving the span around the centre open.
                if (door && column == 1)
                {
                    float[] sides = { -3f, 3f };
                    foreach (float side in sides)
                    {
                        Scenery.Piece("stone_wall_2x1", root, centre + along * side + Vector3.up * (y - 0.5f), r);
                        Scenery.Piece("stone_wall_2x1", root, centre + along * side + Vector3.up * (y + 0.5f), r);
                    }
                }
                else
                {
                    Scenery.Piece("stone_wall_4x2", root, centre + along * -2f + Vector3.up * y, r);
                    Scenery.Piece("stone_wall_4x2", root, centre + along * 2f + Vector3.up * y, r);
                }
            }
        }

        // Owner only: a chest in the treasure room and, by chance, a
        // spawner in hall, lever and treasure rooms. The ZDO records their
        // ids so DestroyContent can remove them again.
        private void SpawnContent(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || generated == null)
            {
                return;
            }
            List<string> ids = new List<string>();
            // The generator is seeded from the layout string's hash code, so the spawner rolls
            // depend on the layout.
            System.Random rnd = new System.Random(zdo.GetString("tdg_layout", "").GetHashCode());
            GameObject chest = scene.GetPrefab(Host.ChestPrefab.Value);
            GameObject spawner = scene.GetPrefab(Host.SpawnerPrefab.Value);
            if (chest == null)
            {
                Host.Log.LogWarning("IT dung dungeon: chest prefab " + Host.ChestPrefab.Value + " not found.");
            }
            if (spawner == null)
            {
                Host.Log.LogWarning("IT dung dungeon: spawner prefab " + Host.SpawnerPrefab.Value + " not found.");
            }
            // The layout is parsed again from the ZDO rather than reused from Rebuild.
            List<Cell> cells = Layouts.Parse(zdo.GetString("tdg_layout", ""));
            foreach (Cell cell in cells)
            {
                // Positions are computed in the Dungeon's local space, including Lift, then
                // converted with TransformPoint so objects land in the interior. The chest sits 3
                // m toward +Z, turned to face -Z.
                Vector3 local = new Vector3(cell.X * Pitch, Lift, cell.Z * Pitch);
                if (cell.Kind == "treasure" && chest != null)
                {
                    Add(ids, Instantiate(chest, transform.TransformPoint(local + new Vector3(0f, 0.05f, 3f)), transform.rotation * Quaternion.Euler(0f, 180f, 0f)));
                }
                // The conditions short-circuit, so no random draw is made for start or flood rooms
                // or when the spawner prefab is missing. In a treasure room the spawner goes to
                // (-2.5, -2) rather than the room centre.
                if ((cell.Kind == "hall" || cell.Kind == "lever" || cell.Kind == "treasure")
                    && spawner != null
                    && rnd.NextDouble() < Host.SpawnerChance.Value)
                {
                    Add(ids, Instantiate(spawner, transform.TransformPoint(local + new Vector3(cell.Kind == "treasure" ? -2.5f : 0f, 0.1f, cell.Kind == "treasure" ? -2f : 0f)), transform.rotation));
                }
            }
            // The list overwrites any earlier ids. It holds only objects whose ZNetView was valid
            // when made.
            zdo.Set("tdg_ids", string.Join(",", ids.ToArray()));
            Host.Log.LogInfo("IT dung dungeon: " + ids.Count + " chest/spawner object(s) made.");
        }

        private static void Add(List<string> ids, GameObject made)
        {
            ZNetView nview = made != null ? made.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // The "UserID:ID" form matches what DestroyContent parses back into a ZDOID.
            ZDOID clean = nview.GetZDO().m_uid;
            ids.Add(clean.UserID + ":" + clean.ID);
        }

        internal static Dungeon Nearest(Vector3 from, float within)
        {
            Dungeon found = null;
            float closest = within;
            foreach (Dungeon dungeon in FindObjectsOfType<Dungeon>())
            {
                Vector3 pos = dungeon.transform.position;
                // A dungeon's distance is the smaller of the distances to its entrance and to the
                // point Lift above it. Only a dungeon strictly closer than within can be returned,
                // and the result is null when none is.
                float d = Mathf.Min(Vector3.Distance(pos, from), Vector3.Distance(pos + Vector3.up * Lift, from));
                if (d < closest)
                {
                    closest = d;
                    found = dungeon;
                }
            }
            return found;
        }
    }

    // A door into or out of the dungeon: used with the hover key or by
    // walking into it, with 3 s of cooldown after the last use.
    public sealed class DungeonDoor : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The cooldown is static, so it is shared by every door: after passing through one door,
        /// the arrival door cannot send the player back for 3 s. Starting at -10 allows the first
        /// use right away.
        /// </summary>
        private static float lastUse = -10f;
        /// <summary>
        /// The hover message is logged once per session, across all doors.
        /// </summary>
        private static bool hoverLogged;

        private Transform target;
        private string text;
        private bool zone;
        /// <summary>
        /// Half-extents of the zone box, used only when zone is true.
        /// </summary>
        private Vector3 half;

        internal static DungeonDoor Make(Transform parent, Vector3 localPosition, string text, Transform target)
        {
            GameObject board = Scenery.Box("Doorway", parent, localPosition, new Vector3(4f, 2f, 0.1f), "piece_nonsolid", true);
            MeshRenderer r = board.GetComponent<MeshRenderer>();
            if (r != null && r.sharedMaterial != null)
            {
                // The material is copied before tinting so other objects using the shared material
                // keep their colour.
                Material mat = new Material(r.sharedMaterial);
                if (mat.HasProperty("_Color"))
                {
                    mat.color = new Color(0.02f, 0.02f, 0.03f, 1f);
                }
                r.sharedMaterial = mat;
            }
            DungeonDoor door = board.AddComponent<DungeonDoor>();
            door.target = target;
            door.text = text;
            return door;
        }

        // A doorway without a board: walking into the hollow, or down to
        // the floor below it, uses the door.
        internal static DungeonDoor MakeZone(Transform parent, Vector3 centre, Vector3 halfSize, string text, Transform target)
        {
            // The body is built at twice the half-size, matching the full extents that Update
            // tests against.
            GameObject hollow = Scenery.Body("Hollow", parent, centre, halfSize * 2f, "piece_nonsolid");
            DungeonDoor door = hollow.AddComponent<DungeonDoor>();
            door.target = target;
            door.text = text;
            door.zone = true;
            door.half = halfSize;
            return door;
        }

        public string GetHoverName()
        {
            return text;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!DungeonDoor.hoverLogged)
            {
                DungeonDoor.hoverLogged = true;
                Host.Log.LogInfo("IT dung door: the hover text works (" + text + ").");
            }
            // $KEY_Use is replaced by the localized name of the use key.
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + text);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Hold interactions and non-player users are refused.
            if (hold || player == null)
            {
                return false;
            }
            return Use(player);
        }

        private bool Use(Player player)
        {
            // lastUse changes only after a successful teleport, so a refused teleport can be
            // retried on the next frame.
            if (target == null || Time.time - DungeonDoor.lastUse < 3f)
            {
                return false;
            }
            bool arrived = player.TeleportTo(target.position, target.rotation, false);
            if (arrived)
            {
                DungeonDoor.lastUse = Time.time;
            }
            Host.Log.LogInfo("IT dung door: " + text + (arrived ? "" : " - the game refused the teleport"));
            return arrived;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || transform.parent == null)
            {
                return;
            }
            // This gives the player's offset from the door's centre in the parent's axes; the
            // door's own rotation is not applied. Each client runs this only for its own local
            // player.
            Vector3 at = transform.parent.InverseTransformPoint(player.transform.position) - transform.localPosition;
            if (zone)
            {
                // The zone also triggers down to 1.2 m below its bottom face, so a player standing
                // on the floor under the hollow uses it too.
                if (Mathf.Abs(at.x) < half.x && at.y > -half.y - 1.2f && at.y < half.y && Mathf.Abs(at.z) < half.z)
                {
                    Use(player);
                }
                return;
            }
            // The board triggers within 1.9 m to either side, from 1.6 m below to 0.6 m above its
            // centre, and 0.6 m in front or behind.
            if (Mathf.Abs(at.x) < 1.9f && at.y > -1.6f && at.y < 0.6f && Mathf.Abs(at.z) < 0.6f)
            {
                Use(player);
            }
        }

        /// <summary>
        /// Items used on a door are refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
