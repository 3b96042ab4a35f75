/*
 * Flows child rects left to right into rows, wrapping when the next child would pass the available
 * width. A parent can leave an inset on the first line and can make every row height a whole
 * multiple of a row unit. BuildRows recomputes the rows in both SetLayoutHorizontal and
 * CalculateLayoutInputVertical, while SetLayoutVertical and GetRowRect read the stored rows, so
 * they depend on an earlier build. ManualLayoutController marks a root for rebuild, deferring the
 * mark to LateUpdate when asked during a rebuild. ManualRowBackground draws one quad per row from
 * GetRowRect and accepts raycasts only inside those rects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.ManualUI
{
    [AddComponentMenu("Layout/Manual Flow Layout Group")]
    public sealed class ManualFlowLayoutGroup : LayoutGroup
    {
        [SerializeField, Min(0f)] float _spacing = 8f;
        [SerializeField, Min(0f)] float _rowSpacing = 4f;
        [SerializeField, Min(0f)] float _minRowHeight;
        /// <summary>
        /// When set and the content's preferred width on one line is wider than the rect, the last
        /// child is forced onto a row of its own.
        /// </summary>
        [SerializeField] bool _descriptionOnNewLine;
        [SerializeField] ManualRowBackground _background;

        readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// The next four fields are set by a parent through SetFirstLine and SetRowHeightUnit; at
        /// zero, there is no inset and no row snapping.
        /// </summary>
        float _firstLineInset;
        float _firstLineHeight;
        float _rowHeightUnit;
        float _rowVerticalPadding;
        /// <summary>
        /// Snapped rows already include the vertical padding in their height, so no extra spacing
        /// is added between them.
        /// </summary>
        float RowSpacing => _rowHeightUnit > 0f ? 0f : _rowSpacing;
        public int RowCount => _rows.Count;

        // アイテム名が占める1行目の高さ
        public float FirstRowHeight => _rows.Count == 0 ? _firstLineHeight : _rows[0].height;

        public void SetFirstLine(float inset, float height)
        {
            _firstLineInset = Mathf.Max(0f, inset);
            _firstLineHeight = Mathf.Max(0f, height);
        }

        public void SetRowHeightUnit(float height, float verticalPadding)
        {
            _rowHeightUnit = Mathf.Max(0f, height);
            _rowVerticalPadding = Mathf.Max(0f, verticalPadding);
        }

        void AddRow(Row row)
        {
            // 装備UIでは「アイテム名」も「操作説明」も1単位=1行分の高さにして、行間を詰める。
            if (_rowHeightUnit > 0f)
            {
                // The padding is added and the result is rounded up to whole units: with unit 32
                // and padding 8, a height of 24 gives ceil(32/32) = 1 unit = 32, and 30 gives
                // ceil(38/32) = 2 units = 64.
                row.height = _rowHeightUnit * Mathf.Max(1, Mathf.CeilToInt((row.height + _rowVerticalPadding) / _rowHeightUnit));
            }
            _rows.Add(row);
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            float width = padding.horizontal;
            for (var i = 0; i < rectChildren.Count; i++)
            {
                // The preferred width is every child on one line with spacing between them; the
                // minimum width is just the padding.
                width += LayoutUtility.GetPreferredWidth(rectChildren[i]) + (i == 0 ? 0f : _spacing);
            }

            SetLayoutInputForAxis(padding.horizontal, width, -1, 0);
        }

        void BuildRows()
        {
            _rows.Clear();
            var availableWidth = Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);
            // The first row starts with the inset and at least the first-line height, so the
            // parent's name row is counted even if no child fits beside it.
            var current = new Row
            {
                inset = Mathf.Min(availableWidth, _firstLineInset),
                height = Mathf.Max(_minRowHeight, _firstLineHeight)
            };

            // 全体が1行に収まらない時は、最後の子を新しい行に送る。
            var forceNewLine = _descriptionOnNewLine && preferredWidth > rectTransform.rect.width;
            for (var i = 0; i < rectChildren.Count; i++)
            {
                // A child wider than the whole row is clamped to the available width, so it fills
                // one row instead of overflowing.
                var childWidth = Mathf.Min(availableWidth, LayoutUtility.GetPreferredWidth(rectChildren[i]));
                // Spacing is added only between children in the same row, never before the first
                // child of a row.
                var spacing = i > current.start ? _spacing : 0f;
                // A row breaks only if it already holds something, such as an inset or an earlier
                // child, so an over-wide child never leaves an empty row behind; the 0.01
                // tolerance absorbs float rounding.
                if ((current.inset > 0f || i > current.start) &&
                    (current.inset + current.width + spacing + childWidth > availableWidth + 0.01f ||
                     (forceNewLine && i == rectChildren.Count - 1 && i > current.start)))
                {
                    current.end = i;
                    AddRow(current);
                    // New rows start without an inset and at the minimum row height.
                    current = new Row { start = i, height = _minRowHeight };
                    spacing = 0f;
                }

                current.width += spacing + childWidth;
                current.height = Mathf.Max(current.height, LayoutUtility.GetPreferredHeight(rectChildren[i]));
            }

            current.end = rectChildren.Count;
            // The last row is kept if it has children or an inset, so with no children but an
            // inset one name-height row remains; with neither, there are no rows.
            if (current.end > current.start || current.inset > 0f)
            {
                AddRow(current);
            }
        }

        public override void SetLayoutHorizontal()
        {
            BuildRows();
            var availableWidth = Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);
            foreach (var row in _rows)
            {
                // Free space is scaled by the horizontal alignment (0 left, 0.5 center, 1 right):
                // available 400, inset 202 and width 150 centered give x = left + 202 + 24.
                var x = padding.left + row.inset + (availableWidth - row.inset - row.width) * GetAlignmentOnAxis(0);
                for (var i = row.start; i < row.end; i++)
                {
                    // This must clamp the same way as BuildRows, or children would not match the
                    // row widths used for wrapping.
                    var width = Mathf.Min(availableWidth, LayoutUtility.GetPreferredWidth(rectChildren[i]));
                    SetChildAlongAxis(rectChildren[i], 0, x, width);
                    x += width + _spacing;
                }
            }
        }

        public override void CalculateLayoutInputVertical()
        {
            BuildRows();
            float height = padding.vertical;
            foreach (var row in _rows)
            {
                height += row.height;
            }
            // Spacing is counted between rows only, so n rows add n - 1 gaps.
            height += Mathf.Max(0, _rows.Count - 1) * RowSpacing;
            SetLayoutInputForAxis(height, height, -1, 1);
        }

        public override void SetLayoutVertical()
        {
            float y = padding.top;
            foreach (var row in _rows)
            {
                for (var i = row.start; i < row.end; i++)
                {
                    var childHeight = LayoutUtility.GetPreferredHeight(rectChildren[i]);
                    // 子の高さの大小によらず行の中央に置く。
                    SetChildAlongAxis(rectChildren[i], 1, y + (row.height - childHeight) * 0.5f, childHeight);
                }
                y += row.height + RowSpacing;
            }

            if (_background)
            {
                // The background mesh is rebuilt after the rows are placed, because it reads the
                // row rects.
                _background.SetVerticesDirty();
            }
        }

        /// <summary>
        /// The index must be below RowCount. The rect is in this transform's local space, with y
        /// measured down from the top and then converted from rect.yMax.
        /// </summary>
        public Rect GetRowRect(int index)
        {
            var row = _rows[index];
            float y = padding.top;
            for (var i = 0; i < index; i++)
            {
                y += _rows[i].height + RowSpacing;
            }
            var availableWidth = Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);
            var x = padding.left + row.inset + (availableWidth - row.inset - row.width) * GetAlignmentOnAxis(0);
            return new Rect(rectTransform.rect.xMin + x, rectTransform.rect.yMax - y - row.height, row.width, row.height);
        }

        /// <summary>
        /// start is inclusive and end is exclusive, both as indices into rectChildren.
        /// </summary>
        private struct Row
        {
            public int start;
            public int end;
            public float width;
            public float height;
            public float inset;
        }
    }

    /// <summary>
    /// Marks _root for rebuild when enabled and when its own rect changes size.
    /// </summary>
    [ExecuteAlways]
    public sealed class ManualLayoutController : UIBehaviour
    {
        [SerializeField] RectTransform _root;
        bool _pending;

        protected override void OnEnable()
        {
            base.OnEnable();
            RequestLayout();
        }

        protected override void OnDisable()
        {
            // The pending flag is left set while disabled; on re-enable, OnEnable requests a
            // layout again anyway.
            _pending = true;
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            RequestLayout();
        }

        public void RequestLayout()
        {
            if (CanvasUpdateRegistry.IsRebuildingLayout())
            {
                // Unity の rebuild 中に再マークするとループするため、次の LateUpdate まで遅らせる。
                _pending = true;
                return;
            }

            // The flag is set even when the root is marked at once, so LateUpdate marks the root
            // one more time in the same frame.
            _pending = true;
            if (isActiveAndEnabled && _root)
            {
                LayoutRebuilder.MarkLayoutForRebuild(_root);
            }
        }

        void LateUpdate()
        {
            if (!_pending || !_root)
            {
                return;
            }

            _pending = false;
            LayoutRebuilder.MarkLayoutForRebuild(_root);
        }
    }

    /// <summary>
    /// レイアウトの各行の範囲に合わせて描く背景。
    /// </summary>
    public sealed class ManualRowBackground : MaskableGraphic
    {
        [SerializeField] ManualFlowLayoutGroup _layout;

        /// <summary>
        /// Raycasts hit only within the drawn row rects, not the whole graphic rect.
        /// </summary>
        public override bool Raycast(Vector2 screenPoint, Camera eventCamera)
        {
            if (!_layout || !base.Raycast(screenPoint, eventCamera) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out var localPoint))
            {
                return false;
            }

            // The point is in this graphic's local space, while the row rects are in the layout's
            // local space; both match when the two share a rect.
            for (var i = 0; i < _layout.RowCount; i++)
            {
                if (_layout.GetRowRect(i).Contains(localPoint))
                {
                    return true;
                }
            }

            return false;
        }

        protected override void OnPopulateMesh(VertexHelper helper)
        {
            // With no layout assigned, the mesh is left empty, so nothing is drawn.
            helper.Clear();
            if (!_layout)
            {
                return;
            }

            for (var i = 0; i < _layout.RowCount; i++)
            {
                var rect = _layout.GetRowRect(i);
                var start = helper.currentVertCount;
                helper.AddVert(new Vector3(rect.xMin, rect.yMin), color, Vector2.zero);
                helper.AddVert(new Vector3(rect.xMin, rect.yMax), color, Vector2.zero);
                helper.AddVert(new Vector3(rect.xMax, rect.yMax), color, Vector2.zero);
                helper.AddVert(new Vector3(rect.xMax, rect.yMin), color, Vector2.zero);
                // Two triangles per row form a quad: lower-left, upper-left and upper-right, then
                // upper-right, lower-right and lower-left.
                helper.AddTriangle(start, start + 1, start + 2);
                helper.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
