/*
 * Coarse exception categories for diagnostics; Unknown is the zero default for anything not
 * listed.
 */
namespace Telemetry
{
    internal enum DiagnosticExceptionKind
    {
        Unknown,
        Io,
        Unauthorized,
        InvalidOperation,
        IndexOutOfRange,
        KeyNotFound,
        Cancelled,
        OutOfMemory,
        Argument,
        NullReference
    }
}
