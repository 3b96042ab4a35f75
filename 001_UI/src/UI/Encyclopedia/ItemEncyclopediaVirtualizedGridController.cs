/*
 * Shows item encyclopedia entries in a scrolling grid while keeping only enough cell views for the
 * visible rows plus one overscan row above and below. The constructor reads cell size, spacing,
 * padding and column count from a GridLayoutGroup once and then disables it, so every cell is
 * positioned by hand. SetEntries sizes the content, grows or shrinks the pool and binds cells.
 * Each scroll event rebinds the pool to a new window of entries, but only when the first bound row
 * changes. Clear empties the grid but keeps it usable, while Dispose detaches the scroll listener
 * and destroys the cells.
 */
using System;
using System.Collections.Generic;
using UI.Interaction;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    public sealed class ItemEncyclopediaVirtualizedGridController : IDisposable
    {
        /// <summary>
        /// One extra row is bound above and one below the visible rows.
        /// </summary>
        private const int OverscanRows = 1;

        private readonly UIInputOwner _generationOwner;
        private readonly ScrollRect _scrollRect;
        private readonly RectTransform _viewport;
        private readonly RectTransform _content;
        private readonly GridLayoutGroup _layoutSource;
        private readonly RectTransform _templateRoot;
        private readonly List<EncyclopediaItemCellView> _pool = new();

        private Vector2 _cellSize;
        private Vector2 _spacing;
        private RectOffset _padding;
        private int _columnCount;
        private bool _isRebuildingScrollLayout;
        private bool _disposed;
        private IReadOnlyList<ItemEncyclopediaEntry> _entries = Array.Empty<ItemEncyclopediaEntry>();
        /// <summary>
        /// -1 never equals a computed row, which is always 0 or more, so it forces the next refresh
        /// to rebind.
        /// </summary>
        private int _firstBoundRow = -1;

        /// <summary>
        /// Throws on any null or destroyed argument. The layout group is disabled so it cannot
        /// override the manual cell positions, and the template is hidden.
        /// </summary>
        public ItemEncyclopediaVirtualizedGridController(
            UIInputOwner generationOwner,
            ScrollRect scrollRect,
            RectTransform viewport,
            RectTransform content,
            GridLayoutGroup layoutSource,
            RectTransform templateRoot)
        {
            _generationOwner = generationOwner ?? throw new ArgumentNullException(nameof(generationOwner));
            if (!scrollRect) throw new ArgumentNullException(nameof(scrollRect));
            _scrollRect = scrollRect;
            if (!viewport) throw new ArgumentNullException(nameof(viewport));
            _viewport = viewport;
            if (!content) throw new ArgumentNullException(nameof(content));
            _content = content;
            if (!layoutSource) throw new ArgumentNullException(nameof(layoutSource));
            _layoutSource = layoutSource;
            if (!templateRoot) throw new ArgumentNullException(nameof(templateRoot));
            _templateRoot = templateRoot;

            CaptureLayout();
            _scrollRect.onValueChanged.AddListener(HandleScrollValueChanged);
            _templateRoot.gameObject.SetActive(false);
            _layoutSource.enabled = false;
        }

        public int Count => _entries.Count;

        /// <summary>
        /// A null list becomes empty. The content height is set, the layout is forced, and the
        /// height is set again because it is never smaller than the viewport height, which the
        /// rebuild may change. The scroll is clamped to the new height, and _firstBoundRow is reset
        /// so that cells rebind even when the row is unchanged.
        /// </summary>
        public void SetEntries(IReadOnlyList<ItemEncyclopediaEntry> entries)
        {
            _entries = entries ?? Array.Empty<ItemEncyclopediaEntry>();
            UpdateContentHeight();
            RebuildScrollLayout();
            UpdateContentHeight();
            EnsurePool();
            ClampScrollPosition();
            _firstBoundRow = -1;
            RefreshVisibleCells();
        }

        /// <summary>
        /// Unbinds and destroys all cells, leaving the content at viewport height. The scroll
        /// listener stays attached, so SetEntries can be called again.
        /// </summary>
        public void Clear()
        {
            _entries = Array.Empty<ItemEncyclopediaEntry>();
            _firstBoundRow = -1;
            foreach (EncyclopediaItemCellView cell in _pool) cell.Unbind();
            ResizePool(0);
            UpdateContentHeight();
        }

        /// <summary>
        /// Repeated calls do nothing, and after disposal scroll refreshes return early.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _scrollRect.onValueChanged.RemoveListener(HandleScrollValueChanged);
            ResizePool(0);
        }

        /// <summary>
        /// For example, 50 entries, 3 visible rows and 4 columns give (3 + 2) × 4 = 20 cells, while
        /// 7 entries give 7. Zero or negative entries give 0, and non-positive rows or columns
        /// count as 1.
        /// </summary>
        public static int CalculateRequiredPoolCount(int entryCount, int visibleRows, int columnCount)
        {
            if (entryCount <= 0) return 0;
            int materialized = (Mathf.Max(1, visibleRows) + OverscanRows * 2) * Mathf.Max(1, columnCount);
            return Mathf.Min(entryCount, materialized);
        }

        /// <summary>
        /// Padding is copied into a new RectOffset. Only a fixed column count constraint yields
        /// more than one column. The content is anchored to the top edge with a top-left pivot, so
        /// anchoredPosition.y is the scroll distance down from the top.
        /// </summary>
        private void CaptureLayout()
        {
            _cellSize = _layoutSource.cellSize;
            _spacing = _layoutSource.spacing;
            _padding = new RectOffset(
                _layoutSource.padding.left,
                _layoutSource.padding.right,
                _layoutSource.padding.top,
                _layoutSource.padding.bottom);
            _columnCount = _layoutSource.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? Mathf.Max(1, _layoutSource.constraintCount)
                : 1;

            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0f, 1f);
        }

        /// <summary>
        /// The row pitch is at least 1 so that the division cannot blow up. For example, a 500 px
        /// viewport with 120 px cells and 10 px spacing gives a pitch of 130 and ceil(3.85) = 4
        /// visible rows.
        /// </summary>
        private void EnsurePool()
        {
            float rowPitch = Mathf.Max(1f, _cellSize.y + _spacing.y);
            int visibleRows = Mathf.Max(1, Mathf.CeilToInt(_viewport.rect.height / rowPitch));
            int requiredCount = CalculateRequiredPoolCount(_entries.Count, visibleRows, _columnCount);
            while (_pool.Count < requiredCount) _pool.Add(CreateCell());
            ResizePool(requiredCount);
        }

        /// <summary>
        /// The cell is anchored and pivoted at the top left, matching PositionCell. The view may
        /// sit on a child. If it is missing, the new instance is destroyed before the exception is
        /// thrown.
        /// </summary>
        private EncyclopediaItemCellView CreateCell()
        {
            RectTransform cell = UIInputFactory.Create(_generationOwner, _templateRoot, _content, false);
            cell.name = "EncyclopediaItemCell";
            cell.anchorMin = new Vector2(0f, 1f);
            cell.anchorMax = new Vector2(0f, 1f);
            cell.pivot = new Vector2(0f, 1f);
            cell.sizeDelta = _cellSize;
            EncyclopediaItemCellView view = cell.GetComponentInChildren<EncyclopediaItemCellView>(true);
            if (!view)
            {
                DestroyRuntime(cell.gameObject);
                throw new InvalidOperationException("ItemPriceTreeView template is missing EncyclopediaItemCellView.");
            }

            view.Unbind();
            return view;
        }

        /// <summary>
        /// Cells are removed from the end. An entry already destroyed by Unity is only dropped from
        /// the list.
        /// </summary>
        private void ResizePool(int requiredCount)
        {
            while (_pool.Count > requiredCount)
            {
                int index = _pool.Count - 1;
                EncyclopediaItemCellView cell = _pool[index];
                _pool.RemoveAt(index);
                if (cell)
                {
                    RectTransform root = cell.Root;
                    cell.Unbind();
                    if (root) DestroyRuntime(root.gameObject);
                }
            }
        }

        /// <summary>
        /// Scroll events raised by the forced layout rebuild are ignored.
        /// </summary>
        private void HandleScrollValueChanged(Vector2 _)
        {
            if (_isRebuildingScrollLayout) return;
            RefreshVisibleCells();
        }

        /// <summary>
        /// The flag is cleared in finally so that an exception cannot leave scroll events
        /// suppressed.
        /// </summary>
        private void RebuildScrollLayout()
        {
            _isRebuildingScrollLayout = true;
            try
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_scrollRect.transform);
            }
            finally
            {
                _isRebuildingScrollLayout = false;
            }
        }

        /// <summary>
        /// For example, with a pitch of 130, 4 columns and a scroll of 400, the first visible row
        /// is floor(3.07) = 3, the first bound row is 2, and pool cells 0, 1 and so on bind entries
        /// 8, 9 and so on. A negative scroll is treated as row 0. Cells past the last entry are
        /// unbound but not moved.
        /// </summary>
        private void RefreshVisibleCells()
        {
            if (_disposed) return;
            EnsurePool();
            float rowPitch = Mathf.Max(1f, _cellSize.y + _spacing.y);
            int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / rowPitch));
            int firstBoundRow = Mathf.Max(0, firstVisibleRow - OverscanRows);
            if (firstBoundRow == _firstBoundRow) return;

            _firstBoundRow = firstBoundRow;
            int firstBoundIndex = firstBoundRow * _columnCount;
            for (int offset = 0; offset < _pool.Count; offset++)
            {
                int entryIndex = firstBoundIndex + offset;
                EncyclopediaItemCellView cell = _pool[offset];
                if (entryIndex >= _entries.Count)
                {
                    cell.Unbind();
                    continue;
                }

                PositionCell(cell.Root, entryIndex);
                cell.Bind(_entries[entryIndex]);
            }
        }

        /// <summary>
        /// The block of columns is centred inside the padded content width. For example, with a
        /// width of 600, padding of 10 on each side, 120 px cells, 10 px spacing and 4 columns, the
        /// block is 510 wide, the inset is 10 + 35 = 45, and index 5 (row 1, column 1) lands at x =
        /// 175, y = -top - 130.
        /// </summary>
        private void PositionCell(RectTransform rect, int index)
        {
            int row = index / _columnCount;
            int column = index % _columnCount;
            float contentWidth = _cellSize.x * _columnCount + _spacing.x * (_columnCount - 1);
            float viewportWidth = Mathf.Max(0f, _content.rect.width - _padding.left - _padding.right);
            float leadingInset = _padding.left + Mathf.Max(0f, (viewportWidth - contentWidth) * 0.5f);
            float x = leadingInset + column * (_cellSize.x + _spacing.x);
            float y = -_padding.top - row * (_cellSize.y + _spacing.y);
            rect.anchoredPosition = new Vector2(x, y);
        }

        /// <summary>
        /// For example, 10 entries in 4 columns make 3 rows, giving a height of top + bottom + 360
        /// + 20. With no entries the height is the viewport height, and it is never smaller than
        /// that.
        /// </summary>
        private void UpdateContentHeight()
        {
            int rowCount = Mathf.CeilToInt((float)_entries.Count / _columnCount);
            float requiredHeight = rowCount <= 0
                ? _viewport.rect.height
                : _padding.top + _padding.bottom + rowCount * _cellSize.y + Mathf.Max(0, rowCount - 1) * _spacing.y;
            Vector2 size = _content.sizeDelta;
            size.y = Mathf.Max(_viewport.rect.height, requiredHeight);
            _content.sizeDelta = size;
        }

        /// <summary>
        /// Keeps the scroll between the top and the last full viewport of content, which matters
        /// after the entries shrink.
        /// </summary>
        private void ClampScrollPosition()
        {
            float maximum = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
            Vector2 position = _content.anchoredPosition;
            position.y = Mathf.Clamp(position.y, 0f, maximum);
            _content.anchoredPosition = position;
        }

        /// <summary>
        /// DestroyImmediate is used outside play mode, where Unity does not allow Destroy.
        /// </summary>
        private static void DestroyRuntime(GameObject instance)
        {
            if (!instance) return;
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(instance);
            else UnityEngine.Object.DestroyImmediate(instance);
        }
    }
}
