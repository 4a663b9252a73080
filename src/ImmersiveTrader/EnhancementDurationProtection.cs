/*
 * Carries enhancement status effects across the local player's death. When the player dies,
 * Snapshot records the remaining time of each registered enhancement effect that is active. After
 * respawn, Restore reapplies each recorded effect with that time. Logout drops anything still
 * pending and clears the rested mark. Remaining time is the effect's m_ttl minus its private
 * elapsed m_time, which is read through a Harmony field reference.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    internal static class EnhancementStatusSession
    {
        /// <summary>
        /// Keys are compared case-insensitively. Snapshot fills this, and Restore and Logout empty
        /// it.
        /// </summary>
        private static readonly Dictionary<string, float> Pending =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        internal static void Snapshot(Player player)
        {
            // Clearing first means the pending set holds only the effects active at this death.
            Pending.Clear();
            foreach (string id in EnhancementStatusRegistry.Ids)
            {
                if (id == "rested")
                {
                    // Rested is recorded only while the registry's rested-enhancement flag is set.
                    if (!EnhancementStatusRegistry.RestedGrantedByEnhancement) continue;
                    var template = EnhancementStatusRegistry.RestedTemplate();
                    var effect = template == null ? null : player.GetSEMan().GetStatusEffect(template);
                    // The 0.1 floor keeps an effect with 0 seconds left in the set, so it is
                    // restored with 0.1 seconds.
                    if (effect != null) Pending[id] = Math.Max(0.1f, EnhancementStatusTime.Remaining(effect));
                    continue;
                }

                StatusEffect status = EnhancementStatusRegistry.Template(id);
                StatusEffect active = status == null ? null : player.GetSEMan().GetStatusEffect(status);
                if (active != null) Pending[id] = Math.Max(0.1f, EnhancementStatusTime.Remaining(active));
            }
        }

        internal static void Restore(Player player)
        {
            if (Pending.Count == 0) return;
            foreach (var effect in Pending)
            {
                EnhancementStatusRegistry.Apply(player, effect.Key, effect.Value, out _);
                // SetRemaining runs after Apply, so the stored time is set on the effect that
                // Apply added.
                EnhancementStatusRegistry.SetRemaining(player, effect.Key, effect.Value);
            }
            // Clearing here stops a later spawn without a death from applying the effects again.
            Pending.Clear();
        }

        internal static void Logout()
        {
            Pending.Clear();
            EnhancementStatusRegistry.MarkRestedEnhancement(false);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class EnhancementDeathPersistencePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            var player = __instance as Player;
            // Deaths of other players are ignored.
            if (player != null && player == Player.m_localPlayer) EnhancementStatusSession.Snapshot(player);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class EnhancementRespawnPersistencePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) EnhancementStatusSession.Restore(__instance);
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class EnhancementLogoutPatch
    {
        [HarmonyPrefix]
        private static void Prefix() => EnhancementStatusSession.Logout();
    }

    internal static class EnhancementStatusTime
    {
        private static readonly AccessTools.FieldRef<StatusEffect, float> Time =
            AccessTools.FieldRefAccess<StatusEffect, float>("m_time");

        /// <summary>
        /// For example, m_ttl 60 and m_time 45 give 15; m_time 70 gives 0.
        /// </summary>
        internal static float Remaining(StatusEffect effect) =>
            Math.Max(0f, effect.m_ttl - Time(effect));

        internal static void Reset(StatusEffect effect)
        {
            // Zeroing the elapsed time makes Remaining report the full m_ttl again.
            Time(effect) = 0f;
        }
    }
}
