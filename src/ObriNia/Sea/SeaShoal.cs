using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

// SHOALS. A point of the open water with a great many fish.
//  - In the middle lies the fisherman's raft. The nearby player with the
//    lowest id puts it down. Where it can't be placed, or there is no
//    fisherman, a wreck lies there instead.
//  - Around it swim three groups of fish of the open-water species the
//    player's progress allows. They circle, bob and leap, with a splash
//    wherever one crosses the surface.
//  - While a player is near, real fish are kept up around the groups.
//  - When the event ends, the groups swim off outward and down over twenty
//    seconds and are removed.

internal sealed class SeaShoal
{
    /// <summary>
    /// Radius, in metres on the water plane, within which a player places the raft and keeps the
    /// real fish topped up.
    /// </summary>
    private const float AnchorNear = 90f;
    /// <summary>
    /// Seconds a player must stay near, with the area loaded, before placing the raft.
    /// </summary>
    private const float AnchorWait = 3f;
    private readonly int index;
    private readonly Vector3 pos;
    private readonly List<string> species;
    private WreckView wreck;                   // the wreck in the middle, when there is no raft
    private bool keeper;                       // the fisherman's raft is to be placed
    private bool anchored;
    private bool gone;
    private float nextTopUp, nextLook;
    private int tries;
    // Over once the fish are gone and no wreck is left.
    internal bool Done => gone && wreck == null;

    // Three swimming groups, each starting at a different species
    // (species[i % n]).
    private static readonly int[] GroupFish = { 27, 27, 26 };
    private readonly List<ShoalView> views = new List<ShoalView>();
    private readonly List<Vector3> centres = new List<Vector3>();
    private readonly List<GameObject> fish = new List<GameObject>();
    private float nearSince = -1f;

    internal SeaShoal(SeaEvent e)
    {
        index = e.Index;
        pos = e.Pos;
        species = SeaTiers.OpenFish(SeaProgress.Has);
        // Without a placing callback there can be no raft, so a wreck is made at once.
        keeper = e.Keeper && SeaHost.PlaceKeeper != null;
        if (!keeper)
            wreck = WreckView.Create(new SeaSite { Index = e.Index, Kind = "shoal", Pos = e.Pos, Found = true });
        int total = 0;
        for (int g = 0; g < GroupFish.Length; g++)
        {
            // Groups sit 120 degrees apart (2.094 radians), turned by 0.7 radians per event index,
            // at 13, 18 and 23 m from the middle.
            float a = g * 2.094f + e.Index * 0.7f, d = 13f + 5f * g;
            var anchor = pos + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            centres.Add(anchor);
            var look = new List<string>(species);
            // The species list is rotated by the number of fish made before this group: with 4
            // species, group two starts 27 % 4 = 3 places on, group three 54 % 4 = 2 places on.
            for (int k = 0; k < total % Mathf.Max(1, look.Count); k++)
            {
                look.Add(look[0]);
                look.RemoveAt(0);
            }
            views.Add(ShoalView.Create(anchor, look, GroupFish[g], 1.5f, 0.9f));
            total += GroupFish[g];
        }
        SeaLog.Info("shoal of event #" + index + " at " + pos.x.ToString("0") + ", " + pos.z.ToString("0") +
            " (" + (keeper ? "the fisherman" : "a wreck") + " in the middle), " + total + " fish: " +
            string.Join(", ", species) + ".");
    }

    // Once a second while the event runs: the raft is placed and the fish
    // are topped up. After the event the groups leave over twenty seconds;
    // the wreck goes once it is out of the player's active area.
    internal void Tick(Player player, SeaEvent e)
    {
        if (e == null || e.Ended)
        {
            if (!gone)
            {
                // The groups move out over twenty seconds from the end time; with no event left
                // they leave in one step.
                float k = e == null ? 1f : (Time.time - e.Over) / 20f;
                foreach (var w in views)
                    if (w != null) w.Leave(Mathf.Clamp01(k), pos);
                if (k >= 1f) { RemoveFish(); gone = true; }
            }
            // The wreck is kept while its spot is still in the player's active area, so it doesn't
            // vanish in view.
            if (wreck != null && !ZNetScene.InActiveArea(pos,
                    ZoneSystem.GetZone(player.transform.position)))
            { UnityEngine.Object.Destroy(wreck.gameObject); wreck = null; }
            return;
        }
        // Ticks run at most once a second while the event lasts.
        if (Time.time < nextLook) return;
        nextLook = Time.time + 1f;
        float d = SeaWorld.Distance2D(player.transform.position, pos);
        if (keeper && !anchored) Anchor(player, d);
        if (d < AnchorNear && Time.time >= nextTopUp)
        {
            // Topping up runs at most every twenty seconds, and only while the player is within
            // the anchor radius.
            nextTopUp = Time.time + 20f;
            TopUp();
        }
    }

