/*
 * Registers three custom armor items by cloning vanilla Ashlands mage items once vanilla prefabs
 * are available, then replacing their look with assets from an external AssetBundle. Start
 * subscribes Register to Jotunn's OnVanillaPrefabsAvailable event. Register unsubscribes itself
 * and loads and checks every asset before building any item. For each item it copies the item
 * data, swaps the copied attach_ children for a bundle visual named attach_skin, builds a ground
 * display mesh, retextures the chest and legs armor material, and adds the item through
 * ItemManager. A missing asset or a rejected item throws, and the exception is caught and logged.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class Emberbone
    {
        /// <summary>
        /// Set by Register. Every visual, mesh, texture and sprite is loaded from it.
        /// </summary>
        private static AssetBundle bundle;
        /// <summary>
        /// started keeps Start from subscribing twice; registered makes Register return at once
        /// after a full success.
        /// </summary>
        private static bool started, registered;
        internal static void Start()
        {
            // Repeated Start calls add no second handler, so Register cannot be queued twice.
            if (started) { return; }
            started = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        internal static void Stop()
        {
            // Removing the handler covers the case where the event has not fired yet. Clearing
            // started lets a later Start subscribe again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            started = false;
        }
        private static void Register()
        {
            if (registered) { return; }
            // Unsubscribing before the work means one Start leads to at most one attempt, even if
            // this attempt throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                bundle = ExternalAssets.File("emberbonearmor", "EmberboneHelmetVisual");
                if (bundle == null) throw new InvalidOperationException("Required emberbonearmor AssetBundle is absent or invalid; no items registered.");
                // The three arrays are parallel: index k picks the id, the vanilla prefab to clone
                // and the display name. k is 0 for the helmet, 1 for the chest and 2 for the legs,
                // and later steps branch on k.
                string[] ids = { "EmberboneHelmet", "EmberboneChest", "EmberboneLegs" };
                string[] prefab = { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands" };
                string[] names = { "Emberbone helmet", "Emberbone robe", "Emberbone boots" };
                // Asset names are the id plus a suffix; for example "EmberboneChest" gives
                // "EmberboneChestVisual", "EmberboneChestDrop" and "EmberboneChestIcon".
                GameObject[] visuals = ids.Select(id => bundle.LoadAsset<GameObject>(id + "Visual")).ToArray();
                Mesh[] drops = ids.Select(id => bundle.LoadAsset<Mesh>(id + "Drop")).ToArray();
                // All assets are checked here, before the loop, so a missing asset registers none
                // of the three items.
                if (drops.Any(m => m == null)) throw new InvalidOperationException("Ground display meshes are missing.");
                if (visuals.Any(v => v == null)) throw new InvalidOperationException("One or more Emberbone visual prefabs are missing.");
                // Garment textures applied to the chest and legs armor materials.
                Texture2D chestTex = bundle.LoadAsset<Texture2D>("Ember_ChestTex");
                Texture2D legsTex = bundle.LoadAsset<Texture2D>("Ember_LegsTex");
                Texture2D legsBump = bundle.LoadAsset<Texture2D>("Ember_LegsBump");
                if (chestTex == null || legsTex == null || legsBump == null) throw new InvalidOperationException("Body coverage textures are missing.");
                Sprite[] icons = ids.Select(id => bundle.LoadAsset<Sprite>(id + "Icon")).ToArray();
                if (icons.Any(icon => icon == null)) throw new InvalidOperationException("Emberbone inventory sprites are missing.");
                for (int k = 0; k < ids.Length; k++)
                {
                    CustomItem ct = new CustomItem(ArmorIds.Prefab(ids[k]), prefab[k]);
                    GameObject prefabRoot = ct.ItemPrefab;
                    ItemDrop itemDrop = prefabRoot.GetComponent<ItemDrop>();
                    // m_itemData is replaced by its Clone before m_shared is reassigned, so the
                    // new shared data is set on that cloned object.
                    itemDrop.m_itemData = itemDrop.m_itemData.Clone();
                    ItemDrop.ItemData.SharedData data = ObriNia.ItemKit.Stats.Copy(itemDrop.m_itemData.m_shared);
                    itemDrop.m_itemData.m_shared = data;
                    // Points the drop prefab at the new root, so a dropped copy refers to this
                    // item rather than the vanilla one.
                    itemDrop.m_itemData.m_dropPrefab = prefabRoot;
                    data.m_icons = new[] { icons[k] };
                    SetPerks.Apply(data, ids[k]);
                    if (k == 0) Plugin.Log.LogInfo("EmberboneHelmet hair=" + data.m_helmetHideHair + " beard=" + data.m_helmetHideBeard);
                    Plugin.Log.LogInfo(ids[k] + ": armor=" + data.m_armor + " eitrRegen=" + data.m_eitrRegenModifier + " movement=" + data.m_movementModifier);
                    // The shader source is read before the attach_ children are destroyed below.
                    // Inactive children are included in the search.
                    SkinnedMeshRenderer originalSkin = prefabRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                    // Keep the shader the copied garment uses; fall back to Custom/Creature.
                    Shader sharedGarmentShader = originalSkin != null && originalSkin.sharedMaterial != null ? originalSkin.sharedMaterial.shader : Shader.Find("Custom/Creature");
                    if (sharedGarmentShader == null) throw new InvalidOperationException("Valheim garment shader unavailable.");
                    // Remove the copied attach_ children; the prefab root itself stays.
                    foreach (Transform child in prefabRoot.transform.Cast<Transform>().ToArray()) if (child.name.StartsWith("attach_", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(child.gameObject);
                    // worldPositionStays is false, so the visual keeps its own local pose under
                    // the root. It stays inactive in the prefab.
                    GameObject character = UnityEngine.Object.Instantiate(visuals[k], prefabRoot.transform, false);
                    character.name = "attach_skin";
                    character.SetActive(false);
                    // Only the chest visual gets the collision profile component.
                    if (k == 1) character.AddComponent<NomadCapeCollisionProfile>();
                    foreach (SkinnedMeshRenderer character_skin in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // Every skinned part must carry 53 bind poses to match the player rig; any
                        // other count aborts the whole registration.
                        if (character_skin.sharedMesh == null || character_skin.sharedMesh.bindposes.Length != 53) throw new InvalidOperationException("Invalid player binding in " + ids[k]);
                        foreach (Material material in character_skin.materials)
                        {
                            material.shader = sharedGarmentShader;
                            // A _Cull value of 0 is Unity's CullMode.Off. Together with the
                            // keyword, this renders both faces of the garment.
                            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
                            material.EnableKeyword("_TWOSIDEDNORMALS_ON");
                            Plugin.Log.LogInfo(ids[k] + ": garment " + material.shader.name + " Cull=" + (material.HasProperty("_Cull") ? material.GetFloat("_Cull").ToString() : "absent"));
                        }
                    }
                    // This also removes any MeshRenderer inside the new attach_skin visual. The
                    // ground display added next is then the only MeshRenderer on the item.
                    foreach (MeshRenderer coded_visual in prefabRoot.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(coded_visual);
                    GameObject ground = new GameObject("EmberboneGroundDisplay");
                    ground.transform.SetParent(prefabRoot.transform, false);
                    ground.AddComponent<MeshFilter>().sharedMesh = drops[k];
                    // The ground mesh reuses the materials of the visual's first skinned renderer,
                    // so it looks like the worn garment.
                    ground.AddComponent<MeshRenderer>().sharedMaterials = character.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
                    // Chest and legs get their own textures on a copy of the armor material.
                    if (k > 0)
                    {
                        // The copied material keeps the texture changes off the shared original.
                        // For k = 1 it sets _ChestTex to chestTex and clears _ChestBumpMap and
                        // _ChestMetal. For k = 2 it sets _LegsTex, sets _LegsBumpMap to legsBump
                        // and clears _LegsMetal.
                        data.m_armorMaterial = new Material(data.m_armorMaterial);
                        string prefix = k == 1 ? "_Chest" : "_Legs";
                        data.m_armorMaterial.SetTexture(prefix + "Tex", k == 1 ? chestTex : legsTex);
                        data.m_armorMaterial.SetTexture(prefix + "BumpMap", k == 2 ? legsBump : (Texture)null);
                        data.m_armorMaterial.SetTexture(prefix + "Metal", (Texture)null);
                    }
                    data.m_name = names[k];
                    data.m_description = "Ashlands mage set for TestDung. Embla base statistics.";
                    ArmorPresentation.Apply(prefabRoot, ground.transform, ArmorPresentation.GroundStyle.Mage);
                    // A rejected item throws into the catch below, and registered stays false.
                    if (!ItemManager.Instance.AddItem(ct)) throw new InvalidOperationException("Item registration rejected: " + ids[k]);
                    Plugin.Log.LogInfo("Registered " + ids[k]);
                }
                // Reached only after all three items were added.
                registered = true;
                Plugin.Log.LogInfo("Emberbone: 3/3 items registered inside TestDung (external AssetBundle)");
            }
            catch (Exception e) { Plugin.Log.LogError("Emberbone registration failed: " + e); }
        }
    }
}
