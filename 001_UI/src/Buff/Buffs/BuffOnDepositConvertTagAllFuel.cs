/*
 * While active, this buff is registered with the deposit-convert executor and turns any common tag
 * deposit into Fuel at twice the count.
 */
using System;
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.Delivery;
using Items.Tag;
using Items.ValueCountSettings;

namespace Buff.Buffs
{
    public class BuffOnDepositConvertTagAllFuel : BuffLoseCountBase, IOnDepositConvertTag
    {
        public const float ConvertRatio = 2f;
        private readonly OnDepositConvertTagExecutor _onDepositConvertTagExecutor;
        private readonly OnDepositConvertTagExecutor.ConvertOnDepositParams _param;
        public BuffOnDepositConvertTagAllFuel(BuffTagsRecorder recorder, OnDepositConvertTagExecutor tagExecutor) : base(
            "ConvertOnRAllFuel", recorder)
        {
            _onDepositConvertTagExecutor = tagExecutor;
            _param = new OnDepositConvertTagExecutor.ConvertOnDepositParams(RecordableTags.COMMON, "Fuel",
                1, ConvertRatio);
        }

        /// <summary>
        /// The IsActive guard keeps the executor from holding this buff twice. Registration happens
        /// before base.Activate, and removal happens before base.Inactivate.
        /// </summary>
        public override void Activate()
        {
            if (IsActive()) return;
            _onDepositConvertTagExecutor.AddBuff(this);
            base.Activate();
        }

        public override void Inactivate()
        {
            if (!IsActive()) return;
            _onDepositConvertTagExecutor.RemoveBuff(this);
            base.Inactivate();
        }

        public TagCount Convert(TagCount tagCount)
        {
            // A TagCount whose ID is outside COMMON, or whose count is under the threshold of 1,
            // comes back unchanged. Otherwise its kind becomes "Fuel" and its count becomes
            // ceil(count × 2), so 7 becomes 14.
            if (!_param.typeFrom.Contains(tagCount.TagID) || tagCount.Count < _param.countThreshold) return tagCount;
            tagCount.SetTagKind(_param.typeTo);
            tagCount.SetCount((int)Math.Ceiling(tagCount.Count * _param.convertRatio));
            return tagCount;
        }
    }
}
