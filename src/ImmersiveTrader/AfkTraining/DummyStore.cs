/*
 * Reads and writes the player's training minutes as an invariant-culture string under one
 * custom-data key. Get gives 0 when there is no player, no entry or no parsable number. Set clamps
 * the value to 0..TrainingItems.Capacity and keeps up to three decimals, so -2 is stored as "0"
 * and 1.23456, when within capacity, as "1.235".
 */
using System.Globalization;
using ObriNia.Dummy;
using UnityEngine;

namespace ImmersiveTrader.AfkTraining
{
    // The training minutes are kept in the player's custom data, so they stay in the save.
    internal static class DummyStore
    {
        private const string Key = "it_afk_minutes";

        internal static float Get()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return 0f;
            }
            return player.m_customData.TryGetValue(Key, out var raw) && float.TryParse(raw, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }

        internal static void Set(float minutes)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.m_customData == null)
            {
                return;
            }
            player.m_customData[Key] = Mathf.Clamp(minutes, 0f, TrainingItems.Capacity).ToString("0.###",
                CultureInfo.InvariantCulture);
        }
    }
}
