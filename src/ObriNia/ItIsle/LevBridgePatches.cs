/*
 * A LevBridge component is added to each log drawbridge door as the door wakes. For any door that
 * LevBridge.Barred reports barred, three prefixes skip the door's own interact, item use and hover
 * text code. The bar is checked again on every call, so lifting it takes effect at once.
 */
using HarmonyLib;

namespace ObriNia.ItIsle
{
    // The log drawbridge gets its own behaviour; while barred, nobody can open it by hand
    // or by key, and it shows no hover text.
    internal static class LevBridgePatches
    {
        [HarmonyPatch(typeof(Door), "Awake")]
        internal static class Wake
        {
            private static void Postfix(Door __instance)
            {
                // Doors are matched by prefab name, and the null check keeps each door to at most
                // one LevBridge.
                if (Utils.GetPrefabName(__instance.gameObject) == "piece_drawbridge_log" && __instance.GetComponent<LevBridge>() == null)
                    __instance.gameObject.AddComponent<LevBridge>();
            }
        }

        [HarmonyPatch(typeof(Door), "Interact")]
        internal static class NoHand
        {
            private static bool Prefix(Door __instance, ref bool __result)
            {
                // An unbarred door runs the game's code unchanged.
                if (!LevBridge.Barred(__instance)) return true;
                // False is reported as the result, so the interaction counts as not having
                // happened.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Door), "UseItem")]
        internal static class NoKey
        {
            private static bool Prefix(Door __instance, ref bool __result)
            {
                if (!LevBridge.Barred(__instance)) return true;
                // Using a key or any other item is refused the same way as a hand.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Door), "GetHoverText")]
        internal static class NoText
        {
            private static bool Prefix(Door __instance, ref string __result)
            {
                if (!LevBridge.Barred(__instance)) return true;
                // An empty result leaves nothing to show while the door is barred.
                __result = "";
                return false;
            }
        }
    }
}
