/*
 * Describes, for Newtonsoft.Json, the JSON shape of a run analytics record: a base payload, three
 * extended payloads and the nested record types they hold. RunAnalyticsPayloadV3 and
 * RunAnalyticsPayloadV4 each derive directly from RunAnalyticsPayloadV2, and RunAnalyticsPayloadV5
 * derives from RunAnalyticsPayloadV4, so a V5 object carries every V2 and V4 field. Every class
 * opts in, so only attributed fields reach the JSON. The Order values continue across each
 * inheritance chain, so derived fields are written after base ones. Nothing here sets defaults or
 * validates values, so whoever fills an object must give every reference-typed Always field a
 * value, using empty arrays rather than null, or serialization throws.
 */
using Newtonsoft.Json;

namespace Telemetry
{
    /// <summary>
    /// OptIn means a field added without a JsonProperty attribute is silently left out of both
    /// writing and reading, in this class and in every class below.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RunAnalyticsPayloadV2
    {
        /// <summary>
        /// Required.Always makes Newtonsoft throw JsonSerializationException when this field is
        /// null on write, and when the key is missing or null on read; the same holds for every
        /// Always field in this file.
        /// </summary>
        [JsonProperty("fileType", Order = 1, Required = Required.Always)]
        public string fileType;

        /// <summary>
        /// As a value type, an Always int can never be null on write, so an unset schemaVersion is
        /// written as 0 rather than rejected; the same applies to every int, long and bool field
        /// here.
        /// </summary>
        [JsonProperty("schemaVersion", Order = 2, Required = Required.Always)]
        public int schemaVersion;

        [JsonProperty("runId", Order = 3, Required = Required.Always)]
        public string runId;

        [JsonProperty("appVersion", Order = 4, Required = Required.Always)]
        public string appVersion;

        [JsonProperty("buildVariant", Order = 5, Required = Required.Always)]
        public string buildVariant;

        /// <summary>
        /// Held as a string rather than a DateTime, so on write the text is emitted exactly as the
        /// caller stored it.
        /// </summary>
        [JsonProperty("startedOnUtc", Order = 6, Required = Required.Always)]
        public string startedOnUtc;

        [JsonProperty("durationSeconds", Order = 7, Required = Required.Always)]
        public long durationSeconds;

        [JsonProperty("countsForStatistics", Order = 8, Required = Required.Always)]
        public bool countsForStatistics;

        [JsonProperty("snapshotCompleteness", Order = 9, Required = Required.Always)]
        public string snapshotCompleteness;

        /// <summary>
        /// NullValueHandling.Ignore drops the key entirely when the value is null, while 0 is still
        /// written. The field is not Required, so a document without the key reads back as null.
        /// </summary>
        [JsonProperty("statsCapturedAtMinute", Order = 10, NullValueHandling = NullValueHandling.Ignore)]
        public long? statsCapturedAtMinute;

        [JsonProperty("result", Order = 11, Required = Required.Always)]
        public string result;

        [JsonProperty("endReason", Order = 12, Required = Required.Always)]
        public string endReason;

        [JsonProperty("gameModeId", Order = 13, Required = Required.Always)]
        public string gameModeId;

        [JsonProperty("difficultyId", Order = 14, Required = Required.Always)]
        public string difficultyId;

        /// <summary>
        /// Optional like statsCapturedAtMinute: a null leaves the specialMissionId key out of the
        /// output.
        /// </summary>
        [JsonProperty("specialMissionId", Order = 15, NullValueHandling = NullValueHandling.Ignore)]
        public string specialMissionId;

        [JsonProperty("attemptNumberAtStart", Order = 16, NullValueHandling = NullValueHandling.Ignore)]
        public long? attemptNumberAtStart;

        /// <summary>
        /// Required arrays must be non-null but may be empty, in which case they are written as [].
        /// </summary>
        [JsonProperty("patronIds", Order = 17, Required = Required.Always)]
        public string[] patronIds;

        [JsonProperty("repayments", Order = 18, Required = Required.Always)]
        public RunAnalyticsRepaymentV2[] repayments;

        [JsonProperty("repaymentTargetChanges", Order = 19, Required = Required.Always)]
        public RunAnalyticsRepaymentTargetChangeV2[] repaymentTargetChanges;

        [JsonProperty("taxSlots", Order = 20, Required = Required.Always)]
        public RunAnalyticsTaxSlotV2[] taxSlots;

        [JsonProperty("pacts", Order = 21, Required = Required.Always)]
        public RunAnalyticsPactV2[] pacts;

        [JsonProperty("trades", Order = 22, Required = Required.Always)]
        public RunAnalyticsTradeV2[] trades;

        /// <summary>
        /// AllowNull differs from the Ignore fields above: the stats key must appear in any
        /// document being read, but its value may be null. Under Newtonsoft's default settings, a
        /// null stats is written as an explicit null instead of being dropped.
        /// </summary>
        [JsonProperty("stats", Order = 23, Required = Required.AllowNull)]
        public RunAnalyticsStatsV2 stats;
    }

