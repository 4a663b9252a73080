/*
 * Loads an embedded JSON description and an external Unity asset bundle once Jotunn reports that
 * vanilla prefabs are available. It checks the bundled models against the player skeleton, then
 * clones bronze armor prefabs into new items whose shared data, materials and under-armor textures
 * come from the JSON and the bundle. An optional set bonus is built first as an SE_Stats effect so
 * that each item can reference it. The parsed JSON stays in a static field and is reused by
 * AddWords, which a Harmony postfix on Localization.SetupLanguage calls again whenever language
 * tables are rebuilt. VoidforgedWarlordJson writes JSON properties onto public game fields by
 * reflection and converts each value recursively by the field's type.
 */
using System;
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
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Armor;

/// <summary>
/// The Voidforged Warlord armor set: three armor pieces and an optional set
/// bonus, registered through Jotunn from an embedded JSON description and a
/// bundled Unity asset bundle.
/// </summary>
internal static class VoidforgedWarlord
{
    /// <summary>
    /// Set in Register before ValidateAssets and MakeItem run; both dereference it with '!', so
    /// they depend on that order.
    /// </summary>
    static AssetBundle? assets;
    /// <summary>
    /// Parsed JSON; AddWords returns early while this is null, so no text is added before Register
    /// has parsed it.
    /// </summary>
    static JObject? data;
    /// <summary>
    /// Becomes true only when all three pieces were created; Register returns immediately once it
    /// is true.
    /// </summary>
    static bool registered;
    /// <summary>
    /// Stop unpatches this instance when it has been set.
    /// </summary>
    static Harmony? garmentHarmony;
    const float GlowStrength = .55f;
    /// <summary>
    /// Cache filled lazily by GlowMap and shared by every material that glows.
    /// </summary>
    static Texture2D? glowMap;

    internal static void Warn(string message) => Plugin.Log.LogWarning("Voidforged Warlord: " + message);

    /// <summary>The armor is registered once Jotunn's vanilla prefabs are
    /// available.</summary>
    internal static void Start() => PrefabManager.OnVanillaPrefabsAvailable += Register;

