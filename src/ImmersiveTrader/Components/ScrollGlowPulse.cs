/*
 * Pulses the Light on this object between 60% and 100% of its starting intensity, about every 2.9
 * s, starting at a random phase so nearby scrolls do not pulse in step.
 */
using UnityEngine;

namespace ImmersiveTrader.Components
{
    public sealed class ScrollGlowPulse : MonoBehaviour
    {
        private Light _light;
        private float _base;
        private float _phase;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _base = _light != null ? _light.intensity : 1f;
            _phase = UnityEngine.Random.Range(0f, 6.28f);
        }

        private void Update()
        {
            if (_light == null)
            {
                return;
            }

            _light.intensity = _base * (0.8f + 0.2f * Mathf.Sin(Time.time * 2.2f + _phase));
        }
    }
}
