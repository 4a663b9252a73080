/*
 * Registers three armor pieces (a hat, a robe and boots) as custom items. Each is built from a
 * cloned mage armor prefab, with visuals, icons, ground meshes and textures loaded from an
 * external AssetBundle. Start subscribes Register to the vanilla-prefabs event. Register
 * unsubscribes itself and loads and validates every asset before the loop touches any prefab. It
 * then rebuilds and adds one item per index. The static started and registered flags make repeated
 * Start calls and repeated event firings harmless.
 */
using System;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;

namespace ImmersiveTrader.Armor {
    internal static class VioletRaven {
        static AssetBundle bundle;
        /// <summary>
        /// started prevents double subscription; registered becomes true only after all three items
        /// are added, and from then on Register does nothing.
        /// </summary>
        static bool started, registered;

        internal static void Start() { if (started) return; started = true; PrefabManager.OnVanillaPrefabsAvailable += Register; }
        /// <summary>
        /// Stop clears started but not registered, so a Start after Stop subscribes again, yet
        /// Register returns at once if an earlier run succeeded; after a failed run, Stop followed
        /// by Start is the only way to get another attempt.
        /// </summary>
        internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; started = false; }

        static void Register() {
            if (registered) return;
            // Unsubscribing first means each subscription runs Register at most once, even when
            // the code below throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Any exception is logged and leaves registered false; items already accepted by
            // AddItem in earlier iterations stay registered.
            try {
                bundle = ExternalAssets.File("violetravenarmor", "VioletRavenHatVisual");
                if (bundle == null) throw new InvalidOperationException("Required violetravenarmor AssetBundle is absent or invalid; no items registered.");
                // The three arrays are parallel by index: 0 is the hat, 1 the robe, 2 the boots;
                // the i == 0, i == 1 and i >= 1 branches below depend on this order.
                string[] ids = { "VioletRavenHat", "VioletRavenChest", "VioletRavenLegs" };
                string[] refs = { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" };
                string[] names = { "Violet Raven hat", "Violet Raven robe", "Violet Raven boots" };
                // Asset names are the id plus a suffix; for example "VioletRavenChest" + "Drop"
                // loads the mesh "VioletRavenChestDrop".
                var visuals = ids.Select(id => bundle.LoadAsset<GameObject>(id + "Visual")).ToArray();
                var grounds = ids.Select(id => bundle.LoadAsset<Mesh>(id + "Drop")).ToArray();
                if (grounds.Any(m => m == null)) throw new InvalidOperationException("Ground display meshes are missing.");
                if (visuals.Any(v => v == null)) throw new InvalidOperationException("One or more Violet Raven visual prefabs are missing.");
                var chest = bundle.LoadAsset<Texture2D>("Raven_ChestTex");
                var legs = bundle.LoadAsset<Texture2D>("Raven_LegsTex");
                var legsBump = bundle.LoadAsset<Texture2D>("Raven_LegsBump");
                if (chest == null || legs == null || legsBump == null) throw new InvalidOperationException("Body coverage textures are missing.");
                // Only this prefab's hide-hair and hide-beard flags are used, and only for the hat
                // at index 0.
                GameObject refPrefab = PrefabManager.Instance.GetPrefab("HelmetPointyHat");
                if (refPrefab == null) throw new InvalidOperationException("HelmetPointyHat reference unavailable.");
                ItemDrop.ItemData.SharedData hatStats = refPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Sprite[] icons = ids.Select(id => bundle.LoadAsset<Sprite>(id + "Icon")).ToArray();
                if (icons.Any(icon => icon == null)) throw new InvalidOperationException("Raven inventory sprites are missing.");
                for (int i = 0; i < ids.Length; i++) {
                    // Jotunn's CustomItem clones the named reference prefab, such as
                    // ArmorMageChest for the robe, so base stats come from that prefab.
                    var ci = new CustomItem(ArmorIds.Prefab(ids[i]), refs[i]);
                    GameObject prefab = ci.ItemPrefab;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    // The edits below go to the objects returned by Clone and Stats.Copy, which
                    // are assigned back onto the drop, rather than to the item data the cloned
                    // prefab started with.
                    drop.m_itemData = drop.m_itemData.Clone();
                    ItemDrop.ItemData.SharedData data = ObriNia.ItemKit.Stats.Copy(drop.m_itemData.m_shared);
                    drop.m_itemData.m_shared = data;
                    drop.m_itemData.m_dropPrefab = prefab;
                    data.m_icons = new[] { icons[i] };
                    SetPerks.Apply(data, ids[i]);
                    if (i == 0) {
                        data.m_helmetHideHair = hatStats.m_helmetHideHair;
                        data.m_helmetHideBeard = hatStats.m_helmetHideBeard;
                        Plugin.Log.LogInfo("VioletRavenHat hair=" + data.m_helmetHideHair + " beard=" + data.m_helmetHideBeard);
                    }
                    Plugin.Log.LogInfo(ids[i] + ": armor=" + data.m_armor + " eitrRegen=" + data.m_eitrRegenModifier + " movement=" + data.m_movementModifier);
                    SkinnedMeshRenderer foreign = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                    // Uses the shader of the first skinned renderer inherited from the reference
                    // prefab, and falls back to Custom/Creature when there is no such renderer or
                    // material.
                    Shader shader = foreign != null && foreign.sharedMaterial != null ? foreign.sharedMaterial.shader : Shader.Find("Custom/Creature");
                    if (shader == null) throw new InvalidOperationException("Valheim garment shader unavailable.");
                    // Children are copied into an array first because destroying them while
                    // enumerating the transform would change the collection being walked; every
                    // inherited attach_ child is removed before the new skin is added.
                    foreach (Transform attach in prefab.transform.Cast<Transform>().ToArray()) if (attach.name.StartsWith("attach_", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(attach.gameObject);
                    GameObject skinObj = UnityEngine.Object.Instantiate(visuals[i], prefab.transform, false);
                    // The skin is added inactive under the name attach_skin; only the robe also
                    // gets NomadCapeCollisionProfile.
                    skinObj.name = "attach_skin"; skinObj.SetActive(false);
                    if (i == 1) skinObj.AddComponent<NomadCapeCollisionProfile>();
                    foreach (SkinnedMeshRenderer r in skinObj.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                        // Each garment mesh must have exactly 53 bind poses; any other count
                        // aborts the whole registration.
                        if (r.sharedMesh == null || r.sharedMesh.bindposes.Length != 53) throw new InvalidOperationException("Invalid player binding in " + ids[i]);
                        // Reading materials gives this renderer its own material instances, so the
                        // shader swap, _Cull = 0 (Unity's CullMode.Off) and the two-sided keyword
                        // land on those instances; the ground display below reuses them through
                        // sharedMaterials.
                        foreach (Material mat in r.materials) { mat.shader = shader; if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f); mat.EnableKeyword("_TWOSIDEDNORMALS_ON"); Plugin.Log.LogInfo(ids[i] + ": garment " + mat.shader.name + " Cull=" + (mat.HasProperty("_Cull") ? mat.GetFloat("_Cull").ToString() : "absent")); }
                    }
                    // This runs before the ground display is created, so the MeshRenderer added
                    // just after is the only one left on the prefab.
                    foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(mr);
                    GameObject ground = new GameObject("VioletRavenGroundDisplay"); ground.transform.SetParent(prefab.transform, false);
                    ground.AddComponent<MeshFilter>().sharedMesh = grounds[i];
                    ground.AddComponent<MeshRenderer>().sharedMaterials = skinObj.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
                    if (i >= 1) {
                        // The armor material is copied so the texture changes stay on this item.
                        // For the legs, prefix "_Legs" sets "_LegsTex", "_LegsBumpMap" and
                        // "_LegsMetal". The robe gets "_ChestTex", and its bump map and metal
                        // slots are cleared.
                        data.m_armorMaterial = new Material(data.m_armorMaterial);
                        string prefix = i == 1 ? "_Chest" : "_Legs";
                        data.m_armorMaterial.SetTexture(prefix + "Tex", i == 1 ? chest : legs);
                        data.m_armorMaterial.SetTexture(prefix + "BumpMap", i == 2 ? legsBump : null);
                        data.m_armorMaterial.SetTexture(prefix + "Metal", null);
                    }
                    data.m_name = names[i]; data.m_description = "Mistlands mage set for TestDung. Eitr-weave base statistics.";
                    ArmorPresentation.Apply(prefab, ground.transform, ArmorPresentation.GroundStyle.Mage);
                    // A rejected item throws into the catch, so registered stays false and the
                    // summary log line is not reached.
                    if (!ItemManager.Instance.AddItem(ci)) throw new InvalidOperationException("Item registration rejected: " + ids[i]);
                    Plugin.Log.LogInfo("Registered " + ids[i]);
                }
                registered = true;
                Plugin.Log.LogInfo("Violet Raven: 3/3 items registered inside TestDung (external AssetBundle)");
            } catch (Exception ex) { Plugin.Log.LogError("Violet Raven registration failed: " + ex); }
        }
    }
}
