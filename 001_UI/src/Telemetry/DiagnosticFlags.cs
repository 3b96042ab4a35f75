namespace Telemetry
{
    /// <summary>
    /// Bit values for DiagnosticOperationToken.flags. They are int constants rather than an enum
    /// because the token stores a plain int that callers combine with |.
    /// </summary>
    internal static class DiagnosticFlags
    {
        internal const int None = 0;
        internal const int Success = 1 << 0;
        internal const int Failure = 1 << 1;
        /// <summary>
        /// Another operation of the same kind was already in flight when this one began.
        /// </summary>
        internal const int ConcurrentExecution = 1 << 2;
        /// <summary>
        /// The operation resumed after its owner was cleared, so its result is stale.
        /// </summary>
        internal const int StaleTaskSuppressed = 1 << 3;
    }
}
