/*
 * Adds a Keychains tab to the inventory window's crafting panel at the traders bench, plus a panel
 * with a one-slot "in use" grid and an "Available" list grid. A host object is created for each
 * InventoryGui from the Awake patch. Its LateUpdate runs every frame: it checks the station and
 * page, clones the tab from the upgrade tab, places it beside that tab, and refreshes the panel
 * from Keychains while open. Pressing the tab opens the panel. Clicking a vanilla tab, hiding the
 * window or leaving the page closes it. The static placing and closingCarried flags carry state
 * from the right-click and container-update patches into the SetupDragItem patch, which decides
 * when a carried keychain stays on the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ObriNia.Crafting;
using ImmersiveTrader.Quests;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Chains
{
    /// <summary>
    /// "Keychains" tab on the trader bench, shown beside the upgrade tab on
    /// the decorations page.
    /// </summary>
    internal sealed class KeychainTab : MonoBehaviour
    {
        /// <summary>
        /// Page index that Tabs.OpenPage must return for the tab to appear; on any other page
        /// LateUpdate hides the tab and closes the panel.
        /// </summary>
        private const int DecorationsPage = 4;
        private const float Gap = 8f;
        private const float Width = 104f;
        /// <summary>
        /// Label colour while the panel is open; Dim is used while it is closed, chosen again in
        /// Place on every frame.
        /// </summary>
        private static readonly Color Lit = new(1f, 0.63f, 0.235f, 1f);
        private static readonly Color Dim = new(0.98f, 0.95f, 0.9f, 1f);
        /// <summary>
        /// The current host; LateUpdate reassigns it to itself each frame and clears it when its
        /// InventoryGui is destroyed.
        /// </summary>
        private static KeychainTab instance;

        private InventoryGui gui;
        private GameObject tab;
        private GameObject panel;
        private TMP_Text label;
        private InventoryGrid grid;
        private InventoryGrid list;
        private Text bonus;
        private bool open;
        /// <summary>
        /// Interactable states of the craft and upgrade tabs saved by Press, so Close can put them
        /// back.
        /// </summary>
        private bool craftWas;
        private bool upgradeWas;
        /// <summary>
        /// Set by the first exception in LateUpdate; from then on this host stops updating until it
        /// is replaced.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Original anchored position and size of each shifted search control, recorded once, so
        /// the per-frame shift starts from the original values instead of adding up.
        /// </summary>
        private readonly Dictionary<RectTransform, Vector2[]> origins = new();

        internal static bool IsOpen => instance != null && instance.open;

        internal static void Attach(InventoryGui to)
        {
            // A second Awake for the same window keeps the existing host; a new window replaces
            // the old host.
            if (instance != null && instance.gui == to) return;
            if (instance != null) Destroy(instance.gameObject);
            instance = new GameObject("IT_KeychainTabHost").AddComponent<KeychainTab>();
            instance.gui = to;
        }

        private StationDef Bench()
        {
            var local = Player.m_localPlayer;
            var current = local != null ? local.GetCurrentCraftingStation() : null;
            // Only a player at the traders bench gets a StationDef; the first entry in
            // Stations.All with that name is returned.
            if (current == null || current.m_name != "$it_traders_bench") return null;

            foreach (var one in Stations.All)
            {
                if (one.Name == "$it_traders_bench") return one;
            }
            return null;
        }

        private void LateUpdate()
        {
            // Unity reports a destroyed InventoryGui as null, so the host removes itself along
            // with the window.
            if (gui == null)
            {
                if (instance == this) instance = null;
                Destroy(gameObject);
                return;
            }
            if (failed) return;

            try
            {
                instance = this;
                var bench = InventoryGui.IsVisible() ? Bench() : null;
                // All conditions must hold for the tab to show: the window is visible, the bench
                // is in use, the decorations page is open, and the crafting panel is active.
                if (bench == null || Tabs.OpenPage(bench) != DecorationsPage ||
                    gui.m_crafting == null || !gui.m_crafting.gameObject.activeInHierarchy)
                {
                    Close();
                    if (tab != null) tab.SetActive(false);
                    return;
                }
                if (tab == null) Make();
                // Make leaves tab null when the window has no upgrade tab, so nothing more is done
                // this frame.
                if (tab == null) return;

                tab.SetActive(true);
                Place();
                // The panel is refreshed every frame while open, so the grids follow inventory and
                // drag changes without extra events.
                if (open) Show();
            }
            catch (Exception ex)
            {
                failed = true;
                Close();
                Plugin.Log.LogError("The Keychains tab failed: " + ex);
            }
        }

        private void Make()
        {
            if (gui.m_tabUpgrade == null) return;

            tab = Instantiate(gui.m_tabUpgrade.gameObject, gui.m_crafting, false);
            tab.name = "IT_KeychainsTab";

            var button = tab.GetComponent<Button>();
            button.interactable = true;
            // The clone would keep the upgrade tab's listeners, so its click event is replaced
            // with one that only calls Press.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(Press);

            foreach (var child in new[] { "gamepad_hint", "Selected", "Glow" })
            {
                var part = tab.transform.Find(child);
                if (part != null) part.gameObject.SetActive(false);
            }

            var text = tab.transform.Find("Text");
            if (text != null)
            {
                text.gameObject.SetActive(true);
                label = text.GetComponent<TMP_Text>();
            }

            // Clicking either vanilla tab closes the panel without restoring the saved states,
            // because that tab sets its own states.
            gui.m_tabCraft.onClick.AddListener(Leave);
            gui.m_tabUpgrade.onClick.AddListener(Leave);
        }

        private void Place()
        {
            var bar = gui.m_crafting;
            var upgrade = (RectTransform)gui.m_tabUpgrade.transform;

            var spot = bar.InverseTransformPoint(upgrade.position);
            // Converts the upgrade tab's pivot point from pivot-relative coordinates to an offset
            // from the bar's left edge and top edge. For example, a bar 600 wide with pivot x 0.5
            // and spot.x of -100 gives left 200.
            var left = spot.x + bar.rect.width * bar.pivot.x;
            var top = spot.y - bar.rect.height * (1f - bar.pivot.y);

            var rect = (RectTransform)tab.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            // Puts this tab's left edge at the upgrade tab's right edge plus Gap. Continuing the
            // example with an upgrade tab 150 wide and pivot 0.5: 200 - 75 + 150 + 8 = 283.
            rect.anchoredPosition = new Vector2(left - upgrade.rect.width * upgrade.pivot.x + upgrade.rect.width + Gap, top);

            var width = Width;
            if (label != null)
            {
                label.text = Tr.T("Keychains").ToUpperInvariant();
                // The tab widens to fit the translated label plus 36 of padding, but is never
                // narrower than Width. A text 90 wide gives 126.
                width = Mathf.Max(Width, label.GetPreferredValues(label.text).x + 36f);
                label.color = open ? Lit : Dim;
            }
            rect.sizeDelta = new Vector2(width, upgrade.rect.height);

            // The search button and box move right by the tab width plus the gap so they do not
            // overlap it.
            Shift("SBQ_SearchButton", width + Gap, false);
            Shift("SBQ_Search", width + Gap, true);
        }

        private void Shift(string name, float shift, bool box)
        {
            if (!(gui.m_crafting.Find(name) is RectTransform piece)) return;
            if (!origins.TryGetValue(piece, out var original))
                origins[piece] = original = new[] { piece.anchoredPosition, piece.sizeDelta };

            piece.anchoredPosition = original[0] + new Vector2(shift, 0f);
            // The box also loses the same width, down to a floor of 60. A box 200 wide with a
            // shift of 112 becomes 88; one 150 wide becomes 60.
            if (box) piece.sizeDelta = new Vector2(Mathf.Max(60f, original[1].x - shift), original[1].y);
        }

        private void Press()
        {
            if (open) return;

            craftWas = gui.m_tabCraft.interactable;
            upgradeWas = gui.m_tabUpgrade.interactable;
            open = true;
            // Both vanilla tabs are made clickable while the panel is open so either one can be
            // used to leave it.
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
        }

        private void Leave()
        {
            Close(false);
        }

        private void Close(bool restore = true)
        {
            if (!open) return;

            // open is cleared before the drag is dropped, so DragPatch sees IsOpen false and lets
            // the clearing SetupDragItem call run.
            open = false;
            // Only a drag that started in one of the keychain inventories is cancelled, so it is
            // not left on the cursor after the panel closes.
            if (gui != null && Keychains.IsOurs(Carried(gui)))
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem").Invoke(gui, new object[] { null, null, 1 });
            if (restore && gui != null)
            {
                gui.m_tabCraft.interactable = craftWas;
                gui.m_tabUpgrade.interactable = upgradeWas;
            }
            if (panel != null) panel.SetActive(false);
        }

        private void Show()
        {
            var player = Player.m_localPlayer;
            var pack = Keychains.Of(player);
            var items = Keychains.Available(player);
            if (pack == null || items == null)
            {
                // Without a keychain inventory or a list of available items there is nothing to
                // show, so the panel closes.
                Close();
                return;
            }
            Keychains.Sweep(player);

            if (panel == null) Build();
            panel.SetActive(true);
            // Moving the panel to the last sibling draws it above the crafting panel's other
            // children.
            panel.transform.SetAsLastSibling();

            var dragging = Traverse.Create(gui).Field("m_dragItem").GetValue<ItemDrop.ItemData>();
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;

            // The dragged item is passed to both grids so they render the item currently on the
            // cursor.
            grid.UpdateInventory(pack, null, dragging);
            var wearing = pack.GetItemAt(0, 0);
            // The bonus text comes from the item in the single in-use slot, and is empty when that
            // slot holds no keychain.
            if (bonus != null) bonus.text = Keychains.Is(wearing) ? ChainBonus.Text(wearing.m_dropPrefab.name) : string.Empty;
            list.UpdateInventory(items, null, dragging);
        }

        /// <summary>
        /// The inventory the item on the cursor came from, or null.
        /// </summary>
        private static Inventory Carried(InventoryGui gui)
        {
            return Traverse.Create(gui).Field("m_dragInventory").GetValue<Inventory>();
        }

        private void Build()
        {
            var canvas = ShipAddons.MakePanel(gui.m_crafting, "IT_Keychains");
            panel = canvas;
            var rect = (RectTransform)canvas.transform;
            var w = rect.rect.width;

            var title = QuestUi.Label("Title", rect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -10f),
                new Vector2(w - 40f, 40f), 32, QuestUi.Orange, TextAnchor.MiddleCenter, true, true);
            title.font = GUIManager.Instance.NorseBold;
            title.text = Tr.T("Keychains").ToUpperInvariant();
            QuestSkin.Braid(rect, new Vector2(0f, -52f), new Vector2(Mathf.Min(w - 60f, 520f), 14f));

            // The player's grid supplies the slot size and, in Grid, the element prefab and
            // callbacks, so the new grids look and respond like the bag.
            var source = Traverse.Create(gui).Field("m_playerGrid").GetValue<InventoryGrid>();
            var size = source.m_elementSpace;

            QuestUi.Label("About", rect, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -62f),
                new Vector2(w - 60f, 44f), 18, QuestUi.Body, TextAnchor.MiddleCenter, true, true).text =
                Tr.T("Put your keychains here: a trophy that will always be with you.");

            var lane = Keychains.ListHeight * size;
            var bottom = new Vector2(0.5f, 0f);
            list = Grid(rect, "IT_KeychainListGrid", source, bottom, new Vector2(0f, 12f), 6, size, lane);
            QuestUi.Label("Available", rect, bottom, bottom, new Vector2(0, 16f + lane), new Vector2(w - 60f, 24f),
                20, QuestUi.Title, TextAnchor.MiddleCenter, true, true).text = Tr.T("Available");

            var middle = new Vector2(0.5f, 0.5f);
            // Vertical offset of the in-use slot from the panel centre. It moves up by half of
            // every extra height in the list block below, so each added list row of size raises it
            // by size / 2.
            var centre = (16f + lane + 24f - 106f) * 0.5f + Gap;
            grid = Grid(rect, "IT_KeychainGrid", source, middle, new Vector2(0f, centre), 1, size, size);
            QuestUi.Label("InUse", rect, middle, middle, new Vector2(0f, centre + size * 0.5f + 14f),
                new Vector2(w - 60f, 24f), 22, QuestUi.Title, TextAnchor.MiddleCenter, true, true).text = Tr.T("In use");
            bonus = QuestUi.Label("Bonus", rect, middle, middle, new Vector2(0f, centre - size * 0.5f - 20f),
                new Vector2(w - 60f, 40f), 18, QuestUi.Body, TextAnchor.MiddleCenter, true, true);
            Plugin.Log.LogInfo($"Keychains window: {w:0} x {rect.rect.height:0}");
        }

        private static InventoryGrid Grid(RectTransform parent, string name, InventoryGrid players, Vector2 anchor,
            Vector2 position, int columns, float space, float height)
        {
            var root = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.sizeDelta = new Vector2(columns * space, height);
            rect.anchoredPosition = position;

            // The stretched child serves as the grid root, so slots are laid out inside the sized
            // parent.
            var holder = new GameObject("root", typeof(RectTransform));
            var pivot = (RectTransform)holder.transform;
            pivot.SetParent(rect, false);
            pivot.anchorMin = Vector2.zero;
            pivot.anchorMax = Vector2.one;
            pivot.offsetMin = pivot.offsetMax = Vector2.zero;
            pivot.pivot = new Vector2(0.5f, 0.5f);

            var grid = root.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = players.m_elementPrefab;
            grid.m_gridRoot = pivot;
            grid.m_elementSpace = space;
            grid.m_uiGroup = players.m_uiGroup;
            grid.m_tooltipAnchor = players.m_tooltipAnchor;
            // Reusing the player grid's select and right-click handlers sends clicks in these
            // grids through InventoryGui's own item handling.
            grid.m_onSelected = players.m_onSelected;
            grid.m_onRightClick = players.m_onRightClick;
            var bench = InventoryGui.instance;
            // Only a keychain can be dropped onto an occupied slot. The window is read when the
            // grid is built, and the drag item is read at each drop.
            grid.CanDropDragOntoItem = _ =>
                Keychains.Is(Traverse.Create(bench).Field("m_dragItem").GetValue<ItemDrop.ItemData>());
            return grid;
        }

        /// <summary>
        /// Attach the tab host to each inventory window.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        internal static class AwakePatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                Attach(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        internal static class HidePatch
        {
            private static void Postfix(InventoryGui __instance)
            {
                // Hiding the window closes the panel and restores the saved tab states.
                if (instance != null && instance.gui == __instance) instance.Close();
            }
        }

        /// <summary>
        /// True while RightClickPatch forwards a click to OnSelectedItem; DragPatch then lets any
        /// drag changes made by that call run.
        /// </summary>
        private static bool placing;

        /// <summary>
        /// True for the span of InventoryGui.UpdateContainer, set and cleared by NoChestPatch.
        /// </summary>
        private static bool closingCarried;

        /// <summary>
        /// Right click moves a keychain between the menu and the bag.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        internal static class RightClickPatch
        {
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
            {
                if (!IsOpen) return true;
                var dragging = Traverse.Create(__instance).Field("m_dragItem").GetValue<ItemDrop.ItemData>();
                if (!Keychains.Is(dragging) && !Keychains.Is(item))
                {
                    //Right click also moves a drag inside a bag: not in ours.
                    return !Keychains.IsOurs(grid.GetInventory());
                }

                placing = true;
                try
                {
                    // A right click on or with a keychain is handled as a plain select, which
                    // picks up or places it as a left click would.
                    AccessTools.Method(typeof(InventoryGui), "OnSelectedItem").Invoke(__instance, new object[] { grid, item, pos, InventoryGrid.Modifier.Select });
                }
                finally
                {
                    placing = false;
                }
                // Returning false skips the vanilla right-click handler.
                return false;
            }
        }

        /// <summary>
        /// Keeps a carried keychain on the cursor while the right button is held,
        /// and while a container is being updated.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        internal static class DragPatch
        {
            private static bool Prefix(InventoryGui __instance, ItemDrop.ItemData item)
            {
                // Only clearing the drag is filtered; setting one, a forwarded select, or any call
                // while the panel is closed runs normally.
                if (item != null || placing || !IsOpen) return true;

                //The menu is closing and would give this inventory back.
                if (closingCarried && Keychains.IsOurs(Carried(__instance))) return false;

                // With the right button released the clear goes ahead. While it is held, a carried
                // keychain stays on the cursor.
                if (!ZInput.GetMouseButton(1)) return true;
                return !Keychains.Is(Traverse.Create(__instance).Field("m_dragItem").GetValue<ItemDrop.ItemData>());
            }
        }

        /// <summary>
        /// Marks the span of a container update.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        internal static class NoChestPatch
        {
            private static void Prefix()
            {
                closingCarried = true;
            }

            /// <summary>
            /// As a finalizer this runs even if UpdateContainer throws, so the flag never stays
            /// set.
            /// </summary>
            private static void Finalizer()
            {
                closingCarried = false;
            }
        }
    }
}
