/*
 * Immutable record of one diagnostic capture: its slot, sequence, uptimeMs and
 * DiagnosticOperationToken. historySequence defaults to 0 when it is not supplied.
 */
namespace Telemetry
{
    internal readonly struct DiagnosticCapture
    {
        internal readonly int slot;
        internal readonly long sequence;
        internal readonly long uptimeMs;
        internal readonly long historySequence;
        internal readonly DiagnosticOperationToken operation;

        internal DiagnosticCapture(
            int slot,
            long sequence,
            long uptimeMs,
            DiagnosticOperationToken operation,
            long historySequence = 0L)
        {
            this.slot = slot;
            this.sequence = sequence;
            this.uptimeMs = uptimeMs;
            this.operation = operation;
            this.historySequence = historySequence;
        }
    }
}
