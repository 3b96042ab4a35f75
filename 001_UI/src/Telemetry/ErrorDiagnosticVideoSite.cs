namespace Telemetry
{
    /// <summary>
    /// Resource ids that tell video observers apart in diagnostics. They share one number space
    /// with ErrorCode's video ids, so each value is used once.
    /// </summary>
    internal static class ErrorDiagnosticVideoSite
    {
        internal const int HowToPlayUI = 1;
    }
}
