using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// Two rules for the rooms the player stepped into. A combat dungeon (the
    /// crypts) takes twenty minutes from the moment of entry; a swamp or a chasm
    /// stays for thirty minutes. When the clock runs out he is put out and the
    /// crypt's own items stay behind. Dying in either one only puts him out with
    /// full health: he keeps what he carries. The moment of entry is kept on the
    /// player so it survives a relog.
    /// </summary>
    public sealed class DungeonGuard : MonoBehaviour
    {
        internal const float TimeLimit = 1200f;      // twenty minutes, the crypts
        internal const float LongestLimit = 1800f;   // thirty minutes, the swamps and the chasms
        private const string EnteredKey = "itdung_entered";
        private const float OrphanGrace = 25f;

        private static bool rescue;

        private float nextCheck;
        /// <summary>
        /// int.MaxValue means no warning has been shown yet. Each warning fires once, and only if
        /// it is lower than the last one shown.
        /// </summary>
        private int warned = int.MaxValue;

        private static readonly int[] WarnMinutes = { 10, 5, 1 };

        /// <summary>The time he has in it: swamps and chasms the long one, the crypts the short one.</summary>
        internal static float LimitOf(string template)
        {
            // Every other name, including an empty one, gets the twenty minute crypt limit.
            return string.Equals(template, "d_swamp", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(template, "d_chasm", StringComparison.OrdinalIgnoreCase)
                ? LongestLimit : TimeLimit;
        }

        /// <summary>Seconds of crypt time left, or -1 when the player is not in one of ours.</summary>
        internal static double SecondsLeft(Player player)
        {
            // The rooms sit at height 2500 or above; anywhere lower counts as outside, whatever
            // the key says.
            if (player == null || player.transform.position.y < 2500f) return -1d;
            string raw;
            long entered;
            // A missing or unparsable entry stamp also yields -1, not a full limit.
            if (!player.m_customData.TryGetValue(EnteredKey, out raw) || !long.TryParse(raw, out entered)) return -1d;
            TemplateRoom room = DungeonOf(player);
            // Ticks of game time are turned into seconds. For example, 600 s after entering a
            // swamp this is 1800 - 600 = 1200. If no room is found, the crypt limit applies. The
            // result never drops below 0.
            return Math.Max(0d, LimitOf(room == null ? "" : room.TemplateName) - TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - entered).TotalSeconds);
        }

        /// <summary>The room the player is inside right now, or null.</summary>
        internal static TemplateRoom DungeonOf(Player player)
        {
            if (player == null) return null;
            TemplateRoom room = TemplateRoom.Nearest(player.transform.position, 260f);
            // Only templates whose names start with "d_" count as dungeons, and only within 260
            // units.
            return room != null && room.TemplateName.StartsWith("d_", StringComparison.OrdinalIgnoreCase) ? room : null;
        }

        /// <summary>True when the player is in one of our crypt or dungeon rooms.</summary>
        internal static bool InOurDungeon(Player player)
        {
            if (player == null || player.transform.position.y < 2500f) return false;
            return DungeonOf(player) != null || DungeonRun.OnPlot(player.transform.position);
        }

        private static void PutOut(Player player, TemplateRoom room, string message)
        {
            SEMan se = player.GetSEMan();
            foreach (int se0 in new[] { SEMan.s_statusEffectBurning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectSpirit })
                if (se.HaveStatusEffect(se0)) se.RemoveStatusEffect(se0, quiet: true);
            player.SetHealth(player.GetMaxHealth());
            // With no room to return from, his own position is passed instead.
            Travel.GoBack(player, room != null ? room.transform : player.transform);
            DungeonRun.End(player);
            TakeCryptItems(player);
            player.m_customData.Remove(EnteredKey);
            player.Message(MessageHud.MessageType.Center, message);
        }

        private void Update()
        {
            DungeonRun.Tick();
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null) return;
            if (rescue)
            {
                rescue = false;
                // The death and damage patches only raise the flag. The actual removal happens
                // here on the next frame, outside the game's damage and death calls.
                PutOut(player, DungeonOf(player), Host.T("The crypt casts you out. You lost nothing."));
                return;
            }
            if (UnityEngine.Time.time < nextCheck) return;
            // The rest runs at most once a second.
            nextCheck = UnityEngine.Time.time + 1f;
            if (player.IsDead() || player.IsTeleporting()) return;

            if (player.transform.position.y < 2500f)
            {
                // He got below dungeon height without going through PutOut. The crypt items and
                // the stamp are still cleared so the next entry starts a fresh clock.
                if (player.m_customData.ContainsKey(EnteredKey))
                {
                    TakeCryptItems(player);
                    player.m_customData.Remove(EnteredKey);
                    DungeonRun.End(player);
                }
                warned = int.MaxValue;
                return;
            }

            TemplateRoom dungeon = DungeonOf(player);
            if (dungeon == null)
            {
                // He is on a dungeon plot with no dungeon room around him. Arrival, leaving the
                // plot or any nearby room resets the wait. Only after 25 seconds in a row is he
                // taken back.
                if (!DungeonRun.OnPlot(player.transform.position) || DungeonRun.Arriving ||
                    TemplateRoom.Nearest(player.transform.position, 260f) != null)
                {
                    orphanSince = -1f;
                }
                else if (orphanSince < 0f)
                {
                    orphanSince = UnityEngine.Time.time;
                }
                else if (UnityEngine.Time.time - orphanSince > OrphanGrace)
                {
                    orphanSince = -1f;
                    Host.Log.LogWarning("IT dung guard: no dungeon round the player at " + player.transform.position.ToString("0") + "; he is taken back.");
                    PutOut(player, null, Host.T("The dungeon is gone. You are back where you started."));
                }
                return;
            }
            orphanSince = -1f;

            long now = ZNet.instance.GetTime().Ticks;
            string raw;
            long entered;
            if (!player.m_customData.TryGetValue(EnteredKey, out raw) || !long.TryParse(raw, out entered))
            {
                // The first check inside stamps the entry time. It is kept in the player's custom
                // data, so a relog does not restart the clock.
                player.m_customData[EnteredKey] = now.ToString();
                warned = int.MaxValue;
                return;
            }

            double left = LimitOf(dungeon.TemplateName) - TimeSpan.FromTicks(now - entered).TotalSeconds;
            if (left <= 0d) { PutOut(player, dungeon, Host.T("Your time in the crypt is over.")); return; }

            // Several warnings can fire in one pass. With 290 s left and none shown yet, both the
            // 10 and the 5 minute messages go out and warned ends at 5.
            foreach (int minutes in WarnMinutes)
            {
                if (left <= minutes * 60 && minutes < warned)
                {
                    warned = minutes;
                    player.Message(MessageHud.MessageType.Center, minutes == 1
                        ? Host.T("One minute left in the crypt.")
                        : Host.F("{0} minutes left in the crypt.", minutes));
                }
            }
        }

        private float orphanSince = -1f;

        /// <summary>The crypt's own items stay in the crypt.</summary>
        private static void TakeCryptItems(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            // Items are collected first and removed afterwards, so the inventory's list is not
            // changed while it is being walked.
            List<ItemDrop.ItemData> gone = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData data in inv.GetAllItems())
            {
                if (data == null || data.m_dropPrefab == null) continue;
                if (Array.IndexOf(Items.CryptOnly, data.m_dropPrefab.name) >= 0)
                    gone.Add(data);
            }
            foreach (ItemDrop.ItemData data in gone) inv.RemoveItem(data);
            if (gone.Count > 0) Host.Log.LogInfo($"IT dung: {gone.Count} crypt item(s) stayed in the crypt.");
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class DeathPatch
        {
            /// <summary>Dying in a crypt only puts him out, he keeps what he carries.</summary>
            private static bool Prefix(Player __instance)
            {
                try
                {
                    // Returning false skips the game's own death handling for the local player in
                    // a dungeon. An exception falls through to the normal death.
                    if (!__instance || __instance != Player.m_localPlayer || !InOurDungeon(__instance)) return true;
                    __instance.SetHealth(__instance.GetMaxHealth());
                    rescue = true;
                    Host.Log.LogWarning("IT dung guard: a death in a dungeon was stopped (full health, the player is put out).");
                    return false;
                }
                catch (Exception e) { Host.Log.LogWarning("IT dung guard (death): " + e.Message); }
                return true;
            }
        }

        /// <summary>Nothing in a dungeon can kill him: no monster, no trap.</summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class DamagePatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    if (!(__instance is Player player) || player != Player.m_localPlayer ||
                        hit == null || player.IsDead() || player.IsTeleporting()) return;
                    // Difficulty scaling applies to every hit on the local player, inside a
                    // dungeon or not.
                    Difficulty.Scale(hit);
                    if (!InOurDungeon(player)) return;
                    float health = player.GetHealth();
                    float damage = hit.GetTotalDamage() * Game.m_localDamgeTakenRate;
                    // Only a hit that would leave 1 health or less is cut down.
                    if (damage < health - 1f) return;
                    // With 50 health and 80 damage, the factor is 49 / 80 * 0.99 ≈ 0.606. The hit
                    // then deals about 48.5 and leaves him with about 1.5. At 1 health or less the
                    // factor is 0.
                    if (damage > 0f) hit.ApplyModifier(Mathf.Max(0f, (health - 1f) / damage) * 0.99f);
                    rescue = true;
                }
                catch (Exception e) { Host.Log.LogWarning("IT dung guard: " + e.Message); }
            }
        }
    }
}
