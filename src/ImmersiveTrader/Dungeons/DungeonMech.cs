using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace ObriNia.Dungeons;

#if ITD_TWIN // RoomState: the ObriNia.Dungeons copy is built
// The machinery's shared toolkit: a networked room state with a reset epoch, the level-info
// vocabulary, hover-prompt bodies, carried-reagent detection and a vertex-weighted limb rig.

internal sealed class RoomState
{
    internal readonly ZNetView View;
    internal RoomState(ZNetView view) { View = view; }

    internal bool Valid => View != null && View.IsValid();
    private ZDO Z => View.GetZDO();

    /// A dungeon reset bumps this; every switch state and timer recorded under an older epoch is
    /// simply absent from the new one.
    internal int Epoch => Valid ? Z.GetInt("tdm_epoch", 0) : 0;
    /// <summary>
    /// The room's level is kept within 1 to 4 whatever the stored value is, and it reads as 2 while
    /// the view is invalid or the key is unset.
    /// </summary>
    internal int Level => Valid ? Mathf.Clamp(Z.GetInt("tdr_level", 2), 1, 4) : 2;

    /// "tdm<epoch>_<id>_<what>"
    internal string K(string id, string what) => "tdm" + Epoch + "_" + id + "_" + what;

    /// <summary>
    /// Every read falls back to the given default while the view is invalid, so callers can read
    /// before the room is networked without any checks.
    /// </summary>
    internal int GetInt(string key, int fallback = 0) => Valid ? Z.GetInt(key, fallback) : fallback;
    internal long GetLong(string key, long fallback = 0) => Valid ? Z.GetLong(key, fallback) : fallback;
    internal float GetFloat(string key, float fallback = 0f) => Valid ? Z.GetFloat(key, fallback) : fallback;
    internal string GetString(string key, string fallback = "") => Valid ? Z.GetString(key, fallback) : fallback;

    // Writes claim ownership of the room's object before they are made.
    private bool Own() { if (!Valid) return false; if (!View.IsOwner()) View.ClaimOwnership(); return true; }
    internal void Set(string key, int value) { if (Own()) Z.Set(key, value); }
    internal void Set(string key, long value) { if (Own()) Z.Set(key, value); }
    internal void Set(string key, float value) { if (Own()) Z.Set(key, value); }
    internal void Set(string key, string value) { if (Own()) Z.Set(key, value); }

    /// Server-synchronised clock, so a timed action set here reads the same everywhere.
    internal static long Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
    internal static double Since(long ticks)
    {
        // An unset timestamp (zero) or a missing network reads as a very long time ago, so any
        // "happened recently" test is false.
        if (ticks == 0 || ZNet.instance == null) return 1e9;
        return (ZNet.instance.GetTime() - new System.DateTime(ticks)).TotalSeconds;
    }

    /// <summary>
    /// Bumping the epoch changes the prefix that K builds, so every key written under the old epoch
    /// is orphaned rather than deleted. For example, "tdm3_gate_lvs" becomes unreachable once K
    /// starts producing "tdm4_gate_lvs".
    /// </summary>
    internal void Reset() { if (Own()) Z.Set("tdm_epoch", Epoch + 1); }
}
#endif

/// Mechanism descriptors: comma-separated keys, each optionally followed by "=value". Keys are
/// matched without regard to case.
internal static class Info
{
    internal static Dictionary<string, string> Parse(string info)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(info)) return d;
        foreach (var part in info.Split(','))
        {
            string p = part.Trim();
            if (p.Length == 0) continue;
            // Only the first '=' splits a part, so "a=b=c" gives key "a" with value "b=c". A
            // repeated key keeps the last value seen.
            int eq = p.IndexOf('=');
            // A bare key is stored with an empty value, so a caller can test for presence with
            // ContainsKey or with Str(...) != "".
            if (eq < 0) d[p] = "";
            else d[p.Substring(0, eq).Trim()] = p.Substring(eq + 1).Trim();
        }
        return d;
    }

    internal static string Str(Dictionary<string, string> d, string key, string fallback = "")
        => d.TryGetValue(key, out string v) ? v : fallback;
    /// <summary>
    /// Numbers are parsed in the invariant culture, so "1.5" reads the same on every locale. An
    /// unparsable value gives the fallback, just as a missing key does.
    /// </summary>
    internal static float Num(Dictionary<string, string> d, string key, float fallback = 0f)
        => d.TryGetValue(key, out string v) && float.TryParse(v, NumberStyles.Float,
            CultureInfo.InvariantCulture, out float f) ? f : fallback;
}

