/*
 * Captures Unity error, assert and exception logs, plus explicitly reported failures, into a
 * bounded process-wide queue that a hidden host component drains into a persistent outbox. Capture
 * begins right after assemblies load: it wraps the Unity log handler and subscribes to threaded
 * log messages. The host is created later, once telemetry is enabled, and consent changes then
 * switch uploading on or off. Enqueue, TryDequeue, reset and sealing share one lock, so the queue
 * count, collector and launch id stay consistent. The isolated-process methods let fault tests
 * flush, read and seal the captured evidence.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using R3;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Environment = System.Environment;
using Thread = System.Threading.Thread;
using Utility.SaveData;

namespace Telemetry
{
    public static class ErrorTelemetryRuntime
    {
        /// <summary>
        /// Upper bound on queued entries. Past it, Enqueue counts a drop instead of queuing, so a
        /// log storm on any thread cannot grow memory without limit.
        /// </summary>
        private const int MaximumQueuedCallbacks = 4096;

        /// <summary>
        /// Guards enqueue, dequeue, reset and sealing together, so _queuedCount matches the queue
        /// and a reset cannot interleave with a capture tied to the old collector.
        /// </summary>
        private static readonly object CAPTURE_GATE = new object();
        private static readonly ConcurrentQueue<CapturedLog> CapturedLogs = new ConcurrentQueue<CapturedLog>();
        /// <summary>
        /// The clock, launch id and collector are replaced together in ResetCapture. Each queued
        /// entry also carries the collector and launch id it was captured under.
        /// </summary>
        private static Stopwatch _clock = Stopwatch.StartNew();
        private static string _launchId = Guid.NewGuid().ToString("D");
        private static ErrorDiagnosticCollector _collector = new ErrorDiagnosticCollector(_launchId);
        /// <summary>
        /// Once SealIsolatedCapture sets this flag, Enqueue and EnsureCaptureStarted return early.
        /// Nothing in this class clears it.
        /// </summary>
        private static volatile bool _captureClosed;
        internal static ErrorDiagnosticCollector Collector => _collector;
        internal static string LaunchId => _launchId;
        private static ErrorDiagnosticPublisher _publisher;
        internal static ErrorDiagnosticPublisher Publisher => _publisher;
        private static ErrorDiagnosticLogHandler _logHandler;
        private static IDisposable _consentSubscription;
        private static ErrorTelemetryRuntimeHost _host;
        private static bool _initialized;
        private static bool _subscribed;
        /// <summary>
        /// Mirrors the queue length and is read without the lock by HasQueuedLogs. Enqueue
        /// increments it before the cap check and rolls it back on overflow or failure.
        /// </summary>
        private static int _queuedCount;
        private static int _mainThreadId;
        /// <summary>
        /// Counted per thread, so the host suppressing its own logging while it drains does not
        /// stop capture on other threads. Nested suppressions stack.
        /// </summary>
        [ThreadStatic] private static int _suppressCapture;
        internal static bool HasQueuedLogs => Volatile.Read(ref _queuedCount) != 0;
        internal static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _mainThreadId;

        /// <summary>
        /// Runs at subsystem registration, the earliest load stage. It drops the consent
        /// subscription, host and captured state left from an earlier run, and clears _initialized
        /// so InitializeCore can run again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            _consentSubscription?.Dispose();
            _consentSubscription = null;
            StopHost();
            ResetCapture();
            _initialized = false;
        }

        /// <summary>
        /// Allowed only when fault injection is ready and no live non-isolated host exists. It
        /// discards queued captures, then restarts capture with a fresh collector and launch id.
        /// </summary>
        internal static void ResetPendingPersistenceFailuresForTests()
        {
            TelemetryDiagnosticSession.RequireFaultInjectionReady("EditMode");
            if (_host && !_host.IsIsolated)
                throw new InvalidOperationException(
                    "A live normal telemetry host cannot be reset by a fault test.");
            ResetCapture();
            EnsureCaptureStarted();
        }

        /// <summary>
        /// Throws if there is still no isolated host after InitializeCore and one start attempt,
        /// for example when the client context or outbox path cannot be resolved.
        /// </summary>
        internal static void InitializeForIsolatedDiagnostics()
        {
            ApplicationStorageContext.RequireIsolatedFaultProcess();
            InitializeCore();
            if (!_host) TryStartHost();
            if (!_host || !_host.IsIsolated)
                throw new InvalidOperationException("Isolated telemetry persistence did not initialize.");
        }

        /// <summary>
        /// Sends the message through the same Enqueue path as real failures and drains it to the
        /// outbox. It returns the first evidence record whose message matches exactly, and throws
        /// if none does.
        /// </summary>
        internal static DiagnosticEventEvidence PersistIsolationProbe(string message)
        {
            ApplicationStorageContext.RequireIsolatedFaultProcess();
            if (!_host || !_host.IsIsolated)
                throw new InvalidOperationException("No isolated telemetry host.");
            CaptureObservedFailure(message, null, default);
            FlushIsolatedDiagnostics();
            var evidence = ReadIsolatedEvidence();
            foreach (var item in evidence) if (item.message == message) return item;
            throw new IOException("The diagnostic probe did not persist through the real capture pipeline.");
        }

        internal static void SealIsolatedCapture()
        {
            ApplicationStorageContext.RequireIsolatedFaultProcess();
            // Setting the flag under the gate lets an Enqueue already holding the lock finish
            // first, while every later call sees the seal.
            lock (CAPTURE_GATE) _captureClosed = true;
        }

        internal static void FlushIsolatedDiagnostics()
        {
            if (!_host || !_host.IsIsolated) return;
            // Each drain takes at most 256 entries, so 32 attempts cover 8192 entries, twice the
            // 4096 cap, unless other threads keep adding. Anything still queued raises an
            // IOException.
            for (var attempt = 0; HasQueuedLogs && attempt < 32; attempt++)
                _host.DrainCapturedLogs();
            if (HasQueuedLogs)
                throw new IOException("The isolated capture queue did not finish draining.");
        }

        internal static DiagnosticEventEvidence[] ReadIsolatedEvidence()
        {
            if (!_host || !_host.IsIsolated) return Array.Empty<DiagnosticEventEvidence>();
            return _host.ReadEvidence();
        }

        internal static void StopIsolatedDiagnostics()
        {
            if (!_host || !_host.IsIsolated) return;
            _consentSubscription?.Dispose();
            _consentSubscription = null;
            StopHost();
            ResetCapture();
        }

        /// <summary>
        /// Undoes EnsureCaptureStarted and begins a new launch. It unhooks the callback, disposes
        /// the publisher and releases every queued diagnostic back to its own collector. Only then
        /// does it stop the old collector and build a new clock, launch id and collector.
        /// </summary>
        private static void ResetCapture()
        {
            lock (CAPTURE_GATE)
            {
                Application.logMessageReceivedThreaded -= OnLogMessageReceivedThreaded;
                _subscribed = false;
                // The wrapped handler is restored only while ours is still installed, so a handler
                // installed over it later is not removed.
                if (_logHandler != null && ReferenceEquals(Debug.unityLogger.logHandler, _logHandler))
                    Debug.unityLogger.logHandler = _logHandler.Inner;
                _logHandler = null;
                ErrorDiagnostics.ResetExceptions();
                _publisher?.Dispose();
                _publisher = null;
                while (CapturedLogs.TryDequeue(out var captured)) captured.Collector.Release(captured.Diagnostic);
                Interlocked.Exchange(ref _queuedCount, 0);
                _collector.Stop();
                _clock = Stopwatch.StartNew();
                _launchId = Guid.NewGuid().ToString("D");
                _collector = new ErrorDiagnosticCollector(_launchId);
                // The resetting thread counts as the main thread until EnsureCaptureStarted
                // records the thread again.
                _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

        /// <summary>
        /// AfterAssembliesLoaded runs before BeforeSceneLoad, so logs are queued before any host
        /// exists and wait there until a host drains them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void BeginEarlyCapture()
        {
            EnsureCaptureStarted();
        }

        /// <summary>
        /// Safe to call repeatedly: _logHandler, _subscribed and _publisher each keep their hook
        /// from being installed twice. A publisher constructor failure is swallowed and leaves
        /// _publisher null, so a later call retries it.
        /// </summary>
        internal static void EnsureCaptureStarted()
        {
            if (_captureClosed || !ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (_logHandler == null)
            {
                // Wraps whatever handler is current; ResetCapture restores it through Inner.
                _logHandler = new ErrorDiagnosticLogHandler(Debug.unityLogger.logHandler);
                Debug.unityLogger.logHandler = _logHandler;
            }

            if (!_subscribed)
            {
                Application.logMessageReceivedThreaded += OnLogMessageReceivedThreaded;
                _subscribed = true;
            }

            if (_publisher == null)
            {
                try { _publisher = new ErrorDiagnosticPublisher(0, _collector, _clock, _launchId); }
                catch { }
            }
        }

        /// <summary>
        /// Only on the main thread, with a publisher present, is the token forwarded to the
        /// publisher. Otherwise the collector is marked with the elapsed milliseconds and the
        /// token's domain, stage and id.
        /// </summary>
        internal static void ObserveOperation(DiagnosticOperationToken operation)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            if (IsMainThread && _publisher != null) _publisher.ObserveOperation(operation);
            else _collector.Mark(_clock.ElapsedMilliseconds, operation.domain, operation.stage, operation.id);
        }

        public static void CapturePersistenceFailure(string operation, Exception exception)
        {
            CapturePersistenceFailure(operation, exception, ErrorDiagnostics.Current);
        }

        /// <summary>
        /// Blank operation names and null exceptions are ignored. A failure while building the
        /// message or queuing it is counted as a drop, so reporting a persistence failure never
        /// throws into the caller.
        /// </summary>
        internal static void CapturePersistenceFailure(
            string operation, Exception exception, DiagnosticOperationToken diagnostic)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled
                || string.IsNullOrWhiteSpace(operation)
                || exception == null) return;
            try
            {
                Enqueue(
                    "Error",
                    $"Persistence failure during {operation}. Type={exception.GetType().FullName}, " +
                    $"Reason={exception.Message}",
                    exception.ToString(), DateTimeOffset.UtcNow,
                    ErrorDiagnostics.ResolveException(exception, diagnostic),
                    DiagnosticExceptionCodes.From(exception));
            }
            catch
            {
                _collector.CountDropped();
            }
        }

        internal static void CaptureStagingE2EError()
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            Enqueue(
                "Error",
                "Explicit staging Error Telemetry E2E capture.",
                string.Empty, DateTimeOffset.UtcNow, default, default);
        }

        /// <summary>
        /// Record kind 1 marks an outcome, so Enqueue queues it without remembering it as a
        /// failure.
        /// </summary>
        internal static void CaptureOutcome(DiagnosticOperationToken operation)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            Enqueue(
                "Error",
                "Diagnostic operation outcome.",
                string.Empty,
                DateTimeOffset.UtcNow, operation, default, 1);
        }

        internal static void CaptureObservedFailure(
            string productMessage, Exception exception, DiagnosticOperationToken operation)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled) return;
            try
            {
                Enqueue(
                    "Error", productMessage, exception?.ToString() ?? string.Empty,
                    DateTimeOffset.UtcNow, ErrorDiagnostics.ResolveException(exception, operation),
                    DiagnosticExceptionCodes.From(exception));
            }
            catch
            {
                _collector.CountDropped();
            }
        }

        /// <summary>
        /// Warnings and plain logs map to null and are ignored. Messages on a suppressed thread are
        /// skipped, so the host's own logging while draining is not captured again.
        /// </summary>
        private static void OnLogMessageReceivedThreaded(
            string condition, string stackTrace, LogType logType)
        {
            if (!ErrorTelemetryPolicy.PublicCaptureEnabled || _suppressCapture != 0) return;
            var level = logType switch
            {
                LogType.Error => "Error",
                LogType.Assert => "Assert",
                LogType.Exception => "Exception",
                _ => null
            };
            if (level == null) return;
            Enqueue(level, condition, stackTrace, DateTimeOffset.UtcNow, ErrorDiagnostics.Current,
                ErrorDiagnostics.Causes);
        }

        /// <summary>
        /// With 4096 entries queued, the 4097th increment gives 4097 &gt; 4096; it is undone and
        /// counted as dropped. The diagnostic captured from the collector is released if queuing
        /// throws. Only record kind 0 is remembered as a failure for the operation.
        /// </summary>
        internal static void Enqueue(
            string logType, string message, string stackTrace, DateTimeOffset occurredAtUtc,
            DiagnosticOperationToken operation = default, DiagnosticExceptionCodes causes = default,
            int recordKind = 0)
        {
            lock (CAPTURE_GATE)
            {
                if (_captureClosed || !ErrorTelemetryPolicy.PublicCaptureEnabled) return;
                if (Interlocked.Increment(ref _queuedCount) > MaximumQueuedCallbacks)
                {
                    Interlocked.Decrement(ref _queuedCount);
                    _collector.CountDropped();
                    return;
                }
                var diagnostic = _collector.Capture(_clock.ElapsedMilliseconds, operation);
                try
                {
                    CapturedLogs.Enqueue(new CapturedLog(
                        logType, message ?? string.Empty, stackTrace ?? string.Empty,
                        occurredAtUtc, diagnostic, causes, recordKind, _collector, _launchId));
                    if (recordKind == 0)
                        _collector.RememberFailure(operation);
                }
                catch
                {
                    Interlocked.Decrement(ref _queuedCount);
                    _collector.Release(diagnostic);
                    _collector.CountDropped();
                }
            }
        }

        /// <summary>
        /// Decrements under the same lock as Enqueue, so the count and the queue never disagree.
        /// </summary>
        internal static bool TryDequeue(out CapturedLog captured)
        {
            lock (CAPTURE_GATE)
            {
                if (!CapturedLogs.TryDequeue(out captured)) return false;
                Interlocked.Decrement(ref _queuedCount);
                return true;
            }
        }

        /// <summary>
        /// Calls must come in pairs on the same thread; DrainCapturedLogs pairs them in
        /// try/finally.
        /// </summary>
        internal static void SuppressOwnLogging(bool suppress)
        {
            _suppressCapture += suppress ? 1 : -1;
        }

        /// <summary>
        /// Before scene load, initialization proceeds only if the environment provider is already
        /// resolved. Otherwise InitializeAfterSteamLaunch is the later entry point.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            if (!BaseSystem.BuildDefinition.IsTelemetryEnabled()) return;
            if (!SteamBranchTelemetryEnvironmentProvider.IsResolved) return;
            InitializeCore();
        }

        internal static void InitializeAfterSteamLaunch()
        {
            if (!BaseSystem.BuildDefinition.IsTelemetryEnabled()) return;
            InitializeCore();
        }

        /// <summary>
        /// _initialized makes this run once until Reset. Any previous consent subscription is
        /// replaced, then the current snapshot, or default when none exists, is applied at once.
        /// </summary>
        private static void InitializeCore()
        {
            if (_initialized || !BaseSystem.BuildDefinition.IsTelemetryEnabled()) return;
            _initialized = true;
            EnsureCaptureStarted();
            _consentSubscription?.Dispose();
            _consentSubscription = TelemetryConsentProvider.Changed.Subscribe(ApplyConsent);
            ApplyConsent(TelemetryConsentProvider.TryGet(out var snapshot) ? snapshot : default);
        }

        /// <summary>
        /// When policy forbids capture, the host is torn down. Otherwise a missing host is created,
        /// and sending is enabled only when a consent decision exists and it is positive.
        /// </summary>
        private static void ApplyConsent(TelemetryConsentSnapshot snapshot)
        {
            if (!ErrorTelemetryPolicy.CanCapture(Application.isEditor, Debug.isDebugBuild))
            {
                StopHost();
                return;
            }

            if (!_host && !TryStartHost()) return;
            _host.SetSendingEnabled(snapshot.HasDecision && snapshot.IsEnabled);
        }

        /// <summary>
        /// Returns false, creating no host, when the client context or outbox path cannot be
        /// resolved. The outbox lives in an "ErrorOutboxV2" folder beside the resolved outbox
        /// directory. The sanitizer receives the user profile and Unity and storage data paths.
        /// </summary>
        private static bool TryStartHost()
        {
            if (!TelemetryClientContextProvider.TryInitialize(out var context)) return false;
            if (!SteamBranchTelemetryEnvironmentProvider.TryGetErrorTelemetryOutboxDirectoryPath(
                    out var outboxDirectory)) return false;
            try
            {
                var root = Path.GetDirectoryName(outboxDirectory) ?? string.Empty;
                var outbox = new ErrorTelemetryOutbox(ApplicationStorageContext.PersistentDataRoot,
                    Path.Combine(root, "ErrorOutboxV2"),
                    context.BuildVariant,
                    200,
                    5242880L,
                    2,
                    false);
                var sanitizer = new ErrorTelemetrySanitizer(new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Application.persistentDataPath,
                    ApplicationStorageContext.PersistentDataRoot,
                    Application.dataPath
                });
                // Hidden and never saved. DontDestroyOnLoad is applied only in play mode, where it
                // keeps the host alive across scene loads.
                var hostObject = new GameObject("[ErrorTelemetryRuntime]") { hideFlags = HideFlags.HideAndDontSave };
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(hostObject);
                _host = hostObject.AddComponent<ErrorTelemetryRuntimeHost>();
                _host.Initialize(context, outbox, sanitizer);
                return true;
            }
            catch (Exception exception)
            {
                // Tears down a partly built host. In isolated storage the failure is rethrown so a
                // fault test sees it instead of a silent false.
                StopHost();
                if (Utility.SaveData.ApplicationStorageContext.IsIsolated)
                    throw new InvalidOperationException("Isolated host creation failed.", exception);
                return false;
            }
        }

        private static void StopHost()
        {
            if (!_host) return;
            _host.Shutdown();
            // Destroy is deferred and meant for play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(_host.gameObject);
            else UnityEngine.Object.DestroyImmediate(_host.gameObject);
            _host = null;
        }

        /// <summary>
        /// A queued entry that keeps the collector and launch id it was captured under, so its
        /// diagnostic is released back to that same collector.
        /// </summary>
        internal readonly struct CapturedLog
        {
            internal readonly string LogType;
            internal readonly string Message;
            internal readonly string StackTrace;
            internal readonly DateTimeOffset OccurredAtUtc;
            internal readonly DiagnosticCapture Diagnostic;
            internal readonly DiagnosticExceptionCodes Causes;
            internal readonly int RecordKind;
            internal readonly ErrorDiagnosticCollector Collector;
            internal readonly string LaunchId;

            internal CapturedLog(
                string logType, string message, string stackTrace, DateTimeOffset occurredAtUtc,
                DiagnosticCapture diagnostic, DiagnosticExceptionCodes causes, int recordKind,
                ErrorDiagnosticCollector collector, string launchId)
            {
                LogType = logType;
                Message = message;
                StackTrace = stackTrace;
                OccurredAtUtc = occurredAtUtc;
                Diagnostic = diagnostic;
                Causes = causes;
                RecordKind = recordKind;
                Collector = collector;
                LaunchId = launchId;
            }
        }
    }
}
