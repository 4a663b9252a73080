using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// The fog over a storm: a cloned mist effect set on the water at the
/// event's position, its particles faded with the storm's strength.
/// </summary>
internal sealed class SeaFog
{
    /// <summary>
    /// Stays null when no mist effect was found; Fade and Destroy then do nothing.
    /// </summary>
    private GameObject root;
    private ParticleSystem system;
    private ParticleSystem.Particle[] buffer;
    private float next;

    // The mist's full alpha, about 140/255.
    private const float Alpha = 0.55f;

    internal static SeaFog Create(Vector3 at)
    {
        var fog = new SeaFog();

        // The swamp mist of the game's ocean clouds, or else the swamp mist itself.
        ParticleSystem swamp = Fx.CloneSystem("vfx_ocean_clouds", "swamp_mist")
            ?? Fx.CloneSystem("vfx_swamp_mist", "mist");
        if (swamp == null)
        {
            SeaLog.Limited("sea.fog", "events: the game's mist effect was not found: no fog.");
            return fog;
        }

        fog.root = new GameObject("Sea fog");
        fog.root.transform.position = new Vector3(at.x, SeaWater.Level, at.z);
        swamp.transform.SetParent(fog.root.transform, false);
        swamp.transform.localPosition = Vector3.zero;
        swamp.transform.localRotation = Quaternion.identity;
        swamp.transform.localScale = Vector3.one;
        // Stopped and cleared so no particles are emitted with the cloned settings before the
        // changes below.
        swamp.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = swamp.main;
        main.loop = true;
        main.prewarm = true;
        // Local space keeps the particles with the root, so the fog stays over the event's spot.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startSize = new ParticleSystem.MinMaxCurve(16f, 30f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(14f, 22f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        main.maxParticles = 700;
        main.startColor = new Color(0.72f, 0.75f, 0.78f, Alpha);

        ParticleSystem.ShapeModule shape = swamp.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.position = new Vector3(0f, 5f, 0f);
        shape.rotation = Vector3.zero;
        // A 170 × 170 m box 5 m above the water.
        shape.scale = new Vector3(170f, 8f, 170f);

        ParticleSystem.EmissionModule emission = swamp.emission;
        emission.enabled = true;
        emission.rateOverTime = 34f;

        ParticleSystem.VelocityOverLifetimeModule velocity = swamp.velocityOverLifetime;
        velocity.enabled = false;

        ParticleSystemRenderer render = swamp.GetComponent<ParticleSystemRenderer>();
        if (render != null)
        {
            render.maxParticleSize = 3f;
            // A fog blanket has no body to shadow or be shadowed.
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
        }

        // The cloned system starts once the settings above are in place.
        swamp.Play(true);

        fog.system = swamp;
        return fog;
    }

    /// <summary>
    /// Sets every particle's alpha to the storm's strength, at most ten
    /// times a second.
    /// </summary>
    internal void Fade(float strength)
    {
        if (system == null || Time.time < next) return;
        next = Time.time + 0.1f;
        // Sized once to the 700 particle maximum set in Create.
        if (buffer == null) buffer = new ParticleSystem.Particle[system.main.maxParticles];
        int count = system.GetParticles(buffer);
        // At full strength the alpha is 0.55 × 255 ≈ 140; at 0 the fog is invisible.
        byte alpha = (byte)Mathf.RoundToInt(Alpha * 255f * strength);
        for (int i = 0; i < count; i++)
        {
            Color32 color = buffer[i].startColor;
            color.a = alpha;
            buffer[i].startColor = color;
        }
        system.SetParticles(buffer, count);
    }

    internal void Destroy()
    {
        if (root != null) Object.Destroy(root);
    }
}