/// A hover prompt. Holds are ignored, so a held key never triggers the action again.
public sealed class Use : MonoBehaviour, Hoverable, Interactable
{
    internal System.Func<string> Text;
    internal System.Func<Humanoid, bool> OnUse;
    internal System.Func<Humanoid, ItemDrop.ItemData, bool> OnItem;
    public string Title = "";

    public string GetHoverName() => Title;
    public float GetHoverOffset() => 0f;
    public string GetHoverText()
    {
        string body = Text != null ? Text() : "";
        // An empty body suppresses the whole prompt, which lets a Text delegate hide the prompt by
        // returning "".
        if (body.Length == 0) return "";
        return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + body);
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Returning false when the key is held means a held key never fires the action more than
        // once.
        if (hold || OnUse == null) return false;
        return OnUse(user);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => OnItem != null && OnItem(user, item);

    internal static Use Make(Transform parent, string title, Vector3 localPosition, Vector3 size,
        System.Func<string> text, System.Func<Humanoid, bool> onUse,
        System.Func<Humanoid, ItemDrop.ItemData, bool> onItem = null)
    {
        var go = Scenery.Body("Use_" + title, parent, localPosition, size, "piece_nonsolid");
        return On(go, title, text, onUse, onItem);
    }

    /// The prompt on an already-built body.
    internal static Use On(GameObject go, string title, System.Func<string> text,
        System.Func<Humanoid, bool> onUse, System.Func<Humanoid, ItemDrop.ItemData, bool> onItem = null)
    {
        var u = go.AddComponent<Use>();
        u.Title = title;
        u.Text = text;
        u.OnUse = onUse;
        u.OnItem = onItem;
        return u;
    }

    /// The carried item whose drop prefab has this name, or null.
    internal static ItemDrop.ItemData Carried(Humanoid user, string prefab)
    {
        if (user == null || string.IsNullOrEmpty(prefab)) return null;
        foreach (var it in user.GetInventory().GetAllItems())
            if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == prefab) return it;
        return null;
    }
}

#if ITD_TWIN // Lever, LimbRig: the ObriNia.Dungeons copies are built
/// A lever on a wall or floor. A spring lever is thrown and falls back on its own; any other
/// lever toggles. Its position lives in the room state.
public sealed class Lever : MonoBehaviour
{
    internal RoomState State;
    internal string Id = "";

    private Transform arm;
    private bool floor;
    private bool spring;                                     // throw it, it falls back on its own
    private float shown = float.NaN;
    private float lastGoal = float.NaN;

    private const float WallUp = 40f, WallDown = 140f;
    private const float FloorBack = -35f, FloorForward = 35f;

    internal static Lever Make(Transform parent, string model, Vector3 localPosition, Vector3 outward,
        RoomState state, string id, string title, System.Func<string> text, System.Func<Humanoid, bool> action)
    {
        // The facing is flattened onto the ground plane so the lever always stands upright. A
        // facing that is nearly vertical or zero falls back to world forward, because normalizing
        // it would produce NaN.
        outward = new Vector3(outward.x, 0f, outward.z);
        outward = outward.sqrMagnitude < 0.0001f ? Vector3.forward : outward.normalized;

        var go = new GameObject("Lever_" + id);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localRotation = Quaternion.LookRotation(outward, Vector3.up);
        var l = go.AddComponent<Lever>();
        l.State = state;
        l.Id = id;
        l.floor = model == "floor";
        // Only these model names make a spring lever. Every other name, including "floor" and
        // "wall", makes a toggle.
        l.spring = model == "pull" || model == "lever_a" || model == "lever_b" || model == "throttle";
        l.Build();

        Use.Make(go.transform, title, l.floor ? new Vector3(0f, 0.65f, 0f) : new Vector3(0f, 0f, 0.35f),
            l.floor ? new Vector3(0.9f, 1.3f, 0.9f) : new Vector3(0.8f, 1.1f, 0.7f), text, (Humanoid user) =>
            {
                // The lever records a throw only when the action accepts it. A refused action
                // leaves the room state untouched.
                if (!action(user)) return false;
                l.Moved();
                return true;
            });
        return l;
    }

