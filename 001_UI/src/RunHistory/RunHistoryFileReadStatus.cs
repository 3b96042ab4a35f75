/*
 * Outcome codes for run history files: the kinds of conflict between completed records, and read
 * results ranging from missing to unexpected failure.
 */
namespace RunHistory
{
    internal enum RunHistoryCompletedConflictKind
    {
        FileNameIdentityMismatch,
        DuplicateRunId,
        SequenceConflict
    }
    internal enum RunHistoryFileReadStatus
    {
        Missing,
        ValidSupported,
        UnsupportedFuture,
        InvalidJson,
        SemanticInvalid,
        IoFailure,
        UnexpectedFailure
    }
}
