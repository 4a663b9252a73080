/*
 * Adds the mod's wild plants and chest items to a Valheim world, both for new ground and, on
 * request, for ground already explored. Before ZoneSystem.Start, the wild crops and bushes are
 * appended to the vanilla vegetation list. The console command "world refresh" raises a generation
 * counter kept in a global key. Each SpawnSystem object gets a component that polls its zone and,
 * as owner, reruns vegetation placement for missing kinds before stamping the zone's ZDO with that
 * generation. Each loot chest gets a component that rolls once per generation on an unlooted
 * chest, while freshly filled chests are stamped so they are not rolled twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Roots {
// World refresh, world vegetation and chest loot for the mod's materials.
internal static class WorldRefresh {
  /// <summary>
  /// Stored as the global key "drarinor_worldrefresh N". N counts the refreshes started so far and is
  /// parsed back by Generation.
  /// </summary>
  const string WorldKey = "drarinor_worldrefresh";
  /// <summary>
  /// Per-zone and per-chest ZDO ints holding the last generation applied there; a value at or above
  /// Generation means nothing is due.
  /// </summary>
  const string ZoneKey = "drarinor_refresh";
  const string ChestKey = "drarinor_loot";

  /// <summary>
  /// Falls back to 0 when there is no zone system, no key or an unparsable value, so every caller
  /// treats 0 as "no refresh ever started".
  /// </summary>
  internal static int Generation {
    get {
      var z = ZoneSystem.instance;
      return z != null && z.GetGlobalKey(WorldKey, out var v) && int.TryParse(v, out var g) ? g : 0;
    }
  }

  /// <summary>
  /// Returns false unless the first argument is "world", so other handlers can take the command;
  /// any other second word, or no world loaded, only prints the usage line with the current count.
  /// </summary>
  internal static bool Command(string[] args, Terminal context) {
    if (args.Length < 1 || args[0] != "world") return false;
    if (args.Length < 2 || args[1] != "refresh" || ZoneSystem.instance == null) {
      context.AddString("it world refresh - explored land gets the seed plants, wild bushes, mushrooms and chest items of this mod (refreshes so far: " + Generation + ")");
      return true;
    }
    // Example: with Generation 2 the key becomes "drarinor_worldrefresh 3", and every zone or
    // chest stamped below 3 is due again.
    int next = Generation + 1;
    ZoneSystem.instance.SetGlobalKey(WorldKey + " " + next);
    context.AddString("World refresh " + next + " started. Every explored zone catches up when a player comes near it: "
      + "seed plants, wild bushes and mushrooms appear, chests that still hold their loot get one roll"
      + (ItemSources.WorldItems ? "." : " (chest items are off: ItemSource takes them from quests)."));
    return true;
  }

  /// <summary>
  /// Called right after a vanilla fill, so a chest filled now already counts as refreshed for the
  /// current generation; before the first refresh (generation 0) nothing is written.
  /// </summary>
  internal static void Stamp(Container chest) {
    int generation = Generation;
    if (generation <= 0) return;
    var view = chest.GetComponent<ZNetView>();
    if (view && view.IsValid()) view.GetZDO().Set(ChestKey, generation);
  }

  /// <summary>
  /// Only the ZDO owner runs this, so one client does the placement and writes the stamp; zones
  /// already stamped or not yet loaded around the position are left for a later poll.
  /// </summary>
  internal static void Zone(ZNetView view, Vector3 position) {
    int generation = Generation;
    if (generation <= 0 || !view || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    if (zdo.GetInt(ZoneKey, 0) >= generation) return;
    if (!ZNetScene.instance || !ZNetScene.instance.IsAreaReady(position)) return;
    try {
      if (!Seeds(position)) return;                                               // stays dirty until the heightmap is there
    } catch (Exception e) {
      // Place.Invoke wraps failures in a TargetInvocationException, hence the inner message; after
      // a failure the zone is still stamped below and is not retried in this generation.
      RootsModule.Log("World refresh failed in zone " + ZoneSystem.GetZone(position) + ": " + (e.InnerException ?? e).Message);
    }
    zdo.Set(ZoneKey, generation);                                                 // the chests below polish themselves when they get their own turn
  }

  // The vanilla vegetation placement, run again on a zone that was already looked at. Nothing is placed where
  // the area has been built up, and a kind that still stands in the zone is left out.
  static readonly System.Reflection.MethodInfo Place = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
  static readonly Type ClearArea = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");

  /// <summary>
  /// Returns false only when the zone's heightmap is not there yet; every skip (player buildings
  /// nearby, nothing missing, no reflection targets) returns true so the caller stamps the zone.
  /// </summary>
  static bool Seeds(Vector3 position) {
    var z = ZoneSystem.instance;
    if (z == null || Place == null || ClearArea == null) return true;
    Vector2s zone = ZoneSystem.GetZone(position);
    Vector3 zonePos = ZoneSystem.GetZonePos(zone);
    Heightmap heightmap = Heightmap.FindHeightmap(zonePos);
    if (!heightmap) return false;
    var near = new List<Piece>();
    // A single player-placed piece within 46 units of the zone centre skips the whole zone.
    Piece.GetAllPiecesInRadius(zonePos, 46f, near);
    if (near.Any(p => p && p.IsPlacedByPlayer())) return true;
    var ours = WorldSpawn.VegetationPrefabs();
    var standing = new HashSet<string>();
    // Scans every loaded Pickable in the scene and keeps the names of ours that lie in this zone.
    foreach (var p in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)) {
      if (!p || ZoneSystem.GetZone(p.transform.position) != zone) continue;
      string name = Utils.GetPrefabName(p.gameObject);
      if (ours.Contains(name)) standing.Add(name);
    }
    var all = z.m_vegetation;
    // A kind is skipped if even one of it stands in the zone; example: one IT_RowanBush1 present
    // leaves only IT_RowanBush2 and the others wanted.
    var wanted = all.Where(v => v != null && v.m_prefab && ours.Contains(v.m_prefab.name) && !standing.Contains(v.m_prefab.name)).ToList();
    if (wanted.Count == 0) return true;
    // ClearArea is a nested type reached only by reflection, so the list is built as
    // List<ClearArea> at runtime; a placed location with clear-area set keeps vegetation out of
    // its exterior radius.
    var cleared = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(ClearArea));
    if (z.m_locationInstances.TryGetValue(zone, out var here) && here.m_placed && here.m_location != null && here.m_location.m_clearArea)
      cleared.Add(Activator.CreateInstance(ClearArea, here.m_position, here.m_location.m_exteriorRadius));
    try {
      // The vegetation list is swapped so PlaceVegetation sees only the wanted entries; the
      // finally block restores the full list even when the call throws.
      z.m_vegetation = wanted;
      // The spawned objects collected in the new list are discarded.
      Place.Invoke(z, new object[] { zone, zonePos, null, heightmap, cleared, ZoneSystem.SpawnMode.Full, new List<GameObject>() });
    } finally { z.m_vegetation = all; }
    return true;
  }

  /// <summary>
  /// The stamp is written before the item-source, emptiness and builder checks, so each chest gets
  /// at most one chance per generation whatever the outcome.
  /// </summary>
  internal static void Chest(Container chest) {
    int generation = Generation;
    if (generation <= 0 || !chest) return;
    var view = chest.GetComponent<ZNetView>();
    if (!view || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    if (zdo.GetInt(ChestKey, 0) >= generation) return;
    if (!zdo.GetBool(ZDOVars.s_addedDefaultItems)) return;                        // vanilla fills the chest once; this rolls on that same fill
    zdo.Set(ChestKey, generation);
    if (!ItemSources.WorldItems) return;
    var inv = chest.GetInventory();
    if (inv == null || inv.NrOfItems() == 0) return;                              // looted chests get nothing
    var piece = chest.GetComponent<Piece>();
    if (piece && piece.IsPlacedByPlayer()) return;                                // builders' chests are untouched
    // A chest that already holds an item whose drop prefab passes RootsModule.Own is not rolled
    // again.
    if (inv.GetAllItems().Any(i => i.m_dropPrefab && RootsModule.Own(i.m_dropPrefab.name))) return;
    try { WorldSpawn.Roll(chest); }
    catch (Exception e) { RootsModule.Log("World refresh failed in a chest: " + e.Message); }
  }

  /// <summary>
  /// Every SpawnSystem gets one zone refresh component; the GetComponent check keeps Awake from
  /// adding a second.
  /// </summary>
  [HarmonyPatch(typeof(SpawnSystem), "Awake")]
  static class ZonePatch {
    [HarmonyPostfix]
    static void Postfix(SpawnSystem __instance) {
      if (__instance && !__instance.GetComponent<DrarinorZoneRefresh>())
        __instance.gameObject.AddComponent<DrarinorZoneRefresh>();
    }
  }

  [HarmonyPatch(typeof(Container), "Awake")]
  static class ChestPatch {
    [HarmonyPostfix]
    static void Postfix(Container __instance) {
      if (__instance && WorldSpawn.IsLootChest(__instance) && !__instance.GetComponent<DrarinorChestRefresh>())
        __instance.gameObject.AddComponent<DrarinorChestRefresh>();
    }
  }
}

public sealed class DrarinorZoneRefresh : MonoBehaviour {
  ZNetView view;

  void Awake() {
    view = GetComponent<ZNetView>();
    // The random 6 to 11 second first delay staggers zones that wake together; after that the
    // check runs every 5 seconds.
    InvokeRepeating(nameof(Check), UnityEngine.Random.Range(6f, 11f), 5f);
  }

  void Check() {
    WorldRefresh.Zone(view, transform.position);
  }
}

public sealed class DrarinorChestRefresh : MonoBehaviour {
  Container chest;

  void Awake() {
    chest = GetComponent<Container>();
    // First check after 4 to 8 seconds, then every 10 seconds until the chest object is gone.
    InvokeRepeating(nameof(Check), UnityEngine.Random.Range(4f, 8f), 10f);
  }

  void Check() {
    WorldRefresh.Chest(chest);
  }
}

// Where the materials come from.
internal enum ItemSource { Quests, World, Both }

internal static class ItemSources {
  static ItemSource Mode {
    // A missing setting counts as Quests, so chest items and the vanilla-fill roll stay off until
    // the setting exists.
    get { return RootsModule.ItemSourceSetting == null ? ItemSource.Quests : RootsModule.ItemSourceSetting.Value; }
  }
  internal static bool QuestRewards { get { return Mode == ItemSource.Quests || Mode == ItemSource.Both; } }
  /// <summary>
  /// Both turns on quest rewards and world items together.
  /// </summary>
  internal static bool WorldItems { get { return Mode == ItemSource.World || Mode == ItemSource.Both; } }
}

internal static class WorldSpawn {
  // Gap between the two spores of a pair; an odd value, so the radius patch touches no other vegetation entry.
  const float PairGap = 1.50173f;

  /// <summary>
  /// Each failure is reported through the callback with the seed's item name, and the loop goes on
  /// with the next seed.
  /// </summary>
  internal static void Register(Action<string> error) {
    foreach (var seed in Seeds) {
      try {
        if (PrefabManager.Instance.GetPrefab(seed.Pickable)) continue;            // already registered, e.g. across hot reloads
        var item = PrefabManager.Instance.GetPrefab(seed.Item);
        var template = PrefabManager.Instance.GetPrefab(seed.Template);
        // The message names the template only when the item was found, so a missing item is
        // reported first.
        if (!item || !template) throw new Exception("missing " + (item ? seed.Template : seed.Item));
        var clone = RootsModule.Clone(seed.Pickable, template);
        var pick = clone.GetComponent<Pickable>();
        pick.m_itemPrefab = item;
        pick.m_amount = 1;
        pick.m_overrideName = "";
        PlantModels.HideOriginal(clone);
        PlantModels.Visual(clone, seed.Model, 0f, false, 1f);
        pick.m_hideWhenPicked = null;                                             // the plant stays after picking
        PrefabManager.Instance.AddPrefab(clone);
      } catch (Exception e) { error("World seed " + seed.Item + ": " + e.Message); }
    }
  }

  internal static bool IsLootChest(Container chest) {
    return ChestLoot.ContainsKey(Utils.GetPrefabName(chest.gameObject));
  }

  // One fill roll from the table, weighted by chance; a roll inside no range yields nothing.
  internal static bool Roll(Container chest) {
    // Drops are walked in table order, subtracting each chance; example for the meadows chest:
    // roll 15 passes Clay (12), leaves 3, and gives sunflower seeds; roll 40 leaves 10 after all
    // three and gives nothing, so this chest has a 30% chance in total.
    if (!ChestLoot.TryGetValue(Utils.GetPrefabName(chest.gameObject), out var drops)) return false;
    float roll = UnityEngine.Random.Range(0f, 100f);
    foreach (var drop in drops) {
      if (roll >= drop.Chance) { roll -= drop.Chance; continue; }
      var item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(drop.Item) : null;
      // True only when the item prefab exists and the inventory accepts it.
      return item && chest.GetInventory().AddItem(item, 1);
    }
    return false;
  }

  /// <summary>
  /// Names of the wild crops and bushes only; the seed pickables cloned in Register are not part of
  /// this set.
  /// </summary>
  internal static HashSet<string> VegetationPrefabs() {
    return new HashSet<string>(WildCrops.Select(c => c.Crop).Concat(Bushes.Select(b => b.Prefab)));
  }

  // Seed plants cloned from the vanilla seed pickables, and the wild crops and bushes of the world vegetation.
  static readonly SeedSpawn[] Seeds = {
    new SeedSpawn { Item = "IT_SunflowerSeeds", Pickable = "IT_Pickable_SunflowerSeeds", Template = "Pickable_SeedCarrot", Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains, Chance = 0.15f, Model = 0 },
    new SeedSpawn { Item = "IT_MugwortSeeds", Pickable = "IT_Pickable_MugwortSeeds", Template = "Pickable_SeedTurnip", Biome = Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, Chance = 0.15f, Model = 9 },
  };

  /// <summary>
  /// Chance is the default placement value used by VegetationPatch unless a Wild Percent setting
  /// for the prefab overrides it.
  /// </summary>
  static readonly (string Crop, string Template, Heightmap.Biome Biome, float Chance)[] WildCrops = {
    ("IT_Crop1_Mature", "Pickable_SeedCarrot", Heightmap.Biome.Meadows | Heightmap.Biome.Plains, 0.15f),
    ("IT_MugwortSeedPlant_Mature", "Pickable_SeedTurnip", Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest, 0.15f),
  };

  static readonly (string Prefab, string Template, Heightmap.Biome Biome, float Chance)[] Bushes = {
    ("IT_Crop4_Mature", "BlueberryBush", Heightmap.Biome.BlackForest, 0.08f),
    ("IT_Crop6_Mature", "RaspberryBush", Heightmap.Biome.Meadows | Heightmap.Biome.Plains, 0.08f),
    ("IT_RowanBush1", "RaspberryBush", Heightmap.Biome.Mountain, 0.25f),
    ("IT_RowanBush2", "RaspberryBush", Heightmap.Biome.Mountain, 0.25f),
    ("IT_WildMushroomBlue", "RaspberryBush", Heightmap.Biome.Mountain, 0.8f),
    ("IT_WildMushroomGreen", "RaspberryBush", Heightmap.Biome.Plains, 0.8f),       // paired spores
  };

  // Loot chest prefabs and the mod items they can hold, with percent chances.
  static readonly Dictionary<string, (string Item, float Chance)[]> ChestLoot = new Dictionary<string, (string, float)[]>() {
    { "TreasureChest_meadows", new[] { ("IT_Clay", 12f), ("IT_SunflowerSeeds", 10f), ("IT_MugwortSeeds", 8f) } },
    { "TreasureChest_blackforest", new[] { ("IT_Clay", 10f), ("IT_MugwortSeeds", 7f), ("IT_FoxgloveFlowers", 6f), ("IT_LavenderFlowers", 6f), ("IT_OysterMycelium", 6f) } },
    { "TreasureChest_forestcrypt", new[] { ("IT_OysterMycelium", 12f), ("IT_Clay", 10f), ("IT_FoxgloveFlowers", 6f), ("IT_LavenderFlowers", 6f), ("IT_MugwortSeeds", 6f) } },
    { "TreasureChest_fCrypt", new[] { ("IT_OysterMycelium", 12f), ("IT_Clay", 10f), ("IT_FoxgloveFlowers", 6f), ("IT_LavenderFlowers", 6f), ("IT_MugwortSeeds", 6f) } },
    { "TreasureChest_trollcave", new[] { ("IT_OysterMycelium", 20f), ("IT_Clay", 20f) } },
    { "TreasureChest_swamp", new[] { ("IT_RosemaryRoot", 10f), ("IT_Clay", 8f), ("IT_PressCrank", 7f), ("IT_LavenderFlowers", 5f), ("IT_FoxgloveFlowers", 5f) } },
    { "TreasureChest_sunkencrypt", new[] { ("IT_LiveFlytrap", 12f), ("IT_RosemaryRoot", 10f), ("IT_PressCrank", 8f), ("IT_OysterMycelium", 8f), ("IT_Clay", 7f) } },
    { "TreasureChest_mountains", new[] { ("IT_RosemaryRoot", 10f), ("IT_Clay", 10f), ("IT_PressCrank", 7f), ("IT_LavenderFlowers", 5f), ("IT_FoxgloveFlowers", 5f) } },
    { "TreasureChest_mountaincave", new[] { ("IT_OysterMycelium", 10f), ("IT_LiveFlytrap", 8f), ("IT_PressCrank", 8f), ("IT_RosemaryRoot", 6f), ("IT_Clay", 6f) } },
    { "TreasureChest_heath", new[] { ("IT_MosquitoNet", 12f), ("IT_SunflowerSeeds", 10f), ("IT_PressCrank", 7f), ("IT_LavenderFlowers", 7f), ("IT_Clay", 6f) } },
    { "TreasureChest_plains_stone", new[] { ("IT_SunflowerSeeds", 12f), ("IT_Clay", 10f), ("IT_MosquitoNet", 8f), ("IT_PressCrank", 7f) } },
  };

  static readonly string[] VanillaSeedTemplates = { "Pickable_SeedCarrot", "Pickable_SeedTurnip" };

  // Adds the wild crops and bushes to the world vegetation before the zone system starts.
  [HarmonyPatch(typeof(ZoneSystem), "Start")]
  static class VegetationPatch {
    [HarmonyPrefix]
    static void Prefix(ZoneSystem __instance) {
      try {
        if (__instance.m_vegetation == null) return;
        // Wild crops are added before bushes, each as its own vegetation entry.
        var additions = WildCrops.Concat(Bushes).ToList();
        int added = 0;
        foreach (var add in additions) {
          var (prefabName, template, biome, chance) = add;
          // the Wild Percent setting overrides the default chance
          if (RootsModule.WildPercent.TryGetValue(prefabName, out var wild)) chance = wild.Value / 100f;
          if (chance <= 0f) { continue; }                                         // 0% turns the spawn off completely
          var prefab = PrefabManager.Instance.GetPrefab(prefabName);
          if (!prefab) continue;
          // Only an entry with the same prefab and the same biome counts as a duplicate.
          if (__instance.m_vegetation.Any(v => v.m_prefab == prefab && v.m_biome == biome)) continue;   // already there, e.g. across hot reloads
          var base0 = __instance.m_vegetation.FirstOrDefault(v => v.m_prefab && v.m_prefab.name == template);
          // Cloning the template's entry keeps its other vanilla placement settings; without a
          // template a new entry covering every biome area is used.
          var spot = base0 != null ? base0.Clone() : new ZoneSystem.ZoneVegetation { m_enable = true, m_biomeArea = Heightmap.BiomeArea.Everything };
          spot.m_name = prefabName;
          spot.m_prefab = prefab;
          spot.m_enable = true;
          spot.m_biome = biome;
          // Example: 0.8 stays 0.8, a Wild Percent of 100 gives 1.0 and is cut to 0.99, and 0.5
          // gives 0.005 and is raised to 0.01.
          spot.m_min = 0f; spot.m_max = Mathf.Clamp(chance, 0.01f, 0.99f);
          // Only the green mushroom is placed at double scale.
          float scale = prefabName == "IT_WildMushroomGreen" ? 2f : 1f;
          spot.m_groupSizeMin = 1; spot.m_groupSizeMax = 1;
          spot.m_scaleMin = scale; spot.m_scaleMax = scale;
          spot.m_inForest = false;
          if (prefabName == "IT_WildMushroomBlue" || prefabName == "IT_WildMushroomGreen") {
            spot.m_forcePlacement = false;
            // mushrooms take any tilt and rougher ground
            spot.m_minTilt = 0f; spot.m_maxTilt = 90f; spot.m_terrainDeltaRadius = 0f; spot.m_minTerrainDelta = 0f; spot.m_maxTerrainDelta = 2f;
          }
          // Group radius PairGap is what PairPatch recognizes when the second spore is placed.
          if (prefabName == "IT_WildMushroomGreen") { spot.m_groupSizeMin = 2; spot.m_groupSizeMax = 2; spot.m_groupRadius = PairGap; }  // spore bed, never alone, never more than two
          __instance.m_vegetation.Add(spot);
          ++added;
        }
        // The count covers only entries actually appended, not skipped or turned-off ones.
        RootsModule.Log("Rare seeds added to the world vegetation (" + added + " kinds: seed plants and wild bushes).");
      } catch (Exception e) { RootsModule.Log("World seeds failed: " + e.Message); }
    }
  }

  // Places the second spore of a pair exactly PairGap away from the first; any other radius goes to vanilla.
  [HarmonyPatch(typeof(ZoneSystem), "GetRandomPointInRadius")]
  static class PairPatch {
    [HarmonyPrefix]
    static bool Prefix(Vector3 center, float radius, ref Vector3 __result) {
      // Exact float equality is enough because the same constant is written into the vegetation
      // entry and passed back here.
      if (radius != PairGap) return true;
      float angle = UnityEngine.Random.value * Mathf.PI * 2f;
      // The point lies on a circle of radius PairGap in the horizontal plane, with y left as the
      // centre's; example: angle 0 gives center plus (0, 0, 1.50173).
      __result = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * PairGap;
      return false;
    }
  }

  // After vanilla Container.AddDefaultItems: the loot chest is stamped for the world refresh and gets one
  // fill roll from ChestLoot.
  [HarmonyPatch(typeof(Container), "AddDefaultItems")]
  static class LootPatch {
    [HarmonyPostfix]
    static void Postfix(Container __instance) {
      try {
        // Only prefabs listed in ChestLoot are stamped or rolled here.
        if (!__instance || !IsLootChest(__instance)) return;
        WorldRefresh.Stamp(__instance);                                          // this chest is done for good
        // With world items off, the chest is still stamped, so a later refresh does not roll it
        // either.
        if (ItemSources.WorldItems) Roll(__instance);
      } catch (Exception e) { RootsModule.Log("Chest loot failed: " + e.Message); }
    }
  }

  /// <summary>
  /// Describes one seed plant that Register clones from Template, dropping one Item when picked.
  /// </summary>
  internal sealed class SeedSpawn {
    public string Item;
    public string Pickable;
    public string Template;       // clone source, must be registered too
    public Heightmap.Biome Biome;
    public float Chance;
    public int Model;             // model index for PlantModels.Visual
  }
}
}
