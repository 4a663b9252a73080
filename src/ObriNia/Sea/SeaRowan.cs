/*
 * Sets up the sea features: it picks which Harmony patch classes apply, adds the event components
 * to the host object, builds extra prefabs by cloning the game's own prefabs and clears the shared
 * static state again on release. Alongside and Host.SeaIslands together decide what is patched,
 * added and built. Register writes each new prefab both into ZNetScene's prefab list and into its
 * name-hash table, so that GetPrefab finds it by name. The lightning helpers keep a Thunder
 * instance and spawn its flash at chosen water points. A DoFlash prefix moves the game's own flash
 * to the latest discharge while the player is inside one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ObriNia.Dungeons;
using UnityEngine;
using static ObriNia.Sea.SeaNames;

namespace ObriNia.Sea
{
    /// <summary>
    /// A component that only carries a reference to a RowanFisher, which other code can look up
    /// through this object.
    /// </summary>
    internal sealed class RowanMan : MonoBehaviour
    {
        internal RowanFisher Raft;
    }

    internal static class SeaMod
    {
        /// <summary>
        /// When true, the reduced mode is used: Awake stops after binding settings and forcing
        /// RealTerrain off, and PatchTypes returns the short fixed list.
        /// </summary>
        internal static bool Alongside;

        /// <summary>
        /// Built again on every read, so the result follows the current values of Alongside and
        /// Host.SeaIslands. In the reduced mode it is a fixed array. Otherwise it is the ship,
        /// crew, weather, event and tactics list, then RowanFisher.Patches.All, then the terrain
        /// and lab patches only when islands are on. The finale chest and NoCollapse patches
        /// therefore appear in the full mode only together with islands.
        /// </summary>
        internal static Type[] PatchTypes => Alongside ? new[]
        {
            typeof(SeaFinalePatches.ChestShut), typeof(SeaFinalePatches.ChestShutHover),
            typeof(SeaPiecePatches.NoCollapse), typeof(IslandNoBuild), typeof(SeaDbPatches.DbAwake),
            typeof(SeaDbPatches.DbCopy), typeof(SeaTacticsPatches.Control),
            typeof(SeaTacticsPatches.StandsToShoot), typeof(SeaTacticsPatches.LessStagger),
            typeof(SeaTacticsPatches.LessBlockStagger), typeof(SeaTacticsPatches.MageSpacing),
            typeof(SeaTacticsPatches.OneArrow), typeof(SeaTacticsPatches.CastEnds),
            typeof(SeaPushPatches.Blow), typeof(SeaPushPatches.Blast), typeof(SeaPushPatches.Short),
            typeof(SeaPushPatches.NoLaunch), typeof(SeaPushPatches.Walk)
        } : new List<Type>
        {
            typeof(SeaShipPatches.ShipStart), typeof(SeaShipPatches.ShipPhysics),
            typeof(SeaShipPatches.StorageShut), typeof(SeaShipPatches.StorageShutHover),
            typeof(SeaShipPatches.NoMaterials), typeof(SeaShipPatches.CrewDry),
            typeof(SeaShipPatches.CrewStays), typeof(SeaShipPatches.CrewPlace),
            typeof(SeaShipPatches.CrewNoIdleWalk), typeof(SeaShipPatches.CrewDoesNotRun),
            typeof(SeaShipPatches.OwnHull), typeof(SeaShipPatches.CrewFaces),
            typeof(BlowThroughHull), typeof(SeaShipPatches.CrewNoImpact),
            typeof(SeaShipPatches.HarpoonSkipsOwnShip), typeof(SeaShipPatches.Knocked),
            typeof(SeaShipPatches.KnockedFree), typeof(SeaPushPatches.Blow),
            typeof(SeaPushPatches.Blast), typeof(SeaPushPatches.Short),
            typeof(SeaPushPatches.NoLaunch), typeof(SeaPushPatches.Walk),
            typeof(SeaThunderStart), typeof(SeaThunderFlash),
            typeof(SeaWeather.Drawn), typeof(SeaWeather.Felt), typeof(SeaEventMonster.Wake),
            typeof(SeaEventMonster.Home), typeof(SeaEventWrecks.Loose), typeof(SeaEventWrecks.Built),
            typeof(SeaShoalBite), typeof(SeaWreckWatch.Gibbed),
            typeof(SeaDbPatches.DbAwake), typeof(SeaDbPatches.DbCopy),
            typeof(SeaTacticsPatches.Control), typeof(SeaTacticsPatches.StandsToShoot),
            typeof(SeaTacticsPatches.LessStagger), typeof(SeaTacticsPatches.LessBlockStagger),
            typeof(SeaTacticsPatches.MageSpacing), typeof(SeaTacticsPatches.OneArrow),
            typeof(SeaTacticsPatches.CastEnds), typeof(WreckAfloat)
        }.Concat(RowanFisher.Patches.All)
            .Concat(Host.SeaIslands ? new[]
            {
                typeof(SeaFinalePatches.ChestShut), typeof(SeaFinalePatches.ChestShutHover),
                typeof(SeaTerrainPatches.Init), typeof(SeaTerrainPatches.Biome),
                typeof(SeaTerrainPatches.BiomeHeight), typeof(SeaTerrainPatches.Sector),
                typeof(SeaTerrainPatches.ClearOfPlants), typeof(SeaTerrainPatches.NoSpawns),
                typeof(SeaPiecePatches.NoCollapse), typeof(SeaLabPatches.Init), typeof(SeaLabPatches.Biome),
                typeof(SeaLabPatches.BiomeHeight), typeof(SeaLabPatches.NoLocations),
                typeof(SeaLabPatches.StartPoint), typeof(IslandNoBuild), typeof(SeaLabPatches.NoVegetation),
                typeof(SeaLabPatches.NoGrass), typeof(SeaLabPatches.NoCreatures)
            } : Array.Empty<Type>()).ToArray();

        /// <summary>
        /// Settings are bound before the mode check, so both modes read the same configuration.
        /// </summary>
        internal static void Awake(GameObject host, ConfigFile config)
        {
            SeaSettings.Bind(config);
            if (Alongside)
            {
                SeaSettings.RealTerrain = false;
                return;
            }

            // The event server and client are added in the full mode whether islands are on or
            // not. Only the island director depends on Host.SeaIslands.
            host.AddComponent<SeaEventServer>();
            host.AddComponent<SeaEventClient>();
            if (Host.SeaIslands) host.AddComponent<SeaIslandDirector>();
        }

        internal static void Register(ZNetScene scene, GameObject storage)
        {
            // Reset runs first, so the world state is cleared before any prefab is built for this
            // scene.
            SeaWorld.Reset();
            // The named table is private and keyed by the stable hash of the prefab name; it is
            // read by reflection so each builder can add its own entries.
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)AccessTools
                .Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            // Each builder sits in its own try, so one failing prefab is logged and the rest are
            // still registered.
            if (Host.SeaIslands)
                try { Island(scene, storage, named); }
                catch (Exception e) { SeaLog.Error("the island prefab failed: " + e); }
            if (Host.SeaIslands)
                try
                {
                    // The 0 values for the infinite fires are ignored, because Fire writes fuel
                    // values only when infinite is false.
                    Fire(scene, storage, named, "fire_pit", SeaNames.Fire, true, 0, 0, 0);
                    Fire(scene, storage, named, "piece_brazierfloor01", Brazier, true, 0, 0, 0);
                    // The rite brazier burns on fuel: it starts empty, holds at most 2 fuel, and
                    // each fuel lasts 25 seconds, so a full brazier burns for 50 seconds.
                    Fire(scene, storage, named, "piece_brazierfloor01", RiteBrazier, false,
                        0, 2f, 25f);
                    Fire(scene, storage, named, "piece_groundtorch_wood", Torch, true, 0, 0, 0);
                    Fire(scene, storage, named, "piece_groundtorch_green", TorchGreen, true, 0, 0, 0);
                    // Uses the crypt chest from Items when the scene has it and falls back to the
                    // forest crypt chest otherwise. Because it shares a try with the fires, an
                    // exception in any fire also skips the chest.
                    RewardChest(scene, storage, named,
                        scene.GetPrefab(Items.CryptChest) != null
                            ? Items.CryptChest : "TreasureChest_forestcrypt", Reward);
                }
                catch (Exception e) { SeaLog.Error("the fires failed: " + e); }
            if (Host.SeaIslands)
                try
                {
                    Door(scene, storage, named, "wood_door", SeaNames.Door);
                    Door(scene, storage, named, "wood_gate", Gate);
                }
                catch (Exception e) { SeaLog.Error("the doors failed: " + e); }
            // The barrel and the corsairs are registered even when islands are off.
            try { Barrel(scene, storage, named, SeaNames.Barrel); }
            catch (Exception e) { SeaLog.Error("the barrel failed: " + e); }
            try { SeaCorsairs.Register(scene, storage); }
            catch (Exception e) { SeaLog.Error("the corsairs failed: " + e); }
            SeaLog.Info("registered.");
        }

        /// <summary>
        /// The event client is cleared first, while the corsair, terrain, island and ship
        /// collections it may refer to are still filled.
        /// </summary>
        internal static void Release()
        {
            SeaEventClient client = SeaEventClient.Instance;
            if (client != null) client.ClearAll();
            SeaCorsairs.Release();
            SeaTerrain.Clear();
            SeaWorld.Reset();
            SeaIsland.All.Clear();
            PirateShip.All.Clear();
            PirateShip.Hulls.Clear();
        }

        /// <summary>
        /// Unlike the other prefabs, the island is built from an empty object with a persistent,
        /// non-distant ZNetView and a SeaIsland component. The Contains check keeps repeated
        /// registrations from adding it to the list twice.
        /// </summary>
        private static void Island(ZNetScene scene, GameObject storage,
            Dictionary<int, GameObject> named)
        {
            GameObject prefab = new GameObject(SeaNames.Island);
            prefab.transform.SetParent(storage.transform, false);
            ZNetView view = prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = false;
            view.m_syncInitialScale = false;
            prefab.AddComponent<SeaIsland>();
            named[SeaNames.Island.GetStableHashCode()] = prefab;
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        // The barrel is the crate's model with the barrel's model inside it. The
        // crate and the barrel each carry LOD groups that hand over by distance,
        // so the crate's are removed and only the barrel's first level is copied.
        private static void Barrel(ZNetScene scene, GameObject storage,
            Dictionary<int, GameObject> named, string name)
        {
            GameObject crate = scene.GetPrefab("CargoCrate");
            // Tries the name "barrell" first and "barrel" only when that lookup returns null.
            GameObject wood = scene.GetPrefab("barrell") ?? scene.GetPrefab("barrel");
            if (crate == null || wood == null)
            {
                SeaLog.Warn("the game has no CargoCrate or no barrel: "
                    + name + " is not made.");
                return;
            }

            GameObject pile = UnityEngine.Object.Instantiate(crate, storage.transform, false);
            pile.name = name;
            // The crate's renderers are collected before anything is removed, so that the crate's
            // visual centre can still be measured.
            List<MeshRenderer> stale = new List<MeshRenderer>(
                pile.GetComponentsInChildren<MeshRenderer>(true));
            // The centre must be taken now, because the loop below destroys the very renderers it
            // is measured from.
            Vector3 shows = Centre(pile.transform, stale);
            foreach (LODGroup drop in pile.GetComponentsInChildren<LODGroup>(true))
                UnityEngine.Object.DestroyImmediate(drop);
            // Each crate renderer goes together with its MeshFilter, so the clone keeps its other
            // components but draws nothing of the crate.
            foreach (MeshRenderer drop in stale)
            {
                MeshFilter mesh = drop.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(drop);
                if (mesh != null) UnityEngine.Object.DestroyImmediate(mesh);
            }

            // Only the renderers of the barrel's first LOD level are copied. Without a LODGroup on
            // the barrel root, every MeshRenderer below it is used.
            LODGroup huge = wood.GetComponent<LODGroup>();
            List<MeshRenderer> made = new List<MeshRenderer>();
            if (huge != null)
            {
                // Renderers of other kinds in that level are skipped.
                foreach (Renderer one in huge.GetLODs()[0].renderers)
                    if (one is MeshRenderer m) made.Add(m);
            }
            else made.AddRange(wood.GetComponentsInChildren<MeshRenderer>(true));

            GameObject held = new GameObject("barrel");
            held.layer = pile.layer;
            held.transform.SetParent(pile.transform, false);
            // The copied barrel is drawn at 80% of its size inside the crate.
            held.transform.localScale = Vector3.one * 0.8f;
            List<MeshRenderer> kept = new List<MeshRenderer>();
            foreach (MeshRenderer source in made)
            {
                MeshFilter mesh = source.GetComponent<MeshFilter>();
                if (mesh == null || mesh.sharedMesh == null) continue;
                GameObject part = new GameObject(source.name) { layer = pile.layer };
                part.transform.SetParent(held.transform, false);
                // Position and rotation are expressed relative to the barrel's root, so each part
                // keeps its place in the barrel's layout under the holder.
                part.transform.localPosition = wood.transform.InverseTransformPoint(
                    source.transform.position);
                part.transform.localRotation = Quaternion.Inverse(wood.transform.rotation)
                    * source.transform.rotation;
                // lossyScale already contains the scale of the barrel's root, so a part's size
                // matches the world-space size it has in the barrel prefab, before the holder's
                // 0.8.
                part.transform.localScale = source.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                MeshRenderer drawn = part.AddComponent<MeshRenderer>();
                drawn.sharedMaterials = source.sharedMaterials;
                kept.Add(drawn);
            }
            // If no renderer had a mesh, the clone is destroyed and no prefab is registered under
            // this name.
            if (kept.Count == 0)
            {
                UnityEngine.Object.DestroyImmediate(pile);
                SeaLog.Warn("the game's barrel has no mesh: " + name + " is not made.");
                return;
            }

            // Centre(kept) is measured with the holder still at zero, so the difference is the
            // shift needed. Example: crate centre (0, 0.5, 0) and barrel centre (0, 0.3, 0) move
            // the holder to (0, 0.2, 0).
            held.transform.localPosition = shows - Centre(pile.transform, kept);
            named[name.GetStableHashCode()] = pile;
            if (!scene.m_prefabs.Contains(pile)) scene.m_prefabs.Add(pile);
        }

        /// <summary>
        /// Returns the centre, in root space, of the box around every mesh's local bounds, or
        /// Vector3.zero when no renderer has a mesh. Null renderers and renderers without a shared
        /// mesh are skipped.
        /// </summary>
        private static Vector3 Centre(Transform root, List<MeshRenderer> renderers)
        {
            Bounds all = default;
            bool first = false;
            foreach (MeshRenderer one in renderers)
            {
                MeshFilter mesh = one != null ? one.GetComponent<MeshFilter>() : null;
                if (mesh == null || mesh.sharedMesh == null) continue;
                Bounds local = mesh.sharedMesh.bounds;
                // The three low bits of i choose the sign on x, y and z. For example, i = 5 gives
                // the corner (+x, −y, +z), and 0 to 7 covers all eight corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = root.InverseTransformPoint(one.transform.TransformPoint(corner));
                    // The first point starts the box, because encapsulating into the default
                    // Bounds would also take in the origin and pull the centre toward it.
                    if (!first) { all = new Bounds(point, Vector3.zero); first = true; }
                    else all.Encapsulate(point);
                }
            }
            return first ? all.center : Vector3.zero;
        }

        /// <summary>
        /// Clones a game door under a new name and removes its WearNTear and Piece components,
        /// while keeping the Door and the rest. The source must exist and carry a Door, or nothing
        /// is made.
        /// </summary>
        private static void Door(ZNetScene scene, GameObject storage,
            Dictionary<int, GameObject> named, string source, string name)
        {
            GameObject wood = scene.GetPrefab(source);
            if (wood == null || wood.GetComponent<Door>() == null)
            {
                SeaLog.Warn("the game has no door " + source + ": " + name + " is not made.");
                return;
            }

            GameObject made = UnityEngine.Object.Instantiate(wood, storage.transform, false);
            made.name = name;
            foreach (WearNTear one in made.GetComponents<WearNTear>())
                UnityEngine.Object.DestroyImmediate(one);
            foreach (Piece one in made.GetComponents<Piece>())
                UnityEngine.Object.DestroyImmediate(one);
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = true;
            named[name.GetStableHashCode()] = made;
            if (!scene.m_prefabs.Contains(made)) scene.m_prefabs.Add(made);
        }

        /// <summary>
        /// The source must carry a Container and the scene must have Coins, or the chest is not
        /// made.
        /// </summary>
        private static void RewardChest(ZNetScene scene, GameObject storage,
            Dictionary<int, GameObject> named, string source, string name)
        {
            GameObject wood = scene.GetPrefab(source);
            GameObject coins = scene.GetPrefab("Coins");
            if (wood == null || wood.GetComponent<Container>() == null || coins == null)
            {
                SeaLog.Warn("the game has no " + source + " or no Coins: " + name + " is not made.");
                return;
            }

            GameObject made = UnityEngine.Object.Instantiate(wood, storage.transform, false);
            made.name = name;
            foreach (WearNTear one in made.GetComponents<WearNTear>())
                UnityEngine.Object.DestroyImmediate(one);
            foreach (Piece one in made.GetComponents<Piece>())
                UnityEngine.Object.DestroyImmediate(one);
            Container chest = made.GetComponent<Container>();
            chest.m_name = "Island treasure";
            // An empty chest is not destroyed automatically and leaves no loot prefab behind.
            chest.m_autoDestroyEmpty = false;
            chest.m_destroyedLootPrefab = null;
            // Its own drop table, so the seed the game writes into the shared one
            // when a player first opens a chest cannot reach this container.
            chest.m_defaultItems = new DropTable
            {
                m_drops = new List<DropTable.DropData>
                {
                    new DropTable.DropData
                    {
                        // Exactly one drop of exactly 10 coins, chosen every time, and m_dontScale
                        // keeps the stack at 10.
                        m_item = coins, m_stackMin = 10, m_stackMax = 10,
                        m_weight = 1f, m_dontScale = true
                    }
                },
                m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f, m_oneOfEach = false
            };
            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = true;
            named[name.GetStableHashCode()] = made;
            if (!scene.m_prefabs.Contains(made)) scene.m_prefabs.Add(made);
        }

        /// <summary>
        /// Infinite fires keep their WearNTear and Piece components. Finite ones lose both and
        /// receive the given fuel values; for infinite ones start, max and perFuel are never read.
        /// </summary>
        private static void Fire(ZNetScene scene, GameObject storage,
            Dictionary<int, GameObject> named, string source, string name,
            bool infinite, float start, float max, float perFuel)
        {
            GameObject wood = scene.GetPrefab(source);
            if (wood == null || wood.GetComponent<Fireplace>() == null)
            {
                SeaLog.Warn("the game has no fire " + source + ": " + name + " is not made.");
                return;
            }

            GameObject made = UnityEngine.Object.Instantiate(wood, storage.transform, false);
            made.name = name;
            if (!infinite)
            {
                foreach (WearNTear one in made.GetComponents<WearNTear>())
                    UnityEngine.Object.DestroyImmediate(one);
                foreach (Piece one in made.GetComponents<Piece>())
                    UnityEngine.Object.DestroyImmediate(one);
            }

            Fireplace fire = made.GetComponent<Fireplace>();
            fire.m_infiniteFuel = infinite;
            if (!infinite)
            {
                fire.m_startFuel = start;
                fire.m_maxFuel = max;
                fire.m_secPerFuel = perFuel;
            }

            ZNetView view = made.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = true;
            named[name.GetStableHashCode()] = made;
            if (!scene.m_prefabs.Contains(made)) scene.m_prefabs.Add(made);
        }
    }

    internal static class SeaStormLightning
    {
        /// <summary>
        /// Set by the Thunder Start postfix or found by a scene search. It is compared with Unity's
        /// null, so a destroyed Thunder counts as missing.
        /// </summary>
        private static Thunder current;

        internal static Thunder Find()
        {
            // Searches the scene only while no live Thunder is cached.
            if (current == null) current = UnityEngine.Object.FindObjectOfType<Thunder>();
            return current;
        }

        internal static void Remember(Thunder thunder) { current = thunder; }

        /// <summary>
        /// Spawns the Thunder flash effect at its configured altitude above the water point and
        /// returns whether the effect created any objects. Returns false when there is no Thunder
        /// or it has no flash effect.
        /// </summary>
        internal static bool Strike(Vector3 water, float distance, bool thunder)
        {
            Thunder light = Find();
            if (light == null || light.m_flashEffect == null) return false;
            Vector3 at = water + Vector3.up * light.m_flashAltitude;
            GameObject[] made = light.m_flashEffect.Create(at, Quaternion.identity, null, 1f);
            Player player = Player.m_localPlayer;
            if (made != null && player != null)
            {
                // Every light of the flash is pointed back at the player.
                Quaternion facing = Quaternion.LookRotation((player.transform.position - at).normalized);
                foreach (GameObject one in made)
                {
                    if (one == null) continue;
                    foreach (Light cast in one.GetComponentsInChildren<Light>())
                        cast.transform.rotation = facing;
                }
            }

            // The thunder sound plays only for strikes closer than 400 units and needs the event
            // client, since the client runs the delayed coroutine.
            if (thunder && distance < 400f &&
                SeaEventClient.Instance != null && light.m_thunderEffect != null)
                SeaEventClient.Instance.StartCoroutine(ThunderLater(light, at));
            return made != null;
        }

        private static System.Collections.IEnumerator ThunderLater(Thunder t, Vector3 at)
        {
            // The wait is drawn from the Thunder's own delay range.
            yield return new WaitForSeconds(UnityEngine.Random.Range(t.m_thunderDelayMin,
                t.m_thunderDelayMax));
            // The Thunder may have been destroyed during the wait, so it is checked again before
            // the sound is created.
            if (t != null) t.m_thunderEffect.Create(at, Quaternion.identity, null, 1f);
        }
    }

    [HarmonyPatch(typeof(Thunder), "Start")]
    internal static class SeaThunderStart
    {
        /// <summary>
        /// Remembers each Thunder when it starts, so that Find does not have to search the scene.
        /// </summary>
        private static void Postfix(Thunder __instance) { SeaStormLightning.Remember(__instance); }
    }

    [HarmonyPatch(typeof(Thunder), "DoFlash")]
    internal static class SeaThunderFlash
    {
        /// <summary>
        /// Runs only while the local player is inside a discharge event; a negative Inside means
        /// the player is in no event. In that case it sets the game's flash position to the last
        /// discharge, or to the player when none is known, and sets a new thunder delay. Returning
        /// false then skips the game's own DoFlash.
        /// </summary>
        private static bool Prefix(Thunder __instance)
        {
            try
            {
                SeaEventClient client = SeaEventClient.Instance;
                Player player = Player.m_localPlayer;
                if (client == null || player == null || client.Inside < 0 ||
                    !SeaEventClient.IsDischarge(client.Inside)) return true;
                Vector3 at = client.LastDischarge.HasValue
                    ? client.LastDischarge.Value : player.transform.position;
                Traverse flash = Traverse.Create(__instance);
                flash.Field("m_flashPos").SetValue(at + Vector3.up * __instance.m_flashAltitude);
                flash.Field("m_thunderTimer").SetValue(
                    UnityEngine.Random.Range(__instance.m_thunderDelayMin, __instance.m_thunderDelayMax));
                return false;
            }
            catch (Exception e)
            {
                // On any failure the message is logged through the limited log under one key, and
                // returning true lets the game's own flash run unchanged.
                SeaLog.Limited("storm.flash", "the game's flash could not be moved to a discharge: " + e.Message);
                return true;
            }
        }
    }
}
