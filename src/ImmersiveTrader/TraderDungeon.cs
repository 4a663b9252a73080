/*
 * Holds the data for one trader dungeon: ids, text, duration, difficulty, cooldown and reputation
 * rules, plus delegates that supply rewards and start a run.
 */
using System;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ImmersiveTrader.Models;
using Jotunn.Entities;

namespace ImmersiveTrader
{
    public sealed class TraderDungeon
    {
        public string Id = "", TraderId = "", Name = "", Description = "", Boss = "", Reward = "";
        public int DurationMinutes = 30, Difficulty = 1, CooldownDays = 14, RequiredReputation;
        public string CooldownGroup = "";
        public int[] LevelReputation;
        internal Func<int> ConfiguredCooldown;
        /// <summary>
        /// Uses ConfiguredCooldown when it is set; otherwise it uses the CooldownDays field, which
        /// defaults to 14.
        /// </summary>
        internal int CurrentCooldownDays => ConfiguredCooldown?.Invoke() ?? CooldownDays;
        public Func<int, string> RewardAt;
        public Func<Player, Transform, bool> Start;
        public Func<Player, Transform, int, bool> StartAt;
    }
}
