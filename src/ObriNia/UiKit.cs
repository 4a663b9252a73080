using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia;

/// <summary>
/// Builds windows out of the game itself: its own panel skin and its own button, with its own text
/// size and its own font. Where the game's parts cannot be found, it falls back to flat colours.
/// </summary>
internal static class UiKit
{
    /// <summary>
    /// Looked-up sprites by name, misses included: a name that was not found is stored as null and
    /// searched for again on the next call.
    /// </summary>
    internal static readonly Dictionary<string, Sprite> sprites = new();

    // The look read off the game's own inventory window.
    internal static Sprite panelSprite;
    internal static Image.Type panelType;
    /// <summary>
    /// Flat brown used for panels until Discover reads the game's own inventory panel colour.
    /// </summary>
    internal static Color panelColor = new(0.25f, 0.17f, 0.1f, 0.97f);
    internal static float panelPpu = 1f;
    /// <summary>
    /// Title and body colours stay at these values where the inventory's texts cannot be read.
    /// </summary>
    internal static Color titleColor = new(1f, 0.63f, 0.235f);
    internal static Color bodyColor = new(0.98f, 0.95f, 0.9f);
    internal static Material panelMaterial;

    // A button of the game's own.
    internal static Button buttonTemplate;

    // Its fonts: the one the inventory writes with, the one its titles are in.
    internal static TMP_FontAsset font, titleFont;

    // Was the game's own skin found?
    internal static bool skin;

    /// <summary>Where failures are reported; does nothing until it is set.</summary>
    internal static Action<string> Warn = _ => { };

    /// <summary>A font that draws text to write with.</summary>
    internal static TMP_FontAsset BodyFont()
    {
        // The font is read on first use, so windows built before Discover has run still get one.
        if (font == null)
        {
            Discover();
        }

        return font;
    }

    internal static RectTransform Rect(
        string name,
        Transform parent,
        Vector2 aMin,
        Vector2 aMax,
        Vector2 oMin,
        Vector2 oMax
    )
    {
        // Placed on the UI layer so that UI cameras and raycasts see it like the game's own
        // widgets.
        var go = new GameObject(name, typeof(RectTransform)) { layer = LayerMask.NameToLayer("UI") };
        var rect = go.GetComponent<RectTransform>();
        // worldPositionStays false keeps the anchors and offsets relative to the new parent rather
        // than keeping the world position.
        rect.SetParent(parent, false);
        rect.anchorMin = aMin;
        rect.anchorMax = aMax;
        rect.offsetMin = oMin;
        rect.offsetMax = oMax;

        return rect;
    }

    internal static Image Box(
        string name,
        Transform parent,
        Vector2 aMin,
        Vector2 aMax,
        Vector2 oMin,
        Vector2 oMax,
        Color color
    )
    {
        var img = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject.AddComponent<Image>();
        img.color = color;

        return img;
    }

    internal static Sprite FindSprite(string name)
    {
        // A cached entry whose sprite has since been destroyed compares equal to null in Unity, so
        // it is looked up again.
        if (sprites.TryGetValue(name, out var cached) && cached != null)
        {
            return cached;
        }

        Sprite sprite = null;
        // FindObjectsOfTypeAll also returns inactive and unloaded assets; the first sprite with
        // the exact name is taken.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (candidate != null && candidate.name == name)
            {
                sprite = candidate;

                break;
            }
        }

        sprites[name] = sprite;

