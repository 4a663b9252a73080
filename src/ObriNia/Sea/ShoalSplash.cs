using System;
using System.Collections.Generic;

using UnityEngine;

namespace ObriNia.Sea
{
    /// <summary>
    /// The splash of a leaping shoal.
    ///
    /// The drops are the game's own: the first enabled prefab of its fish's jump effects (Fish.m_jumpEffects),
    /// made once and stripped of its scripts. Each particle system's own emission is switched off, its bursts
    /// and its steady rate are measured off it, and every one of those emissions is played again by hand at
    /// each leap, at the time the prefab would have played it.
    /// </summary>
    internal static class ShoalSplash
    {
        /// <summary>
        /// One emission owed at each leap: the system it goes to, its offset from the prefab's
        /// root, how many seconds after the leap it is due, and how many particles it makes.
        /// </summary>
        private struct Part
        {
            internal ParticleSystem System;
            internal Vector3 Offset;

            internal float After;
            internal int Count;
        }

        /// <summary>
        /// Filled by Ensure from the prefab's bursts and steady rate; each leap replays every entry
        /// in this list.
        /// </summary>
        private static readonly List<Part> parts = new List<Part>();

        /// <summary>
        /// The one splash object all leaps share; null until Ensure succeeds and again after Clear,
        /// and Tick emits nothing while it is null.
        /// </summary>
        private static GameObject shared;

        private struct Due
        {
            internal Part Part;

            internal float At;

            internal Vector3 Spot;
        }

        /// <summary>
        /// Emissions owed but not yet due, in no particular order; entries are taken out by
        /// swapping with the last.
        /// </summary>
        private static readonly List<Due> due = new List<Due>();

        /// <summary>
        /// A shoal jumps: what is due at once is emitted now, the rest is kept for later.
        /// </summary>
        internal static void At(Vector3 spot)
        {
            // With no jump effect in the game, a leap does nothing, and Ensure is tried again at
            // the next leap.
            if (!Ensure())
            {
                return;
            }

            foreach (Part part in parts)
            {
                // A burst at time zero, or any negative time, is played at once, so it never waits
                // a frame for Tick.
                if (part.After <= 0f)
                {
                    Emit(part, spot);
                    continue;
                }

                // Time.time is used both here and in Tick, so pausing or scaling game time delays
                // the owed emissions by the same amount.
                due.Add(new Due
                {
                    Part = part,
                    At = Time.time + part.After,
                    Spot = spot
                });
            }
        }

        /// <summary>
        /// Emits the kept emissions whose time has come.
        /// </summary>
        internal static void Tick()
        {
            // The loop runs backwards, so the swap-and-remove below only moves an entry that has
            // already been checked.
            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (Time.time < due[i].At)
                {
                    continue;
                }

                // An emission that is due while the splash is gone is dropped, not kept.
                if (shared != null)
                {
                    Emit(due[i].Part, due[i].Spot);
                }

                // Order is not kept: the last entry fills the gap, so removing one is O(1).
                due[i] = due[due.Count - 1];
                due.RemoveAt(due.Count - 1);
            }
        }

        /// <summary>
        /// A reload between worlds drops both the splash object and the emissions still owed from it.
        /// </summary>
        internal static void Clear()
        {
            if (shared != null)
            {
                UnityEngine.Object.Destroy(shared);
            }

            shared = null;
            parts.Clear();
            // Owed emissions point at systems in the destroyed object; clearing them keeps Tick
            // from emitting into a system that no longer exists.
            due.Clear();
        }

        private static void Emit(Part part, Vector3 spot)
        {
            if (part.System == null)
            {
                return;
            }

            var emit = new ParticleSystem.EmitParams();
            emit.position = spot + part.Offset;
            // The shape module of the system still spreads each particle around the position given
            // here.
            emit.applyShapeToPosition = true;
            part.System.Emit(emit, part.Count);
        }

