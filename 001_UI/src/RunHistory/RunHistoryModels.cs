/*
 * Describes the on-disk JSON shape of a run-history record and the result objects produced when
 * those files are read, grouped, catalogued and pruned. The record classes use Newtonsoft opt-in
 * serialization, so only members marked with JsonProperty are written or read, and each Order
 * value fixes where a property appears in the output. Later record versions derive from
 * RunRecordV1 and continue its Order numbering, so the V1 fields come first in a file of any
 * version and newer fields follow. RunHistoryFileReadResult wraps one read attempt and hashes any
 * raw bytes it is given with RunHistoryJsonCodec.CalculateSha256. RunHistoryFilePair,
 * RunHistoryCompletedCatalog and RunHistoryCompletedPruneResult then group those per-file outcomes
 * without doing any I/O themselves.
 */
using System;
using Newtonsoft.Json;

namespace RunHistory
{
    /// <summary>
    /// Base record shape that every later version inherits. Its properties carry Order 1 through
    /// 29, and subclasses start at 30 so the combined JSON stays in one ascending sequence. Under
    /// MemberSerialization.OptIn, a field added here without a JsonProperty attribute is silently
    /// left out of both writing and reading.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RunRecordV1
    {
        /// <summary>
        /// Order 1 and 2 put fileType and schemaVersion at the start of every serialized record,
        /// whatever its version.
        /// </summary>
        [JsonProperty("fileType", Order = 1)]
        public string fileType;

        [JsonProperty("schemaVersion", Order = 2)]
        public int schemaVersion;

        [JsonProperty("runId", Order = 3)]
        public string runId;

        [JsonProperty("localSequenceNumber", Order = 4)]
        public long localSequenceNumber;

        [JsonProperty("runHistoryGeneration", Order = 5)]
        public RunHistoryGenerationV1 runHistoryGeneration;

        [JsonProperty("revision", Order = 6)]
        public long revision;

        [JsonProperty("writerAppVersion", Order = 7)]
        public string writerAppVersion;

        [JsonProperty("buildVariant", Order = 8)]
        public string buildVariant;

        /// <summary>
        /// All timestamps are plain strings, so this model imposes no date format or validation on
        /// them; any parsing happens in the code that consumes the record.
        /// </summary>
        [JsonProperty("startedAtUtc", Order = 9)]
        public string startedAtUtc;

        [JsonProperty("lastCheckpointAtUtc", Order = 10)]
        public string lastCheckpointAtUtc;

        [JsonProperty("endedAtUtc", Order = 11)]
        public string endedAtUtc;

        [JsonProperty("finalizedAtUtc", Order = 12)]
        public string finalizedAtUtc;

        [JsonProperty("recoveryDetectedAtUtc", Order = 13)]
        public string recoveryDetectedAtUtc;

        [JsonProperty("snapshotCompleteness", Order = 14)]
        public string snapshotCompleteness;

        [JsonProperty("status", Order = 15)]
        public string status;

        [JsonProperty("result", Order = 16)]
        public string result;

        [JsonProperty("endReason", Order = 17)]
        public string endReason;

        /// <summary>
        /// Non-nullable value fields such as this bool, the doubles and the longs keep their
        /// default (false or 0) when the property is absent from a file, so a missing value cannot
        /// be told apart from an explicit false or zero.
        /// </summary>
        [JsonProperty("countsForStatistics", Order = 18)]
        public bool countsForStatistics;

        [JsonProperty("elapsedGameplaySeconds", Order = 19)]
        public double elapsedGameplaySeconds;

        [JsonProperty("gameModeId", Order = 20)]
        public string gameModeId;

        [JsonProperty("difficultyId", Order = 21)]
        public string difficultyId;

        [JsonProperty("specialMissionId", Order = 22)]
        public string specialMissionId;

        /// <summary>
        /// Nullable, unlike the other counters on this class, so a record can carry no attempt
        /// number at all, which stays distinct from an attempt number of 0.
        /// </summary>
        [JsonProperty("attemptNumberAtStart", Order = 23)]
        public long? attemptNumberAtStart;

        /// <summary>
        /// Array members stay null when the property is absent or null in the JSON, so code reading
        /// them has to handle null as well as an empty array.
        /// </summary>
        [JsonProperty("patronIds", Order = 24)]
        public string[] patronIds;

        [JsonProperty("repaymentMilestones", Order = 25)]
        public RunRepaymentMilestoneV1[] repaymentMilestones;

        [JsonProperty("taxSlots", Order = 26)]
        public RunTaxSlotV1[] taxSlots;

        [JsonProperty("pactHistory", Order = 27)]
        public RunPactHistoryEntryV1[] pactHistory;

        [JsonProperty("completedTrades", Order = 28)]
        public RunCompletedTradeV1[] completedTrades;

        /// <summary>
        /// The snapshot carries its own schemaVersion, separate from the record's schemaVersion at
        /// Order 2.
        /// </summary>
        [JsonProperty("statsSnapshot", Order = 29)]
        public RunStatsSnapshotV1 statsSnapshot;
    }

