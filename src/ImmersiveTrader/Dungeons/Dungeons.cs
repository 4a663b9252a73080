/*
 * Defines a boss fighter, a networked ground zone and a speed-scaling status effect. BroWarrior
 * extends Brother with its own numbered phases. Think picks one of three timed attacks by
 * distance, and KindPhase advances the running phase by its age. The pose, look and effect hooks
 * shape the body and a ring of fire orbs for that same phase, so they must agree with KindPhase's
 * timings. BogZone writes its settings into its ZDO when spawned; every client reads them on its
 * first Update, builds two line loops and times the warning and the life from the shared creation
 * stamp. Only the local player is affected.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>"Draugmar the Hollow Knight": a warrior boss with a ring of fire orbs, a charge and a sword wave.</summary>
    public sealed class BroWarrior : Brother
    {
        /// <summary>
        /// Phase numbers handled by KindPhase: Kneel leads to Ring and then Fire, RushWind leads to
        /// Rush and then RushLand, and Wave stands alone. For any other number KindPhase returns
        /// false.
        /// </summary>
        internal const int Kneel = 50, Ring = 51, Fire = 52, Rush = 53, RushLand = 54, RushWind = 55, Wave = 56;
        /// <summary>
        /// KneelTime is the kneel's length when there is no donor rig, and RingTime is how long
        /// Ring lasts. Orb i is thrown at FireLead + i * FireGap into Fire, so the eighth goes at
        /// 0.25 + 7 * 0.2 = 1.65 s.
        /// </summary>
        internal const float KneelTime = 1f, RingTime = 1.7f, FireLead = 0.25f, FireGap = 0.2f;
        /// <summary>
        /// The number of orbs in the ring and of throws per Fire; MakeOrbs uses the game visual
        /// only if it can make all of them.
        /// </summary>
        internal const int Balls = 8;
        /// <summary>
        /// Filled on demand by KindEffects and emptied by ClearOrbs whenever the boss is not
        /// gathering fire.
        /// </summary>
        private readonly List<Transform> orbs = new List<Transform>();
        /// <summary>
        /// Zero until the first Think seeds them; each then holds the earliest Time.time its attack
        /// may start again.
        /// </summary>
        private float nextRing, nextRush, nextWave;

        internal override string MeshName => "warrior";
        /// <summary>
        /// Eased crouch amount from 0 to 1, shared between phases so the body rises smoothly after
        /// the rush.
        /// </summary>
        private float crouch;
        /// <summary>
        /// Throws made in the current Fire phase; reset when the kneel's blow lands, so each Fire
        /// starts from orb 0.
        /// </summary>
        private int launched;
        /// <summary>
        /// Fixed at the end of RushWind; Rush moves the body along this line.
        /// </summary>
        private Vector3 rushFrom, rushTo;
        /// <summary>
        /// True when the orbs are the game's splinter visuals, which are drawn at 1.25 scale
        /// instead of 0.7.
        /// </summary>
        private bool fragments;

        protected override float ClawTimeout => RingTime;
        protected override float ClawRecover => 1f;

        protected override string KindAnim(int ph)
        {
            return ph == Kneel ? "attack_fire" : ph == Wave ? "attack_mace" : null;
        }

        protected override void RigPose(int ph, float age)
        {
            // The crouch into the rush and through it, bent at the knees and the spine.
            float want = ph == RushWind ? Mathf.SmoothStep(0f, 1f, age / 0.4f) : ph == Rush ? RiteBelow : 0f;
            // Moves toward the wanted crouch at 4 per second going down and 3 per second coming
            // up, so a full crouch takes at least 0.25 s and the recovery 0.33 s.
            crouch = Mathf.MoveTowards(crouch, want, Time.deltaTime * (want > crouch ? 4f : 3f));
            // Full crouch bends the hips and knees by 52 degrees.
            float bend = 52f * crouch;
            foreach (string side in new[] { "Left", "Right" })
            {
                donor.Turn(side + "UpLeg", new Vector3(-bend, 0, 0));
                donor.Turn(side + "Leg", new Vector3(bend, 0, 0));
            }
            donor.Turn("Spine", new Vector3(16f * crouch, 0, 0));
            donor.Turn("Spine1", new Vector3(10f * crouch, 0, 0));
            donor.Turn("RightArm", new Vector3(45f * crouch, 0, 0)); // his hand dips toward the ground
            int lup = donor.Find("LeftUpLeg"), lleg = donor.Find("LeftLeg");
            // Thigh length from the two bone positions, or 0.9 when either bone is not found.
            float leg = lup >= 0 && lleg >= 0 ? Vector3.Distance(donor.Bones[lup].position, donor.Bones[lleg].position) : 0.9f;
            // How far the body must drop to keep the feet down. With a 0.9 m thigh at a full 52
            // degree bend, cos is about 0.616, so the drop is about 0.35 m.
            rigDrop = leg * (1f - Mathf.Cos(bend * Mathf.Deg2Rad));
        }

        internal override float HeightFactor => 1f;
        internal override float TargetHeight => 3.5f;
        internal override float Radius => 0.75f;
        internal override Color GlowColor => new Color(1f, 0.55f, 0.15f);
        internal override bool HasRite => false;
        internal override float WalkAmplitude => 22f;
        internal override float ClawRange => 3.4f;
        internal override float ClawHalfAngle => 60f;
        internal override float ClawWind => 0.75f;
        internal override float ClawGap => 3f;
        internal override float ClawSlash => 78f;
        /// <summary>
        /// During Rush KindPhase places the body itself, so the base movement is skipped.
        /// </summary>
        internal override bool SkipMotion => phase == Rush;

        protected override int WeaponArm() => 2;

        protected override void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo)
        {
            // Kneel squashes from 1 to 0.8 over 0.8 s and ramps the glow to 1.2 across KneelTime.
            if (ph == Kneel) { squashTo = 1f - 0.2f * Mathf.SmoothStep(0f, 1f, age / 0.8f); leanTo = 8f; glowTo = 1.2f * Mathf.Clamp01(age / KneelTime); }
            else if (ph == Ring || ph == Fire) { squashTo = 0.8f; glowTo = 2.2f; }
            else if (ph == Rush) leanTo = 20f;
            else if (ph == RushLand) { leanTo = 6f; squashTo = 0.92f; }
        }

        protected override void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade)
        {
            if (ph == Kneel)
            {
                // k eases from 0 to 1 over the first 0.8 s of the kneel.
                float k = Mathf.SmoothStep(0f, 1f, age / 0.8f);
                armL = Mathf.Lerp(125f, 28f, k); armR = 20f;
                legL = 34f * k; legR = -34f * k;
                // The blade starts rising only after FireLead and reaches 200 at 0.8 s; before
                // 0.25 s SmoothStep clamps it to 0.
                blade = 200f * Mathf.SmoothStep(0f, 1f, (age - FireLead) / 0.55f);
            }
            else if (ph == Ring)
            {
                // The right arm wobbles 6 degrees either way while the ring spins.
                armL = 28f; blade = 200f; armR = 20f + 6f * Mathf.Sin(age * 6f);
                legL = 34f; legR = -34f;
            }
            else if (ph == Fire)
            {
                armL = 28f; blade = 200f; armR = 70f;
                legL = 34f; legR = -34f;
            }
            else if (ph == Rush)
            {
                // A run cycle of 20 rad/s, about 3.2 strides a second, with the legs swinging
                // opposite.
                float run = Mathf.Sin(age * 20f);
                legL = 38f * run; legR = -38f * run; armR = 58f; armL = -12f;
            }
            else if (ph == RushLand) { armR = 40f; armL = 20f; }
        }

        /// <summary>
        /// One clock across Ring and Fire: Fire's clock starts at RingTime, so the orbs keep
        /// turning without a jump when the phase changes. It is 0 during the kneel.
        /// </summary>
        private float RingClock(int ph, float age) => ph == Ring ? age : ph == Fire ? RingTime + age : 0f;

        private Vector3 OrbAt(int i, float clock)
        {
            // Falls back to TargetHeight when there is no donor rig.
            float stand = donor != null ? donor.Stand : TargetHeight;
            // Orbs sit 45 degrees apart and the ring turns 140 degrees a second; orb 2 at clock 1
            // is at 90 + 140 = 230 degrees.
            float a = (i * 360f / Balls + clock * 140f) * Mathf.Deg2Rad;
            // The ring is centred 1.12 times the standing height up, with a radius of 0.4 times
            // it; at 3.5 m that is 3.92 m up and 1.4 m across.
            return transform.position + Vector3.up * (stand * 1.12f)
                + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (stand * 0.4f);
        }

        protected override void KindEffects(int ph, float age)
        {
            // Orbs exist from 0.5 s into the kneel until Fire ends; in any other phase they are
            // destroyed.
            bool gather = (ph == Kneel && age > 0.5f) || ph == Ring || ph == Fire;
            if (!gather) { ClearOrbs(); return; }
            if (orbs.Count == 0) MakeOrbs();
            // During the kneel the orbs grow from nothing between 0.5 and 1.0 s.
            float rise = ph == Kneel ? Mathf.Clamp01((age - 0.5f) / 0.5f) : 1f;
            float clock = RingClock(ph, age);
            for (int i = 0; i < orbs.Count; i++)
            {
                Transform t = orbs[i]; if (t == null) continue;
                // Uses the same schedule as the throw loop in KindPhase, so each orb hides in the
                // frame its projectile leaves.
                bool thrown = ph == Fire && age >= FireLead + i * FireGap;
                t.gameObject.SetActive(!thrown); // launched at its target, not poofed
                t.position = OrbAt(i, clock);
                // A pulse of 12 percent at 9 rad/s, offset by index so the orbs do not beat
                // together.
                t.localScale = Vector3.one * ((fragments ? 1.25f : 0.7f) * rise * (1f + 0.12f * Mathf.Sin(Time.time * 9f + i)));
            }
        }

        private void MakeOrbs()
        {
            // Splinter fragments from the game's own visual, when it is there for all of them.
            for (int i = 0; i < Balls; i++)
            {
                // Stops at the first visual that cannot be made; the count check below then
                // switches to the fallback.
                GameObject go = Vfx.Visual("staff_clusterbombstaff_splinter_projectile", transform.position, 1f);
                if (go == null) break;
                go.name = "ITD_FireOrb";
                orbs.Add(go.transform);
            }
            // All or nothing: a mixed ring would differ in look and scale.
            if (orbs.Count == Balls) { fragments = true; return; }
            // Fallback: plain orange spheres with a bright core.
            foreach (Transform o in orbs) if (o != null) Destroy(o.gameObject);
            orbs.Clear();
            // One core material is shared by all eight orbs; each inner sphere gets its own pip
            // material.
            Material core = BrotherLook.NewLineMaterial();
            core.color = new Color(1f, 0.55f, 0.12f, 0.95f);
            for (int i = 0; i < Balls; i++)
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "ITD_FireOrb";
                // Colliders are removed so the orbs neither block movement nor take hits.
                Collider c = go.GetComponent<Collider>(); if (c != null) Destroy(c);
                Renderer r = go.GetComponent<Renderer>();
                r.sharedMaterial = core; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                GameObject cen = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                cen.name = "core"; cen.transform.SetParent(go.transform, false);
                cen.transform.localScale = Vector3.one * 0.55f;
                Collider cc = cen.GetComponent<Collider>(); if (cc != null) Destroy(cc);
                Material pip = BrotherLook.NewLineMaterial();
                pip.color = new Color(1f, 0.95f, 0.6f, 1f);
                Renderer pr = cen.GetComponent<Renderer>();
                pr.sharedMaterial = pip; pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                orbs.Add(go.transform);
            }
        }

        private void ClearOrbs()
        {
            // Returns early because this runs every frame outside the gathering phases.
            if (orbs.Count == 0) return;
            foreach (Transform o in orbs) if (o != null) Destroy(o.gameObject);
            orbs.Clear();
        }

        /// <summary>
        /// Clears the orbs if the boss is disabled mid-cast, so they do not stay in the world.
        /// </summary>
        private void OnDisable() => ClearOrbs();

        // A ball at the target: a real projectile, with a burst where it lands.
        private void Throw(Vector3 from, Vector3 ground)
        {
            // The throw cannot be blocked but can be dodged.
            HitData spec = new HitData { m_blockable = false, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            ZNetScene s = ZNetScene.instance;
            // Uses ITD_Splinter if that prefab is registered, otherwise the game's fireball.
            string tool = s != null && s.GetPrefab("ITD_Splinter") != null ? "ITD_Splinter" : "staff_fireball_projectile";
            float span = Vector3.Distance(from, ground);
            // The value after the zero vector is the distance divided by 0.85, so a 17 m throw
            // gives 20. The burst is timed at 0.89 s, just past 0.85 s.
            Launch(tool, from, ground, Vector3.zero, span / 0.85f, spec);
            After(0.89f, () =>
            {
                BurstElement(ground, 2.3f, 12f, 30f, 28f);
                Vfx.Everywhere(nview, "staff_thunderblood_aoe", ground, 0.9f);
            });
        }

        private void SwordWave()
        {
            // The origin is lifted 0.1 m and the direction flattened, so the wave runs along the
            // ground even if the boss is tilted.
            Vector3 origin = transform.position + Vector3.up * 0.1f;
            Vector3 dir = transform.forward; dir.y = 0f; dir.Normalize();
            HashSet<Player> struck = new HashSet<Player>(); // each player is hit once per wave
            // Nine steps 0.07 s apart and 1.05 m apart, starting 1.8 m out; the last lands at 1.8
            // + 8 * 1.05 = 10.2 m after 0.56 s.
            for (int n = 0; n < 9; n++)
            {
                // A copy per pass, because the for variable is shared by every lambda and would
                // read as 9 by the time they run.
                int step = n;
                After(0.07f * n, () =>
                {
                    Vector3 at = origin + dir * (1.8f + step * 1.05f);
                    // Each step snaps to the ground under it, so the wave follows slopes.
                    at.y = Ground(at);
                    Vfx.Everywhere(nview, "fx_goblinking_groundpunch", at, 0.45f);
                    foreach (Player pl in Player.GetAllPlayers())
                    {
                        if (pl == null || pl.IsDead() || struck.Contains(pl) || !BaseAI.IsEnemy(character, pl)) continue;
                        Vector3 rel = pl.transform.position - at;
                        // A step hits within 1.5 m across and 2.5 m up or down.
                        if (Mathf.Abs(rel.y) > 2.5f || new Vector2(rel.x, rel.z).magnitude > 1.5f) continue;
                        struck.Add(pl);
                        Hurt(pl, 52, 0, 0, 0, 0f, 20f, dir);
                    }
                });
            }
            // The slam plays at once at the sword, while the steps follow on their delays.
            Vfx.Everywhere(nview, "vfx_troll_groundslam", origin + dir * 1.6f, 0.6f);
        }

        protected override void Think(Character t, float d)
        {
            // Seeded on the first call: the wave may come after 5 s, the ring after 8 s and the
            // rush after 11 s.
            if (nextRing == 0f) { float now = Time.time; nextRing = now + 8f; nextRush = now + 11f; nextWave = now + 5f; }
            // Ring wins over rush and rush over wave when several are due. Each resets only its
            // own timer to a random interval, and if none fits its range the base behaviour runs.
            // At 10 m all three ranges fit.
            if (Time.time >= nextRing && d < 24f) { nextRing = Time.time + UnityEngine.Random.Range(12f, 15f); Hold(); Begin(Kneel); } // kneel, then the fire ring
            else if (Time.time >= nextRush && d > 8f && d < 18f) { nextRush = Time.time + UnityEngine.Random.Range(13f, 17f); Hold(); Begin(RushWind); } // the rush
            else if (Time.time >= nextWave && d > 3.5f && d < 14f) { nextWave = Time.time + UnityEngine.Random.Range(9f, 12f); Hold(); Begin(Wave); } // the sword wave
            else base.Think(t, d);
        }

        protected override bool KindPhase(int ph, float t)
        {
            // Kept for the whole step so every case sees the same target.
            Character tgt = target;
            switch (ph)
            {
                case Kneel:
                    Hold();
                    if (tgt != null) Face(tgt.transform.position - transform.position);
                    // With an animator the blow waits for the clip's hit, or 2.2 s at most.
                    bool downBlow = donor != null ? (animHit && t >= 0.5f) || t >= 2.2f : t >= KneelTime;
                    // Without a donor rig the blow falls after KneelTime, 1 s.
                    if (downBlow)
                    {
                        launched = 0;
                        Fx.Play("fx_goblinking_groundpunch", transform.position + transform.forward * 1.5f, Quaternion.identity, 3f, 0.8f);
                        Begin(Ring);
                    }
                    return true;
                case Ring:
                    Hold();
                    if (tgt != null) Face(tgt.transform.position - transform.position);
                    // Ring lasts RingTime, 1.7 s, then Fire begins at age 0.
                    if (t >= RingTime) Begin(Fire);
                    return true;
                case Fire:
                    Hold();
                    if (tgt != null) Face(tgt.transform.position - transform.position);
                    // A while, not an if, so a long frame still throws every orb whose time has
                    // passed; the throw starts from where that orb is drawn.
                    while (launched < Balls && t >= FireLead + launched * FireGap)
                    {
                        if (tgt != null)
                        {
                            Vector3 ground = tgt.transform.position; ground.y = Ground(ground) + 0.1f;
                            Throw(OrbAt(launched, RingTime + t), ground);
                        }
                        // Counted even without a target, so orbs are spent and hidden all the
                        // same.
                        launched++;
                    }
                    // 2.35 s leaves time after the last throw at 1.65 s.
                    if (t >= 2.35f) Begin(9);
                    return true;
                case RushWind:
                    Hold();
                    if (tgt != null) Face(tgt.transform.position - transform.position);
                    // After a 0.65 s wind-up the rush starts, or the phase resets to 0 if the
                    // target is gone.
                    if (t >= 0.65f && tgt != null)
                    {
                        Vector3 toward = tgt.transform.position - transform.position; toward.y = 0; toward.Normalize();
                        rushFrom = transform.position;
                        // Stops 2.2 m short of the target along the line toward it, at ground
                        // height.
                        rushTo = tgt.transform.position - toward * 2.2f; rushTo.y = Ground(rushTo);
                        Begin(Rush);
                    }
                    else if (t >= 0.65f) Begin(0);
                    return true;
                case Wave:
                    Hold();
                    if (tgt != null) Face(tgt.transform.position - transform.position);
                    // With a donor rig the wave waits for the clip's hit or 1.6 s; without one it
                    // comes at 0.9 s.
                    if (donor != null ? (animHit && t >= RiteBelow) || t >= 1.6f : t >= 0.9f) { SwordWave(); Begin(9); }
                    return true;
                case Rush:
                    if (zanim != null && donor != null) zanim.SetFloat("forward_speed", 7f);
                    // The rush covers its line linearly in 0.55 s.
                    float u = Mathf.Clamp01(t / 0.55f);
                    if (capsule != null) capsule.isTrigger = true; // the charge goes through bodies
                    Vector3 p = Vector3.Lerp(rushFrom, rushTo, u);
                    // Body and transform are both set, with velocity zeroed and gravity off, so
                    // physics does not fight the movement.
                    body.position = p; transform.position = p; body.linearVelocity = Vector3.zero; body.useGravity = false;
                    Face(rushTo - rushFrom);
                    if (u >= 1f)
                    {
                        // Restore is called once, when the rush reaches its end.
                        Restore();
                        if (zanim != null && donor != null) zanim.SetFloat("forward_speed", 0f);
                        if (tgt != null) Face(tgt.transform.position - transform.position);
                        Burst(transform.position + transform.forward * 1.8f, 3.2f, 0f, 46f, 45f); // the landing blast
                        Fx.Play("vfx_troll_groundslam", transform.position + transform.forward * 1.5f, Quaternion.identity, 3f, 0.9f);
                        Begin(RushLand);
                    }
                    return true;
                case RushLand:
                    Hold();
                    // The landing holds for 0.5 s, then the phase resets to 0.
                    if (t >= 0.5f) Begin(0);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a message in every case, including a missing prefab or Character.
        /// </summary>
        internal static string SpawnOne(Player player, int level)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab("ITD_CryptWarden_Warrior") : null;
            if (prefab == null || player == null) return "Draugmar the Hollow Knight (the Skeleton Warrior) is not made (the Skeleton prefab is missing).";
            // Levels outside 1 to 4 are clamped.
            level = Mathf.Clamp(level, 1, 4);
            Vector3 at = player.transform.position + player.transform.forward * 16f;
            at.y = Ground(at) + RiteBelow;
            // Faces back toward the player, 16 m ahead of them.
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
            Character c = go.GetComponent<Character>();
            if (c == null) return "Spawned, but it has no Character.";
            // SetLevel is only called when the level gives at least one star, with stars + 1.
            int stars = Difficulty.BossStars(level); if (stars > 0) c.SetLevel(stars + 1);
            Difficulty.Empower(c, Difficulty.BossPower(level));
            return "Draugmar the Hollow Knight (level " + level + ", " + stars + " star(s), power x" + Difficulty.BossPower(level).ToString("0.00") + ", health " + c.GetMaxHealth().ToString("0") + ") is 16 m ahead.";
        }
    }

    // A networked ground zone: a warning ring fills, then the zone holds for its life.
    // Its kind decides what it does to the local player standing in it.
    public sealed class BogZone : MonoBehaviour
    {
        /// <summary>
        /// Must be a registered network prefab; Spawn logs a warning and does nothing otherwise.
        /// </summary>
        internal const string PrefabName = "ITD_BogZone";
        /// <summary>
        /// Mark zones draw their ring but never turn active in Update.
        /// </summary>
        internal const int Mist = 0, Snare = 1, Mark = 2;
        // The settings live in the ZDO, so every client reads the same zone.
        private const string KindKey = "z_k", RadiusKey = "z_r", LifeKey = "z_l", WarnKey = "z_w";
        /// <summary>
        /// TimeKey holds the network time in ticks at spawn, and OwnerKey the spawner's ZDOID.
        /// </summary>
        private const string TimeKey = "z_t", OwnerKey = "z_o";
        private ZNetView nview;
        private float radius, life, warn;
        /// <summary>
        /// The spawner, credited as the attacker of the Mist's poison.
        /// </summary>
        private ZDOID owner;
        private LineRenderer ring, fill;
        /// <summary>
        /// Per-client throttles for the zone's effect and for its puffs.
        /// </summary>
        private float nextBite, nextPuff;

        internal static void Spawn(Vector3 at, int kind, float radius, float life, float warn, Character owner)
        {
            ZNetScene z = ZNetScene.instance;
            GameObject prefab = z != null ? z.GetPrefab(PrefabName) : null;
            if (prefab == null) { Host.Log.LogWarning("IT dung: no zone prefab."); return; }
            at.y = Ground(at);
            GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            ZDO z0 = nv.GetZDO();
            z0.Set(KindKey, kind); z0.Set(RadiusKey, radius); z0.Set(LifeKey, life); z0.Set(WarnKey, warn);
            // Falls back to 1 when there is no ZNet; Update reads the age as 0 while the stamp is
            // 0 or ZNet is missing.
            z0.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            if (owner != null) z0.Set(OwnerKey, owner.GetZDOID());
        }

        private static float Ground(Vector3 p)
        {
            // Casts from 3 m above down 12 m, so ground from 3 m above to 9 m below is found;
            // otherwise the given height is kept.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, 12f,
                LayerMask.GetMask("Default", "static_solid", "terrain", "piece")) ? h.point.y : p.y;
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Stays -1 until the ZDO carries a kind, which keeps the Update waiting.
        /// </summary>
        private int kind = -1; // unknown until the ZDO carries it

        private void Update()
        {
            // Every client counts from the ZDO's creation time.
            if (nview == null || !nview.IsValid()) return;
            ZDO z = nview.GetZDO();
            if (kind < 0)
            {
                kind = z.GetInt(KindKey, -1);
                if (kind < 0) return;
                // Read once with defaults of radius 4, life 6 and warning 1.2 s; the rings are
                // built only now that the radius is known.
                radius = z.GetFloat(RadiusKey, 4f); life = z.GetFloat(LifeKey, 6f); warn = z.GetFloat(WarnKey, 1.2f);
                owner = z.GetZDOID(OwnerKey);
                Build();
            }
            long stamp = z.GetLong(TimeKey, 0);
            // Ticks are 100 ns, so dividing by 1e7 gives seconds; a difference of 15,000,000 ticks
            // is 1.5 s.
            float age = stamp == 0 || ZNet.instance == null ? 0f : (float)((ZNet.instance.GetTime().Ticks - stamp) / 1e7);
            if (age >= warn + life)
            {
                // Only the owner destroys the zone; other clients just stop drawing it until it is
                // gone.
                if (nview.IsOwner() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
                return;
            }
            bool active = age >= warn && kind != Mark; // the Mark never turns active here
            Look(age, active);
            if (active) Apply();
        }

        private void Build()
        {
            // The rim is drawn with a 0.14 wide line and the filling warning with a 0.1 wide line.
            ring = Loop(0.14f);
            fill = Loop(0.1f);
        }

        private LineRenderer Loop(float width)
        {
            GameObject go = new GameObject("ITD_ZoneRing");
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World space, since Circle computes absolute positions from the zone's centre.
            lr.useWorldSpace = true; lr.loop = true; lr.positionCount = 32;
            lr.startWidth = width; lr.endWidth = width;
            lr.material = BrotherLook.LineMaterial();
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        private void Circle(LineRenderer lr, float r)
        {
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                // Points are 2 pi / n apart, 11.25 degrees for 32.
                float a = i * Mathf.PI * 2 / n;
                lr.SetPosition(i, transform.position + new Vector3(Mathf.Cos(a), 0.12f, Mathf.Sin(a)) * r);
            }
        }

        private void Look(float age, bool active)
        {
            // Snare is brown, Mist green, and any other kind orange.
            Color c = kind == Snare ? new Color(0.55f, 0.45f, 0.2f) : kind == Mist ? new Color(0.35f, 0.9f, 0.3f) : new Color(1f, 0.6f, 0.25f);
            if (!active)
            {
                // The warning: the inner circle fills out to the rim, linearly.
                float u = Mathf.Clamp01(age / Mathf.Max(0.1f, warn));
                Color col = c; col.a = 0.3f + 0.5f * u;
                ring.startColor = col; ring.endColor = col; Circle(ring, radius);
                fill.startColor = col; fill.endColor = col; Circle(fill, radius * u);
                return;
            }
            // The inner circle is hidden once active; activity only grows with age, so it never
            // needs to return.
            fill.enabled = false;
            Color hot = c; hot.a = 0.35f;
            ring.startColor = hot; ring.endColor = hot; Circle(ring, radius);
            // Puffs play only when the local player is within 40 m.
            if (Time.time > nextPuff && Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 40f)
            {
                // Puffs scattered over the zone; the mist gets more of them, by its area.
                nextPuff = Time.time + (kind == Mist ? 0.4f : 0.65f);
                // The mist's puff count grows with area: radius 4 gives 2 and radius 8 gives 8.
                int n = kind == Mist ? Mathf.Max(2, Mathf.RoundToInt(radius * radius / 8f)) : 1;
                for (int i = 0; i < n; i++)
                {
                    // The square root spreads the points evenly over the disc rather than bunching
                    // them at the centre.
                    float a = UnityEngine.Random.value * Mathf.PI * 2, r = radius * Mathf.Sqrt(UnityEngine.Random.value);
                    Vector3 p = transform.position + new Vector3(Mathf.Cos(a) * r, 0.05f, Mathf.Sin(a) * r);
                    if (kind == Mist) Fx.Play("fx_BonemawSerpent_poisonbreath", p, Quaternion.LookRotation(Vector3.up, Vector3.forward), 2.2f, 0.7f);
                    else Fx.Play("fx_gdking_rootspawn", p, Quaternion.identity, 3f, 0.5f);
                }
            }
        }

        private void Apply()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            Vector3 d = p.transform.position - transform.position;
            // The local player counts as inside within the radius across and 2.5 m up or down.
            if (Mathf.Abs(d.y) > 2.5f || new Vector2(d.x, d.z).magnitude > radius) return;
            if (kind == Snare)
            {
                // Throttled so the status effect is not re-applied every frame.
                if (Time.time < nextBite) return;
                nextBite = Time.time + 0.4f;
                // resetTime refreshes the effect, so it lasts as long as the player stays.
                p.GetSEMan().AddStatusEffect(BrotherLook.MiredHash, resetTime: true);
            }
            else if (kind == Mist)
            {
                // A poison bite once a second, credited to the zone's owner.
                if (Time.time < nextBite) return;
                nextBite = Time.time + 1.0f;
                HitData hit = new HitData();
                hit.m_damage.m_poison = 10f;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = Vector3.up;
                hit.m_staggerMultiplier = 0f;
                hit.m_dodgeable = false;
                hit.m_blockable = false;
                // The poison is credited to the spawner's ZDOID read from the ZDO.
                hit.m_attacker = owner;
                p.Damage(hit);
            }
        }
    }

    // The snare's slow: scales the character's speed by Factor.
    public sealed class SE_Mired : StatusEffect
    {
        /// <summary>
        /// Multiplies whatever speed reaches it by Factor.
        /// </summary>
        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed *= Factor;

        /// <summary>
        /// At 0.6 the character moves at 60 percent speed.
        /// </summary>
        public float Factor = 0.6f;
    }
}