    // Of the players near the shoal, the one with the lowest id places the
    // raft.
    private bool FirstAt(Player me)
    {
        foreach (var p in Player.GetAllPlayers())
            if (p != null && p != me && SeaWorld.Distance2D(p.transform.position, pos) < AnchorNear
                && p.GetPlayerID() < me.GetPlayerID()) return false;
        return true;
    }

    private void Anchor(Player player, float distance)
    {
        // Leaving the radius or an unloaded area resets the wait, so the wait counts only unbroken
        // time nearby.
        if (distance >= AnchorNear || !ZNetScene.instance.IsAreaReady(pos))
        { nearSince = -1f; return; }
        if (nearSince < 0f) nearSince = Time.time;
        if (Time.time - nearSince < AnchorWait || !FirstAt(player)) return;
        // The raft turns by 137 degrees per event index, plus 90 per failed try, so each retry
        // faces a new way.
        float r = index * 137f + AnchorNear * tries;
        var at = new Vector3(pos.x, SeaWater.Level, pos.z);
        string failed = SeaHost.PlaceKeeper(at, Quaternion.Euler(0f, r, 0f));
        if (failed == null)
        {
            anchored = true;
            foreach (var o in Ship.Instances)
            {
                var ship = o as Ship;
                // Rafts within 6 m of the spot that this client owns are tagged with the event and
                // reported as made for it.
                if (ship == null || Utils.GetPrefabName(ship.gameObject) != "Raft" ||
                    SeaWorld.Distance2D(ship.transform.position, at) > 6f) continue;
                var zv = ship.GetComponent<ZNetView>();
                if (zv == null || !zv.IsValid() || !zv.IsOwner()) continue;
                zv.GetZDO().Set(SeaKeys.Event, index);
                SeaEventNet.Made(index, zv.GetZDO().m_uid);
            }
            SeaLog.Info("shoal of event #" + index + ": the fisherman's raft lies in the middle.");
            return;
        }
        // Up to five failed tries, one a second, before a wreck takes the raft's place.
        if (++tries < 5) return;
        SeaLog.Warn("shoal of event #" + index + ": the fisherman's raft could not be put in (" + failed + "): a wreck instead.");
        keeper = false;
        wreck = WreckView.Create(new SeaSite { Index = index, Kind = "shoal", Pos = pos, Found = true });
    }

    // Keeps up to nine real fish, not persistent, around the group centres.
    private void TopUp()
    {
        var zones = ZNetScene.instance;
        if (species.Count == 0) return;
        fish.RemoveAll(g => g == null);
        // Slots left free by a missing or fishless prefab stay empty until the next top-up.
        for (int i = fish.Count; i < 9; i++)
        {
            var prefab = zones.GetPrefab(species[UnityEngine.Random.Range(0, species.Count)]);
            if (prefab == null || prefab.GetComponent<Fish>() == null) continue;
            // Fish are spread over the group centres in turn, 2 to 9 m from each, 1.2 to 3 m under
            // the surface.
            var anchor = centres[i % centres.Count];
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f), d = UnityEngine.Random.Range(2f, 9f);
            var at = anchor + new Vector3(Mathf.Cos(ang) * d, 0f, Mathf.Sin(ang) * d);
            at.y = SeaWater.Surface(at) - UnityEngine.Random.Range(1.2f, 3f);
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var znv = go.GetComponent<ZNetView>();
            // Not persistent, so they are not saved with the world.
            if (znv != null && znv.GetZDO() != null) znv.GetZDO().Persistent = false;
            fish.Add(go);
        }
    }

    // Removes the swimming groups and the real fish this client owns.
    private void RemoveFish()
    {
        foreach (var w in views)
            if (w != null) UnityEngine.Object.Destroy(w.gameObject);
        views.Clear();
        foreach (var go in fish)
        {
            if (go == null) continue;
            var zv = go.GetComponent<ZNetView>();
            // Only the owner removes a networked fish; fish owned by others are just forgotten
            // here.
            if (zv != null && zv.IsValid() && zv.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(go);
        }
        fish.Clear();
    }

    internal void Destroy()
    {
        RemoveFish();
        gone = true;
        if (wreck != null) UnityEngine.Object.Destroy(wreck.gameObject);
        wreck = null;
    }
}

// THE SHOAL'S FISH ARE SWIMMING THINGS. Each one keeps its own circle, pace,
// direction and depth, and bobs a little. Now and then one of them leaps: an
// arc from below its depth to above the surface and back, with a splash
// wherever it crosses the surface. They are drawn with the species' own
// meshes from the prefab, without any of its creature logic.

