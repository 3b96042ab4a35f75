using BaseSystem;
using Items.ValueCountSettings;
using PactConstants;
using Unlocks.Perks;

namespace Pact.PactIgnoredBonus
{
    /// <summary> 見送った契約のパトロンの使徒召喚を1体積むボーナス </summary>
    public sealed class UnlockPactBonusFam : IPactIgnoredBonus
    {
        private const int RewardCount = 1;

        public PactIgnoredBonusType Type => PactIgnoredBonusType.Fam;

        /// <summary>
        /// The rate set by the enabled perk, or the default rate when no perk set one.
        /// </summary>
        public float LotteryRate => PerkEffectService.TryGetPactIgnoredBonusRate(PerkFeatureKeys.UnlockPactBonusFam, out var rate)
            ? rate
            : PerkEffectParameters.UnlockPactIgnoredBonusDefaultLotteryRate;

        public bool IsUnlocked() => PerkEffectService.IsFeatureEnabled(PerkFeatureKeys.UnlockPactBonusFam);

        /// <summary>
        /// Follows the patron of the passed-over pact; a pact without a known patron gives nothing.
        /// </summary>
        public ValueCount CreateReward(PactIgnoredBonusContext context)
        {
            var pact = context?.IgnoredPact;
            if (pact == null || !Patrons.SUMMON_CATALYST.TryGetValue(pact.GetPatron(), out var id))
            {
                return null;
            }

            return new ItemCount(id, RewardCount);
        }

        /// <summary>
        /// The reward changes with the pact, so the cell shows each reward's own key.
        /// </summary>
        public IItemKey GetFixedDisplayKey() => null;
    }
}
