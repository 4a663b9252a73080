/*
 * Runs a boss creature through timed attack phases and draws each phase on every client. The owner
 * of the network object runs Think from FixedUpdate. Think picks an attack from cooldown timers
 * and the distance to the target, moves the body directly and deals the damage itself. Begin and
 * the Start methods write the phase, its start time and any seed, centre, angle or line into the
 * ZDO. Every client's Update reads those values back and rebuilds the look: body colour and pose,
 * the dash or wail line, the hail marks, the cold breath and the ring of decoys. Decoy hits reach
 * the owner by RPC, and three Harmony patches find the instance through the static Active list to
 * pause the engine's flight and AI during scripted phases and to pass received damage to Damaged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Dungeons
{
    // ====================================================================================
    // THE MIRE WRAITH - the Crypt's warden, an enemy built to be read.
    //
    // It is a Wraith on her own model (the shared Models.Mesh), at the height, width and rhythm of a
    // Draugr Elite, so it reads as a thing nearly a creature, like a Forest Ghost.
    //
    // Its phantom ring says what it is. When it appears, one of the spots (MireWraith.Spots) is her
    // real place and the rest are decoys. Every blow against a decoy makes that one vanish and heals
    // her a little; a blow on her real self ends the ring.
    //
    // The ring's end is decided where her damage is applied, on the connection that owns her, so it
    // does not depend on which player dealt the blow. Otherwise the ring runs off its timer.
    // ====================================================================================
    public sealed class MireWraith : MonoBehaviour
    {
        // ----------------------------------------------------------------- beats and phases
        // Normal is floating where she is, as a Forest Ghost does; Away is placed out of sight
        // before the charge.
        internal const int Normal = 0, Vanish = 1, Away = 2, Charge = 3, Dash = 4, Recover = 5,
            Phantom = 6, Pop = 7, Hail = 8, Wail = 9, Sky = 10, Copies = 15;

        // -------------------------------------------------------------------------- keys
        private const string SeedKey = "tw_seed", WailAngleKey = "tw_w0", WailSignKey = "tw_ws",
            PhaseKey = "tw_ph", TimeKey = "tw_t", FromKey = "tw_from", ToKey = "tw_to", CentreKey = "tw_c",
            RealKey = "tw_real", MaskKey = "tw_mask";
        /// <summary>
        /// This RPC carries a decoy hit to the owner. Awake registers it, PhantomStruck sends it
        /// and RpcDecoy handles it.
        /// </summary>
        private const string DecoyRpc = "tw_decoy";

        // --------------------------------------------------------------------------- timings
        private const float VanishTime = 0.6f, AwayTime = 0.9f, ChargeTime = 1.3f, RecoverTime = 0.9f,
            PopTime = 0.7f, PhantomTime = 25f;
        /// <summary>
        /// Speed is in metres per second. She is placed 12 m from the target and carries on 3 m
        /// past it, so a typical dash is 15 m long and lasts half a second.
        /// </summary>
        private const float DashSpeed = 30f, DashFrom = 12f, DashPast = 3f, DashRadius = 1.15f,
            DashDamagePierce = 35f, DashDamageSpirit = 55f, DashPush = 70f;
        /// <summary>
        /// Each struck decoy heals 2% of her max health, so striking all 14 decoys heals 28%.
        /// </summary>
        private const float HealPerPhantom = 0.02f;
        private const int HailLances = 9;
        /// <summary>
        /// HailBlast is the radius each lance hurts in. After each blast, the spot keeps hurting
        /// every HailTick for a second at HailLingerShare of the full damage. HailWind (0.9 s) also
        /// times the wind-up pose.
        /// </summary>
        private const float HailWind = 0.9f, HailSpread = 2.7f, HailWarn = 1f, HailRadius = 6f,
            HailBlast = 2.4f, HailSpirit = 45f, HailPierce = 15f, HailLinger = 1f, HailTick = 0.33f,
            HailLingerShare = 0.35f;
        /// <summary>
        /// After the wind-up the breath turns at 55 degrees a second for 5 s, so it sweeps 275
        /// degrees. It hurts within 28 degrees either side of its line, out to 9 m, every 0.3 s.
        /// </summary>
        private const float WailWind = 0.9f, WailTime = 5f, WailSpeed = 55f, WailHalf = 28f,
            WailRange = 9f, WailTick = 0.3f, WailFrost = 20f;
        /// <summary>
        /// SkyRise times the tint, SkyCall is the second at which the skeletons are called, and
        /// SkyDown scales the descent speed.
        /// </summary>
        private const float SkyRise = 1.1f, SkyHold = 5f, SkyDown = 1.2f, SkyCall = 1f;

        /// <summary>
        /// These values are eased each frame toward what the current phase wants. modelScale is set
        /// once in SizeLikeAnElite.
        /// </summary>
        private float modelScale = 1f, alpha = 0.92f, stretch = 1f;
        private Color tint = WraithLook.Normal;
        /// <summary>
        /// Starting at -1 makes the first Update always treat the ZDO phase as new.
        /// </summary>
        private int seenPhase = -1;

        // ------------------------------------------------------------------------- the boss
        // FrontYaw is the direction her face and body point.
        internal const float FrontYaw = 0f;

        // How far above the ground she is held.
        private const float Hover = 0.35f;
        internal static GameObject PhantomPrefab;

        private Character character;
        private MonsterAI ai;
        private ZNetView nview;
        private Rigidbody body;
        private CapsuleCollider capsule;

        private Transform bodyRoot;     // her own body, when there is no rig
        /// <summary>
        /// Only this renderer is left on by HideVanilla. It is null when there is neither a rig nor
        /// a mesh, and then Look draws nothing.
        /// </summary>
        private Renderer bodyRenderer;
        /// <summary>
        /// Look sets this material's colour every frame. It is the rig skin's own instance, or a
        /// new WraithLook material on her own mesh.
        /// </summary>
        private Material material;

        private DonorRig donor;          // the borrowed rig, when there is one

        // Plays her animation triggers over the network.
        private ZSyncAnimation zanim;

        private float modelBottom;   // where her feet sit, in her own space
        private float lean;          // how far her body leans
        private float nextHide;      // the game's own renderers do not stay hidden, so they are put out again from time to time

        /// <summary>
        /// Created on first need, and enabled only while she charges or winds up the wail.
        /// </summary>
        private LineRenderer telegraph;   // the line of the dash or the wail

        // How far her arms are raised, widened and drawn back, and her body leaned, eased between phases.
        private float pRaise, pWide, pBack, pLean;

        /// <summary>
        /// Shared by the dash trail (every 0.07 s) and the rise effect (every 0.7 s); the two
        /// phases never run at once.
        /// </summary>
        private float nextAfterimage;

        // ------------------------------------------------------------------ the behaviour
        private int phase;
        /// <summary>
        /// Set to Time.time by Begin on the owner, and Think measures phase age from it. Clients
        /// measure from the ZDO time through Age instead.
        /// </summary>
        private float phaseStart;
        /// <summary>
        /// Cooldown deadlines in Time.time, one per attack. nextAny is a short pause that follows
        /// every return to Normal.
        /// </summary>
        private float nextHail, nextWail, nextAny, nextSky;
        private int hailDone, hailSpiked;     // bits, per lance, for the blasts done and the spikes dropped
        private float wailNextTick;
        /// <summary>
        /// dashLast is where the previous DashStep left her, so each step sweeps the segment
        /// between the two positions.
        /// </summary>
        private Vector3 dashFrom, dashTo, dashDir, dashLast;
        private float dashLength, dashTravelled;
        private int realIndex, mask;          // the one that is real, and the decoys that have been struck
        private Vector3 ringCentre;           // the centre of the phantom ring
        private float skyHeight;              // how far above her target she rises
        private bool skyCalled;               // whether the skeletons were asked for yet
        /// <summary>
        /// Holds the TimeKey value the current lance marks were built for. A new hail writes a new
        /// time, and that rebuilds the marks.
        /// </summary>
        private long lancesFor;
        private GameObject breath;
        /// <summary>
        /// Holds the TimeKey value the current decoys were built for.
        /// </summary>
        private long builtFor;
        /// <summary>
        /// The owner's copy of the wail's start angle and turn direction. Both are also written to
        /// the ZDO for clients.
        /// </summary>
        private float wailAngle;
        private int wailSign = 1;

        /// <summary>
        /// -1 means no attack has been scheduled yet. The first time Normal sees a target, every
        /// cooldown is set from that moment.
        /// </summary>
        private float nextDash = -1f, nextPhantom = -1f;
        /// <summary>
        /// Holds the characters already hit by the current dash. StartDash clears it, so each
        /// character is hit at most once per dash.
        /// </summary>
        private readonly HashSet<Character> struck = new HashSet<Character>();
        /// <summary>
        /// The hail marks drawn on this client.
        /// </summary>
        private readonly List<Lance> lances = new List<Lance>();
        /// <summary>
        /// The decoys built on this client for the current ring.
        /// </summary>
        private readonly List<WraithDecoy> decoys = new List<WraithDecoy>();

        /// <summary>
        /// Holds every live instance, so the static Harmony patches can find the one that owns a
        /// given Character or MonsterAI.
        /// </summary>
        private static readonly List<MireWraith> Active = new List<MireWraith>();
        /// <summary>
        /// Reflection handle to the Character's private current velocity. Begin(Normal) zeroes it,
        /// so no speed left from a dash or rise carries over.
        /// </summary>
        private static readonly FieldInfo currentVelocity = AccessTools.Field(typeof(Character), "m_currentVel");
        /// <summary>
        /// Layers treated as solid for the ground, wall and headroom tests.
        /// </summary>
        private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        /// <summary>
        /// Layers the dash sweeps for characters to hit.
        /// </summary>
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net", "character_ghost");

        /// <summary>
        /// One hail mark on one client: where it lands, the phase age at which it strikes, its
        /// outer ring and growing fill, and whether its sound has played yet.
        /// </summary>
        private sealed class Lance
        {
            internal Vector3 At;
            internal float Strike;
            internal LineRenderer Ring;
            internal LineRenderer Fill;
            internal bool Struck;
        }

        /// <summary>
        /// True in any phase but Normal. It reads the local phase field, which only Begin and Think
        /// change, and those run only on the owner.
        /// </summary>
        internal bool Scripted { get { return phase != Normal; } }

        // Actions scheduled to run after a delay.
        private readonly List<KeyValuePair<float, Action>> later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// The due time is in Time.time. The action fires in RunLater, which runs only on the owner
        /// in FixedUpdate.
        /// </summary>
        private void After(float seconds, Action what) { later.Add(new KeyValuePair<float, Action>(Time.time + seconds, what)); }
        private void RunLater()
        {
            // The list is walked backwards so RemoveAt does not skip an entry still to be visited.
            // Each due action is removed before it runs, and one that throws is logged without
            // stopping the rest.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (Time.time < later[i].Key) continue;
                Action what = later[i].Value; later.RemoveAt(i);
                try { what(); }
                catch (Exception ex) { Host.Log.LogWarning("IT dung wraith (later): " + ex.Message); }
            }
        }

        // ------------------------------------------------------------------ setting up
        private void Awake()
        {
            character = GetComponent<Character>();
            ai = GetComponent<MonsterAI>();
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            capsule = GetComponent<CapsuleCollider>();
            donor = GetComponent<DonorRig>();
            zanim = GetComponent<ZSyncAnimation>();
            Animator animator = GetComponentInChildren<Animator>(true);
            // AlwaysAnimate keeps the rig animating even though HideVanilla turns off the game's
            // renderers.
            if (animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The order matters here. BuildBody places her mesh using modelBottom and modelScale,
            // which are set first, and HideVanilla must already know which renderer is hers.
            SizeLikeAnElite();
            BuildBody();
            HideVanilla();
            // Registration needs a valid net view; without one, RpcDecoy is never bound.
            if (nview != null && nview.IsValid())
            {
                nview.Register<int>(DecoyRpc, RpcDecoy);
                Vfx.RegisterFx(nview);
            }
            Active.Add(this);
        }

        // Her collider is given a Draugr Elite's size, or her rig's standing height when she has one.
        private void SizeLikeAnElite()
        {
            // Every size is divided by the world height scale, so the collider keeps the same
            // world size whatever the prefab's scale.
            float scale = Mathf.Max(0.01f, transform.lossyScale.y);
            // Fallback used when there is no Draugr_Elite prefab: 2.4 m tall, 0.5 m radius,
            // centred 1.2 m up.
            float height = HailBlast, radius = 0.5f;
            Vector3 centre = new Vector3(0f, 1.2f, 0f);
            ZNetScene zns = ZNetScene.instance;
            GameObject elite = zns != null ? zns.GetPrefab("Draugr_Elite") : null;
            CapsuleCollider eliteCapsule = elite != null ? elite.GetComponent<CapsuleCollider>() : null;
            if (eliteCapsule != null)
            {
                float eliteScale = elite.transform.lossyScale.y;
                height = eliteCapsule.height * eliteScale;
                radius = eliteCapsule.radius * eliteScale;
                centre = eliteCapsule.center * eliteScale;
            }
            // A rig's standing height overrides the elite's height, with the centre at half of it.
            // The radius stays as it was.
            if (donor != null)
            {
                height = donor.Stand;
                centre = new Vector3(0f, height / 2f, 0f);
            }
            if (capsule != null)
            {
                // Direction 1 is the Y axis, so the capsule stands upright.
                capsule.direction = 1;
                capsule.height = height / scale;
                capsule.radius = radius / scale;
                capsule.center = centre / scale;
                // modelScale is half the local height. For example, a 2.4 m capsule at scale 1
                // centred 1.2 m up gives a bottom of 0 and a mesh scale of 1.2.
                modelBottom = capsule.center.y - capsule.height / 2f;
                modelScale = capsule.height / 2f * 1f;
            }
            else
            {
                // Without a collider, the mesh sits at her origin.
                modelBottom = 0f;
                modelScale = height / scale / 2f;
            }
        }

        private void BuildBody()
        {
            if (donor != null)
            {
                // With a rig, her skin renderer is reused. Reading .material gives this renderer
                // its own material instance to tint.
                bodyRenderer = donor.Skin;
                bodyRenderer.shadowCastingMode = ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
                material = bodyRenderer.material;
            }
            else
            {
                // Without a rig, a child object carries the mesh at her feet. The child is kept as
                // bodyRoot even if the mesh is missing, but then no renderer is made and Look
                // stops before drawing.
                Mesh mesh = Models.Mesh("ghost");
                var shape = new GameObject("ITD_WraithBody");
                shape.transform.SetParent(transform, false);
                shape.transform.localPosition = new Vector3(0f, modelBottom, 0f);
                shape.transform.localScale = Vector3.one * modelScale;
                shape.transform.localRotation = Quaternion.Euler(0f, FrontYaw, 0f);
                bodyRoot = shape.transform;
                if (mesh == null) return;
                shape.AddComponent<MeshFilter>().sharedMesh = mesh;
                bodyRenderer = shape.AddComponent<MeshRenderer>();
                bodyRenderer.shadowCastingMode = ShadowCastingMode.Off;
                bodyRenderer.receiveShadows = false;
                material = WraithLook.NewMaterial();
                bodyRenderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Turns off every renderer except hers and the line renderers used for the telegraph and
        /// the hail marks. Update repeats this every 2 s.
        /// </summary>
        private void HideVanilla()
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (r != bodyRenderer && !(r is LineRenderer) && r.enabled) r.enabled = false;
        }

        private void Update()
        {
            // Everything below runs on every client and only reads the ZDO; none of it depends on
            // being the owner.
            if (nview == null || !nview.IsValid() || character == null) return;
            ZDO zdo = nview.GetZDO();
            int ph = zdo.GetInt(PhaseKey, Normal);
            if (Time.time > nextHide)
            {
                nextHide = Time.time + 2f;
                HideVanilla();
            }
            bool dead = character.IsDead();
            // OnPhaseSeen fires once for each phase change this client observes.
            if (ph != seenPhase)
            {
                OnPhaseSeen(ph);
                seenPhase = ph;
            }
            // The health bar is hidden only while the ring is up and she is alive. When hiding
            // turns on, any bar already shown is removed from the HUD.
            bool hideHud = !dead && ph == Phantom;
            if (character.m_hideHud != hideHud)
            {
                character.m_hideHud = hideHud;
                if (hideHud && EnemyHud.instance != null) EnemyHud.instance.RemoveCharacterHud(character);
            }
            // Look takes -1 to mean dead and fades her out. Phantoms is given Normal when she is
            // dead, which clears the decoys.
            Look(dead ? -1 : ph, Age(zdo));
            Phantoms(zdo, dead ? Normal : ph);
            Telegraph(zdo, ph);
            HailLook(zdo, ph);
            WailLook(zdo, ph);
            SkyLook(ph);
        }

        private void FixedUpdate()
        {
            if (nview == null || !nview.IsValid() || character == null || !nview.IsOwner()) return;
            // Only the owner runs the behaviour, at physics rate, and due delayed actions run
            // before the phase step.
            RunLater();
            Think();
        }

        /// <summary>
        /// Returns seconds since the ZDO phase start, using network time so every client agrees.
        /// For example, 15,000,000 ticks later gives 1.5 s. It returns 0 before any phase was begun
        /// or without ZNet.
        /// </summary>
        private static float Age(ZDO zdo)
        {
            long at = zdo.GetLong(TimeKey, 0);
            if (at == 0 || ZNet.instance == null) return 0f;
            return (float)((ZNet.instance.GetTime().Ticks - at) / (double)TimeSpan.TicksPerSecond);
        }
        private void Play(string trigger)
        {
            // Only the owner sets triggers; ZSyncAnimation carries them to the other clients.
            if (zanim == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            zanim.SetTrigger(trigger);
        }

        private void Look(int ph, float age)
        {
            float wantedAlpha = 0.92f, blend = 10f;
            Color wantedTint = WraithLook.Normal;
            float wantedLean = 0f, wantedStretch = 1f;

            switch (ph)
            {
                case -1: wantedAlpha = 0f; blend = 5f; break;                        // dead: gone
                // During an ordinary attack she leans 12 degrees and stretches to 1.18.
                case Normal: if (character.InAttack()) { wantedLean = DashFrom; wantedStretch = 1.18f; } break;
                case Vanish: wantedAlpha = 0f; blend = 7f; break;
                case Away: wantedAlpha = 0f; blend = 7f; break;
                case Pop: wantedAlpha = 0.92f; blend = 7f; break;
                case Charge:
                    {
                        // Squaring t makes the glow build late: halfway through the 1.3 s charge,
                        // the tint is only a quarter of the way to Glow.
                        float t = Mathf.Clamp01(age / ChargeTime);
                        wantedAlpha = 0.95f; wantedTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, t * t);
                        wantedLean = -16f * t; wantedStretch = 1f + 0.18f * t; blend = 8f;
                        break;
                    }
                case Dash: wantedAlpha = 1f; wantedTint = WraithLook.Glow; wantedStretch = 1.4f; blend = DashSpeed; break;
                case Hail:
                    {
                        float t = Mathf.Clamp01(age / HailWind);
                        wantedAlpha = 0.95f; wantedTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, t);
                        wantedLean = -12f * t; wantedStretch = 1f + 0.12f * t; blend = 8f;
                        break;
                    }
                case Wail:
                    {
                        float t = Mathf.Clamp01(age / WailWind);
                        wantedAlpha = 0.95f; wantedTint = Color.Lerp(WraithLook.Normal, WraithLook.Frost, t);
                        wantedLean = 8f * t; wantedStretch = 1f + 0.12f * t; blend = 8f;
                        break;
                    }
                case Sky:
                    {
                        float t = Mathf.Clamp01(age / SkyRise);
                        // The tint goes only 60% of the way to Glow, reached at t = 1.
                        wantedAlpha = 0.95f; wantedTint = Color.Lerp(WraithLook.Normal, WraithLook.Glow, VanishTime * t); blend = 8f;
                        break;
                    }
                case Phantom:
                    // Alpha pulses between 0.42 and 0.58 at 2.4 rad/s and fades in over the first
                    // 0.4 s. Blend 40 makes the eased value follow the pulse closely.
                    wantedAlpha = (0.5f + 0.08f * Mathf.Sin(Time.time * HailBlast)) * Mathf.Clamp01(age / 0.4f);
                    wantedTint = WraithLook.Blue; blend = 40f;
                    break;
            }

            // This easing does not depend on frame rate. With blend 10 at 60 fps, k is about 0.153
            // per frame, so about 63% of the gap closes in 0.1 s.
            float k = 1f - Mathf.Exp(-blend * Time.deltaTime);
            alpha = Mathf.Lerp(alpha, wantedAlpha, k);
            tint = Color.Lerp(tint, wantedTint, k);
            lean = Mathf.Lerp(lean, wantedLean, k);
            stretch = Mathf.Lerp(stretch, wantedStretch, k);

            if (bodyRenderer == null) return;

            // Kept drawn while there is any of her left, and in her own colour, whatever phase she is in.
            bodyRenderer.enabled = alpha > HealPerPhantom;
            // Alpha rides in the material colour. With a rig, this is the skin's own material
            // instance.
            Color mine = tint; mine.a = alpha;
            material.color = mine;
            if (donor != null) PoseArms(ph, age);
            else
            {
                // Her own shape still drifts a little, as she hangs where she was left.
                float drift = 0.07f * Mathf.Sin(Time.time * 1.7f);
                // She drifts up and down by 0.07 m at 1.7 rad/s.
                bodyRoot.localPosition = new Vector3(0f, modelBottom + drift, 0f);
                // With FrontYaw at 0, both factors reduce to a pitch of lean degrees.
                bodyRoot.localRotation = Quaternion.Euler(lean, FrontYaw, 0f) * Quaternion.Euler(0f, FrontYaw, 0f);
                // This stretch keeps volume along the mesh's z. For example, stretch 1.44 scales z
                // by 1.44 and x and y by 1/1.2.
                bodyRoot.localScale = new Vector3(modelScale / Mathf.Sqrt(stretch), modelScale / Mathf.Sqrt(stretch), modelScale * stretch);
            }
        }

        // ------------------------------------------------------------------- how each phase reads
        // Eased across, so the rig moves between what each moment asks of it instead of snapping.
        private void PoseArms(int ph, float age)
        {
            // Each weight runs from 0 to 1 per phase. Any weight a phase does not set eases back
            // to rest.
            float wantRaise = 0f, wantWide = 0f, wantBack = 0f, wantLean = 0f;
            switch (ph)
            {
                case Charge:
                    {
                        float t = Mathf.Clamp01(age / ChargeTime);
                        // The lean reaches 0.7 at the end of the charge.
                        wantBack = 0.85f * t; wantLean = PopTime * t;
                        break;
                    }
                case Dash: wantBack = 1f; wantLean = 1f; break;
                case Hail:
                    {
                        float t = Mathf.SmoothStep(0f, 1f, age / HailWind);
                        // The arms come down after 4.6 s, when the last lance strikes (0.9 + 8 ×
                        // 0.3375 + 1).
                        wantRaise = age > 4.6f ? 0f : t;
                        break;
                    }
                case Wail:
                    {
                        float t = Mathf.SmoothStep(0f, 1f, age / HailWind);
                        wantWide = 0.9f * t; wantRaise = 0.4f * t;
                        break;
                    }
                case Sky:
                    {
                        wantRaise = Mathf.SmoothStep(0f, 1f, age / VanishTime);
                        break;
                    }
                // Her arms stay open at 0.3 while the ring is up.
                case Phantom: wantWide = WailTick; break;
            }
            // Eased at rate 9 per second, in the same form as Look.
            float k = 1f - Mathf.Exp(-9f * Time.deltaTime);
            pRaise = Mathf.Lerp(pRaise, wantRaise, k); pWide = Mathf.Lerp(pWide, wantWide, k);
            pBack = Mathf.Lerp(pBack, wantBack, k); pLean = Mathf.Lerp(pLean, wantLean, k);

            // Raising turns the upper arms by up to 115 degrees one way, and drawing back turns
            // them 75 degrees the other way. Widening gives the right and left arms mirrored
            // angles of 80 degrees.
            donor.Turn("r_arm1", new Vector3(-115f * pRaise + 75f * pBack, 0f, 80f * pWide), 1f);
            donor.Turn("l_arm1", new Vector3(-115f * pRaise + 75f * pBack, 0f, -80f * pWide), 1f);
            donor.Turn("r_arm2", new Vector3(-35f * pRaise, 0f, 0f), 1f);
            donor.Turn("l_arm2", new Vector3(-35f * pRaise, 0f, 0f), 1f);
            donor.Turn("spine2", new Vector3(18f * pLean - 8f * pRaise, 0f, 0f), 1f);
            donor.Turn("head", new Vector3(-14f * pRaise, 0f, 0f), 1f);
        }

        // The sound and effect each phase is announced with, played on every client as it sees the phase.
        private void OnPhaseSeen(int ph)
        {
            // Effects play at chest height, 1.2 m up. Normal, Away, Recover and Pop have no sound.
            Vector3 at = transform.position + Vector3.up * 1.2f;
            switch (ph)
            {
                case Vanish:
                    Fx.Play("vfx_ghost_spawn", at, Quaternion.identity, 3f, 1.4f);
                    Fx.Play("sfx_ghost_idle", at, Quaternion.identity, 3f, 1f); break;
                case Charge:
                    Fx.Play("sfx_ghost_alert", at, Quaternion.identity, 4f, 1f);
                    Fx.Play("sfx_frozenking_charge_start", at, Quaternion.identity, 4f, 0.8f); break;
                case Dash:
                    Fx.Play("sfx_frozenking_charge_whoosh", at, Quaternion.identity, 3f, 1f); break;
                case Phantom:
                    Fx.Play("sfx_frozenking_spirit_summon", at, Quaternion.identity, 4f, 1f); break;
                case Hail:
                    Fx.Play("sfx_ghost_alert", at, Quaternion.identity, 4f, 1f);
                    Fx.Play("sfx_frozenking_spirit_summon", at, Quaternion.identity, 4f, 0.8f); break;
                case Wail:
                    Fx.Play("sfx_dragon_coldbreath_start", at, Quaternion.identity, 4f, 0.9f); break;
                case Sky:
                    Fx.Play("sfx_ghost_alert", at, Quaternion.identity, 4f, 0.9f);
                    Fx.Play("vfx_ghost_spawn", at, Quaternion.identity, 3f, SkyRise); break;
            }
        }

        // ---------------------------------------------------------------- the rise, as seen
        private void SkyLook(int ph)
        {
            // Throttled to every 0.7 s, and drawn only for a local player within 45 m.
            if (ph != Sky || Time.time < nextAfterimage) return;
            nextAfterimage = Time.time + PopTime;
            // Each client draws its own, and only when its player is near enough to see it.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < HailSpirit)
                Fx.Play("vfx_ghost_hit", transform.position + Vector3.up * 1f, Quaternion.identity, 2f, 0.9f);
        }

        private void Telegraph(ZDO zdo, int ph)
        {
            // The line shows through the whole charge, and during the wail's first 0.9 s.
            bool show = ph == Charge || (ph == Wail && Age(zdo) < AwayTime);
            if (!show) { if (telegraph != null) telegraph.enabled = false; return; }

            if (telegraph == null)
            {
                var mark = new GameObject("ITD_WraithTelegraph");
                mark.transform.SetParent(transform, false);
                telegraph = mark.AddComponent<LineRenderer>();
                telegraph.useWorldSpace = true;
                telegraph.positionCount = 2;
                telegraph.numCapVertices = 4;
                telegraph.material = WraithLook.LineMaterial();
                telegraph.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Both ends come from the ZDO, so every client draws exactly what AimDash or StartWail
            // wrote.
            Vector3 from = zdo.GetVec3(FromKey, transform.position), to = zdo.GetVec3(ToKey, transform.position);
            // beat runs from 0 to 1 over the phase's warning. For example, halfway through the
            // charge the width is 0.25 m and the alpha is 0.38.
            float beat = Mathf.Clamp01(Age(zdo) / (ph == Wail ? AwayTime : ChargeTime));
            telegraph.enabled = true;
            telegraph.startWidth = 0.1f + WailTick * beat;
            telegraph.endWidth = telegraph.startWidth * 0.4f;
            Color c = new Color(0.45f, 0.8f, 1f, 0.18f + 0.4f * beat);
            telegraph.startColor = c; telegraph.endColor = new Color(c.r, c.g, c.b, c.a * WailTick);
            telegraph.SetPosition(0, from); telegraph.SetPosition(1, to);
        }

        // --------------------------------------------------------- the ground and the air
        private static float Ground(Vector3 p)
        {
            // The ray is cast down from 3 m above over 10 m. Without a hit, the point keeps its
            // own height, so ground is found only between 3 m above and 7 m below.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, SolidMask)
                ? hit.point.y : p.y;
        }

        // How much air there is over a spot, up to a limit.
        private static float FreeHeight(Vector3 p)
        {
            // Measured from 1 m above the spot, and capped at 20 m.
            return Physics.Raycast(p + Vector3.up * 1f, Vector3.up, out RaycastHit hit, WailFrost, SolidMask)
                ? hit.distance : WailFrost;
        }

        // ----------------------------------------------------- the marks of the hail
        // Each lance's spot is written out from the seed, so every client draws the same ones.
        internal static Vector3 LanceSpot(Vector3 centre, int seed, int i)
        {
            // The same seed and index give the same numbers on every client. seed*31 + i*7919
            // gives each lance its own sequence.
            System.Random rand = new System.Random(seed * 31 + i * 7919);
            float a = (float)(rand.NextDouble() * Math.PI * 2.0);
            // The first three land close to the centre and the rest inside the ring.
            float d = (i < 3 ? 1.2f : 6f) * Mathf.Sqrt((float)rand.NextDouble());
            Vector3 s = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
            s.y = Ground(s);
            return s;
        }

        // Each lands a fraction of a second after the last, so they reach along the ring rather
        // than all together.
        internal static float LanceTime(int i) { return 0.9f + i * 0.3375f; }
        /// <summary>
        /// Makes a hidden closed line with the given number of points. It is parented to her but
        /// drawn in world space, so it stays put as she moves.
        /// </summary>
        private static LineRenderer Loop(Transform parent, int segments, float width)
        {
            var mark = new GameObject("ITD_WraithMark");
            mark.transform.SetParent(parent, false);
            var lr = mark.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.loop = true; lr.positionCount = segments;
            lr.startWidth = lr.endWidth = width;
            lr.material = WraithLook.LineMaterial();        // the same one the telegraph uses
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.enabled = false;
            return lr;
        }

        private static void Circle(LineRenderer lr, Vector3 at, float radius)
        {
            // Spaces the points evenly around the circle, 0.12 m above the centre point.
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                lr.SetPosition(i, at + new Vector3(Mathf.Cos(a), 0.12f, Mathf.Sin(a)) * radius);
            }
        }
        private void HailLook(ZDO zdo, int ph)
        {
            // Outside the hail, the marks are removed and lancesFor is reset, so the next hail
            // rebuilds them.
            if (ph != Hail)
            {
                if (lances.Count > 0) ClearLances();
                lancesFor = 0; return;
            }
            long at = zdo.GetLong(TimeKey, 0L);
            // A new TimeKey means a new hail, so the marks are rebuilt from the ZDO's centre and
            // seed.
            if (lancesFor != at)
            {
                ClearLances(); lancesFor = at;
                Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
                int seed = zdo.GetInt(SeedKey, 1);
                for (int i = 0; i < HailLances; i++)
                {
                    // Each lance strikes one second after its LanceTime. For example, lance 0
                    // strikes at 1.9 s and lance 8 at 4.6 s.
                    Lance l = new Lance { At = LanceSpot(centre, seed, i), Strike = LanceTime(i) + HailWarn };
                    l.Ring = Loop(transform, 28, 0.1f);
                    l.Fill = Loop(transform, 28, 0.08f);
                    lances.Add(l);
                }
            }
            // This is network age. The owner's HailStep times its blasts from Time.time since
            // Begin instead.
            float dirt = Age(zdo);
            foreach (Lance l in lances)
            {
                // f is how much of the one-second warning has passed: below 0 before it starts, 1
                // or more at the strike. For example, lance 0 at age 1.4 has f = (1.4 − 0.9) / 1 =
                // 0.5.
                float f = (dirt - (l.Strike - HailWarn)) / HailWarn;
                bool popping = dirt >= l.Strike && dirt < l.Strike + HailLinger;
                if (f < 0f || f >= 1f)
                {
                    // Before its moment the fill grows from the centre to fill the ring, and the
                    // strike is heard once when it does - so the mark is the moment, not a guess at it.
                    l.Fill.enabled = false;
                    if (f >= 1f && !l.Struck) { l.Struck = true; Strike(l); }
                    // For one second after the strike, the ring's alpha fades from 0.65 to 0.15.
                    if (popping) { float r = 1f - (dirt - l.Strike) / HailLinger; Color c = new Color(0.55f, 0.85f, 1f, 0.15f + 0.5f * r); l.Ring.enabled = true; l.Ring.startColor = c; l.Ring.endColor = c; Circle(l.Ring, l.At, HailBlast); }
                    else l.Ring.enabled = false;
                    continue;
                }
                // During the warning, alpha rises from 0.3 to 0.8 and the fill's radius grows from
                // 0 to 2.4 m.
                Color cc = new Color(0.45f, 0.8f, 1f, WailTick + 0.5f * f);
                l.Ring.enabled = true; l.Ring.startColor = cc; l.Ring.endColor = cc; Circle(l.Ring, l.At, HailBlast);
                l.Fill.enabled = true; l.Fill.startColor = cc; l.Fill.endColor = cc; Circle(l.Fill, l.At, HailBlast * f);
            }
        }
        private void Strike(Lance l)
        {
            // This only plays a sound; the owner's Blast does the damage.
            Fx.Play("sfx_frozenking_spikerain_explosion", l.At, Quaternion.identity, 3f, PopTime);
        }

        private void ClearLances()
        {
            // Destroys both line objects of each mark before the list is emptied.
            foreach (Lance l in lances) { if (l.Ring != null) Destroy(l.Ring.gameObject); if (l.Fill != null) Destroy(l.Fill.gameObject); }
            lances.Clear();
        }
        internal static Vector3 WailDirection(float degrees)
        {
            // 0 degrees points along +x and angles turn toward +z, which matches the Atan2(z, x)
            // in StartWail.
            float r = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(r), 0f, Mathf.Sin(r));
        }
        private void WailLook(ZDO zdo, int ph)
        {
            float age = ph == Wail ? Age(zdo) : 0f;
            // The breath shows from 0.9 s to 5.9 s, the same window in which WailStep deals
            // damage.
            bool on = ph == Wail && age >= HailWind && age < HailWind + WailTime;
            if (!on) { if (breath != null) { Destroy(breath); breath = null; } return; }
            // Uses the same angle formula as WailStep, read from the ZDO, so each client's breath
            // turns in step with the owner's cone.
            Vector3 aim = WailDirection(zdo.GetFloat(WailAngleKey, 0f) + zdo.GetInt(WailSignKey, 1) * WailSpeed * (age - HailWind));
            Vector3 root = transform.position + Vector3.up * 1.3f + aim * 0.9f;
            // Created once with a lifetime one second longer than the sweep, then moved and turned
            // every frame.
            if (breath == null) breath = Fx.Play("vfx_dragon_coldbreath", root, Quaternion.LookRotation(aim), WailTime + 1f, 0.8f);
            if (breath != null) { breath.transform.position = root; breath.transform.rotation = Quaternion.LookRotation(aim); }
        }

        // Fifteen spots around the centre: one is hers, the rest are her decoys.
        internal static List<Vector3> Spots(Vector3 centre, int seed)
        {
            var spots = new List<Vector3>();
            var rand = new System.Random(seed * 17 + 3);
            // Spot i is the i-th accepted draw. Clients agree on which spot is real only if each
            // accepts and rejects the same draws.
            int tries = 0;
            while (spots.Count < Copies && tries++ < 700)
            {
                float a = (float)(rand.NextDouble() * Math.PI * 2.0);
                // Spots lie between 3.5 and 13 m from the centre, spread evenly by area.
                float d = 3.5f + 9.5f * Mathf.Sqrt((float)rand.NextDouble());
                Vector3 spot = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                // Set 0.35 m over the ground, the same as Hover.
                spot.y = Ground(spot) + 0.35f;
                bool clear = true;
                // 6.76 is 2.6 squared, so spots stay at least 2.6 m apart.
                foreach (Vector3 taken in spots) if ((taken - spot).sqrMagnitude < 6.76f) { clear = false; break; }
                if (!clear) continue;
                // Not inside a wall, and with nothing between the spot and the centre.
                if (Physics.CheckSphere(spot + Vector3.up * 1.2f, 0.6f, SolidMask)) continue;
                // After 500 tries, a clear line to the centre is no longer required.
                if (tries < 500 && Physics.Linecast(centre + Vector3.up * 1.2f, spot + Vector3.up * 1.2f, SolidMask)) continue;
                spots.Add(spot);
            }
            // Any spots still missing are laid out on a fixed spiral around the centre.
            for (int i = spots.Count; i < Copies; i++)
            {
                // 2.399 rad is about 137.5 degrees, so successive spots turn well apart. The
                // distance cycles through 3.5, 5.7, 7.9 and 10.1 m, and these spots skip the
                // spacing and wall checks.
                float a = i * 2.399f;
                Vector3 spot = centre + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (3.5f + (i % 4) * 2.2f);
                spot.y = Ground(spot) + 0.35f;
                spots.Add(spot);
            }
            return spots;
        }


        private void Phantoms(ZDO zdo, int ph)
        {
            long at = zdo.GetLong(TimeKey, 0);
            if (ph != Phantom)
            {
                // When the ring ends in Pop, the remaining decoys vanish with their effect. In any
                // other phase they are simply removed.
                if (decoys.Count > 0) ClearDecoys(ph == Pop);
                builtFor = 0; return;
            }
            // Built once per phantom ring, from the seed the owner drew.
            if (builtFor != at)
            {
                ClearDecoys(false);
                builtFor = at;
                Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
                // real is the index the owner chose. That spot gets no decoy, leaving 14.
                int seed = zdo.GetInt(SeedKey, 1), real = zdo.GetInt(RealKey, 0);
                List<Vector3> spots = Spots(centre, seed);
                for (int i = 0; i < Copies; i++)
                {
                    if (i == real) continue;        // that spot is hers
                    // Each decoy takes her collider's world radius and height, or 0.5 m and 2.4 m
                    // without a collider.
                    WraithDecoy d = WraithDecoy.Make(this, i, spots[i], centre,
                        capsule != null ? capsule.radius * transform.lossyScale.y : 0.5f,
                        capsule != null ? capsule.height * transform.lossyScale.y : HailBlast);
                    decoys.Add(d);
                }
            }
            // Whichever ones have been struck since. Idempotent, so it can be done every frame here
            // rather than chased with an RPC.
            int done = zdo.GetInt(MaskKey, 0);
            // Bit i of the mask set means decoy i was struck.
            foreach (WraithDecoy d in decoys) if (d != null && (done & (1 << d.Index)) != 0 && !d.Gone) d.Vanish();
        }

        private void ClearDecoys(bool withEffect)
        {
            foreach (WraithDecoy d in decoys)
            {
                if (d == null) continue;
                // Null entries are skipped, and the list is emptied either way.
                if (withEffect && !d.Gone) d.Vanish(); else d.Remove();
            }
            decoys.Clear();
        }

        private void OnDestroy()
        {
            // Leaves Active first, so the patches stop finding this instance. The HUD flag is then
            // restored.
            Active.Remove(this);
            ClearDecoys(false);
            ClearLances();
            if (character != null) character.m_hideHud = false;
        }

        // ------------------------------ the answer

        internal void PhantomStruck(int index)
        {
            // Called from a decoy on any client. The RPC carries the hit to the owner, where
            // RpcDecoy decides.
            if (nview == null || !nview.IsValid()) return;
            nview.InvokeRPC(DecoyRpc, index);
        }
        private void RpcDecoy(long sender, int index)
        {
            // Each check fails quietly. Only the owner counts hits, only during the ring, and only
            // for an in-range decoy index that is not hers and was not struck before, so a repeat
            // or late hit heals nothing.
            if (!nview.IsOwner() || phase != Phantom || index < 0 || index >= Copies || index == realIndex || (mask & (1 << index)) != 0 || character.IsDead()) return;
            mask |= 1 << index;
            // Written to the ZDO so every client's Phantoms removes that decoy.
            nview.GetZDO().Set(MaskKey, mask);
            // Heals 2% of max health per decoy; for example, 5000 max health heals 100.
            character.Heal(character.GetMaxHealth() * HealPerPhantom, true);
        }

        // ------------------------------------------------------------------ the phases
        private void Begin(int p)
        {
            // Every phase change goes through here, so the ZDO phase and its start time always
            // change together.
            phase = p;
            phaseStart = Time.time;
            ZDO zdo = nview.GetZDO();
            zdo.Set(PhaseKey, p);
            // Stores network ticks so Age agrees across clients; stores 1 when there is no ZNet.
            zdo.Set(TimeKey, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 1L);
            // Her collider is a trigger only during the dash, so she passes through whatever she
            // hits. Every other Begin turns it back.
            if (capsule != null) capsule.isTrigger = p == Dash;
            if (p == Normal && currentVelocity != null) currentVelocity.SetValue(character, Vector3.zero);
            // Each return to Normal waits 2.5 s before the next attack.
            if (p == Normal) nextAny = Time.time + 2.5f;
        }
        private Character Target()
        {
            // Uses the AI's target, or else the nearest player within 28 m. Returns null if
            // neither is alive.
            Character t = ai != null ? ai.GetTargetCreature() : null;
            if (t == null || t.IsDead()) t = Player.GetClosestPlayer(transform.position, WailHalf);
            return t != null && !t.IsDead() ? t : null;
        }
        private void Hold()
        {
            // Stops all motion and turns off gravity, so she hangs in place; gravity is not turned
            // back on here.
            body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.useGravity = false;
            if (character != null) character.SetMoveDir(Vector3.zero);
        }


        private void Think()
        {
            if (character.IsDead())
            {
                // On death, queued actions such as lingering blasts are dropped. The phase is
                // reset directly, without Begin, so the time key is left as it was.
                later.Clear();
                if (phase != Normal) { phase = Normal; nview.GetZDO().Set(PhaseKey, Normal); if (capsule != null) capsule.isTrigger = false; }
                return;
            }
            int synced = nview.GetZDO().GetInt(PhaseKey, Normal);
            // If her own phase is Normal but the ZDO holds another one, such as after she changed
            // owner, the ZDO is brought back to Normal.
            if (phase == Normal && synced != Normal) Begin(Normal);
            // The owner's phase age, from Time.time.
            float age = Time.time - phaseStart;
            Character target = Target();

            switch (phase)
            {
                case Normal:
                    if (target == null) return;
                    // On first sight of a target, every cooldown is set: the first attack waits 2
                    // s, the dash 7 s, hail 9, rise 14, wail 18 and the ring 22.
                    if (nextDash < 0f) { float n = Time.time; nextDash = n + 7f; nextHail = n + 9f; nextWail = n + 18f; nextPhantom = n + 22f; nextSky = n + 14f; nextAny = n + 2f; }
                    if (character.InAttack() || Time.time < nextAny) break;
                    float gap = Vector3.Distance(transform.position, target.transform.position);
                    // The priority is ring, rise, wail, dash, then hail. The rise returns false
                    // when its checks fail, which lets the next attack try in the same step.
                    if (Time.time > nextPhantom && StartPhantom(target)) break;
                    if (Time.time > nextSky && gap < 30f && StartSky(target)) break;
                    if (Time.time > nextWail && gap < 8f) { StartWail(target); break; }
                    if (Time.time > nextDash)
                    {
                        // A dash needs a distance of 3 to 32 m. Otherwise it is retried in 2 s,
                        // and the hail may still start in this step.
                        if (gap > 3f && gap < 32f) { Begin(Vanish); break; }
                        nextDash = Time.time + 2f;
                    }
                    if (Time.time > nextHail && gap < 30f) StartHail(target);
                    break;


                case Vanish:
                    Hold();
                    if (age >= VanishTime)
                    {
                        // With no clear side she gives up the dash and tries again in 4 s.
                        if (!PlaceForDash(target)) { Begin(Normal); nextDash = Time.time + 4f; }
                        else Begin(Away);
                    }
                    break;

                case Away:
                    Hold();
                    if (target != null) FaceDirection(target.transform.position - transform.position);
                    if (age >= AwayTime) Begin(Charge);
                    break;

                case Charge:
                    Hold();
                    if (target != null)
                    {
                        // The aim follows the target until 0.3 s before the dash, then locks.
                        if (age < ChargeTime - 0.3f) AimDash(target);
                        FaceDirection(dashDir);
                    }
                    if (age >= ChargeTime) StartDash();
                    break;

                case Dash:
                    DashStep(age);
                    break;

                case Recover:
                    Hold();
                    if (age >= RecoverTime) Begin(Normal);
                    break;
                case Sky: SkyStep(age, target); break;
                case Hail:
                    Hold();
                    if (target != null) FaceDirection(target.transform.position - transform.position);
                    HailStep(age);
                    break;

                case Wail:
                    WailStep(age);
                    break;

                case Phantom:
                    Hold();
                    FaceDirection(ringCentre - transform.position);
                    // The ring ends on its own after 25 s if nobody hits her.
                    if (age >= PhantomTime) EndPhantom();
                    break;

                case Pop:
                    Hold();
                    if (age >= PopTime)
                    {
                        Begin(Normal);
                        // The next ring comes 35 to 45 s later, and the next dash within 6 s at
                        // the latest.
                        nextPhantom = Time.time + UnityEngine.Random.Range(35f, 45f);
                        nextDash = Math.Min(nextDash, Time.time + 6f);
                    }
                    break;
            }
        }

        void FaceDirection(Vector3 dir)
        {
            // Turns 20% of the remaining angle per call, so the turn speed depends on how often it
            // is called. For example, after 10 calls about 89% of the angle is covered.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            Quaternion q = Quaternion.LookRotation(dir.normalized, Vector3.up);
            SetRotation(Quaternion.Slerp(transform.rotation, q, 0.2f));
        }
        private void SetRotation(Quaternion q)
        {
            // Sets the Rigidbody's rotation as well, so the body and the transform agree.
            transform.rotation = q;
            if (body != null) body.rotation = q;
        }

        // She is placed a dash's length from her target, on a side with a clear run to it and a
        // little room behind her; if no side is clear, there is no dash.
        private bool PlaceForDash(Character target)
        {
            if (target == null) return false;
            Vector3 aim = target.transform.position + Vector3.up * 0.35f;
            float start = UnityEngine.Random.Range(0f, 360f);
            // Tries twelve sides 30 degrees apart, from a random start, until one passes.
            for (int i = 0; i < 12; i++)
            {
                float a = (start + i * 30f) * Mathf.Deg2Rad;
                Vector3 side = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 from = aim + Vector3.up * 1f;
                // The outward cast covers the 12 m run plus the 0.7 m sphere. The opposite cast,
                // beyond the target, covers the 3 m she carries on past it.
                if (Physics.SphereCast(from, 0.7f, side, out RaycastHit hit, 12.7f, SolidMask)) continue;
                if (Physics.SphereCast(from, 0.7f, -side, out hit, 3.7f, SolidMask)) continue;
                // She is placed 12 m out, at the target's height plus 0.35 m, and the dash is
                // aimed from there.
                Vector3 spot = aim + side * DashFrom;
                body.position = spot;
                transform.position = spot;
                Hold();
                dashFrom = spot;
                AimDash(target);
                return true;
            }
            return false;
        }

        // She is aimed a little past where she is going, so she travels through rather than
        // stopping on them.
        private void AimDash(Character target)
        {
            Vector3 aim = target.transform.position + Vector3.up * 0.35f;
            Vector3 d = aim - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = transform.forward;
            dashDir = d.normalized; dashFrom = transform.position;
            // The end point stays at her height, 3 m past the target. For example, starting 12 m
            // out gives a 15 m dash, half a second at 30 m/s.
            dashTo = new Vector3(aim.x, dashFrom.y, aim.z) + dashDir * DashPast;
            ZDO zdo = nview.GetZDO();
            // Written to the ZDO for the telegraph on every client.
            zdo.Set(FromKey, dashFrom); zdo.Set(ToKey, dashTo);
        }

        private void StartDash()
        {
            // Measured from where she is NOW, not where she charged from - she may have been pushed.
            dashFrom = transform.position;
            dashLength = Vector3.Distance(dashFrom, dashTo);
            dashDir = (dashTo - dashFrom).normalized;
            dashTravelled = 0f; dashLast = transform.position; struck.Clear();
            Begin(Dash);
            // The owner sets the trigger, and ZSyncAnimation plays it on the others.
            Play("attack");
        }

        // Driven at a steady speed every step, striking whatever lies along the way since the last one.
        private void DashStep(float t)
        {
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            // Velocity is set again every step, keeping her at 30 m/s along the line.
            body.linearVelocity = dashDir * DashSpeed;
            SetRotation(Quaternion.LookRotation(new Vector3(dashDir.x, 0f, dashDir.z).sqrMagnitude > 0.01f ? new Vector3(dashDir.x, 0f, dashDir.z) : transform.forward, Vector3.up));

            Vector3 now = transform.position;
            // Sweeps the whole path since the last step, so the sweep covers the ground between
            // physics positions too.
            Strike(dashLast, now);
            dashTravelled += (now - dashLast).magnitude;
            dashLast = now;

            // Left behind her as she travels, so the motion has a shape to it.
            if (Time.time >= nextAfterimage) { nextAfterimage = Time.time + 0.07f; Vfx.Everywhere(nview, "vfx_ghost_spawn", now + Vector3.up * 1f, 0.55f); }

            // The dash ends on reaching its length, or after its expected time plus 0.6 s. For
            // example, a 15 m dash ends by 1.1 s at the latest.
            if (dashTravelled >= dashLength || t > dashLength / DashSpeed + VanishTime)
            {
                Hold();
                // The next dash comes 12 to 16 s later.
                nextDash = Time.time + UnityEngine.Random.Range(DashFrom, 16f);
                Begin(Recover);
            }
        }

        private void Strike(Vector3 from, Vector3 to)
        {
            foreach (Collider c in Physics.OverlapCapsule(from, to, DashRadius, CharacterMask))
            {
                Character hit = c.GetComponentInParent<Character>();
                // Skips herself, the dead and non-enemies. struck.Add returns false for a
                // character already hit in this dash.
                if (hit == null || hit == character || hit.IsDead() || !BaseAI.IsEnemy(character, hit) || !struck.Add(hit)) continue;
                var data = new HitData();
                data.m_damage.m_pierce = DashDamagePierce;
                data.m_damage.m_spirit = DashDamageSpirit;
                data.m_point = hit.GetCenterPoint();
                data.m_dir = dashDir;
                data.m_pushForce = DashPush;
                data.m_staggerMultiplier = 1f;
                data.m_dodgeable = true; data.m_blockable = false;   // dodged, not blocked
                data.SetAttacker(character);
                hit.Damage(data);
            }
        }

        // --------------------------------------------------------------------- the hail
        private void StartHail(Character target)
        {
            // The hail's cooldown is 10 to 14 s. The centre is the target's position now, and the
            // seed is shared so clients draw the same marks.
            nextHail = Time.time + UnityEngine.Random.Range(10f, 14f);
            ZDO zdo = nview.GetZDO();
            Vector3 centre = target.transform.position;
            zdo.Set(CentreKey, centre); zdo.Set(SeedKey, UnityEngine.Random.Range(1, 100000));
            // Resets the per-lance bit masks for the nine lances.
            hailDone = 0; hailSpiked = 0;
            Hold();
            Begin(Hail);
        }

        // A falling spike is dropped from as high as the air over the spot allows, and the time it
        // takes to land is returned so it can be sent early enough to arrive on its mark.
        private float DropSpike(Vector3 spot)
        {
            ZNetScene zns = ZNetScene.instance;
            GameObject prefab = zns != null ? zns.GetPrefab("projectile_spikes_frozenking") : null;
            // The height is the headroom less 0.6 m, kept between 3 and 13 m.
            float height = Mathf.Clamp(FreeHeight(spot) - 0.6f, 3f, 13f);
            // Solves height = 8t + 7.5t² for t, which is a start speed of 8 m/s downward gaining
            // 15 m/s². For example, 3 m gives 0.29 s and 13 m gives 0.89 s.
            float fall = (-8f + Mathf.Sqrt(64f + 30f * height)) / 15f;
            // Without the prefab, only the fall time is returned.
            if (prefab == null) return fall;
            Vector3 from = spot + Vector3.up * height;
            Vector3 velocity = Vector3.down * 8f;
            GameObject spike = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(velocity));
            var data = new HitData { m_blockable = false, m_dodgeable = true, m_ranged = true, m_hitType = HitData.HitType.EnemyHit, m_statusEffectHash = 0 };
            data.SetAttacker(character);
            Projectile projectile = spike.GetComponent<Projectile>();
            // Setup gives the spike its owner, velocity and hit data.
            if (projectile != null) projectile.Setup(character, velocity, -1f, data, null, null);
            return fall;
        }

        private void HailStep(float t)
        {
            ZDO zdo = nview.GetZDO();
            Vector3 centre = zdo.GetVec3(CentreKey, transform.position);
            int seed = zdo.GetInt(SeedKey, 1);
            // For each lance on every step, its spike is sent early enough to land on time, then
            // one blast is dealt at its strike time.
            for (int i = 0; i < HailLances; i++)
            {
                float strike = LanceTime(i) + HailWarn;
                Vector3 spot = LanceSpot(centre, seed, i);
                if ((hailSpiked & (1 << i)) == 0)
                {
                    // Repeats DropSpike's fall time here to decide when to send the spike.
                    float height = Mathf.Clamp(FreeHeight(spot) - 0.6f, 3f, 13f);
                    float fall = (-8f + Mathf.Sqrt(64f + 30f * height)) / 15f;
                    // For example, lance 0 strikes at 1.9 s; with 13 m of headroom its spike goes
                    // at about 1.01 s.
                    if (t >= strike - fall)
                    {
                        hailSpiked |= 1 << i;
                        DropSpike(spot);
                    }
                }
                if ((hailDone & (1 << i)) != 0 || t < strike) continue;
                hailDone |= 1 << i;
                // The full blast has a 2.4 m radius and deals 45 spirit and 15 pierce with push
                // 40.
                Blast(spot, HailBlast, HailSpirit, HailPierce, 0f, 40f);
                // The cold lingers on the spot for a second after, at a share of the blast.
                for (float l = HailTick; l <= 1.01f; l += HailTick)
                {
                    // Copied on each pass so each closure keeps its own spot. Ticks at 0.33, 0.66
                    // and 0.99 s deal 35% of the blast: 15.75 spirit and 5.25 pierce.
                    Vector3 at = spot;
                    After(l, () => Blast(at, HailBlast, HailSpirit * HailLingerShare, HailPierce * HailLingerShare, 0f, 6f));
                }
            }
            // 5.9 s is the last strike at 4.6 s plus its lingering second, with a little to spare.
            if (t >= 5.9f) Begin(Recover);
        }

        // A blast is decided here, against players, by geometry.
        private void Blast(Vector3 at, float radius, float spirit, float pierce, float frost, float push)
        {
            // Only players are hurt. The test is a cylinder: within the radius across, and no more
            // than 2.5 m up or down.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 d = p.transform.position - at;
                if (Mathf.Abs(d.y) > 2.5f || new Vector2(d.x, d.z).magnitude > radius) continue;
                var data = new HitData();
                data.m_damage.m_spirit = spirit; data.m_damage.m_pierce = pierce; data.m_damage.m_frost = frost;
                data.m_point = p.GetCenterPoint();
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                // A player right on the centre is pushed along her facing.
                data.m_dir = flat.sqrMagnitude > 0.001f ? flat.normalized : transform.forward;
                data.m_pushForce = push; data.m_staggerMultiplier = 1f;
                data.m_dodgeable = true; data.m_blockable = false;
                data.SetAttacker(character);
                p.Damage(data);
            }
        }

        // -------------------------------------------------------------------- the wail
        private void StartWail(Character target)
        {
            // The wail's cooldown is 20 to 26 s. The sweep starts pointed at the target and turns
            // either way at random.
            nextWail = Time.time + UnityEngine.Random.Range(20f, 26f);
            Vector3 d = target.transform.position - transform.position; d.y = 0f;
            wailAngle = Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            wailSign = UnityEngine.Random.value < 0.5f ? -1 : 1;
            wailNextTick = 0f;
            ZDO zdo = nview.GetZDO();
            zdo.Set(WailAngleKey, wailAngle); zdo.Set(WailSignKey, wailSign);
            zdo.Set(FromKey, transform.position);
            // The telegraph shows the starting line, 9 m long.
            zdo.Set(ToKey, transform.position + WailDirection(wailAngle) * WailRange);
            Hold();
            Begin(Wail);
        }
        private void WailStep(float t)
        {
            Hold();
            // She does not turn during the 0.9 s wind-up. For example, at t = 2.9 she faces 110
            // degrees from the start.
            float now = wailAngle + wailSign * WailSpeed * Mathf.Max(0f, t - HailWind);
            Vector3 aim = WailDirection(now);
            SetRotation(Quaternion.LookRotation(aim, Vector3.up));
            if (t >= HailWind + WailTime) { Begin(Recover); return; }
            // Damage ticks every 0.3 s once the wind-up is over.
            if (t < HailWind || Time.time < wailNextTick) return;
            wailNextTick = Time.time + WailTick;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || !BaseAI.IsEnemy(character, p)) continue;
                Vector3 off = p.transform.position - transform.position;
                if (Mathf.Abs(off.y) > 3f) continue;
                Vector3 flat = new Vector3(off.x, 0f, off.z);
                // A player is hit within 9 m and within 28 degrees of her line, a 56-degree cone.
                if (flat.magnitude > WailRange || Vector3.Angle(aim, flat) > WailHalf) continue;
                var data = new HitData();
                data.m_damage.m_frost = WailFrost; data.m_point = p.GetCenterPoint();
                // The wail deals no stagger and only a light push.
                data.m_dir = flat.normalized; data.m_pushForce = 8f; data.m_staggerMultiplier = 0f;
                data.m_dodgeable = true; data.m_blockable = false;
                data.SetAttacker(character);
                p.Damage(data);
            }
        }

        // ------------------------------------------------------- the sky-raisers
        private bool StartSky(Character target)
        {
            ZNetScene z = ZNetScene.instance;
            // Without the skeleton prefab, the rise is retried in 60 s.
            if (z == null || z.GetPrefab("ITD_SkeletonSword") == null) { nextSky = Time.time + 60f; return false; }
            float height = FreeHeight(target.transform.position);
            // Needs 7.5 m of headroom over the target, or the rise is retried in 12 s.
            if (height < 7.5f) { nextSky = Time.time + DashFrom; return false; }
            // Not while several of her skeletons are still standing near the target.
            int standing = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && c.name.StartsWith("ITD_Skeleton", StringComparison.Ordinal) && Vector3.Distance(c.transform.position, target.transform.position) < 60f) standing++;
            // Four or more living ITD_Skeleton characters within 60 m of the target postpone the
            // rise by 10 s.
            if (standing >= 4) { nextSky = Time.time + 10f; return false; }
            // She rises 10 to 15 m, but always stays 1.6 m under whatever is overhead.
            skyHeight = Mathf.Min(UnityEngine.Random.Range(10f, 15f), height - 1.6f);
            skyCalled = false;
            nextSky = Time.time + UnityEngine.Random.Range(34f, 44f);
            Hold();
            Begin(Sky);
            return true;
        }

        // She rises over her target and calls the skeletons down, then comes back down beside it.
        private void SkyStep(float t, Character target)
        {
            body.useGravity = false;
            body.angularVelocity = Vector3.zero;
            Vector3 at = target != null ? target.transform.position : transform.position;
            // She rises and holds over the target until 6.1 s, then comes down.
            if (t < 6.1f)
            {
                Vector3 above = new Vector3(at.x, at.y + skyHeight, at.z);
                Vector3 step = above - transform.position;
                // Speed is 3 per metre of distance plus 1, up to 14 m/s, so she slows as she
                // arrives.
                float up = Mathf.Min(14f, step.magnitude * 3f + 1f);
                body.linearVelocity = step.sqrMagnitude > 0.05f ? step.normalized * up : Vector3.zero;
                if (target != null) FaceDirection(at - transform.position);
                // The skeletons are called once, at 1 s.
                if (!skyCalled && t >= SkyCall) { skyCalled = true; CallSkeletons(target); Play("attack"); }
            }
            else
            {
                // Down to a spot a few metres from the target, on the side she is on.
                Vector3 away = transform.position - new Vector3(at.x, transform.position.y, at.z);
                away.y = 0f;
                // If she is right over the target, she comes down behind the way it faces.
                if (away.sqrMagnitude < 0.5f) away = -(target != null ? target.transform.forward : transform.forward);
                // The goal is 3.5 m out on her side of the target, 1.25 m up.
                Vector3 goal = at + away.normalized * 3.5f + Vector3.up * 1.25f;
                Vector3 step = goal - transform.position;
                // The descent ends within 1.4 m of the goal, or at 8.1 s however far she still is.
                if (step.magnitude < 1.4f || t > 8.1f) { Hold(); Begin(Recover); }
                else
                {
                    // For example, 6 m away gives 6 / 1.2 × 1.4 + 3 = 10 m/s, capped at 16.
                    body.linearVelocity = step.normalized * Mathf.Min(16f, step.magnitude / SkyDown * 1.4f + 3f);
                    if (target != null) FaceDirection(at - transform.position);
                }
            }
        }

        // Around her target, swords close and archers further out, each facing it.
        private void CallSkeletons(Character target)
        {
            ZNetScene z = ZNetScene.instance; if (z == null || target == null) return;
            // Three swords and two archers.
            string[] plan = { "ITD_SkeletonSword", "ITD_SkeletonSword", "ITD_SkeletonSword", "ITD_SkeletonArcher", "ITD_SkeletonArcher" };
            float start = UnityEngine.Random.Range(0f, 360f);
            int made = 0;
            for (int i = 0; i < plan.Length; i++)
            {
                GameObject prefab = z.GetPrefab(plan[i]);
                if (prefab == null) continue;
                // Find ground that is not inside a solid; if none is found, this one is skipped.
                Vector3 spot = target.transform.position;
                bool found = false;
                for (int k = 0; k < 8 && !found; k++)
                {
                    // Slots are 72 degrees apart from a random start, and each retry turns 25
                    // degrees further.
                    float a = (start + i * 72f + k * PhantomTime) * Mathf.Deg2Rad;
                    float d = plan[i] == "ITD_SkeletonArcher" ? UnityEngine.Random.Range(6f, 9f) : UnityEngine.Random.Range(3.5f, 6f);
                    spot = target.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                    spot.y = Ground(spot) + 0.2f;
                    // A spot is accepted when a 0.5 m sphere 1 m above it touches no solid.
                    if (!Physics.CheckSphere(spot + Vector3.up * 1f, 0.5f, SolidMask)) found = true;
                }
                if (!found) continue;
                // Each skeleton is turned to face the target.
                UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(target.transform.position - spot));
                Vfx.Everywhere(nview, "vfx_ghost_spawn", spot + Vector3.up * 0.8f, 1f);
                made++;

            }
            // The log records how many were placed; a skipped prefab or spot counts nothing.
            Host.Log.LogInfo($"IT dung wraith: {made} skeleton(s) called down.");
        }

        // ------------------------------------------------------------------ the phantom ring
        private bool StartPhantom(Character target)
        {
            Vector3 centre = target.transform.position;
            int seed = UnityEngine.Random.Range(1, 100000);
            // Only the owner chooses the real index; clients learn it from the ZDO.
            realIndex = UnityEngine.Random.Range(0, Copies);
            mask = 0;
            // She faces this point throughout the ring.
            ringCentre = centre + Vector3.up * 0.35f;
            List<Vector3> spots = Spots(centre, seed);
            ZDO zdo = nview.GetZDO();
            // The mask is reset in the ZDO so no decoy from the last ring stays marked.
            zdo.Set(CentreKey, centre); zdo.Set(SeedKey, seed); zdo.Set(RealKey, realIndex); zdo.Set(MaskKey, 0);
            // She takes the real spot herself.
            Vector3 real = spots[realIndex];
            body.position = real;
            transform.position = real;
            Hold();
            Begin(Phantom);
            // This always succeeds, so a ring that is due always starts.
            return true;
        }

        private void EndPhantom()
        {
            // Ends the ring; Pop is what makes every client's decoys vanish.
            Hold();
            Begin(Pop);
        }

        // ----------------------------------------------------------------- what counts as a hit
        // Any real hit by a player during the ring, after its first moment, ends it.
        internal void Damaged(HitData hit)
        {
            // Acts only on the owner, only during the ring, and not in its first 0.7 s.
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || phase != Phantom || Time.time - phaseStart < PopTime) return;
            Character by = hit != null ? hit.GetAttacker() : null;
            // Needs a player's hit dealing at least 0.5 total damage; hits from creatures or hits
            // with no damage do not count.
            if (by == null || !by.IsPlayer() || hit.GetTotalDamage() < 0.5f) return;
            EndPhantom();
        }

        // --------------------------------------------------------- for the dev command
        internal static string SpawnAhead(Player player, int level)
        {
            ZNetScene zns = ZNetScene.instance;
            GameObject prefab = zns != null ? zns.GetPrefab("ITD_CryptWarden_Wraith") : null;
            if (prefab == null || player == null) return "The Mire Wraith is not made (the game's Wraith or its trophy is missing).";
            // The level is kept between 1 and 4.
            level = Mathf.Clamp(level, 1, 4);
            Vector3 p = player.transform.position + player.transform.forward * 14f;
            // She appears 14 m ahead, 1.6 m above solid ground found within 50 m, or at the
            // player's height plus 1.6 m if none is found.
            p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 50) ? h + 1.6f : player.transform.position.y + 1.6f;
            // She is turned to face the player.
            GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(-player.transform.forward));
            Character ch = go.GetComponent<Character>();
            if (ch == null) return "Spawned, but it has no Character.";
            int stars = Difficulty.BossStars(level);
            // SetLevel takes the star count plus one.
            if (stars > 0) ch.SetLevel(stars + 1);
            Difficulty.Empower(ch, Difficulty.BossPower(level));
            return $"The Mire Wraith (level {level}, {stars} star(s), power x{Difficulty.BossPower(level):0.00}, health {ch.GetMaxHealth():0}) is 14 m ahead.";
        }

        // ---------------------------------------------------------------- patches
        // While she is in a scripted phase, the engine's own flight and AI leave her alone.
        [HarmonyPatch(typeof(Character), "UpdateFlying")]
        internal static class FlightPatch
        {
            /// <summary>
            /// Skips the engine's flight for her while Scripted is true; every other character
            /// flies as usual.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                foreach (MireWraith w in Active)
                    if (w != null && w.character == __instance) return !w.Scripted;
                return true;
            }
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        internal static class AiPatch
        {
            /// <summary>
            /// Returning false skips UpdateAI, with true given as its result, while she is
            /// scripted.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                foreach (MireWraith w in Active)
                {
                    if (w == null || w.ai != __instance || !w.Scripted) continue;
                    __result = true;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class DamagePatch
        {
            /// <summary>
            /// Runs after every RPC_Damage on this client and hands the hit to Damaged, which
            /// ignores it unless this client owns her. Errors are only logged.
            /// </summary>
            private static void Postfix(Character __instance, HitData hit)
            {
                try
                {
                    foreach (MireWraith w in Active)
                        if (w != null && w.character == __instance) { w.Damaged(hit); break; }
                }
                catch (Exception ex) { Host.Log.LogWarning("IT dung wraith (damage): " + ex.Message); }
            }
        }
    }
}
