/*
 * Tracks where a roaming Legendary Mieteg is and for which in-game days, choosing among generated
 * world locations whose prefab name starts with SitePrefix. Tick runs at most every five seconds
 * and drives everything. The server authority loads its saved state, keeps it while the day window
 * is current and the site still exists, and otherwise relocates, saves and broadcasts it. Other
 * peers request the state at most every thirty seconds and store what arrives through
 * ApplyClientState. Both sides then add or remove a map pin based on the local player's distance,
 * and a new ZNet instance clears all cached state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ImmersiveTrader;

internal static class LegendaryMietegSchedule
{
    internal const string SitePrefix = "ImmersiveTrader_MietegSite_";
    internal const float InteractionRadius = 25f;
    private static readonly System.Random Rng = new();
    /// <summary>
    /// Authority-side state, which is loaded from the file or set by Relocate.
    /// </summary>
    private static State? _server;
    /// <summary>
    /// Last state received from the server, which is only read on peers without authority.
    /// </summary>
    private static State? _client;
    /// <summary>
    /// Makes LoadServer read the file once per session, and Reset clears it so a new world reloads.
    /// </summary>
    private static bool _loaded;
    private static float _nextTick;
    private static float _nextRequest;
    private static Minimap.PinData? _pin;
    private static string _pinSite = string.Empty;
    /// <summary>
    /// ZNet instance seen by the previous Tick; a different instance means a new session.
    /// </summary>
    private static ZNet? _session;

    private static string FilePath => Path.Combine(Paths.ConfigPath, "ImmersiveTrader-mieteg.txt");

    internal static long CurrentDay()
    {
        // Day index is the elapsed world time divided by day length, with 1800 seconds used when
        // EnvMan is missing or reports a non-positive length. For example, 5400 seconds gives day
        // 3.
        if (ZNet.instance == null) return 0L;
        var dayLength = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0L
            ? (double)EnvMan.instance.m_dayLengthSec
            : 1800d;
        return (long)Math.Floor(ZNet.instance.GetTimeSeconds() / dayLength);
    }

    internal static State? Current => MultiplayerNetwork.IsServerAuthority ? _server : _client;

    internal static bool TryGetActive([NotNullWhen(true)] out State? state)
    {
        state = Current;
        if (state == null) return false;
        var day = CurrentDay();
        // EndDay is exclusive, so StartDay 10 and EndDay 13 is active on days 10, 11 and 12.
        return day >= state.StartDay && day < state.EndDay;
    }

    internal static bool IsActiveNear(Vector3 point, float radius)
    {
        if (!TryGetActive(out var state)) return false;
        var delta = point - state.Position;
        // Compares horizontal distance only, because positions loaded from the file have y set to
        // 0.
        delta.y = 0f;
        return delta.sqrMagnitude <= radius * radius;
    }

    internal static void Tick()
    {
        if (ZNet.instance == null || Time.time < _nextTick) return;
        _nextTick = Time.time + 5f;
        // Reset runs before ServerTick so the new world's saved state is reloaded rather than the
        // previous session's being reused.
        if (_session != ZNet.instance) { Reset(); _session = ZNet.instance; }
        if (MultiplayerNetwork.IsServerAuthority) ServerTick();
        else ClientTick();
        UpdateDiscoveryPin();
    }

    private static void ServerTick()
    {
        if (ZoneSystem.instance == null || EnvMan.instance == null) return;
        LoadServer();
        // With no sites in the world, the current state is left untouched instead of being
        // cleared.
        if (!GeneratedSites().Any()) return;
        var day = CurrentDay();
        // Keeps the placement while today is inside its window and its site still exists;
        // otherwise it moves starting today, avoiding the previous site.
        if (_server != null && day >= _server.StartDay && day < _server.EndDay && SiteExists(_server.Site)) return;
        Relocate(day, _server?.Site);
    }

    internal static bool Relocate(long startDay, string? exclude)
    {
        var sites = GeneratedSites().ToList();
        if (sites.Count == 0)
        {
            if (_server != null) Plugin.Log.LogWarning("Legendary Mieteg: no generated Mieteg sites in this world.");
            _server = null;
            return false;
        }
        // Excludes the previous site when possible, falling back to all sites when it is the only
        // one. With 4 sites and one excluded, each of the other 3 gets the 33.3% chance that is
        // logged.
        var candidates = sites.Where(x => x.Key != exclude).ToList();
        if (candidates.Count == 0) candidates = sites;
        var chosen = candidates[Rng.Next(candidates.Count)];
        // The active window is at least one day even if the configured value is zero or negative.
        var days = Math.Max(1, Plugin.MietegActiveWorldDays.Value);
        _server = new State { Site = chosen.Key, Position = chosen.Value, StartDay = startDay, EndDay = startDay + days };
        PersistServer();
        Plugin.Log.LogInfo($"Legendary Mieteg moved to {_server.Site} at {_server.Position.x:0},{_server.Position.z:0} " +
                           $"for days {_server.StartDay}-{_server.EndDay - 1} " +
                           $"({sites.Count} sites, chance per site {100f / Math.Max(1, candidates.Count):0.#}%).");
        MultiplayerNetwork.BroadcastMietegState(_server);
        return true;
    }

    internal static IEnumerable<KeyValuePair<string, Vector3>> GeneratedSites()
    {
        if (ZoneSystem.instance == null) yield break;
        foreach (var pair in ZoneSystem.instance.m_locationInstances)
        {
            var location = pair.Value;
            var name = location.m_location?.m_prefabName ?? string.Empty;
            if (name.StartsWith(SitePrefix, StringComparison.Ordinal))
                yield return new KeyValuePair<string, Vector3>(name, location.m_position);
        }
    }

    private static bool SiteExists(string site) => GeneratedSites().Any(x => x.Key == site);
    /// <summary>
    /// Reads tab-separated lines of world id, site, x, z, start day and end day. Only six-field
    /// lines whose id appears in WorldScope.ReadIds are used, and an earlier id in that list wins.
    /// Between equal ids the later line wins because of &lt;=, so the newest appended entry
    /// prevails.
    /// </summary>
    private static void LoadServer()
    {
        if (_loaded) return;
        _loaded = true;
        if (!File.Exists(FilePath)) return;
        var worlds = WorldScope.ReadIds().ToList();
        var selectedOrder = int.MaxValue;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            var p = line.Split('\t');
            var order = p.Length == 6 ? worlds.IndexOf(p[0]) : -1;
            if (order >= 0 && order <= selectedOrder &&
                float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) &&
                long.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) &&
                long.TryParse(p[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var e))
            { selectedOrder = order; _server = new State { Site = p[1], Position = new Vector3(x, 0f, z), StartDay = s, EndDay = e }; }
        }
    }

    private static void PersistServer()
    {
        if (_server == null) return;
        Directory.CreateDirectory(Paths.ConfigPath);
        // Appends a line instead of rewriting the file, and the "R" format round-trips the
        // coordinates exactly for LoadServer.
        File.AppendAllText(FilePath, string.Join("\t", [
            WorldScope.Id(), _server.Site,
            _server.Position.x.ToString("R", CultureInfo.InvariantCulture),
            _server.Position.z.ToString("R", CultureInfo.InvariantCulture),
            _server.StartDay.ToString(CultureInfo.InvariantCulture),
            _server.EndDay.ToString(CultureInfo.InvariantCulture)
        ]) + Environment.NewLine);
    }

    internal static State? ServerState()
    {
        LoadServer();
        return _server;
    }

    internal static void Reset()
    {
        // Also removes the map pin, so no marker from an earlier session remains.
        _server = null; _client = null; _loaded = false; _nextRequest = 0f;
        RemovePin();
    }

    private static void ClientTick()
    {
        // Requests only when there is no state or it has expired, at most every 30 seconds, and
        // only once a local player exists.
        if ((_client == null || CurrentDay() >= _client.EndDay) &&
            Time.time >= _nextRequest && Player.m_localPlayer != null)
        {
            _nextRequest = Time.time + 30f;
            MultiplayerNetwork.RequestMietegState();
        }
    }

    internal static void ApplyClientState(State? state)
    {
        _client = state;
        // Received state, including null, delays the next request by 30 seconds.
        _nextRequest = Time.time + 30f;
        if (state != null)
            Plugin.Log.LogDebug($"Legendary Mieteg state: {state.Site} days {state.StartDay}-{state.EndDay - 1}.");
    }

    private static void UpdateDiscoveryPin()
    {
        if (Minimap.instance == null || Player.m_localPlayer == null) return;
        if (!TryGetActive(out var state))
        {
            RemovePin();
            return;
        }
        // A pin for the same site already exists, so nothing changes.
        if (_pin != null && _pinSite == state.Site) return;
        RemovePin();
        var delta = Player.m_localPlayer.transform.position - state.Position;
        delta.y = 0f;
        // The pin appears on the first tick within reveal distance, and the message is shown once
        // per pin because later ticks return early above.
        if (delta.magnitude > Plugin.MietegRevealDistance.Value) return;
        _pin = Minimap.instance.AddPin(state.Position, Minimap.PinType.Icon3, Tr.T("Legendary Mieteg"), false, false, 0L, default);
        _pinSite = state.Site;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Tr.T("You sense Legendary Mieteg nearby..."));
    }

    private static void RemovePin()
    {
        if (_pin != null && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
        _pin = null;
        _pinSite = string.Empty;
    }

    /// <summary>
    /// Wire format is a presence flag, then site, position, start day and end day; Read must
    /// consume fields in this same order.
    /// </summary>
    internal static void Write(ZPackage package, State? state)
    {
        package.Write(state != null);
        if (state == null) return;
        package.Write(state.Site); package.Write(state.Position);
        package.Write(state.StartDay); package.Write(state.EndDay);
    }

    internal static State? Read(ZPackage package)
    {
        if (!package.ReadBool()) return null;
        return new State { Site = package.ReadString(), Position = package.ReadVector3(),
            StartDay = package.ReadLong(), EndDay = package.ReadLong() };
    }

    /// <summary>
    /// Placement of the Mieteg with an inclusive StartDay and an exclusive EndDay, counted in
    /// CurrentDay units.
    /// </summary>
    internal sealed class State
    {
        public string Site = string.Empty;
        public Vector3 Position;
        public long StartDay;
        public long EndDay;
    }
}
