/*
 * Starts runs and holds the state that the settlement methods share. A start waits on _writerGate,
 * refuses if this service already has an active run, and validates the context. Under a writer
 * lease it then settles any earlier run, writes a Preparing journal, creates the initial
 * CurrentRun and moves the journal to Active. Every read chooses between the main and backup
 * copies through SelectCommitted. The copy validators accept only journal pairs that are one step
 * apart along an allowed phase transition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Unity.Profiling;

namespace RunHistory
{
    internal sealed partial class RunRecordingService
    {
        /// <summary>
        /// This marker wraps AnchorRunEnd, and the settlement marker below wraps
        /// RecoverPendingRunUnderLease.
        /// </summary>
        private static readonly ProfilerMarker RunEndAnchorProfilerMarker =
            new("ZALRALIA.RunHistory.EndAnchor");

        private static readonly ProfilerMarker RunSettlementProfilerMarker =
            new("ZALRALIA.RunHistory.Settlement");

        private readonly RunHistoryFileStore _fileStore;
        private readonly IRunHistoryClock _clock;
        private readonly IRunIdGenerator _runIdGenerator;
        private readonly IRunProgressStore _progressStore;
        private readonly RunHistoryGenerationV1 _generation;
        private readonly string _expectedBuildVariant;
        /// <summary>
        /// Has a single permit. Every entry point that touches run files holds it for its whole
        /// duration and takes the file-store writer lease inside it, which serializes them within
        /// this process.
        /// </summary>
        private readonly SemaphoreSlim _writerGate = new(1, 1);
        /// <summary>
        /// Set by a successful start and cleared when a settlement call returns a receipt. It
        /// reflects this service instance only, not the files on disk.
        /// </summary>
        private string _activeRunId;
        /// <summary>
        /// Holds the first end context accepted since the last start. BeginRunAccepted clears it,
        /// and RecoverPendingRunAsync clears it when an explicit call settles nothing.
        /// </summary>
        private GameEndContext _acceptedEndContext;

        internal bool HasActiveRun => _activeRunId != null;

        internal RunRecordingService(
            RunHistoryFileStore fileStore,
            IRunHistoryClock clock,
            IRunIdGenerator runIdGenerator,
            RunHistoryGenerationV1 generation,
            string expectedBuildVariant)
            : this(
                fileStore,
                clock,
                runIdGenerator,
                generation,
                expectedBuildVariant,
                new UnconfiguredRunProgressStore())
        {
        }

        internal RunRecordingService(
            RunHistoryFileStore fileStore,
            IRunHistoryClock clock,
            IRunIdGenerator runIdGenerator,
            RunHistoryGenerationV1 generation,
            string expectedBuildVariant,
            IRunProgressStore progressStore)
        {
            _fileStore = fileStore ?? throw new ArgumentNullException(nameof(fileStore));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _runIdGenerator = runIdGenerator ?? throw new ArgumentNullException(nameof(runIdGenerator));
            _progressStore = progressStore ?? throw new ArgumentNullException(nameof(progressStore));
            _generation = generation?.Clone()
                ?? throw new ArgumentNullException(nameof(generation));
            _expectedBuildVariant = !string.IsNullOrWhiteSpace(expectedBuildVariant)
                ? expectedBuildVariant
                : throw new ArgumentException(
                    "An expected Build Variant is required.",
                    nameof(expectedBuildVariant));
            // ValidateGeneration returns a message or null, and a message becomes an
            // ArgumentException for the generation argument.
            var generationError = ValidateGeneration(_generation);
            if (generationError != null)
            {
                throw new ArgumentException(generationError, nameof(generation));
            }
        }

        /// <summary>
        /// Starts recording one run and returns its ID, sequence and first revision. It throws
        /// AlreadyRecording if this service still has an active run, and reports context problems
        /// only after the gate is held.
        /// </summary>
        internal async UniTask<RunStartReceipt> BeginRunAsync(
            RunStartContext context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await _writerGate.WaitAsync(cancellationToken);
            try
            {
                // Checked again because cancellation may arrive while waiting on the gate.
                cancellationToken.ThrowIfCancellationRequested();

                if (_activeRunId != null)
                {
                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.AlreadyRecording,
                        "A Run is already recording in this process. RunId=" + _activeRunId);
                }

                ValidateStartContext(context, _expectedBuildVariant);
                return BeginRunAccepted(context);
            }
            finally
            {
                _writerGate.Release();
            }
        }

        /// <summary>
        /// The order of steps matters. An earlier run is settled first (an InProgress one as an
        /// Interrupted defeat, since no context is passed), then the files are re-read, a Preparing
        /// or Retired journal is cleaned up, and only then is the new sequence chosen. The journal
        /// is written as Preparing before CurrentRun exists and as Active afterwards, so an
        /// interruption in between leaves a Preparing journal that the next start retires as
        /// WithoutStart.
        /// </summary>
        private RunStartReceipt BeginRunAccepted(RunStartContext context)
        {
            using var writerLease = _fileStore.AcquireWriterLease();
            if (_fileStore.HasResetIntent())
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.ResetInProgress,
                    "Run recording cannot start while a Run history reset intent remains.");
            }

            // The receipt is discarded, and settling a run here does not change _activeRunId.
            RecoverPendingRunUnderLease(null);
            // The attempt number is resolved after settlement, once any earlier run's progress has
            // been applied.
            context = ResolveAttemptNumberAtStart(context);

            // The files are re-read because the recovery above may have rewritten the journal and
            // deleted CurrentRun.
            var lifecyclePair = _fileStore.ReadLifecyclePair();
            var currentPair = _fileStore.ReadCurrentPair();
            EnsureNoFutureOrIoFailure(lifecyclePair.Main, lifecyclePair.Backup, "RunLifecycle");
            EnsureNoFutureOrIoFailure(currentPair.Main, currentPair.Backup, "CurrentRun");
            EnsureBuildVariantMatches(currentPair.Main, _expectedBuildVariant);
            EnsureBuildVariantMatches(currentPair.Backup, _expectedBuildVariant);

            var lifecycle = SelectLifecycle(lifecyclePair);
            var current = SelectCurrent(currentPair);

            EnsureGenerationMatches(lifecycle?.Value, current?.Value);

            // Any phase other than Preparing or Retired throws here. Afterwards the journal is
            // missing or Retired.
            lifecycle = RecoverPreparingOrRetired(lifecycle, current);
            // The cached end context is dropped so that an earlier end is never applied to the new
            // run.
            _acceptedEndContext = null;
            _fileStore.DeleteOwnedTemps();

            // The new sequence is one above the highest of the Completed files, the journal's run
            // and its retired high-water. For example, a Completed maximum of 4, journal sequence
            // 5 and retired 5 give 6.
            var completedHighWater = _fileStore.GetMaxCompletedSequence();
            var lifecycleHighWater = lifecycle?.Value.localSequenceNumber ?? 0L;
            var retiredHighWater = lifecycle?.Value.retiredThroughSequence ?? 0L;
            var highestSequence = Math.Max(completedHighWater, Math.Max(lifecycleHighWater, retiredHighWater));
            // Stops at long.MaxValue, where adding one would overflow, and leaves all existing
            // files in place.
            if (highestSequence == long.MaxValue)
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.InvalidData,
                    "The local Run sequence is exhausted; recording was disabled without replacing history.");
            }

            var sequence = highestSequence + 1L;
            var runId = _runIdGenerator.NewRunId().ToString("D");
            var startedAtUtc = _clock.UtcNow.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

            // journalRevision continues from the previous journal, or starts at 1 when there is
            // none. retiredThroughSequence is carried over unchanged, which
            // ValidateLifecycleCopies checks when a Preparing main sits over a Retired backup.
            var preparingLifecycle = new RunLifecycleV1
            {
                fileType = "LazyWitchFactory.RunLifecycle",
                schemaVersion = 1,
                journalRevision = checked((lifecycle?.Value.journalRevision ?? 0L) + 1),
                runHistoryGeneration = _generation.Clone(),
                phase = "Preparing",
                runId = runId,
                localSequenceNumber = sequence,
                currentRevision = 0L,
                completedFileName = null,
                completedSha256 = null,
                progressDisposition = "Pending",
                retirementDisposition = "Normal",
                retiredThroughSequence = retiredHighWater
            };
            // Written against the previous journal's hash, or null when no journal exists.
            var preparingFile = _fileStore.WriteLifecycle(preparingLifecycle, lifecycle?.FileSha256);

            // CreateInitialRun gives revision 1, and ValidateLifecycleAdvance requires the Active
            // journal's currentRevision to equal it.
            var run = CreateInitialRun(context, runId, sequence, startedAtUtc, _generation);
            _fileStore.CreateCurrent(run);

            var activeLifecycle = new RunLifecycleV1
            {
                fileType = preparingLifecycle.fileType,
                schemaVersion = preparingLifecycle.schemaVersion,
                journalRevision = checked(preparingLifecycle.journalRevision + 1),
                runHistoryGeneration = preparingLifecycle.runHistoryGeneration.Clone(),
                phase = "Active",
                runId = preparingLifecycle.runId,
                localSequenceNumber = preparingLifecycle.localSequenceNumber,
                currentRevision = run.revision,
                completedFileName = null,
                completedSha256 = null,
                progressDisposition = "Pending",
                retirementDisposition = "Normal",
                retiredThroughSequence = preparingLifecycle.retiredThroughSequence
            };
            _fileStore.WriteLifecycle(activeLifecycle, preparingFile.FileSha256);

            _activeRunId = runId;
            return new RunStartReceipt(runId, sequence, run.revision);
        }

        /// <summary>
        /// Only statistics runs ask the progress store. Other runs keep the context's own attempt
        /// number. A stored value below 1 throws, and the context is rebuilt with the returned
        /// number in place.
        /// </summary>
        private RunStartContext ResolveAttemptNumberAtStart(RunStartContext context)
        {
            if (!context.CountsForStatistics)
            {
                return context;
            }

            var attemptNumber = _progressStore.GetAttemptNumberAtStart(
                context.DifficultyId,
                context.GameModeId,
                context.SpecialMissionId);
            if (attemptNumber < 1L)
            {
                throw new InvalidOperationException("Progress returned an invalid Run attempt number.");
            }

            return new RunStartContext(
                context.WriterAppVersion,
                context.BuildVariant,
                context.GameModeId,
                context.DifficultyId,
                context.SpecialMissionId,
                attemptNumber,
                context.PatronIds,
                context.TaxSlots,
                context.CountsForStatistics,
                context.ActivePerkIdsAtStart);
        }

        /// <summary>
        /// Cleans up a journal that never reached Active or is already Retired, and returns the
        /// journal to build on. A CurrentRun with no journal throws. A Retired journal discards a
        /// CurrentRun at or below its high-water or of the same run. A Preparing journal with no
        /// CurrentRun, or only the untouched initial one, is retired as WithoutStart. Active
        /// through Applied throw, asking for finalization first.
        /// </summary>
        private RunHistoryFileReadResult<RunLifecycleV1> RecoverPreparingOrRetired(
            RunHistoryFileReadResult<RunLifecycleV1> lifecycle,
            RunHistoryFileReadResult<RunRecordV1> current)
        {
            if (lifecycle == null)
            {
                if (current != null)
                {
                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.Conflict,
                        "CurrentRun exists without a RunLifecycle journal; recording was not changed.");
                }
                return null;
            }

            switch (lifecycle.Value.phase)
            {
                case "Retired":
                    if (current == null)
                    {
                        return lifecycle;
                    }
                    // For example, with high-water 7, a CurrentRun at sequence 7 is deleted, while
                    // a different run at sequence 8 throws.
                    if (current.Value.localSequenceNumber <= lifecycle.Value.retiredThroughSequence
                        || IsSameRun(lifecycle.Value, current.Value))
                    {
                        _fileStore.DeleteCurrentFiles();
                        return lifecycle;
                    }

                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.Conflict,
                        "An unretired CurrentRun conflicts with the Retired journal. RunId=" + current.Value.runId);

                case "Preparing":
                    if (current == null || IsSameRun(lifecycle.Value, current.Value))
                    {
                        break;
                    }

                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.Conflict,
                        "Preparing journal and CurrentRun identify different Runs.");

                case "Active":
                case "Finalized":
                case "Published":
                case "Applied":
                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.ExistingRunRequiresFinalization,
                        "A previous Run must be finalized and retired before another can start. RunId="
                        + lifecycle.Value.runId + ", Phase=" + lifecycle.Value.phase);

                default:
                    throw new RunHistoryStartException(
                        RunHistoryStartFailure.InvalidData,
                        "Unsupported RunLifecycle phase. Phase=" + lifecycle.Value.phase);
            }

            // Only the unchanged initial record may be discarded. A CurrentRun with any progress
            // is kept, and the start fails.
            if (current != null && !IsInitialUncommittedCurrent(current.Value))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "Preparing journal has a non-initial CurrentRun that must not be discarded. "
                    + "Status=" + current.Value.status
                    + ", Revision=" + current.Value.revision
                    + ", EndReason=" + current.Value.endReason);
            }

            // A WithoutStart retirement sets progress to NotEligible and the high-water to at
            // least this run's sequence. ValidateLifecycleAdvance checks these for Preparing to
            // Retired.
            var retiredLifecycle = new RunLifecycleV1
            {
                fileType = lifecycle.Value.fileType,
                schemaVersion = lifecycle.Value.schemaVersion,
                journalRevision = checked(lifecycle.Value.journalRevision + 1L),
                runHistoryGeneration = lifecycle.Value.runHistoryGeneration.Clone(),
                phase = "Retired",
                runId = lifecycle.Value.runId,
                localSequenceNumber = lifecycle.Value.localSequenceNumber,
                currentRevision = current?.Value.revision ?? lifecycle.Value.currentRevision,
                completedFileName = null,
                completedSha256 = null,
                progressDisposition = "NotEligible",
                retirementDisposition = "WithoutStart",
                retiredThroughSequence = Math.Max(
                    lifecycle.Value.retiredThroughSequence,
                    lifecycle.Value.localSequenceNumber)
            };
            // The journal is written as Retired before CurrentRun is deleted, so an interrupted
            // cleanup is finished by the Retired branch on the next read.
            var retiredFile = _fileStore.WriteLifecycle(retiredLifecycle, lifecycle.FileSha256);
            _fileStore.DeleteCurrentFiles();
            return retiredFile;
        }

        private RunHistoryFileReadResult<RunLifecycleV1> SelectLifecycle(
            RunHistoryFilePair<RunLifecycleV1> pair)
        {
            return SelectCommitted(
                pair,
                _fileStore.RestoreLifecycleBackup,
                ValidateLifecycleCopies,
                "RunLifecycle");
        }

        private RunHistoryFileReadResult<RunRecordV1> SelectCurrent(
            RunHistoryFilePair<RunRecordV1> pair)
        {
            return SelectCommitted(
                pair,
                _fileStore.RestoreCurrentBackup,
                ValidateCurrentCopies,
                "CurrentRun");
        }

        /// <summary>
        /// Chooses the committed copy. A valid main is used, after being checked against a valid
        /// backup. A missing main with a valid backup restores the backup, and two missing copies
        /// give null. Every other combination, such as a main in any other status, throws
        /// InvalidData.
        /// </summary>
        private static RunHistoryFileReadResult<T> SelectCommitted<T>(
            RunHistoryFilePair<T> pair,
            Func<RunHistoryFileReadResult<T>, RunHistoryFileReadResult<T>> restoreBackup,
            Action<T, T, string, string> validateCopies,
            string fileKind)
            where T : class
        {
            if (pair.Main.Status == RunHistoryFileReadStatus.ValidSupported)
            {
                if (pair.Backup.Status == RunHistoryFileReadStatus.ValidSupported)
                {
                    validateCopies(
                        pair.Main.Value,
                        pair.Backup.Value,
                        pair.Main.FileSha256,
                        pair.Backup.FileSha256);
                }
                // A valid main wins even when the backup is not valid, and only two valid copies
                // are cross-checked.
                return pair.Main;
            }

            if (pair.Main.Status == RunHistoryFileReadStatus.Missing)
            {
                if (pair.Backup.Status == RunHistoryFileReadStatus.Missing)
                {
                    return null;
                }

                if (pair.Backup.Status == RunHistoryFileReadStatus.ValidSupported)
                {
                    return restoreBackup(pair.Backup);
                }
            }

            throw new RunHistoryStartException(
                RunHistoryStartFailure.InvalidData,
                fileKind + " cannot be selected without risking data loss. "
                + "Main=" + pair.Main.Status + ":" + pair.Main.FailureReason + ", "
                + "Backup=" + pair.Backup.Status + ":" + pair.Backup.FailureReason);
        }

        /// <summary>
        /// The main either equals its backup (same revision and hash) or is exactly one revision
        /// ahead. A one-step pair for the same run must keep its sequence, must not lower the
        /// high-water or currentRevision, and must follow an allowed transition. A pair for
        /// different runs is allowed only as a new Preparing main over a Retired backup.
        /// </summary>
        private static void ValidateLifecycleCopies(
            RunLifecycleV1 main,
            RunLifecycleV1 backup,
            string mainSha256,
            string backupSha256)
        {
            if (main.journalRevision < backup.journalRevision)
            {
                throw new RunHistoryConflictException("RunLifecycle main is older than its backup.");
            }
            if (main.journalRevision == backup.journalRevision)
            {
                if (!string.Equals(mainSha256, backupSha256, StringComparison.Ordinal))
                {
                    throw new RunHistoryConflictException(
                        "RunLifecycle copies conflict at the same revision.");
                }
                return;
            }

            if (!IsSameGeneration(main.runHistoryGeneration, backup.runHistoryGeneration))
            {
                throw new RunHistoryConflictException("RunLifecycle copies use different generations.");
            }
            if (main.journalRevision - backup.journalRevision != 1L)
            {
                throw new RunHistoryConflictException("RunLifecycle copies are not adjacent revisions.");
            }

            if (!string.Equals(main.runId, backup.runId, StringComparison.OrdinalIgnoreCase))
            {
                if (main.phase != "Preparing" || backup.phase != "Retired")
                {
                    throw new RunHistoryConflictException("RunLifecycle copies identify two active Runs.");
                }
                if (main.currentRevision != 0L)
                {
                    throw new RunHistoryConflictException("A new Preparing Run already has a Current revision.");
                }
                if (main.retiredThroughSequence != backup.retiredThroughSequence)
                {
                    throw new RunHistoryConflictException(
                        "RunLifecycle retired high-water changed while preparing a new Run.");
                }
                // For example, with a backup retired through 5 at sequence 5, a Preparing main at
                // 6 passes and one at 5 throws.
                if (main.localSequenceNumber <= backup.retiredThroughSequence
                    || main.localSequenceNumber <= backup.localSequenceNumber)
                {
                    throw new RunHistoryConflictException(
                        "RunLifecycle local sequence did not advance past the retired Run.");
                }
                return;
            }

            if (main.localSequenceNumber != backup.localSequenceNumber)
            {
                throw new RunHistoryConflictException("RunLifecycle copies use different sequences for the same Run.");
            }
            if (main.retiredThroughSequence < backup.retiredThroughSequence)
            {
                throw new RunHistoryConflictException("RunLifecycle retired high-water regressed.");
            }
            if (main.currentRevision < backup.currentRevision)
            {
                throw new RunHistoryConflictException("RunLifecycle Current revision regressed.");
            }

            ValidateLifecycleAdvance(backup, main);
        }

        /// <summary>
        /// CurrentRun copies must describe the same run. The main may not be older than the backup,
        /// must have the same hash at an equal revision, and may not be InProgress over a Finalized
        /// backup.
        /// </summary>
        private static void ValidateCurrentCopies(
            RunRecordV1 main,
            RunRecordV1 backup,
            string mainSha256,
            string backupSha256)
        {
            if (!string.Equals(main.runId, backup.runId, StringComparison.OrdinalIgnoreCase)
                || main.localSequenceNumber != backup.localSequenceNumber
                || !IsSameGeneration(main.runHistoryGeneration, backup.runHistoryGeneration))
            {
                throw new RunHistoryConflictException("CurrentRun copies identify different Runs.");
            }
            if (main.revision < backup.revision)
            {
                throw new RunHistoryConflictException("CurrentRun main is older than its backup.");
            }
            if (main.revision == backup.revision
                && !string.Equals(mainSha256, backupSha256, StringComparison.Ordinal))
            {
                throw new RunHistoryConflictException("CurrentRun copies conflict at the same revision.");
            }
            if (main.status == "InProgress"
                && backup.status == "Finalized")
            {
                throw new RunHistoryConflictException(
                    "CurrentRun status regressed from Finalized to InProgress.");
            }
        }

        /// <summary>
        /// A newer-schema copy or a failed read in either slot stops the operation, so no write
        /// replaces data that this build could not read.
        /// </summary>
        private static void EnsureNoFutureOrIoFailure<T>(
            RunHistoryFileReadResult<T> main,
            RunHistoryFileReadResult<T> backup,
            string fileKind)
            where T : class
        {
            var results = new[] { main, backup };
            foreach (var result in results)
            {
                switch (result.Status)
                {
                    case RunHistoryFileReadStatus.UnsupportedFuture:
                        throw new RunHistoryStartException(
                            RunHistoryStartFailure.UnsupportedFuture,
                            "A newer " + fileKind + " schema must not be overwritten. "
                            + "Path=" + result.Path
                            + ", Schema=" + result.FoundSchemaVersion
                            + ", Reason=" + result.FailureReason);

                    case RunHistoryFileReadStatus.UnexpectedFailure:
                    case RunHistoryFileReadStatus.IoFailure:
                        throw new RunHistoryStartException(
                            RunHistoryStartFailure.IoFailure,
                            fileKind + " could not be inspected without risking data loss. "
                            + "Path=" + result.Path + ", Status=" + result.Status,
                            result.Exception);
                }
            }
        }

        /// <summary>
        /// Each present file must carry this service's generation, and both files must agree with
        /// each other; missing files are skipped.
        /// </summary>
        private void EnsureGenerationMatches(
            RunLifecycleV1 lifecycle,
            RunRecordV1 current)
        {
            if (lifecycle != null && !IsSameGeneration(lifecycle.runHistoryGeneration, _generation))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "RunLifecycle generation does not match the current Progress generation.");
            }
            if (current != null && !IsSameGeneration(current.runHistoryGeneration, _generation))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "CurrentRun generation does not match the current Progress generation.");
            }
            if (lifecycle != null && current != null
                && !IsSameGeneration(lifecycle.runHistoryGeneration, current.runHistoryGeneration))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "RunLifecycle and CurrentRun generations do not match.");
            }
        }

        private static void EnsureBuildVariantMatches(
            RunHistoryFileReadResult<RunRecordV1> current,
            string expectedBuildVariant)
        {
            // Copies not read as ValidSupported are skipped here and left to the selection step.
            if (current.Status != RunHistoryFileReadStatus.ValidSupported) { return; }

            if (!string.Equals(current.Value.buildVariant, expectedBuildVariant, StringComparison.Ordinal))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "CurrentRun belongs to a different Build Variant and was preserved. "
                    + "Expected=" + expectedBuildVariant
                    + ", Actual=" + current.Value.buildVariant
                    + ", Path=" + current.Path);
            }
        }

        /// <summary>
        /// Every new run is written as a V4 record at revision 1. It is InProgress and a Defeat
        /// with reason Unfinalized, has zero elapsed time and identical start and checkpoint
        /// strings, and has empty telemetry lists. IsInitialUncommittedCurrent checks for this
        /// shape.
        /// </summary>
        private static RunRecordV1 CreateInitialRun(
            RunStartContext context,
            string runId,
            long localSequenceNumber,
            string startedAtUtc,
            RunHistoryGenerationV1 generation)
        {
            return new RunRecordV4
            {
                fileType = "LazyWitchFactory.Run",
                schemaVersion = 4,
                runId = runId,
                localSequenceNumber = localSequenceNumber,
                runHistoryGeneration = generation.Clone(),
                revision = 1L,
                writerAppVersion = context.WriterAppVersion,
                buildVariant = context.BuildVariant,
                startedAtUtc = startedAtUtc,
                lastCheckpointAtUtc = startedAtUtc,
                endedAtUtc = null,
                finalizedAtUtc = null,
                recoveryDetectedAtUtc = null,
                snapshotCompleteness = "LastCheckpointOnly",
                status = "InProgress",
                result = "Defeat",
                endReason = "Unfinalized",
                countsForStatistics = context.CountsForStatistics,
                elapsedGameplaySeconds = 0.0,
                gameModeId = context.GameModeId,
                difficultyId = context.DifficultyId,
                specialMissionId = context.SpecialMissionId,
                attemptNumberAtStart = context.AttemptNumberAtStart,
                patronIds = (string[])context.PatronIds.Clone(),
                activePerkIdsAtStart = (string[])context.ActivePerkIdsAtStart.Clone(),
                repaymentMilestones = Array.Empty<RunRepaymentMilestoneV1>(),
                taxSlots = context.TaxSlots
                    .Select(taxSlot => new RunTaxSlotV1
                    {
                        slotIndex = taxSlot.SlotIndex,
                        effectId = taxSlot.EffectId,
                        configuredEnabledAtRunStart = taxSlot.ConfiguredEnabled,
                        configuredEnabledAtActivation = null,
                        wasApplied = false,
                        activatedAtElapsedGameplaySeconds = null
                    })
                    .ToArray(),
                pactHistory = Array.Empty<RunPactHistoryEntryV1>(),
                leaseHistory = Array.Empty<RunLeaseHistoryEntryV2>(),
                pactAcquisitionContexts = Array.Empty<RunPactAcquisitionContextV3>(),
                pactOfferEvents = Array.Empty<RunPactOfferEventV3>(),
                completedTrades = Array.Empty<RunCompletedTradeV1>(),
                uniqueObjectInstances = Array.Empty<RunUniqueObjectInstanceV4>(),
                uniqueObjectEvents = Array.Empty<RunUniqueObjectEventV4>(),
                statsSnapshot = null
            };
        }

        /// <summary>
        /// Checks a start context before any file work. Tutorial runs are excluded, and the build
        /// variant must match. Mode and difficulty must be exact enum names, and a mission ID is
        /// required exactly for SpecialMission. Perk IDs must be unique and strictly ordinally
        /// sorted, and tax slots must fit the mode and difficulty.
        /// </summary>
        private static void ValidateStartContext(RunStartContext context, string expectedBuildVariant)
        {
            if (context == null) { throw new ArgumentNullException(nameof(context)); }
            // Compared by name before any parsing, so the tutorial exclusion gets its own failure
            // kind.
            if (context.GameModeId == GameState.GameMode.TutorialGame.ToString())
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.ExcludedRun,
                    "TutorialGame is excluded from Run history.");
            }
            if (string.IsNullOrWhiteSpace(context.WriterAppVersion))
            {
                throw new ArgumentException("WriterAppVersion is required.", nameof(context));
            }
            if (string.IsNullOrWhiteSpace(context.BuildVariant))
            {
                throw new ArgumentException("BuildVariant is required.", nameof(context));
            }
            if (!string.Equals(context.BuildVariant, expectedBuildVariant, StringComparison.Ordinal))
            {
                throw new RunHistoryStartException(
                    RunHistoryStartFailure.Conflict,
                    "The Run start context targets a different Build Variant. "
                    + "Expected=" + expectedBuildVariant + ", Actual=" + context.BuildVariant);
            }
            if (string.IsNullOrWhiteSpace(context.GameModeId))
            {
                throw new ArgumentException("GameModeId is required.", nameof(context));
            }
            if (string.IsNullOrWhiteSpace(context.DifficultyId))
            {
                throw new ArgumentException("DifficultyId is required.", nameof(context));
            }
            if (!TryParseDefinedEnumId(
                    context.GameModeId,
                    out GameState.GameMode parsedGameMode))
            {
                throw new ArgumentException(
                    "GameModeId must be a defined stable ID.",
                    nameof(context));
            }
            if (!TryParseDefinedEnumId(
                    context.DifficultyId,
                    out GameState.Difficulty parsedDifficulty))
            {
                throw new ArgumentException(
                    "DifficultyId must be a defined stable ID.",
                    nameof(context));
            }
            if (parsedGameMode == GameState.GameMode.SpecialMission)
            {
                if (!TryParseDefinedEnumId(
                        context.SpecialMissionId,
                        out GameRule.SpecialMission.MissionType missionType)
                    || missionType == GameRule.SpecialMission.MissionType.Undefined
                    || missionType == GameRule.SpecialMission.MissionType.Num)
                {
                    throw new ArgumentException(
                        "A selected SpecialMissionId is required.",
                        nameof(context));
                }
            }
            else if (context.SpecialMissionId != null)
            {
                throw new ArgumentException(
                    "SpecialMissionId is only valid for SpecialMission.",
                    nameof(context));
            }
            if (context.AttemptNumberAtStart is < 1)
            {
                throw new ArgumentException(
                    "AttemptNumberAtStart must be positive.",
                    nameof(context));
            }

            if (context.PatronIds.Any(string.IsNullOrWhiteSpace))
            {
                throw new ArgumentException("PatronIds must contain stable IDs.", nameof(context));
            }

            var activePerkIds = new HashSet<string>(StringComparer.Ordinal);
            string previousActivePerkId = null;
            for (var index = 0; index < context.ActivePerkIdsAtStart.Length; index++)
            {
                var activePerkId = context.ActivePerkIdsAtStart[index];
                if (string.IsNullOrWhiteSpace(activePerkId) || !activePerkIds.Add(activePerkId))
                {
                    throw new ArgumentException(
                        "Active Perk IDs must be non-empty and unique.",
                        nameof(context));
                }
                // For example, [a, b] passes, while [b, a] fails here; [a, a] has already failed
                // the uniqueness check.
                if (index > 0
                    && string.CompareOrdinal(previousActivePerkId, activePerkId) >= 0)
                {
                    throw new ArgumentException(
                        "Active Perk IDs must use canonical ordinal order.",
                        nameof(context));
                }
                previousActivePerkId = activePerkId;
            }

            // Tax slots are required exactly when the difficulty is Inferno and the mode is a tax
            // mode. In that case there must be 3, and otherwise there must be none.
            var expectsTaxSlots = GameState.DifficultyRules.IsInferno(parsedDifficulty)
                && Tax.TaxUnlockPolicy.IsTaxGameMode(parsedGameMode);
            if (!expectsTaxSlots && context.TaxSlots.Length != 0)
            {
                throw new ArgumentException(
                    "Tax slots are not valid for this GameMode and Difficulty.",
                    nameof(context));
            }
            if (expectsTaxSlots && context.TaxSlots.Length != 3)
            {
                throw new ArgumentException(
                    "Tax-enabled Inferno runs require exactly 3 Tax slots.",
                    nameof(context));
            }

            var taxEffectIds = new HashSet<string>(StringComparer.Ordinal);
            // Slot i must have SlotIndex i, so the indexes run 0, 1, 2 in order, and effect IDs
            // must be distinct.
            for (var index = 0; index < context.TaxSlots.Length; index++)
            {
                var taxSlot = context.TaxSlots[index];
                if (taxSlot.SlotIndex != index
                    || !Tax.TaxSlotConstants.IsValidSlotIndex(taxSlot.SlotIndex))
                {
                    throw new ArgumentException(
                        "Tax slot indexes must be canonical and ordered from zero.",
                        nameof(context));
                }
                if (string.IsNullOrWhiteSpace(taxSlot.EffectId))
                {
                    throw new ArgumentException("Tax EffectId is required.", nameof(context));
                }
                if (!taxEffectIds.Add(taxSlot.EffectId))
                {
                    throw new ArgumentException("Tax EffectIds must be unique.", nameof(context));
                }
            }
        }

        /// <summary>
        /// Returns an error message or null. The number must be non-negative and the ID must parse
        /// as a GUID. Number 0 must use the reserved ID, and any other number must not.
        /// </summary>
        private static string ValidateGeneration(RunHistoryGenerationV1 generation)
        {
            if (generation.number < 0L)
            {
                return "The Progress generation number cannot be negative.";
            }
            if (!Guid.TryParse(generation.id, out _))
            {
                return "The Progress generation ID must be a GUID.";
            }
            if (generation.number == 0L)
            {
                return string.Equals(
                    generation.id,
                    "00000000-0000-0000-0000-000000000000",
                    StringComparison.OrdinalIgnoreCase)
                    ? null
                    : "The reserved initial Progress generation ID is invalid.";
            }
            return string.Equals(
                   generation.id,
                   "00000000-0000-0000-0000-000000000000",
                   StringComparison.OrdinalIgnoreCase)
                ? "A non-initial Progress generation cannot use the reserved ID."
                : null;
        }

        private static bool IsSameRun(RunLifecycleV1 lifecycle, RunRecordV1 run)
        {
            return string.Equals(lifecycle.runId, run.runId, StringComparison.OrdinalIgnoreCase)
                && lifecycle.localSequenceNumber == run.localSequenceNumber
                && IsSameGeneration(lifecycle.runHistoryGeneration, run.runHistoryGeneration);
        }

        /// <summary>
        /// Matches a record still in the shape CreateInitialRun gives it: status, revision 1,
        /// result, end reason, zero time, equal start and checkpoint strings, empty base lists, no
        /// snapshot and untouched tax slots. The lists added in later versions are not checked.
        /// </summary>
        private static bool IsInitialUncommittedCurrent(RunRecordV1 run)
        {
            return run.status == "InProgress"
                && run.revision == 1L
                && run.result == "Defeat"
                && run.endReason == "Unfinalized"
                && run.elapsedGameplaySeconds == 0.0
                && string.Equals(run.startedAtUtc, run.lastCheckpointAtUtc, StringComparison.Ordinal)
                && run.repaymentMilestones.Length == 0
                && run.pactHistory.Length == 0
                && run.completedTrades.Length == 0
                && run.statsSnapshot == null
                && run.taxSlots.All(slot =>
                    !slot.wasApplied
                    && slot.configuredEnabledAtActivation == null
                    && slot.activatedAtElapsedGameplaySeconds == null);
        }

        /// <summary>
        /// A null on either side never matches, and IDs are compared case-insensitively.
        /// </summary>
        private static bool IsSameGeneration(
            RunHistoryGenerationV1 left,
            RunHistoryGenerationV1 right)
        {
            return left != null
                && right != null
                && left.number == right.number
                && string.Equals(left.id, right.id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists the only one-step phase moves that a backup-to-main pair may show, and what each
        /// may change. Preparing may go to Active or Retired, Active to Finalized or Retired,
        /// Finalized to Published, Published to Applied, and Applied to Retired. Any other pair
        /// throws.
        /// </summary>
        private static void ValidateLifecycleAdvance(
            RunLifecycleV1 previous,
            RunLifecycleV1 current)
        {
            switch ((previous.phase, current.phase))
            {
                // Active must point at revision 1, the initial CurrentRun.
                case ("Preparing", "Active"):
                    EnsureRetiredThroughUnchanged(previous, current);
                    if (current.currentRevision != 1L)
                    {
                        throw new RunHistoryConflictException("Preparing did not commit the initial Current revision.");
                    }
                    return;
                case ("Preparing", "Retired"):
                    if (current.retirementDisposition != "WithoutStart"
                        || current.retiredThroughSequence != current.localSequenceNumber)
                    {
                        throw new RunHistoryConflictException("Preparing may retire only as WithoutStart.");
                    }
                    return;
                case ("Active", "Finalized"):
                    EnsureRetiredThroughUnchanged(previous, current);
                    if (current.currentRevision <= previous.currentRevision)
                    {
                        throw new RunHistoryConflictException("Finalized did not advance the Current revision.");
                    }
                    return;
                // A direct retirement from Active must be UnrecoverableCorrupt, with
                // currentRevision unchanged and the high-water set to the run's sequence.
                case ("Active", "Retired"):
                    if (current.retirementDisposition != "UnrecoverableCorrupt"
                        || current.currentRevision != previous.currentRevision
                        || current.retiredThroughSequence != current.localSequenceNumber)
                    {
                        throw new RunHistoryConflictException(
                            "Active may retire directly only as UnrecoverableCorrupt without changing Current revision.");
                    }
                    return;
                case ("Finalized", "Published"):
                    EnsureRetiredThroughUnchanged(previous, current);
                    EnsureCurrentRevisionUnchanged(previous, current);
                    return;
                case ("Published", "Applied"):
                    EnsureRetiredThroughUnchanged(previous, current);
                    EnsureCurrentRevisionUnchanged(previous, current);
                    EnsureCompletedIdentityUnchanged(previous, current);
                    return;
                // A Normal retirement keeps the Applied disposition, revision and Completed
                // identity, and its high-water must equal the run's sequence.
                case ("Applied", "Retired"):
                    if (current.retirementDisposition != "Normal"
                        || current.retiredThroughSequence != current.localSequenceNumber
                        || current.progressDisposition != previous.progressDisposition)
                    {
                        throw new RunHistoryConflictException(
                            "Applied may retire only with its completed Progress disposition.");
                    }
                    EnsureCurrentRevisionUnchanged(previous, current);
                    EnsureCompletedIdentityUnchanged(previous, current);
                    return;
                default:
                    throw new RunHistoryConflictException(
                        "RunLifecycle transition is not allowed. Backup=" + previous.phase
                        + ", Main=" + current.phase);
            }
        }

        private static void EnsureRetiredThroughUnchanged(
            RunLifecycleV1 previous,
            RunLifecycleV1 current)
        {
            if (current.retiredThroughSequence != previous.retiredThroughSequence)
            {
                throw new RunHistoryConflictException(
                    "RunLifecycle retired high-water changed before retirement.");
            }
        }

        private static void EnsureCurrentRevisionUnchanged(
            RunLifecycleV1 previous,
            RunLifecycleV1 current)
        {
            if (current.currentRevision != previous.currentRevision)
            {
                throw new RunHistoryConflictException(
                    "RunLifecycle changed Current revision after finalization.");
            }
        }

        /// <summary>
        /// Names and hashes are compared exactly here, while EnsureCompletedMatchesLifecycle
        /// compares file names case-insensitively.
        /// </summary>
        private static void EnsureCompletedIdentityUnchanged(
            RunLifecycleV1 previous,
            RunLifecycleV1 current)
        {
            if (!string.Equals(previous.completedFileName, current.completedFileName, StringComparison.Ordinal)
                || !string.Equals(previous.completedSha256, current.completedSha256, StringComparison.Ordinal))
            {
                throw new RunHistoryConflictException(
                    "RunLifecycle changed its published Completed identity.");
            }
        }
    }
}
