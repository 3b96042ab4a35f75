/*
 * Reasons that starting run recording can fail, from a recording already in progress to an
 * existing run that still needs finalizing.
 */
namespace RunHistory
{
    internal enum RunHistoryStartFailure
    {
        AlreadyRecording,
        ExcludedRun,
        ResetInProgress,
        UnsupportedFuture,
        InvalidData,
        IoFailure,
        Conflict,
        ExistingRunRequiresFinalization
    }
}
