/*
 * Gives Emerald Warlord armor two extra knee joints, so its 55-bind-pose meshes can be worn on the
 * 53-bone player body. A Harmony postfix on VisEquipment.AttachArmor selects the items whose
 * prefab name starts with IT_EmeraldWarlord. It copies the body's skin quality onto them and calls
 * Attach. Attach checks the meshes, and Initialize rebinds them to the wearer's bones plus two new
 * joint transforms. Every LateUpdate then places each joint at its bind pivot, carried by the pose
 * of one wearer bone, with a rotation halfway between two wearer bones.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    internal static class EmeraldArticulationMath
    {
        /// <summary>
        /// Index i pairs Names, From and To: joint 0 blends wearer bones 45 and 46, and joint 1
        /// blends bones 49 and 50.
        /// </summary>
        internal static readonly string[] Names = { "TDG_EW_Kneecap_L", "TDG_EW_Kneecap_R" };
        internal static readonly int[] From = { 45, 49 }, To = { 46, 50 };
        /// <summary>
        /// Position is the pivot moved by the to matrix. Rotation is the midpoint slerp of the two
        /// bone rotations, and scale is one.
        /// </summary>
        internal static Matrix4x4 JointFrame(int joint, Matrix4x4 from, Matrix4x4 to, Vector3 pivot, Vector3 unused) => Matrix4x4.TRS(to.MultiplyPoint3x4(pivot), Quaternion.Slerp(from.rotation, to.rotation, 0.5f), Vector3.one);
    }

    [DefaultExecutionOrder(10000)]
    internal sealed class EmeraldArticulation : MonoBehaviour
    {
        private SkinnedMeshRenderer body;
        private Transform[] joints;
        private Transform[] wearerBones;
        private Matrix4x4[] bodyBind;
        private Vector3[] pivots;
        private bool ready;

        /// <summary>
        /// Returns quietly on null input or armor without skins. It throws if any skin lacks
        /// exactly 55 bind poses, and it reuses an existing controller.
        /// </summary>
        internal static void Attach(SkinnedMeshRenderer wearer, GameObject armor)
        {
            if (wearer == null || armor == null) return;
            SkinnedMeshRenderer[] skins = armor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0) return;
            if (skins.Any(s => s.sharedMesh == null || s.sharedMesh.bindposes.Length != 55)) throw new InvalidOperationException("Emerald articulated armor requires its verified 55-joint mesh.");
            EmeraldArticulation controller = armor.GetComponent<EmeraldArticulation>() ?? armor.AddComponent<EmeraldArticulation>();
            controller.Initialize(wearer, skins);
        }

        private void Initialize(SkinnedMeshRenderer wearer, SkinnedMeshRenderer[] skins)
        {
            // A repeat call for the same wearer does nothing. A different wearer goes through the
            // full setup again, which adds another TDG_EW_ArmorJoints object.
            if (ready && body == wearer) return;
            if (wearer.bones.Length != 53 || wearer.sharedMesh == null || wearer.sharedMesh.bindposes.Length != 53) throw new InvalidOperationException("Emerald wearer skeleton differs from the validated 53-bone player.");
            body = wearer;
            wearerBones = wearer.bones;
            bodyBind = wearer.sharedMesh.bindposes;
            GameObject frame = new GameObject("TDG_EW_ArmorJoints");
            frame.transform.SetParent(transform, false);
            joints = new Transform[2];
            pivots = new Vector3[2];
            for (int i = 0; i < 2; i++)
            {
                joints[i] = new GameObject(EmeraldArticulationMath.Names[i]).transform;
                joints[i].SetParent(frame.transform, false);
                // Inverting the extra joint's bind pose and transforming the origin gives that
                // joint's bind position in mesh space. Only skins[0] supplies it.
                pivots[i] = skins[0].sharedMesh.bindposes[53 + i].inverse.MultiplyPoint3x4(Vector3.zero);
            }
            // The wearer's 53 bones come first, so the new joints land at indices 53 and 54,
            // matching the extra bind poses.
            Transform[] bones = wearer.bones.Concat(joints).ToArray();
            foreach (SkinnedMeshRenderer s in skins) { s.rootBone = wearer.rootBone; s.bones = bones; s.quality = wearer.quality; }
            ready = true;
            // Placing the joints at once means they are positioned before the first render.
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (!ready || body == null) return;
            Transform[] source = wearerBones;
            Matrix4x4 worldToBodyLocal = body.transform.worldToLocalMatrix;
            for (int i = 0; i < joints.Length; i++)
            {
                int fromIndex = EmeraldArticulationMath.From[i], toIndex = EmeraldArticulationMath.To[i];
                // Bone world matrix times bind pose is the skinning matrix; it is brought into the
                // body's local space so both bones are compared in one frame.
                Matrix4x4 from = worldToBodyLocal * source[fromIndex].localToWorldMatrix * bodyBind[fromIndex];
                Matrix4x4 to = worldToBodyLocal * source[toIndex].localToWorldMatrix * bodyBind[toIndex];
                Matrix4x4 frame = EmeraldArticulationMath.JointFrame(i, from, to, pivots[i], Vector3.zero);
                // The local-space frame is turned back into a world position and rotation through
                // the body transform.
                joints[i].SetPositionAndRotation(body.transform.TransformPoint(frame.GetColumn(3)), body.transform.rotation * frame.rotation);
                Vector3 bodyScale = body.transform.lossyScale, parentScale = joints[i].parent.lossyScale;
                // Dividing out the parent's lossy scale makes the joint's world scale match the
                // body. For example, a body scale of 1 under a parent scale of 0.5 gives a local
                // scale of 2.
                joints[i].localScale = new Vector3(bodyScale.x / parentScale.x, bodyScale.y / parentScale.y, bodyScale.z / parentScale.z);
            }
        }
    }

    // After Valheim instantiates each visual item, Emerald Warlord skins take the body's skin quality and
    // get the two knee joints appended after the native 53-bone rig.
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class EmeraldWarlordSkinQuality
    {
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, int itemHash, List<GameObject> __result)
        {
            // Returns without changes whenever the body model, the result list or ObjectDB is not
            // available.
            if (__instance == null || __instance.m_bodyModel == null || __result == null || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null || !prefab.name.StartsWith("IT_EmeraldWarlord", StringComparison.Ordinal)) return;
            foreach (GameObject result in __result)
            {
                if (result == null) continue;
                foreach (SkinnedMeshRenderer s in result.GetComponentsInChildren<SkinnedMeshRenderer>(true)) s.quality = __instance.m_bodyModel.quality;
                EmeraldArticulation.Attach(__instance.m_bodyModel, result);
            }
        }
    }
}
