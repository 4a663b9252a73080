/*
 * Two AI prefixes hand control to LevWalker and LevPost components. During idle movement a walker
 * takes its own step and a posted man stops. During MonsterAI updates, a returning post or a
 * home-bound walker whose Mine is true is moved home, or shoots first if it is a corsair that can.
 * Creatures with neither component run the game's code unchanged.
 */
using HarmonyLib;
using ObriNia.Sea;

namespace ObriNia.ItIsle
{
    // Walkers and posted men move by their own rules: idle walkers walk their round, posted
    // men stand, and either one on its way back home goes there, shooting on the way if it can.
    internal static class LevMenPatches
    {
        [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
        internal static class Idle
        {
            private static bool Prefix(BaseAI __instance, float dt)
            {
                LevWalker walker = __instance.GetComponent<LevWalker>();
                if (walker != null)
                {
                    walker.Walk(__instance, dt);
                    return false;
                }
                // A walker takes precedence. A posted man without one is halted on each idle tick
                // so it holds its place.
                if (__instance.GetComponent<LevPost>() == null) return true;
                __instance.StopMoving();
                return false;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class Returning
        {
            private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
            {
                LevPost post = __instance.GetComponent<LevPost>();
                // The walker is looked up only when there is no post, so a creature with both is
                // handled as a post.
                LevWalker walker = post == null ? __instance.GetComponent<LevWalker>() : null;
                bool postBack = post != null && post.Returning && post.Mine;
                bool walkerBack = walker != null && walker.HomeBound && walker.Mine;
                if (!postBack && !walkerBack) return true;

                SeaCorsair corsair = SeaCorsair.Of(__instance);
                // A corsair that shoots this tick skips the homeward step. A walker then calls
                // Delayed, while a post simply resumes on a later tick.
                if (corsair != null && corsair.ShootOnTheWay())
                {
                    if (walkerBack) walker.Delayed();
                }
                else if (postBack)
                {
                    post.Back.Step(__instance, post.At);
                }
                else
                {
                    walker.HomeStep(__instance);
                }
                // Setting the result to true and skipping the original replaces the whole AI
                // update for this tick.
                __result = true;
                return false;
            }
        }
    }
}
