/*
 * Unity component that owns the outbox, sanitizer and optional uploader fed by the runtime's
 * capture queue. Each Update ticks the publisher and drains up to 256 queued captures, merging
 * those the outbox says can be aggregated before recording them. An uploader is added only when
 * sending is enabled outside isolated storage, capture is enabled and the build is supported. An
 * isolated host can instead read back its persisted pending events as evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Utility.SaveData;

namespace Telemetry
{
    [DisallowMultipleComponent]
    internal sealed partial class ErrorTelemetryRuntimeHost : MonoBehaviour
    {
        /// <summary>
        /// Caps the work done per drain call, so a large backlog is spread across frames.
        /// </summary>
        private const int MaximumDrainPerFrame = 256;

        private TelemetryClientContext _context;
        private ErrorTelemetryOutbox _outbox;
        private ErrorTelemetrySanitizer _sanitizer;
        private ErrorTelemetryUploader _uploader;
        private string _unityVersion;
        private bool _isShutDown;
        private IErrorTelemetryTransport _isolatedTransport;
        /// <summary>
        /// Becomes true only when Initialize runs under isolated storage and the factory returns a
        /// local-only transport.
        /// </summary>
        internal bool IsIsolated => _isolatedTransport is LocalOnlyErrorTelemetryTransport;

        internal void Initialize(
            TelemetryClientContext context,
            ErrorTelemetryOutbox outbox,
            ErrorTelemetrySanitizer sanitizer)
        {
            _context = context;
            if (ApplicationStorageContext.IsIsolated)
                _isolatedTransport = ErrorTelemetryTransportFactory.Create(null);
            _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
            _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));
            _unityVersion = Application.unityVersion;
            // Reinstalls capture hooks in case a reset cleared them before this host existed.
            ErrorTelemetryRuntime.EnsureCaptureStarted();
            ErrorTelemetryRuntime.Publisher?.SetSteamBuildId(context.SteamBuildId);
        }

        /// <summary>
        /// Disabling, or running in isolated storage, always stops the uploader. StartUploader
        /// ignores the call when one already exists.
        /// </summary>
        internal void SetSendingEnabled(bool isEnabled)
        {
            if (isEnabled && !ApplicationStorageContext.IsIsolated)
                StartUploader();
            else
                StopUploader();
        }

        internal void Shutdown()
        {
            if (_isShutDown) return;
            _isShutDown = true;
            StopUploader();
        }

        private void StartUploader()
        {
            if (_uploader || ApplicationStorageContext.IsIsolated
                || !ErrorTelemetryPolicy.PublicCaptureEnabled
                || !SteamInstallationCredentialProvider.IsSupportedBuild) return;
            var uploader = gameObject.AddComponent<ErrorTelemetryUploader>();
            // A failed initialization destroys the component and leaves _uploader null, so a later
            // enable tries again.
            if (!uploader.Initialize(_context, _outbox))
            {
                Destroy(uploader);
                return;
            }

            _uploader = uploader;
        }

        private void StopUploader()
        {
            if (!_uploader) return;
            var uploader = _uploader;
            // The field is cleared before Shutdown, so a call made during shutdown sees no
            // uploader.
            _uploader = null;
            uploader.Shutdown();
            Destroy(uploader);
        }

        private void Update()
        {
            // Publisher errors are swallowed so draining still runs this frame.
            try { ErrorTelemetryRuntime.Publisher?.Tick(); } catch { }
            DrainCapturedLogs();
        }

        internal void EnqueueExplicitCapture(string message, string stackTrace, DateTimeOffset occurredAtUtc)
        {
            ErrorTelemetryRuntime.Enqueue(
                "Error", message, stackTrace, occurredAtUtc);
        }

        /// <summary>
        /// Suppresses this thread's own log capture, so logs raised while recording are not queued
        /// again. Each dequeued diagnostic is released in finally, whether or not conversion
        /// succeeds.
        /// </summary>
        internal void DrainCapturedLogs()
        {
            if (_isShutDown || _outbox == null || !ErrorTelemetryRuntime.HasQueuedLogs) return;
            ErrorTelemetryRuntime.SuppressOwnLogging(true);
            try
            {
                var pending = new List<ErrorTelemetryEventV2>();
                for (var remaining = MaximumDrainPerFrame;
                     remaining > 0 && ErrorTelemetryRuntime.TryDequeue(out var captured);
                     remaining--)
                    try
                    {
                        var error = CreateEvent(captured);
                        // Aggregation happens only within this batch, using a linear search; a
                        // merged entry is never written on its own.
                        var existing = pending.Find(candidate =>
                            ErrorTelemetryOutbox.CanAggregate(candidate, error));
                        if (existing == null)
                        {
                            pending.Add(error);
                            continue;
                        }

                        // The occurrence count saturates at int.MaxValue instead of overflowing.
                        existing.occurrenceCount = existing.occurrenceCount == int.MaxValue
                            ? int.MaxValue : existing.occurrenceCount + 1;
                        existing.context.firstSequence = Math.Min(
                            existing.context.firstSequence, error.context.firstSequence);
                        existing.context.lastSequence = Math.Max(
                            existing.context.lastSequence, error.context.lastSequence);
                        // Timestamps are compared as ordinal strings. An earlier first time also
                        // replaces occurredAtUtc.
                        if (StringComparer.Ordinal.Compare(
                                error.firstOccurredAtUtc, existing.firstOccurredAtUtc) < 0)
                            existing.occurredAtUtc = existing.firstOccurredAtUtc = error.firstOccurredAtUtc;
                        if (StringComparer.Ordinal.Compare(
                                error.lastOccurredAtUtc, existing.lastOccurredAtUtc) > 0)
                            existing.lastOccurredAtUtc = error.lastOccurredAtUtc;
                    }
                    catch
                    {
                        ErrorTelemetryRuntime.Collector.CountDropped();
                    }
                    finally
                    {
                        captured.Collector.Release(captured.Diagnostic);
                    }

                // Each batched event is written once, and the outbox refusing it counts as one
                // drop.
                foreach (var error in pending)
                    if (!_outbox.TryRecord(error))
                        ErrorTelemetryRuntime.Collector.CountDropped();
            }
            catch
            {
                // A failure outside the per-entry handling counts as a single drop, however many
                // entries were lost.
                ErrorTelemetryRuntime.Collector.CountDropped();
            }
            finally
            {
                ErrorTelemetryRuntime.SuppressOwnLogging(false);
            }
        }

        /// <summary>
        /// Reads every *.error.json file under Pending and fails on the first invalid file instead
        /// of skipping it. The hash covers the raw file bytes.
        /// </summary>
        internal DiagnosticEventEvidence[] ReadEvidence()
        {
            if (!IsIsolated) throw new InvalidOperationException(
                "Evidence can only be read from an isolated host.");
            var directory = Path.Combine(
                _outbox.OutboxDirectory, "Pending");
            var evidence = new List<DiagnosticEventEvidence>();
            if (!Directory.Exists(directory)) return evidence.ToArray();
            foreach (var path in Directory.EnumerateFiles(
                         directory, "*.error.json"))
            {
                var bytes = File.ReadAllBytes(path);
                if (ErrorTelemetryCodec.TryDeserializeEvent(bytes,
                        _context.BuildVariant, DateTimeOffset.UtcNow,
                        out var error, out var reason) != ErrorTelemetryReadStatus.Valid)
                    throw new InvalidDataException("Invalid isolated diagnostic: " + reason);
                evidence.Add(new DiagnosticEventEvidence
                {
                    path = path,
                    errorId = error.errorId,
                    sha256 = ApplicationStorageSession.Hash(bytes),
                    message = error.message
                });
            }
            return evidence.ToArray();
        }

        private void OnApplicationPause(bool paused)
        {
            try { ErrorTelemetryRuntime.Publisher?.SetPause(paused); } catch { }
        }

        private void OnApplicationQuit()
        {
            // A final drain moves queued entries to the outbox before the publisher is disposed.
            DrainCapturedLogs();
            ErrorTelemetryRuntime.Publisher?.Dispose();
        }

        private void OnDestroy()
        {
            Shutdown();
        }
    }
}