internal sealed class ShoalView : MonoBehaviour
{
    // Leaving: outward from the shoal's middle and down, as k rises to 1.
    private Vector3 centre;
    /// <summary>
    /// Scales the outward push (up to 40 m) and the sinking (up to 4 m).
    /// </summary>
    private float leaving;                    // 0 = staying, rising to 1
    private Vector3 away;

    internal void Leave(float k, Vector3 from)
    {
        leaving = k;
        var d = centre - from; d.y = 0f;
        // A group sitting right on the middle has no direction, so it leaves along world forward.
        away = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward;
    }
    private sealed class Swimmer
    {
        internal Transform T;
        internal Transform Body;
        internal float Radius, Angle, Speed, Depth, Bob, Phase;
        internal float NextJump;               // time of the next leap
        internal float JumpStart;              // time of the current leap (0: none)
        internal float JumpHeight, JumpLength; // its shape
        internal bool Above;                   // above the surface
    }
    private readonly List<Swimmer> fish = new List<Swimmer>();
    internal static ShoalView Create(Vector3 centre, List<string> species, int count, float spread = 1f, float length = 0.9f)
    {
        var go = new GameObject("SeaShoal") { transform = { position = centre } };
        var v = go.AddComponent<ShoalView>();
        v.centre = centre;
        try { v.Build(species, count, spread, length); }
        catch (Exception e) { SeaLog.Warn("shoal: " + e); }
        return v;
    }

    private void Build(List<string> species, int count, float spread, float length)
    {
        var zones = ZNetScene.instance;
        var prefabs = new List<GameObject>();
        foreach (var name in species)
        {
            var prefab = zones.GetPrefab(name);
            if (prefab != null) prefabs.Add(prefab);
        }
        // With no prefab found the group stays empty but still exists, so Leave and Destroy still
        // work.
        if (prefabs.Count == 0) return;
        for (int i = 0; i < count; i++)
        {
            var prefab = prefabs[i % prefabs.Count];
            var mesh = default(Mesh);
            Material[] mats = null;
            Transform meshNode = null;
            var skinned = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skinned != null && skinned.sharedMesh != null)
            { mesh = skinned.sharedMesh; mats = skinned.sharedMaterials; meshNode = skinned.transform; }
            else
            {
                var filter = prefab.GetComponentInChildren<MeshFilter>(true);
                var mr = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (filter != null && mr != null) { mesh = filter.sharedMesh; mats = mr.sharedMaterials; meshNode = filter.transform; }
            }
            if (mesh == null) continue;              // no mesh for this species
            // The prefab's mesh, turned so its long side runs along the swim
            // direction, scaled to the given length and centred on the fish
            // (the middle of its box at the fish's middle).
            var body = new GameObject("fish").transform;
            body.SetParent(transform, false);
            var holder = new GameObject("body").transform;
            holder.SetParent(body, false);
            // Matrix from the mesh's own space into the prefab's root space, so child offsets,
            // turns and scale are kept.
            var meshToPrefab = prefab.transform.worldToLocalMatrix * meshNode.localToWorldMatrix;
            Vector3 lo = Vector3.one * float.MaxValue, hi = -lo;
            var mb = mesh.bounds;
            // The eight corners of the mesh box are carried into prefab space to get its box
            // there.
            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
            {
                var p = meshToPrefab.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents, new Vector3(x, y, z)));
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            var size = hi - lo;
            // A mesh longer in x than in z by over 15% is turned 90 degrees so its long side lies
            // along z, the swim direction.
            var spin = Quaternion.Euler(0f, size.x > size.z * 1.15f ? 90f : 0f, 0f);
            // The longest flat side is scaled to the given length; 0.01 guards against a flat
            // mesh.
            float scale = length / Mathf.Max(new[] { size.x, size.z, 0.01f });
            var show = new GameObject("mesh").transform;
            show.SetParent(holder, false);
            show.localRotation = spin * meshToPrefab.rotation;
            show.localScale = meshToPrefab.lossyScale * scale;
            // Shifts the box middle to the fish's origin, after the turn and scale.
            show.localPosition = spin * ((Vector3)meshToPrefab.GetColumn(3) - (lo + hi) * 0.5f) * scale;
            show.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var render = show.gameObject.AddComponent<MeshRenderer>();
            render.sharedMaterials = mats;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            float radius = (2.5f + UnityEngine.Random.value * 3.5f) * spread;
            fish.Add(new Swimmer
            {
                T = body, Body = holder, Radius = radius,
                Angle = UnityEngine.Random.value * Mathf.PI * 2f,
                Speed = (UnityEngine.Random.value < 0.12f ? -1f : 1f) * (2f + UnityEngine.Random.value * 1.5f) / radius,
                Depth = 0.7f + UnityEngine.Random.value * 0.6f,
                Bob = UnityEngine.Random.value * 6f,
                Phase = UnityEngine.Random.value * 6f,
                NextJump = Time.time + UnityEngine.Random.Range(0.3f, 4f),
            });
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime, now = Time.time;
        foreach (var s in fish)
        {
            s.Angle += s.Speed * dt;
            // Leaving pushes the circle outward and down, and stops the leaps.
            var pos = centre + away * (40f * leaving) + new Vector3(
                Mathf.Cos(s.Angle) * s.Radius, 0f, Mathf.Sin(s.Angle) * s.Radius);
            float waterline = SeaWater.Surface(pos);
            pos.y = waterline - s.Depth - 4f * leaving + Mathf.Sin(now * 1.3f + s.Bob) * 0.08f;
            // While leaving, any leap is cut off and the next one put ten seconds on, so leaps
            // never start.
            if (leaving > 0f) { s.JumpStart = 0f; s.NextJump = now + 10f; }
            var head = new Vector3(-Mathf.Sin(s.Angle), 0f, Mathf.Cos(s.Angle)) * Mathf.Sign(s.Speed);

            // A leap: an arc from below the surface to above it and back.
            float pitch = 0f;
            if (s.JumpStart <= 0f && now >= s.NextJump)
            {
                // 0.8-1.2 s long, 0.9-1.7 m clear of the surface.
                s.JumpStart = now;
                s.JumpLength = UnityEngine.Random.Range(0.8f, 1.2f);
                s.JumpHeight = UnityEngine.Random.Range(0.9f, 1.7f);
            }
            if (s.JumpStart > 0f)
            {
                float k = (now - s.JumpStart) / s.JumpLength;             // 0..1
                if (k >= 1f) { s.JumpStart = 0f; s.NextJump = now + UnityEngine.Random.Range(1.5f, 5f); }
                else
                {
                    float under = waterline - s.Depth;
                    // A parabola: at k = 0.5 the factor 4k(1-k) is 1, so the fish peaks JumpHeight
                    // above the waterline, and it is back at its depth when k reaches 1.
                    pos.y = under + 4f * k * (1f - k) * (waterline + s.JumpHeight - under);
                    pitch = Mathf.Lerp(-55f, 55f, k);                     // nose up going, down coming
                }
            }
            s.T.position = pos;
            bool above = pos.y > waterline;
            // A splash only when the fish crosses the surface, once going up and once coming down.
            if (above != s.Above)
            {
                s.Above = above;
                ShoalSplash.At(new Vector3(pos.x, waterline, pos.z));     // clearing the top / under again
            }
            if (head.sqrMagnitude > 0.0001f)
                s.T.rotation = Quaternion.LookRotation(head) * Quaternion.Euler(pitch, 0f, 0f);
            // The body swings 14 degrees either way about twelve radians a second, a tail-like
            // wiggle.
            s.Body.localRotation = Quaternion.Euler(0f, Mathf.Sin(now * 12f + s.Phase) * 14f, 0f);
        }
    }
}

