/*
 * Builds a grid dungeon from a layout string kept in the networked ZDO and keeps every client's
 * copy in step with it. Each frame Update compares the ZDO layout with the one last built. When
 * there is no layout, the owner generates one through Layouts and publishes it. When the layout
 * changes, every client tears down and rebuilds the rooms, lights, flood rooms, lever, environment
 * volume and the doors joining the entrance tree to the interior Lift metres up. Only the owner
 * spawns chests and spawners, once per layout, and records their ids in tdg_ids so DestroyContent
 * can remove them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // Holds the current dungeon layout in a ZDO and builds it here

    public sealed class Dungeon : MonoBehaviour
    {
        /// <summary>
        /// Spacing between cell centres in metres: a cell at (2, 3) has its origin at (18, 0, 27),
        /// and half of it, 4.5, is where its edge walls stand.
        /// </summary>
        private const float Pitch = 9f;
        /// <summary>
        /// The interior and the spawned content are both offset by this, and Nearest also measures
        /// from this height.
        /// </summary>
        internal const float Lift = 5000f; // build height above the entrance
        private const int LayoutVersion = 2; // content made under an older version is removed and made again
        /// <summary>
        /// Found on a parent in Awake; Update, Regenerate and DestroyContent return early while it
        /// is missing or invalid.
        /// </summary>
        private ZNetView view;
        /// <summary>
        /// The layout string last built, or last tried and failed; Update rebuilds whenever the ZDO
        /// value differs from it.
        /// </summary>
        private string built = "";
        /// <summary>
        /// Root of everything Rebuild made, destroyed as a whole by Clear; it is null until a
        /// layout builds, and the content spawn waits for it.
        /// </summary>
        private GameObject generated;
        /// <summary>
        /// The EnvZone of the current build, kept so ReleaseEnvironment can tell whether the game
        /// still counts it as the active zone.
        /// </summary>
        private EnvZone envZone;
        /// <summary>
        /// Time of Awake; the owner generates only once the object has existed for more than half a
        /// second.
        /// </summary>
        private float born;

        private void Awake()
        {
            view = GetComponentInParent<ZNetView>();
            born = Time.time;
        }

        /// <summary>
        /// Reflected handle to EnvZone's static s_triggered field; ReleaseEnvironment checks it for
        /// null before use.
        /// </summary>
        private static readonly FieldInfo triggeredZone = AccessTools.Field(typeof(EnvZone), "s_triggered");

        /// <summary>
        /// Step order matters: the build step sets generated, the version check may reset
        /// tdg_content, and the spawn step then reacts to both in the same frame.
        /// </summary>
        private void Update()
        {
            if (view == null || !view.IsValid())
                return;

            ZDO zdo = view.GetZDO();
            // An empty string means no dungeon has been published yet, or Regenerate has asked for
            // a new one.
            string layout = zdo.GetString("tdg_layout", "");

            // no layout - demolish, keep chests/creatures, create one on the owner
            if (layout.Length == 0)
            {
                if (built.Length > 0)
                {
                    Clear();
                    built = "";
                }
                // Only the owner generates; other clients wait until the new layout reaches their
                // ZDO, and the branch below then builds it.
                if (view.IsOwner() && Time.time - born > 0.5f)
                    Generate(zdo);
                return;
            }

            // A changed layout, whether generated here or received, triggers a full rebuild; built
            // is updated on success and on failure alike.
            if (layout != built)
            {
                try
                {
                    Rebuild(layout);
                    built = layout;
                }
                catch (Exception ex)
                {
                    built = layout; // do not retry every frame
                    Host.Log.LogError("IT dung dungeon build: " + ex);
                }
            }

            // content from an older version is removed by the owner
            if (view.IsOwner() && zdo.GetInt("tdg_v", 0) < LayoutVersion)
            {
                // DestroyContent resets tdg_content to 0, so the spawn block below runs again in
                // this same frame and recreates chests and spawners.
                DestroyContent();
                zdo.Set("tdg_v", LayoutVersion);
            }

            // once per dungeon, on the owner, after building
            if (view.IsOwner() && zdo.GetInt("tdg_content", 0) == 0 && generated != null)
            {
                // The flag is set before spawning, so a throw inside SpawnContent does not lead to
                // another attempt next frame.
                zdo.Set("tdg_content", 1);
                try
                {
                    SpawnContent(zdo);
                }
                catch (Exception ex)
                {
                    Host.Log.LogError("IT dung dungeon content: " + ex);
                }
            }
        }

        /// <summary>
        /// Picks a room count and seed, asks Layouts for cells, and writes all related state into
        /// the ZDO before the layout itself.
        /// </summary>
        private void Generate(ZDO zdo)
        {
            int rooms = zdo.GetInt("tdg_rooms", 0);
            // tdg_rooms overrides the configured range. Next's upper bound is exclusive, hence the
            // +1, and Math.Max keeps the range valid: with MinRooms 5 and MaxRooms 3 the count is
            // 5.
            if (rooms <= 0)
                rooms = new System.Random().Next(Host.MinRooms.Value, Math.Max(Host.MinRooms.Value, Host.MaxRooms.Value) + 1);

            int seed = new System.Random().Next(1, int.MaxValue);
            List<Cell> cells = Layouts.Generate(seed, rooms);

            // preset flood states before the layout is published
            zdo.Set("tdf_treasure_from", 1f);
            zdo.Set("tdf_treasure_to", 1f);
            zdo.Set("tdf_treasure_t0", 0L);
            foreach (Cell cell in cells)
            {
                if (cell.Kind != "flood")
                    continue;
                // The key prefix tdf_f{X}_{Z}_ mirrors the id f{X}_{Z} that Rebuild gives the
                // FloodVolume of the same room; each flood room gets from, to and t0 set to zero.
                string p = "tdf_f" + cell.X.ToString(CultureInfo.InvariantCulture) + "_" + cell.Z + "_";
                zdo.Set(p + "from", 0f);
                zdo.Set(p + "to", 0f);
                zdo.Set(p + "t0", 0L);
            }

            // Clearing tdg_content and tdg_ids lets the owner's Update spawn fresh content once
            // the new layout is built.
            zdo.Set("tdg_content", 0);
            zdo.Set("tdg_ids", "");
            zdo.Set("tdg_v", LayoutVersion);
            zdo.Set("tdg_layout", Layouts.Serialize(seed, cells)); // last so everyone builds complete rooms
            Host.Log.LogInfo("IT dung dungeon: seed " + seed + ", " + cells.Count + " rooms.");
        }

        // full redo from the console
        internal void Regenerate()
        {
            if (view == null || !view.IsValid())
                return;
            // Ownership is claimed so this client's Update is the one that generates the next
            // layout.
            if (!view.IsOwner())
                view.ClaimOwnership();

            // Content is removed while tdg_ids still lists it; Generate later overwrites the ids
            // with an empty string.
            DestroyContent();
            view.GetZDO().Set("tdg_layout", ""); // the owner then generates a fresh dungeon
        }

        // removes the chests and creatures below
        internal void DestroyContent()
        {
            if (view == null || !view.IsValid() || ZDOMan.instance == null)
                return;

            ZDO zdo = view.GetZDO();
            // Reads the comma-separated UserID:ID pairs that SpawnContent stores through Add, and
            // destroys each object plus any ZDO linked to it as its Target connection.
            string all = zdo.GetString("tdg_ids", "");
            int removed = 0;
            foreach (string tok in all.Split(','))
            {
                string[] p = tok.Split(':');
                // Tokens that do not split into exactly two numbers are skipped, so an empty list,
                // which splits into one empty token, removes nothing.
                if (p.Length != 2 || !long.TryParse(p[0], out long user))
                    continue;
                if (!uint.TryParse(p[1], out uint id))
                    continue;

                ZDO inst = ZDOMan.instance.GetZDO(new ZDOID(user, id));
                // Objects that are already gone are skipped.
                if (inst == null)
                    continue;

                ZDOID container = inst.GetConnectionZDOID(ZDOExtraData.ConnectionType.Target);
                ZDO attached = container.IsNone() ? null : ZDOMan.instance.GetZDO(container);
                if (attached != null)
                {
                    // Ownership is taken before each ZDO is destroyed. removed counts the linked
                    // object and the instance separately, so one spawner with a target adds 2.
                    attached.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(attached);
                    removed++;
                }
                inst.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(inst);
                removed++;
            }

            // The id list and content flag are reset even when nothing was found, so the owner's
            // Update spawns content again once generated exists.
            zdo.Set("tdg_ids", "");
            zdo.Set("tdg_content", 0);
            if (removed > 0)
                Host.Log.LogInfo("IT dung dungeon: removed " + removed + " chest/spawner/creature object(s).");
        }

        /// <summary>
        /// Drops only the built scene and leaves the ZDO state alone; the chests and spawners,
        /// instantiated without a parent, are not under generated.
        /// </summary>
        private void Clear()
        {
            ReleaseEnvironment();
            if (generated != null)
                Destroy(generated);
            generated = null;
        }

        private void OnDestroy()
        {
            // Destroying the dungeon object releases the environment the same way a rebuild does.
            ReleaseEnvironment();
        }

        // If a player regenerates or removes the dungeon while they are inside it the environment volume
        // would disappear with it and leave the world stuck in SunkenCrypt until the player leaves the
        // area. Lift it directly in that case and let the game restore its own environment.
        private void ReleaseEnvironment()
        {
            if (envZone == null)
                return;
            try
            {
                // Only this dungeon's zone is cleared; if s_triggered holds another zone or none,
                // it is left as is. envZone is forgotten in every case, including after an
                // exception.
                if (triggeredZone != null && triggeredZone.GetValue(null) == envZone)
                {
                    triggeredZone.SetValue(null, null);
                    if (EnvMan.instance != null)
                        EnvMan.instance.SetForceEnvironment("");
                    Host.Log.LogInfo("IT dung dungeon: lifted its environment (removed with the player inside).");
                }
            }
            catch (Exception ex)
            {
                Host.Log.LogWarning("IT dung dungeon environment: " + ex.Message);
            }
            envZone = null;
        }

        private void Rebuild(string layout)
        {
            // Always starts from Clear, so the scene holds one build at a time.
            Clear();
            List<Cell> cells = Layouts.Parse(layout);
            // An unreadable layout leaves generated null, which also keeps the content spawn in
            // Update from running.
            if (cells.Count == 0)
            {
                Host.Log.LogError("IT dung dungeon: the layout could not be read.");
                return;
            }

            generated = new GameObject("Generated");
            generated.transform.SetParent(transform, false);
            // the rooms, shifted up
            var interior = new GameObject("Interior");
            interior.transform.SetParent(generated.transform, false);
            interior.transform.localPosition = Vector3.up * Lift;
            Transform root = interior.transform;

            // Lookup by grid key, used to test whether a neighbouring cell exists when deciding
            // which outer walls to add.
            var byKey = new Dictionary<int, Cell>();
            foreach (Cell c in cells)
                byKey[Layouts.Key(c.X, c.Z)] = c;

            var posts = new HashSet<long>();
            FloodVolume flood = null;
            Cell leverCell = null;
            // The bounds start at 0, so the environment box always includes the origin position.
            int minX = 0, maxX = 0, minZ = 0, maxZ = 0;

            foreach (Cell cell in cells)
            {
                var origin = new Vector3(cell.X * Pitch, 0f, cell.Z * Pitch);
                minX = Math.Min(minX, cell.X);
                maxX = Math.Max(maxX, cell.X);
                minZ = Math.Min(minZ, cell.Z);
                maxZ = Math.Max(maxZ, cell.Z);

                // Sixteen floor pieces at -3, -1, 1 and 3 on each axis cover an 8 by 8 area,
                // leaving the wall lines at ±4.5 for the edges.
                for (int x = -3; x <= 3; x += 2)
                    for (int z = -3; z <= 3; z += 2)
                        Scenery.Piece("stone_floor_2x2", root, origin + new Vector3(x, -0.5f, z), Quaternion.identity);

                // The pieces are rotated 90 degrees about X and laid at height 4.5; the loop value
                // y is used as the X offset, -2 and 2.
                if (Host.Ceiling.Value)
                {
                    foreach (float y in new[] { -2f, 2f })
                        for (int z = -3; z <= 3; z += 2)
                            Scenery.Piece("stone_wall_4x2", root, origin + new Vector3(y, 4.5f, z), Quaternion.Euler(90f, 0f, 0f));
                }

                // Each cell adds its four corner posts in half-pitch units, packed as X in the
                // high 32 bits and Z + 1000 in the low bits; the set merges corners shared with
                // neighbours. Cell (0, 0) with cx = cz = -1 gives X -1 and low value 999.
                for (int cx = -1; cx <= 1; cx += 2)
                    for (int cz = -1; cz <= 1; cz += 2)
                        posts.Add(((long)(2 * cell.X + cx) << 32) | (uint)(2 * cell.Z + cz + 1000));

                // north and east edges (each cell supplies its own two, the rest are added below)
                Edge(root, origin + new Vector3(0f, 0f, 4.5f), alongX: true, (cell.Doors & 1) != 0);
                Edge(root, origin + new Vector3(4.5f, 0f, 0f), alongX: false, (cell.Doors & 2) != 0);

                // South and west edges are built only on the outside of the layout; where a
                // neighbour exists, its own north or east edge fills that line with the door bit
                // set there.
                if (!byKey.TryGetValue(Layouts.Key(cell.X, cell.Z - 1), out _))
                    Edge(root, origin + new Vector3(0f, 0f, -4.5f), alongX: true, false);
                if (!byKey.TryGetValue(Layouts.Key(cell.X - 1, cell.Z), out _))
                    Edge(root, origin + new Vector3(-4.5f, 0f, 0f), alongX: false, false);

                var room = new GameObject("Room_" + cell.X + "_" + cell.Z + "_" + cell.Kind);
                room.transform.SetParent(root, false);
                room.transform.localPosition = origin;

                var lightObj = new GameObject("Light");
                lightObj.transform.SetParent(room.transform, false);
                lightObj.transform.localPosition = new Vector3(0f, 3.2f, 0f);
                var lit = lightObj.AddComponent<Light>();
                lit.type = LightType.Point;
                lit.range = 13f;
                lit.intensity = 1.1f;
                lit.color = new Color(1f, 0.75f, 0.5f);
                lit.shadows = LightShadows.None;

                // If several cells are treasure, flood ends up as the volume of the last one, and
                // that volume is the one the lever gets.
                if (cell.Kind == "treasure")
                    flood = MakeFlood(room.transform, "treasure");
                else if (cell.Kind == "flood")
                {
                    // The id f{X}_{Z} matches the tdf_f{X}_{Z}_ keys that Generate presets.
                    FloodVolume fv = MakeFlood(room.transform, "f" + cell.X.ToString(CultureInfo.InvariantCulture) + "_" + cell.Z);
                    WallFall.Make(room.transform, height: 3f, flood: fv, stopUnderwater: true);
                    FloodPlate.Make(room.transform, new Vector3(-2.5f, 0f, -2.5f), fv, fill: 0.85f, idle: 0f,
                        timed: true, holdTime: 0.3f);
                }
                else if (cell.Kind == "lever")
                    leverCell = cell;
            }

            // Unpacking reverses the packing: the arithmetic shift restores a negative X and
            // subtracting 1000 restores Z. The corner packed above gives (-1, -1), so six pieces
            // stack from y -1.5 at (-4.5, -4.5).
            foreach (long key in posts)
            {
                int qx = (int)(key >> 32);
                int qz = (int)(key & 0xffffffff) - 1000;
                var pos = new Vector3(qx * Pitch / 2f, 0f, qz * Pitch / 2f);
                for (int i = 0; i < 6; i++)
                    Scenery.Piece("stone_wall_1x1", root, pos + new Vector3(0f, -1.5f + i, 0f), Quaternion.identity);
            }

            // on a wall of its room without a door
            if (leverCell != null && flood != null)
            {
                // Found by the name given when its room object was made, so both name formats must
                // match.
                Transform leverRoom = root.Find("Room_" + leverCell.X + "_" + leverCell.Z + "_lever");
                Vector3[] spots =
                {
                    new Vector3(0f, 1.3f, 3.85f),
                    new Vector3(3.85f, 1.3f, 0f),
                    new Vector3(0f, 1.3f, -3.85f),
                    new Vector3(-3.85f, 1.3f, 0f)
                };
                // Entries follow door bits 1, 2, 4 and 8 (north, east, south, west); each turn
                // pairs with the spot and bit at the same index.
                float[] turns = { 180f, -90f, 0f, 90f };
                int[] bits = { 1, 2, 4, 8 };
                bool placed = false;
                // The first wall in that order without a door gets the lever. A room with four
                // doors falls back to x = 3 on the north wall, where Edge still places wall pieces
                // beside the opening.
                for (int d = 0; d < 4 && !placed; d++)
                {
                    if ((leverCell.Doors & bits[d]) != 0)
                        continue;
                    FloodLever.Make(leverRoom, spots[d], Quaternion.Euler(0f, turns[d], 0f), flood, Host.N("the treasure room"));
                    placed = true;
                }
                if (!placed)
                    FloodLever.Make(leverRoom, new Vector3(3f, 1.3f, 3.85f), Quaternion.Euler(0f, 180f, 0f), flood, Host.N("the treasure room"));
            }

            // a dark environment volume enclosing all rooms
            var envObj = new GameObject("Environment");
            envObj.transform.SetParent(root, false);
            var envCol = envObj.AddComponent<BoxCollider>();
            envCol.isTrigger = true;
            // The box spans all cells plus half a pitch on each side: X from -2 to 2 gives centre
            // 0 and width 4 * 9 + 9 = 45.
            float cx2 = (minX + maxX) * Pitch / 2f, cz2 = (minZ + maxZ) * Pitch / 2f;
            envObj.transform.localPosition = new Vector3(cx2, 1f, cz2);
            envCol.size = new Vector3((maxX - minX) * Pitch + Pitch, 8f, (maxZ - minZ) * Pitch + Pitch);
            var zone = envObj.AddComponent<EnvZone>();
            // A forced environment; ReleaseEnvironment lifts it if this zone is removed while it
            // is active.
            zone.m_environment = "SunkenCrypt";
            zone.m_force = true;
            envZone = zone;

            // arrival points: inside the first room and back at the entrance
            var arrivePos = new GameObject("ArriveInside").transform;
            arrivePos.SetParent(root, false);
            // The inside point sits in the start cell on the interior root, and so Lift metres up.
            arrivePos.localPosition = new Vector3(0f, 0.1f, -2.5f);
            var arriveOut = new GameObject("ArriveOutside").transform; // where the way back out puts you
            arriveOut.SetParent(generated.transform, false);           // at the entrance, not in the lifted interior
            arriveOut.localPosition = new Vector3(0f, 0.3f, -2.5f);
            arriveOut.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // The entrance tree and the hollow sit on the un-lifted root at the dungeon's own
            // position; the leave door stands near the south edge of the start cell inside.
            Entrance(generated.transform);
            DungeonDoor.MakeZone(generated.transform, HollowCentre, HollowHalf,
                Host.T("Enter the dungeon"), arrivePos);                 // stepping into the hollow enters the dungeon
            DungeonDoor.Make(root, new Vector3(0f, 1f, -3.93f), Host.T("Leave the dungeon"), arriveOut); // leads back to the entrance

            Host.Log.LogInfo("IT dung dungeon built: " + cells.Count + " rooms, " + Lift.ToString("0") + " m above the entrance.");
        }

        // A tree stands at the dungeon entrance; the hollow in it is the way into the dungeon.
        private static void Entrance(Transform parent)
        {
            // Scaled by 7 / 4.5, about 1.56, on every axis.
            Models.Make("tree", "tree", parent,
                new Vector3(0f, -0.3f, 0f), Quaternion.Euler(0f, 180f, 0f),
                Vector3.one * (7f / 4.5f), "static_solid");
        }

        /// <summary>
        /// A volume of 8 by 8 by 4 centred on the room origin, matching the 8 m floor; its id is
        /// what Generate's preset keys are named after.
        /// </summary>
        private static FloodVolume MakeFlood(Transform parent, string id)
        {
            var go = new GameObject("Flood_" + id);
            go.transform.SetParent(parent, false);
            FloodVolume f = go.AddComponent<FloodVolume>();
            f.Id = id;
            f.Width = 8f;
            f.Length = 8f;
            f.Height = 4f;
            f.Origin = Vector3.zero;
            return f;
        }

        private static void Edge(Transform root, Vector3 centre, bool alongX, bool door)
        {
            // North and south edges run along X; east and west ones are turned 90 degrees to run
            // along Z.
            Quaternion rot = alongX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
            Vector3 along = alongX ? Vector3.right : Vector3.forward;
            // three rows of wall; a door leaves the middle of the second row open
            float[] heights = { -1f, 1f, 3f };
            for (int h = 0; h < heights.Length; h++)
            {
                float y = heights[h];
                // Rows are centred at -1, 1 and 3. On the door row, pieces at ±3 stacked at y -
                // 0.5 and y + 0.5 leave the centre open, while every other row gets two pieces at
                // ±2.
                if (door && h == 1)
                {
                    foreach (float s in new[] { -3f, 3f })
                    {
                        Scenery.Piece("stone_wall_2x1", root, centre + along * s + Vector3.up * (y - 0.5f), rot);
                        Scenery.Piece("stone_wall_2x1", root, centre + along * s + Vector3.up * (y + 0.5f), rot);
                    }
                }
                else
                {
                    Scenery.Piece("stone_wall_4x2", root, centre + along * -2f + Vector3.up * y, rot);
                    Scenery.Piece("stone_wall_4x2", root, centre + along * 2f + Vector3.up * y, rot);
                }
            }
        }

        // Runs on the owner, once, after the rooms are built. The ids of what is made are stored
        // so the content can be removed again.
        private void SpawnContent(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || generated == null)
                return;

            var made = new List<string>();
            var rng = new System.Random(zdo.GetString("tdg_layout", "").GetHashCode());
            GameObject chestPrefab = scene.GetPrefab(Host.ChestPrefab.Value);
            GameObject spawnerPrefab = scene.GetPrefab(Host.SpawnerPrefab.Value);
            if (chestPrefab == null)
                Host.Log.LogWarning("IT dung dungeon: chest prefab " + Host.ChestPrefab.Value + " not found.");
            if (spawnerPrefab == null)
                Host.Log.LogWarning("IT dung dungeon: spawner prefab " + Host.SpawnerPrefab.Value + " not found.");

            foreach (Cell c in Layouts.Parse(zdo.GetString("tdg_layout", "")))
            {
                // Positions are built in the dungeon's local space, Lift included, then turned
                // into world space with TransformPoint, because the prefabs are instantiated
                // without a parent.
                Vector3 roomCentre = new Vector3(c.X * Pitch, Lift, c.Z * Pitch);
                // The chest sits 3 m north of the treasure room centre, turned 180 degrees from
                // the dungeon's rotation.
                if (c.Kind == "treasure" && chestPrefab != null)
                    Add(made, Instantiate(chestPrefab,
                        transform.TransformPoint(roomCentre + new Vector3(0f, 0.05f, 3f)),
                        transform.rotation * Quaternion.Euler(0f, 180f, 0f)));

                // spawners go in hall, lever and treasure rooms
                bool spawnerSpot = c.Kind == "hall" || c.Kind == "lever" ||
                                   c.Kind == "treasure";
                // Each eligible room draws once from rng, so with SpawnerChance 0.3 roughly three
                // in ten such rooms get a spawner. In the treasure room it moves to (-2.5, -2),
                // away from the chest.
                if (spawnerSpot && spawnerPrefab != null && rng.NextDouble() < Host.SpawnerChance.Value)
                    Add(made, Instantiate(spawnerPrefab,
                        transform.TransformPoint(roomCentre + new Vector3(c.Kind == "treasure" ? -2.5f : 0f, 0.1f,
                            c.Kind == "treasure" ? -2f : 0f)),
                        transform.rotation));
            }

            // Stored in the same comma-separated UserID:ID format that DestroyContent parses.
            zdo.Set("tdg_ids", string.Join(",", made.ToArray()));
            Host.Log.LogInfo("IT dung dungeon: " + made.Count + " chest/spawner object(s) made.");
        }

        private static void Add(List<string> ids, GameObject made)
        {
            var netView = made != null ? made.GetComponent<ZNetView>() : null;
            // Objects without a valid ZNetView are left out of the list, so DestroyContent cannot
            // remove them later.
            if (netView == null || !netView.IsValid()) return;
            ZDOID uid = netView.GetZDO().m_uid;
            ids.Add(uid.UserID + ":" + uid.ID);
        }

        /// <summary>
        /// Centre of the hollow in the entrance tree, on the un-lifted root.
        /// </summary>
        internal static readonly Vector3 HollowCentre = new Vector3(-0.47f, 1.3f, -3.1f);
        /// <summary>
        /// MakeZone doubles this, which also makes the box 1.8 m deep.
        /// </summary>
        internal static readonly Vector3 HollowHalf = new Vector3(0.85f, 1.4f, 0.9f); // a passage, 1.7 wide and 2.8 tall

        /// <summary>
        /// Measures each dungeon from both its entrance and its lifted interior and keeps the
        /// smaller distance; returns null when none is strictly nearer than within. A player 10 m
        /// from an interior counts as 10 m away.
        /// </summary>
        internal static Dungeon Nearest(Vector3 from, float within)
        {
            Dungeon best = null;
            float bestDist = within;
            var all = FindObjectsOfType<Dungeon>();
            foreach (Dungeon dungeon in all)
            {
                Vector3 at = dungeon.transform.position;
                float dist = Mathf.Min(Vector3.Distance(at, from), Vector3.Distance(at + Vector3.up * Lift, from));
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = dungeon;
                }
            }
            return best;
        }
    }
}
