/*
 * On each land purchase, while active with a positive count, records a negative entry under the
 * configured reward tag equal to the floored price times Rate. The buff's own tag is fixed to
 * "CrimeLand", and the biome argument is ignored.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using Map.Biome;
using Map.Ownership;
using UnityEngine;

namespace Buff.Debuffs
{
    /// <summary>
    /// 犯罪レリック：領地購入に使用された代金からリソースレベル相当の金額を差し引き
    /// </summary>
    public class DebuffRelicCrimeLand : BuffOverZeroActivateBase, IOnLandPurchase
    {
        /// <summary>
        /// （代金　＊　発生係数）分の減算額で計算
        /// </summary>
        public const float Rate = 1;

        /// <summary>
        /// リソースレベルタグ
        /// </summary>
        readonly TagCount _rewardTagCount;

        /// <summary>
        /// リソースタグレコーダー
        /// </summary>
        readonly ResourceTagsRecorder _resourceTagsRecorder;

        readonly float _rewardRateByPrice;


        public DebuffRelicCrimeLand(ResourceTagsRecorder tagsRecorder, OnLandPurchaseExecutor executor, string rewardTagID, BuffTagsRecorder recorder) : base("CrimeLand", recorder)
        {
            _resourceTagsRecorder = tagsRecorder;
            executor.RegisterBuff(this);
            _rewardTagCount = new TagCount(rewardTagID, default);
            _rewardRateByPrice = Rate;
        }

        public void Execute(TagCount landPrice, BiomeType _)
        {
            //バフ起動条件が非起動はスキップ
            if (GetCurrentBuffCount() <= 0 || !IsActive())
            {
                return;
            }

            // For example, a price of 250 with Rate 1 gives floor(250) = 250, so −250 is recorded.
            // The buff count only gates the effect and does not scale it.
            int  loseCount = Mathf.FloorToInt(landPrice.Count * _rewardRateByPrice );

            //リソースレベル差し引き量
            _rewardTagCount.SetCount(-1 * loseCount);
            _resourceTagsRecorder.AddRecord(_rewardTagCount);

            return;
        }
    }
}
