/*
 * Step of an operation that a diagnostic marks. Steps include generic begin, complete and fail,
 * and save steps from writing and verifying a temp file through replace, main-file check and
 * cleanup. They also cover rent and return, media playback, and app focus, pause or low-memory
 * events.
 */
namespace Telemetry
{
    internal enum DiagnosticStage
    {
        Unknown,
        Begin,
        Complete,
        Failed,
        CancelRequested,
        Released,
        Recover,
        WriteTemp,
        VerifyTemp,
        Replace,
        VerifyMain,
        Cleanup,
        Rent,
        Return,
        Clear,
        DictionaryAdd,
        Notify,
        HandleIssued,
        HandleCompleted,
        AwaitResumed,
        Prepare,
        Prepared,
        FirstFrame,
        Play,
        Stop,
        Load,
        Unload,
        ScreenRequested,
        ScreenObserved,
        AudioChanged,
        FocusChanged,
        PauseChanged,
        LowMemory
    }
}
