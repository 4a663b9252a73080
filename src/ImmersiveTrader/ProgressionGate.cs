using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;

namespace ImmersiveTrader
{
    /// <summary>
    /// A trader deals with a character once the boss before his land is down: in this world, or by the character's
    /// own hand (a personal key, kept per world by <see cref="CharacterScope"/> and held by the server's ledger).
    /// </summary>
    internal static class ProgressionGate
    {
        // The boss key each land's traders wait for, by BiomeTier (the Meadows wait for none).
        private static readonly string[] Keys =
            { null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" };

        internal static string RequiredBossKey(int tier) => tier >= 0 && tier < Keys.Length ? Keys[tier] : null;

        internal static bool WorldKill(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        internal static bool IsRewardTierUnlocked(Player player, int tier)
        {
            string key = RequiredBossKey(tier);
            return key == null || WorldKill(key) || (player != null && CharacterScope.HasUnique(player, PersonalBossProgression.Personal(key)));
        }

        internal static bool CanAccessTrader(Player player, TraderDefinition trader) =>
            trader.IsLegendary || IsRewardTierUnlocked(player, trader.BiomeTier);

        /// <summary>The personal boss keys the character holds from before worlds were told apart (unscoped).</summary>
        internal static IEnumerable<string> HeldBeforeWorlds(Player player) =>
            Keys.Where(k => k != null).Select(PersonalBossProgression.Personal)
                .Where(k => player.HaveUniqueKey(k)).ToList();
    }

    /// <summary>Why a trader turns a character away, in words.</summary>
    internal static class RefusalReason
    {
        private static readonly string[] Bosses = { "", "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen" };

        internal static string BossName(int tier) => Tr.T(tier > 0 && tier < Bosses.Length ? Bosses[tier] : "the boss of the land before");

        /// <summary>True, with the trader's refusal shown to the player, when the trader is still locked for him.</summary>
        internal static bool Refuses(Player player, TraderDefinition def)
        {
            if (ProgressionGate.CanAccessTrader(player, def)) return false;
            player.Message(MessageHud.MessageType.Center, ForPlayer(def.Name, Progress(player, def), Tr.F("{0}: You're not ready to deal with me yet.", def.Name)));
            return true;
        }

        /// <summary>What is still to be done, empty when nothing holds the trader back.</summary>
        internal static string Progress(Player player, TraderDefinition trader) =>
            ProgressionGate.CanAccessTrader(player, trader) ? "" : Tr.F("defeat {0}", BossName(trader.BiomeTier));

        /// <summary>The same for an administrator, from what the server holds for the player (who may be offline).</summary>
        internal static string ProgressForAdmin(long playerId, TraderDefinition trader)
        {
            string key = trader.IsLegendary ? null : ProgressionGate.RequiredBossKey(trader.BiomeTier);
            if (key == null || ProgressionGate.WorldKill(key) || MultiplayerProgressionLedger.Has(playerId, key)
                || MultiplayerProgressionLedger.Has(playerId, PersonalBossProgression.Personal(key))) return "";
            return "defeat " + Bosses[trader.BiomeTier];
        }

        /// <summary>The trader's answer: what to do first, or the general line when there is nothing to name.</summary>
        internal static string ForPlayer(string traderName, string progress, string otherwise) =>
            string.IsNullOrEmpty(progress) ? otherwise : Tr.F("{0}: Come back when you {1}.", traderName, progress);
    }

    /// <summary>The bosses whose kill each character earns for himself (a personal key beside the world's).</summary>
    internal static class PersonalBossProgression
    {
        internal const string Prefix = "ImmersiveTrader_personal_";

        private static readonly Dictionary<string, string> Bosses = new Dictionary<string, string>
        {
            ["Eikthyr"] = "defeated_eikthyr", ["gd_king"] = "defeated_gdking", ["Bonemass"] = "defeated_bonemass",
            ["Dragon"] = "defeated_dragon", ["GoblinKing"] = "defeated_goblinking", ["SeekerQueen"] = "defeated_queen",
            ["Fader"] = "defeated_fader",
        };

        internal static bool TryGetBossKey(string prefab, out string key) => Bosses.TryGetValue(prefab ?? "", out key);

        internal static string Personal(string key) => Prefix + key;
    }
}
