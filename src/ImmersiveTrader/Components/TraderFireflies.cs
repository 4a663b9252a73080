/*
 * Shows a cloud of hand-placed glowing motes around a trader camp while the local player is near
 * it on a calm, dry, mild night outdoors. Update checks the conditions once a second and eases a 0
 * to 1 level towards the result. The first time the level rises it builds a particle system with a
 * copied game material and a generated dot texture, then places the particles itself with no
 * emitter. Every two seconds the motes are topped back up to the full count, and any left far
 * outside the current area are moved back in. Once the level and the target both reach zero, the
 * system, material and texture are destroyed, and they are rebuilt on a later night.
 */
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader.Components
{
    /// <summary>Small glowing motes drifting near a trader camp on calm nights, spread
    /// over the camp's safe zone, or a small area around the trader when there is none.</summary>
    public sealed class TraderFireflies : MonoBehaviour
    {
        private const int Count = 40;
        private const float ShowDistance = 100f;
        private const float SizeMin = 0.045f, SizeMax = 0.08f;
        private const float HeightMin = 0.35f, HeightMax = 2.6f;
        private const float Margin = 4f;

        private ParticleSystem _system;
        private Material _material;
        private Texture2D _texture;
        private ParticleSystem.Particle[] _particles;
        /// <summary>
        /// _radius starts at the same 14 m fallback that Wanted uses when no safe zone is found.
        /// </summary>
        private float _nextCheck, _nextRefresh, _target, _level, _radius = 14f;
        private Vector3 _centre;
        /// <summary>
        /// The xorshift state must never be zero, or Next would return 0 forever.
        /// </summary>
        private uint _random = 2463534242u;
        private bool _forest, _biomeKnown;
        private static int _groundMask;

        private void Update()
        {
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 1f;
                _target = Wanted() ? 1f : 0f;
            }
            if (_system == null && _target <= 0f) return;
            // At a rate of Time.deltaTime / 1.5, a full fade in or out takes 1.5 seconds.
            _level = Mathf.MoveTowards(_level, _target, Time.deltaTime / 1.5f);

            if (_system == null)
            {
                // Disabling the component runs OnDisable, which clears whatever Build managed to
                // create.
                if (!Build()) { enabled = false; return; }
                Seed();
                _system.Play();
                _nextRefresh = Time.time + 2f;
            }
            Visible(_level);
            // Clearing only once the fade-out has finished keeps the motes from vanishing
            // abruptly.
            if (_level <= 0f && _target <= 0f) { Clear(); return; }
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + 2f;
                Refresh();
            }
        }

        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }

        private void Clear()
        {
            if (_system != null) Destroy(_system.gameObject);
            if (_material != null) Destroy(_material);
            if (_texture != null) Destroy(_texture);
            _system = null; _material = null; _texture = null;
        }

        private bool Wanted()
        {
            if (!Plugin.FirefliesEnabled.Value) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            if ((player.transform.position - transform.position).sqrMagnitude
                > ShowDistance * ShowDistance) return false;
            if (EnvMan.instance == null || !EnvMan.IsNight()) return false;
            if (EnvMan.IsWet() || EnvMan.IsFreezing()) return false;
            // When a check fails early, the centre and radius keep their last values.
            if (player.InShelter() || player.InInterior()) return false;
            // The trader's biome picks the motes' colour; looked up once.
            if (!_biomeKnown)
            {
                string id = GetComponent<TraderNpc>()?.TraderId;
                TraderDefinition definition = TraderRegistry.Traders.FirstOrDefault(x => x.Id == id);
                // With no matching trader, nothing is cached, so the lookup is tried again on the
                // next check.
                if (definition == null) return false;
                _biomeKnown = true;
                _forest = definition.Biome == Tr.N("Black Forest");
            }
            // _centre and _radius are refreshed on every passing check, so the spread area follows
            // a safe zone that appears or moves later.
            if (!TraderSafeZone.TryNearest(transform.position, 60f, out _centre, out _radius))
            {
                _centre = transform.position;
                _radius = 14f;
            }
            return true;
        }

        private bool Build()
        {
            // Only the shader of the game's material is needed: its texture is replaced by the
            // generated dot, and its tiling is reset to 1,1 with a zero offset so that one whole
            // dot fills each particle.
            Material source = FindParticleMaterial("Thistle") ?? FindParticleMaterial("FireFlies");
            if (source == null) return false;
            _material = new Material(source) { name = "ImmersiveTrader Firefly" };
            _texture = SoftDot();
            foreach (string property in new[] { "_MainTex", "_BaseMap" })
                if (_material.HasProperty(property)) _material.SetTexture(property, _texture);
            foreach (string property in new[] { "_MainTex_ST", "_BaseMap_ST" })
                if (_material.HasProperty(property))
                    _material.SetVector(property, new Vector4(1f, 1f, 0f, 0f));

            GameObject carrier = new GameObject("ImmersiveTrader_Fireflies");
            _system = carrier.AddComponent<ParticleSystem>();
            // The system is stopped and cleared straight after it is created, so it is idle while
            // its modules are set and stays that way until Update calls Play.
            _system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _system.main;
            // Emission and shape are turned off because Seed and Refresh create every particle
            // through SetParticles. World space keeps them in place regardless of where the
            // carrier object is.
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            main.startLifetime = 18f;
            main.startSpeed = 0f;
            main.startSize = SizeMax;
            main.startColor = Color.white;

            ParticleSystem.EmissionModule emission = _system.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = _system.shape;
            shape.enabled = false;

            ParticleSystem.ColorOverLifetimeModule brightness = _system.colorOverLifetime;
            brightness.enabled = true;
            // Each particle picks a curve somewhere between the early and the late brightness
            // gradients, so the motes do not all pulse in step.
            brightness.color = new ParticleSystem.MinMaxGradient(Brightness(false), Brightness(true));

            ParticleSystem.VelocityOverLifetimeModule drift = _system.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            // This gives a slight upward drift on top of each particle's own random velocity.
            drift.y = new ParticleSystem.MinMaxCurve(0.004f, 0.014f);
            drift.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            ParticleSystemRenderer rendered = carrier.GetComponent<ParticleSystemRenderer>();
            rendered.renderMode = ParticleSystemRenderMode.Billboard;
            rendered.sharedMaterial = _material;
            rendered.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rendered.receiveShadows = false;
            rendered.allowRoll = false;
            return true;
        }

        private static Material FindParticleMaterial(string prefabName)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) return null;
            // Inactive children are included, and the first renderer that has both a material and
            // a shader is used.
            ParticleSystemRenderer[] renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i].sharedMaterial != null && renderers[i].sharedMaterial.shader != null)
                    return renderers[i].sharedMaterial;
            return null;
        }

        // A soft round dot, brightest and most opaque at its centre.
        private static Texture2D SoftDot()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                name = "ImmersiveTrader Firefly Dot"
            };
            Color32[] pixels = new Color32[32 * 32];
            const float center = 16f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x + 0.5f - center) / center;
                    float dy = (y + 0.5f - center) / center;
                    // dx and dy run from -1 to 1 across the texture. Anything inside 0.18 of the
                    // centre is fully lit. For example, a distance of 0.59 gives r = 0.5 and glow
                    // = 0.5^2.4 ≈ 0.19, so the grey level is about 162 and alpha about 48. Corners
                    // clamp to r = 1, which gives alpha 0.
                    float r = Mathf.Clamp01((Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy)) - 0.18f) / (1f - 0.18f));
                    float glow = Mathf.Pow(1f - r, 2.4f);
                    byte level = (byte)Mathf.RoundToInt(Mathf.Lerp(0.55f, 1f, glow) * 255f);
                    pixels[y * 32 + x] = new Color32(level, level, level, (byte)Mathf.RoundToInt(glow * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // This builds mipmaps and then makes the texture unreadable, which drops its CPU-side
            // pixel copy.
            texture.Apply(true, true);
            return texture;
        }

        // Fades in, glows through most of the life and fades out at its end;
        // the late variant reaches each step a little later.
        private static Gradient Brightness(bool late)
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.86f, late ? 0.26f : 0.16f),
                    new GradientAlphaKey(0.96f, late ? 0.54f : 0.42f),
                    new GradientAlphaKey(0.9f, late ? 0.8f : 0.7f),
                    new GradientAlphaKey(0.72f, late ? 0.9f : 0.82f),
                    new GradientAlphaKey(0f, 1f)
                });
            return gradient;
        }

        private void Visible(float level)
        {
            if (_material == null) return;
            Color color = new Color(1f, 1f, 1f, level);
            // The shader copied in Build decides which tint property exists, so each known name is
            // tried in turn and its alpha carries the overall fade.
            foreach (string property in new[] { "_Color", "_TintColor", "_BaseColor" })
                if (_material.HasProperty(property)) _material.SetColor(property, color);
        }

        private void Seed()
        {
            if (_particles == null) _particles = new ParticleSystem.Particle[Count];
            int count = 0;
            for (int i = 0; i < Count; i++)
                if (TryCreate(out _particles[count])) count++;
            _system.SetParticles(_particles, count);
        }

        private void Refresh()
        {
            if (_system == null) return;
            if (_particles == null) _particles = new ParticleSystem.Particle[Count];
            // The array holds only Count entries, so at most 40 live particles are read back even
            // though maxParticles is 64. Particles that have expired are simply not returned.
            int count = _system.GetParticles(_particles);
            // The keep-out ring is 20% wider than the spawn disc. For a 14 m radius, motes spawn
            // within 18 m and are moved once they are more than 21.6 m away horizontally.
            float outer = (_radius + Margin) * 1.2f;
            for (int i = 0; i < count; i++)
            {
                Vector3 offset = _particles[i].position - _centre;
                offset.y = 0f;
                if (offset.sqrMagnitude <= outer * outer) continue;
                // If no new spot is found, the stray particle is left where it is.
                if (TryCreate(out ParticleSystem.Particle replacement)) _particles[i] = replacement;
            }
            int alive = count;
            for (int i = count; i < Count; i++)
                if (TryCreate(out _particles[alive])) alive++;
            _system.SetParticles(_particles, alive);
        }

        private float Next()
        {
            _random ^= _random << 13;
            _random ^= _random >> 17;
            _random ^= _random << 5;
            // Keeping the low 24 bits and dividing by 2^24 − 1 gives a value from 0 to 1
            // inclusive.
            return (_random & 0xFFFFFF) / 16777215f;
        }

        private bool TryCreate(out ParticleSystem.Particle particle)
        {
            particle = default;
            if (_groundMask == 0)
            {
                _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain",
                    "Default_small", "piece", "piece_nonsolid", "vehicle");
            }
            int terrain = LayerMask.NameToLayer("terrain");
            // Only real terrain close to the camp's height counts as ground.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float angle = Next() * Mathf.PI * 2f;
                // Taking the square root of the random value spreads the points evenly over the
                // disc's area rather than bunching them at its centre.
                float distance = Mathf.Sqrt(Next()) * (_radius + Margin);
                Vector3 probe = new Vector3(_centre.x + Mathf.Cos(angle) * distance,
                    _centre.y, _centre.z + Mathf.Sin(angle) * distance);
                // The ray starts 40 m above the camp's height and reaches 40 m below it. Pieces
                // and static objects are in the mask so they block the ray, and the check below
                // then rejects the spot instead of letting the ray pass through to the ground
                // beneath.
                if (!Physics.Raycast(
                        new Vector3(probe.x, _centre.y + 40f, probe.z),
                        Vector3.down, out RaycastHit hit, 80f, _groundMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                if (hit.collider.gameObject.layer != terrain) continue;
                // This also skips terrain more than 6 m above or below the camp's centre, such as
                // cliffs or hollows.
                if (Mathf.Abs(hit.point.y - _centre.y) > 6f) continue;
                probe.y = hit.point.y + Mathf.Lerp(HeightMin, HeightMax, Next());
                float life = Mathf.Lerp(10f, 18f, Next());
                // This makes the particle's own alpha between 0.47 and 0.85, and the material tint
                // then scales it by the fade level.
                float bright = 0.85f * Mathf.Lerp(0.55f, 1f, Next());
                Color firefly = _forest
                    ? new Color(0.8f, 0.95f, 0.42f) : new Color(1f, 0.84f, 0.42f);
                // Shade shifts green by up to ±0.05 and blue by up to ±0.1, so neighbouring motes
                // differ slightly in colour.
                float shade = Next() * 2f - 1f;
                particle.position = probe;
                particle.velocity = new Vector3(Mathf.Lerp(-0.08f, 0.08f, Next()),
                    Mathf.Lerp(-0.025f, 0.035f, Next()), Mathf.Lerp(-0.08f, 0.08f, Next()));
                particle.startLifetime = life;
                particle.remainingLifetime = life;
                particle.startSize = Mathf.Lerp(SizeMin, SizeMax, Next());
                particle.startColor = new Color(firefly.r, Mathf.Clamp01(firefly.g + shade * 0.05f),
                    Mathf.Clamp01(firefly.b + shade * 0.1f), bright);
                // The per-particle seed sets where each mote falls between the two brightness
                // gradients and within the upward drift range.
                particle.randomSeed = (uint)(Next() * uint.MaxValue);
                return true;
            }
            // After three rejected spots, the particle is skipped.
            return false;
        }
    }
}
