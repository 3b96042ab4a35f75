/*
 * Drives the upper-left tabs, each pairing an input action with a shortcut button and an optional
 * scrollable page inside one ScrollRect viewport. Initialize checks the serialized references and
 * wires each button's input to TryToggle. It also subscribes to binding changes to refresh the
 * shortcut labels, then shows the initial tab. Present swaps the active page and the ScrollRect
 * content and saves the outgoing tab's scroll position. RestoreScrollAfterLayoutAsync then applies
 * the incoming tab's position after late update. A generation counter is bumped on each
 * presentation, reset, enable, disable and destroy, so restores scheduled earlier find a mismatch
 * and do nothing.
 */
using Cysharp.Threading.Tasks;
using Input;
using R3;
using System;
using System.Collections.Generic;
using Input.PlayerAction;
using Sounds;
using UnityEngine;
using UnityEngine.UI;
using Utility.SaveData;
using Utility.StringFormatter;

namespace UI
{
    public sealed class UpperLeftTabController : MonoBehaviour
    {
        /// <summary>
        /// Per-tab settings. scrollPosition is kept only at runtime and starts at 1.0, the top of a
        /// vertical ScrollRect's normalized range.
        /// </summary>
        [Serializable]
        private sealed class Tab
        {
            public GameActions action;
            public ButtonShortcutIcon button;
            public bool implemented;
            public RectTransform page;
            [NonSerialized] public float scrollPosition = 1.0f;
        }

        [SerializeField] private GameObject _tabContents;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private GameActions _initialTab = GameActions.ToggleMapTabAction;
        [SerializeField] private Tab[] _tabs;
        private readonly CompositeDisposable _subscriptions = new();
        private Tab _selectedTab;
        private bool _initialized;
        /// <summary>
        /// Each restore task captures this value when it is scheduled and applies its scroll only
        /// if the value is still unchanged.
        /// </summary>
        private int _presentationGeneration;
        /// <summary>
        /// True while a restore is pending. The viewport does not yet show the tab's own position,
        /// so it must not be saved back into scrollPosition.
        /// </summary>
        private bool _awaitingLayout;

        public GameActions? SelectedTab => _selectedTab?.action;

        /// <summary>
        /// Later calls return at once. ValidateReferences throws before any state changes, so a
        /// failed check leaves the controller uninitialized.
        /// </summary>
        public void Initialize()
        {
            if (_initialized) return;
            ValidateReferences();
            enabled = true;
            foreach (var tab in _tabs)
            {
                tab.button.Initialize(tab.implemented);
                if (tab.page) tab.page.gameObject.SetActive(false);
                // foreach gives each iteration its own tab variable, so each button's callback
                // toggles its own action.
                tab.button.ConnectInput(tab.action, () => TryToggle(tab.action));
            }
            _subscriptions.Add(ActionTagReplacer.BindingsChanged.Subscribe(_ => RefreshShortcuts()));
            _initialized = true;
            RefreshShortcuts();
            // Validation has already ensured that a tab matching _initialTab exists and is
            // implemented.
            Present(Array.Find(_tabs, tab => tab.action == _initialTab));
        }

        /// <summary>
        /// Requires the controller and every button to sit outside _tabContents and every action to
        /// be unique. Every implemented tab needs a page, and each page must be unique and a direct
        /// child of the viewport.
        /// </summary>
        private void ValidateReferences()
        {
            if (!_tabContents || !_scrollRect || _tabs == null || _tabs.Length == 0 || transform.IsChildOf(_tabContents.transform))
                throw new InvalidOperationException("Upper-left tabs require content, ScrollRect and a controller outside the content.");
            var actions = new HashSet<GameActions>();
            var pages = new HashSet<RectTransform>();
            foreach (var tab in _tabs)
            {
                if (tab == null || !tab.button || !actions.Add(tab.action) ||
                    tab.button.transform.IsChildOf(_tabContents.transform) ||
                    (tab.implemented && !tab.page) || (tab.page && (!pages.Add(tab.page) || tab.page.parent != _scrollRect.viewport)))
                    throw new InvalidOperationException("Upper-left tab references are missing, duplicated or outside the viewport.");
                _ = PlayerActionMap.Instance.GetUpperLeftTabAction(tab.action);
            }
            var initialTab = Array.Find(_tabs, tab => tab.action == _initialTab);
            if (initialTab == null || !initialTab.implemented)
                throw new InvalidOperationException("The initial upper-left tab must be implemented.");
        }

