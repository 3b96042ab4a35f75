/*
 * Has no behaviour beyond its base class; it only carries the target tag "Magic" and a shared
 * consume cost of one ReduceSkillCost.
 */
using Buff.BuffBases;
using Buff.BuffManagerHelpers;
using Items.Tag;
using Items.ValueCountSettings;

namespace Buff.Buffs
{
    //周回パーク
    public class BuffReduceSkillCost : BuffOverZeroActivateBase
    {
        public const string ReduceTargetTagID = "Magic";
        public BuffReduceSkillCost(string tagID, BuffTagsRecorder recorder) : base(tagID, recorder)
        {
        }

        public static readonly TagCount CONSUME_TAG_COUNT = new("ReduceSkillCost", 1);
    }
}
