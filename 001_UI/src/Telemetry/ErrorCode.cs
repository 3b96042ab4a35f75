namespace Telemetry
{
    /// <summary>
    /// Diagnostic resource ids named after the failure they report. Video ids share one number
    /// space with ErrorDiagnosticVideoSite.
    /// </summary>
    internal static class ErrorCode
    {
        internal const int TutorialVideoFailure = 2;
    }
}
