using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace ObriNia.Sea;

internal static class SeaFinale
{
    internal static SeaIsland IslandAt(Vector3 point)
    {
        SeaIsland best = null;
        // Compared as squares, so only islands within 160 on the flat count, and the nearest wins.
        float bestD = 160f * 160f;                 // over the island and a good way past it
        foreach (SeaIsland i in SeaIsland.All)
        {
            if (i == null) continue;
            // Height is ignored, so a point above or below still finds the island.
            Vector3 d = i.transform.position - point;  d.y = 0f;
            float dq = d.sqrMagnitude;
            if (dq < bestD) { bestD = dq; best = i; }
        }
        return best;
    }

    internal static bool IsReward(Container box)
    {
        return box != null && Utils.GetPrefabName(box.gameObject) == SeaNames.Reward;
    }

    internal static int Guards(Vector3 point)
    {
        SeaIsland island = IslandAt(point);
        // With no island near, one guard is assumed.
        return island != null ? island.Guards() : 1;
    }
}

// Attached to the island once it has been beaten.  It shakes it, and after about a
// minute it is in the sea.  The time is counted from when the island was beaten, so a
// log-out picks it up again from where it was.
internal sealed class IslandFinale : MonoBehaviour
{
    internal const float ShakeSeconds = 60f;           // the field of the shake
    internal const float SinkDepth = 27f;              // how far it goes under the water
    internal const float SinkAccel = 0.05f;            // so the fall starts slow and is gone by the end of it

    private SeaIsland island;
    private long doneTicks;
    private Vector3 home;
    private Quaternion homeRot;
    private Rigidbody body;                // what holds it while it goes: kinematic, and off the ground
    private Vector3 leanAxis;              // the way it tips, a little sideways, picked once
    private readonly List<GameObject> riding = new();
    private bool started;
    private bool left;
    private bool finished;
    private bool warned;
    private float nextRide;
    private float nextShake;
    private float seed;

    // How long the island goes for: the shaking, and what it takes to reach the bottom.
    internal static float TotalSeconds { get { return ShakeSeconds + Mathf.Sqrt(SinkDepth / SinkAccel); } }

    // Seconds since the island finished.  ZNet.GetTime, not Time.time, so that it
    // counts the time the island has been standing there for, across log-outs.
    internal static float Elapsed(long ticks)
    {
        // Without a network instance the time stays at zero, and the shake holds at its start.
        if (ZNet.instance == null) return 0f;
        // Clamped at zero so a finish time ahead of the clock reads as just begun, never as
        // negative.
        return Mathf.Max(0f, (float)(ZNet.instance.GetTime() - new DateTime(ticks)).TotalSeconds);
    }

    internal void Init(SeaIsland owner, long ticks)
    {
        island = owner;
        doneTicks = ticks;
        home = transform.position;
        homeRot = transform.rotation;

        body = gameObject.AddComponent<Rigidbody>();
        // Kinematic without gravity: only MovePosition and MoveRotation place it, and the physics
        // never pushes it.
        body.isKinematic = true;
        body.useGravity = false;
        body.mass = 100000f;                               // a wall to anything walking into it
        body.interpolation = RigidbodyInterpolation.Interpolate;

        // An earthquake reads left and right more than up and down.  The way it
        // leans as it goes is across that instead.
        System.Random rng = new System.Random((int)(ticks & 0x7FFFFFFFL));
        seed = (float)rng.NextDouble() * 100f;
        float a = (float)rng.NextDouble() * 6.2832f;
        leanAxis = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
    }

    private void Update()
    {
        if (finished || island == null) return;
        float age = Elapsed(doneTicks);

        if (!started)
        {
            started = true;
            // Only a fresh finish gets the effects and the message; an island picked up again
            // after a log-out 8 s or more in starts quietly.
            if (age < 8f) { React(); Say("The island shakes! It will sink in a minute."); }
            Ride();
        }

        if (Time.time >= nextRide) { nextRide = Time.time + 2f; Ride(); }

        // Camera shake runs on 6 s into the fall, stronger once the sinking begins, and is sent
        // every half second rather than every frame.
        if (age < ShakeSeconds + 6f && Time.time >= nextShake)
        {
            nextShake = Time.time + 0.5f;
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(home, 150f, age < ShakeSeconds ? 0.8f : 1f, false);
        }

        // The window of 6 s lets a frame that lands anywhere in it give the warning once, while a
        // late pick-up past it gives none.
        if (!warned && age >= ShakeSeconds - 10f && age < ShakeSeconds - 4f)
        {
            warned = true;
            Say("The island sinks in 10 seconds!");
        }

        // Left is set even when too late, so the sinking effects play at most once and never on a
        // late pick-up.
        if (!left && age >= ShakeSeconds) { left = true; if (age < ShakeSeconds + 8f) Leave(); }

        if (age >= TotalSeconds) End();
    }

