using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ImmersiveTrader;
using UnityEngine;

namespace ImmersiveTrader.Quests
{
    /// A Quest Log tab on the SeneaL UI character screen, added through its API
    /// by reflection when that API is installed.
    internal static class SenealTabs
    {
        private const string ApiGuid = "seneaL.valheim.api";
        private static bool done;

        internal static void Ensure()
        {
            if (done) return;
            // A config turned off stops the work for good. A missing config entry lets the tab be
            // added.
            if (Plugin.SeneaLQuestLogTab != null && !Plugin.SeneaLQuestLogTab.Value) { done = true; return; }
            // When the API is not loaded yet, done stays false so a later call can try again.
            try { if (!Chainloader.PluginInfos.ContainsKey(ApiGuid)) return; } catch { return; }
            // Set before adding, so a failed attempt is not retried every call.
            done = true;
            try { AddTab(); }
            catch (Exception e) { Plugin.Instance.LoggerGarden("Quest Log tab could not be added to SeneaL UI: " + e.Message); }
        }

        private static void AddTab()
        {
            Type apiType = AccessTools.TypeByName("SeneaL.API.Api");
            Type tabsType = AccessTools.TypeByName("SeneaL.API.CharacterTabs");
            var has = apiType != null ? AccessTools.Method(apiType, "Has", new[] { typeof(string) }) : null;
            var add = tabsType != null
                ? AccessTools.Method(tabsType, "Add", new[] { typeof(string), typeof(string), typeof(Func<string>), typeof(Action) })
                : null;
            // The feature flag "tabs" must be reported by the API as well as both methods
            // existing.
            if (has == null || add == null || !(bool)has.Invoke(null, new object[] { "tabs" }))
            {
                Plugin.Instance.LoggerGarden("Quest Log tab: this SeneaL API has no character tabs; the Quest Log key (J) still works.");
                return;
            }
            object tab = add.Invoke(null, new object[] {
                "welbevik.immersivetrader", "questlog", (Func<string>)(() => "Quest Log"), (Action)QuestLogButton.Open });
            if (tab == null) return;
            Set(tab, "IconName", "scroll");
            Set(tab, "Order", 50);
            Set(tab, "Active", (Func<bool>)(() => QuestWindow.IsOpen));
            Set(tab, "Tip", (Func<string>)(() => "Your quests and contracts"));
            Plugin.Instance.LoggerGarden("Quest Log tab: added to the SeneaL UI character screen.");
        }

        /// <summary>
        /// Missing or read-only properties are ignored, so older API versions still take the tab.
        /// </summary>
        private static void Set(object tab, string name, object value)
        {
            var p = AccessTools.Property(tab.GetType(), name);
            if (p != null && p.CanWrite) p.SetValue(tab, value);
        }
    }

    /// The Quest Log docked beside the trader's store window while both are
    /// open.
    internal static class TraderDock
    {
        internal static bool Active => active;
        private static bool active;
        private static GameObject divider;
        private static Transform homeParent;
        private static int homeIndex;
        private static Vector2 homeAMin, homeAMax, homePivot, homePos;
        private static Vector3 homeScale;
        private static UnityEngine.UI.Image border;
        private static bool borderWas;
        private static RectTransform sell;
        private static Vector2 sellAMin, sellAMax, sellPivot, sellPos;
        private static Vector3 sellScale;
        private static int sellIndex;

        private const float Pad = 12f;
        // How far right of the store's right edge the Sell panel clears.
        private const float SellOut = 70f;
        private const float SellUp = 6f;

        private static readonly Vector3[] qc = new Vector3[4];
        private static readonly Vector3[] sc = new Vector3[4];

        // With the SeneaL store the Quest Log waits for its panel and sits
        // beside it; otherwise the store's own panel is moved into the Quest Log.
        private const string SenealGuid = "seneaL.valheim.ui";
        private const string SenealRoot = "SeneaLUI_Store";
        private static bool docked, waiting;
        private static float waitSince;
        private static RectTransform beside;
        private static Vector2 qHome;

