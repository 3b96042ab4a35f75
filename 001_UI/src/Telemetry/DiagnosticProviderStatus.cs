/*
 * State of a diagnostic provider, from ready or initializing to failed, disabled or over capacity.
 */
namespace Telemetry
{
    internal enum DiagnosticProviderStatus
    {
        Unknown,
        Ready,
        Initializing,
        Unsupported,
        Failed,
        Disabled,
        CapacityExceeded
    }
}