// FISHING AT A SHOAL: while a shoal runs, a fish picks its float itself. The
// float must be in the water, in range and without a catch. Within Reach of
// a shoal the bite chance is the shoal's Bite or the fish's own chance,
// whichever is greater. Elsewhere it is the fish's own chance.

[HarmonyPatch(typeof(Fish), "FindFloat", new Type[] { })]
internal static class SeaShoalBite
{
    internal const float Bite = 0.35f;
    internal const float Reach = 35f;

    private static readonly AccessTools.FieldRef<Fish, float> Chance =
        AccessTools.FieldRefAccess<Fish, float>("m_baseHookChance");

    private static bool Prefix(Fish __instance, ref FishingFloat __result)
    {
        // Without a running shoal the game's own float search runs unchanged.
        if (!SeaEventClient.ShoalRuns) return true;
        __result = null;
        foreach (var f in FishingFloat.GetAllInstances())
        {
            // Floats out of the water, out of this fish's reach or already holding a catch are
            // passed over.
            if (!f.IsInWater() ||
                Vector3.Distance(__instance.transform.position, f.transform.position) > f.m_range ||
                f.GetCatch() != null) continue;
            float c = SeaEventClient.InShoal(f.transform.position, Reach)
                ? Mathf.Max(Bite, Chance(__instance))
                : Chance(__instance);
            // The first float that wins its roll is taken; if none does the fish bites nothing
            // this time.
            if (UnityEngine.Random.value < c) { __result = f; break; }
        }
        // The game's own search is always skipped while a shoal runs.
        return false;
    }
}
