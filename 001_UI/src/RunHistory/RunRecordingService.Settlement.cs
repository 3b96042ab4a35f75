/*
 * Settles a recorded run. An InProgress CurrentRun receives its end, and the RunLifecycle journal
 * is driven through Finalized, Published, Applied and Retired, resuming from whatever phase the
 * files were left in. Each entry point waits on _writerGate, then takes a file-store writer lease,
 * refuses to act while a reset intent exists, and reads both the main and backup copies of each
 * file before choosing one. The first accepted end context is kept in _acceptedEndContext, so a
 * later recovery without its own context reuses it. The merge helpers accept a final observation
 * only if it extends the stored lists, and the clone helpers give each write its own copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Unity.Profiling;

namespace RunHistory
{
    internal sealed partial class RunRecordingService
    {
        /// <summary>
        /// Durably records the end of the active run in CurrentRun without advancing the journal.
        /// An InProgress record is rewritten as Finalized, while an already Finalized record or a
        /// journal past Active is left alone. The journal steps come later in FinalizeRunAsync or
        /// recovery. There, FinalizeAndPublishCurrent sees the Finalized CurrentRun, moves the
        /// journal from Active to Finalized and publishes it.
        /// </summary>
        internal void AnchorRunEnd(GameEndContext context)
        {
            // The profiler scope covers the whole call, including the time spent blocked on
            // _writerGate.
            using (RunEndAnchorProfilerMarker.Auto())
            {
                // Validation runs before the gate is taken, so a malformed context throws without
                // waiting behind other writers.
                ValidateEndContext(context);
                // This is a synchronous wait on the same single-permit semaphore that the async
                // entry points use, so anchoring is serialized with finalize, recovery and run
                // start in this process.
                _writerGate.Wait();
                try
                {
                    // Only the first context is kept. If an end was already anchored, a later call
                    // keeps the earlier one, and FinalizeRunAsync settles with that.
                    _acceptedEndContext ??= CloneEndContext(context);
                    // The lease is disposed when the try block ends, before the finally releases
                    // _writerGate, so the two are always released in reverse order of acquisition.
                    using var writerLease = _fileStore.AcquireWriterLease();
                    EnsureResetIsNotInProgress();
                    _fileStore.DeleteOwnedTemps();

                    // Both copies of both files are read and checked for a future schema or a
                    // failed read before either copy is selected, so nothing is chosen or
                    // overwritten when some copy could not be inspected.
                    var lifecyclePair = _fileStore.ReadLifecyclePair();
                    var currentPair = _fileStore.ReadCurrentPair();
                    EnsureNoFutureOrIoFailure(lifecyclePair.Main, lifecyclePair.Backup, "RunLifecycle");
                    EnsureNoFutureOrIoFailure(currentPair.Main, currentPair.Backup, "CurrentRun");
                    // Only copies read as ValidSupported are compared. A copy in any other status
                    // passes here and is resolved by SelectCurrent.
                    EnsureBuildVariantMatches(currentPair.Main, _expectedBuildVariant);
                    EnsureBuildVariantMatches(currentPair.Backup, _expectedBuildVariant);

                    // Each selector returns the main copy, a restored backup when the main is
                    // missing, or null when both are missing, and throws for any other
                    // combination.
                    var lifecycle = SelectLifecycle(lifecyclePair);
                    var current = SelectCurrent(currentPair);
                    // Null values are skipped inside the generation check, so a missing file does
                    // not fail it; the null test just below turns that case into a conflict.
                    EnsureGenerationMatches(lifecycle?.Value, current?.Value);

                    if (lifecycle == null || current == null)
                    {
                        throw new RunHistoryConflictException(
                            "An active Run requires both RunLifecycle and CurrentRun before its end can be anchored.");
                    }
                    // The journal and the record must agree on run ID (case-insensitive), local
                    // sequence number, and generation number and ID.
                    EnsureSameRun(lifecycle.Value, current.Value, "RunLifecycle and CurrentRun");

                    // Any phase other than Active returns without writing, so anchoring after the
                    // journal has moved on does nothing.
                    if (lifecycle.Value.phase != "Active")
                    {
                        return;
                    }

                    // A Finalized record returns early only if its revision is above the journal's
                    // currentRevision. For example, with journal currentRevision 5, record
                    // revision 6 passes and record revision 5 throws.
                    if (current.Value.status == "Finalized")
                    {
                        if (current.Value.revision <= lifecycle.Value.currentRevision)
                        {
                            throw new RunHistoryConflictException(
                                "The finalized CurrentRun did not advance the Active journal revision.");
                        }
                        return;
                    }
                    if (current.Value.status != "InProgress")
                    {
                        throw new RunHistoryConflictException(
                            "Unsupported CurrentRun status at the end anchor. Status=" + current.Value.status);
                    }

                    // CreateFinalizedRun raises the record revision by one. That is what later
                    // lets the Finalized record be seen as newer than the Active journal's
                    // currentRevision.
                    var finalizedRun = CreateFinalizedRun(current.Value, _acceptedEndContext);
                    _fileStore.UpdateCurrent(finalizedRun, current.FileSha256);
                }
                finally
                {
                    _writerGate.Release();
                }
            }
        }

        /// <summary>
        /// Settles the pending run all the way to Retired and returns its receipt, or throws
        /// InvalidOperationException when the files hold no run. Because of the ??= below, a
        /// context anchored earlier takes precedence over this call's argument. On success
        /// _activeRunId is cleared, which lets BeginRunAsync accept the next run.
        /// </summary>
        internal async UniTask<RunFinalizeReceipt> FinalizeRunAsync(
            GameEndContext context,
            CancellationToken cancellationToken)
        {
            ValidateEndContext(context);
            // The token is honoured only before and during the wait. Once the gate is held,
            // settlement runs to its end without checking the token again.
            cancellationToken.ThrowIfCancellationRequested();
            await _writerGate.WaitAsync(cancellationToken);
            try
            {
                _acceptedEndContext ??= CloneEndContext(context);
                using var writerLease = _fileStore.AcquireWriterLease();
                EnsureResetIsNotInProgress();
                // The cached context is passed rather than the argument, so whatever end was
                // accepted first is the one written.
                var receipt = RecoverPendingRunUnderLease(_acceptedEndContext);
                if (!receipt.HasValue)
                {
                    throw new InvalidOperationException("There is no Run to finalize.");
                }
                _activeRunId = null;
                return receipt.Value;
            }
            finally
            {
                _writerGate.Release();
            }
        }

        /// <summary>
        /// Recovery with no end context of its own. An InProgress CurrentRun is finalized with an
        /// earlier cached context if one is held, and otherwise as an Interrupted defeat.
        /// </summary>
        internal UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(
            CancellationToken cancellationToken)
        {
            return RecoverPendingRunAsync(null, cancellationToken);
        }

        /// <summary>
        /// Settles whatever run the files hold and returns null when there is nothing to settle or
        /// only cleanup was done. A non-null explicit context is validated before the gate and is
        /// cached only if no context is already held.
        /// </summary>
        internal async UniTask<RunFinalizeReceipt?> RecoverPendingRunAsync(
            GameEndContext explicitEndContext,
            CancellationToken cancellationToken)
        {
            if (explicitEndContext != null)
            {
                ValidateEndContext(explicitEndContext);
            }
            cancellationToken.ThrowIfCancellationRequested();
            await _writerGate.WaitAsync(cancellationToken);
            try
            {
                if (explicitEndContext != null)
                {
                    _acceptedEndContext ??= CloneEndContext(explicitEndContext);
                }
                using var writerLease = _fileStore.AcquireWriterLease();
                EnsureResetIsNotInProgress();
                var receipt = RecoverPendingRunUnderLease(_acceptedEndContext);
                // A returned receipt means the run reached Retired, so this process no longer has
                // an active run.
                if (receipt.HasValue)
                {
                    _activeRunId = null;
                }
                else if (explicitEndContext != null)
                {
                    _acceptedEndContext = null;
                }
                return receipt;
            }
            finally
            {
                _writerGate.Release();
            }
        }

        /// <summary>
        /// Core settlement, run with the caller already holding _writerGate and a writer lease. It
        /// reads and selects both files and looks up a Completed Run for the pending identity. It
        /// then advances the journal one phase at a time from whichever phase is on disk: Active,
        /// Finalized, Published, Applied, Retired. Each phase write happens before the next step,
        /// so a crash resumes here. It returns null when no run exists or a Preparing or
        /// unpublished retirement was only cleaned up. BeginRunAccepted also calls it with a null
        /// context.
        /// </summary>
        private RunFinalizeReceipt? RecoverPendingRunUnderLease(GameEndContext explicitEndContext)
        {
            using var marker = RunSettlementProfilerMarker.Auto();
            _fileStore.DeleteOwnedTemps();
            var lifecyclePair = _fileStore.ReadLifecyclePair();
            var currentPair = _fileStore.ReadCurrentPair();
            EnsureNoFutureOrIoFailure(lifecyclePair.Main, lifecyclePair.Backup, "RunLifecycle");
            EnsureNoFutureOrIoFailure(currentPair.Main, currentPair.Backup, "CurrentRun");
            EnsureBuildVariantMatches(currentPair.Main, _expectedBuildVariant);
            EnsureBuildVariantMatches(currentPair.Backup, _expectedBuildVariant);

            var lifecycle = SelectLifecycle(lifecyclePair);
            var current = SelectCurrent(currentPair);
            EnsureGenerationMatches(lifecycle?.Value, current?.Value);
            // The Completed catalog must be fully readable and free of identity conflicts.
            // Otherwise this throws before any journal or CurrentRun write.
            var completedCatalog = _fileStore.ReadCompletedCatalog();
            EnsureCompletedCatalogCanMutate(completedCatalog);
            // The lookup uses the journal's identity when a journal exists and the CurrentRun's
            // otherwise. It yields null when neither file is present.
            var completedForPendingRun = FindCompletedForPendingRun(
                completedCatalog,
                lifecycle?.Value,
                current?.Value);

            // With no journal, either nothing exists or a CurrentRun remains next to its Completed
            // Run. In the second case a Published journal is rebuilt from the Completed file, and
            // settlement continues through Applied and Retired.
            if (lifecycle == null)
            {
                if (current == null)
                {
                    return null;
                }
                if (completedForPendingRun == null)
                {
                    throw new RunHistoryConflictException(
                        "CurrentRun exists without a RunLifecycle journal or matching Completed Run.");
                }
                EnsureSameRun(current.Value, completedForPendingRun.Value, "CurrentRun and Completed Run");
                lifecycle = CreatePublishedLifecycleFromCompleted(completedForPendingRun);
            }
            else
            {
                // A Preparing journal is retired as WithoutStart by RecoverPreparingOrRetired,
                // which throws instead if the CurrentRun has moved past its initial state. A
                // Completed Run at this phase is a conflict.
                if (lifecycle.Value.phase == "Preparing")
                {
                    if (completedForPendingRun != null)
                    {
                        throw new RunHistoryConflictException(
                            "A Preparing journal unexpectedly has a Completed Run.");
                    }
                    RecoverPreparingOrRetired(lifecycle, current);
                    return null;
                }
                // Retired journals have their own path. A Normal retirement whose Completed Run is
                // still present returns its receipt again, so repeating a finished recovery yields
                // the same receipt.
                if (lifecycle.Value.phase == "Retired")
                {
                    return RecoverRetiredRun(lifecycle, current, completedForPendingRun);
                }
                EnsurePendingIdentitiesDoNotConflict(
                    lifecycle.Value,
                    current?.Value,
                    completedForPendingRun?.Value);
            }

            // A Completed Run on disk means the publish already happened, so the journal is caught
            // up to it instead of publishing again. Without one, the CurrentRun is finalized and
            // published now.
            if (completedForPendingRun != null)
            {
                EnsureCompletedMatchesLifecycle(completedForPendingRun, lifecycle.Value);
                lifecycle = ResumeJournalFromCompleted(lifecycle, completedForPendingRun);
            }
            else
            {
                (lifecycle, completedForPendingRun) = FinalizeAndPublishCurrent(
                    lifecycle,
                    current,
                    explicitEndContext);
            }

            // This is true only when this call has just recorded Counted. In that case the Applied
            // step below skips the check that would call the progress store a second time.
            var applyChangedProgress = false;
            if (lifecycle.Value.phase == "Published")
            {
                // completedForPendingRun is set on every path that can reach Published here,
                // either from the catalog or from FinalizeAndPublishCurrent.
                var progressDisposition = EnsureProgressDisposition(completedForPendingRun.Value);
                applyChangedProgress = progressDisposition == "Counted";
                lifecycle = WriteAppliedLifecycle(lifecycle, progressDisposition);
            }
            // An Applied journal found on disk has its recorded disposition re-verified. For
            // Counted, this asks the progress store to apply the run again, and an AlreadyApplied
            // answer keeps the step repeatable.
            if (lifecycle.Value.phase == "Applied")
            {
                if (!applyChangedProgress)
                {
                    EnsureProgressMatchesDisposition(
                        completedForPendingRun.Value,
                        lifecycle.Value.progressDisposition);
                }
                lifecycle = WriteRetiredLifecycle(lifecycle);
            }
            if (lifecycle.Value.phase != "Retired")
            {
                throw new RunHistoryConflictException(
                    "Run finalization stopped in an unsupported phase. Phase=" + lifecycle.Value.phase);
            }

            // CurrentRun files are removed only after the Retired journal is written. An
            // interruption before this leaves a Retired journal whose high-water covers the
            // CurrentRun, which RecoverRetiredRun or start recovery then deletes.
            _fileStore.DeleteCurrentFiles();
            // Completed Runs are pruned after every settlement that reaches this point. The skip
            // flag is read and discarded, with nothing done on it.
            _ = _fileStore.PruneCompletedRuns().SkippedForFutureSchema;
            return CreateReceipt(lifecycle.Value, completedForPendingRun.Value);
        }

        /// <summary>
        /// Finishes cleanup for a journal that is already Retired. A non-Normal retirement must
        /// have no Completed Run; it is passed to RecoverPreparingOrRetired and returns null. A
        /// Normal retirement without a Completed Run only discards an older CurrentRun and prunes.
        /// With one, it re-verifies the Completed bytes and progress, then returns the receipt.
        /// </summary>
        private RunFinalizeReceipt? RecoverRetiredRun(
            RunHistoryFileReadResult<RunLifecycleV1> lifecycle,
            RunHistoryFileReadResult<RunRecordV1> current,
            RunHistoryFileReadResult<RunRecordV1> completed)
        {
            if (lifecycle.Value.retirementDisposition != "Normal")
            {
                if (completed != null)
                {
                    throw new RunHistoryConflictException(
                        "An unpublished retirement unexpectedly has a Completed Run.");
                }
                RecoverPreparingOrRetired(lifecycle, current);
                return null;
            }

            if (completed == null)
            {
                if (current != null)
                {
                    // A CurrentRun above retiredThroughSequence belongs to a run this journal
                    // never retired, so it is kept and the call fails. For example, with
                    // high-water 7, a CurrentRun at sequence 8 throws, while one at 7 or below is
                    // deleted.
                    if (current.Value.localSequenceNumber > lifecycle.Value.retiredThroughSequence)
                    {
                        throw new RunHistoryConflictException(
                            "CurrentRun is newer than the Retired high-water mark.");
                    }
                    _fileStore.DeleteCurrentFiles();
                }
                // The prune result is not used on this path.
                _fileStore.PruneCompletedRuns();
                return null;
            }

            EnsureCompletedMatchesLifecycle(completed, lifecycle.Value);
            // For a Counted run this calls the progress store again. Applied and AlreadyApplied
            // are both accepted, so re-running recovery does not fail.
            EnsureProgressMatchesDisposition(completed.Value, lifecycle.Value.progressDisposition);
            if (current != null)
            {
                if (current.Value.localSequenceNumber > lifecycle.Value.retiredThroughSequence)
                {
                    throw new RunHistoryConflictException(
                        "CurrentRun is newer than the Retired high-water mark.");
                }
                _fileStore.DeleteCurrentFiles();
            }
            _fileStore.PruneCompletedRuns();
            return CreateReceipt(lifecycle.Value, completed.Value);
        }

        /// <summary>
        /// Takes an Active or Finalized journal with no Completed Run on disk. It finalizes the
        /// CurrentRun if it is still InProgress, moves the journal to Finalized, publishes the
        /// Completed file and moves the journal to Published. It returns the new journal and the
        /// published file for the Applied and Retired steps.
        /// </summary>
        private (
            RunHistoryFileReadResult<RunLifecycleV1> Lifecycle,
            RunHistoryFileReadResult<RunRecordV1> Completed) FinalizeAndPublishCurrent(
                RunHistoryFileReadResult<RunLifecycleV1> lifecycle,
                RunHistoryFileReadResult<RunRecordV1> current,
                GameEndContext explicitEndContext)
        {
            switch (lifecycle.Value.phase)
            {
                // Published and Applied journals name a Completed file, but the catalog lookup
                // found none, so continuing would lose the run.
                case "Published":
                case "Applied":
                    throw new RunHistoryConflictException(
                        "The journal references a missing Completed Run.");
            }

            if (current == null)
            {
                throw new RunHistoryConflictException(
                    "The pending journal has no CurrentRun or Completed Run.");
            }
            EnsureSameRun(lifecycle.Value, current.Value, "RunLifecycle and CurrentRun");

            RunHistoryFileReadResult<RunRecordV1> finalizedCurrent;
            // An InProgress record can be finalized only from Active. The context may be null
            // here, and CreateFinalizedRun then records an Interrupted defeat.
            if (current.Value.status == "InProgress")
            {
                if (lifecycle.Value.phase != "Active")
                {
                    throw new RunHistoryConflictException(
                        "A finalized journal cannot regress to an InProgress CurrentRun.");
                }
                var finalizedRun = CreateFinalizedRun(current.Value, explicitEndContext);
                finalizedCurrent = _fileStore.UpdateCurrent(finalizedRun, current.FileSha256);
            }
            else if (current.Value.status == "Finalized")
            {
                // A record already Finalized, for example by AnchorRunEnd, is published as it
                // stands.
                finalizedCurrent = current;
            }
            else
            {
                throw new RunHistoryConflictException(
                    "Unsupported CurrentRun status. Status=" + current.Value.status);
            }

            // From Active, the Finalized record must be strictly newer than the journal, and the
            // new Finalized journal takes the record's revision. For example, Active at 4 with
            // record revision 5 gives Finalized at 5, while a record at 4 throws.
            if (lifecycle.Value.phase == "Active")
            {
                if (finalizedCurrent.Value.revision <= lifecycle.Value.currentRevision)
                {
                    throw new RunHistoryConflictException(
                        "Finalized CurrentRun did not advance its recorded revision.");
                }
                lifecycle = WriteFinalizedLifecycle(lifecycle, finalizedCurrent.Value.revision);
            }
            else if (lifecycle.Value.phase != "Finalized")
            {
                throw new RunHistoryConflictException(
                    "CurrentRun cannot be published from this phase. Phase=" + lifecycle.Value.phase);
            }

            // This matters for a journal that was already Finalized on disk. Its stored revision
            // must equal the record's, so the published file is the one the journal finalized.
            if (lifecycle.Value.currentRevision != finalizedCurrent.Value.revision)
            {
                throw new RunHistoryConflictException(
                    "Journal and finalized CurrentRun revisions differ.");
            }

            // The Completed file is published before the journal names it. An interruption in
            // between leaves a Finalized journal plus a Completed Run, and
            // ResumeJournalFromCompleted picks that pair up on the next recovery.
            var completed = _fileStore.PublishCompleted(finalizedCurrent);
            lifecycle = WritePublishedLifecycle(lifecycle, completed);
            return (lifecycle, completed);
        }

        /// <summary>
        /// Brings a journal up to Published or beyond when a matching Completed Run already exists,
        /// without rewriting the Completed file. Active becomes Finalized at the Completed
        /// revision. Finalized becomes Published with the file name and hash. Published and Applied
        /// are only verified against the file, and any other phase throws.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> ResumeJournalFromCompleted(
            RunHistoryFileReadResult<RunLifecycleV1> lifecycle,
            RunHistoryFileReadResult<RunRecordV1> completed)
        {
            if (lifecycle.Value.phase == "Active")
            {
                // For example, Active at revision 4 with a Completed Run at 5 becomes Finalized at
                // 5, while a Completed Run at 4 throws.
                if (completed.Value.revision <= lifecycle.Value.currentRevision)
                {
                    throw new RunHistoryConflictException(
                        "Completed Run revision did not advance the Active journal.");
                }
                lifecycle = WriteFinalizedLifecycle(lifecycle, completed.Value.revision);
            }
            if (lifecycle.Value.phase == "Finalized")
            {
                // A Finalized journal read from disk must record exactly the Completed revision
                // before it can name the file.
                if (lifecycle.Value.currentRevision != completed.Value.revision)
                {
                    throw new RunHistoryConflictException(
                        "Completed Run and Finalized journal revisions differ.");
                }
                lifecycle = WritePublishedLifecycle(lifecycle, completed);
            }
            switch (lifecycle.Value.phase)
            {
                case "Published":
                case "Applied":
                    EnsureCompletedMatchesLifecycle(completed, lifecycle.Value);
                    return lifecycle;
                default:
                    throw new RunHistoryConflictException(
                        "Completed Run cannot resume this journal phase. Phase="
                        + lifecycle.Value.phase);
            }
        }

        /// <summary>
        /// Rebuilds a journal from a Completed Run alone, placing it directly in Published with
        /// Pending progress so that the usual Applied and Retired steps follow. journalRevision
        /// restarts at 1, and no previous hash is passed because no journal file was found.
        /// retiredThroughSequence is one below the run's sequence, floored at zero: sequence 12
        /// gives 11, and sequence 0 gives 0.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> CreatePublishedLifecycleFromCompleted(
            RunHistoryFileReadResult<RunRecordV1> completed)
        {
            var lifecycle = new RunLifecycleV1
            {
                fileType = "LazyWitchFactory.RunLifecycle",
                schemaVersion = 1,
                journalRevision = 1L,
                runHistoryGeneration = completed.Value.runHistoryGeneration.Clone(),
                phase = "Published",
                runId = completed.Value.runId,
                localSequenceNumber = completed.Value.localSequenceNumber,
                currentRevision = completed.Value.revision,
                completedFileName = Path.GetFileName(completed.Path),
                completedSha256 = completed.FileSha256,
                progressDisposition = "Pending",
                retirementDisposition = "Normal",
                retiredThroughSequence = Math.Max(0L, completed.Value.localSequenceNumber - 1L)
            };
            return _fileStore.WriteLifecycle(lifecycle, null);
        }

        /// <summary>
        /// Each Write*Lifecycle helper clones the previous journal, raises journalRevision by one
        /// with overflow checking, changes only its phase's fields, and writes against the previous
        /// file's hash. This produces the adjacent-revision pairs that ValidateLifecycleCopies
        /// accepts. Finalizing clears any Completed identity and resets progress to Pending.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> WriteFinalizedLifecycle(
            RunHistoryFileReadResult<RunLifecycleV1> previous,
            long finalizedRevision)
        {
            var lifecycle = CloneLifecycle(previous.Value);
            lifecycle.journalRevision = checked(lifecycle.journalRevision + 1L);
            lifecycle.phase = "Finalized";
            lifecycle.currentRevision = finalizedRevision;
            lifecycle.completedFileName = null;
            lifecycle.completedSha256 = null;
            lifecycle.progressDisposition = "Pending";
            return _fileStore.WriteLifecycle(lifecycle, previous.FileSha256);
        }

        /// <summary>
        /// Only the file name, without its directory, is stored with the hash.
        /// EnsureCompletedMatchesLifecycle later compares exactly these two values against the file
        /// on disk.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> WritePublishedLifecycle(
            RunHistoryFileReadResult<RunLifecycleV1> previous,
            RunHistoryFileReadResult<RunRecordV1> completed)
        {
            var lifecycle = CloneLifecycle(previous.Value);
            lifecycle.journalRevision = checked(lifecycle.journalRevision + 1L);
            lifecycle.phase = "Published";
            lifecycle.completedFileName = Path.GetFileName(completed.Path);
            lifecycle.completedSha256 = completed.FileSha256;
            lifecycle.progressDisposition = "Pending";
            return _fileStore.WriteLifecycle(lifecycle, previous.FileSha256);
        }

        /// <summary>
        /// The disposition is Counted or NotEligible, as returned by EnsureProgressDisposition.
        /// ValidateLifecycleAdvance requires the Retired journal to keep it unchanged.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> WriteAppliedLifecycle(
            RunHistoryFileReadResult<RunLifecycleV1> previous,
            string progressDisposition)
        {
            var lifecycle = CloneLifecycle(previous.Value);
            lifecycle.journalRevision = checked(lifecycle.journalRevision + 1L);
            lifecycle.phase = "Applied";
            lifecycle.progressDisposition = progressDisposition;
            return _fileStore.WriteLifecycle(lifecycle, previous.FileSha256);
        }

        /// <summary>
        /// retiredThroughSequence moves up to this run's sequence unless it is already higher. For
        /// example, high-water 9 with run sequence 10 gives 10.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> WriteRetiredLifecycle(
            RunHistoryFileReadResult<RunLifecycleV1> previous)
        {
            var lifecycle = CloneLifecycle(previous.Value);
            lifecycle.journalRevision = checked(lifecycle.journalRevision + 1L);
            lifecycle.phase = "Retired";
            lifecycle.retirementDisposition = "Normal";
            lifecycle.retiredThroughSequence = Math.Max(
                lifecycle.retiredThroughSequence,
                lifecycle.localSequenceNumber);
            return _fileStore.WriteLifecycle(lifecycle, previous.FileSha256);
        }

        /// <summary>
        /// Decides the disposition for a newly Published run. An ineligible run is NotEligible with
        /// no progress call. An eligible run is applied to the progress store first and only then
        /// reported as Counted, so the Applied journal never says Counted before the apply has
        /// returned a supported result.
        /// </summary>
        private string EnsureProgressDisposition(RunRecordV1 completed)
        {
            if (!IsEligibleForStatistics(completed))
            {
                return "NotEligible";
            }

            EnsureEligibleProgressApplied(completed);
            return "Counted";
        }

        /// <summary>
        /// Re-checks a disposition already written in the journal against the Completed Run.
        /// Counted requires eligibility and re-applies. NotEligible requires ineligibility. Pending
        /// and any other value throw, because a journal past Published must have resolved it.
        /// </summary>
        private void EnsureProgressMatchesDisposition(RunRecordV1 completed, string progressDisposition)
        {
            switch (progressDisposition)
            {
                case "Counted":
                    if (!IsEligibleForStatistics(completed))
                    {
                        throw new RunHistoryConflictException(
                            "A Counted lifecycle references a Run that is not eligible for statistics.");
                    }
                    EnsureEligibleProgressApplied(completed);
                    return;
                case "NotEligible":
                    if (IsEligibleForStatistics(completed))
                    {
                        throw new RunHistoryConflictException(
                            "A NotEligible lifecycle references a Run that is eligible for statistics.");
                    }
                    return;
                default:
                    throw new RunHistoryConflictException(
                        "A completed lifecycle has an unresolved Progress disposition. Disposition="
                        + progressDisposition);
            }
        }

        private void EnsureEligibleProgressApplied(RunRecordV1 completed)
        {
            // The progress store receives its own copy of the record, apart from the one used for
            // the receipt.
            var result = _progressStore.EnsureEligibleRunApplied(CloneRun(completed));
            // AlreadyApplied is accepted alongside Applied, so re-running settlement after an
            // interruption does not fail on progress already counted.
            if (result != RunProgressApplyResult.Applied
                && result != RunProgressApplyResult.AlreadyApplied)
            {
                throw new InvalidOperationException(
                    $"Unsupported Progress apply result. Result={result}");
            }
        }

        /// <summary>
        /// Returns false only when countsForStatistics is off. A run flagged for statistics must
        /// also be the Common build, have a defined non-tutorial game mode, and have a difficulty
        /// ordered after Takeover. It must carry a valid SpecialMission ID exactly when the mode is
        /// SpecialMission, and it must not have a debug end reason. Any breach throws rather than
        /// quietly leaving the run out of statistics.
        /// </summary>
        private static bool IsEligibleForStatistics(RunRecordV1 run)
        {
            if (!run.countsForStatistics)
            {
                return false;
            }
            if (!string.Equals(run.buildVariant, "Common", StringComparison.Ordinal))
            {
                throw new RunHistoryConflictException(
                    "A statistics-eligible Run must belong to the Common build.");
            }
            // The ID must be the exact member name, so a numeric string or different casing fails
            // here.
            if (!TryParseDefinedEnumId(run.gameModeId, out GameState.GameMode gameMode)
                || gameMode == GameState.GameMode.TutorialGame)
            {
                throw new RunHistoryConflictException(
                    "A statistics-eligible Run has an invalid GameMode ID.");
            }
            // This compares by the enum's underlying order, so Takeover and any member ordered
            // before it are rejected.
            if (!TryParseDefinedEnumId(
                    run.difficultyId,
                    out GameState.Difficulty difficulty)
                || difficulty <= GameState.Difficulty.Takeover)
            {
                throw new RunHistoryConflictException(
                    "A statistics-eligible Run has an invalid Difficulty ID.");
            }
            if (gameMode == GameState.GameMode.SpecialMission)
            {
                if (!TryParseDefinedEnumId(
                        run.specialMissionId,
                        out GameRule.SpecialMission.MissionType missionType)
                    || missionType == GameRule.SpecialMission.MissionType.Undefined
                    || missionType == GameRule.SpecialMission.MissionType.Num)
                {
                    throw new RunHistoryConflictException(
                        "A statistics-eligible SpecialMission Run has an invalid SpecialMission ID.");
                }
            }
            else if (run.specialMissionId != null)
            {
                throw new RunHistoryConflictException(
                    "A non-SpecialMission statistics key unexpectedly has a SpecialMission ID.");
            }

            // CreateFinalizedRun already clears countsForStatistics for DebugWin and DebugLose, so
            // a debug end reason that reaches here contradicts that rule.
            return run.endReason switch
            {
                "DebugWin" or "DebugLose" => throw new RunHistoryConflictException(
                    "A debug Run cannot remain statistics-eligible."),
                _ => true
            };
        }

        /// <summary>
        /// Returns a Finalized copy of an InProgress record with its revision raised by one; the
        /// input record is not modified. Without a context, the run is recorded as an Interrupted
        /// defeat as of its last checkpoint. With a context, it takes the end reason and result,
        /// the elapsed time, a final snapshot, and each supplied telemetry list merged over the
        /// stored one. The finalize time is the latest of the clock, the context's end time and the
        /// last checkpoint.
        /// </summary>
        private RunRecordV1 CreateFinalizedRun(
            RunRecordV1 current,
            GameEndContext explicitEndContext)
        {
            var finalized = CloneRun(current);
            // lastCheckpointAtUtc must be a round-trip O string, or ParseExact throws before
            // anything is changed.
            var lastCheckpoint = ParseUtc(current.lastCheckpointAtUtc);
            var finalizedAt = _clock.UtcNow.ToUniversalTime();
            var explicitEndMoment = explicitEndContext?.EndedAtUtc?.ToUniversalTime();
            // For example, with clock 10:00:05, context end 10:00:07 and checkpoint 10:00:06,
            // finalizedAt becomes 10:00:07. A checkpoint at 10:00:09 would lift it to 10:00:09.
            if (explicitEndMoment.HasValue && finalizedAt < explicitEndMoment.Value)
            {
                finalizedAt = explicitEndMoment.Value;
            }
            if (finalizedAt < lastCheckpoint)
            {
                finalizedAt = lastCheckpoint;
            }
            var finalizedAtUtc = finalizedAt.ToString("O", CultureInfo.InvariantCulture);

            finalized.revision = checked(finalized.revision + 1L);
            finalized.status = "Finalized";
            finalized.finalizedAtUtc = finalizedAtUtc;

            // With no context, the run gets the Interrupted defeat shape: no end time,
            // recoveryDetectedAtUtc set to the finalize time, and both completeness markers set to
            // LastCheckpointOnly.
            if (explicitEndContext == null)
            {
                finalized.result = "Defeat";
                finalized.endReason = "Interrupted";
                finalized.endedAtUtc = null;
                finalized.recoveryDetectedAtUtc = finalizedAtUtc;
                finalized.snapshotCompleteness = "LastCheckpointOnly";
                if (finalized.statsSnapshot != null)
                {
                    finalized.statsSnapshot.completeness = "LastCheckpointOnly";
                }
                // Tax slots whose start the recorded elapsed time has passed are marked applied,
                // even though there was no live observation of them.
                ApplyTimeDerivedTaxExecutionObservations(finalized);
                return finalized;
            }

            // The end moment is the context's time, or the finalize time when the context has
            // none, and is never earlier than the last checkpoint.
            var endMoment = explicitEndMoment ?? finalizedAt;
            if (endMoment < lastCheckpoint)
            {
                endMoment = lastCheckpoint;
            }
            var endedAtUtc = endMoment.ToString("O", CultureInfo.InvariantCulture);
            finalized.endedAtUtc = endedAtUtc;
            finalized.endReason = ToSchemaEndReason(explicitEndContext.Reason);
            // Only Cleared and DebugWin give Victory. Every other reason, including
            // ReturnedToTitle and ApplicationQuit, gives Defeat.
            finalized.result = explicitEndContext.Reason switch
            {
                GameEndReason.Cleared or GameEndReason.DebugWin => "Victory",
                _ => "Defeat"
            };
            // Only an Interrupted reason also stamps the recovery time, and it uses the same
            // string as the end time.
            finalized.recoveryDetectedAtUtc =
                explicitEndContext.Reason == GameEndReason.Interrupted ? endedAtUtc : null;
            // Debug ends are always removed from statistics here, and IsEligibleForStatistics
            // relies on this.
            if (explicitEndContext.Reason == GameEndReason.DebugWin
                || explicitEndContext.Reason == GameEndReason.DebugLose)
            {
                finalized.countsForStatistics = false;
            }

            // Elapsed time may only grow. A context reporting 120 s against a stored 150 s throws,
            // while 150 s or more replaces the stored value. An omitted value keeps the stored
            // time.
            if (explicitEndContext.ElapsedGameplaySeconds.HasValue
                && explicitEndContext.ElapsedGameplaySeconds.Value < finalized.elapsedGameplaySeconds)
            {
                throw new ArgumentException(
                    "A final Run observation cannot regress elapsed gameplay time.",
                    nameof(explicitEndContext));
            }

            if (explicitEndContext.ElapsedGameplaySeconds.HasValue)
            {
                finalized.elapsedGameplaySeconds =
                    explicitEndContext.ElapsedGameplaySeconds.Value;
            }
            // Each supplied list must extend the stored one: stored entries must reappear
            // unchanged at the same index, and only new entries may follow. A null list leaves the
            // stored list as it is.
            if (explicitEndContext.RepaymentMilestones != null)
            {
                finalized.repaymentMilestones = MergeRepaymentMilestones(
                    finalized.repaymentMilestones,
                    explicitEndContext.RepaymentMilestones);
            }
            if (explicitEndContext.PactHistory != null)
            {
                finalized.pactHistory = MergePactHistory(
                    finalized.pactHistory,
                    explicitEndContext.PactHistory);
            }
            if (explicitEndContext.CompletedTrades != null)
            {
                finalized.completedTrades = MergeCompletedTrades(
                    finalized.completedTrades,
                    explicitEndContext.CompletedTrades);
            }
            // Lease history is accepted only by records that carry a lease list.
            if (explicitEndContext.LeaseHistory != null)
            {
                // V2 and V3 both derive from V1 only, and V4 derives from V3, so V4 is matched as
                // V3 below.
                switch (finalized)
                {
                    case RunRecordV2 runV2:
                        runV2.leaseHistory = MergeLeaseHistory(
                            runV2.leaseHistory,
                            explicitEndContext.LeaseHistory);
                        break;
                    case RunRecordV3 runV3:
                        runV3.leaseHistory = MergeLeaseHistory(
                            runV3.leaseHistory,
                            explicitEndContext.LeaseHistory);
                        break;
                    default:
                        throw new RunHistoryConflictException(
                            "A Run V1 record cannot accept Lease history.");
                }
            }
            // Pact telemetry needs a V3 record, and a V4 record qualifies because it derives from
            // V3.
            if (explicitEndContext.PactAcquisitionContexts != null
                || explicitEndContext.PactOfferEvents != null)
            {
                if (finalized is not RunRecordV3 runV3)
                {
                    throw new RunHistoryConflictException(
                        "Only a Run V3 record can accept Pact telemetry.");
                }
                if (explicitEndContext.PactAcquisitionContexts != null)
                {
                    runV3.pactAcquisitionContexts = MergePactAcquisitionContexts(
                        runV3.pactAcquisitionContexts,
                        explicitEndContext.PactAcquisitionContexts);
                }
                if (explicitEndContext.PactOfferEvents != null)
                {
                    runV3.pactOfferEvents = MergePactOfferEvents(
                        runV3.pactOfferEvents,
                        explicitEndContext.PactOfferEvents);
                }
            }
            // UniqueObject telemetry needs a V4 record, which is the type CreateInitialRun writes.
            if (explicitEndContext.UniqueObjectInstances != null
                || explicitEndContext.UniqueObjectEvents != null)
            {
                if (finalized is not RunRecordV4 runV4)
                {
                    throw new RunHistoryConflictException(
                        "Only a Run V4 record can accept UniqueObject telemetry.");
                }
                if (explicitEndContext.UniqueObjectInstances != null)
                {
                    runV4.uniqueObjectInstances = MergeUniqueObjectInstances(
                        runV4.uniqueObjectInstances,
                        explicitEndContext.UniqueObjectInstances);
                }
                if (explicitEndContext.UniqueObjectEvents != null)
                {
                    runV4.uniqueObjectEvents = MergeUniqueObjectEvents(
                        runV4.uniqueObjectEvents,
                        explicitEndContext.UniqueObjectEvents);
                }
            }

            // A final snapshot moves lastCheckpointAtUtc to the end time and replaces the stored
            // snapshot with a copy. Without one, any existing snapshot is kept but marked
            // LastCheckpointOnly.
            if (explicitEndContext.FinalStatsSnapshot != null)
            {
                finalized.lastCheckpointAtUtc = endedAtUtc;
                finalized.statsSnapshot = CloneStats(explicitEndContext.FinalStatsSnapshot);
                finalized.snapshotCompleteness = "Final";
            }
            else
            {
                finalized.snapshotCompleteness = "LastCheckpointOnly";
                if (finalized.statsSnapshot != null)
                {
                    finalized.statsSnapshot.completeness = "LastCheckpointOnly";
                }
            }

            ApplyTimeDerivedTaxExecutionObservations(finalized);
            return finalized;
        }

        /// <summary>
        /// Marks tax slots as applied when the recorded elapsed time shows that their start was
        /// reached. secondsRemaining is 1800 minus elapsed, floored at zero: 600 s elapsed gives
        /// 1200, and 2000 s gives 0. Each newly applied slot is marked enabled at activation and
        /// gets an activation time. Slots already applied keep their stored values.
        /// </summary>
        private static void ApplyTimeDerivedTaxExecutionObservations(RunRecordV1 value)
        {
            if (value.taxSlots.Length == 0) { return; }

            var secondsRemaining = (float)Math.Max(
                0.0,
                1800.0 - value.elapsedGameplaySeconds);
            foreach (var taxSlot in value.taxSlots)
            {
                if (taxSlot.wasApplied
                    || !Tax.TaxSlotConstants.HasStarted(taxSlot.slotIndex, secondsRemaining))
                {
                    continue;
                }

                taxSlot.wasApplied = true;
                taxSlot.configuredEnabledAtActivation = true;
                // Math.Min keeps the activation time from exceeding the run's elapsed time when
                // the slot's start boundary lies later.
                taxSlot.activatedAtElapsedGameplaySeconds = Math.Min(
                    value.elapsedGameplaySeconds,
                    Tax.TaxSlotConstants.GetStartBoundaryElapsedGameplaySeconds(
                        taxSlot.slotIndex,
                        1800.0));
            }
        }

        /// <summary>
        /// Rejects a bad context before any lock or file work. Elapsed time may be omitted only for
        /// an Interrupted end that has no final snapshot; when given, it must be finite and
        /// non-negative. A final snapshot must pass RunHistoryValidation, be marked Final, and be
        /// captured no later than the stated elapsed time.
        /// </summary>
        private static void ValidateEndContext(GameEndContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            // This catches values cast from numbers that name no GameEndReason member.
            if (!Enum.IsDefined(typeof(GameEndReason), context.Reason))
            {
                throw new ArgumentOutOfRangeException(nameof(context));
            }
            if (!context.ElapsedGameplaySeconds.HasValue)
            {
                if (context.Reason != GameEndReason.Interrupted)
                {
                    throw new ArgumentException(
                        "Only an Interrupted end may omit observed elapsed gameplay time.",
                        nameof(context));
                }
                if (context.FinalStatsSnapshot != null)
                {
                    throw new ArgumentException(
                        "An end with a final Stats Snapshot must include observed elapsed gameplay time.",
                        nameof(context));
                }
                return;
            }

            var elapsedGameplaySeconds = context.ElapsedGameplaySeconds.Value;
            if (elapsedGameplaySeconds < 0.0
                || double.IsNaN(elapsedGameplaySeconds)
                || double.IsInfinity(elapsedGameplaySeconds))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(context),
                    "Elapsed gameplay time must be finite and non-negative.");
            }

            if (context.FinalStatsSnapshot == null)
            {
                return;
            }

            // Each check below runs only if the earlier ones passed, so the exception reports the
            // first reason found.
            var snapshotError = RunHistoryValidation.ValidateStatsSnapshot(
                context.FinalStatsSnapshot);
            if (snapshotError == null
                && context.FinalStatsSnapshot.completeness != "Final")
            {
                snapshotError = "StatsCompletenessIsNotFinal";
            }
            // For example, a snapshot captured at 301 s with elapsed time 300 s fails as
            // CaptureAfterRunEnd, while equal values pass.
            if (snapshotError == null
                && context.FinalStatsSnapshot.capturedAtElapsedGameplaySeconds
                    > elapsedGameplaySeconds)
            {
                snapshotError = "CaptureAfterRunEnd";
            }
            if (snapshotError != null)
            {
                throw new ArgumentException(
                    "FinalStatsSnapshot is not a canonical final snapshot. Reason=" + snapshotError,
                    nameof(context));
            }
        }

        /// <summary>
        /// A reset intent blocks every settlement path. BeginRunAccepted makes the same check with
        /// its own message.
        /// </summary>
        private void EnsureResetIsNotInProgress()
        {
            if (_fileStore.HasResetIntent())
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.ResetInProgress,
                    "Run finalization cannot mutate files while a Run history reset intent remains.");
            }
        }

        /// <summary>
        /// Settlement stops when any Completed file is unreadable or any identities conflict. It
        /// throws before any journal or CurrentRun write happens.
        /// </summary>
        private static void EnsureCompletedCatalogCanMutate(RunHistoryCompletedCatalog catalog)
        {
            if (catalog.HasUnreadableFiles)
            {
                throw new RunHistoryStorageException(
                    "A Completed Run could not be read safely.");
            }
            if (catalog.Conflicts.Count > 0)
            {
                throw new RunHistoryConflictException(
                    "Completed Run identities conflict; no state was retired.");
            }
        }

        /// <summary>
        /// Returns the supported Completed file whose run ID (case-insensitive) and sequence match
        /// the pending run. It returns null when none matches or when neither a journal nor a
        /// CurrentRun exists. SingleOrDefault throws if two files match.
        /// </summary>
        private static RunHistoryFileReadResult<RunRecordV1> FindCompletedForPendingRun(
            RunHistoryCompletedCatalog catalog,
            RunLifecycleV1 lifecycle,
            RunRecordV1 current)
        {
            // The journal's identity wins, and the CurrentRun's is used only when there is no
            // journal.
            var runId = lifecycle?.runId ?? current?.runId;
            var sequence = lifecycle?.localSequenceNumber ?? current?.localSequenceNumber;
            if (runId == null || !sequence.HasValue)
            {
                return null;
            }
            return catalog.SupportedFiles.SingleOrDefault(candidate =>
                string.Equals(candidate.Value.runId, runId, StringComparison.OrdinalIgnoreCase)
                && candidate.Value.localSequenceNumber == sequence.Value);
        }

        /// <summary>
        /// A CurrentRun that differs from the journal is tolerated only beside a Retired journal,
        /// at or below its high-water. A Completed Run must always match the journal.
        /// </summary>
        private void EnsurePendingIdentitiesDoNotConflict(
            RunLifecycleV1 lifecycle,
            RunRecordV1 current,
            RunRecordV1 completed)
        {
            if (current != null && !IsSameRun(lifecycle, current))
            {
                if (lifecycle.phase == "Retired"
                    && current.localSequenceNumber <= lifecycle.retiredThroughSequence)
                {
                    return;
                }
                throw new RunHistoryConflictException(
                    "RunLifecycle and CurrentRun identities conflict.");
            }
            if (completed != null)
            {
                EnsureSameRun(lifecycle, completed, "RunLifecycle and Completed Run");
            }
        }

        /// <summary>
        /// Checks a Completed Run against the journal and this service: same identity, Finalized
        /// status, the expected build variant and this service's generation. Once the journal has
        /// named a file (Published, Applied or a Normal retirement), the file name
        /// (case-insensitive) and the SHA-256 (exact) must both match what the journal recorded.
        /// </summary>
        private void EnsureCompletedMatchesLifecycle(
            RunHistoryFileReadResult<RunRecordV1> completed,
            RunLifecycleV1 lifecycle)
        {
            EnsureSameRun(lifecycle, completed.Value, "RunLifecycle and Completed Run");
            if (completed.Value.status != "Finalized")
            {
                throw new RunHistoryConflictException("A Completed Run is not Finalized.");
            }
            if (!string.Equals(
                    completed.Value.buildVariant,
                    _expectedBuildVariant,
                    StringComparison.Ordinal))
            {
                throw new RunHistoryConflictException(
                    "A Completed Run belongs to a different Build Variant.");
            }
            if (!IsSameGeneration(completed.Value.runHistoryGeneration, _generation))
            {
                throw new RunHistoryConflictException(
                    "A Completed Run belongs to a different Progress generation.");
            }
            switch (lifecycle.phase)
            {
                case "Published":
                case "Applied":
                case "Retired"
                    when lifecycle.retirementDisposition == "Normal":
                    if (!string.Equals(
                            lifecycle.completedFileName,
                            Path.GetFileName(completed.Path),
                            StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(
                            lifecycle.completedSha256,
                            completed.FileSha256,
                            StringComparison.Ordinal))
                    {
                        throw new RunHistoryConflictException(
                            "RunLifecycle references different Completed bytes.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Both overloads define the same run as the same run ID (case-insensitive), the same local
        /// sequence, and the same generation number and ID.
        /// </summary>
        private static void EnsureSameRun(
            RunLifecycleV1 lifecycle,
            RunRecordV1 run,
            string description)
        {
            if (!IsSameRun(lifecycle, run))
            {
                throw new RunHistoryConflictException(description + " identities conflict.");
            }
        }

        private static void EnsureSameRun(
            RunRecordV1 left,
            RunRecordV1 right,
            string description)
        {
            if (!string.Equals(left.runId, right.runId, StringComparison.OrdinalIgnoreCase)
                || left.localSequenceNumber != right.localSequenceNumber
                || !IsSameGeneration(left.runHistoryGeneration, right.runHistoryGeneration))
            {
                throw new RunHistoryConflictException(description + " identities conflict.");
            }
        }

        /// <summary>
        /// Run details come from the Completed record, while the file name, hash and progress
        /// disposition come from the journal.
        /// </summary>
        private static RunFinalizeReceipt CreateReceipt(
            RunLifecycleV1 lifecycle,
            RunRecordV1 completed)
        {
            return new RunFinalizeReceipt(
                completed.runId,
                completed.localSequenceNumber,
                completed.endReason,
                lifecycle.completedFileName,
                lifecycle.completedSha256,
                lifecycle.progressDisposition);
        }

        /// <summary>
        /// Each GameEndReason maps to the identical string stored in records, and any other value
        /// throws.
        /// </summary>
        private static string ToSchemaEndReason(GameEndReason reason)
        {
            return reason switch
            {
                GameEndReason.Cleared => "Cleared",
                GameEndReason.DefeatTimeUp => "DefeatTimeUp",
                GameEndReason.ReturnedToTitle => "ReturnedToTitle",
                GameEndReason.ApplicationQuit => "ApplicationQuit",
                GameEndReason.DebugWin => "DebugWin",
                GameEndReason.DebugLose => "DebugLose",
                GameEndReason.Interrupted => "Interrupted",
                _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
            };
        }

        /// <summary>
        /// Only the round-trip O format is accepted. With AssumeUniversal and AdjustToUniversal, a
        /// string without an offset is read as UTC, and the result always has a zero offset.
        /// </summary>
        private static DateTimeOffset ParseUtc(string value)
        {
            return DateTimeOffset.ParseExact(
                value,
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// A string is accepted only if it parses, names a defined member and equals that member's
        /// name exactly. For a member named Hard, the string Hard passes, while hard fails to parse
        /// and a numeric string such as 2 fails the final name comparison.
        /// </summary>
        private static bool TryParseDefinedEnumId<T>(string value, out T parsed)
            where T : struct, Enum
        {
            if (!Enum.TryParse(value, ignoreCase: false, out parsed) || !Enum.IsDefined(typeof(T), parsed))
            {
                return false;
            }

            return string.Equals(parsed.ToString(), value, StringComparison.Ordinal);
        }

        /// <summary>
        /// Passes every property of the given context to a new GameEndContext, so the cached value
        /// is a separate instance from the caller's.
        /// </summary>
        private static GameEndContext CloneEndContext(GameEndContext value)
        {
            return new GameEndContext(
                value.Reason,
                value.ElapsedGameplaySeconds,
                value.FinalStatsSnapshot,
                value.EndedAtUtc,
                value.RepaymentMilestones,
                value.PactHistory,
                value.LeaseHistory,
                value.PactAcquisitionContexts,
                value.PactOfferEvents,
                value.CompletedTrades,
                value.UniqueObjectInstances,
                value.UniqueObjectEvents);
        }

        /// <summary>
        /// This is the merge rule shared by every telemetry list. The stored list must exist, the
        /// observed list may not be shorter, and each stored index must compare equal to the
        /// observed one. For example, stored [A, B] with observed [A, B, C] returns a copy of [A,
        /// B, C], while observed [A, X] or [A] throws.
        /// </summary>
        private static RunRepaymentMilestoneV1[] MergeRepaymentMilestones(
            IReadOnlyList<RunRepaymentMilestoneV1> current,
            IReadOnlyList<RunRepaymentMilestoneV1> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException("Current repayment milestones are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final repayment observation cannot remove a durable milestone.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSameRepaymentMilestone(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final repayment observation changed a durable milestone. Index="
                        + index);
                }
            }

            return CloneRepaymentMilestones(observed);
        }

        /// <summary>
        /// Compares field by field. Two nulls match, while a null against a value does not. The
        /// double is compared with Equals, so NaN matches NaN.
        /// </summary>
        private static bool AreSameRepaymentMilestone(
            RunRepaymentMilestoneV1 left,
            RunRepaymentMilestoneV1 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }
            return left.order == right.order
                   && string.Equals(left.requirementType, right.requirementType, StringComparison.Ordinal)
                   && string.Equals(left.requirementId, right.requirementId, StringComparison.Ordinal)
                   && left.requiredCount == right.requiredCount
                   && left.completedAtElapsedGameplaySeconds.Equals(right.completedAtElapsedGameplaySeconds)
                   && left.targetRepaymentCountAfterCompletion
                       == right.targetRepaymentCountAfterCompletion;
        }

        /// <summary>
        /// Each item becomes a new object, and null items stay null.
        /// </summary>
        private static RunRepaymentMilestoneV1[] CloneRepaymentMilestones(
            IEnumerable<RunRepaymentMilestoneV1> values)
        {
            return values.Select(item => item == null ? null : new RunRepaymentMilestoneV1
            {
                order = item.order,
                requirementType = item.requirementType,
                requirementId = item.requirementId,
                requiredCount = item.requiredCount,
                completedAtElapsedGameplaySeconds = item.completedAtElapsedGameplaySeconds,
                targetRepaymentCountAfterCompletion = item.targetRepaymentCountAfterCompletion
            }).ToArray();
        }

        /// <summary>
        /// Follows the MergeRepaymentMilestones rule, comparing entries with
        /// AreSamePactHistoryEntry.
        /// </summary>
        private static RunPactHistoryEntryV1[] MergePactHistory(
            IReadOnlyList<RunPactHistoryEntryV1> current,
            IReadOnlyList<RunPactHistoryEntryV1> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException("Current Pact history is missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final Pact history observation cannot remove a durable entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSamePactHistoryEntry(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final Pact history observation changed a durable entry. Index="
                        + index);
                }
            }

            return ClonePactHistory(observed);
        }

        /// <summary>
        /// Follows the same rule, comparing entries with AreSameLeaseHistoryEntry; V2-based and
        /// V3-based records both use it.
        /// </summary>
        private static RunLeaseHistoryEntryV2[] MergeLeaseHistory(
            IReadOnlyList<RunLeaseHistoryEntryV2> current,
            IReadOnlyList<RunLeaseHistoryEntryV2> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException("Current Lease history is missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final Lease history observation cannot remove a durable entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSameLeaseHistoryEntry(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final Lease history observation changed a durable entry. Index="
                        + index);
                }
            }

            return CloneLeaseHistory(observed);
        }

        /// <summary>
        /// Follows the same rule, comparing entries with AreSameCompletedTrade.
        /// </summary>
        private static RunCompletedTradeV1[] MergeCompletedTrades(
            IReadOnlyList<RunCompletedTradeV1> current,
            IReadOnlyList<RunCompletedTradeV1> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException("Current completed Trades are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final completed Trade observation cannot remove an entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSameCompletedTrade(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final completed Trade observation changed a durable entry. Index="
                        + index);
                }
            }

            return CloneCompletedTrades(observed);
        }

        /// <summary>
        /// Follows the same rule, but compares whole serialized entries, so the nested demands and
        /// rewards must also be unchanged.
        /// </summary>
        private static RunUniqueObjectInstanceV4[] MergeUniqueObjectInstances(
            IReadOnlyList<RunUniqueObjectInstanceV4> current,
            IReadOnlyList<RunUniqueObjectInstanceV4> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException(
                    "Current UniqueObject instances are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final UniqueObject instance observation cannot remove an entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSameContractValue(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final UniqueObject instance observation changed a durable entry. Index="
                        + index);
                }
            }

            return CloneUniqueObjectInstances(observed);
        }

        /// <summary>
        /// Follows the same serialized comparison as the instance merge, applied to UniqueObject
        /// events.
        /// </summary>
        private static RunUniqueObjectEventV4[] MergeUniqueObjectEvents(
            IReadOnlyList<RunUniqueObjectEventV4> current,
            IReadOnlyList<RunUniqueObjectEventV4> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException(
                    "Current UniqueObject events are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final UniqueObject event observation cannot remove an entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSameContractValue(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final UniqueObject event observation changed a durable entry. Index="
                        + index);
                }
            }

            return CloneUniqueObjectEvents(observed);
        }

        private static bool AreSameCompletedTrade(
            RunCompletedTradeV1 left,
            RunCompletedTradeV1 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }
            return string.Equals(left.tradeId, right.tradeId, StringComparison.Ordinal)
                   && left.completionOrder == right.completionOrder
                   && left.completedAfterRepaymentCount == right.completedAfterRepaymentCount
                   && left.completedAtElapsedGameplaySeconds.Equals(
                       right.completedAtElapsedGameplaySeconds);
        }

        /// <summary>
        /// Compares two entries by their serialized output, so any difference in a serialized
        /// field, including inside nested arrays, counts as a change.
        /// </summary>
        private static bool AreSameContractValue<T>(T left, T right)
            where T : class
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }
            return RunHistoryJsonCodec.Serialize(left).SequenceEqual(
                RunHistoryJsonCodec.Serialize(right));
        }

        /// <summary>
        /// Follows the prefix-extension rule, comparing entries with AreSamePactAcquisitionContext.
        /// </summary>
        private static RunPactAcquisitionContextV3[] MergePactAcquisitionContexts(
            IReadOnlyList<RunPactAcquisitionContextV3> current,
            IReadOnlyList<RunPactAcquisitionContextV3> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException(
                    "Current Pact acquisition contexts are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final Pact acquisition contexts cannot remove an entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSamePactAcquisitionContext(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final Pact acquisition contexts changed a durable entry. Index="
                        + index);
                }
            }

            return ClonePactAcquisitionContexts(observed);
        }

        /// <summary>
        /// Follows the prefix-extension rule, comparing entries with AreSamePactOfferEvent, which
        /// also descends into options and grant results.
        /// </summary>
        private static RunPactOfferEventV3[] MergePactOfferEvents(
            IReadOnlyList<RunPactOfferEventV3> current,
            IReadOnlyList<RunPactOfferEventV3> observed)
        {
            if (current == null)
            {
                throw new RunHistoryConflictException("Current Pact offer events are missing.");
            }
            if (observed == null)
            {
                throw new ArgumentNullException(nameof(observed));
            }
            if (observed.Count < current.Count)
            {
                throw new RunHistoryConflictException(
                    "The final Pact offer events cannot remove an entry.");
            }

            for (var index = 0; index < current.Count; index++)
            {
                if (!AreSamePactOfferEvent(current[index], observed[index]))
                {
                    throw new RunHistoryConflictException(
                        "The final Pact offer events changed a durable entry. Index=" + index);
                }
            }

            return ClonePactOfferEvents(observed);
        }

        private static bool AreSamePactHistoryEntry(
            RunPactHistoryEntryV1 left,
            RunPactHistoryEntryV1 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }
            return string.Equals(left.pactId, right.pactId, StringComparison.Ordinal)
                   && left.acquisitionOrder == right.acquisitionOrder
                   && left.acquiredAfterRepaymentCount == right.acquiredAfterRepaymentCount
                   && left.acquiredAtElapsedGameplaySeconds.Equals(
                       right.acquiredAtElapsedGameplaySeconds);
        }

        private static bool AreSameLeaseHistoryEntry(
            RunLeaseHistoryEntryV2 left,
            RunLeaseHistoryEntryV2 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            return string.Equals(left.leaseId, right.leaseId, StringComparison.Ordinal)
                   && left.executionOrder == right.executionOrder
                   && left.executedAfterRepaymentCount == right.executedAfterRepaymentCount
                   && left.executedAtElapsedGameplaySeconds.Equals(
                       right.executedAtElapsedGameplaySeconds)
                   && left.targetProgressIncrease == right.targetProgressIncrease;
        }

        private static bool AreSamePactAcquisitionContext(
            RunPactAcquisitionContextV3 left,
            RunPactAcquisitionContextV3 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            return left.acquisitionOrder == right.acquisitionOrder
                && string.Equals(
                    left.sourceType,
                    right.sourceType,
                    StringComparison.Ordinal)
                && string.Equals(left.sourceId, right.sourceId, StringComparison.Ordinal)
                && left.offerOrder == right.offerOrder;
        }

        /// <summary>
        /// Compares the scalar fields first. It then requires both options arrays and both
        /// bonusGrantResults arrays to be present with equal lengths before comparing them item by
        /// item. A null array on either side makes the events differ.
        /// </summary>
        private static bool AreSamePactOfferEvent(
            RunPactOfferEventV3 left,
            RunPactOfferEventV3 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            if (left.offerOrder != right.offerOrder
                || left.offeredAfterRepaymentCount != right.offeredAfterRepaymentCount
                || !string.Equals(left.resolution, right.resolution, StringComparison.Ordinal)
                || left.selectedOptionIndex != right.selectedOptionIndex
                || left.acquisitionOrder != right.acquisitionOrder)
            {
                return false;
            }
            // Unlike item slots, whole arrays that are null never match, even when both sides are
            // null.
            if (left.options == null || right.options == null
                || left.options.Length != right.options.Length
                || left.bonusGrantResults == null || right.bonusGrantResults == null
                || left.bonusGrantResults.Length != right.bonusGrantResults.Length)
            {
                return false;
            }

            for (var index = 0; index < left.options.Length; index++)
            {
                if (!AreSamePactOfferOption(left.options[index], right.options[index]))
                {
                    return false;
                }
            }
            for (var index = 0; index < left.bonusGrantResults.Length; index++)
            {
                if (!AreSamePactBonusGrantResult(
                        left.bonusGrantResults[index],
                        right.bonusGrantResults[index]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same pattern one level down: the offeredBonuses arrays must both be present and of equal
        /// length, and null bonus slots match only each other.
        /// </summary>
        private static bool AreSamePactOfferOption(
            RunPactOfferOptionV3 left,
            RunPactOfferOptionV3 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }
            if (!string.Equals(left.pactId, right.pactId, StringComparison.Ordinal)
                || !string.Equals(
                    left.optionType,
                    right.optionType,
                    StringComparison.Ordinal)
                || left.offeredBonuses == null || right.offeredBonuses == null
                || left.offeredBonuses.Length != right.offeredBonuses.Length)
            {
                return false;
            }

            for (var index = 0; index < left.offeredBonuses.Length; index++)
            {
                var leftBonus = left.offeredBonuses[index];
                var rightBonus = right.offeredBonuses[index];
                if (leftBonus == null || rightBonus == null)
                {
                    if (!ReferenceEquals(leftBonus, rightBonus)) { return false; }
                    continue;
                }
                if (!string.Equals(
                        leftBonus.bonusType,
                        rightBonus.bonusType,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        leftBonus.rewardKind,
                        rightBonus.rewardKind,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        leftBonus.rewardId,
                        rightBonus.rewardId,
                        StringComparison.Ordinal)
                    || leftBonus.offeredCount != rightBonus.offeredCount)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool AreSamePactBonusGrantResult(
            RunPactBonusGrantResultV3 left,
            RunPactBonusGrantResultV3 right)
        {
            if (left == null || right == null)
            {
                return ReferenceEquals(left, right);
            }

            return string.Equals(
                       left.bonusType,
                       right.bonusType,
                       StringComparison.Ordinal)
                   && string.Equals(
                       left.rewardKind,
                       right.rewardKind,
                       StringComparison.Ordinal)
                   && string.Equals(
                       left.rewardId,
                       right.rewardId,
                       StringComparison.Ordinal)
                   && left.offeredCount == right.offeredCount
                   && left.grantedCount == right.grantedCount;
        }

        private static RunPactHistoryEntryV1[] ClonePactHistory(
            IEnumerable<RunPactHistoryEntryV1> values)
        {
            return values.Select(item => item == null ? null : new RunPactHistoryEntryV1
            {
                pactId = item.pactId,
                acquisitionOrder = item.acquisitionOrder,
                acquiredAfterRepaymentCount = item.acquiredAfterRepaymentCount,
                acquiredAtElapsedGameplaySeconds = item.acquiredAtElapsedGameplaySeconds
            }).ToArray();
        }

        private static RunLeaseHistoryEntryV2[] CloneLeaseHistory(
            IEnumerable<RunLeaseHistoryEntryV2> values)
        {
            return values.Select(item => item == null ? null : new RunLeaseHistoryEntryV2
            {
                leaseId = item.leaseId,
                executionOrder = item.executionOrder,
                executedAfterRepaymentCount = item.executedAfterRepaymentCount,
                executedAtElapsedGameplaySeconds = item.executedAtElapsedGameplaySeconds,
                targetProgressIncrease = item.targetProgressIncrease
            }).ToArray();
        }

        private static RunPactAcquisitionContextV3[] ClonePactAcquisitionContexts(
            IEnumerable<RunPactAcquisitionContextV3> values)
        {
            return values.Select(item => item == null ? null : new RunPactAcquisitionContextV3
            {
                acquisitionOrder = item.acquisitionOrder,
                sourceType = item.sourceType,
                sourceId = item.sourceId,
                offerOrder = item.offerOrder
            }).ToArray();
        }

        private static RunPactOfferEventV3[] ClonePactOfferEvents(
            IEnumerable<RunPactOfferEventV3> values)
        {
            return values.Select(ClonePactOfferEvent).ToArray();
        }

        /// <summary>
        /// Deep-copies an offer event. Options, their offered bonuses and grant results are each
        /// rebuilt, and null arrays and null items are kept as null.
        /// </summary>
        private static RunPactOfferEventV3 ClonePactOfferEvent(RunPactOfferEventV3 item)
        {
            return item == null
                ? null
                : new RunPactOfferEventV3
                {
                    offerOrder = item.offerOrder,
                    offeredAfterRepaymentCount = item.offeredAfterRepaymentCount,
                    options = item.options?.Select(option =>
                        {
                            if (option == null) { return null; }
                            return new RunPactOfferOptionV3
                            {
                                pactId = option.pactId,
                                optionType = option.optionType,
                                offeredBonuses = option.offeredBonuses?.Select(bonus =>
                                {
                                    if (bonus == null) { return null; }
                                    return new RunPactOfferedBonusV3
                                    {
                                        bonusType = bonus.bonusType,
                                        rewardKind = bonus.rewardKind,
                                        rewardId = bonus.rewardId,
                                        offeredCount = bonus.offeredCount
                                    };
                                }).ToArray()
                            };
                        })
                        .ToArray(),
                    resolution = item.resolution,
                    selectedOptionIndex = item.selectedOptionIndex,
                    acquisitionOrder = item.acquisitionOrder,
                    bonusGrantResults = item.bonusGrantResults?.Select(result =>
                    {
                        if (result == null) { return null; }
                        return new RunPactBonusGrantResultV3
                        {
                            bonusType = result.bonusType,
                            rewardKind = result.rewardKind,
                            rewardId = result.rewardId,
                            offeredCount = result.offeredCount,
                            grantedCount = result.grantedCount
                        };
                    }).ToArray()
                };
        }

        private static RunCompletedTradeV1[] CloneCompletedTrades(
            IEnumerable<RunCompletedTradeV1> values)
        {
            return values.Select(item => item == null ? null : new RunCompletedTradeV1
            {
                tradeId = item.tradeId,
                completionOrder = item.completionOrder,
                completedAfterRepaymentCount = item.completedAfterRepaymentCount,
                completedAtElapsedGameplaySeconds = item.completedAtElapsedGameplaySeconds
            }).ToArray();
        }

        /// <summary>
        /// Demands and rewards are copied through helpers that return null for a null array.
        /// </summary>
        private static RunUniqueObjectInstanceV4[] CloneUniqueObjectInstances(
            IEnumerable<RunUniqueObjectInstanceV4> values)
        {
            return values.Select(item => item == null ? null : new RunUniqueObjectInstanceV4
            {
                spawnOrder = item.spawnOrder,
                objectType = item.objectType,
                objectId = item.objectId,
                rarityId = item.rarityId,
                patronId = item.patronId,
                spawnedAfterRepaymentCount = item.spawnedAfterRepaymentCount,
                spawnedAtElapsedGameplaySeconds = item.spawnedAtElapsedGameplaySeconds,
                demands = CloneUniqueObjectDemands(item.demands),
                rewards = CloneUniqueObjectRewards(item.rewards)
            }).ToArray();
        }

        private static RunUniqueObjectEventV4[] CloneUniqueObjectEvents(
            IEnumerable<RunUniqueObjectEventV4> values)
        {
            return values.Select(item => item == null ? null : new RunUniqueObjectEventV4
            {
                eventOrder = item.eventOrder,
                objectType = item.objectType,
                objectId = item.objectId,
                eventType = item.eventType,
                cycleOrder = item.cycleOrder,
                occurredAfterRepaymentCount = item.occurredAfterRepaymentCount,
                occurredAtElapsedGameplaySeconds = item.occurredAtElapsedGameplaySeconds,
                demands = CloneUniqueObjectDemands(item.demands),
                rewards = CloneUniqueObjectRewards(item.rewards)
            }).ToArray();
        }

        private static RunUniqueObjectDemandV4[] CloneUniqueObjectDemands(
            IEnumerable<RunUniqueObjectDemandV4> values)
        {
            return values?.Select(item => item == null ? null :
                new RunUniqueObjectDemandV4
                {
                    demandType = item.demandType,
                    demandedId = item.demandedId,
                    currentCount = item.currentCount,
                    goalCount = item.goalCount
                }).ToArray();
        }

        private static RunUniqueObjectRewardV4[] CloneUniqueObjectRewards(
            IEnumerable<RunUniqueObjectRewardV4> values)
        {
            return values?.Select(item => item == null ? null :
                new RunUniqueObjectRewardV4
                {
                    rewardType = item.rewardType,
                    rewardId = item.rewardId,
                    configuredCount = item.configuredCount,
                    grantedId = item.grantedId,
                    grantedCount = item.grantedCount
                }).ToArray();
        }

        /// <summary>
        /// Copies every journal field into a new instance, including a clone of the generation, so
        /// the Write*Lifecycle helpers can edit the copy without changing the read result.
        /// </summary>
        private static RunLifecycleV1 CloneLifecycle(RunLifecycleV1 value)
        {
            return new RunLifecycleV1
            {
                fileType = value.fileType,
                schemaVersion = value.schemaVersion,
                journalRevision = value.journalRevision,
                runHistoryGeneration = value.runHistoryGeneration.Clone(),
                phase = value.phase,
                runId = value.runId,
                localSequenceNumber = value.localSequenceNumber,
                currentRevision = value.currentRevision,
                completedFileName = value.completedFileName,
                completedSha256 = value.completedSha256,
                progressDisposition = value.progressDisposition,
                retirementDisposition = value.retirementDisposition,
                retiredThroughSequence = value.retiredThroughSequence
            };
        }

        /// <summary>
        /// Copies a record and keeps its concrete version. V4 is tested first, so a V4 record is
        /// never cut down to V3.
        /// </summary>
        private static RunRecordV1 CloneRun(RunRecordV1 value)
        {
            RunRecordV1 clone = value is RunRecordV4
                ? new RunRecordV4()
                : value is RunRecordV3 ? new RunRecordV3()
                : value is RunRecordV2 ? new RunRecordV2() : new RunRecordV1();
            clone.fileType = value.fileType;
            clone.schemaVersion = value.schemaVersion;
            clone.runId = value.runId;
            clone.localSequenceNumber = value.localSequenceNumber;
            clone.runHistoryGeneration = value.runHistoryGeneration.Clone();
            clone.revision = value.revision;
            clone.writerAppVersion = value.writerAppVersion;
            clone.buildVariant = value.buildVariant;
            clone.startedAtUtc = value.startedAtUtc;
            clone.lastCheckpointAtUtc = value.lastCheckpointAtUtc;
            clone.endedAtUtc = value.endedAtUtc;
            clone.finalizedAtUtc = value.finalizedAtUtc;
            clone.recoveryDetectedAtUtc = value.recoveryDetectedAtUtc;
            clone.snapshotCompleteness = value.snapshotCompleteness;
            clone.status = value.status;
            clone.result = value.result;
            clone.endReason = value.endReason;
            clone.countsForStatistics = value.countsForStatistics;
            clone.elapsedGameplaySeconds = value.elapsedGameplaySeconds;
            clone.gameModeId = value.gameModeId;
            clone.difficultyId = value.difficultyId;
            clone.specialMissionId = value.specialMissionId;
            clone.attemptNumberAtStart = value.attemptNumberAtStart;
            // These base arrays are copied without null checks, so patronIds, repaymentMilestones,
            // taxSlots, pactHistory and completedTrades must be non-null here. CreateInitialRun
            // fills them with empty arrays.
            clone.patronIds = (string[])value.patronIds.Clone();
            clone.repaymentMilestones = value.repaymentMilestones.Select(item => new RunRepaymentMilestoneV1
            {
                order = item.order,
                requirementType = item.requirementType,
                requirementId = item.requirementId,
                requiredCount = item.requiredCount,
                completedAtElapsedGameplaySeconds = item.completedAtElapsedGameplaySeconds,
                targetRepaymentCountAfterCompletion = item.targetRepaymentCountAfterCompletion
            }).ToArray();
            clone.taxSlots = value.taxSlots.Select(item => new RunTaxSlotV1
            {
                slotIndex = item.slotIndex,
                effectId = item.effectId,
                configuredEnabledAtRunStart = item.configuredEnabledAtRunStart,
                configuredEnabledAtActivation = item.configuredEnabledAtActivation,
                wasApplied = item.wasApplied,
                activatedAtElapsedGameplaySeconds = item.activatedAtElapsedGameplaySeconds
            }).ToArray();
            clone.pactHistory = value.pactHistory.Select(item => new RunPactHistoryEntryV1
            {
                pactId = item.pactId,
                acquisitionOrder = item.acquisitionOrder,
                acquiredAfterRepaymentCount = item.acquiredAfterRepaymentCount,
                acquiredAtElapsedGameplaySeconds = item.acquiredAtElapsedGameplaySeconds
            }).ToArray();
            clone.completedTrades = value.completedTrades.Select(item => new RunCompletedTradeV1
            {
                tradeId = item.tradeId,
                completionOrder = item.completionOrder,
                completedAfterRepaymentCount = item.completedAfterRepaymentCount,
                completedAtElapsedGameplaySeconds = item.completedAtElapsedGameplaySeconds
            }).ToArray();
            clone.statsSnapshot = CloneStats(value.statsSnapshot);
            // V3 and V4 do not derive from V2, so a V3 or V4 source takes the V3 branch below,
            // which copies the V3 and V4 fields.
            if (value is RunRecordV2 sourceV2 && clone is RunRecordV2 cloneV2)
            {
                cloneV2.activePerkIdsAtStart = (string[])sourceV2.activePerkIdsAtStart.Clone();
                cloneV2.leaseHistory = CloneLeaseHistory(sourceV2.leaseHistory);
            }
            else if (value is RunRecordV3 sourceV3 && clone is RunRecordV3 cloneV3)
            {
                cloneV3.activePerkIdsAtStart = (string[])sourceV3.activePerkIdsAtStart.Clone();
                cloneV3.leaseHistory = CloneLeaseHistory(sourceV3.leaseHistory);
                cloneV3.pactAcquisitionContexts = ClonePactAcquisitionContexts(
                    sourceV3.pactAcquisitionContexts);
                cloneV3.pactOfferEvents = ClonePactOfferEvents(sourceV3.pactOfferEvents);
                if (sourceV3 is RunRecordV4 sourceV4 && cloneV3 is RunRecordV4 cloneV4)
                {
                    cloneV4.uniqueObjectInstances = CloneUniqueObjectInstances(
                        sourceV4.uniqueObjectInstances);
                    cloneV4.uniqueObjectEvents = CloneUniqueObjectEvents(
                        sourceV4.uniqueObjectEvents);
                }
            }
            return clone;
        }

        /// <summary>
        /// Returns null for null. Otherwise every stats array is rebuilt, and null arrays and null
        /// items are kept as null.
        /// </summary>
        internal static RunStatsSnapshotV1 CloneStats(RunStatsSnapshotV1 value)
        {
            if (value == null) { return null; }
            return new RunStatsSnapshotV1
            {
                schemaVersion = value.schemaVersion,
                capturedAtElapsedGameplaySeconds = value.capturedAtElapsedGameplaySeconds,
                completeness = value.completeness,
                items = value.items?.Select(item => item == null ? null : new RunStatsItemV1
                {
                    itemId = item.itemId,
                    producedTotal = item.producedTotal,
                    producedLastMinute = item.producedLastMinute,
                    deliveredTotal = item.deliveredTotal,
                    deliveredLastMinute = item.deliveredLastMinute,
                    consumedTotal = item.consumedTotal,
                    consumedLastMinute = item.consumedLastMinute
                }).ToArray(),
                resources = value.resources?.Select(item => item == null ? null : new RunStatsResourceV1
                {
                    tagId = item.tagId,
                    stockAtEnd = item.stockAtEnd,
                    addedTotal = item.addedTotal,
                    addedLastMinute = item.addedLastMinute,
                    consumedTotal = item.consumedTotal,
                    consumedLastMinute = item.consumedLastMinute
                }).ToArray(),
                cashFlows = value.cashFlows?.Select(item => item == null ? null : new RunStatsCashFlowV1
                {
                    kind = item.kind,
                    sourceId = item.sourceId,
                    totalAmount = item.totalAmount,
                    lastMinuteAmount = item.lastMinuteAmount,
                    recordCount = item.recordCount,
                    sourceCumulativeCount = item.sourceCumulativeCount
                }).ToArray(),
                craftConfiguration = value.craftConfiguration?.Select(item =>
                    item == null ? null : new RunStatsCraftConfigurationV1
                    {
                        crafterKind = item.crafterKind,
                        recipeId = item.recipeId,
                        activeCrafterCount = item.activeCrafterCount,
                        unassignedCrafterCount = item.unassignedCrafterCount
                    }).ToArray()
            };
        }

    }
}
