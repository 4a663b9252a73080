/*
 * Registers wearable armor items built from external AssetBundles once the vanilla prefabs become
 * available. NomadMage builds one fixed three-piece set from the "nomadarmor" bundle on top of
 * vanilla mage pieces. RobeSets reads ".armor.json" profiles, checks each bundle against the
 * player skeleton and its own limits, clones three items per profile, and feeds their names and
 * descriptions into Localization. RobeLanguage re-adds those words after a language is set up. At
 * runtime, RobeBodyVariant binds each robe skin to the wearer's body bones and shows the male or
 * female mesh. Both Start methods only subscribe; the real work happens in Register when
 * PrefabManager raises its event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// Hood, robe and boots share index i across the assets, bases and names arrays: 0 is the head
    /// piece, 1 the chest and 2 the legs.
    /// </summary>
    internal static class NomadMage
    {
        /// <summary>
        /// The bundle is kept in a static field, so it stays reachable after Register returns.
        /// </summary>
        private static AssetBundle bundle;
        /// <summary>
        /// Start resubscribes only after Stop has cleared this flag.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Set only after all three items are added. Any exception leaves it false. Items added
        /// before the failure stay registered, and the event handler is already detached by then.
        /// </summary>
        private static bool registered;

        internal static void Start()
        {
            if (started) return;
            started = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            started = false;
        }

        private static void Register()
        {
            if (registered) return;
            // The handler detaches before any loading, so a failed attempt is not retried by later
            // firings of the event.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            try
            {
                bundle = ExternalAssets.File("nomadarmor", "NomadMageHoodVisual");
                if (bundle == null) throw new InvalidOperationException("Required nomadarmor AssetBundle is absent or invalid; no items registered.");
                var assets = new[] { "NomadMageHood", "NomadMageChest", "NomadMageLegs" };
                var bases = new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" };
                var names = new[] { "Nomad mage hood", "Nomad mage robe", "Nomad mage boots" };
                var visuals = assets.Select(id => bundle.LoadAsset<GameObject>(id + "Visual")).ToArray();
                var drops = assets.Select(id => bundle.LoadAsset<Mesh>(id + "Drop")).ToArray();
                // Both lookups finish before anything is cloned. A missing mesh or visual aborts
                // the set before any item is added.
                if (drops.Any(m => m == null)) throw new InvalidOperationException("Ground display meshes are missing.");
                if (visuals.Any(v => v == null)) throw new InvalidOperationException("One or more Nomad visual prefabs are missing.");
                var chestTex = bundle.LoadAsset<Texture2D>("Nomad_ChestTex");
                var legsTex = bundle.LoadAsset<Texture2D>("Nomad_LegsTex");
                var legsBump = bundle.LoadAsset<Texture2D>("Nomad_LegsBump");
                if (chestTex == null || legsTex == null || legsBump == null) throw new InvalidOperationException("Body coverage textures are missing.");
                for (int i = 0; i < assets.Length; i++)
                {
                    // The second argument names the vanilla item to clone, for example
                    // "HelmetMage" for i = 0.
                    var custom = new CustomItem(ArmorIds.Prefab(assets[i]), bases[i]);
                    var prefab = custom.ItemPrefab;
                    var drop = prefab.GetComponent<ItemDrop>();
                    // The item data is cloned and its shared block is replaced with the object
                    // Stats.Copy returns. The name, perks and body material edits below are
                    // written to that object.
                    drop.m_itemData = drop.m_itemData.Clone();
                    var shared = ObriNia.ItemKit.Stats.Copy(drop.m_itemData.m_shared);
                    drop.m_itemData.m_shared = shared;
                    drop.m_itemData.m_dropPrefab = prefab;
                    var sourceBody = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                    // This is read before the attach_ children are removed below, so the shader
                    // comes from the base item's own skinned mesh. Shader.Find is used only when
                    // the prefab has none.
                    var garmentShader = sourceBody != null && sourceBody.sharedMaterial != null ? sourceBody.sharedMaterial.shader : Shader.Find("Custom/Creature");
                    if (garmentShader == null) throw new InvalidOperationException("Valheim garment shader unavailable.");
                    // The children are snapshotted with ToArray because destroying them while
                    // enumerating the live transform would skip siblings.
                    foreach (Transform child in prefab.transform.Cast<Transform>().ToArray()) if (child.name.StartsWith("attach_", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(child.gameObject);
                    var skin = UnityEngine.Object.Instantiate(visuals[i], prefab.transform, false);
                    // The skin is kept inactive on the prefab.
                    skin.name = "attach_skin"; skin.SetActive(false);
                    // Only the robe (i == 1) gets the cape collision component.
                    if (i == 1) skin.AddComponent<NomadCapeCollisionProfile>();
                    foreach (var r in skin.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // Every skinned mesh must carry exactly 53 bind poses. Otherwise the whole
                        // set stops here, before this item reaches AddItem.
                        if (r.sharedMesh == null || r.sharedMesh.bindposes.Length != 53) throw new InvalidOperationException("Invalid player binding in " + assets[i]);
                        foreach (var garmentMaterial in r.materials)
                        {
                            garmentMaterial.shader = garmentShader;
                            if (garmentMaterial.HasProperty("_Cull")) garmentMaterial.SetFloat("_Cull", 0f);
                            garmentMaterial.EnableKeyword("_TWOSIDEDNORMALS_ON");
                            Plugin.Log.LogInfo(assets[i] + ": garment " + garmentMaterial.shader.name + " Cull=" + (garmentMaterial.HasProperty("_Cull") ? garmentMaterial.GetFloat("_Cull").ToString() : "absent"));
                        }
                    }
                    // This strips every MeshRenderer left on the base prefab. It runs before the
                    // ground display is created, so the new MeshRenderer survives. The
                    // SkinnedMeshRenderers in the skin are not MeshRenderers and are untouched.
                    foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
                    var display = new GameObject("NomadGroundDisplay");
                    display.transform.SetParent(prefab.transform, false);
                    // The ground mesh reuses the first skinned renderer's materials, which already
                    // carry the garment shader set above.
                    display.AddComponent<MeshFilter>().sharedMesh = drops[i]; display.AddComponent<MeshRenderer>().sharedMaterials = skin.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials;
                    // For the robe and boots the armor material is copied and retextured. Example:
                    // for i = 2 it sets "_LegsTex" to the legs texture and "_LegsBumpMap" to the
                    // legs bump, and clears "_LegsMetal". For i = 1 the chest bump map is set to
                    // null.
                    if (i > 0)
                    {
                        shared.m_armorMaterial = new Material(shared.m_armorMaterial);
                        var slot = i == 1 ? "_Chest" : "_Legs";
                        shared.m_armorMaterial.SetTexture(slot + "Tex", i == 1 ? chestTex : legsTex);
                        shared.m_armorMaterial.SetTexture(slot + "BumpMap", i == 2 ? legsBump : null);
                        shared.m_armorMaterial.SetTexture(slot + "Metal", null);
                    }
                    shared.m_name = names[i]; shared.m_description = "Development item. Temporary Eitr-weave statistics and icon; no crafting recipe.";
                    SetPerks.Apply(shared, assets[i]);
                    ArmorPresentation.Apply(prefab, display.transform, ArmorPresentation.GroundStyle.Mage);
                    // AddItem returning false throws, which ends the loop for the remaining
                    // pieces.
                    if (!ItemManager.Instance.AddItem(custom)) throw new InvalidOperationException("Item registration rejected: " + assets[i]);
                    Plugin.Log.LogInfo("Registered " + assets[i]);
                }
                registered = true;
                Plugin.Log.LogInfo("Nomad: 3/3 items registered inside TestDung (external AssetBundle)");
            }
            catch (Exception e) { Plugin.Log.LogError("Nomad registration failed: " + e); }
        }
    }

    // Validated external robe profiles from TestDungAssets. JSON is data only; library never loads code.
    internal static class RobeSets
    {
        /// <summary>
        /// Holds the Harmony id used by Stop to remove this id's patches. A non-null value also
        /// marks RobeSets as started.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Profiles are added only after validation. AddWords reads this list, so it must be filled
        /// before AddWords runs.
        /// </summary>
        private static readonly List<JObject> Profiles = new List<JObject>();
        private static readonly List<AssetBundle> Bundles = new List<AssetBundle>();
        /// <summary>
        /// Family names that finished registering. The handler stays subscribed, so this set is
        /// what prevents duplicate items if the event fires again.
        /// </summary>
        private static readonly HashSet<string> Loaded = new HashSet<string>();
        /// <summary>
        /// The "TestDungAssets" directory next to the executing assembly.
        /// </summary>
        private static string Folder { get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TestDungAssets"); } }

        internal static void Start()
        {
            if (harmony != null) return;
            harmony = new Harmony("welbevik.immersivetrader.robes");
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // harmony is set to null even when it already was, so a later Start creates a fresh
            // instance.
            if (harmony != null) harmony.UnpatchSelf(); harmony = null;
        }
        /// <summary>
        /// Returns the SHA-256 of the file's bytes as uppercase hexadecimal with the separators
        /// removed, 64 characters long.
        /// </summary>
        private static string Hash(string file) { using (var fs = File.OpenRead(file)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", ""); }

        private static void Register()
        {
            foreach (var manifestName in ExternalAssets.Names(".armor.json"))
            {
                // Each manifest has its own try block, so one bad profile is logged and the loop
                // moves on to the next.
                try
                {
                    var p = JObject.Parse(ExternalAssets.Text(manifestName));
                    var family = (string)p["family"];
                    if (Loaded.Contains(family)) continue;
                    if ((int)p["schema"] != 1 || string.IsNullOrWhiteSpace(family)) throw new InvalidDataException("Unknown robe profile");
                    var bundleFile = (string)p["bundle"];
                    // The bundle name must be a bare file name. For example, "sub/robe" has a file
                    // name of "robe", so it is rejected.
                    if (bundleFile != Path.GetFileName(bundleFile)) throw new InvalidDataException("Bundle must be in TestDungAssets");
                    var first = (string)((JArray)p["pieces"])[0]["id"];
                    var bundle = ExternalAssets.File(bundleFile, first + "_visual");
                    // Validation runs before the bundle or profile is stored, so rejected profiles
                    // never reach AddWords or MakeItem.
                    Validate(bundle, p);
                    Bundles.Add(bundle);
                    Profiles.Add(p);
                    // Adds words for every profile stored so far in the currently selected
                    // language. Each new profile re-adds the earlier ones too.
                    AddWords(Localization.instance, Localization.instance?.GetSelectedLanguage());
                    foreach (JObject piece in (JArray)p["pieces"]) MakeItem(bundle, piece);
                    Loaded.Add(family);
                    Plugin.Log.LogInfo(family + ": 3/3 items registered (external AssetBundle)");
                }
                catch (Exception e) { Plugin.Log.LogError("External robe profile " + Path.GetFileName(manifestName) + ": " + e); }
            }
        }

        /// <summary>
        /// Throws InvalidDataException on the first rule broken. Nothing is registered before
        /// MakeItem, so a rejected profile leaves no items behind.
        /// </summary>
        private static void Validate(AssetBundle bundle, JObject profile)
        {
            var player = PrefabManager.Instance.GetPrefab("Player");
            var body = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.name == "body");
            var expected = ((JArray)profile["bones"]).Values<string>().ToArray();
            // The profile's "bones" list must equal the player's "body" skinned mesh bone names,
            // in the same order. RobeBodyVariant later copies those body bones onto the robe skins
            // by index.
            if (body == null || body.bones.Length != expected.Length || !body.bones.Select(t => t.name).SequenceEqual(expected)) throw new InvalidDataException("Player skeleton differs from robe profile");
            var pieces = ((JArray)profile["pieces"]).Cast<JObject>().ToArray();
            if (pieces.Length != 3 || pieces.Select(p => (string)p["id"]).Distinct().Count() != 3) throw new InvalidDataException("Robe profile requires three unique items");
            // A missing atlasSize means 2048. Only 1024 and 2048 pass. With 1024, every texture in
            // the bundle must also fit within 1024 on both sides.
            var atlasSize = (int?)profile["atlasSize"] ?? 2048;
            if (atlasSize != 1024 && atlasSize != 2048) throw new InvalidDataException("Unsupported atlas size: " + atlasSize);
            if (atlasSize == 1024 && bundle.LoadAllAssets<Texture2D>().Any(t => t.width > atlasSize || t.height > atlasSize)) throw new InvalidDataException("Texture exceeds robe profile limit");
            foreach (JObject p in pieces)
            {
                var id = (string)p["id"];
                // The cloned prefab name must not already exist.
                if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null) throw new InvalidDataException("Item ID already exists or is outside TestDung: " + id);
                if (PrefabManager.Instance.GetPrefab((string)p["base"]) == null) throw new InvalidDataException("Missing vanilla base");
                var visual = bundle.LoadAsset<GameObject>(id + "_visual");
                if (visual == null || visual.transform.Find("log") == null || visual.transform.Find("attach_skin") == null || bundle.LoadAsset<Sprite>(id + "_icon") == null) throw new InvalidDataException("Missing robe visual/icon: " + id);
                var skins = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Names are sorted before comparing, so the two skinned meshes may come in either
                // order but must be exactly "female" and "male".
                if (skins.Length != 2 || !skins.Select(s => s.name).OrderBy(s => s).SequenceEqual(new[] { "female", "male" })) throw new InvalidDataException("Missing body variant: " + id);
                foreach (var skin in skins) if (skin.bones.Length != expected.Length || skin.sharedMesh.bindposes.Length != expected.Length || !skin.bones.Select(t => t.name).SequenceEqual(expected)) throw new InvalidDataException("Wrong robe bone order: " + id);
                var texture = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                // The log texture must be exactly atlasSize square. For example, a 1024×1024
                // texture fails when atlasSize defaults to 2048.
                if (texture == null || texture.width != atlasSize || texture.height != atlasSize) throw new InvalidDataException("Incorrect atlas dimensions: " + id);
            }
            ArmorLowBudget.Validate(bundle, profile, (int)profile["triangleBudget"]);
        }

        /// <summary>
        /// Assumes Validate already passed for this bundle. The lookups below expect the log child,
        /// the attach_skin child, the icon and the base prefab to exist.
        /// </summary>
        private static void MakeItem(AssetBundle bundle, JObject piece)
        {
            var id = (string)piece["id"];
            var baseItem = PrefabManager.Instance.GetPrefab((string)piece["base"]);
            var visual = bundle.LoadAsset<GameObject>(id + "_visual");
            var prefab = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), baseItem);
            // The item data is cloned from the base prefab's ItemDrop, not from the new clone's.
            var drop = prefab.GetComponent<ItemDrop>(); drop.m_itemData = baseItem.GetComponent<ItemDrop>().m_itemData.Clone();
            var shared = ObriNia.ItemKit.Stats.Copy(drop.m_itemData.m_shared);
            // The tokens are "$item_<id lowercased>" and that name plus "_description". They match
            // the keys AddWords registers without the "$".
            shared.m_name = "$item_" + id.ToLowerInvariant(); shared.m_description = shared.m_name + "_description";
            shared.m_icons = new[] { bundle.LoadAsset<Sprite>(id + "_icon") };
            SetPerks.Apply(shared, id);
            // Replace only the explicitly replaceable aesthetic attachments; keep equipment plumbing.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                var child = prefab.transform.GetChild(i);
                if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            // The visual's children are moved up and the wrapper is destroyed. This makes "log"
            // and "attach_skin" direct children, which is all transform.Find searches.
            var clone = UnityEngine.Object.Instantiate(visual, prefab.transform);
            foreach (Transform child in clone.transform.Cast<Transform>().ToArray()) child.SetParent(prefab.transform, false);
            UnityEngine.Object.DestroyImmediate(clone);
            var sourceMaterial = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
            // The first base-item material whose shader is "Custom/Creature" becomes the template.
            // If none exists, a plain material is made from the shader found by name.
            var template = baseItem.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
            var shader = template != null ? template.shader : Shader.Find("Custom/Creature");
            if (shader == null) throw new InvalidDataException("Valheim armor shader unavailable");
            // One base item may contain several source surfaces. Clone all of
            // them rather than concentrating everything on the first covering.
            var materialCache = new Dictionary<Material, Material>();
            Func<Material, Material> Surface = surface =>
            {
                // The cache is keyed by source material, so renderers that share a source also
                // share one converted copy.
                if (materialCache.TryGetValue(surface, out Material value)) return value;
                var m = template != null ? new Material(template) : new Material(shader);
                m.name = id + "_" + surface.name;
                m.SetTexture("_MainTex", surface.mainTexture);
                // Only the main texture is carried over. The bump, metallic and emission maps are
                // cleared, and gloss, metal and _Cull are zeroed on whichever properties the
                // shader exposes.
                foreach (var p in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" }) if (m.HasProperty(p)) m.SetTexture(p, null);
                foreach (var p in new[] { "_Metallic", "_UseGlossmap", "_Glossiness", "_Cull" }) if (m.HasProperty(p)) m.SetFloat(p, 0f);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.EnableKeyword("_TWOSIDEDNORMALS_ON");
                materialCache.Add(surface, m); return m;
            };
            foreach (var rootName in new[] { "log", "attach_skin" })
                foreach (var r in prefab.transform.Find(rootName).GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer || r is SkinnedMeshRenderer) r.sharedMaterials = r.sharedMaterials.Select(Surface).ToArray();
            prefab.transform.Find("attach_skin").gameObject.AddComponent<RobeBodyVariant>();
            var slot = (string)piece["slot"];
            shared.m_armorMaterial = null;
            // Only Chest and Legs slots get a body material. It is copied from the base item's
            // armor material with the piece's "_under" texture. "_under_n" may be absent, in which
            // case the bump map is set to null. Other slots keep a null armor material.
            if (slot == "Chest" || slot == "Legs")
            {
                var under = bundle.LoadAsset<Texture2D>(id + "_under");
                var underBump = bundle.LoadAsset<Texture2D>(id + "_under_n");
                var sourceUnderMaterial = baseItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                if (under == null || sourceUnderMaterial == null) throw new InvalidDataException("Missing masked body material: " + id);
                var underMaterial = new Material(sourceUnderMaterial) { name = id + "_body" };
                var s = slot == "Chest" ? "_Chest" : "_Legs";
                underMaterial.SetTexture(s + "Tex", under); underMaterial.SetTexture(s + "BumpMap", underBump);
                if (underMaterial.HasProperty(s + "Metal")) underMaterial.SetTexture(s + "Metal", null);
                shared.m_armorMaterial = underMaterial;
            }
            // The new item data is reset to quality 1, stack 1 and full durability.
            drop.m_itemData.m_shared = shared; drop.m_itemData.m_dropPrefab = prefab; drop.m_itemData.m_quality = 1; drop.m_itemData.m_stack = 1; drop.m_itemData.m_durability = shared.m_maxDurability;
            ArmorPresentation.Apply(prefab, prefab.transform.Find("log"), ArmorPresentation.GroundStyle.Robe);
            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false))) throw new InvalidOperationException("Item registration rejected: " + id);
        }

        internal static void AddWords(Localization loc, string language)
        {
            if (loc == null) return;
            // AddWord is looked up by name through AccessTools and called by reflection.
            var add = AccessTools.Method(typeof(Localization), "AddWord");
            foreach (var set in Profiles)
                foreach (JObject piece in (JArray)set["pieces"])
                {
                    var key = "item_" + ((string)piece["id"]).ToLowerInvariant();
                    // Falls back to English text when the piece has no entry for the selected
                    // language; with neither present, the piece is skipped.
                    var text = piece["text"]?[language ?? "English"] ?? piece["text"]?["English"];
                    if (text == null) continue;
                    // The key has no "$". For example, id "RobeChest" becomes "item_robechest" and
                    // "item_robechest_description".
                    add.Invoke(loc, new object[] { key, (string)text["name"] });
                    add.Invoke(loc, new object[] { key + "_description", (string)text["description"] });
                }
        }
    }

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class RobeLanguage { private static void Postfix(Localization __instance, string language) { RobeSets.AddWords(__instance, language); } }

    internal sealed class RobeBodyVariant : MonoBehaviour
    {
        private VisEquipment wearer;
        private SkinnedMeshRenderer[] skins;
        private int current = -1;
        /// <summary>
        /// Resetting current forces a full rebind every time the object becomes active.
        /// </summary>
        private void OnEnable() { current = -1; Refresh(); }
        /// <summary>
        /// Runs every frame but returns early unless the wearer's model index has changed.
        /// </summary>
        private void LateUpdate() { Refresh(); }
        internal void Refresh()
        {
            if (wearer == null) wearer = GetComponentInParent<VisEquipment>();
            // Without a VisEquipment parent, for example on a ground drop, nothing is bound.
            if (wearer == null) return;
            var index = wearer.GetModelIndex();
            if (index == current) return;
            current = index;
            if (skins == null) skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var body = wearer.m_bodyModel;
            foreach (var skin in skins)
            {
                // The robe skins borrow the body's root bone and bone array directly. This relies
                // on the robe's bone order matching the body's, as Validate checks.
                skin.rootBone = body.rootBone; skin.bones = body.bones;
                skin.quality = SkinQuality.Bone4;
                // Model index 0 shows the "male" mesh, and any other index shows the "female"
                // mesh.
                skin.gameObject.SetActive(skin.name == (index == 0 ? "male" : "female"));
            }
        }
    }
}
