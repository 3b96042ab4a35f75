/*
 * A lease whose only reward adds a tag count to a value-count recorder, such as the buff tag
 * recorder. It returns one reward list built in the constructor. It describes itself as the
 * localized tag name followed by the count; for example, the FreeLand lease ends in " x 1".
 */
using System.Collections.Generic;
using Items;
using Items.IRewards;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Lease.Leases
{
    public class TagCountLease : LeaseBase
    {
        public TagCountLease(LeaseProperty property, IValueCountRecorder recorder, TagCount tagCount)
            : base(property)
        {
            _tagCount = tagCount;

            _rewards = new List<IReward>
            {
                new AddValueCountReward(recorder, tagCount, "Add Resources"),
            };
        }

        public override IReadOnlyList<IReward> GetRewards() => _rewards;

        protected override string GenerateDescription()
        {
            string tagName = LocalizedTextGetter.GetTagData(_tagCount.TagID);
            return $"{tagName} x {_tagCount.Count}";
        }

        private readonly IReadOnlyList<IReward> _rewards;
        private readonly TagCount _tagCount;
    }
}
