/*
 * Adds a row of cloned cells and a movable cursor to WindowBase. Open destroys any old cells,
 * duplicates the template through CellCreator, restores the last cursor position, shows the parent
 * object, then runs the base open. A CellIndex holds the focused position, and each move switches
 * the selected effect off on the old cell, updates the index and switches it on for the new cell.
 * Switching it on also moves the generated input surface to that cell and centres a scroll view on
 * it. _cachedIndex keeps the position across UnSelect and reopening, clamped to the new cell
 * count.
 */
using System.Collections.Generic;
using GameState;
using Input;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.UI;

namespace UI.SelectableWindow.ISelectableWindows
{
    /// <summary>
    /// 같은 방식으로 구성되고 복제를 필요로 하는 셀이 여러개 있는 창에서 사용되는 추상 클래스입니다.(입력 받기, 브로드캐스팅, 셀 관리 등)
    /// </summary>
    public abstract class WindowWithCells : WindowBase
    {
        /// <summary>
        /// Built with the constructor's cell count; SetIndex can replace it.
        /// </summary>
        private CellIndex _cellIndex;
        private readonly LayoutGroup _layoutGroup;
        private readonly CellComponents _cellComponents;
        private List<CellComponents> _cells;
        private readonly Transform _parent;
        private ScrollRect _scrollRect;
        /// <summary>
        /// Last cursor position, written on every CursorMove and UnSelect and restored by Open.
        /// </summary>
        private int _cachedIndex;
        protected override Transform CancelRoot => _parent;

        protected WindowWithCells(
            WindowSwitcher switcher,
            LayoutGroup layoutGroup,
            int cellCount,
            CellComponents cellComponents,
            Transform parent) : base(switcher)
        {
            _parent = parent;
            _layoutGroup = layoutGroup;
            _cellComponents = cellComponents;
            _cellIndex = new CellIndex(cellCount);
        }

        /// <summary>
        /// 입력을 받기 시작합니다.
        /// </summary>
        public override void Select()
        {
            base.Select();
            SubscribeSelection();
            CursorMove(true);
        }
        
        /// <summary>
        /// 입력 받기를 종료합니다.
        /// </summary>
        public override void UnSelect()
        {
            base.UnSelect();
            UnSubscribeSelection();

            // Saved before the highlight is removed, so reopening returns to the same cell.
            _cachedIndex = _cellIndex.GetCurrent();
            CursorMove(false);
        }

        public void SetInputScrollRect(ScrollRect scrollRect)
        {
            _scrollRect = scrollRect;
            if (_scrollRect)
            {
                // Zero sensitivity stops wheel scrolling, so the view moves only through
                // ScrollRectSelectionCenterer.
                _scrollRect.scrollSensitivity = 0f;
            }
        }

        public override void InitializeInput(UIInputView view)
        {
            // Same early return as the base, so the back and next bindings are added only once per
            // view.
            if (InputView == view)
            {
                return;
            }

            base.InitializeInput(view);

            // SelectBack and SelectNext step the cursor through CellIndex.MoveLeft and MoveRight.
            view.SelectionTarget.Bind(
                GameActions.SelectBackAction,
                UIOperationPhase.Performed,
                _ =>
                {
                    HandleCellInput(false);
                    return UIOperationResult.Executed;
                });
            view.SelectionTarget.Bind(
                GameActions.SelectNextAction,
                UIOperationPhase.Performed,
                _ =>
                {
                    HandleCellInput(true);
                    return UIOperationResult.Executed;
                });
        }

        protected virtual void SubscribeSelection()
        {
        }

        public virtual void UnSubscribeSelection()
        {
        }

        protected void BindCellConfirmation(CellComponents cell, int index)
        {
            if (!cell)
            {
                return;
            }

            UIActionTarget target = cell.InputShortcut;
            // ConfirmAction is a candidate on a cell only when a confirmation handler exists and
            // that cell has focus; other actions always are.
            target.SetActionCandidate(action =>
                action != GameActions.ConfirmAction ||
                (HasConfirmation && GetCurrentIndex() == index));

            BindConfirmation(target, () => GetCurrentIndex() == index);
        }

        public override void Open(int cellCount)
        {
            DestroyCells();
            // CellCreator receives the input predicate, the jump-to-index handler and the confirm
            // binder, so each new cell can take focus and support hold-to-confirm.
            _cells = CellCreator.DuplicateSelectableCells(
                InputView,
                cellCount,
                _layoutGroup,
                _cellComponents,
                () => IsInputSelected,
                HandleCellInput,
                BindCellConfirmation);

            // The layout is rebuilt before the highlight is shown, so scroll centring uses final
            // cell positions.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_layoutGroup.transform as RectTransform);
            // Example: reopening with 2 cells after the cursor was on index 4 puts it at 1.
            _cachedIndex = Mathf.Clamp(_cachedIndex, 0, _cells.Count - 1);
            _cellIndex.SetCurrent(_cachedIndex);
            ActivateGameObject();
            
            base.Open(cellCount);
        }

