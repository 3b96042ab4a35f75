/*
 * Interval relic that records Cash equal to the current relic count every Interval (4) seconds,
 * using the OnIntervalExecutor given to its base class.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Buff.Relics
{
    public class RelicFamIncome : BuffOnOnIntervalExecuteBase
    {
        private readonly ResourceTagsRecorder _resourceTagsRecorder;

        public const float Interval = 4f;
        public const int RewardRate = 1;

        public readonly TagCount rewardTagCount = new TagCount("Cash", RewardRate);

        public RelicFamIncome(OnIntervalExecutor executor, ResourceTagsRecorder resourceTagsRecorder, BuffTagsRecorder recorder)
            : base(executor, Interval, "FamIncome", recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
        }

        /// <summary>
        /// The shared rewardTagCount is overwritten on each execution. There is no zero check, so
        /// the recorded count is whatever GetCurrentBuffCount returns.
        /// </summary>
        public override void OnExecute()
        {
            int count = GetCurrentBuffCount();
            rewardTagCount.SetCount(count);
            _resourceTagsRecorder.AddRecord(rewardTagCount, RewardRate);
        }
    }
}
