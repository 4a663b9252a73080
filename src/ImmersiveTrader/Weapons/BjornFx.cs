/*
 * Builds the light, flare, flame and spark effects for a staff head and for the points where a
 * thrown orb flies, splits or ends, picking colours by a kind string in which "wisp" gets green
 * ramps and every other value gets blue ones. Aura and Ground are the entry points, and each
 * effect step runs inside Try, so one failing step is logged and skipped while the rest still
 * build. Animated pieces add per-frame callbacks to a ticks list, and a Ticker then calls them
 * with Time.time. Aura fills a list owned by its caller, while WispFlight, GreenFire and
 * StormBurst make their own list and attach a Ticker only when something was added. Short
 * point-light flashes fade themselves through Fader.
 */
using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Weapons
{
    /// <summary>
    /// Flame, light and spark effects for the staff's skull, and for what its thrown orbs leave behind.
    /// </summary>
    internal static class BjornFx
    {
        /// <summary>
        /// Local offset, below the origin of the transform handed to Aura, where the light, glow,
        /// single flames and the centre of the orbiting flames are placed.
        /// </summary>
        private static readonly Vector3 SkullCentre = new Vector3(0f, -0.105f, 0f);

        /// <summary>
        /// One shared ramp used by every flame setup in this class, the same for all kinds.
        /// </summary>
        internal static Gradient Alpha()
        {
            return HandFlames.Ramp(0.0f, Color.white, 0.90f, 0.22f, Color.white, 0.80f, 1.0f, Color.white, 0.0f);
        }

        /// <summary>
        /// Only the exact string "wisp" picks the green ramp; "storm", any other text or null all
        /// fall to the blue one. Components above 1 are HDR values, brighter than plain white.
        /// </summary>
        internal static Gradient Core(string kind)
        {
            return kind == "wisp"
                ? WeaponKit.Ramp(new Color(1.7f, 2.2f, 1.2f), new Color(0.45f, 1.5f, 0.25f))
                : WeaponKit.Ramp(new Color(1.8f, 1.9f, 2.4f), new Color(0.4f, 0.7f, 2f));
        }

        /// <summary>
        /// Darker outer ramp for the same flame, chosen by the same "wisp" test as Core.
        /// </summary>
        internal static Gradient Edge(string kind)
        {
            return kind == "wisp"
                ? WeaponKit.Ramp(new Color(0.35f, 1.6f, 0.2f), new Color(0.02f, 0.45f, 0.05f))
                : WeaponKit.Ramp(new Color(0.5f, 0.9f, 2.2f), new Color(0.05f, 0.2f, 0.8f));
        }

        /// <summary>
        /// Plain colour for lights and glows, with every component at most 1, chosen by the same
        /// "wisp" test.
        /// </summary>
        internal static Color Tint(string kind)
        {
            return kind == "wisp" ? new Color(0.45f, 1f, 0.3f) : new Color(0.55f, 0.75f, 1f);
        }

        /// <summary>A flame cloned from the game's flame ball, coloured by the two ramps.</summary>
        internal static ParticleSystem Flame(Transform parent, Gradient core, Gradient edge)
        {
            // The second source is tried only when the first clone comes back null.
            ParticleSystem ball = Fx.CloneSystem("SwordDyrnwyn", "flameball_flipbook_gradient", "Burny vfx")
                ?? Fx.CloneSystem("fx_Torch_Basic", "flameball_flipbook_gradient", null);
            // Null when neither source could be cloned; every caller in this class checks for it
            // before using the flame.
            if (ball == null)
            {
                return null;
            }
            // Strips the clone's child objects. The loop runs backward because DestroyImmediate
            // removes a child at once, which would shift later indexes in a forward loop.
            for (int i = ball.transform.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(ball.transform.GetChild(i).gameObject);
            }
            // Clears anything the clone had already emitted before it is moved and recoloured.
            ball.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer renderer = ball.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // Camera-facing quads; velocityScale 0 keeps particles from stretching with their
                // speed.
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.velocityScale = 0f;
                renderer.lengthScale = 1f;
                renderer.alignment = ParticleSystemRenderSpace.View;
            }
            ParticleSystem.EmissionModule emission = ball.emission;
            // Emission by distance is off, so moving the parent (orbiting flames, a flying orb)
            // adds no extra particles.
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
            // Attached without keeping its world position, then reset to the parent's origin;
            // callers move it afterwards where needed.
            ball.transform.SetParent(parent, false);
            ball.transform.localPosition = Vector3.zero;
            ball.transform.localRotation = Quaternion.identity;
            ball.transform.localScale = Vector3.one;
            // Custom1 carries the core ramp and Custom2 the edge ramp as per-particle colour data.
            ParticleSystem.CustomDataModule data = ball.customData;
            data.enabled = true;
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            data.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(core));
            data.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
            data.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(edge));
            return ball;
        }

        // Green sparks for the wisp staff, white fading to blue for the others.
        private static Gradient Sparks(string kind)
        {
            return kind == "wisp"
                ? HandFlames.Ramp(0.0f, new Color(0.95f, 1f, 0.8f), 1f, 0.3f, new Color(0.5f, 1f, 0.3f), 0.9f, 1f, new Color(0.1f, 0.5f, 0.05f), 0f)
                : HandFlames.Ramp(0.0f, Color.white, 1f, 0.25f, new Color(0.6f, 0.8f, 1f), 1f, 1f, new Color(0.2f, 0.3f, 1f), 0f);
        }

        /// <summary>
        /// Runs one build step; any exception is logged with the label and message, then swallowed,
        /// so whatever the step built before failing stays in place.
        /// </summary>
        private static void Try(string what, Action build)
        {
            try
            {
                build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bjorn staff effect '" + what + "': " + e.Message);
            }
        }

        /// <summary>A lit, fluttering, swirling flame with the staff's colours and some glowing sparks.</summary>
        internal static void Aura(string kind, Transform at, List<Action<float>> ticks)
        {
            // "storm" gets the first value 7 instead of 6.5; "wisp" gets 1.5 for the second value
            // instead of 1.8.
            Color lamp = Tint(kind);
            Try("light", delegate { Px.Lamp(at, lamp, kind == "storm" ? 7f : 6.5f, kind == "wisp" ? 1.5f : 1.8f, SkullCentre, ticks, false); });
            // Glow in the lamp colour, with its alpha lowered to 0.22.
            Try("glow", delegate { Px.Flare(at, new Color(lamp.r, lamp.g, lamp.b, 0.22f), 0.75f, SkullCentre, "bjorn glow", ticks); });

            // The wisp branch returns early, so a wisp staff never gets the drifting sparks or the
            // core flame built below.
            if (kind == "wisp")
            {
                Try("flame", delegate
                {
                    ParticleSystem flame = Flame(at, Core(kind), Edge(kind));
                    if (flame != null)
                    {
                        flame.transform.localPosition = SkullCentre;
                        HandFlames.Setup(flame, 0.40f, 0.35f, 0.70f, 20f, 0.09f, 0.50f, false,
                            Alpha(), 0f, 0.1f, 0.7f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.15f)));
                    }
                });
                // Three small flames with sparks, circling the skull on tilted paths.
                for (int n = 0; n < 3; n++)
                {
                    // Copies the loop index because a for-loop variable is shared by every
                    // delegate made in the loop; without the copy, each orbit would see the final
                    // value 3.
                    int k = n;
                    Try("orbit " + k, delegate
                    {
                        // Each orbit gets its own child transform; its flame and sparks hang under
                        // it, and a tick moves that transform.
                        Transform wisp = new GameObject("TD bjorn orbit " + k).transform;
                        wisp.SetParent(at, false);
                        ParticleSystem flame = Flame(wisp, Core(kind), Edge(kind));
                        if (flame != null)
                        {
                            HandFlames.Setup(flame, 0.075f, 0.18f, 0.32f, 26f, 0.008f, 0.15f, true,
                                Alpha(), 0f, 0.03f, 0.3f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.10f)));
                        }
                        // Sparks cloned by HandFlames.Layer; they may be null and are then
                        // skipped.
                        ParticleSystem sparks = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", wisp);
                        if (sparks != null)
                        {
                            HandFlames.Setup(sparks, 0.012f, 0.35f, 0.7f, 12f, 0.015f, 0.15f, true,
                                Sparks(kind), 0.03f, 0.3f, 0.45f, null);
                        }
                        // Worked values: k=0 gives radius 0.24, speed 4.5, phase 0, tilt -25; k=1
                        // gives 0.285, -5.8, 2.1, 0; k=2 gives 0.33, 7.1, 4.2, 25. Odd k circles
                        // the other way.
                        float radius = 0.24f + 0.045f * k;
                        float speed = (4.5f + 1.3f * k) * (k % 2 == 0 ? 1f : -1f);
                        float phase = k * 2.1f;
                        float tilt = 25f * (k - 1);
                        // Added to the caller's list; nothing moves unless the caller runs these
                        // ticks every frame, for example through a Ticker.
                        ticks.Add(delegate(float t)
                        {
                            // Unity reports a destroyed transform as null, so the tick stays in
                            // the list but does nothing once the orbit object is gone.
                            if (wisp == null)
                            {
                                return;
                            }
                            // The angle comes from absolute time, not from stored state, so the
                            // position depends only on t.
                            float a = t * speed + phase;
                            // A circle of the given radius in the local XZ plane, with a vertical
                            // bob of up to 0.045 at 1.7 times the angular rate.
                            Vector3 o = new Vector3(Mathf.Cos(a) * radius, 0.045f * Mathf.Sin(a * 1.7f), Mathf.Sin(a) * radius);
                            // Rotates the circle by tilt about X and half of it about Z, then
                            // offsets it from the skull centre; k=1 has tilt 0 and stays flat.
                            wisp.localPosition = SkullCentre + Quaternion.Euler(tilt, 0f, tilt * 0.5f) * o;
                        });
                    });
                }
                return;
            }

            // Reached for every kind except "wisp".
            Try("sparks", delegate
            {
                // Pale blue sparks drifting about the skull.
                ParticleSystem drift = Px.Emitter(at, "storm sparks", WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.06f);
                Px.Configure(drift, true, 0.25f, 0.55f, 0.7f, 2.2f, 0.018f, 0.045f, 44f, 160);
                drift.transform.localPosition = SkullCentre;
                ParticleSystem.ShapeModule shape = drift.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // A sphere of radius 0.135; radiusThickness 1 spreads emission through the whole
                // volume rather than only the surface.
                shape.radius = 0.135f;
                shape.radiusThickness = 1f;
                ParticleSystem.MainModule main = drift.main;
                // Each particle starts at a random colour between pale blue and white.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.8f, 1f, 1f), Color.white);
                Px.Fade(drift, 0.05f, 0.5f);
                Px.Wander(drift, 0.5f, 3f);
                drift.Play(true);
            });
            Try("core", delegate
            {
                // One slower central flame for the non-wisp kinds, at the skull centre.
                ParticleSystem flame = Flame(at, Core(kind), Edge(kind));
                if (flame != null)
                {
                    flame.transform.localPosition = SkullCentre;
                    HandFlames.Setup(flame, 0.30f, 0.15f, 0.30f, 14f, 0.06f, 0.10f, false, Alpha(),
                        0f, 0.2f, 1.2f, new AnimationCurve(new Keyframe(0f, 0.7f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.10f)));
                }
            });
        }

        /// <summary>The effect a thrown orb carries in flight or leaves where it ends, by preset name.</summary>
        internal static void Ground(string preset, Transform root, float scale = 1f)
        {
            // An unknown preset does nothing and logs nothing. The scale argument is used only by
            // "wisphit".
            switch (preset)
            {
                case "wispflight":
                    WispFlight(root, 1f);
                    return;
                case "wisppiece":
                    // A split piece uses the same flight effect at 0.55 of its size.
                    WispFlight(root, 0.55f);
                    return;
                case "wisphit":
                    WispBurst(root, scale);
                    return;
                case "greenpatch":
                    // A patch of radius 3 that lasts 7 seconds.
                    GreenFire(root, 3f, 7f);
                    return;
                case "stormhit":
                    StormBurst(root);
                    return;
            }
        }

        /// <summary>
        /// Adds a child object holding a shadowless point light, whose intensity Fader then brings
        /// down to zero over the given seconds.
        /// </summary>
        private static void Flash(Transform at, Color color, float range, float intensity, float seconds, Vector3 local)
        {
            GameObject go = new GameObject("TD bjorn flash");
            go.transform.SetParent(at, false);
            go.transform.localPosition = local;
            Light lamp = go.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.shadows = LightShadows.None;
            go.AddComponent<Fader>().Run(lamp, intensity, seconds);
        }

        // Six hues, one picked at random for each particle, so the burst is not one blue or one green.
        private static ParticleSystem.MinMaxGradient RainbowRandom()
        {
            // Six keys spaced evenly from 0 to 1, fully opaque throughout.
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 0.2f, 0.2f), 0f),
                new GradientColorKey(new Color(1f, 0.8f, 0.1f), 0.2f),
                new GradientColorKey(new Color(0.3f, 1f, 0.3f), 0.4f),
                new GradientColorKey(new Color(0.2f, 0.9f, 1f), 0.6f),
                new GradientColorKey(new Color(0.4f, 0.4f, 1f), 0.8f),
                new GradientColorKey(new Color(0.9f, 0.3f, 1f), 1f)
            }, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            // RandomColor mode samples the gradient at a random point for each particle, so blends
            // between neighbouring keys can appear as well as the keys themselves.
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        /// <summary>
        /// k scales the light range, the smoke sizes and the orbit radius: 1 for a flying orb, 0.55
        /// for a piece.
        /// </summary>
        private static void WispFlight(Transform root, float k)
        {
            List<Action<float>> ticks = new List<Action<float>>();
            Color lamp = Tint("wisp");
            Try("wisp light", delegate { Px.Lamp(root, lamp, 2.2f * k, 0.6f, Vector3.zero, ticks, true); });
            // Toxic smoke trails the ball, and small gas balls circle it.
            Try("wisp gas", delegate { ScrollFx.ToxicSmoke(root, 0.12f * k, 34f, 0.4f * k, 0.75f * k, false); });
            // Six gas balls circle the orb, their motion driven by this method's own ticks.
            Try("wisp rainbow", delegate { BjornGas.Orbit(root, 6, 0.38f * k, 0.04f, 0.2f, ticks); });
            // A Ticker is attached only when at least one step registered a tick.
            if (ticks.Count > 0)
            {
                root.gameObject.AddComponent<Ticker>().Set(ticks);
            }
        }

        private static void WispBurst(Transform root, float k)
        {
            // A burst of rainbow-coloured sparks.
            Try("wisp burst rainbow", delegate
            {
                // Pixel texture as camera-facing billboards.
                ParticleSystem burst = Px.Emitter(root, "wisp burst rainbow", WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.2f);
                Px.Configure(burst, true, 0.6f, 1.2f, 2f * k, 7f * k, 0.04f * k, 0.1f * k, 0f, 240);
                ParticleSystem.ShapeModule shape = burst.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.3f * k;
                shape.radiusThickness = 1f;
                ParticleSystem.MainModule main = burst.main;
                // Non-looping, so the burst fires once during its 0.2 s duration and then stops
                // emitting.
                main.loop = false;
                main.duration = 0.2f;
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0.5f);
                main.startColor = RainbowRandom();
                // The count scales with k and is rounded: scale 1 gives 100 particles, scale 0.5
                // gives 50.
                burst.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.RoundToInt(100f * k)) });
                Px.Fade(burst, 0.05f, 0.5f);
                burst.Play(true);
            });
            // A green flash 0.5 above the hit, with range 5k and intensity 1.5k, fading over 0.5
            // s.
            Flash(root, new Color(0.5f, 1f, 0.5f), 5f * k, 1.5f * k, 0.5f, new Vector3(0f, 0.5f, 0f));
        }

        private static void GreenFire(Transform root, float radius, float seconds)
        {
            List<Action<float>> ticks = new List<Action<float>>();
            // With seconds = 7, the cloud's time value is 5.5.
            Try("gas cloud", delegate { BjornGas.Cloud(root, radius, 0.55f, seconds - 1.5f, ticks); });
            // Fourteen rising gas balls spread over 0.85 of the radius, 2.55 at radius 3.
            Try("gas balls", delegate { BjornGas.Rising(root, 14, radius * 0.85f, 3.2f, 0.04f, 0.2f, ticks); });
            // A green light 0.7 above the patch; its range is twice the radius, 6 at radius 3.
            Try("gas light", delegate { Px.Lamp(root, new Color(0.45f, 1f, 0.3f), radius * 2f, 0.4f, new Vector3(0f, 0.7f, 0f), ticks, true); });
            if (ticks.Count > 0)
            {
                root.gameObject.AddComponent<Ticker>().Set(ticks);
            }
        }

        /// <summary>
        /// The impact effect: one-shot sparks, flames and a shockwave, then glows with ticks, two
        /// rings of particles and a flash.
        /// </summary>
        internal static void StormBurst(Transform root)
        {
            Try("storm sparks", delegate
            {
                ParticleSystem sparks = Px.Emitter(root, "storm burst", WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.06f);
                Px.Configure(sparks, true, 0.4f, 1f, 4f, 16f, 0.03f, 0.09f, 0f, 420);
                ParticleSystem.ShapeModule shape = sparks.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.3f;
                shape.radiusThickness = 1f;
                ParticleSystem.MainModule main = sparks.main;
                main.loop = false;
                main.duration = 0.2f;
                main.gravityModifier = new ParticleSystem.MinMaxCurve(0.4f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.8f, 1f, 1f), Color.white);
                // All 260 sparks are released at time 0 of the non-looping 0.2 s run.
                sparks.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)260) });
                Px.Fade(sparks, 0.03f, 0.6f);
                Px.Wander(sparks, 0.8f, 4f);
                sparks.Play(true);
            });

            // A one-shot burst of blue flame.
            Try("storm flame", delegate
            {
                // Turned into a one-shot after Setup. It is stopped and cleared first because
                // Unity allows changing main.duration only while a system is stopped.
                ParticleSystem flame = Flame(root, Core("storm"), Edge("storm"));
                if (flame != null)
                {
                    HandFlames.Setup(flame, 1.6f, 0.2f, 0.4f, 0f, 0.25f, 0.2f, false,
                        Alpha(), 2f, 7f, 1.5f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.10f)));
                    flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = flame.main;
                    main.loop = false;
                    main.duration = 0.15f;
                    ParticleSystem.EmissionModule emission = flame.emission;
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)34) });
                    // Removes anything emitted between Setup and now, so Play shows only the
                    // 34-particle burst.
                    flame.Clear(true);
                    flame.Play(true);
                }
            });
            // A few larger, brighter flames at its heart.
            Try("storm core", delegate
            {
                ParticleSystem core = Flame(root, Core("storm"), Edge("storm"));
                if (core != null)
                {
                    HandFlames.Setup(core, 3.2f, 0.18f, 0.30f, 0f, 0.10f, 0.20f, false,
                        Alpha(), 0f, 0.5f, 0.4f, new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.2f)));
                    core.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = core.main;
                    main.loop = false;
                    main.duration = 0.1f;
                    ParticleSystem.EmissionModule emission = core.emission;
                    emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
                    // Only four large flames, released at once with no steady emission.
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)4) });
                    core.Clear(true);
                    core.Play(true);
                }
            });

            // A shockwave: a single flat disc that grows to 6 m and fades.
            Try("storm shock", delegate
            {
                // Uses the pixel texture when no disc texture is found; HorizontalBillboard keeps
                // the disc lying flat.
                ParticleSystem shock = Px.Emitter(root, "storm shock", WeaponKit.Disc() ?? WeaponKit.Pixel(), ParticleSystemRenderMode.HorizontalBillboard, 1f);
                shock.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                Px.Configure(shock, false, 0.5f, 0.5f, 0f, 0f, 1f, 1f, 0f, 4);
                ParticleSystem.MainModule main = shock.main;
                main.loop = false;
                main.duration = 0.1f;
                main.startColor = new Color(0.75f, 0.88f, 1f, 0.85f);
                shock.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
                ParticleSystem.SizeOverLifetimeModule sol = shock.sizeOverLifetime;
                sol.enabled = true;
                // Size is 6 times the curve: about 0.48 at birth, 4.2 at 35 % of its life, and 6
                // at the end.
                sol.size = new ParticleSystem.MinMaxCurve(6f, new AnimationCurve(new Keyframe(0f, 0.08f), new Keyframe(0.35f, 0.7f), new Keyframe(1f, 1f)));
                Px.Fade(shock, 0.05f, 0.7f);
                shock.Play(true);
            });
            root.gameObject.AddComponent<BjornBolts>();
            List<Action<float>> ticks = new List<Action<float>>();
            Try("strike glow", delegate
            {
                // Reddish glow half a unit above the impact; its animation runs through the ticks
                // list below.
                Px.Flare(root, new Color(1f, 0.3f, 0.4f, 0.55f), 4.5f, new Vector3(0f, 0.5f, 0f), "storm strike glow", ticks);
            });
            Try("strike ground", delegate
            {
                // A second, lower glow near the ground, taking an extra true argument.
                Px.Flare(root, new Color(1f, 0.35f, 0.45f, 0.5f), 4.5f, new Vector3(0f, 0.12f, 0f), "storm strike ground", ticks, true);
            });
            Try("strike rings", delegate
            {
                // Two rings of particles thrown outward along the ground.
                ParticleSystem rings = Px.Emitter(root, "storm rings", WeaponKit.Disc() ?? WeaponKit.Pixel(), ParticleSystemRenderMode.Billboard, 0.2f);
                rings.transform.localPosition = new Vector3(0f, 0.3f, 0f);
                // Turned 90° about X so the emitter's circle lies along the ground and particles
                // spread outward horizontally.
                rings.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                Px.Configure(rings, true, 0.5f, 0.6f, 7.5f, 9f, 0.05f, 0.09f, 0f, 260);
                ParticleSystem.ShapeModule shape = rings.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.15f;
                // radiusThickness 0 emits only from the rim of the 0.15 circle.
                shape.radiusThickness = 0f;
                shape.arc = 360f;
                ParticleSystem.MainModule main = rings.main;
                main.loop = false;
                main.duration = 0.4f;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.25f, 0.35f, 0.95f), new Color(1f, 0.6f, 0.65f, 0.95f));
                // Two bursts of 80, 0.22 s apart within the 0.4 s run, form the two rings.
                rings.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)80), new ParticleSystem.Burst(0.22f, (short)80) });
                Px.Fade(rings, 0.1f, 0.6f);
                rings.Play(true);
            });
            // A bright flash with intensity 12 that fades to zero over 0.6 s.
            Flash(root, new Color(1f, 0.55f, 0.6f), 4.5f, 12f, 0.6f, new Vector3(0f, 0.6f, 0f));
            // Only the two glows can have added ticks here.
            if (ticks.Count > 0)
            {
                root.gameObject.AddComponent<Ticker>().Set(ticks);
            }
        }

        /// <summary>
        /// Fades a light with a quadratic falloff; it is attached by Flash and set up at once
        /// through Run.
        /// </summary>
        private sealed class Fader : MonoBehaviour
        {
            private Light lamp;
            private float start;
            private float length;
            private float age;

            /// <summary>
            /// Until Run is called, lamp is null and Update only advances the age.
            /// </summary>
            internal void Run(Light l, float intensity, float seconds)
            {
                lamp = l;
                start = intensity;
                length = seconds;
            }

            private void Update()
            {
                age += Time.deltaTime;
                if (lamp == null)
                {
                    return;
                }
                // Quadratic falloff: halfway through, k is 0.5 and the intensity is a quarter of
                // the start, so the storm flash of 12 is at 3 after 0.3 s; past the end it stays
                // at 0.
                float k = Mathf.Clamp01(1f - age / length);
                lamp.intensity = start * k * k;
            }
        }

        /// <summary>
        /// Calls every registered tick once per frame with the same Time.time.
        /// </summary>
        internal sealed class Ticker : MonoBehaviour
        {
            private List<Action<float>> ticks = new List<Action<float>>();

            internal void Set(List<Action<float>> list)
            {
                // Keeps the list reference passed in, so ticks added to that list later also run.
                ticks = list;
            }

            private void Update()
            {
                // Ticks are not wrapped in Try, so an exception in one skips the rest of the list
                // for that frame.
                float t = Time.time;
                for (int i = 0; i < ticks.Count; i++)
                {
                    ticks[i](t);
                }
            }
        }
    }
}
