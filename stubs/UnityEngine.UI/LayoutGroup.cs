// Stand-in for Unity's UI package (uGUI): layout groups, LayoutElement and ContentSizeFitter (sizes and child placement).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // Internal: what LayoutUtility asks of a component that reports layout sizes.
    internal interface ILayoutSizeSource
    {
        /// <summary>
        /// Unity's counterpart is the public ILayoutElement interface, which its LayoutGroup and
        /// LayoutElement implement.
        /// </summary>
        int layoutPriority { get; }
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
    }

    // Internal: a component that places rects during a rebuild.
    internal interface ILayoutPlacer
    {
        /// <summary>
        /// Unity puts these two methods in ILayoutController, which ILayoutGroup and
        /// ILayoutSelfController extend.
        /// </summary>
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutSizeSource, ILayoutPlacer
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        [SerializeField] private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [System.NonSerialized] private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
        [System.NonSerialized] private Vector2 m_TotalMinSize, m_TotalPreferredSize, m_TotalFlexibleSize;

        public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
        public TextAnchor childAlignment { get => m_ChildAlignment; set { if (m_ChildAlignment == value) return; m_ChildAlignment = value; SetDirty(); } }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        float ILayoutSizeSource.minWidth => m_TotalMinSize.x;
        public virtual float preferredWidth => m_TotalPreferredSize.x;
        float ILayoutSizeSource.flexibleWidth => m_TotalFlexibleSize.x;
        float ILayoutSizeSource.minHeight => m_TotalMinSize.y;
        public virtual float preferredHeight => m_TotalPreferredSize.y;
        float ILayoutSizeSource.flexibleHeight => m_TotalFlexibleSize.y;
        int ILayoutSizeSource.layoutPriority => 0;

        // Collects the active child rects that take part in layout.
        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            var rt = rectTransform;
            if (rt == null) return;
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is not RectTransform child || !child.gameObject.activeInHierarchy) continue;
                bool ignore = false;
                foreach (var element in child.GetComponents<LayoutElement>())
                    if (element.isActiveAndEnabled && element.ignoreLayout) { ignore = true; break; }
                if (!ignore) m_RectChildren.Add(child);
            }
        }

        public abstract void CalculateLayoutInputVertical();
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0) { m_TotalMinSize.x = totalMin; m_TotalPreferredSize.x = totalPreferred; m_TotalFlexibleSize.x = totalFlexible; }
            else { m_TotalMinSize.y = totalMin; m_TotalPreferredSize.y = totalPreferred; m_TotalFlexibleSize.y = totalFlexible; }
        }

        internal float GetTotalMinSize(int axis) => axis == 0 ? m_TotalMinSize.x : m_TotalMinSize.y;
        internal float GetTotalPreferredSize(int axis) => axis == 0 ? m_TotalPreferredSize.x : m_TotalPreferredSize.y;
        internal float GetTotalFlexibleSize(int axis) => axis == 0 ? m_TotalFlexibleSize.x : m_TotalFlexibleSize.y;

        // 0 = left/top, 0.5 = centre, 1 = right/bottom, from childAlignment.
        protected float GetAlignmentOnAxis(int axis)
        {
            int a = (int)m_ChildAlignment;
            return axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
        }

        internal float GetStartOffset(int axis, float requiredSpaceWithoutPadding)
        {
            float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
            var r = rectTransform.rect;
            float available = axis == 0 ? r.width : r.height;
            return (axis == 0 ? padding.left : padding.top) + (available - required) * GetAlignmentOnAxis(axis);
        }

        // Places a child from the parent's left (axis 0) or top (axis 1) edge, with the given size.
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            // Only the anchors on this axis are moved. Unity sets both anchorMin and anchorMax to
            // (0, 1) on every call.
            if (axis == 0)
            {
                rect.anchorMin = new Vector2(0f, rect.anchorMin.y);
                rect.anchorMax = new Vector2(0f, rect.anchorMax.y);
                rect.sizeDelta = new Vector2(size, rect.sizeDelta.y);
                rect.anchoredPosition = new Vector2(pos + size * rect.pivot.x, rect.anchoredPosition.y);
            }
            else
            {
                rect.anchorMin = new Vector2(rect.anchorMin.x, 1f);
                rect.anchorMax = new Vector2(rect.anchorMax.x, 1f);
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, size);
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -pos - size * (1f - rect.pivot.y));
            }
        }

        internal void SetChildPositionAlongAxis(RectTransform rect, int axis, float pos)
        {
            var size = axis == 0 ? rect.sizeDelta.x : rect.sizeDelta.y;
            SetChildAlongAxis(rect, axis, pos, size);
        }

        protected void SetDirty()
        {
            if (!IsActive()) return;
            var rt = rectTransform;
            if (rt != null) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnDisable() { var rt = rectTransform; if (rt != null) LayoutRebuilder.MarkLayoutForRebuild(rt); base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetDirty(); }
        private void OnTransformChildrenChanged() => SetDirty();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing;
        [SerializeField] private bool m_ChildForceExpandWidth = true;
        [SerializeField] private bool m_ChildForceExpandHeight = true;
        [SerializeField] private bool m_ChildControlWidth = true;
        [SerializeField] private bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set { m_ChildForceExpandWidth = value; SetDirty(); } }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set { m_ChildForceExpandHeight = value; SetDirty(); } }
        public bool childControlWidth { get => m_ChildControlWidth; set { m_ChildControlWidth = value; SetDirty(); } }
        public bool childControlHeight { get => m_ChildControlHeight; set { m_ChildControlHeight = value; SetDirty(); } }

        /// <summary>
        /// Unity also scales a child's sizes when childScaleWidth or childScaleHeight is set. This
        /// stub has neither option, nor reverseArrangement, and always uses unscaled sizes.
        /// </summary>
        private void ChildSizes(RectTransform child, int axis, bool control, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (control)
            {
                min = axis == 0 ? LayoutUtility.GetMinWidth(child) : LayoutUtility.GetMinHeight(child);
                preferred = axis == 0 ? LayoutUtility.GetPreferredWidth(child) : LayoutUtility.GetPreferredHeight(child);
                flexible = axis == 0 ? LayoutUtility.GetFlexibleWidth(child) : LayoutUtility.GetFlexibleHeight(child);
            }
            else
            {
                min = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
                preferred = min;
                flexible = 0f;
            }
            if (forceExpand) flexible = Mathf.Max(flexible, 1f);
        }

        // Sums (along the main axis) or takes the largest (across it) of the children's sizes.
        internal void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool forceExpand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
            bool across = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, control, forceExpand, out var min, out var preferred, out var flexible);
                if (across)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }
            if (!across && rectChildren.Count > 0)
            {
                totalMin -= m_Spacing;
                totalPreferred -= m_Spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        internal void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            var r = rectTransform.rect;
            float size = axis == 0 ? r.width : r.height;
            bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool forceExpand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            bool across = isVertical ^ (axis == 1);
            if (across)
            {
                float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
                foreach (var child in rectChildren)
                {
                    ChildSizes(child, axis, control, forceExpand, out var min, out var preferred, out var flexible);
                    float required = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (control) SetChildAlongAxis(child, axis, start, required);
                    else
                    {
                        float own = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
                        SetChildPositionAlongAxis(child, axis, start + (required - own) * alignment);
                    }
                }
                return;
            }
            float pos = axis == 0 ? padding.left : padding.top;
            float flexibleMultiplier = 0f;
            float totalMin = GetTotalMinSize(axis), totalPreferred = GetTotalPreferredSize(axis), totalFlexible = GetTotalFlexibleSize(axis);
            float surplus = size - totalPreferred;
            if (surplus > 0f)
            {
                if (totalFlexible == 0f) pos = GetStartOffset(axis, totalPreferred - (axis == 0 ? padding.horizontal : padding.vertical));
                else flexibleMultiplier = surplus / totalFlexible;
            }
            float minMaxLerp = totalMin != totalPreferred ? Mathf.Clamp01((size - totalMin) / (totalPreferred - totalMin)) : 0f;
            foreach (var child in rectChildren)
            {
                ChildSizes(child, axis, control, forceExpand, out var min, out var preferred, out var flexible);
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * flexibleMultiplier;
                if (control) SetChildAlongAxis(child, axis, pos, childSize);
                else
                {
                    float own = axis == 0 ? child.sizeDelta.x : child.sizeDelta.y;
                    SetChildPositionAlongAxis(child, axis, pos + (childSize - own) * alignment);
                }
                pos += childSize + m_Spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, false); }
        public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, false); }
        public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, false); }
        public override void SetLayoutVertical() { SetChildrenAlongAxis(1, false); }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() { CalcAlongAxis(1, true); }
        public override void SetLayoutHorizontal() { SetChildrenAlongAxis(0, true); }
        public override void SetLayoutVertical() { SetChildrenAlongAxis(1, true); }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Only the first member of Unity's Corner and Axis enums exists, and SetCellsAlongAxis
        /// ignores startCorner and startAxis. Unity can start the grid from any corner and fill it
        /// by column.
        /// </summary>
        public enum Corner { UpperLeft = 0 }
        public enum Axis { Horizontal = 0 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] private Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] private Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] private Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Spacing = Vector2.zero;
        [SerializeField] private Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] private int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set { m_StartCorner = value; SetDirty(); } }
        public Axis startAxis { get => m_StartAxis; set { m_StartAxis = value; SetDirty(); } }
        public Vector2 cellSize { get => m_CellSize; set { m_CellSize = value; SetDirty(); } }
        public Vector2 spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
        public Constraint constraint { get => m_Constraint; set { m_Constraint = value; SetDirty(); } }
        public int constraintCount { get => m_ConstraintCount; set { m_ConstraintCount = Mathf.Max(1, value); SetDirty(); } }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int n = rectChildren.Count;
            int minColumns, preferredColumns;
            if (m_Constraint == Constraint.FixedColumnCount) minColumns = preferredColumns = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) minColumns = preferredColumns = Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            else { minColumns = 1; preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(n)); }
            SetLayoutInputForAxis(
                padding.horizontal + (m_CellSize.x + m_Spacing.x) * minColumns - m_Spacing.x,
                padding.horizontal + (m_CellSize.x + m_Spacing.x) * preferredColumns - m_Spacing.x, -1f, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int n = rectChildren.Count;
            int rows;
            if (m_Constraint == Constraint.FixedColumnCount) rows = Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            else if (m_Constraint == Constraint.FixedRowCount) rows = m_ConstraintCount;
            else rows = Mathf.CeilToInt(n / (float)ColumnsThatFit() - 0.001f);
            float height = padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            SetLayoutInputForAxis(height, height, -1f, 1);
        }

        private int ColumnsThatFit()
        {
            float width = rectTransform.rect.width;
            return Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + m_Spacing.x + 0.001f) / (m_CellSize.x + m_Spacing.x)));
        }

        public override void SetLayoutHorizontal() => SetCellsAlongAxis(0);
        public override void SetLayoutVertical() => SetCellsAlongAxis(1);

        // Axis 0 sizes every cell; axis 1 places them row by row from the upper left.
        private void SetCellsAlongAxis(int axis)
        {
            int n = rectChildren.Count;
            if (axis == 0)
            {
                foreach (var child in rectChildren)
                {
                    child.anchorMin = Vector2.up;
                    child.anchorMax = Vector2.up;
                    child.sizeDelta = m_CellSize;
                }
                return;
            }
            if (n == 0) return;
            int columns;
            if (m_Constraint == Constraint.FixedColumnCount) columns = m_ConstraintCount;
            else if (m_Constraint == Constraint.FixedRowCount) columns = Mathf.CeilToInt(n / (float)m_ConstraintCount - 0.001f);
            else columns = ColumnsThatFit();
            columns = Mathf.Clamp(columns, 1, n);
            int rows = Mathf.CeilToInt(n / (float)columns);
            float startX = GetStartOffset(0, columns * m_CellSize.x + (columns - 1) * m_Spacing.x);
            float startY = GetStartOffset(1, rows * m_CellSize.y + (rows - 1) * m_Spacing.y);
            for (int i = 0; i < n; i++)
            {
                int x = i % columns, y = i / columns;
                SetChildAlongAxis(rectChildren[i], 0, startX + (m_CellSize.x + m_Spacing.x) * x, m_CellSize.x);
                SetChildAlongAxis(rectChildren[i], 1, startY + (m_CellSize.y + m_Spacing.y) * y, m_CellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutSizeSource
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
        public float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
        public float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }

        int ILayoutSizeSource.layoutPriority => 1;
        float ILayoutSizeSource.minWidth => m_MinWidth;
        float ILayoutSizeSource.flexibleWidth => m_FlexibleWidth;
        float ILayoutSizeSource.minHeight => m_MinHeight;
        float ILayoutSizeSource.flexibleHeight => m_FlexibleHeight;
        void ILayoutSizeSource.CalculateLayoutInputHorizontal() { }
        void ILayoutSizeSource.CalculateLayoutInputVertical() { }

        /// <summary>
        /// Here only the setters call this. Unity's LayoutElement also marks the layout dirty on
        /// enable, on disable and when the parent changes.
        /// </summary>
        private void SetDirty()
        {
            if (IsActive() && transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutPlacer
    {
        /// <summary>
        /// Unity's MinSize (1) is missing, so only unconstrained and preferred fitting exist.
        /// </summary>
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        [SerializeField] private FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] private FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit { get => m_HorizontalFit; set { m_HorizontalFit = value; SetDirty(); } }
        public FitMode verticalFit { get => m_VerticalFit; set { m_VerticalFit = value; SetDirty(); } }

        void ILayoutPlacer.SetLayoutHorizontal()
        {
            if (m_HorizontalFit == FitMode.PreferredSize && transform is RectTransform rt)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, LayoutUtility.GetPreferredWidth(rt));
        }

        void ILayoutPlacer.SetLayoutVertical()
        {
            if (m_VerticalFit == FitMode.PreferredSize && transform is RectTransform rt)
                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, LayoutUtility.GetPreferredHeight(rt));
        }

        private void SetDirty()
        {
            if (IsActive() && transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt);
        }

        /// <summary>
        /// Unity's ContentSizeFitter also marks the layout for rebuild on disable and when its rect
        /// size changes. Here only enabling the component and the two setters do that.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
    }
}
