using System.Collections.Generic;

namespace Telemetry
{
    /// <summary>
    /// Small query helpers for per-Run results returned in one batch response.
    /// </summary>
    internal static class RunTelemetryBatchResultExtensions
    {
        internal static bool ExistsTemporaryFailure(
            this IReadOnlyList<RunTelemetryBatchItemResult> results)
        {
            // A null list counts as having no temporary failures.
            if (results == null) return false;
            foreach (RunTelemetryBatchItemResult result in results)
            {
                if (result.Status == RunTelemetryUploadStatus.TemporaryFailure)
                    return true;
            }
            return false;
        }
    }
}
