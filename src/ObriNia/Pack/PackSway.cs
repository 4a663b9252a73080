/*
 * Makes carried stacks rock with the carrier's motion. Init hands over the stacks and a stride
 * length. Each LateUpdate first runs Swing, which measures this transform's ground speed, forward
 * acceleration and turn rate and feeds them to three damped springs for pitch, roll and hop. Then,
 * for each stack, it fits a rotation from five anchors' rest and current positions, caps it, lifts
 * the stack over anchors that rise beneath it, and writes the pose plus the spring tilt and hop to
 * the stack's node.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Pack {
[DefaultExecutionOrder(50)]
internal sealed class PackSway : MonoBehaviour {
    const float MaxPitch = 6f;
    const float MaxRoll = 5f;
    const float MaxHop = 0.05f;
    const float MostTurn = 25f;
    const float MostLift = 0.4f;
    const float Rising = 1.5f;
    const float Settling = 0.25f;
    const float Stiffness = 18f;
    const float Damping = 0.45f;

    /// <summary>
    /// Second-order spring with a natural frequency of Stiffness (18 rad/s) and a damping ratio of
    /// 0.45, so it overshoots slightly. Step clamps Value to the given range and zeroes any speed
    /// that pushes past a bound.
    /// </summary>
    struct Spring {
        internal float Value;
        internal float Speed;

        internal void Step(float target, float dt, float least, float most) {
            // Speed is updated before Value (semi-implicit Euler), which keeps this stiff spring
            // stable at Swing's 1/120 s substeps.
            Speed += ((target - Value) * Stiffness * Stiffness - 2f * Damping * Stiffness * Speed) * dt;
            Value += Speed * dt;
            if (Value > most) {
                Value = most;
                if (Speed > 0f) Speed = 0f;
            }
            if (Value < least) {
                Value = least;
                if (Speed < 0f) Speed = 0f;
            }
        }
    }

    /// <summary>
    /// One carried load. Anchors must hold at least five points, whose rest and live positions
    /// define its tilt. Pivot is the node's rest local position, Under holds anchors that can push
    /// the load up, and Lift is the current push.
    /// </summary>
    internal sealed class Stack {
        internal Transform Node;
        /// <summary>
        /// Scratch space for the anchors' current positions in this transform's space, refilled
        /// each frame.
        /// </summary>
        internal Vector3[] Now = new Vector3[5];
        internal Vector3 Pivot;
        internal PackAnchor[] Anchors;
        internal PackAnchor[] Under;
        internal float Lift;
    }

    Stack[] stacks;
    /// <summary>
    /// Distance covered per gait cycle; Init keeps it at no less than 0.5.
    /// </summary>
    float stride = 1.5f;
    Spring pitch;
    Spring roll;
    Spring hop;
    Vector3 last;
    Vector3 velocity;
    float heading;
    float forward;
    float gain;
    float turning;
    float phase;
    bool started;

    /// <summary>
    /// LateUpdate does nothing until this has run.
    /// </summary>
    internal void Init(List<Stack> loads, float step) {
        stacks = loads.ToArray();
        stride = Mathf.Max(0.5f, step);
    }

    void LateUpdate() {
        if (stacks == null) return;
        Swing(Time.deltaTime);
        // A spring tilt shared by all stacks: pitch about local x, then roll about z, both in
        // degrees.
        Quaternion carry = Quaternion.AngleAxis(roll.Value, Vector3.forward) * Quaternion.AngleAxis(pitch.Value, Vector3.right);
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        foreach (Stack s in stacks) {
            if (s.Node == null) continue;
            Vector3 rest = Vector3.zero;
            Vector3 now = Vector3.zero;
            // now and rest are the centroids of the five anchors in the current and rest poses.
            for (int i = 0; i < 5; i++) {
                s.Now[i] = toLocal.MultiplyPoint3x4(s.Anchors[i].World());
                now += s.Now[i] / 5f;
                rest += s.Anchors[i].Rest / 5f;
            }
            Quaternion turn = Quaternion.identity;
            // Anchors 2 to 1 and 3 to 4 span the load, and their cross product gives its up
            // direction; the rotation maps the rest frame onto the current one. If either pair is
            // near parallel, turn stays identity.
            Vector3 before = s.Anchors[1].Rest - s.Anchors[2].Rest;
            Vector3 after = s.Anchors[4].Rest - s.Anchors[3].Rest;
            Vector3 resting = s.Now[1] - s.Now[2];
            Vector3 going = s.Now[4] - s.Now[3];
            Vector3 restingUp = Vector3.Cross(before, after);
            Vector3 goingUp = Vector3.Cross(resting, going);
            if (restingUp.sqrMagnitude > 1e-6f && goingUp.sqrMagnitude > 1e-6f) {
                turn = Quaternion.LookRotation(resting, goingUp) * Quaternion.Inverse(Quaternion.LookRotation(before, restingUp));
            }
            // Caps the fitted rotation at 25 degrees.
            turn = Quaternion.RotateTowards(Quaternion.identity, turn, MostTurn);
            // The node's rest offset from the anchor centroid is rotated with the load and added
            // to the live centroid.
            Vector3 pivot = now + turn * (s.Pivot - rest);
            if (s.Under != null && s.Under.Length > 0) {
                Quaternion upright = Quaternion.Inverse(turn);
                float need = 0f;
                foreach (PackAnchor netted in s.Under) {
                    // Each under anchor is carried back into the unrotated rest frame. need is the
                    // largest rise above its rest height, starting at 0 and capped at MostLift.
                    Vector3 made = upright * (toLocal.MultiplyPoint3x4(netted.World()) - pivot) + s.Pivot;
                    need = Mathf.Max(need, made.y - netted.Rest.y);
                }
                need = Mathf.Min(need, MostLift);
                // Lift rises at 1.5 units/s and settles at 0.25 units/s; going from 0 to 0.4 takes
                // about 0.27 s, and falling back takes 1.6 s.
                s.Lift = Mathf.MoveTowards(s.Lift, need, Time.deltaTime * (need > s.Lift ? Rising : Settling));
                pivot += turn * Vector3.up * s.Lift;
            }
            s.Node.localRotation = turn * carry;
            s.Node.localPosition = pivot + turn * Vector3.up * hop.Value;
        }
    }

    void Swing(float dt) {
        if (dt <= 0f) return;
        Vector3 here = transform.position;
        float bearing = transform.eulerAngles.y;
        Vector3 step = here - last;
        // Resets all motion state on the first frame, after a move of more than 5 units (25 is 5
        // squared), or after a frame longer than 0.25 s, so teleports and hitches don't kick the
        // springs.
        if (!started || step.sqrMagnitude > 25f || dt > Settling) {
            started = true;
            last = here;
            heading = bearing;
            velocity = Vector3.zero;
            forward = gain = turning = 0f;
            pitch = roll = hop = default;
            return;
        }
        last = here;
        step.y = 0f;
        // Frame-rate independent smoothing with a 1/8 s time constant; at 60 fps blend is about
        // 0.125.
        float blend = 1f - Mathf.Exp(-dt * 8f);
        velocity = Vector3.Lerp(velocity, step / dt, blend);
        Vector3 ahead = transform.forward;
        ahead.y = 0f;
        float onward = Vector3.Dot(velocity, ahead.normalized);
        // gain is smoothed forward acceleration, and turning is the smoothed yaw rate in radians
        // per second.
        gain = Mathf.Lerp(gain, (onward - forward) / dt, blend);
        forward = onward;
        turning = Mathf.Lerp(turning, Mathf.DeltaAngle(heading, bearing) * Mathf.Deg2Rad / dt, blend);
        heading = bearing;
        float speed = velocity.magnitude;
        // effort is 0 below 0.15 units/s and ramps up to 1 at 1.65 units/s.
        float effort = Mathf.Clamp01((speed - 0.15f) / Rising);
        // phase advances one full cycle per stride travelled; a speed of 3 with a stride of 1.5
        // gives 2 cycles per second.
        if (effort > 0f) phase = Mathf.Repeat(phase + speed / stride * 2f * Mathf.PI * dt, 2f * Mathf.PI);
        float step2 = Mathf.Clamp01((speed - 2f) / 5f);
        // Pitch takes -1.2 times forward acceleration and bobs twice per cycle. Roll scales with
        // turn rate times speed and sways once per cycle, and hop peaks twice per cycle. step2
        // strengthens all three between 2 and 7 units/s.
        float pitchTarget = -gain * 1.2f + effort * (1.8f + 1.4f * step2) * Mathf.Sin(2f * phase);
        float rollTarget = turning * speed * 0.9f + effort * (2.8f + 1.0f * step2) * Mathf.Sin(phase);
        float hopTarget = effort * (0.025f + 0.025f * step2) * Mathf.Abs(Mathf.Sin(phase)) * 1.4f;
        const float through = 1f / 120f;
        // Steps the springs in substeps of at most 1/120 s; a dt of 0.02 runs about 0.0083, 0.0083
        // and 0.0033.
        for (float left = dt; left > 0f; left -= through) {
            float tick = Mathf.Min(left, through);
            pitch.Step(pitchTarget, tick, -MaxPitch, MaxPitch);
            roll.Step(rollTarget, tick, -MaxRoll, MaxRoll);
            hop.Step(hopTarget, tick, 0f, MaxHop);
        }
    }
}
}
