using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>A donor model's skin, cooked by tools/donor_skin.py: every bone the model uses with its own
    /// rest pose, the skin veins, and the bind matrices that must not change.</summary>
    internal sealed class SkinData
    {
        internal float Height, Stand;
        internal bool Posture;
        internal Quaternion[] Sculpt;   // the pose's bone rotations
        internal string[] Names;
        internal float[] Factor;
        internal Vector3[] Offset;      // a non-top bone's position under its parent when the pose is used
        internal bool[] Top;
        internal Vector3[] Joint, Rest;
        internal Matrix4x4[] Rot;
        internal Vector3[] Pos, Nrm;
        internal Vector2[] Uv;
        internal BoneWeight[] Weights;
        internal int[] Tris;

        private static readonly Dictionary<string, SkinData> cache = new Dictionary<string, SkinData>();

        /// <summary>
        /// Results are cached by model name, including a failed load stored as null. A bad or
        /// missing skin is reported once and never retried.
        /// </summary>
        internal static SkinData Load(string model)
        {
            if (cache.TryGetValue(model, out SkinData c)) return c;
            SkinData d = null;
            try
            {
                byte[] raw = Models.Raw(model + ".skin");
                if (raw != null) d = Read(raw);
                else Host.Log.LogWarning("IT dung rig: no skin for " + model);
            }
            catch (System.Exception e) { Host.Log.LogError("IT dung rig: the skin of " + model + " is unreadable: " + e); }
            cache[model] = d;
            return d;
        }

        private static SkinData Read(byte[] raw)
        {
            using (GZipStream gz = new GZipStream(new MemoryStream(raw), CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gz))
            {
                // The file begins with an eight-byte tag, and any other tag is rejected. After
                // that, the fields must be read in exactly the order the cook wrote them.
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "TDSKIN02") throw new System.IO.InvalidDataException("not a skin");
                SkinData d = new SkinData { Height = r.ReadSingle(), Stand = r.ReadSingle() };
                d.Posture = r.ReadByte() != 0;
                int nb = r.ReadInt32();
                d.Names = new string[nb]; d.Factor = new float[nb]; d.Top = new bool[nb];
                d.Joint = new Vector3[nb]; d.Rest = new Vector3[nb]; d.Rot = new Matrix4x4[nb];
                d.Sculpt = new Quaternion[nb]; d.Offset = new Vector3[nb];
                for (int b = 0; b < nb; b++)
                {
                    d.Names[b] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    d.Factor[b] = r.ReadSingle();
                    d.Top[b] = r.ReadByte() != 0;
                    d.Joint[b] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    d.Rest[b] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    Matrix4x4 m = Matrix4x4.identity;
                    // Fills only the upper 3x3 block. The rest stays identity, so the matrix is a
                    // pure rotation.
                    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] = r.ReadSingle();   // the donor's own
                    d.Rot[b] = m;
                    Matrix4x4 s = Matrix4x4.identity;
                    for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) s[i, j] = r.ReadSingle();   // the sculpt
                    d.Sculpt[b] = s.rotation;
                    d.Offset[b] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                int nv = r.ReadInt32();
                d.Pos = new Vector3[nv]; d.Nrm = new Vector3[nv]; d.Uv = new Vector2[nv]; d.Weights = new BoneWeight[nv];
                for (int v = 0; v < nv; v++) d.Pos[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int v = 0; v < nv; v++) d.Nrm[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int v = 0; v < nv; v++) d.Uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // Four bone indices per vertex, one byte each, so at most 256 bones can be
                // addressed. The four weights follow as a separate block of floats.
                byte[] i4 = r.ReadBytes(nv * 4);
                for (int v = 0; v < nv; v++) d.Weights[v] = new BoneWeight { boneIndex0 = i4[v * 4], boneIndex1 = i4[v * 4 + 1], boneIndex2 = i4[v * 4 + 2], boneIndex3 = i4[v * 4 + 3] };
                for (int v = 0; v < nv; v++)
                {
                    BoneWeight w = d.Weights[v];
                    w.weight0 = r.ReadSingle(); w.weight1 = r.ReadSingle(); w.weight2 = r.ReadSingle(); w.weight3 = r.ReadSingle();
                    d.Weights[v] = w;
                }
                int nt = r.ReadInt32();
                d.Tris = new int[nt];
                for (int t = 0; t < nt; t++) d.Tris[t] = r.ReadInt32();
                return d;
            }
        }
    }

    /// <summary>Keeps the imported limbs where the skin was cut for: every frame the bones are put back on
    /// their rest positions (or the sculpt pose) with only the animation's own change laid over them, and
    /// any turns asked for are added on top.</summary>
    public sealed class DonorRig : MonoBehaviour
    {
        public Transform[] Bones;
        public Vector3[] LocalPos;
        public float[] Lengths;
        public Transform Node;
        public Vector3 NodePos;
        public SkinnedMeshRenderer Skin;
        public Animator Animator;
        public string Model;
        public float Stand;
        /// <summary>The body stands in the cooked sculpt pose, with the animation's changes laid over it.</summary>
        public bool Posture;
        public Quaternion[] Sculpt;     // the pose this body stands in, per bone
        /// <summary>Added to the Node's rest position every frame.</summary>
        [NonSerialized] internal Vector3 Offset;

        private Vector3[] last, anim;
        private readonly Dictionary<string, int> index = new Dictionary<string, int>();
        private Quaternion[] idleInverse, animRot, lastRot;
        private Vector3[] idlePos, animPos, lastPosition;

        /// <summary>A turn laid down on one bone, in the character's own space.</summary>
        private sealed class Pose { internal int Bone; internal Quaternion Turn; internal float Weight; }
        private readonly List<Pose> poses = new List<Pose>();

        /// <summary>The index of the named bone, or -1.</summary>
        internal int Find(string bone)
        {
            // The name lookup is built lazily on the first call and never rebuilt. Bones must be
            // set before the first Find, and when two bones share a name the later index wins.
            if (index.Count == 0 && Bones != null) for (int i = 0; i < Bones.Length; i++) index[Bones[i].name] = i;
            return index.TryGetValue(bone, out int b) ? b : -1;
        }

        internal void Turn(string bone, Vector3 euler, float weight)
        {
            int b = Find(bone);
            if (b < 0) return;
            Pose p = null;
            foreach (Pose q in poses) if (q.Bone == b) { p = q; break; }
            // A near-zero weight does not create a new entry. The list is kept in bone order so
            // parents, which come first, turn before their children.
            if (p == null) { if (weight <= 0.001f) return; p = new Pose { Bone = b }; poses.Add(p); poses.Sort((a, c) => a.Bone.CompareTo(c.Bone)); }
            p.Turn = Quaternion.Euler(euler); p.Weight = Mathf.Clamp01(weight);
        }

        /// <summary>Take every laid-down turn off, back to whatever the animation wants.</summary>
        internal void ClearTurns() => poses.Clear();

        /// <summary>Lay the clip's own motion over the posture: each limb keeps the change the animation asks of
        /// it (the attacks, the blocks) on a rest pose that does not move, with the rest pose's bind rotation
        /// (the direction that raised the sword, not the spread of the shoulder) under it.</summary>
        private void LayPosture()
        {
            // Rotation is posed as the animation's change from the first-seen rotation, laid over
            // the sculpt rotation. Position is LocalPos plus the clip's change from its first-seen
            // position.
            int n = Bones.Length;
            if (idleInverse == null)
            {
                idleInverse = new Quaternion[n]; animRot = new Quaternion[n]; lastRot = new Quaternion[n];
                idlePos = new Vector3[n]; animPos = new Vector3[n]; lastPosition = new Vector3[n];
                for (int b = 0; b < n; b++)
                {
                    if (Bones[b] == null) continue;
                    animRot[b] = Bones[b].localRotation;
                    idleInverse[b] = Quaternion.Inverse(animRot[b]);
                    lastRot[b] = Quaternion.identity;
                    animPos[b] = idlePos[b] = Bones[b].localPosition;
                    lastPosition[b] = Vector3.zero;
                }
            }
            for (int b = 0; b < n; b++)
            {
                Transform bone = Bones[b];
                if (bone == null) continue;
                Quaternion cur = bone.localRotation;
                // Compares the bone with the value written last frame. Only a real change counts
                // as new animation, so the rig's own write is not read back as motion.
                if (Quaternion.Angle(cur, lastRot[b]) > 0.02f) animRot[b] = cur;
                Quaternion posed = animRot[b] * idleInverse[b] * Sculpt[b];
                bone.localRotation = posed; lastRot[b] = posed;
                Vector3 p = bone.localPosition;
                Vector3 dp = p - lastPosition[b];
                if (dp.sqrMagnitude > 1e-10f) animPos[b] = p;
                Vector3 put = LocalPos[b] + (animPos[b] - idlePos[b]);
                bone.localPosition = put; lastPosition[b] = put;
            }
        }

        private void LateUpdate()
        {
            if (Bones == null) return;
            if (Posture && Sculpt != null && Sculpt.Length == Bones.Length) LayPosture();
            else RigKit.Restore(Bones, LocalPos, Lengths, ref last, ref anim);
            if (Node != null) Node.localPosition = NodePos + Offset;
            if (poses.Count == 0) return;
            Quaternion s = transform.rotation, sInv = Quaternion.Inverse(s);
            foreach (Pose p in poses)
            {
                if (p.Weight <= 0.001f) continue;
                Transform bone = Bones[p.Bone];
                if (bone == null) continue;
                Quaternion turn = Quaternion.Slerp(Quaternion.identity, p.Turn, p.Weight);
                // The turn is given in the character's space, so it is conjugated by the root
                // rotation and applied before the bone's world rotation.
                bone.rotation = s * turn * sInv * bone.rotation;
            }
        }
    }

    /// <summary>The shared machinery: bones into a donor's skeleton, its skin as a renderer, the level bodies out.</summary>
    internal static class RigKit
    {
        /// <summary>Everything the imported body put in the scene (materials, meshes, any captured renderer) goes
        /// when the monster goes.</summary>
        internal static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        internal static void Release()
        {
            // Destroyed objects read as null in Unity, so the list can hold objects that are
            // already gone.
            foreach (UnityEngine.Object o in Owned) if (o != null) UnityEngine.Object.Destroy(o);
            Owned.Clear();
        }

        /// <summary>Keep each bone at the position the imported limbs were cut for, plus whatever the clip
        /// moves it by from its original position.</summary>
        internal static void Restore(Transform[] bones, Vector3[] local, float[] lengths, ref Vector3[] last, ref Vector3[] anim)
        {
            if (bones == null || local == null || lengths == null || lengths.Length != local.Length) return;
            if (last == null || last.Length != local.Length) last = (Vector3[])local.Clone();
            if (anim == null || anim.Length != local.Length)
            {
                anim = new Vector3[local.Length];
                // The first-seen animated position is taken as the bone's rest divided by its
                // length factor, that is, its unscaled position. The clip's offset is measured
                // from there.
                for (int b = 0; b < local.Length; b++) anim[b] = local[b] / Mathf.Max(0.01f, lengths[b]);
            }
            for (int b = 0; b < bones.Length && b < local.Length; b++)
            {
                if (bones[b] == null) continue;
                Vector3 cur = bones[b].localPosition;
                if ((cur - last[b]).sqrMagnitude > 1e-10f) anim[b] = cur;
                // The cut position plus the clip's offset from the unscaled rest. With no
                // animation change the bone stays exactly at local[b].
                Vector3 put = local[b] + (anim[b] - local[b] / Mathf.Max(0.01f, lengths[b]));
                bones[b].localPosition = put;
                last[b] = put;
            }
        }

        /// <summary>Put the donor body's meshes on the monster skeleton and the skin on top of that, cooked by
        /// tools/donor_skin.py: the cook already bound every vertex to the bone of its own limb (up to four weights
        /// between neighbours at a joint) against the very transforms the rig has at runtime. Returns null if
        /// there is nothing to apply, in which case the monster keeps its own body.</summary>
        internal static DonorRig Apply(GameObject root, string model, Material material, List<UnityEngine.Object> owner)
        {
            SkinData data = SkinData.Load(model);
            if (data == null || material == null) return null;
            Animator anim = root.GetComponentInChildren<Animator>(true);
            if (anim == null) { Host.Log.LogWarning("IT dung rig: " + root.name + " has no Animator."); return null; }
            try
            {
                // no level effects and no LODs on the new body
                foreach (LevelEffects l in root.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(l);
                foreach (LODGroup l in root.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(l);
                Dictionary<string, Transform> bonesHere = new Dictionary<string, Transform>();
                // When names repeat, the first transform in hierarchy order wins.
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (!bonesHere.ContainsKey(t.name)) bonesHere[t.name] = t;
                int nb = data.Names.Length;
                Transform[] bones = new Transform[nb];
                for (int b = 0; b < nb; b++) if (!bonesHere.TryGetValue(data.Names[b], out bones[b])) throw new InvalidOperationException("bone " + data.Names[b] + " is missing on " + root.name);

                // The body's limbs on the monster's joints: either the sculpt pose with its offsets, or each
                // non-top bone's position scaled by its factor.
                Vector3[] local = new Vector3[nb];
                float[] len = new float[nb];
                for (int b = 0; b < nb; b++)
                {
                    if (data.Posture)
                    {
                        bones[b].localRotation = data.Sculpt[b];
                        // Offsets are in world units, so dividing by the parent's x scale turns
                        // them into local units. This assumes the parent is scaled evenly.
                        if (!data.Top[b] && bones[b].parent != null) bones[b].localPosition = data.Offset[b] / Mathf.Max(0.0001f, bones[b].parent.lossyScale.x);
                        len[b] = 1f;
                    }
                    else
                    {
                        if (!data.Top[b]) bones[b].localPosition *= data.Factor[b];
                        // The length is the scale factor applied, which Restore uses to recover
                        // the unscaled rest. Top bones are never scaled.
                        len[b] = data.Top[b] ? 1f : data.Factor[b];
                    }
                    local[b] = bones[b].localPosition;
                }

                // move the animator's node so the pelvis stands where the cook put it, then measure every bone
                Transform node = anim.transform;
                // The first top bone counts as the pelvis. The skin data is expected to hold at
                // least one, since an index of -1 would throw here and fall to the catch.
                int pelvis = Array.IndexOf(data.Top, true);
                Transform worldRoot = root.transform;
                Vector3 got = worldRoot.InverseTransformPoint(bones[pelvis].position);
                Vector3 want = (data.Posture ? data.Joint[pelvis] : data.Rest[pelvis]) - got;
                node.position += worldRoot.TransformVector(want);
                float worst = 0; string from = "";
                for (int b = 0; b < nb; b++)
                {
                    Vector3 now = worldRoot.InverseTransformPoint(bones[b].position);
                    float d = (now - (data.Posture ? data.Joint[b] : data.Rest[b])).magnitude;
                    if (d > worst) { worst = d; from = data.Names[b]; }
                }
                // Only a warning is logged. The skin is still applied, using these bones, even
                // when one is more than 5 cm out.
                if (worst > 0.05f) Host.Log.LogWarning("IT dung rig " + model + ": a bone is " + worst.ToString("0.00") + " m from where it should be (" + from + ").");

                // the binds tie the skin to the skeleton as it stands now, before anything writes them again
                Matrix4x4[] binds = new Matrix4x4[nb];
                Matrix4x4 nodeWorld = worldRoot.localToWorldMatrix;
                for (int b = 0; b < nb; b++)
                {
                    Vector3 jig = worldRoot.InverseTransformPoint(bones[b].position);       // where the donor's own bone stands
                    // In the sculpt pose the cook's vertices are already in root space. Otherwise
                    // each vertex is moved from the donor's joint space, through the donor's
                    // rotation, onto where the bone stands now.
                    binds[b] = data.Posture
                        ? bones[b].worldToLocalMatrix * nodeWorld
                        : bones[b].worldToLocalMatrix * nodeWorld * Matrix4x4.Translate(jig) * data.Rot[b] * Matrix4x4.Translate(-data.Joint[b]);
                }

                // the skin over the rig
                Mesh mesh = new Mesh { name = "IT dung skin " + model };
                mesh.vertices = data.Pos; mesh.normals = data.Nrm; mesh.uv = data.Uv;
                mesh.triangles = data.Tris; mesh.boneWeights = data.Weights; mesh.bindposes = binds;
                mesh.RecalculateBounds();
                if (owner != null) owner.Add(mesh);
                GameObject body = new GameObject("ITD_SkinBody");
                body.transform.SetParent(worldRoot, false);
                SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[pelvis];
                smr.sharedMaterial = material;
                smr.updateWhenOffscreen = true;                 // culled, a skinned mesh otherwise freezes where it is
                smr.quality = SkinQuality.Bone4;                // four bones a vertex
                smr.shadowCastingMode = ShadowCastingMode.On;
                smr.receiveShadows = true;

                // The creature's own effects go and its own meshes are hidden under the skin.
                foreach (ParticleSystem p in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer pr = p.GetComponent<ParticleSystemRenderer>();
                    // The particle system goes before its renderer, since Unity refuses to remove
                    // a renderer that a particle system still needs.
                    UnityEngine.Object.DestroyImmediate(p);
                    if (pr != null) UnityEngine.Object.DestroyImmediate(pr);
                }
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (r != smr && (r is SkinnedMeshRenderer || r is MeshRenderer)) r.enabled = false;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;   // its limbs are the skin - they move every frame

                DonorRig d = root.AddComponent<DonorRig>();
                d.Bones = bones; d.LocalPos = local; d.Lengths = len; d.Node = node;
                d.NodePos = node.localPosition; d.Skin = smr; d.Animator = anim;
                d.Model = model; d.Stand = data.Stand;
                d.Posture = data.Posture;
                d.Sculpt = data.Posture ? data.Sculpt : null;
                Host.Log.LogInfo("IT dung rig: " + model + " is on the skeleton of " + root.name + " (" + nb + " bones, " + data.Pos.Length + " vertices, stands " + data.Stand.ToString("0.00") + " m).");
                return d;
            }
            catch (Exception e)
            {
                Host.Log.LogError("IT dung rig " + model + " failed (the creature keeps the old body): " + e);
                return null;
            }
        }
    }
}