    // Each step is computed from the time, so neither the shaking nor the fall
    // depends on the frame rate.
    private void FixedUpdate()
    {
        if (finished || body == null) return;

        float age = Elapsed(doneTicks);
        // Grows from 0.06 to 0.16 over the shake, then eases from 0.16 to 0.04 over the first 6 s
        // of the fall and holds there.
        float size = age < ShakeSeconds
            ? 0.06f + 0.10f * (age / ShakeSeconds)
            : 0.04f + 0.12f * Mathf.Clamp01(1f - (age - ShakeSeconds) / 6f);
        // The shake is mostly along the ground, a little up and down, and it turns at
        // different rates on each line.
        float t = Time.time;
        Vector3 shake = new Vector3(
            Mathf.PerlinNoise(t * 11f, seed) - 0.5f,
            (Mathf.PerlinNoise(t * 13f, seed + 7f) - 0.5f) * 0.5f,
            Mathf.PerlinNoise(t * 9f, seed + 3f) - 0.5f) * 2f * size;
        // A small wobble, under half a degree either way, on the two level axes.
        Quaternion tip = Quaternion.Euler(
            (Mathf.PerlinNoise(t * 7f, seed + 11f) - 0.5f) * 0.8f, 0f,
            (Mathf.PerlinNoise(t * 8f, seed + 5f) - 0.5f) * 0.8f);

        // It leans as it goes, and the fall quickens, so it looks like sinking rather
        // than being lowered at a steady pace.
        float after = Mathf.Max(0f, age - ShakeSeconds);
        // Quadratic fall from rest: drop = 0.05 * after², so 10 s in it is 5 down and 27 is
        // reached at sqrt(27 / 0.05) ≈ 23.2 s, which is what TotalSeconds adds to the shake.
        float drop = SinkAccel * after * after;
        // The lean grows 0.3 degrees a second and stops at 5, reached about 16.7 s into the fall.
        Quaternion lean = Quaternion.AngleAxis(Mathf.Min(5f, 0.3f * after), leanAxis);

        // Moved from where it stood, and lowered there.
        body.MovePosition(home + shake + Vector3.down * drop);
        // The lean is put on outside the home rotation and the wobble inside it.
        body.MoveRotation(lean * homeRot * tip);
    }

    private static void Say(string text)
    {
        Player player = Player.m_localPlayer;
        if (player != null) player.Message(MessageHud.MessageType.Center, text);
    }

    // The point on the water's surface over the island's centre.
    private Vector3 Middle { get { return new Vector3(home.x, SeaWater.Level, home.z); } }

    // The Leviathan, whose own effect lists are played here.
    private static Leviathan Reference()
    {
        ZNetScene instance = ZNetScene.instance;
        GameObject leviathan = instance != null ? instance.GetPrefab("Leviathan") : null;
        return leviathan != null ? leviathan.GetComponent<Leviathan>() : null;
    }

    private void React()
    {
        try
        {
            Leviathan leviathan = Reference();
            if (leviathan == null)
            {
                SeaLog.Warn("island " + island.Kind + ": the game has no Leviathan to take the shaking effects from.");
                return;
            }
            leviathan.m_reactionEffects.Create(Middle, Quaternion.identity);
        }
        catch (Exception ex) { SeaLog.Warn("island " + island.Kind + ": the shaking effects failed: " + ex.Message); }
    }

    private void Leave()
    {
        try
        {
            Leviathan leviathan = Reference();
            if (leviathan != null) leviathan.m_leaveEffects.Create(Middle, Quaternion.identity);
        }
        catch (Exception ex) { SeaLog.Warn("island " + island.Kind + ": the sinking effects failed: " + ex.Message); }
    }

    // Anything standing on it as it goes is its child for the rest of the way to
    // the bottom.
    private void Ride()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return;
        // Looked up by name through reflection; if the field is not found nothing is carried.
        var instances = HarmonyLib.AccessTools.Field(typeof(ZNetScene), "m_instances");
        var all = instances != null ? instances.GetValue(scene) as Dictionary<ZDO, ZNetView> : null;
        if (all == null) return;

