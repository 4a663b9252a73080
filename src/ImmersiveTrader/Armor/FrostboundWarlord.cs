/*
 * Adds three armor pieces (a helmet, a chest piece and leg armor) to the game. Each piece is built
 * from a JSON description embedded in the assembly and from a Unity asset bundle. Start hooks
 * Register to Jotunn's vanilla-prefab event. Register parses the JSON into the shared static data
 * field and loads the bundle into the shared assets field, checks the bundle against the player
 * skeleton, and builds an optional set-bonus effect. It then clones a bronze base item for each
 * piece in MakeItem and adds the localized words. Two Harmony postfixes rely on that shared state:
 * one adjusts the equipped visuals, and one re-adds the words whenever a language is set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using ObriNia.ItemKit;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// Tables for two extra skinned joints. Names must match bones 53 and 54 of each garment mesh,
    /// as ValidateAssets checks. The From and To entries pair by index, so joint 0 pairs 45 with 46
    /// and joint 1 pairs 49 with 50.
    /// </summary>
    internal static class FrostboundArticulationMath
    {
        /// <summary>
        /// The result is positioned at pivot as transformed by the to matrix. Its rotation is
        /// halfway between the two rotations and its scale is one. For example, if from has no
        /// rotation and to is turned 90 degrees about X, the frame is turned 45 degrees about X.
        /// </summary>
        internal static Matrix4x4 JointFrame(int joint, Matrix4x4 from, Matrix4x4 to, Vector3 pivot, Vector3 unused)
        {
            return Matrix4x4.TRS(to.MultiplyPoint3x4(pivot), Quaternion.Slerp(from.rotation, to.rotation, 0.5f), Vector3.one);
        }

        internal static readonly string[] Names = new string[] { "TDG_FW_Kneecap_L", "TDG_FW_Kneecap_R" };
        internal static readonly int[] From = new int[] { 45, 49 };
        internal static readonly int[] To = new int[] { 46, 50 };
    }

    /// <summary>
    /// The postfix runs after AttachArmor has built the item's visuals, which it receives as
    /// __result.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class FrostboundWarlordSkinQuality
    {
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, int itemHash, List<GameObject> __result)
        {
            // Every later step reads the body model or the ObjectDB, so any missing part of that
            // state ends the postfix without changes.
            if (__instance == null || __instance.m_bodyModel == null || __result == null || ObjectDB.instance == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            // The ordinal prefix test limits the work to items whose prefab name starts with
            // IT_FrostboundWarlord. Other armor keeps the game's own attach result.
            if (prefab == null || !prefab.name.StartsWith("IT_FrostboundWarlord", StringComparison.Ordinal)) return;
            foreach (var visual in __result)
            {
                if (visual == null) continue;
                // Inactive children are included, so hidden sub-meshes also take the body's skin
                // quality.
                foreach (var skinned in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    skinned.quality = __instance.m_bodyModel.quality;
                // This runs once for each attached visual, after its renderers have been given the
                // body's quality.
                FrostboundArticulation.Attach(__instance.m_bodyModel, visual);
            }
        }
    }

    internal static class FrostboundWarlord
    {
        /// <summary>
        /// Filled by Register and read by MakeItem while the items are built.
        /// </summary>
        private static AssetBundle assets;
        /// <summary>
        /// The parsed runtime JSON. AddWords reads it on every language setup, and while it is null
        /// AddWords does nothing.
        /// </summary>
        private static JObject data;
        /// <summary>
        /// Set only when all three pieces succeed. It stops Register from running a second time.
        /// </summary>
        private static bool registered;
        private static Harmony garmentHarmony;

        internal static void Warn(string message)
        {
            Plugin.Log.LogWarning("Frostbound Warlord: " + message);
        }
        internal static void Start()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        internal static void Stop()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // The null-conditional call means Stop does nothing to Harmony patches while
            // garmentHarmony is null.
            garmentHarmony?.UnpatchSelf();
        }
        /// <summary>
        /// Reads an embedded resource whose name is the fixed namespace prefix plus name, and
        /// returns all its bytes. If the resource does not exist, it throws instead of returning
        /// null.
        /// </summary>
        private static byte[] Resource(string name)
        {
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImmersiveTrader.Armor.assets." + name))
            {
                if (input == null)
                    throw new FileNotFoundException("Missing embedded Frostbound Warlord resource: " + name);
                using (MemoryStream output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
        private static void Register()
        {
            // Register is an event handler, so this guard makes repeated event raises harmless
            // after a full registration.
            if (registered) return;
            try
            {
                data = JObject.Parse(Encoding.UTF8.GetString(Resource("frostbound_warlord.runtime.json")));
                // Every piece is checked before the bundle loads. If any prefab id is already
                // taken, the whole set is abandoned before anything is created.
                foreach (JObject piece in (JArray)data["pieces"])
                {
                    string id = (string)piece["id"];
                    if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
                        throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
                }

                assets = ExternalAssets.File("frostbound_warlord.bundle", "TDG_FrostboundWarlordHelmet_visual");
                // A null bundle throws here. The outer catch then logs the error, and no items are
                // made.
                if (assets == null) throw new InvalidDataException("Cannot load the Frostbound Warlord Unity asset bundle");
                ValidateAssets();

                // Stays null when the JSON has no setBonus. MakeItem then leaves the set fields
                // cleared.
                StatusEffect effect = null;
                JObject bonus = data["setBonus"] as JObject;
                if (bonus != null)
                {
                    var effectData = (JObject)bonus["effect"];
                    SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                    se.name = (string)effectData["id"];
                    // The name key is "$se_" plus the lowercase effect id, and the tooltip key
                    // adds "_tooltip". AddWords fills in both keys.
                    se.m_name = EffectKey(se.name); se.m_tooltip = se.m_name + "_tooltip";
                    se.m_icon = assets.LoadAsset<Sprite>("TDG_FrostboundWarlordHelmet_icon");
                    // Only fields present in the JSON are overwritten. Unknown or unconvertible
                    // fields produce warnings rather than stopping registration.
                    FrostboundWarlordJson.Apply(se, (JObject)effectData["fields"], se.name);
                    if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
                        throw new InvalidOperationException("Set effect registration was rejected");
                    effect = se;
                }

                // Each piece is built in its own try block. A failure in one piece is logged, and
                // the other pieces are still created.
                int done = 0;
                foreach (JObject piece in (JArray)data["pieces"])
                {
                    try { MakeItem(piece, bonus, effect); done++; }
                    catch (Exception e) { Plugin.Log.LogError("Frostbound Warlord item " + piece["id"] + ": " + e); }
                }
                // Exactly three successes are needed. With 2 of 3 done, registered stays false,
                // but the handler is still removed on the next line, so this event does not retry.
                registered = done == 3;
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                // The words are added at once for the current language. If no language is
                // reported, English is used. Later language changes go through the SetupLanguage
                // patch.
                AddWords(Localization.instance, Localization.instance?.GetSelectedLanguage() ?? "English");
                if (registered) Plugin.Log.LogInfo("Frostbound Warlord: 3/3 replacement items registered by DalteVo (Unity bundle, compressed BC7 textures).");
                else Plugin.Log.LogError("Frostbound Warlord: incomplete registration (" + done + "/3); see the item errors above.");
            }
            catch (Exception e) { Plugin.Log.LogError("Frostbound Warlord initialization: " + e); }
        }

        /// <summary>
        /// Throws on the first mismatch between the bundle and the live player prefab, and so stops
        /// the whole registration before any item exists.
        /// </summary>
        private static void ValidateAssets()
        {
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            SkinnedMeshRenderer playerBody = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
            // The player's body mesh must have exactly 53 bones. The garment meshes extend that
            // list to 55.
            if (playerBody == null || playerBody.bones.Length != 53)
                throw new InvalidDataException("The current Valheim player skeleton is incompatible with Frostbound Warlord");
            foreach (JObject piece in (JArray)data["pieces"])
            {
                string id = (string)piece["id"];
                GameObject visual = assets.LoadAsset<GameObject>(id + "_visual");
                if (visual == null || visual.transform.Find("log") == null)
                    throw new InvalidDataException("Missing bundled visual: " + id);
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    int materials = renderer.sharedMaterials.Length;
                    // The helmet must have exactly one material and the legs exactly two. Any
                    // other piece may have one or two.
                    if (!(id.EndsWith("Helmet", StringComparison.Ordinal) ? materials == 1 : id.EndsWith("Legs", StringComparison.Ordinal) ? materials == 2 : materials == 1 || materials == 2))
                        throw new InvalidDataException("Frostbound Warlord garment material is missing: " + id);
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        Texture texture = material == null ? null : material.mainTexture;
                        // Every material on every renderer needs a square main texture at least
                        // 256 px wide. A 512x256 texture fails this check.
                        if (texture == null || texture.width < 256 || texture.width != texture.height)
                            throw new InvalidDataException("Frostbound Warlord source texture must be square and at least 256 px: " + id);
                    }
                }
                foreach (SkinnedMeshRenderer skinned in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Both the bind poses and the bone list must hold 55 entries: the 53 body
                    // bones plus the two joints named in FrostboundArticulationMath.
                    if (skinned.sharedMesh == null || skinned.sharedMesh.bindposes.Length != 55 || skinned.bones.Length != 55)
                        throw new InvalidDataException("Frostbound Warlord bind-pose count differs: " + id);
                    // Bones 0 to 52 must carry the player's bone names in the same order.
                    // Otherwise the garment would follow the wrong bones when skinned to the body.
                    for (int index = 0; index < playerBody.bones.Length; index++)
                    {
                        if (skinned.bones[index] == null || playerBody.bones[index] == null || skinned.bones[index].name != playerBody.bones[index].name)
                            throw new InvalidDataException("Frostbound Warlord skeleton order differs: " + id + " at bone " + index);
                    }
                    for (int armor = 0; armor < 2; armor++)
                    {
                        // Bone 53 must be named TDG_FW_Kneecap_L and bone 54 TDG_FW_Kneecap_R.
                        if (skinned.bones[53 + armor] == null || skinned.bones[53 + armor].name != FrostboundArticulationMath.Names[armor])
                            throw new InvalidDataException("Frostbound armor joint differs: " + id + " at " + armor);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one item by cloning the bronze base for the piece's m_itemType. It then swaps in
        /// the bundled model and materials and registers the result with Jotunn. Any failure throws
        /// back to the per-piece catch in Register.
        /// </summary>
        private static void MakeItem(JObject game, JObject bonus, StatusEffect effect)
        {
            string id = (string)game["id"];
            string type = (string)game["shared"]["m_itemType"];
            if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
                throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
            // Bases has only the keys Helmet, Chest and Legs. Any other m_itemType makes the
            // indexer throw KeyNotFoundException.
            GameObject original = PrefabManager.Instance.GetPrefab(Bases[type]);
            if (original == null) throw new InvalidOperationException("Missing base item " + Bases[type]);
            GameObject visual = assets.LoadAsset<GameObject>(id + "_visual");
            Sprite icon = assets.LoadAsset<Sprite>(id + "_icon");
            if (visual == null || icon == null) throw new InvalidDataException("Missing model or icon for " + id);

            GameObject item = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), original);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            drop.m_itemData = original.GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.ItemData.SharedData shared = Stats.Copy(drop.m_itemData.m_shared);
            FrostboundWarlordJson.Apply(shared, (JObject)game["shared"], id);
            shared.m_name = ItemKey(id); shared.m_description = ItemKey(id) + "_description";
            shared.m_icons = new[] { icon };
            // Set, set size and equip effects from the bronze base are cleared. Only the
            // Frostbound set bonus, when present, is applied below.
            shared.m_setName = ""; shared.m_setSize = 0; shared.m_setStatusEffect = null; shared.m_equipStatusEffect = null;
            if (effect != null)
            {
                shared.m_setName = (string)bonus["name"];
                shared.m_setSize = (int)bonus["size"];
                shared.m_setStatusEffect = effect;
            }

            // Children are removed from the last index down, so destroying one does not shift the
            // indices still to be visited.
            for (int i = item.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = item.transform.GetChild(i);
                if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            GameObject prefabModel = UnityEngine.Object.Instantiate(visual, item.transform);
            // The children list is copied first because reparenting changes the collection being
            // walked. The bundle's children become direct children of the item, and the empty
            // wrapper is then destroyed.
            foreach (Transform child in prefabModel.transform.Cast<Transform>().ToList())
                child.SetParent(item.transform, false);
            UnityEngine.Object.DestroyImmediate(prefabModel);
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            // The first material slot is built from the bundle's "log" mesh. That mesh was
            // required by ValidateAssets.
            Material part = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
            Material material = MakeMaterial(game, part, original);
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                // A renderer with two slots keeps its own second material, rebuilt through
                // MakeMaterial. Any other renderer gets the single shared material.
                if (materials.Length == 2)
                {
                    Material secondMaterial = MakeMaterial(game, materials[1], original);
                    renderer.sharedMaterials = new[] { material, secondMaterial };
                }
                else renderer.sharedMaterial = material;
            }
            if (type == "Chest" || type == "Legs")
            {
                Texture2D under = assets.LoadAsset<Texture2D>(id + "_under");
                Texture2D normal = assets.LoadAsset<Texture2D>(id + "_under_n");
                Material armorMaterial = original.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                // Cleared first, so a chest or legs piece without an "_under" texture has no body
                // material at all instead of the bronze one.
                shared.m_armorMaterial = null;
                if (under != null && armorMaterial != null)
                {
                    Material under_mat = new Material(armorMaterial) { name = id + "_under" };
                    // For legs this writes _LegsTex, _LegsBumpMap and _LegsMetal. For the chest it
                    // writes the _Chest forms of the same properties.
                    string prefix = type == "Legs" ? "_Legs" : "_Chest";
                    under_mat.SetTexture(prefix + "Tex", under);
                    under_mat.SetTexture(prefix + "BumpMap", normal);
                    under_mat.SetTexture(prefix + "Metal", null);
                    shared.m_armorMaterial = under_mat;
                }
            }

            foreach (Transform transform in item.GetComponentsInChildren<Transform>(true))
                transform.gameObject.layer = item.layer;
            drop.m_itemData.m_shared = shared;
            drop.m_itemData.m_dropPrefab = item;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_stack = 1;
            // New items start at quality 1 and a stack of 1, with full durability taken from the
            // JSON-adjusted shared data.
            drop.m_itemData.m_durability = shared.m_maxDurability;
            ArmorPresentation.Apply(item, item.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);
            if (!ItemManager.Instance.AddItem(new CustomItem(item, false))) throw new InvalidOperationException("Jotunn rejected " + id);
        }

        /// <summary>
        /// Builds a material from the base item's Custom/Creature material, or from that shader
        /// when the base item has none. It then fills the material with textures from source and
        /// checks that they took effect.
        /// </summary>
        private static Material MakeMaterial(JObject game, Material source, GameObject original)
        {
            Material parent = original.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
            Shader shader = parent != null ? parent.shader : Shader.Find("Custom/Creature");
            if (shader == null) throw new InvalidOperationException("Valheim's armor shader is unavailable");
            Material material = parent != null ? new Material(parent) : new Material(shader);
            material.name = (string)game["id"] + "_material";
            var albedo = source == null ? null : source.mainTexture as Texture2D;
            if (albedo == null || albedo.width < 256 || albedo.width != albedo.height)
                throw new InvalidDataException("Missing or invalid albedo: " + game["id"]);

            Texture2D normal = source.GetTexture("_BumpMap") as Texture2D;
            Texture2D metal = source.GetTexture("_MetallicGlossMap") as Texture2D;
            // The normal map must be square and at least 256 px wide. The metallic map must be
            // square and at least 64 px wide.
            if (normal == null || metal == null || normal.width < 256 || normal.width != normal.height
                || metal.width < 64 || metal.width != metal.height)
                throw new InvalidDataException("Frostbound Warlord requires the original full-resolution PBR normal and metallic/smoothness maps");
            material.SetTexture("_MainTex", albedo);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            foreach (string key in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            {
                if (material.HasProperty(key))
                    material.SetTexture(key, source.HasProperty(key) ? source.GetTexture(key) : null);
            }
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            bool gloss = source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
            SetFloat(material, "_Metallic", gloss ? 1 : 0); SetFloat(material, "_UseGlossmap", gloss ? 1 : 0);
            // This default can be overridden by the JSON "material" floats, which are applied
            // after it.
            SetFloat(material, "_Glossiness", .22f);
            if (game["material"] is JObject values)
                foreach (JProperty value in values.Properties()) SetFloat(material, value.Name, (float)value.Value);
            if (material.HasProperty("_MetalColor")) material.SetColor("_MetalColor", Color.white);
            // These two values are set after the JSON floats, so JSON entries for _BumpScale or
            // _MetalGloss have no effect.
            SetFloat(material, "_BumpScale", 1); SetFloat(material, "_MetalGloss", 1);
            if (gloss) material.EnableKeyword("_METALLICGLOSSMAP");
            if (material.HasProperty("_BumpMap") && material.GetTexture("_BumpMap") != null) material.EnableKeyword("_NORMALMAP");
            material.EnableKeyword("_TWOSIDEDNORMALS_ON"); material.EnableKeyword("_ADDRAIN_ON");
            // A property name the shader ignores would leave _MainTex unbound. This check turns
            // that into an item error.
            if (material.GetTexture("_MainTex") != albedo) throw new InvalidDataException("Armor albedo binding failed: " + game["id"]);
            Plugin.Log.LogInfo("Frostbound Warlord PBR maps: normal " + normal.width + "x" + normal.height + ", metallic/smoothness " + metal.width + "x" + metal.height);
            Plugin.Log.LogInfo("Frostbound Warlord material: " + game["id"] + " -> " + albedo.name + " (" + albedo.width + "x" + albedo.height + "), " + material.shader.name);
            return material;
        }
        private static void SetFloat(Material mat, string key, float value) { if (mat.HasProperty(key)) mat.SetFloat(key, value); }
        /// <summary>
        /// Each ingredient's upgrade amount comes from the "upgrade" object when it is listed
        /// there. Otherwise it is half the craft amount, rounded up: 5 gives 3 and 1 gives 1.
        /// </summary>
        private static void AddRecipe(string id, JObject recipe)
        {
            if (recipe == null) return;
            var requirements = new List<RequirementConfig>();
            foreach (var requirement in (JObject)recipe["ingredients"])
                requirements.Add(new RequirementConfig(requirement.Key, (int)requirement.Value, (int?)recipe["upgrade"]?[requirement.Key] ?? (((int)requirement.Value + 1) / 2), true));
            var config = new RecipeConfig { Name = "Recipe_" + id, Item = id, Amount = 1, CraftingStation = (string)recipe["station"], MinStationLevel = (int)recipe["minStation"], Requirements = requirements.ToArray() };
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config))) Warn("Recipe rejected: " + id);
        }

        /// <summary>
        /// An id of TDG_Axe becomes "$item_tdg_axe". AddWords later stores it without the dollar
        /// sign.
        /// </summary>
        private static string ItemKey(string id) { return "$item_" + id.ToLowerInvariant(); }
        private static string EffectKey(string id) { return "$se_" + id.ToLowerInvariant(); }
        /// <summary>
        /// The text comes from the language entry under "text". If that entry is absent, the English
        /// entry is used, and without that the object itself.
        /// </summary>
        private static JObject Text(JObject value, string language) { return value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value; }

        internal static void AddWords(Localization loc, string language)
        {
            if (data == null || loc == null) return;
            // AddWord is called through reflection. Each key is stored without its leading '$',
            // and a missing text value becomes an empty string.
            var add = AccessTools.Method(typeof(Localization), "AddWord");
            Action<string, string> word = (key, value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value ?? "" });
            foreach (JObject piece in (JArray)data["pieces"])
            {
                string key = ItemKey((string)piece["id"]); JObject text = Text(piece, language);
                word(key, (string)text["name"]); word(key + "_description", (string)text["description"]);
            }
            // Effect words are added only when setBonus has an effect object, which mirrors how
            // Register creates the effect.
            JObject bonus = data["setBonus"]?["effect"] as JObject;
            if (bonus != null)
            {
                string key = EffectKey((string)bonus["id"]); JObject text = Text(bonus, language);
                word(key, (string)text["name"]); word(key + "_tooltip", (string)text["tooltip"]);
            }
        }

        /// <summary>
        /// Maps each m_itemType to the bronze prefab that MakeItem clones. The chosen base supplies
        /// the starting stats, shader and body material.
        /// </summary>
        private static readonly Dictionary<string, string> Bases = new Dictionary<string, string> { { "Helmet", "HelmetBronze" }, { "Chest", "ArmorBronzeChest" }, { "Legs", "ArmorBronzeLegs" } };
    }

    /// <summary>
    /// The words are added again after every language setup, so the item and effect names follow a
    /// language change.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class FrostboundWarlordLanguagePatch { static void Postfix(Localization __instance, string language) { FrostboundWarlord.AddWords(__instance, language); } }

    internal static class FrostboundWarlordJson
    {
        /// <summary>
        /// Sets public instance fields on target by name from the JSON object. A field the type
        /// lacks, or a value that fails to convert, logs a warning naming context and skips only
        /// that field.
        /// </summary>
        public static void Apply(object target, JObject fields, string context)
        {
            foreach (JProperty field in fields.Properties())
            {
                FieldInfo info = target.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.Public);
                if (info == null)
                {
                    FrostboundWarlord.Warn(context + ": the game has no field '" + field.Name + "' on " + target.GetType().Name);
                    continue;
                }
                try { info.SetValue(target, Convert(info.FieldType, field.Value)); }
                catch (Exception exception) { FrostboundWarlord.Warn(context + "." + field.Name + ": " + exception.Message); }
            }
        }

        /// <summary>
        /// Converts one JSON token to the field's type. Arrays and lists are converted element by
        /// element through the same method. Any other JSON object creates a new instance and fills
        /// it through Apply.
        /// </summary>
        private static object Convert(Type target, JToken value)
        {
            // An enum accepts a case-insensitive name such as "chest" or a plain number.
            if (target.IsEnum) return value.Type == JTokenType.String ? Enum.Parse(target, (string)value, true) : Enum.ToObject(target, (int)value);
            if (target == typeof(bool)) return (bool)value;
            if (target == typeof(int)) return (int)value;
            if (target == typeof(float)) return (float)value;
            if (target == typeof(double)) return (double)value;
            if (target == typeof(string)) return (string)value;
            if (target == typeof(Vector3)) { JArray v = (JArray)value; return new Vector3((float)v[0], (float)v[1], (float)v[2]); }
            // A three-element array sets alpha to 1, so [1, 0.5, 0] becomes Color(1, 0.5, 0, 1).
            if (target == typeof(Color)) { JArray v = (JArray)value; return new Color((float)v[0], (float)v[1], (float)v[2], v.Count > 3 ? (float)v[3] : 1f); }
            if (target.IsArray)
            {
                Type element = target.GetElementType(); JArray values = (JArray)value;
                Array result = Array.CreateInstance(element, values.Count);
                for (int i = 0; i < values.Count; i++) result.SetValue(Convert(element, values[i]), i);
                return result;
            }
            if (target.IsGenericType && target.GetGenericTypeDefinition() == typeof(List<>))
            {
                System.Collections.IList result = (System.Collections.IList)Activator.CreateInstance(target);
                foreach (JToken element in (JArray)value) result.Add(Convert(target.GetGenericArguments()[0], element));
                return result;
            }
            // The nested instance needs a parameterless constructor. Warnings for its fields carry
            // the type's name as context.
            if (value is JObject nested) { object result = Activator.CreateInstance(target); Apply(result, nested, target.Name); return result; }
            throw new NotSupportedException("cannot set a " + target.Name + " from json");
        }
    }
}
