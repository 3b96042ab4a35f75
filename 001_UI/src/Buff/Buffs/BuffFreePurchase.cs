/*
 * Registered with the land purchase executor as a free-purchase buff. Each Execute call consumes
 * one unit from this buff's own tag.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.ValueCountSettings;
using Map.Biome;
using Map.Ownership;

namespace Buff.Buffs
{
    public class BuffFreePurchase : BuffOverZeroActivateBase, IOnLandPurchaseFree , ISetLandPriceFree
    {
        public BuffFreePurchase(OnLandPurchaseExecutor executor, string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
            executor.RegisterBuffFree(this);
            // Each purchase costs one unit of this buff's own tag.
            _executeCost = new TagCount(tagID, 1);
        }

        /// <summary>
        /// 領地購入　固定価格０化の消費行動
        /// </summary>
        readonly TagCount _executeCost;

        readonly TagCount _rewardTagCount;


        /// <summary>
        /// 領地購入をしたときのタグ記録の消費
        /// </summary>
        public void Execute()
        {
            //以降取得が０になったら購入時差し引き計算
            GetTagRecorder().TryConsume(_executeCost);
            return;
        }


    }
}
