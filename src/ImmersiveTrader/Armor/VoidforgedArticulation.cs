/*
 * Runs as a Harmony postfix on VisEquipment.AttachArmor for armor whose item prefab name starts
 * with IT_VoidforgedWarlord. It copies the body's skin quality to the armor renderers and calls
 * Attach. Attach checks that every armor mesh has 55 bind poses and adds or reuses the
 * articulation component. Initialize then rebinds the armor to the wearer's 53 bones plus two
 * generated joints. Every LateUpdate repositions those joints from pairs of wearer bones, working
 * in the body renderer's local space and converting back to world space.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    /// <summary>
    /// Adds two kneecap joints to the armor's skinned meshes and drives them each LateUpdate
    /// from the wearer's leg bones, so the armor follows the player's deformation.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class VoidforgedArticulation : MonoBehaviour
    {
        /// <summary>
        /// body, wearerBones and bodyBind are captured once in Initialize; the bone array holds the
        /// wearer's live Transforms, so reading it each frame gives their current poses.
        /// </summary>
        SkinnedMeshRenderer body;
        Transform[] joints;
        Transform[] wearerBones;
        Matrix4x4[] bodyBind;
        /// <summary>
        /// These hold the bind-space position of each generated joint, taken from the armor mesh's
        /// own bind poses.
        /// </summary>
        Vector3[] pivots;
        bool ready;

        internal static void Attach(SkinnedMeshRenderer wearer, GameObject armor)
        {
            if (wearer == null || armor == null) return;
            var skins = armor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins.Length == 0) return;
            if (skins.Any(s => s.sharedMesh == null || s.sharedMesh.bindposes.Length != 55))
                throw new InvalidOperationException("Voidforged articulated armor requires its verified 55-joint mesh.");
            // An existing component is reused, and Initialize returns early when it is already set
            // up for the same wearer.
            var articulation = armor.GetComponent<VoidforgedArticulation>() ?? armor.AddComponent<VoidforgedArticulation>();
            articulation.Initialize(wearer, skins);
        }

        void Initialize(SkinnedMeshRenderer wearer, SkinnedMeshRenderer[] skins)
        {
            if (ready && body == wearer) return;
            if (wearer.bones.Length != 53 || wearer.sharedMesh == null || wearer.sharedMesh.bindposes.Length != 53)
                throw new InvalidOperationException("Voidforged wearer skeleton differs from the validated 53-bone player.");
            body = wearer;
            wearerBones = wearer.bones;
            bodyBind = wearer.sharedMesh.bindposes;
            var rig = new GameObject("TDG_VW_ArmorJoints");
            rig.transform.SetParent(transform, false);
            joints = new Transform[2];
            pivots = new Vector3[2];
            for (int i = 0; i < 2; i++)
            {
                joints[i] = new GameObject(VoidforgedArticulationMath.Names[i]).transform;
                joints[i].SetParent(rig.transform, false);
                // Inverting the armor bind pose at index 53 or 54 and applying it to the origin
                // gives that joint's rest position in mesh space; for a bind pose that only
                // translates by (0, -0.5, 0), the pivot is (0, 0.5, 0).
                pivots[i] = skins[0].sharedMesh.bindposes[53 + i].inverse.MultiplyPoint3x4(Vector3.zero);
            }
            // 53 wearer bones plus 2 joints give 55 entries, matching the armor's bind pose count,
            // so indices 53 and 54 drive the armor vertices weighted to the new joints.
            var bones = wearer.bones.Concat(joints).ToArray();
            foreach (var skin in skins)
            {
                skin.rootBone = wearer.rootBone;
                skin.bones = bones;
                skin.quality = wearer.quality;
            }
            ready = true;
            // Called once here so the joints have a pose before the first regular LateUpdate.
            LateUpdate();
        }

        void LateUpdate()
        {
            if (!ready || body == null) return;
            var live = wearerBones;
            var localWorld = body.transform.worldToLocalMatrix;
            for (int i = 0; i < joints.Length; i++)
            {
                int p = VoidforgedArticulationMath.From[i], c = VoidforgedArticulationMath.To[i];
                // A bone's world matrix times its bind pose, expressed in the body's local space,
                // is the skinning matrix that carries bind-space points to their current posed
                // position.
                var parent = localWorld * live[p].localToWorldMatrix * bodyBind[p];
                var child = localWorld * live[c].localToWorldMatrix * bodyBind[c];
                var frame = VoidforgedArticulationMath.JointFrame(i, parent, child, pivots[i], Vector3.zero);
                // The frame's translation column and rotation are in body-local space and are
                // converted to world space through the body transform.
                joints[i].SetPositionAndRotation(body.transform.TransformPoint(frame.GetColumn(3)), body.transform.rotation * frame.rotation);
                var scale = body.transform.lossyScale;
                var parentScale = joints[i].parent.lossyScale;
                // This divides out the rig's world scale per axis; with a body scale of 1 and a
                // parent scale of 0.5, the local scale becomes 2, giving the joint the body's
                // world scale.
                joints[i].localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
        }
    }

    internal static class VoidforgedArticulationMath
    {
        internal static readonly string[] Names = { "TDG_VW_Kneecap_L", "TDG_VW_Kneecap_R" };
        /// <summary>
        /// Joint i sits between wearer bones From[i] and To[i]: 45 to 46 for the left kneecap and
        /// 49 to 50 for the right.
        /// </summary>
        internal static readonly int[] From = { 45, 49 };
        internal static readonly int[] To = { 46, 50 };

        internal static Matrix4x4 JointFrame(int joint, Matrix4x4 from, Matrix4x4 to, Vector3 pivot, Vector3 unused)
        {
            // The position is the pivot carried by the child bone's skinning matrix. The rotation
            // is halfway between both bones, so a parent at identity and a child turned 90 degrees
            // about X give 45 degrees about X.
            return Matrix4x4.TRS(to.MultiplyPoint3x4(pivot), Quaternion.Slerp(from.rotation, to.rotation, 0.5f), Vector3.one);
        }
    }

    /// <summary>
    /// Copies the wearer's skin quality onto attached Voidforged Warlord armor and attaches its articulation.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
    internal static class VoidforgedWarlordSkinQuality
    {
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, int itemHash, System.Collections.Generic.List<GameObject> __result)
        {
            // Returns without changes when there is no body model, attached list or object
            // database.
            if (__instance == null || __instance.m_bodyModel == null || __result == null || ObjectDB.instance == null) return;
            var prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null || !prefab.name.StartsWith("IT_VoidforgedWarlord", StringComparison.Ordinal)) return;
            foreach (var item in __result)
            {
                if (item == null) continue;
                foreach (var renderer in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    renderer.quality = __instance.m_bodyModel.quality;
                // Attach throws for an armor mesh without 55 bind poses, and that exception
                // propagates out of this postfix.
                VoidforgedArticulation.Attach(__instance.m_bodyModel, item);
            }
        }
    }
}