    /// <summary>
    /// Sealed and derived straight from V2, so neither V4 nor V5 inherits from it. V4 declares its
    /// own fields with the same names and orders, which keeps activePerkIdsAtStart and leases at
    /// the same keys and position in V3, V4 and V5 output.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPayloadV3 : RunAnalyticsPayloadV2
    {
        /// <summary>
        /// Order 24 follows the base class's highest Order of 23, so these fields are written after
        /// stats.
        /// </summary>
        [JsonProperty("activePerkIdsAtStart", Order = 24, Required = Required.Always)]
        public string[] activePerkIdsAtStart;

        [JsonProperty("leases", Order = 25, Required = Required.Always)]
        public RunAnalyticsLeaseV3[] leases;
    }

    /// <summary>
    /// Left unsealed because RunAnalyticsPayloadV5 extends it.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal class RunAnalyticsPayloadV4 : RunAnalyticsPayloadV2
    {
        [JsonProperty("activePerkIdsAtStart", Order = 24, Required = Required.Always)]
        public string[] activePerkIdsAtStart;

        [JsonProperty("leases", Order = 25, Required = Required.Always)]
        public RunAnalyticsLeaseV3[] leases;

        /// <summary>
        /// Orders 26 and 27 continue after the two fields V4 shares with V3.
        /// </summary>
        [JsonProperty("pactAcquisitionContexts", Order = 26, Required = Required.Always)]
        public RunAnalyticsPactAcquisitionContextV4[] pactAcquisitionContexts;

        [JsonProperty("pactOfferEvents", Order = 27, Required = Required.Always)]
        public RunAnalyticsPactOfferEventV4[] pactOfferEvents;
    }

    /// <summary>
    /// Inherits every V2 and V4 field, so a V5 object needs all the Always arrays from both of
    /// those classes set, in addition to the two declared here.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPayloadV5 : RunAnalyticsPayloadV4
    {
        [JsonProperty("uniqueObjectInstances", Order = 28, Required = Required.Always)]
        public RunAnalyticsUniqueObjectInstanceV5[] uniqueObjectInstances;

        [JsonProperty("uniqueObjectEvents", Order = 29, Required = Required.Always)]
        public RunAnalyticsUniqueObjectEventV5[] uniqueObjectEvents;
    }

