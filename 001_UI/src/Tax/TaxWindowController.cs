/*
 * TaxWindowController runs the Tax window in an Office or an InGame context. Initialize finds
 * child objects by name, builds three tax cells and three timer cells, and subscribes to slot and
 * text change streams that redraw the window. Each open goes through OpenAsync: it checks the
 * opening policies, starts a numbered open session, pauses, registers cancel input and awaits the
 * popup tween, and enables interaction and input only after the tween ends. Close, OnDisable,
 * OnDestroy and a failed tween each end the session and undo that setup. Slot edits from the cells
 * go to TaxSlotService with the time from GetEditRemainingTime, then Refresh redraws from live
 * slots or from the result snapshot. TaxUIUtility supplies the name-based hierarchy lookups used
 * throughout.
 */
using System;
using System.Collections.Generic;
using R3;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using UI.Interaction;
using UI.OfficeUI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;

namespace Tax
{
    /// <summary>Office/InGame 両モードで共有するTaxウィンドウのルートコントローラ。</summary>
    public sealed class TaxWindowController : MonoBehaviour, IOfficeCancelSubActionTarget
    {
        /// <summary>
        /// Its GenerationOwner is passed to UIInputFactory whenever a layout holds fewer than three
        /// cells and clones are made.
        /// </summary>
        [SerializeField] private UIInputView _inputView;

        /// <summary>
        /// This child is looked up by name before a new overlay is created, so an overlay already
        /// under the window is reused.
        /// </summary>
        private const string DragOverlayName = "TaxDragOverlay";
        /// <summary>
        /// Length in seconds of each button's flight in the swap animation.
        /// </summary>
        private const float MoveAnimationDuration = 0.3f;
        private const Ease MoveAnimationEase = Ease.OutQuad;

        private TaxWindowContext _context;
        private readonly List<TaxCellView> _cellViews = new List<TaxCellView>();
        private readonly List<TaxTimerCellView> _timerViews = new List<TaxTimerCellView>();
        private RectTransform _rectTransform;
        private Vector3 _openPosition;
        private Button _closeButton;
        private TextMeshProUGUI _closeButtonTMP;
        private TextMeshProUGUI _descHeaderTMP;
        private RectTransform _dragOverlay;

        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// A null-object default, so Pause and ExitPause can be called before Initialize or when no
        /// handle was given.
        /// </summary>
        private ITaxWindowPauseHandle _pauseHandle = TaxNullWindowPauseHandle.Instance;
        private OfficeCancelSubActionRouter _cancelSubActionRouter;
        /// <summary>
        /// Refresh clamps this to 0..2 before cells are drawn.
        /// </summary>
        private int _selectedSlotIndex;
        /// <summary>
        /// The mode handed to timer and tax cells. In Office it stays NormalGame until
        /// OpenOfficeAsync sets the chosen mode, and in InGame it is read again on every open.
        /// </summary>
        private GameMode _displayGameMode;
        /// <summary>
        /// While true, TryMoveSlot, TryInsertSlot and CanMoveSlot refuse. It is set in TryMoveSlot
        /// and cleared in the finally block of AnimateMoveSwapAsync.
        /// </summary>
        private bool _isMoveAnimationPlaying;
        /// <summary>
        /// Keeps a second Initialize call from adding a second pair of Refresh subscriptions.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// The cancel-input registration. It is disposed before each new registration and on every
        /// close path.
        /// </summary>
        private IDisposable _cancelTarget;
        /// <summary>
        /// The gate for both cancel routes. It only becomes true once the open tween has completed,
        /// so a cancel during the tween does nothing.
        /// </summary>
        private bool _isInputRegistered;
        private bool _isInteractionEnabled;
        /// <summary>
        /// While true, Refresh draws the stored result snapshot, both time getters return 0 and
        /// every cell is read-only. NotifyClosed clears it.
        /// </summary>
        private bool _isResultPresentation;
        /// <summary>
        /// Bumped at every open and on every close path. An awaiting OpenAsync compares the value
        /// it took against this to learn whether it was superseded.
        /// </summary>
        private int _openSessionGeneration;
        /// <summary>
        /// A one-shot callback from OpenResultOverlay. NotifyClosed clears it before invoking it.
        /// </summary>
        private Action _onClosed;
        private UI.TemporaryResultOverlayScope _presentationScope;

        /// <summary>Tax窗口输入视图。</summary>
        public UIInputView InputView => _inputView;

        /// <summary>窗口上下文。</summary>
        public TaxWindowContext Context => _context;

