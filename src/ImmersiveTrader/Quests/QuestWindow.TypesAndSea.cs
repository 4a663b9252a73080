/*
 * Builds the quest window's lower step strip, the button tints, the reward slots and the whole
 * sea-contract page, and holds small records and lookup tables used across the partial class.
 * RefreshSea rebuilds the sea page from SeaContracts queries on each call: it corrects the
 * selected job, adds one clickable row per offered job, fills the body lines, the shard slot and
 * the buttons, then calls FinishLayout. Row clicks, SeaAccept and SeaAskCancel change state and
 * then go back through Refresh, so the page is redrawn rather than patched. SeaSignature folds the
 * same inputs into one string. ShowStrip sizes its block from estimated text rows and shrinks the
 * story box above it to fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using ImmersiveTrader.Models;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestWindow
    {
        private enum CState { Available, Held, Lost, Wait, Gone }
        private enum Standing { Known, Locked, NotFound }
        /// <summary>
        /// Per-contract view state: its availability state, a cooldown count, a required count and
        /// the ledger order it refers to, if any.
        /// </summary>
        private sealed class CInfo
        {
            public CState State;
            public int Cooldown;
            public int IssuedRequired;
            public MultiplayerIssuedLedger.Order Order;
        }
        /// <summary>
        /// Carries the page list being built and the quest whose title fills in for untitled pages;
        /// AddPage and AddReadablePage take it by ref.
        /// </summary>
        private struct PageScope
        {
            public List<(string Title, string Text)> pages;
            public QuestDef q;
        }
        /// <summary>
        /// One requirement chip in the strip: Met true draws a filled green mark, false an unfilled
        /// mark, and null only a small dot with no mark.
        /// </summary>
        private sealed class Need
        {
            public string Text;
            public bool? Met;
        }

        private static string chosenTarget = "";
        private static float savedTraders = 1f;
        private static string cargoLeftSig = "", cargoRightSig = "";
        /// <summary>
        /// Reflection handles to Minimap's m_explored and m_exploredOthers fields, resolved once
        /// when the class is first used.
        /// </summary>
        private static readonly FieldInfo exploredField = AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly FieldInfo exploredOthersField = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        private static string contractSignature = "";
        private static float savedList = 1f, savedBody = 1f;
        private static string bodyFor = "";
        /// <summary>
        /// Warm tint for a reputation shortfall: the reputation stars and a row's "Requires
        /// reputation" subtitle.
        /// </summary>
        private static readonly Color Amber = new Color(1f, 0.72f, 0.18f, 1f);

        /// <summary>
        /// Rebuilds the need row from scratch on every call, so any labels or marks from the
        /// previous step are destroyed first.
        /// </summary>
        private static void ShowStrip(string tag, string now,
            List<Need> needs, string secondTag = null, string secondLine = null)
        {
            stepTag.text = tag;
            stepText.text = now;
            foreach (Transform c in needRow) UnityEngine.Object.Destroy(c.gameObject);
            const float contentW = 414f;                      // inside the boxed block
            Vector2 tl = new Vector2(0f, 1f);
            // otherLines counts the rows under the rule; it stays 0 when there is neither a second
            // line nor a need, which hides the rule and tag below.
            int lines = Lines(stepText, contentW), otherLines = 0;
            needTag.GetComponent<Text>().text = secondTag ?? Tr.T("Requires");
            if (secondLine != null)
            {
                Text other = QuestUi.Label("Line", needRow, tl, tl, Vector2.zero, new Vector2(contentW, 20f), 14, QuestUi.Body, TextAnchor.UpperLeft, outline: true);
                other.text = secondLine;
                otherLines = Lines(other, contentW);
                other.rectTransform.sizeDelta = new Vector2(contentW, otherLines * 20f);
            }
            if (needs != null && needs.Count > 0)
            {
                // Needs reset the row count to 1, replacing any count taken from secondLine, and
                // are laid out left to right as chips.
                float x = 0f; otherLines = 1;
                foreach (Need n in needs)
                {
                    Text t = QuestUi.Label("Need", needRow, tl, tl, Vector2.zero, new Vector2(contentW, 20f), 14,
                        n.Met == true ? QuestUi.Green : QuestUi.Body, TextAnchor.UpperLeft, outline: true);
                    t.text = n.Text;
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    // Each chip's text is capped at contentW - 20 so the 20-unit mark column plus
                    // text always fits on an empty row.
                    float w = Mathf.Min(t.preferredWidth + 2f, contentW - 20f);
                    // Wraps only when the row already holds a chip, so a single wide chip never
                    // loops; on a fourth row the chip is destroyed and the rest are dropped.
                    if (x > 0f && x + 20f + w > contentW)
                    {
                        if (otherLines == 3) { UnityEngine.Object.Destroy(t.gameObject); break; }
                        otherLines++; x = 0f;
                    }
                    float y = -(otherLines - 1) * 20f;
                    if (n.Met != null) QuestSkin.Mark(needRow, new Vector2(x, y - 2f), 14f, n.Met.Value, false, 0.8f); // ◆/◇
                    else QuestUi.Box("Dot", needRow, tl, tl, new Vector2(x + 5f, y - 7f), new Vector2(4f, 4f), QuestUi.HudBeige).raycastTarget = false;
                    t.rectTransform.anchoredPosition = new Vector2(x + 20f, y);
                    t.rectTransform.sizeDelta = new Vector2(w, 20f);
                    // Step is mark column (20) + text width + gap (18); e.g. a 100-wide chip at
                    // x=0 moves the next one to x=138.
                    x += 20f + w + 18f;
                }
            }
            // The block: step text, the ruled Requires list, and the bottom edge
            // pinned to y=430 so longer text grows upward into the story.
            float stripH = 14f + (lines + otherLines) * 20f;     // 7 above + 7 below, labels
            // Height is 7 padding above and below plus 20 per row; e.g. 2 step rows and 1 need row
            // give 14 + 60 = 74, and the strip top moves up by that much.
            strip.anchoredPosition = new Vector2(RightX, -(StripBottom - stripH));
            strip.sizeDelta = new Vector2(RightW, stripH);
            stepText.rectTransform.sizeDelta = new Vector2(contentW, lines * 20f);
            // The rule sits just under the step text: 7 + 20 per step row, e.g. 47 for two rows.
            float row = 7f + lines * 20f;                        // rule above the list
            bool hasNeeds = otherLines > 0;
            stripRule.gameObject.SetActive(hasNeeds);
            needTag.gameObject.SetActive(hasNeeds);
            stripRule.anchoredPosition = new Vector2(8f, -row);
            needTag.anchoredPosition = new Vector2(12f, -(row + 5f));
            needRow.anchoredPosition = new Vector2(TagW, -(row + 4f));
            // Kept at least one row tall even when there is nothing under the rule.
            needRow.sizeDelta = new Vector2(contentW, Mathf.Max(otherLines, 1) * 20f);
            // The story block ends just above the strip.
            storyBox.sizeDelta = new Vector2(RightW, StripBottom - stripH - 8f - StoryTop);
        }

        // Text rows estimated from the preferred width, clamped to three.
        private static int Lines(Text t, float width) =>
            string.IsNullOrEmpty(t.text) ? 1 :
            Mathf.Clamp(Mathf.CeilToInt(t.preferredWidth / (width * 0.93f)), 1, 3);

        // Medium stone while active, mute idle, green when done; Abort is red.
        private static void SetButton(Button b, Text label, string text, bool enabled)
        {
            // The whole "||" chain is the ternary's condition: red covers Abort, Cancel while in
            // contract or cargo mode, and the confirm button in those modes; only the accept
            // button reading Complete turns green.
            Color intended = b == abortButton && (text == Tr.T("Abort") || ((contractMode || cargoMode) && text == Tr.T("Cancel")))
                || ((contractMode || cargoMode) && b == confirmYes) ? new Color(0.96f, 0.36f, 0.28f, 1f)
                : b == acceptButton && text == Tr.T("Complete") ? QuestUi.Green : QuestSkin.ButtonColor;
            Color intend = intended;
            label.text = text;
            b.interactable = enabled;
            // A disabled button keeps its text but shows it in a fixed grey instead of the
            // intended color.
            label.color = enabled ? intend : new Color(0.5f, 0.48f, 0.45f, 1f);
            // The inscribed edge takes the button's own color; it is the colored part.
            Transform edge = b.transform.Find("Edge");
            // Buttons without an Edge child stop here, with only label and interactable set.
            if (!edge) return;
            edge.gameObject.SetActive(enabled);
            Image bar = edge.GetComponent<Image>();
            Outline glow = edge.GetComponent<Outline>();
            // An Outline on the edge takes the color; only when there is none is the edge Image
            // itself tinted.
            if (glow) glow.effectColor = new Color(intend.r, intend.g, intend.b, 0.9f);
            else if (bar) bar.color = new Color(intend.r, intend.g, intend.b, 0.95f);
        }

        /// <summary>
        /// Lays reward slots left to right, each slot's returned width plus an 8-unit gap, at most
        /// seven slots.
        /// </summary>
        private static void AddRewards(QuestDef q)
        {
            float x = 0f;
            // Items from the linked mod are shown only while its quest rewards are enabled.
            foreach (RewardDef r in q.Rewards.Where(rw => !DrarinorLink.IsDrarinorItem(rw.Prefab) || DrarinorLink.QuestRewardsEnabled()).Take(7))
            {
                // Without an ObjectDB or a matching prefab the slot still appears, with no icon
                // and the raw prefab name.
                ItemDrop d = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(r.Prefab)?.GetComponent<ItemDrop>() : null;
                Sprite icon = d ? d.m_itemData.GetIcon() : null;
                string name = d ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : r.Prefab;
                QuestSkin.Slot(rewardRow, new Vector2(x, 0f), icon, name, r.Amount, out Vector2 size);
                x += size.x + 8f;
            }
        }

        /// <summary>
        /// Joins the sea settings, the chosen job and, for each job, its refusal text, "free", or
        /// its step with ready flag; any change to these inputs changes the string.
        /// </summary>
        private static string SeaSignature()
        {
            Player player = Player.m_localPlayer;
            // With no local player the result is the empty string.
            if (!player) return "";
            StringBuilder sig = new StringBuilder("sea|").Append(ActivitySettings.SeaContractCooldown.Value).Append('|')
                .Append(ActivitySettings.SeaContractLifetime.Value).Append('|').Append((int)seaChosen);
            foreach (SeaJob job in Enum.GetValues(typeof(SeaJob)))
            {
                SeaOrder order = SeaContracts.Get(player, traderId, job);
                sig.Append('|').Append(order == null
                    ? (SeaContracts.Refusal(player, traderId, job) ?? "free")
                    : order.Step.ToString() + SeaContracts.Ready(player, order).ToString());
            }
            return sig.ToString();
        }

        private static void RefreshSea(Player player)
        {
            // The sea page uses no contract info panel, so the story box takes the full pane
            // height.
            contractInfo.gameObject.SetActive(false);
            storyBox.sizeDelta = new Vector2(RightW, PaneH);
            TraderDefinition trader = SeaContracts.Trader(traderId);
            // If the trader does not offer the remembered job, the selection falls back to Pirates
            // before anything is drawn.
            if (!SeaContracts.Offers(trader, seaChosen)) seaChosen = SeaJob.Pirates;
            // Distinct keeps enum members that share a value from producing two identical rows.
            foreach (SeaJob job in Enum.GetValues(typeof(SeaJob)).Cast<SeaJob>().Distinct())
            {
                if (SeaContracts.Offers(trader, job)) AddSeaRow(job, player);
            }
            SeaOrder order = SeaContracts.Get(player, traderId, seaChosen);
            string refusal = order == null ? SeaContracts.Refusal(player, traderId, seaChosen) : null;
            titleText.text = SeaContracts.Title(traderId, seaChosen);
            // Reputation-shut contracts show an empty state line; the row list carries the
            // reputation message instead.
            bool shut = order == null && SeaContracts.ShutByReputation(player, traderId, seaChosen);
            stateText.text = order != null
                ? (SeaContracts.Ready(player, order) ? Tr.T("Ready to complete") : Tr.T("You hold this contract"))
                : shut ? "" : refusal ?? Tr.T("Available");
            // Held orders are orange, contracts with no refusal green, refused ones grey; a held
            // order never has a refusal since refusal is only asked for when no order exists.
            stateText.color = order != null ? QuestUi.Orange : refusal == null ? new Color(0.59f, 0.78f, 0.59f) : QuestUi.Grey;
            BodyLine(SeaContracts.About(traderId, seaChosen), 17, QuestUi.Body, false);
            if (order != null)
            {
                // Lists every step up to and including the current one; finished steps are green,
                // the current one plain.
                for (int i = 0; i <= order.Step; i++)
                    BodyLine("- " + SeaContracts.StepText(order, i), 16, i < order.Step ? QuestUi.Green : QuestUi.Body, false);
            }
            BodyLine(Tag(Tr.T("Price"), Tr.F("{0} coins", 200)), 16, QuestUi.Body, false);
            BodyLine(Tag(Tr.T("Time limit"), Tr.F("{0} days", ActivitySettings.SeaContractLifetime.Value)), 16, QuestUi.Body, false);
            SeaReputationLine(player);
            BodyLine(Tag(Tr.T("Cooldown"), Tr.F("{0} days", ActivitySettings.SeaContractCooldown.Value)), 16, QuestUi.Body, false);
            TraderDefinition owner = SeaContracts.Trader(traderId);
            if (owner != null && ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(SeaContracts.ShardOf(owner));
                ItemDrop shard = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (shard != null)
                {
                    Sprite[] icons = shard.m_itemData.m_shared.m_icons;
                    // Shows the trader's shard item with a fixed count of 3, using the first icon
                    // when the item has any.
                    QuestSkin.Slot(rewardRow, Vector2.zero, icons != null && icons.Length != 0 ? icons[0] : null,
                        Localization.instance.Localize(shard.m_itemData.m_shared.m_name), 3, out Vector2 _, 3.ToString());
                }
            }
            if (order != null)
            {
                // Complete is clickable only at the board and only once SeaContracts reports the
                // order ready.
                SetButton(acceptButton, acceptLabel, Tr.T("Complete"), boardMode && SeaContracts.Ready(player, order));
            }
            else
            {
                int wait = SeaContracts.DaysToWait(player, traderId, seaChosen);
                // Without an order the button shows the remaining wait in days, or Take, and is
                // clickable at the board only when nothing refuses the contract.
                SetButton(acceptButton, acceptLabel, wait > 0 ? DaysWord(wait) : Tr.T("Take"), boardMode && refusal == null);
            }
            SetButton(abortButton, abortLabel, Tr.T("Cancel"), order != null);
            FinishLayout();
        }

        private static void SeaReputationLine(Player player)
        {
            // Required reputation is fixed at 2 of 5; the clamp keeps it inside the star range.
            int needed = Mathf.Clamp(2, 0, 5);
            Color tint = TraderReputation.GetLevel(player, traderId) >= needed ? QuestUi.Title : Amber;
            Text line = BodyLine(Tag(Tr.T("Reputation"), ""), 16, QuestUi.Body, false);
            TMP_FontAsset font = GUIManager.Instance.TMP_AveriaSansLibre;
            // Without the TMP font the line falls back to plain "2 / 5" text instead of stars.
            if (font == null)
            {
                line.text = Tag(Tr.T("Reputation"), needed + " / 5");
                return;
            }
            Vector2 left = new Vector2(0f, 0.5f);
            // The star label is parented to the body line and starts right where the line's own
            // text ends.
            TextMeshProUGUI stars = QuestUi.Tmp(QuestUi.Rect("RepStars", line.transform, left, left,
                new Vector2(line.preferredWidth, 0f), new Vector2(120f, 22f)).gameObject, font);
            stars.fontSize = 19f;
            stars.alignment = TextAlignmentOptions.MidlineLeft;
            stars.raycastTarget = false;
            stars.enableWordWrapping = false;
            stars.richText = true;
            // Draws the required count as filled stars in the pass or shortfall tint, then the
            // rest up to five as hollow grey stars.
            stars.text = "<color=#" + QuestUi.Hex(tint) + ">" + new string('★', needed) + "</color><color=#6E6A62>"
                + new string('☆', 5 - needed) + "</color>";
        }

        /// <summary>
        /// Adds one selectable row for a sea job; its look depends on whether the job is chosen,
        /// open (no order and no refusal) or held.
        /// </summary>
        private static void AddSeaRow(SeaJob job, Player player)
        {
            SeaOrder order = SeaContracts.Get(player, traderId, job);
            bool chosen = job == seaChosen;
            bool open = order == null && SeaContracts.Refusal(player, traderId, job) == null;
            bool held = order != null;
            Vector2 tl = new Vector2(0f, 1f);
            RectTransform row = QuestUi.Rect("Contract", list, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, PageOpenH));
            Image bg = row.gameObject.AddComponent<Image>();
            bg.color = Color.white;
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            ColorBlock colors = button.colors;
            // Unchosen rows are transparent at rest and only tint on hover; the chosen row keeps
            // an orange wash.
            Color rest = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.47f) : new Color(1f, 1f, 1f, 0f);
            colors.normalColor = rest;
            colors.selectedColor = rest;
            colors.highlightedColor = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.66f) : new Color(1f, 1f, 1f, 0.12f);
            colors.pressedColor = new Color(1f, 1f, 1f, 0.28f);
            colors.colorMultiplier = 1f;
            colors.fadeDuration = 0.08f;
            // Disabled shares the rest color, so a non-interactable row looks unchanged.
            colors.disabledColor = rest;
            button.colors = colors;
            QuestUi.NoFade(bg, rest);
            LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = PageOpenH;
            layout.minHeight = PageOpenH;
            if (chosen) QuestSkin.Frame(row);
            QuestSkin.Mark(row, new Vector2(10f, -10f), 18f, open, held, open ? 0.85f : 0.45f);
            Text title = QuestUi.Label("Text", row, tl, tl, Vector2.zero, Vector2.zero, 17,
                open || held ? QuestUi.Body : QuestUi.Grey, TextAnchor.MiddleLeft, true, true);
            title.text = SeaContracts.Title(traderId, job);
            Across(title, 36f, 6f, CarryH, 8f);
            OneLine(title, 12);
            // Only a row that is neither held nor open can be shut by reputation, which picks the
            // amber subtitle.
            bool shut = !held && !open && SeaContracts.ShutByReputation(player, traderId, job);
            Text sub = QuestUi.Label("Sub", row, tl, tl, Vector2.zero, Vector2.zero, 13,
                held ? QuestUi.Orange : shut ? Amber : QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
            sub.text = held ? Tr.T("You hold this contract")
                : open ? Tr.T("Available")
                : shut ? Tr.F("Requires reputation {0}", 2)
                : SeaContracts.Refusal(player, traderId, job);
            Across(sub, 36f, 31f, 18f, 8f);
            OneLine(sub, 11);
            // Copies the job into a local so the click handler stores this row's job.
            SeaJob captured = job;
            button.onClick.AddListener(() =>
            {
                seaChosen = captured;
                // A click only changes the selection; Refresh then redraws the whole page, rows
                // included.
                Refresh();
            });
        }

        /// <summary>
        /// One action serves both buttons: it completes the chosen job's order if one is held,
        /// otherwise takes a new one, then redraws.
        /// </summary>
        private static void SeaAccept()
        {
            Player player = Player.m_localPlayer;
            // Does nothing away from the board or without a local player, matching the accept
            // button's enabled rule.
            if (!player || !boardMode) return;
            if (SeaContracts.Get(player, traderId, seaChosen) != null)
                SeaContracts.Complete(player, traderId, seaChosen);
            else
                SeaContracts.Take(player, traderId, seaChosen);
            Refresh();
        }

        private static void SeaAskCancel()
        {
            Player player = Player.m_localPlayer;
            // Cancelling asks for confirmation only when an order for the chosen job is held.
            if (!player || SeaContracts.Get(player, traderId, seaChosen) == null) return;
            seaConfirm = seaChosen;
            // seaConfirm is set and confirmOrder cleared so the shared dialog refers to the sea
            // contract, not a ledger order.
            confirmOrder = null;
            confirmTitle.text = Tr.F("Cancel {0}?", SeaContracts.Title(traderId, seaChosen));
            confirmText.text = Tr.F("No refund. The {0}-day cooldown remains.", ActivitySettings.SeaContractCooldown.Value);
            SetButton(confirmYes, confirmYesLabel, Tr.T("Confirm cancellation"), true);
            SetButton(confirmNo, confirmNoLabel, Tr.T("Keep order"), true);
            confirmRoot.SetActive(true);
            // Moved last among its siblings so the dialog draws above the rest of the window.
            confirmRoot.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Reflection handle to Minimap.IsExplored taking a Vector3 position.
        /// </summary>
        private static readonly MethodInfo explored = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) }, null);
        /// <summary>
        /// Adds a page only when its text is non-empty and not already present by text; an empty
        /// title falls back to the quest's title.
        /// </summary>
        private static void AddPage(string title, string text, ref PageScope a)
        {
            if (!string.IsNullOrEmpty(text) && a.pages.All(p => p.Text != text))
                a.pages.Add((string.IsNullOrEmpty(title) ? a.q.Title : title, text));
        }
        /// <summary>
        /// Looks the prefab up among readable items, whose key is the title to translate and whose
        /// value is the page text.
        /// </summary>
        private static void AddReadablePage(string prefab, ref PageScope a)
        {
            if (!string.IsNullOrEmpty(prefab) && QuestItems.Readable.TryGetValue(prefab, out KeyValuePair<string, string> n))
                AddPage(Tr.T(n.Key), n.Value, ref a);
        }
        private static string storyShownFor = "";


        /// <summary>
        /// Four tiers; index i lines up with DifficultyNames[i] and MonstersAt[i], from green easy
        /// to red overwhelming.
        /// </summary>
        private static readonly UnityEngine.Color[] DifficultyColors = { new UnityEngine.Color(0.45f, 0.90f, 0.45f, 1f),
            new UnityEngine.Color(1.00f, 0.86f, 0.25f, 1f), new UnityEngine.Color(1.00f, 0.55f, 0.15f, 1f),
            new UnityEngine.Color(0.95f, 0.22f, 0.18f, 1f) };

        private static readonly string[] DifficultyNames =
            { Tr.N("Easy"), Tr.N("Medium"), Tr.N("Hard"), Tr.N("Overwhelming") };

        private static readonly string[] MonstersAt =
            { Tr.N("Standard"), Tr.N("Standard / one star"), Tr.N("One star"), Tr.N("Two stars") };

        private static readonly Dictionary<string, Sprite> tabIcons = new Dictionary<string, Sprite>();
    }
}
