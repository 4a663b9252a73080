using System;
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// On the server, looks over the trader camps of the world every minute: which are placed, and whether each
    /// loaded trader stands free at his camp (<see cref="TraderSpotGuard"/> frees a stuck one). Its first pass tells
    /// the content check the world is ready.
    /// </summary>
    internal static class CampWatchdog
    {
        private const float Every = 60f;
        private static float _next;
        private static List<string> _problems = new List<string>();
        internal static bool FirstPassDone { get; private set; }

        internal static void Tick()
        {
            if (Time.time < _next || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated) return;
            _next = Time.time + Every;
            try { RunNow(); } catch (Exception e) { Plugin.Log.LogWarning("Camp watchdog: " + e.Message); }
        }

        private static IEnumerable<TraderDefinition> Camps => TraderRegistry.Traders.Where(t => !t.IsLegendary);

        private static Vector3? Placed(string traderId)
        {
            if (ZoneSystem.instance == null) return null;
            string name = CampLocations.LocationPrefix + traderId;
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
                if (string.Equals(instance.m_location?.m_prefabName, name, StringComparison.OrdinalIgnoreCase)) return instance.m_position;
            return null;
        }

        /// <summary>One pass: the camps' places and their loaded traders. Returns what it changed ("" when nothing).</summary>
        internal static string RunNow()
        {
            var problems = new List<string>();
            var freed = new List<string>();
            foreach (var trader in Camps)
            {
                Vector3? camp = Placed(trader.Id);
                if (camp == null) { problems.Add(trader.Name + ": the camp is not placed in this world (it camps force)"); continue; }
                foreach (var npc in UnityEngine.Object.FindObjectsByType<TraderNpc>(FindObjectsSortMode.None).Where(n => n != null && n.TraderId == trader.Id))
                {
                    Vector3 at = npc.transform.position;
                    if (TraderSpotGuard.Check(trader.Id, npc.gameObject, at) is Vector3 moved && Vector3.Distance(moved, at) > 0.1f)
                    { npc.transform.position = moved; freed.Add(trader.Name); }
                }
            }
            problems.AddRange(TraderSpotGuard.Problems());
            _problems = problems;
            FirstPassDone = true;
            return freed.Count == 0 ? string.Empty : "Camp watchdog freed stuck traders: " + string.Join(", ", freed) + ".";
        }

        /// <summary>The camps of this world, one line each; with <paramref name="admin"/> their places too.</summary>
        internal static string Describe(bool admin)
        {
            if (ZoneSystem.instance == null) return string.Empty;
            return string.Join("\n", Camps.Select(t => Placed(t.Id) is Vector3 p
                ? t.Name + ": " + (admin ? $"camp at {p.x:0}, {p.z:0}" : "has a camp in this world")
                : t.Name + ": no camp in this world"));
        }

        internal static IEnumerable<string> Problems() => _problems;
    }
}
