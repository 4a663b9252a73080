/*
 * Loads a skinned serpent mesh from an embedded binary resource, builds a matching bone hierarchy
 * under a host object, and animates those bones in code every frame. WyrmMesh.Load parses the
 * resource once and caches the result. WyrmRig.Build creates the bone transforms in file order,
 * derives bindposes from them, and renders a copy of the cached mesh with a SkinnedMeshRenderer.
 * LateUpdate turns the public Flying, Speed, Roar and WaveAmount fields into a spine wave, a head
 * arch and wing flapping or folding. A Harmony postfix on Humanoid.StartAttack calls OnAttack on
 * an attached WyrmBrain when an attack starts and that brain's Air flag is set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Quests.Wyrm;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class WyrmAttackCounter
{
    /// <summary>
    /// This acts only when StartAttack returned true; the bare `b` test uses Unity's bool
    /// conversion, so a destroyed component counts as missing.
    /// </summary>
    private static void Postfix(Humanoid __instance, bool __result)
    {
        if (__result &&
            __instance.GetComponent<WyrmBrain>() is var b && b &&
            b.Air)
            b.OnAttack();
    }
}

internal sealed class WyrmMesh
{
    internal Mesh Mesh;
    internal string[] BoneNames;
    internal int[] Parents;
    internal Vector3[] BoneLocal;

    private static WyrmMesh cached;

    internal static WyrmMesh Load()
    {
        // A destroyed Mesh compares false in Unity, so the file is parsed again if the cached mesh
        // has been destroyed.
        if (cached != null && cached.Mesh) return cached;

        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("IT.QuestGeometry.B0.skin");
        if (stream == null) throw new FileNotFoundException("B0.skin is not embedded");
        using BinaryReader rd = new(stream);

        // The header is a 4-byte tag followed by the vertex, face and bone counts as little-endian
        // 32-bit ints.
        if (Encoding.ASCII.GetString(rd.ReadBytes(4)) != "RNB1") throw new InvalidDataException("B0.skin header");
        int vertexCount = rd.ReadInt32();
        int faceCount = rd.ReadInt32();
        int boneCount = rd.ReadInt32();

        WyrmMesh m = new()
        {
            BoneNames = new string[boneCount],
            Parents   = new int[boneCount],
            BoneLocal = new Vector3[boneCount]
        };
        // Each bone record holds a UTF-8 name prefixed by its byte length, a parent index
        // (negative means the visual object is the parent) and a local position.
        for (int i = 0; i < boneCount; i++)
        {
            int nb = rd.ReadInt32();
            m.BoneNames[i] = Encoding.UTF8.GetString(rd.ReadBytes(nb));
            m.Parents[i]   = rd.ReadInt32();
            m.BoneLocal[i] = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
        }

        // Vertex data comes in separate blocks: all positions, then all normals, then UVs, then
        // four bone indices per vertex, four weights per vertex, and three indices per face.
        Vector3[] v = new Vector3[vertexCount];
        Vector3[] n = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        for (int k = 0; k < vertexCount; k++) v[k]  = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
        for (int k = 0; k < vertexCount; k++) n[k]  = new Vector3(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle());
        for (int k = 0; k < vertexCount; k++) uv[k] = new Vector2(rd.ReadSingle(), rd.ReadSingle());
        int[] bi = new int[vertexCount * 4];
        for (int k = 0; k < bi.Length; k++) bi[k] = rd.ReadInt32();
        float[] bw = new float[vertexCount * 4];
        for (int k = 0; k < bw.Length; k++) bw[k] = rd.ReadSingle();
        int[] tris = new int[faceCount * 3];
        for (int k = 0; k < tris.Length; k++) tris[k] = rd.ReadInt32();

        // Influences are stored four per vertex, so vertex 2 reads bi[8..11] and bw[8..11].
        BoneWeight[] weights = new BoneWeight[vertexCount];
        for (int k = 0; k < vertexCount; k++)
            weights[k] = new BoneWeight
            {
                boneIndex0 = bi[k * 4], boneIndex1 = bi[k * 4 + 1], boneIndex2 = bi[k * 4 + 2], boneIndex3 = bi[k * 4 + 3],
                weight0    = bw[k * 4], weight1    = bw[k * 4 + 1], weight2    = bw[k * 4 + 2], weight3    = bw[k * 4 + 3]
            };

        // Exported winding is reversed; flip it.
        for (int k = 0; k < tris.Length; k += 3) (tris[k + 1], tris[k + 2]) = (tris[k + 2], tris[k + 1]);

        // Above 65000 vertices the index buffer switches to 32 bits, because 16-bit indices top
        // out at 65535.
        m.Mesh = new Mesh
        {
            name = "Brinewyrm",
            indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = v, normals = n, uv = uv, triangles = tris,
            boneWeights = weights
        };
        // The static cache is shared by every rig, and Build copies the mesh so that per-rig
        // bindposes leave it unchanged.
        cached = m;
        return m;
    }
}

internal sealed class WyrmRig : MonoBehaviour
{
    // --- driven by the brain --------------------------------------------
    public bool  Flying;
    public float Speed;
    public float Roar;       // 0..1 head back
    public float WaveAmount = 1f;   // scales the spine wave

    // --- state ----------------------------------------------------------
    private Transform   root;
    /// <summary>
    /// This follows the file's bone order, and Build treats the first bone as the root.
    /// </summary>
    private Transform[] bones;       // [0] = root, [1+i] = spine
    private int         boneCount;
    private Transform   wingL, wingR;
    /// <summary>
    /// Holds the rest Z of spine bones S0 to S15, indexed by the number in each bone's name; a
    /// spine bone with no matching name keeps 0.
    /// </summary>
    private float[]     baseZ;
    /// <summary>
    /// fold is 1 when the wings are folded and 0 when they are spread, so the wings start folded.
    /// </summary>
    private float       phase, flap, fold = 1f, roarSmooth;
    private SkinnedMeshRenderer renderer;

    private const int Spine = 16;

    internal static WyrmRig Build(GameObject host, Material material, float worldScale)
    {
        WyrmMesh m = WyrmMesh.Load();
        GameObject visual = new("IT Brinewyrm visual");
        visual.transform.SetParent(host.transform, false);
        visual.transform.localScale = Vector3.one * worldScale;

        WyrmRig rig        = visual.AddComponent<WyrmRig>();
        rig.bones          = new Transform[m.BoneNames.Length];
        rig.boneCount      = rig.bones.Length;
        rig.baseZ          = new float[Spine];

        // --- skeleton: parent-then-child order matters
        for (int i = 0; i < m.BoneNames.Length; i++)
        {
            Transform b = new GameObject(m.BoneNames[i]).transform;
            // A parent must come earlier in the file than its child, because rig.bones[parent] is
            // filled only once that bone has been created.
            b.SetParent(m.Parents[i] < 0 ? visual.transform : rig.bones[m.Parents[i]], false);
            b.localPosition = m.BoneLocal[i];
            b.localRotation = Quaternion.identity;
            rig.bones[i]    = b;
            // A name like "S3" stores its rest Z in baseZ[3]; names whose number is 16 or higher
            // are ignored.
            if (m.BoneNames[i].StartsWith("S") && int.TryParse(m.BoneNames[i].Substring(1), out int si) && si < Spine)
                rig.baseZ[si] = m.BoneLocal[i].z;
            if (m.BoneNames[i] == "WL") rig.wingL = b;
            if (m.BoneNames[i] == "WR") rig.wingR = b;
        }
        rig.root = rig.bones[0];

        // --- skin: bindposes derived from the built skeleton
        Matrix4x4[] bindposes = new Matrix4x4[rig.bones.Length];
        // Each bindpose maps mesh space into its bone's space at the rest pose, so the untouched
        // skeleton renders the mesh without deformation.
        for (int i = 0; i < rig.bones.Length; i++)
            bindposes[i] = rig.bones[i].worldToLocalMatrix * visual.transform.localToWorldMatrix;

        Mesh mesh = UnityEngine.Object.Instantiate(m.Mesh);
        mesh.bindposes = bindposes;

        SkinnedMeshRenderer smr = visual.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh         = mesh;
        smr.bones              = rig.bones;
        smr.rootBone           = rig.root;
        smr.sharedMaterial     = material;
        // The bones move in code, so the bounds are recomputed even when the renderer is off
        // screen.
        smr.updateWhenOffscreen = true;
        smr.shadowCastingMode  = ShadowCastingMode.On;
        smr.receiveShadows     = true;
        rig.renderer           = smr;
        return rig;
    }

    // --- locomotion -----------------------------------------------------

    private void LateUpdate()
    {
        // Skips rigs that were not set up through Build.
        if (bones == null) return;
        float dt = Time.deltaTime;

        // At a rate of 2.2 per second, a full fold or unfold takes about 0.45 s.
        fold = Mathf.MoveTowards(fold, Flying ? 0f : 1f, dt * 2.2f);
        roarSmooth = Mathf.MoveTowards(roarSmooth, Roar, dt * 3f);
        // The wave speeds up with Speed: at Speed 6 the phase advances 1.2 + 2.1 = 3.3 per second,
        // and the clamp caps this at 5.4.
        phase += dt * (1.2f + Mathf.Clamp(Speed, 0f, 12f) * 0.35f);

        // On the ground at Speed 3 with WaveAmount 1, the amplitude is 0.9 × Lerp(0.5, 1, 0.5) =
        // 0.675.
        float amp = (Flying ? 0.25f : 0.9f) * WaveAmount * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Speed / 6f));

        for (int i = 0; i < Spine; i++)
        {
            float z = baseZ[i];
            // end falls from 1 at z = 0 to 0 at the last spine bone, so the wave fades out toward
            // the head end.
            float end = 1f - Mathf.Clamp01(z / Mathf.Max(baseZ[Spine - 1], 0.01f));
            float sx = amp * end * Mathf.Sin(phase * 2.2f - z * 0.55f);
            // dSx is the negated slope of sx along z, with end treated as constant, so Atan(-dSx)
            // turns each bone to follow the curve.
            float dSx = amp * end * 0.55f * Mathf.Cos(phase * 2.2f - z * 0.55f);
            Transform b = bones[1 + i];
            // the roar arches her spine: raise and pitch the head end only
            float lift = 0f;
            if (roarSmooth > 0f)
            {
                // headness stays 0 until 55% of the spine length and reaches 1 at the last bone;
                // at 77.5% it is 0.5, which gives a lift of 0.4 × roarSmooth.
                float headness = Mathf.Clamp01((z / baseZ[Spine - 1] - 0.55f) / 0.45f);
                lift = headness * headness * roarSmooth * 1.6f;
            }
            b.localPosition = new Vector3(sx, lift, z);
            // The pitch starts halfway along the spine and grows to 18 degrees at the last bone at
            // full roar.
            b.localRotation = Quaternion.Euler(-roarSmooth * 18f * Mathf.Clamp01((z / baseZ[Spine - 1] - 0.5f) * 2f),
                Mathf.Atan(-dSx) * Mathf.Rad2Deg, 0f);
        }

        // The flap phase advances only while flying, and beat is 0 otherwise.
        flap += dt * (Flying ? 5.5f : 0f);
        float beat = Flying ? Mathf.Sin(flap) * 28f : 0f;
        float spread = 88f * fold;
        float cant = -50f * fold;
        // Folded wings shrink to half size.
        float squeeze = Mathf.Lerp(1f, 0.5f, fold);   // narrower span folded
        if (wingL)
        {
            // The rightmost rotation applies first: spread yaw, then cant, then the beat roll; the
            // right wing mirrors this with the yaw and roll negated.
            wingL.localRotation = Quaternion.Euler(0f, 0f, -beat) * Quaternion.Euler(cant, 0f, 0f) * Quaternion.Euler(0f, -spread, 0f);
            wingL.localScale = Vector3.one * squeeze;
        }
        if (wingR)
        {
            wingR.localRotation = Quaternion.Euler(0f, 0f, beat) * Quaternion.Euler(cant, 0f, 0f) * Quaternion.Euler(0f, spread, 0f);
            wingR.localScale = Vector3.one * squeeze;
        }
    }

    internal void SetVisible(bool visible)
    {
        // Only drawing is switched off; LateUpdate keeps moving the bones.
        if (renderer) renderer.enabled = visible;
    }
}
