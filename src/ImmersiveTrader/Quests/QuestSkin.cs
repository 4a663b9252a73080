using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Wears the game's own crafting-panel sprites.
    ///
    /// The vanilla interface is a clutter of images - a vignette, an item blob, a
    /// parchment, shadows, corner fills - and I cannot tell which is which by
    /// looking. So this walks the LIVE object and lists every graphic it runs to:
    /// name, sprite, type, size, tint. The panel is taken as the biggest opaque
    /// image that is not a shadow, a glow, an icon or a control; the buttons and
    /// the requirement tiles are cloned from the crafting page itself.
    ///
    /// Everything copied is cosmetic. The behaviour stays mine.
    /// </summary>
    internal static class QuestSkin
    {
        private static bool ready;
        private static bool told;

        private static Sprite panelSprite;
        private static Image.Type panelType;
        private static Color panelColor;
        private static float panelPpu;
        private static Material panelMaterial;

        private static GameObject slotTemplate;
        private static Button buttonTemplate;

        /// <summary>
        /// Find the images worth borrowing. Run after the game's UI is up.
        /// Images are told apart by their names and their sprites' names.
        /// </summary>
        internal static bool Discover()
        {
            // Cleared first, so a failed or partial run leaves Panel, Button and Slot on their
            // hand-drawn fallbacks.
            ready = false;
            InventoryGui g = InventoryGui.instance;
            if (!g || !g.m_crafting)
            {
                return false;
            }

            try
            {
                // The search includes inactive children, so a hidden part of the page still counts
                // as a candidate.
                List<Image> all = g.m_crafting.GetComponentsInChildren<Image>(true).ToList();

                // The shell behind it may sit above the panel rather than inside
                // m_crafting. Look a few levels up too.
                Transform above = g.m_crafting.parent;
                // At most three ancestors are added, and the loop ends early at the root when
                // parent turns null.
                for (int i = 0; i < 3 && above; i++, above = above.parent)
                {
                    Image border = above.GetComponent<Image>();
                    if (border)
                    {
                        all.Add(border);
                    }
                }

                // The candidate list and the panel choice are logged on the first call only; later
                // calls rediscover silently.
                bool first = !told;
                told = true;
                if (first)
                {
                    foreach (Image i in all.Where(i => i.sprite))
                    {
                        Plugin.Log.LogDebug("Quest skin candidate: '" + i.name + "' sprite '" + i.sprite.name + "' type " + i.type + " size " + i.rectTransform.rect.size + " color " + i.color);
                    }
                }

                // The panel is the biggest opaque graphic that is not decoration.
                Image best = all
                    .Where(i => i.sprite && !IsDecoration(i) && i.color.a > 0.5f)
                    .OrderByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                    .FirstOrDefault();

                if (best != null)
                {
                    panelSprite = best.sprite;
                    panelType = best.type;
                    panelColor = best.color;
                    panelPpu = best.pixelsPerUnitMultiplier;
                    panelMaterial = best.material;
                    if (first)
                    {
                        Plugin.Instance.LoggerGarden("Quest skin: panel image '" + best.name + "' sprite '" + best.sprite.name + "' color " + best.color);
                    }
                }

                // The row of mine: a requirement tile and a craft button cloned
                // from the vanilla page, so every rank wears the same hardware.
                slotTemplate = g.m_recipeRequirementList.FirstOrDefault(o => o);
                buttonTemplate = g.m_craftButton;

                // The titles, and how the page words itself.
                if (g.m_recipeName)
                {
                    QuestUi.Title = g.m_recipeName.color;
                }
                if (g.m_recipeDecription)
                {
                    QuestUi.Body = g.m_recipeDecription.color;
                }

                // Only the panel decides readiness. The templates are stored regardless, but
                // Button and Slot use them only when this is true.
                ready = best != null;
            }
            catch (Exception e)
            {
                // Any exception leaves ready false, so every builder falls back to its plain look.
                Plugin.Instance.LoggerGarden("Quest skin discovery failed: " + e.Message);
            }

            return ready;
        }

        /// <summary>
        /// True for components that are drawing or layout - the things a clone
        /// must keep.
        /// </summary>
        private static bool Keep(Component c)
        {
            // Selectable is kept here only so this pass spares it; Strip removes it in its own
            // pass afterwards.
            return c is Graphic
                || c is Selectable
                || c is Mask
                || c is RectMask2D
                || c is LayoutGroup
                || c is ContentSizeFitter
                || c is LayoutElement
                || c is BaseMeshEffect;
        }

        /// <summary>
        /// Strip the behaviour off what I have cloned. Keeps the rects and the
        /// images; the tween, the buttons and the scripts go.
        /// </summary>
        private static void Strip(GameObject root)
        {
            // ToList takes a snapshot, because destroying while enumerating the live hierarchy is
            // unsafe. The null test skips anything already destroyed earlier in the pass.
            foreach (MonoBehaviour m in root.GetComponentsInChildren<MonoBehaviour>(true).ToList())
            {
                if (m && !Keep(m))
                {
                    // DestroyImmediate, not Destroy, so the components are gone before the caller
                    // adds its own Button on the same object.
                    UnityEngine.Object.DestroyImmediate(m);
                }
            }

            // Buttons, toggles and the like go in a second pass, so the vanilla click handlers
            // never reach the clone.
            foreach (Selectable s in root.GetComponentsInChildren<Selectable>(true).ToList())
            {
                if (s)
                {
                    UnityEngine.Object.DestroyImmediate(s);
                }
            }
        }

        /// <summary>
        /// A panel wearing the vanilla crafting panel's own image - the same
        /// sprite, slicing and tint that frames its page - falling back to the
        /// desk colour if that sprite was not found.
        /// </summary>
        internal static GameObject Panel(Transform parent, Vector2 size)
        {
            RectTransform root = QuestUi.Rect("IT_QuestWindow", parent,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, size);

            Image image = root.gameObject.AddComponent<Image>();
            // Every field set in Discover is applied together, so the slicing, tint and
            // pixels-per-unit stay consistent with the sprite.
            if (ready)
            {
                image.sprite = panelSprite;
                image.type = panelType;
                image.color = panelColor;
                image.pixelsPerUnitMultiplier = panelPpu;
                if (panelMaterial)
                {
                    image.material = panelMaterial;
                }
            }
            else
            {
                image.color = new Color(0.25f, 0.17f, 0.1f, 0.97f);
            }

            return root.gameObject;
        }

        /// <summary>
        /// A button wearing the game's own: the crafting page's button cloned and
        /// stripped when it was found, otherwise a plain one. Either way it gets
        /// one label and a gold edge.
        /// </summary>
        internal static Button Button(string name, Transform parent, Vector2 pos,
            Vector2 size, out Text label)
        {
            Button b;

            if (ready && buttonTemplate)
            {
                Button source = buttonTemplate;
                // Instantiating with false keeps the template's local layout rather than its world
                // position.
                GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
                clone.name = name;
                // Instantiate honours the ORIGINAL's active state, so the clone
                // needs its own.
                clone.SetActive(true);

                // Keep the game's own colour set, and which of the swaps it IS -
                // sprite / animation / colour tint / none.
                ColorBlock colours = source.colors;
                Selectable.Transition mode = source.transition;
                SpriteState states = source.spriteState;

                Strip(clone);
                Image backing = clone.GetComponent<Image>();
                b = clone.AddComponent<Button>();
                // The surviving Image becomes the target, so the copied transition still tints or
                // swaps the same graphic.
                b.targetGraphic = backing;
                b.transition = mode;
                b.colors = colours;
                b.spriteState = states;

                RectTransform rt = (RectTransform)clone.transform;
                // Anchored and pivoted at bottom-left, so pos is the button's lower-left corner
                // within the parent.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
                rt.pivot = new Vector2(0f, 0f);
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;

                // Quiet every label the clone brought with it; it gets one of mine.
                foreach (TMP_Text t in clone.GetComponentsInChildren<TMP_Text>(true))
                {
                    // Objects are disabled rather than destroyed, so the clone's layout is left as
                    // it was.
                    t.gameObject.SetActive(false);
                }

                // One label, and it takes what room there is. A wrapped name needs
                // the second line, so it is left unclipped vertically.
                Text text = QuestUi.Label("Label", rt,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, size, 24, QuestSkin.ButtonColor,
                    TextAnchor.MiddleCenter, true);
                QuestUi.Stretch(text.rectTransform, 6f);
                // Horizontal wrapping stays on; overflow only lets a second line spill past the
                // rect instead of being cut.
                text.verticalOverflow = VerticalWrapMode.Overflow;

                label = text;
            }
            else
            {
                // No template to clone - build a plain one.
                RectTransform box = QuestUi.Rect(name, parent, Vector2.zero, Vector2.zero, pos, size);
                Image backing = box.gameObject.AddComponent<Image>();
                backing.color = new Color(0.10f, 0.07f, 0.04f, 0.9f);
                b = box.gameObject.AddComponent<Button>();
                b.targetGraphic = backing;

                // One label, and it takes what room there is - see above. A plain
                // build gets the same construction.
                Text text = QuestUi.Label("Label", box,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                    Vector2.zero, size, 24, QuestSkin.ButtonColor,
                    TextAnchor.MiddleCenter, true);
                QuestUi.Stretch(text.rectTransform, 6f);
                text.verticalOverflow = VerticalWrapMode.Overflow;
                label = text;
            }

            // The edge goes on last, and behind the rest of the button.
            RectTransform frame = QuestUi.Rect("Edge", b.transform,
                Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            QuestUi.Stretch(frame, -1f);
            Image ring = frame.gameObject.AddComponent<Image>();
            // The edge never takes raycasts, so clicks pass through to the button.
            ring.raycastTarget = false;
            ring.color = new Color(1f, 0.72f, 0.28f, 0.95f);
            Sprite selection = QuestSkin.Named("selection_frame");
            // A sprite with no border cannot be 9-sliced and would stretch, so only a bordered
            // frame is used.
            if (selection && selection.border.sqrMagnitude > 0f)
            {
                ring.sprite = selection;
                ring.type = Image.Type.Sliced;
            }
            else
            {
                // An image without a sprite renders as a filled square, so hide
                // it and draw the edge as an outline instead.
                ring.color = new Color(QuestSkin.EdgeGold.r, QuestSkin.EdgeGold.g,
                    QuestSkin.EdgeGold.b, 0f);
                // Outline draws copies of the graphic's mesh in effectColor, so the edge shows
                // even though the image itself is fully transparent.
                Outline outline = frame.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(1f, 0.72f, 0.28f, 0.9f);
                // Offset two units right and two down, so the line reads as a lower-right rim.
                outline.effectDistance = new Vector2(2f, -2f);
            }
            frame.SetAsFirstSibling();

            b.onClick.AddListener(Click);
            return b;
        }

        // The click plays the game's own button sound at the camera.
        private static void Click()
        {
            // Nothing plays without a loaded scene or a main camera; the click still goes through.
            var buttonSfx = ZNetScene.instance ? ZNetScene.instance.GetPrefab("sfx_gui_button") : null;
            if (buttonSfx && Utils.GetMainCamera())
            {
                UnityEngine.Object.Instantiate(buttonSfx, Utils.GetMainCamera().transform.position, Quaternion.identity);
            }
        }

        /// <summary>
        /// A requirement tile in the game's shape - 64 by 64, the icon, the name
        /// and the amount - cloned when the panel let me find one, otherwise the
        /// same drawn by hand. pos sets the top-left corner; size comes back.
        /// amountText, when given, replaces the plain amount.
        /// </summary>
        internal static void Slot(Transform parent, Vector2 pos, Sprite icon,
            string itemName, int amount, out Vector2 size, string amountText = null)
        {
            // This is the default size. It is replaced below by the template's real size when that
            // size is known.
            size = new Vector2(64f, 64f);

            if (ready && slotTemplate)
            {
                GameObject clone = UnityEngine.Object.Instantiate(slotTemplate, parent, false);
                clone.name = "Slot";
                clone.SetActive(true);
                Strip(clone);

                RectTransform rt = (RectTransform)clone.transform;
                RectTransform source = slotTemplate.transform as RectTransform;
                // A rect of 1 or less means the template has not been laid out yet, so 64 by 64 is
                // kept.
                if (source && source.rect.width > 1f)
                {
                    size = new Vector2(source.rect.width, source.rect.height);
                }

                // The clone keeps the prefab's own anchoring. Pin the top-left
                // corner so every slot in the row takes the same position.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;

                Image iconImage = clone.transform.Find("res_icon")?.GetComponent<Image>();
                if (iconImage)
                {
                    iconImage.gameObject.SetActive(true);
                    iconImage.sprite = icon;
                    iconImage.color = Color.white;
                    // Disabled when there is no icon, otherwise an Image without a sprite draws a
                    // solid white square.
                    iconImage.enabled = icon != null;
                }

                // The name and the amount are forced back on, or the row is an
                // icon and an empty box.
                TMP_Text name = clone.transform.Find("res_name")?.GetComponent<TMP_Text>();
                if (name)
                {
                    name.gameObject.SetActive(true);
                    name.enabled = true;
                    name.text = itemName;
                }

                TMP_Text count = clone.transform.Find("res_amount")?.GetComponent<TMP_Text>();
                if (count)
                {
                    count.gameObject.SetActive(true);
                    count.enabled = true;
                    // amountText wins when given. For example, "3/5" shows instead of the plain 3.
                    count.text = amountText ?? amount.ToString();
                    count.color = Color.white;
                }
            }
            else
            {
                // Fallback, drawn by hand.
                Image cell = QuestUi.Box("Slot", parent,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    pos, size, new Color(0f, 0f, 0f, 0.45f));

                // The fallback adds no name label; only the icon and the amount are drawn.
                if (icon != null)
                {
                    Image img = QuestUi.Box("Icon", cell.transform,
                        new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(46f, 46f), Color.white);
                    img.sprite = icon;
                    img.preserveAspect = true;
                }

                QuestUi.Label("Amount", cell.transform,
                    new Vector2(1f, 0f), new Vector2(1f, 0f),
                    new Vector2(-4f, 2f), new Vector2(50f, 20f),
                    16, Color.white, TextAnchor.LowerRight).text = amountText ?? amount.ToString();
            }
        }

        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Sprite> stateIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// A game sprite, by name, from Jotunn's sprite cache - looked up once
        /// and remembered.
        /// </summary>
        private static Sprite Find(string name)
        {
            // A cached null or destroyed sprite fails this test. A missing name is therefore
            // looked up again on every call, not just once.
            if (sprites.TryGetValue(name, out Sprite cached) && cached)
            {
                return cached;
            }

            try
            {
                cached = GUIManager.Instance.GetSprite(name);
            }
            catch (Exception)
            {
                // Any exception from the lookup is treated like a missing sprite.
                cached = null;
            }

            sprites[name] = cached;
            return cached;
        }

        /// <summary>
        /// A named sprite in the game's cache, or null.
        /// </summary>
        internal static Sprite Named(string name)
        {
            return Find(name);
        }

        /// <summary>
        /// A dark recessed box, top-left anchored, wearing the game's item
        /// background when it can be sliced.
        /// </summary>
        internal static Image Inset(string name, Transform parent, Vector2 pos, Vector2 size, float alpha = 0.5f)
        {
            Vector2 corner = new Vector2(0f, 1f);
            Image box = QuestUi.Box(name, parent, corner, corner, pos, size, new Color(0f, 0f, 0f, alpha));
            box.raycastTarget = false;
            Sprite background = Find("item_background");
            // The sprite is only used when it has slicing borders. Otherwise the box stays a flat
            // translucent black.
            if (background && background.border.sqrMagnitude > 0f)
            {
                box.sprite = background;
                box.type = Image.Type.Sliced;
            }
            return box;
        }

        /// <summary>
        /// The game's braided divider line, hung from the top centre. Nothing
        /// when the sprite is missing.
        /// </summary>
        internal static void Braid(Transform parent, Vector2 pos, Vector2 size)
        {
            Sprite braid = Find("BraidLineHorisontalMedium");
            if (!braid)
            {
                return;
            }

            Vector2 top = new Vector2(0.5f, 1f);
            Image line = QuestUi.Box("Braid", parent, top, top, pos, size, new Color(1f, 1f, 1f, 0.55f));
            line.sprite = braid;
            // preserveAspect is off so the line stretches to exactly the given size.
            line.preserveAspect = false;
            line.raycastTarget = false;
        }

        /// <summary>
        /// A selection frame over a whole row, when the game's sliced frame is
        /// there to use.
        /// </summary>
        internal static void Frame(RectTransform row)
        {
            Sprite selection = Find("selection_frame");
            if (!selection || selection.border.sqrMagnitude <= 0f)
            {
                return;
            }

            RectTransform frame = QuestUi.Rect("Frame", row, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            QuestUi.Stretch(frame, 0f);
            Image image = frame.gameObject.AddComponent<Image>();
            image.sprite = selection;
            image.type = Image.Type.Sliced;
            image.color = new Color(1f, 0.78f, 0.4f, 0.9f);
            image.raycastTarget = false;
        }

        /// <summary>
        /// An edge around a box in the given colour: the game's sliced frame, or
        /// an outline when it is missing.
        /// </summary>
        internal static void Edge(RectTransform box, Color colour)
        {
            Sprite selection = Find("selection_frame");
            RectTransform frame = QuestUi.Rect("Edge", box, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            QuestUi.Stretch(frame, -1f);
            Image ring = frame.gameObject.AddComponent<Image>();
            ring.raycastTarget = false;
            ring.color = colour;
            if (selection && selection.border.sqrMagnitude > 0f)
            {
                ring.sprite = selection;
                ring.type = Image.Type.Sliced;
                return;
            }

            // Same fallback as Button: a transparent image carrying a visible outline in the
            // requested colour.
            ring.color = new Color(colour.r, colour.g, colour.b, 0f);
            Outline outline = frame.gameObject.AddComponent<Outline>();
            outline.effectColor = colour;
            outline.effectDistance = new Vector2(2f, -2f);
        }

        internal static Color EdgeGold
        {
            get { return new Color(1f, 0.72f, 0.28f, 0.95f); }
        }

        /// <summary>
        /// A checkbox: ticked in green when done, a smaller orange dot when
        /// marked, empty otherwise. Uses the game's checkbox sprites when found.
        /// </summary>
        internal static void Mark(Transform parent, Vector2 pos, float side, bool done, bool dot, float alpha)
        {
            Vector2 corner = new Vector2(0f, 1f);
            Vector2 centre = new Vector2(0.5f, 0.5f);
            Sprite box = Find("checkbox");
            Sprite marker = Find("checkbox_marker");

            // With the sprite, alpha fades a white tint. Without it, the box is black at 45% of
            // alpha.
            Image mark = QuestUi.Box("Mark", parent, corner, corner, pos, new Vector2(side, side),
                box ? new Color(1f, 1f, 1f, alpha) : new Color(0f, 0f, 0f, 0.45f * alpha));
            mark.raycastTarget = false;
            if (box)
            {
                mark.sprite = box;
            }

            // An unmarked box gets no fill child at all.
            if (!done && !dot)
            {
                return;
            }

            // Side 20: done with both sprites gives 20, done without one gives 14, and a dot gives
            // 11. A done tick wins over a dot.
            float fillSide = done ? (box && marker ? side : side * 0.7f) : side * 0.55f;
            Image fill = QuestUi.Box("Fill", mark.transform, centre, centre, Vector2.zero,
                new Vector2(fillSide, fillSide), done ? QuestUi.Green : QuestUi.Orange);
            fill.raycastTarget = false;
            if (marker)
            {
                fill.sprite = marker;
            }
        }

        /// <summary>
        /// Up to five stars in the top-right corner, filled to the level. Plain
        /// words when the game's font is not there.
        /// </summary>
        internal static void Stars(Transform parent, int level)
        {
            Vector2 corner = new Vector2(1f, 1f);
            // Clamped so the two repeats below never go negative. Level 7 shows 5 stars, level -1
            // shows none.
            level = Mathf.Clamp(level, 0, 5);
            TMP_FontAsset font = GUIManager.Instance.TMP_AveriaSansLibre;
            if (font == null)
            {
                QuestUi.Label("Stars", parent, corner, corner,
                    new Vector2(-8f, -6f), new Vector2(60f, 20f),
                    14, QuestUi.Title, TextAnchor.MiddleRight).text = level + " / 5";
                return;
            }

            TextMeshProUGUI stars = QuestUi.Tmp(QuestUi.Rect("Stars", parent, corner, corner,
                new Vector2(-8f, -5f), new Vector2(100f, 22f)).gameObject, font);
            stars.fontSize = 17f;
            stars.alignment = TextAlignmentOptions.MidlineRight;
            stars.raycastTarget = false;
            stars.enableWordWrapping = false;
            stars.richText = true;
            // Filled stars take the title colour and empty ones a grey. Level 3 gives ★★★☆☆.
            stars.text = "<color=#" + QuestUi.Hex(QuestUi.Title) + ">" + new string('★', level)
                + "</color><color=#6E6A62>" + new string('☆', 5 - level) + "</color>";
        }

        /// <summary>
        /// A standing icon at the right of a row, loaded once from the embedded
        /// assets. The words stand in when the icon is missing.
        /// </summary>
        internal static void StateIcon(Transform row, string resource, string words)
        {
            // The same test as Find: a null result is stored but retried, so a missing icon is
            // loaded again on each call.
            if (!stateIcons.TryGetValue(resource, out Sprite icon) || !icon)
            {
                icon = EmbeddedAssets.LoadSprite(
                    "ImmersiveTrader.Assets." + resource + ".png",
                    "ImmersiveTrader" + resource,
                    null,
                    "Quest log icon " + resource + " missing; the row shows words.",
                    false, true, FilterMode.Trilinear);
                stateIcons[resource] = icon;
            }

            Vector2 right = new Vector2(1f, 0.5f);
            // A null icon falls back to the words, so a row never shows an empty square.
            if (icon == null)
            {
                QuestUi.Label("Standing", row, right, right,
                    new Vector2(-8f, 0f), new Vector2(96f, 20f),
                    13, QuestUi.Grey, TextAnchor.MiddleRight).text = words;
                return;
            }

            Image image = QuestUi.Box("Standing", row, right, right,
                new Vector2(-10f, 0f), new Vector2(30f, 30f), new Color(0.78f, 0.75f, 0.7f, 0.9f));
            image.sprite = icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Lists every graphic under the crafting panel to the log, with its
        /// path, type, size, colour and sprite.
        /// </summary>
        internal static void Dump(Terminal context)
        {
            InventoryGui g = InventoryGui.instance;
            if (!g || !g.m_crafting)
            {
                context.AddString("Open a world first.");
                return;
            }

            int count = 0;
            // The search includes inactive children, so hidden parts of the page are listed too.
            foreach (Graphic gr in g.m_crafting.GetComponentsInChildren<Graphic>(true))
            {
                string path = gr.name;
                // The walk stops at the crafting panel's parent, so every path starts at the
                // panel's own name.
                for (Transform p = gr.transform.parent; p && p != g.m_crafting.parent; p = p.parent)
                {
                    path = p.name + "/" + path;
                }
                // Only Images with a sprite add sprite and type. Text and plain graphics log their
                // rect and colour alone.
                string spr = gr is Image im && im.sprite ? Tr.F(" sprite={0} type={1}", im.sprite.name, im.type) : "";
                Plugin.Instance.LoggerGarden("UIDUMP " + path + " [" + gr.GetType().Name + "] rect=" + gr.rectTransform.rect.size + " color=" + gr.color + spr);
                count++;
            }
            context.AddString("Dumped " + count + " graphics to the BepInEx log (UIDUMP).");
        }

        internal static bool IsDecoration(Image i)
        {
            // This needs a non-null sprite; Discover filters for that first. The test is a
            // lowercase substring match on both the object name and the sprite name.
            string n = (i.name + " " + i.sprite.name).ToLowerInvariant();
            // Substrings match anywhere: "bar" also matches any name that merely contains those
            // letters, and such an image is then never picked as the panel.
            return n.Contains("darken") || n.Contains("blob") || n.Contains("shadow") || n.Contains("glow")
                || n.Contains("select") || n.Contains("icon") || n.Contains("scroll") || n.Contains("handle")
                || n.Contains("bar") || n.Contains("highlight") || n.Contains("button") || n.Contains("tab");
        }

        /// <summary>
        /// A static field, not readonly, so any code can change it. Labels made after a change pick
        /// up the new colour.
        /// </summary>
        internal static Color ButtonColor = new Color(1f, 0.63f, 0.235f, 1f);
    }
}
