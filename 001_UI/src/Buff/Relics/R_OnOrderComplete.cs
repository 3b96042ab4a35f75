/*
 * Defines two order-completion relics that write into the resource recorder passed to Execute.
 * RelicOrderBonusTag grants its configured reward tag, scaled by the current buff count, on every
 * completed order. RelicOrderUseOtherTagBonus acts only on TributeDemand orders whose demanded tag
 * differs from its target tag, and grants the target tag in proportion to the demanded amount and
 * the buff count.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.Orders;
using Items.IDemands;
using Items.ValueCountSettings;
using UnityEngine;

namespace Buff.Relics
{
    /// <summary>
    /// レリック：交換所の注文完了時に報酬としてタグを付与するバフ
    /// </summary>
    public class RelicOrderBonusTag : BuffOnOrderCompleteBase, IRelic
    {
        /// <summary>
        /// 交換所の報酬タグ
        /// </summary>
        readonly TagCount _rewardTagCount;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="executor">交換所の注文完了時に実行するUnityイベント実行者</param>
        /// <param name="rewardTagCount">交換所の報酬タグ</param>
        /// <param name="buffTag">当バフのタグ</param>
        /// <param name="recorder">タグのレコーダー</param>
        public RelicOrderBonusTag(OnOrderCompleteExecutor executor, TagCount rewardTagCount, string buffTag, BuffTagsRecorder recorder) : base(executor, buffTag, recorder)
        {
            _rewardTagCount = rewardTagCount;
        }

        public override void Execute(ResourceTagsRecorder recorder,IOrder _)
        {
            // A new TagCount is built on each call, so the stored reward field itself is not
            // modified. For example, a reward count of 5 with a buff count of 3 records 15.
            TagCount rewardTagCount = new TagCount(_rewardTagCount.TagID, _rewardTagCount.Count * GetCurrentBuffCount());
            recorder.AddRecord(rewardTagCount);
        }
    }

    /// <summary>
    /// レリック：交換所の注文完了時に完了した注文のタグ以外のタグに報酬を付与する
    /// </summary>
    public class RelicOrderUseOtherTagBonus : BuffOnOrderCompleteBase, IRelic
    {
        /// <summary>
        /// 上昇タグの取得数に対するバフ値の乗算値
        /// </summary>
        public const float GetCountMultiplier = 0.1f;
        
        readonly string _targetTag;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="executor">交換所の注文完了時に実行するUnityイベント実行者</param>
        /// <param name="targetTag">バフを付与させるタグ</param>
        /// <param name="buffTag">当バフのタグ</param>
        /// <param name="recorder">バフの記録管理者</param>
        public RelicOrderUseOtherTagBonus(OnOrderCompleteExecutor executor,string targetTag,string buffTag, BuffTagsRecorder recorder) : base(executor, buffTag, recorder)
        {
            _targetTag = targetTag;
        }

        public override void Execute(ResourceTagsRecorder recorder, IOrder completedOrder)
        {
            //税金希望のみ報酬増加バフが付与される仕様
            if(completedOrder.Demand is not TributeDemand tributeDemand)
            {
                return;
            }

            //希望タグの記録のカウント取得
            ValueCount demandKindCount = tributeDemand.DemandValueCount;

            //対象タグ報酬は上昇しない
            if(demandKindCount.Key.GetID() ==  _targetTag)
            {
                return;
            }

            //希望タグ記録数 * 付与数0.1f * 現在のバフ数しで報酬記録数を計算
            int rewardCount = Mathf.RoundToInt(demandKindCount.Count * GetCountMultiplier * GetCurrentBuffCount());

            //リソースタグレコーダーに指定の付与記録数を送る
            recorder.AddRecord(new TagCount(_targetTag, rewardCount));
        }
    }
}
