/*
 * Connects run history to the telemetry stores. At run start it stores the client context in a
 * sidecar; when a run finishes, or when completed runs are rescanned, it builds an analytics
 * payload and places it in the outbox. Every entry point stops early when no upload configuration
 * resolves, and each one catches exceptions and logs only the exception type name. TryQueueSource
 * holds the shared steps: skip runs already in the outbox, choose or rebuild the context, finalize
 * the sidecar for schema 4 sources, check eligibility, project the payload, enqueue it and then
 * drop the sidecar. The stores are created fresh on each call from the persistent data root and
 * the resolved telemetry directory.
 */
using System;
using System.IO;
using UnityEngine;
using Utility.SaveData;

namespace Telemetry
{
    internal static class RunTelemetryCoordinator
    {
        /// <summary>
        /// Captures only when the client context initializes, the Steam guard reports initialized,
        /// an upload configuration exists and the context is eligible; otherwise it returns
        /// quietly. The boolean result of the capture is ignored.
        /// </summary>
        internal static void TryCaptureRunStart(string runId)
        {
            try
            {
                if (!TelemetryClientContextProvider.TryInitialize(
                        out TelemetryClientContext context))
                {
                    return;
                }
                if (!BaseSystem.SteamLaunchGuard.IsSteamInitialized ||
                    !SteamBranchTelemetryEnvironmentProvider.TryGetUploadConfiguration(
                        out _) ||
                    !IsUploadEligibleContext(context))
                {
                    return;
                }
                CreateContextStore().TryCapture(
                    runId,
                    context,
                    DateTimeOffset.UtcNow);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "Run telemetry context capture failed: " +
                    exception.GetType().Name);
            }
        }

        /// <summary>
        /// Loads the completed run file named by the receipt and queues it only if it is the same
        /// run with the same file hash that the receipt recorded.
        /// </summary>
        internal static void TryQueueFinalizedRun(
            RunHistory.RunFinalizeReceipt receipt,
            bool recovered)
        {
            try
            {
                if (!SteamBranchTelemetryEnvironmentProvider
                        .TryGetUploadConfiguration(out _))
                {
                    return;
                }
                string fileName = Path.GetFileName(receipt.CompletedFileName);
                // The receipt must give a bare file name. A value with any directory part, such as
                // ..\x.json, differs from its GetFileName result and is refused, so the read stays
                // inside Completed.
                if (string.IsNullOrWhiteSpace(fileName) ||
                    !string.Equals(
                        fileName,
                        receipt.CompletedFileName,
                        StringComparison.Ordinal))
                {
                    return;
                }
                string path = Path.Combine(
                    ResolveRunHistoryDirectory(),
                    "Completed",
                    fileName);
                RunHistory.RunHistoryFileReadResult<RunHistory.RunRecordV1> source =
                    RunHistory.RunHistoryJsonCodec.ReadRun(path);
                // Run ids are compared ignoring case, while the hash must match exactly, so a file
                // changed after the receipt was made is not queued.
                if (source.Status != RunHistory.RunHistoryFileReadStatus.ValidSupported ||
                    !string.Equals(
                        source.Value.runId,
                        receipt.RunId,
                        StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(
                        source.FileSha256,
                        receipt.CompletedSha256,
                        StringComparison.Ordinal))
                {
                    return;
                }
                TryQueueSource(source, recovered);
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "Finalized Run telemetry enqueue failed: " +
                    exception.GetType().Name);
            }
        }

