/*
 * Tracks one point skinned to several bones the way linear blend skinning does: the constructor
 * looks up each influencing bone's live transform and the inverse of its rest matrix by index, and
 * World() blends where each of those bones now carries the rest point.
 */
using UnityEngine;

namespace ObriNia.Pack
{
    internal sealed class PackAnchor
    {
        internal Vector3 Rest;

        private readonly Transform[] bones;
        private readonly Matrix4x4[] back;
        private readonly float[] weights;

        internal PackAnchor(PackData.Skin skin, Transform[] live, Matrix4x4[] rest)
        {
            Rest = skin.Point;
            bones = new Transform[skin.Bones.Length];
            back = new Matrix4x4[skin.Bones.Length];
            weights = new float[skin.Bones.Length];
            for (int i = 0; i < skin.Bones.Length; i++)
            {
                bones[i] = live[skin.Bones[i]];
                back[i] = rest[skin.Bones[i]].inverse;
                weights[i] = skin.Weights[i];
            }
        }

        internal Vector3 World()
        {
            Vector3 sum = Vector3.zero;
            float total = 0.0f;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null || weights[i] <= 0.0f)
                {
                    continue;
                }
                sum += (bones[i].localToWorldMatrix * back[i]).MultiplyPoint3x4(Rest) * weights[i];
                total += weights[i];
            }
            // Dividing by the summed weight of only the bones that took part renormalises after
            // skipped ones, so weights 0.25 and 0.75 with the first bone null give the second
            // bone's point alone; with none left the result is the origin.
            return total > 0.0f ? sum / total : Vector3.zero;
        }
    }
}
