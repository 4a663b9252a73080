using HarmonyLib;
using ObriNia;
using UnityEngine;

namespace ObriNia.ItIsle {
    /// The things inside a castle's building cannot be damaged, removed or broken, unless the
    /// castle is being edited.
    /// </summary>
    internal static class LevHard {
        /// <summary>
        /// Only things whose data belong to a castle's site and stand inside its building count.
        /// </summary>
        internal static bool Is(Component thing) {
            if (thing == null || LevCastle.All.Count == 0) return false;
            ZNetView view = thing.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;
            foreach (LevCastle castle in LevCastle.All) {
                if (castle == null || castle.Island == null || !LevCastle.IsOf(zdo, castle.Site)) continue;
                // The first castle the thing belongs to decides; while it is edited nothing is
                // hard.
                return !castle.Editing && castle.Layout.InBuilding(castle.transform.InverseTransformPoint(zdo.GetPosition()));
            }
            return false;
        }

        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        internal static class NoDamage {
            private static bool Prefix(WearNTear __instance, ref bool __result) {
                if (!Is(__instance)) return true;
                // Reports that no damage was done and skips the game's damage.
                __result = false;
                return false;
            }
        }

        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        internal static class NoRemove {
            private static bool Prefix(WearNTear __instance) { return !Is(__instance); }
        }

        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        internal static class NoHammer {
            private static void Postfix(Piece piece, ref bool __result) {
                // Only a removal the game allowed is turned down; a refusal stays a refusal.
                if (__result && Is(piece)) __result = false;
            }
        }

        /// A resource built here cannot be broken either; what can be picked still takes damage.
        /// Harmony patch.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        internal static class NoBreaking {
            private static bool Prefix(Destructible __instance) {
                // Anything with a Pickable is always damaged as usual.
                return __instance.GetComponent<Pickable>() != null || !Is(__instance);
            }
        }
    }
}
