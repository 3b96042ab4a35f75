/*
 * Tracks one recorded run per game session through a static state machine guarded by a single
 * lock. Callers prepare a session, which waits for any pending finalization and recovers an
 * interrupted run, then begin it, then request finalization with an end context. A runtime
 * generation and a per-session epoch identify each session, and stale pairs are rejected. The
 * first accepted end request creates a shared completion source, and background finalization off
 * the main thread resolves it. A recoverable storage failure turns recording off for the rest of
 * that session, and gameplay continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Cysharp.Threading.Tasks;
using GameState;

namespace RunHistory
{
    /// <summary>
    /// All static fields below are read and written only while EndRequestGate is held. Helpers
    /// whose names end in UnderLock assume the caller already holds it and take no lock themselves.
    /// </summary>
    internal static class RunRecordingRuntime
    {
        /// <summary>
        /// The single lock for all runtime state. Host creation also happens inside it, so a
        /// cleared _host is rebuilt by at most one caller.
        /// </summary>
        private static readonly object EndRequestGate = new();

        private static IRunRecordingRuntimeHost _host;
        /// <summary>
        /// Bumped by every reset. A session or in-flight operation that captured an older value
        /// fails validation once it resumes.
        /// </summary>
        private static long _runtimeGeneration;
        /// <summary>
        /// Counts prepared sessions within one generation. A RunRecordingSession matches only while
        /// both its generation and its epoch equal these fields.
        /// </summary>
        private static long _currentSessionEpoch;
        private static bool _hasPreparedSession;
        private static bool _hasStartedSession;
        private static bool _isPreparingSession;
        private static bool _isBeginningSession;
        /// <summary>
        /// Set to false when recovery, begin or finalization fails recoverably. Observation
        /// collection and normal finalization then stop for this epoch.
        /// </summary>
        private static bool _isRecordingEnabledForCurrentSession;
        /// <summary>
        /// Set when begin failed recoverably. The end of the session then runs
        /// RecoverPendingRunAsync with the end context instead of FinalizeRunAsync, and anchoring
        /// is skipped.
        /// </summary>
        private static bool _recoverPendingWithEndContextAtSessionEnd;

        /// <summary>
        /// Epoch that owns _acceptedEndContext. It is compared with the session so that one
        /// session's end is never applied to another session.
        /// </summary>
        private static long _acceptedEndEpoch;
        private static GameEndContext _acceptedEndContext;
        /// <summary>
        /// Shared by every end request of one session. While its task is Pending, no new session
        /// can be prepared.
        /// </summary>
        private static UniTaskCompletionSource<RunFinalizeReceipt?> _finalizeCompletionSource;
        /// <summary>
        /// Together with the next field, remembers the (generation, epoch) pair already reported by
        /// LogRecordingDisabled, so each session logs at most once.
        /// </summary>
        private static long _reportedFailureRuntimeGeneration;
        private static long _reportedFailureSessionEpoch;

        /// <summary>
        /// Lazily creates the host under the lock. Any exception from CreateHost propagates to the
        /// caller and leaves _host null, so a later access tries again.
        /// </summary>
        private static IRunRecordingRuntimeHost Host
        {
            get
            {
                lock (EndRequestGate)
                {
                    return _host ??= CreateHost();
                }
            }
        }

        /// <summary>
        /// True only when a session is prepared, recording is still enabled for it, and an existing
        /// host reports an active run. This getter never creates a host.
        /// </summary>
        internal static bool HasActiveRun
        {
            get
            {
                lock (EndRequestGate)
                {
                    return _hasPreparedSession && _isRecordingEnabledForCurrentSession && _host?.HasActiveRun == true;
                }
            }
        }

        /// <summary>
        /// Runs at subsystem registration, before scene load. It drops the host and bumps the
        /// generation, so any awaited operation from before the reset throws as stale when it
        /// resumes.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeService()
        {
            lock (EndRequestGate)
            {
                _host = null;
                AdvanceRuntimeGenerationUnderLock();
                _currentSessionEpoch = 0;
                _hasPreparedSession = false;
                _hasStartedSession = false;
                _isPreparingSession = false;
                _isBeginningSession = false;
                _isRecordingEnabledForCurrentSession = false;
                _recoverPendingWithEndContextAtSessionEnd = false;
                _reportedFailureRuntimeGeneration = 0;
                _reportedFailureSessionEpoch = 0;
                ClearEndRequestStateUnderLock();
            }
        }

        /// <summary>
        /// Convenience path that prepares a new session and begins it immediately. Any failure from
        /// either step propagates unchanged.
        /// </summary>
        internal static async UniTask<RunStartReceipt?> BeginCurrentGameAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            RunRecordingSession session = await PrepareCurrentGameSessionAsync(cancellationToken);
            return await BeginPreparedGameAsync(session, cancellationToken);
        }

        /// <summary>
        /// Creates the next session. It waits for pending finalization, recovers an interrupted
        /// run, and only then bumps the epoch. Concurrent prepares and replacing a session that is
        /// still beginning are rejected up front.
        /// </summary>
        internal static async UniTask<RunRecordingSession> PrepareCurrentGameSessionAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            IRunRecordingRuntimeHost operationHost;
            long operationGeneration;

            lock (EndRequestGate)
            {
                // A generation of zero means no reset has run yet. Advancing it here gives
                // sessions a non-zero generation.
                if (_runtimeGeneration <= 0)
                {
                    AdvanceRuntimeGenerationUnderLock();
                }
                if (_isPreparingSession)
                {
                    throw new InvalidOperationException("A Run recording session is already being prepared.");
                }
                if (_isBeginningSession)
                {
                    throw new InvalidOperationException(
                        "A Run recording session cannot be replaced while it is beginning.");
                }

                // This flag makes a concurrent RequestFinalizeActiveRun throw "being replaced"
                // while the old session is still current. It is cleared on a host-creation failure
                // so the runtime is not stuck.
                _isPreparingSession = true;
                operationGeneration = _runtimeGeneration;
                try
                {
                    operationHost = _host ??= CreateHost();
                }
                catch (Exception)
                {
                    _isPreparingSession = false;
                    throw;
                }
            }

            try
            {
                // Recovery must not run while an accepted end is still finalizing the same pending
                // record, so any Pending completion is awaited first.
                await AwaitAcceptedEndRequestBeforeRecoveryAsync(cancellationToken);
                RunFinalizeReceipt? recoveredReceipt = null;
                Exception recoveryFailure = null;
                try
                {
                    recoveredReceipt = await operationHost.RecoverPendingRunAsync(cancellationToken);
                }
                catch (Exception exception) when (exception is RunHistoryException ||
                                                  Utility.SaveData.SaveDataPersistenceFailure.IsRecoverable(exception))
                {
                    recoveryFailure = exception;
                }
                if (recoveredReceipt.HasValue)
                {
                    // The true flag marks this receipt as coming from recovery. The end-of-session
                    // path passes false.
                    Telemetry.RunTelemetryCoordinator.TryQueueFinalizedRun(recoveredReceipt.Value, true);
                }

                RunRecordingSession preparedSession;
                lock (EndRequestGate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Fails if a reset happened during the awaits, so the new session is not bound
                    // to a replaced host or generation.
                    ValidateRuntimeOperationUnderLock(operationGeneration, operationHost);
                    // A new end may have been accepted for the still-current old session while
                    // recovery was awaited. That end must finish before the epoch moves on.
                    if (_finalizeCompletionSource != null &&
                        _finalizeCompletionSource.Task.Status == UniTaskStatus.Pending)
                    {
                        throw new InvalidOperationException(
                            "A new Run recording session cannot start while finalization is pending.");
                    }

                    if (_currentSessionEpoch == long.MaxValue)
                    {
                        throw new InvalidOperationException("The Run recording session epoch is exhausted.");
                    }

                    // Clears the old session's accepted end. Otherwise the new epoch would inherit
                    // it and refuse to begin.
                    ClearEndRequestStateUnderLock();
                    _currentSessionEpoch++;
                    _hasPreparedSession = true;
                    _hasStartedSession = false;
                    _isRecordingEnabledForCurrentSession = recoveryFailure == null;
                    _recoverPendingWithEndContextAtSessionEnd = false;

                    preparedSession =
                        new(_runtimeGeneration, _currentSessionEpoch);
                }
                if (recoveryFailure != null)
                {
                    // Logging happens outside the lock because LogRecordingDisabled takes the lock
                    // itself and calls telemetry.
                    LogRecordingDisabled("recovery", recoveryFailure);
                }
                return preparedSession;
            }
            finally
            {
                lock (EndRequestGate)
                {
                    // After a reset, ResetRuntimeService has already cleared the flag and a newer
                    // prepare may own it. This finally block releases the flag only when the
                    // operation still belongs to the current generation and host.
                    if (operationGeneration == _runtimeGeneration && ReferenceEquals(operationHost, _host))
                    {
                        _isPreparingSession = false;
                    }
                }
            }
        }

        /// <summary>
        /// Starts the run for a prepared session. An end request that arrives while BeginRunAsync
        /// is awaited is not anchored by RequestFinalizeActiveRun. Instead, this method starts that
        /// deferred finalization after begin settles.
        /// </summary>
        internal static async UniTask<RunStartReceipt?> BeginPreparedGameAsync(
            RunRecordingSession session,
            System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool isRecordingEnabled;
            IRunRecordingRuntimeHost host;
            long operationGeneration;
            lock (EndRequestGate)
            {
                ValidateCurrentSessionUnderLock(session);
                if (_acceptedEndContext != null)
                {
                    throw new InvalidOperationException("An ended Run recording session cannot begin.");
                }

                // Each session can begin once. The _isBeginningSession flag also stops a second
                // concurrent call before the first one has awaited BeginRunAsync.
                if (_hasStartedSession || _isBeginningSession)
                {
                    throw new InvalidOperationException("The Run recording session has already begun.");
                }
                _isBeginningSession = true;
                operationGeneration = _runtimeGeneration;
                isRecordingEnabled = _isRecordingEnabledForCurrentSession;
                try
                {
                    host = _host ??= CreateHost();
                }
                catch (Exception)
                {
                    _isBeginningSession = false;
                    throw;
                }
            }

            RunStartReceipt? receipt = null;
            Exception beginFailure = null;
            Exception recordingFailure = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // With recording disabled or in a tutorial game, nothing is written. The method
                // still marks the session started and returns a null receipt.
                if (isRecordingEnabled && !host.IsTutorialGame)
                {
                    RunStartReceipt createdReceipt =
                        await host.BeginRunAsync(host.CaptureStartContext(), cancellationToken);
                    receipt = createdReceipt;
                    Telemetry.RunTelemetryCoordinator.TryCaptureRunStart(createdReceipt.RunId);
                }
            }
            catch (Exception exception) when (exception is RunHistoryException ||
                                              Utility.SaveData.SaveDataPersistenceFailure.IsRecoverable(exception))
            {
                recordingFailure = exception;
            }
            catch (Exception exception)
            {
                beginFailure = exception;
            }

            UniTask<RunFinalizeReceipt?> completionTask = default;
            bool startsDeferredCompletion = false;
            IRunRecordingRuntimeHost completionHost = null;
            bool recoverPendingWithEndContext = false;
            GameEndContext context = null;
            UniTaskCompletionSource<RunFinalizeReceipt?> completionSource = null;

            lock (EndRequestGate)
            {
                // A reset during the await makes this throw, which leaves the new generation's
                // state untouched.
                ValidateRuntimeOperationUnderLock(operationGeneration, host);
                ValidateCurrentSessionUnderLock(session);
                _isBeginningSession = false;
                if (recordingFailure != null)
                {
                    _isRecordingEnabledForCurrentSession = false;
                    // Begin may have partly written a pending record. The end of the session
                    // therefore recovers it with the real end context.
                    _recoverPendingWithEndContextAtSessionEnd = true;
                }

                // A recoverable recording failure still counts as a started session. Only an
                // unexpected exception leaves it unstarted.
                _hasStartedSession = beginFailure == null;
                // An end request was accepted during begin but not anchored, because
                // _isBeginningSession was true. Its Pending source is picked up here to run the
                // deferred finalization.
                if (_acceptedEndContext != null && _acceptedEndEpoch == session.Epoch &&
                    _finalizeCompletionSource.Task.Status == UniTaskStatus.Pending)
                {
                    recoverPendingWithEndContext = _recoverPendingWithEndContextAtSessionEnd;
                    // The host is passed only when there is something to finalize or recover. A
                    // null host makes CompleteAcceptedFinalizationAsync resolve with a null
                    // receipt.
                    completionHost = _isRecordingEnabledForCurrentSession || recoverPendingWithEndContext ? _host : null;
                    context = _acceptedEndContext;
                    completionSource = _finalizeCompletionSource;
                    completionTask = completionSource.Task;
                    startsDeferredCompletion = true;
                }
            }
            if (recordingFailure != null)
            {
                LogRecordingDisabled("begin", recordingFailure);
            }

            if (startsDeferredCompletion)
            {
                CompleteAcceptedFinalizationAsync(
                        session,
                        completionHost,
                        recoverPendingWithEndContext,
                        context,
                        completionSource)
                    .Forget();
                // The caller is not released until the deferred finalization resolves. It then
                // gets an exception, because the session ended before begin returned.
                await completionTask;
                throw new InvalidOperationException(
                    "The Run recording session ended while it was beginning.");
            }

            if (beginFailure != null)
            {
                throw beginFailure;
            }

            return receipt;
        }

        /// <summary>
        /// Waits for an in-flight finalization, if any, without holding the lock. Only cancellation
        /// of the caller's token escapes.
        /// </summary>
        private static async UniTask AwaitAcceptedEndRequestBeforeRecoveryAsync(
            System.Threading.CancellationToken cancellationToken)
        {
            UniTask<RunFinalizeReceipt?> completionTask = default;
            bool mustAwaitCompletion = false;
            lock (EndRequestGate)
            {
                if (_finalizeCompletionSource != null &&
                    _finalizeCompletionSource.Task.Status == UniTaskStatus.Pending)
                {
                    completionTask = _finalizeCompletionSource.Task;
                    mustAwaitCompletion = true;
                }
            }

            if (!mustAwaitCompletion)
            {
                return;
            }

            try
            {
                await completionTask.AttachExternalCancellation(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // The accepted-end continuation discards finalization failures after logging
                // them. Preparation continues so recovery still owns the interrupted pending
                // record through the persistence-recoverable path.
            }
        }

        /// <summary>
        /// Finalizes whatever session is current. With no prepared session it returns a default
        /// session, IsFirstRequest true and an already completed null receipt, so callers need no
        /// separate branch.
        /// </summary>
        internal static FinalizeRequest RequestFinalizeActiveRun(
            GameEndReason reason,
            double? elapsedGameplaySeconds,
            RunStatsSnapshotV1 finalStatsSnapshot = null,
            DateTimeOffset? endedAtUtc = null,
            IEnumerable<RunRepaymentMilestoneV1> repaymentMilestones = null,
            IEnumerable<RunPactHistoryEntryV1> pactHistory = null,
            IEnumerable<RunLeaseHistoryEntryV2> leaseHistory = null,
            IEnumerable<RunPactAcquisitionContextV3> pactAcquisitionContexts = null,
            IEnumerable<RunPactOfferEventV3> pactOfferEvents = null,
            IEnumerable<RunCompletedTradeV1> completedTrades = null,
            IEnumerable<RunUniqueObjectInstanceV4> uniqueObjectInstances = null,
            IEnumerable<RunUniqueObjectEventV4> uniqueObjectEvents = null)
        {
            RunRecordingSession session;
            lock (EndRequestGate)
            {
                if (!_hasPreparedSession || _currentSessionEpoch <= 0)
                {
                    return new FinalizeRequest(
                        default,
                        reason,
                        true,
                        UniTask.FromResult<RunFinalizeReceipt?>(null));
                }
                session = new RunRecordingSession(_runtimeGeneration, _currentSessionEpoch);
            }

            return RequestFinalizeActiveRun(
                session,
                reason,
                elapsedGameplaySeconds,
                finalStatsSnapshot,
                endedAtUtc,
                repaymentMilestones,
                pactHistory,
                leaseHistory,
                pactAcquisitionContexts,
                pactOfferEvents,
                completedTrades,
                uniqueObjectInstances,
                uniqueObjectEvents);
        }

        /// <summary>
        /// Accepts an end for the given session. The first call fixes the end context and reason,
        /// and later calls with different arguments get the first reason back in AcceptedReason.
        /// Every call returns the same completion task while it is Pending.
        /// </summary>
        internal static FinalizeRequest RequestFinalizeActiveRun(
            RunRecordingSession session,
            GameEndReason reason,
            double? elapsedGameplaySeconds,
            RunStatsSnapshotV1 finalStatsSnapshot = null,
            DateTimeOffset? endedAtUtc = null,
            IEnumerable<RunRepaymentMilestoneV1> repaymentMilestones = null,
            IEnumerable<RunPactHistoryEntryV1> pactHistory = null,
            IEnumerable<RunLeaseHistoryEntryV2> leaseHistory = null,
            IEnumerable<RunPactAcquisitionContextV3> pactAcquisitionContexts = null,
            IEnumerable<RunPactOfferEventV3> pactOfferEvents = null,
            IEnumerable<RunCompletedTradeV1> completedTrades = null,
            IEnumerable<RunUniqueObjectInstanceV4> uniqueObjectInstances = null,
            IEnumerable<RunUniqueObjectEventV4> uniqueObjectEvents = null)
        {
            GameEndContext context = new(
                reason,
                elapsedGameplaySeconds,
                finalStatsSnapshot,
                endedAtUtc ?? DateTimeOffset.UtcNow,
                repaymentMilestones,
                pactHistory,
                leaseHistory,
                pactAcquisitionContexts,
                pactOfferEvents,
                completedTrades,
                uniqueObjectInstances,
                uniqueObjectEvents);
            bool isFirstRequest = false;
            bool shouldAnchorImmediately = false;
            UniTaskCompletionSource<RunFinalizeReceipt?> completionSource;
            bool recoverPendingWithEndContext;
            IRunRecordingRuntimeHost host;
            GameEndContext acceptedContext;
            GameEndReason acceptedReason;
            lock (EndRequestGate)
            {
                ValidateCurrentSessionUnderLock(session);
                if (_isPreparingSession)
                {
                    throw new InvalidOperationException("The Run recording session is being replaced.");
                }

                if (_acceptedEndContext == null)
                {
                    _acceptedEndEpoch = session.Epoch;
                    _acceptedEndContext = context;
                    _finalizeCompletionSource = new UniTaskCompletionSource<RunFinalizeReceipt?>();
                    isFirstRequest = true;
                    // During begin, anchoring and finalization are deferred to
                    // BeginPreparedGameAsync so they do not race the start write.
                    shouldAnchorImmediately = !_isBeginningSession;
                }
                else
                {
                    if (_acceptedEndEpoch != session.Epoch)
                    {
                        throw new InvalidOperationException(
                            "The accepted Run end belongs to another session.");
                    }

                    // A Pending or completed source is reused without starting work again. Only a
                    // faulted or canceled source is replaced, and the accepted context is then
                    // finalized anew.
                    if (_finalizeCompletionSource.Task.Status is UniTaskStatus.Faulted or
                        UniTaskStatus.Canceled)
                    {
                        _finalizeCompletionSource = new UniTaskCompletionSource<RunFinalizeReceipt?>();
                        shouldAnchorImmediately = !_isBeginningSession;
                    }
                }

                completionSource =
                    _finalizeCompletionSource;
                recoverPendingWithEndContext = _recoverPendingWithEndContextAtSessionEnd;
                // Same host choice as the deferred path. A disabled session that has no pending
                // record to recover finalizes with no host and resolves to null.
                host =
                    _isRecordingEnabledForCurrentSession || recoverPendingWithEndContext
                        ? _host
                        : null;
                acceptedContext = _acceptedEndContext;
                acceptedReason = acceptedContext.Reason;
            }

            // Anchoring runs synchronously on the caller's thread, before finalization moves to
            // the thread pool. An anchor exception is handed to the finalizer as its initial
            // failure, which skips finalization and disables recording.
            if (shouldAnchorImmediately)
            {
                Exception anchorFailure = null;
                try
                {
                    // A recovery-mode session has no live run to anchor, so only a normal active
                    // run is anchored.
                    if (host != null && !recoverPendingWithEndContext && host.HasActiveRun)
                    {
                        host.AnchorRunEnd(acceptedContext);
                    }
                }
                catch (Exception exception)
                {
                    anchorFailure = exception;
                }

                CompleteAcceptedFinalizationAsync(
                    session,
                    host,
                    recoverPendingWithEndContext,
                    acceptedContext,
                    completionSource,
                    anchorFailure).Forget();
            }

            return new FinalizeRequest(
                session,
                acceptedReason,
                isFirstRequest,
                completionSource.Task);
        }

        /// <summary>
        /// Guard before GameState setup. A stale session, or one whose end was already accepted,
        /// must not initialize game state.
        /// </summary>
        internal static void EnsureSessionCanInitializeGameState(
            RunRecordingSession session)
        {
            lock (EndRequestGate)
            {
                ValidateCurrentSessionUnderLock(session);
                if (_acceptedEndContext != null)
                {
                    throw new InvalidOperationException(
                        "An ended Run recording session cannot initialize GameState.");
                }
            }
        }

        /// <summary>
        /// Lock-taking twin of IsCurrentSessionUnderLock, for callers outside the lock.
        /// </summary>
        internal static bool IsCurrentSession(RunRecordingSession session)
        {
            lock (EndRequestGate)
            {
                return session.IsValid &&
                       _hasPreparedSession &&
                       session.RuntimeGeneration == _runtimeGeneration &&
                       session.Epoch == _currentSessionEpoch;
            }
        }

        /// <summary>
        /// Observations are worth collecting only for the current session while recording is on and
        /// before any end has been accepted.
        /// </summary>
        internal static bool CanCollectRunObservations(RunRecordingSession session)
        {
            lock (EndRequestGate)
            {
                return session.IsValid &&
                       _hasPreparedSession &&
                       _isRecordingEnabledForCurrentSession &&
                       _acceptedEndContext == null &&
                       session.RuntimeGeneration == _runtimeGeneration &&
                       session.Epoch == _currentSessionEpoch;
            }
        }

        /// <summary>
        /// Runs recovery with no cancellation before progress is reset. It first waits for any
        /// accepted end to finish, and unlike preparation it lets recovery exceptions propagate to
        /// the caller.
        /// </summary>
        internal static async UniTask<RunFinalizeReceipt?> RecoverPendingRunBeforeProgressResetAsync()
        {
            await AwaitAcceptedEndRequestBeforeRecoveryAsync(
                System.Threading.CancellationToken.None);
            RunFinalizeReceipt? receipt = await Host.RecoverPendingRunAsync(
                System.Threading.CancellationToken.None);
            if (receipt.HasValue)
            {
                Telemetry.RunTelemetryCoordinator.TryQueueFinalizedRun(receipt.Value, true);
            }
            return receipt;
        }

        /// <summary>
        /// Runs one finalization attempt and always resolves completionSource with a receipt or
        /// null, never with an exception. Awaiters therefore see failures only as a null receipt
        /// plus the one-time disabled-recording log.
        /// </summary>
        private static async UniTask CompleteAcceptedFinalizationAsync(
            RunRecordingSession session,
            IRunRecordingRuntimeHost host,
            bool recoverPendingWithEndContext,
            GameEndContext context,
            UniTaskCompletionSource<RunFinalizeReceipt?> completionSource,
            Exception initialFailure = null)
        {
            RunFinalizeReceipt? receipt = null;
            Exception failure = initialFailure;
            try
            {
                if (failure == null && host != null)
                {
                    // The recovery or finalization I/O runs on the thread pool. The method returns
                    // to the main thread before touching telemetry or the completion source.
                    await UniTask.SwitchToThreadPool();
                    if (recoverPendingWithEndContext)
                    {
                        receipt = await host.RecoverPendingRunAsync(
                            context,
                            System.Threading.CancellationToken.None);
                    }
                    else if (host.HasActiveRun)
                    {
                        receipt = await host.FinalizeRunAsync(
                            context,
                            System.Threading.CancellationToken.None);
                    }
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            await UniTask.SwitchToMainThread();

            if (failure == null)
            {
                completionSource.TrySetResult(receipt);
                if (receipt.HasValue)
                {
                    Telemetry.RunTelemetryCoordinator.TryQueueFinalizedRun(receipt.Value, false);
                }
                return;
            }

            bool shouldDisableRecording = false;
            lock (EndRequestGate)
            {
                // Recording is disabled only if this attempt still belongs to the current session,
                // source and host. A failure from a session that was already replaced or reset
                // must not switch off the new session's recording.
                if (IsCurrentSessionUnderLock(session) &&
                    _acceptedEndEpoch == session.Epoch &&
                    ReferenceEquals(completionSource, _finalizeCompletionSource) &&
                    ReferenceEquals(host, _host))
                {
                    _isRecordingEnabledForCurrentSession = false;
                    _recoverPendingWithEndContextAtSessionEnd = false;
                    shouldDisableRecording = true;
                }
            }
            if (shouldDisableRecording)
            {
                LogRecordingDisabled("finalization", failure);
            }
            // The failure is reported as a null receipt. Because the source then counts as
            // completed rather than faulted, a later request for the same session returns this
            // result and does not retry.
            completionSource.TrySetResult(null);
        }

        /// <summary>
        /// The three fields are always set and cleared together. Code that sees a non-null
        /// _acceptedEndContext relies on _finalizeCompletionSource being non-null as well.
        /// </summary>
        private static void ClearEndRequestStateUnderLock()
        {
            _acceptedEndEpoch = 0;
            _acceptedEndContext = null;
            _finalizeCompletionSource = null;
        }

        private static bool IsCurrentSessionUnderLock(RunRecordingSession session)
        {
            return session.IsValid &&
                   _hasPreparedSession &&
                   session.RuntimeGeneration == _runtimeGeneration &&
                   session.Epoch == _currentSessionEpoch;
        }

        /// <summary>
        /// The report is deduplicated per (generation, epoch), so a session whose begin and
        /// finalization both fail produces one report. The telemetry call and the warning run
        /// outside the lock.
        /// </summary>
        private static void LogRecordingDisabled(string operation, Exception exception)
        {
            lock (EndRequestGate)
            {
                if (_reportedFailureRuntimeGeneration == _runtimeGeneration &&
                    _reportedFailureSessionEpoch == _currentSessionEpoch)
                {
                    return;
                }
                _reportedFailureRuntimeGeneration = _runtimeGeneration;
                _reportedFailureSessionEpoch = _currentSessionEpoch;
            }

            Telemetry.ErrorTelemetryRuntime.CapturePersistenceFailure(
                $"Run recording {operation}",
                exception);
            // Adds the storage exception's diagnostic reason when one is present. Other exceptions
            // contribute only their type name.
            string reason = exception is RunHistoryStorageException diagnostic &&
                            diagnostic.DiagnosticReason != null
                ? $", Reason={diagnostic.DiagnosticReason}"
                : string.Empty;
            Debug.LogWarning(
                $"Run recording was disabled for the current game after {operation} failed. " +
                "Gameplay will continue and recovery will retry on the next game entry. " +
                $"Type={exception.GetType().Name}{reason}");
        }

        /// <summary>
        /// The thrown message carries both the requested and the current generation:epoch pairs.
        /// For example, "Requested=3:5, Current=3:6" means a newer session was prepared.
        /// </summary>
        private static void ValidateCurrentSessionUnderLock(RunRecordingSession session)
        {
            if (!session.IsValid ||
                !_hasPreparedSession ||
                session.RuntimeGeneration != _runtimeGeneration ||
                session.Epoch != _currentSessionEpoch)
            {
                throw new InvalidOperationException(
                    "The Run recording session is stale. " +
                    $"Requested={session.RuntimeGeneration}:{session.Epoch}, " +
                    $"Current={_runtimeGeneration}:{_currentSessionEpoch}");
            }
        }

        /// <summary>
        /// Detects a reset or host swap that happened while an operation awaited without the lock.
        /// </summary>
        private static void ValidateRuntimeOperationUnderLock(
            long operationGeneration,
            IRunRecordingRuntimeHost operationHost)
        {
            if (operationGeneration != _runtimeGeneration || !ReferenceEquals(operationHost, _host))
            {
                throw new InvalidOperationException("A stale Run recording Runtime operation completed.");
            }
        }

        private static void AdvanceRuntimeGenerationUnderLock()
        {
            // On overflow the generation wraps to 1, not 0, because zero is the "never advanced"
            // marker tested in PrepareCurrentGameSessionAsync.
            if (_runtimeGeneration == long.MaxValue)
            {
                _runtimeGeneration = 0;
            }
            _runtimeGeneration++;
        }

        /// <summary>
        /// Reads the current mode, difficulty, patrons, tax slots and perks from global state into
        /// the start context. It must run on a thread where those holders are readable, because
        /// BeginPreparedGameAsync calls it before the host's first await.
        /// </summary>
        internal static RunStartContext CaptureStartContext()
        {
            GameMode gameMode = StaticStateHolders.CurrentGameMode.Get;
            Difficulty difficulty = StaticStateHolders.CurrentDifficulty.Get;
            // The mission type is recorded only for special missions and is null otherwise.
            string missionType = gameMode == GameMode.SpecialMission
                ? GameStateManager.GetMissionType().ToString()
                : null;
            string[] patrons = StaticStateHolders.CurrentPatrons.Get(gameMode)
                .Select(patron => patron.ToString())
                .ToArray();
            RunStartTaxSlot[] taxSlots = CaptureTaxSlots(gameMode, difficulty);
            IReadOnlyList<string> perkIDs = Unlocks.Perks.PerkEffectService.GetActivePerkIDsForCurrentRun();
            // Capped only in Common builds for non-tutorial games at Hell1 or
            // higher.
            bool isLeaderboardCapped = BaseSystem.BuildDefinition.CurrentBuild ==
                                       BaseSystem.BuildDefinition.BuildType.Common &&
                                       gameMode != GameMode.TutorialGame &&
                                       difficulty >= Difficulty.Hell1;

            return new RunStartContext(
                BaseSystem.BuildDefinition.GetCurrentVersion(),
                BaseSystem.BuildDefinition.CurrentBuild.ToString(),
                gameMode.ToString(),
                difficulty.ToString(),
                missionType,
                null,
                patrons,
                taxSlots,
                isLeaderboardCapped,
                perkIDs);
        }

        /// <summary>
        /// Captures exactly three tax slots for inferno difficulties in tax game modes, and none
        /// otherwise. Malformed save data throws instead of recording a partial set.
        /// </summary>
        private static RunStartTaxSlot[] CaptureTaxSlots(
            GameMode gameMode,
            Difficulty difficulty)
        {
            if (!DifficultyRules.IsInferno(difficulty) ||
                !Tax.TaxUnlockPolicy.IsTaxGameMode(gameMode))
            {
                return Array.Empty<RunStartTaxSlot>();
            }

            // Null arrays become empty, so missing save data fails the length check below. It is
            // reported as Effects=0, Enabled=0.
            string[] effectIDs = Utility.SaveData.ZalraliaSaveDataAccessor.GetOfficeTaxEffectIDs() ??
                                 Array.Empty<string>();
            bool[] enabledFlags = Utility.SaveData.ZalraliaSaveDataAccessor.GetOfficeTaxEnabledFlags() ??
                                  Array.Empty<bool>();
            if (effectIDs.Length != 3 || enabledFlags.Length != 3)
            {
                throw new InvalidOperationException(
                    $"Tax slots are not canonical. Effects={effectIDs.Length}, Enabled={enabledFlags.Length}");
            }

            RunStartTaxSlot[] slots = new RunStartTaxSlot[3];
            for (int index = 0; index < slots.Length; index++)
            {
                if (!Tax.TaxEffectRegistry.IsKnownEffectID(effectIDs[index]))
                {
                    throw new InvalidOperationException(
                        $"Unknown Tax Effect ID. Slot={index}, Effect={effectIDs[index]}");
                }
                slots[index] = new RunStartTaxSlot(
                    index,
                    effectIDs[index],
                    enabledFlags[index]);
            }
            return slots;
        }

        /// <summary>
        /// Each call builds a fresh service. Only the lazy _host assignment sites call this, so one
        /// host and one service exist per generation.
        /// </summary>
        private static IRunRecordingRuntimeHost CreateHost()
        {
            return new UnityRunRecordingRuntimeHost(CreateService());
        }

        /// <summary>
        /// Resolves both run history paths strictly under the persistent data root. It copies the
        /// save's run history generation number and id into the service, and fails if the root is
        /// unset.
        /// </summary>
        private static RunRecordingService CreateService()
        {
            string persistentRoot = Utility.SaveData.ApplicationStorageContext.PersistentDataRoot;
            if (string.IsNullOrWhiteSpace(persistentRoot))
            {
                throw new InvalidOperationException(
                    "ApplicationStorageContext.PersistentDataRoot is unavailable.");
            }
            string persistentRootPath = Path.GetFullPath(persistentRoot);
            string historyDirectoryPath = ResolveBelowPersistentRoot(
                persistentRootPath,
                BaseSystem.BuildDefinition.GetRunHistoryDirectoryPath());
            string resetIntentFilePath = ResolveBelowPersistentRoot(
                persistentRootPath,
                BaseSystem.BuildDefinition.GetRunHistoryResetIntentFilePath());
            Utility.SaveData.RunHistoryGenerationSaveDataV2 generation =
                Utility.SaveData.ZalraliaSaveDataAccessor.GetRunHistoryGenerationSnapshot();

            RunHistoryFileStore fileStore = new(
                historyDirectoryPath,
                resetIntentFilePath);
            return new RunRecordingService(
                fileStore,
                new SystemRunHistoryClock(),
                new SystemRunIdGenerator(),
                new RunHistoryGenerationV1
                {
                    number = generation.number,
                    id = generation.id
                },
                BaseSystem.BuildDefinition.CurrentBuild.ToString(),
                new RunProgressSaveDataAdapter());
        }

        /// <summary>
        /// Normalises the combined path and requires it to start with the root plus a separator.
        /// The check fails when relativePath climbs out with "..", is absolute (Path.Combine then
        /// discards root), or names a sibling such as "/data2" under root "/data".
        /// </summary>
        private static string ResolveBelowPersistentRoot(string root, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new ArgumentException("A persistent relative path is required.", nameof(relativePath));
            }

            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            string rootPrefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(),
                                        StringComparison.Ordinal) ||
                                root.EndsWith(Path.AltDirectorySeparatorChar.ToString(),
                                    StringComparison.Ordinal)
                ? root
                : root + Path.DirectorySeparatorChar;
            // A backslash directory separator means Windows, whose file system compares paths
            // case-insensitively, so the prefix test ignores case there.
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!fullPath.StartsWith(rootPrefix, comparison))
            {
                throw new InvalidOperationException(
                    $"Run history path must remain below ApplicationStorageContext.PersistentDataRoot. Root={root}, Candidate={fullPath}");
            }
            return fullPath;
        }

        /// <summary>
        /// Returned to every end requester. IsFirstRequest is true only for the call that fixed the
        /// end context, and Completion resolves to null on failure or when nothing was recorded.
        /// </summary>
        internal readonly struct FinalizeRequest
        {
            internal RunRecordingSession Session { get; }
            internal GameEndReason AcceptedReason { get; }
            internal bool IsFirstRequest { get; }
            internal UniTask<RunFinalizeReceipt?> Completion { get; }

            internal FinalizeRequest(
                RunRecordingSession session,
                GameEndReason acceptedReason,
                bool isFirstRequest,
                UniTask<RunFinalizeReceipt?> completion)
            {
                Session = session;
                AcceptedReason = acceptedReason;
                IsFirstRequest = isFirstRequest;
                Completion = completion;
            }
        }

        /// <summary>
        /// Adapter that forwards run operations to RunRecordingService and adds tutorial detection
        /// from the current game mode.
        /// </summary>
        private sealed class UnityRunRecordingRuntimeHost : IRunRecordingRuntimeHost
        {
            private readonly RunRecordingService _service;

            internal UnityRunRecordingRuntimeHost(RunRecordingService service)
            {
                _service = service ?? throw new ArgumentNullException(nameof(service));
            }

            public bool HasActiveRun => _service.HasActiveRun;

            public bool IsTutorialGame =>
                StaticStateHolders.CurrentGameMode.Get == GameMode.TutorialGame;

            public RunStartContext CaptureStartContext() => RunRecordingRuntime.CaptureStartContext();

            public UniTask<RunStartReceipt> BeginRunAsync(
                RunStartContext context,
                System.Threading.CancellationToken cancellationToken) =>
                _service.BeginRunAsync(context, cancellationToken);

            public UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(
                System.Threading.CancellationToken cancellationToken) =>
                _service.RecoverPendingRunAsync(cancellationToken);

            public UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(
                GameEndContext explicitEndContext,
                System.Threading.CancellationToken cancellationToken) =>
                _service.RecoverPendingRunAsync(explicitEndContext, cancellationToken);

            public void AnchorRunEnd(GameEndContext context) => _service.AnchorRunEnd(context);

            public UniTask<RunFinalizeReceipt> FinalizeRunAsync(
                GameEndContext context,
                System.Threading.CancellationToken cancellationToken) =>
                _service.FinalizeRunAsync(context, cancellationToken);
        }

        /// <summary>
        /// Production clock reporting wall-clock UTC time.
        /// </summary>
        private sealed class SystemRunHistoryClock : IRunHistoryClock
        {
            public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Production generator that gives each run a random GUID.
        /// </summary>
        private sealed class SystemRunIdGenerator : IRunIdGenerator
        {
            public Guid NewRunId() => Guid.NewGuid();
        }
    }
}
