/*
 * Declares the corsair roles and land styles. SeaItems.AddToDatabase runs after ObjectDB wakes and
 * again after it copies another database, so copied databases also hold the mod's items.
 */
using HarmonyLib;

namespace ObriNia.Sea
{
    internal enum CorsairRole
    {
        Raider,
        Archer,
        Captain,
        Axeman,
        Brute,
        Mage,
        Boss,
    }

    internal enum LandStyle
    {
        Meadows,
        BlackForest,
        Swamp,
        Mountain,
        Plains,
        Mistlands,
    }

    // The mod's items go into every object database, the first one and every copy.

    internal static class SeaDbPatches
    {
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class DbAwake
        {
            /// <summary>
            /// Both postfixes make the same call, once for each database event.
            /// </summary>
            private static void Postfix(ObjectDB __instance) => SeaItems.AddToDatabase(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class DbCopy
        {
            private static void Postfix(ObjectDB __instance) => SeaItems.AddToDatabase(__instance);
        }
    }
}