    /// <summary>
    /// Unsubscribing keeps Register from running on later prefab events.
    /// </summary>
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        garmentHarmony?.UnpatchSelf();
    }

    /// <summary>
    /// Reads a manifest resource under the "ImmersiveTrader.Armor.assets." prefix, so
    /// Resource("voidforged_warlord.runtime.json") opens
    /// "ImmersiveTrader.Armor.assets.voidforged_warlord.runtime.json". A missing resource throws
    /// instead of returning empty bytes.
    /// </summary>
    static byte[] Resource(string name)
    {
        using Stream? stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ImmersiveTrader.Armor.assets." + name);
        if (stream == null) throw new FileNotFoundException("Missing embedded Voidforged Warlord resource: " + name);
        using MemoryStream output = new();
        stream.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The order is: parse the JSON, check for duplicates, load the bundle, validate, build the set
    /// effect, create the items, unsubscribe, then add text. An exception before the item loop is
    /// logged and aborts everything, while a failure inside MakeItem skips only that piece.
    /// </summary>
    static void Register()
    {
        if (registered) return;
        try
        {
            data = JObject.Parse(Encoding.UTF8.GetString(Resource("voidforged_warlord.runtime.json")));
            // Every piece is checked before the bundle loads, so a conflicting prefab stops the
            // whole set rather than leaving part of it registered.
            foreach (JObject piece in (JArray)data["pieces"]!)
            {
                string id = (string)piece["id"]!;
                if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
                    throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
            }

            assets = ExternalAssets.File("voidforged_warlord.bundle", "TDG_VoidforgedWarlordHelmet_visual");
            if (assets == null) throw new InvalidDataException("Cannot load the Voidforged Warlord Unity asset bundle");
            ValidateAssets();

            StatusEffect? effect = null;
            // setBonus is optional; when it is absent, effect stays null and MakeItem clears the
            // set fields on every piece.
            JObject? bonus = data["setBonus"] as JObject;
            if (bonus != null)
            {
                JObject e = (JObject)bonus["effect"]!;
                SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = (string)e["id"]!;
                // The keys are lowercased and prefixed, so an id "SE_Void" gives "$se_se_void" and
                // "$se_se_void_tooltip". These match the keys AddWords writes.
                se.m_name = EffectKey(se.name);
                se.m_tooltip = se.m_name + "_tooltip";
                se.m_icon = assets.LoadAsset<Sprite>("TDG_VoidforgedWarlordHelmet_icon");
                // Unknown field names or values that fail to convert only log warnings, so the
                // effect is still registered with the fields that did apply.
                VoidforgedWarlordJson.Apply(se, (JObject)e["fields"]!, se.name);
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
                    throw new InvalidOperationException("Set effect registration was rejected");
                effect = se;
            }

            int items = 0;
            foreach (JObject piece in (JArray)data["pieces"]!)
            {
                try { MakeItem(piece, bonus, effect); items++; }
                catch (Exception e) { Plugin.Log.LogError("Voidforged Warlord item " + piece["id"] + ": " + e); }
            }
            // Only exactly three successful pieces count as registered; with 2 of 3 the flag stays
            // false, but the handler is still removed on the next line, so no later event retries.
            registered = items == 3;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Adds text for the language that is already set up; the SetupLanguage postfix adds it
            // again after later language changes.
            AddWords(Localization.instance, Localization.instance?.GetSelectedLanguage());
            if (registered) Plugin.Log.LogInfo("Voidforged Warlord: 3/3 replacement items registered by DalteVo (Unity bundle, compressed BC7 textures).");
            else Plugin.Log.LogError("Voidforged Warlord: incomplete registration (" + items + "/3); see the item errors above.");
        }
        catch (Exception e) { Plugin.Log.LogError("Voidforged Warlord initialization: " + e); }
    }

    /// <summary>
    /// Checks what MakeItem relies on. The player body must have 53 bones, and each visual needs a
    /// "log" child. Helmet renderers need one material and other renderers two, each with a square
    /// main texture of at least 256 px. Each skinned renderer needs 55 bones: the first 53 match
    /// the player's bones by name and order, and the last two match
    /// VoidforgedArticulationMath.Names. The first mismatch throws and aborts Register.
    /// </summary>
    static void ValidateAssets()
    {
        GameObject? player = PrefabManager.Instance.GetPrefab("Player");
        SkinnedMeshRenderer? playerBody = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
        if (playerBody == null || playerBody.bones.Length != 53)
            throw new InvalidDataException("The current Valheim player skeleton is incompatible with Voidforged Warlord");
        foreach (JObject piece in (JArray)data!["pieces"]!)
        {
            string id = (string)piece["id"]!;
            GameObject? visual = assets!.LoadAsset<GameObject>(id + "_visual");
            if (visual == null || visual.transform.Find("log") == null) throw new InvalidDataException("Missing bundled visual: " + id);
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // An id ending in "Helmet" expects one material slot; chest and legs expect two.
                int slots = id.EndsWith("Helmet", StringComparison.Ordinal) ? 1 : 2;
                if (renderer.sharedMaterials.Length != slots)
                    throw new InvalidDataException("Voidforged Warlord garment material is missing: " + id);
                foreach (Material? material in renderer.sharedMaterials)
                {
                    Texture? source = material == null ? null : material.mainTexture;
                    if (source == null || source.width < 256 || source.width != source.height)
                        throw new InvalidDataException("Voidforged Warlord source texture must be square and at least 256 px: " + id);
                }
            }

            foreach (SkinnedMeshRenderer? renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || renderer.sharedMesh.bindposes.Length != 55 || renderer.bones.Length != 55)
                    throw new InvalidDataException("Voidforged Warlord bind-pose count differs: " + id);
                // This runs 53 times, since playerBody was checked to have 53 bones, and the
                // renderer was checked to have 55, so every index is in range.
                for (int bone = 0; bone < playerBody.bones.Length; bone++)
                {
                    if (renderer.bones[bone] == null || playerBody.bones[bone] == null || renderer.bones[bone].name != playerBody.bones[bone].name)
                        throw new InvalidDataException("Voidforged Warlord skeleton order differs: " + id + " at bone " + bone);
                }
                // Checks the two extra bones at indices 53 and 54.
                for (int joint = 0; joint < 2; joint++)
                {
                    if (renderer.bones[53 + joint] == null || renderer.bones[53 + joint].name != VoidforgedArticulationMath.Names[joint])
                        throw new InvalidDataException("Voidforged armor joint differs: " + id + " at " + joint);
                }
            }
        }
    }

    /// <summary>
    /// Maps the JSON m_itemType string to the vanilla prefab that is cloned; a type outside these
    /// three keys throws KeyNotFoundException, which Register logs as a failure for that piece.
    /// </summary>
    static readonly Dictionary<string, string> Bases = new()
    {
        { "Helmet", "HelmetBronze" },
        { "Chest", "ArmorBronzeChest" },
        { "Legs", "ArmorBronzeLegs" },
    };

    /// <summary>
    /// Clones the base prefab and item data and applies JSON values to the shared data. It then
    /// swaps the model for the bundled visual, builds materials and the under-armor material, and
    /// registers the item with Jotunn.
    /// </summary>
    static void MakeItem(JObject game, JObject? bonus, StatusEffect? effect)
    {
        string id = (string)game["id"]!;
        // The item type, such as "Chest", is read from the JSON shared block and chooses the base
        // prefab through Bases.
        string type = (string)game["shared"]![(object)"m_itemType"]!;
        if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
            throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
        GameObject? prefabBase = PrefabManager.Instance.GetPrefab(Bases[type]);
        if (prefabBase == null) throw new InvalidOperationException("Missing base item " + Bases[type]);
        GameObject visual = assets!.LoadAsset<GameObject>(id + "_visual");
        Sprite? sprite = assets.LoadAsset<Sprite>(id + "_icon");
        if (visual == null || sprite == null) throw new InvalidDataException("Missing model or icon for " + id);

        GameObject item = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), prefabBase);
        ItemDrop drop = item.GetComponent<ItemDrop>();
        drop.m_itemData = prefabBase.GetComponent<ItemDrop>().m_itemData.Clone();
        // All edits below go into this SharedData object, which is only assigned to the item on
        // the later m_shared line.
        ItemDrop.ItemData.SharedData data = Stats.Copy(drop.m_itemData.m_shared);
        VoidforgedWarlordJson.Apply(data, (JObject)game["shared"]!, id);
        data.m_name = ItemKey(id);
        data.m_description = ItemKey(id) + "_description";
        data.m_icons = new[] { sprite };

        // set bonus
        data.m_setName = "";
        data.m_setSize = 0;
        data.m_setStatusEffect = null;
        if (effect != null)
        {
            data.m_setName = (string)bonus!["name"]!;
            data.m_setSize = (int)bonus["size"]!;
            data.m_setStatusEffect = effect;
        }

        // Cleared so the base item's equip effect is not carried over.
        data.m_equipStatusEffect = null;

        // Iterates backwards because destroying children shifts later indices; it removes the
        // base's "log" and "attach*" children that the bundled visual replaces.
        for (int i = item.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = item.transform.GetChild(i);
            if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal)) Object.DestroyImmediate(child.gameObject);
        }
        // The visual is instantiated under the item, and its children are moved directly onto the
        // item before the wrapper is destroyed, so the new "log" child is found by name later.
        // ToList takes a snapshot because reparenting changes the child list during iteration.
        GameObject model = Object.Instantiate(visual, item.transform);
        foreach (Transform child in model.transform.Cast<Transform>().ToList()) child.SetParent(item.transform, false);
        Object.DestroyImmediate(model);
        Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
        // The bundled "log" material becomes one opaque material shared by every renderer's first
        // slot. A second slot gets its own material built from its bundled material.
        Material source = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
        Material opaque = MakeMaterial(game, source, prefabBase);
        foreach (Renderer renderer in renderers)
        {
            Material[] slots = renderer.sharedMaterials;
            if (slots.Length == 2) renderer.sharedMaterials = new[] { opaque, MakeMaterial(game, slots[1], prefabBase) };
            else renderer.sharedMaterial = opaque;
        }

        // Only chest and legs get an under-armor material; it stays null when the texture is
        // missing or the base has no m_armorMaterial. Property names follow the type, so "Legs"
        // sets "_LegsTex" and "_LegsBumpMap" and clears "_LegsMetal".
        if (type == "Chest" || type == "Legs")
        {
            Texture2D? tex = assets.LoadAsset<Texture2D>(id + "_under");
            Texture2D? bump = assets.LoadAsset<Texture2D>(id + "_under_n");
            Material? armor = prefabBase.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
            data.m_armorMaterial = null;
            if (tex != null && armor != null)
            {
                Material m = new(armor) { name = id + "_under" };
                string prefix = type == "Legs" ? "_Legs" : "_Chest";
                m.SetTexture(prefix + "Tex", tex);
                m.SetTexture(prefix + "BumpMap", bump);
                m.SetTexture(prefix + "Metal", null);
                data.m_armorMaterial = m;
            }
        }

        // The instantiated children take the item's layer instead of whatever layers they had in
        // the bundle.
        foreach (Transform transform in item.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = item.layer;
        drop.m_itemData.m_shared = data;
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_quality = 1;
        drop.m_itemData.m_stack = 1;
        // Durability starts at m_maxDurability from the shared data after the JSON values were
        // applied.
        drop.m_itemData.m_durability = data.m_maxDurability;
        ArmorPresentation.Apply(item, item.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);
        if (!ItemManager.Instance.AddItem(new CustomItem(item, false))) throw new InvalidOperationException("Jotunn rejected " + id);
    }

    /// <summary>
    /// Builds the glow texture once from the embedded PNG; LoadImage replaces the 2x2 placeholder
    /// size with the image's own size and, with the last argument true, makes it non-readable.
    /// Later calls return the cached texture.
    /// </summary>
    static Texture2D GlowMap()
    {
        if (glowMap == null)
        {
            Texture2D map = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "IT_VoidforgedWarlord_emission", wrapMode = TextureWrapMode.Repeat };
            ImageConversion.LoadImage(map, Resource("voidforged_warlord_emission.png"), true);
            glowMap = map;
        }
        return glowMap;
    }

    /// <summary>
    /// Copies the base prefab's first Custom/Creature material when there is one, so its settings
    /// carry over, and otherwise creates a new material from that shader found by name. It then
    /// binds the bundled albedo and maps, adds glow when the texture name matches, sets surface
    /// floats and applies JSON overrides.
    /// </summary>
    static Material MakeMaterial(JObject game, Material source, GameObject original)
    {
        Material? fixedColor = original.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial)
            .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
        // Shader.Find can still return null here despite the '!', which the next line turns into
        // an exception.
        Shader shader = fixedColor != null ? fixedColor.shader : Shader.Find("Custom/Creature")!;
        if (shader == null) throw new InvalidOperationException("Valheim's armor shader is unavailable");
        Material m = fixedColor != null ? new Material(fixedColor) : new Material(shader);
        m.name = (string)game["id"]! + "_material";
        Texture2D? albedo = source != null ? source.mainTexture as Texture2D : null;
        if (albedo == null || albedo.width < 256 || albedo.width != albedo.height)
            throw new InvalidDataException("Missing or invalid albedo: " + game["id"]);
        m.SetTexture("_MainTex", albedo);
        m.SetTextureScale("_MainTex", Vector2.one);
        m.SetTextureOffset("_MainTex", Vector2.zero);
        // Normal, metallic and emission maps come from the bundled material when it declares them
        // and are cleared otherwise, so none of the base material's maps remain.
        foreach (string name in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
            if (m.HasProperty(name)) m.SetTexture(name, source.HasProperty(name) ? source.GetTexture(name) : null);
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        // Glow applies only when the albedo name starts with "TDG_VoidforgedWarlord" and ends with
        // "_albedo", and it replaces any emission map copied above.
        bool addGlow = m.HasProperty("_EmissionMap") && albedo.name.EndsWith("_albedo", StringComparison.Ordinal)
            && albedo.name.StartsWith("TDG_VoidforgedWarlord", StringComparison.Ordinal);
        if (addGlow) m.SetTexture("_EmissionMap", GlowMap());
        // A gray of 0.55 in each channel scales the glow map; black turns emission off for every
        // other material.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", addGlow ? new Color(GlowStrength, GlowStrength, GlowStrength, 1f) : Color.black);
        if (addGlow) m.EnableKeyword("_EMISSION");
        else m.DisableKeyword("_EMISSION");
        // A metallic map on the source switches _Metallic and _UseGlossmap on together; the fixed
        // gloss of 0.22 can be overridden because the JSON "material" floats are applied
        // afterwards.
        bool metal = source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
        SetFloat(m, "_Metallic", metal ? 1 : 0);
        SetFloat(m, "_UseGlossmap", metal ? 1 : 0);
        SetFloat(m, "_Glossiness", .22f);
        if (game["material"] is JObject material)
            foreach (JProperty property in material.Properties()) SetFloat(m, property.Name, (float)property.Value);
        if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null) m.EnableKeyword("_NORMALMAP");
        if (metal) m.EnableKeyword("_METALLICGLOSSMAP");
        m.EnableKeyword("_TWOSIDEDNORMALS_ON");
        m.EnableKeyword("_ADDRAIN_ON");
        // Confirms that the albedo binding took effect before the material is used.
        if (m.GetTexture("_MainTex") != albedo) throw new InvalidDataException("Armor albedo binding failed: " + game["id"]);
        Plugin.Log.LogInfo("Voidforged Warlord material: " + game["id"] + " -> " + albedo.name + " (" + albedo.width + "x" + albedo.height + "), " + m.shader.name);
        return m;
    }

    /// <summary>
    /// Properties the shader does not declare are skipped silently, including names from the JSON
    /// "material" block.
    /// </summary>
    static void SetFloat(Material mat, string key, float value) { if (mat.HasProperty(key)) mat.SetFloat(key, value); }

    /// <summary>
    /// Each ingredient's upgrade amount comes from the "upgrade" object when present, and otherwise
    /// is half the craft amount rounded up: 5 gives (5+1)/2 = 3, and 4 gives 2. A rejected recipe
    /// only logs a warning.
    /// </summary>
    static void AddRecipe(string id, JObject? recipe)
    {
        if (recipe == null) return;
        List<RequirementConfig> requirements = new();
        foreach (KeyValuePair<string, JToken?> item in (JObject)recipe["ingredients"]!)
            requirements.Add(new RequirementConfig(item.Key, (int)item.Value!, (int?)recipe["upgrade"]?[item.Key] ?? ((int)item.Value! + 1) / 2, true));
        RecipeConfig config = new()
        {
            Name = "Recipe_" + id, Item = id, Amount = 1,
            CraftingStation = (string)recipe["station"]!, MinStationLevel = (int)recipe["minStation"]!,
            Requirements = requirements.ToArray(),
        };
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config))) Warn("Recipe rejected: " + id);
    }

    /// <summary>
    /// The ids are lowercased, so "Void_Helmet" becomes "$item_void_helmet".
    /// </summary>
    static string ItemKey(string id) => "$item_" + id.ToLowerInvariant();
    static string EffectKey(string id) => "$se_" + id.ToLowerInvariant();
    /// <summary>
    /// Falls back to the English text when there is no text for the language, and to the entry itself
    /// when it has no "text" block or no English text either, so flat name fields still work.
    /// </summary>
    static JObject Text(JObject value, string language) => value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value;

    /// <summary>
    /// Calls Localization's AddWord through reflection for each piece's name and description and
    /// for the effect's name and tooltip. A missing text value is written as an empty string.
    /// </summary>
    internal static void AddWords(Localization? loc, string? language)
    {
        if (data == null || loc == null) return;
        System.Reflection.MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord")!;
        // The keys from ItemKey and EffectKey start with '$', which is trimmed, so "$item_x" is
        // stored as "item_x".
        Action<string, string?> say = (key, value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value ?? "" });
        foreach (JObject piece in (JArray)data["pieces"]!)
        {
            string key = ItemKey((string)piece["id"]!);
            JObject t = Text(piece, language ?? "English");
            say(key, (string?)t["name"]);
            say(key + "_description", (string?)t["description"]);
        }
        if (data["setBonus"]?["effect"] is JObject e)
        {
            string key = EffectKey((string)e["id"]!);
            JObject t = Text(e, language ?? "English");
            say(key, (string?)t["name"]);
            say(key + "_tooltip", (string?)t["tooltip"]);
        }
    }
}

