using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia.Crafting
{
    // The station's own page tabs on the crafting window, plus the optional extra tab that sits by the
    // vanilla Upgrade tab.
    internal static class Tabs
    {
        /// <summary>
        /// Vertical distance between stacked page tabs, and the horizontal distance between tabs
        /// laid under the frame; the sort tab moves down by this per page too.
        /// </summary>
        private const float Step = 80f;

        internal static int OpenPage(StationDef def)
        {
            int i;
            // A station never picked falls back to its default page; a stored index is clamped
            // into the current page range, so with three pages a stored 5 becomes 2 and an empty
            // page list gives 0.
            return !Open.TryGetValue(def.Name, out i) ? def.DefaultPage : Mathf.Clamp(i, 0, Math.Max(0, def.Pages.Length - 1));
        }

        // Whether a recipe is listed on the station's open page.
        internal static bool Shows(StationDef def, Recipe recipe)
        {
            // Pages are checked for emptiness before indexing, because OpenPage returns 0 even
            // when there are no pages.
            return recipe != null && recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == def.Name && def.Pages.Length != 0
                && def.Pages[OpenPage(def)].Has(recipe);
        }
        static readonly List<Set> Sets = new List<Set>();
        /// <summary>
        /// Open page per station name; it outlives rebuilt windows because Destroy never clears it.
        /// </summary>
        static readonly Dictionary<string, int> Open = new Dictionary<string, int>();

        static InventoryGui gui;
        static bool failed;

        static InventoryGui homeOf;
        static Vector2 buttonHome, plateHome;
        static Vector3 buttonScale, plateScale;
        /// <summary>
        /// Null until first asked, then caches whether the assembly was found for the rest of the
        /// session.
        /// </summary>
        static bool? povHere;

        const float ExtraWidth = 104f;
        const float ExtraGap = 8f;
        static readonly MethodInfo UpdatePanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
        static readonly Color Lit = new Color(1f, 0.63f, 0.235f, 1f);
        static readonly Color Dim = new Color(0.98f, 0.95f, 0.9f, 1f);

        static bool hooked;
        static StationDef openExtra;
        static StationDef shownExtra;
        /// <summary>
        /// The vanilla tabs' interactable states taken when the extra page first opens, put back by
        /// RestoreTabs.
        /// </summary>
        static bool craftWas, upgradeWas;
        /// <summary>
        /// Tracks whether this code hid the upgrade tab, so it is shown again only on a change.
        /// </summary>
        static bool upgradeHidden;

        /// <summary>
        /// First anchored position and size of each moved search element, so shifts are applied
        /// from the start point and never pile up from frame to frame.
        /// </summary>
        static readonly Dictionary<RectTransform, Vector2[]> Origin = new Dictionary<RectTransform, Vector2[]>();

        sealed class Set
        {
            public StationDef Def;
            public GameObject[] Tab, Plate, Glow;
            public Image[] Icon;
            public GameObject Extra;
            public TMP_Text ExtraText;
        }

        // Built when the window shows, for every station at once.
        internal static void Ensure(InventoryGui window)
        {
            if (window == null || window.m_crafting == null || window.m_repairButton == null || window.m_repairPanel == null) return;
            // Built once per window; a window whose build failed is not tried again.
            if (gui == window && (failed || Sets.Count > 0)) return;
            // A different window replaces the old one, so the tabs and plates built for it are
            // removed first.
            Destroy();
            gui = window;
            failed = false;
            try
            {
                foreach (var def in Stations.All)
                    if (def.Pages.Length != 0) Sets.Add(Build(window, def));
                // One controller for the whole session; it destroys itself once the window is
                // gone.
                if (Sets.Count > 0 && host == null) host = new GameObject("HC_TabsHost").AddComponent<Controller>();
                Follow();
            }
            catch (Exception e) { failed = true; Stations.Log?.LogError("The station tabs could not be built: " + e); }
        }

        // Where the game put the repair button and its panel, remembered off the game's own Awake before
        // anything moves them.
        static void RememberHome(InventoryGui window)
        {
            // Runs once per window, and this must come before any clone or layout change, since
            // later reads would pick up moved positions.
            if (window == null || homeOf == window || window.m_repairButton == null || window.m_repairPanel == null) return;
            homeOf = window;
            var button = (RectTransform)window.m_repairButton.transform;
            var panel = (RectTransform)window.m_repairPanel;
            buttonHome = button.anchoredPosition;
            buttonScale = button.localScale;
            plateHome = panel.anchoredPosition;
            plateScale = panel.localScale;
        }

        // Whether PathOfValheiman is loaded, checked by assembly name so there is no reference to it.
        static bool UnderWindow => (povHere ?? (povHere = AppDomain.CurrentDomain.GetAssemblies().Any(
            a => a.GetName().Name == "PathOfValheiman"))).Value;

        // Below the window's own frame, side by side, one step apart per page.
        static void PlaceUnder(RectTransform tab, int i)
        {
            var frame = gui.m_crafting.Find("Bkg") as RectTransform;
            if (frame == null) frame = gui.m_crafting;

            var fc = new Vector3[4];
            var tc = new Vector3[4];
            // Corner order from GetWorldCorners is bottom-left, top-left, top-right, bottom-right.
            frame.GetWorldCorners(fc); // BL, TL, TR, BR
            tab.GetWorldCorners(tc);
            var scale = frame.lossyScale.x;
            // Left edges line up with the frame plus one step per page, and the tab's top sits 8
            // units (scaled) below the frame's bottom edge; with scale 1, page 2 starts 160 units
            // right of the frame's left edge.
            tab.position += new Vector3(
                fc[0].x + Step * i * scale - tc[0].x,
                fc[0].y - 8f * scale - tc[1].y,
                0f);
        }

        // Everything built for the previous window.
        static void Destroy()
        {
            foreach (var s in Sets)
                for (int i = 0; i < s.Tab.Length; i++)
                {
                    // Extra tabs are not destroyed here; they sit under m_crafting.
                    if (s.Tab[i] != null) UnityEngine.Object.Destroy(s.Tab[i]);
                    if (s.Plate[i] != null) UnityEngine.Object.Destroy(s.Plate[i]);
                }
            Sets.Clear();
            // The recorded origins belong to the old window's elements, so they would be stale.
            Origin.Clear();
            gui = null;
            // The next window's vanilla tabs have no close listener yet.
            hooked = false;
        }

        // What a copied tab keeps: its graphics, its hit-test, its layout and its tooltip. Every other
        // behaviour is stripped.
        static bool Keep(Component c)
        {
            return c is Graphic || c is Selectable || c is Mask || c is RectMask2D || c is LayoutGroup || c is ContentSizeFitter || c is LayoutElement || c is BaseMeshEffect || c is UITooltip;
        }

        // Copied under an inactive holder, stripped and only then parented, so nothing on the copy wakes up
        // first.
        static GameObject Clone(GameObject source, Transform parent, string name)
        {
            var holder = new GameObject("HC_TabHolder");
            // An inactive parent keeps Awake and OnEnable from running on the copy until the
            // stripped scripts are gone.
            holder.SetActive(false);

            var clone = UnityEngine.Object.Instantiate(source, holder.transform, false);
            clone.name = name;

            // The list is copied first because DestroyImmediate changes the components while the
            // loop walks them.
            foreach (var script in clone.GetComponentsInChildren<MonoBehaviour>(true).ToList())
                if (script != null && !Keep(script)) UnityEngine.Object.DestroyImmediate(script);

            clone.transform.SetParent(parent, false);
            // Only the empty holder is destroyed; the clone has already been moved out of it.
            UnityEngine.Object.Destroy(holder);

            return clone;
        }

        static Set Build(InventoryGui window, StationDef def)
        {
            int pages = def.Pages.Length;
            var set = new Set
            {
                Def = def,
                Tab = new GameObject[pages], Plate = new GameObject[pages],
                Glow = new GameObject[pages], Icon = new Image[pages]
            };

            RememberHome(window);

            for (int i = 0; i < pages; i++)
            {
                var fresh = def.Pages[i];

                // The plate is a copy of the repair panel, kept at the panel's own place in the hierarchy.
                var plate = Clone(window.m_repairPanel.gameObject, window.m_crafting, "HC_TabPlate_" + def.Name + i);
                plate.transform.localScale = plateScale;
                plate.SetActive(false);
                set.Plate[i] = plate;
                // Taking the repair panel's sibling index puts the plate at the same draw depth,
                // behind the tabs.
                plate.transform.SetSiblingIndex(window.m_repairPanel.GetSiblingIndex());

                var tab = Clone(window.m_repairButton.gameObject, window.m_crafting, "HC_Tab_" + def.Name + i);
                tab.transform.localScale = buttonScale;
                tab.SetActive(false);
                set.Tab[i] = tab;

                // The frame is drawn untinted.
                var bg = tab.GetComponent<Image>();
                if (bg != null) bg.color = Color.white;

                var button = tab.GetComponent<Button>();
                if (button != null)
                {
                    button.interactable = true;
                    // A fresh event drops the listeners copied from the repair button, so a click
                    // only switches the page.
                    button.onClick = new Button.ButtonClickedEvent();
                    // The loop index is copied so each listener keeps its own page, not the final
                    // value of i.
                    int which = i;
                    button.onClick.AddListener(() => Choose(def, which));
                }

                foreach (var name in new[] { "gamepad_hint", "Selected", "Text" })
                {
                    var part = tab.transform.Find(name);
                    if (part != null) part.gameObject.SetActive(false);
                }

                // The icon, centred on the tab.
                var symbol = tab.transform.Find("Image");
                if (symbol != null)
                {
                    var rt = (RectTransform)symbol;
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = new Vector2(46f, 46f);
                    var img = symbol.GetComponent<Image>();
                    if (img != null)
                    {
                        // The icon is whitened unless the page wants it as is; a page with no icon shows none.
                        img.sprite = fresh.Icon == null ? null : fresh.AsIs ? fresh.Icon() : Icons.WhiteOf(fresh.Icon());
                        img.type = Image.Type.Simple;
                        img.preserveAspect = true;
                        img.color = Color.white;
                        img.raycastTarget = false;
                        set.Icon[i] = img;
                    }
                }

                var symbol2 = tab.transform.Find("Glow");
                set.Glow[i] = symbol2 != null ? symbol2.gameObject : null;

                // The tooltip takes the page's topic and text.
                var tt = tab.GetComponent<UITooltip>();
                if (tt != null)
                {
                    tt.m_topic = fresh.Topic();
                    tt.m_text = fresh.Text();
                }
            }

            // The extra tab: a copy of the upgrade tab carrying the station's own label. It is not shown or
            // placed here -- FollowExtra does that, every frame.
            if (def.ExtraTab != null && window.m_tabUpgrade != null)
            {
                var extra = Clone(window.m_tabUpgrade.gameObject, window.m_crafting, "HC_ExtraTab_" + def.Name);
                extra.SetActive(false);
                set.Extra = extra;

                var button = extra.GetComponent<Button>();
                if (button != null)
                {
                    button.interactable = true;
                    button.onClick = new Button.ButtonClickedEvent();
                    button.onClick.AddListener(() => PressExtra(def));
                }

                foreach (var name in new[] { "gamepad_hint", "Selected" })
                {
                    var part = extra.transform.Find(name);
                    if (part != null) part.gameObject.SetActive(false);
                }

                // Its label is the station's own text, and its glow stays off.
                var text = extra.transform.Find("Text");
                if (text != null)
                {
                    text.gameObject.SetActive(true);
                    set.ExtraText = text.GetComponent<TMP_Text>();
                    if (set.ExtraText != null) set.ExtraText.text = def.ExtraTab();
                }

                var glow = extra.transform.Find("Glow");
                if (glow != null) glow.gameObject.SetActive(false);

                // The vanilla tabs close the extra page.
                if (!hooked)
                {
                    hooked = true;

                    if (window.m_tabCraft != null) window.m_tabCraft.onClick.AddListener(CloseExtra);
                    if (window.m_tabUpgrade != null) window.m_tabUpgrade.onClick.AddListener(CloseExtra);
                }
            }

            return set;
        }

        // Opens the extra page: the vanilla tabs' states are kept for later and both are made clickable, so
        // either one leads back.
        static void PressExtra(StationDef def)
        {
            // Pressing the extra tab of the page already open does nothing, and its click sound is
            // not played.
            if (gui == null || openExtra == def) return;

            // States are saved only on the first open, so switching between extra pages does not
            // store the forced true values.
            if (openExtra == null)
            {
                craftWas = gui.m_tabCraft.interactable;
                upgradeWas = gui.m_tabUpgrade.interactable;
            }

            openExtra = def;
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            ClickSound();
        }

        // A vanilla tab was pressed: the extra page closes, and the window is left as the game puts it.
        static void CloseExtra()
        {
            if (openExtra == null) return;
            openExtra = null;
        }

        // Closes the extra page and puts the vanilla tabs' states back.
        static void RestoreTabs()
        {
            if (gui != null && openExtra != null)
            {
                gui.m_tabCraft.interactable = craftWas;
                gui.m_tabUpgrade.interactable = upgradeWas;
            }
            openExtra = null;
        }

        static float PlaceExtra(Set set, bool inPlaceOfUpgrade)
        {
            var parent = gui.m_crafting;
            var upgrade = (RectTransform)gui.m_tabUpgrade.transform;

            // Where the upgrade tab really sits, not where the prefab put it.
            var local = parent.InverseTransformPoint(upgrade.position);
            float pw = parent.rect.width, ph = parent.rect.height;
            // Turns the point from pivot-relative coordinates into coordinates taken from the
            // parent's top-left corner, which is the anchor set below.
            float x = local.x + pw * parent.pivot.x;
            float y = local.y - ph * (1f - parent.pivot.y);

            var rt = (RectTransform)set.Extra.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            float left = x - upgrade.rect.width * upgrade.pivot.x;
            const float gap = ExtraGap;
            // Wide enough for its label.
            float extraWidth = ExtraWidth;
            if (set.ExtraText != null)
                extraWidth = Mathf.Max(ExtraWidth, set.ExtraText.GetPreferredValues(set.ExtraText.text).x + 36f);
            rt.anchoredPosition = inPlaceOfUpgrade
                ? new Vector2(left, y)
                : new Vector2(left + upgrade.rect.width + gap, y);
            rt.sizeDelta = new Vector2(extraWidth, upgrade.rect.height);

            if (set.ExtraText != null) set.ExtraText.color = openExtra == set.Def ? Lit : Dim;

            // How far what follows the tab has to move along.
            if (!inPlaceOfUpgrade) return extraWidth + gap;
            return extraWidth - upgrade.rect.width;
        }

        // The search button and search box move along by the shift, measured from where they first stood;
        // the box narrows by it, down to 60.
        static void MakeRoomForSearch(float shift)
        {
            foreach (var name in new[] { "SBQ_SearchButton", "SBQ_Search" })
            {
                var rt = gui.m_crafting.Find(name) as RectTransform;
                if (rt == null) continue;

                Vector2[] at;
                if (!Origin.TryGetValue(rt, out at))
                    Origin[rt] = at = new[] { rt.anchoredPosition, rt.sizeDelta };

                bool bar = name == "SBQ_Search";
                // The box narrows by the shift but never below 60 wide; a 200-wide box with a
                // shift of 160 becomes 60.
                float w = bar ? Mathf.Max(60f, at[1].x - shift) : at[1].x;
                rt.anchoredPosition = at[0] + new Vector2(shift, 0f);

                if (bar) rt.sizeDelta = new Vector2(w, at[1].y);
            }
        }

        // The salvage and enchant tabs next to the vanilla ones are pushed right, clear of the extra tab and
        // of each other.
        static void MakeRoomForPovTabs(RectTransform extra)
        {
            var parent = gui.m_tabUpgrade.transform.parent;
            if (parent == null) return;

            var c = new Vector3[4];
            float gap = ExtraGap * extra.lossyScale.x;
            extra.GetWorldCorners(c);
            // Named bottom, yet it holds the next free x position: the extra tab's right edge plus
            // the gap.
            float bottom = c[2].x + gap; // extra tab's right edge + gap

            // Salvage first, then enchant after it.
            foreach (var name in new[] { "PT_TabSalvage", "PT_TabEnchant" })
            {
                var rt = parent.Find(name) as RectTransform;
                if (rt == null || !rt.gameObject.activeSelf) continue;

                rt.GetWorldCorners(c);
                float push = bottom - c[0].x;

                // Shifts under half a unit are skipped to avoid jitter; tabs are only pushed
                // right, never pulled back.
                if (push > 0.5f) rt.position += new Vector3(push, 0f, 0f);

                // The next tab starts after this one's right edge once it has moved.
                bottom = c[2].x + Mathf.Max(0f, push) + gap;
            }
        }

        static void FollowExtra(StationDef at)
        {
            // How far the search button and box move along for the extra tab.
            float shift = 0f;

            // On the upgrade tab's own spot when the station names a page for it, after the upgrade tab
            // otherwise.
            bool inPlaceOfUpgrade = false;
            foreach (var set in Sets)
            {
                if (set.Extra == null) continue;

                // A station with a negative ExtraTabPage shows its extra tab on every page;
                // otherwise it shows only on that page.
                bool up = at != null && set.Def == at && (set.Def.ExtraTabPage < 0
                    || OpenPage(set.Def) == set.Def.ExtraTabPage);
                if (set.Extra.activeSelf != up) set.Extra.SetActive(up);

                if (!up) continue;

                bool replaces = set.Def.ExtraTabPage >= 0;
                inPlaceOfUpgrade |= replaces;
                shift = PlaceExtra(set, replaces);
                MakeRoomForPovTabs((RectTransform)set.Extra.transform);
            }

            if (inPlaceOfUpgrade != upgradeHidden && gui.m_tabUpgrade != null)
            {
                upgradeHidden = inPlaceOfUpgrade;

                // With the upgrade tab hidden while it is the chosen one, the window goes back to crafting.
                if (inPlaceOfUpgrade && openExtra == null && !gui.m_tabUpgrade.interactable) gui.OnTabCraftPressed();
                gui.m_tabUpgrade.gameObject.SetActive(!inPlaceOfUpgrade);
            }
            else if (upgradeHidden && gui.m_tabUpgrade != null && gui.m_tabUpgrade.gameObject.activeSelf)
            {
                // The game showed the upgrade tab again while it is meant to be hidden.
                gui.m_tabUpgrade.gameObject.SetActive(false);
            }

            // Runs with no station too, while origins are recorded, so a shift of 0 puts the
            // search elements back.
            if (at != null || Origin.Count > 0) MakeRoomForSearch(shift);

            // An open extra page does not survive another station or the window closing.
            if (openExtra != null && (openExtra != at || !InventoryGui.IsVisible())) RestoreTabs();

            var wanted = openExtra != null && openExtra.ExtraWindow != null && openExtra == at && InventoryGui.IsVisible()
                ? openExtra : null;
            // The extra window is sent false and true only on a change, not every frame.
            if (wanted != shownExtra)
            {
                var was = shownExtra;
                shownExtra = wanted;
                if (was != null && was.ExtraWindow != null) was.ExtraWindow(false);
                if (wanted != null) wanted.ExtraWindow(true);
            }
        }

        // Clicking the page that is already open only rebuilds the list.
        static void Choose(StationDef def, int page)
        {
            // Picking any page of a station with its extra page open closes the extra page first.
            if (openExtra == def) RestoreTabs();

            if (OpenPage(def) == page)
            {
                // UpdateCraftingPanel is private, so it is called by reflection; it is skipped if
                // the method was not found.
                if (gui != null && UpdatePanel != null) UpdatePanel.Invoke(gui, new object[] { false });
                return;
            }

            Open[def.Name] = page;
            ClickSound();
            if (gui != null && UpdatePanel != null) UpdatePanel.Invoke(gui, new object[] { false });
        }

        static void ClickSound()
        {
            var zns = ZNetScene.instance;
            var sound = zns != null ? zns.GetPrefab("sfx_gui_button") : null;
            var camera = Utils.GetMainCamera();
            if (sound != null && camera != null) UnityEngine.Object.Instantiate(sound, camera.transform.position, Quaternion.identity);
        }

        // The station's tabs are shown while its window is up, one step below the repair button per page,
        // or below the window's frame when PathOfValheiman is loaded; the open page is lit.
        internal static void Follow()
        {
            if (gui == null || gui.m_repairButton == null || gui.m_repairPanel == null) return;

            StationDef station;
            // station is null when the local player is not at one of the defined stations, which
            // hides every tab.
            Stations.Ours(Player.m_localPlayer, out station);

            foreach (var set in Sets)
            {
                bool up = station != null && set.Def == station;
                int open = OpenPage(set.Def);
                for (int i = 0; i < set.Tab.Length; i++)
                {
                    if (set.Tab[i] == null || set.Plate[i] == null) continue;

                    if (set.Tab[i].activeSelf != up) set.Tab[i].SetActive(up);

                    // No plate under PathOfValheiman.
                    bool showPlate = up && !UnderWindow;
                    if (set.Plate[i].activeSelf != showPlate) set.Plate[i].SetActive(showPlate);
                    if (!up) continue;

                    if (UnderWindow)
                    {
                        PlaceUnder((RectTransform)set.Tab[i].transform, i);
                    }
                    else
                    {
                        ((RectTransform)set.Tab[i].transform).anchoredPosition = buttonHome + new Vector2(0f, -Step * i);
                        ((RectTransform)set.Plate[i].transform).anchoredPosition = plateHome + new Vector2(0f, -Step * i);
                    }

                    bool lit = open == i;
                    if (set.Glow[i] != null && set.Glow[i].activeSelf != lit) set.Glow[i].SetActive(lit);
                    // Pages that are not open show their icon at half opacity.
                    if (set.Icon[i] != null) set.Icon[i].color = lit ? Color.white : new Color(1f, 1f, 1f, 0.5f);
                }
            }

            // The sort tab moves down below the station's tabs.
            if (!UnderWindow && station != null && station.Pages.Length != 0) MakeRoomForSortTab(station.Pages.Length);

            FollowExtra(station);
        }

        static void MakeRoomForSortTab(int tabs)
        {
            foreach (var name in new[] { "SBQ_Tab", "SBQ_Plate", "SBQ_Menu" })
            {
                var rt = gui.m_crafting.Find(name) as RectTransform;
                if (rt != null && rt.gameObject.activeInHierarchy)
                    rt.anchoredPosition += new Vector2(0f, -Step * tabs);
            }
        }

        // Follows the window every frame, late, after the others have laid it out.
        [DefaultExecutionOrder(32000)]
        sealed class Controller : MonoBehaviour
        {
            void LateUpdate()
            {
                // The window is gone, and this goes with it.
                if (gui == null) { UnityEngine.Object.Destroy(gameObject); return; }

                if (gui.m_crafting != null && gui.m_crafting.gameObject.activeInHierarchy) Follow();
            }
        }

        static Controller host;

        [HarmonyPatch(typeof(InventoryGui), "Awake")]
        internal static class HomePatch
        {
            static void Postfix(InventoryGui __instance)
            {
                RememberHome(__instance);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        internal static class ShowPatch
        {
            static void Postfix(InventoryGui __instance)
            {
                Ensure(__instance);
            }
        }

        // The window closing closes the extra page and its window.
        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        internal static class HidePatch
        {
            static void Postfix()
            {
                RestoreTabs();
                // The extra window is told to close only if it was shown.
                if (shownExtra == null) return;

                var was = shownExtra;
                shownExtra = null;
                if (was.ExtraWindow != null) was.ExtraWindow(false);
            }
        }
    }
}
