using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons
{
    // One weapon's visual rig: a child GameObject built in LOCAL space, so it rides along in every hand,
    // every swing, every place the weapon goes.  Positions along the blade are fractions of its MEASURED
    // length, so it fits every sword from a dagger to a polearm.  Every component is watched - one that will
    // not build is dropped with a warning and the rest still appear.
    internal sealed class BladeRig : MonoBehaviour
    {
        internal string Look = "";

        private Blade blade;
        private float L = 1f;               // the blade's length, metres
        private float G = 0.1f;             // the blade's width, metres
        private float K = 1f;               // effect scale, a little over the blade length

        private readonly List<Action<float>> ticks = new List<Action<float>>();
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private readonly List<GameObject> shells = new List<GameObject>();
        private readonly List<TrailRenderer> trails = new List<TrailRenderer>();

        // The ice look's parts - switched off by the "icedots" and "iceglow" looks.
        private bool iceDots = true;
        private bool iceGlow = true;
        private Vector3 lastPosition;
        private bool hasLast;
        private bool virtualBlade;

        // Set while a hand or foot rig is being built with local simulation: particle systems that
        // would otherwise run in world space stay in the rig's own space.
        private static bool forceLocal;

        internal static void Create(Transform weapon, string look)
        {
            GameObject holder = new GameObject(WeaponVfx.RigName);
            holder.transform.SetParent(weapon, false);
            BladeRig rig = holder.AddComponent<BladeRig>();
            rig.Look = look;
            try
            {
                Blade measured = Blade.Measure(weapon);
                if (measured == null)
                {
                    Host.Log.LogWarning("WeaponVfx " + look + ": no solid mesh on " + weapon.name + ".");
                    // The holder stays on the weapon with no blade and no parts, so the rig exists
                    // but shows nothing.
                    return;
                }

                // The rig sits at the blade's origin and rotation in the weapon's space.  The inverse scale
                // compensates for the weapon's own lossyScale, so every size here reads in true metres.
                holder.transform.localPosition = measured.Origin;
                holder.transform.localRotation = measured.Rotation;
                Vector3 ws = weapon.lossyScale;
                // Each axis takes the reciprocal of the weapon's lossyScale so the rig ends up at
                // unit world scale; an axis smaller than 0.0001 in size keeps 1 instead of
                // dividing by nearly zero.
                holder.transform.localScale = new Vector3(
                    Mathf.Abs(ws.x) > 0.0001f ? 1f / ws.x : 1f,
                    Mathf.Abs(ws.y) > 0.0001f ? 1f / ws.y : 1f,
                    Mathf.Abs(ws.z) > 0.0001f ? 1f / ws.z : 1f);

                rig.blade = measured;
                rig.L = measured.Length;
                rig.G = measured.Girth;
                // K is the blade length over 1.2 m, held between 0.45 and 2: a 0.6 m dagger gets
                // 0.5, a 1.2 m sword 1, a 3 m polearm stops at 2.
                rig.K = Mathf.Clamp(measured.Length / 1.2f, 0.45f, 2f);

                rig.Build(weapon);
                Host.Log.LogInfo("WeaponVfx " + look + " on " + weapon.name +
                    ": long axis " + measured.Axis + ", length " + measured.Length.ToString("0.00") +
                    " m, girth " + measured.Girth.ToString("0.00") + " m" +
                    (measured.FromTrail ? " (from the swing trail)." : "."));
            }
            catch (Exception e)
            {
                Host.Log.LogWarning("WeaponVfx " + look + " on " + weapon.name + ": " + e);
            }
        }

        // A rig for a hand or a foot: a virtual blade of the given length and girth, pointing up out of
        // the parent, built with every look in the list.
        internal static BladeRig CreateVirtual(Transform parent, string[] looks, float length, float girth, bool local = true)
        {
            GameObject holder = new GameObject(WeaponVfx.RigName + " (hand)");
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
            holder.transform.localScale = Vector3.one;

            BladeRig rig = holder.AddComponent<BladeRig>();
            rig.virtualBlade = true;
            // A virtual blade starts at the holder and runs along its local +Z, which the holder's
            // rotation turns to point up out of the parent.
            rig.blade = new Blade { Axis = Vector3.forward, Origin = Vector3.zero, Rotation = Quaternion.identity, Length = length, Girth = girth };
            rig.L = length;
            rig.G = girth;
            rig.K = Mathf.Clamp(length / 1.2f, 0.45f, 2f);

            // forceLocal is static and read by Configure and Flame during Build, so it must be set
            // before the looks build and cleared in finally, or the next weapon rig would inherit
            // local simulation.
            forceLocal = local;
            try
            {
                foreach (string look in looks)
                {
                    rig.Look = look;
                    // Every look builds into the same rig, so ticks, trails and owned materials
                    // add up across the list; one look that throws outside its own Try ends the
                    // loop for the looks after it.
                    rig.Build(parent);
                }
            }
            catch (Exception e)
            {
                Host.Log.LogWarning("WeaponVfx " + string.Join("+", looks) + " on a hand or a foot: " + e);
            }
            finally
            {
                forceLocal = false;
                // After the build Look holds every name joined with "+", which matches no case in
                // Build; it serves only the names in later warnings.
                rig.Look = string.Join("+", looks);
            }
            return rig;
        }

        private void Build(Transform weapon)
        {
            switch (Look)
            {
                case "rainbow":
                    Rainbow(weapon);
                    break;
                case "crimson":
                    Crimson(weapon);
                    break;
                case "gold":
                    Gold(weapon);
                    break;
                case "ice":
                    Ice(weapon);
                    break;
                case "green":
                    Green(weapon);
                    break;
                case "blueribbons":
                    BlueRibbons();
                    break;
                case "icedots":
                    // iceGlow and iceDots are fields that stay switched off, so a later "ice"
                    // built on the same rig also loses that part.
                    iceGlow = false;
                    Ice(weapon);
                    break;
                case "iceglow":
                    iceDots = false;
                    Ice(weapon);
                    break;

                case "goldtips":
                    GoldTips();
                    break;
                case "goldembers":
                    GoldEmbers();
                    break;
                case "goldribbons":
                    GoldRibbons();
                    break;
            }
        }

        // One host that every rig's per-frame work hangs off, instead of each component carrying its own
        // Update.  A tick that throws is dropped.
        private void LateUpdate()
        {
            float now = Time.time;
            for (int i = 0; i < ticks.Count; i++)
            {
                try
                {
                    ticks[i](now);
                }
                catch (Exception)
                {
                    // Dropping the failed tick and stepping i back keeps the loop on the next
                    // entry; the tick is gone for good, so a part that threw once stops animating
                    // while the rest carry on.
                    ticks.RemoveAt(i--);
                }
            }

            // Each frame the live trail may continue - but not across a teleport, which would stretch one
            // ribbon from one end of a place to the other.  Only the look that has trails pays for the walk.
            if (trails.Count > 0)
            {
                Vector3 now2 = transform.position;
                // 9 is the squared distance, so a move of more than 3 m in one frame counts as a
                // jump and wipes the trails.
                if (hasLast && (now2 - lastPosition).sqrMagnitude > 9f)
                {
                    foreach (TrailRenderer trail in trails)
                        if (trail != null) trail.Clear();
                }
                // The position is stored every frame, so after a cleared jump the trail starts
                // again from the new place.
                lastPosition = now2;
                hasLast = true;
            }
        }

        // Shells and the materials the rig made go with the rig, so the weapon never
        // keeps a cloak it did not ask for.
        private void OnDestroy()
        {
            // Shells are children of the weapon's mesh objects, not of the rig, so they would
            // outlive it without this.
            foreach (GameObject s in shells) if (s != null) Destroy(s);
            // owned holds the material copies the rig made with new Material; they are not freed
            // along with the GameObjects.
            foreach (UnityEngine.Object o in owned) if (o != null) Destroy(o);
        }

        // A component's build, watched: a failure names itself and leaves the weapon whole.
        private void Try(string what, Action build)
        {
            // A failing component is only logged; whatever it already added before throwing stays
            // on the rig.
            try { build(); }
            catch (Exception e) { Host.Log.LogWarning("WeaponVfx " + Look + " / " + what + ": " + e); }
        }

        // ------------------------------------------------------------- materials, components

        // A missing game material fails the component that needs it.
        private static Material Need(Material material, string what)
        {
            if (material == null) throw new InvalidOperationException("the game's material for " + what + " was not found");
            return material;
        }

        // an HDR colour from hue, saturation and value
        private static Color Hdr(float hue, float saturation, float value)
        {
            // The final true asks HSVToRGB for HDR output, so a value above 1 gives colour
            // channels above 1 for bloom.
            return Color.HSVToRGB(Mathf.Repeat(hue, 1f), Mathf.Clamp01(saturation), value, true);
        }

        // a hue drifting slowly over time, offset by a phase
        private static float Hue(float t, float phase)
        {
            // The hue swings between 0.23 and 0.85 and never wraps, so the drift stays in that
            // band.
            return 0.54f + 0.31f * Mathf.Sin(t * 0.55f + phase);
        }

        // A particle system of its own, parented to the rig.  Looped, no gravity, no start rotation.
        private ParticleSystem Emitter(string name, Material material,
            ParticleSystemRenderMode mode = ParticleSystemRenderMode.Billboard)
        {
            GameObject host = new GameObject("TD " + name);
            host.transform.SetParent(transform, false);
            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            // A fresh system may start playing as soon as it is added; it is stopped and cleared
            // so the settings below apply before the first particle.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.prewarm = false;
            main.gravityModifier = 0f;
            // Hierarchy scaling lets the rig's inverse scale reach the particles, so their sizes
            // stay in true metres.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;  // the blade's scale shapes the cloud
            main.startRotation = 0f;
            main.startColor = Color.white;

            ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = mode;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.minParticleSize = 0f;
            renderer.maxParticleSize = 3f;
            return ps;
        }

        private static void Configure(ParticleSystem ps, bool world,
            float life0, float life1, float speed0, float speed1,
            float size0, float size1, float rate, float perMetre, int max)
        {
            ParticleSystem.MainModule main = ps.main;
            // A world-space request becomes local while forceLocal is set, so hand and foot
            // particles stay with their limb.
            main.simulationSpace = (world && !forceLocal) ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0, speed1);
            main.startSize = new ParticleSystem.MinMaxCurve(size0, size1);
            main.maxParticles = max;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            emission.rateOverDistance = perMetre;
            // Bursts are cleared here; Streaks adds its own after this call.
            emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
        }

        // particles appear anywhere inside a box
        private static void BoxShape(ParticleSystem ps, Vector3 size, bool randomDirection)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = size;
            // With 1 each particle leaves in a random direction rather than along the box's axis.
            shape.randomDirectionAmount = randomDirection ? 1f : 0f;
            shape.sphericalDirectionAmount = 0f;
            shape.alignToDirection = false;
        }

        // ...and at a single point
        private static void NoShape(ParticleSystem ps)
        {
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
        }

        // a particle fades in, holds, and fades out over its own life
        private static void Fade(ParticleSystem ps, float fadeIn, float fadeOut)
        {
            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, Mathf.Clamp(fadeIn, 0.02f, 0.45f)),
                        new GradientAlphaKey(1f, 1f - Mathf.Clamp(fadeOut, 0.02f, 0.5f)), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(fade);
        }

        // a particle's size follows three points over its life
        private static void Grow(ParticleSystem ps, float a, float b, float c)
        {
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, a), new Keyframe(0.5f, b), new Keyframe(1f, c)));
        }

        // a steady drift upward
        private static void Drift(ParticleSystem ps, float rise)
        {
            ParticleSystem.VelocityOverLifetimeModule drift = ps.velocityOverLifetime;
            drift.enabled = true;
            // The rise is in world space, so embers and dots go up whatever the blade's angle.
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = 0f;
            drift.y = rise;
            drift.z = 0f;
        }

        // a gentle wander
        private static void Wander(ParticleSystem ps, float strength, float frequency)
        {
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = strength;
            noise.frequency = frequency;
            noise.scrollSpeed = 0.5f;
            noise.damping = true;
            noise.quality = ParticleSystemNoiseQuality.Medium;
        }

        // ----------------------------------------------------------------- the FLAME

        // A flame: the game's own flipbook fire, cloned and reshaped to lie along the blade.  Its two
        // colour ramps go in through the custom data streams.
        private ParticleSystem Flame(Gradient core, Gradient edge,
            float from, float to, float width)
        {
            ParticleSystem ps = Fx.CloneSystem("SwordDyrnwyn", "flameball_flipbook_gradient",
                "Burny vfx");
            // The torch's fire is used only when the sword's fire cannot be found.
            if (ps == null) ps = Fx.CloneSystem("fx_Torch_Basic", "flameball_flipbook_gradient", null);
            if (ps == null) throw new InvalidOperationException("the game's flame (SwordDyrnwyn / fx_Torch_Basic) was not found");

            // the clone's own children are not wanted
            for (int i = ps.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(ps.transform.GetChild(i).gameObject);

            // from and to are fractions of the blade
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // from and to are fractions of L; the span is at least 0.1 m, so a zero or reversed
            // range still gives a small flame.
            float span = Mathf.Max(0.1f, (to - from) * L);
            Transform t = ps.transform;
            t.SetParent(transform, false);
            // The flame is centred halfway between from and to: from 0.3 and to 1 on a 1 m blade
            // put it at 0.65 m.
            t.localPosition = new Vector3(0f, 0f, ((from + to) * 0.5f) * L);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = new Vector3(width, width, span);

            ParticleSystem.EmissionModule emission = ps.emission;
            // The rate grows from 16 to 44 per second as the span goes from 0.3 to 1.6 m and stays
            // at those ends outside that range.
            emission.rateOverTime = Mathf.Lerp(16f, 44f, Mathf.InverseLerp(0.3f, 1.6f, span));
            // These values replace the rate set just above.
            if (virtualBlade)
            {
                // A hand or a foot gets a small flame: small particles at a low rate.
                ParticleSystem.MainModule main = ps.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.10f, 0.16f);
                emission.rateOverTime = 14f;
                // A local flame would spawn nothing from movement, so the per-metre rate is set to
                // zero; a world-space flame gets a shorter life and four particles per metre
                // moved.
                if (forceLocal)
                {
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    emission.rateOverDistance = 0f;
                }
                else
                {
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.28f, 0.42f);
                    emission.rateOverDistance = 4f;
                }
            }
            // The flame material reads its two colour ramps from the Custom1 and Custom2 streams,
            // so both must be set or it keeps the donor's colours.
            ParticleSystem.CustomDataModule data = ps.customData;
            data.enabled = true;
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            data.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(core));
            data.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
            data.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(edge));

            ps.Play(true);
            return ps;
        }

        // ------------------------------------------------------ the steady coloured glow

        // A steady coloured disc on the blade: the game's torch flare, cloned, tinted and placed.
        private ParticleSystem Flare(Color color, float size, Vector3 at, string name = "flare")
        {
            ParticleSystem ps = Fx.CloneSystem("fx_Torch_Basic", "light_glow", "flare");
            if (ps == null) throw new InvalidOperationException("the game's flare (fx_Torch_Basic) was not found");
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            Transform t = ps.transform;
            t.name = "TD " + name;
            t.SetParent(transform, false);
            t.localPosition = at;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;

            ParticleSystem.MainModule main = ps.main;
            main.startColor = color;
            main.startSize = size;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ps.Play(true);

            // its size breathes, quite gently
            float seed = UnityEngine.Random.value * 50f;
            ticks.Add(time =>
            {
                // The scale moves between 0.82 and 1.18; the random seed keeps flares on one
                // weapon from breathing in step.
                if (t != null) t.localScale = Vector3.one * (0.82f + 0.36f * Mathf.PerlinNoise(time * 1.7f, seed));
            });
            return ps;
        }

        // ------------------------------------------------------------------- the real Light

        // A point light on its own child, riding the weapon so it follows the swing.  It casts no shadows.
        private Light Lamp(Color color, float range, float intensity, Vector3 at)
        {
            GameObject host = new GameObject("TD look light");
            host.transform.SetParent(transform, false);
            host.transform.localPosition = at;
            Light lamp = host.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = color;
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.shadows = LightShadows.None;

            // a light has no renderer to drift, so its own pulse runs here
            float seed = UnityEngine.Random.value * 50f;
            ticks.Add(time =>
            {
                // The intensity moves between 0.82 and 1.12 times the value given.
                if (lamp != null) lamp.intensity = intensity * (0.82f + 0.30f * Mathf.PerlinNoise(time * 7f, seed));
            });
            return lamp;
        }

        // -------------------------------------------------------------- recolours the steel

        // Every model mesh of the weapon wears a coloured shell child on top of it, drawn with a copy of
        // the game's weapon-glow material.  push is passed on to WeaponKit.Push for each shell.
        private Material Shell(Transform weapon, Color color, float push)
        {
            // A virtual blade has no mesh, so null goes back and every pulse ticker checks for it
            // before adding itself.
            if (virtualBlade) return null;   // a hand or a foot gets no shell

            Material template = WeaponKit.GlowTemplate();
            if (template == null)
                throw new InvalidOperationException("the game's weapon-glow material (Unlit/WeaponGlow) was not found");

            Material material = new Material(template);
            material.SetColor("_Color", color);
            // These edge-fading and vertex-push values replace the ones copied from the game's
            // template.
            material.SetVector("_EdgeFading", new Vector4(-100f, -50f, -100f, -50f));
            material.SetFloat("_VertPush", 0.0005f);
            // The one material is shared by every shell, so a colour change recolours them all at
            // once.
            owned.Add(material);

            int built = 0;
            foreach (MeshFilter filter in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                // Without this check a second look would put shells on the first look's ribbons
                // and shells.
                if (Blade.Ours(filter.transform, weapon)) continue;   // a ribbon of ours carries a mesh too
                if (filter.GetComponent<MeshRenderer>() == null) continue;

                GameObject shell = new GameObject("TD aura shell");
                shell.layer = filter.gameObject.layer;
                shell.transform.SetParent(filter.transform, false);
                shell.transform.localPosition = Vector3.zero;
                shell.transform.localRotation = Quaternion.identity;
                shell.transform.localScale = Vector3.one;

                shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer renderer = shell.AddComponent<MeshRenderer>();
                // Every submesh gets the same material; at least one slot is kept even if the mesh
                // reports none.
                Material[] slots = new Material[Mathf.Max(1, filter.sharedMesh.subMeshCount)];
                for (int i = 0; i < slots.Length; i++) slots[i] = material;
                renderer.sharedMaterials = slots;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                WeaponKit.Push(renderer, push);
                shells.Add(shell);
                built++;
            }

            if (built == 0)
                Host.Log.LogWarning("WeaponVfx " + Look + ": no mesh to put the aura on.");
            return material;
        }

        // ------------------------------------------------------------- ribbons (TrailRenderer)

        // One long-lived ribbon on its own child.
        private TrailRenderer Ribbon(string name, Vector3 at, Gradient colour, float seconds, float width, Material material)
        {
            GameObject host = new GameObject("TD " + name);
            host.transform.SetParent(transform, false);
            host.transform.localPosition = at;

            TrailRenderer trail = host.AddComponent<TrailRenderer>();
            trail.sharedMaterial = material;
            trail.time = seconds;
            trail.minVertexDistance = 0.03f;
            trail.startWidth = width;
            trail.endWidth = 0f;
            trail.colorGradient = colour;
            trail.numCapVertices = 2;
            trail.numCornerVertices = 2;
            trail.alignment = LineAlignment.View;
            trail.textureMode = LineTextureMode.Stretch;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = true;
            trail.autodestruct = false;
            // Only trails in this list are cleared when the weapon jumps.
            trails.Add(trail);
            return trail;
        }

        // ---------------------------------------------------------------- the looks

        // The rainbow sword: a colour shell on the steel, rainbow sparkles around the blade, glints
        // along it, a bright ball with a halo at the pommel and a light.
        private void Rainbow(Transform weapon)
        {
            Material shell = null;
            // The shell starts at the colour the ticker gives at time zero.
            Try("aura", () => shell = Shell(weapon, Hdr(Hue(0f, 0f), 0.85f, 2.2f), 0.016f));

            // glints along the blade, in four sections
            var glints = new List<ParticleSystem>();
            Try("glints", () =>
            {
                Material glint = Need(WeaponKit.Disc(), "the glints");
                for (int i = 0; i < 4; i++)
                {
                    ParticleSystem g = Emitter("rainbow glints " + i, glint);
                    // Four boxes, each a quarter of L long, cover the blade end to end: centres at
                    // 0.125, 0.375, 0.625 and 0.875 of L.
                    g.transform.localPosition = new Vector3(0f, 0f, (i + 0.5f) / 4f * L);
                    // Glint size follows the blade length but stops at 1.4 times.
                    float gs = Mathf.Min(K, 1.4f);
                    Configure(g, false, 0.35f, 0.6f, 0f, 0f, 0.06f * gs, 0.11f * gs, 26f, 0f, 120);
                    // The box is never narrower than 0.12 m, so a thin blade still shows glints.
                    BoxShape(g, new Vector3(Mathf.Max(G, 0.08f) * 1.5f, Mathf.Max(G, 0.08f) * 1.5f, L / 4f), false);
                    Fade(g, 0.25f, 0.5f);
                    g.Play(true);
                    glints.Add(g);
                }
            });

            // sparkles in a cloud around the blade
            Try("sparkles", () =>
            {
                ParticleSystem s = Emitter("rainbow sparkles",
                    WeaponKit.Poof() ?? Need(WeaponKit.Disc(), "the sparkles"), ParticleSystemRenderMode.Billboard);
                s.transform.localPosition = new Vector3(0f, 0f, L * 0.50f);
                // Hand means a world-space hand or foot, whose particles live shorter so they stay
                // close to a moving limb.
                Configure(s, true, Hand ? 0.4f : 0.6f, Hand ? 0.7f : 1.1f, 0.05f, 0.3f, 0.03f, 0.075f, 40f, 0f, 200);
                BoxShape(s, new Vector3(G * 3.5f + 0.25f, G * 3.5f + 0.25f, L * 1.05f), true);
                Gradient rainbow = new Gradient();
                rainbow.SetKeys(new[]
                {
                    new GradientColorKey(Hdr(0.78f, 0.80f, 1.0f), 0f), new GradientColorKey(Hdr(0.88f, 0.80f, 1.0f), 0.2f),
                    new GradientColorKey(Hdr(0.62f, 0.75f, 1.0f), 0.4f), new GradientColorKey(Hdr(0.50f, 0.70f, 1.0f), 0.6f),
                    new GradientColorKey(Hdr(0.33f, 0.80f, 1.0f), 0.8f), new GradientColorKey(Hdr(0.80f, 0.20f, 1.0f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                ParticleSystem.MinMaxGradient colour = new ParticleSystem.MinMaxGradient(rainbow);
                colour.mode = ParticleSystemGradientMode.RandomColor;   // each particle picks a colour from the gradient
                ParticleSystem.MainModule main = s.main;
                main.startColor = colour;
                Fade(s, 0.2f, 0.5f);
                Grow(s, 0.2f, 1f, 0.1f);
                s.Play(true);
            });

            // the bright ball where the pommel ends
            Material ballMaterial = null;
            Material haloMaterial = null;
            Try("pommel", () =>
            {
                Material ball = Need(WeaponKit.Disc(), "the pommel ball");
                // The ball gets its own copy so its tint can change without touching the shared
                // disc material.
                ballMaterial = new Material(ball);
                owned.Add(ballMaterial);
                ParticleSystem d = Emitter("rainbow pommel ball", ballMaterial, ParticleSystemRenderMode.Billboard);
                d.transform.localPosition = new Vector3(0f, 0f, -0.07f);
                float bs = 0.2f * Mathf.Min(K, 1.3f);
                // A single particle living 100 s with rate 2 is replaced almost at once when it
                // dies, so the ball looks steady.
                Configure(d, false, 100f, 100f, 0f, 0f, bs, bs, 2f, 0f, 1);
                NoShape(d);
                d.Play(true);

                // a soft halo around the ball, on its own material so its tint can be set apart
                ParticleSystem h = Flare(Color.white, 0.8f * Mathf.Min(K, 1.3f), new Vector3(0f, 0f, -0.07f), "rainbow pommel halo");
                // The halo's copied material is replaced with one more copy so that tinting it
                // leaves the flare's own material alone.
                haloMaterial = new Material(h.GetComponent<ParticleSystemRenderer>().sharedMaterial);
                owned.Add(haloMaterial);
                h.GetComponent<ParticleSystemRenderer>().sharedMaterial = haloMaterial;
                ParticleSystem.MainModule m = h.main;
                m.startColor = new Color(1f, 1f, 1f, 0.55f);
            });

            Light lamp = null;
            Try("light", () =>
            {
                lamp = Lamp(Hdr(Hue(0f, 0f), 0.80f, 1.0f), 5.5f * K, 1.6f, new Vector3(0f, 0f, L * 0.50f));
            });

            // ONE ticker for the whole look: every part walks the same drifting hue, each at its own phase.
            ticks.Add(t =>
            {
                if (shell != null) shell.SetColor("_Color", Hdr(Hue(t, 0f), 0.85f, 2.2f));
                for (int i = 0; i < glints.Count; i++)
                    if (glints[i] != null)
                    {
                        ParticleSystem.MainModule main = glints[i].main;
                        // Each glint section is 1.2 apart in phase, so the colours move along the
                        // blade.
                        main.startColor = Hdr(Hue(t, i * 1.2f), 0.85f, 1.4f);
                    }
                if (ballMaterial != null) ballMaterial.SetColor("_TintColor", Hdr(Hue(t, 2.3f), 0.9f, 1f));
                if (haloMaterial != null) haloMaterial.SetColor("_TintColor", Hdr(Hue(t, 2.3f), 0.9f, 1f) * new Color(1f, 1f, 1f, 0.5f));
                if (lamp != null) lamp.color = Hdr(Hue(t, 0.6f), 0.8f, 1f);
            });
        }

        // The crimson sword: a red shell, fire along the blade, a red flare and a red light.
        private void Crimson(Transform weapon)
        {
            Material shell = null;
            // A red channel above 1 makes the shell bloom.
            Try("aura", () => shell = Shell(weapon, new Color(3.4f, 0.10f, 0.16f, 1f), 0.020f));

            Try("flames", () =>
            {
                Flame(
                    WeaponKit.Ramp(new Color(2.0f, 0.55f, 0.45f), new Color(0.35f, 0.02f, 0.03f)),
                    WeaponKit.Ramp(new Color(1.7f, 0.00f, 0.06f), new Color(0.70f, 0.00f, 0.03f)),
                    0f, 1f, Mathf.Clamp(G * 0.6f, 0.07f, 0.16f));
            });

            Try("flare", () => { Flare(new Color(1f, 0.10f, 0.15f, 0.12f), 2f * K, new Vector3(0f, 0f, L * 0.55f), "flare"); });
            Try("light", () => { Lamp(new Color(1f, 0.12f, 0.10f), 6f * K, 2.4f, new Vector3(0f, 0f, L * 0.5f)); });

            // the shell's red pulses
            float seed = UnityEngine.Random.value * 40f;
            if (shell != null)
                ticks.Add(t =>
                {
                    // The red moves between 0.90 and 1.08 of 3.4.
                    float p = 0.90f + 0.18f * Mathf.PerlinNoise(t * 3.2f, seed);
                    shell.SetColor("_Color", new Color(3.4f * p, 0.10f, 0.16f, 1f));
                });
        }

        // The golden sword: fire on the upper blade, a flare, a warm light, orbiting ribbons, floating
        // orbs and rising embers.
        private void Gold(Transform weapon)
        {
            Try("flames", () =>
            {
                Flame(
                    WeaponKit.Ramp(new Color(2.0f, 1.35f, 0.25f), new Color(0.50f, 0.28f, 0.00f)),
                    WeaponKit.Ramp(new Color(2.0f, 0.55f, 0.00f), new Color(0.90f, 0.28f, 0.00f)),
                    0.3f, 1f, Mathf.Clamp(G * 0.6f, 0.07f, 0.16f));
            });

            Try("flare", () => { Flare(new Color(1f, 0.62f, 0.15f, 0.11f), 2f * K, new Vector3(0f, 0f, L * 0.70f), "flare"); });
            Try("light", () => { Lamp(new Color(1f, 0.62f, 0.20f), 6.5f * K, 2.2f, new Vector3(0f, 0f, L * 0.6f)); });

            // Six ribbons along the blade, white-hot to gold, fading out.  Each one's size comes from its index.
            Try("ribbons", () =>
            {
                Material ribbon = Need(WeaponKit.Trail(), "the ribbons");
                Gradient gold = new Gradient();
                gold.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.95f, 0.70f), 0f), new GradientColorKey(new Color(1f, 0.72f, 0.22f), 0.35f), new GradientColorKey(new Color(1f, 0.50f, 0.05f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.4f), new GradientAlphaKey(0f, 1f) });
                float[] points = { 0.28f, 0.46f, 0.62f, 0.78f, 0.92f, 1f };
                for (int i = 0; i < points.Length; i++)
                {
                    // Ribbons farther up linger longer and are thinner: the first lasts 0.55 s at
                    // 0.036 m, the sixth 1.0 s at 0.021 m.
                    float dwell = 0.55f + 0.09f * i;
                    TrailRenderer r = Ribbon("gold ribbon " + i, new Vector3(0f, 0f, points[i] * L), gold, dwell, 0.036f - 0.003f * i, ribbon);
                    // each ribbon point orbits a little of its own, so the bundle opens out along the blade
                    // instead of sitting glued to the centre line
                    Transform point = r.transform;
                    // The point circles its rest spot in the blade's cross-section; the circle and
                    // speed grow with the index, 0.025 m at 5.5 rad/s for the first.
                    Vector3 home = point.localPosition;
                    float radius = 0.025f + 0.012f * i;
                    float speed = 5.5f + 1.3f * i;
                    float phase = i * 1.7f;
                    ticks.Add(t =>
                    {
                        if (point != null)
                            point.localPosition = home + new Vector3(Mathf.Cos(t * speed + phase), Mathf.Sin(t * speed + phase), 0f) * radius;
                    });
                }
            });

            // soft golden orbs that leave the blade and wander
            Try("orbs", () =>
            {
                ParticleSystem c = Emitter("gold orbs", Need(WeaponKit.Disc(), "the orbs"), ParticleSystemRenderMode.Billboard);
                c.transform.localPosition = new Vector3(0f, 0f, L * 0.60f);
                // Orb size follows K, held between 0.7 and 1.5.
                float cs = Mathf.Clamp(K, 0.7f, 1.5f);
                // 2.5 per metre adds orbs as the weapon moves through the world.
                Configure(c, true, 2.2f, 3.6f, 0.10f, 0.35f, 0.090f * cs, 0.20f * cs, 4f, 2.5f, 120);
                BoxShape(c, new Vector3(G * 3f + 0.1f, G * 3f + 0.1f, L * 0.9f), true);
                ParticleSystem.MainModule main = c.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.78f, 0.28f, 0.6f), new Color(1f, 0.93f, 0.55f, 0.75f));
                Fade(c, 0.15f, 0.35f);
                Grow(c, 0.6f, 1f, 0.85f);
                Wander(c, 0.12f, 0.6f);
                c.Play(true);
            });

            // hot little embers that lift off the blade
            Try("embers", () =>
            {
                ParticleSystem e = Emitter("gold embers", Need(WeaponKit.Pixel(), "the embers"), ParticleSystemRenderMode.Billboard);
                e.transform.localPosition = new Vector3(0f, 0f, L * 0.65f);
                Configure(e, true, 0.8f, 1.6f, 0.05f, 0.3f, 0.015f, 0.03f, 14f, 0f, 100);
                BoxShape(e, new Vector3(G * 2f + 0.05f, G * 2f + 0.05f, L * 0.7f), true);
                ParticleSystem.MainModule main = e.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.12f, 1f), new Color(1f, 0.85f, 0.35f, 1f));
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                Fade(e, 0.1f, 0.5f);
                Drift(e, 0.35f);
                e.Play(true);
            });
        }

        // The ice sword: a blue shell, floating dots and cold flakes, a blue flare and a blue light.
        private void Ice(Transform weapon)
        {
            Material shell = null;
            Try("aura", () => shell = Shell(weapon, new Color(0.08f, 1.3f, 2.3f, 1f), 0.020f));

            // pale blue dots drifting up around the blade
            if (iceDots)
            {
                Try("dots", () =>
                {
                    ParticleSystem d = Emitter("ice dots", Need(WeaponKit.Disc(), "the dots"), ParticleSystemRenderMode.Billboard);
                    d.transform.localPosition = new Vector3(0f, 0f, L * 0.6f);
                    Configure(d, true, Hand ? 1.2f : 2.4f, Hand ? 1.8f : 4.2f, 0f, 0.12f, 0.020f, 0.045f, 17f, 0f, 160);
                    BoxShape(d, new Vector3(0.55f + G, 0.55f + G, L * 1.3f), true);
                    ParticleSystem.MainModule main = d.main;
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 0.93f, 1f, 1f), new Color(0.85f, 1f, 1f, 1f));
                    Fade(d, 0.2f, 0.35f);
                    Drift(d, 0.14f);
                    Wander(d, 0.25f, 0.7f);
                    d.Play(true);
                });
            }

            // little cold flakes, turning as they go
            if (iceDots)
            {
                Try("pixels", () =>
                {
                    ParticleSystem p = Emitter("ice pixels", Need(WeaponKit.Cold(), "the pixels"), ParticleSystemRenderMode.Billboard);
                    p.transform.localPosition = new Vector3(0f, 0f, L * 0.65f);
                    Configure(p, true, Hand ? 0.9f : 1f, Hand ? 1.4f : 2f, 0.05f, 0.3f, 0.030f, 0.06f, 9f, 0f, 80);
                    BoxShape(p, new Vector3(0.45f + G, 0.45f + G, L * 1.1f), true);
                    ParticleSystem.MainModule main = p.main;
                    main.startColor = Color.white;
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                    Fade(p, 0.15f, 0.5f);
                    Wander(p, 0.20f, 0.8f);
                    p.Play(true);
                });
            }

            // the flare and the light sit lower on a hand or a foot
            float glowLow = virtualBlade ? 0.45f : 0.85f;
            float lightLow = virtualBlade ? 0.40f : 0.75f;
            if (iceGlow)
            {
                Try("flare", () => { Flare(new Color(0.20f, 0.85f, 1f, 0.20f), 1.6f * K, new Vector3(0f, 0f, L * glowLow), "flare"); });

                Try("light", () => { Lamp(new Color(0.15f, 0.75f, 1f), 6f * K, 2f, new Vector3(0f, 0f, L * lightLow)); });
            }

            // the shell's blue pulses on its own clock
            float seed = UnityEngine.Random.value * 40f;
            if (shell != null)
                ticks.Add(t =>
                {
                    // All three channels scale together between 0.92 and 1.08, so the hue holds
                    // while the brightness pulses.
                    float p = 0.92f + 0.16f * Mathf.PerlinNoise(t * 2.1f, seed);
                    shell.SetColor("_Color", new Color(0.08f * p, 1.3f * p, 2.3f * p, 1f));
                });
        }

        // The green sword: a green shell, green and cyan streaks, a pale puff and a green light.
        private void Green(Transform weapon)
        {
            Material shell = null;
            Try("aura", () => shell = Shell(weapon, new Color(0.22f, 2.0f, 0.30f, 1f), 0.012f));

            Try("streaks", () => Streaks("green streaks", new Color(0.15f, 1.00f, 0.25f, 1f), new Color(0.65f, 1.00f, 0.30f, 1f),
                100f, 0.4f, 0.8f, 2.5f, 6.5f, true));
            Try("cyan streaks", () => Streaks("cyan streaks", new Color(0.30f, 0.90f, 1f, 1f), new Color(0.90f, 1.00f, 1f, 1f),
                30f, 0.25f, 0.5f, 3f, 8f, false));

            Try("puff", () => { Flare(new Color(0.75f, 0.95f, 1f, 0.22f), 1.4f * K, new Vector3(0f, 0f, L * 0.5f), "green puff"); });

            Try("light", () => { Lamp(new Color(0.25f, 1f, 0.35f), 5.5f * K, 1.8f, new Vector3(0f, 0f, L * 0.5f)); });

            float seed = UnityEngine.Random.value * 40f;
            if (shell != null)
                ticks.Add(t =>
                {
                    float p = 0.90f + 0.20f * Mathf.PerlinNoise(t * 2.6f, seed);
                    shell.SetColor("_Color", new Color(0.22f * p, 2.0f * p, 0.30f * p, 1f));
                });
        }

        // A hand or a foot rig whose particles run in world space: those get shorter lives.
        private bool Hand { get { return virtualBlade && !forceLocal; } }

        // ------------------------------------------------------------------ the partial looks

        // Fire on the upper blade only.
        private void GoldTips()
        {
            Try("gold tips", () =>
            {
                Flame(
                    WeaponKit.Ramp(new Color(2.0f, 1.35f, 0.25f), new Color(0.50f, 0.28f, 0.00f)),
                    WeaponKit.Ramp(new Color(2.0f, 0.55f, 0.00f), new Color(0.90f, 0.28f, 0.00f)),
                    0.45f, 1f, Mathf.Clamp(G * 0.6f, 0.07f, 0.16f));
            });
        }

        private void GoldEmbers()
        {
            // hot specks lifting off the blade
            Try("gold embers", () =>
            {
                ParticleSystem e = Emitter("gold embers", Need(WeaponKit.Pixel(), "the embers"), ParticleSystemRenderMode.Billboard);
                e.transform.localPosition = new Vector3(0f, 0f, L * 0.65f);
                Configure(e, true, Hand ? 0.4f : 0.8f, Hand ? 0.7f : 1.6f, 0.05f, 0.3f, 0.015f, 0.03f, 14f, 0f, 100);
                BoxShape(e, new Vector3(G * 2f + 0.05f, G * 2f + 0.05f, L * 0.7f), true);
                ParticleSystem.MainModule main = e.main;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.12f, 1f), new Color(1f, 0.85f, 0.35f, 1f));
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
                Fade(e, 0.1f, 0.5f);
                Drift(e, 0.35f);
                e.Play(true);
            });
        }

        private void GoldRibbons()
        {
            Try("gold ribbons", () =>
            {
                Material ribbon = Need(WeaponKit.Trail(), "the ribbons");
                Gradient gold = new Gradient();
                gold.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 0.95f, 0.70f), 0f), new GradientColorKey(new Color(1f, 0.72f, 0.22f), 0.35f), new GradientColorKey(new Color(1f, 0.50f, 0.05f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.4f), new GradientAlphaKey(0f, 1f) });
                float[] points = { 0.5f, 0.9f };
                for (int i = 0; i < points.Length; i++)
                {
                    float dwell = 0.45f;
                    TrailRenderer r = Ribbon("gold ribbon " + i, new Vector3(0f, 0f, points[i] * L), gold, dwell, 0.034f - 0.004f * i, ribbon);
                    Transform point = r.transform;
                    Vector3 home = point.localPosition;
                    float radius = 0.03f + 0.012f * i;
                    float speed = 5.5f + 1.3f * i;
                    float phase = i * 1.7f;
                    ticks.Add(t =>
                    {
                        if (point != null)
                            point.localPosition = home + new Vector3(Mathf.Cos(t * speed + phase), Mathf.Sin(t * speed + phase), 0f) * radius;
                    });
                }
            });
        }

        private void BlueRibbons()
        {
            Try("ribbons", () =>
            {
                Material ribbon = Need(WeaponKit.Trail(), "the ribbons");
                Gradient blue = new Gradient();
                blue.SetKeys(
                    new[] { new GradientColorKey(new Color(0.85f, 0.97f, 1f), 0f), new GradientColorKey(new Color(0.35f, 0.80f, 1f), 0.35f), new GradientColorKey(new Color(0.10f, 0.45f, 1f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.4f), new GradientAlphaKey(0f, 1f) });
                for (int i = 0; i < 6; i++)
                {
                    // Six ribbons spread evenly from 0.28 to 1 of the blade: 0.28, 0.424, 0.568
                    // and so on.
                    float along = Mathf.Lerp(0.28f, 1f, i / 5f);
                    float dwell = 0.55f + 0.09f * i;
                    TrailRenderer r = Ribbon("blue ribbon " + i, new Vector3(0f, 0f, along * L), blue, dwell, 0.036f - 0.003f * i, ribbon);
                    Transform point = r.transform;
                    Vector3 home = point.localPosition;
                    float radius = 0.025f + 0.012f * i;
                    float speed = 5.5f + 1.3f * i;
                    float phase = i * 1.7f;
                    ticks.Add(t =>
                    {
                        if (point != null)
                            point.localPosition = home + new Vector3(Mathf.Cos(t * speed + phase), Mathf.Sin(t * speed + phase), 0f) * radius;
                    });
                }
            });
        }

        // Fast stretched streaks leaving the blade and slowing down over their life.
        private ParticleSystem Streaks(string name, Color c0, Color c1,
            float rate, float life0, float life1, float speed0, float speed1, bool bursts)
        {
            ParticleSystem ps = Emitter(name, Need(WeaponKit.Pixel(), "the streaks"), ParticleSystemRenderMode.Stretch);
            ps.transform.localPosition = new Vector3(0f, 0f, L * 0.55f);
            // The rate grows with blade length up to 1.5 times; 400 caps the particles alive.
            Configure(ps, true, life0, life1, speed0, speed1, 0.012f, 0.026f, rate * Mathf.Min(K, 1.5f), 0f, 400);
            BoxShape(ps, new Vector3(G * 1.2f + 0.04f, G * 1.2f + 0.04f, L * 0.95f), true);

            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            // no added velocity; the speed modifier slows each streak down over its life
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 0f;
            velocity.y = 0f;
            velocity.z = 0f;
            // The speed falls from full to 0.08 of itself over a streak's life.
            velocity.speedModifier = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.08f)));

            Fade(ps, 0.05f, 0.6f);

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched particles are drawn seven times their size long, plus a small share of
            // their speed.
            r.lengthScale = 7f;
            r.velocityScale = 0.05f;
            r.cameraVelocityScale = 0f;

            // a repeating burst on top of the steady stream
            if (bursts)
                ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 14, 22, (short)0, 1.3f) });

            ps.Play(true);
            return ps;
        }
    }
}
