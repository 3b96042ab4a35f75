/*
 * On each repayment reported by the executor, spends one FreeLandSupplies from the buff tag
 * recorder and, only if that succeeds, adds one FreeLand there.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using GameState;
using Items.Tag;
using Items.ValueCountSettings;

namespace Buff.Buffs
{
    public class BuffOnRepaymentFreeLand : BuffOverZeroActivateBase, IOnRepayment
    {
        private readonly TagCount _rewardBuffCount = new("FreeLand", 1);
        private readonly TagCount _cost = new("FreeLandSupplies", 1);

        public BuffOnRepaymentFreeLand(OnRepaymentExecutor executor, string tagID, BuffTagsRecorder recorder) :
            base(tagID, recorder)
        {
            executor.RegisterBuff(this);
        }

        /// <summary>
        /// The buff's own tag is neither spent nor checked here.
        /// </summary>
        public void Execute()
        {
            if (GetTagRecorder().TryConsume(_cost))
            {
                GetTagRecorder().AddRecord(_rewardBuffCount);
            }
        }
    }
}
