/*
 * Gives a skinned armor mesh two extra joints and moves them each frame from the wearer's pose.
 * The mesh has 55 bind poses: the wearer's 53 bones followed by these two joints. Attach adds or
 * reuses the component, and Initialize binds every armor skin to the wearer's bones followed by
 * the joints. LateUpdate then places each joint at its bind-space pivot carried by a "to" bone,
 * rotated halfway between a "from" bone and the "to" bone. MoltenArticulationMath holds the bone
 * index pairs and the frame formula.
 */
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Armor {
  /// <summary>
  /// The high order makes this LateUpdate run after components with lower order, so it reads any
  /// bone poses they set.
  /// </summary>
  [DefaultExecutionOrder(10000)]
  internal sealed class MoltenArticulation : MonoBehaviour {
    private SkinnedMeshRenderer body;
    private Transform[] joints;
    private Transform[] wearerBones;
    private Matrix4x4[] bodyBind;
    private Vector3[] pivots;
    private bool ready;

    internal static void Attach(SkinnedMeshRenderer wearer, GameObject armor) {
      if (wearer == null || armor == null) return;
      SkinnedMeshRenderer[] skins = armor.GetComponentsInChildren<SkinnedMeshRenderer>(true);
      if (skins.Length == 0) return;
      if (skins.Any(s => s.sharedMesh == null || s.sharedMesh.bindposes.Length != 55))
        throw new System.InvalidOperationException("Molten articulated armor requires its verified 55-joint mesh.");
      MoltenArticulation articulation = armor.GetComponent<MoltenArticulation>();
      if (articulation == null) articulation = armor.AddComponent<MoltenArticulation>();
      articulation.Initialize(wearer, skins);
    }

    private void Initialize(SkinnedMeshRenderer wearer, SkinnedMeshRenderer[] skins) {
      // Attaching again to the same wearer reuses the existing joints and only rebinds the skins
      // to the wearer's current bone array.
      if (ready && body == wearer) {
        wearerBones = wearer.bones;
        bodyBind = wearer.sharedMesh.bindposes;
        Transform[] currentBones = wearerBones.Concat(joints).ToArray();
        foreach (SkinnedMeshRenderer skin in skins) {
          skin.rootBone = wearer.rootBone;
          skin.bones = currentBones;
          skin.quality = wearer.quality;
        }
        LateUpdate();
        return;
      }
      if (wearer.bones.Length != 53 || wearer.sharedMesh == null || wearer.sharedMesh.bindposes.Length != 53)
        throw new System.InvalidOperationException("Molten wearer skeleton differs from the validated 53-bone player.");
      body = wearer;
      wearerBones = wearer.bones;
      bodyBind = wearer.sharedMesh.bindposes;
      GameObject root = new GameObject("TDG_MW_ArmorJoints");
      root.transform.SetParent(transform, false);
      joints = new Transform[2];
      pivots = new Vector3[2];
      for (int i = 0; i < 2; i++) {
        joints[i] = new GameObject(MoltenArticulationMath.Names[i]).transform;
        joints[i].SetParent(root.transform, false);
        // The joint bind poses follow the 53 body ones, at indices 53 and 54; inverting a bind
        // pose and mapping the origin gives the joint's position in mesh space.
        Matrix4x4 skinBind = skins[0].sharedMesh.bindposes[wearer.bones.Length + i];
        pivots[i] = skinBind.inverse.MultiplyPoint3x4(Vector3.zero);
      }
      Transform[] bones = ((Transform[])wearer.bones).Concat(joints).ToArray();
      foreach (SkinnedMeshRenderer skin in skins) {
        skin.rootBone = wearer.rootBone;
        skin.bones = bones;
        skin.quality = wearer.quality;
      }
      ready = true;
      LateUpdate();
    }

    private void LateUpdate() {
      if (!ready || body == null) return;
      Transform[] bones = wearerBones;
      Matrix4x4 toLocal = body.transform.worldToLocalMatrix;
      for (int i = 0; i < joints.Length; ++i) {
        int fromIndex = MoltenArticulationMath.From[i], toIndex = MoltenArticulationMath.To[i];
        // A bone's world matrix times its bind pose, taken into the body renderer's local space,
        // is the skinning matrix that moves mesh-space points with that bone.
        Matrix4x4 from = toLocal * bones[fromIndex].localToWorldMatrix * bodyBind[fromIndex];
        Matrix4x4 to = toLocal * bones[toIndex].localToWorldMatrix * bodyBind[toIndex];
        Matrix4x4 frame = MoltenArticulationMath.JointFrame(i, from, to, pivots[i], Vector3.zero);
        joints[i].SetPositionAndRotation(
          body.transform.TransformPoint(frame.GetColumn(3)),
          body.transform.rotation * frame.rotation);
        Vector3 scale = body.transform.lossyScale;
        Vector3 parent = joints[i].parent.lossyScale;
        // Dividing out the parent's scale makes each joint's world scale match the body
        // renderer's, e.g. body scale 2 under a parent of scale 2 gives local scale 1.
        joints[i].localScale = new Vector3(scale.x / parent.x, scale.y / parent.y, scale.z / parent.z);
      }
    }
  }

  internal static class MoltenArticulationMath {
    internal static Matrix4x4 JointFrame(
        int joint, Matrix4x4 from, Matrix4x4 to, Vector3 pivot, Vector3 unused) {
      // The position follows the "to" bone fully, the rotation is the 50% slerp of the two bones'
      // rotations, and the scale is one.
      return Matrix4x4.TRS(to.MultiplyPoint3x4(pivot),
          Quaternion.Slerp(from.rotation, to.rotation, .5f), Vector3.one);
    }

    internal static readonly string[] Names = { "TDG_MW_Kneecap_L", "TDG_MW_Kneecap_R" };
    /// <summary>
    /// Joint i reads wearer bones From[i] and To[i]; these arrays line up with Names.
    /// </summary>
    internal static readonly int[] From = { 45, 49 };
    internal static readonly int[] To = { 46, 50 };
  }
}