    /// A lever whose handle shows where a volume actually is: forward while it is flooded,
    /// back once it is dry.
    internal static Lever MakeFlood(Transform parent, Vector3 localPosition, Quaternion localRotation,
        FloodVolume flood, string label)
    {
        Vector3 outward = localRotation * Vector3.forward;
        var l = Make(parent, "wall", localPosition, outward, null, "flood", Host.T("Flood lever"),
            () => flood == null ? "" : flood.Target > 0.5f
                ? Host.F("Drain {0}", Host.T(label)) : Host.F("Flood {0}", Host.T(label)),
            user => { if (flood != null) flood.Request(flood.Target > 0.5f ? 0f : 1f, 0f); return true; });
        // Setting Drive makes Moved write nothing, so the handle follows the flood volume's target
        // and never the room state.
        l.Drive = () => flood != null && flood.Target > 0.5f ? 1f : 0f;
        return l;
    }

    /// When set, the handle follows this instead of the room state.
    internal System.Func<float> Drive;

    private void Build()
    {
        var axle = new GameObject("Axle").transform;
        axle.SetParent(transform, false);

        float handle;
        if (floor)
        {
            Scenery.Decor("StoneKit_int_floor_2x2", transform, new Vector3(0f, 0.17f, 0f),
                Quaternion.identity, new Vector3(0.36f, 0.34f, 0.3f));
            Scenery.Decor("woodiron_beam", transform, new Vector3(0f, 0.42f, 0f),
                Quaternion.identity, new Vector3(0.36f, 0.6f, 0.6f));
            axle.localPosition = new Vector3(0f, 0.42f, 0f);
            handle = 1.05f;
        }
        else
        {
            // A plate on the wall with the handle's mount at its face.
            Scenery.Decor("iron_wall_1x1", transform, new Vector3(0f, -0.3f, 0.03f),
                Quaternion.identity, new Vector3(0.42f, 0.55f, 1f));
            Scenery.Decor("woodiron_beam", transform, new Vector3(0f, 0f, 0.12f),
                Quaternion.identity, new Vector3(0.22f, 0.6f, 0.6f));
            axle.localPosition = new Vector3(0f, 0f, 0.14f);
            handle = 0.8f;
        }
        arm = axle;

        var pole = Scenery.Decor("woodiron_pole", axle, new Vector3(0f, handle / 2f, 0f),
            Quaternion.identity, new Vector3(0.5f, handle / 2.01f, 0.5f));
        // Without the pole prefab, a plain box stands in for the handle.
        if (pole == null)
            Scenery.Box("Handle", axle, new Vector3(0f, handle / 2f, 0f),
                new Vector3(0.12f, handle, 0.12f), "piece_nonsolid", false);
        Scenery.Decor("woodiron_beam", axle, new Vector3(0f, handle, 0f),
            Quaternion.identity, new Vector3(0.14f, 0.45f, 0.45f));
    }

    private void Moved()
    {
        // A driven lever, or one with no valid room state, stores nothing. Its handle then shows
        // whatever Goal reports.
        if (State == null || !State.Valid || Drive != null) return;
        // A spring lever records only the time it was thrown. Goal treats it as thrown for 0.45 s
        // after that time, and then it falls back.
        if (spring) State.Set(State.K(Id, "lvt"), RoomState.Now());
        else State.Set(State.K(Id, "lvs"), 1 - State.GetInt(State.K(Id, "lvs"), 0));
    }

    private float Goal()
    {
        if (Drive != null) return Drive();
        if (State == null || !State.Valid) return 0f;
        return spring
            ? (RoomState.Since(State.GetLong(State.K(Id, "lvt"))) < 0.45 ? 1f : 0f)
            : (State.GetInt(State.K(Id, "lvs")) == 1 ? 1f : 0f);
    }

