/*
 * The ash island is singled out through LevCastle. A prefix skips StaticPhysics updates for
 * networked objects whose ZDO carries the still flag. One postfix relabels a wear piece's biome
 * from ash lands to ocean on the island. Another lets cinders spawn there only when the world's
 * fire global key is set.
 */
using HarmonyLib;
using UnityEngine;

namespace ObriNia.ItIsle
{
    // The ash island: pieces marked still keep still, and it neither wears like the ash
    // lands nor throws cinders unless fire is on for the world.
    internal static class LevAshPatches
    {
        [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
        internal static class Still
        {
            private static bool Prefix(StaticPhysics __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Objects without a valid network view update as usual. Otherwise the flag stored
                // under LevCastle.K("still") decides, and a missing flag reads as false, so those
                // objects update normally.
                return view == null || !view.IsValid() || !view.GetZDO().GetBool(LevCastle.K("still"), false);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateBiome")]
        internal static class NoAsh
        {
            private static void Postfix(WearNTear __instance, ref Heightmap.Biome ___m_biome)
            {
                // Ocean is put in place so the piece no longer wears by ash land rules. Other
                // biomes, and places off the island, are left alone.
                if (___m_biome == Heightmap.Biome.AshLands && LevCastle.OnAshIsland(__instance.transform.position))
                    ___m_biome = Heightmap.Biome.Ocean;
            }
        }

        [HarmonyPatch(typeof(CinderSpawner), "CanSpawnCinder", new System.Type[] { typeof(Transform), typeof(Heightmap.Biome) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Ref })]
        internal static class NoCinders
        {
            private static void Postfix(Transform transform, ref bool __result)
            {
                // Only a spawn the game already allowed is narrowed. The fire key can therefore
                // block cinders on the island, but it never enables them where the game said no.
                if (__result && LevCastle.OnAshIsland(transform.position))
                    __result = ZoneSystem.instance.GetGlobalKey(GlobalKeys.Fire);
            }
        }
    }
}