        HashSet<string> wanted = SeaIslandDirector.RideNames;
        foreach (ZNetView view in all.Values)
        {
            if (view == null) continue;
            GameObject gameObject = view.gameObject;
            // Already-carried objects are skipped, so the two-second sweeps never add one twice.
            if (gameObject.transform.IsChildOf(transform)) continue;

            Vector3 d = gameObject.transform.position - home; d.y = 0f;
            // Only within 90 on the flat from where it stood, and only prefabs named in RideNames.
            if (d.sqrMagnitude > 90f * 90f) continue;
            if (!wanted.Contains(Utils.GetPrefabName(gameObject))) continue;

            // World position is kept, so it goes from where it is and follows every later move.
            gameObject.transform.SetParent(transform, true);
            riding.Add(gameObject);
        }
    }

    private void End()
    {
        // End can be reached once only; after it Update and FixedUpdate return at once.
        if (finished) return;
        finished = true;

        // What rode it down goes with it.
        ZNetScene scene = ZNetScene.instance;
        foreach (GameObject gameObject in riding)
            if (gameObject != null && scene != null) scene.Destroy(gameObject);
        riding.Clear();

        if (body != null) Destroy(body);
        // Given the standing place and rotation, not where it was left, with the shake and lean
        // taken off.
        island.Sunk(home, homeRot);
        Destroy(this);
    }
}

// Positions are in the island's own frame.
internal sealed class IslandPlan
{
    internal string Name = "";

    internal sealed class SpawnSpot
    {
        internal string Prefab;
        internal Vector3 Local;
        internal float Yaw;
        internal float Low = float.NaN;
        /// <summary>
        /// Both NaN means no height limit on either side.
        /// </summary>
        internal float High = float.NaN;     // NaN: no limit
    }

    internal readonly List<SpawnSpot> Creatures = new();

    internal sealed class ObjectSpot
    {
        internal string Prefab;
        internal Vector3 Local;
        internal float Yaw;
        internal bool Exact;   // set where it stands, not at the ground
        internal float Low = float.NaN;     // the height limits it was built within, or NaN for no limit
        internal float High = float.NaN;

        // The structures save their rotation as a whole quaternion, so that leaning
        // towers are leaned and a slanted pole is slanted.
        internal Quaternion Rot = Quaternion.identity;
    }

    internal readonly List<ObjectSpot> Chests = new();   // the reward appears separately
    internal readonly List<ObjectSpot> Fixed = new();    // the structures, and the rest of the dressing
    internal ObjectSpot Rite;

    internal List<StampPiece> Stamp;
    internal List<StampPiece> Real = new();
    internal float Top;                    // where it rises to
    internal float StampTop;
    internal int Tier;
    internal bool Boss;
    internal float Protect;                // the protected disc: every structure and every mark
    internal Land Ground;
    internal bool RealTerrain;
    internal bool Frozen;
}

// What the ground has to end up as, and where it has to be.  Everything is measured
// from the axis the island is laid out along.
internal sealed class YardShape
{
    internal sealed class Plot
    {
        internal float X, Z, R, H;
        internal int Kind;
    }

    internal readonly List<Plot> Plots = new();

    internal bool Box = true;     // the plateau has a rectangular part as well as the disc
    internal bool UsePad = true;
    internal float ShelfBase;
    internal float BareX;
    internal float BareZ0;
    internal float BareZ1;
    internal bool PavedRoad;

    // The widest a part of the island reaches from its centre: the disc, or the far
    // corner of the rectangle, plus the shore.
    internal float Reach
    {
        get
        {
            float reach = Disc;
            // The rectangle's far corner, for example sqrt(14² + 50²) ≈ 51.9, beats the disc of 40
            // with the values here.
            if (Box) reach = Mathf.Max(reach, Mathf.Sqrt(BoxHalf * BoxHalf + BoxTo * BoxTo));
            // With the values here the reach is 51.9 + 75 ≈ 126.9.
            return reach + 75f;    // the shore
        }
    }

    internal float PlantFree = -1f;

    internal float Disc = 40f;        // the rounded plateau the structures stand on
    internal float BoxFrom = 26f;     // between these the plateau is a rectangle
    internal float BoxTo = 50f;
    internal float BoxHalf = 14f;
    internal float Corner = 6f;

    internal float Inland = 3.6f;

    internal float BeachWidth = 8f;

    internal float HillFrom = 16f;
    internal float HillSlope = 8f;

    internal float PadZ = 40f;
    internal float PadHalfX = 9f;
    internal float PadHalfZ = 10f;
    internal float PadHeight = 3.2f;

    internal float RoadFrom = 11.5f;   // where the road begins
    internal float RoadHalf = 2.6f;

    internal float PlazaZ = 25.5f;
    internal float PlazaHalfX = 7f;
    internal float PlazaHalfZ = 3.5f;

    // The road's sideways offset from the axis at z: it winds rather than running straight.
    internal float RoadX(float z) { return 3.20f * Mathf.Sin((z - RoadFrom) / 8f); }
}
