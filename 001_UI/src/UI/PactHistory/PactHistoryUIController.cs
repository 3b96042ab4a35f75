/*
 * Shows the history of pact snapshots as a window with two modes: a horizontal scroll of
 * selectable cells, and an overview grid built by PactHistoryOverviewView. Initialize fills the
 * cells from PactHistoryStore and follows its Added event, and InitializeNavigation binds the open
 * and close shortcuts; TryOpen refuses until both have run. Each open starts a session that takes
 * input blocks, a presentation scope and a game pause. Close, AbortSession, OnDisable and
 * OnDestroy give these back. A generation counter lets a deferred close ignore a session that was
 * aborted or replaced in the meantime.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using GameState;
using Input.PlayerAction;
using UI;
using UI.Interaction;
using UI.SelectableWindow;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace UI.PactHistory
{
    public class PactHistoryUIController : MonoBehaviour, IPauseSource
    {
        [SerializeField] PactCellComponents _cellTemplate;
        [SerializeField] PactNameCell _overviewNameCellTemplate;
        [SerializeField] HorizontalSelectionScrollView _selectionScrollView;
        [SerializeField] GameObject _normalViewRoot;
        [SerializeField] Image _normalViewBackground;
        [SerializeField] ToggleSwitchVisuals _toggleSwitchTemplate;
        [SerializeField] RectTransform _overviewViewportLayout;
        [SerializeField] RectTransform _modeToggleLayout;
        [SerializeField] Vector2 _overviewSpacing = new(0f, 10f);
        [SerializeField, Min(1f)] int _overviewMinimumColumns = 4;
        [SerializeField, Min(1f)] int _overviewMaximumColumns = 6;
        [SerializeField, Range(0.01f, 1f)] float _overviewMinimumScale = 0.1f;
        [SerializeField] UIInputView _inputView;
        [SerializeField] UIInputView _rootInputView;
        [SerializeField] UIInputView _closeInputView;
        [SerializeField] TMPro.TMP_Text _noPactText;
        /// <summary>
        /// These are the normal-view cells in the order they were added, and the full list is
        /// passed to the scroll view on each change.
        /// </summary>
        readonly List<PactCellComponents> _cells = new();
        IDisposable _cancelTarget;
        IDisposable _worldInputBlock;
        IDisposable _windowOpenBlock;
        IDisposable _openActionBlock;
        Utility.SaveData.PactHistoryDisplayMode _displayMode;
        Action<Utility.SaveData.PactHistoryDisplayMode> _onDisplayModeChanged;
        Action _onClosed;
        TemporaryResultOverlayScope _presentationScope;
        PactHistoryOverviewView _overviewView;
        bool _isInitialized;
        bool _navigationInitialized;
        bool _isClosing;
        /// <summary>
        /// This flag is true only while Hide deactivates the object, so OnDisable can tell this
        /// controller's own hiding apart from a parent being disabled.
        /// </summary>
        bool _isDeactivating;
        /// <summary>
        /// This counter goes up on every open and every abort, so a pending FinishCloseAsync can
        /// detect that its session is gone.
        /// </summary>
        int _sessionGeneration;

        public bool HasActiveSession { get; private set; }
        public bool IsVisible => HasActiveSession && gameObject.activeInHierarchy;

        /// <summary>
        /// Initialize may run on an inactive object before Awake. In that case Awake does nothing,
        /// so the hiding done there is not repeated.
        /// </summary>
        void Awake()
        {
            if (_isInitialized)
                return;

            // Inspector root drafts can be active. Opening still provides the single hide/binding path.
            if (_cellTemplate) _cellTemplate.gameObject.SetActive(false);
            Hide();
        }

        public void Initialize(Utility.SaveData.PactHistoryDisplayMode initialDisplayMode, Action<Utility.SaveData.PactHistoryDisplayMode> onDisplayModeChanged)
        {
            if (_isInitialized)
                return;

            // Any enum value other than Normal or Overview, such as one read from old save data,
            // falls back to Normal.
            _displayMode = initialDisplayMode is Utility.SaveData.PactHistoryDisplayMode.Normal or Utility.SaveData.PactHistoryDisplayMode.Overview
                ? initialDisplayMode
                : Utility.SaveData.PactHistoryDisplayMode.Normal;
            _onDisplayModeChanged = onDisplayModeChanged;
            _cellTemplate?.Initialize();
            InitializeOverviewView();
            // Existing snapshots are added first, and later ones come in through the Added
            // subscription.
            foreach (var snapShot in PactHistoryStore.GetSnapshots())
                AddCell(snapShot);
            PactHistoryStore.Added += AddCell;
            _isInitialized = true;
            if (_cellTemplate) _cellTemplate.gameObject.SetActive(false);
            UpdateNoPactText();
            // No session is active yet, so IsVisible is false and selection navigation stays off.
            ApplyDisplayMode(false);
            gameObject.SetActive(false);
        }

        public void InitializeNavigation(WindowSwitcher windowSwitcher)
        {
            if (_navigationInitialized)
                return;

            // Throws at once when anything the shortcuts and cancel registration need is missing,
            // instead of failing later when the window opens.
            if (!windowSwitcher || !_inputView || !_rootInputView || !_closeInputView || _inputView.Router == null || !_inputView.CancelTarget)
                throw new InvalidOperationException("Pact history navigation dependencies are not assigned.");

            // The first condition requires no active session and permission from the gameplay
            // window policy. The second is false while the current window is the pact window or
            // the result window.
            _rootInputView.ShortcutButton.Initialize(
                _rootInputView.Router,
                () => TryOpen(),
                () => !HasActiveSession
                    && InGameWindowOpenPolicy.CanOpenGameplayWindow(),
                () => windowSwitcher.GetCurrent() is not ISelectableWindows.PactWindow
                    && windowSwitcher.GetCurrent() is not ISelectableWindows.ResultWindow,
                true);
            _closeInputView.ShortcutButton.Initialize(
                _closeInputView.Router, Close,
                () => HasActiveSession && !_isClosing,
                () => HasActiveSession,
                true);
            _navigationInitialized = true;
        }

        public bool TryOpen(Action onClosed = null)
        {
            return TryOpen(InGameWindowPresentationContext.Gameplay, null, onClosed);
        }

        public bool TryOpen(
            InGameWindowPresentationContext context,
            Transform resultUIRoot,
            Action onClosed)
        {
            // Opening is refused during a closing session and while an inactive parent would keep
            // the window hidden. In those cases nothing is acquired.
            if (!_isInitialized || !_navigationInitialized || !enabled
                || HasActiveSession || _isClosing
                || transform.parent != null && !transform.parent.gameObject.activeInHierarchy
                || !InGameWindowOpenPolicy.CanOpen(context))
                return false;

            // The new generation marks this session. Close hands it to FinishCloseAsync, which
            // checks it after yielding.
            _sessionGeneration++;
            _onClosed = onClosed;
            HasActiveSession = true;
            // If any acquisition throws, AbortSession releases whatever was already taken and
            // hides the window before the exception is rethrown.
            try
            {
                _worldInputBlock = GameplayWorldInputPolicy.AcquireBlock();
                _windowOpenBlock = InGameWindowOpenPolicy.AcquireGameplayWindowOpenBlock();
                _openActionBlock = PlayerActionMap.Instance.AcquireOpenActionBlock();
                gameObject.SetActive(true);
                _presentationScope = TemporaryResultOverlayScope.Apply(transform, context, resultUIRoot);
                Pause(this);
                _cancelTarget = _inputView.RegisterCancel(
                    CloseByCancel, () => HasActiveSession,
                    _ => HasActiveSession && !_isClosing);
                // A fresh context object is set for each session.
                _closeInputView.ShortcutButton.SetOperationContext(new object());
                // Reapplies the stored mode now that IsVisible is true, so the normal view gets
                // navigation enabled.
                ApplyDisplayMode(false);
                return true;
            }
            catch
            {
                AbortSession(restoreHierarchy: true, hide: true);
                throw;
            }
        }

        void CloseByCancel()
        {
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(false);
            Close();
        }

        public void Close()
        {
            // A second Close while one is pending is ignored, so the deferred teardown runs only
            // once.
            if (!HasActiveSession || _isClosing)
                return;

            _isClosing = true;
            // Navigation and hover stop at once, while claims and hiding wait for
            // FinishCloseAsync.
            SetSelectionNavigationEnabled(false);
            _overviewView?.ClearHover();
            _inputView.SetPresentation(
                _inputView.Session,
                UIPresentationPhase.Closing);
            // Any operation already granted by routing keeps its sealed lease.
            _closeInputView.ShortcutButton.SetOperationContext(new object());
            FinishCloseAsync(_sessionGeneration).Forget();
        }

        async UniTask FinishCloseAsync(int generation)
        {
            // Let local view clicks drain a live lease, while always letting
            // cancellation complete deterministically after destruction.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, this.GetCancellationTokenOnDestroy())
                .SuppressCancellationThrow();
            // Stops if the object was destroyed or the session was aborted or replaced during the
            // yield. For example, Close in generation 3 followed by an abort (generation 4) leaves
            // 3 != 4, so this stale close returns.
            if (!this || !HasActiveSession || !_isClosing || generation != _sessionGeneration)
                return;

            // The callback is taken and cleared before the state is reset, so it runs at most
            // once, after the window is hidden and with HasActiveSession already false.
            var callback = _onClosed;
            _onClosed = null;
            HasActiveSession = false;
            _isClosing = false;
            ReleaseClaims();
            ReleasePresentationScope(restoreHierarchy: true);
            Hide();
            callback?.Invoke();
        }

        public void AbortForTerminalTransition()
        {
            AbortSession(restoreHierarchy: true, hide: true);
        }

        /// <summary>
        /// Unlike a normal close, an abort never invokes the onClosed callback. Bumping the
        /// generation also cancels any FinishCloseAsync still pending.
        /// </summary>
        void AbortSession(bool restoreHierarchy, bool hide)
        {
            _sessionGeneration++;
            _onClosed = null;
            HasActiveSession = false;
            _isClosing = false;
            SetSelectionNavigationEnabled(false);
            _overviewView?.ClearHover();
            ReleaseClaims();
            ReleasePresentationScope(restoreHierarchy);
            if (hide) Hide();
        }

        void Hide()
        {
            _isDeactivating = true;
            try { gameObject.SetActive(false); }
            finally { _isDeactivating = false; }
        }

        /// <summary>
        /// Each handle is nulled after disposal, so a repeated release skips it. ExitPause is still
        /// called every time.
        /// </summary>
        void ReleaseClaims()
        {
            _cancelTarget?.Dispose();
            _cancelTarget = null;
            _openActionBlock?.Dispose();
            _openActionBlock = null;
            _windowOpenBlock?.Dispose();
            _windowOpenBlock = null;
            _worldInputBlock?.Dispose();
            _worldInputBlock = null;
            ExitPause(this);
        }

        /// <summary>
        /// A disable that Hide did not cause, such as a parent being deactivated, ends the session.
        /// The object is already going inactive, so it is not hidden again.
        /// </summary>
        void OnDisable()
        {
            if (!_isDeactivating)
                AbortSession(restoreHierarchy: true, hide: false);
        }

        /// <summary>
        /// During destruction the presentation scope is abandoned instead of restoring the
        /// hierarchy. The store event is only unsubscribed when Initialize subscribed it.
        /// </summary>
        void OnDestroy()
        {
            AbortSession(restoreHierarchy: false, hide: false);
            _onDisplayModeChanged = null;
            if (_isInitialized)
                PactHistoryStore.Added -= AddCell;
        }

        /// <summary>
        /// The field is cleared before the scope is disposed or abandoned, so the same scope is
        /// never released twice.
        /// </summary>
        void ReleasePresentationScope(bool restoreHierarchy = true)
        {
            var scope = _presentationScope;
            _presentationScope = null;
            if (restoreHierarchy)
                scope?.Dispose();
            else
                scope?.Abandon();
        }

        /// <summary>
        /// Runs for each stored snapshot during Initialize and then for every Added event from
        /// PactHistoryStore.
        /// </summary>
        void AddCell(PactCellSnapshot snapshot)
        {
            if (!_cellTemplate || !_selectionScrollView || !_selectionScrollView.Content || snapshot == null)
                return; // Inspector failures must not corrupt scene persistence.

            var cell = UIInputFactory.Create(
                _selectionScrollView.GenerationOwner, _cellTemplate,
                _selectionScrollView.Content, instance => instance.ApplySnapshot(snapshot), false);
            _cells.Add(cell);
            // The scroll view is refreshed with the whole list without resetting the selection, so
            // an open normal view keeps its current pick.
            _selectionScrollView.SetCells(_cells, false);
            _overviewView?.AddSnapshot(snapshot);
            // In overview mode nothing should stay selected, so a selection that a new cell might
            // cause is cleared.
            if (_displayMode == Utility.SaveData.PactHistoryDisplayMode.Overview)
                _selectionScrollView.ClearSelection();
            UpdateNoPactText();
        }

        void UpdateNoPactText()
        {
            if (_noPactText)
                _noPactText.gameObject.SetActive(_cells.Count == 0);
        }

        /// <summary>
        /// Runs at most once and needs a RectTransform root. When a configured maximum exists, the
        /// cell list is grown to that capacity beforehand.
        /// </summary>
        void InitializeOverviewView()
        {
            if (_overviewView || transform is not RectTransform rootTransform)
                return;

            int configuredMaximum = 0;
            bool hasConfiguredMaximum =
                PactHistoryMaximumCount.TryGetConfiguredMaximum(out configuredMaximum);
            if (!hasConfiguredMaximum)
            {
                Debug.LogWarning(
                    "PactHistory could not resolve its configured maximum count. " +
                    "The overview remains available without capacity diagnostics.",
                    this);
            }
            else if (configuredMaximum > _cells.Capacity)
            {
                _cells.Capacity = configuredMaximum;
            }

            _overviewView = PactHistoryOverviewView.Create(
                _selectionScrollView.GenerationOwner,
                rootTransform,
                _normalViewRoot,
                _normalViewBackground,
                _cellTemplate,
                _overviewNameCellTemplate,
                _noPactText,
                _toggleSwitchTemplate,
                _overviewViewportLayout,
                _modeToggleLayout,
                _overviewSpacing,
                _overviewMinimumColumns,
                Mathf.Max(_overviewMinimumColumns, _overviewMaximumColumns),
                _overviewMinimumScale,
                configuredMaximum,
                ToggleDisplayMode);
        }

        /// <summary>
        /// Clears the selection, flips the mode, rebuilds the view, reports the new mode for saving
        /// and plays the confirm sound.
        /// </summary>
        void ToggleDisplayMode()
        {
            _selectionScrollView?.ClearSelection();
            _displayMode = _displayMode == Utility.SaveData.PactHistoryDisplayMode.Overview
                ? Utility.SaveData.PactHistoryDisplayMode.Normal
                : Utility.SaveData.PactHistoryDisplayMode.Overview;
            ApplyDisplayMode(resetSelection: true);
            _onDisplayModeChanged?.Invoke(_displayMode);
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE(true);
        }

        void ApplyDisplayMode(bool resetSelection)
        {
            bool overviewActive = _displayMode == Utility.SaveData.PactHistoryDisplayMode.Overview;
            if (_normalViewRoot)
                _normalViewRoot.SetActive(!overviewActive);
            _overviewView?.SetOverviewVisible(overviewActive);

            // Overview mode turns off scroll navigation and selection whatever the session state.
            if (overviewActive)
            {
                SetSelectionNavigationEnabled(false);
                _selectionScrollView?.ClearSelection();
                return;
            }

            // After a toggle, SetCells with true resets the selection for the normal view that
            // just reappeared.
            if (resetSelection)
                _selectionScrollView?.SetCells(_cells, true);
            // Navigation is enabled only while a session is shown.
            SetSelectionNavigationEnabled(IsVisible);
        }

        void SetSelectionNavigationEnabled(bool canNavigate)
        {
            _selectionScrollView?.SetNavigationEnabled(
                canNavigate && _displayMode != Utility.SaveData.PactHistoryDisplayMode.Overview);
        }

        /// <summary>
        /// Ignores the source argument and always registers this controller with the game state
        /// manager, and ExitPause does the same.
        /// </summary>
        public void Pause(IPauseSource source)
        {
            GameStateManager.Instance?.Pause(this);
        }

        public void ExitPause(IPauseSource source)
        {
            GameStateManager.Instance?.ExitPause(this);
        }
    }
}
