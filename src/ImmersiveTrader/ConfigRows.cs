/*
 * Adds left indents and small grey wrapped description lines to a configuration manager's setting
 * rows, for the entries of one ConfigFile only. Callers register indents with Indent and opt rows
 * out of descriptions with NoAbout. Start finds the manager's row and name drawing methods by
 * reflection and patches them with Harmony. The name prefix shifts and narrows the name column,
 * and its postfix restores the width. The row postfix draws the description underneath. Header and
 * About are also used directly by custom drawers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The configuration manager's rows with structure: a setting can carry a left margin and a
    /// description printed under its row. Both go through Harmony patches on the manager's own
    /// draw methods.
    /// </summary>
    internal static class ConfigRows
    {
        /// <summary>
        /// Pixels per indent level; callers multiply a level by it, so level 2 gives 40 pixels.
        /// </summary>
        internal const int Step = 20;
        private const int FontSize = 11;

        /// <summary>
        /// One colour per header level; Header clamps any higher level to the last colour.
        /// </summary>
        private static readonly Color[] HeaderColours = { new Color(1f, 0.62f, 0.20f), new Color(0.50f, 0.76f, 1f), new Color(0.58f, 0.90f, 0.45f), new Color(0.74f, 0.74f, 0.74f) };
        private static readonly Color AboutColour = new Color(0.72f, 0.72f, 0.72f);

        /// <summary>
        /// Indent in pixels per entry; an entry that is absent or set to 0 keeps the manager's own
        /// layout.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, int> Indents = new Dictionary<ConfigEntryBase, int>();
        private static readonly HashSet<ConfigEntryBase> Bare = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Header button styles, built once per level on first use and then reused.
        /// </summary>
        private static readonly GUIStyle[] headers = new GUIStyle[HeaderColours.Length];
        private static GUIStyle about;

        /// <summary>
        /// Only entries whose ConfigFile is this exact instance are altered; rows of other mods
        /// pass through untouched.
        /// </summary>
        private static ConfigFile file;
        private static PropertyInfo entryOf, left, right;

        /// <summary>Indents the setting's row by a number of pixels.</summary>
        internal static void Indent(ConfigEntryBase entry, int pixels) => Indents[entry] = pixels;
        /// <summary>Keeps a setting's row exactly as the manager draws it, without a description under it.</summary>
        internal static void NoAbout(ConfigEntryBase entry) => Bare.Add(entry);

        internal static void Start(ConfigFile config, Type manager)
        {
            file = config;
            // Nothing is patched unless every method and property needed is found.
            MethodInfo row = AccessTools.Method(manager, "DrawSingleSetting");
            MethodInfo name = AccessTools.Method(manager, "DrawSettingName");
            Type setting = manager.Assembly.GetType("ConfigurationManager.ConfigSettingEntry");
            // Entry is read from the manager's setting wrapper type; Ours uses it to get back the
            // BepInEx entry behind each drawn row.
            entryOf = setting != null ? AccessTools.Property(setting, "Entry") : null;
            left = AccessTools.Property(manager, "LeftColumnWidth");
            right = AccessTools.Property(manager, "RightColumnWidth");
            if (row == null || name == null || entryOf == null || left == null || right == null)
            {
                Plugin.Log.LogWarning("Config: this config manager draws its rows differently; the indents and descriptions are off.");
                return;
            }
            Harmony harmony = new Harmony("welbevik.immersivetrader");
            harmony.Patch(name,
                prefix: new HarmonyMethod(typeof(ConfigRows), nameof(NameBefore)),
                postfix: new HarmonyMethod(typeof(ConfigRows), nameof(NameAfter)));
            harmony.Patch(row, postfix: new HarmonyMethod(typeof(ConfigRows), nameof(RowAfter)));
        }

        /// <summary>
        /// Returns the cached button style for a header level; level 5, for example, is clamped to
        /// 3 and shares the fourth colour.
        /// </summary>
        internal static GUIStyle Header(int level)
        {
            level = Mathf.Clamp(level, 0, HeaderColours.Length - 1);
            GUIStyle style = headers[level];
            if (style != null) return style;
            // Copied from the skin's button style, so only the text colour changes, in all four
            // states.
            style = new GUIStyle(GUI.skin.button);
            Color c = HeaderColours[level];
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = c;
            return headers[level] = style;
        }

        /// <summary>
        /// Maps the manager's row object to the BepInEx entry it wraps, or to null when the object
        /// has another type, has no entry, or belongs to another config file.
        /// </summary>
        private static ConfigEntryBase Ours(object setting)
            => (entryOf != null && setting != null && entryOf.DeclaringType.IsInstanceOfType(setting)
                && entryOf.GetValue(setting, null) is ConfigEntryBase entry && ReferenceEquals(entry.ConfigFile, file))
                ? entry : null;

        /// <summary>
        /// Harmony prefix: __0 is the row object, and __state carries the original name-column
        /// width to NameAfter, with 0 meaning nothing was changed.
        /// </summary>
        private static void NameBefore(object __instance, object __0, out int __state)
        {
            __state = 0;
            // Rows whose first tag hides the setting name, like the folding headers, are skipped
            // because their drawers add their own indent.
            if (Ours(__0) is ConfigEntryBase entry && Indents.TryGetValue(entry, out int pixels) && pixels > 0
                && !(entry.Description.Tags.Length > 0 && entry.Description.Tags[0] is ConfigurationManagerAttributes a && a.HideSettingName == true))
            {
                int column = (int)left.GetValue(__instance, null);
                __state = column;
                GUILayout.Space(pixels);
                // The space plus the narrower column keep the row's total width: with a 200-pixel
                // column and a 40-pixel indent, 40 pixels of space plus a 160-pixel column still
                // make 200. The column never drops below 60.
                left.SetValue(__instance, Mathf.Max(60, column - pixels), null);
            }
        }

        // Gives the name column its width back after an indented row.
        private static void NameAfter(object __instance, int __state)
        {
            if (__state > 0) left.SetValue(__instance, __state, null);
        }

        private static void RowAfter(object __instance, object __0)
        {
            // Harmony postfix on the whole row, so the description is laid out after the manager's
            // controls; Bare rows and rows with an empty description add nothing.
            if (Ours(__0) is not ConfigEntryBase entry || Bare.Contains(entry)) return;
            string text = entry.Description?.Description ?? string.Empty;
            if (text.Length == 0) return;
            Indents.TryGetValue(entry, out int pixels);
            // The description wraps at the width of both columns, less the row's indent.
            int natural = (int)left.GetValue(__instance, null) + (int)right.GetValue(__instance, null) + 60;
            GUILayout.BeginHorizontal();
            if (pixels > 0) GUILayout.Space(pixels);
            // With columns of 200 and 300 the natural width is 560, and a 40-pixel indent leaves
            // 520; the width never goes below 120.
            About(text, Mathf.Max(120, natural - pixels));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws a small grey word-wrapped label; a width of 0 means no maximum, which is what the
        /// section description rows use.
        /// </summary>
        internal static void About(string text, int width = 0)
        {
            if (about == null)
            {
                about = new GUIStyle(GUI.skin.label) { fontSize = FontSize, wordWrap = true };
                about.normal.textColor = AboutColour;
                // The top margin is removed and a 4-pixel bottom margin is set, so the description
                // sits close under its row.
                about.margin = new RectOffset(about.margin.left, about.margin.right, 0, 4);
            }
            if (width > 0) GUILayout.Label(text, about, GUILayout.MaxWidth(width), GUILayout.ExpandWidth(true));
            else GUILayout.Label(text, about, GUILayout.ExpandWidth(true));
        }
    }

}
