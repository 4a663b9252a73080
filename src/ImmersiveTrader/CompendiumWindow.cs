/*
 * Replaces the game's texts screen with a tabbed window that is built once under that screen and
 * then reused. A Harmony prefix on opening the texts hands control to Open. Open reloads every
 * tab's topics through Collect, hides the screen's active children, builds the window when it is
 * missing or under another parent, then centres it and shows the current tab. ShowTab rebuilds the
 * topic rows for one tab and Pick fills the title and page for one row; both clicks and the nested
 * gamepad component go through these two. All state is static and shared: the current tab and
 * picked row survive between openings, and Rows always mirrors the topics of the current tab.
 * Restore runs on the game's own setup of the screen or after a failed open; it turns the hidden
 * children back on and hides the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmersiveTrader.Quests;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader
{
    /// <summary>
    /// The Compendium, drawn in our own frame over the game's texts screen: a dimmed backdrop, the quest panel, a
    /// heading, three tabs (the game's own texts, the mod's manual and the installed mods), a list of topics and the
    /// page of the picked one. The game's own children of the screen are switched off while it is shown and back on
    /// when the game sets its screen up again. Left out when Runeheim's screen is there or another mod hides the sheet.
    /// </summary>
    internal static class CompendiumWindow
    {
        /// <summary>
        /// Size of the panel. Place compares the screen with 1140 by 740, which is these plus 40,
        /// and scales the panel down below that.
        /// </summary>
        private const float W = 1100f;
        private const float H = 700f;
        private const float ListW = 280f;
        private const float RowH = 34f;
        private const float Pad = 28f;
        /// <summary>
        /// Distance from the panel's top down to the list and page boxes, below the heading and the
        /// braid.
        /// </summary>
        private const float Head = 128f;
        /// <summary>
        /// Indices of the three tabs into Pages, LastTopic, Tabs and TabLabels.
        /// </summary>
        private const int Valheim = 0;
        private const int Manual = 1;
        private const int Mods = 2;

        private static GameObject root;
        private static RectTransform panel;
        private static RectTransform listContent;
        private static RectTransform textContent;
        private static ScrollRect listScroll;
        private static ScrollRect textScroll;
        private static TextMeshProUGUI topicTitle;
        private static TextMeshProUGUI body;
        private static TextsDialog dialog;
        /// <summary>
        /// Current tab, kept between openings, so the window reopens on the tab last shown.
        /// </summary>
        private static int tab;
        /// <summary>
        /// Index of the shown topic; it indexes both Pages[tab] and Rows, which Pick keeps in step.
        /// </summary>
        private static int picked;

        /// <summary>The game's children of the screen this window switched off.</summary>
        private static readonly List<GameObject> Switched = new();

        /// <summary>The topics of each tab.</summary>
        private static readonly List<Topic>[] Pages = { new(), new(), new() };

        /// <summary>The rows of the list: their highlight, their frame and their label.</summary>
        private static readonly List<(Image Back, GameObject Frame, TextMeshProUGUI Name)> Rows = new();

        private static readonly Button[] Tabs = new Button[3];
        private static readonly Text[] TabLabels = new Text[3];

        /// <summary>The topic last picked on each tab, picked again when the tab is shown.</summary>
        private static readonly string[] LastTopic = new string[3];

        /// <summary>
        /// Colour of unpicked row names, taken from the game's list prefab in Build; white until
        /// then.
        /// </summary>
        private static Color rowColour = Color.white;

        /// <summary>Left out, the game's screen is used as it now is.</summary>
        private static bool Runeheim => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("daytreee.runeheimui");

        /// <summary>The sheet of another mod, when it is there: switched off through its canvas group.</summary>
        private static bool HiddenByAnother(TextsDialog texts)
        {
            // The screen counts as hidden when its canvas group is almost fully transparent; a
            // screen with no canvas group never counts as hidden.
            CanvasGroup group = texts.GetComponent<CanvasGroup>();

            return group != null && group.alpha < 0.01f;
        }

        /// <summary>Shows the window on the game's texts screen, building it the first time.</summary>
        private static void Open(InventoryGui gui)
        {
            dialog = gui.m_textsDialog;
            dialog.gameObject.SetActive(true);
            // Topics are gathered afresh on every opening, so texts unlocked since the last one
            // appear.
            Collect();
            // Only children active at this moment are switched off and recorded, so Restore turns
            // back on exactly those and leaves the ones the game had hidden as they were.
            foreach (Transform child in dialog.transform)
            {
                if (child.gameObject != root && child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    Switched.Add(child.gameObject);
                }
            }
            // Built again when the window was destroyed along with an old parent (Unity's null
            // check) or sits under a different screen.
            if (root == null || root.transform.parent != dialog.transform)
            {
                Build();
            }
            root.SetActive(true);
            // Moved to last sibling so it draws above everything else on the screen.
            root.transform.SetAsLastSibling();
            Place();
            ShowTab(tab);
            // The length check guards the read of index 2; if the method is not found, the
            // reflective call is skipped silently.
            if (gui.m_uiGroups.Length > 2)
            {
                AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) })
                    ?.Invoke(gui, new object[] { gui.m_uiGroups[2], true });
            }
        }

        /// <summary>Gives the game its own screen back.</summary>
        private static void Restore()
        {
            foreach (GameObject child in Switched)
            {
                // Destroyed children compare equal to null and are skipped.
                if (child != null)
                {
                    child.SetActive(true);
                }
            }
            // Cleared so that a later Open starts with an empty record.
            Switched.Clear();
            if (root != null)
            {
                root.SetActive(false);
            }
        }

        /// <summary>Fills the tabs: the game's unlocked texts (without the mod's own), the manual and the mod list.</summary>
        private static void Collect()
        {
            foreach (List<Topic> page in Pages)
            {
                page.Clear();
            }
            // The game's private list is reached by reflection and emptied, with its row objects
            // destroyed. UpdateTextsList is then called, and whatever entries it leaves in that
            // same list are read back.
            List<TextsDialog.TextInfo> texts = (List<TextsDialog.TextInfo>)AccessTools.Field(typeof(TextsDialog), "m_texts").GetValue(dialog);
            foreach (TextsDialog.TextInfo text in texts)
            {
                if (text.m_listElement != null)
                {
                    UnityEngine.Object.Destroy(text.m_listElement);
                }
            }
            texts.Clear();
            try
            {
                AccessTools.Method(typeof(TextsDialog), "UpdateTextsList").Invoke(dialog, null);
                foreach (TextsDialog.TextInfo text in texts)
                {
                    // Titles starting with "IT: " are skipped, which keeps the mod's own texts off
                    // the game's tab.
                    if (!text.m_topic.StartsWith("IT: ", StringComparison.Ordinal))
                    {
                        Pages[Valheim].Add(new Topic { Title = Localization.instance.Localize(text.m_topic), Text = Localization.instance.Localize(text.m_text) });
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the game tab keeps only the entries added before the error; the
                // manual and mod tabs are still filled.
                Plugin.Log.LogWarning("Compendium: the game's texts could not be read: " + e.Message);
            }
            // Emptied again in either case, so no entries from this pass stay in the game's list.
            texts.Clear();
            foreach (KeyValuePair<string, string> entry in Compendium.Manual())
            {
                Pages[Manual].Add(new Topic { Title = entry.Key, Text = entry.Value });
            }
            foreach (KeyValuePair<string, string> entry in Compendium.ModList())
            {
                Pages[Mods].Add(new Topic { Title = entry.Key, Text = entry.Value });
            }
        }

        /// <summary>Builds the backdrop, the panel, the heading, the tabs, the list, the page and the close button.</summary>
        private static void Build()
        {
            QuestSkin.Discover();
            Vector2 centre = new Vector2(0.5f, 0.5f);
            // The backdrop is a 6000 by 4000 box centred on the screen, far larger than the panel.
            // It dims whatever is behind and is the window's root.
            root = QuestUi.Box("IT_Compendium", dialog.transform, centre, centre, Vector2.zero, new Vector2(6000f, 4000f), new Color(0f, 0f, 0f, 0.45f)).gameObject;
            // The gamepad component sits on the root, so it only runs while the window is shown.
            root.AddComponent<GamepadKeys>();
            GameObject frame = QuestSkin.Panel(root.transform, new Vector2(W, H));
            frame.name = "Panel";
            panel = (RectTransform)frame.transform;

            // Row names take the colour of the game's own list text named "name", or the page
            // colour if the prefab has no such text.
            TMP_Text rowName = dialog.m_elementPrefab.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "name");
            rowColour = rowName != null ? rowName.color : dialog.m_textArea.color;

            TextMeshProUGUI heading = Words("Heading", panel, new Vector2(Pad, -16f), new Vector2(320f, 40f), dialog.m_textAreaTopic, 32f, TextAlignmentOptions.MidlineLeft);
            string texts = Localization.instance.Localize("$inventory_texts");
            // A localization result starting with "[" is not used; the heading then reads
            // "Compendium".
            heading.text = texts.StartsWith("[", StringComparison.Ordinal) ? "Compendium" : texts;
            topicTitle = Words("Topic", panel, new Vector2(324f, -16f), new Vector2(748f, 40f), dialog.m_textAreaTopic, 26f, TextAlignmentOptions.MidlineRight);
            QuestSkin.Braid(panel, new Vector2(0f, -56f), new Vector2(1044f, 14f));

            string[] labels = { "Valheim", "Immersive Trader", Tr.T("Mods") };
            // Each tab is 220 wide and placed 228 apart starting at x = 28, so the tabs sit at 28,
            // 256 and 484.
            for (int k = 0; k < 3; k++)
            {
                // index copies k so that each listener keeps its own tab number instead of the
                // loop's final value.
                int index = k;
                Tabs[k] = QuestSkin.Button("Tab" + k, panel, new Vector2(Pad + k * 228f, 582f), new Vector2(220f, 42f), out Text label);
                TabLabels[k] = label;
                label.text = labels[k];
                label.fontSize = 20;
                Tabs[k].onClick.AddListener(() => ShowTab(index));
            }

            float listHeight = 498f;
            QuestSkin.Inset("ListBox", panel, new Vector2(Pad, -Head), new Vector2(ListW, listHeight), 0.35f);
            listScroll = QuestUi.Scroll("List", panel, new Vector2(Pad + 6f, -Head - 6f), new Vector2(272f, listHeight - 12f), out RectTransform list, 3f);
            listContent = list;
            listScroll.scrollSensitivity = 150f;

            // The page box fills the rest of the width: it starts at 28 + 280 + 16 = 324 and is
            // 1100 - 324 - 28 = 748 wide, matching the topic title above it.
            float textLeft = Pad + ListW + 16f;
            float textWidth = W - textLeft - Pad;
            QuestSkin.Inset("TextBox", panel, new Vector2(textLeft, -Head), new Vector2(textWidth, listHeight), 0.55f);
            textScroll = QuestUi.Scroll("Text", panel, new Vector2(textLeft + 16f, -Head - 12f), new Vector2(textWidth - 20f, listHeight - 24f), out RectTransform text, 0f);
            textContent = text;
            GameObject page = new GameObject("Body", typeof(RectTransform)) { layer = root.layer };
            page.transform.SetParent(textContent, false);
            body = QuestUi.Tmp(page, dialog.m_textArea.font);
            Dress(body, dialog.m_textArea, 18f);
            body.alignment = TextAlignmentOptions.TopLeft;
            body.textWrappingMode = TextWrappingModes.Normal;
            body.richText = true;

            Button close = QuestSkin.Button("Close", panel, new Vector2(440f, 18f), new Vector2(220f, 42f), out Text closeLabel);
            closeLabel.text = Tr.T("Close");
            closeLabel.fontSize = 20;
            // Closing goes through the game's own close of the texts screen.
            close.onClick.AddListener(() => dialog.OnClose());
        }

        /// <summary>A single line of text anchored at the top left, dressed like the given text of the game.</summary>
        private static TextMeshProUGUI Words(string name, Transform parent, Vector2 pos, Vector2 size, TMP_Text like, float points, TextAlignmentOptions align)
        {
            // Anchored at the top left; long lines are cut with an ellipsis rather than wrapped.
            Vector2 topLeft = new Vector2(0f, 1f);
            TextMeshProUGUI words = QuestUi.Tmp(QuestUi.Rect(name, parent, topLeft, topLeft, pos, size).gameObject, like.font);
            Dress(words, like, points);
            words.alignment = align;
            words.textWrappingMode = TextWrappingModes.NoWrap;
            words.overflowMode = TextOverflowModes.Ellipsis;

            return words;
        }

        /// <summary>
        /// Copies the game text's material and colour but sets its own size. raycastTarget is off
        /// so texts never take clicks meant for the row buttons beneath them.
        /// </summary>
        private static void Dress(TextMeshProUGUI words, TMP_Text like, float points)
        {
            words.fontSharedMaterial = like.fontSharedMaterial;
            words.color = like.color;
            words.fontSize = points;
            words.raycastTarget = false;
        }

        /// <summary>Centres the window on the screen and shrinks the panel to fit small resolutions.</summary>
        private static void Place()
        {
            Canvas canvas = dialog.GetComponentInParent<Canvas>();
            // Does nothing before the window is built or when the screen has no canvas.
            if (canvas == null || root == null || panel == null)
            {
                return;
            }
            RectTransform screen = (RectTransform)canvas.rootCanvas.transform;
            root.transform.position = screen.TransformPoint(screen.rect.center);
            // Example: a 960 by 600 canvas gives min(1, 0.842, 0.811) = 0.811; at 1140 by 740 or
            // larger the scale stays 1.
            float scale = Mathf.Min(1f, screen.rect.width / 1140f, screen.rect.height / 740f);
            panel.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Marks one tab as current, rebuilds the list rows for its topics and picks the topic last
        /// picked on that tab. The clamp keeps a d-pad press past either end on the first or last
        /// tab.
        /// </summary>
        private static void ShowTab(int index)
        {
            tab = Mathf.Clamp(index, 0, 2);
            for (int c = 0; c < 3; c++)
            {
                // The selected tab shows its "Edge" child, when the button has one; the other tabs
                // hide it.
                Transform edge = Tabs[c].transform.Find("Edge");
                if (edge != null)
                {
                    edge.gameObject.SetActive(c == tab);
                }
                TabLabels[c].color = c == tab ? QuestSkin.ButtonColor : new Color(0.72f, 0.68f, 0.6f, 1f);
            }
            // Destroy only takes effect at the end of the frame, so DetachChildren drops the old
            // rows from the list at once and the new rows are not laid out after them.
            foreach (Transform child in listContent)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            listContent.DetachChildren();
            Rows.Clear();
            List<Topic> topics = Pages[tab];
            for (int i = 0; i < topics.Count; i++)
            {
                Row(i, topics[i].Title);
            }
            listContent.anchoredPosition = Vector2.zero;
            // FindIndex gives -1 when the remembered title is gone or nothing was picked yet, and
            // Max turns that into the first topic. If two topics share a title, the first is
            // picked.
            int last = topics.FindIndex(t => t.Title == LastTopic[tab]);
            Pick(Mathf.Max(0, last));
        }

        /// <summary>
        /// Adds one clickable row whose index is fixed at creation, so rows must be rebuilt
        /// whenever the topic list changes.
        /// </summary>
        private static void Row(int index, string title)
        {
            RectTransform row = QuestUi.Rect("Row", listContent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(258f, RowH));
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = RowH;
            Image back = row.gameObject.AddComponent<Image>();
            // The clear image is the button's hit area. The transition is None because Pick paints
            // the highlight itself.
            back.color = Color.clear;
            Button button = row.gameObject.AddComponent<Button>();
            button.targetGraphic = back;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Pick(index));
            TextMeshProUGUI name = Words("Name", row, Vector2.zero, Vector2.zero, dialog.m_textArea, 17f, TextAlignmentOptions.MidlineLeft);
            QuestUi.Stretch(name.rectTransform, 0f);
            name.rectTransform.offsetMin = new Vector2(10f, 0f);
            name.rectTransform.offsetMax = new Vector2(-6f, 0f);
            name.text = title;
            QuestSkin.Frame(row);
            // If QuestSkin.Frame left no child named "Frame", an empty one is added so that every
            // entry in Rows has a frame to switch.
            Transform frame = row.Find("Frame");
            if (frame == null)
            {
                frame = QuestUi.Rect("Frame", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            }
            Rows.Add((back, frame.gameObject, name));
        }

        /// <summary>
        /// Highlights one row and shows its topic. With no topics it blanks the title and page and
        /// leaves picked unchanged.
        /// </summary>
        private static void Pick(int index)
        {
            List<Topic> topics = Pages[tab];
            if (topics.Count == 0)
            {
                topicTitle.text = "";
                body.text = "";

                return;
            }
            // Out-of-range indices are clamped: -1 gives 0, and one past the end gives the last
            // topic.
            picked = Mathf.Clamp(index, 0, topics.Count - 1);
            for (int c = 0; c < Rows.Count; c++)
            {
                bool on = c == picked;
                Rows[c].Back.color = on ? new Color(1f, 0.63f, 0.235f, 0.18f) : Color.clear;
                Rows[c].Frame.SetActive(on);
                Rows[c].Name.color = on ? QuestSkin.ButtonColor : rowColour;
            }
            Topic topic = topics[picked];
            // Remembered by title, not index, because the topic list is rebuilt on every opening.
            LastTopic[tab] = topic.Title;
            topicTitle.text = topic.Title;
            body.text = topic.Text;
            // Layout is updated for the new text before the page is put back at its top.
            Canvas.ForceUpdateCanvases();
            textContent.anchoredPosition = Vector2.zero;
        }

        /// <summary>Gamepad control: the d-pad's sides switch tabs, up and down or the left stick pick topics, the right
        /// stick scrolls the page.</summary>
        private sealed class GamepadKeys : MonoBehaviour
        {
            /// <summary>
            /// Seconds left before input is read again. Each handled action sets it to 0.1, so a
            /// held stick acts at most about ten times a second.
            /// </summary>
            private float wait;

            private void Update()
            {
                if (wait > 0f)
                {
                    // Unscaled time keeps the delay counting down even while the game's time scale
                    // is zero.
                    wait -= Time.unscaledDeltaTime;

                    return;
                }
                if (!ZInput.IsExclusiveGamepadActive())
                {
                    return;
                }
                float right = ZInput.GetJoyRightStickY();
                float left = ZInput.GetJoyLeftStickY();
                // Only one action is taken per check, in this order: tab left, tab right, next
                // topic, previous topic, page scroll. A positive left-stick value steps down the
                // list.
                if (ZInput.GetButtonDown("JoyDPadLeft"))
                {
                    ShowTab(tab - 1);
                }
                else if (ZInput.GetButtonDown("JoyDPadRight"))
                {
                    ShowTab(tab + 1);
                }
                else if ((ZInput.GetButtonDown("JoyDPadDown") || left > 0.1f) && picked < Rows.Count - 1)
                {
                    Step(1);
                }
                else if ((ZInput.GetButtonDown("JoyDPadUp") || left < -0.1f) && picked > 0)
                {
                    Step(-1);
                }
                else if (textScroll != null && Mathf.Abs(right) > 0.1f)
                {
                    // A positive stick value lowers the normalized position, which moves the page
                    // toward its bottom. Example: right = 0.5 over a 0.02 second frame moves it by
                    // 0.02, clamped to 0..1.
                    textScroll.verticalNormalizedPosition = Mathf.Clamp01(textScroll.verticalNormalizedPosition - right * 2f * Time.unscaledDeltaTime);
                }
                else
                {
                    // With no action taken, the delay is not restarted.
                    return;
                }
                wait = 0.1f;
            }

            /// <summary>Picks the next or previous topic and keeps it in view.</summary>
            private void Step(int by)
            {
                // Pick clamps the index, and the checks in Update already stop by from leaving the
                // list.
                Pick(picked + by);
                if (listScroll == null || Rows.Count < 2)
                {
                    return;
                }
                // range is how far the list content can move; zero or less means all rows fit and
                // nothing scrolls.
                float range = listContent.rect.height - listScroll.viewport.rect.height;
                if (range <= 0f)
                {
                    return;
                }
                // Centres the picked row, counting rows as 37 apart. Example: picked 10 with a 486
                // viewport gives 370 - (486 - 34) / 2 = 144, then clamped to 0..range.
                float at = picked * 37f - (listScroll.viewport.rect.height - RowH) / 2f;
                listContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(at, 0f, range));
            }
        }

        /// <summary>Our window instead of the game's texts screen; the game's one when ours fails.</summary>
        [HarmonyPatch(typeof(InventoryGui), "OnOpenTexts")]
        internal static class OpenPatch
        {
            /// <summary>
            /// Returning false skips the game's OnOpenTexts and true lets it run. The game's screen
            /// is kept when the Runeheim property holds, when there is no local player or no
            /// screen, or when another mod hid it.
            /// </summary>
            private static bool Prefix(InventoryGui __instance)
            {
                if (Runeheim || !Player.m_localPlayer || __instance.m_textsDialog == null || HiddenByAnother(__instance.m_textsDialog))
                {
                    return true;
                }
                try
                {
                    Open(__instance);

                    return false;
                }
                catch (Exception e)
                {
                    // Restore undoes whatever part of Open had already hidden before the error.
                    Plugin.Log.LogWarning("Compendium: our window could not be shown, the game's one is used: " + e);
                    Restore();

                    return true;
                }
            }
        }

        /// <summary>The game setting its own screen up takes it back.</summary>
        [HarmonyPatch(typeof(TextsDialog), "Setup")]
        internal static class VanillaPatch
        {
            /// <summary>
            /// Runs before the game's Setup, so the game's children are back on before it fills
            /// them.
            /// </summary>
            private static void Prefix()
            {
                Restore();
            }
        }

        /// <summary>
        /// One entry of a tab: the title shown in the list and the rich text of the page.
        /// </summary>
        private struct Topic
        {
            internal string Title;
            internal string Text;
        }
    }
}
