using UnityEngine;

namespace ObriNia.ItIsle;

/// <summary>
/// A shallow land mass as a function of the horizontal position: the height,
/// NaN off shore.
/// </summary>
internal abstract class LevShape
{
    /// <summary>
    /// Only the value set for the oval, 128, is shown; what reads it is not.
    /// </summary>
    internal int Width;
    internal float Reach;
    internal float BodyScale;
    internal float BodySink;
    internal Vector3 BodyShift;
    internal float Sand;

    /// <summary>
    /// Returns NaN off shore; Meshed treats NaN as no ground.
    /// </summary>
    internal abstract float Height(float x, float z);

    internal virtual bool Meshed(float x, float z)
    {
        return !float.IsNaN(Height(x, z));
    }

    internal virtual float GroundHeight(float x, float z, float floor)
    {
        return Height(x, z);
    }

    protected static float Smooth(float u)
    {
        u = Mathf.Clamp01(u);
        // Smoothstep: 0 at 0, 1 at 1, flat at both ends, so joined bands meet without a kink. 0.5
        // gives 0.5.
        return u * u * (3f - 2f * u);
    }
}

/// <summary>
/// An oval island: a plateau stepping down to a flat ring, dropping at the
/// coast, then shelving away under the water.
/// </summary>
internal sealed class LevOval : LevShape
{
    private const float HalfX = 48f;
    private const float HalfZ = 38f;
    /// <summary>
    /// Past the unit oval the shelf runs on to 1.15; beyond that nothing is returned.
    /// </summary>
    private const float Edge = 1.15f; // ratio where the coast ends

    internal LevOval()
    {
        Width = 128;
        Reach = 65f;
        BodyScale = 1.5f;
        BodySink = 16f;
        BodyShift = new Vector3(-6f, 0f, 0f);
    }

    internal override float Height(float x, float z)
    {
        // Scaling by the half axes makes ratio 1 the coast on both axes, e.g. (48, 0) and (0, 38).
        float u = x / HalfX;
        float v = z / HalfZ;
        float ratio = Mathf.Sqrt(u * u + v * v);
        if (ratio > Edge)
        {
            return float.NaN;
        }
        if (ratio <= 0.35f)
        {
            return 5f; // flat up top
        }
        if (ratio <= 0.55f)
        {
            return Mathf.Lerp(5f, 3.6f, Smooth((ratio - 0.35f) / 0.2f));
        }
        if (ratio <= 0.75f)
        {
            return 3.6f; // dry ground to walk
        }
        if (ratio <= 1f)
        {
            // Coast slope: 3.6 at ratio 0.75 down to 0.3 at 1, where the shelf takes over.
            return Mathf.Lerp(3.6f, 0.3f, Smooth((ratio - 0.75f) / 0.25f));
        }
        // Past the coast: a drowned shelf sloping away to open water.
        return Mathf.Lerp(0.3f, -4f, Smooth((ratio - 1f) / (Edge - 1f)));
    }
}