        /// <summary>初始化Tax窗口。</summary>
        public void Initialize(
            TaxWindowContext context,
            ITaxWindowPauseHandle pauseHandle = null,
            OfficeCancelSubActionRouter cancelSubActionRouter = null)
        {
            _context = context;
            // Office shows NormalGame until OpenOfficeAsync picks a mode. InGame shows the mode
            // currently running.
            _displayGameMode = context == TaxWindowContext.Office
                ? GameMode.NormalGame
                : StaticStateHolders.CurrentGameMode.Get;
            _pauseHandle = pauseHandle ?? TaxNullWindowPauseHandle.Instance;
            _cancelSubActionRouter = cancelSubActionRouter;

            _rectTransform = transform as RectTransform;
            // Captured once. Each open snaps back to this position before the popup tween starts,
            // so a tween cut short cannot leave the next open displaced.
            _openPosition = _rectTransform
                ? _rectTransform.anchoredPosition
                : transform.localPosition;
            ResolveRootCanvasGroup();

            // Turns off every LocalizeStringEvent under the window, so the header and button texts
            // come only from the LocalizedTextGetter calls in Refresh.
            TaxUIUtility.DisableLocalizeStringEvents(transform);
            ResolveReferences();
            // BuildCells must come before Refresh, because Refresh only walks the view lists it
            // fills.
            BuildCells();
            Refresh();
            // The window stays non-interactive until an open session finishes its tween.
            SetInteractionEnabled(false);

            if (!_initialized)
            {
                // AddTo(this) ties both subscriptions to this component's lifetime. Any slot
                // change or dynamic text change then redraws the window.
                TaxSlotService.OnSlotsChanged
                    .Subscribe(_ => Refresh())
                    .AddTo(this);

                TaxTextFormatter.OnDynamicTextChanged
                    .Subscribe(_ => Refresh())
                    .AddTo(this);
            }

            _initialized = true;
        }

        /// <summary>在Office中打开Tax窗口。</summary>
        public UniTask OpenOfficeAsync(GameMode gameMode)
        {
            if (_context != TaxWindowContext.Office)
            {
                // The Office window is opened only through this method, which supplies the mode
                // the player is preparing for.
                throw new InvalidOperationException("Only an Office TaxWindow can open with a preparation GameMode.");
            }

            if (!TaxUnlockPolicy.IsTaxGameMode(gameMode))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(gameMode),
                    gameMode,
                    "Tax is not available for this GameMode.");
            }

