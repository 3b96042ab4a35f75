using System;

namespace Telemetry
{
    /// <summary>
    /// Raised when a run cannot be projected; FailureReason is a short code that is safe to log.
    /// </summary>
    internal sealed class RunAnalyticsProjectionException : Exception
    {
        internal string FailureReason { get; }

        internal RunAnalyticsProjectionException(string failureReason)
            : base("Run analytics projection failed: " + failureReason)
        {
            FailureReason = failureReason;
        }
    }
}
