/*
 * Spawns a set of the game's looping effects under one new child object and moves each along its
 * own closed path around that object. Make reads the counts and shape settings from the info
 * dictionary, seeds a random generator from the position, and stores each flyer's amplitudes,
 * rates, phases and tilt. Update then sets every flyer's local position from the current time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ObriNia.Dungeons;

/*
    A swarm of the game's own looping magic effects, each driven along its own loose, independent path around a point.
*/

/// <summary>
/// A handful of the game's loose magic around a point: each one flies its own
/// fixed little path, so the cloud is loose rather than roped.
/// </summary>
public sealed class WispSwarm : MonoBehaviour
{
    private readonly List<One> flyers = new List<One>();

    internal static void Make(Transform root, Vector3 at, Dictionary<string, string> info)
    {
        GameObject swarm = new GameObject(Host.Id("TD_Wisps"));
        swarm.transform.SetParent(root, false);
        swarm.transform.localPosition = at;
        WispSwarm wispSwarm = swarm.AddComponent<WispSwarm>();
        float radius = Info.Num(info, "r", 2.2f);
        float swing = Info.Num(info, "h", 1.4f);
        float thin = Mathf.Clamp(Info.Num(info, "thin", 1f), 0.05f, 1f);
        float tilt = Info.Num(info, "tilt", 1f);
        // The seed comes from the rounded position, so the same spot gets the same set of paths
        // each time it is made; for example at (1, 0, 2) it is 131 + 62 = 193.
        System.Random rng = new System.Random(Mathf.RoundToInt(at.x * 131f + at.z * 31f + at.y * 7f));
        float Rng(float a, float b)
        {
            return a + (float)rng.NextDouble() * (b - a);
        }

        foreach (KeyValuePair<string, string> item in new KeyValuePair<string, string>[]
                 {
                     new KeyValuePair<string, string>("blue", "Wisp"),
                     new KeyValuePair<string, string>("red", "staff_clusterbombstaff_splinter_projectile"),
                     new KeyValuePair<string, string>("green", "staff_greenroots_projectile"),
                     new KeyValuePair<string, string>("orb", "fx_Torch_Blue")
                 })
        {
            // A kind missing from the info gets a count of 0 and is skipped; orbs are capped at 24
            // and the other kinds at 8.
            int count = Mathf.Clamp((int)Info.Num(info, item.Key, 0f), 0, item.Key == "orb" ? 24 : 8);
            for (int i = 0; i < count; i++)
            {
                // Orbs take their scale from "sc" (3 by default), blue uses 1 and the rest 0.9.
                GameObject flyer =
                    Vfx.Visual(item.Value, swarm.transform.position, item.Key == "orb"
                                                                              ? Info.Num(info, "sc", 3f)
                                                                              : (item.Key == "blue" ? 1f : 0.9f));
                if ((bool)flyer)
                {
                    // The world position is kept on parenting, so the flyer sits at the swarm's
                    // centre until the first Update moves it.
                    flyer.transform.SetParent(swarm.transform, true);
                    if (thin < 1f)
                    {
                        foreach (ParticleSystem ps in
                                 flyer.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var emission = ps.emission;
                            ParticleSystem.MinMaxCurve rateOverTime = emission.rateOverTime;
                            // Only constant emission rates are thinned; for example thin 0.5 turns
                            // 20 particles a second into 10, while curve-driven rates are left as
                            // they are.
                            if (rateOverTime.mode == ParticleSystemCurveMode.Constant)
                            {
                                emission.rateOverTime = rateOverTime.constant * thin;
                            }
                        }
                    }
                    // Each horizontal rate gets a random sign, so flyers circle either way, and
                    // horizontal reach is 70 to 100 percent of the radius.
                    wispSwarm.flyers.Add(new One
                    {
                        T = flyer.transform,
                        Rate = new Vector3(Rng(0.5f, 1.1f) * (rng.Next(2) == 0 ? 1f : -1f), Rng(0.6f, 1.4f),
                                           Rng(0.5f, 1.1f) * (rng.Next(2) == 0 ? 1f : -1f)),
                        Phase = new Vector3(Rng(0f, 6.28f), Rng(0f, 6.28f), Rng(0f, 6.28f)),
                        Amp = new Vector3(radius * Rng(0.7f, 1f), swing * Rng(0.5f, 1f), radius * Rng(0.7f, 1f)),
                        Tilt = Rng(-0.5f, 0.5f) * tilt
                    });
                }
            }
        }
    }

    private void Update()
    {
        if (flyers.Count == 0)
        {
            return;
        }

        Player localPlayer = Player.m_localPlayer;
        // 6400 is 80 squared, so flyers freeze beyond 80 metres from the local player; with no
        // local player they keep moving.
        if ((bool)localPlayer && (localPlayer.transform.position - transform.position).sqrMagnitude > 6400f)
        {
            return;
        }

        float time = Time.time;
        foreach (One item in flyers)
        {
            if (!(item.T == null))
            {
                // Cosine on x and sine on z trace a loop, and unequal rates keep it from repeating
                // in step with the others; the tilt term lifts and lowers height with the x swing,
                // a quarter cycle out of phase with it.
                Vector3 localPosition = new Vector3(item.Amp.x * Mathf.Cos(item.Rate.x * time + item.Phase.x),
                                                    item.Amp.y * Mathf.Sin(item.Rate.y * time + item.Phase.y)
                                                    + item.Tilt * item.Amp.x * Mathf.Sin(item.Rate.x * time
                                                                                         + item.Phase.x),
                                                    item.Amp.z * Mathf.Sin(item.Rate.z * time + item.Phase.z));
                item.T.localPosition = localPosition;
            }
        }
    }

    /// <summary>
    /// One flyer's fixed path, set once in Make and only read afterwards.
    /// </summary>
    private sealed class One
    {
        public Vector3 Amp;
        public Vector3 Phase;
        public Vector3 Rate;
        public Transform T;
        public float Tilt;
    }
}
