/*
 * Builds a held potion's effect from particle systems cloned out of the game's named effects, plus
 * a point light in the potion's colour. Build looks up the look, then runs Swirl, Sparks and Glow
 * on the Hand tuning, and then a ribbon wake that takes its colour from the swirl, so the swirl
 * has to come first. Each tuner starts from Clone, which fetches the system, stops it, parents it
 * to the anchor and sets it to loop. The tuner then sets its modules, shapes the emitter through
 * Ball, colours it through Opacity or Pure, and plays it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A potion held in hand: pieces cloned out of the game's own potion effects (a trail
    // swirl, sparks, a soft glow and a ribbon wake) and a point light in the potion's colour.
    //
    internal static class HandPotion
    {
        // which potion makes which effect: (prefab, the light's colour)
        //
        private struct Potion
        {
            internal string Effect;
            internal Color Light;
            /// <summary>
            /// Build uses Range and Intensity at three quarters: health's 4 and 2 become a range of
            /// 3 and an intensity of 1.5.
            /// </summary>
            internal float Range;
            internal float Intensity;
        }

        /// <summary>
        /// The keys are the look strings given to Has and Build, and the lookup is case-sensitive,
        /// so "Health" is not found.
        /// </summary>
        private static readonly Dictionary<string, Potion> Potions = new Dictionary<string, Potion>
        {
            { "health",  new Potion { Effect = "vfx_Potion_health_medium",   Light = new Color(0.96f, 0.0091f, 0.092f), Range = 4f, Intensity = 2f } },
            { "stamina", new Potion { Effect = "vfx_Potion_stamina_medium",  Light = new Color(0.96f, 0.85f, 0.0078f),  Range = 4f, Intensity = 2f } },
            { "eitr",    new Potion { Effect = "vfx_Potion_eitr_minor",      Light = new Color(0.93f, 0.34f, 1f),        Range = 6f, Intensity = 2.5f } },
            { "frost",   new Potion { Effect = "fx_Potion_frostresist",      Light = new Color(0.69f, 0.97f, 1f),        Range = 4f, Intensity = 2f } },
            { "fire",    new Potion { Effect = "fx_Potion_fireresist",       Light = new Color(1f, 0.51f, 0f),           Range = 4f, Intensity = 2f } }
        };

        // the tunings: held in hand, worn on the chest, and at rest
        //
        internal static readonly Spec Hand  = new Spec { Radius = 0.08f, Tall = 1.5f, Speed0 = 0.4f,  Speed1 = 0.75f,
                                                         Life0 = 1.1f, Life1 = 1.6f, Rate = 26f, Width = 0.016f,
                                                         SparkRate = 9f, SparkWorld = true,
                                                         GlowSize = 0.8f, GlowBoost = 2.6f, GlowCap = 0.5f };
        /// <summary>
        /// The wider radius and lower rates spread fewer particles further out, and its sparks
        /// simulate in local space, so they move with the anchor.
        /// </summary>
        internal static readonly Spec Chest = new Spec { Radius = 0.3f, Tall = 1.45f, Speed0 = 0.3f, Speed1 = 0.55f,
                                                         Life0 = 1.5f, Life1 = 2.2f, Rate = 11f, Width = 0.018f,
                                                         SparkRate = 4f, SparkWorld = false,
                                                         GlowSize = 1.1f, GlowBoost = 1.4f, GlowCap = 0.22f };
        internal static readonly Spec Rested = new Spec { Radius = 0.1f, Tall = 1.4f, Speed0 = 0.25f, Speed1 = 0.45f,
                                                         Life0 = 1.4f, Life1 = 2f, Rate = 9f, Width = 0.018f,
                                                         SparkRate = 4f, SparkWorld = true,
                                                         GlowSize = 0.8f, GlowBoost = 1.4f, GlowCap = 0.25f };

        /// <summary>
        /// Spec is a struct, so a copy of Hand, Chest or Rested can be changed without touching the
        /// shared tunings. Radius and Tall shape the emitter, Speed0/Speed1 and Life0/Life1 are
        /// random ranges, and Rate and Width drive the swirl's emission and line size.
        /// </summary>
        internal struct Spec
        {
            internal float Radius;
            internal float Tall;
            internal float Speed0;
            internal float Speed1;
            internal float Life0;
            internal float Life1;
            internal float Rate;
            internal float Width;
            /// <summary>
            /// SparkRate is the sparks' emission per second, separate from the swirl's Rate.
            /// </summary>
            internal float SparkRate;
            // the spark knobs; 0 keeps the default
            internal float SparkSpeed;     // start-speed multiplier
            internal float SparkSize;      // mote size; 0 = derive from Radius
            /// <summary>
            /// When true, sparks simulate in world space and trail behind a moving anchor; when
            /// false they simulate in local space.
            /// </summary>
            internal bool SparkWorld;
            /// <summary>
            /// GlowBoost multiplies the glow's start alpha and GlowCap caps the result: an alpha of
            /// 0.2 with Hand's 2.6 gives 0.52, capped to 0.5.
            /// </summary>
            internal float GlowSize;
            internal float GlowBoost;
            internal float GlowCap;
        }

        /// <summary>
        /// Callers can check a look here first, because Build throws on an unknown one.
        /// </summary>
        internal static bool Has(string look) { return Potions.ContainsKey(look); }

        // the held potion's effect and its light for a look
        //
        internal static Light Build(Transform anchor, string look, out float intensity)
        {
            // An unknown look throws before anything is made, so nothing partial is left under the
            // anchor.
            if (!Potions.TryGetValue(look, out Potion pot))
            {
                throw new System.InvalidOperationException("no potion look '" + look + "'");
            }

            // swirl stays null unless the swirl lambda completes, and in that case the wake falls
            // back to white.
            ParticleSystem swirl = null;
            FxKit.Try(look, "swirl", () => { swirl = Swirl(pot.Effect, anchor, Hand, null); });
            FxKit.Try(look, "sparks", () => { Sparks(pot.Effect, anchor, Hand, null); });
            FxKit.Try(look, "glow", () => { Glow(pot.Effect, anchor, Hand, null); });

            // With no tint, the swirl keeps the cloned effect's own start colour, so the wake
            // matches the potion's swirl.
            Color wake = swirl != null ? swirl.main.startColor.color : Color.white;
            FxKit.Try(look, "wake", () => { FxKit.Wirek(anchor, FxKit.SoftRibbons(), FxKit.Soft(wake, 0.85f),
                                                  2, 0.07f, 0f, 6f, 0.5f, 0.02f, 0f, 0f); });

            // The intensity goes back through the out parameter as well as onto the light, so the
            // caller holds the base value.
            intensity = pot.Intensity * 0.75f;
            GameObject holder = new GameObject("TD hand light");
            // SetParent with false keeps local values, and the zero local position puts the light
            // exactly at the anchor.
            holder.transform.SetParent(anchor, false);
            holder.transform.localPosition = Vector3.zero;

            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = pot.Light;
            light.range = pot.Range * 0.75f;
            light.intensity = intensity;
            // A point light without shadows.
            light.shadows = LightShadows.None;

            return light;
        }

        // a system cloned out of the game's effect by material and node, parented to the
        // anchor, stopped and set to loop; the caller sets it up and plays it
        //
        internal static ParticleSystem Clone(string effect, string material, string node, Transform anchor)
        {
            // The search by effect, material and node lives in Fx.CloneSystem; a null result
            // throws with all three names, so a tuner never works on a missing system.
            ParticleSystem ps = Fx.CloneSystem(effect, material, node);
            if (ps == null)
            {
                throw new System.InvalidOperationException("the game's " + effect + " has no system '" + node + "' drawn with " + material);
            }

            // Stopping with StopEmittingAndClear, children included, empties the clone before it
            // is tuned, so no particles from the source effect remain.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The transform is reset so the emitter sits at the anchor's origin at the anchor's
            // scale, whatever it had in the source effect.
            Transform form = ps.transform;
            form.SetParent(anchor, false);
            form.localPosition = Vector3.zero;
            form.localRotation = Quaternion.identity;
            form.localScale = Vector3.one;

            ParticleSystem.MainModule main = ps.main;
            // Looping, with no play on awake, no prewarm and no delay: the tuner's Play starts it
            // at once, empty, and it runs until stopped.
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            // Hierarchy scaling lets the anchor's scale also scale the particles.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            return ps;
        }

        // a sphere emitter of the given radius, stretched upward by tall
        //
        internal static void Ball(ParticleSystem ps, float radius, float tall)
        {
            // radiusThickness 1 emits from the whole volume rather than the surface. With Hand's
            // radius 0.08 and tall 1.5, the sphere is 0.16 wide and 0.24 high.
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.radiusThickness = 1f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = new Vector3(1f, tall, 1f);
        }

        // the start alpha scaled by factor, capped
        //
        internal static void Opacity(ParticleSystem ps, float factor, float cap)
        {
            ParticleSystem.MainModule main = ps.main;
            Color colour = main.startColor.color;
            // The alpha is multiplied, then capped: an alpha of 0.5 with factor 1.6 gives 0.8,
            // which stays under a cap of 1.
            colour.a = Mathf.Min(cap, colour.a * factor);
            main.startColor = colour;
        }

        // the colour over lifetime replaced by plain white with a fade in and out, so a
        // tinted start colour shows as it is
        //
        internal static void Pure(ParticleSystem ps)
        {
            ParticleSystem.ColorOverLifetimeModule flame = ps.colorOverLifetime;
            flame.enabled = true;

            Gradient gradient = new Gradient();
            // The colour keys are white, so only the start colour tints the particle. The alpha
            // rises from 0 to full in the first 3.2% of life, holds near full until 47%, and falls
            // to 0 at death.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] {
                                 new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.032f),
                                 new GradientAlphaKey(0.97f, 0.47f), new GradientAlphaKey(0f, 1f)
                             });
            flame.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        // the trail swirl, tuned by the spec
        //
        internal static ParticleSystem Swirl(string effect, Transform anchor, Spec s, Color? tint)
        {
            // The swirl comes from the effect's "trails" node drawn with ashrain_cinder.
            ParticleSystem ps = Clone(effect, "ashrain_cinder", "trails", anchor);

            ParticleSystem.MainModule main = ps.main;
            // Local space keeps the swirl wrapped round the anchor as it moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(s.Life0, s.Life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(s.Speed0, s.Speed1);
            main.startSize = s.Width;
            // With Hand's rate of 26 and lifetimes up to 1.6, about 42 particles are alive at
            // once, well under the cap of 250.
            main.maxParticles = 250;

            // A tint replaces the start colour at full alpha and Pure resets the fade; without a
            // tint, the cloned effect's own colours stay.
            if (tint.HasValue)
            {
                main.startColor = new Color(tint.Value.r, tint.Value.g, tint.Value.b, 1f);
                Pure(ps);
            }

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = s.Rate;
            // Only the steady rate remains: distance emission and any bursts from the source
            // effect are removed.
            emission.rateOverDistance = 0f;
            emission.SetBursts(new ParticleSystem.Burst[0]);

            Ball(ps, s.Radius, s.Tall);

            ParticleSystem.TrailModule trail = ps.trails;
            // A small vertex spacing keeps the trails smooth at these sizes.
            trail.minVertexDistance = 0.01f;

            ps.Play(true);

            return ps;
        }

        // the sparks, tuned by the spec
        //
        internal static void Sparks(string effect, Transform anchor, Spec s, Color? tint)
        {
            // The sparks come from the effect's "flakes" node drawn with gnista.
            ParticleSystem ps = Clone(effect, "gnista", "flakes", anchor);

            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = s.SparkWorld ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            // A SparkSpeed of 0 means a multiplier of 1, giving start speeds from 0.12 to 0.4.
            float speed = s.SparkSpeed > 0f ? s.SparkSpeed : 1f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f * speed, 0.4f * speed);
            // With no SparkSize, the size follows the radius from 0.08 to 0.3: Hand's 0.08 gives
            // 0.024 and Chest's 0.3 gives 0.032, clamped outside that range.
            main.startSize = s.SparkSize > 0f ? s.SparkSize
                : Mathf.Lerp(0.024f, 0.032f, Mathf.InverseLerp(0.08f, 0.3f, s.Radius));
            main.maxParticles = 120;

            if (tint.HasValue)
            {
                // Tinted sparks get alpha 0.85; untinted ones keep their colour with the alpha
                // raised 1.6 times and capped at 1.
                main.startColor = new Color(tint.Value.r, tint.Value.g, tint.Value.b, 0.85f);
            }
            else
            {
                Opacity(ps, 1.6f, 1f);
            }

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = s.SparkRate;
            emission.rateOverDistance = 0f;
            emission.SetBursts(new ParticleSystem.Burst[0]);

            // Sparks spread over a sphere 1.25 times the radius, with a fixed stretch of 1.4
            // whatever Tall is.
            Ball(ps, s.Radius * 1.25f, 1.4f);

            ps.Play(true);
        }

        // the soft flare glow
        //
        internal static void Glow(string effect, Transform anchor, Spec s, Color? tint, bool steady = false)
        {
            // The glow comes from the effect's "flare" node drawn with light_glow.
            ParticleSystem ps = Clone(effect, "light_glow", "flare", anchor);

            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Duration and lifetime are both 1.9, with at most 4 flares alive.
            main.duration = 1.9f;
            main.startLifetime = 1.9f;
            main.maxParticles = 4;
            main.startSize = s.GlowSize;
            ParticleSystemRenderer draw;

            if (tint.HasValue)
            {
                Color colour = tint.Value;
                // The tint's own alpha is ignored; the alpha comes from the cloned start alpha
                // times GlowBoost, capped at GlowCap, as in the untinted branch.
                colour.a = Mathf.Min(s.GlowCap, main.startColor.color.a * s.GlowBoost);
                main.startColor = colour;
            }
            else
            {
                Opacity(ps, s.GlowBoost, s.GlowCap);
            }

            draw = ps.GetComponent<ParticleSystemRenderer>();
            if (draw != null)
            {
                // This caps each flare's size on screen as a fraction of the viewport, so close up
                // it does not fill the view.
                draw.maxParticleSize = 0.35f;
            }

            if (steady)
            {
                // held steady, a touch fainter
                //
                Color held = ps.main.startColor.color;
                // The colour is read before Px.Steady and the module fetched again after it, so
                // the fainter colour and the GlowSize are written last and override it.
                Px.Steady(ps);
                main = ps.main;
                held.a *= 0.75f;
                main.startColor = held;
                main.startSize = s.GlowSize;
            }

            // Play(true) also starts any child systems.
            ps.Play(true);
        }
    }
}
