/*
 * Provides the types used when a run starts being recorded. It has a progress store whose every
 * method throws InvalidOperationException, so any path needing eligible-run statistics fails until
 * a real store is configured. It also has an exception that carries a start-failure kind, and
 * immutable values describing a start. RunStartContext snapshots the start inputs, RunStartReceipt
 * holds the identifiers and revision assigned to the new run, and RunRecordingSession pairs a
 * runtime generation with an epoch, both of which must be positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RunHistory
{
    /// <summary>
    /// Both members throw instead of returning defaults, so callers get an error rather than a zero
    /// attempt number or an empty apply result.
    /// </summary>
    internal sealed class UnconfiguredRunProgressStore : IRunProgressStore
    {
        public RunProgressApplyResult EnsureEligibleRunApplied(RunRecordV1 completedRun)
        {
            throw new InvalidOperationException(
                "Eligible Run statistics require a configured Progress store.");
        }

        public long GetAttemptNumberAtStart(
            string difficultyId,
            string gameModeId,
            string specialMissionId)
        {
            throw new InvalidOperationException(
                "Eligible Run statistics require a configured Progress store.");
        }
    }

    internal sealed class RunHistoryStartException : RunHistoryException
    {
        internal RunHistoryStartFailure Failure { get; }

        /// <summary>
        /// Failure lets handlers branch on the kind of start failure without parsing the message,
        /// and innerException defaults to null when there is no underlying cause.
        /// </summary>
        internal RunHistoryStartException(
            RunHistoryStartFailure failure,
            string message,
            Exception innerException = null) : base(message, innerException)
        {
            Failure = failure;
        }
    }

    /// <summary>
    /// Being a readonly struct, each element of a context's TaxSlots array is an independent copy
    /// that cannot change after construction.
    /// </summary>
    internal readonly struct RunStartTaxSlot
    {
        internal int SlotIndex { get; }
        internal string EffectId { get; }
        internal bool ConfiguredEnabled { get; }

        internal RunStartTaxSlot(int slotIndex, string effectId, bool configuredEnabled)
        {
            SlotIndex = slotIndex;
            EffectId = effectId;
            ConfiguredEnabled = configuredEnabled;
        }
    }

    internal sealed class RunStartContext
    {
        internal string WriterAppVersion { get; }

        internal string BuildVariant { get; }

        internal string GameModeId { get; }

        internal string DifficultyId { get; }

        internal string SpecialMissionId { get; }

        /// <summary>
        /// Nullable, so a start with no attempt number supplied is distinguishable from attempt
        /// zero.
        /// </summary>
        internal long? AttemptNumberAtStart { get; }

        internal string[] PatronIds { get; }

        internal RunStartTaxSlot[] TaxSlots { get; }

        internal bool CountsForStatistics { get; }

        internal string[] ActivePerkIdsAtStart { get; }

        internal RunStartContext(
            string writerAppVersion,
            string buildVariant,
            string gameModeId,
            string difficultyId,
            string specialMissionId,
            long? attemptNumberAtStart,
            IEnumerable<string> patronIds,
            IEnumerable<RunStartTaxSlot> taxSlots,
            bool countsForStatistics,
            IEnumerable<string> activePerkIdsAtStart = null)
        {
            WriterAppVersion = writerAppVersion;
            BuildVariant = buildVariant;
            GameModeId = gameModeId;
            DifficultyId = difficultyId;
            SpecialMissionId = specialMissionId;
            AttemptNumberAtStart = attemptNumberAtStart;
            // A null sequence becomes an empty array, so these array properties are never null,
            // and ToArray snapshots the caller's sequence so later changes to it do not reach the
            // context.
            PatronIds = patronIds?.ToArray() ?? Array.Empty<string>();
            TaxSlots = taxSlots?.ToArray() ?? Array.Empty<RunStartTaxSlot>();
            CountsForStatistics = countsForStatistics;
            ActivePerkIdsAtStart = activePerkIdsAtStart?.ToArray() ?? Array.Empty<string>();
        }
    }

    internal readonly struct RunStartReceipt
    {
        internal string RunId { get; }

        internal long LocalSequenceNumber { get; }

        internal long Revision { get; }

        internal RunStartReceipt(string runId, long localSequenceNumber, long revision)
        {
            RunId = runId;
            LocalSequenceNumber = localSequenceNumber;
            Revision = revision;
        }
    }

    internal readonly struct RunRecordingSession
    {
        internal long RuntimeGeneration { get; }

        internal long Epoch { get; }

        /// <summary>
        /// The constructor rejects non-positive values, so only default(RunRecordingSession), with
        /// both values zero, reports false here.
        /// </summary>
        internal bool IsValid => RuntimeGeneration > 0 && Epoch > 0;

        internal RunRecordingSession(long runtimeGeneration, long epoch)
        {
            // For example, (1, 0) passes this check and then throws for epoch, so no constructed
            // session can hold a zero or negative value.
            if (runtimeGeneration <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(runtimeGeneration));
            }

            if (epoch <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(epoch));
            }

            RuntimeGeneration = runtimeGeneration;
            Epoch = epoch;
        }
    }
}
