/*
 * Interval relic that, each time its interval runs out, records a copy of its reward scaled by the
 * current relic count. It serves both tag rewards (the resource relics) and item rewards (the fam
 * summon relics), so the reward is stored as the ValueCount base type and rebuilt by its concrete
 * kind.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items;
using Items.ValueCountSettings;

namespace Buff.Relics
{
    public class RelicIntervalGetValueCount : BuffOnOnIntervalExecuteBase
    {
        /// <summary>
        /// BuffInstanceCreator passes the resource relics their values as literals (15f, 15). The
        /// fam relics use the named constants below, which are all 60 seconds and 1 item.
        /// </summary>
        public const float IntervalResource = 15f;
        public const int GetCountResource = 15;

        public const float IntervalFamWorker = 60f;
        public const float IntervalFamTransporter = 60f;
        public const float IntervalFamSmelter = 60f;
        public const float IntervalFamCrafter = 60f;
        public const float IntervalFamSummoner = 60f;

        public const int GetCountFamWorker = 1;
        public const int GetCountFamTransporter = 1;
        public const int GetCountFamSmelter = 1;
        public const int GetCountFamCrafter = 1;
        public const int GetCountFamSummoner = 1;

        private readonly IValueCountRecorder _rewardRecorder;
        private readonly ValueCount _reward;

        public RelicIntervalGetValueCount(IValueCountRecorder rewardRecorder, ValueCount reward,
            OnIntervalExecutor executor, float intervalSeconds, string tagID, BuffTagsRecorder recorder)
            : base(executor, intervalSeconds, tagID, recorder)
        {
            _rewardRecorder = rewardRecorder;
            _reward = reward;
        }

        public override void OnExecute()
        {
            int count = GetCurrentBuffCount();
            if (count <= 0) { return; }
            var reward = CreateReward(count);
            if (reward == null) { return; }

            _rewardRecorder.AddRecord(reward);
        }

        /// <summary>
        /// Builds a new object instead of changing _reward, so the stored count stays the base
        /// per-relic amount. For example, ItemCount("Summon-Worker", 1) with 3 relics produces a
        /// new ItemCount of 3. Any other ValueCount subtype yields null, and OnExecute then records
        /// nothing.
        /// </summary>
        private ValueCount CreateReward(int multiplier)
        {
            return _reward switch
            {
                ItemCount itemCount => new ItemCount(itemCount.ItemID, itemCount.Count * multiplier),
                TagCount tagCount => new TagCount(tagCount.TagID, tagCount.Count * multiplier),
                _ => null
            };
        }
    }
}
