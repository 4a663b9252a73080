using System;
using System.Linq;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Quests;

/// <summary>
/// Small uGUI building helpers shared by the quest windows. These windows live on the same world-space UI
/// canvas as the shop dialog, so all sizes here are in that canvas's world-space pixels, and text that should
/// be readable is scaled with <see cref="Scale"/> so it is the same physical size at every resolution.
/// </summary>
internal static class QuestUi
{
    // The quest theme: warm parchment text with gold titles, on transparent rows with no boxes drawn.
    internal static Color Title = new(1f, 0.82f, 0.25f);
    internal static Color Body = new(0.98f, 0.95f, 0.9f);
    internal static readonly Color Orange = new(1f, 0.63f, 0.235f); // reward / progress in flight
    internal static readonly Color Green = new(0.45f, 0.9f, 0.45f); // done / accepted
    internal static readonly Color Grey = new(0.65f, 0.62f, 0.58f);

    // The on-screen marker and compass, in an OVERLAY canvas the size of the screen. Same roles as above,
    // pulled from the game's look: its gold on the tracked quest, the chat's beige on the others.
    internal static readonly Color HudGold = new(1f, 0.82f, 0.25f);
    internal static readonly Color HudBeige = new(0.85f, 0.73f, 0.53f);
    internal static readonly Color HudGreen = new(0.35f, 0.85f, 0.35f);
    internal static readonly Color HudGrey = new(0.6f, 0.6f, 0.6f);

    private static readonly string[] Winds = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    /// <summary>The compass point for a bearing (a world position): away north is "N", and so on.</summary>
    internal static string Bearing(Vector3 to)
    {
        float degrees = Mathf.Repeat(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 360f); // 0 = north, clockwise
        // Atan2(x, z) measures the angle from +z towards +x, so north is +z and east is +x. Each
        // wind covers 45 degrees, centred on its point. The modulo folds the top of the range back
        // to "N": 350 degrees gives 7.78, which rounds to 8, and 8 % 8 = 0.
        return Winds[Mathf.RoundToInt(degrees / 45f) % Winds.Length];
    }

    /// <summary>
    /// The factor to multiply a text size by so that it is the same physical size as the game's own UI (one
    /// reference throughout: the screen's canvas). Every quest window is inside the dialog canvas (in dialog
    /// world-space units) and the marker is inside the screen's canvas (in screen pixels); each canvas's
    /// scaleFactor converts between its units and physical pixels, so the ratio of the two is what keeps a 22
    /// a 22 on screen. 1 where either canvas is not found.
    /// </summary>
    internal static float Scale()
    {
        // This runs while game objects may be half torn down, for example at scene change. Any
        // failure yields a factor of 1, so text stays drawable rather than throwing inside UI
        // building.
        try
        {
            var dialog = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.GetComponentInParent<Canvas>() : null;
            // The inventory canvas is preferred, with the HUD canvas as a fallback. Either one
            // serves only as the reference for the screen's scale.
            var target = InventoryGui.instance ? InventoryGui.instance.GetComponentInParent<Canvas>()
                : Hud.instance ? Hud.instance.GetComponentInParent<Canvas>() : null;
            if (!dialog || !target)
            {
                return 1f;
            }
            float own = dialog.rootCanvas.scaleFactor;
            float theirs = target.rootCanvas.scaleFactor;
            // This is the screen canvas's scaleFactor divided by the dialog canvas's. For example,
            // 2.0 / 0.5 = 4, so a size of 22 is drawn as 88 dialog units. The clamp keeps the
            // factor between 0.5 and 4, and a dialog factor near zero falls back to 1 instead of
            // dividing by almost nothing.
            return own > 0.01f ? Mathf.Clamp(theirs / own, 0.5f, 4f) : 1f;
        }
        catch (Exception)
        {
            return 1f;
        }
    }

    /// <summary>A TMP text with the given font: the object is disabled while the component is added and its font set, then restored to its former state.</summary>
    internal static TextMeshProUGUI Tmp(GameObject go, TMP_FontAsset font)
    {
        bool wasActive = go.activeSelf;
        // The font is set while the object is inactive, so the component's enable step runs only
        // after the font is in place. The object's previous active state is then put back
        // unchanged.
        go.SetActive(false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = font;
        go.SetActive(wasActive);
        return text;
    }

    internal static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        // Layer 5 is Unity's built-in UI layer.
        var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    internal static void Stretch(RectTransform rt, float pad = 0f)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(pad, pad);
        rt.offsetMax = new Vector2(-pad, -pad);
    }

    /// <summary>Set a colour with no fade: the colour is applied to the graphic immediately.</summary>
    internal static void NoFade(Graphic face, Color colour)
    {
        // The duration is zero and alpha is included, so the colour is applied at once even on a
        // graphic that a Selectable is also fading.
        face.CrossFadeColor(colour, 0f, true, true);
    }

