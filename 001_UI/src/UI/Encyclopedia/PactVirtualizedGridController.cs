/*
 * Virtualizes a grid of pact cells inside a ScrollRect. A pool sized to the visible rows plus
 * overscan is reused: slot k is bound to entry firstBoundRow × columns + k, and is rebound when
 * scrolling changes the first bound row. Cell size, spacing, padding and column count are read
 * once from a GridLayoutGroup, which is then disabled; PositionCell places cells by hand, and the
 * content height is set to fit all rows. SetEntries replaces the list and the snapshot factory and
 * picks a selection. FocusIndex scrolls the target into view, rebinds and selects its button.
 * Cells report selection, activation and arrow moves back through handlers; a left or right move
 * past the row edge passes focus to the patron filter.
 */
using System;
using System.Collections.Generic;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Keeps a bounded pool of PactImageBase cells and binds them to the filtered entry list.
    /// Generated views are deliberately disabled templates; clones are the Unity objects that receive EventSystem input.
    /// </summary>
    public sealed class PactVirtualizedGridController : IDisposable
    {
        /// <summary>
        /// Passed to UIInputFactory for every clone and to each cell's button.
        /// </summary>
        private readonly UIInputOwner _generationOwner;

        /// <summary>
        /// One extra row is bound above and one below the visible rows.
        /// </summary>
        private const int OverscanRows = 1;

        private readonly ScrollRect _scrollRect;
        private readonly RectTransform _viewport;
        private readonly RectTransform _content;
        private readonly GridLayoutGroup _layoutSource;
        private readonly PactThumbnailComponents _thumbnailTemplate;
        private readonly PactTextComponents _pactTextTemplate;
        private readonly Action<int> _activate;
        private readonly Action _focusPatronFilter;
        private readonly Action<Pact.PactInfoReference?, Vector2> _linkHoverChanged;
        private readonly Action<string, string> _pactLinkActivated;
        private readonly List<EncyclopediaPactCell> _pool = new();

        /// <summary>
        /// Empty by default, so Count, GetPactID and SelectedPactID work before SetEntries.
        /// </summary>
        private IReadOnlyList<PactEncyclopediaEntry> _entries = Array.Empty<PactEncyclopediaEntry>();
        /// <summary>
        /// Maps a pact ID to its snapshot; a null result leaves that slot unbound.
        /// </summary>
        private Func<string, Pact.PactDisplaySnapshot> _snapshotFactory;
        private Vector2 _cellSize;
        private Vector2 _spacing;
        private RectOffset _padding;
        private int _columnCount;
        /// <summary>
        /// -1 never equals a computed row, so the next refresh always rebinds.
        /// </summary>
        private int _firstBoundRow = -1;
        private int _selectedIndex = -1;
        private bool _disposed;

        public PactVirtualizedGridController(
            UIInputOwner generationOwner,
            ScrollRect scrollRect,
            RectTransform viewport,
            RectTransform content,
            GridLayoutGroup layoutSource,
            PactThumbnailComponents thumbnailTemplate,
            PactTextComponents pactTextTemplate,
            Action<int> activate,
            Action focusPatronFilter,
            Action<Pact.PactInfoReference?, Vector2> linkHoverChanged,
            Action<string, string> pactLinkActivated)
        {
            // Unity objects are checked through their bool conversion, so destroyed objects are
            // rejected as well as null. The callbacks are not checked.
            _generationOwner = generationOwner ?? throw new ArgumentNullException(nameof(generationOwner));
            if (!scrollRect)
                throw new ArgumentNullException(nameof(scrollRect));
            _scrollRect = scrollRect;
            if (!viewport)
                throw new ArgumentNullException(nameof(viewport));
            _viewport = viewport;
            if (!content)
                throw new ArgumentNullException(nameof(content));
            _content = content;
            if (!layoutSource)
                throw new ArgumentNullException(nameof(layoutSource));
            _layoutSource = layoutSource;
            if (!thumbnailTemplate)
                throw new ArgumentNullException(nameof(thumbnailTemplate));
            _thumbnailTemplate = thumbnailTemplate;
            if (!pactTextTemplate)
                throw new ArgumentNullException(nameof(pactTextTemplate));
            _pactTextTemplate = pactTextTemplate;
            _activate = activate;
            _focusPatronFilter = focusPatronFilter;
            _linkHoverChanged = linkHoverChanged;
            _pactLinkActivated = pactLinkActivated;
            // Layout is read before the layout group is disabled below.
            CaptureLayout();

            _scrollRect.onValueChanged.AddListener(HandleScrollValueChanged);
            // Because the template is inactive, each clone is activated explicitly in CreateCell.
            _thumbnailTemplate.gameObject.SetActive(false);
            // Disabled so the layout group cannot move the cells placed by PositionCell.
            _layoutSource.enabled = false;
        }

        public int Count => _entries.Count;
        public int SelectedIndex => _selectedIndex;
        public string SelectedPactID =>
            _selectedIndex >= 0 && _selectedIndex < _entries.Count ? _entries[_selectedIndex].PactID : null;

        public string GetPactID(int index)
        {
            return index >= 0 && index < _entries.Count ? _entries[index].PactID : null;
        }

        public void SetEntries(
            IReadOnlyList<PactEncyclopediaEntry> entries,
            Func<string, Pact.PactDisplaySnapshot> snapshotFactory,
            string preferredSelectionID = null)
        {
            // A null list is treated as empty; a null factory throws.
            _entries = entries ?? Array.Empty<PactEncyclopediaEntry>();
            _snapshotFactory = snapshotFactory ?? throw new ArgumentNullException(nameof(snapshotFactory));
            // A missing or blank preferred ID gives -1, which falls back to the first entry when
            // the list is not empty.
            _selectedIndex = IndexOf(preferredSelectionID);
            if (_selectedIndex < 0 && _entries.Count > 0)
                _selectedIndex = 0; // Pact uses virtualized content, so first focus follows the same selectable lifecycle.

            EnsurePool();
            UpdateContentHeight();
            // Reset so the non-forced refresh below still rebinds every slot for the new list.
            _firstBoundRow = -1;
            RefreshVisibleCells(force: false);
        }

        public bool TryFocusByID(string pactID)
        {
            var index = IndexOf(pactID);
            // False when the ID is absent or no active pool cell ended up showing it.
            return index >= 0 && FocusIndex(index);
        }

        public bool FocusFirst() => FocusIndex(0);

        public bool FocusIndex(int index)
        {
            if (index < 0 || index >= _entries.Count)
                return false;

            _selectedIndex = index;
            EnsureIndexVisible(index);
            // Forced, because the selection flag changed even if the first bound row did not.
            RefreshVisibleCells(true);

            var cell = FindBoundCell(index);
            if (cell?.Button)
                cell.Button.Select();
            // Null when the snapshot factory returned null for that entry, because the cell then
            // stays unbound.
            return cell != null;
        }

        public void RestoreScroll(float anchoredY)
        {
            var content = _content.anchoredPosition;
            // Negative offsets are clamped to 0; there is no upper clamp here.
            content.y = Mathf.Max(0, anchoredY);
            _content.anchoredPosition = content;
            RefreshVisibleCells(true);
        }

        public float CaptureScroll() => Mathf.Max(0, _content.anchoredPosition.y);

        public void Clear()
        {
            _entries = Array.Empty<PactEncyclopediaEntry>();
            _selectedIndex = -1;
            _firstBoundRow = -1;
            foreach (var cell in _pool)
                cell.Unbind();
            ResizePool(0);
            UpdateContentHeight();
        }

        public void Dispose()
        {
            // Safe to call twice; later refreshes return early once disposed.
            if (_disposed)
                return;
            _disposed = true;
            _scrollRect.onValueChanged.RemoveListener(HandleScrollValueChanged);
            ResizePool(0);
        }

        private void CaptureLayout()
        {
            _cellSize = _layoutSource.cellSize;
            _spacing = _layoutSource.spacing;
            // A separate RectOffset, so later edits to the layout group's padding do not move
            // cells.
            _padding = new RectOffset(
                _layoutSource.padding.left, _layoutSource.padding.right,
                _layoutSource.padding.top, _layoutSource.padding.bottom);
            // Only FixedColumnCount gives several columns (at least 1); any other constraint is
            // treated as a single column.
            _columnCount = _layoutSource.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? Mathf.Max(1, _layoutSource.constraintCount) : 1;
            // Content is anchored to the top and stretched in width, so anchoredPosition.y is the
            // scroll offset downward.
            _content.anchorMin = new Vector2(0, 1);
            _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(0, 1);
        }

        private void EnsurePool()
        {
            // Clamped to at least 1 so the division below cannot be by zero.
            var rowHeight = Mathf.Max(1, _cellSize.y + _spacing.y);
            // Example: viewport 500, cell 100, spacing 20 gives a row height of 120; 500/120 =
            // 4.17, rounded up to 5 rows.
            var visibleRows = Mathf.Max(1, Mathf.CeilToInt(_viewport.rect.height / rowHeight));
            var required = CalculateRequiredPoolCount(_entries.Count, visibleRows, _columnCount);
            while (_pool.Count < required)
                _pool.Add(CreateCell());
            ResizePool(required);
        }

        /// <summary>
        /// Includes one overscan row above and below, then clamps to the actual entry count and never exceeds it.
        /// </summary>
        public static int CalculateRequiredPoolCount(int entryCount, int visibleRows, int columnCount)
        {
            // Example: 50 entries, 5 visible rows, 4 columns gives (5 + 2) × 4 = 28 slots; with 10
            // entries the count is clamped to 10.
            if (entryCount <= 0) return 0;
            var maximumRows = Math.Max(1, visibleRows) + OverscanRows * 2;
            var requested = maximumRows * Math.Max(1, columnCount);
            return Math.Min(entryCount, requested);
        }

        private void ResizePool(int requiredCount)
        {
            // Trims from the end; each removed cell is unbound before its GameObject is destroyed.
            while (_pool.Count > requiredCount)
            {
                var lastIndex = _pool.Count - 1;
                var cell = _pool[lastIndex];
                _pool.RemoveAt(lastIndex);
                if (cell)
                {
                    cell.Unbind();
                    if (Application.isPlaying)
                        UnityEngine.Object.Destroy(cell.gameObject);
                    else
                        UnityEngine.Object.DestroyImmediate(cell.gameObject);
                }
            }
        }

        private EncyclopediaPactCell CreateCell()
        {
            // Built in code: a transparent Image is the button's raycast target, and the thumbnail
            // and text clones sit under it.
            var root = new GameObject(
                "PactCell",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UIOperationButton),
                typeof(EncyclopediaPactCell));
            root.layer = _content.gameObject.layer;
            root.SetActive(false);
            var rect = (RectTransform)root.transform;
            rect.SetParent(_content, false);
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = _cellSize;

            var graphic = root.GetComponent<Image>();
            graphic.color = Color.clear;
            graphic.raycastTarget = true;
            // This is the UIOperationButton added above, cast back to that type when it is
            // initialized at the end.
            var button = root.GetComponent<Button>();
            button.targetGraphic = graphic;

            // The thumbnail clone is stretched to fill the whole cell.
            var thumbnail = UIInputFactory.Create(_generationOwner, _thumbnailTemplate, rect, false);
            var thumbnailRect = (RectTransform)thumbnail.transform;
            thumbnailRect.anchorMin = Vector2.zero;
            thumbnailRect.anchorMax = Vector2.one;
            thumbnailRect.pivot = new Vector2(0.5f, 0.5f);
            thumbnailRect.anchoredPosition = Vector2.zero;
            thumbnailRect.sizeDelta = Vector2.zero;
            // Clones of the deactivated template start inactive, so they are switched on here.
            thumbnail.gameObject.SetActive(true);
            var text = UIInputFactory.Create(_generationOwner, _pactTextTemplate, rect, false);
            thumbnail.AttachPactText(text);
            // Same external-host interaction context as the expanded view.
            text.ConfigureInteraction(PactDescriptionInteractionContext.ForExternalHost());

            var cell = root.GetComponent<EncyclopediaPactCell>();
            cell.Initialize(
                button,
                thumbnail,
                text,
                HandleCellSelected,
                HandleCellActivated,
                HandleCellMove,
                _linkHoverChanged,
                _pactLinkActivated);
            ((UIOperationButton)button).InitializeGenerated(_generationOwner, cell);
            return cell;
        }

        /// <summary>
        /// Not forced, so scrolling rebinds only when the first bound row changes.
        /// </summary>
        private void HandleScrollValueChanged(Vector2 _) => RefreshVisibleCells();

        private void RefreshVisibleCells(bool force = false)
        {
            if (_disposed)
                return;
            EnsurePool();
            var rowHeight = Mathf.Max(1, _cellSize.y + _spacing.y);
            // Example: y = 370 with a row height of 120 gives row 3, so firstBoundRow is 2.
            var firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / rowHeight));
            // Render one overscan row before and after the visible rows.
            var firstBoundRow = Mathf.Max(0, firstVisibleRow - OverscanRows);
            if (!force && firstBoundRow == _firstBoundRow)
                return;

            _firstBoundRow = firstBoundRow;
            // Example: with 4 columns and firstBoundRow 2, slot 0 shows entry 8 and slot k shows
            // entry 8 + k.
            var firstEntryIndex = firstBoundRow * _columnCount;
            for (var poolIndex = 0; poolIndex < _pool.Count; poolIndex++)
            {
                var entryIndex = firstEntryIndex + poolIndex; // One clone per pool slot keeps Selectable count stable.
                var cell = _pool[poolIndex];
                // Slots past the end of the list are unbound.
                if (entryIndex >= _entries.Count)
                {
                    cell.Unbind();
                    continue;
                }

                var entry = _entries[entryIndex];
                var snapshot = _snapshotFactory(entry.PactID);
                if (snapshot == null)
                {
                    cell.Unbind();
                    continue;
                }

                PositionCell(cell.RectTransform, entryIndex);
                cell.Bind(entryIndex, entry.PactID, snapshot, entryIndex == _selectedIndex);
            }
        }

        private void PositionCell(RectTransform rect, int index)
        {
            var row = index / _columnCount;
            var column = index % _columnCount;
            // Example: cell 100, spacing 20, 4 columns gives a row width of 460. Content 600 wide
            // with padding 10/10 leaves 580, so leftOffset is 10 + 60 = 70, and column 2 sits at x
            // = 70 + 240 = 310.
            var rowWidth = _cellSize.x * _columnCount + _spacing.x * (_columnCount - 1);
            var viewportWidth = Mathf.Max(0, _content.rect.width - _padding.left - _padding.right);
            var leftOffset = _padding.left + Mathf.Max(0, (viewportWidth - rowWidth) * 0.5f);
            var x = leftOffset + column * (_cellSize.x + _spacing.x);
            // Negative because the content pivot is at the top and rows grow downward.
            var y = -_padding.top - row * (_cellSize.y + _spacing.y);
            rect.anchoredPosition = new Vector2(x, y);
        }

        private void UpdateContentHeight()
        {
            // Example: 10 entries in 4 columns is 3 rows, so height = top + bottom padding + 300 +
            // 40. With no entries, the viewport height is used.
            var rows = Mathf.CeilToInt(_entries.Count / (float)_columnCount);
            var height = rows <= 0
                ? _viewport.rect.height
                : _padding.top + _padding.bottom + rows * _cellSize.y + Mathf.Max(0, rows - 1) * _spacing.y;
            var size = _content.sizeDelta;
            // Never shorter than the viewport.
            size.y = Mathf.Max(_viewport.rect.height, height);
            _content.sizeDelta = size;
        }

        private void EnsureIndexVisible(int index)
        {
            var row = index / _columnCount;
            var rowHeight = Mathf.Max(1, _cellSize.y + _spacing.y);
            // If the row's top is above the view, it scrolls so the row sits at the top. If its
            // bottom is below the view, the bottom is aligned with the viewport's bottom.
            // Otherwise the scroll is left unchanged.
            var top = row * rowHeight;
            var bottom = top + _cellSize.y;
            var viewTop = Mathf.Max(0, _content.anchoredPosition.y);
            var viewBottom = viewTop + _viewport.rect.height;
            if (top < viewTop)
                RestoreScroll(top);
            else if (bottom > viewBottom)
                RestoreScroll(bottom - _viewport.rect.height);
        }

        private void HandleCellSelected(int index)
        {
            if (index < 0 || index >= _entries.Count)
                return;
            _selectedIndex = index;
            // Only the selected flags change; nothing is rebound.
            foreach (var cell in _pool)
                cell.SetSelected(cell.LogicalIndex == _selectedIndex);
        }

        private void HandleCellActivated(int index)
        {
            if (index >= 0 && index < _entries.Count)
                _activate?.Invoke(index);
        }

        private void HandleCellMove(int index, MoveDirection direction)
        {
            if (index < 0 || index >= _entries.Count)
                return;
            // Example: 4 columns and 10 entries. Index 5 has rowStart 4 and rowEnd 7. Down from 7
            // gives min(11, 9) = 9. Down from 9 fails because 8 + 4 is not below 10. Up from 2
            // fails.
            var rowStart = (index / _columnCount) * _columnCount;
            var rowEnd = Mathf.Min(_entries.Count - 1, rowStart + _columnCount - 1);
            var target = direction switch
            {
                MoveDirection.Left => index > rowStart ? index - 1 : -1,
                MoveDirection.Right => index < rowEnd ? index + 1 : -1,
                MoveDirection.Up => index - _columnCount >= 0 ? index - _columnCount : -1,
                MoveDirection.Down => rowStart + _columnCount < _entries.Count
                    ? Mathf.Min(index + _columnCount, _entries.Count - 1) : -1,
                _ => -1
            };
            if (target >= 0 && target != index)
            {
                FocusIndex(target);
                return;
            }
            // At a row edge, left or right moves to the patron filter; up or down at an edge does
            // nothing.
            if (direction == MoveDirection.Left || direction == MoveDirection.Right)
                _focusPatronFilter?.Invoke();
        }

        private int IndexOf(string pactID)
        {
            // Blank IDs never match.
            if (string.IsNullOrWhiteSpace(pactID))
                return -1;
            for (var index = 0; index < _entries.Count; index++)
                if (string.Equals(_entries[index].PactID, pactID, StringComparison.Ordinal))
                    return index;
            return -1;
        }

        private EncyclopediaPactCell FindBoundCell(int index)
        {
            foreach (var cell in _pool)
                if (cell.LogicalIndex == index && cell.gameObject.activeSelf)
                    return cell;
            return null;
        }
    }
}
