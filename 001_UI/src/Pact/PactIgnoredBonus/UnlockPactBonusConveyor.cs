using Items.ValueCountSettings;
using PactConstants;
using Unlocks.Perks;

namespace Pact.PactIgnoredBonus
{
    /// <summary> 見送った契約にコンベア召喚を積むボーナス </summary>
    public sealed class UnlockPactBonusConveyor : IPactIgnoredBonus
    {
        /// <summary>
        /// A new value on each access, so a caller changing its count cannot change the bonus.
        /// </summary>
        public static ValueCount RewardValue => new ItemCount("Summon-Conveyor", 10);

        public PactIgnoredBonusType Type => PactIgnoredBonusType.Conveyor;

        /// <summary>
        /// The rate set by the enabled perk, or the default rate when no perk set one.
        /// </summary>
        public float LotteryRate => PerkEffectService.TryGetPactIgnoredBonusRate(PerkFeatureKeys.UnlockPactBonusConveyor, out var rate)
            ? rate
            : PerkEffectParameters.UnlockPactIgnoredBonusDefaultLotteryRate;

        public bool IsUnlocked() => PerkEffectService.IsFeatureEnabled(PerkFeatureKeys.UnlockPactBonusConveyor);

        public ValueCount CreateReward(PactIgnoredBonusContext context) => RewardValue;

        public IItemKey GetFixedDisplayKey() => RewardValue.Key;
    }
}
