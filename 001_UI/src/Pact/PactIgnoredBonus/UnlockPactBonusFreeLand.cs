using Items.ValueCountSettings;
using PactConstants;
using Unlocks.Perks;

namespace Pact.PactIgnoredBonus
{
    /// <summary> 見送った契約に無料土地権利書を1枚積むボーナス </summary>
    public sealed class UnlockPactBonusFreeLand : IPactIgnoredBonus
    {
        /// <summary>
        /// A new value on each access, so a caller changing its count cannot change the bonus.
        /// </summary>
        public static ValueCount RewardValue => new TagCount("FreeLand", 1);

        public PactIgnoredBonusType Type => PactIgnoredBonusType.FreeLand;

        /// <summary>
        /// The rate set by the enabled perk, or the default rate when no perk set one.
        /// </summary>
        public float LotteryRate => PerkEffectService.TryGetPactIgnoredBonusRate(PerkFeatureKeys.UnlockPactBonusFreeLand, out var rate)
            ? rate
            : PerkEffectParameters.UnlockPactIgnoredBonusFreeLandLotteryRate;

        public bool IsUnlocked() => PerkEffectService.IsFeatureEnabled(PerkFeatureKeys.UnlockPactBonusFreeLand);

        public ValueCount CreateReward(PactIgnoredBonusContext context) => RewardValue;

        public IItemKey GetFixedDisplayKey() => RewardValue.Key;
    }
}
