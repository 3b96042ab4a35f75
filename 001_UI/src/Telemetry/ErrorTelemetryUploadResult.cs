using System;

namespace Telemetry
{
    /// <summary>
    /// Outcome of one error batch upload. Error is a short safe code or null; RetryAfter is set
    /// only for a rate-limited reply that named a delay.
    /// </summary>
    internal readonly struct ErrorTelemetryUploadResult
    {
        internal ErrorTelemetryUploadStatus Status { get; }
        internal string Error { get; }
        internal TimeSpan? RetryAfter { get; }

        internal ErrorTelemetryUploadResult(
            ErrorTelemetryUploadStatus status,
            string error = null,
            TimeSpan? retryAfter = null)
        {
            Status = status;
            Error = error;
            RetryAfter = retryAfter;
        }
    }
}
