/*
 * Opens, fills and builds the quest window, one lazily built panel used for both a trader's quests
 * and the quest log. Open and OpenLog reset the mode flags, pick a trader and selection, call
 * Build on first use, show the root at the UI scale, take over input and the cursor, then call
 * Refresh. Close hands input and the cursor back. Build creates the widgets once and stores them
 * in the class's static fields, which the Show helpers here then refill for each quest. Tick runs
 * the contract, cargo and no-room updates and redraws the standing only when it is due.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ImmersiveTrader.Quests
{
    /// <summary>The quest window.</summary>
    internal static partial class QuestWindow
    {
        /// <summary>The story row: one scroll per story page of the quest,
        /// each opening its text in the reader.</summary>
        private static void ShowStory(QuestDef q)
        {
            // StoryPages gives each page's name and text. With no pages, or before the row exists,
            // the row is hidden instead.
            List<(string Name, string Text)> pages = StoryPages(q);
            if (storyRow == null || pages.Count == 0) { HideStory(); return; }
            // Old cells are removed back to front so the child indices stay valid. Each is
            // detached before Destroy because Destroy only takes effect at the end of the frame,
            // and a cell still parented here would be laid out next to the new ones.
            for (int i = storyCells.childCount - 1; i >= 0; i--)
            {
                Transform t = storyCells.GetChild(i);
                t.SetParent(null, false);
                UnityEngine.Object.Destroy(t.gameObject);
            }
            // The letter item's icon is looked up once per call and reused for every cell. If the
            // object database or the prefab is missing, the cells get no icon.
            ItemDrop letter = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab("IT_MikiLetter")?
                    .GetComponent<ItemDrop>() : null;
            Sprite letterIcon = letter != null ? letter.m_itemData.GetIcon() : null;
            Vector2 a = new Vector2(0, 1);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);
            foreach ((string Name, string Text) page in pages)
            {
                string name = page.Name;
                string text = page.Text;
                Image cell = QuestUi.Box("Scroll", storyCells, a, a,
                    Vector2.zero, new Vector2(ScrollCellW, 0), Color.white);
                // The LayoutElement pins each cell to ScrollCellW, so the row's layout neither
                // shrinks nor stretches it.
                LayoutElement le = cell.gameObject.AddComponent<LayoutElement>();
                le.preferredWidth = le.minWidth = ScrollCellW;
                Button b = cell.gameObject.AddComponent<Button>();
                b.targetGraphic = cell;
                // The button is transparent at rest and only tints the cell, lightly on hover and
                // more when pressed, so the scroll art underneath stays visible.
                ColorBlock keep = b.colors;
                keep.normalColor = keep.selectedColor = new Color(1, 1, 1, 0);
                keep.highlightedColor = new Color(1, 1, 1, 0.14f);
                keep.pressedColor = new Color(1, 1, 1, 0.28f);
                keep.colorMultiplier = 1f;
                keep.fadeDuration = 0.08f;
                b.colors = keep;
                QuestUi.NoFade(cell, keep.normalColor);
                if (letterIcon != null)
                {
                    Image icon = QuestUi.Box("Icon", cell.transform, top, top,
                        new Vector2(0, -1), new Vector2(36, 36), Color.white);
                    icon.sprite = letterIcon;
                    icon.preserveAspect = true;
                    // The icon ignores raycasts so clicks on it fall through to the cell's button.
                    icon.raycastTarget = false;
                }
                Text label = QuestUi.Label("Name", cell.transform, bottom, bottom,
                    new Vector2(0, 1), new Vector2(TagW, 31), 12, QuestUi.Body,
                    TextAnchor.MiddleCenter, true, false);
                label.text = name;
                // Best fit lets a long page name shrink from 12 down to 9 points instead of
                // overflowing the label.
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 9;
                label.resizeTextMaxSize = 12;
                // Each listener captures this page's own title and text, so every scroll opens its
                // own page in the reader.
                string pageTitle = name;
                string pageText = text;
                b.onClick.AddListener(() => ShowReader(pageTitle, pageText));
            }
            // The story box gives up the row's height plus a 6 px gap, and the row's top is placed
            // h + 6 below StoryTop, just under the box's new bottom.
            float h = storyBox.sizeDelta.y - StoryRowH - 6f;
            storyBox.sizeDelta = new Vector2(RightW, h);
            storyRow.anchoredPosition = new Vector2(RightX, -(StoryTop + h + 6f));
            storyRow.gameObject.SetActive(true);
            // The row scrolls back to its start only when a different quest is shown, so redrawing
            // the same quest keeps the player's scroll position.
            if (storyShownFor != q.Id)
            {
                storyShownFor = q.Id;
                storyRowScroll.horizontalNormalizedPosition = 0f;
            }
        }

        /// <summary>The steps: a vertical checklist, a mark box then the text,
        /// one row per step, inside the story's scroll.</summary>
        private static void HideSteps()
        {
            // Before the checklist is first built there is nothing to hide.
            if (stepRows != null) stepRows.gameObject.SetActive(false);
        }

        private static void ShowSteps(QuestDef q)
        {
            Vector2 a = new Vector2(0, 1);
            // The checklist container is created once, inside the story scroll's content (the
            // class field, not a local), and reused for every quest.
            if (stepRows == null)
            {
                stepRows = QuestUi.Rect("Steps", content, a, a, Vector2.zero, Vector2.zero);
                VerticalLayoutGroup v = stepRows.gameObject.AddComponent<VerticalLayoutGroup>();
                // 14 px above the first step.
                v.padding = new RectOffset(0, 0, 14, 4);
                v.spacing = 3f;
                v.childControlWidth = true;
                v.childControlHeight = true;
                // Widths are forced to the container's width so step text wraps, while heights
                // follow each row's preferred size instead of being spread out.
                v.childForceExpandWidth = true;
                v.childForceExpandHeight = false;
            }
            // Rows from the previous quest are detached and destroyed the same way as the story
            // cells.
            for (int i = stepRows.childCount - 1; i >= 0; i--)
            {
                Transform t = stepRows.GetChild(i);
                t.SetParent(null, false);
                UnityEngine.Object.Destroy(t.gameObject);
            }
            // One row per objective, in order. A quest with no objectives leaves the list empty
            // but still shown.
            foreach (ObjectiveDef o in q.Objectives)
            {
                RectTransform row = QuestUi.Rect("Step", stepRows, a, a,
                    Vector2.zero, Vector2.zero);
                VerticalLayoutGroup rv = row.gameObject.AddComponent<VerticalLayoutGroup>();
                // indented past the mark box
                rv.padding = new RectOffset(28, 0, 1, 1);
                rv.childControlWidth = true;
                rv.childControlHeight = true;
                rv.childForceExpandWidth = true;
                rv.childForceExpandHeight = false;
                QuestSkin.Mark(row, new Vector2(2, -2), 18f, true, false, 0.85f);
                // The mark is excluded from the row's layout, so the vertical group stacks only
                // the text and the mark keeps its own spot inside the 28 px indent. If no child
                // named Mark exists, nothing is changed.
                Transform mk = row.Find("Mark");
                if (mk != null)
                    mk.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Text t = QuestUi.Label("Text", row, a, a,
                    Vector2.zero, Vector2.zero, 16, QuestUi.Body,
                    TextAnchor.UpperLeft, false, false);
                t.text = o.Text;
            }
            // Making the list the last child puts it after the story text among the scroll
            // content's children.
            stepRows.SetAsLastSibling();
            stepRows.gameObject.SetActive(true);
        }

        /// <summary>Open a story page in the reader.</summary>
        private static void ShowReader(string title, string text)
        {
            QuestReader.Show(title, text);
        }

        /// <summary>Close an open story page.</summary>
        private static void HideReader()
        {
            QuestReader.Hide();
        }

        /// <summary>
        /// Unity's bool conversion of root is false both before Build and after the object is
        /// destroyed, so IsOpen is false in either case.
        /// </summary>
        internal static bool IsOpen => root && root.activeSelf;

        /// <summary>The window's root transform, or null before it is built.</summary>
        internal static RectTransform Root => root ? (RectTransform)root.transform : null;

        /// <summary>Widen the window by the shop's width.</summary>
        internal static void SetShopWidth(float w)
        {
            // Before Build this does nothing. After it, the root is BaseW plus the shop's width,
            // so w = 0 gives back the base width.
            if (root) ((RectTransform)root.transform).sizeDelta = new Vector2(BaseW + w, WindowH);
        }

        internal static void Open(
            string id,
            string name,
            Transform anchor,
            string select = null)
        {
            // Nothing opens without a local player, without the front GUI canvas, or when running
            // headless.
            if (!Player.m_localPlayer || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless()) return;
            // Every other page mode is cleared so the window opens on the trader's quests, and the
            // chosen dungeon and level are dropped too.
            logMode = false;
            dungeonMode = false;
            chosenDungeon = null;
            levelFor = null;
            contractMode = false;
            boardMode = false;
            cargoMode = false;
            traderId = id;
            traderName = name;
            Anchor = anchor;
            // A null select leaves nothing chosen. Otherwise the selection is whatever the catalog
            // returns for that id.
            selected = select == null ? null : QuestCatalog.Get(select);
            // The window is built only on the first open and kept for later ones.
            if (!root) Build();
            root.SetActive(true);
            // The scale is reapplied on each open so a changed UI scale takes effect.
            root.transform.localScale = Vector3.one * QuestUi.Scale();
            // Game input is blocked and the cursor freed while the window is up. Close reverses
            // all three settings.
            GUIManager.BlockInput(true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Refresh();
        }

        internal static void OpenLog()
        {
            if (!Player.m_localPlayer || GUIManager.CustomGUIFront == null || GUIManager.IsHeadless()) return;
            // The log has no anchor and no selection. Unlike Open, it leaves the dungeon fields as
            // they were.
            logMode = true;
            contractMode = false;
            boardMode = false;
            cargoMode = false;
            Anchor = null;
            selected = null;
            List<string> ids = Traders();
            // The current trader is kept if it still exists. Otherwise the first trader with an
            // active quest is taken, then the last one with a finished quest, then simply the
            // first. For example, with traders [A, B, C] where only C has active quests, C is
            // chosen.
            if (traderId == null || !ids.Contains(traderId))
                traderId = ids.FirstOrDefault(t => Count(t, QuestState.Active) > 0)
                    ?? ids.LastOrDefault(t => Count(t, QuestState.Done) > 0)
                    ?? ids.FirstOrDefault();
            // With no traders at all, the log does not open.
            if (traderId == null) return;
            if (!root) Build();
            root.SetActive(true);
            root.transform.localScale = Vector3.one * QuestUi.Scale();
            GUIManager.BlockInput(true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Refresh();
        }

        /// <summary>
        /// Non-legendary traders come first, each group ordered by biome tier. OrderBy is stable,
        /// so equal tiers keep the registry's order.
        /// </summary>
        private static List<string> Traders() =>
            TraderRegistry.Traders.OrderBy(t => t.IsLegendary ? 1 : 0).ThenBy(t => t.BiomeTier)
                .Select(t => t.Id).ToList();

        /// <summary>
        /// Falls back to the id itself when no trader has it.
        /// </summary>
        private static string NameOf(string id) =>
            TraderRegistry.Traders.FirstOrDefault(t => t.Id == id)?.Name ?? id;

        /// <summary>Whether a trader is met, known but locked, or not at all. A
        /// trader whose spot is explored on the minimap counts as found.</summary>
        private static Standing StandingOf(string id)
        {
            Player p = Player.m_localPlayer;
            ImmersiveTrader.Models.TraderDefinition t =
                TraderRegistry.Traders.FirstOrDefault(d => d.Id == id);
            // Without a player or a matching definition, the trader counts as not found.
            if (!p || t == null) return Standing.NotFound;
            // Any reputation, any active or finished quest, or any contract or cargo tally counts
            // as having met the trader.
            bool found = TraderReputation.Get(p, id) > 0
                || Count(id, QuestState.Done) + Count(id, QuestState.Active) > 0
                || TraderTally.Get(p, "contract", id) + TraderTally.Get(p, "cargo", id) > 0;
            // Otherwise the explored check is invoked by reflection on the minimap at the trader's
            // position. If the call throws for any reason, the trader stays not found.
            if (!found && Minimap.instance && explored != null
                && ItBridge.TryTraderPosition(id, out Vector3 at))
            {
                try { found = (bool)explored.Invoke(Minimap.instance, new object[] { at }); }
                catch (Exception) { found = false; }
            }
            if (!found) return Standing.NotFound;
            // A found trader is Known when the progression gate lets the player in, and Locked
            // when it does not.
            return ProgressionGate.CanAccessTrader(p, t) ? Standing.Known : Standing.Locked;
        }

        /// <summary>
        /// Counts the trader's catalog quests that are currently in the given state.
        /// </summary>
        private static int Count(string trader, QuestState state) =>
            QuestCatalog.ForTrader(trader).Count(q => QuestProgress.GetState(q) == state);

        internal static void Close()
        {
            // Closing a window that is already closed does nothing, so input and the cursor are
            // left alone.
            if (!IsOpen) return;
            root.SetActive(false);
            HideConfirm();
            HideReader();
            TraderDock.Undock();
            GUIManager.BlockInput(false);
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        internal static void Tick()
        {
            // The contract and cargo updates run only while their page is open. NoRoomTick runs on
            // every call.
            if (IsOpen && contractMode) ContractTick();
            if (IsOpen && cargoMode) CargoTick();
            NoRoomTick();
            // The standing is redrawn only while open and once the unscaled clock reaches
            // nextStanding, so a zero time scale does not stall it.
            if (!IsOpen || Time.unscaledTime < nextStanding) return;
            ShowStanding();
        }

        private static void Build()
        {
            // Discover runs before any skinned widget is made.
            QuestSkin.Discover();
            Vector2 ul = new Vector2(0, 1);
            Vector2 ut = new Vector2(0.5f, 1f);
            // The root panel is parented to the front GUI canvas at the base size.
            root = QuestSkin.Panel(GUIManager.CustomGUIFront.transform, new Vector2(BaseW, WindowH));

            // The content keeps the base size and is anchored to the root's left middle, so
            // widening the root for the shop adds space without stretching the content.
            RectTransform content = QuestUi.Rect("Content", root.transform, new Vector2(0, 0.5f),
                new Vector2(0, 0.5f), Vector2.zero, new Vector2(BaseW, WindowH));

            windowTitle = QuestUi.Label("Title", content, ut, ut, new Vector2(0, -14),
                new Vector2(400, 44), 34, QuestUi.Orange, TextAnchor.MiddleCenter, outline: true);
            windowTitle.font = GUIManager.Instance.NorseBold;
            // A dark line under the page tabs.
            Image pageLine = QuestUi.Box("PageLine", content, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(22, -80), new Vector2(160, 3),
                new Color(0f, 0f, 0f, 0.55f));
            pageLine.raycastTarget = false;
            // Stores the line on the class field, which the local of the same name shadows.
            QuestWindow.pageLine = pageLine.gameObject;
            // A faint light line on it.
            Image light = QuestUi.Box("Light", pageLine.transform, new Vector2(0, 0),
                new Vector2(0, 1), Vector2.zero, new Vector2(160, 1),
                new Color(1f, 0.85f, 0.6f, 0.12f));
            light.raycastTarget = false;
            // The page tabs: quests, and dungeons with a skull as fallback icon.
            pageQuests = PageTab("PageQuests", content, PageX0, false,
                QuestTabIcon(), out pageQuestsFace, out pageQuestsFrame,
                out pageQuestsBook);
            pageDungeons = PageTab("PageDungeons", content, 106f, true,
                TabIcon("TabDungeons") ?? SkullSprite(),
                out pageDungeonsFace, out pageDungeonsFrame,
                out pageDungeonsBook);
            // The bar that names the current page.
            Image barImg = QuestUi.Box("PageBar", content, ul, ul, new Vector2(PageX0, -84),
                new Vector2(PageBarLen, 38), new Color(1f, 0.7f, 0.3f, 0.78f));
            barImg.raycastTarget = false;
            pageBar = barImg.gameObject;
            pageLabel = QuestUi.Label("PageName", barImg.transform, ul, ul, new Vector2(12, 0),
                new Vector2(128, 38), 30, QuestUi.Body, TextAnchor.MiddleLeft, outline: true);
            pageLabel.font = GUIManager.Instance.NorseBold;

            header = QuestUi.Label("Header", content, ut, ut, new Vector2(0, -58),
                new Vector2(500, InfoRowH), 19, QuestUi.Body, TextAnchor.MiddleCenter, outline: true);
            headerFont = header.font;
            TMP_FontAsset tmp = GUIManager.Instance.TMP_AveriaSansLibre;
            // The star fields are only made when the TextMeshPro font exists; without it
            // headerStars stays unset.
            if (tmp != null)
            {
                RectTransform hs = QuestUi.Rect("HeaderStars", content, ut, new Vector2(0, 1),
                    Vector2.zero, new Vector2(120, TrackH));
                headerStars = QuestUi.Tmp(hs.gameObject, tmp);
                headerStars.fontSize = 22;
                headerStars.alignment = TextAlignmentOptions.Left;
                headerStars.raycastTarget = false;
                headerStars.enableWordWrapping = false;
                headerStars.richText = true;
            }
            // The running tallies at the top right.
            tallyCargo = QuestUi.Label("TallyCargo", content, ul, ul,
                new Vector2(582, -14), new Vector2(250, 22), 14, QuestUi.HudBeige,
                TextAnchor.MiddleRight, outline: true);
            tallyContracts = QuestUi.Label("TallyHunting", content, ul, ul,
                new Vector2(582, -36), new Vector2(250, 22), 14, QuestUi.HudBeige,
                TextAnchor.MiddleRight, outline: true);
            tallyNew = QuestUi.Label("TallyContracts", content, ul, ul,
                new Vector2(582, -58), new Vector2(250, 22), 14, QuestUi.HudBeige,
                TextAnchor.MiddleRight, outline: true);

            QuestSkin.Braid(content, new Vector2(0, -80), new Vector2(504, 17));

            // Reputation standing: the standing over a points number and a thin bar.
            repText = QuestUi.Label("Standing", content, ul, ul, new Vector2(30, -100),
                new Vector2(180, 20), 14, QuestUi.HudBeige, TextAnchor.MiddleLeft, outline: true);
            repPoints = QuestUi.Label("StandingPoints", content, ul, ul, new Vector2(208, -100),
                new Vector2(PageLineY, 20), 13, QuestUi.Grey, TextAnchor.MiddleRight, true, false);
            Image track = QuestUi.Box("StandingBar", content, ul, ul, new Vector2(30, -123),
                new Vector2(258, 6), new Color(0f, 0f, 0f, 0.6f));
            track.raycastTarget = false;
            repBar = track;
            Image fill = QuestUi.Box("StandingFill", content, ul, ul, new Vector2(31, -124),
                new Vector2(0, 4), new Color(0.77f, 0.5f, 0.18f));
            fill.raycastTarget = false;
            repFill = fill.rectTransform;

            // The quest list is its own inset box and scrolls inside.
            Image listBox = QuestSkin.Inset("ListBox", content, new Vector2(TrackH, -138f),
                new Vector2(262f, 410f), 0.5f);
            listScroll = QuestUi.Scroll("List", listBox.transform, Vector2.zero,
                Vector2.zero, out list, 2f);
            // The list's scroll fills its inset box with a 3 px margin, and its scrollbar hides
            // when everything fits.
            QuestUi.Stretch((RectTransform)listScroll.transform, 3f);
            listScroll.verticalScrollbarVisibility =
                ScrollRect.ScrollbarVisibility.AutoHide;

            titleText = QuestUi.Label("QuestTitle", content, ul, ul, new Vector2(RightX, -96),
                new Vector2(400, 36), 27, QuestUi.Title, TextAnchor.MiddleLeft, outline: true);
            OneLine(titleText, 18);

            stateText = QuestUi.Label("QuestState", content, ul, ul, new Vector2(712, -95),
                new Vector2(120, 40), 15, QuestUi.Orange, TextAnchor.MiddleRight, outline: true);
            // A long status shrinks to fit.
            stateText.resizeTextForBestFit = true;
            stateText.resizeTextMinSize = CargoPrice;
            stateText.resizeTextMaxSize = 15;

            // Quest mode story: one scrolling block of text.
            Image storyBox = QuestSkin.Inset("StoryBox", content, new Vector2(RightX, -138),
                new Vector2(RightW, 232), 0.5f);
            QuestWindow.storyBox = storyBox.rectTransform;
            // The scroll's content goes to the class field content, not to the local content of
            // Build; ShowSteps later builds the checklist into that field.
            descScroll = QuestUi.Scroll("Story", storyBox.transform, Vector2.zero,
                Vector2.zero, out QuestWindow.content, 0f);
            descScroll.scrollSensitivity = 150f;
            RectTransform sr = (RectTransform)descScroll.transform;
            QuestUi.Stretch(sr, 0);
            // Insets of 14 px left, 4 px right and 8 px top and bottom keep the text off the box's
            // border.
            sr.offsetMin = new Vector2(14, 8);
            sr.offsetMax = new Vector2(-4, -8);
            descText = QuestUi.Label("Text", QuestWindow.content, ul, ul, Vector2.zero,
                Vector2.zero, 18, QuestUi.Body, TextAnchor.UpperLeft, false, false);

            // The story box doubles as the quest log.
            logScroll = QuestUi.Scroll("Quests", storyBox.transform, Vector2.zero,
                Vector2.zero, out logList, 2f);
            // The log scroll fills the same story box with the same 3 px margin as the quest list.
            QuestUi.Stretch((RectTransform)logScroll.transform, 3f);
            logScroll.verticalScrollbarVisibility =
                ScrollRect.ScrollbarVisibility.AutoHide;

            // Quest mode steps: a band with the step and what the quest requires.
            Image strip = QuestSkin.Inset("Strip", content, new Vector2(RightX, -376),
                new Vector2(RightW, 54), 0.42f);
            QuestWindow.strip = strip.rectTransform;
            stepTag = QuestUi.Label("StepTag", strip.transform, ul, ul, new Vector2(12, -7),
                new Vector2(PageLineY, 20), 13, QuestUi.Orange, TextAnchor.UpperLeft, outline: true);
            stepText = QuestUi.Label("Step", strip.transform, ul, ul, new Vector2(TagW, -6),
                new Vector2(414, 20), 15, QuestUi.Body, TextAnchor.UpperLeft, outline: true);
            // A rule and the things this quest requires.
            Image rule = QuestUi.Box("Rule", strip.transform, ul, ul, new Vector2(8, -27),
                new Vector2(506, 1), new Color(1f, 1f, 1f, 0.12f));
            rule.raycastTarget = false;
            stripRule = rule.rectTransform;
            Text needTag = QuestUi.Label("NeedTag", strip.transform, ul, ul, new Vector2(12, -32),
                new Vector2(PageLineY, 20), 13, QuestUi.Orange, TextAnchor.UpperLeft, outline: true);
            // The Requires tag never changes, so it is set once here.
            needTag.text = Tr.T("Requires");
            QuestWindow.needTag = needTag.rectTransform;
            needRow = QuestUi.Rect("Needs", strip.transform, ul, ul, new Vector2(TagW, -31),
                new Vector2(414, 20));

            rewardRow = QuestUi.Rect("Rewards", content, ul, ul, new Vector2(RightX, -436),
                new Vector2(RightW, PageW));

            // BuildStory gets the local content, so the story row sits in the window's content and
            // not inside the story scroll.
            BuildStory(content);

            // Dungeon page: its summary box.
            Image dungeonInfo = QuestSkin.Inset("DungeonInfo", content, new Vector2(RightX, -280),
                new Vector2(RightW, 212), 0.42f);
            QuestWindow.dungeonInfo = dungeonInfo.rectTransform;
            // dy starts 5 px down and is passed by ref to each InfoRow with a row height, so the
            // rows follow each other in call order.
            float dy = 5f;
            // The picker lives in the summary box, a button per difficulty;
            // a placeholder row keeps the fields below where they are.
            InfoRow(Tr.T("Difficulty"), ref dy, PickerH).gameObject.SetActive(false);
            // Four difficulty levels, each with one slot in these arrays. Every button is placed 5
            // px down, over the hidden placeholder row.
            levelButtons = new Button[4];
            levelFaces = new Image[4];
            levelFrames = new GameObject[4];
            levelLabels = new Text[4];
            levelSkulls = new Image[4][];
            for (int i = 0; i < 4; i++) LevelButton(i, 5f);
            durationText = InfoRow(Tr.T("Duration"), ref dy, InfoRowH);
            // The boss row's y is saved before its call so the boss stars can line up with it;
            // repRowY does the same for the reputation row.
            float bossRowY = dy;
            bossText = InfoRow(Tr.T("Boss"), ref dy, InfoRowH);
            rewardText = InfoRow(Tr.T("Reward"), ref dy, InfoRowH);
            monstersText = InfoRow(Tr.T("Monsters"), ref dy, InfoRowH);
            float repRowY = dy;
            dungeonRepText = InfoRow(Tr.T("Reputation"), ref dy, InfoRowH);
            dungeonRepText.gameObject.SetActive(false);
            if (tmp != null)
            {
                // Narrow the boss row to make room for its stars.
                bossText.rectTransform.sizeDelta = new Vector2(324, bossText.rectTransform.sizeDelta.y);
                // The boss stars sit at x 426 on the boss row's line, 3 px lower, beside the
                // narrowed text.
                RectTransform bs = QuestUi.Rect("BossStars", dungeonInfo.rectTransform, ul, ul,
                    new Vector2(426, -(bossRowY + 3)), new Vector2(84, 20));
                bossStars = QuestUi.Tmp(bs.gameObject, tmp);
                bossStars.fontSize = 19;
                bossStars.alignment = TextAlignmentOptions.Right;
                bossStars.raycastTarget = false;
                bossStars.enableWordWrapping = false;
                bossStars.richText = true;
            }
            // With the TextMeshPro font the reputation is shown as stars and the text row stays
            // hidden. Without it, the text row is turned back on.
            if (tmp != null)
            {
                RectTransform rs = QuestUi.Rect("RepStars", dungeonInfo.rectTransform, ul, ul,
                    new Vector2(TagW, -(repRowY + 3)), new Vector2(PageBarLen, 20));
                dungeonRepStars = QuestUi.Tmp(rs.gameObject, tmp);
                dungeonRepStars.fontSize = 19;
                dungeonRepStars.alignment = TextAlignmentOptions.Left;
                dungeonRepStars.raycastTarget = false;
                dungeonRepStars.enableWordWrapping = false;
                dungeonRepStars.richText = true;
            }
            else dungeonRepText.gameObject.SetActive(true);   // no TMP: plain text
            statusText = InfoRow(Tr.T("Cooldown"), ref dy, InfoRowH);

            // The dungeon summary starts hidden, since Open starts outside dungeon mode.
            dungeonInfo.gameObject.SetActive(false);

            BuildContracts(content);
            BuildCargo(content);

            abortButton = QuestSkin.Button("Abort", content, new Vector2(RightX, 10), new Vector2(160, PickerH), out abortLabel);
            acceptButton = QuestSkin.Button("Accept", content, new Vector2(662, 10), new Vector2(170, PickerH), out acceptLabel);
            // The no-room warning shares the Accept button's x and width, sits above it, and
            // starts hidden.
            noRoomText = QuestUi.Label("NoRoom", content, Vector2.zero, Vector2.zero, new Vector2(662, 58),
                new Vector2(170, 22), 15, new Color(1f, 0.35f, 0.3f), TextAnchor.LowerCenter, outline: true);
            noRoomText.resizeTextForBestFit = true;
            noRoomText.resizeTextMinSize = CargoPrice;
            noRoomText.resizeTextMaxSize = 15;
            noRoomText.gameObject.SetActive(false);

            // Build runs only once, so each button gets a single listener.
            acceptButton.onClick.AddListener(OnAccept);
            abortButton.onClick.AddListener(OnAbort);
        }
    }
}
