/*
 * Runs the shared in-game menu layer: a game menu with settings, feedback and exits to the title
 * or office, plus encyclopedia and stats overlays opened by buttons or shortcuts. InitializeAsync
 * must run first, because it builds the overlay coordinator and wires the buttons, and OnDestroy
 * shuts the coordinator down and releases input. Every open goes through OpenOverlayContentAsync:
 * it gets a ticket from the coordinator, closes the previous content, switches the menu objects,
 * binds overlay input, awaits the content and rolls back if the open fails. Closing goes through
 * RequestClose, which sets a pending flag and finishes the teardown at the end of the frame. The
 * exit buttons finalize the run before loading the next scene, and office notifications show
 * unlock tips in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameRule.SpecialMission;
using GameState;
using Input;
using Input.PlayerAction;
using RunHistory;
using Sounds;
using TMPro;
using Unlocks;
using UI.Interaction;
using UI.Encyclopedia;
using UI.Settings;
using Stats;
using UI.Tips;
using UI.OfficeUI;
using Unlocks.Perks;
using UnityEngine;
using Utility.Localization;
using UnityEngine.UI;
using UI.SelectableWindow;
using UI.SelectableWindow.ISelectableWindows;
using UI.SelectableWindow.Managers;
using UI.PactHistory;
using Utility.SaveData;

namespace UI
{
    /// <summary>
    /// ゲーム画面の共通UIメニューを管理するコントローラークラス
    /// ESCで開く設定画面、タイトルに戻る、発破台に戻る、フィードバック等の機能を提供
    /// </summary>
    public class CommonUIController : MonoBehaviour, ICommonUIOverlayCloseRequestHandler
        , ICommonUIOverlayTerminalHandler, OfficeUI.IOfficeCancelSubActionTarget
    {
        /// <summary>
        /// Alpha for enabled buttons and for the visible feedback panel.
        /// </summary>
        private const float InteractableButtonAlpha = 1.0f;
        /// <summary>
        /// Alpha given to a button's CanvasGroup when SetCommonButtonInteractable disables it, so
        /// 1.0 drops to 0.5.
        /// </summary>
        private const float DisabledButtonAlpha = 0.5f;

        [SerializeField]
        private SettingsView _settingsView;

        [SerializeField]
        private TipsUIController _tipsUIController;

        [SerializeField]
        private EncyclopediaUILoader _encyclopediaLoader;

        [SerializeField]
        private Button _menuButton;

        [SerializeField]
        private Button _encyclopediaButton;

        [SerializeField]
        private Button _objectiveButton;

        [SerializeField]
        private Button _statsButton;

        [SerializeField]
        private Button _backButton;

        [SerializeField]
        private Button _backToOfficeButton;

        [SerializeField]
        private Button _feedBackButton;

        [SerializeField]
        private Button _returnToTitleButton;

        [SerializeField]
        private TextMeshProUGUI _backToGameTMP;

        [SerializeField]
        private TextMeshProUGUI _backToOfficeTMP;

        [SerializeField]
        private TextMeshProUGUI _settingTMP;

        [SerializeField]
        private TextMeshProUGUI _feedbackTMP;

        [SerializeField]
        private TextMeshProUGUI _returnToTitleTMP;

        /// <summary>
        /// Shared backdrop, active while any overlay content is prepared and hidden again when the
        /// common chrome is restored.
        /// </summary>
        [SerializeField]
        private GameObject _bg;

        /// <summary>
        /// Root and common menu bars, hidden while the game menu is shown and when an overlay from
        /// the result screen closes.
        /// </summary>
        [SerializeField]
        private GameObject _rootMenu;

        [SerializeField]
        private GameObject _commonMenu;

        [SerializeField]
        private GameObject _gameMenu;

        /// <summary>
        /// Overlay group that InitializeAsync forces fully visible and interactive, ignoring parent
        /// groups, so fading or locking the background leaves it usable.
        /// </summary>
        [SerializeField]
        private CanvasGroup _overlayCanvasGroup;

        /// <summary>
        /// Input shield handed to the overlay host; it starts without raycasts after
        /// InitializeAsync.
        /// </summary>
        [SerializeField]
        private Image _overlayInputShield;

        /// <summary>
        /// Input views: the menu view carries the menu shortcut and fallback cancel, the
        /// encyclopedia and stats views carry their shortcuts, the content view carries overlay
        /// selection and cancel, and the feedback view carries the panel's cancel.
        /// </summary>
        [SerializeField] private UIInputView _menuInputView;
        [SerializeField] private UIInputView _encyclopediaInputView;
        [SerializeField] private UIInputView _statsInputView;
        [SerializeField] private UIInputView _contentInputView;
        [SerializeField] private UIInputView _feedbackInputView;

        /// <summary>
        /// Used only to ask which window is current, for the pact and result entry checks.
        /// </summary>
        private WindowSwitcher _windowSwitcher;
        private StatsWindowController _statsWindowController;
        /// <summary>
        /// When this is an OfficeCancelSubActionRouter, the menu fallback cancel acts only while
        /// router.CanHandle is true.
        /// </summary>
        private ICancelSubActionHandler _externalCancelSubActionHandler;
        /// <summary>
        /// Guards SubscribeMenuActions against double registration; cleared in
        /// UnsubscribeMenuActions.
        /// </summary>
        private bool _areMenuActionsSubscribed;
        private bool _areAuxiliaryNavigationActionsSubscribed;
        /// <summary>
        /// Registration handles returned by RegisterCancel, disposed and set to null when replaced
        /// or when the menu actions are released.
        /// </summary>
        private IDisposable _feedbackCancelTarget;
        private IDisposable _overlayCancelTarget;
        private IDisposable _externalCancelTarget;
        private IDisposable _menuFallback;
        /// <summary>
        /// Set once an exit to title or office starts; it blocks menus, shortcuts and chrome
        /// restoring, and is cleared only when run finalization fails.
        /// </summary>
        private bool _isExitTransitionPending;
        private CommonUINavigationScope _navigationScope;
        private IGameMenuInputOverrideOwner _gameMenuInputOverrideOwner;
        private EncyclopediaSceneContext _encyclopediaSceneContext;
        private PactUIManager _pactUIManager;
        private PactHistoryUIController _pactHistoryUIController;
        private CommonUIOverlayCoordinator _overlayCoordinator;
        /// <summary>
        /// True from RequestClose until the deferred close finishes, or until a terminal abort
        /// clears it; while true, new opens and further close requests are ignored.
        /// </summary>
        private bool _overlayClosePending;

        [SerializeField]
        private CanvasGroup _feedbackUI;

        [SerializeField]
        private Button _buttonCloseFeedback;

        /// <summary>
        /// Last content graphic bound in LateUpdate, so surfaces are rebound only when the graphic
        /// changes; BindOverlayInput resets it to null.
        /// </summary>
        private Graphic _currentContentGraphic;

        /// <summary>
        /// Only the Full scope enables encyclopedia, stats, objective and pact reference
        /// navigation; other scopes keep just the game menu and exits.
        /// </summary>
        private bool SupportsAuxiliaryNavigation => _navigationScope == CommonUINavigationScope.Full;

        /// <summary>
        /// Ignored outside the Full scope; otherwise stores the pact manager and registers this
        /// controller as its reference navigation host.
        /// </summary>
        public void SetPactReferenceNavigation(PactUIManager pactUIManager)
        {
            if (!SupportsAuxiliaryNavigation)
                return;
            _pactUIManager = pactUIManager;
            pactUIManager.InitializeReferenceNavigation(this);
        }

        public void SetPactHistoryNavigation(PactHistoryUIController history)
        {
            // Stored without a scope check; only its HasActiveSession flag and terminal abort are
            // used here.
            _pactHistoryUIController = history;
        }

        /// <summary>
        /// Pact reference entry applies while the pact window is current and no pact history
        /// session is active, or no history controller is set.
        /// </summary>
        private bool IsPactReferenceEntryContext =>
            IsPactCurrent && (!_pactHistoryUIController || !_pactHistoryUIController.HasActiveSession);

        private bool IsPactCurrent
        {
            get
            {
                // False until both the window switcher and the pact manager are set.
                if (!_pactUIManager || !_windowSwitcher)
                    return false;
                // Compares against the manager's own window instance, so a different PactWindow
                // being current does not count.
                return _windowSwitcher.GetCurrent() is PactWindow current
                    && current == _pactUIManager.GetWindow();
            }
        }

        /// <summary>
        /// Result context means the result window is current and no overlay session is running yet.
        /// </summary>
        private bool HasResultEntryContext =>
            _windowSwitcher && _windowSwitcher.GetCurrent() is ResultWindow
            && !(_overlayCoordinator?.IsSessionActive == true);

        /// <summary>
        /// The caller's window must be the current one and able to browse; then the same gate as
        /// the encyclopedia button or the stats shortcut decides.
        /// </summary>
        public bool CanOpenPactReference(PactWindow source, bool encyclopedia)
        {
            return SupportsAuxiliaryNavigation
                && IsPactReferenceEntryContext && source == _windowSwitcher.GetCurrent() && source.CanBrowse &&
                   (encyclopedia ? CanOpenEncyclopedia() : CanOpenStatsByShortcut());
        }

        /// <summary>
        /// Resolves only after the reference is closed again, so the pact screen can wait for the
        /// user to come back.
        /// </summary>
        public async UniTask OpenPactReferenceAsync(bool encyclopedia, CancellationToken token)
        {
            if (!SupportsAuxiliaryNavigation)
                return;
            // Without a coordinator, meaning InitializeAsync has not run, the content is opened
            // directly instead of through an overlay session.
            if (_overlayCoordinator == null)
            {
                if (encyclopedia)
                {
                    // Waits for unload only when the open succeeded; any other result returns at
                    // once.
                    if (await _encyclopediaLoader.OpenAsync(EncyclopediaOpenRequest.IndexFromPact, token)
                        == EncyclopediaOpenResult.Succeeded)
                        await _encyclopediaLoader.WaitUntilUnloadedAsync();
                }
                else
                {
                    // Completed by the stats close callback, and awaited only if the window is
                    // visible after opening, so a failed open does not wait forever.
                    var closed = new UniTaskCompletionSource();
                    await _statsWindowController.OpenFromPactAsync(() => closed.TrySetResult());
                    if (_statsWindowController && _statsWindowController.IsVisible)
                        await closed.Task;
                }
                return;
            }

            var content = encyclopedia ? CommonUIOverlayContent.Encyclopedia : CommonUIOverlayContent.Stats;
            // Stats ignores the encyclopedia request; only the encyclopedia branch of
            // OpenOverlayContentAsync reads it.
            var request = encyclopedia
                ? EncyclopediaOpenRequest.IndexFromPact
                : EncyclopediaOpenRequest.Index;
            // Pact origin with returnToPactSelection, and never allowed while the game is ending.
            var openTicket = await OpenOverlayContentAsync(
                content, CommonUIOverlayOrigin.Pact, request,
                returnToPactSelection: true, allowDuringGameEnd: false, token);
            // A null ticket means the open was refused or rolled back, so there is no session to
            // wait for.
            if (openTicket.HasValue)
                await _overlayCoordinator.WaitForSessionAsync(openTicket.Value);
        }

        public void ClosePactReference(bool encyclopedia)
        {
            // Mirrors the direct path of OpenPactReferenceAsync when no coordinator exists.
            if (_overlayCoordinator == null)
            {
                if (encyclopedia)
                {
                    if (_encyclopediaLoader)
                        _encyclopediaLoader.Close();
                }
                else if (_statsWindowController)
                {
                    _statsWindowController.Close();
                }
                return;
            }
            // RequestClose does nothing unless this content is the coordinator's current content.
            RequestClose(encyclopedia ? CommonUIOverlayContent.Encyclopedia : CommonUIOverlayContent.Stats);
        }


        /// <summary>
        /// Shows or hides the feedback panel through its CanvasGroup and swaps the cancel
        /// registration, so at most one feedback cancel is registered; when shown, cancel hides the
        /// panel while it is visible.
        /// </summary>
        private void EnableFeedbackUI(bool isEnable)
        {
            _feedbackUI.interactable = isEnable;
            _feedbackUI.blocksRaycasts = isEnable;
            _feedbackUI.alpha = isEnable ? InteractableButtonAlpha : 0f;
            _feedbackCancelTarget?.Dispose();
            _feedbackCancelTarget = isEnable
                ? _feedbackInputView.RegisterCancel(() => EnableFeedbackUI(false), IsFeedbackUIVisible)
                : null;
        }

        /// <summary>
        /// 共通UIシステムの初期化
        /// </summary>
        /// <param name="ct">キャンセレーショントークン</param>
        /// <param name="windowSwitcher">ウィンドウ切り替え管理オブジェクト（Resume時にStatsWindowを閉じるため）</param>
        /// <param name="showBackToOfficeButton">発破台に戻るボタンを表示するかどうか</param>
        public async UniTask InitializeAsync(
            CancellationToken ct,
            WindowSwitcher windowSwitcher = null,
            bool showBackToOfficeButton = false,
            ICancelSubActionHandler externalCancelSubActionHandler = null,
            EncyclopediaSceneContext encyclopediaSceneContext = EncyclopediaSceneContext.None,
            IPauseSource tipsPauseOwner = null,
            CommonUINavigationScope navigationScope = CommonUINavigationScope.Full,
            IGameMenuInputOverrideOwner gameMenuInputOverrideOwner = null,
            CanvasGroup backgroundCanvasGroup = null)
        {
            // Stored before the overlay host is built, because the scope decides below which
            // navigation is wired.
            _navigationScope = navigationScope;
            _gameMenuInputOverrideOwner = gameMenuInputOverrideOwner;
            _windowSwitcher = windowSwitcher;
            _externalCancelSubActionHandler = externalCancelSubActionHandler;
            _encyclopediaSceneContext = encyclopediaSceneContext;

            // The cast yields null when the external handler is not an office router, and the host
            // then gets no router.
            var overlayHost = new CommonUIOverlaySessionHost(
                backgroundCanvasGroup, _overlayCanvasGroup, _overlayInputShield,
                encyclopediaSceneContext,
                externalCancelSubActionHandler as OfficeCancelSubActionRouter, this,
                gameMenuInputOverrideOwner);
            _overlayCoordinator = new CommonUIOverlayCoordinator(overlayHost);
            // Throws when any overlay dependency is missing; nothing below runs in that case.
            if (!_overlayCanvasGroup || !_overlayInputShield || !backgroundCanvasGroup)
                throw new InvalidOperationException("CommonUI overlay dependencies are not assigned.");

            backgroundCanvasGroup.interactable = true;
            backgroundCanvasGroup.blocksRaycasts = true;
            _overlayCanvasGroup.alpha = 1f;
            _overlayCanvasGroup.interactable = true;
            _overlayCanvasGroup.blocksRaycasts = true;
            _overlayCanvasGroup.ignoreParentGroups = true;
            // The shield starts without catching raycasts, so clicks pass through to the content.
            _overlayInputShield.raycastTarget = false;
            if (SupportsAuxiliaryNavigation)
            {
                // Disabled while the loader and the settings and tips views initialize, then
                // enabled again further down when possible.
                SetCommonButtonInteractable(_encyclopediaButton, false);
                if (_encyclopediaLoader)
                    _encyclopediaLoader.Initialize(
                        encyclopediaSceneContext,
                        externalCancelSubActionHandler as OfficeCancelSubActionRouter,
                        CanOpenEncyclopedia, this);
            }

            // Menu actions are wired in every scope; encyclopedia and stats shortcuts only in the
            // Full scope.
            SubscribeMenuActions();
            if (SupportsAuxiliaryNavigation)
                SubscribeAuxiliaryNavigationActions();

            if (SupportsAuxiliaryNavigation)
                _objectiveButton.onClick.AddListener(PushObjectiveButton);
            // Listeners are added without removing earlier ones, so InitializeAsync runs once per
            // instance.
            _backButton.onClick.AddListener(PushBackButton);
            _backToOfficeButton.onClick.AddListener(PushBackToOfficeButton);
            _feedBackButton.onClick.AddListener(PushFeedBackButton);
            _returnToTitleButton.onClick.AddListener(PushReturnToTitleButton);
            _buttonCloseFeedback.onClick.AddListener((() => EnableFeedbackUI(false)));

            if (_settingsView != null)
            {
                // Settings may open only while the game menu panel is shown and no exit or overlay
                // close is pending.
                _settingsView.ConfigureOpenGuard(() =>
                    IsGameMenuOpen() && !_isExitTransitionPending && !_overlayClosePending);
                await _settingsView.InitializeAsync(ct);
            }

            if (_tipsUIController != null)
            {
                await _tipsUIController.InitializeAsync(ct, tipsPauseOwner);
            }


            if (SupportsAuxiliaryNavigation)
            {
                // Enabled only when a loader exists and the scene context is not None.
                SetCommonButtonInteractable(
                    _encyclopediaButton,
                    _encyclopediaLoader
                    && encyclopediaSceneContext !=
                    EncyclopediaSceneContext.None);
                SetCommonButtonInteractable(_objectiveButton, false);
                // Resets stats to disabled, so SetStatsWindowController must be called after
                // InitializeAsync to enable it.
                SetCommonButtonInteractable(_statsButton, false);
            }
            // Shown and enabled together from the same flag.
            _backToOfficeButton.gameObject.SetActive(showBackToOfficeButton);
            SetCommonButtonInteractable(_backToOfficeButton, showBackToOfficeButton);

            // Starting state: feedback hidden, root and common bars visible, backdrop and game
            // menu hidden.
            EnableFeedbackUI(false);
            _rootMenu.SetActive(true);
            _commonMenu.SetActive(true);
            _bg.SetActive(false);
            _gameMenu.SetActive(false);
        }

        private void SubscribeMenuActions()
        {
            if (_areMenuActionsSubscribed)
                return;

            // The menu shortcut opens the game menu unless an exit is pending.
            _menuInputView.ShortcutButton.Initialize(
                _menuInputView.Router,
                PushMenuButton,
                () => !_isExitTransitionPending);
            // Fallback cancel: a cancel that nothing else takes opens the game menu, but only with
            // no overlay session active and, with an office router, only while it can handle the
            // cancel.
            _menuFallback = _menuInputView.RegisterCancel(
                PushMenuButton,
                () => !_isExitTransitionPending && !(_overlayCoordinator?.IsSessionActive == true),
                _ => _externalCancelSubActionHandler is not OfficeCancelSubActionRouter router || router.CanHandle,
                true);
            _areMenuActionsSubscribed = true;
        }

        private void SubscribeAuxiliaryNavigationActions()
        {
            if (_areAuxiliaryNavigationActionsSubscribed)
                return;

            // The fourth argument is false in pact reference or result context, or while the
            // encyclopedia is already the overlay content.
            _encyclopediaInputView.ShortcutButton.Initialize(
                _encyclopediaInputView.Router,
                PushEncyclopediaButton,
                CanOpenEncyclopedia,
                () => !IsPactReferenceEntryContext && !HasResultEntryContext &&
                      _overlayCoordinator?.CurrentContent !=
                      CommonUIOverlayContent.Encyclopedia,
                true);
            // Same pattern for stats: it is false in pact reference or result context, or while
            // stats is already the overlay.
            _statsInputView.ShortcutButton.Initialize(
                _statsInputView.Router,
                PushStatsButton,
                CanOpenStatsByShortcut,
                () => !IsPactReferenceEntryContext && !HasResultEntryContext &&
                      _overlayCoordinator?.CurrentContent !=
                      CommonUIOverlayContent.Stats,
                true);
            _areAuxiliaryNavigationActionsSubscribed = true;
        }

        /// <summary>
        /// Disposes every cancel registration and clears the flag, so SubscribeMenuActions could
        /// register again.
        /// </summary>
        private void UnsubscribeMenuActions()
        {
            _feedbackCancelTarget?.Dispose();
            _overlayCancelTarget?.Dispose();
            _externalCancelTarget?.Dispose();
            _menuFallback?.Dispose();
            _feedbackCancelTarget = null;
            _overlayCancelTarget = null;
            _externalCancelTarget = null;
            _menuFallback = null;
            _areMenuActionsSubscribed = false;
        }

        private void UnsubscribeAuxiliaryNavigationActions()
        {
            // The views may already be destroyed during teardown, so each is checked before
            // clearing its commands.
            if (_encyclopediaInputView)
                _encyclopediaInputView.ShortcutButton.ClearCommands();
            if (_statsInputView)
                _statsInputView.ShortcutButton.ClearCommands();
            _areAuxiliaryNavigationActionsSubscribed = false;
        }

        private bool IsGameMenuOpen()
        {
            // Uses activeSelf, so the panel's own flag counts even when a parent is inactive.
            return _gameMenu && _gameMenu.activeSelf;
        }

        /// <summary>
        /// Stats shortcut gate: tips must not block input, and the stats controller and enabled
        /// button must exist.
        /// </summary>
        private bool CanOpenStatsByShortcut()
        {
            if (TipsInputPolicy.IsBlocked)
                return false;

            // While the game is ending, only an overlay from the result screen may open stats; for
            // example, with origin Result and IsEndingGame true the gate still passes.
            bool isResultOverlay = _overlayCoordinator?.CurrentOrigin == CommonUIOverlayOrigin.Result;
            return SupportsAuxiliaryNavigation &&
                   _statsWindowController != null &&
                   _statsButton != null &&
                   _statsButton.interactable &&
                   !_isExitTransitionPending &&
                   (isResultOverlay ||
                    !GameStateManager.Instance ||
                    !GameStateManager.Instance.IsEndingGame());
        }

        /// <summary>
        /// Registers this controller as the stats window's overlay owner; outside the Full scope
        /// the button state is left as it is.
        /// </summary>
        public void SetStatsWindowController(StatsWindowController statsWindowController)
        {
            _statsWindowController = statsWindowController;
            if (_statsWindowController)
                _statsWindowController.SetCommonOverlayOwner(this, transform);
            if (!SupportsAuxiliaryNavigation)
                return;
            SetCommonButtonInteractable(_statsButton, _statsWindowController != null);
        }

        private static void SetCommonButtonInteractable(Button button, bool interactable)
        {
            if (button == null)
                return;

            button.interactable = interactable;
            // Buttons without a CanvasGroup only change interactable and keep their alpha.
            if (button.TryGetComponent<CanvasGroup>(out var canvasGroup))
            {
                canvasGroup.alpha = interactable ? InteractableButtonAlpha : DisabledButtonAlpha;
            }
        }

        /// <summary>
        /// フィードバックUIを開いている場合は閉じる
        /// </summary>
        /// <returns>フィードバックUIを閉じた場合はtrue、閉じていない場合はfalse</returns>
        private bool TryCloseFeedbackUI()
        {
            if (!IsFeedbackUIVisible())
                return false;

            EnableFeedbackUI(false);

            return true;
        }

        private bool IsFeedbackUIVisible()
        {
            // Visible means alpha above zero and blocking raycasts, both set only by
            // EnableFeedbackUI(true).
            return _feedbackUI != null && _feedbackUI.alpha > 0f && _feedbackUI.blocksRaycasts;
        }

        /// <summary>
        /// Special mission unlocks come first; if that notice is not completed, the difficulty
        /// notices are skipped and their pending records stay for a later call.
        /// </summary>
        public async UniTask DisplayOfficeNotificationsAsync(CancellationToken ct)
        {
            if (_tipsUIController == null)
                return;

            if (!await DisplaySpecialMissionUnlockNotificationsAsync(ct))
                return;

            await DisplaySpecialMissionDifficultyUnlockNotificationsAsync(ct);
            await DisplayDifficultyUnlockNotificationAsync(ct);
        }

        private async UniTask DisplayDifficultyUnlockNotificationAsync(CancellationToken ct)
        {
            // If the save holds no index that maps to a difficulty, nothing is shown and no
            // pending record is cleared.
            int selectableIndex = ZalraliaSaveDataAccessor.GetPendingDifficultyUnlockNoticeIndex();
            if (!DifficultyUnlockManager.TryGetDifficultyBySelectableIndex(
                    selectableIndex, out Difficulty difficulty))
                return;

            InGameTipRequest noticeRequest = CreateDifficultyUnlockNoticeRequest(selectableIndex, difficulty);
            // When marking fails the notice is dropped and its pending record cleared; on success
            // it is marked before display, so a cancelled display is not shown again.
            if (!InGameTipNotifier.TryMarkShown(noticeRequest.SaveId))
            {
                ZalraliaSaveDataAccessor.ClearPendingDifficultyUnlockNotice();
                return;
            }

            ZalraliaSaveDataAccessor.ClearPendingDifficultyUnlockNotice();
            await _tipsUIController.ShowNotificationAsync(
                noticeRequest.CreateContent(),
                TipsPresentation.Corner,
                ct);
        }

        /// <summary>
        /// Collects every unlocked mission not yet announced into one combined notice, and returns
        /// false only when that notice is not completed.
        /// </summary>
        private async UniTask<bool> DisplaySpecialMissionUnlockNotificationsAsync(CancellationToken ct)
        {
            // Each pending mission found in the master is removed from this set; the leftovers,
            // missions with no definition, are cleared after the loop.
            var remainingPendingMissions = new HashSet<MissionType>(
                ZalraliaSaveDataAccessor.GetPendingSpecialMissionUnlockNoticeMissions());
            var pendingNoticesToShow = new HashSet<MissionType>();
            var newUnlocks = new List<SpecialMissionDefinition>();
            var noticeSaveIds = new List<string>();
            foreach (var definition in SpecialMissionMaster.GetAll())
            {
                ct.ThrowIfCancellationRequested();
                if (definition == null)
                    continue;

                MissionType missionType = definition.MissionType;
                bool hasPendingNotice = remainingPendingMissions.Remove(missionType);
                // A locked mission shows nothing and drops any pending notice it had.
                if (!SpecialMissionMaster.IsUnlocked(missionType))
                {
                    if (hasPendingNotice)
                        ZalraliaSaveDataAccessor.ClearPendingSpecialMissionUnlockNotice(missionType);
                    continue;
                }

                // A pending notice uses the clear-unlock id keyed by the required mission;
                // otherwise the plain unlock id is used.
                string noticeSaveId = hasPendingNotice
                    ? InGameTipIDs.SpecialMissionClearUnlock(
                        definition.UnlockRequiredMission, missionType)
                    : InGameTipIDs.SpecialMissionUnlock(missionType);
                // Already shown ids are skipped and any pending record for them cleared.
                if (InGameTipNotifier.HasShown(noticeSaveId))
                {
                    if (hasPendingNotice)
                        ZalraliaSaveDataAccessor.ClearPendingSpecialMissionUnlockNotice(missionType);
                    continue;
                }

                newUnlocks.Add(definition);
                noticeSaveIds.Add(noticeSaveId);
                if (hasPendingNotice)
                    pendingNoticesToShow.Add(missionType);
            }

            foreach (MissionType missionType in remainingPendingMissions)
                ZalraliaSaveDataAccessor.ClearPendingSpecialMissionUnlockNotice(missionType);

            if (newUnlocks.Count == 0)
                return true;

            // On a non-completed result nothing is marked shown, so the same missions are offered
            // again next time.
            if (await _tipsUIController.ShowNotificationAsync(
                    CreateSpecialMissionUnlockNotice(newUnlocks), TipsPresentation.Corner, ct)
                != TipsDisplayResult.Completed)
                return false;

            for (int i = 0; i < newUnlocks.Count; i++)
            {
                MissionType missionType = newUnlocks[i].MissionType;
                // Both ids are marked; for example, mission B pending after A marks the
                // clear-unlock id for A and B and also B's plain unlock id, so the plain notice
                // never follows.
                InGameTipNotifier.TryMarkShown(noticeSaveIds[i]);
                var massSaveId = InGameTipIDs.SpecialMissionUnlock(missionType);
                if (noticeSaveIds[i] != massSaveId)
                    InGameTipNotifier.TryMarkShown(massSaveId);
                if (pendingNoticesToShow.Contains(missionType))
                    ZalraliaSaveDataAccessor.ClearPendingSpecialMissionUnlockNotice(missionType);
            }

            return true;
        }

        private async UniTask DisplaySpecialMissionDifficultyUnlockNotificationsAsync(CancellationToken ct)
        {
            // Each pending difficulty notice is shown on its own, one after another.
            MissionType[] missions = ZalraliaSaveDataAccessor.GetPendingSpecialMissionDifficultyUnlockNoticeMissions();

            foreach (MissionType missionType in missions)
            {
                ct.ThrowIfCancellationRequested();
                // Missions whose pending difficulty cannot be read are skipped and left as they
                // are.
                if (!ZalraliaSaveDataAccessor.TryGetPendingSpecialMissionDifficultyUnlockNotice(
                        missionType, out Difficulty difficulty))
                    continue;

                InGameTipRequest noticeRequest =
                    CreateSpecialMissionDifficultyUnlockNoticeRequest(missionType, difficulty);
                // Same mark-before-show order as the single difficulty notice.
                if (!InGameTipNotifier.TryMarkShown(noticeRequest.SaveId))
                {
                    ZalraliaSaveDataAccessor.ClearPendingSpecialMissionDifficultyUnlockNotice(missionType);
                    continue;
                }

                ZalraliaSaveDataAccessor.ClearPendingSpecialMissionDifficultyUnlockNotice(missionType);
                await _tipsUIController.ShowNotificationAsync(
                    noticeRequest.CreateContent(),
                    TipsPresentation.Corner,
                    ct);
            }
        }


        /// <summary>
        /// 図鑑ボタンをクリックして図鑑を開く
        /// </summary>
        private void PushEncyclopediaButton()
        {
            // Shortcut and button path, without the confirm sound.
            RequestOpenEncyclopedia(playConfirmSound: false);
        }

        private void RequestOpenEncyclopedia(bool playConfirmSound)
        {
            // In pact reference context with no session, the pact manager's TryOpenReference takes
            // over instead of opening here.
            if (IsPactReferenceEntryContext)
            {
                if (!(_overlayCoordinator?.IsSessionActive == true))
                {
                    _pactUIManager.TryOpenReference(true, playConfirmSound);
                    return;
                }
            }
            if (!CanOpenEncyclopedia())
                return;
            if (playConfirmSound)
                UISoundPlayer.Instance?.PlayConfirmSE();
            // A running session keeps its origin, so switching between stats and encyclopedia from
            // the pact or result screen keeps that return behaviour.
            var origin = _overlayCoordinator is { IsSessionActive: true }
                ? _overlayCoordinator.CurrentOrigin
                : CommonUIOverlayOrigin.Common;
            // Pact origin sets returnToPactSelection and Result origin allows the open during game
            // end; the task is fire-and-forget and tied to this object's destroy token.
            OpenOverlayContentAsync(
                    CommonUIOverlayContent.Encyclopedia,
                    origin, EncyclopediaOpenRequest.Index,
                    origin == CommonUIOverlayOrigin.Pact,
                    origin == CommonUIOverlayOrigin.Result, this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        /// <summary>
        /// Encyclopedia gate: tips must not block input, nothing may be exiting, the enabled button
        /// and a non-None scene context must exist, and during game end only a Result origin
        /// passes.
        /// </summary>
        private bool CanOpenEncyclopedia()
        {
            if (TipsInputPolicy.IsBlocked)
                return false;
            return SupportsAuxiliaryNavigation
                   && _encyclopediaLoader
                   && !_isExitTransitionPending
                   && _encyclopediaButton
                   && _encyclopediaButton.interactable
                   && _encyclopediaSceneContext !=
                   EncyclopediaSceneContext.None
                   && (_overlayCoordinator?.CurrentOrigin ==
                       CommonUIOverlayOrigin.Result ||
                       !GameStateManager.Instance ||
                       !GameStateManager.Instance
                           .IsEndingGame());
        }

        private void PushObjectiveButton()
        {
        }

        /// <summary>
        /// 統計ボタンをクリックして統計ウィンドウを開く
        /// </summary>
        private void PushStatsButton()
        {

            // Same pact hand-off as the encyclopedia, with the stats flag and no sound.
            if (IsPactReferenceEntryContext)
            {
                if (!(_overlayCoordinator?.IsSessionActive == true))
                {
                    _pactUIManager.TryOpenReference(false, false);
                    return;
                }
            }

            // Stats uses the same origin rules as the encyclopedia.
            if (!CanOpenStatsByShortcut())
                return;
            var origin = _overlayCoordinator is { IsSessionActive: true }
                ? _overlayCoordinator.CurrentOrigin
                : CommonUIOverlayOrigin.Common;
            OpenOverlayContentAsync(
                    CommonUIOverlayContent.Stats, origin,
                    EncyclopediaOpenRequest.Index,
                    origin == CommonUIOverlayOrigin.Pact,
                    origin == CommonUIOverlayOrigin.Result, this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        /// <summary>
        /// メニューボタンをクリックして設定メニューのルート画面を開く
        /// </summary>
        private void PushMenuButton()
        {
            // Ignored while the game menu is already open or an exit is pending; the game menu is
            // never allowed during game end.
            if (IsGameMenuOpen() || _isExitTransitionPending)
                return;

            OpenOverlayContentAsync(
                    CommonUIOverlayContent.GameMenu,
                    CommonUIOverlayOrigin.Common,
                    EncyclopediaOpenRequest.Index,
                    returnToPactSelection: false,
                    allowDuringGameEnd: false,
                    this.GetCancellationTokenOnDestroy())
                .Forget();
        }

        /// <summary>
        /// 中断UIを閉じる戻るボタン押下処理
        /// </summary>
        private void PushBackButton()
        {
            if (TipsInputPolicy.IsBlocked)
                return;

            // Only closes the game menu; with no game menu open the press is ignored.
            if (_isExitTransitionPending || !IsGameMenuOpen())
                return;

            RequestClose(CommonUIOverlayContent.GameMenu);
        }


        /// <summary>
        /// Result screen entry: returns true after the stats session has ended, and false if stats
        /// is unavailable or the open was refused.
        /// </summary>
        public async UniTask<bool> OpenStatsFromResultAsync(CancellationToken token)
        {
            if (!SupportsAuxiliaryNavigation || !_statsWindowController)
                return false;
            // allowDuringGameEnd is true, so this open passes even while the game is ending.
            var ticket = await OpenOverlayContentAsync(
                CommonUIOverlayContent.Stats, CommonUIOverlayOrigin.Result,
                EncyclopediaOpenRequest.Index,
                returnToPactSelection: false, allowDuringGameEnd: true, token);
            if (!ticket.HasValue)
                return false;
            await _overlayCoordinator.WaitForSessionAsync(ticket.Value);
            return true;
        }

        public void RequestClose(CommonUIOverlayContent content)
        {
            // Only the current content can be closed, and a close already pending swallows
            // repeats.
            if (_overlayClosePending || _overlayCoordinator == null ||
                _overlayCoordinator.CurrentContent != content)
                return;
            // Set before the deferred close starts, so further presses in the same frame are
            // ignored.
            _overlayClosePending = true;
            CloseOverlayAfterInputAsync(content, this.GetCancellationTokenOnDestroy()).Forget();
        }

        void OfficeUI.IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            // Office cancel routing reaches this; with no active session it does nothing.
            if (_overlayCoordinator == null || !_overlayCoordinator.IsSessionActive)
                return;

            HandleCommonOverlayBackOrClose();
        }

        /// <summary>
        /// Each frame during a session, rebinds overlay input to the content's input body graphic
        /// once it exists and changes.
        /// </summary>
        private void LateUpdate()
        {
            if (!(_overlayCoordinator?.IsSessionActive == true) || !_contentInputView)
                return;
            var graphic = _overlayCoordinator.CurrentContent == CommonUIOverlayContent.Stats
                ? _statsWindowController?.InputBodyGraphic
                : _overlayCoordinator.CurrentContent == CommonUIOverlayContent.Encyclopedia
                    ? _encyclopediaLoader?.InputBodyGraphic
                    : null;
            // A graphic on a different canvas is skipped, because the surfaces use the content
            // view's raycaster.
            if (!graphic || graphic == _currentContentGraphic || graphic.canvas != _contentInputView.Canvas)
                return;
            _currentContentGraphic = graphic;
            _contentInputView.SelectionTarget.Surface.SetGraphic(graphic, graphic.canvas, _contentInputView.Raycaster);
            // A new object is passed each time, so the context differs from any earlier binding.
            _contentInputView.SelectionTarget.SetOperationContext(new object());
            _contentInputView.CancelTarget.Surface.SetGraphic(graphic, graphic.canvas, _contentInputView.Raycaster);
            _contentInputView.CancelTarget.SetOperationContext(new object());
        }

        /// <summary>
        /// Resets both surfaces to the background graphic and rebuilds the selection target's
        /// commands for this content.
        /// </summary>
        private void BindOverlayInput(CommonUIOverlayContent content)
        {
            _currentContentGraphic = null;
            _contentInputView.SelectionTarget.Surface.SetGraphic(
                _contentInputView.BackgroundGraphic, _contentInputView.Canvas, _contentInputView.Raycaster);
            _contentInputView.CancelTarget.Surface.SetGraphic(
                _contentInputView.SelectionTarget.Surface.Graphic, _contentInputView.Canvas,
                _contentInputView.Raycaster);
            var target = _contentInputView.SelectionTarget;
            target.ClearCommands();
            target.Initialize(_contentInputView.Router, new object(), () => _overlayCoordinator.IsSessionActive);
            // Pressing the stats or encyclopedia shortcut inside the overlay closes that content,
            // unless an exit or close is pending.
            target.Bind(
                GameActions.OpenStatsAction, UIOperationPhase.Performed,
                _ =>
                {
                    RequestClose(CommonUIOverlayContent.Stats);
                    return UIOperationResult.Executed;
                },
                _ => !_isExitTransitionPending && !_overlayClosePending);
            target.Bind(
                GameActions.EncyclopediaAction, UIOperationPhase.Performed,
                _ =>
                {
                    RequestClose(CommonUIOverlayContent.Encyclopedia);
                    return UIOperationResult.Executed;
                },
                _ => !_isExitTransitionPending && !_overlayClosePending);
            // Only the shortcut matching the current content is a candidate, so within stats only
            // the stats key closes.
            target.SetActionCandidate(action => action == GameActions.OpenStatsAction
                ? content == CommonUIOverlayContent.Stats
                : action == GameActions.EncyclopediaAction &&
                  content == CommonUIOverlayContent.Encyclopedia);
            // The previous handle was already disposed by CloseOverlayContent(previous) in
            // OpenOverlayContentAsync just before this call.
            _overlayCancelTarget = _contentInputView.RegisterCancel(
                HandleCommonOverlayBackOrClose, () => _overlayCoordinator.IsSessionActive);
        }

        /// <summary>
        /// Returns the session ticket on success, or on being superseded by a newer open, and null
        /// when refused or rolled back.
        /// </summary>
        private async UniTask<CommonUIOverlayTicket?> OpenOverlayContentAsync(
            CommonUIOverlayContent content, CommonUIOverlayOrigin origin,
            EncyclopediaOpenRequest encyclopediaRequest, bool returnToPactSelection,
            bool allowDuringGameEnd, CancellationToken token)
        {
            if (TipsInputPolicy.IsBlocked || _overlayCoordinator == null || _overlayClosePending)
                return null;
            // The coordinator hands back the content it replaces, possibly None, and a ticket for
            // this open.
            if (!_overlayCoordinator.TryBeginOpen(
                    content, origin, allowDuringGameEnd,
                    out var previous, out var ticket))
                return null;
            // The previous content is closed and its input released before the new content is
            // shown and bound.
            CloseOverlayContent(previous);
            PrepareOverlayContent(content);
            BindOverlayInput(content);

            var opened = false;
            try
            {
                switch (content)
                {
                    // The game menu is already shown by PrepareOverlayContent, so it counts as
                    // opened at once.
                    case CommonUIOverlayContent.GameMenu:
                        opened = true;
                        break;
                    case CommonUIOverlayContent.Encyclopedia:
                        opened = await _encyclopediaLoader.OpenAsync(encyclopediaRequest, token)
                            == EncyclopediaOpenResult.Succeeded;
                        break;
                    case CommonUIOverlayContent.Stats:
                        await _statsWindowController.OpenAsync(
                            InGameWindowPresentationContext.Gameplay, null, null, returnToPactSelection: returnToPactSelection);
                        // Success is judged by visibility after the await.
                        opened = _statsWindowController.IsVisible;
                        break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                opened = false;
            }
            catch
            {
                // Other exceptions roll back only while this ticket is still current, then
                // propagate.
                if (_overlayCoordinator.IsCurrent(ticket))
                {
                    CloseOverlayContent(content);
                    RestoreCommonChrome();
                    _overlayCoordinator.RejectOpen(ticket);
                }
                throw;
            }

            // If a newer open took over during the await, that session owns the UI, so the ticket
            // is returned without closing anything.
            if (opened || !_overlayCoordinator.IsCurrent(ticket))
                return ticket;

            // Failure rollback: close the content and restore the chrome before RejectOpen, while
            // CurrentOrigin still belongs to this open.
            CloseOverlayContent(content);
            RestoreCommonChrome();
            _overlayCoordinator.RejectOpen(ticket);
            return null;
        }

        /// <summary>
        /// Teardown in two steps: the content closes at once, but the overlay cancel and the
        /// coordinator session stay until the end of the frame.
        /// </summary>
        private async UniTask CloseOverlayAfterInputAsync(
            CommonUIOverlayContent content, CancellationToken token)
        {
            var view = _contentInputView;
            view.SelectionTarget.Surface.SetGraphic(
                view.BackgroundGraphic, view.Canvas, view.Raycaster);
            view.CancelTarget.Surface.SetGraphic(
                view.BackgroundGraphic, view.Canvas, view.Raycaster);
            view.SetPresentation(view.Session, UIPresentationPhase.Closing);
            // Input stays registered, and the session stays active through the yield, so the menu
            // fallback cancel, which needs no active session, cannot fire from the same press.
            CloseOverlayContent(content, releaseInput: false);
            try
            {
                // Waits until the last post-late-update of this frame.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Stops if the component was destroyed during the wait.
            if (!this)
                return;
            _overlayCancelTarget?.Dispose();
            _overlayCancelTarget = null;
            // Chrome is restored before TryClose, so CurrentOrigin still reports the closing
            // session's origin.
            RestoreCommonChrome();
            _overlayCoordinator.TryClose(content, out _);
            _overlayClosePending = false;
        }

        private void PrepareOverlayContent(CommonUIOverlayContent content)
        {
            _settingsView?.CloseForCommonUIContentSwitch();
            EnableFeedbackUI(false);
            // The game menu replaces the root and common bars; encyclopedia and stats keep them
            // visible; the backdrop shows for all.
            bool showGameMenu = content == CommonUIOverlayContent.GameMenu;
            _rootMenu.SetActive(!showGameMenu);
            _commonMenu.SetActive(!showGameMenu);
            _bg.SetActive(true);
            _gameMenu.SetActive(showGameMenu);
            if (showGameMenu)
                EnableGameMenuCloseActions();
        }

        /// <summary>
        /// With releaseInput false the overlay cancel registration is kept; None content only
        /// releases input.
        /// </summary>
        private void CloseOverlayContent(
            CommonUIOverlayContent content, bool releaseInput = true)
        {
            if (releaseInput)
            {
                _overlayCancelTarget?.Dispose();
                _overlayCancelTarget = null;
            }
            switch (content)
            {
                case CommonUIOverlayContent.GameMenu:
                    _settingsView?.CloseForCommonUIContentSwitch();
                    EnableFeedbackUI(false);
                    _gameMenu.SetActive(false);
                    break;
                case CommonUIOverlayContent.Encyclopedia:
                    if (_encyclopediaLoader)
                        _encyclopediaLoader.Close();
                    break;
                case CommonUIOverlayContent.Stats:
                    if (_statsWindowController)
                        _statsWindowController.Close();
                    break;
            }
        }

        private void RestoreCommonChrome()
        {
            // During an exit the chrome is left as it is.
            if (_isExitTransitionPending)
                return;
            // Overlays opened from the result screen leave the root and common bars hidden when
            // closing.
            bool fromResult = _overlayCoordinator?.CurrentOrigin ==
                CommonUIOverlayOrigin.Result;
            _rootMenu.SetActive(!fromResult);
            _commonMenu.SetActive(!fromResult);
            _bg.SetActive(false);
            _gameMenu.SetActive(false);
        }

        /// <summary>
        /// Cancel priority: feedback panel, then a settings sub-screen, then encyclopedia inner
        /// navigation, and only then closing the whole content.
        /// </summary>
        private void HandleCommonOverlayBackOrClose()
        {
            if (TipsInputPolicy.IsBlocked)
                return;
            if (TryCloseFeedbackUI())
                return;
            if (_settingsView != null && _settingsView.TryHandleCancelSubAction())
                return;
            if (_overlayCoordinator.CurrentContent == CommonUIOverlayContent.Encyclopedia &&
                _encyclopediaLoader.TryHandleCancelSubActionFromCommonUI())
                return;
            RequestClose(_overlayCoordinator.CurrentContent);
        }

        private void PushFeedBackButton()
        {
            if (TipsInputPolicy.IsBlocked)
                return;
            EnableFeedbackUI(true);
        }

        private void PushBackToOfficeButton()
        {
            // Both exit buttons share BeginExitTransition and differ only in the scene loaded
            // afterwards.
            BeginExitTransition(loadOffice: true);
        }


        private void PushReturnToTitleButton()
        {
            BeginExitTransition(loadOffice: false);
        }

        /// <summary>
        /// Starts the exit only once; the exit and back buttons are disabled at once so a second
        /// press cannot start another.
        /// </summary>
        private void BeginExitTransition(bool loadOffice)
        {
            if (TipsInputPolicy.IsBlocked)
                return;
            if (_isExitTransitionPending)
                return;

            _isExitTransitionPending = true;
            _returnToTitleButton.interactable = false;
            _backToOfficeButton.interactable = false;
            _backButton.interactable = false;
            FinalizeAndTransitionAsync(loadOffice).Forget();
        }

        /// <summary>
        /// Finalizes the run before loading a scene, through the game state manager when one
        /// exists, otherwise through run recording with the Interrupted reason.
        /// </summary>
        private async UniTask FinalizeAndTransitionAsync(bool loadOffice)
        {
            var gameStateManager = GameStateManager.Instance;
            try
            {
                if (gameStateManager)
                    await gameStateManager.RequestEnd(GameEndReason.ReturnedToTitle).Completion;
                else
                    await RunRecordingRuntime.RequestFinalizeActiveRun(GameEndReason.Interrupted, null).Completion;
            }
            catch (Exception exception)
            {
                // After a failure, buttons are restored only if the component still exists.
                if (!this)
                    return;

                // Failure path: exits are enabled again, the office button only if it is shown,
                // the back button stays disabled, and only the exception type is logged.
                _isExitTransitionPending = false;
                _returnToTitleButton.interactable = true;
                if (_backToOfficeButton.gameObject.activeSelf)
                    SetCommonButtonInteractable(_backToOfficeButton, true);
                _backButton.interactable = false;
                EnableMenuInputAfterExitTransitionFailure();
                Debug.LogWarning("Run finalization before scene transition failed. Type=" +
                                 exception.GetType().Name);
                return;
            }

            if (!this)
                return;

            // Office currency processing runs only for the office exit, before ExitGame and the
            // scene load.
            if (loadOffice)
                PerkOverflowCurrencyService.ProcessOfficeTransition();
            GameStateManager.Instance?.ExitGame();

            if (loadOffice)
            {
                Scene.ZalraliaSceneManager.LoadOffice();
            }
            else
            {
                Scene.ZalraliaSceneManager.LoadTitle();
            }
        }

        /// <summary>
        /// Fills the difficulty name into the localized description; the first content argument is
        /// the difficulty enum name.
        /// </summary>
        private static TipsDisplayContent CreateDifficultyUnlockNotice(GameState.Difficulty difficulty)
        {
            const string messageId = "NoticeNewDifficultyHeader";
            string message = LocalizedTextGetter.GetMessageData("NoticeNewDifficultyDesc")
                .Replace("<difficulty_name>",
                    LocalizedTextGetter.GetDifficultyName(difficulty));

            return new TipsDisplayContent(
                difficulty.ToString(),
                LocalizedTextGetter.GetMessageData(messageId),
                message);
        }

        /// <summary>
        /// The save id comes from the selectable index, while the content is built lazily from the
        /// difficulty.
        /// </summary>
        private static InGameTipRequest CreateDifficultyUnlockNoticeRequest(
            int selectableIndex,
            GameState.Difficulty difficulty)
        {
            return new InGameTipRequest(
                InGameTipIDs.DifficultyUnlock(selectableIndex),
                () => CreateDifficultyUnlockNotice(difficulty));
        }

        private static TipsDisplayContent CreateSpecialMissionUnlockNotice(
            IReadOnlyList<SpecialMissionDefinition> definitions)
        {
            const string messageId = "NoticeNewMissionHeader";
            // A single mission gets the full localized sentence with patron and mission names
            // filled in.
            if (definitions.Count == 1)
            {
                var definition = definitions[0];
                string localizedMessage = LocalizedTextGetter.GetMessageData("NoticeNewMissionDesc")
                    .Replace("<name_patron>",
                        LocalizedTextGetter.GetPatronName(definition.OwnerPatron))
                    .Replace("<mission_name>", GetMissionName(definition.MissionType));

                return new TipsDisplayContent(
                    definition.MissionType.ToString(),
                    LocalizedTextGetter.GetMessageData(messageId),
                    localizedMessage);
            }

            // Several missions become, for example, "A/B" as ids and "NameA(PatronA) /
            // NameB(PatronB)" as the message.
            var missionIds = new StringBuilder();
            var missionNames = new StringBuilder();
            for (int i = 0; i < definitions.Count; i++)
            {
                if (i > 0)
                {
                    missionIds.Append('/');
                    missionNames.Append(" / ");
                }

                var definition = definitions[i];
                missionIds.Append(definition.MissionType);
                missionNames.Append(GetMissionName(definition.MissionType))
                    .Append('(')
                    .Append(LocalizedTextGetter.GetPatronName(definition.OwnerPatron))
                    .Append(')');
            }

            return new TipsDisplayContent(
                missionIds.ToString(),
                LocalizedTextGetter.GetMessageData(messageId),
                missionNames.ToString());
        }

        private static TipsDisplayContent CreateSpecialMissionDifficultyUnlockNotice(
            MissionType missionType,
            GameState.Difficulty difficulty)
        {
            const string messageId = "NoticeNewDifficultyMissionHeader";
            string localizedMessage = LocalizedTextGetter.GetMessageData("NoticeNewDifficultyMissionDesc")
                .Replace("<difficulty_name>",
                    LocalizedTextGetter.GetDifficultyName(difficulty))
                .Replace("<mission_name>", GetMissionName(missionType));

            // The first argument joins the mission and difficulty enum names with no separator.
            return new TipsDisplayContent(
                new StringBuilder().Append(missionType).Append(difficulty).ToString(),
                LocalizedTextGetter.GetMessageData(messageId),
                localizedMessage);
        }

        private static InGameTipRequest CreateSpecialMissionDifficultyUnlockNoticeRequest(
            MissionType missionType,
            GameState.Difficulty difficulty)
        {
            return new InGameTipRequest(
                InGameTipIDs.SpecialMissionDifficultyUnlock(missionType, difficulty),
                () => CreateSpecialMissionDifficultyUnlockNotice(missionType, difficulty));
        }

        private static string GetMissionName(MissionType missionType)
        {
            // Looks up the localized name by the enum name.
            return LocalizedTextGetter.GetSpecialMissionData(missionType.ToString());
        }

        /// <summary>
        /// Closes whatever content is open and hides every menu part, including the root bars, and
        /// clears any pending close.
        /// </summary>
        public void AbortCommonUIOverlayForTerminalTransition()
        {
            if (_pactHistoryUIController)
                _pactHistoryUIController.AbortForTerminalTransition();
            _overlayClosePending = false;
            // Falls back to None when no coordinator exists, so only input is released.
            var previous = _overlayCoordinator?.AbortForTerminalTransition()
                           ?? CommonUIOverlayContent.None;
            CloseOverlayContent(previous);
            _settingsView?.CloseForCommonUIContentSwitch();
            EnableFeedbackUI(false);
            _rootMenu.SetActive(false);
            _commonMenu.SetActive(false);
            _bg.SetActive(false);
            _gameMenu.SetActive(false);
        }

        private void EnableMenuInputAfterExitTransitionFailure()
        {
            // With an override owner the input maps are left to that owner; otherwise the UI map
            // and menu close actions are enabled again, so the menu can still be left after a
            // failed exit.
            if (_gameMenuInputOverrideOwner != null)
                return;
            ActionMapSwitcher.Instance.EnableUIMap();
            EnableGameMenuCloseActions();
        }

        private void EnableGameMenuCloseActions()
        {
            PlayerActionMap.Instance.EnableGameMenuCloseActions();
        }

        private void OnDestroy()
        {
            // The coordinator is shut down first, then every input registration and shortcut
            // command is released.
            _overlayCoordinator?.Shutdown();
            UnsubscribeMenuActions();
            UnsubscribeAuxiliaryNavigationActions();
        }

    }
}
