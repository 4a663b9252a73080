/*
 * Adds a tab and page for registered mods to the game's settings window by patching Settings.Awake
 * with a Harmony prefix, installed at most once per AppDomain. Register records each mod's
 * callbacks in a list kept in AppDomain data. The prefix runs Attach, which clones an existing tab
 * button into the same row, builds an empty page beside an existing page, and hands a
 * HubSettingsPage component widget templates found in the window. MakeRoom, Clean and SetText
 * adjust the cloned tab. HubText records how sample text is drawn.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia;

/// <summary>
/// Adds one "Gardemex Mods" tab to Valheim's own settings window for every
/// mod in this framework that registered with it.
/// </summary>
internal static class HubSettings
{
    // Held on the AppDomain rather than in statics, so registrations outlive
    // a reload of this assembly.
    const string Key = "ObriNia.Hub.Settings.v1";
    /// <summary>
    /// Written by SetText into every text of the cloned button except those under a key hint.
    /// </summary>
    const string TabTitle = "Gardemex Mods";

    /// <summary>
    /// Created lazily on first read and stored under Key, so every later read returns the same
    /// dictionary; anything else stored under Key is replaced.
    /// </summary>
    static Dictionary<string, object> State
    {
        get
        {
            if (System.AppDomain.CurrentDomain.GetData(Key) is not Dictionary<string, object> held)
            {
                held = new Dictionary<string, object>
                {
                    ["mods"] = new List<object[]>(),
                    ["patched"] = false,
                };
                System.AppDomain.CurrentDomain.SetData(Key, held);
            }
            return held;
        }
    }

    // { id, display name, Func<List<object[]>> categories,
    //   Func<ConfigEntryBase,bool> locked, Func<ConfigEntryBase, string> note,
    //   Action before, Action after }
    internal static List<object[]> Mods => (List<object[]>)State["mods"];

    /// <summary>
    /// The first registration of an id wins, and later ones with the same id are ignored even if
    /// their callbacks differ. The patch is attempted on every call until it has succeeded once.
    /// </summary>
    internal static void Register(string id, string name,
        System.Func<List<object[]>> categories, System.Func<ConfigEntryBase, bool> locked,
        System.Func<ConfigEntryBase, string> note, System.Action beforeApply, System.Action afterApply)
    {
        if (Mods.All(m => (string)m[0] != id))
        {
            Mods.Add(new object[] { id, name, categories, locked, note, beforeApply, afterApply });
        }
        // Matches only a boxed true, so a missing or false flag lets patching proceed.
        if (State["patched"] is true)
        {
            return;
        }

        // Settings.Awake is part of the game. Prefixed rather than postfixed:
        // the tab is added before the window has read its own list of pages,
        // so a click on it can never reach a view that does not know it exists.
        var awake = AccessTools.Method(typeof(Settings), "Awake");
        if (awake == null)
        {
            // The flag stays false, so a later Register call tries to patch again.
            return;
        }
        new Harmony("modauthor.obrinia.hub").Patch(
            awake, prefix: new HarmonyMethod(typeof(HubSettings), nameof(BeforeSettingsAwake)));
        // Set only after Patch returns; if Patch throws, the exception reaches the caller and the
        // flag stays false.
        State["patched"] = true;
    }

    static void BeforeSettingsAwake(Settings __instance)
    {
        // Exceptions are logged rather than rethrown, so the window's own Awake still runs after a
        // failed attach.
        try
        {
            Attach(__instance);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("Gardemex Mods: the settings tab could not be added: " + exception);
        }
    }

    static void Attach(Settings settings)
    {
        var tabs = settings.GetComponentInChildren<TabHandler>();
        if (tabs == null || Mods.Count == 0)
        {
            return;
        }

        var tabList = tabs.m_tabs;
        // Tabs that lack a button or a page are skipped throughout.
        var built = tabList.Where(t => t.m_button != null && t.m_page != null).ToList();
        if (built.Count == 0)
        {
            return;
        }
        // The model is the first active tab without a key hint, so the clone starts without one.
        // The new tab goes after the last active one.
        var model = built.FirstOrDefault(t => t.m_button.gameObject.activeSelf
            && t.m_button.transform.Find("KeyHint") == null) ?? built[0];
        var last = built.LastOrDefault(t => t.m_button.gameObject.activeSelf) ?? built[^1];
        var sample = model.m_button.GetComponentInChildren<TMP_Text>(true);

        // ---- the widgets this page is built from -------------------------
        // GameplaySettings carries an instance of each, which gives clones
        // that look like Valheim's own rather than like this framework's.
        var game = settings.GetComponentInChildren<Valheim.SettingsGui.GameplaySettings>(true);
        // Reads a GameplaySettings field by name; yields null if the component, the field or the
        // expected type is missing.
        T Widget<T>(string field) where T : class => game == null ? null
            : AccessTools.Field(typeof(Valheim.SettingsGui.GameplaySettings), field)?.GetValue(game) as T;

        var toggle = Widget<Toggle>("m_toggleRun") ?? settings.GetComponentsInChildren<Toggle>(true).FirstOrDefault();
        var slider = Widget<Slider>("m_autoBackups") ?? settings.GetComponentsInChildren<Slider>(true).FirstOrDefault();
        // Fallbacks are the first toggle or slider anywhere in the window, and the window's OK
        // button.
        var button = Widget<Button>("m_resetTutorial")
            ?? AccessTools.Field(typeof(Settings), "m_okButton")?.GetValue(settings) as Button;

        var language = Widget<TMP_Text>("m_language");
        // The stepper is the parent of the first button whose persistent click calls
        // OnLanguageLeft, and only if that parent also has children named Right and Value.
        var stepper = settings.GetComponentsInChildren<Button>(true).FirstOrDefault(b => Calls(b, "OnLanguageLeft"))
            is { } arrow && arrow.transform.parent.Find("Right") is not null && arrow.transform.parent.Find("Value") is not null
            ? arrow.transform.parent : null;
        var rows = slider?.transform.Find("Label")?.GetComponent<TMP_Text>();

        // ---- the tab -----------------------------------------------------
        var row = (RectTransform)model.m_button.transform.parent;
        // Only active tab buttons in the model's row; these are the ones MakeRoom resizes.
        var built_in = built.Where(t => t.m_button.gameObject.activeSelf && t.m_button.transform.parent == row)
            .Select(t => (RectTransform)t.m_button.transform).ToList();
        var tab = Object.Instantiate(model.m_button.gameObject, row);
        tab.name = "HypnoModsTab";
        var hint = tab.transform.Find("KeyHint");
        if (hint != null)
        {
            // Immediate destruction keeps the hint out of Clean and SetText below, which would
            // still find it if it were destroyed at the end of the frame.
            Object.DestroyImmediate(hint.gameObject);
        }
        Clean(tab);
        SetText(tab, TabTitle);
        var selected = tab.transform.Find("Selected");
        if (selected != null)
        {
            selected.gameObject.SetActive(false);
        }
        var tabButton = tab.GetComponent<Button>();
        // A fresh event drops the cloned tab's listeners, so a click does not trigger the original
        // tab's actions.
        tabButton.onClick = new Button.ButtonClickedEvent();
        tabButton.interactable = true;
        // If the last active tab sits at sibling index 3, the new tab takes index 4.
        tab.transform.SetSiblingIndex(last.m_button.transform.GetSiblingIndex() + 1);
        var key = last.m_button.transform.Find("KeyHint");
        if (key != null)
        {
            // The key hint moves from the last tab to the new tab, which is now the last.
            key.SetParent(tab.transform, false);
        }
        MakeRoom(row, built_in, (RectTransform)tab.transform);

        // ---- the page ----------------------------------------------------
        var like = model.m_page;
        // The page copies the model page's rect so it covers the same area.
        var page = new GameObject("HypnoModsPage", typeof(RectTransform)).GetComponent<RectTransform>();
        page.SetParent(like.parent, false);
        page.anchorMin = like.anchorMin;
        page.anchorMax = like.anchorMax;
        page.pivot = like.pivot;
        page.sizeDelta = like.sizeDelta;
        page.anchoredPosition = like.anchoredPosition;
        page.localScale = like.localScale;
        // The model's own page shares this parent, so Max always has a value; pages at indices 2,
        // 3 and 4 put the new page at 5.
        page.SetSiblingIndex(built.Where(t => t.m_page.parent == like.parent).Max(t => t.m_page.GetSiblingIndex()) + 1);
        // Stays hidden until the tab handler selects it.
        page.gameObject.SetActive(false);

        var content = page.gameObject.AddComponent<HubSettingsPage>();
        var font = sample != null ? sample.font : null;
        content.toggle = toggle;
        content.slider = slider;
        content.stepper = stepper;
        content.button = button ?? tabButton;
        // The first dropdown arrow sprite in the window, or null if none is found.
        content.arrow = settings.GetComponentsInChildren<TMP_Dropdown>(true)
            .Select(d => d.transform.Find("Arrow")?.GetComponent<Image>()?.sprite)
            .FirstOrDefault(a => a != null);
        // Without the slider's label, the style falls back to the sample font in orange;
        // HubText.Of ignores both arguments when given a text.
        content.orange = HubText.Of(rows, font, new Color(1.0f, 0.64f, 0.0f));
        content.white = HubText.Of(language, font, Color.white);

        Welcome();
        // Not marked as the default tab, so the window does not open on it.
        tabList.Add(new TabHandler.Tab { m_button = tabButton, m_page = page, m_default = false, m_onClick = new UnityEngine.Events.UnityEvent() });
    }

    /// <summary>Styles and buttons belong to the tab whose button was cloned.</summary>
    internal static void Clean(GameObject go)
    {
        // Includes inactive children.
        foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null)
            {
                continue;
            }
            var name = behaviour.GetType().Name;
            // A UIGamePad's hint is hidden only if it is a strict descendant of the clone, then
            // the behaviour itself is removed.
            if (name == "UIGamePad")
            {
                var hint = AccessTools.Field(behaviour.GetType(), "m_hint")?.GetValue(behaviour) as GameObject;
                if (hint != null && hint.transform != go.transform && hint.transform.IsChildOf(go.transform))
                {
                    hint.SetActive(false);
                }
                Object.DestroyImmediate(behaviour);
            }
            else if (name == "Localize" || name == "UITooltip" || name == "SettingsTooltip" || name == "KeySetting")
            {
                Object.DestroyImmediate(behaviour);
            }
        }
    }

    /// <summary>
    /// Sees only persistent listeners, not ones added at runtime with AddListener.
    /// </summary>
    static bool Calls(Button button, string method)
    {
        for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
        {
            if (button.onClick.GetPersistentMethodName(i) == method)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unless a layout group places the row, the width the shown tabs cover
    /// is shared evenly between them and the new tab. Tab labels then shrink
    /// to fit instead of wrapping.
    /// </summary>
    static void MakeRoom(RectTransform row, List<RectTransform> shown, RectTransform ours)
    {
        // Sorted left to right, with the new tab last so it takes the rightmost slot.
        var all = shown.OrderBy(t => t.localPosition.x).ToList();
        all.Add(ours);

        var rowLayout = row.GetComponent<UnityEngine.UI.LayoutGroup>();
        // When a layout group places the row, only the text changes below apply.
        if (rowLayout == null && shown.Count > 0)
        {
            var corners = new Vector3[4];
            // Corners 0 and 2 are bottom-left and top-right, converted into the row's local space.
            float left = float.MaxValue, right = float.MinValue;
            foreach (var tab in shown)
            {
                tab.GetWorldCorners(corners);
                left = Mathf.Min(left, row.InverseTransformPoint(corners[0]).x);
                right = Mathf.Max(right, row.InverseTransformPoint(corners[2]).x);
            }
            // A span from -300 to 300 shared by four tabs and the new one gives 120 per slot; each
            // tab becomes 118 wide, and with pivot 0.5 the first is centred at -240 and the new
            // one at 240.
            var width = (right - left) / all.Count;
            var y = all[0].localPosition.y;
            // Slots 1 unit wide or less leave every tab where it was.
            for (int i = 0; i < all.Count && width > 1f; i++)
            {
                all[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width - 2f);
                all[i].localPosition = new Vector3(left + (width * (i + all[i].pivot.x)), y, all[i].localPosition.z);
            }
        }

        foreach (var text in all.SelectMany(t => t.GetComponentsInChildren<TMP_Text>(true)))
        {
            // Key hints keep their own size.
            if (text.transform.parent.name == "KeyHint")
            {
                continue;
            }
            // The current size becomes the maximum, so labels only shrink, down to 11.
            text.fontSizeMax = text.fontSize;
            text.fontSizeMin = 11;
            text.enableAutoSizing = true;
            text.textWrappingMode = TextWrappingModes.NoWrap;
        }
    }

    /// <summary>
    /// Looks up a type by name and passes the page's name to its static AddSupportedRoot. If the
    /// type is absent nothing happens, and a failure is logged with its message only.
    /// </summary>
    static void Welcome()
    {
        try
        {
            var register = AccessTools.TypeByName("RuneheimUI.ForeignUi");
            if (register != null)
            {
                AccessTools.Method(register, "AddSupportedRoot", new[] { typeof(string) })
                    ?.Invoke(null, new object[] { "HypnoModsPage" });
            }
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("Gardemex Mods: RuneheimUI could not be told about the settings page: " + exception.Message);
        }
    }

    /// <summary>The tab's own words, except inside a clone's key hint.</summary>
    internal static void SetText(GameObject go, string value)
    {
        foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
        {
            // Text with no parent counts as the tab's own.
            if (text.transform.parent == null || text.transform.parent.name != "KeyHint")
            {
                text.text = value;
            }
        }
    }
}

/// <summary>How one settings page's text is drawn, captured once rather than passed on every call.</summary>
sealed class HubText
{
    /// <summary>
    /// The material stays null when no source text was given.
    /// </summary>
    internal TMP_FontAsset font;
    internal Material material;
    internal Color colour;
    internal FontStyles style;

    /// <summary>
    /// With a source text, its font, shared material, Graphic colour and style are copied. The
    /// source must carry a Graphic, which TMP_Text does.
    /// </summary>
    internal static HubText Of(TMP_Text from, TMP_FontAsset font, Color colour) => from == null
        ? new HubText { font = font, colour = colour, style = FontStyles.Normal }
        : new HubText { font = from.font, material = from.fontSharedMaterial, colour = from.GetComponent<Graphic>().color, style = from.fontStyle };
}
