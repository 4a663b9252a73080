/*
 * Builds the dungeon's own content on top of the game's prefabs: a rope and a crypt key through
 * Jotunn's managers, then a cogwheel, a reward chest, trophies and several creature variants
 * cloned from ZNetScene prefabs under a storage object. Each clone gets its own item data (a
 * field-by-field copy or a MemberwiseClone of SharedData), so renaming it leaves the source item's
 * name and text as they were. The scene-based methods add each clone to ZNetScene's prefab list
 * and to its private name-hash dictionary, so the scene can spawn it by name. Prefabs that
 * ObjectDB must know as items are kept in static fields and merged into ObjectDB by AddCog, which
 * the trophy-making methods call after creating their trophy. ReleaseCog takes them out of
 * ObjectDB again and empties those fields and lists, so they stay empty until the Register methods
 * run again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// The dungeon's own items, creatures and reward chest.
    /// </summary>
    internal static class Items
    {
        /// <summary>
        /// Prefab names for the rope and the key; CreateClonedPrefab in Register and RegisterKey
        /// gives the clones these names.
        /// </summary>
        internal static readonly string Rope = Host.Id("TD_Rope");
        internal static readonly string CryptKey = Host.Id("TD_CryptKey");
        /// <summary>
        /// Strong red with a little green and blue. AddGlow uses it for both the point light and
        /// the beacon.
        /// </summary>
        internal static readonly Color GlowColor = new Color(1f, 0.18f, 0.12f);

        // The cogwheel for the crypt's lift mechanism.
        internal static readonly string CryptCog = Host.Id("TD_CryptCog");

        // ---------------------------------------------------- the gear pick

        // Set by RegisterCog when the cog is made.
        private static GameObject cog;

        // The crypt warden, with its trophy.
        internal static readonly string Warden = Host.Id("TD_CryptWarden");
        /// <summary>
        /// Name given to the warden's cloned trophy in RegisterWarden, and the key of its name-hash
        /// entry in the scene.
        /// </summary>
        internal static readonly string WardenTrophy = Host.Id("TD_TrophyCryptWarden");
        
        // The chest of the crypt's deepest chamber: a dragon chest.
        internal static readonly string CryptChest = Host.Id("TD_DragonChest");

        // The swamp crypt's foes, with their trophies.
        internal static readonly string Mire = Host.Id("TD_CryptWarden_Mire");
        /// <summary>
        /// Each name here is both a clone's GameObject name and, hashed with GetStableHashCode, its
        /// key in ZNetScene's named-prefab dictionary.
        /// </summary>
        internal static readonly string MireTrophy = Host.Id("TD_TrophyMire");
        internal static readonly string BroSeer = Host.Id("TD_CryptWarden_BroSeer");
        internal static readonly string BroGhoul = Host.Id("TD_CryptWarden_BroGhoul");
        internal static readonly string BroDelver = Host.Id("TD_CryptWarden_BroDelver");
        internal static readonly string Warrior = Host.Id("TD_CryptWarden_Warrior");
        internal static readonly string FrostGuardian = Host.Id("TD_FrostGuardian");
        internal static readonly string Wraith = Host.Id("TD_CryptWarden_Wraith");
        internal static readonly string WraithTrophy = Host.Id("TD_TrophyWraith");
        /// <summary>
        /// The trophy clones made by RegisterWarden, RegisterMire and RegisterWraith. Each is
        /// cleared at the start of its method, set only when the trophy is made, read by AddCog and
        /// nulled by ReleaseCog.
        /// </summary>
        private static GameObject trophy;
        private static GameObject mireTrophy;
        private static GameObject wraithTrophy;

        /// <summary>The built-in items the crypt grants.</summary>
        internal static readonly string[] CryptOnly = { Rope, CryptKey, CryptCog };

        /// <summary>
        /// Handler for Jotunn's OnVanillaPrefabsAvailable. It unsubscribes itself first, builds the
        /// rope inside its own try, then calls RegisterKey.
        /// </summary>
        internal static void Register()
        {
            try
            {
                // Unsubscribing before anything else means the event does not run this again, even
                // if a later step throws. Removing a handler that is not subscribed has no effect.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                BrotherLook.RegisterEffects();

                // The rope is cloned from the game's chain: its pickup and drop behaviour
                // are the game's own, and its model becomes the rope coil.
                GameObject chain = PrefabManager.Instance.GetPrefab("Chain");
                GameObject stoneWall = PrefabManager.Instance.GetPrefab("stone_wall_2x1");
                // The chain must carry an ItemDrop, because its item data is the source of the
                // rope's SharedData below.
                if (chain == null || chain.GetComponent<ItemDrop>() == null)
                {
                    Host.Log.LogWarning("IT dung: no Chain item to copy, the rope is not made.");
                    return;
                }

                // The stone material used as a template by the models.
                if (stoneWall != null)
                {
                    // Looks through every renderer on the wall, inactive ones included, for a
                    // material named stone_mat. Unity's " (Instance)" suffix is stripped first, so
                    // "stone_mat (Instance)" also matches. The Template == null test keeps the
                    // first match, and keeps any template already set before this runs.
                    foreach (Renderer renderer in stoneWall.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material shared in renderer.sharedMaterials)
                        {
                            if (shared != null && Models.Template == null
                                && shared.name.Replace(" (Instance)", "") == "stone_mat")
                            {
                                Models.Template = shared;
                            }
                        }
                    }
                }

                // The clone's ItemDrop still refers to the chain's item data until it is replaced
                // a few lines down.
                GameObject rope = PrefabManager.Instance.CreateClonedPrefab(Rope, chain);
                ItemDrop drop = rope.GetComponent<ItemDrop>();

                // Give the rope its own SharedData, so the game's Chain item is not rewritten.
                ItemDrop.ItemData.SharedData shared2 = new ItemDrop.ItemData.SharedData();
                // Copies every instance field, public and non-public, from the chain's SharedData
                // into a fresh one. The copy is shallow: reference-typed fields such as arrays
                // still point at the chain's objects. For that reason the icons are replaced with
                // a new array rather than edited in place.
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(shared2, field.GetValue(chain.GetComponent<ItemDrop>().m_itemData.m_shared));
                }

                // A fresh ItemData with default per-instance state. m_dropPrefab points back at
                // the rope clone, so a dropped rope spawns a rope and not a chain.
                drop.m_itemData = new ItemDrop.ItemData { m_shared = shared2, m_dropPrefab = rope };
                shared2.m_name = Host.T("Rope");
                shared2.m_description = Host.T(
                    "A coil of old, stiff rope. Something with a good throw could use it to cross a gap.");
                shared2.m_itemType = ItemDrop.ItemData.ItemType.Material;
                // Up to 10 per stack at 0.5 each, so a full stack weighs 5.
                shared2.m_maxStackSize = 10;
                shared2.m_weight = 0.5f;
                shared2.m_value = 0;
                shared2.m_questItem = false;
                // Icon returns null when the embedded image is not found. The rope then keeps the
                // chain's icon array, copied with the rest of SharedData.
                Sprite icon = Icon();
                if (icon != null)
                {
                    shared2.m_icons = new[] { icon };
                }

                // When the clone has no "model" child, or the rope mesh is not available, the rope
                // keeps the chain's model and only its data changes.
                Transform model = rope.transform.Find("model");
                Mesh coilMesh = Models.Mesh("rope");
                if (model != null && coilMesh != null)
                {
                    MeshFilter filter = model.GetComponent<MeshFilter>();
                    MeshRenderer renderer = model.GetComponent<MeshRenderer>();
                    if (filter != null)
                    {
                        filter.sharedMesh = coilMesh;   // swapped on the clone's filter only
                    }
                    if (renderer != null)
                    {
                        renderer.sharedMaterial = Models.Material("rope");
                    }
                    // The transform is reset to identity so the coil sits at the prefab's origin
                    // at its own size.
                    model.localScale = Vector3.one;
                    model.localPosition = new Vector3(0, 0f, 0f);
                    model.localRotation = Quaternion.identity;
                    // The box collider is fitted to the coil's bounds. Those bounds are in the
                    // mesh's local space, which matches the model because its transform was just
                    // reset.
                    BoxCollider box = model.GetComponent<BoxCollider>();
                    if (box != null)
                    {
                        box.center = coilMesh.bounds.center;
                        box.size = coilMesh.bounds.size;
                    }
                }

                // With strength 1, AddGlow gives a light of range 3 and intensity 0.4.
                AddGlow(rope, 1f);

                // A rejected item is only logged; the cloned prefab is left as it is.
                if (!ItemManager.Instance.AddItem(new CustomItem(rope, false)))
                {
                    Host.Log.LogWarning("IT dung: the rope item was rejected.");
                }
                else
                {
                    Host.Log.LogInfo($"IT dung: the rope item ({Rope}) is registered.");
                }
            }
            catch (Exception e)
            {
                // Own try: a rope failure must not skip the key.
                Host.Log.LogError("IT dung rope item failed: " + e);
            }
            // Placed after the rope's try/catch, so an exception while making the rope still lets
            // the key be made.
            RegisterKey();
        }

        /// <summary>
        /// The crypt's key: a heavy iron key with a red glow on the ground. It is not
        /// picked up automatically.
        /// </summary>
        private static void RegisterKey()
        {
            try
            {
                // The key is cloned from the game's CryptKey prefab, which must carry an ItemDrop.
                GameObject dummyKey = PrefabManager.Instance.GetPrefab("CryptKey");
                if (dummyKey == null || dummyKey.GetComponent<ItemDrop>() == null)
                {
                    Host.Log.LogWarning("IT dung: no CryptKey item to copy, the crypt key is not made.");
                    return;
                }
                GameObject key = PrefabManager.Instance.CreateClonedPrefab(CryptKey, dummyKey);
                ItemDrop drop = key.GetComponent<ItemDrop>();

                // Its own SharedData, so the game's own key is not rewritten.
                ItemDrop.ItemData.SharedData shared = new ItemDrop.ItemData.SharedData();
                // Same shallow, reflective copy of SharedData as for the rope. Its name,
                // description, stack size and value are then set on the copy only.
                foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    field.SetValue(shared, field.GetValue(dummyKey.GetComponent<ItemDrop>().m_itemData.m_shared));
                }

                drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = key };
                shared.m_name = Host.T("Crypt key");
                shared.m_description = Host.T("A heavy iron key, cold to the touch. It fits a barred door somewhere in this crypt.");
                // A stack size of 1 makes each key take its own inventory slot.
                shared.m_maxStackSize = 1;
                shared.m_value = 0;
                // With auto-pickup off, a player has to interact with the key to take it.
                drop.m_autoPickup = false;
                key.AddComponent<RuneKeyEffects>();
                // Strength 1.8 gives a light range of 3 × √1.8 ≈ 4.02 and an intensity of 0.4 ×
                // 1.8 = 0.72, so the key glows brighter and wider than the rope.
                AddGlow(key, 1.8f);

                if (!ItemManager.Instance.AddItem(new CustomItem(key, false)))
                {
                    Host.Log.LogWarning("IT dung: the crypt key was rejected.");
                }
                else
                {
                    Host.Log.LogInfo($"IT dung: the crypt key ({CryptKey}) is registered.");
                }
            }
            catch (Exception e)
            {
                Host.Log.LogError("IT dung crypt key failed: " + e);
            }
        }

        /// <summary>
        /// A small red light above an item, and a beacon so a player can find it lying
        /// somewhere in the clutter.
        /// </summary>
        private static void AddGlow(GameObject item, float strength = 1f)
        {
            // The light sits on a child object. SetParent with worldPositionStays false makes the
            // 0.3 offset relative to the item, so the light stays 0.3 above the item's pivot
            // wherever it lies.
            GameObject lightObject = new GameObject("IT dung glow");
            lightObject.transform.SetParent(item.transform, false);
            lightObject.transform.localPosition = new Vector3(0, 0.3f, 0);
            Light lamp = lightObject.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = GlowColor;
            // Range grows with the square root of strength and intensity grows linearly: strength
            // 4 gives range 6 and intensity 1.6. Shadows are off for this light.
            lamp.range = 3f * Mathf.Sqrt(strength);
            lamp.intensity = 0.4f * strength;
            lamp.shadows = LightShadows.None;
            // The beacon gets the same colour and the same scaling: 3.5 × √strength and 0.22 ×
            // strength.
            ItemBeacon.Add(item, GlowColor, 1.1f, 3.5f * Mathf.Sqrt(strength), 0.22f * strength);
        }

        /// <summary>
        /// Builds the crypt's cogwheel from COAH's cogwheel when it is installed, the
        /// game's charred cogwheel otherwise, and adds it to the storage object.
        /// </summary>
        internal static void RegisterCog(ZNetScene scene, GameObject storage)
        {
            // Cleared first, so that if neither source is found, AddCog does not add a cogwheel
            // left over from an earlier call.
            cog = null;
            // COAH's own cogwheel when it is installed, the game's otherwise.
            string source = "COAH_Gear";
            // COAH_Gear is preferred, and CharredCogwheel is tried only when it is missing or has
            // no ItemDrop. Both must carry an ItemDrop.
            GameObject coah = scene.GetPrefab(source);
            if (coah == null || coah.GetComponent<ItemDrop>() == null)
            {
                source = "CharredCogwheel";
                coah = scene.GetPrefab(source);
            }
            if (coah == null || coah.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: neither COAH's cogwheel (COAH_Gear) nor the game's " +
                                    "(CharredCogwheel) is in the game, the crypt cogwheel is not made.");
                return;
            }

            // The copy is created as a child of storage. Each call creates a new copy.
            GameObject prefab = UnityEngine.Object.Instantiate(coah, storage.transform, false);
            prefab.name = CryptCog;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop original = coah.GetComponent<ItemDrop>();
            // Its own data and its own name, so the source cogwheel is left untouched.
            drop.m_itemData = original.m_itemData.Clone();
            ItemDrop.ItemData.SharedData shared =
                (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(original.m_itemData.m_shared, null);
            shared.m_name = Host.T("Crypt cogwheel");
            shared.m_description = Host.T("An old cogwheel from the crypt's vault. It fits the mechanism of the crypt's lift, and nothing else.");
            drop.m_itemData.m_shared = shared;
            // Points the drop prefab at the new cogwheel, so dropping it spawns this item.
            drop.m_itemData.m_dropPrefab = prefab;

            // Registered under its name hash, so the scene can spawn it by name.
            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);
            named[CryptCog.GetStableHashCode()] = prefab;
            // List.Contains compares by reference, so this only avoids adding the same object
            // twice.
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            // Set only after the scene knows the prefab. AddCog then puts it into ObjectDB, or
            // does nothing if ObjectDB does not exist yet.
            cog = prefab;
            AddCog(ObjectDB.instance);

            Host.Log.LogInfo($"IT dung: the crypt cogwheel ({CryptCog}) is made from {source}.");
        }

        /// <summary>
        /// Adds the mod's gear to ObjectDB and refreshes its registers when anything new
        /// was added. Idempotent: safe to call again after the items are already in.
        /// </summary>
        internal static void AddCog(ObjectDB db)
        {
            // Before ObjectDB exists, or while its item list is null, nothing is added. A later
            // call can add the items then.
            if (db == null || db.m_items == null)
            {
                return;
            }
            bool changed = false;
            // Gathers the cogwheel, the three trophies, the two Draugmar prefabs and the Creatures
            // and Trophies lists into one array. Null entries are skipped. The Contains check
            // stops a second call from adding duplicates, and then changed stays false.
            foreach (GameObject mine in new[] { cog, trophy, mireTrophy, wraithTrophy, Draugmar.SwordPrefab, Draugmar.MacePrefab }
                .Concat(Creatures.ItemPrefabs).Concat(Trophies.Prefabs).ToArray())
            {
                if (mine != null && !db.m_items.Contains(mine))
                {
                    db.m_items.Add(mine);
                    changed = true;
                }
            }

            // Registers are rebuilt only when at least one prefab was added. A repeated call with
            // nothing new returns here.
            if (!changed)
            {
                return;
            }
            try
            {
                // UpdateRegisters is found by reflection. If it is not found, ?. skips the call.
                // An exception thrown inside it arrives wrapped, is caught and is logged by
                // message. The prefabs added above stay in m_items either way.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            }
            catch (Exception e)
            {
                Host.Log.LogError("IT dung: ObjectDB.UpdateRegisters failed: " + e.Message);
            }
        }

        /// <summary>
        /// Withdraws the mod's gear from ObjectDB and forgets the prefabs made for this
        /// session.
        /// </summary>
        internal static void ReleaseCog()
        {
            // Uses the same set as AddCog. Each prefab is removed from ObjectDB.instance when that
            // exists; if it does not, nothing is removed, but the references below are still
            // dropped.
            foreach (GameObject mine in new[] { cog, trophy, mireTrophy, wraithTrophy, Draugmar.SwordPrefab, Draugmar.MacePrefab }
                .Concat(Creatures.ItemPrefabs).Concat(Trophies.Prefabs).ToArray())
            {
                if (mine != null && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                {
                    ObjectDB.instance.m_items.Remove(mine);
                }
            }

            // After this, AddCog finds nothing to add until the Register methods fill these fields
            // and lists again.
            cog = null;
            trophy = null;
            mireTrophy = null;
            wraithTrophy = null;
            Draugmar.SwordPrefab = null;
            Draugmar.MacePrefab = null;
            Creatures.ItemPrefabs.Clear();
            Trophies.Prefabs.Clear();
        }

        // -------------------------------------------------- the crypt's chest

        /// <summary>
        /// The crypt's reward chest, cloned from the game's own forest-crypt treasure chest
        /// and made 4 x 3, dressed as a dragon chest and filled on its own.
        /// </summary>
        internal static void RegisterChest(ZNetScene scene, GameObject storage)
        {
            // The game's forest-crypt treasure chest is the source; it must carry a Container.
            GameObject crypt = scene.GetPrefab("TreasureChest_forestcrypt");
            if (crypt == null || crypt.GetComponent<Container>() == null)
            {
                Host.Log.LogWarning("IT dung: TreasureChest_forestcrypt is not in the game, " +
                                    "the crypt chest is not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            GameObject prefab = UnityEngine.Object.Instantiate(crypt, storage.transform, false);
            prefab.name = CryptChest;
            Container container = prefab.GetComponent<Container>();
            // 4 × 3 gives the chest 12 slots.
            container.m_width = 4;
            container.m_height = 3;

            // Dressing comes first, and it may give up without changes. Either way the chest still
            // gets its ChestFiller and its scene registration.
            DressChest(prefab);
            prefab.AddComponent<ChestFiller>();

            named[CryptChest.GetStableHashCode()] = prefab;
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }

            Host.Log.LogInfo($"IT dung: the crypt chest ({CryptChest}, 4 x 3) is made.");
        }

        /// <summary>
        /// Swaps the chest's base and lid meshes for the dragon chest model, with one
        /// shared material carrying its texture.
        /// </summary>
        private static void DressChest(GameObject chest)
        {
            // All three child transforms, three meshes and the texture must be present. DressChest
            // returns before touching anything if any is missing, so the chest is never left
            // half-swapped.
            Transform baseT = chest.transform.Find("New/stonechest");
            Transform closed = chest.transform.Find("New/stonechesttop_closed");
            Transform open = chest.transform.Find("New/stonechesttop_open");
            Mesh baseMesh = Models.Mesh("dragon_chest_base");
            Mesh lidMesh = Models.Mesh("dragon_chest_lid");
            Mesh openMesh = Models.Mesh("dragon_chest_lidopen");
            Texture2D skin = Models.SmoothTexture("dragon_chest");
            if (baseT == null || closed == null || open == null || baseMesh == null
                || lidMesh == null || openMesh == null || skin == null)
            {
                Host.Log.LogWarning("IT dung: the dragon chest model is not complete, " +
                                    "the reward chest keeps the game's stone look.");
                return;
            }

            // A new material built from the base renderer's shared material, so the edits below do
            // not change the game's stone-chest material. One instance is then shared by the base
            // and both lids.
            Material material = new Material(baseT.GetComponent<MeshRenderer>().sharedMaterial)
            {
                name = "IT dung dragon chest"
            };
            material.SetTexture("_MainTex", skin);
            // A scale of 1 and an offset of 0 map the whole texture once over the meshes' UVs.
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            // The source's bump, gloss and emission maps are dropped: the texture carries
            // all the relief.
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            {
                if (material.HasProperty(map))
                {
                    material.SetTexture(map, null);
                }
            }
            // Standard shaders switch the maps on with a shader keyword, not just by the slot.
            foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" })
            {
                material.DisableKeyword(keyword);
            }
            // A white tint shows the texture's own colours. HasProperty skips whichever of the two
            // colour names the shader lacks.
            foreach (string prop in new[] { "_Color", "_BaseColor" })
            {
                if (material.HasProperty(prop))
                {
                    material.SetColor(prop, Color.white);
                }
            }

            foreach (var pair in new[]
            {
                new KeyValuePair<Transform, Mesh>(baseT, baseMesh),
                new KeyValuePair<Transform, Mesh>(closed, lidMesh),
                new KeyValuePair<Transform, Mesh>(open, openMesh)
            })
            {
                Transform t = pair.Key;
                t.localPosition = Vector3.zero;   // each mesh on its own axis, no offsets
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                // Each of the three children is expected to carry a MeshFilter and a MeshRenderer,
                // like the base's renderer used for the material above.
                t.GetComponent<MeshFilter>().sharedMesh = pair.Value;
                t.GetComponent<MeshRenderer>().sharedMaterial = material;
            }

            MeshCollider blocker = baseT.GetComponent<MeshCollider>();
            if (blocker != null)
            {
                // The base's collider takes the new base mesh. convex false makes it collide
                // against the exact shape rather than its convex hull.
                blocker.sharedMesh = baseMesh;
                blocker.convex = false;
            }

            // The LOD bounds are recomputed for the new meshes.
            LODGroup lod = chest.GetComponentInChildren<LODGroup>(true);
            if (lod != null)
            {
                // Recalculated because the LOD group's bounds still describe the stone chest's
                // meshes.
                lod.RecalculateBounds();
            }
        }

        /// <summary>
        /// Makes the swamp crypt's Colossus from the Abomination. The trophy is made first, because
        /// the creature's drop entries are pointed at it.
        /// </summary>
        internal static void RegisterMire(ZNetScene scene, GameObject storage)
        {
            // Cleared first, so a failed lookup leaves no trophy from an earlier call for AddCog
            // to add.
            mireTrophy = null;
            GameObject source = scene.GetPrefab("Abomination");
            GameObject originalTrophy = scene.GetPrefab("TrophyAbomination");
            if (source == null || originalTrophy == null || originalTrophy.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Abomination or its trophy is not in the game, " +
                                    "the swamp crypt's Colossus is not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            // Its own trophy, cloned from the Abomination's.
            GameObject thisTrophy = UnityEngine.Object.Instantiate(originalTrophy, storage.transform, false);
            thisTrophy.name = MireTrophy;
            ItemDrop trophyDrop = thisTrophy.GetComponent<ItemDrop>();
            ItemDrop original = originalTrophy.GetComponent<ItemDrop>();
            // Same pattern as the cogwheel: a cloned ItemData, plus a MemberwiseClone of
            // SharedData so that renaming leaves the Abomination's trophy as it was.
            trophyDrop.m_itemData = original.m_itemData.Clone();
            ItemDrop.ItemData.SharedData trophyShared =
                (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(original.m_itemData.m_shared, null);
            trophyShared.m_name = Host.T("Mirebound Colossus trophy");
            trophyShared.m_description = Host.T("The head of the thing that rose out of the swamp crypt's floor.");
            trophyDrop.m_itemData.m_shared = trophyShared;
            trophyDrop.m_itemData.m_dropPrefab = thisTrophy;
            named[MireTrophy.GetStableHashCode()] = thisTrophy;
            if (!scene.m_prefabs.Contains(thisTrophy))
            {
                scene.m_prefabs.Add(thisTrophy);
            }
            mireTrophy = thisTrophy;
            Trophies.Colossus(thisTrophy);

            GameObject colossus = UnityEngine.Object.Instantiate(source, storage.transform, false);
            colossus.name = Mire;
            Character character = colossus.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Host.T("Mirebound Colossus");
                // Emptied, so the copy carries neither the source's defeat key nor its boss-event
                // name.
                character.m_defeatSetGlobalKey = "";
                character.m_bossEvent = "";
                // 1800 replaces the donor's health.
                character.m_health = 1800f;
            }

            // The Abomination's drops that name its own trophy are given over to this one.
            CharacterDrop drops = colossus.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // Only entries whose prefab is named TrophyAbomination are changed. Each becomes a
                // certain drop of exactly one new trophy. All other drops keep the Abomination's
                // settings.
                foreach (CharacterDrop.Drop entry in drops.m_drops)
                {
                    if (entry.m_prefab != null && entry.m_prefab.name == "TrophyAbomination")
                    {
                        entry.m_prefab = thisTrophy;
                        entry.m_chance = 1f;
                        entry.m_amountMin = 1;
                        entry.m_amountMax = 1;
                    }
                }
            }

            named[Mire.GetStableHashCode()] = colossus;
            if (!scene.m_prefabs.Contains(colossus))
            {
                scene.m_prefabs.Add(colossus);
            }
            // The trophy was added above: make the catalogue current.
            AddCog(ObjectDB.instance);

            Host.Log.LogInfo($"IT dung: the Mirebound Colossus ({Mire}, from Abomination) and its trophy ({MireTrophy}) are made.");
        }

        /// <summary>
        /// Makes the three brothers through the local make lambda. Each brother's donor is a game
        /// creature, replaced by the Draugr when that donor or its look cannot be loaded.
        /// </summary>
        internal static void RegisterBrothers(ZNetScene scene, GameObject storage)
        {
            // The Draugr is needed even when every donor exists. Without it, none of the three
            // brothers is made.
            GameObject fallback = scene.GetPrefab("Draugr");
            if (fallback == null || fallback.GetComponent<Character>() == null)
            {
                Host.Log.LogWarning("IT dung: the Draugr is not in the game, the three brothers are not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            // Each brother is cloned from its donor, or from the Draugr when the donor or
            // its look is missing.
            Action<string, string, float, float, Type, string, string> make =
                (prefabName, display, health, speed, brain, donorName, look) =>
                {
                    // The fallback is used when the donor is missing, lacks a Character, or
                    // SkinData.Load finds no data for the look. The last case switches to the
                    // Draugr even when the donor itself exists.
                    GameObject donor = scene.GetPrefab(donorName);
                    if (donor == null || donor.GetComponent<Character>() == null || SkinData.Load(look) == null)
                    {
                        donor = fallback;
                    }
                    GameObject brother = UnityEngine.Object.Instantiate(donor, storage.transform, false);
                    brother.name = prefabName;
                    Character character = brother.GetComponent<Character>();
                    character.m_name = Host.T(display);
                    character.m_defeatSetGlobalKey = "";
                    character.m_bossEvent = "";
                    // Run speed equals speed, and walk speed is 0.6 × speed: 6.4 → 3.84 for the
                    // Ghoul, 4.8 → 2.88 for the Seer and 5.4 → 3.24 for the Delver.
                    character.m_health = health;
                    character.m_faction = Character.Faction.Undead;
                    character.m_speed = speed;
                    character.m_runSpeed = speed;
                    character.m_walkSpeed = speed * 0.6f;
                    // Only poison changes, to immune. Every other modifier keeps the donor's
                    // value.
                    HitData.DamageModifiers dmgMods = character.m_damageModifiers;
                    dmgMods.m_poison = HitData.DamageModifier.Immune;
                    character.m_damageModifiers = dmgMods;
                    CharacterDrop drops = brother.GetComponent<CharacterDrop>();
                    if (drops != null)
                    {
                        // An empty list means the brothers drop nothing.
                        drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
                    }
                    // The donor's ragdoll is taken out of its death effects.
                    if (character.m_deathEffects != null && character.m_deathEffects.m_effectPrefabs != null)
                    {
                        // Keeps each effect whose prefab name does not contain "ragdoll" in any
                        // letter case; a prefab named "X_Ragdoll" is dropped, for example. Null
                        // entries and entries without a prefab are dropped as well.
                        System.Collections.Generic.List<EffectList.EffectData> keep =
                            new System.Collections.Generic.List<EffectList.EffectData>();
                        foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                        {
                            if (effect != null && effect.m_prefab != null
                                && effect.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll",
                                       System.StringComparison.Ordinal) < 0)
                            {
                                keep.Add(effect);
                            }
                        }
                        character.m_deathEffects.m_effectPrefabs = keep.ToArray();
                    }
                    // A donor other than the fallback gets its own look, each with its own
                    // material.
                    if (donor != fallback)
                    {
                        // Brothers built on the Draugr fallback skip this and keep the Draugr's
                        // look. Each other brother gets a new material for its look.
                        RigKit.Apply(brother, look, BrotherLook.NewMaterial(look), RigKit.Owned);
                    }
                    // The brain is added by Type, so each type passed must be a Component.
                    brother.AddComponent(brain);
                    named[prefabName.GetStableHashCode()] = brother;
                    if (!scene.m_prefabs.Contains(brother))
                    {
                        scene.m_prefabs.Add(brother);
                    }
                };

            // Arguments in order: prefab name, display name, health, speed, brain type, donor
            // prefab and look name.
            make(BroGhoul, "Ghoul Brother", 700f, 6.4f, typeof(BroGhoul), "Fenring", "horror");
            make(BroSeer, "Seer Brother", 450f, 4.8f, typeof(BroSeer), "GoblinShaman", "sentinel");
            make(BroDelver, "Delver Brother", 650f, 5.4f, typeof(BroDelver), "Fenring", "burrower");

            Host.Log.LogInfo($"IT dung: the three brothers ({BroGhoul}, {BroSeer}, {BroDelver}) " +
                             "are made, on the skeletons of the Fenring and the Fuling shaman.");
        }

        /// <summary>
        /// The Skeleton Warrior: a Skeleton donor (the Draugr when there is none) with fire
        /// and poison immunity, its own look and the BroWarrior brain. It drops nothing.
        /// </summary>
        internal static void RegisterWarrior(ZNetScene scene, GameObject storage)
        {
            // The Skeleton is the donor, with the Draugr used only when no Skeleton prefab is
            // found.
            GameObject donor = scene.GetPrefab("Skeleton") ?? scene.GetPrefab("Draugr");
            if (donor == null || donor.GetComponent<Character>() == null)
            {
                Host.Log.LogWarning("IT dung: no Skeleton in the game, the Skeleton Warrior is not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            GameObject warrior = UnityEngine.Object.Instantiate(donor, storage.transform, false);
            warrior.name = Warrior;
            Character character = warrior.GetComponent<Character>();
            character.m_name = Host.T("Draugmar the Hollow Knight");
            character.m_defeatSetGlobalKey = "";
            character.m_bossEvent = "";
            character.m_health = 1200f;
            character.m_speed = 4.4f;
            character.m_runSpeed = 4.4f;
            // The donor's walk speed is kept unless it is above 4.4, so walking never outpaces the
            // 4.4 run speed.
            character.m_walkSpeed = Mathf.Min(character.m_walkSpeed, 4.4f);
            HitData.DamageModifiers mods = character.m_damageModifiers;
            mods.m_fire = HitData.DamageModifier.Immune;
            mods.m_poison = HitData.DamageModifier.Immune;
            // Immune to fire and poison, weak to blunt and resistant to pierce. Other damage types
            // keep the donor's values.
            mods.m_blunt = HitData.DamageModifier.Weak;
            mods.m_pierce = HitData.DamageModifier.Resistant;
            character.m_damageModifiers = mods;
            CharacterDrop drops = warrior.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
            }
            // The donor's ragdoll is taken out of its death effects.
            if (character.m_deathEffects != null && character.m_deathEffects.m_effectPrefabs != null)
            {
                System.Collections.Generic.List<EffectList.EffectData> keep =
                    new System.Collections.Generic.List<EffectList.EffectData>();
                foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                {
                    if (effect != null && effect.m_prefab != null
                        && effect.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll",
                               System.StringComparison.Ordinal) < 0)
                    {
                        keep.Add(effect);
                    }
                }
                character.m_deathEffects.m_effectPrefabs = keep.ToArray();
            }
            // The whole rig themed with its own material instance.
            RigKit.Apply(warrior, "warrior", BrotherLook.NewMaterial("warrior"), RigKit.Owned);
            warrior.AddComponent<BroWarrior>();
            named[Warrior.GetStableHashCode()] = warrior;
            if (!scene.m_prefabs.Contains(warrior))
            {
                scene.m_prefabs.Add(warrior);
            }

            Host.Log.LogInfo($"IT dung: the Skeleton Warrior ({Warrior}, from {donor.name}) is made.");
        }

        /// <summary>
        /// Makes the Mire Wraith from the game's Wraith. Its trophy is made first so the drop list
        /// can refer to it. The phantom body is built for MireWraith's vanish.
        /// </summary>
        internal static void RegisterWraith(ZNetScene scene, GameObject storage)
        {
            // Cleared first for the same reason as the other trophies: a failed lookup must not
            // leave an older trophy for AddCog.
            wraithTrophy = null;
            GameObject source = scene.GetPrefab("Wraith");
            GameObject originalTrophy = scene.GetPrefab("TrophyWraith");
            if (source == null || originalTrophy == null || originalTrophy.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Wraith or its trophy is not in the game, " +
                                    "the Mire Wraith is not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            // Its own trophy, cloned from the Wraith's.
            GameObject thisTrophy = UnityEngine.Object.Instantiate(originalTrophy, storage.transform, false);
            thisTrophy.name = WraithTrophy;
            ItemDrop trophyDrop = thisTrophy.GetComponent<ItemDrop>();
            ItemDrop original = originalTrophy.GetComponent<ItemDrop>();
            trophyDrop.m_itemData = original.m_itemData.Clone();
            ItemDrop.ItemData.SharedData trophyShared =
                (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(original.m_itemData.m_shared, null);
            trophyShared.m_name = Host.T("Mire Wraith trophy");
            trophyShared.m_description = Host.T("What is left of the thing that hunted through the swamp crypt: a hood with nothing in it.");
            trophyDrop.m_itemData.m_shared = trophyShared;
            trophyDrop.m_itemData.m_dropPrefab = thisTrophy;
            named[WraithTrophy.GetStableHashCode()] = thisTrophy;
            if (!scene.m_prefabs.Contains(thisTrophy))
            {
                scene.m_prefabs.Add(thisTrophy);
            }
            wraithTrophy = thisTrophy;

            GameObject wraith = UnityEngine.Object.Instantiate(source, storage.transform, false);
            wraith.name = Wraith;
            Character character = wraith.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Host.T("Mire Wraith");
                character.m_defeatSetGlobalKey = "";
                character.m_bossEvent = "";
                character.m_health = 1800f;
                HitData.DamageModifiers mods = character.m_damageModifiers;
                // Physical damage goes back to normal, and frost and poison become immune. Every
                // other type keeps the Wraith's value.
                mods.m_blunt = HitData.DamageModifier.Normal;
                mods.m_slash = HitData.DamageModifier.Normal;
                mods.m_pierce = HitData.DamageModifier.Normal;
                mods.m_frost = HitData.DamageModifier.Immune;
                mods.m_poison = HitData.DamageModifier.Immune;
                character.m_damageModifiers = mods;
            }

            // Its only drop is its own trophy.
            CharacterDrop drops = wraith.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // Replaces the whole drop list with one certain trophy. m_levelMultiplier false
                // keeps the count at 1 for higher-level wraiths.
                drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop
                    {
                        m_prefab = thisTrophy,
                        m_amountMin = 1,
                        m_amountMax = 1,
                        m_chance = 1f,
                        m_onePerPlayer = false,
                        m_levelMultiplier = false
                    }
                };
            }

            // Its own ghostly look, then the phantom body for its vanish.
            RigKit.Apply(wraith, "ghost", WraithLook.NewMaterial(), RigKit.Owned);
            // The phantom is built from the untouched source Wraith, not from the modified copy,
            // and gets its own ghost material.
            MakePhantomBody(source, storage);
            wraith.AddComponent<MireWraith>();

            named[Wraith.GetStableHashCode()] = wraith;
            if (!scene.m_prefabs.Contains(wraith))
            {
                scene.m_prefabs.Add(wraith);
            }
            // The trophy was added above: make the catalogue current.
            AddCog(ObjectDB.instance);

            Host.Log.LogInfo($"IT dung: the Mire Wraith ({Wraith}, from Wraith) and its trophy ({WraithTrophy}) are made.");
        }

        /// <summary>
        /// The vanish's phantom body: the donor's rig with every network, physics and
        /// script part cut away, so what is copied out is a pure cosmetic shell.
        /// </summary>
        private static void MakePhantomBody(GameObject source, GameObject storage)
        {
            // Reset first, so MireWraith sees null unless a new phantom is fully built below.
            MireWraith.PhantomPrefab = null;
            GameObject phantom = UnityEngine.Object.Instantiate(source, storage.transform, false);
            phantom.name = Host.Id("TD_WraithPhantomBody");

            // The components that depend on others go before the network identity.
            foreach (Type gone in new[] { typeof(CharacterAnimEvent), typeof(FootStep),
                typeof(VisEquipment), typeof(MonsterAI), typeof(CharacterDrop),
                typeof(ZSyncAnimation), typeof(ZSyncTransform), typeof(Humanoid), typeof(ZNetView) })
            {
                foreach (Component part in phantom.GetComponentsInChildren(gone, true))
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }
            // Only the root's Rigidbody is removed, after the scripts that might use it are gone.
            Rigidbody body = phantom.GetComponent<Rigidbody>();
            if (body != null)
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            foreach (Collider collider in phantom.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            // Removes any remaining MonoBehaviour, including ones not listed above. Animators and
            // renderers are not MonoBehaviours, so the rig can still be seen and animated.
            foreach (MonoBehaviour script in phantom.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script != null)
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }

            // The phantom is published only when RigKit.Apply returns something. Otherwise the
            // shell is destroyed, at the end of the frame rather than at once.
            if (RigKit.Apply(phantom, "ghost", WraithLook.NewMaterial(), RigKit.Owned) != null)
            {
                MireWraith.PhantomPrefab = phantom;
            }
            else
            {
                UnityEngine.Object.Destroy(phantom);
            }
        }

        /// <summary>
        /// The crypt's warden: a copy of Hildir's skeleton boss with its own name, health
        /// and an enlarged trophy of its own as its only drop.
        /// </summary>
        internal static void RegisterWarden(ZNetScene scene, GameObject storage)
        {
            // Makes the crypt warden from Hildir's skeleton boss, with an enlarged trophy as its
            // only drop. The trophy is cleared first so a failed lookup leaves nothing stale for
            // AddCog.
            trophy = null;
            GameObject source = scene.GetPrefab("Skeleton_Hildir");
            GameObject originalWardenTrophy = scene.GetPrefab("TrophySkeletonHildir");
            if (source == null || originalWardenTrophy == null || originalWardenTrophy.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Skeleton_Hildir or its trophy is not in the game, " +
                                    "the crypt warden is not made.");
                return;
            }

            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var named = (System.Collections.Generic.Dictionary<int, GameObject>)namedField.GetValue(scene);

            GameObject thisTrophy = UnityEngine.Object.Instantiate(originalWardenTrophy, storage.transform, false);
            thisTrophy.name = WardenTrophy;
            ItemDrop trophyDrop = thisTrophy.GetComponent<ItemDrop>();
            ItemDrop original = originalWardenTrophy.GetComponent<ItemDrop>();
            trophyDrop.m_itemData = original.m_itemData.Clone();
            ItemDrop.ItemData.SharedData trophyShared =
                (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone")
                    .Invoke(original.m_itemData.m_shared, null);
            trophyShared.m_name = Host.T("Crypt Warden trophy");
            trophyShared.m_description = Host.T("The burnt skull of the crypt's warden. It is still warm.");
            trophyDrop.m_itemData.m_shared = trophyShared;
            trophyDrop.m_itemData.m_dropPrefab = thisTrophy;
            named[WardenTrophy.GetStableHashCode()] = thisTrophy;
            if (!scene.m_prefabs.Contains(thisTrophy))
            {
                scene.m_prefabs.Add(thisTrophy);
            }
            trophy = thisTrophy;
            // Passes a factor of 3 to Trophies.Enlarge, on the warden's own trophy only.
            Trophies.Enlarge(thisTrophy, 3f);

            GameObject warden = UnityEngine.Object.Instantiate(source, storage.transform, false);
            warden.name = Warden;
            Character character = warden.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Host.T("Crypt Warden");
                character.m_defeatSetGlobalKey = "";
                character.m_bossEvent = "";
                // 900 health replaces the donor's value. The defeat key and boss event are emptied
                // as for the other creatures.
                character.m_health = 900f;
            }

            // Its only drop is its own trophy.
            CharacterDrop drops = warden.GetComponent<CharacterDrop>();
            if (drops != null)
            {
                // Replaces the donor's drops with one certain trophy, so the source's own loot
                // does not carry over.
                drops.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop
                    {
                        m_prefab = thisTrophy,
                        m_amountMin = 1,
                        m_amountMax = 1,
                        m_chance = 1f,
                        m_onePerPlayer = false,
                        m_levelMultiplier = false
                    }
                };
            }
            named[Warden.GetStableHashCode()] = warden;
            if (!scene.m_prefabs.Contains(warden))
            {
                scene.m_prefabs.Add(warden);
            }
            // The trophy was added above: make the catalogue current.
            AddCog(ObjectDB.instance);

            Host.Log.LogInfo($"IT dung: the crypt warden ({Warden}, from Skeleton_Hildir) and its trophy ({WardenTrophy}) are made.");
        }

        /// <summary>
        /// Reads a PNG embedded in the assembly and turns it into a centred sprite at 100 pixels
        /// per unit. It returns null when the resource is not found.
        /// </summary>
        private static Sprite Icon()
        {
            const string resource = "ImmersiveTrader.Dungeons.assets.icon_rope.png";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    // The 2 × 2 size only seeds the texture; LoadImage resizes it to the image's
                    // own size. Mipmaps are off.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "IT dung rope icon" };
                    ImageConversion.LoadImage(texture, ms.ToArray());
                    // The rect covers the whole loaded texture, and the pivot (0.5, 0.5) is its
                    // centre.
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }

    }
}
