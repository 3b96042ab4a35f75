/*
 * Acts on each completed order whose demand is a TributeDemand for one of the configured tag IDs.
 * It grants that demanded tag in an amount scaled from this buff's current count, then consumes
 * part of the buff's own count. The reward is floored and the consumption is ceiled, and both are
 * computed from the count read before consuming. Orders with any other demand type or demanded tag
 * are ignored.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.Delivery;
using Items.IDemands;
using Items.Orders;
using Items.ValueCountSettings;
using System.Collections.Generic;
using UnityEngine;

namespace Buff.Buffs
{
    /// <summary>
    /// 交換所の注文の需要タグが一致した場合、自身のタグの消費と引き換えて納品した希望タグの記録数に対して指定型の付与タグを付与する
    /// </summary>
    public class BuffCashbackOrderTag : BuffOnOrderCompleteBase
    {
        /// <summary>
        /// 希望タグの付与量
        /// </summary>
        public const float Multiplier = 1;

        /// <summary>
        /// 希望タグ１に対する当タグ消費量
        /// </summary>
        public const float Ratio = 1;

        /// <summary>
        /// 発動する希望タグを持つ注文完了対象タグ
        /// </summary>
        readonly List<string> _cashbackTargetTagIDs;

        /// <summary>
        /// 発動後の希望タグに対する付与数の％値
        /// </summary>
        readonly float  _multiplierByCashback;
        
        /// <summary>
        /// 発動後の消費タグを特定する対象の比率
        /// </summary>
        readonly float _loseBuffRatioOnCashback;

        public BuffCashbackOrderTag(List<string> cashbackTargetTagIDs, float multiplierByCashback, float loseBuffOnCashback, OnOrderCompleteExecutor executor, string tagID, BuffTagsRecorder recorder) : base(executor, tagID, recorder)
        {
            _cashbackTargetTagIDs = cashbackTargetTagIDs;
            _multiplierByCashback = multiplierByCashback;
            // The consumption ratio is clamped to 0..1, so for a non-negative count the requested
            // consumption stays between zero and the current count.
            _loseBuffRatioOnCashback = Mathf.Clamp(loseBuffOnCashback,0f,1f);
        }

        public override void Execute(ResourceTagsRecorder recorder, IOrder completedOrder)
        {
            //税金希望のみ報酬増加バフが付与される仕様
            if (completedOrder.Demand is not TributeDemand tributeDemand)
            {
                return;
            }

            string demandKindTagID = tributeDemand.DemandValueCount.Key.GetID();
            if (!_cashbackTargetTagIDs.Contains(demandKindTagID))
            {
                return;
            }

            // The count is read once so that the reward and the consumption use the same value.
            // For example, count 7 with multiplier 1.5 and ratio 0.5 gives a reward of floor(10.5)
            // = 10 and a consumption of ceil(3.5) = 4.
            int currentBuffCount = GetCurrentBuffCount();

            //希望タグの記録量を消費と付与数から求める
            int cashbackCount = Mathf.FloorToInt(currentBuffCount * _multiplierByCashback);

            TagCount cashbackTagCount = new TagCount(demandKindTagID, cashbackCount);

            recorder.AddRecord(cashbackTagCount);

            int consumeCount = Mathf.CeilToInt(currentBuffCount * _loseBuffRatioOnCashback);
            GetTagRecorder().TryConsume(new TagCount(GetTagID(), consumeCount));
        }
    }
}