            // Set before OpenAsync, so its Refresh calls draw the timers and cells for this mode.
            _displayGameMode = gameMode;
            // Office opens always use the Gameplay presentation, with no result root and no close
            // callback.
            return OpenAsync(UI.InGameWindowPresentationContext.Gameplay, null, null);
        }

        /// <summary>在工厂/教学中打开Tax窗口。</summary>
        public UniTask OpenInGameAsync()
        {
            if (_context != TaxWindowContext.InGame)
            {
                throw new InvalidOperationException("Only an InGame TaxWindow can open as a gameplay window.");
            }

            _displayGameMode = StaticStateHolders.CurrentGameMode.Get;
            return OpenAsync(UI.InGameWindowPresentationContext.Gameplay, null, null);
        }

        /// <summary>在结算面板内打开只读Tax统计。</summary>
        public void OpenResultOverlay(Transform resultUIRoot, Action onClosed)
        {
            if (_context != TaxWindowContext.InGame)
            {
                throw new InvalidOperationException("Only an InGame TaxWindow can open as a result overlay.");
            }

            _displayGameMode = StaticStateHolders.CurrentGameMode.Get;
            // Fire-and-forget. If OpenAsync returns before its session starts, for example when no
            // result snapshot exists, onClosed is never stored or invoked.
            OpenAsync(UI.InGameWindowPresentationContext.ResultOverlay, resultUIRoot, onClosed).Forget();
        }

        private async UniTask OpenAsync(
            UI.InGameWindowPresentationContext presentationContext,
            Transform resultUIRoot,
            Action onClosed)
        {
            // Only InGame windows consult the open policy and the unlock policy below. Office
            // windows skip both checks.
            if (_context == TaxWindowContext.InGame &&
                !UI.InGameWindowOpenPolicy.CanOpen(presentationContext))
            {
                return;
            }

            bool resultOverlay = presentationContext == UI.InGameWindowPresentationContext.ResultOverlay;
            if (resultOverlay && !TaxResultStatementStore.HasSnapshot)
            {
                return;
            }

            // A gameplay InGame open also needs Tax to be unlocked for the current game mode. The
            // result overlay skips this check.
            if (_context == TaxWindowContext.InGame &&
                !resultOverlay &&
                !TaxUnlockPolicy.CanShowWindow(StaticStateHolders.CurrentGameMode.Get))
            {
                return;
            }

            // Any earlier open still awaiting its tween now holds a stale number, so it will stop
            // instead of enabling input.
            int openSessionGeneration = BeginOpenSession();
            _isResultPresentation = resultOverlay;
            _onClosed = onClosed;
            // ApplyPresentationContext releases any previous scope before it applies the new one.
            ApplyPresentationContext(presentationContext, resultUIRoot);

            // The pause, the router activation and the cancel registration are all undone in
            // Close, OnDisable, OnDestroy and the catch blocks below.
            _pauseHandle.Pause();
            _cancelSubActionRouter?.SetActive(this, enabled: true);
            gameObject.SetActive(true);

            // Disposing first keeps a reopen from leaving two cancel registrations alive.
            _cancelTarget?.Dispose();
            // The condition always allows the cancel, and the callback closes only after the tween
            // has enabled input. The last delegate accepts a cancel that does not open a menu, and
            // accepts a menu cancel only when no sub-action router is set.
            _cancelTarget = Input.PlayerAction.PlayerActionMap.Instance.CancelInput.Register(
                transform,
                () => true,
                () =>
                {
                    if (_isInputRegistered)
                    {
                        Close();
                    }
                },
                Input.PlayerAction.CancelTargetLayer.Window,
                opensMenu => !opensMenu || _cancelSubActionRouter == null);

            SetOpenPosition();
            SetInteractionEnabled(false);
            RegisterInput(canInput: false);
            // This first Refresh runs with interaction off, so CanEditSlot returns false and every
            // cell is drawn read-only during the tween.
            Refresh();
            PlayOpenSE();

            try
            {
                // The tween is cancelled when this component is destroyed, which throws
                // OperationCanceledException into the first catch.
                await Utility.ZalraliaTweenRunner.RunAsync(
                    this,
                    this.GetCancellationTokenOnDestroy(),
                    () => Animator.UIAnimator.PopupFromBelow(
                        transform,
                        _openPosition,
                        0.6f,
                        300f,
                        useLocal: true));

                // If Close, OnDisable or a newer open bumped the generation during the await, or
                // the window went inactive, this stops without enabling anything. Those paths have
                // done their own cleanup.
                if (!CanCompleteOpenSession(openSessionGeneration))
                {
                    return;
                }

                SetInteractionEnabled(true);
                // A redraw is needed now that interaction is on, because CanEditSlot can only now
                // return true.
                Refresh();
                RegisterInput(canInput: true);
            }
            catch (OperationCanceledException)
            {
                // A cancelled tween rolls back only when it still belongs to the current session.
                // Its rollback matches Close, but without the sound, the cell visual reset and the
                // deactivation.
                if (!IsCurrentOpenSession(openSessionGeneration))
                {
                    return;
                }

                _cancelSubActionRouter?.SetActive(this, enabled: false);
                SetInteractionEnabled(false);
                RegisterInput(canInput: false);
                _pauseHandle.ExitPause();
                _cancelTarget?.Dispose();
                _cancelTarget = null;
                ReleasePresentationScope();
                NotifyClosed();
            }
            catch (Exception)
            {
                // Any other failure gets the same rollback when its session is current, then is
                // rethrown to the caller.
                if (IsCurrentOpenSession(openSessionGeneration))
                {
                    _cancelSubActionRouter?.SetActive(this, enabled: false);
                    SetInteractionEnabled(false);
                    RegisterInput(canInput: false);
                    _pauseHandle.ExitPause();
                    _cancelTarget?.Dispose();
                    _cancelTarget = null;
                    ReleasePresentationScope();
                    NotifyClosed();
                }
                throw;
            }
        }

        /// <summary>关闭Tax窗口。</summary>
        public void Close()
        {
            // Invalidating first makes a still-pending OpenAsync stop rather than enable input
            // after this close.
            InvalidateOpenSession();
            Sounds.UISoundPlayer.Instance?.PlayConfirmSE();
            _cancelSubActionRouter?.SetActive(this, enabled: false);
            SetInteractionEnabled(false);
            RegisterInput(canInput: false);
            _pauseHandle.ExitPause();
            EndTransientCellVisuals();
            _cancelTarget?.Dispose();
            _cancelTarget = null;
            ReleasePresentationScope();
            // When the window was active, this runs OnDisable synchronously, which repeats the
            // cleanup and invokes the close callback. NotifyClosed below then finds the callback
            // cleared, so it fires once.
            gameObject.SetActive(false);
            NotifyClosed();
        }

        private void EndTransientCellVisuals()
        {
            // ResultTaxView may be reparented by close hierarchy restoration before Destroy.
            // Restore its anchors and suppress active-only Selectable side effects first.
            for (int slotIndex = 0; slotIndex < _cellViews.Count; slotIndex++)
            {
                TaxCellView cellView = _cellViews[slotIndex];
                if (cellView)
                {
                    cellView.EndTransientButtonVisual();
                }
            }
        }

        /// <summary>选中指定槽位。</summary>
        public void SelectSlot(int slotIndex)
        {
            // Selection only changes while the window is interactive. Unlike moves, it does not
            // check whether the slot is editable.
            if (!CanAcceptSlotEditInput())
            {
                return;
            }

            if (!TaxSlotConstants.IsValidSlotIndex(slotIndex))
            {
                return;
            }

            _selectedSlotIndex = slotIndex;
            Refresh();
        }

        /// <summary>尝试将指定槽位移动到相邻位置。移动成功会返回true。</summary>
        public bool TryMoveSlot(int slotIndex, int delta)
        {
            if (!CanAcceptSlotEditInput())
            {
                return false;
            }

            if (_isMoveAnimationPlaying)
            {
                return false;
            }

            int targetIndex = slotIndex + delta;
            if (!TaxSlotConstants.IsValidSlotIndex(slotIndex) ||
                !TaxSlotConstants.IsValidSlotIndex(targetIndex))
            {
                return false;
            }

            TaxCellView sourceView = GetCellView(slotIndex);
            TaxCellView targetView = GetCellView(targetIndex);
            // Both button positions are captured before the move. Refresh then swaps the cell
            // contents, and each button flies from where its content used to be. A missing view
            // gives Vector3.zero, but the animation then skips that pair.
            Vector3 sourceStart = sourceView ? sourceView.GetMainButtonWorldPosition() : Vector3.zero;
            Vector3 targetStart = targetView ? targetView.GetMainButtonWorldPosition() : Vector3.zero;

            // In Office the edit time is null, and in InGame it is the remaining game time.
            bool moved = TaxSlotService.TryMove(slotIndex, delta, GetEditRemainingTime());
            if (moved)
            {
                // The selection follows the moved slot to its new index.
                _selectedSlotIndex = targetIndex;
                // Set before the animation starts, so a second move cannot begin until
                // AnimateMoveSwapAsync clears it.
                _isMoveAnimationPlaying = true;
                Refresh();
                Sounds.UISoundPlayer.Instance?.PlayRotateSE();

                AnimateMoveSwapAsync(slotIndex, targetIndex, sourceStart, targetStart).Forget();
            }

            return moved;
        }

        /// <summary>尝试将指定槽位插入到指定位置并移动中间槽位。移动成功会返回true。</summary>
        public bool TryInsertSlot(int fromSlotIndex, int toSlotIndex)
        {
            if (!CanAcceptSlotEditInput())
            {
                return false;
            }

            if (_isMoveAnimationPlaying)
            {
                return false;
            }

            // An insert redraws right away, with no animation and without setting the move flag.
            bool inserted = TaxSlotService.TryInsert(fromSlotIndex, toSlotIndex, GetEditRemainingTime());
            if (inserted)
            {
                _selectedSlotIndex = toSlotIndex;
                Refresh();
            }
            return inserted;
        }

        /// <summary>指定槽位可否向指定方向移动。</summary>
        public bool CanMoveSlot(int slotIndex, int delta)
        {
            if (!CanAcceptSlotEditInput())
            {
                return false;
            }

            if (_isMoveAnimationPlaying)
            {
                return false;
            }

            // The target index must be valid, and both the source and the target slot must be
            // editable at the current edit time.
            int targetIndex = slotIndex + delta;
            return TaxSlotConstants.IsValidSlotIndex(targetIndex) &&
                   TaxSlotService.CanEditSlot(slotIndex, GetEditRemainingTime()) &&
                   TaxSlotService.CanEditSlot(targetIndex, GetEditRemainingTime());
        }

        /// <summary>指定槽位当前可否编辑。</summary>
        public bool CanEditSlot(int slotIndex)
        {
            // The result presentation makes every cell read-only whatever the service reports.
            return CanAcceptSlotEditInput() &&
                   !_isResultPresentation &&
                   TaxSlotService.CanEditSlot(slotIndex, GetEditRemainingTime());
        }

        internal bool CanAcceptSlotEditInput()
        {
            // The interaction flag is true only from the end of a current session's tween until a
            // close path clears it.
            return _isInteractionEnabled &&
                   isActiveAndEnabled &&
                   gameObject.activeInHierarchy;
        }

        internal RectTransform GetOrCreateDragOverlay()
        {
            // The cached overlay is used first, then a child with the overlay's name. Only when
            // neither exists is a new object created.
            if (!_dragOverlay)
            {
                Transform existing = transform.Find(DragOverlayName);
                _dragOverlay = existing ? existing as RectTransform : null;
            }

            if (!_dragOverlay)
            {
                GameObject go = new GameObject(DragOverlayName, typeof(RectTransform));
                // The overlay is created on the window's layer.
                go.layer = gameObject.layer;
                _dragOverlay = go.GetComponent<RectTransform>();
                _dragOverlay.SetParent(transform, false);
            }

            // On every call the overlay is stretched to fill the window with no offset, scale or
            // rotation, and moved last among the siblings so it draws above the cells.
            _dragOverlay.anchorMin = Vector2.zero;
            _dragOverlay.anchorMax = Vector2.one;
            _dragOverlay.offsetMin = Vector2.zero;
            _dragOverlay.offsetMax = Vector2.zero;
            _dragOverlay.localScale = Vector3.one;
            _dragOverlay.localRotation = Quaternion.identity;
            _dragOverlay.SetAsLastSibling();
            return _dragOverlay;
        }

        /// <summary>
        /// Returns null for any index outside the built list rather than throwing.
        /// </summary>
        private TaxCellView GetCellView(int slotIndex)
        {
            if (slotIndex < 0 || slotIndex >= _cellViews.Count)
            {
                return null;
            }
            return _cellViews[slotIndex];
        }

        private async UniTask AnimateMoveSwapAsync(
            int sourceSlotIndex,
            int targetSlotIndex,
            Vector3 sourceStartWorldPosition,
            Vector3 targetStartWorldPosition)
        {
            TaxCellView sourceView = GetCellView(sourceSlotIndex);
            TaxCellView targetView = GetCellView(targetSlotIndex);
            bool sourcePrepared = false;
            bool targetPrepared = false;

            try
            {
                RectTransform overlayParent = GetOrCreateDragOverlay();
                if (!overlayParent || !sourceView || !targetView)
                {
                    return;
                }

                // Each button moves into the overlay at the other cell's former position. A false
                // return skips that button's tween and its EndButtonOverlayMove.
                sourcePrepared = sourceView.TryBeginButtonOverlayMove(overlayParent, targetStartWorldPosition);
                targetPrepared = targetView.TryBeginButtonOverlayMove(overlayParent, sourceStartWorldPosition);
                var tasks = new List<UniTask>(2);
                var cancellationToken = this.GetCancellationTokenOnDestroy();
                if (sourcePrepared)
                {
                    tasks.Add(sourceView.RunButtonOverlayMoveAsync(
                        sourceStartWorldPosition,
                        MoveAnimationDuration,
                        MoveAnimationEase,
                        cancellationToken));
                }
                if (targetPrepared)
                {
                    tasks.Add(targetView.RunButtonOverlayMoveAsync(
                        targetStartWorldPosition,
                        MoveAnimationDuration,
                        MoveAnimationEase,
                        cancellationToken));
                }
                if (tasks.Count > 0)
                {
                    // Both flights run at once, and the method waits for the slower one.
                    await UniTask.WhenAll(tasks);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // The views are checked again because either one may have been destroyed during
                // the await.
                if (sourcePrepared && sourceView)
                {
                    sourceView.EndButtonOverlayMove();
                }
                if (targetPrepared && targetView)
                {
                    targetView.EndButtonOverlayMove();
                }
                // Cleared on every exit, including the early return, so moves can never stay
                // blocked.
                _isMoveAnimationPlaying = false;
                // The this check covers a destroyed controller. The redraw runs only while the
                // window is active in the hierarchy.
                if (this && gameObject.activeInHierarchy)
                {
                    Refresh();
                }
            }
        }

        /// <summary>取得Tax窗口当前显示时钟。</summary>
        public float GetDisplayRemainingTime()
        {
            // The result presentation returns 0. Office, and InGame without a GameStateManager,
            // return the fixed 1800. Otherwise the time comes from the manager.
            if (_isResultPresentation)
            {
                return 0f;
            }

            if (_context == TaxWindowContext.Office)
            {
                return 1800f;
            }

            if (!GameStateManager.Instance)
            {
                return 1800f;
            }

            return GameStateManager.Instance.GetRemainingTime();
        }

        /// <summary>
        /// This differs from the display time only in Office: edits there pass null, while the
        /// window shows 1800.
        /// </summary>
        private float? GetEditRemainingTime()
        {
            if (_isResultPresentation)
            {
                return 0f;
            }

            if (_context == TaxWindowContext.Office)
            {
                return null;
            }

            return GetDisplayRemainingTime();
        }

        private void OnEnable()
        {
            // Any re-enable made outside OpenAsync leaves the window non-interactive. The guard
            // skips the call during the first activation, before Initialize has run.
            if (_initialized)
            {
                SetInteractionEnabled(false);
            }
        }

        private void OnDisable()
        {
            // This also runs when a parent deactivates the window, so it ends the session, pause,
            // cancel registration and presentation scope just as Close does.
            InvalidateOpenSession();
            _cancelSubActionRouter?.SetActive(this, enabled: false);
            SetInteractionEnabled(false);
            RegisterInput(canInput: false);
            _pauseHandle.ExitPause();
            _cancelTarget?.Dispose();
            _cancelTarget = null;
            ReleasePresentationScope();
            NotifyClosed();
        }

        private void OnDestroy()
        {
            InvalidateOpenSession();
            _cancelSubActionRouter?.SetActive(this, enabled: false);
            RegisterInput(canInput: false);
            _pauseHandle.ExitPause();
            _cancelTarget?.Dispose();
            // On destroy the scope is abandoned instead of disposed, and the canvas group is left
            // as it is.
            ReleasePresentationScope(restoreHierarchy: false);
            NotifyClosed();
        }

        private void ResolveReferences()
        {
            Transform buttonClose = TaxUIUtility.FindChildRecursive(transform, "ButtonClose");
            _closeButton = buttonClose ? buttonClose.GetComponentInChildren<Button>(true) : null;
            _closeButtonTMP = buttonClose ? buttonClose.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            _descHeaderTMP = TaxUIUtility.FindTMP(transform, "TMPDescHeader");

            if (_closeButton)
            {
                // Removing before adding keeps a single Close listener when Initialize runs more
                // than once.
                _closeButton.onClick.RemoveListener(Close);
                _closeButton.onClick.AddListener(Close);
            }
        }

        private void BuildCells()
        {
            // Cleared first, so a repeated Initialize rebuilds the lists instead of adding to
            // them.
            _cellViews.Clear();
            _timerViews.Clear();

            Transform taxLayout = TaxUIUtility.FindChildRecursive(transform, "Layout_TaxCell");
            Transform timerLayout = TaxUIUtility.FindChildRecursive(transform, "Layout_Timers");

            BuildTaxCells(taxLayout);
            BuildTimerCells(timerLayout);
        }

        private void BuildTaxCells(Transform layout)
        {
            if (!layout)
            {
                return;
            }

            // Only direct children named TaxCell count. When there are none, no tax cells are
            // built.
            List<Transform> children = TaxUIUtility.GetDirectChildrenByName(layout, "TaxCell");
            if (children.Count == 0)
            {
                return;
            }

            // The first cell is cloned until there are three. For example, a layout with one
            // TaxCell gets two clones, while children past the third are left untouched and
            // unused.
            while (children.Count < 3)
            {
                GameObject clone = UIInputFactory.Create(_inputView.GenerationOwner, children[0].gameObject, layout, false);
                clone.name = "TaxCell";
                children.Add(clone.transform);
            }

            for (int i = 0; i < 3; i++)
            {
                var view = children[i].GetComponent<TaxCellView>();
                if (!view)
                {
                    // A child without a TaxCellView is logged and skipped, so the list can end up
                    // with fewer than three views.
                    Debug.LogError($"TaxCellView is not attached to {children[i].name}.", children[i]);
                    continue;
                }

                view.Initialize(this, i);
                children[i].gameObject.SetActive(true);
                _cellViews.Add(view);
            }
        }

        /// <summary>
        /// This follows the same pattern as BuildTaxCells, but it adds a missing TaxTimerCellView
        /// instead of skipping the child.
        /// </summary>
        private void BuildTimerCells(Transform layout)
        {
            if (!layout)
            {
                return;
            }

            List<Transform> children = TaxUIUtility.GetDirectChildrenByName(layout, "TaxTimerCell");
            if (children.Count == 0)
            {
                return;
            }

            while (children.Count < 3)
            {
                GameObject clone = UIInputFactory.Create(_inputView.GenerationOwner, children[0].gameObject, layout, false);
                clone.name = "TaxTimerCell";
                children.Add(clone.transform);
            }

            for (int i = 0; i < 3; i++)
            {
                var view = children[i].GetComponent<TaxTimerCellView>();
                if (!view)
                {
                    view = children[i].gameObject.AddComponent<TaxTimerCellView>();
                }

                // Initialized with the mode set at Initialize. Refresh later redraws the timers
                // with whatever mode the open set.
                view.Initialize(i, _displayGameMode);
                children[i].gameObject.SetActive(true);
                _timerViews.Add(view);
            }
        }

        private void Refresh()
        {
            // The result presentation reads the stored snapshot, and any other presentation reads
            // the live slots. When the chosen source is empty, nothing is redrawn.
            TaxResultSlotSnapshot[] resultSlots = _isResultPresentation
                ? TaxResultStatementStore.GetSnapshot()
                : Array.Empty<TaxResultSlotSnapshot>();
            TaxSlotData[] slots = _isResultPresentation
                ? Array.Empty<TaxSlotData>()
                : TaxSlotService.GetOrCreateSlots();
            int slotCount = _isResultPresentation ? resultSlots.Length : slots.Length;
            if (slotCount == 0)
            {
                return;
            }

            float displayTime = GetDisplayRemainingTime();
            // For example, 5 becomes 2 and -1 becomes 0.
            _selectedSlotIndex = Mathf.Clamp(_selectedSlotIndex, 0, 2);

            if (_descHeaderTMP)
            {
                _descHeaderTMP.text = LocalizedTextGetter.GetMessageData("TaxDesc");
            }

            if (_closeButtonTMP)
            {
                _closeButtonTMP.text = LocalizedTextGetter.GetMessageData(
                    _context == TaxWindowContext.Office ? "BackToSelectPatron" : "BackToFactory");
            }

            for (int i = 0; i < _timerViews.Count && i < 3; i++)
            {
                _timerViews[i].Refresh(i, _displayGameMode);
            }

            // The loop draws min(cell count, slot count) cells. In the result presentation, each
            // cell gets a TaxSlotData built from the snapshot's EffectID together with its effect
            // snapshot, and live slots pass a null snapshot.
            for (int i = 0; i < _cellViews.Count && i < slotCount; i++)
            {
                bool canEditSlot = CanEditSlot(i);
                TaxEffectResultSnapshot? effectSnapshot = _isResultPresentation
                    ? resultSlots[i].EffectSnapshot
                    : (TaxEffectResultSnapshot?)null;
                TaxSlotData resultSlot = _isResultPresentation ? new TaxSlotData(resultSlots[i].EffectID) : slots[i];
                _cellViews[i].Refresh(
                    resultSlot,
                    i == _selectedSlotIndex,
                    canEditSlot,
                    displayTime,
                    _displayGameMode,
                    effectSnapshot);
            }
        }

        private void ApplyPresentationContext(
            UI.InGameWindowPresentationContext context,
            Transform resultUIRoot)
        {
            ReleasePresentationScope();
            _presentationScope = UI.TemporaryResultOverlayScope.Apply(transform, context, resultUIRoot);
        }

        private void ReleasePresentationScope(bool restoreHierarchy = true)
        {
            // The field is cleared before Dispose or Abandon, so the several cleanup paths act on
            // a given scope at most once.
            UI.TemporaryResultOverlayScope scope = _presentationScope;
            _presentationScope = null;
            if (restoreHierarchy)
            {
                scope?.Dispose();
            }
            else
            {
                scope?.Abandon();
            }
        }

        private void NotifyClosed()
        {
            // The callback is taken and cleared before it is invoked, so nested close paths such
            // as Close calling into OnDisable invoke it once.
            Action callback = _onClosed;
            _onClosed = null;
            _isResultPresentation = false;
            callback?.Invoke();
        }

        private void RegisterInput(bool canInput)
        {
            // This only sets the flag that the cancel callbacks read. It registers nothing.
            _isInputRegistered = canInput;
        }

        void IOfficeCancelSubActionTarget.HandleCancelSubAction()
        {
            // A cancel from the router obeys the same gate as the cancel input callback.
            if (_isInputRegistered)
            {
                Close();
            }
        }

        private void SetOpenPosition()
        {
            if (_rectTransform)
            {
                _rectTransform.anchoredPosition = _openPosition;
            }
            else
            {
                transform.localPosition = _openPosition;
            }
        }

        private int BeginOpenSession()
        {
            // unchecked lets the counter wrap from int.MaxValue to int.MinValue instead of
            // throwing. For example, an open takes 5, then Close makes it 6, and the awaiting open
            // sees 5 ≠ 6 and stops.
            unchecked
            {
                _openSessionGeneration++;
            }

            return _openSessionGeneration;
        }

        private void InvalidateOpenSession()
        {
            unchecked
            {
                _openSessionGeneration++;
            }
        }

        private bool IsCurrentOpenSession(int generation)
        {
            return generation == _openSessionGeneration;
        }

        private bool CanCompleteOpenSession(int generation)
        {
            // Besides matching the generation, the window must still be active, so a hidden window
            // is never made interactive.
            return IsCurrentOpenSession(generation) &&
                   isActiveAndEnabled &&
                   gameObject.activeInHierarchy;
        }

        private void ResolveRootCanvasGroup()
        {
            // The serialized group is tried first, then TaxWindowRootReferences, then a
            // CanvasGroup on this object. Without any of them, only the interaction flag changes.
            if (_canvasGroup)
            {
                return;
            }

            var rootReferences = GetComponent<TaxWindowRootReferences>();
            if (rootReferences && rootReferences.RootCanvasGroup)
            {
                _canvasGroup = rootReferences.RootCanvasGroup;
            }
            else
            {
                _canvasGroup = GetComponent<CanvasGroup>();
            }
        }

        private void SetInteractionEnabled(bool enabled)
        {
            _isInteractionEnabled = enabled;
            ResolveRootCanvasGroup();
            if (!_canvasGroup)
            {
                return;
            }

            _canvasGroup.interactable = enabled;
            _canvasGroup.blocksRaycasts = enabled;
        }

        private void PlayOpenSE()
        {
            Sounds.UISoundPlayer.Instance?.PlayPageSE();
        }
    }

    /// <summary>
    /// Name-based lookups and setup helpers that the window and its cells use to find child
    /// objects.
    /// </summary>
    internal static class TaxUIUtility
    {
        /// <summary>シーン上の最初のTransformを検索する。</summary>
        public static Transform FindFirst(string name)
        {
            // Every Transform in the loaded scenes is scanned, inactive ones included. With
            // FindObjectsSortMode.None, which match comes first among duplicates is not defined.
            foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None))
            {
                if (t.name == name)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>シーン上の最初のTextMeshProUGUIを検索する。</summary>
        public static TextMeshProUGUI FindSceneTMP(string name)
        {
            Transform t = FindFirst(name);
            return t ? t.GetComponent<TextMeshProUGUI>() : null;
        }

        /// <summary>ルート配下から名前でオブジェクトを再帰検索する。</summary>
        public static Transform FindChildRecursive(Transform root, string name)
        {
            if (!root)
            {
                return null;
            }

            if (root.name == name)
            {
                return root;
            }

            int count = root.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>ルート配下から名前でTMPを再帰検索する。</summary>
        public static TextMeshProUGUI FindTMP(Transform root, string name)
        {
            Transform t = FindChildRecursive(root, name);
            // A TextMeshProUGUI on the matched object is used first, otherwise the first one among
            // its descendants, inactive ones included.
            return t ? (t.GetComponent<TextMeshProUGUI>() ?? t.GetComponentInChildren<TextMeshProUGUI>(true)) : null;
        }

        /// <summary>ルート配下から名前でButtonを再帰検索する。</summary>
        public static Button FindButton(Transform root, string name)
        {
            Transform t = FindChildRecursive(root, name);
            return t ? (t.GetComponent<Button>() ?? t.GetComponentInChildren<Button>(true)) : null;
        }

        /// <summary>ルート直下から指定名の子を再帰検索なしで取得する。</summary>
        public static List<Transform> GetDirectChildrenByName(Transform root, string name)
        {
            var result = new List<Transform>();
            if (!root)
            {
                return result;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == name)
                {
                    result.Add(child);
                }
            }
            return result;
        }

        /// <summary>配下のLocalizeStringEventを停止する。</summary>
        public static void DisableLocalizeStringEvents(Transform root)
        {
            if (!root)
            {
                return;
            }

            // Inactive objects are included, so components on cells not yet shown are turned off
            // too.
            var components = root.GetComponentsInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>(true);
            for (int i = 0; i < components.Length; i++)
            {
                components[i].enabled = false;
            }
        }
    }
}
