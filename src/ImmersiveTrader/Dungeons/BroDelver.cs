/*
 * Gives a burrowing Brother its own phase machine on top of the base class. Think starts either a
 * snare cast or a dive, chosen by cooldown and distance. KindPhase then steps through Dive, Tunnel
 * and Lock, and Surface brings the body back up. While underground, the body is moved by writing
 * its position directly, with gravity and the capsule collider turned off. Aim points are stored
 * on the ZDO when a rite starts and read back when it lands. KindLook, KindPose and KindEffects
 * only shape the visuals for each phase.
 */
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Burrower. Ochre. The one that moves the fight rather than holding it:
    /// it vanishes into the floor and comes up under its target, and it mires
    /// anyone keeping their distance in wet earth.
    /// </summary>
    public sealed class BroDelver : Brother
    {
        /// <summary>
        /// These phase numbers are handed to Begin alongside base phases such as 0 and TameOut, so
        /// they share one numbering with them.
        /// </summary>
        internal const int Dive = 40;     // sinks into the floor where it stands
        internal const int Tunnel = 41;   // unseen, moving under the earth
        internal const int Lock = 42;     // waits under the marked spot, then bursts up
        internal const int SnareCast = 44;

        /// <summary>
        /// nextBurrow also works as a first-run flag: while it is zero, Think has not yet seeded
        /// either timer.
        /// </summary>
        private float nextBurrow, nextSnare;
        /// <summary>
        /// Captured when Tunnel ends; Lock comes up here one second later even if the target has
        /// moved away.
        /// </summary>
        private Vector3 lockAt;
        private int clawSide;
        private float dustAt;

        internal override string MeshName => "burrower";
        /// <summary>
        /// Reading this property flips clawSide, so consecutive claws alternate between the two
        /// triggers; any other read would also flip the side.
        /// </summary>
        protected override string ClawTrigger => (clawSide ^= 1) == 0 ? "attack_claw0" : "attack_claw1";
        protected override float ClawTimeout => 1.5f;
        protected override float ClawRecover => 1f;
        protected override string RiteTrigger => "attack_taunt";

        protected override string KindAnim(int ph) =>
            ph == Dive ? "attack_jump" : ph == SnareCast ? "attack_taunt" : null;

        protected override float AnimSpeed(int ph) => ph == SnareCast ? 1.6f : 1f;

        internal override float HeightFactor => 1f;
        internal override float Radius => 0.48f;
        internal override Color GlowColor => new Color(0.7f, 0.55f, 0.25f);

        internal override float ClawRange => 2.5f;
        internal override float ClawSlash => 36f;

        internal override float ClawWind => 0.6f;
        internal override float ClawGap => 2f;

        /// <summary>
        /// In the underground phases the position is written directly, so the base motion has to
        /// stay out of the way.
        /// </summary>
        internal override bool SkipMotion => phase == Dive || phase == Tunnel || phase == Lock;

        protected override bool Invisible(int ph) => ph == Tunnel || ph == Lock;

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo,
            ref float sinkTo, ref float glowTo)
        {
            float mh = Brother.MidHeight() * HeightFactor;
            if (ph == Dive)
                sinkTo = mh * 1.1f * Mathf.Clamp01((age - (donor != null ? 0.85f : 0f)) / 0.7f); // push in
            else if (ph == Tunnel || ph == Lock) sinkTo = mh * 1.2f; // below the floor entirely
            else if (ph == SnareCast) { leanTo = 16f; glowTo = 0.9f; }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR,
            ref float armL, ref float armR, ref float blade)
        {
            if (ph == Dive) { armL = 40f; armR = 40f; }
            else if (ph == SnareCast)
            {
                float w = Mathf.SmoothStep(0f, 1f, age / 0.5f);
                armL = 75f * w; armR = 75f * w;
            }
        }

        protected override void KindEffects(int ph, float age)
        {
            // The dust is the warning, and it never stops while unseen.
            if ((ph == Dive || ph == Tunnel) && Time.time > dustAt)
            {
                // The dust repeats every RiteBelow seconds for as long as Dive or Tunnel lasts.
                dustAt = Time.time + RiteBelow;
                Fx.Play("fx_footstep_mud_run", transform.position, Quaternion.identity, 2f, 1.5f);
            }
        }

        protected override void Think(Character t, float d)
        {
            // The first call seeds both cooldowns, so a snare becomes possible after 5 s and a
            // burrow after 9 s.
            if (nextBurrow == 0f) { float n = Time.time; nextBurrow = n + 9f; nextSnare = n + 5f; }

            // The snare is for someone keeping their distance.
            if (Time.time >= nextSnare && d < 22f && d > 3f)
            {
                nextSnare = Time.time + 11f;
                // The aim leads the target by half a second of its velocity; a target moving 6
                // units/s gets the bog 3 units ahead of it.
                nview.GetZDO().Set(AimKey, t.transform.position + t.GetVelocity() * 0.5f);
                Hold();
                Begin(SnareCast);
                return;
            }

            // And once in a while it goes under anyway, so it never stops moving.
            if (Time.time >= nextBurrow && d > 4f && d < 24f)
            {
                nextBurrow = Time.time + Random.Range(14f, 18f);
                Hold();
                Begin(Dive);
                return;
            }

            base.Think(t, d);
        }

        protected override bool KindPhase(int ph, float t)
        {
            Character target = this.target;
            switch (ph)
            {
                case SnareCast:
                    {
                        Hold();
                        if (target != null) Face(target.transform.position - transform.position);
                        // && binds tighter than ||: with a donor it fires on the animation hit
                        // once past RiteBelow, or at 1.6 s as a backstop; without a donor it fires
                        // at 0.6 s.
                        if (donor != null ? animHit && t >= RiteBelow || t >= 1.6f : t >= 0.6f)
                        {
                            Vector3 at = nview.GetZDO().GetVec3(AimKey, transform.position);
                            BogZone.Spawn(at, 1, 4f, 8f, 1.2f, character); // wet earth
                            Begin(donor != null ? DItem.TameOut : 0);
                        }
                        return true;
                    }
                case Dive:
                    {
                        Hold();
                        if (t >= (donor != null ? 1.05f : 0.7f))
                        {
                            // Turning the collider and gravity off keeps the sunken body from
                            // colliding or falling while it tunnels.
                            if (capsule != null) capsule.enabled = false;
                            body.useGravity = false;
                            Begin(Tunnel);
                        }
                        return true;
                    }
                case Tunnel:
                    {
                        // Velocity is zeroed every tick so physics drift does not fight the direct
                        // position writes below.
                        body.linearVelocity = Vector3.zero; // moved by position, never by velocity
                        body.useGravity = false;
                        if (target == null) { Surface(transform.position); return true; } // lost them: back up where we are
                        Vector3 to = target.transform.position - transform.position; to.y = 0f;
                        float dist = to.magnitude;
                        // Lock starts when the target is within 4 units on the flat, or after 3.2
                        // s of tunnelling, whichever comes first.
                        if (dist < 4f || t > 3.2f)
                        {
                            lockAt = target.transform.position;
                            nview.GetZDO().Set(AimBKey, lockAt);
                            BogZone.Spawn(lockAt, 2, 2.4f, 0f, 1f, character); // earth warns where it is coming up
                            Begin(Lock);
                        }
                        else
                        {
                            // The body moves 7.5 units per second along the flat direction and is
                            // snapped to ground height at each step.
                            Vector3 step = to / dist * 7.5f * Time.fixedDeltaTime;
                            Vector3 sp = transform.position + step;
                            sp.y = Brother.Ground(sp);
                            body.position = sp; transform.position = sp;
                            Face(to);
                        }
                        return true;
                    }
                case Lock:
                    {
                        body.linearVelocity = Vector3.zero; body.useGravity = false;
                        if (t >= 1f)
                        {
                            // The one-second wait gives the warning bog time to show; ground
                            // height is sampled again at the locked spot.
                            Vector3 at = lockAt; at.y = Brother.Ground(at);
                            Surface(at);
                            Burst(at, 2.4f, 0f, 48f, 55f);
                            Fx.Play("vfx_troll_groundslam", at, Quaternion.identity, 3f, 0.8f);
                            Begin(TameOut);
                        }
                        return true;
                    }
            }
            return false;
        }

        private void Surface(Vector3 at)
        {
            body.position = at; transform.position = at;
            // Surface also runs when the target is lost mid-tunnel, so it has to undo everything
            // Dive changed.
            if (capsule != null) capsule.enabled = true;
            body.useGravity = true;
            if (phase != TameOut) Begin(TameOut);
        }
    }
}
