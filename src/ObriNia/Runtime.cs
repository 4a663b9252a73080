/*
 * Holds small runtime helpers. A particle component replays its effect a few times when the local
 * player is near. Admin decides whether a network peer or the local user counts as an admin,
 * accepting admin-list entries with or without a platform prefix. LogLimit throttles repeated
 * warnings per key.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Plays the attached particles at most three times: the first check comes 6 s after it starts,
/// then one check every 10 s.
/// </summary>
internal sealed class DrarinorBloodReplay : MonoBehaviour
{
    private void Update()
    {
        if (left <= 0)
            return;
        next -= Time.deltaTime;
        if (next > 0f)
            return;
        // The timer resets before the distance check, so a check made while the player is out of
        // range waits another 10 s without using up a play.
        next = 10f;
        Player player = Player.m_localPlayer;
        // 1600 is 40 squared, so the range is 40 units compared without a square root.
        if (!player || (player.transform.position - transform.position).sqrMagnitude > 1600f)
            return;
        left--;
        ParticleSystem particles = GetComponent<ParticleSystem>();
        // Play(true) also starts child particle systems.
        if (particles)
            particles.Play(true);
    }
    private float next = 6f;
    private int left = 3;
}

namespace ObriNia
{
    internal static class Admin
    {
        private static readonly FieldInfo AdminListField = AccessTools.Field(typeof(ZNet), "m_adminList");

        private static string Bare(string value)
        {
            // With no underscore, LastIndexOf gives -1 and the whole trimmed string is kept;
            // "Steam_123" gives "123".
            return value.Substring(value.LastIndexOf('_') + 1).Trim();
        }

        private static bool Listed(IEnumerable<string> admins, string id) // id may carry a platform prefix ("prefix_id") or not; entries match in either form
        {
            if (admins == null || string.IsNullOrEmpty(id))
                return false;
            string bare = Bare(id);
            if (bare.Length == 0)
                return false;
            // An entry matches on its whole trimmed text or on its bare part, so "123" and
            // "Steam_123" match each other either way round.
            foreach (string admin in admins)
                if (admin != null && (string.Equals(admin.Trim(), id, StringComparison.OrdinalIgnoreCase) || string.Equals(Bare(admin), bare, StringComparison.OrdinalIgnoreCase)))
                    return true;
            return false;
        }

        /// <summary>
        /// Our own UID always counts as admin. For others, ZNet.IsAdmin is tried on the socket host
        /// name first. After that the synced admin list is read through reflection, with
        /// GetAdminList used when that field is unavailable.
        /// </summary>
        internal static bool IsPeer(long uid)
        {
            ZNet net = ZNet.instance;
            if (net == null)
                return false;
            if (uid == ZNet.GetUID())
                return true;
            ZNetPeer peer = net.GetPeer(uid);
            if (peer == null || peer.m_socket == null)
                return false;
            string name = peer.m_socket.GetHostName();
            if (string.IsNullOrEmpty(name))
                return false;
            if (net.IsAdmin(name))
                return true;
            var list = AdminListField != null ? AdminListField.GetValue(net) as SyncedList : null;
            return Listed(list != null ? (IEnumerable<string>)list.GetList() : net.GetAdminList(), name);
        }

        /// <summary>
        /// serverSays lets a caller force true. If the local user ID cannot be read, the result is
        /// false.
        /// </summary>
        internal static bool IsLocal(bool serverSays = false)
        {
            ZNet net = ZNet.instance;
            if (net == null)
                return false;
            if (net.LocalPlayerIsAdminOrHost() || serverSays)
                return true;
            string id;
            try
            {
                id = UserInfo.GetLocalUser().UserId.ToString();
            }
            catch
            {
                return false;
            }
            return Listed(net.GetAdminList(), id);
        }
    }

    // identical warnings are written at most once every ten seconds, with the number of repeats skipped in between
    internal static class LogLimit
    {
        private const float Every = 10f;
        private sealed class Seen { public float Next = float.MinValue; public int Skipped; }
        private static readonly Dictionary<string, Seen> State = new Dictionary<string, Seen>();
        internal static void Warn(ManualLogSource log, string key, string message)
        {
            if (log == null)
                return;
            // Unscaled time keeps the ten-second window steady when the game's time scale changes
            // or is paused.
            float now = Time.unscaledTime;
            // Throttling is per key, not per message text, so differing messages under one key
            // share one window.
            if (!State.TryGetValue(key, out Seen seen))
                State[key] = seen = new Seen();
            // Next starts at float.MinValue, so the first warning for a key is always written. For
            // example, warnings at 0, 2, 5 and 11 s write at 0, skip two, and write at 11 with
            // "(and 2 more times in the last 10 s)".
            if (now < seen.Next)
            {
                seen.Skipped++;
                return;
            }
            log.LogWarning(seen.Skipped > 0 ? message + " (and " + seen.Skipped + " more times in the last " + Every.ToString("0") + " s)" : message);
            seen.Next = now + Every;
            seen.Skipped = 0;
        }
    }
}
