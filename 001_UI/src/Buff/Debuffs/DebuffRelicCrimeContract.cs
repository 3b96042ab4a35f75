/*
 * On each repayment, while the debuff is active with a positive count, it records one
 * CrimeContract tag into the buff recorder. It also records a negative Luxury entry into the
 * resource recorder equal to the count times LoseRate.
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
    /// 犯罪レリック;返済完了時に犯罪の契約タグを付与、返済報酬からリソースレベル分の減算タグを付与する
    /// </summary>
    public class DebuffRelicCrimeContract : BuffOverZeroActivateBase, IRelic, IOnRepayment
    {
        /// <summary>
        /// リソースレベルへの減算値
        /// </summary>
        public const int LoseRate = 10000;

        /// <summary>
        /// リソースレベル。
        /// ゲーム開始側の返済者にギャングが居た場合は無視するがcurseレリックは違反者個人に作用する
        /// </summary>
        readonly TagCount _rewardTagCount = new TagCount("Luxury", 1);

        readonly ResourceTagsRecorder _resourceTagsRecorder;
        /// <summary>
        /// 犯罪契約タグ
        /// </summary>
        readonly TagCount _penaltyTagCount = new TagCount("CrimeContract", 1);

        public DebuffRelicCrimeContract(ResourceTagsRecorder tagsRecorder, OnRepaymentExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _resourceTagsRecorder = tagsRecorder;
            executor.RegisterBuff(this);
        }

        public void Execute()
        {
            //バフ起動条件が非起動はスキップ
            if (GetCurrentBuffCount() <= 0 || !IsActive())
            {
                return;
            }

            //犯罪契約タグ記録
            GetTagRecorder().AddRecord(_penaltyTagCount);

                //リソースレベル副作用
                _rewardTagCount.SetCount(-1 * GetCurrentBuffCount() * LoseRate);
            // The shared TagCount is overwritten on each call. For example, a count of 2 records
            // −2 × 10000 = −20000 Luxury.
            _resourceTagsRecorder.AddRecord(_rewardTagCount);
            return;
        }
    }
}
