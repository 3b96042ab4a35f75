using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using GameState;
using Items;
using Items.ValueCountSettings;
using Player;

namespace Buff.Relics
{
    /// <summary>
    /// 返済レリック：返済完了時にバフ数の10％をレリック忠誠度に加算し、バフ数分を報酬タグに記録する
    /// </summary>
    public class RelicRepaymentBonusTag : BuffOverZeroActivateBase, IRelic, IOnRepayment
    {
        /// <summary>
        /// レリック忠誠度の加算増加量の％指定
        /// </summary>
        public const int PossessionIncreasePercent = 10;

        /// <summary>
        /// 目的地:返済相手国の報酬時に、記録量に対する増減値
        /// </summary>
        public const int RewardMultiplier = 1;

        /// <summary>
        /// 報酬準備タグの記録者
        /// </summary>
        readonly IValueCountRecorder _rewardRecorder;

        /// <summary>
        /// 実行イベントを持つ場合のコンストラクタ
        /// </summary>
        /// <param name="rewardRecorder">報酬の記録者</param>
        /// <param name="executor">返済完了時に実行されるイベント</param>
        /// <param name="rewardTagID">記録を参照しレリック忠誠度加算をする報酬タグ</param>
        /// <param name="tagID">当タグID</param>
        /// <param name="recorder">バフタグレコーダー</param>
        public RelicRepaymentBonusTag(IValueCountRecorder rewardRecorder, OnRepaymentExecutor executor, string rewardTagID, string tagID, BuffTagsRecorder recorder) : this(rewardRecorder, rewardTagID, tagID, recorder)
        {
            // The chained constructor sets the fields first; only this overload subscribes to
            // repayment events.
            executor.RegisterBuff(this);
        }

        /// <summary>
        /// 実行イベントを持たない場合のコンストラクタ
        /// </summary>
        /// <param name="rewardRecorder"></param>
        /// <param name="rewardTagID"></param>
        /// <param name="tagID"></param>
        /// <param name="recorder"></param>
        public RelicRepaymentBonusTag(IValueCountRecorder rewardRecorder, string rewardTagID, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _rewardRecorder = rewardRecorder;
            _rewardTagID = rewardTagID;
        }

        /// <summary>
        /// 報酬参照するリソースレベルタグID
        /// </summary>
        readonly string _rewardTagID;

        public void Execute()
        {
            int buffCount = GetCurrentBuffCount();
            // With no relics held, neither the self-increase nor the reward record happens.
            if (buffCount <= 0)
            {
                return;
            }


            // Multiplying as long avoids int overflow before dividing. Integer division floors the
            // result: 25 relics give 2, while 9 relics give 0, so nothing is added.
            int possessionIncreaseValue = ZALRALIAParamLimits.ClampInt((buffCount * (long)PossessionIncreasePercent) / 100, 0, ZALRALIAParamLimits.RECORD_MAX);
            if (possessionIncreaseValue > 0)
            {
                // The increase goes to this relic's own tag, so each repayment can raise the count
                // that later repayments scale by.
                GetTagRecorder().AddRecord(new TagCount(GetTagID(), possessionIncreaseValue));
            }

            // The reward equals the relic count read before the self-increase, clamped to 0 to RECORD_MAX.
            int rewardValue = ZALRALIAParamLimits.ClampInt(buffCount, 0, ZALRALIAParamLimits.RECORD_MAX);

            ////報酬国への返済報酬数の記録を増加する
            _rewardRecorder.AddRecord(new TagCount(_rewardTagID, rewardValue));
        }
    }
}
