// Stand-in for Unity's UI layout (UnityEngine.UI): layout groups, LayoutElement, ContentSizeFitter, LayoutRebuilder,
// LayoutUtility. Settings are held; preferred sizes are summed plainly from the children; nothing is moved.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    // What a layout reads off a component (Text, TMP_Text, LayoutElement, the groups).
    public interface ILayoutElement
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class LayoutGroup : ILayoutElement
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        protected RectTransform rectTransform => transform as RectTransform;
        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (Transform t in transform)
            {
                var le = t.GetComponent<LayoutElement>();
                if (t is RectTransform rt && t.gameObject.activeInHierarchy && !(le && le.enabled && le.ignoreLayout)) list.Add(rt);
            }
            return list;
        }
        public abstract float preferredWidth { get; }
        public abstract float preferredHeight { get; }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        // Along the axis the children add up with spacing between them; across it the largest counts.
        protected float Size(int axis, bool along)
        {
            var kids = Children();
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            float total = 0f;
            foreach (var k in kids)
            {
                float s = control ? LayoutUtility.GetPreferredSize(k, axis) : (axis == 0 ? k.rect.width : k.rect.height);
                total = along ? total + s : Mathf.Max(total, s);
            }
            if (along && kids.Count > 1) total += m_Spacing * (kids.Count - 1);
            return total + (axis == 0 ? m_Padding.left + m_Padding.right : m_Padding.top + m_Padding.bottom);
        }
    }

    public partial class HorizontalLayoutGroup
    {
        public override float preferredWidth => Size(0, true);
        public override float preferredHeight => Size(1, false);
    }

    public partial class VerticalLayoutGroup
    {
        public override float preferredWidth => Size(0, false);
        public override float preferredHeight => Size(1, true);
    }

    public partial class GridLayoutGroup
    {
        [SerializeField] Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] Vector2 m_Spacing;
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        int Columns()
        {
            float inner = (rectTransform != null ? rectTransform.rect.width : 0f) - m_Padding.left - m_Padding.right;
            return Mathf.Max(1, Mathf.FloorToInt((inner + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }
        public override float preferredWidth
        {
            get { int n = Children().Count; return m_Padding.left + m_Padding.right + n * m_CellSize.x + Mathf.Max(0, n - 1) * m_Spacing.x; }
        }
        public override float preferredHeight
        {
            get
            {
                int n = Children().Count, rows = n == 0 ? 0 : (n + Columns() - 1) / Columns();
                return m_Padding.top + m_Padding.bottom + rows * m_CellSize.y + Mathf.Max(0, rows - 1) * m_Spacing.y;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : ILayoutElement
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1;
        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] FitMode m_VerticalFit;
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This stub has an empty body. In Unity this call recalculates and applies the layout of
        /// layoutRoot and its children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    // A LayoutElement's own values (when set, >= 0) win; otherwise the largest of the other layout components.
    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) { return GetPreferredSize(rect, 1); }
        internal static float GetPreferredSize(RectTransform rect, int axis)
        {
            if (rect == null) return 0f;
            float best = 0f, min = 0f;
            foreach (var c in rect.GetComponents<ILayoutElement>())
            {
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                if (c is LayoutElement le)
                {
                    if (le.ignoreLayout) continue;
                    float own = axis == 0 ? le.preferredWidth : le.preferredHeight;
                    min = axis == 0 ? le.minWidth : le.minHeight;
                    if (own >= 0f) return Mathf.Max(own, min);
                    continue;
                }
                best = Mathf.Max(best, axis == 0 ? c.preferredWidth : c.preferredHeight);
            }
            return Mathf.Max(best, min);
        }
    }
}
