/*
 * Drives Run telemetry uploads from one hidden component that survives scene loads.
 * RequestProcessing sets _rerunRequested and starts ProcessRequestedAsync unless a pass is already
 * running or a retry time is still pending. Each pass reads the outbox, checks installation
 * identity, the remote sampling policy and a credential, then fills one size-bounded batch. It
 * sends the batch through RunTelemetryTransport and writes each item's outcome back to the outbox.
 * Failures push _nextAttemptAtUtc forward; a 30-second poll, window focus and a new UTC day call
 * ScheduleProcessing again. Consent changes cancel in-flight work by swapping
 * _operationCancellation, and a deferred session sends only inside
 * FlushBeforeApplicationQuitAsync.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;

namespace Telemetry
{
    /// <summary>
    /// One low-frequency background driver for Run result telemetry.
    /// Gameplay only queues completed Runs; this component owns offline retries,
    /// upload requests, response handling, and local deletion.
    /// </summary>
    [DisallowMultipleComponent]
    sealed class RunTelemetryRuntime : MonoBehaviour
    {
        /// <summary>
        /// Spacing of the background poll. It is also the earliest start of the completed-Run
        /// recovery scan after startup or renewed consent, and the gap before a follow-up pass for
        /// Runs that did not fit into a batch.
        /// </summary>
        static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Upper bound of the per-installation skew added to each scheduled retry; GetJitter
        /// returns 0 to 30000 ms inclusive.
        /// </summary>
        static readonly TimeSpan MaximumRetryJitter = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long an accepted two-item QA fixture batch is held before its results are written to
        /// the outbox. This only happens in a session that started deferred.
        /// </summary>
        static readonly TimeSpan StagingQaBatchResultApplicationDelay =
            TimeSpan.FromSeconds(5);
        /// <summary>
        /// Backoff indexed by the number of consecutive temporary failures and clamped to the last
        /// entry. The first failure waits 30 s, the second 2 min, the third and every later one 10
        /// min, each plus jitter; a longer server Retry-After replaces the stage delay.
        /// </summary>
        static readonly TimeSpan[] RetryDelays =
        {
            TimeSpan.FromSeconds(30),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// The one live component; the static entry points route through it and do nothing while it
        /// is null.
        /// </summary>
        static RunTelemetryRuntime _instance;
        /// <summary>
        /// Hands the defer argument from InitializeAfterSteamLaunch to Awake, which Unity runs
        /// inside AddComponent. It is cleared right afterwards, so later instances start
        /// undeferred.
        /// </summary>
        static bool _deferNextInstanceUntilApplicationQuit;

        RunTelemetryTransport _transport;
        System.IDisposable _consentSubscription;
        /// <summary>
        /// Token source for the current pass. It is replaced on each consent change so an older
        /// pass sees cancellation, and set to null on destroy.
        /// </summary>
        CancellationTokenSource _operationCancellation;
        /// <summary>
        /// True while ProcessRequestedAsync is looping; keeps at most one loop running.
        /// </summary>
        bool _isProcessing;
        /// <summary>
        /// Set by every request and every retry schedule, and cleared at the start of each pass, so
        /// a request that arrives mid-pass causes one more pass.
        /// </summary>
        bool _rerunRequested;
        bool _flushBeforeApplicationQuit;
        /// <summary>
        /// While true, ScheduleProcessing ignores requests unless a flush is in progress; the flush
        /// clears it and nothing sets it again.
        /// </summary>
        bool _processingDeferredUntilApplicationQuit;
        bool _delayStagingQaBatchResultApplication;
        /// <summary>
        /// Chooses the RetryDelays stage and seeds the jitter. It is reset after a clean pass or a
        /// consent change.
        /// </summary>
        int _consecutiveTemporaryFailures;
        /// <summary>
        /// Incremented each time ProcessRequestedAsync exits, so the flush can tell when the loop
        /// it waits on has ended.
        /// </summary>
        int _processingCompletionVersion;
        /// <summary>
        /// No pass starts before this time; default means no wait.
        /// </summary>
        DateTimeOffset _nextAttemptAtUtc;
        DateTimeOffset _completedRecoveryScanAtUtc;
        /// <summary>
        /// The recovery scan runs once at startup and again after each re-enabled consent, never
        /// before _completedRecoveryScanAtUtc.
        /// </summary>
        bool _completedRecoveryScanPending = true;
        /// <summary>
        /// UTC date of the last daily wake; a later date makes TryScheduleTimedWake request a pass
        /// once.
        /// </summary>
        DateTime _lastUploadWakeDateUtc;

        /// <summary>
        /// Starts the one-time background loop after SteamAPI confirms this is a
        /// Steam process.
        /// </summary>
        internal static void InitializeAfterSteamLaunch(
            bool deferProcessingUntilApplicationQuit = false)
        {
            // At most one component is created per process, and only on supported builds; later
            // calls are ignored while it exists.
            if (_instance != null || !SteamInstallationCredentialProvider.IsSupportedBuild)
                return;

            _deferNextInstanceUntilApplicationQuit = deferProcessingUntilApplicationQuit;
            try
            {
                // HideAndDontSave keeps the object out of the hierarchy and scene saves, and
                // DontDestroyOnLoad keeps it across scene loads, so the loop lasts for the whole
                // process.
                GameObject owner = new GameObject("[RunTelemetryRuntime]")
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                UnityEngine.Object.DontDestroyOnLoad(owner);
                _instance = owner.AddComponent<RunTelemetryRuntime>();
            }
            finally
            {
                // Cleared in finally so a throwing creation cannot leave the flag set for a later
                // call.
                _deferNextInstanceUntilApplicationQuit = false;
            }
        }

        /// <summary>
        /// Queues uploads after a Run file has been made durable.
        /// This call never blocks gameplay.
        /// </summary>
        internal static void RequestProcessing()
        {
            _instance?.ScheduleProcessing();
        }

        /// <summary>
        /// Requests one bounded upload pass before process termination. The wait is
        /// capped by the caller and may leave any network-owned request offline.
        /// </summary>
        internal static UniTask FlushBeforeApplicationQuitAsync(
            TimeSpan maximumWait,
            CancellationToken cancellationToken)
        {
            return _instance != null
                ? _instance.FlushBeforeApplicationQuitInternalAsync(maximumWait, cancellationToken)
                : UniTask.CompletedTask;
        }

        void Awake()
        {
            // A second copy destroys itself, so only the first component drives uploads.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // Without an upload configuration no transport can be built, so the component removes
            // itself; OnDestroy then clears _instance if InitializeAfterSteamLaunch had assigned
            // it.
            if (!SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(
                    out SteamBranchTelemetryConfiguration configuration))
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            _processingDeferredUntilApplicationQuit =
                _deferNextInstanceUntilApplicationQuit;
            // The staging QA result delay is armed only in sessions that start deferred, and it
            // stays armed after the flush lifts the defer.
            _delayStagingQaBatchResultApplication = _processingDeferredUntilApplicationQuit;
            _transport = new RunTelemetryTransport(configuration.WorkerBaseUrl);
            _operationCancellation = new CancellationTokenSource();
            _lastUploadWakeDateUtc = DateTime.UtcNow.Date;
            // The completed-Run recovery scan waits at least one poll interval after start.
            _completedRecoveryScanAtUtc = DateTimeOffset.UtcNow.Add(PollInterval);
            _consentSubscription = TelemetryConsentProvider.Changed.Subscribe(HandleConsentChanged);

            // Without consent the retry state is reset instead of starting a pass. The poll loop
            // still runs, and ScheduleProcessing rechecks consent on each call.
            if (!TelemetryConsentProvider.IsEnabled)
                HandleSendingDisabled();
            else
                ScheduleProcessing();

            // Bound to this component's destroy token, so the poll loop ends when the object is
            // destroyed.
            RunPollLoopAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        void OnApplicationFocus(bool hasFocus)
        {
            // Regaining focus runs the same checks as a poll tick, so a due retry or a new day
            // does not wait for the next tick.
            if (hasFocus)
                TryScheduleTimedWake();
        }

        void OnDestroy()
        {
            _consentSubscription?.Dispose();
            _consentSubscription = null;
            // Cancels any running pass without creating a new token source; a later loop iteration
            // then falls back to CancellationToken.None.
            CancelAndReplaceOperationToken(createReplacement: false);
            if (_instance == this)
                _instance = null;
        }

        void HandleConsentChanged(TelemetryConsentSnapshot consent)
        {
            // Having no decision yet is handled the same as an explicit opt-out.
            if (!consent.HasDecision || !consent.IsEnabled)
            {
                HandleSendingDisabled();
                return;
            }

            // Cancels any pass still running under the earlier consent state, then clears backoff
            // and re-arms the recovery scan so that sending starts fresh.
            CancelAndReplaceOperationToken(createReplacement: true);
            _consecutiveTemporaryFailures = 0;
            _nextAttemptAtUtc = default;
            _completedRecoveryScanPending = true;
            _completedRecoveryScanAtUtc = DateTimeOffset.UtcNow.Add(PollInterval);
            ScheduleProcessing();
        }

        void HandleSendingDisabled()
        {
            // Cancelling the token stops an in-flight pass. Clearing _rerunRequested and the
            // backoff means nothing resumes until consent is given again.
            CancelAndReplaceOperationToken(createReplacement: true);
            _rerunRequested = false;
            _consecutiveTemporaryFailures = 0;
            _nextAttemptAtUtc = default;
        }

        void CancelAndReplaceOperationToken(bool createReplacement)
        {
            // The replacement is installed before the old source is cancelled, so code reacting to
            // the cancellation already sees the new token.
            CancellationTokenSource previous = _operationCancellation;
            _operationCancellation = createReplacement
                ? new CancellationTokenSource()
                : null;

            if (previous == null)
                return;

            try
            {
                previous.Cancel();
            }
            catch
            {
                // Cancellation is best-effort; callers must still observe their tokens.
            }
            // Disposed even when Cancel threw.
            previous.Dispose();
        }

        void ScheduleProcessing()
        {
            // `!this` is Unity's destroyed-object check. Requests on a destroyed or disabled
            // component, or without consent, are dropped rather than remembered.
            if (!this || !isActiveAndEnabled || !TelemetryConsentProvider.IsEnabled)
                return;

            if (_processingDeferredUntilApplicationQuit && !_flushBeforeApplicationQuit)
            {
                // A deferred session only processes during the explicit flush at
                // process exit.
                return;
            }

            // The request is recorded before the busy and backoff checks. A running loop therefore
            // picks it up, and a poll tick after _nextAttemptAtUtc retries it.
            _rerunRequested = true;
            // During backoff the request stays pending; TryScheduleTimedWake sees _rerunRequested
            // and calls back here on a later tick.
            if (_isProcessing || DateTimeOffset.UtcNow < _nextAttemptAtUtc)
                return;

            // Runs synchronously up to its first await.
            ProcessRequestedAsync().Forget();
        }

        async UniTaskVoid ProcessRequestedAsync()
        {
            if (_isProcessing)
                return;

            _isProcessing = true;
            try
            {
                // Each iteration clears the request flag before its pass. A pass that schedules a
                // retry sets the flag again but also moves _nextAttemptAtUtc ahead, which ends the
                // loop until a later wake.
                while (_rerunRequested &&
                       TelemetryConsentProvider.IsEnabled &&
                       DateTimeOffset.UtcNow >= _nextAttemptAtUtc)
                {
                    _rerunRequested = false;
                    // Read on each iteration, so a pass started after a consent change uses the
                    // new token source.
                    CancellationToken operationToken =
                        _operationCancellation?.Token ?? CancellationToken.None;
                    await ProcessOnePassAsync(operationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Consent withdrawal and component destruction are expected cancellations.
            }
            catch (Exception exception)
            {
                // An unexpected exception is treated like a temporary failure, so the backoff
                // still advances and processing resumes later; only the exception type name is
                // logged.
                ScheduleTemporaryRetry();
                Debug.LogWarning(
                    "Run telemetry processing failed: " + exception.GetType().Name);
            }
            finally
            {
                _isProcessing = false;
                // Bumped on every exit, including cancellation and errors; this is what the flush
                // waits for.
                _processingCompletionVersion++;
            }
        }

        async UniTask FlushBeforeApplicationQuitInternalAsync(
            TimeSpan maximumWait,
            CancellationToken cancellationToken)
        {
            // No flush when there is no time to wait, no consent, or a pending backoff. In a
            // deferred session that means nothing is sent at exit.
            if (maximumWait <= TimeSpan.Zero ||
                !TelemetryConsentProvider.IsEnabled ||
                DateTimeOffset.UtcNow < _nextAttemptAtUtc)
            {
                return;
            }

            // Lifting the defer lets ScheduleProcessing start work; it is not restored afterwards.
            _processingDeferredUntilApplicationQuit = false;
            // Captured before scheduling, so a loop ending at any point after this is noticed.
            int observedCompletionVersion = _processingCompletionVersion;
            _flushBeforeApplicationQuit = true;
            try
            {
                ScheduleProcessing();
                // If no pass started, or the pass finished without awaiting, there is nothing to
                // wait for.
                if (!_isProcessing)
                    return;

                // Linked so that either the caller's token or the maximumWait deadline ends the
                // wait.
                using (CancellationTokenSource timeout =
                       CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeout.CancelAfter(maximumWait);
                    try
                    {
                        // Checks once per frame, at the end of the player loop, until
                        // ProcessRequestedAsync exits or the component is destroyed.
                        while (this && _processingCompletionVersion == observedCompletionVersion)
                        {
                            await UniTask.Yield(
                                PlayerLoopTiming.LastPostLateUpdate,
                                timeout.Token);
                        }
                    }
                    catch (OperationCanceledException)
                        when (!cancellationToken.IsCancellationRequested)
                    {
                        // The deadline is the expected outcome for a slow connection;
                        // the in-flight pass is deliberately not awaited any longer.
                    }
                }
            }
            finally
            {
                // Cleared even when the wait is cut off. A pass still in flight then schedules any
                // follow-up with the normal PollInterval gap.
                _flushBeforeApplicationQuit = false;
            }
        }

        async UniTask ProcessOnePassAsync(CancellationToken cancellationToken)
        {
            // Checked first, so a pass requested just before cancellation does no file or network
            // work.
            cancellationToken.ThrowIfCancellationRequested();

            if (!SteamInstallationCredentialProvider.IsSupportedBuild ||
                !TelemetryConsentProvider.IsEnabled)
            {
                return;
            }

            // Runs the completed-Run recovery scan once per arming; it may add Runs that the
            // outbox read below then sees.
            if (_completedRecoveryScanPending &&
                DateTimeOffset.UtcNow >= _completedRecoveryScanAtUtc)
            {
                RunTelemetryCoordinator.TryQueueEligibleCompletedRuns();
                _completedRecoveryScanPending = false;
            }

            if (!SteamBranchTelemetryEnvironmentProvider.TryGetTelemetryDirectoryPath(
                    out string directoryPath))
            {
                // Without a directory nothing can be read, so the pass is retried with backoff.
                ScheduleTemporaryRetry();
                return;
            }

            // The outbox is opened fresh on each pass and read once; items added during the upload
            // wait for the next pass.
            var outbox = new RunTelemetryOutboxStore(
                Utility.SaveData.ApplicationStorageContext.PersistentDataRoot,
                directoryPath);
            System.Collections.Generic.IReadOnlyList<RunTelemetryOutboxItem> pending =
                outbox.ReadPending();
            // An empty outbox clears backoff. _rerunRequested was already cleared, so the loop
            // ends.
            if (pending.Count == 0)
            {
                ResetRetry();
                return;
            }

            // The current installation ID is needed both for the sampling decision and to check
            // each queued item.
            if (!InstallationIdentityProvider.TryGetInstallationId(out string currentInstallationId))
            {
                ScheduleTemporaryRetry();
                return;
            }

            // The policy is refreshed only when due. The refresh is awaited with the pass token,
            // so a consent change can cancel it.
            if (TelemetryRemotePolicyProvider.ShouldRefresh(DateTimeOffset.UtcNow))
                await TelemetryRemotePolicyProvider.RefreshAsync(cancellationToken);

            RunTelemetrySamplingDecision sampling =
                TelemetryRemotePolicyProvider.GetRunSamplingDecision(
                    currentInstallationId,
                    DateTimeOffset.UtcNow);
            // When uploads are disabled or this installation is not selected, pending items stay
            // in the outbox untouched and backoff is cleared.
            if (!sampling.UploadEnabled || !sampling.IsSelected)
            {
                ResetRetry();
                return;
            }

            // If no usable credential is available, requeue locally and let the next
            // low-frequency pass try again while the game keeps running.
            SteamInstallationCredentialResult credentialResult =
                await SteamInstallationCredentialProvider.EnsureForSendingAsync(
                    cancellationToken);
            // Both a usable credential and a currently valid authorization value are required;
            // otherwise every item stays queued.
            if (!credentialResult.HasUsableCredential ||
                !SteamInstallationCredentialProvider.TryGetValidAuthorizationCredential(
                    out string credential,
                    out _))
            {
                ScheduleTemporaryRetry();
                return;
            }

            // Items are taken in outbox order until MaximumRunsPerBatch or the byte budget is
            // reached.
            var batch = new System.Collections.Generic.List<RunTelemetryBatchUploadItem>(
                sampling.MaximumRunsPerBatch);
            int batchPayloadBytes = 0;
            foreach (RunTelemetryOutboxItem item in pending)
            {
                if (batch.Count >= sampling.MaximumRunsPerBatch)
                    break;
                cancellationToken.ThrowIfCancellationRequested();
                // Consent withdrawn while the batch is built ends the pass without sending or
                // changing retry state.
                if (!TelemetryConsentProvider.IsEnabled)
                    return;
                // Items written under a different installation ID are marked rejected instead of
                // sent, and they take no batch slot.
                if (!string.Equals(
                        item.ClientContext.InstallationId,
                        currentInstallationId,
                        StringComparison.Ordinal))
                {
                    outbox.TryMarkRejected(
                        item,
                        "installation_identity_changed",
                        DateTimeOffset.UtcNow);
                    continue;
                }

                int bodyBytes = item.BodyBytes.Length;
                // The budget check comes before the per-item limit, so an oversized item behind
                // others ends the batch. Example: limit 100000 and bodies of 60000 then 50000 give
                // 110000, so the batch holds one item.
                if (batch.Count > 0 &&
                    batchPayloadBytes + bodyBytes > sampling.MaximumBatchPayloadBytes)
                {
                    break; // Keep the remaining Runs queued for a later pass.
                }

                // An item too large for any batch on its own is rejected with a fixed reason; this
                // is reached only while the batch is still empty.
                if (bodyBytes > sampling.MaximumBatchPayloadBytes)
                {
                    outbox.TryMarkRejected(
                        item,
                        "policy_payload_limit",
                        DateTimeOffset.UtcNow);
                    continue;
                }

                batchPayloadBytes += bodyBytes;
                // Every item carries the policy version and sample rate of this pass's sampling
                // decision, plus whether it is a staging fixture.
                batch.Add(new RunTelemetryBatchUploadItem(
                    item,
                    sampling.PolicyVersion,
                    sampling.SamplePermille,
                    TelemetryStagingE2E.IsRunFixture(item)));
            }

            // Every pending item was rejected above, so there is nothing to send.
            if (batch.Count == 0)
            {
                ResetRetry();
                return;
            }

            // Decided before sending; true only in a deferred session for a batch of exactly two
            // QA fixtures.
            bool delayStagingQaResult = ShouldDelayStagingQaBatchResult(batch);
            if (delayStagingQaResult)
            {
                Debug.Log(
                    $"Staging Run telemetry E2E batch started: items={batch.Count}.");
            }

            // Network failures, HTTP errors and cancellation all come back as statuses rather than
            // exceptions.
            RunTelemetryBatchUploadResult result = await _transport.UploadBatchAsync(
                batch,
                credential,
                cancellationToken);

            // Only an accepted result is delayed. Cancellation during the delay throws and leaves
            // every item pending.
            if (delayStagingQaResult && result.Status == RunTelemetryUploadStatus.Accepted)
            {
                Debug.Log(
                    "Staging Run telemetry E2E response received; delaying apply for timeout QA.");
                await UniTask.Delay(
                    StagingQaBatchResultApplicationDelay,
                    DelayType.Realtime,
                    PlayerLoopTiming.Update,
                    cancellationToken);
            }

            if (result.Status == RunTelemetryUploadStatus.Accepted)
            {
                // An item whose outcome could not be written, or that the server marked temporary
                // or unknown, makes the whole batch schedule a retry; items already marked stay
                // marked.
                bool batchHadTemporaryFailure = false;
                foreach (RunTelemetryBatchItemResult itemResult in result.ItemResults)
                {
                    bool applied;
                    switch (itemResult.Status)
                    {
                        case RunTelemetryUploadStatus.Accepted:
                            // A failed outbox write leaves the item pending, and it is retried
                            // like a temporary failure.
                            applied = outbox.TryMarkSent(itemResult.Item, DateTimeOffset.UtcNow);
                            if (!applied) batchHadTemporaryFailure = true;
                            break;
                        case RunTelemetryUploadStatus.PermanentlyRejected:
                            // Server error codes are kept only if they pass
                            // NormalizeRejectionError.
                            applied = outbox.TryMarkRejected(
                                itemResult.Item,
                                NormalizeRejectionError(itemResult.Error),
                                DateTimeOffset.UtcNow);
                            if (!applied) batchHadTemporaryFailure = true;
                            break;
                        case RunTelemetryUploadStatus.TemporaryFailure:
                            batchHadTemporaryFailure = true;
                            break;
                        default:
                            batchHadTemporaryFailure = true;
                            break;
                    }
                }

                if (batchHadTemporaryFailure)
                    ScheduleTemporaryRetry();
                else
                    ResetRetry();
            }
            else
            {
                switch (result.Status)
                {
                    // Cancelled leaves retry state unchanged; the consent change or destroy that
                    // caused it resets or ends the loop itself.
                    case RunTelemetryUploadStatus.Cancelled:
                        break;
                    case RunTelemetryUploadStatus.CredentialRejected:
                        // A rejected credential is deleted so that the next pass's
                        // EnsureForSendingAsync obtains another one; the batch is then retried
                        // with backoff.
                        SteamInstallationCredentialProvider.TryDeleteLocalCredential();
                        ScheduleTemporaryRetry();
                        break;
                    case RunTelemetryUploadStatus.RateLimited:
                        // Retry-After only lengthens the delay; a value below the current stage is
                        // ignored.
                        ScheduleTemporaryRetry(result.RetryAfter);
                        break;
                    case RunTelemetryUploadStatus.ConfigurationFailure:
                    case RunTelemetryUploadStatus.TemporaryFailure:
                    case RunTelemetryUploadStatus.InvalidResponse:
                        // These are retried with the normal backoff; no batch-level status drops
                        // the items.
                        ScheduleTemporaryRetry();
                        break;
                    default:
                        ScheduleTemporaryRetry();
                        break;
                }
            }

            // Called after every pass that reached the upload, whatever its outcome; the early
            // returns above skip it.
            ErrorTelemetryUploader.RequestAfterRunUpload();

            // Once a batch was fully applied, the Runs that did not fit into it are
            // queued for a follow-up pass.
            if (result.Status == RunTelemetryUploadStatus.Accepted &&
                !result.ItemResults.ExistsTemporaryFailure() &&
                pending.Count > batch.Count)
            {
                // During a flush the follow-up runs at once in the same loop; otherwise the loop
                // ends and a poll tick or focus picks it up after PollInterval. Example: 12
                // pending and an applied batch of 8 leave 4 for the next pass.
                _nextAttemptAtUtc = _flushBeforeApplicationQuit
                    ? default
                    : DateTimeOffset.UtcNow.Add(PollInterval);
                _rerunRequested = true;
            }
        }

        async UniTaskVoid RunPollLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // A realtime delay keeps counting while Time.timeScale is zero.
                    await UniTask.Delay(
                        PollInterval,
                        DelayType.Realtime,
                        PlayerLoopTiming.Update,
                        cancellationToken);
                    // Each tick requests a pass only when there is a reason to, and
                    // ScheduleProcessing still applies the backoff.
                    TryScheduleTimedWake();
                }
            }
            catch (OperationCanceledException)
            {
                // The component was destroyed during shutdown.
            }
        }

        void TryScheduleTimedWake()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTime currentUtcDate = now.UtcDateTime.Date;
            // Compared at UTC day granularity: the first tick after UTC midnight sees true once
            // and stores the new date.
            bool newUtcDay = currentUtcDate > _lastUploadWakeDateUtc;
            if (newUtcDay)
                _lastUploadWakeDateUtc = currentUtcDate;

            // A new day wakes processing even without a request, so queued Runs get another
            // attempt each UTC day while the game runs.
            if (newUtcDay ||
                _rerunRequested ||
                (_completedRecoveryScanPending &&
                 now >= _completedRecoveryScanAtUtc))
            {
                ScheduleProcessing();
            }
        }

        void ScheduleTemporaryRetry(TimeSpan? serverDelay = null)
        {
            // The stage uses the count before it is incremented. The first failure gives index 0
            // (30 s); the fourth gives min(3, 2) = 2 (10 min).
            int stage = Math.Min(
                _consecutiveTemporaryFailures,
                RetryDelays.Length - 1);
            TimeSpan delay = RetryDelays[stage];
            // Example: a 2 min stage and a 429 with Retry-After 300 give 5 min; a Retry-After of
            // 60 keeps 2 min.
            if (serverDelay.HasValue && serverDelay.Value > delay)
                delay = serverDelay.Value;

            // Only device-derived retry state is jittered. The upload body, sampling
            // selection, and payload bytes remain exactly as already decided.
            if (InstallationIdentityProvider.TryGetInstallationId(out string installationId))
            {
                // Seeded with the same pre-increment count, so an installation gets the same skew
                // for the same retry number every time. Without an ID no skew is added.
                delay += RunTelemetryRetrySchedule.GetJitter(
                    installationId,
                    _consecutiveTemporaryFailures,
                    MaximumRetryJitter);
            }

            // Setting _rerunRequested makes a poll tick try again after the delay, even if no new
            // Run is queued.
            _consecutiveTemporaryFailures++;
            _nextAttemptAtUtc = DateTimeOffset.UtcNow.Add(delay);
            _rerunRequested = true;
        }

        void ResetRetry()
        {
            // Called when a pass ends without a retryable problem. The next request starts
            // immediately, and backoff starts again at 30 s.
            _consecutiveTemporaryFailures = 0;
            _nextAttemptAtUtc = default;
        }

        bool ShouldDelayStagingQaBatchResult(
            System.Collections.Generic.IReadOnlyList<RunTelemetryBatchUploadItem> batch)
        {
            // _delayStagingQaBatchResultApplication is true only in sessions that started
            // deferred.
            if (!_delayStagingQaBatchResultApplication ||
                batch == null ||
                batch.Count != 2)
            {
                return false;
            }

            foreach (RunTelemetryBatchUploadItem item in batch)
            {
                if (!item.QaFixture)
                    return false;
            }

            return true;
        }

        static string NormalizeRejectionError(string error)
        {
            // Same rule as the transport's error check: 1 to 64 characters, each a–z, 0–9 or
            // underscore. Example: "abc_1" is kept, while "Abc-1" or a 65-character code becomes
            // "permanent_rejection".
            if (string.IsNullOrWhiteSpace(error) || error.Length > 64)
                return "permanent_rejection";

            foreach (char character in error)
            {
                bool allowed = (character >= 'a' && character <= 'z') ||
                               (character >= '0' && character <= '9') ||
                               character == '_';
                if (!allowed)
                    return "permanent_rejection";
            }

            return error;
        }

    }
}
