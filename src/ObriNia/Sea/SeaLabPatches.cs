/*
 * LabWorld.Detect runs after world generation is initialized and sets LabWorld.On. Every other
 * patch checks that flag first and leaves a normal world unchanged. In a lab world, biome and
 * height are rebuilt from LabWorld.Land, and location generation is skipped but marked done. The
 * start temple is also placed by hand, and vegetation, clutter and spawn list updates are skipped
 * entirely.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // The lab world: one flat island, open water around it, and nothing of the world's own
    // on it - no locations, vegetation, grass or creatures.
    internal static class SeaLabPatches
    {
        [HarmonyPatch(typeof(WorldGenerator), "Initialize")]
        internal static class Init
        {
            private static void Postfix() => LabWorld.Detect();
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new System.Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
        internal static class Biome
        {
            // Priority 800 places this postfix among the first to run, so lower-priority postfixes
            // see the lab biome.
            [HarmonyPriority(800)]
            private static void Postfix(float wx, float wy, ref Heightmap.Biome __result)
            {
                if (!LabWorld.On) return;
                // Land is meadows; everything off the island is open water.
                __result = LabWorld.Land(wx, wy) > 0.02f ? Heightmap.Biome.Meadows : Heightmap.Biome.Ocean;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
        internal static class BiomeHeight
        {
            [HarmonyPriority(800)]
            private static void Postfix(float wx, float wy, ref float __result, ref Color mask)
            {
                if (!LabWorld.On) return;
                float land = LabWorld.Land(wx, wy);
                // Height rises linearly from 5 at Land 0 to 36 at Land 1. A point at Land 0.5 sits
                // at 20.5, and the top matches the start position's height of 36.
                __result = 5f + 31f * land;
                // The red mask channel is set only above the same 0.02 threshold the biome patch
                // uses for land.
                if (land > 0.02f) mask = new Color(1f, 0f, 0f, 0f);
            }
        }

        // The locations are marked as generated without placing any.
        [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
        internal static class NoLocations
        {
            private static bool Prefix(ZoneSystem __instance)
            {
                if (!LabWorld.On) return true;
                // LocationsGenerated is set through reflection. If its setter cannot be found, the
                // original generation runs rather than leaving locations unmarked.
                System.Reflection.MethodInfo set = AccessTools.PropertySetter(typeof(ZoneSystem), "LocationsGenerated");
                if (set == null) return true;
                set.Invoke(__instance, new object[] { true });
                SeaLog.Info("lab world: no locations are generated.");
                return false;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "GetLocationIcon")]
        internal static class StartPoint
        {
            private static void Postfix(string name, ref bool __result, ref Vector3 pos)
            {
                // Only a failed lookup for StartTemple in a lab world is answered, and the
                // position is written only in that case.
                if (__result || !LabWorld.On || name != "StartTemple") return;
                // The start place is on top of the island.
                pos = new Vector3(0f, 36f, 0f);
                __result = true;
            }
        }

        [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        internal static class NoVegetation
        {
            /// <summary>
            /// Returning false skips the original, so nothing is placed while the lab world is on.
            /// </summary>
            private static bool Prefix() => !LabWorld.On;
        }

        [HarmonyPatch(typeof(ClutterSystem), "LateUpdate")]
        internal static class NoGrass
        {
            private static bool Prefix() => !LabWorld.On;
        }

        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        internal static class NoCreatures
        {
            private static bool Prefix() => !LabWorld.On;
        }
    }
}
