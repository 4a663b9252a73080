using HarmonyLib;
using ObriNia.Dungeons;
using ObriNia.Sea;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// Runs on the server only. Islands that players have left after reaching them, or that nobody
    /// set foot on, are removed here.
    /// </summary>
    public sealed class LevWatch : MonoBehaviour
    {
        /// <summary>How long an island with nobody on it waits before it is
        /// spent. A player who flew past sees it once and is gone; that is
        /// not worth building, and not worth clearing.</summary>
        private const float Unvisited = 900f;
        /// <summary>
        /// This holds islands that have been within some player's loaded range at least once. Only
        /// those can be removed for being out of range, so an island nobody has come near yet is
        /// not removed on that ground. Entries are never taken out.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ZDOID> reached = new System.Collections.Generic.HashSet<ZDOID>();

        /// <summary>A shape made once. The file has a shape at its own seed.</summary>
        private readonly Dictionary<int, LevCastleShape> shapes = new Dictionary<int, LevCastleShape>();
        /// <summary>
        /// Time.time at which the next pass may run.
        /// </summary>
        private float next;
        /// <summary>
        /// These are private game methods, reached by reflection. If one is missing, its Invoke
        /// throws inside Break, which then reports false.
        /// </summary>
        private static readonly MethodInfo CreateObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");
        private static readonly MethodInfo CheckForChanges = AccessTools.Method(typeof(Container), "CheckForChanges");

        /// <summary>Every two seconds, on the server, the islands are looked
        /// over; the sea round them is asked every frame.</summary>
        private void Update()
        {
            // The sea round the castle is asked here, every frame, and not
            // with the rest of the watch below. The whole sea is one body,
            // and the castle's bed is cut out of it: the cut has to be where
            // the castle is fenced, and a castle built now is not there yet.
            // The fence of the sea has to be as full as the hole's, wherever
            // the water is asked, for the water either side to be there.
            // The only way to know where the islands are is to
            // ask them, and doing that is done island by island every frame:
            // the cost is in the lists, not in the search.
            try { LevSea.Tick(); }
            catch (Exception exception) { Host.Log.LogError("lev castle: the sea round the island: " + exception); }
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 2f;
            ZNet net = ZNet.instance;
            // Clients never run the pass, and neither does a server whose world is not up yet.
            if (net == null || !net.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null)
            {
                return;
            }
            try { Look(net); }
            catch (Exception exception)
            {
                Host.Log.LogError("lev castle: the watch failed: " + exception);
                // After a failure the next pass waits 10 seconds instead of 2, so one repeating
                // error is not logged every 2 seconds.
                next = Time.time + 10f;
            }
        }

        private void Look(ZNet net)
        {
            var all = net.GetAllCharacterZDOS();
            // With no players at all, no island is removed, not even an unvisited one.
            if (all.Count == 0)
            {
                return;
            }
            var islands = new List<ZDO>();
            int cursor = 0;
            // The iterative gather returns true once it has gone through everything. The 200000
            // cap keeps the loop bounded if it never does.
            for (int step = 0; step < 200000; step++)
            {
                if (ZDOMan.instance.GetAllZDOsWithPrefabIterative("it_lev_castle", islands, ref cursor))
                {
                    break;
                }
            }
            // An island listed twice is looked at only once.
            var seen = new HashSet<ZDOID>();
            SimulationDistance distance = net.GetSyncedSimulationDistance();
            foreach (ZDO island in islands)
            {
                if (!seen.Add(island.m_uid))
                {
                    continue;
                }
                // One an edit has taken is not the watch's any more.
                if (island.GetInt(LevCastle.K("edit")) == 1)
                {
                    continue;
                }
                var shape = ShapeOf(island);
                bool loaded = false;
                bool occupied = false;
                foreach (ZDO player in all)
                {
                    Vector3 at = player.GetPosition();
                    if (InRange(at, island.GetPosition(), distance))
                    {
                        loaded = true;
                    }
                    Vector3 local = Local(island, at);
                    var layoutOf = LevLayout.Of(island);
                    // A player occupies the island when they stand no lower than 1 below its base,
                    // within 130 of its centre on both local axes, and on land by the shape. For a
                    // two-island layout, being inside a building also counts.
                    if (at.y > island.GetPosition().y - 1f && Mathf.Abs(local.x) < 130f && Mathf.Abs(local.z) < 130f
                        && (shape.Inland(local.x, local.z) >= 0f || (layoutOf.TwoIslands && layoutOf.InBuilding(local))))
                    {
                        occupied = true;
                    }
                }
                // All three must hold: nobody on it now, visited never set, and at least 900
                // seconds since it was born.
                bool unvisited = !occupied
                    && island.GetInt(LevCastle.K("visited")) == 0
                    && LevCastle.Elapsed(island.GetLong(LevCastle.K("born"), 0L)) >= Unvisited;
                if (loaded)
                {
                    reached.Add(island.m_uid);
                }
                if ((!loaded && reached.Contains(island.m_uid)) || unvisited)
                {
                    // The grave check runs again on every pass, so the island is removed on a
                    // later pass once the grave is gone.
                    if (HoldsGrave(island, shape))
                    {
                        // A player's grave on the meshed ground is not
                        // property to be lost either: the ground holds it.
                        continue;
                    }
                    Remove(island, shape, unvisited
                        ? "nobody set foot on it for a quarter of an hour"
                        : "no player has it in range any more");
                }
            }
        }

        /// <summary>One island taken away on purpose, for the reason
        /// given.</summary>
        internal static void Drop(ZDO island, string why)
        {
            // The shape the island was made at, from what was written on it.
            // The piece test is what the castle made is enough, but ground
            // underneath what the castle made is a bank, and the shape is the
            // only thing that knows which is which.
            LevLayout layout = LevLayout.Of(island);
            int biome = island.GetInt(LevCastle.K("biome"));
            Remove(island, new LevCastleShape(island.GetInt(LevCastle.K("seed"), 1), layout,
                biome == 3, biome == 2), why);
        }

        /// <summary>The shape an island was made at, from what was written on
        /// it, kept: what shapes a player, and what the grounds beneath do to
        /// one, is the same for every pass.</summary>
        private LevCastleShape ShapeOf(ZDO island)
        {
            int seed = island.GetInt(LevCastle.K("seed"), 1);
            // The layout and the biome read from the island's own record: an
            // island made before either of them was written is the pack and
            // the one it always had.
            var layout = LevLayout.Of(island);
            int biomeCode = island.GetInt(LevCastle.K("biome"));
            bool ash = biomeCode == 3;
            bool mist = biomeCode == 2;
            // For example, seed 1, layout Id 0 and biome 2 give (31 + 0) * 31 + 2 = 963. Any two
            // islands with the same key share one shape.
            int key = (seed * 31 + layout.Id) * 31 + biomeCode;
            if (!shapes.TryGetValue(key, out var shape))
            {
                shapes[key] = shape = new LevCastleShape(seed, layout, ash, mist);
            }
            return shape;
        }

        private static Vector3 Local(ZDO island, Vector3 point)
        {
            // Height is dropped, and turning by the inverse rotation puts the point on the
            // island's own axes, which are the ones the shape tests.
            Vector3 offset = point - island.GetPosition();
            offset.y = 0f;
            return Quaternion.Inverse(island.GetRotation()) * offset;
        }

        /// <summary>Within loaded ground round the island, like the boat's.</summary>
        private static bool InRange(Vector3 player, Vector3 island, SimulationDistance distance)
        {
            Vector2s p = ZoneSystem.GetZone(player);
            Vector2s i = ZoneSystem.GetZone(island);
            // Classic distance counts whole zones on both axes. A total of 4 covers a square of 9
            // by 9 zones round the player.
            if (distance.IsClassic)
            {
                return Mathf.Max(Mathf.Abs(p.x - i.x), Mathf.Abs(p.y - i.y)) <= distance.TotalSimulationDistance;
            }
            return ZoneSystem.instance.ZonesWithinRadius(p, i, distance.TotalSimulationDistance, true)
                || ZoneSystem.instance.ZonesWithinRadius(p, i, distance.NearSimulationDistance, false);
        }

        /// <summary>A player's grave on the island: their belongings and
        /// their notes, the one thing the ground holds that is theirs.</summary>
        private static bool HoldsGrave(ZDO island, LevCastleShape shape)
        {
            int grave = StringExtensionMethods.GetStableHashCode("Player_tombstone");
            // The castle may have been built over ground the file's map does
            // not hold any more, and the grave then lies where the new ground
            // sits. Looked for from down where the island most takes the
            // ground off, it is the same on both after the change.
            foreach (ZDO z in SeaPieces.Gather(island.GetPosition(), 150f))
            {
                if (z.GetPrefab() == grave)
                {
                    Vector3 local = Local(island, z.GetPosition());
                    if (shape.Meshed(local.x, local.z))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>The castle goes: what the world gave it waits for the
        /// next player, what players built round it gives its resources,
        /// and the island itself is taken away.</summary>
        private static void Remove(ZDO island, LevCastleShape shape, string why)
        {
            Vector3 at = island.GetPosition();
            // If site was never written, 200000 is used.
            int site = island.GetInt(LevCastle.K("site"), 200000);
            int broke = 0;
            int removed = 0;
            var near = SeaPieces.Gather(at, 150f);
            // In this first pass, only players' pieces standing on meshed ground are broken. The
            // castle's own objects are left to the second pass.
            foreach (ZDO z in near)
            {
                if (z.m_uid == island.m_uid || LevCastle.IsOf(z, site))
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (prefab == null || !LevCastle.IsPlayersBuilding(z, prefab))
                {
                    continue;
                }
                Vector3 local = Local(island, z.GetPosition());
                if (!shape.Meshed(local.x, local.z))
                {
                    continue;
                }
                if (Break(z))
                {
                    broke++;
                }
            }
            foreach (ZDO z in near)
            {
                // Pieces broken in the first pass may no longer be valid, so they are skipped.
                if (z.m_uid == island.m_uid || !z.IsValid())
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                bool ownGround = prefab != null && prefab.GetComponent<TerrainComp>() != null
                    // The castle's walls are spots too, and its pad sits on the
                    // spot the island arrived on. Asked over the walls, that
                    // took the ground off around the castle of the same seed
                    // in the same sea; taken off the one a build
                    // sits in, it is the wall being knocked down.
                    && LevIsland.IsIslandSpot(z.GetPosition())
                    && Vector3.Distance(
                        z.GetPosition(), new Vector3(at.x, z.GetPosition().y, at.z)) < 2f;
                // A log lying on the meshed ground goes with the island too.
                bool log = prefab != null && prefab.GetComponent<TreeLog>() != null
                    && shape.Meshed(Local(island, z.GetPosition()).x, Local(island, z.GetPosition()).z);
                // An object is taken when it is the island's own terrain spot within 2 m of its
                // centre, a log on meshed ground, or an object of this site.
                if (ownGround || log || LevCastle.IsOf(z, site))
                {
                    SeaIslandDirector.Remove(z);
                    removed++;
                }
            }
            // What the set has added after it, the subtree by the root the
            // loop put it on and always remembered.
            int added = island.GetInt(LevCastle.K("mn"));
            // At most 40 added records are read, whatever mn says. An empty or missing id is
            // skipped.
            for (int i = 0; i < added && i < 40; i++)
            {
                ZDOID row = island.GetZDOID(LevCastle.K("m" + i));
                ZDO added_ = row.IsNone() ? null : ZDOMan.instance.GetZDO(row);
                if (added_ != null)
                {
                    SeaIslandDirector.Remove(added_);
                    removed++;
                }
            }
            Host.Log.LogInfo("lev castle: the island at " + at.ToString("0") + " is gone (" + why + "): "
                + removed + " object(s) of its taken away, " + broke + " built piece(s) of players broken.");
            // The island's own record goes last, because the loop above still reads the m entries
            // from it.
            SeaIslandDirector.Remove(island);
        }

        /// <summary>One built piece of a player, brought down the way its own
        /// stability takes it. False when it cannot be done.</summary>
        private static bool Break(ZDO z)
        {
            try
            {
                ZNetView view = ZNetScene.instance.FindInstance(z);
                // A piece that is not in the scene is created so its components can act on it.
                GameObject items = view != null ? view.gameObject : (GameObject)CreateObject.Invoke(ZNetScene.instance, new object[] { z });
                if (items == null)
                {
                    return false;
                }
                // Ownership is claimed so that this machine is the one that destroys the piece.
                items.GetComponent<ZNetView>().ClaimOwnership();
                // A cupboard empties into the world, item by item, when it is
                // broken the game's way. A building's container is not the
                // player's; and what is left in it is what it was built to
                // keep, so telling the game there is nothing in it is what
                // this means, and nothing more.
                var containers = items.GetComponentsInChildren<Container>();
                foreach (Container box in containers)
                {
                    CheckForChanges.Invoke(box, null);
                }
                // The flag holds only for the breaking itself. The finally block resets it even if
                // Remove or DropResources throws.
                LevDrops.Breaking = true;
                try
                {
                    // A piece that can tear is brought down the way its own
                    // stability takes it, and the game destroys it. One that
                    // cannot gives its resources and is destroyed.
                    var ground = items.GetComponent<WearNTear>();
                    if (ground != null)
                    {
                        ground.Remove(false);
                    }
                    else
                    {
                        // A piece with neither WearNTear nor Piece throws here, and the catch
                        // below counts it as not broken.
                        items.GetComponent<Piece>().DropResources();
                        ZNetScene.instance.Destroy(items);
                    }
                }
                finally
                {
                    LevDrops.Breaking = false;
                }
                return true;
            }
            catch (Exception exception)
            {
                Host.Log.LogWarning("lev castle: a piece could not be broken: " + exception.Message);
                return false;
            }
        }
    }
}
