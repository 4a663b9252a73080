/*
 * Runs a dungeon visit across client and server. The client asks the server for a plot over a
 * routed RPC, and the server answers with a free plot index or -1. With a plot, the client creates
 * a persistent room ZDO at the plot's centre, stores the return point in the player's custom data
 * and teleports them in. Tick runs every frame: it times out requests, holds the arriving player
 * until the room stands, runs a pathfinding check and the server's clearing. The server tracks
 * promises, clear times and holders per plot index, and clears a plot only when nobody stands on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ObriNia.Dungeons
{
    /// <summary>
    /// A dungeon run. At a door the player picks a template and a level. The server grants a
    /// plot in the sky, and a copy of the template's room is built there. The player is
    /// teleported into it, and is brought back to where they came from when the run ends.
    /// </summary>
    internal static class DungeonRun
    {
    /// <summary>
    /// Custom-data key for the return point as "x;y;z;yaw", written by OnGrant and read by TryBack;
    /// its presence marks the player as on a run.
    /// </summary>
    internal const string BackKey = "itdung_back";
    /// <summary>
    /// Key for the room ZDO's id as "user:id", parsed by CleanRunRoom and, when there is no plot
    /// key, by TakeDownLater.
    /// </summary>
    internal const string RunKey = "itdung_run";
    /// <summary>
    /// Key for the granted plot index in invariant digits; End reads it to release the plot.
    /// </summary>
    internal const string PlotKey = "itdung_plot";

    /// <summary>
    /// This client's single pending plot request, held from Start until OnGrant answers or Tick
    /// drops it after 15 s.
    /// </summary>
    private sealed class Asking
    {
        internal Player Player;
        internal string Template;
        internal int Level;
        internal int Id;
        /// <summary>
        /// Time.time of the request, for Tick's 15 s timeout.
        /// </summary>
        internal float Since;
        /// <summary>
        /// Return position and yaw, taken before the teleport and later written under BackKey.
        /// </summary>
        internal Vector3 Back;
        internal float BackYaw;
    }
    /// <summary>
    /// Null when no request is pending; Start refuses a new run while it is set.
    /// </summary>
    private static Asking asking;

    /// <summary>
    /// Ids start at 1 and only grow, so OnGrant can tell a late answer to an older request from the
    /// current one.
    /// </summary>
    private static int nextRequest = 1;

    // the arrival: from the teleport until the room's pieces stand (TemplateRoom.BuiltAt)
    internal static bool Arriving { get { return arriving != ZDOID.None; } }
    /// <summary>
    /// Id of the room ZDO the local player is being delivered to, or ZDOID.None when no arrival is
    /// watched.
    /// </summary>
    private static ZDOID arriving = ZDOID.None;
    private static Vector3 arrivePosition;
    private static Quaternion arriveFacing;
    /// <summary>
    /// WatchArrival measures both the 10 s teleport retry window and the 60 s timeout from this
    /// time.
    /// </summary>
    private static float arriveSince;
    /// <summary>
    /// Also how long a server promise keeps a plot busy, and the period between ServerTick's
    /// abandoned-room sweeps.
    /// </summary>
    private const float ArriveTimeout = 60f;
    /// <summary>
    /// Set once the game is seen teleporting. Until then, for up to 10 s, the teleport is asked for
    /// again every 0.5 s.
    /// </summary>
    private static bool teleportSeen;
    private static float nextTeleportTry;

    /// <summary>
    /// Character field looked up by name through AccessTools; WatchArrival sets it to the entry
    /// height while holding the player, and skips this step when the lookup gave null.
    /// </summary>
    private static readonly System.Reflection.FieldInfo AirAltitude = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
    private static string arrivingTemplate = "";

    /// <summary>
    /// Plots per arc. Two arcs give PlotCount 22, with indexes 0 to 21.
    /// </summary>
    internal static int PerArc { get { return 11; } }
    internal static int PlotCount { get { return 2 * PerArc; } }
    /// <summary>
    /// Horizontal distance of every plot centre from the world origin.
    /// </summary>
    internal const float PlotRadius = 8500f;
    /// <summary>The sideways distance between two plots of the same arc.</summary>
    internal const float PlotSpacing = 1000f;
    /// <summary>
    /// Degrees subtracted from each arc's start angle (0 or 180) before slot 0.
    /// </summary>
    internal const float PlotArc = 40f;
    /// <summary>
    /// Height of every plot centre. PlotOf ignores positions below 2500.
    /// </summary>
    internal const float PlotHeight = 3500f;
    /// <summary>
    /// Server only: plot to the Time.time of its grant. A promise keeps the plot busy for
    /// ArriveTimeout seconds only.
    /// </summary>
    private static readonly Dictionary<int, float> promised = new Dictionary<int, float>();
    /// <summary>
    /// Server only: plot to the Time.time from which ServerTick may clear it. While a plot is
    /// listed here, FreePlot treats it as busy.
    /// </summary>
    private static readonly Dictionary<int, float> clearAt = new Dictionary<int, float>();
    /// <summary>
    /// Server only: plot to the peer it was granted to. OnRelease accepts a release only from that
    /// peer, and ServerTick schedules a clear once that peer is gone.
    /// </summary>
    private static readonly Dictionary<int, long> holders = new Dictionary<int, long>();
    /// <summary>
    /// ZDO key for the room's start time in ZNet ticks, compared with AbandonAfter.
    /// </summary>
    private const string StartedKey = "tdr_started";
    /// <summary>
    /// Room ids waiting to be taken down, each with the Time.time it falls due; Tick drains them.
    /// </summary>
    private static readonly List<KeyValuePair<ZDOID, float>> doomed = new List<KeyValuePair<ZDOID, float>>();
    /// <summary>
    /// Time.time of the next NavCheck, or -1 when none is due.
    /// </summary>
    private static float navCheckAt = -1f;
    private static int navRetries;
    /// <summary>
    /// Time.time of ServerTick's next abandoned-room sweep.
    /// </summary>
    private static float nextSweep;
    private const string RequestRpc = "itdung_RequestPlot";
    private const string GrantRpc = "itdung_GrantPlot";
    private const string ReleaseRpc = "itdung_ReleasePlot";
    /// <summary>
    /// The ZRoutedRpc the handlers were registered with. A different instance gets them registered
    /// again.
    /// </summary>
    private static ZRoutedRpc registeredWith;

    /// <summary>
    /// True within PlotBand of either height. With 3500, 8000 and 600 that is y from 2900 to 4100
    /// or from 7400 to 8600.
    /// </summary>
    private static bool InBand(float y)
    {
        return Mathf.Abs(y - PlotHeight) <= PlotBand || Mathf.Abs(y - LegacyHeight) <= PlotBand;
    }

    /// <summary>
    /// Even plots fill arc 0, odd plots arc 1. Slot k sits at start − 40° + (k + 0.5)·(1000/8500
    /// rad), about 6.74° per slot. For example, plot 3 is arc 1, slot 1: 140 + 10.11 ≈ 150.1°,
    /// which gives about (−7369, 3500, 4236).
    /// </summary>
    internal static Vector3 PlotCentre(int plot)
    {
        int arc = plot % 2;
        int slot = plot / 2;
        // Dividing PlotSpacing by PlotRadius turns 1000 units along the circle into radians, so
        // neighbours on an arc lie 1000 apart along it.
        float angle = ((arc == 0 ? 0f : 180f) - PlotArc + (slot + 0.5f) * PlotSpacing / PlotRadius * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        return new Vector3(PlotRadius * Mathf.Cos(angle), PlotHeight, PlotRadius * Mathf.Sin(angle));
    }
    /// <summary>
    /// Horizontal radius around a centre that counts as the plot. It is well under half the
    /// spacing, so at most one plot matches a point.
    /// </summary>
    private const float PlotReach = 300f;
    /// <summary>A plot abandoned longer than this is given back on the server.</summary>
    private const float AbandonAfter = 2700f;

    /// <summary>
    /// False below 2500, because PlotOf is called without anyHeight.
    /// </summary>
    internal static bool OnPlot(Vector3 at) { return PlotOf(at) >= 0; }

    /// <summary>Whether a player is on a run and stands on a plot.</summary>
    internal static bool OnRunPlot(Player player)
    {
        // Both conditions are needed: standing on a plot and holding a stored return point.
        return player != null && OnPlot(player.transform.position) && player.m_customData.ContainsKey(BackKey);
    }

    /// <summary>
    /// Returns the first plot whose centre lies within PlotReach horizontally, or -1. Below 2500 it
    /// always returns -1 unless anyHeight is set, which the map patch uses.
    /// </summary>
    private static int PlotOf(Vector3 at, bool anyHeight = false)
    {
        if (!anyHeight && at.y < 2500f) return -1;
        for (int plot = 0; plot < PlotCount; plot++)
        {
            Vector3 centre = PlotCentre(plot);
            if (new Vector2(at.x - centre.x, at.z - centre.z).magnitude < PlotReach) return plot;
        }
        return -1;
    }

    /// <summary>
    /// Gathers the ZDOs of every prefab named in Host.RoomPrefabs, across all plots and elsewhere.
    /// </summary>
    private static List<ZDO> Rooms()
    {
        List<ZDO> all = new List<ZDO>();
        foreach (string prefab in Host.RoomPrefabs)
        {
            int index = 0;
            List<ZDO> found = new List<ZDO>();
            // The iterative query returns false until it has walked every ZDO. The empty loop
            // keeps calling it, with index carrying its progress.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref index)) { }
            all.AddRange(found);
        }
        return all;
    }

    /// <summary>Whether some player stands in a plot.</summary>
    private static bool Occupied(int plot)
    {
        Vector3 centre = PlotCentre(plot);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (InBand(peer.m_refPos.y) && new Vector2(peer.m_refPos.x - centre.x, peer.m_refPos.z - centre.z).magnitude < PlotReach)
                return true;
        Player player = Player.m_localPlayer;
        if (player != null && InBand(player.transform.position.y))
            return PlotOf(player.transform.position) == plot;
        return false;
    }

    /// <summary>
    /// Hashes each room prefab name on every call and compares the results.
    /// </summary>
    private static bool IsRoomPrefab(int hash)
    {
        foreach (string prefab in Host.RoomPrefabs)
            if (prefab.GetStableHashCode() == hash) return true;
        return false;
    }

    /// <summary>
    /// Takes a plot's copy of a dungeon and the content that came from it out of the world.
    /// </summary>
    private static void ClearPlot(int plot)
    {
        // Searches the plot's zone and the zones around it. With 64-wide zones, the radius is
        // ceil(300/64) = 5.
        Vector3 centre = PlotCentre(plot);
        Vector2i zone = ZoneSystem.GetZone(centre);
        int radius = Mathf.CeilToInt(PlotReach / 64f);
        List<ZDO> found = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(radius, 0, true), found, null);
        int removed = 0;
        int playerHash = "Player".GetStableHashCode();
        foreach (ZDO zdo in found)
        {
            // Player objects are never removed.
            if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() == playerHash) continue;
            Vector3 p = zdo.GetPosition();
            // Anything below 2500 or beyond PlotReach is kept.
            if (p.y < 2500f) continue;
            if (new Vector2(p.x - centre.x, p.z - centre.z).magnitude > PlotReach) continue;
            // Inside the height band everything goes. Outside the band, only room prefabs are
            // removed.
            if (!InBand(p.y) && !IsRoomPrefab(zdo.GetPrefab())) continue;
            // The local session takes ownership of each ZDO before destroying it.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
            removed++;
        }
        // Ends the grant and the holder. The caller has already taken the plot out of clearAt.
        promised.Remove(plot);
        holders.Remove(plot);
        Host.Log.LogInfo("IT dung server: plot " + plot + " cleared (" + removed + " object(s)).");
    }

    /// <summary>A free plot, or -1 when every one of them is taken or promised.</summary>
    private static int FreePlot()
    {
        // Scheduled clears, live promises and plots holding a room ZDO count as busy; the lowest
        // index not busy is returned.
        HashSet<int> busy = new HashSet<int>(clearAt.Keys);
        foreach (KeyValuePair<int, float> grant in promised)
            if (Time.time - grant.Value < ArriveTimeout) busy.Add(grant.Key);
        foreach (ZDO zdo in Rooms())
        {
            int plot = PlotOf(zdo.GetPosition());
            if (plot >= 0) busy.Add(plot);
        }
        for (int plot = 0; plot < PlotCount; plot++)
            if (!busy.Contains(plot)) return plot;
        Host.Log.LogWarning("IT dung server: no free plot: " + PlotCount + " plots, " + busy.Count + " taken or promised.");
        return -1;
    }

    /// <summary>The number the plots' report prints: how many are free for a new dungeon.</summary>
    internal static string PlotsReport(bool prepare)
    {
        // Only the server holds the plot maps, so clients get a fixed text.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return "Dungeon plots: ask the server.";
        try
        {
            // A plot with several room ZDOs keeps the last one found.
            Dictionary<int, ZDO> atPlot = new Dictionary<int, ZDO>();
            foreach (ZDO zdo in Rooms())
            {
                int plot = PlotOf(zdo.GetPosition());
                if (plot >= 0) atPlot[plot] = zdo;
            }
            // Uses the same ZNet tick clock as StartedKey.
            long now = ZNet.instance.GetTime().Ticks;
            int free = 0, inUse = 0, promisedNow = 0, clearing = 0, freeded = 0;
            for (int plot = 0; plot < PlotCount; plot++)
            {
                // Plots already waiting for a clear skip every other check.
                if (clearAt.ContainsKey(plot)) { clearing++; continue; }

                ZDO zdo;
                float grant;
                if (atPlot.TryGetValue(plot, out zdo))
                {
                    long started = zdo.GetLong(StartedKey, 0L);
                    // With prepare, an empty room that has no start time or is older than 2700 s
                    // is scheduled for clearing now and counted in freeded instead of inUse.
                    if (prepare && !Occupied(plot) && (started == 0L || TimeSpan.FromTicks(now - started).TotalSeconds > AbandonAfter))
                    {
                        clearAt[plot] = Time.time;
                        freeded++;
                        continue;
                    }
                    inUse++;
                }
                else if (promised.TryGetValue(plot, out grant) && Time.time - grant < ArriveTimeout)
                    promisedNow++;
                else
                    free++;
            }
            // The "being cleared" figure includes rooms just scheduled in this call.
            return "Dungeon plots: " + free + " of " + PlotCount + " free, " + inUse + " in use, " + promisedNow + " promised, " + (clearing + freeded) + " being cleared" + (freeded > 0 ? "; " + freeded + " abandoned room(s) put out" : "") + ".";
        }
        catch (Exception error)
        {
            // A failure is logged and reported as text instead of being thrown.
            Host.Log.LogWarning("IT dung server: the plots report failed: " + error);
            return "Dungeon plots: the report failed (see the server log).";
        }
    }
    /// <summary>
    /// A second height that InBand also accepts.
    /// </summary>
    private const float LegacyHeight = 8000f;
    /// <summary>
    /// Half-width of each accepted height band.
    /// </summary>
    private const float PlotBand = 600f;

    /// <summary>
    /// Server handler: picks the lowest free plot and records its grant time and peer. It answers
    /// only the asking peer with the request id and plot, or -1 when no plot is free or the search
    /// threw.
    /// </summary>
    private static void OnRequest(long sender, int request)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        int plot = -1;
        try { plot = FreePlot(); }
        catch (Exception error) { Host.Log.LogWarning("IT dung server: looking for a free plot failed: " + error); }
        if (plot >= 0) { promised[plot] = Time.time; holders[plot] = sender; }
        // The answer is sent even for -1, so the client stops waiting.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, request, plot);
        Host.Log.LogInfo("IT dung server: plot " + plot + " for peer " + sender + ".");
    }

    /// <summary>Asks the server for a plot for a run. A template that is missing says so in the run log.</summary>
    internal static bool Start(Player player, Transform trader, string template, int level = 2)
    {
        // Returns true while a request is pending or an arrival has begun. It refuses when the
        // player is above 2500, a request is pending, or the template is not found.
        if (player == null || ZNetScene.instance == null || ZRoutedRpc.instance == null) return false;
        if (player.transform.position.y > 2500f)
        {
            player.Message(MessageHud.MessageType.Center, Host.T("You are in a dungeon already."));
            return false;
        }
        if (asking != null) return false;
        if (Blueprints.Find(template) == null)
        {
            Host.Log.LogWarning("IT dung run: no template \"" + template + "\" in " + Blueprints.Folder);
            return false;
        }
        // A run still stored on the player is ended first, so its plot is released.
        if (player.m_customData.ContainsKey(RunKey)) End(player);

        // The grant handler must be registered before the request goes out.
        Register();
        int request = nextRequest++;
        // Level is clamped to 1..4, so 7 becomes 4 and 0 becomes 1.
        asking = new Asking { Player = player, Template = template, Level = Mathf.Clamp(level, 1, 4), Id = request, Since = Time.time, Back = player.transform.position, BackYaw = player.transform.rotation.eulerAngles.y };
        Host.Log.LogInfo("IT dung run: asked the server for a plot (" + template + ", request " + request + ").");
        player.Message(MessageHud.MessageType.Center, Host.T("The way opens..."));
        // Routed without a target, so it goes to the server.
        ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, request);
        // On the player's own server the answer has come already: a refused plot is no start.
        return asking != null || Arriving;
    }

    /// <summary>
    /// Ignores answers whose id does not match the pending request, then clears the pending request
    /// before anything can fail.
    /// </summary>
    private static void OnGrant(long sender, int request, int plot)
    {
        Asking pending = asking;
        if (pending == null || pending.Id != request) return;
        asking = null;
        Player player = pending.Player;
        // The answer is dropped if the asking player is no longer the local player.
        if (player == null || player != Player.m_localPlayer) return;

        // -1 from the server means no plot was free.
        if (plot < 0)
        {
            player.Message(MessageHud.MessageType.Center, Host.T("Every dungeon is taken. Try again in a while."));
            Host.RunFailed(player, pending.Template);
            return;
        }
        RoomTemplateFile blueprint = Blueprints.Find(pending.Template);
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("itdung_room") : null;
        // Nothing was built, so the granted plot is handed back through Release.
        if (blueprint == null || prefab == null)
        {
            Host.Log.LogWarning("IT dung run: plot " + plot + " granted, but " + (blueprint == null ? "the template " + pending.Template : "the room prefab itdung_room") + " is missing here; no teleport.");
            player.Message(MessageHud.MessageType.Center, Host.T("The dungeon would not open."));
            Host.RunFailed(player, pending.Template);
            Release(plot);
            return;
        }

        Vector3 centre = PlotCentre(plot);
        int hash = "itdung_room".GetStableHashCode();
        // The client creates the room ZDO itself at the plot centre, taking type and distant from
        // the prefab's ZNetView when it has one.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(centre, hash);
        zdo.Persistent = true;
        ZNetView view = prefab.GetComponent<ZNetView>();
        if (view != null) { zdo.Type = view.m_type; zdo.Distant = view.m_distant; }
        zdo.SetPrefab(hash);
        zdo.SetRotation(Quaternion.identity);
        zdo.Set("tdr_name", pending.Template);
        zdo.Set("tdr_level", pending.Level);
        // Start time in ZNet ticks, read by the abandonment checks.
        zdo.Set(StartedKey, ZNet.instance.GetTime().Ticks);

        ZDOID id = zdo.m_uid;
        // Round-trip invariant text, for example "120.5;33;-41.25;90", which TryBack parses back.
        player.m_customData[BackKey] = string.Join(";", new float[] { pending.Back.x, pending.Back.y, pending.Back.z, pending.BackYaw }.ToStrings());
        // Stored as "user:id" for CleanRunRoom and TakeDownLater.
        player.m_customData[RunKey] = id.UserID + ":" + id.ID;
        player.m_customData[PlotKey] = plot.ToString(CultureInfo.InvariantCulture);

        Vector3 offset;
        Quaternion facing;
        // Travel.Entry gives the entry offset from the plot centre and the facing for this
        // blueprint.
        Travel.Entry(blueprint, out offset, out facing);
        arrivingTemplate = pending.Template;
        arriving = id;
        arrivePosition = centre + offset;
        arriveFacing = facing;
        arriveSince = Time.time;
        teleportSeen = false;
        // First retry comes 0.5 s later.
        nextTeleportTry = Time.time + 0.5f;
        // A refused teleport is only logged here; WatchArrival keeps asking for it.
        if (!player.TeleportTo(arrivePosition, arriveFacing, true))
            Host.Log.LogWarning("IT dung run: the game refused the teleport at once (one is on, or one just ended); asking again.");
        // Used in the log only; "?" without a world generator.
        string biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(centre.x, centre.z, 0.02f, false).ToString() : "?";

        // Level 1..4 indexes Difficulty.Names 0..3.
        Host.Log.LogInfo("IT dung run: " + pending.Template + " (" + Difficulty.Names[pending.Level - 1] + ") on plot " + plot + " at " + centre.ToString("0") + " (" + biome + " below) for " + player.GetPlayerName() + ".");
    }

    /// <summary>
    /// Holds the arriving player at the entry until the room stands, asking for the teleport
    /// again until the game takes it; a room that does not stand in time sends the player back.
    /// </summary>
    private static void WatchArrival()
    {
        // Called every frame from Tick. It returns at once when no arrival is watched.
        if (arriving == ZDOID.None) return;
        Player player = Player.m_localPlayer;
        // A missing or dead player ends the watch without sending anyone back.
        if (player == null || player.IsDead()) { arriving = ZDOID.None; return; }

        // While the game teleports, nothing is touched.
        if (player.IsTeleporting()) { teleportSeen = true; return; }

        // Before any teleport is seen, and only in the first 10 s, the teleport is asked for again
        // every 0.5 s. After that the player is placed at the entry directly below.
        if (!teleportSeen && Time.time - arriveSince < 10f)
        {
            if (Time.time >= nextTeleportTry) { nextTeleportTry = Time.time + 0.5f; player.TeleportTo(arrivePosition, arriveFacing, true); }
            return;
        }

        GameObject built = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(arriving) : null;
        TemplateRoom room = built != null ? built.GetComponent<TemplateRoom>() : null;
        // The room counts as standing 0.6 s after its BuiltAt becomes 0 or more.
        bool standing = room != null && room.BuiltAt >= 0f && Time.time - room.BuiltAt > 0.6f;

        // After 60 s without a standing room, the player is sent back, End releases the plot, and
        // the run fails with the template saved at grant.
        if (!standing && Time.time - arriveSince > ArriveTimeout)
        {
            arriving = ZDOID.None;
            player.Message(MessageHud.MessageType.Center, Host.T("The dungeon would not open."));
            Host.Log.LogWarning("IT dung run: the room did not stand within " + ArriveTimeout.ToString("0") + " s; the player goes back.");
            Travel.GoBack(player, player.transform);
            End(player);
            Host.RunFailed(player, arrivingTemplate);
            return;
        }

        // SyncTransforms applies the room's transform changes to physics before the player is
        // placed.
        if (standing) Physics.SyncTransforms();

        Rigidbody body = player.GetComponent<Rigidbody>();
        // The player is pinned at the entry every frame while waiting, with the body's velocity
        // zeroed.
        player.transform.position = arrivePosition;
        player.transform.rotation = arriveFacing;
        if (body != null) { body.position = arrivePosition; body.rotation = arriveFacing; body.linearVelocity = Vector3.zero; }
        // Sets the looked-up field to the entry height.
        if (AirAltitude != null) AirAltitude.SetValue(player, arrivePosition.y);

        // Still waiting, so the player is pinned again on the next frame.
        if (!standing) return;

        arriving = ZDOID.None;
        Host.Log.LogInfo("IT dung run: in, " + (Time.time - arriveSince).ToString("0.0") + " s after the start (room stood at " + room.BuiltAt.ToString("0.0") + ").");
        // Schedules the single NavCheck 12 s later.
        navCheckAt = Time.time + 12f;
    }

    /// <summary>
    /// Once, 12 s after the player is in: whether the game's pathfinding reaches the room.
    /// Off their own plot (the player has gone out) the check is spent.
    /// </summary>
    private static void NavCheck()
    {
        // Cleared first, so the check runs once unless a retry sets it again.
        navCheckAt = -1f;
        Player player = Player.m_localPlayer;
        if (player == null || Pathfinding.instance == null || !OnRunPlot(player)) return;
        Vector3 valid;
        bool reaches = Pathfinding.instance.FindValidPoint(out valid, player.transform.position, 8f, Pathfinding.AgentType.Humanoid);
        // navRetries 0, 1 and 2 each retry after 6 s; at 3 the result is logged. That makes four
        // tries at about 12, 18, 24 and 30 s.
        if (!reaches && navRetries++ < 3) { navCheckAt = Time.time + 6f; return; }
        navRetries = 0;
        if (reaches)
            Host.Log.LogInfo("IT dung run: the game's pathfinding has a navigation mesh in the room (height " + player.transform.position.y.ToString("0") + " m): creatures can find their way.");
        else
            Host.Log.LogWarning("IT dung run: the game's pathfinding has NO navigation mesh in the room (height " + player.transform.position.y.ToString("0") + " m; the game's tiles cover -500 to 5500 m): creatures of the game's AI will stand still.");
    }

    /// <summary>Where the player came from. False with nothing stored.</summary>
    internal static bool TryBack(Player player, out Vector3 position, out Quaternion rotation)
    {
        // The outs hold defaults when false is returned.
        position = Vector3.zero;
        rotation = Quaternion.identity;
        string stored;
        if (player == null || !player.m_customData.TryGetValue(BackKey, out stored)) return false;
        string[] parts = stored.Split(';');
        float[] values = new float[4];
        // Anything other than exactly four parsable parts gives false.
        if (parts.Length != 4) return false;
        for (int i = 0; i < 4; i++)
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
        position = new Vector3(values[0], values[1], values[2]);
        // Only yaw is stored, so the rotation has no pitch or roll.
        rotation = Quaternion.Euler(0f, values[3], 0f);
        return true;
    }

    /// <summary>
    /// Cleans content near the room while RunKey is still stored. It then releases the plot or
    /// queues a takedown, and removes all three keys.
    /// </summary>
    internal static void End(Player player)
    {
        if (player == null) return;
        CleanRunRoom(player);
        string value;
        int plot;
        // With a plot key the server clears the plot. Without one, the room id is queued for
        // TakeDown.
        if (player.m_customData.TryGetValue(PlotKey, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out plot))
            Release(plot);
        else if (player.m_customData.TryGetValue(RunKey, out value))
            TakeDownLater(value); // a run before the plots: the copy is taken down as before
        player.m_customData.Remove(RunKey);
        player.m_customData.Remove(BackKey);
        player.m_customData.Remove(PlotKey);
        // Stops WatchArrival only for the local player.
        if (player == Player.m_localPlayer) arriving = ZDOID.None;
    }

    /// <summary>Asks the server to clear the plot.</summary>
    private static void Release(int plot)
    {
        // Register makes sure the handlers exist in this session before sending.
        if (ZRoutedRpc.instance == null) return;
        Register();
        ZRoutedRpc.instance.InvokeRoutedRPC(ReleaseRpc, plot);
    }

    /// <summary>
    /// Server only; out-of-range plots are ignored. When a holder is recorded and differs from the
    /// sender, the release is ignored; with no holder recorded, any sender is accepted.
    /// </summary>
    private static void OnRelease(long sender, int plot)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || plot < 0 || plot >= PlotCount) return;
        long holder;
        if (holders.TryGetValue(plot, out holder) && holder != sender) return;
        // The clear is due in 5 s, and ServerTick still postpones it while someone is there.
        clearAt[plot] = Time.time + 5f;
        holders.Remove(plot);
    }

    /// <summary>
    /// Clears released plots once nobody is there, the plots of players who left the game,
    /// and rooms that have stood too long.
    /// </summary>
    private static void ServerTick()
    {
        // Does three jobs in order: due clears, departed holders, and a sweep of old rooms.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        if (clearAt.Count > 0)
        {
            // Walks a copy of the keys because the loop changes clearAt.
            foreach (int plot in new List<int>(clearAt.Keys))
            {
                if (Time.time < clearAt[plot]) continue;
                // An occupied plot is tried again 10 s later.
                if (Occupied(plot)) { clearAt[plot] = Time.time + 10f; continue; }
                // Removed before ClearPlot, so a clear that throws is not attempted again each
                // frame.
                clearAt.Remove(plot);
                try { ClearPlot(plot); }
                catch (Exception error) { Host.Log.LogWarning("IT dung server: clearing plot " + plot + " failed: " + error.Message); }
            }
        }
        // Holders are checked at most every 2 s.
        if (holders.Count > 0 && Time.time >= nextHolders)
        {
            nextHolders = Time.time + 2f;
            foreach (var holder in new List<KeyValuePair<int, long>>(holders))
            {
                // The server's own session and plots already scheduled are skipped.
                if (holder.Value == ZDOMan.GetSessionID() || clearAt.ContainsKey(holder.Key)) continue;
                bool there = false;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer.m_uid == holder.Value) { there = true; break; }
                if (!there)
                {
                    // the player left the game: their plot is cleared in 20 s, unless someone is there
                    holders.Remove(holder.Key);
                    // The holder entry is removed, so this plot is not reported again.
                    clearAt[holder.Key] = Time.time + 20f;
                    Host.Log.LogInfo("IT dung server: the player of plot " + holder.Key + " has left the game; the plot is cleared in 20 s unless somebody is there.");
                }
            }
        }

        // The sweep runs every ArriveTimeout, that is every 60 s.
        if (Time.time < nextSweep) return;
        nextSweep = Time.time + ArriveTimeout;
        long now = ZNet.instance.GetTime().Ticks;
        foreach (ZDO zdo in Rooms())
        {
            int plot = PlotOf(zdo.GetPosition());
            if (plot < 0 || clearAt.ContainsKey(plot)) continue;
            // A missing start time defaults to now, so this sweep never takes such a room;
            // PlotsReport with prepare treats a missing time as abandoned.
            long started = zdo.GetLong(StartedKey, now);
            if (TimeSpan.FromTicks(now - started).TotalSeconds <= AbandonAfter) continue;
            if (Occupied(plot)) continue;
            // Due at once, but still postponed while the plot is occupied.
            clearAt[plot] = Time.time;
        }
    }

    /// <summary>
    /// Time.time of the next holder check.
    /// </summary>
    private static float nextHolders;

    private static void Register()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // The same instance means the handlers are already registered.
        if (rpc == null || rpc == registeredWith) return;
        registeredWith = rpc;
        rpc.Register<int>(RequestRpc, OnRequest);
        rpc.Register<int, int>(GrantRpc, OnGrant);
        rpc.Register<int>(ReleaseRpc, OnRelease);
    }

    /// <summary>Runs out a request the server has not answered, watches the arrival, and does the server's clearing.</summary>
    internal static void Tick()
    {
        // Called every frame with this prefix before the run logic.
        SwampLeverGates.Tick("itdung_");
        // Registering each frame picks up a new ZRoutedRpc as soon as one exists.
        Register();

        // A request unanswered for 15 s is dropped, and the run fails.
        if (asking != null && Time.time - asking.Since > 15f)
        {
            Player player = asking.Player;
            string template = asking.Template;
            asking = null;
            Host.Log.LogWarning("IT dung run: the server did not answer the plot request in 15 s (the server needs the same ImmersiveTrader, with the dungeons, loaded).");
            if (player != null) { player.Message(MessageHud.MessageType.Center, Host.T("The dungeon did not answer.")); Host.RunFailed(player, template); }
        }

        WatchArrival();
        if (navCheckAt > 0f && Time.time >= navCheckAt)
        {
            try { NavCheck(); }
            catch (Exception error) { navCheckAt = -1f; Host.Log.LogWarning("IT dung run: the navigation check failed: " + error.Message); }
        }
        // On clients ServerTick returns at once.
        ServerTick();

        // Walks backwards so RemoveAt does not skip entries.
        for (int i = doomed.Count - 1; i >= 0; i--)
        {
            if (Time.time < doomed[i].Value) continue;
            ZDOID id = doomed[i].Key;
            // Removed before TakeDown, so a takedown that throws is not repeated.
            doomed.RemoveAt(i);
            try { TakeDown(id); }
            catch (Exception error) { Host.Log.LogWarning("IT dung run: taking the copy down failed: " + error.Message); }
        }
    }

    /// <summary>
    /// Parses "user:id". A malformed value is ignored; a valid one is due 3 s later.
    /// </summary>
    private static void TakeDownLater(string stored)
    {
        string[] parts = stored.Split(':');
        long user;
        uint serial;
        if (parts.Length == 2 && long.TryParse(parts[0], out user) && uint.TryParse(parts[1], out serial))
            doomed.Add(new KeyValuePair<ZDOID, float>(new ZDOID(user, serial), Time.time + 3f));
    }

    /// <summary>A copy takes its content with it.</summary>
    private static void TakeDown(ZDOID id)
    {
        // When the room is not loaded here, only its ZDO is destroyed. Otherwise its mobs, its
        // content, and the drops and non-player characters near it are removed, then the room
        // itself.
        if (ZNetScene.instance == null || ZDOMan.instance == null) return;
        GameObject near = ZNetScene.instance.FindInstance(id);
        TemplateRoom taken = near != null ? near.GetComponent<TemplateRoom>() : null;
        if (taken == null)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null) { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
            return;
        }

        Vector3 position = taken.transform.position;
        foreach (MobGroup group in taken.GetComponentsInChildren<MobGroup>(true)) group.DestroyMobs();
        taken.DestroyContent();
        // FindObjectsOfType scans every loaded ItemDrop, not only those in the room.
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            if (Near(drop.transform.position, position)) Remove(drop.GetComponent<ZNetView>());
        foreach (Character beast in new List<Character>(Character.GetAllCharacters()))
            if (beast != null && !beast.IsPlayer() && Near(beast.transform.position, position)) Remove(beast.GetComponent<ZNetView>());
        ZNetView roomView = taken.GetComponent<ZNetView>();
        if (roomView != null && roomView.IsValid()) { roomView.ClaimOwnership(); ZNetScene.instance.Destroy(taken.gameObject); }
    }

    /// <summary>
    /// Within 80 vertically and 260 horizontally of the centre.
    /// </summary>
    private static bool Near(Vector3 at, Vector3 centre)
    {
        return Mathf.Abs(at.y - centre.y) < 80f && new Vector2(at.x - centre.x, at.z - centre.z).magnitude < 260f;
    }

    /// <summary>
    /// Removes mobs, drops and non-player characters around a point at or above 2500, but leaves
    /// the rooms and their content standing.
    /// </summary>
    internal static void Cleanup(Vector3 centre)
    {
        if (centre.y < 2500f || ZNetScene.instance == null || ZDOMan.instance == null) return;
        foreach (TemplateRoom taken in new List<TemplateRoom>(TemplateRoom.All))
        {
            if (taken == null || !Near(taken.transform.position, centre)) continue;
            foreach (MobGroup group in taken.GetComponentsInChildren<MobGroup>(true)) group.DestroyMobs();
        }
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
            if (drop != null && Near(drop.transform.position, centre)) Remove(drop.GetComponent<ZNetView>());
        foreach (Character beast in new List<Character>(Character.GetAllCharacters()))
            if (beast != null && !beast.IsPlayer() && Near(beast.transform.position, centre)) Remove(beast.GetComponent<ZNetView>());
    }

    /// <summary>
    /// Resolves RunKey to a loaded room instance. A malformed id or an unloaded room does nothing.
    /// </summary>
    private static void CleanRunRoom(Player player)
    {
        string stored;
        if (ZNetScene.instance == null || !player.m_customData.TryGetValue(RunKey, out stored)) return;
        string[] parts = stored.Split(':');
        long user;
        uint serial;
        if (parts.Length != 2 || !long.TryParse(parts[0], out user) || !uint.TryParse(parts[1], out serial)) return;
        GameObject near = ZNetScene.instance.FindInstance(new ZDOID(user, serial));
        if (near != null) Cleanup(near.transform.position);
    }

    /// <summary>
    /// Claims ownership, then destroys the object through ZNetScene.
    /// </summary>
    private static void Remove(ZNetView view)
    {
        if (view == null || !view.IsValid()) return;
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(view.gameObject);
    }

    /// <summary>
    /// "R" formatting with the invariant culture lets TryBack parse each value back exactly.
    /// </summary>
    private static string[] ToStrings(this float[] values)
    {
        string[] text = new string[values.Length];
        for (int i = 0; i < values.Length; i++)
            text[i] = values[i].ToString("R", CultureInfo.InvariantCulture);
        return text;
    }

    // on a run, the map is not explored while arriving, teleporting or on a plot
    [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
    internal static class MapPatch
    {
        /// <summary>
        /// A false Prefix skips UpdateExplore. A player on a run explores nothing while arriving,
        /// teleporting or over a plot at any height.
        /// </summary>
        private static bool Prefix(Player player)
        {
            return player == null || !player.m_customData.ContainsKey(BackKey) || (!Arriving && !player.IsTeleporting() && PlotOf(player.transform.position, true) < 0);
        }
    }

    }
}
