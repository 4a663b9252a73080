/*
 * Defines one boss kind on top of the shared Brother base: its size, melee numbers, poses and
 * glow, and its special attacks run as numbered phases. Think picks by cooldown and target
 * distance between a ring of fire, a rush and a sword wave, each started with Hold then Begin.
 * KindPhase then steps the current phase by its age t, while KindLook, KindPose, RigPose and
 * KindEffects shape how each phase looks. The ring runs Kneel, Ring, Fire: eight orbs circle him
 * and are thrown one by one, with the launched count and the orbs list shared between KindPhase
 * and KindEffects. SpawnOne places and scales one boss ahead of a player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// Draugmar the Hollow Knight: slow, tall, and mailed. He KNEELS to draw power from
    /// the floor, stands up wreathed in eight fire balls, and THROWS each one at the
    /// player. He also rushes at a distant player and lands with a ground slam, and
    /// sends a wave of strikes along the floor with his sword.
    /// </summary>
    public sealed class BroWarrior : Brother
    {
        internal override string MeshName
        {
            get { return "warrior"; }
        }

        // He stands guard for the whole ring.
        protected override float ClawTimeout
        {
            get { return RingTime; }
        }

        protected override float ClawRecover
        {
            get { return 1f; }
        }

        // ---- the ring -------------------------------------------------------

        internal const int Kneel = 50, Ring = 51, Fire = 52, Rush = 53, RushLand = 54,
            RushWind = 55, Wave = 56;

        /// <summary>
        /// Only Wave and Kneel name an animation; every other phase returns null.
        /// </summary>
        protected override string KindAnim(int ph)
        {
            return ph == Wave ? "attack_mace" : ph == Kneel ? "attack_fire" : null;
        }

        // Knees out and spine forward while he crouches; rigDrop lowers him by what
        // the bent thigh takes off his height.
        protected override void RigPose(int ph, float age)
        {
            // The crouch target eases from 0 to 1 over 0.4 s of RushWind, holds at RiteBelow
            // during Rush, and is 0 in every other phase.
            float wanted = ph == RushWind ? Mathf.SmoothStep(0f, 1f, age / 0.4f)
                         : ph == Rush ? RiteBelow : 0f;

            // Eased, so dropping the pose does not snap.
            crouch = Mathf.MoveTowards(crouch, wanted,
                Time.deltaTime * (wanted > crouch ? 4f : 3f));

            // At full crouch each thigh and shin turn 52°. Crouch rises at 4 per second and falls
            // at 3, so going from 1 back to 0 takes about a third of a second.
            float flex = 52f * crouch;
            foreach (string side in new[] { "Left", "Right" })
            {
                donor.Turn(side + "UpLeg", new Vector3(-flex, 0f, 0f)); // thigh forward
                donor.Turn(side + "Leg", new Vector3(flex, 0f, 0f));    // shin folds back
            }
            donor.Turn("Spine", new Vector3(16f * crouch, 0f, 0f));
            donor.Turn("Spine1", new Vector3(10f * crouch, 0f, 0f));
            donor.Turn("RightArm", new Vector3(45f * crouch, 0f, 0f));

            // The drop is the thigh length times (1 − cos flex). For a 0.9 m thigh at 52°, that is
            // 0.9 × 0.384, about 0.35 m. 0.9 is used when either bone is not found.
            int thigh = donor.Find("LeftUpLeg"), shin = donor.Find("LeftLeg");
            float leg = thigh >= 0 && shin >= 0
                ? Vector3.Distance(donor.Bones[thigh].position, donor.Bones[shin].position) : 0.9f;
            rigDrop = leg * (1f - Mathf.Cos(flex * Mathf.Deg2Rad));
        }

        internal override float HeightFactor
        {
            get { return 1.0f; }
        }

        internal override float TargetHeight
        {
            // OrbAt falls back to this height when there is no donor.
            get { return 3.5f; }
        }

        internal override float Radius
        {
            get { return 0.75f; }
        }

        internal override Color GlowColor
        {
            get { return new Color(1f, 0.55f, 0.15f); }
        }

        internal override bool HasRite
        {
            get { return false; }
        }

        internal override float WalkAmplitude
        {
            get { return 22f; }
        }

        // ---- the melee ------------------------------------------------------

        internal override float ClawRange
        {
            get { return 3.4f; }
        }

        internal override float ClawHalfAngle
        {
            get { return 60f; }
        }

        internal override float ClawWind
        {
            get { return 0.75f; }
        }

        internal override float ClawGap
        {
            get { return 3f; }
        }

        internal override float ClawSlash
        {
            get { return 78f; }
        }

        // ---- motion ---------------------------------------------------------

        // The rush moves him itself, so the normal motion stands down.
        internal override bool SkipMotion
        {
            // During Rush, KindPhase sets the body and transform positions itself.
            get { return phase == Rush; }
        }

        protected override int WeaponArm()
        {
            return 2;
        }

        /// <summary>
        /// Kneel squashes to 1 − FireGap, which is 0.8, over 0.8 s. That matches the 0.8 used in
        /// Ring and Fire, so no jump occurs between phases. Glow climbs to 1.2 over the first
        /// second, then to 2.2.
        /// </summary>
        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo)
        {
            if (ph == Kneel)
            {
                squashTo = 1f - FireGap * Mathf.SmoothStep(0f, 1f, age / 0.8f);
                leanTo = 8f;
                glowTo = 1.2f * Mathf.Clamp01(age / 1f);
            }
            else if (ph == Ring || ph == Fire)
            {
                squashTo = 0.8f;
                glowTo = 2.2f;
            }
            else if (ph == Rush)
            {
                leanTo = 20f;
            }
            else if (ph == RushLand)
            {
                leanTo = 6f;
                squashTo = 0.92f;
            }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade)
        {
            if (ph == Kneel)
            {
                // The left arm swings from 125° to 28° and the legs spread to ±34° over 0.8 s.
                // These are the same values Ring and Fire hold.
                float k = Mathf.SmoothStep(0f, 1f, age / 0.8f);
                armL = Mathf.Lerp(125f, 28f, k);
                armR = 20f;
                legL = 34f * k;
                legR = -34f * k;
                // The blade comes up with the first orb and is STANDING (200 deg) by the ring.
                blade = 200f * Mathf.SmoothStep(0f, 1f, (age - FireLead) / 0.55f);
            }
            else if (ph == Ring)
            {
                armL = 28f;                                 // arms from his sword to the orbs
                blade = 200f;
                // The right arm sways ±6° around 20° while the orbs circle.
                armR = 20f + 6f * Mathf.Sin(age * 6f);
                legL = 34f;
                legR = -34f;
            }
            else if (ph == Fire)
            {
                armL = 28f;
                blade = 200f;
                armR = 70f;                                 // throws follow the orbs out
                legL = 34f;
                legR = -34f;
            }
            else if (ph == Rush)
            {
                // Driving his knees: alternate hips.
                float lift = Mathf.Sin(age * 20f);
                // sin(age·20) gives about 3.2 full leg swings per second.
                legL = 38f * lift;
                legR = -38f * lift;
                armR = 58f;
                armL = -12f;
            }
            else if (ph == RushLand)
            {
                armR = 40f;
                armL = 20f;
            }
        }

        /// <summary>
        /// Cooldown deadlines in Time.time. They stay 0 until Think's first call sets them.
        /// </summary>
        private float nextRing;
        private float nextRush;
        private float nextWave;
        /// <summary>
        /// Eased crouch amount, from 0 to 1, that RigPose keeps between frames.
        /// </summary>
        private float crouch;
        /// <summary>
        /// Orbs thrown so far in the current Fire phase. It is reset just before Ring starts.
        /// </summary>
        private int launched;

        // The ring keeps turning from the moment it stands through every throw.
        private float RingClock(int ph, float age)
        {
            // Fire keeps counting on from RingTime, so the orbs carry on turning without a jump.
            // Ring ends at 1.7, and Fire at age 0 gives 1.7 as well.
            if (ph == Fire)
                return RingTime + age;
            return ph == Ring ? age : 0f;
        }

        // ---- the ring of fire ------------------------------------------------

        private Vector3 OrbAt(int i, float t)
        {
            float stand = donor != null ? donor.Stand : TargetHeight;
            // The eight orbs sit 45° apart and turn at 140°/s. With a stand of 3.5 m, they circle
            // 3.92 m up at a radius of 1.4 m.
            float spin = (i * 360f / Balls + t * 140f) * Mathf.Deg2Rad;      // they spin as they burn
            return transform.position + Vector3.up * (stand * 1.12f)
                + new Vector3(Mathf.Cos(spin), 0f, Mathf.Sin(spin)) * (stand * 0.4f);
        }

        protected override void KindEffects(int ph, float age)
        {
            // Orbs exist from 0.5 s into Kneel through Ring and Fire. Any other phase destroys
            // them.
            if (!(ph == Kneel && age > 0.5f || ph == Ring || ph == Fire))
            {
                ClearOrbs();
                return;
            }

            if (orbs.Count == 0)
                MakeOrbs();

            // They grow into view over Kneel's age 0.5 to 1.0.
            float seen = ph == Kneel ? Mathf.Clamp01((age - 0.5f) / 0.5f) : 1f;
            float clock = RingClock(ph, age);
            for (int i = 0; i < orbs.Count; i++)
            {
                Transform orb = orbs[i];
                if (orb == null)
                    continue;

                // Each orb goes out the moment its throw leaves.
                bool thrown = ph == Fire && age >= FireLead + i * FireGap;
                orb.gameObject.SetActive(!thrown);
                orb.position = OrbAt(i, clock);
                // Projectile visuals are drawn at 1.25 and the sphere version at 0.7. Both pulse
                // by ±12%, offset per orb.
                orb.localScale = Vector3.one * (
                    (fragments ? 1.25f : 0.7f) * seen * (1f + 0.12f * Mathf.Sin(Time.time * 9f + i)));
            }
        }

        // The splinter staff's projectiles when the game has all eight, otherwise
        // glowing spheres with a bright core.
        private void MakeOrbs()
        {
            // Stops at the first visual that cannot be made.
            for (int i = 0; i < Balls; i++)
            {
                GameObject orb = Vfx.Visual("staff_clusterbombstaff_splinter_projectile", transform.position, 1f);
                if (orb == null)
                    break;
                orb.name = Host.Id("TD_FireOrb");
                orbs.Add(orb.transform);
            }

            // The projectile look is used only with a full set of eight. A partial set is
            // destroyed and replaced with spheres.
            if (orbs.Count == Balls)
            {
                fragments = true;
                return;
            }

            ClearOrbs();

            // One shell material is shared by all eight orbs, while each orb gets its own core
            // material.
            Material shell = BrotherLook.NewLineMaterial();
            shell.color = new Color(1f, 0.55f, 0.12f, 0.95f);
            for (int i = 0; i < Balls; i++)
            {
                GameObject orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                orb.name = Host.Id("TD_FireOrb");
                // Colliders are removed so the orbs do not block or push anything.
                Collider orbCollider = orb.GetComponent<Collider>();
                if (orbCollider != null)
                    UnityEngine.Object.Destroy(orbCollider);
                Renderer orbRenderer = orb.GetComponent<Renderer>();
                orbRenderer.sharedMaterial = shell;
                orbRenderer.shadowCastingMode = ShadowCastingMode.Off;

                GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                core.name = "core";
                Collider coreCollider = core.GetComponent<Collider>();
                if (coreCollider != null)
                    UnityEngine.Object.Destroy(coreCollider);
                core.transform.SetParent(orb.transform, false);
                core.transform.localScale = Vector3.one * 0.55f;
                Material heart = BrotherLook.NewLineMaterial();
                heart.color = new Color(1f, 0.95f, 0.6f, 1f);
                Renderer coreRenderer = core.GetComponent<Renderer>();
                coreRenderer.sharedMaterial = heart;
                coreRenderer.shadowCastingMode = ShadowCastingMode.Off;

                orbs.Add(orb.transform);
            }
        }

        private void ClearOrbs()
        {
            if (orbs.Count == 0)
                return;

            foreach (Transform orb in orbs)
            {
                if (orb != null)
                    UnityEngine.Object.Destroy(orb.gameObject);
            }
            orbs.Clear();
        }

        // ---- the throw --------------------------------------------------------

        // An orb from his hand to where the player stands; it lands and burns.
        private void Throw(Vector3 from, Vector3 ground)
        {
            // The throw can be dodged but not blocked.
            HitData hit = new HitData
            {
                m_blockable = false,
                m_dodgeable = true,
                m_ranged = true,
                m_hitType = HitData.HitType.EnemyHit,
                m_statusEffectHash = 0
            };
            ZNetScene scene = ZNetScene.instance;
            // Uses Vfx.Splinter when the scene has that prefab, and the fire-ball projectile
            // otherwise.
            string projectile = scene != null && scene.GetPrefab(Vfx.Splinter) != null
                ? Vfx.Splinter : "staff_fireball_projectile";
            // Passes the distance divided by 0.85, so a 10 m throw gives about 11.8. The burst at
            // the landing point is always scheduled 0.89 s later, whatever the distance.
            Launch(projectile, from, ground, Vector3.zero, Vector3.Distance(from, ground) / 0.85f, hit);
            After(0.89000005f, () =>
            {
                BurstElement(ground, 2.3f, 12f, 30f, 28f);
                Vfx.Everywhere(nview, "staff_thunderblood_aoe", ground, 0.9f);
            });
        }

        // ---- his three choices ------------------------------------------------

        protected override void Think(Character t, float d)
        {
            // A zero nextRing marks the first call. The first wave can come 5 s in, the ring at 8
            // s and the rush at 11 s.
            if (nextRing == 0f)
            {
                float now = Time.time;
                nextRing = now + 8;
                nextRush = now + 11;
                nextWave = now + 5;
            }

            // Checks run in order, so the ring wins over the rush and the rush over the wave. Each
            // choice resets only its own timer, with a random gap. If none fits, the base
            // behaviour runs.
            if (Time.time >= nextRing && d < 24f)
            {
                nextRing = Time.time + UnityEngine.Random.Range(12f, 15f);
                Hold();
                Begin(Kneel);
            }
            else if (Time.time >= nextRush && d > 8f && d < 18f)
            {
                nextRush = Time.time + UnityEngine.Random.Range(13f, 17f);
                Hold();
                Begin(RushWind);
            }
            else if (Time.time >= nextWave && d > 3.5f && d < 14f)
            {
                nextWave = Time.time + UnityEngine.Random.Range(9f, 12f);
                Hold();
                Begin(Wave);
            }
            else
                base.Think(t, d);
        }

        /// <summary>
        /// Returns true for the phases handled here; false leaves the phase to the base class.
        /// </summary>
        protected override bool KindPhase(int ph, float t)
        {
            switch (ph)
            {
                case Kneel:
                    Hold();
                    if (target != null)
                        Face(target.transform.position - transform.position);
                    // With a donor, Kneel ends on animHit once t is at least 0.5, or at 2.2 s at
                    // the latest. Without a donor it ends at 1 s.
                    if (donor != null ? animHit && t >= 0.5f || t >= 2.2f : t >= 1f)
                    {
                        // The count is reset here so the coming Fire phase throws all eight again.
                        launched = 0;
                        Fx.Play("fx_goblinking_groundpunch", transform.position + transform.forward * 1.5f, Quaternion.identity, 3f, 0.8f);
                        Begin(Ring);
                    }
                    return true;

                case Ring:
                    Hold();
                    if (target != null)
                        Face(target.transform.position - transform.position);
                    // Ring lasts RingTime, 1.7 s. KindEffects keeps spinning the orbs through it.
                    if (t >= RingTime)
                        Begin(Fire);
                    return true;

                case Fire:
                    {
                        Hold();
                        if (target != null)
                            Face(target.transform.position - transform.position);

                        // The loop catches up when a frame skips several throw times. A first
                        // frame at t = 0.5 throws orbs 0 and 1 together. With no target the count
                        // still rises, so that orb is skipped.
                        while ((launched < Balls) && (t >= FireLead + launched * FireGap))
                        {
                            if (target != null)
                            {
                                Vector3 at = target.transform.position;
                                at.y = Ground(at) + 0.1f;
                                // RingTime + t is the same clock RingClock gives KindEffects, so
                                // each throw starts where its orb is drawn.
                                Throw(OrbAt(launched, RingTime + t), at);
                            }

                            launched++;
                        }

                        // The last throw goes at 1.65 s; the phase holds until 2.35 s and then
                        // moves to phase 9.
                        if (t >= 2.35f)
                            Begin(9);

                        return true;
                    }

                case RushWind:
                    Hold();
                    if (target != null)
                        Face(target.transform.position - transform.position);
                    // After a 0.65 s wind-up he aims 2.2 m short of the player along the line back
                    // to himself. From 12 m away he travels 9.8 m. With no target he goes idle.
                    if (t >= 0.65f)
                    {
                        if (target != null)
                        {
                            // He stops just short of the player.
                            Vector3 away = transform.position - target.transform.position;
                            away.y = 0f;
                            away.Normalize();
                            rushFrom = transform.position;
                            rushTo = target.transform.position + away * 2.2f;
                            rushTo.y = Ground(rushTo);
                            Begin(Rush);
                        }
                        else
                            Begin(Idle);
                    }
                    return true;

                case Rush:
                    {
                        if (zanim != null && donor != null)
                            zanim.SetFloat("forward_speed", 7f);
                        // The rush lerps from the start to the end point over 0.55 s, whatever the
                        // distance.
                        float g = Mathf.Clamp01(t / 0.55f);

                        // While rushing, the capsule is a trigger, gravity is off and velocity is
                        // zeroed each frame. Restore() runs on arrival, before the slam.
                        if (capsule != null) capsule.isTrigger = true;
                        Vector3 ahead = Vector3.Lerp(rushFrom, rushTo, g);
                        body.position = ahead;
                        transform.position = ahead;
                        body.linearVelocity = Vector3.zero;
                        body.useGravity = false;
                        Face(rushTo - rushFrom);
                        if (g >= 1f)
                        {
                            Restore();
                            if (zanim != null && donor != null)
                                zanim.SetFloat("forward_speed", 0f);
                            if (target != null)
                                Face(target.transform.position - transform.position);
                            // The slam lands in front of him.
                            Burst(transform.position + transform.forward * 1.8f, 3.2f, 0f, 46f, 45f);
                            Fx.Play("vfx_troll_groundslam",
                                transform.position + transform.forward * 1.5f, Quaternion.identity, 3f, 0.9f);
                            Begin(RushLand);
                        }
                        return true;
                    }

                case RushLand:
                    Hold();
                    // The landing pause lasts 0.5 s, then he goes idle.
                    if (t >= 0.5f)
                        Begin(Idle);
                    return true;

                case Wave:
                    Hold();
                    if (target != null)
                        Face(target.transform.position - transform.position);
                    // With a donor, the wave fires on animHit once t is at least RiteBelow, or at
                    // 1.6 s at the latest. Without a donor it fires at 0.9 s.
                    if (donor != null ? animHit && t >= RiteBelow || t >= 1.6f : t >= 0.9f)
                    {
                        SwordWave();
                        Begin(9);
                    }
                    return true;

            }

            return false;
        }

        // A row of overlapping strikes walking away from him along the ground.
        private void SwordWave()
        {
            // The origin and direction are captured once, so the wave runs straight even if he
            // turns.
            Vector3 o = transform.position + Vector3.up * 0.1f;
            Vector3 dir = transform.forward;
            dir.y = 0f;
            dir.Normalize();
            // All nine delayed strikes share this set, so each player is hurt at most once per
            // wave.
            HashSet<Player> struck = new HashSet<Player>();

            for (int i = 0; i < 9; i++)
            {
                // Each closure gets its own copy of the step index instead of the shared loop
                // variable.
                int step = i;
                After(0.07f * i, () =>
                {
                    // Strikes land 1.8 m out and then every 1.05 m: step 8 is at 10.2 m, 0.56 s
                    // after the first.
                    Vector3 g = o + dir * (1.8f + step * 1.05f);
                    g.y = Ground(g);
                    Vfx.Everywhere(nview, "fx_goblinking_groundpunch", g, 0.45f);

                    foreach (Player p in Player.GetAllPlayers())
                    {
                        if (p == null || p.IsDead() || struck.Contains(p) || !BaseAI.IsEnemy(character, p))
                            continue;
                        Vector3 dd = p.transform.position - g;
                        // A player is hit within 1.5 m across the ground and 2.5 m vertically of
                        // the strike point.
                        if (Mathf.Abs(dd.y) > 2.5f || new Vector2(dd.x, dd.z).magnitude > 1.5f)
                            continue;
                        struck.Add(p);
                        Hurt(p, 52f, 0f, 0f, 0f, 0f, 20f, dir);
                    }
                });
            }

            // This slam effect plays at once, before any of the delayed strikes.
            Vfx.Everywhere(nview, "vfx_troll_groundslam", o + dir * 1.6f, 0.6f);
        }

        /// <summary>
        /// Set at the end of RushWind and read on every Rush frame.
        /// </summary>
        private Vector3 rushFrom;
        private Vector3 rushTo;

        /// <summary>
        /// The orbs list is filled by MakeOrbs, moved by KindEffects and emptied by ClearOrbs.
        /// </summary>
        private readonly List<Transform> orbs = new List<Transform>();

        // Orbs still up when he is disabled go with him.
        private void OnDisable() { ClearOrbs(); }

        /// <summary>
        /// True when the orbs are projectile visuals rather than spheres; KindEffects sizes them by
        /// it.
        /// </summary>
        private bool fragments;

        // ---- shared -----------------------------------------------------------

        internal const float KneelTime = 1.0f, RingTime = 1.7f;

        /// <summary>
        /// The first orb is thrown 0.25 s into Fire.
        /// </summary>
        internal const float FireLead = 0.25f;

        /// <summary>
        /// This also sets the Kneel squash depth in KindLook.
        /// </summary>
        internal const float FireGap = 0.20f;

        /// <summary>
        /// With FireLead and FireGap, the eighth throw comes at 0.25 + 7 × 0.2 = 1.65 s.
        /// </summary>
        internal const int Balls = 8;

        // ---- spawning ---------------------------------------------------------

        internal static string SpawnOne(Player player, int level)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(Items.Warrior) : null;
            if (prefab == null || player == null)
                return "Draugmar the Hollow Knight (the Skeleton Warrior) is not made (the Skeleton prefab is missing).";

            // Levels outside 1 to 4 are clamped. He is placed 16 m ahead of the player, facing
            // back toward them, and raised RiteBelow above the ground.
            level = Mathf.Clamp(level, 1, 4);
            Vector3 at = player.transform.position + player.transform.forward * 16f;
            at.y = Ground(at) + RiteBelow;
            Character boss = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.LookRotation(-player.transform.forward)).GetComponent<Character>();
            if (boss == null)
                return "Spawned, but it has no Character.";

            // A level is set only when the star count is positive, and it is then stars + 1. Every
            // path returns a message string.
            int stars = Difficulty.BossStars(level);
            if (stars > 0)
                boss.SetLevel(stars + 1);
            Difficulty.Empower(boss, Difficulty.BossPower(level));
            return "Draugmar the Hollow Knight (level " + level.ToString() + ", " + stars.ToString()
                + " star(s), power x" + Difficulty.BossPower(level).ToString("0.00")
                + ", health " + boss.GetMaxHealth().ToString("0") + ") is 16 m ahead.";
        }
    }
}
