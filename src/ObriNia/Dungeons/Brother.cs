/*
 * A base MonoBehaviour that runs a networked group of dungeon brothers: a phase machine for idle,
 * claw, rite and stagger, plus how each body looks while it runs. The owner's FixedUpdate calls
 * Tick, which picks a target, walks, claws or starts the rite and writes the phase and its start
 * time into the ZDO through Begin. Update runs on every copy and reads that ZDO phase back to
 * drive the lean, limb pose, glow and rite links, so each client shows the owner's state. Brothers
 * find each other through the static Active list and match on the group number kept in the ZDO.
 * Harmony patches stop the stock AI and, when a subclass asks, the stock motion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>Ground behaviour shared by a dungeon brother.</summary>
    public abstract class Brother : MonoBehaviour
    {
        /// <summary>
        /// Phase numbers stored under PhaseKey. Numbers not named here, such as 3 to 6, go to the
        /// subclass through KindPhase, KindPose, KindLook and KindAnim.
        /// </summary>
        internal const int Idle = 0, Wind = 1, Swing = 2, Rite = 7;
        internal const int Stagger = 8, Recover = 9;
        /// <summary>
        /// RiteSide sets the corner spacing in Corner and also the seconds RiteStep waits before it
        /// checks for the obelisk. RiteBelow is the health fraction under which AnyBelow starts a
        /// rite.
        /// </summary>
        internal const float RiteSide = 10f, RiteHeal = 0.02f, RiteHealEvery = 3f, RiteBelow = 0.3f;
        internal const float StaggerTime = 2f;
        /// <summary>The yaw a brother's front faces.</summary>
        internal const float FrontYaw = 0f;
        /// <summary>
        /// ZDO keys, so every client reads the same phase, phase start, group, rite centre, corner
        /// slot and rite-done flag.
        /// </summary>
        protected const string PhaseKey = "br_ph", TimeKey = "br_t", GroupKey = "br_g", CentreKey = "br_c";
        protected const string IndexKey = "br_i", DoneKey = "br_done";
        protected const string AimKey = "br_a", AimBKey = "br_b";
        /// <summary>
        /// RPC names. Awake registers them only when the ZNetView is valid.
        /// </summary>
        protected const string RiteRpc = "br_rite", StunRpc = "br_stun";

        protected Character character;
        internal ZNetView nview;
        protected Rigidbody body;
        protected CapsuleCollider capsule;
        Transform bodyRoot;
        Renderer bodyRenderer;
        Material material;
        float modelBottom;
        Light glow;
        LimbRig rig;
        protected DonorRig donor;
        protected ZSyncAnimation zanim;
        /// <summary>
        /// Set by NoteHit when the brother's own animation reaches its hit or attack event. Begin
        /// clears it, and the Wind phase reads it to time the blow.
        /// </summary>
        internal bool animHit;
        /// <summary>
        /// Extra downward offset added to the donor rig together with the death sink in Look.
        /// </summary>
        protected float rigDrop;
        /// <summary>
        /// Time.time before which Think won't start another Wind.
        /// </summary>
        protected float nextClaw;

        /// <summary>
        /// Smoothed limb angles. PoseLimbs eases pLL, pLR, pAL, pAR and pBl toward legL, legR,
        /// armL, armR and blade every frame.
        /// </summary>
        float walkPhase, pLL, pLR, pAL, pAR, pBl;
        float modelScale = 1f, height = 2f, squash = 1f, lean = 0f, sink = 0f;
        float nextHide;
        internal abstract string MeshName { get; }
        internal abstract float HeightFactor { get; }
        internal abstract float Radius { get; }
        internal abstract Color GlowColor { get; }
        /// <summary>
        /// Defaults to the goblin and elite draugr capsule average scaled by HeightFactor. Size
        /// uses it only when there is no donor rig.
        /// </summary>
        internal virtual float TargetHeight { get { return MidHeight() * HeightFactor; } }
        internal virtual bool Quadruped { get { return false; } }
        internal virtual float WalkAmplitude { get { return 26f; } }
        internal virtual bool HasRite { get { return true; } }
        /// <summary>
        /// Picks the arm by the parity of whole seconds in the phase start tick, because a tick is
        /// 100 ns. For example, a start at tick 25,000,000 is second 2, which is even, so it
        /// returns 2 and PoseLimbs raises armL. Every client reads the same ZDO value, so all of
        /// them pick the same arm.
        /// </summary>
        protected virtual int WeaponArm()
        {
            long t = nview.GetZDO().GetLong(TimeKey, 0L);
            return (((t / 10000000L) & 1L) == 0) ? 2 : 3;
        }
        /// <summary>
        /// Subclass hook for the limb angles in phases the base switch doesn't handle. It gets the
        /// walk-swing values and may overwrite them.
        /// </summary>
        protected virtual void KindPose(int ph, float age,
            ref float legL, ref float legR, ref float armL, ref float armR, ref float blade) { }
        internal virtual float ClawRange { get { return 2.3f; } }
        internal virtual float ClawHalfAngle { get { return 55f; } }
        internal virtual float ClawWind { get { return 0.5f; } }
        internal virtual float ClawGap { get { return 1.7f; } }
        internal virtual float ClawSlash { get { return 38f; } }
        /// <summary>
        /// When true, MotionPatch skips Character.UpdateMotion for this brother.
        /// </summary>
        internal virtual bool SkipMotion { get { return false; } }
        protected virtual string ClawTrigger { get { return "attack"; } }
        protected virtual float ClawTimeout { get { return 1.7f; } }
        protected virtual float ClawRecover { get { return 0.9f; } }
        /// <summary>
        /// Null means the rite plays no donor animation: Play returns early on an empty trigger.
        /// </summary>
        protected virtual string RiteTrigger { get { return null; } }
        protected virtual string KindAnim(int ph) { return null; }
        protected virtual void RigPose(int ph, float age) { }
        float nextRiteAnim;
        protected virtual float AnimSpeed(int ph) { return 1f; }
        /// <summary>
        /// Maps a phase to a donor animation trigger. Phase 1 is Wind, and a null result means
        /// Begin plays nothing.
        /// </summary>
        string AnimFor(int ph)
        {
            if (ph == 1) return ClawTrigger;
            if (ph == Stagger) return "stagger";
            if (ph == Rite) return RiteTrigger;
            return KindAnim(ph);
        }
        /// <summary>
        /// Only the owner sets triggers. The synced animation carries them to the other clients.
        /// </summary>
        protected void Play(string trigger, float speed = 1f)
        {
            if (zanim == null || nview == null || !nview.IsValid() || !nview.IsOwner() || string.IsNullOrEmpty(trigger))
                return;
            zanim.SetSpeed(speed);
            zanim.SetTrigger(trigger);
        }
        /// <summary>Runs a step of a long gesture later on this object.</summary>
        readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Stores an absolute Time.time deadline. RunLater fires it once that time passes, only
        /// from the owner's Tick, and Tick drops the whole queue on death.
        /// </summary>
        protected void After(float seconds, Action what)
        {
            later.Add(new KeyValuePair<float, Action>(Time.time + seconds, what));
        }
        /// <summary>
        /// Root effect objects that Beams creates during a rite. ClearLinks destroys them when the
        /// rite ends or the brother is destroyed.
        /// </summary>
        readonly List<GameObject> links = new List<GameObject>();
        void RunLater()
        {
            // Walks backwards so RemoveAt doesn't shift entries still to be checked. An action
            // added while this loop runs goes to the end of the list and is not reached until the
            // next Tick.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (Time.time < later[i].Key) continue;
                Action what = later[i].Value;
                later.RemoveAt(i);
                // A throwing action is already removed, so it is logged once and never retried.
                try { what(); }
                catch (Exception ex) { Host.Log.LogWarning("IT dung brother (later): " + ex.Message); }
            }
        }
        /// <summary>Where a palm is, on the model or off it.</summary>
        protected Vector3 HandPoint(string bone)
        {
            // Uses the named donor bone if it exists. Otherwise it falls back to a point three
            // quarters up the body and 0.7 m in front.
            if (donor != null)
            {
                int bi = donor.Find(bone);
                if (bi >= 0 && donor.Bones[bi] != null)
                    return donor.Bones[bi].position;
            }
            return transform.position + Vector3.up * height * 0.75f + transform.forward * 0.7f;
        }
        /// <summary>
        /// The order matters: Size sets height and modelScale, which BuildBody uses, and BuildBody
        /// sets bodyRenderer, which HideVanilla keeps visible.
        /// </summary>
        void Awake()
        {
            character = GetComponent<Character>();
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();

            donor = GetComponent<DonorRig>();
            zanim = GetComponent<ZSyncAnimation>();
            /* The Animator must not stop when the brother is off camera. */
            Animator an = GetComponentInChildren<Animator>(true);
            if (an != null) an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Size();
            BuildBody();
            HideVanilla();
            if (nview != null && nview.IsValid())
            {
                nview.Register<Vector3, int>(RiteRpc, RpcRite);
                nview.Register(StunRpc, RpcStun);
                Vfx.RegisterFx(nview);
            }
            // Entering Active makes this brother visible to the Harmony patches, group searches
            // and NoteHit. OnDestroy removes it again.
            Active.Add(this);
            // Seeds the stuck check in Walk so the first measured move starts here.
            lastPos = transform.position;
        }

        void OnDestroy()
        {
            Active.Remove(this);
            ClearLinks();
            if (rig != null) rig.Destroy();
            if (beam != null) Destroy(beam.gameObject);
            if (spark != null) Destroy(spark.gameObject);
        }
        /// <summary>
        /// Reads a stock prefab's capsule height in world units, or returns the fallback when the
        /// scene or prefab isn't there.
        /// </summary>
        static float CapsuleHeight(string prefab, float fallback)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject go = scene == null ? null : scene.GetPrefab(prefab);
            CapsuleCollider c = go == null ? null : go.GetComponent<CapsuleCollider>();
            return c == null ? fallback : c.height * go.transform.lossyScale.y;
        }
        internal static float MidHeight()
        {
            // With both fallbacks this is (1.7 + 2.4) / 2 = 2.05 m.
            return (CapsuleHeight("Goblin", 1.7f) + CapsuleHeight("Draugr_Elite", 2.4f)) / 2f;
        }

        /// <summary>
        /// Capsule sizes are local, so the world height and radius are divided by lossyScale.y. For
        /// example, a height of 2.05 at scale 1 gives a 2.05 capsule centred at 1.025, and a
        /// modelScale of 1.025.
        /// </summary>
        void Size()
        {
            // The 0.01 floor keeps a zero scale from dividing by zero.
            float scale = Mathf.Max(0.01f, transform.lossyScale.y);
            height = donor != null ? donor.Stand : TargetHeight;
            if (capsule != null)
            {
                capsule.direction = 1;
                capsule.height = height / scale;
                capsule.radius = Radius / scale;
                capsule.center = new Vector3(0f, height / scale / 2f, 0f);
                modelBottom = 0f;
            }
            /* The model is 2 m high; scale it to the size we want. */
            modelScale = height / scale / 2f;
        }

        /// <summary>
        /// A donor rig brings its own skinned renderer, so only the glow light is added. Otherwise
        /// a mesh body is built under bodyRoot.
        /// </summary>
        void BuildBody()
        {
            if (donor != null)
            {
                bodyRenderer = donor.Skin;
                GameObject glowObject = new GameObject(Host.Id("TD_BrotherGlow"));
                glowObject.transform.SetParent(transform, false);
                glowObject.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
                glow = glowObject.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = GlowColor;
                glow.range = 6f;
                // The glow starts dark. Look raises it toward glowTo, which is 1.2 during a rite.
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
                return;
            }
            Mesh mesh = Models.Mesh(MeshName);
            GameObject go = new GameObject(Host.Id("TD_BrotherBody"));
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * modelScale;
            go.transform.localRotation = Quaternion.Euler(0.0f, 0f, 0f);
            bodyRoot = go.transform;
            GameObject go2 = new GameObject(Host.Id("TD_BrotherGlow"));
            go2.transform.SetParent(transform, false);
            go2.transform.localPosition = new Vector3(0f, height * 0.6f, 0f);
            glow = go2.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = GlowColor;
            glow.range = 6f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;
            // With no mesh, bodyRenderer stays null and Look returns at once, so the body never
            // poses.
            if (mesh == null) return;
            // LimbRig supplies a deformable copy of the mesh when it can. Otherwise the plain mesh
            // is shown without limb posing.
            rig = LimbRig.Make(MeshName, mesh);
            go.AddComponent<MeshFilter>().sharedMesh = rig != null ? rig.Mesh : mesh;
            bodyRenderer = go.AddComponent<MeshRenderer>();
            material = BrotherLook.NewMaterial(MeshName);
            bodyRenderer.sharedMaterial = material;
        }
        /// <summary>Hides every renderer but the brother's body and line renderers.</summary>
        void HideVanilla()
        {
            // Includes inactive children. Update repeats this every two seconds to catch renderers
            // that turn on later.
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                if (r == bodyRenderer) continue;
                if (r is LineRenderer) continue;
                if (r.enabled) r.enabled = false;
            }
        }
        /// <summary>
        /// Writes the group number and home centre to the ZDO. Group is 0 until this runs, and
        /// every unset brother shares group 0.
        /// </summary>
        internal void SetGroup(int group, Vector3 centre)
        {
            if (nview == null || !nview.IsValid()) return;
            nview.GetZDO().Set(GroupKey, group);
            nview.GetZDO().Set(CentreKey, centre);
        }
        internal int Group { get { return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(GroupKey, 0) : 0; } }
        internal bool Alive { get { return character != null && !character.IsDead(); } }
        internal Character Self { get { return character; } }
        internal int Phase { get { return phase; } }
        /// <summary>
        /// Each live brother, on every client. The patches and group searches scan it in a loop.
        /// </summary>
        internal static readonly List<Brother> Active = new List<Brother>();
        /// <summary>
        /// Layers that Ground's raycast treats as a floor.
        /// </summary>
        protected static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        void Update()
        {
            if (nview == null || !nview.IsValid() || character == null) return;
            ZDO zdo = nview.GetZDO();
            // A dead brother is drawn as phase -1 whatever the ZDO holds.
            int ph = character.IsDead() ? -1 : zdo.GetInt(PhaseKey, Idle);
            float age = Age(zdo);
            if (Time.time > nextHide)
            {
                nextHide = Time.time + 2f;
                HideVanilla();
            }
            Look(ph, age);
            Beams(zdo, ph);
            KindEffects(ph, age);
        }

        LineRenderer beam, spark;

        /// <summary>Seconds into this phase, counted from when it began.</summary>
        protected static float Age(ZDO zdo)
        {
            long t = zdo.GetLong(TimeKey, 0L);
            if (t == 0 || ZNet.instance == null) return 0f;
            return (float)((ZNet.instance.GetTime().Ticks - t) / (double)TimeSpan.TicksPerSecond);
        }

        protected virtual void KindLook(int ph, float age,
            ref float leanTo, ref float squashTo, ref float sinkTo, ref float glowTo) { }

        protected virtual void KindEffects(int ph, float age) { }

        /// <summary>A body that is out of the world.</summary>
        protected virtual bool Invisible(int ph) { return false; }

        /// <summary>
        /// Targets are set per phase, then lean, squash and sink ease toward them. blend = 1 −
        /// e^(−12·dt), about 0.18 at 60 fps, so the easing runs at the same speed at any frame
        /// rate.
        /// </summary>
        void Look(int ph, float age)
        {
            if (bodyRenderer == null) return;
            float leanTo = 0f, squashTo = 1f, sinkTo = 0f, glowTo = 0f;
            /* A marching brother scampers: a quick bob as he goes. */
            Vector3 v = character.GetVelocity();
            v.y = 0f;
            float speed = v.magnitude;
            float gait = Time.time * (4.5f + speed * 1.6f);
            // The bob only runs in Idle and grows with speed up to 4 m/s. At 2 m/s its peak is 0.5
            // × 0.09 = 0.045 m.
            float bob = ph == Idle ? Mathf.Abs(Mathf.Sin(gait)) * Mathf.Clamp01(speed / 4f) * 0.09f : 0f;
            if (speed > 0.5f && ph == Idle)
                leanTo = 5f;
            switch (ph)
            {
                case -1: sinkTo = 0.4f; squashTo = 0.9f; break;
                case Wind:
                    // Leans forward over ClawWind seconds. Halfway through the default 0.5 s wind,
                    // the target is 11° with a squash of 0.96.
                    leanTo = 22f * Mathf.Clamp01(age / ClawWind);
                    squashTo = 1f - 0.08f * Mathf.Clamp01(age / ClawWind);
                    break;
                case Swing: leanTo = -8f; break;
                case Rite: glowTo = 1.2f; squashTo = 1f + 0.04f * Mathf.Sin(Time.time * 6f); break;
                case Stagger: leanTo = -22f; squashTo = 0.92f; break;
                default: KindLook(ph, age, ref leanTo, ref squashTo, ref sinkTo, ref glowTo); break;
            }
            float blend = 1f - Mathf.Exp(-12f * Time.deltaTime);
            lean = Mathf.Lerp(lean, leanTo, blend);
            squash = Mathf.Lerp(squash, squashTo, blend);
            sink = Mathf.Lerp(sink, sinkTo, blend);
            // Limbs only swing from walking while Idle. In other phases speed 0 keeps the gait
            // still.
            if (rig != null) PoseLimbs(ph, age, ph == Idle ? speed : 0f);
            // The body hides when a subclass reports it out of the world, or when it has sunk by
            // nine tenths of its height.
            bool hidden = Invisible(ph) || sink > height * 0.9f;
            bodyRenderer.enabled = !hidden;
            if (donor != null)
            {
                /* The donor's own rig takes the pose (DonorRig), lowered by the sink and the rig's drop. */
                RigPose(ph, age);
                donor.Offset = new Vector3(0f, -sink - rigDrop, 0f);
                if (glow != null) glow.intensity = Mathf.Lerp(glow.intensity, glowTo, blend);
                return;
            }
            bodyRoot.localPosition = new Vector3(0f, modelBottom + bob - sink, 0f);
            bodyRoot.localRotation = Quaternion.Euler(lean, 0f, 0f) * Quaternion.Euler(0f, 0f, 0f);
            bodyRoot.localScale = new Vector3(modelScale, modelScale * squash, modelScale);
            if (glow != null) glow.intensity = Mathf.Lerp(glow.intensity, glowTo, blend);
        }

        /// <summary>
        /// walkPhase advances with speed, and the swing amplitude is clamp(speed/4) ×
        /// WalkAmplitude. At 2 m/s with the default 26 that is 13°, so the legs swing ±13° in
        /// opposite directions.
        /// </summary>
        void PoseLimbs(int ph, float age, float speed)
        {
            walkPhase += speed * Time.deltaTime * 1.5f;
            float swing = Mathf.Clamp01(speed / 4f) * WalkAmplitude;
            float s = Mathf.Sin(walkPhase);
            float legL, legR, armL, armR, blade = 0f;
            legL = swing * s;
            legR = -swing * s;
            if (Quadruped)
            { armL = -swing * s; armR = swing * s; }
            else
            { armL = -0.7f * swing * s; armR = 0.7f * swing * s; }
            switch (ph)
            {
                case Wind:
                case Swing:
                    /* Raised slowly into the slash, then dropped back. */
                    float hoist = ph == Wind
                        ? 105f * Mathf.SmoothStep(0f, 1f, age / Mathf.Max(0.1f, ClawWind))
                        : Mathf.Lerp(-28f, 0f, Mathf.Clamp01(age / 0.35f));
                    if (WeaponArm() == 2) armL = hoist; else armR = hoist;
                    break;
                case Rite:
                    /* The arms fold out for the rite. */
                    armL = armR = 62f + 8f * Mathf.Sin(Time.time * 5f);
                    break;
                case Stagger:
                    armL = armR = -20f;
                    break;
                case -1:
                    break;
                case Idle:
                    break;
                default:
                    KindPose(ph, age, ref legL, ref legR, ref armL, ref armR, ref blade);
                    break;
            }
            // The same frame-rate-independent easing as in Look, but faster: a rate of 16, about
            // 0.23 per frame at 60 fps.
            float k = 1f - Mathf.Exp(-16f * Time.deltaTime);
            pLL = Mathf.Lerp(pLL, legL, k); pLR = Mathf.Lerp(pLR, legR, k);
            pAL = Mathf.Lerp(pAL, armL, k); pAR = Mathf.Lerp(pAR, armR, k);
            pBl = Mathf.Lerp(pBl, blade, k);
            rig.Pose(pLL, pLR, pAL, pAR, pBl);
        }

        void ClearLinks()
        {
            foreach (var o in links) if (o != null) Destroy(o);
            links.Clear();
        }

        /// <summary>
        /// Draws this brother's link to the next brother in the rite ring. Outside a rite, or with
        /// no partner, any links are cleared and both lines are turned off.
        /// </summary>
        void Beams(ZDO zdo, int ph)
        {
            Brother other = ph == Rite ? NextInRite() : null;
            if (other == null || other.nview == null || other == this)
            {
                ClearLinks();
                if (beam != null) beam.enabled = false;
                if (spark != null) spark.enabled = false;
                return;
            }
            if (links.Count == 0)
            {
                // Four root visuals are made on first use and reused for as long as the rite
                // lasts.
                for (int i = 0; i < 4; i++)
                {
                    GameObject o = Vfx.Visual("staff_greenroots_projectile", transform.position, 1.3f);
                    if (o != null) links.Add(o);
                }
                // If no root visual could be made, the line runs between points 0.65 of this
                // brother's height above each brother.
                if (links.Count == 0)
                {
                    /* No roots to show: a plain line joins the two brothers instead. */
                    if (beam == null)
                    {
                        beam = BrotherLook.Line(Host.Id("TD_RiteBeam"), 0.16f);
                        spark = BrotherLook.Line(Host.Id("TD_RiteSpark"), 0.42f);
                    }
                    Vector3 from = transform.position + Vector3.up * height * 0.65f;
                    Vector3 to = other.transform.position + Vector3.up * height * 0.65f;
                    beam.enabled = true;
                    beam.SetPosition(0, from);
                    beam.SetPosition(1, to);
                    return;
                }
            }
            /* The roots run in an arc from this brother to the next one in the rite. */
            Vector3 a = transform.position + Vector3.up * height * 0.65f;
            Vector3 b = other.transform.position + Vector3.up * height * 0.65f;
            Vector3 d = b - a;
            for (int i = 0; i < links.Count; i++)
            {
                GameObject o = links[i];
                if (o == null) continue;
                // Each root moves along the link at 0.7 of its length a second, spaced evenly by
                // i/count. With four roots, root 2 starts half-way along. It rises on a sine arc
                // that peaks 0.9 m at the middle.
                float t = Mathf.Repeat(Time.time * 0.7f + (float)i / links.Count, 1f);
                o.transform.position = Vector3.Lerp(a, b, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 0.9f);
                if (d.sqrMagnitude > 0.01f) o.transform.rotation = Quaternion.LookRotation(d);
            }
        }

        /// <summary>
        /// Sorts the group's brothers in the Rite phase by ZDO uid hash and returns the one after
        /// this brother, wrapping round, so three brothers form a closed triangle of links.
        /// </summary>
        Brother NextInRite()
        {
            int me = Group;
            var running = new List<Brother>();
            foreach (Brother b in Active)
            {
                if (b == null || !b.Alive || b.Group != me || b.nview == null || !b.nview.IsValid()) continue;
                if (b.nview.GetZDO().GetInt(PhaseKey, Idle) == Rite) running.Add(b);
            }
            if (running.Count < 2) return null;
            // Every client sorts by the same key, so all of them agree on the ring order.
            running.Sort((x, y) => x.nview.GetZDO().m_uid.GetHashCode().CompareTo(y.nview.GetZDO().m_uid.GetHashCode()));
            int mi = running.IndexOf(this);
            if (mi < 0) return null;
            Brother next = running[(mi + 1) % running.Count];
            /* A pair joins once, not twice. */
            if (running.Count == 2 && mi == 1) return null;
            return next;
        }

        protected int phase;
        protected float phaseStart;
        protected Character target;
        float stuckTime, sidestepUntil, lastCheck;
        Vector3 lastPos, sidestepDir;

        /// <summary>
        /// Sets the local phase and writes the phase and its start tick to the ZDO for every
        /// client's Update and Age. The fallback tick 1 only marks the phase as started.
        /// </summary>
        protected void Begin(int p)
        {
            phase = p;
            phaseStart = Time.time;
            animHit = false;
            ZDO zdo = nview.GetZDO();
            zdo.Set(PhaseKey, p);
            zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            if (donor != null)
            {
                /* The donor's own animation plays the phase. */
                string sequence = AnimFor(p);
                if (sequence != null) Play(sequence, AnimSpeed(p));
                else if (p == Idle && zanim != null) zanim.SetSpeed(1f);
            }
            // Clears Character's private m_currentVel by reflection, so an idle brother doesn't
            // slide on leftover speed.
            if (p == Idle && currentVelocity != null) currentVelocity.SetValue(character, Vector3.zero);
            // These phases always run with the capsule solid and gravity on.
            if (p == Idle || p == Rite || p == Stagger || p == Recover) Restore();
        }

        protected void Restore()
        {
            if (capsule != null) { capsule.enabled = true; capsule.isTrigger = false; }
            if (body != null) body.useGravity = true;
        }

        /// <summary>
        /// Reflection handle to the private Character field that Begin zeroes.
        /// </summary>
        static readonly System.Reflection.FieldInfo currentVelocity = AccessTools.Field(typeof(Character), "m_currentVel");
        /// <summary>
        /// Last Time.time a rite started for each group. It is static, so it is shared by every
        /// brother on this client.
        /// </summary>
        static readonly Dictionary<int, float> riteStarted = new Dictionary<int, float>();

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        internal static class MotionPatch
        {
            /// <summary>
            /// Returning false makes Harmony skip UpdateMotion for a brother whose SkipMotion is
            /// true. Other characters are not affected.
            /// </summary>
            static bool Prefix(Character __instance)
            {
                foreach (Brother b in Active)
                    if (b != null && b.character == __instance)
                        return !b.SkipMotion;
                return true;
            }
        }
        /// <summary>A hit on the ground brothers, from their own rig's animation events.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "Hit")]
        internal static class HitEventPatch
        {
            static void Postfix(CharacterAnimEvent __instance) { NoteHit(__instance); }
        }
        /// <summary>The attack trigger of a brother's own animation, taken as his hit.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "OnAttackTrigger")]
        internal static class AttackEventPatch
        {
            static void Postfix(CharacterAnimEvent __instance) { NoteHit(__instance); }
        }
        /// <summary>A hit on a ground brother, from his own animation events.</summary>
        internal static void NoteHit(Component from)
        {
            // The event component sits under the character, so it is resolved upward to its
            // Character before brothers are matched.
            Character c = from != null ? from.GetComponentInParent<Character>() : null;
            if (c == null) return;
            foreach (Brother b in Active)
                if (b != null && b.character == c) { b.animHit = true; return; }
        }
        /// <summary>A brother's ground behaviour is this code, so the monster AI skips him.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class AiPatch
        {
            /// <summary>
            /// Returning false with __result true skips MonsterAI.UpdateAI for brothers, so Tick
            /// alone moves them.
            /// </summary>
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                foreach (Brother b in Active)
                    if (b != null && b.character != null && b.character.gameObject == __instance.gameObject)
                    { __result = true; return false; }
                return true;
            }
        }
        protected virtual void Hold()
        {
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Only the owner thinks. Exceptions are logged at most once every five seconds, so a
        /// repeating fault can't flood the log.
        /// </summary>
        void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner()) return;
            try { Tick(); }
            catch (Exception ex)
            {
                if (Time.time > errorAt)
                {
                    errorAt = Time.time + 5f;
                    Host.Log.LogWarning("IT dung brother " + name + ": " + ex);
                }
            }
        }
        float errorAt;

        void Tick()
        {
            if (character.IsDead()) { later.Clear(); return; }
            if (later.Count > 0) RunLater();
            int ph = nview.GetZDO().GetInt(PhaseKey, Idle);
            /* A phase stored on the object that this copy isn't running starts over at idle; a rite or a stagger is left alone. */
            if (phase == Idle && ph != Idle && ph != Rite && ph != Stagger)
                Begin(Idle);
            float t = Time.time - phaseStart;
            switch (phase)
            {
                case Idle: IdleThink(); break;
                case Wind:
                    Hold();
                    if (target != null) Face(target.transform.position - transform.position);
                    /* With a donor, the blow waits for the animation's hit frame. */
                    if (donor != null ? (animHit && t >= 0.15f || t >= ClawTimeout) : t >= ClawWind)
                    {
                        // A cone of ClawHalfAngle either side, ClawRange deep, ClawSlash damage
                        // with a push of 12.
                        Claw(ClawRange, ClawHalfAngle, ClawSlash, 0f, 12f);
                        nextClaw = Time.time + ClawGap;
                        Begin(Swing);
                    }
                    break;
                case Swing:
                    Hold();
                    if (t >= (donor != null ? ClawRecover : 0.35f)) Begin(Idle);
                    break;
                case Recover:
                    Hold();
                    if (t >= 0.9f) Begin(Idle);
                    break;
                case Rite:
                    RiteStep(t);
                    break;
                case Stagger:
                    Hold();
                    if (t >= StaggerTime) Begin(Idle);
                    break;
                default:
                    // A subclass returns false from KindPhase to end its phase, which sends it
                    // back to Idle.
                    if (!KindPhase(phase, t)) Begin(Idle);
                    break;
            }
        }

        /// <summary>What a brother does on his own.</summary>
        void IdleThink()
        {
            target = FindTarget();
            if (target == null) { Hold(); return; }
            // Only the leader can start the rite, once per brother (DoneKey), and only when some
            // brother of the group is under RiteBelow health.
            if (HasRite && !nview.GetZDO().GetBool(DoneKey, false) && IsLeader() && AnyBelow() && TriggerRite())
                return; /* the rite is running; this one waits for it to end */
            float d = Vector3.Distance(transform.position, target.transform.position);
            Think(target, d);
        }

        protected virtual bool KindPhase(int ph, float t) { return false; }

        protected virtual void Think(Character t, float d)
        {
            // With the default range of 2.3 it stands still inside 1.84 m. It also stops within
            // 2.7 m once the claw is ready, and it swings only if the target is within 2.7 m.
            // Otherwise it walks until it is 1.61 m away.
            if (d <= ClawRange * 0.8f || (d <= ClawRange + 0.4f && Time.time >= nextClaw))
            {
                Hold();
                Face(t.transform.position - transform.position);
                if (Time.time >= nextClaw && d <= ClawRange + 0.4f) Begin(Wind);
            }
            else
                Walk(t.transform.position, ClawRange * 0.7f);
        }

        /// <summary>
        /// Picks the nearest living player within 38 m. The current target counts 5 m nearer while
        /// under 45 m, so it is kept until about 43 m. For example, a target at 20 m counts as 15
        /// and beats another player at 17 m.
        /// </summary>
        Character FindTarget()
        {
            Player best = null;
            float bd = 38f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                /* stay with one until he's well away */
                if (target != null && p == target && d < 45f) d -= 5f;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        /// <summary>March toward a point, sidestepping when the ground holds them up.</summary>
        protected void Walk(Vector3 to, float stopAt, bool run = true)
        {
            Vector3 d = to - transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            if (dist <= stopAt) { character.SetMoveDir(Vector3.zero); return; }
            Vector3 dir = d / dist;
            // Every second it measures how far the brother moved. Two checks in a row under 0.35 m
            // start a 1.2 s sidestep at 70° to a random side, and then the count starts again.
            if (Time.time - lastCheck > 1.0f)
            {
                float moved = (transform.position - lastPos).magnitude;
                lastCheck = Time.time;
                lastPos = transform.position;
                if (moved < 0.35f)
                {
                    stuckTime += 1f;
                    if (stuckTime >= 2f)
                    {
                        /* Round it rather than straight through: walk across and continue. */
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
        /// Turns a quarter of the way toward the flat direction on each call, so repeated calls
        /// ease round. Directions shorter than 0.1 m are ignored.
        /// </summary>
        protected void Face(Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            Quaternion q = Quaternion.LookRotation(dir.normalized, Vector3.up);
            Quaternion slerp = Quaternion.Slerp(transform.rotation, q, 0.25f);
            transform.rotation = slerp;
            if (body != null) body.rotation = slerp;
        }

        /// <summary>Where ground is, under them.</summary>
        protected static float Ground(Vector3 p)
        {
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, 12f, SolidMask))
                return hit.point.y;
            return p.y;
        }

        protected void Launch(string prefabName, Vector3 from, Vector3 aim, Vector3 aimVelocity, float speed, HitData hit)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                Host.Log.LogWarning("IT dung: " + prefabName + " is not in the game, nothing is shot.");
                return;
            }
            // The flight time is clamped to 0.25 to 2.2 s, and the aim is led by the target's
            // velocity over that time.
            float flightTime = Mathf.Clamp(Vector3.Distance(from, aim) / speed, 0.25f, 2.2f);
            aim += aimVelocity * flightTime;
            Projectile p = prefab.GetComponent<Projectile>();
            float g = p != null ? p.m_gravity : 0f;
            Vector3 to = aim - from;
            // The horizontal velocity covers the distance in flightTime. The vertical term adds
            // 0.5·g·t for a pull of g over that time. For example, with t = 2 s and g = 5 that
            // adds 5 m/s.
            Vector3 v = new Vector3(to.x / flightTime, to.y / flightTime + 0.5f * g * flightTime, to.z / flightTime);
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(v));
            hit.SetAttacker(character);
            Projectile proj = go.GetComponent<Projectile>();
            if (proj != null) proj.Setup(character, v, -1f, hit, null, null);
        }

        /// <summary>
        /// Hits each enemy player within 2.5 m of height, within range on the flat, and inside the
        /// half angle from forward. A half angle of 179 or more makes it a full circle.
        /// </summary>
        protected void Claw(float range, float halfAngle, float slash, float pierce, float push, float blunt = 0f)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (!BaseAI.IsEnemy(character, p)) continue;
                Vector3 d = p.transform.position - transform.position;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                if (flat.magnitude > range) continue;
                if (halfAngle < 179f && Vector3.Angle(transform.forward, flat) > halfAngle) continue;
                Hurt(p, slash, pierce, blunt, 0f, 0f, push, flat);
            }
        }

        /// <summary>
        /// The same band and radius test as Claw, but around a point and with no angle, and each
        /// hit is blockable.
        /// </summary>
        protected void Burst(Vector3 at, float radius, float slash, float blunt, float push)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (!BaseAI.IsEnemy(character, p)) continue;
                Vector3 d = p.transform.position - at;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                if (new Vector2(d.x, d.z).magnitude > radius) continue;
                Hurt(p, slash, 0f, blunt, 0f, 0f, push, new Vector3(d.x, 0f, d.z));
            }
        }
        /// <summary>Fire and lightning to every enemy player within the radius; it can't be blocked.</summary>
        protected void BurstElement(Vector3 at, float radius, float fire, float lightning, float push)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (!BaseAI.IsEnemy(character, p)) continue;
                Vector3 d = p.transform.position - at;
                if (Mathf.Abs(d.y) > 2.5f) continue;
                if (new Vector2(d.x, d.z).magnitude > radius) continue;
                HitData h = new HitData();
                h.m_damage.m_fire = fire;
                h.m_damage.m_lightning = lightning;
                h.m_point = p.GetCenterPoint();
                h.m_dir = new Vector3(d.x, 0f, d.z).sqrMagnitude > 0.001f ? new Vector3(d.x, 0f, d.z).normalized : transform.forward;
                h.m_pushForce = push;
                h.m_staggerMultiplier = 1f;
                h.m_dodgeable = true;
                h.m_blockable = false;
                h.SetAttacker(character);
                p.Damage(h);
            }
        }

        /// <summary>
        /// The push direction is the flat offset when there is one, otherwise the brother's
        /// forward, so a victim standing exactly on him is still pushed.
        /// </summary>
        protected void Hurt(Character victim, float slash, float pierce, float blunt, float poison, float spirit,
            float push, Vector3 dir)
        {
            HitData h = new HitData();
            h.m_damage.m_slash = slash;
            h.m_damage.m_pierce = pierce;
            h.m_damage.m_blunt = blunt;
            h.m_damage.m_poison = poison;
            h.m_damage.m_spirit = spirit;
            h.m_point = victim.GetCenterPoint();
            h.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
            h.m_pushForce = push;
            h.m_staggerMultiplier = 1f;
            h.m_dodgeable = true;
            h.m_blockable = true;
            h.SetAttacker(character);
            victim.Damage(h);
        }

        /// <summary>
        /// The leader is the live brother of the group with the lowest ZDO uid hash. TriggerRite
        /// sorts by the same key, so the leader is slot 0.
        /// </summary>
        bool IsLeader()
        {
            int me = Group;
            Brother lowest = null;
            int low = int.MaxValue;
            foreach (Brother b in Active)
            {
                if (b == null || !b.Alive || b.Group != me || b.nview == null || !b.nview.IsValid()) continue;
                int uid = b.nview.GetZDO().m_uid.GetHashCode();
                if (uid < low) { low = uid; lowest = b; }
            }
            return lowest == this;
        }

        bool AnyBelow()
        {
            int me = Group;
            foreach (Brother b in Active)
                if (b != null && b.Alive && b.Group == me && b.Self.GetHealthPercentage() < RiteBelow) return true;
            return false;
        }

        /// <summary>Tells every brother of this group to take his corner of the rite, and puts the obelisk up.</summary>
        bool TriggerRite()
        {
            int me = Group;
            /* Never started twice for one group within a few seconds. */
            float since;
            // The stamp is set before the group is gathered, so even an attempt that finds no
            // group blocks another one for 5 s.
            if (riteStarted.TryGetValue(me, out since) && Time.time - since < 5f) return false;
            riteStarted[me] = Time.time;
            List<Brother> group = new List<Brother>();
            foreach (Brother b in Active)
                if (b != null && b.Alive && b.Group == me) group.Add(b);
            if (group.Count == 0) return false;
            Vector3 centre = nview.GetZDO().GetVec3(CentreKey, Vector3.zero);
            // Vector3.zero counts as an unset centre and is replaced by the group's mean position.
            if (centre == Vector3.zero)
            {
                foreach (Brother b in group) centre += b.transform.position;
                centre /= group.Count;
            }
            centre.y = Ground(centre);
            group.Sort((x, y) => x.nview.GetZDO().m_uid.GetHashCode().CompareTo(y.nview.GetZDO().m_uid.GetHashCode()));
            for (int i = 0; i < group.Count; i++)
                group[i].nview.InvokeRPC(RiteRpc, centre, i * 100 + group.Count);
            /* The obelisk stands at the centre of the rite. */
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BogObelisk.PrefabName) : null;
            if (prefab != null)
            {
                GameObject go = Instantiate(prefab, centre, Quaternion.identity);
                BogObelisk b = go.GetComponent<BogObelisk>();
                if (b != null) b.Init(me);
            }
            else Host.Log.LogWarning("IT dung: no obelisk prefab, the rite has no obelisk.");
            Host.Log.LogInfo("IT dung brothers: the rite begins (group " + me + ", " + group.Count + " brother(s)).");
            return true;
        }

        void RpcRite(long sender, Vector3 centre, int slot)
        {
            if (!nview.IsOwner() || character.IsDead()) return;
            if (nview.GetZDO().GetBool(DoneKey, false)) return; /* our own invocation comes back to us, and so can a late one */
            // Decodes the slot: 103 gives count 3 and index 1.
            int count = slot % 100;
            int index = (int)(slot / 100);
            ZDO zdo = nview.GetZDO();
            zdo.Set(DoneKey, true);
            zdo.Set(CentreKey, centre);
            zdo.Set(IndexKey, index * 100 + count);
            Begin(Rite);
        }

        void RpcStun(long sender)
        {
            if (!nview.IsOwner() || character.IsDead()) return;
            Begin(Stagger);
        }

        /// <summary>
        /// Places corners on a circle round the centre. For three or more brothers: radius 10/√3 ≈
        /// 5.77 m, 120° apart starting at 90°, which makes a triangle with 10 m sides. For two:
        /// radius 5 m, 180° apart, so they stand 10 m apart.
        /// </summary>
        internal static Vector3 Corner(Vector3 centre, int index, int count)
        {
            float r = count >= 3 ? RiteSide / Mathf.Sqrt(3f) : (count == 2 ? RiteSide / 2f : RiteSide / Mathf.Sqrt(3f));
            float step = count >= 3 ? 120f : 180f;
            float ang = (90f + index * step) * Mathf.Deg2Rad;
            Vector3 p = centre + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
            p.y = Ground(p);
            return p;
        }

        void RiteStep(float t)
        {
            ZDO zdo = nview.GetZDO();
            Vector3 c = zdo.GetVec3(CentreKey, transform.position);
            // With no stored slot, 3 decodes as index 0 of 3.
            int enc = zdo.GetInt(IndexKey, 3);
            Vector3 here = Corner(c, enc / 100, enc % 100);
            Vector3 d = here - transform.position;
            d.y = 0f;
            // Walks to its corner for up to 8 s. After that, or once within 0.8 m, it stands
            // facing the centre and replays the rite animation every 4.5 s.
            if (d.magnitude > 0.8f && t < 8f)
                Walk(here, 0.6f);
            else
            {
                Hold();
                Face(c - transform.position);
                if (donor != null && RiteTrigger != null && Time.time >= nextRiteAnim)
                {
                    nextRiteAnim = Time.time + 4.5f;
                    Play(RiteTrigger, 1f);
                }
            }
            // After RiteSide seconds it ends the rite once the group's obelisk is gone.
            if (t > RiteSide && !BogObelisk.Exists(Group)) Begin(Idle);
        }

        internal void HealBy(float fraction)
        {
            if (character == null || character.IsDead()) return;
            // Heals by a fraction of maximum health. For example, 0.02 of 1000 is 20.
            character.Heal(character.GetMaxHealth() * fraction, true);
        }

        /// <summary>
        /// The other live brothers of this brother's group on this client, not including the
        /// brother itself.
        /// </summary>
        protected static List<Brother> Mates(Brother of)
        {
            List<Brother> r = new List<Brother>();
            int me = of.Group;
            foreach (Brother b in Active)
                if (b != null && b != of && b.Alive && b.Group == me) r.Add(b);
            return r;
        }

        /// <summary>
        /// Places the three brother prefabs 16 m ahead of the player, 5 m apart along the player's
        /// right and facing the player, all in one random group centred on that point. It returns a
        /// message for the caller.
        /// </summary>
        internal static string SpawnTrio(Player player, int level)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || player == null) return "Enter a world first.";
            // Level is clamped to 1 to 4 before stars and power are looked up.
            level = Mathf.Clamp(level, 1, 4);
            string[] prefabs = { Items.BroGhoul, Items.BroSeer, Items.BroDelver };
            Vector3 at = player.transform.position + player.transform.forward * 16f;
            Vector3 right = player.transform.right;
            int group = UnityEngine.Random.Range(1, 1000000);
            int made = 0;
            for (int i = 0; i < 3; i++)
            {
                GameObject prefab = scene.GetPrefab(prefabs[i]);
                if (prefab == null) continue;
                Vector3 p = at + right * ((i - 1) * 5f);
                p.y = Ground(p) + Brother.RiteBelow;
                GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(-player.transform.forward));
                Character c = go.GetComponent<Character>();
                Brother b = go.GetComponent<Brother>();
                if (c == null || b == null) continue;
                int stars = Difficulty.BossStars(level);
                if (stars > 0) c.SetLevel(stars + 1);
                Difficulty.Empower(c, Difficulty.BossPower(level));
                b.SetGroup(group, at);
                made++;
            }
            // Missing prefabs or components are skipped rather than failing, so the count tells
            // how many were made.
            if (made != 3) return "Only " + made + " of the brothers could be made (the Draugr prefab or ours is missing).";
            return "The three brothers (level " + level + ", power x" + Difficulty.BossPower(level).ToString("0.00")
                + ") are 16 m ahead. Take one under 30 % of its health to see the rite.";
        }
    }
}
