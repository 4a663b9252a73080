/*
 * Spawn makes a holder object, runs Begin once to build the shared glow emitters, the point light
 * and every chunk with its own pair of vortices, and sets a timer that destroys the holder and all
 * its children. Update then moves each chunk through three phases in order: flying on a fixed
 * ballistic arc, one bounce after Impact, and resting until it shrinks and is destroyed. The four
 * glow layers are shared by all chunks, which feed them through Along in flight and Spray on
 * landing. Impact also raises a shared flash value that Update decays into the light's intensity,
 * and it triggers the camera shake only once per burst.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    // A shattering burst: chunks of the game's own marble are flung out on arcs, fall under gravity, bounce and come
    // to rest on the ground, then shrink away. Every chunk carries two vortices cloned from the game's death effect
    // (an ice ring and blue-and-white ribbons) along its flight, and the glow layers trail behind it and burst where
    // it lands, while a point light follows the chunks still in the air.
    internal sealed class ShardBurst : MonoBehaviour
    {
        /// <summary>
        /// Multiplier on the scene's gravity; the flight arc, the launch velocity and the bounce
        /// all use the derived gravity field, so changing it keeps landings on target.
        /// </summary>
        const float Gravity = 1f;

        Vector3 at;
        /// <summary>
        /// warn is the flight-time budget, born the spawn time that Update measures age from, and
        /// flash a light boost added by each landing and decayed every frame.
        /// </summary>
        float warn, born, gravity, flash;
        bool shook;
        Light lamp;
        /// <summary>
        /// Shared by every chunk; any of them may be null when its source effect is missing, and
        /// every use checks for that.
        /// </summary>
        ParticleSystem core, sparks, puffs, haze;
        readonly System.Collections.Generic.List<Chunk> chunks = new System.Collections.Generic.List<Chunk>();

        sealed class Chunk
        {
            internal Transform T;
            internal Vector3 Start, Launch, Land, Velocity, Spin, Last;
            /// <summary>
            /// Fly is the chunk's flight time, Ground the height of the ground under its landing
            /// point, Core and Spark the fractional particle counts carried between frames by
            /// Along, and Hops the bounces left.
            /// </summary>
            internal float Fly, Scale, Ground, Core, Spark;
            internal int Hops;
            /// <summary>
            /// Down flips on Impact; Started says whether Last already holds the previous frame's
            /// position.
            /// </summary>
            internal bool Down, Started;
            internal ParticleSystem Streaks, Ribbons;
            /// <summary>
            /// Negative means not yet resting; once set, it holds the time the chunk settled.
            /// </summary>
            internal float RestAt = -1f;
        }

        internal static void Spawn(Vector3 at, float seconds, int count)
        {
            GameObject holder = new GameObject("TD shards");
            holder.transform.position = at;
            ShardBurst burst = holder.AddComponent<ShardBurst>();
            burst.at = at;
            // Flight lasts at least 0.4 s and at least two chunks are made, so the sector spacing
            // in Begin never divides by zero.
            burst.warn = Mathf.Max(.4f, seconds);
            burst.born = Time.time;
            // A failure while building is only logged; the holder still exists and the timer below
            // still removes it.
            try
            {
                burst.Begin(Mathf.Max(2, count));
            }
            catch (System.Exception e)
            {
                Host.Log.LogWarning("IT dung shards: " + e);
            }
            // Chunks fly for at most warn seconds, then bounce and rest about 1.5 s before
            // destroying themselves, so the extra 4 s covers that tail.
            Destroy(holder, burst.warn + 4f);
        }

        void Begin(int count)
        {
            gravity = Physics.gravity.magnitude * Gravity;

            // The game's own broken marble, with a marble boulder's break as the fallback.
            Material host;
            Material glow = null;
            // The second lookup runs only when the first returns no mesh.
            Mesh mesh = Fx.BorrowMesh("vfx_MarbleDestroyed", "blackmarble_item", out host)
                ?? Fx.BorrowMesh("vfx_RockDestroyed_marble", "blackmarble", out host);
            if (mesh == null || host == null)
                Host.Log.LogWarning("IT dung shards: the game's marble chunk (vfx_MarbleDestroyed) was not found, only the glow flies.");
            else
            {
                // Tinted cold and given a blue glow.
                glow = new Material(host);
                if (glow.HasProperty("_Color"))
                    glow.SetColor("_Color", glow.GetColor("_Color") * new Color(0.72f, 0.86f, 1.05f, 1f));
                if (glow.HasProperty("_EmissionColor"))
                {
                    // The emission keyword is enabled alongside the colour so shaders that gate
                    // emission on it show the blue glow.
                    glow.EnableKeyword("_EMISSION");
                    glow.SetColor("_EmissionColor", new Color(0.05f, 0.26f, 0.6f));
                }
            }

            // Emitters: copies of the game's own effects, re-coloured by the same ice ramp.
            Transform root = transform;
            core = HandFlames.Layer("fx_DvergerMage_Fire_start", "light_glow", root);
            if (core != null)
            {
                HandFlames.Setup(core, .8f, .14f, .24f, 0f, .05f, 0f, false,
                    HandFlames.Ramp(0f, Hot, .95f, .35f, Cyan, .6f, 1f, Blue, 0f), 0f, 0f, 0f, null);
                // Only the core layer is switched to camera-facing billboards.
                Billboard(core);
            }
            sparks = HandFlames.Layer("fx_fenring_frost_hand", "pixel_unlit", root);
            if (sparks != null) HandFlames.Setup(sparks, .07f, .3f, .65f, 0f, .05f, -.8f, false,
                HandFlames.Ramp(0f, Hot, 1f, .3f, Cyan, .9f, 1f, Blue, 0f), 0f, 0f, .4f, null);
            puffs = HandFlames.Layer("fx_fenring_frost_hand", "flameball_flipbook_gradient", root);
            if (puffs != null) HandFlames.Setup(puffs, .9f, .5f, .8f, 0f, .05f, 1.1f, false,
                HandFlames.Ramp(0f, Hot, .95f, .2f, Cyan, .8f, 1f, Blue, 0f), 0f, 0f, .5f,
                new AnimationCurve(new Keyframe(0f, .5f), new Keyframe(.3f, 1f), new Keyframe(1f, .4f)));
            haze = HandFlames.Layer("fx_DvergerMage_Fire_start", "light_glow", root);
            if (haze != null) HandFlames.Setup(haze, 2.4f, .3f, .5f, 0f, .05f, 0f, false,
                HandFlames.Ramp(0f, Cyan, .55f, .3f, Cyan, .4f, 1f, Blue, 0f), 0f, 0f, 0f, null);

            // The light starts at zero intensity; Update sets its position and brightness every
            // frame.
            GameObject emptyChild = new GameObject("light");
            emptyChild.transform.SetParent(root, false);
            lamp = emptyChild.AddComponent<Light>();
            lamp.type = UnityEngine.LightType.Point;
            lamp.color = new Color(.3f, .8f, 1f);
            lamp.range = 10f; lamp.intensity = 0f; lamp.shadows = UnityEngine.LightShadows.None;

            // The same layers are used to find the ground under each landing point and to test the
            // launch line for obstacles.
            int landing = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            // One random base angle for the whole burst; each chunk then takes its own sector of
            // 360/count degrees, jittered inside it. With count 4 and jitter 0.5, chunk 1 starts
            // at base plus 135 degrees.
            float round = Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                Chunk chunk = new Chunk();
                chunk.Scale = Random.Range(.55f, 1.05f);

                Vector2 land = Random.insideUnitCircle * 1.1f;
                Vector3 point = at + new Vector3(land.x, 0f, land.y);
                // Casts from 25 m above down through 60 m; with no hit, the spawn height is used
                // as ground.
                chunk.Ground = Physics.Raycast(point + Vector3.up * 25f, Vector3.down, out RaycastHit hit, 60f, landing)
                    ? hit.point.y : at.y;
                // Lifting by 0.14 times the scale sets the chunk's resting height, matching the
                // floor used while bouncing.
                point.y = chunk.Ground + .14f * chunk.Scale;

                // Launched from a clear spot around the landing point, raised until the line back to it is free,
                // on an arc that lands it there when its flight time runs out.
                float spot = round + (i + Random.Range(.1f, .9f)) * 360f / count, lift = Random.Range(10f, 45f);
                float reach = Random.Range(12f, 19f);
                Vector3 start = point;
                // Up to five tries: when the line to a point 0.4 m above the landing spot is
                // blocked, the elevation rises by 14 degrees, capped at 75. If all five are
                // blocked, the last position is used anyway.
                for (int pull = 0; pull < 5; pull++)
                {
                    float a = spot * Mathf.Deg2Rad, b = lift * Mathf.Deg2Rad;
                    start = point + new Vector3(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Sin(b), Mathf.Sin(a) * Mathf.Cos(b)) * reach;
                    if (!Physics.Linecast(start, point + Vector3.up * .4f, landing)) break;
                    lift = Mathf.Min(75f, lift + 14f);
                }

                // Each chunk lands between 86% and 100% of warn, so landings are staggered but all
                // fall within it; with warn 2 that is 1.72 to 2 s.
                chunk.Fly = warn * Random.Range(.86f, 1f);
                chunk.Start = start; chunk.Land = point;
                // Chosen so Start + Launch*t minus half gravity times t squared equals the landing
                // point at t = Fly: the horizontal part covers the offset and the upward part
                // cancels the fall. With gravity 9.81 and Fly 1, the extra upward speed is 4.905.
                chunk.Launch = (point - start) / chunk.Fly + Vector3.up * (.5f * gravity * chunk.Fly);
                // Degrees per second about a random axis, applied with dt in Update.
                chunk.Spin = Random.onUnitSphere * Random.Range(160f, 420f);

                GameObject body = new GameObject("TD chunk");
                body.transform.SetParent(root, false);
                body.transform.position = start;
                body.transform.rotation = Random.rotation;
                // Height is stretched between 0.8 and 1.2 of the scale so chunks vary in shape.
                body.transform.localScale = new Vector3(chunk.Scale, chunk.Scale * Random.Range(.8f, 1.2f), chunk.Scale);
                if (mesh != null && glow != null)
                {
                    body.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer drawn = body.AddComponent<MeshRenderer>();
                    drawn.sharedMaterial = glow;
                    drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                chunk.T = body.transform;

                // Fire Vortex is the crystal dust ring and Magic Swirls the blue and white ribbons curling in.
                chunk.Streaks = Vortex(root, "Fire Vortex", "coldball", 1.15f, 45f, .45f, .65f, .07f, .13f, -12f, -6f, -1.5f, 0f,
                    new Color(.6f, .9f, 1f, 1f));
                chunk.Ribbons = Vortex(root, "Magic Swirls", "flameball_flipbook_gradient", 1f, 18f, .5f, .7f, .07f, .12f, -14f, -8f,
                    -1.3f, .25f, Color.white);
                if (chunk.Ribbons != null)
                {
                    ParticleSystem.ColorOverLifetimeModule fade = chunk.Ribbons.colorOverLifetime;
                    fade.enabled = true;
                    fade.color = new ParticleSystem.MinMaxGradient(HandFlames.Ramp(0f, Hot, .95f, .4f, Cyan, .8f, 1f, Blue, 0f));
                }
                // Vortex leaves the emitters at the holder's origin, so they are moved to the
                // launch point before the first Update.
                if (chunk.Streaks != null) chunk.Streaks.transform.position = start;
                if (chunk.Ribbons != null) chunk.Ribbons.transform.position = start;

                chunks.Add(chunk);
            }
        }

        /// <summary>
        /// Shared ice colours passed to every ramp and to the ribbon fade.
        /// </summary>
        static readonly Color Hot = new Color(.9f, 1f, 1f), Cyan = new Color(.15f, .8f, 1f), Blue = new Color(0f, .35f, 1f);

        // One vortex, cloned from the game's death effect: a looping sphere emitter around the chunk whose particles
        // orbit and are drawn in; only the tint is the mod's.
        static ParticleSystem Vortex(Transform parent, string name, string material, float radius, float rate,
            float lifeMin, float lifeMax, float sizeMin, float sizeMax, float orbitMin, float orbitMax,
            float radial, float noise, Color tint)
        {
            ParticleSystem master = Fx.CloneSystem("fx_aspect_death", material, name);
            // Callers treat null as this chunk having no such vortex.
            if (master == null)
            {
                Host.Log.LogWarning("IT dung shards: no '" + name + "' (" + material + ") in fx_aspect_death.");
                return null;
            }

            master.transform.SetParent(parent, false);
            master.transform.localPosition = Vector3.zero; master.transform.localRotation = Quaternion.identity;
            master.transform.localScale = Vector3.one;
            // Cleared before reconfiguring so no particles from the cloned source remain.
            master.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = master.main;
            // A looping one-second cycle with its bursts removed below leaves only a steady rate
            // that runs until Impact stops it.
            main.loop = true; main.duration = 1f; main.playOnAwake = false; main.prewarm = false;
            main.gravityModifier = 0f;
            main.maxParticles = 300;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = tint;
            // Local space carries live particles with the emitter as Update moves it along the
            // chunk's arc.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = master.emission;
            emission.enabled = true; emission.rateOverTime = rate;
            emission.SetBursts(new ParticleSystem.Burst[0]);

            ParticleSystem.ShapeModule shape = master.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius; shape.radiusThickness = 1f;

            ParticleSystem.VelocityOverLifetimeModule motion = master.velocityOverLifetime;
            motion.enabled = true;
            motion.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            // Orbit only about the vertical axis; the negative radial values passed in draw
            // particles toward the centre.
            motion.orbitalY = new ParticleSystem.MinMaxCurve(orbitMin, orbitMax);
            motion.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            motion.radial = new ParticleSystem.MinMaxCurve(radial);

            ParticleSystem.NoiseModule ripple = master.noise;
            ripple.enabled = noise > 0f;
            if (noise > 0f) ripple.strength = noise;

            // Passing false starts only this system, not its children.
            master.Play(false);
            return master;
        }

        // Spray a shower of one effect's own particles upward and outward from a point.
        static void Spray(ParticleSystem ps, Vector3 at, int n, float speedMin, float speedMax, float scatter)
        {
            if (ps == null) return;
            ParticleSystem.EmitParams burst = default;
            for (int j = 0; j < n; j++)
            {
                // Folding y to be non-negative keeps every particle in the upper hemisphere, so
                // the spray goes up and out.
                Vector3 way = Random.onUnitSphere; way.y = Mathf.Abs(way.y);
                burst.position = at + Random.insideUnitSphere * scatter;
                burst.velocity = way * Random.Range(speedMin, speedMax);
                ps.Emit(burst, 1);
            }
        }

        static void Billboard(ParticleSystem ps)
        {
            ParticleSystemRenderer renderer = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
            if (renderer != null) renderer.renderMode = ParticleSystemRenderMode.Billboard;
        }

        // Emit particles along the path a chunk just travelled. A fractional rate is carried over from frame to
        // frame instead of rounded away, so a slow chunk still trails and the volume does not depend on the frame
        // rate.
        static void Along(ParticleSystem ps, Vector3 from, Vector3 to, ref float owed, float perSecond, float dt,
            float scatter, float drift)
        {
            if (ps == null) return;
            // For example, at 60 per second and dt 0.016, the first frame owes 0.96 and emits
            // nothing; the next owes 1.92, emits one and keeps 0.92.
            owed += perSecond * dt;
            int count = (int)owed; owed -= count;
            ParticleSystem.EmitParams stray = default;
            for (int j = 0; j < count; j++)
            {
                // Each particle lands at a random point on the segment from the last position to
                // the new one.
                stray.position = Vector3.Lerp(from, to, Random.value) + Random.insideUnitSphere * scatter;
                stray.velocity = Random.insideUnitSphere * drift;
                ps.Emit(stray, 1);
            }
        }

        void Impact(Chunk chunk, Vector3 p)
        {
            // Hops = 1 allows exactly one rebound before the chunk comes to rest.
            chunk.Down = true; chunk.Hops = 1;
            chunk.Velocity = new Vector3(Random.Range(-1.6f, 1.6f), Random.Range(2.2f, 3.6f), Random.Range(-1.6f, 1.6f));
            chunk.Spin *= .5f;

            // Where it lands: a burst of every glow layer, and the vortices stop emitting there.
            Vector3 landed = new Vector3(p.x, chunk.Ground + .15f, p.z);
            Spray(core, landed, 2, 0f, .4f, .1f);
            Spray(haze, landed, 1, 0f, .2f, .05f);
            Spray(puffs, landed, 2, .8f, 2.6f, .2f);
            Spray(sparks, landed, 30, 3f, 9f, .1f);
            foreach (ParticleSystem goes in new[] { chunk.Streaks, chunk.Ribbons })
                if (goes != null) { goes.transform.position = landed; goes.Stop(false, UnityEngine.ParticleSystemStopBehavior.StopEmitting); }

            // Each landing adds 3.5, capped at 7; at the decay of 14 per second, one landing's
            // flash fades in 0.25 s.
            flash = Mathf.Min(7f, flash + 3.5f);
            // Many chunks land, but the shake fires only for the first.
            if (!shook) { shook = true; Fx.Shake(at, 30f, .1f); }
        }

        void Update()
        {
            float age = Time.time - born, dt = Time.deltaTime;
            int flying = 0;
            Vector3 sum = Vector3.zero;
            foreach (Chunk chunk in chunks)
            {
                // A destroyed chunk has its transform cleared and is skipped; the list is never
                // pruned.
                if (chunk.T == null) continue;
                if (!chunk.Down)
                {
                    // In flight: on its arc, trailing its vortices and the glow layers.
                    float t = Mathf.Min(age, chunk.Fly);
                    Vector3 p = chunk.Start + chunk.Launch * t + Vector3.down * (.5f * gravity * t * t);
                    chunk.T.position = p;
                    chunk.T.Rotate(chunk.Spin * dt, Space.World);
                    // On the first frame the trail starts at the current point instead of the
                    // default zero vector.
                    Vector3 from = chunk.Started ? chunk.Last : p;
                    chunk.Started = true; chunk.Last = p;
                    if (chunk.Streaks != null) chunk.Streaks.transform.position = p;
                    if (chunk.Ribbons != null) chunk.Ribbons.transform.position = p;
                    Along(core, from, p, ref chunk.Core, 60f, dt, .04f, .1f);
                    Along(sparks, from, p, ref chunk.Spark, 80f, dt, .1f, .9f);
                    sum += p; flying++;
                    // Impact sets Down, so from the next frame the chunk takes the bounce branch
                    // with the hop velocity.
                    if (age >= chunk.Fly) Impact(chunk, p);
                }
                else if (chunk.RestAt < 0f)
                {
                    // Bouncing: one hop, then it rests on the ground.
                    chunk.Velocity += Vector3.down * gravity * dt;
                    chunk.T.position += chunk.Velocity * dt;
                    chunk.T.Rotate(chunk.Spin * dt, Space.World);
                    float floor = chunk.Ground + .14f * chunk.Scale;
                    // Contact counts only while falling, so the upward hop does not register at
                    // once.
                    if (chunk.Velocity.y < 0f && chunk.T.position.y <= floor)
                    {
                        if (chunk.Hops > 0)
                        {
                            chunk.Hops--;
                            // Horizontal speed keeps 40% and vertical speed flips to 30%; a drop
                            // at 3 m/s rebounds at 0.9 m/s, and the next contact sets RestAt.
                            chunk.Velocity = new Vector3(chunk.Velocity.x * .4f, -chunk.Velocity.y * .3f, chunk.Velocity.z * .4f);
                        }
                        else chunk.RestAt = Time.time;
                        chunk.T.position = new Vector3(chunk.T.position.x, floor, chunk.T.position.z);
                    }
                }
                else
                {
                    // At rest: it shrinks away and is removed.
                    float rest = Time.time - chunk.RestAt;
                    // Shrinking starts 0.9 s after settling; at 1.2 s with dt 0.016, each frame
                    // multiplies the scale by 0.976.
                    if (rest > .9f) chunk.T.localScale *= Mathf.Clamp01(1f - (rest - .9f) * dt * 5f);
                    // After 1.5 s at rest the chunk object is destroyed and its transform nulled
                    // so later frames skip it.
                    if (rest > 1.5f) { Destroy(chunk.T.gameObject); chunk.T = null; }
                }
            }

            if (lamp != null)
            {
                flash = Mathf.Max(0f, flash - 14f * dt);
                // The light sits at the average position of chunks still in flight, or 0.6 m above
                // the spawn point once none are.
                lamp.transform.position = flying > 0 ? sum / flying : at + Vector3.up * .6f;
                // A steady 1.4 while anything is flying, plus the decaying landing flash.
                lamp.intensity = (flying > 0 ? 1.4f : 0f) + flash;
            }
        }
    }
}
