// Stand-in for TextMesh Pro (Unity.TextMeshPro, namespace TMPro): text components, font assets, settings, the
// input field and dropdown, with the enums the mod uses. Nothing is drawn: values are held, and preferred sizes
// are measured plainly from the characters (half the font size wide, 1.2 font sizes a line).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    // A stand-in font has every character, as a font with complete fallbacks would, and a blank material and atlas.
    public partial class TMP_FontAsset
    {
        [SerializeField] Material m_Material;
        [SerializeField] Texture2D m_AtlasTexture;
        public Material material
        {
            get => m_Material ? m_Material : (m_Material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" });
            set => m_Material = value;
        }
        public Texture2D atlasTexture => m_AtlasTexture ? m_AtlasTexture : (m_AtlasTexture = new Texture2D(1, 1));
        /// <summary>
        /// This stub reports every character as present, so it always returns true. In TextMesh
        /// Pro, it returns false for a character that the font asset lacks, and that its fallbacks
        /// lack when they are searched.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) { return true; }
        /// <summary>
        /// This stub always returns true and gives an empty missingCharacters list. TextMesh Pro
        /// returns false and lists every character of the text that the font asset cannot show.
        /// </summary>
        public bool HasCharacters(string text, out List<char> missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = new List<char>();
            return true;
        }
    }

    public static class TMP_Settings
    {
        static TMP_FontAsset s_default;
        /// <summary>
        /// On first use this stub makes a blank font asset and keeps it. TextMesh Pro instead
        /// returns the default font asset set in its TMP Settings resource.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_default) return s_default;
                s_default = ScriptableObject.CreateInstance<TMP_FontAsset>();
                s_default.name = "LiberationSans SDF";
                return s_default;
            }
        }
    }

    public partial class TMP_Text : ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; if (value) m_sharedMaterial = value.material; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }

        public virtual float preferredWidth => GetPreferredValues(m_text, 0f, 0f).x;
        public virtual float preferredHeight => GetPreferredValues(m_text, enableWordWrapping && rectTransform != null ? rectTransform.rect.width : 0f, 0f).y;
        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, 0f, 0f); }
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            return TextMeasure.Size(text, m_fontSize, m_isRichText, enableWordWrapping && width > 0f && !float.IsInfinity(width) ? width : 0f);
        }
        /// <summary>
        /// This stub has an empty body, so nothing is rebuilt. In TextMesh Pro this call
        /// regenerates the text mesh and its text info at once, rather than waiting for the next
        /// update.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        protected virtual void Awake() { if (!m_fontAsset) font = TMP_Settings.defaultFontAsset; }
    }

    public partial class TextMeshProUGUI { }
    public partial class TextMeshPro { }

    // Typing is stood in for by setting `text`; focus by ActivateInputField/DeactivateInputField (the latter ends
    // the edit and raises onEndEdit, as leaving the field does in Unity).
    public partial class TMP_InputField
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        [SerializeField] RectTransform m_TextViewport;
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] LineType m_LineType;
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] TMP_FontAsset m_GlobalFontAsset;
        [SerializeField] float m_GlobalPointSize = 14f;
        [NonSerialized] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [NonSerialized] SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool m_Focused;

        public string text { get => m_Text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) { Set(input, false); }
        void Set(string value, bool notify)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (m_TextComponent) m_TextComponent.text = value;
            if (m_Placeholder) m_Placeholder.enabled = value.Length == 0;
            if (notify) m_OnValueChanged.Invoke(value);
        }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }
        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public bool customCaretColor { get => m_CustomCaretColor; set => m_CustomCaretColor = value; }
        public Color caretColor { get => m_CaretColor; set => m_CaretColor = value; }
        public TMP_FontAsset fontAsset { get => m_GlobalFontAsset; set { m_GlobalFontAsset = value; if (m_TextComponent) m_TextComponent.font = value; } }
        public float pointSize { get => m_GlobalPointSize; set { m_GlobalPointSize = value; if (m_TextComponent) m_TextComponent.fontSize = value; } }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }

        public bool isFocused => m_Focused && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
        public void ActivateInputField()
        {
            if (!IsActive() || !interactable) return;
            m_Focused = true;
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_Focused) return;
            m_Focused = false;
            if (clearSelection && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    public partial class TMP_Dropdown { }
}
