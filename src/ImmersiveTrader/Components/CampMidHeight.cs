using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using ImmersiveTrader.Patches;
using static System.Reflection.BindingFlags;

namespace ImmersiveTrader.Components;

// A camp stands at the middle height of the ground it is set on, rather than at the height of its middle point.
//
// Called before ZoneSystem.SpawnLocation, for a camp this mod registered: the ground within its spawn radius is sampled
// on three rings of twelve spokes, and the camp is set halfway between the lowest and the highest of it, never below the
// water, and kept within the altitude range of its location.
[HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
internal static class CampMidHeight
{
    private const int Rings = 3;
    private const int Spokes = 12;

    // The camps the mod spawns, keyed by name, with the spawn radius their ground is sampled over.
    private static readonly System.Collections.Generic.Dictionary<string, float> RadiusByCamp =
        new(StringComparer.OrdinalIgnoreCase);

    internal static void Register(string camp, float radius) => RadiusByCamp[camp] = radius;

    // The middle height of the ground round a point, kept between the given altitudes over the water.
    internal static float Level(Vector3 centre, float radius, float water, float lowest, float highest)
    {
        WorldGenerator world = WorldGenerator.instance;
        // Heights under the water count as the water, so a lake beside the camp does not pull it
        // down.
        float low = Mathf.Max(world.GetHeight(centre.x, centre.z), water), high = low;
        for (var ring = 1; ring <= Rings; ring++)
        {
            for (var spoke = 0; spoke < Spokes; spoke++)
            {
                    // Each ring is turned half a spoke from the one before, so the rings do not
                    // sample the same bearings.
                    double angle = (spoke + ring * 0.5) * Math.PI * 2 / Spokes;
                    float reach = radius * ring / Rings;
                    float height = Mathf.Max(world.GetHeight(centre.x + (float)Math.Cos(angle) * reach, centre.z + (float)Math.Sin(angle) * reach), water);
                    low = Mathf.Min(low, height);
                    high = Mathf.Max(high, height);
            }
        }
        // Clamped to the location's altitude range measured from the water: a low of 30 and a high
        // of 40 give 35, if that lies in the range.
        return Mathf.Clamp((low + high) * 0.5f, water + lowest, water + highest);
    }

    // Only where a spot is rolled, and only for a camp this mod listed: no other spot reaches here.
    private static void Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location, ref Vector3 pos, ZoneSystem.SpawnMode mode)
    {
        // Only the side that rolls the spot moves it.
        if (mode == ZoneSystem.SpawnMode.Client) return;
        // Camps that snap to water keep the game's own height.
        if (location == null || location.m_snapToWater || WorldGenerator.instance == null) return;
        if (!RadiusByCamp.TryGetValue(TraderCampSpacingPatch.NameOf(location), out float radius)) return;
        float dropped = pos.y;
        // Overwrites the height the spot will spawn at.
        pos.y = Level(pos, radius, __instance.m_waterLevel, location.m_minAltitude, location.m_maxAltitude);
        Plugin.Log.LogInfo(
            $"Camps: {location.m_prefabName} stands at the middle height of its ground: " +
            $"{pos.y - __instance.m_waterLevel:0.0} m over the water (its middle point: {dropped - __instance.m_waterLevel:0.0} m).");
    }
}
