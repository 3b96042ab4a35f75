/*
 * Combines several WindowWithCells columns into one window. Left and right input switch which
 * column is selected and wrap at both ends, and each column keeps its own row position. Select and
 * UnSelect add and remove the left/right handlers on the shared PlayerActionMap actions, and they
 * pass selection on to the current column only. A list with one entry per column stores the last
 * row index of each column. Returning to a column restores that row, clamped to the column's cell
 * count. Cancel hides the window object and then closes the window.
 */
using System;
using System.Collections.Generic;
using Input.PlayerAction;
using UnityEngine;
using UnityEngine.InputSystem;
using UI.Tips;
using Harvestable;
using Sounds;

namespace UI.SelectableWindow.ISelectableWindows
{
    /// <summary>
    /// 複数のWindowWithCellsを縦型に並列配置した複合Windowクラス。
    /// 各列は独立した横Window（WindowWithCells）として動作し、
    /// 横移動で列を切り替える。
    /// </summary>
    public class CompositeGridWindow : WindowBase
    {
        /// <summary>
        /// Columns in left-to-right order; _currentColumnIndex indexes this list and is kept in
        /// 0..Count-1 by the modulo steps below.
        /// </summary>
        private readonly List<WindowWithCells> _columnWindows;
        private int _currentColumnIndex;
        private GameObject _windowObject;

        // サウンドフラグ
        private const bool SoundTrue = true;
        private const bool SoundFalse = false;

        // 各列の縦位置を記憶（列切り替え時に復元するため）
        private readonly List<int> _columnVerticalPositions;

        // ハンドラーキャッシュ（デリゲート生成を避ける）
        private readonly Action<InputAction.CallbackContext> _moveLeftHandler;
        private readonly Action<InputAction.CallbackContext> _moveRightHandler;
        private readonly Action<InputAction.CallbackContext> _moveUpHandler;
        private readonly Action<InputAction.CallbackContext> _moveDownHandler;

        public CompositeGridWindow(WindowSwitcher switcher, List<WindowWithCells> columnWindows, GameObject windowObject) : base(switcher)
        {
            // A null or empty list is rejected here, so every later index into _columnWindows has
            // at least one column to land on.
            if (columnWindows == null || columnWindows.Count == 0)
            {
                throw new ArgumentException("columnWindows must contain at least one column.");
            }

            _windowObject = windowObject;
            _columnWindows = columnWindows;
            // Starts with one zero per column, so a column visited for the first time opens at its
            // first cell.
            _columnVerticalPositions = new List<int>(new int[columnWindows.Count]);

            // ハンドラーを事前にキャッシュ
            _moveLeftHandler = OnSelectLeftPerformed;
            _moveRightHandler = OnSelectRightPerformed;
            _moveUpHandler = OnSelectUpPerformed;
            _moveDownHandler = OnSelectDownPerformed;

            CancelActionPerformed += OnCancelPerformed;
        }

        // --- 選択・入力ハンドラ ---
        public override void Select()
        {
            base.Select();
            // Only left/right are bound here. UnSelect must remove the same delegates, or each
            // Select would add another handler and one press would move several columns.
            PlayerActionMap.Instance.GetSelectLeftAction().performed += _moveLeftHandler;
            PlayerActionMap.Instance.GetSelectRightAction().performed += _moveRightHandler;
            // Selection goes to the current column only, so that column's own input handling runs
            // while this window is selected.
            GetCurrentColumnWindow().Select();
        }

        public override void UnSelect()
        {
            base.UnSelect();
            PlayerActionMap.Instance.GetSelectLeftAction().performed -= _moveLeftHandler;
            PlayerActionMap.Instance.GetSelectRightAction().performed -= _moveRightHandler;
            GetCurrentColumnWindow().UnSelect();
        }

        // --- 現在の列取得 ---
        private WindowWithCells GetCurrentColumnWindow()
        {
            return _columnWindows[_currentColumnIndex];
        }

