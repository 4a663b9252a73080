using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Patches;

namespace ImmersiveTrader
{
    /// <summary>
    /// The placing rules of the trader camps as they stand in the world: the starter camps (the Meadows traders,
    /// where a new player begins), the spacing between camps, no camp on lava and none in the water but the
    /// water camp.
    /// </summary>
    internal static class TraderPlacementCheck
    {
        internal static bool IsStarter(ZoneSystem.ZoneLocation location)
        {
            if (!TraderCampSpacingPatch.IsCamp(location)) return false;
            string id = TraderCampSpacingPatch.NameOf(location).Substring(TraderCampSpacingPatch.CampPrefix.Length);
            var trader = TraderRegistry.Traders.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            return trader != null && !trader.IsLegendary && trader.BiomeTier == 0;
        }

        /// <summary>One line a placed camp ("OK ..."), and VIOLATION / LAVA CAMP / WET CAMP lines for broken rules.</summary>
        internal static IEnumerable<string> Report()
        {
            var zones = ZoneSystem.instance;
            if (zones == null) yield break;
            var camps = zones.m_locationInstances.Values.Where(i => TraderCampSpacingPatch.IsCamp(i.m_location)).ToList();
            for (int a = 0; a < camps.Count; a++)
            {
                var camp = camps[a];
                string name = TraderCampSpacingPatch.NameOf(camp.m_location);
                for (int b = a + 1; b < camps.Count; b++)
                {
                    var other = camps[b];
                    float apart = Utils.DistanceXZ(camp.m_position, other.m_position);
                    bool across = camp.m_location.m_biome != other.m_location.m_biome || IsStarter(camp.m_location) && IsStarter(other.m_location);
                    float need = across ? TraderCampSpacingPatch.CrossBiomeSpacing : 120f;
                    if (apart < need) yield return $"VIOLATION {name} and {TraderCampSpacingPatch.NameOf(other.m_location)} are {apart:0} m apart (at least {need:0} m)";
                }
                if (ZoneSystem.IsLavaPreHeightmap(camp.m_position, 0.25f)) yield return $"LAVA CAMP {name} at {camp.m_position.x:0}, {camp.m_position.z:0}";
                else if (!camp.m_location.m_snapToWater && WorldGenerator.instance != null
                         && WorldGenerator.instance.GetHeight(camp.m_position.x, camp.m_position.z) < zones.m_waterLevel)
                    yield return $"WET CAMP {name} at {camp.m_position.x:0}, {camp.m_position.z:0}";
                else yield return $"OK {name} at {camp.m_position.x:0}, {camp.m_position.z:0}";
            }
        }
    }
}