        private static bool SenealShop()
        {
            try { return Chainloader.PluginInfos.ContainsKey(SenealGuid); }
            catch { return false; }
        }

        internal static void Dock()
        {
            StoreGui s = StoreGui.instance;
            RectTransform q = QuestWindow.Root;
            // Docks only once, and only while both the Quest Log and the store's root panel are
            // shown.
            if (active || !QuestWindow.IsOpen || s == null || q == null || !s.m_rootPanel.activeSelf) return;
            if (SenealShop())
            {
                // Its panel is looked for on the following ticks.
                active = true;
                waiting = true; waitSince = Time.unscaledTime;
                return;
            }
            DockPanel(s, q);
        }

        // The store's panel is scaled to the Quest Log's height and placed at
        // its right; its border is hidden and its sell panel moved beside it.
        private static void DockPanel(StoreGui s, RectTransform q)
        {
            RectTransform r = (RectTransform)s.m_rootPanel.transform;
            // The home parent, index, anchors and scale are saved so Undock can put the panel back
            // exactly.
            homeParent = r.parent; homeIndex = r.GetSiblingIndex();
            homeAMin = r.anchorMin; homeAMax = r.anchorMax; homePivot = r.pivot; homePos = r.anchoredPosition; homeScale = r.localScale;
            // The target height in the Quest Log's units. For example, a store panel 600 high gets
            // a scale of about 0.89, and its width shrinks by the same factor.
            float height = 536f;
            float scale = height / r.rect.height;
            float storeW = r.rect.width * scale;
            float shopW = storeW + Pad * 2f;
            QuestWindow.SetShopWidth(shopW);

            r.SetParent(q, false);
            r.anchorMin = r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(1f, 1f);
            r.anchoredPosition = new Vector2(-Pad, -Pad);
            r.localScale = Vector3.one * scale;

            var frame = r.Find("border (1)");
            border = frame ? frame.GetComponent<UnityEngine.UI.Image>() : null;
            if (border)
            {
                borderWas = border.enabled;
                border.enabled = false;
            }

            sell = r.Find("SellPanel") as RectTransform;
            if (sell)
            {
                sellAMin = sell.anchorMin; sellAMax = sell.anchorMax; sellPivot = sell.pivot;
                sellPos = sell.anchoredPosition; sellScale = sell.localScale; sellIndex = sell.GetSiblingIndex();
                // The sell panel leaves the scaled store panel and becomes a sibling of the Quest
                // Log, just below it in draw order, so it is not scaled twice.
                sell.SetParent(q.parent, false);
                sell.SetSiblingIndex(q.GetSiblingIndex());
                float k = q.localScale.x;
                sell.anchorMin = sell.anchorMax = new Vector2(.5f, .5f);
                sell.pivot = new Vector2(1f, 0f);
                sell.localScale = Vector3.one * scale * k;
                // The x offset takes half of 860 plus the shop width, then clears by SellOut. All
                // of it is multiplied by the Quest Log's scale k, since the sell panel now sits
                // outside it.
                sell.anchoredPosition = new Vector2(((860f + shopW) / 2f + SellOut) * k, -274f * k);
            }

            // A thin divider with a faint light line between the two panels.
            var d = QuestUi.Box("ShopDivider", q, new Vector2(1f, .5f), new Vector2(.5f, .5f),
                new Vector2(-shopW, 0f), new Vector2(3f, 520f), new Color(0f, 0f, 0f, .55f));
            d.raycastTarget = false;
            divider = d.gameObject;
            var line = QuestUi.Box("Light", d.transform, new Vector2(1f, .5f), new Vector2(0f, .5f),
                Vector2.zero, new Vector2(1f, 520f), new Color(1f, .85f, .6f, .12f));
            line.raycastTarget = false;
            active = true;
            docked = true;
        }

