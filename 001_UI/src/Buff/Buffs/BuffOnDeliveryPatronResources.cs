/*
 * Counts recent deliveries of cash-priced items over a sliding window of seconds. While the buff
 * is active, each such delivery also grants reward tags derived from the patrons.
 * RecentCashItemSaleCounter is a ring of per-second buckets. The buff feeds it from the
 * item-deposited stream and exposes its total to the depositor through the provider interface, so
 * counting goes on even while the buff is inactive.
 */
using System;
using System.Collections.Generic;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items;
using Items.Delivery;
using Items.Tag;
using Player;
using R3;
using UnityEngine;

namespace Buff.Buffs
{
    /// <summary>
    /// Holds one bucket per second of the window, each stamped with the second it covers;
    /// int.MinValue marks an empty bucket.
    /// </summary>
    public sealed class RecentCashItemSaleCounter
    {
        private readonly int[] _counts;
        private readonly int[] _bucketSeconds;
        private readonly Func<int> _getCurrentSecond;

        public RecentCashItemSaleCounter(int windowSeconds, Func<int> getCurrentSecond)
        {
            if (windowSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(windowSeconds));

            _getCurrentSecond = getCurrentSecond ?? throw new ArgumentNullException(nameof(getCurrentSecond));
            _counts = new int[windowSeconds];
            _bucketSeconds = new int[windowSeconds];
            Reset();
        }

        public void Record(int count)
        {
            if (count <= 0)
                return;

            var second = _getCurrentSecond();
            // Buckets are reused by second modulo the window length. With a 90-second window,
            // seconds 95 and 185 share index 5; at 185 the stamp differs, so the old count is
            // dropped before adding.
            var index = second % _counts.Length;
            if (_bucketSeconds[index] != second)
            {
                _bucketSeconds[index] = second;
                _counts[index] = 0;
            }

            _counts[index] = ZALRALIAParamLimits.ClampInt(_counts[index] + (long)count, 0, int.MaxValue);
        }

        public int GetRecentCount()
        {
            var currentSecond = _getCurrentSecond();
            var total = 0;
            for (var i = 0; i < _counts.Length; i++)
            {
                if (_bucketSeconds[i] == int.MinValue)
                    continue;

                // Only buckets younger than the window are counted. At second 184, a bucket
                // stamped 95 has age 89 and is summed; at second 185 its age is 90 and it is
                // skipped. Buckets stamped in the future are skipped too.
                var age = currentSecond - _bucketSeconds[i];
                if (age < 0 || age >= _counts.Length)
                    continue;

                total = ZALRALIAParamLimits.ClampInt(total + (long)_counts[i], 0, int.MaxValue);
            }

            return total;
        }

        public void Reset()
        {
            for (var i = 0; i < _counts.Length; i++)
            {
                _counts[i] = 0;
                _bucketSeconds[i] = int.MinValue;
            }
        }
    }

    public sealed class BuffOnDeliveryPatronResources : BuffLoseCountBase, IRecentCashItemSaleCountProvider
    {
        public const int EffectDurationSeconds = 90;
        public const int MinimumCashPrice = 1;
        public const int RewardCount = 30;

        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        private readonly IReadOnlyList<string> _rewardTagIDs;
        private readonly RecentCashItemSaleCounter _recentSaleCounter;

        /// <summary>
        /// The default clock is Time.time floored to whole seconds.
        /// </summary>
        public BuffOnDeliveryPatronResources(
            DeliveryDepositor mainDepositor,
            Observable<ItemDepositedEvent> itemDeposited,
            ResourceTagsRecorder resourceTagsRecorder,
            IEnumerable<BaseSystem.Patron> patrons,
            BuffTagsRecorder recorder)
            : this(
                mainDepositor,
                itemDeposited,
                resourceTagsRecorder,
                patrons,
                recorder,
                () => Mathf.FloorToInt(Time.time))
        {
        }

        public BuffOnDeliveryPatronResources(
            DeliveryDepositor mainDepositor,
            Observable<ItemDepositedEvent> itemDeposited,
            ResourceTagsRecorder resourceTagsRecorder,
            IEnumerable<BaseSystem.Patron> patrons,
            BuffTagsRecorder recorder,
            Func<int> getCurrentSecond)
            : base("OnDeliveryPatronResources", recorder)
        {
            // Both mainDepositor and itemDeposited are required. The subscription's lifetime is
            // tied to mainDepositor through AddTo.
            if (mainDepositor == null)
                throw new ArgumentNullException(nameof(mainDepositor));
            if (itemDeposited == null)
                throw new ArgumentNullException(nameof(itemDeposited));

            _resourceTagsRecorder = resourceTagsRecorder;
            // Reward tag IDs are taken from the patrons once, at construction.
            _rewardTagIDs = DevelopmentSponsorResources.GetTagIDs(patrons);
            _recentSaleCounter = new RecentCashItemSaleCounter(EffectDurationSeconds, getCurrentSecond);

            mainDepositor.RegisterRecentCashItemSaleCountProvider(this);
            itemDeposited.Subscribe(OnItemDeposited).AddTo(mainDepositor);
        }

        public int GetRecentCashItemSaleCount()
        {
            return _recentSaleCounter.GetRecentCount();
        }

        /// <summary>
        /// Sums the counts of the Tag1 through Tag3 slots whose kind is "Cash". For example, Cash 3
        /// in Tag1 and Cash 0 in Tag3 sum to 3, which meets the minimum of 1. A null item is
        /// rejected.
        /// </summary>
        public static bool HasMinimumCashPrice(Item item)
        {
            if (item == null)
                return false;

            long cashPrice = 0;
            for (var tagIndex = (int)TagsType.Tag1; tagIndex <= (int)TagsType.Tag3; tagIndex++)
            {
                if (item.GetTagKind(tagIndex) == "Cash")
                    cashPrice += item.GetTagCount(tagIndex);
            }

            return cashPrice >= MinimumCashPrice;
        }

        private void OnItemDeposited(ItemDepositedEvent itemDepositedEvent)
        {
            if (itemDepositedEvent.delta <= 0)
                return;
            if (!HasMinimumCashPrice(ItemDB.GetItemByID(itemDepositedEvent.itemID)))
                return;

            // The sale is recorded before the active check, so the window stays current while the
            // buff is inactive.
            _recentSaleCounter.Record(itemDepositedEvent.delta);

            if (!IsActive() || _rewardTagIDs.Count <= 0)
                return;

            // Each reward tag gets delta × 30, computed as long and clamped to RECORD_MAX;
            // depositing 2 items gives 60 per tag.
            var rewardCount = ZALRALIAParamLimits.ClampInt(
                itemDepositedEvent.delta * (long)RewardCount,
                0,
                ZALRALIAParamLimits.RECORD_MAX);
            foreach (var rewardTagID in _rewardTagIDs)
            {
                ResourceGrant.Grant(
                    _resourceTagsRecorder,
                    rewardTagID,
                    rewardCount,
                    "OnDeliveryPatronResources");
            }
        }
    }
}
