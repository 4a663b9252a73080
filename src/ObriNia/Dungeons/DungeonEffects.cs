/*
 * Visual and damage helpers for dungeon creatures and players. HandFlames first takes its config
 * from the character's registered definition on Start. It then finds each configured bone by name
 * and gives it a free-standing anchor carrying cloned particle layers, a one-particle flare and an
 * optional point light. LateUpdate moves every anchor to its bone and animates the light and
 * flare, and OnDestroy removes the anchors. ExactDamage lowers a player's health by a fixed
 * amount, floored at 1, and plays hit feedback. IceLook swaps a hierarchy's non-particle materials
 * for tinted, glossier copies, with one cached copy per source material.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // ================================================================
    // HAND FLAMES  (dung_hands)
    //
    // Ice grows out of the witch's hands. Everything ice is a re-coloured
    // copy of a vanilla effect: the Fenring frost emitters for flame, glow,
    // sparks and lick, the fireworks trail for the lick's trail, the mage's
    // start flare for the glow ball.
    //
    // EVERY hand owns its own anchor: one per configured bone, placed a little
    // way out along the bone and moved to it every frame, with world rotation.
    // ================================================================
    public sealed class HandFlames : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Start only when the registry lookup succeeds, and then it may be null. If
        /// the lookup fails, any value already set here is kept. A null Config or null Bones means
        /// no hands are built at all.
        /// </summary>
        internal CrHandVfx Config;

        /// <summary>
        /// Palette for the gradient ramps in Build, running from near-white Hot through Cyan and
        /// Blue to Deep. These set colour only; Ramp supplies the alpha.
        /// </summary>
        private static readonly Color Hot  = new Color(0.88f, 1.00f, 1.00f);
        private static readonly Color Cyan = new Color(0.12f, 0.85f, 1.00f);
        private static readonly Color Blue = new Color(0.00f, 0.38f, 1.00f);
        private static readonly Color Deep = new Color(0.00f, 0.15f, 0.85f);

        /// <summary>
        /// Per-bone state. Local is the anchor's offset in the bone's local space. Glow and Flare
        /// are animated each frame in LateUpdate. Seed is a random phase so different hands do not
        /// flicker in step.
        /// </summary>
        private sealed class Hand
        {
            internal Transform Bone;
            internal Vector3 Local;
            internal GameObject Anchor;
            internal Light Glow;
            internal Transform Flare;
            internal float Seed;
        }
        /// <summary>
        /// Holds one entry per bone that was found. A hand whose Build threw is still added, so its
        /// anchor is still followed and destroyed.
        /// </summary>
        private readonly List<Hand> hands = new List<Hand>();

        // depth-first search for a transform by name.
        private static Transform Deepest(Transform root, string name)
        {
            // Pre-order search: the root is tested before its children, and children are tried in
            // index order. With duplicate names, the first one reached wins.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = Deepest(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        private void Start()
        {
            // The Unity clone suffix is stripped before the lookup, so an instance named
            // "X(Clone)" is looked up as "X".
            Character character = GetComponentInParent<Character>();
            if (character != null &&
                Creatures.Registered.TryGetValue(character.name.Replace("(Clone)", ""),
                                                 out CreatureEntry entry) &&
                entry.Def != null)
            {
                Config = entry.Def.HandVfx;
            }
            if (Config == null || Config.Bones == null) return;

            foreach (string boneName in Config.Bones)
            {
                // The search starts at this component's own transform, so the bone must be inside
                // this object's hierarchy.
                Transform bone = Deepest(transform, boneName);
                if (bone == null)
                {
                    Host.Log.LogWarning("IT dung hand flames: no bone '" + boneName +
                                        "' in " + name);
                    continue;
                }

                // the anchor sits out along the bone, pointing away from its parent
                Transform boneParent = bone.parent;
                // Points from the parent joint to the bone, outward along the limb. A bone with no
                // parent uses its own down axis instead.
                Vector3 along = boneParent != null
                    ? (bone.position - boneParent.position).normalized
                    : -bone.up;
                Hand h = new Hand { Bone = bone, Seed = UnityEngine.Random.value * 50f };
                // The world offset Along × lossyScale.x is converted back into bone space, which
                // divides out the scale. With uniform scale 2 and Along 0.1, the world offset is
                // 0.2 and the stored Local is 0.1. The Max keeps the offset above zero for zero or
                // negative scale.
                h.Local = bone.InverseTransformPoint(
                    bone.position + along * Config.Along * Mathf.Max(0.0001f, bone.lossyScale.x));
                // The anchor is created at scene root, not under the bone, so it inherits neither
                // the bone's rotation nor its scale. That is why LateUpdate must move it every
                // frame and OnDestroy must remove it.
                h.Anchor = new GameObject("TD hand fire " + boneName);
                h.Anchor.transform.position = bone.TransformPoint(h.Local);
                // A failure while building the layers is only logged. The layers created before
                // the failure stay on the anchor.
                try
                {
                    Build(h);
                }
                catch (Exception e)
                {
                    Host.Log.LogWarning("IT dung hand flames on " + boneName + ": " + e);
                }
                hands.Add(h);
            }
        }

        private void Build(Hand h)
        {
            // Config.Scale multiplies every size, emission radius, rise speed, trail width, flare
            // size and light range. Lifetimes, rates, start speeds and light intensity are not
            // scaled.
            float s = Config.Scale;
            Transform parent = h.Anchor.transform;

            // one shared flame texture for the flame and glow layers.
            string shared = "flameball_flipbook_gradient";

            // FLAME: an endless emitter, tapering from ice-white at the roots to
            // the cyan->blue ramp.
            ParticleSystem flame = Layer("fx_fenring_frost_hand", shared, parent);
            if (flame != null)
            {
                // Only the flame simulates in local space, so its particles stay attached to the
                // hand as it moves. Its size eases from 55% to full by a quarter of its life, then
                // shrinks to 15%.
                Setup(flame, 0.42f * s, 0.45f, 0.75f,
                      28f, 0.14f * s, 0.9f * s, true,
                      Ramp(0f, Hot, 0.9f, 0.18f, Cyan, 0.8f, 1.00f, Blue, 0.0f),
                      0.0f, 0.15f, 0.5f,
                      new AnimationCurve(
                          new Keyframe(0f, 0.55f), new Keyframe(0.25f, 1f),
                          new Keyframe(1f, 0.15f)));
            }

            // GLOW: a large dim body behind the flame.
            ParticleSystem body = Layer("fx_fenring_frost_hand", shared, parent);
            if (body != null)
            {
                // World-space body with half the flame's rate and longer lives. Its colour holds
                // Blue, then darkens to Deep as alpha fades to zero. Size goes from 60% up to full
                // at 35% of life, then back to 50%.
                Setup(body, 0.80f * s, 0.9f, 1.4f,
                      13f, 0.22f * s, 0.55f * s, false,
                      Ramp(0f, Blue, 0.5f, 0.2f, Blue, 0.5f, 1.00f, Deep, 0.0f),
                      0f, 0.2f, 0.9f,
                      new AnimationCurve(
                          new Keyframe(0f, 0.6f), new Keyframe(0.35f, 1f),
                          new Keyframe(1f, 0.5f)));
            }

            // SPARK: the white crackle at the core.
            ParticleSystem sparks = Layer("fx_fenring_frost_hand", "pixel_unlit", parent);
            if (sparks != null)
            {
                // Tiny, fast particles with speeds from 0.2 to 1.1 and noise strength 0.6. With no
                // size curve, each keeps its start size for its whole life.
                Setup(sparks, 0.05f * s, 0.7f, 1.3f,
                      32f, 0.24f * s, 0.6f * s, false,
                      Ramp(0f, Hot, 1f, 0.3f, Cyan, 0.9f, 1f, Blue, 0f),
                      0.2f, 1.1f, 1f, null);
            }

            // LICK: wisps with world-space trails, so they trail behind the hand.
            ParticleSystem lick = Layer("fx_fenring_frost_hand", "pixel_unlit", parent);
            if (lick != null)
            {
                // Few, long-lived wisps. Because the trail points are in world space, each streak
                // stays where it was laid down while the hand moves on.
                Setup(lick, 0.04f * s, 0.9f, 1.4f,
                      7f, 0.12f * s, 0.5f * s, false,
                      Ramp(0f, Hot, 1f, 0.2f, Cyan, 1f, 1f, Cyan, 0.0f),
                      0.4f, 1f, 1.5f, null);
                // The trail is enabled even when this lookup returns null. In that case the
                // renderer keeps whatever trail material the clone already had.
                Material trailMaterial = Fx.Borrow("fx_JotunWitch_LightningBolt_Charge",
                                                   "fireworks_trail");
                ParticleSystemRenderer lickRenderer
                    = lick.GetComponent<ParticleSystemRenderer>();
                ParticleSystem.TrailModule trail = lick.trails;
                trail.enabled = true;
                trail.mode = ParticleSystemTrailMode.PerParticle;
                trail.ratio = 1f;
                trail.lifetime = new ParticleSystem.MinMaxCurve(0.4f);
                trail.minVertexDistance = 0.04f;
                trail.worldSpace = true;
                trail.dieWithParticles = true;
                // Trail width comes only from widthOverTrail: 0.08 × scale at the head, tapering
                // to 0 at the tail. Trail colour comes only from its own gradient, not from
                // particle size or particle colour.
                trail.sizeAffectsWidth = false;
                trail.inheritParticleColor = false;
                trail.widthOverTrail = new ParticleSystem.MinMaxCurve(0.08f * s,
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
                trail.colorOverLifetime = new ParticleSystem.MinMaxGradient(
                    Ramp(0f, Hot, 0.9f, 0.5f, Cyan, 0.7f, 1f, Blue, 0f));
                if (trailMaterial != null && lickRenderer != null)
                    lickRenderer.trailMaterial = trailMaterial;
            }

            // FLARE: one steady glow ball, a single particle that never dies.
            ParticleSystem flare = Layer("fx_DvergerMage_Fire_start", "light_glow", parent);
            if (flare != null)
            {
                // Cleared first, so particles left over from the source effect do not survive the
                // reconfiguration.
                flare.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule fm = flare.main;
                fm.loop = true;
                fm.duration = 1f;
                fm.playOnAwake = false;
                // One particle at most, with a 1000 s life, from one burst at the start of each 1
                // s loop. Later bursts find the cap full, so a single ball persists. If it expires
                // after 1000 s, the next loop's burst replaces it.
                fm.maxParticles = 1;
                fm.startLifetime = new ParticleSystem.MinMaxCurve(1000f);
                fm.startSpeed = new ParticleSystem.MinMaxCurve(0f);
                fm.startSize3D = false;
                fm.startSize = new ParticleSystem.MinMaxCurve(1.15f * s);
                fm.startColor = new Color(0.25f, 0.80f, 1.00f, 0.42f);
                // Local space with zero speed and zero gravity keeps the ball centred on the
                // anchor. Hierarchy scaling lets LateUpdate pulse its size through the transform's
                // localScale.
                fm.simulationSpace = ParticleSystemSimulationSpace.Local;
                fm.scalingMode = ParticleSystemScalingMode.Hierarchy;
                fm.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
                fm.startRotation = new ParticleSystem.MinMaxCurve(0f);
                ParticleSystem.EmissionModule em = flare.emission;
                em.enabled = true;
                em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
                // Setup is not used for this layer, because it would replace the single burst with
                // continuous emission from a sphere.
                Plain(flare);
                ParticleSystem.ShapeModule shape = flare.shape;
                // With the shape module off, the particle is born at the system's origin, the
                // anchor's centre.
                shape.enabled = false;
                flare.Play(false);
                h.Flare = flare.transform;
            }

            // the ice hands carry their own modest point light.
            if (Config.Light)
            {
                // Parented without keeping world position, so the light sits at the anchor's
                // centre. LateUpdate then flickers its intensity around this 1.7 base.
                GameObject lightHost = new GameObject("light");
                lightHost.transform.SetParent(parent, false);
                h.Glow = lightHost.AddComponent<Light>();
                h.Glow.type = LightType.Point;
                h.Glow.color = new Color(0.30f, 0.82f, 1.00f);
                h.Glow.range = 5.5f * s;
                h.Glow.intensity = 1.7f;
                h.Glow.shadows = LightShadows.None;
            }
        }

        // Clone an emitter that uses the given material and hang it on parent.
        // null (+ warning) if it can't be found.
        internal static ParticleSystem Layer(string effect, string material, Transform parent)
        {
            ParticleSystem ps = Fx.CloneSystem(effect, material);
            if (ps == null)
            {
                Host.Log.LogWarning("IT dung hand flames: no system with material '" +
                                    material + "' in " + effect + ".");
                return null;
            }
            // Resetting the local transform drops any offset, rotation or scale the clone had in
            // its source effect, so the parent and Config.Scale alone decide placement and size.
            ps.transform.SetParent(parent, false);
            ps.transform.localPosition = Vector3.zero;
            ps.transform.localRotation = Quaternion.identity;
            ps.transform.localScale = Vector3.one;
            return ps;
        }

        // Three colour keys; alpha fades in from zero at the start.
        internal static Gradient Ramp(float t0, Color c0, float a0,
                                      float t1, Color c1, float a1,
                                      float t2, Color c2, float a2)
        {
            // Alpha always starts at 0, so each particle fades in. The other alpha times derive
            // from t1: a0 at max(0.05, t1/2) and a1 at max(0.2, t1 + 0.3(1 − t1)). For the flame
            // (t1 = 0.18) that gives 0.9 at 0.09, 0.8 at 0.426 and 0 at 1.
            Gradient g = new Gradient();
            g.SetKeys(
                new[] {
                    new GradientColorKey(c0, t0),
                    new GradientColorKey(c1, t1),
                    new GradientColorKey(c2, t2),
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(a0, Mathf.Max(0.05f, t1 * 0.5f)),
                    new GradientAlphaKey(a1, Mathf.Max(0.2f, t1 + (1f - t1) * 0.3f)),
                    new GradientAlphaKey(a2, 1f),
                });
            return g;
        }

        // Switch off every module the source effect may have brought along.
        internal static void Plain(ParticleSystem ps)
        {
            // Particle module properties are handles onto the system, so setting enabled on these
            // locals changes the system itself.
            ParticleSystem.SubEmittersModule subs = ps.subEmitters;
            subs.enabled = false;
            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            lim.enabled = false;
            ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
            force.enabled = false;
            ParticleSystem.InheritVelocityModule inherit = ps.inheritVelocity;
            inherit.enabled = false;
            ParticleSystem.CollisionModule coll = ps.collision;
            coll.enabled = false;
            ParticleSystem.LightsModule lights = ps.lights;
            lights.enabled = false;
            ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
            rot.enabled = false;
            ParticleSystem.ColorBySpeedModule cbs = ps.colorBySpeed;
            cbs.enabled = false;
            ParticleSystem.TrailModule trails = ps.trails;
            trails.enabled = false;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                // Particles may grow to three times the viewport size on screen, and they neither
                // cast nor receive shadows.
                r.maxParticleSize = 3f;
                r.minParticleSize = 0f;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        // Turn a cloned emitter into a looping sphere emitter with the given look.
        internal static void Setup(ParticleSystem ps, float size, float lifeMin, float lifeMax,
                                   float rate, float radius, float rise, bool local,
                                   Gradient colour, float speedMin, float speedMax, float noise,
                                   AnimationCurve sizeOver)
        {
            // Stopped and cleared before changing settings, because Unity rejects some main-module
            // changes, such as duration, while a system is playing. It is played again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            Plain(ps);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize3D = false;
            // Start size varies by ±20%. The flame at scale 1 gets sizes from 0.336 to 0.504.
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size * 1.2f);
            main.startRotation3D = false;
            // Random starting spin of up to a full turn, in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = Color.white;   // the gradient owns the colour
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0f);
            // The flame emits 28 per second with lives of up to 0.75 s, so about 21 are alive at
            // once, well under this cap.
            main.maxParticles = 400;
            main.simulationSpace = local ? ParticleSystemSimulationSpace.Local
                                         : ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
            // Removes any bursts inherited from the cloned effect, leaving continuous emission
            // only.
            emission.SetBursts(new ParticleSystem.Burst[0]);

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // A thickness of 1 emits from the whole sphere volume, not just its surface.
            shape.radiusThickness = 1f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(colour);

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = sizeOver != null;
            if (sizeOver != null)
                sol.size = new ParticleSystem.MinMaxCurve(1f, sizeOver);

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // In world space, rise always pushes straight up, whatever the bone's rotation. It
            // adds to the outward start speed from the sphere.
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            // everything climbs straight up in the world.
            vel.y = new ParticleSystem.MinMaxCurve(rise);
            vel.z = new ParticleSystem.MinMaxCurve(0f);

            ParticleSystem.NoiseModule nz = ps.noise;
            // Noise is off when the noise argument is zero. Otherwise strength is 60% of it, so
            // the lick's 1.5 becomes 0.9.
            nz.enabled = noise > 0f;
            nz.strength = new ParticleSystem.MinMaxCurve(noise * 0.6f);
            nz.frequency = 1.1f;
            nz.scrollSpeed = new ParticleSystem.MinMaxCurve(0.6f);
            nz.damping = true;

            ps.Play(false);
        }

        /// <summary>
        /// Runs after animation has posed the bones for the frame, so each anchor follows the
        /// bone's current position.
        /// </summary>
        private void LateUpdate()
        {
            foreach (Hand h in hands)
            {
                // Hands whose bone or anchor has been destroyed are skipped but stay in the list.
                if (h.Bone == null || h.Anchor == null) continue;
                // follow the bone's position, keep world rotation.
                h.Anchor.transform.SetPositionAndRotation(h.Bone.TransformPoint(h.Local), Quaternion.identity);

                // Seed, between 0 and 50, shifts time for each hand, so the flicker and the pulse
                // differ between hands.
                float t = Time.time + h.Seed;
                if (h.Glow != null)
                    h.Glow.intensity = 1.7f * (0.8f + 0.2f * Mathf.PerlinNoise(t * 9f, h.Seed));
                if (h.Flare != null)
                {
                    // the glow ball pulses.
                    h.Flare.localScale = Vector3.one *
                        (1f + 0.14f * Mathf.Sin(t * 5.2f) + 0.06f * Mathf.Sin(t * 13f));
                }
            }
        }

        private void OnDestroy()
        {
            // The anchors live at scene root, so destroying this object does not take them with
            // it. They must be removed here.
            foreach (Hand h in hands)
                if (h.Anchor != null) Destroy(h.Anchor);
        }
    }

    // ================================================================
    // EXACT DAMAGE
    //
    // Sets the player's health directly, so exactly N HP are lost, floored at
    // 1 HP; a dead or teleporting player is left alone. Hit effects, damage
    // text, a club-hit effect and a camera shake go with it.
    // ================================================================
    internal static class ExactDamage
    {
        /// <summary>
        /// Health is set outright, not applied as a damage hit. Health 25 with hp 30 leaves 1, and
        /// health 1 stays at 1.
        /// </summary>
        internal static void Hit(Player player, float hp, Vector3 point)
        {
            if (player == null || player.IsDead() || player.IsTeleporting()) return;
            player.SetHealth(Mathf.Max(1f, player.GetHealth() - hp));
            try
            {
                if (player.m_hitEffects != null)
                    player.m_hitEffects.Create(point, Quaternion.identity, player.transform);
                // The number shown is always the full requested hp, even when the floor kept more
                // health than that.
                if (DamageText.instance != null)
                    DamageText.instance.ShowText(DamageText.TextType.Normal,
                                                 player.GetHeadPoint() + Vector3.up * 0.4f, hp,
                                                 true);
            }
            catch (Exception e) { Host.Log.LogWarning("IT dung exact damage: " + e.Message); }
            // These calls are outside the try, so they still run if the hit effects or the damage
            // text throw.
            Fx.Play("vfx_clubhit", point, Quaternion.identity, 2f, 1f);
            Fx.Shake(point, 15f, 0.12f);
        }
    }

    // ================================================================
    // THICK ICE LOOK
    //
    // Tints every non-particle renderer's materials toward ice and makes them
    // glossier. Each source material is copied once and the copy is shared.
    // ================================================================
    internal static class IceLook
    {
        /// <summary>
        /// Maps each source material to its ice copy. The map is static, so copies are reused
        /// across every object passed to Tint.
        /// </summary>
        private static readonly Dictionary<Material, Material> copies
            = new Dictionary<Material, Material>();
        private static readonly Color Ice = new Color(0.66f, 0.84f, 1.00f, 1.0f);

        internal static void Tint(GameObject go)
        {
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // The sharedMaterials getter returns a new array. The loop edits that array and
                // assigns it back after the loop, so the renderers share the cached copies rather
                // than getting their own instances.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null) continue;
                    // A cached copy that has been destroyed compares equal to null in Unity, so it
                    // is built again.
                    if (!copies.TryGetValue(m, out Material ice) || ice == null)
                    {
                        ice = new Material(m);
                        if (ice.HasProperty("_Color"))
                            ice.SetColor("_Color",
                                Color.Lerp(ice.GetColor("_Color"), Ice, 0.72f));
                        if (ice.HasProperty("_Glossiness"))
                            ice.SetFloat("_Glossiness",
                                Mathf.Max(ice.GetFloat("_Glossiness"), 0.7f));
                        copies[m] = ice;
                    }
                    mats[i] = ice;
                }
                r.sharedMaterials = mats;
            }
        }
    }
}
