/*
 * On each repayment, while active with a positive count, reads the repayment executor's current
 * requirement. When that requirement is a TagCount, it records a negative entry of the same tag,
 * equal to the debuff count, into the resource recorder. Any other requirement kind is skipped.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using GameState;
using Items.Delivery;
using Items.ValueCountSettings;

namespace Buff.Debuffs
{
    /// <summary>
    /// 返済レリック；返済完了時に指定の超過した履歴を参照し要求量の減算をする
    /// </summary>
    public class DebuffRelicRepaymentLoseCash : BuffOverZeroActivateBase, IRelic , IOnRepayment
    {
        /// <summary>
        /// 引き算をしている理由：返済などのリソースタグ记录数を減算
        /// </summary>
        readonly ResourceTagsRecorder _resourceTagsRecorder;

        /// <summary>
        /// 返済要求量から指定の返済条件の値から引き算
        /// </summary>
        readonly OnRepaymentExecutor _executor;

        /// <summary>
        /// 記録が行われる対象の参照タグ
        /// </summary>
        readonly TagCount _penaltyTagCount = new TagCount("None", default);

        public DebuffRelicRepaymentLoseCash(ResourceTagsRecorder tagsRecorder, OnRepaymentExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _resourceTagsRecorder = tagsRecorder;
            _executor = executor;
            executor.RegisterBuff(this);
        }

        public void Execute()
        {
            if (GetCurrentBuffCount() <= 0 || !IsActive())
            {
                return;
            }

            if (_executor.CurrentRequirement is not TagCount repaymentValueCount)
            {//返済報酬のサポートは減額物タグの減算量変更だけが対象仕様
                return;
            }

            //返済要求から減算する記録の値を定義
            _penaltyTagCount.SetTagKind(repaymentValueCount.TagID);
            // The shared TagCount is retargeted and recounted on each call. For example, a
            // requirement tagged Cash with a debuff count of 3 records Cash −3.
            _penaltyTagCount.SetCount(-1 * GetCurrentBuffCount());
            _resourceTagsRecorder.AddRecord(_penaltyTagCount);

            return;
        }
    }
}
