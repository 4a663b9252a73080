/*
 * Appends a world-state section to the report. When a world is loaded on the server, it counts the
 * explored zones and sorts the world's location instances by prefab name; a client gets only the
 * world id and a note. The camp search's note and log lines are then added in every case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;

namespace ImmersiveTrader
{
    /// <summary>
    /// The state of our part of the world - how many of the world's locations are ours, how
    /// many zones were explored, and what the last search for missing camps found - for the
    /// report.
    /// </summary>
    internal static class ReportWorld
    {
        private const string OurPrefix = "ImmersiveTrader";

        internal static void Report(StringBuilder sb)
        {
            sb.AppendLine("--- World (Immersive Trader) ---");
            var zone = ZoneSystem.instance;
            if (ZNet.instance == null || zone == null)
            {
                sb.AppendLine("No world is loaded.");
            }
            else
            {
                sb.AppendLine("World id: " + ZNet.instance.GetWorldUID());
                // Zone and location counts are only taken where this instance is the server.
                if (!ZNet.instance.IsServer())
                {
                    sb.AppendLine("Locations and explored zones: held by the server (this is a client).");
                }
                else
                {
                    sb.AppendLine("Locations still being generated: " + (zone.LocationsGenerated ? "no" : "yes"));
                    // The zone set is read by reflection, so if the field is absent or not
                    // enumerable the count prints as "?".
                    var zones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones")?.GetValue(zone) as System.Collections.IEnumerable;
                    sb.AppendLine("Explored zones: " + (zones == null ? "?" : zones.Cast<object>().Count().ToString()));
                    // An instance with no location, or a null prefab name, becomes an empty name
                    // and is counted as unnamed.
                    var names = zone.m_locationInstances.Values.Select(i => i.m_location?.m_prefabName ?? "").ToList();
                    var ours = names.Count(n => n.StartsWith(OurPrefix, System.StringComparison.Ordinal));
                    var unnamed = names.Count(n => n.Length == 0);
                    // An empty name never starts with the prefix, so no name is counted twice: 10
                    // names with 3 ours and 2 empty leave 5 others.
                    sb.AppendLine($"Locations in the world's list: {names.Count} (ours {ours}, the game's and other mods' {names.Count - ours - unnamed}, without a name {unnamed})");
                }
            }
            // This part runs whether or not a world is loaded.
            sb.AppendLine("Search for missing camps:" + ExistingWorldCampGeneration.SearchNote());
            var searched = ExistingWorldCampGeneration.SearchLog();
            if (searched.Count == 0)
            {
                sb.AppendLine("  (nothing was searched for or surveyed in this session)");
            }
            foreach (var line in searched)
            {
                sb.AppendLine("  " + line);
            }
            sb.AppendLine();
        }
    }
}
