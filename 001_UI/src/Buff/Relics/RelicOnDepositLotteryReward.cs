using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using System.Collections.Generic;

namespace Buff.Relics
{
    /// <summary>
    /// ドロップ物が指定の素材だった場合確率で指定のアイテムを付与する
    /// </summary>
    public class RelicOnDepositLotteryReward:BuffOverZeroActivateBase,IRelic,IOnDepositLottery
    {
        /// <summary>
        /// 交換所から納品時の報酬アイテム
        /// </summary>
        readonly TagCount _rewardBuff;
        /// <summary>
        /// 対象アイテムと満了確立
        /// </summary>
        readonly Dictionary<string, float> _triggerItems;
        /// <summary>
        /// 交換所での納品数指定
        /// </summary>
        readonly int _targetCount;
        /// <summary>
        /// 進捗初期値
        /// </summary>
        readonly int _initialProgress;
        /// <summary>
        /// LWF演出に使用する持続時間
        /// </summary>
        float _effectDuration;

        /// <summary>
        /// 報酬数 Lv1
        /// </summary>
        public const int RewardLv1 = 1;
        /// <summary>
        /// 報酬数 Lv2
        /// </summary>
        public const int RewardLv2 = 10;
        /// <summary>
        /// 報酬数 Lv3
        /// </summary>
        public const int RewardLv3 = 100;
        /// <summary>
        /// 当選確率のみ Lv1
        /// </summary>
        public const float RateLv1 =  0.01f;
        /// <summary>
        /// 当選確率のみ Lv2
        /// </summary>
        public const float RateLv2 =  0.1f;
        /// <summary>
        /// 当選確率のみ Lv3
        /// </summary>
        public const float RateLv3 =  1f;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="rewardBuff">報酬</param>
        /// <param name="triggerItems">交換所への抽選動作をする調達物指定</param>
        /// <param name="executor">交換所への納品を指定された時に実行するUnityイベント</param>
        /// <param name="tagID">リソースタグのID</param>
        /// <param name="recorder">レリック効果有無の状態管理タグ</param>
        public RelicOnDepositLotteryReward(TagCount rewardBuff, Dictionary<string,float> triggerItems, OnDepositLotteryExecutor executor , string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            _rewardBuff = rewardBuff;
            _triggerItems = triggerItems;
            // The executor keeps this instance from construction; it is never unregistered here.
            executor.AddBuff(this);
        }

        /// <summary>
        /// 当タグに記録された値が0以上なら抽選を行いTrueを返す
        /// </summary>
        /// <returns></returns>
        public bool IsHitLottery(string deliveredItemID, int deliveredCount)
        {
            // An inactive tag ends the check before any item lookup or random roll.
            if (!IsActive())
            {//タグでチェック
                return false;
            }

            // Items not listed never enter the lottery, whatever their count.
            if (!_triggerItems.TryGetValue(deliveredItemID, out var chance))
            {//対象の調達物が処理対象外
                return default;
            }

            // A zero or negative count would skip the loop anyway; returning here keeps the early
            // exits explicit.
            if (deliveredCount <=0 )
            {//念のため調達物の数に応じてループさせる数をチェックしてみる
                return default;
            }

            // A chance of 1 or more always hits, without spending a random roll.
            if (chance >= 1)
            {
                return true;
            }

            if (chance <= 0) 
            {
                return false;
            }

            // One independent roll per delivered unit, stopping at the first hit, so a delivery
            // wins at most once. For example, chance 0.01 over 10 units hits about 9.6% of the
            // time.
            for (int i = 0; i < deliveredCount; i++)
            {
                if (UnityEngine.Random.value < chance)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 当たり時に実行
        /// </summary>
        public void ExecuteHit()
        {
            BuffTagsRecorder tagRecorder = GetTagRecorder();
            // The reward record is added once per relic held. With 3 relics and a reward count of
            // 10, three records totalling 30 are added.
            for (int i = 0; i < GetCurrentBuffCount(); i++)
            {
                tagRecorder.AddRecord(_rewardBuff);
            }
        }

    }
}
