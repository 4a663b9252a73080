/*
 * Keeps renamed item and piece prefabs reachable under their older hashed names, and supplies the
 * fuel, timing, queue-slot and output rules for the oven-style food machines built on the game's
 * Smelter. The two lookup postfixes only act after a lookup by hash fails. They then retry with
 * the prefab name that RootsAliases maps that hash to. The oven patches reuse Smelter's own update
 * loop but override its output spawning, fuel hover text, fuel checks and processing time. They
 * share per-machine state through the ZDO keys "drarinor_head" and "drarinor_tier".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Roots {
internal static class RootsAliases {
  /// <summary>
  /// Maps the stable hash of each alias name to the prefab's current name. builtFrom holds the
  /// combined item and prefab count used in the last rebuild, and -1 forces a build on the first
  /// call.
  /// </summary>
  private static readonly Dictionary<int, string> Map = new();
  private static int builtFrom = -1;

  internal static string NewNameFor(int hash) {
    int count = (ObjectDB.instance != null ? ObjectDB.instance.m_items.Count : 0)
              + (ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Count : 0);
    // The map is rebuilt only when the combined count changes, so a scene whose lists were swapped
    // without changing their total length keeps the old map.
    if (count != builtFrom) {
      builtFrom = count;
      Map.Clear();
      if (ObjectDB.instance != null)
        foreach (GameObject g in ObjectDB.instance.m_items) Add(g);
      if (ZNetScene.instance != null)
        foreach (GameObject g in ZNetScene.instance.m_prefabs) Add(g);
    }
    return Map.TryGetValue(hash, out string name) ? name : null;
  }

  private static void Add(GameObject prefab) {
    if (prefab == null || !RootsModule.Recorded.Contains(prefab.name)) return;
    // Only prefabs listed in RootsModule.Recorded are aliased. Each one gets two aliases, built
    // from the name with its first three characters cut off.
    string bare = prefab.name.Substring(3);
    Map[("DRARINOR_" + bare).GetStableHashCode()] = prefab.name;
    Map[("IT_DRARINOR_" + bare).GetStableHashCode()] = prefab.name;
  }

  [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new Type[] { typeof(int) })]
  internal static class ItemPatch {
    private static void Postfix(ObjectDB __instance, int hash, ref GameObject __result) {
      // The postfix only steps in when the normal lookup failed. It retries once with the hash of
      // the mapped name, and leaves null if the hash has no alias.
      if (__result != null) return;
      string name = NewNameFor(hash);
      if (name is not null) __result = __instance.GetItemPrefab(name.GetStableHashCode());
    }
  }
  [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.GetPrefab), new Type[] { typeof(int) })]
  internal static class PrefabPatch {
    private static void Postfix(ZNetScene __instance, int hash, ref GameObject __result) {
      if (__result != null) return;
      string name = NewNameFor(hash);
      if (name is not null) __result = __instance.GetPrefab(name.GetStableHashCode());
    }
  }
}

internal static class ProcessingRules {
  internal const int Capacity = 12;
  internal const int FuelMax = 50;

  /// <summary>
  /// Spends up to dt seconds of fuel, and advances progress only by the fuel actually burned. It
  /// removes finished entries from the front of queue in place and returns the output names,
  /// skipping any that outName maps to null. Example: fuel 10, dt 4, progress 1, secondsPerFood 2
  /// and three queued items give burn 4, fuel 6 and progress 5. Two items finish, and one item
  /// stays queued with progress 1.
  /// </summary>
  internal static List<string> Advance(ref float fuel, ref int tier, ref float progress,
      List<string> queue, float dt, float secondsPerFood, Func<string, int, string> outName) {
    var spawned = new List<string>();
    if (fuel <= 0f || dt <= 0f) return spawned;
    float burn = Math.Min(dt, fuel);
    fuel -= burn;
    if (queue.Count > 0) {
      progress += burn;
      while (queue.Count > 0 && progress >= secondsPerFood) {
        progress -= secondsPerFood;
        string outPrefab = outName(queue[0], tier);
        if (outPrefab is not null) spawned.Add(outPrefab);
        queue.RemoveAt(0);
      }
      if (queue.Count == 0) progress = 0f;
    } else {
      progress = 0f;
    }
    // Fuel left at or below 0.001 counts as empty, and the tier is cleared so the next fuel choice
    // is free again.
    if (fuel <= 0.001f) { fuel = 0f; tier = 0; }
    return spawned;
  }

  /// <summary>
  /// Tiers run 1 to 3, and haveCounts[t-1] holds the count for tier t, so the array needs at least
  /// three entries. A burning tier is locked: with none of it on hand the method returns 0, and it
  /// sets blockedByOther if another tier is available. Otherwise it returns the highest or the
  /// lowest tier on hand, e.g. counts {0,5,2} give 3 when best and 2 when not.
  /// </summary>
  internal static int ChooseFuelTier(int burningTier, int[] haveCounts, bool best, out bool blockedByOther) {
    blockedByOther = false;
    if (burningTier > 0) {
      if (haveCounts[burningTier - 1] > 0) return burningTier;
      blockedByOther = Enumerable.Range(1, 3).Any(t => t != burningTier && haveCounts[t - 1] > 0);
      return 0;
    }
    var available = Enumerable.Range(1, 3).Where(t => haveCounts[t - 1] > 0).ToList();
    if (available.Count == 0) return 0;
    return best ? available.Max() : available.Min();
  }

  internal static int RackIndex(int slot, int head, int queueCount) {
    // The double modulo keeps the result in 0..11 when slot is less than head. For example, slot 1
    // and head 10 give -9, then 3. With queueCount 3 that slot is empty, so the method returns -1.
    int idx = ((slot - head) % Capacity + Capacity) % Capacity;
    return idx >= queueCount ? -1 : idx;
  }

  internal static int ShelfIndex(int shelf, int queueCount) {
    // Shelves hold four entries each, and (queueCount+3)/4 rounds up the number in use. For
    // example, 5 entries use 2 shelves, so shelf 1 maps to index 4 and shelf 2 to -1.
    return shelf >= (queueCount + 3) / 4 ? -1 : shelf * 4;
  }

  internal static int FuelSpace(float fuel, float secondsPerWood) {
    // Counts the whole wood units that still fit below FuelMax units of burn time. The 0.001
    // absorbs float rounding. Example: secondsPerWood 10 and fuel 95 give floor(405/10) = 40.
    return (int)Math.Floor((FuelMax * secondsPerWood - fuel) / secondsPerWood + 0.001f);
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.RemoveOneOre))]
internal static class OvenHeadPatch {
  private static void Postfix(Smelter __instance) {
    if (!OvenMachine.Of(__instance)) return;
    ZNetView v = __instance.GetComponent<ZNetView>();
    if (!v || !v.IsValid() || !v.IsOwner()) return;
    // Advances the ring head in step with the front removal, using the same modulus as RackIndex.
    // Only the ZDO owner writes it.
    v.GetZDO().Set("drarinor_head", (v.GetZDO().GetInt("drarinor_head", 0) + 1) % ProcessingRules.Capacity);
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
internal static class OvenTierResetPatch {
  private static void Prefix(Smelter __instance) {
    DrarinorFoodMachine machine = OvenMachine.Of(__instance);
    if (!machine) return;
    ConfigEntry<float> entry = machine.Smoke ? RootsModule.SmokehouseMinutes : RootsModule.DryingRackMinutes;
    // Reapplied before every update, so a change to the configured minutes takes effect without
    // rebuilding the piece.
    if (entry is not null) __instance.m_secPerProduct = entry.Value * 60f;
  }
  private static void Postfix(Smelter __instance) {
    if (!OvenMachine.Of(__instance)) return;
    ZNetView v = __instance.GetComponent<ZNetView>();
    if (!v || !v.IsValid() || !v.IsOwner()) return;
    ZDO zdo = v.GetZDO();
    // Clears a leftover tier once the stored fuel runs out, so that ChooseFuelTier no longer
    // treats that tier as burning.
    if (zdo.GetFloat(ZDOVars.s_fuel, 0f) <= 0f && zdo.GetInt("drarinor_tier", 0) != 0) zdo.Set("drarinor_tier", 0);
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
internal static class OvenSpawnPatch {
  /// <summary>
  /// Returning false skips Smelter.Spawn, so the machine's SpawnOutput alone decides what gets
  /// produced.
  /// </summary>
  private static bool Prefix(Smelter __instance, string __0, int __1) {
    DrarinorFoodMachine machine = OvenMachine.Of(__instance);
    if (!machine) return true;
    machine.SpawnOutput(__0, __1);
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.TryGetItems))]
internal static class OvenItemsPatch {
  private static void Postfix(Smelter __instance, Switch __1, ref List<string> __2) {
    if (!OvenMachine.Of(__instance) || __1 != __instance.m_addWoodSwitch || __2 is null) return;
    // Adds the display name of every fuel from every tier to the add-wood item list. It skips
    // prefabs that can't be found and names already in the list.
    foreach (string[] tier in Processing.Fuel)
      foreach (string prefab in tier) {
        GameObject g = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = g ? g.GetComponent<ItemDrop>() : null;
        if (drop && !__2.Contains(drop.m_itemData.m_shared.m_name)) __2.Add(drop.m_itemData.m_shared.m_name);
      }
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
internal static class OvenFuelHoverPatch {
  private static bool Prefix(Smelter __instance, ref string __result) {
    DrarinorFoodMachine machine = OvenMachine.Of(__instance);
    if (!machine) return true;
    __result = machine.FuelHover();
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.CanUseItems))]
internal static class OvenCanUsePatch {
  private static bool Prefix(Smelter __instance, Player __0, Switch __1, ref bool __result) {
    DrarinorFoodMachine machine = OvenMachine.Of(__instance);
    if (!machine || __1 != __instance.m_addWoodSwitch) return true;
    Inventory inventory = __0.GetInventory();
    // Requires room for at least one full unit of fuel and at least one fuel item of any tier in
    // the player's inventory.
    __result = machine.Fuel <= __instance.m_maxFuel - 1
        && Processing.CountFuel(inventory, 1) + Processing.CountFuel(inventory, 2) + Processing.CountFuel(inventory, 3) > 0;
    return false;
  }
}
}
