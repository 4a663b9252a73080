/*
 * Builds the crypt's items and creatures by copying prefabs that are already in the game. Register
 * runs once, when the base prefabs become available, and makes the rope and then the key through
 * Jotunn's managers. The methods that take a ZNetScene work differently: each instantiates a donor
 * under the storage object, renames and retunes the copy, and writes it straight into the scene's
 * name-hash map and prefab list. The cogwheel and the three trophies are kept in static fields, so
 * AddCog can list them with ObjectDB and ReleaseCog can remove them between runs. Each trophy is
 * made before its creature so that the creature's drop can point at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// The crypt's own items and creatures: the rope and the crypt key
    /// registered as items, and at run time the cogwheel, the chest, the
    /// warden, the Colossus, the three brothers, the warrior and the wraith,
    /// each cloned from a prefab already in the game.
    /// </summary>
    internal static class Items
    {
        /// <summary>
        /// Prefab names double as lookup keys: the run-time copies are stored in ZNetScene under
        /// the stable hash of these strings.
        /// </summary>
        internal const string Rope = "ITD_Rope";
        internal const string CryptKey = "ITD_CryptKey";
        internal const string CryptCog = "ITD_CryptCog";
        /// <summary>
        /// Set by RegisterCog only after the copy is complete. It stays null when the donor gear is
        /// missing, and AddCog and ReleaseCog both skip null entries.
        /// </summary>
        static GameObject cog;

        /// <summary>List the run-time items with ObjectDB, then rebuild its
        /// registers if anything was added.</summary>
        internal static void AddCog(ObjectDB db)
        {
            // An ObjectDB that is missing or not yet filled is left alone. The items are listed on
            // a later call instead.
            if (db == null || db.m_items == null) return;
            bool changed = false;
            // The four slots are filled by different Register methods. Each caller therefore adds
            // whatever is set so far, and the Contains check keeps an item from being listed twice
            // when several callers run in turn.
            foreach (GameObject g in new GameObject[] { cog, trophy, mireTrophy, wraithTrophy })
                if (g != null && !db.m_items.Contains(g)) { db.m_items.Add(g); changed = true; }
            // The registers are rebuilt only when the list really grew. Repeated calls after the
            // first therefore cost only the Contains checks.
            if (!changed) return;
            try
            {
                // UpdateRegisters is reached through Harmony's AccessTools by name, so it is
                // called even though it is not public. Without the rebuild, the new items would
                // sit in m_items but not in the lookup tables built from it.
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so the creature registration that called this
                // still finishes.
                Host.Log.LogError("IT dung: ObjectDB.UpdateRegisters failed: " + ex.Message);
            }
        }

        /// <summary>Forget these items between dungeon runs.</summary>
        internal static void ReleaseCog()
        {
            // Each item is taken out of ObjectDB only while ObjectDB and its list exist. The
            // fields are cleared below in every case, so the next run starts empty.
            foreach (GameObject g in new GameObject[] { cog, trophy, mireTrophy, wraithTrophy })
                if (g != null && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                    ObjectDB.instance.m_items.Remove(g);
            cog = null;
            trophy = null;
            mireTrophy = null;
            wraithTrophy = null;
        }
        /// <summary>
        /// The warden's prefab name; RegisterWarden stores its copy of Skeleton_Hildir under this.
        /// </summary>
        internal const string Warden = "ITD_CryptWarden";
        internal const string WardenTrophy = "ITD_TrophyCryptWarden";
        /// <summary>
        /// Set by RegisterWarden once the trophy copy is complete. It is cleared at the start of
        /// that method, so a failed run does not leave an older trophy behind.
        /// </summary>
        static GameObject trophy;
        internal const string CryptChest = "ITD_CryptChest";
        internal const string Mire = "ITD_CryptWarden_Mire";
        internal const string MireTrophy = "ITD_TrophyMire";
        /// <summary>
        /// Set by RegisterMire and read by AddCog. It is null until the Abomination's trophy has
        /// been copied.
        /// </summary>
        static GameObject mireTrophy;
        internal const string BroSeer = "ITD_CryptWarden_BroSeer";
        internal const string BroGhoul = "ITD_CryptWarden_BroGhoul";
        internal const string BroDelver = "ITD_CryptWarden_BroDelver";
        internal const string Warrior = "ITD_CryptWarden_Warrior";
        internal const string Wraith = "ITD_CryptWarden_Wraith";
        internal const string WraithTrophy = "ITD_TrophyWraith";
        /// <summary>
        /// Set by RegisterWraith and read by AddCog. It is null when the Wraith or its trophy is
        /// missing.
        /// </summary>
        static GameObject wraithTrophy;

        /// <summary>The colour of the light a dropped rope or key gives off.</summary>
        internal static readonly Color GlowColor = new Color(1f, 0.18f, 0.12f);

        /// <summary>
        /// Runs once: it unsubscribes itself first, then makes the rope from the Chain item and
        /// finally calls RegisterKey. An exception while making the rope is caught and logged, and
        /// the method then still goes on to the key.
        /// </summary>
        internal static void Register()
        {
            try
            {
                // Taking the handler off before anything else means a later raise of the event
                // does not register the rope and key a second time.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                BrotherLook.RegisterEffects();

                // Chain is the rope's donor; the stone wall is only read for its material.
                GameObject chain = PrefabManager.Instance.GetPrefab("Chain");
                GameObject brick = PrefabManager.Instance.GetPrefab("stone_wall_2x1");
                // The rope needs an ItemDrop to copy. This return leaves the whole method, the
                // call to RegisterKey below included.
                if (chain == null || chain.GetComponent<ItemDrop>() == null)
                {
                    Host.Log.LogWarning("IT dung: no Chain item to copy, the rope is not made.");
                    return;
                }

                // The stone wall's material, kept as the template for the dungeon's models.
                if (brick != null)
                    foreach (Renderer r in brick.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in r.sharedMaterials)
                            if (m != null && Models.Template == null
                                && m.name.Replace(" (Instance)", "") == "stone_mat") Models.Template = m;

                // ---- the rope: a coil of rope, thrown to cross a gap ----
                GameObject rope = PrefabManager.Instance.CreateClonedPrefab(Rope, chain);
                // The clone's ItemDrop still points at the Chain's item data, so it is replaced
                // below.
                ItemDrop ropeDrop = rope.GetComponent<ItemDrop>();
                // The new SharedData is filled field by field from the Chain's, public and private
                // alike. The rope thereby starts as an exact copy, and the edits that follow
                // change only the rope, never the Chain item that shares the original object.
                ItemDrop.ItemData.SharedData ropeData = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    f.SetValue(ropeData, f.GetValue(chain.GetComponent<ItemDrop>().m_itemData.m_shared));
                // A fresh ItemData whose drop prefab is the rope itself. Dropping a stack then
                // spawns a rope, not a chain.
                ropeDrop.m_itemData = new ItemDrop.ItemData { m_shared = ropeData, m_dropPrefab = rope };
                ropeData.m_name = Host.T("Rope");
                ropeData.m_description = Host.T("A coil of old, stiff rope. Something with a good throw could use it to cross a gap.");
                ropeData.m_itemType = ItemDrop.ItemData.ItemType.Material;
                // Up to ten ropes share a slot, at half a unit of weight each, so a full stack
                // weighs 5.
                ropeData.m_maxStackSize = 10;
                ropeData.m_weight = 0.5f;
                ropeData.m_value = 0;
                ropeData.m_questItem = false;
                // When the embedded icon cannot be loaded, the rope keeps the Chain's copied
                // icons.
                Sprite icon = Icon();
                if (icon != null) ropeData.m_icons = new Sprite[] { icon };

                // The model: the rope mesh in its own material, and the
                // collider fitted to the mesh.
                Transform ropeModel = rope.transform.Find("model");
                // The model edits run only when both the child called model and the rope mesh
                // exist. Otherwise the Chain's own model stays.
                Mesh ropeMesh = Models.Mesh("rope");
                if (ropeModel != null && ropeMesh != null)
                {
                    MeshFilter mf = ropeModel.GetComponent<MeshFilter>();
                    MeshRenderer mr = ropeModel.GetComponent<MeshRenderer>();
                    if (mf != null) mf.sharedMesh = ropeMesh;
                    if (mr != null) mr.sharedMaterial = Models.Material("rope");
                    // The scale, position and rotation are reset so that the mesh's local bounds
                    // line up with the transform. The collider taken from those bounds just below
                    // then wraps the mesh exactly.
                    ropeModel.localScale = Vector3.one;
                    ropeModel.localPosition = new Vector3(0f, 0f, 0f);
                    ropeModel.localRotation = Quaternion.identity;
                    BoxCollider bc = ropeModel.GetComponent<BoxCollider>();
                    if (bc != null)
                    {
                        bc.center = ropeMesh.bounds.center;
                        bc.size = ropeMesh.bounds.size;
                    }
                }
                // The glow is added before registration, so every dropped rope carries it.
                AddGlow(rope);

                // The false argument is passed on to Jotunn's CustomItem; the result of AddItem is
                // only logged.
                if (!ItemManager.Instance.AddItem(new CustomItem(rope, false)))
                    Host.Log.LogWarning("IT dung: the rope item was rejected.");
                else
                    Host.Log.LogInfo("IT dung: the rope item (" + Rope + ") is registered.");
            }
            catch (Exception ex)
            {
                Host.Log.LogError("IT dung rope item failed: " + ex);
            }
            // Reached after the rope is registered or after an exception in it, but not after the
            // early return for a missing Chain.
            RegisterKey();
        }

        /// <summary>The crypt key: a clone of Valheim's own CryptKey under the
        /// crypt's name, for a barred door in the crypt.</summary>
        static void RegisterKey()
        {
            // The same copy pattern as the rope: the clone gets its own SharedData, copied field
            // by field through reflection, before its name and text change.
            try
            {
                GameObject donor = PrefabManager.Instance.GetPrefab("CryptKey");
                if (donor == null || donor.GetComponent<ItemDrop>() == null)
                {
                    Host.Log.LogWarning("IT dung: no CryptKey item to copy, the crypt key is not made.");
                    return;
                }
                GameObject key = PrefabManager.Instance.CreateClonedPrefab(CryptKey, donor);
                ItemDrop keyDrop = key.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData data = new ItemDrop.ItemData.SharedData();
                foreach (FieldInfo f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    f.SetValue(data, f.GetValue(donor.GetComponent<ItemDrop>().m_itemData.m_shared));
                keyDrop.m_itemData = new ItemDrop.ItemData { m_shared = data, m_dropPrefab = key };
                data.m_name = Host.T("Crypt key");
                data.m_description = Host.T("A heavy iron key, cold to the touch. It fits a barred door somewhere in this crypt.");
                // One key per slot, and no trade value.
                data.m_maxStackSize = 1;
                data.m_value = 0;
                // With auto-pickup off, the key stays where it lies until the player picks it up
                // by hand.
                keyDrop.m_autoPickup = false; // it must be carried to the door, not vanish on touch
                // A strength of 1.8 gives a light range of 3 × √1.8 ≈ 4.02 and an intensity of 0.4
                // × 1.8 = 0.72, against 3 and 0.4 for the rope's default strength of 1.
                AddGlow(key, 1.8f); // the red crypt colour, so it is seen against a wall
                if (!ItemManager.Instance.AddItem(new CustomItem(key, false)))
                    Host.Log.LogWarning("IT dung: the crypt key was rejected.");
                else Host.Log.LogInfo("IT dung: the crypt key (" + CryptKey + ") is registered.");
            }
            catch (Exception ex) { Host.Log.LogError("IT dung crypt key failed: " + ex); }
        }

        /// <summary>A small warm light over a dropped item, so it shows against
        /// a dark wall rather than vanishing into it.</summary>
        static void AddGlow(GameObject item, float strength = 1f)
        {
            // The glow lives on its own child object, placed 0.3 above the item's origin, so it
            // moves and is destroyed with the item.
            GameObject o = new GameObject("IT dung glow");
            o.transform.SetParent(item.transform, false);
            o.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            Light l = o.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = GlowColor;
            // The range grows with the square root of the strength, while the intensity grows
            // linearly. Doubling the strength therefore widens the light by only about 41%.
            l.range = 3f * Mathf.Sqrt(strength);
            l.intensity = 0.4f * strength;
            l.shadows = LightShadows.None;
            // a world-visible marker too, so the item shows against a dark wall
            ItemBeacon.Add(item, GlowColor, 1.1f, 3.5f * Mathf.Sqrt(strength), 0.22f * strength);
        }

        /// <summary>The crypt cogwheel: a clone of COAH's cogwheel (COAH_Gear)
        /// under the crypt's own name, for the mechanism of the crypt's lift.</summary>
        internal static void RegisterCog(ZNetScene scene, GameObject storage)
        {
            // The field is cleared first, so when the gear is missing AddCog finds no old cogwheel
            // from an earlier run.
            cog = null;
            GameObject gear = scene.GetPrefab("COAH_Gear");
            if (gear == null || gear.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: COAH's cogwheel (COAH_Gear) is not in the game, the crypt cogwheel is not made.");
                return;
            }
            // The copy is parented under the storage object rather than left loose in the scene;
            // it is then named so the hash lookups below find it.
            GameObject it = UnityEngine.Object.Instantiate(gear, storage.transform, false);
            it.name = CryptCog;
            ItemDrop id = it.GetComponent<ItemDrop>();
            ItemDrop srcDrop = gear.GetComponent<ItemDrop>();
            // The item data is cloned, and then its SharedData is copied separately with
            // MemberwiseClone. The new name and description therefore land on the copy only. The
            // copy is shallow: arrays and objects inside SharedData are still shared with the
            // donor's.
            id.m_itemData = srcDrop.m_itemData.Clone();
            ItemDrop.ItemData.SharedData data = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(srcDrop.m_itemData.m_shared, null);
            data.m_name = Host.T("Crypt cogwheel");
            data.m_description = Host.T("An old cogwheel from the crypt's vault. It fits the mechanism of the crypt's lift, and nothing else.");
            id.m_itemData.m_shared = data;
            id.m_itemData.m_dropPrefab = it;
            // ZNetScene's private name-hash map is read through reflection. A key equal to the
            // stable hash of the name is what lets the scene find this prefab when asked by name.
            var map = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);
            map[CryptCog.GetStableHashCode()] = it;
            // The Contains check keeps the prefab list free of duplicates when this runs again on
            // the same scene.
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            // The field is set before AddCog, because AddCog only lists items that are already in
            // its static fields.
            cog = it;
            AddCog(ObjectDB.instance);
            Host.Log.LogInfo("IT dung: the crypt cogwheel (" + CryptCog + ") is made from COAH_Gear.");
        }

        /// <summary>The crypt's chest, made at run time from Valheim's own
        /// TreasureChest_forestcrypt, four by three, with its loot filled in by
        /// the chest filler.</summary>
        internal static void RegisterChest(ZNetScene scene, GameObject storage)
        {
            // The chest needs a Container to resize. Without one, nothing is made.
            GameObject chest = scene.GetPrefab("TreasureChest_forestcrypt");
            if (chest == null || chest.GetComponent<Container>() == null)
            {
                Host.Log.LogWarning("IT dung: TreasureChest_forestcrypt is not in the game, the crypt chest is not made.");
                return;
            }
            var map = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);
            GameObject it = UnityEngine.Object.Instantiate(chest, storage.transform, false);
            it.name = CryptChest;
            Container c = it.GetComponent<Container>();
            // Four by three gives the chest twelve slots for its loot.
            c.m_width = 4;
            c.m_height = 3;
            // The ChestFiller component travels with every chest spawned from this prefab; the
            // loot comes from it, not from the donor chest.
            it.AddComponent<ChestFiller>();
            map[CryptChest.GetStableHashCode()] = it;
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            Host.Log.LogInfo("IT dung: the crypt chest (" + CryptChest + ", 4 x 3) is made.");
        }

        /// <summary>The swamp crypt's Colossus, made from the Abomination. Its
        /// trophy is made first so the drop can use it, then the Colossus
        /// itself, with no boss event and no global key.</summary>
        internal static void RegisterMire(ZNetScene scene, GameObject storage)
        {
            // The field is cleared first, so a missing Abomination leaves no stale trophy for
            // AddCog.
            mireTrophy = null;
            GameObject src = scene.GetPrefab("Abomination");
            GameObject trophySrc = scene.GetPrefab("TrophyAbomination");
            // The method gives up unless both the creature and a trophy carrying an ItemDrop are
            // present, so a Colossus is never made without its trophy.
            if (src == null || trophySrc == null || trophySrc.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Abomination or its trophy is not in the game, the swamp crypt's Colossus is not made.");
                return;
            }
            var map = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);

            // ---- its trophy first, so the boss can name it as a drop ----
            GameObject tr = UnityEngine.Object.Instantiate(trophySrc, storage.transform, false);
            tr.name = MireTrophy;
            ItemDrop td = tr.GetComponent<ItemDrop>();
            ItemDrop tSrc = trophySrc.GetComponent<ItemDrop>();
            // The same two-step copy as the cogwheel: the item data is cloned, then the shared
            // data is copied, so the renaming leaves the Abomination's trophy untouched.
            td.m_itemData = tSrc.m_itemData.Clone();
            ItemDrop.ItemData.SharedData td_data = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tSrc.m_itemData.m_shared, null);
            td_data.m_name = Host.T("Mirebound Colossus trophy");
            td_data.m_description = Host.T("The head of the thing that rose out of the swamp crypt's floor.");
            td.m_itemData.m_shared = td_data;
            td.m_itemData.m_dropPrefab = tr;
            map[MireTrophy.GetStableHashCode()] = tr;
            if (!scene.m_prefabs.Contains(tr)) scene.m_prefabs.Add(tr);
            mireTrophy = tr;

            // ---- the Colossus ----
            GameObject it = UnityEngine.Object.Instantiate(src, storage.transform, false);
            it.name = Mire;
            Character c = it.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Host.T("Mirebound Colossus");
                // Empty strings for the defeat key and the boss event mean no world key is set and
                // no boss event starts for this copy.
                c.m_defeatSetGlobalKey = "";
                c.m_bossEvent = "";
                // Health is set to a fixed 1800, whatever the donor had.
                c.m_health = 1800f;
            }
            // Only entries that drop the Abomination's trophy are changed. Each now drops exactly
            // one Colossus trophy, every time; all other drops are kept as they are.
            CharacterDrop drop = it.GetComponent<CharacterDrop>();
            if (drop != null)
                foreach (CharacterDrop.Drop d in drop.m_drops)
                    if (d.m_prefab != null && d.m_prefab.name == "TrophyAbomination")
                    {
                        d.m_prefab = tr;
                        d.m_chance = 1f;
                        d.m_amountMin = 1;
                        d.m_amountMax = 1;
                    }
            map[Mire.GetStableHashCode()] = it;
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            // Called after mireTrophy is set, so ObjectDB learns about the new trophy.
            AddCog(ObjectDB.instance);
            Host.Log.LogInfo("IT dung: the Mirebound Colossus (" + Mire + ", from Abomination) and its trophy (" + MireTrophy + ") are made.");
        }

        /// <summary>The three brothers of the crypt: undead, no loot, each
        /// cloned from the creature named for him (the Draugr if that one or
        /// his look is missing), with his own brain on top.</summary>
        internal static void RegisterBrothers(ZNetScene scene, GameObject storage)
        {
            // The Draugr is the body for any brother whose own donor or model is missing. Without
            // it, none of the brothers is made.
            GameObject fallback = scene.GetPrefab("Draugr");
            if (fallback == null || fallback.GetComponent<Character>() == null)
            {
                Host.Log.LogWarning("IT dung: the Draugr is not in the game, the three brothers are not made.");
                return;
            }
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);
            // The arguments are, in order: prefab name, display name, health, speed, brain
            // component type, donor prefab name and model key.
            Action<string, string, float, float, Type, string, string> make = (prefabName, display, health, speed, brain, donorName, model) =>
            {
                GameObject donor = scene.GetPrefab(donorName);
                // A brother falls back to the Draugr when his donor is missing, has no Character,
                // or SkinData has nothing for his model key.
                if (donor == null || donor.GetComponent<Character>() == null || SkinData.Load(model) == null) donor = fallback;
                GameObject it = UnityEngine.Object.Instantiate(donor, storage.transform, false);
                it.name = prefabName;
                Character c = it.GetComponent<Character>();
                c.m_name = Host.T(display);
                c.m_defeatSetGlobalKey = "";
                c.m_bossEvent = "";
                c.m_health = health;
                c.m_faction = Character.Faction.Undead;
                c.m_speed = speed;
                // Walking is 60% of the run speed; for the Ghoul Brother at 6.4 that is 3.84.
                c.m_runSpeed = speed;
                c.m_walkSpeed = speed * 0.6f;
                // The modifiers are copied out, changed and assigned back as a whole, so the
                // donor's other resistances are kept.
                HitData.DamageModifiers dm = c.m_damageModifiers;
                dm.m_poison = HitData.DamageModifier.Immune; // they are the living dead
                c.m_damageModifiers = dm;
                CharacterDrop drop = it.GetComponent<CharacterDrop>();
                // An empty drop list means the brothers drop nothing.
                if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
                // Only the ragdoll effects are dropped from the death; the
                // death sound stays.
                if (c.m_deathEffects != null && c.m_deathEffects.m_effectPrefabs != null)
                {
                    // Null entries and any effect whose prefab name contains "ragdoll", in any
                    // case, are left out. Every other death effect is kept in its original order.
                    var kept = new List<EffectList.EffectData>();
                    foreach (var e in c.m_deathEffects.m_effectPrefabs)
                    {
                        if (e == null || e.m_prefab == null) continue;
                        if (e.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll", StringComparison.Ordinal) >= 0) continue;
                        kept.Add(e);
                    }
                    c.m_deathEffects.m_effectPrefabs = kept.ToArray();
                }
                // a brother on his own donor takes his own look
                if (donor != fallback) RigKit.Apply(it, model, BrotherLook.NewMaterial(model), RigKit.Owned);
                // The brain component is added after the look, and it is added whatever donor was
                // used.
                it.AddComponent(brain);
                // Each brother is stored under the stable hash of his own name, just like the
                // other run-time prefabs.
                named[prefabName.GetStableHashCode()] = it;
                if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            };
            // Ghoul and Delver both use the Fenring as donor, and the Seer uses GoblinShaman. Each
            // of them can still end up on the Draugr if his model key does not load.
            make(Items.BroGhoul,  "Ghoul Brother",  700f, 6.4f, typeof(BroGhoul),  "Fenring",    "horror");
            make(Items.BroSeer,   "Seer Brother",   450f, 4.8f, typeof(BroSeer),   "GoblinShaman", "sentinel");
            make(Items.BroDelver, "Delver Brother",  650f, 5.4f, typeof(BroDelver), "Fenring",    "burrower");
            Host.Log.LogInfo("IT dung: the three brothers (" + Items.BroGhoul + ", " + Items.BroSeer + ", " + Items.BroDelver + ") are made, on the skeletons of the Fenring and the Fuling shaman.");
        }

        /// <summary>The Skeleton Warrior, Draugmar: made from the Skeleton (or
        /// the Draugr), tanky, no loot, with his own look and brain.</summary>
        internal static void RegisterWarrior(ZNetScene scene, GameObject storage)
        {
            // The Skeleton is preferred and the Draugr is the fallback. The warning below is
            // written only when neither of them exists.
            GameObject donor = scene.GetPrefab("Skeleton") ?? scene.GetPrefab("Draugr");
            if (donor == null || donor.GetComponent<Character>() == null)
            {
                Host.Log.LogWarning("IT dung: no Skeleton in the game, the Skeleton Warrior is not made.");
                return;
            }
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);
            GameObject it = UnityEngine.Object.Instantiate(donor, storage.transform, false);
            it.name = Warrior;
            Character c = it.GetComponent<Character>();
            c.m_name = Host.T("Draugmar the Hollow Knight");
            c.m_defeatSetGlobalKey = "";
            c.m_bossEvent = "";
            // With 1200 health, the warrior sits between the brothers (450 to 700) and the
            // Colossus and Wraith (1800).
            c.m_health = 1200f;
            c.m_speed = 4.4f;
            c.m_runSpeed = 4.4f;  // a restless patrol, not a run
            // The walk speed is capped at the 4.4 run speed, but a slower donor walk is kept.
            c.m_walkSpeed = Mathf.Min(c.m_walkSpeed, 4.4f);           // and when it walks
            HitData.DamageModifiers dm = c.m_damageModifiers;
            dm.m_fire = HitData.DamageModifier.Immune;
            dm.m_poison = HitData.DamageModifier.Immune;
            // The warrior is weak to blunt damage, resists pierce, and is immune to fire and
            // poison; slash and the rest keep the donor's values.
            dm.m_blunt = HitData.DamageModifier.Weak;
            dm.m_pierce = HitData.DamageModifier.Resistant;
            c.m_damageModifiers = dm;
            CharacterDrop drop = it.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
            // The same ragdoll filter as the brothers: the ragdoll death effects go, and the other
            // death effects stay.
            if (c.m_deathEffects != null && c.m_deathEffects.m_effectPrefabs != null)
            {
                var kept = new List<EffectList.EffectData>();
                foreach (var e in c.m_deathEffects.m_effectPrefabs)
                {
                    if (e == null || e.m_prefab == null) continue;
                    if (e.m_prefab.name.ToLowerInvariant().IndexOf("ragdoll", StringComparison.Ordinal) >= 0) continue;
                    kept.Add(e);
                }
                c.m_deathEffects.m_effectPrefabs = kept.ToArray();
            }
            // the warrior's own look, then his own brain on top
            RigKit.Apply(it, "warrior", BrotherLook.NewMaterial("warrior"), RigKit.Owned);
            it.AddComponent<BroWarrior>();
            named[Warrior.GetStableHashCode()] = it;
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            Host.Log.LogInfo("IT dung: the Skeleton Warrior (" + Warrior + ", from " + donor.name + ") is made.");
        }

        /// <summary>The Mire Wraith: made from the Wraith with the ghost look
        /// and its own brain. Its trophy is made first so the drop can use it;
        /// a stripped phantom body is made beside it.</summary>
        internal static void RegisterWraith(ZNetScene scene, GameObject storage)
        {
            // The trophy field is cleared first, so a missing Wraith leaves nothing stale for
            // AddCog.
            wraithTrophy = null;
            GameObject src = scene.GetPrefab("Wraith");
            GameObject trophySrc = scene.GetPrefab("TrophyWraith");
            if (src == null || trophySrc == null || trophySrc.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Wraith or its trophy is not in the game, the Mire Wraith is not made.");
                return;
            }
            var map = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);

            // The trophy is made first, with its own shared data, so the drop list below can point
            // at it.
            GameObject tr = UnityEngine.Object.Instantiate(trophySrc, storage.transform, false);
            tr.name = WraithTrophy;
            ItemDrop td = tr.GetComponent<ItemDrop>();
            ItemDrop tSrc = trophySrc.GetComponent<ItemDrop>();
            td.m_itemData = tSrc.m_itemData.Clone();
            ItemDrop.ItemData.SharedData td_data = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tSrc.m_itemData.m_shared, null);
            td_data.m_name = Host.T("Mire Wraith trophy");
            td_data.m_description = Host.T("What is left of the thing that hunted through the swamp crypt: a hood with nothing in it.");
            td.m_itemData.m_shared = td_data;
            td.m_itemData.m_dropPrefab = tr;
            map[WraithTrophy.GetStableHashCode()] = tr;
            if (!scene.m_prefabs.Contains(tr)) scene.m_prefabs.Add(tr);
            wraithTrophy = tr;

            GameObject it = UnityEngine.Object.Instantiate(src, storage.transform, false);
            it.name = Wraith;
            Character c = it.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Host.T("Mire Wraith");
                c.m_defeatSetGlobalKey = "";
                c.m_bossEvent = "";
                c.m_health = 1800f;
                // Blunt, slash and pierce are reset to normal damage, whatever the Wraith had.
                // Frost and poison become immune, and every other modifier keeps the donor's
                // value.
                HitData.DamageModifiers dm = c.m_damageModifiers;
                dm.m_blunt = HitData.DamageModifier.Normal;
                dm.m_slash = HitData.DamageModifier.Normal;
                dm.m_pierce = HitData.DamageModifier.Normal;
                dm.m_frost = HitData.DamageModifier.Immune;
                dm.m_poison = HitData.DamageModifier.Immune;
                c.m_damageModifiers = dm;
            }
            // its trophy is its one drop
            CharacterDrop drop = it.GetComponent<CharacterDrop>();
            // The whole drop list is replaced. The trophy is the only drop: exactly one, always,
            // not one per player, and not scaled by level.
            if (drop != null)
                drop.m_drops = new List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop { m_prefab = tr, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false }
                };
            RigKit.Apply(it, "ghost", WraithLook.NewMaterial(), RigKit.Owned);
            // The phantom body is built from the original Wraith prefab, not from this copy, so it
            // carries none of the changes made above.
            MakePhantomBody(src, storage);
            it.AddComponent<MireWraith>();
            map[Wraith.GetStableHashCode()] = it;
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            AddCog(ObjectDB.instance);
            Host.Log.LogInfo("IT dung: the Mire Wraith (" + Wraith + ", from Wraith) and its trophy (" + WraithTrophy + ") are made.");
        }

        /// <summary>A copy of the Wraith's body cleaned of every component that
        /// would think or sync for it, with the ghost look on it. It is kept as
        /// the phantom prefab, or destroyed if the look could not be applied.</summary>
        static void MakePhantomBody(GameObject source, GameObject storage)
        {
            // The prefab is cleared first, so MireWraith keeps no phantom from an earlier run when
            // the look fails below.
            MireWraith.PhantomPrefab = null;
            GameObject ph = UnityEngine.Object.Instantiate(source, storage.transform, false);
            ph.name = "ITD_WraithPhantomBody";
            // Animation, footstep, equipment, AI, drop, sync, humanoid and network components are
            // all removed, in every child, inactive ones too. The copy then has nothing that moves
            // it, thinks for it or registers it on the network.
            foreach (Type t in new[] { typeof(CharacterAnimEvent), typeof(FootStep), typeof(VisEquipment), typeof(MonsterAI),
                                       typeof(CharacterDrop), typeof(ZSyncAnimation), typeof(ZSyncTransform), typeof(Humanoid), typeof(ZNetView) })
                foreach (Component c in ph.GetComponentsInChildren(t, true)) UnityEngine.Object.DestroyImmediate(c);
            Rigidbody rb = ph.GetComponent<Rigidbody>();
            if (rb != null) UnityEngine.Object.DestroyImmediate(rb);
            // Colliders are removed too, so the phantom cannot be hit and does not block movement.
            foreach (Collider col in ph.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            // Every MonoBehaviour left after the named types goes as well. The null check skips
            // entries already destroyed earlier in this method.
            foreach (MonoBehaviour mb in ph.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
            // The copy is kept as the phantom only when RigKit.Apply returns a result. Otherwise
            // the copy is destroyed, and PhantomPrefab stays null.
            if (RigKit.Apply(ph, "ghost", WraithLook.NewMaterial(), RigKit.Owned) != null) MireWraith.PhantomPrefab = ph;
            else UnityEngine.Object.Destroy(ph);
        }

        /// <summary>The warden made at run time from Valheim's own
        /// Skeleton_Hildir. His trophy is made first so the boss's drop can use
        /// it, then the boss itself.</summary>
        internal static void RegisterWarden(ZNetScene scene, GameObject storage)
        {
            // The field is cleared first, so a missing Skeleton_Hildir leaves no stale trophy for
            // AddCog.
            trophy = null;
            GameObject hildir = scene.GetPrefab("Skeleton_Hildir");
            GameObject trophySrc = scene.GetPrefab("TrophySkeletonHildir");
            // The warden is made only when both Skeleton_Hildir and a trophy with an ItemDrop
            // exist.
            if (hildir == null || trophySrc == null || trophySrc.GetComponent<ItemDrop>() == null)
            {
                Host.Log.LogWarning("IT dung: Skeleton_Hildir or its trophy is not in the game, the crypt warden is not made.");
                return;
            }
            var map = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);

            // ---- its trophy first, so the boss can name it as a drop ----
            GameObject tr = UnityEngine.Object.Instantiate(trophySrc, storage.transform, false);
            tr.name = WardenTrophy;
            ItemDrop td = tr.GetComponent<ItemDrop>();
            ItemDrop tSrc = trophySrc.GetComponent<ItemDrop>();
            // The usual two-step copy: the cloned item data gets its own shared data before its
            // name changes.
            td.m_itemData = tSrc.m_itemData.Clone();
            ItemDrop.ItemData.SharedData td_data = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tSrc.m_itemData.m_shared, null);
            td_data.m_name = Host.T("Crypt Warden trophy");
            td_data.m_description = Host.T("The burnt skull of the crypt's warden. It is still warm.");
            td.m_itemData.m_shared = td_data;
            td.m_itemData.m_dropPrefab = tr;
            map[WardenTrophy.GetStableHashCode()] = tr;
            if (!scene.m_prefabs.Contains(tr)) scene.m_prefabs.Add(tr);
            trophy = tr;

            // ---- the warden ----
            GameObject it = UnityEngine.Object.Instantiate(hildir, storage.transform, false);
            it.name = Warden;
            Character c = it.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = Host.T("Crypt Warden");
                // Unlike the Colossus, the warden keeps the donor's health; only the defeat key
                // and the boss event are removed.
                c.m_defeatSetGlobalKey = "";
                c.m_bossEvent = "";
            }
            CharacterDrop drop = it.GetComponent<CharacterDrop>();
            // All of Skeleton_Hildir's drops are replaced by a single, certain warden trophy.
            if (drop != null)
                drop.m_drops = new List<CharacterDrop.Drop>
                {
                    new CharacterDrop.Drop { m_prefab = tr, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false }
                };
            map[Warden.GetStableHashCode()] = it;
            if (!scene.m_prefabs.Contains(it)) scene.m_prefabs.Add(it);
            // Called after the trophy field is set, so ObjectDB lists the warden trophy.
            AddCog(ObjectDB.instance);
            Host.Log.LogInfo("IT dung: the crypt warden (" + Warden + ", from Skeleton_Hildir) and its trophy (" + WardenTrophy + ") are made.");
        }

        // the rope's item icon, embedded in the assembly
        static Sprite Icon()
        {
            // The PNG is read from the resources embedded in this assembly. It returns null when
            // the resource is missing, which Register treats as having no icon.
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream s = a.GetManifestResourceStream("ImmersiveTrader.Dungeons.assets.icon_rope.png"))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The 2 × 2 size is only a starting point: LoadImage resizes the texture to
                    // the image it decodes.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "IT dung rope icon" };
                    ImageConversion.LoadImage(tex, ms.ToArray());
                    // The sprite covers the whole texture, has its pivot at the centre, and uses
                    // 100 pixels per unit.
                    return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
        }

        /// <summary>
        /// The names of the three items this class registers as crypt items: the rope, the key and
        /// the cogwheel.
        /// </summary>
        internal static readonly string[] CryptOnly = { Rope, CryptKey, CryptCog };
    }
}
