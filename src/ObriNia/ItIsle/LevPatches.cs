using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// The islands' ground answers the game's lookups: the heightmap at a point, the terrain
    /// compiler over it, and the compilers that wake on an island's spot are bound to its ground.
    /// </summary>
    internal static class LevPatches
    {
        /// <summary>Compilers that woke on an island spot before their island was built.</summary>
        private static readonly List<TerrainComp> waiting = new List<TerrainComp>();
        private static readonly AccessTools.FieldRef<List<TerrainComp>> Compilers = AccessTools.StaticFieldRefAccess<List<TerrainComp>>(AccessTools.Field(typeof(TerrainComp), "s_instances"));

        internal static void Forget() => waiting.Clear();

        /// <summary>Binds the compilers that woke on this island's middle before it was built.</summary>
        internal static void BindWaiting(LevIsland island)
        {
            if (island == null || island.Ground == null) return;
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                TerrainComp comp = waiting[i];
                if (comp == null) { waiting.RemoveAt(i); continue; }
                if (LevIsland.WithMiddle(comp.transform.position) != island) continue;
                LevIsland.SetGround(comp, island.Ground);
                waiting.RemoveAt(i);
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.FindHeightmap), typeof(Vector3))]
        internal static class FindOne
        {
            private static bool Prefix(Vector3 point, ref Heightmap __result)
            {
                LevIsland island = LevIsland.All.Count > 0 ? LevIsland.At(point) : null;
                if (island == null || island.Ground == null) return true;
                __result = island.Ground;
                return false;
            }
        }

        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.FindHeightmap), typeof(Vector3), typeof(float), typeof(List<Heightmap>))]
        internal static class FindMany
        {
            private static void Postfix(Vector3 point, float radius, List<Heightmap> heightmaps)
            {
                foreach (LevIsland island in LevIsland.All)
                {
                    if (island == null || island.Ground == null || island.Shape == null || heightmaps.Contains(island.Ground)) continue;
                    Vector3 d = point - island.Middle; d.y = 0f;
                    if (d.magnitude <= island.Shape.Reach + radius) heightmaps.Add(island.Ground);
                }
            }
        }

        /// <summary>Over an island only the compiler bound to its ground is found.</summary>
        [HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.FindTerrainCompiler))]
        internal static class FindCompiler
        {
            private static bool Prefix(Vector3 pos, ref TerrainComp __result)
            {
                LevIsland island = LevIsland.All.Count > 0 ? LevIsland.At(pos) : null;
                if (island == null || island.Ground == null) return true;
                __result = null;
                foreach (TerrainComp comp in Compilers())
                    if (comp != null && LevIsland.GroundOf(comp) == island.Ground) { __result = comp; break; }
                return false;
            }
        }

        /// <summary>A compiler that wakes on an island's spot works on that island's ground.</summary>
        [HarmonyPatch(typeof(TerrainComp), "Awake")]
        internal static class CompilerWakes
        {
            private static void Postfix(TerrainComp __instance)
            {
                Vector3 at = __instance.transform.position;
                if (!LevIsland.IsIslandSpot(at)) return;
                LevIsland island = LevIsland.WithMiddle(at);
                if (island != null) LevIsland.SetGround(__instance, island.Ground);
                else if (!waiting.Contains(__instance)) waiting.Add(__instance);
            }
        }

        /// <summary>The world's own ground is cut out under an island: a zone heightmap does not
        /// hold a point the island covers.</summary>
        [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.IsPointInside))]
        internal static class Cut
        {
            private static bool Prefix(Heightmap __instance, Vector3 point, ref bool __result)
            {
                if (LevIsland.All.Count == 0 || LevIsland.Of(__instance) != null) return true;
                if (LevIsland.At(point) == null) return true;
                __result = false;
                return false;
            }
        }
    }

    /// <summary>Moving castle parts and chain links are drawn steadily: no motion smear, and
    /// their bodies interpolated between physics steps.</summary>
    internal static class LevSteady
    {
        internal static void Apply(GameObject thing)
        {
            if (thing == null) return;
            foreach (Renderer r in thing.GetComponentsInChildren<Renderer>(true))
                r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            foreach (Rigidbody body in thing.GetComponentsInChildren<Rigidbody>(true))
                body.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }
}
