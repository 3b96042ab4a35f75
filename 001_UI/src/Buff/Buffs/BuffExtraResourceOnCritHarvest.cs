/*
 * Turns critical harvests into Cash. The buff registers with the harvest executor, and each OnCrit
 * call repeats Execute once per harvested time. Each repetition consumes Consume from this buff's
 * own tag and records Reward Cash only if that consumption succeeds.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Pact;

namespace Buff.Buffs
{
    /// <summary>
    /// レリック;ハーネス経由の収穫にクリティカルヒットが発生した場合、リソースレベルタグを付与する代わりに当バフ値を消耗する
    /// </summary>
    public class BuffExtraResourceOnCritHarvest : BuffOverZeroActivateBase, IRelic, IOnCritHarvest
    {
        /// <summary>
        /// 報酬付与量
        /// </summary>
        public const int Reward = 2;

        /// <summary>
        /// 当たり時に当バフの記録を減らす付与数
        /// </summary>
        public const int Consume = 2;

        /// <summary>
        /// 付与先に付与する記録数値定数として持つ
        /// </summary>
        readonly TagCount _reward = new TagCount("Cash", Reward);

        /// <summary>
        /// 報酬記録に対応づける現在のタグに付与するためのマイナス値記録指示値
        /// </summary>
        readonly TagCount _onRewardConsume = new TagCount("None", Consume);
        readonly ResourceTagsRecorder _resourceTagsRecorder;

        public BuffExtraResourceOnCritHarvest(OnHarvestExecutor executor, ResourceTagsRecorder resourceTagsRecorder, string tagID, BuffTagsRecorder r) : base(tagID, r)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            // The consume order is created with the tag "None" and retargeted here to this buff's
            // own tag ID before registration, so crit callbacks consume from this buff's count.
            _onRewardConsume.SetTagKind(tagID);
            executor.Register(this);
        }




        private void Execute()
        {
            if (!GetTagRecorder().TryConsume(_onRewardConsume))
            {
                return;
            }

            _resourceTagsRecorder.AddRecord(_reward);
            return;
        }
        public void OnCrit(int harvestedTimes)
        {
            // A zero or negative harvestedTimes does nothing. Each iteration is an independent
            // consume-then-pay attempt, so any attempt whose TryConsume returns false pays
            // nothing.
            for (int i = 0; i < harvestedTimes; i++)
            {
                Execute();
            }
            return;
        }


    }
}
