// Stand-in for Unity's RectTransform, RectTransformUtility, Canvas, CanvasGroup (UnityEngine.CoreModule/UIModule) and the
// immediate-mode GUI (UnityEngine.IMGUIModule: GUI, GUILayout, GUIStyle, GUIContent, RectOffset; plain, draws nothing).
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's UI layout types and immediate-mode GUI. RectTransform derives its local
    /// position and rect from anchors, pivot and size measured against the parent's rect. The GUI
    /// and GUILayout calls only return defaults.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public partial class RectTransform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100, 100), m_anchoredPosition;
        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot; m_sizeDelta = r.m_sizeDelta; m_anchoredPosition = r.m_anchoredPosition; }
        }
        public Vector2 anchorMin { get => m_anchorMin; set { m_anchorMin = value; Place(); } }
        public Vector2 anchorMax { get => m_anchorMax; set { m_anchorMax = value; Place(); } }
        public Vector2 pivot { get => m_pivot; set { m_pivot = value; Place(); } }
        public Vector2 sizeDelta { get => m_sizeDelta; set { m_sizeDelta = value; Place(); } }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set { m_anchoredPosition = value; Place(); } }
        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        void Place()
        {
            var pr = ParentRect; var lp = localPosition;
            float ax = Mathf.LerpUnclamped(m_anchorMin.x, m_anchorMax.x, m_pivot.x), ay = Mathf.LerpUnclamped(m_anchorMin.y, m_anchorMax.y, m_pivot.y);
            localPosition = new Vector3(pr.x + pr.width * ax + m_anchoredPosition.x, pr.y + pr.height * ay + m_anchoredPosition.y, lp.z);
        }
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x, pr.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set { var d = value - offsetMin; m_sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - m_pivot); }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set { var d = value - offsetMax; m_sizeDelta += d; anchoredPosition += Vector2.Scale(d, m_pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var pr = ParentRect; var s = m_sizeDelta;
            s[i] = size - (i == 0 ? pr.width : pr.height) * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0; bool end = edge == Edge.Top || edge == Edge.Right;
            var amin = m_anchorMin; var amax = m_anchorMax; amin[axis] = end ? 1 : 0; amax[axis] = end ? 1 : 0; m_anchorMin = amin; m_anchorMax = amax;
            var s = m_sizeDelta; s[axis] = size; m_sizeDelta = s;
            var p = m_anchoredPosition; p[axis] = end ? -inset - size * (1 - m_pivot[axis]) : inset + size * m_pivot[axis]; anchoredPosition = p;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin); fourCornersArray[1] = new Vector3(r.xMin, r.yMax);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax); fourCornersArray[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint); }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true, with the screen point taken as
            // a world point at the rectangle's depth. Unity instead casts a ray from the camera
            // onto the rectangle's plane and returns false when it misses.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var lp); return rect.rect.Contains(lp);
        }
    }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        /// <summary>
        /// Does nothing here, whereas Unity runs pending layout and canvas updates.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class CanvasGroup
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
        /// <summary>
        /// Builds a new empty content on every call, whereas Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public Font font { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal; hover = other.hover; active = other.active; focused = other.focused; onNormal = other.onNormal;
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = other.border; alignment = other.alignment; fontSize = other.fontSize; font = other.font; wordWrap = other.wordWrap; richText = other.richText;
        }
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures text with the font, but here the size is estimated from character
            // counts. With fontSize 0 the size becomes 13, so a two-line text whose longer line
            // has 3 characters gives 3 × 13 × 0.55 = 21.45 wide and 2 × 13 × 1.2 = 31.2 high, plus
            // padding.
            var size = fontSize > 0 ? fontSize : 13; var lines = (content?.text ?? "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * size * 0.55f + padding.horizontal, lines.Length * size * 1.2f + padding.vertical);
        }
        public static GUIStyle none => new GUIStyle();
    }

    public class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public Font font { get; set; }
    }

    public sealed class GUILayoutOption { internal readonly string m_kind; internal readonly object m_value; internal GUILayoutOption(string kind, object value) { m_kind = kind; m_value = value; } }

    public static class GUI
    {
        static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { hideFlags = HideFlags.DontSave }); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        /// <summary>
        /// Always false, whereas Unity's GUI.Button returns true in the event where it is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) { return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { return false; }
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption("MaxWidth", maxWidth); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("ExpandWidth", expand); }
        /// <summary>
        /// Horizontal groups are not tracked, so controls are never arranged, unlike Unity, which
        /// lays out the controls placed between Begin and End.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        /// <summary>
        /// Always false, whereas Unity returns true when the button is clicked.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) { return false; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return false; }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return false; }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return false; }
        /// <summary>
        /// Returns the value unchanged, whereas Unity flips it when the toggle is clicked.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return value; }
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) { return value; }
    }
}