/// <summary>Valheim rebuilds its language tables when a language is set up;
/// add the bundled text again so it is not left behind.</summary>
[HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
internal static class VoidforgedWarlordLanguagePatch
{
    /// <summary>
    /// Runs after each SetupLanguage call with the language that was just set up.
    /// </summary>
    static void Postfix(Localization __instance, string language) => VoidforgedWarlord.AddWords(__instance, language);
}

internal static class VoidforgedWarlordJson
{
    /// <summary>
    /// Matches each JSON property to a public instance field of the same name on the target's
    /// runtime type. A missing field or a failed conversion logs a warning and continues, so the
    /// remaining fields are still applied.
    /// </summary>
    public static void Apply(object target, JObject fields, string context)
    {
        foreach (JProperty property in fields.Properties())
        {
            FieldInfo? field = target.GetType().GetField(property.Name, BindingFlags.Instance | BindingFlags.Public);
            if (field == null) { VoidforgedWarlord.Warn(context + ": the game has no field '" + property.Name + "' on " + target.GetType().Name); continue; }
            try { field.SetValue(target, Convert(field.FieldType, property.Value!)); }
            catch (Exception e) { VoidforgedWarlord.Warn(context + "." + property.Name + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Converts by field type. Enums accept a case-insensitive name or a number, Vector3 needs
    /// three array items, and Color takes three or four with alpha defaulting to 1, so [1,0,0]
    /// gives (1,0,0,1). Arrays and List&lt;T&gt; convert element by element, a JSON object becomes
    /// a new instance filled by Apply, and anything else throws, which Apply logs as a warning.
    /// </summary>
    static object Convert(Type t, JToken v)
    {
        if (t.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(t, (string)v!, true) : Enum.ToObject(t, (int)v);
        if (t == typeof(bool)) return (bool)v;
        if (t == typeof(int)) return (int)v;
        if (t == typeof(float)) return (float)v;
        if (t == typeof(double)) return (double)v;
        if (t == typeof(string)) return (string)v!;
        if (t == typeof(Vector3)) { JArray a = (JArray)v; return new Vector3((float)a[0]!, (float)a[1]!, (float)a[2]!); }
        if (t == typeof(Color)) { JArray a = (JArray)v; return new Color((float)a[0]!, (float)a[1]!, (float)a[2]!, a.Count > 3 ? (float)a[3]! : 1f); }
        if (t.IsArray)
        {
            Type element = t.GetElementType()!; JArray array = (JArray)v;
            Array result = Array.CreateInstance(element, array.Count);
            for (int i = 0; i < array.Count; i++) result.SetValue(Convert(element, array[i]!), i);
            return result;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(t)!;
            foreach (JToken? item in (JArray)v) list.Add(Convert(t.GetGenericArguments()[0], item!));
            return list;
        }
        if (v is JObject o) { object child = Activator.CreateInstance(t)!; Apply(child, o, t.Name); return child; }
        throw new NotSupportedException("cannot set a " + t.Name + " from json");
    }
}
