/*
 * Runs the conveyor-depletion guide: it feeds the "Summon-Conveyor" inventory count and elapsed
 * gameplay time into a LeaseDepletionGuideStateMachine and opens the lease window when the machine
 * asks for it. Inventory cell changes report counts. A fall to zero starts a per-frame wait loop
 * that re-observes the count, checks that the window may still open for this reason and calls
 * Advance until the delay has passed. The window's OnOpened stream marks the guide completed no
 * matter what opened it. If the machine starts Completed, no subscriptions are made. Dispose
 * removes the subscriptions and cancels the machine.
 */
using System;
using System.Threading;

using Cysharp.Threading.Tasks;
using GameState;
using Items.Inventory;
using R3;

using UnityEngine;

namespace UI.Lease
{
    public sealed partial class LeaseDepletionGuideRuntime : IDisposable
    {
        readonly InventoryDB _inventory;
        readonly GameStateManager _gameStateManager;
        readonly LeaseUIManager _leaseUIManager;
        readonly CancellationToken _lifetimeToken;
        readonly CompositeDisposable _subscriptions = new ();
        readonly LeaseDepletionGuideStateMachine _stateMachine;
        /// <summary>
        /// True while WaitAndTryOpenAsync runs, so cell changes never start a second concurrent
        /// loop.
        /// </summary>
        bool _isWaitRunning;
        /// <summary>
        /// Checked by both the handler and the loop, since a loop can still be awaiting a frame
        /// after Dispose.
        /// </summary>
        bool _isDisposed;

        public LeaseDepletionGuideState State => _stateMachine.State;

        public LeaseDepletionGuideRuntime(InventoryDB inventory,
                                           GameStateManager gameStateManager,
                                           LeaseUIManager leaseUIManager,
                                           bool hasAcknowledgedLeaseFeature,
                                           CancellationToken lifetimeToken)
        {
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            // Unity's overloaded null check, so a destroyed manager is rejected as well as a null
            // one.
            if (!gameStateManager)
            {
                throw new ArgumentNullException(nameof(gameStateManager));
            }

            _gameStateManager = gameStateManager;
            if (!leaseUIManager)
            {
                throw new ArgumentNullException(nameof(leaseUIManager));
            }

            _leaseUIManager = leaseUIManager;
            _lifetimeToken = lifetimeToken;
            // The starting count seeds the machine's previous count, so a count that is already
            // zero at construction is not a depletion. Only a later fall from a positive count to
            // zero is.
            _stateMachine = new LeaseDepletionGuideStateMachine(
                _inventory.GetCount("Summon-Conveyor"),
                hasAcknowledgedLeaseFeature);
            // An already acknowledged feature leaves the runtime inert, with nothing subscribed.
            if (_stateMachine.State == LeaseDepletionGuideState.Completed)
            {
                return;
            }

            _inventory.OnCellChanged
                .Subscribe(OnInventoryCellChanged)
                .AddTo(_subscriptions);

            // Any successful open, including a manual one, completes the guide.
            _leaseUIManager.OnOpened
                .Subscribe(_ => _stateMachine.ReportWindowOpened())
                .AddTo(_subscriptions);
        }

        /// <summary>
        /// Every cell change re-reads the conveyor count; a fall to 0 arms the delay, and the wait
        /// loop is started unless one is already running.
        /// </summary>
        void OnInventoryCellChanged(InventoryCellChangeEvent change)
        {
            if (_isDisposed || !_gameStateManager)
            {
                return;
            }

            bool startedWaiting = _stateMachine.ObserveConveyorCount(
                _inventory.GetCount("Summon-Conveyor"),
                _gameStateManager.GetElapsedGameplaySeconds());
            // A loop that is already running picks up the new waiting state by itself, because it
            // keeps going while the state is WaitingForDelay.
            if (startedWaiting && !_isWaitRunning)
            {
                WaitAndTryOpenAsync(_lifetimeToken).Forget();
            }
        }

        async UniTask WaitAndTryOpenAsync(CancellationToken cancellationToken)
        {
            _isWaitRunning = true;
            try
            {
                while (!_isDisposed &&
                       _stateMachine.State == LeaseDepletionGuideState.WaitingForDelay)
                {
                    // Waits one Update frame per iteration. Cancelling the lifetime token throws
                    // here.
                    await UniTask.Yield(
                        PlayerLoopTiming.Update,
                        cancellationToken);
                    if (_isDisposed)
                    {
                        return;
                    }

                    // If either Unity object has been destroyed, the guide is cancelled for good
                    // instead of being retried.
                    if (!_gameStateManager || !_leaseUIManager)
                    {
                        _stateMachine.Cancel();
                        return;
                    }

                    // If the window cannot open for this reason, for example because the current
                    // window is not the inventory window, the guide is cancelled, not postponed.
                    if (!_leaseUIManager.CanOpen(
                            LeaseWindowOpenReason.ConveyorDepletionGuide))
                    {
                        _stateMachine.Cancel();
                        return;
                    }

                    // Re-observing before Advance lets a conveyor gained during the delay move
                    // WaitingForDelay to Cancelled, which ends the loop.
                    _stateMachine.ObserveConveyorCount(
                        _inventory.GetCount("Summon-Conveyor"),
                        _gameStateManager.GetElapsedGameplaySeconds());
                    // Returns TryOpen once the gameplay time reaches the depletion time plus one
                    // second, and moves the state to Opening.
                    LeaseDepletionGuideAdvanceResult advanceResult =
                        _stateMachine.Advance(
                            _gameStateManager.GetElapsedGameplaySeconds());
                    if (advanceResult == LeaseDepletionGuideAdvanceResult.TryOpen)
                    {
                        bool opened = _leaseUIManager.TryOpen(
                            LeaseWindowOpenReason.ConveyorDepletionGuide);
                        // On success, TryOpen's OnOpened has already set Completed, so this call
                        // returns without effect. On failure, Opening becomes Cancelled. Either
                        // way the loop ends.
                        _stateMachine.ReportOpenResult(opened);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this token is caught, and it cancels the guide; any other
                // exception propagates.
                _stateMachine.Cancel();
            }
            finally
            {
                // Cleared on every exit path, so a later depletion can start a new loop.
                _isWaitRunning = false;
            }
        }

        /// <summary>
        /// Safe to call repeatedly. Cancel leaves a Completed state unchanged.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _subscriptions.Dispose();
            _stateMachine.Cancel();
        }
    }
}
