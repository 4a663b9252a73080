/*
 * Builds armor items and an optional set-bonus status effect at runtime from an embedded JSON
 * description and a Unity asset bundle, once the game's base prefabs are available. Register
 * parses the JSON, checks for existing prefabs, validates the bundled visuals against the player
 * skeleton, creates the set effect, then calls MakeItem for each piece. MakeItem clones a bronze
 * base item, replaces its visuals and materials through MakeMaterial, and applies JSON stat
 * overrides through EmeraldWarlordJson. Localized names are added after registration and again by
 * a Harmony postfix whenever the game sets up a language. The static data and assets fields are
 * filled by Register and read by the other methods, so those methods depend on Register having
 * run.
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
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor {
    /// <summary>Registers the three runtime pieces and their common set.</summary>
    internal static class EmeraldWarlord {
        /// <summary>
        /// Loaded bundle, kept for the lifetime of the class so that MakeItem and the icon lookups
        /// can load assets from it after validation.
        /// </summary>
        private static AssetBundle assets;
        /// <summary>
        /// Parsed runtime JSON; AddWords returns early while this is null, so no words are added
        /// before Register has parsed it.
        /// </summary>
        private static JObject data;
        /// <summary>
        /// Becomes true only when all three pieces register; it guards against a second run if the
        /// event fires again before the handler is removed.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Grey level used for the emission colour when a material has an emission map: 0.35 on
        /// each of R, G and B, with alpha 1.
        /// </summary>
        private const float GlowStrength = 0.35f;
        private static Harmony garmentHarmony;
        internal static void Warn(string message) { Plugin.Log.LogWarning("Emerald Warlord: " + message); }

        /// <summary>
        /// Defers all work until the game's base prefabs exist, because MakeItem clones base items
        /// and ValidateAssets reads the Player prefab.
        /// </summary>
        internal static void Start() {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Removes the handler; the null-conditional means unpatching only happens if a Harmony
        /// instance was assigned.
        /// </summary>
        internal static void Stop() {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            garmentHarmony?.UnpatchSelf();
        }

        /// <summary>
        /// Reads an embedded resource fully into memory. The manifest name is the fixed prefix plus
        /// the given name, for example "ImmersiveTrader.Armor.assets.emerald_warlord.runtime.json";
        /// a missing resource throws, which Register catches and logs.
        /// </summary>
        static byte[] Resource(string name) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImmersiveTrader.Armor.assets." + name)) {
                if (stream == null) throw new FileNotFoundException("Missing embedded Emerald Warlord resource: " + name);
                using (MemoryStream m = new MemoryStream()) { stream.CopyTo(m); return m.ToArray(); }
            }
        }

        /// <summary>
        /// Maps a piece's m_itemType string to the base prefab it is cloned from; any other slot
        /// value throws KeyNotFoundException inside MakeItem, and that piece is logged and skipped.
        /// </summary>
        static readonly Dictionary<string, string> Bases = new Dictionary<string, string> {
            ["Helmet"] = "HelmetBronze",
            ["Chest"]  = "ArmorBronzeChest",
            ["Legs"]   = "ArmorBronzeLegs",
        };

        /// <summary>
        /// One attempt at registration: any failure before the item loop aborts everything, while a
        /// failure inside the loop only skips that piece.
        /// </summary>
        static void Register() {
            if (registered) return;
            try {
                data = JObject.Parse(Encoding.UTF8.GetString(Resource("emerald_warlord.runtime.json")));
                // Checks every piece before touching the bundle, so an id that is already
                // registered stops the whole set rather than leaving it half built.
                foreach (JObject piece in (JArray)data["pieces"]) {
                    string id = (string)piece["id"];
                    if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null) throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
                }
                assets = ExternalAssets.File("emerald_warlord.bundle", "TDG_EmeraldWarlordHelmet_visual");
                if (assets == null) throw new InvalidDataException("Cannot load the Emerald Warlord Unity asset bundle");
                ValidateAssets();
                // The effect stays null when the JSON has no setBonus, and MakeItem then leaves
                // the set fields cleared.
                StatusEffect effect = null;
                JObject bonus = data["setBonus"] as JObject;
                if (bonus != null) {
                    JObject fields = (JObject)bonus["effect"];
                    SE_Stats source = ScriptableObject.CreateInstance<SE_Stats>();
                    source.name = (string)fields["id"];
                    // Localization keys come from the effect id, for example an id "SetA" gives
                    // "$se_seta" and "$se_seta_tooltip", and these must match the keys AddWords
                    // writes.
                    source.m_name = EffectKey(source.name); source.m_tooltip = source.m_name + "_tooltip";
                    source.m_icon = assets.LoadAsset<Sprite>("TDG_EmeraldWarlordHelmet_icon");
                    EmeraldWarlordJson.Apply(source, (JObject)fields["fields"], source.name);
                    // A rejected effect throws here, before any item is made, so no piece can
                    // reference an effect the game does not know.
                    if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(source, false))) throw new InvalidOperationException("Set effect registration was rejected");
                    effect = source;
                }
                int done = 0;
                foreach (JObject piece in (JArray)data["pieces"]) {
                    try { MakeItem(piece, bonus, effect); done++; } catch (Exception ex) { Plugin.Log.LogError("Emerald Warlord item " + piece["id"] + ": " + ex); }
                }
                // The handler is removed even after a partial result (say 2/3), so missing pieces
                // are not retried on a later event.
                registered = done == 3; PrefabManager.OnVanillaPrefabsAvailable -= Register;
                // If Localization.instance is null, AddWords returns at once; the Harmony postfix
                // adds the words later when the language is set up.
                AddWords(Localization.instance, Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage());
                if (registered) Plugin.Log.LogInfo("Emerald Warlord: 3/3 replacement items registered by DalteVo (Unity bundle, compressed BC7 textures).");
                else Plugin.Log.LogError("Emerald Warlord: incomplete registration (" + done + "/3); see the item errors above.");
            } catch (Exception ex) { Plugin.Log.LogError("Emerald Warlord initialization: " + ex); }
        }

        /// <summary>
        /// Rejects the bundle unless it matches the running game: the player "body" mesh must have
        /// 53 bones, and every garment mesh must list those 53 bones in the same order followed by
        /// two extra joints.
        /// </summary>
        static void ValidateAssets() {
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            SkinnedMeshRenderer body = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
            if (body == null || body.bones.Length != 53) throw new InvalidDataException("The current Valheim player skeleton is incompatible with Emerald Warlord");
            foreach (JObject piece in (JArray)data["pieces"]) {
                string id = (string)piece["id"];
                GameObject prefab = assets.LoadAsset<GameObject>(id + "_visual");
                // A "log" child is required because MakeItem takes its source material from it and
                // ArmorPresentation receives it.
                if (prefab == null || prefab.transform.Find("log") == null) throw new InvalidDataException("Missing bundled visual: " + id);
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                    // Helmets carry one material per renderer and the other slots two, which
                    // matches the two-slot branch in MakeItem.
                    int requiredMaterials = id.EndsWith("Helmet", StringComparison.Ordinal) ? 1 : 2;
                    if (renderer.sharedMaterials.Length != requiredMaterials) throw new InvalidDataException("Emerald Warlord garment material is missing: " + id);
                    foreach (Material material in renderer.sharedMaterials) {
                        Texture main = material == null ? null : material.mainTexture;
                        if (main == null || main.width < 256 || main.width != main.height) throw new InvalidDataException("Emerald Warlord source texture must be square and at least 256 px: " + id);
                    }
                }
                foreach (SkinnedMeshRenderer mesh in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                    // 55 is the 53 player bones plus the two joints named in
                    // EmeraldArticulationMath.Names; meshes with any other count are refused.
                    if (mesh.sharedMesh == null || mesh.sharedMesh.bindposes.Length != 55 || mesh.bones.Length != 55) throw new InvalidDataException("Emerald Warlord bind-pose count differs: " + id);
                    // The comparison is by name and index, so a garment whose bones are renamed or
                    // reordered fails even if the count is right.
                    for (int i = 0; i < body.bones.Length; i++) if (mesh.bones[i] == null || body.bones[i] == null || mesh.bones[i].name != body.bones[i].name) throw new InvalidDataException("Emerald Warlord skeleton order differs: " + id + " at bone " + i);
                    for (int i = 0; i < 2; i++) if (mesh.bones[53 + i] == null || mesh.bones[53 + i].name != EmeraldArticulationMath.Names[i]) throw new InvalidDataException("Emerald armor joint differs: " + id + " at " + i);
                }
            }
        }

        /// <summary>
        /// Builds one item: it clones the base prefab, swaps in the bundled visual, rebuilds its
        /// materials, applies the JSON overrides and set data, and hands the result to Jotunn.
        /// </summary>
        static void MakeItem(JObject game, JObject bonus, StatusEffect effect) {
            string id = (string)game["id"]; string slot = (string)game["shared"]["m_itemType"];
            if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null) throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
            GameObject b = PrefabManager.Instance.GetPrefab(Bases[slot]); if (b == null) throw new InvalidOperationException("Missing base item " + Bases[slot]);
            GameObject model = assets.LoadAsset<GameObject>(id + "_visual"); Sprite icon = assets.LoadAsset<Sprite>(id + "_icon");
            if (model == null || icon == null) throw new InvalidDataException("Missing model or icon for " + id);
            GameObject p = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), b); ItemDrop drop = p.GetComponent<ItemDrop>();
            // Gives the clone its own item data so that later edits do not go through the base
            // item's instance.
            drop.m_itemData = b.GetComponent<ItemDrop>().m_itemData.Clone();
            ItemDrop.ItemData.SharedData shared = Stats.Copy(drop.m_itemData.m_shared);
            // JSON overrides are applied before the fixed name, icon and set fields below, so
            // those fields always end with the values set here.
            EmeraldWarlordJson.Apply(shared, (JObject)game["shared"], id);
            shared.m_name = ItemKey(id); shared.m_description = ItemKey(id) + "_description"; shared.m_icons = new[] { icon };
            // Clears set and equip effects inherited from the bronze base, so the item only
            // carries the set effect created in Register.
            shared.m_setName = ""; shared.m_setSize = 0; shared.m_setStatusEffect = null; shared.m_equipStatusEffect = null;
            if (effect != null) { shared.m_setName = (string)bonus["name"]; shared.m_setSize = (int)bonus["size"]; shared.m_setStatusEffect = effect; }
            // Iterates backwards because destroying a child shifts the indices of the children
            // after it; this removes the base's visual and attach points.
            for (int i = p.transform.childCount - 1; i >= 0; i--) { Transform child = p.transform.GetChild(i); if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(child.gameObject); }
            GameObject copy = UnityEngine.Object.Instantiate(model, p.transform);
            // Moves the instantiated visual's children up to the prefab root and then destroys the
            // empty wrapper, so the new "log" child is a direct child where Find("log") can reach
            // it.
            foreach (Transform child in copy.transform.Cast<Transform>().ToList()) child.SetParent(p.transform, false);
            UnityEngine.Object.DestroyImmediate(copy);
            Renderer[] renderers = p.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            // Every single-material renderer and every first slot share one material built from
            // the bundle's "log" material.
            Material sourceMaterial = model.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
            Material shader = MakeMaterial(game, sourceMaterial, b);
            foreach (Renderer renderer in renderers) {
                Material[] original = renderer.sharedMaterials;
                // Two-material renderers keep their second slot separate: it is rebuilt from its
                // own source material as the liner.
                if (original.Length == 2) {
                    Material liner = MakeMaterial(game, original[1], b);
                    renderer.sharedMaterials = new[] { shader, liner };
                } else renderer.sharedMaterial = shader;
            }
            if (slot == "Chest" || slot == "Legs") {
                Texture2D under = assets.LoadAsset<Texture2D>(id + "_under"); Texture2D underNormal = assets.LoadAsset<Texture2D>(id + "_under_n");
                // Any body material inherited from the base is dropped, and a replacement is used
                // only when both the bundle underlay texture and the base material exist.
                Material sourceUnder = b.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial; shared.m_armorMaterial = null;
                if (under != null && sourceUnder != null) {
                    Material underlay = new Material(sourceUnder) { name = id + "_under" };
                    // Property names are built from the slot, for example "_ChestTex",
                    // "_ChestBumpMap" and "_ChestMetal"; the metal map is cleared so the base's
                    // map does not show through.
                    string prefix = slot == "Legs" ? "_Legs" : "_Chest";
                    underlay.SetTexture(prefix + "Tex", under); underlay.SetTexture(prefix + "BumpMap", underNormal);
                    underlay.SetTexture(prefix + "Metal", null);
                    shared.m_armorMaterial = underlay;
                }
            }
            // Puts every copied child on the root's layer, because bundle objects keep whatever
            // layer they were authored on.
            foreach (Transform transform in p.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = p.layer;
            drop.m_itemData.m_shared = shared; drop.m_itemData.m_dropPrefab = p; drop.m_itemData.m_quality = 1;
            // New items start at quality 1, a stack of 1 and full durability taken from the
            // overridden stats.
            drop.m_itemData.m_stack = 1; drop.m_itemData.m_durability = shared.m_maxDurability;
            ArmorPresentation.Apply(p, p.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);
            if (!ItemManager.Instance.AddItem(new CustomItem(p, false))) throw new InvalidOperationException("Jotunn rejected " + id);
        }

        /// <summary>
        /// Makes a Custom/Creature material. It copies the base item's first material using that
        /// shader if there is one, otherwise it finds the shader by name, then binds the source
        /// textures and applies default and JSON shading values.
        /// </summary>
        static Material MakeMaterial(JObject game, Material source, GameObject original) {
            Material donor = original.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
            Shader shader = donor == null ? Shader.Find("Custom/Creature") : donor.shader;
            if (shader == null) throw new InvalidOperationException("Valheim's armor shader is unavailable");
            Material mat = donor == null ? new Material(shader) : new Material(donor); mat.name = (string)game["id"] + "_material";
            Texture2D albedo = source == null ? null : source.mainTexture as Texture2D;
            // The albedo must be square and at least 256 px; for example, 512x256 is rejected.
            if (albedo == null || albedo.width < 256 || albedo.width != albedo.height) throw new InvalidDataException("Missing or invalid albedo: " + game["id"]);
            Texture2D normal = source.GetTexture("_BumpMap") as Texture2D;
            Texture2D smoothness = source.GetTexture("_MetallicGlossMap") as Texture2D;
            // The normal map must be square and at least 256 px, and the metallic/smoothness map
            // square and at least 64 px; either failing aborts this item.
            if (normal == null || smoothness == null || normal.width < 256 || normal.width != normal.height || smoothness.width < 64 || smoothness.width != smoothness.height) throw new InvalidDataException("Emerald Warlord requires the original full-resolution PBR normal and metallic/smoothness maps");
            mat.SetTexture("_MainTex", albedo); mat.SetTextureScale("_MainTex", Vector2.one); mat.SetTextureOffset("_MainTex", Vector2.zero);
            string[] maps = { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" };
            // Copies each map only if the new material has that slot; a source without the
            // property clears the slot instead of keeping the donor's texture.
            foreach (string key in maps) if (mat.HasProperty(key)) mat.SetTexture(key, source.HasProperty(key) ? source.GetTexture(key) : null);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            bool glow = mat.HasProperty("_EmissionMap") && mat.GetTexture("_EmissionMap") != null;
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", glow ? new Color(GlowStrength, GlowStrength, GlowStrength, 1f) : Color.black);
            // The emission keyword follows the colour above, so materials without an emission map
            // render no glow even if the donor had one.
            if (glow) mat.EnableKeyword("_EMISSION"); else mat.DisableKeyword("_EMISSION");
            bool physical = source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
            SetFloat(mat, "_Metallic", physical ? 1 : 0); SetFloat(mat, "_UseGlossmap", physical ? 1 : 0);
            SetFloat(mat, "_Glossiness", 0.22f);
            JObject shading = game["material"] as JObject;
            // JSON shading floats override the defaults set just above; a non-numeric value throws
            // and aborts this item.
            if (shading != null) foreach (JProperty property in shading.Properties()) SetFloat(mat, property.Name, (float)property.Value);
            if (mat.HasProperty("_MetalColor")) mat.SetColor("_MetalColor", Color.white);
            // These two are written after the JSON overrides, so they always end at 1.
            SetFloat(mat, "_BumpScale", 1f); SetFloat(mat, "_MetalGloss", 1f);
            if (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null) mat.EnableKeyword("_NORMALMAP");
            if (physical) mat.EnableKeyword("_METALLICGLOSSMAP");
            mat.EnableKeyword("_TWOSIDEDNORMALS_ON"); mat.EnableKeyword("_ADDRAIN_ON");
            // Reads the binding back to confirm the albedo actually landed on _MainTex.
            if (mat.GetTexture("_MainTex") != albedo) throw new InvalidDataException("Armor albedo binding failed: " + game["id"]);
            Plugin.Log.LogInfo("Emerald Warlord material: " + game["id"] + " -> " + albedo.name + " (" + albedo.width + "x" + albedo.height + "), " + mat.shader.name);
            return mat;
        }

        /// <summary>
        /// Skips properties the shader lacks, so the same settings can be applied to either donor
        /// or fresh materials.
        /// </summary>
        static void SetFloat(Material mat, string key, float value) { if (mat.HasProperty(key)) mat.SetFloat(key, value); }

        static void AddRecipe(string id, JObject recipe) {
            if (recipe == null) return;
            List<RequirementConfig> parts = new List<RequirementConfig>();
            // The upgrade amount comes from recipe.upgrade[name] when present, otherwise from half
            // the craft amount rounded up: 5 gives 3 and 4 gives 2.
            foreach (var need in (JObject)recipe["ingredients"]) parts.Add(new RequirementConfig(need.Key, (int)need.Value, (int?)recipe["upgrade"]?[need.Key] ?? ((int)need.Value + 1) / 2, true));
            var config = new RecipeConfig { Name = "Recipe_" + id, Item = id, Amount = 1, CraftingStation = (string)recipe["station"], MinStationLevel = (int)recipe["minStation"], Requirements = parts.ToArray() };
            // A rejected recipe only logs a warning and does not affect the item.
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config))) Warn("Recipe rejected: " + id);
        }

        static string ItemKey(string id) { return "$item_" + id.ToLowerInvariant(); }
        static string EffectKey(string id) { return "$se_" + id.ToLowerInvariant(); }

        static JObject Text(JObject value, string language) {
            // Falls back from the requested language to "English" and then to the object itself,
            // so a piece with flat name and description fields also works.
            return value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value;
        }

        internal static void AddWords(Localization loc, string language) {
            if (data == null || loc == null) return;
            // AddWord is looked up by reflection and given the key without its leading '$'; null
            // text becomes an empty string.
            MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord");
            Action<string, string> word = (key, value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value ?? "" });
            foreach (JObject piece in (JArray)data["pieces"]) {
                string key = ItemKey((string)piece["id"]);
                JObject text = Text(piece, language);
                word(key, (string)text["name"]); word(key + "_description", (string)text["description"]);
            }
            JObject effect = data["setBonus"]?["effect"] as JObject;
            if (effect != null) {
                string key = EffectKey((string)effect["id"]);
                JObject text = Text(effect, language);
                word(key, (string)text["name"]); word(key + "_tooltip", (string)text["tooltip"]);
            }
        }
    }

    /// <summary>
    /// Runs after every language setup, so the item and effect names are added again in the newly
    /// selected language.
    /// </summary>
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class EmeraldWarlordLanguagePatch {
        static void Postfix(Localization __instance, string language) { EmeraldWarlord.AddWords(__instance, language); }
    }

    internal static class EmeraldWarlordJson {
        /// <summary>
        /// Sets public instance fields by their exact JSON name. An unknown field or a failed
        /// conversion only logs a warning, and the remaining fields are still applied.
        /// </summary>
        public static void Apply(object target, JObject fields, string context) {
            foreach (JProperty item in fields.Properties()) {
                var field = target.GetType().GetField(item.Name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null) { EmeraldWarlord.Warn(context + ": the game has no field '" + item.Name + "' on " + target.GetType().Name); continue; }
                try { field.SetValue(target, Convert(field.FieldType, item.Value)); } catch (Exception ex) { EmeraldWarlord.Warn(context + "." + item.Name + ": " + ex.Message); }
            }
        }

        static object Convert(Type t, JToken v) {
            // String enum values are parsed without regard to case, and any other value is read as
            // its integer.
            if (t.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, (int)v);
            if (t == typeof(bool)) return (bool)v;
            if (t == typeof(int)) return (int)v;
            if (t == typeof(float)) return (float)v;
            if (t == typeof(double)) return (double)v;
            if (t == typeof(string)) return (string)v;
            if (t == typeof(Vector3)) { var z = (JArray)v; return new Vector3((float)z[0], (float)z[1], (float)z[2]); }
            // A three-element array gives alpha 1; a fourth element sets alpha.
            if (t == typeof(Color)) { var z = (JArray)v; return new Color((float)z[0], (float)z[1], (float)z[2], z.Count > 3 ? (float)z[3] : 1f); }
            if (t.IsArray) {
                var et = t.GetElementType(); var arr = (JArray)v; var result = Array.CreateInstance(et, arr.Count);
                for (int i = 0; i < arr.Count; i++) result.SetValue(Convert(et, arr[i]), i); return result;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                var list = (IList)Activator.CreateInstance(t);
                foreach (JToken item in (JArray)v) list.Add(Convert(t.GetGenericArguments()[0], item));
                return list;
            }
            // Nested objects need a parameterless constructor and are filled recursively, with the
            // type name used as the warning context.
            if (v is JObject o) { object nested = Activator.CreateInstance(t); Apply(nested, o, t.Name); return nested; }
            // Unsupported types throw; Apply catches this and logs it as a warning for that field
            // only.
            throw new NotSupportedException("cannot set a " + t.Name + " from json");
        }
    }
}
