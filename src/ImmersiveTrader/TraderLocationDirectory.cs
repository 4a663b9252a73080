/*
 * Resolves trader ids to world positions, with lookups that ignore case. FromWorld scans the zone
 * system's location instances for prefab names containing the location prefix. The server-supplied
 * map fills only the ids that the world scan lacks, both in TryGet and in Known.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class TraderLocationDirectory
    {
        /// <summary>
        /// SetFromServer replaces the whole map, after which the comparer of the supplied
        /// dictionary governs lookups.
        /// </summary>
        private static Dictionary<string, Vector3> _fromServer = new(StringComparer.OrdinalIgnoreCase);

        internal static void SetFromServer(Dictionary<string, Vector3> camps) => _fromServer = camps;

        internal static Dictionary<string, Vector3> FromWorld()
        {
            var map = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
            if (ZoneSystem.instance == null) return map;
            const string pre = "ImmersiveTrader_Location_";
            foreach (ZoneSystem.LocationInstance li in ZoneSystem.instance.m_locationInstances.Values)
            {
                string prefab = li.m_location?.m_prefabName ?? string.Empty;
                int ix = prefab.IndexOf(pre, StringComparison.OrdinalIgnoreCase);
                if (ix < 0) continue;
                // A prefab named "ImmersiveTrader_Location_Smith(Clone)" yields id "Smith".
                string id = prefab.Substring(ix + pre.Length);
                int paren = id.IndexOf('(');
                if (paren >= 0) id = id.Substring(0, paren);
                // When two instances share an id, the one enumerated last keeps its position.
                map[id.Trim()] = li.m_position;
            }

            return map;
        }

        internal static bool TryGet(string traderId, out Vector3 position)
        {
            // Each call rebuilds the world map, and a world entry takes precedence over the
            // server's.
            if (FromWorld().TryGetValue(traderId, out position)) return true;
            return _fromServer.TryGetValue(traderId, out position);
        }

        internal static bool HasServerList => _fromServer.Count > 0;

        internal static Dictionary<string, Vector3> Known()
        {
            Dictionary<string, Vector3> merged = FromWorld();
            foreach (KeyValuePair<string, Vector3> kv in _fromServer)
                if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
            return merged;
        }
    }
}
