/*
 * Immutable carriers passed between RunTelemetryRuntime and RunTelemetryTransport.
 * RunTelemetryBatchUploadItem pairs an outbox item with one pass's sampling values. The transport
 * answers with a RunTelemetryBatchUploadResult, which holds one RunTelemetryBatchItemResult per
 * matched item when the batch is accepted. RunTelemetryUploadResult serves single uploads.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Telemetry
{
    internal readonly struct RunTelemetryUploadResult
    {
        internal RunTelemetryUploadStatus Status { get; }
        internal string Error { get; }
        /// <summary>
        /// Set by the transport only for 429, already capped at one hour.
        /// </summary>
        internal TimeSpan? RetryAfter { get; }

        internal RunTelemetryUploadResult(
            RunTelemetryUploadStatus status,
            string error = null,
            TimeSpan? retryAfter = null)
        {
            Status = status;
            Error = error;
            RetryAfter = retryAfter;
        }
    }

    /// <summary>
    /// One canonical outbox body plus the sampling policy values sent with it.
    /// It is assembled only at send time.
    /// </summary>
    internal readonly struct RunTelemetryBatchUploadItem
    {
        internal RunTelemetryOutboxItem Item { get; }
        internal int SamplingPolicyVersion { get; }
        internal int RunSamplePermille { get; }
        internal bool QaFixture { get; }

        internal RunTelemetryBatchUploadItem(
            RunTelemetryOutboxItem item,
            int samplingPolicyVersion,
            int runSamplePermille,
            bool qaFixture = false)
        {
            // Null items are refused here, so batch code can dereference Item without checks.
            Item = item ?? throw new ArgumentNullException(nameof(item));
            SamplingPolicyVersion = samplingPolicyVersion;
            RunSamplePermille = runSamplePermille;
            QaFixture = qaFixture;
        }
    }

    /// <summary>
    /// One item outcome from a batch response. The parent Run file is retired or
    /// counted only when this matching result is returned by the server.
    /// </summary>
    internal readonly struct RunTelemetryBatchItemResult
    {
        internal RunTelemetryOutboxItem Item { get; }
        internal RunTelemetryUploadStatus Status { get; }
        internal string Error { get; }

        internal RunTelemetryBatchItemResult(
            RunTelemetryOutboxItem item,
            RunTelemetryUploadStatus status,
            string error = null)
        {
            // Item is the sent outbox item that the response was matched to by hash, so the
            // runtime can mark it directly.
            Item = item;
            Status = status;
            Error = error;
        }
    }

    internal sealed class RunTelemetryBatchUploadResult
    {
        internal RunTelemetryUploadStatus Status { get; }
        internal string Error { get; }
        internal TimeSpan? RetryAfter { get; }
        /// <summary>
        /// Filled only when the transport reports Accepted; empty otherwise.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<RunTelemetryBatchItemResult> ItemResults
        { get; }

        internal RunTelemetryBatchUploadResult(
            RunTelemetryUploadStatus status,
            string error = null,
            TimeSpan? retryAfter = null,
            System.Collections.Generic.IReadOnlyList<RunTelemetryBatchItemResult>
                itemResults = null)
        {
            Status = status;
            Error = error;
            RetryAfter = retryAfter;
            // Never null, so callers can enumerate it and call ExistsTemporaryFailure without a
            // null check.
            ItemResults = itemResults ?? Array.Empty<RunTelemetryBatchItemResult>();
        }
    }
}
