/*
 * Three strategies turn repayment progress into the next requirement. The default one asks for
 * baseTargetCount of "Cash". The multiplied one asks for a configured tag scaled by a factor. The
 * final-item one asks for cash until the last step and then a fixed item count.
 */
using Items.ValueCountSettings;

namespace GameState
{
    public sealed class DefaultRepaymentRequirementProvider : IRepaymentRequirementProvider
    {
        /// <summary>
        /// This provider holds no state, so a single shared instance behind a private constructor
        /// serves every caller.
        /// </summary>
        public static readonly DefaultRepaymentRequirementProvider Instance = new();

        private DefaultRepaymentRequirementProvider()
        {
        }

        public ValueCount CreateRequirement(int currentProgress, int targetProgress, int baseTargetCount)
        {
            return new TagCount("Cash", baseTargetCount);
        }
    }

    public sealed class MultipliedTagRepaymentRequirementProvider : IRepaymentRequirementProvider
    {
        private readonly string _tagID;
        private readonly int _multiplier;

        public MultipliedTagRepaymentRequirementProvider(string tagID, int multiplier)
        {
            _tagID = tagID;
            _multiplier = multiplier;
        }

        public ValueCount CreateRequirement(int currentProgress, int targetProgress, int baseTargetCount)
        {
            // For example, base 30 with multiplier 2 asks for 60 of the configured tag.
            return new TagCount(_tagID, baseTargetCount * _multiplier);
        }
    }

    public sealed class FinalItemRepaymentRequirementProvider : IRepaymentRequirementProvider
    {
        private readonly string _itemID;
        private readonly int _itemCount;

        public FinalItemRepaymentRequirementProvider(string itemID, int itemCount)
        {
            _itemID = itemID;
            _itemCount = itemCount;
        }

        public ValueCount CreateRequirement(int currentProgress, int targetProgress, int baseTargetCount)
        {
            // Only the last step asks for the item. With targetProgress 5, progress 0 to 3 asks
            // for cash, while progress 4 or more asks for the item.
            return currentProgress < targetProgress - 1
                ? new TagCount("Cash", baseTargetCount)
                : new ItemCount(_itemID, _itemCount);
        }
    }
}
