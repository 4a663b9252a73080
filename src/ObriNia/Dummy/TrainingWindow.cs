/*
 * Builds and runs a single on-screen panel for a training dummy. The panel has a fuel gauge of
 * tick bars, a timer, one item slot, a fuel list that can be folded away, and buttons to start,
 * stop and switch mode. Open resets the window state, builds the UI under a fresh overlay canvas,
 * opens the inventory if it is not already visible, and refreshes. Tick refreshes every 0.2
 * seconds of unscaled time while open. Slot items are taken out of the player's inventory and
 * exist only as the static slotPrefab/slotAmount pair until AddFuel turns them into minutes or
 * GiveBack returns them. All state is static, so there is one window at a time. Private
 * InventoryGui members are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Dummy {
    internal static class TrainingWindow {
        /// <summary>
        /// Only root is checked, and Close sets it to null, so this turns false as soon as the
        /// window is torn down.
        /// </summary>
        internal static bool IsOpen => root != null;

        internal static void Open(TrainingDummyBase piece) {
            // Closing first returns any items still in an earlier window's slot before slotAmount
            // and slotPrefab are reset below; otherwise those items would be lost.
            Close();
            // The inventory animator is private, so it is read by reflection; its "visible" flag
            // is taken before Build so the panel does not reopen an inventory that is already
            // showing.
            Animator animator = InventoryGui.instance != null
                ? AccessTools.Field(typeof(InventoryGui), "m_animator").GetValue(InventoryGui.instance) as Animator
                : null;
            bool inventoryOpen = animator != null && animator.GetBool("visible");
            dummy = piece;
            slotPrefab = "";
            slotAmount = 0;
            listOpen = false;
            loggedItem = false;
            Training.Capabilities(Player.m_localPlayer, out bool attackTrained, out bool blockTrained, out _);
            // A running session decides the mode. Otherwise the window starts in block mode only
            // when the player can train block but not attack.
            blockMode = Training.Active ? Training.BlockMode : !attackTrained && blockTrained;
            Build();
            InventoryGui inv = InventoryGui.instance;
            if (inv != null && !inventoryOpen) {
                try {
                    inv.Show(null, 1);
                } catch (Exception e) {
                    // A failing Show is logged and not rethrown, so the panel stays up even
                    // without the inventory.
                    DummySettings.Log.LogWarning("The inventory could not be opened: " + e.Message);
                }
            }
            // Build leaves every dynamic label empty; this first Refresh fills them.
            Refresh();
        }

        /// <summary>
        /// This can run with no window open, and then it only clears references. The slot is
        /// emptied before the UI is destroyed so that held items go back to the player.
        /// </summary>
        internal static void Close() {
            if (root != null) {
                GiveBack();
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            dummy = null;
            // listParts points at children of the destroyed root. It is cleared so that Layout
            // never walks stale objects after the next Build.
            listParts.Clear();
        }

        internal static void Tick() {
            if (root == null) {
                return;
            }
            // Unity's overloaded == treats a destroyed dummy piece as null, so removing the dummy
            // closes the window and returns the slot items.
            if (dummy == null) {
                Close();
                return;
            }
            if (Time.unscaledTime >= nextRefresh) {
                // Unscaled time keeps the countdown display moving even when the game's time scale
                // is zero.
                nextRefresh = Time.unscaledTime + 0.2f;
                Refresh();
            }
        }

        private static void Build() {
            UiKit.Warn = text => DummySettings.Log.LogWarning(text);
            UiKit.Discover();
            List<KeyValuePair<string, float>> rows = TrainingItems.All;
            // The fuel list is three columns wide. For example, 7 items give (7+2)/3 = 3 rows, so
            // the open height is 382 + 150 + 222 = 754. With no items the row count is clamped to
            // 1 (height 654). The closed height is fixed at 586.
            int rowCount = Mathf.Max(1, (rows.Count + 2) / 3);
            listHeightOpen = 382f + rowCount * 50f + 222f;
            listHeightClosed = 586f;

            root = new GameObject("TD_Window", typeof(RectTransform));
            root.layer = LayerMask.NameToLayer("UI");
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower orders.
            canvas.sortingOrder = 900;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(2300f, 1294f);
            // Scaling blends width and height equally against the 2300x1294 reference, and all
            // pixel offsets below are in that space.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            Vector2 mid = new Vector2(0.5f, 0.5f);
            Vector2 topLeft = new Vector2(0f, 1f);
            Vector2 topRight = new Vector2(1f, 1f);
            Vector2 botLeft = new Vector2(0f, 0f);
            Vector2 botRight = new Vector2(1f, 0f);

            // The panel is centred and pushed ShiftX (420) to the right of screen centre, at the
            // open height; Layout resizes it at the end of Build.
            Image panel = UiKit.Box("panel", root.transform, mid, mid, new Vector2(-PanelWidth / 2f + ShiftX, -listHeightOpen / 2f), new Vector2(PanelWidth / 2f + ShiftX, listHeightOpen / 2f), new Color(0.25f, 0.17f, 0.1f, 0.97f));
            // With a discovered game skin, the panel copies its sprite, tint and material;
            // otherwise the flat brown colour above stays.
            if (UiKit.skin) {
                panel.sprite = UiKit.panelSprite;
                panel.type = UiKit.panelType;
                panel.color = UiKit.panelColor;
                panel.pixelsPerUnitMultiplier = UiKit.panelPpu;
                if (UiKit.panelMaterial != null) {
                    panel.material = UiKit.panelMaterial;
                }
            }
            panelRt = panel.rectTransform;

            // A legacy Text in the "Norsebold" font is used when that font is among the loaded
            // resources; otherwise the title falls back to a TMP label with the capitalised title
            // string.
            Font norse = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f != null && f.name == "Norsebold");
            if (norse != null) {
                Component title = UiKit.Rect("title", panel.transform, topLeft, topRight, new Vector2(40f, -80f), new Vector2(-40f, -20f));
                Text text = title.gameObject.AddComponent<Text>();
                text.font = norse;
                text.fontSize = 46;
                text.color = UiKit.titleColor;
                text.alignment = TextAnchor.MiddleCenter;
                text.raycastTarget = false;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.text = DummySettings.Title;
                Outline shadow = title.gameObject.AddComponent<Outline>();
                shadow.effectColor = Color.black;
                shadow.effectDistance = new Vector2(2.5f, -2.5f);
            } else {
                UiKit.Label("title", panel.transform, topLeft, topRight, new Vector2(40f, -80f), new Vector2(-40f, -20f), DummySettings.TitleCaps, 44f, UiKit.titleColor, TextAlignmentOptions.Center, false);
            }
            state = UiKit.Label("state", panel.transform, topLeft, topRight, new Vector2(40f, -106f), new Vector2(-40f, -80f), "", 26f, UiKit.bodyColor, TextAlignmentOptions.Center, false);
            Sprite braid = UiKit.FindSprite("BraidLineHorisontalMedium");
            if (braid != null) {
                Image divider = UiKit.Box("braid", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-400f, -134f), new Vector2(400f, -112f), new Color(1f, 1f, 1f, 0.55f));
                divider.sprite = braid;
                divider.raycastTarget = false;
            }

            // There are 15 ticks, each 50 wide and spaced 56 apart from x = 33, so the last one
            // spans 817 to 867. Integer division by five colours ticks 0–4 green, 5–9 amber and
            // 10–14 red.
            ticks = new Image[(int)TickCount];
            Color[] bands = { Green, Amber, Red };
            for (int i = 0; i < (int)TickCount; i++) {
                float x = 33f + i * 56f;
                Image back = UiKit.Box("tick" + i, panel.transform, topLeft, topLeft, new Vector2(x, -208f), new Vector2(x + 50f, -140f), Empty);
                // Each fill is a vertically filled image inset 4 px inside its dark back, so
                // Refresh can show a tick as partly full through fillAmount.
                Image fill = UiKit.Box("fill", back.transform, Vector2.zero, Vector2.one, new Vector2(4, 4), new Vector2(-4, -4), bands[i / 5]);
                fill.sprite = UiKit.FlatSprite();
                fill.type = Image.Type.Filled;
                fill.fillMethod = Image.FillMethod.Vertical;
                fill.fillOrigin = (int)Image.OriginVertical.Bottom;
                fill.fillAmount = 0f;
                fill.raycastTarget = false;
                ticks[i] = fill;
            }
            timer = UiKit.Label("timer", panel.transform, topLeft, topRight, new Vector2(30f, -282f), new Vector2(-30f, -212f), "", 44f, Beige, TextAlignmentOptions.Center, false);

            Image slot = UiKit.Box("slot", panel.transform, topLeft, topLeft, new Vector2(30f, -364f), new Vector2(104f, -290f), Empty);
            Button slotButton = slot.gameObject.AddComponent<Button>();
            slotButton.targetGraphic = slot;
            ColorBlock slotColors = slotButton.colors;
            // Tint values above 1 make the slot brighter on hover instead of darker.
            slotColors.highlightedColor = new Color(1.4f, 1.3f, 1.2f, 1f);
            slotButton.colors = slotColors;
            slotButton.onClick.AddListener(() => {
                UiKit.ClickSound();
                SlotClicked();
            });
            slotIcon = UiKit.Box("icon", slot.transform, Vector2.zero, Vector2.one, new Vector2(5, 5), new Vector2(-5, -5), new Color(1f, 1f, 1f, 0f));
            slotIcon.raycastTarget = false;
            slotIcon.preserveAspect = true;
            slotCount = UiKit.Label("count", slot.transform, Vector2.zero, Vector2.one, new Vector2(4, 2), new Vector2(-6, -2), "", 28f, Beige, TextAlignmentOptions.BottomRight, false);
            slotInfo = UiKit.Label("slotinfo", panel.transform, topLeft, topRight, new Vector2(470f, -364f), new Vector2(-30f, -290f), "", 24f, Beige, TextAlignmentOptions.Left, false);

            // Add Fuel starts disabled in effect, because Refresh makes it interactable only while
            // the slot holds something.
            addButton = UiKit.MakeButton("add", panel.transform, topLeft, topLeft, new Vector2(118f, -355f), new Vector2(268f, -299f), DummySettings.T("Add Fuel"), Green, AddFuel, out _, 26f, false);
            UiKit.MakeButton("toggle", panel.transform, topLeft, topLeft, new Vector2(284f, -355f), new Vector2(454f, -299f), DummySettings.T("Materials"), Orange, () => {
                // Toggling resizes the panel and shows or hides the rows, then refreshes the
                // texts.
                listOpen = !listOpen;
                Layout();
                Refresh();
            }, out _, 26f, false);

            for (int i = 0; i < rows.Count; i++) {
                string prefab = rows[i].Key;
                float minutes = rows[i].Value;
                int column = i % 3;
                int rowIndex = i / 3;
                // Grid placement, for example i = 4: column 1, row 1, so x = 320 and y = -432, and
                // the row box spans -478 to -432.
                float x = 30f + column * 290f;
                float y = -382f - rowIndex * 50f;
                Image back = UiKit.Box("item" + i, panel.transform, topLeft, topLeft, new Vector2(x, y - 46f), new Vector2(x + 280f, y), RowBack);
                back.raycastTarget = false;
                ItemDrop prefabItem = TrainingItems.Item(prefab);
                Image icon = UiKit.Box("icon", back.transform, Vector2.zero, Vector2.zero, new Vector2(6, 3), new Vector2(46, 43), Color.white);
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                if (prefabItem != null) {
                    icon.sprite = prefabItem.m_itemData.GetIcon();
                } else {
                    // When the prefab cannot be found, the icon stays a faint blank and the label
                    // falls back to the raw prefab name.
                    icon.color = new Color(1f, 1f, 1f, 0.1f);
                }
                string label = prefabItem != null && Localization.instance != null ? Localization.instance.Localize(prefabItem.m_itemData.m_shared.m_name) : prefab;
                UiKit.Label("name", back.transform, Vector2.zero, Vector2.one, new Vector2(52f, 0f), new Vector2(-82f, 0f), label, 22f, Beige, TextAlignmentOptions.Left, false);
                // Minutes are rounded to one decimal, so 2.46 is shown as "2.5 min".
                UiKit.Label("min", back.transform, Vector2.zero, Vector2.one, new Vector2(200f, 0f), new Vector2(-6f, 0f), Mathf.Round(minutes * 10f) / 10f + " min", 22f, Orange, TextAlignmentOptions.Right, false);
                // Only these rows are registered, so the list toggle shows or hides them and
                // nothing else.
                listParts.Add(back.gameObject);
            }

            // The trained item label, its icon and weaponLine share one line with warnLine.
            // Refresh hides these three when nothing can be trained and leaves warnLine empty when
            // something can.
            trainLabel = UiKit.Label("trainlabel", panel.transform, botLeft, botLeft, new Vector2(30f, 150f), new Vector2(140f, 202f), "Trains:", 26f, Beige, TextAlignmentOptions.Left, false);
            trainIcon = UiKit.Box("trainicon", panel.transform, botLeft, botLeft, new Vector2(146f, 152f), new Vector2(198f, 200f), new Color(1f, 1f, 1f, 0f));
            trainIcon.raycastTarget = false;
            trainIcon.preserveAspect = true;
            weaponLine = UiKit.Label("weapon", panel.transform, botLeft, botRight, new Vector2(208f, 150f), new Vector2(-30f, 202f), "", 26f, Beige, TextAlignmentOptions.Left, false);
            warnLine = UiKit.Label("warn", panel.transform, botLeft, botRight, new Vector2(30f, 150f), new Vector2(-30f, 202f), "", 26f, Orange, TextAlignmentOptions.Left, false);
            noteLine = UiKit.Label("note", panel.transform, botLeft, botRight, new Vector2(30f, 112f), new Vector2(-30f, 148f), "", 22f, Grey, TextAlignmentOptions.Left, false);

            startButton = UiKit.MakeButton("start", panel.transform, botLeft, botLeft, new Vector2(30f, 40f), new Vector2(230f, 104f), DummySettings.T("Start"), Green, StartPressed, out startLabel, 30f, false);
            // Stop ends the session but leaves the window open; the next refresh shows the changed
            // state.
            UiKit.MakeButton("stop", panel.transform, botLeft, botLeft, new Vector2(246f, 40f), new Vector2(396f, 104f), DummySettings.T("Stop"), Red, () => Training.Stop(DummySettings.Stopped, true), out _, 30f, false);
            UiKit.MakeButton("mode", panel.transform, botLeft, botLeft, new Vector2(412f, 40f), new Vector2(690f, 104f), DummySettings.T("Mode: Attack"), Orange, ModePressed, out modeLabel, 30f, false);
            UiKit.MakeButton("close", panel.transform, botRight, botRight, new Vector2(-186f, 40f), new Vector2(-30f, 104f), DummySettings.T("Close"), Beige, Close, out _, 30f, false);
            // After Open, listOpen is false, so the panel ends up at the closed height with the
            // rows hidden.
            Layout();
        }

        /// <summary>
        /// Both offsets are recomputed around the same centre, so toggling grows or shrinks the
        /// panel equally up and down: closed gives ±293, and the 7-item example gives ±377.
        /// </summary>
        private static void Layout() {
            if (panelRt == null) {
                return;
            }
            float height = listOpen ? listHeightOpen : listHeightClosed;
            panelRt.offsetMin = new Vector2(-PanelWidth / 2f + ShiftX, -height / 2f);
            panelRt.offsetMax = new Vector2(PanelWidth / 2f + ShiftX, height / 2f);
            foreach (GameObject part in listParts) {
                if (part != null) {
                    part.SetActive(listOpen);
                }
            }
        }

        /// <summary>
        /// While this dummy has the running session, the live countdown comes from Training.
        /// Otherwise the dummy's own stored minutes are used, and 0 when there is no dummy.
        /// </summary>
        private static float Stored() {
            if (Training.Active && Training.Dummy == dummy) {
                return Training.Remaining;
            }
            return dummy != null ? dummy.Stored : 0f;
        }

        /// <summary>
        /// This is a linear search where the first matching prefab wins. An unknown or empty prefab
        /// name returns 0, which callers treat as an item the dummy does not take.
        /// </summary>
        private static float MinutesOf(string prefab) {
            foreach (KeyValuePair<string, float> row in TrainingItems.All) {
                if (row.Key == prefab) {
                    return row.Value;
                }
            }
            return 0f;
        }

        /// <summary>
        /// A true result means the item was dealt with here, either moved whole into the slot or
        /// refused with a message. False is returned only when the window is closed or the player
        /// or item is missing.
        /// </summary>
        internal static bool TryMoveToSlot(ItemDrop.ItemData item) {
            Player p = Player.m_localPlayer;
            if (!IsOpen || p == null || item == null) {
                return false;
            }
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (MinutesOf(prefab) <= 0f) {
                p.Message(MessageHud.MessageType.Center, DummySettings.T("The dummy does not take this."));
                return true;
            }
            Put(p.GetInventory(), item, item.m_stack);
            return true;
        }

        private static void Put(Inventory source, ItemDrop.ItemData held, int amount) {
            if (source == null || held == null) {
                return;
            }
            string prefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
            // The amount is clamped to 1..stack, so a drag amount of 0 becomes 1 and 30 on a stack
            // of 20 becomes 20.
            amount = Mathf.Clamp(amount, 1, held.m_stack);
            // The slot holds one prefab at a time, so a different kind is given back first. If the
            // removal below then fails, the slot stays empty.
            if (slotAmount > 0 && slotPrefab != prefab) {
                GiveBack();
            }
            if (!source.RemoveItem(held, amount)) {
                return;
            }
            slotPrefab = prefab;
            // Adding more of the same prefab adds to what is already in the slot.
            slotAmount += amount;
            Refresh();
        }

        private static void SlotClicked() {
            Player p = Player.m_localPlayer;
            InventoryGui inv = InventoryGui.instance;
            if (p == null || inv == null) {
                return;
            }
            // The item being dragged is read through reflection. With nothing held, a click just
            // returns the slot contents to the player.
            ItemDrop.ItemData held = DragItemField != null ? DragItemField.GetValue(inv) as ItemDrop.ItemData : null;
            if (held == null) {
                if (slotAmount > 0) {
                    GiveBack();
                    Refresh();
                }
                return;
            }
            string prefab = held.m_dropPrefab != null ? held.m_dropPrefab.name : "";
            if (MinutesOf(prefab) <= 0f) {
                p.Message(MessageHud.MessageType.Center, DummySettings.T("The dummy does not take this."));
                return;
            }
            Inventory source = DragInventoryField != null ? DragInventoryField.GetValue(inv) as Inventory : null;
            // If the amount field cannot be resolved, the whole dragged stack is used.
            int amount = DragAmountField != null ? (int)DragAmountField.GetValue(inv) : held.m_stack;
            if (source == null) {
                return;
            }
            Put(source, held, amount);
            if (SetupDrag != null) {
                // After the deposit, SetupDragItem is called with a null item and null inventory
                // to end the drag state in the inventory UI.
                SetupDrag.Invoke(inv, new object[] { null, null, 1 });
            }
        }

        /// <summary>
        /// Items come back as fresh instances of the prefab with the stored count. If the inventory
        /// will not take them, one pile with that stack size is spawned a step in front of the
        /// player and one unit up. The slot is emptied on every path, including when no player or
        /// prefab is found.
        /// </summary>
        private static void GiveBack() {
            Player p = Player.m_localPlayer;
            if (slotAmount <= 0 || slotPrefab == "" || p == null) {
                slotAmount = 0;
                slotPrefab = "";
                return;
            }
            ItemDrop prefab = TrainingItems.Item(slotPrefab);
            if (prefab != null) {
                int back = slotAmount;
                if (!p.GetInventory().AddItem(prefab.gameObject, back)) {
                    ItemDrop dropped = UnityEngine.Object.Instantiate(prefab.gameObject, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                    if (dropped != null) {
                        dropped.SetStack(back);
                    }
                }
            }
            slotAmount = 0;
            slotPrefab = "";
        }

        private static void AddFuel() {
            Player p = Player.m_localPlayer;
            if (p == null || dummy == null || slotAmount <= 0) {
                return;
            }
            if (dummy.BusyWithOther) {
                p.Message(MessageHud.MessageType.Center, DummySettings.T("Somebody else is training on this dummy."));
                return;
            }
            float minutesPer = MinutesOf(slotPrefab);
            // Room is counted in whole items. For example, with a capacity of 60, 52.5 stored and
            // 2.5 per item: floor((7.5 + 0.001) / 2.5) = 3. The 0.001 keeps an exact fit from
            // being lost to float error, such as 7.4999 / 2.5.
            int room = Mathf.Max(0, Mathf.FloorToInt((TrainingItems.Capacity - Stored() + 0.001f) / minutesPer));
            // Continuing the example, a slot of 5 uses 3 items, adds 7.5 minutes and leaves 2 in
            // the slot. The message then reports the leftover items and that the dummy is full.
            int use = Mathf.Min(slotAmount, room);
            if (use <= 0) {
                p.Message(MessageHud.MessageType.Center, DummySettings.Full);
                return;
            }
            float added = use * minutesPer;
            // A running session on this dummy receives the time through Training.Add. Otherwise
            // the total is written to the dummy's stored value.
            if (Training.Active && Training.Dummy == dummy) {
                Training.Add(added);
            } else {
                dummy.SetStored(Stored() + added);
            }
            slotAmount -= use;
            // Once emptied, the slot resets its prefab as well, so later checks see an empty slot.
            if (slotAmount <= 0) {
                slotAmount = 0;
                slotPrefab = "";
            }
            p.Message(MessageHud.MessageType.TopLeft, DummySettings.F("+{0} min of fuel", Mathf.Round(added * 10f) / 10f) + (slotAmount > 0 ? DummySettings.F(" ({0} left in the slot: the dummy is full)", slotAmount) : ""));
            Refresh();
        }

        private static void StartPressed() {
            if (dummy == null) {
                return;
            }
            // Pressing Start on a session that is already running here does nothing. A session on
            // another dummy is stopped silently before the new one starts.
            if (Training.Active && Training.Dummy == dummy) {
                return;
            }
            if (Training.Active) {
                Training.Stop("", false);
            }
            if (Training.Start(dummy, blockMode)) {
                // On a successful start, the window closes (returning any slot items) and the
                // inventory is hidden.
                Close();
                InventoryGui inv = InventoryGui.instance;
                if (inv != null) {
                    inv.Hide();
                }
            }
        }

        private static void ModePressed() {
            // During this dummy's session, the mode goes through Training.SetMode and is adopted
            // only if that call succeeds. Otherwise only the local choice flips, and it is used at
            // the next Start.
            if (Training.Active && Training.Dummy == dummy) {
                if (Training.SetMode(!Training.BlockMode)) {
                    blockMode = Training.BlockMode;
                }
                Refresh();
            } else {
                blockMode = !blockMode;
                Refresh();
            }
        }

        private static void Refresh() {
            if (root == null || dummy == null) {
                return;
            }
            Player p = Player.m_localPlayer;
            if (p == null) {
                return;
            }
            // While this dummy is training, the session's mode overrides the window's own choice.
            bool active = Training.Active && Training.Dummy == dummy;
            if (active) {
                blockMode = Training.BlockMode;
            }
            float minutes = Stored();
            float segment = DummySettings.SegmentMinutes.Value / 5f;
            for (int i = 0; i < ticks.Length; i++) {
                if (ticks[i] != null) {
                    // Each tick covers one segment of SegmentMinutes / 5. For example, with
                    // SegmentMinutes = 10 each tick is 2 minutes, so 5 minutes fill ticks 0 and 1
                    // and half of tick 2, and the rest stay empty.
                    ticks[i].fillAmount = Mathf.Clamp01((minutes - i * segment) / segment);
                }
            }
            int wholeMinutes = Mathf.FloorToInt(minutes);
            // Fractional minutes become seconds, so 5.75 is shown as "5:45". A suffix is added
            // when more than one player trains on the dummy.
            int seconds = Mathf.FloorToInt((minutes - wholeMinutes) * 60f);
            int trainers = dummy.Trainers;
            timer.text = String.Format("{0}:{1:00}", wholeMinutes, seconds) + (trainers > 1 ? "   x" + trainers + " (" + trainers + " players)" : "");
            // The timer turns red below five minutes of fuel.
            timer.color = minutes < 5f ? Red : Beige;
            state.text = "";
            // This logs once per Open, because Open resets loggedItem.
            if (!loggedItem) {
                loggedItem = true;
                DummySettings.Log.LogInfo("Training Dummy panel: trains " + (Training.TrainedItem(p, blockMode) != null ? Training.TrainedItem(p, blockMode).m_shared.m_name : "nothing") + ", time " + minutes + " min.");
            }
            ItemDrop slotItem = slotAmount > 0 ? TrainingItems.Item(slotPrefab) : null;
            slotIcon.sprite = slotItem != null ? slotItem.m_itemData.GetIcon() : null;
            slotIcon.color = slotItem != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            // A single item shows no number, and the count appears only from two items up.
            slotCount.text = slotAmount > 1 ? slotAmount.ToString() : "";
            if (slotAmount > 0 && slotItem != null) {
                float per = MinutesOf(slotPrefab);
                string name = Localization.instance != null ? Localization.instance.Localize(slotItem.m_itemData.m_shared.m_name) : slotPrefab;
                // For example, 4 items at 2.5 minutes each read "4 x name  =  10 min".
                slotInfo.text = slotAmount + " x " + name + "  =  " + (Mathf.Round(slotAmount * per * 10f) / 10f) + " min";
            } else {
                slotInfo.text = "";
            }
            if (addButton != null) {
                addButton.interactable = slotAmount > 0;
            }
            Training.Capabilities(p, out bool attackTrained, out bool blockTrained, out string bare);
            ItemDrop.ItemData trained = Training.TrainedItem(p, blockMode);
            string trainedName = trained != null && Localization.instance != null ? Localization.instance.Localize(trained.m_shared.m_name) : bare;
            // The capability checked depends on the mode. When it is missing, the warning for that
            // mode replaces the trained item line.
            bool known = blockMode ? blockTrained : attackTrained;
            warnLine.text = known ? "" : (blockMode ? Training.NeedShield : Training.NothingToTrain);
            trainLabel.gameObject.SetActive(known);
            weaponLine.gameObject.SetActive(known);
            trainIcon.gameObject.SetActive(known);
            weaponLine.text = trainedName;
            Skills.SkillType skill = Training.TrainedSkill(p, blockMode);
            // The skill level is floored for display, and the line stays empty when no skill
            // applies.
            noteLine.text = skill != Skills.SkillType.None ? DummySettings.F("Current skill level: {0} {1}", Training.SkillName(skill), Mathf.FloorToInt(p.GetSkillLevel(skill))) : "";
            Sprite trainSprite = Training.TrainingIcon(p, blockMode);
            trainIcon.sprite = trainSprite;
            trainIcon.color = trainSprite != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            modeLabel.text = blockMode ? DummySettings.T("Mode: Block") : DummySettings.T("Mode: Attack");
            startLabel.text = active ? DummySettings.T("Training") : DummySettings.T("Start");
            // Start is disabled while this dummy's session runs, and its label changes to
            // "Training".
            if (startButton != null) {
                startButton.interactable = !active;
            }
        }

        /// <summary>
        /// A non-null root means the window is open. Every UI reference below is a child of it and
        /// becomes stale once it is destroyed.
        /// </summary>
        private static GameObject root;
        private static RectTransform panelRt;
        private static TrainingDummyBase dummy;
        private static TMP_Text trainLabel;
        private static TMP_Text warnLine;
        private static TMP_Text state;
        private static TMP_Text timer;
        private static TMP_Text weaponLine;
        private static TMP_Text noteLine;
        private static TMP_Text startLabel;
        private static TMP_Text modeLabel;
        private static TMP_Text slotCount;
        private static TMP_Text slotInfo;
        private static Image slotIcon;
        private static Image trainIcon;
        private static Button addButton;
        private static Button startButton;
        /// <summary>
        /// The array starts empty rather than null, so the Refresh loop never meets a null array.
        /// </summary>
        private static Image[] ticks = new Image[0];
        private static readonly List<GameObject> listParts = new List<GameObject>();
        /// <summary>
        /// This is the mode the next Start will use; it is mirrored from Training while this dummy
        /// is training.
        /// </summary>
        private static bool blockMode;
        private static bool listOpen;
        private static float nextRefresh;
        /// <summary>
        /// The open height depends on the fuel list length and is computed in Build; Layout
        /// switches between the two heights.
        /// </summary>
        private static float listHeightOpen;
        private static float listHeightClosed;
        private static bool loggedItem;
        /// <summary>
        /// The slot's prefab name and count always change together. An empty name with a count of 0
        /// means the slot is empty.
        /// </summary>
        private static string slotPrefab = "";
        private static int slotAmount;

        private const float PanelWidth = 900f;
        private const float ShiftX = 420f;
        /// <summary>
        /// This sets how many ticks Build creates. Because the colour bands change every five
        /// ticks, 15 ticks use all three colours.
        /// </summary>
        private const float TickCount = 15f;

        private static readonly Color Beige = new Color(0.98f, 0.95f, 0.90f);
        private static readonly Color Grey = new Color(0.65f, 0.62f, 0.58f);
        private static readonly Color Orange = new Color(1.00f, 0.63f, 0.235f);
        private static readonly Color Green = new Color(0.45f, 0.90f, 0.45f);
        private static readonly Color Amber = new Color(1.00f, 0.63f, 0.235f);
        private static readonly Color Red = new Color(0.96f, 0.36f, 0.28f);
        private static readonly Color Empty = new Color(0f, 0f, 0f, 0.5f);
        private static readonly Color RowBack = new Color(1f, 1f, 1f, 0.05f);

        /// <summary>
        /// These handles are resolved once. Every use checks for null, so a missing drag-item field
        /// makes a slot click behave like an empty-handed click.
        /// </summary>
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        private static readonly FieldInfo DragAmountField = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
    }
}
