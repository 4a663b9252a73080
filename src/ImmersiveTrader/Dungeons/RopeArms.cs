/*
 * Poses the player's arms hand over hand while BallistaRig.Carry moves them along the rope. Carry
 * adds this component, sets Rope, advances Travelled and Along each fixed step, and then destroys
 * it. Each LateUpdate turns the animated upper and lower arm bones toward palm and elbow targets
 * derived from Travelled.
 */
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    public sealed class RopeArms : MonoBehaviour
    {
        internal float Rope = 1.8f;
        internal Vector3 Along = Vector3.forward;
        internal float Travelled;

        private const float HandStep = 0.6f;
        private const float Reach = 0.22f;
        private const float Lift = 0.1f;
        private const float Ahead = 0.3f;

        private Transform armL, foreL, handL, armR, foreR, handR;

        private void Awake()
        {
            armL = Utils.FindChild(transform, "LeftArm");
            foreL = Utils.FindChild(transform, "LeftForeArm");
            handL = Utils.FindChild(transform, "LeftHand");
            armR = Utils.FindChild(transform, "RightArm");
            foreR = Utils.FindChild(transform, "RightForeArm");
            handR = Utils.FindChild(transform, "RightHand");
            if (armL == null || armR == null)
                Host.Log.LogWarning("IT dung rope: the player's arm bones were not found; the arms stay as the game moves them.");
        }

        // After the game has posed the arms for the frame, while the player is locked onto the rope.
        private void LateUpdate()
        {
            // A cycle spans 1.2 units of travel, and the right hand runs half a cycle behind the
            // left.
            float phase = Travelled / (HandStep * 2f);
            Grip(armL, foreL, handL, -1f, phase);
            Grip(armR, foreR, handR, 1f, phase + 0.5f);
        }

        // Each hand alternates between pulling back at the rope and reaching forward for it again.
        private void Grip(Transform arm, Transform fore, Transform hand, float side, float phase)
        {
            if (arm == null || fore == null || hand == null) return;
            // Example: Travelled 0.3 gives phase 0.25, so the left hand is mid-pull at reach 0.
            // The right hand, at t 0.75, is mid-return with lift at its 0.1 peak.
            float t = phase - Mathf.Floor(phase);
            float reach;
            float lift;
            if (t < 0.5f)
            {
                reach = Mathf.Lerp(Reach, -Reach, t * 2f);
                lift = 0f;
            }
            else
            {
                float back = (t - 0.5f) * 2f;
                reach = Mathf.Lerp(-Reach, Reach, back);
                lift = Mathf.Sin(back * Mathf.PI) * Lift;
            }

            Vector3 forward = transform.forward;
            forward.y = 0f;
            // When the player faces almost straight up or down, the rope direction stands in.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Along;
            Vector3 across = Vector3.Cross(Vector3.up, forward).normalized;

            // The palm is lowered by lift on the return stroke and set 0.06 to its own side.
            Vector3 palm = transform.position + Vector3.up * (Rope - lift)
                         + forward * (Ahead + reach) + across * side * 0.06f;
            Vector3 elbow = Vector3.Lerp(arm.position, palm, 0.5f) + across * side * 0.12f + forward * 0.08f;

            // The upper arm turns first, which moves the forearm, so its positions are read afresh
            // for the second turn.
            Aim(arm, fore.position - arm.position, elbow - arm.position);
            Aim(fore, hand.position - fore.position, palm - fore.position);
        }

        // Turn a bone so the direction it currently points turns to the direction it should.
        private static void Aim(Transform bone, Vector3 from, Vector3 to)
        {
            if (from.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-8f) return;
            bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
        }
    }
}
