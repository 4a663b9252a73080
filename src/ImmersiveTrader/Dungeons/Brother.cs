/*
 * Drives one member of a boss group as a state machine. Its phase and the network time it started
 * are kept on the ZDO, so every client poses the body from the same values, while only the owner
 * runs the brain in FixedUpdate. Awake sizes the capsule, builds the visible body (the donor's
 * skinned mesh, or a mesh of its own split by LimbRig), hides every other renderer, registers the
 * two RPCs and adds itself to the static Active list. On the owner, Tick moves between idle,
 * wind-up, swing, stagger and the group rite; the rite's leader sends each living member its
 * centre and slot by RPC and spawns the obelisk. Harmony patches stop the vanilla MonsterAI on a
 * brother, can skip its engine motion, and record animation hit events that time the donor's claw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Subclasses must give the mesh name, height factor, radius and glow colour. Any phase number
    /// not named below falls to the Kind hooks (KindAnim, KindLook, KindPose, KindPhase), which is
    /// where a kind adds moves of its own.
    /// </summary>
    public abstract class Brother : MonoBehaviour
    {
        // Each brother is a state machine that lives on the ZDO.
        protected const string PhaseKey   = "br_ph";
        /// <summary>
        /// Holds ZNet time in ticks at the start of the current phase; Age and WeaponArm read it
        /// back.
        /// </summary>
        protected const string TimeKey    = "br_t";
        protected const string GroupKey   = "br_g";
        /// <summary>
        /// Group centre: written by SetGroup and again by RpcRite, read by TriggerRite and
        /// RiteStep.
        /// </summary>
        protected const string CentreKey  = "br_c";
        /// <summary>
        /// Packed as index * 100 + count, so the second of three brothers stores 103.
        /// </summary>
        protected const string IndexKey   = "br_i";
        /// <summary>
        /// Once true, the brother answers no further rite RPC and IdleThink no longer tries to
        /// start a rite from it.
        /// </summary>
        protected const string DoneKey    = "br_done";
        protected const string AimKey     = "br_a";
        protected const string AimBKey    = "br_b";
        /// <summary>
        /// Carries the rite centre and the packed slot that RpcRite unpacks.
        /// </summary>
        protected const string RiteRpc    = "br_rite";
        protected const string StunRpc    = "br_stun";

        /// <summary>
        /// The dead state is -1, but only inside Update and its helpers; it is never written to the
        /// ZDO. The numbers 3 to 6 are left for kind-specific moves.
        /// </summary>
        internal const int   Idle    = 0, Wind = 1, Swing = 2,
                             Rite    = 7, Stagger = 8, Recover = 9;
        /// <summary>
        /// RiteSide is the side of the rite triangle in metres and also the seconds RiteStep waits
        /// before it checks for the obelisk. RiteBelow is a health fraction, so 0.3 means 30 %.
        /// StaggerTime is in seconds.
        /// </summary>
        internal const float RiteSide = 10f, RiteHeal = 0.02f, RiteHealEvery = 3f, RiteBelow = 0.3f, StaggerTime = 2f, FrontYaw = 0f;

        protected Character      character;
        internal ZNetView nview;
        protected Rigidbody      body;
        protected CapsuleCollider capsule;
        Transform      bodyRoot;     // the mesh of our own model, when there is no donor.
        Renderer       bodyRenderer; // the renderer that is drawn; every other one on the object is hidden.
        Material       material;
        float          modelBottom;  // where the model's feet sit relative to the character origin, so it plants on the ground.
        /// <summary>
        /// modelScale is half the height in local units; squash is the eased vertical scale that
        /// Look applies to the mesh.
        /// </summary>
        float          modelScale = 1f, height = 2f, squash = 1f;
        Light          glow;
        LimbRig        rig;          // null when splitting the mesh fails; the body then uses the whole model.
        protected DonorRig donor;    // the vanilla's mesh, bones and animator; null when the prefab has no model.
        protected ZSyncAnimation zanim;
        internal bool animHit;       // set when the vanilla's attack animation did its own hit this swing.
        /// <summary>
        /// walkPhase is the running stride angle; the p fields are the eased left leg, right leg,
        /// left arm, right arm and blade angles that are passed to rig.Pose.
        /// </summary>
        float walkPhase, pLL, pLR, pAL, pAR, pBl;
        /// <summary>
        /// lean and sink are eased toward their targets each frame in Look; nextHide is the
        /// Time.time of the next HideVanilla pass.
        /// </summary>
        float lean, sink, nextHide;
        /// <summary>
        /// Only made when no root visual could be spawned for the rite.
        /// </summary>
        LineRenderer beam, spark;
        /// <summary>
        /// The owner's local copy of the phase; the ZDO holds the shared one that other clients
        /// read.
        /// </summary>
        protected int phase;
        protected float phaseStart;
        protected Character target;
        /// <summary>
        /// Unstuck bookkeeping for Walk: stuckTime counts one-second checks, not seconds.
        /// </summary>
        float stuckTime, sidestepUntil, lastCheck;
        Vector3 lastPos, sidestepDir;
        /// <summary>
        /// An extra drop added to sink when the donor body is offset; RigPose is where it can be
        /// changed.
        /// </summary>
        protected float rigDrop;
        /// <summary>
        /// Timed actions queued by After, keyed by Time.time; they run only in the owner's Tick and
        /// are cleared on death.
        /// </summary>
        readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// The root visuals that travel between brothers during the rite.
        /// </summary>
        readonly List<GameObject> links = new List<GameObject>();

        /// <summary>
        /// The layers Ground's raycast treats as floor.
        /// </summary>
        protected static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        /// <summary>
        /// The private velocity field of Character, read by reflection; Begin(Idle) zeroes it when
        /// it is found.
        /// </summary>
        static readonly FieldInfo currentVelocity = AccessTools.Field(typeof(Character), "m_currentVel");
        /// <summary>
        /// The Time.time of the last rite started per group on this client, used as a five-second
        /// guard.
        /// </summary>
        static readonly Dictionary<int, float> riteStarted = new Dictionary<int, float>();

        // The height of our own model when there is no donor skeleton to measure.
        internal virtual float TargetHeight => MidHeight() * HeightFactor;
        internal abstract string  MeshName { get; }
        internal abstract float   HeightFactor { get; }
        internal abstract float   Radius { get; }
        /// <summary>
        /// When true, each arm swings with the opposite leg at full amplitude instead of at 70 %.
        /// </summary>
        internal virtual  bool    Quadruped { get => false; }
        /// <summary>
        /// Degrees of limb swing reached at a ground speed of 4 or more.
        /// </summary>
        internal virtual  float   WalkAmplitude { get => 26f; }
        internal abstract Color   GlowColor { get; }
        internal virtual  bool    HasRite { get => true; }
        // Which arm goes for us this swing: alternating.
        protected virtual int WeaponArm() { return (nview.GetZDO().GetLong(TimeKey, 0L) / 10000000L & 1L) == 0L ? 2 : 3; }

        // The limb pose of a move only this kind has.
        protected virtual void KindPose(int ph, float age, ref float legL, ref float legR, ref float armL, ref float armR, ref float blade) { }
        /// <summary>
        /// In metres. Think stands still inside 0.8 of it and strikes up to 0.4 beyond it.
        /// </summary>
        internal virtual  float   ClawRange { get => 2.3f; }
        /// <summary>
        /// In degrees either side of facing; 179 or more turns the claw into a full circle.
        /// </summary>
        internal virtual  float   ClawHalfAngle { get => 55f; }
        /// <summary>
        /// The wind-up time on the brother's own model; a donor instead waits for the animation hit
        /// or ClawTimeout.
        /// </summary>
        internal virtual  float   ClawWind { get => 0.5f; }
        /// <summary>
        /// The cooldown after a claw lands, stored in nextClaw.
        /// </summary>
        internal virtual  float   ClawGap { get => 1.7f; }
        internal virtual float ClawSlash { get => 38f; }
        /// <summary>
        /// When true, MotionPatch skips the engine's UpdateMotion for this character.
        /// </summary>
        internal virtual bool SkipMotion { get => false; }
        protected virtual string ClawTrigger { get => "attack"; }
        /// <summary>
        /// On a donor, the claw lands at this age even if no animation hit was noted.
        /// </summary>
        protected virtual float ClawTimeout { get => 1.7f; }
        /// <summary>
        /// How long a donor stays in Swing; the brother's own model uses 0.35 s.
        /// </summary>
        protected virtual float ClawRecover { get => 0.9f; }
        /// <summary>
        /// Null means a donor plays no animation when the rite begins.
        /// </summary>
        protected virtual string RiteTrigger { get => null; }
        // The vanilla's own animation trigger for a move of this kind; null plays nothing.
        protected virtual string KindAnim(int ph) { return null; }
        // Where the whole rig is put for a move of this kind.
        protected virtual void RigPose(int ph, float age) { }
        protected virtual float AnimSpeed(int ph) { return 1f; }

        /// <summary>
        /// Wind, Stagger and Rite have fixed triggers. Idle, Swing, Recover and kind phases go to
        /// KindAnim, which returns null in this class.
        /// </summary>
        string AnimFor(int ph)
        {
            switch (ph)
            {
                case Wind:    return ClawTrigger;
                case Stagger: return "stagger";
                case Rite:    return RiteTrigger;
                default:      return KindAnim(ph);
            }
        }
        /// <summary>
        /// Only the owner sets the trigger; ZSyncAnimation carries it to the other clients. The
        /// speed is set first so the new animation starts at that rate.
        /// </summary>
        protected void Play(string trigger, float speed = 1f)
        {
            if (zanim == null || nview == null || !nview.IsValid() || !nview.IsOwner() || string.IsNullOrEmpty(trigger)) return;
            zanim.SetSpeed(speed);
            zanim.SetTrigger(trigger);
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not skip an entry. Each entry is removed before it
        /// runs, so one that throws is not retried, and the others still run. Actions added by
        /// After during the loop sit past the current index and wait for the next Tick.
        /// </summary>
        void RunLater()
        {
            for (var i = later.Count - 1; i >= 0; i--)
            {
                if (Time.time < later[i].Key) continue;
                var what = later[i].Value;
                later.RemoveAt(i);
                try { what(); } catch (Exception e) { Host.Log.LogWarning($"IT dung brother (later): {e.Message}"); }
            }
        }

        /// <summary>
        /// Delays count in Time.time on this machine, and the queue is served only in Tick on the
        /// owner.
        /// </summary>
        protected void After(float seconds, Action what) { later.Add(new KeyValuePair<float, Action>(Time.time + seconds, what)); }

        // The position of a named bone on the donor, or a point in front of the chest when there is none.
        protected Vector3 HandPoint(string bone)
        {
            if (donor != null)
            {
                int i = donor.Find(bone);
                if (i >= 0 && donor.Bones[i] != null) return donor.Bones[i].position;
            }
            // Without a donor bone, the point is three quarters of the height up and 0.7 m ahead.
            return transform.position + Vector3.up * height * 0.75f + transform.forward * 0.7f;
        }

        /// <summary>
        /// The order matters: Size sets height and modelScale before BuildBody uses them, and
        /// HideVanilla needs bodyRenderer to know which renderer to spare. AlwaysAnimate keeps the
        /// animator updating when the object is off screen.
        /// </summary>
        void Awake()
        {
            character = GetComponent<Character>();
            nview     = GetComponent<ZNetView>();
            body      = GetComponent<Rigidbody>();
            capsule   = GetComponent<CapsuleCollider>();
            donor     = GetComponent<DonorRig>();
            zanim     = GetComponent<ZSyncAnimation>();
            var anim = GetComponentInChildren<Animator>(true);
            if (anim != null) anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Size();
            BuildBody();
            HideVanilla();
            if (nview != null && nview.IsValid())
            {
                nview.Register<Vector3, int>(RiteRpc, RpcRite);
                nview.Register(StunRpc, RpcStun);
                Vfx.RegisterFx(nview);
            }
            Active.Add(this);
            lastPos = transform.position;
        }
        /// <summary>
        /// Leaving Active keeps the static loops and patches from reaching a destroyed brother.
        /// </summary>
        void OnDestroy() { Active.Remove(this); ClearLinks(); if (rig != null) rig.Destroy(); if (beam != null) Destroy(beam.gameObject); if (spark != null) Destroy(spark.gameObject); }

        // The mean height of the two prefabs the group stands among.
        internal static float MidHeight()
        {
            // With both fallbacks this gives (1.7 + 2.4) / 2 = 2.05 m.
            return (CapsuleHeight("Goblin", 1.7f) + CapsuleHeight("Draugr_Elite", 2.4f)) / 2f;
        }

        static float CapsuleHeight(string prefab, float fallback)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject p = scene == null ? null : scene.GetPrefab(prefab);
            var c = p == null ? null : p.GetComponent<CapsuleCollider>();
            // The collider height is scaled by the prefab's world Y scale; the fallback is used
            // when the scene, the prefab or its capsule is missing.
            return c == null ? fallback : c.height * p.transform.lossyScale.y;
        }
        void Size()
        {
            // The capsule and the model live under this transform's scale, so world sizes are
            // divided by s; the 0.01 floor avoids dividing by zero.
            float s = Mathf.Max(0.01f, transform.lossyScale.y);
            // Measured from the vanilla skeleton when there is one.
            height = donor != null ? donor.Stand : TargetHeight;
            if (capsule != null)
            {
                // Direction 1 is the Y axis, so the capsule stands upright.
                capsule.direction = 1;
                capsule.height    = height / s;
                capsule.radius    = Radius / s;
                capsule.center    = new Vector3(0f, height / s / 2f, 0f);
                modelBottom       = 0f;
            }
            modelScale = height / s / 2f;
        }
        /// <summary>
        /// With a donor, the donor's skin is the drawn renderer and only a glow is added. Otherwise
        /// a child object scaled by modelScale holds the mesh. When Models.Mesh returns null, no
        /// renderer is made, bodyRenderer stays null and Look does nothing. The glow starts at
        /// zero, and Look fades it toward the phase's target.
        /// </summary>
        void BuildBody()
        {
            if (donor != null)
            {
                bodyRenderer = donor.Skin; // the vanilla's own skinned mesh.
                var g = new GameObject("ITD_BrotherGlow");
                g.transform.SetParent(transform, false);
                g.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
                glow = g.AddComponent<Light>();
                glow.type      = LightType.Point;
                glow.color     = GlowColor;
                glow.range     = 6f;
                glow.intensity = 0f;
                glow.shadows   = LightShadows.None;
                return;
            }
            var mesh = Models.Mesh(MeshName);
            var go = new GameObject("ITD_BrotherBody");
            go.transform.SetParent(transform, false);
            go.transform.localScale    = Vector3.one * modelScale;
            go.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
            bodyRoot = go.transform;
            var glowObj = new GameObject("ITD_BrotherGlow");
            glowObj.transform.SetParent(transform, false);
            glowObj.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
            glow = glowObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = GlowColor;
            glow.range = 6f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            if (mesh == null) return;
            // When LimbRig.Make returns null, the unsplit mesh is drawn and PoseLimbs is never
            // called.
            rig = LimbRig.Make(MeshName, mesh);
            go.AddComponent<MeshFilter>().sharedMesh = rig != null ? rig.Mesh : mesh;
            bodyRenderer = go.AddComponent<MeshRenderer>();
            material = BrotherLook.NewMaterial(MeshName);
            bodyRenderer.sharedMaterial = material;
        }

        // Every renderer on the object but the body and the lines is switched off.
        void HideVanilla()
        {
            // LineRenderers are spared so the fallback rite beam stays visible.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r != bodyRenderer && !(r is LineRenderer) && r.enabled) r.enabled = false;
        }

        /// <summary>
        /// Everything group-based compares these ints, so brothers never given a group all read 0
        /// and count as one group.
        /// </summary>
        internal void SetGroup(int group, Vector3 centre)
        {
            if (nview == null || !nview.IsValid()) return;
            nview.GetZDO().Set(GroupKey, group);
            nview.GetZDO().Set(CentreKey, centre);
        }
        internal int   Group => nview != null && nview.IsValid() ? nview.GetZDO().GetInt(GroupKey, 0) : 0;
        internal bool  Alive => character != null && !character.IsDead();
        internal Character Self => character;
        internal int   Phase => phase;

        /// <summary>
        /// Runs on every client: the phase and age come from the ZDO, so the pose follows the
        /// owner's state machine. A dead character is shown as phase -1 whatever the ZDO says.
        /// </summary>
        void Update()
        {
            if (nview == null || !nview.IsValid() || character == null) return;

            // Renderers that came back on are hidden again every two seconds.
            var zdo = nview.GetZDO();
            int ph = character.IsDead() ? -1 : zdo.GetInt(PhaseKey, Idle);
            float age = Age(zdo);
            if (Time.time > nextHide) { nextHide = Time.time + 2f; HideVanilla(); }

            Look(ph, age);
            Beams(zdo, ph);
            KindEffects(ph, age);
        }

        /// <summary>
        /// Seconds since the phase began, in network time. For example, a start at 50,000,000 ticks
        /// read at 65,000,000 gives 1.5 s. It returns 0 when the key was never set or there is no
        /// ZNet.
        /// </summary>
        protected static float Age(ZDO zdo)
        {
            long started = zdo.GetLong(TimeKey, 0L);
            if (started == 0L || ZNet.instance == null) return 0f;
            return (float)((ZNet.instance.GetTime().Ticks - started) / (double)TimeSpan.TicksPerSecond);
        }

        protected virtual void KindLook(int ph, float age, ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo) { }
        protected virtual void KindEffects(int ph, float age) { }
        /// <summary>
        /// When true, Look switches the body renderer off for that phase.
        /// </summary>
        protected virtual bool Invisible(int ph) { return false; }

        /// <summary>
        /// Each phase sets targets for lean, squash, sink and glow, and the current values ease
        /// toward them by 1 - exp(-12·dt). At 60 fps that closes about 18 % of the gap per frame,
        /// whatever the frame rate. A donor gets only the sink offset and the glow; lean, squash
        /// and bob are applied only to the brother's own mesh.
        /// </summary>
        void Look(int ph, float age)
        {
            if (bodyRenderer == null) return;

            float leanTo = 0f, squashTo = 1f, sinkTo = 0f, glowTo = 0f;

            // The chest bobs with the stride while the brother walks.
            Vector3 moving = character.GetVelocity();
            moving.y = 0f;
            float speed = moving.magnitude;
            float stride = Time.time * (4.5f + speed * 1.6f);
            // For example, at a speed of 4 or more the bob peaks at 0.09 m, twice per stride cycle
            // because of the Abs.
            float bob = ph == Idle ? Mathf.Abs(Mathf.Sin(stride)) * Mathf.Clamp01(speed / 4f) * 0.09f : 0f;
            if (speed > 0.5f && ph == Idle) leanTo = 5f;

            switch (ph)
            {
                case -1:      sinkTo = 0.4f; squashTo = 0.9f; break; // dead
                // The lean grows to 22° and the body squashes by up to 8 % over ClawWind seconds.
                case Wind:    leanTo = 22f * Mathf.Clamp01(age / ClawWind);
                              squashTo = 1f - 0.08f * Mathf.Clamp01(age / ClawWind); break;
                case Swing:   leanTo = -8f; break;
                case Rite:    glowTo = 1.2f; squashTo = 1f + 0.04f * Mathf.Sin(Time.time * 6f); break;
                case Stagger: leanTo = -22f; squashTo = 0.92f; break;
                default:      KindLook(ph, age, ref leanTo, ref squashTo, ref sinkTo, ref glowTo); break;
            }

            float speed2 = 1f - Mathf.Exp(-12f * Time.deltaTime);
            lean   = Mathf.Lerp(lean, leanTo, speed2);
            squash = Mathf.Lerp(squash, squashTo, speed2);
            sink   = Mathf.Lerp(sink, sinkTo, speed2);

            // The stride is fed only while idle, so the legs settle during moves.
            if (rig != null) PoseLimbs(ph, age, ph == Idle ? speed : 0f);

            // The body also vanishes once it has sunk below 90 % of its height, as when dead.
            bool hidden = Invisible(ph) || sink > height * 0.9f;
            bodyRenderer.enabled = !hidden;
            if (donor != null)
            {
                // The donor body only sinks; its pose is the animator's.
                RigPose(ph, age);
                donor.Offset = new Vector3(0f, -sink - rigDrop, 0f);
                if (glow != null) glow.intensity = Mathf.Lerp(glow.intensity, glowTo, speed2);
                return;
            }
            // modelBottom is 0 when a capsule exists, so the model's feet sit at the origin plus
            // the bob minus the sink.
            bodyRoot.localPosition = new Vector3(0f, modelBottom + bob - sink, 0f);
            bodyRoot.localRotation = Quaternion.Euler(lean, 0f, 0f) * Quaternion.Euler(0f, 0f, 0f);
            bodyRoot.localScale    = new Vector3(modelScale, modelScale * squash, modelScale);
            if (glow != null) glow.intensity = Mathf.Lerp(glow.intensity, glowTo, speed2);
        }

        // The limbs ride the brother: a stride both sides in turn, and an action of their own when it has one.
        void PoseLimbs(int ph, float age, float speed)
        {
            walkPhase += speed * Time.deltaTime * 1.5f;
            float swing = Mathf.Clamp01(speed / 4f) * WalkAmplitude;
            float s = Mathf.Sin(walkPhase);
            float legL = swing * s, legR = -swing * s, armL, armR, blade = 0f;
            if (Quadruped) { armL = -swing * s; armR = swing * s; }
            else { armL = -0.7f * swing * s; armR = 0.7f * swing * s; }
            switch (ph)
            {
                case Wind:
                case Swing:
                    float raise = ph == Wind ? 105f * Mathf.SmoothStep(0f, 1f, age / Mathf.Max(0.1f, ClawWind)) : Mathf.Lerp(-28f, 0f, Mathf.Clamp01(age / 0.35f));
                    // WeaponArm's 2 is the left arm and anything else the right.
                    if (WeaponArm() == 2) armL = raise; else armR = raise; break;
                case Rite: armL = armR = 62f + 8f * Mathf.Sin(Time.time * 5f); break;
                case Stagger: armL = armR = -20f; break;
                case -1:
                case Idle:
                    break;
                default: KindPose(ph, age, ref legL, ref legR, ref armL, ref armR, ref blade); break;
            }
            float k = 1f - Mathf.Exp(-16f * Time.deltaTime);
            pLL = Mathf.Lerp(pLL, legL, k); pLR = Mathf.Lerp(pLR, legR, k);
            pAL = Mathf.Lerp(pAL, armL, k); pAR = Mathf.Lerp(pAR, armR, k);
            pBl = Mathf.Lerp(pBl, blade, k);
            rig.Pose(pLL, pLR, pAL, pAR, pBl);
        }

        /// <summary>
        /// Destroys the spawned root visuals; called when the rite link ends and on destroy.
        /// </summary>
        void ClearLinks() { foreach (var l in links) if (l != null) Destroy(l); links.Clear(); }

        // During the rite, roots run from each brother to the next; a plain line stands in when no roots can be made.
        void Beams(ZDO zdo, int ph)
        {
            Brother other = null;
            if (ph == Rite) other = NextInRite();
            if (other == null || other.nview == null || other == this)
            {
                ClearLinks();
                if (beam != null) beam.enabled = false;
                if (spark != null) spark.enabled = false;
                return;
            }
            if (links.Count == 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    var link = Vfx.Visual("staff_greenroots_projectile", transform.position, 1.3f);
                    if (link != null) links.Add(link);
                }
                if (links.Count == 0)
                {
                    if (beam == null) { beam = BrotherLook.Line("ITD_RiteBeam", 0.16f); spark = BrotherLook.Line("ITD_RiteSpark", 0.42f); }
                    var mine = transform.position + Vector3.up * height * 0.65f;
                    var theirs = other.transform.position + Vector3.up * height * 0.65f;
                    beam.enabled = true; beam.SetPosition(0, mine); beam.SetPosition(1, theirs);
                    return;
                }
            }
            var a = transform.position + Vector3.up * height * 0.65f;
            var b = other.transform.position + Vector3.up * height * 0.65f;
            var dir = b - a;
            for (int i = 0; i < links.Count; i++)
            {
                var link = links[i];
                if (link == null) continue;
                float t = Mathf.Repeat(Time.time * 0.7f + (float)i / links.Count, 1f);
                link.transform.position = Vector3.Lerp(a, b, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.9f;
                if (dir.sqrMagnitude > 0.01f) link.transform.rotation = Quaternion.LookRotation(dir);
            }
        }

        /// <summary>
        /// Brothers of this group shown in the rite are sorted by uid hash, the same order
        /// TriggerRite uses, and each links to the next around the ring: with three, 0→1, 1→2 and
        /// 2→0. With two, only the first draws, so a single link joins them instead of two.
        /// </summary>
        Brother NextInRite()
        {
            int g = Group;
            var list = new List<Brother>();
            foreach (var b in Active)
                if (b != null && b.Alive && b.Group == g && b.nview != null && b.nview.IsValid() && b.nview.GetZDO().GetInt(PhaseKey, Idle) == Rite)
                    list.Add(b);
            if (list.Count < 2) return null;
            list.Sort((x, y) => x.nview.GetZDO().m_uid.GetHashCode().CompareTo(y.nview.GetZDO().m_uid.GetHashCode()));
            int i = list.IndexOf(this);
            if (i < 0) return null;
            var next = list[(i + 1) % list.Count];
            return list.Count == 2 && i == 1 ? null : next;
        }

        // ---- State changes --------------------------------------------------

        protected void Begin(int p)
        {
            phase = p;
            phaseStart = Time.time;
            animHit = false;
            var zdo = nview.GetZDO();
            zdo.Set(PhaseKey, p);
            zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            if (donor != null)
            {
                // One trigger per move, on the owner, synced to every client.
                var anim = AnimFor(p);
                if (anim != null) Play(anim, AnimSpeed(p));
                else if (p == Idle) { if (zanim != null) zanim.SetSpeed(1f); }
            }
            if (p == Idle && currentVelocity != null) currentVelocity.SetValue(character, Vector3.zero);
            // Wind and Swing do not restore; any collider or gravity change made during a move is
            // undone at the next Idle, Rite, Stagger or Recover.
            if (p == Idle || p == Rite || p == Stagger || p == Recover) Restore();
        }

        // Put the body back to what the engine expects before handing it back.
        protected void Restore()
        {
            if (capsule != null) { capsule.enabled = true; capsule.isTrigger = false; }
            if (body != null) body.useGravity = true;
        }

        /// <summary>
        /// The brain runs only on the owner. An exception is logged at most once every five seconds
        /// through errorAt.
        /// </summary>
        void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner()) return;
            try { Tick(); }
            catch (Exception e)
            {
                // An error must not flood the log every FixedUpdate: one line, once in a while.
                if (Time.time > errorAt) { errorAt = Time.time + 5f; Host.Log.LogWarning($"IT dung brother {name}: {e}"); }
            }
        }
        /// <summary>
        /// The Time.time before which Think will not start another wind-up.
        /// </summary>
        protected float nextClaw;
        float errorAt;

        protected virtual void Hold()
        {
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// A local Idle that disagrees with the ZDO is written back to Idle, except when the ZDO
        /// holds Rite or Stagger. The elapsed time t is measured on this machine from phaseStart.
        /// </summary>
        void Tick()
        {
            if (character.IsDead()) { later.Clear(); return; }
            if (later.Count > 0) RunLater();
            // An idle owner that finds another move on the ZDO hands it back to the lull.
            int declared = nview.GetZDO().GetInt(PhaseKey, Idle);
            if (phase == Idle && declared != Idle && declared != Rite && declared != Stagger)
                Begin(Idle);

            float t = Time.time - phaseStart;
            switch (phase)
            {
                case Idle:        IdleThink(); break;
                case Wind:        Hold(); if (target != null) Face(target.transform.position - transform.position);
                    // With a donor, the claw lands once the animation hit is noted and at least
                    // 0.15 s have passed, or at ClawTimeout in any case, since && binds before ||.
                    // Without a donor, it lands at ClawWind.
                    if (donor != null ? animHit && t >= 0.15f || t >= ClawTimeout : t >= ClawWind)
                    {
                        Claw(ClawRange, ClawHalfAngle, ClawSlash, 0f, 12f);
                        nextClaw = Time.time + ClawGap;
                        Begin(Swing);
                    } break;
                case Swing:       Hold();
                    if (t >= (donor != null ? ClawRecover : 0.35f)) Begin(Idle); break;
                case Recover:
                    Hold();
                    if (t >= 0.9f) Begin(Idle);
                    break;
                case Rite:       RiteStep(t); break;
                case Stagger:    Hold(); if (t >= StaggerTime) Begin(Idle); break;
                default:
                    // A kind phase whose KindPhase returns false goes back to Idle on the next
                    // tick.
                    if (!KindPhase(phase, t)) Begin(Idle); // a move with no brain of its own hands back to the lull
                    break;
            }
        }

        protected virtual bool KindPhase(int ph, float t) { return false; }

        /// <summary>
        /// The rite check comes before the attack on each idle tick. It needs a target, the rite
        /// not yet done by this brother, this brother being the leader, and a living member below
        /// 30 %. If TriggerRite refuses because of its five-second guard, the brother fights on.
        /// </summary>
        void IdleThink()
        {
            target = FindTarget();
            if (target == null) { Hold(); return; }

            if (HasRite && !nview.GetZDO().GetBool(DoneKey, false) && IsLeader() && AnyBelow())
                if (TriggerRite()) return;

            float dist = Vector3.Distance(transform.position, target.transform.position);
            Think(target, dist);
        }

        /// <summary>
        /// With ClawRange 2.3: at 1.84 m or closer it stands and faces; up to 2.7 m it also stands
        /// once the cooldown is over, and then winds up. Beyond that, or between 1.84 and 2.7 m
        /// while cooling down, it walks and stops at 1.61 m.
        /// </summary>
        protected virtual void Think(Character t, float d)
        {
            // Strike at arm's length, walk closer otherwise.
            if (d <= ClawRange * 0.8f || d <= ClawRange + 0.4f && Time.time >= nextClaw)
            {
                Hold();
                Face(t.transform.position - transform.position);
                if (Time.time >= nextClaw && d <= ClawRange + 0.4f) Begin(Wind);
            }
            else Walk(t.transform.position, ClawRange * 0.7f, true);
        }

        /// <summary>
        /// Picks the nearest living player within 38 m. The current target counts as 5 m closer
        /// while within 45 m, so a new player must be clearly nearer to take over.
        /// </summary>
        Character FindTarget()
        {
            Player best = null;
            float bestDist = 38f;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (target != null && p == target && d < 45f) d -= 5f; // stickiness so they do not flicker between two
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        /// <summary>
        /// Distances are flat. Once a second the moved distance is checked; two checks in a row
        /// under 0.35 m start a 1.2 s sidestep, 70° to the left or right at random. The brother
        /// faces its actual move direction, sidestep included.
        /// </summary>
        protected void Walk(Vector3 to, float stopAt, bool run = true)
        {
            Vector3 to2 = to - transform.position;
            to2.y = 0f;
            float dist = to2.magnitude;
            if (dist <= stopAt) { character.SetMoveDir(Vector3.zero); return; }

            Vector3 dir = to2 / dist;

            // unstuck, once a second
            if (Time.time - lastCheck > 1f)
            {
                float moved = (transform.position - lastPos).magnitude;
                lastCheck = Time.time;
                lastPos = transform.position;
                if (moved < 0.35f)
                {
                    stuckTime++;
                    if (stuckTime >= 2f)
                    {
                        sidestepUntil = Time.time + 1.2f;
                        sidestepDir = Quaternion.Euler(0f, UnityEngine.Random.value < 0.5f ? 70f : -70f, 0f) * dir;
                        stuckTime = 0f;
                    }
                }
                else stuckTime = 0f;
            }
            if (Time.time < sidestepUntil) dir = sidestepDir;

            character.SetMoveDir(dir);
            character.SetRun(run);
            Face(dir);
        }

        /// <summary>
        /// Turns a quarter of the remaining angle per call, so repeated calls each FixedUpdate
        /// close in on the direction. The rigidbody is set too so physics keeps the new rotation.
        /// Near-vertical or zero directions are ignored.
        /// </summary>
        protected void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            var q = Quaternion.LookRotation(dir.normalized, Vector3.up);
            var mine = Quaternion.Slerp(transform.rotation, q, 0.25f);
            transform.rotation = mine;
            if (body != null) body.rotation = mine;
        }

        // The floor under a point.
        protected static float Ground(Vector3 p)
        {
            // Casts from 3 m above down 12 m, so it finds a floor up to 9 m below the point; with
            // no hit it keeps the point's own height.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 12f, SolidMask) ? hit.point.y : p.y;
        }

        // ---- The concrete things one brother can do -------------------------

        protected void Launch(string prefabName, Vector3 from, Vector3 aim, Vector3 aimVelocity, float speed, HitData hit)
        {
            var scene = ZNetScene.instance;
            var prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null) { Host.Log.LogWarning($"IT dung: {prefabName} is not in the game, nothing is shot."); return; }
            float dist = Vector3.Distance(from, aim);
            float secs = Mathf.Clamp(dist / speed, 0.25f, 2.2f);
            aim += aimVelocity * secs; // the shot lands where they are going, not where they were standing

            var comp = prefab.GetComponent<Projectile>();
            float g = comp != null ? comp.m_gravity : 0f; // a projectile with gravity is aimed higher
            Vector3 dir = aim - from;
            Vector3 vel = new Vector3(dir.x / secs, dir.y / secs + 0.5f * g * secs, dir.z / secs);

            var go = Instantiate(prefab, from, Quaternion.LookRotation(vel));
            hit.SetAttacker(character); // the shot is the brother's
            var proj = go.GetComponent<Projectile>();
            if (proj != null) proj.Setup(character, vel, -1f, hit, null, null);
        }

        // Fire and lightning in a ring around a point, by ground distance.
        protected void BurstElement(Vector3 at, float radius, float fire, float lightning, float push)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                var away = p.transform.position - at;
                if (Mathf.Abs(away.y) > 2.5f || new Vector2(away.x, away.z).magnitude > radius) continue;
                var hit = new HitData();
                hit.m_damage.m_fire = fire; hit.m_damage.m_lightning = lightning;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = new Vector3(away.x, 0f, away.z).sqrMagnitude > 0.001f ? new Vector3(away.x, 0f, away.z).normalized : transform.forward;
                hit.m_pushForce = push; hit.m_staggerMultiplier = 1f; hit.m_dodgeable = true; hit.m_blockable = false;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }

        // A sweep in the facing direction.
        protected void Claw(float range, float halfAngle, float slash, float pierce, float push, float blunt = 0f)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                // Too far above or below is out of reach.
                var d = p.transform.position - transform.position;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                var flat = new Vector3(d.x, 0f, d.z);
                if (flat.magnitude > range || (halfAngle < 179f && Vector3.Angle(transform.forward, flat) > halfAngle)) continue;
                Hurt(p, slash, pierce, blunt, 0f, 0f, push, flat);
            }
        }

        // A ring around a point, by ground distance.
        protected void Burst(Vector3 at, float radius, float slash, float blunt, float push)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                var d = p.transform.position - at;
                if (Mathf.Abs(d.y) > 2.5f || new Vector2(d.x, d.z).magnitude > radius) continue;
                Hurt(p, slash, 0f, blunt, 0f, 0f, push, new Vector3(d.x, 0f, d.z));
            }
        }

        /// <summary>
        /// Builds one HitData per victim: blockable and dodgeable, with stagger multiplier 1. A
        /// zero direction falls back to the brother's facing.
        /// </summary>
        protected void Hurt(Character victim, float slash, float pierce, float blunt, float poison, float spirit, float push, Vector3 dir)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash; hit.m_damage.m_pierce = pierce; hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_poison = poison; hit.m_damage.m_spirit = spirit;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir   = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            hit.m_pushForce = push;
            hit.m_staggerMultiplier = 1f;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.SetAttacker(character);
            victim.Damage(hit);
        }

        // A brother that drives its own motion skips the engine's.
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        internal static class MotionPatch
        {
            /// <summary>
            /// Returning false skips the engine's UpdateMotion for a brother that sets SkipMotion;
            /// everything else runs as usual.
            /// </summary>
            static bool Prefix(Character __instance)
            {
                foreach (var b in Active) if (b != null && b.character == __instance) return !b.SkipMotion; return true;
            }
        }

        /// <summary>
        /// Both animation events mark the character's brother, which lets the donor's Wind land the
        /// claw on the animation's own beat.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
        internal static class HitEventPatch
        {
            static void Postfix(CharacterAnimEvent __instance) { NoteHit(__instance); }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
        internal static class AttackEventPatch
        {
            static void Postfix(CharacterAnimEvent __instance) { NoteHit(__instance); }
        }

        // The vanilla brain does not run on a brother.
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class AiPatch
        {
            /// <summary>
            /// Any MonsterAI on a brother's object reports success and its own update is skipped,
            /// so the brother's Tick is the only brain.
            /// </summary>
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                foreach (var b in Active)
                {
                    if (b == null || b.character == null || b.character.gameObject != __instance.gameObject) continue;
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Goes up from the event's object to its Character and flags the first matching brother.
        /// </summary>
        internal static void NoteHit(Component from)
        {
            var ch = from != null ? from.GetComponentInParent<Character>() : null;
            if (ch == null) return;
            foreach (var b in Active)
                if (b != null && b.character == ch) { b.animHit = true; return; }
        }

        // Every brother the game knows about, so a second one can find the rite without scanning anything.
        internal static readonly List<Brother> Active = new List<Brother>();

        // The leader is the one whose uid hash is smallest: everyone agrees without a word.
        bool IsLeader()
        {
            int g = Group;
            Brother leader = null; int best = int.MaxValue;
            foreach (var b in Active)
            {
                if (b == null || !b.Alive || b.Group != g || b.nview == null || !b.nview.IsValid()) continue;
                int uid = b.nview.GetZDO().m_uid.GetHashCode();
                if (uid < best) { best = uid; leader = b; }
            }
            return leader == this;
        }

        /// <summary>
        /// Counts this brother too: for example, 290 of 1000 health is 0.29, which is below 0.3.
        /// </summary>
        bool AnyBelow()
        {
            int g = Group;
            foreach (var b in Active)
                if (b != null && b.Alive && b.Group == g && b.Self.GetHealthPercentage() < RiteBelow) return true;
            return false;
        }

        /// <summary>
        /// The per-group guard stops a second start within five seconds on this client. A stored
        /// centre of exactly zero counts as unset and is replaced by the members' average, then
        /// dropped to the floor. Members are sorted by uid hash, the order NextInRite uses, and
        /// each gets its index and the count packed in one int: the third of three gets 203. The
        /// obelisk is spawned here, with the group it watches.
        /// </summary>
        bool TriggerRite()
        {
            int g = Group;
            if (riteStarted.TryGetValue(g, out float last) && Time.time - last < 5f) return false;
            riteStarted[g] = Time.time;

            var members = new List<Brother>();
            foreach (var b in Active) if (b != null && b.Alive && b.Group == g) members.Add(b);
            if (members.Count == 0) return false;

            var zdo = nview.GetZDO();
            var centre = zdo.GetVec3(CentreKey, Vector3.zero);
            if (centre == Vector3.zero) { foreach (var b in members) centre += b.transform.position; centre /= members.Count; }
            centre.y = Ground(centre);

            members.Sort((x, y) => x.nview.GetZDO().m_uid.GetHashCode().CompareTo(y.nview.GetZDO().m_uid.GetHashCode()));
            for (int i = 0; i < members.Count; i++)
                members[i].nview.InvokeRPC(RiteRpc, centre, i * 100 + members.Count);

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("ITD_BogObelisk") : null;
            if (prefab != null)
            {
                var go = Instantiate(prefab, centre, Quaternion.identity);
                var pit = go.GetComponent<BogObelisk>();
                if (pit != null) pit.Init(g);
            }
            else Host.Log.LogWarning("IT dung: no obelisk prefab, the rite has no obelisk.");

            Host.Log.LogInfo($"IT dung brothers: the rite begins (group {g}, {members.Count} brother(s)).");
            return true;
        }

        /// <summary>
        /// Handled only on the member's owner, and only once, because DoneKey is set before the
        /// rite begins. The slot is stored again as index * 100 + count, which matches the sent
        /// value while there are fewer than 100 members.
        /// </summary>
        private void RpcRite(long sender, Vector3 centre, int slot)
        {
            if (!nview.IsOwner() || character.IsDead()) return;
            if (nview.GetZDO().GetBool(DoneKey, false)) return;
            int count = slot % 100, index = slot / 100;
            var zdo = nview.GetZDO();
            zdo.Set(DoneKey, true);
            zdo.Set(CentreKey, centre);
            zdo.Set(IndexKey, index * 100 + count);
            Begin(Rite);
        }

        /// <summary>
        /// Any sender can stagger the brother; Begin restarts the stagger timer if it is already
        /// staggered.
        /// </summary>
        private void RpcStun(long sender)
        {
            if (!nview.IsOwner() || character.IsDead()) return;
            Begin(Stagger);
        }

        // A brother's place on the rite circle around the centre.
        internal static Vector3 Corner(Vector3 centre, int index, int count)
        {
            float rad = count >= 3 ? RiteSide / Mathf.Sqrt(3f) : count == 2 ? RiteSide / 2f : RiteSide / Mathf.Sqrt(3f);
            float deg = count >= 3 ? 120f : 180f;
            float ang = (90f + index * deg) * Mathf.Deg2Rad;
            Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;
            p.y = Ground(p);
            return p;
        }

        void RiteStep(float t)
        {
            var zdo = nview.GetZDO();
            var centre = zdo.GetVec3(CentreKey, transform.position);
            // A missing index reads as 3, which unpacks to index 0 of 0 members, and Corner treats
            // that count like a single brother.
            int stored = zdo.GetInt(IndexKey, 3);
            int index = stored / 100;
            Vector3 corner = Corner(centre, index, stored % 100);
            Vector3 d = corner - transform.position;
            d.y = 0f;

            // The brother walks to its corner, then holds and faces the centre.
            if (d.magnitude > 0.8f && t < 8f) Walk(corner, 0.6f, true);
            else
            {
                Hold();
                Face(centre - transform.position);
                if (donor != null && RiteTrigger != null && Time.time >= nextRiteAnim)
                {
                    // On the vanilla body the cast is replayed on its own beat.
                    nextRiteAnim = Time.time + 4.5f;
                    // Replayed every 4.5 s while holding, only on a donor with a rite trigger.
                    Play(RiteTrigger);
                }
            }

            // The rite ends once its obelisk is gone.
            if (t > RiteSide && !BogObelisk.Exists(Group))
                Begin(Idle);
        }

        private float nextRiteAnim;

        /// <summary>
        /// Heals a fraction of maximum health: 0.02 of 1000 is 20. Dead or missing characters are
        /// left alone.
        /// </summary>
        internal void HealBy(float fraction)
        {
            if (character == null || character.IsDead()) return;
            character.Heal(character.GetMaxHealth() * fraction, true);
        }

        /// <summary>
        /// The other living members of the same group, not including the one asked about.
        /// </summary>
        protected static List<Brother> Mates(Brother of)
        {
            var list = new List<Brother>();
            int g = of.Group;
            foreach (var b in Active) if (b != null && b != of && b.Alive && b.Group == g) list.Add(b);
            return list;
        }

        // A whole group, for admin testing: three brothers 16 m ahead of the player, in one group.
        internal static string SpawnTrio(Player player, int level)
        {
            var scene = ZNetScene.instance;
            if (scene == null || player == null) return "Enter a world first.";
            // Levels outside 1–4 are clamped.
            level = Mathf.Clamp(level, 1, 4);
            string[] names = { "ITD_CryptWarden_BroGhoul", "ITD_CryptWarden_BroSeer", "ITD_CryptWarden_BroDelver" };
            Vector3 ahead = player.transform.position + player.transform.forward * 16f;
            Vector3 right = player.transform.right;
            // One random group shared by all three, so they find each other for the rite; the
            // point 16 m ahead becomes the stored centre that TriggerRite reads.
            int group = UnityEngine.Random.Range(1, 1000000);
            int made = 0;
            for (int i = 0; i < 3; i++)
            {
                var prefab = scene.GetPrefab(names[i]);
                if (prefab == null) continue;
                // The three stand 5 m apart across the player's view, 0.3 m above the floor,
                // facing the player.
                var at = ahead + right * ((i - 1) * 5f);
                at.y = Ground(at) + RiteBelow;
                var go = Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward));
                var c = go.GetComponent<Character>();
                var b = go.GetComponent<Brother>();
                if (c == null || b == null) continue; // prefab is missing the character or the brother: skip cleanly
                int stars = Difficulty.BossStars(level);
                // A level of stars + 1 is set only when BossStars gives at least one star.
                if (stars > 0) c.SetLevel(stars + 1);
                Difficulty.Empower(c, Difficulty.BossPower(level));
                b.SetGroup(group, ahead);
                made++;
            }
            return made == 3
                ? $"The three brothers (level {level}, power x{Difficulty.BossPower(level):0.00}) are 16 m ahead. Take one under 30 % of its health to see the rite."
                : $"Only {made} of the brothers could be made (the Draugr prefab or ours is missing).";
        }
    }
}
