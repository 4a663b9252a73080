using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Reflection bridge to Path of Valheiman's experience grant. The plugin is looked up by its
    /// GUID, and its public API types are resolved at run time, so nothing here depends on it
    /// being installed. When it is missing or its interface cannot be read, the callers fall back
    /// to paying skill levels.
    /// </summary>
    internal static class PovXp
    {
        internal const string Guid = "prirazo.pathofvalheiman";

        private static bool resolved;
        private static MethodInfo treeXp;
        private static PropertyInfo frozen;
        private static PropertyInfo xpToNext;
        private static object kills;
        private static object travel;

        private static void Resolve()
        {
            if (resolved)
            {
                return;
            }
            // The lookup runs once; any failure below leaves treeXp null and Active stays false
            // for the rest of the session.
            resolved = true;

            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null)
                {
                    return;
                }
                Assembly assembly = info.Instance.GetType().Assembly;

                Type pov = assembly.GetType("Valheiman.Api.Pov");
                Type grant = assembly.GetType("Valheiman.Api.Grant");
                Type xpKind = assembly.GetType("Valheiman.Api.XpKind");
                Type skillFreeze = assembly.GetType("Valheiman.Api.SkillFreeze");
                Type progression = assembly.GetType("Valheiman.Api.Progression");
                if (pov == null || grant == null || xpKind == null || skillFreeze == null || progression == null)
                {
                    return;
                }

                MethodInfo hasGrant = pov.GetMethod("Has", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                // The plugin is asked whether it offers "grant" before any of that type's methods
                // are looked up.
                if (hasGrant == null || !(bool)hasGrant.Invoke(null, new object[] { "grant" }))
                {
                    return;
                }

                MethodInfo tree = grant.GetMethod("TreeXp", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(float), xpKind, typeof(string) }, null);
                PropertyInfo isFrozen = skillFreeze.GetProperty("Frozen", BindingFlags.Public | BindingFlags.Static);
                PropertyInfo toNext = progression.GetProperty("XpToNextLevel", BindingFlags.Public | BindingFlags.Static);
                if (tree == null || isFrozen == null || toNext == null)
                {
                    return;
                }

                // Enum.Parse throws when a name is missing, which the catch turns into the
                // skill-level fallback.
                kills = Enum.Parse(xpKind, "Kills");
                travel = Enum.Parse(xpKind, "Travel");
                frozen = isFrozen;
                xpToNext = toNext;
                treeXp = tree;
            }
            catch (Exception e)
            {
                // Cleared so that a half-finished lookup never counts as available.
                treeXp = null;
                Plugin.Log.LogWarning("Path of Valheiman: its experience interface could not be read, the contracts pay skill levels: " + e.Message);
            }
        }

        /// <summary>True when the trading's rewards go into Path of Valheiman's tree right now.</summary>
        internal static bool Active
        {
            get
            {
                Resolve();
                if (treeXp == null || frozen == null)
                {
                    return false;
                }
                try
                {
                    // Experience goes to the tree only while the skill freeze is on; any failure
                    // to read it counts as off.
                    return (bool)frozen.GetValue(null);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The set percentage of one level, paid through its tree, capped at 5000 experience.
        /// Returns the experience actually granted, 0 when nothing was granted.
        /// </summary>
        internal static float Pay(float percentOfLevel, bool travelling, string source)
        {
            if (percentOfLevel <= 0 || !Active)
            {
                return 0;
            }

            try
            {
                // For example, 1200 experience to the next level at 25 % pays 300; a level needing
                // 40000 at 25 % is capped at 5000.
                float amount = Mathf.Min(Convert.ToSingle(xpToNext.GetValue(null)) * percentOfLevel / 100f, 5000f);
                if (amount <= 0)
                {
                    return 0;
                }
                bool granted = (bool)treeXp.Invoke(null, new[] { (object)amount, travelling ? travel : kills, (object)source });
                // When the grant reports failure, 0 is returned so the caller can pay another way.
                return granted ? amount : 0;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Path of Valheiman: the experience could not be paid: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// The contract percentage for one of this mod's traders: the regular ones share one set,
        /// the legendary ones share another.
        /// </summary>
        internal static float ContractPercent(string traderId)
        {
            if (TraderRegistry.Traders.Any(x => x.Id == traderId && x.IsLegendary))
            {
                return Plugin.LegendaryContractLevelPercent.Value;
            }
            return Plugin.ContractLevelPercent.Value;
        }

        /// <summary>One cargo delivery: the reputation points scaled by the route.</summary>
        internal static float CargoPercent(int reputationPoints, float routeMetres)
        {
            // Reputation points times the route's distance multiplier times the configured percent
            // per point.
            return reputationPoints
                * RewardScaling.GetDistanceMultiplier(routeMetres)
                * Plugin.CargoPercentPerPoint.Value;
        }

        /// <summary>The words next to a trader's name in every offering of that trader.</summary>
        internal static string RewardText(string traderId)
        {
            return Tr.F("{0:0.#} % of a level in XP", ContractPercent(traderId));
        }
    }
}
