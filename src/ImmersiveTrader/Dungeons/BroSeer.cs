using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Green. Rides a Sentinel frame. Three rites and no claws at all. A bolt of
    /// poison and spite, a bog dropped under the target's feet, and a mending
    /// warmth laid on whichever Brother is hurting most. Built to stand behind
    /// the front line and decide the fight.
    /// </summary>
    public sealed class BroSeer : Brother
    {
        internal const int Bolt = 30;
        internal const int Mist = 31;
        internal const int Mend = 32;

        private float nextBolt, nextMist, nextMend;
        private Brother mendTarget;

        internal override string MeshName => "sentinel";

        // No melee at all: the claw slot runs a ranged rite.
        protected override string ClawTrigger => "attack_poke";
        protected override float ClawTimeout => 1.9f;   // casts are slower
        protected override float ClawRecover => 1.1f;
        protected override string RiteTrigger => "attack_protect";

        protected override string KindAnim(int ph) =>
            ph == Bolt || ph == Mist ? "attack_cast" :
            ph == Mend ? "attack_protect" : null;

        protected override float AnimSpeed(int ph) =>
            ph == Bolt || ph == Mist ? 1.35f :
            ph == Mend ? 1.3f : 1f;

        internal override float HeightFactor => 1.1f;
        internal override float Radius => 0.42f;
        internal override Color GlowColor => new Color(0.35f, 1f, 0.4f);

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo,
            ref float sinkTo, ref float glowTo)
        {
            if (ph == Bolt || ph == Mist || ph == Mend)
            {
                // A cast, not a charge. Straighten up and let the eyes burn.
                leanTo = -14f * Mathf.Clamp01(age / 0.5f);
                glowTo = 1.4f * Mathf.Clamp01(age / 0.5f);
            }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR,
            ref float armL, ref float armR, ref float blade)
        {
            if (ph == Bolt || ph == Mist || ph == Mend)
            {
                // Both arms raised while the staff works.
                float w = Mathf.SmoothStep(0f, 1f, age / 0.5f);
                armL = 72f * w;
                armR = 72f * w;
            }
        }

        protected override void Think(Character t, float d)
        {
            // Zero means unscheduled, so the first Think seeds all three timers from the current
            // time; 1.5, 8 and 12 seconds out means bolt, then bog, then mending.
            if (nextBolt == 0f)
            {
                float n = Time.time;
                nextBolt = n + 1.5f;          // first one comes early, it announces itself
                nextMist = n + 8f;
                nextMend = n + 12f;
            }

            Face(t.transform.position - transform.position);

            // Mending comes first: losing a Brother is losing the whole fight.
            if (Time.time >= nextMend && NeedsMending() != null)
            {
                // The target is stored for KindPhase, which heals whoever this was even if another
                // mate is hurt worse by the time the cast lands.
                mendTarget = NeedsMending();
                nextMend = Time.time + 20f;
                Hold();
                Begin(Mend);
                return;
            }

            if (Time.time >= nextMist && d < 28f)
            {
                nextMist = Time.time + 15f;
                // The bog aim leads the target by 0.4 seconds of its velocity and goes on the ZDO,
                // where the Mist phase reads it back when the cast fires.
                nviewAim(t.transform.position + t.GetVelocity() * 0.4f);
                Hold();
                Begin(Mist);
                return;
            }

            if (Time.time >= nextBolt && d < 30f)
            {
                nextBolt = Time.time + 3.4f;
                Hold();
                Begin(Bolt);
                return;
            }

            // Otherwise keep back, and keep moving so it is never a statue.
            Vector3 away = transform.position - t.transform.position; away.y = 0f;
            // Closer than 7 it backs off, farther than 13.5 it closes in, and between the two it
            // strafes, so it settles in a ring 7 to 13.5 units out.
            if (d < 7f) Walk(transform.position + away.normalized * 6f, 0.5f);
            else if (d > 13.5f) Walk(t.transform.position, 12f);
            else
            {
                // The sine of time times 0.25 flips sign about every 12.6 seconds, so the strafe
                // switches sides on a slow, steady beat.
                Vector3 side = Vector3.Cross(Vector3.up, away).normalized
                    * (Mathf.Sin(Time.time * 0.25f) > 0f ? 1f : -1f);
                Walk(transform.position + side * 3f, 0.4f, false);
            }
        }

        private void nviewAim(Vector3 at) { nview.GetZDO().Set(AimKey, at); }

        /// <summary>
        /// Returns the living mate with the lowest health fraction below 0.75, or null when none
        /// are that hurt. Mates at exactly 0.75 are left out.
        /// </summary>
        private Brother NeedsMending()
        {
            Brother worst = null;
            float most = 0.75f;
            foreach (Brother b in Brother.Mates(this))
            {
                float p = b.Self.GetHealthPercentage();
                if (p < most) { most = p; worst = b; }
            }
            return worst;
        }

        protected override bool KindPhase(int ph, float t)
        {
            Character target = this.target;
            switch (ph)
            {
                case Bolt:
                    {
                        Hold();
                        if (target != null) Face(target.transform.position - transform.position);
                        // Wait for the cast's own frame where the true aim stands;
                        // the timer is only the backstop if it is never played.
                        if (donor != null ? animHit && t >= RiteBelow || t >= 1.9f : t >= 0.6f)
                        {
                            if (target != null) ShootBolt(target);
                            // With a donor the phase hands over to TameOut, and without one to
                            // phase 0.
                            Begin(donor != null ? DItem.TameOut : 0);
                        }
                        return true;
                    }
                case Mist:
                    {
                        Hold();
                        if (target != null) Face(target.transform.position - transform.position);
                        if (donor != null ? animHit && t >= RiteBelow || t >= 1.9f : t >= 0.7f)
                        {
                            // Reads the aim Think stored, and falls back to the Seer's own feet if
                            // none was set.
                            Vector3 at = nview.GetZDO().GetVec3(AimKey, transform.position);
                            BogZone.Spawn(at, 0, 4f, 6f, 1.2f, character);
                            Begin(donor != null ? DItem.TameOut : 0);
                        }
                        return true;
                    }
                case Mend:
                    {
                        Hold();
                        // The mend target can die during the cast, so it is checked again both
                        // when facing it and when the heal lands.
                        if (mendTarget != null && mendTarget.Alive)
                            Face(mendTarget.transform.position - transform.position);
                        // Mending waits longer than the two attack casts: 2.6 seconds as a
                        // backstop with a donor, 0.9 seconds without one.
                        if (donor != null ? animHit && t >= RiteBelow || t >= 2.6f : t >= 0.9f)
                        {
                            if (mendTarget != null && mendTarget.Alive)
                            {
                                mendTarget.HealBy(0.1f);
                                BrotherLook.Green(mendTarget.transform.position + Vector3.up, 1.4f);
                            }
                            Begin(donor != null ? DItem.TameOut : 0);
                        }
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// The bolt itself: a green orb thrown where the target is heading, and a
        /// shard after it once the orb has landed. Without the orb, a poison spit.
        /// </summary>
        private void ShootBolt(Character t)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.GetPrefab("ITD_OrbGreen") == null)
            {
                ShootSpit(t); // The orb was never built; a poison spit is not nothing
                return;
            }
            Vector3 from = HandPoint("R_Hand");
            Vector3 to = t.transform.position + t.GetVelocity() * 0.45f;
            // The landing point is dropped to 0.15 above the ground so the orb comes down at the
            // target's feet and not at its body height.
            to.y = Brother.Ground(to) + 0.15f;

            HitData hit = new HitData { m_blockable = true, m_dodgeable = true,
                m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            hit.m_damage.m_poison = 14f;
            hit.m_damage.m_spirit = 6f;

            // This is the orb's time of flight at 16 units per second, clamped to between 0.25 and
            // 2.2 seconds. At 8 units away it comes to 0.5 seconds.
            float life = Mathf.Clamp(Vector3.Distance(from, to) / 16f, 0.25f, 2.2f);
            Launch("ITD_OrbGreen", from, to, Vector3.zero, 16f, hit);
            Vfx.Everywhere(nview, "sfx_stafforbofahri_cast", from, 1f);
            Vector3 at = to;

            // The shard fires once the orb should have landed. It goes from above the landing
            // point at whoever is targeted at that moment, aimed with the target's velocity.
            void proof()
            {
                if (target == null || target.IsDead())
                    return;

                HitData shard = new HitData { m_blockable = true, m_dodgeable = true,
                    m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
                shard.m_damage.m_poison = 10f;
                shard.m_damage.m_spirit = 4f;
                Vector3 start = at + Vector3.up * RiteBelow;
                Launch("ITD_OrbGreenShard", start, target.GetCenterPoint(), target.GetVelocity(),
                    13f, shard);
            }
            // The extra 0.05 makes sure the shard comes after the orb arrives and not on the same
            // frame.
            After(life + 0.05f, proof);
        }

        /// <summary>Until the green orb is actually in the game, a spit is not nothing.</summary>
        private void ShootSpit(Character t)
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene or this prefab the Seer logs once and simply does not attack.
            GameObject proj = scene != null ? scene.GetPrefab("BonemawSerpent_projectile") : null;
            if (proj == null)
            {
                Host.Log.LogWarning("IT dung: BonemawSerpent_projectile is not in the game, the Seer has no bolt.");
                return;
            }

            Vector3 from = HandPoint("R_Hand");
            HitData hit = new HitData { m_blockable = true, m_dodgeable = true,
                m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            hit.m_damage.m_poison = 18f;
            hit.m_damage.m_spirit = 8f;
            Launch("BonemawSerpent_projectile", from, t.GetCenterPoint(), t.GetVelocity(), 17f, hit);
            Fx.Play("sfx_bonemaw_serpent_spit", from, Quaternion.identity, 3f, 1f);
        }

        private float height() { return Brother.MidHeight() * HeightFactor; }
    }
}
