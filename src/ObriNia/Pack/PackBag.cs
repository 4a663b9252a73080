using UnityEngine;

namespace ObriNia.Pack
{
    /// <summary>
    /// Swings a bag like a damped pendulum hanging from the animal: the
    /// animal's movement pushes it, and it settles at a rate set by
    /// sqrt(g/L), L being the bag's hanging length. Runs late, after the
    /// animation, and only rotates the bag's own transform locally.
    /// </summary>
    [DefaultExecutionOrder(55)]
    internal sealed class PackBag : MonoBehaviour
    {
        private const float Along = 28.0f;
        private const float Out = 32.0f;
        private const float In = 3.0f;
        private const float Damping = 0.12f;
        private const float Jolt = 1.6f;
        private const float Evening = 0.05f;
        private const float LargestChange = 12.0f;
        private const float Gravity = 9.81f;
        private const float Step = 5.0f;

        private Transform animal;
        private float along;
        private float alongSpeed;
        private float outward;
        private float outSpeed;
        private Vector3 last;
        private Vector3 moving;
        private bool started;
        private float side = 1.0f;
        private float length = 0.5f;
        private float stiffness = 4.5f;

        internal void Init(Transform root, Vector3 hangs)
        {
            animal = root;
            // Only the sign of x matters here, and x of exactly zero counts as the right side.
            side = hangs.x < 0.0f ? -1.0f : 1.0f;
            // The 0.2 floor bounds stiffness to at most sqrt(9.81 / 0.2), about 7, which keeps the
            // spring step stable at 0.05 s frames.
            length = Mathf.Max(0.2f, hangs.magnitude);
            stiffness = Mathf.Sqrt(Gravity / length);
        }

        private void LateUpdate()
        {
            if (animal == null)
            {
                return;
            }
            // Long frames are capped at 0.05 s, so a hitch cannot feed one huge step into the
            // spring.
            float delta = Mathf.Min(Time.deltaTime, Evening);
            if (delta <= 0.0f)
            {
                return;
            }
            Vector3 at = transform.position;
            // A first frame, or a jump of more than 5 units (a teleport or respawn), resets the
            // swing instead of reading the jump as speed.
            if (!started || (at - last).sqrMagnitude > Step * Step)
            {
                started = true;
                last = at;
                moving = Vector3.zero;
                along = alongSpeed = outward = outSpeed = 0.0f;
                return;
            }
            Vector3 now = (at - last) / delta;
            last = at;
            // Ease the velocity estimate and bound its largest change per
            // frame, so a single jerky frame cannot throw the bag.
            Vector3 eased = Vector3.Lerp(moving, now, 1.0f - Mathf.Exp(-delta / Evening));
            Vector3 step = Vector3.ClampMagnitude(eased - moving, LargestChange);
            moving = eased;
            Vector3 local = animal.InverseTransformDirection(step);
            // Shorter bags are jolted harder: at length 0.5 the gain is 1.6 / 0.5 * 57.3, about
            // 183 degrees per second for each unit of velocity change.
            float gain = Jolt / length * Mathf.Rad2Deg;
            alongSpeed += local.z * gain;
            // The outward push is mirrored by side, and vertical bumps, up or down, always swing
            // the bag outward.
            outSpeed += (-local.x * side + Mathf.Abs(local.y) * 0.5f) * gain;
            Spring(ref along, ref alongSpeed, delta, -Along, Along);
            Spring(ref outward, ref outSpeed, delta, -In, Out);
            // Multiplying by side mirrors the outward angle, so bags on both flanks swing away
            // from the body.
            transform.localRotation = Quaternion.Euler(along, 0.0f, outward * side);
        }

        /// <summary>
        /// A damped spring clamped to a range: it stops dead at the upper
        /// bound and bounces softly off the lower one.
        /// </summary>
        private void Spring(ref float value, ref float speed, float dt, float least, float most)
        {
            // Natural frequency is stiffness and the damping ratio is 0.12, so it is well
            // underdamped and swings several times before settling.
            speed += (-value * stiffness * stiffness - 2.0f * Damping * stiffness * speed) * dt;
            value += speed * dt;
            if (value > most)
            {
                value = most;
                if (speed > 0.0f) speed = 0.0f;
            }
            if (value < least)
            {
                value = least;
                // The bounce keeps 30% of the speed, reversed.
                if (speed < 0.0f) speed = -speed * 0.3f;
            }
        }
    }
}
