/*
 * Defines the exceptions raised while recording a finished Run, an adapter that writes a completed
 * Run's statistics into save data, and two carriers for end-of-run data. EnsureEligibleRunApplied
 * checks the Run and generation IDs and builds a statistic request. It maps the accessor's result
 * to Applied or AlreadyApplied, or to a conflict exception, and recoverable persistence failures
 * become a storage exception so the Run can be retried later. GameEndContext takes the end reason,
 * timing, stats and up to eight optional record collections, copying each at construction so later
 * edits to the caller's lists or records do not reach it. RunFinalizeReceipt only bundles the
 * identifiers and outcome strings of a finalized Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utility;
using Utility.SaveData;

namespace RunHistory
{
    /// <summary>
    /// Common base so callers can catch both storage and conflict failures with one handler; it is
    /// abstract, so only the derived kinds below are ever thrown.
    /// </summary>
    internal abstract class RunHistoryException : Exception
    {
        protected RunHistoryException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Signals a write failure that may succeed on a later attempt, as opposed to a conflict, which
    /// the data itself causes.
    /// </summary>
    internal sealed class RunHistoryStorageException : RunHistoryException
    {
        /// <summary>
        /// A reason of 161 characters or more is dropped entirely rather than truncated, so
        /// DiagnosticReason ends up null.
        /// </summary>
        private const int MAX_DIAGNOSTIC_REASON_LENGTH = 160;

        /// <summary>
        /// Holds the sanitized reason or null. The adapter below never passes a reason, so its
        /// storage exceptions always carry null here.
        /// </summary>
        internal string DiagnosticReason { get; }

        internal RunHistoryStorageException(
            string message,
            Exception innerException = null,
            string diagnosticReason = null)
            : base(message, innerException)
        {
            DiagnosticReason = SanitizeDiagnosticReason(diagnosticReason);
        }

        /// <summary>
        /// Returns the input unchanged only when every character is an ASCII letter, an ASCII
        /// digit, '-', '_' or ':'. Otherwise it returns null, so it never returns a partially
        /// cleaned string.
        /// </summary>
        internal static string SanitizeDiagnosticReason(string value)
        {
            // Null, empty and all-whitespace input are rejected before the character scan, which
            // would otherwise accept an empty string.
            if (string.IsNullOrWhiteSpace(value) || value.Length > MAX_DIAGNOSTIC_REASON_LENGTH)
            {
                return null;
            }
            // Each character is tested against plain ASCII ranges, so a space, a dot or a
            // non-ASCII letter such as 'é' rejects the whole value. For example,
            // "disk_full:ENOSPC" passes, but "disk full" yields null.
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool isDay = c >= '0' && c <= '9';
                bool isUpper = c >= 'A' && c <= 'Z';
                bool isLower = c >= 'a' && c <= 'z';
                bool isSeparator = c == '-' || c == '_' || c == ':';
                if (!isDay && !isUpper && !isLower && !isSeparator)
                {
                    return null;
                }
            }
            // Reached only when all characters passed, so the original reference is returned with
            // no copy.
            return value;
        }
    }

    /// <summary>
    /// Used when the Run's stored identity does not fit Progress, either through an unparsable ID
    /// or a generation mismatch; the Run's data itself is at fault here, not a write failure.
    /// </summary>
    internal sealed class RunHistoryConflictException : RunHistoryException
    {
        internal RunHistoryConflictException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Writes an ordinary eligible Run's statistics once. A persistence failure is recoverable later.
    /// </summary>
    internal sealed class RunProgressSaveDataAdapter : IRunProgressStore
    {
        /// <summary>
        /// Passes the three key parts through to the save data accessor unchanged, with no
        /// validation in this adapter.
        /// </summary>
        public long GetAttemptNumberAtStart(
            string difficultyId, string gameModeId, string specialMissionId)
        {
            return Utility.SaveData.ZalraliaSaveDataAccessor.GetRunAttemptNumberAtStart(
                difficultyId, gameModeId, specialMissionId);
        }

        /// <summary>
        /// Throws ArgumentNullException and RunHistoryConflictException before the try block, so
        /// these validation failures are never wrapped as storage errors.
        /// </summary>
        public RunProgressApplyResult EnsureEligibleRunApplied(RunRecordV1 completedRun)
        {
            if (completedRun == null)
            {
                throw new ArgumentNullException(nameof(completedRun));
            }
            // Guid.TryParse accepts several textual formats, and the parsed value is later written
            // back in "D" form. For example, a braced upper-case ID becomes the 36-character
            // lower-case hyphenated form, so equal IDs always produce the same request key.
            if (!Guid.TryParse(completedRun.runId, out Guid runId))
            {
                throw new RunHistoryConflictException(
                    "An eligible completed Run has an invalid Run ID.");
            }
            // A missing generation object and an unparsable generation ID are treated alike, and
            // both throw a conflict.
            if (completedRun.runHistoryGeneration == null
                || !Guid.TryParse(completedRun.runHistoryGeneration.id, out Guid generationId))
            {
                throw new RunHistoryConflictException(
                    "An eligible completed Run has an invalid Progress generation.");
            }
            // Victory is decided by an exact ordinal match on "Victory". "victory" or "Victory "
            // counts as a non-victory rather than as an error.
            var request = new RunStatisticApplyRequest(
                runId.ToString("D"),
                new RunHistoryGenerationSaveDataV2
                {
                    number = completedRun.runHistoryGeneration.number,
                    id = generationId.ToString("D")
                },
                new RunStatisticKeySaveDataV2(
                    completedRun.difficultyId,
                    completedRun.gameModeId,
                    completedRun.specialMissionId),
                string.Equals(
                    completedRun.result, "Victory", StringComparison.Ordinal));
            // Only the accessor call and the result mapping run inside the try. The filter keeps
            // failures that IsRecoverable rejects propagating unchanged.
            try
            {
                RunStatisticApplyResult result = ZalraliaSaveDataAccessor.ApplyRunStatistic(request);
                // The accessor outcomes are translated to this adapter's result type, so callers
                // never see RunStatisticApplyResult.
                switch (result)
                {
                    case RunStatisticApplyResult.Applied:
                        return RunProgressApplyResult.Applied;
                    case RunStatisticApplyResult.AlreadyApplied:
                        return RunProgressApplyResult.AlreadyApplied;
                    // A generation mismatch is reported as a conflict, not a storage failure,
                    // because retrying the same request would meet the same mismatch.
                    case RunStatisticApplyResult.GenerationMismatch:
                        throw new RunHistoryConflictException(
                            "The completed Run generation no longer matches Progress.");
                    // Any outcome not listed above fails loudly instead of being guessed as
                    // applied.
                    default:
                        throw new InvalidOperationException(
                            $"Unsupported Run statistic apply result. Result={result}");
                }
            }
            catch (Exception ex) when (SaveDataPersistenceFailure.IsRecoverable(ex))
            {
                // The accessor's exception is kept as the inner exception for diagnostics, and no
                // diagnostic reason is passed.
                throw new RunHistoryStorageException(
                    "Run statistics could not be written to Progress. The Run remains pending " +
                    "for a later recovery.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Every collection property is either null, when the caller passed none, or a fresh array
    /// built at construction. An empty input therefore gives an empty array rather than null, so
    /// null and empty stay distinguishable.
    /// </summary>
    internal sealed class GameEndContext
    {
        internal GameEndReason Reason { get; }
        internal double? ElapsedGameplaySeconds { get; }
        internal RunStatsSnapshotV1 FinalStatsSnapshot { get; }
        internal DateTimeOffset? EndedAtUtc { get; }
        internal RunRepaymentMilestoneV1[] RepaymentMilestones { get; }
        internal RunPactHistoryEntryV1[] PactHistory { get; }
        internal RunLeaseHistoryEntryV2[] LeaseHistory { get; }
        internal RunPactAcquisitionContextV3[] PactAcquisitionContexts { get; }
        internal RunPactOfferEventV3[] PactOfferEvents { get; }
        internal RunCompletedTradeV1[] CompletedTrades { get; }
        internal RunUniqueObjectInstanceV4[] UniqueObjectInstances { get; }
        internal RunUniqueObjectEventV4[] UniqueObjectEvents { get; }

        /// <summary>
        /// Every optional sequence is enumerated exactly once here through ToArray, so a lazily
        /// built query runs at construction and later changes to its source are not seen.
        /// </summary>
        internal GameEndContext(
            GameEndReason reason,
            double? elapsedGameplaySeconds,
            RunStatsSnapshotV1 finalStatsSnapshot,
            DateTimeOffset? endedAtUtc = null,
            IEnumerable<RunRepaymentMilestoneV1> repaymentMilestones = null,
            IEnumerable<RunPactHistoryEntryV1> pactHistory = null,
            IEnumerable<RunLeaseHistoryEntryV2> leaseHistory = null,
            IEnumerable<RunPactAcquisitionContextV3> pactAcquisitionContexts = null,
            IEnumerable<RunPactOfferEventV3> pactOfferEvents = null,
            IEnumerable<RunCompletedTradeV1> completedTrades = null,
            IEnumerable<RunUniqueObjectInstanceV4> uniqueObjectInstances = null,
            IEnumerable<RunUniqueObjectEventV4> uniqueObjectEvents = null)
        {
            Reason = reason;
            ElapsedGameplaySeconds = elapsedGameplaySeconds;
            // The stats snapshot is copied through RunRecordingService.CloneStats rather than
            // stored, so the caller's snapshot object is not shared.
            FinalStatsSnapshot = RunRecordingService.CloneStats(finalStatsSnapshot);
            // The offset is normalized to zero while keeping the same instant. For example, 10:00
            // at +02:00 becomes 08:00 at +00:00; null stays null.
            EndedAtUtc = endedAtUtc.HasValue ? endedAtUtc.Value.ToUniversalTime() : null;
            // Each collection follows the same pattern: null is kept as null, otherwise each
            // record is rebuilt field by field. A null entry stays null at its index, so positions
            // in the copy match the input.
            RepaymentMilestones = repaymentMilestones == null
                ? null
                : CloneRepaymentMilestones(repaymentMilestones);
            PactHistory = pactHistory == null
                ? null
                : ClonePactHistory(pactHistory);
            LeaseHistory = leaseHistory == null
                ? null
                : CloneLeaseHistory(leaseHistory);
            PactAcquisitionContexts = pactAcquisitionContexts == null
                ? null
                : ClonePactAcquisitionContexts(pactAcquisitionContexts);
            PactOfferEvents = pactOfferEvents == null
                ? null
                : ClonePactOfferEvents(pactOfferEvents);
            CompletedTrades = completedTrades == null
                ? null
                : CloneCompletedTrades(completedTrades);
            UniqueObjectInstances = uniqueObjectInstances == null
                ? null
                : CloneUniqueObjectInstances(uniqueObjectInstances);
            UniqueObjectEvents = uniqueObjectEvents == null
                ? null
                : CloneUniqueObjectEvents(uniqueObjectEvents);
        }

        /// <summary>
        /// Copies each milestone into a new object with the same six fields, so editing the
        /// caller's milestone afterwards does not change this context.
        /// </summary>
        private static RunRepaymentMilestoneV1[] CloneRepaymentMilestones(
            IEnumerable<RunRepaymentMilestoneV1> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunRepaymentMilestoneV1
                    {
                        order = item.order,
                        requirementType = item.requirementType,
                        requirementId = item.requirementId,
                        requiredCount = item.requiredCount,
                        completedAtElapsedGameplaySeconds =
                            item.completedAtElapsedGameplaySeconds,
                        targetRepaymentCountAfterCompletion =
                            item.targetRepaymentCountAfterCompletion
                    })
                .ToArray();
        }

        private static RunPactHistoryEntryV1[] ClonePactHistory(
            IEnumerable<RunPactHistoryEntryV1> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunPactHistoryEntryV1
                    {
                        pactId = item.pactId,
                        acquisitionOrder = item.acquisitionOrder,
                        acquiredAfterRepaymentCount = item.acquiredAfterRepaymentCount,
                        acquiredAtElapsedGameplaySeconds =
                            item.acquiredAtElapsedGameplaySeconds
                    })
                .ToArray();
        }

        private static RunLeaseHistoryEntryV2[] CloneLeaseHistory(
            IEnumerable<RunLeaseHistoryEntryV2> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunLeaseHistoryEntryV2
                    {
                        leaseId = item.leaseId,
                        executionOrder = item.executionOrder,
                        executedAfterRepaymentCount = item.executedAfterRepaymentCount,
                        executedAtElapsedGameplaySeconds =
                            item.executedAtElapsedGameplaySeconds,
                        targetProgressIncrease = item.targetProgressIncrease
                    })
                .ToArray();
        }

        private static RunPactAcquisitionContextV3[] ClonePactAcquisitionContexts(
            IEnumerable<RunPactAcquisitionContextV3> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunPactAcquisitionContextV3
                    {
                        acquisitionOrder = item.acquisitionOrder,
                        sourceType = item.sourceType,
                        sourceId = item.sourceId,
                        offerOrder = item.offerOrder
                    })
                .ToArray();
        }

        private static RunPactOfferEventV3[] ClonePactOfferEvents(
            IEnumerable<RunPactOfferEventV3> values)
        {
            // Uses the single-item helper below because offer events hold three levels of nested
            // arrays that also need rebuilding.
            return values.Select(ClonePactOfferEvent).ToArray();
        }

        /// <summary>
        /// Rebuilds the event, its options, each option's offered bonuses and its bonus grant
        /// results as new arrays. At every level a null array stays null and a null element stays
        /// null, so a selected option index still points at the same position.
        /// </summary>
        private static RunPactOfferEventV3 ClonePactOfferEvent(RunPactOfferEventV3 item)
        {
            return item == null
                ? null
                : new RunPactOfferEventV3
                {
                    offerOrder = item.offerOrder,
                    offeredAfterRepaymentCount = item.offeredAfterRepaymentCount,
                    options = item.options?.Select(option => option == null
                        ? null
                        : new RunPactOfferOptionV3
                        {
                            pactId = option.pactId,
                            optionType = option.optionType,
                            offeredBonuses = option.offeredBonuses?.Select(bonus =>
                                bonus == null
                                    ? null
                                    : new RunPactOfferedBonusV3
                                    {
                                        bonusType = bonus.bonusType,
                                        rewardKind = bonus.rewardKind,
                                        rewardId = bonus.rewardId,
                                        offeredCount = bonus.offeredCount
                                    }).ToArray()
                        }).ToArray(),
                    resolution = item.resolution,
                    selectedOptionIndex = item.selectedOptionIndex,
                    acquisitionOrder = item.acquisitionOrder,
                    bonusGrantResults = item.bonusGrantResults?.Select(result =>
                        result == null
                            ? null
                            : new RunPactBonusGrantResultV3
                            {
                                bonusType = result.bonusType,
                                rewardKind = result.rewardKind,
                                rewardId = result.rewardId,
                                offeredCount = result.offeredCount,
                                grantedCount = result.grantedCount
                            }).ToArray()
                };
        }

        private static RunCompletedTradeV1[] CloneCompletedTrades(
            IEnumerable<RunCompletedTradeV1> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunCompletedTradeV1
                    {
                        tradeId = item.tradeId,
                        completionOrder = item.completionOrder,
                        completedAfterRepaymentCount = item.completedAfterRepaymentCount,
                        completedAtElapsedGameplaySeconds =
                            item.completedAtElapsedGameplaySeconds
                    })
                .ToArray();
        }

        /// <summary>
        /// Instances and events below share the demand and reward helpers, so both get new demand
        /// and reward arrays rather than references to the caller's.
        /// </summary>
        private static RunUniqueObjectInstanceV4[] CloneUniqueObjectInstances(
            IEnumerable<RunUniqueObjectInstanceV4> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunUniqueObjectInstanceV4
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
                    })
                .ToArray();
        }

        private static RunUniqueObjectEventV4[] CloneUniqueObjectEvents(
            IEnumerable<RunUniqueObjectEventV4> values)
        {
            return values
                .Select(item => item == null
                    ? null
                    : new RunUniqueObjectEventV4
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
                    })
                .ToArray();
        }

        /// <summary>
        /// Unlike the top-level helpers, this one accepts a null sequence itself and returns null,
        /// because the demands field of a record may be absent.
        /// </summary>
        private static RunUniqueObjectDemandV4[] CloneUniqueObjectDemands(
            IEnumerable<RunUniqueObjectDemandV4> values)
        {
            return values == null
                ? null
                : values
                    .Select(item => item == null
                        ? null
                        : new RunUniqueObjectDemandV4
                        {
                            demandType = item.demandType,
                            demandedId = item.demandedId,
                            currentCount = item.currentCount,
                            goalCount = item.goalCount
                        })
                    .ToArray();
        }

        private static RunUniqueObjectRewardV4[] CloneUniqueObjectRewards(
            IEnumerable<RunUniqueObjectRewardV4> values)
        {
            return values == null
                ? null
                : values
                    .Select(item => item == null
                        ? null
                        : new RunUniqueObjectRewardV4
                        {
                            rewardType = item.rewardType,
                            rewardId = item.rewardId,
                            configuredCount = item.configuredCount,
                            grantedId = item.grantedId,
                            grantedCount = item.grantedCount
                        })
                    .ToArray();
        }
    }

    /// <summary>
    /// Carries the outcome of finalizing a Run. As a struct, its default value has null for every
    /// string and zero for LocalSequenceNumber.
    /// </summary>
    internal readonly struct RunFinalizeReceipt
    {
        internal string RunId { get; }
        internal long LocalSequenceNumber { get; }
        internal string EndReason { get; }
        internal string CompletedFileName { get; }
        internal string CompletedSha256 { get; }
        internal string ProgressDisposition { get; }

        /// <summary>
        /// Stores the arguments as given, without validation or normalization, unlike the ID
        /// handling in the adapter above.
        /// </summary>
        internal RunFinalizeReceipt(
            string runId,
            long localSequenceNumber,
            string endReason,
            string completedFileName,
            string completedSha256,
            string progressDisposition)
        {
            RunId = runId;
            LocalSequenceNumber = localSequenceNumber;
            EndReason = endReason;
            CompletedFileName = completedFileName;
            CompletedSha256 = completedSha256;
            ProgressDisposition = progressDisposition;
        }
    }
}
