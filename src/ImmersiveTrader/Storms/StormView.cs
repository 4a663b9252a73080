/*
 * Builds and runs one storm in the world. Its root object sits on the band's middle at water
 * level, is turned along the band, and carries two cloud layers, a forced ThunderStorm weather
 * zone and a fixed set of thrall spots. The constructor lays the spots out once from a seed.
 * Update, called with the local player, fires lightning while StormClient reports a discharge,
 * rebuilds the nearby thralls every 0.7 seconds and ticks the live ones. Destroy tears down the
 * thralls and the root.
 */
using System;
using System.Collections.Generic;
using ObriNia.Dungeons;
using UnityEngine;

namespace ImmersiveTrader.Storms
{
    // One storm in the world: clouds and weather, lightning, thralls.
    internal sealed class StormView
    {
        private readonly int index;
        private readonly StormBand band;
        private readonly GameObject root;
        private readonly List<ParticleSystem> clouds = new List<ParticleSystem>();
        /// <summary>
        /// Live thralls, each tagged with the index of its spot in nets.
        /// </summary>
        private readonly List<StormDrowned> drowned = new List<StormDrowned>();
        /// <summary>
        /// Spot offsets in the band's frame (x along, y height, z across). kinds runs in parallel,
        /// holding null for an ordinary thrall or a prefab name for a boss.
        /// </summary>
        private readonly List<Vector3> nets = new List<Vector3>();
        private readonly List<string> kinds = new List<string>();
        /// <summary>
        /// Time.time deadlines. nextNet starts at zero, so the first Update builds the nearby
        /// thralls at once.
        /// </summary>
        private float nextBolt;
        private float nextNet;
        /// <summary>
        /// Static, so the missing-cloud warning is logged once for all storms rather than once per
        /// layer.
        /// </summary>
        private static bool cloudWarned;

        // Most thralls built at once and lit at once, nearest first.
        private const int MaxBuilt = 60;
        private const int MaxLit = 60;

        internal StormView(int index, StormSite site)
        {
            this.index = index;
            band = StormBand.Of(site);
            root = new GameObject("IT storm " + index);
            root.transform.position = new Vector3(band.Middle.x, StormWater.Level, band.Middle.z);
            root.transform.rotation = Quaternion.LookRotation(band.Along, Vector3.up);
            BuildClouds();
            BuildWeather();
            // Seeded from the site position, so the same site lays its spots out the same way each
            // time it is built.
            System.Random rng = new System.Random(site.Pos.GetHashCode() ^ 24301);
            int level = 60;
            List<string> boss = new List<string> { "GoblinBrute", "Troll" };
            if (site.Fader)
            {
                boss.Add("Fader");
            }

            for (int i = 0; i < level; i++)
            {
                // Ordinary spots are inset 12 along and 6 across from the band's edges and float
                // 4.5 to 8 above the water.
                float along = ((float)rng.NextDouble() * 2f - 1f) * (band.HalfLength - 12f);
                float across = ((float)rng.NextDouble() * 2f - 1f) * (band.HalfWidth - 6f);
                nets.Add(new Vector3(along, 4.5f + (float)rng.NextDouble() * 3.5f, across));
                kinds.Add(null);
            }

            foreach (string prefab in boss)
            {
                // Bosses come after the 60 ordinary spots, 40 in from each edge, at a fixed height
                // of 12.
                float alongBoss = ((float)rng.NextDouble() * 2f - 1f) * (band.HalfLength - 40f);
                float acrossBoss = ((float)rng.NextDouble() * 2f - 1f) * (band.HalfWidth - 40f);
                nets.Add(new Vector3(alongBoss, 12f, acrossBoss));
                kinds.Add(prefab);
            }

            // The first bolt check comes 0.2 to 2 seconds after creation.
            nextBolt = Time.time + UnityEngine.Random.Range(0.2f, 2f);
        }

