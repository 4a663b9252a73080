using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using static System.Reflection.BindingFlags;

namespace ImmersiveTrader.Components;

// Returns a camp's ground to the ground round about it, level where the camp stands and sloping away from that.
//
// After the game has applied its own terrain modifiers to a heightmap, every vertex near a camp is kept within a band of
// the camp's level: nothing on its discs, a steady slope out from them, a gentler one along its ramp, and a band that
// widens ever faster further out, until the camp imposes nothing at all.
public sealed class CampSlopes : MonoBehaviour
{
    // Discs in the camp's own space (x, z, radius) whose ground is held at the camp's level.
    public Vector4[] Discs = Array.Empty<Vector4>();
    // Discs in the camp's own space (x, z, radius) inside which the terrain is left as the game made it.
    public Vector4[] Keep = Array.Empty<Vector4>();

    private Vector3[] discs = Array.Empty<Vector3>();
    private Vector3[] keep = Array.Empty<Vector3>();

    /// <summary>
    /// Every enabled camp, for the heightmap postfix to walk.
    /// </summary>
    private static readonly List<CampSlopes> All = new();
    private static readonly List<Heightmap> Maps = new();

    // A ramp out of the camp's front, downhill. From where it clears every disc it rises at a gentler rate than the rest
    // of the ground, along a line of its own width.
    public bool Ramp;
    public Vector3 RampFrom, RampOut;

    private bool ramp;
    private Vector3 from, along;
    private float start;

    // Centre of the ground a camp changes, round which the heightmaps to redraw are looked up.
    private Vector3 middle;
    private float reach;
    // The height the camp's ground is held at.
    private float level;
    // Where the camp stood and turned when its discs were worked out, so the ground is written again when it moves.
    private Vector3 seenAt;
    private float seenYaw;

    private bool laid, known;

    // How steeply the ground may leave the camp's level per metre out from its discs, and the ramp's rise, half width,
    // rise across its sides, lean of its sides and run.
    internal const float Steepest = 0.7f, RampRise = 0.364f, RampHalf = 4f;
    internal const float RampSide = 0.598f, RampLean = 0.6086956f;
    internal const float RampLength = 33f;

    internal const float Tallest = 24f;
    // Out to Held metres the slope is plain; past it the band widens by Easing times the square of the distance beyond,
    // and past Held and Released together the camp imposes nothing.
    internal const float Held = Tallest / Steepest * 2, Released = 36f;
    internal const float Easing = 1f / 25f;

    internal void Add(Vector3 own, float radius)
    {
        Array.Resize(ref Discs, Discs.Length + 1);
        Discs[^1] = new(own.x, own.z, radius, 0);
        if (!known) return;
        // Redraws the maps under the old reach before the discs change, and under the new one
        // after.
        if (laid) Poke();
        Lay();
        if (laid) Poke();
    }

