/*
 * On each land purchase reported by the executor it registers with, this buff spends one unit of
 * its own tag and grants every reward tag a share of the land price. Reward tag IDs are
 * deduplicated once, in the constructor.
 */
using System.Collections.Generic;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Biome;
using Map.Ownership;
using UnityEngine;

namespace Buff.Buffs
{
    public class BuffLandPurchaseBonusTag : BuffOverZeroActivateBase, IOnLandPurchase
    {
        private readonly ResourceTagsRecorder _resourceTagsRecorder;
        private readonly float _rewardRateByPrice;
        public const float OnPurchaseTag1Rate = 0.2f; //ある系統のお金パラメータを調整するなら変える
        public const float OnPurchaseTag6Rate = 0.5f;

        private readonly TagCount _executeCost;
        private readonly IReadOnlyList<string> _rewardTagIDs;

        public BuffLandPurchaseBonusTag(ResourceTagsRecorder tagsRecorder, OnLandPurchaseExecutor executor,
            string rewardTagID, float rewardRateByPrice, string tagID, BuffTagsRecorder recorder) :
            this(tagsRecorder, executor, new[] { rewardTagID }, rewardRateByPrice, tagID, recorder)
        {
        }

        public BuffLandPurchaseBonusTag(ResourceTagsRecorder tagsRecorder, OnLandPurchaseExecutor executor,
            IEnumerable<string> rewardTagIDs, float rewardRateByPrice, string tagID, BuffTagsRecorder recorder) : base(
            tagID, recorder)
        {
            _resourceTagsRecorder = tagsRecorder;
            _rewardRateByPrice = rewardRateByPrice;
            _rewardTagIDs = NormalizeRewardTagIDs(rewardTagIDs);
            executor.RegisterBuff(this);
            _executeCost = new TagCount(tagID, 1);
        }

        /// <summary>
        /// One unit of this buff's tag is spent first, and if that fails nothing is granted. The
        /// reward is floor(price × rate); for example, price 47 at rate 0.2 gives 9. Each reward
        /// tag receives the full amount, and this buff's tag ID is passed to Grant.
        /// </summary>
        public void Execute(TagCount landPrice, BiomeType a)
        {
            if (!GetTagRecorder().TryConsume(_executeCost))
            {
                return;
            }

            var rewardCount = Mathf.FloorToInt(landPrice.Count * _rewardRateByPrice);
            foreach (var rewardTagID in _rewardTagIDs)
            {
                ResourceGrant.Grant(_resourceTagsRecorder, rewardTagID, rewardCount, GetTagID());
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each non-blank ID in input order, so ["Wood", "", "Wood",
        /// "Stone"] becomes ["Wood", "Stone"]. Null input gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> NormalizeRewardTagIDs(IEnumerable<string> rewardTagIDs)
        {
            var normalized = new List<string>();
            if (rewardTagIDs == null)
            {
                return normalized;
            }

            var seen = new HashSet<string>();
            foreach (var rewardTagID in rewardTagIDs)
            {
                if (string.IsNullOrWhiteSpace(rewardTagID) || !seen.Add(rewardTagID))
                {
                    continue;
                }

                normalized.Add(rewardTagID);
            }

            return normalized;
        }
    }
}
