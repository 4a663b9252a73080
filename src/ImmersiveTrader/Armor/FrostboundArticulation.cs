/*
 * Re-skins Frostbound armor meshes with 55 bind poses onto a 53-bone player skeleton by appending
 * two extra joint transforms driven each frame. Attach validates both meshes, then Initialize
 * creates the joints, records their bind-space pivots and swaps the armor renderers' bone arrays
 * for the wearer's bones plus the joints. LateUpdate positions each joint from the current
 * skinning matrices of a parent and child wearer bone via FrostboundArticulationMath.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after default-order scripts have posed the
    /// wearer's bones.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class FrostboundArticulation : MonoBehaviour
    {
        private SkinnedMeshRenderer body;
        private Transform[] joints;
        private Transform[] wearerBones;
        private Matrix4x4[] bodyBind;
        private Vector3[] pivots;
        private bool ready;

        internal static void Attach(SkinnedMeshRenderer wearer, GameObject armor)
        {
            if (wearer == null || armor == null)
            {
                return;
            }

            SkinnedMeshRenderer[] skins = armor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0)
            {
                return;
            }

            // Throws unless every armor skin has exactly 55 bind poses, matching 53 wearer bones
            // plus two joints.
            if (skins.Any(s => s.sharedMesh == null || s.sharedMesh.bindposes.Length != 55))
            {
                throw new InvalidOperationException("Frostbound articulated armor requires its verified 55-joint mesh.");
            }

            FrostboundArticulation component = armor.GetComponent<FrostboundArticulation>()
                ?? armor.AddComponent<FrostboundArticulation>();
            component.Initialize(wearer, skins);
        }

        private void Initialize(SkinnedMeshRenderer wearer, SkinnedMeshRenderer[] skins)
        {
            if (ready && body == wearer)
            {
                return;
            }

            if (wearer.bones.Length != 53 || wearer.sharedMesh == null || wearer.sharedMesh.bindposes.Length != 53)
            {
                throw new InvalidOperationException("Frostbound wearer skeleton differs from the validated 53-bone player.");
            }

            body = wearer;
            wearerBones = wearer.bones;
            bodyBind = wearer.sharedMesh.bindposes;

            GameObject active = new GameObject("TDG_FW_ArmorJoints");
            active.transform.SetParent(transform, false);
            joints = new Transform[2];
            pivots = new Vector3[2];
            for (int i = 0; i < 2; i++)
            {
                joints[i] = new GameObject(FrostboundArticulationMath.Names[i]).transform;
                joints[i].SetParent(active.transform, false);
                // The inverse bind pose of joint 53 + i, applied to the origin, gives that joint's
                // position in bind space.
                pivots[i] = skins[0].sharedMesh.bindposes[53 + i].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            // Indices 53 and 54 of the new bone array are the two joints, so they line up with the
            // armor's extra bind poses.
            Transform[] bones = wearer.bones.Concat(joints).ToArray();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                skin.rootBone = wearer.rootBone;
                skin.bones = bones;
                skin.quality = wearer.quality;
            }

            ready = true;
            // Poses the joints immediately instead of waiting for the next frame.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!ready || body == null)
            {
                return;
            }

            Transform[] skeleton = wearerBones;
            Matrix4x4 worldToWearer = body.transform.worldToLocalMatrix;
            for (int index = 0; index < joints.Length; index++)
            {
                int parentBone = FrostboundArticulationMath.From[index];
                int childBone = FrostboundArticulationMath.To[index];
                // Bone transform times bind pose is that bone's skinning matrix, expressed here in
                // the wearer renderer's local space.
                Matrix4x4 start = worldToWearer * skeleton[parentBone].localToWorldMatrix * bodyBind[parentBone];
                Matrix4x4 end = worldToWearer * skeleton[childBone].localToWorldMatrix * bodyBind[childBone];
                Matrix4x4 frame = FrostboundArticulationMath.JointFrame(index, start, end, pivots[index], Vector3.zero);

                joints[index].SetPositionAndRotation(
                    body.transform.TransformPoint(frame.GetColumn(3)),
                    body.transform.rotation * frame.rotation);

                Vector3 scale = body.transform.lossyScale;
                Vector3 parentScale = joints[index].parent.lossyScale;
                // Divides out the parent's world scale so each joint ends with the wearer's world
                // scale; for example body 1 and parent 0.5 give a local scale of 2.
                joints[index].localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
        }
    }
}
