using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests
{
    internal static class QuestLogButton
    {
        private static bool Runeheim =>
            Chainloader.PluginInfos.ContainsKey("daytreee.runeheimui");

        private static GameObject button;
        private static InventoryGui owner;
        private static float nextTry;
        private static float nextPlace;
        private static Transform slotOf;   // the button this one copies: where it sits and what it looks like
        private static Transform rowOf;    // the group they share (the info panel)

        internal static void Ensure()
        {
            if (Runeheim) return;   // Runeheim has its own quest log button; two is one too many

            InventoryGui ig = InventoryGui.instance;
            // Already built for this InventoryGui instance: only reposition it, at most twice a
            // second and only while the inventory is shown. A new instance, after a scene change,
            // builds a fresh copy.
            if (ig && button && owner == ig)
            {
                if (Time.unscaledTime < nextPlace || !InventoryGui.IsVisible()) return;
                nextPlace = Time.unscaledTime + 0.5f;
                try { Place(); } catch (Exception) { }
                return;
            }
            // Build attempts are throttled to one every two seconds until one succeeds.
            if (!ig || Time.unscaledTime < nextTry) return;
            nextTry = Time.unscaledTime + 2f;

            try { Build(ig); }
            catch (Exception e)
            {
                Plugin.Instance.LoggerGarden("Quest log button could not be added: " + e.Message);
                // After a failure no further build is tried.
                nextTry = float.MaxValue;
            }
        }

        private static void Build(InventoryGui ig)
        {
            if (!ig.m_infoPanel) return;
            Button[] buttons = ig.m_infoPanel.GetComponentsInChildren<Button>(true);
            Button source = null;
            foreach (Button b in buttons)
                for (int i = 0; i < b.onClick.GetPersistentEventCount(); i++)
                    if (b.onClick.GetPersistentMethodName(i) == "OnOpenTrophies") source = b;
            // Fall back to the last button if none opens trophies. The scan keeps the last match
            // when several do.
            if (!source) source = buttons.LastOrDefault();
            if (!source) return;

            // the button and the group its row belongs to. On the inventory page that is
            // the info panel itself; on the crafting page the buttons are nested under the
            // recipe description, and what all three pages share is the button's own parent.
            Transform slot = source.transform;
            // Climb while the parent holds only this one selectable. The first ancestor holding
            // more is the shared row. The climb stops at the info panel.
            while (slot.parent && slot.parent != ig.m_infoPanel
                && slot.parent.GetComponentsInChildren<Selectable>(true).Length <= 1) slot = slot.parent;
            Transform row = slot.parent;

            button = UnityEngine.Object.Instantiate(slot.gameObject, row, false);
            button.name = "IT_QuestLog";
            owner = ig;

            Button nb = button.GetComponentInChildren<Button>(true);
            // Replace the whole event so the copied trophy handlers don't fire as well.
            nb.onClick = new Button.ButtonClickedEvent();
            nb.onClick.AddListener(Open);

            // Custom icon if we ship it; otherwise the trophy stays. Whatever sprite the
            // button carries, that's the one to replace.
            Sprite icon = EmbeddedAssets.LoadSprite("ImmersiveTrader.Assets.QuestLogIcon.png",
                "ImmersiveTraderQuestLog", null,
                "Quest log icon resource missing; the button keeps the trophy icon.",
                false, true, FilterMode.Bilinear);
            if (icon != null)
            {
                Image[] imgs = button.GetComponentsInChildren<Image>(true);
                // Prefer the image showing the trophy sprite, then the button's target graphic,
                // then any image.
                Image target = imgs.FirstOrDefault(i => i.sprite
                                   && i.sprite.name.ToLowerInvariant().Contains("troph"))
                            ?? nb.targetGraphic as Image
                            ?? imgs.FirstOrDefault();
                if (target) { target.sprite = icon; target.preserveAspect = true; }
            }

            // Empty topic so only the text shows.
            foreach (UITooltip t in button.GetComponentsInChildren<UITooltip>(true))
            { t.m_topic = ""; t.m_text = Tr.T("Quest Log"); }

            slotOf = slot;
            rowOf = row;
            Place();
        }

        // Find the right spot every half second rather than once. On the inventory page
        // the info panel's components are laid out before they are built, so anything
        // measured in Awake is stale; on the crafting page the row arrives later still,
        // and the containers are sized to their content only after the first layout pass.
        private static void Place()
        {
            if (!button || !slotOf || !rowOf) return;
            // a layout group on the shared row arranges whatever is in it and keeps settling
            // things afterwards; on the inventory page the row has none and positions are literal
            if (rowOf.GetComponent<LayoutGroup>()) return;

            List<Transform> row = new List<Transform>();
            float rowY = slotOf.localPosition.y;
            foreach (Transform child in rowOf)
            {
                if (!child.gameObject.activeSelf || child == button.transform
                    || !child.GetComponentInChildren<Selectable>(true)) continue;
                // Only siblings within 30 units of the copied button's height count as its row.
                // This keeps the buttons of other rows in the same group out.
                if (Mathf.Abs(child.localPosition.y - rowY) >= 30f) continue;
                row.Add(child);
            }
            row = row.OrderBy(c => c.localPosition.x).ToList();

            RectTransform brt = (RectTransform)slotOf;
            // With fewer than two buttons there is no spacing to copy, so the button goes one
            // width plus 16 to the right of the lone button, or of the copied slot.
            if (row.Count < 2)
            {
                Vector3 p = slotOf.localPosition;
                if (row.Count == 1) p = row[0].localPosition;
                button.transform.localPosition = p + new Vector3(brt.rect.width + 16f, 0, 0);
                return;
            }

            float firstX = row[0].localPosition.x;
            float lastX = row[row.Count - 1].localPosition.x;

            // The button can join the row if the row, spread out to leave the same margin on
            // the right as it has on the left, still reaches past its first button.
            if (rowOf is RectTransform rowRect && row[0] is RectTransform firstRect
                && button.transform is RectTransform ownRect)
            {
                // Left margin of the row: distance from the row's left edge to the first button's
                // left edge, its pivot and scale taken into account. A negative margin means the
                // first button overhangs, and the spread is skipped.
                float margin = firstX - firstRect.rect.width * firstRect.pivot.x * firstRect.localScale.x
                               - rowRect.rect.xMin;
                // Rightmost x the new button's pivot may take while its right edge stays one
                // margin inside the row. E.g. row xMax 200, margin 10, button 40 wide with pivot
                // 0.5 and scale 1 gives 200 - 10 - 20 = 170.
                float end = rowRect.rect.xMax - margin
                            - ownRect.rect.width * (1f - ownRect.pivot.x) * ownRect.localScale.x;
                if (margin >= 0f && end > firstX)
                {
                    row.Add(button.transform);
                    // Even spacing with the new button last, so the row ends at end. E.g. first at
                    // 20, end 170, four buttons gives a spread of 50: 20, 70, 120, 170.
                    float spread = (end - firstX) / (row.Count - 1);
                    for (int i = 0; i < row.Count; i++)
                    {
                        Vector3 p = row[i].localPosition;
                        p.x = firstX + spread * i;
                        if (row[i] == button.transform) p.y = rowY;
                        row[i].localPosition = p;
                    }
                    return;
                }
            }

            // Spacing of the existing row, read from its first and last buttons. At least two
            // buttons are present here, so the divisor is never zero.
            float step = (lastX - firstX) / (row.Count - 1);

            // otherwise one cell right of whatever already ends the row, if that still fits
            RectTransform rrt = rowOf as RectTransform;
            // Without a RectTransform on the row there is no width to check against, so appending
            // always fits.
            float limit = rrt ? rrt.rect.xMax - brt.rect.width * (1f - brt.pivot.x) : float.MaxValue;
            Vector3 pb = button.transform.localPosition;
            if (lastX + step <= limit)
            {
                pb.x = lastX + step;
                pb.y = rowY;
                button.transform.localPosition = pb;
                return;
            }

            // no room at all: spread the whole row, this button included
            row.Add(button.transform);
            // The whole row, this button included, is spread from firstX up to limit.
            float even = (limit - firstX) / (row.Count - 1);
            for (int i = 0; i < row.Count; i++)
            {
                Vector3 p = row[i].localPosition;
                p.x = firstX + even * i;
                if (row[i] == button.transform) p.y = rowY;
                row[i].localPosition = p;
            }
        }

        internal static void Open()
        {
            // Close the inventory first so the quest log isn't opened beneath it.
            if (InventoryGui.instance) InventoryGui.instance.Hide();
            QuestWindow.OpenLog();
        }
    }
}
