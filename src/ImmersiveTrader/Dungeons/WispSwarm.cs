using System;
using System.Collections.Generic;
using Jotunn.Utils;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    // An orbiting wisp swarm: several coloured wisp visuals flying in loose ellipses around an
    // anchor. The motion is closed-form in time, so every visitor sees the same paths and
    // nothing synchronises over the network. Swarms farther than 80 m from the local player
    // are not animated.
    public sealed class WispSwarm : MonoBehaviour
    {
        private readonly List<One> flyers = new List<One>();
        private sealed class One { public Transform T; public Vector3 Rate, Phase, Amp; public float Tilt; }

        internal static void Make(Transform root, Vector3 at, Dictionary<string, string> info)
        {
            GameObject o = new GameObject("ITD_Wisps");
            o.transform.SetParent(root, false);
            o.transform.localPosition = at;
            WispSwarm w = o.AddComponent<WispSwarm>();
            float r = Info.Num(info, "r", 2.2f), h = Info.Num(info, "h", 1.4f);
            float thin = Mathf.Clamp(Info.Num(info, "thin", 1f), 0.05f, 1f);
            // Deterministic per-placement spread, so a rebuild gives the same swarm.
            System.Random rng = new System.Random(Mathf.RoundToInt(at.x * 131f + at.z * 31f + at.y * 7f));
            // Returns a uniform random value between a and b.
            Func<float, float, float> rf = delegate (float a, float b) { return a + (float)rng.NextDouble() * (b - a); };
            // One visual prefab per colour.
            foreach (KeyValuePair<string, string> kv in new[] { new KeyValuePair<string, string>("blue", "Wisp"), new KeyValuePair<string, string>("red", "staff_clusterbombstaff_splinter_projectile"), new KeyValuePair<string, string>("green", "staff_greenroots_projectile") })
            {
                // Each colour's count comes from the info entry with the same name, defaulting to
                // 0 and capped at 8.
                int count = Mathf.Clamp((int)Info.Num(info, kv.Key, 0f), 0, 8);
                for (int i = 0; i < count; i++)
                {
                    GameObject flame = Vfx.Visual(kv.Value, o.transform.position, kv.Key == "blue" ? 1f : 0.9f);
                    // Visuals that fail to load are skipped, so the swarm can hold fewer flyers
                    // than asked for.
                    if (flame == null) continue;
                    flame.transform.SetParent(o.transform, true);
                    // A thinner swarm lowers the constant emission rate of each particle system.
                    if (thin < 1f)
                        foreach (ParticleSystem p in flame.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.EmissionModule em = p.emission;
                            ParticleSystem.MinMaxCurve c = em.rateOverTime;
                            // Only constant rates are scaled; curve-driven emission is left as it
                            // is.
                            if (c.mode == ParticleSystemCurveMode.Constant) em.rateOverTime = c.constant * thin;
                        }
                    w.flyers.Add(new One
                    {
                        T = flame.transform,
                        Rate = new Vector3(rf(0.5f, 1.1f) * (rng.Next(2) == 0 ? 1f : -1f), rf(0.6f, 1.4f), rf(0.5f, 1.1f) * (rng.Next(2) == 0 ? 1f : -1f)),
                        Phase = new Vector3(rf(0f, 6.28f), rf(0f, 6.28f), rf(0f, 6.28f)),
                        Amp = new Vector3(r * rf(0.7f, 1f), h * rf(0.5f, 1f), r * rf(0.7f, 1f)),
                        Tilt = rf(-0.5f, 0.5f)
                    });
                }
            }
        }

        // Skipped while the local player is more than 80 m away.
        private void Update()
        {
            if (flyers.Count == 0) return;
            Player pl = Player.m_localPlayer;
            // With no local player, for example on a dedicated server, the swarm is always
            // animated.
            if (pl != null && (pl.transform.position - transform.position).sqrMagnitude > 80f * 80f) return;
            // Positions depend only on time, so nothing is carried over between frames and skipped
            // frames leave no drift.
            float t = UnityEngine.Time.time;
            foreach (One f in flyers)
            {
                if (f.T == null) continue;
                Vector3 p = new Vector3(
                    f.Amp.x * Mathf.Cos(f.Rate.x * t + f.Phase.x),
                    f.Amp.y * Mathf.Sin(f.Rate.y * t + f.Phase.y) + f.Tilt * f.Amp.x * Mathf.Sin(f.Rate.x * t + f.Phase.x),
                    f.Amp.z * Mathf.Sin(f.Rate.z * t + f.Phase.z));
                f.T.localPosition = p;
            }
        }
    }
}
