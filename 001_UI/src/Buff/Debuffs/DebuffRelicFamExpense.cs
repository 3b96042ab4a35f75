/*
 * On each interval tick, with Interval 4 passed to the base, subtracts Cash equal to this debuff's
 * current count. The debuff's tag is fixed to "FamExpense".
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Buff.Debuffs
{
    /// <summary>
    /// ファミリー経費レリック
    /// </summary>
    public class DebuffRelicFamExpense : BuffOnOnIntervalExecuteBase
    {
        /// <summary>
        /// バフの実行間隔
        /// </summary>
        public const float Interval = 4f;

        /// <summary>
        /// 記録される-値
        /// </summary>
        const int RewardRate = -1;

        /// <summary>
        /// 記録される意義物レベルリソース
        /// </summary>
        public readonly TagCount rewardTagCount = new TagCount("Cash", RewardRate);

        readonly ResourceTagsRecorder _resourceTagsRecorder;

        public DebuffRelicFamExpense(OnIntervalExecutor onIntervalExecutor, ResourceTagsRecorder resourceTagsRecorder, BuffTagsRecorder recorder) : base(onIntervalExecutor, Interval, "FamExpense", recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
        }

        public override void OnExecute()
        {
            //現在有効な数
            int currentBuffCount = GetCurrentBuffCount();

            //うばkる値はマイナス基準をかける
            int reward = currentBuffCount * -1;
            // The public shared TagCount is overwritten before each record, so its initial −1 is
            // never recorded. For example, a count of 3 records Cash −3, and a count of 0 records
            // 0.
            rewardTagCount.SetCount(reward);

            _resourceTagsRecorder.AddRecord(rewardTagCount);
        }
    }
}
