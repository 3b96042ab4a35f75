/*
 * Pays Cash in proportion to owned land each time this buff loses a count. LoseCount first lets
 * the base class handle the count loss, then records owned land count times RewardCount as Cash in
 * the resource recorder.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Ownership;
using UnityEngine;

namespace Buff.Buffs
{
    /// <summary>
    /// レリック：記録を失う毎に現在の所有領地数×5Cashを付与する
    /// </summary>
    public class BuffCashByLandTime : BuffLoseCountBase
    {
        readonly ResourceTagsRecorder _resourceTagsRecorder;
        readonly LandPurchaseManager _landPurchaseManager;
        const string RewardTag = "Cash";

        /// <summary>
        /// 常時の記録付与量
        /// </summary>
        public const int RewardCount = 5;

        /// <summary>
        /// 記録する秒数
        /// </summary>
        public const int AddValue = 60;

        public BuffCashByLandTime(string tagID, BuffTagsRecorder recorder, ResourceTagsRecorder resourceTagsRecorder, LandPurchaseManager landPurchaseManager) : base(tagID, recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            _landPurchaseManager = landPurchaseManager;
        }

        /// <summary>
        /// One TagCount is reused on every call. Its count is always overwritten before it is
        /// recorded, so the initial RewardCount value is never what gets recorded. For example, 3
        /// owned lands give 3 × 5 = 15 Cash.
        /// </summary>
        readonly TagCount _reward = new TagCount(RewardTag,RewardCount);

        public override void LoseCount()
        {
            base.LoseCount();

            _reward.SetCount(_landPurchaseManager.OwnCount * RewardCount);

            _resourceTagsRecorder.AddRecord(_reward);
        }
    }
}
