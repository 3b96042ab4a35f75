/*
 * Settings window built from tab buttons and pages, with visibility controlled through a
 * CanvasGroup. InitializeAsync wires the buttons and tabs once, hides every page, the window and
 * the confirmation panel, and then waits for all pages to initialize. Opening passes an open
 * guard, and the first open shows tab 0. Later opens reopen the last tab, and closing tells the
 * current page it closed. While the window or its confirmation panel is visible, each registers a
 * cancel handler. Cancel closes the confirmation panel first, then the whole window.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using TMPro;
using UI.Interaction;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.Settings
{
    [Serializable]
    public class SettingsPageEntry
    {
        public GameObject root;
        [SerializeField] private MonoBehaviour _pageController;

        /// <summary>
        /// Null when the assigned controller does not implement ISettingsPage. Such an entry's root
        /// is still shown and hidden with its tab.
        /// </summary>
        public ISettingsPage Page => _pageController as ISettingsPage;
    }

    public class SettingsView : MonoBehaviour
    {
        [SerializeField] private Button _openButton;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Button _closeButton;
        [SerializeField] SettingsTabButton[] _tabButtons;
        [SerializeField] SettingsPageEntry[] _pageEntries;

        [SerializeField] private GameObject _confirmationWindow;
        [SerializeField] private TextMeshProUGUI _confirmationText;
        [SerializeField] private TextMeshProUGUI _confirmationConfirmButtonText;
        [SerializeField] private Button _confirmationConfirmButton;
        [SerializeField] private Button _confirmationCancelButton;
        private readonly CompositeDisposable _tabClickSubscriptions = new CompositeDisposable();
        private int _currentTabIndex = -1;
        /// <summary>
        /// Optional check that replaces the default gameplay open policy when it is set.
        /// </summary>
        private Func<bool> _openGuard;
        private UnityAction _confirmationAction;
        private bool _isInitialized;
        private IDisposable _cancelTarget;
        private IDisposable _confirmationCancelTarget;
        public void ConfigureOpenGuard(Func<bool> guard)
        {
            _openGuard = guard;
        }

        public async UniTask InitializeAsync(System.Threading.CancellationToken ct, bool subscribesCancelSubAction = true)
        {
            if (_isInitialized)
            {
                return;
            }

            // A cancelled call throws before the flag is set, so initialization can be tried again
            // later.
            ct.ThrowIfCancellationRequested();
            // Set before the await, so a second call made while pages are still initializing
            // returns at once.
            _isInitialized = true;
            CacheConfirmationReferences();

            _closeButton.onClick.AddListener(Close);
            _openButton.onClick.AddListener(Open);
            _confirmationConfirmButton?.onClick.AddListener(ConfirmCurrentAction);
            _confirmationCancelButton?.onClick.AddListener(CloseConfirmation);

            // Each tab button gets its array position as its index. SwitchTab then uses that index
            // for both the button and page arrays.
            for (int i = 0; i < _tabButtons.Length; i++)
            {
                _tabButtons[i].Initialize(i);
                _tabButtons[i].OnTabClicked.Subscribe(SwitchTab).AddTo(_tabClickSubscriptions);
            }

            foreach (SettingsPageEntry entry in _pageEntries)
            {
                entry.root.SetActive(false);
            }

            SetVisible(false);
            CloseConfirmation();

            List<UniTask> initializeTasks = new List<UniTask>();
            foreach (SettingsPageEntry entry in _pageEntries)
            {
                if (entry.Page != null)
                {
                    initializeTasks.Add(entry.Page.InitializeAsync(ct));
                }
            }

            // Page initializations run at the same time, and this call finishes when the last one
            // does.
            await UniTask.WhenAll(initializeTasks);
        }

        private void Open()
        {
            // The configured guard decides if one exists; otherwise the gameplay window policy
            // does.
            if (!(_openGuard?.Invoke() ?? InGameWindowOpenPolicy.CanOpenGameplayWindow()))
            {
                return;
            }

            SetVisible(true);

            // The first open has no current tab, so it shows tab 0; SwitchTab calls that page's
            // OnPageOpen.
            if (_currentTabIndex < 0)
            {
                SwitchTab(0);
                return;
            }

            // Later opens keep the tab from the last session and only tell its page it opened
            // again.
            _pageEntries[_currentTabIndex].Page?.OnPageOpen();
        }

        private void Close()
        {
            if (_currentTabIndex >= 0 && _currentTabIndex < _pageEntries.Length)
            {
                // The current tab index is kept, so the next Open returns to this tab.
                _pageEntries[_currentTabIndex].Page?.OnPageClose();
            }

            CloseConfirmation();
            SetVisible(false);
        }

        /// <summary>Closes this window before another UI content owns input.</summary>
        public void CloseForCommonUIContentSwitch()
        {
            if (IsVisible())
            {
                Close();
            }
        }

        public bool IsVisible()
        {
            return _canvasGroup != null &&
                   _canvasGroup.alpha > 0f &&
                   _canvasGroup.blocksRaycasts;
        }

        public bool TryHandleCancelSubAction()
        {
            // While key-config input capture is active, the cancel is reported as handled but
            // nothing closes.
            if (Input.KeyConfigInputCapturePolicy.IsInputSuppressed)
            {
                return true;
            }

            if (!IsVisible())
            {
                return false;
            }

            // An open confirmation panel takes the cancel before the window does.
            if (_confirmationWindow != null && _confirmationWindow.activeSelf)
            {
                CloseConfirmation();
                return true;
            }

            Close();

            return true;
        }

        private void SwitchTab(int index)
        {
            // Clicking the current tab, or any index without both a page and a tab button, changes
            // nothing.
            if (index == _currentTabIndex)
            {
                return;
            }

            if (index < 0 || index >= _pageEntries.Length)
            {
                return;
            }

            if (index >= _tabButtons.Length)
            {
                return;
            }

            // The old page closes before the new one opens. Its button is made clickable again.
            if (_currentTabIndex >= 0 && _currentTabIndex < _pageEntries.Length && _currentTabIndex < _tabButtons.Length)
            {
                _pageEntries[_currentTabIndex].Page?.OnPageClose();
                _pageEntries[_currentTabIndex].root.SetActive(false);
                _tabButtons[_currentTabIndex].SetSelected(false);
            }

            _currentTabIndex = index;
            _pageEntries[index].root.SetActive(true);
            _pageEntries[index].Page?.OnPageOpen();
            _tabButtons[index].SetSelected(true);
        }

        private void SetVisible(bool visible)
        {
            _canvasGroup.alpha = visible ? 1f : 0f;
            _canvasGroup.interactable = visible;
            _canvasGroup.blocksRaycasts = visible;
            // Every visibility change drops the old cancel registration, so at most one exists. A
            // new one is registered only when the window becomes visible.
            _cancelTarget?.Dispose();
            _cancelTarget = visible
                ? Input.PlayerAction.PlayerActionMap.Instance.CancelInput.Register(
                    _canvasGroup.transform,
                    IsVisible,
                    () => TryHandleCancelSubAction(),
                    Input.PlayerAction.CancelTargetLayer.Window)
                : null;
        }

        private void CacheConfirmationReferences()
        {
            // Each reference is searched by child name only when it was not assigned in the
            // inspector.
            if (_confirmationWindow == null)
            {
                _confirmationWindow = FindChildGameObject("WindowConfirm");
            }

            if (_confirmationText == null)
            {
                _confirmationText = FindChildComponent<TextMeshProUGUI>("TextCheckConfirm");
            }

            if (_confirmationConfirmButton == null)
            {
                _confirmationConfirmButton = FindChildComponent<Button>("ButtonConfirm");
            }

            if (_confirmationConfirmButtonText == null)
            {
                // The button's label is searched under the same named object as the confirm
                // button.
                _confirmationConfirmButtonText = FindChildText("ButtonConfirm");
            }

            if (_confirmationCancelButton == null)
            {
                _confirmationCancelButton = FindChildComponent<Button>("ButtonCancel");
            }
        }

        private GameObject FindChildGameObject(string objectName)
        {
            // Includes inactive children and this object itself. The first Transform with a
            // matching name is returned.
            Transform[] children = GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (children[i].name == objectName)
                {
                    return children[i].gameObject;
                }
            }

            return null;
        }

        private T FindChildComponent<T>(string objectName) where T : Component
        {
            GameObject child = FindChildGameObject(objectName);
            return child != null ? child.GetComponent<T>() : null;
        }

        private TextMeshProUGUI FindChildText(string objectName)
        {
            GameObject child = FindChildGameObject(objectName);
            return child != null ? child.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        }

        /// <summary>
        /// Both keys are looked up as localized messages. A later call replaces the pending action
        /// of an earlier one.
        /// </summary>
        public void ShowConfirmation(string messageKey, string confirmTextKey, UnityAction onConfirm)
        {
            if (_confirmationText != null)
            {
                _confirmationText.text = Utility.Localization.LocalizedTextGetter.GetMessageData(messageKey);
            }

            if (_confirmationConfirmButtonText != null)
            {
                _confirmationConfirmButtonText.text = Utility.Localization.LocalizedTextGetter.GetMessageData(confirmTextKey);
            }

            _confirmationAction = onConfirm;
            SetConfirmationVisible(true);
        }

        public void ConfirmCurrentAction()
        {
            // The action is read before CloseConfirmation clears it. It runs after the panel is
            // hidden, so it can open a new confirmation that stays visible.
            UnityAction action = _confirmationAction;
            CloseConfirmation();
            action?.Invoke();
        }

        private void CloseConfirmation()
        {
            _confirmationAction = null;
            SetConfirmationVisible(false);
        }

        private void SetConfirmationVisible(bool visible)
        {
            // The previous cancel registration is always disposed, so showing the panel twice
            // cannot register two handlers.
            _confirmationCancelTarget?.Dispose();
            _confirmationCancelTarget = null;
            if (_confirmationWindow != null)
            {
                _confirmationWindow.SetActive(visible);
            }
            if (visible && UIInputCoordinator.Current)
            {
                // Cancel closes the panel while it is active; the registration goes through the
                // owner view of the panel's transform.
                _confirmationCancelTarget = UIInputCoordinator.Current
                    .GetOwnerView(_confirmationWindow.transform)
                    .RegisterCancel(CloseConfirmation, () => _confirmationWindow.activeSelf, null);
            }

            if (_confirmationConfirmButton != null)
            {
                // The confirm button is clickable only while the panel is shown.
                _confirmationConfirmButton.interactable = visible;
            }
        }

        private void OnDestroy()
        {
            // Removes both cancel registrations and the tab click subscriptions when the view is
            // destroyed.
            _cancelTarget?.Dispose();
            _confirmationCancelTarget?.Dispose();
            _tabClickSubscriptions.Dispose();
        }
    }
}
