using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImmersiveTrader.Weapons
{
    /// <summary>
    /// Hangs a Bjorn skull trophy on a chain from the staff tip and swings it with damped verlet, catching it up to the hand
    /// as the holder moves. A throw sends the trophy out along a bearing and reels it back; the storm kind draws a lightning
    /// bolt from the hand to the trophy, with sparks and a roused lamp, while it is out.
    /// </summary>
    internal sealed class BjornPendulum : MonoBehaviour
    {
        private enum Phase { Hang, Out, Back }

        internal const float StickLength = 1.43f;
        /// <summary>
        /// The chain is a sixth of the stick, about 0.238 m.
        /// </summary>
        internal const float ChainLength = StickLength / 6f;
        internal const float TrophyScale = 0.285f;
        internal const float TrophyHang = 0.16f;

        public string Kind = "storm";
        public Vector3 TipLocal = new Vector3(0f, 0f, 1.18f);

        private const int Segments = 6;
        private const float Damping = 0.965f;
        private const float SpeedCap = 3.5f;
        private const float ChainOverlap = 0.09f;

        private float speedOut = 15f;
        private float speedBack = 22f;

        private readonly Vector3[] chainPoints = new Vector3[Segments + 1];
        private Transform tip;
        private Transform trophy;
        private Transform skull;
        private LineRenderer chain;
        private LineRenderer boltOuter;
        private LineRenderer boltCore;
        private ParticleSystem flightSparks;
        private Light lamp;
        private float lampRange;
        private float lampBase;
        private readonly List<Action<float>> ticks = new List<Action<float>>();
        private Vector3 bob;
        private Vector3 bobLast;
        private bool built;
        private bool init;
        private bool auraDone;
        private bool faceInit;
        private Vector3 lastAnchor;
        private Character owner;
        private Phase phase;
        private Vector3 head;
        private Vector3 throwDir;
        private float flown;
        private float range;
        private float spin;

        internal Func<Vector3, Vector3, bool> ThrowStep;
        internal Action<Vector3> ThrowBack;

        internal static readonly List<BjornPendulum> Active = new List<BjornPendulum>();

        internal Vector3 TrophyPosition => trophy != null ? trophy.position : transform.TransformPoint(TipLocal);
        internal Vector3 TipPosition => tip != null ? tip.position : transform.TransformPoint(TipLocal);
        internal bool Throwing => phase != Phase.Hang;
        internal Character Owner => owner;

        internal static BjornPendulum Of(Character who)
        {
            // Owners are found lazily, so each live staff is checked for its holder here. The
            // first match wins. Destroyed or disabled entries are skipped.
            foreach (BjornPendulum b in Active)
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                b.Holder();
                if (b.owner == who) return b;
            }
            return null;
        }

        private void OnEnable()
        {
            // Enabling resets the swing and the facing, and drops any throw in progress.
            Active.Add(this);
            owner = GetComponentInParent<Character>();
            init = false;
            faceInit = false;
            phase = Phase.Hang;
        }

        private void Holder()
        {
            if (owner == null) owner = GetComponentInParent<Character>();
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private static Material chainMaterial;

        private static Material ChainMaterial()
        {
            if (chainMaterial != null) return chainMaterial;
            ZNetScene scene = ZNetScene.instance;
            GameObject grapple = scene != null ? scene.GetPrefab("GrapplingPoint") : null;
            LineRenderer rope = grapple != null ? grapple.GetComponent<LineRenderer>() : null;
            // Nothing is cached on failure, so a later call tries again once the scene is loaded.
            // Once made, the material is shared by every staff.
            if (rope == null || rope.sharedMaterial == null) return null;
            chainMaterial = new Material(rope.sharedMaterial) { name = "TD bjorn chain" };
            // The rope texture repeats 16 times along the tiled line.
            chainMaterial.mainTextureScale = new Vector2(16f, 1f);
            return chainMaterial;
        }

        private static LineRenderer Bolt(Transform parent, string name, float width, Color color, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 9;
            line.widthMultiplier = width;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.sharedMaterial = material;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        private void Build()
        {
            ObjectDB db = ObjectDB.instance;
            // The head is the undead Bjorn trophy's own mesh.
            GameObject skullPrefab = db != null ? db.GetItemPrefab("TrophyBjornUndead") : null;
            Transform attach = skullPrefab != null ? skullPrefab.transform.Find("attach/default") : null;
            MeshFilter mesh = attach != null ? attach.GetComponent<MeshFilter>() : null;
            MeshRenderer look = attach != null ? attach.GetComponent<MeshRenderer>() : null;
            // Build returns without setting built, so LateUpdate tries again next frame until the
            // prefabs exist.
            if (mesh == null || mesh.sharedMesh == null || look == null) return;
            // The chain borrows the grappling point's rope material.
            Material cord = ChainMaterial();
            if (cord == null) return;

            tip = new GameObject("tip").transform;
            tip.SetParent(transform, false);
            tip.localPosition = TipLocal;

            trophy = new GameObject("TD bjorn trophy").transform;
            trophy.SetParent(transform, false);
            skull = new GameObject("skull").transform;
            skull.SetParent(trophy, false);
            // Hung from 3cm below the top of the skull's bounds, scaled to the trophy size.
            Bounds b = mesh.sharedMesh.bounds;
            Vector3 anchorOnSkull = new Vector3(0f, b.max.y - 0.03f, b.center.z);
            skull.localScale = Vector3.one * TrophyScale;
            // The skull is moved so that its hanging point lands on the trophy's origin. The
            // offset is scaled because the skull is scaled inside the trophy's space.
            skull.localPosition = -anchorOnSkull * TrophyScale;
            skull.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            Renderer skin = skull.gameObject.AddComponent<MeshRenderer>();
            skin.sharedMaterial = look.sharedMaterial;
            skin.shadowCastingMode = ShadowCastingMode.Off;

            GameObject rope = new GameObject("TD bjorn chain");
            rope.transform.SetParent(transform, false);
            chain = rope.AddComponent<LineRenderer>();
            chain.useWorldSpace = true;
            chain.positionCount = Segments + 1;
            chain.widthMultiplier = 0.03f;
            chain.textureMode = LineTextureMode.Tile;
            chain.alignment = LineAlignment.View;
            chain.sharedMaterial = cord;
            chain.shadowCastingMode = ShadowCastingMode.Off;
            chain.receiveShadows = false;
            chain.numCapVertices = 0;
            chain.numCornerVertices = 0;

            // A failure here is logged and the staff is still built, just without the bolt or
            // sparks.
            if (Kind == "storm")
            {
                // An outer blue glow and a white-hot core, with sparks coming off the trophy while it flies.
                try
                {
                    Material px = WeaponKit.Pixel();
                    Material plain = new Material(Shader.Find("Sprites/Default")) { name = "TD bjorn bolt" };
                    boltOuter = Bolt(transform, "TD bjorn bolt", 0.16f, new Color(0.35f, 0.62f, 1.00f, 0.8f), plain);
                    boltCore = Bolt(transform, "TD bjorn bolt core", 0.06f, new Color(0.95f, 0.98f, 1.00f, 1f), plain);
                    flightSparks = Px.Emitter(trophy, "storm flight sparks", px, ParticleSystemRenderMode.Billboard, 0.20f);
                    Px.Configure(flightSparks, false, 0.15f, 0.40f, 0.6f, 3.2f, 0.03f, 0.08f, 0f, 400);
                    // Spread in a sphere around the trophy.
                    ParticleSystem.ShapeModule shape = flightSparks.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = 0.14f;
                    shape.radiusThickness = 1f;
                    flightSparks.transform.localPosition = new Vector3(0f, -0.1f, 0f);
                    ParticleSystem.MainModule main = flightSparks.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.75f, 1.00f, 1f), Color.white);
                    Px.Fade(flightSparks, 0.05f, 0.5f);
                    flightSparks.Play(true);
                }
                catch (Exception exception) { Plugin.Log.LogWarning("Bjorn staff flight look: " + exception.Message); }
            }

            built = true;
        }

        private void LateUpdate()
        {
            if (!built)
            {
                Build();
                if (!built) return;
            }
            // The aura is made only once, even if it fails.
            if (!auraDone && trophy != null)
            {
                auraDone = true;
                try
                {
                    BjornFx.Aura(Kind, trophy, ticks);
                    lamp = trophy.GetComponentInChildren<Light>(true);
                    if (lamp != null) { lampRange = lamp.range; lampBase = lamp.intensity; }
                }
                catch (Exception exception) { Plugin.Log.LogWarning("Bjorn staff aura: " + exception.Message); }
            }
            // dt is capped at 0.05 s so one long frame cannot throw the verlet far off. A zero dt
            // (a paused game) skips the whole frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            Holder();
            Vector3 anchor = tip.position;
            // Re-hang from rest on the first frame, or when the tip jumps more than 1.5 m in one
            // frame; the squared compare saves a square root. Without this, a sudden jump would
            // leave the bob far off and the chain would snap back through space.
            if (!init || (anchor - lastAnchor).sqrMagnitude > 1.5f * 1.5f) Hang(anchor);
            lastAnchor = anchor;
            if (phase == Phase.Hang) StepHang(dt, anchor);
            else StepThrow(dt, anchor);
            Show(anchor, dt);
            float now = Time.time;
            // Each tick from the aura is handed Time.time.
            for (int i = 0; i < ticks.Count; i++) ticks[i](now);
            Flight(anchor, dt);
        }

        private void Hang(Vector3 anchor)
        {
            bob = anchor + Vector3.down * ChainLength;
            bobLast = bob;
            Chain(anchor);
            init = true;
        }

        /// <summary>
        /// Integrates the hang: damped, speed-capped verlet substeps held to the chain length. A bob that rises too close to the
        /// anchor's height is set back down to a minimum drop below it, keeping its horizontal bearing.
        /// </summary>
        private void StepHang(float dt, Vector3 anchor)
        {
            const float length = ChainLength;
            Vector3 motion = Physics.gravity * 1.8f;
            const int substeps = 3;
            float step = dt / substeps;
            for (int i = 0; i < substeps; i++)
            {
                // The speed is taken from the last two positions, damped by 0.965 each substep.
                Vector3 v = (bob - bobLast) * Damping;
                // The cap is in metres per substep. At dt 0.05 with three substeps this is 3.5 ×
                // 0.0167 ≈ 0.058 m.
                float cap = SpeedCap * step;
                float speed = v.magnitude;
                if (speed > cap) v *= cap / speed;
                bobLast = bob;
                bob += v + motion * (step * step);
                Vector3 d = bob - anchor;
                float dist = d.magnitude;
                if (dist > length)
                {
                    Vector3 n = d / dist;
                    bob = anchor + n * length;
                    Vector3 dv = bob - bobLast;
                    float outward = Vector3.Dot(dv, n);
                    // Only the outward part of the speed is removed at the chain's full length, so
                    // the swing keeps its sideways motion.
                    if (outward > 0f) bobLast = bob - (dv - n * outward);
                }
                Vector3 e = bob - anchor;
                float rise = -e.y;
                // ChainLength is 1.43 / 6 ≈ 0.238 m, so fold ≈ 0.062 m. The rest point then lies
                // 0.062 m below the anchor and √(0.238² − 0.062²) ≈ 0.230 m out, which is still
                // exactly one chain length away.
                const float fold = length * 0.26f;
                if (rise < fold)
                {
                    Vector3 flat = new Vector3(e.x, 0f, e.z);
                    float span = flat.magnitude;
                    // With the bob straight above or below the anchor there is no bearing, so
                    // forward is used.
                    Vector3 dir = span > 1e-4f ? flat / span : Vector3.forward;
                    Vector3 rest = anchor + Vector3.down * fold + dir * Mathf.Sqrt(Mathf.Max(0f, length * length - fold * fold));
                    // Moving bobLast by the same shift as bob, from a point halfway to bob, keeps about
                    // half the former speed after the bob is set down.
                    bobLast = Vector3.Lerp(bobLast, bob, 0.5f) + (rest - bob);
                    bob = rest;
                }
                Collide();
            }
            Chain(anchor);
        }

        /// <summary>The bob cannot pass through the terrain: it is held above the ground height.</summary>
        private void Collide()
        {
            float floorOnBob = TrophyHang;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(bob, out float ground) && bob.y < ground + floorOnBob)
            {
                bob.y = ground + floorOnBob;
                // Pulling bobLast 85% of the way to bob takes away most of the speed on ground contact,
                // so the bob settles instead of bouncing.
                bobLast = Vector3.Lerp(bobLast, bob, 0.85f);
            }
        }

        /// <summary>
        /// The chain from the hand to its bob: six links along a parabola laid below the straight line between them, sagging more
        /// the slacker the chain is.
        /// </summary>
        private void Chain(Vector3 anchor)
        {
            Vector3 span = bob - anchor;
            float chord = span.magnitude;
            // The sag grows as the chain slackens. For example, chord 0.1 with length 0.238 gives
            // √(0.375 × 0.1 × 0.138) ≈ 0.072 m at the middle. The 0.02 floor keeps the chain
            // sagging when the bob sits on the anchor. A taut chain (chord at or past the length)
            // gets none.
            float sag = chord < ChainLength ? Mathf.Sqrt(0.375f * Mathf.Max(chord, 0.02f) * (ChainLength - chord)) : 0f;
            for (int i = 0; i <= Segments; i++)
            {
                float fraction = (float)i / Segments;
                // 4f(1 − f) is 0 at both ends and 1 at the middle, so the ends stay on the anchor
                // and the bob.
                chainPoints[i] = Vector3.Lerp(anchor, bob, fraction) + Vector3.down * (sag * 4f * fraction * (1f - fraction));
            }
        }

        /// <summary>
        /// The trophy thrown: it flies along the bearing up to <paramref name="maxRange"/>, or until the step hook ends the flight,
        /// then returns to the hand.
        /// </summary>
        internal void Throw(Vector3 direction, float maxRange)
        {
            // A throw is ignored before the staff is built or while the trophy is already out.
            if (!built || phase != Phase.Hang) return;
            head = bob;
            throwDir = direction.normalized;
            range = maxRange;
            flown = 0f;
            phase = Phase.Out;
            spin = 0f;
        }

        private void StepThrow(float dt, Vector3 anchor)
        {
            Vector3 origin = head; // where the flight starts this step
            if (phase == Phase.Out)
            {
                float travel = speedOut * dt;
                Vector3 next = head + throwDir * travel;
                flown += travel;
                // The step hook is handed the whole segment flown this step; a true answer ends the flight.
                bool fate = ThrowStep != null && ThrowStep(origin, next);
                head = next;
                if (fate || flown >= range)
                {
                    phase = Phase.Back;
                    if (ThrowBack != null) ThrowBack(head);
                }
            }
            else
            {
                Vector3 home = anchor + Vector3.down * 0.02f;
                Vector3 to = home - head;
                float step = speedBack * dt;
                // The trophy is caught within one step plus 0.3 m, so it never overshoots the hand
                // and hunts back and forth.
                if (to.magnitude <= step + 0.3f)
                {
                    phase = Phase.Hang;
                    // Clearing init makes the next frames treat the hang as new, starting from
                    // rest below the tip.
                    init = false;
                    Hang(anchor);
                    return;
                }
                head += to.normalized * step;
            }
            // 540 degrees a second is one and a half turns a second.
            spin += dt * 540f;
            // The chain runs from the hand to the flying bob, dipping a little at its middle.
            bob = head;
            // While thrown the bob has no verlet speed. It follows head exactly.
            bobLast = head;
            float dip = phase == Phase.Out ? 0.04f : 0.12f;
            for (int i = 0; i <= Segments; i++)
            {
                float fraction = (float)i / Segments;
                chainPoints[i] = Vector3.Lerp(anchor, head, fraction) + Vector3.down * (dip * Mathf.Sin(Mathf.PI * fraction));
            }
        }

        private void Show(Vector3 anchor, float dt)
        {
            Vector3 line = bob - anchor;
            Vector3 up = line.sqrMagnitude > 1e-8f ? line.normalized : Vector3.down;
            for (int i = 0; i < Segments; i++) chain.SetPosition(i, chainPoints[i]);
            // The last point reaches 0.09 m past the bob along the chain, into the skull, so no
            // gap shows between chain and skull.
            chain.SetPosition(Segments, bob + up * ChainOverlap);
            trophy.position = bob;
            Vector3 face = owner != null ? -owner.transform.forward : -transform.forward;
            face = Vector3.ProjectOnPlane(face, up);
            // If the facing lies along the chain, projecting it leaves almost nothing, so the
            // staff's right is tried, then world right.
            if (face.sqrMagnitude < 1e-4f) face = Vector3.ProjectOnPlane(transform.right, up);
            if (face.sqrMagnitude < 1e-4f) face = Vector3.right;
            Quaternion target = Quaternion.LookRotation(face.normalized, -up);
            // While thrown the skull spins about its chain; while hanging it eases toward facing away from the holder.
            if (phase != Phase.Hang)
            {
                target = Quaternion.AngleAxis(spin, up) * target;
                trophy.rotation = target;
                faceInit = false;
                return;
            }
            if (!faceInit) { trophy.rotation = target; faceInit = true; }
            else trophy.rotation = Quaternion.Slerp(trophy.rotation, target, 1f - Mathf.Exp(-5f * dt));
        }

        /// <summary>The storm bolt: a displaced ribbon from the hand to the flying trophy (the jag re-forms thirty times a
        /// second, so it crackles rather than sliding), with sparks and the lamp roused to match while the trophy is out; gone
        /// when it is back in the hand.</summary>
        private void Flight(Vector3 anchor, float dt)
        {
            if (Kind != "storm") return;
            bool flying = phase != Phase.Hang;
            if (flightSparks != null)
            {
                ParticleSystem.EmissionModule emission = flightSparks.emission;
                emission.rateOverTime = flying ? 220f : 0f;
            }
            // The lamp is raised to 1.8× range and 2.4× intensity while flying. The values read
            // once after the aura is made are restored on return.
            if (lamp != null && flying) { lamp.range = lampRange * 1.8f; lamp.intensity = lampBase * 2.4f; }
            else if (lamp != null) { lamp.range = lampRange; lamp.intensity = lampBase; }
            if (boltOuter == null || boltCore == null) return;
            boltOuter.enabled = flying;
            boltCore.enabled = flying;
            if (!flying) return;
            Vector3 from = anchor;
            Vector3 to = chainPoints[Segments] + Vector3.up * 0f;
            Vector3 axis = to - from;
            float dist = axis.magnitude;
            // Under 5 cm there is no axis worth drawing. The previous points are left as they
            // were.
            if (dist < 0.05f) return;
            axis /= dist;
            // A bolt running straight up or down has no cross with world up, so world right is
            // used instead.
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            side.Normalize();
            Vector3 normal = Vector3.Cross(axis, side);
            // The seed changes 30 times a second and holds between, so the bolt's shape jumps
            // rather than flowing.
            float seed = Mathf.Floor(Time.time * 30f) * 7.31f;
            // The jag grows with distance, for example 2 m × 0.16 = 0.32 m, held between 0.08 and
            // 0.5 m.
            float amplitude = Mathf.Clamp(dist * TrophyHang, 0.08f, 0.5f);
            int count = boltOuter.positionCount;
            for (int i = 0; i < count; i++)
            {
                // count is 9, set in Bolt, so f runs from 0 to 1 in eighths.
                float f = (float)i / (count - 1);
                float width = Mathf.Sin(Mathf.PI * f); // still at both ends, wildest near the middle
                float jagA = (Mathf.PerlinNoise(seed + i * 1.7f, 0.3f) - 0.5f) * 2f;
                float jagB = (Mathf.PerlinNoise(seed + 40f + i * 1.3f, 1.9f) - 0.5f) * 2f;
                Vector3 point = Vector3.Lerp(from, to, f) + (side * jagA + normal * jagB) * (amplitude * width);
                boltOuter.SetPosition(i, point);
                boltCore.SetPosition(i, point);
            }
        }
    }
}
