/*
 * Shows a window of pact cards and lets the player either hold confirm on a card to execute its
 * pact or pay to reroll every flexible card, keeping the game paused while the window is open.
 * Open binds the cells to the pool: flexible cells map one-to-one onto the pool's choice indices,
 * and an optional always-pact cell sits last. RegisterActions hooks the confirm and rotate inputs.
 * A confirm press enters the single-entry operation gate, waits for the hold, checks the state
 * again, executes the pact, records telemetry and history, and animates card flips. After that the
 * window either re-enables input or defers a close until the gate is released. CanBrowse combines
 * these flags and is published through BrowsingAvailabilityChanged, and Close and UnSelect both
 * refuse to act until a pact has been chosen and no operation is running.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Animator;
using BaseSystem;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using GameState;
using Input;
using Input.PlayerAction;
using R3;
using Pact;
using Pact.Pacts.ReplaceFreeRollPacts;
using Sounds;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.PactHistory;
using UnityEngine.UI;
using Utility;
using Utility.SaveData;

namespace UI.SelectableWindow.ISelectableWindows
{
    /// <summary>
    /// The window is its own pause source, so gameplay stays paused from Open until Close or
    /// Dispose calls ExitPause.
    /// </summary>
    public class PactWindow : LandPurchaseBlockingWindowWithCells, IPauseSource
    {
        private readonly Pact.PactPool _pactPool;

        /// <summary>
        /// Delays in seconds; every delay below passes ignoreTimeScale and every tween uses
        /// SetUpdate(true), so they all run while the game is paused. One card flip takes about 0.1
        /// + 0.1 + 0.9 + 0.1 = 1.2 s.
        /// </summary>
        private const float ConfirmAnimDuration = 0.5f;
        private const float RotationFirstHalfDuration = 0.1f;
        private const float RotationDelayDuration = 0.1f;
        private const float RotationSecondHalfDuration = 0.9f;
        private const float PostSkipDelayDuration = 0.5f;
        private const bool PlayOfferVoiceAfterRoll = false;
        /// <summary>
        /// Last index the cursor resolved to; the index resolver uses it as the previous position
        /// to decide which way to search.
        /// </summary>
        private int _cachedCellIndex = 0;

        /// <summary>
        /// The always-pact cell is the last cell and is bound with pact index -1; _flexCells is
        /// _allCells without it, so flex index i equals pool choice index i, while _allCells
        /// indices match the cursor index.
        /// </summary>
        private PactCellComponents? _alwaysPactCell;
        private List<PactCellComponents>? _flexCells;
        private List<PactCellComponents>? _allCells;

        /// <summary>
        /// Close and UnSelect stay blocked until at least one pact has executed, so the window
        /// cannot be dismissed without a choice.
        /// </summary>
        private bool _hasPactChosen = false;
        /// <summary>
        /// Set when an executed pact leaves too little cost for another choice; it is consumed in
        /// the finally of WaitAndPurchaseAsync, after the gate lease is released, because UnSelect
        /// refuses while the gate is busy.
        /// </summary>
        private bool _closeAfterOperation = false;
        /// <summary>
        /// Guards the input subscriptions so repeated RegisterActions(true) calls never subscribe
        /// the handlers twice.
        /// </summary>
        private bool _actionsRegistered = false;
        /// <summary>
        /// Timestamp read by IntervalUtil for the 1.1 s reroll cooldown in CanRoll.
        /// </summary>
        private float _lastExecutionTime = float.NegativeInfinity;
        private PactCellComponents? _holdingCell;
        /// <summary>
        /// Telemetry handle for the current main-pool offer; default means no offer is open, and it
        /// is reset to default once resolved as selected or rerolled.
        /// </summary>
        private PactOfferHandle _activeOffer;
        private readonly PactWindowOperationGate _operationGate = new PactWindowOperationGate();
        /// <summary>
        /// Open-action block held only while the confirm and rotate handlers are registered.
        /// </summary>
        private IDisposable? _openActionBlock;
        private readonly Subject<bool> _browsingAvailabilityChanged = new Subject<bool>();
        private bool _isInteractionSuspended;
        private bool _isDisposed;

        public Observable<bool> BrowsingAvailabilityChanged => _browsingAvailabilityChanged;
        public bool CanBrowse => !_isDisposed
                                 && isOpen.CurrentValue
                                 && _actionsRegistered
                                 && !_operationGate.IsBusy
                                 && !_isInteractionSuspended;

        /// <summary>
        /// Returns false and changes nothing when browsing isn't allowed. Otherwise it calls
        /// base.UnSelect directly, skipping this class's override, which would close the window,
        /// and then publishes false to listeners.
        /// </summary>
        public bool TrySuspendInteraction()
        {
            if (!CanBrowse) return false;
            _isInteractionSuspended = true;
            base.UnSelect();
            NotifyBrowsingAvailability();
            return true;
        }

        /// <summary>
        /// Does nothing unless interaction was suspended and the window is still open and not
        /// disposed; it then reselects and publishes the new availability.
        /// </summary>
        public void ResumeInteraction()
        {
            if (_isDisposed || !_isInteractionSuspended || !isOpen.CurrentValue) return;
            _isInteractionSuspended = false;
            Select();
            NotifyBrowsingAvailability();
        }


        /// <summary>
        /// The cancel input routes to UnSelect, which closes the window only after a pact has been
        /// chosen.
        /// </summary>
        public PactWindow(LandPurchaseInputManager landPurchaseInputManager, Pact.PactPool pool, WindowSwitcher switcher, LayoutGroup layoutGroup, int cellCount, PactCellComponents cellComponents) : base(switcher, layoutGroup, cellCount, cellComponents, layoutGroup.transform.parent, landPurchaseInputManager)
        {
            _pactPool = pool;
            CancelActionPerformed += OnCancelPerformed;
        }

        /// <summary>
        /// Resets the per-visit flags and pauses before base.Open builds the cells.
        /// </summary>
        public override void Open(int cellCount)
        {
            _hasPactChosen = false;
            _closeAfterOperation = false;
            _isInteractionSuspended = false;
            Pause(this);

            base.Open(cellCount);

            var components = GetCellComponentsList();
            _allCells = components.Cast<PactCellComponents>().ToList();
            _flexCells = new List<PactCellComponents>();
            _flexCells.AddRange(_allCells);

            // When the pool allows an always pact, the last cell takes it and leaves the flex
            // list, so the remaining flex cells line up with pool indices starting at 0.
            if (_pactPool.CanChooseAlwaysPact)
            {
                if (components.Last() is PactCellComponents cc)
                {
                    _alwaysPactCell = cc;
                }
                _alwaysPactCell.SetPact(_pactPool.AlwaysPact, _pactPool, -1);
                _flexCells.Remove(_alwaysPactCell);
            }
            else
            {
                _alwaysPactCell = null;
            }

            // i1 gives each closure its own copy of the index; cell clicks are ignored whenever
            // CanBrowse is false.
            for (int i = 0; i < _allCells.Count; i++)
            {
                int i1 = i;
                _allCells[i].AssignAction(() =>
                {
                    if (!CanBrowse) return;
                    HandleCellInput(i1);
                });
            }

            // The subscription lives until the first cell's GameObject is destroyed.
            GetCellIndex().OnMove.Subscribe(OnCellIndexChanged).AddTo(components[0].GetCancellationTokenOnDestroy());
        }

        /// <summary>
        /// Opens a telemetry offer only for the main pool, and only when none is open, so repeated
        /// calls are harmless.
        /// </summary>
        public void BeginCurrentOffer()
        {
            if (!_pactPool.IsMainPool || _activeOffer.IsValid) return;
            _activeOffer = PactOfferTelemetry.BeginMainOffer(_pactPool);
        }

        private void OnCancelPerformed()
        {
            UnSelect();
        }

        /// <summary>
        /// カーソルが移動した時の処理
        /// </summary>
        private void OnCellIndexChanged(int requestedCellIndex)
        {
            // Moves the cursor off unselectable cells. With 3 cells, previous 0 and requested 1
            // unselectable, the resolver searches forward and lands on 2.
            int resolvedCellIndex = PactCellIndexResolver.Resolve(
                _cachedCellIndex,
                requestedCellIndex,
                _allCells?.Count ?? 0,
                IsSelectableCellIndex);
            // When nothing is selectable (-1), the requested index is cached as is.
            _cachedCellIndex = resolvedCellIndex >= 0 ? resolvedCellIndex : requestedCellIndex;

            // The index is rewritten only when the resolver picked a different cell.
            if (resolvedCellIndex < 0 || resolvedCellIndex == requestedCellIndex) return;
            GetCellIndex().SetCurrent(resolvedCellIndex);
            SyncIndex();
        }

        /// <summary>
        /// A flex cell is selectable only when its index is below ChoiceCount and the pool still
        /// has a pact there; the always cell is selectable only while AlwaysPact is non-null. The
        /// !cell test catches destroyed Unity objects.
        /// </summary>
        private bool IsSelectableCellIndex(int cellIndex)
        {
            if (_allCells == null || cellIndex < 0 || cellIndex >= _allCells.Count) return false;

            var cell = _allCells[cellIndex];
            if (!cell) return false;

            if (cell == _alwaysPactCell) return _pactPool.AlwaysPact != null;
            return cellIndex < _pactPool.ChoiceCount && _pactPool.GetChosenPact(cellIndex) != null;
        }

        /// <summary>
        /// Passing the current index as both previous and requested makes the resolver search
        /// forward from the cursor. It is used after execution, when the cell under the cursor may
        /// have become empty.
        /// </summary>
        private void SelectNextAvailableCell()
        {
            int currentIndex = GetCurrentIndex();
            int resolvedCellIndex = PactCellIndexResolver.Resolve(
                currentIndex,
                currentIndex,
                _allCells?.Count ?? 0,
                IsSelectableCellIndex);
            if (resolvedCellIndex < 0 || resolvedCellIndex == currentIndex) return;

            GetCellIndex().SetCurrent(resolvedCellIndex);
            SyncIndex();
        }


        /// <summary>
        /// Does nothing until a pact was chosen and while an operation holds the gate; otherwise it
        /// drops input and closes.
        /// </summary>
        public override void UnSelect()
        {
            if (!_hasPactChosen || _operationGate.IsBusy) return;
            base.UnSelect();
            RegisterActions(false);
            Close();
        }

        /// <summary>
        /// Registering is ignored once disposed or closed. Every call with true records the
        /// displayed discoveries of all live cells in one batch, even if the handlers are already
        /// registered; the handlers and the open-action block are added only once. Unregistering
        /// reverses both. Either way, availability is republished at the end.
        /// </summary>
        public void RegisterActions(bool canInput)
        {
            if (canInput && (_isDisposed || !isOpen.CurrentValue))
            {
                return;
            }

            if (canInput)
            {
                using (EncyclopediaDiscoveryService.BeginBatch())
                {
                    if (_allCells != null)
                    {
                        foreach (var cell in _allCells)
                        {
                            if (cell) cell.RecordDisplayedDiscovery();
                        }
                    }

                    if (_actionsRegistered) return;

                    ConfirmActionStarted += HandleConfirmStarted;
                    ConfirmActionCanceled += HandleConfirmCanceled;
                    RotateActionPerformed += RollAllPactsWithCostCheck;
                    _actionsRegistered = true;

                    _openActionBlock ??= PlayerActionMap.Instance.AcquireOpenActionBlock();
                }
            }
            else
            {
                if (!_actionsRegistered) return;
                ConfirmActionStarted -= HandleConfirmStarted;
                ConfirmActionCanceled -= HandleConfirmCanceled;
                RotateActionPerformed -= RollAllPactsWithCostCheck;
                _actionsRegistered = false;
                _openActionBlock?.Dispose();
                _openActionBlock = null;
            }

            NotifyBrowsingAvailability();
        }

        /// <summary>
        /// The subject is already disposed after Dispose, so publishing is skipped then.
        /// </summary>
        private void NotifyBrowsingAvailability()
        {
            if (!_isDisposed) _browsingAvailabilityChanged.OnNext(CanBrowse);
        }

        /// <summary>
        /// Uses the same gate as UnSelect, then leaves the pause and ends the pool's hand fixing if
        /// it is active.
        /// </summary>
        public override void Close()
        {
            if (!_hasPactChosen || _operationGate.IsBusy) return;
            base.Close();
            ExitPause(this);
            if (_pactPool.IsHandFixing)
            {
                _pactPool.EndFixHand();
            }
        }

        /// <summary>
        /// Idempotent. Input is unregistered and views reset before the cells are destroyed.
        /// ExitPause runs here even if no pact was ever chosen, unlike Close.
        /// </summary>
        public override void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            RegisterActions(false);
            _browsingAvailabilityChanged.Dispose();
            ResetCellExecutionViews();
            DestroyCells();
            DeActivateGameObject();
            base.Dispose();
            ExitPause(this);
        }

        /// <summary>
        /// A press is ignored when browsing is unavailable, and it shows a failure message when the
        /// cost is short. The pact bound at press time is captured so it can be compared again
        /// after the hold.
        /// </summary>
        private UniTask HandleConfirmStarted(UIOperationRequest request, CancellationToken token)
        {
            if (!CanBrowse) return UniTask.CompletedTask;

            if (!_pactPool.IsEnoughCost())
            {
                MessageSpawner.Instance?.SpawnFailed("NotEnoughDelivered");
                return UniTask.CompletedTask;
            }

            int index = GetCurrentIndex();
            // _allCells is set here because CanBrowse requires the window to be open with its
            // actions registered.
            var cell = _allCells![index];
            PactBase pact = cell == _alwaysPactCell
                ? _pactPool.AlwaysPact!
                : _pactPool.GetChosenPact(index);
            // A second confirm or a reroll already holding the gate makes this press a no-op.
            if (!_operationGate.TryEnter(PactWindowOperation.Confirmation, out var operationLease)) return UniTask.CompletedTask;

            _holdingCell = cell;
            return WaitAndPurchaseAsync(request, token, cell, index, pact, operationLease);
        }

        /// <summary>
        /// Only resets the held card's visuals and stops the writing sound.
        /// </summary>
        private void HandleConfirmCanceled(UIOperationRequest request)
        {
            if (_holdingCell) _holdingCell.ResetExecutionView();
            UISoundPlayer.Instance?.StopSE();
        }

        /// <summary>
        /// Runs while holding the gate lease. Execution happens only if the hold completes and,
        /// afterwards, the request is still current, the cursor is on the same index, the cost is
        /// still enough, and the same pact is still bound there. Any change during the hold ends
        /// the operation without executing.
        /// </summary>
        private async UniTask WaitAndPurchaseAsync(
            UIOperationRequest request,
            CancellationToken token,
            PactCellComponents cell,
            int index,
            PactBase pact,
            IDisposable operationLease)
        {
            try
            {
                NotifyBrowsingAvailability();
                UISoundPlayer.Instance.PlayWriteSE(true);

                if (await HoldRecognizer.WaitForHoldAsync(
                    request,
                    cell.HoldIndicatorUI.ConfirmHoldSeconds,
                    cell.HoldIndicatorUI,
                    token)
                    && IsConfirmationCurrent(request)
                    && GetCurrentIndex() == index
                    && _pactPool.IsEnoughCost()
                    && pact == (cell == _alwaysPactCell
                        ? _pactPool.AlwaysPact
                        : _pactPool.GetChosenPact(index)))
                {
                    // Input is dropped before executing so no further confirm or reroll can start
                    // during execution and animation.
                    CompleteInputHold();
                    RegisterActions(false);
                    await ConfirmPact(token, index, cell, pact);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // The window lifetime or scene lifetime owns the cancellation.
            }
            catch (Exception e)
            {
                // Any other failure, including an unresolved telemetry offer thrown from
                // ConfirmPact, is logged, the views are reset, and input is restored unless the
                // lifetime was canceled.
                UnityEngine.Debug.LogException(e);
                ResetCellExecutionViews();
                if (!token.IsCancellationRequested) RegisterActions(true);
            }
            finally
            {
                // The lease is released before availability is published so CanBrowse no longer
                // reports busy. A deferred close runs last, because UnSelect needs the gate to be
                // free.
                if (_holdingCell == cell) _holdingCell = null;
                if (cell) cell.ResetExecutionView();
                operationLease.Dispose();
                NotifyBrowsingAvailability();

                if (_closeAfterOperation)
                {
                    _closeAfterOperation = false;
                    UnSelect();
                }
            }
        }

        /// <summary>
        /// The snapshot is taken before execution, so history stores the card as it was shown. The
        /// offer handle is copied because _activeOffer is cleared once it is resolved.
        /// </summary>
        private async UniTask ConfirmPact(CancellationToken token, int index, PactCellComponents cell, PactBase pact)
        {
            token.ThrowIfCancellationRequested();
            UISoundPlayer.Instance?.StopSE();

            PactCellSnapshot snapshot = cell.CreateSnapshot();

            BeginCurrentOffer();
            var selectedOfferHandle = _activeOffer;

            PactExecutionResult executionResult = new PactExecutionResult(false, false, null);
            if (cell == _alwaysPactCell)
            {
                executionResult = await _pactPool.TryExecuteAlwaysPactAsync();
            }
            else
            {
                executionResult = await _pactPool.TryExecutePactAsync(index);
            }

            // A SkipChoosePact execution counts as Skipped in telemetry and any other pact as
            // Selected; if the offer can't be resolved, the exception aborts before history or
            // _hasPactChosen are touched.
            if (executionResult.HasExecuted)
            {
                int? executedOfferOrder = null;
                if (_pactPool.IsMainPool)
                {
                    PactOfferResolution selectedResolution =
                        pact is Pact.Pacts.SkipChoosePact
                            ? PactOfferResolution.Skipped
                            : PactOfferResolution.Selected;
                    if (!PactOfferTelemetry.ResolveSelected(
                        selectedOfferHandle,
                        index,
                        selectedResolution,
                        executionResult.BonusGrantResults))
                    {
                        throw new InvalidOperationException(
                            "The active Pact offer could not be resolved.");
                    }

                    executedOfferOrder = selectedOfferHandle.OfferOrder;
                    _activeOffer = default;
                }

                // executedOfferOrder is always set for the main pool by the block above; other
                // pools are recorded by PoolID instead.
                PactAcquisitionSource source = _pactPool.IsMainPool
                    ? cell == _alwaysPactCell
                        ? PactAcquisitionSource.MainPoolAlways(executedOfferOrder.Value)
                        : PactAcquisitionSource.MainPoolChoice(executedOfferOrder.Value)
                    : PactAcquisitionSource.OtherPoolChoice(_pactPool.PoolID);
                PactHistoryStore.Add(snapshot, source);

                // CommittedWithError still counts as executed: the pact is recorded and the window
                // can close, and the error is only logged.
                _hasPactChosen = true;
                if (executionResult.Status == PactExecutionStatus.CommittedWithError
                    && executionResult.Error != null)
                {
                    UnityEngine.Debug.LogException(executionResult.Error);
                }
                // The always card needs a flip only when a ReplaceAlwaysPact ran and the always
                // cell exists.
                bool wasAlwaysReplaced =
                    pact is ReplaceAlwaysPact
                    && _alwaysPactCell != null;

                await OnPactExecuted(
                    cell,
                    index,
                    executionResult.HasRolled,
                    executionResult.HasRolledAll,
                    token,
                    wasAlwaysReplaced);
            }
            else
            {
                // Failures before the commit are logged as exceptions, cancellations before the
                // commit stay silent, and any other non-execution logs a warning; input is then
                // restored for another try.
                if (executionResult.Status == PactExecutionStatus.FailedBeforeCommit
                    && executionResult.Error != null)
                {
                    UnityEngine.Debug.LogException(executionResult.Error);
                }
                else if (executionResult.Status != PactExecutionStatus.CanceledBeforeCommit)
                {
                    UnityEngine.Debug.LogWarning("Pact was not executed.");
                }

                ResetCellExecutionViews();
                if (!token.IsCancellationRequested) RegisterActions(true);
            }
        }

        /// <summary>
        /// Plays the stamp, then waits 0.5 s. If the cost still allows another choice, it flips the
        /// affected cards, repairs the remaining ones, refocuses, opens a new offer and restores
        /// input; otherwise it marks the window for closing after the operation ends.
        /// </summary>
        private async UniTask OnPactExecuted(
            PactCellComponents animateCell,
            int executedIndex,
            bool hasRolled,
            bool hasRolledAll,
            CancellationToken token,
            bool wasAlwaysReplaced)
        {
            token.ThrowIfCancellationRequested();
            if (animateCell) AnimateConfirm(animateCell);

            await UniTask.Delay(TimeSpan.FromSeconds(ConfirmAnimDuration), true, cancellationToken: token);

            if (_pactPool.IsEnoughCost())
            {
                bool didShowOfferVoiceSource = false;

                if (hasRolled)
                {
                    // The executed flex cell is rebound to the pool's new pact at the same index.
                    await AnimatePactReplacementAsync(
                        animateCell,
                        _pactPool.GetChosenPact(executedIndex),
                        executedIndex,
                        token);
                    didShowOfferVoiceSource = true;
                }

                // A roll-all flips every flex card, staggered, and then waits another 0.5 s.
                if (hasRolledAll)
                {
                    PactVoicePlayer.PlayRoll();
                    await AnimateAllFlexCellReplacementsAsync(token);
                    await UniTask.Delay(TimeSpan.FromSeconds(PostSkipDelayDuration), true, cancellationToken: token);
                    didShowOfferVoiceSource = true;
                }

                if (wasAlwaysReplaced)
                {
                    await AnimatePactReplacementAsync(
                        _alwaysPactCell!,
                        _pactPool.AlwaysPact!,
                        -1,
                        token);
                    if (_alwaysPactCell) _alwaysPactCell.ResetExecutionView();
                    didShowOfferVoiceSource = true;
                }

                if (didShowOfferVoiceSource) PlayOfferVoiceAfterRollIfEnabled();
                // Runs after all flips so that cells not animated, or left stale by a canceled
                // flip, get updated.
                RefreshVisibleCellsAfterExecution(
                    executedIndex,
                    hasRolled,
                    hasRolledAll,
                    wasAlwaysReplaced);

                // 最後の有限枠を消費しても、「なし」ではなく表示可能な枠にフォーカスを残す。
                SelectNextAvailableCell();
                ResetCellExecutionViews();
                BeginCurrentOffer();
                RegisterActions(true);
            }
            else
            {
                ResetCellExecutionViews();
                // With too little cost left, GameStateManager.isSelectedPact is set and the close
                // is deferred to WaitAndPurchaseAsync's finally.
                GameStateManager.isSelectedPact = true;
                _closeAfterOperation = true;
            }
        }

        /// <summary>
        /// 既に取得したPactを再取得してカードを差し替えアニメーション
        /// </summary>
        private async UniTask AnimatePactReplacementAsync(
            PactCellComponents cell,
            PactBase pact,
            int pactIndex,
            CancellationToken token)
        {
            // The card folds to zero width, is rebound while invisible, then unfolds. The
            // discovery is recorded only if the cell is still bound to this pact after the unfold.
            await AnimateRotationFirstHalfAsync(cell, token);
            token.ThrowIfCancellationRequested();
            if (!cell) return;
            cell.SetPact(pact, _pactPool, pactIndex);
            cell.ResetExecutionView();
            await AnimateRotationSecondHalfAsync(cell, token);
            token.ThrowIfCancellationRequested();
            if (cell && cell.IsBoundTo(pact, _pactPool, pactIndex)) cell.RecordDisplayedDiscovery();
        }


        /// <summary>
        /// 指定インデックスのカードを回転させて差し替える
        /// </summary>
        private async UniTask AnimateFlexCellReplacementAsync(int index, CancellationToken token)
        {
            // Flex index and pool index are the same, as set up in Open.
            var cell = _flexCells![index];
            UISoundPlayer.Instance?.PlayRotateSE(true);
            await AnimatePactReplacementAsync(cell, _pactPool.GetChosenPact(index), index, token);
        }

        private async UniTask AnimateAllFlexCellReplacementsAsync(CancellationToken token)
        {
            // Each flip starts 0.2 s after the previous one without waiting for it. With 4 cards,
            // the starts are at 0, 0.2, 0.4 and 0.6 s, and at about 1.2 s per flip the last ends
            // near 1.8 s.
            var rotationTasks = new List<UniTask>(_flexCells!.Count);
            try
            {
                float staggerDuration = 0.2f;
                for (int i = 0; i < _flexCells.Count; i++)
                {
                    // UniTask is forward-only and single-await. Never await the same
                    // value later, including inside finally after an exception.
                    rotationTasks.Add(AnimateFlexCellReplacementAsync(i, token));
                    if (i < _flexCells.Count - 1)
                    {
                        await UniTask.Delay(
                            TimeSpan.FromSeconds(staggerDuration),
                            true,
                            cancellationToken: token);
                    }
                }
            }
            finally
            {
                // Every already-created task is still owned here, so drain it
                // before the operation lease is released and a new operation can begin.
                await UniTask.WhenAll(rotationTasks);
            }
        }

        /// <summary>
        /// A paid reroll takes the gate as PaidRoll, then checks the cooldown and the pool. The
        /// offer is opened before rolling so the roll can resolve it as rerolled, and a fresh offer
        /// is opened in the finally even if the animation is canceled.
        /// </summary>
        private async UniTask RollAllPactsWithCostCheck(CancellationToken token)
        {
            if (!CanBrowse) return;
            if (!_operationGate.TryEnter(PactWindowOperation.PaidRoll, out var operationLease)) return;

            try
            {
                NotifyBrowsingAvailability();
                if (!CanRoll()) return;
                BeginCurrentOffer();
                // If the pool refuses the roll, nothing is animated; the outer finally still
                // releases the gate.
                if (!_pactPool.TryRollAllPactsByPlayer()) return;

                if (_activeOffer.IsValid)
                {
                    PactOfferTelemetry.ResolveRerolled(_activeOffer);
                    _activeOffer = default;
                }

                PactVoicePlayer.PlayRoll();
                try
                {
                    await AnimateAllFlexCellReplacementsAsync(token);
                    PlayOfferVoiceAfterRollIfEnabled();
                }
                finally
                {
                    BeginCurrentOffer();
                }
            }
            finally
            {
                operationLease.Dispose();
                NotifyBrowsingAvailability();
            }
        }

        /// <summary>
        /// Flex cell i is checked against pool index i. A cell counts as animated when every flex
        /// card was rolled, or when it is the executed cell and that cell was rerolled; the always
        /// cell is passed with index -1.
        /// </summary>
        private void RefreshVisibleCellsAfterExecution(
            int executedIndex,
            bool executedFlexCellWasRebound,
            bool allFlexCellsWereRebound,
            bool alwaysCellWasRebound)
        {
            if (_flexCells != null)
            {
                for (int i = 0; i < _flexCells.Count; i++)
                {
                    UpdateCellAfterExecution(
                        _flexCells[i],
                        _pactPool.GetChosenPact(i),
                        i,
                        allFlexCellsWereRebound || (executedFlexCellWasRebound && i == executedIndex));
                }
            }

            UpdateCellAfterExecution(
                _alwaysPactCell!,
                _pactPool.AlwaysPact!,
                -1,
                alwaysCellWasRebound);
        }

        private void UpdateCellAfterExecution(
            PactCellComponents? cell,
            PactBase? pact,
            int pactIndex,
            bool wasBoundDuringAnimation)
        {
            // A null or destroyed cell is skipped.
            if (!cell) return;

            // Compares the cell's current binding with the pool's pact for this index, then lets
            // the resolver choose between rebinding, refreshing or leaving the cell alone.
            bool isCurrent = cell.IsBoundTo(pact, _pactPool, pactIndex);
            var update = PactCellPostExecutionUpdateResolver.Resolve(
                wasBoundDuringAnimation,
                isCurrent);
            switch (update)
            {
                case PactCellPostExecutionUpdate.None:
                    break;
                case PactCellPostExecutionUpdate.Bind:
                    // Recover a cell that was left stale by an aborted reroll.
                    cell.SetPact(pact, _pactPool, pactIndex);
                    break;
                case PactCellPostExecutionUpdate.RefreshRuntimePresentation:
                    cell.RefreshRuntimePresentation();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(update), update, null);
            }
        }

        private void ResetCellExecutionViews()
        {
            if (_allCells == null) return;
            foreach (var cell in _allCells)
            {
                if (cell) cell.ResetExecutionView();
            }
        }

        /// <summary>
        /// Rerolls are limited by a 1.1 s cooldown measured through IntervalUtil, then by the
        /// pool's own CanRoll.
        /// </summary>
        private bool CanRoll()
        {
            const float cooldown = 1.1f;
            if (!IntervalUtil.IsReady(ref _lastExecutionTime, cooldown)) return false;
            if (!_pactPool.CanRoll()) return false;
            return true;
        }

        private void PlayOfferVoiceAfterRollIfEnabled()
        {
        }

        /// <summary>
        /// Not awaited; OnPactExecuted's 0.5 s delay covers the stamp.
        /// </summary>
        private void AnimateConfirm(PactCellComponents cell)
        {
            var animTransform = cell.gameObject.transform;
            ConfirmationStampAnimator.Animate(cell.GetStampImage(), animTransform, null);
        }

        /// <summary>
        /// SetLink ties the tween to the cell's GameObject; InBack overshoots slightly before it
        /// collapses to zero width.
        /// </summary>
        private async UniTask AnimateRotationFirstHalfAsync(PactCellComponents cell, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!cell) return;
            await ZalraliaTweenRunner.RunAsync(
                cell,
                token,
                () => cell.transform
                    .DOScaleX(0f, RotationFirstHalfDuration)
                    .SetEase(Ease.InBack)
                    .SetUpdate(true)
                    .SetLink(cell.gameObject));
        }

        /// <summary>
        /// Pauses 0.1 s before and after the unfold. A hold indicator still showing confirmed is
        /// then cleared.
        /// </summary>
        private async UniTask AnimateRotationSecondHalfAsync(PactCellComponents cell, CancellationToken token)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(RotationDelayDuration), true, cancellationToken: token);
            if (!cell) return;
            await ZalraliaTweenRunner.RunAsync(
                cell,
                token,
                () => cell.transform
                    .DOScaleX(1f, RotationSecondHalfDuration)
                    .SetEase(Ease.InOutQuint)
                    .SetUpdate(true)
                    .SetLink(cell.gameObject));

            await UniTask.Delay(TimeSpan.FromSeconds(RotationDelayDuration), true, cancellationToken: token);
            if (!cell) return;
            if (cell.HoldIndicatorUI.isConfirmed) cell.HoldIndicatorUI.ResetUICondition();
        }

        /// <summary>
        /// Registers this window itself with GameStateManager, whatever source is passed.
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

    /// <summary>
    /// A cell not bound to the current pact is rebound. A bound cell that was flipped this round
    /// needs nothing, and a bound cell that was not flipped only refreshes its runtime
    /// presentation.
    /// </summary>
    internal static class PactCellPostExecutionUpdateResolver
    {
        internal static PactCellPostExecutionUpdate Resolve(
            bool wasBoundDuringAnimation,
            bool isCurrentBinding)
        {
            if (!isCurrentBinding) return PactCellPostExecutionUpdate.Bind;
            return wasBoundDuringAnimation
                ? PactCellPostExecutionUpdate.None
                : PactCellPostExecutionUpdate.RefreshRuntimePresentation;
        }
    }

    /// <summary>
    /// Finds the nearest selectable cell, wrapping around, or returns -1 when none is selectable or
    /// there are no cells.
    /// </summary>
    internal static class PactCellIndexResolver
    {
        internal static int Resolve(
            int previousCellIndex,
            int requestedCellIndex,
            int cellCount,
            Func<int, bool> isSelectable)
        {
            if (cellCount <= 0 || isSelectable == null) return -1;

            // Out-of-range indices are clamped: with 3 cells, -1 becomes 0 and 5 becomes 2.
            previousCellIndex = ClampIndex(previousCellIndex, cellCount);
            requestedCellIndex = ClampIndex(requestedCellIndex, cellCount);
            if (isSelectable(requestedCellIndex)) return requestedCellIndex;

            // The cursor counts as moving backward only when the request is one step before the
            // previous index. With 3 cells, previous 2 and requested 1, the direction is -1 and 0
            // is tried first; any other move searches forward.
            int previousIndex = (previousCellIndex - 1 + cellCount) % cellCount;
            int direction = requestedCellIndex == previousIndex ? -1 : 1;
            // Each other index is tried at most once, so the search ends after cellCount - 1
            // candidates.
            for (int offset = 1; offset < cellCount; offset++)
            {
                int candidate = (requestedCellIndex + direction * offset + cellCount) % cellCount;
                if (isSelectable(candidate)) return candidate;
            }

            return -1;
        }

        private static int ClampIndex(int cellIndex, int cellCount)
        {
            if (cellIndex < 0) return 0;
            return cellIndex < cellCount ? cellIndex : cellCount - 1;
        }
    }

    /// <summary>
    /// Allows one window operation at a time. The lease it returns holds the gameplay-window block
    /// and the open-action block until it is disposed.
    /// </summary>
    internal sealed class PactWindowOperationGate
    {
        private OperationLease? _currentLease;
        private PactWindowOperation? _currentOperation;
        internal bool IsBusy => _currentOperation.HasValue;

        internal bool TryEnter(PactWindowOperation operation, out IDisposable operationLease)
        {
            operationLease = null!;
            // A second entry fails with a null lease while one is outstanding.
            if (_currentLease != null) return false;

            IDisposable? gameplayWindowOpenBlock = null;
            IDisposable? openActionBlock = null;
            try
            {
                // 請負押下中に他ウィンドウが開いたり、操作を閉じるInputが発火しないよう閉じる。
                gameplayWindowOpenBlock = InGameWindowOpenPolicy.AcquireGameplayWindowOpenBlock();
                openActionBlock = PlayerActionMap.Instance.AcquireOpenActionBlock();
                _currentLease = new OperationLease(this, gameplayWindowOpenBlock, openActionBlock);
                _currentOperation = operation;
                operationLease = _currentLease;
                return true;
            }
            catch
            {
                openActionBlock?.Dispose();
                gameplayWindowOpenBlock?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ignores a lease that is no longer current, so a stale lease cannot clear a newer
        /// operation.
        /// </summary>
        private void Exit(OperationLease operationLease)
        {
            if (_currentLease != operationLease) return;

            _currentLease = null;
            _currentOperation = null;
            operationLease.ReleaseClaims();
        }

        private sealed class OperationLease : IDisposable
        {
            private readonly PactWindowOperationGate _owner;
            private readonly IDisposable _gameplayWindowOpenBlock;
            private readonly IDisposable _openActionBlock;
            private bool _isDisposed;

            internal OperationLease(
                PactWindowOperationGate owner,
                IDisposable gameplayWindowOpenBlock,
                IDisposable openActionBlock)
            {
                _owner = owner;
                _gameplayWindowOpenBlock = gameplayWindowOpenBlock;
                _openActionBlock = openActionBlock;
            }

            /// <summary>
            /// Repeated disposal does nothing; the first one clears the gate and releases both
            /// blocks.
            /// </summary>
            public void Dispose()
            {
                if (_isDisposed) return;
                _isDisposed = true;
                _owner.Exit(this);
            }

            /// <summary>
            /// The try/finally releases the gameplay-window block even if disposing the open-action
            /// block throws; they are released in reverse order of acquisition.
            /// </summary>
            internal void ReleaseClaims()
            {
                try { _openActionBlock.Dispose(); }
                finally { _gameplayWindowOpenBlock.Dispose(); }
            }
        }
    }

}
