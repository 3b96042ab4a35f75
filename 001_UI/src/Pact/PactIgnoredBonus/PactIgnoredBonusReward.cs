using Items.ValueCountSettings;

namespace Pact.PactIgnoredBonus
{
    /// <summary> 契約枠に積まれた未選択ボーナスの報酬 </summary>
    public sealed class PactIgnoredBonusReward
    {
        public PactIgnoredBonusReward(PactIgnoredBonusType type, ValueCount valueCount)
        {
            Type = type;
            ValueCount = valueCount;
        }

        public PactIgnoredBonusType Type { get; }
        /// <summary>
        /// Rewards of one type on one slot are kept as one value whose count grows with each win.
        /// </summary>
        public ValueCount ValueCount { get; }
    }
}
