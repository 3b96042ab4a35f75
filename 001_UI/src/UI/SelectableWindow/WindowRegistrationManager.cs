/*
 * Adds and removes windows in a list that it shares with the operation manager. It keeps the
 * caller's current index pointing at a valid entry, or at -1 once the list is empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UI.SelectableWindow.Managers;

namespace UI.SelectableWindow
{
    /// <summary>
    /// ウィンドウの登録と管理を担うマネージャークラス
    /// </summary>
    public class WindowRegistrationManager
    {
        private readonly List<ISelectableWindow> _windows;

        public WindowRegistrationManager(List<ISelectableWindow> windows)
        {
            this._windows = windows;
        }

        /// <summary>
        /// ウィンドウを登録する
        /// </summary>
        public bool RegisterWindow(ISelectableWindow window, int currentIndex, ref int newIndex)
        {
            // Duplicates are rejected and newIndex is left as it was.
            if (_windows.Contains(window)) return false;

            _windows.Add(window);
            // The window was just appended, so its index is Count - 1.
            newIndex = _windows.IndexOf(window);
            return true;
        }

        /// <summary>
        /// ウィンドウの登録を解除する
        /// </summary>
        public bool UnregisterWindow(ISelectableWindow window, ref int currentIndex)
        {
            int removedIndex = _windows.IndexOf(window);
            _windows.Remove(window);
            // Keeps the index on the same window when an earlier one is removed. For example, with
            // [A, B, C], current 2 (C) and A removed, the index becomes 1 and still points at C.
            if (removedIndex >= 0 && removedIndex < currentIndex) currentIndex--;

            if (_windows.Count > 0)
            {
                // Covers removal of the current window itself. With [A, B, C], current 2 and C
                // removed, index 2 is clamped to 1 (B).
                currentIndex = Mathf.Clamp(currentIndex, 0, _windows.Count - 1);
                return true;
            }

            // An empty list has no current window, so the index becomes -1 and false is returned.
            currentIndex = -1;
            return false;
        }

        /// <summary>
        /// 指定した型のウィンドウを取得する
        /// </summary>
        public T FindRegisteredWindow<T>() where T : ISelectableWindow
        {
            // Returns the first registered window of type T in registration order, or default for
            // T when none matches.
            foreach (var window in _windows)
            {
                if (window is T result)
                    return result;
            }
            return default;
        }
    }
}
