/*
 * Postfix on ZoneSystem.HaveLocationInRange that only adds reasons to report a spot as crowded,
 * which rejects it for placement. Register records spacing, biome and footprint per group. Refresh
 * caches every ImmersiveTrader_ instance in Camps and rebuilds only when the instance dictionary
 * or its count changes. Other locations are kept off camp edges, while boss altars need the full
 * group spacing. A camp must clear other trader locations by its spacing or the cross-biome
 * spacing, clear other locations by its footprint edge, and pass the coastal and Ashlands checks.
 * KeepsOut, ZoneFree and LastResortGap share these rules with other placement code.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ImmersiveTrader.Components;
using UnityEngine;

namespace ImmersiveTrader.Patches;

// Keeps trader camps apart from each other and from other locations.
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
internal static class TraderCampSpacingPatch
{
    /// <summary>
    /// Group to minimum distance from other trader locations, never below MinSpacing.
    /// </summary>
    private static readonly Dictionary<string, float> SpacingByGroup = new();
    /// <summary>
    /// Group to biome name; camps of different known biomes use CrossBiomeSpacing.
    /// </summary>
    private static readonly Dictionary<string, string> BiomeByGroup = new();
    /// <summary>
    /// Largest footprint registered under a group, since several camps can share one group.
    /// </summary>
    private static readonly Dictionary<string, float> FootprintByGroup = new();
    // Footprint per camp name.
    private static readonly Dictionary<string, float> FootprintByCamp = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matched by exact name, ignoring case; altars are held at the larger group spacing rather
    /// than a camp's footprint edge.
    /// </summary>
    private static readonly HashSet<string> BossAltars = new(StringComparer.OrdinalIgnoreCase)
    {
        "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen",
        "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation"
    };

    /// <summary>
    /// Floor for every group's spacing and the value used for unknown groups.
    /// </summary>
    private const float MinSpacing = 120f;
    // Spacing between camps of different biomes.
    internal const float CrossBiomeSpacing = 600f;
    // Clear ground added to a camp's footprint.
    internal const float EdgeGap = 30f;
    private const string Prefix = "ImmersiveTrader_";
    internal const string CampPrefix = Prefix + "Location_";

    /// <summary>
    /// Together with _cachedCount, identifies the dictionary Camps was built from; a count of -1
    /// means no valid build.
    /// </summary>
    private static object _cachedFor;
    private static int _cachedCount = -1;
    /// <summary>
    /// Per trader location: position, group spacing, biome (null if unknown) and radius, which is
    /// the footprint edge for camps and the spacing otherwise.
    /// </summary>
    private static readonly List<(Vector3 pos, float spacing, string biome, float radius)> Camps = new();

    internal static void Register(string group, string camp, float exteriorRadius, string biome, float footprint)
    {
        // Example: exterior radius 100 gives 160, while radius 40 gives 100, raised to 120.
        SpacingByGroup[group] = Mathf.Max(MinSpacing, exteriorRadius + 60f);
        BiomeByGroup[group] = biome;
        // Keeps the largest footprint seen for the group, so registering 50 then 35 leaves 50.
        FootprintByGroup[group] = FootprintByGroup.TryGetValue(group, out var seen)
            ? Mathf.Max(seen, footprint) : footprint;
        FootprintByCamp[camp] = footprint;
    }

    /// <summary>
    /// Null or unregistered groups fall back to MinSpacing; BiomeOf returns null for them, which
    /// turns off the cross-biome rule.
    /// </summary>
    private static float SpacingOf(string group) =>
        group != null && SpacingByGroup.TryGetValue(group, out var m) ? m : MinSpacing;
    private static string BiomeOf(string group) =>
        group != null && BiomeByGroup.TryGetValue(group, out var g) ? g : null;

    // Only the prefab name before "(" identifies a location.
    internal static string NameOf(ZoneSystem.ZoneLocation location)
    {
        var prefab = location?.m_prefabName ?? string.Empty;
        var cut = prefab.IndexOf('(');
        // Example: "ImmersiveTrader_Location_X(Clone)" becomes "ImmersiveTrader_Location_X"; a
        // null location yields an empty name.
        return (cut >= 0 ? prefab[..cut] : prefab).Trim();
    }

    internal static bool IsCamp(ZoneSystem.ZoneLocation location) =>
        NameOf(location).StartsWith(CampPrefix, StringComparison.OrdinalIgnoreCase);

    internal static bool IsBossAltar(ZoneSystem.ZoneLocation location) =>
        BossAltars.Contains(NameOf(location));

    /// <summary>
    /// A plain ruin: no interior, not prioritised, unique or iconed, and
    /// neither a trader location nor a boss altar.
    /// </summary>
    internal static bool IsRuin(ZoneSystem.ZoneLocation location)
    {
        if (location == null) return false;
        var name = NameOf(location);
        return name.IndexOf("ruin", StringComparison.OrdinalIgnoreCase) >= 0 &&
               !name.StartsWith(Prefix, StringComparison.Ordinal) &&
               !BossAltars.Contains(name) &&
               location.m_interiorRadius <= 0f && !location.m_prioritized &&
               !location.m_unique && !location.m_iconAlways && !location.m_iconPlaced;
    }

    /// <summary>
    /// Only ruins not yet placed can be displaced; a placed ruin still counts as occupying its
    /// zone.
    /// </summary>
    internal static bool GivesWay(ZoneSystem.LocationInstance instance) =>
        !instance.m_placed && IsRuin(instance.m_location);

    // A camp's footprint plus the gap, or its group spacing when unmeasured.
    internal static float EdgeOf(ZoneSystem.ZoneLocation camp) =>
        FootprintByCamp.TryGetValue(NameOf(camp), out var footprint)
            ? footprint + EdgeGap : SpacingOf(camp.m_group);

    // A zone is free when empty, or when a camp may take an unplaced ruin's zone.
    internal static bool ZoneFree(ZoneSystem zones, Vector2s zone, ZoneSystem.ZoneLocation placing)
    {
        if (!zones.m_locationInstances.TryGetValue(zone, out var instance)) return true;
        return IsCamp(placing) && GivesWay(instance);
    }

    /// <summary>
    /// Setting the count to -1 forces the next Refresh to rebuild, because no dictionary has a
    /// negative count.
    /// </summary>
    internal static void Forget() => _cachedCount = -1;

    private static void Refresh(Dictionary<Vector2s, ZoneSystem.LocationInstance> instances)
    {
        // Skips the rebuild when both the dictionary reference and its count match the last build.
        if (instances.Count == _cachedCount && ReferenceEquals(instances, _cachedFor)) return;
        Camps.Clear();
        foreach (var instance in instances.Values)
        {
            var location = instance.m_location;
            // Any location with the mod prefix is cached, not only camps.
            if ((location?.m_prefabName ?? string.Empty).StartsWith(Prefix, StringComparison.Ordinal))
            {
                var spacing = SpacingOf(location.m_group);
                // Camps get their footprint edge as radius; other trader locations use their group
                // spacing for both values.
                Camps.Add((instance.m_position, spacing, BiomeOf(location.m_group),
                    IsCamp(location) ? EdgeOf(location) : spacing));
            }
        }
        _cachedCount = instances.Count;
        _cachedFor = instances;
    }

    /// <summary>
    /// Reports whether p is too close to any cached trader location. A boss altar is measured
    /// against each entry's spacing, while anything else uses the entry's radius. With no zone
    /// system or no trader locations, it returns false.
    /// </summary>
    internal static bool KeepsOut(Vector3 p, ZoneSystem.ZoneLocation asking)
    {
        var instances = ZoneSystem.instance != null ? ZoneSystem.instance.m_locationInstances : null;
        if (instances == null) return false;
        Refresh(instances);
        if (Camps.Count == 0) return false;
        var asker = IsBossAltar(asking);
        foreach (var (pos, spacing, _, edge) in Camps)
            if (Utils.DistanceXZ(pos, p) < (asker ? spacing : edge)) return true;
        return false;
    }

    // Gap between two locations when nothing else fits: starters and camps of
    // different biomes keep the cross-biome spacing.
    internal static float LastResortGap(ZoneSystem.ZoneLocation placing, ZoneSystem.ZoneLocation other)
    {
        // Pairs that include a non-camp always get 300.
        if (!IsCamp(placing) || !IsCamp(other)) return 300f;
        // Two starter camps keep 600 whatever their biomes.
        if (TraderPlacementCheck.IsStarter(placing) && TraderPlacementCheck.IsStarter(other)) return CrossBiomeSpacing;
        var mine = BiomeOf(placing.m_group);
        var theirs = BiomeOf(other.m_group);
        // An unknown biome on either side counts as the same biome and gives 300.
        return mine != null && theirs != null && mine != theirs ? CrossBiomeSpacing : 300f;
    }

    private static void Postfix(ZoneSystem __instance, string group, Vector3 p, ref bool __result)
    {
        var instances = __instance.m_locationInstances;
        // An already-true result is never changed, so this patch can only reject more spots, never
        // fewer.
        if (__result || instances == null) return;

        var camp = group != null && group.StartsWith(Prefix, StringComparison.Ordinal);
        // A camp spot that CoastalCampPlacement rejects is reported as crowded before any distance
        // check.
        if (camp && !CoastalCampPlacement.Accept(group, p, __instance.m_waterLevel))
        {
            __result = true;
            return;
        }

        Refresh(instances);
        if (!camp)
        {
            // The asking location comes from CampGeneration.Asking; a boss altar must clear each
            // entry's group spacing, any other location only its radius.
            var altar = IsBossAltar(CampGeneration.Asking);
            foreach (var (pos, spacing, _, campEdge) in Camps)
                if (Utils.DistanceXZ(pos, p) < (altar ? spacing : campEdge))
                { __result = true; return; }
            return;
        }

        var mine = SpacingOf(group);
        var biome = BiomeOf(group);
        foreach (var (pos, spacing, theirs, _) in Camps)
        {
            // Example: own spacing 160 next to a camp of another known biome needs 600; same or
            // unknown biome needs 160.
            var gap = biome != null && theirs != null && theirs != biome
                ? Mathf.Max(mine, CrossBiomeSpacing) : mine;
            if (Utils.DistanceXZ(pos, p) < gap) { __result = true; return; }
        }

        // A camp also keeps its own footprint plus a gap from every other
        // location; unplaced plain ruins give way.
        var measured = FootprintByGroup.TryGetValue(group, out var footprint);
        // Example: footprint 45 gives an edge of 75; an unmeasured group falls back to its
        // spacing.
        var edge = measured ? footprint + EdgeGap : mine;
        foreach (var other in instances.Values)
        {
            var location = other.m_location;
            var name = location?.m_prefabName ?? string.Empty;
            // Unnamed instances and trader locations are skipped, since the Camps loop above
            // already checked trader locations.
            if (name.Length == 0 || name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            // Unplaced plain ruins give way only when the group has a measured footprint.
            if (measured && GivesWay(other)) continue;
            // Boss altars must be at least the group spacing away; other locations at least the
            // footprint edge.
            if (Utils.DistanceXZ(other.m_position, p) <
                    (IsBossAltar(location) ? mine : edge))
                { __result = true; return; }
        }

        // Runs last, so the Ashlands check only sees spots that passed every distance rule.
        if (!AshlandsCampPlacement.Accept(group, p)) __result = true;
    }
}
