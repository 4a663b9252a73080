using UnityEngine;

namespace ObriNia.Dungeons;

/// <summary>
/// Two hands gripping the rope overhead, reaching forward and pulling back in turn, while the player is carried
/// along a rope crossing.
/// </summary>
public sealed class RopeArms : MonoBehaviour
{
    internal float Rope = 1.8f;                 // the hanging centre above the path, set for each crossing
    /// <summary>
    /// Fallback direction when the player's forward has almost no level part.
    /// </summary>
    internal Vector3 Along = Vector3.forward;   // the run's own axis, used when the player's facing is level
    /// <summary>
    /// Metres moved along the rope; it drives the hand cycle, so the hands stop when the player
    /// does.
    /// </summary>
    internal float Travelled;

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

    // Each hand pulls back and reaches forward in turn, half a cycle apart. LateUpdate runs after the animator,
    // so the bones are turned on top of the animated pose each frame.
    private const float HandStep = 0.6f, Reach = 0.22f, Lift = 0.1f, Ahead = 0.3f;

    private void LateUpdate()
    {
        // One full cycle of both hands covers 1.2 m of travel.
        float stride = Travelled / (HandStep * 2f);
        Grip(armL, foreL, handL, -1f, stride);
        // The right hand runs half a cycle behind the left, so one hand is always pulling while
        // the other reaches.
        Grip(armR, foreR, handR, 1f, stride + 0.5f);
    }

    // One hand: the first half of its cycle pulls back along the rope, the second half reaches forward lifted
    // off it.
    private void Grip(Transform arm, Transform fore, Transform hand, float side, float phase)
    {
        if (arm == null || fore == null || hand == null) return;
        // Keeps only the fraction of the phase, 0 to below 1.
        float p = phase - Mathf.Floor(phase);
        float along, fold;
        // The pulling half moves the grip from 0.22 m ahead to 0.22 m behind on the rope, with no
        // lift.
        if (p < 0.5f) { along = Mathf.Lerp(Reach, -0.22f, p * 2f); fold = 0f; }
        else
        {
            float r = (p - 0.5f) * 2f;
            along = Mathf.Lerp(-0.22f, Reach, r);
            // The reaching half lifts the hand up to 0.1 m off the rope, peaking at its middle.
            fold = Mathf.Sin(r * Mathf.PI) * Lift;
        }
        Vector3 fwd = transform.forward; fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Along;
        Vector3 across = Vector3.Cross(Vector3.up, fwd).normalized;
        // Hands grip 0.06 m either side of centre, 0.3 m ahead of the body plus the cycle offset.
        Vector3 grip = transform.position + Vector3.up * (Rope - fold) + fwd * (Ahead + along) + across * side * 0.06f;
        // The elbow target bows outward and slightly forward so the arm bends instead of pointing
        // straight.
        Vector3 elbow = Vector3.Lerp(arm.position, grip, 0.5f) + across * side * 0.12f + fwd * 0.08f;
        // The upper arm is aimed first, since it moves the forearm whose position the second aim
        // reads.
        Aim(arm, fore.position - arm.position, elbow - arm.position);
        Aim(fore, hand.position - fore.position, grip - fore.position);
    }

    // Turns the bone so its own segment points at the target, swinging the shortest way with nothing turned about
    // the segment's own axis.
    private static void Aim(Transform bone, Vector3 from, Vector3 to)
    {
        // Skips zero-length segments, which have no direction to turn from or to.
        if (from.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-8f) return;
        bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
    }
}
