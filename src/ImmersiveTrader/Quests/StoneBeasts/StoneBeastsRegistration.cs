/*
 * Holds the greyling's stored rest rotations and bone lengths, and a console command that spawns
 * stone stag or greyling prefabs in front of the local player. The command checks the creature
 * name and an optional count, and makes sure a world and the named prefab are loaded. It then
 * places the copies on a grid ahead of the player, each set on the ground and facing back toward
 * them.
 */
using UnityEngine;

namespace ImmersiveTrader.Quests.StoneBeasts
{
    // Stored rest rotations of the greyling's bones.
    internal static class GreylingPose
    {
        internal const float RigScale = 1.1f;
        internal const float StoneDrop = 0.3f;

        /// <summary>
        /// Left and right entries are paired. Each r_ rotation is its l_ twin with the y and z
        /// parts negated, while some lengths differ between sides, for example 1.2539 for l_arm1
        /// against 1.4655 for r_arm1. The root entry has the identity rotation.
        /// </summary>
        internal static readonly Bone[] Bones =
        {
            new Bone("root", 1f, new Quaternion(0f, 0f, 0f, 1f)),
            new Bone("spine1", 1f, new Quaternion(0.525731f, 0f, 0f, 0.850651f)),
            new Bone("spine2", 0.7846f, new Quaternion(0.707241f, 0f, 0f, 0.706973f)),
            new Bone("spine3", 0.7606f, new Quaternion(0.395643f, 0f, 0f, 0.918404f)),
            new Bone("head", 0.8785f, new Quaternion(0.542183f, 0f, 0f, 0.84026f)),
            new Bone("l_hip", 1f, new Quaternion(0f, -0.051579f, 0.084612f, 0.995078f)),
            new Bone("l_leg1", 0.8006f, new Quaternion(-0.424907f, -0.06169f, -0.049316f, 0.901785f)),
            new Bone("l_leg2", 0.6175f, new Quaternion(0.440854f, -0.072472f, -0.0851f, 0.890592f)),
            new Bone("l_foot", 1.2555f, new Quaternion(0.976498f, -0.049598f, -0.154389f, 0.141972f)),
            new Bone("l_shoulder", 0.8785f, new Quaternion(0.387033f, 0.062178f, -0.054818f, 0.918332f)),
            new Bone("l_arm1", 1.2539f, new Quaternion(0.330772f, -0.089833f, 0.511605f, 0.787896f)),
            new Bone("l_arm2", 0.6878f, new Quaternion(-0.238102f, 0.639294f, 0.35277f, 0.64044f)),
            new Bone("l_hand", 0.7366f, new Quaternion(-0.128376f, 0.737912f, 0.471299f, 0.465707f)),
            new Bone("r_hip", 1f, new Quaternion(0f, 0.051579f, -0.084612f, 0.995078f)),
            new Bone("r_leg1", 0.9038f, new Quaternion(-0.424907f, 0.06169f, 0.049316f, 0.901785f)),
            new Bone("r_leg2", 0.6118f, new Quaternion(0.440854f, 0.072472f, 0.0851f, 0.890592f)),
            new Bone("r_foot", 1.0528f, new Quaternion(0.976498f, 0.049598f, 0.154389f, 0.141972f)),
            new Bone("r_shoulder", 0.8785f, new Quaternion(0.387033f, -0.062178f, 0.054818f, 0.918332f)),
            new Bone("r_arm1", 1.4655f, new Quaternion(0.330772f, 0.089833f, -0.511605f, 0.787896f)),
            new Bone("r_arm2", 0.6767f, new Quaternion(-0.238102f, -0.639294f, -0.35277f, 0.64044f)),
            new Bone("r_hand", 1.0098f, new Quaternion(-0.128376f, -0.737912f, -0.471299f, 0.465707f))
        };

        internal struct Bone
        {
            public string Name;
            public float Length;
            public Quaternion Stone;

            public Bone(string name, float length, Quaternion stone)
            {
                Name = name;
                Length = length;
                Stone = stone;
            }
        }
    }

    // it spawn stag | it spawn greyling [1-10]
    internal static class StoneCommand
    {
        /// <summary>
        /// Returns false only when the arguments are not a stag or greyling spawn, which lets other
        /// command handlers try them. Every other outcome, including each error, writes a message
        /// and returns true.
        /// </summary>
        internal static bool Run(string[] args, Terminal context)
        {
            if (args.Length < 2 || args[0] != "spawn" || (args[1] != "stag" && args[1] != "greyling"))
                return false;
            Player local = Player.m_localPlayer;
            if (!local || !ZNetScene.instance) { context.AddString("Enter a world first."); return true; }

            int count = 1;
            // The count is optional and defaults to 1. A non-numeric value, or one outside 1 to
            // 10, prints the usage and spawns nothing.
            if (args.Length > 2 && (!int.TryParse(args[2], out count) || count < 1 || count > 10))
            { context.AddString("it spawn " + args[1] + " [1-10]"); return true; }

            string id = args[1] == "stag" ? "IT_StoneStag" : "IT_StoneGreyling";
            GameObject prefab = ZNetScene.instance.GetPrefab(id);
            // A null prefab means the stone creature was never registered, so the player is sent
            // to the log instead of getting an exception.
            if (!prefab) { context.AddString(id + " is not registered; see the log."); return true; }
            for (int i = 0; i < count; i++)
            {
                // Copies are laid out in rows of three. Integer division i / 3 picks the row,
                // placed 6 m ahead plus 3 m per row, and i % 3 - 1 gives a side offset of -2.5, 0
                // or +2.5 m. For i = 4 the copy stands 9 m ahead with no side offset.
                Vector3 p = local.transform.position
                    + local.transform.forward * (6f + i / 3 * 3f)
                    + local.transform.right * ((i % 3 - 1) * 2.5f);
                // Height is replaced by the ground height under that spot plus 0.2 m, so copies
                // never spawn inside rising terrain.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.2f;
                UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(-local.transform.forward));
            }
            context.AddString("Spawned " + count + " x " + id + ".");
            return true;
        }
    }
}
