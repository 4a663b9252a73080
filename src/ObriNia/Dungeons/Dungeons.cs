/*
 * Three hostile kinds built on Brother, each overriding the same hooks. Think runs while a target
 * is known and, when a cooldown deadline has passed and the distance fits, holds still and calls
 * Begin with one of the kind's phase numbers. KindPhase then runs that phase every tick until it
 * calls Begin again, and KindLook, KindPose and KindAnim shape the body for the phase under way.
 * Aim points that must outlast the choice are written into the networked object's data under
 * AimKey or AimBKey and read back when the effect fires. Every cooldown field is a Time.time
 * deadline that stays zero until Think's first call seeds it.
 */
using System;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A caster that keeps its distance. It throws a poison bolt, lays a mist where the player is heading,
    /// and heals the worst-hurt brother nearby.
    /// </summary>
    public sealed class BroSeer : Brother
    {
        /// <summary>
        /// Phase numbers for this kind. KindAnim, AnimSpeed, KindLook, KindPose and KindPhase all
        /// test against these, and give null, 1f, no change or false for any other phase.
        /// </summary>
        internal const int Bolt = 30;
        internal const int Mist = 31;
        internal const int Mend = 32;
        /// <summary>
        /// Time.time deadlines. Think treats nextBolt at zero as not yet started and seeds all
        /// three together on its first call.
        /// </summary>
        float nextBolt, nextMist, nextMend;
        /// <summary>
        /// Chosen when Mend starts and read again when the heal lands, so the heal goes to the
        /// brother picked at the start even if another has since fallen lower.
        /// </summary>
        Brother mendTarget;

        internal override string MeshName => "sentinel";
        protected override string ClawTrigger => "attack_poke";
        protected override float ClawTimeout => 1.9f;
        protected override float ClawRecover => 1.1f;
        protected override string RiteTrigger => "attack_protect";

        protected override string KindAnim(int ph)
        {
            if (ph == Bolt || ph == Mist) return "attack_cast";
            if (ph == Mend) return "attack_protect";
            return null;
        }

        protected override float AnimSpeed(int ph)
        {
            if (ph == Bolt || ph == Mist) return 1.35f;
            if (ph == Mend) return 1.3f;
            return 1f;
        }

        internal override float HeightFactor => 1.1f;
        internal override float Radius => 0.42f;

        internal override UnityEngine.Color GlowColor => new UnityEngine.Color(0.35f, 1f, 0.4f);

        /// <summary>
        /// Lean and glow ramp linearly over the first 0.5 s of any cast phase and then hold: at age
        /// 0.25, lean is -7 and glow 0.7; from 0.5 on they stay at -14 and 1.4.
        /// </summary>
        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo)
        {
            if (ph != Bolt && ph != Mist && ph != Mend) return;
            leanTo = -14f * UnityEngine.Mathf.Clamp01(age / 0.5f);
            glowTo = 1.4f * UnityEngine.Mathf.Clamp01(age / 0.5f);
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade)
        {
            if (ph != Bolt && ph != Mist && ph != Mend) return;
            // Arms come forward and up to meet the body, as if raising a hood or holding a lantern.
            float raise = UnityEngine.Mathf.SmoothStep(0f, 1f, age / 0.5f);
            armL = 72f * raise;
            armR = 72f * raise;
        }

        /// <summary>
        /// The checks run in priority order, mend over mist over bolt, and each one that fires
        /// returns, so at most one cast starts per call. Only when none is due does the spacing
        /// movement below run.
        /// </summary>
        protected override void Think(Character t, float d)
        {
            // First casts come 1.5 s (bolt), 8 s (mist) and 12 s (mend) after the first Think, not
            // at spawn.
            if (nextBolt == 0f) { float n = Time.time; nextBolt = n + 1.5f; nextMist = n + 8f; nextMend = n + 12f; }
            Face(t.transform.position - transform.position);

            Brother hurt = NeedsMending();
            // The mend deadline only moves when someone is below the threshold, so a due mend
            // waits and fires the moment a mate is hurt.
            if (Time.time >= nextMend && hurt != null) { mendTarget = hurt; nextMend = Time.time + 20f; Hold(); Begin(Mend); return; }
            // The mist aim leads the target by 0.4 s of its velocity: a player running at 5 m/s
            // gets it 2 m ahead. It is stored now and read back in KindPhase when the cast
            // releases.
            if (Time.time >= nextMist && d < 28f) { nextMist = Time.time + 15f; nviewAim(t.transform.position + t.GetVelocity() * 0.4f); Hold(); Begin(Mist); return; }
            if (Time.time >= nextBolt && d < 30f) { nextBolt = Time.time + 3.4f; Hold(); Begin(Bolt); return; }

            // It holds. Stands off, and comes round the side rather than closing.
            Vector3 away = transform.position - t.transform.position; away.y = 0f;
            // A band of 7 to 13.5 m: nearer than 7 it steps 6 m straight away, farther than 13.5
            // it heads for the target, and inside the band it strafes.
            if (d < 7f) { Walk(transform.position + away.normalized * 6f, 0.5f, true); return; }
            if (d > 13.5f) { Walk(t.transform.position, 12f, true); return; }
            // Cross(up, away) is horizontal and at right angles to the line between them. The sign
            // follows sin(0.25 t), which flips about every 12.6 s, so it circles one way and then
            // the other.
            Vector3 side = Vector3.Cross(Vector3.up, away).normalized * (Mathf.Sin(Time.time * 0.25f) > 0f ? 1f : -1f);
            Walk(transform.position + side * 3f, 0.4f, false);
        }

        /// <summary>
        /// Writes the mist aim into the networked object's data under AimKey, where the Mist branch
        /// of KindPhase reads it back.
        /// </summary>
        void nviewAim(Vector3 at) { nview.GetZDO().Set(AimKey, at); }

        /// <summary>
        /// Returns the mate with the lowest health fraction strictly under 0.75, or null. With
        /// mates at 0.8, 0.6 and 0.5 it picks the 0.5 one; on a tie the first one found stays.
        /// </summary>
        Brother NeedsMending()
        {
            Brother best = null; float low = 0.75f;
            foreach (Brother b in Mates(this))
            {
                float w = b.Self.GetHealthPercentage();
                if (w < low) { low = w; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Owns the three cast phases and returns true for them, false for any other. With a donor,
        /// a cast releases once animHit is set and t has reached RiteBelow, or at a hard cap;
        /// without one, at a fixed time.
        /// </summary>
        protected override bool KindPhase(int ph, float t)
        {
            Character c = target;
            if (ph == Bolt)
            {
                Hold();
                if (c != null) Face(c.transform.position - transform.position);
                // && binds tighter than ||, so this reads (animHit && t >= RiteBelow) || t >=
                // 1.9f: the cap fires even if the animation never reports its hit.
                if ((donor != null ? animHit && t >= RiteBelow || t >= 1.9f : t >= 0.6f))
                {
                    if (c != null) ShootBolt(c);
                    Begin(donor != null ? 9 : 0);
                }
                return true;
            }
            if (ph == Mist)
            {
                Hold();
                if (c != null) Face(c.transform.position - transform.position);
                if ((donor != null ? animHit && t >= RiteBelow || t >= 1.9f : t >= 0.7f))
                {
                    // Reads back the aim Think stored, falling back to the caster's own position
                    // if none is set.
                    BogZone.Spawn(nview.GetZDO().GetVec3(AimKey, transform.position), 0, 4f, 6f, 1.2f, character);
                    Begin(donor != null ? 9 : 0);
                }
                return true;
            }
            if (ph == Mend)
            {
                Hold();
                // The target may have died between the pick and now, so Alive is checked here and
                // again before the heal.
                if (mendTarget != null && mendTarget.Alive) Face(mendTarget.transform.position - transform.position);
                if ((donor != null ? animHit && t >= RiteBelow || t >= 2.6f : t >= 0.9f))
                {
                    if (mendTarget != null && mendTarget.Alive)
                    {
                        mendTarget.HealBy(0.10f);
                        BrotherLook.Green(mendTarget.transform.position + Vector3.up, 1.4f);
                    }
                    Begin(donor != null ? 9 : 0);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back to ShootSpit when there is no scene or no orb prefab. Otherwise it fires an
        /// orb at the ground 0.45 s ahead of the target, then schedules a second shard from that
        /// landing point.
        /// </summary>
        void ShootBolt(Character t)
        {
            ZNetScene s = ZNetScene.instance;
            if (s == null || s.GetPrefab(Vfx.Orb) == null) { ShootSpit(t); return; }
            Vector3 from = HandPoint("R_Hand");
            Vector3 to = t.transform.position + t.GetVelocity() * 0.45f;
            // The aim is pinned 0.15 m above the ground under the lead point, so the orb lands on
            // the ground rather than at body height.
            to.y = Ground(to) + 0.15f;
            HitData hit = new HitData { m_blockable = true, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            hit.m_damage.m_poison = 14f;
            hit.m_damage.m_spirit = 6f;

            // Estimated flight time at 16 m/s, clamped to 0.25–2.2 s: 8 m gives 0.5 s, 48 m would
            // give 3 s and is cut to 2.2.
            float fly = Mathf.Clamp(Vector3.Distance(from, to) / 16f, 0.25f, 2.2f);
            Launch(Vfx.Orb, from, to, Vector3.zero, 16f, hit);
            Vfx.Everywhere(nview, "sfx_stafforbofahri_cast", from, 1f);

            // It stops where it was aimed rather than answering where they stand by the time it lands.
            Vector3 at = to;
            // Fires 0.05 s after the estimated landing. It reads the target field at that moment,
            // not the parameter t, so it follows whoever is the target then and does nothing if
            // there is none or it is dead.
            After(fly + 0.05f, () =>
            {
                if (target == null || target.IsDead()) return;
                HitData shard = new HitData { m_blockable = true, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
                shard.m_damage.m_poison = 10f;
                shard.m_damage.m_spirit = 4f;
                // Rises from where it landed rather than from the caster again.
                Vector3 up = at + Vector3.up * RiteBelow;
                // Unlike the orb, the shard aims at the target's current centre and passes its
                // velocity along.
                Launch(Vfx.Shard, up, target.GetCenterPoint(), target.GetVelocity(), 13f, shard);
            });
        }

        /// <summary>Spits a venom ball at the player.</summary>
        void ShootSpit(Character t)
        {
            // Unlike ShootBolt, a missing prefab here only logs a warning and nothing is fired.
            ZNetScene s = ZNetScene.instance;
            if (s == null || s.GetPrefab("BonemawSerpent_projectile") == null)
            {
                Host.Log.LogWarning("IT dung: BonemawSerpent_projectile is not in the game, the Seer has no bolt.");
                return;
            }

            Vector3 from = HandPoint("R_Hand");
            HitData hit = new HitData { m_blockable = true, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            hit.m_damage.m_poison = 18f;
            hit.m_damage.m_spirit = 8f;

            // Goes straight at the target's centre with its velocity passed in, at 17 m/s.
            Launch("BonemawSerpent_projectile", from, t.GetCenterPoint(), t.GetVelocity(), 17f, hit);
            Fx.Play("sfx_bonemaw_serpent_spit", from, Quaternion.identity, 3f, 1f);
        }

        float height() => MidHeight() * HeightFactor;
    }

    /// <summary>
    /// Closes on the player with a leap that lands behind them, then claws.
    /// </summary>
    public sealed class BroGhoul : Brother
    {
        /// <summary>
        /// Phases in the 20s run Crouch, then Leap, then Land; each is started from the previous
        /// one's branch in KindPhase.
        /// </summary>
        internal const int Crouch = 20;
        internal const int Leap = 21;
        internal const int Land = 22;
        /// <summary>
        /// Zero until the first Think, which sets it 6 s out; after each pounce it moves on by a
        /// random 13–17 s.
        /// </summary>
        float nextPounce;
        /// <summary>
        /// leapTo comes from BehindSpot when the pounce is chosen. leapFrom is set there too but is
        /// taken again when Crouch ends, in case the ghoul has moved since.
        /// </summary>
        Vector3 leapFrom, leapTo;

        /// <summary>
        /// One hand then the other rather than both together.
        /// </summary>
        int clawSide;
        internal override string MeshName => "horror";
        /// <summary>
        /// Each read flips clawSide, so successive claws alternate claw1, claw0, claw1. Any other
        /// read of this property also advances the alternation.
        /// </summary>
        protected override string ClawTrigger { get { clawSide ^= 1; return clawSide != 0 ? "attack_claw1" : "attack_claw0"; } }
        protected override float ClawTimeout => 1.3f;
        protected override float ClawRecover => 0.85f;
        protected override string RiteTrigger => "attack_taunt";

        protected override string KindAnim(int ph) => ph == Crouch ? "attack_jump" : null;

        internal override float HeightFactor => 0.85f;
        internal override float Radius => 0.5f;
        internal override UnityEngine.Color GlowColor => new UnityEngine.Color(0.50f, 1f, RiteBelow);

        internal override float ClawRange => 2.4f;
        internal override float ClawSlash => 32f;
        internal override bool Quadruped => true;
        internal override float WalkAmplitude => 24f;
        internal override float ClawWind => 0.42f;
        internal override float ClawGap => 1.5f;
        internal override bool SkipMotion => phase == Leap;

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo)
        {
            if (ph == Crouch) { leanTo = 26f; squashTo = 0.72f; glowTo = 0.8f; return; }
            if (ph == Leap) { leanTo = 38f; squashTo = 1.18f; return; }
            if (ph == Land) { leanTo = 20f; squashTo = 0.85f; }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade)
        {
            if (ph == Crouch) { legL = 20f; legR = 20f; armL = -12f; armR = -12f; return; }
            if (ph == Leap) { legL = -32f; legR = -32f; armL = 55f; armR = 55f; return; }
            if (ph == Land) { legL = 0f; legR = 0f; armL = 30f; armR = 30f; }
        }

        protected override void Think(Character t, float d)
        {
            if (nextPounce == 0f) nextPounce = Time.time + 6f;
            // The pounce needs 4.5–16 m. Out of that range the deadline is left alone, so a ready
            // pounce fires as soon as the player comes into range.
            if (Time.time >= nextPounce && d > 4.5f && d < 16f)
            {
                nextPounce = Time.time + UnityEngine.Random.Range(13f, 17f);
                BehindSpot(t);
                Hold();
                Begin(Crouch);
                return;
            }
            base.Think(t, d);
        }

        /// <summary>Lands behind the player, on open ground, so they are never left facing it when it gets there.</summary>
        void BehindSpot(Character t)
        {
            Vector3 tp = t.transform.position;
            Vector3 toward = t.transform.forward;
            toward.y = 0f;
            // A horizontal facing shorter than 0.1 has no usable direction, so the line from the
            // player to the ghoul stands in for it.
            if (toward.sqrMagnitude < 0.01f) toward = (transform.position - tp).normalized;
            toward.Normalize();

            Vector3 spot = tp - toward * 1.9f;
            // Not inside a wall or a cliff. Nowhere to go means it lands closer behind rather than in them.
            if (Physics.Linecast(tp + Vector3.up, spot + Vector3.up, SolidMask) || Physics.CheckSphere(spot + Vector3.up * 1.0f, 0.5f, SolidMask))
                spot = tp - toward * 1.0f;
            spot.y = Ground(spot);
            leapFrom = transform.position;
            leapTo = spot;
        }

        protected override bool KindPhase(int ph, float t)
        {
            if (ph == Crouch)
            {
                Hold();
                if (target != null) Face(target.transform.position - transform.position);
                // The capsule becomes a trigger for the flight, so it passes through the player
                // and obstacles instead of colliding with them.
                if (t >= (donor != null ? 0.9f : 0.55f)) { leapFrom = transform.position; if (capsule != null) capsule.isTrigger = true; Begin(Leap); }
                return true;
            }

            if (ph == Leap)
            {
                // Carried through the air on a short arc rather than by physics, so it arrives where aimed.
                float f = Mathf.Clamp01(t / (donor != null ? 0.55f : 0.5f));
                Vector3 at = Vector3.Lerp(leapFrom, leapTo, f);
                at.y += 1.9f * Mathf.Sin(f * Mathf.PI);
                body.position = at;
                transform.position = at;                   // the renderer sits on the root, out from under the body
                // Velocity is zeroed and gravity turned off each tick so the rigidbody does not
                // drift from the scripted arc.
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
                Face(leapTo - leapFrom);
                if (f >= 1f)
                {
                    // On arrival the solid collider and gravity come back before Land starts.
                    if (capsule != null) capsule.isTrigger = false;
                    body.useGravity = true;
                    if (target != null) Face(target.transform.position - transform.position);
                    Begin(Land);
                }
                return true;
            }

            if (ph == Land)
            {
                Hold();
                if (target != null) Face(target.transform.position - transform.position);
                // The landing strike fires once. nextClaw is pushed 1.2 s out so an ordinary claw
                // does not follow at once.
                if (donor != null ? animHit || t >= 0.45f : t >= 0.18f) { Claw(2.8f, 80, 48, 0, 18); nextClaw = Time.time + 1.2f; Begin(2); }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Comes up UNDER the player rather than coming down at them. It sinks in and travels under the ground
    /// towards them, then a burst of stone punches up where it surfaces and knocks the player off.
    /// </summary>
    public sealed class BroDelver : Brother
    {
        /// <summary>
        /// Dive, Tunnel and Lock run in that order and end in Surface; SnareCast is a separate
        /// cast.
        /// </summary>
        internal const int Dive = 40;
        internal const int Tunnel = 41;
        internal const int Lock = 42;
        internal const int SnareCast = 44;
        float nextBurrow;
        float nextSnare;
        Vector3 lockAt;
        int clawSide;
        /// <summary>
        /// Time.time before which no more dust plays.
        /// </summary>
        float dustAt;

        internal override string MeshName => "burrower";
        protected override string ClawTrigger { get { clawSide ^= 1; return clawSide != 0 ? "attack_claw1" : "attack_claw0"; } }
        protected override float ClawTimeout => 1.5f;
        protected override float ClawRecover => 1.0f;
        protected override string RiteTrigger => "attack_taunt";

        protected override string KindAnim(int ph) => ph == SnareCast ? "attack_taunt" : ph == Dive ? "attack_jump" : null;
        protected override float AnimSpeed(int ph) => ph == SnareCast ? 1.6f : 1f;

        internal override float HeightFactor => 1.0f;
        internal override float Radius => 0.48f;
        internal override UnityEngine.Color GlowColor => new UnityEngine.Color(0.7f, 0.55f, 0.25f);

        internal override float ClawRange => 2.5f;
        internal override float ClawSlash => 36f;
        internal override float ClawWind => 0.6f;
        internal override float ClawGap => 2.0f;
        internal override bool SkipMotion => phase == Dive || phase == Tunnel || phase == Lock;

        protected override bool Invisible(int ph) => ph == Tunnel || ph == Lock;

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo)
        {
            float h = MidHeight() * HeightFactor;
            // With a donor, sinking waits 0.85 s and then ramps over 0.7 s up to 1.1 × height. At
            // age 1.2 that gives (0.35 / 0.7) × 1.1h = 0.55h. Without a donor it starts at once.
            if (ph == Dive) { sinkTo = h * 1.1f * UnityEngine.Mathf.Clamp01((age - (donor != null ? 0.85f : 0f)) / 0.7f); return; }
            if (ph == Tunnel || ph == Lock) { sinkTo = h * 1.2f; return; }
            if (ph == SnareCast) { leanTo = 16f; glowTo = 0.9f; }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade)
        {
            if (ph == Dive) { armL = 40f; armR = 40f; return; }
            if (ph == SnareCast)
            {
                float up = UnityEngine.Mathf.SmoothStep(0f, 1f, age / 0.5f);
                armL = 75f * up;
                armR = 75f * up;
            }
        }

        /// <summary>A trail of dirt at the surface while it is moving under it, so it is seen coming.</summary>
        protected override void KindEffects(int ph, float age)
        {
            if (ph != Dive && ph != Tunnel) return;
            // Plays at most once every RiteBelow seconds, at the creature's own position, which is
            // under the ground while tunnelling.
            if (Time.time > dustAt) { dustAt = Time.time + RiteBelow; Fx.Play("fx_footstep_mud_run", transform.position, Quaternion.identity, 2f, 1.5f); }
        }

        protected override void Think(Character t, float d)
        {
            // First snare 5 s and first burrow 9 s after the first Think. The snare is tested
            // first, so it wins when both are due.
            if (nextBurrow == 0f) { float n = Time.time; nextBurrow = n + 9f; nextSnare = n + 5f; }

            // The snare first, whenever it is ready and there is a player to lay it for.
            if (Time.time >= nextSnare && d < 22f && d > 3f)
            {
                nextSnare = Time.time + 11f;
                // The snare aim leads by 0.5 s of velocity and is stored for the SnareCast
                // release.
                nview.GetZDO().Set(AimKey, t.transform.position + t.GetVelocity() * 0.5f);
                Hold();
                Begin(SnareCast);
                return;
            }
            if (Time.time >= nextBurrow && d > 4f && d < 24f)
            {
                nextBurrow = Time.time + UnityEngine.Random.Range(14f, 18f);
                Hold();
                Begin(Dive);
                return;
            }
            base.Think(t, d);
        }

        protected override bool KindPhase(int ph, float t)
        {
            Character c = target;

            if (ph == SnareCast)
            {
                Hold();
                if (c != null) Face(c.transform.position - transform.position);
                if ((donor != null ? animHit && t >= RiteBelow || t >= 1.6f : t >= 0.6f))
                {
                    BogZone.Spawn(nview.GetZDO().GetVec3(AimKey, transform.position), 1, 4f, 8f, 1.2f, character);
                    Begin(donor != null ? 9 : 0);
                }
                return true;
            }

            if (ph == Dive)
            {
                Hold();
                if (t >= (donor != null ? 1.05f : 0.7f))
                {
                    // With the collider off and no gravity, it can sit below the surface without
                    // being pushed out or falling.
                    if (capsule != null) capsule.enabled = false;
                    body.useGravity = false;
                    Begin(Tunnel);
                }
                return true;
            }

            if (ph == Tunnel)
            {
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
                // With no target it comes up where it is.
                if (c == null) { Surface(transform.position); return true; }

                Vector3 dir = c.transform.position - transform.position; dir.y = 0f;
                float len = dir.magnitude;

                // Close enough, or it has been under too long and is just going to arrive somewhere. Locks on
                // THIS ground rather than on them, so it does not follow them about during the delay.
                if (len < 4f || t > 3.2f)
                {
                    lockAt = c.transform.position;
                    // Stored in the networked data as well as the local field; this phase only
                    // reads lockAt.
                    nview.GetZDO().Set(AimBKey, lockAt);
                    BogZone.Spawn(lockAt, 2, 2.4f, 0f, 1f, character);
                    Begin(Lock);
                    return true;
                }

                // len is at least 4 here, so the division is safe. At 7.5 m/s with a 0.02 s fixed
                // step it moves 0.15 m per tick. The 3.2 s cap covers at most 24 m, the same as
                // the widest burrow range.
                Vector3 step = (dir / len) * 7.5f * Time.fixedDeltaTime;
                Vector3 next = transform.position + step;
                next.y = Ground(next);         // the hill: it climbs and descends with the terrain under it
                body.position = next;
                transform.position = next;
                Face(dir);
                return true;
            }

            if (ph == Lock)
            {
                body.linearVelocity = Vector3.zero;
                body.useGravity = false;
                // A one-second warning at the locked spot before the burst; the player is free to
                // step off it.
                if (t >= 1.0f)
                {
                    Vector3 at = lockAt;
                    // lockAt carries the player's height, which may be in the air, so the ground
                    // is sampled again under it.
                    at.y = Ground(at);
                    Surface(at);

                    Burst(at, 2.4f, 0f, 48f, 55f);
                    Fx.Play("vfx_troll_groundslam", at, Quaternion.identity, 3f, 0.8f);
                    Begin(9);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Puts it at the given point, turns the collider and gravity back on, and starts phase 9.
        /// Used both after Lock and when the target is lost while tunnelling.
        /// </summary>
        void Surface(Vector3 at)
        {
            body.position = at; transform.position = at;
            if (capsule != null) capsule.enabled = true;
            body.useGravity = true;
            // Skips calling Begin again when the phase is already 9.
            if (phase != 9) Begin(9);
        }
    }
}