        return sprite;
    }

    /// <summary>Does this font draw plain letters and digits, its fallbacks included?</summary>
    internal static bool Draws(TMP_FontAsset f)
    {
        if (f == null)
        {
            return false;
        }

        try
        {
            // Both flags make HasCharacter search the fallback fonts too, so a font whose letters
            // come from its fallbacks still counts.
            return f.HasCharacter('A', true, true) && f.HasCharacter('g', true, true) && f.HasCharacter('7', true, true);
        }
        catch
        {
            // A font asset that throws while being asked is treated as one that cannot draw.
            return false;
        }
    }

    /// <summary>
    /// Reads the fonts, the panel skin and the button template off the game's own inventory window.
    /// </summary>
    internal static void Discover()
    {
        // Cleared first so that a failed or partial read never leaves a skin from an earlier
        // inventory in place.
        skin = false;
        panelSprite = null;
        buttonTemplate = null;
        var inventory = InventoryGui.instance;
        TMP_FontAsset inventoryFont = null;

        // The inventory's description text gives the body font and colour; its recipe name the title font.
        try
        {
            // Any exception is swallowed: the fonts and colours are then left as they were and the
            // search below goes on.
            inventoryFont = inventory != null && inventory.m_recipeDecription != null
                ? inventory.m_recipeDecription.font
                : null;
            if (inventory != null && inventory.m_recipeDecription != null)
            {
                bodyColor = inventory.m_recipeDecription.color;
            }
        }
        catch
        {
        }

        try
        {
            // The title font is only taken if it draws, otherwise titles fall back to the body
            // font.
            titleFont = inventory != null && inventory.m_recipeName != null && Draws(inventory.m_recipeName.font)
                ? inventory.m_recipeName.font
                : null;
        }
        catch
        {
            titleFont = null;
        }

        // The inventory's font first, then an Averia font, then the default, then any that draws.
        var found = Draws(inventoryFont) ? inventoryFont : null;
        if (found == null)
        {
            // Averia is matched anywhere in the name and without regard to case.
            foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (
                    candidate != null
                    && candidate.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0
                    && Draws(candidate)
                )
                {
                    found = candidate;

                    break;
                }
            }
        }

        if (found == null)
        {
            try
            {
                var settings = TMP_Settings.defaultFontAsset;
                if (Draws(settings))
                {
                    found = settings;
                }
            }
            catch
            {
            }
        }

        if (found == null)
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (Draws(candidate))
                {
                    found = candidate;

                    break;
                }
            }
        }

        // Where no font draws, the inventory's font is still kept rather than none at all.
        font = found ?? inventoryFont;

        // Without the crafting panel there is neither panel nor button to read, and skin stays
        // false.
        if (inventory == null || inventory.m_crafting == null)
        {
            return;
        }

        // The panel: the image under the game's own inventory window; its shadow and highlight and
        // bars apart.
        try
        {
            var images = inventory.m_crafting.GetComponentsInChildren<Image>(true).ToList();
            var up = inventory.m_crafting.parent;
            // Up to three parents above the crafting panel are searched too, since the window's
            // backing image may sit on an ancestor.
            for (var hop = 0; hop < 3 && up != null; hop++, up = up.parent)
            {
                var ups = up.GetComponent<Image>();
                if (ups != null)
                {
                    images.Add(ups);
                }
            }

            // Only called on images with a sprite, as the Where below checks sprite first; names
            // and sprite names are matched in lower case.
            bool bad(Image i)
            {
                var name = (i.name + " " + i.sprite.name).ToLowerInvariant();

                return new[]
                {
                    "darken", "blob", "shadow", "glow", "select", "icon",
                    "scroll", "handle", "bar", "highlight", "button", "tab",
                }
                    .Any(name.Contains);
            }

            // Of the images left, the largest by area that is mostly opaque is taken to be the
            // window's panel.
            var panel = images
                .Where(i => i.sprite != null && !bad(i) && i.color.a > 0.5f)
                .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                .FirstOrDefault();
            if (panel != null)
            {
                panelSprite = panel.sprite;
                panelType = panel.type;
                panelColor = panel.color;
                panelPpu = panel.pixelsPerUnitMultiplier;
                panelMaterial = panel.material;
            }

            buttonTemplate = inventory.m_craftButton;
            // The skin counts as found only with a panel; a button template alone does not make
            // MakeButton clone it.
            skin = panel != null;
        }
        catch (Exception e)
        {
            Warn("ObriNia: the game's skin was not found (" + e.Message + "), plain colours are used.");
        }
    }

    /// <summary>
    /// A text label in the game's own font. <paramref name="ellipsis"/> cuts it down with
    /// "..." when it is longer than its box, for names that do not fit any other way.
    /// </summary>
    internal static TMP_Text Label(
        string name,
        Transform parent,
        Vector2 aMin,
        Vector2 aMax,
        Vector2 oMin,
        Vector2 oMax,
        string text,
        float size,
        Color color,
        TextAlignmentOptions align,
        bool ellipsis = false
    )
    {
        var host = Rect(name, parent, aMin, aMax, oMin, oMax).gameObject;

        // Off while being written, so the font is in it before it is seen.
        host.SetActive(false);
        // Built while inactive so the text is first laid out with the chosen font rather than
        // TextMeshPro's default.
        var label = host.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }

        label.text = text;
        label.fontSize = size;
        label.color = color;
        label.alignment = align;
        label.raycastTarget = false;
        label.enableWordWrapping = false;
        label.overflowMode = ellipsis ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
        host.SetActive(true);

        return label;
    }

    /// <summary>
    /// The components a cloned button keeps: what draws it, selects it and lays it out.
    /// </summary>
    internal static bool Keep(Component c)
    {
        // Only drawing, masking, layout and selection components survive; everything else on a
        // cloned button is removed, including the game's own click logic.
        return c is Graphic or Selectable or Mask or RectMask2D or LayoutGroup
            or ContentSizeFitter or LayoutElement or BaseMeshEffect;
    }

    /// <summary>
    /// A button cloned from the game's own where its skin was found, a flat box otherwise; it plays
    /// the game's click sound and carries a label, and with <paramref name="edge"/> a frame.
    /// </summary>
    internal static Button MakeButton(
        string name,
        Transform parent,
        Vector2 aMin,
        Vector2 aMax,
        Vector2 oMin,
        Vector2 oMax,
        string text,
        Color colour,
        Action click,
        out TMP_Text labelOut,
        float size = 30f,
        bool edge = false
    )
    {
        Button button;
        Image image;
        TMP_Text label;
        if (skin && buttonTemplate != null)
        {
            // Cloned with worldPositionStays false so it sits in the parent's space like one built
            // by Rect.
            var go = UnityEngine.Object.Instantiate(buttonTemplate.gameObject, parent, false);
            go.name = name;

            // Shown, whatever state the template is in.
            go.SetActive(true);

            // The template's transition, colours and sprites, read before the clone's behaviours
            // are removed.
            var palette = buttonTemplate.colors;
            var change = buttonTemplate.transition;
            var select = buttonTemplate.spriteState;

            // Every behaviour that neither draws nor lays out is removed, then every selectable;
            // a plain button takes their place.
            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true).ToList())
            {
                if (behaviour != null && !Keep(behaviour))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }

            // Selectables pass Keep, so a second pass removes them; otherwise the clone would keep
            // the game's button and its handlers next to the new one.
            foreach (var selectable in go.GetComponentsInChildren<Selectable>(true).ToList())
            {
                if (selectable != null)
                {
                    UnityEngine.Object.DestroyImmediate(selectable);
                }
            }

            // The root Image, which survives both passes, becomes what the new button tints.
            image = go.GetComponent<Image>();
            button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = change;
            button.colors = palette;
            button.spriteState = select;

            // The template's own texts are hidden; the label is written anew below.
            foreach (var l in go.GetComponentsInChildren<TMP_Text>(true))
            {
                l.gameObject.SetActive(false);
            }

            var rect = (RectTransform)go.transform;
            rect.anchorMin = aMin;
            rect.anchorMax = aMax;
            rect.offsetMin = oMin;
            rect.offsetMax = oMax;
        }
        else
        {
            // Fallback button: a dark translucent box with Unity's default colour transition.
            image = Box(name, parent, aMin, aMax, oMin, oMax, new Color(0.1f, 0.07f, 0.04f, 0.9f));
            button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
        }

        // The sound plays before the action, so it is heard even when the action throws.
        button.onClick.AddListener(() =>
        {
            ClickSound();
            click.Invoke();
        });

        label = Label(
            "text",
            image.transform,
            Vector2.zero,
            Vector2.one,
            Vector2.zero,
            Vector2.zero,
            text,
            size,
            colour,
            TextAlignmentOptions.Center
        );
        GameObject frame = null;

        // A box around the button's edge; it outlines the button in any size.
        if (edge)
        {
            // Offsets of one unit outward make the frame just larger than the button whatever its
            // size.
            var outline = Rect(
                "edge",
                button.transform,
                Vector2.zero,
                Vector2.one,
                new Vector2(-1, -1),
                new Vector2(1, 1)
            );
            var ring = outline.gameObject.AddComponent<Image>();
            ring.raycastTarget = false;
            var rounded = FindSprite("selection_frame");
            // A sprite without borders cannot be sliced, so the frame falls back to an invisible
            // image with an Outline effect.
            if (rounded != null && rounded.border.sqrMagnitude > 0f)
            {
                // The game's own rimmed shape, kept as drawn on the sprite.
                ring.sprite = rounded;
                ring.type = Image.Type.Sliced;
                ring.color = new Color(colour.r, colour.g, colour.b, 0.95f);
            }
            else
            {
                // Alpha 0 hides the image itself; only the Outline shadow around it is seen.
                ring.color = new Color(colour.r, colour.g, colour.b, 0f);
                var shadow = outline.gameObject.AddComponent<Outline>();
                shadow.effectColor = new Color(colour.r, colour.g, colour.b, 0.9f);
                shadow.effectDistance = new Vector2(2, -2);
            }

            // First among the button's children, so it is drawn beneath the label.
            outline.SetAsFirstSibling();
            frame = outline.gameObject;
        }

        // Greys the label and hides the edge while the button cannot be pressed.
        var tint = button.gameObject.AddComponent<UiButtonTint>();
        tint.Target = button;
        tint.Label = label;
        tint.Colour = colour;
        tint.Edge = frame;

        labelOut = label;

        return button;
    }

    /// <summary>
    /// The click the game makes on a button, where its sound and a camera are there; otherwise
    /// nothing is played.
    /// </summary>
    internal static void ClickSound()
    {
        var sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
        // Both the sound prefab and a camera are needed, as the sound is spawned at the camera.
        if (sfx != null && Utils.GetMainCamera() != null)
        {
            UnityEngine.Object.Instantiate(sfx, Utils.GetMainCamera().transform.position, Quaternion.identity);
        }
    }

    /// <summary>
    /// A plain white sprite, made once and kept, for where none of the game's own could be found.
    /// </summary>
    internal static Sprite FlatSprite()
    {
        if (flat != null)
        {
            return flat;
        }

        // HideAndDontSave keeps it from being unloaded with a scene or written out; it is made
        // only once per session.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color32[16];
        for (var i = 0; i < 16; i++)
        {
            pixels[i] = new Color32(255, 255, 255, 255);
        }

        texture.SetPixels32(pixels);
        // The second true makes the texture non-readable, freeing its CPU copy after upload.
        texture.Apply(false, true);

        // At 100 pixels per unit the 4 by 4 texture is 0.04 units on each side, pivoted at its
        // centre.
        flat = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        flat.hideFlags = HideFlags.HideAndDontSave;

        return flat;
    }

    internal static Sprite flat;
}

/// <summary>
/// Greys a button's label and hides its edge while the button cannot be pressed.
/// </summary>
public sealed class UiButtonTint : MonoBehaviour
{
    public Button Target;
    public TMP_Text Label;
    public Color Colour;
    public GameObject Edge;

    private void Update()
    {
        // Does nothing until Target is set, as MakeButton sets it only after AddComponent.
        if (Target == null)
        {
            return;
        }

        var active = Target.interactable;
        if (Label != null)
        {
            // The grey replaces the label's colour each frame while the button cannot be pressed;
            // Colour comes back when it can.
            Label.color = active ? Colour : new Color(0.5f, 0.48f, 0.45f, 1f);
        }

        // Only switched on a change, so the frame is not toggled every frame.
        if (Edge != null && Edge.activeSelf != active)
        {
            Edge.SetActive(active);
        }
    }
}
