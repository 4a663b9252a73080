// Stand-in for the game's wind (EnvMan's wind, a ship's sailing by it): a plain wind whose direction wanders and whose
// strength rises and falls slowly with game time, the same for the same world and moment, its strength within the
// weather's range (m_windMin..m_windMax). A sail draws best with the wind on the beam, less running before it and
// nothing heading into it; the sail's push goes with that and with the wind's strength (a quarter of it in still air).
// GameWorld.Wind sets a wind by hand for the host's tests (its direction, its length the strength).
using UnityEngine;

public static partial class GameWorld
{
    public static Vector3? Wind;
}

public partial class EnvMan
{
    public Vector3 GetWindForce() => GetWindDir() * GetWindIntensity();
    public Vector3 GetWindDir() => GameWorld.Wind.HasValue ? GameWorld.Wind.Value.normalized : Quaternion.Euler(0f, Wander(1200f, 0.31f) * 720f, 0f) * Vector3.forward;
    public float GetWindIntensity()
    {
        if (GameWorld.Wind.HasValue) return Mathf.Clamp01(GameWorld.Wind.Value.magnitude);
        EnvSetup env = GetCurrentEnvironment();
        return env == null ? 0f : Mathf.Lerp(env.m_windMin, env.m_windMax, Mathf.Clamp01(Wander(300f, 0.67f) * 1.6f - 0.3f));
    }
    // A slow noise of game time, where it starts set by the world's seed.
    private static float Wander(float period, float salt)
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        return Mathf.PerlinNoise((float)(t / period) + (seed & 255), ((seed >> 8) & 255) + salt);
    }
}

public partial class Ship
{
    public float GetWindAngleFactor()
    {
        if (EnvMan.instance == null) return 1f;
        float astern = Vector3.Dot(EnvMan.instance.GetWindDir(), transform.forward); // 1 running before it, -1 into it
        return Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(astern)) * Mathf.Clamp01((astern + 0.8f) / 0.1f);
    }
    // The share of her sail's full push the wind gives now.
    private float SailWind() => EnvMan.instance == null ? 1f : GetWindAngleFactor() * Mathf.Lerp(0.25f, 1f, EnvMan.instance.GetWindIntensity());
}
