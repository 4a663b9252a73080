using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // A tagged piece never has its support worked out, so it never collapses.

    internal static class SeaPiecePatches
    {
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        internal static class NoCollapse
        {
            /// <summary>
            /// Returning false skips the support check entirely for tagged pieces, so their support
            /// never drops.
            /// </summary>
            private static bool Prefix(WearNTear __instance)
                => !SeaPieces.IsTagged(__instance.GetComponent<ZNetView>());
        }
    }
}
