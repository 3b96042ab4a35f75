/*
 * For every recorded tag in the common set, this buff supplies an extra 2 of that same tag.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Buff.Interface;
using Items.ValueCountSettings;

namespace Buff.Buffs
{
    public class BuffOnRecordAddAllResource : BuffLoseCountBase, IOnDepositExtraResourceTag
    {
        private const int RewardCount = 2;

        private TagCount _rewardTagCount = new TagCount("None", RewardCount);

        public BuffOnRecordAddAllResource(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
        }

        public bool WillCreateExtraTag(TagCount tagCount)
        {
            return Items.Tag.RecordableTags.COMMON.Contains(tagCount.TagID);
        }

        public TagCount GetExtraTagCount(TagCount recordCount)
        {
            // A single field is relabeled with the incoming tag ID on each call and then returned;
            // its count stays at 2.
            _rewardTagCount.SetTagKind(recordCount.TagID);
            return _rewardTagCount;
        }
    }
}
