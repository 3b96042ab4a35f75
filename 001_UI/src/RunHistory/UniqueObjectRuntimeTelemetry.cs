/*
 * Carries unique-object data from gameplay code into the run collector as immutable snapshot
 * objects. UniqueObjectRunTelemetry wraps each capture and each recording call in try/catch, so a
 * failure only logs a warning and returns null or nothing. The recording helpers reach the
 * collector through GameStateManager.Instance and do nothing when the manager or collector is
 * null. CaptureBeforeExecutionAsync takes a snapshot before running an action and returns it
 * together with the action's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Map.MapObjects.PureClass.UniqueObjects;
using UnityEngine;

namespace RunHistory
{
    internal sealed class UniqueObjectTelemetrySnapshot
    {
        internal UniqueObjectTelemetrySnapshot(
            UniqueObjectSpawnType objectType,
            string objectId,
            BaseSystem.Rarity rarity,
            BaseSystem.Patron patron,
            IEnumerable<UniqueObjectDemandTelemetrySnapshot> demands,
            IEnumerable<UniqueObjectRewardTelemetrySnapshot> rewards)
        {
            ObjectType = objectType;
            ObjectId = objectId;
            Rarity = rarity;
            Patron = patron;
            // ToArray copies the sequences at construction, so later changes to the source do not
            // affect the snapshot. A null sequence becomes an empty array; null elements are kept
            // here and skipped by the collector.
            Demands = (demands ?? Enumerable.Empty<UniqueObjectDemandTelemetrySnapshot>()).ToArray();
            Rewards = (rewards ?? Enumerable.Empty<UniqueObjectRewardTelemetrySnapshot>()).ToArray();
        }

        internal UniqueObjectSpawnType ObjectType { get; }
        internal string ObjectId { get; }
        internal BaseSystem.Rarity Rarity { get; }
        internal BaseSystem.Patron Patron { get; }
        internal UniqueObjectDemandTelemetrySnapshot[] Demands { get; }
        internal UniqueObjectRewardTelemetrySnapshot[] Rewards { get; }
    }

    internal sealed class UniqueObjectResolutionTelemetrySnapshot
    {
        internal UniqueObjectResolutionTelemetrySnapshot(
            UniqueObjectSpawnType objectType,
            string objectId,
            string eventType,
            IEnumerable<UniqueObjectDemandTelemetrySnapshot> demands,
            IEnumerable<UniqueObjectRewardTelemetrySnapshot> rewards)
        {
            ObjectType = objectType;
            ObjectId = objectId;
            // The collector compares this string ordinally against the event name expected for
            // ObjectType.
            EventType = eventType;
            Demands = (demands ?? Enumerable.Empty<UniqueObjectDemandTelemetrySnapshot>()).ToArray();
            Rewards = (rewards ?? Enumerable.Empty<UniqueObjectRewardTelemetrySnapshot>()).ToArray();
        }

        internal UniqueObjectSpawnType ObjectType { get; }
        internal string ObjectId { get; }
        internal string EventType { get; }
        internal UniqueObjectDemandTelemetrySnapshot[] Demands { get; }
        internal UniqueObjectRewardTelemetrySnapshot[] Rewards { get; }
    }

    internal sealed class UniqueObjectDemandTelemetrySnapshot
    {
        internal UniqueObjectDemandTelemetrySnapshot(
            string demandType,
            string demandedId,
            int? currentCount,
            int goalCount)
        {
            DemandType = demandType;
            DemandedId = demandedId;
            CurrentCount = currentCount;
            GoalCount = goalCount;
        }

        internal string DemandType { get; }
        internal string DemandedId { get; }
        /// <summary>
        /// CurrentCount may be null and is never validated. GoalCount must be at least 1 for the
        /// collector to keep the record.
        /// </summary>
        internal int? CurrentCount { get; }
        internal int GoalCount { get; }
    }

    internal sealed class UniqueObjectRewardTelemetrySnapshot
    {
        internal UniqueObjectRewardTelemetrySnapshot(
            string rewardType,
            string rewardId,
            int? configuredCount,
            string grantedId = null,
            int? grantedCount = null)
        {
            RewardType = rewardType;
            RewardId = rewardId;
            ConfiguredCount = configuredCount;
            GrantedId = grantedId;
            GrantedCount = grantedCount;
        }

        internal string RewardType { get; }
        internal string RewardId { get; }
        internal int? ConfiguredCount { get; }
        internal string GrantedId { get; }
        internal int? GrantedCount { get; }
    }

    internal static class UniqueObjectRunTelemetry
    {
        /// <summary>
        /// Returns null when the delegate is null or throws. The class constraint is what lets null
        /// signal a failed capture.
        /// </summary>
        internal static T TryCapture<T>(Func<T> capture) where T : class
        {
            if (capture == null)
                return null;

            try
            {
                return capture();
            }
            catch (Exception exception)
            {
                LogSkipped(exception);
                return null;
            }
        }

        internal static async
            Cysharp.Threading.Tasks.UniTask<(bool executed, T beforeSnapshot)>
            CaptureBeforeExecutionAsync<T>(
                Func<T> capture,
                Func<Cysharp.Threading.Tasks.UniTask<bool>> executeAsync)
            where T : class
        {
            // A null action throws, whereas a null capture is tolerated and just yields a null
            // snapshot.
            if (executeAsync == null)
                throw new ArgumentNullException(nameof(executeAsync));

            // The capture runs before the action, so the snapshot shows the state before it ran. A
            // failed capture still lets the action run, but exceptions from executeAsync propagate
            // to the caller.
            T snapshot = TryCapture(capture);
            bool executed = await executeAsync();
            return (executed, snapshot);
        }

        internal static void TryRecordSpawn(Func<UniqueObjectTelemetrySnapshot> capture)
        {
            try
            {
                // The capture delegate runs inside the try, so exceptions from building the
                // snapshot and from RecordSpawn are both logged instead of thrown.
                UniqueObjectTelemetrySnapshot snapshot = capture?.Invoke();
                if (snapshot == null)
                    return;
                GameState.GameStateManager.Instance?.RunUniqueObjectObservations?.RecordSpawn(snapshot);
            }
            catch (Exception exception)
            {
                LogSkipped(exception);
            }
        }

        internal static void TryRecordResolution(UniqueObjectResolutionTelemetrySnapshot snapshot)
        {
            // The snapshot is built by the caller, so only the forwarding call is guarded here.
            if (snapshot == null)
                return;
            try
            {
                GameState.GameStateManager.Instance?.RunUniqueObjectObservations?.RecordResolution(snapshot);
            }
            catch (Exception exception)
            {
                LogSkipped(exception);
            }
        }

        private static void LogSkipped(Exception exception)
        {
            // Only the exception type name is logged; the message and stack trace are omitted.
            Debug.LogWarning(
                "[RunHistory] UniqueObject telemetry was skipped without affecting gameplay: "
                + exception.GetType().Name);
        }
    }
}
