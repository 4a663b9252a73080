using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches
{
    /// A trader's camp location gets the plugin's own map icon instead of an empty one.
    [HarmonyPatch(typeof(Minimap), "GetLocationIcon")]
    internal static class TraderMapIconPatch
    {
        /// <summary>
        /// Runs after the game's own lookup and only fills a gap: an icon the game already found is
        /// kept, and a null name or a name without the camp prefix leaves the result null.
        /// </summary>
        private static void Postfix(Minimap __instance, string name, ref Sprite __result)
        {
            if (__result != null || name == null)
                return;
            if (name.IndexOf("ImmersiveTrader_Location_", System.StringComparison.OrdinalIgnoreCase) < 0)
                return;
            __result = TraderMapIcon.For(__instance);
        }
    }

    /// Every few seconds, saved pins named after a regular trader are removed when a
    /// camp location pin with the trader icon lies close by, since the camp icon
    /// replaces them.
    [HarmonyPatch(typeof(Minimap), "UpdateLocationPins")]
    internal static class TraderMapIconSizePatch
    {
        private static float _nextCleanup;

        private static void Postfix(Minimap __instance, Dictionary<Vector3, Minimap.PinData> ___m_locationPins,
            List<Minimap.PinData> ___m_pins)
        {
            Sprite sprite = TraderMapIcon.Sprite;
            if (sprite == null)
                return;
            // Throttle shared by every Minimap instance; with the 5 second step the pin scan below
            // runs at most once per interval, not every frame.
            if (Time.time < _nextCleanup)
                return;
            _nextCleanup = Time.time + 5f;
            List<Minimap.PinData> stale = null;
            foreach (var pin in ___m_pins)
            {
                // Only saved Icon3 pins with a name qualify; the name must match a non-legendary
                // trader exactly, case included.
                if (!pin.m_save || pin.m_type != Minimap.PinType.Icon3 || string.IsNullOrEmpty(pin.m_name))
                    continue;
                if (!TraderRegistry.Traders.Any(t => !t.IsLegendary && t.Name == pin.m_name))
                    continue;
                foreach (var kv in ___m_locationPins)
                {
                    // A pin counts as stale when any location pin using the trader sprite lies
                    // within 150 units on the XZ plane; distance ignores height.
                    if (kv.Value.m_icon != sprite || Utils.DistanceXZ(kv.Key, pin.m_pos) > 150f)
                        continue;
                    if (stale == null)
                        stale = new List<Minimap.PinData>();
                    stale.Add(pin);
                    // One nearby camp is enough; stop scanning location pins so the same pin is
                    // never queued twice.
                    break;
                }
            }
            if (stale == null)
                return;
            // Removal happens after the loop because RemovePin changes m_pins, which the foreach
            // above is still enumerating.
            foreach (var pin in stale)
                __instance.RemovePin(pin);
            Plugin.Log.LogInfo(string.Format("Removed {0} old trader map pin(s); the camp icon replaces them.", stale.Count));
        }
    }
}
