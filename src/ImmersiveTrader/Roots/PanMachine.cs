/*
 * Turns a Smelter carrying a DrarinorSaltPan component into a salt pan that burns only the fuels
 * listed in Processing.PanFuel and turns Stone into salt. The fuel patches replace Smelter's add,
 * hover and can-use checks with that fuel list. The conversion patches make Stone an allowed input
 * and map it to the first conversion's output. The spawn patch pays out salt only for every fourth
 * stone and keeps the remainder in the ZDO between calls. Each prefix passes through to the
 * original method whenever the smelter is not a salt pan.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Roots {
internal static class PanMachine {
  internal static bool Is(Smelter smelter) => smelter && smelter.GetComponent<DrarinorSaltPan>();
  internal static bool IsFuel(string prefab) => Array.IndexOf(Processing.PanFuel, prefab) >= 0;
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
internal static class PanAddFuelPatch {
  /// <summary>
  /// When an item is handed over, it must be pan fuel. When none is given, the first pan fuel found
  /// in the inventory is used. Exactly one unit is taken per call, and the fuel increase is
  /// requested through RPC_AddFuel.
  /// </summary>
  private static bool Prefix(Smelter __instance, Humanoid __1, ItemDrop.ItemData __2, ref bool __result) {
    if (!PanMachine.Is(__instance)) return true;
    Humanoid user = __1;
    Inventory inventory = user.GetInventory();
    ZNetView netView = __instance.GetComponent<ZNetView>();
    // The pan counts as full once less than one unit of room is left. This is the same bound that
    // PanCanUsePatch uses.
    if (netView.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > __instance.m_maxFuel - 1) {
      user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
      __result = false;
      return false;
    }
    ItemDrop.ItemData item = __2;
    if (item is not null && !PanMachine.IsFuel(Processing.PrefabName(item))) {
      user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
      __result = false;
      return false;
    }
    if (item is null)
      foreach (ItemDrop.ItemData i in inventory.GetAllItems())
        if (PanMachine.IsFuel(Processing.PrefabName(i))) { item = i; break; }
    if (item is null) {
      user.Message(MessageHud.MessageType.Center, "$msg_donthaveany Wood");
      __result = false;
      return false;
    }
    user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
    inventory.RemoveItem(item, 1);
    netView.InvokeRPC("RPC_AddFuel");
    __result = true;
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
internal static class PanFuelHoverPatch {
  private static bool Prefix(Smelter __instance, ref string __result) {
    if (!PanMachine.Is(__instance)) return true;
    ZNetView v = __instance.GetComponent<ZNetView>();
    float wood = v && v.IsValid() ? v.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    // Wood is rounded up, so a partly burned unit still shows as a whole one.
    __result = Localization.instance.Localize(__instance.m_name + " (Wood " + Mathf.Ceil(wood) + "/" + __instance.m_maxFuel
        + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add Wood");
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
internal static class PanSpawnPatch {
  private static bool Prefix(Smelter __instance, string __0, int __1) {
    if (!PanMachine.Is(__instance)) return true;
    ZNetView netView = __instance.GetComponent<ZNetView>();
    // Returning false here suppresses both the original spawn and any salt, so nothing is produced
    // while the net view is invalid.
    if (!netView || !netView.IsValid()) return false;
    ZDO zdo = netView.GetZDO();
    // Stones carry over between calls. Example: 3 stored plus 6 new gives 9, which produces 2 salt
    // and stores 1. The remainder is written before the early return, so a batch too small for
    // salt is still kept.
    int stones = zdo.GetInt("drarinor_stones", 0) + __1;
    int salt = stones / 4;
    zdo.Set("drarinor_stones", stones % 4);
    if (salt <= 0 || __instance.m_conversion.Count == 0) return false;
    ItemDrop saltDrop = __instance.m_conversion[0].m_to;
    __instance.m_produceEffects.Create(__instance.transform.position, __instance.transform.rotation);
    // The salt drops near the output point with a small random horizontal offset, as a single
    // stack that holds the whole payout.
    ItemDrop drop = UnityEngine.Object.Instantiate(saltDrop.gameObject,
        __instance.m_outputPoint.position + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0f, UnityEngine.Random.Range(-0.1f, 0.1f)),
        __instance.m_outputPoint.rotation).GetComponent<ItemDrop>();
    drop.m_itemData.m_stack = salt;
    ItemDrop.OnCreateNew(drop);
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.GetItemConversion))]
internal static class PanStoneConversionPatch {
  private static bool Prefix(Smelter __instance, string __0, ref Smelter.ItemConversion __result) {
    // Only the Stone input is redirected, and only when a first conversion exists to borrow its
    // output from. Otherwise the original lookup runs.
    if (__0 != "Stone" || !PanMachine.Is(__instance) || __instance.m_conversion.Count == 0) return true;
    GameObject stone = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Stone") : null;
    if (!stone) return true;
    __result = new Smelter.ItemConversion { m_from = stone.GetComponent<ItemDrop>(), m_to = __instance.m_conversion[0].m_to };
    return false;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.IsItemAllowed), new Type[] { typeof(string) })]
internal static class PanAllowStonePatch {
  private static void Postfix(Smelter __instance, string __0, ref bool __result) {
    // Forces Stone to be accepted even though it has no conversion entry of its own, so that
    // PanStoneConversionPatch gets a chance to supply one.
    if (__0 == "Stone" && PanMachine.Is(__instance)) __result = true;
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.TryGetItems))]
internal static class PanItemsPatch {
  private static void Postfix(Smelter __instance, Switch __1, ref System.Collections.Generic.List<string> __2) {
    if (!PanMachine.Is(__instance) || __1 != __instance.m_addWoodSwitch || __2 is null) return;
    // Lists the display names of the pan fuels for the add-wood switch, skipping prefabs that
    // can't be found and names already in the list.
    foreach (string prefab in Processing.PanFuel) {
      GameObject g = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
      ItemDrop drop = g ? g.GetComponent<ItemDrop>() : null;
      if (drop && !__2.Contains(drop.m_itemData.m_shared.m_name)) __2.Add(drop.m_itemData.m_shared.m_name);
    }
  }
}

[HarmonyPatch(typeof(Smelter), nameof(Smelter.CanUseItems))]
internal static class PanCanUsePatch {
  private static bool Prefix(Smelter __instance, Player __0, Switch __1, ref bool __result) {
    if (!PanMachine.Is(__instance) || __1 != __instance.m_addWoodSwitch) return true;
    float fuel = __instance.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
    bool hasFuel = false;
    foreach (ItemDrop.ItemData item in __0.GetInventory().GetAllItems())
      if (PanMachine.IsFuel(Processing.PrefabName(item))) { hasFuel = true; break; }
    // Fuel room is checked against the pan's ZDO value, and the inventory is scanned only until
    // the first pan fuel is found.
    __result = fuel <= __instance.m_maxFuel - 1 && hasFuel;
    return false;
  }
}
}
