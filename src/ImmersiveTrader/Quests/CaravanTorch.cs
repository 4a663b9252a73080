/*
 * Patches ItemDrop.Awake so each item drop is passed to QuestMarkers as it wakes, with any
 * exception logged rather than thrown. Caravan torches add themselves to a shared static list on
 * Awake, and Flicker sets the Flickering flag on every live torch in it. Start caches the lights,
 * their intensities, force fields and particle systems, then waits 0.6 seconds and shifts the
 * torch vertically so its lowest renderer meets the ground. Update then toggles them at random
 * intervals while flickering, and lights them again when flickering stops.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    [HarmonyLib.HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class QuestItemMarkerPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            try { QuestMarkers.ForItem(__instance); }
            catch (System.Exception e) { Plugin.Instance.LoggerGarden("Quest item marker: " + e.Message); }
        }
    }

    /// <summary>
    /// The torches of the caravan. While they flicker, their lights, particle force fields
    /// and flame emission go out and come back at random moments; once the flickering stops
    /// they are lit again. A moment after it starts, the torch is set onto the ground under it.
    /// </summary>
    internal sealed class CaravanTorch : MonoBehaviour
    {
        internal static readonly List<CaravanTorch> All = new List<CaravanTorch>();
        internal bool Flickering;
        private bool lit = true;
        private Light[] lights;
        private float[] baseIntensity;
        private ParticleSystemForceField[] fields;
        private ParticleSystem[] flames;
        private float next;
        private bool shaken;

        internal static void Flicker(bool on) { foreach (CaravanTorch t in All) if (t) t.Flickering = on; }

        private void Awake() { All.Add(this); }
        private void OnDestroy() { All.Remove(this); }
        private IEnumerator Start()
        {
            lights    = GetComponentsInChildren<Light>(true);
            // Saved in the same order as lights, so Set can give each light back its own
            // intensity.
            baseIntensity = lights.Select(l => l.intensity).ToArray();
            fields    = GetComponentsInChildren<ParticleSystemForceField>(true);
            flames    = GetComponentsInChildren<ParticleSystem>(true);
            yield return new WaitForSeconds(0.6f);
            Renderer[] rs = GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer)).ToArray();
            if (rs.Length == 0 || ZoneSystem.instance == null) yield break;
            Bounds b = rs[0].bounds; foreach (Renderer r in rs) b.Encapsulate(r.bounds);
            // Ground height minus the lowest point of the torch. With ground at 10.0 and the
            // bottom at 10.4, drop is -0.4 and the torch moves down 0.4.
            float drop = ZoneSystem.instance.GetGroundHeight(new Vector3(transform.position.x, 0, transform.position.z)) - b.min.y;
            // Gaps under 0.03 or of 3 or more are left as they are.
            if (Mathf.Abs(drop) > 0.03f && Mathf.Abs(drop) < 3f) transform.position += Vector3.up * drop;
        }

        private void Set(bool on)
        {
            lit = on;
            for (int i = 0; i < lights.Length; i++) if (lights[i]) lights[i].intensity = on ? baseIntensity[i] : 0f;
            foreach (ParticleSystemForceField f in fields) if (f) f.enabled = on;
            foreach (ParticleSystem ps in flames) if (ps) { var e = ps.emission; e.enabled = on; }
        }
        private void Update()
        {
            // Lights stays null until Start has run, so nothing toggles before the arrays exist.
            if (lights == null) return;
            if (Flickering)
            {
                if (Time.time < next) return;
                next = Time.time + Random.Range(0.35f, 0.9f);
                // Remembers that the torch was toggled, so it is relit only once after flickering
                // stops, not every frame.
                shaken = true;
                Set(!lit);
            }
            else if (shaken) { shaken = false; Set(true); }
        }
    }
}
