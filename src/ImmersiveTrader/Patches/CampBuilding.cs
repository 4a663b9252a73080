/*
 * Camps built by this mod are no-build zones, and this code lets people build, level and remove
 * pieces there in two cases: a world-wide global key toggled by Set, or places where CampEditor
 * allows editing. The IsInsideNoBuildLocation postfix drops the camp's answer only when no other
 * no-build location covers the point. The two Player prefixes divert placing and removing to
 * CampEditor for the local player. During world generation, CampGeneration wraps each location
 * search so that Asking names the location being placed; CampKeepOut and CampTakesPlace read it to
 * keep other locations off a camp and to clear space when a camp registers. ContractExpiryPatch
 * runs ContractExpiry.Check each frame for the local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader.Patches
{
    /// <summary>
    /// The trader camps are NoBuild zones. One global key, saved with the world
    /// and toggled by command, opens them to building for everybody.
    /// </summary>
    internal static class CampBuilding
    {
        /// <summary>
        /// Stored as a ZoneSystem global key, so it is saved with the world and is the same for
        /// every player.
        /// </summary>
        internal const string Key = "it_camp_build";

        /// <summary>
        /// False until a world is loaded (no ZoneSystem), so camps stay no-build outside a world.
        /// </summary>
        internal static bool Allowed => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Key);

        /// <summary>
        /// Matches by game object name prefix with an ordinal, case-sensitive compare.
        /// </summary>
        internal static bool IsCamp(Location location)
            => location.gameObject.name.StartsWith("ImmersiveTrader_", StringComparison.Ordinal);

        /// <summary>
        /// If reflection finds no such field, Locations is null and OtherNoBuildZone always answers
        /// false.
        /// </summary>
        private static readonly FieldInfo Locations =
            AccessTools.Field(typeof(Location), "s_allLocations");

        /// <summary>
        /// A dungeon or another location that happens to sit inside a camp's
        /// keep-out is still told apart by its own NoBuild answer.
        /// </summary>
        internal static bool OtherNoBuildZone(Vector3 point)
        {
            // Taken as the non-generic IEnumerable so the loop works whatever element type the
            // list holds.
            var all = Locations?.GetValue(null) as System.Collections.IEnumerable;
            if (all == null) return false;
            foreach (var item in all)
            {
                // Entries that are not a Location, and locations without m_noBuild, are skipped.
                if (!(item is Location location) || !location.m_noBuild) continue;
                // Camps are excluded, so a camp's own zone never counts. The first other no-build
                // location that contains the point ends the scan.
                if (location.IsInside(point, 0f, true) && !IsCamp(location)) return true;
            }
            return false;
        }

        /// <summary>
        /// "on" sets the key, "off" removes it, and any other word only reports the current state.
        /// </summary>
        internal static string Set(string what)
        {
            if (ZoneSystem.instance == null) return "Enter a world first.";
            // Lowercased with the invariant culture, so "ON" and "Off" are accepted.
            what = what.ToLowerInvariant();
            switch (what)
            {
                case "on": ZoneSystem.instance.SetGlobalKey(Key); break;
                case "off": ZoneSystem.instance.RemoveGlobalKey(Key); break;
                // Changes nothing and returns the current state with the usage hint.
                default: return "Building in the trader camps is " + (Allowed ? "ALLOWED" : "not allowed") + " (it camps build on | off).";
            }
            return what == "on"
                ? "Everybody may now build, level and take down pieces inside the trader camps (saved with the world; it takes a moment to reach the players). 'it camps build off' closes it again."
                : "The trader camps are closed to building again.";
        }
    }

    /// <summary>
    /// With the key on, or where the camp editor may edit, a camp no longer
    /// counts as a no-build zone -- unless another no-build location also
    /// covers the point.
    /// </summary>
    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    internal static class CampBuildPatch
    {
        /// <summary>
        /// Only ever turns true into false, so it can never make a point no-build. For example, a
        /// point inside both a camp and a dungeon stays no-build, because OtherNoBuildZone finds
        /// the dungeon.
        /// </summary>
        private static void Postfix(Vector3 point, ref bool __result)
        {
            // Short-circuiting means the scan over every location only runs when the point was
            // no-build and building is permitted there.
            if (__result && (CampBuilding.Allowed || CampEditor.CanEditAt(point)) &&
                !CampBuilding.OtherNoBuildZone(point))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// For the local player, when CampEditor.RemoveAimed reports true, the game's removal is
    /// skipped and counted as a success. In every other case the original method runs.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class CampEditorRemovePatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !CampEditor.RemoveAimed()) return true;
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Inside an area CampEditor may edit, a valid placement becomes a layout entry through
    /// CampEditor.Add. No real piece is placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class CampEditorPlacePatch
    {
        private static readonly MethodInfo UpdateGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");

        /// <summary>
        /// The three leading underscores make Harmony inject the private m_placementGhost field of
        /// the player.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, GameObject ___m_placementGhost, ref bool __result)
        {
            // Normal placement goes ahead for other players, when the editor is inactive, when
            // there is no ghost, or when the ghost is outside the editable area.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !CampEditor.Active ||
                ___m_placementGhost == null || !CampEditor.CanEditAt(___m_placementGhost.transform.position)) return true;
            // The ghost is refreshed first so GetPlacementStatus describes its current position.
            UpdateGhost.Invoke(__instance, new object[] { true });
            if (__instance.GetPlacementStatus() == Player.PlacementStatus.Valid)
            {
                var placed = ___m_placementGhost.transform;
                // Uses the piece's game object name and the ghost's pose. A false return only
                // shows the message.
                if (!CampEditor.Add(piece.gameObject.name, placed.position, placed.rotation))
                    __instance.Message(MessageHud.MessageType.Center, Tr.T("This prefab cannot be added to a camp layout."));
            }
            // Set to false and skips the original, even after a successful Add.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Tracks which location the world generator is placing right now. When a
    /// starter camp finds no spot while another starter camp already stands,
    /// its search is run again with the spacing from similar locations lowered
    /// in 100 m steps, down to 600 m.
    /// </summary>
    [HarmonyPatch]
    internal static class CampGeneration
    {
        /// <summary>
        /// Location being searched and the ZoneSystem running the search. Both are set when the
        /// wrapper starts enumerating and cleared when it ends.
        /// </summary>
        private static ZoneSystem.ZoneLocation _current;
        private static ZoneSystem _world;
        /// <summary>
        /// True only while Follow re-invokes the search, so Postfix does not wrap the retry a
        /// second time.
        /// </summary>
        private static bool _again;

        /// <summary>
        /// Resolved by parameter types. When it is missing, Prepare returns false and Harmony skips
        /// this patch class.
        /// </summary>
        private static readonly MethodInfo Search = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
            new Type[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });

        private static bool Prepare() => Search != null;
        private static MethodBase TargetMethod() => Search;

        /// <summary>The location whose spot is being worked out right now, or null.</summary>
        internal static ZoneSystem.ZoneLocation Asking =>
            _current != null && _world != null && ZoneSystem.instance == _world && !_world.LocationsGenerated ? _current : null;

        /// <summary>
        /// Wraps the returned enumerator. Retries, null results and null locations pass through
        /// unchanged.
        /// </summary>
        private static void Postfix(ZoneSystem __instance, ZoneSystem.ZoneLocation location,
            Stopwatch timeSliceStopwatch, ref IEnumerator __result)
        {
            if (_again || __result == null || location == null) return;
            __result = Follow(__instance, location, timeSliceStopwatch, __result);
        }

        /// <summary>
        /// The body of an iterator runs lazily, so _current and _world are set on the first
        /// MoveNext, not when Follow is called. The original search is stepped to its end and each
        /// step is yielded, which keeps the generator's time slicing.
        /// </summary>
        private static IEnumerator Follow(ZoneSystem zones, ZoneSystem.ZoneLocation location,
            Stopwatch watch, IEnumerator first)
        {
            _current = location;
            _world = zones;
            try
            {
                while (first.MoveNext()) yield return first.Current;

                if (!TraderPlacementCheck.IsStarter(location)) yield break;
                // A retry only happens for a starter that failed to stand while a different
                // starter already stands.
                if (Stands(zones, location) || !OtherStarterStands(zones, location)) yield break;

                // The outer finally restores the full spacing even if enumeration throws or is
                // disposed early.
                var full = location.m_minDistanceFromSimilar;
                try
                {
                    // Starting from 1000 m, the tries are 900, 800, 700 and 600 m. The 599.5 bound
                    // lets 600 pass despite float drift. Starting from 650 m, the first value is
                    // 550, so there is no retry at all.
                    for (var apart = full - 100f; apart >= 599.5f; apart -= 100f)
                    {
                        location.m_minDistanceFromSimilar = apart;
                        // The Invoke call only creates the enumerator, and the Postfix sees _again
                        // set and returns it unwrapped. The flag is cleared in finally even if
                        // Invoke throws.
                        _again = true;
                        IEnumerator later;
                        try { later = (IEnumerator)Search.Invoke(zones, new object[] { location, watch, new ZPackage() }); }
                        finally { _again = false; }
                        while (later.MoveNext()) yield return later.Current;
                        // Stops at the first spacing that yields a placement. Otherwise the next,
                        // smaller spacing is tried.
                        if (Stands(zones, location))
                        {
                            Plugin.Log.LogInfo(string.Format(
                                "Camps: {0} found no place {1:0} m from the other starter camp; placed {2:0} m or more from it.",
                                location.m_prefabName, full, apart));
                            break;
                        }
                    }
                }
                finally { location.m_minDistanceFromSimilar = full; }
            }
            finally
            {
                // Clears the shared state only if it still points at this location.
                if (ReferenceEquals(_current, location)) { _current = null; _world = null; }
            }
        }

        /// <summary>
        /// A location counts as standing when any instance uses the same ZoneLocation object or the
        /// same prefab name.
        /// </summary>
        private static bool Stands(ZoneSystem zones, ZoneSystem.ZoneLocation location)
        {
            foreach (var placed in zones.m_locationInstances.Values)
                if (ReferenceEquals(placed.m_location, location) ||
                    string.Equals(placed.m_location?.m_prefabName, location.m_prefabName, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// True for any starter instance whose prefab name differs from this one.
        /// </summary>
        private static bool OtherStarterStands(ZoneSystem zones, ZoneSystem.ZoneLocation location)
        {
            foreach (var placed in zones.m_locationInstances.Values)
            {
                var other = placed.m_location;
                if (other != null && TraderPlacementCheck.IsStarter(other) &&
                    !string.Equals(other.m_prefabName, location.m_prefabName, StringComparison.Ordinal)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// While a location other than a trader camp is being placed, any spot that
    /// a camp keeps out is reported as far too steep, so the generator does not
    /// put it there.
    /// </summary>
    [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetTerrainDelta))]
    internal static class CampKeepOut
    {
        /// <summary>
        /// While another location is being searched, a point a camp keeps out returns a delta of
        /// 999999, which reads as impossibly steep terrain.
        /// </summary>
        private static void Postfix(Vector3 center, ref float delta)
        {
            // Asking is null outside generation, so ordinary terrain queries are untouched.
            var camp = CampGeneration.Asking;
            // Camps themselves are never kept out. A null prefab name counts as empty.
            if (camp == null || (camp.m_prefabName ?? string.Empty).StartsWith("ImmersiveTrader_", StringComparison.Ordinal)) return;
            if (TraderCampSpacingPatch.KeepsOut(center, camp)) delta = 999999f;
        }
    }

    /// <summary>
    /// When a camp is registered during generation, location instances that
    /// give way and lie in its zone or inside its clearing edge are taken off
    /// the list, so the camp gets a clean courtyard.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RegisterLocation))]
    internal static class CampTakesPlace
    {
        /// <summary>
        /// A camp is handled when it equals Placing or is the location currently being searched.
        /// </summary>
        internal static ZoneSystem.ZoneLocation Placing;

        private static void Prefix(ZoneSystem __instance, ZoneSystem.ZoneLocation location, Vector3 pos, bool generated)
        {
            // Skips locations already generated and everything that is not a camp.
            if (generated || location == null || !TraderCampSpacingPatch.IsCamp(location)) return;
            if (!ReferenceEquals(Placing, location) && !ReferenceEquals(CampGeneration.Asking, location)) return;

            var clearing = TraderCampSpacingPatch.EdgeOf(location);
            var inZone = ZoneSystem.GetZone(pos);
            // Matches are collected first and removed afterwards, because removing from the
            // dictionary while enumerating it would throw.
            List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>> nearby = null;
            foreach (var pair in __instance.m_locationInstances)
            {
                if (!TraderCampSpacingPatch.GivesWay(pair.Value)) continue;
                // An instance is taken when it is in the camp's zone or closer than the clearing
                // edge. With a clearing of 40 m, an instance in another zone 30 m away is taken
                // and one 50 m away is kept.
                if (!pair.Key.Equals(inZone) && Utils.DistanceXZ(pair.Value.m_position, pos) >= clearing) continue;
                (nearby ??= new List<KeyValuePair<Vector2s, ZoneSystem.LocationInstance>>()).Add(pair);
            }
            // With nothing to remove, nothing is logged.
            if (nearby == null) return;

            var names = new List<string>();
            foreach (var pair in nearby)
            {
                var ruin = pair.Value;
                __instance.m_locationInstances.Remove(pair.Key);

                // Purge every cache RegisterLocation() would have populated, not
                // just m_locationInstances, so a later group/max-group roll can't
                // hand the generator the very instance just torn out.
                foreach (var cache in __instance.m_locationIDCache.Values)
                    cache.RemoveAll(one => ReferenceEquals(one.m_location, ruin.m_location) && one.m_position == ruin.m_position);
                foreach (var cache in __instance.m_locationGroupCache.Values)
                    cache.RemoveAll(one => ReferenceEquals(one.m_location, ruin.m_location) && one.m_position == ruin.m_position);
                foreach (var cache in __instance.m_locationMaxGroupCache.Values)
                    cache.RemoveAll(one => ReferenceEquals(one.m_location, ruin.m_location) && one.m_position == ruin.m_position);
                names.Add(string.Format("{0} ({1:0} m)", ruin.m_location.m_prefabName, Utils.DistanceXZ(ruin.m_position, pos)));
            }
            Plugin.Log.LogInfo(string.Format(
                "Camps: {0} takes its place at {1:0}, {2:0}; ruins without a dungeon that were not built yet left the list: {3}.",
                location.m_prefabName, pos.x, pos.z, string.Join(", ", names)));
        }

        /// <summary>
        /// Runs after every RegisterLocation call, including non-camp ones and the early returns
        /// above.
        /// </summary>
        private static void Postfix() => TraderCampSpacingPatch.Forget();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class ContractExpiryPatch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player. A failing check is logged through LogLimit under one key
            // instead of breaking Player.Update.
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            try { ContractExpiry.Check(__instance); }
            catch (System.Exception exception) { ObriNia.LogLimit.Warn(Plugin.Log, "contract.expiry", "Contract expiry check failed: " + exception.Message); }
        }
    }
}
