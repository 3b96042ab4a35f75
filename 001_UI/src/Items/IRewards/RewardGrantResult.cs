/*
 * An immutable summary of what a grant produced. The default value, Empty, reads as no grant, a
 * null key and a count of 0.
 */
using Items.ValueCountSettings;

namespace Items.IRewards
{
    public readonly struct RewardGrantResult
    {
        public static RewardGrantResult Empty => default;

        public RewardGrantResult(ValueCount grantedValueCount)
        {
            // A null value count gives the same field values as Empty.
            HasGrantedValueCount = grantedValueCount != null;
            RewardKey = grantedValueCount?.Key;
            Count = grantedValueCount?.Count ?? 0;
        }

        public bool HasGrantedValueCount { get; }
        public IItemKey RewardKey { get; }
        public int Count { get; }
    }
}
