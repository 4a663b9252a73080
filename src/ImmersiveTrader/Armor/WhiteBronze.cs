/*
 * Registers three armor pieces (helmet, chest and legs) from an embedded JSON description and a
 * Unity asset bundle once vanilla prefabs become available. Start subscribes Register to that
 * event. Register parses the JSON into the shared data field, refuses ids that already exist, then
 * loads the bundle and validates it against the player skeleton. It next builds an optional
 * set-bonus status effect and creates each piece through MakeItem, which clones a vanilla base
 * item and gives it a rebuilt material. AddWords supplies localized text, both at registration and
 * from a Harmony postfix on every language setup. WhiteBronzeJson copies JSON properties onto
 * public game fields by reflection, converting values recursively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class WhiteBronze
    {
        /// <summary>
        /// Loaded in Register before ValidateAssets and MakeItem run, since both read models, icons
        /// and textures from it.
        /// </summary>
        static AssetBundle assets;
        /// <summary>
        /// Parsed runtime JSON; AddWords returns early while it is null, so no words are added
        /// before Register has parsed it.
        /// </summary>
        static JObject data;
        /// <summary>
        /// True only after all three pieces were created; Register then returns immediately on any
        /// later call.
        /// </summary>
        static bool registered;
        /// <summary>
        /// Maps a piece's JSON m_itemType to the vanilla prefab it is cloned from; any other type
        /// makes the indexer in MakeItem throw, and that piece is logged and skipped.
        /// </summary>
        private static readonly Dictionary<string, string> Bases = new Dictionary<string, string>
        {
            { "Helmet", "HelmetBronze" }, { "Chest", "ArmorBronzeChest" }, { "Legs", "ArmorBronzeLegs" },
        };
        internal static void Warn(string message) { Plugin.Log.LogWarning("White Bronze: " + message); }
        /// <summary>
        /// Register stays subscribed until it removes itself after building items; Stop detaches it
        /// earlier.
        /// </summary>
        internal static void Start() { PrefabManager.OnVanillaPrefabsAvailable += Register; }
        internal static void Stop() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }
        /// <summary>
        /// The manifest name is the namespace prefix plus the file name, e.g.
        /// white_bronze.runtime.json is looked up as
        /// ImmersiveTrader.Armor.assets.white_bronze.runtime.json.
        /// </summary>
        private static byte[] Resource(string name)
        {
            var resource = "ImmersiveTrader.Armor.assets." + name;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) { throw new FileNotFoundException("Missing embedded White Bronze resource: " + name); }
                using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
            }
        }
        /// <summary>
        /// An exception before the per-item loop skips the unsubscribe and is only logged, so the
        /// handler stays attached and the next event retries; a failing piece loses only that
        /// piece.
        /// </summary>
        private static void Register()
        {
            if (registered) { return; }
            try
            {
                data = JObject.Parse(System.Text.Encoding.UTF8.GetString(Resource("white_bronze.runtime.json")));
                // All ids are checked before anything is created, so a clash with an existing
                // prefab stops registration without adding part of the set.
                foreach (JObject game in (JArray)data["pieces"])
                {
                    string id = (string)game["id"];
                    if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
                    {
                        throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
                    }
                }
                assets = ExternalAssets.File("white_bronze.bundle", "TDG_WhiteBronzeHelmet_visual");
                if (assets == null) { throw new InvalidDataException("Cannot load the White Bronze Unity asset bundle"); }
                // Throws on any mismatch, which the outer catch logs before any effect or item is
                // registered.
                ValidateAssets();
                StatusEffect set = null;
                JObject setData = data["setBonus"] as JObject;
                // The set bonus is optional; without it set stays null and MakeItem leaves every
                // piece with no set.
                if (setData != null)
                {
                    JObject effect = (JObject)setData["effect"];
                    var status = ScriptableObject.CreateInstance<SE_Stats>();
                    status.name = (string)effect["id"];
                    // Name and tooltip are localization keys filled by AddWords, e.g. an effect id
                    // Shine gives $se_shine and $se_shine_tooltip.
                    status.m_name = EffectKey(status.name);
                    status.m_tooltip = status.m_name + "_tooltip";
                    status.m_icon = assets.LoadAsset<Sprite>("TDG_WhiteBronzeHelmet_icon");
                    // JSON fields that SE_Stats lacks are warned about and skipped rather than
                    // aborting.
                    WhiteBronzeJson.Apply(status, (JObject)effect["fields"], status.name);
                    if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false)))
                    {
                        throw new InvalidOperationException("Set effect registration was rejected");
                    }
                    set = status;
                }
                int count = 0;
                foreach (JObject game in (JArray)data["pieces"])
                {
                    // Each piece has its own try, so one bad piece is logged without stopping the
                    // others.
                    try { MakeItem(game, setData, set); count++; }
                    catch (Exception exception) { Plugin.Log.LogError("White Bronze item " + game["id"] + ": " + exception); }
                }
                // Complete only with all three pieces; even when incomplete the handler is removed
                // below, so partial results are not retried.
                registered = count == 3;
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                // Adds words for the language already active, since SetupLanguage may have run
                // before data existed; with no Localization instance AddWords returns at once.
                AddWords(Localization.instance, Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English");
                if (registered) { Plugin.Log.LogInfo("White Bronze: 3/3 replacement items registered by DalteVo (Unity bundle, compressed BC7 textures)."); }
                else { Plugin.Log.LogError("White Bronze: incomplete registration (" + count + "/3); see the item errors above."); }
            }
            catch (Exception exception) { Plugin.Log.LogError("White Bronze initialization: " + exception); }
        }
        /// <summary>
        /// The body renderer must have 53 bones, and every skinned renderer in each visual must
        /// have 53 bind poses and 53 bones whose names match the body's order index by index.
        /// </summary>
        private static void ValidateAssets()
        {
            GameObject player = PrefabManager.Instance.GetPrefab("Player");
            var playerBody = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
            if (playerBody == null || playerBody.bones.Length != 53) { throw new InvalidDataException("The current Valheim player skeleton is incompatible with White Bronze"); }
            foreach (JObject game in (JArray)data["pieces"])
            {
                string prefix = (string)game["id"];
                var visual = assets.LoadAsset<GameObject>(prefix + "_visual");
                // The log child is required because MakeItem reads its material as the source of
                // the armor material.
                if (visual == null || visual.transform.Find("log") == null) { throw new InvalidDataException("Missing bundled visual: " + prefix); }
                foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    var t = renderer.sharedMaterial == null ? null : renderer.sharedMaterial.mainTexture;
                    // Each renderer needs a square main texture at least 256 px wide, e.g.
                    // 1024x1024 passes while 1024x512 or 128x128 throws.
                    if (t == null || t.width < 256 || t.width != t.height) { throw new InvalidDataException("White Bronze source texture must be square and at least 256 px: " + prefix); }
                }
                foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer.sharedMesh == null || renderer.sharedMesh.bindposes.Length != playerBody.bones.Length || renderer.bones.Length != playerBody.bones.Length)
                    { throw new InvalidDataException("White Bronze bind-pose count differs: " + prefix); }
                    for (int i = 0; i < playerBody.bones.Length; i++)
                    {
                        if (renderer.bones[i] == null || playerBody.bones[i] == null || renderer.bones[i].name != playerBody.bones[i].name)
                        { throw new InvalidDataException("White Bronze skeleton order differs: " + prefix + " at bone " + i); }
                    }
                }
            }
        }
        /// <summary>
        /// Clones the vanilla base prefab, replaces stats, names, icon, set links, child meshes and
        /// material, adds an underlayer texture for chest and legs, then hands the item to Jotunn.
        /// </summary>
        private static void MakeItem(JObject game, JObject bonus, StatusEffect effect)
        {
            string id = (string)game["id"], kind = (string)game["shared"]["m_itemType"];
            if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
            {
                throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
            }
            GameObject baseItem = PrefabManager.Instance.GetPrefab(Bases[kind]);
            if (baseItem == null) { throw new InvalidOperationException("Missing base item " + Bases[kind]); }
            GameObject visual = assets.LoadAsset<GameObject>(id + "_visual"); Sprite icon = assets.LoadAsset<Sprite>(id + "_icon");
            if (visual == null || icon == null) { throw new InvalidDataException("Missing model or icon for " + id); }
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), baseItem); var drop = item.GetComponent<ItemDrop>();
            // Shared stats start from what Stats.Copy returns for the base item's data, so any
            // field the JSON omits keeps the vanilla value.
            drop.m_itemData = baseItem.GetComponent<ItemDrop>().m_itemData.Clone(); var shared = ObriNia.ItemKit.Stats.Copy(drop.m_itemData.m_shared);
            WhiteBronzeJson.Apply(shared, (JObject)game["shared"], id); shared.m_name = ItemKey(id); shared.m_description = ItemKey(id) + "_description"; shared.m_icons = new[] { icon };
            // Set and equip effects inherited from the base are cleared, so a piece joins a set
            // only through the JSON bonus.
            shared.m_setName = ""; shared.m_setSize = 0; shared.m_setStatusEffect = null; shared.m_equipStatusEffect = null;
            if (effect != null) { shared.m_setName = (string)bonus["name"]; shared.m_setSize = (int)bonus["size"]; shared.m_setStatusEffect = effect; }
            // Walks backwards because DestroyImmediate removes children and shifts later indices;
            // drops the base's log child and every child named attach-something.
            for (int i = item.transform.childCount - 1; i >= 0; i--) { var child = item.transform.GetChild(i); if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal)) { UnityEngine.Object.DestroyImmediate(child.gameObject); } }
            // Children of the instantiated visual are moved up to the item so the bundled log and
            // attach become direct children where Find and WhiteBronzeVisuals.Apply look; ToList
            // snapshots them because reparenting changes the collection.
            var copy = UnityEngine.Object.Instantiate(visual, item.transform);
            foreach (var child in copy.transform.Cast<Transform>().ToList()) { child.SetParent(item.transform, false); }
            UnityEngine.Object.DestroyImmediate(copy);
            WhiteBronzeVisuals.Apply(item, game);
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            // The source material is read from the bundled asset rather than the clone.
            Material sourceMaterial = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
            Material material = MakeMaterial(game, sourceMaterial, baseItem);
            foreach (Renderer renderer in renderers) { renderer.sharedMaterial = material; }
            // Chest and legs also paint the body through m_armorMaterial; it stays null unless the
            // bundle has an _under texture and the base item has a material to copy.
            if (kind == "Chest" || kind == "Legs")
            {
                Texture2D under = assets.LoadAsset<Texture2D>(id + "_under"), normal = assets.LoadAsset<Texture2D>(id + "_under_n");
                Material original = baseItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
                shared.m_armorMaterial = null;
                if (under != null && original != null)
                {
                    // Property names follow the slot, e.g. Legs sets _LegsTex and _LegsBumpMap and
                    // clears _LegsMetal on a copy of the base material.
                    var armorMaterial = new Material(original) { name = id + "_under" }; string prefix = kind == "Legs" ? "_Legs" : "_Chest";
                    armorMaterial.SetTexture(prefix + "Tex", under); armorMaterial.SetTexture(prefix + "BumpMap", normal);
                    armorMaterial.SetTexture(prefix + "Metal", null); shared.m_armorMaterial = armorMaterial;
                }
            }
            // Added children take the item's layer so they match the cloned root.
            foreach (Transform child in item.GetComponentsInChildren<Transform>(true)) { child.gameObject.layer = item.layer; }
            // The drop prefab points to the new item, not the base, and a fresh drop starts at
            // quality 1, stack 1 and full durability.
            drop.m_itemData.m_shared = shared; drop.m_itemData.m_dropPrefab = item; drop.m_itemData.m_quality = 1; drop.m_itemData.m_stack = 1; drop.m_itemData.m_durability = shared.m_maxDurability;
            ArmorPresentation.Apply(item, item.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);
            if (!ItemManager.Instance.AddItem(new CustomItem(item, false))) { throw new InvalidOperationException("Jotunn rejected " + id); }
        }
        /// <summary>
        /// Prefers a Custom/Creature material already on the base item so its other settings carry
        /// over, else a new material on that shader found by name; throws if neither exists.
        /// </summary>
        private static Material MakeMaterial(JObject game, Material source, GameObject original)
        {
            Material borrowed = original.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
                .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
            Shader shader = borrowed != null ? borrowed.shader : Shader.Find("Custom/Creature");
            if (shader == null) { throw new InvalidOperationException("Valheim's armor shader is unavailable"); }
            Material material = borrowed != null ? new Material(borrowed) : new Material(shader);
            material.name = (string)game["id"] + "_material";
            var albedo = source == null ? null : source.mainTexture as Texture2D;
            if (albedo == null || albedo.width < 256 || albedo.width != albedo.height) { throw new InvalidDataException("Missing or invalid albedo: " + game["id"]); }
            material.SetTexture("_MainTex", albedo);
            // Scale and offset are reset so values inherited from the borrowed material do not
            // tile or shift the albedo.
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            // Each map the target supports is taken from the source or set to null, so no borrowed
            // map remains.
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            { if (material.HasProperty(map)) { material.SetTexture(map, source.HasProperty(map) ? source.GetTexture(map) : null); } }
            // White tint and black emission leave the albedo unaltered and unlit.
            if (material.HasProperty("_Color")) { material.SetColor("_Color", Color.white); }
            if (material.HasProperty("_EmissionColor")) { material.SetColor("_EmissionColor", Color.black); }
            // Metallic and gloss-map flags are 1 only when the source has a metallic map; gloss is
            // 0.22 either way until JSON overrides it.
            bool metal = source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
            SetFloat(material, "_Metallic", metal ? 1f : 0f); SetFloat(material, "_UseGlossmap", metal ? 1f : 0f); SetFloat(material, "_Glossiness", 0.22f);
            // Per-piece JSON floats come last so they win over the defaults above; names the
            // shader lacks are skipped by SetFloat.
            if (game["material"] is JObject values)
            { foreach (JProperty value in values.Properties()) { SetFloat(material, value.Name, (float)value.Value); } }
            material.EnableKeyword("_TWOSIDEDNORMALS_ON");
            material.EnableKeyword("_ADDRAIN_ON");
            // Reads the binding back and throws if the albedo was not kept.
            if (material.GetTexture("_MainTex") != albedo) { throw new InvalidDataException("Armor albedo binding failed: " + game["id"]); }
            Plugin.Log.LogInfo("White Bronze material: " + game["id"] + " -> " + albedo.name + " (" + albedo.width + "x" + albedo.height + "), " + material.shader.name);
            return material;
        }
        private static void SetFloat(Material mat, string key, float value) { if (mat.HasProperty(key)) { mat.SetFloat(key, value); } }
        /// <summary>
        /// A null recipe adds nothing; each ingredient's upgrade cost comes from recipe.upgrade
        /// when it names that ingredient, else half the amount rounded up, e.g. 5 gives 3 and 4
        /// gives 2.
        /// </summary>
        private static void AddRecipe(string id, JObject recipe)
        {
            if (recipe == null) { return; }
            var requirements = new List<RequirementConfig>();
            foreach (var requirement in (JObject)recipe["ingredients"])
            {
                requirements.Add(new RequirementConfig(requirement.Key, (int)requirement.Value,
                    (int?)recipe["upgrade"]?[requirement.Key] ?? ((int)requirement.Value + 1) / 2, true));
            }
            var value = new RecipeConfig { Name = "Recipe_" + id, Item = id, Amount = 1,
                CraftingStation = (string)recipe["station"], MinStationLevel = (int)recipe["minStation"], Requirements = requirements.ToArray() };
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(value))) { Warn("Recipe rejected: " + id); }
        }
        /// <summary>
        /// e.g. TDG_WhiteBronzeHelmet gives $item_tdg_whitebronzehelmet.
        /// </summary>
        private static string ItemKey(string id) { return "$item_" + id.ToLowerInvariant(); }
        private static string EffectKey(string id) { return "$se_" + id.ToLowerInvariant(); }
        /// <summary>
        /// Uses the text block for the language, then the "English" block when language is null or absent,
        /// and falls back to the object itself when neither is present.
        /// </summary>
        private static JObject Text(JObject value, string language)
        {
            return value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value;
        }
        /// <summary>
        /// The private AddWord is found through Harmony reflection and called with the leading $
        /// stripped from each key; missing text becomes an empty string.
        /// </summary>
        internal static void AddWords(Localization loc, string language)
        {
            if (data == null || loc == null) { return; }
            MethodInfo add = HarmonyLib.AccessTools.Method(typeof(Localization), "AddWord");
            Action<string, string> word = (key, value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value ?? "" });
            foreach (JObject game in (JArray)data["pieces"])
            {
                string key = ItemKey((string)game["id"]); var text = Text(game, language);
                word(key, (string)text["name"]); word(key + "_description", (string)text["description"]);
            }
            var effect = data["setBonus"]?["effect"] as JObject;
            if (effect != null) { string key = EffectKey((string)effect["id"]); var text = Text(effect, language); word(key, (string)text["name"]); word(key + "_tooltip", (string)text["tooltip"]); }
        }
    }

    /// <summary>
    /// Runs after every language setup so a language change refreshes these words.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class WhiteBronzeLanguagePatch { private static void Postfix(Localization __instance, string language) { WhiteBronze.AddWords(__instance, language); } }

    internal static class WhiteBronzeJson
    {
        /// <summary>
        /// Sets only public instance fields named in the JSON; unknown names and failed conversions
        /// are warned about and skipped, so the other fields still apply.
        /// </summary>
        public static void Apply(object target, JObject fields, string context)
        {
            foreach (JProperty property in fields.Properties())
            {
                FieldInfo field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
                if (field == null) { WhiteBronze.Warn(context + ": the game has no field '" + property.Name + "' on " + target.GetType().Name); continue; }
                try { field.SetValue(target, Convert(field.FieldType, property.Value)); }
                catch (Exception exception) { WhiteBronze.Warn(context + "." + property.Name + ": " + exception.Message); }
            }
        }
        /// <summary>
        /// Enums come from a case-insensitive name or an integer, Vector3 from three numbers, Color
        /// from three or four with alpha 1 by default (e.g. [1,0,0] is opaque red), arrays and
        /// List&lt;T&gt; element by element through this method, and other JSON objects by creating
        /// the type and filling it via Apply.
        /// </summary>
        private static object Convert(Type t, JToken v)
        {
            if (t.IsEnum)
            {
                return v.Type == JTokenType.String ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, (int)v);
            }
            if (t == typeof(bool)) { return (bool)v; }
            if (t == typeof(int)) { return (int)v; }
            if (t == typeof(float)) { return (float)v; }
            if (t == typeof(double)) { return (double)v; }
            if (t == typeof(string)) { return (string)v; }
            if (t == typeof(Vector3))
            {
                var a = (JArray)v;
                return new Vector3((float)a[0], (float)a[1], (float)a[2]);
            }
            if (t == typeof(Color))
            {
                var a = (JArray)v;
                return new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f);
            }
            if (t.IsArray)
            {
                Type element = t.GetElementType();
                JArray a = (JArray)v;
                var array = Array.CreateInstance(element, a.Count);
                for (int i = 0; i < a.Count; i++) { array.SetValue(Convert(element, a[i]), i); }
                return array;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (JToken item in (JArray)v) { list.Add(Convert(t.GetGenericArguments()[0], item)); }
                return list;
            }
            if (v is JObject nested)
            {
                object value = Activator.CreateInstance(t);
                Apply(value, nested, t.Name);
                return value;
            }
            // Apply catches this and logs it as a warning.
            throw new NotSupportedException("cannot set a " + t.Name + " from json");
        }
    }
}
