/*
 * Rolls a 1% chance on each deposited Coin. GetAddBuffCount returns 1 for a hit and 0 for other
 * items or misses. ExecuteAddBuff adds one to this debuff's own tag, then passes a Cash −1 entry
 * together with the resulting count to the resource recorder.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.ValueCountSettings;
using UnityEngine;

namespace Buff.Debuffs
{
    /// <summary>
    /// 犯罪レリック｜ドロップ物がコインだった場合、コイン付与前に確率でリソースレベルの－1を行う
    /// </summary>
    public class DebuffRelicCrimeCoin : BuffOverZeroActivateBase, IOnDepositItemBuff
    {
        /// <summary>
        /// リソースレベルから－1をするための定数
        /// </summary>
        static readonly TagCount ADD_RESOURCE_COUNT = new TagCount("Cash", -1);

        /// <summary>
        /// 当たり確率率
        /// </summary>
        public const float TriggeredRate = 0.01f;

        /// <summary>
        /// リソースタグレコーダー
        /// </summary>
        readonly ResourceTagsRecorder _resourceTagsRecorder;

        public DebuffRelicCrimeCoin(OnDepositRecordExecutor depositRecordExecutor, ResourceTagsRecorder resourceTagsRecorder,string tagID,BuffTagsRecorder recorder ) : base(tagID, recorder)
        {
            _resourceTagsRecorder = resourceTagsRecorder;
            depositRecordExecutor.AddBuff(this);
        }

        /// <summary>
        /// ドロップ物で当選抽選
        /// </summary>
        private bool RollTrigger(float x)
        {
            //gold→何を参照するかはここで変更する
            float ret = x;
            // Random.value lies in 0..1, so with rate 0.01 roughly one roll in a hundred succeeds.
            // A rate of 0 never triggers, because no value is below 0.
            return Random.value < ret;
        }

        public void ExecuteAddBuff(int addBuffCount)
        {
            GetTagRecorder().AddRecord(new TagCount(GetTagID(), 1));

                // The count is read after one is added, so the third hit passes 3 along with the
                // Cash −1 entry to the resource recorder.
                int currentBuffCount = GetCurrentBuffCount();

            _resourceTagsRecorder.AddRecord(ADD_RESOURCE_COUNT, currentBuffCount);
          
            return;
        }

        public int GetAddBuffCount(ItemCount deliveredItem)
        {
            //Coin以外の納品物が来たら０を返す
            if (deliveredItem.ItemID != "Coin")
            {
                return default;
            }

            //その後、当たり確率チェック
            if (!RollTrigger(TriggeredRate))
            {
                return default;
            }

            //1を返す
            return 1;
        }
    }
}
