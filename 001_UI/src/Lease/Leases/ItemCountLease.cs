/*
 * A lease whose only reward adds an item count to a value-count recorder, such as the player
 * inventory. The reward list is built once, and the same list is returned on every call. The
 * description is the localized item name followed by the count; for example, the Worker lease ends
 * in " x 20".
 */
using System.Collections.Generic;
using Items;
using Items.IRewards;
using Items.ValueCountSettings;
using Utility.Localization;

namespace Lease.Leases
{
    public class ItemCountLease : LeaseBase
    {
        public ItemCountLease(LeaseProperty property, IValueCountRecorder recorder, ItemCount itemCount)
            : base(property)
        {
            _itemCount = itemCount;

            _rewards = new List<IReward>
            {
                new AddValueCountReward(recorder, itemCount, "Add Resources"),
            };
        }

        public override IReadOnlyList<IReward> GetRewards() => _rewards;

        protected override string GenerateDescription()
        {
            string itemName = LocalizedTextGetter.GetItemData(_itemCount.ItemID);
            return $"{itemName} x {_itemCount.Count}";
        }

        private readonly IReadOnlyList<IReward> _rewards;
        private readonly ItemCount _itemCount;
    }
}
