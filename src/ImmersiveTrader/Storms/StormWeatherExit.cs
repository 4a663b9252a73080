using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Storms
{
    /// <summary>
    /// Leaving a storm zone: the environment transition is slowed down for a while, so the
    /// storm weather fades out gently. The normal duration comes back once the window has
    /// run out, or when the player is inside a storm zone again.
    /// </summary>
    internal static class StormWeatherExit
    {
        /// <summary>
        /// The exit fade length in seconds; Begin also uses it to time the restore, two seconds
        /// after the fade has run.
        /// </summary>
        private const float ExitTransition = 20f;

        /// <summary>
        /// Below zero until the first Begin has stored the game's own duration; kept from then on,
        /// so a second Begin inside the window never stores 20 instead.
        /// </summary>
        private static float normal = -1f;

        /// <summary>
        /// Zero when nothing is pending; otherwise the Time.time at which Tick puts the normal
        /// duration back.
        /// </summary>
        private static float restoreAt;

        internal static void Begin()
        {
            EnvMan em = EnvMan.instance;
            if (em == null)
            {
                return;
            }

            // Only the first call records the duration: a later Begin would read the slowed value
            // still in place.
            if (normal < 0f)
            {
                normal = em.m_transitionDuration;
            }

            em.m_transitionDuration = ExitTransition;
            // For example, leaving at Time.time 100 restores at 122, after the 20 s fade has
            // finished.
            restoreAt = Time.time + ExitTransition + 2f;
        }

        internal static bool Pending
        {
            get { return restoreAt > 0f; }
        }

        internal static void Restore()
        {
            EnvMan em = EnvMan.instance;
            // With normal still at -1, Begin never ran against an EnvMan, so there is nothing to
            // put back; the pending mark is cleared anyway.
            if (em != null && normal > 0f)
            {
                em.m_transitionDuration = normal;
            }

            restoreAt = 0f;
        }

        internal static void Tick()
        {
            // Called every frame by its owner; a restoreAt of zero means idle, so the time check
            // alone never fires.
            if (restoreAt > 0f && Time.time >= restoreAt)
            {
                Restore();
            }
        }
    }

    /// <summary>
    /// The local player leaves a storm zone: the slow transition begins.
    /// </summary>
    [HarmonyPatch(typeof(EnvZone), "OnTriggerExit")]
    internal static class StormZoneExit
    {
        private static void Prefix(EnvZone __instance, Collider collider)
        {
            try
            {
                // Only the local player leaving a zone that has a StormWeather counts; other
                // characters and ordinary environment zones leave the duration alone.
                if (__instance != null && collider != null && Player.m_localPlayer != null
                    && collider.GetComponent<Player>() == Player.m_localPlayer
                    && __instance.GetComponent<StormWeather>() != null)
                {
                    StormWeatherExit.Begin();
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

    /// <summary>
    /// The player is back inside a storm zone: the normal transition duration is put back.
    /// </summary>
    [HarmonyPatch(typeof(EnvZone), "OnTriggerStay")]
    internal static class StormZoneEnter
    {
        private static void Prefix(EnvZone __instance, Collider collider)
        {
            // OnTriggerStay fires every physics step, so the component lookups run only while a
            // restore is pending.
            if (!StormWeatherExit.Pending)
            {
                return;
            }

            // Errors are swallowed so a failing patch never stops the game's own trigger handling.
            try
            {
                if (__instance != null && collider != null && Player.m_localPlayer != null
                    && collider.GetComponent<Player>() == Player.m_localPlayer
                    && __instance.GetComponent<StormWeather>() != null)
                {
                    StormWeatherExit.Restore();
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