        private void BuildWeather()
        {
            if (string.IsNullOrEmpty("ThunderStorm"))
            {
                return;
            }

            // The trigger box is centred 150 above the root and is 380 tall, so it reaches from 40
            // below water level to 340 above, and it is 300 square.
            GameObject zoneObject = new GameObject("StormWeather");
            zoneObject.transform.SetParent(root.transform, false);
            zoneObject.transform.localPosition = new Vector3(0f, 150f, 0f);
            int trigger = LayerMask.NameToLayer("character_trigger");
            if (trigger >= 0)
            {
                zoneObject.layer = trigger;
            }

            BoxCollider box = zoneObject.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(300f, 380f, 300f);
            EnvZone zone = zoneObject.AddComponent<EnvZone>();
            zone.m_environment = "ThunderStorm";
            zone.m_force = true;
            zoneObject.AddComponent<StormWeather>().Zone = zone;
        }

        private void BuildClouds()
        {
            // Thunderstorm: grey rather than black.
            float severity = 0.55f;
            // Lerping 55% from the light grey toward the near-black keeps the clouds grey. The
            // upper layer gets a lighter edge, and the lower one uses the shade for both.
            Color cloudColor = Color.Lerp(new Color(0.58f, 0.6f, 0.63f), new Color(0.16f, 0.17f, 0.2f), severity);
            Color cloudShade = Color.Lerp(new Color(0.42f, 0.44f, 0.48f), new Color(0.07f, 0.075f, 0.09f), severity);
            Layer(160f, 38f, new Vector2(80f, 150f), cloudColor, cloudShade, 0.62f, 6f);
            Layer(88f, 34f, new Vector2(60f, 110f), cloudShade, cloudShade, 0.45f, 4f);
        }

