/*
 * Keeps per-tag counts for resource, roller, stamp and None tags, plus a reserved amount per tag;
 * the usable count is the recorded count minus the reserved one. Adds pass through clamping and a
 * tax cancellation check, and a non-main recorder also forwards each add to the static main
 * recorder. Spending is either direct through TryConsume or two-step, where TryReserve holds
 * amounts and the returned TagReservation commits or rolls them back. Changes raise OnCountChanged
 * and, for deliveries, a TagRecordedEvent; both can be deferred, and a static stats scope labels
 * the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Items.Tag;
using ObservableCollections;
using R3;
using Items.ValueCountSettings;

namespace Items.Delivery
{
    public class ResourceTagsRecorder : IValueCountRecorder
    {
        /// <summary>
        /// Captures the stats reason and source ID that were active before BeginStatsReason.
        /// Dispose puts them back, so nested scopes used with using unwind in reverse order.
        /// </summary>
        public readonly struct StatsCashReasonScope : IDisposable
        {
            private readonly StatsCashReason _previousReason;
            private readonly string _previousSourceID;

            internal StatsCashReasonScope(StatsCashReason previousReason, string previousSourceID)
            {
                _previousReason = previousReason;
                _previousSourceID = previousSourceID;
            }

            public void Dispose()
            {
                RestoreStatsReason(_previousReason, _previousSourceID);
            }
        }

        /// <summary>
        /// One-shot handle over normalized costs. Commit or Rollback ends it, and later calls do
        /// nothing. A failed Commit leaves it pending so the caller can still roll back.
        /// </summary>
        public sealed class TagReservation
        {
            private readonly ResourceTagsRecorder _owner;
            private readonly IReadOnlyList<TagCount> _costs;

            public bool IsPending { get; private set; } = true;

            internal TagReservation(ResourceTagsRecorder owner, IReadOnlyList<TagCount> costs)
            {
                _owner = owner;
                _costs = costs;
            }

            public bool Commit(StatsCashReason statsCashReason, string statsSourceID = null)
            {
                if (!IsPending)
                {
                    return false;
                }

                if (!_owner.CommitReservation(_costs, statsCashReason, statsSourceID))
                {
                    return false;
                }

                IsPending = false;
                return true;
            }

            public void Rollback()
            {
                if (!IsPending)
                {
                    return;
                }

                _owner.RollbackReservation(_costs);
                IsPending = false;
            }
        }

        private readonly GameState.GameStateManager _gameStateManager;
        private readonly Map.MapObjects.Mono.DeliveryEffectSpawner _deliveryEffectSpawner;
        /// <summary>
        /// Shared across instances: the last main recorder constructed takes the slot, and Dispose
        /// frees it only if that recorder still holds it.
        /// </summary>
        private static ResourceTagsRecorder _mainRecorder;
        /// <summary>
        /// Ambient stats reason and source, static so every recorder sees the current
        /// BeginStatsReason scope.
        /// </summary>
        private static StatsCashReason _currentStatsCashReason = StatsCashReason.Other;
        private static string _currentStatsSourceID;
        private readonly bool _isMainRecorder;
        private bool _isDisposed;

        /// <summary>
        /// Both dictionaries get the same keys in the constructor, and the indexers used below
        /// throw KeyNotFoundException for any other tag ID.
        /// </summary>
        private readonly Dictionary<string, int> _tagsRecord = new();
        private readonly Dictionary<string, int> _reservedTags = new();

        internal bool CanExchange(string tagID)
        {
            return !_isDisposed && tagID != null && _tagsRecord.ContainsKey(tagID);
        }
        public Observable<TagRecordedEvent> OnTagRecorded => _onTagRecorded;
        private readonly Subject<TagRecordedEvent> _onTagRecorded = new();

        public Observable<Unit> OnCountChanged => _onCountChanged;
        private readonly Subject<Unit> _onCountChanged = new();

        public ResourceTagsRecorder(Map.MapObjects.Mono.DeliveryEffectSpawner deliveryEffectSpawner, bool isMainRecorder)
        {
            _deliveryEffectSpawner = deliveryEffectSpawner;

            if (isMainRecorder) _mainRecorder = this;
            _isMainRecorder = isMainRecorder;

            // A tag ID that appears twice here makes Add throw.
            foreach (var tagType in TagDB.GetAll().Where(tagType => tagType.type is ItemTag.Type.Resource or ItemTag.Type.Roller or ItemTag.Type.Stamp or ItemTag.Type.None))
            {
                _tagsRecord.Add(tagType.tagID, 0);
                _reservedTags.Add(tagType.tagID, 0);
            }

            if (GameState.GameStateManager.Instance != null)
            {
                _gameStateManager = GameState.GameStateManager.Instance;
                // The first recorder created while a GameStateManager exists becomes its recorder,
                // whether it is main or not.
                if (!_gameStateManager.IsSetRecorder)
                    _gameStateManager.SetMainTagRecorder(this);
            }

            // Only the main recorder receives the initial tags. They go through AddRecord with
            // InitialIncome, so tax cancellation and delivery notices apply to them.
            if (!_isMainRecorder)
                return;

            // Initial Income of Tags.
            var initialTags = new InitialTags();
            foreach (var initialTag in initialTags.GetDict())
            {
                var tagCount = new TagCount(initialTag.Key, initialTag.Value);
                AddRecord(tagCount, 1, StatsCashReason.InitialIncome);
            }
        }

        /// <summary>
        /// 実際に使用できる個数だけを返す。予約したタグは除外する。
        /// </summary>
        /// <param name="tagID"></param>
        /// <returns></returns>
        public int GetCount(string tagID)
        {
            return GetAvailableCount(tagID);
        }

        /// <summary>
        /// Only TagID keys are counted; any other key reads as zero.
        /// </summary>
        public int GetCount(IItemKey itemKey)
        {
            if (itemKey is TagID tagID)
            {
                return GetCount(tagID.ID);
            }
            return 0;

        }

        /// <summary>
        /// Lists the tags whose usable count is positive, one per line, in dictionary order.
        /// </summary>
        public string GetTagsRecordAsText()
        {
            var sb = new StringBuilder();
            foreach (var ownedTag in _tagsRecord)
            {
                var count = GetAvailableCount(ownedTag.Key);
                if (count > 0)
                    sb.AppendLine($"{ownedTag.Key}: {count}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only TagCount values are accepted. They are added with reason Other, so the ambient
        /// scope decides the label.
        /// </summary>
        public bool AddRecord(ValueCount valueCount)
        {
            if(valueCount is not TagCount tagCount)
            {
                return false;
            }

            AddRecord(tagCount);
            return true;
        }

        /// <summary>
        /// Add without delivery notice.
        /// <param name="valueCount"></param>
        /// <param name="addTimes"></param>
        /// </summary>
        public void AddRecordWithoutNotice(TagCount valueCount, int addTimes = 1)
        {
            // Applies the clamped sum and notifies only on a real change. A non-main recorder
            // forwards the add to the main recorder even when its own count did not move.
            var tagID = valueCount.TagID;
            var previousCount = _tagsRecord[tagID];
            var nextCount = GetCountAfterAdd(previousCount, valueCount.Count, addTimes);
            _tagsRecord[tagID] = nextCount;
            if (nextCount != previousCount)
            {
                NotifyCountChanged();
            }
            if (!_isMainRecorder && !_isDisposed)
            {
                _mainRecorder?.AddRecordWithoutNotice(valueCount, addTimes);
            }
        }

        public void AddRecord(TagCount tagCount, int addTimes = 1, StatsCashReason statsCashReason = StatsCashReason.Other, string statsSourceID = null)
        {
            AddRecordCore(tagCount, addTimes, statsCashReason, statsSourceID, null);
        }

        internal void AddSaleRecord(TagCount tagCount, int itemCount, string itemID, HashSet<string> countedSaleTags)
        {
            AddRecordCore(tagCount, itemCount, StatsCashReason.SaleIncome, itemID, countedSaleTags);
        }

        private void AddRecordCore(TagCount tagCount, int addTimes, StatsCashReason statsCashReason, string statsSourceID, HashSet<string> countedSaleTags)
        {
            // If clamping leaves this recorder's count unchanged, a non-main recorder asks the
            // main recorder instead, so an add the main recorder can still take is forwarded.
            var localActualDelta = GetActualAddDelta(tagCount, addTimes);
            var effectiveActualDelta = localActualDelta;
            if (effectiveActualDelta == 0 && !_isMainRecorder && !_isDisposed && _mainRecorder != null)
            {
                effectiveActualDelta = _mainRecorder.GetActualAddDelta(tagCount, addTimes);
            }
            if (effectiveActualDelta == 0)
            {
                return;
            }
            var resolvedStatsCashReason = ResolveStatsCashReason(statsCashReason, effectiveActualDelta);
            var resolvedSourceID = ResolveStatsSourceID(statsSourceID);
            // The tax check can drop the whole add, both locally and for the forward to main.
            if (Tax.TaxResourceRecordCutService.ShouldCancelResourceAdd(tagCount.TagID, effectiveActualDelta, resolvedStatsCashReason))
            {
                return;
            }
            AddRecordWithoutNotice(tagCount, addTimes);
            // No delivery notice is sent when only the main recorder's count moved.
            if (localActualDelta == 0)
            {
                return;
            }

            var isAdd = localActualDelta > 0;
            // A sale counts its items once per tag: HashSet.Add returns false for a tag already
            // counted in this sale, so later amounts for that tag report zero items.
            var saleItemCountDelta =
                isAdd &&
                addTimes > 0 &&
                !_isDisposed &&
                tagCount.TagID != "None" &&
                countedSaleTags != null &&
                countedSaleTags.Add(tagCount.TagID)
                    ? addTimes
                    : 0;

            // The delta is sent as a magnitude; a negative count makes isAdd false instead.
            NoticeDelivery(tagCount.TagID, Math.Abs(localActualDelta), GetAvailableCount(tagCount.TagID), isAdd, resolvedStatsCashReason, resolvedSourceID, saleItemCountDelta);
        }

        public bool TryConsume(ValueCount valueCount)
        {
            if (valueCount is not TagCount t)
            {
                return false;
            }

            return TryConsumeInternal(t);
        }

        public bool TryConsume(TagCount tagCount, StatsCashReason statsCashReason, string statsSourceID = null)
        {
            return TryConsumeInternal(tagCount, statsCashReason, statsSourceID);
        }

        /// <summary>
        /// Non-positive counts succeed without changing anything. Unlike adds, a consume changes
        /// only this recorder and is not forwarded to main.
        /// </summary>
        private bool TryConsumeInternal(TagCount tagCount, StatsCashReason statsCashReason = StatsCashReason.Other, string statsSourceID = null)
        {
            if (_isDisposed)
            {
                return false;
            }

            var count = tagCount.Count;
            if (count <= 0)
            {
                return true;
            }

            if (!IsEnoughCount(tagCount))
            {
                return false;
            }

            var tagID = tagCount.TagID;
            _tagsRecord[tagID] = Player.ZALRALIAParamLimits.ClampInt(
                (long)_tagsRecord[tagID] - count,
                Player.ZALRALIAParamLimits.RECORD_MIN,
                Player.ZALRALIAParamLimits.RECORD_MAX);
            NotifyCountChanged();
            // Passing -count lets an ambient buff scope resolve to DebuffPenaltyExpense.
            NoticeDelivery(tagID, count, GetAvailableCount(tagID), false, ResolveStatsCashReason(statsCashReason, -count), ResolveStatsSourceID(statsSourceID));
            return true;
        }
        // Tagの個数がCost(要求個数)を満たすか
        public bool IsEnoughCount(TagCount tagCount)
        {
            // A non-positive requirement is met even for an unknown tag; the key check guards the
            // indexer in GetAvailableCount.
            var tagID = tagCount.TagID;
            var count = tagCount.Count;
            if (count <= 0)
            {
                return true;
            }

            return _tagsRecord.ContainsKey(tagID) && GetAvailableCount(tagID) >= count;
        }

        /// <summary>
        /// All or nothing: costs are merged per tag, each merged amount must be usable, and only
        /// then are they added to the reserved counts. Example: recorded A=10 and reserved A=6,
        /// with costs [A×3, A×2], merge to A×5; only 4 is usable, so it returns false and reserves
        /// nothing.
        /// </summary>
        public bool TryReserve(IReadOnlyList<TagCount> costs, out TagReservation reservation)
        {
            reservation = null;
            if (_isDisposed || costs == null)
            {
                return false;
            }

            if (!TryNormalizeReservationCosts(costs, out var normalizedCosts))
            {
                return false;
            }

            foreach (var cost in normalizedCosts)
            {
                if (!IsEnoughCount(cost))
                {
                    return false;
                }
            }

            foreach (var cost in normalizedCosts)
            {
                // Reserving lowers GetCount, which blocks other spenders until the reservation is
                // committed or rolled back.
                _reservedTags[cost.TagID] = Player.ZALRALIAParamLimits.AddAndClampInt(
                    _reservedTags[cost.TagID],
                    cost.Count,
                    0,
                    Player.ZALRALIAParamLimits.RECORD_MAX);
            }

            reservation = new TagReservation(this, normalizedCosts);
            if (normalizedCosts.Count > 0)
            {
                NotifyCountChanged();
            }
            return true;
        }

        /// <summary>
        /// Checks every cost against the reserved amounts before changing anything, then lowers
        /// reserved and recorded by the same amount, so the usable count stays the same. Example:
        /// recorded 10 and reserved 5 leave 5 usable; committing 5 gives recorded 5, reserved 0,
        /// and still 5 usable. After Dispose the reservations are cleared, so this returns false.
        /// </summary>
        private bool CommitReservation(IReadOnlyList<TagCount> costs, StatsCashReason statsCashReason, string statsSourceID)
        {
            if (_isDisposed)
            {
                return false;
            }

            foreach (var cost in costs)
            {
                if (!_reservedTags.TryGetValue(cost.TagID, out var reservedCount) ||
                    reservedCount < cost.Count)
                {
                    return false;
                }
            }

            foreach (var cost in costs)
            {
                _reservedTags[cost.TagID] -= cost.Count;
                _tagsRecord[cost.TagID] = Player.ZALRALIAParamLimits.ClampInt(
                    (long)_tagsRecord[cost.TagID] - cost.Count,
                    Player.ZALRALIAParamLimits.RECORD_MIN,
                    Player.ZALRALIAParamLimits.RECORD_MAX);
                // One delivery notice is sent per tag, then a single count-changed notice after
                // the loop.
                NoticeDelivery(cost.TagID, cost.Count, GetAvailableCount(cost.TagID), false, ResolveStatsCashReason(statsCashReason, -cost.Count), ResolveStatsSourceID(statsSourceID));
            }

            NotifyCountChanged();
            return true;
        }

        /// <summary>
        /// Releases the held amounts, floored at zero. Recorded counts do not change, so no
        /// delivery notice is sent.
        /// </summary>
        private void RollbackReservation(IReadOnlyList<TagCount> costs)
        {
            if (_isDisposed)
            {
                return;
            }

            foreach (var cost in costs)
            {
                if (_reservedTags.TryGetValue(cost.TagID, out var reservedCount))
                {
                    _reservedTags[cost.TagID] = Math.Max(0, reservedCount - cost.Count);
                }
            }

            if (costs.Count > 0)
            {
                NotifyCountChanged();
            }
        }

        /// <summary>
        /// Any null, non-positive or unknown-tag cost rejects the whole list, and an empty list
        /// also yields false. Sums are kept in long so repeated costs cannot overflow before they
        /// are clamped to RECORD_MAX.
        /// </summary>
        private bool TryNormalizeReservationCosts(IReadOnlyList<TagCount> costs, out IReadOnlyList<TagCount> normalizedCosts)
        {
            var requestedCounts = new Dictionary<string, long>();
            foreach (var cost in costs)
            {
                if (cost == null || cost.Count <= 0 || !_tagsRecord.ContainsKey(cost.TagID))
                {
                    normalizedCosts = Array.Empty<TagCount>();
                    return false;
                }

                requestedCounts.TryGetValue(cost.TagID, out var currentLongCount);
                requestedCounts[cost.TagID] = currentLongCount + cost.Count;
            }

            var normalized = new List<TagCount>(requestedCounts.Count);
            foreach (var pair in requestedCounts)
            {
                normalized.Add(new TagCount(pair.Key, Player.ZALRALIAParamLimits.ClampInt(pair.Value, 0, Player.ZALRALIAParamLimits.RECORD_MAX)));
            }

            normalizedCosts = normalized;
            return normalized.Count > 0;
        }

        /// <summary>
        /// Subtracts in long, then clamps to the record limits; the indexer throws for an unknown
        /// tag.
        /// </summary>
        private int GetAvailableCount(string tagID)
        {
            var recordedCount = _tagsRecord[tagID];
            var reservedCount = _reservedTags.TryGetValue(tagID, out var reserved) ? reserved : 0;
            return Player.ZALRALIAParamLimits.ClampInt(
                (long)recordedCount - reservedCount,
                Player.ZALRALIAParamLimits.RECORD_MIN,
                Player.ZALRALIAParamLimits.RECORD_MAX);
        }

        /// <summary>
        /// Nothing is sent after Dispose or for the None tag. While notifications are deferred, the
        /// whole call is queued and replayed later, and these checks run again at that point.
        /// </summary>
        private void NoticeDelivery(string tagID, int tagCountDelta, int tagsCountSum, bool isAdd, StatsCashReason statsCashReason = StatsCashReason.Other, string statsSourceID = null, int saleItemCountDelta = 0)
        {
            if (_isDisposed || tagID == "None")
            {
                return;
            }

            if (EconomyNotificationScope.IsDeferring)
            {
                EconomyNotificationScope.Enqueue(() => NoticeDelivery(tagID, tagCountDelta, tagsCountSum, isAdd, statsCashReason, statsSourceID, saleItemCountDelta));
                return;
            }

            if (isAdd)
            {
                // The pickup effect is spawned only for additions.
                _deliveryEffectSpawner?.Spawn(TagParamGetter.GetSprite(tagID), true);
            }
            _onTagRecorded.OnNext(new TagRecordedEvent(tagID, tagCountDelta, tagsCountSum, isAdd, statsCashReason, statsSourceID, saleItemCountDelta));
        }

        /// <summary>
        /// An explicit reason other than Other wins; otherwise the ambient scope reason is used.
        /// Buff and debuff scopes are relabelled by the sign of the change: inside either scope, an
        /// add resolves to BuffRelicIncome and spending resolves to DebuffPenaltyExpense.
        /// </summary>
        private static StatsCashReason ResolveStatsCashReason(StatsCashReason statsCashReason, int actualDelta)
        {
            if (statsCashReason != StatsCashReason.Other)
            {
                return statsCashReason;
            }

            if (_currentStatsCashReason == StatsCashReason.Other)
            {
                return StatsCashReason.Other;
            }

            return _currentStatsCashReason switch
            {
                StatsCashReason.BuffRelicIncome or StatsCashReason.DebuffPenaltyExpense when actualDelta >= 0 => StatsCashReason.BuffRelicIncome,
                StatsCashReason.BuffRelicIncome or StatsCashReason.DebuffPenaltyExpense => StatsCashReason.DebuffPenaltyExpense,
                _ => _currentStatsCashReason
            };
        }

        /// <summary>
        /// Returns the change actually applied after clamping, which can be smaller than count ×
        /// addTimes, or zero when the record is already at a limit.
        /// </summary>
        private int GetActualAddDelta(TagCount tagCount, int addTimes)
        {
            var previousCount = _tagsRecord[tagCount.TagID];
            return (int)((long)GetCountAfterAdd(previousCount, tagCount.Count, addTimes) - previousCount);
        }

        private static int GetCountAfterAdd(int previousCount, int count, int addTimes)
        {
            // The multiplication is done in long so it cannot overflow int before the clamp.
            return Player.ZALRALIAParamLimits.ClampInt(
                previousCount + (long)count * addTimes,
                Player.ZALRALIAParamLimits.RECORD_MIN,
                Player.ZALRALIAParamLimits.RECORD_MAX);
        }

        /// <summary>
        /// Sets the ambient reason and source for every recorder until the returned scope is
        /// disposed. Use it with using so the previous values come back.
        /// </summary>
        public static StatsCashReasonScope BeginStatsReason(StatsCashReason reason, string sourceID = null)
        {
            var previousReason = _currentStatsCashReason;
            var previousSourceID = _currentStatsSourceID;
            _currentStatsCashReason = reason;
            _currentStatsSourceID = sourceID;
            return new StatsCashReasonScope(previousReason, previousSourceID);
        }

        private static string ResolveStatsSourceID(string statsSourceID)
        {
            // An explicit source ID wins over the ambient one.
            return statsSourceID ?? _currentStatsSourceID;
        }

        private static void RestoreStatsReason(StatsCashReason reason, string sourceID)
        {
            _currentStatsCashReason = reason;
            _currentStatsSourceID = sourceID;
        }

        private void NotifyCountChanged()
        {
            if (_isDisposed)
            {
                return;
            }

            // While notifications are deferred, this one is queued, and the disposed check runs
            // again when it replays.
            if (EconomyNotificationScope.IsDeferring)
            {
                EconomyNotificationScope.Enqueue(NotifyCountChanged);
                return;
            }

            _onCountChanged.OnNext(Unit.Default);
        }

        /// <summary>
        /// Idempotent. Reservations are dropped and both streams are completed, but recorded counts
        /// stay readable; later consume, reserve and commit calls fail.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _reservedTags.Clear();
            if (_isMainRecorder && ReferenceEquals(_mainRecorder, this))
            {
                _mainRecorder = null;
            }
            _onCountChanged.OnCompleted();
            _onTagRecorded.OnCompleted();
        }
    }

    /// <summary>
    /// Payload of OnTagRecorded: delta is the size of the change, isAdd its direction, newTotal the
    /// usable count after it, and saleItemCountDelta the items credited by a sale, or zero.
    /// </summary>
    public struct TagRecordedEvent
    {
        public readonly string tagID;
        public readonly int delta;
        public readonly int newTotal;
        public readonly bool isAdd;
        public readonly StatsCashReason statsCashReason;
        public readonly string statsSourceID;
        public readonly int saleItemCountDelta;

        public TagRecordedEvent(string tagID, int delta, int newTotal, bool isAdd, StatsCashReason statsCashReason = StatsCashReason.Other, string statsSourceID = null, int saleItemCountDelta = 0)
        {
            this.tagID = tagID;
            this.delta = delta;
            this.newTotal = newTotal;
            this.isAdd = isAdd;
            this.statsCashReason = statsCashReason;
            this.statsSourceID = statsSourceID;
            this.saleItemCountDelta = saleItemCountDelta;
        }
    }
}