        // Keep it docked to whatever window is open. If the trader's own window
        // closes some other way, the Quest Log goes too.
        internal static void Tick()
        {
            if (!active) return;
            StoreGui s = StoreGui.instance;
            // The store closed by some other route: undock, and close the Quest Log only if it was
            // open.
            if (s == null || !s.m_rootPanel.activeSelf)
            {
                bool was = QuestWindow.IsOpen;
                Undock();
                if (was) QuestWindow.Close();
                return;
            }
            if (!QuestWindow.IsOpen) { Undock(); return; }
            // The SeneaL store panel is found by name once shown; if it does not
            // show in time, the store's own panel is docked instead.
            if (waiting)
            {
                var p = s.transform.Find(SenealRoot) as RectTransform;
                // qHome stores the Quest Log's position so Undock can put it back after Late moves
                // it.
                if (p && p.gameObject.activeInHierarchy) { beside = p; qHome = QuestWindow.Root.anchoredPosition; waiting = false; }
                else if (Time.unscaledTime - waitSince > 0.6f) { waiting = false; active = false; DockPanel(s, QuestWindow.Root); }
            }
        }

        // The Quest Log and the SeneaL store panel, centred side by side on the
        // screen and vertically aligned.
        internal static void Late()
        {
            // Runs every late frame after layout, since the SeneaL panel can be repositioned by
            // its own code.
            if (!active || !beside || !QuestWindow.IsOpen || !beside.gameObject.activeInHierarchy) return;
            RectTransform q = QuestWindow.Root;
            Canvas c = q ? q.GetComponentInParent<Canvas>() : null;
            if (!q || !c) return;
            RectTransform root = (RectTransform)c.rootCanvas.transform;
            q.GetWorldCorners(qc); beside.GetWorldCorners(sc);
            float qw = qc[2].x - qc[0].x, sw = sc[2].x - sc[0].x;
            float gap = Pad * q.lossyScale.x;
            // Left edge of the pair in world space: the canvas centre minus half of both widths
            // plus the gap.
            float x = root.TransformPoint(root.rect.center).x - (qw + gap + sw) * .5f;
            q.position += new Vector3(x - qc[0].x, 0f, 0f);
            float qy = (qc[0].y + qc[1].y) * .5f, sy = (sc[0].y + sc[1].y) * .5f;
            // Moves the SeneaL panel so its right edge ends the pair and its vertical centre
            // matches the Quest Log's.
            beside.position += new Vector3(x + qw + gap + sw - sc[2].x, qy - sy, 0f);
        }

        internal static void Undock()
        {
            // Can be called many times; it only does work while docked or waiting.
            if (!active) return;
            active = false;
            waiting = false;
            if (beside)
            {
                var q = QuestWindow.Root;
                if (q) q.anchoredPosition = qHome;
                beside = null;
            }
            if (divider) UnityEngine.Object.Destroy(divider);
            divider = null;
            StoreGui s = StoreGui.instance;
            if (s != null)
            {
                // The store panel is restored only if DockPanel moved it; in SeneaL mode only the
                // Quest Log was moved.
                if (docked)
                {
                    RectTransform r = (RectTransform)s.m_rootPanel.transform;
                    if (homeParent) { r.SetParent(homeParent, false); r.SetSiblingIndex(homeIndex); }
                    r.anchorMin = homeAMin; r.anchorMax = homeAMax; r.pivot = homePivot; r.anchoredPosition = homePos; r.localScale = homeScale;
                    if (border) border.enabled = borderWas;
                    if (sell)
                    {
                        sell.SetParent(r, false); sell.SetSiblingIndex(sellIndex);
                        sell.anchorMin = sellAMin; sell.anchorMax = sellAMax; sell.pivot = sellPivot;
                        sell.anchoredPosition = sellPos; sell.localScale = sellScale;
                    }
                }
                // Closing the Quest Log also closes the store.
                if (s.m_rootPanel.activeSelf) s.Hide();
            }
            docked = false;
            border = null;
            sell = null;
            // Zero width removes the shop space that docking reserved in the Quest Log.
            QuestWindow.SetShopWidth(0f);
        }

        // When the store hides, the Quest Log closes with it.
        internal static void StoreHidden() { if (!active) return; Undock(); QuestWindow.Close(); }
    }
}
