/*
 * Records the unique map objects seen during one run: spawns of portals, trade objects and
 * telephones, and the events that resolve them. RecordSpawn registers each object once under its
 * (type, id) key. RecordResolution accepts events only for keys that were already registered,
 * counts cycles per key, and records each trade completion at most once. Every new spawn or event
 * gets a timestamp raised to at least the latest repayment milestone and the previous entry of its
 * own list. This keeps the recorded times non-decreasing. Gating delegates are checked on every
 * call, and any rejected input is dropped without an error.
 */
using System;
using System.Collections.Generic;
using Map.MapObjects.PureClass.UniqueObjects;

namespace RunHistory
{
    /// <summary>
    /// 実行単位の対象物を正規化し、生成と完了の重複を自然キーで除外する。
    /// </summary>
    internal sealed class RunUniqueObjectObservationCollector
    {
        /// <summary>
        /// Holds one entry per trade key in the order the trades completed. completionOrder is
        /// 1-based and matches the list position.
        /// </summary>
        private readonly List<RunCompletedTradeV1> _completedTrades =
            new List<RunCompletedTradeV1>();
        private readonly List<RunUniqueObjectInstanceV4> _instances =
            new List<RunUniqueObjectInstanceV4>();
        private readonly List<RunUniqueObjectEventV4> _events =
            new List<RunUniqueObjectEventV4>();
        /// <summary>
        /// Mirrors _instances for lookup by key. A present key blocks duplicate spawns and is also
        /// the precondition for recording any resolution of that object.
        /// </summary>
        private readonly Dictionary<UniqueObjectKey, RunUniqueObjectInstanceV4> _instancesByKey =
            new Dictionary<UniqueObjectKey, RunUniqueObjectInstanceV4>();
        /// <summary>
        /// Stores the number of events recorded so far per key. A missing key means zero.
        /// </summary>
        private readonly Dictionary<UniqueObjectKey, int> _cycleCountsByKey =
            new Dictionary<UniqueObjectKey, int>();
        /// <summary>
        /// Holds the keys whose TradeCompleted event has been stored. Any later TradeCompleted for
        /// the same key is ignored.
        /// </summary>
        private readonly HashSet<UniqueObjectKey> _completedTradeKeys =
            new HashSet<UniqueObjectKey>();
        /// <summary>
        /// These delegates are evaluated on every call, so recording can switch on or off without
        /// replacing the collector.
        /// </summary>
        private readonly Func<bool> _canRecordSpawn;
        private readonly Func<bool> _canRecordResolution;
        private readonly Func<double> _getElapsedGameplaySeconds;
        private readonly Func<IReadOnlyList<RunRepaymentMilestoneV1>> _getRepaymentMilestones;

        internal IReadOnlyList<RunCompletedTradeV1> CompletedTrades => _completedTrades;
        internal IReadOnlyList<RunUniqueObjectInstanceV4> Instances => _instances;
        internal IReadOnlyList<RunUniqueObjectEventV4> Events => _events;

        /// <summary>
        /// 進行中の実行に由来する観測だけを記録する。
        /// 終了要求の受理後やチュートリアルでは、本体の状態変更を止めずに記録だけを止める。
        /// </summary>
        internal static RunUniqueObjectObservationCollector CreateForSession(
            RunRecordingSession session,
            GameState.GameMode gameMode,
            Func<bool> hasAcceptedEndRequest,
            Func<double> getElapsedGameplaySeconds,
            Func<IReadOnlyList<RunRepaymentMilestoneV1>> getRepaymentMilestones)
        {
            // Only this delegate is checked here; the remaining delegates are null-checked by the
            // constructor.
            if (hasAcceptedEndRequest == null)
                throw new ArgumentNullException(nameof(hasAcceptedEndRequest));

            // The lambdas capture the session and game mode and re-check them on each call. The
            // spawn gate excludes the tutorial mode. The resolution gate does not look at the game
            // mode but requires the active run to belong to this session.
            return new RunUniqueObjectObservationCollector(
                canRecordSpawn: () =>
                    !hasAcceptedEndRequest()
                    && gameMode != GameState.GameMode.TutorialGame
                    && RunRecordingRuntime.CanCollectRunObservations(session),
                canRecordResolution: () =>
                    !hasAcceptedEndRequest()
                    && RunRecordingRuntime.HasActiveRun
                    && RunRecordingRuntime.IsCurrentSession(session),
                getElapsedGameplaySeconds: getElapsedGameplaySeconds,
                getRepaymentMilestones: getRepaymentMilestones);
        }

