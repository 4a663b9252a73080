/*
 * Builds a ship-upgrade window laid over the game's crafting panel and redraws it on every change.
 * Window creates or re-parents the panel through MakePanel, then Fill destroys every child and
 * rebuilds the part slots, the open part's unlocked upgrades, an Upgrade button and the totals
 * box. Click handlers change the shared static _open and _selected and call Fill again, so _root
 * must exist before Fill runs. The Upgrade button opens a popup on a dimmed overlay under _root
 * showing the cost. Craft swaps the popup's buttons for a copy of the game's craft bar, driven by
 * an UpgradeTimer whose completion rechecks the cost, takes the materials, fits the level and
 * redraws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Quests;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader
{
    internal static class ShipAddons
    {
        /// <summary>
        /// The window's panel, a child of the crafting panel's RectTransform; Window destroys and
        /// remakes it when it no longer sits under the current crafting panel.
        /// </summary>
        private static GameObject _root;
        private static Text _info;

        /// <summary>
        /// The part whose upgrades are listed; being static, it keeps its value between openings of
        /// the window.
        /// </summary>
        private static ShipPart _open = ShipPart.Sail;
        /// <summary>
        /// The upgrade last clicked or crafted. Fill matches it against the current choices by
        /// Variant and Biome to decide whether the Upgrade button is shown.
        /// </summary>
        private static ShipUpgrade _selected;
        private static readonly Color Green = new Color(0.45f, 0.9f, 0.45f, 1f);
        private static readonly Color Red = new Color(0.96f, 0.36f, 0.28f, 1f);

        /// <summary>
        /// Sets the left-to-right order of the part slots; Fill's slot-width arithmetic is written
        /// for five slots and four gaps.
        /// </summary>
        private static readonly ShipPart[] Parts =
        {
            ShipPart.Sail, ShipPart.Oars, ShipPart.Hull, ShipPart.Bow, ShipPart.Lantern,
        };

        /// <summary>
        /// With show false the panel is only hidden, so the static state survives. With show true
        /// nothing happens unless both the inventory GUI and the local player exist.
        /// </summary>
        internal static void Window(bool show)
        {
            try
            {
                if (!show)
                {
                    if (_root != null)
                    {
                        _root.SetActive(false);
                    }

                    return;
                }

                RectTransform crafting = InventoryGui.instance != null ? InventoryGui.instance.m_crafting : null;
                Player player = Player.m_localPlayer;
                if (crafting == null || player == null)
                {
                    return;
                }

                // A missing panel, or one under a different transform than the current crafting
                // panel, is replaced by a fresh one.
                if (_root == null || _root.transform.parent != crafting)
                {
                    if (_root != null)
                    {
                        UnityEngine.Object.Destroy(_root);
                    }

                    _root = MakePanel(crafting, "IT_ShipAddons");
                }

                // Filled before it is shown; SetAsLastSibling then draws it above the crafting
                // panel's other children.
                Fill();
                _root.SetActive(true);
                _root.transform.SetAsLastSibling();
            }
            catch (Exception e)
            {
                // Any exception is logged instead of thrown, so a failure leaves the window hidden
                // or stale rather than breaking the caller.
                Plugin.Log.LogError("The Addons window failed: " + e);
            }
        }

        /// <summary>
        /// Places a panel over the area taken by the recipe list's parent, the craft button, the
        /// recipe name, the description and the icon. Only components that are active in the
        /// hierarchy count, and all corners are measured in the crafting panel's local space.
        /// </summary>
        internal static GameObject MakePanel(RectTransform crafting, string name)
        {
            QuestSkin.Discover();

            InventoryGui ig = InventoryGui.instance;
            var parts = new List<RectTransform>();
            void Take(Component c)
            {
                if (c == null || !(c.transform is RectTransform rt) || !rt.gameObject.activeInHierarchy)
                {
                    return;
                }

                parts.Add(rt);
            }

            Take(ig.m_recipeListRoot != null ? ig.m_recipeListRoot.parent : null);
            Take(ig.m_craftButton);
            Take(ig.m_recipeName);
            Take(ig.m_recipeDecription);
            Take(ig.m_recipeIcon);

            // Bounding box of every corner of every taken part, starting from inverted extremes so
            // the first corner sets all four values.
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform rt in parts)
            {
                rt.GetWorldCorners(corners);
                foreach (Vector3 v in corners)
                {
                    Vector3 local = crafting.InverseTransformPoint(v);
                    minX = Mathf.Min(minX, local.x);
                    maxX = Mathf.Max(maxX, local.x);
                    minY = Mathf.Min(minY, local.y);
                    maxY = Mathf.Max(maxY, local.y);
                }
            }

            Rect cr = crafting.rect;
            // Falls back to the crafting rect when nothing was taken or the box is under 100 units
            // either way: inset 20 on three sides and 120 from the top. For a rect from -400 to
            // 400 in x and -300 to 300 in y, this gives x from -380 to 380 and y from -280 to 180.
            if (parts.Count == 0 || maxX - minX < 100f || maxY - minY < 100f)
            {
                minX = cr.xMin + 20f;
                maxX = cr.xMax - 20f;
                minY = cr.yMin + 20f;
                maxY = cr.yMax - 120f;
                Plugin.Log.LogWarning("The Addons window could not read the recipe list's place: the crafting window's size is used.");
            }

            // Converts the box to offsets from the crafting panel's top-left corner with a 6-unit
            // margin, matching the top-left anchor set below. With the fallback numbers above:
            // left = -380 + 400 - 6 = 14, top = 180 - 300 + 6 = -114, w = 772, h = 472.
            float left = minX - cr.xMin - 6f;
            float top = maxY - cr.yMax + 6f;
            float w = maxX - minX + 12f;
            float h = maxY - minY + 12f;

            GameObject panel = QuestSkin.Panel(crafting, new Vector2(w, h));
            panel.name = name;

            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(left, top);
            rect.sizeDelta = new Vector2(w, h);
            return panel;
        }
        /// <summary>
        /// Rebuilds the whole window from scratch. Destroy is deferred to the end of the frame, so
        /// the old children are still present while the new ones are created.
        /// </summary>
        private static void Fill()
        {
            var root = (RectTransform)_root.transform;

            for (int i = root.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(root.GetChild(i).gameObject);
            }

            Player player = Player.m_localPlayer;
            float w = root.rect.width;
            float h = root.rect.height;
            var tl = new Vector2(0f, 1f);

            var title = QuestUi.Label("Title", root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(w - 40f, 40f), 32, QuestUi.Orange, TextAnchor.MiddleCenter, true, true);
            title.font = GUIManager.Instance.NorseBold;
            title.text = Tr.T("Ship upgrade").ToUpperInvariant();

            // The braid under the title.
            QuestSkin.Braid(root, new Vector2(0f, -52f), new Vector2(Mathf.Min(w - 60f, 520f), 14f));

            // Five slots in a row, one per part, each under its name; the open part's slot is framed.
            const float x = 12f;
            const float gap = 8f;
            float inner = w - 24f;
            // The slot width is capped at 78 and otherwise shrinks to fit five slots and four
            // 8-unit gaps. For w = 772: (748 - 32) / 5 = 143.2, so the slot is 78, the row is 422
            // wide and starts at x0 = 12 + (748 - 422) / 2 = 175.
            float slot = Mathf.Min(78f, (w - 24f - 4f * gap) / 5f);
            float rowW = 5f * slot + 4f * gap;
            float x0 = x + (w - 24f - rowW) * 0.5f;
            for (int i = 0; i < Parts.Length; i++)
            {
                ShipPart part = Parts[i];
                float cx = x0 + i * (slot + gap);
                var label = QuestUi.Label("Name", root, tl, tl, new Vector2(cx - 6f, -66f), new Vector2(slot + 12f, 20f), 14, part == _open ? QuestUi.Title : QuestUi.Body, TextAnchor.MiddleCenter, true, true);
                label.text = ShipUpgrades.PartName(part);

                ShipUpgrade fitted = ShipUpgrades.FittedOf(player, part);
                Sprite icon = fitted != null ? ShipIcons.Of(fitted) : null;
                ShipPart capturedPart = part;
                // Clicking a part slot makes that part the open one, selects its fitted upgrade
                // (null when none is fitted) and redraws.
                Image box = Slot(root, new Vector2(cx, -88f), slot, icon, part == _open, () => { _open = capturedPart; _selected = ShipUpgrades.FittedOf(player, capturedPart); Fill(); }, fitted);
                // Parts with nothing fitted get a faint dash instead of an icon.
                if (fitted == null)
                {
                    EmptyMark(box, slot);
                }
            }
            // upgradeY is the top of the slot row drawn at -88; wayY is the height kept for the
            // totals box at the bottom.
            const float upgradeY = 88f;
            const float wayY = 138f;

            float choicesY = upgradeY + slot + 16f;

            // The open part's own name, between the slots and its upgrades.
            var openTitle = QuestUi.Label("Open", root, tl, tl, new Vector2(x, -choicesY), new Vector2(inner, 24f), 18, QuestUi.Orange, TextAnchor.MiddleLeft, true, true);
            openTitle.text = ShipUpgrades.PartName(_open);
            float choicesTop = choicesY + 28f;

            // Space left for the choices. The scroll view subtracts 62 from it for the Upgrade
            // button and is clamped between one row (cell + 14) and two rows (2 * cell + 20). For
            // h = 472 and slot = 78: choicesTop = 210, gridHeight = 104, cell = 64, and clamp(42,
            // 78, 148) gives 78.
            float gridHeight = h - choicesTop - wayY - 20f;
            float cell = Mathf.Min(64f, slot);
            List<ShipUpgrade> choices = ShipUpgrades.Choices(player, _open);
            ShipUpgrade fittedOpen = ShipUpgrades.FittedOf(player, _open);
            float scrollH = Mathf.Clamp(gridHeight - 62f, cell + 14f, 2f * cell + 20f);

            ScrollRect scroll = QuestUi.Scroll("Choices", root, new Vector2(x, -choicesTop), new Vector2(inner, scrollH), out RectTransform content, 4f);
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            if (choices.Count == 0)
            {
                var empty = QuestUi.Label("None", content, tl, tl, Vector2.zero, new Vector2(inner - 20f, 26f), 17, QuestUi.Grey, TextAnchor.MiddleLeft, true, true);
                empty.text = Tr.T("Nothing unlocked yet.");
            }

            var grid = QuestUi.Rect("Grid", content, tl, tl, Vector2.zero, new Vector2(inner - 20f, 60f));
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(cell, cell);
            layout.spacing = new Vector2(6f, 6f);
            layout.padding = new RectOffset(2, 2, 2, 2);
            // The fitter grows the grid to its rows' preferred height, which lets the scroll
            // content scroll when there are more than fit.
            grid.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The unlocked upgrades, edged green when the next level can be paid, gold when materials are missing; the last, empty slot removes the fitted one.
            foreach (ShipUpgrade choice in choices)
            {
                ShipUpgrade upgrade = choice;
                // Clicking a choice fits it through ShipUpgrades.Choose, selects it and redraws.
                Image box = Slot(grid, Vector2.zero, cell, ShipIcons.Of(choice), false, () => { ShipUpgrades.Choose(player, upgrade); _selected = upgrade; Fill(); }, choice);
                UpState state = StateOf(player, choice);
                // Upgrades whose next level is unavailable get no edge.
                if (state != UpState.None)
                {
                    QuestSkin.Edge(box.rectTransform, state == UpState.Green ? QuestUi.Green : QuestSkin.EdgeGold);
                }
            }

            // The trailing empty slot is framed when the open part has nothing fitted; clicking it
            // removes the fitted upgrade and clears the selection.
            EmptyMark(Slot(grid, Vector2.zero, cell, null, fittedOpen == null, () => { ShipUpgrades.Remove(player, _open); _selected = null; Fill(); }, null), cell);

            // The upgrade button for the chosen upgrade, under the choices.
            ShipUpgrade selectedAt = null;
            // Level is not compared, so the choice carrying the player's current level is used
            // even when _selected holds another level.
            if (_selected != null && _selected.Part == _open)
            {
                selectedAt = choices.FirstOrDefault(c => c.Variant == _selected.Variant && c.Biome == _selected.Biome);
            }

            // The button appears for both Gold and Green states. A Gold upgrade can still open the
            // popup, where Craft stays disabled.
            if (selectedAt != null && StateOf(player, selectedAt) != UpState.None)
            {
                ShipUpgrade now = selectedAt;
                Button up = QuestSkin.Button("Upgrade", root, Vector2.zero, new Vector2(Mathf.Min(220f, inner), 42f), out Text upText);
                var upRect = (RectTransform)up.transform;
                upRect.anchorMin = upRect.anchorMax = tl;
                upRect.pivot = tl;
                // Placed 10 units below the scroll view's bottom edge.
                upRect.anchoredPosition = new Vector2(x, -(choicesTop + scrollH + 10f));
                upText.text = Tr.T("Upgrade");
                up.onClick.AddListener(() => OpenPopup(player, now));
            }

            Totals(root, x, inner, h, wayY);
        }
        /// <summary>
        /// Looks up the prefab's ItemDrop in ObjectDB and counts the inventory items with its
        /// shared name. It returns 0 with a null item when ObjectDB, the prefab or its ItemDrop is
        /// missing.
        /// </summary>
        private static int Have(Player player, string prefab, out ItemDrop item)
        {
            item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item == null ? 0 : player.GetInventory().CountItems(item.m_itemData.m_shared.m_name);
        }

        // Whether the next level can be had here, and whether its cost can be paid.
        private static UpState StateOf(Player player, ShipUpgrade u)
        {
            // Checks run in this order. A level past the part's maximum, or one not allowed here,
            // gives None. The no-cost cheat then gives Green before ShipDenial is consulted. A
            // denial string gives None, any material short gives Gold, and otherwise the state is
            // Green. For example, at level 3 of a 3-level part, next = 4 gives None.
            int next = u.Level + 1;
            if (next > ShipUpgrades.MaxLevel(u.Part) || !TraderTable.ShipAllowedHere(player, u, next))
            {
                return UpState.None;
            }

            if (player.NoCostCheat())
            {
                return UpState.Green;
            }

            string locked = TraderTable.ShipDenial(player, u, next);
            if (locked != null)
            {
                return UpState.None;
            }

            foreach ((string prefab, int need) in ShipUpgrades.CostOf(u, next))
            {
                if (Have(player, prefab, out _) < need)
                {
                    return UpState.Gold;
                }
            }

            return UpState.Green;
        }

        // The popup for one next level: what it costs and what it brings, and Craft starts the work on it.
        private static void OpenPopup(Player player, ShipUpgrade now)
        {
            int next;
            try
            {
                next = now.Level + 1;
                var upgrade = new ShipUpgrade(now.Part, now.Variant, next, now.Biome);

                var root = (RectTransform)_root.transform;
                Vector2 tl = new Vector2(0f, 1f);

                // The dim behind the popup blocks clicks on the rest of the window.
                Image dim = QuestUi.Box("PopupDim", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.6f));
                QuestUi.Stretch(dim.rectTransform);
                // The dim must receive raycasts to stop clicks from reaching the window behind it.
                dim.raycastTarget = true;

                // The bonuses gained are listed one per line first, so the popup's height is settled before it is drawn.
                var lines = ShipUpgrades.DeltaLines(now, upgrade).ToList();
                float popupW = Mathf.Min(root.rect.width - 30f, 620f);
                // A fixed 224 units plus 26 per bonus line; three lines give 302.
                float popupH = 224f + lines.Count * 26f;
                GameObject popup = QuestSkin.Panel(dim.transform, new Vector2(popupW, popupH));
                var prt = (RectTransform)popup.transform;

                var title = QuestUi.Label("Title", prt, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -12f), new Vector2(popupW - 40f, 36f), 26, QuestUi.Orange, TextAnchor.MiddleCenter, true, true);
                title.font = GUIManager.Instance.NorseBold;
                title.text = ShipUpgrades.NameOf(upgrade);
                QuestSkin.Braid(prt, new Vector2(0f, -50f), new Vector2(Mathf.Min(popupW - 60f, 420f), 12f));

                // What the next level brings, one line each.
                float y = 64f;
                foreach (string line in lines)
                {
                    var gives = QuestUi.Label("Gives", prt, tl, tl, new Vector2(20f, -y), new Vector2(popupW - 40f, 26f), 18, QuestUi.Body, TextAnchor.MiddleCenter, true, true);
                    gives.text = line;
                    y += 26f;
                }

                y += 8f;

                // The cost row, centred: the reputation the level needs on the game's station-level star, then each material,
                // its count in red when too few are held.
                List<(string prefab, int need)> cost = ShipUpgrades.CostOf(now, next);
                var inv = InventoryGui.instance;
                bool star = inv != null && inv.m_minStationLevelIcon != null;
                const float cellW = 76f;
                const float starW = 72f;
                // The row is centred using the nominal widths, 72 for the star and 76 per
                // material, and kept at least 14 from the left edge. For a 620-wide popup with the
                // star and three materials, rowW = 300 and costX starts at 160. The drawn slots
                // then advance by their own width plus 12.
                float rowW = (star ? starW : 0f) + cost.Count * cellW;
                float costX = Mathf.Max(14f, (popupW - rowW) / 2f);
                if (star)
                {
                    // A copy of the game's star with its scripts removed, showing the reputation needed.
                    GameObject copy = UnityEngine.Object.Instantiate(inv.m_minStationLevelIcon.gameObject, prt, false);
                    copy.name = "Star";
                    copy.SetActive(true);
                    // The list is snapshotted before removal. Only Graphic and TMP_Text components
                    // are kept so the copy still draws, and they are removed at once so none of
                    // the game's scripts run on the copy.
                    foreach (var m in copy.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                    {
                        if (m != null && !(m is Graphic) && !(m is TMPro.TMP_Text))
                        {
                            UnityEngine.Object.DestroyImmediate(m);
                        }
                    }
                    var starRect = (RectTransform)copy.transform;
                    starRect.anchorMin = starRect.anchorMax = tl;
                    starRect.pivot = tl;
                    starRect.anchoredPosition = new Vector2(costX, -y - 4f);
                    foreach (TMPro.TMP_Text t in copy.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    {
                        t.gameObject.SetActive(true);
                        // Every text under the star shows the reputation the next level requires.
                        t.text = ShipUpgrades.Reputation(now.Part, next).ToString();
                        t.color = Color.white;
                    }

                    costX += starW;
                }

                bool all = true;
                foreach ((string prefab, int need) in cost)
                {
                    int have = Have(player, prefab, out ItemDrop item);
                    // all is the AND over every material, so with an empty cost list it stays
                    // true.
                    bool enough = player.NoCostCheat() || have >= need;
                    all &= enough;
                    Sprite icon = item != null ? item.m_itemData.GetIcon() : null;
                    string name = item != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
                    // A short count is wrapped in a red colour tag.
                    QuestSkin.Slot(prt, new Vector2(costX, -y), icon, name, need, out Vector2 size, enough ? need.ToString() : "<color=#ff6a5a>" + need + "</color>");
                    costX += size.x + 12f;
                }

                // Craft and Abort side by side at the popup's foot.
                const float bw = 150f;
                const float gap = 16f;
                const float btnY = 14f;
                Button craft = QuestSkin.Button("Craft", prt, new Vector2(popupW / 2f - bw - gap / 2f, btnY), new Vector2(bw, 46f), out Text craftText);
                craftText.text = Tr.T("Craft");
                // Disabled when any material is short, and the click handler checks all again
                // before starting.
                craft.interactable = all;
                craftText.color = all ? QuestSkin.ButtonColor : new Color(0.5f, 0.48f, 0.45f, 1f);
                var edgeC = craft.transform.Find("Edge");
                if (edgeC != null)
                {
                    edgeC.gameObject.SetActive(all);
                }

                Button abort = QuestSkin.Button("Abort", prt, new Vector2(popupW / 2f + gap / 2f, btnY), new Vector2(bw, 46f), out Text abortText);
                abortText.text = Tr.T("Abort");
                abortText.color = new Color(0.96f, 0.36f, 0.28f, 1f);
                // Destroying the dim takes the popup with it.
                abort.onClick.AddListener(() => UnityEngine.Object.Destroy(dim.gameObject));

                ShipUpgrade capturedNow = now;
                craft.onClick.AddListener(() =>
                {
                    if (!all)
                    {
                        return;
                    }

                    StartCraft(player, capturedNow, next, dim.gameObject, prt, craft.gameObject, abort.gameObject, btnY);
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The ship upgrade window could not be opened: " + e);
            }
        }

        // A copy of the game's craft bar on the popup, in place of its buttons; when it fills, the materials are taken
        // out of the inventory and the level is fitted.
        private static void StartCraft(Player player, ShipUpgrade now, int next, GameObject dim,
            RectTransform prt, GameObject craft, GameObject abort, float btnY)
        {
            try
            {
                InventoryGui inv = InventoryGui.instance;
                if (inv == null || inv.m_craftProgressPanel == null || inv.m_craftProgressBar == null)
                {
                    Plugin.Log.LogError("The ship upgrade could not start: the game's craft bar was not found.");
                    return;
                }

                float dur = inv.m_craftDuration;
                CraftingStation station = player.GetCurrentCraftingStation();
                if (station != null && station.m_craftingSkill != Skills.SkillType.None)
                {
                    dur *= 1f - player.GetSkillFactor(station.m_craftingSkill) * inv.m_craftDurationSkillMaxDecrease;
                }

                Transform src = inv.m_craftProgressPanel;
                // The copy sits bottom-centre at btnY, where the buttons were. Its size is read
                // from the source rect because changing the anchors would otherwise change its
                // sizeDelta meaning.
                Transform tr = UnityEngine.Object.Instantiate(src.gameObject, prt, false).transform;
                tr.gameObject.name = "CraftProgress";
                tr.gameObject.SetActive(true);
                var trt = (RectTransform)tr;
                trt.anchorMin = trt.anchorMax = new Vector2(0.5f, 0f);
                trt.pivot = new Vector2(0.5f, 0f);
                trt.sizeDelta = ((RectTransform)src).rect.size;
                trt.anchoredPosition = new Vector2(0f, btnY);

                GuiBar bar = tr.GetComponentInChildren<GuiBar>(true);
                Button cancel = tr.GetComponentInChildren<Button>(true);
                if (bar == null)
                {
                    UnityEngine.Object.Destroy(tr.gameObject);
                    Plugin.Log.LogError("The ship upgrade could not start: the craft bar has no bar.");
                    return;
                }

                if (cancel != null)
                {
                    // The copied panel's listeners are cleared, and its cancel button instead
                    // destroys the dim, which also stops the timer on it.
                    cancel.onClick.RemoveAllListeners();
                    cancel.onClick.AddListener(() => UnityEngine.Object.Destroy(dim));
                }

                craft.SetActive(false);
                abort.SetActive(false);

                // The timer lives on the dim, so closing the popup in any way also ends the
                // countdown.
                var timer = dim.AddComponent<UpgradeTimer>();
                timer.Bar = bar;
                // At least 0.01 s, so a zero or negative duration still counts as a positive
                // length.
                timer.Duration = Mathf.Max(0.01f, dur);
                timer.Done = () =>
                {
                    // The cost is checked again on completion because the inventory may have
                    // changed while the bar filled. When short, nothing is taken and nothing is
                    // fitted.
                    bool enough = player.NoCostCheat();
                    if (!enough)
                    {
                        enough = true;
                        foreach ((string prefab, int need) in ShipUpgrades.CostOf(now, next))
                        {
                            if (Have(player, prefab, out _) < need)
                            {
                                enough = false;
                            }
                        }
                    }

                    if (enough)
                    {
                        if (!player.NoCostCheat())
                        {
                            foreach ((string prefab, int need) in ShipUpgrades.CostOf(now, next))
                            {
                                Have(player, prefab, out ItemDrop item);
                                if (item != null)
                                {
                                    // Each material is removed by its shared name, the same name
                                    // Have counts by.
                                    player.GetInventory().RemoveItem(item.m_itemData.m_shared.m_name, need);
                                }
                            }
                        }

                        ShipUpgrades.UpgradeTo(player, now, next);
                        // Selecting the new level keeps the Upgrade button on this upgrade for its
                        // following level.
                        _selected = new ShipUpgrade(now.Part, now.Variant, next, now.Biome);
                    }

                    // Fill destroys every child of the window, the dim and popup included, so the
                    // popup closes whether or not the level was fitted.
                    Fill(); // the window underneath, and its totals and state icons
                };
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The ship upgrade craft failed: " + e);
            }
        }
        /// <summary>
        /// height is the panel's height and h the box's height, so the box sits h + 10 above the
        /// panel's bottom. The first four rows fill the left column and the other three the right.
        /// </summary>
        private static void Totals(RectTransform parent, float x, float w, float height, float h)
        {
            var tl = new Vector2(0f, 1f);

            Image back = QuestSkin.Inset("Totals", parent, new Vector2(x, -(height - h - 10f)), new Vector2(w, h), 0.42f);
            var backRect = back.rectTransform;
            var heading = QuestUi.Label("Heading", backRect, tl, tl, new Vector2(12f, -8f), new Vector2(w - 24f, 26f), 20, QuestUi.Orange, TextAnchor.MiddleLeft, true, true);
            heading.text = Tr.T("Total bonuses");

            ShipUpgrades.Effects e = ShipUpgrades.TotalOf(Player.m_localPlayer);
            var rows = new List<(string name, float value, string sign)>
            {
                (Tr.T("Sailing speed"), e.SailSpeed, "+"),
                (Tr.T("Sailing manoeuvrability"), e.SailTurn, "+"),
                (Tr.T("Rowing speed"), e.OarSpeed, "+"),
                (Tr.T("Rowing manoeuvrability"), e.OarTurn, "+"),
                (Tr.T("Hitpoints"), e.Health, "+"),
                (Tr.T("Collision damage taken"), e.Impact, "-"),
                (Tr.T("Ramming damage"), e.Ram, "+"),
            };

            float colW = (w - 36f) * 0.5f;
            for (int i = 0; i < rows.Count; i++)
            {
                int col = i < 4 ? 0 : 1;
                int row = i < 4 ? i : i - 4;
                var line = QuestUi.Label("Row", backRect, tl, tl, new Vector2(12f + col * (colW + 12f), -(38f + row * 24f)), new Vector2(colW, 24f), 16, QuestUi.Body, TextAnchor.MiddleLeft, true, true);
                var r = rows[i];
                // Values are fractions shown as percentages: 0.125 becomes "+12.5%". Values of
                // 0.0001 or less show a grey dash, and the impact row uses a minus sign.
                line.text = r.name + ": " + (r.value > 0.0001f ? "<color=#" + QuestUi.Hex(Green) + ">" + r.sign + Fmt(r.value * 100f) + "%</color>" : "<color=#8a8478>-</color>");
            }
        }

        // A clickable slot with its icon centred inside, framed when chosen, and the upgrade's tooltip when it has one.
        private static Image Slot(Transform parent, Vector2 pos, float size, Sprite icon, bool chosen, Action click, ShipUpgrade scroll)
        {
            var centre = new Vector2(0.5f, 0.5f);
            Image box = QuestSkin.Inset("Slot", parent, pos, new Vector2(size, size), 0.6f);
            // Other graphics draw over the slot afterwards, so it has to be a raycast target for its tooltip to reach it.
            box.raycastTarget = true;
            box.gameObject.AddComponent<LayoutElement>().preferredWidth = size;

            if (icon != null)
            {
                Image image = QuestUi.Box("Icon", box.transform, centre, centre, Vector2.zero, new Vector2(size - 8f, size - 8f), Color.white);
                image.sprite = icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }

            if (chosen)
            {
                QuestSkin.Frame(box.rectTransform);
            }

            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = box;
            // The click is wrapped so the Action passed in is called at click time.
            button.onClick.AddListener(() => click());

            // The upgrade's own name and what it gives, in the inventory's own tooltip.
            if (scroll != null && ShipUpgrades.TooltipOf(scroll, out string label, out string text))
            {
                InventoryGui ig = InventoryGui.instance;
                var tooltip = box.gameObject.AddComponent<UITooltip>();
                InventoryGrid grid = ig != null ? ig.m_playerGrid : null;
                UITooltip borrowed = grid != null && grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponent<UITooltip>() : null;
                tooltip.m_tooltipPrefab = borrowed != null ? borrowed.m_tooltipPrefab : null;
                tooltip.Set(label, text, grid != null ? grid.m_tooltipAnchor : null);
            }

            return box;
        }

        // The slot's '-' for one that holds nothing, so an empty place is clear at a glance.
        private static void EmptyMark(Image box, float size)
        {
            var centre = new Vector2(0.5f, 0.5f);
            var mark = QuestUi.Label("Empty", box.transform, centre, centre, Vector2.zero, new Vector2(size, size), (int)(size * 0.4f), new Color(1f, 1f, 1f, 0.25f), TextAnchor.MiddleCenter, false, true);
            mark.text = "-";
        }

        /// <summary>
        /// Invariant culture with at most one decimal: 12.5 gives "12.5", 12 gives "12" and 12.34
        /// gives "12.3".
        /// </summary>
        private static string Fmt(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        // Fills the craft bar over the duration, then runs Done once.
        private sealed class UpgradeTimer : MonoBehaviour
        {
            internal GuiBar Bar;
            internal float Duration;
            internal Action Done;

            private float _time;

            private void Update()
            {
                if (Bar == null || Done == null)
                {
                    return;
                }

                // The bar is set before time advances, so the first frame shows an empty bar.
                Bar.SetMaxValue(Duration);
                Bar.SetValue(_time);
                _time += Time.deltaTime;
                if (_time < Duration)
                {
                    return;
                }

                // Done is cleared and the component disabled before the callback runs. OnDisable
                // then sees no pending work and leaves the object alone, and done runs only once.
                Action done = Done;
                Done = null;
                enabled = false;
                done();
            }

            /// <summary>
            /// Also fires when an ancestor is deactivated, for example when Window(false) hides
            /// _root. A pending craft is then dropped and the dim destroyed.
            /// </summary>
            private void OnDisable()
            {
                // Closed before the bar filled: the work is dropped.
                if (Done != null)
                {
                    Done = null;
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }
        /// <summary>
        /// None means no edge and no Upgrade button, Gold means materials are short, and Green
        /// means the next level can be paid.
        /// </summary>
        private enum UpState { None, Gold, Green }
    }
}
