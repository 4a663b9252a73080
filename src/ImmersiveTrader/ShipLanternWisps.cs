/*
 * Adds wandering copies of the game's wisp visuals, plus a mist field, to a lantern object. Attach
 * looks up the LuredWisp prefab, clones its demister ball and effects into one holder object per
 * wisp under the parent, strips the clones down to visuals, and registers each holder with a
 * ShipLanternWisps component added to that same parent. Each frame, Update steers every registered
 * holder toward a point that loops around a shared centre, using the velocity and clock stored in
 * its Wisp record. Calling Attach again on the same parent adds a second component with its own
 * set of wisps.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Puts copies of the game's wisp visuals (taken from the LuredWisp prefab) flying inside a lantern, together with the
    /// force field of the wisp lure as a mist around them.
    /// </summary>
    internal sealed class ShipLanternWisps : MonoBehaviour
    {
        private readonly List<Wisp> _wisps = new List<Wisp>();
        private Vector3 _centre;

        private const float Acceleration = 1.5f;
        private const float NoiseDistance = 0.4f;
        private const float NoiseYScale = 0.2f;
        private const float NoiseSpeed = 0.5f;
        private const float Friction = 0.03f;
        private const float MaxSpeed = 40f;

        /// <summary>Adds <paramref name="count"/> wisps and a mist of radius <paramref name="mistRadius"/> under <paramref name="parent"/>.</summary>
        internal static void Attach(Transform parent, int count, float mistRadius)
        {
            GameObject lure = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("LuredWisp") : null;
            Transform demister = lure != null ? lure.transform.Find("demister_ball") : null;
            Transform luredEffects = lure != null ? lure.transform.Find("effects") : null;
            // If neither child is found, nothing is created, not even the component, so Update
            // never runs.
            if (demister == null && luredEffects == null)
            {
                Plugin.Log.LogWarning("Lantern wisps: the game's wisp (LuredWisp) was not found.");
                return;
            }
            ShipLanternWisps manager = parent.gameObject.AddComponent<ShipLanternWisps>();
            // The centre is in the parent's local space and is used both as the mist position and
            // as the middle of the wandering path.
            manager._centre = new Vector3(0f, NoiseYScale, 0.12f);
            GameObject handgloBall = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab("piece_wisplure") : null;
            Transform forceField = handgloBall != null ? handgloBall.transform.Find("WispsNearby/Particle System Force Field") : null;
            if (forceField != null)
            {
                GameObject mist = Object.Instantiate(forceField.gameObject, parent, false);
                mist.name = "IT_Demister";
                mist.transform.localPosition = manager._centre;
                mist.transform.localRotation = Quaternion.identity;
                ParticleSystemForceField field = mist.GetComponent<ParticleSystemForceField>();
                if (field != null)
                {
                    field.endRange = mistRadius;
                    // The inner range is capped at a quarter of the radius. For example, radius 2
                    // gives at most 0.5, which keeps it below the end range.
                    field.startRange = Mathf.Min(field.startRange, mistRadius * 0.25f);
                }
            }
            else
            {
                // Without the force field, the wisps are still created but have no mist.
                Plugin.Log.LogWarning("Lantern wisps: the Demister of the wisp lure was not found: the mist stays.");
            }
            for (int i = 0; i < count; i++)
            {
                Transform holder = new GameObject("IT_Wisp").transform;
                holder.SetParent(parent, false);
                if (demister != null)
                {
                    Object.Instantiate(demister.gameObject, holder, false);
                }
                if (luredEffects != null)
                {
                    Object.Instantiate(luredEffects.gameObject, holder, false);
                }
                Collider[] colliders = holder.GetComponentsInChildren<Collider>(true);
                foreach (Collider collider in colliders)
                {
                    Object.Destroy(collider);
                }
                // Removing every script leaves the clones as pure visuals that only this component
                // moves. Destroy takes effect at the end of the frame.
                MonoBehaviour[] behaviours = holder.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    Object.Destroy(behaviour);
                }
                ParticleSystem[] particles = holder.GetComponentsInChildren<ParticleSystem>(true);
                foreach (ParticleSystem particle in particles)
                {
                    ParticleSystem.MainModule main = particle.main;
                    // Local simulation keeps the particles moving with the holder and lantern
                    // instead of trailing behind in world space.
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                Light[] lights = holder.GetComponentsInChildren<Light>(true);
                foreach (Light light in lights)
                {
                    light.range = Mathf.Min(light.range, 2.5f);
                    light.shadows = LightShadows.None;
                }
                Wisp wisp = new Wisp
                {
                    Body = holder,
                    Time = UnityEngine.Random.Range(0f, 1000f),
                    Velocity = Vector3.zero
                };
                holder.localPosition = manager._centre + UnityEngine.Random.insideUnitSphere * 0.3f;
                manager._wisps.Add(wisp);
            }
        }

        /// <summary>Steers every wisp towards a wandering point around the centre, with capped speed and friction.</summary>
        private void Update()
        {
            // The step is clamped to 0.1 s so a frame hitch cannot fling the wisps far.
            float deltaTime = Mathf.Min(Time.deltaTime, 0.1f);
            // Friction is defined per 0.02 s step, so it is rescaled to the real frame length. At
            // 0.02 s damping is 0.03; at 0.04 s it is 1 − 0.97² ≈ 0.059.
            float damping = 1f - Mathf.Pow(1f - Friction, deltaTime / 0.02f);
            foreach (Wisp wisp in _wisps)
            {
                wisp.Time += deltaTime;
                float t = wisp.Time * NoiseSpeed;
                // With NoiseDistance 0.4, the target swings ±0.4 in x and z and ±0.08 in y (0.2 ×
                // 0.4) around the centre, at differing frequencies so the path doesn't retrace
                // quickly.
                Vector3 noise = _centre + new Vector3(
                    Mathf.Sin(t * 4f),
                    Mathf.Sin(t * 2f) * NoiseYScale,
                    Mathf.Cos(t * 5f)) * NoiseDistance;
                Vector3 direction = (noise - wisp.Body.localPosition).normalized;
                // Velocity accumulates rather than being reset, so wisps overshoot the moving
                // target and swing around it.
                wisp.Velocity += direction * Acceleration * deltaTime;
                if (wisp.Velocity.magnitude > MaxSpeed)
                {
                    // The cap is applied before damping, so the final speed can be slightly below
                    // 40.
                    wisp.Velocity = wisp.Velocity.normalized * MaxSpeed;
                }
                wisp.Velocity -= wisp.Velocity * damping;
                wisp.Body.localPosition += wisp.Velocity * deltaTime;
            }
        }

        /// <summary>
        /// Holds the per-wisp state that Update reads and changes each frame.
        /// </summary>
        private sealed class Wisp
        {
            internal Transform Body;
            internal Vector3 Velocity;
            internal float Time;
        }
    }
}
