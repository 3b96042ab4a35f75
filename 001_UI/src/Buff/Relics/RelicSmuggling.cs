/*
 * On each interval tick, with Interval 60 passed to the base, adds RelicOrderTag1 to the buff
 * recorder in an amount equal to the owned land count times 5. The relic's tag is fixed to
 * "Smuggling".
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.ValueCountSettings;
using Map.Ownership;

namespace Buff.Relics
{
    /// <summary>
    /// レリックの抜け道
    /// </summary>
    public class RelicSmuggling : BuffOnOnIntervalExecuteBase
    {
        //60sに1回記録を付与する
        const float Interval = 60;

        //報酬増加乗算
        const int Multiplier = 5;

        readonly LandPurchaseManager _landPurchaseManager;
        readonly TagCount _reward = new ("RelicOrderTag1",0);

        public RelicSmuggling(LandPurchaseManager landPurchaseManager,OnIntervalExecutor executor,BuffTagsRecorder recorder) : base(executor, Interval, "Smuggling", recorder)
        {
            _landPurchaseManager = landPurchaseManager;
        }

        /// <summary>
        /// 報酬記録数の計算
        /// </summary>
        private int CalcRewardCount()
        {
            return _landPurchaseManager.OwnCount * Multiplier;
        }

        public override void OnExecute()
        {
            int rewardCount = CalcRewardCount();
            // The shared TagCount's count is overwritten on each tick. For example, 4 owned lands
            // record 20, and owning no land records 0.
            _reward.SetCount(rewardCount);
            GetTagRecorder().AddRecord(_reward);
        }
    }
}