        public override void Close()
        {
            // The parent is hidden before the base close runs.
            DeActivateGameObject();
            base.Close();
        }

        private void ActivateGameObject()
        {
            _parent.gameObject.SetActive(true);
        }

        protected void DeActivateGameObject()
        {
            if (!_parent || !_parent.gameObject.activeInHierarchy)
            {
                return;
            }

            _parent.gameObject.SetActive(false);
        }

        /// <summary>
        /// Jumps to an absolute index clamped to the cells; for example, 7 with 5 cells lands on 4.
        /// It plays the forward cursor sound.
        /// </summary>
        protected void HandleCellInput(int value)
        {
            if (!CanMoveCursor())
            {
                return;
            }

            value = Mathf.Clamp(value, 0, _cells.Count - 1);
            CursorMove(false);
            _cellIndex.SetCurrent(value);
            CursorMove(true);

            PlayCursorSE(true);
        }

        private void HandleCellInput(bool moveRight)
        {
            if (!CanMoveCursor())
            {
                return;
            }
            
            CursorMove(false);
            
            if (moveRight)
            {
                _cellIndex.MoveRight();
            }
            else
            {
                _cellIndex.MoveLeft();
            }
            
            CursorMove(true);
            
            PlayCursorSE(moveRight);
        }

        /// <summary>
        /// Used both to show and to hide the highlight, and records the current index in
        /// _cachedIndex either way.
        /// </summary>
        protected virtual void CursorMove(bool willSelectCell)
        {
            if (!TryGetCurrentCell(out CellComponents cell))
            {
                return;
            }

            cell.HandleSelectedEffect(willSelectCell);

            if (willSelectCell)
            {
                if (InputView && cell.InputShortcut)
                {
                    // Moves the generated selection surface onto the focused cell's shortcut
                    // graphic, canvas and raycaster.
                    InputView.SelectionTarget.SetGeneratedSurface(
                        cell.InputShortcut.Surface.Graphic,
                        cell.InputShortcut.Surface.Canvas,
                        cell.InputShortcut.Surface.Raycaster);
                }

                RectTransform cellRect = cell ? cell.transform as RectTransform : null;
                ScrollRectSelectionCenterer.CenterOn(_scrollRect, cellRect);
            }

            _cachedIndex = _cellIndex.GetCurrent();
        }
        
        /// <summary>
        /// 데이터상 포커스와 UI 강조 상태를 동기화합니다.
        /// 이동음을 재생하지 않습니다.
        /// </summary>
        public void SyncIndex()
        {
            // Sets the effect on every cell without playing a sound. It repeats CursorMove
            // (surface and scroll) only while this window holds input.
            if (_cells == null || _cellIndex == null)
            {
                return;
            }

            int index = _cellIndex.GetCurrent();

            for (int i = 0; i < _cells.Count; i++)
            {
                CellComponents cell = _cells[i];
                if (cell)
                {
                    cell.HandleSelectedEffect(i == index);
                }
            }

            _cachedIndex = index;

            if (IsInputSelected)
            {
                CursorMove(true);
            }
        }

        private bool CanMoveCursor()
        {
            return _cellIndex != null && _cellIndex.Count > 0 && _cells != null && _cells.Count > 0;
        }

        private bool TryGetCurrentCell(out CellComponents cell)
        {
            cell = null;
            if (!CanMoveCursor())
            {
                return false;
            }

            // The index is clamped to the smaller of the index count and the cell list, then
            // written back. For example, with a count of 5, 3 cells and a current index of 4, it
            // becomes 2.
            int maxIndex = Mathf.Min(_cellIndex.Count, _cells.Count) - 1;
            if (maxIndex < 0)
            {
                return false;
            }

            int index = Mathf.Clamp(_cellIndex.GetCurrent(), 0, maxIndex);
            _cellIndex.SetCurrent(index);
            cell = _cells[index];
            return cell != null;
        }

        public CellIndex GetCellIndex()
        {
            return _cellIndex;
        }

        public int GetCurrentIndex()
        {
            return _cellIndex.GetCurrent();
        }

        public List<CellComponents> GetCellComponentsList()
        {
            return _cells;
        }

        public void SetIndex(CellIndex index)
        {
            _cellIndex = index;
        }

        private void PlayCursorSE(bool moveRight)
        {
            Sounds.UISoundPlayer.Instance?.PlayCursorSE(moveRight);
        }

        protected void DestroyCells()
        {
            if (_cells is null)
            {
                return;
            }

            // The highlight is removed first. Each cell is deactivated before Object.Destroy
            // because Unity destroys objects only at the end of the frame.
            CursorMove(false);
            foreach (CellComponents cell in _cells)
            {
                if (cell)
                {
                    cell.gameObject.SetActive(false);
                    Object.Destroy(cell.gameObject);
                }
            }
                
            _cells.Clear();
        }
        /// <summary>
        /// Selection hooks and cells are removed before the base dispose tears down input and
        /// state.
        /// </summary>
        public override void Dispose()
        {
            UnSubscribeSelection();
            DestroyCells();
            base.Dispose();
        }
    }
}