        /// <summary>
        /// Returns true whenever the scan itself finished, even if nothing was queued. Each
        /// supported file goes through TryQueueSource as recovered.
        /// </summary>
        internal static bool TryQueueEligibleCompletedRuns()
        {
            try
            {
                if (!SteamBranchTelemetryEnvironmentProvider
                        .TryGetUploadConfiguration(out _))
                {
                    return false;
                }
                RunHistory.RunHistoryCompletedCatalog catalog =
                    CreateRunHistoryStore().ReadCompletedCatalog();
                foreach (RunHistory.RunHistoryFileReadResult<RunHistory.RunRecordV1> source
                         in catalog.SupportedFiles)
                {
                    TryQueueSource(source, recovered: true);
                }
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "Completed Run telemetry scan failed: " +
                    exception.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Returns true only after TryEnqueue reports success; every early false return leaves the
        /// outbox unchanged.
        /// </summary>
        private static bool TryQueueSource(
            RunHistory.RunHistoryFileReadResult<RunHistory.RunRecordV1> source,
            bool recovered)
        {
            if (source?.Value == null)
            {
                return false;
            }
            var contextStore = CreateContextStore();
            var outboxStore = CreateOutboxStore();
            // Once a run has a valid pending, sent or rejected outbox file, its sidecar is deleted
            // and the run is not queued again.
            if (outboxStore.Contains(source.Value.runId))
            {
                contextStore.Delete(source.Value.runId);
                return false;
            }
            // Runs that are not Finalized, or that do not count for statistics, are never
            // uploaded, so their sidecars are dropped as well.
            if (source.Value.status != "Finalized" ||
                !source.Value.countsForStatistics)
            {
                contextStore.Delete(source.Value.runId);
                return false;
            }

            // Only schema 4 sources use the finalized sidecar stage. For them a recovered scan
            // needs a finalized sidecar, while a live call accepts an unfinalized one; older
            // schemas accept any readable sidecar either way.
            bool supportsFinalization = source.FoundSchemaVersion == 4L;
            bool sidecarExists = supportsFinalization
                ? (recovered
                    ? contextStore.TryReadFinalized(
                        source.Value.runId,
                        out TelemetryClientContext context)
                    : contextStore.TryRead(source.Value.runId, out context))
                : contextStore.TryRead(source.Value.runId, out context);
            if (!sidecarExists)
            {
                // Only a live call may rebuild a missing sidecar from the current process; a
                // recovered run without a sidecar is skipped.
                if (!CanUseCurrentContextForMissingSidecar(recovered))
                {
                    return false;
                }
                if (!TelemetryClientContextProvider.TryInitialize(
                        out TelemetryClientContext current))
                {
                    return false;
                }
                // The rebuilt context marks mods as detected and takes build variant and app
                // version from the run record; the other fields come from the current context.
                context = new TelemetryClientContext(
                    current.InstallationId,
                    modDetected: true,
                    current.ModDetectionVersion,
                    source.Value.buildVariant,
                    source.Value.writerAppVersion,
                    current.SteamAppId,
                    current.IsDevelopmentBuild,
                    current.SteamBuildId);
            }
            else if (!recovered)
            {
                // Never lower a sticky value from a context sidecar.
                ModDetectionSnapshot current = ModDetectionService.Refresh();
                // A changed detection version counts as mod evidence even when the refresh itself
                // reports no mods. Example: sidecar version 1 not detected and refresh version 2
                // not detected yield detected true with version 2.
                bool refreshChangedV1Evidence =
                    current.DetectionVersion != context.ModDetectionVersion;
                context = new TelemetryClientContext(
                    context.InstallationId,
                    context.ModDetected ||
                        current.ModDetected ||
                        refreshChangedV1Evidence,
                    Math.Max(
                        context.ModDetectionVersion,
                        current.DetectionVersion),
                    context.BuildVariant,
                    context.WriterAppVersion,
                    context.SteamAppId,
                    context.IsDevelopmentBuild,
                    context.SteamBuildId);
            }

            // A live schema 4 run has its sidecar finalized before upload; with no sidecar,
            // capture and finalization share one timestamp. If finalization fails, the upload
            // stops and the sidecar stays in place.
            if (supportsFinalization && !recovered)
            {
                DateTimeOffset finalizedAtUtc = DateTimeOffset.UtcNow;
                bool finalized = sidecarExists
                    ? contextStore.TryFinalizeContext(
                        source.Value.runId,
                        context,
                        finalizedAtUtc)
                    : contextStore.TryCaptureFinalized(
                        source.Value.runId,
                        context,
                        finalizedAtUtc,
                        finalizedAtUtc);
                if (!finalized)
                {
                    Debug.LogWarning("Run telemetry context finalization failed.");
                    return false;
                }
            }
            // An ineligible context returns false without deleting the sidecar.
            if (!IsUploadEligibleContext(context))
            {
                return false;
            }
            // Build variant and app version must match the run record. A live call refuses a
            // mismatch, while a recovered call replaces both values with the run record's.
            if (!string.Equals(
                    context.BuildVariant,
                    source.Value.buildVariant,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    context.WriterAppVersion,
                    source.Value.writerAppVersion,
                    StringComparison.Ordinal))
            {
                if (!recovered)
                {
                    // A current upload must use the truth stamped into its
                    // durable Run history, not a later executable identity.
                    return false;
                }
                context = new TelemetryClientContext(
                    context.InstallationId,
                    context.ModDetected,
                    context.ModDetectionVersion,
                    source.Value.buildVariant,
                    source.Value.writerAppVersion,
                    context.SteamAppId,
                    context.IsDevelopmentBuild,
                    context.SteamBuildId);
            }

            try
            {
                // Source schemas 1 to 4 map to payload projectors V2 to V5. Any other schema
                // throws a projection exception, which the catch below handles.
                RunAnalyticsProjectionResult projection =
                    source.FoundSchemaVersion switch
                    {
                        1L => RunAnalyticsPayloadV2Projector.Project(source, context),
                        2L => RunAnalyticsPayloadV3Projector.Project(source, context),
                        3L => RunAnalyticsPayloadV4Projector.Project(source, context),
                        4L => RunAnalyticsPayloadV5Projector.Project(source, context),
                        _ => throw new RunAnalyticsProjectionException(
                            "UnsupportedSourceSchemaVersion")
                    };
                if (!outboxStore.TryEnqueue(
                        source.Value.runId,
                        projection,
                        DateTimeOffset.UtcNow))
                {
                    return false;
                }
                // The sidecar is deleted only after the outbox accepts the payload, so a failed
                // enqueue leaves it in place.
                contextStore.Delete(source.Value.runId);
                return true;
            }
            catch (RunAnalyticsProjectionException exception)
            {
                // Only projection rejections are caught here; other exceptions rise to the catch
                // in the public caller.
                Debug.LogWarning(
                    "Run telemetry projection was rejected: " +
                    exception.FailureReason);
                return false;
            }
        }

        /// <summary>
        /// Eligible only for a non-development build with one fixed Steam app id whose build
        /// variant text exactly equals the name of the Common build type.
        /// </summary>
        internal static bool IsUploadEligibleContext(TelemetryClientContext context)
        {
            return !context.IsDevelopmentBuild &&
                context.SteamAppId == 3971650u &&
                string.Equals(
                    context.BuildVariant,
                    BaseSystem.BuildDefinition.BuildType.Common.ToString(),
                    StringComparison.Ordinal);
        }

        internal static bool CanUseCurrentContextForMissingSidecar(bool recovered)
        {
            return !recovered;
        }

        private static RunTelemetryOutboxStore CreateOutboxStore()
        {
            return new RunTelemetryOutboxStore(
                ApplicationStorageContext.PersistentDataRoot,
                GetTelemetryDirectoryPath());
        }

        private static RunTelemetryContextStore CreateContextStore()
        {
            return new RunTelemetryContextStore(
                ApplicationStorageContext.PersistentDataRoot,
                GetTelemetryDirectoryPath());
        }

        /// <summary>
        /// Throws when the environment gives no telemetry directory; the public callers catch and
        /// log this.
        /// </summary>
        private static string GetTelemetryDirectoryPath()
        {
            if (SteamBranchTelemetryEnvironmentProvider.TryGetTelemetryDirectoryPath(
                    out string path))
            {
                return path;
            }
            throw new InvalidOperationException(
                "The Steam Telemetry environment is unresolved.");
        }

        private static RunHistory.RunHistoryFileStore CreateRunHistoryStore()
        {
            string runDirectory = ResolveRunHistoryDirectory();
            string intentPath = ResolveBelowPersistentRoot(
                BaseSystem.BuildDefinition.GetRunHistoryResetIntentFilePath());
            return new RunHistory.RunHistoryFileStore(
                runDirectory,
                intentPath,
                null,
                null);
        }

        private static string ResolveRunHistoryDirectory()
        {
            return ResolveBelowPersistentRoot(
                BaseSystem.BuildDefinition.GetRunHistoryDirectoryPath());
        }

        /// <summary>
        /// Applies the same containment rule as the stores' resolver, with the root taken from
        /// ApplicationStorageContext. Every failure throws InvalidOperationException.
        /// </summary>
        private static string ResolveBelowPersistentRoot(string relativePath)
        {
            string root = Path.GetFullPath(ApplicationStorageContext.PersistentDataRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relativePath) ||
                Path.IsPathRooted(relativePath))
            {
                throw new InvalidOperationException(
                    "A local relative path is required.");
            }
            string fullPath = Path.GetFullPath(Path.Combine(root, relativePath));
            string prefix = root + Path.DirectorySeparatorChar;
            StringComparison comparison = Path.DirectorySeparatorChar == '\\'
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (!fullPath.StartsWith(prefix, comparison))
            {
                throw new InvalidOperationException(
                    "The local path escaped persistent data.");
            }
            return fullPath;
        }
    }
}