    /// <summary>
    /// Sealed and derived directly from V1, adding Order 30 and 31. RunRecordV3 declares the same
    /// two properties itself instead of inheriting from this class, so a V3 or V4 instance does not
    /// match a type check for RunRecordV2.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunRecordV2 : RunRecordV1
    {
        [JsonProperty("activePerkIdsAtStart", Order = 30)]
        public string[] activePerkIdsAtStart;

        [JsonProperty("leaseHistory", Order = 31)]
        public RunLeaseHistoryEntryV2[] leaseHistory;
    }

    /// <summary>
    /// Left unsealed because RunRecordV4 derives from it. It repeats V2's properties under the same
    /// JSON names and Order values, so those two fields serialize identically for both versions,
    /// and then adds Order 32 and 33.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RunRecordV3 : RunRecordV1
    {
        [JsonProperty("activePerkIdsAtStart", Order = 30)]
        public string[] activePerkIdsAtStart;

        [JsonProperty("leaseHistory", Order = 31)]
        public RunLeaseHistoryEntryV2[] leaseHistory;

        /// <summary>
        /// Both this array and pactOfferEvents hold offerOrder and acquisitionOrder fields,
        /// nullable on one side or the other; nothing in this model checks that the values on the
        /// two sides match.
        /// </summary>
        [JsonProperty("pactAcquisitionContexts", Order = 32)]
        public RunPactAcquisitionContextV3[] pactAcquisitionContexts;

        [JsonProperty("pactOfferEvents", Order = 33)]
        public RunPactOfferEventV3[] pactOfferEvents;
    }

    /// <summary>
    /// Sealed end of the V1, V3, V4 chain. Order 34 and 35 continue from V3's last number, so the
    /// 29 + 4 + 2 = 35 properties serialize as one ascending run.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunRecordV4 : RunRecordV3
    {
        [JsonProperty("uniqueObjectInstances", Order = 34)]
        public RunUniqueObjectInstanceV4[] uniqueObjectInstances;

        [JsonProperty("uniqueObjectEvents", Order = 35)]
        public RunUniqueObjectEventV4[] uniqueObjectEvents;
    }

