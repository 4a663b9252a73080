/*
 * Builds a hand-posed serpent body under a game creature and poses it every frame. Build creates
 * the bone hierarchy from a loaded WyrmModel, skins a copied mesh to it, and adds sphere colliders
 * to the spine bones. Awake then finds those bones by name. Each LateUpdate takes the host's
 * position and smoothed velocity and lays out three pieces: the neck from per-state pitch goals
 * and an attack timer, a tail that trails with a capped bend, and a wave on top. It then orients
 * every vertebra and flaps or folds the wings. A static snapshot lets a new body resume a recent
 * tail pose, and WyrmScriptedMotion suppresses the stock motion update for registered characters.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Quests.Wyrm
{
    /// <summary>
    /// A Bilewyrm body posed by hand: a chain of vertebrae is placed every frame, with the head turned toward the nearest player and the two wings flapping in the air and folding while it plunges.
    /// </summary>
    internal sealed class WyrmBody : MonoBehaviour
    {
        /// <summary>
        /// Read in Awake for the starting state and pitch, and in LateUpdate, where almost every
        /// pose branch splits on it.
        /// </summary>
        public bool Air;
        /// <summary>
        /// Key handed to WyrmModel.Load in Awake to get the bone counts, segment length and radii.
        /// </summary>
        public string Model = "wyrm";
        /// <summary>
        /// How strongly the body sways and undulates. One is a wyrm on the move; zero holds the wave still.
        /// </summary>
        public float Wave = 1f;

        /// <summary>
        /// Swim and Fly are the starting states. Swim, Fly and Roar allow head tracking. Dive and
        /// Rise remove the vertical wave on water. Plunge tucks the wings and hides them once the
        /// head nears the liquid surface.
        /// </summary>
        internal enum Act { Swim, Dive, Rise, Roar, Leap, Fly, Plunge }
        internal Act State;

        /// <summary>
        /// LateUpdate moves the child of the host's "Visual" transform with this name to the snout
        /// every frame.
        /// </summary>
        internal const string MouthName = "IT_WyrmMouth";
        /// <summary>
        /// Radians per second added to the flap phase while flying; at 2π a cycle that is about 1.5
        /// beats per second.
        /// </summary>
        private const float WingBeat = 9.5f;

        private WyrmModel model;
        private Transform host;
        private Character character;
        private Transform[] spine;
        private Transform[] wingL;
        private Transform[] wingR;
        private Transform mouth;
        /// <summary>
        /// Spine positions before the wave is added. Index 0 is the snout, Shoulder is the neck's
        /// base, and higher indices run down the tail. Remember saves this array.
        /// </summary>
        private Vector3[] p;
        /// <summary>
        /// Positions after the sway is added; these are what the bones are actually set to.
        /// </summary>
        private Vector3[] shown;
        private Quaternion[] frame;
        /// <summary>
        /// ready is set once Awake found a host; placed is set after the first LateUpdate has laid
        /// out the tail.
        /// </summary>
        private bool ready;
        private bool placed;
        private Vector3 lastHost;
        /// <summary>
        /// Host velocity, exponentially smoothed from frame-to-frame displacement.
        /// </summary>
        private Vector3 velocity;
        private Vector3 heading = Vector3.forward;
        /// <summary>
        /// Degrees of pitch at the shoulder and at the snout, eased toward the goals chosen per
        /// state.
        /// </summary>
        private float basePitch;
        private float headPitch;
        private float spread;
        private float tuck;
        private float flap;
        private float phase;
        /// <summary>
        /// Starts at 1, so the wings begin hidden and grow in when flying.
        /// </summary>
        private float hide = 1f;
        private float lookYaw;
        private float lookPitch;
        private Vector3 lookAt;
        private bool hasLook;
        private float lookTimer;
        /// <summary>
        /// Slow clock that drives idle bobbing, breathing depth and the look wander.
        /// </summary>
        private float breath;
        /// <summary>
        /// Starts past the whole attack cycle so no strike pose plays at spawn. At 10 s, shift =
        /// 1·(1−1) = 0 and settle = 1·(1−1) = 0.
        /// </summary>
        private float strikeClock = 10f;
        private bool wasAttacking;

        /// <summary>
        /// Shared by all bodies. The −100 start makes Time.time − handTime at least 100, well over
        /// the 8 s resume window, so nothing resumes until Remember runs.
        /// </summary>
        private static Vector3[] handPositions;
        private static float handTime = -100f;

        /// <summary>
        /// Bones are created in model order with their rest transforms. Bind poses are taken from
        /// that rest layout, so the mesh shows its rest shape until posed. The spine bones get
        /// colliders on hitLayer.
        /// </summary>
        internal static WyrmBody Build(GameObject creature, Material material, float hostScale, bool air, int hitLayer, string modelName)
        {
            WyrmModel wyrm = WyrmModel.Load(modelName);
            GameObject root = new GameObject("IT Bilewyrm body");
            root.transform.SetParent(creature.transform, false);
            // Divides out the host's scale so model lengths stay unchanged; a hostScale of 2 gives
            // 0.5.
            root.transform.localScale = Vector3.one / hostScale;
            WyrmBody body = root.AddComponent<WyrmBody>();
            body.Air = air;
            body.Model = modelName;

            int count = wyrm.Names.Length;
            Transform[] bone = new Transform[count];
            for (int i = 0; i < count; i++)
            {
                Transform t = new GameObject(wyrm.Names[i]).transform;
                // A parent's index must come before its children's, because bone[parent] has to
                // exist already; a negative parent hangs from root.
                t.SetParent(wyrm.Parents[i] < 0 ? root.transform : bone[wyrm.Parents[i]], false);
                t.localPosition = wyrm.Position[i];
                t.localRotation = wyrm.Rotation[i];
                bone[i] = t;
            }
            Matrix4x4[] pose = new Matrix4x4[count];
            for (int i = 0; i < count; i++)
            {
                // Each bind pose is the bone's inverse transform relative to root, so a bone left
                // at rest leaves its vertices where the model put them.
                pose[i] = bone[i].worldToLocalMatrix * root.transform.localToWorldMatrix;
            }
            // Works on a copy so that assigning bindposes does not change the mesh WyrmModel.Load
            // returned.
            Mesh mesh = UnityEngine.Object.Instantiate(wyrm.Mesh);
            mesh.name = "IT " + modelName + " body";
            mesh.bindposes = pose;
            SkinnedMeshRenderer skin = root.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bone;
            skin.rootBone = bone[0];
            skin.sharedMaterial = material;
            // The bones are moved far from the renderer's initial bounds each frame, so culling by
            // those bounds could hide the body.
            skin.updateWhenOffscreen = true;
            skin.shadowCastingMode = ShadowCastingMode.On;
            skin.receiveShadows = true;

            // Kinematic and without gravity, so the bone colliders follow the posed bones and
            // physics never moves them.
            Rigidbody body_physics = root.AddComponent<Rigidbody>();
            body_physics.isKinematic = true;
            body_physics.useGravity = false;
            // Spine bones sit at indices 1 through Spine. Radius is scaled by 1.25 with a floor of
            // 0.3, so 0.2 gives 0.25, which becomes 0.3.
            for (int i = 0; i < wyrm.Spine; i++)
            {
                SphereCollider joint = bone[1 + i].gameObject.AddComponent<SphereCollider>();
                joint.radius = Mathf.Max(wyrm.Radius[1 + i] * 1.25f, 0.3f);
                bone[1 + i].gameObject.layer = hitLayer;
            }
            return body;
        }

        private void Awake()
        {
            // Any failure, such as a missing "S" or "WL" bone raising KeyNotFoundException, is
            // logged and leaves ready false, so LateUpdate never poses.
            try
            {
                model = WyrmModel.Load(Model);
                host = transform.parent;
                character = host ? host.GetComponent<Character>() : null;
                Dictionary<string, Transform> named = new Dictionary<string, Transform>();
                // A later transform with the same name overwrites an earlier one in this map.
                foreach (Transform t0 in GetComponentsInChildren<Transform>(true))
                {
                    named[t0.name] = t0;
                }
                int spine = model.Spine;
                this.spine = new Transform[spine];
                for (int i = 0; i < spine; i++)
                {
                    this.spine[i] = named["S" + i];
                }
                wingL = new Transform[model.WingBones];
                wingR = new Transform[model.WingBones];
                for (int k = 0; k < model.WingBones; k++)
                {
                    wingL[k] = named["WL" + k];
                    wingR[k] = named["WR" + k];
                }
                p = new Vector3[spine];
                shown = new Vector3[spine];
                frame = new Quaternion[spine];
                // The mouth is optional; without a "Visual" child or a mouth object nothing is
                // moved there.
                Transform emitters = host ? host.Find("Visual") : null;
                if (emitters)
                {
                    Transform m = emitters.Find(MouthName);
                    if (m)
                    {
                        mouth = m;
                    }
                }
                State = Air ? Act.Fly : Act.Swim;
                basePitch = Air ? 26f : 20f;
                headPitch = Air ? -22f : -6f;
                ready = host;
            }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Bilewyrm body: " + e.Message);
            }
        }

        private void OnDestroy()
        {
            Remember();
        }

        /// <summary>
        /// Saves only after at least one posed frame. Called from OnDestroy, so a body created
        /// within 8 s and 30 m of the last one resumes this tail.
        /// </summary>
        internal void Remember()
        {
            if (ready && placed)
            {
                handPositions = (Vector3[])p.Clone();
                handTime = Time.time;
            }
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, and anything at or
        /// past 1 gives 1.
        /// </summary>
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        private void LateUpdate()
        {
            if (!ready)
            {
                return;
            }
            // Capping dt keeps the rate-based steps stable after a hitch. A zero dt, as when
            // paused, returns early before the velocity divide.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f)
            {
                return;
            }
            int spine = model.Spine;
            int head = model.Shoulder;
            float L = model.Segment;
            Vector3 root = host.position;
            Vector3 up = Vector3.up;

            // The body keeps its own sense of which way it is going, so a host without a flat forward keeps the last heading.
            Vector3 forward = host.forward;
            // Only the flat part of the host's facing counts, so pitching the host does not tilt
            // the body's heading.
            forward.y = 0f;
            if (forward.sqrMagnitude > 0.0001f)
            {
                heading = forward.normalized;
            }
            forward = heading;
            Vector3 right = Vector3.Cross(up, forward);
            // Frame-rate independent smoothing factor; at dt 0.02 it is 1 − e^−0.16 ≈ 0.148.
            float rate = 1f - Mathf.Exp(-dt * 8f);
            // Before the first pose, or after a jump of more than 30 m, velocity restarts at zero
            // so a teleport does not read as huge speed.
            if (!placed || (root - lastHost).sqrMagnitude > 30f * 30f)
            {
                lastHost = root;
                velocity = Vector3.zero;
            }
            velocity = Vector3.Lerp(velocity, (root - lastHost) / dt, rate);
            lastHost = root;

            float speed = velocity.magnitude;
            float seaLevel = Floating.GetLiquidLevel(root, 1f, LiquidType.All);

            // Climbing and diving are judged from how fast the thing is actually going up and down.
            float climb = Air ? Smooth(Mathf.InverseLerp(7f, 15f, Mathf.Abs(velocity.y))) : 0f;
            Vector3 aim = climb > 0f ? Vector3.Slerp(forward, velocity.normalized, climb).normalized : forward;
            Vector3 fwd = aim;
            // fwd × right gives the body's up, perpendicular to the aim direction, which may tilt
            // with the velocity.
            Vector3 side = Vector3.Cross(fwd, right);
            Vector3 up2 = side.normalized;

            // The nearest player within 70 m is sampled every quarter second. If none is found,
            // hasLook turns false and lookAt keeps its old point.
            lookTimer -= dt;
            if (lookTimer <= 0f)
            {
                lookTimer = 0.25f;
                Player target = Player.GetClosestPlayer(root, 70f);
                hasLook = target;
                if (target)
                {
                    lookAt = target.GetCenterPoint();
                }
            }
            // The clock restarts only on the first frame of an attack, not on every frame of one.
            bool swinging = character && character.InAttack();
            if (swinging && !wasAttacking)
            {
                strikeClock = 0f;
            }
            wasAttacking = swinging;
            strikeClock += dt;

            // On an attack the body rears back, strikes forward, holds, and settles again.
            float shiftUp = Air ? 0.35f : 0.3f;
            float shiftDown = 0.12f;
            float holdFor = Air ? 1.1f : 0.35f;
            // shift rises to 1 over shiftUp and falls over 0.12 s, while settle rises as shift
            // falls, holds for holdFor, then fades over 0.5 s. On water, t 0.15 gives shift 0.5,
            // and t 0.42 gives shift 0 and settle 1 until 0.77, fading out by 1.27.
            float shift = Smooth(strikeClock / shiftUp) * (1f - Smooth((strikeClock - shiftUp) / shiftDown));
            float settle = Smooth((strikeClock - shiftUp) / shiftDown) * (1f - Smooth((strikeClock - shiftUp - shiftDown - holdFor) / 0.5f));
            breath += dt * 0.9f;
            float leanFwd = 0f;
            float goalPitch;
            float goalHead;
            switch (State)
            {
                case Act.Dive:
                    goalPitch = -30f; goalHead = -55f;
                    break;
                case Act.Rise:
                    goalPitch = 68f; goalHead = 20f;
                    break;
                case Act.Roar:
                    goalPitch = 74f; goalHead = 28f;
                    break;
                case Act.Leap:
                    goalPitch = 8f; goalHead = -14f;
                    break;
                case Act.Plunge:
                    goalPitch = 4f; goalHead = -6f;
                    break;
                case Act.Fly:
                    goalPitch = Mathf.Lerp(Mathf.Lerp(26f, 58f, shift), 6f, settle);
                    goalHead = Mathf.Lerp(Mathf.Lerp(-22f, 6f, shift), -30f, settle);
                    leanFwd = -0.5f * shift + 0.9f * settle;
                    break;
                default:
                    goalPitch = Mathf.Lerp(Mathf.Lerp(20f + 16f * Mathf.Sin(breath + 1f), 74f, shift), -10f, settle);
                    goalHead = Mathf.Lerp(Mathf.Lerp(-6f, 14f, shift), -34f, settle);
                    leanFwd = -0.7f * shift + 2.4f * settle;
                    break;
            }
            if (Air)
            {
                // A fast climb blends the pose toward a nearly level one, so the body follows its
                // velocity.
                goalPitch = Mathf.Lerp(goalPitch, State == Act.Plunge ? 4f : 8f, climb);
                goalHead = Mathf.Lerp(goalHead, State == Act.Plunge ? -6f : -14f, climb);
            }
            // For two seconds after an attack starts the pose moves at 650°/s, so the rear-back
            // and strike read sharply.
            float poseRate = strikeClock < 2f ? 650f : 160f;
            basePitch = Mathf.MoveTowards(basePitch, goalPitch, dt * poseRate);
            headPitch = Mathf.MoveTowards(headPitch, goalHead, dt * poseRate);

            bool lookable = State == Act.Swim || State == Act.Fly || State == Act.Roar;
            float turnTo = 0f;
            float dipBy = 0f;
            if (lookable && hasLook)
            {
                Vector3 to = lookAt - (root + up * (Air ? 1.6f : 1f));
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                // Tracking needs more than 1 m of flat distance. Yaw is capped at ±80°, and pitch
                // has tighter limits on water, where it is also halved.
                if (flat.sqrMagnitude > 1f)
                {
                    turnTo = Mathf.Clamp(Vector3.SignedAngle(forward, flat, up), -80f, 80f);
                    dipBy = Mathf.Clamp(Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg, Air ? -60f : -15f, Air ? 25f : 20f) * (Air ? 1f : 0.5f);
                }
            }
            if (lookable)
            {
                turnTo += 10f * Mathf.Sin(breath * 0.8f);
                dipBy += 5f * Mathf.Sin(breath * 1.3f + 1f);
            }
            // A fast climb scales the look toward zero, so the head stays on the flight line.
            lookYaw = Mathf.MoveTowards(lookYaw, turnTo * (1f - climb), dt * 150f);
            lookPitch = Mathf.MoveTowards(lookPitch, dipBy * (1f - climb), dt * 120f);

            // ---- The skeleton ----
            p[head] = Vector3.zero;
            // The neck is built from the shoulder out to the snout. Pitch blends from basePitch to
            // headPitch along u^1.6, look pitch grows with u², and yaw grows with Smooth(u), so
            // turning bends mostly near the snout.
            for (int i = head - 1; i >= 0; i--)
            {
                float u = (float)(head - i) / head;
                float a = (basePitch + (headPitch - basePitch) * Smooth(Mathf.Pow(u, 1.6f)) + lookPitch * u * u) * Mathf.Deg2Rad;
                Vector3 dir = fwd * Mathf.Cos(a) + up2 * Mathf.Sin(a);
                p[i] = p[i + 1] + Quaternion.AngleAxis(lookYaw * Smooth(u), up2) * dir * L;
            }
            Vector3 fall = new Vector3(velocity.x, 0f, velocity.z);
            float gliding = fall.magnitude;
            Vector3 spineDir;
            if (Air)
            {
                // In the air the shoulder rides 1.6 m above the host, bobbing with the flap except
                // during a climb, and shifts forward by leanFwd.
                spineDir = root + up * (1.6f + Mathf.Sin(flap - 0.6f) * 0.35f * (1f - climb)) + forward * leanFwd;
            }
            else
            {
                // On water the shoulder shifts so the snout ends up 1.4 m plus leanFwd ahead of
                // the host. Its depth is set below the surface, breathing except during a strike,
                // and never above root.y + 1.1. A radius of 0.65 gives riding 0.25 + 0.2·0.9 =
                // 0.43.
                spineDir = root + forward * (1.4f + leanFwd) - Vector3.Dot(p[0], forward) * forward;
                float riding = 0.25f + Mathf.Max(0f, model.Radius[1 + head] - 0.45f) * 0.9f;
                spineDir.y = Mathf.Min(seaLevel - riding - 0.45f * (0.5f + 0.5f * Mathf.Sin(breath)) * (1f - Mathf.Max(shift, settle)), root.y + 1.1f);
            }
            for (int i = 0; i <= head; i++)
            {
                p[i] += spineDir;
            }

            // The tail hangs 52° below the aim at rest and 16° at 12 m/s of flat speed, so 6 m/s
            // gives 34°.
            float droop = Mathf.Lerp(52f, 16f, Mathf.Clamp01(gliding / 12f)) * Mathf.Deg2Rad * (1f - climb);
            Vector3 tailAim;
            if (!Air)
            {
                tailAim = (-forward + up * Mathf.Clamp(-velocity.y * 0.12f, -0.8f, 0.8f)).normalized;
            }
            else
            {
                tailAim = (-fwd * Mathf.Cos(droop) - up2 * Mathf.Sin(droop)).normalized;
            }

            // On the first frame the tail resumes from a recently remembered pose close by, or is laid out straight behind.
            if (!placed)
            {
                // Resuming needs a saved pose with the same bone count, taken within 8 s, with its
                // shoulder within 30 m of this anchor.
                bool resume = handPositions != null && handPositions.Length == spine && Time.time - handTime < 8f && (handPositions[head] - spineDir).sqrMagnitude < 30f * 30f;
                for (int i = head + 1; i < spine; i++)
                {
                    p[i] = resume ? handPositions[i] : p[i - 1] + tailAim * L;
                }
                placed = true;
            }
            // Degrees each tail segment may bend from the one before: the small value near the
            // shoulder and the large one at the tip.
            float slewOut = Air ? Mathf.Lerp(3.5f, 10f, climb) : 10f;
            float slewIn = Air ? Mathf.Lerp(11f, 16f, climb) : 16f;
            Vector3 heldAim = tailAim;
            for (int i = head + 1; i < spine; i++)
            {
                // u runs from 0 just behind the shoulder to 1 at the tip.
                float u = (float)(i - head) / (spine - 1 - head);
                Vector3 pull;
                if (Air)
                {
                    // In the air every segment sinks, and past 45% of the length the tail is also
                    // pulled forward unless climbing.
                    pull = Vector3.down * 7f + forward * (10f * Mathf.Max(u - 0.45f, 0f) / 0.55f * (1f - climb));
                }
                else
                {
                    // On water each segment is sprung toward a depth that sinks 0.5 m more toward
                    // the tip and never sits above the anchor plus 0.1 m.
                    pull = up * ((Mathf.Min(seaLevel - 0.3f - 0.5f * u, spineDir.y + 0.1f) - p[i].y) * 4f);
                }
                // Each segment keeps its old position nudged by the pull, then sits exactly L
                // behind its predecessor, so the tail trails the body.
                tailAim = (p[i] + pull * dt - p[i - 1]).normalized;
                float turnRate = Mathf.Lerp(slewOut, slewIn, u);
                if (Vector3.Angle(heldAim, tailAim) > turnRate)
                {
                    tailAim = Vector3.RotateTowards(heldAim, tailAim, turnRate * Mathf.Deg2Rad, 0f).normalized;
                }
                p[i] = p[i - 1] + tailAim * L;
                heldAim = tailAim;
            }

            // The air wave runs at a fixed 2.4 rad/s. On water it speeds up with speed, so 10 m/s
            // gives 2.2·4.6 = 10.12 rad/s.
            phase += dt * (Air ? 2.4f : (1.6f + Mathf.Clamp(speed, 0f, 14f) * 0.3f) * 2.2f);
            bool rising = State == Act.Dive || State == Act.Rise;
            float arc = Air ? 0.75f : 1.3f * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(speed / 6f));
            float rise = Air ? 0.9f : rising ? 0f : 0.5f;
            float lag = Air ? 5f : 7f;

            // Wave scales both amplitudes, so 0 leaves shown equal to p.
            arc *= (1f - 0.6f * climb) * Wave;
            rise *= (1f - 0.6f * climb) * Wave;
            float pitchMax = arc * 0.3f;
            float liftMax = Air ? rise * 0.15f : rise * 0.7f;
            // Neck sway is full at the shoulder and a quarter at the snout, and the neck's lift is
            // zero at the snout.
            for (int i = 0; i <= head; i++)
            {
                float u = (float)(head - i) / head;
                float share = 1f - 0.75f * u;
                shown[i] = p[i]
                    + right * (pitchMax * share * Mathf.Sin(phase + 2.2f * u))
                    + up * (liftMax * (1f - u) * Mathf.Sin(phase * 0.6f + 1.5f * u));
            }
            for (int i = head + 1; i < spine; i++)
            {
                float u = (float)(i - head) / (spine - 1 - head);
                Vector3 along = (p[i - 1] - p[i]).normalized;
                Vector3 normal = Vector3.Cross(up, along);
                // When a segment is nearly vertical the cross product is tiny, so the body's right
                // is used instead.
                normal = normal.sqrMagnitude > 0.04f ? normal.normalized : right;
                Vector3 normal2 = Vector3.Cross(along, normal).normalized;
                float bank = pitchMax + (arc - pitchMax) * u;
                float climbWave = Air ? rise * Smooth(u * 2.2f) * (0.35f + 0.65f * u) : liftMax + (rise - liftMax) * Mathf.Sin(u * Mathf.PI);
                Vector3 wanted = p[i]
                    + normal * (bank * Mathf.Sin(phase - lag * u))
                    + normal2 * (climbWave * Mathf.Sin(phase * 0.6f - lag * 0.7f * u));
                // Renormalising keeps each segment at length L, so the wave bends the tail without
                // stretching it.
                shown[i] = shown[i - 1] + (wanted - shown[i - 1]).normalized * L;
            }

            // ---- Aim each vertebra back along its own run ----
            Vector3 aimSkull = Tangent(head);
            // The shoulder's up is taken from the body's right with the tangent part removed. The
            // other frames are carried outward by the smallest turn between neighbouring tangents,
            // so the vertebrae do not twist.
            Vector3 aside = right - aimSkull * Vector3.Dot(right, aimSkull);
            Vector3 topSkull = aside.normalized;
            frame[head] = Quaternion.LookRotation(aimSkull, Vector3.Cross(aimSkull, topSkull));
            for (int i = head - 1; i >= 0; i--)
            {
                frame[i] = Quaternion.FromToRotation(Tangent(i + 1), Tangent(i)) * frame[i + 1];
            }
            for (int i = head + 1; i < spine; i++)
            {
                frame[i] = Quaternion.FromToRotation(Tangent(i - 1), Tangent(i)) * frame[i - 1];
            }
            for (int i = 0; i < spine; i++)
            {
                this.spine[i].SetPositionAndRotation(shown[i], frame[i]);
            }

            // ---- The wings ----
            bool dipping = shown[head].y < seaLevel + 0.5f;
            // Wings open in flight, tuck during Plunge, and stay hidden on water; during Plunge
            // they hide once the head is within 0.5 m above the surface.
            float wantSpread = Air && State != Act.Plunge ? 1f : 0f;
            float wantTuck = Air && State == Act.Plunge ? 1f : 0f;
            float wantHide = Air ? (State == Act.Plunge && dipping) ? 1f : 0f : 1f;
            spread = Mathf.MoveTowards(spread, wantSpread, dt * 2f);
            tuck = Mathf.MoveTowards(tuck, wantTuck, dt * 3f);
            hide = Mathf.MoveTowards(hide, wantHide, dt * 3.5f);
            if (Air && State != Act.Plunge)
            {
                flap += dt * WingBeat;
            }
            float a1 = Mathf.Sin(flap);
            float a2 = Mathf.Sin(flap - 0.7f);
            float a3 = Mathf.Sin(flap - 1.3f);
            // Fully folded when spread is 0, and tuck alone reaches 0.85 before smoothing.
            float folded = Smooth(Mathf.Max(1f - spread, tuck * 0.85f));
            // Hidden wings shrink to 0.001 rather than 0, and a full tuck leaves 0.75 of the size.
            float wingScale = Mathf.Max((1f - hide) * (1f - 0.25f * Smooth(tuck)), 0.001f);
            for (int i = 0; i < model.WingBones; i++)
            {
                // Each bone's open-wing swing, and the pose it takes when folded.
                float back;
                float below;
                float twist = 0f;
                float sweep;
                float rest;
                // Later bones flap with a growing lag behind the shoulder. Every bone index from 3
                // up uses the default pose.
                switch (i)
                {
                    case 0: // The shoulder does the whole flapping stroke, twisting as it goes.
                        back = -30f + 44f * a1;
                        below = -6f;
                        twist = 14f * Mathf.Cos(flap);
                        sweep = -38f;
                        rest = 72f;
                        break;
                    case 1:
                        back = -4f + 20f * a2;
                        below = -4f;
                        sweep = -8f;
                        rest = 6f;
                        break;
                    case 2:
                        back = 2f + 26f * a3;
                        below = -30f;
                        sweep = 0f;
                        rest = -52f;
                        break;
                    default:
                        back = 12f * a3;
                        below = -6f;
                        sweep = 0f;
                        rest = -6f;
                        break;
                }
                // folded blends each angle from the flapping stroke toward the folded pose.
                back = Mathf.Lerp(back, sweep, folded);
                below = Mathf.Lerp(below, rest, folded);
                twist *= (1f - folded);
                if (i < wingR.Length && wingR[i])
                {
                    wingR[i].localRotation = Quaternion.AngleAxis(back, Vector3.forward) * Quaternion.AngleAxis(below, Vector3.up) * Quaternion.AngleAxis(twist, Vector3.right);
                }
                if (i < wingL.Length && wingL[i])
                {
                    // The left wing mirrors back and below by negation but keeps the same twist.
                    wingL[i].localRotation = Quaternion.AngleAxis(-back, Vector3.forward) * Quaternion.AngleAxis(-below, Vector3.up) * Quaternion.AngleAxis(twist, Vector3.right);
                }
            }
            // Only the first wing bone is scaled; its children inherit the scale.
            if (wingL.Length > 0 && wingL[0])
            {
                wingL[0].localScale = Vector3.one * wingScale;
            }
            if (wingR.Length > 0 && wingR[0])
            {
                wingR[0].localScale = Vector3.one * wingScale;
            }

            if (mouth)
            {
                // The mouth sits 0.15 m below and 0.2 m ahead of the snout in the snout's own
                // frame.
                mouth.SetPositionAndRotation(shown[0] + frame[0] * new Vector3(0f, -0.15f, 0.2f), frame[0]);
            }
        }

        private Vector3 Tangent(int i)
        {
            // A central difference, one-sided at the ends, that points toward the lower index,
            // which is toward the snout.
            int a = Mathf.Max(i - 1, 0);
            int b = Mathf.Min(i + 1, spine.Length - 1);
            return (shown[a] - shown[b]).normalized;
        }

        /// <summary>
        /// Before the first posed frame this falls back to the body object's own position.
        /// </summary>
        internal Vector3 Snout => ready && placed ? shown[0] : transform.position;
    }

    /// <summary>
    /// A single controller object that survives scene loads.
    /// </summary>
    internal sealed class WyrmDirector : MonoBehaviour
    {
        internal static WyrmDirector Instance;

        /// <summary>
        /// Unity's null check also treats a destroyed instance as missing, so a new one is created.
        /// </summary>
        internal static WyrmDirector Get()
        {
            if (!Instance)
            {
                GameObject root = new GameObject("IT Wyrm director");
                DontDestroyOnLoad(root);
                Instance = root.AddComponent<WyrmDirector>();
            }
            return Instance;
        }
    }

    /// <summary>
    /// Skips the stock motion update for characters whose body is posed by hand.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class WyrmScriptedMotion
    {
        /// <summary>
        /// Prefix returns false for members of this set, which makes Harmony skip the original
        /// UpdateMotion for them.
        /// </summary>
        internal static readonly HashSet<Character> Scripted = new HashSet<Character>();

        private static bool Prefix(Character __instance)
        {
            return Scripted.Count == 0 || !Scripted.Contains(__instance);
        }
    }
}