    private void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
        Lay();
        if (laid) Poke();
    }

    private void OnDisable()
    {
        All.Remove(this);
        if (laid) Poke();
        // Cleared so the next enable lays the discs afresh.
        laid = known = false;
    }

    private void LateUpdate()
    {
        Vector3 where = transform.position;
        // Recomputes only when the camp has moved over a centimetre or turned by a tenth of a
        // degree or more.
        if (known && (where - seenAt).sqrMagnitude < 0.0001f &&
            Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, seenYaw)) < 0.1f) return;
        if (laid) Poke();
        Lay();
        if (laid) Poke();
    }

    private void Lay()
    {
        seenAt = transform.position;
        seenYaw = transform.eulerAngles.y;
        middle = seenAt;
        level = seenAt.y;

        discs = ToWorld(Discs, out float far);
        keep = ToWorld(Keep, out _);
        // Past the farthest disc edge, Held plus Released metres is where the band stops.
        reach = far + Held + Released;

        ramp = Ramp && discs.Length != 0 && new Vector2(RampOut.x, RampOut.z).sqrMagnitude > 1e-4f;
        if (ramp)
        {
            from = transform.TransformPoint(new Vector3(RampFrom.x, 0, RampFrom.z));
            along = transform.TransformDirection(new Vector3(RampOut.x, 0, RampOut.z));
            along.y = 0;
            along.Normalize();

            start = 0;
            foreach (Vector3 disc in discs)
            {
                float dx = from.x - disc.x, dz = from.z - disc.z;
                float u = dx * along.x + dz * along.z;
                // Solves where the ramp's line leaves each disc; start is the farthest exit ahead
                // of RampFrom, so the ramp begins only once it is clear of every disc.
                float s = u * u - (dx * dx + dz * dz - disc.y * disc.y);
                if (s >= 0) start = Mathf.Max(start, -u + Mathf.Sqrt(s));
            }
        }
        laid = discs.Length != 0;
        known = true;
    }

    private Vector3[] ToWorld(Vector4[] own, out float far)
    {
        far = 0;
        var points = new Vector3[own.Length];
        for (var disc = 0; disc < own.Length; disc++)
        {
            Vector3 world = transform.TransformPoint(new Vector3(own[disc].x, 0, own[disc].y));
            points[disc] = new(world.x, own[disc].z, world.z);
            far = Mathf.Max(far, Utils.DistanceXZ(world, transform.position) + own[disc].z);
        }
        return points;
    }

    private void Poke()
    {
        if (WorldGenerator.instance == null || HeightmapBuilder.instance == null || !(reach > 0)) return;
        Maps.Clear();
        Heightmap.FindHeightmap(middle, reach, Maps);
        foreach (Heightmap map in Maps)
        {
            // Marks each heightmap within reach to be rebuilt, so the postfix runs again with the
            // new bands.
            if (map != null) map.Poke(2, false);
        }
        Maps.Clear();
    }

    // Metres a spot is kept off the level floor of the camp, or -1 where the camp imposes none at all.
    private float Band(float x, float z)
    {
        float distance = float.MaxValue;
        foreach (Vector3 disc in discs)
        {
            float dx = x - disc.x, dz = z - disc.z;
            distance = Mathf.Min(distance, Mathf.Sqrt(dx * dx + dz * dz) - disc.y);
        }
        // Beyond Held plus Released from every disc the camp leaves the terrain as it is.
        if (distance >= Released + Held) return -1;
        foreach (Vector3 spot in keep)
        {
            float dx = x - spot.x, dz = z - spot.z;
            if (dx * dx + dz * dz < spot.y * spot.y) return -1;
        }

        // Inside a disc the band is zero, so the ground is held at the camp's level; outside it
        // grows 0.7 m per metre.
        float band = distance <= 0 ? 0 : distance * Steepest;
        if (ramp)
        {
            float dx = x - from.x, dz = z - from.z;
            float due = dx * along.x + dz * along.z - start;
            if (due > 0)
            {
                float cross = Mathf.Max(0, Mathf.Abs(dx * along.z - dz * along.x) - RampHalf);
                float over = due - RampLength;
                // Along the ramp the band can only narrow: 0.364 m per metre ahead, rising across
                // its sides, and past its run it goes on at the plain slope from the ramp's end.
                band = Mathf.Min(band, due - RampLean * cross <= RampLength
                    ? due * RampRise + cross * RampSide
                    : RampRise * RampLength + Steepest * Mathf.Sqrt(over * over + cross * cross));
            }
        }

        float held = distance - Held;
        // Past Held the band grows by the square: 10 m beyond adds 10*10/25 = 4 m.
        return held <= 0 ? band : band + held * held * Easing;
    }

    // Keeps a heightmap's heights within each camp's band of its level, after the game's own modifiers.
    internal static void Apply(Heightmap map)
    {
        // Only full-detail heightmaps at scale 1 are held, since the loop counts heights as whole
        // metres.
        if (All.Count == 0 || map.IsDistantLod || map.m_scale != 1) return;
        Vector3 where = map.transform.position;
        int half = map.m_width / 2;
        // Heightmap vertex (0,0) sits half its width to one side of its centre, so world metres
        // convert to indices.
        int originX = Mathf.RoundToInt(where.x) - half, originZ = Mathf.RoundToInt(where.z) - half;

        foreach (CampSlopes camp in All)
        {
            if (!camp.laid) continue;
            int firstX = Mathf.Max(Mathf.FloorToInt(camp.middle.x - camp.reach), originX),
                lastX = Mathf.Min(Mathf.CeilToInt(camp.middle.x + camp.reach), originX + map.m_width);
            int firstZ = Mathf.Max(Mathf.FloorToInt(camp.middle.z - camp.reach), originZ),
                lastZ = Mathf.Min(Mathf.CeilToInt(camp.middle.z + camp.reach), originZ + map.m_width);
            // Heights in the map are relative to its own transform, so the level is taken in that
            // space.
            float floor = camp.level - where.y;

            for (int z = firstZ; z <= lastZ; z++)
            {
                for (int x = firstX; x <= lastX; x++)
                {
                    float band = camp.Band(x, z);
                    if (band < 0) continue;
                    float data = map.GetHeight(x - originX, z - originZ);
                    // The heightmap is clamped into the band on both sides, cutting ground that is
                    // too high and raising ground that is too low.
                    if (data > floor + band) map.SetHeight(x - originX, z - originZ, floor + band);
                    else if (data < floor - band) map.SetHeight(x - originX, z - originZ, floor - band);
                }
            }
        }
    }
}

[HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
internal static class CampSlopesHeights
{
    /// <summary>
    /// Runs after the game's modifiers, so the bands have the last word on the heights.
    /// </summary>
    private static void Postfix(Heightmap __instance) => CampSlopes.Apply(__instance);
}