    private void Update()
    {
        if (arm == null) return;
        float goal = Goal();
        // On the first frame the handle snaps to its goal, so a lever loaded mid-state does not
        // swing or sound.
        if (float.IsNaN(shown)) shown = goal;
        // The sound skips the first frame. A spring lever sounds only when it is thrown, not when
        // it falls back.
        if (!float.IsNaN(lastGoal) && goal != lastGoal && (!spring || goal > lastGoal))
            Fx.Play("sfx_build_hammer_metal", transform.position, Quaternion.identity, 3, 1f);
        lastGoal = goal;
        // A spring lever travels its full arc in about 1/6 s and a toggle lever in about 1/3 s.
        shown = Mathf.MoveTowards(shown, goal, (spring ? 6f : 3f) * Time.deltaTime);
        // Ease at both ends so the handle lands without a jolt; floor and wall levers swing
        // through their own arcs about the horizontal axis.
        float eased = Mathf.SmoothStep(0f, 1f, shown);
        float angle = floor ? Mathf.Lerp(FloorBack, FloorForward, eased)
                            : Mathf.Lerp(WallUp, WallDown, eased);
        arm.localRotation = Quaternion.AngleAxis(angle, Vector3.right);
    }
}

/// A vertex-weighted limb rig over a body mesh, read from a "<model>.limbs" resource: legs, arms
/// and the blade swing about their own pivots.
internal sealed class LimbRig
{
    internal const int LegL = 0, LegR = 1, ArmL = 2, ArmR = 3, Blade = 4, Count = 5;

    /// <summary>
    /// The blade is posed before the legs and arms. Rotations stack on vertices weighted to more
    /// than one limb, so changing this order changes the pose.
    /// </summary>
    private static readonly int[] Order = { 4, 0, 1, 2, 3 };

    private static readonly System.Collections.Generic.Dictionary<string, Vector3[]> cachedPivots = new System.Collections.Generic.Dictionary<string, Vector3[]>();
    private static readonly System.Collections.Generic.Dictionary<string, int[][]> cachedIndices = new System.Collections.Generic.Dictionary<string, int[][]>();
    private static readonly System.Collections.Generic.Dictionary<string, float[][]> cachedWeights = new System.Collections.Generic.Dictionary<string, float[][]>();

