using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Drives a creature's skeleton that carries a fitted skin: keeps the fitted bone positions under the clip,
    /// holds the feet on the ground and lays weighted turns on single bones.
    /// </summary>
    public sealed class DonorRig : UnityEngine.MonoBehaviour
    {
        public Transform[] Bones;
        public Vector3[] LocalPos;
        public float[] Lengths;
        public bool[] TopBone;

        /// <summary>Hold the feet on the ground.</summary>
        public bool GroundLock;
        /// <summary>Indices of the foot bones in <see cref="Bones"/>.</summary>
        public int[] FootBones;
        /// <summary>Resting height of each of these feet in the creature's own space.</summary>
        public float[] FootRest;
        /// <summary>How far the body is shifted to hold the feet - easing in and out.</summary>
        private float snap;
        /// <summary>How far the lowest foot stands over its resting position, for <see cref="LockInfo"/>.</summary>
        private float lowest;
        private Character owner;
        /// <summary>The animator's node - the shift above is applied to it.</summary>
        public Transform Node;
        public Vector3 NodePos;
        /// <summary>The skinned body put on the skeleton.</summary>
        public SkinnedMeshRenderer Skin;
        /// <summary>The creature's animator.</summary>
        public Animator Animator;
        public string Model;
        public float Stand;
        /// <summary>Scale for the own movement of the top bones.</summary>
        public float MotionScale = 1f;
        /// <summary>Whether the rig is laid in its sculpted rest pose.</summary>
        public bool Posture;
        public Quaternion[] Sculpt;

        /// <summary>An extra offset added to the node's position.</summary>
        [NonSerialized] internal Vector3 Offset;

        /// <summary>What the ground lock is doing right now - whether it is on and how far the lowest foot stands, in plain words.</summary>
        internal string LockInfo()
        {
            if (!GroundLock) return "ground lock off";
            return "ground lock on: the body is shifted " + snap.ToString("0.00") +
                " m, the lowest foot is " + lowest.ToString("0.00") + " m above where it stands at rest";
        }

        /// <summary>Holds the feet on the ground on top of the clip while the creature stands on the ground.</summary>
        private void KeepFeetOnGround()
        {
            if (!GroundLock || FootBones == null || FootBones.Length == 0 || Node == null) return;
            if (owner == null) owner = GetComponent<Character>();
            if (owner == null || owner.IsDead()) return;
            float drop = float.MaxValue;
            for (int i = 0; i < FootBones.Length; i++)
            {
                Transform foot = Bones[FootBones[i]];
                if (foot == null) continue;
                // Height of the foot in the creature's own space, minus its resting height. The
                // smallest value over all feet is the one the lock follows. FootRest must be at
                // least as long as FootBones.
                float y = transform.InverseTransformPoint(foot.position).y - FootRest[i];
                if (y < drop) drop = y;
            }
            // Every foot bone was null, so there is nothing to hold and the shift stays as it is.
            if (drop == float.MaxValue) return;
            lowest = drop;
            float dt = Time.deltaTime;
            // Off the ground the shift eases back to zero at 2 m per second instead of following
            // the feet.
            if (!owner.IsOnGround()) snap = Mathf.MoveTowards(snap, 0f, dt * 2f);
            else
            {
                // a smaller dead zone while attacking
                float deadZone = owner.InAttack() ? 3f / 100f : 15f / 100f;
                // a foot within the dead zone adds nothing - only one that stands further off its place
                float error = Mathf.Abs(drop) <= deadZone ? 0f : drop - Mathf.Sign(drop) * deadZone;
                // Eases the shift against the foot error by the fraction 1 - e^(-20·dt), so the
                // rate does not depend on frame rate: at 60 fps about 28% of the error is taken
                // per frame. The shift is kept between 3 m down and 1 m up.
                snap = Mathf.Clamp(snap - error * (1f - Mathf.Exp(-20f * dt)), -3f, 1f);
            }
            Node.localPosition = NodePos + Offset + Vector3.up * snap;
        }

        private readonly Dictionary<string, int> index = new Dictionary<string, int>();
        private readonly List<Pose> poses = new List<Pose>();

        internal int Find(string bone)
        {
            // The name table is built on the first lookup and never rebuilt. With duplicate bone
            // names, the later index wins. Bones must not hold null here.
            if (index.Count == 0 && Bones != null)
                for (int i = 0; i < Bones.Length; i++) index[Bones[i].name] = i;
            int found;
            return index.TryGetValue(bone, out found) ? found : -1;
        }

        internal void Turn(string bone, Vector3 euler, float weight = 1f)
        {
            int at = Find(bone);
            if (at < 0) return;
            Pose current = null;
            foreach (Pose pose in poses) if (pose.Bone == at) { current = pose; break; }
            if (current == null)
            {
                // A weight this small for a bone without a turn adds no entry. An existing entry
                // is kept and only updated, even to a weight of zero.
                if (weight <= 0.001f) return; // nothing to stop doing
                current = new Pose { Bone = at };
                poses.Add(current);
                // Kept sorted by bone index, so parent bones, when they come before their
                // children, are turned first.
                poses.Sort((a, b) => a.Bone.CompareTo(b.Bone));
            }
            current.Turn = Quaternion.Euler(euler);
            current.Weight = Mathf.Clamp01(weight);
        }

        internal void ClearTurns() { poses.Clear(); }

        /// <summary>Lays the sculpted rest pose under what the clip plays.</summary>
        private void LayPosture()
        {
            int count = Bones.Length;
            // On the first call the clip's current pose is taken as its idle pose, so LayPosture
            // must first run while the clip is playing that pose.
            if (idleInverse == null)
            {
                idleInverse = new Quaternion[count];
                animRot = new Quaternion[count];
                lastRot = new Quaternion[count];
                idlePos = new Vector3[count];
                animPos = new Vector3[count];
                lastPosition = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    if (Bones[i] == null) continue;
                    animRot[i] = Bones[i].localRotation;
                    idleInverse[i] = Quaternion.Inverse(animRot[i]);
                    lastRot[i] = Quaternion.identity;
                    idlePos[i] = animPos[i] = Bones[i].localPosition;
                    lastPosition[i] = Vector3.zero;
                }
            }
            for (int i = 0; i < count; i++)
            {
                Transform bone = Bones[i];
                if (bone == null) continue;
                Quaternion current = bone.localRotation;
                // A rotation that differs from the value last set by more than 0.02 degrees came
                // from the clip this frame. Otherwise the clip left the bone alone, and the last
                // clip rotation is reused, so the sculpt is not stacked onto itself.
                if (Quaternion.Angle(current, lastRot[i]) > 0.02f) animRot[i] = current;
                // Takes the clip's change from the first pose it showed and lays it over the
                // sculpted rotation.
                Quaternion laid = animRot[i] * idleInverse[i] * Sculpt[i];
                bone.localRotation = laid;
                lastRot[i] = laid;
                Vector3 position = bone.localPosition;
                // The same test for positions: only a real change counts as new clip motion, so
                // the fitted offset is not added twice.
                if ((position - lastPosition[i]).sqrMagnitude > 1e-10f) animPos[i] = position;
                // The bone keeps its fitted position plus the clip's movement away from the first
                // position it showed.
                Vector3 target = LocalPos[i] + (animPos[i] - idlePos[i]);
                bone.localPosition = target;
                lastPosition[i] = target;
            }
        }

        private Vector3[] last;
        private Vector3[] anim;

        // the first pose seen from the clip, the latest one and the values last set - for the sculpted rig
        private Quaternion[] idleInverse;
        private Quaternion[] animRot;
        private Quaternion[] lastRot;
        private Vector3[] idlePos;
        private Vector3[] animPos;
        private Vector3[] lastPosition;

        private void LateUpdate()
        {
            if (Bones == null) return;
            // The sculpted path is taken only when there is one rotation for every bone. Otherwise
            // the plain fit is kept.
            if (Posture && Sculpt != null && Sculpt.Length == Bones.Length) LayPosture();
            else RigKit.Restore(Bones, LocalPos, Lengths, ref last, ref anim, TopBone, MotionScale);
            // place the node with its offset and the current ground shift
            if (Node != null) Node.localPosition = NodePos + Offset + Vector3.up * snap;
            // after the clip and the sizes, once nothing else will move the skeleton
            KeepFeetOnGround();
            // Turns are laid last, after the ground shift, so they are not overwritten by the clip
            // or by the fitted positions.
            if (poses.Count == 0) return;
            Quaternion world = transform.rotation;
            Quaternion back = Quaternion.Inverse(world);
            foreach (Pose pose in poses)
            {
                if (pose.Weight <= 0.001f) continue;
                Transform bone = Bones[pose.Bone];
                if (bone == null) continue;
                Quaternion turn = Quaternion.Slerp(Quaternion.identity, pose.Turn, pose.Weight);
                // Turns the bone about axes given in the creature's space: the turn is moved into
                // world space by the creature's rotation and laid on top of the bone's world
                // rotation, scaled by the weight with a slerp.
                bone.rotation = world * turn * back * bone.rotation;
            }
        }

        private sealed class Pose
        {
            internal int Bone;
            internal Quaternion Turn;
            internal float Weight;
        }
    }

    internal static class RigKit
    {
        /// <summary>Destroys everything the rigs have brought to life.</summary>
        internal static void Release()
        {
            // Destroys every object still alive in the list, then empties it, so a second call
            // does nothing.
            foreach (UnityEngine.Object owned in Owned) if (owned != null) UnityEngine.Object.Destroy(owned);
            Owned.Clear();
        }

        /// <summary>Puts the bones the clip plays on back where this armature is resting.</summary>
        internal static void Restore(Transform[] bones, Vector3[] local, float[] lengths, ref Vector3[] last, ref Vector3[] anim, bool[] top = null, float motion = 1f)
        {
            // Does nothing when the arrays are missing or the lengths do not match the rest
            // positions. Bones may be shorter than the rest array, and the loop stops at the
            // shorter one.
            if (bones == null || local == null || lengths == null || lengths.Length != local.Length) return;
            if (last == null || last.Length != local.Length)
            {
                last = (Vector3[])local.Clone();
            }
            if (anim == null || anim.Length != local.Length)
            {
                anim = new Vector3[local.Length];
                // The starting clip position is the rest offset divided by the bone's length
                // factor, which is the unscaled position before the fit. Lengths below 0.01 are
                // raised to 0.01 so nothing divides by zero.
                for (int i = 0; i < local.Length; i++) anim[i] = local[i] / Mathf.Max(0.01f, lengths[i]);
            }
            for (int i = 0; i < bones.Length && i < local.Length; i++)
            {
                if (bones[i] == null) continue;
                Vector3 current = bones[i].localPosition;
                // A position that differs from the one last set came from the clip. Otherwise the
                // clip left the bone alone, and the stored clip position is used again.
                if ((current - last[i]).sqrMagnitude > 1e-10f) anim[i] = current;
                Vector3 rest = local[i] / Mathf.Max(0.01f, lengths[i]);
                // the own movement of the top bones is scaled by motion
                Vector3 motionDelta = anim[i] - rest;
                // Only the top bones have their own clip motion scaled. Every other bone gets the
                // clip's change added unscaled to its fitted rest.
                if (top != null && i < top.Length && top[i]) motionDelta *= motion;
                Vector3 target = local[i] + motionDelta;
                bones[i].localPosition = target;
                last[i] = target;
            }
        }

        /// <returns>The new component, or <c>null</c> if the body cannot be put on the skeleton.</returns>
        internal static DonorRig Apply(GameObject root, string model, Material material, List<UnityEngine.Object> owner)
        {
            SkinData data = SkinData.Load(model);
            if (data == null || material == null) return null;
            Animator animator = root.GetComponentInChildren<Animator>(true);
            if (animator == null)
            {
                Host.Log.LogWarning("IT dung rig: " + root.name + " has no Animator.");
                return null;
            }
            try
            {
                // no level effects or mesh LODs from the original
                foreach (LevelEffects effect in root.GetComponentsInChildren<LevelEffects>(true)) UnityEngine.Object.DestroyImmediate(effect);
                foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);

                Dictionary<string, Transform> skeleton = new Dictionary<string, Transform>();
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (!skeleton.ContainsKey(t.name)) skeleton[t.name] = t;
                int count = data.Names.Length;
                Transform[] bones = new Transform[count];
                for (int i = 0; i < count; i++)
                    if (!skeleton.TryGetValue(data.Names[i], out bones[i]))
                        throw new InvalidOperationException("bone " + data.Names[i] + " is missing on " + root.name);

                Vector3[] local = new Vector3[count];
                float[] lengths = new float[count];
                for (int i = 0; i < count; i++)
                {
                    if (data.Posture)
                    {
                        // the sculpted rest pose: rotation and offset are set directly
                        bones[i].localRotation = data.Sculpt[i];
                        // The offset is in world units, so it is divided by the parent's x scale.
                        // This assumes uniform scale, and the scale is held at 0.0001 or more.
                        if (!data.Top[i] && bones[i].parent != null) bones[i].localPosition = data.Offset[i] / Mathf.Max(0.0001f, bones[i].parent.lossyScale.x);
                        lengths[i] = 1f;
                    }
                    else
                    {
                        if (!data.Top[i]) bones[i].localPosition *= data.Factor[i];
                        lengths[i] = data.Top[i] ? 1f : data.Factor[i];
                    }
                    local[i] = bones[i].localPosition;
                }

                // move the animator so the top bone stands where the fit expects it
                Transform carrier = animator.transform;
                // The first top bone is taken as the body. At least one entry of Top must be true;
                // otherwise the index is -1 and the exception is caught below.
                int bodyAt = Array.IndexOf(data.Top, true);
                Transform rootBone = root.transform;
                Vector3 placed = rootBone.InverseTransformPoint(bones[bodyAt].position);
                Vector3 wanted = (data.Posture ? data.Joint[bodyAt] : data.Rest[bodyAt]) - placed;
                // Moves the animator's transform by the gap between where the body bone is and
                // where the fit expects it, converted from root space to world space.
                carrier.position += rootBone.TransformVector(wanted);
                float worst = 0f; string worstName = "";
                for (int i = 0; i < count; i++)
                {
                    float off = (rootBone.InverseTransformPoint(bones[i].position) - (data.Posture ? data.Joint[i] : data.Rest[i])).magnitude;
                    if (off > worst) { worst = off; worstName = data.Names[i]; }
                }
                // Only a warning: a fit more than 5 cm off still goes ahead.
                if (worst > 0.05f) Host.Log.LogWarning("IT dung rig " + model + ": a bone is " + worst.ToString("0.00") + " m from where it should be (" + worstName + ").");

                // bind poses against the creature's root
                Matrix4x4[] poses = new Matrix4x4[count];
                Matrix4x4 toWorld = rootBone.localToWorldMatrix;
                for (int i = 0; i < count; i++)
                {
                    Vector3 inSkel = rootBone.InverseTransformPoint(bones[i].position);
                    // In the plain fit the bind pose also carries the rotation and joint position
                    // of each bone in the data, so the mesh is bound as it was fitted.
                    poses[i] = data.Posture ? bones[i].worldToLocalMatrix * toWorld : bones[i].worldToLocalMatrix * toWorld * Matrix4x4.Translate(inSkel) * data.Rot[i] * Matrix4x4.Translate(-data.Joint[i]);
                }

                Mesh mesh = new Mesh { name = "IT dung skin " + model };
                mesh.vertices = data.Pos; mesh.normals = data.Nrm; mesh.uv = data.Uv; mesh.triangles = data.Tris;
                mesh.boneWeights = data.Weights; mesh.bindposes = poses;
                mesh.RecalculateBounds();
                if (owner != null) owner.Add(mesh);

                GameObject skinObject = new GameObject(Host.Id("TD_SkinBody"));
                skinObject.transform.SetParent(rootBone, false);
                SkinnedMeshRenderer skin = skinObject.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                skin.bones = bones;
                skin.rootBone = bones[bodyAt];
                skin.sharedMaterial = material;
                // Always skinned, since the fitted body can leave the original mesh bounds.
                skin.updateWhenOffscreen = true;
                skin.quality = SkinQuality.Bone4;
                skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                skin.receiveShadows = true;

                // remove the original's particles and hide its meshes
                foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
                    // The renderer is removed after the particle system, since the system depends
                    // on it.
                    UnityEngine.Object.DestroyImmediate(particles);
                    if (particleRenderer != null) UnityEngine.Object.DestroyImmediate(particleRenderer);
                }
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                    if (r != skin && (r is SkinnedMeshRenderer || r is MeshRenderer))
                        r.enabled = false;
                // keep animating everywhere, since the skeleton no longer matches the original bounds
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                DonorRig component = root.AddComponent<DonorRig>();
                component.Bones = bones; component.LocalPos = local; component.Lengths = lengths;
                component.Node = carrier; component.NodePos = carrier.localPosition;
                component.Skin = skin; component.Animator = animator; component.Model = model;
                component.Stand = data.Stand; component.Posture = data.Posture; component.Sculpt = data.Posture ? data.Sculpt : null;
                component.TopBone = (bool[])data.Top.Clone();
                // the foot bones together with the height each one rests at - the lock holds them there
                List<int> feet = new List<int>();
                for (int i = 0; i < count; i++)
                    if (data.Names[i].EndsWith("Foot", StringComparison.Ordinal) || data.Names[i].EndsWith("ToeBase", StringComparison.Ordinal) || data.Names[i].StartsWith("Foot", StringComparison.Ordinal)) feet.Add(i);
                component.FootBones = feet.ToArray();
                component.FootRest = new float[feet.Count];
                // The rest height is taken from the fitted joint or rest position, in the same
                // root space KeepFeetOnGround measures in.
                for (int i = 0; i < feet.Count; i++) component.FootRest[i] = (data.Posture ? data.Joint[feet[i]] : data.Rest[feet[i]]).y;
                Host.Log.LogInfo("IT dung rig: " + model + " is on the skeleton of " + root.name + " (" + count + " bones, " + data.Pos.Length + " vertices, stands " + data.Stand.ToString("0.00") + " m).");
                return component;
            }
            catch (Exception error)
            {
                // Any failure is logged and null returned. Parts already destroyed, moved or added
                // before the failure stay changed.
                Host.Log.LogError("IT dung rig " + model + " failed (the creature keeps the old body): " + error);
                return null;
            }
        }

        internal static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
    }
}