    /// <summary>
    /// Order numbering restarts at 1 in every nested type, because Order only ranks properties
    /// within one JSON object.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunUniqueObjectInstanceV4 {
        [JsonProperty("spawnOrder", Order = 1)] public int spawnOrder;
        [JsonProperty("objectType", Order = 2)] public string objectType;
        [JsonProperty("objectId", Order = 3)] public string objectId;
        [JsonProperty("rarityId", Order = 4)] public string rarityId;
        [JsonProperty("patronId", Order = 5)] public string patronId;
        [JsonProperty("spawnedAfterRepaymentCount", Order = 6)] public int spawnedAfterRepaymentCount;
        [JsonProperty("spawnedAtElapsedGameplaySeconds", Order = 7)] public double spawnedAtElapsedGameplaySeconds;
        /// <summary>
        /// Instances and events share the same demand and reward element types, so a change to
        /// either type affects both arrays.
        /// </summary>
        [JsonProperty("demands", Order = 8)] public RunUniqueObjectDemandV4[] demands;
        [JsonProperty("rewards", Order = 9)] public RunUniqueObjectRewardV4[] rewards;
    }

    /// <summary>
    /// Mirrors the instance shape, with eventOrder and eventType in place of spawnOrder and
    /// rarityId, and adds cycleOrder and patronId is not repeated.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunUniqueObjectEventV4 {
        [JsonProperty("eventOrder", Order = 1)] public int eventOrder;
        [JsonProperty("objectType", Order = 2)] public string objectType;
        [JsonProperty("objectId", Order = 3)] public string objectId;
        [JsonProperty("eventType", Order = 4)] public string eventType;
        [JsonProperty("cycleOrder", Order = 5)] public int cycleOrder;
        [JsonProperty("occurredAfterRepaymentCount", Order = 6)] public int occurredAfterRepaymentCount;
        [JsonProperty("occurredAtElapsedGameplaySeconds", Order = 7)] public double occurredAtElapsedGameplaySeconds;
        [JsonProperty("demands", Order = 8)] public RunUniqueObjectDemandV4[] demands;
        [JsonProperty("rewards", Order = 9)] public RunUniqueObjectRewardV4[] rewards;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunUniqueObjectDemandV4 {
        [JsonProperty("demandType", Order = 1)] public string demandType;
        [JsonProperty("demandedId", Order = 2)] public string demandedId;
        /// <summary>
        /// currentCount is nullable while goalCount is not, so a demand can be stored with no
        /// current count but always has a goal count, which defaults to 0 when absent.
        /// </summary>
        [JsonProperty("currentCount", Order = 3)] public int? currentCount;
        [JsonProperty("goalCount", Order = 4)] public int goalCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunUniqueObjectRewardV4 {
        [JsonProperty("rewardType", Order = 1)] public string rewardType;
        [JsonProperty("rewardId", Order = 2)] public string rewardId;
        /// <summary>
        /// All three nullable members let a reward be recorded before or without a grant; a null
        /// here is distinct from a granted count of 0.
        /// </summary>
        [JsonProperty("configuredCount", Order = 3)] public int? configuredCount;
        [JsonProperty("grantedId", Order = 4)] public string grantedId;
        [JsonProperty("grantedCount", Order = 5)] public int? grantedCount;
    }

    /// <summary>
    /// Element type for leaseHistory on both RunRecordV2 and RunRecordV3, and so on V4 as well.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunLeaseHistoryEntryV2
    {
        [JsonProperty("leaseId", Order = 1)]
        public string leaseId;

        [JsonProperty("executionOrder", Order = 2)]
        public int executionOrder;

        [JsonProperty("executedAfterRepaymentCount", Order = 3)]
        public int executedAfterRepaymentCount;

        [JsonProperty("executedAtElapsedGameplaySeconds", Order = 4)]
        public double executedAtElapsedGameplaySeconds;

        [JsonProperty("targetProgressIncrease", Order = 5)]
        public int targetProgressIncrease;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactAcquisitionContextV3
    {
        [JsonProperty("acquisitionOrder", Order = 1)]
        public int acquisitionOrder;

        [JsonProperty("sourceType", Order = 2)]
        public string sourceType;

        [JsonProperty("sourceId", Order = 3)]
        public string sourceId;

        /// <summary>
        /// Nullable, so an acquisition context can be stored with no offer attached.
        /// </summary>
        [JsonProperty("offerOrder", Order = 4)]
        public int? offerOrder;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactOfferEventV3
    {
        [JsonProperty("offerOrder", Order = 1)]
        public int offerOrder;

        [JsonProperty("offeredAfterRepaymentCount", Order = 2)]
        public int offeredAfterRepaymentCount;

        [JsonProperty("options", Order = 3)]
        public RunPactOfferOptionV3[] options;

        [JsonProperty("resolution", Order = 4)]
        public string resolution;

        /// <summary>
        /// selectedOptionIndex and acquisitionOrder are both nullable, so an offer event can be
        /// stored with neither value set; resolution is a free string that the model does not check
        /// against them.
        /// </summary>
        [JsonProperty("selectedOptionIndex", Order = 5)]
        public int? selectedOptionIndex;

        [JsonProperty("acquisitionOrder", Order = 6)]
        public int? acquisitionOrder;

        [JsonProperty("bonusGrantResults", Order = 7)]
        public RunPactBonusGrantResultV3[] bonusGrantResults;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactOfferOptionV3
    {
        [JsonProperty("pactId", Order = 1)]
        public string pactId;

        [JsonProperty("optionType", Order = 2)]
        public string optionType;

        [JsonProperty("offeredBonuses", Order = 3)]
        public RunPactOfferedBonusV3[] offeredBonuses;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactOfferedBonusV3
    {
        [JsonProperty("bonusType", Order = 1)]
        public string bonusType;

        [JsonProperty("rewardKind", Order = 2)]
        public string rewardKind;

        [JsonProperty("rewardId", Order = 3)]
        public string rewardId;

        [JsonProperty("offeredCount", Order = 4)]
        public int offeredCount;
    }

    /// <summary>
    /// Repeats the four fields of RunPactOfferedBonusV3 with the same JSON names and Order values,
    /// then adds grantedCount. The two classes are not related by inheritance, so a change to one
    /// has to be copied to the other by hand.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactBonusGrantResultV3
    {
        [JsonProperty("bonusType", Order = 1)]
        public string bonusType;

        [JsonProperty("rewardKind", Order = 2)]
        public string rewardKind;

        [JsonProperty("rewardId", Order = 3)]
        public string rewardId;

        [JsonProperty("offeredCount", Order = 4)]
        public int offeredCount;

        [JsonProperty("grantedCount", Order = 5)]
        public int grantedCount;
    }

    /// <summary>
    /// The JSON name "order" is an ordinary property name; it is unrelated to the Order argument of
    /// the attribute, which only ranks the property.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunRepaymentMilestoneV1
    {
        [JsonProperty("order", Order = 1)]
        public int order;

        [JsonProperty("requirementType", Order = 2)]
        public string requirementType;

        [JsonProperty("requirementId", Order = 3)]
        public string requirementId;

        [JsonProperty("requiredCount", Order = 4)]
        public int requiredCount;

        [JsonProperty("completedAtElapsedGameplaySeconds", Order = 5)]
        public double completedAtElapsedGameplaySeconds;

        [JsonProperty("targetRepaymentCountAfterCompletion", Order = 6)]
        public int targetRepaymentCountAfterCompletion;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunTaxSlotV1
    {
        [JsonProperty("slotIndex", Order = 1)]
        public int slotIndex;

        [JsonProperty("effectId", Order = 2)]
        public string effectId;

        [JsonProperty("configuredEnabledAtRunStart", Order = 3)]
        public bool configuredEnabledAtRunStart;

        /// <summary>
        /// Nullable, unlike configuredEnabledAtRunStart, so a slot that has no activation value
        /// keeps null rather than false.
        /// </summary>
        [JsonProperty("configuredEnabledAtActivation", Order = 4)]
        public bool? configuredEnabledAtActivation;

        [JsonProperty("wasApplied", Order = 5)]
        public bool wasApplied;

        /// <summary>
        /// Nullable so that a slot with no activation time keeps null instead of 0 seconds.
        /// </summary>
        [JsonProperty("activatedAtElapsedGameplaySeconds", Order = 6)]
        public double? activatedAtElapsedGameplaySeconds;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunPactHistoryEntryV1
    {
        [JsonProperty("pactId", Order = 1)]
        public string pactId;

        [JsonProperty("acquisitionOrder", Order = 2)]
        public int acquisitionOrder;

        [JsonProperty("acquiredAfterRepaymentCount", Order = 3)]
        public int acquiredAfterRepaymentCount;

        [JsonProperty("acquiredAtElapsedGameplaySeconds", Order = 4)]
        public double acquiredAtElapsedGameplaySeconds;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunCompletedTradeV1
    {
        [JsonProperty("tradeId", Order = 1)]
        public string tradeId;

        [JsonProperty("completionOrder", Order = 2)]
        public int completionOrder;

        [JsonProperty("completedAfterRepaymentCount", Order = 3)]
        public int completedAfterRepaymentCount;

        [JsonProperty("completedAtElapsedGameplaySeconds", Order = 4)]
        public double completedAtElapsedGameplaySeconds;
    }

    /// <summary>
    /// Holds its own schemaVersion, so the snapshot layout can be versioned separately from the
    /// enclosing record.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunStatsSnapshotV1
    {
        [JsonProperty("schemaVersion", Order = 1)]
        public int schemaVersion;

        [JsonProperty("capturedAtElapsedGameplaySeconds", Order = 2)]
        public double capturedAtElapsedGameplaySeconds;

        [JsonProperty("completeness", Order = 3)]
        public string completeness;

        [JsonProperty("items", Order = 4)]
        public RunStatsItemV1[] items;

        [JsonProperty("resources", Order = 5)]
        public RunStatsResourceV1[] resources;

        [JsonProperty("cashFlows", Order = 6)]
        public RunStatsCashFlowV1[] cashFlows;

        [JsonProperty("craftConfiguration", Order = 7)]
        public RunStatsCraftConfigurationV1[] craftConfiguration;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunStatsItemV1
    {
        [JsonProperty("itemId", Order = 1)]
        public string itemId;

        /// <summary>
        /// Counters here and in the resource and cash-flow types are long, so large totals do not
        /// overflow an int.
        /// </summary>
        [JsonProperty("producedTotal", Order = 2)]
        public long producedTotal;

        [JsonProperty("producedLastMinute", Order = 3)]
        public long producedLastMinute;

        [JsonProperty("deliveredTotal", Order = 4)]
        public long deliveredTotal;

        [JsonProperty("deliveredLastMinute", Order = 5)]
        public long deliveredLastMinute;

        [JsonProperty("consumedTotal", Order = 6)]
        public long consumedTotal;

        [JsonProperty("consumedLastMinute", Order = 7)]
        public long consumedLastMinute;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunStatsResourceV1
    {
        [JsonProperty("tagId", Order = 1)]
        public string tagId;

        [JsonProperty("stockAtEnd", Order = 2)]
        public long stockAtEnd;

        [JsonProperty("addedTotal", Order = 3)]
        public long addedTotal;

        [JsonProperty("addedLastMinute", Order = 4)]
        public long addedLastMinute;

        [JsonProperty("consumedTotal", Order = 5)]
        public long consumedTotal;

        [JsonProperty("consumedLastMinute", Order = 6)]
        public long consumedLastMinute;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunStatsCashFlowV1
    {
        [JsonProperty("kind", Order = 1)]
        public string kind;

        [JsonProperty("sourceId", Order = 2)]
        public string sourceId;

        [JsonProperty("totalAmount", Order = 3)]
        public long totalAmount;

        [JsonProperty("lastMinuteAmount", Order = 4)]
        public long lastMinuteAmount;

        [JsonProperty("recordCount", Order = 5)]
        public long recordCount;

        /// <summary>
        /// Nullable, unlike the other counts on this type, so a cash-flow entry can lack this value
        /// without it reading as 0.
        /// </summary>
        [JsonProperty("sourceCumulativeCount", Order = 6)]
        public long? sourceCumulativeCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunStatsCraftConfigurationV1
    {
        [JsonProperty("crafterKind", Order = 1)]
        public string crafterKind;

        [JsonProperty("recipeId", Order = 2)]
        public string recipeId;

        [JsonProperty("activeCrafterCount", Order = 3)]
        public int activeCrafterCount;

        [JsonProperty("unassignedCrafterCount", Order = 4)]
        public int unassignedCrafterCount;
    }

    /// <summary>
    /// Immutable outcome of reading one file. The constructor is private, so results are built only
    /// through Missing, FromFailure or Valid, and each status comes with a fixed pattern of null
    /// and non-null members. The class constraint on T lets Value be null on every result that is
    /// not valid.
    /// </summary>
    internal sealed class RunHistoryFileReadResult<T> where T : class
    {
        internal string Path { get; }
        internal RunHistoryFileReadStatus Status { get; }
        internal T Value { get; }
        internal byte[] RawBytes { get; }
        /// <summary>
        /// Set once at construction from RawBytes and never recomputed, so it describes the bytes
        /// that were passed in.
        /// </summary>
        internal string FileSha256 { get; }
        /// <summary>
        /// A long? rather than an int, so a failure result can carry a version number or none at
        /// all; Valid stores its int argument here widened to long.
        /// </summary>
        internal long? FoundSchemaVersion { get; }
        internal string FailureReason { get; }
        internal Exception Exception { get; }

        private RunHistoryFileReadResult(
            string path,
            RunHistoryFileReadStatus status,
            T value,
            byte[] rawBytes,
            string fileSha256,
            long? foundSchemaVersion,
            string failureReason,
            Exception exception)
        {
            Path = path;
            Status = status;
            Value = value;
            RawBytes = rawBytes;
            FileSha256 = fileSha256;
            FoundSchemaVersion = foundSchemaVersion;
            FailureReason = failureReason;
            Exception = exception;
        }

        /// <summary>
        /// Records only the path and the Missing status; Value, RawBytes, FileSha256,
        /// FoundSchemaVersion, FailureReason and Exception are all null.
        /// </summary>
        internal static RunHistoryFileReadResult<T> Missing(string path)
        {
            return new RunHistoryFileReadResult<T>(
                path,
                RunHistoryFileReadStatus.Missing,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// The caller supplies the failure status. Value is always null, the exception defaults to
        /// null, and the hash is computed only when rawBytes is non-null, so a failure from before
        /// any bytes were read has neither bytes nor a hash.
        /// </summary>
        internal static RunHistoryFileReadResult<T> FromFailure(
            string path,
            RunHistoryFileReadStatus status,
            byte[] rawBytes,
            long? foundSchemaVersion,
            string failureReason,
            Exception exception = null)
        {
            return new RunHistoryFileReadResult<T>(
                path,
                status,
                null,
                rawBytes,
                rawBytes == null ? null : RunHistoryJsonCodec.CalculateSha256(rawBytes),
                foundSchemaVersion,
                failureReason,
                exception);
        }

        /// <summary>
        /// The status is fixed to ValidSupported, FailureReason and Exception are null, and the
        /// hash is computed from rawBytes with no null check, unlike FromFailure. The int schema
        /// version is stored in the long? FoundSchemaVersion, so 3 becomes 3L.
        /// </summary>
        internal static RunHistoryFileReadResult<T> Valid(string path, T value, byte[] rawBytes, int schemaVersion)
        {
            return new RunHistoryFileReadResult<T>(
                path,
                RunHistoryFileReadStatus.ValidSupported,
                value,
                rawBytes,
                RunHistoryJsonCodec.CalculateSha256(rawBytes),
                schemaVersion,
                null,
                null);
        }
    }

    /// <summary>
    /// Holds the read results for a main file and its backup side by side. Being a struct,
    /// default(RunHistoryFilePair&lt;T&gt;) has both Main and Backup null, and the constructor does
    /// not reject nulls either.
    /// </summary>
    internal readonly struct RunHistoryFilePair<T> where T : class
    {
        internal RunHistoryFileReadResult<T> Main { get; }
        internal RunHistoryFileReadResult<T> Backup { get; }

        internal RunHistoryFilePair(
            RunHistoryFileReadResult<T> main,
            RunHistoryFileReadResult<T> backup)
        {
            Main = main;
            Backup = backup;
        }
    }

    /// <summary>
    /// SecondPath defaults to null, so a conflict that involves only one file is built with just a
    /// kind and a first path.
    /// </summary>
    internal readonly struct RunHistoryCompletedConflict
    {
        internal RunHistoryCompletedConflictKind Kind { get; }
        internal string FirstPath { get; }
        internal string SecondPath { get; }

        internal RunHistoryCompletedConflict(
            RunHistoryCompletedConflictKind kind,
            string firstPath,
            string secondPath = null)
        {
            Kind = kind;
            FirstPath = firstPath;
            SecondPath = secondPath;
        }
    }

    /// <summary>
    /// Groups the results of reading many completed-run files. Files and SupportedFiles are typed
    /// on RunRecordV1, so a V2, V3 or V4 record sits in Value under its base type and has to be
    /// cast before its later fields can be read.
    /// </summary>
    internal sealed class RunHistoryCompletedCatalog
    {
        internal System.Collections.Generic.IReadOnlyList<
            RunHistoryFileReadResult<RunRecordV1>> Files { get; }
        internal System.Collections.Generic.IReadOnlyList<
            RunHistoryFileReadResult<RunRecordV1>> SupportedFiles { get; }
        internal System.Collections.Generic.IReadOnlyList<
            RunHistoryCompletedConflict> Conflicts { get; }
        /// <summary>
        /// These three flags are stored exactly as the constructor receives them; this class does
        /// not derive them from Files, so keeping them consistent with the lists is up to whoever
        /// builds the catalog.
        /// </summary>
        internal bool HasUnsupportedFuture { get; }
        internal bool HasInvalidFiles { get; }
        internal bool HasUnreadableFiles { get; }

        internal RunHistoryCompletedCatalog(
            System.Collections.Generic.IReadOnlyList<RunHistoryFileReadResult<RunRecordV1>> files,
            System.Collections.Generic.IReadOnlyList<RunHistoryFileReadResult<RunRecordV1>> supportedFiles,
            System.Collections.Generic.IReadOnlyList<RunHistoryCompletedConflict> conflicts,
            bool hasUnsupportedFuture,
            bool hasInvalidFiles,
            bool hasUnreadableFiles)
        {
            Files = files;
            SupportedFiles = supportedFiles;
            Conflicts = conflicts;
            HasUnsupportedFuture = hasUnsupportedFuture;
            HasInvalidFiles = hasInvalidFiles;
            HasUnreadableFiles = hasUnreadableFiles;
        }
    }

    /// <summary>
    /// Reports a prune pass: whether it was skipped because of a future schema, how many supported
    /// files existed before, and which paths were deleted.
    /// </summary>
    internal sealed class RunHistoryCompletedPruneResult
    {
        internal bool SkippedForFutureSchema { get; }
        internal int SupportedCountBefore { get; }
        /// <summary>
        /// Derived on each read rather than stored. For example, 12 supported files before and 3
        /// deleted paths gives 12 - 3 = 9. Reading it throws a NullReferenceException if
        /// DeletedPaths was passed as null.
        /// </summary>
        internal int SupportedCountAfter => SupportedCountBefore - DeletedPaths.Count;
        internal System.Collections.Generic.IReadOnlyList<string> DeletedPaths { get; }

        internal RunHistoryCompletedPruneResult(
            bool skippedForFutureSchema,
            int supportedCountBefore,
            System.Collections.Generic.IReadOnlyList<string> deletedPaths)
        {
            SkippedForFutureSchema = skippedForFutureSchema;
            SupportedCountBefore = supportedCountBefore;
            DeletedPaths = deletedPaths;
        }
    }
}
