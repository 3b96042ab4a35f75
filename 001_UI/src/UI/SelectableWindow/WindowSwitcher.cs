/*
 * Front component for window selection. It owns the list of selectable windows and the current
 * index, which starts at -1 for no selection. It hands that same list to a registration manager
 * and an operation manager, passing the index to them by reference. Initialize must run before any
 * register or unregister call, because it creates both managers.
 */
using System;
using System.Collections.Generic;
using UI.SelectableWindow.Managers;
using UnityEngine;

namespace UI.SelectableWindow
{
    /// <summary>
    /// ウィンドウの切り替えを制御するクラス
    /// </summary>
    public class WindowSwitcher : MonoBehaviour
    {
        [SerializeField] private List<WindowUIManagerBase> _uiManagers = new List<WindowUIManagerBase>();
        /// <summary>
        /// The single list shared by both managers, so a registration is visible to selection moves
        /// straight away.
        /// </summary>
        private readonly List<ISelectableWindow> _windows = new List<ISelectableWindow>();
        private int _currentIndex = -1;
        private WindowRegistrationManager _windowRegistrationManager;
        private WindowOperationManager _windowOperationManager;

        public List<WindowUIManagerBase> UIManagers => _uiManagers;

        public void Initialize()
        {
            // Both managers get the same list instance.
            _windowRegistrationManager = new WindowRegistrationManager(_windows);
            _windowOperationManager = new WindowOperationManager(_windows);
        }

        /// <summary>
        /// ウィンドウを登録する
        /// </summary>
        public void RegisterWindow(ISelectableWindow window)
        {
            // Unselects the old current window before registration moves the index to the new
            // window. The new window is not selected here.
            if (_currentIndex > -1)
            {
                _windows[_currentIndex].UnSelect();
            }

            // On success, _currentIndex becomes the index of the newly added window.
            _windowRegistrationManager.RegisterWindow(window, _currentIndex, ref _currentIndex);
        }

        /// <summary>
        /// ウィンドウの登録を解除する
        /// </summary>
        public void UnregisterWindow(ISelectableWindow window, bool restoreSelection = true)
        {
            _windowRegistrationManager.UnregisterWindow(window, ref _currentIndex);
            if (restoreSelection)
            {
                // Reselects the first window. On an empty list this does nothing, because index 0
                // is out of range and the index stays -1.
                _windowOperationManager.SetWindowWithIndex(0, ref _currentIndex);
            }
        }

        /// <summary>
        /// 現在選択中のウィンドウを返す
        /// </summary>
        public ISelectableWindow GetCurrent()
        {
            // Returns null when nothing is selected or the index is outside the list.
            if (_currentIndex < 0 || _currentIndex >= _windows.Count) return null;

            return _windows[_currentIndex];
        }

        public bool HasCancelableWindow()
        {
            // True if any registered window, selected or not, implements ICancelableWindow and
            // allows closing by cancel.
            foreach (ISelectableWindow window in _windows)
            {
                if (window is ICancelableWindow cancelableWindow && cancelableWindow.CanCloseByCancelAction)
                    return true;
            }

            return false;
        }
    }
}
