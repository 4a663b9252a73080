// Stand-in for Unity's UI graphics (UnityEngine.UI): Graphic, Image, RawImage, Text, mesh effects, masks, canvas
// helpers. Nothing is drawn: each holds its values; Text measures itself plainly from its characters.
using System;
using System.Collections.Generic;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Unity.TextMeshPro")]

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] protected Material m_Material;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// This stub has an empty body. In Unity this call marks the graphic so that its mesh is
        /// rebuilt before the next render.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// This stub has an empty body, so the colour never changes. In Unity this tweens the
        /// canvas renderer's colour toward targetColor over the given duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
    }

    public partial class Image
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginVertical { Bottom, Top }
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type;
        [SerializeField] bool m_PreserveAspect;
        [SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] int m_FillOrigin;
        [SerializeField] float m_PixelsPerUnitMultiplier = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
        public FillMethod fillMethod { get => m_FillMethod; set => m_FillMethod = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public int fillOrigin { get => m_FillOrigin; set => m_FillOrigin = value; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
    }

    public partial class Text : ILayoutElement
    {
        [SerializeField] string m_Text = "";
        [SerializeField] Font m_Font;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] TextAnchor m_Alignment;
        [SerializeField] bool m_RichText = true;
        [SerializeField] bool m_BestFit;
        [SerializeField] int m_MinSize = 10;
        [SerializeField] int m_MaxSize = 40;
        [SerializeField] HorizontalWrapMode m_HorizontalOverflow;
        [SerializeField] VerticalWrapMode m_VerticalOverflow;
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get => m_Font; set => m_Font = value; }
        public int fontSize { get => m_FontSize; set => m_FontSize = value; }
        public TextAnchor alignment { get => m_Alignment; set => m_Alignment = value; }
        public bool supportRichText { get => m_RichText; set => m_RichText = value; }
        public bool resizeTextForBestFit { get => m_BestFit; set => m_BestFit = value; }
        public int resizeTextMinSize { get => m_MinSize; set => m_MinSize = value; }
        public int resizeTextMaxSize { get => m_MaxSize; set => m_MaxSize = value; }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set => m_HorizontalOverflow = value; }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set => m_VerticalOverflow = value; }
        public virtual float preferredWidth => TextMeasure.Size(m_Text, m_FontSize, m_RichText, 0f).x;
        public virtual float preferredHeight => TextMeasure.Size(m_Text, m_FontSize, m_RichText,
            m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f).y;
    }

    // Plain text measure: every character half the font size wide, lines 1.2 font sizes high; rich-text tags take
    // no room; a width above zero wraps at word ends.
    internal static class TextMeasure
    {
        public static Vector2 Size(string text, float fontSize, bool rich, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float charW = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (var raw in text.Split('\n'))
            {
                var line = rich ? StripTags(raw) : raw;
                float w = line.Length * charW;
                if (wrapWidth > 0f && w > wrapWidth)
                {
                    int per = Math.Max(1, (int)(wrapWidth / charW)), n = 0, len = 0;
                    foreach (var word in line.Split(' '))
                    {
                        int add = len == 0 ? word.Length : len + 1 + word.Length;
                        if (len > 0 && add > per) { n++; widest = Math.Max(widest, len * charW); len = word.Length; }
                        else len = add;
                        while (len > per) { n++; len -= per; widest = Math.Max(widest, per * charW); }
                    }
                    widest = Math.Max(widest, len * charW);
                    lines += n + 1;
                }
                else { widest = Math.Max(widest, w); lines++; }
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }

        public static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int close = s[i] == '<' ? s.IndexOf('>', i) : -1;
                if (close > i) i = close; else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public abstract partial class BaseMeshEffect
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public partial class Shadow
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        /// <summary>
        /// This stub leaves the mesh untouched. In Unity a Shadow adds an offset copy of the
        /// graphic's vertices, in effectColor and moved by effectDistance.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public partial class VertexHelper
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();
        public int currentVertCount => m_Verts.Count;
        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void AddVert(UIVertex v) { m_Verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var i in m_Indices) stream.Add(m_Verts[i]);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask
    {
        [SerializeField] bool m_ShowMaskGraphic = true;
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set => m_ShowMaskGraphic = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D { }

    public partial class CanvasScaler
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] float m_MatchWidthOrHeight;
        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
    }
}
