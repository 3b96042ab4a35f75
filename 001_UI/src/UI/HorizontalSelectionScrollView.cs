/*
 * Keeps a horizontal ScrollRect of cells centered on one selected cell and wires it to UI input so
 * back/next actions move the selection and a confirm action runs a command. SetCells replaces the
 * cell list and tries to keep the same cell selected, otherwise a clamped index.
 * SetNavigationEnabled binds the input actions once and then shows or hides the input view's
 * presentation; the selected cell's highlight is shown only while navigation is registered. Each
 * refresh forces a canvas and layout rebuild, pads the layout group so the end cells can reach the
 * viewport center, points the input target at the current cell, and shifts the content's anchored
 * x to center that cell. Initialize runs lazily from Awake and from the public entry points, and a
 * missing reference disables the component.
 */
using System;
using System.Collections.Generic;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public sealed class HorizontalSelectionScrollView : MonoBehaviour
    {
        /// <summary>
        /// Holds only the non-null cells given to SetCells; _selectedIndex indexes this list, not
        /// the content's child order.
        /// </summary>
        private readonly List<CellComponents> _cells = new();

        [SerializeField] UIInputView _inputView;
        [SerializeField] ScrollRect _scrollRect;
        /// <summary>
        /// Set the first time the selection target's generated input and back/next bindings are
        /// created and never cleared, so those bindings are made at most once per instance.
        /// </summary>
        bool _inputConnected;
        /// <summary>
        /// Session returned by BeginPresentation; disabling navigation hides this same session.
        /// </summary>
        long _inputSession;
        [SerializeField] private RectTransform _viewport;
        [SerializeField] private RectTransform _content;
        [SerializeField] private HorizontalLayoutGroup _layoutGroup;

        /// <summary>
        /// -1 means no selection; otherwise it is kept within _cells by SetCells and by the clamp
        /// in SelectIndex.
        /// </summary>
        private int _selectedIndex = -1;
        private bool _isInitialized;
        private bool _isNavigationRegistered;

        public RectTransform Content => _content;
        public UIInputOwner GenerationOwner => _inputView.GenerationOwner;
        public int SelectedIndex => _selectedIndex;
        public CellComponents CurrentCell =>
            _selectedIndex >= 0 && _selectedIndex < _cells.Count ? _cells[_selectedIndex] : null;

        private void Awake()
        {
            Initialize();
        }

        private void OnDisable()
        {
            SetNavigationEnabled(false);
        }

        private void OnDestroy()
        {
            SetNavigationEnabled(false);
        }

        /// <summary>
        /// A size change alters the end padding and the centered position, so layout is refreshed,
        /// but content is recentered only while navigation is registered.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            if (!_isInitialized)
                return;

            RefreshLayoutAndSelection(_isNavigationRegistered);
        }

        /// <summary>
        /// Idempotent; the flag is set before the reference check, so a misconfigured view logs
        /// once and stays disabled.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
                return;

            _isInitialized = true;

            if (!_scrollRect || !_viewport || !_content || !_layoutGroup)
            {
                Debug.LogError("HorizontalSelectionScrollView is not configured.", this);
                enabled = false;
                return;
            }

            _scrollRect.content = _content;
            _scrollRect.viewport = _viewport;
            _scrollRect.horizontal = true;
            _scrollRect.vertical = false;
            _scrollRect.movementType = ScrollRect.MovementType.Clamped;
            _scrollRect.inertia = true;
            // A sensitivity of zero makes scroll-wheel input move nothing, so the position changes
            // only through selection centering or dragging.
            _scrollRect.scrollSensitivity = 0f;
        }

        /// <summary>
        /// Selection rule: if cell X was selected and the new list still contains X, the selection
        /// follows X to its new index; if not, the old index is clamped, e.g. old index 3 with 2
        /// new cells gives 1. With resetSelection the selection becomes 0, and an empty list gives
        /// -1.
        /// </summary>
        public void SetCells<T>(IReadOnlyList<T> cells, bool resetSelection = false)
            where T : CellComponents
        {
            Initialize();
            if (!enabled)
                return;

            var previousCell = CurrentCell;
            var previousIndex = _selectedIndex;

            // The old highlight must be removed before the list is cleared, because afterwards the
            // index no longer addresses that cell.
            SetSelectedEffect(false);
            _cells.Clear();

            if (cells != null)
            {
                for (var i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    // Unity's null check drops null and destroyed cells, so indices here can
                    // differ from those in the given list.
                    if (cell)
                        _cells.Add(cell);
                }
            }

            if (_cells.Count == 0)
            {
                _selectedIndex = -1;
            }
            else if (resetSelection)
            {
                _selectedIndex = 0;
            }
            else
            {
                var sameCellIndex = previousCell ? _cells.IndexOf(previousCell) : -1;
                _selectedIndex = sameCellIndex >= 0
                    ? sameCellIndex
                    : Mathf.Clamp(previousIndex, 0, _cells.Count - 1);
            }

            SetSelectedEffect(_isNavigationRegistered);
            RefreshLayoutAndSelection(_isNavigationRegistered);
        }

        /// <summary>
        /// Returns false for null or for a cell not in the current list, leaving the selection
        /// unchanged.
        /// </summary>
        public bool Select(CellComponents cell)
        {
            var index = cell ? _cells.IndexOf(cell) : -1;
            if (index < 0)
                return false;

            SelectIndex(index);
            return true;
        }

        public void ClearSelection()
        {
            Initialize();
            SetSelectedEffect(false);
            _selectedIndex = -1;
            // Only stops inertia; the content stays where it is.
            _scrollRect?.StopMovement();
        }

        /// <summary>
        /// Enabling requires an input view with a Router and SelectionTarget and throws otherwise.
        /// A call with the current state still reapplies the highlight and, when enabling,
        /// recenters. Disabling, also called from OnDisable and OnDestroy, only hides the
        /// presentation.
        /// </summary>
        public void SetNavigationEnabled(bool canNavigate)
        {
            Initialize();
            if (canNavigate && !enabled)
                return;

            if (_isNavigationRegistered == canNavigate)
            {
                SetSelectedEffect(canNavigate);
                if (canNavigate)
                    RefreshLayoutAndSelection(true);
                return;
            }

            if (canNavigate)
            {
                if (!_inputView || _inputView.Router == null || !_inputView.SelectionTarget)
                    throw new InvalidOperationException("Selection input view must be authored and initialized.");
                if (!_inputConnected)
                {
                    var target = _inputView.SelectionTarget;
                    // The condition passed here is true only while navigation is registered and a
                    // cell is selected.
                    target.InitializeGenerated(_inputView.Router, this,
                        () => _isNavigationRegistered && CurrentCell);
                    target.Bind(Input.GameActions.SelectBackAction, UIOperationPhase.Performed,
                        _ => { MoveSelection(-1); return UIOperationResult.Executed; });
                    target.Bind(Input.GameActions.SelectNextAction, UIOperationPhase.Performed,
                        _ => { MoveSelection(1); return UIOperationResult.Executed; });
                    _inputConnected = true;
                }

                // Each enable starts a new presentation session and makes it visible.
                _inputSession = _inputView.BeginPresentation();
                _inputView.SetPresentation(_inputSession, UIPresentationPhase.Visible);
            }
            else if (_inputView && _inputView.Router != null)
            {
                _inputView.SetPresentation(_inputSession, UIPresentationPhase.Hidden);
            }

            _isNavigationRegistered = canNavigate;
            SetSelectedEffect(canNavigate);

            if (canNavigate)
                RefreshLayoutAndSelection(true);
        }

        /// <summary>
        /// Ignored until navigation has been enabled once, because the selection target is set up
        /// there. Any earlier confirm binding is removed first, so there is at most one. A null
        /// command only clears the binding, and a null canExecute counts as always executable.
        /// </summary>
        public void SetConfirmCommand(Action command, Func<bool> canExecute = null)
        {
            if (!_inputConnected)
                return;

            var target = _inputView.SelectionTarget;
            target.Unbind(Input.GameActions.ConfirmAction);
            if (command == null)
                return;

            target.Bind(Input.GameActions.ConfirmAction, UIOperationPhase.Performed,
                _ => { command(); return UIOperationResult.Executed; },
                _ => canExecute?.Invoke() ?? true);
        }

        private void MoveSelection(int direction)
        {
            if (_cells.Count == 0)
                return;

            // Wraps around: with 4 cells, index 0 and direction -1 give (0 - 1 + 4) % 4 = 3, and
            // index 3 with +1 gives 0. With no selection, either direction selects 0.
            var nextIndex = _selectedIndex < 0
                ? 0
                : (_selectedIndex + direction + _cells.Count) % _cells.Count;

            SelectIndex(nextIndex);
            // The sound flag is true for a forward move.
            Sounds.UISoundPlayer.Instance?.PlayCursorSE(direction > 0);
        }

        private void SelectIndex(int index)
        {
            if (_cells.Count == 0)
                return;

            index = Mathf.Clamp(index, 0, _cells.Count - 1);

            SetSelectedEffect(false);
            _selectedIndex = index;
            // Moving the selection always recenters, even while navigation is not registered.
            SetSelectedEffect(_isNavigationRegistered);
            RefreshLayoutAndSelection(true);
        }

        private void SetSelectedEffect(bool isActive)
        {
            if (_selectedIndex < 0 || _selectedIndex >= _cells.Count)
                return;

            _cells[_selectedIndex].HandleSelectedEffect(isActive);
        }

        /// <summary>
        /// Canvases are updated before the padding is measured, and the layout is rebuilt after it
        /// so the new padding is in place before any centering.
        /// </summary>
        private void RefreshLayoutAndSelection(bool centerSelection)
        {
            if (!_scrollRect || !_viewport || !_content || !_layoutGroup)
                return;

            Canvas.ForceUpdateCanvases();
            UpdateHorizontalPadding();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);

            if (_cells.Count == 0)
            {
                // With no cells, the content's x is reset to 0 so no stale offset remains.
                _scrollRect.StopMovement();
                var resetPosition = _content.anchoredPosition;
                resetPosition.x = 0f;
                _content.anchoredPosition = resetPosition;
                return;
            }

            if (_inputConnected && CurrentCell)
            {
                var cell = CurrentCell;

                // Surface choice: the button's target graphic, else the cell image, else its text;
                // the cell's own shortcut raycaster is preferred over the view's.
                var target = cell.GetButton() ? cell.GetButton().targetGraphic : cell.GetImage();
                if (!target)
                    target = cell.GetText();
                _inputView.SelectionTarget.SetGeneratedSurface(target, target.canvas,
                    cell.InputShortcut?.Surface.Raycaster ?? _inputView.Raycaster);
                _inputView.SelectionTarget.SetOperationContext(cell);
            }

            if (centerSelection)
                CenterOnSelectedCell();
        }

        /// <summary>
        /// Each end padding is half of (viewport width minus that end cell's width), so the first
        /// or last active cell can sit at the viewport center. Example: viewport 800 and first cell
        /// 200 give a left padding of 300; a cell wider than the viewport gives 0. Only active
        /// RectTransform children count, and values are rounded up.
        /// </summary>
        private void UpdateHorizontalPadding()
        {
            RectTransform firstActiveCell = null;
            RectTransform lastActiveCell = null;
            for (var i = 0; i < _content.childCount; i++)
            {
                if (_content.GetChild(i) is not RectTransform child)
                    continue;

                if (!child.gameObject.activeSelf)
                    continue;

                firstActiveCell ??= child;
                lastActiveCell = child;
            }

            var evenLeftPadding = 0;
            var evenRightPadding = 0;
            if (firstActiveCell && lastActiveCell)
            {
                var viewportWidth = _viewport.rect.width;
                var firstCellBounds =
                    RectTransformUtility.CalculateRelativeRectTransformBounds(_viewport, firstActiveCell);
                var lastCellBounds =
                    RectTransformUtility.CalculateRelativeRectTransformBounds(_viewport, lastActiveCell);
                evenLeftPadding =
                    Mathf.CeilToInt(Mathf.Max(0f, (viewportWidth - firstCellBounds.size.x) * 0.5f));
                evenRightPadding =
                    Mathf.CeilToInt(Mathf.Max(0f, (viewportWidth - lastCellBounds.size.x) * 0.5f));
            }

            // When nothing changed, the layout is not marked dirty again, so repeated refreshes
            // don't keep scheduling rebuilds.
            if (_layoutGroup.padding.left == evenLeftPadding &&
                _layoutGroup.padding.right == evenRightPadding)
            {
                return;
            }

            _layoutGroup.padding.left = evenLeftPadding;
            _layoutGroup.padding.right = evenRightPadding;
            LayoutRebuilder.MarkLayoutForRebuild(_content);
        }

        /// <summary>
        /// Works in viewport space: viewport center at 0 and cell center at 150 give a delta of
        /// -150, shifting the content left. Content narrower than the viewport is centered as a
        /// whole. Otherwise the delta is clamped so the content's right edge stays at or past the
        /// viewport's right and its left edge at or before the viewport's left.
        /// </summary>
        private void CenterOnSelectedCell()
        {
            if (_selectedIndex < 0 || _selectedIndex >= _cells.Count)
                return;

            var cell = _cells[_selectedIndex].transform as RectTransform;
            if (cell == null)
                return;

            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_content);

            var viewportRect = _viewport.rect;
            var contentBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_viewport, _content);
            var cellBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(_viewport, cell);
            var delta = viewportRect.center.x - cellBounds.center.x;

            if (contentBounds.size.x <= viewportRect.width)
            {
                delta = viewportRect.center.x - contentBounds.center.x;
            }
            else
            {
                var minimumDelta = viewportRect.xMax - contentBounds.max.x;
                var maximumDelta = viewportRect.xMin - contentBounds.min.x;
                delta = Mathf.Clamp(delta, minimumDelta, maximumDelta);
            }

            // Stops inertia so leftover velocity doesn't move the content off the position set
            // below.
            _scrollRect.StopMovement();

            var anchoredPosition = _content.anchoredPosition;
            anchoredPosition.x += delta;
            _content.anchoredPosition = anchoredPosition;
        }
    }
}