    /// <summary>
    /// Shares objectType, objectId, demands and rewards with RunAnalyticsUniqueObjectEventV5 at the
    /// same orders. This class records spawn timing, where the event class records an eventType and
    /// a cycleOrder.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsUniqueObjectInstanceV5
    {
        [JsonProperty("objectType", Order = 1, Required = Required.Always)]
        public string objectType;

        [JsonProperty("objectId", Order = 2, Required = Required.Always)]
        public string objectId;

        [JsonProperty("rarityId", Order = 3, Required = Required.Always)]
        public string rarityId;

        [JsonProperty("patronId", Order = 4, Required = Required.Always)]
        public string patronId;

        /// <summary>
        /// Timing is captured twice, as a repayment count (int) and as a minute (long). This is the
        /// same pairing used by the event, lease and other records in this file.
        /// </summary>
        [JsonProperty("spawnedAfterRepaymentCount", Order = 5, Required = Required.Always)]
        public int spawnedAfterRepaymentCount;

        [JsonProperty("spawnedAtMinute", Order = 6, Required = Required.Always)]
        public long spawnedAtMinute;

        [JsonProperty("demands", Order = 7, Required = Required.Always)]
        public RunAnalyticsUniqueObjectDemandV5[] demands;

        [JsonProperty("rewards", Order = 8, Required = Required.Always)]
        public RunAnalyticsUniqueObjectRewardV5[] rewards;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsUniqueObjectEventV5
    {
        [JsonProperty("objectType", Order = 1, Required = Required.Always)]
        public string objectType;

        [JsonProperty("objectId", Order = 2, Required = Required.Always)]
        public string objectId;

        [JsonProperty("eventType", Order = 3, Required = Required.Always)]
        public string eventType;

        /// <summary>
        /// A plain int with no uniqueness or range check in this class, so any ordering among
        /// events rests on the values the caller assigns.
        /// </summary>
        [JsonProperty("cycleOrder", Order = 4, Required = Required.Always)]
        public int cycleOrder;

        [JsonProperty("occurredAfterRepaymentCount", Order = 5, Required = Required.Always)]
        public int occurredAfterRepaymentCount;

        [JsonProperty("occurredAtMinute", Order = 6, Required = Required.Always)]
        public long occurredAtMinute;

        /// <summary>
        /// The demands and rewards arrays are required even when empty, just as in the instance
        /// record.
        /// </summary>
        [JsonProperty("demands", Order = 7, Required = Required.Always)]
        public RunAnalyticsUniqueObjectDemandV5[] demands;

        [JsonProperty("rewards", Order = 8, Required = Required.Always)]
        public RunAnalyticsUniqueObjectRewardV5[] rewards;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsUniqueObjectDemandV5
    {
        [JsonProperty("demandType", Order = 1, Required = Required.Always)]
        public string demandType;

        [JsonProperty("demandedId", Order = 2, Required = Required.Always)]
        public string demandedId;

        /// <summary>
        /// currentCount is optional and dropped when null, while goalCount is always written, so a
        /// demand without known progress still states its goal.
        /// </summary>
        [JsonProperty("currentCount", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public int? currentCount;

        [JsonProperty("goalCount", Order = 4, Required = Required.Always)]
        public int goalCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsUniqueObjectRewardV5
    {
        [JsonProperty("rewardType", Order = 1, Required = Required.Always)]
        public string rewardType;

        [JsonProperty("rewardId", Order = 2, Required = Required.Always)]
        public string rewardId;

        /// <summary>
        /// Each of the three fields after rewardId is optional and is dropped independently when
        /// null. A reward may therefore show a configured count, a granted id, a granted count, any
        /// mix of these, or none of them.
        /// </summary>
        [JsonProperty("configuredCount", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public int? configuredCount;

        [JsonProperty("grantedId", Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public string grantedId;

        [JsonProperty("grantedCount", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public int? grantedCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsLeaseV3
    {
        [JsonProperty("leaseId", Order = 1, Required = Required.Always)]
        public string leaseId;

        /// <summary>
        /// executionOrder is a plain int with no uniqueness check here.
        /// </summary>
        [JsonProperty("executionOrder", Order = 2, Required = Required.Always)]
        public int executionOrder;

        [JsonProperty("executedAfterRepaymentCount", Order = 3, Required = Required.Always)]
        public int executedAfterRepaymentCount;

        [JsonProperty("executedAtMinute", Order = 4, Required = Required.Always)]
        public long executedAtMinute;

        /// <summary>
        /// A signed int with no range check, so a negative increase is serialized as given.
        /// </summary>
        [JsonProperty("targetProgressIncrease", Order = 5, Required = Required.Always)]
        public int targetProgressIncrease;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactAcquisitionContextV4
    {
        /// <summary>
        /// Only sourceType is required; sourceId and offerOrder are left out of the JSON when null.
        /// </summary>
        [JsonProperty("sourceType", Order = 1, Required = Required.Always)]
        public string sourceType;

        [JsonProperty("sourceId", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string sourceId;

        [JsonProperty("offerOrder", Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public int? offerOrder;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactOfferEventV4
    {
        [JsonProperty("offeredAfterRepaymentCount", Order = 1, Required = Required.Always)]
        public int offeredAfterRepaymentCount;

        [JsonProperty("options", Order = 2, Required = Required.Always)]
        public RunAnalyticsPactOfferOptionV4[] options;

        /// <summary>
        /// resolution is a required string, while the two fields after it are optional. They are
        /// omitted when null, so an offer event can be written without any selected option or
        /// acquisition order.
        /// </summary>
        [JsonProperty("resolution", Order = 3, Required = Required.Always)]
        public string resolution;

        [JsonProperty("selectedOptionIndex", Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public int? selectedOptionIndex;

        [JsonProperty("acquisitionOrder", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public int? acquisitionOrder;

        /// <summary>
        /// Required even when nothing was granted, so an empty array is needed rather than null.
        /// </summary>
        [JsonProperty("bonusGrantResults", Order = 6, Required = Required.Always)]
        public RunAnalyticsPactBonusGrantResultV4[] bonusGrantResults;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactOfferOptionV4
    {
        [JsonProperty("pactId", Order = 1, Required = Required.Always)]
        public string pactId;

        [JsonProperty("optionType", Order = 2, Required = Required.Always)]
        public string optionType;

        /// <summary>
        /// Each option must carry an offeredBonuses array, which may be empty.
        /// </summary>
        [JsonProperty("offeredBonuses", Order = 3, Required = Required.Always)]
        public RunAnalyticsPactOfferedBonusV4[] offeredBonuses;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactOfferedBonusV4
    {
        [JsonProperty("bonusType", Order = 1, Required = Required.Always)]
        public string bonusType;

        [JsonProperty("rewardKind", Order = 2, Required = Required.Always)]
        public string rewardKind;

        [JsonProperty("rewardId", Order = 3, Required = Required.Always)]
        public string rewardId;

        [JsonProperty("offeredCount", Order = 4, Required = Required.Always)]
        public int offeredCount;
    }

    /// <summary>
    /// Repeats all four fields of RunAnalyticsPactOfferedBonusV4 at the same orders and adds
    /// grantedCount. A result's offeredCount and grantedCount can therefore be read side by side
    /// for the same bonusType, rewardKind and rewardId.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactBonusGrantResultV4
    {
        [JsonProperty("bonusType", Order = 1, Required = Required.Always)]
        public string bonusType;

        [JsonProperty("rewardKind", Order = 2, Required = Required.Always)]
        public string rewardKind;

        [JsonProperty("rewardId", Order = 3, Required = Required.Always)]
        public string rewardId;

        [JsonProperty("offeredCount", Order = 4, Required = Required.Always)]
        public int offeredCount;

        [JsonProperty("grantedCount", Order = 5, Required = Required.Always)]
        public int grantedCount;
    }

    /// <summary>
    /// All four fields are required. completedAtMinute is a long, like the other minute fields in
    /// this file, while requiredCount is an int.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsRepaymentV2
    {
        [JsonProperty("requirementType", Order = 1, Required = Required.Always)]
        public string requirementType;

        [JsonProperty("requirementId", Order = 2, Required = Required.Always)]
        public string requirementId;

        [JsonProperty("requiredCount", Order = 3, Required = Required.Always)]
        public int requiredCount;

        [JsonProperty("completedAtMinute", Order = 4, Required = Required.Always)]
        public long completedAtMinute;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsRepaymentTargetChangeV2
    {
        /// <summary>
        /// Both values are plain ints with no check that targetRepaymentCount relates to
        /// afterRepaymentCount in any way.
        /// </summary>
        [JsonProperty("afterRepaymentCount", Order = 1, Required = Required.Always)]
        public int afterRepaymentCount;

        [JsonProperty("targetRepaymentCount", Order = 2, Required = Required.Always)]
        public int targetRepaymentCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsTaxSlotV2
    {
        [JsonProperty("effectId", Order = 1, Required = Required.Always)]
        public string effectId;

        /// <summary>
        /// Unlike the optional fields that use NullValueHandling.Ignore, AllowNull keeps the
        /// activatedAtMinute key present. A null is written out rather than omitted, and a document
        /// that lacks the key fails to read.
        /// </summary>
        [JsonProperty("activatedAtMinute", Order = 2, Required = Required.AllowNull)]
        public long? activatedAtMinute;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsPactV2
    {
        [JsonProperty("pactId", Order = 1, Required = Required.Always)]
        public string pactId;

        /// <summary>
        /// Pacts, trades and leases each time their entry by a repayment count held as an int.
        /// </summary>
        [JsonProperty("acquiredAfterRepaymentCount", Order = 2, Required = Required.Always)]
        public int acquiredAfterRepaymentCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsTradeV2
    {
        [JsonProperty("tradeId", Order = 1, Required = Required.Always)]
        public string tradeId;

        [JsonProperty("completedAfterRepaymentCount", Order = 2, Required = Required.Always)]
        public int completedAfterRepaymentCount;
    }

    /// <summary>
    /// All four arrays are required, so a non-null stats object must carry each of them, possibly
    /// empty. To leave out statistics as a whole, the payload's stats field itself can be null, as
    /// its AllowNull setting permits.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsStatsV2
    {
        [JsonProperty("items", Order = 1, Required = Required.Always)]
        public RunAnalyticsStatsItemV2[] items;

        [JsonProperty("resources", Order = 2, Required = Required.Always)]
        public RunAnalyticsStatsResourceV2[] resources;

        [JsonProperty("cashFlows", Order = 3, Required = Required.Always)]
        public RunAnalyticsStatsCashFlowV2[] cashFlows;

        [JsonProperty("craftConfiguration", Order = 4, Required = Required.Always)]
        public RunAnalyticsStatsCraftConfigurationV2[] craftConfiguration;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsStatsItemV2
    {
        [JsonProperty("itemId", Order = 1, Required = Required.Always)]
        public string itemId;

        /// <summary>
        /// The three totals are independent longs; nothing here checks that deliveredTotal or
        /// consumedTotal stays within producedTotal.
        /// </summary>
        [JsonProperty("producedTotal", Order = 2, Required = Required.Always)]
        public long producedTotal;

        [JsonProperty("deliveredTotal", Order = 3, Required = Required.Always)]
        public long deliveredTotal;

        [JsonProperty("consumedTotal", Order = 4, Required = Required.Always)]
        public long consumedTotal;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsStatsResourceV2
    {
        [JsonProperty("tagId", Order = 1, Required = Required.Always)]
        public string tagId;

        /// <summary>
        /// stockAtEnd is stored separately from the added and consumed totals and is not computed
        /// from them in this class.
        /// </summary>
        [JsonProperty("stockAtEnd", Order = 2, Required = Required.Always)]
        public long stockAtEnd;

        [JsonProperty("addedTotal", Order = 3, Required = Required.Always)]
        public long addedTotal;

        [JsonProperty("consumedTotal", Order = 4, Required = Required.Always)]
        public long consumedTotal;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsStatsCashFlowV2
    {
        [JsonProperty("kind", Order = 1, Required = Required.Always)]
        public string kind;

        /// <summary>
        /// sourceId and sourceCumulativeCount are optional and dropped when null, so a cash-flow
        /// row may be identified by kind alone.
        /// </summary>
        [JsonProperty("sourceId", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string sourceId;

        [JsonProperty("totalAmount", Order = 3, Required = Required.Always)]
        public long totalAmount;

        /// <summary>
        /// recordCount is required and stored apart from totalAmount, which is also a long.
        /// </summary>
        [JsonProperty("recordCount", Order = 4, Required = Required.Always)]
        public long recordCount;

        [JsonProperty("sourceCumulativeCount", Order = 5, NullValueHandling = NullValueHandling.Ignore)]
        public long? sourceCumulativeCount;
    }

    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class RunAnalyticsStatsCraftConfigurationV2
    {
        [JsonProperty("crafterKind", Order = 1, Required = Required.Always)]
        public string crafterKind;

        /// <summary>
        /// recipeId is optional and omitted when null, while both crafter counts are always
        /// written, even when they are 0.
        /// </summary>
        [JsonProperty("recipeId", Order = 2, NullValueHandling = NullValueHandling.Ignore)]
        public string recipeId;

        [JsonProperty("activeCrafterCount", Order = 3, Required = Required.Always)]
        public int activeCrafterCount;

        [JsonProperty("unassignedCrafterCount", Order = 4, Required = Required.Always)]
        public int unassignedCrafterCount;
    }
}
