using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Sea;

/// <summary>
/// The weather near a storm at sea: the game's weather is blended toward the
/// thunderstorm by the storm's share, once per frame and weather.
/// </summary>
internal static class SeaWeather
{
    /// <summary>
    /// Either method may be missing; Mix then hands the weather back untouched.
    /// </summary>
    private static readonly MethodInfo Blend = AccessTools.Method(typeof(EnvMan),
        "InterpolateEnvironment", new[] { typeof(EnvSetup), typeof(EnvSetup), typeof(float) });
    private static readonly MethodInfo Find = AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) });

    private static EnvSetup from, mixed;
    private static float share = -1f;
    private static int frame = -1;
    /// <summary>
    /// Guards against reentry while GetEnv or the blend calls back into the patched methods.
    /// </summary>
    private static bool busy;

    private static EnvSetup Mix(EnvMan env, EnvSetup now)
    {
        float storm = SeaEventClient.Weather;
        // Below 0.002 the share is taken as none. The mixed setup is never mixed again.
        if (busy || storm <= 0.002f || now == null || env == null || now == mixed || Blend == null) return now;
        // A thunderstorm carries its own overcast.
        if (now.m_name == "ThunderStorm") return now;
        // The same weather in the same frame gets the cached mix, so both patches share one blend
        // per frame.
        if (now == from && frame == Time.frameCount) return mixed;

        busy = true;
        try
        {
            EnvSetup tempest = Find != null ? (EnvSetup)Find.Invoke(env, new object[] { "ThunderStorm" }) : null;
            if (tempest == null) return now;

            // A new blend is made for new weather, a share change over 0.01 or a new frame.
            if (mixed == null || now != from || Mathf.Abs(storm - share) > 0.01f || frame != Time.frameCount)
            {
                mixed = (EnvSetup)Blend.Invoke(env, new object[] { now, tempest, storm });
                if (storm < 0.5f)
                {
                    // A light storm keeps the weather's own name.
                    mixed.m_name = now.m_name;
                }
                else
                {
                    // A heavy storm takes the thunderstorm's effects, its
                    // weather object and its wetness.
                    mixed.m_psystems = tempest.m_psystems;
                    mixed.m_psystemsOutsideOnly = tempest.m_psystemsOutsideOnly;
                    mixed.m_envObject = tempest.m_envObject;
                    mixed.m_isWet = tempest.m_isWet;
                }
                from = now;
                share = storm;
                frame = Time.frameCount;
            }
            return mixed;
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The weather the game sets is the mixed one.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class Drawn
    {
        private static void Prefix(EnvMan __instance, ref EnvSetup env)
        {
            try { env = Mix(__instance, env); }
            catch (System.Exception e) { SeaLog.Limited("sea.weather", "events: the storm's weather failed: " + e.Message); }
        }
    }

    /// <summary>
    /// What the game reads as the current weather gets the same mix.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetCurrentEnvironment")]
    internal static class Felt
    {
        private static void Postfix(EnvMan __instance, ref EnvSetup __result)
        {
            try { __result = Mix(__instance, __result); }
            catch (System.Exception e) { SeaLog.Limited("sea.weather", "events: the storm's weather failed: " + e.Message); }
        }
    }
}
