/*
 * Shows a scrolling grid of tax encyclopedia entries while creating only enough cells for the
 * visible rows plus one overscan row on each side. Cells are cloned from a template and rebound to
 * entry indices as the content scrolls. Layout settings are copied once from a GridLayoutGroup,
 * which is then disabled. Cells are placed by row and column arithmetic, and the content height is
 * sized to cover every row. Each cell reports selection and directional moves back through
 * callbacks, which become index changes that scroll the target into view and select its button.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UI.Interaction;
using UI.Information.Hover;
using Tax;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Reuses a small TaxCell template pool for the whole catalogue. The ScrollRect
    /// content owns the logical height, while GridLayoutGroup is only a positional source.
    /// </summary>
    public sealed class TaxEncyclopediaVirtualizedGridController : IDisposable
    {
        /// <summary>
        /// Extra rows bound above and below the visible band, so a partly scrolled row is already
        /// populated; the pool counts it twice, once per side.
        /// </summary>
        private const int OverscanRows = 1;

        private readonly UIInputOwner _generationOwner;
        private readonly ScrollRect _scrollRect;
        private readonly RectTransform _viewport;
        private readonly RectTransform _content;
        private readonly GridLayoutGroup _layoutSource;
        private readonly RectTransform _templateRoot;
        /// <summary>
        /// Pool slot i is bound to entry (_firstBoundRow * _columnCount + i), so list order is
        /// layout order.
        /// </summary>
        private readonly List<EncyclopediaTaxCell> _pool = new();
        private readonly Action _focusBackButton;
        private readonly Action<string, Vector2> _showLinkInfo;
        private readonly Action _hideLinkInfo;

        /// <summary>
        /// Copies of the layout source's settings, taken only in CaptureLayout from the
        /// constructor; later edits to the GridLayoutGroup are not picked up.
        /// </summary>
        private Vector2 _cellSize;
        private Vector2 _spacing;
        private RectOffset _padding;
        private GridLayoutGroup.Constraint _constraint;
        private int _constraintCount;
        private int _columnCount;
        /// <summary>
        /// Sizes recorded by the last RefreshLayout, compared by RefreshLayoutIfNeeded to skip
        /// rebuilds when nothing has resized.
        /// </summary>
        private Vector2 _lastViewportSize;
        private float _lastContentWidth;
        private IReadOnlyList<TaxEncyclopediaEntry> _entries = Array.Empty<TaxEncyclopediaEntry>();
        /// <summary>
        /// -1 means no row is bound yet, so the next RefreshVisibleCells always rebinds.
        /// </summary>
        private int _firstBoundRow = -1;
        /// <summary>
        /// -1 means nothing is selected, which is also the state for an empty list.
        /// </summary>
        private int _selectedIndex = -1;
        private bool _disposed;

        public TaxEncyclopediaVirtualizedGridController(
            UIInputOwner generationOwner,
            ScrollRect scrollRect,
            RectTransform viewport,
            RectTransform content,
            GridLayoutGroup layoutSource,
            RectTransform templateRoot,
            Action focusBackButton,
            Action<string, Vector2> showLinkInfo,
            Action hideLinkInfo)
        {
            // The plain reference is checked with ??, while the Unity objects below use their bool
            // conversion, which also rejects destroyed objects.
            _generationOwner = generationOwner ?? throw new ArgumentNullException(nameof(generationOwner));
            if (!scrollRect)
            {
                throw new ArgumentNullException(nameof(scrollRect));
            }

            _scrollRect = scrollRect;
            if (!viewport)
            {
                throw new ArgumentNullException(nameof(viewport));
            }

            _viewport = viewport;
            if (!content)
            {
                throw new ArgumentNullException(nameof(content));
            }

            _content = content;
            if (!layoutSource)
            {
                throw new ArgumentNullException(nameof(layoutSource));
            }

            _layoutSource = layoutSource;
            if (!templateRoot)
            {
                throw new ArgumentNullException(nameof(templateRoot));
            }

            _templateRoot = templateRoot;
            // These callbacks may be null; every use invokes them with ?.
            _focusBackButton = focusBackButton;
            _showLinkInfo = showLinkInfo;
            _hideLinkInfo = hideLinkInfo;

            CaptureLayout();
            // Each scroll change rebinds cells only when the first bound row changes; Dispose
            // removes this listener.
            _scrollRect.onValueChanged.AddListener(HandleScrollValueChanged);
            // The template is hidden so only pooled clones show, and the GridLayoutGroup is
            // disabled so it stops moving the content's children; its settings were already copied
            // above.
            _templateRoot.gameObject.SetActive(false);
            _layoutSource.enabled = false;
        }

        public int Count => _entries.Count;
        public int SelectedIndex => _selectedIndex;
        public int ColumnCount => _columnCount;

        public void SetEntries(IReadOnlyList<TaxEncyclopediaEntry> entries)
        {
            _entries = entries ?? Array.Empty<TaxEncyclopediaEntry>();
            // Selection resets to the first entry and the content scrolls to the top before the
            // forced layout, so binding restarts from row 0.
            _selectedIndex = _entries.Count > 0 ? 0 : -1;
            var position = _content.anchoredPosition;
            position.y = 0f;
            _content.anchoredPosition = position;
            RefreshLayout(force: true);
            FocusIndex(_selectedIndex);
        }

        /// <summary>
        /// Cheap to call repeatedly: it rebuilds only when the viewport size or content width
        /// differ, by Mathf.Approximately, from the values recorded at the last RefreshLayout.
        /// </summary>
        public void RefreshLayoutIfNeeded()
        {
            if (_disposed)
            {
                return;
            }

            var viewportSize = _viewport.rect.size;
            float contentWidth = _content.rect.width;
            if (Approximately(viewportSize, _lastViewportSize) && Mathf.Approximately(contentWidth, _lastContentWidth))
            {
                return;
            }

            RefreshLayout(force: true);
        }

        public bool FocusFirst()
            => FocusIndex(0);

        /// <summary>
        /// Out-of-range indices return false and leave the selection unchanged. Otherwise the row
        /// is scrolled into view and the cells are rebound so the index has a bound cell, whose
        /// button is then selected. Returns true only when such an active bound cell is found.
        /// </summary>
        public bool FocusIndex(int index)
        {
            if (index < 0 || index >= _entries.Count)
            {
                return false;
            }

            _selectedIndex = index;
            EnsureIndexVisible(index);
            RefreshVisibleCells(force: true);
            var cell = FindBoundCell(index);
            if (cell?.Button)
            {
                cell.Button.Select();
            }
            return cell != null;
        }

        /// <summary>
        /// Cells are unbound before being destroyed so each ends its hover. With no entries,
        /// UpdateContentHeight then sets the content height to the viewport height.
        /// </summary>
        public void Clear()
        {
            _entries = Array.Empty<TaxEncyclopediaEntry>();
            _selectedIndex = -1;
            _firstBoundRow = -1;
            _hideLinkInfo?.Invoke();
            foreach (var cell in _pool)
            {
                cell.Unbind();
            }
            ResizePool(0);
            UpdateContentHeight();
        }

        /// <summary>
        /// Repeat calls do nothing. Once disposed, RefreshLayoutIfNeeded and RefreshVisibleCells
        /// return immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _scrollRect.onValueChanged.RemoveListener(HandleScrollValueChanged);
            _hideLinkInfo?.Invoke();
            ResizePool(0);
        }

        /// <summary>
        /// Example: 100 entries, 3 visible rows, 4 columns give (3 + 2) * 4 = 20 cells; with 12
        /// entries the result is capped at 12. A count of zero or less gives 0, and rows or columns
        /// below 1 count as 1.
        /// </summary>
        public static int CalculateRequiredPoolCount(int entryCount, int visibleRows, int columnCount)
        {
            if (entryCount <= 0)
            {
                return 0;
            }

            int rowsToLoad = Mathf.Max(1, visibleRows) + OverscanRows * 2;
            int requiredCount = rowsToLoad * Mathf.Max(1, columnCount);
            return Mathf.Min(entryCount, requiredCount);
        }

        /// <summary>
        /// Adding one spacing to the width allows for n cells needing only n - 1 gaps. Example:
        /// width 500, cell 100, spacing 10 give floor(510 / 110) = 4 columns, since 4 cells take
        /// 430 and 5 would take 540. The stride is at least 1, so there is no division by zero, and
        /// the result is at least 1.
        /// </summary>
        public static int CalculateFlexibleColumnCount(float usableWidth, float cellWidth, float horizontalSpacing)
        {
            float cellStride = Mathf.Max(1f, cellWidth + horizontalSpacing);
            return Mathf.Max(1, Mathf.FloorToInt((Mathf.Max(0f, usableWidth) + horizontalSpacing) / cellStride));
        }

        private void CaptureLayout()
        {
            _cellSize = _layoutSource.cellSize;
            _spacing = _layoutSource.spacing;
            _padding = new RectOffset(
                _layoutSource.padding.left,
                _layoutSource.padding.right,
                _layoutSource.padding.top,
                _layoutSource.padding.bottom);
            _constraint = _layoutSource.constraint;
            _constraintCount = _layoutSource.constraintCount;

            // A top edge stretched horizontally with a top-left pivot makes anchoredPosition.y the
            // downward scroll offset. Cell y positions are then negative offsets from the top.
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0f, 1f);
        }

        private void RefreshLayout(bool force)
        {
            // Forces a synchronous layout pass on the ScrollRect hierarchy so the viewport and
            // content rects read below are current.
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_scrollRect.transform);
            _lastViewportSize = _viewport.rect.size;
            _lastContentWidth = _content.rect.width;
            int nextColumnCount = ResolveColumnCount();
            bool columnsChanged = nextColumnCount != _columnCount;
            if (!force && !columnsChanged)
            {
                return;
            }

            // Order matters here: the height is set before the scroll is clamped against it, and
            // the pool is sized before rebinding. Resetting _firstBoundRow makes that rebind
            // unconditional.
            _columnCount = nextColumnCount;
            UpdateContentHeight();
            EnsurePool();
            ClampScrollPosition();
            _firstBoundRow = -1;
            RefreshVisibleCells(force: true);
        }

        /// <summary>
        /// With FixedRowCount the entries are spread over that many rows, so 10 entries in 3 rows
        /// give ceil(10 / 3) = 4 columns. Flexible fits as many cells as the padded content width
        /// allows.
        /// </summary>
        private int ResolveColumnCount()
        {
            if (_constraint == GridLayoutGroup.Constraint.FixedColumnCount)
            {
                return Mathf.Max(1, _constraintCount);
            }

            if (_constraint == GridLayoutGroup.Constraint.FixedRowCount)
            {
                int rows = Mathf.Max(1, _constraintCount);
                return Mathf.Max(1, Mathf.CeilToInt(_entries.Count / (float)rows));
            }

            float width = Mathf.Max(0f, _content.rect.width - _padding.left - _padding.right);
            return CalculateFlexibleColumnCount(width, _cellSize.x, _spacing.x);
        }

        private void EnsurePool()
        {
            // Visible rows are the viewport height over the row stride, rounded up; a 400-high
            // viewport with 100-high cells and spacing 20 gives ceil(400 / 120) = 4. Missing cells
            // are created first, then any surplus is destroyed from the end.
            float rowStride = Mathf.Max(1f, _cellSize.y + _spacing.y);
            int rowsPerViewport = Mathf.Max(1, Mathf.CeilToInt(_viewport.rect.height / rowStride));
            int requiredCount = CalculateRequiredPoolCount(_entries.Count, rowsPerViewport, _columnCount);
            while (_pool.Count < requiredCount)
            {
                _pool.Add(CreateCell());
            }
            ResizePool(requiredCount);
        }

        private EncyclopediaTaxCell CreateCell()
        {
            // Clones the template under the content through the input factory, tied to the
            // generation owner. Top-left anchors and pivot make PositionCell's offsets relative to
            // the content's top-left corner.
            var instance = UIInputFactory.Create<RectTransform>(
                _generationOwner,
                _templateRoot,
                _content,
                worldPositionStays: false);
            instance.gameObject.name = "EncyclopediaTaxCell";
            instance.anchorMin = new Vector2(0f, 1f);
            instance.anchorMax = new Vector2(0f, 1f);
            instance.pivot = new Vector2(0f, 1f);
            instance.sizeDelta = _cellSize;

            RemoveEmbeddedHoverObjects(instance);
            var taxView = instance.GetComponent<TaxCellView>();
            // The half-built clone is destroyed before throwing, and since the cell is never
            // added, the pool is unchanged.
            if (!taxView)
            {
                DestroyRuntime(instance.gameObject);
                throw new InvalidOperationException("PageTax TaxCell template is missing TaxCellView.");
            }

            // A transparent raycast-target Image makes the whole cell rectangle receive pointer
            // events and acts as the button's graphic.
            var hitTarget = instance.gameObject.AddComponent<Image>();
            hitTarget.color = Color.clear;
            hitTarget.raycastTarget = true;
            var button = instance.gameObject.AddComponent<UIOperationButton>();
            button.targetGraphic = hitTarget;
            // Built-in transitions and navigation are turned off; selection visuals go through
            // TaxCellView, and direction input reaches HandleCellMove through the cell's OnMove.
            button.transition = Selectable.Transition.None;
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            var cell = instance.gameObject.AddComponent<EncyclopediaTaxCell>();
            cell.Initialize(
                button,
                taxView,
                HandleCellSelected,
                HandleCellMove,
                _showLinkInfo,
                _hideLinkInfo);
            // The view is prepared and left unbound until RefreshVisibleCells gives the cell a
            // slot.
            taxView.PrepareEncyclopediaTemplate();
            taxView.UnbindEncyclopedia();
            button.InitializeGenerated(_generationOwner, cell);
            return cell;
        }

        /// <summary>
        /// Source prefab wrappers may contain hover objects from PageTax. The encyclopedia
        /// uses the embedded TMP tooltip as its authoritative hover surface.
        /// </summary>
        private static void RemoveEmbeddedHoverObjects(RectTransform root)
        {
            // Disabling first matters because Destroy in play mode is deferred to the end of the
            // frame, and the component would otherwise stay active until then.
            foreach (var hoverLink in root.GetComponentsInChildren<HoverLinkTMP>(true))
            {
                hoverLink.enabled = false;
                DestroyRuntime(hoverLink);
            }

            foreach (var infoPrefab in root.GetComponentsInChildren<InfoPrefabController>(true))
            {
                var component = (Component)infoPrefab;
                component.gameObject.SetActive(false);
                DestroyRuntime(component.gameObject);
            }
        }

        /// <summary>
        /// Removes from the end so the remaining cells keep their slot order; cells Unity has
        /// already destroyed are dropped without unbinding.
        /// </summary>
        private void ResizePool(int requiredCount)
        {
            while (_pool.Count > requiredCount)
            {
                int index = _pool.Count - 1;
                var cell = _pool[index];
                _pool.RemoveAt(index);
                if (!cell)
                {
                    continue;
                }

                cell.Unbind();
                DestroyRuntime(cell.gameObject);
            }
        }

        private void HandleScrollValueChanged(Vector2 _)
        {
            RefreshVisibleCells(force: false);
        }

        /// <summary>
        /// Rebinds pool slots to consecutive entries starting at the first bound row. A non-forced
        /// call does nothing while that row is unchanged, and slots past the last entry are
        /// unbound.
        /// </summary>
        private void RefreshVisibleCells(bool force = false)
        {
            if (_disposed)
            {
                return;
            }

            // Runs on every call, including each scroll event, so the pool follows changes in
            // viewport height.
            EnsurePool();
            float rowStride = Mathf.Max(1f, _cellSize.y + _spacing.y);
            // Example: with a row stride of 120 and a scroll offset of 250, the first visible row
            // is 2 and the first bound row is 1.
            int firstVisibleRow = Mathf.Max(0, Mathf.FloorToInt(_content.anchoredPosition.y / rowStride));
            int firstBoundRow = Mathf.Max(0, firstVisibleRow - OverscanRows);
            if (!force && firstBoundRow == _firstBoundRow)
            {
                return;
            }

            _firstBoundRow = firstBoundRow;
            int firstIndex = firstBoundRow * _columnCount;
            for (int i = 0; i < _pool.Count; i++)
            {
                int entryIndex = firstIndex + i;
                var cell = _pool[i];
                if (entryIndex >= _entries.Count)
                {
                    cell.Unbind();
                    continue;
                }

                PositionCell(cell.RectTransform, entryIndex);
                cell.Bind(entryIndex, _entries[entryIndex].EffectID, entryIndex == _selectedIndex);
            }
        }

        /// <summary>
        /// Centres the grid inside the padded width, with the offset clamped to 0 when the columns
        /// overflow. Example: width 500, no padding, 4 cells of 100 with spacing 10 take 430, so
        /// the offset is 35 and column 2 sits at x = 35 + 220 = 255.
        /// </summary>
        private void PositionCell(RectTransform rect, int index)
        {
            int row = index / _columnCount;
            int column = index % _columnCount;
            float occupiedWidth = _cellSize.x * _columnCount + _spacing.x * (_columnCount - 1);
            float usableWidth = Mathf.Max(0f, _content.rect.width - _padding.left - _padding.right);
            float x = _padding.left + Mathf.Max(0f, (usableWidth - occupiedWidth) * 0.5f) + column * (_cellSize.x + _spacing.x);
            // Negative because the content's pivot is at its top and rows go downward.
            float y = -_padding.top - row * (_cellSize.y + _spacing.y);
            rect.anchoredPosition = new Vector2(x, y);
        }

        private void UpdateContentHeight()
        {
            // Example: 10 entries in 4 columns give ceil(2.5) = 3 rows; the height is padding plus
            // 3 cells plus 2 spacings, and never less than the viewport, so an empty or short list
            // still fills it.
            int rows = _entries.Count == 0 ? 0 : Mathf.CeilToInt(_entries.Count / (float)Mathf.Max(1, _columnCount));
            float height = rows <= 0
                ? _viewport.rect.height
                : _padding.top + _padding.bottom + rows * _cellSize.y + Mathf.Max(0, rows - 1) * _spacing.y;
            var size = _content.sizeDelta;
            size.y = Mathf.Max(_viewport.rect.height, height);
            _content.sizeDelta = size;
        }

        private void ClampScrollPosition()
        {
            // Keeps the offset between 0 and the amount the content exceeds the viewport, for
            // example after a resize shrinks the content.
            float maximum = Mathf.Max(0f, _content.rect.height - _viewport.rect.height);
            var position = _content.anchoredPosition;
            position.y = Mathf.Clamp(position.y, 0f, maximum);
            _content.anchoredPosition = position;
        }

        /// <summary>
        /// Scrolls the least amount needed: a row above the view is aligned to its top, a row below
        /// to its bottom, and a row already inside leaves the offset unchanged.
        /// </summary>
        private void EnsureIndexVisible(int index)
        {
            int row = index / _columnCount;
            float rowStride = Mathf.Max(1f, _cellSize.y + _spacing.y);
            float cellTop = row * rowStride;
            float cellBottom = cellTop + _cellSize.y;
            float viewTop = Mathf.Max(0f, _content.anchoredPosition.y);
            float viewBottom = viewTop + _viewport.rect.height;
            var position = _content.anchoredPosition;
            if (cellTop < viewTop)
            {
                position.y = cellTop;
            }
            else if (cellBottom > viewBottom)
            {
                position.y = cellBottom - _viewport.rect.height;
            }
            position.y = Mathf.Max(0f, position.y);
            _content.anchoredPosition = position;
        }

        /// <summary>
        /// Only updates selection visuals on the bound cells and does not scroll. Unbound cells
        /// carry LogicalIndex -1, so they never match.
        /// </summary>
        private void HandleCellSelected(int index)
        {
            if (index < 0 || index >= _entries.Count)
            {
                return;
            }

            _selectedIndex = index;
            foreach (var cell in _pool)
            {
                cell.SetSelected(cell.LogicalIndex == _selectedIndex);
            }
        }

        /// <summary>
        /// Left and Right stop at the row's ends instead of wrapping. Down moves into a shorter
        /// last row by clamping, so with 10 entries in 4 columns Down from 7 goes to 9. When no
        /// target exists, only Up acts, by focusing the back button.
        /// </summary>
        private void HandleCellMove(int index, MoveDirection direction)
        {
            if (index < 0 || index >= _entries.Count)
            {
                return;
            }

            int rowFirst = (index / _columnCount) * _columnCount;
            int rowLast = Mathf.Min(_entries.Count - 1, rowFirst + _columnCount - 1);
            int target = direction switch
            {
                MoveDirection.Left => index > rowFirst ? index - 1 : -1,
                MoveDirection.Right => index < rowLast ? index + 1 : -1,
                MoveDirection.Up => index - _columnCount >= 0 ? index - _columnCount : -1,
                MoveDirection.Down => rowFirst + _columnCount < _entries.Count
                    ? Mathf.Min(index + _columnCount, _entries.Count - 1)
                    : -1,
                _ => -1
            };

            if (target >= 0 && target != index)
            {
                FocusIndex(target);
            }
            else if (direction == MoveDirection.Up)
            {
                _focusBackButton?.Invoke();
            }
        }

        /// <summary>
        /// Returns the first pooled cell with this LogicalIndex whose own GameObject is active, or
        /// null.
        /// </summary>
        private EncyclopediaTaxCell FindBoundCell(int index)
        {
            foreach (var cell in _pool)
            {
                if (cell.LogicalIndex == index && cell.gameObject.activeSelf)
                {
                    return cell;
                }
            }
            return null;
        }

        private static bool Approximately(Vector2 left, Vector2 right)
            => Mathf.Approximately(left.x, right.x) && Mathf.Approximately(left.y, right.y);

        /// <summary>
        /// Destroy is deferred and meant for play mode; outside play mode DestroyImmediate removes
        /// the object at once.
        /// </summary>
        private static void DestroyRuntime(UnityEngine.Object instance)
        {
            if (!instance)
            {
                return;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(instance);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(instance);
            }
        }
    }

    /// <summary>
    /// Adapts the PageTax cell visual to the pooled encyclopedia model. The Button owns
    /// pointer/keyboard activation; this component only forwards semantic focus, focus
    /// and hover information to the virtualized grid.
    /// </summary>
    public sealed class EncyclopediaTaxCell : MonoBehaviour,
        IUIOperationContextOwner,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerMoveHandler,
        IPointerClickHandler,
        ISelectHandler,
        IMoveHandler
    {
        /// <summary>
        /// -1 marks an unbound cell and is also TMP's result from FindIntersectingLink when no link
        /// is hit.
        /// </summary>
        private const int InvalidLinkIndex = -1;

        private Button _button;
        private TaxCellView _view;
        private TextMeshProUGUI _effectText;
        private Action<int> _selected;
        private Action<int, MoveDirection> _move;
        private Action<string, Vector2> _showLinkInfo;
        private Action _hideLinkInfo;

        /// <summary>
        /// A new object on every Bind and Unbind, so a context captured for an earlier binding no
        /// longer equals the current one.
        /// </summary>
        public object OperationContext { get; private set; } = new object();
        public int LogicalIndex { get; private set; } = InvalidLinkIndex;
        public Button Button => _button;
        public RectTransform RectTransform => (RectTransform)transform;

        public void Initialize(
            Button button,
            TaxCellView view,
            Action<int> selected,
            Action<int, MoveDirection> move,
            Action<string, Vector2> showLinkInfo,
            Action hideLinkInfo)
        {
            _button = button;
            _view = view;
            _effectText = view.EncyclopediaEffectText;
            _selected = selected;
            _move = move;
            _showLinkInfo = showLinkInfo;
            _hideLinkInfo = hideLinkInfo;
        }

        public void Bind(int logicalIndex, string effectID, bool selected)
        {
            // Hides any tooltip left over from the previous entry's links before showing the new
            // one.
            EndHover();
            OperationContext = new object();
            LogicalIndex = logicalIndex;
            _view.BindEncyclopedia(effectID, selected);
        }

        public void Unbind()
        {
            EndHover();
            OperationContext = new object();
            LogicalIndex = InvalidLinkIndex;
            // Unlike Bind, Unbind tolerates a missing or destroyed view.
            if (_view)
            {
                _view.UnbindEncyclopedia();
            }
        }

        public void SetSelected(bool selected)
        {
            if (_view)
            {
                _view.SetEncyclopediaSelected(selected);
            }
        }

        /// <summary>
        /// Enter and move both rerun the link hit test, so the tooltip follows the pointer across
        /// links in the effect text; unbound cells ignore both.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (LogicalIndex >= 0)
            {
                RefreshLinkHover(eventData.position, eventData.enterEventCamera);
            }
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (LogicalIndex >= 0)
            {
                RefreshLinkHover(eventData.position, eventData.enterEventCamera);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            EndHover();
        }

        /// <summary>
        /// Handles direct mouse activation. EventSystem.SetSelectedGameObject calls
        /// OnSelect directly, so keyboard/relative navigation does not duplicate this path.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (LogicalIndex < 0 || eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Select raises no new select event when the button is already selected, so the index
            // is also reported directly.
            _button.Select();
            _selected?.Invoke(LogicalIndex);
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (LogicalIndex >= 0)
            {
                _selected?.Invoke(LogicalIndex);
            }
        }

        /// <summary>
        /// The grid picks the target because the button's own navigation is disabled.
        /// </summary>
        public void OnMove(AxisEventData eventData)
        {
            if (LogicalIndex >= 0)
            {
                _move?.Invoke(LogicalIndex, eventData.moveDir);
            }
        }

        /// <summary>
        /// Runs TMP's link hit test on the effect text. Off any link the tooltip is hidden; over
        /// one it is shown with that link's ID at the pointer position.
        /// </summary>
        private void RefreshLinkHover(Vector2 pointerPosition, Camera eventCamera)
        {
            if (!_effectText)
            {
                EndHover();
                return;
            }

            int intersectingLink = TMP_TextUtilities.FindIntersectingLink(_effectText, pointerPosition, eventCamera);
            if (intersectingLink == InvalidLinkIndex)
            {
                _hideLinkInfo?.Invoke();
                return;
            }

            string linkID = _effectText.textInfo.linkInfo[intersectingLink].GetLinkID();
            _showLinkInfo?.Invoke(linkID, pointerPosition);
        }

        private void EndHover()
        {
            _hideLinkInfo?.Invoke();
        }
    }
}
