using ImmersiveTrader.Models;
using ImmersiveTrader.Quests;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// What pressing your use key near a trader does: first what they have ready for you, then
    /// what they sell.
    /// </summary>
    public static class TraderInteraction
    {
        public static void Handle(Player player, TraderDefinition trader, Vector3 traderPosition)
        {
            // owed quest rewards are paid before anything else this press does
            try { QuestProgress.PayOwed(trader.Id); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Owed quest rewards: " + ex.Message); }

            // A delivery or a turn-in ends the press, so the offer shows only when neither
            // happened.
            if (QuestDelivery.TryDeliverAny(player, trader, traderPosition)) return;
            if (TraderActivityService.TryTurnInPhysical(player, trader.Id)) return;

            ShowStock(player, trader);
        }

        private static void ShowStock(Player player, TraderDefinition trader)
        {
            TraderOfferDefinition[] offers = TraderShop.GetAvailableOffers(player, trader.Id);
            if (offers.Length == 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Tr.F("{0}: I've nothing for you today.", trader.Name));
                return;
            }
            // Only the first available offer is shown.
            TraderOfferDefinition offer = offers[0];
            player.Message(MessageHud.MessageType.Center,
                Tr.F("{0}: {1} - {2} coins.", trader.Name, offer.Label, offer.Price));
        }
    }
}
