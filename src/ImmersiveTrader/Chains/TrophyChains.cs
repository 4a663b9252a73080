using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia.Crafting;
using ObriNia.Dungeons;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Chains
{
    // Each boss trophy has a chain: the same trophy, scaled down. It is
    // crafted in the Keychains tab of a Traders bench from the trophy and
    // the boss's core, and worn at the left hip.
    internal static class TrophyChains
    {
        internal const string Prefix = "IT_TrophyChain_";

        // The largest side of the trophy's model once it is scaled down.
        internal const float TrophySize = 0.24f;

        // Reputation needed to commission one at the table.
        internal const int MinReputation = 3;

        // How much the trophy was scaled down by, per chain: TrophySize
        // set against the trophy's own size, which differs for each.
        private static readonly Dictionary<string, float> Factors = new Dictionary<string, float>();

        internal static float FactorOf(string id)
        {
            // A chain that was never built reports a factor of 1, meaning no scaling.
            return Factors.TryGetValue(id, out float r) ? r : 1f;
        }

        // A chain for a vanilla boss trophy, and one for a dungeon boss's
        // trophy, whose prefab id is resolved lazily.
        private static ChainDef Def(string id, string biome, int tier, string trophy, Func<string> boss)
        {
            return new ChainDef
            {
                Id = Prefix + id,
                Biome = biome,
                Tier = tier,
                Trophy = () => trophy,
                Boss = boss,
            };
        }

        private static ChainDef Dungeon(string id, string biome, int tier, string trophy, string boss)
        {
            return new ChainDef
            {
                Id = Prefix + id,
                Biome = biome,
                Tier = tier,
                Trophy = () => Host.Id(trophy),
                Boss = () => Tr.T(boss),
            };
        }

        internal static readonly ChainDef[] All =
        {
            Def(      "Eikthyr",  "Meadows",     0,      "TrophyEikthyr",      () => "$enemy_eikthyr"),
            Dungeon(  "CryptWarden", "Meadows",  0,      "TD_TrophyCryptWarden", Tr.N("Crypt Warden")),
            Def(      "Elder",    "BlackForest", 1,      "TrophyTheElder",     () => "$enemy_gdking"),
            Dungeon(  "Draugmar", "BlackForest", 1,      "TD_TrophyWarrior",   Tr.N("Draugmar the Hollow Knight")),
            Def(      "Bonemass", "Swamp",       2,      "TrophyBonemass",     () => "$enemy_bonemass"),
            Dungeon(  "Colossus", "Swamp",       2,      "TD_TrophyMire",      Tr.N("Mirebound Colossus")),
            Def(      "Moder",    "Mountains",   3,      "TrophyDragonQueen",  () => "$enemy_dragon"),
            Dungeon(  "Isvard",   "Mountains",   3,      "TD_TrophyFrostGuardian", Tr.N("Isvard the Rimeguard")),
            Def(      "Yagluth",  "Plains",      4,      "TrophyGoblinKing",   () => "$enemy_goblinking"),
            Def(      "Queen",    "Mistlands",   5,      "TrophySeekerQueen",  () => "$enemy_seekerqueen"),
            Def(      "Fader",    "Ashlands",    6,      "TrophyFader",        () => "$enemy_fader"),
        };

        private static GameObject storage;

        // Items already built, keyed by chain, with the trophy prefab they
        // were built from. An item is reused while its trophy prefab is
        // the same, and rebuilt from the new one when it is not.
        private static readonly Dictionary<string, (GameObject made, GameObject source)> Made
            = new Dictionary<string, (GameObject, GameObject)>();

        internal static void Start()
        {
            foreach (var def in All)
            {
                // Every chain is declared up front, before any of them is built.
                ItemKit.Declare(def.Id, ItemRole.Loot);
            }
        }

        internal static bool IsRecipe(Recipe recipe)
        {
            return recipe != null && recipe.m_item != null
                && recipe.m_item.gameObject.name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        // One recipe per chain: the trophy and the boss's core. A chain is
        // skipped while any of the three items is missing.
        internal static IEnumerable<RecipeDef> Recipes(ObjectDB db)
        {
            foreach (var def in All)
            {
                ItemDrop chain = Kit(def.Id, db);
                ItemDrop trophy = Kit(def.Trophy(), db);
                ItemDrop core = Kit(def.Core, db);
                // The recipe is skipped when the chain failed to build or the trophy or the core
                // is not in this database.
                if (chain == null || trophy == null || core == null)
                {
                    continue;
                }

                // The tier is copied into a local so the lambda captures its value rather than the
                // definition.
                int tier = def.Tier;
                yield return new RecipeDef
                {
                    Key = "Chain_" + def.Id.Substring(Prefix.Length),
                    Result = chain,
                    Costs = new[] { new KeyValuePair<ItemDrop, int>(trophy, 1), new KeyValuePair<ItemDrop, int>(core, 1) },
                    Known = true,
                    MinLevel = TrophyChains.MinReputation,
                    Allowed = player => TraderTable.ArmorBiomeAllowed(player, tier),
                };
            }
        }

        // Builds every chain whose trophy exists and registers it with the
        // object database and the scene. A chain that cannot be made is
        // skipped and leaves the others alone.
        private static bool Add(ObjectDB db, ZNetScene scene)
        {
            // An empty database has not been filled yet, so nothing is built against it.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return false;
            bool made = false;
            foreach (var def in All)
            {
                GameObject trophyPrefab = db.GetItemPrefab(def.Trophy()) ?? (scene == null ? null : scene.GetPrefab(def.Trophy()));
                bool have = Made.TryGetValue(def.Id, out var record) && record.made != null;
                // With no trophy prefab the existing record is kept as it is, so a chain built
                // earlier survives a pass where its trophy is absent.
                if (trophyPrefab == null) { continue; }

                // An item is reused only when the trophy prefab it was built from is this very
                // prefab. A new or replaced trophy prefab, such as after another database copy,
                // forces a rebuild from it.
                GameObject item = have && record.source == trophyPrefab ? record.made : null;
                if (item == null)
                {
                    try
                    {
                        item = Make(def, trophyPrefab);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"Trophy chain {def.Id} was not made: {e.Message}");
                        continue;
                    }
                    if (item == null) { continue; }
                    // The old item is removed from the database before it is destroyed, so the
                    // list never holds a destroyed object. Its entry in the scene's named prefabs
                    // is overwritten below under the same name hash.
                    if (have)
                    {
                        db.m_items.Remove(record.made);
                        UnityEngine.Object.Destroy(record.made);
                    }
                    Made[def.Id] = (item, trophyPrefab);
                }

                // Add runs from several patches and may run more than once on the same database,
                // so an item is added only when it is not there yet. Only an actual addition sets
                // 'made'.
                if (!db.m_items.Contains(item))
                {
                    db.m_items.Add(item);
                    made = true;
                }

                if (scene != null)
                {
                    // The scene keeps a private lookup from the name hash to the prefab. Without
                    // this entry the item could not be found by name when it is spawned or synced.
                    var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
                    named[item.name.GetStableHashCode()] = item;
                    if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
                }
            }
            // The database's lookups are refreshed only when something was added, so a call that
            // changes nothing costs no rebuild.
            if (made)
            {
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            return made;
        }

        // A copy of the trophy under an inactive holder, scaled down, with
        // its shared item data replaced by a copy: the vanilla item is
        // left exactly as it was.
        private static GameObject Make(ChainDef def, GameObject trophy)
        {
            var drop = trophy.GetComponent<ItemDrop>();
            if (drop == null || trophy.transform.Find("attach") == null)
            {
                Plugin.Log.LogWarning($"Trophy chain {def.Id}: {trophy.name} is no trophy with a model.");
                return null;
            }

            if (storage == null)
            {
                // The holder is inactive, so the copies under it never wake or run as live
                // objects, and it outlives scene loads, so the items stay valid for every later
                // database.
                storage = new GameObject("IT_TrophyChains");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
            }

            // Instantiated before the holder is used only once it exists. A chain's name equals
            // its id, which is the name used in the database and the scene.
            var go = UnityEngine.Object.Instantiate(trophy, storage.transform, false);
            go.name = def.Id;

            Transform attach = go.transform.Find("attach");

            // Particle systems outside the model go, with their renderers.
            foreach (var particle in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle == null) continue;
                // Particle systems under the model stay and are scaled below. The renderer is
                // destroyed before the system because it depends on it.
                if (particle.transform.IsChildOf(attach)) continue;
                var own = particle.GetComponent<ParticleSystemRenderer>();
                if (own != null) UnityEngine.Object.DestroyImmediate(own);
                UnityEngine.Object.DestroyImmediate(particle);
            }

            // Of the model's scripts only the fire and light ones stay.
            foreach (var mono in attach.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mono == null) continue;
                string type = mono.GetType().Name;
                // Matched by type name, so a script of another type that shares one of these names
                // is kept as well.
                if (type == "SkullFire" || type == "LightFlicker" || type == "LightLod") continue;
                UnityEngine.Object.DestroyImmediate(mono);
            }

            // The model makes no sound.
            foreach (var source in attach.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(source);
            }

            // The size is measured in the copy's root units before any scaling. With a largest
            // side of 0.6, for example, the factor is 0.24 / 0.6 = 0.4.
            float size = Largest(go.transform, attach);
            // A model with no drawn mesh, or a nearly flat one, would give a huge or infinite
            // factor, so the copy is dropped instead.
            if (size < 0.001f)
            {
                UnityEngine.Object.DestroyImmediate(go);
                Plugin.Log.LogWarning($"Trophy chain {def.Id}: the trophy's model has no size.");
                return null;
            }
            float factor = TrophySize / size;
            Factors[def.Id] = factor;

            attach.localScale *= factor;
            // The position is scaled with the size so the model keeps its place relative to the
            // root, shrunk by the same factor.
            attach.localPosition *= factor;

            // The model's lights and particles are scaled with it.
            foreach (var light in attach.GetComponentsInChildren<Light>(true))
            {
                light.range *= factor;
            }
            foreach (var particle in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particle.main;
                // A particle system that already scales with the hierarchy shrinks with 'attach'.
                // Any other is switched to local scaling and gets the factor on its own transform.
                if (main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                {
                    main.scalingMode = ParticleSystemScalingMode.Local;
                    particle.transform.localScale *= factor;
                }
                // Local simulation keeps particles with the worn model instead of leaving trails
                // in the world as it moves.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
            }

            var copy = go.GetComponent<ItemDrop>();
            // MemberwiseClone is shallow: arrays, lists and status effects held by the shared data
            // stay the same objects as the vanilla trophy's, so only fields assigned below differ
            // from it.
            var shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(drop.m_itemData.m_shared, null);
            shared.m_name = Tr.F("{0} trophy chain", def.Boss());
            shared.m_description = Tr.T("A boss trophy on a short chain. Once made it waits in the Keychains tab of every Traders bench: put it into the place there and it hangs at your left hip.")
                + "\n\n<color=orange>" + ChainBonus.Text(def.Id) + "</color>";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 1f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_useDurability = false;
            shared.m_equipStatusEffect = null;

            copy.m_itemData = drop.m_itemData.Clone();
            copy.m_itemData.m_shared = shared;
            copy.m_itemData.m_stack = 1;
            copy.m_itemData.m_quality = 1;
            // The dropped item spawns as this copy, not as the trophy.
            copy.m_itemData.m_dropPrefab = go;

            return go;
        }

        #region Bounds
        // The renderers that draw a node: enabled mesh or skinned mesh
        // renderers whose objects are active up to the node, less those a
        // LOD group keeps only for its farther levels.
        internal static IEnumerable<Renderer> Drawn(Transform node)
        {
            var far = new HashSet<Renderer>();
            foreach (LODGroup group in node.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] levels = group.GetLODs();
                // Levels from the second one on are the farther ones. Their renderers are
                // collected first, and those also at the nearest level are removed next, so the
                // order of the two loops matters.
                for (int i = 1; i < levels.Length; i++)
                {
                    foreach (Renderer r in levels[i].renderers)
                    {
                        if (r != null) far.Add(r);
                    }
                }

                // A renderer that also stands at the nearest level stays.
                if (levels.Length != 0)
                {
                    foreach (Renderer r in levels[0].renderers)
                    {
                        if (r != null) far.Remove(r);
                    }
                }
            }

            return node.GetComponentsInChildren<Renderer>(true).Where(r =>
                (r is MeshRenderer || r is SkinnedMeshRenderer)
                && r.enabled && !far.Contains(r)
                && ActiveToRoot(r.transform));

            bool ActiveToRoot(Transform t)
            {
                // Stops at 'node' and does not check its own ancestors, so this also works on the
                // inactive copy under the storage holder.
                while (t != null && t != node)
                {
                    if (!t.gameObject.activeSelf) return false;
                    t = t.parent;
                }
                return true;
            }
        }

        // The box around the drawn meshes of 'node', in 'root''s local
        // units: each mesh's own bounds, its corners taken through the
        // renderer's transform into 'root''s space.
        //
        // Returns false when no drawn renderer carries a mesh.
        internal static bool Bounds(Transform root, Transform node, out Bounds bounds)
        {
            bounds = default;
            bool viable = false;
            foreach (Renderer renderer in Drawn(node))
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = skinned != null ? skinned.sharedMesh
                                            : filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;

                Bounds b = mesh.bounds;
                // Goes from mesh space through the renderer into world space, and from there into
                // root's local space. All eight corners are transformed because a rotation can
                // widen the box beyond what the transformed center and extents give.
                Matrix4x4 mtx = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 m = mtx.MultiplyPoint3x4(corner);
                    // The first corner seeds the box. Starting from the default box would pull the
                    // world origin into it.
                    if (!viable) { bounds = new Bounds(m, Vector3.zero); viable = true; }
                    else { bounds.Encapsulate(m); }
                }
            }
            return viable;
        }

        // The widest of the three axes of one node's bounds, in 'root''s
        // local units, or zero when it has none.
        private static float Largest(Transform root, Transform node)
        {
            return Bounds(root, node, out Bounds b)
                ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z))
                : 0f;
        }
        #endregion

        #region Crafting
        private static ItemDrop Kit(string id, ObjectDB db)
        {
            var go = db.GetItemPrefab(id);
            return go == null ? null : go.GetComponent<ItemDrop>();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// This runs last and after the listed mods, so trophies they register on the scene
            /// already exist when the chains are built.
            /// </summary>
            [HarmonyPriority(Priority.Last)] [HarmonyAfter("examplemodder.coah", "com.jotunn.jotunn")]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    ObjectDB db = ObjectDB.instance;
                    if (db == null) return;
                    // The stations are rebuilt even when nothing was added, because the scene's
                    // own prefabs may now have let a chain be built.
                    Add(db, __instance);
                    Stations.Rebuild(db);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Trophy chains: registration in the scene failed: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwakePatch
        {
            [HarmonyPriority(800)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Add(__instance, ZNetScene.instance); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Trophy chains: registration failed: {e}");
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopyPatch
        {
            [HarmonyPriority(800)]
            private static void Postfix(ObjectDB __instance)
            {
                try { Add(__instance, ZNetScene.instance); }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Trophy chains: registration failed: {e}");
                }
            }
        }
        #endregion
    }
}
