/*
 * Builds and refreshes the quest window's hunting and cargo pages: list rows for contracts, cargo
 * and destination traders, the contract body lines, reward slots, a two-pin map and a
 * cancel-confirm box. Clicks store the chosen contract, cargo or target in the window's shared
 * static fields and call Refresh, which redraws from that state. Take, buy and cancel go through
 * the issuing or network helpers, then ask the order book for fresh data and open a three-second
 * burst in which the tick methods poll every 0.25 s instead of every second. Every cancel passes
 * through AskConfirm, and ConfirmCancel acts on whatever order or sea job the caller left pending.
 * The story row holds the readable pages of the chosen quest that the player has reached.
 */
using System.Collections.Generic;
using System.Linq;
using ImmersiveTrader.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    // The hunting page, the contract and cargo buttons, the cargo page's right half and the story row.
    internal static partial class QuestWindow
    {
        // ----- shared pieces ------------------------------------------------------------
        /// <summary>One line of the contract body, laid out by its vertical group.</summary>
        private static Text BodyLine(string text, int size, Color colour, bool outline)
        {
            // Top-left anchor and pivot at zero offset: contractBody's vertical layout group does
            // the placing, so only the BodyWidth by LineH size counts here.
            Vector2 tl = new Vector2(0f, 1f);
            Text t = QuestUi.Label("Line", contractBody, tl, tl, Vector2.zero, new Vector2(BodyWidth, LineH), size, colour, TextAnchor.UpperLeft, outline, false);
            t.text = text;
            return t;
        }

        /// <summary>"Label  value", the label in the tag colour.</summary>
        private static string Tag(string label, string value) =>
            "<color=#" + QuestUi.Hex(QuestUi.Orange) + ">" + label + "</color>  " + value;

        /// <summary>A list row as the sea rows are drawn: mark, title, sub line; a click chooses it.</summary>
        private static void ListRow(Transform parent, bool chosen, bool open, bool held, string title, string sub, Color subColour, UnityAction click)
        {
            // Centre anchors and zero width: the parent's layout group sets the width, and the
            // LayoutElement added below pins the height to PageOpenH.
            Vector2 tl = new Vector2(0f, 1f), mid = new Vector2(0.5f, 0.5f);
            RectTransform row = QuestUi.Rect("Row", parent, mid, mid, Vector2.zero, new Vector2(0f, PageOpenH));
            Image bg = row.gameObject.AddComponent<Image>();
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            ColorBlock colors = button.colors;
            // A chosen row rests at orange with 0.47 alpha and hovers at 0.66. An unchosen row is
            // fully transparent, so it shows only on hover (white at 0.12) or press (white at
            // 0.28).
            Color rest = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.47f) : new Color(1f, 1f, 1f, 0f);
            // Selected and disabled share the rest colour, so a row keeps no highlight once it has
            // been clicked and holds focus.
            colors.normalColor = colors.selectedColor = colors.disabledColor = rest;
            colors.highlightedColor = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.66f) : new Color(1f, 1f, 1f, 0.12f);
            colors.pressedColor = new Color(1f, 1f, 1f, 0.28f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            QuestUi.NoFade(bg, rest);
            LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = layout.minHeight = PageOpenH;
            if (chosen) QuestSkin.Frame(row);
            // The mark shows at 0.85 strength on an open row and dims to 0.45 otherwise.
            QuestSkin.Mark(row, new Vector2(10f, -10f), 18f, open, held, open ? 0.85f : 0.45f);
            // The title is greyed unless the row is open or already held.
            Text name = QuestUi.Label("Text", row, tl, tl, Vector2.zero, Vector2.zero, 17, open || held ? QuestUi.Body : QuestUi.Grey, TextAnchor.MiddleLeft, true, true);
            name.text = title;
            Across(name, 36f, 6f, CarryH, 8f);
            OneLine(name, 12);
            Text line = QuestUi.Label("Sub", row, tl, tl, Vector2.zero, Vector2.zero, 13, subColour, TextAnchor.MiddleLeft, true, false);
            line.text = sub;
            Across(line, 36f, 31f, 18f, 8f);
            OneLine(line, 11);
            // Each call builds a new button, so the listener is added once per drawn row.
            button.onClick.AddListener(click);
        }

        /// <summary>A lock and the reputation level it opens at, at a spot of the given rect.</summary>
        private static void LockMark(RectTransform parent, Vector2 at, int need)
        {
            Vector2 left = new Vector2(0f, 0.5f);
            // With no padlock sprite the box stays a plain amber square. With a sprite the tint is
            // white, so the sprite keeps its own colours.
            Image pad = QuestUi.Box("Lock", parent, left, left, at, new Vector2(16f, 16f), padlockSprite ? Color.white : Amber);
            pad.sprite = padlockSprite;
            pad.preserveAspect = true;
            // The lock takes no raycasts, so clicks pass through to whatever lies under the line.
            pad.raycastTarget = false;
            // The words start 22 px from the lock's left edge: the 16 px icon plus a 6 px gap.
            Text t = QuestUi.Label("Need", parent, left, left, at + new Vector2(22f, 0f), new Vector2(220f, 20f), 14, Amber, TextAnchor.MiddleLeft);
            t.text = Tr.F("Requires reputation {0}", need);
        }

        /// <summary>
        /// Callers set confirmOrder and seaConfirm before calling this, because ConfirmCancel reads
        /// them. SetAsLastSibling draws the box over the rest of the window.
        /// </summary>
        private static void AskConfirm(string title, string text)
        {
            confirmTitle.text = title;
            confirmText.text = text;
            SetButton(confirmYes, confirmYesLabel, Tr.T("Confirm cancellation"), true);
            SetButton(confirmNo, confirmNoLabel, Tr.T("Keep order"), true);
            confirmRoot.SetActive(true);
            confirmRoot.transform.SetAsLastSibling();
        }

        /// <summary>The confirm box's yes: cancels the pending order or sea contract.</summary>
        private static void ConfirmCancel()
        {
            Player player = Player.m_localPlayer;
            // The pending order and sea job go into locals before HideConfirm runs, so the cancel
            // acts on what the box was opened for.
            MultiplayerIssuedLedger.Order order = confirmOrder;
            SeaJob? sea = seaConfirm;
            HideConfirm();
            // With no local player the box still closes, but nothing is cancelled.
            if (!player) return;
            // An issued order takes precedence over a sea job. The hunting and cargo cancels set
            // seaConfirm to null, so only one of the two is ever pending from them.
            if (order != null)
                MultiplayerNetwork.RequestCancellation(player, new MultiplayerIssuedLedger.ActiveJob(order.Token, order.Kind, order.Trader, order.Subject));
            else if (sea.HasValue)
                SeaContracts.Cancel(player, traderId, sea.Value);
            // Same follow-up as take and buy: ask the order book again, then open a 3 s burst so
            // ContractTick and CargoTick poll every 0.25 s and the change shows quickly.
            OrderBook.AskSoon();
            burstUntil = Time.unscaledTime + 3f;
            Refresh();
        }

        // ----- the hunting page ----------------------------------------------------------
        private static void AddContractRow(TraderActivityDefinition c, Player player)
        {
            CInfo info = Check(player, c);
            // The click stores this definition as chosenContract and redraws. The chosen row is
            // found by reference comparison.
            TraderActivityDefinition captured = c;
            // A row is open when the contract is Available and held when the player already has
            // its order.
            ListRow(list, c == chosenContract, info.State == CState.Available, info.State == CState.Held, c.Title,
                StateWords(info), StateColour(info.State), () => { chosenContract = captured; Refresh(); });
        }

        /// <summary>
        /// An issued order's own kill count wins. Otherwise the base kills are scaled by reputation
        /// level, so an order issued for 12 kills keeps 12 even after the player levels up.
        /// </summary>
        private static int Required(TraderActivityDefinition def, CInfo check, int level) =>
            check.IssuedRequired > 0 ? check.IssuedRequired : ContractRequirementScaling.Scale(ActivitySettings.BaseKills(def), level);

        private static void ShowHunt(TraderActivityDefinition def, CInfo check, Player player)
        {
            // Reputation is read for the window's trader, traderId.
            int level = TraderReputation.GetLevel(player, traderId);
            MonsterInfo m = MonsterFacts.Get(def.TargetPrefab);
            // The target prefab name stands in when there are no monster facts or the name is
            // empty.
            infoKill.text = Required(def, check, level) + " x " + (m != null && m.Name.Length > 0 ? m.Name : def.TargetPrefab);
            // Shows the running cooldown if one is active, otherwise the configured cooldown
            // length.
            infoCooldown.text = check.Cooldown > 0 ? DaysWord(check.Cooldown) : DaysWord(ActivitySettings.HuntingTaskCooldown.Value);
            // Passes the discount as a whole percent: a level multiplier of 0.8 gives (1 - 0.8) *
            // 100 = 20.
            LayoutHunt(Mathf.RoundToInt((1f - ContractRequirementScaling.MultiplierForLevel(level)) * 100f), level);
            // The progress line appears only while the player holds an order for this contract.
            if (check.Order != null)
                BodyLine(Tag(Tr.T("Progress"), check.Order.Progress + " / " + Required(def, check, level)), 16, QuestUi.Orange, false);
            BodyLine(Tag(Tr.T("Time limit"), DaysWord(ActivitySettings.HuntingTaskLifetime.Value)), 16, QuestUi.Body, false);
        }

        /// <summary>What the board knows of the target; weak spots, attacks and loot open with reputation.</summary>
        private static void FillMonsters(TraderActivityDefinition def, int level)
        {
            // With no facts for the target, no monster lines are added.
            MonsterInfo m = MonsterFacts.Get(def.TargetPrefab);
            if (m == null) return;
            BodyLine(Tag(Tr.T("Health"), Mathf.RoundToInt(m.Health).ToString()), 16, QuestUi.Body, false);
            if (m.Found.Length > 0) BodyLine(Tag(Tr.T("Found"), m.Found), 16, QuestUi.Body, false);
            // Below the needed level the value is blanked and a lock, naming the level, is placed
            // just past the label text (preferredWidth + 6 px).
            void Gated(string label, int need, string value)
            {
                Text line = BodyLine(Tag(label, level >= need ? value : ""), 16, QuestUi.Body, false);
                if (level < need) LockMark(line.rectTransform, new Vector2(line.preferredWidth + 6f, 0f), need);
            }
            // Weak spots and resistances open together at WeakLevel. Empty facts show "-".
            Gated(Tr.T("Weak"), WeakLevel, m.Weak.Length > 0 ? m.Weak : "-");
            Gated(Tr.T("Resists"), WeakLevel, m.Resists.Length > 0 ? m.Resists : "-");
            Gated(Tr.T("Attacks"), AttackLevel, m.Attacks.Count > 0 ? string.Join(", ", m.Attacks) : "-");
            // Each drop reads as name, count and chance, joined by commas.
            Gated(Tr.T("Loot"), LootLevel, m.Drops.Count > 0 ? string.Join(", ", m.Drops.Select(d => d.Name + " " + d.Count + " " + d.Chance)) : "-");
        }

        /// <summary>The pay of a task: valuables by kills and the trader's tier, and the skill levels.</summary>
        private static void ShowReward(TraderActivityDefinition def, Player player)
        {
            // The tier comes from the trader that owns the definition, and is 0 when that trader
            // isn't registered.
            int tier = TraderRegistry.Traders.FirstOrDefault(t => t.Id == def.TraderId)?.BiomeTier ?? 0;
            // Valuables = kills * 10 * (1 + tier). For example, 15 kills at tier 2 give 15 * 10 *
            // 3 = 450.
            int value = Required(def, Check(player, def), TraderReputation.GetLevel(player, traderId)) * 10 * (1 + tier);
            // The coin icon is null when ObjectDB isn't up yet or has no Coins prefab. The slot is
            // still drawn.
            ItemDrop coins = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>() : null;
            // The first slot's returned size places the skill slot 8 px to its right.
            QuestSkin.Slot(rewardRow, Vector2.zero, coins ? coins.m_itemData.GetIcon() : null, Tr.T("Valuables"), value, out Vector2 size);
            // The skill slot appears only when a skill is set, with its levels rounded to a whole
            // number.
            if (def.RewardSkill != Skills.SkillType.None)
                QuestSkin.Slot(rewardRow, new Vector2(size.x + 8f, 0f), ContractIconRegistry.ForSkill(def.RewardSkill), def.RewardSkill.ToString(),
                    Mathf.RoundToInt(def.RewardSkillLevels), out _);
        }

        /// <summary>
        /// contractPage 1 is the sea page, so its accept goes to SeaAccept.
        /// </summary>
        private static void ContractTake()
        {
            if (contractPage == 1) { SeaAccept(); return; }
            Player player = Player.m_localPlayer;
            TraderDefinition trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == traderId);
            // Availability is checked again at click time, because the state may have changed
            // since the page was drawn.
            if (!player || trader == null || chosenContract == null || Check(player, chosenContract).State != CState.Available) return;
            NativeContractBridge.TryIssue(player, trader, chosenContract);
            OrderBook.AskSoon();
            burstUntil = Time.unscaledTime + 3f;
            Refresh();
        }

        /// <summary>
        /// On the sea page the cancel goes to SeaAskCancel. Otherwise it only asks when the player
        /// holds an order for the chosen contract.
        /// </summary>
        private static void ContractCancel()
        {
            if (contractPage == 1) { SeaAskCancel(); return; }
            Player player = Player.m_localPlayer;
            if (!player || chosenContract == null) return;
            CInfo info = Check(player, chosenContract);
            if (info.Order == null) return;
            // Leaves the hunting order pending for ConfirmCancel, with no sea job.
            confirmOrder = info.Order;
            seaConfirm = null;
            AskConfirm(Tr.F("Cancel {0}?", chosenContract.Title),
                Tr.F("No refund. The {0}-day cooldown remains.", ActivitySettings.HuntingTaskCooldown.Value));
        }

        /// <summary>While the panel is open: asks for cooldowns now and then and rebuilds when what it shows changed.</summary>
        private static void ContractTick()
        {
            // Throttled by nextContractRefresh: every 0.25 s during a burst, every 1 s otherwise.
            float now = Time.unscaledTime;
            if (now < nextContractRefresh) return;
            nextContractRefresh = now + (now < burstUntil ? 0.25f : 1f);
            Player player = Player.m_localPlayer;
            if (!player) return;
            // Cooldowns are asked for at most once every 10 s, separately from the redraw check.
            if (now >= nextCooldownAsk) { nextCooldownAsk = now + 10f; AskCooldowns(player); }
            // The page is rebuilt only when its signature changes, so an unchanged page isn't
            // redrawn every second.
            if (Signature() != contractSignature) Refresh();
        }

        // ----- the cargo page -------------------------------------------------------------
        private static void AddCargoRow(TreasureDefinition cargo, Player player, bool knows)
        {
            CInfo info = CargoCheck(player, cargo);
            TreasureDefinition captured = cargo;
            // Cargo the player doesn't know yet is listed as "?".
            ListRow(list, cargo == chosenCargo, info.State == CState.Available, info.State == CState.Held,
                knows ? cargo.DisplayName : "?", CargoWords(info), StateColour(info.State),
                () => { chosenCargo = captured; Refresh(); });
        }

        /// <summary>
        /// Rebuilds the cargo page's right half from the chosen cargo and target: the destination
        /// list, the map pins, the reward slot and the two buttons.
        /// </summary>
        private static void DrawCargoRight(Player player, TraderDefinition trader, int level, List<TraderDefinition> destinations)
        {
            // Children are detached before Destroy. Destroy only takes effect at the end of the
            // frame, so without the detach the layout would still count the old rows.
            for (int i = cargoTraderList.childCount - 1; i >= 0; i--)
            {
                Transform child = cargoTraderList.GetChild(i);
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }
            // Destroy is deferred, so destroying while iterating rewardRow doesn't disturb the
            // loop.
            foreach (Transform t in rewardRow) Object.Destroy(t.gameObject);
            ClearNotes(cargoMapBox.transform);
            cargoCarry.gameObject.SetActive(true);
            // info is null when no cargo is chosen. The state line then says the trader has no
            // cargo.
            CInfo info = chosenCargo != null ? CargoCheck(player, chosenCargo) : null;
            titleText.text = chosenCargo != null ? chosenCargo.DisplayName : "";
            stateText.text = info != null ? CargoWords(info) : Tr.F("{0} has no cargo for you.", traderName);
            stateText.color = info != null ? StateColour(info.State) : QuestUi.Grey;

            foreach (TraderDefinition t in destinations)
            {
                string id = t.Id;
                // A destination row is open only when that trader is found and pays now. Its sub
                // line reads not found, pays (in green) or not yet.
                bool found = IsFound(id), pays = PaysNow(player, t);
                // id is a per-iteration local, so each row's click sets its own trader as
                // chosenTarget.
                ListRow(cargoTraderList, id == chosenTarget, found && pays, false, found ? ShortName(t) : Tr.T("Unknown trader"),
                    !found ? Tr.T("Not found yet") : pays ? Tr.T("Pays") : Tr.T("Not yet"), pays ? QuestUi.Green : QuestUi.Grey,
                    () => { chosenTarget = id; Refresh(); });
            }

            // If chosenTarget isn't among the destinations, target is null and the pins are
            // hidden.
            TraderDefinition target = destinations.FirstOrDefault(t => t.Id == chosenTarget);
            Vector3 at = Vector3.zero;
            // Pins need MapLevel and a known position for the target. Below MapLevel the position
            // isn't even looked up.
            bool there = level >= MapLevel && target != null && ItBridge.TryTraderPosition(target.Id, out at);
            MapPins(at, there ? target : null);
            if (level < MapLevel) ShutNotice(cargoMapBox.transform, Tr.T("The map"), MapLevel, new Vector2(12f, -12f));

            // A reward must match both the target trader and the chosen cargo.
            RewardDefinition reward = target != null && chosenCargo != null
                ? RewardRegistry.Rewards.FirstOrDefault(r => r.TraderId == target.Id && r.TreasureId == chosenCargo.Id) : null;
            // Below PayLevel only a locked notice is shown, and no reward slot.
            if (level < PayLevel) ShutNotice(rewardRow, Tr.T("Reward"), PayLevel, Vector2.zero);
            else if (reward != null && trader != null)
            {
                // The ground-plane distance from cargoOrigin to the target feeds the reward
                // scaling. It is 0 when the target's position is unknown.
                float metres = ItBridge.TryTraderPosition(target.Id, out Vector3 to) ? Vector2.Distance(XZ(cargoOrigin), XZ(to)) : 0f;
                ItemDrop d = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(reward.ItemPrefab)?.GetComponent<ItemDrop>() : null;
                // Uses the localised item name when the prefab exists, otherwise the raw prefab
                // name.
                QuestSkin.Slot(rewardRow, Vector2.zero, d ? d.m_itemData.GetIcon() : null,
                    d ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : reward.ItemPrefab,
                    RewardScaling.GetRewardAmount(reward.BaseAmount, trader.BiomeTier, target.BiomeTier, metres), out _);
            }

            // While waiting, the buy button shows the remaining days. It is enabled only for
            // Available cargo at ListLevel or above.
            SetButton(acceptButton, acceptLabel, info != null && info.State == CState.Wait ? DaysWord(info.Cooldown) : Tr.T("Buy"),
                info != null && info.State == CState.Available && level >= ListLevel);
            // Cancel is enabled only while an order for this cargo is held.
            SetButton(abortButton, abortLabel, Tr.T("Cancel"), info?.Order != null);
        }

        /// <summary>The two pins, their names and the rope between, fitted into the map area; a null target hides them.</summary>
        private static bool MapPins(Vector3 there, TraderDefinition target)
        {
            bool show = target != null;
            foreach (Component c in new Component[] { mapPinHere, mapPinThere, mapRope, mapNameHere, mapNameThere }) c.gameObject.SetActive(show);
            if (!show) return false;
            Vector2 a = XZ(cargoOrigin), b = XZ(there), mid = (a + b) / 2f;
            // The span is floored at 1 so two pins at the same spot don't divide by zero.
            float span = Mathf.Max(Vector2.Distance(a, b), 1f);
            // Fits the span into 70% of the map area's shorter side, using MapW * 0.6 before
            // layout gives the area a size. For a 300 by 200 area and a 500 m span: 200 * 0.7 /
            // 500 = 0.28, so the pins land 140 px apart.
            float scale = (Mathf.Min(mapArea.rect.width, mapArea.rect.height) > 0f ? Mathf.Min(mapArea.rect.width, mapArea.rect.height) : MapW * 0.6f) * 0.7f / span;
            // Positions are taken relative to the midpoint, so the pair sits centred in the map.
            Vector2 pa = (a - mid) * scale, pb = (b - mid) * scale;
            mapPinHere.anchoredPosition = pa;
            mapPinThere.anchoredPosition = pb;
            // Each name sits 36 px below its pin.
            mapNameHere.rectTransform.anchoredPosition = pa - new Vector2(0f, 36f);
            mapNameThere.rectTransform.anchoredPosition = pb - new Vector2(0f, 36f);
            mapNameHere.text = traderName;
            mapNameThere.text = ShortName(target);
            // The rope is centred between the pins, as long as their distance and turned to their
            // angle. For pins at (-70, 0) and (70, 0) that is 140 px at 0 degrees.
            mapRope.anchoredPosition = (pa + pb) / 2f;
            mapRope.sizeDelta = new Vector2(Vector2.Distance(pa, pb), mapRope.sizeDelta.y);
            mapRope.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(pb.y - pa.y, pb.x - pa.x) * Mathf.Rad2Deg);
            return true;
        }

        private static void FinishCargoRight(bool staying)
        {
            // The layout is rebuilt first, so the scroll position applies to the new content
            // height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(cargoTraderList);
            // When staying on the same view, the saved scroll position comes back clamped to 0..1.
            // Otherwise the list jumps to the top, which is 1.
            cargoTraderScroll.verticalNormalizedPosition = staying ? Mathf.Clamp01(savedTraders) : 1f;
            // Storing the signature of what was just drawn stops CargoTick from redrawing straight
            // away.
            cargoRightSig = CargoRightSignature();
        }

        private static void CargoBuy()
        {
            Player player = Player.m_localPlayer;
            TraderDefinition trader = TraderRegistry.Traders.FirstOrDefault(t => t.Id == traderId);
            // Availability is checked again at click time, as in ContractTake.
            if (!player || trader == null || chosenCargo == null || CargoCheck(player, chosenCargo).State != CState.Available) return;
            QuestIssuing.TryBuyTreasure(player, trader, cargoOrigin, chosenCargo.Id, CargoPrice);
            OrderBook.AskSoon();
            burstUntil = Time.unscaledTime + 3f;
            Refresh();
        }

        private static void CargoCancel()
        {
            Player player = Player.m_localPlayer;
            if (!player || chosenCargo == null) return;
            CInfo info = CargoCheck(player, chosenCargo);
            // Only a held order can be cancelled. The confirm box then leaves it pending, with no
            // sea job.
            if (info.Order == null) return;
            confirmOrder = info.Order;
            seaConfirm = null;
            AskConfirm(Tr.F("Cancel {0}?", chosenCargo.DisplayName),
                Tr.F("No refund. The {0}-day cooldown remains.", ActivitySettings.CargoCooldown.Value));
        }

        /// <summary>Redraws the cargo page when either half would show something else; the log says what changed.</summary>
        private static void CargoTick()
        {
            float now = Time.unscaledTime;
            if (now < nextCargoRefresh) return;
            nextCargoRefresh = now + (now < burstUntil ? 0.25f : 1f);
            // Both halves are compared with the signatures stored at the last draw.
            string left = CargoLeftSignature(), right = CargoRightSignature();
            if (left == cargoLeftSig && right == cargoRightSig) return;
            // Only the first 20 redraws are logged. When both halves changed, the left half's
            // difference is the one reported.
            if (++cargoRedraws <= 20)
                Plugin.Instance.LoggerGarden("Cargo page redrawn: " + (left != cargoLeftSig ? FirstDifference(cargoLeftSig, left) : FirstDifference(cargoRightSig, right)));
            Refresh();
        }

        // ----- the story row --------------------------------------------------------------
        /// <summary>The story pages the player has met so far: the letters given and read, and the readable items of the steps done.</summary>
        private static List<(string Name, string Text)> StoryPages(QuestDef q)
        {
            var a = new PageScope { pages = new List<(string Title, string Text)>(), q = q };
            // The log shows no quest when none is chosen.
            if (q == null) return a.pages;
            QuestState state = QuestProgress.GetState(q);
            // Only Active or Done quests have pages.
            if (state != QuestState.Active && state != QuestState.Done) return a.pages;
            // Letters given on accept come first, before any step's pages.
            foreach (RewardDef r in q.GiveOnAccept) AddReadablePage(r.Prefab, ref a);
            // A done quest shows every step. Otherwise the step index is clamped to the objective
            // count, so step 2 of 5 gives the pages of objectives 0 and 1.
            int reached = state == QuestState.Done ? q.Objectives.Count : Mathf.Min(QuestProgress.Step(q), q.Objectives.Count);
            for (int i = 0; i < reached; i++)
            {
                ObjectiveDef o = q.Objectives[i];
                AddPage(o.ReadTitle, o.ReadText, ref a);
                // Extra pages are filed under the objective's ReadTitle.
                if (o.Pages != null) foreach (string page in o.Pages) AddPage(o.ReadTitle, page, ref a);
                AddReadablePage(o.Item, ref a);
                AddReadablePage(o.GiveItem, ref a);
            }
            return a.pages;
        }

        private static void BuildStory(RectTransform parent)
        {
            Vector2 tl = new Vector2(0f, 1f);
            storyRow = QuestUi.Rect("StoryRow", parent, tl, tl, new Vector2(RightX, -StoryTop), new Vector2(RightW, StoryRowH));
            RectTransform view = QuestUi.Rect("Viewport", storyRow, tl, tl, Vector2.zero, Vector2.zero);
            QuestUi.Stretch(view, 0f);
            // The mask clips any cells that run past the viewport.
            view.gameObject.AddComponent<RectMask2D>();
            // The cells run the row's width; about five scrolls fit, more are clipped by the mask.
            storyCells = QuestUi.Rect("Cells", view, tl, tl, Vector2.zero, new Vector2(RightW, StoryRowH));
            HorizontalLayoutGroup lay = storyCells.gameObject.AddComponent<HorizontalLayoutGroup>();
            lay.spacing = 6f;
            // Cells keep their preferred width and stretch to the full row height.
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = false;
            lay.childForceExpandHeight = true;
            // The row scrolls sideways only.
            storyRowScroll = storyRow.gameObject.AddComponent<ScrollRect>();
            storyRowScroll.viewport = view;
            storyRowScroll.content = storyCells;
            storyRowScroll.horizontal = true;
            storyRowScroll.vertical = false;
            storyRowScroll.scrollSensitivity = 30f;
            // The row starts hidden and is shown elsewhere when it has pages.
            storyRow.gameObject.SetActive(false);
        }

        private static void HideStory()
        {
            // The null check covers calls made before BuildStory has run.
            if (storyRow != null) storyRow.gameObject.SetActive(false);
        }
    }
}
