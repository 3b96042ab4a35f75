/*
 * Uploads error-telemetry batches from a local outbox, one batch per pass, with backoff after
 * failures. Static flags record an after-run wake and the moment the title became stable, so those
 * requests are kept even before an instance exists. After Initialize, a one-minute realtime poll
 * loop, focus changes and the static requests all go through ScheduleProcessing, which sets a
 * rerun flag and starts the processing loop unless it is already running or a backoff time is
 * still ahead. Each pass checks consent and remote policy, decides whether an upload is due, takes
 * one batch, gets a credential, records the attempt, sends, and turns the result into a completed,
 * backlog or retry state.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Telemetry
{
    [DisallowMultipleComponent]
    internal sealed class ErrorTelemetryUploader : MonoBehaviour
    {
        /// <summary>
        /// Sets both the poll loop's tick and the spacing between batches while a backlog is
        /// drained.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Indexed by the count of consecutive temporary failures and capped at the last entry, so
        /// the third and every later failure waits ten minutes before jitter.
        /// </summary>
        private static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// Static so requests made before Initialize, or between instances, are not lost; _instance
        /// stays null until Initialize succeeds.
        /// </summary>
        private static ErrorTelemetryUploader _instance;
        private static bool _runWakePending;
        private static bool _runWakeConsumedThisSession;
        private static bool _titleStable;
        private static DateTimeOffset _titleStableAtUtc;

        private IErrorTelemetryTransport _transport;
        private TelemetryClientContext _currentContext;
        private ErrorTelemetryOutbox _outbox;
        private ErrorTelemetryUploadStateStore _stateStore;
        private CancellationTokenSource _lifetimeCancellation;
        /// <summary>
        /// No pass may start before this time; default means no backoff.
        /// </summary>
        private DateTimeOffset _nextAttemptAtUtc;
        private bool _initialized;
        private bool _isProcessing;
        private bool _rerunRequested;
        private bool _retryPending;
        private int _consecutiveTemporaryFailures;

        /// <summary>
        /// Runs on each play-session start at subsystem registration, so static flags never carry
        /// over between play sessions in one domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            _instance = null;
            _runWakePending = false;
            _runWakeConsumedThisSession = false;
            _titleStable = false;
            _titleStableAtUtc = default;
        }

        /// <summary>
        /// One after-run wake per session: once CompleteRunWake has consumed it, further requests
        /// are ignored.
        /// </summary>
        internal static void RequestAfterRunUpload()
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            if (_runWakeConsumedThisSession)
                return;
            _runWakePending = true;
            // Without an instance the pending flag still makes the first pass after Initialize try
            // an upload.
            _instance?.ScheduleAfterRunAsync().Forget();
        }

        internal static void RequestTitleStableWake()
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            _titleStable = true;
            // This time, not process start, is the base of the daily window.
            _titleStableAtUtc = DateTimeOffset.UtcNow;
            _instance?.ScheduleProcessing();
        }

        /// <summary>
        /// Idempotent once initialized; returns false and leaves fields unassigned when no upload
        /// configuration is available.
        /// </summary>
        internal bool Initialize(
            TelemetryClientContext currentContext,
            ErrorTelemetryOutbox outbox)
        {
            if (_initialized) return true;
            if (!SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(out SteamBranchTelemetryConfiguration configuration))
                return false;

            _transport = ErrorTelemetryTransportFactory.Create(configuration.WorkerBaseUrl);
            _currentContext = currentContext;
            _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
            _stateStore = new ErrorTelemetryUploadStateStore(outbox);
            _lifetimeCancellation = new CancellationTokenSource();
            // Lets the first pass try a batch left from earlier sessions even with no wake pending
            // and the daily window still closed.
            _retryPending = true;
            _initialized = true;
            _instance = this;
            RunPollLoopAsync(_lifetimeCancellation.Token).Forget();
            ScheduleProcessing();
            return true;
        }

        /// <summary>
        /// Cancels the poll loop and any running pass; disposing the token source is left to
        /// OnDestroy.
        /// </summary>
        internal void Shutdown()
        {
            if (!_initialized) return;

            _initialized = false;
            _rerunRequested = false;
            try { _lifetimeCancellation?.Cancel(); }
            catch { }

            if (_instance == this)
                _instance = null;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
                ScheduleProcessing();
        }

        private void OnDestroy()
        {
            Shutdown();
            _lifetimeCancellation?.Dispose();
            _lifetimeCancellation = null;
        }

        /// <summary>
        /// The rerun flag is set even when no pass can start now, so a pass already running loops
        /// again, and during backoff a later poll tick starts processing once _nextAttemptAtUtc has
        /// passed.
        /// </summary>
        private void ScheduleProcessing()
        {
            if (!_initialized || !this || !isActiveAndEnabled || !TelemetryConsentProvider.IsEnabled
                || !ErrorTelemetryPolicy.PublicCaptureEnabled) return;

            _rerunRequested = true;
            if (_isProcessing || DateTimeOffset.UtcNow < _nextAttemptAtUtc)
                return;

            ProcessRequestedAsync().Forget();
        }

        private async UniTaskVoid ScheduleAfterRunAsync()
        {
            try
            {
                // Defers processing to the end of the frame the request came in.
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, _lifetimeCancellation.Token);
                ScheduleProcessing();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Each iteration clears the rerun flag before awaiting, so a request made mid-pass causes
        /// one more pass; a backoff time set during a pass ends the loop, and any exception other
        /// than cancellation becomes a temporary retry.
        /// </summary>
        private async UniTaskVoid ProcessRequestedAsync()
        {
            if (_isProcessing) return;
            _isProcessing = true;
            try
            {
                while (_rerunRequested && _initialized && TelemetryConsentProvider.IsEnabled
                    && DateTimeOffset.UtcNow >= _nextAttemptAtUtc)
                {
                    _rerunRequested = false;
                    await ProcessOnePassAsync(_lifetimeCancellation.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                ScheduleTemporaryRetry();
            }
            finally
            {
                _isProcessing = false;
            }
        }

        private async UniTask ProcessOnePassAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!SteamInstallationCredentialProvider.IsSupportedBuild
                || !ErrorTelemetryPolicy.PublicCaptureEnabled
                || !TelemetryConsentProvider.IsEnabled) return;

            // Refreshing first means the enable flag and interval below come from current policy.
            if (TelemetryRemotePolicyProvider.ShouldRefresh(DateTimeOffset.UtcNow))
                await TelemetryRemotePolicyProvider.RefreshAsync(cancellationToken);
            if (!TelemetryRemotePolicyProvider.IsErrorUploadEnabled(DateTimeOffset.UtcNow))
                return;

            // An unreadable state store ends the pass without scheduling a retry.
            if (!_stateStore.TryRead(out DateTimeOffset? lastAttemptAtUtc))
                return;

            TimeSpan uploadInterval = TelemetryRemotePolicyProvider.GetErrorUploadInterval(DateTimeOffset.UtcNow);
            // The daily schedule only applies after the title is stable, with the remote policy's
            // interval as both the gap and the jitter bound.
            bool scheduledAttemptDue = _titleStable && ErrorTelemetryUploadSchedule.IsDailyAttemptDue(
                DateTimeOffset.UtcNow,
                _titleStableAtUtc,
                lastAttemptAtUtc,
                _currentContext.InstallationId,
                uploadInterval);
            // An upload needs a pending run wake, a pending retry or an open daily window.
            if (!_runWakePending && !_retryPending && !scheduledAttemptDue)
                return;

            if (!_outbox.TryGetOrCreateBatch(out ErrorTelemetryBatchFile? batchFile))
                return;
            // A null batch means nothing is waiting: the wake counts as done and backoff is
            // cleared.
            if (batchFile == null)
            {
                CompleteRunWake();
                ResetRetry();
                return;
            }
            // The first event's flag decides for the whole batch, which is marked rejected locally
            // and never sent.
            if (batchFile.Value.Batch.events[0].isDevelopmentBuild)
            {
                if (_outbox.TryMarkBatchRejected(batchFile.Value.Batch.batchId, "development_build_not_allowed"))
                    ContinueBacklogOrComplete();
                return;
            }

            SteamInstallationCredentialResult credentialResult =
                await SteamInstallationCredentialProvider.EnsureForSendingAsync(cancellationToken);
            if (!credentialResult.HasUsableCredential
                || !SteamInstallationCredentialProvider.TryGetValidAuthorizationCredential(
                    out string authorizationCredential,
                    out DateTimeOffset credentialExpiresAtUtc))
            {
                ScheduleTemporaryRetry();
                return;
            }

            DateTimeOffset attemptStartedUtc = DateTimeOffset.UtcNow;
            // The attempt is stored before sending, so the daily interval counts from this attempt
            // whatever the outcome; if storing fails, nothing is sent.
            if (!_stateStore.TryRecordAttempt(attemptStartedUtc))
                return;

            ErrorTelemetryUploadResult result = await _transport.UploadAsync(
                batchFile.Value,
                _currentContext,
                authorizationCredential,
                cancellationToken);

            switch (result.Status)
            {
                case ErrorTelemetryUploadStatus.Accepted:
                    if (_outbox.TryMarkBatchSucceeded(batchFile.Value.Batch.batchId))
                        ContinueBacklogOrComplete();
                    else
                        ScheduleTemporaryRetry();
                    break;
                case ErrorTelemetryUploadStatus.PermanentlyRejected:
                    if (_outbox.TryMarkBatchRejected(batchFile.Value.Batch.batchId, NormalizeRejectionError(result.Error)))
                        ContinueBacklogOrComplete();
                    else
                        ScheduleTemporaryRetry();
                    break;
                // The stored credential is deleted before backing off.
                case ErrorTelemetryUploadStatus.CredentialRejected:
                    SteamInstallationCredentialProvider.TryDeleteLocalCredential();
                    ScheduleTemporaryRetry();
                    break;
                case ErrorTelemetryUploadStatus.RateLimited:
                    // A server RetryAfter longer than the current backoff step replaces it.
                    ScheduleTemporaryRetry(result.RetryAfter);
                    break;
                case ErrorTelemetryUploadStatus.TemporaryFailure:
                case ErrorTelemetryUploadStatus.InvalidResponse:
                    ScheduleTemporaryRetry();
                    break;
                case ErrorTelemetryUploadStatus.ConfigurationFailure:
                    // Treated as finished, with no retry scheduled.
                    CompleteRunWake();
                    ResetRetry();
                    break;
                case ErrorTelemetryUploadStatus.Cancelled:
                    break;
                default:
                    ScheduleTemporaryRetry();
                    break;
            }
        }

        private async UniTaskVoid RunPollLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // Realtime delay is measured in real time, not scaled game time.
                    await UniTask.Delay(
                        PollInterval,
                        DelayType.Realtime,
                        PlayerLoopTiming.Update,
                        cancellationToken);
                    ScheduleProcessing();
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Worked example: with three earlier failures the index is min(3, 2) = 2, giving ten
        /// minutes; a server delay of fifteen minutes would win instead. Jitter from
        /// RunTelemetryRetrySchedule, bounded by 30 seconds, is added before the failure count goes
        /// up.
        /// </summary>
        private void ScheduleTemporaryRetry(TimeSpan? serverDelay = null)
        {
            int index = Math.Min(_consecutiveTemporaryFailures, RetryDelays.Length - 1);
            TimeSpan delay = RetryDelays[index];
            if (serverDelay.HasValue && serverDelay.Value > delay)
                delay = serverDelay.Value;

            delay += RunTelemetryRetrySchedule.GetJitter(
                _currentContext.InstallationId,
                _consecutiveTemporaryFailures,
                TimeSpan.FromSeconds(30));
            _consecutiveTemporaryFailures++;
            _retryPending = true;
            _nextAttemptAtUtc = DateTimeOffset.UtcNow.Add(delay);
            _rerunRequested = true;
        }

        private void ResetRetry()
        {
            _consecutiveTemporaryFailures = 0;
            _retryPending = false;
            _nextAttemptAtUtc = default;
        }

        /// <summary>
        /// Called after a batch reaches a terminal state: a read failure backs off, an empty outbox
        /// completes the wake, and any remaining events schedule the next batch one poll interval
        /// later with failures reset.
        /// </summary>
        private void ContinueBacklogOrComplete()
        {
            if (!_outbox.TryReadPendingEvents(out var pending))
            {
                ScheduleTemporaryRetry();
                return;
            }
            if (pending.Count == 0)
            {
                CompleteRunWake();
                ResetRetry();
                return;
            }

            // Keep the run wake active until every locally recorded set is
            // terminal. This uploads a backlog without performing one request
            // each telemetry-policy sync interval.
            _consecutiveTemporaryFailures = 0;
            _retryPending = true;
            _nextAttemptAtUtc = DateTimeOffset.UtcNow.Add(PollInterval);
            _rerunRequested = true;
        }

        /// <summary>
        /// Marks the wake consumed only when one was pending, so a later RequestAfterRunUpload in
        /// this session is ignored.
        /// </summary>
        private static void CompleteRunWake()
        {
            if (_runWakePending)
                _runWakeConsumedThisSession = true;
            _runWakePending = false;
        }

        /// <summary>
        /// Passes through only non-blank errors of at most 64 lowercase letters, digits or
        /// underscores; "schema_v2" is kept, while "Bad-Request" or a null error becomes
        /// "permanent_rejection".
        /// </summary>
        private static string NormalizeRejectionError(string error)
        {
            if (string.IsNullOrWhiteSpace(error) || error.Length > 64)
                return "permanent_rejection";
            foreach (char ch in error)
            {
                bool safe = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
                if (!safe)
                    return "permanent_rejection";
            }
            return error;
        }
    }
}