        /// <summary>
        /// Returns false and changes nothing when the controller is uninitialized or disabled,
        /// input is suppressed, or no gameplay window may open. It also does so when the tab is
        /// missing, unimplemented or not interactable. Toggling the open tab closes everything, and
        /// the sound call gets true after opening and false after closing.
        /// </summary>
        public bool TryToggle(GameActions action)
        {
            if (!_initialized || !isActiveAndEnabled || KeyConfigInputCapturePolicy.IsInputSuppressed ||
                !InGameWindowOpenPolicy.CanOpenGameplayWindow()) return false;
            var tab = Array.Find(_tabs, candidate => candidate.action == action);
            if (tab == null || !tab.implemented || !tab.button.CanInteract) return false;
            Present(_selectedTab == tab ? null : tab);
            UISoundPlayer.Instance?.PlayConfirmSE(_selectedTab != null);
            return true;
        }

        /// <summary>
        /// Sets the stored position back to the top. If this tab is showing, a fresh restore is
        /// started, and _awaitingLayout stops Present or OnDisable from overwriting 1.0 first.
        /// While the controller is inactive, OnEnable schedules the restore instead.
        /// </summary>
        public void ResetScrollPosition(GameActions action)
        {
            if (!_initialized) return;
            var tab = Array.Find(_tabs, candidate => candidate.action == action);
            if (tab == null || !tab.implemented) return;
            tab.scrollPosition = 1.0f;
            if (_selectedTab != tab) return;
            _scrollRect.StopMovement();
            _awaitingLayout = true;
            var generation = ++_presentationGeneration;
            if (isActiveAndEnabled)
                RestoreScrollAfterLayoutAsync(tab, generation).Forget();
        }

        private void Present(Tab next)
        {
            // The position is saved only when no restore is pending; otherwise it is the previous
            // page's leftover value.
            if (_selectedTab != null && !_awaitingLayout)
                _selectedTab.scrollPosition = _scrollRect.verticalNormalizedPosition;
            _scrollRect.StopMovement();
            _selectedTab = next;
            // The counter is bumped even when next is null, so closing all tabs also cancels a
            // pending restore.
            var generation = ++_presentationGeneration;
            foreach (var tab in _tabs)
            {
                tab.button.SetSelected(tab == next);
                if (tab.page) tab.page.gameObject.SetActive(tab == next);
            }
            _scrollRect.content = next != null ? next.page : null;
            _tabContents.SetActive(next != null);
            _awaitingLayout = next != null;
            if (next != null) RestoreScrollAfterLayoutAsync(next, generation).Forget();
        }

        private async UniTask RestoreScrollAfterLayoutAsync(
            Tab tab, int generation)
        {
            // Waits until after late update so the newly activated page has been laid out. The
            // check then drops the task if the controller was destroyed or disabled, or if a newer
            // request replaced it.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            if (!this || !isActiveAndEnabled || generation != _presentationGeneration || _selectedTab != tab) return;
            // Rebuilds layout now so the normalized position maps onto the new content height.
            Canvas.ForceUpdateCanvases();
            _scrollRect.verticalNormalizedPosition = tab.scrollPosition;
            _awaitingLayout = false;
        }

        private void RefreshShortcuts()
        {
            foreach (var tab in _tabs)
            {
                var key = ZalraliaSaveDataAccessor.GetKeyConfigDisplayName(tab.action, KeyConfigMode.Keyboard);
                // A tab with no keyboard binding gets an empty label; a binding shown as M becomes
                // "[M]".
                tab.button.SetShortcut(string.IsNullOrEmpty(key) ? string.Empty : $"[{key}]");
            }
        }

        /// <summary>
        /// Refreshes the labels and schedules a new restore for the selected tab, because OnDisable
        /// invalidated any pending one.
        /// </summary>
        private void OnEnable()
        {
            if (!_initialized) return;
            RefreshShortcuts();
            if (_selectedTab != null)
            {
                _awaitingLayout = true;
                RestoreScrollAfterLayoutAsync(
                    _selectedTab, ++_presentationGeneration).Forget();
            }
        }

        /// <summary>
        /// Keeps the live position unless a restore is still pending, then bumps the counter so
        /// that restore cancels itself.
        /// </summary>
        private void OnDisable()
        {
            if (_selectedTab != null && !_awaitingLayout)
                _selectedTab.scrollPosition = _scrollRect.verticalNormalizedPosition;
            _presentationGeneration++;
        }

        /// <summary>
        /// Cancels any pending restore and ends the binding-change subscription.
        /// </summary>
        private void OnDestroy()
        {
            _presentationGeneration++;
            _subscriptions.Dispose();
        }
    }
}
