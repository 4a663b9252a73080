/*
 * Adds three quality tiers of existing foods and other garden content to the game, binds their
 * settings, and patches the game so those foods change stamina and eitr costs and count as one
 * food family. Bind reads the settings and Init stores the host; Register then runs once, cloning
 * every catalog food into three tiers and filling Registered and Tiers. Percent, Family, Twin, the
 * tooltip patch and the eating patches all look foods up in Registered by the item's display name.
 * FoodsCommand handles the console commands that spawn, list and report foods. The localization
 * and hover patches swap in this mod's names for the player's language.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using UnityEngine;

namespace ImmersiveTrader.Roots {
internal static class RootsModule {
  // Logged through the mod log. Messages that look like a failure are
  // logged as warnings.
  internal static void Log(string message) {
    // The match is case-insensitive and on substrings, so "Missing icon X" or "Registration
    // rejected" becomes a warning, while "Foods: 12/12" stays a debug line.
    if (System.Text.RegularExpressions.Regex.IsMatch(message, "fail|rejected|missing|could not|not found", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
      Plugin.Log.LogWarning(message);
    else
      Plugin.Log.LogDebug(message);
  }

  // Where the garden items come from (config; default Quests)
  internal static ConfigEntry<ItemSource> ItemSourceSetting;
  /// <summary>
  /// Read from ItemSources, not from ItemSourceSetting.
  /// </summary>
  internal static bool QuestRewards { get { return ItemSources.QuestRewards; } }

  // --- Garden settings ---
  internal static ConfigEntry<float> MosquitoSpacing, FlytrapSpacing;
  internal static ConfigEntry<float> OysterRegrowMinutes, RosemaryRegrowMinutes;
  internal static ConfigEntry<float> FlowerRegrowMinutes;
  internal static ConfigEntry<int> FlowersPerPick;
  // Preparation rates (minutes of processing per food piece), tunable
  internal static ConfigEntry<float> SmokehouseMinutes, DryingRackMinutes;

  // --- Registered foods, by name (quality duplicates and original buffs) ---
  internal static readonly Dictionary<string, FoodDefinition> Registered =
    new Dictionary<string, FoodDefinition>();
  // Tier definitions of each original food, in tier order (Poor, Fine, Best)
  internal static readonly Dictionary<string, FoodDefinition[]> Tiers =
    new Dictionary<string, FoodDefinition[]>();

  // --- Everything this mod registers under a name (prefabs, statuses...) ---
  internal static readonly HashSet<string> Recorded = new HashSet<string>();

  // Whether a name (prefab, item, status) belongs to this mod
  private static HashSet<string> catalogNames;
  /// <summary>
  /// Names recorded by Clone are checked first. The catalog set is built lazily on the first call
  /// and is not rebuilt afterwards, so catalog entries added after that call are not seen. Null or
  /// empty names return false.
  /// </summary>
  internal static bool Own(string name) {
    if (string.IsNullOrEmpty(name)) return false;
    if (Recorded.Contains(name)) return true;
    if (catalogNames == null) {
      catalogNames = new HashSet<string>();
      // Garden objects get the "IT_" prefix, and each catalog food adds the prefabs of all three
      // tiers.
      foreach (string s in GardenObjects.Ids) catalogNames.Add("IT_" + s);
      foreach (PlantItem plant in PlantCatalog.Items) catalogNames.Add(plant.Prefab);
      foreach (FoodDefinition food in FoodCatalog.All)
        foreach (int tier in new[] { 1, 2, 3 })
          catalogNames.Add(food.WithTier(tier).Prefab);
    }
    return catalogNames.Contains(name);
  }

  // Creates a prefab and records it as ours
  internal static GameObject Clone(string name, GameObject source) {
    // The name is recorded before the prefab is created, so Own reports it even if
    // CreateClonedPrefab throws.
    Recorded.Add(name);
    return PrefabManager.Instance.CreateClonedPrefab(name, source);
  }
  internal static GameObject Clone(string name, string source) {
    Recorded.Add(name);
    return PrefabManager.Instance.CreateClonedPrefab(name, source);
  }

  /// <summary>
  /// Every setting goes into the same section. The order number and the flag go to
  /// ConfigLayout.Attr, and a null range leaves the value unbounded.
  /// </summary>
  private static ConfigEntry<T> Synced<T>(ConfigFile config, string key, T value,
      string description, int order, AcceptableValueBase range = null) {
    return config.Bind("Settings - RootAndRemedies", key, value,
      new ConfigDescription(description, range, ConfigLayout.Attr(order, true)));
  }

  // Chance (%) that one wild spawn appears in each newly generated
  // 64x64 m zone of its biome.
  private static void Wild(ConfigFile config, string label, float percent,
      int order, params string[] prefabs) {
    // One entry per label, shared by all prefabs passed in, so the single Rowan setting drives
    // both bush prefabs. Only the "Green mushroom" label gets " pair" in its description, and the
    // range is 0 to 99.
    var entry = Synced(config, "Open world - " + label, percent,
      "Chance (%) that one " + label + (label == "Green mushroom" ? " pair" : "") +
      " spawns in each newly generated 64x64 m zone of its biome (also with 'it world refresh'). 0 = never.",
      order, new AcceptableValueRange<float>(0f, 99f));
    // If a prefab is passed twice, the later entry overwrites the earlier one.
    foreach (string prefab in prefabs) WildPercent[prefab] = entry;
  }

  // Chance (%) per wild garden object prefab.
  internal static readonly Dictionary<string, ConfigEntry<float>> WildPercent =
    new Dictionary<string, ConfigEntry<float>>();

  // Synced configuration.
  internal static void Bind(ConfigFile config) {
    // The order numbers fall from 100 to 10, which sets the order in which the settings are
    // listed.
    ItemSourceSetting = Synced(config, "Items - ItemSource", ItemSource.Quests,
      "Where the garden items (clay, seeds, mosquito net ...) come from. " +
      "Quests: from the quests. World: rare seeds in the world and items in chests. " +
      "Both: both ways. Applies to newly explored areas and chests.", 100);
    MosquitoSpacing = Synced(config, "MosquitoTrapSpacing", 3f,
      "Minimum distance in metres between mosquito traps.", 90);
    FlytrapSpacing = Synced(config, "FlytrapSpacing", 3f,
      "Minimum distance in metres between flytrap planters.", 80);
    SmokehouseMinutes = Synced(config, "SmokehouseMinutes", 30f,
      "Minutes the smokehouse needs for one food (30 = one game day). " +
      "The wood one food uses stays the same.", 78,
      new AcceptableValueRange<float>(5f, 120f));
    DryingRackMinutes = Synced(config, "DryingRackMinutes", 30f,
      "Minutes the drying rack needs for one food (30 = one game day). " +
      "The wood one food uses stays the same.", 76,
      new AcceptableValueRange<float>(5f, 120f));
    // Chance per newly generated 64x64 m zone
    Wild(config, "Sunflower", 15f, 70, "IT_Crop1_Mature");
    Wild(config, "Mugwort", 15f, 60, "IT_MugwortSeedPlant_Mature");
    Wild(config, "Foxglove", 8f, 50, "IT_Crop4_Mature");
    Wild(config, "Lavender", 8f, 40, "IT_Crop6_Mature");
    Wild(config, "Rowan", 25f, 30, "IT_RowanBush1", "IT_RowanBush2");
    Wild(config, "Blue mushroom", 80f, 20, "IT_WildMushroomBlue");
    Wild(config, "Green mushroom", 80f, 10, "IT_WildMushroomGreen");

    // Fixed server settings - same for every player.
    FlowersPerPick = FixedSettings.Of("Plants", "FlowersPerPick", 1);
    FlowerRegrowMinutes = FixedSettings.Of("Plants", "FlowerRegrowMinutes", 250f);
    OysterRegrowMinutes = FixedSettings.Of("Garden", "OysterRegrowMinutes", 45f);
    RosemaryRegrowMinutes = FixedSettings.Of("Garden", "RosemaryRegrowMinutes", 90f);
  }

  /// <summary>
  /// Must run before anything uses Host.
  /// </summary>
  internal static void Init(BaseUnityPlugin host) {
    Host = host;
    AdminGate.Init();
  }
  internal static BaseUnityPlugin Host;
  private static bool registered;

  // Registration runs once. Every food logs its error and continues
  // with the next one.
  internal static void Register() {
    // The flag is set before any work, so a second call returns at once, even if the first one
    // threw inside a later registrar.
    if (registered) return;
    registered = true;
    var log = Plugin.Log;

    // --- Food duplicates: three tiers per food (Poor, Fine, Best) ---
    foreach (FoodDefinition baseDef in FoodCatalog.All) {
      // Each tier has its own try block, so one failing tier still leaves the other two
      // registered.
      for (int tier = 1; tier <= 3; tier++) {
        FoodDefinition food = baseDef.WithTier(tier);
        try {
          // The checks run in order: missing prefab, then Feast source, then no item or no
          // positive burn time. Only a food that passes all three is cloned and recorded.
          GameObject original = PrefabManager.Instance.GetPrefab(food.Source);
          if (!original) throw new Exception("Missing prefab " + food.Source);
          var originalItem = original.GetComponent<ItemDrop>();
          if (food.Source.StartsWith("Feast")) throw new Exception("Feasts are disabled");
          if (!originalItem || originalItem.m_itemData.m_shared.m_foodBurnTime <= 0f)
            throw new Exception("Missing food data " + food.Source);

          // --- Foods: three tiers of each original food ---
          GameObject prefab = Roots.RootsModule.Clone(food.Prefab, original);
          var item = prefab.GetComponent<ItemDrop>() ?? prefab.AddComponent<ItemDrop>();
          // A fresh ItemData and SharedData are built, so renaming the clone or raising its burn
          // time leaves the original's shared data untouched.
          item.m_itemData = new ItemDrop.ItemData();
          var shared = new ItemDrop.ItemData.SharedData();
          // The copy is shallow: reference fields such as m_icons still point at the original's
          // objects until they are replaced below.
          foreach (FieldInfo field in typeof(ItemDrop.ItemData.SharedData).GetFields(
              BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            field.SetValue(shared, field.GetValue(originalItem.m_itemData.m_shared));
          item.m_itemData.m_shared = shared;
          // Dropping the item spawns the clone, not the original.
          item.m_itemData.m_dropPrefab = prefab;
          ItemKit.Apply(shared, food.Prefab, ItemRole.Loot);

          // Attribute, duration and quality follow the tier
          food.BaseDuration = shared.m_foodBurnTime;
          food.BaseName = shared.m_name;
          shared.m_name = food.Name;
          shared.m_foodBurnTime += FoodRules.ExtraSeconds(food.Tier);
          shared.m_foodRegen += FoodRules.HealthTick(food.Tier);
          // Purely a preparation ingredient: Valheim can not eat it raw,
          // so it shows no eat button. It must be served through a Meal.
          shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
          shared.m_buildPieces = null;
          shared.m_appendToolTip = null;

          // Distinct icon for this tier (embedded PNG)
          using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
              "DRARINOR.Icons." + food.Id + ".png")) {
            if (stream == null) throw new Exception("Missing icon " + food.Id);
            // Stream.Read can return fewer bytes than asked. The loop keeps reading until the
            // buffer is full and throws if a read returns 0 first. For example, with 5000 bytes it
            // may take 4096 bytes and then 904.
            byte[] data = new byte[stream.Length];
            for (int total = 0, read; total < data.Length; total += read)
              if ((read = stream.Read(data, total, data.Length - total)) == 0)
                throw new Exception("Incomplete icon");
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the PNG's
            // own size. Point filtering keeps the pixel edges sharp.
            Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(icon, data)) throw new Exception("Invalid icon");
            icon.filterMode = FilterMode.Point;
            // m_icons here is still the array copied from the original, so Fit gets the original's
            // first icon, or null if there is none.
            Sprite sprite = IconSizing.Fit(icon, item.m_itemData.m_shared.m_icons
              .FirstOrDefault());
            shared.m_icons = new[] { sprite };
            // When Fit returns a sprite on a different texture, the loaded texture is no longer
            // used and is destroyed.
            if (sprite.texture != icon) UnityEngine.Object.Destroy(icon);
          }

          // Remove pieces from the duplicate (would show build buttons)
          foreach (var comp in prefab.GetComponents<Component>())
            if (comp is Feast || comp is Piece || comp is WearNTear)
              UnityEngine.Object.DestroyImmediate(comp);
          if (!prefab.GetComponent<Rigidbody>()) prefab.AddComponent<Rigidbody>();

          // Register the item
          if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            throw new Exception("Registration rejected");
          // Keyed by display name, because every lookup uses m_shared.m_name. A duplicate name
          // throws and is logged with the other errors.
          Registered.Add(food.Name, food);
          FoodDefinition[] tierList;
          // Tiers is keyed by the original prefab and holds three slots filled at food.Tier - 1. A
          // tier that failed leaves its slot null.
          if (!Tiers.TryGetValue(food.Source, out tierList)) {
            tierList = new FoodDefinition[3];
            Tiers[food.Source] = tierList;
          }
          tierList[food.Tier - 1] = food;
        } catch (Exception e) {
          log.LogError(food.Id + " tier " + tier + ": " + e);
        }
      }
    }
    // The expected count is three times the catalog size, so "Foods: 30/36" means six tiers
    // failed.
    log.LogDebug("Foods: " + Registered.Count + "/" + (FoodCatalog.All.Length * 3).ToString()
      + " (3 tiers each)");

    // Each registrar runs in this order and reports its errors through the callback into the error
    // log.
    Plants.Register(message => { log.LogError(message); });
    // The expected counts of 6 are fixed numbers.
    log.LogDebug("Crops: " + Plants.Pieces + "/6; items " + Plants.Items.Count + "/6");
    GardenObjects.Register(message => { log.LogError(message); });
    WorldSpawn.Register(message => { log.LogError(message); });
    Rowan.Register(message => { log.LogError(message); });
    Mushrooms.Register(message => { log.LogError(message); });
    Meals.Register(message => { log.LogError(message); });
  }

  // --- Helpers ---

  internal static float Percent(Character character, string effect) {
    // Only players count; any other character gets 0. Only eaten foods with time left, a
    // registered name and a matching effect contribute a (source, tier) pair, and
    // FoodRules.Percent combines them into one percentage.
    Player player = character as Player;
    if (!player) return 0f;
    var pairs = new List<KeyValuePair<string, int>>();
    foreach (Player.Food food in player.GetFoods()) {
      FoodDefinition def;
      if (food.m_time > 0f && food.m_item != null &&
          Registered.TryGetValue(food.m_item.m_shared.m_name, out def) &&
          def.Effect == effect)
        pairs.Add(new KeyValuePair<string, int>(def.Source, def.Tier));
    }
    return FoodRules.Percent(pairs);
  }

  // Food family: base name ("Turnip stew" for all three tiers)
  internal static string Family(ItemDrop.ItemData item) {
    FoodDefinition def;
    // An unregistered item returns its own name, which equals the BaseName of its tiers. The
    // original food and its three tiers therefore all share one family.
    return Registered.TryGetValue(item.m_shared.m_name, out def) ? def.BaseName
      : item.m_shared.m_name;
  }

  // Food eaten from the same family under another name (any tier)
  internal static Player.Food Twin(Player player, ItemDrop.ItemData item) {
    // Foods with the same name are skipped. At least one of the two must be registered, so two
    // unrelated unregistered foods are never twins. A twin that can be eaten again is returned at
    // once. Otherwise the first twin found is returned, or null if there is none.
    Player.Food expired = null;
    foreach (Player.Food food in player.GetFoods()) {
      if (food.m_time > 0f && food.m_item != null && food.m_item.m_shared.m_name != item.m_shared.m_name &&
          (Registered.ContainsKey(item.m_shared.m_name) || Registered.ContainsKey(food.m_item.m_shared.m_name))) {
        if (Family(food.m_item) == Family(item)) {
          if (food.CanEatAgain()) return food;
          if (expired == null) expired = food;
        }
      }
    }
    return expired;
  }
}

// it status / it list
internal static class FoodsCommand {
  internal const string Help = "it spawn food [Fxx] [1–20] [tier 1–3] | it spawn raw [1–20] | it spawn seeds|harvest|plants [1–50] | it garden nearby | it spawn garden [1–50] | it list food|plants|garden | it status | it paste <name>|clear | it copyarea <name> <x> <y> <z> [radius] [filter] | it dumpnear [radius] [filter] | it dumploc <location> | it dumpsprites ui|status|items [filter]|sprites <filter>|questitems|screen [seconds]";
  private static readonly string[] SpawnKinds = { "food", "raw", "seeds", "seed", "harvest",
    "fruits", "fruit", "flowers", "plants", "garden" };
  /// <summary>
  /// Command words handled here. "spawn" is handled only when its second word is in SpawnKinds.
  /// </summary>
  private static readonly string[] Own = { "status", "garden", "paste", "copyarea", "dumpnear", "dumploc", "dumpsprites" };
  // Handles the food and garden commands; false when the command is not ours
  internal static bool Handle(string[] args, Terminal context) {
    if (args.Length == 0) return false;
    string command = args[0].ToLowerInvariant();
    if (!(command == "spawn" && args.Length >= 2 && Array.IndexOf(SpawnKinds, args[1].ToLowerInvariant()) >= 0) &&
        Array.IndexOf(Own, command) < 0) return false;
    // A bare "garden" is left to another handler; only "garden" with arguments is run here.
    if (command == "garden" && args.Length == 1) return false;
    Run(args, context);
    return true;
  }

  // it list <kind>: same output as the kind's own list command
  internal static void ListKind(string kind, Terminal context) {
    // "food" maps to the "list" action, and every other kind runs as its own command word, such as
    // "plants".
    if (kind == "food") Run(new[] { "list" }, context);
    else Run(new[] { kind }, context);
  }

  private static void Run(string[] args, Terminal context) {
    // The garden, plant and dump handlers get the command first, and the first one that returns
    // true ends it.
    if (GardenObjects.Command(args, context) || Plants.Command(args, context) || DumpTools.Command(args, context)) return;
    if (args.Length >= 2 && args[0] == "spawn" && args[1] == "raw") {
      Player rawPlayer = Player.m_localPlayer;
      if (!rawPlayer || !ZNetScene.instance) { context.AddString("Enter a world first."); return; }
      int raw = 1;
      // The amount defaults to 1. Anything that does not parse or lies outside 1 to 20 prints the
      // usage line.
      if (args.Length > 2 && (!int.TryParse(args[2], out raw) || raw < 1 || raw > 20)) { context.AddString("it spawn raw [1–20]"); return; }
      int rawCount = 0;
      foreach (FoodDefinition rawFood in FoodCatalog.All) {
        var rawPrefab = ZNetScene.instance.GetPrefab(rawFood.Source);
        if (!rawPrefab) continue;
        // Items sit ten to a row, 0.5 m apart, from -2.25 m to +2.25 m sideways, and each row
        // moves 0.5 m further ahead. For example, count 13 falls in column 3, at (3 - 4.5) × 0.5 =
        // -0.75 m, and in row 1, 3 m ahead.
        var rawPosition = rawPlayer.transform.position + rawPlayer.transform.forward * 2.5f + rawPlayer.transform.right * ((rawCount % 10 - 4.5f) * .5f) + rawPlayer.transform.forward * ((rawCount / 10) * .5f) + Vector3.up * .5f;
        var rawSpawned = UnityEngine.Object.Instantiate(rawPrefab, rawPosition, Quaternion.identity);
        var rawItem = rawSpawned.GetComponent<ItemDrop>();
        if (rawItem) {
          // The stack is capped at the item's maximum stack size, then the item's Save method is
          // called through reflection.
          rawItem.m_itemData.m_stack = Math.Min(raw, rawItem.m_itemData.m_shared.m_maxStackSize);
          HarmonyLib.AccessTools.Method(typeof(ItemDrop), "Save").Invoke(rawItem, null);
          rawCount++;
        }
      }
      context.AddString("Spawned " + rawCount + " raw foods."); return;
    }
    // An invalid request prints the full help line.
    FoodCommandRequest request = FoodCommandRequest.Parse(args);
    if (!request.Valid) { context.AddString(Help); return; }
    // Status and list use the whole catalog. Spawning filters by Id, case-insensitively, and a
    // null Id selects every food.
    var definitions = request.Action == "status" || request.Action == "list"
      ? FoodCatalog.All : FoodCatalog.All.Where(food => request.Id == null ||
        food.Id.Equals(request.Id, StringComparison.OrdinalIgnoreCase)).ToArray();
    if (request.Action == "status") {
      context.AddString("Foods: " + RootsModule.Registered.Count + "/" +
        (FoodCatalog.All.Length * 3));
      foreach (var d in FoodCatalog.All.Where(d =>
          !RootsModule.Registered.ContainsKey(d.Name)))
        context.AddString("Missing: " + d.Id + " — " + d.Name +
          " (original: " + d.Source + ")");
      Plants.Status(context);
      GardenObjects.Status(context);
      return;
    }
    if (request.Action == "list") {
      foreach (FoodDefinition food in definitions)
        context.AddString(food.Id + " — " + food.Name + " — " + food.Prefab);
      return;
    }
    Player player = Player.m_localPlayer;
    if (!player) { context.AddString("Enter a world first."); return; }
    if (definitions.Length == 0) { context.AddString("Unknown food ID."); return; }
    if (!ZNetScene.instance) {
      context.AddString("The world is not ready yet. Try again once it has loaded.");
      return;
    }
    int spawned = 0;
    foreach (FoodDefinition selected in definitions) {
    FoodDefinition food = selected.WithTier(request.Tier);
    // The lookup uses the tier name, so a tier that failed registration is skipped with a message.
    if (!RootsModule.Registered.ContainsKey(food.Name)) {
      context.AddString("Skipped " + food.Id + " — " + food.Name +
        "; check it status.");
      continue;
    }
    GameObject prefab = ZNetScene.instance.GetPrefab(food.Prefab);
    if (!prefab) { context.AddString("Missing " + food.Prefab); continue; }
    // Items sit seven to a row, 0.8 m apart, starting 2 m ahead. For example, spawned = 9 gives
    // column 2, at (2 - 3) × 0.8 = -0.8 m, and row 1, at 2 + 0.8 = 2.8 m ahead.
    Vector3 position = player.transform.position + player.transform.forward * (2f +
      (spawned / 7) * 0.8f) + player.transform.right * ((spawned % 7 - 3) * 0.8f) + Vector3.up * 0.5f;
    try {
      GameObject instance = UnityEngine.Object.Instantiate(prefab, position,
        Quaternion.identity);
      ItemDrop drop = instance.GetComponent<ItemDrop>();
      // The requested amount is capped at the maximum stack size before saving.
      drop.m_itemData.m_stack = Math.Min(request.Amount, drop.m_itemData.m_shared.m_maxStackSize);
      HarmonyLib.AccessTools.Method(typeof(ItemDrop), "Save").Invoke(drop, null);
      spawned++;
    } catch (Exception e) {
      context.AddString("Spawn error " + food.Id + ": " + e.Message);
      UnityEngine.Debug.LogError("[ImmersiveTrader] Roots spawn " +
        food.Id + ": " + e);
    }
    }
    context.AddString("Spawned " + spawned + " kinds of food in front of the player.");
  }
}

// Names of this mod's things, and their quality label, in the player's language.
internal static class RootsNames {
  /// <summary>
  /// Built lazily on the first non-English call to Translate.
  /// </summary>
  private static void Fill() {
    names = new HashSet<string>(Others);
    foreach (FoodDefinition food in FoodCatalog.All) names.Add(food.Name);
    foreach (PlantItem item in PlantCatalog.Items) names.Add(item.Name);
    foreach (string plant in PlantCatalog.PlantNames) names.Add(plant);
    foreach (string thing in GardenObjects.Names) names.Add(thing);
    foreach (string thing in Rowan.Names) names.Add(thing);
    foreach (string thing in Mushrooms.Names) names.Add(thing);
    foreach (string thing in Meals.Names) names.Add(thing);
    labels = new HashSet<string> { "Poor", "Fine", "Best" };
  }
  private static readonly string[] Others = { Tr.N("Mosquito Trap"),
    Tr.N("Rosemary Planter"), Tr.N("Potted Flytrap"), Tr.N("Oyster Mushroom Wall Planter"),
    Tr.N("Wicker Drying Rack"), Tr.N("Clay Smokehouse"), Tr.N("Clay Salt Pan"),
    Tr.N("Screw Press"), Tr.N("Sunflower"), Tr.N("Mugwort") };
  private static HashSet<string> names, labels;

  internal static string Translate(string text) {
    // Empty text and English are returned unchanged before the sets are built.
    if (string.IsNullOrEmpty(text) || Tr.Language == "English") return text;
    if (names == null) Fill();
    if (names.Contains(text)) return Tr.T(text);
    if (text.EndsWith("]")) {
      // "Name [Label]" is split at the last " [". For "Sunflower [Best]" (length 16), plate is 9,
      // label is Substring(11, 16 - 9 - 3 = 4) = "Best" and plant is "Sunflower". Both parts must
      // be known; otherwise the text is returned as it was.
      int plate = text.LastIndexOf(" [");
      if (plate > 0) {
        string label = text.Substring(plate + 2, text.Length - plate - 3);
        string plant = text.Substring(0, plate);
        if (labels.Contains(label) && names.Contains(plant))
          return Tr.T(plant) + " [" + Tr.T(label) + "]";
      }
    }
    return text;
  }
}

// In the player's language, everything that shows an item's name shows this mod's own
[HarmonyPatch(typeof(Localization), "Localize", typeof(string))]
internal static class RootsNamesPatch {
  /// <summary>
  /// Any exception is swallowed, so localization keeps its original result.
  /// </summary>
  private static void Postfix(ref string __result) {
    try { __result = RootsNames.Translate(__result); }
    catch (Exception) { }
  }
}

// Pickable plants show a short name; anything that can not be
// shortened keeps the name it already has.
internal static class PlantShortNames {
  /// <summary>
  /// Catalog plant names 0 to 4 and 6 are mapped. Index 5 is absent, so that plant keeps its name.
  /// </summary>
  private static readonly Dictionary<string, string> Short = new Dictionary<string, string>
  { { PlantCatalog.PlantNames[0], Tr.N("Sunflower") }, { PlantCatalog.PlantNames[1], Tr.N("Sunflower") },
    { PlantCatalog.PlantNames[2], Tr.N("Mugwort") }, { PlantCatalog.PlantNames[3], Tr.N("Mugwort") },
    { PlantCatalog.PlantNames[4], Tr.N("Foxglove") }, { PlantCatalog.PlantNames[6], Tr.N("Lavender") },
    { "Rowan Bush", Tr.N("Rowan plant") } };
  internal static string Of(string name) {
    string shortName;
    // Null or unmapped names return null, and callers then leave the text alone.
    if (name == null || !Short.TryGetValue(name, out shortName)) return null;
    string text = Tr.T(shortName);
    // When "Rowan plant" comes back from Tr.T unchanged, "Rowan" is shown instead.
    return shortName == "Rowan plant" && text == shortName ? "Rowan" : text;
  }
}

// The hover name of a pickable plant.
[HarmonyPatch(typeof(Pickable), "GetHoverName")]
internal static class PlantShortNamePatch {
  private static void Postfix(ref string __result) {
    try { string shortName = PlantShortNames.Of(__result); if (shortName != null) __result = shortName; }
    catch (Exception) { }
  }
}

// The interaction prompt of a pickable plant names the plant, not the pot
[HarmonyPatch(typeof(Pickable), "GetHoverText")]
internal static class PlantShortHoverPatch {
  private static void Postfix(Pickable __instance, ref string __result) {
    try {
      string original = __instance.m_overrideName, shortName = PlantShortNames.Of(original);
      // Only the leading m_overrideName is replaced, and only on an exact ordinal prefix match;
      // the rest of the prompt is kept. A null override name gives null from Of, so nothing
      // changes.
      if (shortName != null && !string.IsNullOrEmpty(__result) && __result.StartsWith(original, StringComparison.Ordinal))
        __result = shortName + __result.Substring(original.Length);
    }
    catch (Exception) { }
  }
}

// Food tooltip: Poor / Fine / Best, effect and duration.
[HarmonyPatch]
internal static class TooltipPatch {
  /// <summary>
  /// Picks GetTooltip by its exact six-parameter list. In the postfix, __0 is that call's first
  /// argument, the item.
  /// </summary>
  private static MethodBase TargetMethod() {
    return AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
      new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
        typeof(int), typeof(bool) });
  }
  private static void Postfix(ItemDrop.ItemData __0, ref string __result) {
    FoodDefinition def;
    if (!RootsModule.Registered.TryGetValue(__0.m_shared.m_name, out def)) return;
    // The duration shown is the original's burn time, before the tier bonus.
    string duration = ItemDrop.ItemData.GetDurationString(def.BaseDuration);
    __result = FoodRules.Tooltip(__result, duration, def.Attribute, def.Tier);
  }
}

// Another quality of a food already eaten counts as the same food:
// it can be eaten only once the earlier one may be eaten again.
[HarmonyPatch(typeof(Player), "CanEat")]
internal static class CanEatPatch {
  private static bool Prefix(Player __instance, ItemDrop.ItemData __0, bool __1, ref bool __result) {
    Player.Food twin = RootsModule.Twin(__instance, __0);
    // With no twin, the game's own check runs.
    if (twin == null) return true;
    // Returning false from the prefix skips the game's CanEat, so __result decides alone. __1
    // controls whether the refusal message is shown.
    if (twin.CanEatAgain()) {
      // The earlier one may be replaced
      __result = true;
      return false;
    }
    if (__1)
      __instance.Message(MessageHud.MessageType.Center,
        Localization.instance.Localize("$msg_nomore", __0.m_shared.m_name));
    __result = false;
    return false;
  }
}

// Eating another quality replaces the earlier one.
[HarmonyPatch(typeof(Player), "EatFood")]
internal static class EatFoodPatch {
  private static void Prefix(Player __instance, ItemDrop.ItemData __0) {
    Player.Food twin = RootsModule.Twin(__instance, __0);
    // The twin is removed before the game's EatFood runs, so the new tier takes its slot instead
    // of sitting beside it. A twin that cannot be eaten again is left in place.
    if (twin != null && twin.CanEatAgain()) __instance.GetFoods().Remove(twin);
  }
}

// --- Gameplay changes of the food effects ---

// Run, jump and attack stamina cost, dodge, guard
[HarmonyPatch]
internal static class StaminaPatch {
  /// <summary>
  /// One postfix serves five SEMan methods, and the effect name is chosen from the name of the
  /// method being patched.
  /// </summary>
  private static IEnumerable<MethodBase> TargetMethods() {
    foreach (string method in new[] { "ModifyRunStaminaDrain", "ModifyBlockStaminaUsage",
        "ModifyAttackStaminaUsage", "ModifyJumpStaminaUsage", "ModifyDodgeStaminaUsage" })
      yield return AccessTools.Method(typeof(SEMan), method);
  }
  private static void Postfix(MethodBase __originalMethod, Character ___m_character,
      float __0, ref float __1) {
    // The names contain distinct words, so the order of these checks does not matter. Dodge is the
    // fallback.
    string effect = __originalMethod.Name.Contains("Run") ? "run stamina"
      : __originalMethod.Name.Contains("Block") ? "block stamina"
      : __originalMethod.Name.Contains("Attack") ? "attack stamina"
      : __originalMethod.Name.Contains("Jump") ? "jump stamina" : "dodge stamina";
    float percent = RootsModule.Percent(___m_character, effect);
    // ___m_character is SEMan's own field. __0 is the base value and __1 the value being modified,
    // and __1 is changed only when a food gives a positive percentage.
    if (percent > 0f) __1 = FoodRules.Reduce(__1, __0, percent);
  }
}

// Stamina regeneration
[HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
internal static class RegenPatch {
  private static void Postfix(Character ___m_character, ref float __0) {
    // With no matching food, Percent returns 0 and the value goes through Multiplier(0, true).
    __0 = __0 * FoodRules.Multiplier(RootsModule.Percent(___m_character, "stamina regeneration"), true);
  }
}

// Eitr cost of attacks
[HarmonyPatch]
internal static class EitrPatch {
  private static MethodBase TargetMethod() {
    return AccessTools.Method(typeof(Attack), "GetAttackEitr",
      new[] { typeof(Character), typeof(ItemDrop.ItemData) });
  }
  private static void Postfix(Character __0, ref float __result) {
    __result = __result * FoodRules.Multiplier(
      RootsModule.Percent(__0, "eitr cost"), false);
  }
}

// Eitr cost of the bow draw: the value is reduced right after the getter call.
[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class DrawEitrPatch {
  /// <summary>
  /// After every call to GetDrawEitrDrain, the float cost is on the stack. Loading argument 0, the
  /// Player, and calling ReduceDraw consumes (cost, player) in parameter order and pushes the
  /// reduced cost back. If the getter never appears, the method is unchanged.
  /// </summary>
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    var getter = AccessTools.Method(typeof(ItemDrop.ItemData), "GetDrawEitrDrain");
    var helper = AccessTools.Method(typeof(DrawEitrPatch), "ReduceDraw");
    foreach (var instruction in instructions) {
      yield return instruction;
      if (instruction.Calls(getter)) {      // float value on the stack
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call, helper);
      }
    }
  }
  private static float ReduceDraw(float cost, Player player) {
    return cost * FoodRules.Multiplier(RootsModule.Percent(player, "eitr cost"), false);
  }
}
}
