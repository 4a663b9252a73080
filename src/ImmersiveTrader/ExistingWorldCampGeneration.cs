/*
 * Finds places for the mod's trader camps and Mieteg sites in a world whose own location
 * generation has already finished, registers them, and builds them once their zones are generated.
 * Start, called by a command or by AutoForce, collects the registered locations that have no
 * instance and runs Force as a coroutine through Drive. Force runs a seeded search over explored
 * zones and random points for each location, then falls back to PlaceAnywhere, registers hits
 * through non-public ZoneSystem methods reached by reflection, and saves the world. Static fields
 * shared by these calls hold the one running search per ZoneSystem, the automatic retry budget,
 * the player-base zone set and a 40-line search log. Materialize later spawns a registered but
 * unplaced location for a generated zone and queues one save.
 */
using ObriNia.Dungeons;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using ImmersiveTrader.Patches;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
namespace ImmersiveTrader
{
    internal static class ExistingWorldCampGeneration
    {
        /// <summary>
        /// Prefix of camp prefab names; Mieteg sites use "ImmersiveTrader_MietegSite_", and every
        /// location handled here is tested against one of these two prefixes.
        /// </summary>
        private const string CampPrefix = "ImmersiveTrader_Location_";
        /// <summary>
        /// Number of Mieteg site instances the search must reach; camps are all required, while
        /// sites are only required up to this count, or fewer when fewer are registered.
        /// </summary>
        private const int MinMietegSites = 10;
        /// <summary>
        /// AutoForce starts at most this many searches for one world.
        /// </summary>
        private const int MaxAutoTries = 3;
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup that must pass between two automatic searches.
        /// </summary>
        private const float RetryAfter = 300f;
        /// <summary>
        /// _running and _activeWorld together mark a search in progress for one ZoneSystem
        /// instance; a flag left from another instance is dropped by Start.
        /// </summary>
        private static bool _running;
        private static ZoneSystem _activeWorld;
        /// <summary>
        /// AutoForce state, reset whenever a new ZoneSystem instance is seen: the world it tracks,
        /// how many searches it started, when the next may start, and whether the world needs no
        /// more work.
        /// </summary>
        private static ZoneSystem _autoWorld;
        private static int _autoTries;
        private static float _autoNext;
        private static bool _autoSettled;
        /// <summary>
        /// When Materialize is called with a different world, it clears FailedMaterialization and
        /// the save flag.
        /// </summary>
        private static ZoneSystem _materializationWorld;
        private static bool _placementSaveQueued;
        /// <summary>
        /// Every zone inside the world radius, built once by WorldZones and then reused.
        /// </summary>
        private static Vector2s[] _worldZones;
        /// <summary>
        /// Message of the last error that stopped a search, shown by SearchNote; cleared when a
        /// search starts or finishes normally.
        /// </summary>
        private static string _failure = string.Empty;
        private static readonly List<string> Searched = new List<string>();
        /// <summary>
        /// Handles to non-public ZoneSystem and ZDOMan members; GetMethod and GetField return null
        /// when a member is absent, and Start checks most of them before any world data is changed.
        /// </summary>
        private static readonly MethodInfo SendIcons = typeof(ZoneSystem).GetMethod("SendLocationIcons", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo RegisterOne = typeof(ZoneSystem).GetMethod("RegisterLocation", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo HaveLocationNearby = typeof(ZoneSystem).GetMethod("HaveLocationInRange", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo PlaceOne = typeof(ZoneSystem).GetMethod("PlaceLocations", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo ClearAreas = typeof(ZoneSystem).GetField("m_tempClearAreas", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SpawnedObjects = typeof(ZoneSystem).GetField("m_tempSpawnedObjects", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo GeneratedZones = typeof(ZoneSystem).GetField("m_generatedZones", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Zones whose materialization threw; they are skipped for the rest of this world's
        /// session.
        /// </summary>
        private static readonly HashSet<Vector2s> FailedMaterialization = new HashSet<Vector2s>();
        private static readonly FieldInfo ObjectsById = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Zones in and around player buildings, replaced as a whole by ComputeBaseZones at the
        /// start of each Force run.
        /// </summary>
        private static HashSet<Vector2s> _baseZones = new HashSet<Vector2s>();

        /// <summary>
        /// Result holder that PlaceAnywhere fills, because an iterator method cannot have out or
        /// ref parameters.
        /// </summary>
        private sealed class Outcome
        {
            public bool Placed;
            public bool Explored;
        }

        /// <summary>
        /// Keeps a rolling log of at most 40 time-stamped lines by dropping the oldest line before
        /// the new one is added.
        /// </summary>
        private static void Note(string text)
        {
            if (Searched.Count >= 40) Searched.RemoveAt(0);
            Searched.Add(DateTime.Now.ToString("HH:mm:ss") + " " + text);
        }
        internal static List<string> SearchLog() { return new List<string>(Searched); }
        /// <summary>
        /// Player summary: non-legendary trader definitions whose camp prefab has an instance,
        /// Mieteg site instances against a fixed total, and the dungeon plot counts.
        /// </summary>
        internal static string PlayerCounts()
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return "The world is not loaded yet.";
            if (ContentCheck.Generating) return "The world is still generating its locations - check again later.";
            // Prefab names of all instances, with "" for instances without a location, so the
            // string tests below never meet null.
            List<string> present = zones.m_locationInstances.Values.Select(delegate(ZoneSystem.LocationInstance i) { return i.m_location?.m_prefabName ?? ""; }).ToList();
            List<TraderDefinition> camps = TraderRegistry.Traders.Where(delegate(TraderDefinition t) { return !t.IsLegendary; }).ToList();
            // A camp counts once when any instance name equals the prefix plus its trader Id,
            // ignoring case.
            int campsHere = camps.Count(delegate(TraderDefinition t) { return present.Any(delegate(string n) { return string.Equals(n, CampPrefix + t.Id, StringComparison.OrdinalIgnoreCase); }); });
            int legendaryHere = present.Count(delegate(string n) { return n.StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal); });
            string dungeons = DungeonRun.PlotsReport(false);
            // When the report contains a free count it is shortened; for example "3 of 8 free"
            // becomes "Dungeon plots: 8, free: 3". Otherwise the full report is kept.
            Match free = Regex.Match(dungeons, "(\\d+) of (\\d+) free");
            if (free.Success) dungeons = "Dungeon plots: " + free.Groups[2].Value + ", free: " + free.Groups[1].Value;
            return string.Format("Traders: {0}/{1}\nLegendary: {2}/{3}\n{4}", campsHere, camps.Count, legendaryHere, 16, dungeons);
        }

        internal static string PlayerTraders()
        {
            if (ContentCheck.Generating) return "The world is still generating its locations - check again later.";
            string text = CampWatchdog.Describe(false);
            // An empty watchdog description is read as no world being loaded.
            return text.Length > 0 ? text : "The world is not loaded yet.";
        }
        internal static string Status()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return "Run this command as a server administrator in a loaded world.";
            List<ZoneSystem.ZoneLocation> registered = RegisteredLocations(ZoneSystem.instance);
            if (registered.Count == 0) return "ImmersiveTrader locations are not registered yet. Try again after the world finishes loading.";
            // Registered camps and those that have an instance; because RegisteredLocations keeps
            // only the two prefixes, missingCamps (registered minus camps) holds the number of
            // registered Mieteg site entries.
            int registeredCamps = registered.Count(location => location.m_prefabName.StartsWith(CampPrefix, StringComparison.Ordinal));
            int placedCamps = registered.Count(location => location.m_prefabName.StartsWith(CampPrefix, StringComparison.Ordinal) && HasInstance(ZoneSystem.instance, location.m_prefabName));
            int missingCamps = registered.Count - registeredCamps;
            int placedSites = registered.Count(location => location.m_prefabName.StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal) && HasInstance(ZoneSystem.instance, location.m_prefabName));
            // Mod instances in already generated zones that are not yet placed; these only turn
            // into objects when Materialize runs as the zone loads again.
            int forcedPlacements = ZoneSystem.instance.m_locationInstances.Count(entry => !entry.Value.m_placed && IsGenerated(ZoneSystem.instance, entry.Key) && (entry.Value.m_location.m_prefabName.StartsWith(CampPrefix, StringComparison.Ordinal) || entry.Value.m_location.m_prefabName.StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal)));
            string traders = CampWatchdog.Describe(true);
            string state = _running && _activeWorld == ZoneSystem.instance ? "is running" : "is idle";
            // The site guarantee shown is the smaller of MinMietegSites and the registered site
            // count; for example, 12 registered sites give 10, and 6 give 6.
            string result = string.Format("ImmersiveTrader locations in this save: camps {0}/{1}, Mieteg sites {2}/{3} (force guarantees every camp and at least {4} sites);{5} forced locations await zone reload. Generation {6}.", placedCamps, registeredCamps, placedSites, missingCamps, Math.Min(MinMietegSites, missingCamps), forcedPlacements, state);
            return traders.Length > 0 ? result + "\n" + traders : result;
        }
        /// <summary>
        /// Starts a forced search. The returned text only says whether the search started; report
        /// receives the final result when the coroutine ends.
        /// </summary>
        internal static string Start(Action<string> report)
        {
            ZNet net = ZNet.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zones == null || WorldGenerator.instance == null) return "The server world must be fully loaded before generating camps.";
            if (!zones.LocationsGenerated) return "Valheim is still generating world locations. Wait for it to finish and retry.";
            if (_running && _activeWorld == zones) return "ImmersiveTrader camp generation is already running.";
            // A flag left over from an earlier world instance does not block a search in the new
            // one.
            if (_running && _activeWorld != zones) _running = false;
            // SendIcons and ObjectsById are not required here; a null value for either is handled
            // where it is used.
            if (RegisterOne == null || HaveLocationNearby == null || PlaceOne == null || ClearAreas == null || SpawnedObjects == null || GeneratedZones == null) return "This Valheim version has no compatible mid-game location API. No world data was changed.";
            // A location counts as missing only when it has no instance at all; an unplaced
            // instance counts as present.
            List<ZoneSystem.ZoneLocation> missing = RegisteredLocations(zones).Where(location => !HasInstance(zones, location.m_prefabName)).ToList();
            if (missing.Count == 0)
            {
                // With nothing missing, the watchdog runs instead, and its text, if any, is
                // returned.
                string watchdog = CampWatchdog.RunNow();
                return "All ImmersiveTrader camps and Mieteg sites already exist in this save. " + (watchdog.Length > 0 ? watchdog + " Run 'it camps status' for each camp." : "Nothing changed.");
            }
            // The flags are set before the coroutine starts, so a second Start for the same world
            // is rejected at the running check.
            _running = true;
            _activeWorld = zones;
            _failure = string.Empty;
            try
            {
                // The coroutine runs on the ZoneSystem component; Drive wraps Force so that an
                // exception clears the running flags and records the failure.
                zones.StartCoroutine(Drive(Force(zones, missing, report)));
                return string.Format("Force-searching for {0} missing locations in this world. Explored zones are checked directly, then safe unexplored zones; a camp with no regular spot is put on the flattest free place left and its ground is levelled. The server will report and save the result.", missing.Count);
            }
            catch (Exception exception)
            {
                _running = false;
                _activeWorld = null;
                Plugin.Log.LogError(string.Format("Could not start existing-world camp generation: {0}", exception));
                return "Could not start camp generation. Check the server log; no locations were added.";
            }
        }
        /// <summary>
        /// Enabled ZoneSystem locations with either mod prefix, one per prefab name with the first
        /// entry kept, so a prefab listed twice is searched once.
        /// </summary>
        private static List<ZoneSystem.ZoneLocation> RegisteredLocations(ZoneSystem zones)
        {
            return zones.m_locations.Where(delegate(ZoneSystem.ZoneLocation location) { return location.m_enable && (location.m_prefabName.StartsWith(CampPrefix, StringComparison.Ordinal) || location.m_prefabName.StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal)); }).GroupBy(delegate(ZoneSystem.ZoneLocation location) { return location.m_prefabName; }, StringComparer.Ordinal).Select(delegate(IGrouping<string, ZoneSystem.ZoneLocation> group) { return group.First(); }).ToList();
        }
        /// <summary>
        /// Linear scan of all instances by exact prefab name; placed and unplaced instances both
        /// count.
        /// </summary>
        private static bool HasInstance(ZoneSystem zones, string name)
        {
            return zones.m_locationInstances.Values.Any(delegate(ZoneSystem.LocationInstance instance) { return string.Equals(instance.m_location?.m_prefabName, name, StringComparison.Ordinal); });
        }
        private static bool IsGenerated(ZoneSystem zones, Vector2s zone)
        {
            // Reads the private generated-zone set; the result is false if the field or its value
            // is missing.
            HashSet<Vector2s> generated = GeneratedZones?.GetValue(zones) as HashSet<Vector2s>;
            return generated != null && generated.Contains(zone);
        }
        /// <summary>
        /// Steps the inner iterator and gives back one frame per step. The try and catch sit here
        /// because C# forbids yield return inside a try block that has a catch clause. An exception
        /// ends the search, stores its message for SearchNote, and logs the current automatic try
        /// count.
        /// </summary>
        private static IEnumerator Drive(IEnumerator search)
        {
            while (true)
            {
                bool more;
                try { more = search.MoveNext(); }
                catch (Exception exception)
                {
                    _failure = exception.GetBaseException().Message;
                    _running = false;
                    _activeWorld = null;
                    Note(string.Format("the search stopped on an error (try {0}/{1}): {2}", _autoTries, MaxAutoTries, exception.GetBaseException().Message));
                    Plugin.Log.LogError(string.Format("Camp search stopped on an error (try {0}/{1}): {2}", _autoTries, MaxAutoTries, exception));
                    break;
                }
                if (!more) break;
                yield return null;
            }
        }
        /// <summary>
        /// Main search. Phase one gives each missing location a seeded search in stages from strict
        /// to relaxed; locations that find nothing are retried in phase two by PlaceAnywhere.
        /// Afterwards icons, clients and the save are updated if anything was registered, and the
        /// summary goes to report.
        /// </summary>
        private static IEnumerator Force(ZoneSystem zones, List<ZoneSystem.ZoneLocation> missing, Action<string> report)
        {
            int registered = 0;
            int exploredRegistered = 0;
            int levelled = 0;
            int optional = 0;
            List<string> unresolved = new List<string>();
            List<ZoneSystem.ZoneLocation> reducedCamps = new List<ZoneSystem.ZoneLocation>();
            try
            {
                // Snapshot of the generated zones, taken once; zones generated later during this
                // run are not in it.
                Vector2s[] explored = (GeneratedZones?.GetValue(zones) as HashSet<Vector2s>)?.ToArray() ?? Array.Empty<Vector2s>();
                Note(string.Format("search started: {0} explored zones in this save", explored.Length));
                Plugin.Log.LogInfo(string.Format("Forced location search: {0} explored zones in this save.", explored.Length));
                // the player's bases are found once, noted by zone, and used as a set afterwards
                IEnumerator bases = ComputeBaseZones();
                // Stepped by hand like Drive: a failure in the base-zone scan is logged, and the
                // search continues with whatever _baseZones held before.
                while (true)
                {
                    bool more;
                    try { more = bases.MoveNext(); }
                    catch (Exception exception)
                    {
                        Plugin.Log.LogWarning("Forced location search: the zones round a player base could not be worked out (" + exception.GetBaseException().Message + "); the search goes on without them.");
                        break;
                    }
                    if (more) yield return null;
                    else break;
                }
                foreach (ZoneSystem.ZoneLocation location in missing)
                {
                    // Stops the whole loop when the world was unloaded or replaced while the
                    // coroutine waited; the current location is reported as unresolved.
                    if (zones != ZoneSystem.instance || ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        unresolved.Add(location.m_prefabName + " (server world changed)");
                        break;
                    }
                    // A location may have gained an instance since the missing list was built.
                    if (HasInstance(zones, location.m_prefabName)) continue;
                    bool placed = false;
                    // The seed depends only on the world seed and the prefab name, so a rerun for
                    // the same world and location walks the same random points.
                    System.Random random = new System.Random(WorldGenerator.instance.GetSeed() + StringExtensionMethods.GetStableHashCode(location.m_prefabName) + 717);
                    int gridExplored = 0, gridUnexplored = 0, gridChecked = 0, gridBiome = 0;
                    Dictionary<string, int> rejected = new Dictionary<string, int>(StringComparer.Ordinal);
                    // Each pass sets the stage and spacing (see Passes); once placed, the
                    // remaining passes are skipped.
                    foreach ((int stage, float apart) in Passes(location))
                    {
                        if (placed) break;
                        // Distance band from the world centre per stage. With m_minDistance 1000
                        // and m_maxDistance 3000, stage 0 uses 1000..3000, stage 1 uses 700..3750,
                        // and stage 2 uses 250..9500. A location with m_maxDistance 0 gets 9500 at
                        // stage 0 and min+500 at stage 1.
                        float minimum = stage == 0 ? Mathf.Max(0f, location.m_minDistance) : stage == 1 ? Mathf.Max(250f, location.m_minDistance * 0.7f) : 250f;
                        float maximum = stage == 0 ? (location.m_maxDistance > 0f ? location.m_maxDistance : 9500f) : stage == 1 ? Mathf.Min(9500f, Mathf.Max(location.m_maxDistance * 1.25f, minimum + 500f)) : 9500f;
                        // Guards against an empty band, for example at stage 0 when m_maxDistance
                        // is set below m_minDistance.
                        if (maximum <= minimum) maximum = Mathf.Min(9500f, minimum + 500f);
                        int points = 0;
                        foreach (Vector3 value in ForceCandidates(explored, location, random, minimum, maximum, stage))
                        {
                            Vector3 point = value;
                            // Gives one frame back every 128 candidates so that a long search does
                            // not stall the server.
                            if (++points % 128 == 0) yield return null;
                            Vector2s zone = ZoneSystem.GetZone(point);
                            // Zones rejected by ZoneFree are counted as occupied and skip every
                            // further test.
                            if (!TraderCampSpacingPatch.ZoneFree(zones, zone, location)) { gridChecked++; continue; }
                            bool generated = IsGenerated(zones, zone);
                            if (generated) gridExplored++; else gridUnexplored++;
                            // Counts biome matches before the full test; the count is used only in
                            // the failure log.
                            if (((int)location.m_biome & (int)WorldGenerator.instance.GetBiome(point)) != 0) gridBiome++;
                            // On success, AcceptForcedPoint returns the same point lifted to
                            // terrain height.
                            if (!AcceptForcedPoint(zones, location, point, stage, apart, out point, out string reason))
                            {
                                // Rejection reasons are tallied so the log can list the five most
                                // common.
                                rejected[reason] = rejected.TryGetValue(reason, out int seen) ? seen + 1 : 1;
                                continue;
                            }
                            // CampTakesPlace.Placing is set only around the registration call and
                            // is cleared in finally, even when the call throws.
                            CampTakesPlace.Placing = location;
                            try { RegisterOne.Invoke(zones, new object[] { location, point, false }); }
                            catch (Exception exception) { Plugin.Log.LogError(string.Format("Could not register forced camp {0}: {1}", location.m_prefabName, exception)); break; }
                            finally { CampTakesPlace.Placing = null; }

                            // Registration is confirmed by finding the instance; if none appeared,
                            // the next candidate is tried.
                            if (!HasInstance(zones, location.m_prefabName)) continue;
                            registered++;
                            if (generated) exploredRegistered++;
                            Plugin.Log.LogInfo(string.Format("Forced {0} into {1} zone {2} at {3} (search stage {4}). It will materialize when that zone loads.", location.m_prefabName, generated ? "explored" : "unexplored", zone, point, stage + 1));
                            placed = true;
                            break;
                        }
                    }
                    // Camps and sites that found no point both go on to phase two.
                    if (!placed)
                    {
                        reducedCamps.Add(location);
                        string reasons = string.Join(", ", rejected.OrderByDescending(delegate(KeyValuePair<string, int> entry) { return entry.Value; }).Take(5).Select(delegate(KeyValuePair<string, int> entry) { return string.Format("{0}={1}", entry.Key, entry.Value); }));
                        Plugin.Log.LogWarning(string.Format("No regular point for {0}: checked {1} explored and {2} unexplored empty-zone points; {3} occupied; {4} had the requested biome. Rejections: {5}. Existing locations and player structures remain protected.", location.m_prefabName, gridExplored, gridUnexplored, gridChecked, gridBiome, reasons));
                    }
                }

                // Optional Mieteg sites are tried only until the minimum is reached; camps are always tried.
                foreach (ZoneSystem.ZoneLocation location in reducedCamps)
                {
                    if (zones != ZoneSystem.instance || ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        unresolved.Add(location.m_prefabName + " (server world changed)");
                        break;
                    }
                    // Sites are skipped once the world holds MinMietegSites site instances; camps
                    // always get the last-resort search.
                    if (!IsCamp(location) && SiteCount(zones) >= MinMietegSites)
                    {
                        optional++;
                        continue;
                    }
                    Outcome outcome = new Outcome();
                    // Stepped by hand for the same reason as Drive: an exception ends only this
                    // location, which is then listed as still missing.
                    IEnumerator search = PlaceAnywhere(zones, location, outcome);
                    while (true)
                    {
                        bool more;
                        try { more = search.MoveNext(); }
                        catch (Exception exception) { Plugin.Log.LogError(string.Format("Last-resort search failed for {0}: {1}", location.m_prefabName, exception)); break; }
                        if (more) yield return null;
                        else break;
                    }
                    if (!outcome.Placed) { unresolved.Add(location.m_prefabName); continue; }
                    // Every phase-two hit is counted as levelled, because PlaceAnywhere picks
                    // ground that may need it.
                    registered++;
                    levelled++;
                    exploredRegistered += outcome.Explored ? 1 : 0;
                }
                bool saved = false;
                // Icons, the client broadcast and the save only run while the same world is still
                // loaded on a server.
                if (registered > 0 && zones == ZoneSystem.instance && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    try { SendIcons?.Invoke(zones, new object[] { 0L }); }
                    catch (Exception exception) { Plugin.Log.LogWarning("Could not refresh location icons: " + exception.Message); }
                    MultiplayerNetwork.BroadcastTraderLocations();
                    // A failed save is logged and shows as "FAILED" in the result.
                    try { ZNet.instance.Save(true, false, false); saved = true; }
                    catch (Exception exception) { Plugin.Log.LogError(string.Format("Could not save forced camp locations: {0}", exception)); }
                }
                // Watchdog errors are ignored so the result is still reported.
                if (registered > 0) try { CampWatchdog.RunNow(); } catch (Exception) { }
                // For example, 3 of 4 registered with 1 in an explored zone gives "registered 3/4
                // missing locations (1 explored, 2 unexplored)".
                string result = string.Format("ImmersiveTrader force: registered {0}/{1} missing locations ({2} explored, {3} unexplored); world save {4}. Complete prefabs appear when their zones load or reload.", registered, missing.Count, exploredRegistered, registered - exploredRegistered, saved ? "requested" : registered > 0 ? "FAILED" : "unchanged");
                if (levelled > 0) result += string.Format(" {0} had no regular spot and took the flattest free place left; rough ground is levelled under them.", levelled);
                if (optional > 0) result += string.Format(" {0} optional Mieteg sites were left out (minimum {1} reached).", optional, MinMietegSites);
                if (unresolved.Count > 0) result += " Still missing: " + string.Join(", ", unresolved) + ".";
                _running = false;
                _activeWorld = null;
                // Marks the world settled, so AutoForce starts no further search for it even when
                // locations are still missing.
                _autoSettled = true;
                _failure = string.Empty;
                // Status runs after _running is cleared, so it reports generation as idle.
                result += " " + Status();
                Note(result);
                Plugin.Log.LogInfo(result);
                report(result);
            }
            finally
            {
                // Runs both when the iterator completes and when an exception leaves it, clearing
                // the flags in both cases.
                _running = false;
                _activeWorld = null;
            }
        }

