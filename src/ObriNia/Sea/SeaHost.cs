/*
 * Holds the hooks the sea layer uses from its host, and the rule for which items count as cargo.
 * By default an item is cargo when its drop prefab name is in a set read once by reflection from a
 * trade registry type looked up by name, or when it starts with one of the comma-separated
 * prefixes in SeaSettings.CargoPrefixes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The dependency the sea layer has on its host, as parameters.
    /// </summary>
    internal static class SeaHost
    {
        /// <summary>
        /// Unassigned here, so each hook is null until the host sets it.
        /// </summary>
        internal static Func<Vector3, Quaternion, string> PlaceKeeper;
        internal static Func<bool, string> ContractCargo;
        internal static Action<ZDO, long> StampCargo;
        internal static Action<ItemDrop> CargoItem;
        internal static Action<string> ContractCleared;

        internal static bool PretendCargo;

        // The names of the trade cargo of Immersive Trader, read from its treasure registry once.
        private static System.Collections.Generic.HashSet<string> TradeCargo()
        {
            // The set is cached even when the registry is missing or reading it fails. The
            // reflection therefore runs only once, and a failure leaves an empty or partial set
            // for the rest of the session.
            if (tradeCargo != null) return tradeCargo;
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                Type registry = AccessTools.TypeByName("ImmersiveTrader.TreasureRegistry");
                FieldInfo field = registry != null ? AccessTools.Field(registry, "Treasures") : null;
                IEnumerable all = field != null ? field.GetValue(null) as IEnumerable : null;
                if (all != null)
                {
                    foreach (object value in all)
                    {
                        PropertyInfo item = value.GetType().GetProperty("Id");
                        string id = item != null ? item.GetValue(value, null) as string : null;
                        // Each non-empty Id becomes a prefab name by adding the prefix. Treasures
                        // without an Id property, or with an empty id, are skipped.
                        if (!string.IsNullOrEmpty(id)) names.Add("ImmersiveTrader_" + id);
                    }
                }
                SeaLog.Info("cargo: " + names.Count + " trade cargo item(s) of Immersive Trader known" +
                    (registry == null ? " (the mod is not installed)." : "."));
            }
            catch (Exception ex)
            {
                SeaLog.Warn("cargo: the trade cargo of Immersive Trader could not be read: " + ex.Message);
            }
            tradeCargo = names;
            return names;
        }

        private static bool DefaultIsCargo(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;
            if (TradeCargo().Contains(name)) return true;
            // The prefix list is split again only when the setting's text differs from the last
            // text parsed. For example, " Fish_, Ore" becomes Fish_ and Ore, which are then
            // matched case-sensitively against the start of the name.
            if (prefixesFor != SeaSettings.CargoPrefixes)
            {
                prefixesFor = SeaSettings.CargoPrefixes;
                prefixes = (prefixesFor ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < prefixes.Length; i++) prefixes[i] = prefixes[i].Trim();
            }
            foreach (string prefix in prefixes)
                if (prefix.Length > 0 && name.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            return false;
        }

        private static string[] prefixes;
        private static string prefixesFor;
        private static HashSet<string> tradeCargo;

        /// <summary>
        /// Replaceable; it starts as the default rule above.
        /// </summary>
        internal static Func<ItemDrop.ItemData, bool> IsCargo = DefaultIsCargo;
    }
}
