using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ImmersiveTrader.Quests;

namespace ImmersiveTrader
{
    /// <summary>
    /// The open entry for what a trader offers.
    /// </summary>
    public static class TraderDungeonApi
    {
        public const int ApiVersion = 1;

        /// <summary>Per character, not account.</summary>
        const string KeyPrefix = "it_dungeon_";

        public static void Register(TraderDungeon dungeon)
        {
            if (dungeon == null || string.IsNullOrEmpty(dungeon.Id)) return;
            // Registering an id again replaces the earlier entry, so the last registration wins.
            dungeons.RemoveAll(d => d.Id == dungeon.Id);
            dungeons.Add(dungeon);
            Plugin.Log.LogDebug("TraderDungeonApi: dungeon '" + dungeon.Id
                + "' registered for trader '" + dungeon.TraderId + "'.");
        }

        public static IReadOnlyList<TraderDungeon> ForTrader(string traderId)
            => dungeons.Where(d => d.TraderId == traderId).ToList();

        public static IReadOnlyList<TraderDungeon> All() => dungeons.ToList();

        /// <summary>
        /// The key a run ends under - several cells under one group, or each cell's own.
        /// </summary>
        static string GroupOf(TraderDungeon dungeon)
            => string.IsNullOrEmpty(dungeon.CooldownGroup) ? dungeon.Id : dungeon.CooldownGroup;

        /// <summary>
        /// Without a loaded world every key falls under "0".
        /// </summary>
        static string WorldId() => ZNet.World != null ? ZNet.World.m_uid.ToString() : "0";

        /// <summary>The current key; the one an older version stored carries over in <see cref="TryStored"/>.</summary>
        static string KeyOf(TraderDungeon dungeon) => KeyPrefix + GroupOf(dungeon) + "@" + WorldId();

