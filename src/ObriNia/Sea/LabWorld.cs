using System;
using UnityEngine;

namespace ObriNia.Sea;

// A test world, recognised by its name: a flat plateau in the middle of the
// ocean with a shore around it.
internal static class LabWorld
{
    /// <summary>
    /// The plateau is flat out to 280 m from the world centre; the shore then falls over the next
    /// 100 m.
    /// </summary>
    internal const float FlatRadius = 280f;
    internal const float ShoreWidth = 100f;
    internal const float LandY = 36f;
    internal const float FloorY = 5f;

    internal static volatile bool Active;

    internal static void Detect()
    {
        // Active is cleared first, so a menu world or one without a name is never taken as a lab
        // world.
        Active = false;
        var gen = WorldGenerator.instance;
        if (gen == null || gen.m_world == null || gen.m_world.m_menu || gen.m_world.m_name == null) return;
        Active = gen.m_world.m_name.StartsWith("SeaLab", StringComparison.OrdinalIgnoreCase);
        if (Active)
            SeaLog.Info("lab world: this is a SeaLab world (flat plateau, ocean, no plants or creatures).");
    }

    private static float Smooth(float u)
    {
        u = u < 0f ? 0f : u > 1f ? 1f : u;
        // Smoothstep: 0 at u=0, 1 at u=1, 0.5 at u=0.5, with a flat slope at both ends.
        return u * u * (3f - 2f * u);
    }

    // 1 on the plateau, falling to 0 across the shore.
    internal static float Land(float wx, float wz)
    {
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        // Example: at r=330 m, u=0.5, so Land is 0.5; at 380 m and beyond it is 0.
        return 1f - Smooth((r - FlatRadius) / ShoreWidth);
    }

    internal static bool On => Active && !SeaTerrain.Bypass;
}