        // --- 左移動：前の列へ移動（ループ）---
        private void OnSelectLeftPerformed(InputAction.CallbackContext context)
        {
            // Input taken by the harvestable summary's scroll wheel, or input that arrives while a
            // common overlay blocks background interaction, does not switch columns.
            if (HarvestableSummaryScrollView.ConsumesWheelInput(context))
            {
                return;
            }

            if (CommonUIOverlayInputPolicy.IsBackgroundInteractionBlocked)
            {
                return;
            }

            // 現在の列の縦位置を記憶
            var currentColumn = GetCurrentColumnWindow();
            // The row is saved before UnSelect so that leaving and coming back returns to the same
            // row.
            _columnVerticalPositions[_currentColumnIndex] = currentColumn.GetCellIndex().GetCurrent();

            // 現在の列を非選択
            currentColumn.UnSelect();

            // 前の列へ（ループ移動）
            _currentColumnIndex = (_currentColumnIndex - 1 + _columnWindows.Count) % _columnWindows.Count;

            // 新しい列を選択し、記憶しておいた縦位置を復元
            var newColumn = GetCurrentColumnWindow();
            int savedVerticalPosition = _columnVerticalPositions[_currentColumnIndex];

            // 列のサイズに合わせて位置を調整
            int maxIndex = newColumn.GetCellComponentsList().Count;
            // A saved row past the end of a shorter column is pulled back to its last cell: row 4
            // in a column of 3 cells becomes 2.
            if (savedVerticalPosition >= maxIndex)
            {
                savedVerticalPosition = maxIndex - 1;
            }

            // The row is set before Select, so the column is selected with the restored cell
            // already current.
            newColumn.GetCellIndex().SetCurrent(savedVerticalPosition);
            newColumn.Select();

            // サウンドは左=true、右=falseの規約
            PlayCursorSE(SoundTrue);
        }

        // --- 右移動：次の列へ移動（ループ）---
        private void OnSelectRightPerformed(InputAction.CallbackContext context)
        {
            if (HarvestableSummaryScrollView.ConsumesWheelInput(context))
            {
                return;
            }

            if (CommonUIOverlayInputPolicy.IsBackgroundInteractionBlocked)
            {
                return;
            }

            // 現在の列の縦位置を記憶
            var currentColumn = GetCurrentColumnWindow();
            _columnVerticalPositions[_currentColumnIndex] = currentColumn.GetCellIndex().GetCurrent();

            // 現在の列を非選択
            currentColumn.UnSelect();

            // 次の列へ（ループ移動）
            _currentColumnIndex = (_currentColumnIndex + 1) % _columnWindows.Count;

            // 新しい列を選択し、記憶しておいた縦位置を復元
            var newColumn = GetCurrentColumnWindow();
            int savedVerticalPosition = _columnVerticalPositions[_currentColumnIndex];

            // 列のサイズに合わせて位置を調整
            int maxIndex = newColumn.GetCellComponentsList().Count;
            if (savedVerticalPosition >= maxIndex)
            {
                savedVerticalPosition = maxIndex - 1;
            }

            newColumn.GetCellIndex().SetCurrent(savedVerticalPosition);
            newColumn.Select();

            // サウンドは左=true、右=falseの規約
            PlayCursorSE(SoundFalse);
        }

        // --- 上移動：現在の列内で上へ ---
        private void OnSelectUpPerformed(InputAction.CallbackContext context)
        {
            if (TipsInputPolicy.IsBlocked)
            {
                return;
            }

            // Up maps to the column's cell index MoveLeft and down to MoveRight; the tips-input
            // block is the only check here.
            GetCurrentColumnWindow().GetCellIndex().MoveLeft();
            // サウンドは上=true、下=falseの規約
            PlayCursorSE(SoundTrue);
        }

        // --- 下移動：現在の列内で下へ ---
        private void OnSelectDownPerformed(InputAction.CallbackContext context)
        {
            if (TipsInputPolicy.IsBlocked)
            {
                return;
            }

            GetCurrentColumnWindow().GetCellIndex().MoveRight();
            // サウンドは上=true、下=falseの規約
            PlayCursorSE(SoundFalse);
        }

        /// <summary>
        /// Null when the window object is missing or destroyed, using Unity's overloaded bool
        /// check.
        /// </summary>
        protected override Transform CancelRoot =>
            _windowObject ? _windowObject.transform : null;

        // --- キャンセル処理 ---
        private void OnCancelPerformed()
        {
            // The window object is deactivated before Close runs.
            _windowObject.SetActive(false);
            Close();
        }

        // --- サウンド ---
        private void PlayCursorSE(bool soundTrue)
        {
            // The flag is passed through unchanged; nothing plays when there is no UISoundPlayer
            // instance.
            if (soundTrue)
            {
                UISoundPlayer.Instance?.PlayCursorSE(true);
            }
            else
            {
                UISoundPlayer.Instance?.PlayCursorSE(false);
            }
        }
    }
}
