/*
 * Adds three armor pieces to the game. It builds them from an embedded JSON description and a
 * Unity asset bundle once the vanilla prefabs exist. Start subscribes Register, which parses the
 * JSON into the shared `data` field, loads the bundle into `assets`, and checks the bundled
 * skeletons against the player. It then builds an optional set-bonus status effect and calls
 * MakeItem for each piece. MakeItem clones a bronze base item, swaps in the bundled visuals and a
 * material built by MakeMaterial, and sets fields from the JSON through MoltenWarlordJson.
 * Localized words are added at registration and again on each language setup. An AttachArmor
 * postfix passes the worn pieces of these items to MoltenArticulation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using ObriNia.ItemKit;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor;

/// <summary>
/// Runs after the game attaches armor. It acts only on items whose prefab name carries the Molten
/// Warlord prefix and leaves all other armor untouched.
/// </summary>
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
internal static class MoltenWarlordJoints
{
    [HarmonyPostfix]
    private static void Postfix(VisEquipment __instance, int itemHash, List<GameObject> __result)
    {
        // Returns early when the body model, the attached objects or the item database are not
        // there yet, since each one is used below.
        if (__instance == null || __instance.m_bodyModel == null || __result == null || ObjectDB.instance == null)
        {
            return;
        }

        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null || !prefab.name.StartsWith("IT_MoltenWarlord", StringComparison.Ordinal))
        {
            return;
        }

        // `__result` holds the objects the game attached for this item. Each non-null one is
        // passed along with the body model.
        foreach (GameObject piece in __result)
        {
            if (piece != null)
            {
                MoltenArticulation.Attach(__instance.m_bodyModel, piece);
            }
        }
    }
}

internal static class MoltenWarlord
{
    /// <summary>
    /// Set by Register. MakeItem, ValidateAssets and MakeMaterial read it with `!` because they
    /// only run after the null check in Register.
    /// </summary>
    private static AssetBundle? assets;

    /// <summary>
    /// Parsed runtime JSON. AddWords returns early while this is still null.
    /// </summary>
    private static JObject? data;

    /// <summary>
    /// True only when all three pieces were created. It makes repeated Register calls return at
    /// once.
    /// </summary>
    private static bool registered;
    /// <summary>
    /// Stop calls UnpatchSelf on it only when it is non-null.
    /// </summary>
    private static Harmony? armorHarmony;
    /// <summary>
    /// Emission intensity written into the red, green and blue channels of `_EmissionColor` for
    /// glowing materials, with alpha set to 1.
    /// </summary>
    private const float GlowStrength = 0.55f;
    /// <summary>
    /// Cached by GlowMap, so the emission PNG is decoded at most once.
    /// </summary>
    private static Texture2D? glowMap;

    internal static void Warn(string message) => Plugin.Log.LogWarning($"Molten Warlord: {message}");

    /// <summary>
    /// Registration waits for the vanilla prefabs because ValidateAssets reads the Player prefab
    /// and MakeItem clones vanilla bronze items.
    /// </summary>
    internal static void Start() => PrefabManager.OnVanillaPrefabsAvailable += Register;
    internal static void Stop()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        armorHarmony?.UnpatchSelf();
    }

    /// <summary>
    /// Reads an embedded manifest resource named with the "ImmersiveTrader.Armor.assets." prefix
    /// and returns its bytes. A missing resource throws FileNotFoundException.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ImmersiveTrader.Armor.assets." + name);
        if (stream == null)
        {
            throw new FileNotFoundException($"Missing embedded Molten Warlord resource: {name}");
        }

        using MemoryStream output = new();
        stream.CopyTo(output);
        return output.ToArray();
    }

    private static void Register()
    {
        // A later prefab event after a full success does nothing.
        if (registered)
        {
            return;
        }

        // Errors thrown outside the per-item loop are logged at the bottom. They skip the
        // unsubscribe below, so Register runs again on the next prefab event.
        try
        {
            data = JObject.Parse(Encoding.UTF8.GetString(Resource("molten_warlord.runtime.json")));
            // Checks every id before anything is loaded, so an existing prefab aborts the whole
            // registration rather than leaving only some pieces made.
            foreach (JToken piece in data["pieces"]!)
            {
                string id = (string)piece["id"]!;
                if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
                {
                    throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
                }
            }
            assets = ExternalAssets.File("molten_warlord.bundle", "TDG_MoltenWarlordHelmet_visual");
            if (assets == null)
            {
                throw new InvalidDataException("Cannot load the Molten Warlord Unity asset bundle");
            }
            // Throws on any asset mismatch before a status effect or item is created.
            ValidateAssets();

            StatusEffect? effect = null;
            // The set bonus is optional. Without it `effect` stays null and MakeItem gives the
            // pieces no set.
            JObject? bonus = data["setBonus"] as JObject;
            if (bonus != null)
            {
                JObject definition = (JObject)bonus["effect"]!;
                SE_Stats status = ScriptableObject.CreateInstance<SE_Stats>();
                status.name = (string)definition["id"]!;
                // Localization keys come from the effect id. For example, id "Foo" gives "$se_foo"
                // and "$se_foo_tooltip", and AddWords later fills both.
                status.m_name = EffectKey(status.name);
                status.m_tooltip = status.m_name + "_tooltip";
                status.m_icon = assets.LoadAsset<Sprite>("TDG_MoltenWarlordHelmet_icon");
                // JSON fields are written onto the SE_Stats public fields. Unknown or badly typed
                // fields are warned about and skipped.
                MoltenWarlordJson.Apply(status, (JObject)definition["fields"]!, status.name);
                if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(status, false)))
                {
                    throw new InvalidOperationException("Set effect registration was rejected");
                }
                effect = status;
            }

            int created = 0;
            // Each piece has its own try, so one failing item is logged without stopping the
            // others. `created` counts only the successes.
            foreach (JObject game in (JArray)data["pieces"]!)
            {
                try
                {
                    // `bonus!` may be null here. MakeItem reads it only when `effect` is non-null,
                    // and that only happens when `bonus` was present.
                    MakeItem(game, bonus!, effect);
                    created++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Molten Warlord item {game["id"]}: {ex}");
                }
            }
            // All three must succeed. For example, 2 successes leave `registered` false and log
            // "incomplete registration (2/3)".
            registered = created == 3;
            // Unsubscribes whatever the count, so a partial registration is not retried by later
            // prefab events.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Uses the selected language when Localization exists, otherwise "English". AddWords
            // returns at once if the instance is null.
            AddWords(Localization.instance, Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English");
            if (registered)
            {
                Plugin.Log.LogInfo("Molten Warlord: 3/3 replacement items registered by DalteVo (Unity bundle, compressed BC7 textures).");
            }
            else
            {
                Plugin.Log.LogError($"Molten Warlord: incomplete registration ({created}/3); see the item errors above.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Molten Warlord initialization: {ex}");
        }
    }

    /// <summary>
    /// Throws InvalidDataException at the first mismatch. It requires the player "body" mesh to
    /// have 53 bones and each piece visual to have a "log" child. Every renderer texture must be
    /// square and at least 256 px, and every skinned mesh must have 55 bones and 55 bind poses.
    /// </summary>
    private static void ValidateAssets()
    {
        GameObject? player = PrefabManager.Instance.GetPrefab("Player");
        SkinnedMeshRenderer? playerBody = player == null ? null : player.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
        if (playerBody == null || playerBody.bones.Length != 53)
        {
            throw new InvalidDataException("The current Valheim player skeleton is incompatible with Molten Warlord");
        }
        foreach (JToken val in (JArray)data!["pieces"]!)
        {
            JObject game = (JObject)val;
            string id = (string)game["id"]!;
            GameObject? visual = assets!.LoadAsset<GameObject>(id + "_visual");
            if (visual == null || visual.transform.Find("log") == null)
            {
                throw new InvalidDataException("Missing bundled visual: " + id);
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // A renderer with no material counts as having no texture and is rejected.
                Texture texture = renderer.sharedMaterial == null ? null! : renderer.sharedMaterial.mainTexture;
                if (texture == null || texture.width < 256 || texture.width != texture.height)
                {
                    throw new InvalidDataException("Molten Warlord source texture must be square and at least 256 px: " + id);
                }
            }
            foreach (SkinnedMeshRenderer renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || renderer.sharedMesh.bindposes.Length != 55 || renderer.bones.Length != 55)
                {
                    throw new InvalidDataException("Molten Warlord bind-pose count differs: " + id);
                }
                // Compares bone names by position for the first 53 bones, so a bundled bone at
                // index i must share its name with the player bone at index i.
                for (int index = 0; index < playerBody.bones.Length; index++)
                {
                    if (renderer.bones[index] == null || playerBody.bones[index] == null || renderer.bones[index].name != playerBody.bones[index].name)
                    {
                        throw new InvalidDataException("Molten Warlord skeleton order differs: " + id + " at bone " + index);
                    }
                }
                // Bones 53 and 54 lie beyond the player skeleton. Their names must equal
                // MoltenArticulationMath.Names[0] and [1] in that order.
                for (int side = 0; side < 2; side++)
                {
                    if (renderer.bones[53 + side] == null || renderer.bones[53 + side].name != MoltenArticulationMath.Names[side])
                    {
                        throw new InvalidDataException("Molten Warlord knee joint order differs: " + id);
                    }
                }
            }
        }
    }

    private static void MakeItem(JObject game, JObject bonus, StatusEffect? effect)
    {
        string id = (string)game["id"]!;
        // The slot picks the base prefab from Bases. A type outside Helmet, Chest or Legs makes
        // the indexer throw, and the caller logs it as a failed item.
        string slot = (string)game["shared"]!["m_itemType"]!;
        if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
        {
            throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the DalteVo replacement.");
        }
        GameObject baseItem = PrefabManager.Instance.GetPrefab(Bases[slot]);
        if (baseItem == null)
        {
            throw new InvalidOperationException("Missing base item " + Bases[slot]);
        }
        GameObject visual = assets!.LoadAsset<GameObject>(id + "_visual");
        Sprite? icon = assets.LoadAsset<Sprite>(id + "_icon");
        if (visual == null || icon == null)
        {
            throw new InvalidDataException("Missing model or icon for " + id);
        }

        GameObject item = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), baseItem);
        ItemDrop drop = item.GetComponent<ItemDrop>();
        drop.m_itemData = baseItem.GetComponent<ItemDrop>().m_itemData.Clone();
        // JSON overrides are applied to the copied shared data before the name, icon and set
        // fields are forced below. It is assigned back to the drop near the end.
        ItemDrop.ItemData.SharedData shared = Stats.Copy(drop.m_itemData.m_shared);
        MoltenWarlordJson.Apply(shared, (JObject)game["shared"]!, id);
        shared.m_name = ItemKey(id);
        shared.m_description = ItemKey(id) + "_description";
        shared.m_icons = [icon];
        // Set fields are cleared first and refilled only when a set effect exists.
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        shared.m_equipStatusEffect = null;
        if (effect != null)
        {
            shared.m_setName = (string)bonus!["name"]!;
            shared.m_setSize = (int)bonus["size"]!;
            shared.m_setStatusEffect = effect;
        }

        // Iterates in reverse so destroying a child does not shift the indices still to be
        // visited. It removes the base item's "log" and "attach…" children.
        for (int index = item.transform.childCount - 1; index >= 0; index--)
        {
            Transform child = item.transform.GetChild(index);
            if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }
        // The visual is instantiated under the item and its children moved up one level. The
        // wrapper is then destroyed, so the bundled "log" and attach children sit directly under
        // the item.
        GameObject source = UnityEngine.Object.Instantiate(visual, item.transform);
        foreach (Transform child in source.transform.Cast<Transform>().ToList())
        {
            child.SetParent(item.transform, false);
        }
        UnityEngine.Object.DestroyImmediate(source);

        // Every mesh and skinned mesh renderer gets the one material built from the bundled "log"
        // material.
        Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer or SkinnedMeshRenderer).ToArray();
        Material log = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
        Material material = MakeMaterial(game, log, baseItem);
        foreach (Renderer renderer in renderers)
        {
            renderer.sharedMaterial = material;
        }

        // Chest and legs also get a body-underlay material. It copies the base armor material,
        // sets "_ChestTex"/"_LegsTex" and the bump map from the bundle, and clears the metal map.
        // Without an underlay albedo or base material, `m_armorMaterial` stays null.
        if (slot is "Chest" or "Legs")
        {
            Texture2D? armorAlbedo = assets.LoadAsset<Texture2D>(id + "_under");
            Texture2D? armorNormal = assets.LoadAsset<Texture2D>(id + "_under_n");
            Material? baseMaterial = baseItem.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
            shared.m_armorMaterial = null;
            if (armorAlbedo != null && baseMaterial != null)
            {
                Material under = new(baseMaterial) { name = id + "_under" };
                string prefix = slot == "Legs" ? "_Legs" : "_Chest";
                under.SetTexture(prefix + "Tex", armorAlbedo);
                under.SetTexture(prefix + "BumpMap", armorNormal);
                under.SetTexture(prefix + "Metal", null);
                shared.m_armorMaterial = under;
            }
        }
        // Moves every bundled child onto the item's layer.
        foreach (Transform child in item.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = item.layer;
        }

        drop.m_itemData.m_shared = shared;
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_quality = 1;
        drop.m_itemData.m_stack = 1;
        // A new item starts at quality 1, a stack of 1 and full durability taken from the
        // JSON-adjusted maximum.
        drop.m_itemData.m_durability = shared.m_maxDurability;
        ArmorPresentation.Apply(item, item.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);

        // A rejected item throws, so Register does not count it as created.
        if (!ItemManager.Instance.AddItem(new CustomItem(item, false)))
        {
            throw new InvalidOperationException("Jotunn rejected " + id);
        }
    }

    private static Texture2D GlowMap()
    {
        // The 2×2 size is only a placeholder that LoadImage replaces with the PNG's size. The
        // `true` argument marks the texture non-readable after upload.
        if (glowMap == null)
        {
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "IT_MoltenWarlord_emission" };
            texture.wrapMode = TextureWrapMode.Clamp;
            ImageConversion.LoadImage(texture, Resource("molten_warlord_emission.png"), true);
            glowMap = texture;
        }
        return glowMap;
    }

    private static Material MakeMaterial(JObject game, Material source, GameObject original)
    {
        // Prefers copying the base item's "Custom/Creature" material so its settings carry over.
        // If there is none it falls back to Shader.Find, and throws when both fail.
        Material? vanilla = original.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
        Shader creature = vanilla == null ? null! : vanilla.shader;
        creature ??= Shader.Find("Custom/Creature");
        if (creature == null)
        {
            throw new InvalidOperationException("Valheim's armor shader is unavailable");
        }

        Material material = vanilla == null ? new Material(creature) : new Material(vanilla);
        material.name = (string)game["id"]! + "_material";
        // The albedo comes from the bundled "log" material and must pass the same square,
        // at-least-256-px rule as ValidateAssets.
        Texture2D? body = source == null ? null : source.mainTexture as Texture2D;
        if (body == null || body.width < 256 || body.width != body.height)
        {
            throw new InvalidDataException("Missing or invalid albedo: " + game["id"]);
        }
        material.SetTexture("_MainTex", body);
        material.SetTextureScale("_MainTex", Vector2.one);
        material.SetTextureOffset("_MainTex", Vector2.zero);
        // Each of these slots takes the bundled texture or null, so the base item's normal, metal
        // or emission maps are not kept.
        foreach (string key in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
        {
            if (material.HasProperty(key))
            {
                material.SetTexture(key, source!.HasProperty(key) ? source.GetTexture(key) : null);
            }
        }
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }
        // Glow needs an emission slot and an albedo named "TDG_MoltenWarlord…_albedo". Otherwise
        // the emission color is black and `_EMISSION` is disabled.
        bool glow = material.HasProperty("_EmissionMap") && body.name.EndsWith("_albedo", StringComparison.Ordinal) && body.name.StartsWith("TDG_MoltenWarlord", StringComparison.Ordinal);
        if (glow)
        {
            material.SetTexture("_EmissionMap", GlowMap());
        }
        if (material.HasProperty("_EmissionColor"))
        {
            material.SetColor("_EmissionColor", glow ? new Color(GlowStrength, GlowStrength, GlowStrength, 1f) : Color.black);
        }
        if (glow)
        {
            material.EnableKeyword("_EMISSION");
        }
        else
        {
            material.DisableKeyword("_EMISSION");
        }

        // Metallic and gloss-map flags are 1 only when the bundled material has a metallic map.
        // Glossiness defaults to 0.22.
        bool metal = source!.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
        SetFloat(material, "_Metallic", metal ? 1f : 0f);
        SetFloat(material, "_UseGlossmap", metal ? 1f : 0f);
        SetFloat(material, "_Glossiness", 0.22f);
        // Optional "material" floats from the JSON are applied after the defaults, so they
        // override them. Names the shader lacks are ignored by SetFloat.
        if (game["material"] is JObject fields)
        {
            foreach (JProperty property in fields.Properties())
            {
                SetFloat(material, property.Name, (float)property.Value);
            }
        }
        material.EnableKeyword("_TWOSIDEDNORMALS_ON");
        material.EnableKeyword("_ADDRAIN_ON");
        // Final check that the albedo is still bound after all the property and keyword changes.
        if (material.GetTexture("_MainTex") != body)
        {
            throw new InvalidDataException("Armor albedo binding failed: " + game["id"]);
        }
        Plugin.Log.LogInfo($"Molten Warlord material: {game["id"]} -> {body.name} ({body.width}x{body.height}), {material.shader.name}");
        return material;
    }

    /// <summary>
    /// Writes a float only when the material has that property, so shader differences never throw.
    /// </summary>
    private static void SetFloat(Material mat, string key, float value)
    {
        if (mat.HasProperty(key))
        {
            mat.SetFloat(key, value);
        }
    }

    /// <summary>
    /// Adds a recipe at level `minStation` of `station`. The per-level upgrade cost comes from
    /// `upgrade[name]` or is half the base amount rounded up: 5 gives (5+1)/2 = 3. A null recipe
    /// returns and a rejection only warns.
    /// </summary>
    private static void AddRecipe(string id, JObject recipe)
    {
        if (recipe == null)
        {
            return;
        }
        List<RequirementConfig> requirements = [];
        foreach (KeyValuePair<string, JToken?> cost in (JObject)recipe["ingredients"]!)
        {
            requirements.Add(new RequirementConfig(cost.Key, (int)cost.Value!, (int?)recipe["upgrade"]?[cost.Key] ?? ((int)cost.Value! + 1) / 2, true));
        }
        RecipeConfig config = new() { Name = "Recipe_" + id, Item = id, Amount = 1, CraftingStation = (string)recipe["station"]!, MinStationLevel = (int)recipe["minStation"]!, Requirements = requirements.ToArray() };
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config)))
        {
            Warn("Recipe rejected: " + id);
        }
    }
    /// <summary>
    /// Keys use the lowercased id, for example "IT_X" gives "$item_it_x".
    /// </summary>
    private static string ItemKey(string id) => "$item_" + id.ToLowerInvariant();
    private static string EffectKey(string id) => "$se_" + id.ToLowerInvariant();
    /// <summary>
    /// Picks `text[language]`, falls back to `text["English"]`, and if neither is an object uses
    /// the JSON object itself.
    /// </summary>
    private static JObject Text(JObject value, string? language) => value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value;
    /// <summary>
    /// Calls Localization.AddWord through reflection with the leading "$" stripped, so "$item_x" is
    /// stored as "item_x". Null text becomes an empty string.
    /// </summary>
    internal static void AddWords(Localization loc, string? language)
    {
        if (data == null || loc == null)
        {
            return;
        }
        MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord")!;
        Action<string, string> word = (key, value) => add.Invoke(loc, [key.TrimStart('$'), value ?? ""]);
        foreach (JObject game in (JArray)data["pieces"]!)
        {
            string key = ItemKey((string)game["id"]!);
            JObject text = Text(game, language);
            word(key, (string)text["name"]!);
            word(key + "_description", (string)text["description"]!);
        }
        JObject? effect = data["setBonus"]?["effect"] as JObject;
        if (effect != null)
        {
            string key = EffectKey((string)effect["id"]!);
            JObject text = Text(effect, language);
            word(key, (string)text["name"]!);
            word(key + "_tooltip", (string)text["tooltip"]!);
        }
    }
    /// <summary>
    /// Maps each JSON item type to the vanilla prefab that MakeItem clones.
    /// </summary>
    private static readonly Dictionary<string, string> Bases = new Dictionary<string, string> { { "Helmet", "HelmetBronze" }, { "Chest", "ArmorBronzeChest" }, { "Legs", "ArmorBronzeLegs" } };
}

[HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
internal static class MoltenWarlordLanguagePatch
{
    /// <summary>
    /// Re-adds the words after every language setup, so a language switch shows the matching names
    /// and tooltips.
    /// </summary>
    private static void Postfix(Localization __instance, string language) => MoltenWarlord.AddWords(__instance, language);
}

internal static class MoltenWarlordJson
{
    /// <summary>
    /// Assigns each JSON property to the public instance field of the same name on `target`.
    /// Missing fields and failed conversions each log a warning and do not stop the other
    /// properties.
    /// </summary>
    public static void Apply(object target, JObject fields, string context)
    {
        foreach (JProperty field in fields.Properties())
        {
            FieldInfo? info = target.GetType().GetField(field.Name, BindingFlags.Public | BindingFlags.Instance);
            if (info == null)
            {
                MoltenWarlord.Warn($"{context}: the game has no field '{field.Name}' on {target.GetType().Name}");
                continue;
            }
            try
            {
                info.SetValue(target, Convert(info.FieldType, field.Value));
            }
            catch (Exception ex)
            {
                MoltenWarlord.Warn($"{context}.{field.Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Enums accept a case-insensitive name or an integer. Vector3 needs three numbers, and Color
    /// takes three or four with alpha defaulting to 1. Arrays and List&lt;T&gt; convert each
    /// element recursively. A JSON object creates a new instance of `t` and fills it through Apply.
    /// Anything else throws NotSupportedException, which Apply logs.
    /// </summary>
    private static object Convert(Type t, JToken v)
    {
        if (t.IsEnum)
        {
            return v.Type == JTokenType.String ? Enum.Parse(t, (string)v!, true) : Enum.ToObject(t, (int)v);
        }
        if (t == typeof(bool))
        {
            return (bool)v;
        }
        if (t == typeof(int))
        {
            return (int)v;
        }
        if (t == typeof(float))
        {
            return (float)v;
        }
        if (t == typeof(double))
        {
            return (double)v;
        }
        if (t == typeof(string))
        {
            return (string)v!;
        }
        if (t == typeof(Vector3))
        {
            JArray a = (JArray)v;
            return new Vector3((float)a[0], (float)a[1], (float)a[2]);
        }
        if (t == typeof(Color))
        {
            JArray a = (JArray)v;
            return new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f);
        }
        if (t.IsArray)
        {
            Type element = t.GetElementType()!;
            JArray a = (JArray)v;
            Array result = Array.CreateInstance(element, a.Count);
            for (int i = 0; i < a.Count; i++)
            {
                result.SetValue(Convert(element, a[i]), i);
            }
            return result;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            IList result = (IList)Activator.CreateInstance(t)!;
            foreach (JToken item in (JArray)v)
            {
                result.Add(Convert(t.GetGenericArguments()[0], item));
            }
            return result;
        }
        if (v is JObject o)
        {
            object? result = Activator.CreateInstance(t);
            Apply(result!, o, t.Name);
            return result!;
        }
        throw new NotSupportedException("cannot set a " + t.Name + " from json");
    }
}
