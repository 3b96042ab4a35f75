/*
 * Checks a version-5 run analytics payload and returns null when it passes, or else the reason
 * code of the first rule it breaks. Validate rejects subclasses and then runs, in order, the
 * version-2 checks with version 5, the version-3 perk and lease checks, the version-4 pact checks
 * and finally ValidateUniqueObjects. That last step validates the spawned unique-object instances,
 * then their events against those instances, then ties completed-trade events to the payload's
 * trade summaries. Instances and events are matched through a type-and-id key.
 * ValidateDemandRewards checks the demand and reward lists that instances and events both carry.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telemetry
{
    internal static class RunAnalyticsPayloadV5Validation
    {
        /// <summary>
        /// Cap for the instance and event lists and for each demand and reward list.
        /// </summary>
        private const int MaximumCollectionCount = 4096;

        internal static string Validate(RunAnalyticsPayloadV5 value)
        {
            if (value == null)
            {
                return "NullPayload";
            }

            // Exact type match, so a subclass of the version-5 payload is rejected.
            if (value.GetType() != typeof(RunAnalyticsPayloadV5))
            {
                return "PayloadV5ContractTypeMismatch";
            }

            string reason = RunAnalyticsPayloadV2Validation.Validate(value, 5);
            if (reason != null)
            {
                return reason;
            }

            reason = RunAnalyticsPayloadV3Validation.ValidatePerksAndLeases(
                value.activePerkIdsAtStart,
                value.leases,
                value.repayments.Length,
                checked(value.durationSeconds / 60L));
            if (reason != null)
            {
                return reason;
            }

            // Called directly rather than through the version-4 Validate, whose exact type check
            // would reject this payload.
            reason = RunAnalyticsPayloadV4Validation.ValidatePactExtensions(value);
            // Minutes are bounded by whole minutes of run time; 3599 seconds gives 59.
            return reason ?? ValidateUniqueObjects(
                value.uniqueObjectInstances,
                value.uniqueObjectEvents,
                value.trades,
                value.repayments.Length,
                checked(value.durationSeconds / 60L));
        }

        /// <summary>
        /// Runs three passes in this order because events look up instances stored by the first
        /// pass, and trade summaries are compared with the completed trades gathered by the second.
        /// </summary>
        private static string ValidateUniqueObjects(
            IReadOnlyList<RunAnalyticsUniqueObjectInstanceV5> instances,
            IReadOnlyList<RunAnalyticsUniqueObjectEventV5> events,
            IReadOnlyList<RunAnalyticsTradeV2> trades,
            int repaymentCount,
            long maximumMinute)
        {
            if (instances == null || instances.Count > MaximumCollectionCount)
            {
                return "InvalidUniqueObjectInstances";
            }

            if (events == null || events.Count > MaximumCollectionCount)
            {
                return "InvalidUniqueObjectEvents";
            }

            // Maps each object key to its instance, so an event can find its instance and that
            // instance's spawn point.
            var keys = new Dictionary<string, RunAnalyticsUniqueObjectInstanceV5>(StringComparer.Ordinal);
            long previousMinute = 0L;
            int previousRepaymentCount = 0;
            for (int index = 0; index < instances.Count; index++)
            {
                RunAnalyticsUniqueObjectInstanceV5 instance = instances[index];
                if (instance == null)
                {
                    return "NullUniqueObjectInstance:" + index;
                }

                if (!IsUniqueObjectType(instance.objectType))
                {
                    return "InvalidUniqueObjectType:" + index;
                }

                if (string.IsNullOrWhiteSpace(instance.objectId))
                {
                    return "InvalidUniqueObjectId:" + index;
                }

                if (string.IsNullOrWhiteSpace(instance.rarityId))
                {
                    return "InvalidUniqueObjectRarity:" + index;
                }

                if (string.IsNullOrWhiteSpace(instance.patronId))
                {
                    return "InvalidUniqueObjectPatron:" + index;
                }

                // Instances must appear in spawn order: repayment count and minute stay within
                // bounds and never decrease from one instance to the next.
                if (instance.spawnedAfterRepaymentCount < 0 ||
                    instance.spawnedAfterRepaymentCount > repaymentCount)
                {
                    return "InvalidUniqueObjectSpawnRepaymentCount:" + index;
                }

                if (index > 0 && instance.spawnedAfterRepaymentCount < previousRepaymentCount)
                {
                    return "UniqueObjectSpawnRepaymentCountRegressed:" + index;
                }

                previousRepaymentCount = instance.spawnedAfterRepaymentCount;

                if (instance.spawnedAtMinute < 0L || instance.spawnedAtMinute > maximumMinute)
                {
                    return "InvalidUniqueObjectSpawnMinute:" + index;
                }

                if (index > 0 && instance.spawnedAtMinute < previousMinute)
                {
                    return "UniqueObjectSpawnMinuteRegressed:" + index;
                }

                previousMinute = instance.spawnedAtMinute;
                string contractReason = ValidateDemandRewards(
                    instance.demands,
                    instance.rewards,
                    "Instance:" + index);
                if (contractReason != null)
                {
                    return contractReason;
                }

                // Key uniqueness is checked last, so an instance that fails another check reports
                // that reason rather than a duplicate.
                if (!keys.TryAdd(CreateObjectKey(instance.objectType, instance.objectId), instance))
                {
                    return "DuplicateUniqueObjectInstance:" + index;
                }
            }

            // cycleOrders holds the last cycle number seen for each object key; completedTrades
            // collects TradeCompleted events in event order.
            var cycleOrders = new Dictionary<string, int>(StringComparer.Ordinal);
            var completedTrades = new List<RunAnalyticsUniqueObjectEventV5>();
            previousMinute = 0L;
            previousRepaymentCount = 0;
            for (int index = 0; index < events.Count; index++)
            {
                RunAnalyticsUniqueObjectEventV5 value = events[index];
                if (value == null)
                {
                    return "NullUniqueObjectEvent:" + index;
                }

                if (!IsUniqueObjectType(value.objectType))
                {
                    return "InvalidUniqueObjectEventType:" + index;
                }

                // The event's objectId is not checked on its own; needing a spawned instance with
                // the same key means it matches a non-blank instance id.
                string objectKey = CreateObjectKey(value.objectType, value.objectId);
                if (!keys.TryGetValue(objectKey, out RunAnalyticsUniqueObjectInstanceV5 spawnedInstance))
                {
                    return "UniqueObjectEventWithoutInstance:" + index;
                }

                if (!IsExpectedEventType(value.objectType, value.eventType))
                {
                    return "UnexpectedUniqueObjectEventType:" + index;
                }

                // A missing key leaves previousCycleOrder at 0, so each object's events must be
                // numbered 1, 2, 3 in list order, and 1 then 3 fails at the second event.
                cycleOrders.TryGetValue(objectKey, out int previousCycleOrder);
                if (value.cycleOrder != previousCycleOrder + 1)
                {
                    return "NonSequentialUniqueObjectCycleOrder:" + index;
                }

                cycleOrders[objectKey] = value.cycleOrder;
                // Trade objects only allow TradeCompleted events, and this one must be cycle 1, so
                // each trade completes at most once and has no other events.
                if (value.eventType == "TradeCompleted")
                {
                    if (value.cycleOrder != 1)
                    {
                        return "RepeatedTradeCompletion:" + index;
                    }

                    completedTrades.Add(value);
                }

                // An event cannot come before its object's spawn. Its repayment count and minute
                // lie between the spawn values and the run totals, and across the whole event list
                // neither ever decreases.
                if (value.occurredAfterRepaymentCount < spawnedInstance.spawnedAfterRepaymentCount ||
                    value.occurredAfterRepaymentCount > repaymentCount)
                {
                    return "InvalidUniqueObjectEventRepaymentCount:" + index;
                }

                if (index > 0 && value.occurredAfterRepaymentCount < previousRepaymentCount)
                {
                    return "UniqueObjectEventRepaymentCountRegressed:" + index;
                }

                previousRepaymentCount = value.occurredAfterRepaymentCount;

                if (value.occurredAtMinute < spawnedInstance.spawnedAtMinute ||
                    value.occurredAtMinute > maximumMinute)
                {
                    return "InvalidUniqueObjectEventMinute:" + index;
                }

                if (index > 0 && value.occurredAtMinute < previousMinute)
                {
                    return "UniqueObjectEventMinuteRegressed:" + index;
                }

                previousMinute = value.occurredAtMinute;
                string contractReason = ValidateDemandRewards(value.demands, value.rewards, "Event:" + index);
                if (contractReason != null)
                {
                    return contractReason;
                }
            }

            // Completed trades and trade summaries must match one to one in order, by objectId
            // against tradeId and by repayment count; for example, the second TradeCompleted event
            // must match trades[1].
            if (completedTrades.Count != trades.Count)
            {
                return "CompletedTradeSummaryCountMismatch";
            }

            for (int index = 0; index < completedTrades.Count; index++)
            {
                RunAnalyticsTradeV2 trade = trades[index];
                if (!string.Equals(completedTrades[index].objectId, trade.tradeId, StringComparison.Ordinal) ||
                    completedTrades[index].occurredAfterRepaymentCount != trade.completedAfterRepaymentCount)
                {
                    return "CompletedTradeSummaryMismatch:" + index;
                }
            }

            return null;
        }

        /// <summary>
        /// location is put into nested reasons, giving codes such as
        /// InvalidUniqueObjectDemands:Instance:3 or NullUniqueObjectReward:Event:7:0. Both lists
        /// need between 1 and 4096 entries.
        /// </summary>
        private static string ValidateDemandRewards(
            IReadOnlyList<RunAnalyticsUniqueObjectDemandV5> demands,
            IReadOnlyList<RunAnalyticsUniqueObjectRewardV5> rewards,
            string location)
        {
            if (demands == null || demands.Count < 1 || demands.Count > MaximumCollectionCount)
            {
                return "InvalidUniqueObjectDemands:" + location;
            }

            for (int demandIndex = 0; demandIndex < demands.Count; demandIndex++)
            {
                RunAnalyticsUniqueObjectDemandV5 demand = demands[demandIndex];
                if (demand == null)
                {
                    return "NullUniqueObjectDemand:" + location + ":" + demandIndex;
                }

                if (string.IsNullOrWhiteSpace(demand.demandType))
                {
                    return "InvalidUniqueObjectDemandType:" + location + ":" + demandIndex;
                }

                if (string.IsNullOrWhiteSpace(demand.demandedId))
                {
                    return "InvalidUniqueObjectDemandId:" + location + ":" + demandIndex;
                }

                if (demand.goalCount < 1)
                {
                    return "InvalidUniqueObjectGoalCount:" + location + ":" + demandIndex;
                }
            }

            if (rewards == null || rewards.Count < 1 || rewards.Count > MaximumCollectionCount)
            {
                return "InvalidUniqueObjectRewards:" + location;
            }

            for (int rewardIndex = 0; rewardIndex < rewards.Count; rewardIndex++)
            {
                RunAnalyticsUniqueObjectRewardV5 reward = rewards[rewardIndex];
                if (reward == null)
                {
                    return "NullUniqueObjectReward:" + location + ":" + rewardIndex;
                }

                if (string.IsNullOrWhiteSpace(reward.rewardType))
                {
                    return "InvalidUniqueObjectRewardType:" + location + ":" + rewardIndex;
                }

                if (string.IsNullOrWhiteSpace(reward.rewardId))
                {
                    return "InvalidUniqueObjectRewardId:" + location + ":" + rewardIndex;
                }

                // configuredCount is optional but must be at least 1 when given.
                if (reward.configuredCount.HasValue && reward.configuredCount.Value < 1)
                {
                    return "InvalidUniqueObjectConfiguredCount:" + location + ":" + rewardIndex;
                }

                // grantedId is optional but may not be blank. A grantedCount, when given, must be
                // at least 1 and needs a grantedId, while a grantedId without a count passes.
                if (reward.grantedId != null && string.IsNullOrWhiteSpace(reward.grantedId))
                {
                    return "InvalidUniqueObjectGrantedId:" + location + ":" + rewardIndex;
                }

                if (reward.grantedCount.HasValue && reward.grantedCount.Value < 1)
                {
                    return "InvalidUniqueObjectGrantedCount:" + location + ":" + rewardIndex;
                }

                if (reward.grantedCount.HasValue && reward.grantedId == null)
                {
                    return "GrantedUniqueObjectCountWithoutId:" + location + ":" + rewardIndex;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts six object types, compared as exact case-sensitive strings.
        /// </summary>
        private static bool IsUniqueObjectType(string value)
        {
            return value == "Portal" ||
                value == "TradePact" ||
                value == "TradeRecipe" ||
                value == "TradeFam" ||
                value == "TradeTag" ||
                value == "Telephone";
        }

        /// <summary>
        /// Portal and Telephone each have their own event type, and the four trade types share
        /// TradeCompleted.
        /// </summary>
        private static bool IsExpectedEventType(string objectType, string eventType)
        {
            switch (objectType)
            {
                case "Portal":
                    return eventType == "PortalCycleCompleted";
                case "Telephone":
                    return eventType == "TelephoneUsed";
                case "TradePact":
                case "TradeRecipe":
                case "TradeFam":
                case "TradeTag":
                    return eventType == "TradeCompleted";
                default:
                    return false;
            }
        }

        /// <summary>
        /// The NUL separator keeps type and id apart in the combined key; type Portal and id a give
        /// Portal, NUL, a.
        /// </summary>
        private static string CreateObjectKey(string objectType, string objectId)
        {
            return objectType + "\0" + objectId;
        }
    }
}