        /// <summary>
        /// Yields (stage, spacing) pairs. Non-starter locations get stages 0, 1 and 2 with spacing
        /// -1, which makes AcceptForcedPoint use its per-stage spacing. Starter camps get five
        /// stage-0 passes at 1000, 900, 800, 700 and 600 m, then stages 1 and 2 at 600 m.
        /// </summary>
        private static IEnumerable<(int stage, float apart)> Passes(ZoneSystem.ZoneLocation location)
        {
            if (!TraderPlacementCheck.IsStarter(location)) { for (int stage = 0; stage < 3; stage++) yield return (stage, -1f); yield break; }
            // starter camps walk their spacing down from 1000 m to 600 m in steps of 100 m
            for (float apart = 1000f; apart >= 599.5f; apart -= 100f) yield return (0, apart);
            yield return (1, 600f);
            yield return (2, 600f);
        }

        /// <summary>
        /// Candidate points for one pass: the explored zones first, then random points in the band.
        /// </summary>
        private static IEnumerable<Vector3> ForceCandidates(Vector2s[] generated, ZoneSystem.ZoneLocation location, System.Random random, float min, float max, int stage)
        {
            // The aim is the middle of the location's own range, held inside this pass's band; for
            // example, range 1000..3000 inside band 700..3750 gives 2000.
            float target = Mathf.Clamp((location.m_minDistance + location.m_maxDistance) * 0.5f, min, max);
            // first the explored zones, the ones nearest the target distance first
            foreach (Vector2s zone in generated.OrderBy(delegate(Vector2s z) { return Math.Abs(ZoneSystem.GetZonePos(z).magnitude - target); }))
            {
                Vector3 centre = ZoneSystem.GetZonePos(zone);
                // Zones whose centre lies more than 48 m outside the band are skipped. Each
                // remaining zone yields its centre and eight points on a 16 m circle, at 22.5°,
                // 67.5° and so on.
                if (centre.magnitude < min - 48f || centre.magnitude > max + 48f) continue;
                yield return centre;
                for (int i = 0; i < 8; i++)
                {
                    double angle = (i + 0.5) * Math.PI / 4.0;
                    yield return centre + new Vector3((float)Math.Cos(angle) * 16f, 0f, (float)Math.Sin(angle) * 16f);
                }
            }
            // Later stages draw more random points: 30000, then 60000, then 180000.
            int attempts = stage == 0 ? 30000 : stage == 1 ? 60000 : 180000;
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                double angle = random.NextDouble() * Math.PI * 2.0;
                // Taking the square root of a uniform value between min² and max² spreads the
                // points evenly by area over the ring; with min 0, max 1000 and a draw of 0.25,
                // the distance is 500 m.
                double distance = Math.Sqrt(min * min + random.NextDouble() * (max * max - min * min));
                yield return new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance));
            }
        }

        /// <summary>
        /// Runs the tests in a fixed order and returns the first failing reason; on success,
        /// accepted carries the terrain height in y. Stage 0 applies the location's own rules, and
        /// later stages relax slope, vegetation and spacing.
        /// </summary>
        private static bool AcceptForcedPoint(ZoneSystem zones, ZoneSystem.ZoneLocation location, Vector3 point, int stage, float apart, out Vector3 accepted, out string reason)
        {
            accepted = point;
            reason = "none";
            WorldGenerator generator = WorldGenerator.instance;
            // The biome area is read at the zone centre, while the biome itself is read at the
            // point.
            if ((location.m_biomeArea & generator.GetBiomeArea(ZoneSystem.GetZonePos(ZoneSystem.GetZone(point)))) == 0) { reason = "biome-area"; return false; }
            if (((int)location.m_biome & (int)generator.GetBiome(point)) == 0) { reason = "biome"; return false; }
            Color vegetation;
            // Height and vegetation colour come from the world generator rather than loaded
            // terrain, so points in unexplored zones can be tested too.
            point.y = generator.GetHeight(point.x, point.z, out vegetation);
            float altitude = point.y - zones.m_waterLevel;
            if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) { reason = "altitude"; return false; }
            if (location.m_inForest)
            {
                float forest = WorldGenerator.GetForestFactor(point);
                if (forest < location.m_forestTresholdMin || forest > location.m_forestTresholdMax) { reason = "forest"; return false; }
            }
            // Slope limit per stage: an m_maxTerrainDelta of 4 gives 4, 6 and 8; an
            // m_maxTerrainDelta of 15 gives 15, 20 and 20.
            float maximumTerrainDelta = stage == 0 ? location.m_maxTerrainDelta : Mathf.Max(location.m_maxTerrainDelta, Mathf.Min(20f, location.m_maxTerrainDelta * (stage == 1 ? 1.5f : 2f)));
            generator.GetTerrainDelta(point, location.m_exteriorRadius, out float terrainDelta, out Vector3 direction);
            if (terrainDelta < location.m_minTerrainDelta || terrainDelta > maximumTerrainDelta) { reason = "terrain-slope"; return false; }
            // Vegetation is tested only at stage 0, and both limits are exclusive.
            if (stage == 0 && (vegetation.a <= location.m_minimumVegetation || vegetation.a >= location.m_maximumVegetation)) { reason = "vegetation"; return false; }
            // Spacing from similar locations: a positive apart from Passes wins. Otherwise stage 0
            // uses m_minDistanceFromSimilar, stage 1 uses max(250, 65% of it), and stage 2 uses
            // max(140, exterior radius + 40). For example, 1000 gives 1000 and then 650, and a
            // radius of 20 gives 140 at stage 2.
            float locationApart = apart > 0f ? apart : stage == 0 ? location.m_minDistanceFromSimilar : stage == 1 ? Mathf.Max(250f, location.m_minDistanceFromSimilar * 0.65f) : Mathf.Max(140f, location.m_exteriorRadius + 40f);
            float spacing = locationApart;
            // Calls ZoneSystem.HaveLocationInRange by reflection; a true result rejects the point.
            if ((bool)HaveLocationNearby.Invoke(zones, new object[] { location.m_prefab.m_assetID, location.m_group, point, spacing, false })) { reason = "location-spacing/coast/lava"; return false; }
            if (_baseZones.Contains(ZoneSystem.GetZone(point))) { reason = "player-base-zone"; return false; }
            // Player pieces, containers, ships, players and terrain modifications within max(35,
            // exterior radius + 12) m reject the point.
            if (NearPlayerStructures(point, Mathf.Max(35f, location.m_exteriorRadius + 12f))) { reason = "player-structure"; return false; }
            accepted = point;
            return true;
        }
        /// <summary>
        /// Scans all known ZDOs for player-built pieces and collects the zones around them, giving
        /// back a frame every 4000 objects. _baseZones is replaced only after the whole scan, so an
        /// interrupted scan leaves the earlier set in use.
        /// </summary>
        private static IEnumerator ComputeBaseZones()
        {
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            Dictionary<int, bool> pieces = new Dictionary<int, bool>();
            System.Collections.IDictionary objects = ObjectsById?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            if (objects != null && ZNetScene.instance != null)
            {
                // The ZDOs are copied into a list first, so the live dictionary is not enumerated
                // across frames while it may change.
                List<ZDO> known = new List<ZDO>(objects.Count);
                foreach (object value in objects.Values) if (value is ZDO zdo) known.Add(zdo);
                for (int i = 0; i < known.Count; i++)
                {
                    if ((i + 1) % 4000 == 0) yield return null;
                    // A ZDO that throws is skipped and the scan goes on.
                    try { AddBaseZones(known[i], pieces, zones); }
                    catch (Exception) { }
                }
            }
            _baseZones = zones;
            Plugin.Log.LogInfo(string.Format("Forced location search: {0} zones lie round a player base (they are used last).", zones.Count));
        }

        /// <summary>
        /// Adds the 3 by 3 zones around a valid ZDO that has a nonzero creator and whose prefab has
        /// a Piece component; pieces caches that prefab test per prefab hash.
        /// </summary>
        private static void AddBaseZones(ZDO zdo, Dictionary<int, bool> pieces, HashSet<Vector2s> zones)
        {
            if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator) == 0L) return;
            int prefab = zdo.GetPrefab();
            if (!pieces.TryGetValue(prefab, out bool piece))
                pieces[prefab] = piece = ZNetScene.instance.GetPrefab(prefab) is GameObject gameObject && gameObject.GetComponent<Piece>() != null;
            if (!piece) return;
            Vector2s centre = ZoneSystem.GetZone(zdo.GetPosition());
            // building extends past its own zone: its three by three grid is kept untouched while any location is placed
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    zones.Add(new Vector2s(centre.x + dx, centre.y + dz));
        }

        /// <summary>
        /// Starts a search without a command when camps, or enough sites, are missing. On the first
        /// call for a ZoneSystem it resets the retry state and runs Survey once. Later calls return
        /// at once when the world is settled; otherwise they start at most MaxAutoTries searches,
        /// at least RetryAfter seconds apart.
        /// </summary>
        internal static void AutoForce(ZoneSystem zones)
        {
            if (_running && _activeWorld == zones) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !zones.LocationsGenerated || ZoneSystem.instance != zones) return;
            List<ZoneSystem.ZoneLocation> registered = RegisteredLocations(zones);
            if (registered.Count == 0) return; // the locations are not registered in this world at all
            if (_autoWorld != zones)
            {
                _autoWorld = zones;
                _autoTries = 0;
                _autoNext = 0f;
                _autoSettled = false;
                _failure = string.Empty;
                try { Survey(zones, registered); }
                catch (Exception exception) { Plugin.Log.LogWarning("Camps: the survey of this save failed: " + exception.GetBaseException().Message); }
            }
            if (_autoSettled) return;
            // Missing camp names without the prefix, used only for the log line.
            List<string> missingCamps = registered.Where(location => IsCamp(location) && !HasInstance(zones, location.m_prefabName)).Select(location => location.m_prefabName.Substring(CampPrefix.Length)).ToList();
            int sitesHere = registered.Count(location => !IsCamp(location) && HasInstance(zones, location.m_prefabName));
            // For example, 12 registered sites need 10, and 6 need 6.
            int neededSites = Math.Min(MinMietegSites, registered.Count(location => !IsCamp(location)));
            // When nothing is needed, the world is settled and later calls stop at the
            // _autoSettled check.
            if (missingCamps.Count == 0 && sitesHere >= neededSites) { _autoSettled = true; return; }
            if (_autoTries >= MaxAutoTries || Time.realtimeSinceStartup < _autoNext) return;
            _autoTries++;
            // The next try time is set before Start runs, so a Start that fails to begin still
            // waits RetryAfter seconds.
            _autoNext = Time.realtimeSinceStartup + RetryAfter;
            // For example, two missing camps and 7 of 10 sites give "no place for the camps of A,
            // B; 7 Mieteg sites (at least 10)".
            string what = (missingCamps.Count > 0 ? "no place for the camps of " + string.Join(", ", missingCamps) : "") + (missingCamps.Count > 0 && sitesHere < neededSites ? "; " : "") + (sitesHere < neededSites ? string.Format("{0} Mieteg sites (at least {1})", sitesHere, neededSites) : "");
            Note(string.Format("this world has {0}: the server searches (try {1}/{2})", what, _autoTries, MaxAutoTries));
            // Start's immediate reply is appended to the warning; the final result arrives later
            // through the delegate, which logs it.
            string answer = Start(delegate(string message) { Plugin.Log.LogWarning("Camps: " + message); });
            Plugin.Log.LogWarning(string.Format("Camps: this world has {0}. The server places them by itself (nobody has to type a command; try {1}/{2}): ", what, _autoTries, MaxAutoTries) + answer);
        }

        /// <summary>
        /// True while a search runs, before AutoForce has seen the current world, or while that
        /// world is unsettled and tries remain.
        /// </summary>
        internal static bool StillSearching { get { return _running || _autoWorld != ZoneSystem.instance || (!_autoSettled && _autoTries < MaxAutoTries); } }

        /// <summary>
        /// Text appended to player messages: the current try while running, otherwise the last
        /// error, cut to 120 characters.
        /// </summary>
        internal static string SearchNote()
        {
            if (_running) return string.Format(" (the server is placing the missing camps now, try {0}/{1})", _autoTries, MaxAutoTries);
            if (_failure.Length == 0) return string.Empty;
            string error = _failure.Length > 120 ? _failure.Substring(0, 120) + "..." : _failure;
            if (_autoTries >= MaxAutoTries) return string.Format(" (the search stopped on an error {0} times and gave up: {1})", _autoTries, error);
            // Whole minutes until the next automatic try, rounded up and at least 1; with 130 s
            // left, this gives 3.
            int minutes = Math.Max(1, (int)Math.Ceiling((_autoNext - Time.realtimeSinceStartup) / 60f));
            return string.Format(" (the search stopped on an error: {0}; try {1}/{2}, the next in about {3} min)", error, _autoTries, MaxAutoTries, minutes);
        }

        /// <summary>
        /// Stable hashes of the prefab object's name and of the prefab name string, without
        /// duplicates, used to match the location value stored on ZDOs to camps.
        /// </summary>
        private static IEnumerable<int> HashesOf(ZoneSystem.ZoneLocation location)
        {
            HashSet<int> hashes = new HashSet<int>();
            // An error while reading m_prefab.name is ignored, and m_prefabName still contributes
            // its hash.
            try
            {
                string name = location.m_prefab.name;
                if (!string.IsNullOrEmpty(name)) hashes.Add(StringExtensionMethods.GetStableHashCode(name));
            }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(location.m_prefabName)) hashes.Add(StringExtensionMethods.GetStableHashCode(location.m_prefabName));
            return hashes;
        }

        // camps that stand in the world but have no entry in the location list are put back where they stand
        private static void Survey(ZoneSystem zones, List<ZoneSystem.ZoneLocation> registered)
        {
            // Finds camps whose objects stand in the world (matched by the location hash stored on
            // ZDOs) but that have no location instance, and registers them at their standing
            // position; AutoForce calls this once per world.
            List<ZoneSystem.ZoneLocation> camps = registered.Where(IsCamp).ToList();
            // Maps each hash to its camp; if two camps share a hash, the later camp keeps it.
            Dictionary<int, ZoneSystem.ZoneLocation> byHash = new Dictionary<int, ZoneSystem.ZoneLocation>();
            foreach (ZoneSystem.ZoneLocation camp in camps)
                foreach (int hash in HashesOf(camp))
                    byHash[hash] = camp;
            Dictionary<ZoneSystem.ZoneLocation, Vector3> standing = new Dictionary<ZoneSystem.ZoneLocation, Vector3>();
            if (byHash.Count > 0)
            {
                System.Collections.IDictionary objects = ObjectsById?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (objects != null)
                {
                    foreach (object value in objects.Values)
                    {
                        if (!(value is ZDO zdo)) continue;
                        int hash;
                        try { hash = zdo.GetInt(ZDOVars.s_location, 0); }
                        catch (Exception) { continue; }
                        // The first matching ZDO fixes the position of its camp; later matches are
                        // ignored.
                        if (hash != 0 && byHash.TryGetValue(hash, out ZoneSystem.ZoneLocation owner) && !standing.ContainsKey(owner)) standing[owner] = zdo.GetPosition();
                    }
                }
            }
            // Counted before restoring, so the summary can tell listed camps from restored ones.
            int listed = camps.Count(location => HasInstance(zones, location.m_prefabName));
            int restored = 0;
            foreach (KeyValuePair<ZoneSystem.ZoneLocation, Vector3> entry in standing)
            {
                if (HasInstance(zones, entry.Key.m_prefabName)) continue;
                Vector2s zone = ZoneSystem.GetZone(entry.Value);
                // m_locationInstances holds one instance per zone, so a camp standing in an
                // occupied zone is left unlisted.
                if (zones.m_locationInstances.ContainsKey(zone))
                {
                    Plugin.Log.LogWarning(string.Format("Camps: {0} stands at {1}, but another location holds that zone; it is not put back into the list.", entry.Key.m_prefabName, entry.Value));
                    continue;
                }
                try { RegisterOne.Invoke(zones, new object[] { entry.Key, entry.Value, true }); }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Camps: " + entry.Key.m_prefabName + " could not be put back into the list: " + exception.GetBaseException().Message);
                    continue;
                }
                // A camp is counted as restored only if its instance now exists.
                if (HasInstance(zones, entry.Key.m_prefabName))
                {
                    restored++;
                    Plugin.Log.LogWarning(string.Format("Camps: {0} stood at {1} with no place in this world's list: put back into the list where it stands (no second camp is made).", entry.Key.m_prefabName, entry.Value));
                }
            }
            if (restored > 0)
            {
                try { SendIcons?.Invoke(zones, new object[] { 0L }); }
                catch (Exception) { }
                try { MultiplayerNetwork.BroadcastTraderLocations(); }
                catch (Exception) { }
                try { ZNet.instance.Save(true, false, false); }
                catch (Exception exception) { Plugin.Log.LogError(string.Format("Could not save the camps put back into the list: {0}", exception)); }
            }
            int sitesHere = registered.Count(location => !IsCamp(location) && HasInstance(zones, location.m_prefabName));
            int sites = registered.Count(location => !IsCamp(location));
            // For example, 5 camps with 3 listed, 1 put back, 4 standing and sites 8/12 give "4/5
            // have a place in the list (3 were listed, 1 put back), 4 stand in the world; Mieteg
            // sites 8/12."
            string summary = string.Format("Camps in this save: {0}/{1} have a place in the list ({2} were listed, {3} put back), {4} stand in the world; Mieteg sites {5}/{6}.", listed + restored, camps.Count, listed, restored, standing.Count, sitesHere, sites);
            Note(summary);
            // Logged as info only when every camp is listed and the site target is met; otherwise
            // it is logged as a warning.
            if (listed + restored == camps.Count && sitesHere >= Math.Min(MinMietegSites, sites)) Plugin.Log.LogInfo(summary);
            else Plugin.Log.LogWarning(summary);
        }

        private static bool IsCamp(ZoneSystem.ZoneLocation location)
        {
            return location.m_prefabName.StartsWith(CampPrefix, StringComparison.Ordinal);
        }

        private static int SiteCount(ZoneSystem zones)
        {
            // Counts site instances in the world, placed or not.
            return zones.m_locationInstances.Values.Count(delegate(ZoneSystem.LocationInstance instance) { return (instance.m_location?.m_prefabName ?? string.Empty).StartsWith("ImmersiveTrader_MietegSite_", StringComparison.Ordinal); });
        }

        // the last resort: every zone of the world, in four passes from strict to relaxed, takes the flattest free place
        private static IEnumerator PlaceAnywhere(ZoneSystem zones, ZoneSystem.ZoneLocation location, Outcome outcome)
        {
            // The target distance is the middle of the location's range, or m_minDistance when
            // m_maxDistance is 0.
            float target = location.m_maxDistance > 0f ? (location.m_minDistance + location.m_maxDistance) * 0.5f : location.m_minDistance;
            // All world zones sorted by how far their centre lies from the target radius, so
            // points near the wanted distance are tried first.
            Vector2s[] order = WorldZones().OrderBy(delegate(Vector2s zone) { return Math.Abs(ZoneSystem.GetZonePos(zone).magnitude - target); }).ToArray();
            // The sort over every zone takes a frame of its own.
            yield return null;
            Dictionary<string, int> rejected = new Dictionary<string, int>(StringComparer.Ordinal);
            int checkedPoints = 0;
            // Pass 0 uses the own biome and excludes base zones. Pass 1 allows any biome (Ashlands
            // only if the location allows it) and excludes base zones. Pass 2 uses the own biome
            // and allows base zones. Pass 3 allows any biome and base zones. Nearby player
            // structures reject a point in every pass.
            for (int pass = 0; pass < 4; pass++)
            {
                bool anyBiome = pass % 2 == 1;
                bool strictBases = pass < 2;
                Vector3 best = default(Vector3);
                float bestRoughness = float.MaxValue;
                int free = 0;
                int points = 0;
                foreach (Vector2s zone in order)
                {
                    if (!TraderCampSpacingPatch.ZoneFree(zones, zone, location)) continue;
                    Vector3 centre = ZoneSystem.GetZonePos(zone);
                    for (int i = 0; i < 5; i++)
                    {
                        if (++points % 512 == 0) yield return null;
                        // Five points per free zone: the centre and the corners at ±12 m; i = 1
                        // gives (+12, +12), 2 gives (+12, −12), 3 gives (−12, +12), and 4 gives
                        // (−12, −12).
                        Vector3 point = i == 0 ? centre : centre + new Vector3(i < 3 ? 12f : -12f, 0f, i % 2 == 1 ? 12f : -12f);
                        checkedPoints++;
                        if (!AcceptAnywhere(zones, location, anyBiome, strictBases, ref point, out float roughness, out string reason))
                        {
                            rejected[reason] = rejected.TryGetValue(reason, out int seen) ? seen + 1 : 1;
                            continue;
                        }
                        free++;
                        // The flattest accepted point of the pass wins; a tie keeps the first
                        // point found.
                        if (roughness < bestRoughness)
                        {
                            bestRoughness = roughness;
                            best = point;
                        }
                    }
                    // The zone walk stops after the zone in which 40 accepted points are reached,
                    // or as soon as the best accepted point is within the location's own slope
                    // limit.
                    if (free >= 40 || (free > 0 && bestRoughness <= location.m_maxTerrainDelta)) break;
                }
                if (free == 0) continue;
                CampTakesPlace.Placing = location;
                // There is no catch here: an exception leaves PlaceAnywhere, and Force logs it and
                // lists the location as still missing.
                try { RegisterOne.Invoke(zones, new object[] { location, best, false }); }
                finally { CampTakesPlace.Placing = null; }
                // If no instance appeared, the next pass is tried.
                if (!HasInstance(zones, location.m_prefabName)) continue;
                outcome.Placed = true;
                outcome.Explored = IsGenerated(zones, ZoneSystem.GetZone(best));
                Plugin.Log.LogInfo(string.Format("Forced {0} at {1} as a last resort ({2}{3}, {4:0} m from the centre, ground span {5:0.#} m, best of {6} free places).", location.m_prefabName, best, anyBiome ? "any biome" : "own biome", strictBases ? "" : ", near a player base", Utils.LengthXZ(best), bestRoughness, free));
                yield break;
            }
            // The six most common rejection reasons, most frequent first, for the error log.
            string reasons = string.Join(", ", rejected.OrderByDescending(delegate(KeyValuePair<string, int> entry) { return entry.Value; }).Take(6).Select(delegate(KeyValuePair<string, int> entry) { return string.Format("{0}={1}", entry.Key, entry.Value); }));
            Note("no free place in the whole world for " + location.m_prefabName);
            Plugin.Log.LogError(string.Format("No free place in the whole world for {0}: {1} points checked in four passes. Rejections: {2}.", location.m_prefabName, checkedPoints, reasons));
        }

        /// <summary>
        /// Zones whose centre lies within 9800 m of the world origin, built on first use and kept
        /// in a static field.
        /// </summary>
        private static Vector2s[] WorldZones()
        {
            if (_worldZones != null) return _worldZones;
            List<Vector2s> zones = new List<Vector2s>();
            // The zone containing (9800, 9800) bounds the square that is scanned before the circle
            // test.
            Vector2s edge = ZoneSystem.GetZone(new Vector3(9800f, 0f, 9800f));
            for (int x = -edge.x; x <= edge.x; x++)
            {
                for (int y = -edge.y; y <= edge.y; y++)
                {
                    Vector2s zone = new Vector2s(x, y);
                    if (ZoneSystem.GetZonePos(zone).magnitude < 9800f) zones.Add(zone);
                }
            }
            return _worldZones = zones.ToArray();
        }

        /// <summary>
        /// A looser test than AcceptForcedPoint: it checks biome, water, lava, shore, gaps to other
        /// locations, player bases and structures. Slope is not a condition; it is returned as
        /// roughness so the caller can rank points.
        /// </summary>
        private static bool AcceptAnywhere(ZoneSystem zones, ZoneSystem.ZoneLocation location, bool anyBiome, bool strictBases, ref Vector3 point, out float roughness, out string reason)
        {
            roughness = 0f;
            reason = "none";
            WorldGenerator generator = WorldGenerator.instance;
            Heightmap.Biome biome = generator.GetBiome(point);
            // Own-biome passes need a biome match; any-biome passes accept every biome except
            // Ashlands when the location's biome mask lacks it.
            if (anyBiome ? biome == Heightmap.Biome.AshLands && ((int)location.m_biome & (int)biome) == 0 : ((int)location.m_biome & (int)biome) == 0) { reason = "biome"; return false; }
            point.y = generator.GetHeight(point.x, point.z);
            float altitude = point.y - zones.m_waterLevel;
            // Water locations need an altitude between −8 and −1 m; all others need at least 2 m
            // above water level.
            if (location.m_snapToWater ? altitude < -8f || altitude > -1f : altitude < 2f) { reason = "water-or-altitude"; return false; }
            if (ZoneSystem.IsLavaPreHeightmap(point, 0.25f) || !AshlandsCampPlacement.Accept(location.m_group, point)) { reason = "lava"; return false; }
            float radius = Mathf.Max(5f, location.m_exteriorRadius);
            if (!location.m_snapToWater)
            {
                // Eight ground samples at 60% of the radius (radius capped at 30 m) reject points
                // near water; a radius of 20 samples at 12 m, and a radius of 50 at 18 m.
                float reach = Mathf.Min(radius, 30f) * 0.6f;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 direction = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                    if (generator.GetHeight(point.x + direction.x * reach, point.z + direction.z * reach) < zones.m_waterLevel + 0.5f) { reason = "shore"; return false; }
                }
            }
            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
            {
                ZoneSystem.ZoneLocation other = instance.m_location;
                if (other == null) continue;
                // A camp ignores instances that TraderCampSpacingPatch.GivesWay lets it overlap.
                if (TraderCampSpacingPatch.IsCamp(location) && TraderCampSpacingPatch.GivesWay(instance)) continue;
                // Mod locations use the gap from TraderCampSpacingPatch; other locations need both
                // exterior radii plus 8 m, with this location's radius at least 5.
                float gap = (other.m_prefabName ?? string.Empty).StartsWith("ImmersiveTrader_", StringComparison.Ordinal) ? TraderCampSpacingPatch.LastResortGap(location, other) : radius + other.m_exteriorRadius + 8f;
                if (Utils.DistanceXZ(instance.m_position, point) < gap) { reason = "other-location"; return false; }
            }
            // Base zones are only excluded in the strict passes, but nearby structures always
            // reject the point.
            if (strictBases && _baseZones.Contains(ZoneSystem.GetZone(point))) { reason = "player-base-zone"; return false; }
            if (NearPlayerStructures(point, Mathf.Max(35f, location.m_exteriorRadius + 12f))) { reason = "player-structure"; return false; }
            roughness = RoughGroundLeveling.Roughness(point, radius);
            return true;
        }

        /// <summary>
        /// Returns true when a player piece, container, ship, player, terrain modification or a ZDO
        /// with an unknown prefab lies within radius of the point on the ground plane. If either
        /// manager is missing, the method also returns true, so placement is refused.
        /// </summary>
        private static bool NearPlayerStructures(Vector3 point, float radius)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return true;
            List<ZDO> nearby = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), nearby, null);
            // Distances are compared squared, so no square root is needed.
            float limit = radius * radius;
            foreach (ZDO zdo in nearby)
            {
                Vector3 position = zdo.GetPosition();
                float dx = position.x - point.x;
                float dz = position.z - point.z;
                if (dx * dx + dz * dz > limit) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null) return true;
                if (prefab.GetComponent<Piece>() != null || prefab.GetComponent<Container>() != null || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Player>() != null || prefab.name.IndexOf("terrain_comp", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Spawns a forced location for a zone root object. It acts only on a server, for a
        /// generated zone not marked as failed, whose instance is an unplaced mod location. The
        /// game's temporary clear-area and spawned-object lists are emptied and passed to
        /// ZoneSystem.PlaceLocations together with the root's heightmap.
        /// </summary>
        internal static void Materialize(ZoneSystem zones, Vector2s zone, GameObject root)
        {
            if (_materializationWorld != zones)
            {
                FailedMaterialization.Clear();
                _materializationWorld = zones;
                _placementSaveQueued = false;
            }
            if (ZNet.instance == null || !ZNet.instance.IsServer() || root == null || !IsGenerated(zones, zone) || FailedMaterialization.Contains(zone)) return;
            if (!zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance instance) || instance.m_placed || !instance.m_location.m_prefabName.StartsWith("ImmersiveTrader_", StringComparison.Ordinal)) return;
            try
            {
                IList clearAreas = ClearAreas.GetValue(zones) as IList;
                List<GameObject> spawned = SpawnedObjects.GetValue(zones) as List<GameObject>;
                Heightmap heightmap = root.GetComponentInChildren<Heightmap>();
                if (clearAreas == null || spawned == null || heightmap == null)
                {
                    Plugin.Log.LogWarning(string.Format("Could not place {0} in zone {1}: the game's zone data was not found (clear areas {2}, spawned list {3}, ground {4}).", instance.m_location.m_prefabName, zone, clearAreas != null, spawned != null, heightmap != null));
                    return;
                }
                // The shared temporary lists are emptied first, so entries from other work do not
                // carry into this placement.
                clearAreas.Clear();
                spawned.Clear();
                PlaceOne.Invoke(zones, new object[] { zone, ZoneSystem.GetZonePos(zone), root.transform, heightmap, clearAreas, ZoneSystem.SpawnMode.Full, spawned });
                // Success is judged by the instance's m_placed flag after the call, not by the
                // call returning.
                if (zones.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance placed) && placed.m_placed)
                {
                    Plugin.Log.LogInfo(string.Format("Materialized forced location {0} in generated zone {1}.", instance.m_location.m_prefabName, zone));
                    // Any number of materializations before the queued save runs share that one
                    // save.
                    if (!_placementSaveQueued)
                    {
                        _placementSaveQueued = true;
                        zones.StartCoroutine(SaveMaterializedLocations(zones));
                    }
                }
                else
                {
                    Plugin.Log.LogWarning(string.Format("Forced location {0} was not marked placed after zone spawn {1}.", instance.m_location.m_prefabName, zone));
                }
            }
            catch (Exception exception)
            {
                // A failed zone is not tried again until the world instance changes.
                FailedMaterialization.Add(zone);
                Plugin.Log.LogError(string.Format("Could not materialize forced location in zone {0}; will not retry blindly: {1}", zone, exception));
            }
        }

        /// <summary>
        /// Waits one frame so that placements in the same frame are saved together, then clears the
        /// flag so a later placement queues a new save.
        /// </summary>
        private static IEnumerator SaveMaterializedLocations(ZoneSystem zones)
        {
            yield return null;
            _placementSaveQueued = false;
            if (ZoneSystem.instance != zones || ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
            try { ZNet.instance.Save(true, false, false); }
            catch (Exception exception) { Plugin.Log.LogError(string.Format("Could not save materialized camps: {0}", exception)); }
        }
    }
}
