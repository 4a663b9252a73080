using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ObriNia
{
  // Gardemex Mods inside Valheim's own settings dialog (the tabbed one where
  // you click separate categories in).
  //
  //   sidebar      a search box on top, each mod as a fold holding its
  //                categories, grey Discord / Website links at the bottom
  //   settings     the chosen category: section titles in orange over a rule,
  //                each option as its name over grey words with its control
  //                on the right; mods/sections you open stay open until you
  //                shut them again
  //
  //                The switch, the slider, the stepper and the button are
  //                copies of pieces taken off Valheim's own settings screen;
  //                when one of them was never found, a plain version is drawn
  //                instead.
  internal sealed class HubSettingsPage : MonoBehaviour, ISettingsTab
  {
    internal const string PageName = "TelnerixModsPage";

    private const float SideWidth = 220f;
    private const float LineAt = 228f;
    private const float MainAt = 244f;
    private const float ControlWidth = 260f;   // the switch's / steps' / field's own place
    private const float SectionLine = 300f;    // the underline under a section title

    private static readonly Color Dark = new Color(0f, 0f, 0f, 0.47f);
    private static int mod;
    private static int category;

    // the pieces the page copies from the game's settings screen (the switch,
    // the slider, the - / + stepper and the button), or null when not found
    internal UnityEngine.UI.Toggle toggle;
    internal Slider slider;
    internal Transform stepper;
    internal Button button;

    // the arrow sprite the fold markers use, when one was found
    internal Sprite arrow;
    internal HubText orange;
    internal HubText white;

    private readonly List<HubFold> folds = new List<HubFold>();

    private RectTransform side;
    private RectTransform options;
    private TMP_InputField search;
    public event Action<string, int> SharedSettingChanged;

    // values set on the page but not yet written; BoxedValue stays as it is until Apply
    private readonly Dictionary<ConfigEntryBase, object> pending = new Dictionary<ConfigEntryBase, object>();
    private readonly Dictionary<ConfigEntryBase, object[]> owners = new Dictionary<ConfigEntryBase, object[]>();

    // while one of our input boxes has focus the dialog's tab keys are switched
    // off, so typing does not change tabs; they are restored afterwards
    private TabHandler muted;
    private bool mutedKeys;
    private bool mutedTab;
    private ConfigEntryBase capturing;
    private TMP_Text capturingText;
    private int captureFrame;
    private int releaseFrame;

    // which mods and sections are open, kept between builds
    private static readonly HashSet<string> OpenMods = new HashSet<string>();
    private static readonly HashSet<string> OpenSections = new HashSet<string>();

    public void Initialize() { }
    public void Terminate() { }

    public void OnSharedSettingChanged(string setting, int value) { }

    // Built once, shown each time the tab opens.
    public void OnTabOpen(Button backButton, Button okButton)
    {
      try
      {
        if (side == null)
        {
          Build();
          if (HubSettings.Mods.Count > 0)
          {
            // On the first build, the fold of the chosen mod starts open.
            OpenMods.Add((string)HubSettings.Mods[Mathf.Clamp(mod, 0, HubSettings.Mods.Count - 1)][0]);
          }
        }

        Show();
      }
      catch (Exception e)
      {
        Debug.LogWarning("Gardemex Mods: the settings page: " + e);
      }
    }

    // OK writes what was changed, then tells the dialog it is done, also when
    // writing failed.
    public void OnOkAsync(Valheim.SettingsGui.OkActionCompletedHandler done)
    {
      try
      {
        Apply();
      }
      catch (Exception e)
      {
        Debug.LogWarning("Gardemex Mods: the settings could not be written: " + e);
      }

      if (done != null)
      {
        done();
      }
    }

    // The grey cross: walk back out and throw the unwritten changes away.
    public void OnBack()
    {
      pending.Clear();
    }

    // The changes are written grouped by their owner, with the owner's
    // before / after callbacks around each group.
    private void Apply()
    {
      // Every staged entry also has an owner, because Stage is only reached from a control that
      // Add built, and Add records the owner first. The groups are keyed on the owner array's
      // identity, so each owner's before and after callbacks (slots 5 and 6) run once around all
      // of its entries.
      foreach (var file in pending.GroupBy(p => owners[p.Key]).ToList())
      {
        var who = file.Key;
        (who[5] as Action)?.Invoke();
        foreach (var p in file)
        {
          // Setting BoxedValue is the first point where a change reaches the config entry.
          // Everything before this only lived in pending.
          p.Key.BoxedValue = p.Value;
        }

        (who[6] as Action)?.Invoke();
      }

      // This is only reached when every group was written. If a write throws, the remaining
      // changes stay staged, and OnOkAsync still calls done.
      pending.Clear();
    }

    private Color Rule => new Color(orange.colour.r, orange.colour.g, orange.colour.b, 0.45f);

    // --- the layout -----------------------------------------------------------

    // The sidebar (search, mod list, links), the dividing line and the settings panel.
    private void Build()
    {
      // --- sidebar ---------------------------------------------------------
      var left = NewRect("Sidebar", transform);
      left.anchorMin = Vector2.zero;
      left.anchorMax = new Vector2(0f, 1f);   // the whole page height
      left.offsetMin = new Vector2(0f, 4f);
      left.offsetMax = new Vector2(SideWidth, -4f);

      var top = NewRect("Search", left);
      top.anchorMin = new Vector2(0f, 1f);
      top.anchorMax = Vector2.one;
      top.offsetMin = new Vector2(8f, -36f);
      top.offsetMax = new Vector2(-8f, -6f);
      search = Input(top, "Search settings...");
      search.onValueChanged.AddListener(_ =>
      {
        // The content is moved back to its top before rebuilding, so a short result list is not
        // left scrolled out of view.
        options.anchoredPosition = Vector2.zero;   // a new result list, from its top
        Show();
      });

      var listBox = NewRect("List", left);
      Stretch(listBox);
      listBox.offsetMin = new Vector2(4f, 50f);    // nothing goes below this line (the Discord / Website row sits there)
      listBox.offsetMax = new Vector2(-4f, -44f);  // below the search
      side = Scroll(listBox, 2f);

      // --- the two links at the very bottom
      Link(left, "Discord", 0f, "https://discord.example/community");
      Link(left, "Website", 0.5f, "https://mods.example/");

      // --- the settings panel ----------------------------------------
      // a gold line between the sidebar and the settings
      var divideAt = NewRect("Line", transform);
      divideAt.anchorMin = Vector2.zero;
      divideAt.anchorMax = new Vector2(0f, 1f);
      divideAt.offsetMin = new Vector2(LineAt, 8f);
      divideAt.offsetMax = new Vector2(LineAt + 1, -8f);
      Fill(divideAt, Rule);

      var top2 = NewRect("Options", transform);
      Stretch(top2);
      top2.offsetMin = new Vector2(MainAt, 4f);
      top2.offsetMax = new Vector2(-4f, -4f);
      options = Scroll(top2, 0f);
    }

    // A link button at the bottom of the sidebar, half its width, opening the address.
    private void Link(RectTransform left, string title, float from, string address)
    {
      var button = MakeButton(left, title, () => Application.OpenURL(address));
      var rect = (RectTransform)button.transform;
      rect.anchorMin = new Vector2(from, 0f);
      rect.anchorMax = new Vector2(from + 0.5f, 0f);
      rect.pivot = new Vector2(0.5f, 0f);
      rect.offsetMin = new Vector2(from > 0f ? 3f : 8f, 8f);   // 8 from the panel's own edges, a little gap between the two buttons
      rect.offsetMax = new Vector2(from > 0f ? -8f : -3f, 44f);
    }

    // A panel that scrolls and only shows what is inside its frame.
    private static RectTransform Scroll(RectTransform host, float spacing)
    {
      var view = NewRect("View", host);
      Stretch(view);
      // A raycast target is needed for the scroll wheel to reach the ScrollRect over empty space.
      view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f); // catches the scroll wheel; too faint to see
      view.gameObject.AddComponent<RectMask2D>();

      var content = NewRect("Content", view);
      content.anchorMin = new Vector2(0f, 1f);
      content.anchorMax = new Vector2(1f, 1f);
      content.pivot = new Vector2(0.5f, 1f);        // grows downward
      content.offsetMin = content.offsetMax = Vector2.zero;
      var column = content.gameObject.AddComponent<VerticalLayoutGroup>();
      column.spacing = spacing;
      column.childControlHeight = true;
      column.childControlWidth = true;
      column.childForceExpandHeight = false;
      // 12 on the right keeps rows clear of the edge, and 12 at the bottom leaves room after the
      // last row.
      column.padding = new RectOffset(0, 12, 0, 12);
      content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      var scroll = view.gameObject.AddComponent<ScrollRect>();
      scroll.content = content;
      scroll.viewport = view;
      scroll.horizontal = false;
      scroll.scrollSensitivity = 80f;
      scroll.movementType = ScrollRect.MovementType.Clamped;

      return content;
    }

    // Takes every child off at once: Destroy() waits for the end of the
    // frame, so each child is detached first and no longer counts as part
    // of the page.
    private static void Empty(Transform t)
    {
      for (var i = t.childCount - 1; i >= 0; i--)
      {
        var child = t.GetChild(i).gameObject;
        // The child is detached first so that childCount and the layout no longer see it during
        // the rest of this frame.
        child.transform.SetParent(null, false);
        Destroy(child);
      }
    }

    /// <summary>
    /// An empty search box gives no words. Show treats no words as browsing, not searching.
    /// </summary>
    private string[] Words() => (search != null ? search.text : "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

    private void Show()
    {
      // Only the folds of the current build are ticked. The old ones are being destroyed.
      folds.Clear();
      Empty(side);
      Empty(options);
      var mods = HubSettings.Mods;
      if (mods.Count == 0)
        return;

      // Mods or categories can change between builds, so the remembered choice is pulled back into
      // range. Max(0, ...) keeps the range valid when a mod has no categories.
      mod = Mathf.Clamp(mod, 0, mods.Count - 1);
      // Each mod's categories are fetched once per Show. Both the sidebar and the search results
      // use this one list.
      var all = mods.Select(m => ((Func<List<object[]>>)m[2]).Invoke()).ToList();
      category = Mathf.Clamp(category, 0, Mathf.Max(0, all[mod].Count - 1));

      var words = Words();
      for (var i = 0; i < mods.Count; i++)
      {
        var at = i;

        // one fold per mod in the sidebar, its categories inside
        var row = Fold(side, (string)mods[i][1], 28f, false, OpenMods, (string)mods[i][0], 2f, out var rows);
        for (var c = 0; c < all[i].Count; c++)
        {
          var at2 = c;
          Choice(row, (string)all[i][c][0], words.Length == 0 && i == mod && c == category, () =>
          {
            mod = at;
            category = at2;
            // The text is cleared without notify, so the search listener does not start a second
            // Show.
            search.SetTextWithoutNotify("");
            options.anchoredPosition = Vector2.zero;
            Show();
          });
        }

        // Snap sets the fold straight to its open or shut state without animating it, because the
        // rows have only just been built.
        rows.Snap();   // shut mods start shut
      }

      if (words.Length > 0)
      {
        Found(all, words);
        return;
      }

      if (all[mod].Count == 0)
        return;

      // one category is shown; its own page
      Heading((string)all[mod][category][0]);
      var place = options;
      HubFold section = null;
      // Settings before the first title go straight into the panel. After a title, they go into
      // that title's fold.
      foreach (var item in (List<object>)all[mod][category][1])
      {
        if (item is string title)
        {
          // The previous section is snapped now that all of its rows exist.
          section?.Snap();
          place = Fold(options, title, 34f, true, OpenSections,
            key: ((string)mods[mod][0]) + "/" + ((string)all[mod][category][0]) + "/" + title, spacing: 4f, out section);
        }
        else if (item is ConfigEntryBase entry)
        {
          Add(place, entry, mods[mod]);
        }
      }

      section?.Snap();
    }

    // Every setting in every mod and category that matches all the search
    // words, each group under a heading saying where it came from (the mod's
    // name too when there is more than one mod).
    private void Found(List<List<object[]>> all, string[] words)
    {
      var mods = HubSettings.Mods;
      var found = false;
      for (var i = 0; i < mods.Count; i++)
      {
        foreach (var category in all[i])
        {
          var section = "";
          var printed = false;
          foreach (var item in (List<object>)category[1])
          {
            if (item is string title)
            {
              section = title;
              continue;
            }

            if (!(item is ConfigEntryBase entry))
              continue;

            // A null description adds nothing to the text. Every word has to appear somewhere in
            // the key, description, category or section. For example, "max speed" matches a
            // "Speed" entry whose description says "maximum".
            var hay = (entry.Definition.Key + " " + entry.Description?.Description + " " + (string)category[0] + " " + section).ToLowerInvariant();
            if (!words.All(w => hay.Contains(w)))
              continue;

            if (!printed)
            {
              // Only the first match in a category prints the heading. Categories without matches
              // print nothing.
              Heading(mods.Count > 1 ? ((string)mods[i][1]) + ": " + (string)category[0] : (string)category[0]);
            }

            printed = true;
            found = true;
            Add(options, entry, mods[i]);
          }
        }
      }

      if (!found)
      {
        Heading("No settings match.");
      }
    }

    private void Add(RectTransform into, ConfigEntryBase entry, object[] owner)
    {
      // The owner is recorded before the row is built, so Apply can group the change even if
      // building the row throws.
      owners[entry] = owner;
      try
      {
        Row(into, entry, owner);
      }
      catch (Exception e) // one entry whose control cannot be made must not throw away the rest of the page
      {
        Debug.LogWarning("Gardemex Mods: the option " + entry.Definition.Key + ": " + e.Message);
      }
    }

    // --- pieces ---------------------------------------------------------------

    // The fold marker: the arrow sprite when there is one, otherwise a ">" in
    // the page's orange. right/down: the turn that points it right and the
    // turn that points it down.
    private RectTransform Mark(RectTransform parent, float size, out float right, out float down)
    {
      RectTransform place;
      if (arrow != null)
      {
        var image = NewRect("Arrow", parent).gameObject.AddComponent<Image>();
        image.sprite = arrow;
        image.preserveAspect = true;
        image.color = orange.colour;
        image.raycastTarget = false;
        place = image.rectTransform;
        right = 90f;
        down = 0f;
      }
      else
      {
        var text = Label(parent, ">", size, orange);
        text.alignment = TextAlignmentOptions.Center;
        place = text.rectTransform;
        right = 0f;
        down = -90f;
      }

      place.anchorMin = place.anchorMax = new Vector2(0f, 0.5f);
      place.pivot = new Vector2(0.5f, 0.5f);
      place.sizeDelta = new Vector2(size, size);
      place.anchoredPosition = new Vector2(8f, 0f);
      return place;
    }

    // A transparent hitbox over the whole line (the labels themselves take no
    // rays), tinting the label while pointed at or pressed.
    private static void Clickable(RectTransform line, TMP_Text label, Action click)
    {
      line.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f); // too faint to see, but the pointer still lands on it
      var button = line.gameObject.AddComponent<Button>();
      button.targetGraphic = label;   // tinting happens on the label's colour only
      var colours = button.colors;
      colours.selectedColor = colours.normalColor = Color.white;
      colours.pressedColor = colours.highlightedColor = new Color(0.75f, 0.75f, 0.75f);
      colours.colorMultiplier = 1f;
      button.colors = colours;
      button.onClick.AddListener(() => click());
    }

    private RectTransform Fold(RectTransform list, string title, float height, bool underline, HashSet<string> open, string key, float spacing, out HubFold fold)
    {
      var line = NewRect("Fold " + title, list);
      Height(line, height);
      var mark = Mark(line, 12f, out var markRight, out var markDown);

      var name = Label(line, title, 14f, orange);
      Stretch(name.rectTransform);
      name.rectTransform.offsetMin = new Vector2(20f, 0); // clear of the mark beside it

      if (underline)
      {
        var rule = NewRect("Rule", line);
        rule.anchorMin = rule.pivot = Vector2.zero;
        rule.anchorMax = Vector2.zero;
        rule.sizeDelta = new Vector2(SectionLine, 1f);
        rule.anchoredPosition = Vector2.zero;
        Fill(rule, Rule);
      }

      var folded = NewRect("Folded " + title, list);
      var body = folded.gameObject.AddComponent<LayoutElement>();
      folded.gameObject.AddComponent<RectMask2D>();   // shut rows cut where they leave the page, always
      var fade = folded.gameObject.AddComponent<CanvasGroup>();

      var rows = NewRect("Rows", folded);
      rows.anchorMin = new Vector2(0f, 1f);
      rows.anchorMax = new Vector2(1f, 1f);
      rows.pivot = new Vector2(0.5f, 1f);       // grows downward
      rows.offsetMin = rows.offsetMax = Vector2.zero;
      var column = rows.gameObject.AddComponent<VerticalLayoutGroup>();
      column.spacing = spacing;
      column.childControlHeight = true;
      column.childControlWidth = true;
      column.childForceExpandHeight = false;
      rows.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      var made = new HubFold { open = open, key = key, rows = rows, body = body, fade = fade, mark = mark, shut = markRight, wide = markDown };
      folds.Add(made);

      // the whole line opens and shuts the fold
      Clickable(line, name, made.Toggle);
      fold = made;
      return rows;
    }

    // A category in the sidebar: the chosen one carries a marker and is
    // written in orange.
    private void Choice(RectTransform list, string title, bool chosen, Action click)
    {
      var line = NewRect("Side " + title, list);
      Height(line, 30f);

      if (chosen)
      {
        Mark(line, 10f, out var right, out var down).localRotation = Quaternion.Euler(0f, 0f, right);
      }

      var name = Label(line, title, 16f, chosen ? orange : white);   // marked by colour, not by style + colour
      Stretch(name.rectTransform);
      name.rectTransform.offsetMin = new Vector2(20f, 0);
      Clickable(line, name, click);
    }

    // A heading over the settings (also used for "No settings match.").
    private void Heading(string text)
    {
      var row = NewRect("Heading", options);
      Height(row, 40f);
      Stretch(Label(row, text, 24f, orange).rectTransform);
    }

    // One setting: its name in orange over its grey description, the control
    // on the right, a strip kept free for it on every line.
    private void Row(RectTransform list, ConfigEntryBase entry, object[] owner)
    {
      var forbidden = owner[3] as Func<ConfigEntryBase, bool>;
      var locked = forbidden != null && forbidden(entry);
      var words = entry.Description?.Description ?? "";
      var note = (owner[4] as Func<ConfigEntryBase, string>)?.Invoke(entry);
      if (!string.IsNullOrEmpty(note))
        words = words.Length > 0 ? words + " " + note : note;   // grey, after what it says

      var line = NewRect("Row " + entry.Definition.Key, list);
      var name = Label(line, entry.Definition.Key, 15f, orange);
      {
        var nameRect = name.rectTransform;
        nameRect.anchorMin = new Vector2(0f, 1f);
        nameRect.anchorMax = new Vector2(1f, 1f);
        nameRect.pivot = new Vector2(0f, 1f);
        nameRect.offsetMin = new Vector2(0f, -28f);
        nameRect.offsetMax = new Vector2(-(8f + ControlWidth + 6f), -6f);
      }
      var words2 = Label(line, words, 12f, white);
      words2.fontStyle = FontStyles.Normal;
      words2.alpha = 0.7f;
      words2.textWrappingMode = TextWrappingModes.Normal;
      words2.alignment = TextAlignmentOptions.TopLeft;
      {
        var wordsRect = words2.rectTransform;
        wordsRect.anchorMin = Vector2.zero;
        wordsRect.anchorMax = Vector2.one;
        wordsRect.offsetMin = new Vector2(0f, 6f);
        wordsRect.offsetMax = new Vector2(-(8f + ControlWidth + 6f), -28f);
      }

      // as tall as the grey words ask for, at least as tall as the control beside them
      var pageWidth = ((RectTransform)transform).rect.width;
      // The room left for the grey words beside the control. If the page has no width yet, 920 is
      // assumed: 920 - 244 - 16 - 260 - 14 = 386. The result is never below 200.
      pageWidth = Mathf.Max(200f, (pageWidth > 10f ? pageWidth : 920f) - MainAt - 16f - ControlWidth - 14f);
      // 34 leaves room for the name line above the words. The row is never below 52, so the
      // 46-high control fits.
      Height(line, Mathf.Max(52f, 34f + (words.Length > 0 ? words2.GetPreferredValues(words, pageWidth, 0).y : 0f)));

      var control = NewRect("Control", line);
      control.anchorMin = control.anchorMax = control.pivot = new Vector2(1f, 0.5f);
      control.sizeDelta = new Vector2(ControlWidth, 46f);
      control.anchoredPosition = Vector2.zero;
      Control(entry, control);

      if (!locked) // greyed out and untouchable while the owner says it may not be changed
      {
        return;
      }

      var dim = control.gameObject.AddComponent<CanvasGroup>();
      dim.alpha = 0.45f;
      dim.interactable = false;
      name.alpha = words2.alpha = 0.45f;
    }

    // What a control shows: the value not yet written while one exists.
    private object Current(ConfigEntryBase entry) => pending.TryGetValue(entry, out var set) ? set : entry.BoxedValue;

    // A set back to what is written after all is not a change any more.
    private void Stage(ConfigEntryBase entry, object value)
    {
      // Equals compares the boxed values, so setting a value back to what is written removes the
      // pending change. It does not stage an identical one.
      if (Equals(value, entry.BoxedValue))
        pending.Remove(entry);
      else
        pending[entry] = value;
    }

    // The range a value has to stay inside, when the entry declares one.
    private static bool Range(ConfigEntryBase entry, out float min, out float max)
    {
      min = max = 0f;
      var got = entry.Description?.AcceptableValues;
      // The range type is generic, so it is recognised by the start of its type name. MinValue and
      // MaxValue are read through reflection and converted to float.
      if (got == null || !got.GetType().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
        return false;

      min = Convert.ToSingle(AccessTools.Property(got.GetType(), "MinValue").GetValue(got, null), System.Globalization.CultureInfo.InvariantCulture);
      max = Convert.ToSingle(AccessTools.Property(got.GetType(), "MaxValue").GetValue(got, null), System.Globalization.CultureInfo.InvariantCulture);
      return true;
    }

    // The control by what the value is: on/off as the game's switch (or
    // Off/On steps without it), a key to a key button (press a key to take
    // it), an enum or a list of choices to steps, a number within a range of
    // at most 200 to a slider with a box, and a text box for the rest.
    private void Control(ConfigEntryBase entry, RectTransform host)
    {
      var type = entry.SettingType;

      if (type == typeof(bool))
      {
        if (toggle != null)
        {
          Check(entry, host);
        }
        else
        {
          // Without the sample switch, a bool gets the Off/On steps, shown through Shown() as
          // "Off" and "On".
          Steps(entry, host, new object[] { false, true });
        }

        return;
      }

      if (type == typeof(KeyCode) || type == typeof(KeyboardShortcut))
      {
        KeyButton(entry, host);
        return;
      }

      if (type.IsEnum)
      {
        Steps(entry, host, System.Linq.Enumerable.Cast<object>(Enum.GetValues(type)).ToArray());
        return;
      }

      var acceptable = entry.Description?.AcceptableValues;
      // A list of acceptable values becomes steps through exactly those values, in the order the
      // list gives.
      if (acceptable != null && acceptable.GetType().Name.StartsWith("AcceptableValueList", StringComparison.Ordinal))
      {
        var valid = AccessTools.Property(acceptable.GetType(), "AcceptableValues")?.GetValue(acceptable, null) as Array;
        if (valid != null)
        {
          Steps(entry, host, valid.Cast<object>().ToArray());
          return;
        }
      }

      var numeric = type == typeof(int) || type == typeof(float) || type == typeof(double);
      // Only ranges spanning 200 or less get a slider. Wider ranges, and numbers without a range,
      // fall through to a text box.
      if (numeric && slider != null && Range(entry, out var min, out var max) && max - min <= 200f)
      {
        Bar(entry, host, min, max);
        return;
      }

      Field(entry, host, numeric);
    }

    // --- the pieces -----------------------------------------------------------

    // Copies the whole control as it comes, the text parts it has inside
    // removed first so nothing ends up double-drawn, then cleaned and turned on.
    private static GameObject Copy(GameObject model, RectTransform host)
    {
      var copy = Instantiate(model, host);
      for (var i = copy.transform.childCount - 1; i >= 0; i--)
      {
        var child = copy.transform.GetChild(i);
        if (child.GetComponentInChildren<TMP_Text>(true) != null)
        {
          DestroyImmediate(child.gameObject);
        }
      }

      HubSettings.Clean(copy);
      copy.SetActive(true);
      return copy;
    }

    // places a control on the right side of its row: width x height at
    // `from` px from that edge
    private static void Right(RectTransform r, float width, float height, float from = 0f)
    {
      r.anchorMin = r.anchorMax = r.pivot = new Vector2(1f, 0.5f);
      r.sizeDelta = new Vector2(width, height);
      r.anchoredPosition = new Vector2(-from, 0f);
    }

    // The switch out of the game's settings screen: a copy, sized like the
    // sample (within limits), showing the value and staging it on change.
    private void Check(ConfigEntryBase entry, RectTransform host)
    {
      // its size taken off the sample itself
      var size = ((RectTransform)toggle.transform).rect.size;

      var copy = Copy(toggle.gameObject, host);
      var check = copy.GetComponent<UnityEngine.UI.Toggle>();
      check.group = null;                  // a ToggleGroup among them would untick the others
      check.onValueChanged = new UnityEngine.UI.Toggle.ToggleEvent(); // none of the sample's listeners
      // The size is taken from the sample but capped at 60 x 40. A side of 4 or less counts as not
      // measured and becomes 20.
      Right((RectTransform)check.transform, size.x > 4f ? Mathf.Min(size.x, 60f) : 20f, size.y > 4f ? Mathf.Min(size.y, 40f) : 20f, 4f);
      check.interactable = true;
      // The cast needs the value to be a bool. Only bool entries reach Check.
      check.SetIsOnWithoutNotify((bool)Current(entry));
      check.onValueChanged.AddListener(v => Stage(entry, v));
    }

    // The game's slider with a number box beside it, both kept to the
    // entry's range and rounded (whole numbers for an int).
    private void Bar(ConfigEntryBase entry, RectTransform host, float min, float max)
    {
      var whole = entry.SettingType == typeof(int);
      var bar = Copy(slider.gameObject, host).GetComponent<Slider>();
      bar.direction = Slider.Direction.LeftToRight;
      bar.wholeNumbers = whole;
      bar.minValue = min;
      bar.maxValue = max;
      // A fresh event, so the sample's own listeners never fire on this copy.
      bar.onValueChanged = new Slider.SliderEvent();

      var valueBar = NewRect("Box", host);
      Right(valueBar, 54f, 30f, 0f);
      var value = Input(valueBar, null);

      Right((RectTransform)bar.transform, 200f, 20f, 60f);

      bar.interactable = true;
      bar.SetValueWithoutNotify(Convert.ToSingle(Current(entry), System.Globalization.CultureInfo.InvariantCulture));
      value.SetTextWithoutNotify(Shown());

      string Shown() => Convert.ToSingle(Current(entry), System.Globalization.CultureInfo.InvariantCulture).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
      void Move(float x)
      {
        // Ints are rounded to whole numbers, everything else to two places. For example, 0.456
        // becomes 0.46.
        var rounded = whole ? Mathf.Round(x) : (float)Math.Round(x, 2);
        // The rounded float is converted back to the entry's own type, so an int entry stages an
        // int.
        Stage(entry, Convert.ChangeType(rounded, entry.SettingType, System.Globalization.CultureInfo.InvariantCulture));
      }

      // the knob: drag then stage + show; typing into the box: the same for
      // a number typed (kept inside the range)
      bar.onValueChanged.AddListener(x => { Move(x); value.SetTextWithoutNotify(Shown()); });
      value.onEndEdit.AddListener(typed =>
      {
        // A comma is accepted as the decimal point, so "1,5" reads as 1.5. An int entry refuses
        // 2.5 but takes 2. NaN is refused. Out-of-range numbers are clamped to min and max.
        if (float.TryParse(typed.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) && !float.IsNaN(x) && (!whole || x == Mathf.Floor(x)))
        {
          Move(Mathf.Clamp(x, min, max));
          bar.SetValueWithoutNotify(Convert.ToSingle(Current(entry), System.Globalization.CultureInfo.InvariantCulture));
        }

        // The box always shows the current value afterwards, so rejected text disappears.
        value.SetTextWithoutNotify(Shown());
      });
    }

    // The game's - / + stepper with the value between, stepping through the
    // given values (wrapping round); without the stepper, a plain button that
    // steps forward.
    private void Steps(ConfigEntryBase entry, RectTransform host, object[] values)
    {
      TMP_Text text = null;

      string Shown()
      {
        var set = Current(entry);
        return set is bool on ? (on ? "On" : "Off") : Convert.ToString(Current(entry), System.Globalization.CultureInfo.InvariantCulture);
      }
      void By(int by)
      {
        // The search uses Equals on boxed values, so a bool or enum read back from the entry still
        // finds its own element.
        var at = Array.IndexOf(values, Current(entry));
        // Wraps in both directions. With 3 values: at 2 and +1 gives 0, and at 0 and -1 gives (-1
        // % 3 + 3) % 3 = 2. When the current value is not in the list, at is -1, so +1 lands on
        // the first value and -1 on the second-to-last.
        Stage(entry, values[((at + by) % values.Length + values.Length) % values.Length]);
        if (text != null)
          text.text = Shown();
      }

      // built its own when the sample's look cannot be found
      if (stepper == null)
      {
        var button = MakeButton(host, Shown(), () => By(1));
        Right((RectTransform)button.transform, ControlWidth, 40f, 0f);
        text = button.GetComponentInChildren<TMP_Text>(true);
        return;
      }

      var go = Instantiate(stepper.gameObject, host).transform;
      HubSettings.Clean(go.gameObject);
      go.gameObject.SetActive(true);
      Right((RectTransform)go, ControlWidth, 46f, 0f);
      // The copied stepper needs children named "Value", "Left" and "Right".
      text = go.Find("Value").GetComponentInChildren<TMP_Text>(true);
      // The current size becomes the largest allowed, so text only shrinks, down to 10, and never
      // grows.
      text.fontSizeMax = text.fontSize;        // the width does not grow with a longer word: the words shrink to fit instead
      text.fontSizeMin = 10f;
      text.enableAutoSizing = true;
      text.textWrappingMode = TextWrappingModes.NoWrap;
      text.text = Shown();

      void Handle(string name, int by)
      {
        // the sample's own listeners replaced by one step
        var press = go.Find(name).GetComponent<Button>();
        press.onClick = new Button.ButtonClickedEvent();
        press.interactable = true;
        press.onClick.AddListener(() => By(by));
      }

      Handle("Left", -1);
      Handle("Right", 1);
    }

    // A text box: a dark panel with the text (and an optional hint) in the
    // page's fonts, cut where the box ends.
    private TMP_InputField Input(RectTransform host, string hint)
    {
      var host2 = NewRect("Field", host);
      Stretch(host2);

      // The field stays off while it is assembled. TMP_InputField wakes up only when the viewport,
      // text and placeholder are already set.
      host2.gameObject.SetActive(false); // Awake and OnEnable run only once everything below is set
      var back = host2.gameObject.AddComponent<Image>();
      back.color = Dark;

      var window = NewRect("Area", host2);
      Stretch(window);
      window.offsetMin = new Vector2(8, 2);    // a gap to the edges
      window.offsetMax = new Vector2(-8, -2);
      window.gameObject.AddComponent<RectMask2D>(); // text longer than the box is cut where the box ends

      TMP_Text placeholder = null;
      if (hint != null)
      {
        placeholder = Label(window, hint, 14f, white);
        placeholder.fontStyle = FontStyles.Italic;
        placeholder.alpha = 0.5f;
        Stretch(placeholder.rectTransform);
      }

      var writing = Label(window, "", 16f, white);
      Stretch(writing.rectTransform);
      writing.richText = false;                        // the field's own words as the words
      writing.overflowMode = TextOverflowModes.Overflow; // what runs past its size is cut by the mask above

      var box = host2.gameObject.AddComponent<TMP_InputField>();
      box.textViewport = window;
      box.textComponent = writing;
      box.placeholder = placeholder;
      box.targetGraphic = back;
      box.lineType = TMP_InputField.LineType.SingleLine;
      box.customCaretColor = true;
      box.caretColor = white.colour;
      if (writing.font != null)
      {
        box.fontAsset = writing.font;
      }
      box.pointSize = 16f;

      host2.gameObject.SetActive(true);
      return box;
    }

    // A text box for any other value: shown and read back through BepInEx's
    // own conversion (strings as they are), kept inside the entry's
    // acceptable values; what could not be read is dropped.
    private void Field(ConfigEntryBase entry, RectTransform host, bool narrow)
    {
      var bar = NewRect("Box", host);
      Right(bar, narrow ? 100f : ControlWidth, 30f, 0f);

      var box = Input(bar, null);
      var type = entry.SettingType;

      string Shown() => type == typeof(string) ? (string)Current(entry) ?? "" : TomlTypeConverter.ConvertToString(Current(entry), type);

      box.SetTextWithoutNotify(Shown());
      box.onEndEdit.AddListener(typed =>
      {
        try
        {
          // A comma is also accepted as the decimal point here, for float and double only. Strings
          // are kept exactly as typed, without trimming.
          object value = type == typeof(string) ? typed : TomlTypeConverter.ConvertToValue(type == typeof(float) || type == typeof(double) ? typed.Trim().Replace(',', '.') : typed.Trim(), type);
          var range = entry.Description?.AcceptableValues;
          if (range != null) // kept inside the acceptable values, like every other control
            value = range.Clamp(value);
          Stage(entry, value);
        }
        catch (Exception)
        {
        }

        box.SetTextWithoutNotify(Shown()); // whatever was typed, the value as it now stands shows
      });
    }

    // How a key is written on its button ("None" when there is none).
    private static string KeyName(object value)
    {
      // A shortcut whose main key is None is written as "None", as is an empty text.
      var text = (value is KeyboardShortcut combo ? combo.MainKey == KeyCode.None ? "None" : combo.ToString() : Convert.ToString(value)) ?? "";
      return string.IsNullOrEmpty(text) ? "None" : text;
    }

    // A key the player binds: a button that, pressed, takes the next key
    // down. The dialog's navigation is blocked meanwhile so the key does not
    // also act on the dialog. The capture itself is Update() further down.
    private void KeyButton(ConfigEntryBase entry, RectTransform host)
    {
      Button button = null;
      button = MakeButton(host, KeyName(Current(entry)), delegate
      {
        // Only one key is taken at a time. A second key button does nothing while one is waiting.
        if (capturing != null)
        {
          return;
        }

        capturing = entry;
        capturingText = button.GetComponentInChildren<TMP_Text>(true);
        // The click frame is remembered so Update can skip it.
        captureFrame = Time.frameCount;
        releaseFrame = 0;
        HubSettings.SetText(button.gameObject, "press a key (Del = none)");
        if (Settings.instance != null)
        {
          Settings.instance.BlockNavigation(true);
        }
      });

      Right((RectTransform)button.transform, ControlWidth, 40f, 0f);
    }

    // Switches the dialog's keyboard and tab keys off while one of our input
    // boxes has focus, and back on once none has.
    private void Typing()
    {
      var focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
      var box = focused != null && focused.transform.IsChildOf(transform) ? focused.GetComponent<TMP_InputField>() : null;
      var typing = box != null && box.isFocused;

      if (typing && muted == null)
      {
        // The tab handler is looked up only once per focus, so the flags saved below are the
        // dialog's own and not the ones switched off here.
        muted = Settings.instance != null ? Settings.instance.GetComponentInChildren<TabHandler>() : null;
        // Without a tab handler there is nothing to switch off. The lookup is tried again on the
        // next frame.
        if (muted == null)
          return;

        mutedKeys = muted.m_keybaordInput;
        mutedTab = muted.m_tabKeyInput;
        muted.m_keybaordInput = muted.m_tabKeyInput = false;
        return;
      }

      if (!typing)
      {
        Unmute();
      }
    }

    // Restores what Typing() switched off, whether the field lost focus,
    // the dialog closed, or the page was torn down.
    private void Unmute()
    {
      if (muted == null)
        return;

      muted.m_keybaordInput = mutedKeys;
      muted.m_tabKeyInput = mutedTab;
      muted = null;
    }

    private void Update()
    {
      foreach (var f in folds)
      {
        f.Tick();
      }

      Typing();

      // the dialog's navigation comes back one frame after the capture ended,
      // so the key that ended it does not also act on the dialog
      if (releaseFrame > 0 && Time.frameCount > releaseFrame)
      {
        releaseFrame = 0;
        if (Settings.instance != null)
        {
          Settings.instance.BlockNavigation(false);
        }
      }

      // The frame of the click that started the capture is skipped, so the mouse press that opened
      // it is never taken as the key.
      if (capturing == null || Time.frameCount <= captureFrame)
        return;

      foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
      {
        if (key == KeyCode.None || key == KeyCode.Mouse0 || key == KeyCode.Mouse1 || (int)key >= 330)
        {
          continue; // the left and right mouse buttons and the joystick buttons are never taken
        }

        bool fell;
        try
        {
          fell = ZInput.GetKeyDown(key, false);
        }
        catch (Exception)
        {
          continue;
        }

        if (!fell)
          continue;

        // Escape leaves the binding as it was, Delete / Backspace clear it
        if (key != KeyCode.Escape)
        {
          // Delete and Backspace stage None. For a shortcut, that is KeyboardShortcut.Empty.
          var pressed = key == KeyCode.Delete || key == KeyCode.Backspace ? KeyCode.None : key;
          if (capturing.SettingType == typeof(KeyCode))
          {
            // Staged like any other control, so the new key only takes effect on OK.
            Stage(capturing, pressed);
          }
          else
          {
            Stage(capturing, pressed == KeyCode.None ? KeyboardShortcut.Empty : new KeyboardShortcut(pressed));
          }
        }

        if (capturingText != null)
        {
          // The button shows the staged key, or the unchanged one after Escape.
          capturingText.text = KeyName(Current(capturing));
        }

        capturing = null;
        // Navigation is released in a later Update, and only after this frame has passed.
        releaseFrame = Time.frameCount + 1;
        return;
      }
    }

    // The settings screen being torn down: the mute and the capture do not outlive our object.
    private void OnDisable()
    {
      Unmute();

      // With no capture running and no release waiting, navigation was never blocked here and is
      // left alone.
      if (capturing == null && releaseFrame == 0)
      {
        return;
      }

      capturing = null;
      releaseFrame = 0;
      if (Settings.instance != null)
      {
        Settings.instance.BlockNavigation(false);
      }
    }

    // --- small pieces ---------------------------------------------------------

    private static RectTransform NewRect(string name, Transform parent)
    {
      var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
      rect.SetParent(parent, false);
      return rect;
    }

    private static void Stretch(RectTransform r)
    {
      r.anchorMin = Vector2.zero;
      r.anchorMax = Vector2.one;
      r.offsetMin = r.offsetMax = Vector2.zero;
    }

    private static void Fill(RectTransform r, Color colour)
    {
      var image = r.gameObject.AddComponent<Image>();
      image.color = colour;
      image.raycastTarget = false;
    }

    private static void Height(RectTransform r, float height)
    {
      var element = r.gameObject.AddComponent<LayoutElement>();
      element.minHeight = element.preferredHeight = height;
    }

    private TMP_Text Label(Transform parent, string text, float size, HubText look)
    {
      var go = NewRect("Text", parent).gameObject;
      go.SetActive(false); // Awake and OnEnable run only once the styling below is set

      var label = go.AddComponent<TextMeshProUGUI>();
      if (look.font != null)
        label.font = look.font;
      label.text = text;
      label.fontSize = size;
      label.color = look.colour;
      label.fontStyle = look.style;
      label.alignment = TextAlignmentOptions.MidlineLeft;
      label.textWrappingMode = TextWrappingModes.NoWrap;
      label.overflowMode = TextOverflowModes.Ellipsis;
      label.raycastTarget = false;

      go.SetActive(true);
      // The shared material is set after the label is active. Before that, the label's own setup
      // would replace it.
      if (look.material != null) // not before it is on, for the same reason as above
        label.fontSharedMaterial = look.material;
      return label;
    }

    // A copy of the game's button with the given title; its own listeners are
    // replaced by ours.
    private UnityEngine.UI.Button MakeButton(Transform parent, string title, Action click)
    {
      var copy = Instantiate(button.gameObject, parent);
      var straight = copy.GetComponent<UnityEngine.UI.Button>();
      straight.name = "TelnerixButton";
      HubSettings.Clean(straight.gameObject);
      straight.gameObject.SetActive(true);
      // The copied button's own listeners are replaced, so a click runs only the given action.
      straight.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
      straight.interactable = true;
      HubSettings.SetText(straight.gameObject, title);

      // the words shrink to fit (between 10 and 16) instead of wrapping
      foreach (var words in copy.GetComponentsInChildren<TMP_Text>(true))
      {
        words.textWrappingMode = TextWrappingModes.NoWrap;
        words.enableAutoSizing = true;
        words.fontSizeMax = 16f;
        words.fontSizeMin = 10f;
      }

      straight.onClick.AddListener(() => click());
      return straight;
    }
  }
}
