using Items.ValueCountSettings;
using PactConstants;
using Unlocks.Perks;

namespace Pact.PactIgnoredBonus
{
    /// <summary> 見送った契約に作業員召喚を1体積むボーナス </summary>
    public sealed class UnlockPactBonusWorker : IPactIgnoredBonus
    {
        /// <summary>
        /// A new value on each access, so a caller changing its count cannot change the bonus.
        /// </summary>
        public static ValueCount RewardValue => new ItemCount("Summon-Worker", 1);

        public PactIgnoredBonusType Type => PactIgnoredBonusType.Worker;

        /// <summary>
        /// The rate set by the enabled perk, or the default rate when no perk set one.
        /// </summary>
        public float LotteryRate => PerkEffectService.TryGetPactIgnoredBonusRate(PerkFeatureKeys.UnlockPactBonusWorker, out var rate)
            ? rate
            : PerkEffectParameters.UnlockPactIgnoredBonusDefaultLotteryRate;

        public bool IsUnlocked() => PerkEffectService.IsFeatureEnabled(PerkFeatureKeys.UnlockPactBonusWorker);

        public ValueCount CreateReward(PactIgnoredBonusContext context) => RewardValue;

        public IItemKey GetFixedDisplayKey() => RewardValue.Key;
    }
}