        internal RunUniqueObjectObservationCollector(
            Func<bool> canRecordSpawn,
            Func<bool> canRecordResolution,
            Func<double> getElapsedGameplaySeconds,
            Func<IReadOnlyList<RunRepaymentMilestoneV1>> getRepaymentMilestones)
        {
            _canRecordSpawn = canRecordSpawn ?? throw new ArgumentNullException(nameof(canRecordSpawn));
            _canRecordResolution = canRecordResolution ?? throw new ArgumentNullException(nameof(canRecordResolution));
            _getElapsedGameplaySeconds =
                getElapsedGameplaySeconds
                ?? throw new ArgumentNullException(nameof(getElapsedGameplaySeconds));
            _getRepaymentMilestones =
                getRepaymentMilestones
                ?? throw new ArgumentNullException(nameof(getRepaymentMilestones));
        }

        internal void RecordSpawn(UniqueObjectTelemetrySnapshot snapshot)
        {
            // Accepts only the six listed object types with a non-blank id. Any other type is
            // ignored.
            if (!_canRecordSpawn() || snapshot == null
                || !(snapshot.ObjectType is UniqueObjectSpawnType.Portal
                    or UniqueObjectSpawnType.TradePact
                    or UniqueObjectSpawnType.TradeRecipe
                    or UniqueObjectSpawnType.TradeFam
                    or UniqueObjectSpawnType.TradeTag
                    or UniqueObjectSpawnType.Telephone)
                || string.IsNullOrWhiteSpace(snapshot.ObjectId))
            {
                return;
            }
            // Snapshots with these rarity or patron values are discarded before any state changes.
            if (snapshot.Rarity == BaseSystem.Rarity.Num
                || snapshot.Rarity == BaseSystem.Rarity.Skip
                || snapshot.Patron == BaseSystem.Patron.Undefined)
            {
                return;
            }

            UniqueObjectKey key = new UniqueObjectKey(snapshot.ObjectType, snapshot.ObjectId);
            // The first accepted spawn wins. Later snapshots for the same key are ignored even
            // when their data differs.
            if (_instancesByKey.ContainsKey(key))
                return;

            // A null milestone list counts as empty, which gives a repayment count of 0.
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones =
                _getRepaymentMilestones() ?? Array.Empty<RunRepaymentMilestoneV1>();
            int repaymentCount = repaymentMilestones.Count;
            // Negative elapsed time is clamped to 0, then raised to the latest milestone and the
            // previous spawn. For example, elapsed 12.0, last milestone 15.0 and last spawn 14.0
            // give 15.0.
            double observedSeconds = Math.Max(0.0, _getElapsedGameplaySeconds());
            if (repaymentCount > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    repaymentMilestones[repaymentCount - 1].completedAtElapsedGameplaySeconds);
            }
            if (_instances.Count > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    _instances[_instances.Count - 1].spawnedAtElapsedGameplaySeconds);
            }

            RunUniqueObjectDemandV4[] demands =
                ToRunUniqueObjectDemands(snapshot.Demands);
            RunUniqueObjectRewardV4[] rewards =
                ToRunUniqueObjectRewards(snapshot.Rewards);
            // Validation runs before the key is registered. If it fails, nothing is stored, so a
            // later valid snapshot with the same key can still be recorded.
            if (!AreValidUniqueObjectDemandRewards(demands, rewards))
                return;

