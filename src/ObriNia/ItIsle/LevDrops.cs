/*
 * A drop that wakes while the shared Breaking flag is set gets a boolean in its ZDO. Any drop
 * whose ZDO carries that boolean, including one loaded later, gains a Floating component.
 */
using HarmonyLib;

namespace ObriNia.ItIsle
{
    // Drops made while something is breaking are marked, and a marked drop floats.
    internal static class LevDrops
    {
        /// <summary>
        /// This flag is read on each drop's Awake, and only drops that wake while it is true are
        /// marked.
        /// </summary>
        internal static bool Breaking;
        private const string Key = "it_lev_float";

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        internal static class Float
        {
            private static void Postfix(ItemDrop __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) return;
                if (Breaking) zdo.Set(Key, true);
                if (zdo.GetBool(Key, false) && __instance.GetComponent<Floating>() == null)
                    __instance.gameObject.AddComponent<Floating>();
            }
        }
    }
}
