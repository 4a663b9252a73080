/*
 * Holds fixed pose data for the stag rig in one static class: a rig scale, a head yaw, and a table
 * of four bones, each pairing a bone name with a stored rotation and an untwist weight.
 */
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts
{
    // Stored rotations of the stag's spine, neck and head bones.
    internal static class StagPose
    {
        internal const float RigScale = 0.57f;
        internal const float HeadYaw = -77.005f;

        /// <summary>
        /// The entries run from spine to head. The untwist weight rises along the chain, from 0.2
        /// at the spine through 0.5 and 0.75 to 1 at the head.
        /// </summary>
        internal static readonly Bone[] Bones =
        {
            new Bone("DEF-spine.006", new Quaternion(-0.29344f, -0.033587f, 0.008712f, 0.955348f), 0.2f),
            new Bone("DEF-neck.001", new Quaternion(-0.110128f, -0.053173f, 0.050211f, 0.991223f), 0.5f),
            new Bone("DEF-neck.004", new Quaternion(-0.271901f, -0.106039f, 0.070342f, 0.953875f), 0.75f),
            new Bone("DEF-head", new Quaternion(-0.100869f, -0.617358f, -0.080242f, 0.776051f), 1f)
        };

        internal struct Bone
        {
            public string Name;
            public Quaternion Sculpt;
            public float Untwist;

            public Bone(string name, Quaternion sculpt, float untwist)
            {
                Name = name;
                Sculpt = sculpt;
                Untwist = untwist;
            }
        }
    }
}
