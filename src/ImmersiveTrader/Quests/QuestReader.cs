/*
 * Shows a quest's name and text in a centered, scrolling panel on the front GUI canvas, building
 * the UI on the first Show and reusing it afterwards. Show fills the title, body and optional
 * letter icon, scales the panel, brings it to the front and scrolls to the top. Hide deactivates
 * it. The shared blocked flag records whether the reader took over input and the cursor, so Hide
 * restores them only in that case and only when QuestWindow is closed.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests;

// Fullscreen quest text viewer.
internal static class QuestReader
{
    private const float W = 600f, H = 520f, IconSize = 36f, IconGap = 8f, TitleMax = 506f;

    private static GameObject root;
    private static Image sheet, icon;
    private static RectTransform panel;
    private static Text title, body;
    private static ScrollRect scroll;
    private static bool blocked;

    internal static bool IsOpen => root && root.activeSelf;

    internal static bool Show(string name, string text)
    {
        if (!Player.m_localPlayer || GUIManager.CustomGUIFront == null ||
            GUIManager.IsHeadless() || string.IsNullOrEmpty(text)) return false;
        if (!root) Build();
        if (!root) return false;
        bool owns = QuestWindow.IsOpen;
        // The full-screen sheet is dimmed only when stacked over QuestWindow. Otherwise it is
        // transparent but still catches raycasts.
        sheet.color = new Color(0, 0, 0, owns ? 0.65f : 0f);
        title.text = name ?? "";
        body.text = text;
        // The sprite is looked up once and then kept. If the item is not found, the icon stays
        // hidden.
        if (icon.sprite == null && ObjectDB.instance != null)
            if (ObjectDB.instance.GetItemPrefab("IT_MikiLetter")?.GetComponent<ItemDrop>() is { } item)
                icon.sprite = item.m_itemData.GetIcon();
        icon.enabled = icon.sprite != null;
        float iconW = icon.enabled ? IconSize + IconGap : 0f;
        float titleW = Mathf.Min(title.preferredWidth, TitleMax);
        title.rectTransform.anchoredPosition = new Vector2(iconW / 2f, -16f);
        // The icon and title are centered as a pair. For example, with the icon shown and titleW
        // 300, iconW is 44, so the title sits at x 22 and the icon at 22-150-8-18 = -154, leaving
        // an 8 px gap.
        icon.rectTransform.anchoredPosition =
            new Vector2(iconW / 2f - titleW / 2f - IconGap - IconSize / 2f, -16f);
        panel.localScale = Vector3.one * QuestUi.Scale();
        root.SetActive(true);
        root.transform.SetAsLastSibling();
        // Restart at the top so a new text does not keep the previous scroll position.
        LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
        scroll.verticalNormalizedPosition = 1f;
        // While QuestWindow is open, it already controls input, so the reader leaves input alone.
        if (!owns && !blocked)
        {
            blocked = true;
            GUIManager.BlockInput(true);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        return true;
    }

    internal static void Hide()
    {
        if (!IsOpen) return;
        root.SetActive(false);
        if (!blocked) return;
        blocked = false;
        // QuestWindow still needs input blocked and the cursor free.
        if (QuestWindow.IsOpen) return;
        GUIManager.BlockInput(false);
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.Locked;
    }

    private static void Build()
    {
        var center = new Vector2(0.5f, 0.5f);
        sheet = QuestUi.Box("IT_QuestReader", GUIManager.CustomGUIFront.transform,
            center, center, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0));
        QuestUi.Stretch(sheet.rectTransform, 0f);
        sheet.raycastTarget = true;
        root = sheet.gameObject;
        panel = (RectTransform)QuestSkin.Panel(root.transform, new Vector2(W, H)).transform;
        var top = new Vector2(0.5f, 1f);
        icon = QuestUi.Box("Icon", panel, top, new Vector2(0.5f, 1f),
            new Vector2(0f, -16f), new Vector2(IconSize, IconSize), Color.white);
        icon.preserveAspect = true; icon.raycastTarget = false;
        title = QuestUi.Label("Title", panel, top, top, new Vector2(0f, -16f),
            new Vector2(TitleMax, IconSize), 27, QuestUi.Title, TextAnchor.MiddleCenter, true, true);
        // Best fit shrinks a long title from 27 down to 14 so it stays within TitleMax.
        title.resizeTextForBestFit = true; title.resizeTextMaxSize = title.fontSize; title.resizeTextMinSize = 14;

        var frame = QuestSkin.Inset("Box", panel, new Vector2(24f, -62f), new Vector2(552f, 380f),
            0.5f).rectTransform;
        scroll = QuestUi.Scroll("Text", frame, Vector2.zero, Vector2.zero, out var content, 0f);
        scroll.scrollSensitivity = 150f;
        var vp = (RectTransform)scroll.transform;
        QuestUi.Stretch(vp, 0f);
        // These offsets inset the viewport 14 px on the left, 4 px on the right and 8 px at the
        // top and bottom of the frame.
        vp.offsetMin = new Vector2(14f, 8f); vp.offsetMax = new Vector2(-4f, -8f);
        vp.GetComponent<Image>().raycastTarget = true;
        body = QuestUi.Label("Body", content, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero,
            Vector2.zero, 18, QuestUi.Body, TextAnchor.UpperLeft, false, false);

        var close = QuestSkin.Button("ReaderClose", panel, new Vector2(197.5f, 18f),
            new Vector2(205f, 46f), out var ct);
        ct.text = Tr.T("Close");
        close.onClick.AddListener(Hide);
        // The panel starts hidden, and Show activates it.
        root.SetActive(false);
    }
}
