/*
 * Runs a boss built on the game's Wraith, split between the object's owner and every client. On
 * the owner, FixedUpdate drains the deferred-action queue and then runs Think. Think is a phase
 * machine: it writes the current phase, its start tick and the phase's parameters (seed, centre,
 * dash ends, sweep angle, real copy, struck mask) into the object's ZDO, and it alone deals
 * damage. On every client, Update reads those synced values and rebuilds the look, sounds,
 * telegraph line, hail rings, frost breath and ring of copies from them. Three Harmony patches use
 * the static Active list to find the script for a game Character or MonsterAI: two stop the base
 * flight and AI during a scripted phase, and one passes hits to Damaged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ObriNia.Dungeons
{
    /// <summary>A boss made from the game's Wraith. The vanilla renderers
    /// are hidden behind a body of its own, and scripted phases take over
    /// from the AI: a vanish and dash, falling ice, a frost sweep, a climb
    /// that calls skeletons, and a ring of copies.</summary>
    public sealed class MireWraith : MonoBehaviour
    {
        // authored phases (synced)
        internal const int Normal = 0, Vanish = 1, Away = 2, Charge = 3, Dash = 4,
                           Recover = 5, Phantom = 6, Pop = 7, Hail = 8, Wail = 9, Sky = 10;
        /// <summary>
        /// Size of the phantom ring, counting the slot the body itself takes. Copy indices run from
        /// 0 to 14 and each is a bit in the struck mask, so the count has to stay below 32.
        /// </summary>
        internal const int Copies = 15;

        /// <summary>
        /// ZDO keys that the owner writes and every view reads. DecoyRpc is the RPC name registered
        /// in Awake and sent by PhantomStruck.
        /// </summary>
        const string SeedKey = "tw_seed", WailAngleKey = "tw_w0", WailSignKey = "tw_ws",
                     PhaseKey = "tw_ph", TimeKey = "tw_t", FromKey = "tw_from",
                     ToKey = "tw_to", CentreKey = "tw_c", RealKey = "tw_real",
                     MaskKey = "tw_mask", DecoyRpc = "tw_decoy";

        /// <summary>
        /// Phase lengths in seconds. The owner measures them against Time.time minus phaseStart,
        /// and clients measure them against Age of the synced start tick.
        /// </summary>
        const float VanishTime = 0.6f, AwayTime = 0.9f, ChargeTime = 1.3f, RecoverTime = 0.9f,
                    PopTime = 0.7f, PhantomTime = 25f;
        /// <summary>
        /// The dash starts DashFrom metres out, runs to DashPast metres beyond the target at
        /// DashSpeed metres per second, and hurts anything inside a capsule of DashRadius. Some of
        /// these constants are also used elsewhere as plain numbers: DashFrom as a lean angle and a
        /// headroom base, DashSpeed as a look rate and a reach limit.
        /// </summary>
        const float DashSpeed = 30f, DashFrom = 12f, DashPast = 3f, DashRadius = 1.15f;
        /// <summary>
        /// Per-victim damage and push of a dash. The struck set lets each victim take it once per
        /// dash.
        /// </summary>
        const float DashDamagePierce = 35f, DashDamageSpirit = 55f, DashPush = 70f;
        /// <summary>
        /// Share of maximum health healed for each copy struck: 0.02 of 5000 is 100. Look reuses
        /// the same value as the alpha below which the body renderer is switched off.
        /// </summary>
        const float HealPerPhantom = 0.02f;

        /// <summary>
        /// Number of hail strikes per cast. Each one has a bit in hailSpiked and hailDone.
        /// </summary>
        const int HailLances = 9;
        /// <summary>
        /// Strike i lands at LanceTime(i) + HailWarn, that is 0.9 + i × 2.7 / 8 + 1. Lance 0 lands
        /// at 1.9 s and lance 8 at 4.6 s. The spots lie within HailRadius of the cast centre.
        /// </summary>
        const float HailWind = 0.9f, HailSpread = 2.7f, HailWarn = 1f, HailRadius = 6f;
        /// <summary>
        /// Blast radius and damage of each strike. HailPierce also serves as the downward
        /// acceleration in the fall-time formula, and HailSpirit as the distance limit in SkyLook.
        /// </summary>
        const float HailBlast = 2.4f, HailSpirit = 45f, HailPierce = 15f;
        /// <summary>
        /// After each strike there are follow-up ticks at 0.33, 0.66 and 0.99 s (the loop bound is
        /// 1.01). Each deals 35% of the hit, about 15.75 spirit and 5.25 pierce.
        /// </summary>
        const float HailLinger = 1f, HailTick = 0.33f, HailLingerShare = 0.35f;
        /// <summary>
        /// The sweep winds up for 0.9 s, then turns at 55° a second for 5 s, 275° in all. Players
        /// are hit inside a cone 28° either side of the current direction. WailHalf is also the
        /// search range Target uses for the nearest player.
        /// </summary>
        const float WailWind = 0.9f, WailTime = 5f, WailSpeed = 55f, WailHalf = 28f;
        /// <summary>
        /// The sweep reaches 9 m and deals 20 frost every 0.3 s. FreeHeight reuses WailFrost as its
        /// 20 m ceiling probe length.
        /// </summary>
        const float WailRange = 9f, WailTick = 0.3f, WailFrost = 20f;
        /// <summary>
        /// The climb branch of SkyStep runs until SkyRise + SkyHold = 6.1 s, and skeletons are
        /// called at 1 s. SkyDown also serves as a 1.2 m height offset in several places.
        /// </summary>
        const float SkyRise = 1.1f, SkyHold = 5f, SkyDown = 1.2f, SkyCall = 1f;

        /// <summary>
        /// Yaw added after the lean on the fallback mesh. It is also the rest rotation that
        /// BuildBody gives it.
        /// </summary>
        internal const float FrontYaw = 0f;
        /// <summary>
        /// Height above the ground for copy spots, the dash aim and the phantom ring centre.
        /// </summary>
        const float Hover = 0.35f;

        /// <summary>
        /// Every live instance. Awake adds to it and OnDestroy removes from it. The Harmony patches
        /// scan it linearly to map a game object back to its script.
        /// </summary>
        static readonly List<MireWraith> Active = new List<MireWraith>();
        /// <summary>
        /// Reflection handle on Character's m_currentVel. Begin(Normal) zeroes it, so speed left
        /// over from a scripted move is not carried back into the AI's movement. If the field is
        /// not found, the handle is null and the reset is skipped.
        /// </summary>
        static readonly FieldInfo currentVelocity = AccessTools.Field(typeof(Character), "m_currentVel");
        /// <summary>
        /// Layers that count as walls, floors and terrain for ground probes, headroom checks and
        /// spot tests.
        /// </summary>
        static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        /// <summary>
        /// Character layers that the dash hit capsule overlaps.
        /// </summary>
        static readonly int CharacterMask = LayerMask.GetMask("character", "character_net", "character_ghost");

        internal static GameObject PhantomPrefab;

        Character character;
        MonsterAI ai;
        ZNetView nview;
        Rigidbody body;
        CapsuleCollider capsule;
        Transform bodyRoot;
        Renderer bodyRenderer;
        Material material;
        /// <summary>
        /// SizeLikeAnElite sets these before BuildBody places the fallback mesh with them.
        /// </summary>
        float modelScale = 1f, modelBottom;
        /// <summary>
        /// Eased look state. Look moves it toward each phase's targets every frame.
        /// </summary>
        float alpha = 0.92f, lean, stretch = 1f;
        Color tint = WraithLook.Normal;
        /// <summary>
        /// Starts at -1 so that the first Update fires OnPhaseSeen for whatever phase is already
        /// synced.
        /// </summary>
        int seenPhase = -1;
        /// <summary>
        /// Time of the next HideVanilla sweep in Update.
        /// </summary>
        float nextHide;

        /// <summary>
        /// Made the first time a wind-up is shown, then only enabled and disabled after that.
        /// </summary>
        LineRenderer telegraph;

        // The arms and body of a human-shaped model, posed rather than spun,
        // so what a phase does with them is the same whichever model it wears.
        DonorRig donor;
        /// <summary>
        /// Eased pose weights, from 0 to 1, for arm raise, arm spread, back sweep and spine lean.
        /// </summary>
        float pRaise, pWide, pBack, pLean;
        ZSyncAnimation zanim;
        /// <summary>
        /// nextDash at -1 means the move cooldowns have not been seeded yet. Think seeds all of
        /// them the first time it has a target. nextAfterimage is one timer shared by DashStep on
        /// the owner and SkyLook on every client.
        /// </summary>
        float nextDash = -1f, nextAfterimage, nextPhantom = -1f;
        /// <summary>
        /// Characters already hurt by the current dash. StartDash clears it.
        /// </summary>
        readonly HashSet<Character> struck = new HashSet<Character>();
        /// <summary>
        /// Actions queued by After as (due time, action) pairs. RunLater runs them on the owner
        /// only.
        /// </summary>
        readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();

        /// <summary>
        /// One hail strike as a client draws it: ground spot, age at which it lands, warning and
        /// fill rings, and whether its landing sound has played.
        /// </summary>
        sealed class Lance
        {
            public Vector3 At;
            public float Strike;
            public LineRenderer Ring, Fill;
            public bool Struck;
        }
        /// <summary>
        /// Client-side strike visuals for the current cast. HailLook rebuilds them when the synced
        /// start tick changes.
        /// </summary>
        readonly List<Lance> lances = new List<Lance>();
        readonly List<WraithDecoy> decoys = new List<WraithDecoy>();
        /// <summary>
        /// The owner's own phase, which drives Think. Clients go by the ZDO copy instead.
        /// </summary>
        int phase;
        /// <summary>
        /// phaseStart is the local Time.time at Begin. The next* fields are Time.time deadlines for
        /// each move's cooldown.
        /// </summary>
        float phaseStart, nextHail, nextWail, nextAny, nextSky;
        /// <summary>
        /// Bit i records that spike i has been dropped (hailSpiked) or that blast i has been dealt
        /// (hailDone), so that each happens once per cast.
        /// </summary>
        int hailDone, hailSpiked;
        float wailNextTick;
        /// <summary>
        /// Dash path state. dashLast is the position at the previous step, used for the swept hit
        /// capsule.
        /// </summary>
        Vector3 dashFrom, dashTo, dashDir, dashLast;
        float dashLength, dashTravelled;
        /// <summary>
        /// realIndex is the ring slot the body stands on. mask holds a bit for each copy already
        /// struck and is mirrored into the ZDO under MaskKey.
        /// </summary>
        int realIndex, mask;
        Vector3 ringCentre;
        int wailSign = 1;
        float wailAngle;
        float skyHeight;
        bool skyCalled;

        /// <summary>
        /// lancesFor and builtFor hold the TimeKey tick the lance and copy visuals were built for.
        /// Each Begin writes a new tick, which makes them rebuild.
        /// </summary>
        long lancesFor = 0;
        long builtFor;
        /// <summary>
        /// The frost breath effect that WailLook creates, moves and destroys.
        /// </summary>
        GameObject breath;

        /// <summary>Whether a scripted phase is running. While it is, the
        /// body does what the phase says and the AI is not allowed to argue.</summary>
        internal bool Scripted { get { return phase != Normal; } }

        /// <summary>
        /// Collects the sibling components. Later code often null-checks them, but some paths, such
        /// as Hold on body, use them directly.
        /// </summary>
        void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            donor = GetComponent<DonorRig>();
            zanim = GetComponent<ZSyncAnimation>();

            // AlwaysAnimate keeps the Animator running while every vanilla renderer is hidden.
            // Unity's renderer-based culling would otherwise stop it, along with triggers like
            // attack.
            Animator mine = GetComponentInChildren<Animator>(true);
            if (mine != null) mine.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // The order matters here. Sizing sets modelBottom and modelScale for BuildBody, and
            // BuildBody must set bodyRenderer before HideVanilla so that the body is spared.
            SizeLikeAnElite();
            BuildBody();
            HideVanilla();
            // The RPC is registered only on a valid view. PhantomStruck and RpcDecoy check
            // validity the same way.
            if (nview != null && nview.IsValid())
            {
                nview.Register<int>(DecoyRpc, RpcDecoy);
                Vfx.RegisterFx(nview);
            }
            // Joining Active makes the Harmony patches act for this instance.
            Active.Add(this);
        }

        /// <summary>The body is judged by the capsule the AI keeps, and the
        /// copies are measured against that capsule, so it is sized like the
        /// game's elite draugr (or the donor's stand) rather than by its own
        /// prefab.</summary>
        void SizeLikeAnElite()
        {
            // The collider values are local, so each world size is divided by the object's own
            // vertical scale. The clamp to 0.01 keeps that division finite. For example, a 2 m
            // stand on a ×2 object gives a local height of 1.
            float ownLossy = Mathf.Max(0.01f, transform.lossyScale.y);
            // Fallbacks when no elite draugr capsule is found: height 2.4, radius 0.5, centre 1.2
            // up, which is the middle of that height.
            float modelStand = HailBlast;
            float modelRadius = 0.5f;
            Vector3 modelCenter = new Vector3(0f, SkyDown, 0f);
            ZNetScene scene = ZNetScene.instance;
            GameObject srcModel = scene != null ? scene.GetPrefab("Draugr_Elite") : null;
            CapsuleCollider srcCol = srcModel != null ? srcModel.GetComponent<CapsuleCollider>() : null;
            if (srcCol != null)
            {
                // Multiplying by the prefab's own scale turns its local capsule into world metres.
                float s = srcModel.transform.lossyScale.y;
                modelStand = srcCol.height * s;
                modelRadius = srcCol.radius * s;
                modelCenter = srcCol.center * s;
            }
            // A donor replaces the height and centre but keeps the radius from above.
            if (donor != null)
            {
                modelStand = donor.Stand;
                modelCenter = new Vector3(0f, modelStand / 2f, 0f);
            }
            if (capsule != null)
            {
                // A human body stands upright, so the angled walk DonorRig put
                // on it has to come off.
                capsule.direction = 1;

                // Direction 1 is the Y axis in Unity's CapsuleCollider.
                capsule.height = modelStand / ownLossy;
                capsule.radius = modelRadius / ownLossy;
                capsule.center = modelCenter / ownLossy;
                // modelBottom is the local y of the capsule's foot, and modelScale is half its
                // height. A height of 2.4 with its centre at 1.2 gives a bottom of 0 and a scale
                // of 1.2.
                modelBottom = capsule.center.y - capsule.height / 2f;
                modelScale = (capsule.height / 2f) * 1f;
            }
            else
            {
                // With no capsule, the foot is taken to be at the origin.
                modelBottom = 0f;
                modelScale = (modelStand / ownLossy) / 2f;
            }
        }

        /// <summary>The body DonorRig hands over, with its own material.
        ///
        /// With nothing to hand over, this falls back to a mesh of its own
        /// with a material made for it.</summary>
        void BuildBody()
        {
            // On the donor path bodyRoot stays null. Look returns through PoseArms before it would
            // touch bodyRoot.
            if (donor != null)
            {
                bodyRenderer = donor.Skin;
                bodyRenderer.shadowCastingMode = ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
                // Renderer.material gives this renderer its own material instance, so the tint and
                // alpha set in Look do not reach other users of the shared one.
                material = bodyRenderer.material;
                return;
            }
            // The holder is made and stored even when the mesh is missing. In that case
            // bodyRenderer stays null and Look returns before drawing.
            Mesh shell = Models.Mesh("ghost");
            GameObject holder = new GameObject(Host.Id("TD_WraithBody"));
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = new Vector3(0f, modelBottom, 0f);
            holder.transform.localScale = Vector3.one * modelScale;
            holder.transform.localRotation = Quaternion.Euler(0f, FrontYaw, 0f);
            bodyRoot = holder.transform;
            // Without a mesh, no renderer or material is made.
            if (shell == null) return;
            holder.AddComponent<MeshFilter>().sharedMesh = shell;
            bodyRenderer = holder.AddComponent<MeshRenderer>();
            bodyRenderer.shadowCastingMode = ShadowCastingMode.Off;
            bodyRenderer.receiveShadows = false;
            material = WraithLook.NewMaterial();
            bodyRenderer.sharedMaterial = material;
        }

        /// <summary>While the body is here, hide the bits of the vanilla
        /// creature that show through. The AI still works.</summary>
        void HideVanilla()
        {
            // Includes inactive children, so renderers that come on later are covered as well.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                // Spares the body and every LineRenderer, which includes the telegraph and the
                // hail rings made as children.
                if (r == bodyRenderer || r is LineRenderer) continue;
                if (r.enabled) r.enabled = false;
            }
        }

        /// <summary>
        /// Runs on every client, owner included. Everything it draws comes from the ZDO rather than
        /// from the owner's local fields.
        /// </summary>
        void Update()
        {
            // Nothing is drawn until the view and character are ready.
            if (nview == null || !nview.IsValid() || character == null) return;
            ZDO zdo = nview.GetZDO();
            // The synced phase. Only the owner's Think changes it.
            int ph = zdo.GetInt(PhaseKey, Normal);

            // The renderers are switched back on by the entity as it draws.
            if (Time.time > nextHide)
            {
                // Sweeps again every 2 s.
                nextHide = Time.time + 2f;
                HideVanilla();
            }

            bool dead = character.IsDead();
            // Fires once per synced change, so each client plays a phase's sound one time.
            if (ph != seenPhase) { OnPhaseSeen(ph); seenPhase = ph; }
            bool phantom = !dead && ph == Phantom;
            // During a phantom the boss's HUD is hidden and removed, so no health bar sits over
            // the body among the copies.
            if (character.m_hideHud != phantom)
            {
                character.m_hideHud = phantom;
                if (phantom && EnemyHud.instance != null)
                    EnemyHud.instance.RemoveCharacterHud(character);
            }
            // A dead boss passes -1 to Look so that it fades out, and Normal to Phantoms so that
            // any copies are cleared.
            Look(dead ? -1 : ph, Age(zdo));
            Phantoms(zdo, dead ? Normal : ph);
            Telegraph(zdo, ph);
            HailLook(zdo, ph);
            WailLook(zdo, ph);
            SkyLook(ph);
        }

        /// <summary>
        /// Only the owner moves the body and deals damage.
        /// </summary>
        void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || character == null) return;
            if (!nview.IsOwner()) return;
            // RunLater goes before Think, so queued lingering blasts still fire on steps where
            // Think returns early.
            RunLater();
            Think();
        }

        /// <summary>
        /// Due times are measured in Time.time. Only the owner runs them, because RunLater is
        /// called only from the owner's FixedUpdate.
        /// </summary>
        void After(float seconds, Action what) { later.Add(new KeyValuePair<float, Action>(Time.time + seconds, what)); }

        void RunLater()
        {
            // Walks backwards so that RemoveAt does not skip entries. Actions added while the loop
            // runs land past the current index and wait for the next step.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (Time.time < later[i].Key) continue;
                Action act = later[i].Value;
                // Removed before it runs, so an action that throws is not retried. The catch lets
                // the remaining actions still run.
                later.RemoveAt(i);
                try { act(); } catch (Exception ex) { Host.Log.LogWarning("IT dung wraith (later): " + ex.Message); }
            }
        }

        /// <summary>
        /// Seconds since the synced phase start, in network time that every peer shares.
        /// </summary>
        static float Age(ZDO zdo)
        {
            long t = zdo.GetLong(TimeKey, 0L);
            // An unset tick or missing ZNet counts as age 0.
            if (t == 0L || ZNet.instance == null) return 0f;
            // 10,000,000 ticks make a second, so a gap of 15,000,000 ticks is 1.5 s.
            return (float)((ZNet.instance.GetTime().Ticks - t) / (double)TimeSpan.TicksPerSecond);
        }

        /// <summary>A vanilla animation driven through its own trigger. Only
        /// the owner sends one; the trigger rides in the object's own synced
        /// state.</summary>
        void Play(string trigger)
        {
            // Only the owner sets a trigger.
            if (zanim == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            zanim.SetTrigger(trigger);
        }

        void Look(int ph, float age)
        {
            // Default targets for Normal. The switch overrides them per phase.
            float targetAlpha = 0.92f, rate = 10f;
            Color targetTint = WraithLook.Normal;
            float targetLean = 0f, targetStretch = 1f;
            switch (ph)
            {
                // Corpse: fades out more slowly, at rate 5.
                case -1: targetAlpha = 0f; rate = 5f; break;   // corpse
                case Normal:
                    // The dash's reach and stretch while the body goes off
                    // at it, the same warning the vanilla lunge gets from
                    // the engine's own animation state.
                    if (character.InAttack()) { targetLean = DashFrom; targetStretch = 1.18f; }
                    break;
                case Vanish:
                case Away:
                // Vanish and Away fade to nothing; Pop fades back in to 0.92.
                case Pop: targetAlpha = ph == Pop ? 0.92f : 0f; rate = 7f; break;
                case Charge:
                    // c runs from 0 to 1 across the 1.3 s charge. The tint follows c², so at half
                    // the wind-up it is only a quarter of the way to the glow.
                    float c = Mathf.Clamp01(age / ChargeTime);
                    targetAlpha = 0.95f;
                    targetTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, c * c);
                    targetLean = -16f * c; targetStretch = 1f + 0.18f * c;
                    rate = 8f;
                    break;
                // At rate 30 the ease covers about 39% of the gap each frame at 60 fps, so the
                // dash look is almost immediate.
                case Dash: targetAlpha = 1f; targetTint = WraithLook.Glow; targetStretch = 1.4f; rate = DashSpeed; break;
                case Hail:
                    float q = Mathf.Clamp01(age / HailWind);
                    targetAlpha = 0.95f;
                    targetTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, q);
                    targetLean = -12f * q; targetStretch = 1f + 0.12f * q; rate = 8f;
                    break;
                case Wail:
                    float w = Mathf.Clamp01(age / WailWind);
                    targetAlpha = 0.95f;
                    targetTint = Color.Lerp(WraithLook.Normal, WraithLook.Frost, w);
                    targetLean = 8f * w; targetStretch = 1f + 0.12f * w; rate = 8f;
                    break;
                case Sky:
                    float k = Mathf.Clamp01(age / SkyRise);
                    targetAlpha = 0.95f;
                    // The tint factor peaks at 0.6 (the VanishTime value), so the climb reaches
                    // only 60% of the glow.
                    targetTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, VanishTime * k);
                    rate = 8f;
                    break;
                // A phantom pulses between alpha 0.42 and 0.58, ramped in over its first 0.4 s.
                case Phantom: targetAlpha = (0.5f + 0.08f * Mathf.Sin(Time.time * 2.4f)) * Mathf.Clamp01(age / 0.4f); targetTint = WraithLook.Blue; rate = 40f; break;
            }

            // Exponential easing that does not depend on frame rate. At rate 10 and 1/60 s the
            // step is about 0.153 of the remaining gap.
            float step = 1f - Mathf.Exp(-rate * Time.deltaTime);
            alpha = Mathf.Lerp(alpha, targetAlpha, step);
            tint = Color.Lerp(tint, targetTint, step);
            lean = Mathf.Lerp(lean, targetLean, step);
            stretch = Mathf.Lerp(stretch, targetStretch, step);

            if (bodyRenderer == null) return;
            // The renderer is switched off once alpha drops to 0.02 or below.
            bodyRenderer.enabled = alpha > HealPerPhantom;
            Color c2 = tint; c2.a = alpha;
            material.color = c2;
            // A donor body is posed bone by bone rather than through bodyRoot.
            if (donor != null) { PoseArms(ph, age); return; }
            // Gentle bob of ±0.07 m on the fallback mesh.
            float bob = 0.07f * Mathf.Sin(Time.time * 1.7f);
            bodyRoot.localPosition = new Vector3(0f, modelBottom + bob, 0f);
            bodyRoot.localRotation = Quaternion.Euler(lean, 0f, 0f) * Quaternion.Euler(0f, FrontYaw, 0f);
            // Scales the other two axes by 1/√stretch against the local z, so the volume stays the
            // same. A stretch of 1.4 gives about 0.845 on x and y and 1.4 on z.
            bodyRoot.localScale = new Vector3(modelScale / Mathf.Sqrt(stretch), modelScale / Mathf.Sqrt(stretch), modelScale * stretch);
        }

        /// <summary>Poses the donor's arms, spine and head for each phase.</summary>
        void PoseArms(int ph, float age)
        {
            // Every weight rests at 0. Phases not listed, such as Normal, ease the pose back to
            // rest.
            float raise = 0f, wide = 0f;
            float backsweep = 0f, lanLean = 0f;
            switch (ph)
            {
                case Charge:
                    float c = Mathf.Clamp01(age / ChargeTime);
                    // At the end of the charge the back sweep reaches 0.85 and the spine lean 0.7
                    // (the PopTime value).
                    backsweep = 0.85f * c; lanLean = PopTime * c; break;
                case Dash: backsweep = 1f; lanLean = 1f; break;
                case Hail:
                    float hv = Mathf.SmoothStep(0f, 1f, age / HailWind);
                    // The arms drop at 4.6 s, when the last of the nine strikes lands (0.9 + 8 ×
                    // 0.3375 + 1).
                    raise = age > 4.6f ? 0f : hv;
                    break;
                case Wail:
                    float wv = Mathf.SmoothStep(0f, 1f, age / WailWind);
                    wide = 0.9f * wv;
                    raise = 0.4f * wv; break;
                case Sky:
                    raise = Mathf.SmoothStep(0f, 1f, age / VanishTime); break;
                // A phantom holds the arms a little apart, at 0.3 (the WailTick value).
                case Phantom: wide = WailTick; break;
            }
            // A fixed easing rate of 9, worked out the same way as in Look.
            float rate = 1f - Mathf.Exp(-9f * Time.deltaTime);
            pRaise = Mathf.Lerp(pRaise, raise, rate);
            pWide = Mathf.Lerp(pWide, wide, rate);
            pBack = Mathf.Lerp(pBack, backsweep, rate);
            pLean = Mathf.Lerp(pLean, lanLean, rate);

            // Euler angles in degrees, at full weight. Raise and back sweep act on one axis with
            // opposite signs, and spread uses mirrored signs on each side.
            donor.Turn("r_arm1", new Vector3(-115f * pRaise + 75f * pBack, 0f, 80f * pWide), 1f);
            donor.Turn("l_arm1", new Vector3(-115f * pRaise + 75f * pBack, 0f, -80f * pWide), 1f);
            donor.Turn("r_arm2", new Vector3(-35f * pRaise, 0f, 0f), 1f);
            donor.Turn("l_arm2", new Vector3(-35f * pRaise, 0f, 0f), 1f);
            donor.Turn("spine2", new Vector3(18f * pLean - 8f * pRaise, 0f, 0f), 1f);
            donor.Turn("head", new Vector3(-14f * pRaise, 0f, 0f), 1f);
        }

        /// <summary>Each phase's sound, out on every client from the same
        /// synced step.</summary>
        void OnPhaseSeen(int ph)
        {
            // Sounds play 1.2 m above the feet. Normal, Away, Recover and Pop have no case and
            // play nothing.
            Vector3 pos = transform.position + Vector3.up * SkyDown;
            switch (ph)
            {
                case Vanish: Fx.Play("vfx_ghost_spawn", pos, Quaternion.identity, 3f, 1.4f); Fx.Play("sfx_ghost_idle", pos, Quaternion.identity, 3f, 1f); break;
                case Charge: Fx.Play("sfx_ghost_alert", pos, Quaternion.identity, 4f, 1f); Fx.Play("sfx_frozenking_charge_start", pos, Quaternion.identity, 4f, 0.8f); break;
                case Dash: Fx.Play("sfx_frozenking_charge_whoosh", pos, Quaternion.identity, 3f, 1f); break;
                case Phantom: Fx.Play("sfx_frozenking_spirit_summon", pos, Quaternion.identity, 4f, 1f); break;
                case Hail: Fx.Play("sfx_ghost_alert", pos, Quaternion.identity, 4f, 1f); Fx.Play("sfx_frozenking_spirit_summon", pos, Quaternion.identity, 4f, 0.8f); break;
                case Wail: Fx.Play("sfx_dragon_coldbreath_start", pos, Quaternion.identity, 4f, 0.9f); break;
                case Sky: Fx.Play("sfx_ghost_alert", pos, Quaternion.identity, 4f, 0.9f); Fx.Play("vfx_ghost_spawn", pos, Quaternion.identity, 3f, SkyRise); break;
            }
        }

        void SkyLook(int ph)
        {
            // Runs on every client, at most once every 0.7 s while the boss climbs.
            if (ph != Sky || Time.time < nextAfterimage) return;
            nextAfterimage = Time.time + PopTime;
            // Only a local player within 45 m (the HailSpirit value) gets the effect.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < HailSpirit)
                Fx.Play("vfx_ghost_hit", transform.position + Vector3.up * 1f, Quaternion.identity, 2f, 0.9f);
        }

        /// <summary>On the wind-up of a dash or a wail: a line from where it
        /// starts to where it ends, wider and brighter as the wind-up runs.
        /// One LineRenderer, nothing local to throw away.</summary>
        void Telegraph(ZDO zdo, int ph)
        {
            // Shown for the whole charge and for the first 0.9 s of a sweep. Both phases write
            // FromKey and ToKey for it.
            bool show = ph == Charge || (ph == Wail && Age(zdo) < WailWind);
            if (!show)
            {
                if (telegraph != null) telegraph.enabled = false;
                return;
            }
            if (telegraph == null)
            {
                GameObject go = new GameObject(Host.Id("TD_WraithTelegraph"));
                go.transform.SetParent(transform, false);
                telegraph = go.AddComponent<LineRenderer>();
                telegraph.useWorldSpace = true;
                telegraph.positionCount = 2;
                telegraph.numCapVertices = 4;
                telegraph.material = WraithLook.LineMaterial();
                telegraph.shadowCastingMode = ShadowCastingMode.Off;
            }
            // The line's ends fall back to the boss's own position when the keys are unset.
            Vector3 from = zdo.GetVec3(FromKey, transform.position);
            Vector3 to = zdo.GetVec3(ToKey, transform.position);
            // Halfway through a charge, t is 0.5: start width 0.25, end width 0.1, alpha 0.38.
            float t = Mathf.Clamp01(Age(zdo) / (ph == Wail ? WailWind : ChargeTime));
            telegraph.enabled = true;
            telegraph.startWidth = 0.1f + 0.3f * t;
            telegraph.endWidth = telegraph.startWidth * 0.4f;
            Color c = new Color(0.45f, 0.8f, 1f, 0.18f + 0.4f * t);
            telegraph.startColor = c; telegraph.endColor = new Color(c.r, c.g, c.b, c.a * 0.3f);
            telegraph.SetPosition(0, from);
            telegraph.SetPosition(1, to);
        }

        /// <summary>
        /// Searches from 3 m above to 7 m below the point. If nothing is hit, the point keeps its
        /// own height.
        /// </summary>
        static float Ground(Vector3 p)
        {
            RaycastHit hit;
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out hit, 10f, SolidMask) ? hit.point.y : p.y;
        }

        /// <summary>
        /// The result is measured from 1 m above the point, so the roof sits at the result plus 1.
        /// Open sky gives 20.
        /// </summary>
        static float FreeHeight(Vector3 p)
        {
            RaycastHit hit;
            return Physics.Raycast(p + Vector3.up, Vector3.up, out hit, WailFrost, SolidMask)
                ? hit.distance : WailFrost;
        }

        /// <summary>The spots the strikes fall on, decided from the synced
        /// seed: the first three close to the centre, the rest further out.</summary>
        internal static Vector3 LanceSpot(Vector3 centre, int seed, int i)
        {
            // A seeded Random makes each peer compute the same angle and distance for a given seed
            // and index. The owner's HailStep and the clients' HailLook both rely on that.
            System.Random r = new System.Random(seed * 31 + i * 7919);
            float angle = (float)(r.NextDouble() * Math.PI * 2.0);
            // With HailLances / 3 = 3, strikes 0 to 2 fall within 1.2 m of the centre and the rest
            // within 6 m. The square root spreads them evenly over the disc.
            float far = (i < HailLances / 3 ? SkyDown : HailRadius) * Mathf.Sqrt((float)r.NextDouble());
            Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * far;
            // The ground height is probed on each peer separately.
            spot.y = Ground(spot);
            return spot;
        }

        /// <summary>
        /// LanceTime(0) = 0.9 and LanceTime(8) = 3.6. Each lance then warns for a further second
        /// before it lands.
        /// </summary>
        internal static float LanceTime(int i) { return HailWind + i * HailSpread / (HailLances - 1f); }

        /// <summary>
        /// A closed ring of line segments, parented under the boss and starting disabled.
        /// </summary>
        static LineRenderer Loop(Transform parent, int segments, float width)
        {
            GameObject go = new GameObject(Host.Id("TD_WraithMark"));
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.loop = true; lr.positionCount = segments;
            lr.startWidth = width; lr.endWidth = width;
            lr.material = WraithLook.LineMaterial();
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.enabled = false;
            return lr;
        }

        static void Circle(LineRenderer lr, Vector3 at, float radius)
        {
            // Places n points evenly round the circle.
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = i * (float)(Math.PI * 2.0) / n;
                // The lift scales with the radius as well, so a 2.4 m ring sits about 0.29 m above
                // the spot.
                lr.SetPosition(i, at + new Vector3(Mathf.Cos(a), 0.12f, Mathf.Sin(a)) * radius);
            }
        }

        void HailLook(ZDO zdo, int ph)
        {
            // Leaving Hail clears the rings and zeroes lancesFor, so the next cast always
            // rebuilds.
            if (ph != Hail) { if (lances.Count > 0) ClearLances(); lancesFor = 0; return; }
            long started = zdo.GetLong(TimeKey, 0L);
            // Each Begin writes a new start tick, so a changed tick means a new cast.
            if (lancesFor != started)
            {
                // A new cast, at the spot this one asked for.
                ClearLances();
                lancesFor = started;
                Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
                int seed = zdo.GetInt(SeedKey, 1);
                for (int i = 0; i < HailLances; i++)
                {
                    Lance l = new Lance();
                    l.At = LanceSpot(centre, seed, i);
                    l.Strike = LanceTime(i) + HailWarn;
                    l.Ring = Loop(transform, 28, 0.1f);
                    l.Fill = Loop(transform, 28, 0.08f);
                    lances.Add(l);
                }
            }
            // Lance timing follows the synced age, so every view lands its rings together.
            float t = Age(zdo);
            foreach (Lance l in lances)
            {
                // Lance 0 warns from 0.9 to 1.9 s. At 1.4 s warn is 0.5, the fill ring is 1.2 m
                // across and alpha is 0.55.
                float warn = (t - (l.Strike - HailWarn)) / HailWarn;           // 0 to 1 while it is warning
                // The hit bloom lasts one second from the landing.
                bool striking = t >= l.Strike && t < l.Strike + 1f;
                if (warn < 0f || warn >= 1f)
                {
                    l.Fill.enabled = false;
                    // The landing sound plays once per lance per cast, when its warning runs out.
                    if (warn >= 1f && !l.Struck) { l.Struck = true; Strike(l); }
                    if (striking)
                    {
                        // a pale bloom at the moment anyone there is being hurt
                        float bloom = 1f - (t - l.Strike);
                        Color hit = new Color(0.55f, 0.85f, 1f, 0.15f + 0.5f * bloom);
                        l.Ring.enabled = true; l.Ring.startColor = hit; l.Ring.endColor = hit;
                        Circle(l.Ring, l.At, HailBlast);
                    }
                    else l.Ring.enabled = false;
                    continue;
                }
                Color cool = new Color(0.45f, 0.8f, 1f, 0.3f + 0.5f * warn);
                l.Ring.enabled = true; l.Ring.startColor = cool; l.Ring.endColor = cool;
                Circle(l.Ring, l.At, HailBlast);
                // a ring that grows out to the edge over the warning, so the
                // exact moment it lands is what the eye reads
                l.Fill.enabled = true;
                l.Fill.startColor = cool; l.Fill.endColor = cool;
                Circle(l.Fill, l.At, HailBlast * warn);
            }
        }

        void Strike(Lance l)
        {
            // Sound only. The owner's HailStep deals the damage.
            Fx.Play("sfx_frozenking_spikerain_explosion", l.At, Quaternion.identity, 3f, 0.7f);
        }

        void ClearLances()
        {
            // Destroys each ring's own object.
            foreach (Lance l in lances)
            {
                if (l.Ring != null) UnityEngine.Object.Destroy(l.Ring.gameObject);
                if (l.Fill != null) UnityEngine.Object.Destroy(l.Fill.gameObject);
            }
            lances.Clear();
        }

        /// <summary>
        /// Degrees measured from +x towards +z, the same convention as the Atan2(z, x) in
        /// StartWail.
        /// </summary>
        internal static Vector3 WailDirection(float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r));
        }

        /// <summary>Shows the base game's frost breath along the sweep.</summary>
        void WailLook(ZDO zdo, int ph)
        {
            // Outside a sweep, age counts as 0.
            float t = ph == Wail ? Age(zdo) : 0f;
            // The breath shows from 0.9 s to 5.9 s, the same window in which the owner deals
            // frost.
            bool striking = ph == Wail && t >= WailWind && t < WailTime + 0.9f;
            if (!striking)
            {
                if (breath != null) { UnityEngine.Object.Destroy(breath); breath = null; }
                return;
            }
            // The direction is rebuilt from the synced start angle and sign, so it follows the
            // owner's sweep without any per-frame sync. Starting at 90° with sign -1, at age 2.9 s
            // it points at -20°.
            Vector3 dir = WailDirection(zdo.GetFloat(WailAngleKey, 0f) + zdo.GetInt(WailSignKey, 1) * WailSpeed * (t - WailWind));
            // The mouth sits 1.3 m up and 0.9 m forward; those numbers are the ChargeTime and
            // WailWind values.
            Vector3 mouth = transform.position + Vector3.up * ChargeTime + dir * WailWind;
            // Made once, moved every frame, and destroyed when the window ends.
            if (breath == null) breath = Fx.Play("vfx_dragon_coldbreath", mouth, Quaternion.LookRotation(dir), 6f, 0.8f);
            if (breath != null) { breath.transform.position = mouth; breath.transform.rotation = Quaternion.LookRotation(dir); }
        }

        /// <summary>Copy positions: separated, and kept off solid ground and
        /// out of sight behind walls where it can be helped.</summary>
        internal static List<Vector3> Spots(Vector3 centre, int seed)
        {
            // The same seed gives the same list on every peer. The owner uses it to place the body
            // and clients use it for the copies.
            List<Vector3> list = new List<Vector3>();
            // Seeded differently from LanceSpot, so a seed reused across phases gives a different
            // pattern.
            System.Random r = new System.Random(seed * 17 + 3);
            // Up to 700 random tries, stopping early once 15 spots are found.
            for (int tries = 0; list.Count < Copies && tries < 700; tries++)
            {
                float angle = (float)(r.NextDouble() * Math.PI * 2.0);
                // Distances run from 3.5 to 13 m, spread evenly over the ring's area.
                float dist = 3.5f + 9.5f * Mathf.Sqrt((float)r.NextDouble());
                Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                // Copies hover 0.35 m above the ground.
                spot.y = Ground(spot) + Hover;
                bool clash = false;
                // Any spot within 2.6 m of an accepted one is rejected.
                foreach (Vector3 v in list) if ((v - spot).sqrMagnitude < 2.6f * 2.6f) { clash = true; break; }
                // A spot also needs a 0.6 m sphere at 1.2 m up to be free of solids. Before try
                // 499 it must also have a clear line from the centre at that height; from try 499
                // on, the line test is dropped.
                if (!clash && !Physics.CheckSphere(spot + Vector3.up * SkyDown, VanishTime, SolidMask))
                    if (tries >= 499 || !Physics.Linecast(centre + Vector3.up * SkyDown, spot + Vector3.up * SkyDown, SolidMask)) list.Add(spot);
            }
            // The list is padded to exactly Copies entries, so indexing it by realIndex cannot go
            // out of range.
            while (list.Count < Copies)
            {
                // The padding spots step round a fixed angle per index.
                float a = list.Count * 2.399f;
                // Their radius cycles through 3.5, 5.7, 7.9 and 10.1 m by index mod 4, with no
                // spacing or solid check.
                Vector3 spiral = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (3.5f + (list.Count % 4) * 2.2f);
                spiral.y = Ground(spiral) + Hover;
                list.Add(spiral);
            }
            return list;
        }

        /// <summary>The copies round the spot the body went to. The layout
        /// and which copy is real are both decided from synced values, so
        /// every view agrees.</summary>
        void Phantoms(ZDO zdo, int ph)
        {
            // The synced start tick identifies which phantom cast the copies belong to.
            long started = zdo.GetLong(TimeKey, 0L);
            if (ph != Phantom)
            {
                // Copies vanish with their effect only when the phase moves to Pop. Otherwise they
                // are simply removed.
                if (decoys.Count > 0) ClearDecoys(ph == Pop);
                builtFor = 0;
                return;
            }
            // A new tick rebuilds the ring.
            if (builtFor != started)
            {
                ClearDecoys(false);
                builtFor = started;
                Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
                int seed = zdo.GetInt(SeedKey, 1);
                // The owner stands the body itself on spots[real], using the same Spots call, so
                // that slot gets no copy.
                int real = zdo.GetInt(RealKey, 0);
                List<Vector3> spots = Spots(centre, seed);
                for (int i = 0; i < Copies; i++)
                {
                    if (i == real) continue;
                    // Copies are sized in world units from this capsule. Without one they fall
                    // back to radius 0.5 and height 2.4.
                    WraithDecoy d = WraithDecoy.Make(this, i, spots[i], centre,
                        capsule != null ? capsule.radius * transform.lossyScale.y : 0.5f,
                        capsule != null ? capsule.height * transform.lossyScale.y : HailBlast);
                    decoys.Add(d);
                }
            }
            // The owner sets a bit in the mask for each struck copy.
            int gone = zdo.GetInt(MaskKey, 0);
            foreach (WraithDecoy d in decoys)
            {
                if (d == null) continue;
                // The Gone check makes each copy vanish once, however many frames the bit stays
                // set.
                if ((gone & (1 << d.Index)) != 0 && !d.Gone) d.Vanish();
            }
        }

        void ClearDecoys(bool withEffect)
        {
            foreach (WraithDecoy d in decoys)
            {
                if (d == null) continue;
                if (withEffect && !d.Gone) d.Vanish(); else d.Remove();
            }
            decoys.Clear();
        }

        void OnDestroy()
        {
            // Leaves Active first, so the patches stop treating this character as scripted.
            Active.Remove(this);
            ClearDecoys(false);
            ClearLances();
            // Gives the HUD back if the boss is destroyed mid-phantom.
            if (character != null) character.m_hideHud = false;
        }

        internal void PhantomStruck(int index)
        {
            // Sends the copy's index to RpcDecoy, which acts only on the owner.
            if (nview == null || !nview.IsValid()) return;
            nview.InvokeRPC(DecoyRpc, index);
        }

        void RpcDecoy(long sender, int index)
        {
            // each copy struck heals the body a little
            if (!nview.IsOwner() || phase != Phantom || index < 0 || index >= Copies || index == realIndex) return;
            // Besides the guard above, a copy already in the mask or a dead boss is ignored, so
            // each copy heals at most once per cast.
            if ((mask & (1 << index)) != 0 || character.IsDead()) return;
            mask |= 1 << index;
            // Writing the mask lets every view vanish that copy in Phantoms.
            nview.GetZDO().Set(MaskKey, mask);
            // Fourteen false copies at 2% each can heal at most 28% of maximum health in one cast.
            character.Heal(character.GetMaxHealth() * HealPerPhantom, true);
        }

        // ------------------------------------------------------ the script

        private void Begin(int p)
        {
            // phaseStart drives the owner's timers and TimeKey drives the clients'. The new tick
            // also makes the lance and copy visuals rebuild.
            phase = p;
            phaseStart = Time.time;
            ZDO zdo = nview.GetZDO();
            zdo.Set(PhaseKey, p);
            // Falls back to 1 without ZNet, so the value is still non-zero.
            zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            // It passes through bodies while it dashes.
            if (capsule != null) capsule.isTrigger = (p == Dash);

            // Returning to Normal clears the leftover velocity and makes Think wait 2.5 s before
            // another move.
            if (p == Normal && currentVelocity != null) currentVelocity.SetValue(character, Vector3.zero);
            if (p == Normal) nextAny = Time.time + 2.5f;
        }

        /// <summary>The AI's target, else the nearest player.</summary>
        private Character Target()
        {
            // A dead AI target is replaced by the nearest player within 28 m. If that player is
            // dead too, there is no target.
            Character view = ai != null ? ai.GetTargetCreature() : null;
            if (view == null || view.IsDead()) view = Player.GetClosestPlayer(transform.position, WailHalf);
            return view != null && !view.IsDead() ? view : null;
        }

        /// <summary>Every move happens in its own flat plane, so the body has
        /// no business falling or being pushed while one is in progress.</summary>
        void Hold()
        {
            // Most phases call this every physics step, so the engine's velocity cannot build up
            // during the move.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.useGravity = false;
            if (character != null) character.SetMoveDir(Vector3.zero);
        }

        /// <summary>The one place a phase ends, so each one stays short.</summary>
        private void Think()
        {
            // A dead boss drops its queued actions so that lingering blasts do not fire, forces
            // the phase back to Normal, and takes the collider out of trigger mode.
            if (character.IsDead())
            {
                later.Clear();
                if (phase != Normal)
                {
                    phase = Normal;
                    nview.GetZDO().Set(PhaseKey, Normal);
                    if (capsule != null) capsule.isTrigger = false;
                }
                return;
            }
            int group = nview.GetZDO().GetInt(PhaseKey, Normal);
            // The ZDO can hold a phase that this instance never began, for example one written by
            // a previous owner. Restarting at Normal brings both back in step.
            if (phase == Normal && group != Normal) Begin(Normal);
            float t = Time.time - phaseStart;
            Character target = Target();

            switch (phase)
            {
                case Normal:
                    if (target == null) return;
                    // The first time a target is seen, the cooldowns are seeded: any move after 2
                    // s, dash at 7, hail at 9, sky at 14, wail at 18 and phantom at 22.
                    if (nextDash < 0f)
                    {
                        float now = Time.time;
                        nextDash = now + 7f;
                        nextHail = now + 9f;
                        nextWail = now + 18f;
                        nextPhantom = now + 22f;
                        nextSky = now + 14f;
                        nextAny = now + 2f;
                    }
                    // Nothing starts during a vanilla attack or inside the shared gap.
                    if (character.InAttack() || Time.time < nextAny) return;
                    float reach = Vector3.Distance(transform.position, target.transform.position);
                    // Moves are tried in priority order: phantom, sky within 30 m, sweep within 8
                    // m, dash between 3 and 32 m, then hail within 30 m. StartPhantom always
                    // returns true.
                    if (Time.time > nextPhantom && StartPhantom(target)) return;
                    if (Time.time > nextSky && reach < DashSpeed && StartSky(target)) return;
                    if (Time.time > nextWail && reach < 8f) { StartWail(target); return; }
                    if (Time.time > nextDash)
                    {
                        // A target 3 m away or closer, or 32 m or further, pushes the next dash
                        // try back by 2 s.
                        if (reach > DashPast && reach < 32f) { Begin(Vanish); return; }
                        // Out of dash range: try again soon.
                        else nextDash = Time.time + 2f;
                    }
                    if (Time.time > nextHail && reach < DashSpeed) StartHail(target);
                    break;

                case Vanish:
                    Hold();
                    if (t >= VanishTime)
                    {
                        // After 0.6 s invisible, the body jumps to its dash start. If no side has
                        // room, it returns to Normal with a 4 s retry.
                        if (!PlaceForDash(target))
                        {
                            // nowhere to go (terrain in every direction): stay put
                            Begin(Normal);
                            nextDash = Time.time + 4f;
                            break;
                        }
                        Begin(Away);
                    }
                    break;

                case Away:
                    Hold();
                    // Away holds still, hidden, for 0.9 s while turning to the target.
                    if (target != null) FaceDirection(target.transform.position - transform.position);
                    if (t >= AwayTime) Begin(Charge);
                    break;

                case Charge:
                    Hold();
                    // The line goes on being read while the wind-up runs,
                    // so a fast player can still step off it.
                    if (target != null)
                    {
                        // The aim follows the target until 1.0 s, then stays fixed for the last
                        // 0.3 s.
                        if (t < ChargeTime - 0.3f) AimDash(target);
                        FaceDirection(dashDir);
                    }
                    // The dash goes along the last line that was aimed.
                    if (t >= ChargeTime) StartDash();
                    break;

                case Dash:
                    DashStep(t);
                    break;

                case Recover:
                    Hold();
                    // Recover is a 0.9 s pause that ends every dash, hail, sweep and sky move.
                    if (t >= RecoverTime) Begin(Normal);
                    break;

                case Hail:
                    Hold();
                    if (target != null) FaceDirection(target.transform.position - transform.position);
                    HailStep(t);
                    break;

                case Wail:
                    WailStep(t);
                    break;

                case Sky:
                    SkyStep(t, target);
                    break;

                case Phantom:
                    Hold();
                    FaceDirection(ringCentre - transform.position);
                    // A phantom lasts at most 25 s. Damaged can end it sooner.
                    if (t >= PhantomTime) EndPhantom();
                    break;

                case Pop:
                    Hold();
                    if (t >= PopTime)
                    {
                        Begin(Normal);
                        // After Pop, the next phantom waits 35 to 45 s, and the next dash is
                        // pulled in to at most 6 s away.
                        nextPhantom = Time.time + UnityEngine.Random.Range(35f, 45f);
                        nextDash = Math.Min(nextDash, Time.time + 6f);
                    }
                    break;
            }
        }

        /// <summary>Turns the whole body towards a direction, a little each
        /// step.</summary>
        void FaceDirection(Vector3 dir)
        {
            dir.y = 0f;
            // Only the flat direction counts. Near-zero input leaves the rotation as it is.
            if (dir.sqrMagnitude < 0.01f) return;
            Quaternion want = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // Turns 20% of the remaining angle each call, which is each physics step.
            SetRotation(Quaternion.Slerp(transform.rotation, want, 0.2f));
        }

        /// <summary>A spot twelve metres out from the target, on a side with
        /// room for the dash in and the overshoot past it.</summary>
        private bool PlaceForDash(Character target)
        {
            if (target == null) return false;
            Vector3 at = target.transform.position + Vector3.up * Hover;
            // start from a random side and take the first with room
            float first = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < 12; i++)
            {
                float r = (first + i * 30f) * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r));
                Vector3 chest = at + Vector3.up * 1f;
                RaycastHit side, back;
                // A 0.7 m sphere cast from chest height needs 12.7 m clear outward for the run-in
                // and 3.7 m clear on the far side for the overshoot.
                if (Physics.SphereCast(chest, 0.7f, outward, out side, DashFrom + 0.7f, SolidMask)) continue;
                if (Physics.SphereCast(chest, 0.7f, -outward, out back, DashPast + 0.7f, SolidMask)) continue;
                Vector3 from = at + outward * DashFrom;
                // Both the rigidbody and the transform are moved, so the jump holds within this
                // step.
                body.position = from;
                transform.position = from;
                Hold();
                dashFrom = from;
                AimDash(target);
                return true;
            }
            return false;
        }

        /// <summary>Aims at where the target is now, plus the overshoot;
        /// called through most of the wind-up.</summary>
        private void AimDash(Character target)
        {
            // Aims at the target's flat position, with the hover offset.
            Vector3 to = target.transform.position + Vector3.up * Hover;
            Vector3 aim = to - transform.position;
            aim.y = 0f;
            // A target directly below gives a zero aim, so the body's forward is used instead.
            if (aim.sqrMagnitude < 0.01f) aim = transform.forward;
            dashDir = aim.normalized;
            dashFrom = transform.position;
            // The end point is kept at the body's own height, 3 m past the target.
            dashTo = new Vector3(to.x, dashFrom.y, to.z) + dashDir * DashPast;
            ZDO zdo = nview.GetZDO();
            zdo.Set(FromKey, dashFrom);
            zdo.Set(ToKey, dashTo);
        }

        private void StartDash()
        {
            // The length is recomputed from the current position. From 12 m out plus 3 m past that
            // is 15 m, half a second at 30 m/s.
            dashFrom = transform.position;
            dashLength = Vector3.Distance(dashFrom, dashTo);
            dashDir = (dashTo - dashFrom).normalized;
            dashTravelled = 0f;
            dashLast = transform.position;
            struck.Clear();
            Begin(Dash);
            // The vanilla attack trigger plays on dash start.
            Play("attack");   // the vanilla reach, the warning a Wraith gives
        }

        private void DashStep(float t)
        {
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            // The speed is set every step rather than given as one impulse.
            body.linearVelocity = dashDir * DashSpeed;
            SetRotation(Quaternion.LookRotation(new Vector3(dashDir.x, 0f, dashDir.z).sqrMagnitude > 0.01f
                ? new Vector3(dashDir.x, 0f, dashDir.z) : transform.forward, Vector3.up));

            Vector3 now = transform.position;
            // The hit capsule covers the whole stretch moved since the last step, so a fast step
            // does not jump past anyone.
            Strike(dashLast, now);
            dashTravelled += (now - dashLast).magnitude;
            dashLast = now;

            if (Time.time >= nextAfterimage)
            {
                // An afterimage every 0.07 s while dashing.
                nextAfterimage = Time.time + 0.07f;
                Vfx.Everywhere(nview, "vfx_ghost_spawn", now + Vector3.up, 0.55f);
            }
            // The dash ends on reaching its length, or after the travel time plus 0.6 s if
            // something stops it. For a 15 m dash that limit is 1.1 s. The next dash then waits 12
            // to 16 s.
            if (dashTravelled >= dashLength || t > dashLength / DashSpeed + VanishTime)
            {
                Hold();
                nextDash = Time.time + UnityEngine.Random.Range(12f, 16f);
                Begin(Recover);
            }
        }

        /// <summary>Along the dashed segment.</summary>
        void Strike(Vector3 from, Vector3 to)
        {
            // Victims are found through their colliders, then through the Character in a parent.
            Collider[] hits = Physics.OverlapCapsule(from, to, DashRadius, CharacterMask);
            foreach (Collider c in hits)
            {
                Character victim = c.GetComponentInParent<Character>();
                if (victim == null || victim == character || victim.IsDead()) continue;
                // Skips non-enemies. struck.Add returns false for anyone already hit in this dash.
                if (!BaseAI.IsEnemy(character, victim) || !struck.Add(victim)) continue;
                HitData hit = new HitData();
                hit.m_damage.m_pierce = DashDamagePierce;
                hit.m_damage.m_spirit = DashDamageSpirit;
                hit.m_point = victim.GetCenterPoint();
                hit.m_dir = dashDir;
                hit.m_pushForce = DashPush;
                hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true;   // side-stepping the line beats it
                hit.m_blockable = false;
                hit.SetAttacker(character);
                victim.Damage(hit);
            }
        }

        void SetRotation(Quaternion q)
        {
            // Keeps the rigidbody's rotation matching the transform's.
            transform.rotation = q;
            if (body != null) body.rotation = q;
        }

        // ------------------------------------------------------- hail (cold)

        /// <summary>The cast is aimed where the player is when it is cast,
        /// not wherever it is standing when the spikes land.</summary>
        void StartHail(Character target)
        {
            // Hail cooldown is 10 to 14 s.
            nextHail = Time.time + UnityEngine.Random.Range(10f, 14f);
            ZDO zdo = nview.GetZDO();
            // The centre is fixed where the target stands when the cast starts.
            Vector3 centre = target.transform.position;
            zdo.Set(CentreKey, centre);
            // Unity's integer Range excludes its maximum, so the seed runs from 1 to 99999.
            zdo.Set(SeedKey, UnityEngine.Random.Range(1, 100000));
            hailDone = 0;
            hailSpiked = 0;
            Hold();
            Begin(Hail);
        }

        /// <summary>Spawns one of the game's own falling spikes above a spot
        /// and returns how long its fall takes. If the prefab is not there
        /// nothing is spawned.</summary>
        float DropSpike(Vector3 spot)
        {
            // Returns the fall time even when the prefab is missing, so HailStep's timing still
            // holds.
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab("projectile_spikes_frozenking") : null;
            // the room under the nearest roof is the space it falls through
            float free = FreeHeight(spot) - VanishTime;
            free = Mathf.Clamp(free, 3f, 13f);
            // The positive root of free = 8t + 7.5t², a fall that starts at 8 m/s and gains 15 m/s
            // each second. For 13 m this gives about 0.887 s, and for 3 m about 0.294 s.
            float lead = (-8f + Mathf.Sqrt(64f + 2f * HailPierce * free)) / HailPierce;
            if (prefab == null) return lead;
            Vector3 from = spot + Vector3.up * free;
            // The starting speed of 8 matches the 8 in the formula.
            Vector3 fall = Vector3.down * 8f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(fall));
            HitData hit = new HitData();
            hit.m_blockable = false;
            hit.m_dodgeable = true;      // the way out is to not be there
            hit.m_ranged = true;
            hit.m_hitType = HitData.HitType.EnemyHit;
            // A status effect hash of 0 means the hit names no status effect.
            hit.m_statusEffectHash = 0;
            hit.SetAttacker(character);
            Projectile p = go.GetComponent<Projectile>();
            if (p != null)
            {
                p.Setup(character, fall, -1f, hit, null, null);
            }
            return lead;
        }

        void HailStep(float t)
        {
            // Centre and seed are read back from the ZDO, so the owner computes the same spots
            // that clients draw.
            ZDO zdo = nview.GetZDO();
            Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
            int seed = zdo.GetInt(SeedKey, 1);
            for (int i = 0; i < HailLances; i++)
            {
                float strike = LanceTime(i) + HailWarn;
                Vector3 at = LanceSpot(centre, seed, i);
                // Each spike is dropped once, a fall-time ahead of its strike. Lance 0 lands at
                // 1.9 s, and with a 0.887 s fall its spike goes at about 1.01 s.
                if ((hailSpiked & (1 << i)) == 0)
                {
                    float free = FreeHeight(at) - VanishTime;
                    free = Mathf.Clamp(free, 3f, 13f);
                    float lead = (-8f + Mathf.Sqrt(64f + 2f * HailPierce * free)) / HailPierce;
                    // as late as the fall still has the wind-up to land in
                    if (t >= strike - lead) { hailSpiked |= 1 << i; DropSpike(at); }
                }
                // Each blast fires once, at its landing time.
                if ((hailDone & (1 << i)) != 0 || t < strike) continue;
                hailDone |= 1 << i;
                // The main hit is 2.4 m across, 45 spirit and 15 pierce, push 40. Three weaker
                // follow-ups are queued through After and run from the owner's RunLater.
                Blast(at, HailBlast, HailSpirit, HailPierce, 0f, 40f);
                // a patch of cold where it struck, for a second, and what is
                // in it then is hurt again, by a share of the hit
                for (float at2 = HailTick; at2 <= HailLinger + 0.01f; at2 += HailTick)
                {
                    // The spot is copied into a local for the closure to capture.
                    Vector3 centre2 = at;
                    After(at2, () =>
                    {
                        Blast(centre2, HailBlast, HailSpirit * HailLingerShare,
                            HailPierce * HailLingerShare, 0f, 6f);
                    });
                }
            }
            // Hail ends at 5.9 s, after the last strike at 4.6 s and its final follow-up at about
            // 5.59 s.
            if (t >= 5.9f) Begin(Recover);
        }

        /// <summary>Hurts every enemy player inside a flat circle round a
        /// spot.</summary>
        void Blast(Vector3 at, float radius, float spirit, float pierce, float frost, float push)
        {
            // Only players are hurt, not other creatures.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 rel = p.transform.position - at;
                // Players more than 2.5 m above or below the spot are missed.
                if (Mathf.Abs(rel.y) > 2.5f) continue;
                if (new Vector2(rel.x, rel.z).magnitude > radius) continue;
                HitData hit = new HitData();
                hit.m_damage.m_spirit = spirit;
                hit.m_damage.m_pierce = pierce;
                hit.m_damage.m_frost = frost;
                hit.m_point = p.GetCenterPoint();
                // The push points outward from the spot. A player exactly on it is pushed along
                // the boss's forward.
                hit.m_dir = new Vector3(rel.x, 0f, rel.z).sqrMagnitude > 0.001f
                    ? new Vector3(rel.x, 0f, rel.z).normalized : transform.forward;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = 1f;
                hit.m_dodgeable = true;
                hit.m_blockable = false;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }

        void StartWail(Character target)
        {
            // The sweep cooldown is 20 to 26 s.
            nextWail = Time.time + UnityEngine.Random.Range(20f, 26f);
            Vector3 aim = target.transform.position - transform.position;
            aim.y = 0f;
            // Atan2(z, x) matches WailDirection's angle convention, so the sweep starts pointing
            // at the target.
            float angle = Mathf.Atan2(aim.z, aim.x) * Mathf.Rad2Deg;
            wailAngle = angle;
            // The sign sets which way the sweep turns, and it is synced so every view turns the
            // same way.
            wailSign = UnityEngine.Random.value < 0.5f ? -1 : 1;  // turns either way
            wailNextTick = 0f;
            ZDO zdo = nview.GetZDO();
            zdo.Set(WailAngleKey, wailAngle);
            zdo.Set(WailSignKey, wailSign);
            // The telegraph shows 9 m along the starting direction.
            zdo.Set(FromKey, transform.position);
            zdo.Set(ToKey, transform.position + WailDirection(angle) * WailRange);
            Hold();
            Begin(Wail);
        }

        private void WailStep(float t)
        {
            Hold();
            // The Max keeps the direction at its start during the wind-up.
            Vector3 dir = WailDirection(wailAngle + wailSign * WailSpeed * Mathf.Max(0f, t - WailWind));
            SetRotation(Quaternion.LookRotation(dir, Vector3.up));
            // Ends at 5.9 s, matching the breath window in WailLook.
            if (t >= WailTime + WailWind) { Begin(Recover); return; }
            // Damage ticks every 0.3 s from 0.9 s onward. The cone is 56° wide and turns at 55° a
            // second, so a player standing still is inside it for about a second, three or four
            // ticks.
            if (t < WailWind || Time.time < wailNextTick) return;
            wailNextTick = Time.time + WailTick;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 rel = p.transform.position - transform.position;
                if (Mathf.Abs(rel.y) > 3f) continue;
                Vector3 flat = new Vector3(rel.x, 0f, rel.z);
                // A hit needs to be within 9 m flat, within 28° of the sweep and within 3 m
                // vertically.
                if (flat.magnitude > WailRange || Vector3.Angle(dir, flat) > WailHalf) continue;
                HitData hit = new HitData();
                hit.m_damage.m_frost = WailFrost;
                hit.m_point = p.GetCenterPoint();
                hit.m_dir = flat.normalized;
                hit.m_pushForce = 8f;
                hit.m_staggerMultiplier = 0f;
                hit.m_dodgeable = true;
                hit.m_blockable = false;
                hit.SetAttacker(character);
                p.Damage(hit);
            }
        }

        // ------------------------------------------------------- sky + help

        /// <summary>Rises over the target and calls the game's own skeletons
        /// down round it. Only cast where there is room overhead, and not
        /// while four of its skeletons are still up near the target.</summary>
        bool StartSky(Character target)
        {
            ZNetScene scene = ZNetScene.instance;
            // Without the sword skeleton prefab, the move is put off for 60 s.
            if (scene == null || scene.GetPrefab(Vfx.SkeletonSword) == null) { nextSky = Time.time + 60f; return false; }
            float free = FreeHeight(target.transform.position);
            // Needs at least 7.5 m of free height measured from 1 m above the target; otherwise it
            // tries again in 12 s.
            if (free < DashFrom - 4.5f) { nextSky = Time.time + 12f; return false; }

            // Counts live characters named with the TD_Skeleton id within 60 m of the target. Four
            // or more puts the move off for 10 s.
            int up = 0;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead() || !ch.name.StartsWith(Host.Id("TD_Skeleton"), StringComparison.Ordinal)) continue;
                if (Vector3.Distance(ch.transform.position, target.transform.position) < 60f) up++;
            }
            if (up >= 4) { nextSky = Time.time + 10f; return false; }

            // Climbs 10 to 15 m, but no more than the headroom minus 1.6 m. With 9 m free, the cap
            // is 7.4 m.
            skyHeight = Mathf.Min(UnityEngine.Random.Range(10f, 15f), free - 1.6f);
            skyCalled = false;
            nextSky = Time.time + UnityEngine.Random.Range(34f, 44f);
            Hold();
            Begin(Sky);
            return true;
        }

        /// <summary>Climbs to its height over the target and calls the
        /// skeletons, then comes down beside the target.</summary>
        void SkyStep(float t, Character target)
        {
            // Gravity stays off for the whole climb and descent.
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            Vector3 tpos = target != null ? target.transform.position : transform.position;
            // For the first 6.1 s the body keeps above the target.
            if (t < SkyRise + SkyHold)
            {
                Vector3 rel = new Vector3(tpos.x, tpos.y + skyHeight, tpos.z) - transform.position;
                // Speed eases in near the point: at 2 m away it moves at 7 m/s, capped at 14.
                float spd = Mathf.Min(14f, rel.magnitude * 3f + 1f);
                body.linearVelocity = rel.sqrMagnitude > 0.05f ? rel.normalized * spd : Vector3.zero;
                if (target != null) FaceDirection(tpos - transform.position);
                // Skeletons are called once, at 1 s into the move.
                if (!skyCalled && t >= SkyCall)
                {
                    skyCalled = true;
                    CallSkeletons(target);
                    Play("attack");
                }
                return;
            }
            // The descent aims at a point 3.5 m from the target on the side the body hangs over,
            // 1.25 m up.
            Vector3 hangRel = transform.position - new Vector3(tpos.x, transform.position.y, tpos.z);
            hangRel.y = 0f;
            // When the body is right overhead, it drops behind the target instead.
            if (hangRel.sqrMagnitude < 0.5f) hangRel = -(target != null ? target.transform.forward : transform.forward);
            Vector3 to = tpos + hangRel.normalized * 3.5f + Vector3.up * 1.25f - transform.position;
            // Ends within 1.4 m of that point, or after 8.1 s in any case.
            if (to.magnitude < 1.4f || t > 8.1f)
            {
                Hold();
                Begin(Recover);
            }
            else
            {
                // At 6 m away the speed is 6 / 1.2 × 1.4 + 3 = 10 m/s, capped at 16.
                body.linearVelocity = to.normalized * Mathf.Min(16f, to.magnitude / SkyDown * 1.4f + 3f);
                if (target != null) FaceDirection(tpos - transform.position);
            }
        }

        void CallSkeletons(Character target)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || target == null) return;
            // Three sword skeletons and two archers, spaced 72° apart from a random start angle.
            string[] mix = { Vfx.SkeletonSword, Vfx.SkeletonSword, Vfx.SkeletonSword, Vfx.SkeletonArcher, Vfx.SkeletonArcher };
            // The starting angle is random for each call.
            float start = UnityEngine.Random.Range(0f, 360f);
            int made = 0;
            for (int i = 0; i < mix.Length; i++)
            {
                GameObject prefab = scene.GetPrefab(mix[i]);
                if (prefab == null) continue;
                Vector3 spot = target.transform.position;
                bool clear = false;
                for (int tries = 0; tries < 8 && !clear; tries++)
                {
                    // Each try turns the angle by a further 25°, with up to eight tries per
                    // skeleton.
                    float a = (start + i * 72f + tries * 25f) * Mathf.Deg2Rad;
                    // Archers stand 6 to 9 m out and swords 3.5 to 6 m.
                    float far = mix[i] == Vfx.SkeletonArcher ? UnityEngine.Random.Range(6f, 9f) : UnityEngine.Random.Range(3.5f, 6f);
                    spot = target.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * far;
                    spot.y = Ground(spot) + 0.2f;
                    // A spot is usable when a 0.5 m sphere 1 m above the ground there is free of
                    // solids. If every try fails, that skeleton is skipped.
                    if (!Physics.CheckSphere(spot + Vector3.up, 0.5f, SolidMask)) clear = true;
                }
                if (!clear) continue;
                UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(target.transform.position - spot));
                Vfx.Everywhere(nview, "vfx_ghost_spawn", spot + Vector3.up * 0.8f, 1f);
                made++;
            }
            // Logs how many of the five were made.
            Host.Log.LogInfo("IT dung wraith: " + made + " skeleton(s) called down.");
        }

        // ------------------------------------------------------ phantoms

        /// <summary>Hides the body among copies round the target: the layout
        /// and which copy is the body come from a seed that is synced.</summary>
        private bool StartPhantom(Character target)
        {
            // The ring is centred on the target. The same position goes into CentreKey, so clients
            // call Spots with the same centre.
            Vector3 from = target.transform.position;
            int seed = UnityEngine.Random.Range(1, 100000);
            // Any of the 15 slots can be the body.
            realIndex = UnityEngine.Random.Range(0, Copies);
            mask = 0;
            ringCentre = from + Vector3.up * Hover;
            // The owner runs the same seeded Spots call that clients run, so the body lands
            // exactly on the slot the copies leave empty.
            List<Vector3> keep = Spots(from, seed);
            ZDO zdo = nview.GetZDO();
            zdo.Set(CentreKey, from);
            zdo.Set(SeedKey, seed);
            zdo.Set(RealKey, realIndex);
            zdo.Set(MaskKey, 0);
            // The body is moved there directly, on both the rigidbody and the transform.
            Vector3 co = keep[realIndex];
            body.position = co;
            transform.position = co;
            Hold();
            Begin(Phantom);
            return true;
        }

        /// <summary>
        /// Pop fades the body back in, and the change of phase makes Phantoms vanish the copies.
        /// </summary>
        void EndPhantom()
        {
            Hold();
            Begin(Pop);
        }

        /// <summary>A real hit from a player on the body ends the hiding,
        /// but not in its first moments.</summary>
        internal void Damaged(HitData hit)
        {
            // Only the owner acts on a hit.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Hits in the first 0.7 s of a phantom do not end it.
            if (phase != Phantom || Time.time - phaseStart < PopTime) return;
            Character from = hit != null ? hit.GetAttacker() : null;
            // Only player hits dealing at least 0.5 total damage count.
            if (from == null || !from.IsPlayer() || hit.GetTotalDamage() < 0.5f) return;
            EndPhantom();
        }

        /// <summary>
        /// Spawns the boss 14 m in front of a player and returns a line describing the result.
        /// </summary>
        internal static string SpawnAhead(Player player, int level)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(Items.Wraith) : null;
            // Returns a message, rather than throwing, when the prefab or player is missing.
            if (prefab == null || player == null) return "The Mire Wraith is not made (the game's Wraith or its trophy is missing).";
            // The level is clamped to the range 1 to 4.
            level = Mathf.Clamp(level, 1, 4);
            Vector3 at = player.transform.position + player.transform.forward * 14f;
            float h;
            // Stands it 1.6 m above solid ground found within 50 m. Failing that, it uses the
            // player's height plus 1.6 m.
            at.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out h, 50) ? h + 1.6f : player.transform.position.y + 1.6f;
            Character ch = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-player.transform.forward)).GetComponent<Character>();
            if (ch == null) return "Spawned, but it has no Character.";
            int stars = Difficulty.BossStars(level);
            // The level is set only when Difficulty gives at least one star.
            if (stars > 0) ch.SetLevel(stars + 1);
            Difficulty.Empower(ch, Difficulty.BossPower(level));
            return "The Mire Wraith (level " + level + ", " + stars + " star(s), power x" + Difficulty.BossPower(level).ToString("0.00") + ", health " + ch.GetMaxHealth().ToString("0") + ") is 14 m ahead.";
        }

        /// <summary>The base game's flight is left out while a scripted phase
        /// moves the body.</summary>
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        internal static class FlightPatch
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original method. Here flight is
            /// skipped while this character's script is scripted.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                foreach (MireWraith script in Active)
                {
                    if (script != null && script.character == __instance) return !script.Scripted;
                }
                return true;
            }
        }

        /// <summary>The AI sits out a scripted phase.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class AiPatch
        {
            /// <summary>
            /// Skips UpdateAI during a scripted phase and reports true as its result.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                foreach (MireWraith script in Active)
                {
                    if (script == null || script.ai != __instance || !script.Scripted) continue;
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        /// <summary>Hits on the body are passed on to Damaged.</summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamagePatch
        {
            /// <summary>
            /// Runs after the game's damage RPC on whichever peer handles it. Damaged then ignores
            /// non-owners.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit)
            {
                // Exceptions are logged here so they do not escape into the game's damage
                // handling.
                try
                {
                    foreach (MireWraith script in Active)
                    {
                        if (script != null && script.character == __instance) { script.Damaged(hit); break; }
                    }
                }
                catch (Exception ex) { Host.Log.LogWarning("IT dung wraith (damage): " + ex.Message); }
            }
        }
    }
}
