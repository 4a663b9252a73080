/*
 * Registers three armor pieces and an optional set-bonus status effect once vanilla prefabs are
 * available. The pieces are described by an embedded JSON resource and drawn from an external
 * Unity asset bundle. Register parses the JSON and stops if any piece id already exists as a
 * prefab. It then checks the bundle against the player skeleton and builds each item: it clones a
 * bronze base prefab, overlays JSON fields through IronSentinelJson, swaps in the bundled visual
 * and gives it a Custom/Creature material. Localization words are added right after registration
 * and again after every language setup through the Harmony postfix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia.ItemKit;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor {
  internal static class IronSentinel {
    /// <summary>
    /// Loaded in Register and read by ValidateAssets, MakeItem and the effect icon lookup; null
    /// until Register reaches the load step.
    /// </summary>
    private static AssetBundle assets;
    /// <summary>
    /// Parsed runtime JSON; AddWords returns early while it is null, so a language setup before
    /// Register adds no words.
    /// </summary>
    private static JObject data;
    /// <summary>
    /// True only when all three pieces were built; it stops Register from running a second time.
    /// </summary>
    private static bool registered;

    internal static void Warn(string message) {
      Plugin.Log.LogWarning("Iron Sentinel: " + message);
    }

    internal static void Start() {
      // Registration waits for this event because it looks up the bronze base prefabs and the
      // Player prefab.
      PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    internal static void Stop() {
      PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    private static byte[] Resource(string name) {
      using (Stream stream = Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("ImmersiveTrader.Armor.assets." + name)) {
        if (stream == null) throw new FileNotFoundException("Missing embedded Iron Sentinel resource: " + name);
        using (MemoryStream output = new MemoryStream()) {
          stream.CopyTo(output);
          return output.ToArray();
        }
      }
    }

    private static void Register() {
      if (registered) return;
      try {
        data = JObject.Parse(System.Text.Encoding.UTF8.GetString(Resource("iron_sentinel.runtime.json")));
        // Every piece id is checked before anything is loaded, so a clash aborts the whole
        // registration rather than leaving a partial set.
        foreach (JToken item in (JArray)data["pieces"]) {
          string id = (string)((JObject)item)["id"];
          if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
            throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the TestDung replacement.");
        }
        assets = ExternalAssets.File("iron_sentinel.bundle", "TDG_IronSentinelHelmet_visual");
        if (assets == null) throw new InvalidDataException("Cannot load the Iron Sentinel Unity asset bundle");
        // Validation runs before any effect or prefab is created, so a mismatching bundle adds
        // nothing to the game.
        ValidateAssets();
        StatusEffect setEffect = null;
        // The set bonus is optional; without it the pieces get no set name, size or effect.
        JObject bonus = data["setBonus"] as JObject;
        if (bonus != null) {
          JObject effectData = (JObject)bonus["effect"];
          SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
          effect.name = (string)effectData["id"];
          // An effect id such as "SE_Iron" gives the key "$se_se_iron" and the tooltip key
          // "$se_se_iron_tooltip", matching what AddWords registers.
          effect.m_name = EffectKey(effect.name);
          effect.m_tooltip = effect.m_name + "_tooltip";
          effect.m_icon = assets.LoadAsset<Sprite>("TDG_IronSentinelHelmet_icon");
          IronSentinelJson.Apply(effect, (JObject)effectData["fields"], effect.name);
          if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            throw new InvalidOperationException("Set effect registration was rejected");
          setEffect = effect;
        }
        int count = 0;
        // Each piece is built in its own try, so one failure is logged and the others still
        // register; count records only successes.
        foreach (JObject item in (JArray)data["pieces"]) {
          try {
            MakeItem(item, bonus, setEffect);
            count++;
          } catch (Exception ex) {
            Plugin.Log.LogError("Iron Sentinel item " + item["id"] + ": " + ex);
          }
        }
        // Exactly three built pieces count as success; with fewer, registered stays false, but the
        // handler is still removed below, so Register does not run again on a later prefab event.
        registered = count == 3;
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        // Adds words for the language already selected, because SetupLanguage may have run before
        // data was parsed.
        AddWords(Localization.instance, Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage());
        if (registered) {
          Plugin.Log.LogInfo("Iron Sentinel: 3/3 replacement items registered by TestDung (Unity bundle, compressed BC7 textures).");
        } else {
          Plugin.Log.LogError("Iron Sentinel: incomplete registration (" + count + "/3); see the item errors above.");
        }
      } catch (Exception ex) {
        Plugin.Log.LogError("Iron Sentinel initialization: " + ex);
      }
    }

    private static void ValidateAssets() {
      // The Player prefab's renderer named "body" is the reference skeleton; skinned meshes deform
      // by bone index, so every piece must match its bone count and bone name order.
      GameObject player = PrefabManager.Instance.GetPrefab("Player");
      SkinnedMeshRenderer body = player == null ? null : player
        .GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "body");
      if (body == null || body.bones.Length != 53)
        throw new InvalidDataException("The current Valheim player skeleton is incompatible with Iron Sentinel");
      foreach (JToken item in (JArray)data["pieces"]) {
        string id = (string)((JObject)item)["id"];
        GameObject visual = assets.LoadAsset<GameObject>(id + "_visual");
        // The "log" child is required because MakeItem takes its material as the albedo source and
        // passes it to ArmorPresentation.
        if (visual == null || visual.transform.Find("log") == null)
          throw new InvalidDataException("Missing bundled visual: " + id);
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true)) {
          Texture texture = renderer.sharedMaterial == null ? null : renderer.sharedMaterial.mainTexture;
          // This is the same rule MakeMaterial applies to the albedo: 512x512 passes, while
          // 512x256 or 128x128 throws.
          if (texture == null || texture.width < 256 || texture.width != texture.height)
            throw new InvalidDataException("Iron Sentinel source texture must be square and at least 256 px: " + id);
        }
        foreach (SkinnedMeshRenderer skin in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
          // The piece's bind poses, its skin bones and the body bones must all have the same count
          // before names are compared position by position.
          if (skin.sharedMesh == null || skin.sharedMesh.bindposes.Length != body.bones.Length || skin.bones.Length != body.bones.Length)
            throw new InvalidDataException("Iron Sentinel bind-pose count differs: " + id);
          for (int i = 0; i < body.bones.Length; i++)
            if (skin.bones[i] == null || body.bones[i] == null || skin.bones[i].name != body.bones[i].name)
              throw new InvalidDataException("Iron Sentinel skeleton order differs: " + id + " at bone " + i);
        }
      }
    }

    /// <summary>
    /// Maps the JSON shared m_itemType to the vanilla prefab that is cloned as the base; an
    /// unlisted type throws KeyNotFoundException in MakeItem, which the per-item handler catches.
    /// </summary>
    private static readonly Dictionary<string, string> Bases = new Dictionary<string, string> {
      { "Helmet", "HelmetBronze" }, { "Chest", "ArmorBronzeChest" }, { "Legs", "ArmorBronzeLegs" }
    };

    private static void MakeItem(JObject game, JObject bonus, StatusEffect effect) {
      string id = (string)game["id"];
      string type = (string)game["shared"]["m_itemType"];
      if (PrefabManager.Instance.GetPrefab(ArmorIds.Prefab(id)) != null)
        throw new InvalidOperationException(id + " is already registered. Disable the legacy Gear.dll before using the TestDung replacement.");
      GameObject source = PrefabManager.Instance.GetPrefab(Bases[type]);
      if (source == null) throw new InvalidOperationException("Missing base item " + Bases[type]);
      GameObject visual = assets.LoadAsset<GameObject>(id + "_visual");
      Sprite icon = assets.LoadAsset<Sprite>(id + "_icon");
      if (visual == null || icon == null) throw new InvalidDataException("Missing model or icon for " + id);
      GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ArmorIds.Prefab(id), source);
      ItemDrop drop = clone.GetComponent<ItemDrop>();
      drop.m_itemData = source.GetComponent<ItemDrop>().m_itemData.Clone();
      ItemDrop.ItemData.SharedData shared = Stats.Copy(drop.m_itemData.m_shared);
      // JSON fields overwrite the base stats by field name; an unknown name or a bad value only
      // logs a warning.
      IronSentinelJson.Apply(shared, (JObject)game["shared"], id);
      shared.m_name = ItemKey(id);
      shared.m_description = ItemKey(id) + "_description";
      shared.m_icons = new[] { icon };
      // Set fields from the base are cleared first so that a piece never inherits the bronze set;
      // they are filled only when a set effect was registered.
      shared.m_setName = ""; shared.m_setSize = 0; shared.m_setStatusEffect = null;
      shared.m_equipStatusEffect = null;
      if (effect != null) {
        shared.m_setName = (string)bonus["name"];
        shared.m_setSize = (int)bonus["size"];
        shared.m_setStatusEffect = effect;
      }

      // The loop runs backwards because DestroyImmediate removes children and shifts later
      // indices; the base model's "log" and "attach" children go so that only the bundled visual
      // remains.
      for (int i = clone.transform.childCount - 1; i >= 0; i--) {
        Transform child = clone.transform.GetChild(i);
        if (child.name == "log" || child.name.StartsWith("attach", StringComparison.Ordinal))
          UnityEngine.Object.DestroyImmediate(child.gameObject);
      }
      // Instantiating under the clone and then moving the children up places the bundle's children
      // directly under the item root before the wrapper is destroyed; ToList snapshots the
      // children because reparenting changes the collection being enumerated.
      GameObject clonedVisual = UnityEngine.Object.Instantiate(visual, clone.transform);
      foreach (Transform child in clonedVisual.transform.Cast<Transform>().ToList()) child.SetParent(clone.transform, false);
      UnityEngine.Object.DestroyImmediate(clonedVisual);

      Renderer[] targets = clone.GetComponentsInChildren<Renderer>(true)
        .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
      Material sourceMaterial = visual.transform.Find("log").GetComponent<MeshRenderer>().sharedMaterial;
      Material material = MakeMaterial(game, sourceMaterial, source);
      // Every mesh and skinned renderer shares one material built from the bundle's "log" texture.
      foreach (Renderer renderer in targets) renderer.sharedMaterial = material;
      // Chest and legs also carry the body material worn under the armor; it is cleared and
      // rebuilt only when the bundle has an "_under" texture and the base has an armor material.
      if (type == "Chest" || type == "Legs") {
        Texture2D under = assets.LoadAsset<Texture2D>(id + "_under");
        Texture2D normal = assets.LoadAsset<Texture2D>(id + "_under_n");
        Material vanilla = source.GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial;
        shared.m_armorMaterial = null;
        if (under != null && vanilla != null) {
          Material shortcoat = new Material(vanilla) { name = id + "_under" };
          // Property names come from the slot, e.g. legs set "_LegsTex", "_LegsBumpMap" and
          // "_LegsMetal".
          string prefix = type == "Legs" ? "_Legs" : "_Chest";
          shortcoat.SetTexture(prefix + "Tex", under);
          shortcoat.SetTexture(prefix + "BumpMap", normal);
          shortcoat.SetTexture(prefix + "Metal", null);
          shared.m_armorMaterial = shortcoat;
        }
      }
      // Puts the children from the bundle on the same layer as the item root.
      foreach (Transform t in clone.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = clone.layer;
      drop.m_itemData.m_shared = shared;
      drop.m_itemData.m_dropPrefab = clone;
      drop.m_itemData.m_quality = 1;
      drop.m_itemData.m_stack = 1;
      // The item starts at quality 1 and stack 1, with full durability taken from the merged
      // shared data.
      drop.m_itemData.m_durability = shared.m_maxDurability;
      ArmorPresentation.Apply(clone, clone.transform.Find("log"), ArmorPresentation.GroundStyle.Plate);
      if (!ItemManager.Instance.AddItem(new CustomItem(clone, false))) throw new InvalidOperationException("Jotunn rejected " + id);
    }

    private static Material MakeMaterial(JObject game, Material source, GameObject original) {
      // Copying an existing Custom/Creature material from the base keeps its shader settings; if
      // there is none, a material is built from the shader found by name.
      Material reference = original.GetComponentsInChildren<Renderer>(true)
        .Select(r => r.sharedMaterial)
        .FirstOrDefault(m => m != null && m.shader != null && m.shader.name == "Custom/Creature");
      Shader shader = reference != null ? reference.shader : Shader.Find("Custom/Creature");
      if (shader == null) throw new InvalidOperationException("Valheim's armor shader is unavailable");
      Material material = reference != null ? new Material(reference) : new Material(shader);
      material.name = (string)game["id"] + "_material";
      Texture2D albedo = source != null ? source.mainTexture as Texture2D : null;
      if (albedo == null || albedo.width < 256 || albedo.width != albedo.height)
        throw new InvalidDataException("Missing or invalid albedo: " + game["id"]);
      material.SetTexture("_MainTex", albedo);
      material.SetTextureScale("_MainTex", Vector2.one);
      material.SetTextureOffset("_MainTex", Vector2.zero);
      // Normal, metallic-gloss and emission maps come from the bundle material where it has them
      // and are cleared otherwise, so none of the base's maps remain.
      foreach (string key in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" })
        if (material.HasProperty(key)) material.SetTexture(key, source.HasProperty(key) ? source.GetTexture(key) : null);
      if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
      if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
      // The metallic and glossmap flags follow whether the bundle supplies a gloss map, and
      // glossiness starts at 0.22; any float in the piece's "material" object, e.g. "_Glossiness":
      // 0.4, then overrides these values.
      bool gloss = source.HasProperty("_MetallicGlossMap") && source.GetTexture("_MetallicGlossMap") != null;
      SetFloat(material, "_Metallic", gloss ? 1f : 0f);
      SetFloat(material, "_UseGlossmap", gloss ? 1f : 0f);
      SetFloat(material, "_Glossiness", .22f);
      JObject surface = game["material"] as JObject;
      if (surface != null) foreach (JProperty p in surface.Properties()) SetFloat(material, p.Name, (float)p.Value);
      material.EnableKeyword("_TWOSIDEDNORMALS_ON");
      material.EnableKeyword("_ADDRAIN_ON");
      // Confirms that the shader actually kept the albedo as its main texture.
      if (material.GetTexture("_MainTex") != albedo)
        throw new InvalidDataException("Armor albedo binding failed: " + game["id"]);
      Plugin.Log.LogInfo("Iron Sentinel material: " + game["id"] + " -> " + albedo.name + " (" + albedo.width + "x" + albedo.height + "), " + material.shader.name);
      return material;
    }

    private static void SetFloat(Material mat, string key, float value) {
      // Properties the shader lacks are skipped, so the JSON may name floats this material does
      // not have.
      if (mat.HasProperty(key)) mat.SetFloat(key, value);
    }

    private static void AddRecipe(string id, JObject recipe) {
      if (recipe == null) return;
      List<RequirementConfig> requirements = new List<RequirementConfig>();
      foreach (var ingredient in (JObject)recipe["ingredients"]) {
        requirements.Add(new RequirementConfig(ingredient.Key, (int)ingredient.Value,
          (int?)recipe["upgrade"]?[ingredient.Key] ?? ((int)ingredient.Value + 1) / 2, true));
      }
      RecipeConfig config = new RecipeConfig {
        Name = "Recipe_" + id, Item = id, Amount = 1,
        CraftingStation = (string)recipe["station"], MinStationLevel = (int)recipe["minStation"],
        Requirements = requirements.ToArray()
      };
      if (!ItemManager.Instance.AddRecipe(new CustomRecipe(config))) Warn("Recipe rejected: " + id);
    }

    /// <summary>
    /// Keys are lowercased, e.g. "TDG_IronSentinelHelmet" gives "$item_tdg_ironsentinelhelmet".
    /// </summary>
    private static string ItemKey(string id) { return "$item_" + id.ToLowerInvariant(); }
    private static string EffectKey(string id) { return "$se_" + id.ToLowerInvariant(); }
    private static JObject Text(JObject value, string language) {
      // Looks first in text.<language>, then in text.English, then in the object itself, so a name
      // may also sit at the top level of the piece.
      return value["text"]?[language ?? "English"] as JObject ?? value["text"]?["English"] as JObject ?? value;
    }

    internal static void AddWords(Localization loc, string language) {
      if (data == null || loc == null) return;
      var add = AccessTools.Method(typeof(Localization), "AddWord");
      // AddWord is called through reflection, and keys are stored without the leading '$':
      // "$item_x" is added as "item_x", and a null text becomes an empty string.
      Action<string, string> addWord = (key, value) => add.Invoke(loc, new object[] { key.TrimStart('$'), value ?? "" });
      foreach (JObject item in (JArray)data["pieces"]) {
        string key = ItemKey((string)item["id"]);
        JObject text = Text(item, language);
        addWord(key, (string)text["name"]);
        addWord(key + "_description", (string)text["description"]);
      }
      JObject effect = data["setBonus"]?["effect"] as JObject;
      if (effect != null) {
        string key = EffectKey((string)effect["id"]);
        JObject text = Text(effect, language);
        addWord(key, (string)text["name"]);
        addWord(key + "_tooltip", (string)text["tooltip"]);
      }
    }
  }

  [HarmonyPatch(typeof(Localization), "SetupLanguage")]
  internal static class IronSentinelLanguagePatch {
    /// <summary>
    /// Runs after every SetupLanguage, so a language switch re-adds these words for the new
    /// language.
    /// </summary>
    private static void Postfix(Localization __instance, string language) {
      IronSentinel.AddWords(__instance, language);
    }
  }

  internal static class IronSentinelJson {
    /// <summary>
    /// Sets each public instance field named by a JSON property; a field that fails only logs a
    /// warning and keeps its existing value.
    /// </summary>
    public static void Apply(object target, JObject fields, string context) {
      foreach (JProperty p in fields.Properties()) {
        FieldInfo f = target.GetType().GetField(p.Name, BindingFlags.Instance | BindingFlags.Public);
        if (f == null) { IronSentinel.Warn(context + ": the game has no field '" + p.Name + "' on " + target.GetType().Name); continue; }
        try { f.SetValue(target, Convert(f.FieldType, p.Value)); }
        catch (Exception ex) { IronSentinel.Warn(context + "." + p.Name + ": " + ex.Message); }
      }
    }

    private static object Convert(Type t, JToken v) {
      // An enum accepts a name, matched case-insensitively, or an integer value.
      if (t.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, (int)v);
      if (t == typeof(bool)) return (bool)v;
      if (t == typeof(int)) return (int)v;
      if (t == typeof(float)) return (float)v;
      if (t == typeof(double)) return (double)v;
      if (t == typeof(string)) return (string)v;
      if (t == typeof(Vector3)) { JArray a = (JArray)v; return new Vector3((float)a[0], (float)a[1], (float)a[2]); }
      // A color takes 3 or 4 numbers; [1, 0.5, 0] gets alpha 1.
      if (t == typeof(Color)) { JArray a = (JArray)v; return new Color((float)a[0], (float)a[1], (float)a[2], a.Count > 3 ? (float)a[3] : 1f); }
      if (t.IsArray) {
        Type element = t.GetElementType();
        JArray a = (JArray)v;
        Array array = Array.CreateInstance(element, a.Count);
        for (int i = 0; i < a.Count; i++) array.SetValue(Convert(element, a[i]), i);
        return array;
      }
      if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
        IList list = (IList)Activator.CreateInstance(t);
        foreach (JToken element in (JArray)v) list.Add(Convert(t.GetGenericArguments()[0], element));
        return list;
      }
      // Any other JSON object creates a new instance of the field type and fills it recursively,
      // using the type name as the warning context.
      JObject document = v as JObject;
      if (document != null) {
        object nested = Activator.CreateInstance(t);
        Apply(nested, document, t.Name);
        return nested;
      }
      throw new NotSupportedException("cannot set a " + t.Name + " from json");
    }
  }
}
