/*
 * Plays a timed summon effect at a world point, one effect per caller token. Show builds a
 * GameObject carrying this component and registers it in the static live map, so a second Show or
 * a Stop for the same token replaces or removes the earlier one. Show picks colour and size from
 * the donor, then adds orbiting points, a lamp and, when placing, a donor-specific scroll built by
 * PackSummonScroll under a child transform. Animated pieces register callbacks in ticks, which
 * LateUpdate drives with the elapsed age. When age reaches seconds the effect bursts: emitters
 * stop, the scroll is cleared, a mist puff plays, lights fade over MistSeconds, and the object
 * destroys itself half a second after that.
 */
using ObriNia.Dungeons;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Pack {
internal sealed class PackSummonFx : MonoBehaviour {
    const float MistSeconds = 1.5f;
    /// <summary>
    /// Maps each token to its current effect. OnDestroy removes an entry only while it still points
    /// at the instance being destroyed, so a replacement registered under the same token is kept.
    /// </summary>
    static readonly Dictionary<long, PackSummonFx> live = new Dictionary<long, PackSummonFx>();
    /// <summary>
    /// Per-frame callbacks fed the effect's age in seconds; LateUpdate drops any callback that
    /// throws.
    /// </summary>
    readonly List<Action<float>> ticks = new List<Action<float>>();
    readonly List<ParticleSystem> sparks = new List<ParticleSystem>();
    readonly List<ParticleSystem> flares = new List<ParticleSystem>();
    readonly List<Light> scrollLights = new List<Light>();
    /// <summary>
    /// Starting intensity of each scroll light, index-aligned with scrollLights, so the fade scales
    /// from each light's own value.
    /// </summary>
    readonly List<float> scrollIntensity = new List<float>();
    Transform scroll;
    Light lamp;
    long token;
    float age;
    float radius;
    float height;
    float seconds;
    Color colour;
    string donor;
    /// <summary>
    /// Set once, when age first reaches seconds; the point and ember followers stop moving after
    /// it.
    /// </summary>
    bool burst;
    bool placing;

    /// <summary>
    /// Unknown donors, including null, fall through to the red default.
    /// </summary>
    static Color Colour(string donor) {
        if (donor == "Boar") return new Color(1f, 0.48f, 0.08f);
        if (donor == "Wolf") return new Color(0.4f, 0.75f, 1f);
        if (donor == "Lox") return new Color(1f, 0.76f, 0.18f);
        return new Color(0.95f, 0.06f, 0.16f);
    }

    internal static void Show(long token, PackKind kind, Vector3 at, float seconds, bool placing) {
        // Skipped when there is no graphics device, so nothing is registered and a later Stop for
        // this token does nothing.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // Clears any effect already running for this token before the new one takes its place in
        // the map.
        Stop(token);
        GameObject go = new GameObject("TD juki summon");
        go.transform.position = at;
        PackSummonFx fx = go.AddComponent<PackSummonFx>();
        fx.token = token;
        fx.seconds = seconds;
        fx.placing = placing;
        fx.donor = kind.Donor;
        fx.colour = Colour(kind.Donor);
        // Radius and height follow the same donor order as Colour; for example Wolf gives radius
        // 1.4 and height 1.7, and any unlisted donor gives 2.4 and 3.
        fx.radius = kind.Donor == "Boar" ? 1f : kind.Donor == "Wolf" ? 1.4f : kind.Donor == "Lox" ? 3f : 2.4f;
        fx.height = kind.Donor == "Boar" ? 1.3f : kind.Donor == "Wolf" ? 1.7f : kind.Donor == "Lox" ? 3.4f : 3f;
        live[token] = fx;
        // The scroll holder must exist before Points runs, because the embers parent under it and
        // Scroll returns early without it.
        if (placing) {
            fx.scroll = new GameObject("TD summon scroll").transform;
            fx.scroll.SetParent(go.transform, false);
        }
        FxKit.Try("juki summon", "points", fx.Points);
        // The lamp sits half the height up with range radius * 3.5; its 1.6 intensity is the base
        // that the burst fade scales.
        FxKit.Try("juki summon", "light", () => fx.lamp = Px.Lamp(go.transform, fx.colour, fx.radius * 3.5f, 1.6f, Vector3.up * fx.height * 0.5f, fx.ticks, false));
        if (placing) FxKit.Try("juki summon", "scroll", fx.Scroll);
    }

    internal static void Stop(long token) {
        if (!live.TryGetValue(token, out PackSummonFx fx)) return;
        live.Remove(token);
        // A destroyed component compares equal to null in Unity, so an entry whose object is
        // already gone is only dropped from the map.
        if (fx != null) UnityEngine.Object.Destroy(fx.gameObject);
    }

    void OnDestroy() {
        if (live.TryGetValue(token, out PackSummonFx fx) && fx == this) live.Remove(token);
    }

    void LateUpdate() {
        age += Time.deltaTime;
        // Removing a throwing callback shifts the later ones down, so i steps back to visit the
        // one that moved into its slot.
        for (int i = 0; i < ticks.Count; i++) {
            try {
                ticks[i](age);
            } catch (Exception) {
                ticks.RemoveAt(i);
                i--;
            }
        }
        if (!burst && age >= seconds) {
            burst = true;
            // Sparks stop emitting but let live particles finish, while flares are cleared at
            // once.
            foreach (ParticleSystem ps in sparks) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (ParticleSystem ps in flares) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            EndScroll();
            FxKit.Try("juki summon", "mist", Mist);
        }
        if (burst) {
            // fade drops from 1 to 0 over MistSeconds after the burst; with seconds 2, age 2.75
            // gives 1 - 0.75 / 1.5 = 0.5, so the lamp is at 0.8.
            float fade = Mathf.Clamp01(1f - (age - seconds) / MistSeconds);
            if (lamp != null) lamp.intensity = 1.6f * fade;
            for (int i = 0; i < scrollLights.Count; i++) if (scrollLights[i] != null) scrollLights[i].intensity = scrollIntensity[i] * fade;
        }
        // Lifetime ends at seconds + 2, half a second after the fade completes, which leaves room
        // for the last mist particles.
        if (age >= seconds + MistSeconds + 0.5f) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Collects lights under the freshly built scroll, including inactive ones, together with their
    /// starting intensities for the fade.
    /// </summary>
    void Scroll() {
        if (scroll == null) return;
        PackSummonScroll.Build(donor, scroll, radius, height, ticks);
        foreach (Light light in scroll.GetComponentsInChildren<Light>(true)) {
            scrollLights.Add(light);
            scrollIntensity.Add(light.intensity);
        }
    }

    /// <summary>
    /// Stops and clears every particle system and trail under the scroll so nothing from it lingers
    /// past the burst.
    /// </summary>
    void EndScroll() {
        if (scroll == null) return;
        foreach (ParticleSystem ps in scroll.GetComponentsInChildren<ParticleSystem>(true)) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        foreach (TrailRenderer trail in scroll.GetComponentsInChildren<TrailRenderer>(true)) {
            trail.emitting = false;
            trail.Clear();
        }
    }

    void Points() {
        // One orbiting point per array entry. Each array gives that point's orbit factor, mid
        // height and swing as fractions of height, vertical rate, and angular speed in radians per
        // second, where a negative value turns the other way.
        float[] reach = {0.92f, 1.08f, 1f};
        float[] centre = {0.45f, 0.35f, 0.6f};
        float[] range = {0.42f, 0.3f, 0.38f};
        float[] climb = {1.1f, 1.55f, 0.85f};
        float[] speed = {6.4f, -7.6f, 5.6f};
        Gradient ramp = HandFlames.Ramp(0f, Color.Lerp(colour, Color.white, 0.65f), 1f, 0.30f, colour, 0.9f, 1f, colour * 0.45f, 0f);
        for (int i = 0; i < reach.Length; i++) {
            // Copies i so each closure keeps its own index.
            int j = i;
            Transform point = new GameObject("TD summon point " + j).transform;
            point.SetParent(transform, false);
            // Spreads the three points about 120 degrees apart around the orbit.
            float phase = j * 2.09f;
            // Position at age t; point 0 at t = 0 sits at angle 0, orbit radius * 0.92, and height
            // * 0.45.
            Func<float, Vector3> spot = t => {
                float a = t * speed[j] + phase;
                float spin = radius * reach[j] * (1f + 0.1f * Mathf.Sin(t * 2.7f + phase));
                return new Vector3(Mathf.Cos(a) * spin, height * (centre[j] + range[j] * Mathf.Sin(t * climb[j] + phase * 1.3f)), Mathf.Sin(a) * spin);
            };
            point.localPosition = spot(0f);
            FxKit.Try("juki summon", "glow " + j, () => flares.Add(Px.Flare(point, new Color(colour.r, colour.g, colour.b, 0.3f), 0.2f * radius, Vector3.zero, "summon point glow", ticks, false, true)));
            FxKit.Try("juki summon", "sparks " + j, () => {
                ParticleSystem flame = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", point);
                if (flame == null) return;
                HandFlames.Setup(flame, 0.020f + 0.016f * radius, 0.35f, 0.70f, 140f, 0.015f * radius, 0.08f, false, ramp, 0f, 0f, 0f, null);
                sparks.Add(flame);
            });
            ticks.Add(t => {
                if (point == null || burst) return;
                point.localPosition = spot(t);
            });
            // Only placing Asksvin summons get embers. Their holder lives under the scroll, but
            // each tick it is moved to the point's world position with a fixed world rotation.
            if (placing && donor == "Asksvin" && scroll != null) {
                Transform holder = new GameObject("TD summon embers " + j).transform;
                holder.SetParent(scroll, false);
                holder.position = point.position;
                ticks.Add(t => {
                    if (holder != null && point != null && !burst) {
                        holder.position = point.position;
                        holder.rotation = Quaternion.identity;
                    }
                });
                FxKit.Try("juki summon", "embers " + j, () => BladeRig.CreateVirtual(holder, new[] {"crimson", "goldtips", "goldembers", "goldribbons"}, 0.9f, 0.3f, false));
            }
        }
    }

    /// <summary>
    /// Builds a one-shot puff centred half the height up: 56 particles emitted at time zero, each
    /// living 1.2 to 1.5 s, fast at first and held back by the velocity limit, with the other
    /// motion modules turned off.
    /// </summary>
    void Mist() {
        ParticleSystem mist = HandPotion.Clone("vfx_Poison", "poison", "smoke_world", transform);
        mist.transform.localPosition = Vector3.up * height * 0.5f;
        HandFlames.Plain(mist);
        ParticleSystem.MainModule main = mist.main;
        main.loop = false;
        main.duration = MistSeconds;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, MistSeconds);
        main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 1.3f, radius * 2.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.4f, radius * 0.75f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(colour.r, colour.g, colour.b, 0.5f), new Color(Mathf.Lerp(colour.r, 1f, 0.5f), Mathf.Lerp(colour.g, 1f, 0.5f), Mathf.Lerp(colour.b, 1f, 0.5f), 0.4f));
        main.maxParticles = 80;
        main.gravityModifier = 0f;
        ParticleSystem.EmissionModule emission = mist.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;
        emission.rateOverDistance = 0f;
        emission.SetBursts(new[] {new ParticleSystem.Burst(0f, 56)});
        HandPotion.Ball(mist, radius * 0.35f, 1f);
        HandPotion.Pure(mist);
        ParticleSystem.LimitVelocityOverLifetimeModule limit = mist.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = radius * 0.5f;
        limit.dampen = 0.06f;
        ParticleSystem.VelocityOverLifetimeModule velocity = mist.velocityOverLifetime;
        velocity.enabled = false;
        ParticleSystem.NoiseModule noise = mist.noise;
        noise.enabled = false;
        Px.Grow(mist, 0.6f, 1f, 1.4f);
        mist.Play(true);
    }
}
}
