/*
 * Moves the selection between registered windows, using a list it shares with the registration
 * manager. The caller owns the current index and passes it by reference. Each move first unselects
 * the window at the old index, then updates the index and selects the new one. This keeps at most
 * one window in the selected state when the index starts out valid.
 */
using System.Collections.Generic;
using UnityEngine;
using UI.SelectableWindow.Managers;

namespace UI.SelectableWindow
{
    /// <summary>
    /// ウィンドウの操作（移動・選択・切り替え）を一手に担うマネージャークラス
    /// </summary>
    public class WindowOperationManager
    {
        private readonly List<ISelectableWindow> _windows;

        public WindowOperationManager(List<ISelectableWindow> windows)
        {
            this._windows = windows;
        }

        /// <summary>
        /// ウィンドウを方向指定で切り替える
        /// </summary>
        public void SwitchWindow(int direction, ref int currentIndex)
        {
            // With no windows there is nothing to select, and the index is left unchanged.
            if (_windows.Count == 0) return;

            // Unselects at the incoming index, so currentIndex must point at an existing window
            // here.
            UnSelectWindow(currentIndex);
            currentIndex += direction;

            // Wraps around the ends. With 3 windows, index 2 plus 1 becomes 0, and index 0 minus 1
            // becomes 2. A step larger than 1 resets to the first or last window instead of
            // wrapping by modulo.
            if (currentIndex >= _windows.Count)
            {
                currentIndex = 0;
            }
            if (currentIndex < 0)
            {
                currentIndex = _windows.Count - 1;
            }

            SelectWindow(currentIndex);
        }

        /// <summary>
        /// 指定したウィンドウに切り替える
        /// </summary>
        public void SetWindowWithType(ISelectableWindow window, ref int currentIndex)
        {
            // Windows that are not registered are ignored, and the selection stays as it was.
            if (!_windows.Contains(window)) return;

            UnSelectWindow(currentIndex);
            currentIndex = _windows.IndexOf(window);
            SelectWindow(currentIndex);
        }

        /// <summary>
        /// インデックス指定でウィンドウを切り替える
        /// </summary>
        public void SetWindowWithIndex(int moveToIndex, ref int currentIndex)
        {
            // Out-of-range targets are ignored, which includes any target when the list is empty.
            if (moveToIndex < 0 || moveToIndex >= _windows.Count) return;

            // Reselecting the current index skips UnSelect and just calls Select again on the same
            // window.
            if (moveToIndex != currentIndex)
            {
                UnSelectWindow(currentIndex);
                currentIndex = moveToIndex;
            }
            SelectWindow(moveToIndex);
        }

        private void SelectWindow(int index)
        {
            _windows[index].Select();
        }

        private void UnSelectWindow(int index)
        {
            _windows[index].UnSelect();
        }
    }
}
