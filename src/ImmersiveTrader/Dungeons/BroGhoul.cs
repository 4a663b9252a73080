using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Horror frame. Sickly green. The one that does not come at the front door:
    /// it crouches, leaps over whatever stands in the way and lands behind
    /// its target with a strike already coming. Short and fast.
    /// Built to be killed first if you are not careful.
    /// </summary>
    public sealed class BroGhoul : Brother
    {
        internal const int Crouch = 20;   // It drops low, in plain sight, before the leap
        internal const int Leap = 21;     // over the wall, to a spot behind the target
        internal const int Land = 22;     // comes down on the target's heels and strikes

        private float nextPounce;
        private Vector3 leapFrom, leapTo;
        private int clawSide;

        internal override string MeshName => "horror";
        /// <summary>
        /// Each call flips clawSide, so the two claw swings alternate.
        /// </summary>
        protected override string ClawTrigger => (clawSide ^= 1) == 0 ? "attack_claw0" : "attack_claw1";
        protected override float ClawTimeout => 1.3f;
        protected override float ClawRecover => 0.85f;
        protected override string RiteTrigger => "attack_taunt"; // a scream

        protected override string KindAnim(int ph) => ph == Crouch ? "attack_jump" : null;

        internal override float HeightFactor => 0.85f;
        internal override float Radius => 0.5f;
        /// <summary>
        /// The blue part of the glow is taken from RiteBelow instead of a literal value.
        /// </summary>
        internal override Color GlowColor => new Color(0.5f, 1f, RiteBelow);

        // Four-legged gait with a short reach.
        internal override float ClawRange => 2.4f;
        internal override float ClawSlash => 32f;
        internal override bool Quadruped => true;
        internal override float WalkAmplitude => 24f;
        internal override float ClawWind => 0.42f;
        internal override float ClawGap => 1.5f;
        // During a leap the spring is wrong: it would settle the body back.
        internal override bool SkipMotion => phase == Leap;

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo,
            ref float sinkTo, ref float glowTo)
        {
            if (ph == Crouch)
            {
                leanTo = 26f;            // a crouch
                squashTo = 0.72f;
                glowTo = 0.8f;           // warning light
            }
            else if (ph == Leap) { leanTo = 38f; squashTo = 1.18f; }
            else if (ph == Land) { leanTo = 20f; squashTo = 0.85f; }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR,
            ref float armL, ref float armR, ref float blade)
        {
            if (ph == Crouch) { legL = 20f; legR = 20f; armL = -12f; armR = -12f; }
            else if (ph == Leap) { legL = -32f; legR = -32f; armL = 55f; armR = 55f; }
            else if (ph == Land) { legL = 0f; legR = 0f; armL = 30f; armR = 30f; }
        }

        protected override void Think(Character t, float d)
        {
            if (nextPounce == 0f) nextPounce = Time.time + 6f;
            // It only pounces at mid range. Inside 4.5 units it just claws, and beyond 16 it
            // closes in first through the base Think.
            if (Time.time >= nextPounce && d > 4.5f && d < 16f)
            {
                // The cooldown is 13 to 17 seconds with some randomness, so pounces don't arrive
                // on a fixed beat.
                nextPounce = Time.time + Random.Range(13f, 17f); // rare enough to be an event
                BehindSpot(t);
                Hold();
                Begin(Crouch);
                return;
            }
            base.Think(t, d);
        }

        /// <summary>A point behind the target, clear of the walls.</summary>
        private void BehindSpot(Character t)
        {
            Vector3 to = t.transform.position;
            Vector3 back = t.transform.forward; back.y = 0f;
            // When the target's forward direction is nearly vertical, behind is taken from the
            // target toward the ghoul instead.
            if (back.sqrMagnitude < 0.01f) back = (transform.position - to).normalized;
            back.Normalize();

            // It aims 1.9 units behind the target. If the path there or the spot itself hits solid
            // geometry, it falls back to 1 unit behind.
            Vector3 land = to - back * 1.9f;
            if (Physics.Linecast(to + Vector3.up, land + Vector3.up, SolidMask) ||
                Physics.CheckSphere(land + Vector3.up, 0.5f, SolidMask))
                land = to - back * 1f; // blocked: come down closer to the target instead
            land.y = Brother.Ground(land);
            leapFrom = transform.position;
            leapTo = land;
        }

        protected override bool KindPhase(int ph, float t)
        {
            switch (ph)
            {
                case Crouch:
                    {
                        Hold();
                        if (target != null) Face(target.transform.position - transform.position);
                        if (t >= (donor != null ? 0.9f : 0.55f))
                        {
                            // leapFrom is taken again here because the ghoul may have shifted
                            // since the leap was planned in BehindSpot.
                            leapFrom = transform.position;
                            // Through the wall over the way.
                            if (capsule != null) capsule.isTrigger = true;
                            Begin(Leap);
                        }
                        return true;
                    }
                case Leap:
                    {
                        // A leap on a fixed clock.
                        float len = donor != null ? 0.55f : 0.5f;
                        // Progress runs from 0 to 1 over the leap. The sine arc peaks 1.9 units up
                        // halfway and is back at the ground at both ends.
                        float f = Mathf.Clamp01(t / len);
                        Vector3 p = Vector3.Lerp(leapFrom, leapTo, f);
                        p.y += 1.9f * Mathf.Sin(f * Mathf.PI); // over the wall, not through it
                        body.position = p; transform.position = p;
                        // The position is set directly every step, so velocity and gravity are
                        // zeroed to keep physics from pulling the body off the arc.
                        body.linearVelocity = Vector3.zero;
                        body.useGravity = false;
                        Face(leapTo - leapFrom);
                        if (f >= 1f)
                        {
                            if (capsule != null) capsule.isTrigger = false;
                            body.useGravity = true;
                            if (target != null) Face(target.transform.position - transform.position);
                            Begin(Land);
                        }
                        return true;
                    }
                case Land:
                    {
                        Hold();
                        if (target != null) Face(target.transform.position - transform.position);
                        // Straight into a bite, for free.
                        if (donor != null ? animHit || t >= 0.45f : t >= 0.18f)
                        {
                            // After the landing strike the claw cooldown is set 1.2 seconds out
                            // and control goes to phase 2.
                            Claw(2.8f, 80f, 48f, 0f, 18f, 0f);
                            nextClaw = Time.time + 1.2f;
                            Begin(2);
                        }
                        return true;
                    }
            }
            return false;
        }
    }
}
