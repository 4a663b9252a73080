/*
 * Builds and runs the client-side visuals of one sea event: a root object at water level under the
 * band's middle, up to two cloud particle layers, random lightning strikes, and drowned figures
 * hanging from net anchors. The constructor sets up the band, the root and the clouds, and lays
 * out a seeded list of anchors with a matching list of kinds. Update is called each frame with the
 * player as viewer. It fires bolts only while SeaEventClient reports this event discharging,
 * rebuilds the nearby drowned every 0.7 seconds, and ticks those still alive. Fade scales the
 * cloud alpha on its own schedule, and Destroy removes the drowned and then the root.
 */
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The storm and the drowned hanging in the nets of one sea event.
    ///
    /// Storm clouds: the game's cloud effect (vfx_ocean_clouds) is cloned into two layers above the band.
    /// Their alpha is faded by hand.
    /// Thunder: strikes on the water surface at random points of the band while the event discharges.
    /// Drowned: built at the net anchors nearest the viewer and dropped again once they are well out of range.
    /// </summary>
    internal sealed class SeaStormView
    {
        /// <summary>
        /// The event index names the root, is passed to the discharge query, and goes into each
        /// drowned's seed as index * 977 + anchor.
        /// </summary>
        private readonly int index;
        private readonly SeaBand band;
        private readonly GameObject root;
        private readonly List<ParticleSystem> clouds = new List<ParticleSystem>();
        private readonly List<SeaDrowned> drowned = new List<SeaDrowned>();
        /// <summary>
        /// Anchors are in band-local terms (x along, y hanging height, z across) and are turned
        /// into world points by band.At. The kinds list runs parallel to nets, holding null for a
        /// plain drowned or a rank name, and both are indexed by the anchor index each SeaDrowned
        /// keeps.
        /// </summary>
        private readonly List<Vector3> nets = new List<Vector3>();
        private readonly List<float> cloudAlpha = new List<float>();
        private readonly List<string> kinds = new List<string>();
        /// <summary>
        /// Starts at -1 so the first Fade call can never match the skip test.
        /// </summary>
        private float fade = -1f;
        private float nextBolt, nextNet;
        private static bool cloudWarned;
        /// <summary>
        /// Shared by all cloud layers and grown to the largest maxParticles seen, so Fade reuses it
        /// between calls.
        /// </summary>
        private ParticleSystem.Particle[] buffer;
        private float nextFade;
        /// <summary>
        /// MaxBuilt caps how many drowned exist at once, and MaxLit caps how many of the nearest
        /// built ones are lit.
        /// </summary>
        private const int MaxBuilt = 60;
        private const int MaxLit = 60;

        internal SeaStormView(int index, SeaEvent site)
        {
            this.index = index;
            band = SeaBand.Of(site);
            root = new GameObject("Sea event " + index);
            root.transform.position = new Vector3(band.Middle.x, SeaWater.Level, band.Middle.z);
            // The root's forward axis follows band.Along, so local z runs along the band and local
            // x across it.
            root.transform.rotation = Quaternion.LookRotation(band.Along, Vector3.up);

            if (site.Storm)
            {
                BuildClouds();
            }

            // The first bolt comes 0.2 to 2 seconds after construction.
            nextBolt = Time.time + Random.Range(0.2f, 2f);
            if (site.Drowned)
            {
                // Seeding from the site position gives the same anchor layout every time a view is
                // built for that position.
                System.Random filler = new System.Random(site.Pos.GetHashCode() ^ 24301);
                for (int i = 0; i < 60; i++)
                {
                    // For plain anchors, along lies within ±(HalfLength - 12) and across within
                    // ±(HalfWidth - 6), with a height of 4.5 to 8. For example, a draw of 0.75
                    // gives along = 0.5 * (HalfLength - 12).
                    float along = ((float)filler.NextDouble() * 2f - 1f) * (band.HalfLength - 12f);
                    float across = ((float)filler.NextDouble() * 2f - 1f) * (band.HalfWidth - 6f);
                    nets.Add(new Vector3(along, 4.5f + (float)filler.NextDouble() * 3.5f, across));
                    kinds.Add(null);
                }
                // The ranked drowned, with the Fader only where the site has one.
                List<string> ranks = new List<string> { "GoblinBrute", "Troll" };
                if (site.Fader)
                {
                    ranks.Add("Fader");
                }
                foreach (string rank in ranks)
                {
                    // Ranked anchors are kept 40 units inside the band edges, all hang at height
                    // 12, and follow the 60 plain ones, taking indexes 60, 61 and, with a Fader,
                    // 62.
                    float along = ((float)filler.NextDouble() * 2f - 1f) * (band.HalfLength - 40f);
                    float across = ((float)filler.NextDouble() * 2f - 1f) * (band.HalfWidth - 40f);
                    nets.Add(new Vector3(along, 12f, across));
                    kinds.Add(rank);
                }
            }
        }

        /// <summary>Whether any cloud layer was built.</summary>
        internal bool Cloudy
        {
            get { return clouds.Count > 0; }
        }

        /// <summary>
        /// Clearing nets and kinds as well means later Nets calls find no anchors, so nothing is
        /// rebuilt.
        /// </summary>
        internal void DropDrowned()
        {
            foreach (SeaDrowned s in drowned)
            {
                s.Destroy();
            }
            drowned.Clear();
            nets.Clear();
            kinds.Clear();
        }

        /// <summary>
        /// Sets every cloud emitter's live particles to the given fraction of its settled alpha.
        /// Runs at most ten times a second, and skips repeated writes of the full value.
        /// </summary>
        internal void Fade(float value)
        {
            if (clouds.Count == 0 || Time.time < nextFade)
            {
                return;
            }
            // The throttle moves forward even when the next check skips the write.
            nextFade = Time.time + 0.1f;
            // Only a value of at least 0.999 within 0.002 of the last one is skipped. Lower values
            // are written every time, which also reaches particles born since the previous call
            // with the template alpha.
            if (Mathf.Abs(value - fade) < 0.002f && value >= 0.999f)
            {
                return;
            }
            fade = value;
            for (int s = 0; s < clouds.Count; s++)
            {
                ParticleSystem ps = clouds[s];
                if (ps == null)
                {
                    continue;
                }
                if (buffer == null || buffer.Length < ps.main.maxParticles)
                {
                    buffer = new ParticleSystem.Particle[ps.main.maxParticles];
                }
                int live = ps.GetParticles(buffer);
                // With alpha 0.62, the settled value is 0.5425, so at value 0.5 this gives 255 *
                // 0.27125 = 69.2, rounded to 69. Every live particle gets the same alpha, which
                // flattens the gradient's spread.
                byte fact = (byte)Mathf.RoundToInt(255f * cloudAlpha[s] * value);
                for (int i = 0; i < live; i++)
                {
                    Color32 c = buffer[i].startColor;
                    c.a = fact;
                    buffer[i].startColor = c;
                }
                ps.SetParticles(buffer, live);
            }
        }

        private void BuildClouds()
        {
            // How dark the storm is, 0 grey to 1 the darkest.
            float depth = 0.55f;
            // At depth 0.55 each colour sits just past halfway from its grey end toward its dark
            // end.
            Color lighter = Color.Lerp(new Color(0.58f, 0.60f, 0.63f), new Color(0.16f, 0.17f, 0.20f), depth);
            Color darker = Color.Lerp(new Color(0.42f, 0.44f, 0.48f), new Color(0.07f, 0.075f, 0.09f), depth);
            // The upper layer sits at 160 with a thicker box, a lighter-to-darker gradient, more
            // alpha and a higher rate. The lower layer at 88 uses only the darker colour.
            Layer(160f, 38f, new Vector2(80f, 150f), lighter, darker, 0.62f, 6f);
            Layer(88f, 34f, new Vector2(60f, 110f), darker, darker, 0.45f, 4f);
        }

        /// <summary>
        /// One cloud layer: a clone of the game's cloud effect (falling back to swamp_mist), emitting from a
        /// box at the given height above the band.
        /// </summary>
        private void Layer(float height, float thickness, Vector2 size, Color a, Color b, float alpha, float rate)
        {
            // Null when neither effect is found. The static flag limits the warning to one per
            // process across all views.
            ParticleSystem ps = Fx.CloneSystem("vfx_ocean_clouds", "swamp_mist");
            if (ps == null)
            {
                if (!cloudWarned)
                {
                    cloudWarned = true;
                    SeaLog.Warn("storm: the game's cloud effect (vfx_ocean_clouds) was not found: the storm has no clouds.");
                }
                return;
            }
            ps.gameObject.name = "Sea storm clouds";
            ps.transform.SetParent(root.transform, false);
            ps.transform.localPosition = Vector3.zero;
            ps.transform.localRotation = Quaternion.identity;
            ps.transform.localScale = Vector3.one;
            // The clone is stopped and cleared before being reconfigured, then restarted with
            // prewarm by Play(true).
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            // Local simulation and scaling keep the clouds moving and scaling with the root.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startLifetime = new ParticleSystem.MinMaxCurve(36f, 52f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 320;
            // The template alpha ranges from 0.75 * alpha to alpha, and the 0.875 * alpha stored
            // for Fade is the middle of that range.
            a.a = alpha * 0.75f;
            b.a = alpha;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = new Vector3(0f, height, 0f);
            shape.rotation = Vector3.zero;
            // In root space the box is 390 across the band (x) by 460 along it (z), with the given
            // thickness in height.
            shape.scale = new Vector3(390f, thickness, 460f);
            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            var vel = ps.velocityOverLifetime;
            vel.enabled = false;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.maxParticleSize = 3f;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            ps.Play(true);
            clouds.Add(ps);
            cloudAlpha.Add(alpha * 0.875f);
        }

        /// <summary>Per frame, on the client: thunder and nets around the viewer.</summary>
        internal void Update(Player player)
        {
            Vector3 viewer = player.transform.position;
            if (Time.time >= nextBolt)
            {
                // The timer is rescheduled even when not discharging, so bolts start within 1.5
                // seconds once discharge begins.
                nextBolt = Time.time + Random.Range(0.45f, 1.5f);
                if (SeaEventClient.IsDischarge(index))
                {
                    Bolt(viewer);
                }
            }
            if (Time.time >= nextNet)
            {
                nextNet = Time.time + 0.7f;
                Nets(viewer);
            }
            // The loop runs backwards so RemoveAt is valid. Entries whose Root is already gone are
            // dropped without calling Destroy.
            for (int i = drowned.Count - 1; i >= 0; i--)
            {
                if (drowned[i].Root == null)
                {
                    drowned.RemoveAt(i);
                    continue;
                }
                drowned[i].Tick();
            }
        }

        private void Bolt(Vector3 viewer)
        {
            // The strike point is uniform over the whole band, edges included, and is lifted to
            // the water surface height there.
            float along = Random.Range(-band.HalfLength, band.HalfLength);
            float across = Random.Range(-band.HalfWidth, band.HalfWidth);
            Vector3 spot = band.At(along, across);
            spot.y = SeaWater.Surface(spot);
            // The Hit coroutine runs on the client instance and gets the viewer's distance.
            // Without an instance the strike is skipped.
            if (SeaEventClient.Instance != null)
            {
                SeaEventClient.Instance.StartCoroutine(SeaEventClient.Instance.Hit(
                    spot, Vector3.Distance(viewer, spot), false));
            }
        }

        /// <summary>
        /// Builds drowned at the nearest net anchors, up to 60, and drops those that have fallen well
        /// out of range.
        /// </summary>
        private void Nets(Vector3 viewer)
        {
            const float radius = 170f;
            List<KeyValuePair<float, int>> near = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < nets.Count; i++)
            {
                Vector3 p = band.At(nets[i].x, nets[i].z);
                // Only horizontal distance counts, so squared distances are compared against 170
                // squared.
                float d2 = new Vector2(p.x - viewer.x, p.z - viewer.z).sqrMagnitude;
                if (d2 < radius * radius)
                {
                    near.Add(new KeyValuePair<float, int>(d2, i));
                }
            }
            near.Sort(delegate(KeyValuePair<float, int> x, KeyValuePair<float, int> y)
            {
                return x.Key.CompareTo(y.Key);
            });
            HashSet<int> wanted = new HashSet<int>();
            // Because near is sorted by distance, the first 60 entries are the nearest anchors
            // inside the radius.
            for (int i = 0; i < near.Count && i < MaxBuilt; i++)
            {
                wanted.Add(near[i].Value);
            }
            // A drowned that is no longer wanted is kept until it is past 210, so figures near the
            // 170 edge are not rebuilt and destroyed over and over.
            for (int i = drowned.Count - 1; i >= 0; i--)
            {
                if (!wanted.Contains(drowned[i].Index))
                {
                    Vector3 p = band.At(nets[drowned[i].Index].x, nets[drowned[i].Index].z);
                    if (new Vector2(p.x - viewer.x, p.z - viewer.z).sqrMagnitude > (radius + 40f) * (radius + 40f))
                    {
                        drowned[i].Destroy();
                        drowned.RemoveAt(i);
                    }
                }
            }
            foreach (KeyValuePair<float, int> pair in near)
            {
                // Builds only the wanted anchors with no drowned yet. Make may return null, and
                // then that anchor is tried again at the next pass.
                if (wanted.Contains(pair.Value) && !drowned.Exists(d => d.Index == pair.Value))
                {
                    Vector3 p = nets[pair.Value];
                    SeaDrowned built = SeaDrowned.Make(root.transform, pair.Value,
                        band.At(p.x, p.z), p.y, index * 977 + pair.Value, kinds[pair.Value]);
                    if (built != null)
                    {
                        drowned.Add(built);
                    }
                }
            }
            // Rank counts built drowned in order of nearness. The first 60 are lit, and ranked
            // kinds are always lit. Drowned outside the near list keep their previous Lit value.
            int rank = 0;
            for (int i = 0; i < near.Count; i++)
            {
                SeaDrowned d = drowned.Find(x => x.Index == near[i].Value);
                if (d != null)
                {
                    d.Lit = rank < MaxLit || kinds[d.Index] != null;
                    rank++;
                }
            }
        }

        /// <summary>
        /// Destroying the root also removes the cloud layers parented under it. Anchors are kept.
        /// </summary>
        internal void Destroy()
        {
            foreach (SeaDrowned s in drowned)
            {
                s.Destroy();
            }
            drowned.Clear();
            if (root != null)
            {
                Object.Destroy(root);
            }
        }
    }
}
