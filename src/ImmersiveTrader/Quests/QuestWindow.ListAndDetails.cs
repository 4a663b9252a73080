/*
 * Builds the quest window's trader and quest list rows, the log view, the header and the detail
 * pane from the player's quest, tally and reputation state. Each row is a Button with a
 * fixed-height LayoutElement. Its click handler writes the shared static selection, traderId or
 * selected, and then calls Refresh. ShowLog and ShowDetails both clear rewardRow first, then set
 * the title, state and description texts, fill the strip through ShowStrip, and enable the accept
 * and abort buttons to match the quest's state. PlaceHead lays out the header for either a trader
 * or the log and ends with ShowTally, which ShowStanding also calls after it updates the
 * reputation texts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests;

internal static partial class QuestWindow
{
    /// <summary>
    /// Takes the chosen dungeon, local player and level into locals. It returns silently if any is
    /// missing, if DaysLeft is still above zero, or if the level is not Allowed.
    /// </summary>
    private static void StartDungeon()
    {
        TraderDungeon dungeon = chosenDungeon;
        Player player = Player.m_localPlayer;
        int level = chosenLevel;
        if (dungeon == null || player == null || TraderDungeonApi.DaysLeft(player, dungeon) > 0 || !TraderDungeonApi.Allowed(dungeon, level))
        {
            return;
        }
        // The anchor is captured before Close runs and is then handed to TryStart. The window
        // closes whether or not the start works, so a failure shows up only as the centre message.
        Transform anchor = Anchor;
        Close();
        if (!TraderDungeonApi.TryStart(player, dungeon, anchor, level))
        {
            player.Message(MessageHud.MessageType.Center, Tr.F("The way into {0} will not open.", Tr.T(dungeon.Name)));
        }
    }

    /// <summary>One trader in the list: its name, its stars or its state, and what was done for it.</summary>
    private static void AddTraderRow(string id)
    {
        // current marks the row of the trader now shown. It drives the orange tint, the frame and
        // the brighter text colours below.
        bool current = id == traderId;
        Player player = Player.m_localPlayer;
        Standing standing = StandingOf(id);
        // Only Known traders get stars. Locked and NotFound rows show a state icon instead and
        // grey name text.
        bool known = standing == Standing.Known;
        RectTransform row = QuestUi.Rect("Trader", list, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, 48f));
        Image bg = row.gameObject.AddComponent<Image>();
        bg.color = Color.white;
        Button button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        ColorBlock colors = button.colors;
        // The current row uses the orange at alpha 0.47 for both normal and selected, so keeping
        // focus after a click does not change its look. Other rows rest at a faint white of 0.05.
        Color normal = current ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.47f) : new Color(1f, 1f, 1f, 0.05f);
        colors.normalColor = normal;
        colors.selectedColor = normal;
        colors.highlightedColor = current ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.66f) : new Color(1f, 1f, 1f, 0.14f);
        colors.pressedColor = new Color(1f, 1f, 1f, 0.28f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        button.colors = colors;
        QuestUi.NoFade(bg, normal);
        LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
        // The min and preferred heights both equal the rect's 48, so the layout group cannot
        // stretch or squeeze a trader row.
        layout.preferredHeight = 48f;
        layout.minHeight = 48f;
        if (current)
        {
            QuestSkin.Frame(row);
        }
        Text name = QuestUi.Label("Name", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 17,
            !known ? QuestUi.Grey : current ? QuestUi.Title : QuestUi.Body, TextAnchor.MiddleLeft, true, true);
        name.text = NameOf(id);
        Across(name, 10f, 4f, CarryH, LevelW);
        OneLine(name, 12);
        if (known)
        {
            QuestSkin.Stars(row, TraderReputation.GetLevel(player, id));
        }
        else
        {
            QuestSkin.StateIcon(row, standing == Standing.Locked ? "TraderLockedIcon" : "TraderNotFoundIcon",
                standing == Standing.Locked ? "(locked)" : Tr.T("NOT FOUND"));
        }
        Text sub = QuestUi.Label("Sub", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 12,
            current ? new Color(1f, 0.89f, 0.71f) : QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
        // With no quests in the catalog for this trader, the "Quests" part is left out of the sub
        // line.
        int quests = QuestCatalog.ForTrader(id).Count();
        int cargo = TraderTally.Get(player, "cargo", id);
        // For example, a found trader with 2 of 5 quests done, 3 contracts and 7 cargo reads
        // "Quests 2/5     Contracts 3     Cargo 7". NotFound shows nothing, and legendary_mieteg
        // shows only its cargo tally as deliveries.
        sub.text = standing == Standing.NotFound ? ""
                 : id == "legendary_mieteg" ? Tr.F("Deliveries {0}", cargo)
                 : (quests > 0 ? Tr.F("Quests {0}/{1}     ", Count(id, QuestState.Done), quests) : "") +
                   Tr.F("Contracts {0}     Cargo {1}", TraderTally.Get(player, "contract", id), cargo);
        Across(sub, 10f, TrackH, 16f, 6f);
        OneLine(sub, CargoPrice);
        // Switching trader clears the selected quest, so no quest from the previous trader stays
        // chosen when Refresh rebuilds the view.
        button.onClick.AddListener(() =>
        {
            traderId = id;
            selected = null;
            Refresh();
        });
    }

    /// <summary>
    /// A grey "Locked..." placeholder row in logList with a dimmed mark at alpha 0.4. Its height is
    /// pinned to PageX0 through the LayoutElement.
    /// </summary>
    private static void AddHiddenRow()
    {
        RectTransform row = QuestUi.Rect("Hidden", logList, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, PageX0));
        LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = PageX0;
        layout.minHeight = PageX0;
        QuestSkin.Mark(row, new Vector2(12f, -10f), 14f, false, false, 0.4f);
        Text text = QuestUi.Label("Text", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 15, QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
        text.text = Tr.T("Locked...");
        Across(text, 36f, 6f, 22f, 6f);
    }

    /// <summary>
    /// A plain grey message row of fixed height 40 in logList, showing the given text unchanged.
    /// </summary>
    private static void AddNote(string text)
    {
        RectTransform row = QuestUi.Rect("Note", logList, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, 40f));
        LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = 40f;
        layout.minHeight = 40f;
        Text label = QuestUi.Label("Text", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, 16, QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
        label.text = text;
        Across(label, 12f, 8f, CarryH, 6f);
    }

    /// <summary>The log of the one trader: the player in the head, the trader and its finished quests
    /// under it, and the chosen quest in the strip with its rewards and story.</summary>
    private static void ShowLog(Standing standing, List<QuestDef> all)
    {
        // Old reward entries go before AddRewards adds new ones. Unity's Object.Destroy is
        // deferred to the end of the frame, so destroying children while walking them does not
        // disturb the loop.
        foreach (Transform c in rewardRow) { Object.Destroy(c.gameObject); }
        // With no local player the header is left empty rather than throwing.
        header.text = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "";
        titleText.text = traderName;
        // done counts only the quests in all. For example, 3 finished of 8 reads "3 / 8 quests
        // done", while a Known trader with an empty list gets an empty state line.
        int done = all.Count(q => QuestProgress.GetState(q) == QuestState.Done);
        stateText.text = standing == Standing.NotFound ? Tr.T("Not found")
                       : standing == Standing.Locked ? Tr.T("Locked")
                       : all.Count > 0 ? Tr.F("{0} / {1} quests done", done, all.Count)
                       : "";
        stateText.color = standing == Standing.Known ? QuestUi.HudBeige : QuestUi.Grey;
        QuestDef quest = selected;
        // The strip takes one of four forms: nothing selected, an available quest with its first
        // step and needs, a finished quest, or any other state shown at its current step.
        bool available = quest != null && QuestProgress.GetState(quest) == QuestState.Available;
        if (quest == null)
        {
            ShowStrip(Tr.T("Active"), Tr.T("None"), null, null, null);
        }
        else if (available)
        {
            int steps = quest.Objectives.Count;
            ShowStrip(Tr.T("First step"),
                steps > 0 ? quest.Objectives[0].Text + (steps > 1 ? Tr.F("  <color=#{0}>({1} steps)</color>", QuestUi.Hex(QuestUi.HudGrey), steps) : "") : "",
                Needs(quest), null, null);
            AddRewards(quest);
        }
        else if (QuestProgress.GetState(quest) == QuestState.Done)
        {
            ShowStrip(Tr.T("Completed"), quest.Title, null, null, null);
            AddRewards(quest);
        }
        else
        {
            // The step counter is capped at the last objective index, so a counter that has run
            // past the end still reads "Step 4 / 4" for four objectives, not "5 / 4".
            int step = Mathf.Min(QuestProgress.Step(quest), quest.Objectives.Count - 1);
            // The position is nullable so that QuestHud.Line still gets a call when no local
            // player exists.
            Vector3? at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : null;
            ShowStrip(Tr.T("Active"), quest.Title, null, Tr.F("Step {0} / {1}", step + 1, quest.Objectives.Count),
                QuestHud.Line(quest, step, at, true));
            AddRewards(quest);
        }
        ShowStory(quest);
        // Abort is offered only for Active quests. In the log the accept button always reads Close
        // and stays enabled.
        bool abort = quest != null && QuestProgress.GetState(quest) == QuestState.Active;
        SetButton(abortButton, abortLabel, Tr.T("Abort"), abort);
        SetButton(acceptButton, acceptLabel, Tr.T("Close"), true);
    }

    /// <summary>The head of the window: a trader's name in the large face with its stars beside it and the
    /// reputation to the right, or the small name over the reputation on the left.</summary>
    private static void PlaceHead(bool trader)
    {
        Vector2 top = new Vector2(0.5f, 1f);
        RectTransform head = header.rectTransform;
        if (trader)
        {
            Player player = Player.m_localPlayer;
            // The level is clamped to 0..5 so the two repeated star strings never get a negative
            // count. Without a player or trader it shows 0 stars.
            int level = player != null && !string.IsNullOrEmpty(traderId) ? Mathf.Clamp(TraderReputation.GetLevel(player, traderId), 0, 5) : 0;
            header.font = GUIManager.Instance.NorseBold;
            header.fontSize = 30;
            header.color = QuestUi.Title;
            // preferredWidth is read only after the font, size and text are set, because it
            // depends on all three. The extra 8 gives the name some slack.
            float nameW = header.preferredWidth + 8f;
            float starsW = 0f;
            if (headerStars != null)
            {
                // The level's worth of filled stars, then hollow stars up to five. For example,
                // level 2 gives two filled and three hollow.
                headerStars.text = "<color=#" + QuestUi.Hex(QuestUi.Title) + ">" + new string('★', level) + "</color><color=#6E6A62>" + new string('☆', 5 - level) + "</color>";
                // Regenerating the mesh now makes preferredWidth below reflect the new star text.
                headerStars.ForceMeshUpdate();
                starsW = headerStars.preferredWidth + 4f;
            }
            float gap = starsW > 0f ? 12f : 0f;
            // Name and stars are centred as one group around the top centre, with left pivots. For
            // a 200-wide name and 80-wide stars: gap 12, left -146, name from -146 to 54, stars
            // starting at 66.
            float left = -(nameW + gap + starsW) / 2f;
            head.anchorMin = head.anchorMax = top;
            head.pivot = new Vector2(0f, 1f);
            head.anchoredPosition = new Vector2(left, -8f);
            head.sizeDelta = new Vector2(nameW, 40f);
            if (headerStars != null)
            {
                RectTransform stars = headerStars.rectTransform;
                stars.anchorMin = stars.anchorMax = top;
                stars.pivot = new Vector2(0f, 1f);
                stars.anchoredPosition = new Vector2(left + nameW + gap, -13f);
                stars.sizeDelta = new Vector2(starsW, TrackH);
                headerStars.gameObject.SetActive(true);
            }
            // In trader mode the reputation text, points, bar and fill move right to x 301. The
            // fill sits 1 unit in and 1 down so it lies inside the bar.
            float x = 301f;
            repText.rectTransform.anchoredPosition = new Vector2(x, -50f);
            repPoints.rectTransform.anchoredPosition = new Vector2(x + 178f, -50f);
            repBar.rectTransform.anchoredPosition = new Vector2(x, -73f);
            repFill.anchoredPosition = new Vector2(x + 1f, -74f);
        }
        else
        {
            // Outside trader mode the saved headerFont is restored, the name is centred by its top
            // pivot, the stars are hidden, and the reputation block moves to the left and lower.
            header.font = headerFont;
            header.fontSize = 19;
            header.color = QuestUi.Body;
            head.anchorMin = head.anchorMax = top;
            head.pivot = top;
            head.anchoredPosition = new Vector2(0f, -58f);
            head.sizeDelta = new Vector2(500f, InfoRowH);
            if (headerStars != null)
            {
                headerStars.gameObject.SetActive(false);
            }
            repText.rectTransform.anchoredPosition = new Vector2(30f, -100f);
            repPoints.rectTransform.anchoredPosition = new Vector2(208f, -100f);
            repBar.rectTransform.anchoredPosition = new Vector2(30f, -123f);
            repFill.anchoredPosition = new Vector2(31f, -124f);
        }
        ShowTally();
    }

    /// <summary>The tallies of a trader: cargo delivered, hunting tasks and contracts done.</summary>
    private static void ShowTally()
    {
        // Appends a count to a label in size 13 grey.
        string Val(int n) => "  <size=13><color=#" + QuestUi.Hex(QuestUi.Grey) + ">" + n + "</color></size>";

        Player player = Player.m_localPlayer;
        // Tallies show only outside log mode with a player and a trader. Cargo mode hides the
        // contract lines, and the contract board hides the cargo line.
        bool shown = !logMode && player != null && !string.IsNullOrEmpty(traderId);
        bool board = contractMode && boardMode;
        tallyContracts.gameObject.SetActive(shown && !cargoMode);
        tallyCargo.gameObject.SetActive(shown && !board);
        tallyNew.gameObject.SetActive(shown && !cargoMode);
        if (!shown)
        {
            return;
        }
        float x = 582f;
        tallyCargo.rectTransform.anchoredPosition = new Vector2(x, -14f);
        // Visible lines stack down from -14 in steps of 22. On the board, where cargo is hidden,
        // contracts move up into the top slot.
        tallyContracts.rectTransform.anchoredPosition = new Vector2(x, board ? -14f : -36f);
        tallyNew.rectTransform.anchoredPosition = new Vector2(x, board ? -36f : -58f);
        int cargo = TraderTally.Get(player, "cargo", traderId);
        // This trader shows only the cargo line, relabelled as deliveries. The early return keeps
        // the contract texts from being written.
        if (traderId == "legendary_mieteg")
        {
            tallyContracts.gameObject.SetActive(false);
            tallyNew.gameObject.SetActive(false);
            tallyCargo.text = Tr.T("Deliveries done") + Val(cargo);
            return;
        }
        tallyCargo.text = Tr.T("Cargo delivered") + Val(cargo);
        tallyContracts.text = Tr.T("Hunting tasks done") + Val(TraderTally.Get(player, "contract", traderId));
        tallyNew.text = Tr.T("Contracts done") + Val(TraderTally.Get(player, "newcontract", traderId));
    }

    private static void ShowStanding()
    {
        // The timestamp moves two unscaled seconds ahead before the early return, so it advances
        // on every call even when nothing is drawn.
        nextStanding = Time.unscaledTime + 2f;
        Player player = Player.m_localPlayer;
        if (player == null || string.IsNullOrEmpty(traderId))
        {
            return;
        }
        int points = TraderReputation.Get(player, traderId);
        int level = TraderReputation.LevelOf(points);
        int next = TraderReputation.NextLevelAt(points);
        repText.text = Tr.F("Reputation {0}  -  {1}", level, TraderReputation.NameOf(level));
        repPoints.text = points + " / " + next;
        // The fill width is 256 times the clamped share of points toward the next level. For
        // example, 150 of 200 gives 192.
        repFill.sizeDelta = new Vector2(256f * Mathf.Clamp01((float)points / next), 4f);
        ShowTally();
    }

    /// <summary>One quest in the list: its mark, its title and how far it has come.</summary>
    private static void AddRow(QuestDef q, bool locked = false, float indent = 0f, RectTransform into = null, bool click = true)
    {
        QuestState state = QuestProgress.GetState(q);
        bool done = state == QuestState.Done;
        bool active = state == QuestState.Active;
        // A row is chosen only when it is clickable, so display-only rows never get the highlight
        // or frame even if their quest is selected.
        bool chosen = click && q == selected;
        Vector2 topLeft = new Vector2(0f, 1f);
        // The row goes into the given container, or into list when none is passed.
        RectTransform row = QuestUi.Rect("Row", into != null ? into : list, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0f, PageOpenH));
        Image bg = row.gameObject.AddComponent<Image>();
        bg.color = Color.white;
        Button button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        button.interactable = click;
        ColorBlock colors = button.colors;
        Color normal = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.47f) : new Color(1f, 1f, 1f, 0f);
        colors.normalColor = normal;
        colors.selectedColor = normal;
        colors.highlightedColor = chosen ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.66f) : new Color(1f, 1f, 1f, 0.12f);
        colors.pressedColor = new Color(1f, 1f, 1f, 0.28f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        // disabledColor matches normal, so non-clickable rows look like resting ones instead of
        // greyed buttons.
        colors.disabledColor = normal;
        button.colors = colors;
        QuestUi.NoFade(bg, normal);
        LayoutElement layout = row.gameObject.AddComponent<LayoutElement>();
        layout.preferredHeight = PageOpenH;
        layout.minHeight = PageOpenH;
        if (chosen)
        {
            QuestSkin.Frame(row);
        }
        // indent shifts the mark and both texts right by the same amount. Locked rows dim the mark
        // to 0.4.
        QuestSkin.Mark(row, new Vector2(10f + indent, -10f), 18f, done, active, locked ? 0.4f : 0.85f);
        Text title = QuestUi.Label("Text", row, topLeft, topLeft, Vector2.zero, Vector2.zero, 17,
            done ? QuestUi.Green : locked ? QuestUi.Grey : QuestUi.Body, TextAnchor.MiddleLeft, true, true);
        title.text = q.Title;
        Across(title, 36f + indent, 6f, CarryH, 6f);
        OneLine(title, 12);
        Text sub = QuestUi.Label("Sub", row, topLeft, topLeft, Vector2.zero, Vector2.zero, 13,
            done ? new Color(0.59f, 0.78f, 0.59f) : chosen ? new Color(1f, 0.89f, 0.71f) : QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
        // Locked wins over the quest's state. Active shows a step capped at the objective count,
        // so with 3 objectives a counter of 2 reads "step 3 of 3", and so does a counter of 5.
        sub.text = locked ? Tr.F("Requires reputation level {0}", QuestProgress.NeededReputation(q))
                 : done ? Tr.T("Completed")
                 : active ? Tr.F("In progress  -  step {0} of {1}", Mathf.Min(QuestProgress.Step(q) + 1, q.Objectives.Count), q.Objectives.Count)
                 : Tr.T("Available");
        Across(sub, 36f + indent, 31f, 18f, 6f);
        OneLine(sub, 11);
        // Display-only rows return before a click handler is attached.
        if (!click)
        {
            return;
        }
        button.onClick.AddListener(() =>
        {
            selected = q;
            Refresh();
        });
    }

    /// <summary>The chosen quest on the right: its state, its text, the step it is on, what it needs and
    /// what it gives, and the buttons that fit its state.</summary>
    private static void ShowDetails(bool empty)
    {
        foreach (Transform c in rewardRow) { Object.Destroy(c.gameObject); }
        // The empty pane picks its message by mode: the log, a trader not yet open, or no quests.
        // In log mode the button is Close and enabled, otherwise Accept and disabled.
        if (empty || selected == null)
        {
            titleText.text = "";
            stateText.text = "";
            descText.text = logMode ? Tr.F("Nothing from {0} in the log yet.\n\nA quest is written down here once you take it from the trader.", traderName)
                          : !QuestProgress.TraderOpen(traderId)
                              ? Tr.F("{0} has nothing for you yet.\n\nCome back once the boss before this land is defeated.", traderName)
                              : Tr.T("No quests right now.");
            ShowStrip("", "", null, null, null);
            SetButton(acceptButton, acceptLabel, logMode ? Tr.T("Close") : Tr.T("Accept"), logMode);
            SetButton(abortButton, abortLabel, Tr.T("Abort"), false);
            return;
        }
        QuestDef quest = selected;
        QuestState state = QuestProgress.GetState(quest);
        titleText.text = quest.Title;
        // A locked quest lists one unmet need naming the required reputation level, disables both
        // buttons, and returns before roomQuest is set.
        if (state == QuestState.Locked)
        {
            stateText.text = Tr.T("Locked");
            stateText.color = QuestUi.Grey;
            descText.text = string.IsNullOrEmpty(quest.LockedText) ? Tr.T("I cannot trust you with this yet.") : quest.LockedText;
            var needs = new List<Need>
            {
                new Need { Text = Tr.F("Reputation level {0} with {1}", QuestProgress.NeededReputation(quest), traderName), Met = false }
            };
            ShowStrip(Tr.T("Locked"), Tr.F("Come back when {0} trusts you more.", traderName), needs, null, null);
            SetButton(acceptButton, acceptLabel, Tr.T("Accept"), false);
            SetButton(abortButton, abortLabel, Tr.T("Abort"), false);
            return;
        }
        // roomQuest is assigned only for quests past the locked check.
        roomQuest = quest;
        stateText.text = state == QuestState.Done ? Tr.T("Completed") : state == QuestState.Active ? Tr.T("In progress") : Tr.T("Available");
        stateText.color = state == QuestState.Done ? QuestUi.Green : state == QuestState.Active ? QuestUi.Orange : QuestUi.HudBeige;
        // A finished quest that has a "shortcut" variable and an IntroVariant opens with the
        // variant instead of its Description.
        var text = new StringBuilder(state == QuestState.Done && QuestProgress.Var(quest, "shortcut") != null && quest.IntroVariant != null
            ? quest.IntroVariant
            : quest.Description);
        string body = null;
        string heading = null;
        // A missing carried item outranks the progress and completion texts. On the last step
        // LostEndText is used when given, and otherwise LostText.
        if (QuestObjectives.CarriedMissing(quest))
        {
            string lead = QuestProgress.Step(quest) >= quest.Objectives.Count - 1 && !string.IsNullOrEmpty(quest.LostEndText) ? quest.LostEndText : quest.LostText;
            body = (string.IsNullOrEmpty(lead) ? "" : lead + "\n\n") + Tr.T("What was given to you for this quest is gone, and it is not given back. If you died, take it from your body. If you lost it, abort the quest in this window and accept it again for a new one.");
            heading = Tr.T("In progress");
        }
        else if (state == QuestState.Active && !string.IsNullOrEmpty(quest.ProgressText))
        {
            body = quest.ProgressText;
            heading = Tr.T("In progress");
        }
        else if (state == QuestState.Done)
        {
            string outcome = QuestProgress.Var(quest, "outcome");
            // A stored "outcome" variable picks the matching completion variant, falling back to
            // CompleteText when the variable or entry is absent.
            body = outcome != null && quest.CompleteVariants.TryGetValue(outcome, out string said) ? said : quest.CompleteText;
            heading = Tr.T("Completed");
        }
        if (!string.IsNullOrEmpty(body))
        {
            // The heading follows a blank line in bold orange, with the body on the line after it.
            text.Append("\n\n<color=#").Append(QuestUi.Hex(QuestUi.Orange)).Append("><b>").Append(heading).Append("</b></color>\n").Append(body);
        }
        descText.text = text.ToString().TrimEnd();
        int steps = quest.Objectives.Count;
        string stripTitle;
        string stripText;
        if (state == QuestState.Done)
        {
            stripTitle = "Done";
            stripText = steps == 1 ? Tr.T("The task is finished.") : Tr.F("All {0} steps are finished.", steps);
        }
        else if (state == QuestState.Active && steps > 0)
        {
            int step = Mathf.Min(QuestProgress.Step(quest), steps - 1);
            stripTitle = Tr.F("Step {0} / {1}", step + 1, steps);
            Vector3? at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : null;
            stripText = QuestHud.Line(quest, step, at, true);
        }
        else
        {
            stripTitle = "First step";
            stripText = steps > 0 ? quest.Objectives[0].Text + (steps > 1 ? Tr.F("  <color=#{0}>({1} steps)</color>", QuestUi.Hex(QuestUi.HudGrey), steps) : "") : "";
        }
        // Needs are listed only for Available quests. Other states get no need list.
        ShowStrip(stripTitle, stripText, state == QuestState.Available ? Needs(quest) : null, null, null);
        // A finished quest clears and hides the description and shows its steps and story in its
        // place. Any other state brings the description back.
        if (state == QuestState.Done)
        {
            descText.text = "";
            descText.gameObject.SetActive(false);
            ShowSteps(quest);
            ShowStory(quest);
        }
        else
        {
            descText.gameObject.SetActive(true);
        }
        AddRewards(quest);
        // shortcut changes only the label of an available quest. The button is enabled for
        // Available, or for Active when CanTurnIn holds.
        bool shortcut = QuestObjectives.CanShortcut(quest);
        string accept = state == QuestState.Done ? Tr.T("Completed")
                      : state == QuestState.Active ? Tr.T("Complete")
                      : shortcut ? Tr.T("Hand in")
                      : Tr.T("Accept");
        SetButton(acceptButton, acceptLabel, accept,
                  state == QuestState.Available || state == QuestState.Active && QuestObjectives.CanTurnIn(quest));
        SetButton(abortButton, abortLabel, Tr.T("Abort"), state == QuestState.Active);
        // In log mode the accept button is always overridden to an enabled Close, whatever the
        // state above chose.
        if (logMode)
        {
            SetButton(acceptButton, acceptLabel, Tr.T("Close"), true);
        }
    }

    /// <summary>What a quest needs before it is taken: the items to gather that it does not hand out itself,
    /// counted against the inventory, and its written requirements, the cold one checked against the gear.</summary>
    private static List<Need> Needs(QuestDef q)
    {
        var needs = new List<Need>();
        // Prefabs handed out on accept are left out, since the quest supplies them itself.
        var given = new HashSet<string>(q.GiveOnAccept.Select(g => g.Prefab));
        // seen keeps one line per prefab across all gather objectives, so the first objective's
        // amount is the one shown.
        var seen = new HashSet<string>();
        foreach (ObjectiveDef objective in q.Objectives.Where(o => o.Kind == ObjectiveKind.Gather))
        {
            foreach (RewardDef need in objective.Needs)
            {
                if (!given.Contains(need.Prefab) && seen.Add(need.Prefab))
                {
                    // have is capped at the amount, so holding 12 of 10 reads "10/10" and counts
                    // as met.
                    int have = Mathf.Min(QuestObjectives.ItemCount(need.Prefab), need.Amount);
                    needs.Add(new Need
                    {
                        Text = QuestObjectives.DisplayName(need.Prefab) + " " + have + "/" + need.Amount,
                        Met = have >= need.Amount
                    });
                }
            }
        }
        foreach (string requirement in q.Requirements)
        {
            needs.Add(new Need
            {
                Text = requirement,
                Met = requirement == ColdHint || requirement == Tr.T(ColdHint) ? Warm() : null
            });
        }
        return needs;
    }

    /// <summary>Whether the player resists frost.</summary>
    private static bool Warm()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        // The player counts as warm only when the frost modifier is Resistant, VeryResistant or
        // Immune. No local player counts as not warm.
        HitData.DamageModifier frost = player.GetDamageModifiers(null).GetModifier(HitData.DamageType.Frost);
        return frost == HitData.DamageModifier.Resistant
            || frost == HitData.DamageModifier.VeryResistant
            || frost == HitData.DamageModifier.Immune;
    }
}
