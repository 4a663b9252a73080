/*
 * Builds a small looping particle glow under a relic model by cloning emitters from an effect
 * template. Attach creates an inactive root at the mesh bounds centre and selects emitters by
 * name. It strips each clone's scripts, audio, lights and physics, calls Configure to overwrite
 * its modules, and gives its renderer private material copies reset to white. Those copies are
 * recorded on a RelicParticleMaterials component on the root, whose OnDestroy frees them when the
 * root is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Components;

/// Native particles from status and vanilla effect prefabs only—no mods,
/// textures or custom shader instances.
internal static class RelicParticles
{
    /// <summary>
    /// Returns the active root, or destroys the partial root and throws InvalidOperationException
    /// when no emitter in the template qualifies. bounds is used in the model's local space: its
    /// centre places the root and its extents size the emission shapes in Configure.
    /// </summary>
    internal static GameObject Attach(Transform model, GameObject template, Color tint,
        bool core, Bounds bounds)
    {
        var root = new GameObject(core ? "CoreHealthOrbit" : "ShardSparks");
        root.transform.SetParent(model, false);
        root.transform.localPosition = bounds.center;
        // The root stays inactive while clones are built and configured, so no clone plays with
        // the template's settings first; it is activated only once at least one clone exists.
        root.SetActive(false);
        // Every material copied below is added to this component, so the copies are destroyed
        // along with the root.
        var materials = root.AddComponent<RelicParticleMaterials>();

        // Core relics take the trail and flake emitters; shards take the
        // first emitter only.
        var any = 0;
        // Inactive children are searched as well, and names are compared in lower case. Example:
        // emitters named Trail_A, Glow and Flake_B give two core clones, with Glow skipped.
        foreach (var sourceSystem in template.GetComponentsInChildren<ParticleSystem>(true))
        {
            var lowerName = sourceSystem.name.ToLowerInvariant();
            // trail is worked out for every emitter but only matters for core clones: it picks the
            // clone name and, in Configure, a rate of 18 instead of 8 per second.
            var trail = lowerName.Contains("trail");
            if (core && !trail && !lowerName.Contains("flake"))
            {
                continue;
            }

            // any counts the clones made so far, so a shard call stops after its first clone,
            // while core calls scan every emitter.
            if (!core && any > 0)
            {
                break;
            }

            // Passing false keeps the source's local transform values, which are then reset so
            // each clone sits exactly at the root, the bounds centre.
            var copy = UnityEngine.Object.Instantiate(
                sourceSystem.gameObject, root.transform, false);
            copy.name = core ? (trail ? "HealthTrails" : "HealthFlakes") : "Sparks";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;

            // Scripts, audio sources, lights, colliders and rigidbodies are removed at once with
            // DestroyImmediate, so none of them is still present when the clone becomes active.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(behaviour);
            }
            foreach (var source in copy.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(source);
            }
            foreach (var light in copy.GetComponentsInChildren<Light>(true))
            {
                UnityEngine.Object.DestroyImmediate(light);
            }
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            // A clone can hold nested emitters; each one is stopped and cleared, then configured
            // with the trail flag of its top-level emitter.
            foreach (var system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Configure(system, tint, core, trail, bounds);
                // Renderers are forced on, and shadows are off in both directions, so the tiny
                // particles add no shadow work.
                var renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    // Clone only here; settings remain native copies of the
                    // vanilla hit-spark/potion particles. No mod shader/texture.
                    var materials_ = renderer.sharedMaterials;
                    // Each non-null slot is replaced by a new Material copy, so the template's
                    // shared materials are never edited. Null slots are left as they are.
                    for (var m = 0; m < materials_.Length; m++)
                    {
                        if (materials_[m] != null)
                        {
                            materials_[m] = new Material(materials_[m]);
                            materials.All.Add(materials_[m]);
                            // Reset the colour properties to white on this
                            // private copy so the particle tint shows through.
                            foreach (var property in
                                new[] { "_Color", "_TintColor", "_EmissionColor" })
                            {
                                if (materials_[m].HasProperty(property))
                                {
                                    materials_[m].SetColor(property, Color.white);
                                }
                            }
                        }
                    }
                    // sharedMaterials hands back a copy of the array, so the edited array must be
                    // assigned back for the copies to be used.
                    renderer.sharedMaterials = materials_;
                    // The trail material gets the same private copy and white reset, because
                    // Configure keeps and restyles trails on emitters that already have them.
                    if (renderer.trailMaterial != null)
                    {
                        var trailMaterial = new Material(renderer.trailMaterial);
                        materials.All.Add(trailMaterial);
                        foreach (var property in
                            new[] { "_Color", "_TintColor", "_EmissionColor" })
                        {
                            if (trailMaterial.HasProperty(property))
                            {
                                trailMaterial.SetColor(property, Color.white);
                            }
                        }
                        renderer.trailMaterial = trailMaterial;
                    }
                }
            }

            // Activating the clone while the root is inactive only marks it active; it starts
            // running when the root is activated below.
            copy.SetActive(true);
            any++;
        }
        // When nothing matched, the empty root is removed right away so the model is left as it
        // was, and the exception names the template.
        if (any == 0)
        {
            UnityEngine.Object.DestroyImmediate(root);
            throw new InvalidOperationException(
                "No suitable native particles in " + template.name);
        }

        root.SetActive(true);
        // Unity can leave the cloned native emitter stopped until its next
        // cycle. Start this formerly inactive copy in its bounded state.
        foreach (var clone in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Play(false) starts only this system; nested systems are reached by the loop itself.
            clone.Play(false);
        }
        return root;
    }

    /// <summary>
    /// Overwrites most particle modules; modules not set here, such as the renderer or texture
    /// sheet animation, keep the source's values. Core emitters spawn motionless on a sphere
    /// surface and are swirled by orbital velocity, while shard emitters spawn inside a box and
    /// drift slowly under slight gravity.
    /// </summary>
    internal static void Configure(ParticleSystem system, Color tint,
        bool core, bool trail, Bounds bounds)
    {
        var main = system.main;
        main.loop = true;
        main.prewarm = false;
        main.playOnAwake = true;
        main.duration = 1f;
        main.startDelay = 0f;
        main.stopAction = ParticleSystemStopAction.None;
        // Local simulation and scaling keep the particles attached to the relic and scaled with it
        // as it moves.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startColor = tint;
        main.startLifetime = core ? 0.65f : 0.28f;
        main.startSpeed = core ? 0f : new ParticleSystem.MinMaxCurve(0.06f, 0.18f);
        main.startSize3D = false;
        main.startSize = core ?
            new ParticleSystem.MinMaxCurve(0.012f, 0.022f) :
            new ParticleSystem.MinMaxCurve(0.006f, 0.012f);
        main.gravityModifier = core ? 0f : 0.08f;
        // Lifetime times rate stays under this cap: a core trail at 18/s for 0.65 s holds about 12
        // particles against 32, and a shard emitter at 12/s for 0.28 s holds about 3 against 16.
        main.maxParticles = core ? 32 : 16;
        // Off-screen systems pause and then simulate the skipped time once they are visible again.
        main.cullingMode =
            ParticleSystemCullingMode.PauseAndCatchup;

        var emission = system.emission;
        emission.enabled = true;
        // Bursts copied from the source effect are cleared, so particles come only from the steady
        // rate.
        emission.SetBursts(new ParticleSystem.Burst[] { });
        emission.rateOverTime = core ? (trail ? 18f : 8f) : 12f;
        emission.rateOverDistance = 0f;

        var shape = system.shape;
        shape.enabled = true;
        shape.position = Vector3.zero;
        shape.rotation = Vector3.zero;
        shape.scale = Vector3.one;
        shape.shapeType = core ?
            ParticleSystemShapeType.Sphere : ParticleSystemShapeType.Box;
        // The sphere radius is the largest half-extent plus 0.035; extents (0.1, 0.25, 0.1) give
        // 0.285. A radiusThickness of 0 emits from the surface only.
        shape.radius = Mathf.Max(bounds.extents.x,
            bounds.extents.y, bounds.extents.z) + 0.035f;
        shape.radiusThickness = 0f;
        if (!core)
        {
            // The box shape uses scale instead: 80% of the mesh size, so shard sparks start inside
            // the relic's outline.
            shape.scale = bounds.size * 0.8f;
        }

        var velocity = system.velocityOverLifetime;
        // Orbital velocity swirls the core particles around the relic.
        velocity.enabled = core;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = 0f;
        velocity.y = 0f;
        velocity.z = 0f;
        // All linear velocity is zeroed and startSpeed is 0 for cores, so core particles only
        // circle, mostly around local Y with a slight tilt from X.
        velocity.orbitalX = core ? 0.35f : 0f;
        velocity.orbitalY = core ? 2.5f : 0f;
        velocity.orbitalZ = 0f;
        velocity.orbitalOffsetX = 0f;
        velocity.orbitalOffsetY = 0f;
        velocity.orbitalOffsetZ = 0f;
        velocity.radial = 0f;
        velocity.speedModifier = 1f;

        // Modules that could push particles, make them collide or spawn more of them are turned
        // off, so motion comes only from the settings above.
        var force = system.forceOverLifetime;
        force.enabled = false;
        var noise = system.noise;
        noise.enabled = false;
        var limit = system.limitVelocityOverLifetime;
        limit.enabled = false;
        var collision = system.collision;
        collision.enabled = false;
        var external = system.externalForces;
        external.enabled = false;
        var sub = system.subEmitters;
        sub.enabled = false;
        var colorBySpeed = system.colorBySpeed;
        colorBySpeed.enabled = false;
        var sizeBySpeed = system.sizeBySpeed;
        sizeBySpeed.enabled = false;
        var sizeOverLifetime = system.sizeOverLifetime;
        sizeOverLifetime.enabled = false;
        var inherit = system.inheritVelocity;
        inherit.enabled = false;

        var colorOverLifetime = system.colorOverLifetime;
        colorOverLifetime.enabled = true;
        // Alpha rises from 0 to full within the first 12% of a particle's life and falls back to 0
        // by its end. The colour keys are white, so the start tint is kept.
        var fade = new Gradient();
        fade.SetKeys(
            new[]
            {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f),
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.12f),
                new GradientAlphaKey(0f, 1f),
            });
        colorOverLifetime.color = fade;

        var trails = system.trails;
        // Emitters without trails keep them off; existing trails become short local ribbons that
        // use the same fade along their length.
        if (trails.enabled)
        {
            trails.worldSpace = false;
            trails.lifetime = 0.18f;
            trails.minVertexDistance = 0.005f;
            trails.inheritParticleColor = true;
            trails.colorOverLifetime = Color.white;
            trails.colorOverTrail = fade;
            trails.widthOverTrail = 0.4f;
        }
    }
}

/// <summary>
/// Owns the material copies made by Attach so they are freed when the particle root is destroyed.
/// </summary>
internal sealed class RelicParticleMaterials : MonoBehaviour
{
    internal readonly List<Material> All = new List<Material>();
    private void OnDestroy()
    {
        foreach (var material in All)
        {
            if (material != null)
            {
                // Destroy is deferred and is used in play mode; outside play mode DestroyImmediate
                // frees each copy at once.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(material);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(material);
                }
            }
        }
    }
}
