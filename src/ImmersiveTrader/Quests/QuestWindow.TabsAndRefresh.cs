/*
 * Builds and redraws the trader's quest window: the two page tabs, the dungeon level buttons, the
 * dungeon list and the routing of the accept and abort buttons. Refresh is the single redraw path.
 * RefreshPage empties the shared row list and then branches on the cargoMode, contractMode,
 * logMode and dungeonMode flags to rebuild one page, and ShowTracking runs after it. Click
 * handlers on tabs, level buttons and dungeon rows only change shared static state (dungeonMode,
 * chosenLevel, chosenDungeon) and call Refresh, so each change redraws the page from scratch. The
 * inventory warning uses flags that every refresh resets, and NoRoomTick polls them on a timer.
 */
using System;
using System.Linq;
using ObriNia.Dungeons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    internal static partial class QuestWindow
    {
        /// <summary>
        /// Builds one page tab anchored at its top-left corner, at x and 80 units below the top,
        /// PageW wide and 38 tall. Its BookTab starts at the closed height of 38. The tab's face,
        /// BookTab and frame come back through out parameters, and frame is always null here.
        /// Without a click action, a click sets dungeonMode to this tab's dungeons value and
        /// refreshes.
        /// </summary>
        private static Button PageTab(string name, Transform parent, float x, bool dungeons, Sprite icon,
            out Image face, out GameObject frame, out BookTab book, Action click = null)
        {
            var pivot = new Vector2(0f, 1f);
            var middle = new Vector2(0.5f, 0.5f);
            var tab = QuestUi.Rect(name, parent, pivot, Vector2.zero, new Vector2(x, -80f), new Vector2(PageW, 38f));
            book = tab.gameObject.AddComponent<BookTab>();
            book.Height = 38f;
            face = tab.gameObject.AddComponent<Image>();
            face.color = Color.white;
            var button = tab.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            // ColorBlock is a struct, so the copy is edited and then assigned back to the button.
            var beat = button.colors;
            beat.colorMultiplier = 1f;
            beat.fadeDuration = 0.08f;
            button.colors = beat;
            frame = null;
            // The 40x40 icon is centred. It ignores raycasts, so clicks on it reach the tab's own
            // graphic and button.
            var glyph = QuestUi.Box("Icon", tab, middle, middle, Vector2.zero, new Vector2(40f, 40f), Color.white);
            glyph.sprite = icon;
            glyph.preserveAspect = true;
            glyph.raycastTarget = false;
            if (click != null)
                button.onClick.AddListener(() => click());
            else
                button.onClick.AddListener(() =>
                {
                    // Clicking the tab of the page that is already open does nothing, so there is
                    // no needless rebuild.
                    if (dungeonMode == dungeons) return;
                    dungeonMode = dungeons;
                    Refresh();
                });
            return button;
        }

        // The open page's tab is tinted, grows to PageOpenH and keeps its icon bright; the other
        // tab stays short and dark with a grey icon.
        private static void PageTabLook(Button tab, BookTab book, bool open)
        {
            // Normal, selected and disabled share one fill, so a tab keeps the same look after it
            // has been clicked and holds focus.
            var beat = tab.colors;
            var fill = open ? new Color(1f, 0.7f, 0.3f, 0.78f) : new Color(0f, 0f, 0f, 0.5f);
            beat.normalColor = fill;
            beat.selectedColor = fill;
            beat.disabledColor = fill;
            beat.highlightedColor = open ? new Color(1f, 0.78f, 0.42f, 0.88f) : new Color(1f, 1f, 1f, 0.18f);
            beat.pressedColor = new Color(1f, 1f, 1f, 0.30f);
            tab.colors = beat;
            book.Height = open ? PageOpenH : 38f;
            // The icon is found by the "Icon" name that PageTab gives it. If the tab has no such
            // child, the colour step is skipped.
            var glyph = tab.transform.Find("Icon")?.GetComponent<Image>();
            if (glyph) glyph.color = open ? Color.white : QuestUi.Grey;
        }

        /// <summary>
        /// Caches the sprite in questTabIcon. It tries TabIcon("TabQuests") first and falls back to
        /// the embedded PNG when that yields null. If both fail, the field stays empty, so the next
        /// call tries again.
        /// </summary>
        internal static Sprite QuestTabIcon()
        {
            if (questTabIcon) return questTabIcon;
            questTabIcon = TabIcon("TabQuests")
                ?? EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.QuestLogIcon.png", "ImmersiveTraderQuestTab",
                    null, "Quest log icon resource missing; the Quests tab has no icon.", false, true, FilterMode.Trilinear);
            return questTabIcon;
        }

        /// <summary>
        /// Adds a tag label and a value label to dungeonInfo at the current rowY, then advances
        /// rowY by height, so calls in a row stack downward. For example, with rowY 0 and height 24
        /// the labels sit near y -7 and -5, and the next row starts at -24. Returns the value Text
        /// for the caller to fill.
        /// </summary>
        private static Text InfoRow(string tag, ref float rowY, float height)
        {
            var top = new Vector2(0f, 1f);
            var y = -rowY;
            rowY += height;
            // The tag sits at the inset's left edge; the value starts past it.
            QuestUi.Label(tag + "Tag", dungeonInfo, top, top, new Vector2(12f, y - 7f), new Vector2(PageLineY, 20f), 13, QuestUi.Orange, TextAnchor.UpperLeft, true).text = tag;
            var t = QuestUi.Label(tag, dungeonInfo, top, top, new Vector2(TagW, y - 5f), new Vector2(414f, 20f), 16, QuestUi.Body, TextAnchor.UpperLeft, true);
            // The value may shrink to size 11 instead of wrapping or spilling past its 414-wide
            // box.
            OneLine(t, 11);
            return t;
        }

        // A level: its skull count in the difficulty colour on top, its name below.
        private static void LevelButton(int i, float top)
        {
            var pivot = new Vector2(0f, 1f);
            var middle = new Vector2(0.5f, 0.5f);
            // Slot i (zero-based) is named Level1 to Level4 and placed at x = 92 + i * 108. For
            // example, i = 2 gives 308. ShowLevels may move it later.
            var button = QuestUi.Rect("Level" + (i + 1), dungeonInfo, pivot, pivot,
                new Vector2(92f + i * 108f, -(top + 1f)), new Vector2(LevelW, 42f));
            var face = button.gameObject.AddComponent<Image>();
            face.color = Color.white;
            var taking = button.gameObject.AddComponent<Button>();
            taking.targetGraphic = face;
            var beat = taking.colors;
            beat.colorMultiplier = 1f;
            beat.fadeDuration = 0.08f;
            taking.colors = beat;
            QuestSkin.Frame(button);
            // The frame is located by name after QuestSkin.Frame adds it, and ShowLevels shows it
            // only on the chosen level.
            var frame = button.Find("Frame");
            // The one-based level is also its skull count: level 3 shows three skulls.
            var stars = i + 1;
            levelSkulls[i] = new Image[stars];
            for (var n = 0; n < stars; n++)
            {
                var skull = QuestUi.Box("Skull", button, new Vector2(0.5f, 1f), middle,
                    new Vector2((n - (stars - 1) * 0.5f) * 15f, -11f), new Vector2(14f, 14f), Color.white);
                skull.sprite = SkullSprite();
                skull.preserveAspect = true;
                skull.raycastTarget = false;
                levelSkulls[i][n] = skull;
            }
            var word = QuestUi.Label("Name", button, new Vector2(0.5f, 0f), middle, new Vector2(0f, 11f), new Vector2(98f, 18f), 14, DifficultyColors[i], TextAnchor.MiddleCenter, true);
            word.text = Tr.T(DifficultyNames[i]);
            // The name shrinks no lower than CargoPrice.
            OneLine(word, CargoPrice);
            // These arrays are indexed by slot and are read by ShowLevels on every refresh.
            levelButtons[i] = taking;
            levelFaces[i] = face;
            levelFrames[i] = frame ? frame.gameObject : null;
            levelLabels[i] = word;
            // A per-call copy of the one-based level, so each listener sets its own level.
            var mark = stars;
            taking.onClick.AddListener(() =>
            {
                // Level clicks are ignored while no dungeon is chosen.
                if (chosenDungeon == null) return;
                chosenLevel = mark;
                Refresh();
            });
        }

        /// <summary>
        /// Shows and colours the four level slots for dungeon d. If the dungeon lets the player
        /// choose, all four slots show at their own x positions. Otherwise only the slot matching
        /// its Difficulty clamped to 1 to 4 shows, moved to the first slot's x. For example,
        /// Difficulty 7 shows level 4 at x 92.
        /// </summary>
        private static void ShowLevels(TraderDungeon d)
        {
            var chooses = TraderDungeonApi.Chooses(d);
            for (var i = 0; i < 4; i++)
            {
                var mark = i + 1;
                var shown = chooses || mark == Mathf.Clamp(d.Difficulty, 1, 4);
                var button = (RectTransform)levelButtons[i].transform;
                button.gameObject.SetActive(shown);
                // A dungeon with a fixed level shows its one button in the first slot.
                button.anchoredPosition = !chooses
                    ? new Vector2(92f, button.anchoredPosition.y)
                    : new Vector2(92f + i * 108f, button.anchoredPosition.y);
                if (!shown) continue;
                // Allowed only sets brightness: an allowed level is drawn at full alpha, any other
                // at 0.3. It does not block selection.
                var open = TraderDungeonApi.Allowed(d, mark);
                var chosen = mark == chosenLevel;
                var color = DifficultyColors[i];
                var beat = levelButtons[i].colors;
                // The chosen level gets its difficulty colour at alpha 0.30 as its fill; the
                // others get a dark fill.
                var fill = chosen ? new Color(color.r, color.g, color.b, 0.30f) : new Color(0f, 0f, 0f, 0.40f);
                beat.normalColor = fill;
                beat.selectedColor = fill;
                beat.disabledColor = new Color(0f, 0f, 0f, 0.25f);
                beat.highlightedColor = chosen ? new Color(color.r, color.g, color.b, 0.40f) : new Color(1f, 1f, 1f, 0.14f);
                beat.pressedColor = new Color(1f, 1f, 1f, 0.28f);
                levelButtons[i].colors = beat;
                // A fixed-level dungeon's single button cannot be clicked, so it shows the
                // disabledColor fill.
                levelButtons[i].interactable = chooses;
                if (levelFrames[i]) levelFrames[i].SetActive(chosen);
                var shade = open ? 1f : 0.3f;
                levelLabels[i].color = new Color(color.r, color.g, color.b, shade);
                foreach (var skull in levelSkulls[i])
                    skull.color = new Color(color.r, color.g, color.b, shade);
            }
        }

        // A skull drawn in white so each difficulty can tint it.
        private static Sprite SkullSprite()
        {
            // The skull is built once and reused from the skull field.
            if (skull) return skull;
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "IT_DungeonSkull", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[64 * 64];
            for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                // Pixels are tested at their centres, so pixel (0, 0) is sampled at (0.5, 0.5).
                var fx = x + 0.5f;
                var fy = y + 0.5f;
                // Cranium and jaw, minus the eye sockets, the nose and the gaps between the teeth.
                var dome = (fx - 32f) * (fx - 32f) / (25f * 25f) + (fy - 38f) * (fy - 38f) / (22f * 22f) <= 1f;
                var flank = fx >= 19f && fx <= 45f && fy >= 8f && fy <= 28f;
                var eyes = (fx - 23f) * (fx - 23f) + (fy - 35f) * (fy - 35f) <= 7.5f * 7.5f
                    || (fx - 41f) * (fx - 41f) + (fy - 35f) * (fy - 35f) <= 7.5f * 7.5f;
                var teeth = fy >= 20f && fy <= 27f && Mathf.Abs(fx - 32f) <= (27f - fy) * 0.5f + 0.5f;
                var seams = fy >= 8f && fy <= 15f && (Mathf.Abs(fx - 25.5f) < 1f || Mathf.Abs(fx - 32f) < 1f || Mathf.Abs(fx - 38.5f) < 1f);
                var lit = (dome || flank) && !eyes && !teeth && !seams;
                // Lit pixels are opaque and the rest are fully transparent, so the Image colour
                // alone decides the tint.
                pixels[y * 64 + x] = lit ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
            }
            texture.SetPixels32(pixels);
            // Apply uploads the pixel data to the texture, which must happen before the sprite is
            // drawn.
            texture.Apply();
            // The sprite covers the whole 64x64 texture, with a centred pivot and 100 pixels per
            // unit.
            skull = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            return skull;
        }

        /// <summary>
        /// Stretches t across its parent's width with a fixed height hanging from the top. For
        /// example, Across(name, 36, 6, CarryH) spans from 36 in from the left to 6 in from the
        /// right, with its top 6 below the parent's top and its bottom 6 + CarryH below it.
        /// </summary>
        private static void Across(Text t, float left, float top, float height, float right = 6f)
        {
            var r = t.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.offsetMin = new Vector2(left, -(top + height));
            r.offsetMax = new Vector2(-right, -top);
        }

        // A field that does not fit shrinks its font, down to min, rather than overflowing.
        private static void OneLine(Text t, int min)
        {
            t.resizeTextForBestFit = true;
            // The current font size becomes the upper bound, so best fit never enlarges the text.
            // The font size must therefore be set before this call.
            t.resizeTextMaxSize = t.fontSize;
            t.resizeTextMinSize = min;
        }

        /// <summary>
        /// The order of checks sets precedence. Cargo and contract modes win over everything. The
        /// trader's dungeon page starts a dungeon, and the log just closes the window. Otherwise an
        /// Available quest is taken by shortcut when allowed, or accepted at Anchor's position or
        /// else the player's. An Active quest is turned in. The page redraws only when the call
        /// reports a change.
        /// </summary>
        private static void OnAccept()
        {
            if (cargoMode) { CargoBuy(); return; }
            if (contractMode) { ContractTake(); return; }
            if (!logMode && dungeonMode) { StartDungeon(); return; }
            if (logMode) { Close(); return; }
            if (selected == null) return;
            var state = QuestProgress.GetState(selected);
            var moved = false;
            if (state == QuestState.Available)
                moved = QuestObjectives.CanShortcut(selected)
                    ? QuestObjectives.Shortcut(selected)
                    : QuestProgress.Accept(selected, Anchor ? Anchor.position : Player.m_localPlayer.transform.position);
            else if (state == QuestState.Active)
                moved = QuestObjectives.TurnIn(selected);
            if (moved) Refresh();
        }

        // Shows the inventory warning at once while the window is open.
        internal static void ShowNoRoom()
        {
            // Does nothing while the window is missing or hidden.
            if (!root || !root.activeSelf) return;
            noRoomSaid = true;
            // Zeroing nextRoom lets the next NoRoomTick run at once instead of waiting out its
            // 0.25 second interval.
            nextRoom = 0f;
        }

        // Polled four times a second: the warning shows on the quest page while it was asked for or
        // while the current quest has no room in the inventory.
        private static void NoRoomTick()
        {
            // Uses unscaled time, so polling continues when the game's time scale changes.
            if (!noRoomText || Time.unscaledTime < nextRoom) return;
            nextRoom = Time.unscaledTime + 0.25f;
            // The warning shows only on the trader's plain quest page, never on the log, dungeon,
            // contract or cargo pages.
            var showing = IsOpen && !logMode && !dungeonMode && !contractMode && !cargoMode
                && (noRoomSaid || (roomQuest != null && QuestObjectives.NoRoom(roomQuest)));
            if (showing) noRoomText.text = Tr.T("Make room in inventory");
            // The object is toggled only when its state changes.
            if (noRoomText.gameObject.activeSelf != showing) noRoomText.gameObject.SetActive(showing);
        }

        private static void OnAbort()
        {
            if (cargoMode) { CargoCancel(); return; }
            if (contractMode) { ContractCancel(); return; }
            // Outside cargo and contract modes, only a selected quest in the Active state can be
            // aborted.
            if (selected == null || QuestProgress.GetState(selected) != QuestState.Active) return;
            QuestProgress.Abort(selected);
            Refresh();
        }

        private static void Refresh()
        {
            RefreshPage();
            ShowTracking();
        }

        private static void RefreshPage()
        {
            // roomQuest is cleared so a quest from the previous page no longer keeps the warning
            // up.
            roomQuest = null;
            noRoomSaid = false;
            // So the warning picks up the new situation at once instead of on the next tick.
            nextRoom = 0f;
            // Cargo and contract pages save their scroll position before the rebuild. Any other
            // page hides the contract view.
            if (cargoMode) SaveCargoScroll();
            else if (!contractMode) HideContracts();
            else SaveScroll();
            HideStory();
            HideSteps();
            windowTitle.text = logMode ? Tr.T("Quest Log") : Tr.T("Quests");
            if (logMode) traderName = NameOf(traderId);
            listScroll.scrollSensitivity = logMode ? 150f : 30f;
            logScroll.scrollSensitivity = 150f;
            header.text = traderName;
            rewardRow.anchoredPosition = new Vector2(RightX, -436f);
            // Rows are removed back to front. Each is detached first because Destroy takes effect
            // later in the frame, and until then the row would still count as a child in the
            // layout rebuilt below.
            for (var i = list.childCount - 1; i >= 0; i--)
            {
                var extra = list.GetChild(i);
                extra.SetParent(null, false);
                UnityEngine.Object.Destroy(extra.gameObject);
            }
            // Cargo and contract pages draw themselves and skip the tab, log and quest setup
            // entirely.
            if (cargoMode)
            {
                RefreshCargo();
                return;
            }
            if (contractMode)
            {
                RefreshContracts();
                return;
            }
            var onQuests = !logMode;
            var onDungeons = onQuests && dungeonMode;
            // The Quest Log shows its title bar; the trader's page shows both page tabs instead.
            windowTitle.gameObject.SetActive(!onQuests);
            pageQuests.gameObject.SetActive(onQuests);
            pageDungeons.gameObject.SetActive(onQuests);
            pageLine.SetActive(onQuests);
            pageBar.SetActive(onQuests);
            // The quests tab counts as open on every non-dungeon page, including the log, where
            // both tabs are hidden anyway.
            PageTabLook(pageQuests, pageQuestsBook, !onDungeons);
            PageTabLook(pageDungeons, pageDungeonsBook, onDungeons);
            pageLabel.text = Tr.T(onDungeons ? "Dungeons" : "Quests");
            // The bar under the tabs follows the open page.
            var underline = (RectTransform)pageBar.transform;
            // The underline moves to x 106 under the dungeons tab, or to PageX0 under the quests
            // tab.
            underline.anchoredPosition = new Vector2(onDungeons ? 106f : PageX0, underline.anchoredPosition.y);
            ExtraTabs(false, -1);
            AdjustBar(onQuests);
            PlaceHead(onQuests);
            // The dungeon page swaps the strip, reward row and abort button for the dungeonInfo
            // panel.
            strip.gameObject.SetActive(!onDungeons);
            rewardRow.gameObject.SetActive(!onDungeons);
            dungeonInfo.gameObject.SetActive(onDungeons);
            abortButton.gameObject.SetActive(!onDungeons);
            if (onDungeons)
            {
                RefreshDungeons();
                return;
            }
            descScroll.gameObject.SetActive(!logMode);
            logScroll.gameObject.SetActive(logMode);
            if (logMode)
            {
                // The log's own list is cleared the same way, detaching each row before destroying
                // it.
                for (var i = logList.childCount - 1; i >= 0; i--)
                {
                    var extra = logList.GetChild(i);
                    extra.SetParent(null, false);
                    UnityEngine.Object.Destroy(extra.gameObject);
                }
                foreach (var t in Traders())
                    AddTraderRow(t);
                var standing = StandingOf(traderId);
                var log = QuestCatalog.ForTrader(traderId).ToList();
                // A trader not yet found gets a note instead of quests, even if it has some. A
                // found trader with an empty catalogue gets a different note.
                if (standing == Standing.NotFound)
                    AddNote(Tr.F("You have not found {0} yet.", traderName));
                else if (log.Count == 0)
                    AddNote(Tr.F("{0} has no quests to give.", traderName));
                else
                {
                    // The selection survives only if it belongs to this trader's log and is
                    // Available or Done. Otherwise the first Active quest is picked, or null if
                    // none is Active.
                    if (selected == null || !log.Contains(selected)
                        || (QuestProgress.GetState(selected) != QuestState.Available
                            && QuestProgress.GetState(selected) != QuestState.Done))
                        selected = log.FirstOrDefault(q => QuestProgress.GetState(q) == QuestState.Active);
                    // Done, Active and Available quests get visible rows. Every other state gets a
                    // row from AddHiddenRow.
                    foreach (var qb in log)
                    {
                        var st = QuestProgress.GetState(qb);
                        if (st == QuestState.Done)
                            AddRow(qb, false, 0f, logList, true);
                        else if (st == QuestState.Active || st == QuestState.Available)
                            AddRow(qb, false, 0f, logList, true);
                        else AddHiddenRow();
                    }
                }
                ShowStanding();
                ShowLog(standing, log);
                // Force layout before measuring, so each list only leaves room for its rail when it overflows.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                // The 0.5 margin absorbs rounding. When the list overflows its scroll view, the
                // viewport gives up 9 units on the right for the scroll rail.
                var logListShown = list.rect.height > ((RectTransform)listScroll.transform).rect.height + 0.5f;
                listScroll.viewport.offsetMax = new Vector2(logListShown ? -9f : 0f, 0f);
                LayoutRebuilder.ForceRebuildLayoutImmediate(logList);
                var logPage = logList.rect.height > ((RectTransform)logScroll.transform).rect.height + 0.5f;
                logScroll.viewport.offsetMax = new Vector2(logPage ? -9f : 0f, 0f);
                // A second rebuild of both lists lets the rows re-measure against the narrowed
                // viewports.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                LayoutRebuilder.ForceRebuildLayoutImmediate(logList);
                return;
            }
            {
                // The page lists every quest that is not Hidden, then the reputation-locked
                // quests, which are flagged when added as rows.
                var offered = QuestCatalog.ForTrader(traderId).Where(q => QuestProgress.GetState(q) != QuestState.Hidden).ToList();
                var waiting = QuestCatalog.ForTrader(traderId).Where(QuestProgress.IsReputationLocked).ToList();
                var offeredAll = offered.Concat(waiting).ToList();
                // A selection found in either list is kept. Otherwise the first offered quest that
                // is not Done is picked, then the first in either list, and null when both lists
                // are empty.
                if (selected == null || !offeredAll.Contains(selected))
                    selected = offered.FirstOrDefault(q => QuestProgress.GetState(q) != QuestState.Done) ?? offeredAll.FirstOrDefault();

                foreach (var q in offered)
                    AddRow(q, false, 0f);

                foreach (var q in waiting)
                    AddRow(q, true, 0f);

                // The details pane gets an empty-state flag only when the trader offers nothing at
                // all.
                var none = offeredAll.Count == 0;
                ShowStanding();
                ShowDetails(none);
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                var shown = list.rect.height > ((RectTransform)listScroll.transform).rect.height + 0.5f;
                listScroll.viewport.offsetMax = new Vector2(shown ? -9f : 0f, 0f);
                // Forcing the layout again has the rows re-measure against the narrower viewport.
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                // A normalized position of 1 scrolls the description back to the top.
                descScroll.verticalNormalizedPosition = 1f;
            }
        }

        private static void RefreshDungeons()
        {
            var player = Player.m_localPlayer;
            var dungeons = TraderDungeonApi.ForTrader(traderId).ToList();
            // A selection from another trader, or no selection, falls back to the first dungeon,
            // or null when the trader has none.
            if (chosenDungeon == null || !dungeons.Contains(chosenDungeon))
                chosenDungeon = dungeons.FirstOrDefault();
            foreach (var dd in dungeons)
                AddDungeonRow(dd, player);
            ShowStanding();
            descScroll.gameObject.SetActive(true);
            logScroll.gameObject.SetActive(false);
            // The story box is set to a fixed 134 height on this page.
            storyBox.sizeDelta = new Vector2(RightW, 134f);
            var d = chosenDungeon;
            // With no dungeon, the details are blanked, the info panel is hidden and Start is
            // disabled.
            if (d == null)
            {
                titleText.text = "";
                stateText.text = "";
                descText.text = Tr.F("{0} has no dungeons for you yet.", traderName);
                dungeonInfo.gameObject.SetActive(false);
                SetButton(acceptButton, acceptLabel, Tr.T("Start"), false);
            }
            else
            {
                var left = TraderDungeonApi.DaysLeft(player, d);
                var blocked = TraderDungeonApi.Locked(d);
                // The level resets only when a different dungeon object is shown, so a level
                // picked on the same dungeon survives refreshes.
                if (!ReferenceEquals(levelFor, d))
                {
                    levelFor = d;
                    // A locked dungeon starts at level 1 if it offers a choice, or at its own
                    // Difficulty clamped to 1 to 4 if not. An unlocked one starts at its highest
                    // level.
                    chosenLevel = blocked ? (TraderDungeonApi.Chooses(d) ? 1 : Mathf.Clamp(d.Difficulty, 1, 4)) : TraderDungeonApi.Highest(d);
                }
                // Clamping keeps MonstersAt[mark - 1] and the level lookups within levels 1 to 4.
                var mark = Mathf.Clamp(chosenLevel, 1, 4);
                var open = TraderDungeonApi.Allowed(d, mark);
                // Start needs both no cooldown days left and the chosen level allowed.
                var ready = left == 0 && open;
                var need = TraderDungeonApi.NeededReputation(d, mark);
                titleText.text = Tr.T(d.Name);
                stateText.text = "";
                // The text shows the raw need, but the stars use the clamped value. For example,
                // need 3 gives three filled stars and two hollow ones.
                dungeonRepText.text = need + " / 5";
                dungeonRepText.color = open ? QuestUi.Body : Amber;
                need = Mathf.Clamp(need, 0, 5);
                if (dungeonRepStars != null)
                    dungeonRepStars.text = "<color=#" + QuestUi.Hex(open ? QuestUi.Title : Amber) + ">" + new string('★', need)
                        + "</color><color=#6E6A62>" + new string('☆', 5 - need) + "</color>";
                descText.text = Tr.T(d.Description);
                durationText.text = d.DurationMinutes + " min";
                ShowLevels(d);
                bossText.text = string.IsNullOrEmpty(d.Boss) ? "-" : Tr.T(d.Boss);
                if (bossStars != null)
                {
                    // A dungeon without a boss shows no boss stars at any level.
                    var bossMarks = string.IsNullOrEmpty(d.Boss) ? 0 : ObriNia.Dungeons.Difficulty.BossStars(mark);
                    bossStars.text = bossMarks > 0 ? "<color=#" + QuestUi.Hex(QuestUi.Title) + ">" + new string('★', bossMarks) + "</color>" : "";
                }
                var reward = TraderDungeonApi.RewardAt(d, mark);
                rewardText.text = string.IsNullOrEmpty(reward) ? "-" : Tr.T(reward);
                monstersText.text = Tr.T(MonstersAt[mark - 1]);
                // Locked takes precedence over the cooldown, which takes precedence over Ready.
                // For example, 1 gives "1 day left" and 3 gives "3 days left".
                statusText.text = !open ? Tr.T("Locked")
                    : left > 0 ? left + (left == 1 ? Tr.T(" day left") : Tr.T(" days left")) : Tr.T("Ready");
                statusText.color = !open ? Amber : left > 0 ? QuestUi.Orange : QuestUi.Green;
                // During a cooldown the button shows DaysWord. It is enabled only when ready and
                // the dungeon has a StartAt or Start set.
                SetButton(acceptButton, acceptLabel, left > 0 ? DaysWord(left) : Tr.T("Start"), ready && (d.StartAt != null || d.Start != null));
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            // The same overflow test as the quest pages adds the scroll rail only when the dungeon
            // list overflows.
            var dungeonsShown = list.rect.height > ((RectTransform)listScroll.transform).rect.height + 0.5f;
            listScroll.viewport.offsetMax = new Vector2(dungeonsShown ? -9f : 0f, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            descScroll.verticalNormalizedPosition = 1f;
        }

        private static void AddDungeonRow(TraderDungeon d, Player player)
        {
            var left = TraderDungeonApi.DaysLeft(player, d);
            var blocked = TraderDungeonApi.Locked(d);
            // Unlike the details pane, a row counts as ready when it is off cooldown and not
            // Locked, whatever level is chosen.
            var ready = left == 0 && !blocked;
            var highlighted = ReferenceEquals(d, chosenDungeon);
            // The chosen dungeon's row is tinted orange; the others are transparent until hovered.
            var fill = highlighted
                ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.47f)
                : new Color(1f, 1f, 1f, 0f);

            var pivot = new Vector2(0f, 1f);

            // A full-width row: the ready mark at its left, the name and a status line beside it.
            var bg = QuestUi.Rect("Dungeon", list, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(0f, PageOpenH));
            var face = bg.gameObject.AddComponent<Image>();
            face.color = Color.white;
            var image = bg.gameObject.AddComponent<Button>();
            image.targetGraphic = face;
            var beat = image.colors;
            beat.normalColor = fill;
            beat.selectedColor = fill;
            beat.highlightedColor = highlighted ? new Color(QuestUi.Orange.r, QuestUi.Orange.g, QuestUi.Orange.b, 0.66f) : new Color(1f, 1f, 1f, 0.12f);
            beat.pressedColor = new Color(1f, 1f, 1f, 0.28f);
            beat.colorMultiplier = 1f;
            beat.fadeDuration = 0.08f;
            beat.disabledColor = fill;
            image.colors = beat;
            QuestUi.NoFade(face, fill);

            var element = bg.gameObject.AddComponent<LayoutElement>();
            // The layout element pins each row to PageOpenH in height.
            element.preferredHeight = PageOpenH;
            element.minHeight = PageOpenH;
            if (highlighted)
                QuestSkin.Frame(bg);

            // The mark is lit while the dungeon can be started.
            QuestSkin.Mark(bg, new Vector2(10f, -10f), 18f, ready, false, ready ? 0.85f : 0.4f);
            // The name on top; below it the reputation it needs, Ready, or the cooldown left.
            var name = QuestUi.Label("Text", bg, pivot, pivot, Vector2.zero, Vector2.zero, 17,
                ready ? QuestUi.Body : QuestUi.Grey, TextAnchor.MiddleLeft, true);
            name.text = Tr.T(d.Name);
            Across(name, 36f, 6f, CarryH);
            OneLine(name, 12);
            var waits = QuestUi.Label("Sub", bg, pivot, pivot, Vector2.zero, Vector2.zero, 13,
                blocked ? Amber : ready ? new Color(0.59f, 0.78f, 0.59f) : QuestUi.Grey, TextAnchor.MiddleLeft, true, false);
            // A locked row shows the reputation needed for level 1. Otherwise it shows Ready or
            // the cooldown, as in "Cooldown: 1 day" or "Cooldown: 4 days".
            waits.text = blocked
                ? Tr.F("Requires reputation {0}", TraderDungeonApi.NeededReputation(d, 1))
                : ready ? Tr.T("Ready")
                : Tr.F("Cooldown: {0}{1}", left, left == 1 ? " day" : " days");
            Across(waits, 36f, 31f, 18f);
            OneLine(waits, 11);

            // A per-row copy, so each listener selects its own dungeon.
            var captured = d;
            image.onClick.AddListener(() =>
            {
                chosenDungeon = captured;
                Refresh();
            });
        }
    }
}
