/*
 * Adds two unshadowed blue point lights as children of the trader in Start, then sets both
 * intensities every frame from one sine clock.
 */
using UnityEngine;

namespace ImmersiveTrader.Components;

/// <summary>
/// Two blue point lights on the legendary trader that pulse slowly: a wide aura and a brighter,
/// faster core. Nothing is created on a dedicated server.
/// </summary>
public sealed class MietegGlow : MonoBehaviour
{
    private static readonly Color Blue = new Color(0.35f, 0.62f, 1.0f);
    private Light _aura;
    private Light _core;
    private float _phase;

    private void Start()
    {
        if (MultiplayerNetwork.IsDedicatedServer)
        {
            enabled = false;
            return;
        }
        _aura = CreateLight("ImmersiveTrader_MietegAura", new Vector3(0f, 1.6f, 0f), 30f, 5f);
        _core = CreateLight("ImmersiveTrader_MietegCore", new Vector3(0f, 1.3f, 0.2f), 7f, 9f);
        // A random start phase in [0, 2π) keeps several glowing traders from pulsing in step.
        _phase = Random.Range(0f, 6.28f);
    }

    private Light CreateLight(string name, Vector3 local, float range, float intensity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = local;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = Blue;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        light.renderMode = LightRenderMode.ForcePixel;
        return light;
    }

    private void Update()
    {
        // The aura swings 3 to 6 with a period of about 3.9 s. The core swings 6 to 10 at 2.3
        // times that rate, or about 1.7 s.
        float among = Time.time * 1.6f + _phase;
        if (_aura != null) _aura.intensity = 4.5f + Mathf.Sin(among) * 1.5f;
        if (_core != null) _core.intensity = 8.0f + Mathf.Sin(among * 2.3f) * 2f;
    }
}
