/*
 * SeaTerrain.Rebuild runs after world generation is initialized. Later queries are answered from
 * its table only while SeaTerrain.Active is set. Biome and sector lookups inside an island's reach
 * return that island's values, and height goes through SeaTerrain.Height. Spawn lists are not
 * updated within 70 units of an island, and clear-area checks also report true where an island's
 * land forbids plants.
 */
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea
{
    // The mod's islands laid over the generated world: their biome, height and sector,
    // no spawns close to them, and no plants where an island wants none.
    internal static class SeaTerrainPatches
    {
        [HarmonyPatch(typeof(WorldGenerator), "Initialize")]
        internal static class Init
        {
            private static void Postfix() => SeaTerrain.Rebuild();
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new System.Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
        internal static class Biome
        {
            private static void Postfix(float wx, float wy, bool waterAlwaysOcean, ref Heightmap.Biome __result)
            {
                if (!SeaTerrain.Active) return;
                // Biome lookups use BiomeDistance and sector lookups use SectorDistance, so the
                // two reaches can differ. InBiome also returns the x and y at which the site's
                // Land is queried.
                if (!SeaTerrain.InBiome(wx, wy, SeaTerrain.BiomeDistance, out TerrainSite site, out float x, out float y)) return;
                // When the caller wants water treated as ocean, a point whose island height is
                // zero or below stays ocean. Otherwise the island's biome wins even under water.
                __result = waterAlwaysOcean && site.Land.Height(x, y) <= 0f ? Heightmap.Biome.Ocean : site.Biome;
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
        internal static class BiomeHeight
        {
            private static void Postfix(float wx, float wy, ref float __result, ref Color mask)
            {
                if (SeaTerrain.Active) SeaTerrain.Height(wx, wy, ref __result, ref mask);
            }
        }

        [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new System.Type[] { typeof(int), typeof(int), typeof(bool) })]
        internal static class Sector
        {
            private static void Postfix(int gridx, int gridy, ref BiomeSector __result)
            {
                if (!SeaTerrain.Active) return;
                // Grid cells are turned into world coordinates so the same island test used for
                // biomes applies here.
                float wx = AltBiomeWorldData.MapSpaceToWorldSpace(gridx);
                float wy = AltBiomeWorldData.MapSpaceToWorldSpace(gridy);
                // A site without its own sector falls back to EmptyMeadows.
                if (SeaTerrain.InBiome(wx, wy, SeaTerrain.SectorDistance, out TerrainSite site, out float x, out float y))
                    __result = site.Sector ?? BiomeSector.EmptyMeadows;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
        internal static class NoSpawns
        {
            /// <summary>
            /// Returning false skips the spawn list update for that spawn system.
            /// </summary>
            private static bool Prefix(SpawnSystem __instance)
                => !SeaTerrain.Active || !SeaTerrain.NearIsland(__instance.transform.position, 70f);
        }

        [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
        internal static class ClearOfPlants
        {
            private static void Postfix(Vector3 point, ref bool __result)
            {
                // Points already clear are not rechecked. Otherwise the first site that both
                // locates the point and marks it plant-free makes it clear, and the loop stops
                // there.
                if (__result || !SeaTerrain.Active) return;
                TerrainSite[] sites = SeaTerrain.Table;
                for (int i = 0; i < sites.Length; i++)
                {
                    if (SeaTerrain.Locate(sites[i], point.x, point.z, out float x, out float y) && sites[i].Land.NoPlants(x, y))
                    {
                        __result = true;
                        return;
                    }
                }
            }
        }
    }
}
