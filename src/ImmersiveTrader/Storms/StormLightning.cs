using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Storms;

/// <summary>
/// The game's lightning over a storm: the game's own flash effect of its Thunder object,
/// drawn high over the spot of the storm's strike, with the game's thunder after it.
/// </summary>
internal static class StormLightning
{
    private static Thunder current;

    /// <summary>A Thunder object of the game's own weather, or null if it has not been
    /// made yet or there is no lightning here at all.</summary>
    internal static Thunder Find()
    {
        // The search runs again each call while there is none; a destroyed Thunder compares equal
        // to null and is searched for anew.
        if (current == null) current = Object.FindObjectOfType<Thunder>();
        return current;
    }

    internal static void Remember(Thunder thunder)
    {
        // Called as each Thunder starts, so a newer one replaces the remembered one.
        current = thunder;
    }

    /// <summary>One bolt at a place above the sea: a flash the game draws, and the thunder
    /// with it when asked and the player is closer than 400 m. The place is lifted to the
    /// game's own flash altitude. False when the game has no lightning object yet.</summary>
    internal static bool Strike(Vector3 water, float distance, bool thunder)
    {
        var t = Find();
        if (t == null || t.m_flashEffect == null) return false;
        // The flash is drawn at the game's altitude over the water spot, and the thunder sound
        // comes from there too.
        var at = water + Vector3.up * t.m_flashAltitude;
        var made = t.m_flashEffect.Create(at, Quaternion.identity);
        var player = Player.m_localPlayer;
        if (made != null && player != null)
        {
            // Each light of the flash is turned towards the player.
            var look = Quaternion.LookRotation((player.transform.position - at).normalized);
            foreach (var e in made)
            {
                if (e == null) continue;
                foreach (var l in e.GetComponentsInChildren<Light>()) l.transform.rotation = look;
            }
        }
        // Thunder needs a live client to run the delay coroutine; without one the flash still
        // shows, silent.
        if (thunder && distance < 400f && StormClient.Instance != null && t.m_thunderEffect != null)
        {
            StormClient.Instance.StartCoroutine(ThunderLater(t, at));
        }
        return made != null;
    }

    private static System.Collections.IEnumerator ThunderLater(Thunder t, Vector3 at)
    {
        yield return new WaitForSeconds(Random.Range(t.m_thunderDelayMin, t.m_thunderDelayMax));
        // The Thunder may be destroyed during the wait; then no sound is made.
        if (t != null) t.m_thunderEffect.Create(at, Quaternion.identity);
    }
}

/// <summary>
/// Each Thunder of the game's as it starts: remember it for the storms.
/// </summary>
[HarmonyPatch(typeof(Thunder), "Start")]
internal static class StormThunderStart
{
    private static void Postfix(Thunder __instance)
    {
        StormLightning.Remember(__instance);
    }
}


/// <summary>
/// The game's lightning while the player is in a storm that discharges: the flash is moved
/// over the last discharge (or the player), and the thunder timer is set anew. Outside such
/// a storm the game's own flash runs.
/// </summary>
[HarmonyPatch(typeof(Thunder), "DoFlash")]
internal static class StormThunderFlash
{
    private static bool Prefix(Thunder __instance)
    {
        try
        {
            var client = StormClient.Instance;
            var player = Player.m_localPlayer;
            if (client == null || player == null || client.Inside < 0 || !StormClient.IsDischarge(client.Inside)) return true;
            // Before any bolt has struck, the flash falls over the player.
            var at = client.LastDischarge ?? player.transform.position;
            var view = HarmonyLib.Traverse.Create(__instance);
            var flashPos = at + Vector3.up * __instance.m_flashAltitude;
            view.Field("m_flashPos").SetValue(flashPos);
            view.Field("m_thunderTimer").SetValue(Random.Range(__instance.m_thunderDelayMin, __instance.m_thunderDelayMax));
            if (__instance.m_flashEffect != null) __instance.m_flashEffect.Create(flashPos, Quaternion.identity);
            // False skips the game's own DoFlash, so the flash is drawn here at the moved place and the new timer holds.
            return false;
        }
        catch (System.Exception ex)
        {
            StormLog.Limited("storm.flash", "the game's flash could not be moved to a discharge: " + ex.Message);
            // On failure the game's own flash runs as usual.
            return true;
        }
    }
}
