/*
 * Runs the notice-board order and settlement exchange between a client and the server. A client
 * asks for a shipment or a contract through Ask. The server's ServerOrder runs Refusal and answers
 * with either a token or a refusal. ClientOrdered then builds the stamped item and sends
 * "confirm", which lets ServerSettle start the purchase cooldown. Turn-ins and deliveries send
 * "turnin" or "deliver", and the server answers with a one-use ticket; ClientSettled pays locally
 * through TraderActivityService.Paid or QuestDelivery.Paid and only then sends "done", which
 * spends ticket and token and adds reputation. Every package is positional, so each reader must
 * take fields in exactly the order its writer put them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// Orders at a notice board: the client asks, the server checks the limits and issues a token, the client
    /// makes the item and the server confirms it (starting the purchase cooldown). Turn-ins and deliveries are
    /// settled the same way: the server checks and spends the token, the client pays.
    /// </summary>
    internal static class QuestIssuing
    {
        // Reputation points a finished hunting task or a delivered shipment is worth.
        internal const int ContractReputation = 3, CargoReputation = 2;
        /// <summary>
        /// Prefab name of the coin item that is counted and removed for shipment prices.
        /// </summary>
        private const string Coins = "$item_coins";

        /// <summary>Buys a shipment of this trader for the price in coins.</summary>
        internal static void TryBuyTreasure(Player player, TraderDefinition trader, Vector3 origin, string cargoId, int price)
        {
            // A short purse is turned away here before anything is sent; Shipment checks the coins
            // again when the server's answer arrives, because the inventory may have changed in
            // between.
            if (player.GetInventory().CountItems(Coins) < price)
            {
                player.Message(MessageHud.MessageType.Center, Tr.F("{0}: That is {1} coins, friend.", trader.Name, price));
                return;
            }
            // Origin x and z are written with the round-trip format and invariant culture, so for
            // example "1234.5,-67.25" reads back identically on any machine. The string travels
            // unchanged through Refusal and the issued ledger for cargo and is parsed again by
            // LegendaryCargo.TryParseOrigin in Shipment and on delivery.
            string context = origin.x.ToString("R", CultureInfo.InvariantCulture) + "," + origin.z.ToString("R", CultureInfo.InvariantCulture);
            Ask(player, "cargo", trader.Id, cargoId, context, price);
        }

        /// <summary>
        /// Order layout: player id (long), kind, trader, subject, context, price (int). ServerOrder
        /// reads the fields in exactly this order.
        /// </summary>
        internal static void Ask(Player player, string kind, string traderId, string subject, string context, int price) =>
            MultiplayerNetwork.SendOrder(Pack(player.GetPlayerID(), kind, traderId, subject, context, price));

        /// <summary>
        /// Writes each value according to its runtime type. Any value that is not a long, int or
        /// bool goes through the as-cast and is written as a string, so a null or any other type is
        /// written as an empty string.
        /// </summary>
        private static ZPackage Pack(params object[] values)
        {
            var p = new ZPackage();
            foreach (object v in values)
                if (v is long l) p.Write(l); else if (v is int i) p.Write(i); else if (v is bool b) p.Write(b); else p.Write(v as string ?? string.Empty);
            return p;
        }

        /// <summary>The server's checks for a new order; the answer carries the token or the refusal.</summary>
        internal static void ServerOrder(long sender, ZPackage p)
        {
            long who = p.ReadLong();
            string kind = p.ReadString(), trader = p.ReadString(), subject = p.ReadString(), context = p.ReadString();
            int price = p.ReadInt();
            // Refusal may rewrite context (contracts get "required|skill") and returns exactly one
            // of a refusal text or a token through the out parameter.
            string refusal = Refusal(who, kind, trader, subject, ref context, out string token);
            // Answer layout: kind, trader, subject, token, refusal, context, price. A missing
            // token or refusal is sent as an empty string, and ClientOrdered reads an empty token
            // as a refusal.
            MultiplayerNetwork.Answer(sender, "Ordered", Pack(kind, trader, subject, token ?? string.Empty, refusal ?? string.Empty, context, price));
        }

        /// <summary>
        /// Checks run in a fixed order and the first that fails gives the message: cooldown, same
        /// subject already held, open orders with this trader against the carry limit, then whether
        /// the subject is still offered or owned. Example: with CargoMaxCarried at 2 and two open
        /// shipments from this trader, the answer is "You already hold 2 open shipments of this
        /// trader." and no token is issued.
        /// </summary>
        internal static string Refusal(long who, string kind, string trader, string subject, ref string context, out string token)
        {
            token = null;
            int days = ItemPurchaseCooldown.DaysLeft(who, trader, kind, subject, ActivitySettings.PurchaseDays(kind));
            // One day gives "day" and any other count "days", e.g. 3 gives "Available in 3 Valheim
            // days".
            if (days > 0) return Tr.F("Available in {0} Valheim day{1}", days, days == 1 ? "" : "s");
            if (MultiplayerIssuedLedger.HasActive(who, kind, trader, subject)) return kind == "cargo" ? Tr.T("You already carry this shipment.") : Tr.T("You hold this contract");
            // Any kind other than "cargo" is held to the hunting-task limit.
            int max = kind == "cargo" ? ActivitySettings.CargoMaxCarried.Value : ActivitySettings.HuntingTaskMaxCarried.Value;
            if (MultiplayerIssuedLedger.CountActive(who, kind, trader) >= max)
                return Tr.F("You already hold {0} open {1} of this trader.", max, kind == "cargo" ? "shipments" : "contracts");
            if (kind == "contract")
            {
                // Only tasks this trader currently offers are searched, so a stale id or a task
                // from another trader is refused.
                TraderActivityDefinition task = TraderActivityRegistry.OfferedBy(trader).FirstOrDefault(a => a.Id == subject);
                if (task == null) return Tr.T("This contract is no longer offered.");
                // The kill count depends on the player's reputation level with this trader, taken
                // from the authoritative reputation rather than a client cache.
                int required = ContractTargets.Required(task, TraderReputation.LevelOf(TraderReputation.GetAuthoritative(who, trader)));
                // Context becomes, for example, "12|Bows"; ContractScroll parses the first field
                // back as the required count.
                context = required.ToString(CultureInfo.InvariantCulture) + "|" + task.RewardSkill;
            }
            else if (TreasureRegistry.GetOwnerTraderId(subject) != trader) return Tr.T("This shipment is not this trader's.");
            // A token is issued only after every check has passed; the cooldown starts only later,
            // when the client's confirm reaches ServerSettle.
            token = MultiplayerIssuedLedger.Issue(who, kind, trader, subject, context);
            return null;
        }

        /// <summary>The client makes the item for an issued token and has the server confirm it.</summary>
        internal static void ClientOrdered(ZPackage p)
        {
            // Fields are read in the order ServerOrder's answer writes them.
            string kind = p.ReadString(), trader = p.ReadString(), subject = p.ReadString(), token = p.ReadString(), refusal = p.ReadString(), context = p.ReadString();
            int price = p.ReadInt();
            Player player = Player.m_localPlayer;
            if (player == null) return;
            TraderDefinition def = TraderRegistry.Traders.FirstOrDefault(t => t.Id == trader);
            // An empty token means refused. The trader's name falls back to its id when this
            // client does not know the trader.
            if (token.Length == 0) { player.Message(MessageHud.MessageType.Center, (def?.Name ?? trader) + ": " + refusal); return; }
            // A null item means nothing reached the backpack (missing prefab, unknown task, full
            // backpack or too few coins), and then no confirm is sent, so the cooldown does not
            // start.
            ItemDrop.ItemData item = kind == "contract" ? ContractScroll(player, trader, subject, token, context) : Shipment(player, def, subject, token, context, price);
            if (item == null) return;
            // Settle layout: verb, player id, kind, trader, subject, token, target, ticket;
            // confirm leaves target and ticket empty.
            MultiplayerNetwork.SendSettle(Pack("confirm", player.GetPlayerID(), kind, trader, subject, token, "", ""));
            OrderBook.AskSoon();
        }

        /// <summary>
        /// Clones the prefab's item data as a single item and stamps its owner and the stash mark.
        /// Returns null with a warning when ObjectDB is not ready or the prefab has no ItemDrop.
        /// </summary>
        private static ItemDrop.ItemData NewItem(Player player, string prefabName)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { Plugin.Log.LogWarning("Contract item " + prefabName + " is not in the game."); return null; }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            ItemOwnership.Stamp(item, player);
            OrderStash.StampNew(item);
            return item;
        }

        /// <summary>
        /// A null item falls through to the same "backpack full" message as a failed AddItem.
        /// </summary>
        private static ItemDrop.ItemData Give(Player player, ItemDrop.ItemData item)
        {
            if (item != null && player.GetInventory().AddItem(item)) return item;
            player.Message(MessageHud.MessageType.Center, Tr.T("Your backpack is full."));
            return null;
        }

        private static ItemDrop.ItemData ContractScroll(Player player, string trader, string subject, string token, string context)
        {
            // The task is matched on both id and trader, so an id that another trader also uses
            // does not match.
            TraderActivityDefinition task = TraderActivityRegistry.Activities.FirstOrDefault(a => a.Id == subject && a.TraderId == trader);
            ItemDrop.ItemData item = NewItem(player, ContractRegistry.GetPrefabName(subject));
            // The item is built before the task check; when the task is missing the item was never
            // added to the inventory and is simply not used.
            if (item == null || task == null) return null;
            string[] fields = context.Split('|');
            // The count comes from the first context field; when it is not an integer (an empty
            // context, say), the task's own RequiredAmount is used. "12|Bows" gives 12.
            int required = int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : task.RequiredAmount;
            // The scroll starts with progress 0 toward the required count.
            ContractMetadata.Stamp(item, subject, trader, 0, required, true, task.RewardSkill);
            ContractMetadata.SetToken(item, token);
            if (Give(player, item) == null) return null;
            player.Message(MessageHud.MessageType.Center, Tr.F("Contract taken: {0}", task.Title));
            return item;
        }

        private static ItemDrop.ItemData Shipment(Player player, TraderDefinition trader, string subject, string token, string context, int price)
        {
            // The coins are checked again at answer time, and the trader's name may be null here
            // when the trader is unknown.
            if (player.GetInventory().CountItems(Coins) < price) { player.Message(MessageHud.MessageType.Center, Tr.F("{0}: That is {1} coins, friend.", trader?.Name, price)); return null; }
            // A shipment's prefab is "ImmersiveTrader_" followed by the treasure id.
            ItemDrop.ItemData item = NewItem(player, "ImmersiveTrader_" + subject);
            if (item == null) return null;
            // The parse result is not checked; the stamp takes whatever origin comes out.
            LegendaryCargo.TryParseOrigin(context, out Vector3 origin);
            // Without a local trader definition, the owner comes from the treasure registry and
            // the tier is 0.
            TreasureMetadata.Stamp(item, subject, trader?.Id ?? TreasureRegistry.GetOwnerTraderId(subject), token, origin, trader?.BiomeTier ?? 0);
            if (Give(player, item) == null) return null;
            // Coins are taken only after the item is in the backpack, so a full backpack costs
            // nothing.
            player.GetInventory().RemoveItem(Coins, price);
            player.Message(MessageHud.MessageType.Center, Tr.F("A shipment of {0} is yours to deliver.", TreasureRegistry.Treasures.FirstOrDefault(t => t.Id == subject)?.DisplayName ?? subject));
            return item;
        }

        // ------------------------------------------------------------ settling

        /// <summary>Hands a finished contract scroll in (the server pays reputation, the client the rest).</summary>
        internal static bool RequestTurnIn(Player player, ItemDrop.ItemData scroll, string trader, string contractId) =>
            MultiplayerNetwork.SendSettle(Pack("turnin", player.GetPlayerID(), "contract", trader, contractId, ContractMetadata.GetAuthorityToken(scroll), trader, ""));

        /// <summary>Delivers a shipment to a trader (Mieteg included).</summary>
        internal static bool RequestSettle(Player player, InventoryTreasureService.CarriedTreasure shipment, string target, Vector3 at) =>
            MultiplayerNetwork.SendSettle(Pack("deliver", player.GetPlayerID(), "cargo", shipment.SourceTraderId, shipment.TreasureId,
                TreasureMetadata.GetAuthorityToken(shipment.Item), target, ""));

        // The transaction kinds whose open tickets keep an order from being cancelled.
        private static string TicketKind(string kind, string target) =>
            kind == "contract" ? "contract-turnin" : target == LegendaryCargo.TraderId ? "mieteg-delivery" : "cargo-delivery";

        /// <summary>
        /// The server's two steps: "confirm" makes an issued order durable; "turnin"/"deliver" check the token
        /// and open a one-use ticket; "done" (the client has paid) spends ticket and token and adds the reputation.
        /// </summary>
        internal static void ServerSettle(long sender, ZPackage p)
        {
            // Fields are read in the settle layout written by Pack in this class.
            string verb = p.ReadString();
            long who = p.ReadLong();
            string kind = p.ReadString(), trader = p.ReadString(), subject = p.ReadString(), token = p.ReadString();
            string target = p.ReadString(), ticket = p.ReadString();
            switch (verb)
            {
                case "confirm":
                    // The cooldown starts only when the ledger accepts the confirm, so a refused
                    // order or one whose item was never made leaves no cooldown.
                    if (MultiplayerIssuedLedger.Confirm(who, token, kind, trader, subject))
                    {
                        ItemPurchaseCooldown.Start(who, trader, kind, subject);
                        Plugin.Log.LogInfo((kind == "cargo" ? "A shipment " : "Contract ") + subject + $" issued to player {who} by {trader}.");
                    }
                    return;
                case "done":
                {
                    bool mieteg = target == LegendaryCargo.TraderId;
                    // Because of the ||, the issued token is consumed only if the ticket was
                    // consumed first, and reputation is added only when both succeed.
                    if (!MultiplayerTransactionLedger.Consume(sender, who, ticket, TicketKind(kind, target), token)
                        || !MultiplayerIssuedLedger.Consume(who, token, kind, trader, subject)) return;
                    // A handed-in contract adds ContractReputation (3) with its trader.
                    if (kind == "contract") TraderReputation.Add(who, trader, ContractReputation);
                    else
                    {
                        // An ordinary delivery adds CargoReputation (2) with both the source and
                        // the target; a Mieteg delivery uses LegendaryCargo's own amounts for each
                        // side.
                        TraderReputation.Add(who, trader, mieteg ? LegendaryCargo.SourceReputation : CargoReputation);
                        TraderReputation.Add(who, target, mieteg ? LegendaryCargo.MietegReputation : CargoReputation);
                    }
                    Plugin.Log.LogInfo(kind == "contract" ? $"Contract {subject} of player {who} handed in at {trader}." : $"Cargo payout: {subject} of player {who} from {trader} delivered to {target}.");
                    return;
                }
                default:
                {
                    // The default branch serves "turnin", "deliver" and any other verb.
                    string context = string.Empty;
                    Skills.SkillType skill = Skills.SkillType.None;
                    // Contracts must be complete in the ledger, which yields the reward skill;
                    // shipments yield their stored context (the origin string).
                    bool ok = kind == "contract"
                        ? MultiplayerIssuedLedger.TryGetCompletedContract(who, token, trader, subject, out skill)
                        : MultiplayerIssuedLedger.TryGetContext(who, token, kind, trader, subject, out context);
                    // A failed check answers with an empty ticket, which ClientSettled shows as a
                    // refusal.
                    ticket = ok ? MultiplayerTransactionLedger.Authorize(sender, who, TicketKind(kind, target), token) : string.Empty;
                    // The last field carries the skill name for contracts and the context for
                    // shipments; the client reads it as extra.
                    MultiplayerNetwork.Answer(sender, "Settled", Pack(kind, token, ticket, trader, subject, target, kind == "contract" ? skill.ToString() : context));
                    return;
                }
            }
        }

        /// <summary>The client pays what the server allowed, then tells it so.</summary>
        internal static void ClientSettled(ZPackage p)
        {
            // Fields are read in the order ServerSettle's "Settled" answer writes them.
            string kind = p.ReadString(), token = p.ReadString(), ticket = p.ReadString(), trader = p.ReadString(), subject = p.ReadString(), target = p.ReadString(), extra = p.ReadString();
            Player player = Player.m_localPlayer;
            if (player == null) return;
            OrderBook.AskSoon();
            // The carried item is found by its token, using contract or shipment metadata
            // according to kind.
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i =>
                (kind == "contract" ? ContractMetadata.GetAuthorityToken(i) : TreasureMetadata.GetAuthorityToken(i)) == token);
            // The client refuses when the server gave no ticket or when the item has left the
            // inventory since the request.
            if (ticket.Length == 0 || item == null)
            {
                player.Message(MessageHud.MessageType.Center, kind == "contract" ? Tr.T("The trader does not accept this contract.") : Tr.T("These papers are false."));
                return;
            }
            // "done" goes out only after local payment succeeded. When Paid returns false (no
            // room, say), nothing is sent and no reputation is added.
            bool paid = kind == "contract" ? TraderActivityService.Paid(player, item, trader, subject, extra) : QuestDelivery.Paid(player, item, trader, target, subject, extra);
            if (paid) MultiplayerNetwork.SendSettle(Pack("done", player.GetPlayerID(), kind, trader, subject, token, target, ticket));
        }
    }

    /// <summary>Takes a task from the board wheel.</summary>
    internal static class NativeContractBridge
    {
        /// <summary>
        /// Checks the progression gate before asking. The context is empty and the price 0 because
        /// the server's Refusal fills the context for contracts itself.
        /// </summary>
        internal static void TryIssue(Player player, TraderDefinition trader, TraderActivityDefinition contract)
        {
            if (!ProgressionGate.CanAccessTrader(player, trader))
            {
                player.Message(MessageHud.MessageType.Center, Tr.F("{0}: Come back when you are stronger.", trader.Name));
                return;
            }
            QuestIssuing.Ask(player, "contract", trader.Id, contract.Id, string.Empty, 0);
        }
    }

    /// <summary>Hands in finished hunting tasks at their trader.</summary>
    internal static class TraderActivityService
    {
        /// <summary>
        /// Base coin value of one required kill in the pay formula.
        /// </summary>
        private const int CoinsPerKill = 10;

        internal static void HandInFinished(Player player, string traderId) => TryTurnInPhysical(player, traderId);

        /// <summary>Sends every finished scroll of this trader the player owns; true when there was one.</summary>
        internal static bool TryTurnInPhysical(Player player, string traderId)
        {
            bool any = false;
            // Iterates over a copy of the inventory list.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToArray())
            {
                // Skips items the player does not own as contract holder, items that do not read
                // as contracts, and contracts from other traders.
                if (!ItemOwnership.IsContractOwner(item, player) || !ContractMetadata.TryRead(item, out string id, out string issuer, out int progress) || issuer != traderId) continue;
                TraderActivityDefinition task = TraderActivityRegistry.Activities.FirstOrDefault(a => a.Id == id && a.TraderId == issuer);
                // A scroll counts as finished when its progress reaches the required count stamped
                // on it (or the task's own count) and it carries a token.
                if (task == null || progress < ContractMetadata.GetRequiredAmount(item, task.RequiredAmount) || string.IsNullOrEmpty(ContractMetadata.GetAuthorityToken(item))) continue;
                // The result is true when at least one turn-in request was sent.
                any |= QuestIssuing.RequestTurnIn(player, item, traderId, id);
            }
            return any;
        }

        /// <summary>The client's side of a turn-in the server accepted: the scroll goes, the skill, experience and shard come.</summary>
        internal static bool Paid(Player player, ItemDrop.ItemData scroll, string trader, string contractId, string skillName)
        {
            // The task may be null; the value, skill and levels below then use fallbacks.
            TraderActivityDefinition task = TraderActivityRegistry.Activities.FirstOrDefault(a => a.Id == contractId && a.TraderId == trader);
            // The pay in valuables: CoinsPerKill a kill, times the trader's tier counted from one.
            int value = ContractMetadata.GetRequiredAmount(scroll, task?.RequiredAmount ?? 1) * CoinsPerKill * (1 + (TraderRegistry.Traders.FirstOrDefault(t => t.Id == trader)?.BiomeTier ?? 0));
            // Room is checked before the scroll is removed, so with a full backpack nothing
            // changes and the caller sends no "done".
            if (!ValuableReward.Fits(player, value))
            {
                player.Message(MessageHud.MessageType.Center, Tr.T("Make room in your backpack for your pay."));
                return false;
            }
            // The scroll goes before the pay is granted.
            player.GetInventory().RemoveItem(scroll);
            string pay = ValuableReward.Grant(player, value);
            // The skill name sent by the server wins. Otherwise the task's skill is used, and None
            // means no skill is raised.
            Skills.SkillType skill = Enum.TryParse(skillName, out Skills.SkillType s) ? s : task?.RewardSkill ?? Skills.SkillType.None;
            // One level is used when the task is unknown locally.
            float levels = task?.RewardSkillLevels ?? 1f;
            if (skill != Skills.SkillType.None) player.GetSkills().CheatRaiseSkill(skill.ToString().ToLowerInvariant(), levels, false);
            string text = pay + ", " + Tr.F("+{0:0} levels ({1})", levels, skill);
            // XP is paid only while PovXp is active, and it is mentioned only when the amount is
            // positive.
            if (PovXp.Active) { float xp = PovXp.Pay(PovXp.ContractPercent(trader), false, contractId); if (xp > 0f) text += ", " + Tr.F("+{0:0} XP", xp); }
            TraderReactions.ContractCompleted(player, trader, text, contractId);
            return true;
        }
    }

    /// <summary>Delivers a carried shipment to the trader it is meant for.</summary>
    internal static class QuestDelivery
    {
        /// <summary>
        /// Returns false when no carried shipment qualifies or the request could not be sent.
        /// </summary>
        internal static bool TryDeliverAny(Player player, TraderDefinition target, Vector3 at)
        {
            // Mieteg takes any shipment, paid by his own plan.
            if (target.Id == LegendaryCargo.TraderId) return LegendaryCargo.TryDeliver(player, at);
            // Takes the first shipment this player owns that did not come from this trader and for
            // which this trader has a reward line.
            InventoryTreasureService.CarriedTreasure shipment = InventoryTreasureService.GetCarried(player).FirstOrDefault(c =>
                ItemOwnership.IsContractOwner(c.Item, player) && c.SourceTraderId != target.Id
                && RewardRegistry.Rewards.Any(r => r.TraderId == target.Id && r.TreasureId == c.TreasureId));
            return shipment != null && QuestIssuing.RequestSettle(player, shipment, target.Id, at);
        }

        /// <summary>The client's side of a delivery the server accepted: the reward of the route, scaled by the tiers and distance.</summary>
        internal static bool Paid(Player player, ItemDrop.ItemData shipment, string source, string targetId, string treasureId, string context)
        {
            // Mieteg deliveries are paid by a plan over several traders rather than by the reward
            // lines below.
            if (targetId == LegendaryCargo.TraderId)
            {
                LegendaryCargo.TryParseOrigin(context, out Vector3 origin);
                // Without an active schedule, the player's own position stands in for Mieteg's
                // position.
                LegendaryMietegSchedule.TryGetActive(out LegendaryMietegSchedule.State schedule);
                // The source tier comes from the registry, falling back to the tier stamped on the
                // shipment.
                int sourceTier = TraderRegistry.Traders.FirstOrDefault(t => t.Id == source)?.BiomeTier ?? TreasureMetadata.Tier(shipment);
                // The plan only considers traders this player may access.
                var plan = LegendaryCargo.BuildPlan(t => ProgressionGate.CanAccessTrader(player, t), treasureId, source, sourceTier, origin, schedule?.Position ?? player.transform.position);
                string failure = null;
                // Pay runs only on a non-empty plan; when it fails, its failure text is shown.
                if (plan.Count > 0 && LegendaryCargo.Pay(player, shipment, plan, out failure))
                {
                    // The reputation shown is the current value plus the MietegReputation that the
                    // server adds when "done" arrives.
                    LegendaryCargo.ShowPaid(player, plan, TraderReputation.Get(player, targetId) + LegendaryCargo.MietegReputation);
                    return true;
                }
                // An empty plan gets the "return when stronger" text; otherwise the payment
                // failure is shown.
                player.Message(MessageHud.MessageType.Center, "???: " + (plan.Count == 0 ? Tr.T("Nothing I hold is meant for you yet. Return when you are stronger.") : failure));
                return false;
            }
            TraderDefinition target = TraderRegistry.Traders.FirstOrDefault(t => t.Id == targetId);
            TraderDefinition from = TraderRegistry.Traders.FirstOrDefault(t => t.Id == source);
            // The route length is measured while the shipment is still held, before it is removed.
            float metres = TraderReactions.RouteMetres(shipment, player.transform.position);
            // This path removes the shipment first and always returns true, whatever the reward
            // lines produce.
            player.GetInventory().RemoveItem(shipment);
            var paid = new List<string>();
            foreach (RewardDefinition r in RewardRegistry.Rewards.Where(r => r.TraderId == targetId && r.TreasureId == treasureId))
            {
                // Each reward is scaled by the source tier (falling back to the stamped tier), the
                // target tier (falling back to 1) and the route length in metres.
                int amount = RewardScaling.GetRewardAmount(r.BaseAmount, from?.BiomeTier ?? TreasureMetadata.Tier(shipment), target?.BiomeTier ?? 1, metres);
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(r.ItemPrefab);
                // Reward lines with an unknown prefab or a non-positive amount are skipped and not
                // listed.
                if (prefab == null || amount <= 0) continue;
                // When AddItem reports failure, the whole amount is spawned as one stack a metre
                // above the player.
                if (player.GetInventory().AddItem(prefab, amount) == false)
                    UnityEngine.Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().SetStack(amount);
                paid.Add(amount + " " + LegendaryCargo.ItemName(r.ItemPrefab));
            }
            // With no matching reward lines the list is empty.
            string text = Tr.F("Received: {0}", string.Join(", ", paid));
            // Cargo XP is based on CargoReputation and the route length.
            if (PovXp.Active) { float xp = PovXp.Pay(PovXp.CargoPercent(QuestIssuing.CargoReputation, metres), true, treasureId); if (xp > 0f) text += ", " + Tr.F("+{0:0} XP", xp); }
            if (target != null) TraderReactions.CargoDelivered(player, target, treasureId, metres, text);
            return true;
        }
    }
}
