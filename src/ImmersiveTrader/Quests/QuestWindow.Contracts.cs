/*
 * Runs the trader's contracts board inside the quest window. OpenContracts resets every mode flag
 * to the board's hunting page, builds the window once, shows and scales it, frees the cursor and
 * asks the order book for fresh data before Refresh. BuildContracts creates the page tabs, the
 * info inset, the body layout, the tracking button and a confirmation overlay, all hidden until
 * RefreshContracts turns them on. RefreshContracts rebuilds the hunting page from Listed and
 * Check, which work out each task's state from issued orders, the scroll in the inventory, boss
 * availability and a cooldown; page 1 goes to RefreshSea instead. FinishLayout then forces layout
 * rebuilds, restores scroll positions and stores a Signature for later comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ImmersiveTrader.Models;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestWindow
    {
        // ----- the contracts panel, opened from the trader window ------------------
        internal static bool OpenContracts(string id, string name, Transform anchor)
        {
            // Returns false and changes nothing when there is no local player, no front GUI
            // canvas, or the game runs headless, so the caller knows the panel did not open.
            if (!Player.m_localPlayer || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless())
                return false;

            // Every mode flag is reset on each opening so dungeon, log or cargo state left from an
            // earlier use cannot leak in; contractMode together with boardMode selects the board,
            // and page 0 is the hunting tasks.
            logMode = dungeonMode = false;
            chosenDungeon = null;
            levelFor = null;
            contractMode = boardMode = true;
            cargoMode = false;
            contractPage = 0;
            chosenContract = null;
            inContracts = false;
            traderId = id;
            traderName = name;
            Anchor = anchor;
            selected = null;

            // The widget tree is built once and kept; later openings only show root again.
            if (!root)
                Build();

            root.SetActive(true);
            // The scale is set again on every opening so a changed scale setting is picked up.
            root.transform.localScale = Vector3.one * QuestUi.Scale();
            // Game input is blocked and the cursor freed and unlocked so the player can click the
            // window without the game reacting.
            GUIManager.BlockInput(true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            // Fresh order data is requested, nextCooldownAsk at zero makes the next cooldown
            // request due at once, and burstUntil is set three seconds ahead in unscaled time,
            // which a paused or slowed time scale does not stretch.
            OrderBook.AskSoon();
            nextCooldownAsk = 0f;
            burstUntil = Time.unscaledTime + 3f;
            Refresh();
            return true;
        }

        private static void SwitchPage(int page)
        {
            // Clicking the tab of the page already open does nothing, which avoids an extra order
            // request and rebuild.
            if (contractPage == page)
                return;

            contractPage = page;
            // A newly opened page asks for fresh order data the same way OpenContracts does.
            OrderBook.AskSoon();
            nextCooldownAsk = 0f;
            Refresh();
        }

        /// <summary>The two page tabs the contracts panel asks for, as the PNGs laid
        /// in NorvaNoTrader/Assets; a missing file keeps the tab it had before.</summary>
        internal static Sprite TabIcon(string name)
        {
            // A cached sprite is returned at once. Failed loads are never stored, so a missing
            // file is looked for again on each call.
            if (tabIcons.TryGetValue(name, out Sprite have) && have != null)
                return have;
            // For the name "TabHunting" this gives the resource
            // "ImmersiveTrader.Assets.TabHunting.png" and the second name
            // "ImmersiveTraderTabHunting".
            string project = "ImmersiveTrader.Assets." + name + ".png";
            string canon = "ImmersiveTrader" + name;
            Sprite fresh = EmbeddedAssets.LoadSprite(project, canon, null,
                "Tab icon " + name + " missing; the tab keeps its old picture.",
                false, true, FilterMode.Trilinear);
            if (fresh != null)
                tabIcons[name] = fresh;
            // May return null; the icon helpers below chain ?? fallbacks on that.
            return fresh;
        }
        /// <summary>
        /// The hunting tab falls back to the quest tab icon; the contracts tab tries the parchment
        /// icon before that.
        /// </summary>
        private static Sprite HuntIcon() => TabIcon("TabHunting") ?? QuestTabIcon();
        private static Sprite ContractsIcon() =>
            TabIcon("TabContracts") ?? ContractIconRegistry.Parchment ?? QuestTabIcon();

        // ----- the contracts panel ----------------------------------------------------
        private static void BuildContracts(Transform b)
        {
            Vector2 tl = new Vector2(0, 1);

            // The two tabs sit at TabX(0) and TabX(1) and switch pages when clicked; they start
            // hidden and ExtraTabs shows them.
            pageHunt = PageTab("PageHunt", b, TabX(0), false, HuntIcon(),
                out pageHuntFace, out pageHuntFrame, out pageHuntBook, () => SwitchPage(0));
            pageContracts = PageTab("PageContracts", b, TabX(1), true, ContractsIcon(),
                out pageContractsFace, out pageContractsFrame, out pageContractsBook, () => SwitchPage(1));
            pageHunt.gameObject.SetActive(false);
            pageContracts.gameObject.SetActive(false);

            contractInfo = QuestSkin.Inset("ContractInfo", b, new Vector2(RightX, -322f),
                new Vector2(RightW, ContractInfoH), 0.42f).rectTransform;
            // rowY is the downward offset of the next row, and ContractRow advances it by
            // InfoRowH. Hunt goes at 5, the reduction row at 5 + InfoRowH, and the manual step
            // puts Cooldown at 5 + 2 × InfoRowH.
            float rowY = 5f;
            infoKill = ContractRow(Tr.T("Hunt"), ref rowY, out _);
            BuildCutRow(rowY);
            rowY += InfoRowH;
            infoCooldown = ContractRow(Tr.T("Cooldown"), ref rowY, out infoCooldownTag);
            contractInfo.gameObject.SetActive(false);

            // contractBody holds the page's text lines; the vertical layout sets child sizes,
            // stretching each line to the full width but giving it only its preferred height.
            contractBody = QuestUi.Rect("ContractBody", content, tl, tl,
                Vector2.zero, Vector2.zero);
            VerticalLayoutGroup lay = contractBody.gameObject.AddComponent<VerticalLayoutGroup>();
            lay.spacing = 6;
            lay.padding = new RectOffset(2, 2, 0, 6);
            lay.childControlWidth = lay.childControlHeight = true;
            lay.childForceExpandWidth = true;
            lay.childForceExpandHeight = false;
            contractBody.gameObject.SetActive(false);

            tracking = QuestSkin.Button("Tracking", b, Vector2.zero,
                new Vector2(150f, TrackH), out trackingLabel);
            // The tracking label shrinks to fit between CargoPrice and 15 so longer translated
            // text stays on the button.
            trackingLabel.resizeTextForBestFit = true;
            trackingLabel.resizeTextMinSize = CargoPrice;
            trackingLabel.resizeTextMaxSize = 15;
            tracking.onClick.AddListener(ToggleTracking);
            tracking.gameObject.SetActive(false);

            // The confirmation overlay is parented to root, so root must already exist when this
            // runs.
            BuildConfirm();
        }

        /// <summary>
        ///     Whether the open surface has anything to track: one of the player's own
        ///     active quests, the hunting task the board is showing, or the chosen
        ///     contract.
        /// </summary>
        private static bool Trackable(Player player, out bool hidden)
        {
            // Cargo mode, or dungeon mode outside the log, has nothing to track; && binds tighter
            // than ||, so logMode only matters with dungeonMode.
            hidden = false;
            if (!player || cargoMode || dungeonMode && !logMode) return false;
            if (!contractMode)
            {
                // Off the board, only the selected quest counts, and only while it is Active;
                // hidden means it is not tracked.
                if (selected == null || QuestProgress.GetState(selected) != QuestState.Active)
                    return false;
                hidden = !QuestProgress.IsTracked(selected);
                return true;
            }
            if (contractPage == 0)
            {
                // On the hunting page, the player must carry the chosen contract's task scroll;
                // its HUD key decides hidden.
                ItemDrop.ItemData scroll = chosenContract == null
                    ? null
                    : QuestHud.TaskScroll(player, chosenContract);
                if (scroll == null) return false;
                hidden = QuestHud.Hidden(player, QuestHud.TaskKey(scroll));
                return true;
            }
            // On the contracts page, the sea order for this trader and seaChosen is used, keyed
            // the same way.
            SeaOrder sea = SeaContracts.Get(player, traderId, seaChosen);
            if (sea == null) return false;
            hidden = QuestHud.Hidden(player, sea.Key(player));
            return true;
        }

        private static void ShowTracking()
        {
            if (tracking == null) return;
            Player player = Player.m_localPlayer;
            bool show = Trackable(player, out bool hidden);
            tracking.gameObject.SetActive(show);
            if (!show) return;
            RectTransform r = (RectTransform)tracking.transform;
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(0, 1);
            // The button sits higher on the contracts board than on the other views.
            r.anchoredPosition = new Vector2(682f, contractMode && boardMode ? -60f : -82f);
            SetButton(tracking, trackingLabel,
                hidden ? Tr.T("Show Tracking") : Tr.T("Hide Tracking"), true);
        }

        private static void ToggleTracking()
        {
            Player player = Player.m_localPlayer;
            // Trackable is checked again so the click acts only on what is showing now, and hidden
            // decides which way to toggle.
            if (!Trackable(player, out bool hidden)) return;
            if (!contractMode)
            {
                if (hidden) QuestProgress.Track(selected);
                else QuestProgress.Untrack(selected);
            }
            else if (contractPage == 0)
                QuestHud.ToggleHidden(player, QuestHud.TaskKey(QuestHud.TaskScroll(player, chosenContract)));
            else
                QuestHud.ToggleHidden(player, SeaContracts.Get(player, traderId, seaChosen).Key(player));
            // Refreshing flips the label between Show and Hide Tracking.
            Refresh();
        }

        /// <summary>
        /// 1 gives "1 day"; 3 gives "3 days" through the format string.
        /// </summary>
        private static string DaysWord(int days) =>
            days == 1 ? Tr.T("1 day") : Tr.F("{0} days", days);

        // ----- the two contract pages ----------------------------------------------
        private static float TabX(int index) => PageX0 + index * 72f;

        /// <summary>
        /// Only x changes; each tab keeps the height set when it was built.
        /// </summary>
        private static void SetTabX(Button tab, float x)
        {
            RectTransform r = (RectTransform)tab.transform;
            r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
        }

        /// <summary>
        /// With show false both tabs are hidden; otherwise both are moved back into place and only
        /// the open page's tab is drawn as selected.
        /// </summary>
        private static void ExtraTabs(bool show, int open)
        {
            if (pageHunt == null) return;

            pageHunt.gameObject.SetActive(show);
            pageContracts.gameObject.SetActive(show);
            if (!show) return;

            SetTabX(pageHunt, TabX(0));
            SetTabX(pageContracts, TabX(1));
            PageTabLook(pageHunt, pageHuntBook, open == 0);
            PageTabLook(pageContracts, pageContractsBook, open == 1);
        }

        private static void AdjustBar(bool tabs)
        {
            // The bar is at least PageBarLen wide and grows to fit the label plus TrackH; the
            // label is kept 12 units narrower than the bar.
            float w = Mathf.Max(PageBarLen, pageLabel.preferredWidth + TrackH);
            RectTransform r = pageBar.transform as RectTransform;
            r.sizeDelta = new Vector2(w, r.sizeDelta.y);
            pageLabel.rectTransform.sizeDelta = new Vector2(w - 12f, pageLabel.rectTransform.sizeDelta.y);

            // The underline has a fixed length of 180, and a child named "Light", when present, is
            // given the same length.
            float len = 180f;
            RectTransform line = pageLine.transform as RectTransform;
            line.sizeDelta = new Vector2(len, line.sizeDelta.y);
            if (line.Find("Light") is RectTransform halo)
                halo.sizeDelta = new Vector2(len, halo.sizeDelta.y);
        }

        private static void BuildCutRow(float rowY)
        {
            Vector2 tl = new Vector2(0, 1);
            // The star row is only made when the font is available, so infoCutStars can stay null;
            // LayoutHunt checks for that.
            TMP_FontAsset font = GUIManager.Instance.TMP_AveriaSansLibre;
            if (font != null)
            {
                RectTransform box = QuestUi.Rect("CutStars", contractInfo, tl, tl,
                    new Vector2(TagW, -(rowY + 3f)), new Vector2(ScrollCellW, 20f));
                infoCutStars = QuestUi.Tmp(box.gameObject, font);
                infoCutStars.fontSize = 19f;
                infoCutStars.alignment = TextAlignmentOptions.Left;
                infoCutStars.raycastTarget = false;
                infoCutStars.enableWordWrapping = false;
                infoCutStars.richText = true;
            }
            infoCutText = QuestUi.Label("CutText", contractInfo, tl, tl,
                new Vector2(202f, -(rowY + 5f)), new Vector2(308f, 20),
                16, QuestUi.Green, TextAnchor.UpperLeft);
            OneLine(infoCutText, 11);
        }

        /// <summary>Shows or hides the reduction row and moves the Cooldown row, the
        /// info box and the story box to fit.</summary>
        private static void LayoutHunt(int percent, int level)
        {
            // A percent of zero or below hides the reduction row and its stars.
            bool cut = percent > 0;
            infoCutText.gameObject.SetActive(cut);
            if (infoCutStars != null)
                infoCutStars.gameObject.SetActive(cut);
            if (cut)
            {
                // One gold star for every reputation level reached.
                int full = Mathf.Clamp(level, 0, 5);
                if (infoCutStars != null)
                    infoCutStars.text =
                        "<color=#" + QuestUi.Hex(QuestUi.Title) + ">" + new string('★', full) +
                        "</color><color=#6E6A62>" +
                        new string('☆', 5 - full) + "</color>";
                infoCutText.text = Tr.F("{0}% reduction", percent);
            }

            // With the reduction row, Cooldown moves to 5 + 2 × InfoRowH; without it, to 5 +
            // InfoRowH. The tag and value keep ContractRow's 7 and 5 unit offsets.
            float cdRow = -(5f + (cut ? 2f : 1f) * InfoRowH);
            infoCooldownTag.rectTransform.anchoredPosition = new Vector2(12f, cdRow - 7f);
            infoCooldown.rectTransform.anchoredPosition = new Vector2(TagW, cdRow - 5f);

            // The box is three or two rows plus 10 tall, and its top is placed at 410 − h so its
            // bottom edge stays 410 down. The story box takes the height left between StoryTop and
            // 6 units above the info box.
            float h = ((cut ? 3f : 2f) * InfoRowH) + 10f;
            contractInfo.sizeDelta = new Vector2(RightW, h);
            contractInfo.anchoredPosition = new Vector2(RightX, -(410f - h));
            storyBox.sizeDelta = new Vector2(RightW, (410f - h) - 6f - StoryTop);
        }

        /// <summary>
        /// Places an orange tag label and a value label at the current rowY, advances rowY by one
        /// row, and returns the value label with the tag label through out.
        /// </summary>
        private static Text ContractRow(string tag, ref float rowY, out Text label)
        {
            Vector2 tl = new Vector2(0, 1);
            float y = -rowY;
            rowY += InfoRowH;
            label = QuestUi.Label(tag + "Tag", contractInfo, tl, tl,
                new Vector2(12f, y - 7f), new Vector2(PageLineY, 20),
                13, QuestUi.Orange, TextAnchor.UpperLeft);
            label.text = tag;

            Text value = QuestUi.Label(tag, contractInfo, tl, tl,
                new Vector2(TagW, y - 5f), new Vector2(414f, 20),
                16, QuestUi.Body, TextAnchor.UpperLeft);
            OneLine(value, 11);
            return value;
        }

        // ----- the confirmation box, over the whole board ---------------------------
        private static void BuildConfirm()
        {
            // The dim layer stretches over the whole window and catches raycasts, so nothing
            // behind it can be clicked while the question is open.
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Image dim = QuestUi.Box("ConfirmDim", root.transform, mid, mid,
                Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.6f));
            QuestUi.Stretch(dim.rectTransform, 0f);
            dim.raycastTarget = true;
            confirmRoot = dim.gameObject;

            RectTransform panelHost = (RectTransform)QuestSkin
                .Panel(dim.transform, new Vector2(470f, 230f)).transform;
            confirmTitle = QuestUi.Label("Title", panelHost, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0, -16f), new Vector2(StripBottom, 36),
                26, QuestUi.Title, TextAnchor.MiddleCenter);
            OneLine(confirmTitle, 14);
            confirmText = QuestUi.Label("Text", panelHost, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), new Vector2(0, -58f), new Vector2(StripBottom, 90),
                16, QuestUi.Body, TextAnchor.UpperCenter, true, false);

            confirmYes = QuestSkin.Button("ConfirmYes", panelHost, new Vector2(20, 16),
                new Vector2(205, PickerH), out confirmYesLabel);
            confirmNo = QuestSkin.Button("ConfirmNo", panelHost, new Vector2(245, 16),
                new Vector2(205, PickerH), out confirmNoLabel);
            OneLine(confirmYesLabel, 12);
            OneLine(confirmNoLabel, 12);
            // Yes goes on to ConfirmCancel; No only closes the box.
            confirmYes.onClick.AddListener(ConfirmCancel);
            confirmNo.onClick.AddListener(HideConfirm);
            confirmRoot.SetActive(false);
        }

        private static void HideConfirm()
        {
            // Both pending orders are cleared so a later Yes cannot act on one that is no longer
            // shown.
            if (confirmRoot != null) confirmRoot.SetActive(false);
            confirmOrder = null;
            seaConfirm = null;
        }

        // ----- the contracts page -----------------------------------------------------
        private static void HideContracts()
        {
            // Setting inContracts false makes the next FinishLayout open the lists from the top,
            // and the plain description text is shown again.
            inContracts = false;
            HideCargo();
            if (contractInfo != null) contractInfo.gameObject.SetActive(false);
            if (contractBody != null) contractBody.gameObject.SetActive(false);
            if (descText != null) descText.gameObject.SetActive(true);
            HideConfirm();
        }

        /// <summary>The days left on this player's cooldown for a task; on a client
        /// the server-signed cache is read, else the last value seen.</summary>
        private static int CooldownQuiet(Player player, TraderActivityDefinition c) =>
            CooldownQuiet(player, c.TraderId, "contract", c.Id);

        private static int CooldownQuiet(Player player, string trader, string kind, string id)
        {
            // The key takes the form player id, kind and id joined by "|", for example
            // "<id>|contract|<task>".
            string key = player.GetPlayerID() + "|" + kind + "|" + id;
            int days;
            // On a client, the server's cached value is used, clamped at zero. Without one, the
            // last value seen is used, and without that the result is 0 and nothing is stored. A
            // server, or a game with no ZNet, works the days out locally.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                if (MultiplayerNetwork.TryGetCachedCooldown(player, trader, kind, id, out int cached))
                    days = Math.Max(0, cached);
                else if (!knownCooldown.TryGetValue(key, out int last))
                    return 0;
                else
                    days = last;
            }
            else
            {
                days = ItemPurchaseCooldown.DaysLeftForDisplay(player, trader, kind, id,
                    ActivitySettings.PurchaseDays(kind));
            }
            knownCooldown[key] = days;
            return days;
        }

        /// <summary>Every task the trader offers now, plus retired ones the player
        /// still holds or has lost.</summary>
        private static List<TraderActivityDefinition> Listed(Player player)
        {
            // Tasks on offer come first; retired ones are appended after them.
            List<TraderActivityDefinition> list = TraderActivityRegistry.OfferedBy(traderId).ToList();
            // A retired task stays listed while the player's order for it is open.
            foreach (TraderActivityDefinition retired in TraderActivityRegistry.Activities
                .Where(x => x.TraderId == traderId && x.Retired))
            {
                // A retired task is added only while its state is Held or Lost, so finished or
                // unused retired tasks drop off the list.
                CState state = Check(player, retired).State;
                if (state == CState.Held || state == CState.Lost) list.Add(retired);
            }
            return list;
        }

        private static void AskCooldowns(Player player)
        {
            // Calls DaysLeftForDisplay for every listed task and ignores the result, using the
            // hunting task cooldown setting. An exception from one task is swallowed so the
            // remaining tasks are still asked.
            foreach (TraderActivityDefinition d in Listed(player))
            {
                try
                {
                    ItemPurchaseCooldown.DaysLeftForDisplay(player, d.TraderId, "contract", d.Id,
                        ActivitySettings.HuntingTaskCooldown.Value);
                }
                catch (Exception)
                {
                }
            }
        }

        private static CInfo Check(Player player, TraderActivityDefinition c)
        {
            CInfo info = new CInfo();
            // The first contract order in the order book for this trader and task is taken, if
            // there is one.
            HashSet<string> carried = MultiplayerNetwork.CarriedOrderTokens(player);
            foreach (MultiplayerIssuedLedger.Order order in OrderBook.All)
                if (order.Kind == "contract" && order.Trader == c.TraderId && order.Subject == c.Id)
                {
                    info.Order = order;
                    break;
                }

            // The held scroll is the first inventory item the player owns whose contract metadata
            // reads the same task id.
            ItemDrop.ItemData scroll = player.GetInventory().GetAllItems()
                .FirstOrDefault(x => ItemOwnership.IsContractOwner(x, player) &&
                    ContractMetadata.TryRead(x, out string id, out _, out _) && id == c.Id);
            bool held = scroll != null;
            // The required amount comes from the order if there is one, else from the scroll's
            // metadata with the task's own amount as default, else 0.
            info.IssuedRequired = info.Order?.Required ?? (scroll != null
                ? ContractMetadata.GetRequiredAmount(scroll, c.RequiredAmount) : 0);

            info.Cooldown = CooldownQuiet(player, c);

            // An order makes the state Held when its token is carried or the scroll is held, and
            // Lost otherwise. Without an order, a held scroll is Held, an unavailable boss is
            // Gone, a cooldown above zero is Wait, and anything else is Available. For example, no
            // order, no scroll and 2 days left gives Wait.
            info.State = info.Order != null ? (carried.Contains(info.Order.Token) || held ? CState.Held : CState.Lost)
                : held ? CState.Held
                : !HildirBossLedger.Available(c.TargetPrefab) ? CState.Gone
                : info.Cooldown > 0 ? CState.Wait
                : CState.Available;
            return info;
        }

        /// <summary>The sentence a row shows for the state of a task.</summary>
        private static string StateWords(CInfo info)
        {
            switch (info.State)
            {
                case CState.Held:
                    return Tr.T("You hold this contract");
                case CState.Lost:
                    return Tr.T("Taken - not in your backpack");
                case CState.Wait:
                    // A cooldown of 1 adds no "s"; 2 reads "Available in 2 Valheim days".
                    return Tr.F("Available in {0} Valheim day{1}", info.Cooldown, info.Cooldown == 1 ? "" : "s");
                case CState.Gone:
                    return Tr.T("The bounty is gone");
                default:
                    return Tr.T("Available");
            }
        }

        private static Color StateColour(CState state)
        {
            switch (state)
            {
                // Wait and Gone both fall to the default grey.
                case CState.Available: return new Color(0.59f, 0.78f, 0.59f);
                case CState.Held: return QuestUi.Orange;
                case CState.Lost: return Amber;
                default: return QuestUi.Grey;
            }
        }

        // The last cooldown seen, keyed by player + kind + target.
        private static readonly Dictionary<string, int> knownCooldown = new Dictionary<string, int>();

        /// <summary>A summary of what the hunting page shows, so it is only rebuilt
        /// when something on it changes.</summary>
        private static string Signature()
        {
            // Returns an empty string with no player or trader, and leaves page 1 to SeaSignature.
            // Otherwise it joins the page, the chosen id and the order count with each listed
            // task's base kills, state number, cooldown and order token, so a change to any of
            // them gives a different string.
            Player player = Player.m_localPlayer;
            if (!player || string.IsNullOrEmpty(traderId)) return "";
            if (contractPage == 1) return SeaSignature();
            StringBuilder sb = new StringBuilder();
            sb.Append(contractPage).Append('|').Append(chosenContract?.Id).Append('|')
                .Append(OrderBook.All.Count).Append('|');
            foreach (TraderActivityDefinition c in Listed(player))
            {
                CInfo info = Check(player, c);
                sb.Append(ActivitySettings.BaseKills(c)).Append(':').Append((int)info.State).Append(':')
                    .Append(info.Cooldown).Append(':').Append(info.Order?.Token).Append(';');
            }
            return sb.ToString();
        }

        private static void SaveScroll()
        {
            // Positions are only saved while the contracts view is shown and both scroll views
            // exist.
            if (!inContracts || listScroll == null || descScroll == null) return;
            savedList = listScroll.verticalNormalizedPosition;
            savedBody = descScroll.verticalNormalizedPosition;
        }

        private static void RefreshContracts()
        {
            Player player = Player.m_localPlayer;
            bool hunt = contractPage == 0;

            HideCargo();
            windowTitle.gameObject.SetActive(false);
            // The quest and dungeon tabs are shown only off the board, and drawn unselected.
            pageQuests.gameObject.SetActive(!boardMode);
            pageDungeons.gameObject.SetActive(!boardMode);
            if (!boardMode)
            {
                PageTabLook(pageQuests, pageQuestsBook, false);
                PageTabLook(pageDungeons, pageDungeonsBook, false);
            }
            ExtraTabs(true, hunt ? 0 : 1);
            pageLine.SetActive(true);
            pageBar.SetActive(true);
            pageLabel.text = hunt ? Tr.T("Hunting Tasks") : Tr.T("Contracts");
            AdjustBar(true);
            RectTransform barRect = pageBar.transform as RectTransform;
            // The page bar is moved under the open page's tab.
            barRect.anchoredPosition = new Vector2(TabX(hunt ? 0 : 1), barRect.anchoredPosition.y);
            PlaceHead(true);

            ShowStanding();

            strip.gameObject.SetActive(false);
            dungeonInfo.gameObject.SetActive(false);
            rewardRow.gameObject.SetActive(true);
            abortButton.gameObject.SetActive(true);
            acceptButton.gameObject.SetActive(true);
            descScroll.gameObject.SetActive(true);
            logScroll.gameObject.SetActive(false);
            descText.gameObject.SetActive(false);
            contractBody.gameObject.SetActive(true);
            // Reward icons are destroyed on every refresh and built again by ShowReward.
            foreach (Transform t in rewardRow) Object.Destroy(t.gameObject);
            // Lines are destroyed rather than hidden, and detached first.
            for (int i = contractBody.childCount - 1; i >= 0; i--)
            {
                // The loop runs backwards because detaching a child shifts the indices of the ones
                // after it. Detaching takes the line out of the layout now, so the forced rebuilds
                // in FinishLayout in this same frame no longer count it.
                Transform child = contractBody.GetChild(i);
                child.SetParent(null, false);     // the Destroy is deferred a frame
                Object.Destroy(child.gameObject);
            }

            // The contracts page is filled by RefreshSea, which leaves out all of the hunting code
            // below.
            if (!hunt) { RefreshSea(player); return; }

            // --- the hunting tasks ---------------------------------------------------
            List<TraderActivityDefinition> list = Listed(player);
            // The chosen task is kept while it is still listed; otherwise the first one is chosen,
            // or null when the list is empty.
            if (chosenContract == null || !list.Contains(chosenContract))
                chosenContract = list.FirstOrDefault();
            foreach (TraderActivityDefinition c in list) AddContractRow(c, player);
            contractInfo.gameObject.SetActive(true);
            // The layout starts without the reduction row, and the reward row is placed under the
            // info box.
            LayoutHunt(0, 0);
            rewardRow.anchoredPosition = new Vector2(RightX, -416f);

            TraderActivityDefinition def = chosenContract;
            if (def == null)
            {
                // With no task, the texts are cleared, a grey line says there are no tasks, and
                // both buttons are disabled.
                titleText.text = stateText.text = infoKill.text = infoCooldown.text = "";
                BodyLine(Tr.F("{0} has no hunting tasks for you.", traderName), 17, QuestUi.Grey, false);
                SetButton(acceptButton, acceptLabel, Tr.T("Take"), false);
                SetButton(abortButton, abortLabel, Tr.T("Cancel"), false);
                FinishLayout();
                return;
            }
            CInfo check = Check(player, def);
            titleText.text = def.Title;
            stateText.text = StateWords(check);
            stateText.color = StateColour(check.State);

            ShowHunt(def, check, player);
            FillMonsters(def, TraderReputation.GetLevel(player, traderId));
            ShowReward(def, player);

            // Take works only when Available, and Cancel only when an issued order is Held or
            // Lost. Wait with 3 days left shows a disabled "3 days" button in place of Take.
            bool canTake = check.State == CState.Available;
            bool canAbort = check.Order != null &&
                            (check.State == CState.Held || check.State == CState.Lost);
                SetButton(acceptButton, acceptLabel,
                    check.Cooldown > 0 && check.State != CState.Gone ? DaysWord(check.Cooldown) : Tr.T("Take"),
                    canTake);
                SetButton(abortButton, abortLabel, Tr.T("Cancel"), canAbort);
            FinishLayout();
        }

        /// <summary>Rebuilds the layout the hunt and contract pages share and restores
        /// their scroll positions.</summary>
        private static void FinishLayout()
        {
            // The list is measured, and if it is taller than its scroll view by more than half a
            // unit, the viewport gives 9 units on the right to the scrollbar. The list is rebuilt
            // again because the narrower width can change line heights.
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            bool overflow = list.rect.height > ((RectTransform)listScroll.transform).rect.height + 0.5f;
            listScroll.viewport.offsetMax = new Vector2(overflow ? -9f : 0f, 0);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            LayoutRebuilder.ForceRebuildLayoutImmediate(contractBody);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);

            // The same trader, page and task keep their place; anything new opens
            // from the top.
            bool resumed = inContracts;
            // resumed is true when the last FinishLayout ran and HideContracts has not run since.
            inContracts = true;
            string show = traderId + "|" + contractPage + "|" + chosenContract?.Id;
            // A value of 1 is the top. The list keeps its place whenever resumed; the body keeps
            // its place only when trader, page and task all match the last showing.
            listScroll.verticalNormalizedPosition = resumed ? Mathf.Clamp01(savedList) : 1f;
            descScroll.verticalNormalizedPosition = resumed && bodyFor == show
                ? Mathf.Clamp01(savedBody) : 1f;
            bodyFor = show;
            // The stored signature lets a later refresh compare against it and skip rebuilding an
            // unchanged page.
            contractSignature = Signature();
        }
    }
}