    internal static LimbRig Make(string model, Mesh shared)
    {
        try
        {
            if (shared == null) return null;

            Vector3[] pivots;
            int[][] indices;
            float[][] weights;

            if (!cachedPivots.TryGetValue(model, out pivots))
            {
                var raw = Models.Raw(model + ".limbs");
                // A missing resource is cached as null, so later calls for this model return null
                // without reading the resource again.
                if (raw == null) { cachedPivots[model] = null; return null; }

                pivots = new Vector3[Count];
                indices = new int[Count][];
                weights = new float[Count][];

                using (var z = new System.IO.Compression.GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
                using (var r = new BinaryReader(z))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "LMB1") throw new Exception("not a limbs file");
                    int count = r.ReadInt32();
                    int limbs = r.ReadInt32();
                    // The weight table holds one byte per mesh vertex for each limb, so any
                    // mismatch with the mesh or the limb count rejects the file.
                    if (count != shared.vertexCount || limbs != Count)
                        throw new Exception("the limbs do not fit the mesh (" + count + " / " + shared.vertexCount + ")");

                    for (int i = 0; i < Count; i++) pivots[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int i = 0; i < Count; i++)
                    {
                        var weight = r.ReadBytes(count);
                        var ix = new System.Collections.Generic.List<int>();
                        var wt = new System.Collections.Generic.List<float>();
                        // Weights of 4 or less are dropped, which keeps only vertices that a limb
                        // visibly moves. A byte of 255 gives a weight of 1.
                        for (int v = 0; v < count; v++) if (weight[v] > 4) { ix.Add(v); wt.Add(weight[v] / 255f); }
                        indices[i] = ix.ToArray();
                        weights[i] = wt.ToArray();
                    }
                }

                // The cache is filled only after a successful read. A read that throws leaves
                // nothing cached, so the next call tries again.
                cachedPivots[model] = pivots;
                cachedIndices[model] = indices;
                cachedWeights[model] = weights;
            }
            else
            {
                if (pivots == null) return null;
                indices = cachedIndices[model];
                weights = cachedWeights[model];
            }

            return new LimbRig(shared, pivots, indices, weights);
        }
        catch (Exception ex)
        {
            Host.Log.LogWarning("IT dung limbs of " + model + ": " + ex.Message);
            return null;
        }
    }

    // The body's own copy of the mesh, posed in place.
    private readonly Vector3[] pivots = new Vector3[Count];
    private readonly int[][] indices = new int[Count][];
    private readonly float[][] weights = new float[Count][];
    private readonly Vector3[] bindVertices;
    private readonly Vector3[] bindNormals;
    private readonly Vector3[] vertices;
    private readonly Vector3[] normals;
    private readonly Mesh mesh;
    private readonly float[] last = new float[Count];
    private bool posed;

    private LimbRig(Mesh shared, Vector3[] piv, int[][] idx, float[][] wts)
    {
        // Each rig poses its own copy of the mesh, because editing the shared mesh would pose
        // every body that uses it.
        mesh = UnityEngine.Object.Instantiate(shared);
        mesh.name = shared.name + " (limbs)";
        mesh.MarkDynamic();
        bindVertices = shared.vertices;
        bindNormals = shared.normals;
        vertices = new Vector3[bindVertices.Length];
        normals = new Vector3[bindNormals.Length];

        Array.Copy(piv, pivots, Count);
        for (int i = 0; i < Count; i++) { indices[i] = idx[i]; weights[i] = wts[i]; }
    }

    internal Mesh Mesh => mesh;

    /// Angles in degrees; a pose within half a degree of the last one is skipped.
    internal void Pose(float legL, float legR, float armL, float armR, float blade)
    {
        var goal = new[] { legL, legR, armL, armR, blade };
        if (posed)
        {
            bool same = true;
            for (int i = 0; i < Count; i++) if (Mathf.Abs(goal[i] - last[i]) > 0.5f) { same = false; break; }
            if (same) return;
        }
        posed = true;
        Array.Copy(goal, last, Count);
        // Every pose starts again from the bind pose, so rotations never build up from one frame
        // to the next.
        Array.Copy(bindVertices, vertices, vertices.Length);
        Array.Copy(bindNormals, normals, normals.Length);

        foreach (int i in Order)
        {
            // A limb within 0.05° of rest is skipped as a cheap no-op.
            if (Mathf.Abs(goal[i]) < 0.05f) continue;
            // The rotation is about the local X axis through the limb's pivot, so only y and z
            // change. The weight blends each vertex between its rest and its rotated position.
            float a = -goal[i] * Mathf.Deg2Rad;
            float c = Mathf.Cos(a);
            float s = Mathf.Sin(a);
            Vector3 piv = pivots[i];
            int[] ix = indices[i];
            float[] wt = weights[i];
            for (int k = 0; k < ix.Length; k++)
            {
                int v = ix[k];
                Vector3 x = vertices[v];
                float dy = x.y - piv.y, dz = x.z - piv.z;
                float ny = dy * c - dz * s + piv.y;
                float nz = dy * s + dz * c + piv.z;
                float w = wt[k];
                vertices[v].y += w * (ny - x.y);
                vertices[v].z += w * (nz - x.z);

                Vector3 n = normals[v];
                float nyy = n.y * c - n.z * s;
                float nzz = n.y * s + n.z * c;
                normals[v].y += w * (nyy - n.y);
                normals[v].z += w * (nzz - n.z);
            }
        }
        mesh.vertices = vertices;
        // Blending normals by weight shortens them, so they are normalized again before upload.
        for (int v = 0; v < normals.Length; v++) normals[v].Normalize();
        mesh.normals = normals;
        // The bounds are recalculated because the posed limbs can reach outside the bind-pose
        // bounds.
        mesh.RecalculateBounds();
    }

    internal void Destroy() { if (mesh != null) UnityEngine.Object.Destroy(mesh); }
}
#endif
