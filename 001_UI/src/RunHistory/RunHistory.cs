/*
 * Holds the fixed version numbers, document type tags and code strings of a run-history record
 * format, plus two Json.NET data classes. Most codes are plain string constants grouped by prefix:
 * statuses, results, end reasons, snapshot kinds, pact sources and offer outcomes, cash
 * categories, lifecycle phases, and progress and retirement dispositions. Both classes use opt-in
 * serialization, so only fields marked with JsonProperty are read or written, in the order their
 * Order values give. RunLifecycleV1 embeds a RunHistoryGenerationV1, and Clone gives a separate
 * generation instance that can be changed without touching the source.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RunHistory
{
    internal static class RunHistorySchema
    {
        /// <summary>
        /// RunVersion, 4, is kept apart from the three lower-numbered run version constants, so
        /// code that needs the current number uses RunVersion and not the highest numbered name.
        /// </summary>
        internal const int RunVersionV1 = 1;
        internal const int RunVersionV2 = 2;
        internal const int RunVersionV3 = 3;
        internal const int RunVersion = 4;
        /// <summary>
        /// The stats snapshot and lifecycle formats have their own version counters, each 1,
        /// independent of the run version.
        /// </summary>
        internal const int StatsSnapshotVersion = 1;
        internal const int LifecycleVersion = 1;
        /// <summary>
        /// Type tags that tell the two document kinds apart; RunLifecycleV1 has a fileType string
        /// field of this kind.
        /// </summary>
        internal const string RunFileType = "LazyWitchFactory.Run";
        internal const string LifecycleFileType = "LazyWitchFactory.RunLifecycle";
        /// <summary>
        /// The id given to generation number 0 by RunHistoryGenerationV1.CreateInitial.
        /// </summary>
        internal const string InitialGenerationId =
            "00000000-0000-0000-0000-000000000000";
        internal const string StatusInProgress = "InProgress";
        internal const string StatusFinalized = "Finalized";
        internal const string ResultDefeat = "Defeat";
        internal const string ResultVictory = "Victory";
        internal const string EndReasonUnfinalized = "Unfinalized";
        internal const string EndReasonCleared = "Cleared";
        internal const string EndReasonDefeatTimeUp = "DefeatTimeUp";
        internal const string EndReasonReturnedToTitle = "ReturnedToTitle";
        internal const string EndReasonApplicationQuit = "ApplicationQuit";
        internal const string EndReasonInterrupted = "Interrupted";
        internal const string EndReasonDebugWin = "DebugWin";
        internal const string EndReasonDebugLose = "DebugLose";
        internal const string SnapshotLastCheckpointOnly = "LastCheckpointOnly";
        internal const string SnapshotFinal = "Final";
        internal const string PactSourceMainPoolChoice = "MainPoolChoice";
        internal const string PactSourceMainPoolAlways = "MainPoolAlways";
        internal const string PactSourceOtherPoolChoice = "OtherPoolChoice";
        internal const string PactSourceTradeReward = "TradeReward";
        internal const string PactOfferOptionRolled = "Rolled";
        internal const string PactOfferOptionAlways = "Always";
        internal const string PactOfferResolutionPicked = "Picked";
        internal const string PactOfferResolutionSkipped = "Skipped";
        internal const string PactOfferResolutionRerolled = "Rerolled";
        /// <summary>
        /// The stored text differs from the member name, so anything matching this outcome must use
        /// the value, not the word Unresolved alone.
        /// </summary>
        internal const string PactOfferResolutionUnresolved = "UnresolvedAtRunEnd";
        /// <summary>
        /// An integer cap of 256 on pact offer events, the only count limit among these codes.
        /// </summary>
        internal const int MaximumPactOfferEventCount = 256;
        internal const string PactBonusRewardItem = "Item";
        internal const string PactBonusRewardTag = "Tag";
        internal const string UniqueObjectEventTradeCompleted = "TradeCompleted";
        internal const string UniqueObjectEventTelephoneUsed = "TelephoneUsed";
        internal const string UniqueObjectEventPortalCycleCompleted =
            "PortalCycleCompleted";
        internal const string CashIncomeOrder = "IncomeOrder";
        internal const string CashIncomeSale = "IncomeSale";
        internal const string CashIncomeBuffRelic = "IncomeBuffRelic";
        internal const string CashIncomeOther = "IncomeOther";
        internal const string CashExpenseRepayment = "ExpenseRepayment";
        internal const string CashExpenseOrder = "ExpenseOrder";
        internal const string CashExpenseDebuffPenalty = "ExpenseDebuffPenalty";
        internal const string CashExpenseOther = "ExpenseOther";
        /// <summary>
        /// PhaseFinalized and StatusFinalized share the text Finalized, so a bare string cannot
        /// tell which set it came from without its field.
        /// </summary>
        internal const string PhaseRetired = "Retired";
        internal const string PhasePreparing = "Preparing";
        internal const string PhaseActive = "Active";
        internal const string PhaseFinalized = "Finalized";
        internal const string PhasePublished = "Published";
        internal const string PhaseApplied = "Applied";
        internal const string ProgressPending = "Pending";
        internal const string ProgressCounted = "Counted";
        internal const string ProgressNotEligible = "NotEligible";
        internal const string RetirementNormal = "Normal";
        internal const string RetirementWithoutStart = "WithoutStart";
        internal const string RetirementUnrecoverableCorrupt = "UnrecoverableCorrupt";

        /// <summary>
        /// Array.AsReadOnly wraps an array that exists only inside the wrapper, so the eight ids
        /// and their order cannot be changed through this list.
        /// </summary>
        internal static IReadOnlyList<string> StatsResourceIdsV1 { get; } = Array.AsReadOnly(new[]
        {"Construction", "Grocery", "Luxury", "Fertilizer", "Chemical", "Magic", "Fuel", "Cash"});
    }

    /// <summary>
    /// With OptIn, the two attributed fields are written as number, then id, following their Order
    /// values.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunHistoryGenerationV1
    {
        [JsonProperty("number", Order = 1)] public long number;
        [JsonProperty("id", Order = 2)] public string id;

        /// <summary>
        /// Generation 0 paired with the schema's initial id constant.
        /// </summary>
        internal static RunHistoryGenerationV1 CreateInitial()
            => new RunHistoryGenerationV1 { number = 0L, id = RunHistorySchema.InitialGenerationId };

        /// <summary>
        /// Copies both fields into a new object; the id is an immutable string, so later edits to
        /// either object never affect the other.
        /// </summary>
        internal RunHistoryGenerationV1 Clone() => new RunHistoryGenerationV1 { number = number, id = id };
    }

    /// <summary>
    /// Thirteen attributed fields in Order 1 to 13; when JSON input lacks a field, Json.NET leaves
    /// its default, null for strings and the generation, 0 for the numbers.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunLifecycleV1
    {
        [JsonProperty("fileType", Order = 1)] public string fileType;
        [JsonProperty("schemaVersion", Order = 2)] public int schemaVersion;
        [JsonProperty("journalRevision", Order = 3)] public long journalRevision;
        /// <summary>
        /// A reference to a nested object, so two lifecycles that share one generation instance see
        /// each other's changes unless one is given a Clone.
        /// </summary>
        [JsonProperty("runHistoryGeneration", Order = 4)]
        public RunHistoryGenerationV1 runHistoryGeneration;
        [JsonProperty("phase", Order = 5)] public string phase;
        [JsonProperty("runId", Order = 6)] public string runId;
        [JsonProperty("localSequenceNumber", Order = 7)] public long localSequenceNumber;
        [JsonProperty("currentRevision", Order = 8)] public long currentRevision;
        [JsonProperty("completedFileName", Order = 9)] public string completedFileName;
        [JsonProperty("completedSha256", Order = 10)] public string completedSha256;
        [JsonProperty("progressDisposition", Order = 11)] public string progressDisposition;
        [JsonProperty("retirementDisposition", Order = 12)] public string retirementDisposition;
        [JsonProperty("retiredThroughSequence", Order = 13)] public long retiredThroughSequence;
    }
}
