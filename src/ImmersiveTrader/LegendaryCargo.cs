/*
 * Turns a carried cargo shipment into an item payment when the player meets the legendary trader.
 * TryDeliver picks the player's first deliverable shipment. Where persistent state cannot be
 * changed, it forwards the request over the network. Otherwise DeliverAuthoritative rechecks the
 * meeting, the source trader and the ledger token, recovers the route origin, builds a plan and
 * pays it. Only after a successful payment does it consume the token and add tallies, reputation
 * and optional XP. BuildPlan scales each route's reward by tier and distance, then merges payments
 * that share a prefab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ImmersiveTrader.Models;
namespace ImmersiveTrader
{
    internal static class LegendaryCargo
    {
        internal const string TraderId = "legendary_mieteg";
        /// <summary>
        /// Reputation added for the legendary trader on each delivery; SourceReputation is added
        /// for the trader who issued the cargo and also feeds the XP percentage.
        /// </summary>
        internal const int MietegReputation = 4;
        internal const int SourceReputation = 10;

        /// <summary>
        /// An empty list means nothing can be paid: fewer or more than three routes, a route back
        /// to the source trader at its own tier, a route to a trader the player cannot access yet,
        /// or a reward prefab unknown to ObjectDB.
        /// </summary>
        internal static List<Payment> BuildPlan(
            Func<TraderDefinition, bool> canAccess, string treasureId,
            string sourceTrader, int sourceTier, Vector3 origin, Vector3 mietegPosition)
        {
            // Horizontal distance from the cargo origin to the meeting point, used to scale the
            // amount on every route.
            float route = Route(origin, mietegPosition);
            IReadOnlyList<LegendaryRewardPlan.Route> routes = LegendaryRewardPlan.Select(
                TraderRegistry.Traders, RewardRegistry.Rewards,
                treasureId, sourceTrader);
            if (routes.Count != 3 || routes.Any(
                    x => x.Trader.BiomeTier == sourceTier && x.Trader.Id == sourceTrader)
                || routes.Any(x => !canAccess(x.Trader)))
            {
                return new List<Payment>();
            }

            List<Payment> raw = new();
            foreach (LegendaryRewardPlan.Route selected in routes)
            {
                // One unresolvable reward prefab voids the whole plan, not just its own route.
                if (ObjectDB.instance?.GetItemPrefab(selected.Reward.ItemPrefab) == null)
                {
                    return new List<Payment>();
                }
                // Scaled base amount times the route multiplier; for example, a scaled 20 with
                // multiplier 2 pays 40.
                int each = RewardScaling.GetRewardAmount(
                                   selected.Reward.BaseAmount, sourceTier,
                                   selected.Trader.BiomeTier, route)
                               * selected.Multiplier;
                raw.Add(new Payment(selected.Reward.ItemPrefab, each));
            }
            // Routes that pay the same prefab are merged: 40 and 15 of one item become a single
            // Payment of 55. Prefab names are compared ordinally, so names that differ only in
            // case stay separate.
            return raw.GroupBy(x => x.Prefab, StringComparer.Ordinal)
                .Select(g => new Payment(g.Key, g.Sum(x => x.Amount))).ToList();
        }

        /// <summary>
        /// Height is ignored; from (0,50,0) to (30,0,40) the distance is 50.
        /// </summary>
        internal static float Route(Vector3 origin, Vector3 mietegPosition)
        {
            return Vector2.Distance(new Vector2(origin.x, origin.z),
                new Vector2(mietegPosition.x, mietegPosition.z));
        }

        /// <summary>
        /// Expects "x,z" in invariant culture, so "120.5,-33" gives (120.5, 0, -33). Null text, a
        /// third part such as "1,5,2", or a bad number returns false with position left at zero.
        /// </summary>
        internal static bool TryParseOrigin(string raw, out Vector3 position)
        {
            position = Vector3.zero;
            string[] parts = (raw ?? string.Empty).Split(',');
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }
            position = new Vector3(x, 0f, z);
            return true;
        }

        /// <summary>
        /// Counts slots per payment by ceiling division: 130 items with a stack size of 50 give
        /// (130+49)/50 = 3. Payments never share stacks. A stack size below 1 counts as 1, and an
        /// unresolvable prefab returns int.MaxValue as a marker.
        /// </summary>
        internal static int SlotsNeeded(IReadOnlyList<Payment> plan)
        {
            int slots = 0;
            foreach (Payment payment in plan)
            {
                ItemDrop drop = ObjectDB.instance?.GetItemPrefab(payment.Prefab)?.GetComponent<ItemDrop>();
                if (drop == null) { return int.MaxValue; }
                int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                slots += (payment.Amount + max - 1) / max;
            }
            return slots;
        }

        /// <summary>
        /// Either check failing returns false with the inventory untouched. Once they pass, the
        /// shipment is removed and the method returns true even if some items had to be dropped on
        /// the ground.
        /// </summary>
        internal static bool Pay(Player player, ItemDrop.ItemData shipment,
            IReadOnlyList<Payment> plan, out string failure)
        {
            failure = string.Empty;
            Inventory inventory = player.GetInventory();
            int slots = SlotsNeeded(plan);
            if (slots == int.MaxValue)
            {
                failure = Tr.T("I cannot prepare your payment.");
                return false;
            }
            // At least one free slot is needed even when the plan needs none. The shipment's own
            // slot is not counted, because it is removed only after this check.
            if (inventory.GetEmptySlots() < Mathf.Max(1, slots))
            {
                failure = Tr.F("Make room first: my payment needs {0} free slots.",
                    slots);
                return false;
            }
            inventory.RemoveItem(shipment);
            foreach (Payment payment in plan)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(payment.Prefab);
                int max = Mathf.Max(
                    1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                int remaining = payment.Amount;
                while (remaining > 0)
                {
                    int chunk = Mathf.Min(max, remaining);
                    // When adding fails, the whole remainder is spawned as one dropped item a unit
                    // above the player and this payment stops; later payments are still added.
                    if (!inventory.AddItem(prefab, chunk))
                    {
                        Plugin.Log.LogError(
                            $"Mieteg payment: could not add {remaining} {payment.Prefab}; dropping it at the player's feet.");
                        UnityEngine.Object.Instantiate(prefab, player.transform.position
                            + Vector3.up, Quaternion.identity)
                            .GetComponent<ItemDrop>().SetStack(remaining);
                        break;
                    }
                    remaining -= chunk;
                }
            }
            return true;
        }

        internal static string Describe(IReadOnlyList<Payment> plan)
        {
            return string.Join(", ", plan.Select(p => $"{p.Amount} {ItemName(p.Prefab)}"));
        }

        internal static bool TryDeliver(Player player, Vector3 mietegPosition)
        {
            // The shipment must be stamped to this player. Where persistent state cannot be
            // changed, the token is not checked here. Elsewhere a shipment with a token is
            // accepted only if the ledger validates it for "cargo" with the same source trader and
            // treasure.
            InventoryTreasureService.CarriedTreasure? shipment
                = InventoryTreasureService.GetCarried(player).FirstOrDefault(
                    x => ItemOwnership.IsContractOwner(x.Item, player)
                        && (!MultiplayerAuthority.CanMutatePersistentState() || string.IsNullOrEmpty(
                                TreasureMetadata.GetAuthorityToken(x.Item))
                            || MultiplayerIssuedLedger.IsValid(player,
                                TreasureMetadata.GetAuthorityToken(x.Item), "cargo",
                                x.SourceTraderId, x.TreasureId)));
            if (shipment == null) { return false; }
            // The result is whatever the network request returns.
            if (!MultiplayerAuthority.CanMutatePersistentState())
            {
                return MultiplayerNetwork.RequestMietegDelivery(player, shipment);
            }
            DeliverAuthoritative(player, shipment);
            return true;
        }

        private static void DeliverAuthoritative(Player player,
            InventoryTreasureService.CarriedTreasure carried)
        {
            MultiplayerAuthority.RequireServer("legendary cargo delivery");
            // The player must be within 25 units for the meeting to count as active here.
            if (!LegendaryMietegSchedule.IsActiveNear(player.transform.position, 25f))
            {
                player.Message(MessageHud.MessageType.Center, Tr.T("???: Not here. Not now."));
                return;
            }
            string token = TreasureMetadata.GetAuthorityToken(carried.Item);
            Vector3 origin = Vector3.zero;
            // The papers are refused when the registry names a different owner for the treasure
            // than the one recorded on the item, or when a token is present but fails validation.
            if (TreasureRegistry.GetOwnerTraderId(carried.TreasureId)
                    != carried.SourceTraderId
                || (!string.IsNullOrEmpty(token) && !MultiplayerIssuedLedger.IsValid(
                    player, token, "cargo", carried.SourceTraderId, carried.TreasureId)))
            {
                player.Message(MessageHud.MessageType.Center, Tr.T("???: These papers are false."));
                return;
            }
            string? context;
            // The origin comes first from the ledger context of a token, then from the position
            // stored on the item. If neither is found it stays at the world origin, so the route
            // is measured from there.
            bool hasContext = !string.IsNullOrEmpty(token)
                && MultiplayerIssuedLedger.TryGetContext(player, token, "cargo",
                    carried.SourceTraderId, carried.TreasureId, out context)
                && TryParseOrigin(context, out origin);
            if (!hasContext
                && TreasureMetadata.TryGetSourcePosition(carried.Item,
                    out float x, out float z))
            {
                origin = new Vector3(x, 0f, z);
            }
            // The registry's current tier wins over the tier recorded on the item; the item's tier
            // is used only when the trader is no longer listed.
            int sourceTier = TraderRegistry.Traders.FirstOrDefault(
                t => t.Id == carried.SourceTraderId)?.BiomeTier ?? carried.SourceBiomeTier;
            LegendaryMietegSchedule.State schedule;
            // The return value is not checked; schedule.Position is used as filled in.
            LegendaryMietegSchedule.TryGetActive(out schedule);
            List<Payment> plan = BuildPlan(
                t => ProgressionGate.CanAccessTrader(player, t), carried.TreasureId, carried.SourceTraderId,
                sourceTier, origin, schedule.Position);
            if (plan.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Tr.T("???: Nothing I hold is meant for you yet. Return when you are stronger."));
                return;
            }

            // The token is consumed and rewards are added only after payment succeeds, so a
            // refused payment leaves both the token and the shipment for another attempt.
            if (!Pay(player, carried.Item, plan, out string failure))
            {
                player.Message(MessageHud.MessageType.Center, "???: " + failure);
                return;
            }
            if (!string.IsNullOrEmpty(token))
            {
                MultiplayerIssuedLedger.Consume(player, token, "cargo",
                    carried.SourceTraderId, carried.TreasureId);
            }
            TraderTally.Add(player, "cargo", carried.SourceTraderId);
            TraderTally.Add(player, "cargo", TraderId);
            TraderReputation.Add(player, carried.SourceTraderId, SourceReputation);
            int rep = TraderReputation.Add(player, TraderId,
                MietegReputation);
            // XP is paid only while PovXp is active; its percentage comes from the source
            // reputation constant and the same route length used for the rewards.
            float gained = PovXp.Active
                ? PovXp.Pay(PovXp.CargoPercent(SourceReputation, Route(origin, schedule.Position)),
                    travelling: true, source: carried.TreasureId)
                : 0f;
            ShowPaid(player, plan, rep, gained);
        }

        /// <summary>
        /// XP is shown rounded to a whole number and only when positive; reputation is shown
        /// against a fixed cap of 64.
        /// </summary>
        internal static void ShowPaid(Player player, IReadOnlyList<Payment> plan,
            int mietegReputation, float xp = 0f)
        {
            string line = Tr.F("???: Those who trade in gold count coins. Those who trade in favors count roads. Received: {0}",
                Describe(plan));
            if (xp > 0f) { line += ", " + Tr.F("+{0:0} XP", xp); }
            player.Message(MessageHud.MessageType.Center, line);
            player.Message(MessageHud.MessageType.TopLeft,
                Tr.F("Mieteg reputation: {0}/{1}", mietegReputation, 64));
            Plugin.Log.LogInfo("Mieteg payment: " + Describe(plan));
        }

        internal static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when the item or its display name cannot be
            // resolved.
            ItemDrop? drop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return GameText.Localize(drop?.m_itemData?.m_shared?.m_name ?? prefab);
        }
        /// <summary>
        /// Amount is the merged total for the prefab across all routes.
        /// </summary>
        internal sealed record Payment(string Prefab, int Amount);
    }
}
