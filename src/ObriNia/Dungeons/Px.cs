/*
 * Builds effect pieces under a parent transform, naming each one "TD ..." so that Blade.Ours skips
 * them. Emitter makes a stopped, looping particle system on a given material. Configure, Fade,
 * Grow, Drift and Wander then set its emission and lifetime modules; Emitter itself never calls
 * Play. Flare clones an existing flare system, and Lamp adds a point light. Unless steady is set,
 * both add a flicker callback to the caller's ticks list, which takes a time value.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // Small helpers for hand-built particle systems, point lights and cloned game flares
    internal static class Px
    {
        /// <summary>
        /// The hue wraps, so 1.25 acts as 0.25, and saturation is clamped. The value is left
        /// unclamped and the HDR flag is set, so values above 1 give colours brighter than white.
        /// </summary>
        internal static Color Hdr(float hue, float saturation, float value)
            => Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(saturation), value, true);
        internal static ParticleSystem Emitter(Transform parent, string name, Material material,
            ParticleSystemRenderMode mode = ParticleSystemRenderMode.Billboard, float maxSize = 0.06f)
        {
            // Throws rather than building a system that has no material.
            if (material == null) {
                throw new System.InvalidOperationException("the game's material for " + name + " was not found");
            }
            var host = new GameObject("TD " + name);
            host.transform.SetParent(parent, false);
            var system = host.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, with playOnAwake off, so nothing emits before the
            // caller finishes configuring it.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.prewarm = false;
            main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startRotation = 0f;
            main.startColor = Color.white;
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = mode;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.minParticleSize = 0f;
            // The renderer caps particle size as a fraction of the viewport, so the default 0.06
            // keeps a particle seen close up to at most 6% of the screen.
            renderer.maxParticleSize = maxSize;
            return system;
        }
        /// <summary>
        /// Each pair of values is a random range between two constants. When world is true,
        /// particles stay where they were born as the weapon moves. Bursts and distance emission
        /// are cleared, so the rate per second is the only source.
        /// </summary>
        internal static void Configure(ParticleSystem ps, bool world,
            float life0, float life1, float speed0, float speed1, float size0, float size1,
            float rate, int max)
        {
            var m = ps.main;
            m.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            m.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            m.maxParticles = max;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = rate;
            e.rateOverDistance = 0f;
            e.SetBursts(new ParticleSystem.Burst[0]);
        }
        /// <summary>
        /// Alpha rises from 0 at birth to 1 at fadeIn, holds, and falls from 1 minus fadeOut to 0
        /// at death. The clamps keep the keys in order, since the rise ends by 0.45 and the fall
        /// starts at 0.5 or later. For example, fadeIn 0.1 and fadeOut 0.3 give full opacity from
        /// 0.1 to 0.7 of the lifetime.
        /// </summary>
        internal static void Fade(ParticleSystem ps, float fadeIn, float fadeOut)
        {
            var m = ps.colorOverLifetime;
            m.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Clamp(fadeIn, 0.02f, 0.45f)),
                    new GradientAlphaKey(1f, 1f - Mathf.Clamp(fadeOut, 0.02f, 0.5f)),
                    new GradientAlphaKey(0f, 1f)
                });
            m.color = new ParticleSystem.MinMaxGradient(gradient);
        }
        /// <summary>
        /// The curve has a multiplier of 1, so a, b and c are factors on the start size at birth,
        /// at mid-life and at death.
        /// </summary>
        internal static void Grow(ParticleSystem ps, float a, float b, float c)
        {
            var m = ps.sizeOverLifetime;
            m.enabled = true;
            m.separateAxes = false;
            m.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, a), new Keyframe(0.5f, b), new Keyframe(1f, c)));
        }
        /// <summary>
        /// Adds a constant upward velocity of rise on top of each particle's start speed.
        /// </summary>
        internal static void Drift(ParticleSystem ps, float rise)
        {
            var m = ps.velocityOverLifetime;
            m.enabled = true;
            m.space = ParticleSystemSimulationSpace.World; // rise straight up, whatever the inherited lean
            m.x = 0f;
            m.y = rise;
            m.z = 0f;
        }
        /// <summary>
        /// Adds turbulence to each path; scrollSpeed moves the noise field over time so the paths
        /// keep changing.
        /// </summary>
        internal static void Wander(ParticleSystem ps, float strength, float frequency)
        {
            var m = ps.noise;
            m.enabled = true;
            m.strength = strength;
            m.frequency = frequency;
            m.scrollSpeed = 0.5f;
            m.damping = true;
            m.quality = ParticleSystemNoiseQuality.Medium;
        }

        // clear a cloned system back to one still particle: a single burst
        // that lives practically forever, with every animating module off.
        internal static void Steady(ParticleSystem ps)
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.prewarm = false;
            main.startDelay = 0f;
            main.duration = 1f;
            // With one burst of one particle at time 0, a cap of one particle, no loop and a
            // lifetime of 100000 seconds, each Play yields a single particle that stays put.
            // Because the shape module is off, it sits at the emitter's origin.
            main.startLifetime = 100000f;
            main.maxParticles = 1;
            main.startRotation = 0f;
            main.startSpeed = 0f;
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var shape = ps.shape;
            shape.enabled = false;
            var color = ps.colorOverLifetime;
            color.enabled = false;
            var size = ps.sizeOverLifetime;
            size.enabled = false;
            var cbs = ps.colorBySpeed;
            cbs.enabled = false;
            var sbs = ps.sizeBySpeed;
            sbs.enabled = false;
            var vel = ps.velocityOverLifetime;
            vel.enabled = false;
            var force = ps.forceOverLifetime;
            force.enabled = false;
            var rot = ps.rotationOverLifetime;
            rot.enabled = false;
            var noise = ps.noise;
            noise.enabled = false;
            var tex = ps.textureSheetAnimation;
            tex.enabled = false;
            var lights = ps.lights;
            lights.enabled = false;
        }

        // a cloned game torch flare used as a glow. 'steady' = one still blob
        // via Steady; false = a flame whose scale flickers.
        internal static ParticleSystem Flare(Transform parent, Color color, float size, Vector3 at,
            string name, System.Collections.Generic.List<System.Action<float>> ticks, bool flat = false, bool steady = false)
        {
            var clone = Fx.CloneSystem("fx_Torch_Basic", "light_glow", "flare");
            // Throws when the clone cannot be made, the same as Emitter does with a missing
            // material.
            if (clone == null) {
                throw new System.InvalidOperationException("the game's flare (fx_Torch_Basic) was not found");
            }
            // The clone's own running particles are cleared before it is moved under the parent.
            clone.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var tr = clone.transform;
            tr.name = "TD " + name;
            tr.SetParent(parent, false);
            tr.localPosition = at;
            tr.localRotation = Quaternion.identity;
            tr.localScale = Vector3.one;
            var m = clone.main;
            m.startColor = color;
            m.startSize = size;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Local;
            var r = clone.GetComponent<ParticleSystemRenderer>();
            if (r != null) {
                // The flat variant gets a larger cap of 0.6 of the viewport.
                r.maxParticleSize = flat ? 0.6f : 0.35f;
                if (flat) {
                    r.renderMode = ParticleSystemRenderMode.HorizontalBillboard; // lies flat instead of facing the camera
                }
            }
            if (steady) {
                Steady(clone);
                m = clone.main;
                m.startColor = color;
                m.startSize = size;
            }
            // Play(true) also starts any child systems of the clone.
            clone.Play(true);
            if (steady) {
                return clone;
            }
            // A random seed for each flare keeps several flares from flickering in step; the scale
            // stays around 0.9 to 1.1.
            var seed = Random.value * 50f;
            ticks.Add((time) => {
                // A destroyed Unity object compares equal to null, so the callback does nothing
                // once the flare is gone, though it stays in the list.
                if (tr != null) {
                    tr.localScale = Vector3.one * (0.9f + 0.2f * Mathf.PerlinNoise(time * 1.2f, seed));
                }
            });
            return clone;
        }
        // a real point light without shadows; unless steady, its intensity flickers gently
        internal static Light Lamp(Transform parent, Color color, float range, float intensity, Vector3 at,
            System.Collections.Generic.List<System.Action<float>> ticks, bool steady = false)
        {
            var host = new GameObject("TD look light");
            host.transform.SetParent(parent, false);
            host.transform.localPosition = at;
            var lamp = host.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.shadows = LightShadows.None;
            if (steady) {
                return lamp;
            }
            var seed = Random.value * 50f;
            ticks.Add((time) => {
                if (lamp != null) {
                    // Each tick works from the captured starting intensity, so the flicker stays
                    // around 0.92 to 1.06 of it and never drifts.
                    lamp.intensity = intensity * (0.92f + 0.14f * Mathf.PerlinNoise(time * 2.5f, seed));
                }
            });
            return lamp;
        }
    }
}