        private static bool Ensure()
        {
            if (shared != null)
            {
                return true;
            }

            const string sample = "Fish1";
            ZNetScene scene = ZNetScene.instance;
            GameObject fish = scene != null ? scene.GetPrefab(sample) : null;
            var fishAI = fish != null ? fish.GetComponent<Fish>() : null;

            GameObject source = null;
            if (fishAI != null)
            {
                foreach (EffectList.EffectData data in fishAI.m_jumpEffects.m_effectPrefabs)
                {
                    if (data != null && data.m_enabled && data.m_prefab != null)
                    {
                        source = data.m_prefab;
                        break;
                    }
                }
            }

            if (source == null)
            {
                SeaLog.Limited("sea.splash", "shoal: the game's fish has no jump effect: the leaps make no splash.");
                return false;
            }

            // A rebuild throws away what an earlier attempt measured, so the same prefab is never
            // counted twice.
            parts.Clear();
            due.Clear();

            // Made under an inactive holder, so that the prefab's scripts do not wake before they are removed.
            var holder = new GameObject("SeaSplashHolder");
            holder.SetActive(false);
            GameObject made = UnityEngine.Object.Instantiate(source, holder.transform);
            TimedDestruction timed = made.GetComponent<TimedDestruction>();
            // The prefab's own lifetime limits how long the steady rate is replayed; 3 seconds is
            // used when it has none.
            float timeout = timed != null ? timed.m_timeout : 3f;

            foreach (MonoBehaviour script in made.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script != null)
                {
                    // DestroyImmediate is needed because the object is activated later in this
                    // same call, and a deferred Destroy would still let the scripts wake.
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }

            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.EmissionModule emission = system.emission;
                Vector3 offset = system.transform.position - made.transform.position;

                if (emission.enabled)
                {
                    // Only the constant part of each burst's count is used, rounded; a random
                    // range of counts is reduced to its constant value.
                    var bursts = new ParticleSystem.Burst[emission.burstCount];
                    emission.GetBursts(bursts);
                    foreach (ParticleSystem.Burst burst in bursts)
                    {
                        parts.Add(new Part
                        {
                            System = system,
                            Offset = offset,
                            After = burst.time,
                            Count = Mathf.RoundToInt(burst.count.constant)
                        });
                    }

                    // The steady rate becomes one particle at each step of 1 / rate, up to the smaller of the
                    // system's run (the timeout if it loops) and the timeout less the longest particle life.
                    float rate = emission.rateOverTime.constant;
                    if (rate > 0f)
                    {
                        // Example: a rate of 10, a duration of 1 that does not loop, a timeout of
                        // 3 and a lifetime of up to 1.5 stop at min(1, 1.5) = 1, giving 10
                        // emissions at 0.1, 0.2 … 1.0. If the lifetime is longer than the timeout,
                        // stop is below zero and nothing is added.
                        float stop = Mathf.Min(main.loop ? timeout : main.duration, timeout - main.startLifetime.constantMax);
                        // The 0.001 margin keeps the last step from being lost to float rounding,
                        // such as ten steps of 0.1 adding up to just over 1.
                        for (float at = 1f / rate; at <= stop + 0.001f; at += 1f / rate)
                        {
                            parts.Add(new Part
                            {
                                System = system,
                                Offset = offset,
                                After = at,
                                Count = 1
                            });
                        }
                    }
                }

                // Looping with emission off keeps each system playing forever without making
                // particles of its own, so only Emit calls add drops.
                emission.enabled = false;
                main.playOnAwake = false;
                main.loop = true;
                main.startDelay = 0f;
                // The cap is shared by every leap at once; beyond 4000 live drops, further
                // emissions are cut short.
                main.maxParticles = 4000;

                // The drops stay where they were emitted, and the system keeps running wherever the camera is.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.stopAction = ParticleSystemStopAction.None;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            }

            // Taken out of the inactive holder, so that its systems can run.
            made.transform.SetParent(null, false);
            made.transform.position = Vector3.zero;
            made.transform.rotation = Quaternion.identity;
            made.name = "SeaSplash";
            UnityEngine.Object.Destroy(holder);

            foreach (ParticleSystem system in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Play(false) starts each system on its own, since each was found separately by
                // the child search above.
                system.Play(false);
            }

            shared = made;
            SeaLog.Info("shoal: the splash of a leaping fish is the game's " + source.name + " ("
                + parts.Count + " emissions a leap).");
            return true;
        }
    }
}
