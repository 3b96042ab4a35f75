/*
 * Runs a trade window for one TradeObject: it pauses the game, blocks land-purchase and open
 * actions, and executes the trade once the player holds confirm for the signature's hold time.
 * OpenTrade and Close are paired, and every resource acquired on open (pause, input block, cancel
 * registration, confirm binding, disabled open actions, cancellation source) is released in Close,
 * with flags making each acquire and release idempotent. An open version counter plus the current
 * trade object identify one opening. Async work captures both and checks IsCurrentExecution before
 * touching state, so closing or reopening makes late continuations inert. The hold runs on a token
 * linked to the per-open source, so Close cancels it.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameState;
using Input;
using Input.PlayerAction;
using Items;
using Map.MapObjects.PureClass.UniqueObjects;
using Sounds;
using R3;
using RunHistory;
using UI.Interaction;
using UnityEngine;

namespace UI.Trade
{
    public sealed class TradeWindow : IPauseSource, IDisposable
    {
        private readonly TradeUIController _controller;
        private readonly LandPurchaseInputManager _landPurchaseInputManager;
        private readonly TradeRewardExecutionService _rewardExecutionService;
        /// <summary>
        /// Lives for the window's whole lifetime, across opens, and is released only in Dispose.
        /// </summary>
        private readonly IDisposable _closeSubscription;
        private TradeObject _currentTradeObject;
        private IDisposable _landPurchaseInputBlock;
        /// <summary>
        /// Per-open source, replaced on every open and cancelled on Close; each hold's token is
        /// linked to it.
        /// </summary>
        private CancellationTokenSource _openCts;

        private bool _isOpen;
        /// <summary>
        /// True from a confirmed hold until reward execution settles; it blocks user closes,
        /// cancel-release and new holds.
        /// </summary>
        private bool _isExecutingTrade;
        private IDisposable _cancelTarget;
        private bool _isHolding;
        /// <summary>
        /// Bumped on both open and close, so work started under one opening never matches a later
        /// one.
        /// </summary>
        private int _openVersion;
        private bool _confirmActionsSubscribed;
        private bool _isPaused;
        private CancellationTokenSource _holdCancellation;
        private UIInputView _inputView;
        private bool _openActionsDisabled;

        public TradeWindow(
            TradeUIController controller,
            LandPurchaseInputManager landPurchaseInputManager,
            TradeRewardExecutionService rewardExecutionService)
        {
            _controller = controller;
            _landPurchaseInputManager = landPurchaseInputManager;
            _rewardExecutionService = rewardExecutionService;
            _closeSubscription = _controller.OnCloseRequested.Subscribe(_ =>
            {
                TryCloseFromUserInput();
            });
        }

        public bool IsOpen => _isOpen;

        public void OpenTrade(TradeObject tradeObject)
        {
            // Completed trades are never reopened.
            if (tradeObject == null || tradeObject.IsCompleted)
            {
                return;
            }

            // Closing first releases the old opening's resources and bumps the version, so its
            // pending work stops.
            if (_isOpen)
            {
                Close();
            }

            _currentTradeObject = tradeObject;
            _openVersion++;
            _controller.ShowTrade(tradeObject);
            _isOpen = true;
            _isExecutingTrade = false;
            _isHolding = false;
            // Must come before binding confirm, because OnConfirmActionStarted links the hold to
            // _openCts.Token.
            RenewOpenCancellation();
            Pause(this);
            BlockLandPurchaseInput();
            SubscribeCancelActions();
            SubscribeConfirmActions();
            DisableOpenActions();
        }

        public void Close()
        {
            if (!_isOpen)
            {
                // Even when already closed, the controller is told to close so its view still
                // hides.
                if (_controller)
                {
                    _controller.Close();
                }
                return;
            }

            _isOpen = false;
            _openVersion++;
            _currentTradeObject = null;
            _isExecutingTrade = false;
            _isHolding = false;
            UnsubscribeCancelActions();
            UnsubscribeConfirmActions();
            ReleaseLandPurchaseInputBlock();
            EnableOpenActions();
            // Only cancels; the hold's async finally owns disposing its source.
            _holdCancellation?.Cancel();
            CancelOpenCancellation();
            ExitPause(this);

            if (_controller)
            {
                _controller.Close();
            }
        }

        public void Dispose()
        {
            Close();
            // Closing first releases every per-open resource before the close-request subscription
            // is dropped.
            _closeSubscription?.Dispose();
        }

        private void SubscribeCancelActions()
        {
            // ??= keeps registration single, and the predicate makes it inert whenever the window
            // is closed.
            _cancelTarget ??= PlayerActionMap.Instance.CancelInput.Register(
                _controller.transform,
                () => _isOpen,
                TryCloseFromUserInput,
                CancelTargetLayer.Window);
        }

        private void UnsubscribeCancelActions()
        {
            _cancelTarget?.Dispose();
            _cancelTarget = null;
        }

        private void TryCloseFromUserInput()
        {
            // Close requests from cancel input or the controller are ignored while rewards
            // execute, so execution cannot be torn down midway.
            if (_isExecutingTrade)
            {
                return;
            }

            Close();
        }

        private void SubscribeConfirmActions()
        {
            if (_confirmActionsSubscribed)
            {
                return;
            }

            _inputView = UIInputCoordinator.Current.GetOwnerView(_controller.transform);
            var target = _inputView.SelectionTarget;
            target.ClearCommands();
            // The predicate turns the target off after UnsubscribeConfirmActions, which only hides
            // presentation and leaves commands bound.
            target.Initialize(_inputView.Router, _currentTradeObject, () => _isOpen && _confirmActionsSubscribed);
            target.Bind(
                GameActions.ConfirmAction,
                UIOperationPhase.Started,
                request =>
                {
                    OnConfirmActionStarted(request);
                    return UIOperationResult.Executed;
                },
                _ => !_isHolding && !_isExecutingTrade && CanStartTradeExecution(),
                OnConfirmActionCanceled);
            target.SetPresentation(_inputView.Session, true);
            _confirmActionsSubscribed = true;
        }

        private void UnsubscribeConfirmActions()
        {
            _confirmActionsSubscribed = false;
            if (_inputView && _inputView.SelectionTarget)
            {
                _inputView.SelectionTarget.SetPresentation(_inputView.Session, false);
            }
        }

        private void OnConfirmActionStarted(UIOperationRequest request)
        {
            if (_isHolding || _isExecutingTrade)
            {
                return;
            }

            // Refreshes demand views so the checks below and the player see current demand state.
            RefreshDemandViews();
            if (!CanStartTradeExecution() || !_controller.SignatureUI)
            {
                return;
            }

            UISoundPlayer.Instance?.PlayWriteSE();
            _isHolding = true;
            // Linked to the open token, so either Close or releasing confirm cancels the hold.
            _holdCancellation = CancellationTokenSource.CreateLinkedTokenSource(_openCts.Token);
            // Object and version are captured so the continuation can detect a close or reopen
            // during the await.
            WaitAndExecuteTradeAsync(request, _currentTradeObject, _openVersion, _holdCancellation).Forget();
        }

        private void OnConfirmActionCanceled(UIOperationRequest request)
        {
            // Once the hold has completed and execution started, releasing the button no longer
            // aborts anything.
            if (_isExecutingTrade)
            {
                return;
            }

            _holdCancellation?.Cancel();
            _controller.SetSignatureProgress(0f);
            UISoundPlayer.Instance?.StopSE();
        }

        private async UniTask WaitAndExecuteTradeAsync(
            UIOperationRequest request,
            TradeObject tradeObject,
            int version,
            CancellationTokenSource cancellation)
        {
            var token = cancellation.Token;
            bool isCurrentOperation() => IsCurrentExecution(tradeObject, version);
            var failure = EconomyFailure.None;

            try
            {
                HoldIndicatorUI holdIndicator = _controller.SignatureUI;
                IProgress<float> progress = CreateExecutionProgress(tradeObject, version);
                bool confirmed = await HoldRecognizer.WaitForHoldAsync(
                    request,
                    holdIndicator.ConfirmHoldSeconds,
                    progress,
                    token);
                // Rechecked after the hold, because the window may have closed or reopened,
                // demands may have changed, or a newer input request may have replaced this one.
                if (!confirmed || !isCurrentOperation()
                    || !CanStartTradeExecution() || !UIInputCoordinator.Current.IsRequestCurrent(request))
                {
                    return;
                }

                // The confirm binding is removed so repeated input cannot start a second
                // execution.
                _isExecutingTrade = true;
                UnsubscribeConfirmActions();
                UISoundPlayer.Instance?.StopSE();
                RunHistory.UniqueObjectDemandTelemetrySnapshot[] telemetryDemands = null;
                UniqueObjectResolutionTelemetrySnapshot telemetry = null;
                var result = await _rewardExecutionService.ExecuteAsync(
                    tradeObject,
                    isCurrentOperation,
                    token,
                    () => telemetryDemands = UniqueObjectRunTelemetry.TryCapture(
                        () => UniqueObjectTelemetrySnapshotFactory.CaptureDemands(tradeObject.Demands)));
                if (!result.Succeeded)
                {
                    failure = result.Failure;
                    // The inventory-full message appears only if this opening is still current.
                    if (isCurrentOperation() && result.Failure == EconomyFailure.InventoryFull)
                    {
                        BaseSystem.MessageSpawner.Instance?.SpawnFailed("InventoryFull").Forget();
                    }
                    return;
                }

                telemetry = UniqueObjectRunTelemetry.TryCapture(() =>
                    UniqueObjectTelemetrySnapshotFactory.CreateTradeResolution(
                        tradeObject,
                        UniqueObjectTelemetrySnapshotFactory.GetTradeSpawnType(tradeObject.Property.TradeType),
                        telemetryDemands));
                // Each reward snapshot is rebuilt to carry the granted reward ID and count next to
                // its configured count.
                if (telemetry != null && result.Reward.HasGrantedValueCount)
                {
                    telemetry = new UniqueObjectResolutionTelemetrySnapshot(
                        telemetry.ObjectType,
                        telemetry.ObjectId,
                        telemetry.EventType,
                        telemetry.Demands,
                        telemetry.Rewards.Select(reward => new UniqueObjectRewardTelemetrySnapshot(
                            reward.RewardType,
                            reward.RewardId,
                            reward.ConfiguredCount,
                            result.Reward.RewardKey.GetID(),
                            result.Reward.Count)));
                }

                UniqueObjectRunTelemetry.TryRecordResolution(telemetry);
                // The pivot is destroyed even if the window has since closed, since the trade
                // already succeeded.
                tradeObject.DestroyPivot();
                if (!isCurrentOperation() || !_controller)
                {
                    return;
                }

                await _controller.PlayExecutedAnimationAsync(token);
                if (isCurrentOperation())
                {
                    Close();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                // After cancellation, state restoration waits until the end of the frame's player
                // loop.
                if (token.IsCancellationRequested)
                {
                    await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
                }

                // Only the current opening is touched: a completed trade closes, otherwise confirm
                // is rebound and any failure is shown (None after cancellation).
                if (isCurrentOperation())
                {
                    _isHolding = false;
                    if (tradeObject.IsCompleted)
                    {
                        Close();
                    }
                    else
                    {
                        RestoreFailedTradeExecution(failure);
                    }
                }

                // The field is cleared only if it still points to this source, since a newer hold
                // may have replaced it.
                if (ReferenceEquals(_holdCancellation, cancellation))
                {
                    _holdCancellation = null;
                }

                // Each hold source is disposed once, here, by the operation that created it.
                cancellation.Dispose();
            }
        }

        internal bool IsCurrentExecution(TradeObject tradeObject, int version)
        {
            // For example, a first open sets version 1, Close makes it 2 and a reopen makes it 3,
            // so work captured at 1 then returns false.
            return _controller && _isOpen && version == _openVersion
                   && ReferenceEquals(_currentTradeObject, tradeObject);
        }

        internal IProgress<float> CreateExecutionProgress(TradeObject tradeObject, int version)
        {
            // Progress reports from a stale opening or a destroyed indicator are dropped.
            HoldIndicatorUI signature = _controller.SignatureUI;
            return Cysharp.Threading.Tasks.Progress.Create<float>(value =>
            {
                if (IsCurrentExecution(tradeObject, version) && signature)
                {
                    signature.Report(value);
                }
            });
        }

        private void RestoreFailedTradeExecution(EconomyFailure failure)
        {
            // Cleared first so the rebind below and CanStartTradeExecution are not blocked.
            _isExecutingTrade = false;
            if (!_isOpen)
            {
                return;
            }

            // Rebinds confirm, which execution start unbound; the flag makes this a no-op if
            // already bound.
            SubscribeConfirmActions();
            UISoundPlayer.Instance?.StopSE();
            if (!_controller)
            {
                return;
            }

            _controller.ResetSignature();
            _controller.RefreshTradeView(_currentTradeObject);
            _controller.ShowExecutionFailure(failure);
        }

        /// <summary>
        /// Also called by the confirm binding's predicate, so each evaluation refreshes the trade
        /// view and may show a reward-preview failure.
        /// </summary>
        private bool CanStartTradeExecution()
        {
            if (!_isOpen || _isExecutingTrade)
            {
                return false;
            }

            if (GameStateManager.Instance && GameStateManager.Instance.IsEndingGame())
            {
                return false;
            }

            if (_currentTradeObject == null || _currentTradeObject.IsCompleted)
            {
                return false;
            }

            if (!_currentTradeObject.IsLandOwned)
            {
                _controller.RefreshTradeView(_currentTradeObject);
                return false;
            }

            if (!_currentTradeObject.AreDemandsActivated)
            {
                _controller.RefreshTradeView(_currentTradeObject);
                return false;
            }

            _controller.RefreshTradeView(_currentTradeObject);

            // A trade with no demands cannot be executed.
            if (_currentTradeObject.Demands.Count <= 0)
            {
                return false;
            }

            if (_currentTradeObject.Demands.Any(demand => demand == null || !demand.IsSatisfied()))
            {
                return false;
            }

            // Failures the reward preview predicts are shown before the hold starts.
            var rewardFailure = _rewardExecutionService.PreviewValueReward(_currentTradeObject);
            if (rewardFailure != EconomyFailure.None)
            {
                _controller.ShowExecutionFailure(rewardFailure);
                return false;
            }

            return true;
        }

        private void RefreshDemandViews()
        {
            if (_currentTradeObject == null)
            {
                return;
            }

            _controller.RefreshTradeView(_currentTradeObject);
        }

        private void BlockLandPurchaseInput()
        {
            if (_landPurchaseInputBlock != null)
            {
                return;
            }

            _landPurchaseInputBlock = _landPurchaseInputManager?.BlockActions();
        }

        private void ReleaseLandPurchaseInputBlock()
        {
            _landPurchaseInputBlock?.Dispose();
            _landPurchaseInputBlock = null;
        }

        private void RenewOpenCancellation()
        {
            CancelOpenCancellation();
            _openCts = new CancellationTokenSource();
        }

        private void CancelOpenCancellation(bool hasPendingOperation = false)
        {
            if (_openCts == null)
            {
                return;
            }

            // The field is detached before Cancel, so code run by cancellation finds no open
            // source.
            var cts = _openCts;
            _openCts = null;
            cts.Cancel();
            if (!hasPendingOperation)
            {
                cts.Dispose();
            }
        }

        private void DisableOpenActions()
        {
            if (_openActionsDisabled)
            {
                return;
            }

            PlayerActionMap.Instance?.DisableOpenActions();
            _openActionsDisabled = true;
        }

        private void EnableOpenActions()
        {
            if (!_openActionsDisabled)
            {
                return;
            }

            PlayerActionMap.Instance?.EnableOpenActions();
            _openActionsDisabled = false;
        }

        public void Pause(IPauseSource source)
        {
            // Both methods register this window itself, whatever source is passed, and _isPaused
            // keeps pause and exit balanced, at most one of each.
            if (_isPaused)
            {
                return;
            }

            _isPaused = true;
            GameStateManager.Instance?.Pause(this);
        }

        public void ExitPause(IPauseSource source)
        {
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            GameStateManager.Instance?.ExitPause(this);
        }
    }
}
