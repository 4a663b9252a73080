/*
 * Spawns a short lightning strike at a point: the game's hit effect and a shake, both through Fx,
 * plus a point light one unit above. Update fades the light, and the object is destroyed after
 * Fade seconds.
 */
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>Where a lightning discharge lands: the game's lightning hit, a flash of light that fades and a shake.</summary>
    public sealed class StormSpot : MonoBehaviour
    {
        private Light flash;
        private float strength, age;
        private const float Fade = 0.8f;

        internal static StormSpot Spawn(Vector3 at, float strength, float scale)
        {
            Fx.Play("fx_lightningweapon_hit", at, Quaternion.identity, 4f, scale);
            Fx.Shake(at, 30f * scale, strength);
            StormSpot spot = new GameObject("IT storm spot").AddComponent<StormSpot>();
            spot.transform.position = at + Vector3.up;
            spot.strength = strength;
            spot.flash = spot.gameObject.AddComponent<Light>();
            spot.flash.type = LightType.Point;
            spot.flash.color = new Color(0.75f, 0.85f, 1f);
            spot.flash.range = 20f * scale;
            spot.flash.intensity = 8f * strength;
            Destroy(spot.gameObject, Fade);
            return spot;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Falls linearly from 8 × strength to 0 over Fade; with strength 1 the light is at 4
            // after 0.4 s.
            if (flash != null) flash.intensity = 8f * strength * Mathf.Clamp01(1f - age / Fade);
        }
    }
}
