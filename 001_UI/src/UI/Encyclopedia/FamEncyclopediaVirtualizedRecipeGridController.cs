/*
 * Virtualizes the fam recipe grid in the encyclopedia. Instead of one cell per recipe, it keeps a
 * small pool of cells cloned from a template and rebinds them as the list scrolls. The constructor
 * copies the GridLayoutGroup settings and then disables that layout group and the
 * ContentSizeFitter, so this controller sets the content height and places every cell itself.
 * SetEntries, FocusIndex, scroll events and RefreshLayoutIfNeeded all end in RefreshVisibleCells,
 * which sizes the pool, finds the first row to show and binds pooled cells to consecutive entries.
 * Cells report selection and arrow moves back through callbacks that are resolved by index
 * arithmetic, and Dispose detaches the scroll listener and destroys the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.Interaction;
using Pact;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Encyclopedia
{
    /// <summary>
    /// Owns generated UIInput registration and virtual-grid lifetime for PageFam recipes.
    /// </summary>
    public sealed class FamEncyclopediaVirtualizedRecipeGridController : IDisposable
    {
        /// <summary>
        /// Number of extra rows bound above the top visible row, so a cell is already filled just
        /// before it scrolls into view.
        /// </summary>
        private const int OverscanRows = 1;
        private readonly UIInputOwner _generationOwner;
        private readonly FamEncyclopediaRecipeListView _view;
        private readonly List<EncyclopediaFamRecipeCell> _pool = new List<EncyclopediaFamRecipeCell>();
        private readonly Action _focusSelectedFamButton;
        /// <summary>
        /// Never null: SetEntries replaces a null list with an empty array.
        /// </summary>
        private IReadOnlyList<RecipeDisplayPresentation> _entries = Array.Empty<RecipeDisplayPresentation>();
        private Vector2 _cellSize;
        private Vector2 _spacing;
        private RectOffset _padding;
        private TextAnchor _childAlignment;
        private int _columnCount;
        /// <summary>
        /// Row that the pool is currently bound from, or -1 for none. A non-forced refresh skips
        /// all work while this matches the computed first row.
        /// </summary>
        private int _firstBoundRow = -1;
        /// <summary>
        /// -1 when nothing is selected, which after SetEntries happens only with an empty list.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Sizes recorded at the last layout rebuild. RefreshLayoutIfNeeded compares against them
        /// to detect a resize.
        /// </summary>
        private Vector2 _lastViewportSize;
        private float _lastContentWidth;
        private bool _disposed;

        public FamEncyclopediaVirtualizedRecipeGridController(
            UIInputOwner generationOwner,
            FamEncyclopediaRecipeListView view,
            Action focusSelectedFamButton)
        {
            _generationOwner = generationOwner
                ?? throw new ArgumentNullException(nameof(generationOwner));
            if (!view) throw new ArgumentNullException(nameof(view));

            _view = view;
            _focusSelectedFamButton = focusSelectedFamButton;
            // Dependencies are checked before any of the view's members are read below.
            _view.ValidateDependencies();
            CaptureLayout();

            _view.ScrollRect.onValueChanged.AddListener(HandleScrollValueChanged);
            // The template stays hidden; only clones made by CreateCell are shown.
            _view.RecipeCellTemplate.gameObject.SetActive(false);
            // Disabling the layout group and the size fitter stops them from overriding the
            // positions set by PositionCell and the height set by UpdateContentHeight.
            _view.GridLayoutSource.enabled = false;
            _view.ContentSizeFitter.enabled = false;
        }

        public int Count => _entries.Count;
        public int SelectedIndex => _selectedIndex;
        public int ColumnCount => _columnCount;

        public string SelectedRecipeID
        {
            get
            {
                return _selectedIndex < 0 || _selectedIndex >= _entries.Count
                    ? null
                    : _entries[_selectedIndex].RecipeID;
            }
        }

        public void SetEntries(
            IReadOnlyList<RecipeDisplayPresentation> entries,
            string preferredRecipeID = null)
        {
            // Selection goes to the preferred recipe ID (matched case-insensitively), otherwise to
            // the first entry, or stays -1 when the list is empty.
            _entries = entries ?? Array.Empty<RecipeDisplayPresentation>();
            _selectedIndex = FindRecipeIndex(preferredRecipeID);
            if (_selectedIndex < 0 && _entries.Count > 0) _selectedIndex = 0;

            // Stops inertia and returns to the top, so a new list always starts at row 0.
            _view.ScrollRect.StopMovement();
            Vector2 position = _view.Content.anchoredPosition;
            position.y = 0f;
            _view.Content.anchoredPosition = position;

            // Order matters. The layout pass sets the content height and pool size first, then
            // EnsureIndexVisible scrolls against that new height, and only then are cells rebound
            // at the final position.
            RefreshLayout(force: true);
            if (_selectedIndex >= 0) EnsureIndexVisible(_selectedIndex);
            RefreshVisibleCells(force: true);
        }

        public bool FocusFirst()
        {
            // Falls back to index 0 when nothing is selected. With no entries, FocusIndex returns
            // false.
            return FocusIndex(_selectedIndex >= 0 ? _selectedIndex : 0);
        }

        public bool FocusIndex(int index)
        {
            if (index < 0 || index >= _entries.Count) return false;
            _selectedIndex = index;
            // Scrolls and rebinds before looking for the cell, because the target may not be bound
            // to any pooled cell yet.
            EnsureIndexVisible(index);
            RefreshVisibleCells(force: true);

            EncyclopediaFamRecipeCell cell = FindBoundCell(index);
            if (cell?.Button) cell.Button.Select();
            // True only when an active pooled cell is bound to the index.
            return cell != null;
        }

        /// <summary>
        /// Cheap enough to call often: it runs a full relayout only when the viewport size or
        /// content width has changed since the last rebuild.
        /// </summary>
        public void RefreshLayoutIfNeeded()
        {
            if (_disposed) return;
            Vector2 viewportSize = _view.Viewport.rect.size;
            float contentWidth = _view.Content.rect.width;
            if (Approximately(viewportSize, _lastViewportSize)
                && Mathf.Approximately(contentWidth, _lastContentWidth)) return;

            RefreshLayout(force: true);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _view.ScrollRect.onValueChanged.RemoveListener(HandleScrollValueChanged);
            // Resizing to zero unbinds and destroys every pooled cell.
            ResizePool(0);
        }

        /// <summary>
        /// The pool holds the visible rows plus two more, times the column count, capped at the
        /// number of entries. For example, 3 visible rows, 4 columns and 50 entries give (3 + 2) *
        /// 4 = 20 cells, while 10 entries give only 10 cells.
        /// </summary>
        public static int CalculateRequiredPoolCount(int entryCount, int visibleRows, int columnCount)
        {
            if (entryCount <= 0) return 0;
            int capacity = (Mathf.Max(1, visibleRows) + 2) * Mathf.Max(1, columnCount);
            return Mathf.Min(entryCount, capacity);
        }

        public static int CalculateMoveTarget(
            int index,
            int entryCount,
            int columnCount,
            MoveDirection direction)
        {
            // Treats the grid as row-major and returns -1 when the move would leave the grid.
            if (index < 0 || index >= entryCount) return -1;
            columnCount = Mathf.Max(1, columnCount);
            int rowStart = index / columnCount * columnCount;
            // The last row may be partial, so rowEnd is clamped to the last entry.
            int rowEnd = Mathf.Min(entryCount - 1, rowStart + columnCount - 1);

            switch (direction)
            {
                case MoveDirection.Left:
                    if (index > rowStart) return index - 1;
                    break;
                case MoveDirection.Right:
                    if (index < rowEnd) return index + 1;
                    break;
                case MoveDirection.Up:
                    // Moving up from the first row fails, and HandleCellMove then hands focus to
                    // the fam button.
                    if (index - columnCount >= 0) return index - columnCount;
                    break;
                case MoveDirection.Down:
                    // Down is allowed whenever a next row exists, even a shorter one, and the
                    // target is clamped to the last entry. For example, with 10 entries in 4
                    // columns, index 7 gives min(11, 9) = 9.
                    if (rowStart + columnCount < entryCount)
                        return Mathf.Min(index + columnCount, entryCount - 1);
                    break;
            }

            return -1;
        }

        private void CaptureLayout()
        {
            GridLayoutGroup source = _view.GridLayoutSource;
            _cellSize = source.cellSize;
            _spacing = source.spacing;
            // Copies the padding values into a separate RectOffset instead of keeping the layout
            // group's instance.
            _padding = new RectOffset(
                source.padding.left,
                source.padding.right,
                source.padding.top,
                source.padding.bottom);
            _childAlignment = source.childAlignment;
            // Only the FixedColumnCount constraint is honored; any other constraint gives a single
            // column.
            _columnCount = source.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? Mathf.Max(1, source.constraintCount)
                : 1;

            // Content stretches across the top edge with a top-left pivot. This makes
            // anchoredPosition.y the downward scroll offset and cell y positions negative offsets
            // from the top.
            _view.Content.anchorMin = new Vector2(0f, 1f);
            _view.Content.anchorMax = new Vector2(1f, 1f);
            _view.Content.pivot = new Vector2(0f, 1f);
        }

        private void RefreshLayout(bool force)
        {
            // Forces Unity's layout to run, so the viewport and content rects read below are
            // current.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_view.ScrollRect.transform as RectTransform);
            _lastViewportSize = _view.Viewport.rect.size;
            _lastContentWidth = _view.Content.rect.width;
            // Without force, only the recorded sizes are updated.
            if (!force) return;

            UpdateContentHeight();
            EnsurePool();
            ClampScrollPosition();
            // Clears the bound-row marker, so no earlier binding is treated as current after a
            // geometry change.
            _firstBoundRow = -1;
            RefreshVisibleCells(force: true);
        }

        private void EnsurePool()
        {
            // Row pitch is at least 1, which keeps the divisions below from using a zero or
            // negative pitch.
            float rowPitch = Mathf.Max(1f, _cellSize.y + _spacing.y);
            // For example, a viewport 300 tall with cells 90 tall and 10 spacing gives a pitch of
            // 100 and 3 visible rows.
            int visibleRows = Mathf.Max(
                1,
                Mathf.CeilToInt(_view.Viewport.rect.height / rowPitch));
            int required = CalculateRequiredPoolCount(_entries.Count, visibleRows, _columnCount);
            while (_pool.Count < required) _pool.Add(CreateCell());
            ResizePool(required);
        }

        private EncyclopediaFamRecipeCell CreateCell()
        {
            RectTransform rect = UIInputFactory.Create<RectTransform>(
                _generationOwner,
                _view.RecipeCellTemplate,
                _view.Content,
                false);
            rect.gameObject.name = "EncyclopediaFamRecipeCell";
            // Each cell is anchored and pivoted at its top-left, matching PositionCell's x
            // measured from the left and y going down from the top.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = _cellSize;

            var components = rect.GetComponent<UI.SelectableWindow.Cell.CellComponents>();
            var recipeView = rect.GetComponent<UI.SelectableWindow.Managers.Craft.RecipeUIManager>();
            Button button = components?.GetButton();
            // If the template lacks a required component, the clone is destroyed and the exception
            // propagates out of the refresh that asked for the cell.
            if (components == null || recipeView == null || button == null)
            {
                DestroyRuntime(rect.gameObject);
                throw new InvalidOperationException(
                    "PageFam CellRecipe template is missing CellComponents, RecipeUIManager, or Button.");
            }

            // Hide Unity's unsupported spatial guesses. The grid controller gives
            // the original child order horizontal-tail semantics.
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            var pooledCell = rect.gameObject.AddComponent<EncyclopediaFamRecipeCell>();
            pooledCell.Initialize(
                button,
                components,
                recipeView,
                HandleCellSelected,
                HandleCellMove);
            // New cells start unbound and hidden until RefreshVisibleCells assigns them an index.
            pooledCell.Unbind();
            (pooledCell.Button as UIOperationButton)?.InitializeGenerated(
                _generationOwner,
                pooledCell);
            return pooledCell;
        }

        private void ResizePool(int requiredCount)
        {
            // Removes cells from the end, so the remaining cells keep their slot positions.
            while (_pool.Count > requiredCount)
            {
                int last = _pool.Count - 1;
                EncyclopediaFamRecipeCell cell = _pool[last];
                _pool.RemoveAt(last);
                // A cell Unity has already destroyed is dropped without calling Unbind.
                if (!cell) continue;
                cell.Unbind();
                DestroyRuntime(cell.gameObject);
            }
        }

        /// <summary>
        /// Runs on every scroll change, but it is not forced, so cells are rebound only when the
        /// first row changes.
        /// </summary>
        private void HandleScrollValueChanged(Vector2 _) { RefreshVisibleCells(); }

        private void RefreshVisibleCells(bool force = false)
        {
            if (_disposed) return;
            // The pool is resized to fit the current viewport before any binding happens.
            EnsurePool();
            float rowPitch = Mathf.Max(1f, _cellSize.y + _spacing.y);
            // anchoredPosition.y grows as the content scrolls up. For example, y = 250 with a
            // pitch of 100 gives topRow 2 and firstRow 1 (one overscan row); with 4 columns,
            // firstIndex is 4.
            int topRow = Mathf.Max(
                0,
                Mathf.FloorToInt(_view.Content.anchoredPosition.y / rowPitch));
            int firstRow = Mathf.Max(0, topRow - OverscanRows);
            if (!force && firstRow == _firstBoundRow) return;

            _firstBoundRow = firstRow;
            int firstIndex = firstRow * _columnCount;
            for (int slot = 0; slot < _pool.Count; slot++)
            {
                int logicalIndex = firstIndex + slot;
                EncyclopediaFamRecipeCell cell = _pool[slot];
                // Slots that would point past the last entry are unbound and hidden.
                if (logicalIndex >= _entries.Count)
                {
                    cell.Unbind();
                    continue;
                }

                PositionCell(cell.RectTransform, logicalIndex);
                // Each bind passes whether this entry is the selected one, so the highlight
                // follows the selection after a rebind.
                cell.Bind(logicalIndex, _entries[logicalIndex], logicalIndex == _selectedIndex);
            }
        }

        private void PositionCell(RectTransform rect, int index)
        {
            int row = index / _columnCount;
            int column = index % _columnCount;
            // Centers or right-aligns the block of columns within the padded width. For example, 4
            // cells 100 wide with spacing 10 occupy 430; in 500 of width that leaves 70 free, and
            // center alignment shifts every column by 35.
            float occupiedWidth = _cellSize.x * _columnCount + _spacing.x * (_columnCount - 1);
            float contentWidth = Mathf.Max(
                0f,
                _view.Content.rect.width - _padding.left - _padding.right);
            float freeWidth = Mathf.Max(0f, contentWidth - occupiedWidth);
            float x = _padding.left
                + freeWidth * GetHorizontalAlignmentFactor(_childAlignment)
                + column * (_cellSize.x + _spacing.x);
            float y = -_padding.top - row * (_cellSize.y + _spacing.y);
            rect.anchoredPosition = new Vector2(x, y);
        }

        private void UpdateContentHeight()
        {
            // Rows round up; for example, 10 entries in 4 columns make 3 rows.
            int rows = _entries.Count == 0
                ? 0
                : Mathf.CeilToInt(_entries.Count / (float)_columnCount);
            float height = rows <= 0
                ? _view.Viewport.rect.height
                : _padding.top + _padding.bottom + rows * _cellSize.y
                    + Mathf.Max(0, rows - 1) * _spacing.y;
            Vector2 size = _view.Content.sizeDelta;
            // Content is never shorter than the viewport, so an empty or short list fills the view
            // and cannot scroll.
            size.y = Mathf.Max(_view.Viewport.rect.height, height);
            _view.Content.sizeDelta = size;
        }

        private void ClampScrollPosition()
        {
            // The largest scroll offset is content height minus viewport height, and never below
            // 0.
            float maximum = Mathf.Max(
                0f,
                _view.Content.rect.height - _view.Viewport.rect.height);
            Vector2 position = _view.Content.anchoredPosition;
            position.y = Mathf.Clamp(position.y, 0f, maximum);
            _view.Content.anchoredPosition = position;
        }

        private void EnsureIndexVisible(int index)
        {
            int row = index / _columnCount;
            float rowPitch = Mathf.Max(1f, _cellSize.y + _spacing.y);
            // Measures from the content top, padding included. A cell above the view scrolls to
            // its top; a cell below scrolls so its bottom meets the viewport bottom; otherwise the
            // position is unchanged.
            float cellTop = _padding.top + row * rowPitch;
            float cellBottom = cellTop + _cellSize.y;
            float viewTop = Mathf.Max(0f, _view.Content.anchoredPosition.y);
            float viewBottom = viewTop + _view.Viewport.rect.height;

            Vector2 position = _view.Content.anchoredPosition;
            if (cellTop < viewTop) position.y = cellTop;
            else if (cellBottom > viewBottom) position.y = cellBottom - _view.Viewport.rect.height;
            // Keeps the offset at 0 or above.
            position.y = Mathf.Max(0f, position.y);
            _view.Content.anchoredPosition = position;
        }

        private void HandleCellSelected(int index)
        {
            // Called when a cell gets UI selection or is clicked. It records the index, scrolls to
            // it and rebinds so the highlight moves.
            if (index < 0 || index >= _entries.Count) return;
            _selectedIndex = index;
            EnsureIndexVisible(index);
            RefreshVisibleCells(force: true);
        }

        private void HandleCellMove(int index, MoveDirection direction)
        {
            int target = CalculateMoveTarget(
                index,
                _entries.Count,
                _columnCount,
                direction);
            // A failed Up move from the top row returns focus to the selected fam button; other
            // failed moves do nothing.
            if (target >= 0)
            {
                FocusIndex(target);
            }
            else if (direction == MoveDirection.Up)
            {
                _focusSelectedFamButton?.Invoke();
            }
        }

        private EncyclopediaFamRecipeCell FindBoundCell(int index)
        {
            foreach (EncyclopediaFamRecipeCell cell in _pool)
            {
                // Only active cells count, since unbound cells are deactivated and have index -1.
                if (cell.LogicalIndex == index && cell.gameObject.activeSelf) return cell;
            }
            return null;
        }

        private int FindRecipeIndex(string recipeID)
        {
            if (string.IsNullOrEmpty(recipeID)) return -1;
            for (int index = 0; index < _entries.Count; index++)
            {
                // The comparison ignores case, and with duplicate IDs the first match wins.
                if (string.Equals(
                    _entries[index].RecipeID,
                    recipeID,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        private static float GetHorizontalAlignmentFactor(TextAnchor alignment)
        {
            // Returns the share of free width placed to the left of the columns; left and any
            // unlisted anchors return 0.
            switch (alignment)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter: return 0.5f;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight: return 1f;
                default: return 0f;
            }
        }

        private static bool Approximately(Vector2 left, Vector2 right)
        {
            return Mathf.Approximately(left.x, right.x)
                && Mathf.Approximately(left.y, right.y);
        }

        private static void DestroyRuntime(UnityEngine.Object instance)
        {
            if (!instance) return;
            // Destroy is used in play mode and DestroyImmediate otherwise, because deferred
            // destruction is not allowed outside play mode.
            if (Application.isPlaying) UnityEngine.Object.Destroy(instance);
            else UnityEngine.Object.DestroyImmediate(instance);
        }
    }

    /// <summary>Prefab-side adapter from UIInput button events to its logical index.</summary>
    public sealed class EncyclopediaFamRecipeCell : MonoBehaviour, IUIOperationContextOwner, ISelectHandler, IMoveHandler
    {
        private UnityEngine.UI.Button _button;
        private UI.SelectableWindow.Cell.CellComponents _components;
        private UI.SelectableWindow.Managers.Craft.RecipeUIManager _recipeView;
        private Action<int> _selected;
        private Action<int, MoveDirection> _move;

        public UnityEngine.UI.Button Button => _button;
        public RectTransform RectTransform => (RectTransform)transform;
        /// <summary>
        /// Replaced with a new object on every Bind and Unbind, so each binding has its own
        /// identity and a context captured earlier no longer matches.
        /// </summary>
        public object OperationContext { get; private set; } = new object();
        /// <summary>
        /// Stays -1 while unbound; every callback below checks this before reporting.
        /// </summary>
        public int LogicalIndex { get; private set; } = -1;

        public void Initialize(
            Button button,
            UI.SelectableWindow.Cell.CellComponents components,
            UI.SelectableWindow.Managers.Craft.RecipeUIManager recipeView,
            Action<int> selected,
            Action<int, MoveDirection> move)
        {
            _button = button;
            _components = components;
            _recipeView = recipeView;
            _selected = selected;
            _move = move;
            // Removes any onClick listeners, such as ones copied from the template, so a click
            // only runs HandleClick.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(HandleClick);
        }

        public void Bind(
            int logicalIndex,
            RecipeDisplayPresentation recipe,
            bool selected)
        {
            OperationContext = new object();
            LogicalIndex = logicalIndex;
            gameObject.SetActive(true);
            // Pooled cells are rebound to different recipes, so the previous presentation is
            // cleared before the new one is built.
            _recipeView.ClearPresentationView();
            _recipeView.CreatePresentationView(recipe, true, _button, gameObject);
            _components.HandleSelectedEffect(selected);
        }

        public void Unbind()
        {
            OperationContext = new object();
            LogicalIndex = -1;
            if (_recipeView) _recipeView.ClearPresentationView();
            if (_components) _components.HandleSelectedEffect(false);
            gameObject.SetActive(false);
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (LogicalIndex >= 0) _selected?.Invoke(LogicalIndex);
        }

        public void OnMove(AxisEventData eventData)
        {
            // Forwards the move to the controller, which finds the target with
            // CalculateMoveTarget.
            if (LogicalIndex >= 0) _move?.Invoke(LogicalIndex, eventData.moveDir);
        }

        private void HandleClick()
        {
            if (LogicalIndex < 0) return;
            // Moves UI selection to this cell's button before reporting the index, so keyboard
            // focus follows pointer clicks.
            _button.Select();
            _selected?.Invoke(LogicalIndex);
        }
    }
}