    internal static Image Box(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, Color color)
    {
        var image = Rect(name, parent, anchor, pivot, pos, size).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    // The font the quest windows and their buttons use. PickFont below finds the first that draws.

    /// <summary>True when the font's glyphs actually draw plain letters (dynamic fonts report more at first use).</summary>
    private static bool Draws(Font f)
    {
        // A font that throws on the query counts as unable to draw, so a bad font is skipped
        // instead of aborting the search.
        try { return f != null && f.HasCharacter('A') && f.HasCharacter('g') && f.HasCharacter('7'); }
        catch { return false; }
    }

    // One per weight, picked once and then reused.
    private static Font bestBold, bestRegular;

    /// <summary>The first game font that draws plain letters (bold or regular weight); at worst, one of Unity's built-in fonts.</summary>
    internal static Font PickFont(bool bold)
    {
        // The choice is cached per weight after the first successful pick. A null result is not
        // cached, so the search runs again on the next call.
        Font cached = bold ? bestBold : bestRegular;
        if (cached != null)
        {
            return cached;
        }

        Font font = null;
        try
        {
            // The wanted face, but only when it can draw.
            font = bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif;
        }
        catch { }
        Font chosen = Draws(font) ? font : null;
        // chosenVia exists only for the debug log line below.
        string chosenVia = chosen != null ? "the game's own" : null;

        // Another Averia font in the loaded set may draw; take the first that does.
        if (chosen == null)
        {
            // The search covers every loaded Font, including inactive and asset-only ones. It is a
            // full scan, so it should only run once per weight.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (f != null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0 && Draws(f))
                {
                    chosen = f;
                    chosenVia = "another Averia font";
                    break;
                }
            }
        }

        // Still nothing: the engine's own built-in font.
        if (chosen == null)
        {
            try { chosen = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
            // If LegacyRuntime.ttf is missing or cannot draw, Arial.ttf is tried instead. The
            // result may still be null, or a font that cannot draw, and it is returned as it is.
            if (!Draws(chosen))
            {
                try { chosen = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { }
            }
            chosenVia = "Unity's built-in font";
        }

        if (bold)
        {
            bestBold = chosen;
        }
        else
        {
            bestRegular = chosen;
        }
        // Draws(font) runs again here only to say in the log why the wanted face was passed over.
        ImmersiveTrader.Plugin.Log.LogDebug("Quest window " + (bold ? "bold" : "regular") + " font: " + (chosen != null ? chosen.name : "none") + " (" + chosenVia + "); the wanted one was " + (font != null ? font.name : "null") + (Draws(font) ? "" : ", it cannot draw plain letters") + ".");
        return chosen;
    }

    internal static Text Label(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size, int fontSize, Color color, TextAnchor align, bool outline = false, bool bold = true)
    {
        var rt = Rect(name, parent, anchor, pivot, pos, size);
        var text = rt.gameObject.AddComponent<Text>();
        text.font = PickFont(bold);
        text.fontSize = fontSize;
        text.color = color;
        text.alignment = align;
        // Text wraps horizontally and is cut off vertically, so a label never grows past its rect.
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Truncate;
        text.supportRichText = true;
        // Labels never catch clicks, so buttons beneath them still get the pointer.
        text.raycastTarget = false;
        if (outline)
        {
            var shadow = rt.gameObject.AddComponent<Outline>();
            shadow.effectColor = Color.black;
            shadow.effectDistance = new Vector2(1.5f, -1.5f);
        }
        return text;
    }

    /// <summary>A vertical scroll area (clipped viewport, scrollbar) with a layout content child.</summary>
    internal static ScrollRect Scroll(string name, Transform parent, Vector2 pos, Vector2 size, out RectTransform content, float spacing)
    {
        var outer = Box(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, new Color(0, 0, 0, 0));
        var viewRt = Rect("Viewport", outer.transform, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, Vector2.zero);
        viewRt.anchorMin = Vector2.zero;
        viewRt.anchorMax = Vector2.one;
        viewRt.offsetMin = new Vector2(0f, 0f);
        // The viewport stops 14 units short of the right edge. This keeps rows clear of the 5-unit
        // bar, which is inset 2 units from the right.
        viewRt.offsetMax = new Vector2(-14f, 0f); // a strip of the width is left for the scrollbar
        viewRt.gameObject.AddComponent<RectMask2D>();

        // The content is anchored across the top with a top pivot. Together with the size fitter
        // below, it grows downward from the top as rows are added, and the ScrollRect scrolls it
        // within the viewport.
        content = Rect("Content", viewRt, new Vector2(0f, 1f), new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        // Rows keep their preferred heights instead of sharing out the viewport.
        layout.childForceExpandHeight = false;
        var fit = content.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var bar = Rect("Scrollbar", outer.transform, new Vector2(1, 0), new Vector2(1, 0.5f), Vector2.zero, Vector2.zero);
        bar.anchorMin = new Vector2(1, 0);
        bar.anchorMax = new Vector2(1, 1);
        bar.sizeDelta = new Vector2(5f, 0f);
        bar.anchoredPosition = new Vector2(-2f, 0f);
        bar.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
        var handle = Rect("Handle", bar, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(0.77f, 0.59f, 0.35f, 0.9f);
        var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;

        var scroll = outer.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewRt;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops overscroll bounce at the ends of the list.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 30f;
        scroll.verticalScrollbar = scrollbar;
        // The scrollbar is always shown, even when the list fits in the viewport.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        return scroll;
    }

    /// <summary>A check mark, as two bars, for a task that is done.</summary>
    internal static void Tick(Transform parent, Vector2 pos)
    {
        var tick = Rect("Tick", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, new Vector2(24f, 24f));
        // The short bar is tilted one way and the long bar the other, and the two meet near the
        // centre to form the check mark.
        Bar(tick, new Vector2(-4f, -3f), new Vector2(4f, 10f), 45f);
        Bar(tick, new Vector2(3f, 1f), new Vector2(4f, 18f), -45f);
    }

    private static void Bar(Transform parent, Vector2 pos, Vector2 size, float angle)
    {
        var rt = Rect("Bar", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), pos, size);
        rt.localRotation = Quaternion.Euler(0f, 0f, angle);
        var image = rt.gameObject.AddComponent<Image>();
        image.color = Green;
        image.raycastTarget = false;
    }

    /// <summary>
    /// This gives six hex digits with no leading '#' and no alpha, ready to follow "&lt;color=#" in
    /// rich text.
    /// </summary>
    internal static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);
}