        private void Layer(float height, float thickness, Vector2 size, Color edge, Color body, float alpha, float rate)
        {
            // When nothing can be cloned, this layer is skipped and the storm goes on without it.
            ParticleSystem clone = Fx.CloneSystem("vfx_ocean_clouds", "swamp_mist", null);
            if (clone == null)
            {
                if (!cloudWarned)
                {
                    cloudWarned = true;
                    StormLog.Warn("storm: the game's cloud effect (vfx_ocean_clouds) was not found: the storm has no clouds.");
                }

                return;
            }

            clone.gameObject.name = "IT storm clouds";
            clone.transform.SetParent(root.transform, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            clone.transform.localScale = Vector3.one;
            // The clone is stopped and cleared before its modules change, and started again by
            // Play at the end.
            clone.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = clone.main;
            main.loop = true;
            // Prewarm shows a full cloud bank at once, and local simulation keeps the particles
            // moving with the root.
            main.prewarm = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            // At rate 6 and a mean lifetime of 44 seconds, about 264 particles live at once, under
            // the 320 cap; the lower layer at rate 4 holds about 176.
            main.startLifetime = new ParticleSystem.MinMaxCurve(36f, 52f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.maxParticles = 320;
            Color soft = edge;
            // Edge particles get three quarters of the body's alpha: with alpha 0.62, that is
            // 0.465 against 0.62.
            soft.a = alpha * 0.75f;
            body.a = alpha;
            main.startColor = new ParticleSystem.MinMaxGradient(soft, body);

            ParticleSystem.ShapeModule shape = clone.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.position = new Vector3(0f, height, 0f);
            shape.rotation = Vector3.zero;
            // Each emitter is a flat box, 390 by 460, at the layer's height above the root, with
            // the thickness as its depth.
            shape.scale = new Vector3(390f, thickness, 460f);

            ParticleSystem.EmissionModule emission = clone.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;

            ParticleSystem.VelocityOverLifetimeModule drift = clone.velocityOverLifetime;
            drift.enabled = false;

            ParticleSystemRenderer renderer = clone.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // maxParticleSize is a fraction of the viewport, so 3 lets large puffs keep their
                // size up close.
                renderer.maxParticleSize = 3f;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            clone.Play(true);
            clouds.Add(clone);
        }

        internal void Update(Player player)
        {
            Vector3 viewer = player.transform.position;
            // The timer advances whether or not the storm discharges, so strikes start within 1.5
            // seconds of a discharge beginning.
            if (Time.time >= nextBolt)
            {
                nextBolt = Time.time + UnityEngine.Random.Range(0.45f, 1.5f);
                if (StormClient.IsDischarge(index))
                {
                    Bolt(viewer);
                }
            }

            if (Time.time >= nextNet)
            {
                nextNet = Time.time + 0.7f;
                Nets(viewer);
            }

            // Walked backwards so RemoveAt does not skip the next entry. A thrall whose Root was
            // destroyed elsewhere is dropped here instead of ticked.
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

        // A strike at a random point of the band, on the water's surface.
        private void Bolt(Vector3 viewer)
        {
            // Along and across are local to the band. band.At turns them into a world point, whose
            // height is then set to the water surface.
            float along = UnityEngine.Random.Range(-band.HalfLength, band.HalfLength);
            float across = UnityEngine.Random.Range(-band.HalfWidth, band.HalfWidth);
            Vector3 world = band.At(along, across);
            world.y = StormWater.Surface(world);
            // The strike runs as a coroutine on the StormClient instance and is given the viewer's
            // distance. With no instance, there is no strike.
            if (StormClient.Instance != null)
            {
                StormClient.Instance.StartCoroutine(
                    StormClient.Instance.Hit(world, Vector3.Distance(viewer, world), false));
            }
        }

        // The nets nearest the viewer are built, those well out of range torn down.
        private void Nets(Vector3 viewer)
        {
            // Distances are horizontal and squared, so they are compared with 170 squared without
            // a square root.
            float range = 170f;
            List<KeyValuePair<float, int>> near = new List<KeyValuePair<float, int>>();
            for (int i = 0; i < nets.Count; i++)
            {
                Vector3 world = band.At(nets[i].x, nets[i].z);
                float distance = new Vector2(world.x - viewer.x, world.z - viewer.z).sqrMagnitude;
                if (distance < range * range)
                {
                    near.Add(new KeyValuePair<float, int>(distance, i));
                }
            }

            // Nearest first, so keep takes the MaxBuilt nearest spots.
            near.Sort((x, y) => x.Key.CompareTo(y.Key));
            HashSet<int> keep = new HashSet<int>();
            for (int i = 0; i < near.Count && i < MaxBuilt; i++)
            {
                keep.Add(near[i].Value);
            }

            for (int i = drowned.Count - 1; i >= 0; i--)
            {
                StormDrowned worn = drowned[i];
                if (!keep.Contains(worn.Index))
                {
                    Vector3 world = band.At(nets[worn.Index].x, nets[worn.Index].z);
                    // A thrall drops out of keep past 170 or when crowded out, but is destroyed
                    // only beyond 210. One at 190 stays built, so a thrall hovering near 170 is
                    // not rebuilt and torn down on alternate checks.
                    if (new Vector2(world.x - viewer.x, world.z - viewer.z).sqrMagnitude > (range + 40f) * (range + 40f))
                    {
                        worn.Destroy();
                        drowned.RemoveAt(i);
                    }
                }
            }

            foreach (KeyValuePair<float, int> pair in near)
            {
                // Only spots in keep with no live thrall are built. The seed index * 977 + spot
                // gives each spot of each storm its own value.
                if (!keep.Contains(pair.Value) || drowned.Exists(d => d.Index == pair.Value))
                {
                    continue;
                }

                Vector3 placed = nets[pair.Value];
                StormDrowned made = StormDrowned.Make(root.transform, pair.Value, band.At(placed.x, placed.z),
                    placed.y, index * 977 + pair.Value, kinds[pair.Value]);
                // A null from Make leaves the spot empty, so it is tried again on the next check.
                if (made != null)
                {
                    drowned.Add(made);
                }
            }

            // Built thralls in near are lit nearest first up to MaxLit, and bosses are lit
            // regardless. lit also counts built thralls past MaxBuilt. Thralls kept between 170
            // and 210 are not in near, so they keep their last Lit value.
            int lit = 0;
            for (int i = 0; i < near.Count; i++)
            {
                StormDrowned made = drowned.Find(d => d.Index == near[i].Value);
                if (made != null)
                {
                    made.Lit = lit < MaxLit || kinds[made.Index] != null;
                    lit++;
                }
            }
        }

        internal void Destroy()
        {
            // Every thrall is destroyed and the list cleared before the root goes, so a later
            // Update finds nothing to tick.
            foreach (StormDrowned worn in drowned)
            {
                worn.Destroy();
            }

            drowned.Clear();
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }
    }
}
