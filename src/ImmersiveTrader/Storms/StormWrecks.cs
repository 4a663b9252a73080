using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImmersiveTrader.Storms
{
    /// <summary>
    /// What a storm leaves behind: wreck pieces of the game's own, spawned for the time of a visit.
    /// </summary>
    internal static class StormWrecks
    {
        /// <summary>The game's wreck prefabs used by the storms.</summary>
        internal static readonly string[] Real =
        {
            "shipwreck_karve_bottomboards", "shipwreck_karve_bow", "shipwreck_karve_dragonhead", "shipwreck_karve_stern",
            "shipwreck_karve_sternpost", "shipwreck_vikingship_front", "shipwreck_vikingship_frontpiece",
            "shipwreck_vikingship_mast1", "shipwreck_vikingship_rear", "frozenship", "frozenship02", "frozenship03"
        };

        /// <summary>
        /// Frozen wrecks are told apart by the name prefix, case ignored.
        /// </summary>
        internal static bool Wintry(string name)
        {
            return name.StartsWith("frozenship", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The wreck pieces that exist in this install; empty: the storms have no wrecks.</summary>
        internal static List<string> Pool()
        {
            // With no ZNetScene the pool is empty, which Wrecks treats as no wreck pieces.
            ZNetScene zns = ZNetScene.instance;
            List<string> pool = new List<string>();
            foreach (string id in Real)
            {
                if (zns != null && zns.GetPrefab(id) != null)
                {
                    pool.Add(id);
                }
            }

            return pool;
        }
    }
}