        /// <summary>
        /// A value stored under the key from before stores were tied to a world is moved to the
        /// current key, not left behind.
        /// </summary>
        static bool TryStored(Player player, TraderDungeon dungeon, out string stored)
        {
            string current = KeyOf(dungeon);
            // The world-tied key wins; the older key is consulted only when
            // CharacterScope.TakesOld allows it.
            if (player.m_customData.TryGetValue(current, out stored)) return true;
            string before = KeyPrefix + GroupOf(dungeon);
            if (CharacterScope.TakesOld && player.m_customData.TryGetValue(before, out stored))
            {
                // The old value is moved, not copied, so it is read once and later lookups hit the
                // current key.
                player.m_customData[current] = stored;
                player.m_customData.Remove(before);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forgets that a dungeon was done, so another mod can end its cooldown.
        /// </summary>
        public static void ResetCooldown(Player player, string dungeonId)
        {
            if (!player) return;
            TraderDungeon dungeon = dungeons.FirstOrDefault(d => d.Id == dungeonId);
            // With no registered dungeon the group and world can't be known, so only the key built
            // from the id without a world suffix is removed and nothing is sent over the network.
            if (dungeon == null) { player.m_customData.Remove(KeyPrefix + dungeonId); return; }
            player.m_customData.Remove(KeyOf(dungeon));
            if (CharacterScope.TakesOld) player.m_customData.Remove(KeyPrefix + GroupOf(dungeon));
            // -1 is passed as the day to clear the group on the other side.
            MultiplayerNetwork.SetDungeonCooldown(player, GroupOf(dungeon), -1);
        }

        /// <summary>
        /// Ends every stored cooldown that started on or before uptoDay, or whose value can't be read.
        /// </summary>
        internal static int EndCooldowns(Player player, int uptoDay)
        {
            if (!player) return 0;
            int ended = 0;
            foreach (string group in Groups())
                foreach (string key in CharacterScope.TakesOld
                    ? new[] { KeyPrefix + group + "@" + WorldId(), KeyPrefix + group }
                    : new[] { KeyPrefix + group + "@" + WorldId() })
                {
                    if (!player.m_customData.TryGetValue(key, out string stored)) continue;
                    // A value that doesn't parse as a day is removed too; only a readable day
                    // later than uptoDay is kept.
                    if (int.TryParse(stored, out int day) && day > uptoDay) continue;
                    player.m_customData.Remove(key);
                    ended++;
                }
            return ended;
        }

        /// <summary>Cooldown groups of the offers registered.</summary>
        internal static IEnumerable<string> Groups()
            => dungeons.Select(GroupOf).Distinct().ToList();

        /// <summary>
        /// Records the start day of a registered cooldown group, keeping a later day already stored.
        /// </summary>
        internal static void Adopt(Player player, string group, int day)
        {
            if (!player || !Groups().Contains(group)) return;
            string key = KeyPrefix + group + "@" + WorldId();
            // An equal or later stored day wins, so adopting an older day from the network never
            // shortens a running cooldown.
            if (player.m_customData.TryGetValue(key, out string stored)
                && int.TryParse(stored, out int already) && already >= day) return;
            player.m_customData[key] = day.ToString();
        }

        /// <summary>
        /// Cooldowns ride the character in customData, which a dedicated server doesn't carry to
        /// its clients, so the mirror is sent once per logon.
        /// </summary>
        static ZNet synced;

        static void EnsureSynced(Player player)
        {
            // Comparing against the ZNet instance sends once per connection: a new logon creates a
            // new instance and so syncs again.
            if (!player || ZNet.instance == null || synced == ZNet.instance) return;
            synced = ZNet.instance;
            var stored = new List<KeyValuePair<string, int>>();
            foreach (string group in Groups())
            {
                // Only world-tied keys are sent, and unreadable values are skipped rather than
                // synced.
                if (!player.m_customData.TryGetValue(KeyPrefix + group + "@" + WorldId(), out string value)
                    || !int.TryParse(value, out int day)) continue;
                stored.Add(new KeyValuePair<string, int>(group, day));
            }
            // A failed sync is logged and swallowed so a cooldown query never throws from here.
            try { MultiplayerNetwork.SyncDungeonCooldowns(player, stored); }
            catch (Exception ex) { Plugin.Log.LogWarning("Dungeon cooldowns not synced: " + ex.Message); }
        }

        public static int Today() => EnvMan.instance ? EnvMan.instance.GetDay() : 0;

        public static int DaysLeft(Player player, TraderDungeon dungeon)
        {
            EnsureSynced(player);
            if (!player || dungeon == null) return 0;
            if (!TryStored(player, dungeon, out string stored)
                || !int.TryParse(stored, out int storedDay)) return 0;
            int cooldown = dungeon.CurrentCooldownDays;
            // The sum is done in long so a stored day near int.MaxValue plus the cooldown can't
            // wrap negative; it is then clamped to 0..int.MaxValue. A run started on day 10 with a
            // 3-day cooldown, asked on day 12, leaves 1.
            if (cooldown > 0) return (int)Math.Min(int.MaxValue, Math.Max(0L, (long)storedDay + cooldown - Today()));
            return 0;
        }

        // ----------------------------------------------------------------
        //  Levels
        // ----------------------------------------------------------------

        /// <summary>An offer with <see cref="TraderDungeon.LevelReputation"/> lists.</summary>
        public static bool Chooses(TraderDungeon dungeon)
            => dungeon.LevelReputation != null && dungeon.LevelReputation.Length > 0;

        /// <summary>What a level needs, levels past the list using the last.</summary>
        public static int NeededReputation(TraderDungeon dungeon, int level)
        {
            if (Chooses(dungeon))
                return dungeon.LevelReputation[Mathf.Clamp(level, 1, dungeon.LevelReputation.Length) - 1];
            // Without a level list or a positive RequiredReputation, the need is the difficulty
            // clamped to 1..4.
            if (dungeon.RequiredReputation <= 0) return Mathf.Clamp(dungeon.Difficulty, 1, 4);
            return dungeon.RequiredReputation;
        }

        /// <summary>A level's bell needs its reputation.</summary>
        public static bool Allowed(TraderDungeon dungeon, int level)
            => QuestProgress.RepLevel(dungeon.TraderId) >= NeededReputation(dungeon, level);

        /// <summary>The highest level open, 0 while none.</summary>
        public static int Highest(TraderDungeon dungeon)
        {
            if (!Chooses(dungeon))
                return Allowed(dungeon, dungeon.Difficulty) ? Mathf.Clamp(dungeon.Difficulty, 1, 4) : 0;
            // Scans from the top, so the first allowed level is the highest one.
            for (int level = dungeon.LevelReputation.Length; level >= 1; level--)
                if (Allowed(dungeon, level)) return level;
            return 0;
        }

        public static bool Locked(TraderDungeon dungeon) => Highest(dungeon) == 0;

        /// <summary>A level's reward, the plain reward where none is set per level.</summary>
        public static string RewardAt(TraderDungeon dungeon, int level)
            => dungeon.RewardAt != null ? dungeon.RewardAt(level) : dungeon.Reward;

        /// <summary>
        /// Starts a dungeon: nothing while it is locked or its rest runs. The cooldown is spent
        /// only once the encounter began, so a refused start doesn't cost the day.
        /// </summary>
        public static bool TryStart(Player player, TraderDungeon dungeon, Transform trader, int level)
        {
            if (!player || dungeon == null || (dungeon.StartAt == null && dungeon.Start == null)) return false;
            // The cooldown is checked first; DaysLeft also triggers the once-per-logon sync.
            if (DaysLeft(player, dungeon) > 0 || !Allowed(dungeon, level)) return false;
            bool began = false;
            try
            {
                // StartAt takes the level and is preferred; Start ignores it.
                began = dungeon.StartAt != null ? dungeon.StartAt(player, trader, level)
                    : dungeon.Start(player, trader);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("TraderDungeonApi: starting '" + dungeon.Id + "' failed: " + ex);
            }
            if (began)
            {
                // The day is written only after the start reported success, so a refused or
                // throwing start costs nothing. The local key and the network call use the same
                // group, so cells sharing a CooldownGroup end together.
                player.m_customData[KeyOf(dungeon)] = Today().ToString();
                MultiplayerNetwork.SetDungeonCooldown(player, GroupOf(dungeon), Today());
            }
            return began;
        }

        static readonly List<TraderDungeon> dungeons = new List<TraderDungeon>();
    }
}