            // spawnOrder is 1-based. checked makes an int overflow throw OverflowException instead
            // of wrapping.
            RunUniqueObjectInstanceV4 instance = new RunUniqueObjectInstanceV4
            {
                spawnOrder = checked(_instances.Count + 1),
                objectType = snapshot.ObjectType.ToString(),
                objectId = snapshot.ObjectId,
                rarityId = snapshot.Rarity.ToString(),
                patronId = snapshot.Patron.ToString(),
                spawnedAfterRepaymentCount = repaymentCount,
                spawnedAtElapsedGameplaySeconds = observedSeconds,
                demands = demands,
                rewards = rewards,
            };
            // Both collections are updated together, so list order always matches spawnOrder.
            _instances.Add(instance);
            _instancesByKey.Add(key, instance);
        }

        internal void RecordResolution(UniqueObjectResolutionTelemetrySnapshot snapshot)
        {
            if (!_canRecordResolution() || snapshot == null
                || string.IsNullOrWhiteSpace(snapshot.ObjectId)
                || string.IsNullOrWhiteSpace(snapshot.EventType))
            {
                return;
            }

            UniqueObjectKey key = new UniqueObjectKey(snapshot.ObjectType, snapshot.ObjectId);
            // Drops resolutions for keys that never had an accepted spawn, and event types that do
            // not match the object type.
            if (!_instancesByKey.TryGetValue(key, out RunUniqueObjectInstanceV4 instance)
                || !IsValidUniqueObjectResolution(snapshot))
            {
                return;
            }

            // Only TradeCompleted is limited to once per key. Portal and telephone events may
            // repeat.
            bool isTrade = snapshot.EventType == "TradeCompleted";
            if (isTrade && _completedTradeKeys.Contains(key))
                return;

            // When the key is absent, TryGetValue leaves cycleCount at 0, so the first event gets
            // cycleOrder 1.
            _cycleCountsByKey.TryGetValue(key, out int cycleCount);
            int nextCycleCount = checked(cycleCount + 1);
            IReadOnlyList<RunRepaymentMilestoneV1> repaymentMilestones =
                _getRepaymentMilestones() ?? Array.Empty<RunRepaymentMilestoneV1>();
            int repaymentCount = repaymentMilestones.Count;
            // The event time is never earlier than its own object's spawn, the latest milestone or
            // the previous event. For example, elapsed 10, spawn 11, milestone 9 and last event 12
            // give 12.
            double observedSeconds = Math.Max(
                Math.Max(0.0, _getElapsedGameplaySeconds()),
                instance.spawnedAtElapsedGameplaySeconds);
            if (repaymentCount > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    repaymentMilestones[repaymentCount - 1].completedAtElapsedGameplaySeconds);
            }
            if (_events.Count > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    _events[_events.Count - 1].occurredAtElapsedGameplaySeconds);
            }
            RunUniqueObjectDemandV4[] demands =
                ToRunUniqueObjectDemands(snapshot.Demands);
            RunUniqueObjectRewardV4[] rewards =
                ToRunUniqueObjectRewards(snapshot.Rewards);
            // Invalid demands or rewards return before anything is stored, so the cycle count and
            // trade set stay unchanged.
            if (!AreValidUniqueObjectDemandRewards(demands, rewards))
                return;

            _events.Add(new RunUniqueObjectEventV4
            {
                eventOrder = checked(_events.Count + 1),
                objectType = snapshot.ObjectType.ToString(),
                objectId = snapshot.ObjectId,
                eventType = snapshot.EventType,
                cycleOrder = nextCycleCount,
                occurredAfterRepaymentCount = repaymentCount,
                occurredAtElapsedGameplaySeconds = observedSeconds,
                demands = demands,
                rewards = rewards,
            });
            // The counter advances only after the event is stored, which keeps cycleOrder equal to
            // the number of stored events for the key.
            _cycleCountsByKey[key] = nextCycleCount;

            if (!isTrade)
                return;

            _completedTradeKeys.Add(key);
            // The trade entry reuses the event's repayment count and timestamp, so the two records
            // agree.
            _completedTrades.Add(new RunCompletedTradeV1
            {
                tradeId = snapshot.ObjectId,
                completionOrder = checked(_completedTrades.Count + 1),
                completedAfterRepaymentCount = repaymentCount,
                completedAtElapsedGameplaySeconds = observedSeconds,
            });
        }

        /// <summary>
        /// Raises an end time to at least the last spawn and last event so the end never precedes
        /// recorded activity. For example, 20.0 with a last event at 25.0 returns 25.0. Repayment
        /// milestones are not consulted here.
        /// </summary>
        internal double NormalizeEndElapsedGameplaySeconds(double elapsedGameplaySeconds)
        {
            double observedSeconds = Math.Max(0.0, elapsedGameplaySeconds);
            if (_instances.Count > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    _instances[_instances.Count - 1].spawnedAtElapsedGameplaySeconds);
            }
            if (_events.Count > 0)
            {
                observedSeconds = Math.Max(
                    observedSeconds,
                    _events[_events.Count - 1].occurredAtElapsedGameplaySeconds);
            }
            return observedSeconds;
        }

        /// <summary>
        /// Each object type accepts exactly one event string, compared ordinally. Types not listed
        /// always return false.
        /// </summary>
        private static bool IsValidUniqueObjectResolution(UniqueObjectResolutionTelemetrySnapshot snapshot)
        {
            switch (snapshot.ObjectType)
            {
                case UniqueObjectSpawnType.Portal:
                    return snapshot.EventType == "PortalCycleCompleted";
                case UniqueObjectSpawnType.Telephone:
                    return snapshot.EventType == "TelephoneUsed";
                case UniqueObjectSpawnType.TradePact:
                case UniqueObjectSpawnType.TradeRecipe:
                case UniqueObjectSpawnType.TradeFam:
                case UniqueObjectSpawnType.TradeTag:
                    return snapshot.EventType == "TradeCompleted";
                default:
                    return false;
            }
        }

        /// <summary>
        /// A null sequence becomes an empty array and null elements are skipped. Content checks are
        /// left to AreValidUniqueObjectDemandRewards.
        /// </summary>
        private static RunUniqueObjectDemandV4[] ToRunUniqueObjectDemands(
            IEnumerable<UniqueObjectDemandTelemetrySnapshot> values)
        {
            if (values == null)
                return Array.Empty<RunUniqueObjectDemandV4>();

            List<RunUniqueObjectDemandV4> results = new List<RunUniqueObjectDemandV4>();
            foreach (UniqueObjectDemandTelemetrySnapshot value in values)
            {
                if (value == null)
                    continue;

                results.Add(new RunUniqueObjectDemandV4
                {
                    demandType = value.DemandType,
                    demandedId = value.DemandedId,
                    currentCount = value.CurrentCount,
                    goalCount = value.GoalCount,
                });
            }
            return results.ToArray();
        }

        /// <summary>
        /// Mirrors the demand conversion for rewards: a null sequence becomes empty, null elements
        /// are skipped, and values are copied without checks.
        /// </summary>
        private static RunUniqueObjectRewardV4[] ToRunUniqueObjectRewards(
            IEnumerable<UniqueObjectRewardTelemetrySnapshot> values)
        {
            if (values == null)
                return Array.Empty<RunUniqueObjectRewardV4>();

            List<RunUniqueObjectRewardV4> results = new List<RunUniqueObjectRewardV4>();
            foreach (UniqueObjectRewardTelemetrySnapshot value in values)
            {
                if (value == null)
                    continue;

                results.Add(new RunUniqueObjectRewardV4
                {
                    rewardType = value.RewardType,
                    rewardId = value.RewardId,
                    configuredCount = value.ConfiguredCount,
                    grantedId = value.GrantedId,
                    grantedCount = value.GrantedCount,
                });
            }
            return results.ToArray();
        }

        /// <summary>
        /// An empty demand or reward list fails the check, so every stored record has at least one
        /// of each. Demands need a type, an id and a goal of at least 1; currentCount is not
        /// checked.
        /// </summary>
        private static bool AreValidUniqueObjectDemandRewards(
            IReadOnlyList<RunUniqueObjectDemandV4> demands,
            IReadOnlyList<RunUniqueObjectRewardV4> rewards)
        {
            if (demands == null || demands.Count == 0 || rewards == null || rewards.Count == 0)
                return false;

            for (int index = 0; index < demands.Count; index++)
            {
                RunUniqueObjectDemandV4 demand = demands[index];
                if (demand == null || string.IsNullOrWhiteSpace(demand.demandType)
                    || string.IsNullOrWhiteSpace(demand.demandedId) || demand.goalCount < 1)
                {
                    return false;
                }
            }

            // The counts are optional, but any count that is present must be at least 1. A
            // grantedCount also requires a non-blank grantedId, while a grantedId without a count
            // passes.
            for (int index = 0; index < rewards.Count; index++)
            {
                RunUniqueObjectRewardV4 reward = rewards[index];
                if (reward == null || string.IsNullOrWhiteSpace(reward.rewardType)
                    || string.IsNullOrWhiteSpace(reward.rewardId)
                    || (reward.configuredCount.HasValue && reward.configuredCount.Value < 1)
                    || (reward.grantedCount.HasValue
                        && (reward.grantedCount.Value < 1 || string.IsNullOrWhiteSpace(reward.grantedId))))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Two keys are equal only when both the type and the id match, with the id compared
        /// ordinally and case-sensitively. The hash combines the type multiplied by 397 with the
        /// ordinal string hash, and a null id hashes as 0.
        /// </summary>
        private readonly struct UniqueObjectKey : IEquatable<UniqueObjectKey>
        {
            private readonly UniqueObjectSpawnType _objectType;
            private readonly string _objectId;

            internal UniqueObjectKey(UniqueObjectSpawnType objectType, string objectId)
            {
                _objectType = objectType;
                _objectId = objectId;
            }

            public bool Equals(UniqueObjectKey other)
            {
                return _objectType == other._objectType
                       && string.Equals(_objectId, other._objectId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is UniqueObjectKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return ((int)_objectType * 397)
                       ^ (_objectId == null ? 0 : StringComparer.Ordinal.GetHashCode(_objectId));
            }
        }
    }
}
